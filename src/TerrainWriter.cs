/*
 * Levels Valheim terrain by rewriting each TerrainComp's private level and smooth delta arrays,
 * which it reaches by reflection. A point's base height is its heightmap height minus both deltas.
 * Write sets the level delta so that base plus delta equals the height a Target callback asks for,
 * clamped to TerrainLimit. It then saves every touched compiler and refreshes the heightmaps and
 * the nearby grass. Write caches base heights in baseH for BaseKeep seconds, and BaseHeight checks
 * that cache first. LevelRect flattens a rotated rectangle with a smooth edge band and can skip
 * neighbouring building plots from Plots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    // Direkt schreibende Terrain-Werkzeuge: setzt die Planier- und Glättungsdeltas des Valheim-Terrains synchron und speichert sie.
    public static class TerrainWriter
    {
        private static FieldInfo fLevel;
        private static FieldInfo fSmooth;
        private static FieldInfo fMod;
        private static FieldInfo fHeights;
        private static FieldInfo fOps;
        private static FieldInfo fNview;
        private static MethodInfo mSave;
        private static bool init;
        /// <summary>
        /// Seconds of Time.time for which a base height cached in baseH still counts.
        /// </summary>
        private const float BaseKeep = 1f;

        /// <summary>
        /// Receives a grid point's x and z and its current height, and returns the wanted world
        /// height, or NaN to leave the point unchanged.
        /// </summary>
        public delegate float Target(int x, int z, float cur);

        /// <summary>
        /// init is set before the lookups, so a failed lookup is never retried and its field stays
        /// null; the callers here check those fields for null.
        /// </summary>
        private static void Init()
        {
            if (init) return;
            init = true;
            fLevel = AccessTools.Field(typeof(TerrainComp), "m_levelDelta");
            fSmooth = AccessTools.Field(typeof(TerrainComp), "m_smoothDelta");
            fMod = AccessTools.Field(typeof(TerrainComp), "m_modifiedHeight");
            fOps = AccessTools.Field(typeof(TerrainComp), "m_operations");
            fNview = AccessTools.Field(typeof(TerrainComp), "m_nview");
            fHeights = AccessTools.Field(typeof(Heightmap), "m_heights");
            mSave = AccessTools.Method(typeof(TerrainComp), "Save");
        }

        // Sockelhöhe: Basishöhe minus Planier- und Glättungsdelta. NaN wenn nicht geladen.
        public static float BaseHeight(float x, float z)
        {
            Init();
            var p = new Vector3(x, 0f, z);
            var hm = Heightmap.FindHeightmap(p);
            // An unloaded area, a distant LOD heightmap or a missing m_heights list all give NaN.
            var H = hm != null && !hm.IsDistantLod && fHeights != null ? fHeights.GetValue(hm) as List<float> : null;
            if (H == null) return float.NaN;
            hm.WorldToVertex(p, out int vx, out int vz);
            int vw = hm.m_width + 1;
            // Row-major vertex index with m_width + 1 vertices per side: with m_width 64, vertex
            // (2, 3) is 3 * 65 + 2 = 197.
            int idx = vz * vw + vx;
            if (vx < 0 || vz < 0 || vx >= vw || vz >= vw || idx >= H.Count) return float.NaN;

            // The key packs the heightmap instance ID into the upper 32 bits and the vertex index
            // into the lower bits; a base that Write stored less than BaseKeep seconds ago is used
            // instead of being recomputed.
            if (baseH.TryGetValue(((long)hm.GetInstanceID() << 32) | (uint)idx, out var cached) && Time.time - cached.y < BaseKeep)
                return cached.x;

            var tc = TerrainComp.FindTerrainCompiler(hm.transform.position);
            float[] lvl = tc != null && fLevel != null ? fLevel.GetValue(tc) as float[] : null;
            float[] smo = tc != null && fSmooth != null ? fSmooth.GetValue(tc) as float[] : null;
            // Without a compiler or its arrays, the raw height is taken as the base.
            return lvl == null || smo == null || idx >= lvl.Length || idx >= smo.Length
                ? H[idx]
                : H[idx] - lvl[idx] - smo[idx];
        }

        /// <summary>
        /// Per-heightmap handles, fetched once per Write call.
        /// </summary>
        private class Comp { public TerrainComp TC; public Heightmap HM; public float[] L; public float[] S; public bool[] M; public List<float> H; }
        private static readonly List<Heightmap> maps = new List<Heightmap>();
        private static readonly Dictionary<long, Vector2> baseH = new Dictionary<long, Vector2>();

        /// <summary>
        /// Samples 1-unit offsets in a 3x3 grid around each cell (dx 0 is -1,-1, dx 4 the cell
        /// itself, dx 8 is +1,+1) and intersects the ranges base+Min to base+Max. With bases 10 and
        /// 14, lo becomes 14+Min and hi 10+Max, and false means no single height fits every sample.
        /// If no sample is loaded, the result is true and the bounds stay at the float extremes.
        /// </summary>
        public static bool Reach(List<Vector3> cells, out float lo, out float hi)
        {
            lo = float.MinValue;
            hi = float.MaxValue;
            foreach (var c in cells)
                for (int dx = 0; dx < 9; dx++)
                {
                    float b = BaseHeight(c.x + (dx % 3 - 1), c.z + (dx / 3 - 1));
                    if (float.IsNaN(b)) continue;
                    lo = Mathf.Max(lo, b + TerrainLimit.Min);
                    hi = Mathf.Min(hi, b + TerrainLimit.Max);
                }
            return lo <= hi;
        }

        public static bool Loaded(float x, float z) { return Heightmap.FindHeightmap(new Vector3(x + .05f, 0f, z + .05f)) != null; }

        // Schreibt Geländehöhen (Welt-Y) — die neue Höhe je Punkt kommt aus target, die Deltas werden aus der Sockelhöhe zurückgerechnet (NaN = Punkt auslassen). Rückgabe: Anzahl für die Meldung.
        public static int Write(IEnumerable<Vector2Int> pts, Target target)
        {
            Init();
            if (fLevel == null || fSmooth == null || fMod == null || fHeights == null || mSave == null)
            {
                Plugin.Warn("Gelaende schreiben: Valheim-Felder fehlen");
                return 0;
            }
            var comps = new Dictionary<Heightmap, Comp>();
            int n = 0;
            // Once the cache passes 20000 entries it is emptied completely, not trimmed.
            if (baseH.Count > 20000) baseH.Clear();
            float x0 = float.MaxValue, x1 = float.MinValue, z0 = float.MaxValue, z1 = float.MinValue;
            foreach (var pt in pts)
            {
                var p = new Vector3(pt.x, 0f, pt.y);
                maps.Clear();
                // The small radius collects every heightmap touching the point, so a point on a
                // seam is written into each overlapping heightmap.
                Heightmap.FindHeightmap(p, 0.01f, maps);
                bool hit = false, banned = false;
                float bv = 0f;
                foreach (var hm in maps)
                {
                    if (hm == null || hm.IsDistantLod) continue;
                    if (!comps.TryGetValue(hm, out var c))
                    {
                        var tc = hm.GetAndCreateTerrainCompiler();
                        // Null entries are stored too, so a heightmap without a usable compiler or
                        // arrays is skipped for the rest of the call without a new lookup.
                        if (tc == null) { comps[hm] = null; continue; }
                        c = new Comp
                        {
                            TC = tc,
                            HM = hm,
                            L = fLevel.GetValue(tc) as float[],
                            S = fSmooth.GetValue(tc) as float[],
                            M = fMod.GetValue(tc) as bool[],
                            H = fHeights.GetValue(hm) as List<float>
                        };
                        if (c.L == null || c.S == null || c.M == null || c.H == null) c = null;
                        comps[hm] = c;
                    }
                    if (c == null) continue;
                    hm.WorldToVertex(p, out int vx, out int vz);
                    int vw = hm.m_width + 1;
                    if (vx < 0 || vz < 0 || vx >= vw || vz >= vw) continue;
                    int i = vz * vw + vx;
                    if (i >= c.L.Length || i >= c.H.Count) continue;
                    float cur = c.H[i];
                    // target is asked only once per point, with the height from the first usable
                    // heightmap, and its answer is reused for the others; NaN stops the loop
                    // before anything at this point is written.
                    if (!hit)
                    {
                        bv = target(pt.x, pt.y, cur);
                        hit = true;
                        if (float.IsNaN(bv)) { banned = true; break; }
                    }
                    // Sockelhöhe: Basishöhe = Höhe minus alle bisherigen Deltas
                    long key = ((long)hm.GetInstanceID() << 32) | (uint)i;
                    // Only the deltas change here and m_heights does not, so recomputing cur minus
                    // deltas right after a write could subtract a new delta from a height that
                    // doesn't include it yet; the cache bridges this for BaseKeep seconds.
                    float b = baseH.TryGetValue(key, out var cached) && Time.time - cached.y < BaseKeep ? cached.x : cur - c.L[i] - c.S[i];
                    baseH[key] = new Vector2(b, Time.time); // Sockelhöhe für kurz folgende Schreibvorgänge merken
                    // Example: base 20 and target 23 give a level delta of 3 if TerrainLimit
                    // allows it, and the zeroed smooth delta leaves exactly base plus level delta.
                    c.L[i] = Mathf.Clamp(bv - b, TerrainLimit.Min, TerrainLimit.Max);
                    // Delta jenseits der 8-m-Planiergrenze des Spiels
                    if (c.L[i] > 8f || c.L[i] < -8f) Features.Use("terrain.no_limit");
                    c.S[i] = 0f;
                    c.M[i] = true;
                }
                // A point counts once, however many heightmaps took it, and only counted points
                // widen the box used for the grass reset.
                if (hit && !banned) { n++; x0 = Mathf.Min(x0, pt.x); x1 = Mathf.Max(x1, pt.x); z0 = Mathf.Min(z0, pt.y); z1 = Mathf.Max(z1, pt.y); }
            }
            foreach (var c in comps.Values)
            {
                if (c == null) continue;
                // Each compiler is saved separately, so an exception is logged and the remaining
                // compilers are still saved.
                try
                {
                    var nv = fNview != null ? fNview.GetValue(c.TC) as ZNetView : null;
                    if (nv != null && nv.IsValid() && !nv.IsOwner()) nv.ClaimOwnership(); // Besitz übernehmen, damit das Speichern greift
                    if (fOps != null) fOps.SetValue(c.TC, (int)fOps.GetValue(c.TC) + 1);
                    mSave.Invoke(c.TC, new object[] { false });
                    c.HM.Poke(1, false);
                }
                catch (Exception e) { Plugin.Warn("Gelaende speichern: " + e.Message); }
            }

            if (n > 0 && ClutterSystem.instance != null)
            {
                // Resets grass in a circle around the centre of the box of written points, with a
                // radius of half its diagonal plus 2: x from 0 to 6 and z from 0 to 8 give centre
                // (3, 4) and radius 7.
                try { ClutterSystem.instance.ResetGrass(new Vector3((x0 + x1) * .5f, 0, (z0 + z1) * .5f), .5f * Mathf.Sqrt((x1 - x0) * (x1 - x0) + (z1 - z0) * (z1 - z0)) + 2f); }
                catch (Exception e) { Plugin.Quiet(e, "TerrainTools.cs:410"); } // das Gelände ist schon geschrieben
            }
            return n;
        }

        /// <summary>
        /// World XZ centre, inverse yaw, and half width and half depth in the plot's local frame.
        /// </summary>
        public struct Plot { public Vector3 C; public Quaternion Inv; public float HW, HD; }

        // Grundstücke ALLER Gebäude (ohne gespeichertes Grundstück: kleiner Fußabdruck) — ausgenommen: das angegebene Gebäude und seine Gruppe
        public static List<Plot> Plots() { return Plots(null); }
        public static List<Plot> Plots(AnnoBuilding except)
        {
            var plots = new List<Plot>();
            var skip = new HashSet<int>();
            // Mit Ausnahme-Gebäude auch die übrigen Bauwerke (Others) einbeziehen.
            foreach (var b in except != null ? AnnoBuilding.All.Concat(AnnoBuilding.Others) : AnnoBuilding.All)
            {
                if (b == null || !b.Valid) continue;
                if (except != null && (b == except || (except.Group != 0 && b.Group == except.Group))) continue;
                // Gruppenmitglieder teilen sich ein Grundstück — ein Mitglied je Gruppe reicht.
                if (b.Group != 0 && !skip.Add(b.Group)) continue;
                // When anno_cx is at its -999999 default there is no stored plot, so a footprint
                // with half extents of 3 around the building is used; stored plots default to half
                // extents of 4.
                var z = b.NV.GetZDO();
                float cx = z.GetFloat("anno_cx", -999999f);
                if (cx < -999998f)
                    plots.Add(new Plot { C = b.transform.position, Inv = Quaternion.identity, HW = 3f, HD = 3f });
                else
                    plots.Add(new Plot
                    {
                        C = new Vector3(cx, 0f, z.GetFloat("anno_cz", 0f)),
                        Inv = Quaternion.Inverse(Quaternion.Euler(0f, z.GetFloat("anno_cyaw", 0f), 0f)),
                        HW = z.GetFloat("anno_hw", 4f),
                        HD = z.GetFloat("anno_hd", 4f)
                    });
            }
            return plots;
        }

        public static bool InPlot(List<Plot> plots, float x, float z, float margin)
        {
            foreach (var p in plots)
            {
                // Rotating the offset into the plot's frame turns the test into an axis-aligned
                // box check; height is ignored, and margin widens both half extents.
                var l = p.Inv * new Vector3(x - p.C.x, 0, z - p.C.z);
                if (Mathf.Abs(l.x) <= p.HW + margin && Mathf.Abs(l.z) <= p.HD + margin) return true;
            }
            return false;
        }

        // Einmalige Planierung auf angegebene Höhe: das Grundstück komplett, um den Rand weich (Randband).
        public static int LevelRect(Vector3 center, Quaternion rot, float halfW, float halfD, float h, float band,
            List<Plot> protect = null, bool protectCore = false)
        {
            var inv = Quaternion.Inverse(rot);
            // Half diagonal plus band plus 1 covers any rotation: halfW 3, halfD 4 and band 2 give
            // a square scan reaching 8 each way.
            float reach = Mathf.Sqrt(halfW * halfW + halfD * halfD) + band + 1f;
            var pts = new List<Vector2Int>();
            for (int x = Mathf.FloorToInt(center.x - reach); x <= Mathf.CeilToInt(center.x + reach); x++)
                for (int z = Mathf.FloorToInt(center.z - reach); z <= Mathf.CeilToInt(center.z + reach); z++)
                {
                    var l = inv * new Vector3(x - center.x, 0, z - center.z);
                    float dx = Mathf.Max(Mathf.Abs(l.x) - halfW, 0), dz = Mathf.Max(Mathf.Abs(l.z) - halfD, 0);
                    // Distance is measured from the rectangle edge in the local frame. Points at
                    // band distance or beyond are not collected, and the core has distance 0. With
                    // a band of 0 only the core is collected.
                    if (dx * dx + dz * dz > 0f && dx * dx + dz * dz >= band * band) continue;
                    pts.Add(new Vector2Int(x, z));
                }
            return Write(pts, (x, z, cur) =>
            {
                var l = inv * new Vector3(x - center.x, 0, z - center.z);
                float dx = Mathf.Max(Mathf.Abs(l.x) - halfW, 0), dz = Mathf.Max(Mathf.Abs(l.z) - halfD, 0);
                float dist = Mathf.Sqrt(dx * dx + dz * dz);
                if (dist <= 0f)
                    return protectCore && protect != null && InPlot(protect, x, z, .3f) ? float.NaN : h; // Kern im Nachbargrundstück auslassen
                if (protect != null && InPlot(protect, x, z, .3f)) return float.NaN; // das Nachbargrundstück im Rand- und Eckbereich unverändert lassen
                // Smoothstep from h at the rectangle edge to the current height at band distance:
                // band 4 and distance 2 give t 0.5 and a height halfway between h and cur. The 0.5
                // floor keeps the divisor positive.
                float t = Mathf.Clamp01(dist / Mathf.Max(.5f, band));
                return Mathf.Lerp(h, cur, t * t * (3f - 2f * t));
            });
        }
    }
}
