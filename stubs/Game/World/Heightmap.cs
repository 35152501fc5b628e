// Stand-in for the game (not the game): Heightmap (one per 64 m zone), HMBuildData, HeightmapBuilder.
// Heights = the generator's base heights plus the zone's TerrainComp deltas. Each heightmap is also
// the ground for the engine's physics: a HeightmapCollider on the "terrain" layer.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The generated (unmodified) data of one heightmap.</summary>
public class HMBuildData
{
    public Vector3 m_center;
    public int m_width;
    public float m_scale;
    public bool m_distantLod;
    public WorldGenerator m_worldGen;
    public Heightmap.Biome[] m_cornerBiomes;
    public List<float> m_baseHeights;
    public Color[] m_baseMask;

    public HMBuildData(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
    {
        m_center = center; m_width = width; m_scale = scale; m_distantLod = distantLod; m_worldGen = worldGen;
    }
}

/// <summary>Builds heightmap data from the world generator (synchronously here).</summary>
public class HeightmapBuilder
{
    static HeightmapBuilder m_instance;
    public static HeightmapBuilder instance => m_instance ?? (m_instance = new HeightmapBuilder());

    readonly object m_lock = new object();
    readonly List<HMBuildData> m_ready = new List<HMBuildData>();

    /// <summary>Builds the data now. (Builds finished in the background would wait in m_ready; here none do.)</summary>
    public HMBuildData RequestTerrainSync(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
    {
        lock (m_lock)
        {
            for (int i = 0; i < m_ready.Count; i++)
            {
                HMBuildData d = m_ready[i];
                if (d.m_center == center && d.m_width == width && d.m_scale == scale && d.m_distantLod == distantLod && d.m_worldGen == worldGen)
                {
                    m_ready.RemoveAt(i);
                    return d;
                }
            }
        }
        var data = new HMBuildData(center, width, scale, distantLod, worldGen);
        Build(data);
        return data;
    }

    static void Build(HMBuildData data)
    {
        int n = data.m_width + 1;
        float half = data.m_width * data.m_scale / 2f;
        float x0 = data.m_center.x - half, z0 = data.m_center.z - half;
        WorldGenerator wg = data.m_worldGen;
        data.m_cornerBiomes = new Heightmap.Biome[4];
        if (wg != null)
        {
            data.m_cornerBiomes[0] = wg.GetBiome(x0, z0);
            data.m_cornerBiomes[1] = wg.GetBiome(x0 + 2f * half, z0);
            data.m_cornerBiomes[2] = wg.GetBiome(x0, z0 + 2f * half);
            data.m_cornerBiomes[3] = wg.GetBiome(x0 + 2f * half, z0 + 2f * half);
        }
        data.m_baseHeights = new List<float>(n * n);
        data.m_baseMask = new Color[n * n];
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float wx = x0 + x * data.m_scale, wz = z0 + y * data.m_scale;
                float h = WorldGenerator.waterLevel;
                Color mask = new Color(0f, 0f, 0f, 0f);
                if (wg != null)
                {
                    float tx = (float)x / data.m_width, ty = (float)y / data.m_width;
                    h = wg.BlendCorners(data.m_cornerBiomes[0], data.m_cornerBiomes[1], data.m_cornerBiomes[2], data.m_cornerBiomes[3], wx, wz, tx, ty, out mask);
                }
                data.m_baseHeights.Add(h);
                data.m_baseMask[y * n + x] = mask;
            }
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
    }

    [Flags]
    public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }

    static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 64;
    public float m_scale = 1f;
    public bool m_isDistantLod;

    List<float> m_heights = new List<float>();
    HMBuildData m_buildData;
    List<Biome> m_cornerBiomeList = new List<Biome>();
    Color[] m_paintColors;
    Texture2D m_paintMask;
    Mesh m_collisionMesh;
    MeshCollider m_collider;
    MeshRenderer m_meshRenderer;
    bool m_dirty;
    float m_minHeight, m_maxHeight;

    public bool IsDistantLod => m_isDistantLod;

    void Awake()
    {
        if (!m_isDistantLod) s_heightmaps.Add(this);
        gameObject.layer = LayerMask.NameToLayer("terrain");
        HeightmapCollider ground = gameObject.GetComponent<HeightmapCollider>() ?? gameObject.AddComponent<HeightmapCollider>();
        ground.m_heightmap = this;
        m_collider = ground;
        m_meshRenderer = gameObject.GetComponent<MeshRenderer>() ?? gameObject.AddComponent<MeshRenderer>();
    }

    void OnEnable() { Regenerate(); }

    void OnDestroy() { s_heightmaps.Remove(this); }

    void Update()
    {
        if (m_dirty) { m_dirty = false; Regenerate(); }
    }

    // ---------------------------------------------------------------- build
    /// <summary>Rebuilds heights from the (cached) generated data and the zone's TerrainComp.</summary>
    void Regenerate()
    {
        if (m_buildData == null)
        {
            if (WorldGenerator.instance == null) return;
            m_buildData = HeightmapBuilder.instance.RequestTerrainSync(transform.position, m_width, m_scale, m_isDistantLod, WorldGenerator.instance);
            m_cornerBiomeList.Clear();
        }
        if (m_cornerBiomeList.Count == 0)
        {
            // The corner biomes come from the generator each time they were cleared, so painted
            // biomes show after a rebuild.
            Vector3 c = transform.position;
            float half = m_width * m_scale / 2f;
            WorldGenerator wg = WorldGenerator.instance;
            if (wg != null)
            {
                m_cornerBiomeList.Add(wg.GetBiome(c.x - half, c.z - half));
                m_cornerBiomeList.Add(wg.GetBiome(c.x + half, c.z - half));
                m_cornerBiomeList.Add(wg.GetBiome(c.x - half, c.z + half));
                m_cornerBiomeList.Add(wg.GetBiome(c.x + half, c.z + half));
            }
            else m_cornerBiomeList.AddRange(m_buildData.m_cornerBiomes);
        }
        int n = m_width + 1;
        m_heights.Clear();
        m_heights.AddRange(m_buildData.m_baseHeights);
        if (m_paintColors == null || m_paintColors.Length != n * n) m_paintColors = new Color[n * n];
        Array.Copy(m_buildData.m_baseMask, m_paintColors, n * n);
        ApplyModifiers();
        RebuildCollisionMesh();
    }

    void ApplyModifiers()
    {
        if (m_isDistantLod) return;
        TerrainComp tc = TerrainComp.FindTerrainCompiler(transform.position);
        if (tc != null)
        {
            float[] baseHeights = m_buildData.m_baseHeights.ToArray();
            float[] levelOnly = new float[baseHeights.Length];
            tc.ApplyToHeightmap(m_paintColors, m_heights, baseHeights, levelOnly, this);
        }
        foreach (TerrainModifier tm in TerrainModifier.GetAllInstances())
            if (tm != null && tm.isActiveAndEnabled && IsPointInside(tm.transform.position, tm.GetRadius()))
                tm.ApplyTo(this, m_heights, m_paintColors);
    }

    void RebuildCollisionMesh()
    {
        int n = m_width + 1;
        float half = m_width * m_scale / 2f;
        var verts = new Vector3[n * n];
        m_minHeight = float.MaxValue; m_maxHeight = float.MinValue;
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float h = m_heights[y * n + x];
                verts[y * n + x] = new Vector3(x * m_scale - half, h - transform.position.y, y * m_scale - half);
                if (h < m_minHeight) m_minHeight = h;
                if (h > m_maxHeight) m_maxHeight = h;
            }
        var tris = new int[m_width * m_width * 6];
        int t = 0;
        for (int y = 0; y < m_width; y++)
            for (int x = 0; x < m_width; x++)
            {
                int i = y * n + x;
                tris[t++] = i; tris[t++] = i + n; tris[t++] = i + 1;
                tris[t++] = i + 1; tris[t++] = i + n; tris[t++] = i + n + 1;
            }
        if (m_collisionMesh == null) m_collisionMesh = new Mesh();
        m_collisionMesh.Clear();
        m_collisionMesh.vertices = verts;
        m_collisionMesh.SetIndices(tris, MeshTopology.Triangles, 0);
        m_collisionMesh.RecalculateBounds();
        m_collider.sharedMesh = null;
        m_collider.sharedMesh = m_collisionMesh;
    }

    /// <summary>Rebuilds now.</summary>
    public void Poke() => Poke(false);

    /// <summary>Queues a rebuild (delayed) or rebuilds now.</summary>
    public void Poke(bool delayed)
    {
        if (delayed) m_dirty = true;
        else { m_dirty = false; Regenerate(); }
    }

    /// <summary>Rebuilds this heightmap and, when neighbours is above 0, those within that many zones.</summary>
    public void Poke(int neighbours, bool delayed)
    {
        Poke(delayed);
        if (neighbours <= 0) return;
        float size = m_width * m_scale;
        foreach (Heightmap hm in s_heightmaps)
        {
            if (hm == this) continue;
            Vector3 d = hm.transform.position - transform.position;
            if (Mathf.Abs(d.x) <= neighbours * size + 0.1f && Mathf.Abs(d.z) <= neighbours * size + 0.1f) hm.Poke(delayed);
        }
    }

    public static void ForceGenerateAll()
    {
        foreach (Heightmap hm in s_heightmaps.ToArray())
        {
            hm.m_buildData = null;
            hm.m_cornerBiomeList.Clear();
            hm.Regenerate();
        }
    }

    // ---------------------------------------------------------------- lookup

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap hm in s_heightmaps) if (hm.IsPointInside(point)) return hm;
        return null;
    }

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap hm in s_heightmaps) if (hm.IsPointInside(point, radius)) heightmaps.Add(hm);
    }

    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 c = transform.position;
        return point.x + radius >= c.x - half && point.x - radius <= c.x + half
            && point.z + radius >= c.z - half && point.z - radius <= c.z + half;
    }

    public static Biome FindBiome(Vector3 point)
    {
        Heightmap hm = FindHeightmap(point);
        if (hm != null) return hm.GetBiome(point);
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.None;
    }

    /// <summary>The corner biome with the largest bilinear weight at the point.</summary>
    public Biome GetBiome(Vector3 point)
    {
        if (m_cornerBiomeList.Count < 4)
            return WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.None;
        float size = m_width * m_scale;
        Vector3 c = transform.position;
        float tx = Mathf.Clamp01((point.x - (c.x - size / 2f)) / size), ty = Mathf.Clamp01((point.z - (c.z - size / 2f)) / size);
        float[] w = { (1 - tx) * (1 - ty), tx * (1 - ty), (1 - tx) * ty, tx * ty };
        Biome best = Biome.None; float bestW = -1f;
        for (int i = 0; i < 4; i++)
        {
            float sum = 0f;
            for (int j = 0; j < 4; j++) if (m_cornerBiomeList[j] == m_cornerBiomeList[i]) sum += w[j];
            if (sum > bestW) { bestW = sum; best = m_cornerBiomeList[i]; }
        }
        return best;
    }

    // ---------------------------------------------------------------- heights
    public void WorldToVertex(Vector3 worldPos, out int x, out int y)
    {
        Vector3 local = worldPos - transform.position;
        x = Mathf.FloorToInt(local.x / m_scale + 0.5f) + m_width / 2;
        y = Mathf.FloorToInt(local.z / m_scale + 0.5f) + m_width / 2;
    }

    /// <summary>Bilinear height at a world point inside this heightmap.</summary>
    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        int n = m_width + 1;
        if (m_heights.Count < n * n || !IsPointInside(worldPos)) return false;
        Vector3 c = transform.position;
        float fx = (worldPos.x - c.x) / m_scale + m_width / 2f, fy = (worldPos.z - c.z) / m_scale + m_width / 2f;
        int x = Mathf.Clamp(Mathf.FloorToInt(fx), 0, m_width - 1), y = Mathf.Clamp(Mathf.FloorToInt(fy), 0, m_width - 1);
        float tx = Mathf.Clamp01(fx - x), ty = Mathf.Clamp01(fy - y);
        float h00 = m_heights[y * n + x], h10 = m_heights[y * n + x + 1];
        float h01 = m_heights[(y + 1) * n + x], h11 = m_heights[(y + 1) * n + x + 1];
        // the two triangles of the cell, as the collision mesh has them
        if (tx + ty <= 1f) height = h00 + (h10 - h00) * tx + (h01 - h00) * ty;
        else height = h11 + (h01 - h11) * (1f - tx) + (h10 - h11) * (1f - ty);
        return true;
    }

    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        Heightmap hm = FindHeightmap(worldPos);
        if (hm != null && hm.GetWorldHeight(worldPos, out height)) return true;
        height = 0f;
        return false;
    }

    /// <summary>Generated height of vertex index i, before terrain edits.</summary>
    internal float GetBaseHeight(int i)
    {
        List<float> b = m_buildData != null ? m_buildData.m_baseHeights : null;
        return b != null && i >= 0 && i < b.Count ? b[i] : 0f;
    }

    // ---------------------------------------------------------------- paint
    public Color GetPaintMask(int x, int y)
    {
        int n = m_width + 1;
        if (m_paintColors == null || x < 0 || y < 0 || x > m_width || y > m_width) return new Color(0f, 0f, 0f, 0f);
        return m_paintColors[y * n + x];
    }

    public Color GetPaintMask(Vector3 worldPos)
    {
        WorldToVertex(worldPos, out int x, out int y);
        return GetPaintMask(x, y);
    }

    /// <summary>Dirt (cleared) is the red channel.</summary>
    public bool IsCleared(Vector3 worldPos) => GetPaintMask(worldPos).r > 0.5f;
    /// <summary>Cultivated soil is the green channel.</summary>
    public bool IsCultivated(Vector3 worldPos) => GetPaintMask(worldPos).g > 0.5f;

    // ---------------------------------------------------------------- terrain store
    public TerrainComp GetAndCreateTerrainCompiler()
    {
        TerrainComp tc = TerrainComp.FindTerrainCompiler(transform.position);
        if (tc != null) return tc;
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("_TerrainCompiler") : null;
        if (prefab == null) return null;
        GameObject go = UnityEngine.Object.Instantiate(prefab, transform.position, Quaternion.identity);
        return go.GetComponent<TerrainComp>();
    }

    // ---------------------------------------------------------------- ground collider
    /// <summary>
    /// The heightmap's ground for physics: a mesh collider over the height grid. Rays are marched
    /// over the heights directly (fast); when triangles were cut out of the collision mesh (holes),
    /// the mesh itself is tested.
    /// </summary>
    public class HeightmapCollider : MeshCollider
    {
        internal Heightmap m_heightmap;

        /// <summary>
        /// Unity's Collider.bounds is a read-only property that cannot be overridden. In this stub
        /// it can be overridden, and here it gives a box spanning the whole zone across, and from
        /// the lowest to the highest height found by the last rebuild.
        /// </summary>
        public override Bounds bounds
        {
            get
            {
                Heightmap hm = m_heightmap;
                if (hm == null || hm.m_heights.Count == 0) return base.bounds;
                float size = hm.m_width * hm.m_scale;
                Vector3 c = hm.transform.position;
                return new Bounds(new Vector3(c.x, (hm.m_minHeight + hm.m_maxHeight) / 2f, c.z), new Vector3(size, hm.m_maxHeight - hm.m_minHeight, size));
            }
        }

        /// <summary>
        /// Unity's Collider.Raycast cannot be overridden either. There, a ray against a
        /// MeshCollider is tested by the engine against the mesh's triangles. In this stub the
        /// override marches the ray over the height grid, and it falls back to the base mesh test
        /// only when the collider holds another mesh or a mesh with fewer indices.
        /// </summary>
        public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Heightmap hm = m_heightmap;
            if (hm == null || sharedMesh == null) return false;
            // a mesh with triangles cut out (holes) is tested as a mesh
            if (sharedMesh != hm.m_collisionMesh || sharedMesh.GetIndexCount(0) != (uint)(hm.m_width * hm.m_width * 6)) return base.Raycast(ray, out hitInfo, maxDistance);
            return March(hm, ray, maxDistance, out hitInfo);
        }

        bool March(Heightmap hm, Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 o = ray.origin, d = ray.direction.normalized;
            float half = hm.m_width * hm.m_scale / 2f;
            Vector3 c = hm.transform.position;
            // clip the ray to the heightmap's box
            float t0 = 0f, t1 = maxDistance;
            if (!Slab(o.x, d.x, c.x - half, c.x + half, ref t0, ref t1)) return false;
            if (!Slab(o.z, d.z, c.z - half, c.z + half, ref t0, ref t1)) return false;
            if (!Slab(o.y, d.y, hm.m_minHeight - 0.05f, hm.m_maxHeight + 0.05f, ref t0, ref t1)) return false;
            float step = 0.25f * hm.m_scale;
            float prevT = t0;
            float prevGap = Gap(hm, o + d * t0);
            if (t0 == 0f && prevGap < 0f) return false;          // starts under the ground: no hit from inside
            for (float t = t0; t <= t1 + step; t += step)
            {
                float tt = Mathf.Min(t, t1);
                float gap = Gap(hm, o + d * tt);
                if (gap <= 0f)
                {
                    float a = prevT, b = tt;
                    for (int i = 0; i < 24; i++)
                    {
                        float m = (a + b) / 2f;
                        if (Gap(hm, o + d * m) > 0f) a = m; else b = m;
                    }
                    Vector3 p = o + d * b;
                    hit.point = p;
                    hit.distance = b;
                    hit.normal = Normal(hm, p);
                    // Unity's RaycastHit.collider has only a getter, which finds the collider from
                    // data set by the physics engine. This stub lets the march assign it directly.
                    hit.collider = this;
                    return true;
                }
                prevT = tt; prevGap = gap;
                if (tt >= t1) break;
            }
            return false;
        }

        static bool Slab(float o, float d, float min, float max, ref float t0, ref float t1)
        {
            if (Mathf.Abs(d) < 1e-8f) return o >= min && o <= max;
            float a = (min - o) / d, b = (max - o) / d;
            if (a > b) { float x = a; a = b; b = x; }
            t0 = Mathf.Max(t0, a); t1 = Mathf.Min(t1, b);
            return t0 <= t1;
        }

        // height of the point above the ground (negative below)
        static float Gap(Heightmap hm, Vector3 p)
        {
            Vector3 q = p;
            float half = hm.m_width * hm.m_scale / 2f - 1e-4f;
            Vector3 c = hm.transform.position;
            q.x = Mathf.Clamp(q.x, c.x - half, c.x + half);
            q.z = Mathf.Clamp(q.z, c.z - half, c.z + half);
            hm.GetWorldHeight(q, out float h);
            return p.y - h;
        }

        static Vector3 Normal(Heightmap hm, Vector3 p)
        {
            float e = 0.25f * hm.m_scale;
            float hx0 = p.y - Gap(hm, p - new Vector3(e, 0f, 0f)), hx1 = p.y - Gap(hm, p + new Vector3(e, 0f, 0f));
            float hz0 = p.y - Gap(hm, p - new Vector3(0f, 0f, e)), hz1 = p.y - Gap(hm, p + new Vector3(0f, 0f, e));
            return new Vector3((hx0 - hx1) / (2f * e), 1f, (hz0 - hz1) / (2f * e)).normalized;
        }
    }
}
