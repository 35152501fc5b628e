using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    // The terrain style of a world: chosen by name or config, recorded per world in the config,
    // and shared with other players through a global key.
    public static class Flat
    {
        public static TerrainStyle Style = TerrainStyle.Valheim;
        public static string WorldName;
        static float f = 0.2f;                 // squash factor inside the range
        /// <summary>
        /// Heights above the water plus this range keep their original slope and only move down by
        /// the amount already squashed.
        /// </summary>
        static float range = 40f;              // metres above the water that get squashed; above that the slope stays

        const float Water = 30f;
        const float Coast = 6f;                // the first 6 m above the water are halved
        const float Lift  = 3f;

        /// <summary>Active on this world – false in vanilla Valheim.</summary>
        public static bool Active => Style != TerrainStyle.Valheim;

        public static void OnWorld(string name) => OnWorld(name, null);
        public static void OnWorld(string name, World w)
        {
            if (name != null && name != "menu") WorldName = name;
            Style = StyleOf(name);
            // Mine is true only when this player has recorded a style for the world; only then is
            // the style published as a key.
            Mine = name != null && name != "menu" && Recorded(name, out _);
            FromKey = false;
            f = FactorOf(Style == TerrainStyle.Gentle ? Plugin.GentleFactor.Value : Plugin.FlatFactor.Value);
            range = RangeOf(Plugin.FlatRange.Value);
            Migration.Load(w);
            Plugin.Log($"Welt '{name}': Gelaende {Style}{(Active ? " (Faktor " + f + ")" : "")}"
                       + (Migration.On ? $" | umgestellt auf {Migration.To} ausserhalb von {Migration.ZoneCount} erkundeten Zonen" : ""));
            Roads.LoadWorld(name);
            Roster.Reset();
            BossAltar.Reset();
        }

        /// <summary>Terrain style of the world: the recorded choice first, then the config and the world's name.</summary>
        public static TerrainStyle StyleOf(string name)
        {
            if (string.IsNullOrEmpty(name) || name == "menu") return TerrainStyle.Valheim;
            // A recorded choice comes before config and name, so renaming a world or changing
            // FlatAll does not change a world already recorded.
            if (Recorded(name, out var st)) return st;
            if (Plugin.FlatAll.Value) return TerrainStyle.Flat;
            var low = name.ToLowerInvariant();
            if (low.Contains("gentle") || low.Contains("sanft")) return TerrainStyle.Gentle;
            if (low.Contains("flat") || low.Contains("flach")) return TerrainStyle.Flat;
            return Plugin.FlatWorlds.Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0)
                .Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase))
                   ? TerrainStyle.Flat : TerrainStyle.Valheim;
        }

        // "snowy=Flat" – one pair per world, so two worlds side by side cannot disturb each other.
        static bool Recorded(string name, out TerrainStyle st)
        {
            st = TerrainStyle.Valheim;
            foreach (var part in (Plugin.WorldTerrain.Value ?? "").Split(','))
            {
                // The last '=' splits the pair, so a name with '=' in it still parses, although
                // Record replaces such characters.
                int eq = part.LastIndexOf('=');
                if (eq <= 0) continue;
                if (!string.Equals(part.Substring(0, eq).Trim(), name, StringComparison.OrdinalIgnoreCase)) continue;
                try { st = (TerrainStyle)Enum.Parse(typeof(TerrainStyle), part.Substring(eq + 1).Trim(), true); return true; }
                catch (Exception ex) { Plugin.Quiet(ex, "World.cs:53"); }
            }
            return false;
        }

        // Server global key: "annoterrain_flat_20_40" – shared by everyone on that world.
        public const string KeyPrefix = "annoterrain_";
        // Mine: the style was recorded locally for this world; FromKey: it came from the server's key.
        static bool Mine = false, FromKey = false;
        static float pubT;

        static string KeyOf(TerrainStyle st, float fac, float rng)
            => KeyPrefix + st.ToString().ToLowerInvariant() + "_" + Mathf.RoundToInt(fac * 100) + "_" + Mathf.RoundToInt(rng);
        /// <summary>
        /// The factor is limited to 0.01–1 and rounded to hundredths, so a key and the local value
        /// compare equal after a round trip.
        /// </summary>
        public static float FactorOf(float v) => Mathf.Round(Mathf.Clamp(v, 0.01f, 1f) * 100f) / 100f;
        public static float RangeOf(float v)  => Mathf.Max(5f, Mathf.Round(v));

        static bool ParseKey(string k, out TerrainStyle st, out float fac, out float rng)
        {
            st = TerrainStyle.Valheim; fac = 1f; rng = 40f;
            if (string.IsNullOrEmpty(k) || !k.StartsWith(KeyPrefix)) return false;
            var p = k.Substring(KeyPrefix.Length).Split('_');
            if (p.Length < 3) return false;
            try
            {
                st  = (TerrainStyle)Enum.Parse(typeof(TerrainStyle), p[0], true);
                fac = FactorOf(int.Parse(p[1]) / 100f);
                rng = RangeOf(int.Parse(p[2]));
                return true;
            } catch (Exception ex) { Plugin.Quiet(ex, "Flat.ParseKey"); return false; }
        }

        static string WorldKey()
        {
            var zs = ZoneSystem.instance;
            if (zs == null) return null;
            try { foreach (var k in zs.GetGlobalKeys()) if (k != null && k.StartsWith(KeyPrefix)) return k; }
            catch (Exception ex) { Plugin.Quiet(ex, "Flat.WorldKey"); }
            return null;
        }

        /// <summary>The server's key decides the style; without one, the player who recorded it publishes it.</summary>
        public static void CheckKey()
        {
            if (ZoneSystem.instance == null || string.IsNullOrEmpty(WorldName)) return;
            // What the server says always applies.
            var k = WorldKey();
            if (k != null && ParseKey(k, out var kStyle, out var kFac, out var kRange))
            {
                FromKey = true;
                // The factor and range only count when the style squashes; small differences from
                // rounding are ignored so the terrain is not regenerated over and over.
                if (kStyle != Style ||
                    (kStyle != TerrainStyle.Valheim && (Mathf.Abs(kFac - f) > 0.005f || Mathf.Abs(kRange - range) > 0.5f)))
                {
                    Plugin.Log($"Welt '{WorldName}': Gelaende vom Server {kStyle} (Faktor {kFac}, war {Style})");
                    Style = kStyle; f = kFac; range = kRange;
                    Features.Use("mp.terrain_sync");
                    // A player who recorded their own style keeps that record; everyone else
                    // records the server's style for this world.
                    if (!Mine) Record(WorldName, kStyle);
                    // Heightmaps already built keep the old heights until they are generated
                    // again; the grass is reset in a 100 km radius so it does not float or sink.
                    try { Heightmap.ForceGenerateAll(); } catch (Exception ex) { Plugin.Quiet(ex, "Flat.Regenerate"); }
                    try { if (ClutterSystem.instance != null) ClutterSystem.instance.ResetGrass(Vector3.zero, 100000f); } catch (Exception ex) { Plugin.Quiet(ex, "Flat.Grass"); }
                }
                return;
            }

            // Nobody has written a key yet: the world creator publishes theirs for everyone who joins later.
            if (!Mine || FromKey || Time.time < pubT) return;
            pubT = Time.time + 10f;
            try
            {
                ZoneSystem.instance.SetGlobalKey(KeyOf(Style, f, range));
                Plugin.Log($"Welt '{WorldName}': Gelaende-Stil {Style} fuer Mitspieler abgelegt");
            }
            catch (Exception ex) { Plugin.Quiet(ex, "Flat.Publish"); }
        }

        public static string Debug()
            => $"terrain style={Style} f={f} range={range} mine={Mine} fromKey={FromKey} key={WorldKey() ?? "-"} world={WorldName}";

        /// <summary>Records the world's style in the config, replacing an earlier entry.</summary>
        public static void Record(string name, TerrainStyle st)
        {
            // Commas and equals signs separate the entries, so they are removed from the name; an
            // empty name records nothing.
            name = (name ?? "").Replace(",", " ").Replace("=", " ").Trim();
            if (name.Length == 0) return;
            var parts = (Plugin.WorldTerrain.Value ?? "").Split(',')
                .Select(x => x.Trim())
                .Where(x => x.Length > 0 && !x.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
                .ToList();
            parts.Add(name + "=" + st);
            Plugin.WorldTerrain.Value = string.Join(",", parts.ToArray());
        }

        // Applies the style right now, without relogging –
        // compare two styles on the same world back to back.
        public static void TestForce(TerrainStyle st)
        {
            Style = st;
            FromKey = false;
            // TestForce changes only the style, not the factor or range, and records nothing, so
            // the next world load brings back the stored style.
            try { Heightmap.ForceGenerateAll(); } catch (Exception ex) { Plugin.Quiet(ex, "Flat.TestForce"); }
        }

        /// <summary>Squashes a height by the world's style.</summary>
        public static float Apply(float h)
        {
            if (!Active) return h;
            return Squash(h, f, range);
        }

        // Per zone while a migration is running, the global one otherwise.
        public static float Apply(float h, float x, float z)
            => Migration.On ? Migration.Height(h, x, z) : Apply(h);

        public static float Squash(float h, float factor, float rng)
        {
            // Water and lower heights stay as they are, and a factor of about 1 means no squash at
            // all.
            if (h <= Water || factor >= 0.999f) return h;
            float d = h - Water;

            // The first 6 m above the water rise at half speed, so the coast reaches 33 m: 30 plus
            // 6 × 0.5.
            if (d < Coast)      return Water + d * 0.5f;
            // With factor 0.2 and range 40 a height of 50 (d=20) gives 33 + 14 × 0.2 = 35.8.
            if (d < rng)        return Water + Lift + (d - Coast) * factor;
            // Above the range the slope is original again, shifted down: d=50 with factor 0.2
            // gives 33 + 6.8 + 10 = 49.8, so the curve has no step.
            return Water + Lift + (rng - Coast) * factor + (d - rng);
        }
    }
}
