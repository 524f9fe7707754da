// Small working replacement for Kerbal Konstructs (assembly KerbalKonstructs), written from what
// the add-on calls: the static groups with their reference position on a body, and the launch
// sites that belong to them.
using System.Collections.Generic;
using UnityEngine;

namespace KerbalKonstructs.Core
{
    public static class StaticDatabase
    {
        // group centres by "body_group"
        public static Dictionary<string, GroupCenter> allCenters = new Dictionary<string, GroupCenter>();
    }

    public class KKLaunchSite
    {
        public string LaunchSiteName;
        public bool LaunchSiteIsHidden;
        public float refLat, refLon, refAlt;
    }

    public static class LaunchSiteManager
    {
        public static readonly List<KKLaunchSite> allLaunchSites = new List<KKLaunchSite>();

        public static void UnregisterLaunchSite(KKLaunchSite site) => allLaunchSites.Remove(site);
    }

    // A group of statics placed on a body at RefLatitude/RefLongitude, RadiusOffset above its radius.
    public class GroupCenter
    {
        public string Group;
        public CelestialBody CelestialBody;
        public double RefLatitude, RefLongitude;
        public float RadiusOffset;
        public Vector3 RadialPosition;
        public bool hidden;
        public List<KKLaunchSite> launchsites = new List<KKLaunchSite>();
        public readonly GameObject gameObject;

        public GroupCenter(string group, CelestialBody body)
        {
            Group = group;
            CelestialBody = body;
            gameObject = new GameObject(group);
            gameObject.transform.SetParent(body.transform, false);
            StaticDatabase.allCenters[body.name + "_" + group] = this;
        }

        public void Update()
        {
            Vector3d n = CelestialBody.GetRelSurfaceNVector(RefLatitude, RefLongitude);
            gameObject.transform.position = (Vector3)(CelestialBody.position + n * (CelestialBody.Radius + RadiusOffset));
        }

        public void SetInstancesEnabled(bool enabled)
        {
            for (int i = 0; i < gameObject.transform.childCount; i++)
                gameObject.transform.GetChild(i).gameObject.SetActive(enabled);
        }
    }
}
