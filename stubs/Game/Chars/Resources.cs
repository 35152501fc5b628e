// Stand-in for the game (not the game): things that are worked for resources. Each keeps its
// health in its ZDO, takes hits through Damage(HitData), and at zero health spawns what it drops
// (ItemDrop objects from its DropTable, a fallen log, a stub) and is destroyed via ZNetScene.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Anything a hit can damage.</summary>
public interface IDestructible
{
    void Damage(HitData hit);
}

/// <summary>A list of prefabs with amounts and chances; GetDropList rolls what actually drops.</summary>
[Serializable]
public class DropTable
{
    [Serializable]
    public class DropData
    {
        public GameObject m_item;
        public int m_stackMin = 1;
        public int m_stackMax = 1;
        public float m_weight = 1f;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public List<GameObject> GetDropList()
    {
        var result = new List<GameObject>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return result;
        if (m_oneOfEach)
        {
            foreach (DropData d in m_drops) Add(result, d);
            return result;
        }
        int n = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        float total = 0f;
        foreach (DropData d in m_drops) total += d.m_weight;
        for (int i = 0; i < n; i++)
        {
            float r = UnityEngine.Random.Range(0f, total);
            foreach (DropData d in m_drops)
            {
                r -= d.m_weight;
                if (r > 0f) continue;
                Add(result, d);
                break;
            }
        }
        return result;
    }

    static void Add(List<GameObject> result, DropData d)
    {
        if (d.m_item == null) return;
        int stack = UnityEngine.Random.Range(d.m_stackMin, d.m_stackMax + 1);
        for (int i = 0; i < stack; i++) result.Add(d.m_item);
    }
}

/// <summary>Shared plumbing of the resource objects.</summary>
static class ResourceUtil
{
    public static float GetHealth(ZNetView nv, string key, float max) =>
        nv != null && nv.IsValid() ? nv.GetZDO().GetFloat(key, max) : max;

    public static void SetHealth(ZNetView nv, string key, float value)
    {
        if (nv != null && nv.IsValid()) nv.GetZDO().Set(key, value);
    }

    /// <summary>Spawns the drops around center; item prefabs stack into one drop object each.</summary>
    public static void Drop(DropTable table, Vector3 center, float spread)
    {
        if (table == null) return;
        var counts = new Dictionary<GameObject, int>();
        foreach (GameObject go in table.GetDropList())
        {
            counts.TryGetValue(go, out int n);
            counts[go] = n + 1;
        }
        foreach (KeyValuePair<GameObject, int> kv in counts)
        {
            ItemDrop item = kv.Key.GetComponent<ItemDrop>();
            if (item != null)
            {
                int left = kv.Value;
                int max = Mathf.Max(1, item.m_itemData.m_shared.m_maxStackSize);
                while (left > 0)
                {
                    int take = Mathf.Min(left, max);
                    ItemDrop.ItemData data = item.m_itemData.Clone();
                    data.m_dropPrefab = kv.Key;
                    ItemDrop.DropItem(data, take, Around(center, spread), Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                    left -= take;
                }
            }
            else
            {
                for (int i = 0; i < kv.Value; i++) UnityEngine.Object.Instantiate(kv.Key, Around(center, spread), Quaternion.identity);
            }
        }
    }

    static Vector3 Around(Vector3 center, float spread)
    {
        Vector2 r = UnityEngine.Random.insideUnitCircle * spread;
        Vector3 p = center + new Vector3(r.x, 0f, r.y);
        p.y = Mathf.Max(center.y, Character.GroundHeight(p) + 0.3f);
        return p;
    }

    public static void Remove(GameObject go)
    {
        ZNetView nv = go.GetComponent<ZNetView>();
        if (nv != null && nv.IsValid() && ZNetScene.instance != null)
        {
            if (!nv.IsOwner()) nv.ClaimOwnership();
            ZNetScene.instance.Destroy(go);
        }
        else UnityEngine.Object.Destroy(go);
    }
}

/// <summary>A standing tree: chopped down it falls as a log and leaves a stub.</summary>
public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 30f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_logPrefab;
    public GameObject m_stubPrefab;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();

    ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null || m_nview == null || !m_nview.IsValid()) return;
        float dmg = hit.m_damage.m_chop;
        if (dmg <= 0f || hit.m_toolTier < m_minToolTier) return;
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        float health = ResourceUtil.GetHealth(m_nview, "health", m_health) - dmg;
        ResourceUtil.SetHealth(m_nview, "health", health);
        if (health > 0f) return;
        m_destroyedEffect.Create(transform.position, transform.rotation, transform);
        ResourceUtil.Drop(m_dropWhenDestroyed, transform.position + Vector3.up, 1f);
        if (m_logPrefab != null)
        {
            Vector3 fall = hit.m_dir;
            fall.y = 0f;
            if (fall.sqrMagnitude < 0.01f) fall = transform.forward;
            Instantiate(m_logPrefab, transform.position + Vector3.up * 0.5f + fall.normalized * 2f, Quaternion.LookRotation(fall.normalized));
        }
        if (m_stubPrefab != null) Instantiate(m_stubPrefab, transform.position, transform.rotation);
        ResourceUtil.Remove(gameObject);
    }
}

/// <summary>A fallen log: chopped up it drops wood (and maybe smaller logs).</summary>
public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_subLogPrefab;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();

    ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null || m_nview == null || !m_nview.IsValid()) return;
        float dmg = hit.m_damage.m_chop;
        if (dmg <= 0f || hit.m_toolTier < m_minToolTier) return;
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        float health = ResourceUtil.GetHealth(m_nview, "health", m_health) - dmg;
        ResourceUtil.SetHealth(m_nview, "health", health);
        if (health > 0f) return;
        m_destroyedEffect.Create(transform.position, transform.rotation, transform);
        ResourceUtil.Drop(m_dropWhenDestroyed, transform.position, 1.5f);
        if (m_subLogPrefab != null) Instantiate(m_subLogPrefab, transform.position, transform.rotation);
        ResourceUtil.Remove(gameObject);
    }
}

/// <summary>A rock in one piece: mined with a pickaxe.</summary>
public class MineRock : MonoBehaviour, IDestructible
{
    public string m_name = "";
    public float m_health = 50f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();

    ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        if (hit == null || m_nview == null || !m_nview.IsValid()) return;
        float dmg = hit.m_damage.m_pickaxe;
        if (dmg <= 0f || hit.m_toolTier < m_minToolTier) return;
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        float health = ResourceUtil.GetHealth(m_nview, "health", m_health) - dmg;
        ResourceUtil.SetHealth(m_nview, "health", health);
        if (health > 0f) return;
        m_destroyedEffect.Create(transform.position, transform.rotation, transform);
        ResourceUtil.Drop(m_dropItems, transform.position + Vector3.up * 0.5f, 1.5f);
        ResourceUtil.Remove(gameObject);
    }
}

/// <summary>A big rock made of parts: every child collider is a part with its own health.</summary>
public class MineRock5 : MonoBehaviour, IDestructible
{
    [Serializable]
    public class HitArea
    {
        public Collider m_collider;
        public float m_health;
    }

    public string m_name = "";
    public float m_health = 50f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();

    ZNetView m_nview;
    List<HitArea> m_hitAreas = new List<HitArea>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hitAreas.Clear();
        Collider[] colliders = GetComponentsInChildren<Collider>();
        for (int i = 0; i < colliders.Length; i++)
        {
            float health = ResourceUtil.GetHealth(m_nview, "health" + i, m_health);
            m_hitAreas.Add(new HitArea { m_collider = colliders[i], m_health = health });
            if (health <= 0f) colliders[i].gameObject.SetActive(false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null || m_nview == null || !m_nview.IsValid()) return;
        float dmg = hit.m_damage.m_pickaxe;
        if (dmg <= 0f || hit.m_toolTier < m_minToolTier) return;
        int index = -1;
        float best = float.MaxValue;
        for (int i = 0; i < m_hitAreas.Count; i++)
        {
            HitArea a = m_hitAreas[i];
            if (a.m_health <= 0f || a.m_collider == null) continue;
            if (hit.m_hitCollider != null && hit.m_hitCollider == a.m_collider) { index = i; break; }
            float d = (a.m_collider.bounds.center - hit.m_point).sqrMagnitude;
            if (d < best) { best = d; index = i; }
        }
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        if (index < 0)
        {
            if (m_hitAreas.Count == 0) DamageWhole(dmg);
            return;
        }
        HitArea area = m_hitAreas[index];
        area.m_health -= dmg;
        ResourceUtil.SetHealth(m_nview, "health" + index, area.m_health);
        if (area.m_health > 0f) return;
        Vector3 at = area.m_collider.bounds.center;
        m_destroyedEffect.Create(at, Quaternion.identity);
        ResourceUtil.Drop(m_dropItems, at, 1f);
        area.m_collider.gameObject.SetActive(false);
        foreach (HitArea a in m_hitAreas) if (a.m_health > 0f) return;
        ResourceUtil.Remove(gameObject);
    }

    void DamageWhole(float dmg)
    {
        float health = ResourceUtil.GetHealth(m_nview, "health", m_health) - dmg;
        ResourceUtil.SetHealth(m_nview, "health", health);
        if (health > 0f) return;
        ResourceUtil.Drop(m_dropItems, transform.position + Vector3.up * 0.5f, 1.5f);
        ResourceUtil.Remove(gameObject);
    }
}

/// <summary>Anything else that breaks: bushes, stumps, small stones.</summary>
public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 10f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_spawnWhenDestroyed;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();

    ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null || m_nview == null || !m_nview.IsValid()) return;
        if (hit.m_toolTier < m_minToolTier) return;
        float dmg = hit.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe;
        if (dmg <= 0f) return;
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        float health = ResourceUtil.GetHealth(m_nview, "health", m_health) - dmg;
        ResourceUtil.SetHealth(m_nview, "health", health);
        if (health > 0f) return;
        m_destroyedEffect.Create(transform.position, transform.rotation, transform);
        ResourceUtil.Drop(m_dropWhenDestroyed, transform.position + Vector3.up * 0.5f, 0.5f);
        if (m_spawnWhenDestroyed != null) Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        ResourceUtil.Remove(gameObject);
    }
}

/// <summary>Something picked by hand (berries, mushrooms): drops its item and regrows after a while.</summary>
public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    /// <summary>0 = never regrows: the object is removed when picked.</summary>
    public float m_respawnTimeMinutes;
    public GameObject m_hideWhenPicked;
    public EffectList m_pickEffector = new EffectList();

    ZNetView m_nview;
    bool m_picked;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) SetPicked(m_nview.GetZDO().GetBool("picked", false));
    }

    void Update()
    {
        if (!m_picked || m_respawnTimeMinutes <= 0f || m_nview == null || !m_nview.IsValid() || ZNet.instance == null) return;
        long pickedAt = m_nview.GetZDO().GetLong("picked_time", 0L);
        double now = ZNet.instance.GetTimeSeconds();
        if (now - pickedAt / 1000.0 < m_respawnTimeMinutes * 60f) return;
        m_nview.GetZDO().Set("picked", false);
        SetPicked(false);
    }

    void SetPicked(bool picked)
    {
        m_picked = picked;
        if (m_hideWhenPicked != null) m_hideWhenPicked.SetActive(!picked);
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked || m_nview == null || !m_nview.IsValid()) return false;
        m_pickEffector.Create(transform.position, Quaternion.identity);
        if (m_itemPrefab != null)
        {
            var table = new DropTable();
            table.m_drops.Add(new DropTable.DropData { m_item = m_itemPrefab, m_stackMin = m_amount, m_stackMax = m_amount });
            ResourceUtil.Drop(table, transform.position + Vector3.up * 0.3f, 0.3f);
        }
        if (m_respawnTimeMinutes <= 0f)
        {
            m_picked = true;
            ResourceUtil.Remove(gameObject);
            return true;
        }
        m_nview.GetZDO().Set("picked", true);
        m_nview.GetZDO().Set("picked_time", (long)(ZNet.instance != null ? ZNet.instance.GetTimeSeconds() * 1000.0 : 0.0));
        SetPicked(true);
        return true;
    }
}

/// <summary>A sapling or crop: after its grow time it turns into one of its grown prefabs.</summary>
public class Plant : MonoBehaviour, IDestructible
{
    public string m_name = "";
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_health = 5f;

    ZNetView m_nview;
    float m_checkTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetLong("plantTime", 0L) == 0L) zdo.Set("plantTime", (long)(ZNet.instance.GetTimeSeconds() * 1000.0));
    }

    void Update()
    {
        m_checkTimer -= Time.deltaTime;
        if (m_checkTimer > 0f) return;
        m_checkTimer = 2f;
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null) return;
        if (m_grownPrefabs == null || m_grownPrefabs.Length == 0) return;
        ZDO zdo = m_nview.GetZDO();
        double planted = zdo.GetLong("plantTime", 0L) / 1000.0;
        // each plant has its own grow time between m_growTime and m_growTimeMax, fixed by its id
        float t = Mathf.Abs(zdo.m_uid.GetHashCode() % 1000) / 1000f;
        float growTime = Mathf.Lerp(m_growTime, Mathf.Max(m_growTime, m_growTimeMax), t);
        // This stub grows the plant once its time has passed, without checking its surroundings,
        // unlike the game, where a plant can stay ungrown because of where it stands.
        if (ZNet.instance.GetTimeSeconds() - planted < growTime) return;
        GameObject grown = m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)];
        if (grown != null) Instantiate(grown, transform.position, transform.rotation);
        ResourceUtil.Remove(gameObject);
    }

    public void Damage(HitData hit)
    {
        if (hit == null || m_nview == null || !m_nview.IsValid()) return;
        float dmg = hit.GetTotalDamage() + hit.m_damage.m_chop;
        if (dmg <= 0f) return;
        float health = ResourceUtil.GetHealth(m_nview, "health", m_health) - dmg;
        ResourceUtil.SetHealth(m_nview, "health", health);
        if (health <= 0f) ResourceUtil.Remove(gameObject);
    }
}
