/*
 * Drives the local player character as an automatic worker: it clears queued objects, dismantles
 * ordered building pieces, picks up the drops, levels claimed ground spots and carries goods to
 * the nearest warehouse. Order, OrderTakeDown, MoveTo, Release and Stop fill or empty the shared
 * Queue and set the state, and Tick advances a state machine one step each call. Tick only records
 * wishes (wantMove, wantRun, wantYaw, attackPulse). ApplyControls turns those wishes into
 * Player.SetControls input by reflection and clears the attack pulse after use. Timeouts in every
 * state count from the last Go call, which resets timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>
    /// Der Viking der Kolonie: er räumt markierte Objekte ab, sammelt das
    /// herumliegende Material ein, ebnet Boden und bringt die Waren ins Lager.
    /// Solange er arbeitet, übernimmt er die Eingabe.
    /// </summary>
    public static class PlayerWorker
    {
        /// <summary>
        /// Targets still waiting to be worked; the current target is taken out of it when chosen,
        /// so the list never holds the object being worked on.
        /// </summary>
        public static readonly List<GameObject> Queue = new List<GameObject>();
        static readonly FieldInfo fiPicked = AccessTools.Field(typeof(Pickable), "m_picked");

        /// <summary>
        /// Holds while any state other than Idle runs, targets remain, or leveling work exists,
        /// even when Anno mode is off and Tick does nothing.
        /// </summary>
        public static bool Busy => state != S.Idle || Queue.Count > 0 || Leveling.HasWork(true);
        /// <summary>
        /// Set by MoveTo and cleared by Release, Stop, or when Idle starts new work; while it
        /// holds, Idle will not begin a delivery run.
        /// </summary>
        public static bool Held { get; private set; }
        public static bool Controlling => Busy && AnnoMode.Active;

        /// <summary>
        /// Resolves a hit collider to the root object that can be cleared, or null. Building
        /// pieces, characters and objects whose ZDO carries anno_field are never returned.
        /// </summary>
        public static GameObject Clearable(Component c)
        {
            if (c == null || c.GetComponentInParent<Piece>() || c.GetComponentInParent<Character>()) return null;
            // Order of lookup decides the result: a collider under both a TreeBase and a Pickable
            // resolves to the tree.
            Component x = (Component)c.GetComponentInParent<TreeBase>() ?? c.GetComponentInParent<TreeLog>()
                        ?? c.GetComponentInParent<MineRock5>() ?? c.GetComponentInParent<MineRock>()
                        ?? c.GetComponentInParent<Destructible>() ?? (Component)c.GetComponentInParent<Pickable>();
            if (x == null) return null;
            ZNetView z = x.GetComponent<ZNetView>();
            if (z != null && z.IsValid() && z.GetZDO().GetBool("anno_field", false)) return null;
            return x.gameObject;
        }

        /// <summary>
        /// Sorts an object into a display category, first by component and then by lowercase name.
        /// Example: a name "Stone_stub" with none of the components gives "Stumps", because the
        /// stump test runs before the rock test. Null gives "".
        /// </summary>
        public static string Kind(GameObject g)
        {
            if (g == null) return "";
            if (g.GetComponent<TreeBase>()) return "Trees";
            if (g.GetComponent<TreeLog>()) return "Logs";
            if (g.GetComponent<MineRock5>() || g.GetComponent<MineRock>()) return "Rocks";
            if (g.GetComponent<Pickable>()) return "Pickables";
            string n = g.name.ToLowerInvariant();
            if (n.Contains("stub") || n.Contains("stump")) return "Stumps";
            if (n.Contains("rock") || n.Contains("stone")) return "Stones";
            return "Bushes & other";
        }

        // ------------------------------------------------------------------

        public static string StateText
        {
            get
            {
                switch (state)
                {
                    case S.Walk: return "walking there (" + Queue.Count + " left)";
                    // While working, the text names a building piece, says picking for a Pickable,
                    // and otherwise says clearing.
                    case S.Work: return target && target.GetComponent<Piece>() ? "taking down " + Blockers.NameOf(target.GetComponent<Piece>()) : target && target.GetComponent<Pickable>() ? "picking" : "clearing";
                    case S.Collect: return "picking up";
                    case S.Deliver: return "hauling everything to the warehouse";
                    case S.Goto: return "walking to the marked spot";
                    case S.Level: return "leveling the ground (" + Leveling.SpotsLeft(true) + " spots left)";
                    // Idle with queued targets means the next Tick will pick one.
                    default: return Queue.Count > 0 ? "starting..." : "nothing to do";
                }
            }
        }

        /// <summary>Startet den Abbau – der Viking rennt selbst hin und holt das Material.</summary>
        public static void Order(IEnumerable<GameObject> things)
        {
            // Null entries and objects already queued are skipped, and each new target is marked
            // as a worker order.
            foreach (GameObject g in things)
            {
                if (g != null && !Queue.Contains(g))
                {
                    Queue.Add(g);
                    ClearOrders.Mark(g, viking: true, on: true);
                }
            }
            deliverPause = 0; // neuer Einsatz – Abliefern wieder erlaubt
            // The count includes targets queued by earlier orders.
            AnnoMode.Toast("Your Viking is clearing " + Queue.Count + " objects");
        }

        /// <summary>„Jetzt übernehme ich!“ – der Viking geht zu einem Wegpunkt und wartet dort.</summary>
        public static void MoveTo(Vector3 p)
        {
            if (P == null || P.IsDead()) return;
            // Stop(true) empties the queue, cancels leveling and sets a 60 s delivery pause; Held
            // must be set after it, because Stop clears Held.
            Stop(true);
            gotoPos = p;
            Held = true;
            Go(S.Goto);
            Features.Use("military.viking_orders");
        }

        public static void Release()
        {
            Held = false;
            // Only the waypoint walk ends here; clearing, leveling or delivery already under way
            // go on.
            if (state == S.Goto) Go(S.Idle);
        }

        /// <summary>Reißt Selbstbau-Teile ein: er läuft hin, hämmert, sammelt – das Material kommt ins Lager.</summary>
        public static void OrderTakeDown(IEnumerable<GameObject> pieces)
        {
            // Unlike Order, no clear-order mark and no toast are made, and the current target is
            // excluded so it cannot be queued twice.
            foreach (GameObject g in pieces)
            {
                if (g != null && !Queue.Contains(g) && g != target) Queue.Add(g);
            }
            deliverPause = 0;
        }

        /// <summary>Ob das Objekt gerade sein Ziel ist oder in seiner Warteschlange steht.</summary>
        public static bool Has(ZDOID id)
        {
            // The last target only counts while a job runs, because Stop and finished jobs leave
            // it behind.
            if (state != S.Idle && Uid(target) == id) return true;
            foreach (GameObject g in Queue) if (Uid(g) == id) return true;
            return false;
        }

        /// <summary>
        /// Returns ZDOID.None for a null object or one without a valid network view, so such
        /// objects never match in Has.
        /// </summary>
        static ZDOID Uid(GameObject g)
        {
            ZNetView z = g != null ? g.GetComponent<ZNetView>() : null;
            return z != null && z.IsValid() ? z.GetZDO().m_uid : ZDOID.None;
        }

        /// <summary>
        /// Removes a building piece by one of several routes. If Blockers gives a reason, the piece
        /// stays and only a toast appears. Walls go through Walls.Remove. Colony objects and roads
        /// vanish without dropping resources. Anything else runs its IRemoved hook and is then
        /// removed through WearNTear, or drops its resources and is destroyed.
        /// </summary>
        static void TakeDown(Piece piece)
        {
            string reason = Blockers.WhyNot(piece);
            if (reason != null)
            {
                AnnoMode.Toast(Blockers.NameOf(piece) + " stays: " + reason);
                return;
            }
            Features.Use("build.viking_clear");
            ZNetView zn = piece.GetComponent<ZNetView>();
            ZDO zdo = zn.GetZDO();
            if (zdo.GetBool("anno_wall", false)) { Walls.Remove(piece.gameObject); return; }
            // Ownership is claimed before the removal steps below act on the network object.
            if (!zn.IsOwner()) zn.ClaimOwnership();
            if (Col.IsColonyObject(zdo) || zdo.GetBool("anno_road", false))
            {
                try { piece.m_placeEffect.Create(piece.transform.position, piece.transform.rotation, null, 1); } catch (Exception e) { Plugin.Quiet(e, "PlayerWorker.TakeDown fx"); }
                ZNetScene.instance.Destroy(piece.gameObject);
                return;
            }
            // The hook runs before the resource drop and destruction.
            try { piece.GetComponent<IRemoved>()?.OnRemoved(); } catch (Exception e) { Plugin.Quiet(e, "PlayerWorker.TakeDown"); }
            WearNTear wnt = piece.GetComponent<WearNTear>();
            if (wnt != null) { wnt.Remove(); return; }
            piece.DropResources();
            try { piece.m_placeEffect.Create(piece.transform.position, piece.transform.rotation, piece.transform, 1); } catch (Exception e) { Plugin.Quiet(e, "PlayerWorker.TakeDown fx"); }
            ZNetScene.instance.Destroy(piece.gameObject);
        }

        /// <summary>Die Animation, die der Spieler beim Abbau sieht – der Viking muss sie bekommen.</summary>
        static void Swing(Player pl, string trigger)
        {
            // Failures are only logged quietly, so a missing animator never stops the work.
            try { ZSyncAnimation a = pl.GetComponent<ZSyncAnimation>(); if (a != null) a.SetTrigger(trigger); } catch (Exception e) { Plugin.Quiet(e, "PlayerWorker.Swing"); }
        }

        /// <summary>
        /// Queues every stump within 3.5 m of a finished work spot as a new worker order, skipping
        /// ones already queued.
        /// </summary>
        static void QueueStumps(Vector3 at)
        {
            foreach (Collider c in Physics.OverlapSphere(at, 3.5f, Settler.NatureMask, QueryTriggerInteraction.Ignore))
            {
                GameObject g = Clearable(c);
                if (g != null && Kind(g) == "Stumps" && !Queue.Contains(g))
                {
                    Queue.Add(g);
                    ClearOrders.Mark(g, viking: true, on: true);
                    Features.Use("clear.stumps");
                }
            }
        }

        /// <summary>
        /// Worker states; Goto is the waypoint walk started by MoveTo.
        /// </summary>
        enum S { Idle, Walk, Work, Collect, Deliver, Level, Goto }
        static FieldInfo fiHitAreas = AccessTools.Field(typeof(MineRock5), "m_hitAreas");
        /// <summary>
        /// Last frame delta, used by WalkTo for its path and stuck timers; it is set at the start
        /// of each active Tick.
        /// </summary>
        static float tickDt = 0.02f;
        static S state;
        static GameObject target;
        static Leveling.Spot levelSpot;
        static bool levelAt;
        static Vector3 workSpot;
        /// <summary>
        /// timer counts seconds since the last Go; swingCd counts down to the next swing.
        /// </summary>
        static float timer, swingCd;
        /// <summary>
        /// Wishes written by Tick and read by ApplyControls; attackPulse lasts for one
        /// ApplyControls call only.
        /// </summary>
        static bool wantMove, wantRun, attackPulse;
        static float wantYaw;
        static Vector3 gotoPos;
        static Vector3 lastPos;
        static float pathT, stuckT, detourT;
        /// <summary>
        /// detourSide flips between 1 and -1, so successive detours go to alternate sides.
        /// </summary>
        static int pathIdx, detourSide = 1;
        static readonly List<Vector3> path = new List<Vector3>();
        /// <summary>
        /// Starts far away so that the first WalkTo always differs by more than 1 m and requests a
        /// path.
        /// </summary>
        static Vector3 pathGoal = new Vector3(1e9f, 0, 0);
        /// <summary>
        /// Layer mask for the unstick checks, filled on first use.
        /// </summary>
        static int BlockMask;
        static FieldInfo fiAreaCollider, fiAreaHealth;
        /// <summary>
        /// Time.time before which Idle will not start a delivery; 0 allows it at once.
        /// </summary>
        static float deliverPause;

        public static void Stop(bool byUser = false)
        {
            // Every queued target and the current one lose their worker mark before the list is
            // cleared.
            foreach (GameObject g in Queue) ClearOrders.Mark(g, viking: true, on: false);
            ClearOrders.Mark(target, viking: true, on: false);
            Queue.Clear();
            Held = false;
            Leveling.Release(levelSpot);
            levelSpot = null;
            // Only a user stop cancels the leveling marks; other stops just hand back the claimed
            // spot.
            if (byUser) Leveling.Cancel(true);
            // State is set directly, so timer is not reset here; the next Go resets it.
            state = S.Idle;
            deliverPause = Time.time + 60f; // nach einem abgebrochenen Einsatz erst wieder an die Lager
            target = null;
            wantMove = attackPulse = false;
        }

        static Player P => Player.m_localPlayer;

        /// <summary>
        /// Horizontal distance only. Example: (3, 10, 4) gives 5, because the height is dropped.
        /// </summary>
        static float Flat(Vector3 v)
        {
            v.y = 0;
            return v.magnitude;
        }

        /// <summary>
        /// A target is finished when it has been destroyed or, for a Pickable, when its private
        /// picked flag is set; any other live object counts as unfinished.
        /// </summary>
        static bool Done(GameObject t)
        {
            if (t == null) return true;
            Pickable pk = t.GetComponent<Pickable>();
            if (pk != null && fiPicked != null && (bool)fiPicked.GetValue(pk)) return true;
            return false;
        }

        /// <summary>Armlänge zum Objekt: die Breite seines echten Colliders – der Viking soll anfassen, nicht davorstehen.</summary>
        static float Reach(GameObject t)
        {
            if (t.GetComponent<Pickable>() != null) return 1.4f;
            float w = 0;
            foreach (Collider c in t.GetComponentsInChildren<Collider>())
            {
                if (c.isTrigger) continue;
                Vector3 e = c.bounds.extents;
                w = Mathf.Max(w, Mathf.Max(e.x, e.z));
            }
            return Mathf.Clamp(w + 1.2f, 1.8f, 7f);
        }

        public static void Tick(float dt)
        {
            Player pl = P;
            // A missing or dead player ends the job without cancelling leveling.
            if (pl == null || pl.IsDead()) { Stop(); return; }
            // Movement wishes are cleared before the mode check, so outside Anno mode the worker
            // sends no movement.
            wantMove = false;
            wantRun = false;
            if (!AnnoMode.Active) return; // auf Normal hört er zu (außer „Jetzt übernehme ich”)

            timer += dt;
            swingCd -= dt;
            tickDt = dt;

            switch (state)
            {
                case S.Idle:
                    foreach (GameObject g in Queue)
                        if (g != null && Done(g)) ClearOrders.Mark(g, viking: true, on: false);
                    // Done also removes nulls and destroyed objects, so the nearest-target search
                    // below never sees them.
                    Queue.RemoveAll(Done);
                    if (Queue.Count > 0)
                    {
                        // The closest remaining target by squared distance is taken next, not the
                        // oldest.
                        target = Queue.OrderBy(t => (t.transform.position - pl.transform.position).sqrMagnitude).First();
                        Queue.Remove(target);
                        Held = false;
                        Go(S.Walk);
                    }
                    else if (Leveling.HasWork(true) && (levelSpot = Leveling.Claim(pl.transform.position, pl.transform.position, float.MaxValue, true)) != null)
                    {
                        // Nichts mehr zu räumen – der Viking ebnet den Boden an den markierten Stellen.
                        Held = false;
                        Go(S.Level);
                        // A fresh leveling spot is walked to first; levelAt turns true on arrival.
                        levelAt = false;
                    }
                    else if (!Held && Time.time >= deliverPause && MaterialCount() > 0 && Economy.NearestLager(pl.transform.position) != null)
                    {
                        // Delivery is the lowest priority: only with no targets and no leveling,
                        // with goods to deliver, when not held, when not paused and when a
                        // warehouse exists.
                        Go(S.Deliver);
                    }
                    break;

                case S.Goto:
                    // The walk ends on arrival within 1 m or after 120 s. Held stays set, so the
                    // worker waits there without delivering.
                    if (WalkTo(gotoPos, 1f) || timer > 120f) Go(S.Idle);
                    break;

                case S.Walk:
                    // A target that vanished or was picked meanwhile sends the worker back to Idle
                    // for the next one.
                    if (Done(target)) { Go(S.Idle); break; }
                    if (WalkTo(target.transform.position, Reach(target)))
                    {
                        Go(S.Work);
                        // A short 0.3 s delay before the first swing.
                        swingCd = 0.3f;
                        // The spot is kept because the target disappears when done, and the stump,
                        // log and drop searches are centered on it.
                        workSpot = target.transform.position;
                    }
                    else if (timer > 30f)
                    {
                        // After 30 s without arriving the target is unmarked and dropped, not
                        // re-queued.
                        ClearOrders.Mark(target, true, false);
                        Go(S.Idle);
                    }
                    break;

                case S.Work:
                    if (Done(target))
                    {
                        // Stumps are queued before the log search, so the logs are handled first
                        // and the stumps later from the queue.
                        if (Plugin.ClearStumps.Value) QueueStumps(workSpot);
                        // Stämme bleiben liegen – er zerlegt sie zuerst.
                        GameObject log = Near<TreeLog>(workSpot, 12f);
                        // Any log within 12 m becomes the next target, marked or not; workSpot
                        // moves to it on arrival.
                        if (log != null) { target = log; Go(S.Walk); break; }
                        Go(S.Collect);
                        break;
                    }
                    Face(target.transform.position);
                    Piece piece = target.GetComponent<Piece>();
                    if (piece != null)
                    {
                        if (swingCd <= 0f)
                        {
                            // Hammer swings every 0.8 s are only visible; the piece comes down
                            // after 1.7 s in Work. Example: swings near 0.3 s and 1.1 s, removal
                            // at 1.7 s.
                            swingCd = 0.8f;
                            Swing(pl, "swing_hammer");
                        }
                        if (timer > 1.7f)
                        {
                            TakeDown(piece);
                            // Collect follows even when TakeDown left the piece standing, so the
                            // piece is dropped from work.
                            target = null;
                            Go(S.Collect);
                        }
                        break;
                    }
                    Pickable pk = target.GetComponent<Pickable>();
                    if (pk != null)
                    {
                        // One interaction per target; Collect follows whether or not it succeeded.
                        try { pk.Interact(pl, false, false); ClearOrders.Mark(target, viking: true, on: false); } catch (Exception e) { Plugin.Quiet(e, "PlayerWorker.cs:154"); }
                        target = null;
                        Go(S.Collect);
                        break;
                    }
                    {
                        // A rock by component, or by name through Kind, selects the pickaxe;
                        // everything else gets an axe.
                        bool stone = target.GetComponent<MineRock5>() != null || target.GetComponent<MineRock>() != null || Kind(target) == "Stones";
                        EquipTool(pl, stone);
                        if (swingCd <= 0f)
                        {
                            swingCd = 1.15f;
                            // attackPulse only plays the attack input; the damage itself is
                            // applied directly below, once per 1.15 s.
                            attackPulse = true;
                            if (stone) Features.Use("fix.mining_holes");
                            // The damage receiver may sit on the object or on a parent.
                            if ((target.GetComponent<IDestructible>() ?? target.GetComponentInParent<IDestructible>()) is IDestructible d)
                            {
                                HitData hit = new HitData();
                                // Both chop and pickaxe damage are set, so one hit setup serves
                                // trees and rocks alike.
                                hit.m_damage.m_chop = 35f;
                                hit.m_damage.m_pickaxe = 35f;
                                hit.m_toolTier = 10;
                                // Aims from about chest height at the nearest real collider point.
                                AimHit(hit, target, pl.transform.position + Vector3.up);
                                hit.m_dir = (target.transform.position - pl.transform.position).normalized;
                                try { hit.SetAttacker(pl); } catch (Exception e) { Plugin.Quiet(e, "PlayerWorker.cs:174"); }
                                try { d.Damage(hit); } catch (Exception e) { Plugin.Warn("Abbauen: " + e.Message); }
                            }
                        }
                        // After 60 s of hitting, the target is given up and unmarked.
                        if (timer > 60f)
                        {
                            ClearOrders.Mark(target, true, false);
                            Go(S.Idle);
                        }
                    }
                    break;

                case S.Collect:
                    // Only the nearest drop is walked to, within 0.4 m; the pick-up itself is not
                    // done in this code.
                    GameObject drop = NearDrop(workSpot, 10f);
                    // The batch ends when no drop is left within 10 m or after 20 s.
                    if (drop == null || timer > 20f)
                        // Aber erst, wenn er wirklich nennenswert was tragen kann – sonst rennt er nach jedem Baum zur Truhe.
                        if (Queue.Count == 0 || MaterialCount() >= 60) Go(S.Deliver);
                        else Go(S.Idle);
                    else WalkTo(drop.transform.position, 0.4f);
                    break;

                case S.Level:
                    // A spot that became invalid, for example taken or finished elsewhere, is
                    // dropped.
                    if (!Leveling.Valid(levelSpot)) { levelSpot = null; Go(S.Idle); break; }
                    Vector3 lp = levelSpot.Pos;
                    if (!levelAt)
                    {
                        // Arrival counts when WalkTo reports it or when he is within 1.3 m flat,
                        // which is a little looser than the 1.1 m reach.
                        if (WalkTo(lp, 1.1f) || Flat(lp - pl.transform.position) <= 1.3f)
                        {
                            levelAt = true;
                            // timer restarts here, so the 1.8 s below measures work time only, not
                            // walking.
                            timer = 0;
                            swingCd = 0.2f;
                        }
                        else if (timer > 30f)
                        {
                            // A spot not reached in 30 s is skipped so another one can be claimed.
                            Leveling.Skip(levelSpot);
                            levelSpot = null;
                            Go(S.Idle);
                        }
                    }
                    else
                    {
                        // Being pushed more than 2.5 m away restarts the walk without resetting
                        // the spot.
                        if (Flat(lp - pl.transform.position) > 2.5f)
                        {
                            levelAt = false;
                            break; // weggeschoben – wieder hin
                        }
                        Face(lp);
                        EquipTool(pl, true); // mit der Spitzhacke, dieselbe Animation wie beim Felsenabbau
                        if (swingCd <= 0f)
                        {
                            // Pickaxe swings every 0.9 s; the spot is finished after 1.8 s on it.
                            swingCd = 0.9f;
                            Leveling.Swing(pl.gameObject, "swing_pickaxe");
                        }
                        if (timer > 1.8000001f)
                        {
                            Leveling.Finish(levelSpot);
                            levelSpot = null;
                            Go(S.Idle);
                        }
                    }
                    break;

                case S.Deliver:
                    // The nearest warehouse is looked up again each tick, so it can change on the
                    // way.
                    AnnoBuilding lager = Economy.NearestLager(pl.transform.position);
                    if (lager == null || MaterialCount() == 0)
                    {
                        Go(S.Idle);
                        break;
                    }
                    // After 40 s he unloads wherever he stands, whether he arrived or not.
                    if (WalkTo(lager.transform.position, 2.5f) || timer > 40f)
                    {
                        if (Unload(pl) == 0)
                        {
                            // Nothing accepted means a 45 s pause, so Idle does not start the same
                            // run again at once.
                            deliverPause = Time.time + 45f;
                            AnnoMode.Toast("Warehouse full – your Viking keeps the goods for now");
                        }
                        Go(S.Idle);
                    }
                    break;
            }
        }

        /// <summary>
        /// Every state change goes through here so that each state's timeouts start at zero.
        /// </summary>
        static void Go(S s)
        {
            state = s;
            timer = 0;
        }

        // ------------------------------------------------------------------

        /// <summary>
        /// Der Hieb muss den nächsten Punkt eines echten Colliders treffen – egal
        /// ob das Ziel aus vielen Teil-Collidern oder einem eckigen Block besteht.
        /// Sonst geht der Hieb ins Leere.
        /// </summary>
        public static void AimHit(HitData hit, GameObject target, Vector3 from)
        {
            if (target.GetComponent<MineRock5>() != null) Features.Use("fix.big_rocks");
            Collider best = null;
            float bd = float.MaxValue;
            Vector3 bp = target.transform.position + Vector3.up;
            foreach (Collider c in HitColliders(target))
            {
                // Disabled, trigger and inactive colliders would take no hit, so they are skipped.
                if (c == null || !c.enabled || c.isTrigger || !c.gameObject.activeInHierarchy) continue;
                Vector3 p = NearestPoint(c, from);
                float d = (p - from).sqrMagnitude;
                if (d < bd) { bd = d; best = c; bp = p; }
            }
            hit.m_hitCollider = best;
            hit.m_point = bp;
            hit.m_radius = best != null ? 0f : 0.5f;
        }

        static Vector3 NearestPoint(Collider c, Vector3 from)
        {
            // Collider.ClosestPoint supports only convex mesh colliders, so non-convex meshes use
            // their bounding box instead.
            if (c is MeshCollider mc && !mc.convex) return c.bounds.ClosestPoint(from);
            // On failure the bounds center is used, so a point is always returned.
            try { return c.ClosestPoint(from); } catch (Exception e) { Plugin.Quiet(e, "PlayerWorker.cs:239"); return c.bounds.center; }
        }

        /// <summary>Die echten Trefferzonen: bei Felsen die einzelnen m_hitAreas (mit ihrem Collider), sonst die Collider am Objekt.</summary>
        static List<Collider> HitColliders(GameObject target)
        {
            var list = new List<Collider>();
            MineRock5 m5 = target.GetComponent<MineRock5>();
            System.Collections.IList areas = m5 != null && fiHitAreas != null ? fiHitAreas.GetValue(m5) as System.Collections.IList : null;
            if (areas != null)
            {
                foreach (object a in areas)
                {
                    if (a == null) continue;
                    // The field handles are read once from the type of the first area and reused
                    // for all later rocks.
                    if (fiAreaCollider == null) { fiAreaCollider = AccessTools.Field(a.GetType(), "m_collider"); fiAreaHealth = AccessTools.Field(a.GetType(), "m_health"); }
                    Collider c = fiAreaCollider != null ? fiAreaCollider.GetValue(a) as Collider : null;
                    // Without a health field the area counts as intact.
                    float hp = fiAreaHealth != null ? (float)fiAreaHealth.GetValue(a) : 1f;
                    if (c != null && hp > 0f) list.Add(c);
                }
                if (list.Count > 0) return list;
            }
            list.AddRange(target.GetComponentsInChildren<Collider>());
            return list;
        }

        /// <summary>Wegstück zum Ziel – über das Pathfinding, damit er Hindernisse umgeht.</summary>
        static bool WalkTo(Vector3 p, float reach)
        {
            Player pl = P;
            Vector3 mine = pl.transform.position;
            float d = Flat(p - mine);
            if (d <= reach)
            {
                path.Clear();
                stuckT = 0;
                return true;
            }
            // Decremented by the current frame delta, so a path is requested at most every 2.5 s
            // while the goal stays put.
            pathT -= tickDt;
            if (Flat(p - pathGoal) > 1f || pathT <= 0f)
            {
                pathGoal = p;
                pathT = 2.5f;
                path.Clear();
                pathIdx = 0;
                try
                {
                    if (Pathfinding.instance != null)
                        Pathfinding.instance.GetPath(mine, p, path, Pathfinding.AgentType.Humanoid, false, true, false);
                }
                catch (Exception e)
                {
                    Plugin.Quiet(e, "PlayerWorker.cs:284");
                    path.Clear();
                }
            }
            while (pathIdx < path.Count && Flat(path[pathIdx] - mine) < 1f) pathIdx++;
            Vector3 step = pathIdx < path.Count ? path[pathIdx] : p;
            // lastPos only moves once he has gone 0.35 m from it, so slow creeping still adds up
            // to stuck time.
            if (Flat(mine - lastPos) > 0.35f)
            {
                lastPos = mine;
                stuckT = 0;
            }
            else stuckT += tickDt;
            // Steckt er fest: zur Seite ausweichen, dann frischer Pfad.
            // Hilft das nicht, wird er ein Stück an eine freie Stelle versetzt.
            if (stuckT > 1.2f && detourT <= 0f)
            {
                detourT = 0.9f;
                detourSide = -detourSide;
                pathT = 0;
            }
            if (detourT > 0f)
            {
                detourT -= tickDt;
                Vector3 fwd = step - mine;
                fwd.y = 0;
                if (fwd.sqrMagnitude < 0.01f) fwd = pl.transform.forward;
                // The step points 3 m ahead at 75° to the left or right of the intended heading.
                step = mine + Quaternion.Euler(0f, 75f * detourSide, 0f) * fwd.normalized * 3f;
            }
            if (stuckT > 4f)
            {
                Vector3 f = (pathIdx < path.Count ? path[pathIdx] : p) - mine;
                f.y = 0;
                if (f.sqrMagnitude < 0.01f) f = pl.transform.forward;
                f.Normalize();
                if (BlockMask == 0) BlockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
                // Straight ahead first, then pairs turning wider. Example: with 0° blocked, 50° is
                // tried, then -50°.
                float[] offs = { 0f, 50f, -50f, 95f, -95f, 140f, -140f };
                for (int i = 0; i < offs.Length; i++)
                {
                    Vector3 dir = Quaternion.Euler(0f, offs[i], 0f) * f;
                    Vector3 spot = mine + dir * 1.4f;
                    spot.y = Util.Ground(spot) + 0.1f;
                    // Only a rise of more than 1.2 m is ruled out; a lower spot is allowed.
                    if (spot.y - mine.y > 1.2f) continue;
                    // The way there must be clear at 1 m height and the spot must have room for a
                    // capsule of body height.
                    if (Physics.SphereCast(mine + Vector3.up * 1f, 0.3f, dir, out _, 1.4f, BlockMask)) continue;
                    if (Physics.CheckCapsule(spot + Vector3.up * 0.45f, spot + Vector3.up * 1.6f, 0.35f, BlockMask)) continue;
                    Rigidbody rb = pl.GetComponent<Rigidbody>();
                    // The Rigidbody is moved when present, so physics takes the new position.
                    if (rb != null) rb.position = spot; else pl.transform.position = spot;
                    lastPos = spot;
                    break;
                }
                // Reset whether or not a spot was found, so the next attempt waits another 4 s.
                stuckT = 0f;
                pathT = 0f;
            }
            Face(step);
            wantMove = true;
            // He runs only when more than 8 m away.
            wantRun = d > 8f;
            return false;
        }

        /// <summary>
        /// Yaw in degrees measured from +z toward +x. Example: a direction of (1, 0, 0) gives 90.
        /// Points almost on top of him keep the old yaw.
        /// </summary>
        static void Face(Vector3 p)
        {
            Vector3 d = p - P.transform.position;
            d.y = 0;
            if (d.sqrMagnitude > 0.001f) wantYaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Returns the object of the T component nearest to c among nature-layer colliders within
        /// r, measured by its transform position.
        /// </summary>
        static GameObject Near<T>(Vector3 c, float r) where T : Component
        {
            GameObject best = null;
            float bd = float.MaxValue;
            foreach (Collider col in Physics.OverlapSphere(c, r, Settler.NatureMask, QueryTriggerInteraction.Ignore))
            {
                T t = col.GetComponentInParent<T>();
                if (t == null) continue;
                float d = (t.transform.position - c).sqrMagnitude;
                if (d < bd) { bd = d; best = t.gameObject; }
            }
            return best;
        }

        /// <summary>
        /// Trigger colliders are included here. The distance is measured to the player, not to c,
        /// so he takes the closest drop inside the circle.
        /// </summary>
        static GameObject NearDrop(Vector3 c, float r)
        {
            GameObject best = null;
            float bd = float.MaxValue;
            foreach (Collider col in Physics.OverlapSphere(c, r, Settler.ItemMask, QueryTriggerInteraction.Collide))
            {
                ItemDrop d0 = col.GetComponentInParent<ItemDrop>();
                if (d0 == null || d0.m_itemData == null) continue;
                float d = (d0.transform.position - P.transform.position).sqrMagnitude;
                if (d < bd) { bd = d; best = d0.gameObject; }
            }
            return best;
        }

        /// <summary>
        /// Sums, per prefab, what ItemRules.Deliverable returns for the carried total, not the raw
        /// stack count.
        /// </summary>
        static int MaterialCount()
        {
            int n = 0;
            foreach (var g in P.GetInventory().GetAllItems().Where(ItemRules.IsGoods).GroupBy(ItemRules.PrefabOf))
                n += ItemRules.Deliverable(g.Key, g.Sum(i => i.m_stack));
            return n;
        }

        /// <summary>Setzt das Abliefern für eine Weile aus.</summary>
        public static void PauseDelivery(float secs)
        {
            deliverPause = Time.time + secs;
            // A running delivery stops at once; timer is not reset here.
            if (state == S.Deliver) state = S.Idle;
        }

        /// <summary>„Alles abliefern": was er im Rucksack trägt, geht sofort ins Lager – Reservierungen und Flüsse bleiben außen vor.</summary>
        public static int UnloadNow()
        {
            Player pl = P;
            if (pl == null) return 0;
            // Reservations are released and flows are switched off only for this unload; finally
            // switches flows back on even if Unload throws.
            ItemRules.ReleaseAll();
            Flows.Ignore = true;
            try { return Unload(pl); }
            finally { Flows.Ignore = false; }
        }

        /// <summary>Ins Lager, was der Viking an Baustoff trägt – nur so viel, wie die Kiste noch aufnimmt. Nur Ressourcen: keine Werkzeuge, keine Waffen.</summary>
        static int Unload(Player pl)
        {
            Inventory inv = pl.GetInventory();
            int moved = 0;
            foreach (var group in inv.GetAllItems().Where(ItemRules.IsGoods).GroupBy(ItemRules.PrefabOf).ToList())
            {
                int free = ItemRules.Deliverable(group.Key, group.Sum(i => i.m_stack));
                if (free <= 0) continue; // keine Annahmebereitschaft – behalten
                string name = group.First().m_shared.m_name;
                int refused = Economy.Add(group.Key, free, pl.transform.position);
                if (free - refused > 0) inv.RemoveItem(name, free - refused);
                moved += free - refused;
            }
            if (moved > 0) AnnoMode.Toast("+" + moved + " goods delivered to the warehouse");
            return moved;
        }

        /// <summary>Das passende Werkzeug – sonst fährt der Viking die Animation mit dem falschen.</summary>
        static void EquipTool(Player pl, bool rock)
        {
            try
            {
                Skills.SkillType want = rock ? Skills.SkillType.Pickaxes : Skills.SkillType.Axes;
                ItemDrop.ItemData cur = pl.GetCurrentWeapon();
                if (cur != null && cur.m_shared.m_skillType == want) return;
                ItemDrop.ItemData tool = pl.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_skillType == want)
                    ?? pl.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_skillType == Skills.SkillType.Axes);
                if (tool != null && tool != cur) pl.EquipItem(tool, true);
            }
            catch (Exception e) { Plugin.Quiet(e, "PlayerWorker.cs:419"); }
        }

        // ------------------------------------------------------------------
        // Übernahme: er bekommt dieselben Eingaben wie der Spieler.

        static MethodInfo miSet;
        /// <summary>
        /// Parameters of SetControls, read once so the argument array can be built by type and
        /// name.
        /// </summary>
        static ParameterInfo[] pars;
        static FieldInfo fiYaw;
        public static float ScriptYaw;
        public static bool ScriptRun;
        /// <summary>
        /// Scripted control runs until this time, also outside Anno mode; -1 means it is off.
        /// </summary>
        public static float ScriptUntil = -1f; // „Jetzt übernehme ich“: Skript bis zur Uhrzeit, auch aus dem Normalmodus

        /// <summary>
        /// Feeds either the scripted input or the worker's wishes into Player.SetControls. The
        /// method and the yaw field are looked up once. The look yaw is written directly, and each
        /// parameter is filled by its type and name.
        /// </summary>
        public static void ApplyControls()
        {
            bool script = P != null && Time.time < ScriptUntil;
            // Runs only while the worker controls the player or a script is active, and always
            // needs a player.
            if (!Controlling && !script || P == null) return;
            if (miSet == null)
            {
                miSet = AccessTools.Method(typeof(Player), "SetControls");
                pars = miSet != null ? miSet.GetParameters() : new ParameterInfo[0];
                fiYaw = AccessTools.Field(typeof(Player), "m_lookYaw");
                if (miSet == null) Plugin.Warn("Player.SetControls nicht gefunden");
            }
            if (miSet == null) return;
            // An active script overrides the worker's yaw, movement and run wish.
            float yaw = script ? ScriptYaw : wantYaw;
            bool mv = script || wantMove;
            bool rn = script ? ScriptRun : wantRun;
            if (fiYaw != null) fiYaw.SetValue(P, Quaternion.Euler(0f, yaw, 0f));
            object[] args = new object[pars.Length];
            for (int i = 0; i < pars.Length; i++)
            {
                Type t = pars[i].ParameterType;
                string nm = pars[i].Name.ToLowerInvariant();
                // The move vector is plain forward, so the heading comes from the yaw written
                // above.
                if (t == typeof(Vector3)) args[i] = nm.Contains("move") && mv ? Vector3.forward : Vector3.zero;
                else if (t == typeof(bool)) args[i] = nm == "attack" && attackPulse && !script || nm == "run" && rn;
                else args[i] = t.IsValueType ? Activator.CreateInstance(t) : null;
            }
            // The pulse is cleared after the arguments are built, so each pulse gives exactly one
            // attack input.
            attackPulse = false;
            miSet.Invoke(P, args);
        }
    }
}
