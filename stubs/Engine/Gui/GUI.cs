// Stand-in for the Unity engine (not the engine): IMGUI controls. Each control records itself in the
// Repaint pass (GUIRecorder) and acts on the pass's event: a button takes a left press over it and
// returns true on the release over it (also when press and release come in one frame), a toggle flips
// the same way, sliders follow the pointer while held, text fields take focus on a press and then the
// typed characters (Backspace deletes, Enter is left to the caller), windows come to the front on a
// press and move while DragWindow's area is dragged.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        static GUISkin skinV, defaultSkin;

        public static GUISkin skin
        {
            get => skinV ??= defaultSkin ??= GUISkin.MakeDefault();
            set => skinV = value;
        }

        public static Matrix4x4 matrix { get => GuiState.matrix; set => GuiState.matrix = value; }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        /// <summary>
        /// No control here ever sets GUI.tooltip, so it keeps whatever the caller last assigned; in
        /// Unity it takes the tooltip of the control under the pointer.
        /// </summary>
        public static string tooltip { get; set; } = "";

        internal static void ResetForPass()
        {
            color = backgroundColor = contentColor = Color.white;
            enabled = true;
            changed = false;
            depth = 0;
        }

        static bool Repaint => Event.current != null && Event.current.type == EventType.Repaint;
        static Event Ev => Event.current ?? new Event(EventType.Ignore);

        // ---- labels, boxes, textures ----

        public static void Label(Rect position, string text) => Label(position, GUIContent.Of(text), skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, GUIContent.Of(text), style);
        public static void Label(Rect position, Texture image) => Label(position, GUIContent.Of(image), skin.label);
        public static void Label(Rect position, GUIContent content) => Label(position, content, skin.label);
        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            if (Repaint) GUIRecorder.Control("Label", position, Shown(content, style));
        }

        public static void Box(Rect position, string text) => Box(position, GUIContent.Of(text), skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, GUIContent.Of(text), style);
        public static void Box(Rect position, GUIContent content) => Box(position, content, skin.box);
        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
            if (Repaint) GUIRecorder.Control("Box", position, Shown(content, style));
        }

        // What a record shows: the text without rich-text tags (when the style reads them), else the image's name.
        static string Shown(GUIContent content, GUIStyle style)
        {
            string s = content?.Shown ?? "";
            return style == null || style.richText ? GUIStyle.Plain(s) : s;
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image, scaleMode, true, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => DrawTexture(position, image, scaleMode, alphaBlend, 0f);
        /// <summary>
        /// Only the texture's name is recorded here, and scaleMode, alphaBlend and imageAspect are
        /// ignored; Unity uses them to fit and blend the drawn image.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect)
        {
            if (image == null) { Debug.LogWarning("null texture passed to GUI.DrawTexture"); return; }
            if (Repaint) GUIRecorder.Control("Texture", position, image.name);
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTextureWithTexCoords(position, image, texCoords, true);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
            if (image == null) { Debug.LogWarning("null texture passed to GUI.DrawTextureWithTexCoords"); return; }
            if (Repaint) GUIRecorder.Control("Texture", position, image.name);
        }

        // ---- buttons and toggles ----

        public static bool Button(Rect position, string text) => Button(position, GUIContent.Of(text), skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, GUIContent.Of(text), style);
        public static bool Button(Rect position, Texture image) => Button(position, GUIContent.Of(image), skin.button);
        public static bool Button(Rect position, Texture image, GUIStyle style) => Button(position, GUIContent.Of(image), style);
        public static bool Button(Rect position, GUIContent content) => Button(position, content, skin.button);
        /// <summary>
        /// Here the style only decides whether rich-text tags are stripped from the recorded text;
        /// Unity also draws the button with it.
        /// </summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => DoButton(position, Shown(content, style), "Button", null, false);

        public static bool RepeatButton(Rect position, string text) => RepeatButton(position, GUIContent.Of(text), skin.button);
        public static bool RepeatButton(Rect position, string text, GUIStyle style) => RepeatButton(position, GUIContent.Of(text), style);
        public static bool RepeatButton(Rect position, GUIContent content) => RepeatButton(position, content, skin.button);
        public static bool RepeatButton(Rect position, GUIContent content, GUIStyle style) => DoButton(position, Shown(content, style), "RepeatButton", null, true);

        public static bool Toggle(Rect position, bool value, string text) => Toggle(position, value, GUIContent.Of(text), skin.toggle);
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Toggle(position, value, GUIContent.Of(text), style);
        public static bool Toggle(Rect position, bool value, Texture image) => Toggle(position, value, GUIContent.Of(image), skin.toggle);
        public static bool Toggle(Rect position, bool value, GUIContent content) => Toggle(position, value, content, skin.toggle);
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            if (DoButton(position, Shown(content, style), "Toggle", value ? "on" : "off", false)) value = !value;
            return value;
        }

        // A press-and-release control. repeat: true every Repaint while held over it (and on a release in
        // the frame of its press), instead of once on the release.
        static bool DoButton(Rect position, string shown, string kind, string value, bool repeat)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            var e = Ev;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && e.button == 0 && GuiState.MouseIn(position)) { GuiState.TakePress(id, position); e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GuiState.Owns(id, position)) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GuiState.Owns(id, position))
                    {
                        GuiState.hot = 0;
                        e.Use();
                        if (GuiState.MouseIn(position) && (!repeat || GuiState.pressFrame == Time.frameCount))
                        {
                            changed = true;
                            return true;
                        }
                    }
                    break;
                case EventType.Repaint:
                    GUIRecorder.Control(kind, position, shown, value);
                    if (repeat && GuiState.hot == id && GuiState.MouseIn(position)) return true;
                    break;
            }
            return false;
        }

        // ---- sliders ----

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
            => HorizontalSlider(position, value, leftValue, rightValue, skin.horizontalSlider, skin.horizontalSliderThumb);
        /// <summary>
        /// The slider style is ignored here, and the thumb style only gives the thumb's size (12
        /// when it has no fixed size); Unity draws the track and thumb with these styles.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
            => DoSlider(position, value, leftValue, rightValue, true, thumb);

        public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue)
            => VerticalSlider(position, value, topValue, bottomValue, skin.verticalSlider, skin.verticalSliderThumb);
        public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue, GUIStyle slider, GUIStyle thumb)
            => DoSlider(position, value, topValue, bottomValue, false, thumb);

        static float DoSlider(Rect r, float value, float start, float end, bool horizontal, GUIStyle thumb)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            var e = Ev;
            float At()
            {
                Vector2 m = GuiState.LocalMouse();
                float t = horizontal ? (thumb?.fixedWidth > 0f ? thumb.fixedWidth : 12f) : (thumb?.fixedHeight > 0f ? thumb.fixedHeight : 12f);
                float f = horizontal ? (m.x - r.x - t / 2f) / Math.Max(1f, r.width - t) : (m.y - r.y - t / 2f) / Math.Max(1f, r.height - t);
                return start + Mathf.Clamp01(f) * (end - start);
            }
            float Take(float v)
            {
                if (v != value) changed = true;
                return v;
            }
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && e.button == 0 && GuiState.MouseIn(r)) { GuiState.TakePress(id, r); e.Use(); return Take(At()); }
                    break;
                case EventType.MouseDrag:
                    if (GuiState.Owns(id, r)) { e.Use(); return Take(At()); }
                    break;
                case EventType.MouseUp:
                    if (GuiState.Owns(id, r)) { GuiState.hot = 0; e.Use(); }
                    break;
                case EventType.Repaint:
                    GUIRecorder.Control(horizontal ? "HorizontalSlider" : "VerticalSlider", r, "", value.ToString("0.###", CultureInfo.InvariantCulture));
                    break;
            }
            return value;
        }

        // ---- text ----

        public static string TextField(Rect position, string text) => TextField(position, text, -1, skin.textField);
        public static string TextField(Rect position, string text, int maxLength) => TextField(position, text, maxLength, skin.textField);
        public static string TextField(Rect position, string text, GUIStyle style) => TextField(position, text, -1, style);
        /// <summary>
        /// The style argument is dropped here, as it is for TextArea and PasswordField; Unity draws
        /// the field with it.
        /// </summary>
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => DoText(position, text, maxLength, false, '\0', "TextField");

        public static string TextArea(Rect position, string text) => TextArea(position, text, -1, skin.textArea);
        public static string TextArea(Rect position, string text, int maxLength) => TextArea(position, text, maxLength, skin.textArea);
        public static string TextArea(Rect position, string text, GUIStyle style) => TextArea(position, text, -1, style);
        public static string TextArea(Rect position, string text, int maxLength, GUIStyle style) => DoText(position, text, maxLength, true, '\0', "TextArea");

        public static string PasswordField(Rect position, string password, char maskChar) => PasswordField(position, password, maskChar, -1, skin.textField);
        public static string PasswordField(Rect position, string password, char maskChar, int maxLength) => PasswordField(position, password, maskChar, maxLength, skin.textField);
        public static string PasswordField(Rect position, string password, char maskChar, GUIStyle style) => PasswordField(position, password, maskChar, -1, style);
        public static string PasswordField(Rect position, string password, char maskChar, int maxLength, GUIStyle style) => DoText(position, password, maxLength, false, maskChar, "PasswordField");

        // Editing happens at the end of the text (there is no caret to move).
        static string DoText(Rect r, string text, int maxLength, bool multiline, char mask, string kind)
        {
            if (text == null) throw new ArgumentNullException(nameof(text), "GUI text fields need a non-null string");
            int id = GUIUtility.GetControlID(FocusType.Keyboard);
            var e = Ev;
            bool focused = GuiState.keyboard == id;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && GuiState.MouseIn(r)) { GuiState.keyboard = id; GuiState.TakePress(id, r); e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GuiState.Owns(id, r)) { GuiState.hot = 0; e.Use(); }
                    break;
                case EventType.KeyDown:
                    if (!focused || !enabled) break;
                    string was = text;
                    if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); e.Use(); }
                    else if (e.character == '\n') { if (multiline) { text += "\n"; e.Use(); } }
                    else if (e.character != '\0' && !char.IsControl(e.character)) { text += e.character; e.Use(); }
                    if (maxLength >= 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
                    if (text != was) changed = true;
                    break;
                case EventType.Repaint:
                    GUIRecorder.Control(kind, r, mask != '\0' ? new string(mask, text.Length) : text, focused ? "focused" : null);
                    break;
            }
            return text;
        }

        public static void SetNextControlName(string name) => GuiState.SetNextName(name);

        /// <summary>The name (SetNextControlName) of the control with keyboard focus, or "".</summary>
        public static string GetNameOfFocusedControl() => GuiState.NameOf(GuiState.keyboard);

        // ---- groups, clips, scroll views ----

        public static void BeginClip(Rect position) => GuiState.PushClip(position, Vector2.zero);
        public static void EndClip() => GuiState.PopClip();

        sealed class Scroll { public int id; public Rect position, view; public Vector2 pos; }
        static readonly Stack<Scroll> scrolls = new Stack<Scroll>();
        static readonly Dictionary<int, Vector2> scrolled = new Dictionary<int, Vector2>();
        const float BarWidth = 15f;

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
            => BeginScrollView(position, scrollPosition, viewRect, false, false);
        /// <summary>
        /// alwaysShowHorizontal and alwaysShowVertical are ignored here, and only a vertical bar
        /// takes input; Unity uses these flags to decide which scrollbars to show.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive), barId = GUIUtility.GetControlID(FocusType.Passive);
            var e = Ev;
            bool layout = e.type == EventType.Layout;   // layout rects are placeholders: nothing to clamp to
            // a wheel turn seen by EndScrollView in an earlier pass shows now
            if (!layout && scrolled.TryGetValue(id, out var moved)) { scrolled.Remove(id); scrollPosition = moved; changed = true; }
            float maxX = Math.Max(0f, viewRect.width - position.width), maxY = Math.Max(0f, viewRect.height - position.height);
            var bar = new Rect(position.xMax - BarWidth, position.y, BarWidth, position.height);
            float FromBar() => Mathf.Clamp01((GuiState.LocalMouse().y - position.y) / Math.Max(1f, position.height)) * maxY;
            if (maxY > 0f)
                switch (e.type)
                {
                    case EventType.MouseDown:
                        if (enabled && e.button == 0 && GuiState.MouseIn(bar)) { GuiState.TakePress(barId, bar); scrollPosition.y = FromBar(); changed = true; e.Use(); }
                        break;
                    case EventType.MouseDrag:
                        if (GuiState.hot == barId) { scrollPosition.y = FromBar(); changed = true; e.Use(); }
                        break;
                    case EventType.MouseUp:
                        if (GuiState.hot == barId) { GuiState.hot = 0; e.Use(); }
                        break;
                }
            if (!layout) scrollPosition = new Vector2(Mathf.Clamp(scrollPosition.x, 0f, maxX), Mathf.Clamp(scrollPosition.y, 0f, maxY));
            if (Repaint)
                GUIRecorder.Control("ScrollView", position, "", scrollPosition.y.ToString("0.#", CultureInfo.InvariantCulture) + " of " + maxY.ToString("0.#", CultureInfo.InvariantCulture));
            scrolls.Push(new Scroll { id = id, position = position, view = viewRect, pos = scrollPosition });
            GuiState.PushClip(position, -scrollPosition - viewRect.position);
            return scrollPosition;
        }

        public static void EndScrollView() => EndScrollView(true);

        /// <summary>Closes the view; a wheel turn over it that nothing inside took scrolls it (shown from
        /// the next BeginScrollView of this view on).</summary>
        public static void EndScrollView(bool handleScrollWheel)
        {
            GuiState.PopClip();
            if (scrolls.Count == 0) return;
            var s = scrolls.Pop();
            var e = Ev;
            if (!handleScrollWheel || e.type != EventType.ScrollWheel || !GuiState.MouseIn(s.position)) return;
            float maxY = Math.Max(0f, s.view.height - s.position.height);
            float y = Mathf.Clamp(s.pos.y + e.delta.y * 20f, 0f, maxY);
            if (y == s.pos.y) return;
            scrolled[s.id] = new Vector2(s.pos.x, y);
            e.Use();
        }

        // ---- windows ----

        internal sealed class Win
        {
            public int id, seen;
            public Rect rect, screen;
            public WindowFunction func;
            public GUIContent title;
            public GUIStyle style;
            public bool layout;
            public GUILayoutOption[] options;
            public Matrix4x4 matrix;
            public Color color, backgroundColor, contentColor;
            public bool enabled;
            public Vector2 move, dragFrom;
            public float fitHeight = -1f;
        }

        static readonly List<Win> windows = new List<Win>();   // back to front

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => Window(id, clientRect, func, GUIContent.Of(text), skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => Window(id, clientRect, func, GUIContent.Of(text), style);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content) => Window(id, clientRect, func, content, skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style)
            => RegisterWindow(id, clientRect, func, content, style, false, null);

        internal static Rect RegisterWindow(int id, Rect rect, WindowFunction func, GUIContent title, GUIStyle style, bool layout, GUILayoutOption[] options)
        {
            var w = windows.Find(x => x.id == id);
            if (w == null) { w = new Win { id = id }; windows.Add(w); }
            if (w.move != Vector2.zero) { rect.position += w.move; w.move = Vector2.zero; }
            if (layout)
            {
                if (options != null)
                    foreach (var o in options)
                        if (o.kind == GUILayoutOption.Kind.Width) rect.width = o.value;
                        else if (o.kind == GUILayoutOption.Kind.Height) rect.height = o.value;
                if (w.fitHeight > 0f && !Array.Exists(options ?? Array.Empty<GUILayoutOption>(), o => o.kind == GUILayoutOption.Kind.Height)) rect.height = w.fitHeight;
            }
            w.seen = GuiState.passNumber;
            w.rect = rect; w.func = func; w.title = title ?? GUIContent.none; w.style = style ?? skin.window;
            w.layout = layout; w.options = options;
            w.matrix = matrix; w.color = color; w.backgroundColor = backgroundColor; w.contentColor = contentColor; w.enabled = enabled;
            w.screen = GuiState.ToScreen(rect, false);
            return rect;
        }

        /// <summary>The front-most window (of this or the last pass) whose screen rect holds the point.</summary>
        internal static Win WindowUnder(Vector2 screen)
        {
            for (int i = windows.Count - 1; i >= 0; i--)
                if (windows[i].seen >= GuiState.passNumber - 1 && windows[i].screen.Contains(screen)) return windows[i];
            return null;
        }

        internal static void FocusWindowAt(Vector2 screen)
        {
            var w = WindowUnder(screen);
            if (w != null) { windows.Remove(w); windows.Add(w); }
        }

        public static void DragWindow() => DragWindow(new Rect(0f, 0f, 10000f, 10000f));

        public static void DragWindow(Rect position)
        {
            var w = GuiState.window;
            if (w == null) return;
            int id = GUIUtility.GetControlID(FocusType.Passive);
            var e = Ev;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (e.button == 0 && GuiState.MouseIn(position)) { GuiState.hot = id; w.dragFrom = GuiState.LocalMouse() + GuiState.Origin; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GuiState.hot == id)
                    {
                        Vector2 m = GuiState.LocalMouse() + GuiState.Origin;
                        w.move += m - w.dragFrom;
                        w.dragFrom = m;
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GuiState.hot == id) { GuiState.hot = 0; e.Use(); }
                    break;
            }
        }

        // Runs the window functions of the windows registered in this pass: front to back for input
        // events, back to front (drawing order) for Layout and Repaint. Windows not registered are closed.
        internal static void RunWindows(Event e)
        {
            windows.RemoveAll(w => w.seen != GuiState.passNumber);
            var list = new List<Win>(windows);
            if (e.type != EventType.Layout && e.type != EventType.Repaint) list.Reverse();
            foreach (var w in list)
            {
                GuiState.ClearClips();
                matrix = w.matrix; color = w.color; backgroundColor = w.backgroundColor; contentColor = w.contentColor; enabled = w.enabled;
                GuiState.window = w;
                if (Repaint) GUIRecorder.Control("Window", w.rect, Shown(w.title, w.style));
                GuiState.PushClip(w.rect, Vector2.zero);
                GUILayoutUtility.BeginWindow(w);
                try { w.func?.Invoke(w.id); }
                catch (Exception ex) { Debug.LogException(ex); }
                GUILayoutUtility.EndWindow(w);
                GuiState.ClearClips();
                GuiState.window = null;
            }
            // a press on a window's background is taken by the window
            if (e.type == EventType.MouseDown && WindowUnder(GuiState.rawMouse) != null) e.Use();
        }
    }
}
