using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using CityBuilderBeta;
using Steamworks;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// The plug-in and the stand-ins keep static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Joins the plug-in to the player loop as the example host does, in a fresh config folder.
static class Host
{
    public static string Dir;
    public static StringWriter Log;
    static BetaTracker tracker;

    public static string StatePath { get { return Path.Combine(Dir, "citybuilder_beta_state.json"); } }
    public static string Cfg { get { return File.ReadAllText(Path.Combine(Dir, "selmeto.citybuilder.betatracker.cfg")); } }
    public static string State { get { return File.ReadAllText(StatePath); } }
    public static string Screen { get { return PlayerLoop.screen; } }

    // A new folder gets a .cfg whose API is a closed port on this machine, then the lines given;
    // a state given is written before the plug-in starts.
    public static void Start(string cfg = "", string dir = null, string state = null)
    {
        if (tracker != null) PlayerLoop.Destroy(tracker);
        else PlayerLoop.Add<TheGame>();
        ZNet.Enter("none");
        Chat.instance.focus = false;
        SteamFriends.SetPersonaName("");
        GUI.Point(0);
        typeof(BetaTracker).GetField("open", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        Dir = dir ?? Directory.CreateTempSubdirectory().FullName;
        Paths.ConfigPath = Dir;
        if (dir == null) File.WriteAllText(Path.Combine(Dir, "selmeto.citybuilder.betatracker.cfg"), "[Tester]\nApi = http://127.0.0.1:9/api/rpc/\n" + cfg);
        if (state != null) File.WriteAllText(StatePath, state);
        Log = new StringWriter();
        System.Console.SetOut(Log);
        tracker = PlayerLoop.Add<BetaTracker>();
    }

    public static void World(string mode) { ZNet.Enter("none"); Frame(); ZNet.Enter(mode); Frame(); }
    public static void Frame() { PlayerLoop.Step(0.1f); }
    public static void Wait(float seconds) { for (var t = 0.05f; t < seconds; t += 0.1f) Frame(); }
    public static void Key(Key key) { Keyboard.current.Press(key); Frame(); }

    // Control N of the last screen whose text starts with label; a text field is ":" (the last one).
    public static int Control(string label)
    {
        var found = Regex.Matches(Screen, @"[\[{(](\d+) ?" + Regex.Escape(label));
        Assert.True(found.Count > 0, label + " is not on the screen:\n" + Screen);
        return int.Parse((label == ":" ? found[found.Count - 1] : found[0]).Groups[1].Value);
    }
    public static void Click(string label) { GUI.Click(Control(label)); Frame(); Frame(); }
    public static void Type(string text) { GUI.Type(Control(":"), text); Frame(); }
    public static void Point(string label) { GUI.Point(Control(label)); Frame(); }

    // Frames at a real pace, for requests to a server on this machine to finish.
    public static void Until(Func<bool> done)
    {
        for (int i = 0; i < 3000 && !done(); i++) { Frame(); Thread.Sleep(5); }
        Assert.True(done(), Screen);
    }

    // Starts a program built beside the tests and waits for its first line; its output is collected
    // in the StringBuilder.
    public static Process Run(string dll, string args, StringBuilder output)
    {
        var p = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, dll) + " " + args)
        { RedirectStandardInput = true, RedirectStandardOutput = true });
        p.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
        p.BeginOutputReadLine();
        for (int i = 0; i < 1000 && output.Length == 0; i++) Thread.Sleep(10);
        return p;
    }
}
