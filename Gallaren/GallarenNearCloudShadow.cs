using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace Gallaren
{
    /// <summary>
    /// Flight-scene instance of the cloud shadow adjustment.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class GallarenNearCloudShadowFlight : GallarenNearCloudShadow { }

    // near the pads in the Space Centre too - the flight camera does not exist there
    [KSPAddon(KSPAddon.Startup.SpaceCentre, false)]
    public class GallarenNearCloudShadowKsc : GallarenNearCloudShadow { }

    public class GallarenNearCloudShadow : MonoBehaviour
    {
        // EVE ScreenSpaceShadowsManager/Renderer, resolved by type name
        static Type mgrType, rndType;
        static FieldInfo fInstance, fRenderers, fClouds2D, fEclipse, fLvMat;
        static MethodInfo mUpdateCb;
        static bool resolved, missing;
        bool logged;
        bool wasOff;

        static bool IsGallarenPart(Part p)
        {
            if (p == null || p.partInfo == null || p.partInfo.name == null) return false;
            string n = p.partInfo.name;
            // every part of ours, by the owning part's name
            return n.StartsWith("Gallaren", StringComparison.OrdinalIgnoreCase)
                || n.StartsWith("GallarenCorona", StringComparison.OrdinalIgnoreCase)
                || n.StartsWith("RomaAeterna", StringComparison.OrdinalIgnoreCase);
        }

        // LateUpdate runs every frame; the part scan is only repeated when the vessel or its part count changes
        static Vessel scopeV;
        static int scopeN = -1;
        static bool scopeR;

        static bool IsGallarenVessel(Vessel v)
        {
            if (v == null || v.parts == null) return false;
            // The cache is keyed on the vessel and its part count. A part swapped for another
            // while the count stays the same keeps the old answer.
            if (v == scopeV && v.parts.Count == scopeN) return scopeR;
            scopeV = v; scopeN = v.parts.Count; scopeR = false;
            for (int i = 0; i < v.parts.Count; i++)
                if (IsGallarenPart(v.parts[i])) { scopeR = true; break; }
            return scopeR;
        }

        /// <summary><b>true</b> while EVE's buffers are rebuilt without the light volume shadow material.</summary>
        bool applied;

        void GiveBack(string why)
        {
            // Acts only once per apply. Repeated calls from LateUpdate while out of scope do
            // nothing, so the restore is not repeated every frame.
            if (!applied) return;
            applied = false;
            logged = false;
            try
            {
                // applied has already been cleared, so if the restore cannot run here it is not
                // tried again.
                if (missing || fInstance == null) return;
                object mgr = fInstance.GetValue(null);
                if (mgr == null) return;
                Material lv = fLvMat != null ? fLvMat.GetValue(mgr) as Material : null;
                int n = Rebuild(mgr, lv);
                Debug.Log("[GallarenNearCloudShadow] " + why + " - EVE's own cloud shadow buffers restored on " + n + " camera(s)");
            }
            catch (Exception e)
            {
                Debug.LogWarning("[GallarenNearCloudShadow] restoring EVE's buffers failed (" + why + "): " + e.Message);
            }
        }

        void OnDestroy()
        {
            GiveBack("flight scene ended");
        }

        static void Resolve()
        {
            resolved = true;
            foreach (AssemblyLoader.LoadedAssembly la in AssemblyLoader.loadedAssemblies)
            {
                if (mgrType == null) mgrType = la.assembly.GetType("Atmosphere.ScreenSpaceShadowsManager", false);
                if (rndType == null) rndType = la.assembly.GetType("Atmosphere.ScreenSpaceShadowsRenderer", false);
            }
            if (mgrType != null)
            {
                fInstance = mgrType.GetField("instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                fRenderers = mgrType.GetField("cameraToShadowsRenderer", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                fClouds2D = mgrType.GetField("cloud2DShadowMaterials", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                fEclipse = mgrType.GetField("eclipseMaterials", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                fLvMat = mgrType.GetField("lightVolumeShadowMaterial", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            }
            if (rndType != null)
                mUpdateCb = rndType.GetMethod("UpdateCommandBuffer", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

            // fLvMat is not part of this check. Without it, lv is always null and LateUpdateWork
            // hands back instead of applying.
            missing = fInstance == null || fRenderers == null || fClouds2D == null || fEclipse == null || mUpdateCb == null;
            Debug.Log("[GallarenNearCloudShadow] " + (missing
                ? "EVE screen-space shadows not found (no EVE, or another version) - nothing to do"
                : "EVE screen-space shadows found"));
        }

        void LateUpdate()
        {
            if (missing) return;
            try { LateUpdateWork(); }
            catch (Exception e)
            {
                fails++;
                Debug.LogWarning("[GallarenNearCloudShadow] failed (" + fails + "/3): " + e.Message);
                // the cameras must not march on with the banned material - put EVE's buffers back before standing down
                try { GiveBack("error"); } catch (Exception) { }
                if (fails >= 3)
                {
                    // Setting missing stops LateUpdate for every instance until the game restarts,
                    // because the field is static.
                    missing = true;
                    Debug.LogWarning("[GallarenNearCloudShadow] switched off for this session - EVE's own cloud shadows are used");
                }
            }
        }

        int fails;

        // with our vessel active or near one of our sites, EVE's buffers are rebuilt without the
        // light volume shadow material and lightened by the configured strength;
        // elsewhere EVE's own buffers are handed back.
        void LateUpdateWork()
        {
            if (!resolved) Resolve();
            if (missing) return;
            // only with our vessel in flight, or near one of our sites
            if (!((HighLogic.LoadedSceneIsFlight && IsGallarenVessel(FlightGlobals.ActiveVessel))
                || GallarenSiteScope.Near()))
            { GiveBack("no GALLAREN vessel active and not near our site"); return; }
            // Rebuild and Lighten reach EVE through the static instance field; while that is null,
            // nothing is applied or handed back this frame.
            object mgr = fInstance.GetValue(null);
            if (mgr == null) return;

            bool off = Shader.GetGlobalFloat("_GallarenNearCloudShadowOff") > 0.5f;
            Material lv = fLvMat != null ? fLvMat.GetValue(mgr) as Material : null;
            // switched off by the global shader flag: EVE's own buffers, once
            if (off && !wasOff)
            {
                Rebuild(mgr, lv);
                applied = false;
                wasOff = true;
                return;
            }
            // Only reached with the flag off or still on, so wasOff follows the flag and a later
            // off-to-on change triggers the one-time restore again.
            wasOff = off;
            if (off) return;

            if (lv == null) { GiveBack("EVE light volume gone"); return; }
            // Set only after lv has been checked, so GiveBack always has a material to restore.
            // The rebuild below runs every frame, which puts the lighten blit back each time.
            applied = true;

            // how deep the ground goes under the clouds - the global shader value,
            // or the config value when that is not set
            float scale = Shader.GetGlobalFloat("_GallarenCloudShadowScale");
            // A global value of zero or below counts as not set. The config value is already
            // clamped to 0..1, but a positive global value is used as it stands.
            if (scale <= 0f) scale = CfgScale();

            // Passing null as the light-volume material rebuilds EVE's buffers with 2D cloud and
            // eclipse shadows only; GiveBack rebuilds with EVE's own material to undo this.
            int n = Rebuild(mgr, null);
            // the pass behind EVE's buffer lightens its darkening
            if (scale < 0.999f) Lighten(mgr, 1f - scale);

            if (!logged && n > 0)
            { logged = true; Debug.Log(string.Format("[GallarenNearCloudShadow] ground cloud shadows: 2D everywhere on {0} camera(s), light volume kept for the clouds, strength x{1:F2}", n, scale)); }
        }

        // one cfg, read once - 0.4 by default; GALLAREN_NEARCLOUDSHADOW { shadowScale = } to tune
        static float cfgScale = -1f;
        static float CfgScale()
        {
            // A negative value means not read yet. The first call sets 0.4, and any later node
            // with a valid shadowScale overrides earlier ones.
            if (cfgScale >= 0f) return cfgScale;
            cfgScale = 0.4f;
            foreach (ConfigNode n in GameDatabase.Instance.GetConfigNodes("GALLAREN_NEARCLOUDSHADOW"))
            {
                float v;
                if (n.HasValue("shadowScale") && float.TryParse(n.GetValue("shadowScale"),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                    cfgScale = Mathf.Clamp01(v);
            }
            return cfgScale;
        }

        // the pass after EVE's fill: a full-screen blit at alpha a over the shadow buffer - the clouds
        // then darken the ground that much less.
        // One little material and property id, built on demand and never destroyed (hideFlags) - it lives as
        // long as the game; the command buffers are EVE's, lent through the reflection calls.
        static FieldInfo fRenderCb;
        static Material lighten;
        static int tempId;
        static bool lightenTried;

        static void Lighten(object mgr, float a)
        {
            // Set up only once. If the field or shader is missing at that point, lightening stays
            // off for the whole session.
            if (!lightenTried)
            {
                lightenTried = true;
                fRenderCb = rndType.GetField("renderingCommandBuffer", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
                if (sh != null)
                { lighten = new Material(sh); lighten.hideFlags = HideFlags.HideAndDontSave; }
                // The blit targets EVE's temporary render target by this property name. If EVE
                // names it differently, the blit lands on a target EVE never reads.
                tempId = Shader.PropertyToID("Temp screenspace shadows RT");
                Debug.Log("[GallarenNearCloudShadow] lighten pass " + ((fRenderCb != null && lighten != null) ? "ready ("
                    + lighten.shader.name + ")" : "NOT available - ground shadows at EVE's full strength"));
            }
            if (fRenderCb == null || lighten == null) return;
            // The colour's alpha is the blend weight of the white texture over the shadow buffer,
            // clamped to 0..1.
            lighten.color = new Color(1f, 1f, 1f, Mathf.Clamp01(a));
            IDictionary dict = fRenderers.GetValue(mgr) as IDictionary;
            if (dict == null) return;
            foreach (object rnd in dict.Values)
            {
                CommandBuffer cb = rnd != null ? fRenderCb.GetValue(rnd) as CommandBuffer : null;
                if (cb != null)
                    cb.Blit(Texture2D.whiteTexture, tempId, lighten);
            }
        }

        static int Rebuild(object mgr, Material lv)
        {
            IDictionary dict = fRenderers.GetValue(mgr) as IDictionary;
            if (dict == null) return 0;
            object clouds2D = fClouds2D.GetValue(mgr);
            object eclipse = fEclipse.GetValue(mgr);
            int n = 0;
            foreach (object rnd in dict.Values)
                if (rnd != null) { mUpdateCb.Invoke(rnd, new object[] { clouds2D, eclipse, lv }); n++; }
            return n;
        }
    }
}
