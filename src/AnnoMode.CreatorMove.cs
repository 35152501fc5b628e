/*
 * Edits what is selected in the Creator: moving, turning, copying and deleting the selected units,
 * splitting a house into floor levels to look inside it, and the pipette that turns a clicked
 * thing into something to place again. A move works on a snapshot. CrMoveStart records each
 * object's position and rotation, CrMoveApply places the objects relative to that snapshot each
 * frame, and then either CrMoveCommit respawns them inside one EdBegin/EdCommit step or
 * CrMoveCancel puts them back. Turning and copying reuse that same start, apply and commit path.
 * Floor levels from CrComputeFloors feed CrShowFloor, which disables renderers and keeps them in
 * crHidR so CrFloorsOff can turn them back on; the actions that change objects call CrFloorsOff
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValheimAnno {
    public partial class AnnoMode {
        /// <summary>
        /// Joins the bounds of every selected unit and returns their center, with its height set to
        /// the ground below that center. With no units, the bounds stay default and the center
        /// starts at the origin.
        /// </summary>
        Vector3 CrSelCenter() {
            bool any = false; Bounds b = default;
            foreach (var u in crSelU) { if (!any) { b = u.B; any = true; } else b.Encapsulate(u.B); }
            Vector3 c = b.center; c.y = Util.Ground(c);
            return c;
        }

        // Pick up the selection: it follows the mouse, R turns it, the arrow keys change its height, a click puts it down.
        void CrMoveStart(bool fromCopy) {
            // Checked again after the refresh, because refreshing can leave no units to carry.
            if (crSelU.Count == 0) return;
            CrFloorsOff();
            CrRefreshAll();
            if (crSelU.Count == 0) return;
            // The three lists run in parallel: index i in crMovePos and crMoveRot holds the
            // position and rotation that crMoveObjs[i] had when it was picked up.
            crMoveObjs.Clear(); crMovePos.Clear(); crMoveRot.Clear();
            foreach (var u in crSelU)
                foreach (var o in u.Objs)
                    if (o != null) { crMoveObjs.Add(o); crMovePos.Add(o.transform.position); crMoveRot.Add(o.transform.rotation); }
            crMovePivot = CrSelCenter();
            // The mouse's ground point is where the drag is measured from; if the mouse is not
            // over the ground, the pivot takes its place.
            crMoveFrom = MouseGround(out Vector3 p) ? p : crMovePivot;
            crMoveYaw = 0; crMoveLift = 0;
            crMoving = true;
            // Calls from turning and copying pass true, so only the caller's own toast appears.
            if (!fromCopy) Toast("Moving  ·  click places it  ·  R turns  ·  arrow keys up/down change the height  ·  right click cancels");
        }

        /// <summary>
        /// Places every carried object from its stored offset to the pivot, turned by yaw, around
        /// the pivot moved by delta in x and z only. Height follows the ground at the new spot plus
        /// lift. Example: pivot at height 10, ground 12 at the target, lift 0.5 gives ground = 2.5,
        /// so every object ends 2.5 m above where it was picked up.
        /// </summary>
        void CrMoveApply(Vector3 delta, float yaw, float lift) {
            Quaternion rot = Quaternion.Euler(0, yaw, 0);
            Vector3 to = crMovePivot + new Vector3(delta.x, 0, delta.z);
            float ground = Util.Ground(to) - crMovePivot.y + lift;
            for (int i = 0; i < crMoveObjs.Count; i++) {
                GameObject o = crMoveObjs[i];
                if (o == null) continue;
                Vector3 d = crMovePos[i] - crMovePivot;
                // The turn is only around the vertical axis, so each object's height above the
                // pivot is kept.
                o.transform.position = new Vector3(to.x, crMovePivot.y + ground, to.z) + rot * d;
                o.transform.rotation = rot * crMoveRot[i];
            }
            // The unit bounds are recomputed so the drawn boxes follow the objects.
            foreach (var u in crSelU) CrBounds(u);
        }

        void UpdateCrMove() {
            // Yaw is not wrapped here; the hover text wraps it, so one Shift+R from 0 shows 345°.
            if (In.Pressed(Key.R)) crMoveYaw += In.Shift ? -15 : 15;
            if (In.Pressed(Key.UpArrow)) crMoveLift += 0.5f;
            if (In.Pressed(Key.DownArrow)) crMoveLift -= 0.5f;
            // When the mouse is off the ground or over the UI, nothing is moved, and the objects
            // stay where the last frame put them.
            if (MouseGround(out Vector3 p) && !MouseOverUI())
                CrMoveApply(p - crMoveFrom, crMoveYaw, crMoveLift);
            // The lift format prints "+1.5" or "-0.5", and a plain "0" when there is no lift.
            hoverText = "Moving " + CrSelName() + "  ·  click places it  ·  R turns (" +
                        Mathf.RoundToInt(Mathf.Repeat(crMoveYaw, 360)) + "°)  ·  arrow keys height (" + crMoveLift.ToString("+0.0;-0.0;0") + " m)  ·  right click cancels";
            if (In.LeftDown && !MouseOverUI()) CrMoveCommit();
        }

        /// <summary>
        /// Restores each carried object to the position and rotation stored at pick-up. The stored
        /// lists are left as they are and are cleared at the next start.
        /// </summary>
        void CrMoveCancel() {
            for (int i = 0; i < crMoveObjs.Count; i++)
                if (crMoveObjs[i] != null) { crMoveObjs[i].transform.position = crMovePos[i]; crMoveObjs[i].transform.rotation = crMoveRot[i]; }
            foreach (var u in crSelU) CrBounds(u);
            crMoving = false; crMoveObjs.Clear();
        }

        /// <summary>
        /// One unit gives its own name; any other count gives "N things", including "0 things".
        /// </summary>
        string CrSelName() => crSelU.Count == 1 ? crSelU[0].Name : crSelU.Count + " things";

        // Put it down: destroy and respawn the whole selection and record it as one step so Ctrl+Z puts it back
        // where it was.
        void CrMoveCommit() {
            // Moving ends first, so the next frame does not call UpdateCrMove on objects that are
            // about to be destroyed.
            crMoving = false;
            // Maps each destroyed object to its respawned copy, so the units can swap their
            // references afterwards.
            var place = new Dictionary<GameObject, GameObject>();
            EdBegin("Move " + CrSelName());
            for (int i = 0; i < crMoveObjs.Count; i++) {
                GameObject o = crMoveObjs[i];
                if (o == null) continue;
                ZNetView z = o.GetComponent<ZNetView>();
                if (z == null || !z.IsValid()) continue;
                // rm is the snapshot at the carried position and is what gets respawned. was is
                // the same snapshot with the pick-up position and rotation, and it goes into Gone
                // so undo brings the object back where it started.
                Removed rm = EdSnap(o);
                Removed was = rm;
                was.Pos = crMovePos[i]; was.Rot = crMoveRot[i];
                edCur.Gone.Add(was);
                // Ownership is claimed before the object is destroyed through ZNetScene.
                z.ClaimOwnership();
                ZNetScene.instance.Destroy(o);
                GameObject n = Respawn(rm);
                var nz = n != null ? n.GetComponent<ZNetView>() : null;
                // Only a respawn with a valid ZNetView is recorded as made and entered in the map.
                if (nz != null && nz.IsValid()) { edCur.Made.Add(nz.GetZDO().m_uid); place[o] = n; }
            }
            EdCommit();
            var made = new HashSet<GameObject>(place.Values);
            foreach (var u in crSelU) {
                for (int k = 0; k < u.Objs.Count; k++)
                    if (u.Objs[k] != null && place.TryGetValue(u.Objs[k], out var n)) u.Objs[k] = n;
                // Objects that were skipped or failed to respawn drop out of the unit. Only
                // objects that are in made stay.
                u.Objs.RemoveAll(o => o == null || !made.Contains(o));
                // Units without a group keep a list of their objects' ids, so that list is rebuilt
                // from the new objects.
                if (u.Group == null) { u.Ids.Clear(); foreach (var o in u.Objs) { var z = o.GetComponent<ZNetView>(); if (z != null && z.IsValid()) u.Ids.Add(z.GetZDO().m_uid); } }
                CrBounds(u);
            }
            crMoveObjs.Clear();
            // Heights may have changed, so the floor levels are computed again.
            crFloors = CrComputeFloors();
            Features.Use("creator.move");
        }

        /// <summary>
        /// Turns the selection around its center in place, as one undo step, by running a start, a
        /// zero move with the given yaw, and a commit in one call.
        /// </summary>
        void CrTurnSel(float deg) {
            CrMoveStart(true);
            CrMoveApply(Vector3.zero, deg, 0);
            CrMoveCommit();
            Toast("Turned " + deg.ToString("+0;-0") + "°  ·  Ctrl+Z undoes it");
        }

        /// <summary>
        /// Snapshots each valid object into Gone before destroying it, so one undo brings the whole
        /// selection back. The selection is cleared afterwards.
        /// </summary>
        void CrDeleteSel() {
            if (crSelU.Count == 0) return;
            CrFloorsOff();
            CrRefreshAll();
            string name = CrSelName();
            int n = 0;
            EdBegin("Delete " + name);
            foreach (var u in crSelU)
                foreach (var o in u.Objs.ToList()) {
                    if (o == null) continue;
                    ZNetView z = o.GetComponent<ZNetView>();
                    if (z == null || !z.IsValid()) continue;
                    edCur.Gone.Add(EdSnap(o));
                    z.ClaimOwnership();
                    ZNetScene.instance.Destroy(o);
                    n++;
                }
            EdCommit();
            CrClearSel();
            Features.Use("creator.delete");
            Toast(name + " deleted  ·  Ctrl+Z brings it back");
        }

        // Each selected unit is placed again once, a bit beside the whole selection; a house gets a group of its own.
        // The copy is carried along right away and set down with a click.
        void CrDuplicate() {
            if (crSelU.Count == 0) return;
            CrFloorsOff();
            CrRefreshAll();
            if (crSelU.Count == 0) return;
            // Joins the bounds of the whole selection; the copies are shifted by its width plus 2
            // m along x. Example: a selection 8 m wide is copied 10 m to the +x side.
            Bounds all = default; bool any = false;
            foreach (var u in crSelU) { if (!any) { all = u.B; any = true; } else all.Encapsulate(u.B); }
            Vector3 shift = new Vector3(all.size.x + 2f, 0, 0);
            var made = new List<CrUnit>();
            EdBegin("Copy " + CrSelName());
            foreach (var u in crSelU) {
                // A unit with a group gets a new group id, "H" and the first ten characters of a
                // new GUID, so the copy is a house of its own. Units without a group stay without
                // one.
                var c = new CrUnit { Name = u.Name, Group = u.Group != null ? "H" + Guid.NewGuid().ToString("N").Substring(0, 10) : null };
                Vector3 ub = u.B.center;
                // The height change of the ground between a unit's center and the shifted spot is
                // added to the copy's height, so the copy follows the terrain.
                float up = Util.Ground(ub + shift) - Util.Ground(ub);
                foreach (var o in u.Objs) {
                    if (o == null) continue;
                    Removed r = EdSnap(o);
                    // Clearing Was leaves the copy unlinked to the id of the object it was copied
                    // from.
                    r.Was = ZDOID.None;
                    r.Pos = r.Pos + shift + new Vector3(0, up, 0);
                    if (c.Group != null) r.Deco = c.Group;
                    GameObject n = Respawn(r);
                    var zz = n != null ? n.GetComponent<ZNetView>() : null;
                    if (zz == null || !zz.IsValid()) continue;
                    edCur.Made.Add(zz.GetZDO().m_uid);
                    c.Objs.Add(n);
                    if (c.Group == null) c.Ids.Add(zz.GetZDO().m_uid);
                }
                // A unit for which nothing respawned is left out of the new selection.
                if (c.Objs.Count > 0) { CrBounds(c); made.Add(c); }
            }
            EdCommit();
            CrClearSel();
            CrSetSel(made, false, false);
            Features.Use("creator.copy_object");
            // The copies are carried at once. A right click cancels back to the shifted spot
            // recorded here, so the copies stay there.
            CrMoveStart(true);
            Toast("Copied  ·  move it where you want it and click  ·  right click leaves it there");
        }

        /// <summary>
        /// Highest world renderer bound, leaving out particle systems. Without any renderer, the
        /// object's own position height is returned; CrMinY does the same for the lowest bound.
        /// </summary>
        static float CrMaxY(GameObject o) {
            float v = float.MinValue;
            foreach (var r in o.GetComponentsInChildren<Renderer>())
                if (!(r is ParticleSystemRenderer)) v = Mathf.Max(v, r.bounds.max.y);
            return v == float.MinValue ? o.transform.position.y : v;
        }
        static float CrMinY(GameObject o) {
            float v = float.MaxValue;
            foreach (var r in o.GetComponentsInChildren<Renderer>())
                if (!(r is ParticleSystemRenderer)) v = Mathf.Min(v, r.bounds.min.y);
            return v == float.MaxValue ? o.transform.position.y : v;
        }

        /// <summary>
        /// Finds the floor levels of the selection from the heights of Piece objects whose prefab
        /// name contains "floor" but not "stair". Returns null when there are fewer than two
        /// levels.
        /// </summary>
        List<float> CrComputeFloors() {
            var levels = new List<float>();
            foreach (var u in crSelU)
                foreach (var o in u.Objs) {
                    if (o == null || o.GetComponent<Piece>() == null) continue;
                    string n = Util.PrefabName(o).ToLowerInvariant();
                    if (n.Contains("floor") && !n.Contains("stair")) levels.Add(o.transform.position.y);
                }
            if (levels.Count < 2) return null;
            levels.Sort();
            var clusters = new List<List<float>>();
            foreach (float y in levels) {
                // A height joins the current cluster when it is less than 0.8 m above the
                // cluster's last value, so a chain of small steps can make one cluster grow taller
                // than 0.8 m.
                if (clusters.Count > 0 && y - clusters[clusters.Count - 1].Last() < 0.8f)
                    clusters[clusters.Count - 1].Add(y);
                else clusters.Add(new List<float> { y });
            }
            // Clusters too small to count are dropped: at least 2 pieces, or 4% of all floor
            // pieces, whichever is more (100 pieces give 4). Each cluster that is kept gives its
            // middle value.
            int min = Mathf.Max(2, Mathf.RoundToInt(levels.Count * 0.04f));
            var big = clusters.Where(c => c.Count >= min).Select(c => c[c.Count / 2]).ToList();
            var final = new List<float>();
            foreach (float y in big)
                if (final.Count == 0 || y - final[final.Count - 1] >= 1.6f) final.Add(y);
            return final.Count >= 2 ? final : null;
        }

        void CrFloorsOff() {
            // Turns back on everything that CrShowFloor hid; crFloor -1 means the whole house is
            // shown.
            foreach (var r in crHidR) if (r != null) r.enabled = true;
            foreach (var c in crHidC) if (c != null) c.enabled = true;
            crHidR.Clear(); crHidC.Clear();
            crFloor = -1;
        }

        // show floor k and hide everything above it; k == -1 shows the whole house
        void CrShowFloor(int k) {
            CrFloorsOff();
            CrRefreshAll();
            if (crFloors == null || k < 0 || k >= crFloors.Count) return;
            crFloor = k;
            // The cut is 0.35 m below the next floor, or 2.6 m above the top floor. With floors
            // [0, 3, 6], k = 1 cuts at 5.65 and k = 2 at 8.6.
            float cut = k + 1 < crFloors.Count ? crFloors[k + 1] - 0.35f : crFloors[k] + 2.6f;
            foreach (var u in crSelU)
                foreach (var o in u.Objs) {
                    if (o == null) continue;
                    // An object is hidden when its lowest visible point is above the cut.
                    bool hide = CrMinY(o) > cut;
                    // A roof that starts below the cut is still hidden if it reaches more than 0.5
                    // m above it.
                    if (!hide && Util.PrefabName(o).ToLowerInvariant().Contains("roof") && CrMaxY(o) > cut + 0.5f) hide = true;
                    if (hide)
                        foreach (var r in o.GetComponentsInChildren<Renderer>())
                            if (r.enabled) { r.enabled = false; crHidR.Add(r); }
                }
            Features.Use("creator.floors");
        }

        /// <summary>
        /// Index 0 is "Ground floor", and index k is named "Floor k+1".
        /// </summary>
        string CrFloorName(int k) => k == 0 ? "Ground floor" : "Floor " + (k + 1);

        // Eyedrop: a house placed in the Creator becomes a blueprint you can place again, a build piece is picked in
        // the piece editor, anything else (a tree, a rock, a bush) is stamped right where you click.
        void UpdateCrEyedrop() {
            HideRing();
            // While a stamp is picked, all input goes to placing it.
            if (crStamp != null) { UpdateCrStamp(); return; }
            CrHover();
            CrDrawBoxes();
            hoverText = crHov != null ? "Pipette  ·  " + crHov.Name + "  ·  click to build more of it" : "Pipette  ·  click a house, a piece, a tree or a rock to build more of it";
            if (In.LeftDown && !MouseOverUI() && crHov != null) CrPipette(crHov);
        }

        void CrPipette(CrUnit u) {
            if (u == null) return;
            CrRefresh(u);
            if (u.Objs.Count == 0) return;
            var first = u.Objs.FirstOrDefault(o => o != null);
            if (first == null) return;
            Features.Use("creator.pipette");
            // A grouped unit is a house. Its blueprint comes from the stem and yaw stored on the
            // first object's ZDO, or else it is captured from the pieces. A captured one starts at
            // yaw 0 because its parts keep their world rotation.
            if (u.Group != null) {
                ZDO z = first.GetComponent<ZNetView>().GetZDO();
                string stem = z.GetString(BpKey, "");
                ImportedBP bp = stem.Length > 0 ? Imports.ByStem(stem) : null;
                float yaw = z.GetFloat(BpYawKey, 0);
                if (bp == null) { bp = CrCapture(u); yaw = 0; }
                if (bp == null) { Toast("Can't copy this one"); return; }
                CrSelReset();
                SelectEd(Ed.House);
                CrSelectBp(bp);
                crBpYaw = yaw;
                Toast("Picked " + bp.Name + "  ·  click to place copies  ·  R turns");
                return;
            }
            Piece piece = first.GetComponent<Piece>();
            string prefab = Util.PrefabName(first);
            // A build piece is matched by prefab name against CrPieces and opened in the piece
            // editor at the clicked object's yaw.
            if (piece != null) {
                Piece same = CrPieces().FirstOrDefault(p => Util.PrefabName(p.gameObject) == prefab);
                if (same != null) {
                    CrSelReset();
                    SelectEd(Ed.Piece);
                    CrSelectPiece(same);
                    crPieceYaw = Mathf.Repeat(first.transform.rotation.eulerAngles.y, 360);
                    Toast("Picked " + u.Name + "  ·  click to place  ·  R turns");
                    return;
                }
            }
            // Anything else, including a piece with no match in CrPieces, becomes a stamp of its
            // prefab with the clicked object's scale and yaw. The ghost stays hidden until the ray
            // hits something.
            GameObject g = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (g == null) { Toast("Can't copy this one"); return; }
            CrStampOff();
            crStamp = prefab;
            crStampScale = first.transform.localScale;
            crStampYaw = first.transform.rotation.eulerAngles.y;
            // Only objects without a Piece count as nature, which snaps to the ground and turns
            // randomly.
            crStampNature = piece == null;
            crStampGhost = MakeGhost(g);
            crStampGhost.transform.localScale = crStampScale;
            crStampGhost.SetActive(false);
            crHov = null;
            if (crHovLR != null) crHovLR.gameObject.SetActive(false);
            Toast("Picked " + u.Name + "  ·  click to place more  ·  right click picks something else");
        }

        void CrStampOff() {
            crStamp = null;
            if (crStampGhost != null) Destroy(crStampGhost);
            crStampGhost = null;
        }

        void UpdateCrStamp() {
            // Unlike the move yaw, this yaw is wrapped to 0–360 at once.
            if (In.Pressed(Key.R)) crStampYaw = Mathf.Repeat(crStampYaw + (In.Shift ? -15 : 15), 360);
            RaycastHit h = default;
            bool ok = !MouseOverUI() && CrPieceRay(out h);
            if (!ok) { if (crStampGhost != null) crStampGhost.SetActive(false); hoverText = "Pipette  ·  " + crStamp; return; }
            // Nature is put at the ground height under the hit point; pieces go at the hit point
            // itself.
            Vector3 at = crStampNature ? new Vector3(h.point.x, Util.Ground(h.point), h.point.z) : h.point;
            Quaternion rot = Quaternion.Euler(0, crStampYaw, 0);
            if (crStampGhost != null) {
                crStampGhost.SetActive(true);
                crStampGhost.transform.position = at;
                crStampGhost.transform.rotation = rot;
            }
            hoverText = "Pipette  ·  click places  ·  R turns" + (crStampNature ? " (each one turns a bit by itself)" : "") + "  ·  right click picks something else";
            // Every frame moves the ghost, but only a click places. Each placement is its own undo
            // step.
            if (!In.LeftDown) return;
            GameObject g = ZNetScene.instance.GetPrefab(crStamp);
            if (g == null) return;
            EdBegin("Place " + crStamp);
            GameObject n = Instantiate(g, at, rot);
            var nz = n.GetComponent<ZNetView>();
            if (nz != null && nz.IsValid()) {
                // Scale is only set when it is not 1; a failure is logged quietly and the
                // placement is kept.
                if (crStampScale != Vector3.one) { try { nz.SetLocalScale(crStampScale); } catch (Exception e) { Plugin.Quiet(e, "Cr.Stamp"); } }
                edCur.Made.Add(nz.GetZDO().m_uid);
            }
            EdCommit();
            // After each nature placement the next yaw is random, so stamped trees and rocks do
            // not all face one way.
            if (crStampNature) crStampYaw = UnityEngine.Random.Range(0f, 360f);
        }

        /// <summary>
        /// Builds a blueprint from the unit's Piece objects only, centered on the middle of their
        /// x/z spread. The base height is 0.12 m below the lowest floor piece, or the lowest part
        /// if there is no floor.
        /// </summary>
        ImportedBP CrCapture(CrUnit u) {
            var parts = u.Objs.Where(o => o != null && o.GetComponent<Piece>() != null).ToList();
            if (parts.Count == 0) return null;
            var bp = new Blueprint { Type = BType.None };
            float x0 = parts.Min(o => o.transform.position.x), x1 = parts.Max(o => o.transform.position.x);
            float z0 = parts.Min(o => o.transform.position.z), z1 = parts.Max(o => o.transform.position.z);
            var floors = parts.Where(o => Util.PrefabName(o).ToLowerInvariant().Contains("floor")).ToList();
            float y = floors.Count > 0 ? floors.Min(o => o.transform.position.y) - 0.12f : parts.Min(o => o.transform.position.y);
            Vector3 c = new Vector3((x0 + x1) / 2, y, (z0 + z1) / 2);
            // Half sizes are half the spread plus 1 m, and at least 1. Example: parts from x 10 to
            // 18 give center 14 and HalfW 5.
            bp.HalfW = Mathf.Max(1, (x1 - x0) / 2 + 1); bp.HalfD = Mathf.Max(1, (z1 - z0) / 2 + 1);
            foreach (var o in parts)
                bp.Parts.Add(new BPPart { Prefab = Util.PrefabName(o), Pos = o.transform.position - c, Rot = o.transform.rotation, Tag = BType.None });
            return ImportedBP.FromPlan(u.Name, bp);
        }

        /// <summary>
        /// Draws the selection panel from y downwards and advances y past what it drew.
        /// </summary>
        void CrPickOptions(float x, ref float y, float w) {
            if (crSelU.Count == 0) {
                UI.Text(new Rect(x, y, w, 120), "<color=#b3b0a3>Click a house or anything else to select it. Shift+click adds more, drag a box to select many at once. Alt+click deletes right away.\n\nHouses you placed in the Creator are picked as a whole.</color>", UI.TinyWrap);
                y += 124; return;
            }
            CrLabel(x, ref y, w, crSelU.Count == 1 ? "Selected" : crSelU.Count + " selected");
            int all = crSelU.Sum(u => u.Objs.Count);
            // At most four units are listed by name; the rest are counted in one line.
            foreach (var u in crSelU.Take(4)) {
                UI.Text(new Rect(x, y, w, 20), u.Name + (u.Group != null ? "  <color=#b3b0a3>" + u.Objs.Count + " pieces</color>" : ""), UI.Small);
                y += 21;
            }
            if (crSelU.Count > 4) { UI.Text(new Rect(x, y, w, 18), "<color=#b3b0a3>+ " + (crSelU.Count - 4) + " more  ·  " + all + " objects</color>", UI.Tiny); y += 20; }
            y += 6;
            float bw = (w - 6) / 2;
            // While moving, the action buttons are replaced by a hint.
            if (crMoving) {
                UI.Text(new Rect(x, y, w, 40), "<color=#f5d07a>Moving: click places it, right click cancels.</color>", UI.TinyWrap); y += 44;
            } else {
                if (UI.Button(new Rect(x, y, bw, SelRowH), "Move  (M)", false, true)) CrMoveStart(false);
                if (UI.Button(new Rect(x + bw + 6, y, bw, SelRowH), "Turn 15°  (R)", false, true)) CrTurnSel(15);
                y += 36;
                if (UI.Button(new Rect(x, y, bw, SelRowH), "Copy  (Ctrl+D)", false, true)) CrDuplicate();
                if (UI.Button(new Rect(x + bw + 6, y, bw, SelRowH), "Delete  (Del)", true, true)) CrDeleteSel();
                y += 36;
                if (UI.Button(new Rect(x, y, bw, SelRowH), "Pipette", false, true)) { var first = crSelU[0]; SelectEd(Ed.Eyedrop); CrPipette(first); }
                if (UI.Button(new Rect(x + bw + 6, y, bw, SelRowH), "Deselect  (Esc)", false, true)) CrClearSel();
                y += 40;
            }
            if (crFloors != null && crFloors.Count > 1) {
                CrLabel(x, ref y, w, "Floors");
                var labels = new List<string> { "All" };
                // The first chip shows everything; chip i > 0 stands for floor i-1. With 3 floors
                // there are 4 labels in one row of 4 columns.
                for (int i = 0; i < crFloors.Count; i++) labels.Add(i == 0 ? "Ground" : (i + 1).ToString());
                int cols = Mathf.Min(labels.Count, 4);
                float cw = (w - (cols - 1) * 6) / cols;
                for (int i = 0; i < labels.Count; i++) {
                    var r = new Rect(x + (i % cols) * (cw + 6), y + (i / cols) * RowH, cw, SelRowH);
                    bool on = (i == 0 && crFloor < 0) || (i > 0 && crFloor == i - 1);
                    // Chip clicks are ignored while moving, so a floor change cannot hide parts
                    // during a move.
                    if (EdChip(r, labels[i], on, "crfloor:" + i, i == 0 ? "Show the whole house." : "Show " + CrFloorName(i - 1).ToLowerInvariant() + ": everything above it is hidden (only for you), so you can look inside. Arrow keys up/down switch floors.") && !crMoving)
                        CrShowFloor(i - 1);
                }
                y += Mathf.CeilToInt((float)labels.Count / cols) * RowH + 4;
                UI.Text(new Rect(x, y, w, 36), "<color=#b3b0a3>Hidden parts are only hidden for you and come back when you deselect.</color>", UI.TinyWrap);
                y += 38;
            }
        }

        /// <summary>
        /// Shows the picked prefab name, with underscores as spaces, and a button that drops the
        /// stamp; with nothing picked, shows help text.
        /// </summary>
        void CrEyedropOptions(float x, ref float y, float w) {
            if (crStamp != null) {
                CrLabel(x, ref y, w, "Picked");
                UI.Text(new Rect(x, y, w, 22), crStamp.Replace("_", " "), UI.Small);
                y += 26;
                if (UI.Button(new Rect(x, y, w, SelRowH), "Pick something else", false, true)) CrStampOff();
                y += 38; return;
            }
            UI.Text(new Rect(x, y, w, 110), "<color=#b3b0a3>Click anything to build more of it: a house becomes a blueprint you can place again, a build piece opens it in Build pieces, trees, rocks and bushes are placed right here with each click.</color>", UI.TinyWrap);
            y += 114;
        }
    }
}
