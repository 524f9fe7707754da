/*
 * Checks that pressing launch in the editor is held while the chosen own site still has landed,
 * prelaunch or splashed vessels, and that a "Launch site not clear" dialog lists them by name and
 * type. Asteroids, flying vessels and vessels at another site do not hold the launch. Each test
 * starts a fresh editor session and registers vessels through Pv. It then calls Press, which
 * reports whether the editor's own launch reached the log. Cancel keeps every vessel, while
 * "Recover and launch" removes the listed ones before launching.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class PadGuardTests
{
    const string Site = "Statio Caelestis Aromata";

    static ProtoVessel Pv(string name, string type = "Ship", string sit = "LANDED", string at = Site)
    {
        // The cfg puts the vessel on body 0, landed at the given site. It is then added to the
        // current game's flight state, which is the list the recover test checks.
        var pv = new ProtoVessel(ConfigNode.Parse($"V {{ name = {name}\n type = {type}\n sit = {sit}\n landedAt = {at}\n ORBIT {{ REF = 0 }} }}").GetNode("V"), HighLogic.CurrentGame);
        HighLogic.CurrentGame.flightState.protoVessels.Add(pv);
        return pv;
    }

    static void Editor()
    {
        Sim.Start();
        Sim.Scene(GameScenes.EDITOR, 2);
    }

    // Presses launch with the editor's site name; true if the editor's own launch ran.
    static bool Press(string site)
    {
        Debug.Lines.Clear();
        EditorLogic.fetch.launchSiteName = site;
        EditorLogic.fetch.launchBtn.onClick.Invoke();
        // Press cleared the log just above, so only a launch set off by this press can make this
        // true.
        return Sim.Logged("[EditorLogic] launching from");
    }

    [Fact]
    public void HoldsLaunchOntoOccupiedOwnPadFromEditorStart()
    {
        Editor();
        Pv("Old Rocket");
        Assert.False(Press(Site));
        MultiOptionDialog d = Assert.Single(PopupDialog.open).dialogToDisplay;
        Assert.Equal("Launch site not clear", d.title);
        Assert.Contains("Old Rocket (Ship)", d.message);
    }

    [Fact]
    public void CancelKeepsVesselsAndRecoverClearsPadThenLaunches()
    {
        Editor();
        EditorDriver.SelectedLaunchSiteName = Site;
        Pv("Alpha"); Pv("Beta", "Probe", "PRELAUNCH"); Pv("Gamma", "Debris", "SPLASHED");
        ProtoVessel other = Pv("Delta", at: "LaunchPad");
        // A null editor site name still sends the check to Site, because the site is taken from
        // the driver's selection set above. Delta, at LaunchPad, stays out of the list.
        Assert.False(Press(null));
        string msg = PopupDialog.open[0].dialogToDisplay.message;
        foreach (string s in new[] { "Alpha (Ship)", "Beta (Probe)", "Gamma (Debris)" }) Assert.Contains(s, msg);
        Assert.DoesNotContain("Delta", msg);
        PopupDialog.open[0].Press("Cancel");
        Assert.False(Sim.Logged("launching from"));
        // All four vessels are still there after Cancel: Alpha, Beta, Gamma and Delta.
        Assert.Equal(4, HighLogic.CurrentGame.flightState.protoVessels.Count);

        Assert.False(Press(null));
        Assert.Single(PopupDialog.open).Press("Recover and launch");
        Assert.Equal(new[] { other }, HighLogic.CurrentGame.flightState.protoVessels);
        int launch = Debug.Lines.FindIndex(l => l.Contains("[EditorLogic] launching from " + Site));
        // FindIndex returns -1 when a line is missing, so this holds only if both lines exist and
        // the launch comes after Gamma, the last vessel recovered.
        Assert.True(launch > Debug.Lines.FindLastIndex(l => l.Contains("recovered Gamma")));
    }

    [Fact]
    public void LaunchesAtOnceWithOnlyAsteroidOrFlyingOnPadOrFromAnotherSite()
    {
        Editor();
        Pv("Rock", "SpaceObject"); Pv("Hopper", sit: "FLYING"); Pv("Other", at: "LaunchPad");
        Assert.True(Press(Site));
        Assert.True(Press("LaunchPad"));
        Assert.Empty(PopupDialog.open);
    }
}
