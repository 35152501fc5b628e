// Stand-in for the game (not the game): living characters. Health lives in the character's ZDO,
// damage goes through RPC_Damage, death runs OnDeath (drops, effects, network destroy). Movement is
// plain: the AI or the player controls move the body over the ground at the character's speed.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        Undead,
        MountainMonsters,
        Dverger,
        TrainingDummy,
    }

    static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    /// <summary>Maximum health at level 1.</summary>
    public float m_health = 10f;
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_crouchSpeed = 2f;
    public float m_swimSpeed = 2f;
    public float m_turnSpeed = 300f;
    public EffectList m_deathEffects = new EffectList();
    public EffectList m_waterEffects = new EffectList();
    public Action m_onDeath;

    protected ZNetView m_nview;
    protected ZSyncAnimation m_zanim;
    protected BaseAI m_baseAI;
    protected Rigidbody m_body;
    protected HitData m_lastHit;

    Vector3 m_currentVel;
    float m_lastMoveTime = -1f;
    bool m_dead;
    // used while the character has no valid ZDO
    float m_localHealth = -1f, m_localMaxHealth = -1f;
    bool m_localTamed;
    int m_level = 1;

    public static List<Character> GetAllCharacters() => s_characters;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_body = GetComponent<Rigidbody>();
        m_baseAI = GetComponent<BaseAI>();
        // the stand-in moves bodies itself; physics only holds the colliders
        if (m_body != null) m_body.isKinematic = true;
        // health is written on the first change; until then it is the maximum (so m_health may
        // still be set after spawning)
        if (m_nview != null && m_nview.IsValid()) m_level = Mathf.Max(1, m_nview.GetZDO().GetInt("level", 1));
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    protected virtual void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float dt)
    {
        if (!m_nview.IsOwner()) return;
        UnderWorldCheck(dt);
        // a move order lasts one step; without a new one the character stands
        if (Time.time - m_lastMoveTime > dt * 1.5f + 0.0001f) m_currentVel = Vector3.zero;
    }

    /// <summary>Puts a character that fell below the ground back on top of it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UnderWorldCheck(float dt)
    {
        Vector3 p = transform.position;
        float ground = GroundHeight(p);
        if (p.y < ground - 1f)
        {
            p.y = ground;
            SetPosition(p);
        }
    }

    internal static float GroundHeight(Vector3 p)
    {
        if (ZoneSystem.instance != null) return ZoneSystem.instance.GetGroundHeight(p);
        return p.y;
    }

    void SetPosition(Vector3 p)
    {
        transform.position = p;
        if (m_body != null) m_body.position = p;
    }

    /// <summary>Moves along dir (flattened) for dt seconds at run or normal speed, following the ground.</summary>
    internal void Move(Vector3 dir, bool run, float dt, bool turn = true)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude < 1e-6f) return;
        dir.Normalize();
        float speed = InLiquid() && IsSwimming() ? m_swimSpeed : run ? m_runSpeed : m_speed;
        Vector3 p = transform.position + dir * speed * dt;
        p.y = GroundHeight(p);
        SetPosition(p);
        if (turn) TurnTowards(dir, dt);
        m_currentVel = dir * speed;
        m_lastMoveTime = Time.time;
    }

    internal void TurnTowards(Vector3 dir, float dt)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude < 1e-6f) return;
        Quaternion want = Quaternion.LookRotation(dir.normalized, Vector3.up);
        transform.rotation = Quaternion.RotateTowards(transform.rotation, want, m_turnSpeed * dt);
    }

    public Vector3 GetVelocity() => m_currentVel;

    public bool IsPlayer() => this is Player;
    public bool IsDead() => m_dead;
    public bool IsBoss() => m_boss;
    public Faction GetFaction() => m_faction;
    public BaseAI GetBaseAI()
    {
        // a brain added after the body (as when a body is rebuilt) is found on first use
        if (m_baseAI == null) m_baseAI = GetComponent<BaseAI>();
        return m_baseAI;
    }
    /// <summary>True while the feet are within a few centimetres of the ground under the character.</summary>
    public bool IsOnGround() => transform.position.y - GroundHeight(transform.position) < 0.1f;

    public bool InWater() => transform.position.y < WaterLevel();
    public bool InLiquid() => InWater();
    public bool IsSwimming() => transform.position.y < WaterLevel() - 1.2f;

    static float WaterLevel() => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : float.MinValue;

    public bool IsTamed()
    {
        if (m_nview != null && m_nview.IsValid()) return m_nview.GetZDO().GetBool("tamed", false);
        return m_localTamed;
    }

    public void SetTamed(bool tamed)
    {
        m_localTamed = tamed;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("tamed", tamed);
    }

    public void SetLevel(int level)
    {
        m_level = Mathf.Max(1, level);
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("level", m_level);
        SetMaxHealth(m_health * m_level);
        SetHealth(GetMaxHealth());
    }

    public float GetMaxHealth()
    {
        if (m_nview != null && m_nview.IsValid()) return m_nview.GetZDO().GetFloat("max_health", m_health * m_level);
        return m_localMaxHealth >= 0f ? m_localMaxHealth : m_health * m_level;
    }

    public void SetMaxHealth(float health)
    {
        m_localMaxHealth = health;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("max_health", health);
        if (GetHealth() > health) SetHealth(health);
    }

    public float GetHealth()
    {
        float max = GetMaxHealth();
        if (m_nview != null && m_nview.IsValid()) return Mathf.Min(max, m_nview.GetZDO().GetFloat("health", max));
        return m_localHealth >= 0f ? Mathf.Min(max, m_localHealth) : max;
    }

    public void SetHealth(float health)
    {
        health = Mathf.Clamp(health, 0f, GetMaxHealth());
        m_localHealth = health;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("health", health);
    }

    public float GetHealthPercentage()
    {
        float max = GetMaxHealth();
        return max > 0f ? GetHealth() / max : 0f;
    }

    /// <summary>
    /// This stub ignores showText, so no floating number appears. The game's Heal shows the healed
    /// amount as floating text when showText is true.
    /// </summary>
    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || IsDead()) return;
        SetHealth(GetHealth() + hp);
    }

    public float GetRadius()
    {
        var cap = GetComponent<CapsuleCollider>();
        return cap != null ? cap.radius : 0.5f;
    }

    public float GetHeight()
    {
        var cap = GetComponent<CapsuleCollider>();
        return cap != null ? cap.height : 1.8f;
    }

    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (GetHeight() * 0.5f);

    /// <summary>A message for this character's player; only the local player shows it.</summary>
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }

    public string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => GetHoverName();

    /// <summary>Takes a hit: the owner applies it through RPC_Damage.</summary>
    public void Damage(HitData hit)
    {
        if (hit == null || m_nview == null || !m_nview.IsValid()) return;
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead() || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_lastHit = hit;
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        Character attacker = hit.GetAttacker();
        BaseAI ai = GetBaseAI();
        if (ai != null) ai.OnDamaged(damage, attacker);
        float health = GetHealth() - damage;
        SetHealth(health);
        if (health <= 0f) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        m_deathEffects.Create(transform.position, transform.rotation, transform);
        m_onDeath?.Invoke();
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    internal void Revive()
    {
        m_dead = false;
        SetHealth(GetMaxHealth());
    }
}

/// <summary>One hit: damage by type, where it landed and who dealt it.</summary>
public class HitData
{
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }
    }

    public enum HitType
    {
        Undefined,
        EnemyHit,
        PlayerHit,
        Fall,
    }

    public DamageTypes m_damage;
    public int m_toolTier;
    public float m_pushForce;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_radius;
    public Collider m_hitCollider;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public ZDOID m_attacker = ZDOID.None;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    public void SetAttacker(Character attacker)
    {
        ZNetView nv = attacker != null ? attacker.GetComponent<ZNetView>() : null;
        m_attacker = nv != null && nv.IsValid() ? nv.GetZDO().m_uid : ZDOID.None;
        m_hitType = attacker == null ? HitType.Undefined : attacker.IsPlayer() ? HitType.PlayerHit : HitType.EnemyHit;
    }

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }
}

/// <summary>Skill kinds; only the kind an item trains is used.</summary>
public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None,
        Axes,
        Pickaxes,
        Bows,
    }
}

/// <summary>What a creature leaves behind when it dies.</summary>
public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();

    void Start()
    {
        Character c = GetComponent<Character>();
        if (c != null) c.m_onDeath += OnDeath;
    }

    void OnDeath()
    {
        if (!enabled) return;
        Vector3 at = transform.position + Vector3.up * 0.5f;
        foreach (Drop d in m_drops)
        {
            if (d == null || d.m_prefab == null || UnityEngine.Random.value > d.m_chance) continue;
            int n = UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1);
            for (int i = 0; i < n; i++)
                Instantiate(d.m_prefab, at + UnityEngine.Random.insideUnitSphere * 0.5f, Quaternion.identity);
        }
    }
}
