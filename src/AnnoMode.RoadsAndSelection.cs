/*
 * Runs the per-frame tools of the build mode and keeps their shared state. Pending builds wait
 * until their blockers are gone, then start once a recheck finds the space free. The road tool
 * either paints freely with a ring cursor or snaps to a grid for routes, areas and the Level
 * Ground plan. The demolish tool and a selection handler pick buildings, road tiles, wall pieces,
 * trees, soldiers and the Viking from raycasts or a dragged screen box. Toasts, the hover text and
 * the rectangles collected by Reg feed the on-screen UI, and MouseOverUI uses those rectangles so
 * clicks on panels don't reach the world.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValheimAnno {
    public partial class AnnoMode : MonoBehaviour {

        // ---------------------------------------------------------------------
        // Pending builds. The blockers in the way of a building are queued and
        // cleared first; once they are gone the same plan is started – leveled
        // to the target height, or at the coast height for coastal buildings.
        private void TickPendingBuilds() {
            // The loop runs backwards because DropPending removes entry i; going downwards keeps
            // the indexes of the entries still to visit valid.
            for (int i = pendingBuilds.Count - 1; i >= 0; i--) {
                PendingBuild pb = pendingBuilds[i];
                // An entry made for another world, or while the world or ZDOMan is gone, can never
                // finish and is dropped.
                if (pb.World != AnnoWorld.Data || !AnnoWorld.Loaded || ZDOMan.instance == null) { DropPending(i); continue; }
                // A blocker whose ZDO no longer exists counts as cleared, so only pieces still
                // standing stay in the list.
                pb.Ids.RemoveAll(delegate(ZDOID id) { return ZDOMan.instance.GetZDO(id) == null; });
                if (pb.Ids.Count > 0) {
                    // While at least one remaining blocker is still in the Viking's work queue the
                    // entry keeps waiting; once none is, nothing will remove them and the build is
                    // given up.
                    if (!pb.Ids.Any(PlayerWorker.Has)) {
                        Toast("Your Viking couldn't clear the space for " + pb.Def.Name + " – the building was not started");
                        DropPending(i);
                    }
                    continue;
                }
                // Everything is gone. Wait half a second for the removal to
                // settle, then look again – if something is still standing in
                // the place, the build is dropped.
                if (ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(pb.Pos)) continue;
                // ClearAt of zero or less means the settle timer is not armed yet. If the last
                // blocker vanishes at 10.0 s, the timer is set to 10.5 s and the check below runs
                // on the first frame after that.
                if (pb.ClearAt <= 0f) { pb.ClearAt = Time.time + 0.5f; continue; }
                if (Time.time < pb.ClearAt) continue;
                // The check uses the same height the build would get: the coast height for coastal
                // buildings, else the leveled target height, at the planned x and z.
                Vector3 at = new Vector3(pb.Pos.x, pb.Def.Coastal ? Coast.Height(pb.Pos, pb.Rot, pb.Plan) : HouseGen.TargetHeight(pb.Pos, pb.Rot, pb.Plan), pb.Pos.z);
                List<Blockers.Hit> left = Blockers.Find(pb.Plan, at, pb.Rot, null);
                if (left.Count > 0) {
                    // The log label is kept as it stands.
                    Blockers.Log(pb.Def.Name + " (nach dem Raeumen)", left);
                    Toast("The space for " + pb.Def.Name + " is still occupied – " + Blockers.Summary(left, 2));
                } else StartBuild(pb.Def, pb.Plan, pb.Pos, pb.Rot, pb.Coast);
                // Either way the entry ends here: there is only one recheck, and a failed one is
                // not retried.
                DropPending(i);
            }
        }

        private void DropPending(int i) {
            // The ghost preview belongs to the pending entry and is destroyed with it.
            if (pendingBuilds[i].Ghost != null) Destroy(pendingBuilds[i].Ghost);
            pendingBuilds.RemoveAt(i);
        }

        // Remote control: lists the pending builds.
        public string RemotePending() {
            if (pendingBuilds.Count == 0) return "no pending builds";
            return string.Join("\n", pendingBuilds.Select(delegate(PendingBuild pb) {
                // The first number counts all pieces still standing; the bracketed one counts
                // those in the Viking's work queue.
                return "  " + pb.Def.Name + " at " + pb.Pos.ToString("F1") + " waits for " + pb.Ids.Count + " pieces (" + pb.Ids.Count(PlayerWorker.Has) + " queued)";
            }).ToArray());
        }

        // Remote control: select a type, then clear the space for it at the
        // coordinates.
        public string RemoteClearFor(BType t, Vector3 p, float yaw) {
            // Select must set the plan field for the chosen type; without a plan the blockers
            // can't be found.
            BDef def = Defs.Get(t); if (def == null) return "no such building";
            Select(def); if (plan == null) return "no plan";
            // The ground height is taken at the given spot, and the blocker search below runs at
            // the leveled target height, like the pending-build recheck.
            p.y = Util.Ground(p);
            Quaternion dr = Quaternion.Euler(0f, yaw, 0f);
            // placePoint, fogBlocked, blockHits and blocked are set here as placement state for
            // this spot before ClearForBuild is called.
            placePoint = p; fogBlocked = false;
            blockHits = Blockers.Find(plan, new Vector3(p.x, HouseGen.TargetHeight(p, dr, plan), p.z), dr, null);
            blocked = blockHits.Count > 0;
            if (!blocked) { CancelPlacement(); return "nothing blocks " + def.Name + " here"; }
            // The count before the call tells afterwards whether ClearForBuild queued a new
            // pending build.
            int n = pendingBuilds.Count;
            ClearForBuild(def, p, dr);
            string r = blockHits.Count + " blockers (" + Blockers.Summary(blockHits, 4) + "), pending " + (pendingBuilds.Count > n ? "added" : "not added");
            // Placement is cancelled in every outcome, so the remote call leaves no placement
            // running.
            CancelPlacement();
            return r;
        }

        // ---------------------------------------------------------------------
        // Roads.

        // Takes the catalog item itself.
        private void SelectRoad(Roads.RDef d) {
            // Any other tool, placement and selection are ended first, so only the road tool is
            // active.
            SetTool(Tool.None); CancelPlacement(); ClearSelection();
            road = d;
            roadStarted = false;
            tool = Tool.Road;
            // A road with paint operations goes into free painting when the grid is off; all
            // others use clicks, two corners for area roads or start and end for routes.
            if (d.Ops != null && !Plugin.GridOn.Value) Toast(d.Name + ": hold the left mouse button and paint  ·  " + In.SizeKeys + " width  ·  G: grid");
            else Toast(d.Area ? d.Name + ": click two corners" : d.Name + ": click start, then end (right click to stop)");
        }

        // One spot at a time, like the land tool. No grid point – the spot under
        // the cursor decides.
        private void UpdateRoadFree() {
            GridOverlay.Hide();
            Roads.HidePreview();
            if (In.RightDown || In.Pressed(Key.Escape)) {
                // Leaving mid-stroke ends the stroke before the tool is closed.
                if (roadStarted) { roadStarted = false; Roads.FreeEnd(); }
                HideRing(); SetTool(Tool.None); return;
            }
            Vector3 p;
            if (!MouseGround(out p)) {
                HideRing();
                // With the cursor off the ground no ring is shown, and a running stroke is begun
                // anew.
                if (roadStarted) Roads.FreeBegin();
                return;
            }
            // Cost by tiles, not by radius.
            int per = road.CostItem != null && !DevTools.FreeBuild && !Creator ? road.CostPerTile : 0;
            // held is the number of tiles the stored items pay for: 10 items at 3 per tile gives
            // 3. With no cost it is unlimited.
            int held = per == 0 ? int.MaxValue : Economy.Count(road.CostItem) / per;
            // [ and ] change the width.
            if (In.Pressed(Key.LeftBracket)) RoadWidthStep(-1);
            if (In.Pressed(Key.RightBracket)) RoadWidthStep(1);
            float r = Roads.FreeRadius(road);
            // The ring is golden while at least one tile is affordable and red otherwise.
            ShowRing(p, r, held > 0 ? new Color(0.95f, 0.8f, 0.45f, 0.9f) : new Color(1f, 0.35f, 0.3f, 0.9f));
            hoverText = road.Name + ": hold the left mouse button and paint  ·  width " + (r * 2f).ToString("0.#") + " m (" + In.SizeKeys + ")" + (per > 0 ? "  ·  " + per + " " + Defs.Nice(road.CostItem) + " per 2 m" : "") + "  ·  right click: done";
            // A stroke starts only on the press, and only when the cursor is not over a panel.
            if (In.LeftDown && !MouseOverUI()) { Roads.FreeBegin(); roadStarted = true; }
            if (!roadStarted) return;
            // Letting go of the button ends the stroke.
            if (!In.LeftHeld) { roadStarted = false; Roads.FreeEnd(); return; }

            // FreePaint gets held as the affordable tile count and returns how many tiles it
            // built; only those are charged, e.g. 3 tiles at 2 items each spend 6.
            int built = Roads.FreePaint(road, p, held);
            if (built > 0 && per > 0) Economy.Spend(road.CostItem, built * per);
            // freeMissingT limits the missing-items toast to one every 3 seconds while painting
            // goes on.
            if (held <= 0 && Time.time > freeMissingT) { freeMissingT = Time.time + 3f; Toast("Missing: " + Defs.Nice(road.CostItem)); }
        }

        // Narrower or broader: the width in 0.5 m steps, between 1 and 12 m.
        public void RoadWidthStep(int dir) {
            if (road == null) return;
            // Radius times four, rounded and halved, gives the width snapped to half metres. A
            // radius of 1.3 m gives 5.2, rounded to 5, so a width of 2.5 m; one step up makes 3.0
            // m, which is stored in the setting.
            float v = Mathf.Clamp(Mathf.Round(Roads.FreeRadius(road) * 4f) / 2f + dir * 0.5f, 1f, 12f);
            Plugin.RoadWidth.Value = v;
        }

        /// <summary>
        /// Dispatches between three modes: an open Level Ground plan, free painting, and the grid
        /// tool for routes and areas.
        /// </summary>
        private void UpdateRoad() {
            // Level Ground marks cells to be leveled instead of tiles to be built.
            if (road != null && road.Level && levelCells != null) {
                // Right click or Escape drops the marked plan but keeps the road tool.
                if (In.RightDown || In.Pressed(Key.Escape)) { levelCells = null; Roads.HidePreview(); return; }
                Roads.HidePreview();
                Leveling.ShowPlan(levelCells, levelY);
                hoverText = "Level Ground: choose the height and who does the work";
                Vector3 mp; if (MouseGround(out mp)) {
                    // The marked spot nearest the cursor in the horizontal plane is looked up; its
                    // height change is shown only within 1.5 m.
                    Vector3 spot = levelCells.OrderBy(delegate(Vector3 v) { return FlatDist(v - mp); }).First();
                    if (FlatDist(spot - mp) < 1.5f) {
                        // Shows the change next to the old and the new height.
                        float d = levelY - spot.y;
                        hoverText = "Ground " + spot.y.ToString("0.0") + " m → " + levelY.ToString("0.0") + " m  ·  " + (Mathf.Abs(d) < 0.25f ? "hardly changes" : (d > 0f ? "filled up by " + d.ToString("0.0") + " m" : "dug away by " + (-d).ToString("0.0") + " m"));
                    }
                }
                // While a plan is open nothing else of the road tool runs.
                return;
            }
            // Paintable roads without the grid are painted freely.
            if (road != null && road.Ops != null && !Plugin.GridOn.Value) { UpdateRoadFree(); return; }
            // Right click or Escape drops a started route, else leaves the tool.
            if (In.RightDown || In.Pressed(Key.Escape)) {
                if (roadStarted) { roadStarted = false; Roads.HidePreview(); }
                else SetTool(Tool.None);
                return;
            }
            Vector3 p; if (!MouseGround(out p)) return;
            // The cursor point is snapped to the road grid, and the overlay is drawn around it
            // with a spacing of 2.
            p = Roads.Snap(p);
            GridOverlay.Show(p, 2f);

            if (!roadStarted) {
                // Before the first click the preview shows the single snapped cell.
                Roads.Preview(new List<Vector3> { p }, road.Area, true);
                hoverText = road.Name + ": " + (road.Area ? "click the first corner" : "click the start point");
                if (In.LeftDown && !MouseOverUI()) { roadStart = p; roadStarted = true; }
                return;
            }

            // An area to be leveled holds no more than 1200 spots.
            List<Vector3> cells = road.Area ? Roads.AreaCells(roadStart, p) : Roads.Route(roadStart, p);
            int cost = Roads.Cost(road, cells);
            bool afford = road.CostItem == null || Economy.Count(road.CostItem) >= cost;
            // For Level Ground the cost check is replaced by the spot limit, so afford means not
            // too many spots.
            if (road.Level) afford = cells.Count <= Leveling.MaxSpots;
            Roads.Preview(cells, road.Area, afford);
            // A route's length is shown as its cell count times 2 m; areas show their cell count.
            hoverText = road.Name + " – " + (road.Area ? cells.Count + (road.Level ? " spots" : " tiles") : cells.Count * 2 + " m") + (cost > 0 ? ", " + cost + " " + Defs.Nice(road.CostItem) : "") + (road.Level && !afford ? " – too big, at most " + Leveling.MaxSpots : "");

            if (In.LeftDown && !MouseOverUI()) {
                if (road.Level) {
                    if (!afford) { Toast("Too big – mark at most " + Leveling.MaxSpots + " spots at once"); return; }
                    // FreeCells keeps only the spots that may be leveled and returns how many it
                    // skipped in levelSkipped.
                    List<Vector3> work = Leveling.FreeCells(cells, out levelSkipped);
                    roadStarted = false;
                    if (work.Count == 0) { Toast("Nothing to level – every spot is next to a building or path"); return; }
                    // Reach gives the lowest and highest height the marked ground can be brought
                    // to; when it fails, the area is too steep.
                    if (!TerrainWriter.Reach(work, out levelLo, out levelHi)) { Toast("Too steep – the ground can change at most " + Mathf.RoundToInt(TerrainLimit.Max) + " m (TerrainMaxHeightChange). Mark a smaller area"); return; }
                    levelCells = work;
                    // The chosen height starts at the middle of the spots, kept inside the
                    // reachable range: a middle of 14 m with a range from 10 m to 13 m starts at
                    // 13 m. levelMid keeps that starting value.
                    levelY = levelMid = Mathf.Clamp(Leveling.Middle(work), levelLo, levelHi);
                    return;
                }
                // The toast shows the shortfall: a cost of 20 with 12 in store reads Missing: 8.
                if (!afford) { Toast("Missing: " + (cost - Economy.Count(road.CostItem)) + " " + Defs.Nice(road.CostItem)); return; }
                Roads.Build(road, cells);
                if (cost > 0) Economy.Spend(road.CostItem, cost);
                // After a route the end becomes the next start, so further clicks chain segments;
                // an area is finished after one rectangle.
                if (road.Area) roadStarted = false; else roadStart = p;
            }
        }

        // Demolish: every house part counts, not only the active one.
        private void UpdateDemolish() {
            if (In.RightDown || In.Pressed(Key.Escape)) { SetTool(Tool.None); return; }
            AnnoBuilding b = BuildingUnderMouse();
            // Roads are not part of a building: a tile can be taken away on its own.
            // Another player's objects stay out of it.
            GameObject tile = null, wall = null;
            // Road tiles and walls are only looked for when no building is under the cursor, with
            // a raycast that ignores triggers and reaches 800 m.
            if (b == null) {
                RaycastHit rh; Camera cam = Cam();
                if (cam != null && Physics.Raycast(In.MouseRay(cam), out rh, 800f, ~0, QueryTriggerInteraction.Ignore)) {
                    RoadTile rt = rh.collider.GetComponentInParent<RoadTile>();
                    if (rt != null && !Col.Foreign(rt.gameObject)) tile = rt.gameObject;
                    // A wall piece is only taken when the hit was not a road tile, and only when
                    // its network object is not another player's.
                    if (tile == null && Walls.IsWall(rh.collider.gameObject) && !Col.Foreign(rh.collider.GetComponentInParent<ZNetView>())) wall = rh.collider.gameObject;
                }
            }
            // The hover text follows the same priority as the click: building, then road tile,
            // then wall piece.
            hoverText = b != null ? "Demolish: " + b.Def.Name : tile != null ? "Remove road tile" : wall != null ? "Remove wall piece (half the cost back)" : "Demolish: click a building or road";
            if (In.LeftDown && !MouseOverUI()) {
                if (b != null) {
                    int n = HouseGen.Demolish(b.gameObject, true, false);
                    Toast(b.Def.Name + " demolished (" + n + " pieces, half the cost refunded)");
                } else if (tile != null) {
                    // Taken over, then destroyed over the network.
                    ZNetView zn = tile.GetComponent<ZNetView>();
                    // This client claims ownership of the tile's networked object before
                    // ZNetScene.Destroy removes it for everyone.
                    if (zn != null && zn.IsValid()) { zn.ClaimOwnership(); ZNetScene.instance.Destroy(tile); }
                } else if (wall != null) Walls.Remove(wall);
            }
        }

        private void DemolishSelected() {
            int n = 0;
            // The loop runs over a copy of the selection, and only buildings still valid are
            // demolished and counted.
            foreach (AnnoBuilding b in selBuildings.ToArray()) if (b != null && b.Valid) { HouseGen.Demolish(b.gameObject, true, false); n++; }
            ClearSelection();
            Toast(n + " buildings demolished");
        }

        // ---------------------------------------------------------------------
        // Selection. A click selects one building, a drag around several. If the
        // Viking is selected, right click walks the Viking there.

        private void ClearSelection() {
            // Every kind of selection is reset together, along with the ship, the merchant panel,
            // the skipped kinds, the stash lists, another player's squad and the patrol pick.
            selShip = 0;
            merchantOpen = false;
            selTrees.Clear(); selBuildings.Clear(); selSoldiers.Clear(); selViking = false;
            skipKinds.Clear(); selStashB.Clear(); selStashT.Clear();
            ClearForeignSquad();
            patrolPick = false;
        }

        // Any house part, looked up on the hit object.
        // Also sets foreignHover: the owner of another player's building that was
        // just hit, for the hover text – such a building is not selected.
        private AnnoBuilding BuildingUnderMouse() {
            // foreignHover is cleared first, so it only holds an owner when this very call hit
            // another player's object.
            foreignHover = null;
            RaycastHit hit; Camera cam = Cam(); if (cam == null) return null;
            if (!Physics.Raycast(In.MouseRay(cam), out hit, 800f, ~0, QueryTriggerInteraction.Ignore)) return null;
            ZNetView z = hit.collider.GetComponentInParent<ZNetView>();
            if (Col.Foreign(z)) {
                long owner = Col.Of(z);
                Peers.Info pe = Peers.Of(owner);
                // The owner's name is followed, where peer info exists, by the owner entry and
                // whether that player is online or offline.
                foreignHover = Peers.NameOf(owner) + (pe != null ? (pe.Online ? "  (" + pe.Owner + ", online)" : "  (" + pe.Owner + ", offline – resting)") : "");
                return null;
            }
            return BuildingOf(hit.collider.gameObject);
        }

        // Another player's building is neither selected nor demolished. For
        // piece parts without a building component the stamped group id finds
        // the building.
        private static AnnoBuilding BuildingOf(GameObject go) {
            // Parts of another player's objects never resolve to a building, with or without a
            // building component.
            if (Col.Foreign(go.GetComponentInParent<ZNetView>())) return null;
            AnnoBuilding b = go.GetComponentInParent<AnnoBuilding>();
            if (b != null && b.Foreign) return null;
            // A building found directly is mapped to its group's representative, so every part of
            // one house selects the same entry.
            if (b != null) return Primary(b);
            ZNetView zn = go.GetComponentInParent<ZNetView>();
            if (zn == null || !zn.IsValid() || go.GetComponentInParent<Piece>() == null) return null;
            // A group id of zero marks a piece that belongs to no building.
            int g = zn.GetZDO().GetInt("anno_grp", 0);
            if (g == 0) return null;
            return AnnoBuilding.All.FirstOrDefault(delegate(AnnoBuilding a) { return a != null && a.Valid && a.Group == g; });
        }

        /// <summary>
        /// Returns the first valid building in AnnoBuilding.All with the same group id, or b itself
        /// when it has no group or none is found. Selection lists and box selection use it so that
        /// one house appears once.
        /// </summary>
        private static AnnoBuilding Primary(AnnoBuilding b) {
            int g = b.Group;
            if (g == 0) return b;
            return AnnoBuilding.All.FirstOrDefault(delegate(AnnoBuilding a) { return a != null && a.Valid && a.Group == g; }) ?? b;
        }

        private static Camera Cam() { return GameCamera.instance != null ? (GameCamera.instance.GetComponent<Camera>() ?? Camera.main) : Camera.main; }

        private void UpdateSelection() {
            // Destroyed or invalid soldiers are pruned each frame; with none left a pending patrol
            // pick is given up.
            selSoldiers.RemoveAll(delegate(Soldier s) { return s == null || !s.Valid; });
            if (selSoldiers.Count == 0) patrolPick = false;
            // The Viking takes orders; soldiers are selected and then get their
            // own. Right click with the Viking selected: walk there.
            if (selViking && !MouseOverUI()) {
                if (selSoldiers.Count == 0) hoverText = "Right click: walk here";
                // With no soldiers selected the right click only walks the Viking; with soldiers
                // selected it falls through, so the same click also orders the squad.
                if (In.RightDown && !patrolPick) { Vector3 w; if (MouseGround(out w)) { PlayerWorker.MoveTo(w); OrderMarker(w, false); } if (selSoldiers.Count == 0) return; }
            }
            if (selSoldiers.Count > 0 && !MouseOverUI()) {
                Character e = EnemyUnderMouse();
                hoverText = patrolPick ? "Right click: patrol between here and the squad" : e != null ? "Attack: " + Military.NameOf(e) : "Right click: march here";
                // After patrol was chosen, the next right click sets the patrol's far point
                // instead of a march order.
                if (In.RightDown && patrolPick) {
                    patrolPick = false;
                    Vector3 f; if (MouseGround(out f)) { Military.Patrol(selSoldiers, f); OrderMarker(f, false); Toast("The squad patrols between its spot and the marked point"); }
                    return;
                }
                if (In.RightDown) {
                    // A right click on an enemy orders an attack on it, marked in red; otherwise
                    // the squad marches to the ground point.
                    if (e != null) { Military.Order(selSoldiers, e.transform.position, e); OrderMarker(e.transform.position, true); }
                    else { Vector3 d; if (MouseGround(out d)) { Military.Order(selSoldiers, d, null); OrderMarker(d, false); } }
                    return;
                }
            }
            // Input handled for another player's squad ends this frame's selection handling.
            if (ForeignSquadInput()) return;
            // Right click or Escape also closes the open tab and the storage panel, but only when
            // no buildings or trees were selected.
            if (In.RightDown || In.Pressed(Key.Escape)) { if (selBuildings.Count == 0 && selTrees.Count == 0) { tab = null; storageOpen = false; } ClearSelection(); return; }
            // A left press starts a possible drag; the release decides. A move under 8 pixels
            // counts as a click, more as a box, and with Shift held the earlier selection stays.
            if (In.LeftDown && !MouseOverUI()) { dragging = true; dragStart = In.MousePos; }
            if (dragging && In.LeftUp) {
                dragging = false;
                Vector2 end = In.MousePos;
                if (!In.Shift) ClearSelection();
                if ((end - dragStart).magnitude < 8f) ClickSelect(); else BoxSelect(dragStart, end);
            }
        }

        private void ClickSelect() {
            Camera cam = Cam(); if (cam == null) return;
            // A click on a ship is handled first.
            if (ShipClick()) return;
            // The hits include triggers and are sorted by distance, so the nearest object is
            // handled first.
            RaycastHit[] hits = Physics.RaycastAll(In.MouseRay(cam), 800f, ~0, QueryTriggerInteraction.Collide);
            System.Array.Sort(hits, delegate(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); });
            foreach (RaycastHit h in hits) {
                Soldier s = h.collider.GetComponentInParent<Soldier>();
                // Clicking an archer that belongs to a barracks selects the barracks building
                // instead of the squad.
                if (s != null && s.Valid && s.Archer) { AnnoBuilding barracks = s.Barracks(); if (barracks != null) { selBuildings.Add(Primary(barracks)); return; } }
                if (s != null && s.Valid) { SelectSquadOf(s); return; }
                if (h.collider.GetComponentInParent<Player>() == Player.m_localPlayer) { SelectViking(); return; }
                GameObject tree = PlayerWorker.Clearable(h.collider);
                // Trigger colliders are passed over unless they belong to something the Viking can
                // clear.
                if (h.collider.isTrigger && tree == null) continue;
                // MemberClick gets the hit before buildings; if it handles it, selection ends
                // here.
                if (tree == null && MemberClick(h.collider)) return;
                AnnoBuilding b = BuildingOf(h.collider.gameObject);
                if (b != null) {
                    // Clicking a selected building again removes it from the selection.
                    if (selBuildings.Contains(b)) selBuildings.Remove(b); else selBuildings.Add(b);
                    return;
                }
                if (tree != null) Toggle(selTrees, tree);
                // The first hit that is not skipped ends the search, even when it selected
                // nothing.
                return;
            }
        }

        // A soldier belongs to a hut; clicking it selects the whole squad so
        // that it can be ordered together.
        private void SelectSquadOf(Soldier s) {
            selBuildings.Clear(); selTrees.Clear();
            // Shift adds this squad to the soldiers already selected; otherwise it replaces them
            // and drops the Viking.
            if (!In.Shift) { selSoldiers.Clear(); selViking = false; }
            foreach (Soldier t in Military.Squad(s.HutBid)) if (!selSoldiers.Contains(t)) selSoldiers.Add(t);
        }

        // Select a whole workforce (for the Manage menu).
        public void SelectSquad(int bid) {
            ClearSelection();
            selSoldiers.AddRange(Military.Squad(bid));
        }

        private Character EnemyUnderMouse() {
            Camera cam = Cam(); if (cam == null) return null;
            // A hostile hit directly by the ray wins; otherwise the nearest hostile within 3 m of
            // the ground point, measured flat, is taken.
            foreach (RaycastHit h in Physics.RaycastAll(In.MouseRay(cam), 800f, ~0, QueryTriggerInteraction.Ignore)) {
                Character c = h.collider.GetComponentInParent<Character>();
                if (Military.Hostile(c)) return c;
            }
            Vector3 g; if (!MouseGround(out g)) return null;
            Character best = null; float bd = 3f;
            foreach (Character c in Character.GetAllCharacters()) if (Military.Hostile(c)) {
                Vector3 d = c.transform.position - g; d.y = 0f;
                if (d.magnitude < bd) { bd = d.magnitude; best = c; }
            }
            return best;
        }

        // The selection ring at the spot of a right click: where the squad was
        // ordered marches, where it was ordered to attack is drawn red on the
        // monster itself.
        private static void OrderMarker(Vector3 c, bool attack) {
            // The ring is created once, kept across scene loads and reused for every order;
            // without the shader no ring is drawn.
            if (orderRing == null) {
                Shader sh = Shader.Find("Sprites/Default"); if (sh == null) return;
                GameObject go = new GameObject("AnnoOrder");
                UnityEngine.Object.DontDestroyOnLoad(go);
                orderRing = go.AddComponent<LineRenderer>();
                orderRing.sharedMaterial = new Material(sh);
                orderRing.useWorldSpace = true; orderRing.loop = true; orderRing.widthMultiplier = 0.25f;
                orderRing.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            orderRing.gameObject.SetActive(true);
            orderRing.startColor = orderRing.endColor = attack ? new Color(1f, 0.4f, 0.3f, 0.9f) : new Color(0.98f, 0.84f, 0.5f, 0.9f);
            orderRing.positionCount = 32;
            // 32 points on a circle of 1.6 m around the spot, each lifted 0.2 m above the ground
            // under it, so the loop follows the terrain.
            for (int i = 0; i < 32; i++) {
                float a = i * Mathf.PI * 2f / 32f;
                Vector3 p = c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 1.6f;
                p.y = Util.Ground(p) + 0.2f;
                orderRing.SetPosition(i, p);
            }
            // orderUntil stores the time 1.2 seconds ahead.
            orderUntil = Time.time + 1.2f;
        }

        // Clicking the Viking selects the Viking alone; right click then walks it.
        private void SelectViking() {
            selBuildings.Clear(); selTrees.Clear();
            selViking = true;
        }

        private static void Toggle(List<GameObject> list, GameObject go) { if (list.Contains(go)) list.Remove(go); else list.Add(go); }

        private void BoxSelect(Vector2 a, Vector2 b) {
            Camera cam = Cam(); if (cam == null) return;
            // The rectangle is built from the two corners in any order, so dragging in any
            // direction works.
            Rect r = Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
            // Points behind the camera have a screen z of zero or less and never count as inside.
            Func<Vector3, bool> inside = delegate(Vector3 w) { Vector3 s = In.WorldToScreen(cam, w); return s.z > 0f && r.Contains(new Vector2(s.x, s.y)); };

            // Soldiers take priority over the trees and houses in the same box.
            List<Soldier> men = Soldier.All.Where(delegate(Soldier s) { return s != null && s.Valid && inside(s.transform.position + Vector3.up); }).ToList();
            // Soldiers are tested one metre above their feet; when any is in the box, trees and
            // buildings are cleared and only soldiers are added.
            if (men.Count > 0) {
                selBuildings.Clear(); selTrees.Clear();
                foreach (Soldier s in men) if (!selSoldiers.Contains(s)) selSoldiers.Add(s);
                Player me = Player.m_localPlayer;
                // The Viking joins the selection when it stands inside the box as well.
                if (me != null && inside(me.transform.position + Vector3.up)) selViking = true;
                Toast(selSoldiers.Count + " soldiers selected  ·  right click to give orders");
                return;
            }

            HashSet<GameObject> hit = new HashSet<GameObject>();
            // Trees are searched in a sphere of at least 60 m around the focus, growing with the
            // camera distance: at a distance of 50 the reach is 80 m.
            float reach = Mathf.Max(60f, dist * 1.6f);
            // Triggers are included, since clearable objects may only have trigger colliders.
            foreach (Collider c in Physics.OverlapSphere(Focus, reach, ~0, QueryTriggerInteraction.Collide)) {
                GameObject tree = PlayerWorker.Clearable(c);
                if (tree != null && inside(tree.transform.position)) hit.Add(tree);
            }
            foreach (GameObject t in hit) if (!selTrees.Contains(t)) selTrees.Add(t);

            foreach (AnnoBuilding bld in AnnoBuilding.All) {
                if (bld == null || !bld.Valid) continue;
                if (!inside(bld.transform.position)) continue;
                // Each building is mapped to its group's representative, so a house with several
                // parts is added once.
                AnnoBuilding p = Primary(bld);
                if (!selBuildings.Contains(p)) selBuildings.Add(p);
            }
            if (hit.Count + selBuildings.Count > 0) Toast(hit.Count + " objects, " + selBuildings.Count + " buildings selected");
        }

        // ---------------------------------------------------------------------
        // UI.

        // Remote control for storage: open and close the panel from outside.
        public void RemoteStorage(bool on) { storageOpen = on; }

        public static void ClearNotes() { notes.Clear(); }

        // Hints off: the notices that explain the controls are dropped.
        public static void Toast(string s) {
            // With hints off, notices that mention the controls are not shown.
            if (string.IsNullOrEmpty(s)) return;
            if (!Hints) {
                if (s.Contains("WASD") || s.Contains("right click") || s.Contains("click a building")) return;
            }
            // The same text already shown only gets its 5 seconds renewed instead of a second
            // entry; at most 5 notes stay, the oldest removed first.
            Note d = notes.FirstOrDefault(delegate(Note n) { return n.Text == s; });
            if (d != null) { d.Until = Time.time + 5f; return; }
            notes.Add(new Note { Text = s, Until = Time.time + 5f });
            while (notes.Count > 5) notes.RemoveAt(0);
        }

        // Registers the rectangle so that clicks on it don't reach the game. On
        // the repaint it is stored with its layer and order; the order index
        // advances on every pass.
        private Rect Reg(Rect r) {
            // While a UI pass is set the rectangle is returned unchanged and the order index does
            // not advance.
            if (UI.Pass != null) return r;
            if (UI.Repaint) { uiNext.Add(r); uiLayerNext.Add(UI.Layer); uiOrderNext.Add(UI.Order); }
            // The order index advances on every other call, repaint or not, so each rectangle gets
            // the same index in every event of a frame.
            UI.Order++;
            return r;
        }

        private bool MouseOverUI() {
            if (!Active) return false;
            // The mouse position is tested against the rectangles kept in uiRects.
            Vector2 m = UI.MouseFromInput();
            foreach (Rect r in uiRects) if (r.Contains(m)) return true;
            // The IMGUI settings window also occupies the top center.
            return DevTools.WindowRect.Contains(new Vector2(In.MousePos.x, Screen.height - In.MousePos.y));
        }
    }
}
