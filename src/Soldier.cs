/*
 * Turns a game character into a player-commanded soldier. Awake reads the soldier's saved kind,
 * post, order point and patrol legs from its network object and tunes the AI, and
 * OnEnable/OnDisable keep the static registries current. On the owning client, Update runs every
 * half second. A tower archer only holds its post and shoots. Any other soldier re-targets its
 * chase, returns from a defence, swings at enemy pieces, walks patrol legs, leaves when its
 * barracks is gone, and heals. Movement reaches the AI through Idle, which looks the soldier up in
 * ByAI and steers it with Approach. Orders set by MoveTo, Patrol, Attack and ClearOrders are
 * persisted by SaveOrder, so Awake can restore them after a reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    public class Soldier : MonoBehaviour
    {
        /// <summary>
        /// Holds every enabled soldier: OnEnable adds it and OnDisable removes it.
        /// </summary>
        public static readonly List<Soldier> All = new List<Soldier>();
        /// <summary>
        /// The Humanoid bodies of the enabled soldiers. NearestEnemy skips these, so soldiers never
        /// pick one another as targets.
        /// </summary>
        public static readonly HashSet<Character> Bodies = new HashSet<Character>();

        public MonsterAI AI;
        public Humanoid Hum;
        public bool Archer; // als Schütze auf dem Turm
        /// <summary>
        /// Awake clamps this to 0..4 and forces it to 0 for tower archers.
        /// </summary>
        public int Kind;     // siehe Military.KindName
        private Character rangedTarget;
        private float rangedScanT;
        private Vector3 post;
        private ZNetView nv;
        /// <summary>
        /// Only kind 2 soldiers off the tower count as ranged, and ControlOrder hands them to
        /// ControlRanged.
        /// </summary>
        public bool Ranged => Kind == 2 && !Archer;
        /// <summary>
        /// Barracks compares this with AnnoBuilding.Bid, so 0 never finds a hut.
        /// </summary>
        public int HutBid; // 0 = aus einer älteren Welt, ohne Bindung
        /// <summary>
        /// The foe the player ordered this soldier to chase. Update re-forces it onto the AI each
        /// tick. When it dies, Update replaces it with the nearest enemy within 25 m, which can be
        /// null.
        /// </summary>
        public Character OrderTarget;
        private Vector3 orderPoint;
        /// <summary>
        /// True while orderPoint is a real destination. It is stored under OrdKey by SaveOrder.
        /// </summary>
        private bool hasOrder; // ZDO-Kopie

        // Haltung: patrouilliert er zwischen zwei Punkten
        private int perk = -1;
        private bool patrolling;
        private bool patrolToB;
        private Vector3 patrolA, patrolB;
        /// <summary>
        /// tick throttles Update to one pass per 0.5 s. orphanT grows by 0.5 per pass without
        /// barracks, so the 12 s limit is crossed on the 25th pass.
        /// </summary>
        private float tick, orphanT;
        /// <summary>
        /// lookDone applies the outfit once per load. rangeSet stops the bow range from being
        /// cloned again once a bow has been handled.
        /// </summary>
        private bool lookDone, rangeSet;
        /// <summary>
        /// A shot countdown. TickArcher lowers it by 0.5 per tick and ControlRanged lowers it by
        /// frame time.
        /// </summary>
        private float shootT = 1f;
        private static GameObject arrowPrefab;
        /// <summary>
        /// These reflection handles point at non-public game members and can be null. Each use
        /// below checks for null before calling.
        /// </summary>
        private static readonly MethodInfo miSetPatrol = AccessTools.Method(typeof(BaseAI), "SetPatrolPoint", new[] { typeof(Vector3) });
        private static readonly MethodInfo miSetTarget = AccessTools.Method(typeof(MonsterAI), "SetTarget", new[] { typeof(Character) });
        private static readonly FieldInfo fTarget = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
        private static readonly FieldInfo fRight = AccessTools.Field(typeof(Humanoid), "m_rightItem");
        private static readonly MethodInfo miResetRandom = AccessTools.Method(typeof(BaseAI), "ResetRandomMovement");
        private static readonly MethodInfo miStop = AccessTools.Method(typeof(BaseAI), "StopMoving");

        /// <summary>
        /// Reads the AI's private target field. It is null when the field can't be found or no AI
        /// is present.
        /// </summary>
        public Character Target => AI != null && fTarget != null ? fTarget.GetValue(AI) as Character : null;
        /// <summary>
        /// Found lazily by LookMoveTo. moveLooked keeps that search to a single attempt even when
        /// it fails.
        /// </summary>
        private static MethodInfo miMoveTo;
        private static bool moveLooked;
        /// <summary>
        /// Used by Approach for the straight and sideways steering when MoveTo is absent or
        /// unhelpful.
        /// </summary>
        private static readonly MethodInfo miTowards = AccessTools.Method(typeof(BaseAI), "MoveTowards", new[] { typeof(Vector3), typeof(bool) });
        private Vector3 lastPos;
        /// <summary>
        /// stuckT holds seconds spent without moving 0.3 m. lastMoveCall holds the time Approach
        /// last ran. sideT holds the time left before the sidestep flips sides.
        /// </summary>
        private float stuckT, lastMoveCall, sideT;
        private int side = 1;
        /// <summary>
        /// Counts the stuck hops made by all soldiers together.
        /// </summary>
        public static int Hops;

        public Vector3 OrderPoint => orderPoint;
        public bool Patrolling => patrolling;
        public bool Valid => nv != null && nv.IsValid() && Hum != null && !Hum.IsDead();
        public ZDO ZdoRef => nv != null && nv.IsValid() ? nv.GetZDO() : null;
        /// <summary>
        /// A nonzero anno_exp is the expedition id that Expeditions.Get resolves.
        /// </summary>
        public bool OnExpedition { get { var z = ZdoRef; return z != null && z.GetInt("anno_exp", 0) != 0; } }
        public float Hp => Hum != null ? Hum.GetHealthPercentage() : 0f;

        /// <summary>
        /// Checks run in priority order: live AI target, delve state, expedition, active hero mode,
        /// patrol, then marching when more than 4 m from the order point. Otherwise the soldier is
        /// standing guard.
        /// </summary>
        public string StateText
        {
            get
            {
                var t = Target;
                if (t != null && !t.IsDead()) return "fighting " + Military.NameOf(t);
                var delve = Delves.StateOf(ZdoRef);
                if (delve != null) return delve;
                if (OnExpedition)
                {
                    var ex = Expeditions.Get(ZdoRef.GetInt("anno_exp", 0));
                    // Expedition state 1 reads as battle and 2 as the way home. Any other state
                    // reads as campaign.
                    if (ex != null) return ex.State == 1 ? "in battle" : ex.State == 2 ? "marching home" : "on campaign";
                }
                var hd = Heroes.Of(ZdoRef);
                if (hd != null && hd.Mode != 0) return Heroes.ModeText(hd);
                if (patrolling) return "on patrol";
                if (hasOrder && Flat(orderPoint - transform.position) > 4f) return "marching";
                return "standing guard";
            }
        }

        /// <summary>
        /// Runs before the first OnEnable, so the registries always get the components found here.
        /// </summary>
        private void Awake()
        {
            AI = GetComponent<MonsterAI>();
            Hum = GetComponent<Humanoid>();
            nv = GetComponent<ZNetView>();
            if (nv != null && nv.IsValid())
            {
                var z = nv.GetZDO();
                HutBid = z.GetInt("anno_hbid", 0);
                Archer = z.GetBool("anno_archer", false);
                // Clamped, so a stored kind of 7 becomes 4. Archers always use kind 0.
                Kind = Archer ? 0 : Mathf.Clamp(z.GetInt("anno_kind", 0), 0, 4);
                post = z.GetVec3("anno_post", transform.position);
                // Archers never get order or patrol state restored, so a tower archer doesn't
                // start walking off its post.
                if (!Archer && z.GetBool(OrdKey, false)) { orderPoint = z.GetVec3(OrdPosKey, transform.position); hasOrder = true; }
                if (!Archer && z.GetBool(PatrolKey, false))
                {
                    patrolling = true;
                    patrolA = z.GetVec3(PatrolAKey, transform.position);
                    patrolB = z.GetVec3(PatrolBKey, transform.position);
                    // With no stored direction, the restored patrol heads to point B first.
                    patrolToB = z.GetBool(PatrolToBKey, true);
                }
                if (hasOrder || patrolling) Features.Use("fix.patrol_persist");
            }
            if (Hum != null)
            {
                Hum.m_name = Archer ? "Archer" : Military.KindName(Kind);
                // With both multipliers at 1 this gives 140 health.
                Hum.m_health = 140f * Tech.SoldierHealthMult * Military.HealthMult(Kind);
                Vikings.Outfit(Hum, nv, Archer ? Job.Archer : Job.Soldier);
                // Zero speeds keep the archer on its tower. TickArcher also snaps it back when it
                // drifts.
                if (Archer) { Hum.m_walkSpeed = 0f; Hum.m_runSpeed = 0f; Hum.m_speed = 0f; Hum.m_swimSpeed = 0f; Hum.m_crouchSpeed = 0f; }
            }
            if (AI != null)
            {
                // Hunting players, attacking player structures, fleeing and fear of fire are all
                // switched off, so the soldier holds its ground near its post.
                AI.m_randomMoveRange = 1.2f;
                AI.m_randomMoveInterval = 4f;
                AI.m_viewRange = 30f;
                AI.m_hearRange = 25f;
                AI.m_alertRange = 25f;
                AI.m_enableHuntPlayer = false;
                AI.m_attackPlayerObjects = false;
                AI.m_fleeIfLowHealth = 0f;
                AI.m_fleeIfNotAlerted = false;
                AI.m_fleeIfHurtWhenTargetCantBeReached = false;
                AI.m_circulateWhileCharging = false;
                AI.m_maxChaseDistance = 60f;
                AI.m_afraidOfFire = false;
                AI.m_avoidFire = false;
                if (Archer)
                {
                    // View reaches 5 m past the tower range, and alert range equals it exactly.
                    // TickArcher restores these if they change.
                    AI.m_viewRange = Towers.Range + 5f;
                    AI.m_randomMoveRange = 0f;
                    AI.m_maxChaseDistance = 80f;
                    AI.m_alertRange = Towers.Range;
                }
                else if (Ranged)
                {
                    AI.m_viewRange = 35f;
                    AI.m_alertRange = 30f;
                }
            }
            // Hero setup runs last, so it can override any of the values set above.
            if (Heroes.IsHero(ZdoRef)) Heroes.Setup(this);
        }

        /// <summary>
        /// A public wrapper around NearestEnemy.
        /// </summary>
        public Character NearestFoe(float range) { return NearestEnemy(range); }

        /// <summary>
        /// Turns the soldier flat toward the target and fires at once, with no cooldown, so the
        /// caller controls the rate. A failed shot is logged, not thrown.
        /// </summary>
        public void FireAt(Character t)
        {
            if (t == null || Hum == null) return;
            var v = t.transform.position - transform.position; v.y = 0f;
            if (v.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(v);
            try { Shoot(t); } catch (Exception e) { Plugin.Warn("[Hero] Schuss: " + e.Message); }
        }

        /// <summary>
        /// Converts a field soldier into a tower archer in place, with the same stats Awake gives
        /// archers. Patrol and order state stay in memory, but Update's archer branch returns
        /// before any of it is used.
        /// </summary>
        public void MakeArcher(Vector3 at)
        {
            if (Archer) return;
            Archer = true;
            post = at;
            if (Hum != null)
            {
                Hum.m_name = "Archer";
                Hum.m_walkSpeed = 0f; Hum.m_runSpeed = 0f; Hum.m_speed = 0f; Hum.m_swimSpeed = 0f; Hum.m_crouchSpeed = 0f;
            }
            if (AI != null)
            {
                AI.m_viewRange = Towers.Range + 5f;
                AI.m_randomMoveRange = 0f;
                AI.m_maxChaseDistance = 80f;
                AI.m_alertRange = Towers.Range;
            }
        }

        // Turmschütze: bleibt auf dem Posten und schießt auf das nächste Ziel in Reichweite
        private void TickArcher()
        {
            // Pushes the AI's own target-update timer far ahead on every tick, so the target
            // chosen below is the one the AI keeps.
            if (fTargetTimer != null && AI != null)
                try { fTargetTimer.SetValue(AI, 9999f); } catch (Exception e) { Plugin.Quiet(e, "Military.cs:110"); }
            // This retries every tick until a bow is equipped. rangeSet becomes true even if
            // cloning fails, so a broken clone is not retried.
            if (!rangeSet)
            {
                var w = Hum.GetCurrentWeapon();
                if (w != null && w.m_shared != null && w.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
                {
                    try
                    {
                        // The shared item data is cloned before editing, so the longer attack
                        // range applies only to this bow instance.
                        var sd = (ItemDrop.ItemData.SharedData)miClone.Invoke(w.m_shared, null);
                        sd.m_aiAttackRange = Towers.Range - 3f;
                        sd.m_aiAttackRangeMin = 0f;
                        w.m_shared = sd;
                    }
                    catch (Exception e) { Plugin.Warn("[Archer] Reichweite: " + e.Message); }
                    rangeSet = true;
                }
            }
            // Restores the view and alert ranges whenever something has changed them, for example
            // after Towers.Range changes.
            if (AI != null && !Mathf.Approximately(AI.m_alertRange, Towers.Range))
            {
                AI.m_viewRange = Towers.Range + 5f;
                AI.m_alertRange = Towers.Range;
            }
            var pos = transform.position;
            // Snaps the archer back to its post when it is more than 0.9 m off flat or 1.5 m off
            // in height.
            if (Flat(post - pos) > 0.9f || Mathf.Abs(post.y - pos.y) > 1.5f) Expeditions.MoveBody(gameObject, post);
            var t = Target;
            // Re-targets when the current target is gone, dead, no longer valid for towers, or
            // more than 5 m past range.
            if (t == null || t.IsDead() || !Towers.Target(t) || Flat(t.transform.position - pos) > Towers.Range + 5f)
            {
                t = Towers.Nearest(pos, Towers.Range);
                if (miSetTarget != null)
                    try { miSetTarget.Invoke(AI, new object[] { t }); } catch (Exception e) { Plugin.Quiet(e, "Military.cs:134"); }
            }
            // With no target, the countdown is clamped to 0.6. The next target is then shot on the
            // second tick (0.6 → 0.1 → -0.4), about one second later.
            if (t == null) { shootT = Mathf.Min(shootT, 0.6f); return; }
            var v = t.transform.position - pos; v.y = 0f;
            if (v.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(v);
            shootT -= 0.5f;
            if (shootT > 0f) return;
            // A reload of 2.2 ± 0.3 scaled by TowerReload. At 0.5 per tick, 2.2 fires on the fifth
            // tick, about 2.5 s later.
            shootT = (2.2f + UnityEngine.Random.Range(-0.3f, 0.3f)) * Tech.TowerReload;
            try { Shoot(t); } catch (Exception e) { Plugin.Warn("[Archer] Schuss: " + e.Message); }
        }

        /// <summary>
        /// Plays the bow animation, spawns the arrow 1.6 m up and 3.6 m ahead toward the target,
        /// aims it ahead of a moving target, and launches it on a ballistic arc at 55 m/s.
        /// </summary>
        private void Shoot(Character t)
        {
            if ((Archer || Ranged) && !IsHero) Features.Use("fix.archer_dummies");
            var za = fZanim != null ? fZanim.GetValue(Hum) as ZSyncAnimation : null;
            if (za != null) { za.SetBool("bow_aim", true); za.SetTrigger("bow_fire"); }
            // The prefab is cached for all soldiers, with the draugr arrow as a fallback. When
            // neither exists, no arrow is fired but the animation still plays.
            if (arrowPrefab == null && ZNetScene.instance != null)
                arrowPrefab = ZNetScene.instance.GetPrefab("bow_projectile") ?? ZNetScene.instance.GetPrefab("draugr_bow_projectile");
            if (arrowPrefab == null) return;
            var aim = t.GetCenterPoint();
            var flat = aim - transform.position; flat.y = 0f;
            var dir = flat.sqrMagnitude > 0.01f ? flat.normalized : transform.forward;
            var from = transform.position + Vector3.up * 1.6f + dir * 3.6f;
            // Leads the target by its velocity times the flight time. At 22 m the flight takes 0.4
            // s, so a target moving at 5 m/s is aimed 2 m ahead.
            try { aim += t.GetVelocity() * (Vector3.Distance(from, aim) / 55f); } catch (Exception e) { Plugin.Quiet(e, "Military.cs:162"); }
            var go = Instantiate(arrowPrefab, from, Quaternion.LookRotation(aim - from));
            var proj = go.GetComponent<Projectile>();
            // A prefab without a Projectile component can't be launched, so the spawned object is
            // removed.
            if (proj == null) { Destroy(go); return; }
            var vel = Ballistic(from, aim, 55f, proj.m_gravity);
            var hit = new HitData();
            // Base pierce is 26, scaled by age and tech. At age 0 with multipliers of 1 it is 26,
            // and at age 2 it is 26 × 1.6 = 41.6.
            hit.m_damage.m_pierce = 26f * (1f + 0.3f * Ages.Current) * Tech.ArrowMult * (Archer ? Tech.TowerDamage : 1f);
            var w = Hum.GetCurrentWeapon();
            // A hero holding a bow deals its real weapon damage plus the ammo's damage instead of
            // the formula above.
            if (IsHero && w != null && w.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
            {
                hit.m_damage = w.GetDamage();
                var ammo = Hum.GetAmmoItem();
                if (ammo != null) hit.m_damage.Add(ammo.GetDamage(), 1);
            }
            hit.m_pushForce = 8f;
            hit.m_skill = Skills.SkillType.Bows;
            hit.SetAttacker(Hum);
            proj.Setup(Hum, vel, 5f, hit, Hum.GetCurrentWeapon(), null);
        }

        // flache Flugbahn für Geschwindigkeit v und Schwerkraft g
        private static Vector3 Ballistic(Vector3 from, Vector3 to, float v, float g)
        {
            // Solves tan θ = (v² − √(v⁴ − g(gx² + 2yv²))) / (gx) and takes the lower root, the
            // flatter arc. For example v = 55, g = 10, x = 50, y = 0 gives disc = 8,900,625, tan θ
            // ≈ 0.083, and θ ≈ 4.8°.
            var d = to - from;
            var flat = new Vector3(d.x, 0f, d.z);
            float x = flat.magnitude, y = d.y;
            // With negligible gravity, or a target almost straight overhead (under 0.5 m flat),
            // the arrow is fired straight at the target.
            if (g <= 0.01f || x < 0.5f) return d.normalized * v;
            float v2 = v * v;
            float disc = v2 * v2 - g * (g * x * x + 2f * y * v2);
            // A target out of reach gets a fixed lift of about 17° (0.3 up per unit flat) at full
            // speed.
            if (disc < 0f) return (flat.normalized + Vector3.up * 0.3f).normalized * v;
            float ang = Mathf.Atan((v2 - Mathf.Sqrt(disc)) / (g * x));
            return flat.normalized * Mathf.Cos(ang) * v + Vector3.up * Mathf.Sin(ang) * v;
        }

        /// <summary>
        /// Registers the soldier so Idle, NearestEnemy and callers iterating All can find it.
        /// </summary>
        private void OnEnable()
        {
            All.Add(this);
            if (Hum != null) Bodies.Add(Hum);
            if (AI != null) ByAI[AI] = this;
        }

        /// <summary>
        /// Mirrors OnEnable, so a disabled soldier is not steered or skipped as an ally.
        /// </summary>
        private void OnDisable()
        {
            All.Remove(this);
            if (Hum != null) Bodies.Remove(Hum);
            if (AI != null) ByAI.Remove(AI);
        }

        /// <summary>
        /// Searches every instance method of BaseAI for MoveTo(float, Vector3, float, bool) and
        /// caches the first match.
        /// </summary>
        private static void LookMoveTo()
        {
            if (moveLooked) return;
            moveLooked = true;
            miMoveTo = typeof(BaseAI).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == "MoveTo" && m.GetParameters().Select(x => x.ParameterType).SequenceEqual(new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }));
            if (miMoveTo == null) Plugin.Warn("[Soldier] BaseAI.MoveTo nicht gefunden - Marsch bleibt bei Valheims Leerlauf");
        }

        /// <summary>
        /// p is always set to the order point. The result is true only with a saved order, no chase
        /// target, no expedition, no live AI target, and more than 1 m left to walk.
        /// </summary>
        public bool Marching(out Vector3 p)
        {
            p = orderPoint;
            if (!hasOrder || OrderTarget != null || OnExpedition) return false;
            var t = Target;
            if (t != null && !t.IsDead()) return false;
            return Flat(orderPoint - transform.position) > 1f;
        }

        /// <summary>
        /// Returns true when the AI should keep its default idle behaviour, and false when this
        /// method has moved the soldier itself.
        /// </summary>
        public static bool Idle(BaseAI ai, float dt)
        {
            if (ai == null) return true;
            Soldier s;
            Vector3 dest;
            if (!ByAI.TryGetValue(ai, out s) || s == null)
            {
                // For non-soldiers, only a foreign proxy unit can take over, and it does so when
                // ProxyIdle returns true.
                var f = ai.GetComponent<ForeignUnit>();
                return f == null || !f.Proxy || !f.ProxyIdle(ai, dt); // der Proxie fährt die Route, alle anderen bleiben im Leerlauf
            }
            // Walking to a siege target takes precedence over marching. It stops 2 m away and runs
            // beyond 6 m.
            if (s.SiegeMove(out dest))
            {
                LookMoveTo();
                if (miMoveTo == null) return true;
                s.Approach(dt, dest, 2f, Flat(dest - s.transform.position) > 6f);
                return false;
            }
            if (!s.Marching(out dest)) return true;
            LookMoveTo();
            if (miMoveTo == null) return true;
            // Marching stops 0.4 m from the point and runs while more than 5 m away.
            s.Approach(dt, dest, 0.4f, Flat(dest - s.transform.position) > 5f);
            return false;
        }

        /// <summary>
        /// Returns true once within dist on flat ground. Being stuck escalates in stages: under 1.2
        /// s it uses the AI's MoveTo, from 1.2 s to 8 s it steers 55° to alternating sides, and
        /// past 8 s it hops.
        /// </summary>
        public bool Approach(float dt, Vector3 p, float dist, bool run)
        {
            LookMoveTo();
            var fl = Flat(p - transform.position);
            if (fl <= dist) { StopMove(); stuckT = 0f; return true; }

            // A gap of more than 0.5 s since the last call restarts stuck timing, so a pause is
            // not counted as being stuck.
            if (Time.time - lastMoveCall > 0.5f) { stuckT = 0f; lastPos = transform.position; }
            lastMoveCall = Time.time;
            // Moving more than 0.3 m since the last reference point counts as progress and clears
            // the timer.
            if (Flat(transform.position - lastPos) > 0.3f) { lastPos = transform.position; stuckT = 0f; }
            else stuckT += dt;

            var dir = p - transform.position; dir.y = 0f; dir.Normalize();
            // Within 4 m the hop lands on the target itself. Otherwise it moves 2.5 m along the
            // heading. The landing sits 0.1 m above ground, and the rigidbody is moved too, so
            // physics doesn't pull the soldier back.
            if (stuckT > 8f) // sanft abheben und tasten
            {
                Hops++;
                var to = fl < 4f ? p : transform.position + dir * 2.5f;
                to.y = Util.Ground(to) + 0.1f;
                var rb = GetComponent<Rigidbody>();
                if (rb != null) { rb.position = to; rb.linearVelocity = Vector3.zero; }
                transform.position = to; lastPos = to; stuckT = 0f;
                return Flat(p - to) <= dist;
            }
            if (stuckT < 1.2f && miMoveTo != null)
                try
                {
                    var arrived = miMoveTo.Invoke(AI, new object[] { dt, p, dist, run });
                    // While MoveTo reports that it is still travelling, this waits.
                    if (!(arrived is bool b) || !b) return false;
                    // MoveTo can report arrival while the soldier is still more than dist + 1 m
                    // away. In that case, or when MoveTo throws, steering falls through to the
                    // steps below.
                    if (fl <= dist + 1f) return true;
                }
                catch (Exception e) { Plugin.Quiet(e, "Military.cs:267"); }

            // feststeckend: seitlich am Hindernis vorbei, die Seite wechselt
            sideT -= dt;
            // The sidestep changes sides every 1.5 s, so a soldier that is blocked one way tries
            // the other.
            if (sideT <= 0f) { side = -side; sideT = 1.5f; }
            // Before the 1.2 s mark, steering runs straight at the target.
            var d = stuckT > 1.2f ? Quaternion.Euler(0f, 55f * side, 0f) * dir : dir;
            if (miTowards != null)
                try { miTowards.Invoke(AI, new object[] { d, run }); } catch (Exception e) { Plugin.Quiet(e, "Military.cs:272"); }
            return false;
        }
        /// <summary>
        /// Lets Idle find the soldier for a given AI.
        /// </summary>
        public static readonly Dictionary<BaseAI, Soldier> ByAI = new Dictionary<BaseAI, Soldier>();
        /// <summary>
        /// These ZDO keys are written by SaveOrder and read back by Awake.
        /// </summary>
        public const string OrdKey = "anno_hasord";
        public const string OrdPosKey = "anno_ord";
        public const string PatrolKey = "anno_patrol";
        public const string PatrolAKey = "anno_pa";
        public const string PatrolBKey = "anno_pb";
        public const string PatrolToBKey = "anno_ptob";
        /// <summary>
        /// The post to return to after a Defend chase, which Update applies once fighting ends.
        /// </summary>
        private Vector3 backPoint;
        private bool backSet;
        public void StopMove()
        {
            if (AI != null && miStop != null) try { miStop.Invoke(AI, null); } catch (Exception e) { Plugin.Quiet(e, "Military.cs:38"); }
        }

        /// <summary>
        /// Returns true when it took over movement for this frame. Ranged soldiers off expedition
        /// are always handled by ControlRanged. Melee soldiers are steered only while chasing a
        /// live order target that is out of reach.
        /// </summary>
        public bool ControlOrder(float dt)
        {
            if (Ranged && !OnExpedition && AI != null && Hum != null) { return ControlRanged(dt); }
            if (Archer || AI == null || Hum == null || OrderTarget == null || OrderTarget.IsDead() || OnExpedition) return false;
            var w = Hum.GetCurrentWeapon();
            // Reach is the weapon's AI attack range (at least 1.5 m), or 2 m without a weapon,
            // plus the target's radius. A range of 2.5 with radius 0.5 gives 3.0, and the approach
            // stops at 2.4.
            float reach = (w != null && w.m_shared != null ? Mathf.Max(1.5f, w.m_shared.m_aiAttackRange) : 2f) + OrderTarget.GetRadius();
            // Inside reach it returns false, so the AI's own attack logic takes over.
            if (Flat(OrderTarget.transform.position - transform.position) <= reach) { stuckT = 0f; return false; }
            Features.Use("fix.soldier_pathing");
            Approach(dt, OrderTarget.transform.position, reach * 0.8f, true);
            return true;
        }

        // Schütze im Freien
        public const float RangedReach = 28f;
        /// <summary>
        /// The ordered target beats walking back to the order point, which beats the AI's own
        /// hostile target, which beats a once-a-second scan for the nearest enemy within 30 m. Only
        /// the ordered target is chased beyond 28 m, down to 24 m. Under 3 m the soldier is left to
        /// the AI. Otherwise it stops, faces the target and fires every 2.4 ± 0.3 s.
        /// </summary>
        private bool ControlRanged(float dt)
        {
            // Der Befehl geht vor
            Character t = (OrderTarget != null && !OrderTarget.IsDead()) ? OrderTarget : null;
            if (t == null && hasOrder)
            {
                // With no chase target, being more than 1.5 m from the order point makes returning
                // win over shooting.
                float bg = Flat(orderPoint - transform.position);
                if (bg > 1.5f) { Approach(dt, orderPoint, 0.4f, bg > 5f); return true; }
            }
            // das Ziel, das Valheims KI selbst gewählt hat
            if (t == null)
            {
                var aiTarget = Target;
                if (aiTarget != null && !aiTarget.IsDead() && Military.Hostile(aiTarget)) t = aiTarget;
            }
            // ohne den Blick ringsum steht der Bogenschütze wehrlos neben der Hütte
            if (t == null)
            {
                rangedScanT -= dt;
                // The scan result is cached in rangedTarget, so the character search runs at most
                // once per second.
                if (rangedScanT <= 0f) { rangedScanT = 1f; rangedTarget = NearestEnemy(30f); }
                t = rangedTarget;
            }
            // Only the ordered target is exempt from the hostility check.
            if (t == null || t.IsDead() || (t != OrderTarget && !Military.Hostile(t))) return false;
            float d = Flat(t.transform.position - transform.position);
            if (d > RangedReach)
            {
                if (t != OrderTarget) return false;
                Approach(dt, t.transform.position, 24f, true);
                return true;
            }
            if (d < 3f) return false;
            StopMove();
            var v = t.transform.position - transform.position; v.y = 0f;
            if (v.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(v);
            shootT -= dt;
            if (shootT <= 0f) { shootT = 2.4f + UnityEngine.Random.Range(-0.3f, 0.3f); try { Shoot(t); } catch (Exception e) { Plugin.Warn("[Archer] Schuss: " + e.Message); } }
            return true;
        }

        /// <summary>
        /// Object.MemberwiseClone gives a shallow copy of an item's shared data for TickArcher.
        /// </summary>
        private static readonly MethodInfo miClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo fTargetTimer = AccessTools.Field(typeof(MonsterAI), "m_updateTargetTimer");
        private static readonly FieldInfo fZanim = AccessTools.Field(typeof(Character), "m_zanim");

        // Feind im Umkreis (für den Bogenschützen)
        private Character NearestEnemy(float range)
        {
            // bestD starts at range, so only foes strictly closer than range count, measured flat.
            // Dead characters, soldiers, non-enemies of this body and non-hostile characters are
            // skipped. On a tie the first one found stays.
            Character best = null;
            float bestD = range;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || Bodies.Contains(c)) continue;
                if (!BaseAI.IsEnemy(Hum, c)) continue;
                if (Military.Hostile(c))
                {
                    float d = Flat(c.transform.position - transform.position);
                    if (d < bestD) { bestD = d; best = c; }
                }
            }
            return best;
        }

        // der erwählte Feind ersetzt das bisherige Ziel
        private void ForceTarget(Character c)
        {
            if (AI == null || c == null) return;
            try
            {
                // The current target is cleared first, so SetTarget replaces it instead of adding
                // to it.
                if (fTarget != null) fTarget.SetValue(AI, null);
                if (miSetTarget != null) miSetTarget.Invoke(AI, new object[] { c });
            }
            catch (Exception e) { Plugin.Quiet(e, "Military.cs:309"); }
        }

        // die zuweisende Hütte, wenn sie noch steht
        public AnnoBuilding Barracks()
        {
            // A linear scan of all buildings for a valid one with this soldier's bid.
            if (HutBid == 0) return null;
            foreach (var b in AnnoBuilding.All)
                if (b != null && b.Valid && b.Bid == HutBid) return b;
            return null;
        }

        private void Update()
        {
            // Update is skipped on invalid or dead instances. Only the owner, or a client that
            // claims an orphan, goes on.
            if (nv == null || !nv.IsValid() || Hum == null || Hum.IsDead()) return;
            // an Bord (v7.11): wird in der Kabine gehalten, nicht am Lande gelassen
            if (Aboard.Is(nv)) { Aboard.Hide(gameObject); return; }
            if (!nv.IsOwner() && !Util.OwnIfOrphan(nv)) return;
            // Aussehen beim Laden einmal auftragen
            if (!lookDone) { lookDone = true; try { Vikings.ApplyLook(Hum, nv); } catch (Exception e) { Plugin.Quiet(e, "Military.cs:325"); } }
            tick -= Time.deltaTime;
            if (tick > 0f) return;
            tick = 0.5f;
            // Re-applied every tick if the game clears it.
            if (!Hum.IsTamed()) try { Hum.SetTamed(true); } catch (Exception e) { Plugin.Quiet(e, "Military.cs:329"); } // nie angreifen
            int p = Military.Perks();
            // anno_perk is written only when the perk value changes.
            if (p != perk) { perk = p; nv.GetZDO().Set("anno_perk", p); }
            EquipWeapon();
            // Archers return from this branch, so chase, siege, patrol and barracks logic never
            // run for them.
            if (Archer)
            {
                TickArcher();
                if (Barracks() == null)
                {
                    orphanT += 0.5f;
                    // An archer leaves only after more than 12 s without a tower, with its zone
                    // loaded and the ledger no longer holding its bid.
                    if (orphanT > 12f && ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(transform.position) && !Ledger.HasBid(HutBid))
                    { Plugin.Log("[Archer] tower gone, archer leaves"); ZNetScene.instance.Destroy(gameObject); return; }
                }
                else
                {
                    orphanT = 0f;
                    // Beside a standing tower, a hurt archer heals 1.5 per tick (3 per second)
                    // when idle, or 0.4 per tick in combat with the healing tech.
                    if (Hum.GetHealthPercentage() < 1f && (Target == null || Tech.Has("healing")))
                        Hum.Heal(Target == null ? 1.5f : 0.4f, false);
                }
                return;
            }
            // der Befehl, einem Gegner zu folgen: wieder scharfschalten, wo Valheim ihn wegen der Weite aufgab
            if (OrderTarget != null)
            {
                if (OrderTarget.IsDead()) OrderTarget = NearestEnemy(25f);
                if (OrderTarget != null)
                {
                    if (Target != OrderTarget) ForceTarget(OrderTarget);
                    // The order point follows the foe every tick.
                    SetPatrol(OrderTarget.transform.position); // damit er, ist der Gegner hin, wieder auf seinem Platz wacht
                }
            }
            // When a Defend chase ends, the soldier is sent back to the saved post.
            if (backSet && OrderTarget == null && !Fighting) { backSet = false; SetPatrol(backPoint); }
            try { TickSiege(); } catch (Exception e) { Plugin.Quiet(e, "Soldier.Siege"); }
            TickPatrol();
            var b = Barracks();
            // Expedition and delve members skip the barracks checks and heal logic, and their
            // orphan timer stays at zero.
            if (OnExpedition || Delves.Busy(ZdoRef)) { orphanT = 0f; return; }
            if (b == null)
            {
                orphanT += 0.5f;
                var zdo = ZdoRef;
                // float.MaxValue marks that no hut position has been recorded yet.
                float hx0 = zdo != null ? zdo.GetFloat("anno_hx", float.MaxValue) : float.MaxValue;
                bool hutLoaded = hx0 != float.MaxValue && ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(new Vector3(hx0, 0f, zdo.GetFloat("anno_hz", 0f)));
                // Without a recorded hut position, the soldier never leaves here. It is removed
                // only when the hut's zone is loaded, the ledger and house generator don't know
                // its bid, and it is not a hero.
                if (orphanT > 12f && !IsHero && (!hutLoaded || Ledger.HasBid(HutBid))) Features.Use("fix.soldiers_stay");
                if (orphanT > 12f && hutLoaded && !Ledger.HasBid(HutBid) && !HouseGen.PendingBids.Contains(HutBid) && !IsHero)
                { Plugin.Log("[Soldier] barracks gone, soldier leaves"); ZNetScene.instance.Destroy(gameObject); }
                return;
            }
            orphanT = 0f;
            // die Lage der Hütte merken
            try
            {
                var z = ZdoRef;
                // The hut position is written once, by the owner, the first time the barracks is
                // found.
                if (z != null && z.GetFloat("anno_hx", float.MaxValue) == float.MaxValue && nv != null && nv.IsOwner())
                { z.Set("anno_hx", b.transform.position.x); z.Set("anno_hz", b.transform.position.z); }
            }
            catch (Exception e) { Plugin.Quiet(e, "Soldier.HutPos"); }
            if (Hum.GetHealthPercentage() >= 1f) return;
            // Within 14 m of its barracks and with no target, a soldier heals 1.5 per tick
            // whatever its tech.
            if (Target == null && Flat(b.transform.position - transform.position) < 14f) { Hum.Heal(1.5f, false); return; } // in der Hütte regenerieren
            if (Tech.Has("healing")) Hum.Heal(Target == null ? 1f : 0.4f, false);
        }

        /// <summary>
        /// Lets any BaseAI use the reflected MoveTo. It returns false when the method is missing,
        /// the AI is null or the call throws.
        /// </summary>
        public static bool MoveAI(BaseAI ai, float dt, Vector3 p, float dist, bool run)
        {
            LookMoveTo();
            if (miMoveTo == null || ai == null) return false;
            try { return (bool)miMoveTo.Invoke(ai, new object[] { dt, p, dist, run }); }
            catch (Exception e) { Plugin.Quiet(e, "Soldier.MoveAI"); return false; }
        }

        /// <summary>
        /// True only when a saved order point lies within r of p on flat ground.
        /// </summary>
        public bool OrderedNear(Vector3 p, float r) { return hasOrder && Flat(orderPoint - p) < r; }
        private WearNTear siegeT;
        private float siegeScanT, siegeHitT;
        /// <summary>
        /// Idle walks the soldier to within 2 m, and TickSiege swings at 3.2 m or less, so the
        /// swing range is reached before the walk stops.
        /// </summary>
        public bool SiegeMove(out Vector3 p)
        {
            p = Vector3.zero;
            if (siegeT == null || Fighting) return false;
            p = siegeT.transform.position;
            return Flat(p - transform.position) > 2.6f;
        }

        /// <summary>
        /// A flag in the network object that SaveOrder resets to false.
        /// </summary>
        private bool Returning { get { var z = ZdoRef; return z != null && z.GetBool("anno_warret", false); } }
        /// <summary>
        /// Only runs while any war is on. The scan repeats every 2 s (four ticks) or when the piece
        /// disappears. It looks within 16 m of the soldier, then within 30 m of an order point less
        /// than 20 m away. Swings come every 1.5 s.
        /// </summary>
        private void TickSiege()
        {
            if (Archer || OnExpedition || !Diplo.AnyWar || Returning) { siegeT = null; return; }
            if (Fighting) return; // der Kampf geht vor
            siegeScanT -= 0.5f;
            if (siegeT == null || !siegeT.gameObject.activeInHierarchy || siegeScanT <= 0)
            {
                siegeScanT = 2f;
                siegeT = Diplo.EnemyPiece(transform.position, transform.position, 16f, long.MinValue); // eigene Reichweite
                // vom Posten her
                if (siegeT == null && hasOrder && Flat(orderPoint - transform.position) < 20f) siegeT = Diplo.EnemyPiece(orderPoint, transform.position, 30f, long.MinValue);
            }
            if (siegeT == null) return;
            var pos = siegeT.transform.position;
            if (Flat(pos - transform.position) > 3.2f) return;
            StopMove();
            var d = pos - transform.position; d.y = 0f;
            if (d.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(d);
            siegeHitT -= 0.5f;
            if (siegeHitT > 0f) return;
            siegeHitT = 1.5f;
            try { Hum.StartAttack(null, false); } catch (Exception e) { Plugin.Quiet(e, "Soldier.SiegeSwing"); }
            Diplo.HitPiece(siegeT, Hum);
            Features.Use("mp.siege");
        }

        private void EquipWeapon()
        {
            // A weapon is equipped only when the right hand is empty, and it is the first weapon
            // found in the inventory.
            if (fRight == null || fRight.GetValue(Hum) != null) return;
            var item = Hum.GetInventory()?.GetAllItems().FirstOrDefault(i => i.IsWeapon());
            if (item != null) try { Hum.EquipItem(item, false); } catch (Exception e) { Plugin.Quiet(e, "Military.cs:374"); }
        }

        /// <summary>
        /// Changes the order point in memory only. Persisting it is up to SaveOrder.
        /// </summary>
        private void SetPatrol(Vector3 p)
        {
            orderPoint = p; hasOrder = true;
            if (miSetPatrol == null || AI == null) return;
            try { miSetPatrol.Invoke(AI, new object[] { p }); } catch (Exception e) { Plugin.Quiet(e, "Military.cs:382"); }
        }
        /// <summary>
        /// Writes only when Col.Mine accepts the ZDO, and claims ownership first. It always clears
        /// the return-from-war flag.
        /// </summary>
        private void SaveOrder()
        {
            if (nv == null || !nv.IsValid()) return;
            if (!Col.Mine(nv.GetZDO())) return;
            try
            {
                if (!nv.IsOwner()) nv.ClaimOwnership();
                var z = nv.GetZDO();
                z.Set(OrdKey, hasOrder); z.Set(OrdPosKey, orderPoint);
                z.Set(PatrolKey, patrolling); z.Set(PatrolAKey, patrolA); z.Set(PatrolBKey, patrolB); z.Set(PatrolToBKey, patrolToB);
                z.Set("anno_warret", false);
            }
            catch (Exception e) { Plugin.Warn("[Soldier] Befehl speichern: " + e.Message); }
        }

        /// <summary>
        /// Counts both an ordered chase and the AI's own target, as long as it is alive.
        /// </summary>
        public bool Fighting
        {
            get
            {
                if (OrderTarget != null && !OrderTarget.IsDead()) return true;
                var t = Target; // Valheims eigenes Aggro
                return t != null && !t.IsDead();
            }
        }

        // Patrouillement zwischen zwei Punkten
        public void Patrol(Vector3 a, Vector3 b)
        {
            // MoveTo comes first because it resets patrolling, and the patrol fields are then set
            // and saved again.
            Features.Use("mil.patrol");
            MoveTo(b);
            patrolling = true; patrolToB = true; patrolA = a; patrolB = b;
            SaveOrder();
        }

        /// <summary>
        /// hasOrder is kept, so the soldier holds the last leg point it was heading to.
        /// </summary>
        public void StopPatrol()
        {
            if (!patrolling) return;
            patrolling = false;
            SaveOrder();
        }

        /// <summary>
        /// Within 2 m of the current end, the leg flips and the direction is saved. The order point
        /// is reset only when it is more than 1 m from the current end.
        /// </summary>
        private void TickPatrol()
        {
            if (!patrolling || Fighting || OnExpedition) return;
            var dest = patrolToB ? patrolB : patrolA;
            if (Flat(dest - transform.position) < 2f) { patrolToB = !patrolToB; dest = patrolToB ? patrolB : patrolA; SaveOrder(); }
            if (!hasOrder || (orderPoint - dest).sqrMagnitude > 1f) SetPatrol(dest);
        }

        public bool IsHero => Heroes.IsHero(ZdoRef);
        public string Title { get { var hd = Heroes.Of(ZdoRef); return hd != null ? hd.Name : (Archer ? "Archer" : Military.KindName(Kind)); } }
        /// <summary>
        /// The hero's class index is clamped to 0..3 before the icon lookup.
        /// </summary>
        public string IconName { get { var hd = Heroes.Of(ZdoRef); return hd != null ? Heroes.ClassIcon[Mathf.Clamp(hd.Cls, 0, 3)] : Military.KindIcon(Archer ? 2 : Kind); } }


        /// <summary>
        /// A diagnostic line that puts the in-memory order state next to what the ZDO holds.
        /// </summary>
        public string OrderInfo()
        {
            var z = ZdoRef;
            return Military.KindName(Kind) + (Archer ? " (tower)" : "") + " " + StateText +
                   " hasOrder=" + hasOrder + " ord=" + orderPoint.ToString("F0") +
                   " target=" + (OrderTarget != null ? Military.NameOf(OrderTarget) : "-") +
                   " ai=" + (Target != null ? Military.NameOf(Target) : "-") +
                   " patrol=" + patrolling + (patrolling ? " A=" + patrolA.ToString("F0") + " B=" + patrolB.ToString("F0") + " toB=" + patrolToB : "") +
                   " zdo[ord=" + (z != null && z.GetBool(OrdKey, false)) + " patrol=" + (z != null && z.GetBool(PatrolKey, false)) + " perk=" + (z != null ? z.GetInt("anno_perk", 0) : 0) + "]" +
                   " at " + transform.position.ToString("F0");
        }
        /// <summary>
        /// Saves only when an order or patrol was actually active.
        /// </summary>
        public void ClearOrders()
        {
            OrderTarget = null;
            backSet = false;
            if (hasOrder || patrolling) { hasOrder = false; patrolling = false; SaveOrder(); }
        }

        /// <summary>
        /// Clears the chase and the AI's target, sets the point, cancels patrol and any pending
        /// return, persists, and resets random movement.
        /// </summary>
        public void MoveTo(Vector3 p)
        {
            Heroes.OnOrder(this);
            OrderTarget = null;
            if (fTarget != null && AI != null) fTarget.SetValue(AI, null); // laufenden Kampf beenden
            SetPatrol(p);
            patrolling = false;
            backSet = false;
            SaveOrder();
            if (miResetRandom != null) try { miResetRandom.Invoke(AI, null); } catch (Exception e) { Plugin.Quiet(e, "Military.cs:404"); }
        }
        public void Defend(Character c)
        {
            if (c == null) return;
            // v7.9: eindringender Gegner: hinter dem Feind her, danach zurück auf den Platz
            bool home = (!Fighting && hasOrder && !patrolling) || backSet;
            var keep = backSet ? backPoint : orderPoint;
            Attack(c);
            // The return is armed only for a calm unit holding a point, or kept when already
            // armed, so a nested Defend does not replace the original post.
            if (home) { backPoint = keep; backSet = true; }
        }

        /// <summary>
        /// Starts a chase: the order point moves onto the foe, the AI target is forced, and stuck
        /// timing is reset. None of this is persisted here.
        /// </summary>
        public void Attack(Character c)
        {
            if (c == null) return;
            Heroes.OnOrder(this);
            backSet = false; // ein frischer Angriff ersetzt den geplanten Rücksprung
            OrderTarget = c;
            stuckT = 0f;
            SetPatrol(c.transform.position);
            ForceTarget(c);
        }

        /// <summary>
        /// Persists the current in-memory order state on request.
        /// </summary>
        public void KeepOrder() { SaveOrder(); }

        /// <summary>
        /// Heroes are refused. Others return their gear at the soldier's position unless free-build
        /// is on, with archers refunding kind 0 gear, and are then destroyed.
        /// </summary>
        public void Dismiss()
        {
            var d = Heroes.Of(ZdoRef);
            if (d != null) { AnnoMode.Toast(d.Name + " is a hero – dismiss heroes at the tavern"); return; }
            if (!DevTools.FreeBuild) foreach (var kv in Military.GearOf(Archer ? 0 : Kind))
                Economy.Add(kv.Key, kv.Value, transform.position);
            if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(gameObject); }
        }

        /// <summary>
        /// Horizontal length only. For example, (3, 10, 4) gives 5.
        /// </summary>
        private static float Flat(Vector3 v)
        {
            v.y = 0f;
            return v.magnitude;
        }
    }
}
