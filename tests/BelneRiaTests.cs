/*
 * These tests cover night lighting at a pad site. Site builds a pole site under the home body with
 * a `_launchpad` marker and a flood renderer whose second material is a lens, and it sets the
 * `site` and `sun` fields. Lamp and Sun depend on those fields, so each test calls Site first. Sun
 * puts the sun at a chosen elevation and plays about a second of frames. The tests then check the
 * emissive colour on the replacement material, the spot lights added under the renderer, and the
 * restore at scene end.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

public class BelneRiaTests
{
    Transform site;
    CelestialBody sun;
    /// <summary>
    /// These are fresh originals for each test instance, so Assert.Same and Assert.NotSame can tell
    /// whether a renderer kept its own material or was given a replacement.
    /// </summary>
    readonly Material Plain = Mat("Concrete"), Lens = Mat("Pad_FLOOD_LENS");

    static Material Mat(string name) => new Material(Shader.Find("Standard")) { name = name };

    MeshRenderer Lamp(string name, Vector3[] verts, params Material[] mats)
    {
        // Every lamp starts on layer 15. The scene-end test moves one lamp to layer 0 as a
        // contrast case.
        var go = new GameObject(name) { layer = 15 };
        go.transform.SetParent(site, false);
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = verts };
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterials = mats;
        return r;
    }

    // A site at the pole with a pad and a flood mesh: sampled vertices at x -32, -28 (one head) and 30.
    MeshRenderer Site()
    {
        Sim.Start();
        Transform earth = Sim.Body().transform;
        sun = Sim.Body("Sun", 1000, home: false);
        site = new GameObject("StatioAromata_Pad").transform;
        site.SetParent(earth, false);
        site.position = Vector3.zero;
        new GameObject("_launchpad").transform.SetParent(site, false);
        Sim.Scene(GameScenes.FLIGHT, 0);
        Planetarium.fetch.Sun = sun;
        // Indices 0, 7 and 14 sit at z 0 with x of -32, -28 and 30. The other twelve vertices
        // share (0, 20, 50). The first light is expected at x -30, the midpoint of -32 and -28.
        return Lamp("Floods", Enumerable.Range(0, 15).Select(i => new Vector3(i % 7 != 0 ? 0 : i == 0 ? -32 : i == 7 ? -28 : 30, 20, i % 7 != 0 ? 50 : 0)).ToArray(), Plain, Lens);
    }

    // The sun at deg over the horizon of r, then a second of play.
    void Sun(Renderer r, double deg)
    {
        double a = deg * Math.PI / 180;
        // The elevation is measured in the x-y plane from the renderer's bounds centre, 1e7 away.
        // A negative deg puts the sun below the horizon of this pole site, where y is up.
        sun.transform.position = r.bounds.center + new Vector3((float)Math.Cos(a), (float)Math.Sin(a), 0) * 1e7f;
        FrameDriver.Frame(1.1f);
    }

    static void Glow(Color want, Material m)
    {
        Color c = m.GetColor("_EmissiveColor");
        // Only RGB is compared, with a 1e-3 tolerance, so alpha never affects the result.
        Assert.Equal(new[] { want.r, want.g, want.b }, new[] { c.r, c.g, c.b }, (x, y) => Math.Abs(x - y) < 1e-3f);
    }

    /// <summary>
    /// Warm(1.4) gives roughly (1.4, 1.26, 1.064). The scaled alpha is ignored by Glow.
    /// </summary>
    static Color Warm(float k) => new Color(1f, 0.9f, 0.76f, 1f) * k;

    [Fact]
    public void FlightStartLightsLensAndAimsFloodsAtPadAtDusk()
    {
        MeshRenderer r = Site();
        Sun(r, -10);
        Material[] m = r.sharedMaterials;
        Assert.Same(Plain, m[0]);
        // The lens slot now holds a copy on the emissive shader, while the original Lens keeps
        // Standard.
        Assert.NotSame(Lens, m[1]);
        Assert.Equal("KSP/Emissive/Specular", m[1].shader.name);
        Assert.Equal("Standard", Lens.shader.name);
        Glow(Warm(1.4f), m[1]);
        Light[] s = r.GetComponentsInChildren<Light>(true);
        Assert.Equal(2, s.Length);
        Assert.All(s, l => Assert.True(l.name == "GallarenSiteLight" && l.enabled && l.intensity == 4f && l.type == LightType.Spot));
        Assert.Equal(-30f, s[0].transform.position.x, 2);
        // The spot's forward must bisect the directions to these two points within half a degree.
        Vector3 low = new Vector3(30, -18, 0), high = new Vector3(30, 95, 0);
        Assert.True(Vector3.Angle(s[0].transform.forward, low.normalized + high.normalized) < 0.5f);
    }

    [Fact]
    public void SunAboveHorizonDarkensAndLowSunGivesHalf()
    {
        MeshRenderer r = Site();
        Sun(r, 10);
        Light[] s = r.GetComponentsInChildren<Light>(true);
        Glow(Color.black, r.sharedMaterials[1]);
        Assert.All(s, l => Assert.False(l.enabled));
        // At -1.5 degrees both effects are halved: glow 0.7 instead of 1.4, intensity 2 instead of
        // 4.
        Sun(r, -1.5);
        Glow(Warm(0.7f), r.sharedMaterials[1]);
        Assert.All(s, l => Assert.True(l.enabled && Math.Abs(l.intensity - 2f) < 0.01f));
    }

    [Fact]
    public void BeaconGlowsInOwnColourAndLensLessRendererIsLeftAlone()
    {
        Site();
        Material beacon = Mat("Tower_HW_BEACON");
        beacon.color = new Color(1f, 0.2f, 0f, 0.5f);
        MeshRenderer b = Lamp("Beacon", new[] { new Vector3(0, 60, 0) }, beacon), wall = Lamp("Wall", new[] { Vector3.zero }, Plain);
        Sun(b, -1.5);
        // The expected colour is the beacon's own RGB (1, 0.2, 0) times 1.2; its 0.5 alpha is not
        // checked.
        Glow(new Color(1.2f, 0.24f, 0f, 1f), b.sharedMaterials[0]);
        Assert.Same(Plain, wall.sharedMaterials[0]);
        Assert.Empty(b.GetComponentsInChildren<Light>(true).Concat(wall.GetComponentsInChildren<Light>(true)));
    }

    [Fact]
    public void SceneEndRestoresMaterialsAndRemovesLights()
    {
        MeshRenderer r = Site(), hw = Lamp("HW_Lamp", new[] { Vector3.zero }, Lens);
        hw.gameObject.layer = 0;
        Sun(r, -10);
        Material copy = r.sharedMaterials[1];
        Sim.Scene(GameScenes.SPACECENTER);
        Assert.Equal(new[] { Plain, Lens }, r.sharedMaterials);
        Assert.Equal(new[] { Lens }, hw.sharedMaterials);
        // Unity's overloaded == reports a destroyed object as null, so this passes once the copy
        // is destroyed.
        Assert.True(copy == null);
        Assert.Empty(r.GetComponentsInChildren<Light>(true));
    }
}
