// Stand-in for Unity's IMGUI (GUI, GUILayout and their styles): it draws as text. Each frame's OnGUI
// writes a text screen and numbers, in draw order, the controls that can be used: buttons [N Label]
// (a disabled one as (N Label)), text fields [N: text], selection-grid cells [N Label] (the
// selected one [N >Label<]) and labels with a tooltip {N Label}. A horizontal group is one line, a
// window starts with its title, and a drawn texture is a row of '=', one for each 10 pixels of its
// width. The host clicks, types into or points at control N for the next frame.
using System;
using System.Text;

namespace UnityEngine
{
    public class Texture : Object { }
    public class Texture2D : Texture
    {
        public static readonly Texture2D whiteTexture = new Texture2D(1, 1);
        readonly Color[] pixels;
        readonly int width;
        public Texture2D(int width, int height) { this.width = width; pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color color) { pixels[y * width + x] = color; }
        /// <summary>
        /// Apply does nothing in this stub; in Unity it uploads the set pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, MiddleLeft }
    public enum ScaleMode { StretchToFill }
    public enum EventType { Repaint, ScrollWheel, Used }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyleState { public Texture2D background; public Color textColor; }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public RectOffset padding, border, margin;
        public bool richText, wordWrap;
        public TextAnchor alignment;
        public float fixedHeight;
        public GUIStyleState normal = new GUIStyleState(), onNormal = new GUIStyleState(), hover = new GUIStyleState(),
            active = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState();
        public GUIStyle() { }
        /// <summary>
        /// Only the scalar settings are copied in this stub; Unity's copy constructor also copies
        /// padding, border, margin and the state backgrounds and colours.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; richText = other.richText; wordWrap = other.wordWrap;
            alignment = other.alignment; fixedHeight = other.fixedHeight;
        }
    }

    public class GUISkin { public GUIStyle window = new GUIStyle(), label = new GUIStyle(), button = new GUIStyle(), textField = new GUIStyle(); }

    public class GUIContent
    {
        public string text, tooltip;
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
    }

    public class GUILayoutOption { }

    public class Event
    {
        /// <summary>
        /// Event.current is one object for the whole run in this stub, so its type stays Used once
        /// a handler calls Use; in Unity each event is its own.
        /// </summary>
        public static Event current = new Event();
        public EventType type = EventType.Repaint;
        public Vector2 mousePosition;
        /// <summary>
        /// isMouse is always false in this stub; in Unity it is true for mouse events.
        /// </summary>
        public bool isMouse { get { return false; } }
        public void Use() { type = EventType.Used; }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static GUISkin skin = new GUISkin();
        public static int depth;
        public static bool enabled = true;
        public static string tooltip = "";

        static readonly StringBuilder text = new StringBuilder();
        static string line;          // the open horizontal group
        static int rows, number;     // open horizontal groups, controls numbered so far
        static int click, typeInto, point;
        static string typed;

        public static void Click(int n) { click = n; }
        public static void Type(int n, string s) { typeInto = n; typed = s; }
        public static void Point(int n) { point = n; }

        internal static void BeginFrame() { text.Clear(); number = 0; tooltip = ""; }
        internal static string EndFrame() { click = typeInto = 0; return text.ToString(); }

        internal static void Put(string s)
        {
            if (rows > 0) line = line == null ? s : line + "  " + s;
            else text.AppendLine(s);
        }
        internal static void Row(bool begin)
        {
            if (begin) rows++;
            else if (--rows == 0 && line != null) { text.AppendLine(line); line = null; }
        }

        // Numbers the next control and tells whether the host clicked, typed into or points at it.
        internal static int Next() { return ++number; }
        internal static bool Clicked(int n) { return click == n; }
        internal static bool Typed(int n, ref string s) { if (typeInto != n) return false; s = typed; return true; }
        internal static bool Pointed(int n) { return point == n; }

        public static Rect Window(int id, Rect rect, WindowFunction func, string title, GUIStyle style)
        {
            Put("== " + title + " ==");
            func(id);
            return rect;
        }

        public static void DrawTexture(Rect rect, Texture image, ScaleMode mode, bool alphaBlend, float aspect, Color color, float borderWidth, float borderRadius)
        {
            Put(new string('=', (int)Math.Round(rect.width / 10)));
        }

        /// <summary>
        /// DragWindow does nothing in this stub, so windows never move; in Unity it drags the
        /// window with the mouse.
        /// </summary>
        public static void DragWindow() { }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Put(text); }
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            if (string.IsNullOrEmpty(content.tooltip)) { GUI.Put(content.text); return; }
            var n = GUI.Next();
            if (GUI.Pointed(n)) GUI.tooltip = content.tooltip;
            GUI.Put("{" + n + " " + content.text + "}");
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            var n = GUI.Next();
            GUI.Put(GUI.enabled ? "[" + n + " " + text + "]" : "(" + n + " " + text + ")");
            return GUI.enabled && GUI.Clicked(n);
        }

        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            var n = GUI.Next();
            if (GUI.Typed(n, ref text) && text.Length > maxLength) text = text.Substring(0, maxLength);
            GUI.Put("[" + n + ": " + text + "]");
            return text;
        }

        public static int SelectionGrid(int selected, string[] texts, int xCount, GUIStyle style)
        {
            var first = GUI.Next();
            for (int i = 0; i < texts.Length; i++)
                if (GUI.Clicked(i == 0 ? first : GUI.Next())) selected = i;
            GUI.Row(true);
            for (int i = 0; i < texts.Length; i++)
            {
                if (i > 0 && i % xCount == 0) { GUI.Row(false); GUI.Row(true); }
                GUI.Put("[" + (first + i) + " " + (i == selected ? ">" + texts[i] + "<" : texts[i]) + "]");
            }
            GUI.Row(false);
            return selected;
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) { GUI.Row(true); }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { GUI.Row(true); }
        public static void EndHorizontal() { GUI.Row(false); }
        /// <summary>
        /// Vertical groups, areas, spaces and size options are ignored in this stub and add nothing
        /// to the text, while Unity lays controls out by them.
        /// </summary>
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginArea(Rect rect, GUIStyle style) { }
        public static void EndArea() { }
        public static Vector2 BeginScrollView(Vector2 position) { return position; }
        public static void EndScrollView() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
    }
}
