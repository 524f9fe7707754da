/*
 * Checks that a landed vessel on the home body, loaded at the site's pad coordinates, has
 * skipGroundPositioning set as it is built, and that the flag is written as True when saved.
 * Vessels off the pads, flying, or on the non-home body 0 keep False and produce no guard log
 * line. Start loads the main menu, so the guard exists before any vessel loads. Saved clears the
 * flag first, so a True in the node must come from the guard.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class PadSaveGuardTests
{
    // Mun is body 0, Earth body 1.
    static void Start()
    {
        Sim.Start();
        Sim.Body("Mun", 200000, false);
        Sim.Body();
        Sim.Scene(GameScenes.MAINMENU);
    }

    static ProtoVessel Load(string lat, string lon, string sit = "LANDED", int body = 1) =>
        new ProtoVessel(ConfigNode.Parse($"V {{ name = Lander\n sit = {sit}\n lat = {lat}\n lon = {lon}\n ORBIT {{ REF = {body} }} }}").GetNode("V"), HighLogic.CurrentGame);

    // Saves the vessel with its flag cleared; the flag as written into the node.
    static string Saved(ProtoVessel pv)
    {
        pv.skipGroundPositioning = false;
        var n = new ConfigNode("VESSEL");
        pv.Save(n);
        return n.GetValue("skipGroundPositioning");
    }

    [Fact]
    public void PadVesselKeepsSavedHeightFromStart()
    {
        Start();
        ProtoVessel pv = Load("10.4370", "51.3940");
        Assert.True(pv.skipGroundPositioning);
        Assert.True(Sim.Logged("Lander stands at the Statio Caelestis Aromata pads"));
        // Saving writes True even though Saved cleared the flag, and it sets the flag on the
        // vessel again as well.
        Assert.Equal("True", Saved(pv));
        Assert.True(pv.skipGroundPositioning);
    }

    [Fact]
    public void LeavesVesselsOffThePadsFlyingOrOnAnotherBody()
    {
        Start();
        // The first vessel is 0.01° off the pad in both latitude and longitude. On this 6,371 km
        // body that is about 1.1 km of latitude.
        foreach (ProtoVessel pv in new[] { Load("10.4470", "51.4040"), Load("10.4370", "51.3940", "FLYING"), Load("10.4370", "51.3940", body: 0) })
        {
            Assert.False(pv.skipGroundPositioning);
            Assert.Equal("False", Saved(pv));
            Assert.False(pv.skipGroundPositioning);
        }
        Assert.False(Sim.Logged("[GallarenPadSaveGuard]"));
    }

    [Fact]
    public void OneGuardStillActsAfterOtherScenes()
    {
        Start();
        Sim.Scene(GameScenes.SPACECENTER);
        Sim.Scene(GameScenes.EDITOR);
        Assert.Single(Object.FindObjectsOfType<MonoBehaviour>(), b => b.GetType().Name == "GallarenPadSaveGuard");
        Assert.Equal("True", Saved(Load("10.4370", "51.3940")));
        // One line only: the single guard logs once, for this one pad vessel.
        Assert.Single(Debug.Lines, l => l.Contains("[GallarenPadSaveGuard]"));
    }
}
