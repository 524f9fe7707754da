// Stand-in for the Unity engine (assembly UnityEngine): objects, the GameObject/Transform hierarchy,
// MonoBehaviour with its messages and coroutines, Time, Debug, and the frame driver that the host
// calls once a frame. Only what the project calls; not Unity's own code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        static int nextId;
        int id = ++nextId;
        internal bool destroyed;
        string objName = "";

        public virtual string name { get => objName; set => objName = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.destroyed, bn = ReferenceEquals(b, null) || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object x ? this == x : o == null && destroyed;
        public override int GetHashCode() => id;

        /// <summary>
        /// Queued, not destroyed at once; FrameDriver.Frame empties the queue after LateUpdate.
        /// </summary>
        public static void Destroy(Object o) { if (!ReferenceEquals(o, null)) FrameDriver.destroyQueue.Add(o); }

        public static void DontDestroyOnLoad(Object o)
        {
            Transform t = o is GameObject g ? g.transform : (o as Component)?.transform;
            while (t != null && t.parent != null) t = t.parent;
            if (t != null) t.gameObject.keep = true;
        }

        /// <summary>
        /// A GameObject copy here shares the original's component list and is not added to the
        /// driver's objects; Unity copies the hierarchy with its components.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            var copy = (T)original.Clone();
            copy.id = ++nextId;
            copy.name = original.name + "(Clone)";
            return copy;
        }
        internal virtual Object Clone() => (Object)MemberwiseClone();

        public static T[] FindObjectsOfType<T>() where T : Object =>
            FrameDriver.objects.Where(g => !g.destroyed && g.activeInHierarchy)
                .SelectMany(g => g.components).OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keep;
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            components.Add(new Transform { gameObject = this });
            FrameDriver.objects.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            // Awake is sent at once even on an inactive object; Unity holds it back until the
            // object becomes active.
            if (c is MonoBehaviour mb) FrameDriver.Awake(mb);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);

        /// <summary>
        /// A slash in the name is not taken as a path here, unlike Unity.
        /// </summary>
        public static GameObject Find(string name) =>
            FrameDriver.objects.FirstOrDefault(g => !g.destroyed && g.name == name && g.activeInHierarchy);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.activeInHierarchy && t.GetComponent<T>() is T c) return c;
            return default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.components.OfType<T>());
            foreach (Transform c in t.children) Collect(c, includeInactive, found);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentT;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            Vector3 ps = p == null ? Vector3.one : p.lossyScale;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
                if ((t = t.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentT == null ? local : parentT.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !destroyed && gameObject.activeInHierarchy;
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> steps = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal object waiting;
        internal int frame = -1;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        /// <summary>
        /// Nothing stops a start on an inactive object here; Unity refuses it with an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { owner = this };
            co.steps.Push(routine);
            FrameDriver.coroutines.Add(co);
            FrameDriver.Step(co);     // runs to its first yield at once, as in Unity
            return co;
        }
    }

    public class YieldInstruction { }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float until;
        /// <summary>
        /// Timed from construction here; Unity times it from the yield, so a reused instance waits
        /// again in full.
        /// </summary>
        public WaitForSeconds(float seconds) { until = Time.time + seconds; }
    }

    public class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float until;
        public WaitForSecondsRealtime(float seconds) { until = Time.realtimeSinceStartup + seconds; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        /// <summary>
        /// Advanced by each frame's deltaTime rather than by the wall clock as in Unity.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        // Host side: every line logged, kept for the caller.
        public static readonly List<string> Lines = new List<string>();
        public static void Log(object message) => Write(message);
        public static void LogWarning(object message) => Write(message);
        static void Write(object message)
        {
            string s = message?.ToString() ?? "Null";
            Lines.Add(s);
            Console.WriteLine(s);
        }
    }

    // Host side: the engine's player loop, called by the host once a frame, in Unity's order.
    public static class FrameDriver
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        static readonly string[] Names = { "Awake", "Start", "FixedUpdate", "Update", "LateUpdate", "OnDestroy" };

        static object Send(MonoBehaviour b, string message)
        {
            Type type = b.GetType();
            if (!messages.TryGetValue(type, out var found))
            {
                messages[type] = found = new Dictionary<string, MethodInfo>();
                foreach (string n in Names)
                    for (Type t = type; t != typeof(MonoBehaviour) && found.ContainsKey(n) == false; t = t.BaseType)
                    {
                        MethodInfo m = t.GetMethod(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                            | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                        if (m != null) found[n] = m;
                    }
            }
            if (!found.TryGetValue(message, out var mi)) return null;
            try { return mi.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.Log(e.InnerException.ToString()); return null; }
        }

        internal static void Awake(MonoBehaviour b) => Send(b, "Awake");

        static IEnumerable<MonoBehaviour> Live() =>
            objects.ToArray().Where(g => !g.destroyed && g.activeInHierarchy)
                .SelectMany(g => g.components.ToArray()).OfType<MonoBehaviour>();

        // One frame: Start, FixedUpdate, Update, coroutines, LateUpdate, then pending destroys.
        public static void Frame(float deltaTime = 0.02f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            Time.frameCount++;
            foreach (MonoBehaviour b in Live().ToArray())
                if (!b.started && b.isActiveAndEnabled)
                {
                    b.started = true;
                    if (Send(b, "Start") is IEnumerator e) b.StartCoroutine(e);
                }
            foreach (Rigidbody rb in Object.FindObjectsOfType<Rigidbody>()) rb.Sync();
            // Each message runs once a frame whatever deltaTime is; Unity runs FixedUpdate zero or
            // more times a frame on its fixed step.
            foreach (string message in new[] { "FixedUpdate", "Update", null, "LateUpdate" })
            {
                if (message == null) { foreach (Coroutine co in coroutines.ToArray()) Step(co); continue; }
                foreach (MonoBehaviour b in Live().ToArray())
                    if (b.started && b.isActiveAndEnabled) Send(b, message);
            }
            DestroyPending();
        }

        static void DestroyPending()
        {
            while (destroyQueue.Count > 0)
            {
                Object o = destroyQueue[0];
                destroyQueue.RemoveAt(0);
                DestroyNow(o);
            }
        }

        public static void Frames(int count, float deltaTime = 0.02f)
        {
            for (int i = 0; i < count; i++) Frame(deltaTime);
        }

        internal static void Step(Coroutine co)
        {
            // Only destruction ends a coroutine here; Unity also stops it when its object is
            // deactivated.
            if (co.owner.destroyed) { coroutines.Remove(co); return; }
            if (co.frame == Time.frameCount) return;
            co.frame = Time.frameCount;
            if (co.waiting is WaitForSeconds w && Time.time < w.until) return;
            if (co.waiting is WaitForSecondsRealtime r && Time.realtimeSinceStartup < r.until) return;
            while (co.steps.Count > 0)
            {
                IEnumerator e = co.steps.Peek();
                bool more;
                try { more = e.MoveNext(); }
                catch (Exception ex) { Debug.Log(ex.ToString()); more = false; }
                if (!more) { co.steps.Pop(); continue; }
                if (e.Current is IEnumerator nested) { co.steps.Push(nested); continue; }
                // A yielded Coroutine only waits one frame here; Unity waits until that coroutine
                // ends.
                co.waiting = e.Current;
                return;
            }
            coroutines.Remove(co);
        }

        static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject g)
            {
                // Set before OnDestroy is sent, so inside OnDestroy the object already compares
                // equal to null; in Unity it is still live there.
                g.destroyed = true;
                foreach (Transform c in g.transform.children.ToArray()) DestroyNow(c.gameObject);
                foreach (Component c in g.components.ToArray().Reverse())
                {
                    if (c is MonoBehaviour b) Send(b, "OnDestroy");
                    c.destroyed = true;
                }
                g.transform.parent?.children.Remove(g.transform);
                objects.Remove(g);
            }
            else if (o is Component c)
            {
                // Unity refuses to destroy a Transform; here it takes its whole GameObject.
                if (c is Transform) { DestroyNow(c.gameObject); return; }
                if (c is MonoBehaviour b) Send(b, "OnDestroy");
                c.gameObject.components.Remove(c);
            }
            o.destroyed = true;
        }

        // A scene change: every object not kept by DontDestroyOnLoad goes, now, and so do those that
        // were passed to Destroy (also from OnDestroy as the scene went).
        internal static void UnloadScene(bool all)
        {
            foreach (GameObject g in objects.ToArray())
                if (!g.destroyed && g.transform.parent == null && (all || !g.keep)) DestroyNow(g);
            DestroyPending();
        }

        // Host side: a new session - every object goes, kept ones too.
        public static void Reset() => UnloadScene(true);
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>
        /// The name is ignored and the old objects go at once; Unity loads the scene in the next
        /// frame.
        /// </summary>
        public static void LoadScene(string sceneName) => FrameDriver.UnloadScene(false);
    }
}
