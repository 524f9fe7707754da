/*
 * These tests cover a mount module that holds a rocket to the ground with a FixedJoint and
 * releases it, together with a tower module whose arms retract first. Build assembles rocket,
 * mount and tower in one flight vessel, adds an engine with two thrust transforms, adds arm nodes
 * on the tower and puts a deck collider under the stack. The static fields are shared, so each
 * test calls Build first. Thrust sets thrust as a thrust-to-weight ratio, and Run plays fixed 0.02
 * s frames.
 */
using KSP.UI.Screens;
using UnityEngine;
using Xunit;

public class LaunchMountTests
{
    static Part rocket, mount, tower;
    static ModuleEngines engine;
    static Transform deck;
    static PartModule M => mount.Modules[0];
    /// <summary>
    /// This is true once both the mount and the tower belong to a vessel other than the rocket's.
    /// </summary>
    static bool Free => mount.vessel != rocket.vessel && tower.vessel != rocket.vessel;
    /// <summary>
    /// Reads a named field of the part's first module through Sim.Get.
    /// </summary>
    static object Mod(Part p, string f) => Sim.Get(p.Modules[0], f);

    // rocket (8 t + 2 t fuel) -> mount (5 t) -> tower (5 t, one arm); deck top depth m above the mount's bottom
    static void Build(string towerCfg = "", float depth = -9)
    {
        Sim.Start();
        var body = Sim.Body();
        Sim.Scene(GameScenes.FLIGHT);
        var v = Sim.Vessel(body, Vector3.zero);
        rocket = Sim.Part(v, "rocket");
        rocket.mass = 8;
        // 1 unit at density 2 gives the 2 t of fuel, so with the 8 t dry mass the rocket weighs 10
        // t.
        rocket.Resources.Add(new PartResource { amount = 1, density = 2 });
        rocket.Modules.Add(engine = rocket.gameObject.AddComponent<ModuleEngines>());
        engine.thrustTransforms.Add(Child(rocket.transform, "down"));
        engine.thrustTransforms.Add(Child(rocket.transform, "side"));
        // Only "down" is turned 90 degrees about x; "side" keeps its default orientation.
        engine.thrustTransforms[0].rotation = Quaternion.AngleAxis(90, new Vector3(1, 0, 0));
        mount = Sim.Part(v, "mount", rocket, "MODULE { name = ModuleGallarenLaunchMount }");
        mount.mass = 5;
        Child(mount.transform, "col").gameObject.AddComponent<BoxCollider>();
        tower = Sim.Part(v, "tower", mount, "MODULE { name = ModuleGallarenLaunchTower\n" + towerCfg + " }");
        tower.mass = 5;
        var model = Child(tower.transform, "model");
        Child(Child(model, "CLD_R9_SERVICE_ARM_COPY_0"), "SERVICE_ARM_R3_SWING_PIVOT_CONTROL_ART_ZERO");
        Child(model, "HWARM0_x");
        deck = new GameObject("deck").transform;
        // The deck is a 20 by 20 by 1 box placed relative to depth, so a positive depth puts it
        // above the mount's base.
        deck.position = new Vector3(0, depth - 1, 0);
        deck.gameObject.AddComponent<BoxCollider>().size = new Vector3(20, 1, 20);
        FrameDriver.Frame();
    }

    static Transform Child(Transform p, string n)
    {
        var t = new GameObject(n).transform;
        t.SetParent(p, false);
        return t;
    }

    static void Run(float s) => FrameDriver.Frames((int)System.Math.Round(s / 0.02f));

    static void Thrust(double twr) // weight 10 t x g, half of it out of the sideways nozzle
    {
        engine.EngineIgnited = true;
        // 3.986e14 / 6371000² ≈ 9.82 m/s². The factor 20 is the 10 t weight doubled, because only
        // half the thrust counts, so a TWR of 1.06 gives about 208 of thrust.
        engine.finalThrust = (float)(twr * 20 * 3.986e14 / 6371000.0 / 6371000.0);
    }

    [Fact]
    public void MountPinsRocketAndLetsItGoOnceLiftedAndArmsClear()
    {
        Build();
        Assert.NotNull(mount.GetComponent<FixedJoint>());
        Assert.True(mount.GroundContact && rocket.vessel.Landed);
        StageManager.ActivateNextStage();
        // Staging arms the mount.
        Assert.True((bool)Sim.Get(M, "armed"));
        Thrust(1.06);
        // After 3.5 s above release TWR the rocket is still held while the tower reports its arms
        // retracted. It is free by 4 s.
        Run(3.5f);
        Assert.Same(rocket.vessel, mount.vessel);
        Assert.True((bool)Mod(tower, "retracted"));
        Run(0.5f);
        Assert.True(Free);
        Assert.Equal("released", Sim.Get(M, "holdStatus"));
        FlightGlobals.SetActiveVessel(mount.vessel);
        // Staging again from the detached mount's vessel leaves the mount unarmed.
        StageManager.ActivateNextStage();
        Assert.False((bool)Sim.Get(M, "armed"));
    }

    [Fact]
    public void HoldsUnderReleaseTwrAndWaitsOnArmsAtMostArmHoldMax()
    {
        // With swingSeconds 100, 8 s at 1.04 holds the rocket. A single 0.02 s dip resets the
        // count, and release then comes between 5.9 and 6.1 s after the dip even though the arms
        // are still slow.
        Build("swingSeconds = 100");
        StageManager.ActivateNextStage();
        Thrust(1.04);
        Run(8);
        Thrust(1.06);
        Run(3);
        Thrust(1.04);
        Run(0.02f);
        Thrust(1.06);
        Run(5.9f);
        Assert.Same(rocket.vessel, mount.vessel);
        Run(0.2f);
        Assert.True(Free);
    }

    [Fact]
    public void ReleaseEventAndActionLetGoAtOnceParentlessIsReleased()
    {
        Build();
        var b = Sim.Part(rocket.vessel, "b", rocket, "MODULE { name = ModuleGallarenLaunchMount }");
        var c = Sim.Part(rocket.vessel, "c", null, "MODULE { name = ModuleGallarenLaunchMount }");
        FrameDriver.Frame();
        StageManager.ActivateNextStage();
        // Part c has no parent, so staging does not arm it and it reports released.
        Assert.False((bool)Mod(c, "armed"));
        Assert.Equal("released", Mod(c, "holdStatus"));
        // The event on the mount and the action on b each release at once, with no thrust.
        M.Events["ReleaseNow"].Invoke();
        b.Modules[0].Actions["ReleaseAction"].Invoke(new KSPActionParam());
        Assert.True(Free);
        Assert.NotSame(rocket.vessel, b.vessel);
        Assert.Equal("released", Mod(b, "holdStatus"));
    }

    [Theory]
    [InlineData(0.5f, 0.505f)]
    [InlineData(3.6f, 0f)]
    public void LiftsVesselLoadedInsideDeckOnlyOnce(float depth, float lift)
    {
        // A depth of 0.5 raises the stack to 0.505. A depth of 3.6 leaves it at 0.
        Build(depth: depth);
        Assert.Equal(lift, rocket.transform.position.y, 3);
        Assert.Equal(lift, mount.transform.position.y, 3);
        rocket.vessel.GoOnRails();
        FrameDriver.Frame();
        // Going on rails removes the joint.
        Assert.True(mount.GetComponent<FixedJoint>() == null);
        // The deck is raised 0.5, yet after going off rails the joint returns and the height stays
        // the same, so the lift happens only at the first load.
        deck.position += Vector3.up * 0.5f;
        rocket.vessel.GoOffRails();
        FrameDriver.Frame();
        Assert.NotNull(mount.GetComponent<FixedJoint>());
        Assert.Equal(lift, mount.transform.position.y, 3);
    }
}
