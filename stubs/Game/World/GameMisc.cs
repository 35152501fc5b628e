// Stand-in for the game (not the game): Game, PlayerProfile, GameCamera, FejdStartup, Utils,
// ZSyncTransform, ZSyncAnimation, ClutterSystem, WaterVolume, Floating, LiquidType, Location,
// SpawnSystem, StaticPhysics, Pathfinding, and the Splatform / Valheim.SettingsGui / GuiUtils names.
using System;
using System.Collections.Generic;
using UnityEngine;

public class PlayerProfile
{
    readonly string m_playerName;
    readonly long m_playerID;
    Vector3 m_logoutPoint;
    bool m_haveLogoutPoint;

    public PlayerProfile(string name)
    {
        m_playerName = name ?? "Viking";
        // The ID is the name's stable hash masked to 31 bits plus one, so it is at least 1 and the
        // same name always gives the same ID; the game's profiles get a generated ID instead.
        m_playerID = ((long)m_playerName.GetStableHashCode() & 0x7fffffffL) + 1L;
    }

    public long GetPlayerID() => m_playerID;
    public string GetName() => m_playerName;
    public void SetLogoutPoint(Vector3 point) { m_logoutPoint = point; m_haveLogoutPoint = true; }
}

public class Game : MonoBehaviour
{
    public static Game instance;

    public PlayerProfile m_playerProfile = new PlayerProfile("Viking");
    float m_saveTimer;
    bool m_shuttingDown;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    void Update()
    {
        m_saveTimer += Time.deltaTime;
        Player p = Player.m_localPlayer;
        if (p && m_saveTimer > 60f)
        {
            m_saveTimer = 0f;
            m_playerProfile.SetLogoutPoint(p.transform.position);
        }
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public void Logout()
    {
        if (m_shuttingDown) return;
        Player p = Player.m_localPlayer;
        if (p) m_playerProfile.SetLogoutPoint(p.transform.position);
        Shutdown();
    }

    void Shutdown()
    {
        // Here shutdown only raises the flag, while the game's shutdown also saves and leaves the
        // world.
        m_shuttingDown = true;
    }

    /// <summary>Asks the (local) server for the closest location; the answer comes back through RPC_DiscoverLocationResponse.</summary>
    public void DiscoverClosestLocation(string name, Vector3 point, string pinName, int pinType, bool showMap = true, bool discoverAll = false)
    {
        ZoneSystem zs = ZoneSystem.instance;
        if (zs == null || !zs.FindClosestLocation(name, point, out ZoneSystem.LocationInstance li)) return;
        // No request reaches a server here: the location comes from the local ZoneSystem, and the
        // response handler is called at once with this session's ID. The game instead sends the
        // request over routed RPC and waits for the reply.
        RPC_DiscoverLocationResponse(ZDOMan.GetSessionID(), pinName, pinType, li.m_position, discoverAll);
    }

    void RPC_DiscoverLocationResponse(long sender, string pinName, int pinType, Vector3 pos, bool discoverAll)
    {
        if (Minimap.instance != null) Minimap.instance.DiscoverLocation(pos, (Minimap.PinType)pinType, pinName, false);
    }
}

/// <summary>The new-world dialog of the start menu.</summary>
public class FejdStartup : MonoBehaviour
{
    /// <summary>The name field of the dialog.</summary>
    public class NameField { public string text { get; set; } = ""; }

    public static FejdStartup instance;

    NameField m_newWorldName = new NameField();
    NameField m_newWorldSeed = new NameField();
    World m_world;

    void Awake() { instance = this; }

    /// <summary>Host entry: fills the dialog and confirms it, as a player would. Returns the new world.</summary>
    public World CreateNewWorld(string name, string seed = "")
    {
        m_newWorldName.text = name ?? "";
        m_newWorldSeed.text = seed ?? "";
        OnNewWorldDone();
        return m_world;
    }

    public void OnNewWorldDone()
    {
        string name = m_newWorldName.text.Trim();
        string seed = m_newWorldSeed.text.Trim();
        if (seed.Length == 0) seed = name;
        m_world = new World(name, seed);
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 8f;
    public float m_height = 1.8f;
    public float m_fov = 65f;
    public float m_nearClipPlane = 0.2f;
    LayerMask m_blockCameraMask;
    Camera m_camera;
    bool m_mouseCapture;

    void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
        m_blockCameraMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    }

    void OnDestroy() { if (instance == this) instance = null; }

    void Update() { UpdateMouseCapture(); }

    /// <summary>Places the camera behind and above the local player, pulled in before walls and ground.</summary>
    void LateUpdate()
    {
        Player p = Player.m_localPlayer;
        if (!p) return;
        Vector3 head = p.transform.position + Vector3.up * m_height;
        Quaternion rot = p.transform.rotation * Quaternion.Euler(15f, 0f, 0f);
        Vector3 back = rot * Vector3.back;
        float dist = Mathf.Clamp(m_distance, m_minDistance, m_maxDistance);
        if (Physics.SphereCast(head, 0.2f, back, out RaycastHit hit, dist, m_blockCameraMask))
            dist = Mathf.Max(0.2f, hit.distance - 0.1f);
        transform.position = head + back * dist;
        transform.rotation = rot;
        if (m_camera != null) m_camera.fieldOfView = m_fov;
    }

    /// <summary>Captures the mouse while playing (no chat input, no menu).</summary>
    void UpdateMouseCapture()
    {
        bool capture = Player.m_localPlayer && !(Chat.instance != null && Chat.instance.HasFocus()) && !Menu.IsVisible();
        if (capture == m_mouseCapture) return;
        m_mouseCapture = capture;
        Cursor.lockState = capture ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible = !capture;
    }
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    public static float DistanceSqr(Vector3 a, Vector3 b) => (a - b).sqrMagnitude;
    public static Camera GetMainCamera() => Camera.main;

    /// <summary>The object's name without the "(Clone)" suffix and anything after it.</summary>
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }

    public static string GetPrefabName(GameObject go) => GetPrefabName(go.name);
}

/// <summary>Keeps the owner's transform written into the object's ZDO (position, rotation, scale).</summary>
public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncScale;

    ZNetView m_nview;

    void Awake() { m_nview = GetComponent<ZNetView>(); }

    void FixedUpdate() { CustomFixedUpdate(Time.fixedDeltaTime); }
    void LateUpdate() { CustomLateUpdate(Time.deltaTime); }

    /// <summary>
    /// The body is empty here, so non-owners jump straight to the ZDO's values in CustomLateUpdate,
    /// whereas the game smooths them in this step.
    /// </summary>
    public void CustomFixedUpdate(float dt) { }

    public void CustomLateUpdate(float dt)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner())
        {
            if (m_syncPosition) zdo.SetPosition(transform.position);
            if (m_syncRotation) zdo.SetRotation(transform.rotation);
            if (m_syncScale) zdo.Set(ZDOVars.s_scale, transform.localScale);
        }
        else
        {
            if (m_syncPosition) transform.position = zdo.GetPosition();
            if (m_syncRotation) transform.rotation = zdo.GetRotation();
        }
    }
}

/// <summary>Animator parameters stored in the ZDO, so every peer animates alike.</summary>
public class ZSyncAnimation : MonoBehaviour
{
    ZNetView m_nview;
    Animator m_animator;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponentInChildren<Animator>();
    }

    void FixedUpdate() { CustomFixedUpdate(Time.fixedDeltaTime); }
    public void CustomFixedUpdate(float dt) { }

    public void SetTrigger(string name)
    {
        // Triggers reach only the local animator and, unlike SetBool values, are not written to
        // the ZDO; in the game, triggers are shared with other peers.
        if (m_animator != null) m_animator.SetTrigger(name);
    }

    public void SetBool(string name, bool value)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("anim_" + name, value);
        if (m_animator != null) m_animator.SetBool(name, value);
    }
}

/// <summary>Grass and small clutter around the camera (no art here: only the list of kinds).</summary>
public class ClutterSystem : MonoBehaviour
{
    public enum Quality { Off, Low, Med, High }

    [Serializable]
    public class Clutter
    {
        public string m_name = "";
        public bool m_enabled = true;
        public Heightmap.Biome m_biome;
        public bool m_instanced;
        public GameObject m_prefab;
        public int m_amount = 80;
        public bool m_onUncleared = true;
        public bool m_onCleared;
        public float m_minVegetation;
        public float m_maxVegetation;
        public float m_scaleMin = 1f;
        public float m_scaleMax = 1f;
        public float m_maxTilt = 18f;
        public float m_minTilt;
        public float m_maxAlt = 1000f;
        public float m_minAlt = 0.5f;
        public bool m_snapToWater;
        public bool m_terrainTilt;
        public float m_randomOffset;
        public float m_minOceanDepth;
        public float m_maxOceanDepth;
        public bool m_inForest;
        public float m_forestTresholdMin;
        public float m_forestTresholdMax = 1f;
        public float m_fractalScale;
        public float m_fractalOffset;
        public float m_fractalTresholdMin = 0.5f;
        public float m_fractalTresholdMax = 1f;
    }

    public static ClutterSystem instance;

    public List<Clutter> m_clutter = new List<Clutter>();
    public float m_grassPatchSize = 8f;
    public float m_distance = 40f;
    public float m_amountScale = 1f;
    Quality m_quality = Quality.High;
    readonly HashSet<Vector2Int> m_resetPatches = new HashSet<Vector2Int>();

    void Awake()
    {
        instance = this;
        // the game's grass kinds (no art: the prefab stays empty)
        if (m_clutter.Count == 0)
        {
            m_clutter.Add(new Clutter { m_name = "grass green", m_biome = Heightmap.Biome.Meadows, m_scaleMin = 0.8f, m_scaleMax = 1.2f });
            m_clutter.Add(new Clutter { m_name = "grass forest", m_biome = Heightmap.Biome.BlackForest, m_scaleMin = 0.7f, m_scaleMax = 1f });
            m_clutter.Add(new Clutter { m_name = "heath grass", m_biome = Heightmap.Biome.Plains, m_scaleMin = 0.6f, m_scaleMax = 1f });
        }
    }
    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Marks the grass patches within radius of center for rebuilding.</summary>
    public void ResetGrass(Vector3 center, float radius)
    {
        float s = Mathf.Max(1f, m_grassPatchSize);
        int r = Mathf.Min(Mathf.CeilToInt(radius / s), 64);
        int cx = Mathf.FloorToInt(center.x / s), cz = Mathf.FloorToInt(center.z / s);
        for (int z = cz - r; z <= cz + r; z++)
            for (int x = cx - r; x <= cx + r; x++)
                m_resetPatches.Add(new Vector2Int(x, z));
    }

    public void ClearAll() { m_resetPatches.Clear(); }

    /// <summary>
    /// Marked patches are dropped at the end of every frame and nothing is rebuilt, so ResetGrass
    /// has no lasting effect here, unlike the game, which regenerates those patches.
    /// </summary>
    void LateUpdate() { m_resetPatches.Clear(); }
}

public enum LiquidType { Water, Tar, All = 10 }

/// <summary>A body of water: the sea of one zone (or a lake/river the plugin builds).</summary>
public class WaterVolume : MonoBehaviour
{
    static readonly List<WaterVolume> s_instances = new List<WaterVolume>();
    public static List<WaterVolume> Instances => s_instances;

    public MeshRenderer m_waterSurface;
    public Heightmap m_heightmap;
    public float m_forceDepth = -1f;
    public bool m_useGlobalWind = true;
    Collider m_collider;

    void Awake()
    {
        s_instances.Add(this);
        if (m_collider == null) m_collider = GetComponent<Collider>();
    }

    void OnDestroy() { s_instances.Remove(this); }

    /// <summary>Sea volume of a zone: a trigger box under the sea level over the whole zone.</summary>
    internal void Setup(Heightmap hm, float level)
    {
        m_heightmap = hm;
        gameObject.layer = LayerMask.NameToLayer("Water");
        var surface = new GameObject("WaterSurface");
        surface.transform.SetParent(transform, false);
        surface.transform.position = new Vector3(transform.position.x, level, transform.position.z);
        m_waterSurface = surface.AddComponent<MeshRenderer>();
        m_waterSurface.sharedMaterial = new Material(Shader.Find("Standard")) { name = "Water" };
        var box = gameObject.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = new Vector3(64f, 60f, 64f);
        box.center = new Vector3(0f, -30f, 0f);
        m_collider = box;
    }

    /// <summary>Height of the water surface at point (flat water, no waves).</summary>
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f)
    {
        // The point and waveFactor are ignored: the height is the surface object's y, or the
        // volume's own y when there is no surface, whereas the game adds the wave height at the
        // point.
        return m_waterSurface != null ? m_waterSurface.transform.position.y : transform.position.y;
    }

    internal bool Contains(Vector3 p)
    {
        if (m_collider != null) { Bounds b = m_collider.bounds; return p.x >= b.min.x && p.x <= b.max.x && p.z >= b.min.z && p.z <= b.max.z; }
        return Mathf.Abs(p.x - transform.position.x) <= 32f && Mathf.Abs(p.z - transform.position.z) <= 32f;
    }

    internal static WaterVolume At(Vector3 p)
    {
        WaterVolume best = null;
        foreach (WaterVolume wv in s_instances)
            if (wv != null && wv.isActiveAndEnabled && wv.Contains(p) && (best == null || wv.m_heightmap == null)) best = wv;
        return best;
    }
}

public static class Floating
{
    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut)
    {
        if (previousAndOut == null || !previousAndOut.Contains(p)) previousAndOut = WaterVolume.At(p);
        return previousAndOut != null ? previousAndOut.GetWaterSurface(p) : -10000f;
    }
}

public class Location : MonoBehaviour
{
    static readonly List<Location> s_allLocations = new List<Location>();

    public bool m_noBuild = true;
    public float m_exteriorRadius = 10f;

    void Awake() { s_allLocations.Add(this); }
    void OnDestroy() { s_allLocations.Remove(this); }

    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (Location l in s_allLocations)
            if (l.m_noBuild && Utils.DistanceXZ(l.transform.position, point) < l.m_exteriorRadius) return true;
        return false;
    }
}

/// <summary>One per zone in the game; spawns creatures. Here it only tracks zone ownership.</summary>
public class SpawnSystem : MonoBehaviour
{
    static readonly List<SpawnSystem> m_instances = new List<SpawnSystem>();
    ZNetView m_nview;

    void Awake() { m_instances.Add(this); m_nview = GetComponent<ZNetView>(); }
    void OnDestroy() { m_instances.Remove(this); }
}

/// <summary>Puts a loose object down on the ground once, then stays quiet.</summary>
public class StaticPhysics : MonoBehaviour
{
    public bool m_fall = true;
    bool m_falling = true;

    void Update()
    {
        if (!m_fall || !m_falling) return;
        m_falling = false;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(transform.position, out float h) && transform.position.y > h)
        {
            Vector3 p = transform.position;
            p.y = h;
            transform.position = p;
        }
    }
}

/// <summary>Path finding on the ground: straight steps that avoid water and steep slopes.</summary>
public class Pathfinding : MonoBehaviour
{
    public enum AgentType { None, Humanoid, TrollSize, HugeSize, HorseSize, HumanoidNoSwim, HumanoidAvoidWater, Fish, BigFish, GoblinBruteSize, HumanoidBigNoSwim, Abomination, SeekerQueen }

    public static Pathfinding instance;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    void Update() { }

    /// <summary>Fills path with ground points from..to every 2 m; false when the way crosses deep water or cliffs.</summary>
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePath = false)
    {
        path.Clear();
        ZoneSystem zs = ZoneSystem.instance;
        float dist = Utils.DistanceXZ(from, to);
        // Straight samples every 2 m in XZ stand in for the game's navmesh search. For a 9 m trip,
        // steps is 5, and with cleanup only samples 4 and 5 are kept (every fourth one and the
        // last).
        int steps = Mathf.Max(1, Mathf.CeilToInt(dist / 2f));
        float lastH = from.y;
        for (int i = 1; i <= steps; i++)
        {
            Vector3 p = Vector3.Lerp(from, to, (float)i / steps);
            if (zs != null && zs.GetGroundHeight(p, out float h))
            {
                if (h < zs.m_waterLevel - 1f && agentType != AgentType.Fish) { return !requireFullPath && path.Count > 0; }
                if (i > 1 && Mathf.Abs(h - lastH) > 2f) { return !requireFullPath && path.Count > 0; }
                p.y = h;
                lastH = h;
            }
            if (!cleanup || i == steps || i % 4 == 0) path.Add(p);
        }
        return true;
    }
}

namespace Splatform
{
    public struct PlatformUserID : IEquatable<PlatformUserID>
    {
        public readonly string m_platform;
        public readonly string m_userID;
        public PlatformUserID(string platform, string userID) { m_platform = platform ?? ""; m_userID = userID ?? ""; }
        public bool Equals(PlatformUserID o) => m_platform == o.m_platform && m_userID == o.m_userID;
        public override bool Equals(object o) => o is PlatformUserID p && Equals(p);
        public override int GetHashCode() => (m_platform + "_" + m_userID).GetHashCode();
        public override string ToString() => m_platform + "_" + m_userID;
    }

    public class PlatformUser
    {
        public PlatformUserID PlatformUserID { get; }
        public string DisplayName { get; }
        public PlatformUser(PlatformUserID id, string name) { PlatformUserID = id; DisplayName = name; }
    }

    public class DistributionPlatformInfo
    {
        public PlatformUser LocalUser { get; internal set; } = new PlatformUser(new PlatformUserID("Local", "1"), "Viking");
    }

    public static class PlatformManager
    {
        public static DistributionPlatformInfo DistributionPlatform { get; } = new DistributionPlatformInfo();
    }
}

namespace Valheim.SettingsGui
{
    /// <summary>Placeholder: src imports this namespace without using a member of it.</summary>
    internal static class SettingsGuiNamespace { }
}

namespace GuiUtils
{
    /// <summary>Placeholder: src imports this namespace without using a member of it.</summary>
    internal static class GuiUtilsNamespace { }
}
