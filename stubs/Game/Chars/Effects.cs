// Stand-in for the game (not the game): effects. An EffectList instantiates its effect prefabs at
// a place; smoke rises from fires and fades; small marker components the plugin looks for on
// effect and light objects.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
        public bool m_randomRotation;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Spawns every enabled effect at basePos; attached ones follow baseParent.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null) continue;
            Quaternion rot = e.m_randomRotation ? UnityEngine.Random.rotation : baseRot;
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, rot);
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            if (e.m_scale) go.transform.localScale = go.transform.localScale * scale;
            made.Add(go);
        }
        return made.ToArray();
    }
}

/// <summary>Removes its object after m_timeout seconds.</summary>
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;

    void Update()
    {
        m_timeout -= Time.deltaTime;
        if (m_timeout > 0f) return;
        ZNetView nv = GetComponent<ZNetView>();
        if (nv != null && nv.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

/// <summary>One puff of smoke: rises, slows down and goes away after its time.</summary>
public class Smoke : MonoBehaviour
{
    static readonly List<Smoke> s_smoke = new List<Smoke>();

    public Vector3 m_vel = Vector3.up;
    public float m_ttl = 10f;

    float m_time;

    internal static int Count => s_smoke.Count;

    void Awake() => s_smoke.Add(this);
    void OnDestroy() => s_smoke.Remove(this);

    void Update() => CustomUpdate(Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void CustomUpdate(float deltaTime)
    {
        m_time += deltaTime;
        transform.position += m_vel * deltaTime;
        m_vel *= Mathf.Max(0f, 1f - 0.2f * deltaTime);
        if (m_time > m_ttl) Destroy(gameObject);
    }
}

/// <summary>Lets smoke puffs rise from a chimney or fire while enabled.</summary>
public class SmokeSpawner : MonoBehaviour
{
    const int MaxSmoke = 200;

    public GameObject m_smokePrefab;
    public float m_interval = 0.5f;

    float m_timer;

    void Update()
    {
        m_timer -= Time.deltaTime;
        if (m_timer > 0f) return;
        m_timer = m_interval;
        if (m_smokePrefab == null || Smoke.Count >= MaxSmoke) return;
        Instantiate(m_smokePrefab, transform.position, Quaternion.identity);
    }
}

/// <summary>Marks a sound effect object.</summary>
public class ZSFX : MonoBehaviour
{
}

/// <summary>Marks a flickering light.</summary>
public class LightFlicker : MonoBehaviour
{
}

/// <summary>Marks a light that fades out with distance.</summary>
public class LightLod : MonoBehaviour
{
}
