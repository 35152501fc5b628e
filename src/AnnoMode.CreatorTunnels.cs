/*
 * Reshapes the terrain under a creator path so it keeps a capped grade, and sorts each stretch
 * into plain ground, cut, fill, tunnel or bridge. AdaptInner resamples the path, builds a smoothed
 * reference ground with grade-capped cut and fill lines, classifies runs of points, writes
 * weighted height targets through EdWrite, stores terrain holes at tunnel mouths, and rebuilds
 * auto-built pieces only when a layout signature changes. Spans groups classified points into
 * tunnel and bridge runs, and CrBuildTunnel places the stone pieces. The coroutines run follow-up
 * work 0.35 s later with edCur switched to a given undo step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;

namespace ValheimAnno
{
    public partial class AnnoMode : MonoBehaviour
    {
        /// <summary>
        /// Returns a status string. Both early returns, for fewer than 4 resampled points or any
        /// point whose terrain is not loaded, happen before the first edit, so a rejected path
        /// changes nothing.
        /// </summary>
        private string AdaptInner(AnnoMode.CrLineDef d)
        {
            List<Vector3> src = d.Curve ? CrCurve(d.Pts) : new List<Vector3>(d.Pts);
            List<Vector3> pts = CrResample(src, 1f);
            int n = pts.Count;
            if (n < 4) return "too short";
            foreach (Vector3 p in pts) if (!TerrainWriter.Loaded(p.x, p.z)) return "not loaded";

            // Half width is at least 0.5 m. The reference ground is sampled 5 m beyond each band
            // edge, so it follows the surrounding slope rather than the band itself.
            float hw = Mathf.Max(1f, d.Width) * 0.5f, skirt = hw + 5f;
            Vector3[] right = new Vector3[n];
            float[] refg = new float[n], gnd = new float[n];
            bool[] forced = new bool[n];
            for (int i = 0; i < n; i++)
            {
                // Direction is a central difference, one-sided at the ends, flattened to
                // horizontal. A zero-length step falls back to world forward so right[i] stays a
                // unit vector.
                Vector3 fwd = pts[Mathf.Min(n - 1, i + 1)] - pts[Mathf.Max(0, i - 1)];
                fwd.y = 0;
                if (fwd.sqrMagnitude < 1e-6f) fwd = Vector3.forward;
                fwd.Normalize();
                right[i] = Vector3.Cross(Vector3.up, fwd);
                refg[i] = (AdGround(pts[i] + right[i] * skirt) + AdGround(pts[i] - right[i] * skirt)) * 0.5f;
                gnd[i] = AdGround(pts[i]);
                // A point counts as water when its centre is less than 0.2 m above the water
                // level, or when an even-indexed point lies in a river.
                forced[i] = gnd[i] < AnnoWorld.Water + 0.2f || (i % 2 == 0 && Rivers.IdAt(pts[i]) != null);
            }
            // odd points skip the river check, so one between two water points counts as water
            for (int i = 1; i < n; i += 2)
                if (!forced[i] && forced[i - 1] && i + 1 < n && forced[i + 1]) forced[i] = true;

            // smooth the reference ground, then cap the grade
            for (int it = 0; it < 2; it++)
            {
                // Each pass applies a 1-2-1 kernel to a copy so it reads only the previous pass;
                // the two ends are left out and pinned below.
                float[] old = (float[])refg.Clone();
                for (int i = 1; i < n - 1; i++) refg[i] = (old[i - 1] + old[i] * 2 + old[i + 1]) * 0.25f;
            }
            // Pinning the ends to the actual ground makes the adapted band meet untouched terrain
            // at both ends of the path.
            refg[0] = gnd[0]; refg[n - 1] = gnd[n - 1];
            // chord is a lower envelope (never above refg, rising at most AdGrade per point) used
            // for cuts. hillTop is an upper envelope (never below refg) used for fills. hillBot
            // works like chord but with a 0.06 cap.
            float[] chord = (float[])refg.Clone(), hillTop = (float[])refg.Clone(), hillBot = (float[])refg.Clone();
            for (int i = 1; i < n; i++)
            {
                chord[i] = Mathf.Min(chord[i], chord[i - 1] + AdGrade);
                hillTop[i] = Mathf.Max(hillTop[i], hillTop[i - 1] - AdGrade);
                hillBot[i] = Mathf.Min(hillBot[i], hillBot[i - 1] + 0.06f);
            }
            // The backward pass caps the grade in the other direction, so a slope limit holds
            // whichever way the path is walked.
            for (int i = n - 2; i >= 0; i--)
            {
                chord[i] = Mathf.Min(chord[i], chord[i + 1] + AdGrade);
                hillTop[i] = Mathf.Max(hillTop[i], hillTop[i + 1] - AdGrade);
                hillBot[i] = Mathf.Min(hillBot[i], hillBot[i + 1] + 0.06f);
            }
            // Example: refg of 0, 5, 0 gives hillBot of 0, 0.06, 0, so Hill mode 1 cuts 4.94 m at
            // the middle point.
            if (d.Hill == 1) chord = hillBot;

            // band height and surface kind per point: 0 ground, 1 cut, 2 tunnel, 3 fill, 4 bridge
            float[] band = (float[])refg.Clone();
            int[] kind = new int[n];
            int start = -1;
            // A point is raised when cutting or filling it would move more than 0.25 m, when the
            // ground on the band stands more than 0.25 m above the fill line (a hill raised on the
            // path, narrower than the skirt, which the reference does not see), or when it is water.
            bool Raised(int k) => refg[k] - chord[k] > 0.25f || hillTop[k] - refg[k] > 0.25f || gnd[k] - hillTop[k] > 0.25f || forced[k];
            // The loop runs to i == n so that a raised run reaching the last point is still closed
            // and handled.
            for (int i = 0; i <= n; i++)
            {
                bool raised = i < n && Raised(i);
                if (raised && start < 0) { start = i; continue; }
                if (!raised && start >= 0)
                {
                    // A gap of one or two non-raised points followed by a raised point does not
                    // end the run: i jumps past that point and start is kept.
                    int j = i;
                    while (j < n && j < i + 3 && !Raised(j)) j++;
                    if (j < n && j < i + 3) { i = j; continue; }
                    int a = start, b = i - 1;
                    start = -1;
                    float cut = 0, fill = 0, maxHill = 0;
                    bool water = false;
                    for (int k = a; k <= b; k++)
                    {
                        // cut sums how far the run sits above the cut line; fill sums how far the
                        // fill line sits above the run. Both are compared to choose the cheaper
                        // treatment.
                        cut += refg[k] - chord[k];
                        fill += hillTop[k] - refg[k];
                        maxHill = Mathf.Max(maxHill, hillTop[k] - refg[k]);
                        water |= forced[k];
                    }
                    // Water always fills. Hill mode 1 fills only when the total cut is under 0.5.
                    // Other modes fill when that needs less total movement than cutting. Mode 3
                    // leaves every run as ground. Mode 2 never cuts and also skips dry runs
                    // needing more than 0.5 of cut.
                    bool hill = water || (d.Hill == 1 ? cut < 0.5f : fill < cut);
                    if (d.Hill == 3) continue;
                    if (d.Hill == 2 && !water && cut > 0.5f) continue;
                    if (hill)
                    {
                        // A fill becomes a bridge when it is over water or its highest fill
                        // exceeds AdBridge. Otherwise it is earth fill.
                        bool high = water || maxHill > AdBridge;
                        for (int k = a; k <= b; k++) { band[k] = hillTop[k]; kind[k] = high ? 4 : 3; }
                    }
                    else if (d.Hill != 2)
                        for (int k = a; k <= b; k++) { band[k] = chord[k]; kind[k] = refg[k] - chord[k] > AdTunnel ? 2 : 1; }
                }
            }

            // tunnels: runs of at least 4 deep-cut points; bridges: runs of at least 3 high points,
            // one point longer at each end
            List<Vector2Int> caves = Spans(kind, 2, 0, 3, 4);
            List<Vector2Int> viad = Spans(kind, 4, 1, 3, 3);
            // Merged tunnel spans take in their gap points unless those are already bridge points.
            // Bridge spans are written afterwards, so they win any overlap.
            foreach (Vector2Int c in caves)
                for (int i = c.x; i <= c.y; i++) if (kind[i] != 4) kind[i] = 2;
            foreach (Vector2Int v in viad)
                for (int i = v.x; i <= v.y; i++) kind[i] = 4;
            // The bore floor becomes a straight line between its end heights. Example: 10 at c.x
            // and 14 at c.x+4 gives 11, 12 and 13 between.
            foreach (Vector2Int c in caves)
                for (int i = c.x + 1; i < c.y; i++)
                    band[i] = Mathf.Lerp(band[c.x], band[c.y], (i - c.x) / (float)(c.y - c.x));
            List<Vector2[]> holes = new List<Vector2[]>();
            List<Vector2Int> mouths = new List<Vector2Int>();
            // Rock cover is the lowest ground among the centre and two points 1.8 m past each band
            // edge, minus the bore floor.
            Func<int, float> tunCover = k =>
            {
                float hwc = hw + 1.8f;
                return Mathf.Min(Mathf.Min(AdGround(pts[k]),
                    AdGround(pts[k] + right[k] * hwc)), AdGround(pts[k] - right[k] * hwc)) - band[k];
            };
            List<int> drillRI = new List<int>();
            List<int> drillK = new List<int>();
            List<float> drillDir = new List<float>();
            foreach (Vector2Int c in caves)
            {
                // Mouths are stored as (outside, inside) pairs, two per tunnel in tunnel order, so
                // mouths[t*2] and mouths[t*2+1] belong to caves[t]. The outside index is clamped,
                // so a tunnel starting at index 0 gets a mouth with both ends equal.
                int oa = Mathf.Max(0, c.x - 1), ia = c.x, oi = Mathf.Min(n - 1, c.y + 1), ii = c.y;
                mouths.Add(new Vector2Int(oa, ia));
                mouths.Add(new Vector2Int(oi, ii));
                // run the tunnel out to open ground at each end
                for (int k = c.x; k <= c.y && k < c.x + 30 && tunCover(k) < AdTunnel; k++)
                { drillRI.Add(k); drillK.Add(c.x); drillDir.Add(1f); }
                for (int k = c.y; k >= c.x && k > c.y - 30 && tunCover(k) < AdTunnel; k--)
                { drillRI.Add(k); drillK.Add(c.y); drillDir.Add(-1f); }
                // terrain holes at the mouths reach 1.65 m past the band edge
                float hwh = hw + 1.65f;
                // Each hole is a quadrilateral with corners at hwh to either side of two path
                // points, wound around the band.
                Action<int, int> hole = (i, j) => {
                    Vector3 a = pts[i], b = pts[j];
                    holes.Add(new[] {
                        new Vector2(a.x + right[i].x * hwh, a.z + right[i].z * hwh),
                        new Vector2(b.x + right[j].x * hwh, b.z + right[j].z * hwh),
                        new Vector2(b.x - right[j].x * hwh, b.z - right[j].z * hwh),
                        new Vector2(a.x - right[i].x * hwh, a.z - right[i].z * hwh) });
                };
                hole(oa, ia);
                hole(ii, oi);
            }

            // Each target packs the height into x, the distance to the point that set it into y,
            // and a mode into z. Mode 3 only raises, mode 1 only lowers. The matching blend weight
            // goes into the weights field under the same key.
            Dictionary<long, Vector3> target = new Dictionary<long, Vector3>();
            int changedPts = 0;
            // terrain targets around cut and fill points, and near tunnels; the nearest point wins
            for (int i = 0; i < n; i++)
            {
                if (kind[i] == 0 || kind[i] == 4 || kind[i] == 2) continue;
                float bd = band[i];
                // A point is shaped when its band differs from the ground by 0.12 m or more, or
                // when a tunnel point lies within two indices, so the ground next to a bore is
                // trimmed even where it is nearly level.
                if (!(Mathf.Abs(bd - gnd[i]) < 0.12f) || kind[i] == 2 || ((i + 1 < n && kind[i + 1] == 2) || (i + 2 < n && kind[i + 2] == 2) || (i > 0 && kind[i - 1] == 2) || (i > 1 && kind[i - 2] == 2)))
                {
                    float core = kind[i] == 2 ? hw + 0.9f : hw + 0.4f;
                    // Example: hw 2 and a 2 m difference give core 2.4 and ring 2.4, so reach is
                    // ceil(4.8)+1 = 6 and a 13 by 13 vertex square is scanned.
                    float ring = kind[i] == 2 ? 0.6f : Mathf.Clamp(Mathf.Abs(bd - gnd[i]) * 1.2f, 1.5f, 4f);
                    int reach = Mathf.CeilToInt(core + ring) + 1;
                    int px = Mathf.RoundToInt(pts[i].x), pz = Mathf.RoundToInt(pts[i].z);
                    for (int X = px - reach; X <= px + reach; X++)
                        for (int Z = pz - reach; Z <= pz + reach; Z++)
                        {
                            float r = Mathf.Sqrt((X - pts[i].x) * (X - pts[i].x) + (Z - pts[i].z) * (Z - pts[i].z));
                            // The weight is 0 inside the core and rises linearly to 1 at the
                            // ring's outer edge. Vertices at 1 or beyond are left alone.
                            float w = r <= core ? 0 : (r - core) / ring;
                            if (w >= 1) continue;
                            long key = VKey(X, Z);
                            Vector3 old;
                            // When several points reach the same vertex, the nearest one (smallest
                            // stored distance) keeps it.
                            if (target.TryGetValue(key, out old) && old.y <= r) continue;
                            target[key] = new Vector3(bd, r, kind[i] == 3 ? 3 : 1);
                            weights[key] = w;
                        }
                }
            }

            // shallow tunnel ends: raise the ground to cover the bore, only inward from the mouth
            for (int di = 0; di < drillRI.Count; di++)
            {
                int k = drillRI[di];
                int mk = drillK[di];
                // dirv is the path direction at the mouth point, flipped by drillDir so that it
                // points into the tunnel from that mouth.
                Vector3 dirv = pts[Mathf.Min(n - 1, mk + 1)] - pts[Mathf.Max(0, mk - 1)];
                dirv.y = 0; dirv.Normalize();
                dirv *= drillDir[di];
                Vector3 cross = pts[mk];
                // The raise target is the floor plus AdTunH plus 1.3 m, so the ground ends up
                // above the tunnel roof.
                float bottom = band[k] + AdTunH + 1.3f;
                float core = hw + 2.05f, ring = 3f;
                int reach = Mathf.CeilToInt(core + ring) + 1;
                int px = Mathf.RoundToInt(pts[k].x), pz = Mathf.RoundToInt(pts[k].z);
                for (int X = px - reach; X <= px + reach; X++)
                    for (int Z = pz - reach; Z <= pz + reach; Z++)
                    {
                        float r = Mathf.Sqrt((X - pts[k].x) * (X - pts[k].x) + (Z - pts[k].z) * (Z - pts[k].z));
                        float w = r <= core ? 0 : (r - core) / ring;
                        if (w >= 1) continue;
                        long key = VKey(X, Z);
                        Vector3 old;
                        if (target.TryGetValue(key, out old) && old.y <= r) continue;
                        // Vertices more than 0.05 m behind the mouth plane are skipped, so the
                        // ground outside the mouth is not raised over the entrance.
                        if ((X - cross.x) * dirv.x + (Z - cross.z) * dirv.z < -0.05f) continue;
                        target[key] = new Vector3(bottom, r, 3);
                        weights[key] = w;
                    }
            }
            if (target.Count > 0)
            {
                // Keys are decoded with x in the high 32 bits and z in the low 32 bits, which must
                // match how VKey packs them.
                List<Vector2Int> coords = target.Keys.Select(k => new Vector2Int((int)(k >> 32), (int)(k & 0xFFFFFFFF))).ToList();
                EdWrite(coords, (x, z, cur) => {
                    long key = VKey(x, z);
                    Vector3 tg = target[key];
                    float wgt;
                    weights.TryGetValue(key, out wgt);
                    // The smoothed weight blends from the full target at the core to the current
                    // height at the ring edge.
                    float v = Mathf.Lerp(tg.x, cur, AdSmooth01(wgt));
                    // Fill targets may only raise the ground and cut targets may only lower it, so
                    // overlapping shapes never undo each other.
                    v = tg.z > 2f ? Mathf.Max(cur, v) : Mathf.Min(cur, v);
                    // Changes under 2 cm return NaN instead of a height and are not counted in
                    // changedPts.
                    if (Mathf.Abs(v - cur) < 0.02f) return float.NaN;
                    changedPts++;
                    return v;
                });
                // weights is a shared field, so it is emptied here and the next adapt starts
                // without stale entries.
                weights.Clear();
            }
            // Mouth holes are stored under the path id. While an undo step is active, that step's
            // Holes is passed along too.
            TerrainHoles.Store(d.Id, holes, edCur != null ? edCur.Holes : null);

            // paint grass over the tunnel runs, away from the mouths
            foreach (Vector2Int c in caves)
                for (int i = c.x; i <= c.y; i += 2)
                {
                    // Mouth ranges cover each tunnel's end points and their outside neighbours, so
                    // grass is painted only on inner tunnel points, every second one.
                    bool nearMouth = false;
                    foreach (Vector2Int m in mouths)
                        if (i >= Mathf.Min(m.x, m.y) && i <= Mathf.Max(m.x, m.y)) nearMouth = true;
                    if (!nearMouth) EdPaint(new Vector3(pts[i].x, 0, pts[i].z), hw + 0.6f, "Grass");
                }

            // signature of the tunnels and bridges: pieces built for the same layout are kept
            StringBuilder sig = new StringBuilder("v4/" + d.Hill + "/" + d.Type + "/" + d.Width.ToString("0.0"));
            foreach (Vector2Int c in caves)
                sig.Append("|T" + Mathf.RoundToInt(pts[c.x].x) + "," + Mathf.RoundToInt(pts[c.x].z) + "," +
                    Mathf.RoundToInt(pts[c.y].x) + "," + Mathf.RoundToInt(pts[c.y].z) + "," +
                    Mathf.RoundToInt(band[c.x]) + "," + Mathf.RoundToInt(band[c.y]) + "," + (c.y - c.x));
            foreach (Vector2Int mo in mouths) sig.Append("|M" + mo.x + "," + mo.y);
            foreach (Vector2Int v in viad)
                sig.Append("|B" + Mathf.RoundToInt(pts[v.x].x) + "," + Mathf.RoundToInt(pts[v.x].z) + "," +
                    Mathf.RoundToInt(pts[v.y].x) + "," + Mathf.RoundToInt(pts[v.y].z) + "," + (v.y - v.x));
            string sgNow = sig.ToString();
            List<ZNetView> mine = CrLineObjs(d.Id)
                .Where(nv => nv != null && nv.IsValid() && nv.GetZDO().GetString(AnnoMode.AutoKey, "").Length > 0).ToList();
            // Existing auto pieces are kept only when every one carries the current signature.
            // With none present, kept means no tunnels or bridges are needed.
            bool keep = mine.Count > 0 ? mine.All(nv => nv.GetZDO().GetString(AnnoMode.AutoKey, "") == sgNow)
                : caves.Count + viad.Count == 0;

            int spawned = 0;
            if (!keep)
            {
                // rebuild this path's auto pieces
                foreach (ZNetView nv in mine) { if (edCur != null) edCur.Gone.Add(EdSnap(nv.gameObject)); nv.ClaimOwnership(); ZNetScene.instance.Destroy(nv.gameObject); }
                // These fields hold the path id, definition and signature only while the pieces
                // are built, and are cleared right after.
                crBuildTag = d.Id;
                crBuildDef = d.Ser();
                crAutoSig = sgNow;
                CrLineType bt = CrLineTypeOf(d.Type);
                foreach (Vector2Int v in viad)
                {
                    // Bridges are stone under paved path types and wood otherwise. A missing
                    // bridge type skips that bridge.
                    CrLineType vt = CrLineTypeOf(bt != null && bt.Paint == "Paved" ? "Stone bridge" : "Wood bridge");
                    if (vt == null) continue;
                    List<Vector3> deck = new List<Vector3>();
                    // The deck uses every second point. The last point is added when the span has
                    // an odd length, so the deck always reaches the bridge end.
                    for (int i = v.x; i <= v.y; i += 2) deck.Add(pts[i]);
                    if ((v.y - v.x) % 2 != 0) deck.Add(pts[v.y]);
                    CrLineDef dDef = new CrLineDef { Id = d.Id, Type = vt.Name, Curve = false, Width = Mathf.Max(vt.DeckSize, d.Width),
                        Sag = vt.Name == "Stone bridge" ? 1f : 0f, Pts = deck, Sides = "Line", Rows = 1, Spacing = 6f };
                    spawned += CrBuildBridge(dDef, vt);
                }
                // Tunnel t uses mouths t*2 and t*2+1, following the order in which the mouths were
                // added.
                for (int t = 0; t < caves.Count; t++)
                    spawned += CrBuildTunnel(pts, band, right, caves[t].x, caves[t].y, hw,
                        mouths[t * 2], mouths[t * 2 + 1]);
                crBuildTag = null;
                crBuildDef = null;
                crAutoSig = null;
            }

            // once the terrain has settled, refit nearby pieces and lay the tiles of piece-built types
            if ((spawned > 0 || changedPts > 0) && edCur != null)
            {
                // Refit covers pieces within hw+3.2 m of the path and runs after a delay, once the
                // terrain writes have settled.
                StartCoroutine(CrRefitLater(edCur, d.Id, pts, hw + 3.2f));
                CrLineType t = CrLineTypeOf(d.Type);
                if (t != null && t.Prefab != null) StartCoroutine(CrTilesLater(edCur, d));
            }
            if (spawned > 0 || changedPts > 0) Features.Use("creator.path_adapt");
            // The first count sums changed terrain vertices and spawned pieces. "(kept)" means the
            // existing auto pieces were left in place.
            return "ok " + (changedPts + spawned) + " terrain " + changedPts + " tunnels " + caves.Count +
                " bridges " + viad.Count + " pieces " + spawned + (keep ? " (kept)" : "");
        }
        // shortly after, run the post-terrain adapt step inside its undo step
        private IEnumerator CrAdaptLater(AnnoMode.EdStep s)
        {
            yield return new WaitForSecondsRealtime(0.35f);
            // The step is abandoned if it is no longer in the undo list, for example after it was
            // undone during the delay.
            if (!edUndo.Contains(s)) yield break;
            AnnoMode.EdStep save = edCur;
            // edCur is swapped so that edits made by the follow-up are recorded in step s, and the
            // finally block restores it even if the step throws.
            edCur = s;
            try { CrAdaptAfterTerrain(s); }
            catch (Exception e) { Plugin.Warn("Creator path adapt: " + e.Message); }
            finally { edCur = save; }
        }
        private IEnumerator CrRefitLater(AnnoMode.EdStep s, string pathId, List<Vector3> pts, float dist)
        {
            yield return new WaitForSecondsRealtime(0.35f);
            // Unlike CrAdaptLater, this also runs when s is still the open current step and not
            // yet in the undo list.
            if (!edUndo.Contains(s) && edCur != s) yield break;
            AnnoMode.EdStep save = edCur;
            edCur = s;
            try { CrRefitNear(pathId, pts, dist); }
            catch (Exception e) { Plugin.Warn("Creator refit: " + e.Message); }
            finally { edCur = save; }
        }


        // runs of `want`, joined across gaps of up to `gap` points, at least `min` long, widened by `ext` points
        private static List<Vector2Int> Spans(int[] kind, int want, int ext, int gap, int min)
        {
            // The first pass collects each maximal run of want as (first, last) indices. The same
            // n-sentinel closes a run at the end.
            List<Vector2Int> raw = new List<Vector2Int>();
            int n = kind.Length, start = -1;
            for (int i = 0; i <= n; i++)
            {
                bool hit = i < n && kind[i] == want;
                if (hit && start < 0) start = i;
                if (!hit && start >= 0) { raw.Add(new Vector2Int(start, i - 1)); start = -1; }
            }
            // Merging walks backward so that removed entries do not shift the ones still to be
            // checked. Example: runs 5..10 and 13..15 with gap 3 give 13-10 = 3, so they merge
            // into 5..15, including the two points between.
            for (int i = raw.Count - 1; i > 0; i--)
                if (raw[i].x - raw[i - 1].y <= gap)
                {
                    raw[i - 1] = new Vector2Int(raw[i - 1].x, raw[i].y);
                    raw.RemoveAt(i);
                }
            // Length is checked after merging, so short runs can pass when joined. Widening is
            // clamped to the array bounds.
            return raw.Where(s => s.y - s.x + 1 >= min)
                .Select(s => new Vector2Int(Mathf.Max(0, s.x - ext), Mathf.Min(n - 1, s.y + ext))).ToList();
        }

        // A stone tunnel along points a..b, widened to its mouths: floor and roof tiles, side walls
        // with lanterns, and a wall above each mouth

        private int CrBuildTunnel(List<Vector3> pts, float[] p, Vector3[] right, int a, int b, float hw, Vector2Int m0, Vector2Int m1)
        {
            int spawned = 0;
            float tunHW = hw + 1.25f; int wallPitch = 2;
            // Example: hw 2 gives tunHW 3.25 and ceil(6.5/2) = 4 tiles across, at offsets -3, -1,
            // 1 and 3 m.
            int tunSideCnt = Mathf.Max(1, Mathf.CeilToInt((tunHW * 2f) / (float)wallPitch));
            // crTunFlag stays set for the whole build and is cleared before returning.
            crTunFlag = true;

            // The 4x2 stone wall is used when its prefab exists, otherwise the 2x1. Piece size and
            // vertical step follow that choice.
            string stoneWall = ZNetScene.instance.GetPrefab("stone_wall_4x2") != null ? "stone_wall_4x2" : "stone_wall_2x1";
            float stoneWallSize = stoneWall == "stone_wall_4x2" ? 4f : 2f;
            float stoneWallStep = stoneWall == "stone_wall_4x2" ? 2f : 1f;
            int stoneWallSide = Mathf.RoundToInt(stoneWallSize); // points per wall piece along the deck
            string lamp = ZNetScene.instance.GetPrefab("piece_dvergr_lantern_pole") != null ? "piece_dvergr_lantern_pole" : null;
            Func<int, bool> atMouth = k => (k >= Mathf.Min(m0.x, m0.y) && k <= Mathf.Max(m0.x, m0.y))
                || (k >= Mathf.Min(m1.x, m1.y) && k <= Mathf.Max(m1.x, m1.y));
            int lamps = 0;
            // The build range widens to include the outside mouth points, so floor, roof and walls
            // reach the open ground.
            a = Mathf.Min(a, Mathf.Min(m0.x, m0.y));
            b = Mathf.Max(b, Mathf.Max(m1.x, m1.y));

            // floor tiles are 2 m wide
            float tunFloorE = 2f;

            // floor and roof tiles every 2 points, pitched along the slope
            for (int i = a; i < b && spawned < 3000; i += 2)
            {
                int j = Mathf.Min(b, i + 2);
                Vector3 A = pts[i], B = pts[j], d = B - A;
                d.y = 0;
                float run = d.magnitude;
                if (run < 0.3f) continue;
                d /= run;
                Vector3 mid = (A + B) * 0.5f;
                float ground = (p[i] + p[j]) * 0.5f;
                Vector3 side = Vector3.Cross(Vector3.up, d);
                // The tilt follows the floor heights at both ends, so the tiles pitch with the
                // straight bore floor.
                Vector3 span = new Vector3(d.x * run, p[j] - p[i], d.z * run);
                Quaternion tilt = Quaternion.LookRotation(span.normalized, Vector3.up);
                for (int k = 0; k < tunSideCnt; k++)
                {
                    float o = (k - (tunSideCnt - 1)* 0.5f) * tunFloorE;
                    Vector3 g = mid + side * o;
                    // Floor tiles sit 0.5 m below the band and roof tiles 0.5 m above AdTunH, on
                    // the same slope.
                    g.y = ground - 0.5f;
                    if (CrSpawn("stone_floor_2x2", g, tilt, true) != null) spawned++;
                    Vector3 r = mid + side * o;
                    r.y = ground + AdTunH + 0.5f;
                    if (CrSpawn("stone_floor_2x2", r, tilt, true) != null) spawned++;
                }
            }

            // side walls on both sides, stacked up to the roof, facing into the bore
            for (int i = a; i < b && spawned < 3000; i += stoneWallSide)
            {
                int j = Mathf.Min(b, i + stoneWallSide);
                Vector3 A = pts[i], B = pts[j], d = B - A;
                d.y = 0;
                float run = d.magnitude;
                if (run < 0.3f) continue;
                d /= run;
                Vector3 mid = (A + B) * 0.5f;
                // Using the lower end height keeps the bottom wall piece from floating above the
                // lower end of the segment.
                float ground = Mathf.Min(p[i], p[j]);
                Vector3 side = Vector3.Cross(Vector3.up, d);
                Quaternion facing = Quaternion.LookRotation(Vector3.Cross(d, Vector3.up), Vector3.up);
                bool junction = atMouth(i) || atMouth(j) || atMouth((i + j)/2);
                foreach (float o in new[] { 1f, -1f })
                {
                    Vector3 w = mid + side * o * tunHW;
                    // The base height cancels out, so the count is ceil((AdTunH+0.2)/step). For
                    // example, AdTunH 4 with the 2 m step gives 3 stacked pieces.
                    int tunl = Mathf.CeilToInt((ground+AdTunH+0.2f-ground)/stoneWallStep);
                    for (int tik = 0; tik < tunl; tik++)
                    {
                        Vector3 ww = w;
                        ww.y = ground + stoneWallStep*0.5f + tik * stoneWallStep - 0.05f;
                        if (CrSpawn(stoneWall, ww, facing, true) != null) spawned++;
                    }
                }

                // a lantern about every 12 points, alternating sides, kept off the mouth spans
                if (lamp != null && !junction && (i - a) % 12 < stoneWallSide)
                {
                    float o = (lamps++ % 2 == 0) ? 1f : -1f;
                    Vector3 lamp1 = mid + side * o * (tunHW - 0.6f);
                    lamp1.y = ground + 2.95f;
                    // Each lantern stands 0.6 m inside the wall, 2.95 m above the floor, turned
                    // toward the tunnel centre.
                    if (CrSpawn(lamp, lamp1, Quaternion.LookRotation(-side * o, Vector3.up), true) != null) spawned++;
                }
            }

            // a row of walls above each mouth, over the roof
            foreach (Vector2Int m in new[] { m0, m1 })
            {
                int x1 = Mathf.Min(m.x, m.y), y1 = Mathf.Max(m.x, m.y);
                Vector3 d = pts[y1] - pts[x1];
                d.y = 0;
                // A mouth whose two points coincide, such as one clamped at a path end, gets no
                // wall row.
                if (d.sqrMagnitude < 0.0001f) continue;
                d.Normalize();
                Vector3 side = Vector3.Cross(Vector3.up, d);
                Quaternion facing = Quaternion.LookRotation(d, Vector3.up);
                Vector3 c = (pts[x1] + pts[y1]) * 0.5f;
                float g = (p[x1] + p[y1]) * 0.5f;
                // Example: tunHW 3.25 gives ceil(7.5/2) = 4 walls of 2 m, centred on the mouth and
                // placed 1.5 m above AdTunH.
                for (int k = Mathf.CeilToInt((tunHW * 2 + 1f) / 2f), i = 0; i < k; i++)
                {
                    float o = (i - (k - 1) * 0.5f) * 2f;
                    Vector3 u = c + side * o;
                    u.y = g + AdTunH + 1.5f;
                    if (CrSpawn("stone_wall_2x1", u, facing, true) != null) spawned++;
                }
            }

            crTunFlag = false;
            return spawned;
        }
    }
}
