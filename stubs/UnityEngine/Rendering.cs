// Stand-in for the Unity engine (assembly UnityEngine): meshes, renderers, materials, shaders,
// lights, cameras, command buffers and the UI button. Nothing is drawn; each keeps the state that
// its callers set and read.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Mesh : Object
    {
        List<int[]> subMeshes = new List<int[]> { new int[0] };

        /// <summary>
        /// The getter hands out the mesh's own array, so changes to it reach the mesh; Unity
        /// returns a fresh copy each time.
        /// </summary>
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public bool isReadable { get; private set; } = true;
        public int subMeshCount => subMeshes.Count;
        public int[] GetTriangles(int submesh) => (int[])subMeshes[submesh].Clone();
        public void SetTriangles(int[] triangles, int submesh) => subMeshes[submesh] = (int[])triangles.Clone();

        internal override Object Clone()
        {
            var m = (Mesh)MemberwiseClone();
            m.vertices = (Vector3[])vertices.Clone();
            m.subMeshes = subMeshes.Select(t => (int[])t.Clone()).ToList();
            return m;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        // The centre of the world-space box around the mesh, or the object's position without one.
        public Bounds bounds
        {
            get
            {
                Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
                if (m == null || m.vertices.Length == 0) return new Bounds(transform.position);
                Vector3[] w = m.vertices.Select(transform.TransformPoint).ToArray();
                Vector3 lo = new Vector3(w.Min(v => v.x), w.Min(v => v.y), w.Min(v => v.z));
                Vector3 hi = new Vector3(w.Max(v => v.x), w.Max(v => v.y), w.Max(v => v.z));
                return new Bounds((lo + hi) / 2f);
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class Shader : Object
    {
        // The shaders that the game's build holds.
        static readonly string[] Built = { "Standard", "Sprites/Default", "UI/Default", "KSP/Emissive/Specular" };
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, float> globals = new Dictionary<string, float>();
        static readonly List<string> ids = new List<string>();

        public static Shader Find(string name)
        {
            if (!Built.Contains(name)) return null;
            if (!found.TryGetValue(name, out Shader s)) found[name] = s = new Shader { name = name };
            return s;
        }
        public static float GetGlobalFloat(string name) => globals.TryGetValue(name, out float v) ? v : 0f;
        public static void SetGlobalFloat(string name, float value) => globals[name] = value;
        public static int PropertyToID(string name)
        {
            if (!ids.Contains(name)) ids.Add(name);
            return ids.IndexOf(name) + 1;
        }
    }

    public class Material : Object
    {
        Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            colors = new Dictionary<string, Color>(source.colors);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void SetColor(string property, Color value) => colors[property] = value;
        public Color GetColor(string property) => colors.TryGetValue(property, out Color c) ? c : Color.white;
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        static Texture2D white;
        public static Texture2D whiteTexture => white ?? (white = new Texture2D { name = "UnityWhite" });
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float spotAngle { get; set; } = 30f;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
        public LightRenderMode renderMode { get; set; }
    }

    public class Camera : Behaviour
    {
        public static Camera[] allCameras => FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray();
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    // Keeps the commands that it is given, in order.
    public class CommandBuffer
    {
        public class Command
        {
            public Texture source;
            public int destination;
            public Material material;
        }
        public readonly List<Command> commands = new List<Command>();
        public void Clear() => commands.Clear();
        public void Blit(Texture source, int destination, Material mat) =>
            commands.Add(new Command { source = source, destination = destination, material = mat });
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (UnityAction a in listeners.ToArray()) a(); }
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }
}
