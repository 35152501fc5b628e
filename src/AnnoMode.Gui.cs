/*
 * Draws the settlement's on-screen interface with Unity's immediate-mode GUI, which calls OnGUI
 * several times per frame. OnGUI draws through DrawUi once for the main screen and, on Repaint,
 * once more for each world rig that has a render texture, optionally adding a virtual cursor.
 * DrawUi sets UI.Layer and UI.Order before each group so world labels, bars and panels, pop-ups
 * and tooltips stack in that order. On the main screen's Repaint pass it also copies the rectangle
 * lists gathered during the pass into uiRects and the UI.Above lists. The top bar, the quick goods
 * and the storage window read their numbers from Economy, Colony, Flows and the AnnoWorld ledger,
 * and the small helpers turn tiers, jobs, categories and richness values into icons and words.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;

namespace ValheimAnno
{
    public partial class AnnoMode : MonoBehaviour
    {
        /// <summary>Where on the terrain the mouse aims – false if it aims at nothing.
        /// The terrain is tried first, then the other ground layers.</summary>
        public static bool MouseGround(out Vector3 p)
        {
            // The out parameter has to be set before the early returns, so a miss hands back
            // Vector3.zero.
            p = Vector3.zero;
            var cam = Cam();
            if (cam == null) return false;
            RaycastHit hit;
            var ray = In.MouseRay(cam);
            // The mask is looked up on first use and cached, with 0 meaning not yet looked up.
            if (terrainMask == 0) terrainMask = LayerMask.GetMask("terrain");
            // The terrain layer is tried first and Util.GroundMask only if that ray misses, each
            // out to 800 units. Trigger colliders are ignored so invisible trigger volumes cannot
            // stop the ray.
            if (!Physics.Raycast(ray, out hit, 800f, terrainMask, QueryTriggerInteraction.Ignore) &&
                !Physics.Raycast(ray, out hit, 800f, Util.GroundMask, QueryTriggerInteraction.Ignore)) return false;
            p = hit.point;
            return true;
        }

        static string TierItem(int t)
        {
            // Tier 1 and anything below it maps to leather, 2 to bronze, and 3 or higher to iron.
            if (t <= 1) return "HelmetLeather";
            return t == 2 ? "HelmetBronze" : "HelmetIron";
        }

        static string Single(int t)
        {
            // TrimEnd removes every trailing 's', so a plural tier name such as "Settlers" becomes
            // "Settler".
            return Defs.TierNames[t].TrimEnd('s');
        }

        static string Ok(bool ok)
        {
            return ok ? "<color=#9ee377>OK</color>" : "<color=#ff7a62>!</color>";
        }

        static Sprite CatIcon(string c)
        {
            switch (c)
            {
                case "Residences": return Icons.Piece("bed");
                case "Raw Materials": return Icons.Item("AxeStone");
                // Where the piece icon lookup returns null, the ?? falls back to an item icon.
                case "Production": return Icons.Piece("fermenter") ?? Icons.Item("MeadHealthMinor");
                case "Roads": return Icons.Piece("paved_road") ?? Icons.Item("Stone");
                case "Military": return Icons.Item("SpearFlint");
                case "Harbor": return Icons.Piece("Karve") ?? Icons.Item("FishCooked");
                case "Public": return Icons.Piece("fire_pit") ?? Icons.Item("Thunderstone");
                default: return Icons.Item("Hammer");
            }
        }

        /// <summary>The item of the list with the most in stock – the first one if none is.</summary>
        static string BestItem(string[] items)
        {
            // items must have at least one entry. Because the comparison is strictly greater, ties
            // keep the earlier item: counts 0, 3, 3 give the second item, and all zeros give the
            // first.
            string best = items[0];
            int most = 0;
            foreach (var it in items)
            {
                int n = Economy.Count(it);
                if (n > most) { most = n; best = it; }
            }
            return best;
        }

        static string Breakdown(string[] items)
        {
            // Each item is paired with its stock and listed from most to least. Lines are green
            // when the stock is above zero and grey when it is zero, and items with equal counts
            // keep their input order because OrderByDescending is stable.
            return string.Join("\n", items.Select(i => new KeyValuePair<string, int>(i, Economy.Count(i)))
                .OrderByDescending(kv => kv.Value)
                .Select(kv => "<color=" + (kv.Value > 0 ? "#9ee377" : "#b3b0a3") + ">•  " + Defs.Nice(kv.Key) + "  " + kv.Value + "</color>")
                .ToArray());
        }

        static string[] Gathers(BDef d)
        {
            switch (d.Job)
            {
                case Job.Holz: return new[] { "Wood" };
                case Job.Stein: return new[] { "Stone" };
                case Job.Sammeln: return new[] { "Raspberry", "Mushroom", "Flint" };
                case Job.Jagd: return new[] { "RawMeat", "DeerHide" };
                // A farm without a CropItem gathers nothing and returns an empty array.
                case Job.Farm: return d.CropItem == null ? new string[0] : new[] { d.CropItem };
                default: return new string[0];
            }
        }

        static string RichWord(float r)
        {
            // Thresholds are checked from the highest down, so 20 gives "Rich" and 7.9 gives
            // "Poor".
            if (r >= 30f) return "Very rich";
            if (r >= 18f) return "Rich";
            if (r >= 8f) return "Decent";
            return "Poor";
        }

        static string NearbyWord(Job j)
        {
            switch (j)
            {
                case Job.Holz: return "trees";
                case Job.Stein: return "rocks";
                case Job.Sammeln: return "bushes & pickables";
                case Job.Jagd: return "animals";
                default: return "resources";
            }
        }

        /// <summary>Remembers a named screen area of this frame.</summary>
        static void Name(string n, Rect r)
        {
            // Rectangles are only recorded during Repaint, when layout is final. A rig pass writes
            // into that pass's own Named table, and the main screen writes into the shared one.
            if (!UI.Repaint) return;
            if (UI.Pass != null) { UI.Pass.Named[n] = r; return; }
            Named[n] = r;
        }

        void OnGUI()
        {
            // Nothing is drawn outside the game or while the plugin UI is hidden.
            if (!InGame || Plugin.UiHidden) return;
            // Item rules are shown regardless of the build mode – the key only needs the inventory
            if (!Active)
            {
                // An exception from the hint is logged quietly so the rest of the interface still
                // draws.
                try { ItemRules.DrawHint(); } catch (Exception e) { Plugin.Quiet(e, "AnnoUI.cs:143"); }
            }
            long _t = Prof.T();
            DrawUi(null);
            // Time is logged separately for Repaint and for input or layout events.
            Prof.Add(Event.current.type == EventType.Repaint ? "m:OnGUI.Repaint" : "m:OnGUI.Other", _t);
            // The same user interface on world devices – scaled to that world's resolution
            if (Event.current.type == EventType.Repaint && Rigs.All.Count > 0)
                foreach (var r in Rigs.All)
                {
                    // Rigs without a render texture have nothing to draw into and are skipped.
                    if (r.RT == null) continue;
                    // If drawing throws, the catch still calls UI.End so each Begin keeps its End
                    // before the next rig.
                    try
                    {
                        if (r.Ui) DrawUi(r);
                        if (r.Cursor)
                        {
                            UI.Begin(r);
                            // Multiplying the GUI matrix by 1/UI.S on x and y removes the UI.S
                            // factor, so the cursor is not scaled along with the interface.
                            GUI.matrix *= Matrix4x4.Scale(new Vector3(1f / UI.S, 1f / UI.S, 1f));
                            VCursor.DrawFor(r);
                            UI.End(r);
                        }
                    }
                    catch (Exception e) { UI.End(r); Plugin.Warn("Rig-Oberflaeche: " + e.Message); }
                }
        }

        void DrawUi(Rig rig)
        {
            UI.Begin(rig);
            // Only the main-screen pass (rig == null) clears and commits the per-frame lists,
            // draws the selection box and sets uiTyping, so rig passes cannot overwrite what the
            // main screen recorded.
            bool first = rig == null;
            // The Next lists are emptied at the start of each main Repaint, so they hold only what
            // this frame adds.
            if (first && UI.Repaint) { uiNext.Clear(); uiLayerNext.Clear(); uiOrderNext.Clear(); }
            UI.Order = 0;       // the order within a layer – newer elements in front
            // The tooltip is reset on every pass, so it only appears when something is hovered in
            // the current pass.
            tip = null; tipDef = null;

            UI.Layer = 1;
            if (!Active)
            {
                // Build mode off: a sign that it exists
                var h = new Rect(14, UI.Portrait ? 58f : 10, 440, 30f);
                // While build mode is off, only the key hint, notes and alerts are drawn, and the
                // function returns early.
                UI.PlateBox(h);
                UI.Text(new Rect(h.x + 12, h.y, h.width - 20, h.height),
                    (Plugin.CityActive ? "<color=#f5d07a>" + Plugin.ToggleKey.Value + "</color>  City view     " : "") +
                    (Plugin.CreatorOn.Value ? "<color=#f5d07a>" + Plugin.CreatorKey.Value + "</color>  World Edit     " : "") +
                    (Plugin.DevToolsOn.Value ? "<color=#f5d07a>F8</color>  Dev tools" : ""), UI.Small);
                DrawNotes(false);
                DrawAlerts(true);
                // The committed rectangle lists are emptied so nothing from the last active frame
                // remains while build mode is off.
                if (first && UI.Repaint) { uiRects.Clear(); UI.AboveR.Clear(); UI.AboveL.Clear(); UI.AboveO.Clear(); }
                // The layer is set to 99 before UI.End, matching the end of the active path.
                UI.Layer = 99;
                UI.End(rig);
                return;
            }

            // Layer 0 puts world-anchored labels behind the panels drawn on layer 1.
            UI.Layer = 0;
            long _t = Prof.T();
            // Creator labels are wrapped in try/catch, so a failure there does not stop the rest
            // of the UI.
            if (Creator) { try { CoLabels(); } catch (Exception e) { Plugin.Quiet(e, "CoEdit.Labels"); } }
            else
            {
                DrawWorldLabels();
                DrawLevelLabels();
                DrawHuntGrounds();
            }
            Prof.Add("ui:WorldLabels", _t);
            UI.Layer = 1;

            if (Creator) { _t = Prof.T(); DrawCreatorUi(); Prof.Add("ui:Creator", _t); }
            else
            {
                if (first) DrawSelectionBox();
                _t = Prof.T(); DrawTopBar(); Prof.Add("ui:TopBar", _t);
                DrawAlerts(false);
                // The minimap is left out in portrait layout.
                _t = Prof.T(); if (!UI.Portrait) DrawMinimap(); Prof.Add("ui:Minimap", _t);
                _t = Prof.T(); DrawBuildBar(); Prof.Add("ui:BuildBar", _t);
                _t = Prof.T(); DrawPanel(); Prof.Add("ui:Panel", _t);
                DrawPastePanel();
            }

            UI.Layer = 2;       // pop-ups in front of the panel
            if (!Creator) DrawWorldWindows();
            DrawSettings();
            DrawBpBrowser();
            DrawNotes(true);
            if (!UI.Portrait && !Creator) DrawHints();
            DrawCursorTip();     // tips that sit right at the mouse pointer
            DrawTooltip();

            // Remember whether an input field has the keyboard and the rectangles of this frame
            if (first)
            {
                // An input counts as typing only when some control has the keyboard and a
                // text-capable view is open: the Blueprints tab outside the creator, a creator
                // field, or the blueprint browser.
                uiTyping = GUIUtility.keyboardControl != 0 &&
                    ((tab == "Blueprints" && !Creator) || (Creator && crTyping) || bpbTyping);
                if (UI.Repaint)
                {
                    // The rectangles collected this frame become the committed set. uiRects and
                    // UI.AboveR get the same list, and the layer and order lists go alongside.
                    uiRects.Clear(); uiRects.AddRange(uiNext);
                    UI.AboveR.Clear(); UI.AboveR.AddRange(uiNext);
                    UI.AboveL.Clear(); UI.AboveL.AddRange(uiLayerNext);
                    UI.AboveO.Clear(); UI.AboveO.AddRange(uiOrderNext);
                }
            }
            UI.Layer = 99;
            UI.End(rig);
        }

        void DrawTopBar()
        {
            if (!UI.Portrait)
            {
                // The settlement and its age – only the name and a short line, no long sentence
                var w = Reg(new Rect(18, 12, 280, 84f));
                // The badge is only drawn in landscape. Portrait has no badge, quick goods or
                // storage button.
                UI.Frame(w);
                UI.TextShadow(new Rect(w.x, w.y + 5, w.width, 26f), Flat.WorldName ?? "Settlement", UI.HeadC);
                UI.Text(new Rect(w.x, w.y + 29, w.width, 16f),
                    "<color=#f5d07a>" + Ages.Name(Ages.Current) + "</color>", UI.TinyC);
                // The hover area covers only the top 46 pixels, the name and age lines, so the
                // quick goods row below keeps its own behaviour.
                if (UI.Hover(new Rect(w.x, w.y, w.width, 46f)))
                    tip = "<b>" + Ages.Name(Ages.Current) + "</b>\nNew buildings use the materials of this age. Each defeated boss opens the next age.\n" +
                          BossAltar.Hint();

                // Quick storage: wood and stone at a glance + a window for everything
                float qx = w.x + 18;
                // QuickGood returns the x where the next good starts, which lets Wood and Stone
                // sit side by side whatever their number widths.
                qx = QuickGood(qx, w.y + 53, "Wood");
                qx = QuickGood(qx, w.y + 53, "Stone");
                if (UI.Button(new Rect(w.xMax - 92f, w.y + 52, 78f, 22f), storageOpen ? "Close" : "Storage", false, true))
                    storageOpen = !storageOpen;

                SettingsButton(w);
                MembersButton(w);
                // The storage window opens 14 pixels below the badge.
                if (storageOpen) DrawStorage(w.x, w.yMax + 14f);
            }

            // Settlement bar in the middle
            var tiers = Enumerable.Range(1, 3).Where(t => t == 1 || Economy.Capacity(t) > 0).ToList();
            // The bar width is a fixed 379 plus 150 per shown tier, plus 90 with construction
            // sites, plus 120. Two tiers and some sites give 379 + 300 + 90 + 120 = 889.
            bool sites = HouseGen.Sites.Count > 0;
            float barW = 379f + tiers.Count * 150f + (sites ? 90f : 0f) + 120f;
            // The bar is centred on the screen width. In portrait it moves down to PortraitTopY.
            var bar = Reg(new Rect((UI.W - barW) / 2f, UI.Portrait ? PortraitTopY : 10f, barW, 54f));
            Name("topbar", bar); UI.Frame(bar);

            float x = bar.x + 24;
            float cy = bar.y + 10;
            // Gold
            {
                // The gold block's hover area is 165 wide, and x then moves on by 175 to leave
                // room before the separator.
                var r = new Rect(x, cy, 165, 34);
                UI.Icon(new Rect(x, cy, 34, 34), Icons.Item("Coins"));
                UI.Text(new Rect(x + 42, cy - 3, 120, 22f), UI.Fmt(Economy.Count("Coins")), UI.Num);
                UI.Text(new Rect(x + 42, cy + 18, 120, 16),
                    "<color=" + (Colony.LastTax > 0 ? "#9ee377" : "#b3b0a3") + ">+" + Colony.LastTax + " per minute</color>", UI.Tiny);
                if (UI.Hover(r)) tip = "<b>Balance</b>\nYour residents pay taxes every minute, as long as their needs are met and they have a road to a warehouse.";
                x += 175;
            }
            Sep(x - 12, bar);
            // KnowledgeChunk draws its block and returns the x where the next block starts.
            x = KnowledgeChunk(x, cy);
            foreach (int t in tiers)
            {
                Sep(x - 12, bar);
                var r = new Rect(x, cy, 140, 34);
                UI.Icon(new Rect(x, cy, 34, 34), Icons.Item(TierItem(t)));
                UI.Text(new Rect(x + 42, cy - 3, 100, 22f), Economy.Population(t) + " <size=13><color=#b3b0a3>/ " + Economy.Capacity(t) + "</color></size>", UI.Num);
                // A tier with zero capacity shows a green dot, because there are no residents who
                // could be unhappy.
                bool ok = Colony.Satisfied[t] || Economy.Capacity(t) == 0;
                UI.Tex(new Rect(x + 42, cy + 22, 9f, 9f), UI.Dot, ok ? UI.Green : UI.Red);
                UI.Text(new Rect(x + 55, cy + 18, 90, 16), Defs.TierNames[t], UI.Tiny);
                if (UI.Hover(r))
                {
                    // Each need is checked by comparing the total stock of any of its items with
                    // the amount it requires.
                    string needs = string.Join("\n", Defs.Needs[t].Select(n => "  " + Ok(Economy.CountAny(n.Items) >= n.Amount) + "  " + n.Label).ToArray());
                    tip = "<b>" + Defs.TierNames[t] + "</b>\nPopulation " + Economy.Population(t) + " / " + Economy.Capacity(t) +
                          "\nFree workforce: " + Mathf.Max(0, Economy.FreeWorkers(t)) +
                          "\n\nNeeds:\n" + needs +
                          (Colony.Missing[t] != null ? "\n\n<color=#ff7a62>Missing: " + Colony.Missing[t] + "</color>" : "");
                }
                x += 150;
            }
            if (sites)
            {
                Sep(x - 12, bar);
                UI.Icon(new Rect(x, cy + 2, 30, 30), Icons.Item("Hammer"));
                UI.Text(new Rect(x + 36, cy, 50, 34), HouseGen.Sites.Count.ToString(), UI.Num);
                if (UI.Hover(new Rect(x, cy, 80, 34)))
                    tip = "<b>Construction sites</b>\n" + string.Join("\n", HouseGen.Sites.Select(s =>
                        s.Name + "  " + Mathf.RoundToInt(100f * s.Done / Mathf.Max(1, s.Total)) + "%").ToArray());
                x += 90;
            }
            Sep(x - 12, bar);
            // The seconds are rounded up, so 12.2 seconds left shows as 13.
            int sec = Mathf.CeilToInt(Colony.NextNeedIn);
            UI.Text(new Rect(x, cy - 3, 110, 20), "Needs check", UI.Tiny);
            // The bar fills as the check approaches. With an interval of 60 and 15 seconds left,
            // it is 0.75 full.
            UI.Bar(new Rect(x, cy + 17, 96, 11f), 1f - Colony.NextNeedIn / Colony.NeedInterval, null);
            if (UI.Hover(new Rect(x, cy, 110, 34)))
                tip = "<b>Needs check in " + sec + " s</b>\nEvery minute your residents consume goods from the warehouses. Satisfied homes grow and pay taxes.";
        }

        void Sep(float x, Rect bar)
        {
            // A thin gold line at 45% opacity, inset 11 pixels from the top and bottom of the bar.
            UI.Tex(new Rect(x, bar.y + 11, 1.5f, bar.height - 22), UI.White, new Color(UI.Gold.r, UI.Gold.g, UI.Gold.b, 0.45f));
        }

        /// <summary>One good: symbol + number, right under the badge.</summary>
        float QuickGood(float x, float y, string item)
        {
            UI.Icon(new Rect(x, y, 22f, 22f), Icons.Item(item));
            string v = UI.Fmt(Economy.Count(item));
            UI.Text(new Rect(x + 26, y, 60, 22f), v, UI.Small);
            // The next x is the icon and spacing (30) plus the number's rendered width plus a
            // 14-pixel gap.
            return x + 30 + UI.Small.CalcSize(new GUIContent(v)).x + 14;
        }

        /// <summary>Everything the storage can hold: the basic ones first, then the other
        /// goods in stock from the ledger.</summary>
        static List<string> AllGoods()
        {
            // StorageGoods is copied so that adding ledger goods does not change the base list.
            var l = new List<string>(StorageGoods);
            // Until the world is loaded, only the base goods are listed.
            if (!AnnoWorld.Loaded) return l;
            // Goods left in chests, bought materials … – from the ledger, no game save on every redraw
            var known = new HashSet<string>(l);
            // Only ledger entries with a key, a positive amount and no existing place in the list
            // are added, sorted by display name.
            foreach (var e in AnnoWorld.Data.Store
                .Where(e => e != null && e.V > 0 && !string.IsNullOrEmpty(e.K) && !known.Contains(e.K))
                .OrderBy(e => Defs.Nice(e.K)))
                l.Add(e.K);
            return l;
        }

        /// <summary>Goods that are in stock but not in the main list – trophies,
        /// bought extras, metal, dye, stone blocks … everything left over.</summary>
        static List<string> OtherGoods()
        {
            // Outside a loaded world, the Other tab is empty.
            if (!AnnoWorld.Loaded) return new List<string>();
            var known = new HashSet<string>(StorageGoods);
            // Distinct drops keys that appear more than once in the ledger, so each good gets a
            // single cell.
            return AnnoWorld.Data.Store
                .Where(e => e != null && e.V > 0 && !string.IsNullOrEmpty(e.K) && !known.Contains(e.K))
                .OrderBy(e => Defs.Nice(e.K)).Select(e => e.K).Distinct().ToList();
        }

        /// <summary>The storage window: the materials the colony owns, shared by all warehouses.</summary>
        void DrawStorage(float x, float y)
        {
            // The grid is 5 by 5 cells of 50 pixels with 6-pixel gaps, so each page shows up to 25
            // goods.
            int cols = 5, rows = 5;
            float cell = 50, gap = 6f;

            var other = OtherGoods();
            // There is always at least one page. With 23 goods and a page size of 10 there are 3
            // pages.
            int otherPages = Mathf.Max(1, Mathf.CeilToInt(other.Count / (float)OtherPage));
            // When nothing extra is in stock, the view falls back to the Goods tab.
            if (other.Count == 0) storageTab = 0;
            // The page is clamped because the Other list can shrink between frames.
            storagePage = Mathf.Clamp(storagePage, 0, otherPages - 1);
            bool otherPaged = storageTab == 1 && otherPages > 1;
            // The Goods tab shows the fixed list without paging. Only the Other tab is sliced into
            // pages.
            var goods = storageTab == 0 ? (IEnumerable<string>)StorageGoods
                                        : other.Skip(storagePage * OtherPage).Take(OtherPage).ToArray();
            // Goods expected to run out within 10 minutes, with negative estimates left out, are
            // sorted soonest first, and at most three are named.
            var low = AllGoods().Where(it => it != "Coins").Select(it => new { it, m = Flows.MinutesLeft(it) })
                           .Where(a => a.m >= 0f && a.m < 10f).OrderBy(a => a.m).Take(3)
                           .Select(a => Defs.Nice(a.it) + " " + Mathf.CeilToInt(a.m) + " min").ToList();

            // The width is 5*50 + 4*6 + 36 = 310. The height is 5*56 + 156 = 436, plus 28 with a
            // page row and 22 with the low-stock line.
            var rect = Reg(new Rect(x, y,
                cols * cell + (cols - 1) * gap + 36f,
                rows * (cell + gap) + 156f + (otherPaged ? 28f : 0f) + (low.Count > 0 ? 22f : 0f)));
            UI.Frame(rect);
            UI.TextShadow(new Rect(rect.x, rect.y + 8, rect.width, 24f), "Settlement Storage", UI.HeadC);
            int wh = Ledger.Count(BType.Lager);
            UI.Text(new Rect(rect.x, rect.y + 32, rect.width, 16f),
                "<color=#b3b0a3>" + wh + " warehouse" + (wh == 1 ? "" : "s") + " share it  ·  up to " +
                Economy.Cap("Wood") + " of each good</color>", UI.TinyC);
            UI.Divider(rect.x + 20, rect.y + 52, rect.width - 40);

            // Tabs – the main goods and everything else in stock
            {
                // Two equal tabs share the inner width, with a 6-pixel gap between them.
                float tw = (rect.width - 36 - 6) / 2f;
                if (UI.Button(new Rect(rect.x + 18, rect.y + 60, tw, 24f),
                    storageTab == 0 ? "<color=#f5d07a>Goods</color>" : "Goods", false, true)) storageTab = 0;
                var otab = new Rect(rect.x + 24 + tw, rect.y + 60, tw, 24f);
                if (UI.Button(otab, storageTab == 1 ? "<color=#f5d07a>Other (" + other.Count + ")</color>" : "Other (" + other.Count + ")",
                        false, other.Count > 0)) { storageTab = 1; Features.Use("storage.other_tab"); }
                if (UI.Hover(otab)) tip = "<b>Other goods</b>\nEverything else in the storage: bought metals like bronze or iron, what was put into a warehouse chest, trophies ...";
            }

            float top = rect.y + 94f;
            for (int i = 0; i < goods.Count(); i++)
            {
                var item = goods.ElementAt(i);
                // Cells fill row by row: i = 7 lands in column 2 of row 1.
                var cellR = new Rect(rect.x + 18 + (i % cols) * (cell + gap), top + (i / cols) * (cell + gap), cell, cell);
                int amount = Economy.Count(item);
                // Empty slots are dimmed only during Repaint, and the colour is reset straight
                // after the slot.
                if (amount == 0 && UI.Repaint) GUI.color = new Color(1, 1, 1, 0.45f);
                // The -1 flag marks a good that has reached its storage cap.
                UI.GoodSlot(cellR, Icons.Item(item), amount > 0 ? UI.Fmt(amount) : "", amount >= Economy.Cap(item) ? -1 : 0, false);
                GUI.color = Color.white;

                bool coins = item == "Coins";
                if (UI.Hover(cellR))
                    tip = "<b>" + Defs.Nice(item) + "</b>\nIn storage: " + amount +
                          (coins ? "" : " / " + Economy.Cap(item)) +
                          (amount >= Economy.Cap(item) ? "\n<color=#ff7a62>Full – build another warehouse</color>" : "") +
                          Flows.Tip(item) +
                          (amount > 0 ? "\n<color=#b3b0a3>Click: take one into your backpack\nCtrl+click: take a stack</color>" : "");
                // A left mouse-down inside a non-empty cell takes goods out of storage.
                if (amount > 0 && Event.current.type == EventType.MouseDown && Event.current.button == 0 && cellR.Contains(Event.current.mousePosition))
                {
                    // Ctrl or Cmd asks for int.MaxValue, so TakeToPlayer decides how much a stack
                    // holds.
                    bool all = Event.current.control || Event.current.command;
                    int before = Economy.Count(item);
                    string what = Economy.TakeToPlayer(item, all ? int.MaxValue : 1);
                    // The feature is counted only if the stored amount actually dropped.
                    if (Economy.Count(item) < before) Features.Use("storage.take_one");
                    // A message from TakeToPlayer is shown when there is one. Otherwise a default
                    // text is built.
                    Toast(what ?? (all ? Defs.Nice(item) + " taken into your backpack" : "1 " + Defs.Nice(item) + " taken into your backpack"));
                    // The event is consumed so no other control reacts to the same click.
                    Event.current.Use();
                }
            }

            // Any page row and the low-stock line go below the full grid height, even when fewer
            // goods are shown.
            float bottom = top + rows * (cell + gap) + 2;
            if (otherPaged)
            {
                if (UI.Button(new Rect(rect.x + 18, bottom, 40f, 24f), "<", false, storagePage > 0)) storagePage--;
                UI.Text(new Rect(rect.x + 62, bottom, rect.width - 124, 24f), "Page " + (storagePage + 1) + " / " + otherPages, UI.SmallC);
                if (UI.Button(new Rect(rect.xMax - 58f, bottom, 40f, 24f), ">", false, storagePage < otherPages - 1)) storagePage++;
                bottom += 28;
            }
            if (low.Count > 0)
                UI.Text(new Rect(rect.x + 10, bottom, rect.width - 20, 18f),
                    "<color=#ff7a62>Running low: " + string.Join("  ·  ", low.ToArray()) + "</color>", UI.TinyC);

            // Empty your backpack straight into the storage
            var unload = new Rect(rect.x + 18, rect.yMax - 52, rect.width - 36, 32f);
            // The button's rectangle is recorded by name under "btn:unload".
            Name("btn:unload", unload);
            if (UI.Button(unload, "Unload your backpack", false, true))
            {
                // UnloadNow returns how many items were moved, and zero leads to a toast saying
                // locked items stay with the Viking.
                int n = PlayerWorker.UnloadNow();
                if (n > 0) Features.Use("storage.deposit");
                if (n == 0) Toast("Nothing to unload – locked items stay with your Viking");
            }
            // The tooltip names the item-lock key, showing "L" when no ItemRuleKey setting exists.
            if (UI.Hover(unload))
                tip = "<b>Unload your backpack</b>\nPuts all materials and food from your Viking's backpack into the warehouse.\n\n<color=#b3b0a3>" +
                      "Items you locked in the inventory (" + (Plugin.ItemRuleKey == null ? "L" : Plugin.ItemRuleKey.Value.ToString()) + " over an item) always stay with your Viking.</color>";
        }
    }
}
