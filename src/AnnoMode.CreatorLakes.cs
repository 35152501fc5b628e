/*
 * Runs three creator tools: lakes drawn as a shore, single build pieces placed from the hammer's
 * table, and imported blueprints chosen for a house. Each tool has a per-frame Update method that
 * reads input, moves a preview (a line, a ring or a ghost) and acts on click. Its Options method
 * draws an IMGUI panel that sets the shared selection fields (crPiece, crBp, their ghosts, yaw,
 * grid and snap settings) that the Update method reads. World changes go between EdBegin and
 * EdCommit, and edCur records what was made, removed or overwritten in between.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ValheimAnno
{
    public partial class AnnoMode
    {
        /// <summary>
        /// Turns an open list of clicked points into a smooth closed loop by padding it so the
        /// curve wraps around, then cutting the padding back off.
        /// </summary>
        static List<Vector3> CrClosed(List<Vector3> pts)
        {
            // With fewer than three points there is no loop to close, so a copy of the input comes
            // back unchanged.
            if (pts.Count < 3) return new List<Vector3>(pts);
            // The padded list is last, p0 … pn-1, p0, p1, so the curve has a neighbour on both
            // sides of every original point, including the seam.
            List<Vector3> d = new List<Vector3>(pts); d.Add(pts[0]); d.Add(pts[1]); d.Insert(0, pts[pts.Count - 1]);
            List<Vector3> c = CrCurve(d);
            // a0 and a1 trim one segment's share of samples from each end. For example, four
            // points give seven padded points (six segments); if CrCurve returns 60 points, a0 =
            // 10 and a1 = 50.
            int t = c.Count; int a0 = Mathf.RoundToInt(t / (float)(d.Count - 1)); int a1 = t - Mathf.RoundToInt(t / (float)(d.Count - 1));
            // In that example this keeps the middle 40 samples. At least three are kept so the
            // result is still a loop.
            return c.Skip(a0).Take(Mathf.Max(3, a1 - a0)).ToList();
        }

        // ---------------- Lakes: draw the shore, level it, flood the inside ----------------
        void UpdateCrLake()
        {
            HideRing();
            // Backspace drops only the most recent shore point, so it can undo points one by one.
            if (In.Pressed(Key.Backspace) && crPts.Count > 0) crPts.RemoveAt(crPts.Count - 1);
            // Enter closes the lake with at least three points, even when the mouse is off the
            // ground.
            if (In.Pressed(Key.Enter) || In.Pressed(Key.NumpadEnter)) { if (crPts.Count >= 3) { CrMakeLake(); return; } }
            bool hit = MouseGround(out Vector3 g) && !MouseOverUI();
            // T sets the water height only when a fixed level is in use. It snaps to the ground
            // under the cursor rounded to the nearest half metre, for example 12.3 becomes 12.5.
            if (hit && crLakeFixed && In.Pressed(Key.T))
            {
                crLakeLevel = Mathf.Round(Util.Ground(g) * 2f) / 2f;
                Toast("Water height " + Mathf.RoundToInt(crLakeLevel - AnnoWorld.Water) + " m above the sea");
            }
            // The preview includes the cursor as a trial next point, so the loop shows where the
            // shore would run.
            List<Vector3> path = new List<Vector3>(crPts);
            if (hit && crPts.Count > 0) path.Add(g);
            if (path.Count >= 3) { List<Vector3> c = CrClosed(path); c.Add(c[0]); CrLine(0, c, new Color(0.35f, 0.7f, 1f, 1f)); for (int i = 1; i < 3; i++) if (crLR[i] != null) crLR[i].gameObject.SetActive(false); }
            else if (path.Count == 2) CrLine(0, path, new Color(0.35f, 0.7f, 1f, 1f));
            else CrHidePath();
            // Without a ground hit, no ring is shown and no click is taken; the preview above
            // still updates.
            if (!hit) return;
            ShowRing(g, 1f, new Color(0.35f, 0.7f, 1f, 0.9f));
            // Before the first point is set, the cursor is checked for existing water so Delete
            // can remove it. Once drawing has begun this is skipped.
            string drop = crPts.Count == 0 ? Rivers.IdAt(g) : null;
            if (drop != null && In.Pressed(Key.Delete)) { CrRemoveRiver(drop); return; }
            hoverText = crPts.Count == 0
                ? (drop != null ? "Lake  ·  Del removes this water  ·  click to start a new lake" : "Lake  ·  click around the shore")
                : "Lake  ·  click more shore points, the first point or Enter makes it  ·  Backspace undoes a point";
            if (In.LeftDown)
            {
                // A click within 2 m (horizontal distance) of the first point closes the shore
                // instead of adding a point.
                if (crPts.Count >= 3 && FlatDist(g - crPts[0]) < 2f) { CrMakeLake(); return; }
                // A click within 0.5 m of the last point is ignored, so repeated clicks in one
                // spot add no duplicates.
                if (crPts.Count == 0 || FlatDist(g - crPts[crPts.Count - 1]) > 0.5f) crPts.Add(g);
            }
        }

        /// <summary>
        /// Builds the lake from crPts: it carves the basin, shapes the bank, clears objects inside,
        /// and adds the lake to the zone's water data. The returned text is a log line.
        /// </summary>
        public string CrMakeLake()
        {
            if (crPts.Count < 3) return "lake: need 3 points";
            // The smoothed loop is resampled at a 1.5 m spacing; fewer than four samples counts as
            // too small.
            List<Vector3> shore = CrResample(CrClosed(crPts), 1.5f);
            if (shore.Count < 4) return "lake: too small";
            // Without a fixed level, the water sits 0.4 m below the lowest ground along the shore,
            // so the whole outline stays at or above the water line.
            float level; { if (crLakeFixed) level = crLakeLevel; else { level = float.MaxValue; foreach (Vector3 q in shore) level = Mathf.Min(level, Util.Ground(q)); level -= .4f; } }
            float depth = crLakeD, bank = crLakeBank;
            // The bounding box is padded by the bank width plus 1 m, so every cell the bank
            // reaches is scanned.
            float x0 = shore.Min(q => q.x) - bank - 1f, x1 = shore.Max(q => q.x) + bank + 1f;
            float z0 = shore.Min(q => q.z) - bank - 1f, z1 = shore.Max(q => q.z) + bank + 1f;
            List<Vector2Int> keys = new List<Vector2Int>(); Dictionary<long, float> dist = new Dictionary<long, float>();
            for (int xi = Mathf.FloorToInt(x0); xi <= Mathf.CeilToInt(x1); xi++)
                for (int zj = Mathf.FloorToInt(z0); zj <= Mathf.CeilToInt(z1); zj++)
                {
                    Vector3 p = new Vector3(xi, 0f, zj);
                    // Each cell gets its distance to the nearest shore segment, with the last
                    // segment wrapping back to sample 0.
                    float dd = float.MaxValue; for (int k = 0; k < shore.Count; k++) dd = Mathf.Min(dd, SegDist(p, shore[k], shore[(k + 1) % shore.Count]));
                    bool inW = Rivers.InPoly(shore, xi, zj);
                    // Cells outside the shore and farther than the bank width are left untouched.
                    if (!inW && dd > bank) continue;
                    // The sign marks the side: positive inside the water, negative on the bank.
                    keys.Add(new Vector2Int(xi, zj)); dist[VKey(xi, zj)] = inW ? dd : -dd;
                }
            // EdBegin must come before EdWrite, EdClear and any use of edCur, and EdCommit closes
            // the step after the water data is written.
            EdBegin("Lake");
            EdWrite(keys, (x, z, cur) =>
            {
                float d = dist[VKey(x, z)]; float orig = EdOrig(x, z, cur);
                // Inside, the depth eases in with a smoothstep over max(3, depth × 2.5) metres and
                // can only lower the ground. For example, with depth 2 and d = 2.5, t = 0.5 and
                // the floor is level − 1.2.
                if (d >= 0f) { float t = Mathf.Clamp01(d / Mathf.Max(3f, depth * 2.5f)); t = t * t * (3f - 2f * t); return Mathf.Min(orig, level - .2f - depth * t); }
                // On the bank, the ground starts at water level at the shore and rises toward a
                // 0.45 m lip by a quarter of the bank width. It then blends to the original height
                // by the outer edge, so it can raise or lower the ground.
                float u = Mathf.Clamp01(-d / bank); return Mathf.Lerp(level + .45f * Mathf.Min(1f, u * 4f), orig, u * u * (3f - 2f * u));
            });
            Vector3 cen = Vector3.zero; foreach (Vector3 q in shore) cen += q; cen /= shore.Count;
            float span = shore.Max(q => FlatDist(q - cen)) + 1f;
            // Objects are cleared only where the shore polygon contains their position, searched
            // around the centroid of the samples.
            EdClear(cen, span, q => Rivers.InPoly(shore, q.x, q.z), true, 600);
            // The id is "K" followed by the first eight hex digits of a new GUID.
            string id = "K" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Vector2s zone = ZoneSystem.GetZone(cen);
            string prev = Rivers.Get(zone, "cb_water");
            string log;
            // A null result for the zone's water string means the zone is not loaded. The terrain
            // edit is still committed, but no lake is stored.
            if (prev == null) log = "lake: zone not loaded";
            else
            {
                // The zone's previous water string goes into the edit record before it is
                // overwritten.
                edCur.Water[zone] = prev;
                Rivers.Lake lk = new Rivers.Lake { Id = id, Level = level, P = shore };
                // Lakes in a zone are joined with '#', and the first lake stands alone.
                Rivers.Set(zone, string.IsNullOrEmpty(prev) ? Rivers.SerLake(lk) : prev + "#" + Rivers.SerLake(lk), "cb_water");
                log = "lake " + id + " level " + level.ToString("F1") + " pts " + shore.Count;
            }
            // The refresh comes after the commit so the new water is read back; the points and
            // preview are then reset for the next lake.
            EdCommit(); Rivers.Refresh(); crPts.Clear(); CrHidePath();
            Features.Use("creator.lake");
            Toast("Lake made  ·  water " + Mathf.RoundToInt(level - AnnoWorld.Water) + " m above the sea  ·  Ctrl+Z removes it");
            return log;
        }

        // ---------------- Pieces: pick from the build menu ----------------
        static List<Piece> CrPieces()
        {
            // The cache is used only when it holds pieces, so an empty result is fetched again on
            // the next call.
            if (crPieceList != null && crPieceList.Count > 0) return crPieceList;
            List<Piece> ps = new List<Piece>();
            try
            {
                // The pieces come from the build table of the Hammer item prefab; without ObjectDB
                // the list stays empty.
                GameObject hp = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
                PieceTable tab = hp ? hp.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
                // Pieces without an icon are left out, since the grid draws only icons.
                if (tab) foreach (GameObject g in tab.m_pieces) { Piece p = g ? g.GetComponent<Piece>() : null; if (p && p.m_icon) ps.Add(p); }
            }
            catch (Exception e) { Plugin.Warn("Creator pieces: " + e.Message); }
            // After an exception, whatever was gathered before it is kept.
            crPieceList = ps;
            return ps;
        }
        void CrPieceOptions(float x, ref float y, float w)
        {
            List<Piece> all = CrPieces();
            // Categories appear in the order of their first piece.
            string[] cats = all.Select(p => p.m_category.ToString()).Distinct().ToArray();
            // The first default is BuildingWorkbench if it exists, else the first category.
            if (crPieceCat == null && cats.Length > 0) crPieceCat = cats.Contains("BuildingWorkbench") ? "BuildingWorkbench" : cats[0];
            CrLabel(x, ref y, w, "Search"); GUI.SetNextControlName("crpcsearch"); crPieceSearch = GUI.TextField(new Rect(x, y, w, SelRowH), crPieceSearch ?? "", 30, UI.Field);
            // Sets crTyping while the search field has focus; this method never sets it back to
            // false.
            if (GUI.GetNameOfFocusedControl() == "crpcsearch") crTyping = true;
            y += 36f;
            if (string.IsNullOrEmpty(crPieceSearch))
            {
                // The labels are shortened by replacement, for example BuildingWorkbench → "Build
                // Workbench" → "Build wood".
                string[] labs = cats.Select(c => c.Replace("Building", "Build ").Replace("Workbench", "wood").Replace("Stonecutter", "stone").Trim()).ToArray();
                int pi = CrChips(x, ref y, w, labs, Array.IndexOf(cats, crPieceCat), "crpccat", null, 3); if (pi >= 0) crPieceCat = cats[pi];
            }
            // With no search, pieces are filtered by category. With a search, every category is
            // searched by localized name, ignoring case.
            List<Piece> shown = all.Where(p => string.IsNullOrEmpty(crPieceSearch) ? p.m_category.ToString() == crPieceCat : (Localization.instance ? Localization.instance.Localize(p.m_name) : p.m_name).IndexOf(crPieceSearch, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            // Each cell takes 54 px after 20 px for the scrollbar, so w = 300 gives floor(280 /
            // 54) = 5 columns, and at least one.
            int cols = Mathf.Max(1, Mathf.FloorToInt((w - 20f) / 54f));
            int rows = Mathf.CeilToInt(shown.Count / (float)cols);
            // The visible box grows with the rows up to 330 px; beyond that it scrolls.
            Rect box = new Rect(x, y, w, Mathf.Min(330f, rows * 54f + 8f));
            UI.Nine(box, UI.Slot, 9);
            crPieceScroll = GUI.BeginScrollView(box, crPieceScroll, new Rect(0f, 0f, w - 20f, rows * 54f + 6f));
            for (int i = 0; i < shown.Count; i++)
            {
                Piece p = shown[i]; Rect r = new Rect(4f + (i % cols) * 54f, 4f + (i / cols) * 54f, 50f, 50f);
                bool on = crPiece == p; bool h = UI.Hover(r);
                UI.Nine(r, on ? UI.SlotOn : (h ? UI.SlotHi : UI.Slot), 6);
                if (p.m_icon) UI.Icon(new Rect(r.x + 6f, r.y + 6f, r.width - 12f, r.height - 12f), p.m_icon, 1f);
                if (h) tip = Localization.instance ? Localization.instance.Localize(p.m_name) : p.m_name;
                // Clicking the selected piece clears the selection.
                if (UI.Click(r)) CrSelectPiece(on ? null : p);
            }
            GUI.EndScrollView();
            y += box.height + 8f;
            CrLabel(x, ref y, w, "Snapping");
            Rect sp = new Rect(x, y, w, SelRowH);
            if (EdChip(sp, "Snap to other pieces", crPieceSnap, "crpc:snap", "Pieces click onto the corners and edges of pieces nearby, like with the hammer.")) crPieceSnap = !crPieceSnap;
            y += 36f;
            string[] gl = { "Free", "0.5 m", "1 m", "2 m" }; float[] gv = { 0f, .5f, 1f, 2f };
            // The chip is picked by exact float match, so a grid value not in gv selects no chip.
            int gi = CrChips(x, ref y, w, gl, Array.IndexOf(gv, crPieceGrid), "crpcgrid", new[] { "No grid", "Half-metre grid", "1 m grid", "2 m grid – walls and floors line up" }, 4);
            if (gi >= 0) crPieceGrid = gv[gi];
            UI.Text(new Rect(x, y, w, 56f), "<color=#b3b0a3>R turns (22.5°), Shift+R back. Hold Shift to place the same piece many times. Alt+click removes a piece. Ctrl+Z undoes.</color>", UI.TinyWrap); y += 56f;
        }
        void CrSelectPiece(Piece p)
        {
            // Only one ghost exists at a time: the old one is destroyed before any new selection,
            // including null.
            if (crPieceGhost) Destroy(crPieceGhost);
            crPieceGhost = null; crPieceSnaps.Clear(); crPiece = p;
            if (!p) return;
            crPieceGhost = MakeGhost(p.gameObject); crPieceGhost.SetActive(false);
            // Snap points are stored in the prefab's local space, including inactive children, so
            // they can later be rotated by the yaw and added to the placement spot.
            foreach (Transform t in p.GetComponentsInChildren<Transform>(true))
                if (t.CompareTag("snappoint")) crPieceSnaps.Add(p.transform.InverseTransformPoint(t.position));
        }

        bool CrPieceRay(out RaycastHit hit)
        {
            hit = default(RaycastHit); Camera cam = Cam();
            if (!cam) return false;
            // The layer mask is built once, on first use, and kept in crPieceMask.
            if (crPieceMask == 0) crPieceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
            return Physics.Raycast(In.MouseRay(cam), out hit, 1500f, crPieceMask, QueryTriggerInteraction.Ignore);
        }

        void UpdateCrPiece()
        {
            HideRing();
            // Holding Alt switches the tool from placing to removing and hides the ghost.
            bool remove = In.Held(Key.LeftAlt) || In.Held(Key.RightAlt);
            RaycastHit hit = default(RaycastHit); bool pointed = !MouseOverUI() && CrPieceRay(out hit);
            if (remove)
            {
                if (crPieceGhost) crPieceGhost.SetActive(false);
                Piece target = pointed ? hit.collider.GetComponentInParent<Piece>() : null;
                hoverText = target ? "Alt+click removes " + (Localization.instance ? Localization.instance.Localize(target.m_name) : target.name) : "Alt+click on a piece removes it";
                if (target && In.LeftDown)
                {
                    ZNetView inZ = target.GetComponent<ZNetView>(); ZDO inD = inZ && inZ.IsValid() ? inZ.GetZDO() : null;
                    // Pieces tagged with a nonzero anno_grp or anno_bld are refused here.
                    if (inD != null && (inD.GetInt("anno_grp", 0) != 0 || inD.GetInt("anno_bld", 0) != 0)) { Toast("That's part of a city building – demolish it in the city view"); return; }
                    // Without a valid ZDO the piece is left alone.
                    if (inD == null) return;
                    // The snapshot is taken before the destroy so the edit step holds the piece's
                    // state, and ownership is claimed before ZNetScene destroys it.
                    EdBegin("Remove piece"); edCur.Gone.Add(EdSnap(target.gameObject)); inZ.ClaimOwnership();
                    ZNetScene.instance.Destroy(target.gameObject); EdCommit();
                }
                return;
            }
            if (crPiece == null) { hoverText = "Build pieces  ·  pick a piece on the right"; return; }
            // Yaw steps 22.5° and wraps into 0–360, so Shift+R from 0 gives 337.5.
            if (In.Pressed(Key.R)) crPieceYaw = Mathf.Repeat(crPieceYaw + (In.Shift ? -22.5f : 22.5f), 360f);
            if (!pointed) { if (crPieceGhost) crPieceGhost.SetActive(false); return; }
            Quaternion rot = Quaternion.Euler(0f, crPieceYaw, 0f);
            Vector3 spot = hit.point;
            // The grid rounds only x and z; height stays at the ray hit.
            if (crPieceGrid > 0f) { spot.x = Mathf.Round(spot.x / crPieceGrid) * crPieceGrid; spot.z = Mathf.Round(spot.z / crPieceGrid) * crPieceGrid; }
            bool snapped = false;
            // Snapping compares every own snap point, turned by the yaw, with each snap point of
            // nearby pieces. It keeps the closest pair under 1.2 m.
            if (crPieceSnap && crPieceSnaps.Count > 0)
            {
                float best = 1.2f; Vector3 corr = Vector3.zero;
                HashSet<Piece> seen = new HashSet<Piece>();
                // Neighbours are searched within 4 m of the raw hit point, not the grid spot. Each
                // piece is checked once even if it has several colliders.
                foreach (Collider col in Physics.OverlapSphere(hit.point, 4f, crPieceMask, QueryTriggerInteraction.Ignore))
                {
                    Piece o = col.GetComponentInParent<Piece>(); if (o == null || !seen.Add(o)) continue;
                    foreach (Transform t in o.GetComponentsInChildren<Transform>())
                    {
                        if (!t.CompareTag("snappoint")) continue;
                        foreach (Vector3 s in crPieceSnaps)
                        {
                            // For example, an own point at (10, 0, 5) and a neighbour's at (10.3,
                            // 0, 5.4) are 0.5 m apart. The spot would shift by (0.3, 0, 0.4) so
                            // they meet.
                            Vector3 q = spot + rot * s, d = t.position - q;
                            if (Vector3.Distance(q, t.position) >= best) continue;
                            best = Vector3.Distance(q, t.position); corr = d;
                        }
                    }
                }
                // Only one correction is applied, from the single closest pair, and only when one
                // was found under the threshold.
                if (best < 1.2f) { spot += corr; snapped = true; }
            }
            if (crPieceGhost) { crPieceGhost.SetActive(true); crPieceGhost.transform.position = spot; crPieceGhost.transform.rotation = rot; }
            string pn = Localization.instance ? Localization.instance.Localize(crPiece.m_name) : crPiece.name;
            hoverText = pn + (snapped ? "  ·  snapped" : "") + "  ·  R turns (" + crPieceYaw.ToString("0.#") + "°)  ·  click places  ·  Alt+click removes";
            if (In.LeftDown)
            {
                // Each click is its own edit step, named after the piece.
                EdBegin(pn);
                GameObject go = Object.Instantiate(crPiece.gameObject, spot, rot);
                ZNetView nz = go.GetComponent<ZNetView>();
                // Only pieces with a valid network view are recorded for undo and given a creator.
                if (nz != null && nz.IsValid())
                {
                    // A failure to set the creator is logged and does not stop the placement.
                    try { go.GetComponent<Piece>().SetCreator(Game.instance.GetPlayerProfile().GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID); } catch (Exception e) { Plugin.Quiet(e, "Creator.PieceCreator"); }
                    edCur.Made.Add(nz.GetZDO().m_uid);
                }
                EdCommit(); Features.Use("creator.pieces");
            }
        }

        // ---------------- Blueprints in the places: a chosen plan goes down, liftable ----------------
        void CrHouseOptions(float x, ref float y, float w)
        {
            CrLabel(x, ref y, w, "Search");
            GUI.SetNextControlName("crbpsearch");
            crBpSearch = GUI.TextField(new Rect(x, y, w, SelRowH), crBpSearch ?? "", 40, UI.Field);
            // Unlike the piece search, crTyping here follows focus both ways.
            crTyping = GUI.GetNameOfFocusedControl() == "crbpsearch";
            y += 38f;
            // The matches are ordered by piece count, largest first.
            List<ImportedBP> lib = Imports.Unique.Where(b => string.IsNullOrEmpty(crBpSearch) || b.Name.IndexOf(crBpSearch, StringComparison.OrdinalIgnoreCase) >= 0).OrderByDescending(b => b.PieceLines).ToList();
            UI.Text(new Rect(x, y + 3f, w - 150f, 22f), "<color=#b3b0a3>" + lib.Count + " blueprints</color>", UI.Tiny);
            if (UI.Button(new Rect(x + w - 146f, y, 146f, 26f), "Gallery & get more", false, true)) { BpbShow(Imports.All.Count == 0 ? "ts" : "mine"); }
            y += 32f;
            Rect box = new Rect(x, y, w, 360f);
            UI.Nine(box, UI.Slot, 9);
            // Two cards fill a row after 28 px of padding and a 6 px gap, so w = 300 gives cards
            // 133 px wide and 129.125 px tall.
            float cardW = (w - 28f - 6f) / 2f;
            float cardH = cardW / 1.6f + 46f;
            int rows = Mathf.CeilToInt(lib.Count / 2f);
            crBpScroll = GUI.BeginScrollView(box, crBpScroll, new Rect(0f, 0f, w - 20f, rows * (cardH + 6f) + 6f));
            for (int i = 0; i < lib.Count; i++)
            {
                Rect r = new Rect(4f + (i % 2) * (cardW + 6f), 4f + (i / 2) * (cardH + 6f), cardW, cardH);
                // Cards fully outside the scrolled view are skipped, so large libraries draw only
                // what shows.
                if (r.yMax < crBpScroll.y || r.y > crBpScroll.y + box.height) continue;
                ImportedBP ib = lib[i]; bool sel = crBp == ib;
                if (BpCard(r, ib, sel, ib.PieceLines + " pieces")) CrSelectBp(sel ? null : ib);
            }
            GUI.EndScrollView();
            y += 368f;
            Rect l = new Rect(x, y, (w - 6f) / 2f, SelRowH), l2 = new Rect(l.xMax + 6f, y, l.width, SelRowH);
            if (EdChip(l, "Level ground", crBpLevel, "crbp:level", "Flattens the ground under the house, with a soft edge.")) crBpLevel = !crBpLevel;
            if (EdChip(l2, "Clear trees & rocks", crBpClear, "crbp:clear", "Removes trees, bushes and rocks under the house.")) crBpClear = !crBpClear;
            y += SelRowH + 8f;
            UI.Text(new Rect(x, y, w, 40f), "<color=#b3b0a3>R turns it (15°), Shift+R back. Click places it. Ctrl+Z removes the whole house.</color>", UI.TinyWrap); y += 40f;
        }
        void CrSelectBp(ImportedBP ib)
        {
            // The old ghost is destroyed before anything else, so deselecting (null) leaves none.
            if (crBpGhost) Destroy(crBpGhost);
            crBpGhost = null; crBp = ib;
            if (ib == null) return;
            try
            {
                Blueprint bp = ib.BP;
                // A blueprint with no parts is refused and the selection is cleared; an exception
                // while loading does the same after logging.
                if (bp == null || bp.Parts.Count == 0) { Toast("Can't read this blueprint"); crBp = null; return; }
                crBpGhost = HouseGen.MakeGhost(bp, false); if (crBpGhost) crBpGhost.SetActive(false);
            }
            catch (Exception e) { Plugin.Warn("Creator blueprint: " + e.Message); crBp = null; }
        }
        void UpdateCrHouse()
        {
            HideRing();
            if (crBp == null) { hoverText = "Houses  ·  pick a blueprint on the right"; return; }
            if (In.Pressed(Key.R)) crBpYaw = Mathf.Repeat(crBpYaw + (In.Shift ? -15f : 15f), 360f);
            Vector3 g; if (!MouseGround(out g) || MouseOverUI()) { if (crBpGhost) crBpGhost.SetActive(false); return; }
            float p = Util.Ground(g);
            // The ghost sits on the ground height under the cursor and turns with the current yaw.
            if (crBpGhost) { crBpGhost.SetActive(true); crBpGhost.transform.position = new Vector3(g.x, p, g.z); crBpGhost.transform.rotation = Quaternion.Euler(0f, crBpYaw, 0f); }
            hoverText = crBp.Name + "  ·  R turns (" + Mathf.RoundToInt(crBpYaw) + "°)  ·  click places it";
            // The raw mouse point is passed on; the ghost's ground-adjusted height is not.
            if (In.LeftDown) CrPlaceHouse(g);
        }
    }
}
