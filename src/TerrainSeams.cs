/*
 * Takes a snapshot of all full-detail heightmaps in a square around a point, keyed by zone,
 * holding each part's shown heights, its store's deltas and its TerrainPre capture. The private
 * fields are read through reflection that is set up once. Stale counts zones whose shown heights
 * differ from their store, and counts a store with changes but no capture as 99 m off. Check does
 * the same and also compares each zone with its east and north neighbours, both as shown and as
 * stored. It then returns one text line with counts, worst values and up to about 900 characters
 * of detail.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    // Reports how far the built land and the stored changes are apart: zones that do not show
    // their store, and edges between neighbouring zones where the shown or the stored heights
    // do not meet.
    public static class TerrainSeams
    {
        private static FieldInfo fHeights, fBuild, fBase, fLevel, fSmooth;
        private static bool init;

        private class Z
        {
            public Heightmap HM; public TerrainComp TC; public List<float> H; public List<float> B;
            public float[] L, S; public int X, Y; public TerrainPre.P P;
        }

        private static void Init()
        {
            if (init) return;
            init = true;
            Type t = typeof(Heightmap);
            fHeights = AccessTools.Field(t, "m_heights");
            fBuild = AccessTools.Field(t, "m_buildData");
            // Looks for a top-level type first, then for a type nested in HeightmapBuilder; fBase
            // stays null when neither is found.
            Type d = AccessTools.TypeByName("HMBuildData") ?? AccessTools.Inner(typeof(HeightmapBuilder), "HMBuildData");
            fBase = d != null ? AccessTools.Field(d, "m_baseHeights") : null;
            fLevel = AccessTools.Field(typeof(TerrainComp), "m_levelDelta");
            fSmooth = AccessTools.Field(typeof(TerrainComp), "m_smoothDelta");
        }

        /// <summary>
        /// Packs x into the high 32 bits and y into the low 32. The uint cast keeps a negative y
        /// from filling the high bits, so (0,-1) and (1,-1) stay distinct.
        /// </summary>
        private static long Key(int x, int y) { return ((long)x << 32) | (uint)y; }

        private static Dictionary<long, Z> Zones(Vector3 c, float radius)
        {
            Init();
            var d = new Dictionary<long, Z>();
            foreach (Heightmap hm in Heightmap.GetAllHeightmaps())
            {
                if (hm == null || hm.IsDistantLod) continue;
                Vector3 p = hm.transform.position;
                // The area is a square: both x and z must lie within radius of c.
                if (Mathf.Abs(p.x - c.x) > radius || Mathf.Abs(p.z - c.z) > radius) continue;
                Vector2s q = ZoneSystem.GetZone(p);
                var z = new Z();
                z.HM = hm; z.X = q.x; z.Y = q.y;
                z.H = fHeights.GetValue(hm) as List<float>;
                object bd = fBuild != null ? fBuild.GetValue(hm) : null;
                z.B = bd != null && fBase != null ? fBase.GetValue(bd) as List<float> : null;
                z.TC = TerrainComp.FindTerrainCompiler(p);
                if (z.TC != null) { z.L = fLevel.GetValue(z.TC) as float[]; z.S = fSmooth.GetValue(z.TC) as float[]; }
                z.P = TerrainPre.Get(hm);
                // Parts without shown heights are left out; a second part with the same zone key
                // replaces the first.
                if (z.H != null) d[Key(z.X, z.Y)] = z;
            }
            return d;
        }

        /// <summary>
        /// Without a capture or a store, the shown height itself is returned, so such points always
        /// match.
        /// </summary>
        private static float Stored(Z z, int i) { return z.P != null && z.TC != null ? TerrainPre.Stored(z.P, z.H, z.L, z.S, i) : z.H[i]; }

        private static bool Unapplied(Z z)
        {
            // A capture, or no store, means nothing is left unapplied.
            if (z.P != null || z.L == null || z.S == null) return false;
            // the store has changes but the ground below them was never captured
            for (int i = 0; i < z.L.Length; i++) if (z.L[i] != 0f || z.S[i] != 0f) return true;
            return false;
        }

        // the player's own land: how many zones do not show their store
        public static int Stale(Vector3 c, float radius, out float worst)
        {
            worst = 0f;
            int n = 0;
            foreach (Z z in Zones(c, radius).Values)
            {
                // Zones without a store are skipped.
                if (z.L == null) continue;
                // Such a zone counts as 99 m off and skips the point-by-point check.
                if (Unapplied(z)) { n++; worst = Mathf.Max(worst, 99f); continue; }
                float w = 0f;
                // Compares over the overlap of the shown heights and the level deltas; more than 2
                // cm at any point marks the zone.
                for (int i = Mathf.Min(z.H.Count, z.L.Length), k = 0; k < i; k++) w = Mathf.Max(w, Mathf.Abs(z.H[k] - Stored(z, k)));
                if (w > 0.02f) n++;
                if (w > worst) worst = w;
            }
            return n;
        }

        public static string Check(Vector3 c, float radius)
        {
            var zs = Zones(c, radius);
            int e = 0, bad = 0, stored = 0, missing = 0;
            float worstBuilt = 0f, worstStored = 0f, worstMissing = 0f;
            var sb = new StringBuilder();
            foreach (Z z in zs.Values)
            {
                int stride = z.HM.m_width + 1, w = z.HM.m_width;
                if (Unapplied(z))
                {
                    missing++; worstMissing = Mathf.Max(worstMissing, 99f);
                    // Details stop once the text passes 900 characters, but counting goes on.
                    if (sb.Length < 900) sb.Append(" [zone " + z.X + "," + z.Y + " has a store that was never applied]");
                }
                else if (z.L != null)
                {
                    float w0 = 0f;
                    for (int i = Mathf.Min(z.H.Count, z.L.Length), k = 0; k < i; k++) w0 = Mathf.Max(w0, Mathf.Abs(z.H[k] - Stored(z, k)));
                    if (w0 > 0.02f)
                    {
                        missing++;
                        if (sb.Length < 900) sb.Append(" [zone " + z.X + "," + z.Y + " shows " + w0.ToString("F2") + " m off its store]");
                    }
                    if (w0 > worstMissing) worstMissing = w0;
                }
                // dir 0 looks up the zone at X+1 and dir 1 the zone at Y+1, so each shared edge is
                // checked only once.
                for (int dir = 0; dir < 2; dir++)
                {
                    Z o;
                    if (!zs.TryGetValue(Key(z.X + (dir == 0 ? 1 : 0), z.Y + (dir != 0 ? 1 : 0)), out o)) continue;
                    e++;
                    float b = 0f, s = 0f;
                    int at = -1;
                    for (int i = 0; i <= w; i++)
                    {
                        // Uses the same edge indexing as TerrainWatch.BaseOff: the last column or
                        // row here against the first column or row of the neighbour, with stride
                        // width+1.
                        int a = dir == 0 ? i * stride + w : w * stride + i, j = dir == 0 ? i * stride : i;
                        // Points beyond either height list are skipped.
                        if (a >= z.H.Count || j >= o.H.Count) continue;
                        float h = Mathf.Abs(z.H[a] - o.H[j]);
                        if (h > b) b = h;
                        float k = Mathf.Abs(Stored(z, a) - Stored(o, j));
                        // b keeps the worst shown gap and s the worst stored gap, with at set to
                        // the point along the edge where s was found.
                        if (k > s) { s = k; at = i; }
                    }
                    if (b > 0.02f) bad++;
                    if (s > 0.02f)
                    {
                        stored++;
                        if (sb.Length < 900)
                            sb.Append(" [edge " + z.X + "," + z.Y + (dir == 0 ? " east" : " north") + ": stored "
                                + s.ToString("F2") + " m apart at " + at + ", shown " + b.ToString("F2")
                                + (z.TC == null ? ", west/south has no store" : "") + (o.TC == null ? ", other side has no store" : "") + "]");
                    }
                    if (b > worstBuilt) worstBuilt = b;
                    if (s > worstStored) worstStored = s;
                }
            }
            return "seams (" + TerrainWatch.Info() + "): zones " + zs.Count + " edges " + e
                + " | edges with a cut in the store " + stored + " (worst " + worstStored.ToString("F2") + " m)"
                + " | shown " + bad + " (worst " + worstBuilt.ToString("F2") + " m)"
                + " | zones not showing their store " + missing + " (worst " + worstMissing.ToString("F2") + " m)" + sb;
        }
    }
}
