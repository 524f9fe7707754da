/*
 * Checks that a vessel at the own pad is moved back to its recorded height when the ground check
 * drops it lower. Landed makes an active one-part vessel at 70 m, packed or not, and runs one
 * frame so its height is seen. Drop lowers the transform and the altitude together and runs a
 * frame. Packed vessels are restored. Unpacked ones are restored and stilled, but only for drops
 * over six metres, at most three times, and within a watch that starts at unpacking. Vessels at
 * LaunchPad are ignored.
 */
using UnityEngine;
using Xunit;

public class PadSpawnGuardTests
{
    const string Pad = "Statio Caelestis Aromata Pad I";

    // A vessel of one part standing at 70 m (the body's pole is the world origin), seen for one frame;
    // landed, or rolled out before launch.
    static Vessel Landed(bool packed, string at = Pad, Vessel.Situations sit = Vessel.Situations.LANDED)
    {
        var v = Sim.Vessel(FlightGlobals.Bodies[0], new Vector3(0, 70, 0), sit, at);
        Sim.Part(v, "p");
        if (packed) v.GoOnRails();
        FrameDriver.Frame();
        return v;
    }

    // KSP's ground check moves the vessel to this altitude; then one frame.
    static void Drop(Vessel v, float alt)
    {
        v.transform.position = new Vector3(0, alt, 0);
        v.altitude = alt;
        FrameDriver.Frame();
    }

    static void Flight()
    {
        Sim.Start();
        Sim.Body();
        Sim.Scene(GameScenes.FLIGHT);
    }

    [Fact]
    public void PutsBackPackedVesselDroppedOnPadFromFlightStart()
    {
        Flight();
        Vessel v = Landed(true, sit: Vessel.Situations.PRELAUNCH);
        // A drop of 9 m, from 70 to 61. Both the position and the altitude go back to 70.
        Drop(v, 61);
        Assert.Equal(70f, v.transform.position.y, 3);
        Assert.Equal(70, v.altitude, 3);
    }

    [Fact]
    public void UnpackedVesselPutBackStilledOverSixMetresAtMostThreeTimes()
    {
        Flight();
        Vessel v = Landed(false);
        Rigidbody rb = v.parts[0].Rigidbody;
        rb.velocity = rb.angularVelocity = new Vector3(0, -5, 0);
        Drop(v, 61);
        Assert.Equal(70f, v.transform.position.y, 3);
        Assert.Equal(Vector3.zero, rb.velocity);
        Assert.Equal(Vector3.zero, rb.angularVelocity);
        // A drop of only 5 m, from 70 to 65, stays where it is.
        Drop(v, 65);
        Assert.Equal(65f, v.transform.position.y, 3);
        Drop(v, 61);
        Drop(v, 61);
        Assert.Equal(70f, v.transform.position.y, 3);
        // This is the fourth 9 m drop. The restores at 189, 195 and 196 have used up the three
        // allowed, so the vessel stays at 61.
        Drop(v, 61);
        Assert.Equal(61f, v.transform.position.y, 3);
    }

    [Fact]
    public void WatchesFromUnpackingForSixSecondsAndOnlyOwnSites()
    {
        Flight();
        Vessel v = Landed(true, sit: Vessel.Situations.PRELAUNCH);
        // The 350 packed frames do not use up the watch, because it counts from unpacking. A drop
        // 250 frames later is still restored, but one after 310 frames is not.
        FrameDriver.Frames(350);
        v.GoOffRails();
        FrameDriver.Frames(250);
        Drop(v, 61);
        Assert.Equal(70f, v.transform.position.y, 3);
        FrameDriver.Frames(60);
        Drop(v, 61);
        Assert.Equal(61f, v.transform.position.y, 3);

        // This vessel stands at LaunchPad, not the own pad, so it is neither restored nor logged.
        Vessel other = Landed(true, "LaunchPad");
        Drop(other, 61);
        Assert.Equal(61f, other.transform.position.y, 3);
        Assert.False(Sim.Logged("on LaunchPad"));
    }
}
