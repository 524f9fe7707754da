/*
 * Checks the main-menu requirements dialog. It reads the GALLAREN_REQUIREMENTS nodes whose checker
 * matches and drops each REQUIRE that a loaded assembly, a GameData folder or a body satisfies.
 * The rest are listed between intro and outro, and a scale note picked by Scale is added after
 * them. Cfg wraps the entries in a node with checker GallarenRequirements and folder Gallaren.
 * "Don't show again" stores the list under that folder's PluginData, so only the same list is
 * silenced. The last test calls Scale through reflection, with and without Sol_Configuration.
 */
using System.IO;
using Xunit;

public class RequirementsTests
{
    static string Cfg(string inside) =>
        "GALLAREN_REQUIREMENTS {\n checker = GallarenRequirements\n intro = Needs:\n outro = Bye\n folder = Gallaren\n" + inside + "}";

    /// <summary>
    /// This entry is met because Sim.Start loads the KerbalKonstructs assembly along with the
    /// add-on's own.
    /// </summary>
    const string Met = "REQUIRE { name = KK\n why = w\n assembly = KerbalKonstructs }\n";

    [Fact]
    public void MainMenuStartWarnsAboutMissingAddon()
    {
        Sim.Start(Cfg("REQUIRE { name = Kopernicus\n why = adds the bodies\n assembly = Kopernicus }\n"));
        Sim.Scene(GameScenes.MAINMENU);
        var d = Assert.Single(PopupDialog.open).dialogToDisplay;
        Assert.Equal("Missing add-ons", d.title);
        Assert.Contains("<b>Kopernicus</b>\nadds the bodies", d.message);
    }

    [Fact]
    public void MetRequirementsDropOutAndTheRestShowWithTheScaleNote()
    {
        // KK is met through its second assembly, written in lower case. Dir is met by the folder
        // made below, and Planet by the Moon body. A stays missing because nothing named X exists,
        // and B, which names nothing to check, is listed. C belongs to a node with another
        // checker, so it never appears. The \\n in the Real note becomes a line break in the
        // message.
        Sim.Start(Cfg("REQUIRE { name = KK\n why = w\n assembly = Nope\n assembly = kerbalkonstructs }\n"
            + "REQUIRE { name = Dir\n why = w\n folder = SomeMod }\nREQUIRE { name = Planet\n why = w\n body = Moon }\n"
            + "REQUIRE { name = A\n why = wa\n assembly = X\n folder = X\n body = X }\nREQUIRE { name = B\n why = wb }\n"
            + "SCALE_NOTE { scale = Quarter\n text = small }\nSCALE_NOTE { scale = Real\n text = big\\nEarth }\n")
            + "\nGALLAREN_REQUIREMENTS { checker = Other\n REQUIRE { name = C\n why = wc }\n}");
        Directory.CreateDirectory(Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "SomeMod"));
        Sim.Body("Moon", 1737000, false);
        Sim.Scene(GameScenes.MAINMENU);
        var d = Assert.Single(PopupDialog.open).dialogToDisplay;
        // Real is chosen because there is no Sol_Configuration and the home radius is 6,371 km.
        Assert.Equal("Needs:\n\n<b>A</b>\nwa\n\n<b>B</b>\nwb\n\nBye\n\n<b>Solar-system scale</b>\nbig\nEarth", d.message);
    }

    [Fact]
    public void NothingMissingShowsNothingAndANoteAloneIsTitledPleaseNote()
    {
        Sim.Start(Cfg(Met));
        Sim.Scene(GameScenes.MAINMENU);
        Assert.Empty(PopupDialog.open);
        Assert.True(Sim.Logged("all required add-ons are installed"));
        // With nothing missing but a note present, the message holds only the scale section,
        // without intro or outro.
        Sim.Start(Cfg(Met + "SCALE_NOTE { scale = Real\n text = big }\n"));
        Sim.Scene(GameScenes.MAINMENU);
        var d = Assert.Single(PopupDialog.open).dialogToDisplay;
        Assert.Equal("Please note", d.title);
        Assert.Equal("<b>Solar-system scale</b>\nbig", d.message);
    }

    [Fact]
    public void DontShowAgainSilencesTheSameListOnlyAndOkSavesNothing()
    {
        string one = Cfg("REQUIRE { name = A\n why = w }\n"), two = Cfg("REQUIRE { name = A\n why = w }\nREQUIRE { name = B\n why = w }\n");
        Sim.Start(one);
        string root = KSPUtil.ApplicationRootPath;
        Sim.Scene(GameScenes.MAINMENU);
        PopupDialog.open[0].Press("Don't show again");
        Assert.True(File.Exists(Path.Combine(root, "GameData", "Gallaren", "PluginData", "GallarenRequirements_dismissed.txt")));
        int Shown(string cfg)
        {
            Sim.Start(cfg);
            // Sim.Start makes a new temporary root, so the first session's root is put back for
            // the dismissal file to be found.
            KSPUtil.ApplicationRootPath = root;
            Sim.Scene(GameScenes.MAINMENU);
            return PopupDialog.open.Count;
        }
        Assert.Equal(0, Shown(one));
        // Adding B changes the list, so the dismissal for A alone no longer silences it.
        Assert.Equal(1, Shown(two));
        PopupDialog.open[0].Press("OK");
        Assert.Equal(1, Shown(two));
    }

    [Fact]
    public void ScaleFromSolOrElseTheHomeWorldRadius()
    {
        string Scale(string cfg, double home)
        {
            Sim.Start(cfg);
            Sim.Body("Sun", 7e8, false);
            Sim.Body(radius: home);
            return (string)Sim.Type("RequirementsCheck").GetMethod("Scale").Invoke(null, null);
        }
        Assert.Equal("Quarter", Scale("Sol_Configuration { SystemScale = Quarter }", 6e6));
        Assert.Equal("Kerbin", Scale("Sol_Configuration { SystemScale = Stock }", 6e6));
        // An unlisted SystemScale gives Real, even though a 6e5 home radius without the node gives
        // Kerbin.
        Assert.Equal("Real", Scale("Sol_Configuration { SystemScale = Other }", 6e5));
        Assert.Equal("Real", Scale("", 6.0e6));
        Assert.Equal("Quarter", Scale("", 1.5e6));
        Assert.Equal("Kerbin", Scale("", 6.0e5));
    }
}
