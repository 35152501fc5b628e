/*
 * Replaces the biome that world generation reports in painted 64 m grid cells, where each paint is
 * a rectangle of cells stored as a prefixed global key on the zone system. Tick and SetKeys read
 * the keys through All, and Rebuild turns them, in Seq order, into a fresh cell map that replaces
 * the old one in one assignment. Harmony postfixes on the generator's biome and sector queries
 * read that map, while a per-thread depth counter makes height queries and Original see the
 * unpainted world. Changed cells then trigger Regenerate on the terrain pieces that touch them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    public static partial class BiomePaint
    {
        public const string Prefix = "cbbio_";
        public const float Cell = 64f;

        /// <summary>
        /// Until this unscaled time, All merges the locally pending key additions and removals over
        /// the server's key list.
        /// </summary>
        static float pendUntil;
        /// <summary>
        /// Highest paint sequence number seen by any Rebuild so far.
        /// </summary>
        public static int Seq;

        // ---------------------------------------------------------- Karte
        public struct Paint { public int Seq; public Heightmap.Biome B; public int X0, Z0, X1, Z1; public string Key; }

        // readonly zur Laufzeit, Werte lokal aufgebaut
        static volatile Dictionary<long, Heightmap.Biome> map = new Dictionary<long, Heightmap.Biome>();
        /// <summary>
        /// Sector to return for each painted biome, or null when none was found; guarded by locking
        /// the dictionary itself and tied to the generator in sectorsOf.
        /// </summary>
        static readonly Dictionary<Heightmap.Biome, BiomeSector> sectors = new Dictionary<Heightmap.Biome, BiomeSector>();
        public static int Cells { get { return map.Count; } }

        /// <summary>
        /// Packs the X cell into the high 32 bits and the Z cell into the low 32. The uint cast
        /// stops a negative Z from sign-extending over X: cx=1, cz=-1 gives 0x1_FFFFFFFF.
        /// </summary>
        public static long Key(int cx, int cz) { return ((long)cx << 32) ^ (uint)cz; }
        /// <summary>
        /// Floors rather than truncating, so -1 m falls in cell -1 and 63.9 m in cell 0.
        /// </summary>
        public static int CellOf(float v) { return Mathf.FloorToInt(v / Cell); }

        /// <summary>
        /// Takes one snapshot of the volatile map so a concurrent Rebuild swap cannot change it
        /// midway. It reports no paint while this thread is inside a height query or Original.
        /// </summary>
        static bool Lookup(float x, float z, out Heightmap.Biome b)
        {
            b = 0;
            var m = map;
            if (m.Count == 0 || heightDepth > 0) return false;
            return m.TryGetValue(Key(CellOf(x), CellOf(z)), out b);
        }

        /// <summary>
        /// ThreadStatic, so each thread nests its own height calls and the short-circuit never
        /// leaks to other threads.
        /// </summary>
        [ThreadStatic] static int heightDepth;

        // Vanillas Wert an diesem Punkt. Ruft intern wieder unseren Patch und wird deshalb
        // kurzgeschlossen.
        public static Heightmap.Biome Original(Vector3 p)
        {
            // The finally restores the counter even if the generator throws. Without a generator
            // the answer is Meadows.
            heightDepth++;
            try { return WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(p.x, p.z, 0.02f, false) : Heightmap.Biome.Meadows; }
            finally { heightDepth--; }
        }

        // ------------------------------------------------------------ Patches
        static MethodInfo mRegen;
        static FieldInfo fBuild, fCornerList, fReady, fLock;

        /// <summary>
        /// Patches are chosen by method name, return type and first parameter, so every matching
        /// overload is patched. A failure is only logged, and patches already applied stay in
        /// place.
        /// </summary>
        public static void Patch(Harmony h)
        {
            try
            {
                foreach (var m in AccessTools.GetDeclaredMethods(typeof(WorldGenerator)))
                {
                    var p = m.GetParameters();
                    if (p.Length == 0) continue;
                    // Overloads whose first argument is not a position are left alone, because Pos
                    // could not read a point from them.
                    bool hasPos = p[0].ParameterType == typeof(float) || p[0].ParameterType == typeof(Vector3)
                               || p[0].ParameterType == typeof(Vector2);

                    if (m.Name == "GetBiome" && m.ReturnType == typeof(Heightmap.Biome) && hasPos)
                        h.Patch(m, postfix: new HarmonyMethod(typeof(BiomePaint), nameof(BiomePost)));
                    else if (m.Name == "GetBiomeSector" && hasPos && m.ReturnType != typeof(void))
                        h.Patch(m, postfix: new HarmonyMethod(typeof(BiomePaint), nameof(SectorPost)));
                    else if ((m.Name == "GetHeight" || m.Name == "GetPregenerationHeight" || m.Name == "GetBaseHeight")
                              && !m.IsStatic)
                        h.Patch(m, prefix: new HarmonyMethod(typeof(BiomePaint), nameof(HeightPre)),
                                  finalizer: new HarmonyMethod(typeof(BiomePaint), nameof(HeightFin)));
                }
            }
            catch (Exception e) { Plugin.Warn("Biome brush patch: " + e.Message); }
        }

        /// <summary>
        /// A Vector2 supplies its y as the world Z. Loose coordinates count only when the first two
        /// arguments are both floats.
        /// </summary>
        static bool Pos(object[] a, out float x, out float z)
        {
            x = z = 0;
            if (a == null || a.Length == 0) return false;
            if (a[0] is Vector3 v) { x = v.x; z = v.z; return true; }
            if (a[0] is Vector2 v2) { x = v2.x; z = v2.y; return true; }
            if (a.Length >= 2 && a[0] is float && a[1] is float) { x = (float)a[0]; z = (float)a[1]; return true; }
            return false;
        }

        /// <summary>
        /// Ocean results are kept, so a paint never overrides sea.
        /// </summary>
        static void BiomePost(object[] __args, ref Heightmap.Biome __result)
        {
            if (__result == Heightmap.Biome.Ocean) return;
            if (!Pos(__args, out float x, out float z)) return;
            if (Lookup(x, z, out var b)) __result = b;
        }
        static void SectorPost(object[] __args, ref BiomeSector __result)
        {
            if (!Pos(__args, out float x, out float z)) return;
            if (!Lookup(x, z, out var b)) return;
            BiomeSector s;
            // The entry is read under the lock. A biome whose sector search found nothing leaves
            // the generator's own sector in place.
            lock (sectors) if (!sectors.TryGetValue(b, out s) || s == null) return;
            if (__result != null && __result.Biome == Heightmap.Biome.Ocean) return; // Meer bleibt Meer (Strandlinie)
            __result = s;
        }
        /// <summary>
        /// Prefix and finalizer raise and lower the depth around height calculations, so biome
        /// lookups made during them see the unpainted world.
        /// </summary>
        static void HeightPre() { heightDepth++; }
        /// <summary>
        /// The finalizer runs even when the height method throws, which keeps the counter balanced.
        /// Returning the exception rethrows it unchanged.
        /// </summary>
        static Exception HeightFin(Exception __exception) { heightDepth--; return __exception; }

        // ----------------------------------------------------------- Schluessel
        // cbbio_<seq>_<biom>_<x0>_<z0>_<x1>_<z1>
        public static bool Parse(string k, out Paint p)
        {
            // Fields after the sixth are ignored. "cbbio_3_8_5_-2_1_4" parses to Seq 3, X 1..5, Z
            // -2..4, because the corners are ordered here.
            p = new Paint { Key = k };
            if (k == null || !k.StartsWith(Prefix)) return false;
            var s = k.Substring(Prefix.Length).Split('_');
            if (s.Length < 6) return false;
            if (!int.TryParse(s[0], out int seq) || !int.TryParse(s[1], out int b) ||
                !int.TryParse(s[2], out int x0) || !int.TryParse(s[3], out int z0) ||
                !int.TryParse(s[4], out int x1) || !int.TryParse(s[5], out int z1)) return false;
            p.Seq = seq; p.B = (Heightmap.Biome)b;
            p.X0 = Mathf.Min(x0, x1); p.X1 = Mathf.Max(x0, x1); p.Z0 = Mathf.Min(z0, z1); p.Z1 = Mathf.Max(z0, z1);
            return true;
        }

        /// <summary>
        /// Corners are written as given; Parse orders them when the key is read back.
        /// </summary>
        public static string MakeKey(int seq, Heightmap.Biome b, int x0, int z0, int x1, int z1)
        { return Prefix + seq + "_" + (int)b + "_" + x0 + "_" + z0 + "_" + x1 + "_" + z1; }

        /// <summary>
        /// Returns an empty list when there is no zone system. Read errors only shorten the key
        /// set.
        /// </summary>
        public static List<Paint> All()
        {
            var list = new List<Paint>();
            var z = ZoneSystem.instance;
            if (z == null) return list;
            var seen = new HashSet<string>();
            try
            {
                foreach (var k in z.GetGlobalKeys())
                    if (k != null && k.StartsWith(Prefix)) seen.Add(k);
            }
            catch (Exception e) { Plugin.Quiet(e, "Biome.Keys"); }

            // Inside the pending window, local edits override the server list, so a paint appears
            // at once and a removed one vanishes before the server echoes the change.
            if (Time.unscaledTime < pendUntil)
            {
                foreach (var k in pendAdd) seen.Add(k);
                foreach (var k in pendDel) seen.Remove(k);
            }

            foreach (var k in seen)
            {
                Paint p;
                if (Parse(k, out p)) list.Add(p);
            }
            // List.Sort is not stable, so paints with equal Seq have no fixed order between them.
            list.Sort((a, b) => a.Seq.CompareTo(b.Seq));
            return list;
        }

        static readonly HashSet<string> pendAdd = new HashSet<string>();
        static readonly HashSet<string> pendDel = new HashSet<string>();
        static string sig = "";
        static float next;

        /// <summary>
        /// Removals are handled first, so a key in both sets ends up present. Each key is moved
        /// between the pending sets so only its latest state applies.
        /// </summary>
        public static void SetKeys(IEnumerable<string> add, IEnumerable<string> del)
        {
            var z = ZoneSystem.instance;
            if (z == null) return;
            foreach (var k in del)
            {
                try { z.RemoveGlobalKey(k); } catch (Exception e) { Plugin.Quiet(e, "Biome.Del"); }
                pendDel.Add(k); pendAdd.Remove(k);
            }
            foreach (var k in add)
            {
                try { z.SetGlobalKey(k); } catch (Exception e) { Plugin.Quiet(e, "Biome.Add"); }
                pendAdd.Add(k); pendDel.Remove(k);
            }
            pendUntil = Time.unscaledTime + 15f;   // bis der Server zustimmt, Reste auf dem Bild lassen
            Rebuild(true);
        }

        /// <summary>
        /// Throttles rebuilds to one per second of unscaled time.
        /// </summary>
        public static void Tick()
        {
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 1f;
            Rebuild(false);
        }

        static void Rebuild(bool force)
        {
            var list = All();
            // The signature is the sorted key list, so an unchanged key set skips the rebuild
            // unless forced.
            string sg = string.Join("|", list.Select(p => p.Key).ToArray());
            if (!force && sg == sig) return;
            sig = sg;

            // The old map is kept only to compare against, so only cells that really changed are
            // regenerated.
            var old = map;
            var fresh = new Dictionary<long, Heightmap.Biome>();
            // The cap is checked for every cell, so iteration stops once the count reaches 400000.
            int cap = 400000;                     // Endlos-Iteration bei kaputtem Rechteck
            foreach (var p in list)
            {
                // Keeps Seq at or above every existing paint's number.
                Seq = Mathf.Max(Seq, p.Seq);
                // Long counters cannot overflow when a bound is int.MaxValue.
                for (long x = p.X0; x <= p.X1 && fresh.Count < cap; x++)
                for (long z = p.Z0; z <= p.Z1 && fresh.Count < cap; z++)
                {
                    long k = Key((int)x, (int)z);
                    // Later paints overwrite earlier ones, and a None paint erases cells. For
                    // example, A on cells (0,0)-(1,0) followed by None on (1,0) leaves only (0,0)
                    // painted.
                    if (p.B == Heightmap.Biome.None) fresh.Remove(k);
                    else fresh[k] = p.B;
                }
            }

            // Collects cells that were added, given another biome, or dropped.
            var changed = new HashSet<long>();
            foreach (var kv in fresh)
            {
                Heightmap.Biome o;
                if (!old.TryGetValue(kv.Key, out o) || o != kv.Value) changed.Add(kv.Key);
            }
            foreach (var kv in old) if (!fresh.ContainsKey(kv.Key)) changed.Add(kv.Key);

            // Readers see either the whole old map or the whole new one, never a half-filled
            // dictionary.
            map = fresh;
            // Weltwerte erst setzen, danach das Gelaende neu aufbauen
            EnsureSectors();
            if (changed.Count > 0) Regenerate(changed);
        }

        // Fuer jeden gemalten Biome den Sektor einer echten Stelle dieses Biomes, damit SectorPost
        // ihn liefern kann. Gesucht wird einmal je Biome und Welt auf einem groben Raster; null
        // heisst: keine Stelle gefunden, der Sektor bleibt dann der vanilla.
        static WorldGenerator sectorsOf;
        /// <summary>
        /// Biomes found earlier, including those stored as null, are not searched again until the
        /// generator changes.
        /// </summary>
        static void EnsureSectors()
        {
            var wg = WorldGenerator.instance;
            if (wg == null) return;
            var want = new HashSet<Heightmap.Biome>(map.Values);
            want.Remove(Heightmap.Biome.None);
            lock (sectors)
            {
                // A new world brings a new generator, whose sectors start fresh.
                if (sectorsOf != wg) { sectors.Clear(); sectorsOf = wg; }
                want.RemoveWhere(b => sectors.ContainsKey(b));
            }
            if (want.Count == 0) return;
            var found = new Dictionary<Heightmap.Biome, BiomeSector>();
            // While heightDepth is up our own patches answer unpainted, so the generator's own
            // sector comes back.
            heightDepth++;
            try
            {
                // Every 320 m over the world's 10 km radius, about 3900 probes, stopping early once
                // every wanted biome is found.
                for (float x = -10000f; x <= 10000f && found.Count < want.Count; x += 320f)
                    for (float z = -10000f; z <= 10000f && found.Count < want.Count; z += 320f)
                    {
                        // Skips grid points outside the 10000 m radius, since 1e8 is 10000
                        // squared.
                        if (x * x + z * z > 1e8f) continue;
                        var s = wg.GetBiomeSector(new Vector3(x, 0f, z));
                        if (s != null && want.Contains(s.Biome) && !found.ContainsKey(s.Biome)) found[s.Biome] = s;
                    }
            }
            catch (Exception e) { Plugin.Quiet(e, "Biome.Sectors"); }
            finally { heightDepth--; }
            // Missing biomes are stored as null, so a failed search is not repeated.
            lock (sectors) foreach (var b in want) sectors[b] = found.TryGetValue(b, out var s) ? s : null;
        }

        /// <summary>
        /// The reflection handles are looked up on the first call only. A handle that cannot be
        /// found stays null, and the step that needs it is skipped.
        /// </summary>
        static void Regenerate(HashSet<long> cells)
        {
            if (mRegen == null)
            {
                mRegen = AccessTools.Method(typeof(Heightmap), "Regenerate");
                fBuild = AccessTools.Field(typeof(Heightmap), "m_buildData");
                fCornerList = AccessTools.Field(typeof(Heightmap), "m_cornerBiomeList");
                fReady = AccessTools.Field(typeof(HeightmapBuilder), "m_ready");
                fLock = AccessTools.Field(typeof(HeightmapBuilder), "m_lock");
            }

            int n = 0;
            try
            {
                var hb = HeightmapBuilder.instance;
                var lk = hb != null && fLock != null ? fLock.GetValue(hb) : null;
                var rb = hb != null && fReady != null ? fReady.GetValue(hb) as System.Collections.IList : null;
                // Empties the builder's ready list, holding the builder's own lock when it can be
                // read.
                if (rb != null) { if (lk != null) lock (lk) rb.Clear(); else rb.Clear(); }
            }
            catch (Exception e) { Plugin.Quiet(e, "Biome.Ready"); }
            foreach (var hm in UnityEngine.Object.FindObjectsOfType<Heightmap>())
            {
                var pos = hm.transform.position;
                bool near = false;
                // Tests the four diagonal directions just inside and just outside 32 m from the
                // piece's centre. At x=32, +31.9 lands in cell 0 and +32.1 in cell 1, so a
                // boundary on either side is caught.
                for (int a = -1; a <= 1 && !near; a += 2)
                for (int b = -1; b <= 1 && !near; b += 2)
                if (cells.Contains(Key(CellOf(pos.x + a * 31.9f), CellOf(pos.z + b * 31.9f))) ||
                    cells.Contains(Key(CellOf(pos.x + a * 32.1f), CellOf(pos.z + b * 32.1f)))) near = true;
                if (!near && !cells.Contains(Key(CellOf(pos.x), CellOf(pos.z)))) continue;

                try
                {
                    // Clearing the build data and the corner biome list before Regenerate makes
                    // the piece read biomes again instead of reusing cached ones. n counts only
                    // pieces where Regenerate was actually invoked.
                    if (fBuild != null) fBuild.SetValue(hm, null);
                    var cl = fCornerList != null ? fCornerList.GetValue(hm) as System.Collections.IList : null;
                    if (cl != null) cl.Clear();
                    if (mRegen != null) { mRegen.Invoke(hm, null); n++; }
                }
                catch (Exception e) { Plugin.Quiet(e, "Biome.Regen"); }
            }

            try
            {
                // Grass is reset over a radius large enough to cover the whole world, and only
                // when some terrain was rebuilt.
                if (ClutterSystem.instance != null && n > 0)
                    ClutterSystem.instance.ResetGrass(Vector3.zero, 100000f);
            }
            catch (Exception e) { Plugin.Quiet(e, "Biome.Grass"); }
            { if (n > 0) Plugin.Log("[Biome] " + cells.Count + " Zellen geaendert, " + n + " Gelaende neu"); }
        }

        // ------------------------------------------------------------- Pruefen
        public static string Info(Vector3 p)
        {
            // Builds a diagnostic line that sets the painted cell beside the patched generator
            // result, Heightmap.FindBiome, and the unpainted Original. The paint count goes
            // through All, so pending keys are included.
            Heightmap.Biome b;
            bool paint = map.TryGetValue(Key(CellOf(p.x), CellOf(p.z)), out b);
            Heightmap.Biome vb = WorldGenerator.instance != null ? Heightmap.FindBiome(p) : Heightmap.Biome.None;
            return "veg=" + string.Join(",", AnnoMode.BiomeVeg(vb, false).Take(6).ToArray())
                 + " rocks=" + string.Join(",", AnnoMode.BiomeVeg(vb, true).Take(6).ToArray())
                 + " biome cells=" + map.Count + " sectors=" + sectors.Count
                 + " here=" + (paint ? b.ToString() : "-")
                 + " wg=" + (WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(p).ToString() : "?")
                 + " hm=" + Heightmap.FindBiome(p).ToString()
                 + " orig=" + Original(p).ToString()
                 + " paints=" + All().Count;
        }
    }
}
