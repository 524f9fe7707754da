/*
 * These tests cover pad arms swinging with no tower part. Pad builds a turned frame with a
 * `_launchpad` marker, arm copies with pivot nodes, and strip meshes placed straight on the frame.
 * It then sets a prelaunch vessel with an engine at Stand above the frame. Fire switches the
 * engine, Hinge finds the pivot made for a copy number, and Angle reads that pivot's local turn.
 */
using UnityEngine;
using Xunit;

public class PadArmsTests
{
    static Transform frame;
    static ModuleEngines engine;
    // A rocket standing on the pad has its centre of mass this far above the launch point.
    static readonly Vector3 Stand = Vector3.up * 15;

    // A turned pad frame in flight; each arm (y, tris, end): pivot at (0, y, 20), a strip from z 18 to end.
    static Vessel Pad(params (float y, int tris, float end)[] arms)
    {
        Sim.Start();
        var b = Sim.Body();
        Sim.Scene(GameScenes.FLIGHT, 0);
        frame = new GameObject("frame").transform;
        frame.position = new Vector3(5, 0, -3);
        // The frame is offset and turned 30 degrees so that results cannot depend on world axes.
        frame.rotation = Quaternion.AngleAxis(30, Vector3.up);
        Meshes.Node(frame, "_launchpad", Vector3.zero);
        var mobile = Meshes.Node(frame, "mobile", Vector3.zero);
        int n = 0;
        foreach (var (y, tris, end) in arms)
        {
            // The pre-increment numbers the copies from 1, matching Hinge(n) and the mesh names.
            var copy = Meshes.Node(mobile, "CLD_R9_SERVICE_ARM_COPY_" + ++n, Vector3.zero);
            Meshes.Node(copy, "SERVICE_ARM_R3_SWING_PIVOT_CONTROL_ART_ZERO", new Vector3(0, y, 20));
            Meshes.Strip(frame, "m" + n, new Vector3(-2, y - 1, 18), new Vector3(2, y + 1, end), tris);
        }
        var v = Sim.Vessel(b, frame.position + Stand, Vessel.Situations.PRELAUNCH);
        engine = (ModuleEngines)Sim.Part(v, "engine", null, "MODULE { name = ModuleEngines }").Modules[0];
        FrameDriver.Frame();
        return v;
    }

    static Transform Hinge(int n) => frame.Find("GallarenPadArmPivot_CLD_R9_SERVICE_ARM_COPY_" + n);
    static float Angle(int n) => Vector3.Angle(Hinge(n).localRotation * Vector3.forward, Vector3.forward);
    static void Fire(bool on) { engine.EngineIgnited = on; engine.finalThrust = on ? 50 : 0; }

    [Fact]
    public void IgnitionOnPadSwingsArmsStaggeredLowestFirst()
    {
        Pad((30, 200, 6), (20, 100, 6), (10, 200, 6));
        Fire(true);
        // 25 frames of 0.1 s is 2.5 s.
        FrameDriver.Frames(25, 0.1f);
        Assert.Equal(40, Angle(3), 0.5);    // lowest: 0.4 s latch, then half of 4 s
        Assert.Equal(30.7, Angle(1), 0.5);  // next kept arm 0.25 s later
        // At 5.5 s both swinging arms have reached 80.
        FrameDriver.Frames(30, 0.1f);
        Assert.Equal(80, Angle(1), 0.1);
        Assert.Equal(80, Angle(3), 0.1);
    }

    [Fact]
    public void SplitMovesOnlyWhollyInsideTrianglesAndLeavesThinArmsFixed()
    {
        Pad((10, 300, 2), (30, 100, 6));
        // strip crosses the envelope's end 4 m short of the launch point: 262 of 300 inside
        Assert.Equal(262 * 3, Hinge(1).Find("m1_arm").GetComponent<MeshFilter>().sharedMesh.GetTriangles(0).Length);
        // The 38 triangles outside remain in the original mesh on the frame.
        Assert.Equal(38 * 3, frame.Find("m1").GetComponent<MeshFilter>().sharedMesh.GetTriangles(0).Length);
        // Arm 2 keeps all 100 triangles on its hinge, yet it does not swing.
        Assert.Equal(100 * 3, Hinge(2).Find("m2_arm").GetComponent<MeshFilter>().sharedMesh.GetTriangles(0).Length);
        Fire(true);
        FrameDriver.Frames(60, 0.1f);
        Assert.Equal(0, Angle(2), 0.1);
    }

    [Fact]
    public void OnlyNearbyVesselTriggersScrubReArmsLiftOffSwings()
    {
        var v = Pad((10, 200, 6));
        // 400 m away, the vessel's ignition leaves the arm still.
        v.transform.position = new Vector3(400, 0, 0) + Stand;
        Fire(true);
        FrameDriver.Frames(60, 0.1f);
        Assert.Equal(0, Angle(1), 0.1);
        v.transform.position = frame.position + Stand;
        FrameDriver.Frames(20, 0.1f);
        Assert.True(Angle(1) > 5);
        // Cutting the engine returns the arm to 0 within one frame.
        Fire(false);
        FrameDriver.Frame();
        Assert.Equal(0, Angle(1), 0.1);
        // Raising the vessel 3 m with the engine off swings the arm fully to 80.
        v.transform.position = frame.position + Stand + Vector3.up * 3;
        FrameDriver.Frames(60, 0.1f);
        Assert.Equal(80, Angle(1), 0.1);
    }
}
