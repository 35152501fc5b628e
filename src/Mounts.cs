/*
 * Gives mounted soldiers a lox. Visual is called repeatedly for each rider: it builds a stripped
 * copy of the lox model once per rider transform and drives the copy's forward_speed from the
 * rider's movement between frames. Forget removes that copy and destroys it. Tick sets the rider's
 * run and walk speeds, switches the rider's seated pose, and deals a charge hit when the rider
 * moves fast near its target. Mounts are kept in one dictionary keyed by rider transform, and new
 * copies are first created under one shared inactive holder. Tick keeps its charge timer and last
 * position in variables that the caller owns and passes by reference.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.AI;
using BepInEx;
using HarmonyLib;

namespace ValheimAnno
{
    // Cavalry: riders sit on a lox and can charge. Two halves: a visual lox under the rider, animated from its
    // movement, and real stats (faster run and walk, charge damage).
    public static class Mounts
    {
        /// <summary>
        /// Outside the Mistlands speeds are multiplied by 1.45. Inside they are multiplied by 1.45
        /// × 0.7 = 1.015, so riders there are barely faster than on foot.
        /// </summary>
        public const float SpeedMult = 1.45f, MistMult = 0.7f, ChargeCooldown = 8f, ChargeMinSpeed = 4f;
        public const float ChargeBlunt = 45f, ChargePierce = 35f, ChargePush = 70f;

        /// <summary>
        /// Per-rider state: the cloned model, its Animator, whether that Animator has a
        /// forward_speed parameter, the rider's own visual, and the rider's position at the
        /// previous Visual call.
        /// </summary>
        private class Mount
        {
            public GameObject Go;
            public Animator Anim;
            public bool HasFwd;
            public Transform RiderVis;
            public Vector3 Last;
        }
        private static GameObject holder;
        private static readonly Dictionary<Transform, Mount> mounts = new Dictionary<Transform, Mount>();
        /// <summary>
        /// Saddle height above the lox root, measured once from the prefab; a negative value means
        /// it has not been measured yet.
        /// </summary>
        private static float saddleH = -1f;
        /// <summary>
        /// Reflection handle for the character's m_zanim field; if the field can't be found this is
        /// null and Tick skips the seated-pose switch.
        /// </summary>
        private static readonly System.Reflection.FieldInfo fZanim = AccessTools.Field(typeof(Character), "m_zanim");

        public static void Visual(Component s)
        {
            Mount m;
            // The first call for a rider builds its mount. A null result, from a missing prefab or
            // an exception, is stored as well, so no new build is tried until Forget removes the
            // entry.
            if (!mounts.TryGetValue(s.transform, out m))
            {
                try { m = Make(s); } catch (Exception e) { m = null; Plugin.Warn("[Mounts] " + e.Message); }
                mounts[s.transform] = m;
            }
            if (m == null || m.Go == null) return;
            Vector3 pos = s.transform.position;
            // Example: 0.1 m of horizontal movement in a 0.02 s frame gives forward_speed 5. A
            // zero deltaTime is skipped so nothing is divided by zero.
            if (m.Anim != null && m.HasFwd && Time.deltaTime > 0f)
            {
                Vector3 d = pos - m.Last; d.y = 0f;
                m.Anim.SetFloat("forward_speed", d.magnitude / Time.deltaTime);
            }
            m.Last = pos;
        }

        public static void Forget(Component s)
        {
            Mount m;
            // Entries whose build failed are removed too; only a live clone is destroyed.
            if (s == null || !mounts.TryGetValue(s.transform, out m)) return;
            mounts.Remove(s.transform);
            if (m != null && m.Go != null) UnityEngine.Object.Destroy(m.Go);
        }

        // Mounted riders run and walk faster, in the Mistlands less so. Standing still and not marching, the rider
        // uses the attached animation; riding fast enough into a close target deals a charge hit.
        public static void Tick(Soldier s, float baseRun, float baseWalk, ref float chargeReady, ref Vector3 lastPos)
        {
            Humanoid h = s.Hum;
            bool mist = WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(s.transform.position) == Heightmap.Biome.Mistlands;
            float mult = SpeedMult * (mist ? MistMult : 1f);
            if (mist) Features.Use("mil.cavalry_mist");
            // Run speed is the higher of the soldier's base speed and the marching speed, then
            // scaled; walk speed only scales the base.
            h.m_runSpeed = Mathf.Max(baseRun, Military.RunSpeed * Tech.MarchMult) * mult;
            h.m_walkSpeed = baseWalk * mult;
            Vector3 pos = s.transform.position;
            Vector3 d = pos - lastPos; d.y = 0f;
            // The distance since the previous call is divided by 0.5, so the speed is correct when
            // Tick runs every half second. Example: 2.5 m moved gives 5, which is above
            // ChargeMinSpeed of 4.
            float speed = d.magnitude / 0.5f;
            lastPos = pos;

            ZSyncAnimation z = fZanim != null ? fZanim.GetValue(h) as ZSyncAnimation : null;
            if (z != null)
            {
                Vector3 want;
                // The seated pose is used only when the rider is nearly still (under 0.6) and has
                // no march order.
                bool attach = speed < 0.6f && !s.Marching(out want);
                z.SetBool("attach_lox", attach);
                if (!attach) Features.Use("fix.rider_orders");
            }

            Character t = s.Target;
            if (t == null || t.IsDead() || Time.time < chargeReady || speed < ChargeMinSpeed) return;
            Vector3 dir = t.transform.position - pos; dir.y = 0f;
            // Range is 3.2 plus the target's radius, measured horizontally. The cooldown starts
            // only once a hit is actually attempted.
            if (dir.magnitude > 3.2f + t.GetRadius()) return;
            chargeReady = Time.time + ChargeCooldown;
            HitData hit = new HitData();
            hit.m_damage.m_blunt = ChargeBlunt * Tech.SoldierMult;
            hit.m_damage.m_pierce = ChargePierce * Tech.SoldierMult;
            hit.m_point = t.GetCenterPoint();
            hit.m_dir = dir.normalized;
            hit.m_pushForce = ChargePush;
            hit.SetAttacker(h);
            // If Damage throws, the exception is logged and swallowed; the cooldown already set
            // still applies.
            try { t.Damage(hit); Features.Use("mil.cavalry_charge"); }
            catch (Exception e) { Plugin.Quiet(e, "Mounts.Charge"); }
        }

        // Copy of the lox model without colliders or scripts, placed under the rider; the rider's visual is lifted to the saddle.
        private static Mount Make(Component s)
        {
            GameObject lox = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Lox") : null;
            Transform model = lox != null ? lox.transform.Find("Visual") : null;
            if (model == null) return null;
            if (saddleH < 0f)
            {
                Sadle sd = lox.GetComponentInChildren<Sadle>(true);
                // The saddle's attach point is converted into the prefab root's local space, so
                // its y is the height above the lox's feet. A missing saddle, or a value outside
                // 0.8 to 4, falls back to 1.9.
                saddleH = sd != null && sd.m_attachPoint != null ? lox.transform.InverseTransformPoint(sd.m_attachPoint.position).y : 1.9f;
                if (saddleH < 0.8f || saddleH > 4f) saddleH = 1.9f;
            }
            // The holder is inactive and survives scene loads. Instantiating under it keeps the
            // clone inactive, so the clone's scripts don't start before they are stripped.
            if (holder == null) { holder = new GameObject("AnnoMounts"); holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(holder); }
            GameObject go = UnityEngine.Object.Instantiate(model.gameObject, holder.transform, false);
            // DestroyImmediate removes colliders and scripts at once, before the clone is moved
            // under the rider and becomes active.
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(mb);
            foreach (Transform tr in go.GetComponentsInChildren<Transform>(true))
                if (tr.name.ToLowerInvariant().Contains("saddle")) tr.gameObject.SetActive(true);
            go.name = "AnnoLoxMount";
            go.transform.SetParent(s.transform, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            // The clone no longer sits under the prefab root, so the root's scale is multiplied in
            // to keep the model's size.
            go.transform.localScale = Vector3.Scale(model.localScale, lox.transform.localScale);
            Mount m = new Mount { Go = go, Anim = go.GetComponentInChildren<Animator>(), Last = s.transform.position };
            m.HasFwd = m.Anim != null && System.Linq.Enumerable.Any(m.Anim.parameters, pa => pa.name == "forward_speed");
            m.RiderVis = s.transform.Find("Visual");
            // The rider's own visual is lifted to 0.15 below the saddle height, which is 1.75 for
            // the 1.9 default.
            if (m.RiderVis != null) m.RiderVis.localPosition = new Vector3(0f, saddleH - 0.15f, 0f);
            Features.Use("mil.cavalry");
            return m;
        }
    }
}
