// Stand-in for the Unity engine (not the engine): IMGUI styles, content and the skin. Text size is
// an estimate from per-character widths at the font size (rich-text <size=N> tags honoured, other
// tags not counted); there is no font rendering.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum FocusType { Keyboard = 1, Passive = 2 }

    public class GUIContent
    {
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";

        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(string text, Texture image) : this(text) { this.image = image; }
        public GUIContent(string text, string tooltip) : this(text) { this.tooltip = tooltip ?? ""; }
        public GUIContent(string text, Texture image, string tooltip) : this(text, image) { this.tooltip = tooltip ?? ""; }
        public GUIContent(GUIContent src) { text = src.text; image = src.image; tooltip = src.tooltip; }

        /// <summary>
        /// Each read of none builds a new, empty content here, whereas Unity hands back one shared
        /// static instance.
        /// </summary>
        public static GUIContent none => new GUIContent("");

        internal static GUIContent Of(string text) => new GUIContent(text);
        internal static GUIContent Of(Texture image) => new GUIContent(image);

        /// <summary>What a record shows for this content: the text, else the image's name.</summary>
        internal string Shown => !string.IsNullOrEmpty(text) ? text : image != null ? image.name : "";
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.white;

        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }

        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }

        public int horizontal => left + right;
        public int vertical => top + bottom;

        public Rect Remove(Rect rect) => new Rect(rect.x + left, rect.y + top, rect.width - horizontal, rect.height - vertical);

        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
        public override string ToString() => $"RectOffset (l:{left} r:{right} t:{top} b:{bottom})";
    }

    public sealed class GUIStyle
    {
        internal const int DefaultFontSize = 13;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = other.border.Copy(); margin = other.margin.Copy(); padding = other.padding.Copy(); overflow = other.overflow.Copy();
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText;
            clipping = other.clipping; contentOffset = other.contentOffset; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
        }

        /// <summary>
        /// Each read of none builds a new style here, whereas Unity creates one on first use and
        /// returns that same object afterwards.
        /// </summary>
        public static GUIStyle none => new GUIStyle { name = "none" };

        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        /// <summary>0 = the default size (13).</summary>
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        public float lineHeight => LineHeight(Size);

        int Size => fontSize > 0 ? fontSize : DefaultFontSize;
        bool Bold => fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic;

        /// <summary>Size of the content on one line per line break, plus padding (fixed sizes win).</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            Vector2 t = Measure(content?.text ?? "", Size, richText, Bold);
            Vector2 img = ImageSize(content);
            float w = t.x + img.x + padding.horizontal, h = Math.Max(t.y, img.y) + padding.vertical;
            return new Vector2(fixedWidth > 0f ? fixedWidth : w, fixedHeight > 0f ? fixedHeight : h);
        }

        /// <summary>Height of the content at the given width, wrapping words when wordWrap is set.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            Vector2 img = ImageSize(content);
            float inner = width - padding.horizontal - img.x;
            float th = wordWrap ? Wrap(content?.text ?? "", Size, richText, Bold, inner) : Measure(content?.text ?? "", Size, richText, Bold).y;
            return Math.Max(th, img.y) + padding.vertical;
        }

        public void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth)
        {
            maxWidth = CalcSize(content).x;
            minWidth = wordWrap ? Math.Min(maxWidth, LongestWord(content?.text ?? "") + padding.horizontal) : maxWidth;
        }

        static Vector2 ImageSize(GUIContent c) => c?.image != null ? new Vector2(c.image.width, c.image.height) : Vector2.zero;

        float LongestWord(string text)
        {
            float best = 0f;
            foreach (var word in Plain(text).Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                best = Math.Max(best, Measure(word, Size, false, Bold).x);
            return best;
        }

        // ---- text estimate ----

        internal static float LineHeight(float size) => (float)Math.Ceiling(size * 1.2f);

        internal static float CharWidth(char c, float size, bool bold)
        {
            float f;
            if ("iljtfr.,:;!|'`()[]{} ".IndexOf(c) >= 0) f = 0.3f;
            else if ("mwMW@%".IndexOf(c) >= 0) f = 0.85f;
            else if (char.IsUpper(c)) f = 0.65f;
            else if (char.IsDigit(c)) f = 0.55f;
            else f = 0.5f;
            return f * size * (bold ? 1.08f : 1f);
        }

        // Walks the text as runs of characters with the font size in force (rich text: <size=N>).
        static IEnumerable<(char c, float size, bool bold)> Chars(string text, float size, bool rich, bool bold)
        {
            var sizes = new Stack<float>();
            int boldDepth = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (rich && c == '<')
                {
                    int end = text.IndexOf('>', i);
                    if (end > i)
                    {
                        string tag = text.Substring(i + 1, end - i - 1).Trim();
                        if (IsTag(tag))
                        {
                            if (tag.StartsWith("size=", StringComparison.OrdinalIgnoreCase) && float.TryParse(tag.Substring(5), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float s)) { sizes.Push(size); size = s; }
                            else if (tag.Equals("/size", StringComparison.OrdinalIgnoreCase) && sizes.Count > 0) size = sizes.Pop();
                            else if (tag.Equals("b", StringComparison.OrdinalIgnoreCase)) boldDepth++;
                            else if (tag.Equals("/b", StringComparison.OrdinalIgnoreCase) && boldDepth > 0) boldDepth--;
                            i = end;
                            continue;
                        }
                    }
                }
                yield return (c, size, bold || boldDepth > 0);
            }
        }

        static bool IsTag(string tag)
        {
            string t = tag.TrimStart('/').ToLowerInvariant();
            return t == "b" || t == "i" || t == "size" || t == "color" || t == "material" || t == "quad"
                || t.StartsWith("size=") || t.StartsWith("color=") || t.StartsWith("material=") || t.StartsWith("quad ");
        }

        /// <summary>Text with rich-text tags removed.</summary>
        internal static string Plain(string text)
        {
            var sb = new StringBuilder();
            foreach (var (c, _, _) in Chars(text ?? "", 1f, true, false)) sb.Append(c);
            return sb.ToString();
        }

        /// <summary>Width and height of the text laid out on one line per line break.</summary>
        internal static Vector2 Measure(string text, float size, bool rich, bool bold = false)
        {
            float w = 0f, lineW = 0f, h = 0f, lineH = 0f;
            foreach (var (c, s, b) in Chars(text ?? "", size, rich, bold))
            {
                if (c == '\n') { w = Math.Max(w, lineW); h += lineH > 0f ? lineH : LineHeight(size); lineW = lineH = 0f; continue; }
                lineW += CharWidth(c, s, b);
                lineH = Math.Max(lineH, LineHeight(s));
            }
            w = Math.Max(w, lineW);
            h += lineH > 0f ? lineH : LineHeight(size);
            return new Vector2((float)Math.Ceiling(w), h);
        }

        // Height of the text wrapped at width (greedy, breaking at spaces; long words overflow).
        static float Wrap(string text, float size, bool rich, bool bold, float width)
        {
            float h = 0f, lineW = 0f, lineH = 0f, wordW = 0f, wordH = 0f;
            void EndLine() { h += lineH > 0f ? lineH : LineHeight(size); lineW = lineH = 0f; }
            void PlaceWord()
            {
                if (lineW > 0f && lineW + wordW > width) EndLine();
                lineW += wordW; lineH = Math.Max(lineH, wordH);
                wordW = wordH = 0f;
            }
            foreach (var (c, s, b) in Chars(text ?? "", size, rich, bold))
            {
                if (c == '\n') { PlaceWord(); EndLine(); continue; }
                wordW += CharWidth(c, s, b);
                wordH = Math.Max(wordH, LineHeight(s));
                if (c == ' ') PlaceWord();
            }
            PlaceWord();
            if (lineW > 0f || h == 0f) EndLine();
            return h;
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; }
        public GUIStyle button { get; set; }
        public GUIStyle label { get; set; }
        public GUIStyle textField { get; set; }
        public GUIStyle textArea { get; set; }
        public GUIStyle toggle { get; set; }
        public GUIStyle window { get; set; }
        public GUIStyle horizontalSlider { get; set; }
        public GUIStyle horizontalSliderThumb { get; set; }
        public GUIStyle verticalSlider { get; set; }
        public GUIStyle verticalSliderThumb { get; set; }
        public GUIStyle horizontalScrollbar { get; set; }
        public GUIStyle verticalScrollbar { get; set; }
        public GUIStyle scrollView { get; set; }
        public GUIStyle[] customStyles { get; set; } = Array.Empty<GUIStyle>();

        IEnumerable<GUIStyle> All()
        {
            yield return box; yield return button; yield return label; yield return textField; yield return textArea; yield return toggle;
            yield return window; yield return horizontalSlider; yield return horizontalSliderThumb; yield return verticalSlider;
            yield return verticalSliderThumb; yield return horizontalScrollbar; yield return verticalScrollbar; yield return scrollView;
            foreach (var s in customStyles) yield return s;
        }

        /// <summary>The built-in skin, made in code: sizes and spacing in the spirit of the engine's dark skin.</summary>
        internal static GUISkin MakeDefault()
        {
            var grey = new Color(0.8f, 0.8f, 0.8f);
            GUIStyle S(string name, RectOffset padding, RectOffset margin, TextAnchor align = TextAnchor.MiddleLeft, bool wrap = false, bool stretch = true)
                => new GUIStyle { name = name, padding = padding, margin = margin, alignment = align, wordWrap = wrap, stretchWidth = stretch, normal = new GUIStyleState { textColor = grey } };
            var skin = new GUISkin
            {
                name = "DefaultSkin",
                box = S("box", new RectOffset(4, 4, 4, 4), new RectOffset(4, 4, 4, 4), TextAnchor.UpperCenter),
                button = S("button", new RectOffset(6, 6, 3, 3), new RectOffset(4, 4, 3, 3), TextAnchor.MiddleCenter),
                label = S("label", new RectOffset(2, 2, 1, 2), new RectOffset(4, 4, 2, 2), TextAnchor.UpperLeft, wrap: true),
                textField = S("textfield", new RectOffset(3, 3, 3, 3), new RectOffset(4, 4, 2, 2)),
                textArea = S("textarea", new RectOffset(3, 3, 3, 3), new RectOffset(4, 4, 2, 2), TextAnchor.UpperLeft, wrap: true),
                toggle = S("toggle", new RectOffset(15, 0, 3, 0), new RectOffset(4, 4, 2, 2)),
                window = S("window", new RectOffset(8, 8, 20, 8), new RectOffset(0, 0, 0, 0), TextAnchor.UpperCenter),
                horizontalSlider = S("horizontalslider", new RectOffset(3, 3, 0, 0), new RectOffset(4, 4, 4, 4)),
                horizontalSliderThumb = S("horizontalsliderthumb", new RectOffset(7, 7, 0, 0), new RectOffset(0, 0, 0, 0), stretch: false),
                verticalSlider = S("verticalslider", new RectOffset(0, 0, 3, 3), new RectOffset(4, 4, 4, 4), stretch: false),
                verticalSliderThumb = S("verticalsliderthumb", new RectOffset(0, 0, 7, 7), new RectOffset(0, 0, 0, 0), stretch: false),
                horizontalScrollbar = S("horizontalscrollbar", new RectOffset(0, 0, 0, 0), new RectOffset(4, 4, 1, 4)),
                verticalScrollbar = S("verticalscrollbar", new RectOffset(0, 0, 0, 0), new RectOffset(1, 4, 4, 4), stretch: false),
                scrollView = S("scrollview", new RectOffset(0, 0, 0, 0), new RectOffset(0, 0, 0, 0)),
            };
            skin.horizontalSlider.fixedHeight = 12f;
            skin.horizontalSliderThumb.fixedWidth = 12f; skin.horizontalSliderThumb.fixedHeight = 12f;
            skin.verticalSlider.fixedWidth = 12f;
            skin.verticalSliderThumb.fixedWidth = 12f; skin.verticalSliderThumb.fixedHeight = 12f;
            skin.horizontalScrollbar.fixedHeight = 15f;
            skin.verticalScrollbar.fixedWidth = 15f;
            return skin;
        }
    }

    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, Height, MinWidth, MaxWidth, MinHeight, MaxHeight, ExpandWidth, ExpandHeight }
        internal readonly Kind kind;
        internal readonly float value;
        internal GUILayoutOption(Kind kind, float value) { this.kind = kind; this.value = value; }
    }
}
