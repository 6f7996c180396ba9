using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CityBuilderBeta;
using UnityEngine;
using UnityEngine.InputSystem;
using ValheimAnno;
using Xunit;

public class TrackerTests
{
    /// <summary>
    /// The logger writes "[Info   :" or "[Warning:" before the plug-in name, so each assert puts
    /// the level in front of this shared tail.
    /// </summary>
    const string Plugin = ":CityBuilder Beta Tracker] ";

    [Fact]
    public void UsesAreCountedPerModeAndKeptAcrossARestart()
    {
        Host.Start();
        Assert.Contains("[Info   " + Plugin + "Beta Tracker 1.3.6 for Valheim City Builder 1.8.3, 5 features – set a tester name", Host.Log.ToString());
        Assert.Contains("PanelKey = F9", Host.Cfg);
        Host.World("sp");
        Features.Use("road_tool");
        // The mode is known only eight seconds into a world, so a wait of 8.5 s crosses that
        // point.
        Host.Wait(8.5f);
        Features.Use("road_tool");
        // The second use joins the same singleplayer entry without another wait, giving uses 2,
        // while the client world gets an entry of its own with uses 1.
        Host.Frame();
        Host.World("mp_client");
        Features.Use("road_tool");
        Host.Wait(8.5f);
        Assert.Contains("{\"id\":\"road_tool\",\"mode\":\"sp\",\"ver\":\"1.8.3\",\"uses\":2,\"verdict\":0,\"note\":\"\"}", Host.State);
        Assert.Contains("{\"id\":\"road_tool\",\"mode\":\"mp_client\",\"ver\":\"1.8.3\",\"uses\":1,", Host.State);

        // The two entries queued above, singleplayer and client, are still waiting after the
        // restart.
        Host.Start(dir: Host.Dir);
        Host.Key(Key.F9);
        Assert.Contains("2 waiting", Host.Screen);

        // The truncated state fails where the list should go on: after the [ at index 9 the text
        // ends, Peek gives '\0', and the number branch throws "malformed JSON at 10"; the queue
        // then starts empty.
        Host.Start(dir: Host.Dir, state: "{\"queue\":[");
        Assert.Contains("[Warning" + Plugin + "Beta tracker state: malformed JSON", Host.Log.ToString());
        Host.Key(Key.F9);
        Assert.Contains("0 waiting", Host.Screen);
    }

    [Fact]
    public void WithoutTheHostModItWarnsAndStaysOff()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var state = Path.Combine(dir, "BepInEx", "config", "citybuilder_beta_state.json");
        Directory.CreateDirectory(Path.GetDirectoryName(state));
        File.WriteAllText(state, "{\"seen\":[]}");
        var output = new StringBuilder();
        var host = Host.Run("example.dll", dir + " --no-mod", output);
        host.StandardInput.Write("world sp\nwait 9\nkey F9\nscreen\nquit\n");
        host.WaitForExit();
        Assert.Contains("[Warning" + Plugin + "This Valheim City Builder is older than 1.8.0", output.ToString());
        Assert.Contains("-- player takes input: True", output.ToString());
        Assert.DoesNotContain("== CityBuilder", output.ToString());
        // The state file is left exactly as written, so the tracker wrote nothing while it was
        // off.
        Assert.Equal("{\"seen\":[]}", File.ReadAllText(state));
    }

    [Fact]
    public void ModeIsKnownEightSecondsIntoEachKindOfWorld()
    {
        Host.Start();
        Host.World("dedicated");
        // At 7.5 s no mode is logged yet; one more second passes the eight-second mark.
        Host.Wait(7.5f);
        Assert.DoesNotContain("Game mode", Host.Log.ToString());
        Host.Wait(1);
        foreach (var mode in new[] { "mp_client", "mp_host", "sp" }) { Host.World(mode); Host.Wait(8.5f); }
        Assert.Contains("Game mode: dedicated server\n" + "[Info   " + Plugin + "Game mode: multiplayer (client)\n"
            + "[Info   " + Plugin + "Game mode: multiplayer (host)\n" + "[Info   " + Plugin + "Game mode: singleplayer", Host.Log.ToString());
    }

    [Fact]
    public void PopupAsksForAVerdictOnFirstUse()
    {
        Host.Start();
        Host.World("sp");
        foreach (var id in new[] { "road_tool", "bridges", "house_plots", "house_upgrades" }) Features.Use(id);
        Host.Wait(8.5f);
        Assert.Contains("Tested: <b>Road tool</b>  <color=#b3b0a3>(3 more)</color>\nLays a road between two points.  <color=#8d8a80>·  singleplayer</color>", Host.Screen);
        Assert.Matches("\n=+\n", Host.Screen);
        // PageUp answers the shown feature as working: road_tool is stored below with verdict 1.
        Host.Key(Key.PageUp);
        Assert.Contains("Tested: <b>Bridges</b>  <color=#b3b0a3>(2 more)</color>", Host.Screen);
        Host.Click("Problem");
        Assert.Contains("Problem with: <b>Bridges</b>", Host.Screen);
        // The quotes in this note come back escaped as \" in the state text.
        Host.Type("sinks \"deep\"");
        Host.Click("Send");
        Assert.DoesNotContain("== CityBuilder", Host.Screen);
        Assert.Contains("\"id\":\"road_tool\",\"mode\":\"sp\",\"ver\":\"1.8.3\",\"uses\":0,\"verdict\":1,", Host.State);
        Assert.Contains("\"uses\":0,\"verdict\":-1,\"note\":\"sinks \\\"deep\\\"\"", Host.State);
        Assert.Contains("Tested: <b>House plots</b>  <color=#b3b0a3>(1 more)</color>", Host.Screen);
        // Left unanswered, House plots gives way to the next feature within 20.5 s.
        Host.Wait(20.5f);
        Assert.Contains("Tested: <b>House upgrades</b>", Host.Screen);
        Host.Click("Later");
        Assert.Equal("", Host.Screen);

        Host.World("mp_host");
        Features.Use("road_tool");
        Features.Use("bridges");
        Host.Wait(8.5f);
        Host.Click("Skip all");
        Assert.Equal("", Host.Screen);

        // Start's first argument is config text; with the popup turned off, a first use shows
        // nothing.
        Host.Start("[Popup]\nEnabled = false\n");
        Host.World("sp");
        Features.Use("road_tool");
        Host.Wait(8.5f);
        Assert.Equal("", Host.Screen);
    }

    [Fact]
    public void PanelListsFeaturesAndTakesVerdicts()
    {
        Host.Start();
        Host.World("sp");
        Features.Use("road_tool");
        Host.Wait(8.5f);
        Chat.instance.focus = true;
        Host.Key(Key.F9);
        Assert.DoesNotContain("== CityBuilder", Host.Screen);
        Chat.instance.focus = false;
        Host.Key(Key.F9);
        Assert.Contains("Tester: <b>–</b>   ·   Mode: <b>singleplayer</b>   ·   1 waiting, nothing sent yet", Host.Screen);
        // The current mode's badge gets a different colour from the other two, and the { after
        // them opens a label that has a tooltip.
        Assert.Contains("<color=#7ddc6a><b>SP</b></color>  <color=#8d8a80>MP</color>  <color=#8d8a80>DS</color>  {", Host.Screen);
        Assert.False(Player.m_localPlayer.TakeInput());
        Assert.False(PlayerController.TakeInput());
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.Equal((Time.frameCount, 900f), (Features.OverlayFrame, Features.OverlayRect.width));

        Host.Click("Housing");
        Assert.DoesNotContain("Road tool", Host.Screen);
        Host.Click("All");
        Host.Point("Road tool");
        Assert.Contains("\nLays a road between two points.\n", Host.Screen);
        Host.Click("Works");
        Host.Type("smooth");
        Host.Click("Send");
        Assert.Contains("Road tool  <color=#7ddc6a>works</color>}", Host.Screen);
        Assert.Contains("\"verdict\":1,\"note\":\"smooth\"", Host.State);
        Host.Click("Problem");
        Assert.Contains("What went wrong?", Host.Screen);
        Host.Click("×");
        Assert.DoesNotContain("What went wrong?", Host.Screen);
        Host.Click("Open website");
        Assert.Contains("[OpenURL] " + BetaTracker.Site, Host.Log.ToString());
        Host.Click("Close");
        Assert.DoesNotContain("== CityBuilder", Host.Screen);
        Assert.True(Player.m_localPlayer.TakeInput());
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
    }

    [Fact]
    public void TesterNameIsTypedOrTakenFromSteam()
    {
        Host.Start("Code = 0123456789abcdef0123456789abcdef\n");
        Host.Key(Key.F9);
        Host.Type("A");
        Host.Click("Save name");
        // A one-letter name is not saved, so Name stays empty.
        Assert.Contains("Name = \n", Host.Cfg);
        Host.Type(" Anna ");
        Host.Click("Save name");
        // The name is saved trimmed, and saving it clears the stored Code.
        Assert.Contains("Name = Anna\n", Host.Cfg);
        Assert.Contains("Code = \n", Host.Cfg);
        Assert.Contains("Tester: <b>Anna</b>", Host.Screen);

        Host.Start();
        // With no name set, the Steam persona name is taken once it appears, within the next 10.5
        // s.
        Host.Wait(10.5f);
        Steamworks.SteamFriends.SetPersonaName("Bjorn");
        Host.Wait(10.5f);
        Assert.Contains("Name = Bjorn\n", Host.Cfg);
        Assert.Contains("Tester name taken from Steam: Bjorn", Host.Log.ToString());
    }

    // A verdict older than the feature's "changed" version no longer counts, the newest one wins;
    // uses add up in one waiting entry while each verdict gets its own.
    [Fact]
    public void VerdictsCountFromTheFeaturesLastChange()
    {
        // Each rated string holds id, mode, version and verdict. For bridges in singleplayer the
        // 1.8.3 problem wins, so bridges gets no popup, while house_plots still pops up because
        // its 1.8.2 verdict no longer counts. The unknown extra key and its nested values are read
        // and dropped.
        Host.Start(state: "{\"seen\":[],\"rated\":[\"bridges|sp|1.8.0|-1\",\"bridges|sp|1.8.3|-1\",\"bridges|sp|1.8.2|1\",\"house_plots|sp|1.8.2|1\"],\"extra\":[1,{\"a\":null}]}");
        Host.World("sp");
        Features.Use("bridges");
        Features.Use("house_plots");
        Host.Wait(8.5f);
        Features.Use("house_plots");
        Host.Frame();
        Assert.Contains("Tested: <b>House plots</b>\n", Host.Screen);
        Host.Key(Key.PageUp);
        Host.Key(Key.F9);
        Assert.Contains("Bridges  <color=#ff7a62>problem</color>}", Host.Screen);
        Host.Click("Problem");
        Host.Click("Send");
        Assert.Contains("\"id\":\"house_plots\",\"mode\":\"sp\",\"ver\":\"1.8.3\",\"uses\":2,\"verdict\":0,", Host.State);
        Assert.Contains("\"uses\":0,\"verdict\":1,", Host.State);
        Assert.Contains("\"uses\":0,\"verdict\":-1,", Host.State);
        // " null " reads as null: Parse meets the null literal, and Peek finds only white space
        // after it.
        Assert.Null(MiniJson.Read<BetaTracker.State>(" null "));
        Assert.Equal("\t\u00e9", MiniJson.Read<BetaTracker.Entry>("{\"note\":\"\\t\\u00e9\"}").note);
    }
}

public class SiteTests
{
    [Fact]
    public void RegistersAndReportsToTheSite()
    {
        // Port 0 lets the system pick a free port, which is read back and released for the site to
        // take.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var log = new StringBuilder();
        var site = Host.Run("Site.dll", port.ToString(), log);
        try
        {
            // The queued bridges entry was made under 1.8.2 and is reported with that as its mod
            // version, as the site log below shows.
            Host.Start("Api = http://127.0.0.1:" + port + "/api/rpc/\nName = Anna\n",
                state: "{\"queue\":[{\"id\":\"bridges\",\"mode\":\"sp\",\"ver\":\"1.8.2\",\"uses\":4}]}");
            Host.World("sp");
            Features.Use("road_tool");
            Features.Use("road_tool");
            Host.Wait(8.5f);
            Host.Key(Key.PageDown);
            Host.Type("gap");
            Host.Click("Send");
            Host.Key(Key.F9);
            Host.Until(() => Host.Screen.Contains("0 waiting, sent 2 at "));
            // The code the site made from 16 random bytes is stored in the config as 32 hex
            // digits.
            Assert.Matches("Code = [0-9a-f]{32}\n", Host.Cfg);
            Assert.Matches("registered Anna as [0-9a-f]{32}", log.ToString());
            Assert.Contains("entry: Anna, mod 1.8.2, game 0.220.5, bridges, sp, uses 4, verdict 0, note: \n", log.ToString());
            Assert.Contains("entry: Anna, mod 1.8.3, game 0.220.5, road_tool, sp, uses 2, verdict 0, note: \n"
                + "entry: Anna, mod 1.8.3, game 0.220.5, road_tool, sp, uses 0, verdict -1, note: gap\n", log.ToString());

            // A restarted site has no testers, so the stored code is unknown to it; the log shows
            // Anna registered again before the next report arrives.
            site.Kill();
            site.WaitForExit();
            log.Clear();
            site = Host.Run("Site.dll", port.ToString(), log);
            Features.Use("house_plots");
            Host.Click("Send now");
            Host.Until(() => Host.Screen.Contains("0 waiting, sent 1 at "));
            Assert.Matches("registered Anna as [0-9a-f]{32}", log.ToString());
            Assert.Contains("entry: Anna, mod 1.8.3, game 0.220.5, house_plots, sp, uses 1,", log.ToString());

            // With the site down, the entry stays queued and the panel says it was not sent.
            site.Kill();
            site.WaitForExit();
            Features.Use("house_plots");
            Host.Click("Send now");
            Host.Until(() => Host.Screen.Contains("1 waiting, not sent: "));
        }
        finally { site.Kill(); }
    }
}
