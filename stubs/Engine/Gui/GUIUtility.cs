// Stand-in for the Unity engine (not the engine): GUIUtility, the per-frame OnGUI passes driven from
// the InputSystem devices, the GUI clip/coordinate state, and GUIRecorder, which keeps every control
// drawn in the last frame's Repaint pass (kind, screen rect, text, enabled).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static class GUIUtility
    {
        public static int hotControl { get => GuiState.hot; set => GuiState.hot = value; }
        public static int keyboardControl { get => GuiState.keyboard; set => GuiState.keyboard = value; }

        public static int GetControlID(FocusType focus) => GuiState.NextId();

        /// <summary>A point in screen GUI coordinates (pixels, y down) to the coordinates of the GUI code running now.</summary>
        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) => GuiState.ScreenToLocal(screenPoint);

        /// <summary>
        /// Runs one frame of OnGUI (called by EngineLoop.Step after LateUpdate; callAll calls OnGUI on
        /// every active behaviour that has one). The frame's input becomes events (MouseDown, MouseDrag,
        /// MouseUp per button, ScrollWheel, KeyDown per key and per typed character); each event, and the
        /// closing Repaint, is a pass preceded by a Layout pass. GUI.Window functions run after callAll
        /// in each pass. Controls drawn in the Repaint pass are what GUIRecorder keeps.
        /// </summary>
        internal static void RunOnGUI(Action callAll)
        {
            try { Canvas.RaiseWillRender(); }
            catch (Exception e) { Debug.LogException(e); }
            var events = GuiState.FrameEvents();
            events.Add(new Event(EventType.Repaint));
            try
            {
                foreach (var e in events)
                {
                    GuiState.Pass(new Event(EventType.Layout), callAll);
                    GuiState.Pass(e, callAll);
                }
            }
            finally
            {
                Event.current = null;
                GuiState.ClearPassState();
            }
        }
    }

    /// <summary>One control drawn in a Repaint pass: Rect is in screen GUI pixels (y down), clipped to
    /// the visible part; Value holds a state where there is one (toggle on/off, slider value, "focused").</summary>
    public sealed class GUIRecord
    {
        internal GUIRecord(string kind, Rect rect, string text, bool enabled, string value)
        {
            Kind = kind; Rect = rect; Text = text ?? ""; Enabled = enabled; Value = value;
        }

        public string Kind { get; }
        public Rect Rect { get; }
        public string Text { get; }
        public bool Enabled { get; }
        public string Value { get; }

        public override string ToString()
        {
            var f = CultureInfo.InvariantCulture;
            string s = string.Format(f, "{0} \"{1}\" [{2:0.#}, {3:0.#}, {4:0.#}, {5:0.#}]", Kind, Text.Replace("\n", "\\n"), Rect.x, Rect.y, Rect.width, Rect.height);
            if (Value != null) s += " = " + Value;
            if (!Enabled) s += " (disabled)";
            return s;
        }
    }

    public static class GUIRecorder
    {
        static List<GUIRecord> building;

        /// <summary>The controls drawn in the last frame's Repaint pass, in drawing order.</summary>
        public static IReadOnlyList<GUIRecord> LastFrame { get; private set; } = Array.Empty<GUIRecord>();

        /// <summary>One line per record of the last frame.</summary>
        public static string Dump()
        {
            var sb = new StringBuilder();
            foreach (var r in LastFrame) sb.AppendLine(r.ToString());
            return sb.ToString();
        }

        internal static bool Recording => building != null;
        internal static void Begin() => building = new List<GUIRecord>();
        internal static void End() { LastFrame = building ?? new List<GUIRecord>(); building = null; }

        /// <summary>Records a rect given in screen GUI pixels (skipped when off screen).</summary>
        internal static void Add(string kind, Rect screen, string text, bool enabled, string value = null)
        {
            if (building == null) return;
            Rect vis = GuiState.Intersect(screen, new Rect(0f, 0f, Screen.width, Screen.height));
            if (vis.width <= 0f || vis.height <= 0f) return;
            building.Add(new GUIRecord(kind, vis, text, enabled, value));
        }

        /// <summary>Records a control at a rect of the GUI code running now (mapped and clipped to the screen).</summary>
        internal static void Control(string kind, Rect local, string text, string value = null)
        {
            if (building == null) return;
            Rect screen = GuiState.ToScreen(local, true);
            if (screen.width <= 0f || screen.height <= 0f) return;
            Add(kind, screen, text, GUI.enabled, value);
        }
    }

    // The state behind GUI, GUILayout and Event: passes, ids, focus, and the clip stack that maps the
    // coordinates of the GUI code running now to the screen. A clip keeps its origin and visible rect in
    // "global" coordinates (before GUI.matrix); screen = GUI.matrix * global.
    internal static class GuiState
    {
        sealed class Clip { public Vector2 origin; public Rect visible; }

        static readonly List<Clip> clips = new List<Clip>();
        static readonly Rect Everywhere = new Rect(-1e7f, -1e7f, 2e7f, 2e7f);
        static int ids;
        static Dictionary<int, string> names = new Dictionary<int, string>(), prevNames = new Dictionary<int, string>();
        static string nextName;
        internal static string pendingFocus;

        internal static Vector2 rawMouse;       // screen GUI pixels, y down
        internal static int hot, keyboard;
        internal static Rect hotScreen;          // where the hot control was when it took the press
        internal static int pressFrame = -1;
        internal static Matrix4x4 matrix = Matrix4x4.identity;
        internal static GUI.Win window;          // the window whose function runs now
        internal static int passNumber;

        internal static int NextId()
        {
            int id = ++ids;
            if (nextName != null)
            {
                names[id] = nextName;
                if (pendingFocus == nextName) { keyboard = id; pendingFocus = null; }
                nextName = null;
            }
            return id;
        }

        internal static void SetNextName(string name) => nextName = name;

        internal static string NameOf(int id) => id == 0 ? "" : names.TryGetValue(id, out var n) ? n : prevNames.TryGetValue(id, out n) ? n : "";

        // ---- coordinates ----

        static Clip Top => clips.Count > 0 ? clips[clips.Count - 1] : null;
        internal static Vector2 Origin => Top?.origin ?? Vector2.zero;
        static Rect Visible => Top?.visible ?? Everywhere;

        internal static void PushClip(Rect local, Vector2 contentOffset)
        {
            Vector2 o = Origin;
            var g = new Rect(local.x + o.x, local.y + o.y, local.width, local.height);
            clips.Add(new Clip { origin = g.position + contentOffset, visible = Intersect(g, Visible) });
        }

        internal static void PopClip() { if (clips.Count > 0) clips.RemoveAt(clips.Count - 1); }

        internal static void ClearClips() => clips.Clear();

        static Vector2 ToGlobal(Vector2 screen) => matrix == Matrix4x4.identity ? screen : (Vector2)matrix.inverse.MultiplyPoint3x4(screen);
        static Vector2 ToScreenPoint(Vector2 global) => matrix == Matrix4x4.identity ? global : (Vector2)matrix.MultiplyPoint3x4(global);

        internal static Vector2 ScreenToLocal(Vector2 screen) => ToGlobal(screen) - Origin;
        internal static Vector2 LocalMouse() => ScreenToLocal(rawMouse);

        internal static Rect ToScreen(Rect local, bool clip)
        {
            Vector2 o = Origin;
            var g = new Rect(local.x + o.x, local.y + o.y, local.width, local.height);
            if (clip) g = Intersect(g, Visible);
            if (g.width <= 0f || g.height <= 0f) return new Rect(g.x, g.y, 0f, 0f);
            if (matrix == Matrix4x4.identity) return g;
            Vector2 a = ToScreenPoint(new Vector2(g.xMin, g.yMin)), b = ToScreenPoint(new Vector2(g.xMax, g.yMin)),
                    c = ToScreenPoint(new Vector2(g.xMax, g.yMax)), d = ToScreenPoint(new Vector2(g.xMin, g.yMax));
            return Rect.MinMaxRect(Math.Min(Math.Min(a.x, b.x), Math.Min(c.x, d.x)), Math.Min(Math.Min(a.y, b.y), Math.Min(c.y, d.y)),
                                   Math.Max(Math.Max(a.x, b.x), Math.Max(c.x, d.x)), Math.Max(Math.Max(a.y, b.y), Math.Max(c.y, d.y)));
        }

        internal static Rect Intersect(Rect a, Rect b)
        {
            float x0 = Math.Max(a.xMin, b.xMin), y0 = Math.Max(a.yMin, b.yMin), x1 = Math.Min(a.xMax, b.xMax), y1 = Math.Min(a.yMax, b.yMax);
            return new Rect(x0, y0, Math.Max(0f, x1 - x0), Math.Max(0f, y1 - y0));
        }

        /// <summary>The mouse is over this rect of the GUI code running now: inside the visible clip, and
        /// not covered by a window in front (inside a window: this window is the front one there).</summary>
        internal static bool MouseIn(Rect local)
        {
            Vector2 g = ToGlobal(rawMouse), o = Origin;
            if (!new Rect(local.x + o.x, local.y + o.y, local.width, local.height).Contains(g) || !Visible.Contains(g)) return false;
            return GUI.WindowUnder(rawMouse) == window;
        }

        /// <summary>The control with this id holds the press (or, if ids moved since, the control at the
        /// same screen rect does).</summary>
        internal static bool Owns(int id, Rect local) => hot != 0 && (hot == id || hotScreen == ToScreen(local, false));

        internal static void TakePress(int id, Rect local)
        {
            hot = id;
            hotScreen = ToScreen(local, false);
            pressFrame = Time.frameCount;
        }

        // ---- passes ----

        internal static void Pass(Event e, Action callAll)
        {
            bool repaint = e.type == EventType.Repaint;
            passNumber++;
            ids = 0;
            prevNames = names;
            names = new Dictionary<int, string>();
            nextName = null;
            clips.Clear();
            matrix = Matrix4x4.identity;
            window = null;
            GUI.ResetForPass();
            GUILayoutUtility.BeginPass(e.type == EventType.Layout);
            Event.current = e;
            if (repaint) GUIRecorder.Begin();
            try
            {
                if (e.type == EventType.MouseDown) GUI.FocusWindowAt(rawMouse);
                try { callAll(); }
                catch (Exception ex) { Debug.LogException(ex); }
                clips.Clear();
                GUILayoutUtility.EndMain();
                GUI.RunWindows(e);
                GUILayoutUtility.EndPass();
            }
            finally
            {
                if (repaint) GUIRecorder.End();
                if (e.rawType == EventType.MouseUp) hot = 0;
            }
        }

        internal static void ClearPassState()
        {
            clips.Clear();
            matrix = Matrix4x4.identity;
            window = null;
        }

        // The frame's input as events, in the order they would arrive.
        internal static List<Event> FrameEvents()
        {
            var list = new List<Event>();
            var ms = Mouse.current;
            var kb = Keyboard.current;
            Vector2 p = ms.position.ReadValue();
            rawMouse = new Vector2(p.x, Screen.height - p.y);
            var mods = EventModifiers.None;
            if (kb[Key.LeftShift].isPressed || kb[Key.RightShift].isPressed) mods |= EventModifiers.Shift;
            if (kb[Key.LeftCtrl].isPressed || kb[Key.RightCtrl].isPressed) mods |= EventModifiers.Control;
            if (kb[Key.LeftAlt].isPressed || kb[Key.RightAlt].isPressed) mods |= EventModifiers.Alt;
            if (kb[Key.LeftMeta].isPressed || kb[Key.RightMeta].isPressed) mods |= EventModifiers.Command;

            Vector2 d = ms.delta.ReadValue();
            for (int b = 0; b < 3; b++)
            {
                var btn = ms.Button(b);
                Event Make(EventType t) => new Event(t) { button = b, modifiers = mods, clickCount = 1 };
                bool down = btn.wasPressedThisFrame, up = btn.wasReleasedThisFrame;
                if (btn.isPressed && !down && d != Vector2.zero) list.Add(new Event(EventType.MouseDrag) { button = b, modifiers = mods, delta = new Vector2(d.x, -d.y) });
                if (down && up)
                {
                    // pressed and released within one frame: in the order that leaves the held state
                    if (btn.isPressed) { list.Add(Make(EventType.MouseUp)); list.Add(Make(EventType.MouseDown)); }
                    else { list.Add(Make(EventType.MouseDown)); list.Add(Make(EventType.MouseUp)); }
                }
                else if (down) list.Add(Make(EventType.MouseDown));
                else if (up) list.Add(Make(EventType.MouseUp));
            }

            float s = ms.scroll.ReadValue().y;
            if (s != 0f)
            {
                float notches = Math.Abs(s) >= 20f ? s / 120f : s;
                list.Add(new Event(EventType.ScrollWheel) { modifiers = mods, delta = new Vector2(0f, -notches * 3f) });
            }

            foreach (Key k in Enum.GetValues(typeof(Key)))
            {
                if (k == Key.None || !kb[k].wasPressedThisFrame) continue;
                KeyCode kc = Input.ToKeyCode(k);
                if (kc != KeyCode.None) list.Add(new Event(EventType.KeyDown) { keyCode = kc, modifiers = mods });
            }
            foreach (char c in kb.typedThisFrame)
            {
                if (c == '\b') list.Add(new Event(EventType.KeyDown) { keyCode = KeyCode.Backspace, modifiers = mods });
                else if (c == '\r' || c == '\n') list.Add(new Event(EventType.KeyDown) { keyCode = KeyCode.Return, character = '\n', modifiers = mods });
                else list.Add(new Event(EventType.KeyDown) { character = c, modifiers = mods });
            }
            return list;
        }
    }
}
