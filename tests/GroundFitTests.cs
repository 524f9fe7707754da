/*
 * These tests exercise how a GALLAREN_GROUND_FIT config moves Kerbal Konstructs groups. Each test
 * starts the sim with config text, builds groups that each hold one launch site and one child
 * object, then enters the main menu. It checks latitude, longitude, radius offset, site altitude
 * and hiding. Cfg builds the config from a scale and GROUP nodes. Group also registers its site in
 * LaunchSiteManager.allLaunchSites so that hiding can be seen to remove it.
 */
using System;
using KerbalKonstructs.Core;
using UnityEngine;
using Xunit;

public class GroundFitTests
{
    [Fact]
    public void RealScaleRaisesConfiguredGroupFromMainMenuStart()
    {
        // At Real scale, a rise of 2.5 is added to the offset of 10, giving 12.5 on both the group
        // and its site.
        Sim.Start("Sol_Configuration { SystemScale = Real }\nGALLAREN_GROUND_FIT\n{\n centreLatitude = 10\n centreLongitude = 51\n GROUP { name = PadI\n rise = 2.5 }\n}");
        var gc = new GroupCenter("PadI", Sim.Body()) { RadiusOffset = 10f };
        var site = new KKLaunchSite { LaunchSiteName = "Pad I", refAlt = 10f };
        gc.launchsites.Add(site);
        Sim.Scene(GameScenes.MAINMENU);
        Assert.Equal(12.5f, gc.RadiusOffset);
        Assert.Equal(12.5f, site.refAlt);
    }

    /// <summary>
    /// These are the ground values per scale that the quarter and stock test divides, along with a
    /// rise of 8.
    /// </summary>
    const string PadI = "GROUP { name = PadI\n rise = 8\n ground = 20\n groundQuarter = 40\n groundStock = 90 }\n";

    /// <summary>
    /// A null scale leaves out the Sol_Configuration node, which the last test relies on.
    /// </summary>
    static string Cfg(string scale, string groups) =>
        (scale == null ? "" : "Sol_Configuration { SystemScale = " + scale + " }\n")
        + "GALLAREN_GROUND_FIT {\n centreLatitude = 28.5\n centreLongitude = -80\n" + groups + "}";

    // 0.01 deg north, 0.02 deg east of the centre, 10 m above the Real ground
    static GroupCenter Group(CelestialBody body, string name)
    {
        var gc = new GroupCenter(name, body) { RefLatitude = 28.51, RefLongitude = -79.98, RadiusOffset = 30f };
        var site = new KKLaunchSite { refLat = 28.51f, refLon = -79.98f, refAlt = 30f };
        gc.launchsites.Add(site);
        LaunchSiteManager.allLaunchSites.Add(site);
        // The hiding test checks that this child gets deactivated.
        new GameObject("i").transform.SetParent(gc.gameObject.transform, false);
        return gc;
    }

    [Fact]
    public void WebStreamedTerrainIsNotRaised()
    {
        // With web streaming switched on, nothing moves.
        Sim.Start("Mirage { webStreaming = true }\n" + Cfg("Real", PadI));
        var gc = Group(Sim.Body(), "PadI");
        Sim.Scene(GameScenes.MAINMENU);
        Assert.Equal((30f, 30f), (gc.RadiusOffset, gc.launchsites[0].refAlt));
    }

    [Fact]
    public void QuarterAndStockMoveGroupAndSites()
    {
        foreach (var (scale, q, g) in new[] { ("Quarter", 4.0, 40.0), ("Stock", 9.0, 90.0) })
        {
            Sim.Start(Cfg(scale, PadI));
            var body = Sim.Body();
            var gc = Group(body, "PadI");
            var site = gc.launchsites[0];
            Sim.Scene(GameScenes.MAINMENU);
            // For Quarter (q 4): lat is 28.54 and the offset is 40/4 + 10 + 8/4 = 22. For Stock (q
            // 9): lat is 28.59 and the offset is 90/9 + 10 + 8/9 ≈ 20.89.
            double lat = 28.5 + q * 0.01, off = g / q + 10 + 8 / q;
            // The east offset is multiplied by q and corrected by the ratio of cosines, so the
            // distance east in metres scales with q at the new latitude.
            double lon = -80 + q * 0.02 * Math.Cos(28.51 * Math.PI / 180) / Math.Cos(lat * Math.PI / 180);
            Assert.Equal(lat, gc.RefLatitude, 1e-9);
            Assert.Equal(lon, gc.RefLongitude, 1e-9);
            Assert.Equal(off, gc.RadiusOffset, 1e-4);
            Assert.Equal(lat, site.refLat, 1e-4);
            Assert.Equal(lon, site.refLon, 1e-4);
            Assert.Equal(off, site.refAlt, 1e-4);
            // The group's transform must actually sit at the new latitude, not just carry new
            // fields.
            Assert.Equal(lat, body.GetLatitude(gc.gameObject.transform.position), 1e-4);
        }
    }

    [Fact]
    public void GroupFlaggedForTheScaleIsHiddenWithItsSites()
    {
        foreach (var scale in new[] { "Quarter", "Stock" })
        {
            Sim.Start(Cfg(scale, "GROUP { name = A\n ground = 20\n hideQuarter = true }\nGROUP { name = B\n ground = 20\n hideStock = true }\n"));
            var body = Sim.Body();
            GroupCenter a = Group(body, "A"), b = Group(body, "B");
            Sim.Scene(GameScenes.MAINMENU);
            var (hid, kept) = scale == "Quarter" ? (a, b) : (b, a);
            // A hidden group is sunk to -3000, its child is deactivated and its site is flagged
            // hidden.
            Assert.Equal((true, -3000f, false, true), (hid.hidden, hid.RadiusOffset,
                hid.gameObject.transform.GetChild(0).gameObject.activeSelf, hid.launchsites[0].LaunchSiteIsHidden));
            // The hidden group's site is removed from the global list, leaving only the kept one.
            Assert.Equal(new[] { kept.launchsites[0] }, LaunchSiteManager.allLaunchSites);
            Assert.Equal((false, true), (kept.hidden, kept.gameObject.transform.GetChild(0).gameObject.activeSelf));
        }
    }

    [Fact]
    public void LateGroupsAreFittedOnceAllExist()
    {
        Sim.Start(Cfg("Quarter", PadI + PadI.Replace("PadI", "PadII")));
        var body = Sim.Body();
        var a = Group(body, "PadI");
        Sim.Scene(GameScenes.MAINMENU, 10);
        Sim.Scene(GameScenes.SPACECENTER, 10);
        // PadI stays unmoved while PadII, which the config also lists, does not exist yet.
        Assert.Equal(28.51, a.RefLatitude);
        var b = Group(body, "PadII");
        // PadII is created after the space centre has loaded, and both groups end up at 28.54.
        FrameDriver.Frames(130);
        Assert.Equal(28.54, a.RefLatitude, 1e-9);
        Assert.Equal(28.54, b.RefLatitude, 1e-9);
    }

    [Fact]
    public void LeftAsBuiltWithoutSolOrWithoutGround()
    {
        // Without a Sol_Configuration node, groups stay where they were built.
        Sim.Start(Cfg(null, PadI));
        var gc = Group(Sim.Body(), "PadI");
        Sim.Scene(GameScenes.MAINMENU, 60);
        Assert.Equal((28.51, 30f), (gc.RefLatitude, gc.RadiusOffset));
        // Group X has a rise but no ground, so it stays as built while PadI is fitted.
        Sim.Start(Cfg("Quarter", PadI + "GROUP { name = X\n rise = 8 }\n"));
        var body = Sim.Body();
        GroupCenter a = Group(body, "PadI"), x = Group(body, "X");
        Sim.Scene(GameScenes.MAINMENU, 60);
        Assert.Equal((28.51, 30f, 30f), (x.RefLatitude, x.RadiusOffset, x.launchsites[0].refAlt));
        Assert.Equal(28.54, a.RefLatitude, 1e-9);
    }
}
