// Stand-in for the game (not the game): characters that carry an inventory and equipment and swing
// weapons (Humanoid), the attack data of a weapon (Attack), arrows (Projectile) and the looks of a
// body (VisEquipment).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Gives characters an 8 by 4 inventory and slots to equip into, and imitates weapon swings, flying
/// missiles and body looks. Equipping fills a slot and writes the shown items into the network
/// data. A swing damages its victim at once, and a missile moves itself each physics tick, testing
/// characters and the ground height.
/// </summary>
public class Humanoid : Character
{
    [Serializable]
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];

    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_ammoItem;
    protected string m_hairItem = "";
    protected string m_beardItem = "";

    float m_attackReady;

    protected virtual void Start()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetBool("items_given", false)) return;
        zdo.Set("items_given", true);
        GiveDefaultItems();
    }

    void GiveDefaultItems()
    {
        var pick = new List<GameObject>(m_defaultItems ?? new GameObject[0]);
        if (m_randomWeapon != null && m_randomWeapon.Length > 0) pick.Add(m_randomWeapon[UnityEngine.Random.Range(0, m_randomWeapon.Length)]);
        if (m_randomArmor != null && m_randomArmor.Length > 0) pick.Add(m_randomArmor[UnityEngine.Random.Range(0, m_randomArmor.Length)]);
        if (m_randomShield != null && m_randomShield.Length > 0) pick.Add(m_randomShield[UnityEngine.Random.Range(0, m_randomShield.Length)]);
        if (m_randomSets != null && m_randomSets.Length > 0)
        {
            ItemSet set = m_randomSets[UnityEngine.Random.Range(0, m_randomSets.Length)];
            if (set != null && set.m_items != null) pick.AddRange(set.m_items);
        }
        foreach (GameObject prefab in pick)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            if (m_inventory.AddItem(item)) EquipItem(item, false);
        }
    }

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon()) return m_leftItem;
        return null;
    }

    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped;

    /// <summary>
    /// triggerEquipEffects is ignored in this stub, and no equip effect plays; the game's EquipItem
    /// plays one when it is true.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        if (item.m_equipped) return true;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch:
                UnequipItem(m_rightItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Bow:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false);
                if (m_rightItem != null && m_rightItem.IsTwoHanded()) UnequipItem(m_rightItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                UnequipItem(m_helmetItem, false);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                UnequipItem(m_chestItem, false);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                UnequipItem(m_legItem, false);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem, false);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
                UnequipItem(m_ammoItem, false);
                m_ammoItem = item;
                break;
            default:
                return false;
        }
        item.m_equipped = true;
        UpdateVisuals();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
        UpdateVisuals();
    }

    /// <summary>
    /// This stub writes only the right hand and the helmet to the body; the game's version also
    /// sends the left hand, armour, hair and beard.
    /// </summary>
    void UpdateVisuals()
    {
        VisEquipment vis = GetComponent<VisEquipment>();
        if (vis == null) return;
        vis.SetRightItem(m_rightItem != null && m_rightItem.m_dropPrefab != null ? m_rightItem.m_dropPrefab.name : "");
        vis.SetHelmetItem(m_helmetItem != null && m_helmetItem.m_dropPrefab != null ? m_helmetItem.m_dropPrefab.name.GetStableHashCode() : 0);
    }

    /// <summary>
    /// One swing of the current weapon: the given target, or else the nearest enemy in front, takes
    /// the weapon's damage when in reach. A swing that hits no one hits the ground in front.
    /// </summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        // In this stub the damage lands inside this call, with no swing timing. In the game,
        // StartAttack only begins the attack, and the hit comes later, during the attack
        // animation.
        if (IsDead() || Time.time < m_attackReady) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        float reach = weapon != null && weapon.m_shared.m_aiAttackRange > 0f ? weapon.m_shared.m_aiAttackRange : 2f;
        m_attackReady = Time.time + 1f;
        if (m_zanim != null) m_zanim.SetTrigger(secondaryAttack ? "attack_secondary" : "attack");
        Character victim = target;
        if (victim != null && (victim.IsDead() || Reach(victim) > reach + 0.3f)) victim = null;
        if (victim == null)
        {
            float best = reach;
            foreach (Character c in GetAllCharacters())
            {
                if (c == this || c.IsDead() || !BaseAI.IsEnemy(this, c)) continue;
                Vector3 to = c.transform.position - transform.position;
                to.y = 0f;
                if (to.sqrMagnitude > 0.01f && Vector3.Dot(to.normalized, transform.forward) < 0.3f) continue;
                float d = Reach(c);
                if (d <= best) { best = d; victim = c; }
            }
        }
        var hit = new HitData();
        hit.m_damage = weapon != null ? weapon.GetDamage() : new HitData.DamageTypes { m_blunt = 5f };
        hit.m_pushForce = weapon != null ? weapon.m_shared.m_attackForce : 10f;
        hit.m_skill = weapon != null ? weapon.m_shared.m_skillType : Skills.SkillType.None;
        hit.m_toolTier = weapon != null ? weapon.m_shared.m_toolTier : 0;
        hit.SetAttacker(this);
        if (victim != null)
        {
            hit.m_point = victim.GetCenterPoint();
            hit.m_dir = (victim.transform.position - transform.position).normalized;
            victim.Damage(hit);
            return true;
        }
        GameObject spawn = weapon != null ? weapon.m_shared.m_spawnOnHitTerrain : null;
        if (spawn != null)
        {
            Vector3 point = transform.position + transform.forward * Mathf.Min(reach, 1.5f);
            point.y = GroundHeight(point);
            Attack.SpawnOnHitTerrain(point, spawn, this);
        }
        return true;
    }

    float Reach(Character c)
    {
        Vector3 to = c.transform.position - transform.position;
        to.y = 0f;
        return to.magnitude - c.GetRadius() - GetRadius();
    }

    protected override void OnDeath()
    {
        if (IsDead()) return;
        // what the body carried falls to the ground
        Vector3 at = transform.position + Vector3.up;
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
            if (!IsPlayer()) ItemDrop.DropItem(item, item.m_stack, at + UnityEngine.Random.insideUnitSphere * 0.4f, Quaternion.identity);
        if (!IsPlayer()) m_inventory.RemoveAll();
        base.OnDeath();
    }
}

/// <summary>The attack a weapon makes: what it shoots and what it leaves in the ground.</summary>
[Serializable]
public class Attack
{
    public GameObject m_attackProjectile;

    /// <summary>Places the weapon's ground effect (a terrain op, a spark) where a swing hit the ground.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject SpawnOnHitTerrain(Vector3 hitPoint, GameObject prefab, Character character)
    {
        if (prefab == null) return null;
        return UnityEngine.Object.Instantiate(prefab, hitPoint, Quaternion.identity);
    }
}

/// <summary>A flying missile: falls with gravity and hits the first character it passes.</summary>
public class Projectile : MonoBehaviour
{
    public float m_gravity = 5f;
    public float m_ttl = 8f;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_hitWaterEffects = new EffectList();

    Character m_owner;
    Vector3 m_vel;
    HitData m_hitData;
    bool m_launched;

    /// <summary>
    /// hitNoise, item and ammo are ignored in this stub. The game's projectile uses them, for
    /// example for noise and for what it leaves behind.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_hitData = hitData ?? new HitData();
        m_launched = true;
        if (velocity.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(velocity);
    }

    void FixedUpdate()
    {
        if (!m_launched) return;
        float dt = Time.fixedDeltaTime;
        m_ttl -= dt;
        if (m_ttl <= 0f) { Remove(); return; }
        Vector3 from = transform.position;
        m_vel += Vector3.down * m_gravity * dt;
        Vector3 to = from + m_vel * dt;
        // Hits here are tested against each character's centre, radius and height, not against
        // colliders; the game's projectile finds hits with physics casts.
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == m_owner || c.IsDead()) continue;
            Vector3 center = c.GetCenterPoint();
            Vector3 seg = to - from;
            float t = seg.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(center - from, seg) / seg.sqrMagnitude) : 0f;
            Vector3 closest = from + seg * t;
            if ((closest - center).sqrMagnitude > Sq(c.GetRadius() + 0.3f) || Mathf.Abs(closest.y - center.y) > c.GetHeight() * 0.5f + 0.3f) continue;
            m_hitData.m_point = closest;
            m_hitData.m_dir = m_vel.normalized;
            c.Damage(m_hitData);
            m_hitEffects.Create(closest, transform.rotation);
            Remove();
            return;
        }
        transform.position = to;
        if (m_vel.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(m_vel);
        if (to.y < Character.GroundHeight(to))
        {
            m_hitEffects.Create(to, transform.rotation);
            Remove();
        }
    }

    static float Sq(float x) => x * x;

    void Remove()
    {
        m_launched = false;
        ZNetView nv = GetComponent<ZNetView>();
        if (nv != null && nv.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

/// <summary>The looks of a body: model, colours, hair, beard and the items shown. Kept in the ZDO.</summary>
public class VisEquipment : MonoBehaviour
{
    public bool m_isPlayer;
    public bool m_randomModelIndex = true;

    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    ZDO Zdo() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    public void SetModel(int index) => Zdo()?.Set("ModelIndex", index);
    public void SetSkinColor(Vector3 color) => Zdo()?.Set("SkinColor", color);
    public void SetHairColor(Vector3 color) => Zdo()?.Set("HairColor", color);
    public void SetHairItem(int hash) => Zdo()?.Set("HairItem", hash);
    public void SetBeardItem(int hash) => Zdo()?.Set("BeardItem", hash);
    public void SetHelmetItem(int hash) => Zdo()?.Set("HelmetItem", hash);
    public void SetRightItem(string name) => Zdo()?.Set("RightItem", name.Length > 0 ? name.GetStableHashCode() : 0);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomUpdate(float deltaTime, float time) { }

    void Update() => CustomUpdate(Time.deltaTime, Time.time);
}

/// <summary>The saddle of a rideable animal: where the rider sits.</summary>
public class Sadle : MonoBehaviour
{
    public Transform m_attachPoint;
}
