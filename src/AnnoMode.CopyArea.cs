/*
 * Implements the copy, move, paste and area-drag tools of AnnoMode, along with remote entry points
 * and a browser tab for community builds. Building sets from hotkeys, remote calls or a two-corner
 * drag all go through CopyBuildings, which captures each primary building and stores its offset
 * from a grid-snapped anchor in a Clip; StartPaste then holds that clip in the shared clip field
 * until EndPaste clears it. The area centres used by the drag and by RemoteCopyArea are cached by
 * EnterCopyArea, which must run before either reads areaCenters. The village-zone drag uses the
 * same two-click pattern as the area copy, but charges wood.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValheimAnno
{
    public partial class AnnoMode : MonoBehaviour
    {
        /// <summary>
        /// Draws the online tab from BpOnline state: a search field, order tabs, a pager and a
        /// scrolling card grid. Every search, order change or page change reloads through VhLoad
        /// and resets the scroll to the top.
        /// </summary>
        void DrawBpValheimians(Rect body)
        {
            GUI.SetNextControlName("bpb_vh");
            var q = new Rect(body.x, body.y, 240f, 28f);
            vhSearchField = GUI.TextField(q, vhSearchField ?? "", 40, UI.Field);
            // bpbTyping is set while the field has focus and is never cleared in this method.
            bool typing = GUI.GetNameOfFocusedControl() == "bpb_vh";
            if (typing) bpbTyping = true;
            if (string.IsNullOrEmpty(vhSearchField) && !typing)
                UI.Text(new Rect(q.x + 10f, q.y, q.width, q.height), "<color=#b3b0a3>Search valheimians.com...</color>", UI.Small);
            // Enter only counts while the search field has focus and on a KeyDown event, so
            // pressing Enter elsewhere does not start a search.
            bool enter = typing && Event.current.type == EventType.KeyDown
                && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter);
            if (UI.Button(new Rect(q.xMax + 6f, q.y, 70f, 28f), "Search") || enter)
            {
                BpOnline.VhQuery = vhSearchField ?? "";
                BpOnline.VhLoad(1);
                bpbScroll = Vector2.zero;
                // Dropping keyboard focus ends typing once a search has been sent.
                GUIUtility.keyboardControl = 0;
            }
            float x = q.xMax + 90f;
            foreach (var s in VhOrders)
            {
                // Each order gets a tab sized to its label.
                float tw = UI.Small.CalcSize(new GUIContent(s[1])).x + 26f;
                // Each VhOrders entry is a pair: s[0] is the order value and s[1] is the label.
                // Clicking the tab that is already active does not reload anything.
                if (BpTab(new Rect(x, q.y, tw, 28f), s[1], BpOnline.VhOrder == s[0]) && BpOnline.VhOrder != s[0])
                { BpOnline.VhOrder = s[0]; BpOnline.VhLoad(1); bpbScroll = Vector2.zero; }
                x += tw + 6f;
            }
            // Pages assume 25 results each, with the total rounded up and never below 1. For
            // example, 51 results give 3 pages, and 0 results give 1.
            int pages = Mathf.Max(1, Mathf.CeilToInt(BpOnline.VhTotal / 25f));
            var pg = new Rect(body.xMax - 190f, q.y, 190f, 28f);
            // The last argument depends on whether a page exists in that direction, so Prev is
            // tied to page > 1 and Next to page < pages.
            if (UI.Button(new Rect(pg.x, pg.y, 34f, 28f), "<", false, BpOnline.VhPage > 1)) { BpOnline.VhLoad(BpOnline.VhPage - 1); bpbScroll = Vector2.zero; }
            UI.Text(new Rect(pg.x + 34f, pg.y, 122f, 28f), "Page " + BpOnline.VhPage + " / " + pages, UI.SmallC);
            if (UI.Button(new Rect(pg.xMax - 34f, pg.y, 34f, 28f), ">", false, BpOnline.VhPage < pages)) { BpOnline.VhLoad(BpOnline.VhPage + 1); bpbScroll = Vector2.zero; }
            // The grid leaves 40 px at the top for the header row and 30 px at the bottom, where
            // the footer note is drawn at grid.yMax + 4.
            var grid = new Rect(body.x, body.y + 40f, body.width, body.height - 70f);
            UI.Text(new Rect(body.x, grid.yMax + 4f, body.width, 24f), "<color=#b3b0a3>Builds by the community on valheimians.com. Get opens the build page in your browser: press Download there and it lands in your blueprints by itself.</color>", UI.Tiny);
            // "Loading" replaces the grid only while the list is empty, so a reload that still has
            // results keeps showing them.
            if (BpOnline.VhState == "loading" && BpOnline.VhList.Count == 0)
            { UI.Text(grid, "Loading...", UI.SmallC); return; }
            // The error state hides the grid. "Try again" reloads the page that was current.
            if (BpOnline.VhState == "error")
            {
                UI.Text(grid, "<color=#ff7a62>Can't reach valheimians.com right now.</color>", UI.SmallC);
                if (UI.Button(new Rect(grid.center.x - 60f, grid.center.y + 30f, 120f, 30f), "Try again"))
                    BpOnline.VhLoad(BpOnline.VhPage);
                return;
            }
            List<BpOnline.VhBuild> l = BpOnline.VhList;
            if (l.Count == 0) { UI.Text(grid, "<color=#b3b0a3>Nothing found.</color>", UI.SmallC); return; }
            // 20 px is reserved for the scrollbar, and there are always at least 2 columns. For
            // example, a grid 800 wide gives 780/250 → 3 columns, cw = (780 − 20)/3 ≈ 253, and ch
            // ≈ 253/1.6 + 84 ≈ 242.
            int cols = Mathf.Max(2, Mathf.FloorToInt((grid.width - 20f) / 250f));
            float cw = (grid.width - 20f - (cols - 1) * 10f) / cols;
            float ch = cw / 1.6f + 84f;
            // Rows round up, so a partial last row still gets its full height in the scroll view.
            int rows = Mathf.CeilToInt(l.Count / (float)cols);
            var view = new Rect(0, 0, grid.width - 20f, rows * (ch + 10f));
            bpbScroll = GUI.BeginScrollView(grid, bpbScroll, view);
            for (int i = 0; i < l.Count; i++)
            {
                var cell = new Rect((i % cols) * (cw + 10f), (i / cols) * (ch + 10f), cw, ch);
                // Cells are in scroll-view coordinates, so they are compared with the scroll
                // offset and skipped when they lie wholly outside the visible height.
                if (cell.yMax < bpbScroll.y || cell.y > bpbScroll.y + grid.height) continue;
                var b = l[i];
                UI.Nine(cell, UI.Hover(cell) ? UI.SlotHi : UI.Slot, 9);
                // The thumbnail height cw/1.6 is the same term used in ch, which leaves 84 px for
                // the text lines and the Get button.
                var im = new Rect(cell.x + 5f, cell.y + 5f, cell.width - 10f, cw / 1.6f);
                DrawThumb(im, BpOnline.Image(b.Image), "...");
                UI.Text(new Rect(cell.x + 8f, im.yMax + 3f, cell.width - 14f, 20f), b.Title, UI.Small);
                UI.Text(new Rect(cell.x + 8f, im.yMax + 22f, cell.width - 14f, 18f), "<color=#b3b0a3>by " + (b.Author ?? "?") + (string.IsNullOrEmpty(b.Subject) ? "" : "  ·  " + b.Subject) + "</color>", UI.Tiny);
                if (!string.IsNullOrEmpty(b.Downloads))
                    UI.Text(new Rect(cell.x + 8f, im.yMax + 40f, cell.width * 0.45f, 18f), "<color=#b3b0a3>" + b.Downloads + " downloads</color>", UI.Tiny);
                if (UI.Button(new Rect(cell.xMax - 96f, cell.yMax - 36f, 88f, 28f), "Get")) BpOnline.Open(b);
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// True while either Ctrl key is held.
        /// </summary>
        static bool Ctrl => In.Held(Key.LeftCtrl) || In.Held(Key.RightCtrl);

        /// <summary>
        /// Refreshes the centre cache, which also resets any drag in progress and shows the drag
        /// toast. It then picks the buildings whose centre x,z lies in r, with the Rect's y
        /// standing for world z, and passes r so the road tiles inside are copied too. The returned
        /// text describes whatever clip holds afterwards, or "nothing" when it is null.
        /// </summary>
        public string RemoteCopyArea(Rect r)
        {
            EnterCopyArea();
            // The same selection as the drag on screen; CopyBuildings adds the road tiles inside the rectangle.
            var hits = areaCenters.Where(kv => kv.Key != null && kv.Key.Valid && r.Contains(new Vector2(kv.Value.x, kv.Value.z))).Select(kv => kv.Key).ToList();
            CopyBuildings(hits, true, false, r);
            return clip != null ? Describe(clip) : "nothing";
        }

        /// <summary>
        /// Copies or moves a single building without roads. The reply is built the same way as in
        /// RemoteCopyArea.
        /// </summary>
        public string RemoteCopy(AnnoBuilding b, bool move)
        {
            if (b == null) return "no building";
            CopyBuildings(new List<AnnoBuilding> { b }, false, move);
            return clip != null ? Describe(clip) : "nothing";
        }
        /// <summary>
        /// Returns the primary of the building whose centre is nearest p on the ground plane,
        /// ignoring height. Only buildings strictly closer than max are considered, and the result
        /// is null when none are.
        /// </summary>
        public static AnnoBuilding NearestBuilding(Vector3 p, float max)
        {
            AnnoBuilding best = null; float bd = max;
            var done = new HashSet<int>();
            foreach (var a in AnnoBuilding.All) if (a != null && a.Valid)
            {
                // Group 0 means ungrouped. For any other group, only the first member met is
                // measured, and its primary stands for the whole group.
                if (a.Group != 0 && !done.Add(a.Group)) continue;
                var prim = Primary(a);
                HouseGen.CenterOf(prim, out Vector3 c, out _);
                c.y = 0;
                float d = (c - new Vector3(p.x, 0, p.z)).magnitude;
                if (d < bd) { bd = d; best = prim; }
            }
            return best;
        }

        /// <summary>
        /// Only sets the preview pivot and yaw; nothing is placed.
        /// </summary>
        public void RemotePreview(Vector3 p, float y) { remotePivot = p; pasteYaw = y; }
        public string RemotePaste(Vector3 p, float y)
        {
            if (clip == null) return "no clip";
            // Road-grid clips snap the pivot, which matches the grid anchor CopyBuildings measured
            // the offsets from.
            pastePivot = clip.OnRoadGrid ? Roads.Snap(p) : p;
            pasteYaw = y; pasteLastYaw = y;
            // The clip is held locally so the description still works if DoPaste clears the clip
            // field.
            var c = clip;
            DoPaste(false);
            return "pasted " + Describe(c) + " blocked=" + pasteBlocked;
        }
        public void RemoteEndTool() => SetTool(Tool.None);

        // Place one building by type + centre + yaw.
        public string RemoteBuild(BType t, Vector3 p, float yaw, int index = 0)
        {
            var def = Defs.Get(t);
            if (def == null) return "no such building";
            var choices = Imports.Choices(def, Ages.ForBuilding(def));
            // Picks the imported choice at index, clamped to the valid range; for example, with 3
            // choices an index of 7 uses choice 2. With no choices, a generated plan is used with
            // the fixed seed 12345.
            var plan = choices.Count > 0 ? choices[Mathf.Clamp(index, 0, choices.Count - 1)].Plan : HouseGen.Make(def, 12345);
            var rr = Quaternion.Euler(0, yaw, 0);
            float step = 0;
            // For coastal buildings, Coast.Find decides the yaw (replacing the given one) and the
            // step length used later for the dock. On failure its reason is returned.
            if (def.Coastal)
            {
                if (!Coast.Find(p, plan, def, false, out float s, out step, out string why1)) return "coast: " + why1;
                rr = Quaternion.Euler(0, s, 0);
            }
            var pos = new Vector3(p.x, def.Coastal ? Coast.Height(p, rr, plan) : HouseGen.TargetHeight(p, rr, plan), p.z);
            // The blocked and too-close checks run on the plan before the dock is added, so the
            // dock is not part of them.
            if (Blocked(plan, pos, rr)) return "blocked";
            string wasNear = Diplo.TooClose(pos, Mathf.Max(plan.HalfW, plan.HalfD));
            if (wasNear != null) return "too close to " + wasNear;
            if (def.Coastal) plan = Coast.WithDock(plan, def, step);
            // Placing a Lager while the economy has no warehouse yet also lays a village zone
            // around it, 9 m wider than its larger half-extent.
            if (def.Type == BType.Lager && !Economy.HasWarehouse)
                VillageZones.AroundFirstWarehouse(pos, Mathf.Max(plan.HalfW, plan.HalfD) + 9f);
            // The build runs as a coroutine, so this returns its message at once without waiting
            // for the build to finish.
            StartCoroutine(HouseGen.Build(plan, pos, rr, def.Name, def));
            if (def.Coastal) Plugin.Log("[Kueste] " + def.Name + " yaw " + rr.eulerAngles.y.ToString("F0") + " Steg " + step + " m, Hoehe " + pos.y.ToString("F1"));
            return "building " + def.Name + " (" + plan.Parts.Count + " parts, " + (choices.Count > 0 ? choices[Mathf.Clamp(index, 0, choices.Count - 1)].Label : "generated") + ", " + choices.Count + " choices)";
        }

        public string RemoteUpgradeAll()
        {
            // Grouped houses are reduced to distinct primaries. The ready count is taken before
            // UpgradeAll runs, so it reflects the state before upgrading.
            var primaries = AnnoBuilding.All.Where(b => b != null && b.Valid && b.Def.IsHouse).Select(Primary).Distinct().ToList();
            int ready = primaries.Count(ReadyToUpgrade);
            UpgradeAll(primaries);
            return primaries.Count + " houses, " + ready + " ready";
        }


        /// <summary>
        /// Handles the copy and move keys outside the paste, area-copy and editor tools. Ctrl
        /// combinations are checked first and return; bare C and V are only read while Ctrl is not
        /// held.
        /// </summary>
        void BuildHotkeys()
        {
            if (tool == Tool.Paste || tool == Tool.CopyArea || tool == Tool.Editor) return;
            if (Ctrl && In.Pressed(Key.C))
            {
                // Ctrl+C copies the selection, or without one starts an area copy.
                if (selBuildings.Count > 0) CopyBuildings(selBuildings, true, false);
                else SetTool(Tool.CopyArea);
                return;
            }
            if (Ctrl && In.Pressed(Key.V))
            {
                // lastClip only ever holds copies (moves are never stored in it), so Ctrl+V cannot
                // repeat a move.
                if (lastClip != null) StartPaste(lastClip);
                else Toast("Nothing copied yet");
                return;
            }
            if (Ctrl) return;
            // The hovered building wins; when nothing is hovered, a selection of exactly one
            // building stands in.
            var hover = hoverBuilding ?? (selBuildings.Count == 1 ? selBuildings[0] : null);
            if (In.Pressed(Key.C))
                // C copies, V moves: the hovered building, else the selection.
                if (tool == Tool.None || tool == Tool.Place)
                {
                    if (hover != null) { CancelPlacement(); CopyBuildings(new List<AnnoBuilding> { hover }, false, false); }
                    else if (selBuildings.Count > 1) CopyBuildings(selBuildings, true, false);
                }
            // Unlike C, V prefers a multi-building selection over the hovered building, and it
            // only works with no tool active.
            if (In.Pressed(Key.V) && tool == Tool.None)
            {
                if (selBuildings.Count > 1) CopyBuildings(selBuildings, false, true);
                else if (hover != null) CopyBuildings(new List<AnnoBuilding> { hover }, false, true);
            }
        }

        // Central copy: in = buildings (one, the selection, or a whole area drag). Roads come along when
        // withRoads is set and nothing is moved. Out with nothing usable = nothing happens.
        public void CopyBuildings(IEnumerable<AnnoBuilding> src, bool withRoads, bool move, Rect? area = null)
        {
            // Grouped parts collapse to their primary so each group is captured once. An empty
            // result is still accepted for an area copy with roads, so a roads-only area can be
            // copied.
            var prim = src.Where(b => b != null && b.Valid).Select(Primary).Distinct().ToList();
            if (prim.Count == 0 && !(area.HasValue && withRoads)) { Toast("Nothing to copy"); return; }
            // Measure every item first; the pivot comes from the bounds of all of them.
            var c = new Clip { Move = move };
            var measured = new List<KeyValuePair<AnnoBuilding, KeyValuePair<Blueprint, Vector4>>>();
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (var b in prim)
            {
                Vector3 cen; float yaw;
                Blueprint bp;
                // A building whose capture throws is skipped with a warning; the rest are still
                // copied.
                try { bp = HouseGen.Capture(b, move, out cen, out yaw); }
                catch (System.Exception e) { Plugin.Warn("Copy: " + e.Message); continue; }
                // A copy (not a move) of an upgradeable building at level 3 or higher uses the
                // first import choice instead of the captured blueprint.
                if (!move && Levels.Upgradeable(b.Def) && Levels.Of(b) >= 3)
                {
                    var choices = Imports.Choices(b.Def, Ages.ForBuilding(b.Def));
                    if (choices.Count > 0) bp = choices[0].Plan;
                }
                if (bp.Parts.Count == 0) continue;
                // The footprint radius includes the field for crop buildings. For example, HalfW
                // 4, HalfD 6 and FieldSize 5 give 6 + 6 = 12.
                float r = Mathf.Max(bp.HalfW, bp.HalfD) + (b.Def.Crop != null ? b.Def.FieldSize + 1f : 0);
                minX = Mathf.Min(minX, cen.x - r); maxX = Mathf.Max(maxX, cen.x + r);
                minZ = Mathf.Min(minZ, cen.z - r); maxZ = Mathf.Max(maxZ, cen.z + r);
                measured.Add(new KeyValuePair<AnnoBuilding, KeyValuePair<Blueprint, Vector4>>(b, new KeyValuePair<Blueprint, Vector4>(bp, new Vector4(cen.x, cen.y, cen.z, yaw))));
            }
            // A dragged area widens the bounds to the whole rectangle, even where it holds no
            // buildings.
            if (area.HasValue) { var r = area.Value; minX = Mathf.Min(minX, r.xMin); maxX = Mathf.Max(maxX, r.xMax); minZ = Mathf.Min(minZ, r.yMin); maxZ = Mathf.Max(maxZ, r.yMax); }
            // Bounds that are still inverted mean no building was measured and no area was given.
            if (minX > maxX) { Toast("Nothing to copy"); return; }
            c.OnRoadGrid = withRoads || measured.Count > 1;
            Vector3 pivot = new Vector3((minX + maxX) / 2f, 0, (minZ + maxZ) / 2f);
            // A single building copied without roads pivots on its own centre, so its offset is
            // zero.
            if (measured.Count == 1 && !withRoads) pivot = new Vector3(measured[0].Value.Value.x, 0, measured[0].Value.Value.z);
            // On the road grid the paste lands snapped; relative offsets are measured from that grid so the
            // copy round-trips to the exact same spots.
            int gx = Mathf.RoundToInt(pivot.x / 2f), gz = Mathf.RoundToInt(pivot.z / 2f);
            Vector3 anchor = c.OnRoadGrid ? new Vector3(gx * 2f, 0, gz * 2f) : pivot;
            foreach (var m in measured)
            {
                AnnoBuilding b = m.Key; var bp = m.Value.Key; Vector4 cv = m.Value.Value;
                // The anno_free flag is read from the building's ZDO and carried into the item,
                // where it also feeds the plan cost.
                bool free = b.NV.GetZDO().GetBool("anno_free");
                // Copies are adapted to the materials of the building's age, and a building is
                // skipped when no adaptation exists. Moves keep their plan, cost nothing and keep
                // a reference to the source building.
                if (!move)
                {
                    var ad = Ages.Adapt(bp, Ages.ForBuilding(b.Def));
                    if (ad.Plan == null) { Toast(b.Def.Name + " needs " + Ages.Name(Ages.MinAge(bp)) + " materials – skipped"); continue; }
                    bp = ad.Plan;
                }
                c.Items.Add(new ClipItem
                {
                    Def = b.Def, Plan = bp,
                    Off = new Vector3(cv.x - anchor.x, 0, cv.z - anchor.z),
                    Yaw = cv.w, Free = free,
                    Cost = move ? new Dictionary<string, int>() : HouseGen.PlanCost(b.Def, free, bp),
                    Source = move ? b : null,
                    Group = b.Group,
                    // Where the house really stood, so a new one can be fitted to the land it will cover.
                    SrcCenter = new Vector3(cv.x, cv.y, cv.z), SrcYaw = cv.w
                });
            }
            // Roads are only copied, never moved. Each cell is stored as its grid offset from
            // gx,gz together with its value.
            if (withRoads && !move)
            {
                float pad = area.HasValue ? 0f : 3f; // dragged area is the selection; others get a margin
                foreach (var cell in Roads.CellsIn(minX - pad, maxX + pad, minZ - pad, maxZ + pad))
                    c.Roads.Add(new KeyValuePair<Vector2Int, int>(new Vector2Int(cell.Key.x - gx, cell.Key.y - gz), cell.Value));
            }
            if (c.Items.Count == 0 && c.Roads.Count == 0) { Toast("Nothing to copy"); return; }
            c.Name = c.Items.Count == 1 && c.Roads.Count == 0 ? c.Items[0].Def.Name : c.Items.Count + " buildings";
            // Only copies become lastClip; a move still pastes but is not kept.
            if (!move) lastClip = c;
            ClearSelection();
            StartPaste(c);
            Toast(move ? "Move: pick a new spot (R rotate, right click cancel)" : "Copied " + Describe(c) + "  ·  click to place, R rotate");
        }

        /// <summary>
        /// Gives a building name or count, plus the number of road tiles when there are any.
        /// </summary>
        static string Describe(Clip c)
        {
            string s = c.Items.Count == 1 ? c.Items[0].Def.Name : c.Items.Count + " buildings";
            if (c.Roads.Count > 0) s += " + " + c.Roads.Count + " road tiles";
            return s;
        }

        /// <summary>
        /// Resets the drag state and caches the centre of each primary building, once per nonzero
        /// group, for the area selection.
        /// </summary>
        void EnterCopyArea()
        {
            areaStarted = false; areaHits.Clear();
            areaCenters.Clear();
            var counted = new HashSet<int>();
            foreach (var a in AnnoBuilding.All) if (a != null && a.Valid)
            {
                var prim = Primary(a);
                if (prim.Group != 0 && !counted.Add(prim.Group)) continue;
                HouseGen.CenterOf(prim, out Vector3 c, out _);
                areaCenters.Add(new KeyValuePair<AnnoBuilding, Vector3>(prim, c));
            }
            Toast("Copy area: click two corners (right click to stop)");
        }

        /// <summary>
        /// Runs each frame as a two-click state machine. Right click or Escape first drops a
        /// started corner, and only exits the tool when no corner has been set.
        /// </summary>
        void UpdateCopyArea()
        {
            if (In.RightDown || In.Pressed(Key.Escape))
            {
                if (areaStarted) { areaStarted = false; areaHits.Clear(); Roads.HidePreview(); }
                else SetTool(Tool.None);
                return;
            }
            if (!MouseGround(out Vector3 g)) return;
            g = Roads.Snap(g);
            GridOverlay.Show(g, 2f);
            if (!areaStarted)
            {
                Roads.Preview(new List<Vector3> { g }, true, true);
                hoverText = "Copy area: click the first corner";
                if (In.LeftDown && !MouseOverUI()) { areaStart = g; areaStarted = true; }
                return;
            }
            // The rectangle reaches 1 m past both snapped corners, covering the whole 2 m tiles at
            // its edges. For example, corners at x 4 and 10 give 3 to 11. The Rect's y stands for
            // world z.
            var r = Rect.MinMaxRect(Mathf.Min(areaStart.x, g.x) - 1f, Mathf.Min(areaStart.z, g.z) - 1f,
                                    Mathf.Max(areaStart.x, g.x) + 1f, Mathf.Max(areaStart.z, g.z) + 1f);
            areaHits.Clear();
            // Hits are rebuilt every frame from the cached centres, skipping buildings that are no
            // longer valid.
            foreach (var kv in areaCenters) if (kv.Key != null && kv.Key.Valid && r.Contains(new Vector2(kv.Value.x, kv.Value.z))) areaHits.Add(kv.Key);
            int roadN = Roads.CellsIn(r.xMin, r.xMax, r.yMin, r.yMax).Count;
            Roads.Preview(new List<Vector3> { areaStart, g }, true, areaHits.Count + roadN > 0);
            hoverText = "Copy area: " + areaHits.Count + " buildings, " + roadN + " road tiles  ·  click the second corner";
            if (In.LeftDown && !MouseOverUI())
            {
                // A copy is taken before areaHits is cleared, because the set is reused on the
                // next drag.
                var list = areaHits.ToList();
                areaStarted = false; areaHits.Clear();
                Roads.HidePreview();
                if (list.Count + roadN == 0) { Toast("Nothing in this area"); return; }
                CopyBuildings(list, true, false, r);
            }
        }

        /// <summary>
        /// Uses the same two-click drag as the area copy, but for a village zone. The ground check
        /// is cached per rectangle, while the wood cost and stock are read again every frame.
        /// </summary>
        void UpdateZone()
        {
            if (In.RightDown || In.Pressed(Key.Escape))
            {
                if (zoneStarted) { zoneStarted = false; Roads.HidePreview(); }
                else SetTool(Tool.None);
                return;
            }
            if (!MouseGround(out Vector3 g)) return;
            g = Roads.Snap(g);
            GridOverlay.Show(g, 2f);
            if (!zoneStarted)
            {
                Roads.Preview(new List<Vector3> { g }, true, true);
                hoverText = "Village zone: click the first corner";
                // The cached rectangle is reset so the first rectangle of the new drag always gets
                // checked.
                if (In.LeftDown && !MouseOverUI()) { zoneStart = g; zoneStarted = true; zoneRect = default(Rect); }
                return;
            }
            var r = Rect.MinMaxRect(Mathf.Min(zoneStart.x, g.x) - 1f, Mathf.Min(zoneStart.z, g.z) - 1f,
                                    Mathf.Max(zoneStart.x, g.x) + 1f, Mathf.Max(zoneStart.z, g.z) + 1f);
            // The ground is only checked again when the rectangle changed.
            if (r != zoneRect)
            {
                zoneRect = r;
                // Besides the result, Check fills zoneH and zoneWhy; zoneWhy is shown in the hover
                // text and toasts, and zoneH is passed on to Start.
                zoneOk = VillageZones.Check(r, out zoneH, out zoneWhy, false);
            }
            int cost = VillageZones.Cost(r);
            bool enough = Economy.Count("Wood") >= cost;
            Roads.Preview(new List<Vector3> { zoneStart, g }, true, zoneOk && enough);
            string size = Mathf.RoundToInt(r.width) + " × " + Mathf.RoundToInt(r.height) + " m";
            hoverText = zoneOk
                ? "Village zone " + size + "  ·  " + cost + " Wood" + (enough ? "" : " (you have " + Economy.Count("Wood") + ")") + "  ·  click the second corner"
                : "Village zone " + size + ": " + zoneWhy;
            if (In.LeftDown && !MouseOverUI())
            {
                // The final click runs the ground check first, then the wood check; each failure
                // only shows a toast and keeps the drag open.
                if (!zoneOk) { Toast(zoneWhy); return; }
                if (!enough) { Toast("Missing: " + (cost - Economy.Count("Wood")) + " Wood"); return; }
                Features.Use("terrain.zones");
                VillageZones.Start(r, zoneH, false);
                zoneStarted = false;
                Roads.HidePreview();
                Toast("Village zone: your Vikings start levelling the land");
            }
        }

        /// <summary>
        /// Clears any active tool and placement before taking the clip. For a move, it records the
        /// nonzero groups of the moved items; for a copy, moveGroups stays null. The tool is
        /// assigned directly once the ghost has been built.
        /// </summary>
        void StartPaste(Clip c)
        {
            SetTool(Tool.None);
            CancelPlacement();
            clip = c;
            pasteYaw = 0f;
            moveGroups = c.Move
                ? new HashSet<int>(c.Items.Where(i => i.Group != 0).Select(i => i.Group))
                : null;
            BuildPasteGhost();
            tool = Tool.Paste;
        }

        void EndPaste()
        {
            if (pasteGhost != null) Destroy(pasteGhost);
            pasteGhost = null;
            pasteItemGhosts.Clear();
            pasteItemBlocked.Clear();
            pasteRoadGhosts.Clear();
            // The pivot and last yaw are reset to values no real pivot or yaw equals; NaN compares
            // unequal even to itself.
            pastePivot = Vector3.positiveInfinity;
            pasteLastYaw = float.NaN;
            clip = null;
            moveGroups = null;
            remotePivot = null;
        }

        /// <summary>
        /// Creates one shared template from the Sprites/Default shader on first use. Each call
        /// returns a new tinted Material built from that template, and it returns null when the
        /// shader cannot be found.
        /// </summary>
        static Material GhostMat(Color c)
        {
            if (ghostMat == null)
            {
                Shader sh = Shader.Find("Sprites/Default");
                if (sh != null) ghostMat = new Material(sh);
            }
            if (ghostMat == null) return null;
            return new Material(ghostMat) { color = c };
        }
    }
}
