/*
 * Keeps per-player rules that decide whether a material or food item stays in the player's
 * inventory or is handed to the warehouse. The rules live as a "prefab=rule;..." string in the
 * local player's m_customData, and R parses them lazily. Snapshot records what the player carries,
 * NoteTaken adds amounts pulled from storage, and Deliverable combines both counters with the rule
 * to say how many units of a stack may leave the inventory. In the inventory screen, InventoryKeys
 * cycles the rule of the hovered item, MarkGrid puts lock or chest icons on cells that have a
 * rule, and DrawHint draws an explanatory label under the grid. Grid elements are read through
 * reflection, and their member lookups are cached per element type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimAnno
{
    // ===== Item-Regeln: was beim Wikinger bleibt, was ins Lager geht ========
    // Die Regeln liegen je Spieler in m_customData; Material und Essen ohne
    // Regel: Mitgebrachtes bleibt, Gesammeltes geht ins Lager.
    public static class ItemRules
    {
        /// <summary>
        /// Auto means no stored rule. Cycle steps through the values arithmetically, so the three
        /// values must stay 0, 1 and 2.
        /// </summary>
        public const int Auto = 0;
        public const int Keep = 1;
        public const int Store = 2;
        /// <summary>
        /// Key of the rule string in m_customData. Renaming it makes previously saved rules
        /// unreachable.
        /// </summary>
        const string DataKey = "ValheimCityBuilder.ItemRules";
        /// <summary>
        /// Child object name. MarkGrid uses it to find an existing marker under a grid cell instead
        /// of creating a second one.
        /// </summary>
        const string MarkName = "vcb_rule";

        /// <summary>
        /// Parsed rules, cached together with the player they were read for. A different local
        /// player forces a reparse.
        /// </summary>
        static Dictionary<string, int> rules;
        static Player loadedFor;
        static MethodInfo miHovered;
        static FieldInfo fiElements;
        static Sprite lockSprite, storeSprite;
        static GUIStyle hintStyle;
        static readonly Dictionary<string, int> carried = new Dictionary<string, int>();   // beim Wechsel mitgebracht
        static readonly Dictionary<string, int> taken = new Dictionary<string, int>();     // aus dem Lager genommen
        /// <summary>
        /// Per element type, holds the position member at index 0 and the m_go field at index 1.
        /// Either one can be null if the type lacks it.
        /// </summary>
        static readonly Dictionary<Type, MemberInfo[]> elMembers = new Dictionary<Type, MemberInfo[]>();

        /// <summary>
        /// Only items with a drop prefab and of type Material or Consumable count as goods. Every
        /// other item never gets a rule or a marker.
        /// </summary>
        public static bool IsGoods(ItemDrop.ItemData i)
        {
            if (i == null || i.m_shared == null || i.m_dropPrefab == null) return false;
            var t = i.m_shared.m_itemType;
            return t == ItemDrop.ItemData.ItemType.Material || t == ItemDrop.ItemData.ItemType.Consumable;
        }

        /// <summary>
        /// The prefab name is the key used by the rules and by both counters. It is null for a null
        /// item or one without a drop prefab.
        /// </summary>
        public static string PrefabOf(ItemDrop.ItemData i)
        { return i != null && i.m_dropPrefab != null ? Util.PrefabName(i.m_dropPrefab) : null; }

        /// <summary>
        /// Reparses whenever the local player differs from loadedFor, and a null player yields an
        /// empty set. Example: "Wood=1;Stone=2;Resin=0" gives Wood Keep and Stone Store, while
        /// Resin is dropped because only 1 and 2 are accepted.
        /// </summary>
        static Dictionary<string, int> R
        {
            get
            {
                Player p = Player.m_localPlayer;
                if (rules != null && p == loadedFor) return rules;
                loadedFor = p;
                rules = new Dictionary<string, int>();
                try
                {
                    string raw;
                    if (p != null && p.m_customData != null && p.m_customData.TryGetValue(DataKey, out raw) && !string.IsNullOrEmpty(raw))
                        foreach (string part in raw.Split(';'))
                        {
                            string[] kv = part.Split('=');
                            int v;
                            // The length check skips empty parts and parts with more than one '='.
                            // Values that do not parse are skipped as well.
                            if (kv.Length == 2 && int.TryParse(kv[1], out v) && (v == Keep || v == Store)) rules[kv[0]] = v;
                        }
                }
                catch (Exception e) { Plugin.Warn("Item-Regeln laden: " + e.Message); }
                return rules;
            }
        }

        /// <summary>
        /// Writes nothing when there is no local player, so a rule changed without a player lives
        /// only in the cache.
        /// </summary>
        static void Save()
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.m_customData == null) return;
            // Auto entries are filtered out. If nothing remains, the key is removed rather than
            // stored as an empty string.
            string s = string.Join(";", R.Where(kv => kv.Value != 0).Select(kv => kv.Key + "=" + kv.Value).ToArray());
            if (s.Length == 0) { p.m_customData.Remove(DataKey); return; }
            p.m_customData[DataKey] = s;
        }

        /// <summary>
        /// A null prefab or one without a stored rule counts as Auto.
        /// </summary>
        public static int Get(string prefab)
        { int r; return prefab != null && R.TryGetValue(prefab, out r) ? r : Auto; }

        /// <summary>
        /// Steps Auto to Keep to Store and back to Auto, and saves immediately. Example: Store is
        /// 2, and (2+1)%3 is 0, so the entry is removed instead of being stored as Auto.
        /// </summary>
        public static int Cycle(string prefab)
        {
            Features.Use("storage.item_lock");
            int r = (Get(prefab) + 1) % 3;
            if (r == Auto) R.Remove(prefab); else R[prefab] = r;
            Save();
            return r;
        }

        /// <summary>
        /// Any value other than Keep or Store gets the auto text.
        /// </summary>
        public static string Describe(int r)
        {
            switch (r)
            {
                case Keep: return "always stays with your Viking";
                case Store: return "always goes to the warehouse";
                default: return "auto (what you bring stays, what your Viking gathers goes to the warehouse)";
            }
        }

        /// <summary>
        /// A missing key counts as zero.
        /// </summary>
        static int Of(Dictionary<string, int> d, string k) { int n; return d.TryGetValue(k, out n) ? n : 0; }

        /// <summary>
        /// Clears both counters, then records the total stack per goods prefab. A null player
        /// leaves both counters empty.
        /// </summary>
        public static void Snapshot(Player pl)
        {
            carried.Clear(); taken.Clear();
            if (pl == null) return;
            // Stacks are summed per prefab, so two stacks of 50 of one prefab record 100.
            foreach (var g in pl.GetInventory().GetAllItems().Where(IsGoods).GroupBy(PrefabOf))
                if (g.Key != null) carried[g.Key] = g.Sum(i => i.m_stack);
        }

        /// <summary>
        /// Accumulates across calls. A null prefab or a non-positive amount is ignored.
        /// </summary>
        public static void NoteTaken(string prefab, int n)
        { if (prefab != null && n > 0) taken[prefab] = Of(taken, prefab) + n; }

        /// <summary>
        /// Returns how many of `have` units may go to the warehouse. Units taken from storage are
        /// never delivered, and under Auto carried units are not delivered either. Example: taken
        /// 10, carried 30, have 50 gives Auto 10 and Store 40. With have 25, carried is capped to
        /// 15, which gives Auto 0 and Store 15.
        /// </summary>
        public static int Deliverable(string prefab, int have)
        {
            if (prefab == null || have <= 0) return 0;
            int t = Mathf.Min(Of(taken, prefab), have);
            int c = Mathf.Min(Of(carried, prefab), have - t);
            // The capped values are written back, so the counters shrink along with the stock and
            // never grow again until NoteTaken or Snapshot runs.
            taken[prefab] = t;
            carried[prefab] = c;
            switch (Get(prefab))
            {
                case Keep: return 0;
                case Store: return have - t;
                default: return have - t - c;
            }
        }

        /// <summary>
        /// Afterwards Deliverable treats nothing as carried or taken, so Auto delivers the whole
        /// stack.
        /// </summary>
        public static void ReleaseAll() { carried.Clear(); taken.Clear(); }

        // Ein Element des Inventar-Rasters: sein GameObject und seine Zelle.
        static bool ElInfo(object el, out GameObject go, out Vector2i pos)
        {
            go = null; pos = new Vector2i(0, 0);
            if (el == null) return false;
            Type t = el.GetType();
            MemberInfo[] m;
            // Members are resolved once per element type. The Position property is preferred over
            // the m_pos field.
            if (!elMembers.TryGetValue(t, out m))
            {
                const BindingFlags bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                MemberInfo posMember = t.GetProperty("Position", bf);
                if (posMember == null) posMember = t.GetField("m_pos", bf);
                m = new MemberInfo[] { posMember, t.GetField("m_go", bf) };
                elMembers[t] = m;
            }
            // A Component element supplies its own GameObject; otherwise the m_go field is used.
            var comp = el as Component;
            if (comp != null) go = comp.gameObject;
            else if (m[1] is FieldInfo) go = ((FieldInfo)m[1]).GetValue(el) as GameObject;
            object p = m[0] is PropertyInfo ? ((PropertyInfo)m[0]).GetValue(el, null)
                : m[0] is FieldInfo ? ((FieldInfo)m[0]).GetValue(el) : null;
            // Fails when no Vector2i position or no GameObject was found, and callers then skip
            // the element.
            if (!(p is Vector2i)) return false;
            pos = (Vector2i)p;
            return go != null;
        }

        /// <summary>
        /// Acts only while the inventory is visible and on a frame where the configured key is
        /// pressed. Non-goods get an explanatory message instead of a rule change, and otherwise
        /// the new rule is reported with the localized item name.
        /// </summary>
        public static void InventoryKeys()
        {
            if (Plugin.ItemRuleKey == null || InventoryGui.instance == null || !InventoryGui.IsVisible()) return;
            if (!In.Pressed(Plugin.ItemRuleKey.Value)) return;
            Player p = Player.m_localPlayer;
            InventoryGrid grid = InventoryGui.instance.m_playerGrid;
            if (p == null || grid == null) return;
            ItemDrop.ItemData item = Hovered(grid);
            if (item == null) return;
            if (!IsGoods(item))
            {
                p.Message(MessageHud.MessageType.TopLeft, "Only materials and food ever go to the warehouse");
                return;
            }
            int r = Cycle(PrefabOf(item));
            p.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize(item.m_shared.m_name) + ": " + Describe(r));
        }

        /// <summary>
        /// Resolves the private GetHoveredElement once, then maps the element's cell to the item
        /// stored there. Any failure yields null, and exceptions are logged.
        /// </summary>
        static ItemDrop.ItemData Hovered(InventoryGrid grid)
        {
            try
            {
                if (miHovered == null) miHovered = AccessTools.Method(typeof(InventoryGrid), "GetHoveredElement");
                if (miHovered == null) return null;
                GameObject go; Vector2i pos;
                if (!ElInfo(miHovered.Invoke(grid, null), out go, out pos)) return null;
                return grid.GetInventory().GetItemAt(pos.x, pos.y);
            }
            catch (Exception e) { Plugin.Warn("Inventar-Item: " + e.Message); return null; }
        }

        /// <summary>
        /// Works only on the local player's own inventory. Markers are created lazily and only
        /// hidden when not needed, so each cell reuses a single marker.
        /// </summary>
        public static void MarkGrid(InventoryGrid grid, Inventory inv)
        {
            Player p = Player.m_localPlayer;
            if (grid == null || inv == null || p == null || inv != p.GetInventory()) return;
            if (fiElements == null) fiElements = AccessTools.Field(typeof(InventoryGrid), "m_elements");
            IList els = fiElements != null ? fiElements.GetValue(grid) as IList : null;
            if (els == null) return;
            foreach (object el in els)
            {
                GameObject go; Vector2i pos;
                if (!ElInfo(el, out go, out pos)) continue;
                ItemDrop.ItemData item = inv.GetItemAt(pos.x, pos.y);
                // Empty cells and non-goods count as Auto, which hides a marker left over from a
                // previous item in that cell.
                int r = item != null && IsGoods(item) ? Get(PrefabOf(item)) : Auto;
                Transform mark = go.transform.Find(MarkName);
                if (r == Auto)
                {
                    if (mark != null && mark.gameObject.activeSelf) mark.gameObject.SetActive(false);
                    continue;
                }
                if (mark == null) mark = MakeMark(go.transform);
                mark.GetComponent<Image>().sprite = r == Keep ? LockSprite() : StoreSprite();
                if (!mark.gameObject.activeSelf) mark.gameObject.SetActive(true);
                // Moving the marker to the last sibling makes Unity UI draw it above the cell's
                // other children.
                mark.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Builds a 19x19 image pinned 3 px inside the cell's top-left corner. raycastTarget is off
        /// so the marker does not catch pointer events meant for the cell.
        /// </summary>
        static Transform MakeMark(Transform parent)
        {
            var go = new GameObject(MarkName, typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            var topLeft = new Vector2(0f, 1f);
            rt.pivot = topLeft;
            rt.anchorMin = rt.anchorMax = topLeft;
            rt.anchoredPosition = new Vector2(3f, -3f);
            rt.sizeDelta = new Vector2(19f, 19f);
            var img = go.GetComponent<Image>();
            img.raycastTarget = false;
            img.preserveAspect = true;
            return rt;
        }

        /// <summary>
        /// Draws a 32x32 padlock once and caches it. Later assignments win: outlines are dark, the
        /// gold shackle and body paint over them, and the keyhole is darkened inside the body.
        /// Texture rows count from the bottom, so the shackle at y &gt;= 16 sits on top.
        /// </summary>
        static Sprite LockSprite()
        {
            if (lockSprite != null) return lockSprite;
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            var gold = new Color(1f, 0.78f, 0.3f, 1f);
            var dark = new Color(0.12f, 0.08f, 0.03f, 1f);
            var clear = new Color(0f, 0f, 0f, 0f);
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    float dx = x - 15.5f, dy = y - 19f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    bool shackle = y >= 16 && r >= 6f && r <= 9.5f;
                    bool shackleEdge = y >= 16 && r > 9.5f && r <= 11f;
                    bool body = x >= 5 && x <= 26 && y >= 2 && y <= 17;
                    bool bodyEdge = x >= 4 && x <= 27 && y >= 1 && y <= 18;
                    bool hole = (x - 15.5f) * (x - 15.5f) + (y - 11f) * (y - 11f) <= 5f || (x >= 14 && x <= 17 && y >= 5 && y <= 10);
                    Color c = clear;
                    if (bodyEdge || shackleEdge) c = dark;
                    if (shackle || body) c = gold;
                    if (body && hole) c = dark;
                    tex.SetPixel(x, y, c);
                }
            tex.Apply();
            lockSprite = Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
            return lockSprite;
        }

        /// <summary>
        /// Prefers the game's wooden chest icon. Otherwise it draws a brown box with a dark border
        /// and a dark band at rows 15 and 16, and caches that instead.
        /// </summary>
        static Sprite StoreSprite()
        {
            if (storeSprite != null) return storeSprite;
            storeSprite = Icons.Piece("piece_chest_wood");
            if (storeSprite != null) return storeSprite;
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            var wood = new Color(0.62f, 0.42f, 0.22f, 1f);
            var dark = new Color(0.15f, 0.09f, 0.04f, 1f);
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    bool box = x >= 3 && x <= 28 && y >= 3 && y <= 24;
                    bool edge = box && (x <= 4 || x >= 27 || y <= 4 || y >= 23 || y == 16 || y == 15);
                    tex.SetPixel(x, y, box ? (edge ? dark : wood) : new Color(0f, 0f, 0f, 0f));
                }
            tex.Apply();
            storeSprite = Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
            return storeSprite;
        }

        /// <summary>
        /// Draws only during Repaint events, so the label is painted once per frame rather than
        /// once per IMGUI event. It is placed below the grid's bottom edge, using world corners 0
        /// and 3, which are bottom-left and bottom-right.
        /// </summary>
        public static void DrawHint()
        {
            if (Plugin.ItemRuleKey == null || InventoryGui.instance == null || !InventoryGui.IsVisible()) return;
            if (Event.current.type != EventType.Repaint) return;
            InventoryGrid grid = InventoryGui.instance.m_playerGrid;
            if (grid == null) return;
            var rt = grid.transform as RectTransform;
            if (rt == null) return;
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            Canvas canvas = grid.GetComponentInParent<Canvas>();
            // Overlay canvases map to the screen without a camera, so null is passed for them.
            Camera cam = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.rootCanvas.worldCamera : null;
            Vector2 bl = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
            Vector2 br = RectTransformUtility.WorldToScreenPoint(cam, corners[3]);
            // The style is built once. The font is the screen height divided by 70, clamped to 12
            // through 22; 1080 gives 15.4, rounded to 15.
            if (hintStyle == null)
                hintStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = Mathf.RoundToInt(Mathf.Clamp(Screen.height / 70f, 12f, 22f)),
                    alignment = TextAnchor.UpperLeft,
                    richText = true
                };
            // Screen points count up from the bottom while GUI rects count down from the top,
            // hence Screen.height minus y. The width is at least 200.
            var r = new Rect(bl.x, Screen.height - bl.y + 6f, Mathf.Max(200f, br.x - bl.x), 60f);
            string key = Plugin.ItemRuleKey.Value.ToString();
            string text = "<color=#e8c06a>City Builder:</color> hover an item and press <b>" + key + "</b> to choose what happens with it in the city view  ·  lock = stays with your Viking  ·  chest = goes to the warehouse";
            Color old = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.8f);
            // A one-pixel offset copy in translucent black acts as a shadow behind the coloured
            // text drawn next.
            GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), StripColor(text), hintStyle);
            GUI.color = old;
            GUI.Label(r, text, hintStyle);
        }

        /// <summary>
        /// The lazy pattern removes each tag separately, leaving the shadow text without coloured
        /// segments.
        /// </summary>
        static string StripColor(string s) { return Regex.Replace(s, "<.*?>", ""); }
    }
}
