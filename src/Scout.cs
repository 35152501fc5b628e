/*
 * Drives one scout character through its networked mode: riding hidden aboard a ship, or walking
 * toward a goal chosen by Scouts while revealing fog and discovering sites around it. Tick is the
 * per-frame step, called from outside; the All list tracks enabled scouts. Movement calls BaseAI's
 * non-public MoveTo, MoveTowards and StopMoving through reflection, with step-by-step fallbacks
 * when progress stalls: direct steering, then a short teleport hop, then reporting the path
 * blocked. StateOf turns a ZDO's stored mode into a status line without needing a live instance.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    public class Scout : MonoBehaviour
    {
        /// <summary>
        /// ZDO keys holding the scout's mode, target x/z, ship id and two further coordinates.
        /// </summary>
        public const string ModeKey = "anno_smode";
        public const string TxKey = "anno_stx";
        public const string TzKey = "anno_stz";
        public const string ShipKey = "anno_sship";
        public const string BxKey = "anno_sbx";
        public const string BzKey = "anno_sbz";
        /// <summary>
        /// Values stored under ModeKey.
        /// </summary>
        public const int Home = 0;
        public const int Auto = 1;
        public const int Target = 2;
        public const int Aboard = 3;

        public static readonly List<Scout> All = new List<Scout>();

        /// <summary>
        /// These lookups can be null. Each call site checks for that and catches exceptions thrown
        /// by Invoke.
        /// </summary>
        static readonly MethodInfo miMoveTo = AccessTools.Method(typeof(BaseAI), "MoveTo",
            new Type[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
        static readonly MethodInfo miStop = AccessTools.Method(typeof(BaseAI), "StopMoving");
        static readonly MethodInfo miTowards = AccessTools.Method(typeof(BaseAI), "MoveTowards",
            new Type[] { typeof(Vector3), typeof(bool) });

        BaseAI ai;
        Humanoid hum;
        ZNetView nv;
        /// <summary>
        /// Countdown timers in seconds: fog reveal, time without progress, time without a goal, and
        /// the re-hide interval while aboard.
        /// </summary>
        float revealT;
        float stuckT;
        float orphanT;
        Vector3 lastPos;
        bool lookDone;
        bool hidden;
        float hideT;

        public ZDO Z
        {
            get
            {
                if (nv == null || !nv.IsValid()) return null;
                return nv.GetZDO();
            }
        }

        public bool Valid
        {
            get { return Z != null && hum != null && !hum.IsDead(); }
        }

        public int Lodge
        {
            get
            {
                ZDO zdo = Z;
                if (zdo == null) return 0;
                return zdo.GetInt("anno_hbid", 0);
            }
        }

        /// <summary>
        /// Marks the character as a scout with 90 health and dresses it with the walker outfit.
        /// </summary>
        void Awake()
        {
            ai = GetComponent<BaseAI>();
            hum = GetComponent<Humanoid>();
            nv = GetComponent<ZNetView>();
            if (hum != null)
            {
                hum.m_name = "Scout";
                hum.m_health = 90f;
                Vikings.Outfit(hum, nv, Job.Walker);
            }
        }

        void OnEnable()
        {
            All.Add(this);
        }

        void OnDisable()
        {
            All.Remove(this);
        }

        public static string StateOf(ZDO z)
        {
            if (z == null) return "";
            int mode = z.GetInt(ModeKey, 0);
            Vector3 pos = z.GetPosition();
            // Missing target keys default to the current position, so the distance is then 0.
            Vector3 target = new Vector3(z.GetFloat(TxKey, pos.x), 0f, z.GetFloat(TzKey, pos.z));
            float dist = new Vector2(target.x - pos.x, target.z - pos.z).magnitude;
            bool hasBase = Scouts.HasBase(z);
            if (mode == Aboard)
            {
                ShipData ship = Ships.Get(z.GetInt(ShipKey, 0));
                return "aboard " + (ship != null ? "'" + ship.Name + "'" : "a ship");
            }
            // The home mode means a walk back to the ship whenever the scout has a base.
            if (hasBase && mode == Home) return "walking back to the ship";
            switch (mode)
            {
                case Auto:
                    if (!hasBase) return "exploring the fog";
                    return "exploring a new coast";
                case Target:
                    return "heading out (" + Mathf.RoundToInt(dist) + " m left)";
                // Home and any unknown mode value fall through here.
                default:
                    // Within 8 m of the lodge in home mode the scout counts as waiting there.
                    if (Scouts.Goal(z, pos, out Vector3 lodge)) dist = new Vector2(lodge.x - pos.x, lodge.z - pos.z).magnitude;
                    if (!(dist > 8f)) return "waiting at the lodge";
                    return "returning home";
            }
        }

        public void Tick(float dt)
        {
            ZDO zdo = Z;
            if (zdo == null || hum == null) return;
            // The look is applied only once per component, on the first tick that has a ZDO.
            if (!lookDone)
            {
                lookDone = true;
                try
                {
                    Vikings.ApplyLook(hum, nv);
                }
                catch (Exception ex)
                {
                    Plugin.Quiet(ex, "Scouts.cs:71");
                }
            }
            Util.OwnIfOrphan(nv);
            // Aboard, the renderers are hidden again every second in case something re-enables
            // them, and the AI is held still.
            if (zdo.GetInt(ModeKey, 0) == Aboard)
            {
                hideT -= dt;
                if (!hidden || hideT <= 0f)
                {
                    hideT = 1f;
                    Hide(true);
                }
                Stop();
                return;
            }
            if (hidden) Hide(false);

            // Every 0.5 s the sight radius, scaled by the tech multiplier, reveals fog and checks
            // site discovery.
            revealT -= dt;
            if (revealT <= 0f)
            {
                revealT = 0.5f;
                Fog.Reveal(transform.position, Scouts.Sight * Tech.ScoutRevealMult);
                Sites.CheckDiscover(transform.position, Scouts.Sight * Tech.ScoutRevealMult);
            }
            // Outside the watched area the scout stands still but still reveals fog.
            if (!Scouts.Watched(transform.position))
            {
                Stop();
                return;
            }

            Vector3 goal;
            // Without a goal the orphan timer runs; any tick with a goal resets it.
            if (!Scouts.Goal(zdo, transform.position, out goal))
            {
                Stop();
                Orphan(dt);
                return;
            }
            orphanT = 0f;

            float dist = Flat(goal - transform.position);
            // Within 2.5 m on the flat plane, the arrival is reported and the AI stops.
            if (dist < 2.5f)
            {
                Scouts.Reached(zdo, transform.position);
                Stop();
                return;
            }

            // Only flat movement of more than 0.6 m since the last mark counts as progress.
            if (Flat(transform.position - lastPos) > 0.6f)
            {
                lastPos = transform.position;
                stuckT = 0f;
            }
            else
            {
                stuckT += dt;
            }

            Vector3 dir = goal - transform.position;
            dir.y = 0f;
            dir.Normalize();

            // After 8 s stuck the scout hops 4 m toward the goal. Setting stuckT to 4 means
            // another hop follows 4 s later if it is still stuck.
            if (stuckT > 8f)
            {
                stuckT = 4f;
                Vector3 hop = transform.position + dir * 4f;
                float height = AnnoWorld.Height(hop);
                // A landing point below the water line plus 0.4 m is not used; Scouts is told the
                // path is blocked instead.
                if (height < AnnoWorld.Water + 0.4f)
                {
                    stuckT = 0f;
                    Scouts.Blocked(zdo, transform.position);
                    return;
                }
                hop.y = height + 0.3f;
                Expeditions.MoveBody(gameObject, hop);
                lastPos = hop;
                return;
            }

            // Between 2.5 s and 8 s stuck, the AI steers straight at the goal instead of pathing.
            if (stuckT > 2.5f)
            {
                if (miTowards != null && ai != null)
                {
                    try
                    {
                        miTowards.Invoke(ai, new object[] { dir, true });
                    }
                    catch (Exception ex)
                    {
                        Plugin.Quiet(ex, "Scouts.cs:106");
                    }
                }
                return;
            }

            Vector3 step = goal;
            // Far goals are approached in legs of at most 24 m, each set on the ground height. For
            // example, at 100 m the target is a point 24 m ahead.
            if (dist > 24f)
            {
                step = transform.position + dir * 24f;
                step.y = Util.Ground(step);
            }
            bool arrived = false;
            if (miMoveTo != null && ai != null)
            {
                try
                {
                    arrived = (bool)miMoveTo.Invoke(ai, new object[] { dt, step, 1.5f, true });
                }
                catch (Exception ex)
                {
                    Plugin.Quiet(ex, "Scouts.cs:115");
                }
            }
            // If MoveTo reports the step reached, the AI is pushed onward in the goal direction so
            // it keeps moving.
            if (arrived && miTowards != null && ai != null)
            {
                try
                {
                    miTowards.Invoke(ai, new object[] { dir, true });
                }
                catch (Exception ex)
                {
                    Plugin.Quiet(ex, "Scouts.cs:116");
                }
            }
        }

        void Orphan(float dt)
        {
            orphanT += dt;
            // The scout destroys itself only after 15 s without a goal, only if this client owns
            // it, and only if its lodge is not found and is known to be gone.
            if (orphanT > 15f && nv.IsOwner() && Scouts.LodgeOf(Lodge) == null && Scouts.LodgeKnownGone(Lodge))
            {
                ZNetScene.instance.Destroy(gameObject);
            }
        }

        void Stop()
        {
            if (ai != null && miStop != null)
            {
                try
                {
                    miStop.Invoke(ai, null);
                }
                catch (Exception ex)
                {
                    Plugin.Quiet(ex, "Scouts.cs:126");
                }
            }
        }

        static float Flat(Vector3 v)
        {
            v.y = 0f;
            return v.magnitude;
        }

        void Hide(bool hide)
        {
            hidden = hide;
            // Children are included even if inactive, so renderers enabled later are also covered.
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                if (r != null) r.enabled = !hide;
            }
        }
    }
}
