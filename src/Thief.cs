using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    // ---- simple behaviours ---------------------------------------------

    public class Idler : MonoBehaviour
    {
    }

    /*
     * THIEF   - sneaks in for the loot, runs with it
     * Two phases: walk to the loot spot, grab it, walk out the escape point.
     */
    public class Thief : MonoBehaviour
    {
        public Vector3 Store;         // where the loot is
        public Vector3 Escape;        // way out
        public int Loot;
        int phase;
        float time;
        Humanoid hum;
        static System.Reflection.MethodInfo miMoveTo;
        bool caught;

        void Awake()
        {
            hum = GetComponent<Humanoid>();
            if (hum != null)
            {
                hum.m_name = "Thief";
                hum.m_health = 60f;
                try { hum.SetMaxHealth(60f); } catch (Exception e) { Plugin.Quiet(e, "Events.cs:552"); }
                hum.SetHealth(60f);       // squishy: a hit makes a tidy ending
                // killed mid-heist == caught
                hum.m_onDeath += () => { caught = true; Events.ThiefCaught(this); };
            }
        }

        public void Tick(BaseAI ai, float dt)
        {
            time += dt;
            if (hum == null) return;
            Vector3 goal = phase == 0 ? Store : Escape;
            // Height is dropped so a slope or ledge cannot keep the thief outside the 5 or 6 unit
            // arrival radius.
            Vector3 delta = goal - transform.position; delta.y = 0f;
            if (phase == 0 && delta.magnitude < 5f) { phase = 1; Events.ThiefStole(this); }

            else if ((phase == 1 && delta.magnitude < 6f) || time > 150f)
            {
                Events.ThiefEscaped(this);
                var zv = GetComponent<ZNetView>();
                // Ownership is claimed before the destroy, and the return skips any move order on
                // the removed object.
                if (zv != null && zv.IsValid()) { zv.ClaimOwnership(); ZNetScene.instance.Destroy(gameObject); }
                return;
            }

            if (miMoveTo == null) miMoveTo = AccessTools.Method(typeof(BaseAI), "MoveTo",
                                                              new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
            // runs only while escaping with the loot
            Vector3 dest = goal;
            // Each move order goes at most 20 units ahead. Ground height is sampled again there,
            // since the straight-line point may sit above or below the terrain.
            if (delta.magnitude > 20f)
            {
                // long haul: go partway
                dest = transform.position + delta.normalized * 20f;
                dest.y = Util.Ground(dest);
            }
            try { miMoveTo.Invoke(ai, new object[] { dt, dest, 1.5f, phase == 1 }); }
            catch (Exception e) { Plugin.Quiet(e, "Events.cs:569"); }
        }

        void OnDestroy()
        {
            // Death already reported the catch, so this flag keeps a later destroy from reporting
            // it a second time.
            if (caught) return;       // death already did the bookkeeping
            bool dead = false;
            // Zero health also counts as caught here, in case the dead flag is not yet set.
            try { dead = hum != null && (hum.IsDead() || hum.GetHealth() <= 0f); } catch (Exception e) { Plugin.Quiet(e, "Events.cs:577"); }
            if (dead) Events.ThiefCaught(this);
        }
    }
}
