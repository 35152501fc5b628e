using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>Palisades, gates and stone walls the player draws as a line</summary>
    public static class Walls
    {
        public const string Key = "anno_wall";

        public class WDef
        {
            public string Name, Prefab, Desc, Icon;
            public int    Age;          // age needed to build it
            public float  Seg;          // along the fence, in metres
            public float  Lift;         // above ground, depends on the prefab
            public bool   Gate;
            public Dictionary<string, int> Cost;
        }
        public static readonly WDef[] All = new[]
        {
            new WDef { Name = "Palisade",   Prefab = "stake_wall",   Icon = "stake_wall",
                       Seg = 2f, Lift = -0.25f, Age = 0, Cost = new Dictionary<string,int>{ { "Wood", 4 } },
                       Desc = "Sharpened stakes. Raiders have to hack their way through – that buys your archers time." },
            new WDef { Name = "Gate",       Prefab = "wood_gate",    Icon = "wood_gate",
                       Seg = 2f, Lift = 1.02f, Age = 0, Gate = true, Cost = new Dictionary<string,int>{ { "Wood", 12 } },
                       Desc = "A gate in the palisade. Your people open it, raiders have to break it." },
            new WDef { Name = "Stone Wall", Prefab = "stone_wall_4x2", Icon = "stone_wall_4x2",
                       Seg = 4f, Lift = 1.1f,  Age = 2, Cost = new Dictionary<string,int>{ { "Stone", 8 } },
                       Desc = "Heavy stone wall, much harder to break than wood." },
        };

        public static bool Unlocked(WDef d) => DevTools.AllTiers || Ages.Current >= d.Age;

        /// <summary>Segment poses along the line from a to b, one per piece.</summary>
        public static List<Pose> Line(WDef d, Vector3 a, Vector3 b)
        {
            var list = new List<Pose>();
            var dir  = b - a;
            dir.y = 0;
            float len = dir.magnitude;
            // A click-and-release in one spot gives no direction, so the line falls back to world
            // +X instead of dividing by zero.
            if (len < 0.5f) dir = Vector3.right; else dir /= len;
            // The -90 turns the piece so its long side runs along the line rather than across it.
            float yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg - 90f;
            // Long lines stop at 60 pieces, so a palisade covers at most 120 m and a stone wall
            // 240 m; anything under half a segment still gets one piece.
            int segs = d.Gate ? 1 : Mathf.Clamp(Mathf.RoundToInt(len / d.Seg), 1, 60);   // a gate is a single piece
            for (int i = 0; i < segs; i++)
            {
                // Pieces run from a, each centred half a segment further on, so the last one can
                // end short of or beyond b by up to half a segment.
                var c = a + dir * d.Seg * (i + 0.5f);
                // Each piece sits on the lowest of its two ends and its middle, so none floats on a slope.
                float lo = Mathf.Min(Util.Ground(c - dir * d.Seg * 0.5f),
                           Mathf.Min(Util.Ground(c),
                                     Util.Ground(c + dir * d.Seg * 0.5f)));
                // Lift is per prefab because each model has its pivot at a different height; the
                // palisade sinks 0.25 m into the ground.
                c.y = lo + d.Lift;
                list.Add(new Pose(c, Quaternion.Euler(0, yaw, 0)));
            }
            return list;
        }

        /// <summary>Price of n segments.</summary>
        public static Dictionary<string, int> Cost(WDef d, int n)
        {
            return d.Cost.ToDictionary(kv => kv.Key, kv => kv.Value * n);
        }

        /// <summary>
        /// Every segment is a real building, placed at its pose after clearing vegetation in the way.
        /// Returns how many pieces were placed – 0 only if the prefab could not be found.
        /// </summary>
        public static int Build(WDef d, List<Pose> segs)
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(d.Prefab) : null;
            if (prefab == null) return 0;
            // One number for the whole fence.
            int grp = UnityEngine.Random.Range(1, int.MaxValue);
            int n = 0;
            foreach (var pose in segs)
            {
                // Only vegetation in the way gets cut out. Not "anything with a ZNetView" – that would also get the player's own builds.
                var hits = Physics.OverlapBox(pose.position + Vector3.up * 1.5f,
                                              new Vector3(d.Seg * 0.5f, 1.5f, 0.6f),
                                              pose.rotation, ~0, QueryTriggerInteraction.Collide);
                foreach (var hit in hits)
                {
                    var go = Roads.Vegetation(hit);
                    if (go == null) continue;
                    var nv = go.GetComponent<ZNetView>();
                    // Ownership is claimed first so that the destroy takes effect on the network
                    // object.
                    if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(go); }
                }

                var go2 = UnityEngine.Object.Instantiate(prefab, pose.position, pose.rotation);
                var nv2 = go2.GetComponent<ZNetView>();
                if (nv2 != null && nv2.IsValid())
                {
                    // Only pieces with a valid network view get marked, so an unmarked piece is
                    // neither counted nor treated as a wall.
                    nv2.GetZDO().Set(Key, true);      // marks it as a wall for IsWall and Count
                    nv2.GetZDO().Set("anno_grp", grp);   // one fence = one group
                    Col.Stamp(nv2);
                }

                // The place effect only on every second piece.
                var piece = go2.GetComponent<Piece>();
                if (piece != null && (n % 2 == 0))
                {
                    try { piece.m_placeEffect.Create(pose.position, pose.rotation, null, 1f); }
                    catch (Exception ex) { Plugin.Quiet(ex, "Walls.cs:82"); }
                }
                n++;
            }
            // Resetting the timer makes the next read of Count rescan instead of showing the stale
            // number for up to 30 s.
            countT = 0;   // recount on the next read
            return n;
        }

        public static bool IsWall(GameObject go)
        {
            var nv = go != null ? go.GetComponentInParent<ZNetView>() : null;
            return nv != null && nv.IsValid() && nv.GetZDO().GetBool(Key, false);
        }

        /// <summary>Takes the building apart again – half of the cost back, at least one of each.</summary>
        public static void Remove(GameObject go)
        {
            var nv = go.GetComponentInParent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            // The refund depends on the prefab name; a piece that matches no definition is still
            // torn down, only without a refund.
            var d = All.FirstOrDefault(w => w.Prefab == Util.PrefabName(nv.gameObject));
            if (d != null && !DevTools.FreeBuild)
                foreach (var kv in d.Cost) Economy.Add(kv.Key, Mathf.Max(1, kv.Value / 2));
            nv.ClaimOwnership();
            ZNetScene.instance.Destroy(nv.gameObject);
            countT = 0;   // recount on the next read
        }

        /// <summary>
        /// Prefab hashes let Count reject foreign objects cheaply before it reads any ZDO value.
        /// </summary>
        static readonly HashSet<int> hashes = new HashSet<int>(All.Select(w =>
            global::StringExtensionMethods.GetStableHashCode(w.Prefab)));

        // Number of own walls in the world, counted at most every 30 seconds.
        static float countT; static int count;
        static System.Reflection.FieldInfo fObjects;
        public static int Count
        {
            get
            {
                // Count stays at its last value while the world has no ZDO manager.
                if (Time.time < countT || ZDOMan.instance == null) return count;
                countT = Time.time + 30f;
                try
                {
                    // The field is looked up by name once and kept; if it is missing the error is
                    // logged and the old count stays.
                    if (fObjects == null) fObjects = HarmonyLib.AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
                    var d = fObjects.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO>;
                    int n = 0;
                    if (d != null) foreach (var z in d.Values)
                        if (z != null && hashes.Contains(z.GetPrefab()) && z.GetBool(Key, false) && Col.Mine(z)) n++;
                    count = n;
                }
                catch (Exception ex) { Plugin.Quiet(ex, "Walls.cs:125"); }
                return count;
            }
        }

        /// <summary>Defence value of the walls, capped at 80.</summary>
        public static float Power => Mathf.Min(80f, Count * 1.5f);
    }
}
