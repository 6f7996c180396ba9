// Stand-in for Unity's Input System (UnityEngine.InputSystem): a keyboard whose keys the host
// presses for one frame.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key { None, PageUp, PageDown, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public class KeyControl { public bool wasPressedThisFrame; }

    public class Keyboard
    {
        public static readonly Keyboard current = new Keyboard();
        readonly HashSet<Key> next = new HashSet<Key>(), now = new HashSet<Key>();

        public KeyControl this[Key key] { get { return new KeyControl { wasPressedThisFrame = now.Contains(key) }; } }

        // The key is down in the next frame only.
        public void Press(Key key) { next.Add(key); }
        internal void NextFrame() { now.Clear(); now.UnionWith(next); next.Clear(); }
    }
}
