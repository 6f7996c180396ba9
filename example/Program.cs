// The example host: does the part of BepInEx and the game for the plug-in, on the stand-ins in
// stubs/, and plays the game by typed commands, one a line (see README.md).
using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx;
using CityBuilderBeta;
using Steamworks;
using UnityEngine;
using UnityEngine.InputSystem;
using ValheimAnno;

static class Program
{
    static void Main(string[] args)
    {
        var noMod = Array.IndexOf(args, "--no-mod") >= 0;
        var folder = args.Length > 0 && args[0] != "--no-mod" ? args[0] : ".";
        Paths.ConfigPath = Path.Combine(folder, "BepInEx", "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        // BepInEx loads the host mod before the plug-ins that depend on it; --no-mod leaves it out.
        if (!noMod) LoadMod();
        PlayerLoop.Add<TheGame>();
        var tracker = PlayerLoop.Add<BetaTracker>();
        string line;
        while ((line = System.Console.ReadLine()) != null && line.Trim() != "quit")
        {
            var w = line.Trim().Split(' ', 3);
            var arg = w.Length > 1 ? w[1] : "";
            int n;
            int.TryParse(arg, out n);
            switch (w[0])
            {
                case "world":
                    ZNet.Enter("none");
                    Frame();
                    if (!ZNet.Enter(arg)) System.Console.WriteLine("world sp|mp_host|mp_client|dedicated|none");
                    break;
                case "use": if (noMod) System.Console.WriteLine("no host mod"); else Use(arg); break;
                case "wait":
                    float seconds;
                    float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds);
                    for (var t = 0.05f; t < seconds; t += 0.1f) { Frame(); Thread.Sleep(10); }
                    continue;
                case "key":
                    Key key;
                    if (Enum.TryParse(arg, true, out key)) Keyboard.current.Press(key);
                    break;
                // The click is taken in one frame and its result drawn in the next.
                case "click": GUI.Click(n); Frame(); break;
                case "type": GUI.Type(n, w.Length > 2 ? w[2] : ""); break;
                case "point": GUI.Point(n); break;
                case "chat": Chat.instance.focus = !Chat.instance.focus; break;
                case "steam": SteamFriends.SetPersonaName(line.Trim().Substring(5).Trim()); break;
                case "screen":
                    System.Console.Write(PlayerLoop.screen);
                    System.Console.WriteLine("-- player takes input: " + (Player.m_localPlayer?.TakeInput().ToString() ?? "no player")
                        + ", cursor locked: " + (Cursor.lockState == CursorLockMode.Locked));
                    continue;
                default:
                    System.Console.WriteLine("commands: world MODE, use ID, wait S, key NAME, click N, type N TEXT, point N, chat, steam NAME, screen, quit");
                    continue;
            }
            Frame();
        }
        PlayerLoop.Destroy(tracker);
    }

    // Each frame is 0.1 s of game time.
    static void Frame() { PlayerLoop.Step(0.1f); }

    // Out of line, so that the host mod's assembly is loaded only when it is used.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void LoadMod() { System.Console.WriteLine("host mod " + Features.Version); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Use(string id) { Features.Use(id); }
}

// The game's own calls that the plug-in patches, made each frame before the plug-in's Update.
public class TheGame : MonoBehaviour
{
    void Update()
    {
        if (Player.m_localPlayer == null) return;
        Player.m_localPlayer.TakeInput();
        PlayerController.TakeInput();
        GameCamera.instance.UpdateMouseCapture();
    }
}
