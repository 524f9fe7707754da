// Stand-in for Kerbal Space Program (assembly Assembly-CSharp): bodies as plain spheres, vessels,
// parts and part modules, saved vessels, staging and recovery. A plain stand-in of the host program,
// written from what the add-on calls; not KSP's own code. The caller builds the world: bodies,
// vessels and their parts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

public struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public double sqrMagnitude => x * x + y * y + z * z;
    public double magnitude => Math.Sqrt(sqrMagnitude);
    public Vector3d normalized => this * (1.0 / magnitude);
    public static double Dot(Vector3d a, Vector3d b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator *(Vector3d a, double d) => new Vector3d(a.x * d, a.y * d, a.z * d);
    public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);
    public static explicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
}

// A body is a sphere around its transform's position; latitude and longitude are measured in world
// axes, y towards the north pole.
public class CelestialBody : MonoBehaviour
{
    public string bodyName;
    public double Radius;
    public double gravParameter;
    public bool isHomeWorld;
    public bool ocean;
    public PQS pqsController;

    public Vector3d position => transform.position;

    void Awake() => FlightGlobals.Bodies.Add(this);
    void OnDestroy() => FlightGlobals.Bodies.Remove(this);

    public Vector3d GetRelSurfaceNVector(double lat, double lon)
    {
        lat *= Math.PI / 180.0;
        lon *= Math.PI / 180.0;
        return new Vector3d(Math.Cos(lat) * Math.Cos(lon), Math.Sin(lat), Math.Cos(lat) * Math.Sin(lon));
    }
    public double GetAltitude(Vector3d pos) => (pos - position).magnitude - Radius;
    public double GetLatitude(Vector3d pos) => Math.Asin((pos - position).normalized.y) * 180.0 / Math.PI;
    public double GetLongitude(Vector3d pos) { Vector3d n = pos - position; return Math.Atan2(n.z, n.x) * 180.0 / Math.PI; }
}

// The terrain of a body: a sphere of its own radius, with sea level at the body's Radius.
public class PQS : MonoBehaviour
{
    public double radius;
    public double GetSurfaceHeight(Vector3d radialVector) => radius;
}

public static class FlightGlobals
{
    public static readonly List<CelestialBody> Bodies = new List<CelestialBody>();
    public static readonly List<Vessel> Vessels = new List<Vessel>();
    public static Vessel ActiveVessel { get; private set; }
    public static bool ready;
    public static List<Vessel> VesselsLoaded => Vessels.Where(v => v != null && v.loaded).ToList();
    public static CelestialBody currentMainBody => ActiveVessel != null ? ActiveVessel.mainBody : GetHomeBody();
    public static CelestialBody GetHomeBody() => Bodies.FirstOrDefault(b => b.isHomeWorld);
    public static double getAltitudeAtPos(Vector3d position) => currentMainBody.GetAltitude(position);
    public static void SetActiveVessel(Vessel v) => ActiveVessel = v;
}

public class Planetarium : MonoBehaviour
{
    public static Planetarium fetch;
    public CelestialBody Sun;
    public double UT;
    void Awake() => fetch = this;
    void Update() => UT += Time.deltaTime;
    public static double GetUniversalTime() => fetch != null ? fetch.UT : 0.0;
}

public enum VesselType { Debris, SpaceObject, Probe, Ship, Station }

public class Vessel : MonoBehaviour
{
    /// <summary>
    /// Situations here lacks KSP's ESCAPING and DOCKED and numbers its values 0 to 5, where KSP
    /// uses bit flags (LANDED 1, SPLASHED 2, PRELAUNCH 4 and so on).
    /// </summary>
    public enum Situations { LANDED, SPLASHED, PRELAUNCH, FLYING, SUB_ORBITAL, ORBITING }

    public string vesselName = "Untitled Space Craft";
    public readonly List<Part> parts = new List<Part>();
    public Situations situation = Situations.PRELAUNCH;
    public string landedAt = "";
    public bool Landed;
    public bool packed;
    public bool loaded = true;
    public CelestialBody mainBody;
    public double altitude;
    public double srfSpeed;
    public int currentStage = -1;

    void Awake() => FlightGlobals.Vessels.Add(this);
    void OnDestroy() => FlightGlobals.Vessels.Remove(this);

    // The altitude follows the vessel while it is off rails; on rails it keeps its stored value.
    void Update() { if (!packed && mainBody != null) altitude = mainBody.GetAltitude(transform.position); }

    public Vector3d GetWorldPos3D() => transform.position;
    public void SetPosition(Vector3d position) => transform.position = (Vector3)position;

    public Vector3d CoMD
    {
        get
        {
            double m = 0;
            Vector3d sum = new Vector3d();
            foreach (Part p in parts) { double pm = p.mass + p.GetResourceMass(); sum += (Vector3d)p.transform.position * pm; m += pm; }
            return m > 0 ? sum * (1.0 / m) : (Vector3d)transform.position;
        }
    }

    public void GoOnRails() { packed = true; GameEvents.onVesselGoOnRails.Fire(this); }
    public void GoOffRails() { packed = false; GameEvents.onVesselGoOffRails.Fire(this); }
}

public class AvailablePart
{
    public string name, title;
}

public class PartResource
{
    public double amount;
    public double density;
}

public class Part : MonoBehaviour
{
    public AvailablePart partInfo;
    public Vessel vessel;
    public Part parent;
    public readonly List<Part> children = new List<Part>();
    public float mass;
    public readonly List<PartResource> Resources = new List<PartResource>();
    public readonly List<PartModule> Modules = new List<PartModule>();
    public int inverseStage;
    public bool GroundContact;

    public Rigidbody Rigidbody => GetComponent<Rigidbody>();
    public float GetResourceMass() => (float)Resources.Sum(r => r.amount * r.density);
    public T FindModuleImplementing<T>() where T : class => Modules.OfType<T>().FirstOrDefault();

    void Awake() => gameObject.AddComponent<Rigidbody>();

    // Starts the modules when the vessel loads in flight, or when the part is placed in the editor.
    void Start()
    {
        // StartState has no Docked, Orbital or SubOrbital here, so a vessel that is SUB_ORBITAL,
        // ORBITING or FLYING starts its modules as Flying, where KSP passes Orbital or SubOrbital
        // for the first two.
        PartModule.StartState s = HighLogic.LoadedSceneIsEditor ? PartModule.StartState.Editor
            : vessel == null ? PartModule.StartState.None
            : vessel.situation == Vessel.Situations.PRELAUNCH ? PartModule.StartState.PreLaunch
            : vessel.situation == Vessel.Situations.LANDED ? PartModule.StartState.Landed
            : vessel.situation == Vessel.Situations.SPLASHED ? PartModule.StartState.Splashed : PartModule.StartState.Flying;
        foreach (PartModule m in Modules.ToArray()) m.OnStart(s);
    }

    // A module from a MODULE node: its type by name from the game's own (stock modules) and the loaded
    // assemblies, its KSPFields read.
    public PartModule AddModule(ConfigNode node)
    {
        string typeName = node.GetValue("name");
        Type t = AssemblyLoader.loadedAssemblies.Select(a => a.assembly).Prepend(typeof(Part).Assembly)
            .Select(a => a.GetTypes().FirstOrDefault(x => x.Name == typeName))
            .FirstOrDefault(x => x != null && typeof(PartModule).IsAssignableFrom(x));
        if (t == null) { Debug.LogWarning("[Part] no PartModule named " + typeName); return null; }
        var m = (PartModule)gameObject.AddComponent(t);
        m.part = this;
        Modules.Add(m);
        m.Load(node);
        return m;
    }

    // Let go of the parent: this part and its children become a vessel of their own.
    public void decouple(float breakForce = 0f)
    {
        if (parent == null) return;
        parent.children.Remove(this);
        parent = null;
        Vessel old = vessel;
        var go = new GameObject(partInfo?.title ?? name);
        go.transform.position = transform.position;
        Vessel nv = go.AddComponent<Vessel>();
        nv.vesselName = old.vesselName + " Debris";
        nv.mainBody = old.mainBody;
        nv.situation = old.situation;
        nv.landedAt = old.landedAt;
        nv.Landed = old.Landed;
        var move = new List<Part> { this };
        for (int i = 0; i < move.Count; i++) move.AddRange(move[i].children);
        foreach (Part p in move)
        {
            old.parts.Remove(p);
            nv.parts.Add(p);
            p.vessel = nv;
            p.transform.SetParent(go.transform, true);
        }
    }
}

[AttributeUsage(AttributeTargets.Field)]
public class KSPField : Attribute
{
    public bool isPersistant;
    public bool guiActive;
    public string guiName;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute
{
    public bool guiActive;
    public bool guiActiveEditor;
    public string guiName;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPAction : Attribute
{
    public readonly string guiName;
    public KSPAction(string guiName) { this.guiName = guiName; }
}

public class KSPActionParam { }

public class BaseEvent
{
    public string name, guiName;
    public bool active = true;
    internal Callback call;
    public void Invoke() => call();
}

public class BaseAction
{
    public string name;
    internal Action<KSPActionParam> call;
    public void Invoke(KSPActionParam param) => call(param);
}

public class BaseEventList : List<BaseEvent>
{
    public BaseEvent this[string name] => this.FirstOrDefault(e => e.name == name);
}

public class BaseActionList : List<BaseAction>
{
    public BaseAction this[string name] => this.FirstOrDefault(a => a.name == name);
}

public class PartModule : MonoBehaviour
{
    [Flags]
    public enum StartState { None = 0, Editor = 1, PreLaunch = 2, Landed = 4, Splashed = 32, Flying = 16 }

    public Part part;
    public Vessel vessel => part != null ? part.vessel : null;
    public readonly BaseEventList Events = new BaseEventList();
    public readonly BaseActionList Actions = new BaseActionList();

    public PartModule()
    {
        foreach (MethodInfo m in GetType().GetMethods())
        {
            var e = m.GetCustomAttribute<KSPEvent>();
            if (e != null) Events.Add(new BaseEvent { name = m.Name, guiName = e.guiName, call = (Callback)m.CreateDelegate(typeof(Callback), this) });
            var a = m.GetCustomAttribute<KSPAction>();
            if (a != null) Actions.Add(new BaseAction { name = m.Name, call = (Action<KSPActionParam>)m.CreateDelegate(typeof(Action<KSPActionParam>), this) });
        }
    }

    IEnumerable<FieldInfo> KspFields(bool persistentOnly) => GetType().GetFields()
        .Where(f => f.GetCustomAttribute<KSPField>() is KSPField k && (!persistentOnly || k.isPersistant));

    // Reads every KSPField that the node sets.
    public void Load(ConfigNode node)
    {
        // Values go through Convert.ChangeType, so a KSPField of an enum or vector type throws
        // here, while KSP parses those types.
        foreach (FieldInfo f in KspFields(false))
            if (node.HasValue(f.Name))
                f.SetValue(this, f.FieldType == typeof(string) ? node.GetValue(f.Name)
                    : Convert.ChangeType(node.GetValue(f.Name), f.FieldType, CultureInfo.InvariantCulture));
    }

    // Writes the module's name and its persistent fields, as a saved vessel keeps them.
    public void Save(ConfigNode node)
    {
        // Only the name and the persistent fields are written; a module saved by KSP also carries
        // isEnabled and EVENTS and ACTIONS nodes.
        node.AddValue("name", GetType().Name);
        foreach (FieldInfo f in KspFields(true)) node.AddValue(f.Name, f.GetValue(this));
    }

    public virtual void OnStart(StartState state) { }
    public virtual void OnActive() { }
    public virtual bool IsStageable() => false;
    public virtual bool StagingEnabled() => true;
    public virtual string GetInfo() => "";
}

public class ModuleEngines : PartModule
{
    public bool EngineIgnited;
    public float finalThrust;
    public List<Transform> thrustTransforms = new List<Transform>();
}

public class OrbitSnapshot
{
    public int ReferenceBodyIndex;
}

// A vessel in the save: loading one from its node and saving it into one fire the game events.
public class ProtoVessel
{
    public string vesselName;
    public VesselType vesselType;
    public Vessel.Situations situation;
    public string landedAt;
    public double latitude, longitude;
    public OrbitSnapshot orbitSnapShot = new OrbitSnapshot();
    public bool skipGroundPositioning;

    public ProtoVessel(ConfigNode node, Game game)
    {
        vesselName = node.GetValue("name");
        // Enum.Parse throws for a type outside these five, though KSP's VesselType also has values
        // such as Rover, Base, EVA and Flag.
        vesselType = (VesselType)Enum.Parse(typeof(VesselType), node.GetValue("type") ?? "Ship");
        situation = (Vessel.Situations)Enum.Parse(typeof(Vessel.Situations), node.GetValue("sit") ?? "PRELAUNCH");
        landedAt = node.GetValue("landedAt") ?? "";
        latitude = double.Parse(node.GetValue("lat") ?? "0", CultureInfo.InvariantCulture);
        longitude = double.Parse(node.GetValue("lon") ?? "0", CultureInfo.InvariantCulture);
        skipGroundPositioning = bool.Parse(node.GetValue("skipGroundPositioning") ?? "False");
        orbitSnapShot.ReferenceBodyIndex = int.Parse(node.GetNode("ORBIT")?.GetValue("REF") ?? "0");
        GameEvents.onProtoVesselLoad.Fire(new GameEvents.FromToAction<ProtoVessel, ConfigNode>(this, node));
    }

    public void Save(ConfigNode node)
    {
        node.AddValue("name", vesselName);
        node.AddValue("type", vesselType);
        node.AddValue("sit", situation);
        node.AddValue("landedAt", landedAt);
        node.AddValue("lat", latitude);
        node.AddValue("lon", longitude);
        node.AddValue("skipGroundPositioning", skipGroundPositioning);
        node.AddNode(new ConfigNode("ORBIT")).AddValue("REF", orbitSnapShot.ReferenceBodyIndex);
        GameEvents.onProtoVesselSave.Fire(new GameEvents.FromToAction<ProtoVessel, ConfigNode>(this, node));
    }
}

public static class ShipConstruction
{
    public static void RecoverVesselFromFlight(ProtoVessel pv, FlightState flightState, bool quick)
    {
        // Recovery here only drops the vessel from the flight state and logs; quick is ignored
        // and, unlike KSP, no recovery event fires and nothing is credited.
        flightState.protoVessels.Remove(pv);
        Debug.Log("[ShipConstruction] recovered " + pv.vesselName);
    }
}

namespace KSP.UI.Screens
{
    // Staging: each press fires the next stage down; its parts' stageable modules get OnActive.
    public static class StageManager
    {
        public static void ActivateNextStage()
        {
            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null || v.parts.Count == 0) return;
            if (v.currentStage < 0) v.currentStage = v.parts.Max(p => p.inverseStage) + 1;
            if (v.currentStage == 0) return;
            v.currentStage--;
            foreach (Part p in v.parts.Where(p => p.inverseStage == v.currentStage).ToArray())
                foreach (PartModule m in p.Modules.ToArray())
                    if (m.IsStageable() && m.StagingEnabled()) m.OnActive();
        }
    }
}
