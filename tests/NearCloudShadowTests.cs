/*
 * These tests cover replacing EVE's screen-space cloud-shadow command buffers with a softened
 * version. This happens in flight with a Gallaren vessel active, or when the space-centre camera
 * is near a home-body site. Buffers turns every distinct renderer buffer into its material names,
 * adding alpha for any non-EVE blit, so that whole states compare as strings. Own is EVE's own
 * buffer, and Soft is the replaced one with its lighten alpha.
 */
using System;
using System.Linq;
using Atmosphere;
using UnityEngine;
using Xunit;

public class NearCloudShadowTests
{
    const string Own = "EVE/CloudShadow2D EVE/EclipseShadow EVE/LightVolumeShadow";
    /// <summary>
    /// The softened buffer keeps EVE's first two passes and swaps the light-volume pass for a
    /// Sprites/Default blit.
    /// </summary>
    static string Soft(string a) => "EVE/CloudShadow2D EVE/EclipseShadow Sprites/Default@" + a;

    static ScreenSpaceShadowsRenderer[] Renderers() =>
        ScreenSpaceShadowsManager.instance.cameraToShadowsRenderer.Values.ToArray();

    // Each distinct buffer: its materials, the lighten blit with its alpha.
    static string Buffers(ScreenSpaceShadowsRenderer[] rs = null) => string.Join("|", (rs ?? Renderers())
        .Select(r => string.Join(" ", r.renderingCommandBuffer.commands.Select(c => c.material.name
            + (c.material.name.StartsWith("EVE") ? "" : FormattableString.Invariant($"@{c.material.color.a:F2}")))))
        .Distinct());

    static Vessel Fly(string cfg = "", bool eve = true)
    {
        Sim.Start(cfg, eve);
        Sim.Scene(GameScenes.FLIGHT);
        new GameObject("Camera 02").AddComponent<Camera>();
        Vessel v = Sim.Vessel(Sim.Body(), Vector3.zero);
        // A part with this name makes the vessel count as a Gallaren vessel.
        Sim.Part(v, "GallarenCore");
        FrameDriver.Frames(2);
        return v;
    }

    static void Site(CelestialBody b, Vector3 pos)
    {
        var s = new GameObject("StatioAromata-PadI");
        s.transform.SetParent(b.transform, false);
        s.transform.position = pos;
    }

    [Fact]
    public void FlightStartSoftensEveryRendererForGallarenVessel()
    {
        Fly();
        Assert.Equal(2, Renderers().Length);
        Assert.Equal(Soft("0.60"), Buffers());
    }

    [Fact]
    public void StrengthFromConfigUnlessGlobalScaleAboveZero()
    {
        Fly("GALLAREN_NEARCLOUDSHADOW { shadowScale = 0.25 }");
        // Alpha 0.75 for a scale of 0.25, and 0.90 for a global of 0.1, both fit alpha = 1 -
        // scale; the default 0.60 then matches a scale of 0.4.
        Assert.Equal(Soft("0.75"), Buffers());
        Shader.SetGlobalFloat("_GallarenCloudShadowScale", 0.1f);
        FrameDriver.Frame();
        Assert.Equal(Soft("0.90"), Buffers());
        // A global of zero falls back to the config value.
        Shader.SetGlobalFloat("_GallarenCloudShadowScale", 0f);
        FrameDriver.Frame();
        Assert.Equal(Soft("0.75"), Buffers());
    }

    [Fact]
    public void EveBuffersComeBackOutOfScopeAndAtSceneEnd()
    {
        Vessel own = Fly();
        // Once the far vessel exists, every buffer is EVE's own until the Gallaren vessel is made
        // active again.
        Sim.Part(Sim.Vessel(own.mainBody, new Vector3(0f, 0f, 90000f)), "Other");
        FrameDriver.Frame();
        Assert.Equal(Own, Buffers());
        FlightGlobals.SetActiveVessel(own);
        FrameDriver.Frame();
        ScreenSpaceShadowsRenderer[] rs = Renderers();
        Assert.Equal(Soft("0.60"), Buffers(rs));
        HighLogic.LoadScene(GameScenes.MAINMENU);
        // The scene change restores EVE's buffers on the renderers captured before.
        Assert.Equal(Own, Buffers(rs));
    }

    [Fact]
    public void OffGlobalGivesEveBuffersOnceEachTime()
    {
        Fly();
        Shader.SetGlobalFloat("_GallarenNearCloudShadowOff", 1f);
        FrameDriver.Frame();
        Assert.Equal(Own, Buffers());
        // After the off switch has restored EVE's buffers once, a cleared buffer is not filled
        // again.
        Renderers()[0].renderingCommandBuffer.Clear();
        FrameDriver.Frame();
        Assert.Empty(Renderers()[0].renderingCommandBuffer.commands);
        Shader.SetGlobalFloat("_GallarenNearCloudShadowOff", 0f);
        FrameDriver.Frame();
        Assert.Equal(Soft("0.60"), Buffers());
        Shader.SetGlobalFloat("_GallarenNearCloudShadowOff", 1f);
        FrameDriver.Frame();
        Assert.Equal(Own, Buffers());
    }

    [Fact]
    public void SpaceCentreCameraNearHomeBodySiteOnly()
    {
        Sim.Start(eve: true);
        // The home site is 30 km from the origin, while the Mun site sits at the origin itself.
        Site(Sim.Body(), new Vector3(0f, 0f, 30000f));
        Site(Sim.Body("Mun", 1000, false), Vector3.zero);
        Sim.Scene(GameScenes.SPACECENTER, 2);
        Assert.Equal(Own, Buffers());
        Transform cam = GameObject.Find("Camera 00").transform;
        // The camera is now 20 km from the home site, which is near enough. Back at the origin it
        // is 30 km away, and the Mun site there does not count.
        cam.position = new Vector3(0f, 0f, 10000f);
        FrameDriver.Frame();
        Assert.Equal(Soft("0.60"), Buffers());
        cam.position = Vector3.zero;
        FrameDriver.Frame();
        Assert.Equal(Own, Buffers());
    }

    [Fact]
    public void WithoutEveOnlyLogsNotFound()
    {
        Fly(eve: false);
        // Exactly one log line names the component.
        Assert.Single(Debug.Lines, l => l.Contains("GallarenNearCloudShadow"));
        Assert.True(Sim.Logged("EVE screen-space shadows not found"));
    }
}
