// Stand-in for the Unity engine (not Unity's code): immediate-mode GUI driven by the scripted input
// device. Nothing is rendered; each Repaint pass records its visible labels, buttons and sliders as
// lines of text (kind, rect in screen pixels, text) for InputDevice.Drawn.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// The numeric values follow declaration order and differ from Unity's, which has MouseMove
    /// between MouseUp and MouseDrag. Casts to and from int therefore do not match Unity.
    /// </summary>
    public enum EventType { MouseDown, MouseUp, MouseDrag, KeyDown, ScrollWheel, Repaint, Layout, Used }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleCenter }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public sealed class Event
    {
        readonly Vector2 screen;

        internal Event(EventType type, int button, Vector2 screen, Vector2 delta, KeyCode keyCode)
        {
            this.type = type; this.button = button; this.screen = screen; this.delta = delta; this.keyCode = keyCode;
        }

        public static Event current { get; internal set; }
        public EventType type { get; private set; }
        public int button { get; }
        public Vector2 delta { get; }
        public KeyCode keyCode { get; }
        // GUI space: the screen point through the inverse of GUI.matrix, minus the open groups' offsets.
        public Vector2 mousePosition => GUI.ToGui(screen);
        public void Use() { type = EventType.Used; }
    }

    public class GUIContent
    {
        public GUIContent(string text) { this.text = text; }
        public string text { get; set; }
        public static GUIContent none { get; } = new GUIContent("");
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; clipping = other.clipping; normal.textColor = other.normal.textColor;
        }

        public static GUIStyle none { get; } = new GUIStyle();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();

        // A plain estimate: lines of 1.25 x the font size, wrapped at about 0.55 x the font size a character.
        public float CalcHeight(GUIContent content, float width)
        {
            float size = fontSize > 0 ? fontSize : 13f;
            int lines = 0;
            foreach (string part in (content?.text ?? "").Split('\n'))
                lines += wordWrap ? Math.Max(1, (int)Math.Ceiling(part.Length * size * .55f / Math.Max(1f, width))) : 1;
            return lines * size * 1.25f + 6f;
        }
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle verticalScrollbar { get; } = new GUIStyle();
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector2 offset = GUI.Offset;
            var pivot = new Vector3(pivotPoint.x + offset.x, pivotPoint.y + offset.y, 0f);
            GUI.matrix = GUI.matrix * Matrix4x4.TRS(pivot, Quaternion.Euler(0f, 0f, angle), Vector3.one) * Matrix4x4.Translate(-pivot);
        }
    }

    public static class GUI
    {
        // Open groups and scroll views: the offset they add to GUI coordinates and their clip in screen pixels.
        struct Clip { public Vector2 offset; public Rect screen; }
        static readonly List<Clip> clips = new List<Clip>();
        static List<string> recording;
        static int hotControl = -1, buttons;

        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; set; } = new GUISkin();

        internal static Vector2 Offset => clips.Count > 0 ? clips[clips.Count - 1].offset : new Vector2(0f, 0f);

        internal static void Reset()
        {
            color = Color.white; enabled = true; matrix = Matrix4x4.identity; skin = new GUISkin();
            hotControl = -1; clips.Clear(); Event.current = null;
        }

        // One IMGUI pass for one event; returns what a Repaint pass drew.
        internal static List<string> Pass(Event e, Action onGui)
        {
            Event.current = e; color = Color.white; enabled = true; matrix = Matrix4x4.identity;
            clips.Clear(); clips.Add(new Clip { screen = new Rect(0f, 0f, Screen.width, Screen.height) });
            buttons = 0;
            var drawn = recording = new List<string>();
            bool release = e.type == EventType.MouseUp;
            onGui();
            if (release) hotControl = -1;
            Event.current = null; recording = null; clips.Clear();
            return drawn;
        }

        internal static Vector2 ToGui(Vector2 screen)
        {
            if (clips.Count == 0) return screen;
            Clip clip = clips[clips.Count - 1];
            if (clips.Count > 1 && !clip.screen.Contains(screen)) return new Vector2(-1e6f, -1e6f);
            Vector3 p = matrix.inverse.MultiplyPoint3x4(new Vector3(screen.x, screen.y, 0f));
            return new Vector2(p.x - clip.offset.x, p.y - clip.offset.y);
        }

        // The bounding box of a GUI-space rect on the screen, through the group offsets and GUI.matrix.
        static Rect ToScreen(Rect r)
        {
            Vector2 o = Offset;
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                Vector3 p = matrix.MultiplyPoint3x4(new Vector3(r.x + o.x + (i & 1) * r.width, r.y + o.y + (i >> 1) * r.height, 0f));
                x0 = Math.Min(x0, p.x); y0 = Math.Min(y0, p.y); x1 = Math.Max(x1, p.x); y1 = Math.Max(y1, p.y);
            }
            return new Rect(x0, y0, x1 - x0, y1 - y0);
        }

        static string Format(Rect r)
        {
            string F(float v) => ((int)Math.Round(v)).ToString(CultureInfo.InvariantCulture);
            return "[" + F(r.x) + "," + F(r.y) + "," + F(r.width) + "," + F(r.height) + "]";
        }

        static void Record(string kind, Rect screen, string text)
        {
            if (recording == null || Event.current.type != EventType.Repaint || color.a <= 0f) return;
            Rect clip = clips[clips.Count - 1].screen;
            if (screen.xMax <= clip.x || screen.x >= clip.xMax || screen.yMax <= clip.y || screen.y >= clip.yMax) return;
            recording.Add((kind + " " + Format(screen) + " " + (text ?? "").Replace('\n', ' ')).TrimEnd());
        }

        static bool Hit(Rect r, Event e) => r.Contains(e.mousePosition);

        static void Push(Rect r, Vector2 shift)
        {
            Clip parent = clips[clips.Count - 1];
            Rect s = ToScreen(r);
            float x0 = Math.Max(s.x, parent.screen.x), y0 = Math.Max(s.y, parent.screen.y);
            float x1 = Math.Min(s.xMax, parent.screen.xMax), y1 = Math.Min(s.yMax, parent.screen.yMax);
            clips.Add(new Clip { offset = parent.offset + shift, screen = new Rect(x0, y0, Math.Max(0f, x1 - x0), Math.Max(0f, y1 - y0)) });
        }

        public static void BeginGroup(Rect position) { Push(position, new Vector2(position.x, position.y)); }
        public static void EndGroup() { if (clips.Count > 1) clips.RemoveAt(clips.Count - 1); }

        /// <summary>
        /// Both scrollbar styles are ignored, and no bars exist to drag. Only a wheel event over
        /// the view moves it, unlike Unity, whose scrollbars also respond to the mouse.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            Event e = Event.current;
            if (e.type == EventType.ScrollWheel && Hit(position, e)) { scrollPosition = scrollPosition + e.delta * 20f; e.Use(); }
            scrollPosition = new Vector2(Math.Clamp(scrollPosition.x, 0f, Math.Max(0f, viewRect.width - position.width)), Math.Clamp(scrollPosition.y, 0f, Math.Max(0f, viewRect.height - position.height)));
            Push(position, new Vector2(position.x - viewRect.x - scrollPosition.x, position.y - viewRect.y - scrollPosition.y));
            return scrollPosition;
        }

        public static void EndScrollView() { EndGroup(); }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            // The style is ignored. The rect kept is the whole position rather than where the text
            // would sit, and an empty text leaves no trace even where Unity would still draw the
            // style's background.
            if (!string.IsNullOrEmpty(text)) Record("label", ToScreen(position), text);
        }

        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }

        public static bool Button(Rect position, string text, GUIStyle style) => DoButton(position, text);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => DoButton(position, content?.text);

        // The pressed button is known by its place among the pass's buttons, as Unity's control ids are,
        // so a button that moves between press and release (a panel following the camera) still fires.
        static bool DoButton(Rect position, string text)
        {
            Rect screen = ToScreen(position);
            int key = buttons++;
            Event e = Event.current;
            if (e.type == EventType.Repaint) Record(enabled ? "button" : "button-off", screen, text);
            else if (e.type == EventType.MouseDown && e.button == 0 && enabled && Hit(position, e)) { hotControl = key; e.Use(); }
            else if (e.type == EventType.MouseUp && hotControl == key)
            {
                hotControl = -1; e.Use();
                return enabled && Hit(position, e);
            }
            return false;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            Event e = Event.current;
            if (e.type == EventType.Repaint) Record("slider", ToScreen(position), value.ToString("0.##", CultureInfo.InvariantCulture));
            else if ((e.type == EventType.MouseDown || e.type == EventType.MouseDrag) && e.button == 0 && enabled && Hit(position, e))
            {
                value = leftValue + (rightValue - leftValue) * Math.Clamp((e.mousePosition.x - position.x) / position.width, 0f, 1f);
                e.Use();
            }
            return value;
        }
    }
}
