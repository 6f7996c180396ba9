// Stand-in for the game's own classes (assembly_valheim): only what the plug-in calls or patches,
// and the calls by which a host enters a world or gives the chat the focus. Not the game.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player
{
    public static Player m_localPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() { return true; }
}

public class PlayerController
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool TakeInput() { return true; }
}

public class GameCamera
{
    public static readonly GameCamera instance = new GameCamera();

    // The game locks and hides the cursor while playing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture() { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; }
}

public class ZNet
{
    public static ZNet instance;
    public static bool IsSinglePlayer;
    bool server, dedicated;

    public bool IsServer() { return server; }
    public bool IsCurrentServerDedicated() { return dedicated; }

    // Enters a world in mode sp, mp_host, mp_client or dedicated, with the local player and the
    // network, or leaves it with "none". False for another word.
    public static bool Enter(string mode)
    {
        var i = Array.IndexOf(new[] { "none", "sp", "mp_host", "mp_client", "dedicated" }, mode);
        if (i < 0) return false;
        instance = i == 0 ? null : new ZNet { server = i <= 2, dedicated = i == 4 };
        IsSinglePlayer = i == 1;
        Player.m_localPlayer = i == 0 ? null : new Player();
        return true;
    }
}

public class Chat
{
    public static readonly Chat instance = new Chat();
    public bool focus;
    public bool HasFocus() { return focus; }
}

// The game's console and text-input box, which this host never opens.
public static class Console { public static bool IsVisible() { return false; } }
public static class TextInput { public static bool IsVisible() { return false; } }

public static class Version { public static string GetVersionString(bool extra) { return "0.220.5"; } }
