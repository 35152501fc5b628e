/*
 * Runs the world editor's area, copy-paste and line tools and routes its per-frame input. EdSelOp
 * and EdLine build a height function for each point and hand it to EdWrite between EdBegin and
 * EdCommit; returning NaN leaves that point as it is. Copy stores heights relative to the cut's
 * edge, plus the vegetation inside it, in edClip. Paste previews the footprint, writes blended
 * heights, then respawns the vegetation a few frames later into the same undo step. UpdateEditor
 * checks undo, redo and shortcuts first, then steps back on right click, then passes the frame to
 * the active tool. All outlines are drawn by one shared LineRenderer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValheimAnno
{
    public partial class AnnoMode : MonoBehaviour
    {
        // Area edit tools work inside the drawn select area. Each one reads what it needs (such as the
        // height of the ground under the area) once before writing, so the whole area changes together.
        // Average ground height across a rectangle.
        float AvgHeight(Rect r)
        {
            // Samples every 2 m across the rectangle, edges included, and skips points the
            // heightmap cannot answer. A 10 × 4 m area gives up to 6 × 3 = 18 samples. If no
            // sample succeeds, it uses the ground at the centre.
            float sum = 0f; int n = 0;
            for (float x = r.xMin; x <= r.xMax; x += 2f)
                for (float z = r.yMin; z <= r.yMax; z += 2f)
                    if (Heightmap.GetHeight(new Vector3(x, 0, z), out float h)) { sum += h; n++; }
            return n > 0 ? sum / n : Util.Ground(new Vector3(r.center.x, 0, r.center.y));
        }

        // Mean of the snapshot heights at a point and its four 1 m neighbours, falling back to the
        // live heightmap for keys the snapshot lacks.
        float SnapAvg(Dictionary<long, float> snap, int x, int z, float cur)
        {
            float sum = 0f; int n = 0;
            // k = 0 is the point itself, k = 1 and 2 are ±x, and k = 3 and 4 are ±z. If none of
            // the five gives a height, the current height is returned unchanged.
            for (int k = 0; k < 5; k++)
            {
                int ox = k == 1 ? 1 : k == 2 ? -1 : 0, oz = k == 3 ? 1 : k == 4 ? -1 : 0;
                if (snap.TryGetValue(VKey(x + ox, z + oz), out float s) || Heightmap.GetHeight(new Vector3(x + ox, 0, z + oz), out s)) { sum += s; n++; }
            }
            return n > 0 ? sum / n : cur;
        }

        public string EdSelOp(string op)
        {
            if (!edSelHas) { Toast("Select an area first"); return "no selection"; }
            var r = edSel; float A = EdAmt;
            float cx = r.center.x, cz = r.center.y;
            // the reach scales with the larger half dimension so the curve fills the area nicely
            float hx = Mathf.Max(1f, r.width * 0.5f), hz = Mathf.Max(1f, r.height * 0.5f);
            // elliptical falloff so tuning works in metres whatever the shape of the area
            Func<float, float> U = x => (x - cx) / hx, F = z => (z - cz) / hz;
            // A filter that accepts every object; Clear, Rocks and Forest pass it as their filter.
            Func<Vector3, bool> any = v => true;
            // EdCommit runs after the try/catch, so the step is committed even when an operation
            // throws; the exception only becomes the returned message.
            EdBegin(op);
            string msg = op;
            try
            {
                switch (op)
                {
                    case "Raise":
                        // Outside the oval, t <= 0 returns NaN, so that ground is untouched.
                        // Inside it, the rise is the falloff times A, and never more than A.
                        EdWrite(RectPts(r, 5f), new TerrainWriter.Target((x, z, cur) =>
                        { float t = Util.OvalK(U(x), F(z)); return t <= 0f ? float.NaN : Mathf.Min(cur + Smooth01(t) * A, cur + A); }));
                        msg = "raised " + A + " m"; break;
                    case "Lower":
                        EdWrite(RectPts(r, 5f), new TerrainWriter.Target((x, z, cur) =>
                        { float t = Util.OvalK(U(x), F(z)); return t <= 0f ? float.NaN : Mathf.Max(cur - Smooth01(t) * A, cur - A); }));
                        msg = "lowered " + A + " m"; break;
                    case "Flatten":
                        { float h = AvgHeight(r);
                            // The target h is measured once before any writes, so every point
                            // blends toward the same height.
                            EdWrite(RectPts(r, 5f), new TerrainWriter.Target((x, z, cur) =>
                            {
                                float t = Util.OvalK(U(x), F(z)); if (t <= 0f) return float.NaN;
                                return Mathf.Lerp(cur, h, Smooth01(t));
                            }));
                            msg = "flattened to " + h.ToString("F1") + " m"; } break;
                    case "Roughen":
                        EdWrite(RectPts(r, 5f), new TerrainWriter.Target((x, z, cur) =>
                        { float t = Util.OvalK(U(x), F(z)); return t <= 0f ? float.NaN :
                            Mathf.Min(cur + Smooth01(t) * A * (0.4f + 0.6f * Mathf.PerlinNoise(x * 0.12f, z * 0.12f)), cur + A); }));
                        msg = "roughened"; break;
                    case "Terrace":
                        { float st = Mathf.Clamp(Plugin.EdStepH.Value, 1f, 20f);
                            EdWrite(RectPts(r, 0f), new TerrainWriter.Target((x, z, cur) =>
                            {
                                float t = Util.OvalK(U(x), F(z)); if (t <= 0f) return float.NaN;
                                float stepped = Mathf.Floor(cur / st + 0.5f) * st;
                                return Mathf.Lerp(cur, stepped, Smooth01(t));
                            }));
                            msg = "terraced in " + st + " m steps"; } break;
                    case "Smooth":
                        // Four passes, each with a fresh snapshot, so every pass averages the
                        // heights the previous pass wrote rather than its own half-written values.
                        // Each pass moves at most 60% of the way toward the neighbour mean.
                        for (int pass = 0; pass < 4; pass++)
                        {
                            var snap = new Dictionary<long, float>();
                            foreach (var v in RectPts(r, 6f))
                                if (Heightmap.GetHeight(new Vector3(v.x, 0, v.y), out float h)) snap[VKey(v.x, v.y)] = h;
                            EdWrite(RectPts(r, 5f), new TerrainWriter.Target((x, z, cur) =>
                            {
                                float t = Util.OvalK(U(x), F(z)); if (t <= 0f) return float.NaN;
                                float s = SnapAvg(snap, x, z, cur);
                                return Mathf.Lerp(cur, s, 0.6f * Smooth01(t));
                            }));
                        }
                        msg = "smoothed"; break;
                    case "Mountain":
                        // The square root lifts small q values (0.25 becomes 0.5), so the peak
                        // rises sooner than a linear falloff would.
                        EdWrite(RectPts(r, 0f), new TerrainWriter.Target((x, z, cur) =>
                        {
                            float q = Util.OvalK(U(x), F(z));
                            return q <= 0f ? float.NaN : cur + A * Smooth01(Mathf.Sqrt(q));
                        }));
                        msg = "mountain " + A + " m"; break;
                    case "Mesa":
                        { float top = AvgHeight(r) + A;
                            EdWrite(RectPts(r, 0f), new TerrainWriter.Target((x, z, cur) =>
                            {
                                float q = Util.OvalK(U(x), F(z));
                                return q <= 0f ? float.NaN : Mathf.Lerp(cur, top, Smooth01(Mathf.Sqrt(q)));
                            }));
                            msg = "mesa " + A + " m"; } break;
                    case "Crater":
                        // Sin(Sqrt(q)·π) is 0 where q is 0 or 1 and peaks where q is 0.25, so the
                        // cut is deepest between those values rather than at either one.
                        EdWrite(RectPts(r, 0f), new TerrainWriter.Target((x, z, cur) =>
                        {
                            float q = Util.OvalK(U(x), F(z));
                            return q <= 0f ? float.NaN : cur - A * Mathf.Sin(Mathf.Sqrt(q) * Mathf.PI);
                        }));
                        msg = "crater " + A + " m"; break;
                    case "Hill":
                        // Sin(Sqrt(q)·π/2) climbs from 0 where q is 0 to the full A where q is 1.
                        EdWrite(RectPts(r, 0f), new TerrainWriter.Target((x, z, cur) =>
                        {
                            float q = Util.OvalK(U(x), F(z));
                            return q <= 0f ? float.NaN : cur + A * Mathf.Sin(Mathf.Sqrt(q) * Mathf.PI * 0.5f);
                        }));
                        msg = "hill " + A + " m"; break;
                    case "Lake":
                        { float water = AnnoWorld.Water;
                            // Math.Min with cur means a lake never raises ground. For a 20 × 30 m
                            // area the floor is water − 1.5 − 1.4 = water − 2.9; areas with a
                            // short side of 36 m or more reach the cap of water − 4.
                            EdWrite(RectPts(r, 0f), new TerrainWriter.Target((x, z, cur) =>
                            {
                                float q = Util.OvalK(U(x), F(z));
                                return q <= 0f ? float.NaN : Mathf.Lerp(cur, Mathf.Min(cur, water - 1.5f - Mathf.Min(2.5f, 0.07f * Mathf.Min(r.width, r.height))), Smooth01(q));
                            }));
                            msg = "lake"; } break;
                    case "Copy":
                        EdCopy(r);
                        msg = "copied " + Mathf.RoundToInt(r.width) + " × " + Mathf.RoundToInt(r.height) + " m"; break;
                    case "Clear":
                        { int n = EdClear(new Vector3(cx, 0, cz), Mathf.Max(hx, hz), any, false, 600);
                            msg = n + " removed"; break; }
                    case "Paint":
                        // Paint dabs are spaced 8 m apart, starting 3.6 m in and held 2 m inside
                        // the far edges. For a 20 m width, x runs 3.6, 11.6, then 19.6 pulled back
                        // to 18.
                        for (float px = r.xMin + 3.6000001f; px <= r.xMax; px += 8f)
                            for (float pz = r.yMin + 3.6000001f; pz <= r.yMax; pz += 8f)
                                EdPaint(new Vector3(Mathf.Min(px, r.xMax - 2f), 0, Mathf.Min(pz, r.yMax - 2f)), 6f, null);
                        msg = "painted " + Plugin.EdPaint.Value; break;
                    case "Rocks":
                    case "Forest":
                        {
                            bool isRocks = op == "Rocks";
                            // The count is area ÷ 100 m² × density × 3 for trees or × 0.4 for
                            // rocks, clamped to 3–1500. For 40 × 50 m at density 1 that is 60
                            // trees or 8 rocks.
                            int cap = Mathf.Clamp(Mathf.RoundToInt(r.width * r.height / 100f * Plugin.EdDensity.Value * (isRocks ? 0.4f : 3f)), 3, 1500);
                            int count = EdPlant(new Vector3(cx, 0, cz), Mathf.Max(hx, hz), any, isRocks, cap, null);
                            msg = count + (isRocks ? " rocks" : " trees");
                            break;
                        }
                    default: msg = "unknown action " + op; break;
                }
            }
            catch (Exception e)
            {
                Plugin.Warn("World editor " + op + ": " + e.Message);
                msg = "error: " + e.Message;
            }
            // Captured before EdCommit, as the paste and line paths also do. Vegetation is
            // re-snapped only when the step actually wrote heights.
            bool vegChanged = edCur != null && edCur.H.Count > 0;
            EdCommit();
            if (vegChanged) SnapVegetationIn(r);
            if (op == "Mountain" || op == "Hill" || op == "Mesa" || op == "Crater" || op == "Lake")
                Features.Use("editor.generate");
            // Copy shows its own, more detailed toast inside EdCopy.
            if (op != "Copy") Toast(op + ": " + msg);
            return msg;
        }

        // Copy keeps a rectangle of ground plus the trees and rocks inside it, relative to the middle of the
        // cut and to ground level. Paste puts it down anywhere: the ground is laid where you click and turned
        // by 90° steps.
        void EdCopy(Rect r)
        {
            // One more sample than metres on each axis, so both edges are read at 1 m spacing. A
            // 10 × 6 m cut stores an 11 × 7 grid, row by row, at index z·W + x.
            var d = new TerrainClip {
                W = Mathf.RoundToInt(r.width) + 1, D = Mathf.RoundToInt(r.height) + 1 };
            d.H = new float[d.W * d.D];
            float cx = r.center.x, cz = r.center.y, anchor = BorderHeight(r);  // the cut's edge: copied land sits on it
            for (int x = 0; x < d.W; x++)
                for (int z = 0; z < d.D; z++)
                    d.H[z * d.W + x] = Heightmap.GetHeight(new Vector3(r.xMin + x, 0, r.yMin + z), out float h) ? h - anchor : 0f;
            var seen = new HashSet<GameObject>();
            Vector3 c = new Vector3(cx, anchor, cz);
            // A box 90 m up and down around the cut, on every layer and including triggers. The
            // seen set stops an object with several colliders from being stored twice.
            foreach (var col in Physics.OverlapBox(c, new Vector3(r.width * 0.5f, 90f, r.height * 0.5f), Quaternion.identity, -1, QueryTriggerInteraction.Collide))
            {
                var obj = Roads.Vegetation(col);
                if (obj == null || !seen.Add(obj)) continue;
                Vector3 p = obj.transform.position;
                // The box can catch colliders of objects whose root stands outside the rectangle,
                // so only objects positioned inside it are kept.
                if (!r.Contains(new Vector2(p.x, p.z))) continue;
                d.Veg.Add(new Removed { Prefab = Util.PrefabName(obj),
                    Pos = new Vector3(p.x - cx, p.y - Util.Ground(p), p.z - cz),
                    Rot = obj.transform.rotation, Scale = obj.transform.localScale });
                // The check runs after adding, so at most 1501 objects are stored.
                if (d.Veg.Count > 1500) break;
            }
            edClip = d;
            Features.Use("editor.copy");
            Toast("Copied " + (d.W - 1) + " × " + (d.D - 1) + " m with " + d.Veg.Count + " trees and rocks. Click Paste to place it.");
        }

        void StartEdPaste()
        {
            if (edClip == null) { Toast("Copy an area first"); return; }
            if (tool != Tool.Editor) SelectEd(Ed.Select);
            // Clearing the selection and drag state hands input to UpdateEdPaste, which
            // UpdateEditor calls while edPasting is set.
            ed = Ed.Select; edPasting = true; edSelHas = false; edSelDrag = false;
        }

        static Vector2 Rot90(Vector2 v, int rot)
        {
            // Negative turns wrap first, so −1 becomes 3, the inverse of a single turn: (x, y) →
            // (y, −x) undoes (x, y) → (−y, x).
            switch (((rot % 4) + 4) % 4) { case 1: return new Vector2(-v.y, v.x); case 2: return new Vector2(-v.x, -v.y); case 3: return new Vector2(v.y, -v.x); }
            return v;
        }

        void UpdateEdPaste()
        {
            // R turns one step forward; Shift+R adds 3, which is one step back.
            if (In.Pressed(Key.R))
                edPasteRot = (edPasteRot + (In.Held(Key.LeftShift) || In.Held(Key.RightShift) ? 3 : 1)) % 4;
            if (!MouseGround(out var p)) return;
            float hw = (edClip.W - 1) * 0.5f, hd = (edClip.D - 1) * 0.5f;
            // Odd turns swap the clip's width and depth in the footprint.
            bool swap = edPasteRot % 2 == 1;
            DrawEdRect(new Rect(p.x - (swap ? hd : hw), p.z - (swap ? hw : hd), (swap ? hd : hw) * 2f, (swap ? hw : hd) * 2f), 0f, new Color(0.6f, 1f, 0.55f, 1f));
            hoverText = "Paste " + (edClip.W - 1) + " × " + (edClip.D - 1) + " m  ·  left click: place  ·  R: turn  ·  right click: done";
            // Each left click pastes again; paste mode stays on until a right click or Escape in
            // UpdateEditor.
            if (In.LeftDown && !MouseOverUI()) EdPasteAt(p, edPasteRot);
        }

        // Lay the clip down so its middle is at p, turned rot×90° clockwise. Bilinear sampling keeps the
        // copied shape smooth; outside the clip the ground is left alone.
        public string EdPasteAt(Vector3 p, int rot)
        {
            if (edClip == null) return "no clip";
            var clip = edClip;
            float hw = (clip.W - 1) * 0.5f, hd = (clip.D - 1) * 0.5f;
            bool swap = rot % 2 == 1;
            var r = new Rect(p.x - (swap ? hd : hw), p.z - (swap ? hw : hd), (swap ? hd : hw) * 2f, (swap ? hw : hd) * 2f);
            float g0 = BorderHeight(r);  // the cut rests on the edge's own ground; pasting adds no height and leaves no step
            EdBegin("Paste");
            try
            {
                EdWrite(RectPts(r, 0f), new TerrainWriter.Target((x, z, cur) =>
                {
                    // Turning the world offset back by −rot maps it into clip coordinates, where
                    // fu and fv run from 0 to W−1 and D−1.
                    Vector2 src = Rot90(new Vector2(x - p.x, z - p.z), -rot);
                    float fu = src.x + hw, fv = src.y + hd;
                    if (fu < 0 || fv < 0 || fu > clip.W - 1 || fv > clip.D - 1) return float.NaN;
                    // Clamping to W−2 keeps i + 1 inside the grid; the Max(0, …) keeps a
                    // one-sample-wide clip valid.
                    int i = Mathf.Clamp(Mathf.FloorToInt(fu), 0, Mathf.Max(0, clip.W - 2));
                    int j = Mathf.Clamp(Mathf.FloorToInt(fv), 0, Mathf.Max(0, clip.D - 2));
                    int i1 = Mathf.Min(i + 1, clip.W - 1), j1 = Mathf.Min(j + 1, clip.D - 1);
                    float ax = fu - i, az = fv - j;
                    float v = Mathf.Lerp(Mathf.Lerp(clip.H[j * clip.W + i], clip.H[j * clip.W + i1], ax),
                        Mathf.Lerp(clip.H[j1 * clip.W + i], clip.H[j1 * clip.W + i1], ax), az);
                    // The margin is the distance in metres to the nearest clip edge.
                    // Smooth01(margin / 3) feathers the paste over 3 m, so the outer rim keeps the
                    // current ground; a margin of 1.5 uses Smooth01(0.5).
                    float margin = Mathf.Min(Mathf.Min(fu, clip.W - 1 - fu), Mathf.Min(fv, clip.D - 1 - fv));
                    return Mathf.Lerp(cur, g0 + v, Smooth01(margin / 3f));
                }));
                if (clip.Veg.Count > 0)
                {
                    // First clear this footprint, then drop the clip's trees and rocks into it a few frames
                    // later, facing the same way as the ground.
                    EdClear(p, Mathf.Max(hw, hd), v => r.Contains(new Vector2(v.x, v.z)), true, 600);
                    // The step is passed before EdCommit so the coroutine can add the spawned
                    // objects to this same undo step.
                    StartCoroutine(PasteVegLater(clip, p, rot, edCur));
                }
            }
            catch (Exception e) { Plugin.Warn("World editor paste: " + e.Message); }
            var step = edCur; EdCommit();
            if (step != null && step.H.Count > 0) SnapVegetationIn(r);
            Features.Use("editor.copy");
            return "pasted " + (step != null ? step.H.Count : 0) + " pts";
        }

        // Put the clip's trees and rocks down a few frames after the ground is written, and record them
        // in the undo step.
        IEnumerator PasteVegLater(TerrainClip clip, Vector3 p, int rot, EdStep step)
        {
            // Waits three frames.
            yield return null; yield return null; yield return null;
            // Turning by −90·rot about Y matches Rot90(rot), which places the offsets, so each
            // object keeps its facing relative to the pasted ground.
            var spin = Quaternion.Euler(0f, -90 * rot, 0f);
            foreach (var o in clip.Veg)
            {
                Vector2 src = Rot90(new Vector2(o.Pos.x, o.Pos.z), rot);
                Vector3 pos = new Vector3(p.x + src.x, 0f, p.z + src.y);
                // Height is taken from the new ground plus the height above ground recorded at
                // copy time.
                pos.y = Util.Ground(pos) + o.Pos.y;
                var made = Respawn(new Removed { Prefab = o.Prefab, Pos = pos, Rot = spin * o.Rot, Scale = o.Scale });
                var nview = made != null ? made.GetComponent<ZNetView>() : null;
                // Only objects with a valid ZNetView are recorded, by their ZDO id.
                if (nview != null && nview.IsValid() && step != null) step.Made.Add(nview.GetZDO().m_uid);
            }
        }

        // Two-click line. Ramp slopes the heights between the points, Wall raises a band, Canyon cuts one,
        // and River digs a channel below the water line.
        void UpdateEdLine()
        {
            if (!MouseGround(out var p)) return;
            float w = Plugin.BrushSize.Value;
            string mode = Plugin.EdLine.Value;
            if (!edLineStarted)
            {
                ShowRing(p, w, new Color(1f, 0.85f, 0.4f, 0.9f));
                hoverText = mode + " line  ·  click the start point  ·  " + In.SizeKeys + " width";
                if (In.LeftDown && !MouseOverUI()) { edLineA = p; edLineStarted = true; }
            }
            else
            {
                HideRing();
                DrawEdBand(edLineA, p, w);
                float len = Vector2.Distance(new Vector2(edLineA.x, edLineA.z), new Vector2(p.x, p.z));
                float drop = Util.Ground(p) - Util.Ground(edLineA);
                // For Ramp the hover text adds the drop and the angle; a 3 m drop over 30 m gives
                // Atan(0.1) ≈ 5.7°, shown as 6°.
                hoverText = mode + "  ·  " + Mathf.RoundToInt(len) + " m" + (mode == "Ramp" ? "  ·  " + (drop >= 0 ? "+" : "") + drop.ToString("F1") + " m (" + Mathf.RoundToInt(Mathf.Atan2(Mathf.Abs(drop), Mathf.Max(0.1f, len)) * Mathf.Rad2Deg) + "°)" : "") + "  ·  click the end point";
                if (In.LeftDown && !MouseOverUI())
                {
                    if (Creator && mode == "River")
                    {
                        // With Creator on, River borrows the Creator path and width: two points,
                        // with a width of twice the brush clamped to 3–40. The finally block
                        // restores both even if CrMakeRiver throws.
                        var savedPts = new List<Vector3>(crPts);
                        float savedW = crRiverW;
                        crPts.Clear(); crPts.Add(edLineA); crPts.Add(p);
                        crRiverW = Mathf.Clamp(w * 2f, 3f, 40f);
                        try { CrMakeRiver(); }
                        finally { crPts.Clear(); crPts.AddRange(savedPts); crRiverW = savedW; }
                        edLineStarted = false; HideEdLine(); return;
                    }
                    EdLine(edLineA, p, mode, w);
                    edLineStarted = false; HideEdLine();
                }
            }
        }

        public string EdLine(Vector3 a, Vector3 b, string mode, float w)
        {
            // End heights for Ramp are read before writing starts.
            float ha = Util.Ground(a), hb = Util.Ground(b);
            float A = EdAmt;
            float water = AnnoWorld.Water;
            // Wall uses a narrower feather band, at least 1.5 m, than the other modes, which use
            // at least 3 m.
            float band = mode == "Wall" ? Mathf.Max(1.5f, w * 0.25f) : Mathf.Max(3f, w * 0.5f);
            Vector2 a2 = new Vector2(a.x, a.z), b2 = new Vector2(b.x, b.z);
            Vector2 seg = b2 - a2; float L2 = Mathf.Max(0.01f, seg.sqrMagnitude);
            var r = Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.z, b.z), Mathf.Max(a.x, b.x), Mathf.Max(a.z, b.z));
            EdBegin(mode);
            EdWrite(RectPts(r, w + band + 1f), new TerrainWriter.Target((x, z, cur) =>
            {
                Vector2 q = new Vector2(x, z);
                // Clamping u to 0–1 measures distance to the nearest point on the segment, so the
                // ends become rounded caps.
                float u = Mathf.Clamp01(Vector2.Dot(q - a2, seg) / L2);
                float dist = Vector2.Distance(q, a2 + seg * u);
                if (dist > w + band) return float.NaN;
                // A cut line works like a cut circle: solid across the whole width, then feathered out by the band.
                float m = dist <= w ? 1f : Smooth01(1f - (dist - w) / band);
                switch (mode)
                {
                    case "Ramp":   return Mathf.Lerp(cur, Mathf.Lerp(ha, hb, u), m);
                    case "Wall":   return cur + A * m;
                    case "Canyon": return cur - A * m;
                    // River, the fallback, only ever lowers: down to water − 1.5 − Min(2.5,
                    // 0.15·w).
                    default:       return Mathf.Lerp(cur, Mathf.Min(cur, water - 1.5f - Mathf.Min(2.5f, w * 0.15f)), m);
                }
            }));
            var step = edCur; EdCommit();
            Features.Use("editor.line");
            return mode + " " + (step != null ? step.H.Count : 0) + " pts";
        }

        static void EnsureEdLR()
        {
            // Created once and kept across scene loads; if the shader is missing, edLR stays null
            // and every draw call quietly does nothing.
            if (edLR != null) return;
            var shader = Shader.Find("Sprites/Default");
            if (shader == null) return;
            var go = new GameObject("AnnoEditorLine");
            DontDestroyOnLoad(go);
            edLR = go.AddComponent<LineRenderer>();
            edLR.sharedMaterial = new Material(shader);
            edLR.useWorldSpace = true;
            // Looping closes each outline, so point lists need not repeat their first point.
            edLR.loop = true;
            edLR.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        static void HideEdLine() { if (edLR != null) edLR.gameObject.SetActive(false); }

        static void DrawEdPoly(List<Vector3> pts, Color c, float width)
        {
            EnsureEdLR();
            if (edLR == null) return;
            edLR.gameObject.SetActive(true);
            edLR.startColor = edLR.endColor = c; edLR.widthMultiplier = width;
            edLR.positionCount = pts.Count;
            // Each point sits 0.25 m above the ground under it, so the line follows the terrain.
            for (int i = 0; i < pts.Count; i++) { var pt = pts[i]; pt.y = Util.Ground(pt) + 0.25f; edLR.SetPosition(i, pt); }
        }

        static void DrawEdRect(Rect r, float unused, Color c)
        {
            var pts = new List<Vector3>();
            // The points per side are the longer side ÷ 3, clamped to 4–40; a 30 m area gives 10
            // per side. Each side leaves out its end point, which the next side starts from.
            int n = Mathf.Clamp(Mathf.RoundToInt(Mathf.Max(r.width, r.height) / 3f), 4, 40);
            for (int i = 0; i < n; i++) pts.Add(new Vector3(Mathf.Lerp(r.xMin, r.xMax, i / (float)n), 0, r.yMin));
            for (int i = 0; i < n; i++) pts.Add(new Vector3(r.xMax, 0, Mathf.Lerp(r.yMin, r.yMax, i / (float)n)));
            for (int i = 0; i < n; i++) pts.Add(new Vector3(Mathf.Lerp(r.xMax, r.xMin, i / (float)n), 0, r.yMax));
            for (int i = 0; i < n; i++) pts.Add(new Vector3(r.xMin, 0, Mathf.Lerp(r.yMax, r.yMin, i / (float)n)));
            DrawEdPoly(pts, c, Mathf.Max(0.2f, Mathf.Max(r.width, r.height) * 0.006f));
        }

        static void DrawEdBand(Vector3 a, Vector3 b, float w)
        {
            Vector3 seg = new Vector3(b.x - a.x, 0, b.z - a.z);
            // A near-zero segment falls back to a forward direction, so the perpendicular never
            // has zero length.
            if (seg.sqrMagnitude < 0.01f) seg = Vector3.forward;
            Vector3 nor = new Vector3(-seg.z, 0, seg.x).normalized * w;
            var pts = new List<Vector3>();
            int n = Mathf.Clamp(Mathf.RoundToInt(seg.magnitude / 3f), 2, 40);
            for (int i = 0; i <= n; i++) pts.Add(a + seg * (i / (float)n) + nor);
            // The points go out along one side and back along the other, outlining a band w on
            // each side of the line.
            for (int i = n; i >= 0; i--) pts.Add(a + seg * (i / (float)n) - nor);
            DrawEdPoly(pts, new Color(1f, 0.85f, 0.4f, 1f), Mathf.Max(0.2f, w * 0.03f));
        }

        void UpdateEditor()
        {
            bool ctrl = In.Ctrl;
            if (Creator) CrKeys();
            // Anything else picked while an object is held ends the move, so Move is never stuck on.
            if (crMoving && ed != Ed.Pick) CrMoveCancel();
            // Ctrl+Y / Ctrl+Shift+Z redo, Ctrl+Z undo
            if (ctrl && (In.PressedChar("y") || (In.Shift && In.PressedChar("z"))))
            {
                if (crMoving) CrMoveCancel();
                CrFloorsOff();
                EdRedoLast(); return;
            }
            if (ctrl && In.PressedChar("z"))
            {
                if (crMoving) CrMoveCancel();
                CrFloorsOff();
                EdUndoLast(); return;
            }
            // Right button always means "stop editing", a press that stops one thing.
            if (ed == Ed.Pick || ed == Ed.Eyedrop) { if (In.RightDown || In.Pressed(Key.Escape)) { if (CrSelEscape()) return; } }
            if (ctrl && In.PressedChar("c") && ed == Ed.Select && edSelHas) { EdSelOp("Copy"); return; }
            if (ctrl && In.PressedChar("v") && edClip != null) { StartEdPaste(); return; }
            // Delete clears what is inside the selected area.
            if (In.Pressed(Key.Delete) && ed == Ed.Select && edSelHas) { EdSelOp("Clear"); return; }
            // One press cancels only the first active state in this order: stroke, paste, line,
            // selection, fence selection, path. Only when none is active does it leave the editor.
            if (In.RightDown || In.Pressed(Key.Escape))
            {
                if (edStroking) { EdEndStroke(); return; }
                if (edPasting) { edPasting = false; HideEdLine(); return; }
                if (edLineStarted) { edLineStarted = false; HideEdLine(); return; }
                if (edSelDrag || edSelHas) { edSelDrag = false; edSelHas = false; HideEdLine(); return; }
                // Right click steps back: the selected fence first, then the drawn path, then the
                // editor itself.
                if (ed == Ed.Fence && crSel != null) { CrDeselect(); return; }
                if ((ed == Ed.Fence || ed == Ed.River || ed == Ed.Lake) && crPts.Count > 0) { crPts.Clear(); CrHidePath(); return; }
                CrHidePath();
                SetTool(Tool.None);
                return;
            }
            // Size keys work in every mode, before the per-mode update runs.
            if (In.Pressed(Key.LeftBracket) || In.Pressed(Key.NumpadMinus)) BrushSizeStep(-1);
            if (In.Pressed(Key.RightBracket) || In.Pressed(Key.NumpadPlus)) BrushSizeStep(1);
            if (edPasting) { UpdateEdPaste(); return; }
            if (ed == Ed.Select) { UpdateEdSelect(); if (Creator) CrAfterSelect(); }
            // The Area mode of Creator keeps the select with the cursor free, its clicks still draw.
            else if (CrAreaOn) { HideRing(); UpdateEdSelect(); CrAfterSelect(); }
            else if (ed == Ed.Line) UpdateEdLine();
            else if (ed == Ed.Fence) UpdateCrFence();
            else if (ed == Ed.River) UpdateCrRiver();
            else if (ed == Ed.House) UpdateCrHouse();
            else if (ed == Ed.Lake) UpdateCrLake();
            else if (ed == Ed.Piece) UpdateCrPiece();
            else if (ed == Ed.Pick) UpdateCrPick();
            else if (ed == Ed.Eyedrop) UpdateCrEyedrop();
            else if (ed == Ed.Biome) UpdateCrBiome();
            else if (ed == Ed.Road) { hoverText = "Roads  ·  pick a path type on the right"; HideRing(); }
            else UpdateEdBrush();
        }

        // Filter-style button for the world editor's left column
        bool EdChip(Rect r, string label, bool on, string name, string help = null)
        {
            // Registers the chip's rect under its name before drawing; the hover tip is set only
            // when help text is given, and the result is this frame's click.
            Name(name, r);
            UI.Nine(r, on ? UI.SlotOn : UI.Hover(r) ? UI.SlotHi : UI.Slot, 9);
            GUI.Label(r, label, UI.SmallC);
            if (help != null && UI.Hover(r)) tip = help;
            return UI.Click(r);
        }
    }
}
