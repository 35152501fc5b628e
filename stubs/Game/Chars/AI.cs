// Stand-in for the game (not the game): creature brains. BaseAI moves its character straight over
// the ground (no path search), wanders around its spawn or patrol point and decides who is an
// enemy; MonsterAI picks, chases and hits targets; AnimalAI flees. UpdateAI runs every physics step.
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public enum AggravatedReason
    {
        Damage,
    }

    public float m_viewRange = 30f;
    public float m_hearRange = 10f;
    public float m_randomMoveInterval = 5f;
    public float m_randomMoveRange = 4f;

    protected ZNetView m_nview;
    protected Character m_character;

    Vector3 m_spawnPoint;
    Vector3 m_patrolPoint;
    bool m_patrol;
    float m_randomMoveTimer;
    Vector3 m_randomMoveTarget;
    bool m_hasRandomTarget;
    float m_alertedUntil;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_spawnPoint = transform.position;
        if (m_nview != null && m_nview.IsValid())
        {
            ZDO zdo = m_nview.GetZDO();
            m_spawnPoint = zdo.GetVec3("spawnpoint", m_spawnPoint);
            if (m_nview.IsOwner()) zdo.Set("spawnpoint", m_spawnPoint);
            m_patrol = zdo.GetBool("patrol", false);
            if (m_patrol) m_patrolPoint = zdo.GetVec3("patrolPoint", m_spawnPoint);
        }
    }

    protected virtual void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (m_character == null) m_character = GetComponent<Character>();
        if (m_character == null || m_character.IsDead()) return;
        UpdateAI(Time.fixedDeltaTime);
    }

    /// <summary>One think step; false when this client does not run the creature.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual bool UpdateAI(float dt)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return false;
        return m_character != null && !m_character.IsDead();
    }

    /// <summary>Walks toward point; true once within dist (measured flat).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        if (m_character == null) m_character = GetComponent<Character>();
        if (m_character == null) return true;
        Vector3 to = point - transform.position;
        to.y = 0f;
        float d = to.magnitude;
        if (d <= dist) return true;
        float speed = run ? m_character.m_runSpeed : m_character.m_speed;
        // no overshoot: the last step is cut to end on the circle of radius dist
        float step = Mathf.Min(speed * dt, d - dist + 0.01f);
        m_character.Move(to / d, run, speed > 0f ? step / speed : dt);
        return false;
    }

    protected void MoveTowards(Vector3 dir, bool run)
    {
        if (m_character != null) m_character.Move(dir, run, Time.deltaTime);
    }

    protected void LookAt(Vector3 point)
    {
        if (m_character != null) m_character.TurnTowards(point - transform.position, Time.deltaTime);
    }

    /// <summary>
    /// StopMoving only drops the wander target in this stub, and the character already stands still
    /// once no Move call comes in a step. The game's StopMoving clears the character's move
    /// direction instead.
    /// </summary>
    protected void StopMoving()
    {
        m_hasRandomTarget = false;
    }

    protected void ResetRandomMovement()
    {
        m_randomMoveTimer = 0f;
        m_hasRandomTarget = false;
    }

    protected void SetPatrolPoint(Vector3 point)
    {
        m_patrol = true;
        m_patrolPoint = point;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("patrol", true);
            m_nview.GetZDO().Set("patrolPoint", point);
        }
        ResetRandomMovement();
    }

    public void ResetPatrolPoint()
    {
        m_patrol = false;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("patrol", false);
        ResetRandomMovement();
    }

    /// <summary>Wanders around the patrol point (or the spawn point) within m_randomMoveRange.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void IdleMovement(float dt)
    {
        Vector3 home = m_patrol ? m_patrolPoint : m_spawnPoint;
        m_randomMoveTimer -= dt;
        if (m_randomMoveTimer <= 0f)
        {
            m_randomMoveTimer = UnityEngine.Random.Range(m_randomMoveInterval * 0.5f, m_randomMoveInterval * 1.5f);
            Vector2 r = UnityEngine.Random.insideUnitCircle * m_randomMoveRange;
            m_randomMoveTarget = home + new Vector3(r.x, 0f, r.y);
            m_hasRandomTarget = true;
        }
        if (m_hasRandomTarget && MoveTo(dt, m_randomMoveTarget, 0.5f, false)) m_hasRandomTarget = false;
    }

    public bool IsAlerted() => Time.time < m_alertedUntil;

    /// <summary>
    /// In this stub, alert is a local timer that lasts a fixed 20 seconds and is not written to the
    /// ZDO, so other clients never see it. The game keeps the alert flag in the creature's ZDO.
    /// </summary>
    protected void SetAlerted(bool alert)
    {
        m_alertedUntil = alert ? Time.time + 20f : 0f;
    }

    public bool IsAggravated() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("aggravated", false);

    public void SetAggravated(bool aggro, AggravatedReason reason)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("aggravated", aggro);
        if (aggro) SetAlerted(true);
    }

    public virtual bool HaveTarget() => false;

    /// <summary>Called when the character took damage.</summary>
    internal virtual void OnDamaged(float damage, Character attacker)
    {
        SetAlerted(true);
    }

    /// <summary>
    /// Whether a and b fight each other. Players and tamed creatures are one side. Dverger leave
    /// that side alone until aggravated; creatures of one wild faction keep together; everyone
    /// else is an enemy.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        Character.Faction fa = a.GetFaction(), fb = b.GetFaction();
        bool pa = fa == Character.Faction.Players || a.IsTamed();
        bool pb = fb == Character.Faction.Players || b.IsTamed();
        if (pa && pb) return false;
        if (!pa && !pb && fa == fb) return false;
        if (fa == Character.Faction.Dverger && !pa && pb) return Aggravated(a);
        if (fb == Character.Faction.Dverger && !pb && pa) return Aggravated(b);
        return true;
    }

    static bool Aggravated(Character c)
    {
        BaseAI ai = c.GetBaseAI();
        return ai != null && ai.IsAggravated();
    }
}

public class MonsterAI : BaseAI
{
    public float m_alertRange = 9999f;
    public float m_maxChaseDistance = 0f;
    public bool m_enableHuntPlayer;
    public bool m_attackPlayerObjects = true;
    public bool m_passiveAggresive;
    public float m_fleeIfLowHealth;
    public bool m_fleeIfNotAlerted;
    public bool m_fleeIfHurtWhenTargetCantBeReached = true;
    public bool m_circulateWhileCharging;
    public bool m_afraidOfFire;
    public bool m_avoidFire;

    Character m_targetCreature;
    WearNTear m_targetStatic;
    float m_updateTargetTimer;
    GameObject m_follow;

    public Character GetTargetCreature() => m_targetCreature;
    public override bool HaveTarget() => m_targetCreature != null || m_targetStatic != null;
    public bool IsAggravatable() => m_passiveAggresive;
    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;

    void SetTarget(Character target)
    {
        m_targetCreature = target;
        m_targetStatic = null;
        if (target != null) SetAlerted(true);
    }

    internal override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (attacker == null || attacker == m_character) return;
        if (m_passiveAggresive && attacker.IsPlayer()) SetAggravated(true, AggravatedReason.Damage);
        if (m_targetCreature == null && IsEnemy(m_character, attacker)) SetTarget(attacker);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        Humanoid body = m_character as Humanoid;
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = 2f;
            UpdateTarget(body);
        }
        if (m_targetCreature != null && (m_targetCreature.IsDead() || TooFar(m_targetCreature.transform.position)))
            m_targetCreature = null;
        if (m_targetStatic != null && TooFar(m_targetStatic.transform.position)) m_targetStatic = null;

        if (m_targetCreature != null && m_fleeIfLowHealth > 0f && m_character.GetHealthPercentage() < m_fleeIfLowHealth)
        {
            Vector3 away = transform.position - m_targetCreature.transform.position;
            MoveTowards(away, true);
            return true;
        }
        if (m_targetCreature != null)
        {
            // close in a little inside the weapon's reach, then swing
            float reach = AttackRange(body) + m_targetCreature.GetRadius() + m_character.GetRadius() - 0.3f;
            if (!MoveTo(dt, m_targetCreature.transform.position, reach, true)) return true;
            LookAt(m_targetCreature.transform.position);
            if (body != null) body.StartAttack(m_targetCreature, false);
            return true;
        }
        if (m_targetStatic != null)
        {
            if (!MoveTo(dt, m_targetStatic.transform.position, AttackRange(body) + 1f, true)) return true;
            LookAt(m_targetStatic.transform.position);
            HitStatic(body, dt);
            return true;
        }
        if (m_follow != null)
        {
            Vector3 to = m_follow.transform.position - transform.position;
            to.y = 0f;
            MoveTo(dt, m_follow.transform.position, 3f, to.magnitude > 10f);
            return true;
        }
        IdleMovement(dt);
        return true;
    }

    bool TooFar(Vector3 p)
    {
        float limit = m_maxChaseDistance > 0f ? m_maxChaseDistance : m_viewRange * 2f;
        return Vector3.Distance(p, transform.position) > limit;
    }

    static float AttackRange(Humanoid body)
    {
        ItemDrop.ItemData w = body != null ? body.GetCurrentWeapon() : null;
        return w != null && w.m_shared.m_aiAttackRange > 0f ? w.m_shared.m_aiAttackRange : 2f;
    }

    /// <summary>The nearest enemy in view (alerted: within alert range too); buildings when none.</summary>
    void UpdateTarget(Humanoid body)
    {
        if (m_targetCreature != null) return;
        float range = IsAlerted() ? Mathf.Max(m_viewRange, Mathf.Min(m_alertRange, 200f)) : m_viewRange;
        Character best = null;
        float bestD = range;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == m_character || c.IsDead() || !IsEnemy(m_character, c)) continue;
            if (c is Player p && p.InGhostMode()) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < bestD) { bestD = d; best = c; }
        }
        if (best != null) { SetTarget(best); return; }
        if (!m_attackPlayerObjects || m_character.IsTamed() || m_character.GetFaction() == Character.Faction.Players) return;
        if (m_character.GetFaction() == Character.Faction.Dverger && !IsAggravated()) return;
        WearNTear bestPiece = null;
        float bestPieceD = m_viewRange;
        foreach (WearNTear w in WearNTear.GetAllInstances())
        {
            Piece p = w.GetComponent<Piece>();
            if (p == null || !p.IsPlacedByPlayer()) continue;
            float d = Vector3.Distance(w.transform.position, transform.position);
            if (d < bestPieceD) { bestPieceD = d; bestPiece = w; }
        }
        m_targetStatic = bestPiece;
    }

    float m_staticHitReady;

    void HitStatic(Humanoid body, float dt)
    {
        if (Time.time < m_staticHitReady) return;
        m_staticHitReady = Time.time + 1.5f;
        ItemDrop.ItemData w = body != null ? body.GetCurrentWeapon() : null;
        var hit = new HitData();
        hit.m_damage = w != null ? w.GetDamage() : new HitData.DamageTypes { m_blunt = 10f };
        hit.m_point = m_targetStatic.transform.position;
        hit.m_dir = (m_targetStatic.transform.position - transform.position).normalized;
        hit.m_toolTier = 1;
        hit.SetAttacker(m_character);
        m_targetStatic.Damage(hit);
    }
}

/// <summary>Animals: wander, and run from enemies that come near.</summary>
public class AnimalAI : BaseAI
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        Character threat = null;
        float best = IsAlerted() ? m_viewRange * 1.5f : m_viewRange * 0.5f;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == m_character || c.IsDead() || !IsEnemy(m_character, c)) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < best) { best = d; threat = c; }
        }
        if (threat != null)
        {
            SetAlerted(true);
            MoveTowards(transform.position - threat.transform.position, true);
            return true;
        }
        IdleMovement(dt);
        return true;
    }
}

/// <summary>Marks a creature that can be tamed.</summary>
public class Tameable : MonoBehaviour
{
}
