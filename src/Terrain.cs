using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    public enum TerrainStyle { Valheim, Flat, Gentle }

    /// <summary>
    /// Switches an already played world to another terrain style: explored zones keep their old
    /// heights, the land around them fades over to the new style, and locations not yet placed
    /// get a gentle fade of their own. The plan is kept in one file per world.
    /// </summary>
    public static class Migration
    {
        public static bool On;
        public static TerrainStyle To;
        static float fromF, toF, rng;
        static HashSet<long> zones;     // explored zones, they keep their old heights
        static HashSet<long> near;      // zones within the fade band of an explored one
        const float Band = 160f;        // fade distance from explored ground, in metres
        /// <summary>
        /// Zone x covers x*64-32 to x*64+32, so zone 0 is centred on the origin.
        /// </summary>
        const float Half = 32f;         // half a zone in metres – zone edges are x*64 ± 32
        const float Size = 64f;

        // A location not yet placed: centre, radius and the fade band around it.
        struct Spot { public float X, Z, R, B; }
        const float SpotBand = 35f;   // cap for the fade band of very large locations
        public static int ZoneCount => zones == null ? 0 : zones.Count;
        // Fade band per location size, between 12 and 35 m.
        static float BandOf(float r) => Mathf.Clamp(r * 1.5f, 12f, SpotBand);
        /// <summary>
        /// X goes in the high 32 bits and z as an unsigned value in the low 32 bits, so a negative
        /// z does not spill into x's half.
        /// </summary>
        static long K(int x, int z) => ((long)x << 32) ^ (uint)z;
        // Locations by the zones they can reach, so a location is looked up only where it matters.
        static Dictionary<long, List<Spot>> spots;
        static string @file;

        /// <summary>
        /// The +Half shift maps x=-32 to zone 0 and x=32 to zone 1, matching the zone edges.
        /// </summary>
        static int Zx(float x) => Mathf.FloorToInt((x + Half) / Size);

        public static void Load(World w)
        {
            // Everything is cleared first, so a world without a plan file, or whose plan fails to
            // load, runs without migration.
            On = false; zones = null; near = null; @file = null;
            if (w == null || w.m_name == "menu") return;
            try
            {
                // One file per world.
                var safe = w.m_name;
                // The world name goes into a file name, so characters a path cannot hold become
                // underscores; the uid keeps two worlds of the same name apart.
                foreach (var c in System.IO.Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
                @file = System.IO.Path.Combine(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, Plugin.DataFolder, "world"),
                                               safe + "_" + w.m_uid + ".terrain");
                if (!System.IO.File.Exists(@file)) return;
                var set = new HashSet<long>();
                var locs = new List<Spot>();
                foreach (var raw in System.IO.File.ReadAllLines(@file))
                {
                    // Only the first '=' splits, so a value may itself hold '='; lines without one
                    // are skipped.
                    var kv = raw.Split(new[] { '=' }, 2);
                    if (kv.Length != 2) continue;
                    var v = kv[1].Trim();
                    var ic = System.Globalization.CultureInfo.InvariantCulture;
                    switch (kv[0].Trim())
                    {
                        // A bad value here throws and cancels the whole plan through the catch
                        // below, not only this line.
                        case "to":         To = (TerrainStyle)Enum.Parse(typeof(TerrainStyle), v, true); break;
                        case "fromFactor": fromF = float.Parse(v, ic); break;
                        case "toFactor":   toF = float.Parse(v, ic); break;
                        case "range":      rng = float.Parse(v, ic); break;
                        case "zones":
                            foreach (var s in v.Split(';'))
                            {
                                var p = s.Split(',');
                                if (p.Length == 2) set.Add(K(int.Parse(p[0]), int.Parse(p[1])));
                            }
                            break;
                        case "locs":       // x,z,radius per location
                            foreach (var s in v.Split(';'))
                            {
                                var p = s.Split(',');
                                // Entries that do not have exactly three parts are skipped
                                // quietly.
                                if (p.Length == 3) locs.Add(new Spot { X = float.Parse(p[0], ic), Z = float.Parse(p[1], ic),
                                                                       R = float.Parse(p[2], ic), B = BandOf(float.Parse(p[2], ic)) });
                            }
                            break;
                    }
                }
                Build(set, locs);
            }
            catch (Exception ex) { Plugin.Warn($"Gelaende-Umstellung laden: {ex.Message}"); On = false; }
        }

        // Locations sorted once into the zones they reach, and the zones near explored ones marked,
        // so Height needs no scan over all of them.
        static void Build(HashSet<long> set, List<Spot> locs)
        {
            spots = new Dictionary<long, List<Spot>>();
            foreach (var s in locs)
            {
                // A spot is filed in every zone its radius plus band touches, so Height only needs
                // to check the zone the point is in.
                float m = s.R + s.B;                 // only zones whose band the spot can reach
                for (int ix = Zx(s.X - m); ix <= Zx(s.X + m); ix++)
                    for (int iz = Zx(s.Z - m); iz <= Zx(s.Z + m); iz++)
                    {
                        if (!spots.TryGetValue(K(ix, iz), out var l)) { l = new List<Spot>(); spots[K(ix, iz)] = l; }
                        l.Add(s);
                    }
            }
            zones = set;
            near = new HashSet<long>();
            // For a band of 160 m this gives 4 zones, one more than Height scans, so that near
            // also covers points whose distance reaches past the zone grid.
            int rad = Mathf.CeilToInt(Band / Size) + 1;
            foreach (var k in set)
            {
                // The cast back to int restores a negative z from the unsigned low bits.
                int ix = (int)(k >> 32), iz = (int)(k & 0xFFFFFFFFL);
                for (int dx = -rad; dx <= rad; dx++)
                    for (int dz = -rad; dz <= rad; dz++)
                        near.Add(K(ix + dx, iz + dz));
            }
            // An empty zone list leaves migration off even if a file exists.
            On = set.Count > 0;
        }

        public static bool CanMigrate =>
            !On && Flat.Style != TerrainStyle.Valheim && ZoneSystem.instance != null && @file != null;

        /// <summary>Writes the plan for switching this world to another style; returns an error text, or null on success.</summary>
        public static string Migrate(TerrainStyle to)
        {
            if (!CanMigrate) return "This world can't be changed";
            // Only a hillier target makes sense: the current style and Flat are both rejected.
            if (to == Flat.Style || to == TerrainStyle.Flat) return "Pick a hillier style";
            var generated = AccessTools.Field(typeof(ZoneSystem), "m_generatedZones").GetValue(ZoneSystem.instance) as System.Collections.IEnumerable;
            if (generated == null) return "No zone list";

            var zoneText = new System.Text.StringBuilder();
            var set = new HashSet<long>();
            System.Reflection.FieldInfo fx = null, fy = null;
            foreach (var zone in generated)
            {
                if (zone == null) continue;
                // The zone's field names are looked up once on the first entry; if they are
                // missing no zone counts and the call fails with "nothing explored".
                if (fx == null) { fx = zone.GetType().GetField("x"); fy = zone.GetType().GetField("y"); }
                if (fx == null || fy == null) continue;
                int x = Convert.ToInt32(fx.GetValue(zone)), y = Convert.ToInt32(fy.GetValue(zone));
                set.Add(K(x, y));
                if (zoneText.Length > 0) zoneText.Append(';');
                zoneText.Append(x).Append(',').Append(y);
            }
            if (set.Count == 0) return "Nothing explored yet – just create the world new";

            // Locations outside the explored zones that are not placed yet get a gentle fade.
            var ic = System.Globalization.CultureInfo.InvariantCulture;
            var locText = new System.Text.StringBuilder();
            int locCount = 0;
            try
            {
                foreach (var li in ZoneSystem.instance.m_locationInstances.Values)
                {
                    // Already placed locations have their terrain baked in, and locations inside
                    // explored zones keep their old heights anyway.
                    if (li.m_placed || li.m_location == null) continue;
                    var p = li.m_position;
                    if (set.Contains(K(Zx(p.x), Zx(p.z)))) continue;
                    // The radius is clamped to 4–40 m, so a huge location cannot fade a wide area
                    // and a tiny one still gets a visible flat spot.
                    float r = Mathf.Clamp(Mathf.Max(li.m_location.m_exteriorRadius, li.m_location.m_interiorRadius), 4f, 40f);
                    if (locText.Length > 0) locText.Append(';');
                    locText.Append(p.x.ToString("F1", ic)).Append(',').Append(p.z.ToString("F1", ic)).Append(',').Append(r.ToString("F1", ic));
                    locCount++;
                }
            }
            catch (Exception ex) { Plugin.Warn($"Orte fuer die Umstellung: {ex.Message}"); }

            float from = Flat.FactorOf(Flat.Style == TerrainStyle.Gentle ? Plugin.GentleFactor.Value : Plugin.FlatFactor.Value);
            // Migrating to Flat is refused above, so any target that is not Gentle gets factor 1,
            // which Squash leaves unchanged.
            float toFac = to == TerrainStyle.Gentle ? Flat.FactorOf(Plugin.GentleFactor.Value) : 1f;
            string text = "from=" + Flat.Style + "\nto=" + to
                        + "\nfromFactor=" + from.ToString(ic) + "\ntoFactor=" + toFac.ToString(ic)
                        + "\nrange=" + Flat.RangeOf(Plugin.FlatRange.Value).ToString(ic)
                        + "\nzones=" + zoneText + "\nlocs=" + locText;
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(@file));
            // The plan only takes effect once Load reads it on the next world load; On stays false
            // until then.
            System.IO.File.WriteAllText(@file, text);
            Plugin.Log($"[Gelaende] Welt umgestellt auf {to}, {set.Count} erkundete Zonen und {locCount} Orte bleiben wie sie sind");
            return null;
        }

        /// <summary>Height while a migration runs: explored zones keep the old style, the rest fades to the new one.</summary>
        public static float Height(float h, float x, float z)
        {
            float old = Flat.Squash(h, fromF, rng);
            int zx = Zx(x), zz = Zx(z);
            // Inside an explored zone the height is always the old style, so nothing already
            // generated changes.
            if (zones.Contains(K(zx, zz))) return old;
            float neu = Flat.Squash(h, toF, rng);

            float loc = 1f;   // 0 at an unplaced location, 1 beyond its band
            if (spots != null && spots.TryGetValue(K(zx, zz), out var list))
                foreach (var s in list)
                {
                    // d is the distance from the location's edge, negative inside it; t clamps to
                    // 0 there, so the whole location keeps the old style.
                    float d = Mathf.Sqrt((x - s.X) * (x - s.X) + (z - s.Z) * (z - s.Z)) - s.R;
                    if (d >= s.B) continue;
                    float t = Mathf.Clamp01(d / s.B);
                    // Smoothstep: t=0.5 gives 0.5, t=0.25 gives about 0.16, so the fade starts and
                    // ends without a kink.
                    loc = Mathf.Min(loc, t * t * (3f - 2f * t));
                }
            // Away from explored land only location fades apply, which skips the costlier edge
            // scan below.
            if (!near.Contains(K(zx, zz))) return Mathf.Lerp(old, neu, loc);

            // Distance to the nearest explored zone edge.
            float best = Band;
            int rad = Mathf.CeilToInt(Band / Size);
            for (int dx = -rad; dx <= rad; dx++)
                for (int dz = -rad; dz <= rad; dz++)
                {
                    if (!zones.Contains(K(zx + dx, zz + dz))) continue;
                    float cx = (zx + dx) * Size, cz = (zz + dz) * Size;
                    // Distance to the zone's square, not its centre: a point inside the square
                    // gives 0 in that axis.
                    float ex = Mathf.Max(Mathf.Abs(x - cx) - Half, 0f);
                    float ez = Mathf.Max(Mathf.Abs(z - cz) - Half, 0f);
                    float dist = Mathf.Sqrt(ex * ex + ez * ez);
                    if (dist < best) best = dist;
                }
            float k = Mathf.Clamp01(best / Band);
            k = k * k * (3f - 2f * k);
            // The lower of the two weights wins, so a point close to either explored ground or a
            // location stays nearer the old style.
            return Mathf.Lerp(old, neu, Mathf.Min(k, loc));
        }
    }
}
