// Stand-in for the game (not the game): ZNetScene, the prefab registry and the set of live objects
// bound to ZDOs. Each frame it instantiates the ZDOs in the active area around the reference
// position and unloads instances that left it (their ZDOs stay).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();

    Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    readonly List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    readonly List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();
    readonly List<ZNetView> m_tempRemoved = new List<ZNetView>();

    /// <summary>Objects created per frame at most from the near list.</summary>
    public int m_maxCreatedPerFrame = 200;

    void Awake()
    {
        instance = this;
        // The game's content is part of the scene: placeholder prefabs from the content list.
        if (m_prefabs.Count == 0) GameContent.Load(this);
        foreach (GameObject p in m_prefabs) if (p) m_namedPrefabs[p.name.GetStableHashCode()] = p;
        foreach (GameObject p in m_nonNetViewPrefabs) if (p) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // ---- prefabs
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null;

    // ---- instances
    internal void AddInstance(ZDO zdo, ZNetView nview)
    {
        m_instances[zdo] = nview;
        zdo.Created = true;
    }

    internal void RemoveInstance(ZDO zdo, ZNetView nview)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView cur) && (object)cur == nview)
        {
            m_instances.Remove(zdo);
            zdo.Created = false;
        }
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        if (zdo == null) return null;
        return m_instances.TryGetValue(zdo, out ZNetView nv) && nv ? nv : null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        ZNetView nv = FindInstance(zdo);
        return nv ? nv.gameObject : null;
    }

    /// <summary>Destroys the object and its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        if (!go) return;
        ZNetView nv = go.GetComponent<ZNetView>();
        if (nv && nv.GetZDO() != null)
        {
            ZDO zdo = nv.GetZDO();
            RemoveInstance(zdo, nv);
            nv.ResetZDO();
            // The ZDO is destroyed whether or not this session owns it, while the game's
            // ZNetScene.Destroy destroys the ZDO only when the local session is its owner.
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>Instantiates the scene object for an existing ZDO (null if its prefab is unknown).</summary>
    GameObject CreateObject(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid()) return null;
        ZNetView have = FindInstance(zdo);
        if (have) return have.gameObject;
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_useInitZDO = zdo;
        GameObject go;
        try { go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.m_useInitZDO = null; }
        return go;
    }

    // ---- area
    public bool IsAreaReady(Vector3 point)
    {
        ZoneSystem zs = ZoneSystem.instance;
        if (zs == null) return false;
        Vector2s zone = ZoneSystem.GetZone(point);
        // This stub counts only the loaded zone. The game's version also returns false while a ZDO
        // of a known prefab near that zone still has no scene instance.
        return zs.IsZoneLoaded(zone);
    }

    public bool OutsideActiveArea(Vector3 point)
    {
        Vector3 refPos = ZNet.instance != null ? ZNet.instance.GetReferencePosition() : point;
        return !ZoneSystem.InActiveArea(ZoneSystem.GetZone(point), ZoneSystem.GetZone(refPos));
    }

    void Update()
    {
        if (ZNet.instance == null || ZDOMan.instance == null || ZoneSystem.instance == null) return;
        CreateDestroyObjects();
    }

    void CreateDestroyObjects()
    {
        Vector2s zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        ZDOMan.instance.FindSectorObjects(zone, ZoneSystem.instance.m_simulationDistance, m_tempCurrentObjects, m_tempCurrentDistantObjects);
        CreateObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
        RemoveObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
    }

    void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        int created = 0;
        CreateObjectsSorted(currentNearObjects, m_maxCreatedPerFrame, ref created);
        CreateDistantObjects(currentDistantObjects, m_maxCreatedPerFrame, ref created);
    }

    void CreateObjectsSorted(List<ZDO> currentNearObjects, int maxCreatedPerFrame, ref int created)
    {
        if (currentNearObjects.Count == 0) return;
        Vector3 refPos = ZNet.instance.GetReferencePosition();
        var pending = new List<ZDO>();
        ZoneSystem zs = ZoneSystem.instance;
        // an object waits until the ground of its zone is there
        foreach (ZDO z in currentNearObjects)
            if (z != null && z.IsValid() && !z.Created && zs.IsZoneLoaded(z.GetSector())) pending.Add(z);
        pending.Sort((a, b) =>
        {
            int pa = a.Type == ZDO.ObjectType.Terrain ? 0 : a.Type == ZDO.ObjectType.Prioritized ? 1 : 2;
            int pb = b.Type == ZDO.ObjectType.Terrain ? 0 : b.Type == ZDO.ObjectType.Prioritized ? 1 : 2;
            if (pa != pb) return pa.CompareTo(pb);
            return Utils.DistanceSqr(a.GetPosition(), refPos).CompareTo(Utils.DistanceSqr(b.GetPosition(), refPos));
        });
        foreach (ZDO z in pending)
        {
            if (created >= maxCreatedPerFrame) break;
            if (z.Created) continue;
            if (CreateObject(z) != null) created++;
        }
    }

    void CreateDistantObjects(List<ZDO> objects, int maxCreatedPerFrame, ref int created)
    {
        foreach (ZDO z in objects)
        {
            if (created >= maxCreatedPerFrame) break;
            if (z == null || !z.IsValid() || z.Created) continue;
            if (CreateObject(z) != null) created++;
        }
    }

    void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        var keep = new HashSet<ZDO>(currentNearObjects);
        keep.UnionWith(currentDistantObjects);
        m_tempRemoved.Clear();
        foreach (KeyValuePair<ZDO, ZNetView> kv in m_instances)
        {
            if (!kv.Value) { m_tempRemoved.Add(kv.Value); continue; }
            if (!kv.Key.IsValid()) { m_tempRemoved.Add(kv.Value); continue; }
            if (keep.Contains(kv.Key)) continue;
            // an object that moved into the area since its ZDO was last written stays
            if (!OutsideActiveArea(kv.Value.transform.position))
            {
                if (kv.Key.IsOwner()) kv.Key.SetPosition(kv.Value.transform.position);
                continue;
            }
            m_tempRemoved.Add(kv.Value);
        }
        foreach (ZNetView nv in m_tempRemoved)
        {
            if (!nv)
            {
                ZDO dead = null;
                foreach (KeyValuePair<ZDO, ZNetView> kv in m_instances) if ((object)kv.Value == nv) { dead = kv.Key; break; }
                if (dead != null) { m_instances.Remove(dead); dead.Created = false; }
                continue;
            }
            ZDO zdo = nv.GetZDO();
            if (zdo != null) RemoveInstance(zdo, nv);
            nv.ResetZDO();
            // a non-persistent object is gone for good once it leaves the area
            if (zdo != null && !zdo.Persistent && zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
            UnityEngine.Object.Destroy(nv.gameObject);
        }
    }
}
