using System;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>
    /// The city's explored land: one bit per 8 m cell over the whole world (21504 m square around
    /// the world centre), saved beside the world save as &lt;world&gt;.fog. Scouts, expeditions,
    /// research and sites reveal land with Reveal; Tick reveals around the player's Viking, the
    /// town's buildings and home. Version grows whenever a cell is newly revealed or a world is
    /// loaded, so painters (MapFog, FogLayer, WorldMap) know when to repaint.
    /// With the fog setting off (Plugin.FogOn) every place counts as explored for Explored and
    /// AreaExplored; reveals are still recorded, and Frontier still works on the recorded land so
    /// scouts keep a goal.
    /// </summary>
    public static class Fog
    {
        public const float Cell = 8f;
        /// <summary>Cells per side: 2688 * 8 m = 21504 m, the same extent as the world map.</summary>
        public const int Size = 2688;
        const float Half = Size * Cell / 2f;
        const int Magic = 0x31474F46;                    // "FOG1"

        static readonly ulong[] bits = new ulong[((long)Size * Size + 63) / 64];
        static string file;
        static bool dirty;
        static float tickT, townT;

        /// <summary>Grows by one whenever the explored land changes (or a world is loaded).</summary>
        public static int Version;

        /// <summary>The fog is shown and enforced; follows the setting, on when no setting is bound.</summary>
        public static bool On => Plugin.FogOn == null || Plugin.FogOn.Value;

        static bool Index(float x, float z, out int i)
        {
            int cx = Mathf.FloorToInt((x + Half) / Cell), cz = Mathf.FloorToInt((z + Half) / Cell);
            i = 0;
            if (cx < 0 || cz < 0 || cx >= Size || cz >= Size) return false;
            i = cz * Size + cx;
            return true;
        }

        /// <summary>The recorded state, whatever the setting says. Outside the world: unexplored.</summary>
        static bool Raw(float x, float z)
        {
            return Index(x, z, out int i) && (bits[i >> 6] & (1UL << (i & 63))) != 0;
        }

        public static bool Explored(float x, float z) => !On || Raw(x, z);
        public static bool Explored(Vector3 p) => Explored(p.x, p.z);

        /// <summary>
        /// True when the whole disc is explored: the centre, the four extremes and points on an
        /// 8 m grid inside the radius are all explored.
        /// </summary>
        public static bool AreaExplored(Vector3 c, float radius)
        {
            if (!On) return true;
            if (!Raw(c.x, c.z)) return false;
            float r = Mathf.Max(0f, radius);
            if (r <= 0f) return true;
            if (!Raw(c.x + r, c.z) || !Raw(c.x - r, c.z) || !Raw(c.x, c.z + r) || !Raw(c.x, c.z - r)) return false;
            float step = Mathf.Min(Cell, r);
            for (float dx = -r; dx <= r + 0.01f; dx += step)
                for (float dz = -r; dz <= r + 0.01f; dz += step)
                    if (dx * dx + dz * dz <= r * r && !Raw(c.x + dx, c.z + dz)) return false;
            return true;
        }

        /// <summary>
        /// Marks every cell whose centre lies within radius of pos (and the cell under pos) as
        /// explored. Version grows when at least one cell was new.
        /// </summary>
        public static void Reveal(Vector3 pos, float radius)
        {
            bool changed = false;
            if (Index(pos.x, pos.z, out int i0)) changed |= Set(i0);
            if (radius > 0f)
            {
                int x0 = Mathf.FloorToInt((pos.x - radius + Half) / Cell), x1 = Mathf.FloorToInt((pos.x + radius + Half) / Cell);
                int z0 = Mathf.FloorToInt((pos.z - radius + Half) / Cell), z1 = Mathf.FloorToInt((pos.z + radius + Half) / Cell);
                x0 = Mathf.Max(0, x0); z0 = Mathf.Max(0, z0); x1 = Mathf.Min(Size - 1, x1); z1 = Mathf.Min(Size - 1, z1);
                float r2 = radius * radius;
                for (int cz = z0; cz <= z1; cz++)
                {
                    float dz = (cz + 0.5f) * Cell - Half - pos.z;
                    for (int cx = x0; cx <= x1; cx++)
                    {
                        float dx = (cx + 0.5f) * Cell - Half - pos.x;
                        if (dx * dx + dz * dz <= r2) changed |= Set(cz * Size + cx);
                    }
                }
            }
            if (changed) { Version++; dirty = true; }
        }

        static bool Set(int i)
        {
            ulong m = 1UL << (i & 63);
            if ((bits[i >> 6] & m) != 0) return false;
            bits[i >> 6] |= m;
            return true;
        }

        /// <summary>
        /// A new goal for a scout: an unexplored land point (at least 0.5 m above the water), no
        /// further than max from home, that ok accepts. Rings around pos are searched outward in
        /// 40 m steps with 12 directions each (random start angle from rnd), so the nearest
        /// unexplored land - the edge of what is known - comes first. ok is asked at most 40
        /// times. False (goal = pos) when nothing fits.
        /// </summary>
        public static bool Frontier(Vector3 pos, Vector3 home, float max, System.Random rnd, out Vector3 goal, Func<Vector3, bool> ok)
        {
            goal = pos;
            if (max <= 0f) return false;
            float water = AnnoWorld.Water;
            int asked = 0;
            const int Dirs = 12;
            float reach = max + new Vector2(pos.x - home.x, pos.z - home.z).magnitude;
            for (float d = 40f; d <= reach; d += 40f)
            {
                float a0 = rnd != null ? (float)rnd.NextDouble() * Mathf.PI * 2f : 0f;
                for (int k = 0; k < Dirs; k++)
                {
                    float a = a0 + k * Mathf.PI * 2f / Dirs;
                    var c = new Vector3(pos.x + Mathf.Cos(a) * d, 0f, pos.z + Mathf.Sin(a) * d);
                    if (new Vector2(c.x - home.x, c.z - home.z).magnitude > max) continue;
                    if (!Index(c.x, c.z, out _) || Raw(c.x, c.z)) continue;
                    c.y = AnnoWorld.Height(c);
                    if (c.y < water + 0.5f) continue;
                    if (ok != null)
                    {
                        if (asked >= 40) return false;
                        asked++;
                        if (!ok(c)) continue;
                    }
                    goal = c;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Once a second the land around the player's Viking (40 m) is revealed; every 10 s the
        /// land around each own building (64 m) and around home (160 m).
        /// </summary>
        public static void Tick(float dt)
        {
            if (!AnnoWorld.Loaded) return;
            tickT -= dt;
            if (tickT > 0f) return;
            tickT = 1f;
            var p = Player.m_localPlayer;
            if (p != null) Reveal(p.transform.position, 40f);
            townT -= 1f;
            if (townT > 0f) return;
            townT = 10f;
            foreach (AnnoBuilding b in AnnoBuilding.All)
                if (b != null && b.Valid && !b.Foreign) Reveal(b.transform.position, 64f);
            Vector3 home = AnnoWorld.Home;
            if (AnnoWorld.Data.HomeSet) Reveal(home, 160f);
        }

        /// <summary>Forgets the land of the last world and reads the file of this one, if there is one.</summary>
        public static void Load(string path)
        {
            Array.Clear(bits, 0, bits.Length);
            file = path;
            dirty = false;
            tickT = 0f; townT = 0f;
            Version++;
            if (path == null || !File.Exists(path)) return;
            try
            {
                using (var fs = File.OpenRead(path))
                using (var gz = new GZipStream(fs, CompressionMode.Decompress))
                using (var r = new BinaryReader(gz))
                {
                    if (r.ReadInt32() != Magic || r.ReadInt32() != Size || r.ReadSingle() != Cell)
                    { Plugin.Warn("[Nebel] unbekanntes Format: " + path); return; }
                    for (int i = 0; i < bits.Length; i++) bits[i] = r.ReadUInt64();
                }
            }
            catch (Exception e) { Array.Clear(bits, 0, bits.Length); Plugin.Warn("[Nebel] laden: " + e.Message); }
        }

        /// <summary>Writes the file given to Load when something was revealed since (via .tmp).</summary>
        public static void Save()
        {
            if (file == null || !dirty) return;
            try
            {
                string tmp = file + ".tmp";
                using (var fs = File.Create(tmp))
                using (var gz = new GZipStream(fs, CompressionMode.Compress))
                using (var w = new BinaryWriter(gz))
                {
                    w.Write(Magic); w.Write(Size); w.Write(Cell);
                    foreach (ulong u in bits) w.Write(u);
                }
                if (File.Exists(file)) File.Delete(file);
                File.Move(tmp, file);
                dirty = false;
            }
            catch (Exception e) { Plugin.Warn("[Nebel] speichern: " + e.Message); }
        }
    }
}
