// Stand-in for the game (not the game): ZoneSystem. The world is cut into 64 m zones. Around the
// reference position it keeps heightmaps (the ground) and, the first time a zone comes into the
// active area, generates it: its vegetation is spawned from m_vegetation. It also holds the world's
// global keys and the location list.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SimulationDistance
{
    /// <summary>Zones around the reference zone whose objects are live.</summary>
    public int m_near;
    /// <summary>Zones around the reference zone whose distant-flagged objects are live.</summary>
    public int m_far;
    public bool m_classic;
    public SimulationDistance(int near, int far, bool classic) { m_near = near; m_far = far; m_classic = classic; }
}

public class ZoneSystem : MonoBehaviour
{
    public class ZoneVegetation
    {
        public string m_name = "";
        public GameObject m_prefab;
        public bool m_enable = true;
        public float m_min;
        public float m_max = 10f;
        public Heightmap.Biome m_biome;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_minTilt;
        public float m_maxTilt = 90f;
        public float m_scaleMin = 1f;
        public float m_scaleMax = 1f;
        public bool m_inForest;
        public float m_forestTresholdMin;
        public float m_forestTresholdMax = 1f;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public float m_groupRadius;
    }

    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_name = "";
        public string m_prefabName = "";
        public Heightmap.Biome m_biome;
        public int m_quantity = 1;
        public float m_minDistance;
        public float m_maxDistance = 10000f;
        public float m_exteriorRadius = 10f;
        public float m_interiorRadius;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public const float ZoneSize = 64f;

    public static ZoneSystem instance;

    public float m_waterLevel = 30f;
    public float m_zoneSize = ZoneSize;
    public SimulationDistance m_simulationDistance = new SimulationDistance(2, 4, false);
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();

    HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    readonly Dictionary<Vector2s, GameObject> m_zones = new Dictionary<Vector2s, GameObject>();
    readonly HashSet<string> m_globalKeys = new HashSet<string>();
    bool m_locationsGenerated;

    public bool LocationsGenerated => m_locationsGenerated;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    void Start()
    {
        GenerateLocations();
    }

    void Update()
    {
        if (ZNet.instance == null) return;
        // The stub runs this zone update on every frame, while the game's ZoneSystem runs its zone
        // update on a short timer instead.
        CreateLocalZones(ZNet.instance.GetReferencePosition());
    }

    // ---------------------------------------------------------------- zones
    public static Vector2s GetZone(Vector3 point)
    {
        return new Vector2s(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));
    }

    public static Vector3 GetZonePos(Vector2s zone) => new Vector3(zone.x * ZoneSize, 0f, zone.y * ZoneSize);

    static int NearArea => instance != null ? instance.m_simulationDistance.m_near : 2;

    /// <summary>True when the zone lies within the active (near) area around refCenterZone.</summary>
    public static bool InActiveArea(Vector2s zone, Vector2s refCenterZone)
    {
        int n = NearArea;
        return Math.Abs(zone.x - refCenterZone.x) <= n && Math.Abs(zone.y - refCenterZone.y) <= n;
    }

    /// <summary>A zone is loaded while its heightmap exists.</summary>
    public bool IsZoneLoaded(Vector2s zone) => m_zones.ContainsKey(zone);
    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));

    /// <summary>
    /// Makes the heightmaps of the near area plus one ring exist around point, generates zones of
    /// the near area that never were, and unloads heightmaps far outside.
    /// </summary>
    public void CreateLocalZones(Vector3 point)
    {
        if (WorldGenerator.instance == null) return;
        Vector2s center = GetZone(point);
        int n = NearArea + 1;
        // This loop creates every missing heightmap of the area in one call, whereas the game
        // creates at most one new local zone per update.
        for (int dy = -n; dy <= n; dy++)
            for (int dx = -n; dx <= n; dx++)
                LoadZone(new Vector2s(center.x + dx, center.y + dy));
        int near = NearArea;
        for (int dy = -near; dy <= near; dy++)
            for (int dx = -near; dx <= near; dx++)
            {
                var z = new Vector2s(center.x + dx, center.y + dy);
                if (!m_generatedZones.Contains(z)) SpawnZone(z);
            }
        List<Vector2s> far = null;
        foreach (Vector2s z in m_zones.Keys)
            if (Math.Abs(z.x - center.x) > n + 1 || Math.Abs(z.y - center.y) > n + 1) (far ?? (far = new List<Vector2s>())).Add(z);
        if (far != null)
            foreach (Vector2s z in far)
            {
                UnityEngine.Object.Destroy(m_zones[z]);
                m_zones.Remove(z);
            }
    }

    /// <summary>Creates the zone's ground (heightmap with its water volume) if missing.</summary>
    public void LoadZone(Vector2s zone)
    {
        if (m_zones.ContainsKey(zone)) return;
        Vector3 pos = GetZonePos(zone);
        var root = new GameObject("Zone " + zone.x + "," + zone.y);
        root.transform.position = pos;
        root.AddComponent<Heightmap>();
        var water = new GameObject("WaterVolume");
        water.transform.SetParent(root.transform, false);
        water.transform.position = new Vector3(pos.x, m_waterLevel, pos.z);
        var wv = water.AddComponent<WaterVolume>();
        wv.Setup(root.GetComponent<Heightmap>(), m_waterLevel);
        m_zones[zone] = root;
    }

    /// <summary>First generation of a zone: spawns its vegetation (deterministic per world and zone).</summary>
    void SpawnZone(Vector2s zone)
    {
        m_generatedZones.Add(zone);
        WorldGenerator wg = WorldGenerator.instance;
        if (wg == null || ZNetScene.instance == null) return;
        Vector3 center = GetZonePos(zone);
        // the zone's controller object (its spawn system)
        GameObject ctrl = ZNetScene.instance.GetPrefab("_ZoneCtrl");
        if (ctrl != null)
        {
            var cp = center;
            cp.y = GetGroundHeight(center);
            UnityEngine.Object.Instantiate(ctrl, cp, Quaternion.identity);
        }
        // Placement here draws from System.Random with the stub's own seed mix. The positions,
        // counts and scales it gives therefore do not match where the game puts vegetation for the
        // same world.
        var rnd = new System.Random(unchecked(wg.GetSeed() * 31 + zone.x * 73856093 ^ zone.y * 19349663));
        foreach (ZoneVegetation v in m_vegetation)
        {
            if (!v.m_enable || v.m_prefab == null) continue;
            float amount = v.m_min + (float)rnd.NextDouble() * Mathf.Max(0f, v.m_max - v.m_min);
            int count = (int)amount + (rnd.NextDouble() < amount - (int)amount ? 1 : 0);
            for (int i = 0; i < count; i++)
            {
                float x = center.x + ((float)rnd.NextDouble() - 0.5f) * ZoneSize;
                float z = center.z + ((float)rnd.NextDouble() - 0.5f) * ZoneSize;
                float yaw = (float)rnd.NextDouble() * 360f;
                float scale = Mathf.Lerp(v.m_scaleMin, v.m_scaleMax, (float)rnd.NextDouble());
                var p = new Vector3(x, 0f, z);
                // Only biome, altitude, tilt and forest factor decide placement in this stub. The
                // game's vegetation rules also check more, such as terrain delta and blocking
                // objects.
                if ((wg.GetBiome(p) & v.m_biome) == 0) continue;
                if (!GetGroundData(ref p, out Vector3 normal)) continue;
                float alt = p.y - m_waterLevel;
                if (alt < v.m_minAltitude || alt > v.m_maxAltitude) continue;
                float tilt = Vector3.Angle(Vector3.up, normal);
                if (tilt < v.m_minTilt || tilt > v.m_maxTilt) continue;
                if (v.m_inForest)
                {
                    float f = WorldGenerator.GetForestFactor(p);
                    if (f < v.m_forestTresholdMin || f > v.m_forestTresholdMax) continue;
                }
                GameObject go = UnityEngine.Object.Instantiate(v.m_prefab, p, Quaternion.Euler(0f, yaw, 0f));
                if (scale != 1f)
                {
                    ZNetView nv = go.GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid()) nv.SetLocalScale(Vector3.one * scale);
                    else go.transform.localScale = Vector3.one * scale;
                }
            }
        }
        // Generating a zone here only marks its location instance as placed and spawns nothing for
        // it, unlike the game, which instantiates the location in the zone.
        foreach (KeyValuePair<Vector2s, LocationInstance> kv in new List<KeyValuePair<Vector2s, LocationInstance>>(m_locationInstances))
            if (kv.Key == zone && !kv.Value.m_placed)
            {
                LocationInstance li = kv.Value;
                li.m_placed = true;
                m_locationInstances[zone] = li;
            }
    }

    // ---------------------------------------------------------------- locations
    /// <summary>Places the instances of every enabled location on land of its biome (one per zone at most).</summary>
    void GenerateLocations()
    {
        WorldGenerator wg = WorldGenerator.instance;
        if (wg == null) return;
        m_locationInstances.Clear();
        var rnd = new System.Random(wg.GetSeed() ^ 0x10CA7);
        foreach (ZoneLocation loc in m_locations)
        {
            if (!loc.m_enable) continue;
            int placed = 0;
            for (int tries = 0; tries < 2000 && placed < loc.m_quantity; tries++)
            {
                float a = (float)rnd.NextDouble() * Mathf.PI * 2f;
                float d = Mathf.Lerp(loc.m_minDistance, loc.m_maxDistance, (float)rnd.NextDouble());
                Vector2s zone = GetZone(new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d));
                if (m_locationInstances.ContainsKey(zone)) continue;
                Vector3 p = GetZonePos(zone);
                if (loc.m_biome != Heightmap.Biome.None && (wg.GetBiome(p) & loc.m_biome) == 0) continue;
                p.y = wg.GetHeight(p.x, p.z);
                if (p.y < m_waterLevel + 1f) continue;
                m_locationInstances[zone] = new LocationInstance { m_location = loc, m_position = p, m_placed = m_generatedZones.Contains(zone) };
                placed++;
            }
        }
        m_locationsGenerated = true;
    }

    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        closest = default;
        float best = float.MaxValue;
        foreach (LocationInstance li in m_locationInstances.Values)
        {
            if (li.m_location == null || (li.m_location.m_prefabName != name && li.m_location.m_name != name)) continue;
            float d = Vector3.Distance(li.m_position, point);
            if (d < best) { best = d; closest = li; }
        }
        return best < float.MaxValue;
    }

    // ---------------------------------------------------------------- ground
    /// <summary>Ground height from the loaded heightmaps, else from the generator.</summary>
    public float GetGroundHeight(Vector3 p)
    {
        if (Heightmap.GetHeight(p, out float h)) return h;
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : m_waterLevel;
    }

    /// <summary>Ground height where a heightmap is loaded.</summary>
    public bool GetGroundHeight(Vector3 p, out float height) => Heightmap.GetHeight(p, out height);

    /// <summary>Sets p.y to the ground and gives its normal; false where no heightmap is loaded.</summary>
    public bool GetGroundData(ref Vector3 p, out Vector3 normal)
    {
        normal = Vector3.up;
        if (!Heightmap.GetHeight(p, out float h)) return false;
        Heightmap.GetHeight(p + new Vector3(0.5f, 0f, 0f), out float hx);
        Heightmap.GetHeight(p + new Vector3(0f, 0f, 0.5f), out float hz);
        normal = Vector3.Cross(new Vector3(0f, hz - h, 0.5f), new Vector3(0.5f, hx - h, 0f)).normalized;
        p.y = h;
        return true;
    }

    // ---------------------------------------------------------------- global keys
    public List<string> GetGlobalKeys() => new List<string>(m_globalKeys);
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);

    public void SetGlobalKey(string name)
    {
        if (m_globalKeys.Add(name)) SendGlobalKeys();
    }

    public void RemoveGlobalKey(string name)
    {
        if (m_globalKeys.Remove(name)) SendGlobalKeys();
    }

    /// <summary>The server sends its key list to every peer; here that is this peer.</summary>
    void SendGlobalKeys() => RPC_GlobalKeys(ZDOMan.GetSessionID(), new List<string>(m_globalKeys));

    void RPC_GlobalKeys(long sender, List<string> keys)
    {
        m_globalKeys.Clear();
        foreach (string k in keys) m_globalKeys.Add(k);
    }
}
