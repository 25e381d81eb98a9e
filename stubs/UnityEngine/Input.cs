// Stand-in for the Unity engine (not Unity's code): Input, Screen and Display, fed by a scripted input
// device (InputDevice, stand-in only) that reads one event a line from the file given with -input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// The numeric values are just declaration order and differ from Unity's, where for instance A
    /// is 97 and Tab is 9. Casts between KeyCode and int do not match Unity.
    /// </summary>
    public enum KeyCode
    {
        None, Tab, Return, Escape, Space, Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, A, D, H, R, S, W, X,
        KeypadEnter, UpArrow, DownArrow, RightArrow, LeftArrow, F1, F9, F10, RightShift, LeftShift, RightControl, LeftControl,
    }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
        public TouchPhase phase { get; set; }
    }

    public static class Input
    {
        // Mouse position in screen pixels with the origin top-left, as the input script gives it.
        internal static Vector2 mouse, mouseDelta;
        internal static float scroll;
        internal static readonly bool[] held = new bool[3], down = new bool[3], up = new bool[3];
        internal static readonly HashSet<KeyCode> keys = new HashSet<KeyCode>(), keysDown = new HashSet<KeyCode>();
        internal static readonly List<Touch> touches = new List<Touch>();

        public static Vector3 mousePosition => new Vector3(mouse.x, Screen.height - mouse.y, 0f);
        public static Vector2 mouseScrollDelta => new Vector2(0f, scroll);
        /// <summary>
        /// Only buttons 0 to 2 exist here, and a higher index throws IndexOutOfRangeException,
        /// whereas Unity also accepts higher mouse button numbers.
        /// </summary>
        public static bool GetMouseButton(int button) => held[button];
        public static bool GetMouseButtonDown(int button) => down[button];
        public static bool GetMouseButtonUp(int button) => up[button];
        public static bool GetKey(KeyCode key) => keys.Contains(key);
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
        public static int touchCount => touches.Count;
        public static Touch GetTouch(int index) => touches[index];
        public static bool touchSupported => InputDevice.Mobile;
        public static bool simulateMouseWithTouches { get; set; } = true;

        /// <summary>
        /// Only the three mouse axes exist here. Other axes in Unity's default input settings, such
        /// as Horizontal and Vertical, throw here.
        /// </summary>
        public static float GetAxis(string axisName)
        {
            if (axisName == "Mouse X") return mouseDelta.x * .1f;
            if (axisName == "Mouse Y") return -mouseDelta.y * .1f;
            if (axisName == "Mouse ScrollWheel") return scroll * .1f;
            throw new ArgumentException("Input Axis " + axisName + " is not setup.");
        }
    }

    public enum ScreenOrientation { LandscapeLeft }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
        /// <summary>
        /// Always the full screen here, whereas Unity on devices with notches or rounded corners
        /// reports a smaller area.
        /// </summary>
        public static Rect safeArea => new Rect(0f, 0f, width, height);
        public static ScreenOrientation orientation { get; set; }
        public static bool autorotateToPortrait { get; set; }
        public static bool autorotateToPortraitUpsideDown { get; set; }
        public static bool autorotateToLandscapeLeft { get; set; }
        public static bool autorotateToLandscapeRight { get; set; }
        public static int sleepTimeout { get; set; }

        internal static void Reset(int w, int h)
        {
            width = w; height = h; orientation = ScreenOrientation.LandscapeLeft; sleepTimeout = 0;
            autorotateToPortrait = autorotateToPortraitUpsideDown = autorotateToLandscapeLeft = autorotateToLandscapeRight = true;
        }
    }

    public class Display
    {
        Display() { }
        public static Display main { get; } = new Display();
        public bool active => true;
    }

    // The scripted input device (stand-in only). Script lines: `<frame> <verb> <args>`, pixels top-left.
    public static class InputDevice
    {
        static readonly Dictionary<int, List<Action>> releases = new Dictionary<int, List<Action>>(), events = new Dictionary<int, List<Action>>();
        static readonly List<Event> queue = new List<Event>();
        static List<string> drawn = new List<string>();
        static int frame, mouseFinger = -1;
        static bool printScreen;

        public static bool Mobile { get; private set; }
        public static IReadOnlyList<string> Drawn => drawn;

        public static void Configure(string[] args)
        {
            releases.Clear(); events.Clear(); queue.Clear(); drawn = new List<string>();
            frame = 0; mouseFinger = -1; printScreen = false; Mobile = false;
            Array.Clear(Input.held); Input.keys.Clear(); Input.touches.Clear(); Input.simulateMouseWithTouches = true;
            ClearFrame();
            GUI.Reset();
            int w = 1920, h = 1080;
            string script = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-mobile") Mobile = true;
                else if (args[i] == "-input" && i + 1 < args.Length) script = args[++i];
                else if (args[i] == "-screen" && i + 1 < args.Length)
                {
                    string[] size = args[++i].Split('x');
                    w = int.Parse(size[0], CultureInfo.InvariantCulture); h = int.Parse(size[1], CultureInfo.InvariantCulture);
                }
            }
            Screen.Reset(w, h);
            Input.mouse = new Vector2(w * .5f, h * .5f);
            if (script == null) return;
            string[] lines = File.ReadAllLines(script);
            for (int n = 0; n < lines.Length; n++)
            {
                string line = lines[n].Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                try { Parse(line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)); }
                catch (Exception e) { throw new InvalidDataException(script + ":" + (n + 1) + ": cannot read input line '" + line + "'", e); }
            }
        }

        static void Parse(string[] p)
        {
            int f = int.Parse(p[0], CultureInfo.InvariantCulture);
            float F(int i) => float.Parse(p[i], CultureInfo.InvariantCulture);
            Vector2 At(int i) => new Vector2(F(i), F(i + 1));
            int button = p.Length > 4 && (p[1] == "down" || p[1] == "up" || p[1] == "click") ? int.Parse(p[4], CultureInfo.InvariantCulture) : 0;
            if (button < 0 || button > 2) throw new FormatException("mouse button must be 0, 1 or 2");
            switch (p[1])
            {
                case "down": { Vector2 v = At(2); Add(events, f, () => Press(v, button, true)); break; }
                case "up": { Vector2 v = At(2); Add(events, f, () => Press(v, button, false)); break; }
                case "click":
                {
                    Vector2 v = At(2);
                    Add(events, f, () => Press(v, button, true));
                    Add(releases, f + 1, () => Press(v, button, false));
                    break;
                }
                case "move": { Vector2 v = At(2); Add(events, f, () => Move(v)); break; }
                case "key":
                {
                    if (!char.IsLetter(p[2][0]) || !Enum.TryParse(p[2], true, out KeyCode key) || !Enum.IsDefined(key)) throw new FormatException("unknown key " + p[2]);
                    var held = new List<KeyCode>();
                    if (p.Skip(3).Contains("shift")) held.Add(KeyCode.LeftShift);
                    if (p.Skip(3).Contains("ctrl")) held.Add(KeyCode.LeftControl);
                    held.Add(key);
                    Add(events, f, () => { foreach (KeyCode k in held) Key(k, true); });
                    Add(releases, f + 1, () => { foreach (KeyCode k in held) Key(k, false); });
                    break;
                }
                case "scroll": { float dy = F(2); Add(events, f, () => Scroll(dy)); break; }
                case "touch":
                {
                    int id = int.Parse(p[2], CultureInfo.InvariantCulture);
                    TouchPhase phase = p[3] == "began" ? TouchPhase.Began : p[3] == "moved" ? TouchPhase.Moved : p[3] == "ended" ? TouchPhase.Ended : throw new FormatException("touch phase must be began, moved or ended");
                    Vector2 v = At(4);
                    Add(events, f, () => TouchEvent(id, phase, v));
                    break;
                }
                case "screen": Add(events, f, () => printScreen = true); break;
                case "quit": Add(events, f, () => Application.Quit()); break;
                default: throw new FormatException("unknown verb " + p[1]);
            }
        }

        static void Add(Dictionary<int, List<Action>> map, int f, Action action)
        {
            if (!map.TryGetValue(f, out List<Action> list)) map[f] = list = new List<Action>();
            list.Add(action);
        }

        static void ClearFrame()
        {
            Array.Clear(Input.down); Array.Clear(Input.up); Input.keysDown.Clear();
            Input.scroll = 0f; Input.mouseDelta = new Vector2(0f, 0f);
        }

        public static void BeginFrame(int frame)
        {
            InputDevice.frame = frame; printScreen = false; queue.Clear();
            ClearFrame();
            Input.touches.RemoveAll(t => t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled);
            for (int i = 0; i < Input.touches.Count; i++)
                Input.touches[i] = new Touch { fingerId = Input.touches[i].fingerId, position = Input.touches[i].position, phase = TouchPhase.Stationary };
            Vector2 start = Input.mouse;
            foreach (var map in new[] { releases, events })
                if (map.TryGetValue(frame, out List<Action> list)) foreach (Action action in list) action();
            Input.mouseDelta = Input.mouse - start;
        }

        static void Move(Vector2 v)
        {
            Vector2 delta = v - Input.mouse;
            if (delta.x == 0f && delta.y == 0f) return;
            Input.mouse = v;
            int button = Array.IndexOf(Input.held, true);
            if (button >= 0) queue.Add(new Event(EventType.MouseDrag, button, v, delta, KeyCode.None));
        }

        static void Press(Vector2 v, int button, bool pressed)
        {
            Move(v);
            if (Input.held[button] == pressed) return;
            Input.held[button] = pressed;
            (pressed ? Input.down : Input.up)[button] = true;
            queue.Add(new Event(pressed ? EventType.MouseDown : EventType.MouseUp, button, v, new Vector2(0f, 0f), KeyCode.None));
        }

        static void Key(KeyCode key, bool pressed)
        {
            if (pressed ? !Input.keys.Add(key) : !Input.keys.Remove(key)) return;
            if (pressed) Input.keysDown.Add(key);
            if (pressed) queue.Add(new Event(EventType.KeyDown, 0, Input.mouse, new Vector2(0f, 0f), key));
        }

        static void Scroll(float dy)
        {
            Input.scroll += dy;
            queue.Add(new Event(EventType.ScrollWheel, 0, Input.mouse, new Vector2(0f, -dy), KeyCode.None));
        }

        static void TouchEvent(int id, TouchPhase phase, Vector2 v)
        {
            if (!Mobile) return;
            var position = new Vector2(v.x, Screen.height - v.y);
            int i = Input.touches.FindIndex(t => t.fingerId == id);
            if (phase == TouchPhase.Began)
            {
                if (i >= 0) Input.touches.RemoveAt(i);
                Input.touches.Add(new Touch { fingerId = id, position = position, phase = phase });
            }
            else if (i >= 0)
            {
                Touch t = Input.touches[i];
                Input.touches[i] = new Touch { fingerId = id, position = position, deltaPosition = t.deltaPosition + (position - t.position), phase = t.phase == TouchPhase.Began && phase == TouchPhase.Moved ? TouchPhase.Began : phase };
            }
            else return;
            // Unity's player turns the first finger into the mouse while simulateMouseWithTouches is on.
            if (!Input.simulateMouseWithTouches || (mouseFinger >= 0 ? mouseFinger != id : phase != TouchPhase.Began)) return;
            mouseFinger = phase == TouchPhase.Ended ? -1 : id;
            if (phase == TouchPhase.Moved) Move(v); else Press(v, 0, phase == TouchPhase.Began);
        }

        public static void RunGui(Action onGui)
        {
            GUI.Pass(new Event(EventType.Layout, 0, Input.mouse, new Vector2(0f, 0f), KeyCode.None), onGui);
            foreach (Event e in queue) GUI.Pass(e, onGui);
            drawn = GUI.Pass(new Event(EventType.Repaint, 0, Input.mouse, new Vector2(0f, 0f), KeyCode.None), onGui);
            if (!printScreen) return;
            Console.WriteLine("== screen frame " + frame + " ==");
            foreach (string line in drawn) Console.WriteLine(line);
        }
    }
}
