// Stand-in for the Unity engine (not the engine): automatic IMGUI layout. The Layout pass collects
// what each group holds (sizes from the styles' estimates and the options); at the end of a root (the
// screen, an area, a window) the rects are computed: widths top-down (stretching items share the spare
// width), heights bottom-up (wrapped text at its width), then positions. The other passes of the frame
// hand out those rects in the same order. Simpler than the engine's, but of the same kind.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUILayout
    {
        static GUISkin Skin => GUI.skin;

        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);

        // ---- controls ----

        public static void Label(string text, params GUILayoutOption[] options) => Label(GUIContent.Of(text), Skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(GUIContent.Of(text), style, options);
        public static void Label(Texture image, params GUILayoutOption[] options) => Label(GUIContent.Of(image), Skin.label, options);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => Label(content, Skin.label, options);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
            => GUI.Label(GUILayoutUtility.GetRect(content, style, options), content, style);

        public static void Box(string text, params GUILayoutOption[] options) => Box(GUIContent.Of(text), Skin.box, options);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => Box(GUIContent.Of(text), style, options);
        public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
            => GUI.Box(GUILayoutUtility.GetRect(content, style, options), content, style);

        public static bool Button(string text, params GUILayoutOption[] options) => Button(GUIContent.Of(text), Skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(GUIContent.Of(text), style, options);
        public static bool Button(Texture image, params GUILayoutOption[] options) => Button(GUIContent.Of(image), Skin.button, options);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => Button(content, Skin.button, options);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
            => GUI.Button(GUILayoutUtility.GetRect(content, style, options), content, style);

        public static bool RepeatButton(string text, params GUILayoutOption[] options)
        {
            var c = GUIContent.Of(text);
            return GUI.RepeatButton(GUILayoutUtility.GetRect(c, Skin.button, options), c, Skin.button);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Toggle(value, GUIContent.Of(text), Skin.toggle, options);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => Toggle(value, GUIContent.Of(text), style, options);
        public static bool Toggle(bool value, GUIContent content, params GUILayoutOption[] options) => Toggle(value, content, Skin.toggle, options);
        public static bool Toggle(bool value, GUIContent content, GUIStyle style, params GUILayoutOption[] options)
            => GUI.Toggle(GUILayoutUtility.GetRect(content, style, options), value, content, style);

        public static string TextField(string text, params GUILayoutOption[] options) => TextField(text, -1, Skin.textField, options);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => TextField(text, maxLength, Skin.textField, options);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => TextField(text, -1, style, options);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
            => GUI.TextField(GUILayoutUtility.GetRect(GUIContent.Of(text), style, options), text, maxLength, style);

        public static string TextArea(string text, params GUILayoutOption[] options) => TextArea(text, -1, Skin.textArea, options);
        public static string TextArea(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
            => GUI.TextArea(GUILayoutUtility.GetRect(GUIContent.Of(text), style, options), text, maxLength, style);

        public static string PasswordField(string password, char maskChar, params GUILayoutOption[] options)
            => GUI.PasswordField(GUILayoutUtility.GetRect(GUIContent.Of(new string(maskChar, password?.Length ?? 0)), Skin.textField, options), password, maskChar);

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
            => HorizontalSlider(value, leftValue, rightValue, Skin.horizontalSlider, Skin.horizontalSliderThumb, options);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options)
            => GUI.HorizontalSlider(GUILayoutUtility.GetRect(GUIContent.none, slider, options), value, leftValue, rightValue, slider, thumb);

        public static float VerticalSlider(float value, float topValue, float bottomValue, params GUILayoutOption[] options)
            => GUI.VerticalSlider(GUILayoutUtility.GetRect(GUIContent.none, Skin.verticalSlider, options), value, topValue, bottomValue);

        // ---- spacing and groups ----

        public static void Space(float pixels) => GUILayoutUtility.Space(pixels);

        public static void BeginHorizontal(params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(true, GUIStyle.none, options);
        public static void EndHorizontal() => GUILayoutUtility.EndGroup();

        // ---- windows ----

        /// <summary>A window laid out automatically: its height follows the contents (from the frame after the
        /// first layout on), its width is the Width option or the rect's.</summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
            => GUI.RegisterWindow(id, screenRect, func, GUIContent.Of(text), GUI.skin.window, true, options);
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options)
            => GUI.RegisterWindow(id, screenRect, func, GUIContent.Of(text), style, true, options);
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, GUIContent content, params GUILayoutOption[] options)
            => GUI.RegisterWindow(id, screenRect, func, content, GUI.skin.window, true, options);
    }

    public static class GUILayoutUtility
    {
        internal sealed class Item
        {
            public float minW, natW, minH, natH, maxW = float.MaxValue, maxH = float.MaxValue;
            public bool stretchW, stretchH, fixW, fixH;
            public RectOffset margin = new RectOffset();
            public GUIStyle style;
            public GUIContent content;
            public Rect rect;
            // groups
            public List<Item> kids;
            public bool horizontal, scroll, fit, isRoot;
            public RectOffset padding = new RectOffset();
            public Rect area;
            public Vector2 contentSize;
            public int cursor;
            public bool IsGroup => kids != null;
        }

        static readonly Rect Dummy = new Rect(0f, 0f, 1f, 1f);
        static Dictionary<string, Item> built = new Dictionary<string, Item>(), building = new Dictionary<string, Item>();
        static readonly Dictionary<string, int> areaCount = new Dictionary<string, int>();
        static readonly List<Item> stack = new List<Item>();
        static bool layoutPass;
        static Item main;
        static Rect last = Dummy;

        static string Context => GuiState.window != null ? "w" + GuiState.window.id : "main";

        internal static void BeginPass(bool layout)
        {
            layoutPass = layout;
            stack.Clear();
            areaCount.Clear();
            main = null;
            if (layout) building = new Dictionary<string, Item>();
        }

        internal static void EndMain()
        {
            if (main != null) CloseRoot(main);
            main = null;
            stack.Clear();
        }

        internal static void EndPass()
        {
            stack.Clear();
            if (layoutPass) built = building;
        }

        // ---- roots ----

        static Item OpenRoot(string key, Rect area, RectOffset padding, bool fit)
        {
            Item root;
            if (layoutPass) building[key] = root = new Item { kids = new List<Item>(), padding = padding?.Copy() ?? new RectOffset() };
            else if (!built.TryGetValue(key, out root)) root = new Item { kids = new List<Item>(), rect = area };
            root.area = area;
            root.fit = fit;
            root.isRoot = true;
            root.cursor = 0;
            stack.Add(root);
            return root;
        }

        static void CloseRoot(Item root)
        {
            int i = stack.LastIndexOf(root);
            if (i >= 0) stack.RemoveRange(i, stack.Count - i);
            if (layoutPass) Compute(root);
        }

        static Item Current
        {
            get
            {
                // the screen's root: opened by the first layout call outside an area, and resumed after one
                if (stack.Count == 0)
                {
                    if (main == null) main = OpenRoot(Context, new Rect(0f, 0f, Screen.width, Screen.height), null, false);
                    else stack.Add(main);
                }
                return stack[stack.Count - 1];
            }
        }

        internal static void BeginWindow(GUI.Win w)
        {
            stack.Clear();
            OpenRoot("w" + w.id, new Rect(0f, 0f, w.rect.width, w.rect.height), w.style.padding, w.layout);
        }

        internal static void EndWindow(GUI.Win w)
        {
            if (stack.Count > 0) CloseRoot(stack[0]);
            stack.Clear();
            if (layoutPass && w.layout && building.TryGetValue("w" + w.id, out var root)) w.fitHeight = root.natH;
        }

        // ---- items ----

        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            style ??= GUIStyle.none;
            if (layoutPass)
            {
                var it = new Item { style = style, content = content ?? GUIContent.none, margin = style.margin };
                Vector2 size = style.CalcSize(it.content);
                style.CalcMinMaxWidth(it.content, out float min, out _);
                it.natW = size.x; it.minW = min; it.natH = it.minH = size.y;
                it.fixW = style.fixedWidth > 0f; it.fixH = style.fixedHeight > 0f;
                it.stretchW = style.stretchWidth && !it.fixW; it.stretchH = style.stretchHeight && !it.fixH;
                Apply(it, options);
                Current.kids.Add(it);
                return Dummy;
            }
            // When this pass reaches an item that the Layout pass did not record in the same
            // place, the rect is placed under the last one instead of failing, unlike Unity, which
            // raises an error when a control's position is asked for beyond what the Layout pass
            // collected.
            return last = Next(false)?.rect ?? Fallback();
        }

        internal static void Space(float pixels)
        {
            if (!layoutPass) { Next(false); return; }
            bool h = Current.horizontal;
            Current.kids.Add(new Item { natW = h ? pixels : 0f, minW = h ? pixels : 0f, natH = h ? 0f : pixels, minH = h ? 0f : pixels, fixW = h, fixH = !h });
        }

        internal static void BeginGroup(bool horizontal, GUIStyle style, GUILayoutOption[] options)
        {
            style ??= GUIStyle.none;
            Item g;
            if (layoutPass)
            {
                g = new Item { kids = new List<Item>(), horizontal = horizontal, padding = style.padding, margin = style.margin, style = style, stretchW = true };
                Apply(g, options);
                Current.kids.Add(g);
            }
            else
            {
                g = Next(true) ?? new Item { kids = new List<Item>(), horizontal = horizontal, rect = Fallback() };
                g.cursor = 0;
                if (Event.current != null && Event.current.type == EventType.Repaint && style.name != "none" && style.name != "") GUIRecorder.Control("Box", g.rect, "");
            }
            stack.Add(g);
        }

        internal static void EndGroup()
        {
            // An end call with no open group, where only a root is left on the stack, is silently
            // ignored here, unlike Unity, which reports an error for unbalanced layout groups.
            if (stack.Count > 0 && !stack[stack.Count - 1].isRoot) stack.RemoveAt(stack.Count - 1);
        }

        // A layout scroll view: its rect in the parent and the size of its contents.
        internal static (Rect view, Rect content) BeginScroll(GUILayoutOption[] options)
        {
            Item g;
            if (layoutPass)
            {
                g = new Item { kids = new List<Item>(), scroll = true, stretchW = true, stretchH = true };
                Apply(g, options);
                Current.kids.Add(g);
            }
            else
            {
                g = Next(true) ?? new Item { kids = new List<Item>(), scroll = true, rect = Fallback() };
                g.cursor = 0;
            }
            stack.Add(g);
            return (layoutPass ? Dummy : g.rect, new Rect(0f, 0f, g.contentSize.x, g.contentSize.y));
        }

        static void Apply(Item it, GUILayoutOption[] options)
        {
            if (options == null) return;
            foreach (var o in options)
                switch (o.kind)
                {
                    case GUILayoutOption.Kind.Width: it.natW = it.minW = it.maxW = o.value; it.fixW = true; it.stretchW = false; break;
                    case GUILayoutOption.Kind.Height: it.natH = it.minH = it.maxH = o.value; it.fixH = true; it.stretchH = false; break;
                    case GUILayoutOption.Kind.MinWidth: it.minW = o.value; it.natW = Math.Max(it.natW, o.value); break;
                    case GUILayoutOption.Kind.MaxWidth: it.maxW = o.value; it.natW = Math.Min(it.natW, o.value); it.minW = Math.Min(it.minW, o.value); break;
                    case GUILayoutOption.Kind.MinHeight: it.minH = o.value; it.natH = Math.Max(it.natH, o.value); break;
                    case GUILayoutOption.Kind.MaxHeight: it.maxH = o.value; it.natH = Math.Min(it.natH, o.value); break;
                    case GUILayoutOption.Kind.ExpandWidth: it.stretchW = o.value != 0f; break;
                    case GUILayoutOption.Kind.ExpandHeight: it.stretchH = o.value != 0f; break;
                }
        }

        // The next item of the current group in a non-layout pass; null when the passes disagree.
        static Item Next(bool group)
        {
            var g = Current;
            if (g.cursor < g.kids.Count && g.kids[g.cursor].IsGroup == group) return g.kids[g.cursor++];
            g.cursor++;
            return null;
        }

        // Where an item the Layout pass did not see goes: under the last one.
        static Rect Fallback() => new Rect(last.x, last.yMax + 2f, Math.Max(last.width, 100f), 20f);

        // ---- computing a root ----

        static void Compute(Item root)
        {
            MeasureWidth(root);
            SetWidth(root, root.area.width);
            MeasureHeight(root);
            Place(root, root.area.x, root.area.y, root.fit ? root.natH : root.area.height);
        }

        static void MeasureWidth(Item g)
        {
            float nat = 0f, min = 0f;
            int prev = -1;
            foreach (var k in g.kids)
            {
                if (k.IsGroup) MeasureWidth(k);
                if (g.horizontal && !g.scroll)
                {
                    float gap = prev < 0 ? k.margin.left : Math.Max(prev, k.margin.left);
                    nat += gap + k.natW; min += gap + k.minW;
                    prev = k.margin.right;
                }
                else
                {
                    nat = Math.Max(nat, k.margin.horizontal + k.natW);
                    min = Math.Max(min, k.margin.horizontal + k.minW);
                }
            }
            if (g.horizontal && prev > 0) { nat += prev; min += prev; }
            if (g.fixW) return;
            g.natW = Math.Min(g.maxW, Math.Max(nat + g.padding.horizontal, g.natW));
            g.minW = Math.Min(g.natW, min + g.padding.horizontal);
        }

        static void SetWidth(Item g, float width)
        {
            g.rect.width = width;
            float inner = width - g.padding.horizontal;
            if (g.horizontal && !g.scroll)
            {
                var w = new float[g.kids.Count];
                float used = 0f;
                int prev = -1;
                for (int i = 0; i < g.kids.Count; i++)
                {
                    var k = g.kids[i];
                    used += (prev < 0 ? k.margin.left : Math.Max(prev, k.margin.left)) + k.natW;
                    prev = k.margin.right;
                    w[i] = k.natW;
                }
                if (prev > 0) used += prev;
                float extra = inner - used;
                if (extra > 0f)
                {
                    // the spare width is shared by the stretching items (repeatedly, as some reach their maximum)
                    for (int round = 0; round < 4 && extra > 0.01f; round++)
                    {
                        int n = 0;
                        for (int i = 0; i < w.Length; i++) if (g.kids[i].stretchW && !g.kids[i].fixW && w[i] < g.kids[i].maxW) n++;
                        if (n == 0) break;
                        float share = extra / n;
                        for (int i = 0; i < w.Length; i++)
                        {
                            var k = g.kids[i];
                            if (!k.stretchW || k.fixW || w[i] >= k.maxW) continue;
                            float add = Math.Min(share, k.maxW - w[i]);
                            w[i] += add; extra -= add;
                        }
                    }
                }
                else if (extra < 0f)
                {
                    float room = 0f;
                    for (int i = 0; i < w.Length; i++) if (!g.kids[i].fixW) room += w[i] - g.kids[i].minW;
                    float f = room > 0f ? Math.Min(1f, -extra / room) : 0f;
                    for (int i = 0; i < w.Length; i++) if (!g.kids[i].fixW) w[i] -= (w[i] - g.kids[i].minW) * f;
                }
                for (int i = 0; i < w.Length; i++) Size(g.kids[i], w[i]);
            }
            else
            {
                foreach (var k in g.kids)
                {
                    float avail = inner - k.margin.horizontal;
                    float kw = k.fixW ? k.natW : k.stretchW ? Math.Min(avail, k.maxW) : Math.Min(k.natW, avail);
                    Size(k, Math.Max(kw, k.fixW ? kw : Math.Min(k.minW, avail)));
                }
            }
        }

        static void Size(Item k, float width)
        {
            if (k.IsGroup) SetWidth(k, width);
            else k.rect.width = width;
        }

        static void MeasureHeight(Item g)
        {
            float sum = 0f, max = 0f;
            int prev = -1;
            foreach (var k in g.kids)
            {
                if (k.IsGroup) MeasureHeight(k);
                else if (!k.fixH && k.style != null && k.style.wordWrap && k.content != null)
                    k.natH = Math.Min(k.maxH, Math.Max(k.minH, k.style.CalcHeight(k.content, k.rect.width)));
                if (g.horizontal && !g.scroll) max = Math.Max(max, k.margin.vertical + k.natH);
                else
                {
                    sum += (prev < 0 ? k.margin.top : Math.Max(prev, k.margin.top)) + k.natH;
                    prev = k.margin.bottom;
                }
            }
            if (prev > 0) sum += prev;
            float content = (g.horizontal && !g.scroll ? max : sum) + g.padding.vertical;
            if (g.scroll)
            {
                g.contentSize = new Vector2(g.rect.width, content);
                if (!g.fixH) g.minH = Math.Min(content, 32f);
            }
            if (!g.fixH) g.natH = Math.Min(g.maxH, Math.Max(g.minH, content));
        }

        static void Place(Item g, float x, float y, float height)
        {
            g.rect = new Rect(x, y, g.rect.width, height);
            // a scroll view's contents are placed in its own coordinates, from (0, 0)
            float ox = g.scroll ? 0f : x, oy = g.scroll ? 0f : y;
            float innerH = (g.scroll ? g.contentSize.y : height) - g.padding.vertical;
            float ix = ox + g.padding.left, iy = oy + g.padding.top;
            int prev = -1;
            if (g.horizontal && !g.scroll)
            {
                float cx = ix;
                foreach (var k in g.kids)
                {
                    cx += prev < 0 ? k.margin.left : Math.Max(prev, k.margin.left);
                    prev = k.margin.right;
                    float kh = k.stretchH ? Math.Max(k.natH, innerH - k.margin.vertical) : k.natH;
                    Put(k, cx, iy + k.margin.top, kh);
                    cx += k.rect.width;
                }
                return;
            }
            float need = 0f;
            int flex = 0;
            foreach (var k in g.kids)
            {
                need += (prev < 0 ? k.margin.top : Math.Max(prev, k.margin.top)) + k.natH;
                prev = k.margin.bottom;
                if (k.stretchH && !k.fixH) flex++;
            }
            if (prev > 0) need += prev;
            float share = !g.scroll && flex > 0 && innerH > need ? (innerH - need) / flex : 0f;
            // too little room: stretching items give up height down to their minimum (a scroll view's is small)
            float room = 0f;
            foreach (var k in g.kids) if (k.stretchH && !k.fixH) room += k.natH - k.minH;
            float shrink = !g.scroll && need > innerH && room > 0f ? Math.Min(1f, (need - innerH) / room) : 0f;
            float cy = iy;
            prev = -1;
            foreach (var k in g.kids)
            {
                cy += prev < 0 ? k.margin.top : Math.Max(prev, k.margin.top);
                prev = k.margin.bottom;
                float kh = k.natH + (k.stretchH && !k.fixH ? share - (k.natH - k.minH) * shrink : 0f);
                Put(k, ix + k.margin.left, cy, kh);
                cy += kh;
            }
        }

        static void Put(Item k, float x, float y, float h)
        {
            if (k.IsGroup) Place(k, x, y, h);
            else k.rect = new Rect(x, y, k.rect.width, h);
        }
    }
}
