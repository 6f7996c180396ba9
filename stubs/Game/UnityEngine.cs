// Stand-in for the Unity engine (UnityEngine): MonoBehaviour with its coroutines, a player loop
// that a host drives frame by frame, time, cursor, screen and the plain value types the plug-in
// uses. It is not Unity; nothing is rendered (see Imgui.cs for the text screen).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public class Object { public HideFlags hideFlags; }
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class AsyncOperation { public volatile bool isDone; }

    public class Coroutine
    {
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        AsyncOperation wait;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        // Runs the routine until it waits: null waits for the next frame, a nested IEnumerator runs
        // in place, an AsyncOperation is waited on until it is done. False once the routine ended.
        internal bool Resume()
        {
            if (wait != null && !wait.isDone) return true;
            wait = null;
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
                wait = top.Current as AsyncOperation;
                return true;
            }
            return false;
        }
    }

    public class MonoBehaviour : Object
    {
        public bool enabled = true;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            if (c.Resume()) PlayerLoop.coroutines.Add(c);
            return c;
        }

        internal void Message(string name)
        {
            GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    // The host's side of the engine: it adds components, steps frames and reads the text screen.
    public static class PlayerLoop
    {
        static readonly List<MonoBehaviour> components = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        public static string screen = "";

        public static T Add<T>() where T : MonoBehaviour, new()
        {
            var c = new T();
            components.Add(c);
            c.Message("Awake");
            return c;
        }

        // One frame: time moves on, Update of each enabled component, the coroutines, then OnGUI
        // once, whose text becomes the screen.
        public static void Step(float seconds)
        {
            Time.Advance(seconds);
            Keyboard.current.NextFrame();
            foreach (var c in components.ToArray()) if (c.enabled) c.Message("Update");
            foreach (var r in coroutines.ToArray()) if (!r.Resume()) coroutines.Remove(r);
            GUI.BeginFrame();
            foreach (var c in components.ToArray()) if (c.enabled) c.Message("OnGUI");
            screen = GUI.EndFrame();
        }

        public static void Destroy(MonoBehaviour c)
        {
            components.Remove(c);
            coroutines.RemoveAll(r => r.owner == c);
            c.Message("OnDestroy");
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get { return time; } }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        internal static void Advance(float seconds) { time += seconds; unscaledDeltaTime = seconds; frameCount++; }
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static CursorLockMode lockState;
        public static bool visible = true;
    }

    public static class Screen
    {
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    public static class Application
    {
        public static void OpenURL(string url) { System.Console.WriteLine("[OpenURL] " + url); }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static int Clamp(int value, int min, int max) { return Math.Max(min, Math.Min(max, value)); }
        public static float Clamp01(float value) { return Math.Max(0f, Math.Min(1f, value)); }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float yMax { get { return y + height; } }
        public bool Contains(Vector2 p) { return p.x >= x && p.x < x + width && p.y >= y && p.y < yMax; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }
}
