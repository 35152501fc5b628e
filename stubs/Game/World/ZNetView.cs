// Stand-in for the game (not the game): ZNetView binds a GameObject to its ZDO; RPCs are delivered locally.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    /// <summary>While true, a new ZNetView does not bind (it removes itself, the object stays local).</summary>
    static bool m_forceDisableInit;
    /// <summary>Set by ZNetScene while it instantiates an object for an existing ZDO.</summary>
    internal static ZDO m_useInitZDO;

    public bool m_persistent = true;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;

    ZDO m_zdo;
    Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    void Awake()
    {
        // a copy made by Instantiate must not share the prefab's handler table
        m_functions = new Dictionary<int, Delegate>();
        if (m_forceDisableInit || ZDOMan.instance == null || ZNetScene.instance == null)
        {
            UnityEngine.Object.Destroy(this);
            return;
        }
        if (m_useInitZDO != null)
        {
            m_zdo = m_useInitZDO;
            m_useInitZDO = null;
            if (m_syncInitialScale)
            {
                Vector3 s = m_zdo.GetVec3(ZDOVars.s_scale, Vector3.zero);
                if (s != Vector3.zero) transform.localScale = s;
            }
        }
        else
        {
            string prefabName = GetPrefabName();
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefabName.GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
            m_zdo.SetOwner(ZDOMan.GetSessionID());
            if (m_syncInitialScale) m_zdo.Set(ZDOVars.s_scale, transform.localScale);
        }
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public string GetPrefabName() => Utils.GetPrefabName(gameObject);

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    internal void ResetZDO() { m_zdo = null; }
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid() && !m_zdo.IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }

    /// <summary>Destroys the object and its ZDO.</summary>
    public void Destroy() { if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject); }

    public void SetLocalScale(Vector3 scale)
    {
        transform.localScale = scale;
        if (IsValid()) m_zdo.Set(ZDOVars.s_scale, scale);
    }

    // ---- RPCs (delivered to this object's own handlers)
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(ZRoutedRpc.Everybody, method, parameters);
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid()) return;
        HandleRPC(method.GetStableHashCode(), ZDOMan.GetSessionID(), parameters);
    }

    internal bool HandleRPC(int hash, long sender, object[] parameters)
    {
        if (!m_functions.TryGetValue(hash, out Delegate d)) return false;
        ZRoutedRpc.Call(d, sender, parameters);
        return true;
    }
}
