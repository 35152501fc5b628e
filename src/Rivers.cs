/*
 * Stores river polylines and lake polygons as '#'-separated text entries in a string field of each
 * terrain zone's networked object, and turns that text into water surface meshes with trigger
 * WaterVolumes. Get, Set and Remove read and write the string through the TerrainComp's ZNetView,
 * which is reached by reflection; Set and Remove claim ownership before writing. Tick runs at most
 * twice a second. It compares each loaded TerrainComp's current string with the one it last built
 * from and rebuilds only on change, keeping one root GameObject per component in a shared
 * dictionary. Remove calls Refresh so the next Tick runs at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno;

/// <summary>
/// Rivers and lakes: control-point polyline per part in a zone's TerrainComp ZDO (cb_water),
/// native WaterVolume + mesh.
/// </summary>
public static class Rivers
{
    public const string Key = "cb_water";
    public const float Step = 2f;
    /// <summary>
    /// A river part: its points in world space, its width, and the G0/G1 flags, which make Build
    /// and Strip leave out the first or last point and skip the end extension there.
    /// </summary>
    public class Part { public string Id; public float Width; public bool G0, G1; public List<Vector3> P = new(); }
    private static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    /// <summary>
    /// Writes "id|width|G0G1|x,z,y;x,z,y…", with z before y. Example: Id "r1", width 4, G0 set,
    /// points (10,1.5,20) and (12,1.5,22) give "r1|4|10|10,20,1.5;12,22,1.5".
    /// </summary>
    public static string Ser(Part p)
    {
        var sb = new StringBuilder();
        sb.Append(p.Id).Append('|').Append(p.Width.ToString("0.##", CI)).Append('|').Append(p.G0 ? '1' : '0').Append(p.G1 ? '1' : '0').Append('|');
        for (int i = 0; i < p.P.Count; i++) { if (i > 0) sb.Append(';'); sb.Append(p.P[i].x.ToString("0.##", CI)).Append(','); sb.Append(p.P[i].z.ToString("0.##", CI)).Append(','); sb.Append(p.P[i].y.ToString("0.###", CI)); }
        return sb.ToString();
    }
    /// <summary>
    /// Entries with fewer than three fields or tagged "L" are skipped, so lakes stored in the same
    /// string are ignored here. The point list is always the last field, so a three-field entry
    /// parses with both flags false. If the width fails to parse, it stays 0.
    /// </summary>
    public static List<Part> Parse(string s)
    {
        var o = new List<Part>();
        if (string.IsNullOrEmpty(s)) return o;
        foreach (var seg in s.Split('#'))
        {
            var f = seg.Split('|'); if (f.Length < 3 || f[0] == "L") continue; // L = Binnensee
            var p = new Part { Id = f[0] };
            float.TryParse(f[1], NumberStyles.Float, CI, out p.Width);
            string ps = f[f.Length - 1];
            if (f.Length >= 4 && f[2].Length == 2) { p.G0 = f[2][0] == '1'; p.G1 = f[2][1] == '1'; }
            foreach (var pt in ps.Split(';'))
            {
                var c = pt.Split(',');
                // A point counts only if it has exactly three numbers. It is read as x,z,y and
                // swapped back into Vector3(x, y, z); malformed points are dropped silently.
                if (c.Length == 3 && float.TryParse(c[0], NumberStyles.Float, CI, out var x) && float.TryParse(c[1], NumberStyles.Float, CI, out var z) && float.TryParse(c[2], NumberStyles.Float, CI, out var y))
                    p.P.Add(new Vector3(x, y, z));
            }
            // A part needs at least two valid points to form a segment, otherwise it is discarded.
            if (p.P.Count >= 2) o.Add(p);
        }
        return o;
    }
    /// <summary>
    /// Rejoins parts with the same '#' separator that Parse splits on.
    /// </summary>
    public static string Join(IEnumerable<Part> parts) => string.Join("#", parts.Select(Ser).ToArray());

    // Binnenseen: Segmente "L|id|level|x,z;x,z" (x,z = Polygon)
    public class Lake { public string Id; public float Level; public List<Vector3> P = new(); }
    /// <summary>
    /// The points are written as x,z pairs only; ParseLakes gives every point the height of Level.
    /// </summary>
    public static string SerLake(Lake l)
    {
        var sb = new StringBuilder("L|");
        sb.Append(l.Id).Append('|').Append(l.Level.ToString("0.###", CI)).Append('|');
        for (int i = 0; i < l.P.Count; i++) { if (i > 0) sb.Append(';'); sb.Append(l.P[i].x.ToString("0.##", CI)).Append(','); sb.Append(l.P[i].z.ToString("0.##", CI)); }
        return sb.ToString();
    }
    public static List<Lake> ParseLakes(string s)
    {
        var o = new List<Lake>();
        if (string.IsNullOrEmpty(s)) return o;
        foreach (var seg in s.Split('#'))
        {
            var f = seg.Split('|'); if (f.Length < 4 || f[0] != "L") continue;
            var l = new Lake { Id = f[1] };
            float.TryParse(f[2], NumberStyles.Float, CI, out l.Level);
            foreach (var pt in f[3].Split(';'))
            {
                var c = pt.Split(',');
                if (c.Length == 2 && float.TryParse(c[0], NumberStyles.Float, CI, out var x) && float.TryParse(c[1], NumberStyles.Float, CI, out var z))
                    l.P.Add(new Vector3(x, l.Level, z));
            }
            // At least three corners are needed for a polygon.
            if (l.P.Count >= 3) o.Add(l);
        }
        return o;
    }
    /// <summary>
    /// Lake entries carry the id in the second field and river entries in the first, so Remove can
    /// match both kinds by id.
    /// </summary>
    private static string EntryId(string e) { var f = e.Split('|'); return f.Length > 1 && f[0] == "L" ? f[1] : f[0]; }
    /// <summary>
    /// Even-odd ray cast in the xz plane: each edge that straddles z and lies to the right of x
    /// toggles the result. Height is ignored.
    /// </summary>
    public static bool InPoly(List<Vector3> poly, float x, float z)
    {
        bool inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        { var pi = poly[i]; var pj = poly[j]; if ((pi.z > z) != (pj.z > z) && x < (pj.x - pi.x) * (z - pi.z) / (pj.z - pi.z) + pi.x) inside = !inside; }
        return inside;
    }

    // ---------- I/O: cb_water-Helfer ----------
    private static FieldInfo fInst, fNview, fCol;
    /// <summary>
    /// Cached after the first call; fCol is resolved on its own later, when the first WaterVolume
    /// is created.
    /// </summary>
    private static void Init() { if (fInst != null) return; fInst = AccessTools.Field(typeof(TerrainComp), "s_instances"); fNview = AccessTools.Field(typeof(TerrainComp), "m_nview"); }
    public static ZNetView ViewOf(TerrainComp tc) { Init(); return tc != null && fNview != null ? fNview.GetValue(tc) as ZNetView : null; }
    /// <summary>
    /// GetAndCreateTerrainCompiler may create the component, which is why Get loads a zone's data
    /// on demand. Returns null when no heightmap exists at the zone's position.
    /// </summary>
    public static TerrainComp CompOfZone(Vector2s zone) { var hm = Heightmap.FindHeightmap(ZoneSystem.GetZonePos(zone)); return hm ? hm.GetAndCreateTerrainCompiler() : null; }
    /// <summary>Liest cb_water einer Zone (erzwingt Instanziierung), null wenn nicht da.</summary>
    public static string Get(Vector2s zone, string key = Key)
    {
        var v = ViewOf(CompOfZone(zone));
        // Returns "" when the key is missing, but null when the zone has no valid view. Callers
        // can tell "empty" from "not loaded" this way.
        return v != null && v.IsValid() ? v.GetZDO().GetString(key, "") : null;
    }
    /// <summary>Schreibt cb_water (Besitz gewinnen). false wenn Zone nicht instanziiert/keine Kontrolle – der Tick zieht nach.</summary>
    public static bool Set(Vector2s zone, string val, string key = Key)
    {
        var v = ViewOf(CompOfZone(zone));
        if (v == null || !v.IsValid()) return false;
        // Ownership is claimed before the write, so the change is made by the owning peer.
        v.ClaimOwnership();
        v.GetZDO().Set(key, val ?? "");
        return true;
    }
    /// <summary>Jeden geladenen TerrainComp mit seiner Zone liefern.</summary>
    public static void ForEachLoaded(Action<Vector2s, ZNetView> f)
    {
        Init();
        // Returns without action if the private instance list can't be found or isn't an IList.
        if (!(fInst?.GetValue(null) is System.Collections.IList all)) return;
        foreach (var o in all)
        {
            var tc = o as TerrainComp; var v = ViewOf(tc);
            if (v == null || !v.IsValid()) continue;
            f(ZoneSystem.GetZone(tc.transform.position), v);
        }
    }
    /// <summary>Fluss-ID an Punkt p (innerhalb ihres Bands).</summary>
    public static string IdAt(Vector3 p)
    {
        var z = ZoneSystem.GetZone(p);
        for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
            {
                var s = Get(new Vector2s(z.x + dx, z.y + dz));
                if (string.IsNullOrEmpty(s)) continue;
                foreach (var lk in ParseLakes(s))
                    if (InPoly(lk.P, p.x, p.z)) return lk.Id;
                foreach (var part in Parse(s))
                    for (int i = 1; i < part.P.Count; i++)
                    {
                        // Projects p onto segment a→b in the xz plane, clamped to the segment's
                        // ends. A segment shorter than 0.01 m is treated as the point a.
                        var a = part.P[i - 1]; var b = part.P[i] - a; b.y = 0;
                        var w = p - a; w.y = 0;
                        float t = b.sqrMagnitude > 1e-4f ? Mathf.Clamp01(Vector3.Dot(w, b) / b.sqrMagnitude) : 0;
                        // The tolerance is half the width plus 1.5 m. Example: width 4 hits within
                        // 3.5 m of the centre line.
                        if ((w - b * t).magnitude <= part.Width * 0.5f + 1.5f) return part.Id;
                    }
            }
        return null;
    }
    /// <summary>Segmente eines id in allen geladenen Zonen entfernen (+ "old"-Differenz), 0 wenn nichts.</summary>
    public static int Remove(string id, Action<Vector2s, string> old)
    {
        Init();
        if (!(fInst?.GetValue(null) is System.Collections.IList all) || string.IsNullOrEmpty(id)) return 0;
        int removed = 0;
        foreach (var o in all)
        {
            var tc = o as TerrainComp; var v = ViewOf(tc);
            if (v == null || !v.IsValid()) continue;
            string s = v.GetZDO().GetString(Key, "");
            // Contains is only a quick filter. The exact match below compares whole ids, so "r1"
            // does not remove "r10".
            if (s.Length == 0 || !s.Contains(id)) continue;
            var li = s.Split('#').ToList();
            int n0 = li.Count; li.RemoveAll(e => EntryId(e) == id);
            if (li.Count != n0)
            {
                var z = ZoneSystem.GetZone(tc.transform.position);
                // The callback receives the zone's full string from before the removal.
                old?.Invoke(z, s);
                v.ClaimOwnership();
                v.GetZDO().Set(Key, string.Join("#", li.ToArray()));
                removed += n0 - li.Count;
            }
        }
        // Forces the next Tick to rebuild the meshes instead of waiting out the throttle.
        Refresh();
        return removed;
    }
    public static int Built => built.Count;

    // ---------- Build ----------
    private static readonly Dictionary<TerrainComp, KeyValuePair<string, GameObject>> built = new();
    private static float nextTick;
    public static void Tick()
    {
        if (Time.unscaledTime < nextTick) return;
        // Uses unscaled time, so the throttle keeps running while game time is paused or scaled.
        nextTick = Time.unscaledTime + 0.5f;
        Init();
        if (!(fInst?.GetValue(null) is System.Collections.IList all)) return;
        var seen = new HashSet<TerrainComp>();
        foreach (var o in all)
        {
            var tc = o as TerrainComp; if (tc == null) continue; seen.Add(tc);
            var v = ViewOf(tc);
            string sig = v != null && v.IsValid() ? v.GetZDO().GetString(Key, "") : "";
            bool had = built.TryGetValue(tc, out var b);
            // Skips the component only if the string is unchanged and either it is empty or the
            // built object still exists. A null or destroyed build with non-empty data is retried
            // every tick, for example until FindWater finds a material.
            if (had && b.Key == sig && (sig.Length == 0 || b.Value)) continue; // unverändert & vorhanden
            if (had && b.Value) DestroyBuilt(b.Value);
            GameObject go = null;
            // Build exceptions are logged and stored as a null object, so the rest of the
            // components still get processed.
            if (sig.Length > 0) { try { go = Build(tc, Parse(sig), ParseLakes(sig)); } catch (Exception e) { Plugin.Warn("[Fluss] " + e.Message); } }
            built[tc] = new KeyValuePair<string, GameObject>(sig, go);
        }
        // Drops entries whose component was destroyed or is no longer in the instance list, and
        // destroys their meshes too.
        foreach (var tc in built.Keys.Where(k => k == null || !seen.Contains(k)).ToList()) { var b2 = built[tc]; if (b2.Value) DestroyBuilt(b2.Value); built.Remove(tc); }
    }
    public static void Refresh() { nextTick = 0; }
    private static void DestroyBuilt(GameObject go)
    {
        // Meshes made with new Mesh are not freed by destroying the GameObject, so they are
        // destroyed explicitly.
        foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
            if (mf.sharedMesh) UnityEngine.Object.Destroy(mf.sharedMesh);
        UnityEngine.Object.Destroy(go);
    }

    private static Material waterMat;
    private static int waterLayer = -1;
    private static int surfLayer = -1;
    /// <summary>
    /// Borrows the material and layers from the first WaterVolume in the scene that has a surface
    /// material. Until one exists, Build returns null and Tick retries.
    /// </summary>
    private static bool FindWater()
    {
        if (waterMat != null) return true;
        var any = UnityEngine.Object.FindObjectsOfType<WaterVolume>();
        foreach (var wv in any)
            if (wv != null && wv.m_waterSurface != null && wv.m_waterSurface.sharedMaterial != null)
            { waterMat = wv.m_waterSurface.sharedMaterial; waterLayer = wv.gameObject.layer; surfLayer = wv.m_waterSurface.gameObject.layer; return true; }
        return false;
    }
    private static GameObject Build(TerrainComp tc, List<Part> parts, List<Lake> lakes)
    {
        if ((parts.Count == 0 && lakes.Count == 0) || !FindWater()) return null;
        float wl = AnnoWorld.Water;
        var root = new GameObject("CB_River");
        root.transform.SetParent(tc.transform, false);
        // The world position is set to the origin after parenting, because child meshes and
        // volumes are placed at world-space coordinates.
        root.transform.position = Vector3.zero;
        foreach (var p in parts)
        {
            int r0 = p.G0 ? 1 : 0;
            // Works out the point range to use. Example: six points with G0 set and G1 clear give
            // r0=1 and r1=5.
            int r1 = p.G1 ? p.P.Count - 2 : p.P.Count - 1;
            int runStart = -1;
            // Looks for runs of points above the water level plus 0.05. Going one past r1 closes a
            // run that reaches the end. Each run of two or more points becomes a strip. Example:
            // wet at 1–3, dry at 4, wet at 5 gives one strip for 1–3 and none for the lone point
            // 5.
            for (int i = r0; i <= r1 + 1; i++)
            {
                bool wet = i <= r1 && p.P[i].y > wl + 0.05f;
                if (wet && runStart < 0) runStart = i;
                if (!wet && runStart >= 0) { if (i - 1 > runStart) Strip(root.transform, p, runStart, i - 1, r0, r1); runStart = -1; }
            }
        }
        foreach (var lk in lakes) if (lk.Level > wl + 0.05f) LakeWater(root.transform, lk);
        return root;
    }
    private static void LakeWater(Transform parent, Lake l)
    {
        var c = Vector3.zero; foreach (var v in l.P) c += v; c /= l.P.Count;
        var v3 = new List<Vector3>();
        // Moves each corner 1 m outward from the centroid in xz and sets it to Level, so the
        // surface overlaps the shore.
        foreach (var v in l.P) { var d = v - c; d.y = 0; var m = d.magnitude; v3.Add(new Vector3(v.x, l.Level, v.z) + (m > 0.01f ? d / m * 1.0f : Vector3.zero)); }
        // Shoelace-style signed sum. It is reversed when negative, so EarClip always gets the same
        // winding.
        float area = 0; for (int i = 0, j = v3.Count - 1; i < v3.Count; j = i++) area += (v3[j].x - v3[i].x) * (v3[j].z + v3[i].z);
        if (area < 0) v3.Reverse(); // CCW für Ear-Clip
        var tris = EarClip(v3);
        // Fewer than three indices means not even one triangle was produced.
        if (tris.Count < 3) return;
        var m2 = new Mesh { name = "CB_LakeSurface" };
        m2.SetVertices(v3);
        m2.SetUVs(0, v3.Select(q => new Vector2(q.x * 0.1f, q.z * 0.1f)).ToList());
        m2.SetTriangles(tris, 0);
        m2.RecalculateNormals();
        m2.RecalculateBounds();
        // Flips the triangle order if the first normal points down, so the surface faces +y.
        if (m2.normals.Length > 0 && m2.normals[0].y < 0) { tris.Reverse(); m2.SetTriangles(tris, 0); m2.RecalculateNormals(); } // +y
        var go = new GameObject("LakeSurface") { layer = surfLayer >= 0 ? surfLayer : 4 };
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = m2;
        var mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterial = waterMat; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // WaterVolume je 6x6-Zelle innerhalb des Polygons (fixe Seetiefe am Rand)
        float minx = v3.Min(q => q.x), maxx = v3.Max(q => q.x), minz = v3.Min(q => q.z), maxz = v3.Max(q => q.z);
        int cells = 0;
        // Creates at most 900 volumes per lake.
        for (float x = minx; x < maxx && cells < 900; x += 6f)
            for (float z = minz; z < maxz && cells < 900; z += 6f)
            {
                float cx = x + 3, cz = z + 3;
                if (!InPoly(v3, cx, cz)) continue;
                // The object stays inactive until the collider field and settings are in place.
                // WaterVolume's start-up code therefore runs only when SetActive(true) is called.
                var vg = new GameObject("Volume"); vg.SetActive(false);
                vg.layer = waterLayer >= 0 ? waterLayer : 4;
                vg.transform.SetParent(parent, false);
                vg.transform.position = new Vector3(cx, l.Level, cz);
                var box = vg.AddComponent<BoxCollider>();
                // A 6.2 m box reaching 30 m below Level. The extra 0.2 m makes neighbouring cells
                // overlap.
                box.isTrigger = true; box.size = new Vector3(6.2f, 30f, 6.2f); box.center = new Vector3(0, -15, 0);
                var wv = vg.AddComponent<WaterVolume>();
                if (fCol == null) fCol = AccessTools.Field(typeof(WaterVolume), "m_collider");
                fCol?.SetValue(wv, box);
                wv.m_waterSurface = mr;
                wv.m_forceDepth = 0.35f;
                wv.m_useGlobalWind = true;
                vg.SetActive(true); cells++;
            }
    }
    /// <summary>
    /// Ear clipping over the index list. It returns a flat triangle index list, which may be
    /// incomplete if no ear is found.
    /// </summary>
    private static List<int> EarClip(List<Vector3> pts)
    {
        var tris = new List<int>();
        var idx = Enumerable.Range(0, pts.Count).ToList();
        float Cross2(int a, int b, int c) => (pts[b].x - pts[a].x) * (pts[c].z - pts[a].z) - (pts[b].z - pts[a].z) * (pts[c].x - pts[a].x);
        // Signed area from a fan around the first point. Its sign tells convex corners from
        // concave ones, whatever the winding.
        float area = 0; for (int i = 0; i < pts.Count; i++) area += Cross2(idx[0], i, (i + 1) % pts.Count);
        int guard = 0;
        // Guard caps the passes at 10000. Each pass clips at most one ear.
        while (idx.Count > 3 && guard++ < 10000)
        {
            bool clipped = false;
            for (int i = 0; i < idx.Count; i++)
            {
                int a = idx[(i + idx.Count - 1) % idx.Count], b = idx[i], c = idx[(i + 1) % idx.Count];
                if (Cross2(a, b, c) * area <= 0) continue; // konkav
                bool contains = false;
                foreach (int o in idx)
                {
                    if (o == a || o == b || o == c) continue;
                    var d1 = Cross2(a, b, o); var d2 = Cross2(b, c, o); var d3 = Cross2(c, a, o);
                    // Points on the candidate triangle's edge also count as inside, which rejects
                    // the ear.
                    if (d1 * area >= 0 && d2 * area >= 0 && d3 * area >= 0) { contains = true; break; }
                }
                if (contains) continue;
                tris.Add(a); tris.Add(b); tris.Add(c); idx.RemoveAt(i); clipped = true; break;
            }
            // With no ear found in a full pass, the loop stops and leaves the remaining polygon
            // untriangulated.
            if (!clipped) break;
        }
        if (idx.Count == 3) { tris.Add(idx[0]); tris.Add(idx[1]); tris.Add(idx[2]); }
        return tris;
    }
    private static void Strip(Transform parent, Part p, int i0, int i1, int first, int last)
    {
        // The surface is 0.8 m wider than the river on each side. Open ends are pushed out by
        // step.
        float half = p.Width * 0.5f + 0.8f, step = 0.6f;
        var verts = new List<Vector3>(); var uvs = new List<Vector2>(); var tris = new List<int>();
        float d = 0;
        for (int i = i0; i <= i1; i++)
        {
            var prev = p.P[Mathf.Max(0, i - 1)];
            var nxt = p.P[Mathf.Min(p.P.Count - 1, i + 1)];
            // The direction comes from the neighbouring points. Strips therefore bend smoothly at
            // corners, and the end points use a one-sided difference. A degenerate direction falls
            // back to world forward.
            var dir = nxt - prev; dir.y = 0; if (dir.sqrMagnitude < 1e-4f) dir = Vector3.forward; dir.Normalize();
            // Perpendicular to dir in the xz plane, used to lay out five vertices across the
            // width.
            var side = new Vector3(-dir.z, 0, dir.x);
            var local = p.P[i];
            if (i > i0) d += Vector3.Distance(p.P[i], p.P[i - 1]);
            // Only the river's true ends are extended. A strip that starts or ends because the
            // river goes dry, or at a G0/G1 end, keeps its point as it is.
            if (i == i0 && i0 == first && !p.G0) local -= dir * step;
            if (i == i1 && i1 == last && !p.G1) local += dir * step;
            for (int s = 0; s <= 4; s++)
            {
                var vv = local + side * Mathf.Lerp(-half, half, s / 4f);
                verts.Add(vv); uvs.Add(new Vector2(vv.x * 0.1f, vv.z * 0.1f));
            }
            if (i > i0)
            {
                // Each point adds a row of five vertices. Example: the second row in a strip joins
                // vertices 0–4 to 5–9 with two triangles per gap.
                int r0 = (i - i0 - 1) * 5, r1 = (i - i0) * 5;
                for (int s = 0; s < 4; s++)
                {
                    tris.Add(r0 + s); tris.Add(r0 + s + 1); tris.Add(r1 + s);
                    tris.Add(r0 + s + 1); tris.Add(r1 + s + 1); tris.Add(r1 + s);
                }
            }
        }
        var m = new Mesh { name = "CB_RiverSurface" };
        m.SetVertices(verts); m.SetUVs(0, uvs); m.SetTriangles(tris, 0);
        m.RecalculateNormals(); m.RecalculateBounds();
        var go = new GameObject("Surface") { layer = surfLayer >= 0 ? surfLayer : 4 };
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = m;
        var mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterial = waterMat; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        // WaterVolume-Box je Segment (fixe Tiefe IM Fluss, 12 m Dicke)
        for (int i = i0; i < i1; i++)
        {
            var a = p.P[i]; var b = p.P[i + 1];
            var dir = b - a; dir.y = 0;
            float seg = dir.magnitude;
            // Very short segments are skipped, because LookRotation needs a non-zero direction.
            if (seg < 0.05f) continue;
            var vgo = new GameObject("Volume"); vgo.SetActive(false);
            vgo.layer = waterLayer >= 0 ? waterLayer : 4;
            vgo.transform.SetParent(parent, false);
            vgo.transform.position = new Vector3((a.x + b.x) * 0.5f, (a.y + b.y) * 0.5f, (a.z + b.z) * 0.5f);
            // The box's z axis lies along the segment. The extra 0.2 m of length lets neighbouring
            // segment boxes overlap.
            vgo.transform.rotation = Quaternion.LookRotation(dir / seg, Vector3.up);
            var box = vgo.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(half * 2, 12f, seg + 0.2f);
            // The box's top is at the segment's mid-height, and it reaches 12 m below.
            box.center = new Vector3(0, -6f, 0);
            var wv = vgo.AddComponent<WaterVolume>();
            if (fCol == null) fCol = AccessTools.Field(typeof(WaterVolume), "m_collider");
            fCol?.SetValue(wv, box);
            wv.m_waterSurface = mr;
            wv.m_forceDepth = 0.25f;
            wv.m_useGlobalWind = true;
            vgo.SetActive(true);
        }
    }
}
