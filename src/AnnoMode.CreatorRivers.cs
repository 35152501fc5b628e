using BepInEx.Configuration;
using HarmonyLib;
using Splatform;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValheimAnno
{
    public partial class AnnoMode : MonoBehaviour
    {
        // Random vegetation / rocks, and keeping it tidy:
        // CrVegPlant: plants presets on flat, dry land (never lakes/rivers, plots or roads) with spacing.
        // CrVegErase: removes what the preset covers.
        private int CrVegPlant(Vector3 c, float half, Func<Vector3, bool> inside, CrVegPreset p,
            int attempts)
        {
            // Keeps only items with a positive weight whose prefab exists in the scene, so the
            // later GetPrefab lookup always finds one. If none are left, the method returns 0 and
            // leaves crRej untouched.
            List<CrVegItem> items = p.Items.Where(
                i => i.W > 0 && ZNetScene.instance.GetPrefab(i.Prefab) != null).ToList();
            if (items.Count == 0)
            {
                return 0;
            }
            // The total weight is the upper bound of the random draw for the weighted pick below.
            float total = items.Sum(i => i.W);
            // Plots are fetched once per call rather than once per attempt.
            List<TerrainWriter.Plot> plots = TerrainWriter.Plots();
            float sea = AnnoWorld.Water;
            // Turns the slope limit in degrees into a rise per metre; the clamp to 1..85° keeps
            // the tangent finite. Example: 30° gives about 0.577, so a rise of 0.6 m over 1 m is
            // rejected.
            float maxR = Mathf.Tan(Mathf.Clamp(p.MaxSlope, 1f, 85f) * (Mathf.PI / 180));
            int n = 0;
            // This is true only when every usable item has a rock name. CrNear uses it to pick the
            // larger near radius and to decide which kind counts as "same kind".
            bool rocks = items.All(i => IsRockName(i.Prefab));
            // crRej counts rejections by reason and is reset on each call: 0 outside the shape, 1
            // land not loaded, 2 too low, 3 plot or road, 4 too steep, 5 too crowded.
            Array.Clear(crRej, 0, crRej.Length);
            // Each attempt places at most one object, so attempts is an upper bound on the number
            // planted.
            for (int a = 0; a < attempts; a++)
            {
                // Samples the square of half-side half around c; the inside test then narrows this
                // to the real shape.
                float x = c.x + UnityEngine.Random.Range(-half, half);
                float z = c.z + UnityEngine.Random.Range(-half, half);
                Vector3 pos = new Vector3(x, 0, z);
                if (!inside(pos)) { crRej[0]++; continue; }
                if (!TerrainWriter.Loaded(x, z)) { crRej[1]++; continue; }  // no land loaded here
                float g = Util.Ground(pos);
                // The ground must be at least 0.5 m above sea level.
                if (g < sea + 0.5f) { crRej[2]++; continue; }               // lakes and rivers keep their shores
                if (TerrainWriter.InPlot(plots, x, z, 2) || Roads.IsRoadCell(new Vector3(x, 0, z))) { crRej[3]++; continue; }  // houses/fences and roads

                // Slope comes from forward differences one metre along x and along z, combined
                // into a gradient length.
                float sx = Util.Ground(new Vector3(x + 1, 0, z)) - g;
                float sz = Util.Ground(new Vector3(x, 0, z + 1)) - g;
                if (Mathf.Sqrt(sx * sx + sz * sz) > maxR) { crRej[4]++; continue; }

                if (CrNear(x, z, g, p.Spacing, rocks)) { crRej[5]++; continue; }

                // preset item, weighted random
                float r = UnityEngine.Random.Range(0f, total);
                // Starts with the last item as the fallback, in case float rounding leaves r above
                // zero after the loop. Example: weights 1 and 3, total 4, r = 2.5 gives 1.5 after
                // the first item and -1.5 after the second, so the second is chosen.
                CrVegItem it = items[items.Count - 1];
                foreach (CrVegItem e in items)
                {
                    r -= e.W;
                    if (r <= 0) { it = e; break; }
                }
                GameObject go = ZNetScene.instance.GetPrefab(it.Prefab);
                // Rocks are detected by MineRock components or by the name. They get a small
                // random tilt of up to 8° and sink 0.4 m into the ground; other objects stand
                // upright and sink 0.05 m.
                bool rock = go.GetComponent<MineRock>() != null || go.GetComponent<MineRock5>() != null ||
                    it.Prefab.ToLowerInvariant().Contains("rock");
                Quaternion rot = rock
                    ? Quaternion.Euler(UnityEngine.Random.Range(-8f, 8f), UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(-8f, 8f))
                    : Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                // If the prefab has no valid ZNetView, the attempt is used up but not counted.
                ZNetView z2 = UnityEngine.Object.Instantiate(go, new Vector3(x, g - (rock ? 0.4f : 0.05f), z), rot)
                    .GetComponent<ZNetView>();
                if (z2 == null || !z2.IsValid()) { continue; }
                // The scale range works with ScaleMin and ScaleMax in either order. A scale within
                // 1% of 1 is not applied.
                float sc = UnityEngine.Random.Range(Mathf.Min(p.ScaleMin, p.ScaleMax), Mathf.Max(p.ScaleMin, p.ScaleMax));
                if (Mathf.Abs(sc - 1f) > 0.01f)
                {
                    // A failed rescale is only logged quietly, and the object still counts as
                    // planted.
                    try { z2.SetLocalScale(Vector3.one * sc); }
                    catch (Exception ex) { Plugin.Quiet(ex, "Creator.vegScale"); }
                }
                // Records the network id in the open undo step so that undoing can remove the
                // object again.
                if (edCur != null)
                {
                    edCur.Made.Add(z2.GetZDO().m_uid);
                }
                n++;
            }
            if (n > 0)
            {
                // The feature is recorded only when at least one object was planted.
                Features.Use("creator.vegetation");
            }
            return n;
        }

        // Too close to something: pieces and other vegetation within the near radius,
        // vegetation of the same kind within the spacing, pickables within walking room.
        private static bool CrNear(float x, float z, float g, float spacing, bool rocks)
        {
            // The near radius is the spacing, capped at 2.5 m for rock presets and 1.5 m
            // otherwise. Example: spacing 4 with plants gives near = 1.5.
            float near = Mathf.Min(spacing, rocks ? 2.5f : 1.5f);
            // The sphere is centred 1 m above the ground, searches all layers within the spacing,
            // and ignores triggers.
            Vector3 o = new Vector3(x, g + 1, z);
            foreach (Collider c in Physics.OverlapSphere(o, spacing, ~0, QueryTriggerInteraction.Ignore))
            {
                // Distance is measured to the collider bounds, so large objects count from their
                // edge, not their centre.
                float dist = Mathf.Sqrt(c.bounds.SqrDistance(o));
                // Building pieces block only within the near radius.
                if (c.GetComponentInParent<Piece>() != null)
                {
                    if (dist < near) { return true; }
                    continue;
                }
                GameObject v = Roads.Vegetation(c);
                if (v == null) { continue; }
                // Pickables block only within 0.8 m, whatever the spacing.
                if (v.GetComponent<Pickable>() != null)
                {
                    if (dist < 0.8f) { return true; }     // berry bushes, stones: keep walking room
                    continue;
                }
                // Vegetation of the same kind as the preset (rock or not rock) blocks anywhere
                // within the spacing; the other kind blocks only within the near radius.
                if (IsRockName(Util.PrefabName(v)) == rocks || dist < near)
                {
                    return true;
                }
            }
            return false;
        }

        // Removes vegetation and stones in the area whose names are in the preset.
        private int CrVegErase(Vector3 c, float half, Func<Vector3, bool> inside, CrVegPreset p)
        {
            // Names are taken from every preset item, including those with zero weight or missing
            // prefabs.
            HashSet<string> want = new HashSet<string>(p.Items.Select(i => i.Prefab));
            // One object can own several colliders; Add returns false on repeats, so each object
            // is handled once.
            HashSet<GameObject> seen = new HashSet<GameObject>();
            int rem = 0;
            // The box is centred on the ground height under c, reaches 90 m up and down, and
            // extends 1 m beyond half on each side.
            float g0 = Util.Ground(c);
            // Everything within reach, not just what happens to have a solid collider: trees and
            // stones use several kinds, and a few have only trigger colliders.
            foreach (Collider col in Physics.OverlapBox(new Vector3(c.x, g0, c.z),
                new Vector3(half + 1, 90, half + 1), Quaternion.identity, ~0, QueryTriggerInteraction.Collide))
            {
                // At most 400 objects are removed per call.
                if (rem >= 400) { break; }
                GameObject child = Roads.Vegetation(col);
                if (child == null || !seen.Add(child)) { continue; }
                if (!want.Contains(Util.PrefabName(child)) || !inside(child.transform.position)) { continue; }
                ZNetView v = child.GetComponent<ZNetView>();
                if (v == null || !v.IsValid()) { continue; }
                // Stores prefab, position, rotation and scale so that undo can recreate the
                // object.
                if (edCur != null)
                {
                    edCur.Gone.Add(new Removed { Prefab = Util.PrefabName(child), Pos = child.transform.position,
                        Rot = child.transform.rotation, Scale = child.transform.localScale });
                }
                // Takes ownership of the networked object before destroying it through the scene.
                v.ClaimOwnership();
                ZNetScene.instance.Destroy(child);
                rem++;
            }
            return rem;
        }

        /// <summary>
        /// Uses edSel as a rectangle whose x and y are world x and z. Nothing happens without a
        /// preset for CrKind or without a selection.
        /// </summary>
        private void CrVegFillSel()
        {
            CrVegPreset p = CrPreset(CrKind);
            if (p == null || !edSelHas) { return; }
            Rect r = edSel;
            EdBegin("Vegetation: " + p.Name);
            // Attempts = area / 100 × density × 1.2, clamped to 1..3000. Example: 40 × 30 m at
            // density 5 gives 1200 / 100 × 5 × 1.2 = 72 attempts.
            int attempts = Mathf.Clamp(Mathf.RoundToInt(r.width * r.height / 100f * p.Density * 1.2f), 1, 3000);
            // The sampling square uses half the longer side so it covers the whole rectangle; the
            // lambda keeps only points inside it.
            int made = CrVegPlant(new Vector3(r.center.x, 0, r.center.y),
                Mathf.Max(r.width, r.height) * 0.5f, q => r.Contains(new Vector2(q.x, q.z)), p, attempts);
            // Committing here puts every planted object into the single undo step opened above.
            EdCommit();
            Toast(p.Name + ": " + made + " planted");
        }

        // ---- CRETORS PANELS ----
        private float ModesHeight
        {
            get
            {
                // Must match the rows DrawModes draws: a 22 px header, then 4 rows with the city
                // builder (two toggles, dev tools, view distance) or 2 without, 8 px of padding,
                // and one more row for the admin lock.
                return 22f + (Plugin.CityMod ? 4f : 2f) * RowH + 8f + (CrMultiplayer && CrIsAdmin ? RowH : 0f);
            }
        }

        private void DrawModes(float x, ref float y, float cw)
        {
            Section(x, ref y, cw, "Modes");
            // The city and World Edit toggles only appear with the city builder installed.
            if (Plugin.CityMod)
            {
                bool o = Toggle(x, ref y, cw, "City builder  (" + Plugin.ToggleKey.Value + ")", Plugin.CityOn.Value,
                    "The city view with economy, settlers and buildings. Off: " + Plugin.ToggleKey.Value +
                    " does nothing – for example if you only build maps with World Edit. Towns you already have keep running.");
                if (o != Plugin.CityOn.Value)
                {
                    Plugin.CityOn.Value = o;
                    // Turning the city builder off while it is showing, outside World Edit, closes
                    // the view.
                    if (!o && Active && !Creator) { SetActive(false); }
                }
                bool e = Toggle(x, ref y, cw, "World Edit  (" + Plugin.CreatorKey.Value + ")", Plugin.CreatorOn.Value,
                    "The full world editor with its own tools, for building whole maps. Off: " +
                    Plugin.CreatorKey.Value + " does nothing.");
                if (e != Plugin.CreatorOn.Value)
                {
                    Plugin.CreatorOn.Value = e;
                    // Turning World Edit off while in it closes settings, then switches to the
                    // city view if that is active, otherwise leaves.
                    if (!e && Creator) { settingsOpen = false; if (Plugin.CityActive) { CrToCity(); } else { CrLeave(); } }
                }
            }
            bool d = Toggle(x, ref y, cw, "Dev tools  (F8)", Plugin.DevToolsOn.Value,
                "Test helpers on F8: free building, instant build, extra goods, time of day, god mode and more. Off: F8 does nothing.");
            if (d != Plugin.DevToolsOn.Value)
            {
                Plugin.DevToolsOn.Value = d;
                // Closes the dev tools panel so it does not stay open with F8 disabled.
                if (!d) { DevTools.Open = false; }
            }

            // view distance: far and extreme look down over the valley while flying around
            int vd = Plugin.CrViewDist.Value;
            // The stored value is clamped to 0..2 only for display; it is written back only when
            // the choice changes.
            int nv = Choice(x, ref y, cw, "View distance", Mathf.Clamp(vd, 0, 2), CrView.Names, new[] { 0, 1, 2 }, CrViewTip);
            if (nv != vd) { Plugin.CrViewDist.Value = nv; }

            if (CrMultiplayer && CrIsAdmin)
            {
                // Index 1 means admins only; the lock is stored as the global key CrBlockKey.
                bool lck = CrBlocked;
                int li = Choice(x, ref y, cw, "World Edit on this world", lck ? 1 : 0,
                    new[] { "Everyone", "Admins only" }, new[] { 0, 1 },
                    "<b>Who can use World Edit on this world</b>\n" +
                    "Everyone: every player with the mod.\n" +
                    "Admins only: only the host and admins. Good for survival servers.\n\n" +
                    "<color=#b3b0a3>Saved in the world. Works on servers without the mod too: an admin can type  setkey " +
                    CrBlockKey + "  in the console.</color>");
                // Needs a ZoneSystem; without one the click changes nothing.
                if (li != (lck ? 1 : 0) && ZoneSystem.instance != null)
                {
                    if (li == 1) { ZoneSystem.instance.SetGlobalKey(CrBlockKey); }
                    else { ZoneSystem.instance.RemoveGlobalKey(CrBlockKey); }
                    Features.Use("creator.world_lock");
                }
            }
            y += 8;
        }

        private void CrRiverOptions(float x, ref float y, float w)
        {
            CrLabel(x, ref y, w, "Size");
            // Width and banks round to whole metres; depth rounds to half metres through ×2,
            // round, ÷2.
            crRiverW = Mathf.Round(CrSlider(x, ref y, w, "Width", "brush_crrw", crRiverW, 2f, 40f,
                v => Mathf.RoundToInt(v) + " m", "Width of the water."));
            crRiverD = Mathf.Round(CrSlider(x, ref y, w, "Depth", "brush_crrd", crRiverD, 0.5f, 8f,
                v => v.ToString("0.0") + " m", "How deep the water is in the middle.") * 2) / 2;
            crRiverBank = Mathf.Round(CrSlider(x, ref y, w, "Banks", "brush_crrb", crRiverBank, 1f, 30f,
                v => Mathf.RoundToInt(v) + " m", "How wide the sloped banks are. Wide = gentle, narrow = steep."));
            CrLabel(x, ref y, w, "Water level");
            Rect a = new Rect(x, y, (w - 6) / 2, SelRowH);
            Rect b = new Rect(a.xMax + 6, y, a.width, SelRowH);
            if (EdChip(a, "Follow the ground", !crRiverFixed, "crriver:ground",
                "The water flows downhill along the ground – on steep parts like a waterfall."))
            {
                crRiverFixed = false;
            }
            if (EdChip(b, "Fixed height", crRiverFixed, "crriver:fixed",
                "The same water height everywhere – a canal or a lake at that height. Low ground gets banks so nothing runs out."))
            {
                crRiverFixed = true;
            }
            y += 38;
            if (crRiverFixed)
            {
                // The slider spans sea level to 150 m above it and rounds to half metres.
                crRiverLevel = Mathf.Round(CrSlider(x, ref y, w, "Height", "brush_crrl", crRiverLevel,
                    AnnoWorld.Water, AnnoWorld.Water + 150f,
                    v => Mathf.RoundToInt(v - AnnoWorld.Water) + " m above the sea",
                    "Height of the water surface.") * 2) / 2;
                Rect pk = new Rect(x, y, w, 28);
                // The chip's return value is ignored; picking actually happens on the T key in
                // UpdateCrRiver.
                EdChip(pk, "Take the height under the mouse  (T)", false, "crriver:pick",
                    "Point at the ground and press T.");
                y += RowH;
            }
            y += 4;
            // Shows the length of the smoothed curve, which is what CrMakeRiver digs.
            float len = CrPathLen(CrCurve(crPts));
            UI.Text(new Rect(x, y, w, 40), crPts.Count == 0
                ? "<color=#b3b0a3>Click on the map to start the river.</color>"
                : crPts.Count + " points  ·  " + Mathf.RoundToInt(len) + " m", UI.TinyWrap);
            y += 40;
            Rect r1 = new Rect(x, y, (w - 6) / 2, SelRowH);
            Rect r2 = new Rect(r1.xMax + 6, y, r1.width, SelRowH);
            // The buttons only appear once there are enough points.
            if (crPts.Count >= 2 && EdChip(r1, "Make river  (Enter)", false, "crriver:make", "Digs the bed and fills it with water."))
            {
                CrMakeRiver();
            }
            if (crPts.Count > 0 && EdChip(r2, "Start over", false, "crriver:clear", "Removes all points."))
            {
                crPts.Clear();
                CrHidePath();
            }
            y += 38;
        }

        private void UpdateCrRiver()
        {
            HideRing();
            if (In.Pressed(Key.Backspace) && crPts.Count > 0)
            {
                // Backspace undoes the last point.
                crPts.RemoveAt(crPts.Count - 1);
            }
            if (In.Pressed(Key.Enter) || In.Pressed(Key.NumpadEnter))
            {
                // With fewer than two points, Enter falls through to normal handling.
                if (crPts.Count >= 2) { CrMakeRiver(); return; }
            }
            Vector3 g;
            bool w = MouseGround(out g) && !MouseOverUI();
            if (w && crRiverFixed && In.Pressed(Key.T))
            {
                // Sets the fixed water level to the ground under the mouse, rounded to half
                // metres.
                crRiverLevel = Mathf.Round(Util.Ground(g) * 2f) / 2f;
                Toast("Water height " + Mathf.RoundToInt(crRiverLevel - AnnoWorld.Water) + " m above the sea");
            }
            // A copy for the preview: the mouse point is added as a tentative last point, and
            // crPts is not changed.
            List<Vector3> path = new List<Vector3>(crPts);
            if (w && crPts.Count > 0) { path.Add(g); }
            if (path.Count >= 2)
            {
                path = CrCurve(path);
                CrLine(0, path, new Color(0.35f, 0.7f, 1f, 1f));
                // The two side lines are offset by half the width on each side of the centre line.
                CrLine(1, CrOffset(path, crRiverW * 0.5f), new Color(0.6f, 0.85f, 1f, 0.8f));
                CrLine(2, CrOffset(path, -crRiverW * 0.5f), new Color(0.6f, 0.85f, 1f, 0.8f));
            }
            else
            {
                CrHidePath();
            }
            if (!w) { return; }
            ShowRing(g, crRiverW * 0.5f, new Color(0.35f, 0.7f, 1f, 0.9f));

            // A river under the cursor is looked up only before any point is placed, so Delete
            // cannot fire mid-drawing.
            string under = crPts.Count == 0 ? Rivers.IdAt(g) : null;
            if (under != null && In.Pressed(Key.Delete))
            {
                CrRemoveRiver(under);
                return;
            }

            hoverText = crPts.Count == 0
                ? (under != null
                    ? "River  ·  Del removes the water of this river  ·  click to start a new one"
                    : "River  ·  click where it starts")
                : "River  ·  " + Mathf.RoundToInt(CrPathLen(path)) + " m  ·  click more points, Enter or the last point makes it  ·  Backspace undoes a point";
            if (In.LeftDown)
            {
                // Clicking within 1.5 m of the last point finishes the river, once at least two
                // points exist.
                if (crPts.Count >= 2 && FlatDist(g - crPts[crPts.Count - 1]) < 1.5f)
                {
                    CrMakeRiver();
                    return;
                }
                // A new point is added only if it is more than 0.5 m from the last, so repeated
                // clicks do not stack points.
                if (crPts.Count == 0 || FlatDist(g - crPts[crPts.Count - 1]) > 0.5f)
                {
                    crPts.Add(g);
                }
            }
        }

        public string CrRemoveRiver(string id)
        {
            EdBegin("Remove river water");
            // Keeps the step before removing. The callback stores each zone's old water only the
            // first time, so undo restores the state from before this step.
            EdStep rec = edCur;
            int n = Rivers.Remove(id, (zn, old) =>
            {
                if (!rec.Water.ContainsKey(zn)) { rec.Water[zn] = old; }
            });
            EdCommit();
            Toast(n > 0 ? "River water removed  ·  Ctrl+Z brings it back" : "No river here");
            return "removed " + n;
        }

        // Digs the bed along the drawn points and stores the water on every zone the river touches.
        public string CrMakeRiver()
        {
            if (crPts.Count < 2) { return "river: need 2 points"; }
            // Smooths the points, then resamples them into stations about 2 m apart.
            List<Vector3> dense = CrResample(CrCurve(crPts), 2f);
            if (dense.Count < 2) { return "river: too short"; }
            float hw = crRiverW * 0.5f, depth = crRiverD, bank = crRiverBank, sea = AnnoWorld.Water;
            float[] ground = new float[dense.Count];
            // Ground at a station is the lowest of its centre and two points 0.7 half-widths to
            // each side. The sides lie along the perpendicular to the neighbouring stations; end
            // stations use a one-sided direction.
            for (int c = 0; c < dense.Count; c++)
            {
                Vector3 f = dense[Mathf.Max(0, c - 1)];
                Vector3 to = dense[Mathf.Min(dense.Count - 1, c + 1)] - f; to.y = 0; to.Normalize();
                Vector3 side = new Vector3(-to.z, 0, to.x);
                ground[c] = Mathf.Min(Util.Ground(dense[c]),
                    Mathf.Min(Util.Ground(dense[c] + side * hw * 0.7f), Util.Ground(dense[c] - side * hw * 0.7f)));
            }
            // Following the ground starts at the upper end, so the water flows downhill.
            // A fixed height has no direction.
            if (!crRiverFixed && ground[ground.Length - 1] > ground[0]) { dense.Reverse(); Array.Reverse(ground); }
            float[] level = new float[dense.Count];
            if (crRiverFixed)
            {
                for (int c = 0; c < level.Length; c++) { level[c] = crRiverLevel; }
            }
            else
            {
                // Running minimum of the ground a little below it, smoothed over five points
                // and never more than 2 m below the sea.
                float min2 = float.MaxValue;
                float[] lev0 = new float[level.Length];
                // Running minimum of ground minus 0.35 m from the start, so the level never rises
                // along the path. Example: ground 10, 12, 9 gives 9.65, 9.65, 8.65.
                for (int c = 0; c < lev0.Length; c++) { min2 = Mathf.Min(min2, ground[c] - 0.35f); lev0[c] = min2; }
                for (int c = 0; c < level.Length; c++)
                {
                    float sum = 0f; int n = 0;
                    // Five-point window with indices clamped at the ends, so edge values repeat;
                    // the result is then held at least 2 m below the sea at its lowest.
                    for (int j = -2; j <= 2; j++) { int k = Mathf.Clamp(c + j, 0, lev0.Length - 1); sum += lev0[k]; n++; }
                    level[c] = Mathf.Max(sum / n, sea - 2);
                }
                for (int c = 1; c < level.Length; c++) { level[c] = Mathf.Min(level[c], level[c - 1]); }  // belt & braces: strictly downhill in digging order
            }
            // Cells affected reach half the width plus the bank plus 1 m from the centre line.
            float reach = hw + bank + 1f;
            // Per grid cell, best keeps the distance to the nearest segment and that segment's
            // index, and bestT keeps the fraction along it.
            Dictionary<long, KeyValuePair<float, int>> best = new Dictionary<long, KeyValuePair<float, int>>();
            Dictionary<long, float> bestT = new Dictionary<long, float>();
            for (int a = 0; a < dense.Count; a++)
            {
                Vector3 aa = dense[a], bb = dense[Mathf.Min(dense.Count - 1, a + 1)];
                // Integer cell bounds of the segment's box, padded by reach.
                int mx = Mathf.FloorToInt(Mathf.Min(aa.x, bb.x) - reach), Mx = Mathf.CeilToInt(Mathf.Max(aa.x, bb.x) + reach);
                int mz = Mathf.FloorToInt(Mathf.Min(aa.z, bb.z) - reach), Mz = Mathf.CeilToInt(Mathf.Max(aa.z, bb.z) + reach);
                for (int x = mx; x <= Mx; x++) for (int z = mz; z <= Mz; z++)
                {
                    Vector3 qp = new Vector3(x, 0, z);
                    float d = SegDist(qp, aa, bb);
                    if (d > reach) continue;
                    // The decoding below assumes x in the upper 32 bits of the key and z in the
                    // lower.
                    long k = VKey(x, z);
                    KeyValuePair<float, int> o;
                    if (!best.TryGetValue(k, out o) || d < o.Key)
                    {
                        best[k] = new KeyValuePair<float, int>(d, a);
                        Vector3 seg = bb - aa; seg.y = 0;
                        Vector3 into = qp - aa; into.y = 0;
                        // Projection onto the segment, clamped to 0..1. The last station pairs
                        // with itself, giving a zero-length segment and t = 0.
                        bestT[k] = seg.sqrMagnitude > 1e-4f ? Mathf.Clamp01(Vector3.Dot(into, seg) / seg.sqrMagnitude) : 0f;
                    }
                }
            }
            List<Vector2Int> cells = best.Keys.Select(k => new Vector2Int((int)(k >> 32), (int)(uint)k)).ToList();
            // Opened before writing terrain, clearing and storing water, so one undo reverts all
            // three.
            EdBegin("River");
            EdWrite(cells, (x, z, cur) =>
            {
                long k = VKey(x, z);
                KeyValuePair<float, int> o = best[k];
                float d = o.Key;
                float wl = Mathf.Lerp(level[o.Value], level[Mathf.Min(level.Length - 1, o.Value + 1)], bestT[k]);  // follows the curve between stations
                // Heights are computed from the original ground, not from the current one.
                float orig = EdOrig(x, z, cur);
                // Inside the bed: a rounded channel below the water; outside: banks blending back into the ground.
                if (d < hw)
                {
                    // Parabolic bed: wl − depth − 0.15 at the centre, rising to wl − 0.15 at the
                    // edge; Min never raises the ground. Example: depth 2 at d = hw/2 gives t =
                    // 0.5 and wl − 1.65.
                    float t = d / hw;
                    float hwl = wl - depth * (1 - t * t) - 0.15f;
                    return Mathf.Min(orig, hwl);
                }
                // Across the bank f goes from 0 to 1. The rim is 0.45 m above the water once f ≥
                // 0.25, and a smoothstep blends back to the original ground. Example: bank 8, 2 m
                // past the edge gives f = 0.25 and blend weight about 0.16.
                float f = Mathf.Clamp01((d - hw) / bank);
                return Mathf.Lerp(wl + 0.45f * Mathf.Min(1f, f * 4), orig, f * f * (3 - 2 * f));
            });
            // Clears around every second station, about every 4 m, within the bed plus 40% of the
            // bank.
            for (int c = 0; c < dense.Count; c += 2)      // clear along the bed, every second point
            {
                Vector3 p = dense[c];
                EdClear(p, hw + bank * 0.4f, q => FlatDist(q - p) <= hw + bank * 0.4f, true, 200);
            }
            // The water is stored on every zone the river touches. Each zone gets the parts
            // that fall into it; a part is extended by one point at each end where the river goes on.
            string id = "R" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Groups segment indices by the zone of each segment's midpoint.
            Dictionary<Vector2s, List<int>> seen = new Dictionary<Vector2s, List<int>>();
            for (int c = 0; c + 1 < dense.Count; c++)
            {
                Vector2s z = ZoneSystem.GetZone((dense[c] + dense[c + 1]) * 0.5f);
                List<int> idx;
                if (!seen.TryGetValue(z, out idx)) { idx = new List<int>(); seen[z] = idx; }
                idx.Add(c);
            }
            int missed = 0;
            foreach (KeyValuePair<Vector2s, List<int>> zn in seen)
            {
                // Null means no water data for the zone; an empty string means the zone has no
                // rivers yet.
                string now = Rivers.Get(zn.Key, "cb_water");
                if (now == null)
                {
                    // No water data for this zone: counted and reported.
                    missed++;
                    continue;
                }
                // remembered so undo puts the water back as it was
                if (!edCur.Water.ContainsKey(zn.Key)) { edCur.Water[zn.Key] = now; }
                // Sorted so runs of consecutive segments can be found.
                zn.Value.Sort();
                List<Rivers.Part> parts = new List<Rivers.Part>();
                Action<int, int> done = (fs, ls) =>
                {
                    // A run of segments fs..ls covers stations fs..ls+1 and extends one station at
                    // each end where the river continues. Example: 10 stations, run 3..5 gives
                    // stations 2..7.
                    Rivers.Part p = new Rivers.Part { Id = id, Width = crRiverW, G0 = fs > 0, G1 = ls + 2 < dense.Count };
                    for (int c = p.G0 ? fs - 1 : fs; c <= (p.G1 ? ls + 2 : ls + 1); c++)
                    {
                        // Point height is the water level rather than the ground.
                        p.P.Add(new Vector3(dense[c].x, level[c], dense[c].z));
                    }
                    parts.Add(p);
                };
                // Splits the indices into consecutive runs, for example 0,1,2,7,8 into 0..2 and
                // 7..8.
                int first = zn.Value[0], last = first;
                for (int n = 1; n < zn.Value.Count; n++)
                {
                    if (zn.Value[n] != last + 1) { done(first, last); first = zn.Value[n]; }
                    last = zn.Value[n];
                }
                done(first, last);
                // Parts with fewer than two points are dropped; new parts are appended to existing
                // data with '#'.
                string use = Rivers.Join(parts.Where(q => q.P.Count >= 2));
                Rivers.Set(zn.Key, string.IsNullOrEmpty(now) ? use : now + "#" + use, "cb_water");
            }
            EdCommit();
            // Refreshes only after the step is committed.
            Rivers.Refresh();
            crPts.Clear();
            CrHidePath();
            Features.Use("creator.river");
            Toast("River made  ·  " + Mathf.RoundToInt(CrPathLen(dense)) + " m" +
                (missed > 0 ? "  ·  part of it was too far away for water – move the camera closer and draw that part again" : ""));
            // Summary string for callers, with ids, counts and the first and last water level.
            return "river " + id + " pts " + dense.Count + " zones " + seen.Count + " missed " +
                missed + " level " + level[0].ToString("F1") + ".." + level[level.Length - 1].ToString("F1");
        }

        private void CrLakeOptions(float x, ref float y, float w)
        {
            CrLabel(x, ref y, w, "Size");
            // Depth spans 0.5..15 m in half-metre steps; the shore uses whole metres.
            crLakeD = Mathf.Round(CrSlider(x, ref y, w, "Depth", "brush_crld", crLakeD, 0.5f, 15f,
                v => v.ToString("0.0") + " m", "How deep the lake gets in the middle.") * 2) / 2;
            crLakeBank = Mathf.Round(CrSlider(x, ref y, w, "Shore", "brush_crlb", crLakeBank, 1f, 30f,
                v => Mathf.RoundToInt(v) + " m", "How wide the sloped shore is. Wide = gentle beach."));
            CrLabel(x, ref y, w, "Water level");
            Rect a = new Rect(x, y, (w - 6) / 2, SelRowH);
            Rect b = new Rect(a.xMax + 6, y, a.width, SelRowH);
            if (EdChip(a, "Lowest shore point", !crLakeFixed, "crlake:auto",
                "The water stands just below the lowest point of your shore line, so it never runs out."))
            {
                crLakeFixed = false;
            }
            if (EdChip(b, "Fixed height", crLakeFixed, "crlake:fixed",
                "Water at this height. Where the ground is lower, a soft dam is built around it."))
            {
                crLakeFixed = true;
            }
            y += 38;
            if (crLakeFixed)
            {
                // The T pick mentioned in the tooltip is handled outside this panel.
                crLakeLevel = Mathf.Round(CrSlider(x, ref y, w, "Height", "brush_crll", crLakeLevel,
                    AnnoWorld.Water, AnnoWorld.Water + 150f,
                    v => Mathf.RoundToInt(v - AnnoWorld.Water) + " m above the sea",
                    "Height of the water surface. T takes the height under the mouse.") * 2) / 2;
            }
            y += 4;
            UI.Text(new Rect(x, y, w, 40), crPts.Count == 0
                ? "<color=#b3b0a3>Click around the shore. Del on a lake removes its water.</color>"
                : crPts.Count + " points", UI.TinyWrap);
            y += 40;
            Rect r1 = new Rect(x, y, (w - 6) / 2, SelRowH);
            Rect r2 = new Rect(r1.xMax + 6, y, r1.width, SelRowH);
            // A lake needs at least three shore points.
            if (crPts.Count >= 3 && EdChip(r1, "Make lake  (Enter)", false, "crlake:make", "Digs the basin and fills it with water."))
            {
                CrMakeLake();
            }
            if (crPts.Count > 0 && EdChip(r2, "Start over", false, "crlake:clear", "Removes all points."))
            {
                crPts.Clear();
                CrHidePath();
            }
            y += 38;
        }
    }
}
