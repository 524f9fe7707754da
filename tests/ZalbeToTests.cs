/*
 * Checks a flight-camera adjustment that lifts the camera's pitch near a floor and moves the
 * camera out of the active vessel's own colliders. Fly starts a flight scene with an active
 * one-part vessel at the body's pole, which is the world origin, and sets the type's static on
 * field. Pitch places the camera at a height, runs a frame and returns camPitch, which carries
 * over between calls. The floor is the highest of layer-15 colliders, terrain and, over an ocean,
 * sea level. Vessels without the GallarenCore part are handled only while on is set and near an
 * active site object.
 */
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using Xunit;

public class ZalbeToTests
{
    CelestialBody body;
    FlightCamera fc;

    Vessel Fly(string part = "GallarenCore", bool on = true)
    {
        Sim.Start();
        body = Sim.Body();
        Sim.Scene(GameScenes.FLIGHT);
        fc = FlightCamera.fetch;
        Vessel v = Sim.Vessel(body, Vector3.zero);
        Sim.Part(v, part);
        Sim.Set(Sim.Type("ZalbeTo"), "on", on);
        return v;
    }

    static GameObject Box(Vector3 pos, int layer = 15, Transform parent = null, float size = 1f)
    {
        var g = new GameObject("box") { layer = layer };
        g.transform.SetParent(parent, false);
        g.transform.position = pos;
        g.AddComponent<BoxCollider>().size = Vector3.one * size;
        return g;
    }

    /// <summary>
    /// The box is 20 m across and centred 10 m down, so its top face lies at height 0.
    /// </summary>
    static GameObject Mound() => Box(new Vector3(0f, -10f, 0f), size: 20f);

    float Pitch(float camY)
    {
        fc.mainCamera.transform.position = new Vector3(0f, camY, 0f);
        FrameDriver.Frame();
        return fc.camPitch;
    }

    [Fact]
    public void FlightStartLiftsCameraOverMoundForGallarenVessel()
    {
        Fly();
        Mound();
        Pitch(1f);
        // Each frame with the camera 1 m over the floor adds 0.035 to the pitch, so two frames
        // give 0.07.
        Assert.Equal(0.07f, Pitch(1f), 4);
    }

    [Fact]
    public void FloorIsHigherOfMoundAndTerrainAndSeaLevelOverOcean()
    {
        Fly();
        GameObject mound = Mound();
        Assert.Equal(0f, Pitch(3f));
        body.pqsController = new GameObject("pqs").AddComponent<PQS>();
        body.pqsController.radius = body.Radius + 5;
        // At 3 m the camera sits above the mound and is not lifted. Terrain 5 m above the pole
        // then puts it under the floor, adding one step.
        Assert.Equal(0.035f, Pitch(3f), 4);
        mound.SetActive(false);
        body.pqsController.radius = body.Radius - 100;
        Assert.Equal(0.035f, Pitch(1f), 4);
        body.ocean = true;
        Assert.Equal(0.07f, Pitch(1f), 4);
        fc.camPitch = 1.49f;
        // A step from 1.49 would pass the limit, so the pitch stops at maxPitch.
        Assert.Equal(fc.maxPitch, Pitch(1f));
    }

    [Fact]
    public void ZoomsOutOfOwnHullOnlyAndNotWithGallarenSmoke()
    {
        Vessel own = Fly();
        Vessel other = Sim.Vessel(body, Vector3.zero);
        Box(new Vector3(0f, 100f, 0f), 0, Sim.Part(other, "Other").transform);
        FlightGlobals.SetActiveVessel(own);
        Pitch(100f);
        Assert.Equal(30f, fc.Distance);
        Box(new Vector3(0f, 100f, 0.8f), 0, own.parts[0].transform);
        Pitch(100f);
        // The own part's box pushes the distance out from 30 to 31.7. The other vessel's box did
        // not.
        Assert.Equal(31.7f, fc.Distance, 3);
        fc.maxDistance = 32f;
        Pitch(100f);
        Assert.Equal(32f, fc.Distance);

        own = Fly();
        var smoke = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("GallarenSmoke"), AssemblyBuilderAccess.Run);
        AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(smoke));
        Box(new Vector3(0f, 100f, 0f), 0, own.parts[0].transform);
        Pitch(100f);
        // With an assembly named GallarenSmoke loaded, the own hull no longer moves the camera.
        Assert.Equal(30f, fc.Distance);
    }

    [Fact]
    public void ForeignVesselOnlyNearActiveSiteInFlightModeBelow20kmWhileOn()
    {
        Vessel v = Fly("Other", on: false);
        Box(new Vector3(0f, 100f, 0f), 0, v.parts[0].transform);
        var site = new GameObject("StatioAromata-PadI");
        site.transform.SetParent(body.transform, false);
        site.transform.position = new Vector3(0f, 0f, 20000f);
        Mound();
        // With on cleared, this vessel's camera gets no lift. Once on is set, a single step is
        // added.
        Assert.Equal(0f, Pitch(1f));
        Sim.Set(Sim.Type("ZalbeTo"), "on", true);
        Assert.Equal(0.035f, Pitch(1f), 4);
        Pitch(100f);
        Assert.Equal(30f, fc.Distance);
        // Each of these cases leaves the pitch at 0.035 with no new step: a site 30 km away, an
        // inactive site, map mode, or a camera over 20 km up even though the terrain is above it.
        site.transform.position = new Vector3(0f, 0f, 30000f);
        Assert.Equal(0.035f, Pitch(1f), 4);
        site.transform.position = new Vector3(0f, 0f, 20000f);
        site.SetActive(false);
        Assert.Equal(0.035f, Pitch(1f), 4);
        site.SetActive(true);
        CameraManager.Instance.currentCameraMode = CameraManager.CameraMode.Map;
        Assert.Equal(0.035f, Pitch(1f), 4);
        CameraManager.Instance.currentCameraMode = CameraManager.CameraMode.Flight;
        body.pqsController = new GameObject("pqs").AddComponent<PQS>();
        body.pqsController.radius = body.Radius + 30000;
        Assert.Equal(0.035f, Pitch(20001f), 4);
    }
}
