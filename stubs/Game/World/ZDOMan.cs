// Stand-in for the game (not the game): ZDOMan, ZNet, ZNetPeer, ZRoutedRpc. One local peer that is
// also the server; ZDOs live in memory, indexed by id and by 64 m zone.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;

    const long SessionID = 0x51EEDBEEF1L;
    public static long GetSessionID() => SessionID;

    uint m_nextUid = 1;
    Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    readonly Dictionary<Vector2s, List<ZDO>> m_objectsBySector = new Dictionary<Vector2s, List<ZDO>>();
    readonly Dictionary<ZDO, Vector2s> m_sectorOf = new Dictionary<ZDO, Vector2s>();

    public Action<ZDO> m_onZDODestroyed;

    public ZDOMan() { instance = this; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(SessionID, m_nextUid++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(SessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        AddToSector(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone()) return null;
        return m_objectsByID.TryGetValue(id, out ZDO z) ? z : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.valid) return;
        m_onZDODestroyed?.Invoke(zdo);
        zdo.valid = false;
        m_objectsByID.Remove(zdo.m_uid);
        RemoveFromSector(zdo);
    }

    // ---- zone index
    void AddToSector(ZDO zdo)
    {
        Vector2s s = ZoneSystem.GetZone(zdo.GetPosition());
        if (!m_objectsBySector.TryGetValue(s, out List<ZDO> list)) m_objectsBySector[s] = list = new List<ZDO>();
        list.Add(zdo);
        m_sectorOf[zdo] = s;
    }

    void RemoveFromSector(ZDO zdo)
    {
        if (m_sectorOf.TryGetValue(zdo, out Vector2s s))
        {
            if (m_objectsBySector.TryGetValue(s, out List<ZDO> list)) list.Remove(zdo);
            m_sectorOf.Remove(zdo);
        }
    }

    /// <summary>Called by ZDO.SetPosition: moves the ZDO to its new zone's list.</summary>
    internal void ZDOMoved(ZDO zdo)
    {
        if (!m_sectorOf.TryGetValue(zdo, out Vector2s old)) return;
        Vector2s now = ZoneSystem.GetZone(zdo.GetPosition());
        if (now == old) return;
        RemoveFromSector(zdo);
        AddToSector(zdo);
    }

    /// <summary>Appends the ZDOs of one zone.</summary>
    public void FindObjects(Vector2s sector, List<ZDO> objects)
    {
        if (m_objectsBySector.TryGetValue(sector, out List<ZDO> list)) objects.AddRange(list);
    }

    /// <summary>Appends the distant-flagged ZDOs of one zone.</summary>
    public void FindDistantObjects(Vector2s sector, List<ZDO> objects)
    {
        if (!m_objectsBySector.TryGetValue(sector, out List<ZDO> list)) return;
        foreach (ZDO z in list) if (z.Distant) objects.Add(z);
    }

    /// <summary>
    /// Zones within area.m_near of the sector go to sectorObjects; the distant-flagged ZDOs of the
    /// ring out to area.m_far go to distantSectorObjects (when given).
    /// </summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int near = area != null ? area.m_near : 0;
        int far = area != null ? Math.Max(area.m_far, near) : near;
        for (int dy = -far; dy <= far; dy++)
            for (int dx = -far; dx <= far; dx++)
            {
                var s = new Vector2s(sector.x + dx, sector.y + dy);
                bool inNear = Math.Abs(dx) <= near && Math.Abs(dy) <= near;
                if (inNear) FindObjects(s, sectorObjects);
                else if (distantSectorObjects != null) FindDistantObjects(s, distantSectorObjects);
            }
    }

    /// <summary>Collects every ZDO of the prefab; finishes in one call (returns true).</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        if (index > 0) return true;
        foreach (ZDO z in m_objectsByID.Values) if (z.GetPrefab() == hash) zdos.Add(z);
        index = 1;
        return true;
    }

    /// <summary>Per-frame step, run from ZNet.Update (nothing to send: there is no other peer).</summary>
    internal void Update(float dt) { }
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public Vector3 m_refPos;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public static bool IsSinglePlayer => true;

    public World m_world;
    public SimulationDistance m_simulationDistance = new SimulationDistance(2, 4, false);
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    double m_netTime = 2040.0;
    Vector3 m_referencePosition;

    void Awake()
    {
        instance = this;
        // the server loads its world as it starts
        if (m_world != null) WorldGenerator.Initialize(m_world);
    }

    void OnDestroy() { if (instance == this) instance = null; }

    void Update()
    {
        m_netTime += Time.deltaTime;
        ZDOMan.instance?.Update(Time.deltaTime);
    }

    public bool IsServer() => true;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) { foreach (ZNetPeer p in m_peers) if (p.m_uid == uid) return p; return null; }
    public bool LocalPlayerIsAdminOrHost() => true;
    public string GetWorldName() => m_world != null ? m_world.m_name : "";
    public double GetTimeSeconds() => m_netTime;

    public void SetReferencePosition(Vector3 pos) { m_referencePosition = pos; }
    /// <summary>The local player's position, else the last set reference position.</summary>
    public Vector3 GetReferencePosition()
    {
        Player p = Player.m_localPlayer;
        if (p) return p.transform.position;
        return m_referencePosition;
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public static long Everybody => 0L;

    readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public ZRoutedRpc() { instance = this; }

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;

    /// <summary>The only peer is this one: Everybody and our own id are delivered here.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID != Everybody && targetPeerID != ZDOMan.GetSessionID()) return;
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out Delegate d))
            Call(d, ZDOMan.GetSessionID(), parameters);
    }

    /// <summary>Calls a handler (long sender, args...). ZPackage arguments are rewound for reading.</summary>
    internal static void Call(Delegate d, long sender, object[] parameters)
    {
        parameters = parameters ?? Array.Empty<object>();
        var args = new object[parameters.Length + 1];
        args[0] = sender;
        for (int i = 0; i < parameters.Length; i++)
        {
            object a = parameters[i];
            if (a is ZPackage pkg) a = new ZPackage(pkg.GetArray());
            args[i + 1] = a;
        }
        try { d.DynamicInvoke(args); }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            Debug.LogError("RPC " + d.Method.Name + ": " + e.InnerException);
        }
    }
}
