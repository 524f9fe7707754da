// Stand-in for Kerbal Space Program (assembly Assembly-CSharp): the game's config database and its
// cfg parser, the loaded assemblies, scenes and the addon loader, and game events. A plain stand-in
// of the host program, written from what the add-on calls; not KSP's own code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

public delegate void Callback();

/// <summary>
/// GameScenes has only these five values here, numbered 0 to 4, while KSP's enum also has scenes
/// such as SETTINGS and TRACKSTATION and numbers them otherwise, so a scene stored as an integer
/// does not carry over.
/// </summary>
public enum GameScenes { LOADING, MAINMENU, SPACECENTER, EDITOR, FLIGHT }

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    /// <summary>
    /// Startup offers five of KSP's options here; KSP also has values such as Instantly,
    /// TrackingStation and AllGameScenes, and numbers them differently.
    /// </summary>
    public enum Startup { MainMenu, SpaceCentre, EditorAny, Flight, EveryScene }
    public readonly Startup startup;
    public readonly bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

// Creates each [KSPAddon] class of the loaded assemblies when its scene starts.
public static class AddonLoader
{
    static readonly HashSet<Type> startedOnce = new HashSet<Type>();

    public static void StartAddons(GameScenes scene)
    {
        foreach (AssemblyLoader.LoadedAssembly la in AssemblyLoader.loadedAssemblies.ToArray())
            foreach (Type t in la.assembly.GetTypes())
            {
                var a = t.GetCustomAttribute<KSPAddon>(false);
                if (a == null || !typeof(MonoBehaviour).IsAssignableFrom(t) || !Fits(a.startup, scene)) continue;
                if (a.once && !startedOnce.Add(t)) continue;
                new GameObject(t.Name).AddComponent(t);
            }
    }

    static bool Fits(KSPAddon.Startup s, GameScenes scene) =>
        s == KSPAddon.Startup.EveryScene
        || (s == KSPAddon.Startup.MainMenu && scene == GameScenes.MAINMENU)
        || (s == KSPAddon.Startup.SpaceCentre && scene == GameScenes.SPACECENTER)
        || (s == KSPAddon.Startup.EditorAny && scene == GameScenes.EDITOR)
        || (s == KSPAddon.Startup.Flight && scene == GameScenes.FLIGHT);
}

public static class AssemblyLoader
{
    public class LoadedAssembly
    {
        public readonly Assembly assembly;
        public readonly string name;
        public LoadedAssembly(Assembly assembly) { this.assembly = assembly; name = assembly.GetName().Name; }
    }
    public static readonly List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();
}

public static class KSPUtil
{
    public static string ApplicationRootPath = "";
}

public class UISkinDef { }

public class FlightState
{
    public readonly List<ProtoVessel> protoVessels = new List<ProtoVessel>();
}

public class Game
{
    public readonly FlightState flightState = new FlightState();
}

public static class HighLogic
{
    public static GameScenes LoadedScene { get; private set; } = GameScenes.LOADING;
    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;
    public static bool LoadedSceneIsEditor => LoadedScene == GameScenes.EDITOR;
    public static Game CurrentGame = new Game();
    public static readonly UISkinDef UISkin = new UISkinDef();

    // The old scene's objects go, then the scene's own objects are made and its add-ons started.
    public static void LoadScene(GameScenes scene)
    {
        UnityEngine.SceneManagement.SceneManager.LoadScene(scene.ToString());
        // Dialogs are cleared on every scene change here, including those spawned with
        // persistAcrossScenes, whereas KSP keeps such a dialog through the change.
        PopupDialog.open.Clear();
        LoadedScene = scene;
        FlightGlobals.ready = false;
        if (Planetarium.fetch == null) UnityEngine.Object.DontDestroyOnLoad(new GameObject("Planetarium").AddComponent<Planetarium>());
        if (scene == GameScenes.FLIGHT)
        {
            new GameObject("FlightCamera").AddComponent<FlightCamera>();
            new GameObject("CameraManager").AddComponent<CameraManager>();
        }
        if (scene == GameScenes.SPACECENTER) new GameObject("Camera 00").AddComponent<Camera>();
        if (scene == GameScenes.EDITOR) new GameObject("EditorLogic").AddComponent<EditorLogic>();
        AddonLoader.StartAddons(scene);
        FlightGlobals.ready = scene == GameScenes.FLIGHT;
    }
}

public class ConfigNode
{
    public class Value
    {
        public string name, value;
        public Value(string name, string value) { this.name = name; this.value = value; }
    }

    public string name;
    public readonly List<Value> values = new List<Value>();
    public readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name = "") { this.name = name; }

    public bool HasValue(string key) => values.Any(v => v.name == key);
    public string GetValue(string key) => values.FirstOrDefault(v => v.name == key)?.value;
    public string[] GetValues(string key) => values.Where(v => v.name == key).Select(v => v.value).ToArray();
    public ConfigNode[] GetNodes(string key) => nodes.Where(n => n.name == key).ToArray();
    public ConfigNode GetNode(string key) => nodes.FirstOrDefault(n => n.name == key);
    public void AddValue(string key, object value) => values.Add(new Value(key, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)));
    public ConfigNode AddNode(ConfigNode node) { nodes.Add(node); return node; }

    public bool SetValue(string key, string value, bool createIfNotFound = false)
    {
        Value v = values.FirstOrDefault(x => x.name == key);
        if (v != null) v.value = value;
        else if (createIfNotFound) values.Add(new Value(key, value));
        return v != null || createIfNotFound;
    }

    // KSP's cfg text: "key = value" lines, "NAME" then { ... } for a node, // comments.
    public static ConfigNode Parse(string text)
    {
        var stack = new Stack<ConfigNode>();
        stack.Push(new ConfigNode("root"));
        string pending = "";
        foreach (string raw in text.Split('\n'))
        {
            string line = raw;
            int c = line.IndexOf("//", StringComparison.Ordinal);
            if (c >= 0) line = line.Substring(0, c);
            foreach (string piece in System.Text.RegularExpressions.Regex.Split(line, "([{}])"))
            {
                string s = piece.Trim();
                if (s == "{") { var n = stack.Peek().AddNode(new ConfigNode(pending)); stack.Push(n); pending = ""; }
                else if (s == "}") { if (stack.Count > 1) stack.Pop(); }
                else if (s.Contains("="))
                {
                    int eq = s.IndexOf('=');
                    stack.Peek().values.Add(new Value(s.Substring(0, eq).Trim(), s.Substring(eq + 1).Trim()));
                }
                else if (s.Length > 0) pending = s;
            }
        }
        return stack.Last();
    }

    public static ConfigNode Load(string path) => Parse(File.ReadAllText(path));
}

public class GameDatabase
{
    public static readonly GameDatabase Instance = new GameDatabase();
    // Host side: the top-level nodes of every cfg file read.
    public readonly ConfigNode root = new ConfigNode("GameData");
    public ConfigNode[] GetConfigNodes(string typeName) => root.GetNodes(typeName);
}

public static class GameEvents
{
    public struct FromToAction<A, B>
    {
        public A from;
        public B to;
        public FromToAction(A from, B to) { this.from = from; this.to = to; }
    }

    public static readonly EventData<FromToAction<ProtoVessel, ConfigNode>> onProtoVesselSave = new EventData<FromToAction<ProtoVessel, ConfigNode>>();
    public static readonly EventData<FromToAction<ProtoVessel, ConfigNode>> onProtoVesselLoad = new EventData<FromToAction<ProtoVessel, ConfigNode>>();
    public static readonly EventData<Vessel> onVesselGoOnRails = new EventData<Vessel>();
    public static readonly EventData<Vessel> onVesselGoOffRails = new EventData<Vessel>();
}

public class EventData<T>
{
    public delegate void OnEvent(T data);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent evt) => handlers.Add(evt);
    public void Remove(OnEvent evt) => handlers.Remove(evt);
    public void Fire(T data) { foreach (OnEvent h in handlers.ToArray()) h(data); }
}
