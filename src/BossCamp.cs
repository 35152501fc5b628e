/*
 * Builds a camp around a boss site once: it picks a theme from the site's boss index, then places
 * wall segments on a circle with two openings on the axis toward AnnoWorld.Home. It adds torches
 * and stakes at both openings, two fire pits beside the centre and seven random extras inside the
 * ring. Every piece goes through Put, which sets its height from the ground, drops it near water,
 * tags its ZDO with site values, strips terrain paint and calls Prepare. Build resets the shared
 * placed counter, and Put raises it only for pieces it actually spawns. The random choices come
 * from a generator seeded by the site id, so a given site id gets the same choices each time.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>
    /// Battle encampment around a boss anno site: palisade ring, torches/braziers,
    /// spike rows, two fire pits and a few random battle pieces.
    /// </summary>
    public static class BossCamp
    {
        /// <summary>
        /// One boss's look. Wall and Torch are fallback lists that First walks in order, while
        /// Extra is sampled with repeats, so a name listed twice is picked about twice as often.
        /// </summary>
        private class Theme
        {
            public string[] Wall;   // ring pieces
            public string[] Torch;  // torch / brazier pool
            public string[] Extra;  // random battle pieces
            public float R;         // ring radius
        }

        /// <summary>
        /// Indexed by SiteData.Boss. Build clamps the index, so any boss number past the end uses
        /// the last entry.
        /// </summary>
        private static readonly Theme[] Themes = new Theme[]
        {
            new Theme{ R=22f, Wall=new[]{"stake_wall"},              Torch=new[]{"piece_groundtorch_wood"},
                       Extra=new[]{"piece_sharpstakes","wood_stack","piece_logbench01"} },   // Eikthyr
            new Theme{ R=22f, Wall=new[]{"stake_wall"},              Torch=new[]{"piece_groundtorch_wood"},
                       Extra=new[]{"wood_stack","wood_stack","piece_sharpstakes"} },          // Elder
            new Theme{ R=22f, Wall=new[]{"stake_wall"},              Torch=new[]{"piece_groundtorch_green","piece_groundtorch_wood"},
                       Extra=new[]{"stone_pile","piece_sharpstakes"} },                       // Bonemass
            new Theme{ R=20f, Wall=new[]{"stone_wall_2x1","stake_wall"}, Torch=new[]{"piece_groundtorch_blue","piece_groundtorch_wood"},
                       Extra=new[]{"stone_pile","piece_sharpstakes"} },                       // Moder
            new Theme{ R=24f, Wall=new[]{"goblin_woodwall_2m","stake_wall"}, Torch=new[]{"piece_groundtorch_wood"},
                       Extra=new[]{"goblin_totempole","goblin_banner","piece_sharpstakes"} }, // Yagluth
            new Theme{ R=22f, Wall=new[]{"stake_wall"},              Torch=new[]{"piece_groundtorch_mist","piece_groundtorch_wood"},
                       Extra=new[]{"stone_pile","piece_sharpstakes"} },                       // Queen
            new Theme{ R=22f, Wall=new[]{"stone_wall_2x1","stake_wall"}, Torch=new[]{"piece_brazierfloor01","piece_groundtorch_wood"},
                       Extra=new[]{"stone_pile","piece_sharpstakes"} },
        };

        /// <summary>
        /// Counts pieces spawned during the current Build, for the log line only. Build resets it,
        /// so it is not meaningful across sites.
        /// </summary>
        private static int placed;

        /// <summary>
        /// Returns the first name in the list that the scene knows as a prefab, or null if none
        /// exist. Callers then skip that whole category.
        /// </summary>
        private static GameObject First(string[] names)
        {
            foreach (var n in names)
            {
                var p = ZNetScene.instance.GetPrefab(n);
                if (p != null) return p;
            }
            return null;
        }

        /// <summary>
        /// Spawns one prefab on the ground and returns it, or returns null when the prefab is null
        /// or the grounded point lies below water level plus 0.2. Only spawned pieces are counted
        /// in placed.
        /// </summary>
        private static GameObject Put(SiteData s, GameObject prefab, Vector3 at, float yaw, float sink = 0f)
        {
            if (prefab == null) return null;
            // The incoming y is ignored and replaced by the terrain height. Sink lowers the piece
            // into the ground, and the water test runs on the lowered height, so walls (sink 0.4)
            // need ground at least 0.6 above water.
            at.y = Util.Ground(at) - sink;
            if (at.y < AnnoWorld.Water + 0.2f) return null; // nothing under water
            var go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, yaw, 0f));
            var nv = go.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid())
            {
                nv.GetZDO().Set("anno_grp", s.Id * 7 + 5);
                nv.GetZDO().Set("anno_site", s.Id); // tag as a site piece
            }
            // Paint stripping is best-effort: a failure is logged quietly and the piece is still
            // prepared and counted.
            try { TerrainTools.StripPaint(go); } catch (Exception ex) { Plugin.Quiet(ex, "BossCamp.cs:42"); }
            Prepare(go);
            placed++;
            return go;
        }

        /// <summary>
        /// First-time site setup: places the wall ring, the torches and stakes at
        /// both entrances, the fire pits and the scattered extras.
        /// </summary>
        public static void Build(SiteData s, Vector3 c)
        {
            // Runs once per site: an already built site, a negative boss index or a scene not yet
            // loaded leaves the site untouched.
            if (s == null || s.Built || s.Boss < 0 || ZNetScene.instance == null) return;
            // Marked built before anything is placed, so a later call never adds a second ring,
            // even if this pass placed few or no pieces.
            s.Built = true;
            placed = 0;
            var th = Themes[Mathf.Clamp(s.Boss, 0, Themes.Length - 1)];
            // The seed depends only on the site id, so the fire-pit jitter, the extra picks, their
            // positions and their rotations repeat for the same id. Adding or reordering rng calls
            // changes every later value.
            var rng = new System.Random(s.Id * 7919 + 17);
            c.y = Util.Ground(c);

            float R = th.R;
            // the entrance faces home
            var toHome = AnnoWorld.Home - c; toHome.y = 0f;
            // Angle in radians measured in the XZ plane from +X toward +Z. If home lies within 1 m
            // horizontally of the centre, the entrances fall back to the +X axis.
            float homeYaw = toHome.sqrMagnitude > 1f ? Mathf.Atan2(toHome.z, toHome.x) : 0f;
            // Half-width of each opening as an angle. For R = 22 it is about 0.18 rad (10.4°),
            // which leaves roughly 4 m of arc open on each side of the entrance axis.
            float gapA = 4f / R;
            var wall = First(th.Wall);
            if (wall != null)
            {
                // Segment count for about 1.9 m spacing along the circle. For R = 22: 2π·22 ≈
                // 138.2, divided by 1.9 gives 72.75, so 73 segments about 1.89 m apart before the
                // openings are cut out.
                int n = Mathf.CeilToInt(2f * Mathf.PI * R / 1.9f);
                for (int i = 0; i < n; i++)
                {
                    float a = i * 2f * Mathf.PI / n;
                    float d1 = Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, homeYaw * Mathf.Rad2Deg))     * Mathf.Deg2Rad;
                    float d2 = Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, homeYaw * Mathf.Rad2Deg + 180f)) * Mathf.Deg2Rad;
                    // two entrances: toward home and the opposite side
                    if (d1 < gapA || d2 < gapA) continue;
                    Vector3 p = c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * R;
                    if (Mathf.Abs(Util.Ground(p) - c.y) > 9f) continue; // skip wall-in-a-valley bits
                    float face = -a * Mathf.Rad2Deg - 90f; // inward
                    Put(s, wall, p, face, 0.4f);
                }
            }

            // May be null if no torch name resolves, in which case Put skips every torch.
            var torch = First(th.Torch);
            // torches framing each entrance
            foreach (float ea in new[] { homeYaw, homeYaw + Mathf.PI })
            {
                // outw points from the centre out through the entrance, and side is outw turned
                // 90° in the XZ plane. Each torch stands 0.8 beyond the ring and 4.6 to either
                // side, just past the 4 m half-opening for R = 22.
                var outw = new Vector3(Mathf.Cos(ea), 0f, Mathf.Sin(ea));
                var side = new Vector3(-outw.z, 0f, outw.x);
                foreach (float s2 in new[] { -1f, 1f })
                    Put(s, torch, c + outw * (R + 0.8f) + side * s2 * 4.6f, 0f, 0f);
                // sharpstakes fanned out just outside each entrance
                var stakes = ZNetScene.instance.GetPrefab("piece_sharpstakes");
                foreach (float s2 in new[] { -1f, 1f })
                    Put(s, stakes, c + outw * (R + 3.5f) + side * s2 * 6.5f,
                        Mathf.Atan2(-outw.z, outw.x) * Mathf.Rad2Deg + 90f, 0f);
            }
            // fire pits flanking the center
            var fire = ZNetScene.instance.GetPrefab("fire_pit");
            for (int i = 0; i < 2; i++)
            {
                // Places the pits 90° from the entrance axis, one on each side, each shifted by up
                // to ±0.25 rad. They sit at 0.55·R, which is 12.1 for R = 22.
                float a = homeYaw + Mathf.PI * 0.5f + i * Mathf.PI + (float)(rng.NextDouble() - 0.5) * 0.5f;
                Put(s, fire, c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (R * 0.55f), 0f, 0f);
            }
            // thematic extras scattered inside, kept off the entrance lanes
            int extras = 7;
            for (int i = 0; i < extras; i++)
            {
                var prefab = ZNetScene.instance.GetPrefab(th.Extra[rng.Next(th.Extra.Length)]);
                float a = (float)rng.NextDouble() * Mathf.PI * 2f;
                float HD = Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, homeYaw * Mathf.Rad2Deg));
                float OD = Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, homeYaw * Mathf.Rad2Deg + 180f));
                // Pushes anything within 25° of either entrance axis 0.9 rad (about 51.6°) further
                // round. For example, 24° off the home axis becomes about 75.6°, and −24° becomes
                // +27.6°, which in both cases is outside the 25° lane.
                if (HD < 25f || OD < 25f) a += 0.9f;
                // Between 0.62·R and 0.87·R, which is 13.6 to 19.1 for R = 22, so extras stay
                // inside the wall ring.
                float dist = R * (0.62f + 0.25f * (float)rng.NextDouble());
                Put(s, prefab, c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * dist,
                    (float)rng.NextDouble() * 360f);
            }
            Plugin.Log($"[Boss-Lager] {s.Name}: {placed} Teile gebaut");
            // The save runs even if nothing was placed, so the Built flag is stored either way.
            // Errors are only logged quietly.
            try { AnnoWorld.Save(); } catch (Exception ex) { Plugin.Quiet(ex, "BossCamp.cs:113"); }
        }

        /// <summary>
        /// Looked up once through reflection. If the field is not found, this stays null and
        /// Prepare does nothing.
        /// </summary>
        private static readonly FieldInfo fTargetNPB =
            HarmonyLib.AccessTools.Field(typeof(Piece), "m_targetNonPlayerBuilt");

        /// <summary>Clears the piece's m_targetNonPlayerBuilt flag.</summary>
        public static void Prepare(GameObject go)
        {
            // Null objects and objects without a Piece component are ignored. A failing SetValue
            // is logged quietly.
            var pc = go != null ? go.GetComponent<Piece>() : null;
            if (pc != null && fTargetNPB != null)
            {
                try { fTargetNPB.SetValue(pc, false); } catch (Exception ex) { Plugin.Quiet(ex, "BossCamp.cs:121"); }
            }
        }

        /// <summary>Is this zone object one of our anno camp pieces? (tagged at spawn)</summary>
        public static bool IsSitePiece(ZNetView nv)
        {
            // A piece counts only if its ZDO has both the anno_site and anno_grp values set by Put
            // to non-zero numbers. Objects with invalid views return false.
            return nv != null && nv.IsValid()
                && nv.GetZDO().GetInt("anno_site", 0) != 0
                && nv.GetZDO().GetInt("anno_grp", 0) != 0;
        }
    }
}
