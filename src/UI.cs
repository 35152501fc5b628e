using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>
    /// The IMGUI kit of the city view and World Edit. Everything is laid out on a canvas of W x H
    /// units that GUI.matrix scales by S to the pixels of the target: the screen (Begin(null)),
    /// or a rig's render texture (Begin(rig)), so one layout serves every resolution. The look is
    /// made in code: the styles, colours and the small textures (slots, discs, glyphs) are
    /// generated on first use.
    ///
    /// Input goes through In. Hover and Click see the pointer in the coordinates of the GUI code
    /// that asks (inside scroll views too); panels registered above the current Layer and Order
    /// in the last frame (AboveR/AboveL/AboveO) cover what lies under them. A click is taken once
    /// per frame, in the Repaint event of the main screen; rig passes only draw.
    /// </summary>
    public static class UI
    {
        // ---------- state ----------

        /// <summary>Canvas size in canvas units, and the canvas-to-pixel scale of the current pass.</summary>
        public static float W = 1920f, H = 1080f, S = 1f;
        public static bool Portrait { get; private set; }
        /// <summary>The rig being drawn, or null for the main screen.</summary>
        public static Rig Pass { get; private set; }
        /// <summary>Multiplies the alpha of everything drawn (fades).</summary>
        public static float Alpha = 1f;

        /// <summary>Front-to-back rank of what is drawn now: a higher layer, then a higher order, is in front.</summary>
        public static int Layer, Order;
        /// <summary>Panels registered in the last frame (canvas rects) with their layer and order.</summary>
        public static readonly List<Rect> AboveR = new List<Rect>();
        public static readonly List<int> AboveL = new List<int>(), AboveO = new List<int>();

        public static bool Repaint => Event.current != null && Event.current.type == EventType.Repaint;

        static bool open;
        static Matrix4x4 savedMatrix;
        static Color savedColor;
        static RenderTexture savedTarget;
        static float mainW = 1920f, mainH = 1080f, mainS = 1f;
        static bool mainPortrait;

        // ---------- passes ----------

        /// <summary>
        /// The canvas-to-pixel scale for a target of w x h pixels: a 1920 x 1080 canvas in landscape,
        /// 1080 x 1920 in portrait (height over 1.2 times the width), always fully visible, times the
        /// player's UiScale setting.
        /// </summary>
        public static float ScaleFor(int w, int h)
        {
            if (w <= 0 || h <= 0) return 1f;
            float auto = h > w * 1.2f ? Mathf.Min(w / 1080f, h / 1920f) : Mathf.Min(w / 1920f, h / 1080f);
            float user = Plugin.UiScale != null ? Mathf.Clamp(Plugin.UiScale.Value, 0.5f, 2f) : 1f;
            return Mathf.Max(0.25f, auto * user);
        }

        /// <summary>
        /// Opens a pass: the main screen (rig null; portrait and rotated while Rot.On) or a rig's
        /// render texture. Sets S, W, H, Portrait and GUI.matrix; End puts everything back.
        /// </summary>
        public static void Begin(Rig rig)
        {
            if (open) End(Pass);
            open = true;
            Pass = rig;
            savedMatrix = GUI.matrix;
            savedColor = GUI.color;
            Alpha = 1f;
            if (rig == null)
            {
                MainScreen();
                S = mainS; W = mainW; H = mainH; Portrait = mainPortrait;
                GUI.matrix = Rot.On ? Rot.GuiMatrix(S) : Matrix4x4.Scale(new Vector3(S, S, 1f));
                return;
            }
            S = ScaleFor(rig.W, rig.H);
            W = rig.W / S; H = rig.H / S;
            Portrait = rig.Portrait;
            savedTarget = RenderTexture.active;
            if (rig.RT != null)
            {
                RenderTexture.active = rig.RT;
                GL.PushMatrix();
                GL.LoadPixelMatrix(0f, rig.W, rig.H, 0f);
            }
            GUI.matrix = Matrix4x4.Scale(new Vector3(S, S, 1f));
        }

        /// <summary>Closes the pass Begin opened; a second End does nothing.</summary>
        public static void End(Rig rig)
        {
            if (!open) return;
            open = false;
            if (Pass != null && Pass.RT != null)
            {
                GL.PopMatrix();
                RenderTexture.active = savedTarget;
            }
            savedTarget = null;
            GUI.matrix = savedMatrix;
            GUI.color = savedColor;
            Pass = null;
            Alpha = 1f;
            S = mainS; W = mainW; H = mainH; Portrait = mainPortrait;
        }

        static void MainScreen()
        {
            int pw = Rot.On ? Rot.PW : Screen.width, ph = Rot.On ? Rot.PH : Screen.height;
            mainS = ScaleFor(pw, ph);
            mainW = pw / mainS; mainH = ph / mainS;
            mainPortrait = Rot.On || ph > pw * 1.2f;
        }

        // ---------- input ----------

        /// <summary>The pointer on the main screen's canvas (In.MousePos turned to y down, portrait and scale undone).</summary>
        public static Vector2 MouseFromInput()
        {
            if (!open || Pass != null) MainScreen();
            Vector2 m = In.MousePos;
            return Rot.On ? Rot.ToPortrait(m) / mainS : new Vector2(m.x, Screen.height - m.y) / mainS;
        }

        /// <summary>The pointer in the coordinates of the GUI code running now (matrix and scroll views undone).</summary>
        static Vector2 Pointer()
        {
            Vector2 screen;
            if (Pass != null) screen = Pass.CursorPos;
            else { Vector2 m = In.MousePos; screen = new Vector2(m.x, Screen.height - m.y); }
            return GUIUtility.ScreenToGUIPoint(screen);
        }

        /// <summary>
        /// The pointer is over a panel registered in front of what is drawn now: on a higher layer,
        /// or on the same layer at this order or later. Only the main screen has panels.
        /// </summary>
        public static bool Covered()
        {
            if (Pass != null) return false;
            Vector2 m = MouseFromInput();
            int n = Mathf.Min(AboveR.Count, Mathf.Min(AboveL.Count, AboveO.Count));
            for (int i = 0; i < n; i++)
                if ((AboveL[i] > Layer || (AboveL[i] == Layer && AboveO[i] >= Order)) && AboveR[i].Contains(m)) return true;
            return false;
        }

        public static bool Hover(Rect r) => r.Contains(Pointer()) && !Covered();

        /// <summary>
        /// A left press on r this frame. Seen once, in the main screen's Repaint; a fake click
        /// (VCursor) is seen on its GuiClickFrame.
        /// </summary>
        public static bool Click(Rect r)
        {
            if (Pass != null || !Repaint) return false;
            bool down = In.Fake ? In.GuiClickFrame == Time.frameCount : In.LeftDown;
            return down && Hover(r);
        }

        // ---------- colours ----------

        public static readonly Color Gold = new Color(0.961f, 0.816f, 0.478f);   // #f5d07a
        public static readonly Color Red = new Color(1f, 0.478f, 0.384f);        // #ff7a62
        public static readonly Color Green = new Color(0.620f, 0.890f, 0.467f);  // #9ee377
        public static readonly Color Cream = new Color(0.937f, 0.902f, 0.812f);  // #efe6cf
        static readonly Color Brown = new Color(0.62f, 0.50f, 0.30f);
        static readonly Color Ink = new Color(0.075f, 0.068f, 0.058f, 0.93f);

        // ---------- styles ----------

        static GUIStyle small, smallC, smallR, tiny, tinyC, tinyR, tinyWrap, txtC, num, head, headC, title, fieldStyle;

        public static GUIStyle Small => small ?? (small = Style(15, TextAnchor.MiddleLeft));
        public static GUIStyle SmallC => smallC ?? (smallC = Style(15, TextAnchor.MiddleCenter));
        public static GUIStyle SmallR => smallR ?? (smallR = Style(15, TextAnchor.MiddleRight));
        public static GUIStyle Tiny => tiny ?? (tiny = Style(13, TextAnchor.MiddleLeft));
        public static GUIStyle TinyC => tinyC ?? (tinyC = Style(13, TextAnchor.MiddleCenter));
        public static GUIStyle TinyWrap => tinyWrap ?? (tinyWrap = Style(13, TextAnchor.UpperLeft, wrap: true));
        public static GUIStyle TxtC => txtC ?? (txtC = Style(17, TextAnchor.MiddleCenter));
        public static GUIStyle Num => num ?? (num = Style(18, TextAnchor.MiddleLeft, bold: true));
        public static GUIStyle Head => head ?? (head = Style(21, TextAnchor.MiddleLeft, bold: true));
        public static GUIStyle HeadC => headC ?? (headC = Style(21, TextAnchor.MiddleCenter, bold: true));
        public static GUIStyle Title => title ?? (title = Style(25, TextAnchor.MiddleCenter, bold: true, color: Gold));
        static GUIStyle TinyR => tinyR ?? (tinyR = Style(13, TextAnchor.LowerRight, bold: true));

        /// <summary>The text-field style: a dark box with a gold edge when it has the keyboard.</summary>
        public static GUIStyle Field
        {
            get
            {
                if (fieldStyle != null && fieldStyle.normal.background != null) return fieldStyle;
                var f = Style(15, TextAnchor.MiddleLeft);
                f.wordWrap = false;
                f.normal.background = f.hover.background = FieldTex;
                f.hover.textColor = f.normal.textColor;
                f.focused.background = f.active.background = FieldOnTex;
                f.focused.textColor = f.active.textColor = Color.white;
                f.border = new RectOffset(6, 6, 6, 6);
                f.padding = new RectOffset(8, 8, 3, 3);
                return fieldStyle = f;
            }
        }

        static GUIStyle Style(int size, TextAnchor anchor, bool bold = false, bool wrap = false, Color? color = null)
        {
            var s = new GUIStyle { fontSize = size, alignment = anchor, richText = true, wordWrap = wrap,
                                   fontStyle = bold ? FontStyle.Bold : FontStyle.Normal };
            s.normal.textColor = color ?? Cream;
            return s;
        }

        // ---------- textures ----------

        static Texture2D white, dot, diamond, ring, round, badge, slot, slotHi, slotOn, copy, cross, arrow,
                         fillGreen, fillRed, fillGold, edge, panel, plate, line, fieldTex, fieldOnTex;

        public static Texture2D White => Get(ref white, "White", () => Make(4, 4, (x, y) => Color.white));
        public static Texture2D Dot => Get(ref dot, "Dot", () => Shape(32, (x, y) => Circle(x, y, 16, 16, 15f), Color.white));
        public static Texture2D Ring => Get(ref ring, "Ring", () => Shape(32, (x, y) => Mathf.Abs(Circle(x, y, 16, 16, 13.5f)) - 1.6f, Color.white));
        public static Texture2D Diamond => Get(ref diamond, "Diamond", () => Shape(32, (x, y) => (Mathf.Abs(x - 16) + Mathf.Abs(y - 16) - 15f) * 0.7071f, Color.white));
        /// <summary>A dark disc with a bronze rim: the ground of round buttons and portraits.</summary>
        public static Texture2D Round => Get(ref round, "Round", () => Framed(64, (x, y) => Circle(x, y, 32, 32, 31f), 2.5f, Ink, Brown));
        /// <summary>A red disc with a light rim: the ground of a warning mark.</summary>
        public static Texture2D Badge => Get(ref badge, "Badge", () => Framed(32, (x, y) => Circle(x, y, 16, 16, 15f), 1.8f, new Color(0.76f, 0.24f, 0.17f), Cream));
        /// <summary>Slot boxes for Nine: plain, under the pointer, and chosen.</summary>
        public static Texture2D Slot => Get(ref slot, "Slot", () => Box(32, 6f, 1.5f, new Color(0.09f, 0.085f, 0.075f, 0.82f), new Color(0.42f, 0.36f, 0.26f)));
        public static Texture2D SlotHi => Get(ref slotHi, "SlotHi", () => Box(32, 6f, 1.5f, new Color(0.16f, 0.14f, 0.11f, 0.9f), new Color(0.86f, 0.72f, 0.42f)));
        public static Texture2D SlotOn => Get(ref slotOn, "SlotOn", () => Box(32, 6f, 2.2f, new Color(0.32f, 0.25f, 0.12f, 0.92f), Gold));
        /// <summary>White glyphs, tinted by the caller: two sheets, a cross, an arrow to the right.</summary>
        public static Texture2D Copy => Get(ref copy, "Copy", () => Shape(32, (x, y) => Mathf.Min(
            Mathf.Abs(RoundRect(x, y, 12.5f, 12.5f, 7f, 8f, 2f)) - 1.2f,
            Mathf.Max(Mathf.Abs(RoundRect(x, y, 19.5f, 19.5f, 7f, 8f, 2f)) - 1.2f, -RoundRect(x, y, 12.5f, 12.5f, 9.5f, 10.5f, 3f))), Color.white));
        public static Texture2D Cross => Get(ref cross, "Cross", () => Shape(32, (x, y) => Mathf.Min(Segment(x, y, 8, 8, 24, 24), Segment(x, y, 8, 24, 24, 8)) - 2.2f, Color.white));
        public static Texture2D Arrow => Get(ref arrow, "Arrow", () => Shape(32, (x, y) => Mathf.Min(Segment(x, y, 5, 16, 24, 16),
            Mathf.Min(Segment(x, y, 16, 8, 25, 16), Segment(x, y, 16, 24, 25, 16))) - 2.2f, Color.white));
        /// <summary>Fills for Bar.</summary>
        public static Texture2D FillGreen => Get(ref fillGreen, "FillGreen", () => Gradient(new Color(0.36f, 0.62f, 0.26f), Green));
        public static Texture2D FillRed => Get(ref fillRed, "FillRed", () => Gradient(new Color(0.66f, 0.24f, 0.17f), Red));
        static Texture2D FillGold => Get(ref fillGold, "FillGold", () => Gradient(new Color(0.66f, 0.50f, 0.22f), Gold));
        static Texture2D Edge => Get(ref edge, "Edge", () => Shape(32, (x, y) => Mathf.Abs(RoundRect(x, y, 16, 16, 15.5f, 15.5f, 6f) + 1f) - 1f, Color.white));
        static Texture2D Panel => Get(ref panel, "Panel", () => Box(48, 10f, 2f, Ink, Brown));
        static Texture2D Plate => Get(ref plate, "Plate", () => Box(32, 8f, 1f, new Color(0.05f, 0.045f, 0.04f, 0.8f), new Color(0.36f, 0.30f, 0.22f, 0.85f)));
        static Texture2D Line => Get(ref line, "Line", () => Make(64, 1, (x, y) => new Color(1f, 1f, 1f, Mathf.Clamp01(1f - Mathf.Abs(x - 32f) / 32f) * 1.6f)));
        static Texture2D FieldTex => Get(ref fieldTex, "FieldTex", () => Box(24, 5f, 1f, new Color(0.03f, 0.03f, 0.025f, 0.9f), new Color(0.36f, 0.30f, 0.22f)));
        static Texture2D FieldOnTex => Get(ref fieldOnTex, "FieldOnTex", () => Box(24, 5f, 1.5f, new Color(0.05f, 0.045f, 0.035f, 0.95f), Gold));

        /// <summary>The texture in t, made (and named "UI.name") on first use and again if the engine destroyed it.</summary>
        static Texture2D Get(ref Texture2D t, string name, Func<Texture2D> make)
        {
            if (t == null) { t = make(); t.name = "UI." + name; }
            return t;
        }

        /// <summary>A texture from a colour per pixel centre (x, y from the bottom left).</summary>
        static Texture2D Make(int w, int h, Func<float, float, Color> f)
        {
            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    px[y * w + x] = f(x + 0.5f, y + 0.5f);
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            t.SetPixels(px);
            t.Apply();
            return t;
        }

        /// <summary>A square texture of one colour, covered where the signed distance d(x, y) is below 0 (smooth edge).</summary>
        static Texture2D Shape(int size, Func<float, float, float> d, Color c) =>
            Make(size, size, (x, y) => new Color(c.r, c.g, c.b, c.a * Cover(d(x, y))));

        /// <summary>A shape filled with one colour and edged (width wide, inside) with another.</summary>
        static Texture2D Framed(int size, Func<float, float, float> d, float width, Color fill, Color rim) =>
            Make(size, size, (x, y) =>
            {
                float v = d(x, y);                        // < 0 inside; the rim is the outer width units
                Color c = Color.Lerp(fill, rim, 1f - Cover(v + width));
                c.a *= Cover(v);
                return c;
            });

        /// <summary>A rounded box filling the square: the ground of Nine textures.</summary>
        static Texture2D Box(int size, float radius, float width, Color fill, Color rim) =>
            Framed(size, (x, y) => RoundRect(x, y, size / 2f, size / 2f, size / 2f - 0.5f, size / 2f - 0.5f, radius), width, fill, rim);

        static Texture2D Gradient(Color low, Color high) => Make(2, 8, (x, y) => Color.Lerp(low, high, y / 8f));

        static float Cover(float d) => Mathf.Clamp01(0.5f - d);
        static float Circle(float x, float y, float cx, float cy, float r) => new Vector2(x - cx, y - cy).magnitude - r;

        static float RoundRect(float x, float y, float cx, float cy, float hw, float hh, float r)
        {
            float qx = Mathf.Abs(x - cx) - (hw - r), qy = Mathf.Abs(y - cy) - (hh - r);
            return new Vector2(Mathf.Max(qx, 0f), Mathf.Max(qy, 0f)).magnitude + Mathf.Min(Mathf.Max(qx, qy), 0f) - r;
        }

        static float Segment(float x, float y, float ax, float ay, float bx, float by)
        {
            var p = new Vector2(x - ax, y - ay); var d = new Vector2(bx - ax, by - ay);
            float t = Mathf.Clamp01(Vector2.Dot(p, d) / d.sqrMagnitude);
            return (p - d * t).magnitude;
        }

        // ---------- drawing ----------

        /// <summary>
        /// Tints what follows by c on top of the caller's GUI.color and Alpha; returns the colour to
        /// put back.
        /// </summary>
        static Color Push(Color c)
        {
            Color was = GUI.color;
            GUI.color = new Color(was.r * c.r, was.g * c.g, was.b * c.b, was.a * c.a * Alpha);
            return was;
        }

        public static void Text(Rect r, string s, GUIStyle style)
        {
            if (!Repaint || string.IsNullOrEmpty(s)) return;
            Color was = Push(Color.white);
            GUI.Label(r, s, style);
            GUI.color = was;
        }

        static readonly Regex ColorTags = new Regex("</?color[^>]*>", RegexOptions.IgnoreCase);

        /// <summary>Text over a dark shadow one unit down and right (the shadow ignores colour tags).</summary>
        public static void TextShadow(Rect r, string s, GUIStyle style)
        {
            if (!Repaint || string.IsNullOrEmpty(s)) return;
            Color keep = style.normal.textColor;
            style.normal.textColor = Color.black;
            Color was = Push(new Color(1f, 1f, 1f, 0.75f));
            GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), ColorTags.Replace(s, ""), style);
            style.normal.textColor = keep;
            GUI.color = was;
            Push(Color.white);
            GUI.Label(r, s, style);
            GUI.color = was;
        }

        public static void Tex(Rect r, Texture t, Color c)
        {
            if (!Repaint || t == null) return;
            Color was = Push(c);
            GUI.DrawTexture(r, t);
            GUI.color = was;
        }

        /// <summary>A sprite fitted into r with its own proportions.</summary>
        public static void Icon(Rect r, Sprite sprite, float alpha = 1f)
        {
            if (!Repaint || sprite == null) return;
            Texture2D t = sprite.texture;
            if (t == null || t.width <= 0 || t.height <= 0) return;
            Rect tr = sprite.textureRect;
            if (tr.width <= 0f || tr.height <= 0f) return;
            float aspect = tr.width / tr.height;
            Rect fit = r;
            if (aspect > r.width / r.height) { fit.height = r.width / aspect; fit.y += (r.height - fit.height) / 2f; }
            else { fit.width = r.height * aspect; fit.x += (r.width - fit.width) / 2f; }
            Color was = Push(new Color(1f, 1f, 1f, alpha));
            GUI.DrawTextureWithTexCoords(fit, t, new Rect(tr.x / t.width, tr.y / t.height, tr.width / t.width, tr.height / t.height));
            GUI.color = was;
        }

        /// <summary>
        /// A nine-slice of t: corners of border units kept, edges and middle stretched; the border is
        /// the same number of texture pixels and canvas units.
        /// </summary>
        public static void Nine(Rect r, Texture t, int border = 9) => Nine(r, t, border, Color.white);

        static void Nine(Rect r, Texture t, int border, Color c)
        {
            if (!Repaint || t == null || r.width <= 0f || r.height <= 0f) return;
            float b = Mathf.Max(0, border);
            float bx = Mathf.Min(b, r.width / 2f), by = Mathf.Min(b, r.height / 2f);
            float ub = Mathf.Min(0.5f, bx / t.width), vb = Mathf.Min(0.5f, by / t.height);
            float[] xs = { r.x, r.x + bx, r.xMax - bx, r.xMax };
            float[] ys = { r.y, r.y + by, r.yMax - by, r.yMax };
            float[] us = { 0f, ub, 1f - ub, 1f };
            float[] vs = { 1f, 1f - vb, vb, 0f };     // texture v runs up, canvas y runs down
            Color was = Push(c);
            for (int j = 0; j < 3; j++)
                for (int i = 0; i < 3; i++)
                {
                    var dst = Rect.MinMaxRect(xs[i], ys[j], xs[i + 1], ys[j + 1]);
                    if (dst.width <= 0f || dst.height <= 0f) continue;
                    GUI.DrawTextureWithTexCoords(dst, t, Rect.MinMaxRect(us[i], vs[j + 1], us[i + 1], vs[j]));
                }
            GUI.color = was;
        }

        /// <summary>A panel: dark box with a bronze edge.</summary>
        public static void Frame(Rect r) => Nine(r, Panel, 14);

        /// <summary>A plate behind a line of text.</summary>
        public static void PlateBox(Rect r) => Nine(r, Plate, 10);

        /// <summary>A thin gold line fading at both ends, with a small diamond in the middle.</summary>
        public static void Divider(float x, float y, float w)
        {
            Tex(new Rect(x, y, w, 1f), Line, new Color(Gold.r, Gold.g, Gold.b, 0.55f));
            Tex(new Rect(x + w / 2f - 3.5f, y - 3f, 7f, 7f), Diamond, Gold);
        }

        /// <summary>A progress bar filled to t (0..1) with the fill texture (gold when null).</summary>
        public static void Bar(Rect r, float t, Texture2D fill = null)
        {
            if (!Repaint) return;
            if (float.IsNaN(t)) t = 0f;
            t = Mathf.Clamp01(t);
            Tex(r, White, new Color(0.03f, 0.03f, 0.025f, 0.8f));
            if (t > 0f) Tex(new Rect(r.x + 1f, r.y + 1f, (r.width - 2f) * t, Mathf.Max(0f, r.height - 2f)), fill ?? FillGold, Color.white);
        }

        // ---------- widgets ----------

        static GUIStyle capC, capL;
        /// <summary>Caption styles: every state (hover, pressed, on) keeps the caption colour.</summary>
        static GUIStyle CapC => capC ?? (capC = Caption(Style(15, TextAnchor.MiddleCenter)));
        static GUIStyle CapL => capL ?? (capL = Caption(Style(15, TextAnchor.MiddleLeft)));

        static GUIStyle Caption(GUIStyle s)
        {
            Color c = s.normal.textColor;
            foreach (var st in new[] { s.hover, s.active, s.focused, s.onNormal, s.onHover, s.onActive, s.onFocused }) st.textColor = c;
            return s;
        }

        /// <summary>
        /// Draws a widget's caption through a GUI control, so the GUI knows the widget as a button
        /// (or a toggle with its state), with a dimmed look when it is not interactable. The control
        /// runs in every event so the GUI's control ids stay in step, but it is enabled only in the
        /// repaint, where it takes no input: the click is taken through Click.
        /// </summary>
        static void Control(Rect r, string text, GUIStyle style, bool interactable, bool? on = null)
        {
            bool was = GUI.enabled;
            GUI.enabled = was && interactable && Repaint;
            Color c = Push(Color.white);
            if (on.HasValue) GUI.Toggle(r, on.Value, text ?? "", style);
            else GUI.Button(r, text ?? "", style);
            GUI.color = c;
            GUI.enabled = was;
        }

        /// <summary>A text button; danger edges it red, a button that is not interactable is dimmed and never clicked.</summary>
        public static bool Button(Rect r, string text, bool danger = false, bool interactable = true)
        {
            bool hover = interactable && Hover(r);
            if (Repaint)
            {
                Nine(r, hover ? SlotHi : Slot, 6);
                if (danger) Nine(r, Edge, 6, new Color(Red.r, Red.g, Red.b, hover ? 0.9f : 0.55f));
            }
            Control(r, text, CapC, interactable);
            return interactable && Click(r);
        }

        /// <summary>
        /// A round button with an item icon or a white glyph (tinted, cream by default); hot rings it
        /// in gold.
        /// </summary>
        public static bool RoundButton(Rect r, Sprite icon, bool hot, Texture glyph = null, Color tint = default)
        {
            bool hover = Hover(r);
            if (Repaint)
            {
                Tex(r, Round, Color.white);
                if (hot || hover) Tex(r, Ring, hot ? Gold : new Color(Cream.r, Cream.g, Cream.b, 0.6f));
                float m = r.width * 0.2f;
                var inner = new Rect(r.x + m, r.y + m, r.width - 2f * m, r.height - 2f * m);
                if (icon != null) Icon(inner, icon, hot || hover ? 1f : 0.85f);
                if (glyph != null) Tex(inner, glyph, tint.a > 0f ? tint : Cream);
            }
            Control(r, "", CapC, true);
            return Click(r);
        }

        public static bool CloseButton(Rect r)
        {
            bool hover = Hover(r);
            if (Repaint)
            {
                Nine(r, hover ? SlotHi : Slot, 6);
                float m = r.width * 0.22f;
                Tex(new Rect(r.x + m, r.y + m, r.width - 2f * m, r.height - 2f * m), Cross, hover ? Color.white : Cream);
            }
            Control(r, "", CapC, true);
            return Click(r);
        }

        /// <summary>A box with a label; returns the state after this frame's click.</summary>
        public static bool Checkbox(Rect r, bool on, string label)
        {
            bool hover = Hover(r);
            float s = Mathf.Min(20f, r.height);
            var box = new Rect(r.x, r.y + (r.height - s) / 2f, s, s);
            if (Repaint)
            {
                Nine(box, hover ? SlotHi : Slot, 6);
                if (on) Tex(new Rect(box.x + 4f, box.y + 4f, s - 8f, s - 8f), Diamond, Gold);
            }
            Control(new Rect(box.xMax + 8f, r.y, r.width - s - 8f, r.height), label, CapL, true, on);
            return Click(r) ? !on : on;
        }

        /// <summary>
        /// A goods slot: icon and an amount at the bottom right. state -1 marks it red (missing, or
        /// storage full), 1 green (enough), 0 plain; hi marks it chosen.
        /// </summary>
        public static void GoodSlot(Rect r, Sprite icon, string label, int state = 0, bool hi = false)
        {
            if (!Repaint) return;
            Nine(r, hi ? SlotOn : Slot, 9);
            if (state != 0) Nine(r, Edge, 9, state < 0 ? Red : Green);
            float m = Mathf.Max(3f, r.width * 0.14f);
            Icon(new Rect(r.x + m, r.y + m, r.width - 2f * m, r.height - 2f * m), icon);
            if (!string.IsNullOrEmpty(label))
            {
                string s = state < 0 ? "<color=#ff7a62>" + label + "</color>" : state > 0 ? "<color=#9ee377>" + label + "</color>" : label;
                TextShadow(new Rect(r.x + 2f, r.y, r.width - 5f, r.height - 1f), s, TinyR);
            }
        }

        /// <summary>
        /// Icons and amounts of a cost in one row from (x, y), each size units high; an amount the
        /// storage cannot pay shows red. Returns the x just after the last amount.
        /// </summary>
        public static float CostRow(float x, float y, Dictionary<string, int> cost, float size, GUIStyle style)
        {
            if (cost == null) return x;
            float end = x;
            foreach (var kv in cost)
            {
                Icon(new Rect(x, y, size, size), Icons.Item(kv.Key));
                x += size + 3f;
                string n = Fmt(kv.Value);
                float w = style.CalcSize(new GUIContent(n)).x;
                bool short_ = !DevTools.FreeBuild && Economy.Count(kv.Key) < kv.Value;
                Text(new Rect(x, y, w + 4f, size), short_ ? "<color=#ff7a62>" + n + "</color>" : n, style);
                x += w;
                end = x;
                x += 12f;
            }
            return end;
        }

        /// <summary>A count for display: 1,234 up to 9,999, then 12.5k, 250k, 1.25M.</summary>
        public static string Fmt(int n)
        {
            var inv = CultureInfo.InvariantCulture;
            long a = Math.Abs((long)n);
            if (a < 10000) return n.ToString("#,0", inv);
            if (a < 1000000) return (n / 1000f).ToString(a < 100000 ? "0.#" : "0", inv) + "k";
            return (n / 1000000f).ToString(a < 10000000 ? "0.##" : "0.#", inv) + "M";
        }
    }
}
