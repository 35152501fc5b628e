/*
 * Draws the build bar at the screen's edge, the tray that opens above it for the chosen tab, the
 * tooltips for both, and the side panel for the current selection. The bar and the trays share the
 * field trayTop. DrawBuildBar resets it just above the bar each frame. Each tray places itself
 * above trayTop and then raises trayTop to its own top, so the building tip can sit above
 * whichever tray is highest. Hovering fills tip or tipDef, and DrawTooltip draws whichever of them
 * is set. DrawPanel picks one panel from the tool, merchant, ship and selection state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimAnno
{
    public partial class AnnoMode : MonoBehaviour
    {
        /// <summary>
        /// Lays out the category buttons, then terrain, the optional world-edit button, copy and
        /// demolish, left to right in one row, and opens the tray for the current tab. tab doubles
        /// as the open tray's name: null means no tray is open.
        /// </summary>
        void DrawBuildBar()
        {
            int n = Cats.Length + 4;
            float sz = 66f, gap = 18f;
            // The width counts every category button plus four extras (terrain, editor, copy,
            // demolish) whether or not the editor button is shown, and 60 is added as slack
            // on top. With 5 categories, n = 9: 9*66 + 8*18 = 738, plus 60.
            float width = n * sz + (n - 1) * gap + 60f;
            // Centred horizontally. In portrait the bar's top sits at the fraction PortraitBarY of
            // the screen height; otherwise it sits 60 px above the bottom edge.
            Rect bar = Reg(new Rect((UI.W - width) / 2f, UI.Portrait ? UI.H * PortraitBarY : UI.H - 60f, width, 50f));
            Name("buildbar", bar);
            UI.Frame(bar);
            // The 66 px buttons start 30 px above the bar's top edge, so they stick out of the 50
            // px frame.
            float x = bar.x + 30f, y = bar.y - 30f;
            for (int i = 0; i < Cats.Length; i++)
            {
                string c = Cats[i];
                Rect r = Reg(new Rect(x, y, sz, sz)); Name("cat:" + c, r);
                bool hot = tab == c;
                // Clicking the open category closes it. Switching or closing also resets the
                // blueprint scroll and clears keyboard focus.
                if (UI.RoundButton(r, CatIcon(c), hot))
                { tab = hot ? null : c; bpScroll = Vector2.zero; UnityEngine.GUIUtility.keyboardControl = 0; }
                // Only closed categories show a hover tip. Blueprints adds the count of imported
                // builds.
                if (UI.Hover(r) && !hot) tip = "<b>" + c + "</b>" + (c == "Blueprints" ? "\n" + Imports.All.Count + " imported builds" : "");
                x += sz + gap;
            }
            Rect btn = Reg(new Rect(x, y, sz, sz));
            Name("btn:terrain", btn);
            bool lit = tab == "Terrain";
            // The terrain button also stays lit while the brush or zone tool is active, even after
            // its tray is closed.
            if (UI.RoundButton(btn, Icons.Item("Hoe"), lit || tool == Tool.Brush || tool == Tool.Zone))
            { tab = lit ? null : "Terrain"; UnityEngine.GUIUtility.keyboardControl = 0; }
            if (UI.Hover(btn) && !lit) tip = "<b>Terrain</b>\nRaise, lower, smooth and flatten the ground, or let your Vikings level a village zone.";
            x += sz + gap;
            // The world-edit button is drawn only when the CreatorOn setting is set. When it is
            // hidden, the copy and demolish buttons move one slot left.
            if (Plugin.CreatorOn.Value)
            {
                Rect ed = Reg(new Rect(x, y, sz, sz));
                Name("btn:editor", ed);
                // The first non-null sprite among the three item icons is used.
                Sprite csd = Icons.Item("SledgeStagbreaker") ?? Icons.Item("SledgeIron") ?? Icons.Item("Hammer");
                if (UI.RoundButton(ed, csd, false))
                { tab = null; UnityEngine.GUIUtility.keyboardControl = 0; CrToggle(); }
                if (UI.Hover(ed)) tip = "<b>World Edit  (" + Plugin.CreatorKey.Value + ")</b>\nAll world editing tools: terrain brushes, rivers, lakes, forests, fences, paths, houses and more.";
                x += sz + gap;
            }
            Rect copy = Reg(new Rect(x, y, sz, sz));
            Name("btn:copy", copy);
            // Copy is lit while dragging a copy area, or while pasting a copy that is not a move.
            // Clicking it while lit returns to Tool.None.
            bool cOn = tool == Tool.CopyArea || (tool == Tool.Paste && clip != null && !clip.Move);
            if (UI.RoundButton(copy, null, cOn, UI.Copy, UI.Gold)) SetTool(cOn ? Tool.None : Tool.CopyArea);
            if (UI.Hover(copy)) tip = "<b>Copy</b>   <color=#b3b0a3>(Ctrl+C)</color>\nDrag out an area to copy all buildings and roads in it, then place the copy anywhere.\n\n<color=#b3b0a3>C over a building: copy just that one\nV over a building: move it\nCtrl+V: place the last copy again</color>";
            x += sz + gap;
            Rect del = Reg(new Rect(x, y, sz, sz));
            Name("btn:demolish", del);
            if (UI.RoundButton(del, null, tool == Tool.Demolish, UI.Cross, UI.Red)) SetTool(tool == Tool.Demolish ? Tool.None : Tool.Demolish);
            if (UI.Hover(del)) tip = "<b>Demolish</b>   <color=#b3b0a3>(Del)</color>\nClick a building or a road tile.\nHalf the construction cost is refunded.";
            // The Editor tool is dropped on any frame where the World Editor tab isn't open.
            if (tool == Tool.Editor && tab != "World Editor") SetTool(Tool.None);
            // Every frame starts trays 40 px above the bar. Each tray then stacks upward from this
            // value.
            trayTop = bar.y - 40f;
            if (tab == null) return;
            // Only the blueprint tray keeps keyboard focus, for its search field. Any other tab
            // clears it every frame.
            if (tab != "Blueprints" && UnityEngine.GUIUtility.keyboardControl != 0) UnityEngine.GUIUtility.keyboardControl = 0;
            // A World Editor tab closes itself at once. Any other unmatched name falls to the
            // building tray, which lists the definitions whose Category equals tab.
            if (tab == "Blueprints") DrawBlueprintTray();
            else if (tab == "Roads") DrawRoadTray();
            else if (tab == "Terrain") DrawTerrainTray();
            else if (tab == "World Editor") { tab = null; }
            else DrawBuildingTray();
        }

        /// <summary>
        /// Sizes, frames and titles a tray for count cards of cw by ch, set directly above trayTop,
        /// then moves trayTop to the tray's top. Columns are clamped to 1..5 in portrait and 1..8
        /// otherwise. For 11 cards of 116x150 in landscape: cols 8, rows 2, width 8*116+7*10+44 =
        /// 1042, height 2*150+10+76 = 386. With count 0, cols is 1, rows 0 and height 66.
        /// </summary>
        Rect Tray(int count, float cw, float ch, string title, out int cols)
        {
            float gap = 10f, pad = 22f;
            cols = Mathf.Clamp(count, 1, UI.Portrait ? 5 : 8);
            int rows = Mathf.CeilToInt((float)count / cols);
            float width = cols * cw + (cols - 1) * gap + pad * 2;
            float height = rows * ch + (rows - 1) * gap + 76f;
            // Callers must place their cards from r.x+22 and r.y+58, stepping by the card size
            // plus the 10 px gap, to match this padding and the 76 px header allowance.
            Rect r = Reg(new Rect((UI.W - width) / 2f, trayTop - height, width, height));
            UI.Frame(r);
            UI.TextShadow(new Rect(r.x, r.y + 9f, r.width, 28f), title, UI.HeadC);
            UI.Divider(r.x + 30f, r.y + 44f, r.width - 60f);
            trayTop = r.y;
            return r;
        }

        void DrawBuildingTray()
        {
            var items = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(Defs.All, d => d.Category == tab));
            int cols;
            // The Military tray also holds the wall cards, after the buildings. They are counted
            // in the tray size, and DrawWallCards is told to start at index items.Length.
            bool walls = tab == "Military";
            Rect r = Tray(items.Length + (walls ? Walls.All.Length : 0), 116f, 150f, tab, out cols);
            for (int i = 0; i < items.Length; i++)
            {
                BDef d = items[i];
                // Row-major grid with a 126 px step (116 + 10 gap) and a 160 px step (150 + 10).
                // Index 9 with 8 columns lands in column 1, row 1.
                Rect c = new Rect(r.x + 22f + (i % cols) * 126f, r.y + 58f + (i / cols) * 160f, 116f, 150f);
                BuildCard(c, d);
            }
            if (walls) DrawWallCards(r, items.Length, cols, 116f, 150f);
        }

        /// <summary>
        /// Built on first use and cached in a static field. It is a copy of the small centred style
        /// with word wrap on.
        /// </summary>
        static GUIStyle WrapC
        { get { if (wrapC == null) wrapC = new GUIStyle(UI.SmallC) { wordWrap = true, alignment = TextAnchor.UpperCenter }; return wrapC; } }
        /// <summary>
        /// Same lazy cache, left-aligned, used for descriptions and tooltips.
        /// </summary>
        static GUIStyle WrapL
        { get { if (wrapL == null) wrapL = new GUIStyle(UI.Small) { wordWrap = true, alignment = TextAnchor.UpperLeft }; return wrapL; } }

        /// <summary>
        /// One building card. It is highlighted when it is the definition being placed. A locked
        /// card shows its icon at 30% alpha and a grey name, and shows its tier's unlock name where
        /// the cost would be.
        /// </summary>
        void BuildCard(Rect r, BDef d)
        {
            Name("card:" + d.Type.ToString(), r);
            bool unlocked = Defs.Unlocked(d);
            bool lit = tool == Tool.Place && selected == d;
            bool hot = UI.Hover(r);
            UI.Nine(r, lit ? UI.SlotOn : (hot ? UI.SlotHi : UI.Slot), 9);
            UI.Icon(new Rect(r.x + (r.width - 62) / 2, r.y + 10, 62, 62), Icons.Piece(d.Anchor), unlocked ? 1 : 0.3f);
            GUI.Label(new Rect(r.x + 6, r.y + 76, r.width - 12, 40), unlocked ? d.Name : "<color=#b3b0a3>" + d.Name + "</color>", WrapC);
            if (unlocked)
            {
                Dictionary<string, int> cost = Economy.CostOf(d);
                // An empty cost dictionary is shown as free rather than as an empty row.
                if (cost.Count == 0) UI.Text(new Rect(r.x, r.y + 120, r.width, 20), "<color=#9ee377>free</color>", UI.TinyC);
                else UI.CostRow(r.x + 10, r.y + 121, cost, 18f, UI.Tiny);
            }
            else UI.Text(new Rect(r.x, r.y + 120, r.width, 20), "<color=#ff7a62>" + Defs.UnlockNames[d.Tier] + "</color>", UI.TinyC);
            // Hovering sets tipDef and the card rect, so DrawTooltip shows the full building tip
            // aligned over this card instead of the plain tip.
            if (hot) { tipDef = d; tipAnchor = r; }
            // Clicking the card that is being placed cancels placement. Clicking any other card
            // selects it.
            if (UI.Click(r)) { if (lit) CancelPlacement(); else Select(d); }
        }

        void DrawRoadTray()
        {
            int cols;
            Rect r = Tray(Roads.All.Length, 116f, 132f, "Roads", out cols);
            // The width stepper is shown only with the grid off.
            if (!Plugin.GridOn.Value)
            {
                // The stepper reports the width of the current road when it has Ops; otherwise it
                // uses the fourth entry of Roads.All.
                Roads.RDef def = road != null && road.Ops != null ? road : Roads.All[3];
                float cur = Roads.FreeRadius(def) * 2f;
                Rect n = new Rect(r.xMax - 178, r.y + 11, 26, 24), p = new Rect(r.xMax - 52, r.y + 11, 26, 24);
                Name("road:narrower", n); Name("road:wider", p);
                UI.Nine(n, UI.Hover(n) ? UI.SlotHi : UI.Slot, 6);
                UI.Text(n, "–", UI.SmallC);
                UI.Nine(p, UI.Hover(p) ? UI.SlotHi : UI.Slot, 6);
                UI.Text(p, "+", UI.SmallC);
                UI.Text(new Rect(n.xMax, r.y + 11, p.x - n.xMax, 24), "Width " + cur.ToString("0.#") + " m", UI.SmallC);
                // RoadWidthStep works on the road field. The field is set to def for the call and
                // then restored, so the width changes without switching the selected road.
                if (UI.Click(n)) { Roads.RDef save = road; road = def; RoadWidthStep(-1); road = save; }
                if (UI.Click(p)) { Roads.RDef save = road; road = def; RoadWidthStep(1); road = save; }
                if (UI.Hover(n) || UI.Hover(p)) tip = "<b>Road width</b>\nFor dirt tracks, paved roads and meadow painted without the grid. Keys: [ and ].";
            }
            for (int i = 0; i < Roads.All.Length; i++)
            {
                Roads.RDef d = Roads.All[i];
                // Road cards step 142 px vertically, which is their 132 px height plus the 10 px
                // gap.
                Rect c = new Rect(r.x + 22f + (i % cols) * 126f, r.y + 58f + (i / cols) * 142f, 116f, 132f);
                Name("road:" + i, c);
                bool lit = tool == Tool.Road && road == d;
                bool hot = UI.Hover(c);
                UI.Nine(c, lit ? UI.SlotOn : (hot ? UI.SlotHi : UI.Slot), 9);
                UI.Icon(new Rect(c.x + (c.width - 56f) / 2, c.y + 10, 56f, 56f), Icons.Item(d.Icon), 1);
                GUI.Label(new Rect(c.x + 6, c.y + 70, c.width - 12, 36), d.Name, WrapC);
                if (d.CostItem != null)
                    UI.CostRow(c.x + 14, c.y + 104, new Dictionary<string, int> { { d.CostItem, d.CostPerTile } }, 18f, UI.Tiny);
                else UI.Text(new Rect(c.x, c.y + 104, c.width, 20), "<color=#9ee377>free</color>", UI.TinyC);
                // The hint line depends on the mode. A road with Ops and the grid off is painted
                // freehand. Area roads take two corners. Any other road takes a start and an end,
                // plus a G hint when it has Ops.
                if (hot)
                    tip = "<b>" + d.Name + "</b>\n" + d.Desc + (d.CostItem != null ? "\n\nCost: " + d.CostPerTile + " " + Defs.Nice(d.CostItem) + " per 2 m tile" : "")
                        + "\n\n<color=#b3b0a3>" + (d.Ops != null && !Plugin.GridOn.Value ? "Grid off: hold the left mouse button and paint. " + In.SizeKeys + " changes the width. G: back to the grid."
                            : d.Area ? "Click two corners of the area." : "Click a start point, then the end. Turns corners automatically." + (d.Ops != null ? " G: paint freely without the grid." : "")) + "</color>";
                if (UI.Click(c)) { if (lit) SetTool(Tool.None); else SelectRoad(d); }
            }
        }

        /// <summary>
        /// A fixed tray, unlike Tray, capped at 900x520 or 55% of the screen height. It holds a
        /// search box, a two-column list of the player's layouts and a grid of community builds,
        /// all inside one scroll view.
        /// </summary>
        void DrawBlueprintTray()
        {
            float width = Mathf.Min(900f, UI.W - 80f);
            float height = Mathf.Min(520f, UI.H * 0.55f);
            Rect r = Reg(new Rect((UI.W - width) / 2f, trayTop - height, width, height));
            trayTop = r.y;
            UI.Frame(r);
            UI.TextShadow(new Rect(r.x + 28f, r.y + 10f, 500f, 28f), "Blueprints  <size=14><color=#b3b0a3>" + Layouts.All.Count + " layouts  ·  " + Imports.Unique.Count
                + " community builds</color></size>", UI.Head);
            GUI.SetNextControlName("anno_bp_search");
            Rect sr = new Rect(r.xMax - 290, r.y + 12, 262, 28);
            if (UI.Button(new Rect(sr.x - 196, sr.y, 186, 28), "Gallery & get more", false, true))
                BpbShow("mine");
            // Null is read as empty, and input is limited to 40 characters.
            bpSearch = GUI.TextField(sr, bpSearch ?? "", 40, UI.Field);
            // The placeholder text shows only when the field is empty and nothing has keyboard
            // focus.
            if (string.IsNullOrEmpty(bpSearch) && UnityEngine.GUIUtility.keyboardControl == 0)
                UI.Text(new Rect(sr.x + 10, sr.y, sr.width, sr.height), "<color=#b3b0a3>Search...</color>", UI.Small);
            // A mouse press anywhere outside the search field drops keyboard focus.
            if (Event.current.type == EventType.MouseDown && !sr.Contains(Event.current.mousePosition)) UnityEngine.GUIUtility.keyboardControl = 0;
            UI.Divider(r.x + 30, r.y + 50, r.width - 60);
            // Both lists are filtered by a case-insensitive substring match on the name. With an
            // empty search, the full lists are used as they are.
            var list = string.IsNullOrEmpty(bpSearch) ? Imports.Unique : System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(Imports.Unique, b => b.Name.IndexOf(bpSearch, System.StringComparison.OrdinalIgnoreCase) >= 0));
            var mine = string.IsNullOrEmpty(bpSearch) ? Layouts.All : System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(Layouts.All, l => l.Name.IndexOf(bpSearch, System.StringComparison.OrdinalIgnoreCase) >= 0));
            Rect vp = new Rect(r.x + 20, r.y + 62, r.width - 40, r.height - 78);
            // The empty message checks the unfiltered totals. A search with no hits shows an empty
            // grid instead.
            if (Imports.All.Count == 0 && Layouts.All.Count == 0)
            {
                GUI.Label(vp, "No blueprints yet. Put .blueprint / .vbuild files into the blueprint folder (Gallery & get more > Open folder) and reload. Copied groups can be saved here as layouts.", WrapL);
                return;
            }
            int cols = 2;
            float cw = (vp.width - 24 - (cols - 1) * 10) / cols;
            // At least 3 columns for community builds. More fit once the width passes 200 per
            // column. The 24 px leaves room for the scrollbar.
            int cols2 = Mathf.Max(3, Mathf.FloorToInt((vp.width - 24) / 200f));
            // Cards keep a 1.6:1 picture plus 48 px of text. For a viewport 860 wide: cols2 =
            // max(3, 836/200 -> 4) = 4, cw2 = (836-30)/4 = 201.5, ch2 ≈ 173.9.
            float cw2 = (vp.width - 24 - (cols2 - 1) * 10) / cols2, ch2 = cw2 / 1.6f + 48;
            int rows = Mathf.CeilToInt((float)mine.Count / cols);
            int rows2 = Mathf.CeilToInt((float)list.Count / cols2);
            // The community section starts below the layout heading (28), 52 px per layout row and
            // 8 px of space. With 3 layouts that gives rows 2 and top2 140; the heading adds 28,
            // so top3 is 168.
            float top2 = mine.Count > 0 ? 28f + rows * 52f + 8f : 0f;
            float top3 = top2 + (mine.Count > 0 ? 28f : 0f);
            // The content height reserves at least one card row even when nothing matches.
            Rect content = new Rect(0, 0, vp.width - 24, top3 + Mathf.Max(1, rows2) * (ch2 + 10));
            bpScroll = GUI.BeginScrollView(vp, bpScroll, content);
            if (mine.Count > 0)
            {
                UI.Text(new Rect(0, 0, content.width, 24), "<color=#f5d07a>Your layouts</color>", UI.Small);
                for (int i = 0; i < mine.Count; i++)
                {
                    // Coordinates inside the scroll view are relative to the content, not the
                    // screen.
                    Rect c = new Rect((i % cols) * (cw + 10), 28f + (i / cols) * 52, cw, 46);
                    var layout = mine[i];
                    bool hot = c.Contains(Event.current.mousePosition);
                    UI.Nine(c, hot ? UI.SlotHi : UI.Slot, 9);
                    UI.Tex(new Rect(c.x + 12, c.y + 13, 20, 20), UI.Copy, UI.Gold);
                    UI.Text(new Rect(c.x + 40, c.y + 4, c.width - 50, 22), layout.Name, UI.Small);
                    UI.Text(new Rect(c.x + 40, c.y + 24, c.width - 50, 18), layout.Buildings + " buildings  ·  " + layout.Roads + " road tiles", UI.Tiny);
                    if (UI.Click(c)) LoadLayout(layout);
                }
                UI.Text(new Rect(0, top2, content.width, 24), "<color=#f5d07a>Community builds</color>", UI.Small);
            }
            for (int i = 0; i < list.Count; i++)
            {
                Rect c = new Rect((i % cols2) * (cw2 + 10), top3 + (i / cols2) * (ch2 + 10), cw2, ch2);
                // Cards wholly above or below the visible window, judged by the scroll offset, are
                // skipped and not drawn.
                if (c.yMax < bpScroll.y || c.y > bpScroll.y + vp.height) continue;
                ImportedBP b = list[i];
                // Lit while placing the wrapper definition that points at this imported build.
                bool lit = tool == Tool.Place && selected != null && selected.Import == b;
                // The label shows free under FreeBuild. Otherwise a parsed build shows its wood
                // cost, and an unparsed one shows its count of piece lines.
                string cost = DevTools.FreeBuild ? "free" : (b.Parsed ? b.Cost + " wood" : b.PieceLines + " pieces");
                // The age is the lowest one needed for the build's plan. It turns red with "needs"
                // when it is above the current age.
                if (b.Parsed) { int a = Ages.MinAge(Imports.FreePlan(b)); cost += "  ·  " + (a > Ages.Current ? "<color=#ff7a62>needs Age " + Ages.Roman[a] + "</color>" : "Age " + Ages.Roman[a]); }
                // When BpCard returns true, a throwaway definition with BType.None that wraps the
                // import is selected. If this build is already being placed, placement is
                // cancelled instead.
                if (BpCard(c, b, lit, cost + (b.Skipped > 0 ? "  ·  " + b.Skipped + " unknown" : "")))
                {
                    if (lit) CancelPlacement();
                    else Select(new BDef { Type = BType.None, Name = b.Name, Import = b, Desc = "Blueprint", Category = "Blueprints" });
                }
            }
            GUI.EndScrollView();
        }

        void DrawTooltip()
        {
            // A building tip set by a hovered card wins over the plain text tip.
            if (tipDef != null) { DrawBuildTip(tipDef); return; }
            if (tip == null) return;
            Vector2 m = Event.current.mousePosition;
            // The height comes from the text wrapped at 298 px plus 26 px of padding.
            float w = 330f, h = WrapL.CalcHeight(new GUIContent(tip), w - 32) + 26f;
            Rect r = new Rect(m.x + 20, m.y + 18, w, h);
            // The tip normally sits below and right of the cursor. It flips to the left or above
            // when it would come within 8 px of the screen edge.
            if (r.xMax > UI.W - 8) r.x = m.x - w - 12;
            if (r.yMax > UI.H - 8) r.y = m.y - h - 12;
            UI.Frame(r);
            GUI.Label(new Rect(r.x + 16, r.y + 13, w - 32, h - 20), tip, WrapL);
        }

        /// <summary>
        /// The height is summed before drawing, one term per section, in the order the sections are
        /// drawn: house 120, workforce 44, production 72, locked 30. A section added below needs a
        /// matching term here, or it spills out of the frame.
        /// </summary>
        void DrawBuildTip(BDef d)
        {
            bool unlocked = Defs.Unlocked(d);
            Dictionary<string, int> cost = Economy.CostOf(d);
            float w = 360f, descH = WrapL.CalcHeight(new GUIContent(d.Desc), w - 36f);
            float h = 48 + descH + 22 + 50;
            if (d.IsHouse) h += 120;
            if (d.Job != Job.None) h += 44f;
            if (d.Seconds > 0 || Gathers(d).Length > 0) h += 72;
            if (!unlocked) h += 30;
            // Centred on the hovered card and clamped 10 px inside the screen, 16 px above the top
            // of the highest tray.
            Rect r = new Rect(Mathf.Clamp(tipAnchor.center.x - w / 2, 10, UI.W - w - 10), trayTop - h - 16, w, h);
            UI.Frame(r);
            float x = r.x + 18, y = r.y + 12, cw = w - 36;
            UI.TextShadow(new Rect(x, y, cw, 28), d.Name, UI.Head);
            y += 32;
            GUI.Label(new Rect(x, y, cw, descH), "<i>" + d.Desc + "</i>", WrapL);
            y += descH + 10;
            UI.Divider(x, y, cw);
            y += 12;
            UI.Text(new Rect(x, y, cw, 18), "Construction cost", UI.Tiny);
            y += 20;
            if (cost.Count == 0) UI.Text(new Rect(x, y, cw, 24), "<color=#9ee377>free</color>", UI.Small);
            else UI.CostRow(x, y, cost, 24f, UI.Small);
            y += 30;
            if (d.IsHouse)
            {
                UI.Text(new Rect(x, y, cw, 18), "Residents", UI.Tiny);
                y += 20;
                UI.Icon(new Rect(x, y, 28, 28), Icons.Item(TierItem(d.HouseTier)), 1);
                UI.Text(new Rect(x + 36, y, cw, 28), "Up to " + d.Capacity + " " + Defs.TierNames[d.HouseTier] + "  ·  " + Defs.Tax[d.HouseTier] + " coins each per minute", UI.Small);
                y += 38;
                UI.Text(new Rect(x, y, cw, 18), "Needs", UI.Tiny);
                y += 20;
                float nx = x;
                // One slot per need, each showing the first item that can fill it.
                foreach (Need n in Defs.Needs[d.HouseTier]) { UI.GoodSlot(new Rect(nx, y, 36, 36), Icons.Item(n.Items[0]), "", 0, false); nx += 42; }
                y += 42;
            }
            if (d.Job != Job.None)
            {
                UI.Text(new Rect(x, y, cw, 18), "Workforce", UI.Tiny);
                y += 18;
                UI.Icon(new Rect(x, y, 24, 24), Icons.Item(TierItem(d.WorkerTier)), 1);
                UI.Text(new Rect(x + 32, y, cw, 24), "1 " + Single(d.WorkerTier), UI.Small);
                y += 26;
            }
            if (d.Seconds > 0 || Gathers(d).Length > 0)
            {
                UI.Text(new Rect(x, y, cw, 18), d.Seconds > 0 ? "Production" : "Gathers", UI.Tiny);
                y += 20;
                ChainRow(d, x, y, 40, false);
                y += 50;
            }
            if (!unlocked) UI.Text(new Rect(x, y, cw, 24), "<color=#ff7a62>Unlocks " + Defs.UnlockNames[d.Tier] + "</color>", UI.Small);
        }

        /// <summary>
        /// Draws the inputs, an arrow, the outputs and the cycle time for producers (Seconds &gt;
        /// 0), taken from recipe when one is given. Otherwise it draws the gathered items. Returns
        /// x after the last slot, which leaves out the trailing time text.
        /// </summary>
        float ChainRow(BDef d, float x, float y, float s, bool stock, Recipe recipe = null)
        {
            if (d.Seconds > 0)
            {
                var ins = recipe != null ? recipe.In : d.In;
                var outs = recipe != null ? recipe.Out : d.Out;
                foreach (Need n in ins)
                {
                    int have = Economy.CountAny(n.Items);
                    Rect c = new Rect(x, y, s, s);
                    // In stock mode each input shows the best available item, its stock count and
                    // a 1 or -1 state for enough or short. Hovering it gives a tip with the
                    // breakdown and the buildings that make it.
                    UI.GoodSlot(c, Icons.Item(stock ? BestItem(n.Items) : n.Items[0]), n.Amount.ToString(), stock ? (have >= n.Amount ? 1 : -1) : 0, false);
                    if (stock)
                    {
                        UI.Text(new Rect(x - 6, y + s + 2, s + 12, 16), have + " in stock", UI.TinyC);
                        if (UI.Hover(c))
                        {
                            string mb = MadeBy(n.Items);
                            tip = "<b>" + n.Label + "</b>  <color=#b3b0a3>" + n.Amount + " per batch</color>\n" + Breakdown(n.Items)
                                + (mb != null ? "\n<color=#b3b0a3>Comes from: " + mb + "</color>" : "");
                        }
                    }
                    x += s + 8;
                }
                // The arrow is drawn only when there are inputs, so a producer with no inputs
                // shows just its outputs.
                if (ins.Count > 0) { UI.Tex(new Rect(x, y + s / 2 - 12, 24, 24), UI.Arrow, UI.Gold); x += 32; }
                foreach (var kv in outs)
                {
                    Rect c = new Rect(x, y, s, s);
                    Sprite icon = Icons.Item(kv.Key);
                    int amt = kv.Value;
                    UI.GoodSlot(c, icon, amt.ToString(), 0, true);
                    x += s + 8;
                }
                UI.Text(new Rect(x + 4, y, 120, s), "every " + d.Seconds.ToString("F0") + " s", UI.Tiny);
                return x;
            }
            foreach (string it in Gathers(d)) { UI.GoodSlot(new Rect(x, y, s, s), Icons.Item(it), "", 0, true); x += s + 8; }
            return x;
        }

        /// <summary>
        /// The buildings that make or gather any of the items, under any of their recipes, as one
        /// comma-separated line; null when none does.
        /// </summary>
        static string MadeBy(string[] items)
        {
            var names = new List<string>();
            foreach (BDef d in Defs.All)
            {
                // Definitions that share a name are listed once. The inner break stops at the
                // first matching item.
                if (names.Contains(d.Name)) continue;
                foreach (string o in System.Linq.Enumerable.Concat(Recipes.AllOut(d), Gathers(d)))
                    if (System.Array.IndexOf(items, o) >= 0) { names.Add(d.Name); break; }
            }
            return names.Count > 0 ? string.Join(", ", names.ToArray()) : null;
        }

        /// <summary>
        /// Prunes stale selections first. The status strip for the player's own worker is drawn on
        /// its own. Then exactly one panel is shown, in priority order: road levelling, merchant,
        /// ship, foreign squad, own squad, single building, mixed selection. With nothing selected,
        /// panelRect is set to zero.
        /// </summary>
        void DrawPanel()
        {
            selBuildings.RemoveAll(b => b == null || !b.Valid);
            selTrees.RemoveAll(t => t == null);
            if (PlayerWorker.Busy)
            {
                Rect ps = Reg(new Rect(UI.W - 350, 84, 334, 48));
                UI.Frame(ps);
                UI.Icon(new Rect(ps.x + 12, ps.y + 10, 28, 28), Icons.Item("AxeStone"), 1);
                UI.Text(new Rect(ps.x + 48, ps.y, 200, ps.height), "<color=#f5d07a>Your Viking</color>  " + PlayerWorker.StateText, UI.Small);
                if (UI.Button(new Rect(ps.xMax - 72, ps.y + 11, 60, 26), "Stop", false, true)) PlayerWorker.Stop(true);
            }
            if (tool == Tool.Road && road != null && road.Level) { LevelPanel(); return; }
            if (merchantOpen) { MerchantPanel(); return; }
            if (selShip != 0) { ShipPanel(); return; }
            selSoldiers.RemoveAll(s => s == null || !s.Valid);
            // The foreign squad panel appears only when nothing else is selected. Own soldiers
            // take over once buildings and trees are empty.
            if (ForeignSquadSelected && selSoldiers.Count == 0 && selBuildings.Count == 0 && selTrees.Count == 0) { ForeignSquadPanel(); return; }
            if (selSoldiers.Count > 0 && selBuildings.Count == 0 && selTrees.Count == 0) { SquadPanel(); return; }
            if (selBuildings.Count == 1 && selTrees.Count == 0) ObjectMenu(selBuildings[0]);
            else if (selBuildings.Count > 0 || selTrees.Count > 0) SelectionMenu();
            else panelRect = Rect.zero;
            // The stashes are cleared only when this line is reached, so never while one of the
            // earlier panels returns first.
            if (selBuildings.Count == 0 && selTrees.Count == 0) { selStashB.Clear(); selStashT.Clear(); }
        }

        /// <summary>
        /// Finds the first live settler whose HutBid matches the building and whose job is not
        /// Walker. Returns its GameObject, or null when none matches.
        /// </summary>
        GameObject WorkerGo(AnnoBuilding b)
        {
            int bid = b.Bid;
            Settler s = System.Linq.Enumerable.FirstOrDefault(Settler.All, x => x != null && x.HutBid == bid && x.Job != Job.Walker);
            return s != null ? s.gameObject : null;
        }

        /// <summary>
        /// Certain building types get fixed labels. Everything else shows its category, plus the
        /// worker tier when it has a job.
        /// </summary>
        static string Subtitle(BDef d)
        {
            if (d.IsHouse) return "Residence  ·  " + Defs.TierNames[d.HouseTier];
            if (d.Type == BType.Lager) return "Logistics";
            if (d.Type == BType.Kaserne) return "Military  ·  Spearmen";
            if (d.Type == BType.Taverne) return "Military  ·  Heroes";
            if (d.Type == BType.Spaeherhuette) return "Military  ·  Scouts";
            if (d.Type == BType.Skaldenfeuer) return "Public  ·  Knowledge";
            if (d.Type == BType.Hafen) return "Harbor  ·  Sea trade";
            if (d.Type == BType.Wachturm) return "Military  ·  Archers";
            if (d.Type == BType.Werft) return "Harbor  ·  Shipbuilding";
            if (d.Type == BType.Expeditionshalle) return "Military  ·  Expeditions";
            return d.Category + (d.Job != Job.None ? "  ·  " + Single(d.WorkerTier) + " workforce" : "");
        }
    }
}
