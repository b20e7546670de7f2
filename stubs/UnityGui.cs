// Stand-in for the Unity engine's immediate-mode GUI (GUI, GUISkin, GUIStyle, GUIUtility). It draws
// nothing: each control drawn in a frame is recorded, lowest GUI.depth last, and one pending pointer
// action, given in the coordinates the drawing code uses inside GUI.Window, goes to the control whose
// rect holds it.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold }
    public sealed class GUIStyleState { public Color textColor { get; set; } public Texture2D background { get; set; } }
    public sealed class GUISkin { public GUIStyle label = new GUIStyle(), button = new GUIStyle(), box = new GUIStyle(), toggle = new GUIStyle(), textField = new GUIStyle(); }
    public static class GUIUtility { public static int keyboardControl { get; set; } }

    public sealed class GUIStyle
    {
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public GUIStyleState normal { get; } = new GUIStyleState();
        public GUIStyle() { }
        /// <summary>
        /// Unlike Unity, where a copied style gets its own padding, the copy here shares the other
        /// style's RectOffset object, so changing padding.left on either style changes both.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap; padding = other.padding;
            normal.textColor = other.normal.textColor; normal.background = other.normal.background;
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public sealed class Control
        {
            public string kind, text; public Rect rect; public int depth;
            public override string ToString() => kind + " " + rect + " " + text.Replace("\n", " / ");
        }
        /// <summary>A pointer action: click, type (text), slide (value), drag (dx, dy) or wheel (dy).</summary>
        public sealed class Pointer { public string kind, text; public float x, y, dx, dy, value; }

        public static Pointer pending;
        public static readonly List<Control> drawn = new List<Control>();
        static Vector2 shift, dragged;
        static Rect? clip;
        /// <summary>
        /// Controls take no value from this, so Control.depth stays 0 and the stable EndFrame sort
        /// keeps draw order; in Unity it orders whole OnGUI calls.
        /// </summary>
        public static int depth { get; set; }
        /// <summary>
        /// Only stored here, since Take never applies it to rects or pointer positions, whereas
        /// Unity transforms all GUI drawing and input by this matrix.
        /// </summary>
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();

        internal static void BeginFrame() => drawn.Clear();
        internal static void EndFrame()
        {
            pending = null;
            var order = drawn.OrderByDescending(c => c.depth).ToList();
            drawn.Clear();
            drawn.AddRange(order);
        }

        // Records the control where it stands in the window and hands it the pending action it holds.
        static Pointer Take(string kind, Rect r, string text)
        {
            r.x += shift.x; r.y += shift.y;
            drawn.Add(new Control { kind = kind, rect = r, text = text });
            var p = new Vector2(pending?.x ?? 0, pending?.y ?? 0);
            if (pending == null || !r.Contains(p) || (clip.HasValue && !clip.Value.Contains(p))) return null;
            Pointer taken = pending;
            if (!(kind == "Button" || kind == "Toggle" ? taken.kind == "click" : kind == "TextField" ? taken.kind == "type"
                : kind == "Slider" ? taken.kind == "slide" : kind == "DragWindow" ? taken.kind == "drag" : kind == "ScrollView" && taken.kind == "wheel")) return null;
            pending = null;
            return taken;
        }

        public static Rect Window(int id, Rect rect, WindowFunction func, string text, GUIStyle style)
        {
            drawn.Add(new Control { kind = "Window", rect = rect, text = text });
            dragged = Vector2.zero;
            func(id);
            return new Rect(rect.x + dragged.x, rect.y + dragged.y, rect.width, rect.height);
        }
        public static void DragWindow(Rect r) { Pointer a = Take("DragWindow", r, ""); if (a != null) dragged = new Vector2(a.dx, a.dy); }
        /// <summary>
        /// Every control here ignores its style argument; Unity lays out and draws with it.
        /// </summary>
        public static void Label(Rect r, string text, GUIStyle style) => Take("Label", r, text);
        public static bool Button(Rect r, string text, GUIStyle style) => Take("Button", r, text) != null;
        public static bool Toggle(Rect r, bool value, string text, GUIStyle style) => value ^ (Take("Toggle", r, (value ? "[x] " : "[ ] ") + text) != null);
        public static string TextField(Rect r, string text, int maxLength, GUIStyle style)
        {
            Pointer a = Take("TextField", r, text);
            return a == null ? text : a.text.Length > maxLength ? a.text.Substring(0, maxLength) : a.text;
        }
        public static float HorizontalSlider(Rect r, float value, float min, float max)
        {
            Pointer a = Take("Slider", r, value.ToString("0.###", CultureInfo.InvariantCulture) + " in " + min.ToString(CultureInfo.InvariantCulture) + ".." + max.ToString(CultureInfo.InvariantCulture));
            return a == null ? value : Mathf.Clamp(a.value, min, max);
        }
        public static void DrawTexture(Rect r, Texture texture) => Take("Texture", r, texture.name + " " + color);
        public static void DrawTextureWithTexCoords(Rect r, Texture texture, Rect coords) => Take("Texture", r, texture.name + " " + coords);
        public static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect view)
        {
            Pointer a = Take("ScrollView", position, "scroll " + scroll.y);
            if (a != null) scroll.y = Mathf.Clamp(scroll.y + a.dy, 0f, Mathf.Max(0f, view.height - position.height));
            clip = position;
            shift = new Vector2(position.x - scroll.x, position.y - scroll.y);
            return scroll;
        }
        public static void EndScrollView() { clip = null; shift = Vector2.zero; }
    }
}
