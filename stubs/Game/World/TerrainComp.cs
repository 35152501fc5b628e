// Stand-in for the game (not the game): TerrainComp (the per-zone store of terrain edits: level and
// smooth deltas and paint per vertex, saved to the zone's ZDO), TerrainOp (one edit, applied when
// placed) and TerrainModifier (an edit that lives on an object and is applied while it exists).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps per-zone terrain edits as per-vertex level and smooth height deltas plus paint colours,
/// sized from the heightmap found under the object on Awake, and writes them as a compressed
/// package into the ZDO. A TerrainOp, on Awake, passes its settings to the TerrainComp of each
/// non-distant heightmap within its radius and then destroys itself. The owner applies an edit
/// directly, while other peers send it by RPC for the owner to apply. After an edit the owner
/// saves, records the resulting data revision so its own save is not reloaded, and pokes the
/// heightmap; Update reloads whenever the ZDO's data revision has changed, and ApplyToHeightmap
/// layers the stored deltas and paint onto generated heights. TerrainModifier records its creation
/// time in its ZDO, pokes nearby heightmaps when it appears or goes, and can stamp level height and
/// paint into a heightmap's arrays.
/// </summary>
public class TerrainComp : MonoBehaviour
{
    static readonly List<TerrainComp> s_instances = new List<TerrainComp>();
    static readonly int s_dataKey = "TCData".GetStableHashCode();

    public int m_width = 64;
    public float m_size = 64f;

    ZNetView m_nview;
    Heightmap m_hmap;
    bool m_initialized;
    int m_lastDataRevision = -1;
    int m_operations;
    Vector3 m_lastOpPoint;
    float m_lastOpRadius;
    bool[] m_modifiedHeight;
    float[] m_levelDelta;
    float[] m_smoothDelta;
    bool[] m_modifiedPaint;
    Color[] m_paintMask;
    bool m_pendingSave;

    void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<ZPackage>("RPC_ApplyOperation", RPC_ApplyOperation);
        m_hmap = Heightmap.FindHeightmap(transform.position);
        if (m_hmap == null) return;
        Initialize();
        m_lastDataRevision = -1;
        if (CheckLoad()) m_hmap.Poke(false);
    }

    void OnDestroy()
    {
        s_instances.Remove(this);
        if (m_hmap != null && m_initialized) m_hmap.Poke(true);
    }

    void Initialize()
    {
        m_initialized = true;
        m_width = m_hmap.m_width;
        m_size = m_hmap.m_width * m_hmap.m_scale;
        int n = (m_width + 1) * (m_width + 1);
        m_modifiedHeight = new bool[n];
        m_levelDelta = new float[n];
        m_smoothDelta = new float[n];
        m_modifiedPaint = new bool[n];
        m_paintMask = new Color[n];
    }

    void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_pendingSave) Save(false);
        if (m_initialized && m_hmap != null && CheckLoad()) m_hmap.Poke(false);
    }

    public bool IsOwner() => m_nview != null && m_nview.IsOwner();

    /// <summary>Drops stores that lost their ZDO or share a zone with another store.</summary>
    static void TryCleanInvalidTCs()
    {
        var seen = new HashSet<Vector2s>();
        foreach (TerrainComp tc in s_instances.ToArray())
        {
            if (tc == null) { s_instances.Remove(tc); continue; }
            Vector2s zone = ZoneSystem.GetZone(tc.transform.position);
            if (tc.m_nview == null || !tc.m_nview.IsValid() || !seen.Add(zone))
            {
                s_instances.Remove(tc);
                if (tc.m_nview != null && tc.m_nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(tc.gameObject);
            }
        }
    }

    public static TerrainComp FindTerrainCompiler(Vector3 pos)
    {
        foreach (TerrainComp tc in s_instances)
        {
            if (tc == null) continue;
            float half = tc.m_size / 2f;
            Vector3 p = tc.transform.position;
            if (pos.x >= p.x - half && pos.x <= p.x + half && pos.z >= p.z - half && pos.z <= p.z + half) return tc;
        }
        return null;
    }

    // ---------------------------------------------------------------- operations
    public void ApplyOperation(TerrainOp modifier)
    {
        var pkg = new ZPackage();
        pkg.Write(modifier.transform.position);
        modifier.m_settings.Serialize(pkg);
        if (IsOwner()) DoOperation(modifier.transform.position, modifier.m_settings);
        else m_nview.InvokeRPC("RPC_ApplyOperation", pkg);
    }

    void RPC_ApplyOperation(long sender, ZPackage pkg)
    {
        if (!IsOwner()) return;
        var settings = new TerrainOp.Settings();
        Vector3 pos = pkg.ReadVector3();
        settings.Deserialize(pkg);
        DoOperation(pos, settings);
    }

    public void DoOperation(Vector3 pos, TerrainOp.Settings modifier)
    {
        if (!m_initialized) return;
        InternalDoOperation(pos, modifier);
        Save(false);
        m_hmap.Poke(false);
        if (ClutterSystem.instance != null) ClutterSystem.instance.ResetGrass(pos, modifier.GetRadius());
    }

    void InternalDoOperation(Vector3 pos, TerrainOp.Settings modifier)
    {
        if (modifier.m_level) LevelTerrain(pos + Vector3.up * modifier.m_levelOffset, modifier.m_levelRadius, modifier.m_square);
        if (modifier.m_raise) RaiseTerrain(pos, modifier.m_raiseRadius, modifier.m_raiseDelta, modifier.m_square, modifier.m_raisePower);
        if (modifier.m_smooth) SmoothTerrain(pos + Vector3.up * modifier.m_levelOffset, modifier.m_smoothRadius, modifier.m_square, modifier.m_smoothPower);
        if (modifier.m_paintCleared) PaintCleared(pos, modifier.m_paintRadius, modifier.m_paintType, modifier.m_paintHeightCheck, modifier.m_paintStrength, modifier.m_paintCurve);
        m_operations++;
        m_lastOpPoint = pos;
        m_lastOpRadius = modifier.GetRadius();
    }

    /// <summary>The generated height under a vertex (before any edit).</summary>
    float BaseHeight(int i) => m_hmap != null ? m_hmap.GetBaseHeight(i) : 0f;

    void ForEachVertex(Vector3 worldPos, float radius, bool square, Action<int, int, int, float> f)
    {
        VertexRange(worldPos, radius, out int cx, out int cy, out int ir, out float r);
        int n = m_width + 1;
        for (int y = cy - ir; y <= cy + ir; y++)
            for (int x = cx - ir; x <= cx + ir; x++)
            {
                float t = VertexWeight(x, y, cx, cy, r, square);
                if (t < 0f) continue;
                f(x, y, y * n + x, t);
            }
    }

    void VertexRange(Vector3 worldPos, float radius, out int cx, out int cy, out int ir, out float r)
    {
        m_hmap.WorldToVertex(worldPos, out cx, out cy);
        r = radius / m_hmap.m_scale;
        ir = Mathf.CeilToInt(r);
    }

    /// <summary>Distance of vertex (x, y) from the centre as a fraction of the radius; -1 outside (or off the grid).</summary>
    float VertexWeight(int x, int y, int cx, int cy, float r, bool square)
    {
        if (x < 0 || y < 0 || x > m_width || y > m_width) return -1f;
        float d = square ? Mathf.Max(Mathf.Abs(x - cx), Mathf.Abs(y - cy)) : Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
        if (d > r) return -1f;
        return r > 0f ? d / r : 0f;
    }

    void LevelTerrain(Vector3 worldPos, float radius, bool square)
    {
        VertexRange(worldPos, radius, out int cx, out int cy, out int ir, out float r);
        int n = m_width + 1;
        for (int y = cy - ir; y <= cy + ir; y++)
            for (int x = cx - ir; x <= cx + ir; x++)
            {
                if (VertexWeight(x, y, cx, cy, r, square) < 0f) continue;
                int i = y * n + x;
                float delta = worldPos.y - BaseHeight(i);
                // edits stay within 8 m of the generated ground
                m_levelDelta[i] = Mathf.Clamp(delta, -8f, 8f);
                m_smoothDelta[i] = 0f;
                m_modifiedHeight[i] = true;
            }
    }

    void RaiseTerrain(Vector3 worldPos, float radius, float delta, bool square, float power)
    {
        VertexRange(worldPos, radius, out int cx, out int cy, out int ir, out float r);
        int n = m_width + 1;
        for (int y = cy - ir; y <= cy + ir; y++)
            for (int x = cx - ir; x <= cx + ir; x++)
            {
                float t = VertexWeight(x, y, cx, cy, r, square);
                if (t < 0f) continue;
                int i = y * n + x;
                float baseH = BaseHeight(i);
                float cur = baseH + m_levelDelta[i] + m_smoothDelta[i];
                float fall = power > 0f ? Mathf.Pow(1f - t, power) : 1f;
                float target = Mathf.Min(cur + delta * fall, worldPos.y + delta);
                if (target <= cur) continue;
                m_levelDelta[i] = Mathf.Clamp(target - baseH - m_smoothDelta[i], -8f, 8f);
                m_modifiedHeight[i] = true;
            }
    }

    void SmoothTerrain(Vector3 worldPos, float radius, bool square, float power)
    {
        ForEachVertex(worldPos, radius, square, (x, y, i, t) =>
        {
            float baseH = BaseHeight(i);
            float cur = baseH + m_levelDelta[i] + m_smoothDelta[i];
            float w = Mathf.Pow(1f - t, power > 0f ? power : 1f);
            float target = Mathf.Lerp(cur, worldPos.y, w);
            m_smoothDelta[i] = Mathf.Clamp(target - baseH - m_levelDelta[i], -1f, 1f);
            m_modifiedHeight[i] = true;
        });
    }

    void PaintCleared(Vector3 worldPos, float radius, TerrainModifier.PaintType paintType, bool heightCheck, float strength, AnimationCurve curve)
    {
        if (strength <= 0f) strength = 1f;
        ForEachVertex(worldPos, radius, false, (x, y, i, t) =>
        {
            if (heightCheck)
            {
                float h = BaseHeight(i) + m_levelDelta[i] + m_smoothDelta[i];
                if (h > worldPos.y + 0.5f) return;
            }
            float k = Mathf.Clamp01((curve != null && curve.length > 0 ? curve.Evaluate(t) : 1f) * strength);
            Color target;
            switch (paintType)
            {
                case TerrainModifier.PaintType.Dirt: target = new Color(1f, 0f, 0f, 0f); break;
                case TerrainModifier.PaintType.Cultivate: target = new Color(0f, 1f, 0f, 0f); break;
                case TerrainModifier.PaintType.Paved: target = new Color(0f, 0f, 1f, 0f); break;
                case TerrainModifier.PaintType.ClearVegetation: target = new Color(0f, 0f, 0f, 1f); break;
                default: target = new Color(0f, 0f, 0f, 0f); break;
            }
            m_paintMask[i] = Color.Lerp(m_paintMask[i], target, k);
            m_modifiedPaint[i] = true;
        });
    }

    /// <summary>
    /// Writes the stored edits onto a heightmap: heights = base + level delta (kept within 8 m of
    /// the base) + smooth delta; levelOnlyHeights gets base + level delta; paint replaces the mask.
    /// </summary>
    public void ApplyToHeightmap(Color[] paintMask, List<float> heights, float[] baseHeights, float[] levelOnlyHeights, Heightmap hm)
    {
        if (!m_initialized) return;
        int n = m_width + 1;
        int count = Math.Min(n * n, heights.Count);
        for (int i = 0; i < count; i++)
        {
            float b = baseHeights[i];
            if (m_modifiedHeight[i])
            {
                float level = Mathf.Clamp(m_levelDelta[i], -8f, 8f);
                levelOnlyHeights[i] = b + level;
                heights[i] = Mathf.Clamp(b + level + m_smoothDelta[i], b - 8f, b + 8f);
            }
            else levelOnlyHeights[i] = b;
            if (m_modifiedPaint[i] && paintMask != null && i < paintMask.Length) paintMask[i] = m_paintMask[i];
        }
    }

    // ---------------------------------------------------------------- persistence
    void Save(bool delayed)
    {
        if (delayed) { m_pendingSave = true; return; }
        m_pendingSave = false;
        if (!m_initialized || m_nview == null || !m_nview.IsValid()) return;
        if (!m_nview.IsOwner()) return;
        var pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(m_operations);
        pkg.Write(m_lastOpPoint);
        pkg.Write(m_lastOpRadius);
        int n = m_modifiedHeight.Length;
        pkg.Write(n);
        for (int i = 0; i < n; i++)
        {
            pkg.Write(m_modifiedHeight[i]);
            if (m_modifiedHeight[i]) { pkg.Write(m_levelDelta[i]); pkg.Write(m_smoothDelta[i]); }
        }
        pkg.Write(m_modifiedPaint.Length);
        for (int i = 0; i < m_modifiedPaint.Length; i++)
        {
            pkg.Write(m_modifiedPaint[i]);
            if (m_modifiedPaint[i])
            {
                Color c = m_paintMask[i];
                pkg.Write(c.r); pkg.Write(c.g); pkg.Write(c.b); pkg.Write(c.a);
            }
        }
        var outer = new ZPackage();
        outer.WriteCompressed(pkg);
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(s_dataKey, outer.GetArray());
        m_lastDataRevision = (int)zdo.DataRevision;
    }

    /// <summary>Loads the ZDO's data when it changed since the last load; true when it did.</summary>
    bool CheckLoad()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo == null || (int)zdo.DataRevision == m_lastDataRevision) return false;
        m_lastDataRevision = (int)zdo.DataRevision;
        byte[] data = zdo.GetByteArray(s_dataKey);
        if (data == null) return true;
        ZPackage pkg = new ZPackage(data).ReadCompressedPackage();
        if (pkg.ReadInt() != 1) return true;
        m_operations = pkg.ReadInt();
        m_lastOpPoint = pkg.ReadVector3();
        m_lastOpRadius = pkg.ReadSingle();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            bool mod = pkg.ReadBool();
            float l = mod ? pkg.ReadSingle() : 0f, s = mod ? pkg.ReadSingle() : 0f;
            if (i >= m_modifiedHeight.Length) continue;
            m_modifiedHeight[i] = mod; m_levelDelta[i] = l; m_smoothDelta[i] = s;
        }
        int np = pkg.ReadInt();
        for (int i = 0; i < np; i++)
        {
            bool mod = pkg.ReadBool();
            Color c = mod ? new Color(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle()) : new Color(0f, 0f, 0f, 0f);
            if (i >= m_modifiedPaint.Length) continue;
            m_modifiedPaint[i] = mod; m_paintMask[i] = c;
        }
        return true;
    }
}

public class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public float m_levelOffset;
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_square = true;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raisePower;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public float m_smoothPower = 3f;
        public bool m_paintCleared = true;
        public bool m_paintHeightCheck;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 2f;
        public float m_paintStrength = 1f;
        public AnimationCurve m_paintCurve;

        public float GetRadius()
        {
            float r = 0f;
            if (m_level && m_levelRadius > r) r = m_levelRadius;
            if (m_raise && m_raiseRadius > r) r = m_raiseRadius;
            if (m_smooth && m_smoothRadius > r) r = m_smoothRadius;
            if (m_paintCleared && m_paintRadius > r) r = m_paintRadius;
            return r;
        }

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_levelOffset); pkg.Write(m_level); pkg.Write(m_levelRadius); pkg.Write(m_square);
            pkg.Write(m_raise); pkg.Write(m_raiseRadius); pkg.Write(m_raisePower); pkg.Write(m_raiseDelta);
            pkg.Write(m_smooth); pkg.Write(m_smoothRadius); pkg.Write(m_smoothPower);
            pkg.Write(m_paintCleared); pkg.Write(m_paintHeightCheck); pkg.Write((int)m_paintType);
            pkg.Write(m_paintRadius); pkg.Write(m_paintStrength);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_levelOffset = pkg.ReadSingle(); m_level = pkg.ReadBool(); m_levelRadius = pkg.ReadSingle(); m_square = pkg.ReadBool();
            m_raise = pkg.ReadBool(); m_raiseRadius = pkg.ReadSingle(); m_raisePower = pkg.ReadSingle(); m_raiseDelta = pkg.ReadSingle();
            m_smooth = pkg.ReadBool(); m_smoothRadius = pkg.ReadSingle(); m_smoothPower = pkg.ReadSingle();
            m_paintCleared = pkg.ReadBool(); m_paintHeightCheck = pkg.ReadBool(); m_paintType = (TerrainModifier.PaintType)pkg.ReadInt();
            m_paintRadius = pkg.ReadSingle(); m_paintStrength = pkg.ReadSingle();
        }
    }

    public Settings m_settings = new Settings();
    public EffectList m_onPlacedEffect = new EffectList();
    public GameObject m_spawnOnPlaced;

    /// <summary>Applies the edit to every zone store under its radius, then removes itself.</summary>
    void Awake()
    {
        var maps = new List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, m_settings.GetRadius() + 0.5f, maps);
        foreach (Heightmap hm in maps)
        {
            if (hm.IsDistantLod) continue;
            TerrainComp tc = hm.GetAndCreateTerrainCompiler();
            if (tc != null) tc.ApplyOperation(this);
        }
        OnPlaced();
        UnityEngine.Object.Destroy(gameObject);
    }

    void OnPlaced()
    {
        m_onPlacedEffect?.Create(transform.position, Quaternion.identity);
        if (m_spawnOnPlaced) UnityEngine.Object.Instantiate(m_spawnOnPlaced, transform.position, Quaternion.identity);
    }
}

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset, ClearVegetation }

    static readonly List<TerrainModifier> s_instances = new List<TerrainModifier>();

    public int m_sortOrder;
    public float m_levelOffset;
    public bool m_level;
    public float m_levelRadius = 2f;
    public bool m_square = true;
    public bool m_smooth;
    public float m_smoothRadius = 2f;
    public float m_smoothPower = 3f;
    public bool m_paintCleared = true;
    public bool m_paintHeightCheck;
    public PaintType m_paintType;
    public float m_paintRadius = 2f;
    public float m_paintStrength = 1f;

    ZNetView m_nview;
    long m_creationTime;

    void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_creationTime = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("timeCreated", 0L) : 0L;
        if (m_creationTime == 0L)
        {
            m_creationTime = ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() * 1000.0) : 0L;
            if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("timeCreated", m_creationTime);
        }
        PokeHeightmaps(true);
    }

    void OnDestroy()
    {
        s_instances.Remove(this);
        PokeHeightmaps(true);
    }

    public static List<TerrainModifier> GetAllInstances() => s_instances;
    public long GetCreationTime() => m_creationTime;

    public float GetRadius()
    {
        float r = 0f;
        if (m_level && m_levelRadius > r) r = m_levelRadius;
        if (m_smooth && m_smoothRadius > r) r = m_smoothRadius;
        if (m_paintCleared && m_paintRadius > r) r = m_paintRadius;
        return r;
    }

    void PokeHeightmaps(bool forceDelay)
    {
        var maps = new List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, GetRadius() + 1f, maps);
        foreach (Heightmap hm in maps) hm.Poke(forceDelay);
    }

    /// <summary>Applies this modifier's level and paint to a heightmap's shown heights and mask.</summary>
    internal void ApplyTo(Heightmap hm, List<float> heights, Color[] paint)
    {
        int w = hm.m_width, n = w + 1;
        Vector3 p = transform.position;
        float r = GetRadius() / hm.m_scale;
        hm.WorldToVertex(p, out int cx, out int cy);
        int ir = Mathf.CeilToInt(r);
        for (int y = cy - ir; y <= cy + ir; y++)
            for (int x = cx - ir; x <= cx + ir; x++)
            {
                if (x < 0 || y < 0 || x > w || y > w) continue;
                float dx = (x - cx) * hm.m_scale, dy = (y - cy) * hm.m_scale;
                float d = m_square ? Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)) : Mathf.Sqrt(dx * dx + dy * dy);
                int i = y * n + x;
                if (m_level && d <= m_levelRadius) heights[i] = p.y + m_levelOffset;
                if (m_paintCleared && d <= m_paintRadius && paint != null)
                    paint[i] = m_paintType == PaintType.Cultivate ? new Color(0f, 1f, 0f, 0f)
                             : m_paintType == PaintType.Paved ? new Color(0f, 0f, 1f, 0f)
                             : m_paintType == PaintType.Reset ? new Color(0f, 0f, 0f, 0f)
                             : new Color(1f, 0f, 0f, 0f);
            }
    }
}
