using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using KerbalKonstructs.Core;

namespace Gallaren
{
    // Fits the Kerbal Konstructs launch site groups listed in GALLAREN_GROUND_FIT to the
    // Sol system scale.
    //
    // At Real scale a group is raised by its configured rise, unless Mirage streams the
    // terrain from the web (then the rise is not applied).
    //
    // At Quarter and Stock scale each group is moved so that its offset from the site
    // centre stays the same in metres, and its height is set from the configured ground
    // height of that scale. A group flagged for the scale is hidden instead.

    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class GallarenGroundFit : MonoBehaviour
    {
        void Start()
        {
            // The object must outlive the main menu scene, or the coroutine would stop when the
            // scene changes.
            DontDestroyOnLoad(this);
            StartCoroutine(Run());
        }

        IEnumerator Run()
        {
            // the site groups may not be created yet, so the adjustment waits and tries
            // again for a while
            for (int i = 0; i < 120; i++)
            {
                if (Apply()) yield break;
                yield return new WaitForSecondsRealtime(0.5f);
            }
            Debug.LogWarning("[GallarenGroundFit] launch site groups not found - site left as configured");
        }

        static bool WebTerrain(out string why)
        {
            bool web = false;
            why = "Mirage settings not found (base terrain assumed)";
            foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("Mirage"))
                if (node.HasValue("webStreaming"))
                {
                    // If several Mirage nodes set webStreaming, the last one decides. Any value
                    // other than "true" (in any case) counts as base terrain.
                    web = string.Equals(node.GetValue("webStreaming").Trim(), "true", StringComparison.OrdinalIgnoreCase);
                    why = "Mirage webStreaming = " + node.GetValue("webStreaming").Trim();
                }
            return web;
        }

        static string SolScale()
        {
            foreach (ConfigNode n in GameDatabase.Instance.GetConfigNodes("Sol_Configuration"))
            {
                string s = (n.GetValue("SystemScale") ?? "").Trim();
                if (s.Equals("Quarter", StringComparison.OrdinalIgnoreCase)) return "Quarter";
                if (s.Equals("Stock", StringComparison.OrdinalIgnoreCase)) return "Stock";
            }
            // Sol_Configuration nodes exist but none says Quarter or Stock (including a missing
            // SystemScale), so the scale is taken as Real. null is returned only when there are no
            // such nodes at all.
            return GameDatabase.Instance.GetConfigNodes("Sol_Configuration").Length == 0 ? null : "Real";
        }

        static float ReadFloat(ConfigNode n, string key, float fallback)
        {
            float v;
            // This accepts only invariant-culture numbers, such as "1.5" with a dot. A missing or
            // unparsable value gives the fallback.
            if (!n.HasValue(key) || !float.TryParse(n.GetValue(key), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out v)) return fallback;
            return v;
        }

        static double ReadDouble(ConfigNode n, string key, double fallback)
        {
            double v;
            if (!n.HasValue(key) || !double.TryParse(n.GetValue(key), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out v)) return fallback;
            return v;
        }

        static bool Apply()
        {
            Dictionary<string, ConfigNode> defs = new Dictionary<string, ConfigNode>();
            double centreLat = double.NaN, centreLon = double.NaN;
            foreach (ConfigNode root in GameDatabase.Instance.GetConfigNodes("GALLAREN_GROUND_FIT"))
            {
                // The earlier value is passed as the fallback. A later GALLAREN_GROUND_FIT node
                // overrides the centre only where it sets a key, and the centre stays NaN if none
                // sets it.
                centreLat = ReadDouble(root, "centreLatitude", centreLat);
                centreLon = ReadDouble(root, "centreLongitude", centreLon);
                foreach (ConfigNode g in root.GetNodes("GROUP"))
                    if (g.HasValue("name")) defs[g.GetValue("name").Trim()] = g;
            }
            if (defs.Count == 0)
            {
                Debug.Log("[GallarenGroundFit] no GALLAREN_GROUND_FIT groups");
                return true; // nothing to do
            }

            string terrainWhy;
            bool terrainWeb = WebTerrain(out terrainWhy);
            string scale = SolScale();
            if (scale == null)
            {
                // Sol not installed
                Debug.Log("[GallarenGroundFit] Sol not installed - site groups left as Kerbal Konstructs places them");
                return true;
            }

            List<GroupCenter> centres = new List<GroupCenter>();
            // The group list is read through reflection, so a Kerbal Konstructs build without this
            // field makes Apply give up with true rather than retry.
            System.Reflection.FieldInfo fAll = typeof(StaticDatabase).GetField("allCenters",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.NonPublic);
            IDictionary all = fAll != null ? fAll.GetValue(null) as IDictionary : null;
            if (all == null)
            {
                Debug.LogWarning("[GallarenGroundFit] Kerbal Konstructs group list not readable (other KK version?) - site left as built");
                return true;
            }
            foreach (object o in all.Values)
            {
                GroupCenter gc = o as GroupCenter;
                // Only Earth groups whose group name is configured are counted. Groups on other
                // bodies never match.
                if (gc == null || gc.CelestialBody == null || gc.CelestialBody.name != "Earth") continue;
                if (!defs.ContainsKey(gc.Group)) continue;
                centres.Add(gc);
            }

            // Every configured group must be found on Earth before any change is made. Otherwise a
            // later retry would move or raise groups that were already adjusted a second time.
            if (centres.Count < defs.Count) return false; // not created yet - try again

            foreach (GroupCenter gc in centres)
            {
                ConfigNode def = defs[gc.Group];

                // the configured rise is not applied when the terrain is web-streamed
                float rise = terrainWeb ? 0f : ReadFloat(def, "rise", 0f);
                if (scale == "Real")
                {
                    if (rise != 0f)
                    {
                        gc.RadiusOffset += rise;
                        Refresh(gc, 0, 0, rise);
                        Debug.Log("[GallarenGroundFit] " + terrainWhy + ", scale Real: " + gc.Group
                            + " raised " + rise.ToString("F2", CultureInfo.InvariantCulture) + " m");
                    }
                    continue;
                }

                // Quarter and Stock bodies are treated as 1/4 and 1/9 the size of Real.
                double q = (scale == "Quarter") ? 4.0 : 9.0;

                // this edition's spot is at sea on the smaller body: the group does not show
                string hideKey = (scale == "Quarter") ? "hideQuarter" : "hideStock";
                if (string.Equals((def.GetValue(hideKey) ?? "").Trim(), "true", StringComparison.OrdinalIgnoreCase))
                {
                    Hide(gc);
                    Debug.Log("[GallarenGroundFit] scale " + scale + ": " + gc.Group
                        + " hidden (its spot is over the sea on this smaller Earth)");
                    continue;
                }

                float ground = ReadFloat(def, "ground", float.NaN);
                if (float.IsNaN(ground) || double.IsNaN(centreLat) || double.IsNaN(centreLon))
                {
                    Debug.LogWarning("[GallarenGroundFit] " + gc.Group + ": no Real-scale ground / site centre in GALLAREN_GROUND_FIT - left as built");
                    continue;
                }

                // Where the group currently stands, measured from the site centre in the
                // Real geometry, is put back at the same offset of the site centre in the
                // edition geometry (same scale factor along both axes, with the site
                // centre's longitude converted to metres and back per latitude).
                double latOld = gc.RefLatitude, lonOld = gc.RefLongitude;
                // Stretch the group's offset from the site centre by q, the size ratio of Real to
                // this scale. At Quarter (q = 4) a group 0.01° north of a centre at 28.5° ends up
                // 0.04° north, so it keeps the same distance in metres on the smaller body.
                double latNew = centreLat + q * (latOld - centreLat);
                // A degree of longitude spans cos(lat) times the body radius in metres. The old
                // offset is turned into metres at latOld and back into degrees at latNew. Using
                // one latitude for both would skew east-west spacing as the group moves north or
                // south.
                double lonNew = centreLon + q * (lonOld - centreLon)
                                * Math.Cos(latOld * Math.PI / 180.0) / Math.Cos(latNew * Math.PI / 180.0);

                float gRef = ReadFloat(def, scale == "Quarter" ? "groundQuarter" : "groundStock", ground);
                // This is measured from the configured Real-scale ground, so the group's own
                // height above ground carries over unchanged.
                float rel = gc.RadiusOffset - ground;          // freestanding part of the group
                // Ground heights are given in Real metres and divided by q. The freestanding part
                // (rel) keeps its full height. At Stock (q = 9) with groundStock 90, a group 5 m
                // above ground gets an offset of 10 + 5 + rise/9.
                float newOffset = (float)(gRef / q) + rel + (float)(rise / q);

                gc.RefLatitude = latNew;
                gc.RefLongitude = lonNew;
                gc.RadiusOffset = newOffset;
                // The altitude change is measured from rel + ground rather than the old
                // RadiusOffset. Those two are equal, since rel was taken from RadiusOffset just
                // before it was overwritten.
                Refresh(gc, latNew - latOld, lonNew - lonOld, newOffset - (rel + ground));

                Debug.Log("[GallarenGroundFit] " + terrainWhy + ", scale " + scale + ": " + gc.Group
                    + " moved from " + latOld.ToString("F5", CultureInfo.InvariantCulture)
                    + "," + lonOld.ToString("F5", CultureInfo.InvariantCulture) + " to "
                    + latNew.ToString("F5", CultureInfo.InvariantCulture) + "," + lonNew.ToString("F5", CultureInfo.InvariantCulture)
                    + " (same layout in metres), height " + newOffset.ToString("F2", CultureInfo.InvariantCulture)
                    + " m (ground " + (gRef / q).ToString("F2", CultureInfo.InvariantCulture) + " m)");
            }
            return true;
        }

        // A group whose spot is at sea on the smaller body is not shown: its objects
        // sink out of sight and its launch sites are removed from the list.
        static void Hide(GroupCenter gc)
        {
            try
            {
                gc.hidden = true;
                // The group is sunk 3000 m below its reference height, in addition to being
                // flagged hidden and having its instances disabled.
                gc.RadiusOffset = -3000f;
                gc.Update();
                gc.SetInstancesEnabled(false);

                if (gc.launchsites == null) return;
                System.Reflection.MethodInfo unreg = typeof(LaunchSiteManager).GetMethod(
                    "UnregisterLaunchSite",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic);
                foreach (KKLaunchSite site in gc.launchsites)
                {
                    if (site == null) continue;
                    // This setter is wrapped on its own so a failure here still lets the site be
                    // unregistered.
                    try { site.LaunchSiteIsHidden = true; } catch (Exception) { }
                    // If UnregisterLaunchSite is not found, the site is only flagged hidden.
                    if (unreg != null) unreg.Invoke(null, new object[] { site });
                    Debug.Log("[GallarenGroundFit] launch site '" + site.LaunchSiteName + "' removed from the list");
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[GallarenGroundFit] " + gc.Group + " hide: " + e.Message);
            }
        }

        // Moves the group to its new position and shifts the reference position of the
        // launch sites that belong to it by the same amount.
        static void Refresh(GroupCenter gc, double dLat, double dLon, float dAlt)
        {
            try
            {
                // RadialPosition is recomputed only when the position moved. A pure raise at Real
                // scale keeps the position and only updates the height.
                if (dLat != 0 || dLon != 0)
                    if (gc.CelestialBody != null)
                        gc.RadialPosition = (Vector3)(gc.CelestialBody.GetRelSurfaceNVector(
                                gc.RefLatitude, gc.RefLongitude).normalized * gc.CelestialBody.Radius);
                gc.Update();
                if (gc.launchsites != null)
                    foreach (KKLaunchSite site in gc.launchsites)
                    {
                        if (site == null) continue;
                        // refLat and refLon are floats. The double deltas are narrowed, so very
                        // small shifts lose precision.
                        site.refLat += (float)dLat;
                        site.refLon += (float)dLon;
                        site.refAlt += dAlt;
                    }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[GallarenGroundFit] " + gc.Group + ": " + e.Message);
            }
        }
    }
}
