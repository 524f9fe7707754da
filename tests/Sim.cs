// Scene building shared by the job tests. Each test is a new game session: the world emptied, its
// cfg text in GameDatabase, and the add-on's assemblies loaded afresh from their files (so their
// static state is new, as at a game start) into AssemblyLoader, where the addon loader finds them.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using KerbalKonstructs.Core;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

static class Sim
{
    public static Assembly Gallaren, Requirements;

    public static void Start(string cfg = "", bool eve = false)
    {
        FrameDriver.Reset();
        Debug.Lines.Clear();
        PopupDialog.open.Clear();
        GameDatabase.Instance.root.nodes.Clear();
        GameDatabase.Instance.root.nodes.AddRange(ConfigNode.Parse(cfg).nodes);
        StaticDatabase.allCenters.Clear();
        LaunchSiteManager.allLaunchSites.Clear();
        HighLogic.CurrentGame = new Game();
        FlightGlobals.SetActiveVessel(null);
        EditorDriver.SelectedLaunchSiteName = null;
        Shader.SetGlobalFloat("_GallarenCloudShadowScale", 0f);
        Shader.SetGlobalFloat("_GallarenNearCloudShadowOff", 0f);
        KSPUtil.ApplicationRootPath = Directory.CreateTempSubdirectory("ksp").FullName;
        Directory.CreateDirectory(Path.Combine(KSPUtil.ApplicationRootPath, "GameData"));

        var session = new AssemblyLoadContext(null);
        Gallaren = session.LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "Gallaren.dll"));
        Requirements = session.LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "GallarenRequirements.dll"));
        AssemblyLoader.loadedAssemblies.Clear();
        foreach (Assembly a in new[] { Gallaren, Requirements, typeof(GroupCenter).Assembly })
            AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(a));
        if (eve) AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(typeof(Atmosphere.ScreenSpaceShadowsManager).Assembly));
    }

    public static void Scene(GameScenes scene, int frames = 1)
    {
        HighLogic.LoadScene(scene);
        FrameDriver.Frames(frames);
    }

    public static bool Logged(string text) => Debug.Lines.Any(l => l.Contains(text));

    // A body whose north pole touches the world origin, kept across scenes as KSP's are.
    public static CelestialBody Body(string name = "Earth", double radius = 6371000, bool home = true)
    {
        var go = new GameObject(name);
        go.transform.position = new Vector3(0f, (float)-radius, 0f);
        UnityEngine.Object.DontDestroyOnLoad(go);
        var b = go.AddComponent<CelestialBody>();
        b.bodyName = name;
        b.Radius = radius;
        b.isHomeWorld = home;
        b.gravParameter = 3.986e14 * Math.Pow(radius / 6371000, 2);
        return b;
    }

    // A vessel standing at pos on the body, made active.
    public static Vessel Vessel(CelestialBody body, Vector3 pos, Vessel.Situations sit = global::Vessel.Situations.LANDED, string landedAt = "")
    {
        var go = new GameObject("Vessel");
        go.transform.position = pos;
        var v = go.AddComponent<Vessel>();
        v.mainBody = body;
        v.situation = sit;
        v.landedAt = landedAt;
        v.altitude = body.GetAltitude(pos);
        FlightGlobals.SetActiveVessel(v);
        return v;
    }

    // A part of the vessel under its parent, with the modules of the MODULE nodes in cfg.
    public static Part Part(Vessel v, string name, Part parent = null, string cfg = "")
    {
        var go = new GameObject(name);
        go.transform.SetParent(v.transform, false);
        var p = go.AddComponent<Part>();
        p.partInfo = new AvailablePart { name = name, title = name };
        p.vessel = v;
        p.parent = parent;
        parent?.children.Add(p);
        v.parts.Add(p);
        foreach (ConfigNode m in ConfigNode.Parse(cfg).GetNodes("MODULE")) p.AddModule(m);
        return p;
    }

    public static Type Type(string name) =>
        Gallaren.GetTypes().Concat(Requirements.GetTypes()).First(t => t.Name == name);

    public static object Get(object o, string member)
    {
        Type t = o as Type ?? o.GetType();
        object self = o is Type ? null : o;
        const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        return t.GetField(member, all)?.GetValue(self) ?? t.GetProperty(member, all)?.GetValue(self);
    }

    public static void Set(object o, string member, object value)
    {
        Type t = o as Type ?? o.GetType();
        t.GetField(member, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
            .SetValue(o is Type ? null : o, value);
    }
}
