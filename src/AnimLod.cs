/*
 * Pauses and resumes piece effects, throttles the logic of idle far units, and steps far animators
 * by hand, each judged by distance from the camera. FxLod gathers pieces queued by Seen or
 * SeenGhost into a list, then checks a slice of that list on each Tick and switches effects off or
 * back on while keeping their earlier states. BodyLod.Tick sets a logic rate per unit, and SimStep
 * turns that rate into skipped steps that carry their time forward. AnimLod.FixedTick must run
 * once per fixed step: it drives BodyLod.Tick and steps far animators with the time saved up since
 * their last update. The Report methods put counters from all three into one status line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ValheimAnno
{
    // Effects on pieces (fire, embers, smoke, flame lights, sounds). Near the camera they play as always.
    // Beyond Far they are paused, and they come back once the camera is 10 m closer than that.
    public static class FxLod
    {
        /// <summary>
        /// Pause distance in metres. Tick squares it, and effects come back only inside Far - 10,
        /// so the default pauses beyond 60 m and resumes inside 50 m.
        /// </summary>
        public static float Far = 60f;
        /// <summary>
        /// One tracked piece, with the states its components had when it went to rest, so that
        /// waking brings back only what was on before.
        /// </summary>
        class Fx
        {
            public Piece P;               // null once the piece is gone
            public Vector3 Pos;
            public bool Off;              // currently resting
            public ParticleSystem[] Ps;
            /// <summary>
            /// The bool arrays are filled only when an entry goes to rest, and they match their
            /// component arrays by index.
            /// </summary>
            public bool[] PsWas;
            public ParticleSystemRenderer[] Pr;
            public bool[] PrEn;
            public AudioSource[] Au;
            public bool[] AuWas, AuEn;
            public Behaviour[] Zs;        // the piece's ZSFX scripts
            public bool[] ZsEn;
            public SmokeSpawner[] Sm;
            public LightFlicker[] Lf;
            public Light[] Li;
            public bool Ghost;            // a placement ghost: its lights rest too
            /// <summary>
            /// Allocated only for ghosts, because Set reads it only when Ghost is true.
            /// </summary>
            public bool[] LiEn;
        }
        /// <summary>
        /// Shared empty arrays let the loops in Set run zero times for ghosts without any null
        /// checks.
        /// </summary>
        static readonly AudioSource[] noAu = new AudioSource[0];
        static readonly Behaviour[] noZs = new Behaviour[0];
        static readonly SmokeSpawner[] noSm = new SmokeSpawner[0];
        static readonly LightFlicker[] noLf = new LightFlicker[0];
        static readonly bool[] noB = new bool[0];
        static readonly List<Fx> all = new List<Fx>();
        static readonly List<Piece> fresh = new List<Piece>();
        /// <summary>
        /// A piece is tracked only if its ZDO holds a non-zero int under this key.
        /// </summary>
        static readonly int HGroup = "anno_grp".GetStableHashCode();
        /// <summary>
        /// Round-robin cursor into all, so each Tick resumes where the last one stopped.
        /// </summary>
        static int idx;
        /// <summary>
        /// The number of entries now at rest; Set raises and lowers it.
        /// </summary>
        public static int Resting;

        // A ghost piece with active particles or lights: taken in right away, lights included.
        public static void SeenGhost(GameObject g)
        {
            // A ghost has no ZNetView check, and only active children are collected, unlike the
            // pieces handled in Tick.
            Piece p = g != null ? g.GetComponent<Piece>() : null;
            if (p == null) { return; }
            ParticleSystem[] ps = g.GetComponentsInChildren<ParticleSystem>(false);
            Light[] li = g.GetComponentsInChildren<Light>(false);
            // A ghost with neither particles nor lights has nothing to pause and is not tracked.
            if (ps.Length == 0 && li.Length == 0) { return; }
            ParticleSystemRenderer[] pr = g.GetComponentsInChildren<ParticleSystemRenderer>(false);
            all.Add(new Fx { P = p, Pos = g.transform.position, Ghost = true,
                Ps = ps, PsWas = new bool[ps.Length], Pr = pr,
                PrEn = new bool[pr.Length], Au = noAu, AuWas = noB, AuEn = noB, Zs = noZs, ZsEn = noB,
                Sm = noSm, Lf = noLf, Li = li, LiEn = new bool[li.Length] });
        }

        // A new piece: looked at by the next Tick.
        public static void Seen(Piece p) { if (p != null) { fresh.Add(p); } }

        public static void Reset()
        {
            // resting effects come back before the list is dropped
            for (int i = 0; i < all.Count; i++)
            {
                Fx f = all[i];
                // Set(f, false) restores what was playing; dead pieces are skipped because their
                // components are gone.
                if (f.Off && f.P != null) { Set(f, false); }
            }
            all.Clear();
            // Queued pieces survive a reset, so they are still examined on the next Tick.
            fresh.RemoveAll(p => p == null);
            idx = 0;
            // Set lowered the count while waking, but it is zeroed anyway because entries with
            // dead pieces were not woken.
            Resting = 0;
        }

        public static void Tick(float dt)
        {
            if (fresh.Count > 0)
            {
                // a bounded batch per frame, the rest next frames
                int take = Mathf.Min(fresh.Count, 2000);
                // At most 2000 queued pieces are handled per call, for example 5000 queued take
                // three Ticks (2000, 2000, 1000).
                for (int k = 0; k < take; k++)
                {
                    Piece p = fresh[k];
                    if (p == null) { continue; }
                    ZNetView v = p.GetComponent<ZNetView>();
                    // Pieces without a valid network view or without the group value are dropped
                    // for good, not queued again.
                    if (v == null || !v.IsValid() || v.GetZDO().GetInt(HGroup, 0) == 0) { continue; }
                    ParticleSystem[] ps = p.GetComponentsInChildren<ParticleSystem>(true);
                    AudioSource[] au = p.GetComponentsInChildren<AudioSource>(true);
                    // Inactive children are included (true), so effects that turn on later can
                    // still be paused.
                    if (ps.Length == 0 && au.Length == 0) { continue; }
                    ParticleSystemRenderer[] pr = p.GetComponentsInChildren<ParticleSystemRenderer>(true);
                    ZSFX[] zs = p.GetComponentsInChildren<ZSFX>(true);
                    LightFlicker[] lf = p.GetComponentsInChildren<LightFlicker>(true);
                    Fx f = new Fx { P = p, Pos = p.transform.position, Ps = ps,
                        PsWas = new bool[ps.Length],
                        Pr = pr, PrEn = new bool[pr.Length],
                        Au = au, AuWas = new bool[au.Length], AuEn = new bool[au.Length],
                        Zs = new Behaviour[zs.Length], ZsEn = new bool[zs.Length],
                        Sm = p.GetComponentsInChildren<SmokeSpawner>(true),
                        Lf = lf, Li = new Light[lf.Length] };
                    // ZSFX components are kept as Behaviour, since Set only toggles enabled on
                    // them.
                    for (int z = 0; z < zs.Length; z++) { f.Zs[z] = zs[z]; }
                    for (int i1 = 0; i1 < lf.Length; i1++)
                    {
                        // Each Light is paired with its flicker by index, and a flicker with no
                        // Light on its object leaves a null slot.
                        f.Li[i1] = lf[i1] != null ? lf[i1].GetComponent<Light>() : null;
                    }
                    all.Add(f);
                }
                // Only the handled batch is removed, so the remainder keeps its order for the next
                // Tick.
                fresh.RemoveRange(0, take);
            }
            if (all.Count == 0) { return; }
            GameCamera cam = GameCamera.instance;
            if (cam == null) { return; }
            Vector3 cp = cam.transform.position;
            bool on = CityMesh.On;
            // Squared distances avoid a square root, e.g. Far 60 gives 3600 to pause and 2500 to
            // wake.
            float far2 = Far * Far, back2 = (Far - 10f) * (Far - 10f);
            // About a thirtieth of the list per call, never fewer than 20, e.g. 900 entries check
            // 31 and 100 entries check 20.
            int budget = Mathf.Min(all.Count, Mathf.Max(20, all.Count / 30 + 1));
            for (int k = 0; k < budget && all.Count > 0; k++)
            {
                // Wraps the cursor after removals or at the end of the list.
                if (idx >= all.Count) { idx = 0; }
                Fx f = all[idx];
                // A removed entry does not advance idx, because the next entry slides into this
                // slot, and a resting one is taken off the count.
                if (f.P == null) { if (f.Off) { Resting--; } all.RemoveAt(idx); continue; }
                idx++;
                float d2 = (f.Pos - cp).sqrMagnitude;
                // Hysteresis: a resting entry must come inside back2 to wake, a playing one must
                // pass far2 to rest, and with CityMesh off everything wakes.
                bool off = on && (f.Off ? d2 > back2 : d2 > far2);
                if (off != f.Off)
                {
                    // The cached position is refreshed only when the state changes, so moved
                    // pieces are corrected at their next switch.
                    f.Pos = f.P.transform.position;
                    Set(f, off);
                }
                // the flicker scripts follow their light's enabled state
                if (on)
                {
                    for (int i2 = 0; i2 < f.Lf.Length; i2++)
                    {
                        LightFlicker lfl = f.Lf[i2];
                        Light l = f.Li[i2];
                        if (lfl != null && l != null && lfl.enabled != l.enabled) { lfl.enabled = l.enabled; }
                    }
                }
            }
        }

        /// <summary>
        /// Only call on a real change of state: going off twice would overwrite the saved states
        /// with the already disabled ones.
        /// </summary>
        static void Set(Fx f, bool off)
        {
            f.Off = off;
            Resting += off ? 1 : -1;
            try
            {
                for (int i = 0; i < f.Pr.Length; i++)
                {
                    ParticleSystemRenderer r = f.Pr[i];
                    if (r == null) { continue; }
                    // Renderers are hidden, and on waking only those that were enabled are shown
                    // again.
                    if (off) { f.PrEn[i] = r.enabled; r.enabled = false; } else if (f.PrEn[i]) { r.enabled = true; }
                }
                for (int i2 = 0; i2 < f.Ps.Length; i2++)
                {
                    ParticleSystem ps = f.Ps[i2];
                    if (ps == null) { continue; }
                    // StopEmittingAndClear also removes live particles, and only systems that were
                    // playing are restarted, and only while their object is active.
                    if (off) { f.PsWas[i2] = ps.isPlaying; if (f.PsWas[i2]) { ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear); } }
                    else if (f.PsWas[i2] && ps.gameObject.activeInHierarchy && !ps.isPlaying) { ps.Play(false); }
                }
                // the sound scripts go off before the audio sources and come back on after them
                if (off) { for (int i3 = 0; i3 < f.Zs.Length; i3++) { Behaviour zsb = f.Zs[i3]; if (zsb != null) { f.ZsEn[i3] = zsb.enabled; zsb.enabled = false; } } }
                for (int i4 = 0; i4 < f.Au.Length; i4++)
                {
                    AudioSource au = f.Au[i4];
                    if (au == null) { continue; }
                    if (off)
                    {
                        f.AuEn[i4] = au.enabled;
                        // A sound is replayed only if it was both enabled and playing at the
                        // pause.
                        f.AuWas[i4] = au.enabled && au.isPlaying;
                        au.enabled = false;
                    }
                    else if (f.AuEn[i4])
                    {
                        // Sources that were disabled before the pause stay disabled.
                        au.enabled = true;
                        if (f.AuWas[i4] && au.gameObject.activeInHierarchy && !au.isPlaying) { au.Play(); }
                    }
                }
                // and only now on
                if (!off) { for (int i5 = 0; i5 < f.Zs.Length; i5++) { Behaviour zsb = f.Zs[i5]; if (zsb != null && f.ZsEn[i5]) { zsb.enabled = true; } } }
                // Smoke spawners are not restored from a saved state: they are off while resting
                // and otherwise follow FireSmoke, which counts as allowed when that config entry
                // is null.
                foreach (var sm in f.Sm)
                {
                    // smoke only while playing and allowed by the config
                    if (sm != null) { sm.enabled = !off && (Plugin.FireSmoke == null || Plugin.FireSmoke.Value); }
                }
                // Every flicker is enabled on waking, and the sync loop in Tick then matches each
                // one to its light.
                if (!off) { for (int i6 = 0; i6 < f.Lf.Length; i6++) { if (f.Lf[i6] != null) { f.Lf[i6].enabled = true; } } }
                // Only ghost lights are turned off; the lights of ordinary pieces are left to
                // their flicker scripts.
                if (f.Ghost)
                {
                    for (int i = 0; i < f.Li.Length; i++)
                    {
                        Light l = f.Li[i];
                        if (l == null) { continue; }
                        if (off) { f.LiEn[i] = l.enabled; l.enabled = false; }
                        else if (f.LiEn[i]) { l.enabled = true; }
                    }
                }
            }
            catch (Exception e) { Plugin.Quiet(e, "FxLod.Set"); }
        }

        public static string Report()
        {
            return "fx pieces " + all.Count + " (resting " + Resting + ", beyond " + Far + " m)";
        }
    }

    // A far unit that is owned here, idle, on the ground and unthreatened: its logic runs every sixth step.
    // Otherwise it runs every step as before.
    public sealed class BodyLod
    {
        /// <summary>
        /// Keys are compared by reference identity, not by Unity's object equality, so an entry
        /// whose Humanoid was destroyed can still be found and removed.
        /// </summary>
        public static readonly Dictionary<Humanoid, BodyLod> Parts = new Dictionary<Humanoid, BodyLod>(new RefCmp());
        public static readonly List<BodyLod> All = new List<BodyLod>();
        sealed class RefCmp : IEqualityComparer<Humanoid>
        {
            public bool Equals(Humanoid a, Humanoid b) { return ReferenceEquals(a, b); }
            public int GetHashCode(Humanoid o) { return RuntimeHelpers.GetHashCode(o); }
        }

        public readonly Humanoid Hum;
        readonly ZNetView nv;
        readonly BaseAI ai;
        readonly Soldier sol;
        public int Lod;                 // 1 when the unit stands far out and sim is enabled
        public static int Skipped;      // reporting
        public static int Ran;
        /// <summary>
        /// Indexes 0 to 6 count the checks in Rate that forced every-step logic, and 7 counts the
        /// units that got the slow rate. All of them keep adding up on every rate check.
        /// </summary>
        public static readonly int[] Why = new int[8]; // which condition kept a unit at every-step logic
        public int SimEvery = 1;        // 1, or 6 for the otherwise idle
        public int SimCount;
        public float SimAcc;
        /// <summary>
        /// Health from the last check and the time of the last drop in it; -1 means no health has
        /// been read yet.
        /// </summary>
        float lastHp = -1f, hurtT = -100f;
        /// <summary>
        /// Counts Tick calls, and its parity picks which half of the units are rated.
        /// </summary>
        static int step;

        BodyLod(Humanoid h, ZNetView n, BaseAI a, Soldier s) { Hum = h; nv = n; ai = a; sol = s; }

        public static void Add(Humanoid h, ZNetView n, BaseAI a, Soldier s)
        {
            // Unity's null check also rejects destroyed objects, and a unit already present is
            // never added a second time.
            if (h == null || Parts.ContainsKey(h)) { return; }
            BodyLod b = new BodyLod(h, n, a, s);
            Parts[h] = b;
            All.Add(b);
        }

        public static void Drop(Humanoid h)
        {
            BodyLod b;
            // The cast tests for a real null reference, so a destroyed Humanoid still gets its
            // entry removed.
            if ((object)h == null || !Parts.TryGetValue(h, out b)) { return; }
            Parts.Remove(h);
            All.Remove(b);
        }

        // 1 = every-step logic, 6 = only every sixth
        int Rate()
        {
            Humanoid h = Hum;
            // Units owned by another peer or without a valid view always run every step.
            if (h == null || nv == null || !nv.IsValid() || !nv.IsOwner()) { Why[0]++; return 1; }
            float hp = h.GetHealth();
            // A drop of more than 0.01 since the last check marks the unit as hurt, and the next
            // ten seconds keep it at rate 1.
            if (lastHp >= 0f && hp < lastHp - 0.01f) { hurtT = Time.time; }
            lastHp = hp;
            // The checks run in order and the first match returns, so each unit adds to only one
            // Why counter per check.
            if (h.GetMoveDir().sqrMagnitude > 0.0001f || h.GetVelocity().sqrMagnitude > 0.01f) { Why[1]++; return 1; }
            if (Time.time - hurtT < 10f) { Why[2]++; return 1; }
            if (!h.IsOnGround() || h.InWater()) { Why[3]++; return 1; }
            if (h.IsDead() || h.InAttack() || h.IsStaggering()) { Why[4]++; return 1; }
            if (ai != null) { if (ai.IsAlerted() || ai.HaveTarget()) { Why[5]++; return 1; } }
            if (sol != null && sol.OrderTarget != null) { Why[6]++; return 1; }
            Why[7]++;
            // The feature is reported once per process, at the first unit that gets the slow rate.
            if (!usedFeature) { usedFeature = true; Features.Use("perf.idle_units"); }
            return 6;
        }
        static bool usedFeature;

        // False while the step is skipped; the skipped time is added to dt on the step that runs.
        public bool SimStep(ref float dt)
        {
            // With every 6 and dt 0.02, calls one to five return false and collect 0.1, and the
            // sixth returns true with dt 0.12.
            int every = SimEvery;
            // When the rate drops back to 1, time still held over is handed out at once, so none
            // of it is lost.
            if (every <= 1) { SimCount = 0; if (SimAcc > 0f) { dt += SimAcc; SimAcc = 0f; } return true; }
            if (++SimCount < every) { SimAcc += dt; return false; }
            SimCount = 0;
            dt += SimAcc;
            SimAcc = 0f;
            return true;
        }

        public static void Tick(bool on, Vector3 cp, float mid)
        {
            step++;
            for (int i = 0; i < All.Count; i++)
            {
                BodyLod p = All[i];
                Humanoid h = p.Hum;
                // With on false every unit counts as near and gets every-step logic.
                bool far = on && h != null && (h.transform.position - cp).sqrMagnitude > mid * mid;
                p.Lod = far ? 1 : 0;
                // Near units return to rate 1 at once, while far ones are re-rated only on
                // alternate steps, because (step + i) & 1 is read as an addition first.
                if (!far) { p.SimEvery = 1; continue; }
                // the rate check: alternate units each step
                if ((step + i & 1) != 0) { continue; }
                p.SimEvery = p.Rate();
            }
        }

        public static string Report()
        {
            int far = 0, every = 0, sold = 0;
            // A unit counts as a soldier when it has a Soldier part; all the others are reported
            // as scouts.
            foreach (BodyLod b in All) { if (b.Lod > 0) { far++; } if (b.SimEvery > 1) { every++; } if (b.sol != null) { sold++; } }
            return "units " + All.Count + " (soldiers/archers " + sold + ", scouts " + (All.Count - sold) +
                "), far " + far + ", logic every 6th " + every + ", steps skipped " + Skipped + " of " + (Skipped + Ran) +
                " | why full: foreign " + Why[0] + " moving " + Why[1] + " hurt " + Why[2] + " air/water " + Why[3] +
                " attack " + Why[4] + " target " + Why[5] + " order " + Why[6] + " / saved " + Why[7];
        }
    }

    // Far settlers and foreign civilians: their animator is disabled and stepped here instead, every third
    // fixed step beyond 60 m, every sixth beyond 110 m and every VeryFarEvery-th beyond 170 m.
    public static class AnimLod
    {
        public static bool Enabled = true;
        public static bool Sim = true;      // far unit logic at a reduced rate
        public static bool Extras = true;
        public static bool Sync = true;
        public static bool Lava = true;
        public static int VeryFarEvery = 16;   // above 170 m
        public static int SimSkipped, SimRan;  // reporting
        /// <summary>
        /// Distance bands in metres for the animation step rates: 3 past Mid, 6 past FarD,
        /// VeryFarEvery past VeryFar.
        /// </summary>
        const float Mid = 60f, FarD = 110f, VeryFar = 170f;
        static int step;
        public static int Manual;           // settlers on the coarse step
        public static int ManualForeign;    // and foreign civilians
        /// <summary>
        /// Call once per fixed step with that step's length: animation time builds up from fdt, and
        /// step staggers the work.
        /// </summary>
        public static void FixedTick(float fdt)
        {
            List<Settler> all = Settler.All;
            bool on = Enabled && CityMesh.On;
            // Runs every step even when animlod is off, so that units are set back to every-step
            // logic.
            BodyLod.Tick(on && Sim, CityMesh.CamPos, Mid);
            // After the feature is switched off, one more pass runs while settlers are coarse, and
            // it gives each animator back to Unity (far is false).
            if (!on && Manual == 0 && ManualForeign == 0) { return; }
            step++;
            Vector3 cp = CityMesh.CamPos;
            int manual = 0;
            for (int i = 0; i < all.Count; i++)
            {
                Settler s = all[i];
                // The cast skips Unity's check and drops only real nulls; the animator is looked
                // up once per settler and then cached.
                if ((object)s == null) { continue; }
                if (!s.AnimLooked) { s.AnimLooked = true; s.Anim = s.GetComponentInChildren<Animator>(); }
                Animator a = s.Anim;
                if ((object)a == null) { continue; }
                // A distance of 0 while off makes far false for everyone.
                float d2 = on ? (s.transform.position - cp).sqrMagnitude : 0f;
                // hysteresis between 57 and 63 m so a stationary unit at the threshold cannot thrash
                float mid = s.AnimManual ? 57f : 63f;
                bool far = on && d2 > mid * mid;
                if (far != s.AnimManual)
                {
                    // the animator may have been destroyed meanwhile
                    if (a == null) { s.Anim = null; continue; }
                    s.AnimManual = far;
                    s.AnimAcc = 0f;
                    // A disabled animator no longer updates on its own, so this loop steps it with
                    // a.Update below.
                    a.enabled = !far;
                }
                // 0 near, then 1/2/3 by distance; the logic rate is checked for alternate settlers
                int lod = !far ? 0 : d2 > VeryFar * VeryFar ? 3 : d2 > FarD * FarD ? 2 : 1;
                s.Lod = lod;
                // Far settlers are re-rated on alternate steps by parity, like BodyLod, and
                // SimRate receives the band.
                if (lod == 0 || !Sim) { s.SimEvery = 1; }
                else if ((step + i & 1) == 0) { s.SimEvery = s.SimRate(lod); }
                // every 32nd step a far settler looks for watching players
                if (lod > 0 && (step + i & 31) == 0) { s.LookForWatchers(); }
                if (!far) { continue; }
                manual++;
                // Time builds up on every step so the coarse update covers the whole gap.
                s.AnimAcc += fdt;
                // For example, at 130 m n is 6, so with fdt 0.02 each update is given 0.12 s.
                int n = d2 > VeryFar * VeryFar ? VeryFarEvery : d2 > FarD * FarD ? 6 : 3;
                // Using step + i spreads the settlers of a band over different steps, so not all
                // of them update on the same frame.
                if ((step + i) % n != 0) { continue; }
                // a destroyed animator is dropped instead of stepped
                if (a == null) { s.Anim = null; s.AnimManual = false; continue; }
                // One manual update advances the animator by all the time built up since its last
                // update.
                a.Update(s.AnimAcc);
                s.AnimAcc = 0f;
            }
            Manual = manual;
            List<ForeignUnit> foreign = ForeignUnit.All;
            int manF = 0;
            for (int i2 = 0; i2 < foreign.Count; i2++)
            {
                ForeignUnit u = foreign[i2];
                // civilians only
                if ((object)u == null || !u.Civilian) { continue; }
                // Foreign civilians follow the same rules as settlers, without logic rates or
                // watcher checks.
                if (!u.AnimLooked) { u.AnimLooked = true; u.Anim = u.GetComponentInChildren<Animator>(); }
                Animator a = u.Anim;
                if ((object)a == null) { continue; }
                float d2 = on ? (u.transform.position - cp).sqrMagnitude : 0f;
                float mid = u.AnimManual ? 57f : 63f;
                bool far = on && d2 > mid * mid;
                if (far != u.AnimManual)
                {
                    if (a == null) { u.Anim = null; continue; }
                    u.AnimManual = far;
                    u.AnimAcc = 0f;
                    a.enabled = !far;
                }
                if (!far) { continue; }
                manF++;
                u.AnimAcc += fdt;
                int n = d2 > VeryFar * VeryFar ? VeryFarEvery : d2 > FarD * FarD ? 6 : 3;
                // The offset of 5 puts foreign updates on other steps than settlers with the same
                // index.
                if ((step + i2 + 5) % n != 0) { continue; }
                if (a == null) { u.Anim = null; u.AnimManual = false; continue; }
                a.Update(u.AnimAcc);
                u.AnimAcc = 0f;
            }
            ManualForeign = manF;
        }

        public static string Report()
        {
            string first = "";
            foreach (Settler s in Settler.All)
            {
                // Only settlers on the coarse step with a live animator are considered, and the
                // first one found is described.
                if (s == null || !s.AnimManual || s.Anim == null) { continue; }
                // the first coarse settler: its animator state, time and speed
                AnimatorStateInfo si = s.Anim.GetCurrentAnimatorStateInfo(0);
                first = ", first coarse: state " + si.shortNameHash + " time " +
                    si.normalizedTime.ToString("F2") + " enabled " + s.Anim.enabled + " speed " +
                    s.Anim.GetFloat("forward_speed").ToString("F2");
                break;
            }
            // settlers per lod level, per logic rate, with another player near, and the mean
            // speed of those walking
            int[] by = new int[4];
            // SimEvery values are clamped into 0 to 7, but only the counts for 1 and 6 are
            // reported.
            int[] steps = new int[8];
            float dist = 0f;
            int walking = 0;
            int others = 0;
            foreach (Settler s in Settler.All)
            {
                if (s == null) { continue; }
                by[Mathf.Clamp(s.Lod, 0, 3)]++;
                // Lod is clamped so an out-of-range value still falls into a valid slot.
                steps[Mathf.Clamp(s.SimEvery, 0, 7)]++;
                if (s.Watched) { others++; }
                Character ch = s.GetComponent<Character>();
                if (ch == null) { continue; }
                Vector3 v = ch.GetVelocity();
                // Settlers with no movement input are left out of the walking mean, even when they
                // are still moving.
                if (ch.GetMoveDir().sqrMagnitude <= 0.01f) { continue; }
                // horizontal speed only
                v.y = 0f;
                dist += v.magnitude;
                walking++;
            }
            // The BodyLod report comes first, and the mean speed shows "-" when nobody walks,
            // which avoids dividing by zero.
            return BodyLod.Report() + " | animlod " + (Enabled ? "on" : "off") + ": settlers " + Settler.All.Count +
                ", coarse " + Manual + ", foreign " + ForeignUnit.All.Count + ", coarse " + ManualForeign + first +
                " | far sim " + (Sim ? "on" : "off") + " extras " + (Extras ? "on" : "off") + " sync " + (Sync ? "on" : "off") +
                " lava " + (Lava ? "on" : "off") +
                ", by distance near/60/110/170 m: " + string.Join("/", by.Select(x => x.ToString()).ToArray()) +
                ", logic every step/6th: " + steps[1] + "/" + steps[6] +
                ", another player near: " + others + ", steps skipped " + SimSkipped + " of " + (SimSkipped + SimRan) +
                ", walking now " + walking + " at " + (walking > 0 ? (dist / walking).ToString("F2") : "-") + " m/s";
        }
    }
}
