/*
 * These tests cover a tower module that moves service-arm meshes onto hinge transforms and swings
 * them, with a crane. The swing happens at engine ignition in flight, or through Retract and
 * Extend events in the editor, and the state survives Save. Model builds a fake model. Flight puts
 * the tower on a turned vessel with an engine child, and Editor makes a standalone part. Angle
 * reads a hinge's turn from the local rotation of the named piece's parent, and Arms checks every
 * hinge at once.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class LaunchTowerTests
{
    const string Mod = "MODULE { name = ModuleGallarenLaunchTower }";

    // The model: arm copies A (y 30, 50 tris), B (10, 120), C (20, 50); a hardware node of arm 2 (A); the crane.
    static Part Model(Part p)
    {
        var model = Meshes.Node(p.transform, "model", Vector3.zero);
        // The strips run from x -2 to 2 and z -1 to -8, two metres tall around each pivot height.
        foreach (var (name, y, n) in new[] { ("A", 30f, 50), ("B", 10f, 120), ("C", 20f, 50) })
        {
            var copy = Meshes.Node(model, "CLD_R9_SERVICE_ARM_COPY_" + name, Vector3.zero);
            Meshes.Node(copy, "SERVICE_ARM_R3_SWING_PIVOT_CONTROL_ART_ZERO", new Vector3(0, y, 0));
            Meshes.Strip(model, "arm" + name, new Vector3(-2, y - 1, -1), new Vector3(2, y + 1, -8), n);
        }
        Meshes.Node(model, "HWARM2_LADDER", new Vector3(0, 30, -3));
        Meshes.Node(model, "CLD_R6_ROOF_HAMMERHEAD_CRANE_ART", new Vector3(0, 40, 2));
        return p;
    }

    static PartModule Flight(out ModuleEngines e)
    {
        Sim.Start();
        var b = Sim.Body();
        Sim.Scene(GameScenes.FLIGHT);
        var v = Sim.Vessel(b, Vector3.zero);
        // The vessel is yawed 40 degrees so that results cannot depend on the world axes; Angle
        // only uses local rotation.
        v.transform.rotation = Quaternion.AngleAxis(40, Vector3.up);
        var t = Model(Sim.Part(v, "tower", null, Mod));
        e = (ModuleEngines)Sim.Part(v, "engine", t, "MODULE { name = ModuleEngines }").Modules[0];
        FrameDriver.Frame();
        return t.Modules[0];
    }

    // A part placed in the editor, outside any vessel.
    static PartModule Editor(ConfigNode node)
    {
        var p = new GameObject("tower").AddComponent<Part>();
        p.AddModule(node);
        Model(p);
        FrameDriver.Frame();
        return p.Modules[0];
    }

    // The turn of the hinge that holds the named piece: arm B's mesh, arm A's hardware, arm C's mesh or the crane.
    static float Angle(PartModule m, string piece) => Vector3.Angle(m.part.transform.Find("model")
        .GetComponentsInChildren<Transform>(true).First(t => t.name == piece).parent.localRotation * Vector3.forward, Vector3.forward);
    static void Arms(PartModule m, double arm, double crane)
    {
        Assert.Equal(arm, Angle(m, "armB_arm"), 0.5);
        Assert.Equal(arm, Angle(m, "HWARM2_LADDER"), 0.5);
        // Arm C's hinge stays at zero.
        Assert.Equal(0, Angle(m, "armC_arm"), 0.1);
        Assert.Equal(crane, Angle(m, "CLD_R6_ROOF_HAMMERHEAD_CRANE_ART"), 0.5);
    }

    [Fact]
    public void EngineIgnitionInFlightRetractsArmsAndCrane()
    {
        var m = Flight(out var e);
        e.EngineIgnited = true;
        e.finalThrust = 50;
        // 100 frames of 0.1 s is 10 s, long enough for the 9 s crane.
        FrameDriver.Frames(100, 0.1f);
        Arms(m, 80, 90);
    }

    [Fact]
    public void SetupHingesArmsWithTrianglesOrHardwareAndTheCrane()
    {
        Sim.Start();
        Sim.Scene(GameScenes.EDITOR);
        var model = Editor(ConfigNode.Parse(Mod).nodes[0]).part.transform.Find("model");
        // There are three pivots: the two swinging arms and arm C's fixed hinge.
        Assert.Equal(3, model.GetComponentsInChildren<Transform>(true).Count(t => t.name.StartsWith("GallarenTowerArmPivot_")));
        // All 120 of arm B's triangles (360 indices) end up on pivot 0.
        Assert.Equal(360, model.Find("GallarenTowerArmPivot_0/armB_arm").GetComponent<MeshFilter>().sharedMesh.GetTriangles(0).Length);
        // arm C, too thin and without hardware, keeps its triangles on a hinge that does not swing
        Assert.Equal(150, model.Find("GallarenTowerArmPivot_1/armC_arm").GetComponent<MeshFilter>().sharedMesh.GetTriangles(0).Length);
        var ladder = model.GetComponentsInChildren<Transform>(true).First(t => t.name == "HWARM2_LADDER");
        // The hardware node shares a hinge with arm A's mesh.
        Assert.True(ladder.parent.name.StartsWith("GallarenTowerArmPivot_") && ladder.parent.Find("armA_arm") != null);
        Assert.NotNull(model.Find("GallarenTowerCranePivot/CLD_R6_ROOF_HAMMERHEAD_CRANE_ART"));
    }

    [Fact]
    public void RetractExtendEventsInTheEditorAndTheSavedState()
    {
        Sim.Start();
        Sim.Scene(GameScenes.EDITOR);
        var m = Editor(ConfigNode.Parse(Mod).nodes[0]);
        m.Events["Retract"].Invoke();
        Assert.False(m.Events["Retract"].active);
        Assert.True(m.Events["Extend"].active);
        // 24 frames of 0.1 s is 2.4 s.
        FrameDriver.Frames(24, 0.1f);
        Assert.Equal(40, Angle(m, "armB_arm"), 0.5);   // 0.4 s latch, then half of 4 s
        Assert.Equal(30.7, Angle(m, "HWARM2_LADDER"), 0.5); // 0.25 s later
        Assert.Equal(11, Angle(m, "CLD_R6_ROOF_HAMMERHEAD_CRANE_ART"), 0.5);   // crane over 9 s
        FrameDriver.Frames(23, 0.1f);
        // 47 frames is 4.7 s, past the ladder's 0.4 + 0.25 + 4 = 4.65 s.
        Assert.Equal(80, Angle(m, "HWARM2_LADDER"), 0.1);   // timeline 4.65 s
        // This brings the total to 9.1 s, past the crane's 9 s.
        FrameDriver.Frames(44, 0.1f);
        Arms(m, 80, 90);
        var node = new ConfigNode("MODULE");
        m.Save(node);
        // A new editor part loaded from the saved node starts at the retracted angles after one
        // frame.
        Arms(Editor(node), 80, 90);
        m.Events["Extend"].Invoke();
        // 9.1 s is enough for the crane to return as well.
        FrameDriver.Frames(91, 0.1f);
        Arms(m, 0, 0);
        Assert.True(m.Events["Retract"].active && !m.Events["Extend"].active);
    }

    [Fact]
    public void AutoRetractToggleAndArmsSwinging()
    {
        dynamic m = Flight(out var e);
        m.Events["ToggleAuto"].Invoke();
        // One toggle turns auto-retract off, so 6 s of ignition leaves every hinge at 0.
        Assert.Equal("Auto-retract at ignition: OFF", m.Events["ToggleAuto"].guiName);
        e.EngineIgnited = true;
        e.finalThrust = 50;
        FrameDriver.Frames(60, 0.1f);
        Assert.False(m.ArmsSwinging(0.85f));
        Arms(m, 0, 0);
        m.Events["ToggleAuto"].Invoke();
        // Turning auto-retract back on with the engine still burning starts the swing. The result
        // is still true at 3.9 s and false at 4.0 s.
        Assert.True(m.ArmsSwinging(0.85f));
        FrameDriver.Frames(39, 0.1f);
        Assert.True(m.ArmsSwinging(0.85f));
        FrameDriver.Frame(0.1f);
        Assert.False(m.ArmsSwinging(0.85f));
    }
}
