/*
 * Draws the immediate-mode GUI panels of the build mode: the soldier squad panel, the shared
 * warehouse stock grid, the selection menu for buildings and clearable objects, the minimap, the
 * timed notes and the bottom hint bar with link buttons. Each method runs once per GUI event and
 * reads or changes shared selection state: selSoldiers, selBuildings, selTrees, skipKinds and the
 * two stash lists. The hover text for the frame goes into tip, and camera moves go into
 * focusTarget. Many button handlers return right after acting because they replace or empty the
 * lists the rest of the method would still draw. OpenFromSelection and BackToSelection work as a
 * pair: the first stashes the selection and the second restores it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    public partial class AnnoMode : MonoBehaviour
    {
        /// <summary>Squad panel: mini portraits with HP bars, count per order, dismiss and recall.</summary>
        void SquadPanel()
        {
            // The panel sits 236 px above the bottom edge, and every element below is placed
            // relative to the rectangle that Reg returns.
            Rect pr = Reg(new Rect(18f, UI.H - 236f, 452f, 172f));
            UI.Frame(pr);
            int n = selSoldiers.Count;
            UI.TextShadow(new Rect(pr.x + 20f, pr.y + 10f, 300f, 26f),
                "Squad  <size=14><color=#b3b0a3>" + n + (n == 1 ? " soldier" : " soldiers") + "</color></size>", UI.Head);
            // Closing empties the squad and returns at once, so nothing below is drawn from the
            // emptied list.
            if (UI.CloseButton(new Rect(pr.xMax - 44f, pr.y + 10f, 28f, 28f))) { selSoldiers.Clear(); return; }
            // HP portraits
            for (int i = 0; i < Mathf.Min(8, n); i++)
            {
                Soldier s = selSoldiers[i];
                // Cells are 46 px wide at a 52 px pitch, which leaves 6 px gaps. With at most 8
                // cells, the last one ends at 18 + 7×52 + 46 = 428 px, inside the 452 px panel.
                var cell = new Rect(pr.x + 18f + i * 52f, pr.y + 46f, 46f, 46f);
                UI.Nine(cell, UI.SlotHi, 9);
                UI.Icon(new Rect(cell.x + 8f, cell.y + 6f, 30f, 30f), Icons.Item(s.IconName), 1f);
                // The bar turns red once Hp drops to 0.4 or below.
                UI.Bar(new Rect(cell.x + 4f, cell.yMax - 9f, cell.width - 8f, 6f), s.Hp, s.Hp > 0.4f ? UI.FillGreen : UI.FillRed);
                if (UI.Hover(cell)) tip = SoldierTip(s);
            }
            // Who is doing what
            var groups = selSoldiers.GroupBy(s => s.StateText.StartsWith("fighting") ? "fighting" : s.StateText)
                .Select(g => g.Count() + " " + g.Key).ToArray();
            // States beginning with "fighting" were merged into one group above, so three fighters
            // and two idle soldiers show as "3 fighting  ·  2 idle".
            UI.Text(new Rect(pr.x + 20f, pr.y + 98f, pr.width - 40f, 18f), string.Join("  ·  ", groups), UI.Tiny);
            if (UI.Button(new Rect(pr.x + 18f, pr.y + 124f, 190f, 30f), "Back to barracks", false, true))
            {
                // Soldiers are grouped by HutBid, so each group gets a single rally order toward
                // its own barracks. A group whose Barracks() is null gets no order.
                foreach (var g in selSoldiers.GroupBy(s => s.HutBid))
                {
                    var b = g.First().Barracks();
                    if (b != null) Military.Order(g.ToList(), Military.Rally(b));
                }
            }
            var rDismiss = new Rect(pr.x + 218f, pr.y + 124f, 120f, 30f);
            if (UI.Button(rDismiss, "Dismiss", true, true))
            {
                // The loop runs over a copy, so it does not depend on selSoldiers staying
                // unchanged while Dismiss runs. The method then clears the squad and returns.
                foreach (var s in selSoldiers.ToList()) s.Dismiss();
                selSoldiers.Clear();
                Toast("Soldiers dismissed – their weapons are back in storage");
                return;
            }
            if (UI.Hover(rDismiss)) tip = "<b>Dismiss</b>\nThe soldiers go back to being Vikings. Their weapons and shields return to the warehouse.";
            var rPatrol = new Rect(pr.x + 346f, pr.y + 124f, 90f, 30f);
            // The button only toggles patrolPick, and its label reads "Pick…" while the target
            // point is still awaited.
            if (UI.Button(rPatrol, patrolPick ? "Pick…" : "Patrol", false, true)) patrolPick = !patrolPick;
            if (UI.Hover(rPatrol)) tip = "<b>Patrol</b>\nClick, then right click a point on the ground: the soldiers walk back and forth between where they stand and there, and fight what they meet. Any other order ends the patrol.";
        }

        /// <summary>One panel for the shared stock of all warehouses.</summary>
        void WarehouseInfo(AnnoBuilding b, float x, ref float y, float cw)
        {
            int nw = Ledger.Count(BType.Lager);
            Section(x, ref y, cw, "Shared stock of all " + nw + " warehouse" + (nw == 1 ? "" : "s")
                + "  <color=#b3b0a3>(up to " + Economy.Cap("Wood") + " each)</color>");
            // Only goods with a positive amount are shown, largest first. Take(24) below caps the
            // grid at three rows of eight.
            var stock = AnnoWorld.Data.Store.Where(kv => kv.V > 0).OrderByDescending(kv => kv.V).ToList();
            if (stock.Count == 0)
            {
                UI.Text(new Rect(x, y, cw, 24f), "<color=#b3b0a3>empty</color>", UI.Small);
                y += 30f;
                return;
            }
            const int cols = 8;
            int placed = 0;
            const float sz = 50f, g = 6f;
            foreach (var kv in stock.Take(24))
            {
                // The grid index becomes a column and a row: placed = 10 gives column 2 and row 1,
                // so X = x + 112 and Y = y + 56.
                float X = x + placed % cols * (sz + g), Y = y + placed / cols * (sz + g);
                var slot = new Rect(X, Y, sz, sz);
                // Passing -1 marks a good that has reached its cap. Coins are never marked and
                // show no cap in the tooltip.
                UI.GoodSlot(slot, Icons.Item(kv.K), UI.Fmt(kv.V), kv.K != "Coins" && kv.V >= Economy.Cap(kv.K) ? -1 : 0);
                if (UI.Hover(slot)) tip = "<b>" + Defs.Nice(kv.K) + "</b>\n" + kv.V + (kv.K == "Coins" ? "" : " / " + Economy.Cap(kv.K)) + " in storage";
                placed++;
            }
            // The cursor moves by whole rows: 10 slots give ceil(1.25) = 2 rows, which is 2×56 + 6
            // = 118 px.
            y += Mathf.CeilToInt(placed / (float)cols) * (sz + g) + 6f;
        }

        /// <summary>
        /// Computes every list and count first, because the panel height bH must be known before
        /// the centred frame can be drawn.
        /// </summary>
        void SelectionMenu()
        {
            // Sorted by building name, then by distance to the focus
            var grouped = selBuildings.OrderBy(b => b.Def.Name).ThenBy(b => (b.transform.position - Focus).sqrMagnitude).ToList();
            // Objects are grouped by PlayerWorker.Kind, with the most common kind first, so the
            // checkbox list follows that order.
            var kinds = selTrees.GroupBy(PlayerWorker.Kind).OrderByDescending(g => g.Count()).ToList();
            var clearable = ClearTargets();
            float w = 470f;
            var upgradeable = selBuildings.Where(b => b.Def.IsHouse && HouseGen.NextTier(b.Def) != null).ToList();
            var outdated = selBuildings.Where(b => AgeCached(b) > Ages.ForBuilding(b.Def)).ToList();
            int upgradeNow = upgradeable.Count(ReadyToUpgrade);
            // busy counts the clearable objects that already have a clear order. It sizes the
            // optional "Stop clearing" row.
            int busy = clearable.Count(ClearOrders.Contains);
            var town = kinds.Count > 0 ? ClearTownFor(clearable) : null;
            float listH = Mathf.Min(grouped.Count, SelMaxRows) * SelRowH;
            // The height terms mirror the y increments in the drawing code below, so changing one
            // needs the matching change in the other. For example, three buildings with nothing to
            // upgrade or restyle give 92 + 40 + 3×SelRowH + 8 + 50.
            float bH = 92f + (grouped.Count > 0 ? 40f + listH + 8f + 50f + (upgradeable.Count > 0 ? 42f : 0f) + (outdated.Count > 0 ? 42f : 0f) : 0f);
            // The objects section adds 30 px per kind row, plus extra height for the optional
            // settlers-of-a-town and stop-clearing rows.
            if (kinds.Count > 0) bH += 40f + kinds.Count * 30f + 92f + 34f + 42f + (busy > 0 ? 36f : 0f) + (town != null ? 42f : 0f);
            var r = Reg(new Rect((UI.W - w) / 2f, (UI.H - bH) / 2f, w, bH));
            panelRect = r;
            UI.Frame(r);
            UI.TextShadow(new Rect(r.x, r.y + 12f, w, 30f), "Selection", UI.Title);
            UI.Divider(r.x + 40f, r.y + 54f, w - 80f);
            // Closing clears the whole selection, both buildings and objects.
            if (UI.CloseButton(new Rect(r.xMax - 46f, r.y + 14f, 30f, 30f))) { ClearSelection(); return; }

            float x = r.x + 30f;
            float y = r.y + 70f;
            float cw = w - 60f;
            if (grouped.Count > 0)
            {
                Section(x, ref y, cw, selBuildings.Count + " buildings  <color=#b3b0a3>· click one to open it</color>");
                var clicked = BuildingList(grouped, new Rect(x, y, cw, listH));
                // Opening a row replaces the selection, so the method returns before anything else
                // is drawn from the old lists.
                if (clicked != null) { OpenFromSelection(clicked); return; }
                y += listH + 8f;
                var rCopy = new Rect(x, y, 120f, 32f);
                // The two flags choose between a copy and a move; Copy passes true, false and Move
                // passes false, true.
                if (UI.Button(rCopy, "Copy", false, true)) { CopyBuildings(selBuildings.ToList(), true, false, null); return; }
                if (UI.Hover(rCopy)) tip = "<b>Copy</b>   <color=#b3b0a3>(Ctrl+C)</color>\nCopies these buildings together with the roads between them.";
                var rMove = new Rect(x + 130f, y, 104f, 32f);
                if (UI.Button(rMove, "Move", false, true)) { CopyBuildings(selBuildings.ToList(), false, true, null); return; }
                if (UI.Hover(rMove)) tip = "<b>Move</b>   <color=#b3b0a3>(V)</color>\nMoves all selected buildings as a group. Free.";
                // The width cw − 244 fills what is left after Copy (120 px), Move (104 px) and two
                // 10 px gaps.
                if (UI.Button(new Rect(x + 130f + 114f, y, cw - 244f, 32f), "Demolish all", true, true)) { DemolishSelected(); return; }
                y += 44f;
                if (outdated.Count > 0)
                {
                    var rFreshen = new Rect(x, y - 4f, cw, 32f);
                    Name("btn:restyle", rFreshen);
                    if (UI.Button(rFreshen, "Restyle " + outdated.Count + " to " + Ages.Name(Ages.Current), false, true))
                    {
                        int done = 0;
                        // A building counts as done when Rebuild returns null, and the toast
                        // reports that count.
                        foreach (var b in outdated) if (HouseGen.Rebuild(b, this) == null) done++;
                        ClearSelection();
                        Toast(done + " buildings are rebuilt with " + Ages.Name(Ages.Current) + " materials");
                        return;
                    }
                    if (UI.Hover(rFreshen)) tip = "<b>Restyle (free)</b>\nThese buildings use parts from later ages. Rebuild them with the materials of the current age. Residents and workers stay.";
                    y += 42f;
                }
                if (upgradeable.Count > 0)
                {
                    var rUp = new Rect(x, y - 4f, cw, 32f);
                    Name("btn:upgradeall", rUp);
                    // The button is enabled only when at least one house is ready, and its label
                    // shows ready houses out of all upgradeable ones.
                    if (UI.Button(rUp, "Upgrade " + upgradeNow + " of " + upgradeable.Count + " houses", false, upgradeNow > 0))
                    { UpgradeAll(upgradeable); return; }
                    if (UI.Hover(rUp)) tip = "<b>Upgrade all ready houses</b>\nA house is ready when it is full and all needs of its residents are met.";
                    y += 42f;
                }
            }

            if (kinds.Count > 0)
            {
                Section(x, ref y, cw, clearable.Count + " of " + selTrees.Count + " objects to clear");
                foreach (var kg in kinds)
                {
                    var row = new Rect(x, y, cw, 24f);
                    // A kind is ticked while it is absent from skipKinds. Changing the checkbox
                    // adds or removes the kind, which changes what ClearTargets returns on the
                    // next frame.
                    bool on = !skipKinds.Contains(kg.Key);
                    bool became = UI.Checkbox(row, on, kg.Count() + " × " + kg.Key);
                    if (became != on)
                    {
                        if (on) skipKinds.Add(kg.Key); else skipKinds.Remove(kg.Key);
                        Features.Use("clear.pick_kinds");
                    }
                    if (UI.Hover(row)) tip = "<b>" + kg.Key + "</b>\nTick to clear them, untick to leave them standing. Shift+click single objects in the world to add or remove them.";
                    y += 30f;
                }
                y += 6f;
                var rStump = new Rect(x, y, cw, 26f);
                bool clearStumps = UI.Checkbox(rStump, Plugin.ClearStumps.Value, "Remove tree stumps");
                // The config value is written only when the checkbox actually changed.
                if (clearStumps != Plugin.ClearStumps.Value) Plugin.ClearStumps.Value = clearStumps;
                if (UI.Hover(rStump)) tip = "<b>Remove tree stumps</b>\nFelled trees leave a stump, and lumberjacks plant new trees on stumps. With this on, the stumps are removed too, so the area stays clear.";
                y += 34f;
                bool any = clearable.Count > 0;
                Name("btn:clear", new Rect(x, y, cw, 34f));
                // Both clear buttons are disabled while no object is left after the kind filter.
                if (UI.Button(new Rect(x, y, cw, 34f), "Clear " + clearable.Count + " with your Viking", false, any))
                { PlayerWorker.Order(clearable); DropFromSelection(clearable); return; }
                y += 42f;
                var rWk = new Rect(x, y, cw, 34f);
                Name("btn:clearsettlers", rWk);
                if (UI.Button(rWk, "Clear " + clearable.Count + " with your settlers", false, any))
                {
                    // The toast uses the count that ClearOrders.Add returns rather than
                    // clearable.Count.
                    int n = ClearOrders.Add(clearable);
                    DropFromSelection(clearable);
                    Toast(n + " objects marked. Free residents and idle workers nearby will clear them."
                        + (Plugin.Walkers.Value ? "" : " Residents only help while strolling residents are on."));
                    return;
                }
                if (UI.Hover(rWk)) tip = "<b>Clear with your settlers</b>\nFree residents within 150 m of their house clear the marked objects, slower than trained workers. Idle lumberjacks, stonecutters and foragers nearby help at full speed. Everything goes to the warehouse.";
                y += 42f;
                if (town != null)
                {
                    var rTown = new Rect(x, y, cw, 34f);
                    // Besides having targets, this button also needs the town to be online.
                    if (UI.Button(rTown, "Clear " + clearable.Count + " with " + town.Name + "'s settlers", false, any && town.Online))
                    {
                        // A non-null string from Town.Clear is shown as the toast. A null result
                        // gets the success message, and the objects are dropped from the selection
                        // either way.
                        string why = Town.Clear(town.Colony, clearable);
                        Toast(why ?? (clearable.Count + " objects marked for " + town.Name + "'s settlers"));
                        DropFromSelection(clearable);
                        return;
                    }
                    if (UI.Hover(rTown)) tip = "<b>Clear with " + town.Name + "'s settlers</b>\nYou are a member of this town. Its settlers clear the marked objects while " + town.Owner + " is online, and the goods go to their warehouse.";
                    y += 42f;
                }
                if (busy > 0)
                {
                    if (UI.Button(new Rect(x, y, cw, 28f), "Stop clearing these (" + busy + ")", false, true))
                        ClearOrders.Remove(clearable);
                    y += 36f;
                }
                // Deselect empties only the objects and the kind filter; selected buildings stay.
                if (UI.Button(new Rect(x, y, cw, 28f), "Deselect", false, true)) { selTrees.Clear(); skipKinds.Clear(); }
            }
        }

        /// <summary>The selected objects minus everything whose kind the player switched off.</summary>
        List<GameObject> ClearTargets()
        {
            // With no kinds switched off, the method returns a plain copy of the selection and
            // skips the per-object kind lookup.
            return skipKinds.Count == 0 ? selTrees.ToList()
                : selTrees.Where(t => !skipKinds.Contains(PlayerWorker.Kind(t))).ToList();
        }

        /// <summary>Keeps the rest of the selection going after a clear started: the done ones leave it.</summary>
        void DropFromSelection(List<GameObject> done)
        {
            // A hash set keeps each membership test in RemoveAll cheap for large selections.
            var gone = new HashSet<GameObject>(done);
            selTrees.RemoveAll(gone.Contains);
            // Once no objects remain, the kind filter resets, so the next selection starts with
            // every kind ticked.
            if (selTrees.Count == 0) skipKinds.Clear();
        }

        /// <summary>Selection list: returns the building whose row was clicked, or null.</summary>
        AnnoBuilding BuildingList(List<AnnoBuilding> list, Rect area)
        {
            // Scrolls once there are more than 8 rows.
            bool scroll = list.Count > SelMaxRows;
            // The inner content is 24 px narrower when scrolling, which leaves room for the
            // scrollbar. Its height holds every row.
            var inner = new Rect(0f, 0f, area.width - (scroll ? 24f : 0f), list.Count * SelRowH);
            AnnoBuilding picked = null;
            if (scroll) selScroll = GUI.BeginScrollView(area, selScroll, inner);
            // Inside a scroll view coordinates are relative to the view, so rows start at zero.
            // Without scrolling they start at the area's own position.
            Vector2 org = scroll ? Vector2.zero : area.position;
            for (int i = 0; i < list.Count; i++)
            {
                var b = list[i];
                // Rows are 4 px shorter than SelRowH, which leaves a gap between them.
                var row = new Rect(org.x, org.y + i * SelRowH, inner.width, SelRowH - 4f);
                bool hov = row.Contains(Event.current.mousePosition);
                UI.Nine(row, hov ? UI.SlotHi : UI.Slot, 9);
                UI.Icon(new Rect(row.x + 6f, row.y + 2f, 22f, 22f), Icons.Piece(b.Def.Anchor), 1f);
                UI.Text(new Rect(row.x + 34f, row.y, row.width * 0.5f, row.height), b.Def.Name, UI.Small);
                UI.Text(new Rect(row.x + row.width * 0.42f, row.y + 2f, row.width * 0.58f - 8f, row.height), "<size=12><color=#b3b0a3>" + RowStatus(b) + "</color></size>", UI.SmallR);
                // The loop keeps going after a click, so every row is still drawn and the scroll
                // view is closed correctly.
                if (UI.Click(row)) picked = b;
            }
            // EndScrollView must pair with the BeginScrollView above, which happens only when
            // scrolling.
            if (scroll) GUI.EndScrollView();
            return picked;
        }

        static string RowStatus(AnnoBuilding b)
        {
            // A problem text wins and is shown in red. Otherwise a house shows residents out of
            // capacity with its tier name, and other buildings show their Status or nothing.
            string p = Problem(b);
            if (p != null) return "<color=#ff7a62>" + p + "</color>";
            if (b.Def.IsHouse) return b.Residents + " / " + b.Def.Capacity + " " + Defs.TierNames[b.Def.HouseTier];
            return b.Status ?? "";
        }

        /// <summary>Opens one building from the selection; the rest of the selection is stashed
        /// so it can be restored when that panel is closed.</summary>
        void OpenFromSelection(AnnoBuilding b)
        {
            // The stash gets copies of both lists before they are cleared, leaving only the chosen
            // building selected.
            selStashB.Clear();
            selStashB.AddRange(selBuildings);
            selStashT.Clear();
            selStashT.AddRange(selTrees);
            selBuildings.Clear();
            selTrees.Clear();
            selBuildings.Add(b);
            focusTarget = b.transform.position;
            Features.Use("select.open_building");
        }

        /// <summary>Puts the whole selection back up, e.g. after the panel of a chosen building is closed.</summary>
        void BackToSelection()
        {
            selBuildings.Clear();
            // Buildings that are destroyed or no longer Valid, and destroyed objects, are left out
            // of the restored selection.
            selBuildings.AddRange(selStashB.Where(b => b != null && b.Valid));
            selTrees.Clear();
            selTrees.AddRange(selStashT.Where(t => t != null));
            // The stash is emptied, so a second call with no OpenFromSelection in between leaves
            // the selection empty.
            selStashB.Clear();
            selStashT.Clear();
        }

        void DrawMinimap()
        {
            // The minimap is a 250 px square, 18 px from the bottom-right corner. The map area is
            // inset 10 px inside its frame.
            float d = 250f;
            var r = Reg(new Rect(UI.W - d - 18f, UI.H - d - 18f, d, d));
            UI.Frame(r);
            mapRect = new Rect(r.x + 10f, r.y + 10f, d - 20f, d - 20f);
            // The texture is drawn only during repaint, and a placeholder text shows while
            // AnnoMap.Tex is still null.
            if (UI.Repaint && AnnoMap.Tex != null) GUI.DrawTexture(mapRect, AnnoMap.Tex, ScaleMode.StretchToFill, false);
            else if (UI.Repaint) UI.Text(mapRect, "<color=#b3b0a3>drawing map...</color>", UI.TinyC);

            foreach (var b in AnnoBuilding.All)
            {
                if (b == null || !b.Valid || !MapPoint(b.transform.position, out Vector2 p)) continue;
                // Warehouses are gold, houses light blue and other buildings green. Any building
                // with a problem is drawn red instead.
                Color c = b.Type == BType.Lager ? UI.Gold : b.Def.IsHouse ? new Color(0.65f, 0.8f, 1f) : UI.Green;
                if (Problem(b) != null) c = UI.Red;
                UI.Tex(new Rect(p.x - 4f, p.y - 4f, 8f, 8f), UI.Dot, c);
            }
            DrawMinimapSites();
            if (Player.m_localPlayer != null && MapPoint(Player.m_localPlayer.transform.position, out Vector2 me))
                UI.Tex(new Rect(me.x - 6f, me.y - 6f, 12f, 12f), UI.Diamond, Color.white);
            // The ring marks the map centre, which is where MapPoint places Focus.
            UI.Tex(new Rect(mapRect.center.x - 7f, mapRect.center.y - 7f, 14f, 14f), UI.Ring, new Color(1f, 1f, 1f, 0.8f));

            // Zoom buttons
            Reg(new Rect(r.x + 12f, r.y - 30f, 64f, 24f));
            // Zooming in multiplies the range by 0.7 with a floor of 60, and zooming out divides
            // by 0.7 with a cap of 600. Repeated clicks from 200 give 140, 98, 68.6 and then 60.
            if (UI.Button(new Rect(r.x + 12f, r.y - 30f, 30f, 24f), "+", false, true)) AnnoMap.Range = Mathf.Max(60f, AnnoMap.Range * 0.7f);
            if (UI.Button(new Rect(r.x + 46f, r.y - 30f, 30f, 24f), "–", false, true)) AnnoMap.Range = Mathf.Min(600f, AnnoMap.Range / 0.7f);
            DrawWorldButtons(r);

            var e = Event.current;
            if (e.type == EventType.MouseDown || e.type == EventType.MouseDrag)
            {
                if (e.button == 0 && mapRect.Contains(e.mousePosition))
                {
                    // The click becomes an offset from the centre, scaled so that each map edge is
                    // at ±1.
                    Vector2 fromCenter = (e.mousePosition - mapRect.center) / (mapRect.width / 2f);
                    // Offset in map space back into the world around the focus.
                    Vector3 offset = new Vector3(fromCenter.x, 0f, -fromCenter.y) * AnnoMap.Range;
                    focusTarget = Focus + Quaternion.Euler(0f, yaw, 0f) * offset;
                    // Consuming the event keeps the click or drag from reaching other GUI
                    // elements.
                    e.Use();
                }
            }
            if (UI.Hover(mapRect)) tip = "<b>Map</b>\nClick or drag to move the camera.";
        }

        /// <summary>World position to minimap pixel; false when it lies outside the map.</summary>
        bool MapPoint(Vector3 w, out Vector2 p)
        {
            // This is the inverse of the click mapping: take the offset from Focus, rotate it by
            // −yaw, then scale by the map range.
            Vector3 offset = Quaternion.Euler(0f, -yaw, 0f) * (w - Focus);
            Vector2 f = new Vector2(offset.x, -offset.z) / AnnoMap.Range;
            p = mapRect.center + f * (mapRect.width / 2f);
            // The 0.97 margin keeps dots off the frame edge. With a range of 200, points more than
            // 194 m from the focus on either axis are rejected.
            return Mathf.Abs(f.x) < 0.97f && Mathf.Abs(f.y) < 0.97f;
        }

        // ---------------- Notes -----------------------------------------------

        void DrawNotes(bool active)
        {
            // Expired notes are removed before layout, so they take no space.
            notes.RemoveAll(n => Time.time > n.Until);
            const float nw = 380f;
            float x = UI.W - nw - 18f;
            // y is the bottom edge of the stack, and notes grow upward from it, here above the
            // minimap.
            float y = active ? UI.H - 250f - 18f - 44f : UI.H * 0.35f + 40f;  // above the minimap while active
            if (UI.Portrait) { x = (UI.W - nw) / 2f; y = UI.H * 0.24f; }
            if (active && Creator)
            {
                x = UI.W - CrRW - nw - 18f;
                // In creator mode the stack moves left of the creator panel. It also moves above
                // the bottom bar when one of these three editors is active.
                y = UI.H - (ed == Ed.Fence || ed == Ed.Veg || ed == Ed.Rocks ? CrBottomH : 0f) - 18f - 44f;
            }
            float yy = y;
            // The loop walks from the newest note, so the newest sits lowest and older ones stack
            // above it.
            for (int i = notes.Count - 1; i >= 0; i--)
            {
                var n = notes[i];
                // Alpha stays 1 until the last second of a note's life, then falls linearly to 0.
                float fade = Mathf.Clamp01(n.Until - Time.time);
                bool act = active && n.Act != null && n.Label != null;
                // The text width shrinks by 84 px when an action button shares the row.
                float tw = nw - 42f - (act ? 84f : 0f);
                float th = WrapL.CalcHeight(new GUIContent(n.Text), tw);
                // Notes are at least 40 px tall, and shorter text is centred vertically.
                float h = Mathf.Max(40f, th + 18f);
                yy -= h;
                // The faded colour is set only during repaint and is reset to white after each
                // note.
                if (UI.Repaint) GUI.color = new Color(1f, 1f, 1f, fade);
                var r = new Rect(x, yy, nw, h);
                UI.PlateBox(r);
                UI.Tex(new Rect(r.x + 10f, r.y + h / 2f - 7f, 14f, 14f), UI.Diamond, new Color(1f, 1f, 1f, fade));
                UI.Text(new Rect(r.x + 32f, r.y + (h - th) / 2f, tw, th + 2f), n.Text, WrapL);
                if (act && UI.Button(Reg(new Rect(r.xMax - 86f, r.y + h / 2f - 13f, 76f, 26f)), n.Label, false, true))
                {
                    // The action is saved and its note removed before it runs, so the action may
                    // itself change notes. Because the list changed, drawing stops for this frame;
                    // an exception from the action is only logged.
                    var run = n.Act;
                    notes.Remove(n);
                    GUI.color = Color.white;
                    try { run(); } catch (Exception ex) { Plugin.Warn("Meldung: " + ex.Message); }
                    return;
                }
                GUI.color = Color.white;
                yy -= 6f;
            }
        }

        // ---------------- Bottom hints ----------------------------------------

        void DrawHints()
        {
            // The hint line includes the configured toggle key.
            UI.Text(new Rect(18f, UI.H - 40f, 640f, 26f),
                "<color=#b3b0a3>WASD move  ·  Q/E rotate  ·  Wheel zoom  ·  C copy  ·  V move  ·  Ctrl+C area  ·  Alt labels  ·  "
                + Plugin.ToggleKey.Value + " Viking view</color>", UI.Tiny);
            // The link buttons appear only when the config entry exists and is on.
            if (Plugin.SupportLink == null || !Plugin.SupportLink.Value) return;
            if (LinkButton(new Rect(18f, UI.H - 76f, 196f, 30f), Heart(), "Support on Ko-fi", "kofi",
                "<b>Support the mod</b>\nThe mod is free and stays free. If you want to support the work, this opens support.example/modmaker in your browser."))
            { try { Application.OpenURL("https://support.example/modmaker"); } catch (Exception ex) { Plugin.Quiet(ex, "AnnoUI.cs:1265"); } }
            if (LinkButton(new Rect(222f, UI.H - 76f, 176f, 30f), Bubble(), "Join the Discord", "discord",
                "<b>Builders' Hall Discord</b>\nBug reports, ideas, sneak peeks and update news. Opens the invite in your browser."))
            { try { Application.OpenURL("https://community.example/invite"); } catch (Exception ex) { Plugin.Quiet(ex, "AnnoUI.cs:1268"); } }
        }

        /// <summary>A small parchment link button: icon, label, hover help. True when clicked.</summary>
        bool LinkButton(Rect r, Texture2D icon, string label, string id, string help)
        {
            // The rectangle goes through Reg and gets a name built from id. Hovering switches the
            // label from gold to white and sets the tooltip.
            r = Reg(r);
            Name("link:" + id, r);
            bool h = UI.Hover(r);
            UI.Nine(r, h ? UI.SlotHi : UI.Slot, 9);
            if (icon != null) GUI.DrawTexture(new Rect(r.x + 8f, r.y + 5f, 20f, 20f), icon);
            UI.TextShadow(new Rect(r.x + 34f, r.y, r.width - 38f, r.height), "<color=" + (h ? "#ffffff" : "#f5d07a") + ">" + label + "</color>", UI.Small);
            if (h) tip = help;
            return UI.Click(r);
        }

        /// <summary>A 48 px red heart drawn from the heart curve.</summary>
        static Texture2D Heart()
        {
            // The texture is built once and cached in the static field for every later call.
            if (heartTex != null) return heartTex;
            heartTex = MaskTex(48, (x, y) =>
            {
                // The coordinates are scaled up by 1.35 and shifted by 0.15, which shrinks and
                // offsets the shape within the texture. A pixel is filled where (u² + v² − 1)³ −
                // u²v³ ≤ 0, which is the inside of the heart curve.
                float u = x * 1.35f, v = y * 1.35f + 0.15f;
                float f = u * u + v * v - 1f;
                return f * f * f - u * u * v * v * v <= 0f;
            }, new Color(1f, 0.37f, 0.36f));
            return heartTex;
        }
    }
}
