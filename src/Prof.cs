/*
 * Measures per-frame CPU time and draws range rings around points in the world. Prof adds up
 * Stopwatch ticks and call counts per named region. Callers take a timestamp with T and pass it
 * back to Add, and Harmony prefix/postfix pairs do the same around a fixed list of game update
 * methods. Report divides the totals by the frames counted in Frame and appends entity and render
 * counters. RangeRings hands out pooled LineRenderer loops: Show claims the next ring, and
 * EndFrame hides the ones not claimed, so a ring stays visible only while Show is called every
 * frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using Unity.Profiling;
using UnityEngine;

namespace ValheimAnno
{
    // In-game profiler (togglable, changes nothing when off). Start resets counters and patches
    // vanilla update methods (looked up by TypeName+MethodName so it doesn't depend on which
    // vanilla methods still exist); raw samples, no thresholds. Report shows ms/frame per region
    // plus each mod region recorded through T/Add.
    public static class Prof
    {
        /// <summary>
        /// Gates all recording: T and PreT return 0 while this is off, and Add and PostT drop such
        /// samples.
        /// </summary>
        public static bool On;
        /// <summary>
        /// Add always writes ticks and calls together, so Report can index calls by any key found
        /// in ticks.
        /// </summary>
        static readonly Dictionary<string, long> ticks = new Dictionary<string, long>();
        static readonly Dictionary<string, int> calls = new Dictionary<string, int>();
        /// <summary>
        /// Counted only while On and reset by Start.
        /// </summary>
        static int frames;
        static double frameSec, worstFrame;
        /// <summary>
        /// Keeps the Harmony patches from being applied twice; a later Start only resets the
        /// counters.
        /// </summary>
        static bool patched;

        /// <summary>
        /// A zero timestamp means no sample, so a region begun while off stays unrecorded even if
        /// On flips before Add.
        /// </summary>
        public static long T() { return On ? Stopwatch.GetTimestamp() : 0; }
        public static void Add(string k, long t0)
        {
            // A region that started while on but ends after On is cleared is dropped as well.
            if (t0 == 0 || !On) return;
            long d = Stopwatch.GetTimestamp() - t0;
            // TryGetValue leaves p and c at 0 for a new key, so the first sample creates both
            // entries.
            long p; ticks.TryGetValue(k, out p); ticks[k] = p + d;
            int c; calls.TryGetValue(k, out c); calls[k] = c + 1;
        }
        public static void Frame(float dt)
        {
            if (!On) return;
            // dt is in seconds; worstFrame keeps the largest frame time since the last Start.
            frames++; frameSec += dt; if (dt > worstFrame) worstFrame = dt;
        }

        /// <summary>
        /// Pairs of type name and method name, resolved by reflection in Start.
        /// </summary>
        static readonly string[][] Vanilla =
        {
            new[]{"Character","CustomFixedUpdate"}, new[]{"MonsterAI","UpdateAI"}, new[]{"BaseAI","UpdateAI"},
            new[]{"CharacterAnimEvent","CustomFixedUpdate"}, new[]{"CharacterAnimEvent","CustomLateUpdate"},
            new[]{"VisEquipment","CustomUpdate"},
            new[]{"ZSyncTransform","CustomFixedUpdate"}, new[]{"ZSyncTransform","CustomLateUpdate"},
            new[]{"ZSyncAnimation","CustomFixedUpdate"},
            new[]{"WearNTear","UpdateWear"},
            new[]{"ZNetScene","Update"}, new[]{"ZNet","Update"}, new[]{"ZDOMan","Update"},
            new[]{"Pathfinding","Update"}, new[]{"Minimap","Update"}, new[]{"EnemyHud","LateUpdate"},
            new[]{"Smoke","CustomUpdate"}, new[]{"Fireplace","UpdateFireplace"},
            new[]{"Player","Update"}, new[]{"Player","FixedUpdate"}, new[]{"GameCamera","LateUpdate"},
            new[]{"Game","Update"},
        };
        public static void Start()
        {
            if (!patched)
            {
                patched = true;
                Harmony h = new Harmony("modmaker.valheimcitybuilder.prof");
                // One prefix/postfix pair serves every patched method, and the postfix names the
                // region from __originalMethod.
                var pre = new HarmonyMethod(typeof(Prof), "PreT");
                var post = new HarmonyMethod(typeof(Prof), "PostT");
                foreach (string[] n in Vanilla)
                {
                    try
                    {
                        // An unknown type name or a method not declared on that type leaves m null
                        // and the pair is skipped; any exception is logged and the loop moves on.
                        Type t = AccessTools.TypeByName(n[0]);
                        var m = t != null ? AccessTools.DeclaredMethod(t, n[1]) : null;
                        if (m != null) h.Patch(m, prefix: pre, postfix: post);
                    }
                    catch (Exception e) { Plugin.Warn("prof " + n[0] + "." + n[1] + ": " + e.Message); }
                }
            }
            // Counters are cleared before On is set, so a report covers only this run.
            ticks.Clear(); calls.Clear(); frames = 0; frameSec = 0; worstFrame = 0;
            RenderStart();
            On = true;
        }
        /// <summary>
        /// Harmony carries __state from this prefix to the postfix of the same call; zero means
        /// profiling was off on entry.
        /// </summary>
        static void PreT(out long __state) { __state = On ? Stopwatch.GetTimestamp() : 0; }
        static void PostT(long __state, System.Reflection.MethodBase __originalMethod)
        {
            if (__state == 0) return;
            // The key looks like "v:ZNet.Update"; the "v:" prefix keeps these regions apart from
            // keys that mod code passes to Add.
            Add("v:" + __originalMethod.DeclaringType.Name + "." + __originalMethod.Name, __state);
        }

        public static string Report()
        {
            // Also guards the divisions by frames below.
            if (frames == 0) return "no frames";
            double swHz = Stopwatch.Frequency;
            var sb = new System.Text.StringBuilder();
            // Example: 600 frames over 10 s of frameSec gives 16.7 ms average and 60 fps.
            sb.Append("frames " + frames + " avg " + (frameSec / frames * 1000).ToString("F1") + " ms (" + (frames / frameSec).ToString("F0") + " fps) worst " + (worstFrame * 1000).ToString("F0") + " ms");
            // Lists the 40 regions with the most total ticks. Ticks divided by Frequency give
            // seconds, then ms, then ms per frame: 30,000,000 ticks at 10 MHz over 600 frames is
            // 5.00 ms/frame.
            foreach (var kv in System.Linq.Enumerable.Take(System.Linq.Enumerable.OrderByDescending(ticks, k => k.Value), 40))
                sb.Append("\n  " + kv.Key + "  " + (kv.Value / swHz * 1000 / frames).ToString("F2") + " ms/frame  (" + ((double)calls[kv.Key] / frames).ToString("F0") + " calls/frame)");
            // Entity counts: high character count and high WearNTear count are expected to
            // dominate fps in this game (per-character and per-piece overhead, not rendering).
            int chars = 0, wear = 0, objs = 0;
            // Each count is read in its own try, so one failure leaves only that count at 0.
            try { chars = Character.GetAllCharacters().Count; } catch (Exception e) { Plugin.Quiet(e, "Prof.cs:88"); }
            // Read as a static field (GetValue(null)); -1 when the field is missing or is not a
            // collection.
            try { var f = AccessTools.Field(typeof(WearNTear), "s_allInstances"); var c = f != null ? f.GetValue(null) as System.Collections.ICollection : null; wear = c != null ? c.Count : -1; } catch (Exception e) { Plugin.Quiet(e, "Prof.cs:89"); }
            try { var f2 = AccessTools.Field(typeof(ZNetScene), "m_instances"); var c = f2 != null ? f2.GetValue(ZNetScene.instance) as System.Collections.IDictionary : null; objs = c != null ? c.Count : -1; } catch (Exception e) { Plugin.Quiet(e, "Prof.cs:90"); }
            sb.Append("\n  characters " + chars + "  wearntear " + wear + "  netobjects " + objs
                + "  settlers " + Settler.All.Count + "  buildings " + AnnoBuilding.All.Count);
            // Passes true to bypass the one-second cache, then re-indents the line's inner line
            // breaks to match the report.
            sb.Append("\n  " + RenderLine(true).Replace("\n", "\n  "));
            return sb.ToString();
        }

        // GPU/submission side of the frame. The regions above show CPU time; when one frame
        // costs more than the sum of its regions it was the GPU (or a stall waiting on it):
        // watch Draw calls and Batches.
        static readonly string[] RenderNames =
        {
            "Draw Calls Count", "Batches Count", "SetPass Calls Count", "Shadow Casters Count", "Triangles Count"
        };
        /// <summary>
        /// Holds one recorder per RenderNames entry at the same index, which Num(i) relies on.
        /// </summary>
        static ProfilerRecorder[] rec;
        static string renderCache = "";
        /// <summary>
        /// Starts at -10 so the first RenderLine call always rebuilds the string.
        /// </summary>
        static float renderT = -10f;

        static void RenderStart()
        {
            // Recorders are created once and kept running for later reads.
            if (rec != null) return;
            rec = new ProfilerRecorder[RenderNames.Length];
            // If StartNew throws, that slot keeps its default value, and Num shows n/a for any
            // recorder that is not Valid.
            for (int i = 0; i < RenderNames.Length; i++)
                try { rec[i] = ProfilerRecorder.StartNew(ProfilerCategory.Render, RenderNames[i], 1, ProfilerRecorderOptions.Default); }
                catch (Exception e) { Plugin.Quiet(e, "Prof." + RenderNames[i]); }
        }
        static string Num(int i)
        {
            // Gives -1 when a recorder is missing or invalid; values of 10000 or more are shown in
            // thousands, so 123456 becomes "123k".
            long v = rec != null && rec[i].Valid ? rec[i].LastValue : -1;
            if (v < 0) return "n/a";
            return v < 10000 ? v.ToString() : (v / 1000) + "k";
        }
        // Live lights; the per-frame shadow work scales with how many of these cast.
        public static string RenderLine(bool now = false)
        {
            RenderStart();
            // Without now, the scene scans below run at most once per second of unscaled time, and
            // other calls return the cached text.
            if (!now && Time.unscaledTime - renderT < 1f) return renderCache;
            renderT = Time.unscaledTime;
            int smoke = 0, lights = 0, shadowed = 0;
            try
            {
                smoke = UnityEngine.Object.FindObjectsByType<Smoke>(FindObjectsSortMode.None).Length;
                var ls = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
                foreach (var l in ls)
                {
                    // Skips null or disabled lights and directional lights.
                    if (l == null || !l.enabled || l.type == LightType.Directional) continue;
                    lights++;
                    if (l.shadows != LightShadows.None) shadowed++;
                }
            }
            catch (Exception e) { Plugin.Quiet(e, "Prof.RenderLine"); }
            // Still built if the scan threw; in that case the counts that were not reached stay 0.
            renderCache = "Draw calls " + Num(0) + "  batches " + Num(1) + "  SetPass " + Num(2)
                + "\nShadow casters " + Num(3) + "  triangles " + Num(4)
                + "\nLights " + lights + " (" + shadowed + " with shadows)  smoke puffs " + smoke
                + "\nBuilding shadows " + (Plugin.BuildingShadows.Value ? "on" : "off")
                + ", fire smoke " + (Plugin.FireSmoke.Value ? "on" : "off");
            return renderCache;
        }
    }

    // Range rings around buildings: pooled LineRenderer loops that follow the ground.
    // Skald (blue), tower (red), mead (gold).
    public static class RangeRings
    {
        public static readonly Color SkaldColor = new Color(0.55f, 0.75f, 1f, 0.80f);
        public static readonly Color TowerColor = new Color(1.00f, 0.42f, 0.36f, 0.80f);
        public static readonly Color MeadColor = new Color(1.00f, 0.78f, 0.30f, 0.80f);

        /// <summary>
        /// 72 vertices put one every 5 degrees.
        /// </summary>
        const int Segments = 72;
        /// <summary>
        /// Caps both the pool size and the rings per frame; further Show calls in that frame are
        /// ignored.
        /// </summary>
        const int MaxRings = 24;
        public const float SkaldRange = 30f;

        static readonly List<Ring> pool = new List<Ring>();
        /// <summary>
        /// Rings claimed since the last EndFrame.
        /// </summary>
        static int used;
        /// <summary>
        /// One material shared by every ring.
        /// </summary>
        static Material mat;

        class Ring
        {
            public LineRenderer Line;
            /// <summary>
            /// Infinity never matches a real center, so the first Show always builds the points.
            /// </summary>
            public Vector3 At = Vector3.positiveInfinity;
            public float Radius;
        }

        public static void Show(Vector3 center, float radius, Color color)
        {
            Features.Use("build.range_rings");
            // The pool grows only when every ring is in use. If Create returns null, nothing is
            // added and used does not advance.
            if (used >= MaxRings) return;
            if (used == pool.Count)
            {
                Ring made = Create();
                if (made == null) return;
                pool.Add(made);
            }
            Ring r = pool[used++];
            if (r.Line == null) return;
            if (!r.Line.gameObject.activeSelf) r.Line.gameObject.SetActive(true);
            // The color is set on every call because a pooled slot may serve a different kind of
            // ring than last frame.
            r.Line.startColor = r.Line.endColor = color;
            // A center within 0.2 m (0.04 squared) and a radius within 0.01 keep the existing
            // points, which avoids 72 ground lookups.
            if ((center - r.At).sqrMagnitude <= 0.04f && Mathf.Abs(radius - r.Radius) <= 0.01f) return;
            r.At = center;
            r.Radius = radius;
            r.Line.positionCount = Segments;
            for (int i = 0; i < Segments; i++)
            {
                float a = i * Mathf.PI * 2f / Segments;
                Vector3 p = center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
                // Each vertex sits 0.3 m above the ground under it, so the loop follows the
                // terrain.
                p.y = Util.Ground(p) + 0.3f;
                r.Line.SetPosition(i, p);
            }
        }

        public static void EndFrame()
        {
            // Rings not claimed this frame are hidden, and At is reset so that the next use
            // rebuilds their points.
            for (int i = used; i < pool.Count; i++)
                if (pool[i].Line != null && pool[i].Line.gameObject.activeSelf)
                {
                    pool[i].Line.gameObject.SetActive(false);
                    pool[i].At = Vector3.positiveInfinity;
                }
            // Next frame, Show calls reuse the pool slots in call order starting from the first.
            used = 0;
        }

        // A world-space LineRenderer with the Sprites/Default shader: unlit, no shadows.
        static Ring Create()
        {
            if (mat == null)
            {
                Shader sh = Shader.Find("Sprites/Default");
                // mat stays null in this case, so each later Create tries the lookup again.
                if (sh == null) return null;
                mat = new Material(sh);
            }
            var go = new GameObject("AnnoRangeRing");
            // The ring objects survive scene loads.
            UnityEngine.Object.DontDestroyOnLoad(go);
            var lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = mat;
            // World space lets the positions from Show be used as given, whatever the object's
            // transform.
            lr.useWorldSpace = true;
            lr.loop = true;
            lr.widthMultiplier = 0.30f;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return new Ring { Line = lr };
        }
    }
}
