// Small working replacement for EVE's screen-space shadows (assembly Atmosphere), written from what
// the add-on reaches by reflection: a manager holding the shadow materials and one renderer a
// camera, each renderer's command buffer rebuilt from the materials that it is given.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Atmosphere
{
    [KSPAddon(KSPAddon.Startup.EveryScene, false)]
    public class ScreenSpaceShadowsManager : MonoBehaviour
    {
        public static ScreenSpaceShadowsManager instance;
        public Dictionary<Camera, ScreenSpaceShadowsRenderer> cameraToShadowsRenderer = new Dictionary<Camera, ScreenSpaceShadowsRenderer>();
        public List<Material> cloud2DShadowMaterials = new List<Material>();
        public List<Material> eclipseMaterials = new List<Material>();
        public Material lightVolumeShadowMaterial;

        void Awake()
        {
            instance = this;
            Shader s = Shader.Find("Standard");
            cloud2DShadowMaterials.Add(new Material(s) { name = "EVE/CloudShadow2D" });
            eclipseMaterials.Add(new Material(s) { name = "EVE/EclipseShadow" });
            lightVolumeShadowMaterial = new Material(s) { name = "EVE/LightVolumeShadow" };
        }

        // every camera gets a renderer with EVE's own buffer
        void Update()
        {
            foreach (Camera c in Camera.allCameras)
                if (!cameraToShadowsRenderer.ContainsKey(c))
                {
                    var r = new ScreenSpaceShadowsRenderer();
                    r.UpdateCommandBuffer(cloud2DShadowMaterials, eclipseMaterials, lightVolumeShadowMaterial);
                    cameraToShadowsRenderer[c] = r;
                }
        }

        void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }

    public class ScreenSpaceShadowsRenderer
    {
        public CommandBuffer renderingCommandBuffer = new CommandBuffer();
        readonly int target = Shader.PropertyToID("Temp screenspace shadows RT");

        public void UpdateCommandBuffer(List<Material> clouds2D, List<Material> eclipses, Material lightVolume)
        {
            renderingCommandBuffer.Clear();
            foreach (Material m in clouds2D) renderingCommandBuffer.Blit(null, target, m);
            foreach (Material m in eclipses) renderingCommandBuffer.Blit(null, target, m);
            if (lightVolume != null) renderingCommandBuffer.Blit(null, target, lightVolume);
        }
    }
}
