using KerbalKonstructs.Core;
using Xunit;

public class GroundFitTests
{
    [Fact]
    public void RealScaleRaisesConfiguredGroupFromMainMenuStart()
    {
        Sim.Start("Sol_Configuration { SystemScale = Real }\nGALLAREN_GROUND_FIT\n{\n centreLatitude = 10\n centreLongitude = 51\n GROUP { name = PadI\n rise = 2.5 }\n}");
        var gc = new GroupCenter("PadI", Sim.Body()) { RadiusOffset = 10f };
        var site = new KKLaunchSite { LaunchSiteName = "Pad I", refAlt = 10f };
        gc.launchsites.Add(site);
        Sim.Scene(GameScenes.MAINMENU);
        Assert.Equal(12.5f, gc.RadiusOffset);
        Assert.Equal(12.5f, site.refAlt);
    }
}
