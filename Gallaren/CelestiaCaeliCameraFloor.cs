using System;
using System.Collections.Generic;
using UnityEngine;

namespace Gallaren
{
    // Keeps the flight camera from sinking under the surface when you climb
    // above a framework's launch mound.
    //
    // WHAT IT DOES
    //   Active only while a vessel OF THE FRAMEWORK is active in the flight
    //   scene, or the camera/vessel is near a framework site. It raycasts the
    //   mound colliders directly under the camera and also checks the terrain
    //   height. When the camera is less than 1.5 m above the ground, it raises
    //   the camera pitch step by step. It also zooms the camera out when it sits
    //   inside a part of the active vessel. It never touches the vessel.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class ZalbeTo : MonoBehaviour
    {
        // Master switch: this class performs NO automatic toggling.
        // `on` defaults to FALSE so that simply installing it does nothing.
        public static bool on = false;

        // Keep this far above the measured ground.
        const float Margin = 1.5f;

        // Height above the camera where the downward raycast starts.
        const float Probe = 600f;

        // Pitch change per lifted frame (degrees).
        const float Step = 0.035f;

        /// <summary>
        /// Frame counters reported in the throttled log lines; they never reset.
        /// </summary>
        int lifts, pushes;

        float lastLog, lastPushLog;

        /// <summary>
        /// Reused by OverlapSphereNonAlloc so the per-frame hull check allocates nothing.
        /// </summary>
        readonly Collider[] hits = new Collider[16];

        // The camera HULL check: when a collider of the active vessel lies
        // within 0.4 m of the camera, the camera zooms out.
        //
        // The nudge is RELATIVE, not a fixed push, and capped at the maximum
        // zoom distance.
        void PushOutOfHull(FlightCamera fc)
        {
            Vessel av = FlightGlobals.ActiveVessel;
            if (av == null)
                return;
            // The results are written into the shared 16-slot buffer, so at most 16 overlaps are
            // seen per frame.
            int n = Physics.OverlapSphereNonAlloc(fc.mainCamera.transform.position, 0.4f,
                hits, 1, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Part owner = hits[i].GetComponentInParent<Part>();
                // Only colliders belonging to the active vessel count; scenery and other craft
                // inside the sphere are ignored.
                if (owner == null || owner.vessel != av)
                    continue;
                // The push grows with the current distance and is capped at maxDistance. For
                // example, 10 m becomes 10 * 1.04 + 0.5 = 10.9 m. It repeats every frame the
                // camera stays inside a part.
                fc.SetDistanceImmediate(Mathf.Min(fc.Distance * 1.04f + 0.5f, fc.maxDistance));
                pushes++;
                if (Time.realtimeSinceStartup - lastPushLog > 5f)
                {
                    lastPushLog = Time.realtimeSinceStartup;
                    Debug.Log("[ZalbeTo] camera inside " + owner.partInfo.title
                      + " - zoomed out to " + fc.Distance.ToString("F1")
                      + " m (" + pushes + " frames)");
                }
                // One zoom per frame is enough, even if several colliders of the vessel overlap
                // the sphere.
                return;
            }
        }

        // A loaded GallarenSmoke assembly suppresses the hull push. Checked once.
        static int guardState = -1;

        static bool GuardLoaded()
        {
            if (guardState < 0)
            {
                // Set to 0 before the scan so that the assembly list is walked at most once per
                // session.
                guardState = 0;
                foreach (AssemblyLoader.LoadedAssembly la in AssemblyLoader.loadedAssemblies)
                    if (la != null && la.name == "GallarenSmoke")
                    {
                        guardState = 1;
                        break;
                    }
            }
            return guardState == 1;
        }

        // The camera floor is scoped to vessels built from Gallaren parts.
        static bool IsGallarenPart(Part p)
        {
            if (p == null || p.partInfo == null || p.partInfo.name == null)
                return false;
            string n = p.partInfo.name;
            return n.StartsWith("Gallaren", StringComparison.Ordinal)
                || n.StartsWith("GallarenCorona", StringComparison.Ordinal)
                || n.StartsWith("RomaAeterna", StringComparison.Ordinal);
        }

        /// <summary>
        /// Single-entry cache for IsGallarenVessel, keyed on the vessel and its part count; scopeN
        /// starts at -1 so the first call always scans.
        /// </summary>
        static Vessel scopeV;
        static int scopeN = -1;
        static bool scopeR;

        static bool IsGallarenVessel(Vessel v)
        {
            if (v == null || v.parts == null)
                return false;
            // The cached answer is reused while the same vessel keeps the same part count. A swap
            // of parts that leaves the count unchanged keeps the old result.
            if (v == scopeV && v.parts.Count == scopeN)
                return scopeR;
            scopeV = v;
            scopeN = v.parts.Count;
            scopeR = false;
            for (int i = 0; i < v.parts.Count; i++)
                if (IsGallarenPart(v.parts[i]))
                {
                    scopeR = true;
                    break;
                }
            return scopeR;
        }

        void LateUpdate()
        {
            try
            {
                if (!on)
                    return;

                // Cheap vessel scan first; the site scan only runs when the
                // active vessel is not a framework vessel.
                bool ownVessel = IsGallarenVessel(FlightGlobals.ActiveVessel);
                // The vessel check comes first because its result is usually cached; the site scan
                // can walk every body.
                if (!ownVessel && !GallarenSiteScope.Near())
                    return;

                if (CameraManager.Instance == null
                    || CameraManager.Instance.currentCameraMode != CameraManager.CameraMode.Flight)
                    return; // leave map view and cockpits alone

                FlightCamera cam = FlightCamera.fetch;
                if (cam == null || cam.mainCamera == null)
                    return;

                // The hull push only applies to framework vessels, not to foreign craft that are
                // merely near a site.
                if (ownVessel && !GuardLoaded())
                    PushOutOfHull(cam);

                CelestialBody body = FlightGlobals.currentMainBody;
                if (body == null)
                    return;

                Vector3 p = cam.mainCamera.transform.position;
                Vector3 up = (p - (Vector3)body.position).normalized;
                double camAlt = body.GetAltitude(p);
                // Above 20 km the surface checks and the hull push skip nothing else; the hull
                // push has already run by this point.
                if (camAlt > 20000.0)
                    return; // orbital work: nothing to protect

                // How far the camera is below the nearest surface (>0 = below).
                float under = float.NegativeInfinity;
                // A raycast started Probe = 600 m above and 650 m long reaches 50 m below the
                // camera. A hit at 601 m gives under = 600 - 601 = -1.
                RaycastHit hit;

                // (1) Mound colliders on the scenery layer, raycast down
                // through the camera position.
                if (Physics.Raycast(p + up * Probe, -up, out hit, 650f, 32768, QueryTriggerInteraction.Ignore))
                    under = Probe - hit.distance;

                // (2) Terrain PQS height (sea level over oceans).
                if (body.pqsController != null)
                {
                    double h = body.pqsController.GetSurfaceHeight(
                        body.GetRelSurfaceNVector(body.GetLatitude(p), body.GetLongitude(p)))
                        - body.Radius;
                    // Over ocean the floor is sea level, so the camera is not held down to the sea
                    // bed.
                    if (body.ocean && h < 0.0)
                        h = 0.0;
                    // Taking the max keeps whichever surface is higher, the mound or the terrain.
                    // It stays -Infinity only when both checks are missing.
                    under = Mathf.Max(under, (float)(h - camAlt));
                }

                // Lifting starts once the camera is less than Margin above the ground. With under
                // = -1 (1 m above), it lifts; with under = -2, it does not.
                if (under > -Margin)
                {
                    // The pitch grows by Step each lifted frame, never past maxPitch. It takes
                    // about 29 frames to gain 1 degree.
                    cam.camPitch = Mathf.Min(cam.camPitch + Step, cam.maxPitch);
                    lifts++;
                    if (Time.realtimeSinceStartup - lastLog > 5f)
                    {
                        lastLog = Time.realtimeSinceStartup;
                        Debug.Log("[ZalbeTo] camera was " + under.ToString("F1")
                          + " m below the surface at alt " + camAlt.ToString("F0")
                          + " m - lifted (" + lifts + " frames)");
                    }
                }
            }
            catch (Exception ex)
            {
                // Never let a camera assist break the camera. Throttled.
                if (Time.realtimeSinceStartup - lastLog > 30f)
                {
                    // Shares lastLog with the lift log, so a recent lift message also delays the
                    // warning.
                    lastLog = Time.realtimeSinceStartup;
                    Debug.LogWarning("[ZalbeTo] camera floor check failed: " + ex);
                }
            }
        }
    }

    /// <summary>
    /// Caches the framework site groups and their bodies so the range test can run every frame.
    /// </summary>
    static class GallarenSiteScope
    {
        // Distance around a site group that counts as "near".
        const double Range = 25000.0;

        /// <summary>
        /// Kept parallel: groupBody[i] is the body of groups[i], and both are cleared and filled
        /// together.
        /// </summary>
        static readonly List<Transform> groups = new List<Transform>();
        static readonly List<CelestialBody> groupBody = new List<CelestialBody>();

        // Site scan: the direct children of every body (and its PQS) whose
        // name starts with the site prefix, active ones only.
        static float nextScan = -1f;
        static int lastCount = -1;
        static GameScenes scanScene = GameScenes.LOADING;
        static void Scan()
        {
            // Full body scan only on scene change or a 10 s heartbeat.
            if (HighLogic.LoadedScene == scanScene && Time.realtimeSinceStartup < nextScan)
                return;
            // The timer is set before the scan, so an exception mid-scan still waits 10 s before
            // retrying.
            scanScene = HighLogic.LoadedScene;
            nextScan = Time.realtimeSinceStartup + 10f;

            groups.Clear();
            groupBody.Clear();

            if (FlightGlobals.Bodies != null)
            {
                foreach (CelestialBody b in FlightGlobals.Bodies)
                {
                    if (b == null)
                        continue;
                    AddChildren(b.transform, b);
                    if (b.pqsController != null && b.pqsController.transform != b.transform)
                        AddChildren(b.pqsController.transform, b);
                }
            }

            // Fallback for framework objects not parented under a body: name
            // lookup. Only while nothing has been found.
            if (groups.Count == 0)
            {
                // Direct GameObject.Find by exact name only finds active objects; it is tried only
                // if the body scan found nothing.
                foreach (string n in Known)
                {
                    GameObject g = GameObject.Find(n);
                    if (g != null)
                        Add(g.transform, BodyOf(g.transform));
                }
            }

            // Logs only when the group count changes, not on every 10 s rescan.
            if (groups.Count != lastCount)
            {
                lastCount = groups.Count;
                Debug.Log("[GallarenSiteScope] " + HighLogic.LoadedScene + ": " + groups.Count
                    + " active StatioAromata group(s) found");
            }
        }

        static void AddChildren(Transform t, CelestialBody b)
        {
            if (t == null)
                return;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform c = t.GetChild(i);
                if (c != null && c.name.StartsWith("StatioAromata", StringComparison.Ordinal))
                    Add(c, b);
            }
        }

        static void Add(Transform t, CelestialBody b)
        {
            // Inactive or already listed transforms are skipped, so a group found under both a
            // body and its PQS is listed once.
            if (t == null || !t.gameObject.activeInHierarchy || groups.Contains(t))
                return;
            groups.Add(t);
            groupBody.Add(b);
        }

        static CelestialBody BodyOf(Transform t)
        {
            if (FlightGlobals.Bodies == null)
                return null;
            // Walks up the parents until a body or PQS transform matches; null leaves the group
            // usable against any body.
            for (Transform x = t; x != null; x = x.parent)
                foreach (CelestialBody b in FlightGlobals.Bodies)
                    if (b != null && (x == b.transform
                        || (b.pqsController != null && x == b.pqsController.transform)))
                        return b;
            return null;
        }

        static bool NearPos(Vector3d pos, CelestialBody body)
        {
            for (int i = 0; i < groups.Count; i++)
            {
                Transform t = groups[i];
                if (t == null || !t.gameObject.activeInHierarchy)
                    continue;
                // Never compare against a site group on a different body.
                if (body != null && groupBody[i] != null && body != groupBody[i])
                    continue;
                // Compares squared lengths to avoid a square root: 25000^2 = 6.25e8 m^2.
                if (((Vector3d)t.position - pos).sqrMagnitude < Range * Range)
                    return true;
            }
            return false;
        }

        static float nextCam;
        static Camera kscCam;

        /// <summary>
        /// Prefers the flight camera. Otherwise it returns a cached camera named "Camera 00",
        /// looking it up again at most every 2 s.
        /// </summary>
        static Camera KscCamera()
        {
            if (FlightCamera.fetch != null && FlightCamera.fetch.mainCamera != null
                && FlightCamera.fetch.mainCamera.isActiveAndEnabled)
                return FlightCamera.fetch.mainCamera;
            if (kscCam != null && kscCam.isActiveAndEnabled)
                return kscCam;
            if (Time.realtimeSinceStartup < nextCam)
                return null;     // no Camera.allCameras walk on idle frames
            nextCam = Time.realtimeSinceStartup + 2f;
            // Cleared before the walk so a camera that has vanished is not returned.
            kscCam = null;
            foreach (Camera c in Camera.allCameras)
                if (c != null && c.name == "Camera 00")
                {
                    kscCam = c;
                    break;
                }
            return kscCam;
        }

        // True when the active vessel or the camera is within 25 km of a
        // framework site.
        public static bool Near()
        {
            Scan();
            // No site group, nothing to protect.
            if (groups.Count == 0)
                return false;

            if (HighLogic.LoadedSceneIsFlight)
            {
                Vessel av = FlightGlobals.ActiveVessel;
                // The vessel is tested first; the camera test covers a camera panned far from the
                // craft.
                if (av != null && av.mainBody != null && NearPos(av.GetWorldPos3D(), av.mainBody))
                    return true;
                FlightCamera fc = FlightCamera.fetch;
                return fc != null && fc.mainCamera != null
                    && NearPos(fc.mainCamera.transform.position, FlightGlobals.currentMainBody);
            }
            // In the KSC scene, judge the camera against the home body.
            if (HighLogic.LoadedScene == GameScenes.SPACECENTER)
            {
                // Null on frames between lookups, so Near() reports false then.
                Camera cam = KscCamera();
                return cam != null && NearPos(cam.transform.position, FlightGlobals.GetHomeBody());
            }
            return false;
        }

        static readonly string[] Known =
        {
            "StatioAromata-PadI", "StatioAromata-PadII", "StatioAromata-Crawlerway",
            "StatioAromata-OrdoMissilium-M1", "StatioAromata-OrdoMissilium-M2",
            "StatioAromata-OrdoMissilium-M3", "StatioAromata-OrdoMissilium-M4"
        };
    }
}
