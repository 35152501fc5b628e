// Stand-in for the game (not the game): World, WorldGenerator, BiomeSector. The terrain is a
// deterministic function of (x, z) and the world seed: an island continent with sea around it,
// meadows around the centre, forests, swamps, plains and mountains further out. Sea level is 30.
using System;
using UnityEngine;

public class World
{
    public string m_name = "";
    public string m_seedName = "";
    public int m_seed;
    public long m_uid;

    public World() { }
    public World(string name, string seedName)
    {
        m_name = name;
        m_seedName = seedName ?? "";
        m_seed = m_seedName.GetStableHashCode();
        m_uid = ((long)name.GetStableHashCode() << 20) ^ (uint)m_seed;
    }
}

public class BiomeSector
{
    public Heightmap.Biome Biome;
    public Vector2s Sector;
    public BiomeSector(Heightmap.Biome biome, Vector2s sector) { Biome = biome; Sector = sector; }
}

public class WorldGenerator
{
    public const float waterLevel = 30f;
    public const float worldSize = 10000f;
    public const float waterEdge = 10500f;
    const float ZoneSize = 64f;
    /// <summary>The continent value of the shore line: below it is the Ocean biome.</summary>
    const float OceanLevel = 0.02f;

    static WorldGenerator m_instance;
    public static WorldGenerator instance => m_instance;

    readonly World m_world;
    readonly int m_seed;
    readonly float m_offset0, m_offset1, m_offset2, m_offset3, m_offset4;

    public WorldGenerator(World world)
    {
        m_world = world;
        m_seed = world != null ? world.m_seed : 0;
        var rnd = new System.Random(m_seed);
        m_offset0 = rnd.Next(-10000, 10000);
        m_offset1 = rnd.Next(-10000, 10000);
        m_offset2 = rnd.Next(-10000, 10000);
        m_offset3 = rnd.Next(-10000, 10000);
        m_offset4 = rnd.Next(-10000, 10000);
    }

    /// <summary>Creates the generator for the world (called when the world starts).</summary>
    public static void Initialize(World world) { m_instance = new WorldGenerator(world); }
    public static void Deitialize() { m_instance = null; }

    public int GetSeed() => m_seed;

    // ------------------------------------------------------------------ fields
    /// <summary>Continent value: above 0 is land. The centre is always land.</summary>
    float Continent(float wx, float wy)
    {
        float d = Mathf.Sqrt(wx * wx + wy * wy);
        float n = Noise.Fbm((wx + m_offset0) * 0.0005f, (wy + m_offset0) * 0.0005f, 4);
        float c = n * 0.9f + 0.15f;
        c += 0.4f * (1f - Mathf.Clamp01(d / 1800f));                       // land around the centre
        c -= Mathf.Clamp01((d - worldSize * 0.85f) / (worldSize * 0.2f)) * 1.2f; // sea at the rim
        return c;
    }

    float MountainField(float wx, float wy) => Noise.Fbm((wx + m_offset1) * 0.0011f, (wy + m_offset1) * 0.0011f, 3) * 0.5f + 0.5f;
    float BiomeField(float wx, float wy) => Noise.Fbm((wx + m_offset2) * 0.0009f, (wy + m_offset2) * 0.0009f, 3) * 0.5f + 0.5f;
    float Detail(float wx, float wy, float scale) => Noise.Fbm((wx + m_offset3) * scale, (wy + m_offset3) * scale, 3);

    // ------------------------------------------------------------------ biomes
    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = OceanLevel, bool waterAlwaysOcean = false)
    {
        float d = Mathf.Sqrt(wx * wx + wy * wy);
        if (d > waterEdge) return Heightmap.Biome.Ocean;
        float c = Continent(wx, wy);
        if (c < oceanLevel) return Heightmap.Biome.Ocean;
        if (waterAlwaysOcean && GetBaseHeight(wx, wy) < waterLevel) return Heightmap.Biome.Ocean;
        if (wy > 6500f && d > 6000f) return Heightmap.Biome.DeepNorth;
        if (wy < -6500f && d > 6000f) return Heightmap.Biome.AshLands;
        if (d > 600f && c > 0.3f && MountainField(wx, wy) > 0.62f) return Heightmap.Biome.Mountain;
        if (d < 1000f) return Heightmap.Biome.Meadows;
        float b = BiomeField(wx, wy);
        if (d < 3000f) return b > 0.55f ? Heightmap.Biome.BlackForest : Heightmap.Biome.Meadows;
        if (d < 5000f)
        {
            if (b < 0.38f) return Heightmap.Biome.Swamp;
            return b > 0.6f ? Heightmap.Biome.Plains : Heightmap.Biome.BlackForest;
        }
        if (b < 0.35f) return Heightmap.Biome.Swamp;
        return b > 0.55f ? Heightmap.Biome.Mistlands : Heightmap.Biome.Plains;
    }

    public BiomeSector GetBiomeSector(Vector3 point) => GetBiomeSector(point.x, point.z);
    public BiomeSector GetBiomeSector(float wx, float wy)
    {
        Vector2s zone = new Vector2s(Mathf.FloorToInt((wx + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((wy + ZoneSize / 2f) / ZoneSize));
        return new BiomeSector(GetBiome(wx, wy), zone);
    }

    // ------------------------------------------------------------------ heights
    /// <summary>The shape shared by every biome: continent level plus mountains.</summary>
    public float GetBaseHeight(float wx, float wy, bool menuTerrain = false)
    {
        float c = Continent(wx, wy), s = c - OceanLevel;
        // the shore: the beach climbs a few metres within some 40 m of the water, and the sea floor
        // falls away as fast (a few steps of wading, then swimming)
        float h = waterLevel + (s > 0f ? s * 30f + 4f * s / (s + 0.01f) : s * 60f + 7f * s / (0.008f - s));
        if (c > 0.2f)
        {
            float m = Mathf.Clamp01((MountainField(wx, wy) - 0.55f) / 0.25f);
            h += m * m * 110f * Mathf.Clamp01((c - 0.2f) / 0.2f);
        }
        return Mathf.Max(h, 0f);
    }

    /// <summary>Height before any biome detail; used for placement decisions.</summary>
    public float GetPregenerationHeight(float wx, float wy) => GetBaseHeight(wx, wy);

    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask, bool preGeneration = false)
    {
        mask = new Color(0f, 0f, 0f, 0f);
        float b = GetBaseHeight(wx, wy);
        if (preGeneration) return b;
        switch (biome)
        {
            case Heightmap.Biome.Ocean: return GetOceanHeight(wx, wy, b);
            case Heightmap.Biome.Meadows: return GetMeadowsHeight(wx, wy, b);
            case Heightmap.Biome.BlackForest: return GetForestHeight(wx, wy, b);
            case Heightmap.Biome.Swamp: return GetSwampHeight(wx, wy, b, out mask);
            case Heightmap.Biome.Plains: return GetPlainsHeight(wx, wy, b);
            case Heightmap.Biome.Mountain: return GetMountainHeight(wx, wy, b);
            case Heightmap.Biome.Mistlands: return GetMistlandsHeight(wx, wy, b, out mask);
            case Heightmap.Biome.AshLands: return GetAshlandsHeight(wx, wy, b, out mask);
            case Heightmap.Biome.DeepNorth: return GetDeepNorthHeight(wx, wy, b);
            default: return b;
        }
    }

    float GetOceanHeight(float wx, float wy, float b) => b - 1f + Detail(wx, wy, 0.01f) * 2f;
    // land biomes: the beach (the shared shape's first 3 m over the sea) whole, a share of the rest
    // plus their own roughness; below the sea (a corner of the blend off the shore) the sea floor
    float Land(float b, float share) => b < waterLevel + 3f ? b : waterLevel + 3f + (b - waterLevel - 3f) * share;
    float GetMeadowsHeight(float wx, float wy, float b) => Land(b, 0.4f) + 1.5f + Detail(wx, wy, 0.008f) * 2.5f;
    float GetForestHeight(float wx, float wy, float b) => Land(b, 0.6f) + 2.5f + Detail(wx, wy, 0.01f) * 5f;
    float GetPlainsHeight(float wx, float wy, float b) => Land(b, 0.3f) + 1.5f + Detail(wx, wy, 0.006f) * 1.5f;
    float GetMountainHeight(float wx, float wy, float b) => b + 25f + Mathf.Abs(Detail(wx, wy, 0.02f)) * 25f;
    float GetDeepNorthHeight(float wx, float wy, float b) => Land(b, 0.6f) + 3f + Detail(wx, wy, 0.012f) * 5f;

    float GetSwampHeight(float wx, float wy, float b, out Color mask)
    {
        mask = new Color(0f, 0f, 0f, 0f);
        return waterLevel + 0.3f + Detail(wx, wy, 0.03f) * 1.5f;
    }

    float GetMistlandsHeight(float wx, float wy, float b, out Color mask)
    {
        mask = new Color(0f, 0f, 0f, 0f);
        return Land(b, 0.7f) + 2f + Mathf.Abs(Detail(wx, wy, 0.02f)) * 14f;
    }

    float GetAshlandsHeight(float wx, float wy, float b, out Color mask)
    {
        mask = new Color(0f, 0f, 0f, 0f);
        return Land(b, 0.5f) + 2f + Detail(wx, wy, 0.015f) * 6f;
    }

    /// <summary>
    /// Terrain height at (wx, wy): the biome heights of the four corners of the 64 m zone cell
    /// around the point, blended bilinearly (so biome borders are slopes, not steps).
    /// </summary>
    public float GetHeight(float wx, float wy) => GetHeight(wx, wy, out Color _);

    public float GetHeight(float wx, float wy, out Color mask)
    {
        float gx = (wx + ZoneSize / 2f) / ZoneSize, gy = (wy + ZoneSize / 2f) / ZoneSize;
        int zx = Mathf.FloorToInt(gx), zy = Mathf.FloorToInt(gy);
        float tx = gx - zx, ty = gy - zy;
        float x0 = zx * ZoneSize - ZoneSize / 2f, y0 = zy * ZoneSize - ZoneSize / 2f;
        Heightmap.Biome b00 = GetBiome(x0, y0), b10 = GetBiome(x0 + ZoneSize, y0);
        Heightmap.Biome b01 = GetBiome(x0, y0 + ZoneSize), b11 = GetBiome(x0 + ZoneSize, y0 + ZoneSize);
        return BlendCorners(b00, b10, b01, b11, wx, wy, tx, ty, out mask);
    }

    /// <summary>Bilinear blend of the corner biomes' heights at one point (tx, ty in 0..1).</summary>
    public float BlendCorners(Heightmap.Biome b00, Heightmap.Biome b10, Heightmap.Biome b01, Heightmap.Biome b11,
        float wx, float wy, float tx, float ty, out Color mask)
    {
        if (b00 == b10 && b00 == b01 && b00 == b11) return GetBiomeHeight(b00, wx, wy, out mask);
        float h00 = GetBiomeHeight(b00, wx, wy, out Color m00);
        float h10 = b10 == b00 ? h00 : GetBiomeHeight(b10, wx, wy, out m00);
        float h01 = b01 == b00 ? h00 : b01 == b10 ? h10 : GetBiomeHeight(b01, wx, wy, out m00);
        float h11 = b11 == b00 ? h00 : b11 == b10 ? h10 : b11 == b01 ? h01 : GetBiomeHeight(b11, wx, wy, out m00);
        mask = m00;
        float a = Mathf.Lerp(h00, h10, tx), c = Mathf.Lerp(h01, h11, tx);
        return Mathf.Lerp(a, c, ty);
    }

    /// <summary>0 = dense forest .. above 1 = open land.</summary>
    public static float GetForestFactor(Vector3 pos)
    {
        float off = m_instance != null ? m_instance.m_offset4 : 0f;
        return Noise.Fbm((pos.x + off) * 0.004f, (pos.z + off) * 0.004f, 3) * 0.75f + 0.75f;
    }

    /// <summary>Deterministic 2D gradient noise (fBm), roughly in -1..1.</summary>
    internal static class Noise
    {
        static float Grad(int ix, int iy, float dx, float dy)
        {
            unchecked
            {
                uint h = (uint)(ix * 374761393 + iy * 668265263);
                h = (h ^ (h >> 13)) * 1274126177u;
                h ^= h >> 16;
                float a = (h & 0xFFFF) / 65536f * Mathf.PI * 2f;
                return Mathf.Cos(a) * dx + Mathf.Sin(a) * dy;
            }
        }

        static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);

        public static float Perlin(float x, float y)
        {
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            float n00 = Grad(x0, y0, fx, fy), n10 = Grad(x0 + 1, y0, fx - 1f, fy);
            float n01 = Grad(x0, y0 + 1, fx, fy - 1f), n11 = Grad(x0 + 1, y0 + 1, fx - 1f, fy - 1f);
            float u = Fade(fx), v = Fade(fy);
            return Mathf.Lerp(Mathf.Lerp(n00, n10, u), Mathf.Lerp(n01, n11, u), v) * 1.41f;
        }

        public static float Fbm(float x, float y, int octaves)
        {
            float sum = 0f, amp = 1f, norm = 0f;
            for (int i = 0; i < octaves; i++)
            {
                sum += Perlin(x, y) * amp;
                norm += amp;
                amp *= 0.5f;
                x = x * 2.03f + 17.1f;
                y = y * 2.03f - 9.7f;
            }
            return sum / norm;
        }
    }
}
