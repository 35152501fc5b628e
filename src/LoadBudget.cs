/*
 * Throttles ZNetScene object creation and removal while flying in anno mode. Before and After
 * bracket the main CreateObjects pass: Before narrows the near list to the closest pending objects
 * within a per-frame budget, and After times the call and updates msPerObj, from which Budget is
 * derived. BeforeDistant and AfterDistant do the same for the distant branch, using msPerDistant
 * and the time After left in LastMs. BeforeRemove lets only RemoveMax removals through per call
 * and slips the rest into the near list, so they stay until a later call. The hooks share entry
 * timestamps and counts, so each Before must be followed by its After.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    // Valheim brings a world into being inside ONE CreateObjects call, whether
    // it is there already (the per-frame top-up after arriving) or just came
    // back into range. On a big decayed settlement that is hundreds of objects
    // in one call: ZNetView.Awake runs the piece-tracking and the building
    // verification, Ship.Awake raycasts the rudder, the m_tiltGroundPoint
    // raycast+NavMesh on waded figures (only once the harvest goats are in
    // range - Humanoid.Awake itself no longer raycasts), the overridden LOD
    // tree bends
    // its branches - so the freeze strikes only once the town is visible, as a
    // long hitch. Holding Alt stops the hitch: it takes back the object budget
    // of prefabs that are not there yet.
    //
    // The limit only bites in flight: while standing still the game behaves
    // exactly as before. Pieces and every tree that is not overridden are
    // never limited - a world half there would build walls into thin air.
    public static class LoadBudget
    {
        public static bool On = true;
        // Object-loading time allowed per frame, in ms. The flying frame rate
        // is set by how much of this goes on objects, not on drawing; 12 ms
        // still leaves the frame room under a state-of-the-art skip.
        public static float TargetMs = 12f;
        /// <summary>
        /// Smoothed cost of one created object, updated in After. At the start Budget is floor(12 /
        /// 0.4) = 30 objects.
        /// </summary>
        private static float msPerObj = 0.4f;          // typical object
        /// <summary>
        /// int.MinValue guarantees the first Before call registers a zone change and opens the 3 s
        /// reload window.
        /// </summary>
        private static int lastZx = int.MinValue;
        private static float zoneChangedAt = -100f;
        /// <summary>
        /// sub is the replacement near list handed back to the caller; must collects terrain and
        /// prioritized objects, which are never cut.
        /// </summary>
        private static readonly List<ZDO> sub = new List<ZDO>(512);
        private static readonly List<ZDO> must = new List<ZDO>(256);
        /// <summary>
        /// cand and cd are parallel arrays of pending ZDOs and their squared distances. Before
        /// grows both together by doubling, and they are reused across frames.
        /// </summary>
        private static ZDO[] cand = new ZDO[8192];
        private static float[] cd = new float[8192];
        // CreateObjects is not told apart from the jump's temporary log-out,
        // so this is looked up by name.
        private static readonly AccessTools.FieldRef<ZNetScene,
            System.Collections.Generic.Dictionary<ZDO, ZNetView>> fInst = Ref();

        /// <summary>
        /// Returns null when the field lookup throws, which makes Active false and turns every hook
        /// into a no-op.
        /// </summary>
        private static AccessTools.FieldRef<ZNetScene,
            System.Collections.Generic.Dictionary<ZDO, ZNetView>> Ref()
        {
            try
            {
                return AccessTools.FieldRefAccess<ZNetScene,
                    System.Collections.Generic.Dictionary<ZDO, ZNetView>>("m_instances");
            }
            catch (Exception) { return null; }
        }

        private static bool Active
        {
            get
            {
                return On && fInst != null
                    // The furniture jump walks FORWARD in the reference
                    // coordinates (free of the void) on purpose - then the
                    // field is as full as in flight, and the object alone goes
                    // over it.
&& AnnoMode.Active
                    && (Plugin.SmoothFlight == null || Plugin.SmoothFlight.Value);
            }
        }

        // The budget actually in use. Alt halves it for a long flight: every
        // frame it is held, the free window moves on, and the zone drops out
        // of range - the world you have come to see with.
        private static float Ms { get { return AnnoMode.LoadHeld ? TargetMs * 0.5f : TargetMs; } }

        /// <summary>
        /// Objects allowed per call: the budget in ms divided by the measured per-object cost,
        /// floored and clamped to 4..400. At 12 ms and 0.4 ms each this gives 30; with Alt held it
        /// gives 6 / 0.4 = 15.
        /// </summary>
        public static int Budget
        {
            get
            {
                return Mathf.Clamp(Mathf.FloorToInt(Ms / Mathf.Max(0.02f, msPerObj)), 4, 400);
            }
        }

        private static readonly HashSet<ZDO> keepSet = new HashSet<ZDO>();
        private static readonly List<ZDO> remNear = new List<ZDO>(1024);
        private static readonly List<ZDO> gone = new List<ZDO>(1024);

        // The step that actually trips the calm flight: ZNetScene.RemoveObjects.
        // It iterates m_instances - hundreds of spawned prefabs, close to two
        // thousand in the area itself, when all is cached such as in the
        // garden - and for EVERY one of them asks whether it is in the near or
        // the far list (List.Contains on ZDO references). Not by Alt: it is the
        // very distance jump of a furniture assertion of more than 4,000 units,
        // and the garden is exactly that. CreateObjects comes before it, not a
        // single prefab is added or removed there - so calling CreateObjects
        // twice in one frame is harmless; only this pass has to be thinned.
        public static int RemoveMax = 100;
        /// <summary>
        /// These counters and the ones below feed Info only.
        /// </summary>
        public static int LastGone;
        public static int RemoveCalls;
        public static int RemoveDeferred;

        // A non-empty list wins over OutsideActiveArea between two updates, so a
        // list that was never emptied keeps a now-old destination forever -
        // exactly the huge jump afterwards. Runs just before every RemoveObjects.
        public static void BeforeRemove(
            ref System.Collections.Generic.List<ZDO> near,
            System.Collections.Generic.List<ZDO> distant)
        {
            // Runs for every RemoveObjects call but returns early unless the mode is active and
            // both lists are present.
            if (!Active || near == null || distant == null
                || ZNetScene.instance == null) return;
            var inst = fInst.Invoke(ZNetScene.instance);
            if (inst == null) return;
            // Trip only for a throw-away destination far from the field. A
            // loading screen OUTSIDE the jump (a portal, a dungeon, a ship back
            // to the home) is not flagged, and takes its full list - tripping
            // there would only let things linger a little longer than they did.
            if (inst.Count <= RemoveMax) return;

            // A HashSet turns the per-instance membership test into a hash lookup instead of a
            // list scan.
            keepSet.Clear();
            for (int i = 0; i < near.Count; i++)
                if (near[i] != null) keepSet.Add(near[i]);
            for (int i = 0; i < distant.Count; i++)
                if (distant[i] != null) keepSet.Add(distant[i]);

            gone.Clear();
            foreach (var kv in inst)
                if (kv.Key != null && !keepSet.Contains(kv.Key)) gone.Add(kv.Key);
            LastGone = gone.Count;
            // Emptied right away so no ZDO references are held between frames.
            keepSet.Clear();

            // The first RemoveMax go now, at the reference position that is
            // being left - the places you were standing stay correct. The rest
            // follow on the next frames, once RemoveObjects is again called
            // with the actual field; they stay on screen until they are gone.
            if (gone.Count <= RemoveMax) { gone.Clear(); return; }
            // Every removal candidate past the first RemoveMax is appended to the near list, so
            // the caller treats it as still wanted and keeps it. For example, 350 gone with
            // RemoveMax 100 defers 250. Which ones go first follows the dictionary's enumeration
            // order.
            remNear.Clear();
            remNear.AddRange(near);
            for (int i = RemoveMax; i < gone.Count; i++) remNear.Add(gone[i]);
            RemoveCalls++;
            RemoveDeferred += gone.Count - RemoveMax;
            gone.Clear();
            // The caller now receives the static remNear list, which the next BeforeRemove clears
            // and refills.
            near = remNear;                 // caller loops over its own list
        }

        // The distant branch of CreateObjects has its own budget, with no Alt
        // behind it - that is what made the drop-in when the town came into
        // range: ~75 buildings were created there in a single frame
        // (spawnedDistant climbing 75 per Alt-test) and their buildings were
        // gone until next mouse-over. Counted via m_spawnedCreatures, which the
        // distant branch is the only caller of. A no-op on a creature performs
        // exactly one creating call.
        private static float msPerDistant = 2f;
        public static int DistantLimited;
        public static int DistantCreated;

        /// <summary>
        /// The timestamp and count are taken before the Active check, so AfterDistant always
        /// measures. The cap uses the time the main pass left over: n = floor((Ms - LastMs) /
        /// msPerDistant), clamped to 1..50. With 12 ms, a main pass of 8 ms and 2 ms each, n is 2,
        /// and max is lowered to created + 1 if it was higher.
        /// </summary>
        public static void BeforeDistant(ref int max, int created)
        {
            dc0 = created;
            dt0 = Stopwatch.GetTimestamp();
            if (!Active) return;
            var left = Mathf.Max(0f, Ms - LastMs);
            var n = Mathf.Clamp(Mathf.FloorToInt(left / Mathf.Max(0.05f, msPerDistant)), 1, 50);
            if (created + n - 1 < max) { max = created + n - 1; DistantLimited++; }
        }

        /// <summary>
        /// Folds the measured per-object time into msPerDistant with weight 0.25. For example, 4
        /// objects in 20 ms give 5 ms each, so a value of 2 becomes 2.75. Calls that created
        /// nothing leave it unchanged.
        /// </summary>
        public static void AfterDistant(int created)
        {
            int n = created - dc0;
            if (n <= 0) return;
            double ms = (Stopwatch.GetTimestamp() - dt0) * 1000.0 / Stopwatch.Frequency;
            DistantCreated += n;
            msPerDistant = Mathf.Lerp(msPerDistant, Mathf.Clamp((float)(ms / n), 0.05f, 30f), 0.25f);
        }

        private static long dt0; private static int dc0;

        /// <summary>
        /// The entry count and timestamp are taken before any early return so that After still
        /// times the call.
        /// </summary>
        public static void Before(ref List<ZDO> near, int created)
        {
            c0 = created;
            t0 = Stopwatch.GetTimestamp();
            if (!Active || near == null || ZNetScene.instance == null
                || ZNet.instance == null) { reloading = false; return; }

            // Zone changes are timed against unscaled time, so the 3 s window is not affected by
            // the game's time scale.
            var refPos = ZNet.instance.GetReferencePosition();
            var z0 = ZoneSystem.GetZone(refPos);
            if (z0.x != lastZx || z0.y != lastZy)
            {
                lastZx = z0.x; lastZy = z0.y;
                zoneChangedAt = Time.unscaledTime;
            }

            // Inertia: while still RECOVERING a reload, even a new zone must not
            // be mistaken for a step - the reload itself moves the reference
            // position about, and that would keep the limit in force after
            // standing still long enough.
            bool reload = reloading
                || Time.unscaledTime - zoneChangedAt < 3f
                || Mathf.Abs(near.Count - lastNearCount) > 200;
            // Updated on every call, including the ones that return next, so a jump of more than
            // 200 is measured against the previous frame only.
            lastNearCount = near.Count;
            if (!reload) return;

            var inst = fInst.Invoke(ZNetScene.instance);
            if (inst == null) return;

            // Pick the nearest pending objects without sorting all of them -
            // near the field there can be several thousand of these per frame.
            int n = 0;
            must.Clear();
            for (int i = 0; i < near.Count; i++)
            {
                var z = near[i];
                // Objects that already have an instance need no creation and are not counted as
                // pending.
                if (z == null || inst.ContainsKey(z)) continue;
                var t = z.Type;
                if (t == ZDO.ObjectType.Terrain || t == ZDO.ObjectType.Prioritized)
                { must.Add(z); continue; }          // not budgeted, see below
                if (n == cand.Length)
                {
                    System.Array.Resize(ref cand, n * 2);
                    System.Array.Resize(ref cd, n * 2);
                }
                var p = z.GetPosition();
                // Squared XZ distance is used because only the order matters for Select, so no
                // square root is needed.
                float dx = p.x - refPos.x, dz = p.z - refPos.z;
                cand[n] = z; cd[n] = dx * dx + dz * dz;
                n++;
            }
            LastPending = n + must.Count;
            LastPendingFirst = must.Count;
            // For example, a Budget of 30 allows 3000 pending objects. At or under that the list
            // passes unchanged and reload mode ends.
            int allow = Budget * 100;               // the counter runs on
            if (n + must.Count <= allow)
            {
                reloading = false;
                // Clears references in the scratch array so finished candidates are not kept
                // alive.
                System.Array.Clear(cand, 0, n);
                return;
            }
            reloading = true;
            // Prioritized objects come out of the allowance first. With an allow of 3000 and 500
            // of them, the 2500 nearest ordinary objects remain, and if must exceeds allow none
            // remain.
            allow = Mathf.Max(0, allow - must.Count);
            Select(n, allow);

            sub.Clear();
            sub.AddRange(must);
            for (int i = 0; i < allow; i++) sub.Add(cand[i]);
            System.Array.Clear(cand, 0, n);          // do not keep references
            // The caller now iterates the static sub list instead of its own near list.
            near = sub;
            Limited++;
        }

        /// <summary>
        /// The sample needs at least three objects, so tiny calls whose time is mostly overhead do
        /// not skew msPerObj. For example, 15 objects in 9 ms give 0.6 ms each, and an average of
        /// 0.4 becomes 0.44.
        /// </summary>
        public static void After(int created)
        {
            int n = created - c0;
            double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            Calls++;
            Created += n;
            LastMs = (float)ms;
            if (n > MaxCreatedInCall) MaxCreatedInCall = n;
            if (n >= 3)
                msPerObj = Mathf.Lerp(msPerObj, Mathf.Clamp((float)(ms / n), 0.02f, 20f), 0.2f);
        }

        public static int Calls, Created, Limited, MaxCreatedInCall, LastPending;
        public static int LastPendingFirst;
        public static float LastMs;
        private static long t0;                     // Stopwatch ticks
        private static int c0;                      // created count on entry
        private static bool reloading;              // mid reconstruction
        private static int lastZy, lastNearCount;

        // k-th smallest by squared distance to the zone - quickselect, the
        // remainder is split around it, the order within the halves does not
        // matter because they are no longer in the list.
        private static void Select(int n, int k)
        {
            // This is a Hoare-style partition on cd, with cand swapped in step so each ZDO stays
            // paired with its distance.
            int lo = 0, hi = n - 1;
            while (lo < hi)
            {
                float pivot = cd[(lo + hi) >> 1];
                int i = lo, j = hi;
                while (true)
                {
                    while (cd[i] < pivot) i++;
                    while (cd[j] > pivot) j--;
                    if (i <= j)
                    {
                        float tf = cd[i]; cd[i] = cd[j]; cd[j] = tf;
                        var tz = cand[i]; cand[i] = cand[j]; cand[j] = tz;
                        i++; j--;
                    }
                    if (i > j) break;
                }
                // After a partition, [lo..j] is at most the pivot and [i..hi] at least the pivot.
                // The search continues in the part that holds index k-1, or stops when that index
                // lies between them, where the values equal the pivot. In the end cand[0..k) holds
                // the k nearest.
                if (k - 1 <= j) hi = j; else if (k - 1 >= i) lo = i; else break;
            }
        }

        public static string Info()
        {
            return "remove max " + RemoveMax
                + ": spread " + RemoveCalls + "x, last to go " + LastGone + " | distant "
                + DistantCreated + " made, limited " + DistantLimited + "x, "
                + msPerDistant.ToString("F1") + " ms each | load budget "
                + (On ? "on" : "off") + " " + TargetMs.ToString("F0") + " ms ("
                + Budget + " per call): calls " + Calls + ", created "
                + Created + " (most in one call " + MaxCreatedInCall + "), limited "
                + Limited + ", pending " + LastPending + " (ground/figures "
                + LastPendingFirst + "), " + msPerObj.ToString("F2") + " ms per object";
        }
    }
}
