/*
 * Generates wooden house blueprints from measured snap points of game pieces, then builds
 * blueprints into the world part by part and manages the houses afterwards. Make returns a
 * Blueprint whose parts are placed relative to the house centre. Build wraps a blueprint in a
 * BuildJob held in the shared active list, places parts through PlaceNext over time and ends in
 * Finish, which places any parts still left. Every placed piece has the job's group id stored as
 * anno_grp in its ZDO. GroupViews, Capture, Demolish and RepairGroup later find a house by that
 * id, and Sites and PendingBids are filled when a build starts and emptied in Finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ValheimAnno;

/// <summary>
/// Houses are generated from the game's own pieces using their real snap points.
/// Floor and walls tile sideways through wall snaps (one snap on each side, centre to centre).
/// Roof courses chain down the slope from the ridge: each course sits one course length further
/// out and one course rise lower than the previous one.
/// </summary>
public static class HouseGen
{
    /// <summary>A construction site in progress: where, what, and how many parts are placed.</summary>
    public class Site
    {
        public Vector3 Center;
        public string Name;
        /// <summary>
        /// Done counts parts PlaceNext has handled, including parts whose prefab could not be
        /// found, so Done reaches Total even when some prefabs are missing; Total is the
        /// blueprint's part count.
        /// </summary>
        public int Done, Total;
    }
    /// <summary>
    /// Holds one Site per running build: Build adds it and Finish removes it.
    /// </summary>
    public static readonly List<Site> Sites = new List<Site>();
    /// <summary>
    /// Holds the nonzero Bid values of the parts of builds that are still running: Build adds them
    /// and Finish removes them again.
    /// </summary>
    public static readonly HashSet<int> PendingBids = new HashSet<int>();
    /// <summary>
    /// Holds the jobs started by Build that Finish has not yet closed. Building, UnderConstruction,
    /// SiteAt and FinishAll all read this list.
    /// </summary>
    static readonly List<BuildJob> active = new List<BuildJob>();
    /// <summary>
    /// Scratch list reused by AreaLoaded, which clears it before each zone query so results from
    /// one zone never leak into the next.
    /// </summary>
    static readonly List<ZDO> zoneZdos = new List<ZDO>();

    /// <summary>
    /// Prefab names Make builds with; PieceInfo.Get measures their snaps and meshes.
    /// </summary>
    const string Floor = "wood_floor", Wall = "woodwall", Door = "wood_door";
    const string Roof = "wood_roof", RoofTop = "wood_roof_top", Gable = "wood_wall_roof";
    const string Pole = "wood_pole2", Stack = "wood_stack";

    /// <summary>
    /// Rotates v about the vertical axis by yaw degrees; Add uses it to turn a part's local anchor
    /// into the offset between the part's origin and its target point.
    /// </summary>
    static Vector3 Rot(float yaw, Vector3 v) => Quaternion.Euler(0, yaw, 0) * v;

    /// <summary>Yaw that turns a model's local direction toward the given world direction.</summary>
    static float YawFor(Vector3 localDir, Vector3 worldDir) =>
        Mathf.Atan2(worldDir.x, worldDir.z) * Mathf.Rad2Deg -
        Mathf.Atan2(localDir.x, localDir.z) * Mathf.Rad2Deg;

    /// <summary>
    /// Adds a part where its snap, not its mesh centre, must stand at <paramref name="target"/>, so
    /// pieces meet their neighbours at their snaps (how the vanilla tilings join).
    /// </summary>
    static void Add(Blueprint bp, string prefab, Vector3 anchor, Vector3 target, float yaw, BType tag = BType.None) =>
        bp.Parts.Add(new BPPart
        {
            Prefab = prefab,
            Pos = target - Rot(yaw, anchor),
            Yaw = yaw,
            Rot = Quaternion.Euler(0, yaw, 0),
            Tag = tag
        });

    /// <summary>
    /// Builds a two-cell-wide gable house centred on the origin: floor grid, walls with one doorway
    /// on the -Z side, door, corner posts, gable ends, roof courses, ridge caps and the building's
    /// function piece. Only r carries randomness, so the same seed and the same piece measurements
    /// give the same plan.
    /// </summary>
    public static Blueprint Make(BDef def, int seed)
    {
        // The seeded generator decides only two things: the depth of non-Lager houses and which
        // front cell holds the door.
        var r = new System.Random(seed);
        var bp = new Blueprint { Type = def.Type };

        // The wall piece sets the grid: its snap span is one cell, its height the wall height.
        var wp = PieceInfo.Get(Wall);
        // These are the wall's snap spans across X and Z; the larger one is taken as the wall's
        // length, because the snaps lie along the wall.
        float wModelW = wp.SMax.x - wp.SMin.x, wModelD = wp.SMax.z - wp.SMin.z;
        // If there are fewer than two snaps, or the measured length falls outside 1 to 4, the cell
        // size falls back to 2.
        float wall = wp.Snaps.Count >= 2 ? Mathf.Max(wModelW, wModelD) : 2f;
        if (wall < 1f || wall > 4f) wall = 2f;
        // The wall height is the vertical snap span, with the same fallback to 2 if it falls
        // outside 1 to 4.
        float wallH = wp.Snaps.Count >= 2 ? wp.SMax.y - wp.SMin.y : 2f;
        if (wallH < 1f || wallH > 4f) wallH = 2f;
        // The width is always two cells. A Lager is always three cells deep. Other types are three
        // deep one time in three (r.Next(3) == 0), otherwise two.
        int nx = 2; int nz = def.Type == BType.Lager ? 3 : (r.Next(3) == 0 ? 3 : 2);
        // Example with a cell of 2 and nz of 3: W = 4, D = 6, halfW = 2, halfD = 3, so the
        // footprint runs from -2 to 2 in X and from -3 to 3 in Z.
        float W = nx * wall, D = nz * wall;
        float halfW = W / 2, halfD = D / 2;
        // HalfW and HalfD are stored on the blueprint and later size the ghost box, the leveled
        // ground, the ground sampling and the site overlap checks.
        bp.HalfW = halfW; bp.HalfD = halfD;

        float floorY = 0.12f;                     // floor tiles and wall feet sit this high
        // wallTop is the base height for the gables and for the roof slope computed further down.
        float wallTop = floorY + wallH;

        // Floor tiles: each lands with its snap on the floor's snap, so the seams are snapped joints.
        var fp = PieceInfo.Get(Floor);
        if (fp.Ok)
        {
            // The anchor is the top centre of the snap span, or of the mesh bounds if the piece
            // has no snaps. Targeting floorY therefore puts each tile's top surface at floorY.
            Vector3 fa = fp.Snaps.Count > 0
                ? new Vector3((fp.SMin.x + fp.SMax.x) / 2, fp.SMax.y, (fp.SMin.z + fp.SMax.z) / 2)
                : new Vector3(fp.Mesh.center.x, fp.Mesh.max.y, fp.Mesh.center.z);
            // Cell centres sit at -halfW + wall*(i + 0.5); with halfW 2 and a cell of 2 that gives
            // x = -1 and x = 1.
            for (int i = 0; i < nx; i++)
                for (int j = 0; j < nz; j++)
                    Add(bp, Floor, fa, new Vector3(-halfW + wall * (i + 0.5f), floorY, -halfD + wall * (j + 0.5f)), 0);
        }

        // One doorway, so the interior stays enterable.
        int door = r.Next(nx);
        var wpSnapMin = wp.SMin; var wpSnapMax = wp.SMax;
        if (wp.Ok)
        {
            // Walls sit on their cell snaps, anchored at the bottom centre of their snap span.
            Vector3 wa = new Vector3((wpSnapMin.x + wpSnapMax.x) / 2, wpSnapMin.y, (wpSnapMin.z + wpSnapMax.z) / 2);
            // Front and back walls get the yaw that lays the wall's longer snap span along X. Side
            // walls are turned a further 90 degrees so they run along Z.
            float northYaw = wModelW >= wModelD ? 0 : 90f;               // yaw 0 spans +X/-X, yaw 90 spans +Z/-Z
            float eastYaw = northYaw + 90f;
            // Front walls stand on the line z = -halfD and back walls on z = +halfD, one per cell
            // along X.
            for (int i = 0; i < nx; i++)
            {
                float x = -halfW + wall * (i + 0.5f);
                // The door cell is skipped, which leaves the opening that the door piece fills.
                if (i != door) Add(bp, Wall, wa, new Vector3(x, floorY, -halfD), northYaw);
                Add(bp, Wall, wa, new Vector3(x, floorY, halfD), northYaw);
            }
            // Side walls stand on x = ±halfW, one per cell of depth.
            for (int j = 0; j < nz; j++)
            {
                float z = -halfD + wall * (j + 0.5f);
                Add(bp, Wall, wa, new Vector3(-halfW, floorY, z), eastYaw);
                Add(bp, Wall, wa, new Vector3(halfW, floorY, z), eastYaw);
            }
        }

        var dp = PieceInfo.Get(Door);
        if (dp.Ok && dp.HasMesh)
        {
            // The door is turned so that the longer horizontal side of its mesh lies along the
            // front wall.
            float dyaw = dp.Mesh.size.x >= dp.Mesh.size.z ? 0 : 90f;
            // The door's bottom centre goes to the door cell on the front wall line, at floor
            // height.
            Add(bp, Door, dp.BottomCenter, new Vector3(-halfW + wall * (door + 0.5f), floorY, -halfD), dyaw);
        }

        // Corner posts.
        var pp = PieceInfo.Get(Pole);
        // Each of the four corners of the footprint gets a post with its bottom at floor height.
        if (pp.Ok && pp.HasMesh)
            foreach (float sx in new[] { -1f, 1f })
                foreach (float sz in new[] { -1f, 1f })
                    Add(bp, Pole, pp.BottomCenter, new Vector3(sx * halfW, floorY, sz * halfD), 0);

        // Roof: measure its slope from the model's lower and upper snaps.
        var roofP = PieceInfo.Get(Roof);
        // These defaults are used when the roof piece has too few snaps or its measurements are
        // rejected below.
        float courseLen = 1.8f, courseRise = 0.88f, courseStep = 2f;
        Vector3 pinCenter = Vector3.zero, slopeDir = Vector3.forward;
        // At least four snaps are needed so that both the lower edge and the upper edge have snaps
        // to average.
        bool hasSlope = roofP.Ok && roofP.Snaps.Count >= 4;
        if (hasSlope)
        {
            // The snaps are sorted by height and split in half. With an odd count the extra snap
            // goes to the upper half.
            var byH = roofP.Snaps.OrderBy(s => s.y).ToList();
            var lower = byH.Take(byH.Count / 2).ToList();
            var upper = byH.Skip(byH.Count / 2).ToList();
            Vector3 lo = Avg(lower);
            pinCenter = Avg(upper);
            // The slope runs from the middle of the lower edge to the middle of the upper edge.
            // For example, lo (0,0,0) and pinCenter (0,0.88,1.8) give a rise of 0.88, a course
            // length of 1.8 and a slope direction of +Z.
            Vector3 slope = pinCenter - lo;
            courseRise = slope.y;
            Vector3 flat = new Vector3(slope.x, 0, slope.z);
            courseLen = flat.magnitude;
            slopeDir = flat.normalized;
            // The course step is the spread of the upper snaps along the horizontal axis at right
            // angles to the slope, which is the piece's width along the ridge.
            courseStep = Spread(upper, Vector3.Cross(Vector3.up, slopeDir).normalized);   // courses cross at the roof's lateral extent
            // Measurements that are too short or too flat are rejected. The defaults come back,
            // and hasSlope being false also makes the roof anchor the piece origin later on.
            if (courseLen < 0.5f || courseRise <= 0.05f || courseStep < 0.5f)
            {
                hasSlope = false;
                courseLen = 1.8f; courseRise = 0.88f; courseStep = 2f;
            }
        }
        // riseFlat is the drop per metre outward from the ridge; with the defaults it is 0.88 /
        // 1.8, about 0.49.
        float riseFlat = courseRise / courseLen;

        // Ridge cap along the ridge, at the top edges of both slopes.
        var rtP = PieceInfo.Get(RoofTop);
        // capHalf is how far the cap reaches out from the ridge on each side. Roof courses start
        // that far out, so they meet the cap's lower edge.
        float capHalf = 0; Vector3 atCenter = Vector3.zero; float capYaw = 0;
        bool hasCap = rtP.Ok && rtP.Snaps.Count >= 2;
        if (hasCap)
        {
            // Snaps within 0.1 of the lowest snap form the low ring, which becomes the cap's
            // anchor. The rest form the pin ring, which shows which way the cap runs.
            float minY = rtP.Snaps.Min(s => s.y);
            var lowRing = rtP.Snaps.Where(s => s.y < minY + 0.1f).ToList();
            var pinRing = rtP.Snaps.Where(s => s.y >= minY + 0.1f).ToList();
            atCenter = Avg(lowRing);
            // alongX is true when the pin snaps spread more in X than in Z, or when there are
            // fewer than two pin snaps. The cap's half width is then taken across that direction,
            // and a yaw of 90 turns local X to run along Z, the house's ridge.
            bool alongX = pinRing.Count < 2 || (pinRing.Max(s => s.x) - pinRing.Min(s => s.x)) >= (pinRing.Max(s => s.z) - pinRing.Min(s => s.z));
            float len = (alongX ? lowRing.Max(s => s.z) - lowRing.Min(s => s.z) : lowRing.Max(s => s.x) - lowRing.Min(s => s.x)) / 2f;
            capYaw = alongX ? 90f : 0f;
            // A cap reaching more than 1.5 to each side is dropped. Its width is also zeroed, so
            // the roof courses start right at the ridge instead.
            if (len > 1.5f) { hasCap = false; len = 0; }
            capHalf = len;
        }

        // atFlat is the ridge height, chosen so that the slope reaches wallTop + 0.06 at x =
        // ±halfW. Example: with wallTop 2.12, halfW 2 and riseFlat 0.49, atFlat is about 3.16.
        float atFlat = wallTop + halfW * riseFlat + 0.06f;

        // Gable triangles fill the ends, resting on the wall top and reaching up to the ridge.
        var gablePart = PieceInfo.Get(Gable);
        // The gable needs three snaps: two bottom corners and one apex.
        if (gablePart.Ok && gablePart.Snaps.Count >= 3)
        {
            // gTop is the highest snap. Of the two lowest, gLow is the one horizontally farther
            // from the apex. acrossDir is the flattened vector from gLow to the other bottom snap.
            var gSnaps = gablePart.Snaps.OrderBy(s => s.y).ToList();
            Vector3 gTop = gSnaps.Last();
            var gBottom = gSnaps.Take(2).ToList();
            Vector3 gLow = HDist(gBottom[0], gTop) > HDist(gBottom[1], gTop) ? gBottom[0] : gBottom[1];
            Vector3 acrossDir = ((gLow == gBottom[0]) ? gBottom[1] : gBottom[0]) - gLow;
            acrossDir.y = 0;
            // The gables are only placed if the two bottom snaps are at least 0.5 apart
            // horizontally, since a shorter vector gives no usable direction.
            if (acrossDir.magnitude > 0.5f)
            {
                // Each end wall gets two gables. Their outer corners stand on the wall-top
                // corners, and YawFor turns each one to span inward along X toward the middle.
                foreach (float ez in new[] { -halfD, halfD })
                {
                    Add(bp, Gable, gLow, new Vector3(-halfW, wallTop, ez), YawFor(acrossDir, Vector3.right));
                    Add(bp, Gable, gLow, new Vector3(halfW, wallTop, ez), YawFor(acrossDir, Vector3.left));
                }
            }
        }

        if (roofP.Ok)
        {
            // This is the number of courses per side needed to cover from capHalf out to halfW
            // plus a 0.5 overhang. Example: halfW 2, capHalf 0 and courseLen 1.8 give ceil(2.5 /
            // 1.8) = 2.
            int across = Mathf.Max(1, Mathf.CeilToInt((halfW + 0.5f - capHalf) / courseLen));
            // This is the number of rows along Z needed to cover the depth plus 0.8. With D 6 and
            // a step of 2, that is 4 rows centred at z = -3, -1, 1 and 3, because z0 is -4.
            int rows = Mathf.Max(1, Mathf.CeilToInt((D + 0.8f) / courseStep));
            float z0 = -rows * courseStep / 2f;
            // With a measured slope, the upper-snap centre is the point placed at each target, so
            // (d, y, z) marks a course's top edge.
            Vector3 roofAnchor = hasSlope ? pinCenter : Vector3.zero;
            // yawUp turns the piece's upward slope direction toward -X, so pieces on the +X side
            // rise toward the ridge at x = 0. yawDn mirrors this for the -X side.
            float yawUp = YawFor(slopeDir, Vector3.left);
            float yawDn = YawFor(slopeDir, Vector3.right);
            for (int j = 0; j < rows; j++)
            {
                float z = z0 + courseStep * (j + 0.5f);
                for (int i = 0; i < across; i++)
                {
                    // Each course starts one course length farther out and one rise lower. Its top
                    // edge therefore lands where the previous course's lower edge sits, matching
                    // the chained snaps.
                    float d = capHalf + i * courseLen;
                    float y = atFlat - d * riseFlat;
                    Add(bp, Roof, roofAnchor, new Vector3(d, y, z), yawUp);        // its pin centre toward the ridge
                    Add(bp, Roof, roofAnchor, new Vector3(-d, y, z), yawDn);
                }
                // Each row gets one ridge cap, with its low ring placed at the height where the
                // first courses begin.
                if (hasCap)
                    Add(bp, RoofTop, atCenter, new Vector3(0, atFlat - capHalf * riseFlat, z), capYaw);
            }
        }

        // The building's function piece.
        var bldP = PieceInfo.Get(def.Prefab);
        // The function piece is anchored at its mesh bottom centre. Only the function pieces carry
        // the definition's type as their tag; the wood stack carries none.
        Vector3 anchor = bldP.BottomCenter;
        // A Lager gets two crates at x = ±0.75, 0.6 inside the back wall, turned 180 degrees to
        // face the front.
        if (def.Type == BType.Lager)
        {
            // Two crates, side by side, inside along the back wall.
            Add(bp, def.Prefab, anchor, new Vector3(-0.75f, floorY + 0.02f, halfD - 0.6f), 180, def.Type);
            Add(bp, def.Prefab, anchor, new Vector3(0.75f, floorY + 0.02f, halfD - 0.6f), 180, def.Type);
        }
        else if (def.AnchorOutside)
        {
            // Outside beside the side wall, facing out.
            Add(bp, def.Prefab, anchor, new Vector3(halfW + 1.3f, 0.03f, -halfD + 1.2f), 90, def.Type);
            // A woodcutter gets a wood stack on the other side.
            if (def.Job == Job.Holz && PieceInfo.Get(Stack) is var sk && sk.Ok)
                Add(bp, Stack, sk.BottomCenter, new Vector3(-halfW - 0.9f, 0.03f, 0), 90, BType.None);
        }
        else
            Add(bp, def.Prefab, anchor, new Vector3(0, floorY + 0.02f, halfD - 1.0f), 0, def.Type);

        return bp;
    }

    /// <summary>
    /// Returns the mean of the points. An empty list gives the zero vector rather than a division
    /// by zero.
    /// </summary>
    static Vector3 Avg(List<Vector3> v)
    {
        var sum = Vector3.zero;
        foreach (var p in v) sum += p;
        return v.Count > 0 ? sum / v.Count : sum;
    }

    /// <summary>Horizontal distance, ignoring height.</summary>
    static float HDist(Vector3 a, Vector3 b)
    {
        // Vector3 is a struct, so zeroing y changes only these local copies and not the caller's
        // values.
        a.y = b.y = 0;
        return Vector3.Distance(a, b);
    }

    /// <summary>Extent of the points along an axis.</summary>
    static float Spread(List<Vector3> v, Vector3 axis)
    {
        // Fewer than two points give 0, which in Make falls under the 0.5 limit and rejects the
        // slope.
        if (v.Count < 2) return 0;
        var d = v.Select(p => Vector3.Dot(p, axis)).ToList();
        return d.Max() - d.Min();
    }

    // ------------------------------------------------------------------

    /// <summary>Ghost built from the real models, so it reads as the finished house. Falls back to a
    /// plain box for plans too big for that to be affordable.</summary>
    public static GameObject MakeGhost(Blueprint bp, bool asBox = false)
    {
        // The box is used on request or when the plan has more than 1500 parts. It is the
        // footprint's size, 0.4 tall, and raised 0.2 so its bottom sits at the root.
        var go = new GameObject("AnnoGhostHouse");
        if (asBox || bp.Parts.Count > 1500)
        {
            var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The cube's collider is removed, so only the cube's visual stays on the ghost.
            UnityEngine.Object.Destroy(box.GetComponent<Collider>());
            box.transform.SetParent(go.transform, false);
            box.transform.localScale = new Vector3(bp.HalfW * 2, 0.4f, bp.HalfD * 2);
            box.transform.localPosition = new Vector3(0, 0.2f, 0);
            return go;
        }
        // Each part becomes a ghost of its prefab at its blueprint position and rotation under the
        // root. Moving or turning the root then places the whole house, and parts whose prefab
        // cannot be found are skipped.
        foreach (var part in bp.Parts)
        {
            var prefab = ZNetScene.instance.GetPrefab(part.Prefab);
            if (prefab == null) continue;
            var ghost = AnnoMode.MakeGhost(prefab);
            ghost.transform.SetParent(go.transform, false);
            ghost.transform.localPosition = part.Pos;
            ghost.transform.localRotation = part.Rot;
        }
        return go;
    }

    /// <summary>Height the house is built at: the ground under its footprint.</summary>
    public static float TargetHeight(Vector3 pos, Quaternion rot, Blueprint bp)
    {
        // Ground is sampled at nine points of the rotated footprint: the four corners, the four
        // edge midpoints and the centre. After sorting, index 4 is the median.
        var ys = new List<float>();
        foreach (var sx in new[] { -1f, 0f, 1f })
            foreach (var sz in new[] { -1f, 0f, 1f })
                ys.Add(Util.Ground(pos + rot * new Vector3(sx * bp.HalfW, 0, sz * bp.HalfD)));
        ys.Sort();
        return ys[ys.Count / 2];   // median, a stray rock or step cannot raise the whole house
    }

    /// <summary>
    /// Flattens the house spot, grasses it and repaints the roads around it.
    /// </summary>
    public static void Level(Vector3 center, Quaternion rot, Blueprint bp)
    {
        // The leveled area reaches 0.4 beyond the house footprint on every side.
        float halfW = bp.HalfW + 0.4f;
        float halfD = bp.HalfD + 0.4f;
        // The steeper the surroundings, the wider the slope that blends the level spot in.
        float span = 0f;
        // span is the largest height difference between the centre and the ground 3 m outside the
        // footprint, measured at the eight points around it.
        foreach (float sx in new[] { -1f, 0f, 1f })
            foreach (float sz in new[] { -1f, 0f, 1f })
                if (sx != 0 || sz != 0)
                    span = Mathf.Max(span, Mathf.Abs(Util.Ground(center + rot * new Vector3(sx * (halfW + 3), 0, sz * (halfD + 3))) - center.y));
        // The blend margin is 2.2 times that span, kept between 2 and 12. A span of 1 gives 2.2, a
        // span of 0.5 gives 2 and a span of 10 gives 12.
        float margin = Mathf.Clamp(span * 2.2f, 2f, 12f);
        // A return value of 0 from LevelRect is logged as a warning that no terrain was loaded
        // there.
        if (TerrainWriter.LevelRect(center, rot, halfW, halfD, center.y, margin, TerrainWriter.Plots(), false) == 0)
            Plugin.Warn("Bauplatz ebnen: kein Gelaende geladen bei " + center.ToString("F0"));
        // r is the radius of a circle around the leveled rectangle's corners plus the blend
        // margin. The square around that circle bounds the vegetation snapping.
        float r = Mathf.Sqrt(halfW * halfW + halfD * halfD) + margin;
        AnnoMode.SnapVegetationIn(new Rect(center.x - r, center.z - r, 2 * r, 2 * r));
        // Enough grass to stand comfortably around the building.
        TerrainTools.GrassArea(-halfW - 0.5f, halfW + 0.5f, -halfD - 0.5f, halfD + 0.5f,
            rot, center, false);
        // Roads are repainted out to 3.9 beyond the house footprint, which is the 0.4 leveling
        // margin plus 3.5.
        Roads.RepaintAround(center, rot, bp.HalfW, bp.HalfD, halfW - bp.HalfW + 3.5f);
    }

    /// <summary>How long a construction takes: 8–75 s depending on size.</summary>
    public static float BuildSeconds(Blueprint bp)
    {
        // Each part takes 0.12 s, kept between 8 and 75 s. For example, 100 parts take 12 s, 50
        // parts take 8 s and 700 parts take 75 s.
        return Mathf.Clamp(bp.Parts.Count * 0.12f, 8f, 75f);
    }

    /// <summary>Removes vegetation, saplings and rocks standing in the footprint. Tests against the
    /// rotated footprint, so a yawed house does not clear next to itself.</summary>
    public static void ClearFootprint(Vector3 center, Quaternion rot, Blueprint bp) => Clear(center, rot, bp);

    /// <summary>
    /// Works in two stages. First each part's horizontal extent is turned into a house-local box
    /// with 0.7 margin. Then colliders in a box 1.5 wider than the house are looked up, and an
    /// object is removed only if its position, turned into the house frame, falls inside one of
    /// those boxes.
    /// </summary>
    static void Clear(Vector3 center, Quaternion rot, Blueprint bp)
    {
        // Each part clears its own footprint (snap span or mesh), plus a margin.
        var boxes = new List<Rect>();
        foreach (var p in bp.Parts)
        {
            var pc = PieceInfo.Get(p.Prefab);
            // This 1 by 1 default footprint is used when the piece has no usable snap span or
            // mesh.
            Vector3 mn = new Vector3(-0.5f, 0, -0.5f), mx = new Vector3(0.5f, 0, 0.5f);
            // The snap span is used only if there are at least two snaps and they spread more than
            // 0.2 in X or Z; otherwise the mesh bounds are used.
            if (pc.Ok && pc.Snaps.Count >= 2 && (pc.SMax.x - pc.SMin.x > 0.2f || pc.SMax.z - pc.SMin.z > 0.2f)) { mn = pc.SMin; mx = pc.SMax; }
            else if (pc.Ok && pc.HasMesh) { mn = pc.Mesh.min; mx = pc.Mesh.max; }
            float x0 = float.MaxValue, x1 = float.MinValue, z0 = float.MaxValue, z1 = float.MinValue;
            // The bits of i select the four corners (min or max in X, min or max in Z). Each
            // corner is turned by the part's rotation so that the box bounds the turned part.
            for (int i = 0; i < 4; i++)
            {
                var c = new Vector3((i & 1) == 0 ? mn.x : mx.x, 0, (i & 2) == 0 ? mn.z : mx.z);
                var w = p.Pos + p.Rot * c;
                x0 = Mathf.Min(x0, w.x); x1 = Mathf.Max(x1, w.x);
                z0 = Mathf.Min(z0, w.z); z1 = Mathf.Max(z1, w.z);
            }
            boxes.Add(Rect.MinMaxRect(x0 - 0.7f, z0 - 0.7f, x1 + 0.7f, z1 + 0.7f));
        }

        var inv = Quaternion.Inverse(rot);
        var seen = new HashSet<GameObject>();
        // The query box reaches from 1 below the centre to 11 above it, since it is centred 5 up
        // with a half height of 6.
        Vector3 half = new Vector3(bp.HalfW + 1.5f, 6f, bp.HalfD + 1.5f);
        int n = 0;
        // Trigger colliders are included in the query, and -1 covers all layers.
        foreach (var col in Physics.OverlapBox(center + Vector3.up * 5f, half, rot, -1, QueryTriggerInteraction.Collide))
        {
            // Only objects that the two helpers recognise as vegetation or a sapling are handled;
            // everything else yields null and is skipped.
            var go = Roads.Vegetation(col) ?? Util.Sapling(col);
            if (go == null || seen.Contains(go)) continue;
            // A MineRock5 is tested at the centre of the hit collider rather than at its
            // transform, because one rock is made of many colliders.
            var mine = go.GetComponent<MineRock5>() != null;
            var p = inv * ((mine ? col.bounds.center : go.transform.position) - center);
            var q = new Vector2(p.x, p.z);
            bool inside = false;
            foreach (var b in boxes) if (b.Contains(q)) { inside = true; break; }

            if (!inside)
            {
                // A rock's other colliders may still reach into the footprint.
                if (!mine) seen.Add(go);
                continue;
            }
            // Marking the object as seen keeps a second collider of the same object from handling
            // it again.
            seen.Add(go);
            var nv = go.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) continue;
            if (go.GetComponent<Piece>() != null) Features.Use("fix.saplings");
            // Ownership is claimed before the destroy call, and objects without a valid net view
            // are left alone.
            nv.ClaimOwnership();
            ZNetScene.instance.Destroy(go);
            n++;
        }
    }

    /// <summary>
    /// Group 0 never counts as building. Otherwise this is true while an unfinished job with that
    /// group is still in the active list.
    /// </summary>
    public static bool Building(int group) =>
        group != 0 && active.Any(j => j.Group == group && !j.Done);

    /// <summary>
    /// A coroutine that builds a blueprint at a world centre and rotation. It registers the job,
    /// clears vegetation, places parts over time, then finishes and restores the level and style. A
    /// group of 0 draws a fresh random id from 1 to int.MaxValue - 1.
    /// </summary>
    public static IEnumerator Build(Blueprint bp, Vector3 center, Quaternion rot, string name,
        BDef def = null, int residents = 0, Dictionary<string, int> stock = null, bool free = false,
        int group = 0, int annex = 0, int level = 1, int style = 0, bool annexOnly = false,
        Vector4? keepField = null, bool repair = false, int tier = 0, bool finalBlock = false)
    {
        var job = new BuildJob
        {
            Bp = bp, Center = center, Rot = rot, Name = name, Def = def,
            Residents = residents, Stock = stock, Free = free, Annex = annex,
            Level = level, Style = style, AnnexOnly = annexOnly, KeepField = keepField, Repair = repair,
            Tier = tier, Final = finalBlock,
            Group = group != 0 ? group : UnityEngine.Random.Range(1, int.MaxValue)
        };
        // The nonzero building ids of the parts stay in PendingBids until Finish releases them.
        job.Pend = bp.Parts.Where(p => p.Bid != 0).Select(p => p.Bid).ToList();
        foreach (var b in job.Pend) PendingBids.Add(b);
        job.Site = new Site { Center = center, Name = name, Total = bp.Parts.Count };
        Sites.Add(job.Site);
        // Vegetation in the footprint is cleared once, before any part is placed.
        Clear(center, rot, bp);
        if (!repair && !annexOnly) Features.Use("fix.site_leveling");
        job.Spawned = new List<GameObject>();
        // The same list instance is registered in DevTools.History, so that entry grows as pieces
        // spawn.
        DevTools.History.Add(job.Spawned);
        // Plain pieces first, bottom up, so each can rest on one already placed; tagged pieces last.
        job.Order = bp.Parts.OrderBy(p => p.Tag != BType.None ? 1 : 0)
            .ThenBy(p => p.Pos.y).ToList();
        // From here on, Building, UnderConstruction and SiteAt see this job.
        active.Add(job);

        // Nothing is placed during the first 0.8 s.
        yield return new WaitForSeconds(0.8f);
        // Instant build goes through the same placement path, only without the waits in between.
        float per = DevTools.InstantBuild ? 0f : BuildSeconds(bp) / Mathf.Max(1, job.Order.Count);
        // acc adds up the per-part time and waits only once it reaches 0.03 s. Example: 5000 parts
        // give 75 / 5000 = 0.015 s each, so the build waits once every two parts.
        float acc = 0f;
        // The loop also ends early when Finish has already marked the job done, for example
        // through FinishAll.
        while (!job.Done && job.Index < job.Order.Count)
        {
            PlaceNext(job, per > 0);
            // An instant build yields one frame each time 40 more parts have been placed.
            if (per <= 0) { if (job.Index % 40 == 0) yield return null; }
            else
            {
                acc += per;
                if (acc >= 0.03f) { yield return new WaitForSeconds(acc); acc = 0; }
            }
        }
        // Finish places any parts still left and closes the job. If it already ran, it returns at
        // once.
        Finish(job);
        // Level and style are replayed on the first building component spawned. Final jobs skip
        // this because PlaceNext already stamped their tier and style.
        if (job.Level > 1 && !job.Final)
        {
            var blLv = job.Spawned.Where(g => g != null).Select(g => g.GetComponent<AnnoBuilding>()).FirstOrDefault(a => a != null);
            if (blLv != null) yield return Levels.Restore(blLv, job.Level);
        }
        if (job.Style > 0 && !job.Final)
        {
            var blSt = job.Spawned.Where(g => g != null).Select(g => g.GetComponent<AnnoBuilding>()).FirstOrDefault(a => a != null);
            if (blSt != null) yield return Styles.Renovate(blSt, job.Style, job.AnnexOnly);
        }
        // The plan is saved unless this build is a repair.
        if (!job.Repair) Plans.SaveSoon(job.Group);
    }

    /// <param name="effects">Play the vanilla place effect on every third piece.</param>
    static GameObject PlaceNext(BuildJob job, bool effects)
    {
        // The index and the site count move on before the prefab check, so a missing prefab still
        // counts as handled and the loop keeps moving.
        var p = job.Order[job.Index++];
        job.Site.Done++;
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(p.Prefab) : null;
        if (prefab == null) return null;
        // The part's house-local position and rotation become world values through the job's
        // centre and rotation.
        var pos = job.Center + job.Rot * p.Pos;
        var rot = job.Rot * p.Rot;
        var go = UnityEngine.Object.Instantiate(prefab, pos, rot);
        job.Spawned.Add(go);

        var nv = go.GetComponent<ZNetView>();
        if (nv != null && nv.IsValid())
        {
            nv.GetZDO().Set("anno_grp", job.Group);   // to find the house afterwards
            Col.Stamp(nv);
            // A job-wide annex number takes precedence over the part's own.
            int ax = job.Annex > 0 ? job.Annex : p.Annex;
            if (ax > 0) nv.GetZDO().Set("anno_ax", ax);
            // Pieces that replaced an original keep where the original stood.
            if (!string.IsNullOrEmpty(p.Orig))
            {
                nv.GetZDO().Set("anno_orig", p.Orig);
                nv.GetZDO().Set("anno_opos", job.Center + job.Rot * p.OrigPos);
                nv.GetZDO().Set("anno_orot", job.Rot * p.OrigRot);
            }
            TerrainTools.StripPaint(go);
            // Only tagged parts, the function pieces, carry the house data: centre, yaw, height
            // and half sizes, which CenterOf and Capture read back, plus the per-part building
            // values.
            if (p.Tag != BType.None)
            {
                var z = nv.GetZDO();
                z.Set("anno_bld", (int)p.Tag);
                z.Set("anno_cx", job.Center.x);
                z.Set("anno_cz", job.Center.z);
                z.Set("anno_cyaw", job.Rot.eulerAngles.y);
                z.Set("anno_cy", job.Center.y);
                z.Set("anno_hw", job.Bp.HalfW);
                z.Set("anno_hd", job.Bp.HalfD);
                if (job.Free) z.Set("anno_free", true);
                if (p.Bid != 0) z.Set("anno_bid", p.Bid);
                if (p.Residents > 0) z.Set("anno_res", p.Residents);
                else if (job.Residents > 0) z.Set("anno_res", job.Residents);
                // The level and the annex side are only written when the level is above 1.
                if (p.Level > 1)
                {
                    z.Set("anno_lvl", p.Level);
                    if (p.Side != 0) z.Set("anno_axside", p.Side);
                }
                if (p.Style > 0) z.Set("anno_style", p.Style);
                // A finished design of a given level and style carries both without replaying them.
                if (job.Tier > 1) z.Set("anno_lvl", job.Tier);
                if (job.Final && job.Style > 0) z.Set("anno_style", job.Style);
                if (p.Recipe > 0) z.Set("anno_recipe", p.Recipe);
                if (p.Dungeon > 0) z.Set("anno_dv_dun", p.Dungeon);
                if (p.Party > 0) z.Set("anno_dv_n", p.Party);
                if (p.Repeat) z.Set("anno_dv_rep", true);
                if (p.Dock > 0) z.Set("anno_dock", p.Dock);
                // Resource sites start with the yield measured around them.
                var rDef = Defs.Get(p.Tag);
                // Resource buildings start with a measured richness. A part that brings a building
                // id keeps at least the job's default richness, and any exception is logged
                // quietly so that the piece still stands.
                if (rDef != null && (rDef.Job == Job.Holz || rDef.Job == Job.Stein || rDef.Job == Job.Sammeln || rDef.Job == Job.Jagd))
                {
                    try
                    {
                        float start = Regrowth.Measure(rDef.Job, job.Center);
                        if (p.Bid != 0) start = Mathf.Max(start, Regrowth.DefaultRich(rDef.Job));
                        z.Set("anno_rich", start);
                    }
                    catch (Exception e) { Plugin.Quiet(e, "Houses.cs:530"); }
                }
            }
        }

        // The building component is attached only after all ZDO values above have been written.
        if (p.Tag != BType.None) AnnoBuilding.TryAttach(go);

        RenderTweaks.Fresh(go);
        // The place effect plays only when Site.Done is a multiple of 3, which thins out effects
        // on large builds.
        if (effects && job.Site.Done % 3 == 0)
        {
            var piece = go.GetComponent<Piece>();
            if (piece != null) { try { piece.m_placeEffect.Create(pos, rot); } catch (Exception e) { Plugin.Quiet(e, "Houses.cs:538"); } }
        }
        return go;
    }

    /// <summary>
    /// Can safely run more than once. Setting Done first makes Build's loop stop, and any parts
    /// left are placed without effects.
    /// </summary>
    static void Finish(BuildJob job)
    {
        if (job.Done) return;
        job.Done = true;
        while (job.Index < job.Order.Count) PlaceNext(job, false);
        var bld = job.Def;
        if (bld != null && bld.Type == BType.Expeditionshalle) Features.Use("exp.hall_built");
        if (bld != null && bld.Type == BType.Taverne) Features.Use("hero.tavern");

        // Fields beside farm houses: a kept field is only remembered, otherwise a new one is laid out.
        if (bld != null && bld.Crop != null && job.KeepField.HasValue)
        {
            // The kept field is stored on the first building component as fx = x, fz = y, fs = z
            // and fyaw = w.
            var bl = job.Spawned.Where(g => g != null).Select(g => g.GetComponent<AnnoBuilding>()).FirstOrDefault(a => a != null);
            if (bl != null)
            {
                var kf = job.KeepField.Value;
                var nz = bl.NV.GetZDO();
                nz.Set("anno_fx", kf.x); nz.Set("anno_fz", kf.y); nz.Set("anno_fs", kf.z); nz.Set("anno_fyaw", kf.w);
            }
        }
        else if (bld != null && bld.Crop != null)
        {
            var bl = job.Spawned.Where(g => g != null).Select(g => g.GetComponent<AnnoBuilding>()).FirstOrDefault(a => a != null);
            if (bl != null)
            {
                // A new field is centred in front of the house on the door side. Example: halfD 3
                // and FieldSize 8 put it 3 + 4 + 0.5 = 7.5 in front of the centre.
                var fp = job.Center + job.Rot * new Vector3(0, 0, -(job.Bp.HalfD + bld.FieldSize / 2f + 0.5f));
                try { Fields.Create(bld, bl, fp, job.Rot, bld.FieldSize, job.Group); }
                catch (Exception e) { Plugin.Warn("Feld: " + e.Message); }
            }
        }

        // Stock carried over from a replaced storehouse goes back into storage.
        if (job.Stock != null)
        {
            Flows.Ignore = true;          // moving stock is not a flow
            // The finally block resets Flows.Ignore even if adding stock throws.
            try
            {
                foreach (var kv in job.Stock)
                {
                    // Whatever Economy.Add could not store is reported as a warning.
                    var left = Economy.Add(kv.Key, kv.Value, job.Center);
                    if (left > 0) Plugin.Warn("[Move] no room for " + left + " " + kv.Key);
                }
            }
            finally { Flows.Ignore = false; }
        }

        // The bids, the site and the job are released only here, once every part is placed.
        foreach (var b in job.Pend) PendingBids.Remove(b);
        Sites.Remove(job.Site);
        active.Remove(job);
        AnnoMode.Toast(job.Name + " completed");
    }

    /// <summary>Gives the nearest group of pieces whose building is gone a fresh anchor of the given type.</summary>
    public static string RepairGroup(Vector3 near, BType type, float radius = 5f)
    {
        // An orphan group is any anno_grp id on loaded pieces that no valid building component
        // claims. The group whose mean piece position is horizontally nearest gets a new anchor of
        // the given type.
        var def = Defs.Get(type);
        if (def == null) return "unknown type";
        var live = new HashSet<int>(AnnoBuilding.All.Where(b => b != null && b.Valid).Select(b => b.Group));
        var orphans = new Dictionary<int, List<Piece>>();
        foreach (var pc in UnityEngine.Object.FindObjectsOfType<Piece>())
        {
            var nv = pc.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) continue;
            int id = nv.GetZDO().GetInt("anno_grp", 0);
            if (id == 0 || live.Contains(id)) continue;
            if (!orphans.TryGetValue(id, out var list)) orphans[id] = list = new List<Piece>();
            list.Add(pc);
        }

        // Because best starts at radius and the comparison is strict, groups at the radius or
        // beyond are ignored.
        int grp = 0; float best = radius;
        foreach (var kv in orphans)
        {
            var mid = kv.Value.Aggregate(Vector3.zero, (a, pc) => a + pc.transform.position) / kv.Value.Count;
            float dist = new Vector2(mid.x - near.x, mid.z - near.z).magnitude;
            if (dist < best) { best = dist; grp = kv.Key; }
        }
        if (grp == 0) return "no orphan group near " + near;

        var pieces = orphans[grp];
        // The most common quarter turn among the pieces is the house's yaw.
        float yaw = pieces.GroupBy(pc => Mathf.RoundToInt(pc.transform.eulerAngles.y / 90f) % 4)
            .OrderByDescending(g => g.Count()).First().Key * 90f;
        // Floor pieces are recognised by their prefab name. The floor height is the lowest floor
        // piece, or the lowest piece of any kind if there are no floors.
        var floors = pieces.Where(pc => Util.PrefabName(pc.gameObject).Contains("floor")).ToList();
        float floorY = floors.Count > 0 ? floors.Min(pc => pc.transform.position.y) : pieces.Min(pc => pc.transform.position.y);
        // The centre is the middle of the box around the piece positions, at ground height.
        float x0 = pieces.Min(pc => pc.transform.position.x), x1 = pieces.Max(pc => pc.transform.position.x);
        float z0 = pieces.Min(pc => pc.transform.position.z), z1 = pieces.Max(pc => pc.transform.position.z);
        var center = new Vector3((x0 + x1) / 2, 0, (z0 + z1) / 2);
        center.y = Util.Ground(center);

        var prefab = ZNetScene.instance.GetPrefab(def.Anchor);
        if (prefab == null) return "anchor prefab missing";
        var info = PieceInfo.Get(def.Anchor);
        var rest = new Vector3(center.x, floorY, center.z);
        // Only floor tiles within 0.6 of the lowest floor count when looking for a tile to stand
        // the anchor on.
        var low = floors.Where(pc => pc.transform.position.y < floorY + 0.6f).ToList();
        if (low.Count > 0)
        {
            // Stand on top of the lowest floor tile nearest the middle.
            var tile = low.OrderBy(pc => new Vector2(pc.transform.position.x - center.x, pc.transform.position.z - center.z).sqrMagnitude).First();
            // top is the highest point of the tile's enabled, non-trigger colliders; if it has
            // none, the tile's own position is used.
            float top = float.MinValue;
            foreach (var col in tile.GetComponentsInChildren<Collider>())
                if (col.enabled && !col.isTrigger) top = Mathf.Max(top, col.bounds.max.y);
            rest = new Vector3(tile.transform.position.x, top > float.MinValue ? top : tile.transform.position.y, tile.transform.position.z);
        }
        // The anchor's bottom centre is put 0.02 above the rest point, turned by the house yaw.
        var pos = rest + Vector3.up * 0.02f - Quaternion.Euler(0, yaw, 0) * info.BottomCenter;
        var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0, yaw, 0));
        var anv = go.GetComponent<ZNetView>();
        if (anv == null || !anv.IsValid()) return "spawn failed";
        var z = anv.GetZDO();
        z.Set("anno_grp", grp);
        Col.Stamp(z);
        z.Set("anno_bld", (int)type);
        z.Set("anno_cx", center.x);
        z.Set("anno_cz", center.z);
        z.Set("anno_cyaw", yaw);
        z.Set("anno_cy", center.y);
        // The half sizes are half the spread of the piece positions plus 1, at least 1. Example:
        // pieces spanning 6 in X give an anno_hw of 4.
        z.Set("anno_hw", Mathf.Max(1f, (x1 - x0) / 2f + 1f));
        z.Set("anno_hd", Mathf.Max(1f, (z1 - z0) / 2f + 1f));
        // The repaired building gets one resident.
        z.Set("anno_res", 1);
        TerrainTools.StripPaint(go);
        AnnoBuilding.TryAttach(go);
        return "repaired group " + grp + " (" + pieces.Count + " pieces) as " + def.Name + " at " + pos.ToString("F1");
    }

    /// <summary>Completes every running construction at once, so nothing is saved half-built.</summary>
    public static void FinishAll()
    {
        // The loop runs over a copy of the list because Finish removes jobs from active; a failure
        // on one job does not stop the others.
        if (active.Count == 0) return;
        Plugin.Log("[Build] finishing " + active.Count + " construction sites before saving");
        foreach (var job in active.ToArray())
        {
            try { Finish(job); }
            catch (Exception e) { Plugin.Warn("Finish: " + e.Message); }
        }
    }

    /// <summary>Levels the ground under an existing house again.</summary>
    public static void FixGround(AnnoBuilding b)
    {
        // The half sizes come from the anchor's ZDO; if they are missing, a captured blueprint
        // supplies them and its centre and yaw. The ground is leveled 1 beyond the footprint with
        // a fixed 3 m blend.
        if (b == null || !b.Valid) return;
        Features.Use("build.fix_ground");
        CenterOf(b, out var center, out var yaw);
        var z = b.NV.GetZDO();
        float hw = z.GetFloat("anno_hw", 0), hd = z.GetFloat("anno_hd", 0);
        if (hw <= 0 || hd <= 0)
        {
            var bp = Capture(b, false, out center, out yaw);
            hw = bp.HalfW; hd = bp.HalfD;
        }
        var rot = Quaternion.Euler(0, yaw, 0);
        TerrainWriter.LevelRect(center, rot, hw + 1, hd + 1, center.y, 3f, TerrainWriter.Plots(b), true);
        float w = hw + 1, d = hd + 1;
        float r = Mathf.Sqrt(w * w + d * d) + 3f;
        AnnoMode.SnapVegetationIn(new Rect(center.x - r, center.z - r, 2 * r, 2 * r));
    }

    /// <summary>Centre and yaw a house was built with; older houses fall back to the middle of their pieces.</summary>
    public static void CenterOf(AnnoBuilding b, out Vector3 center, out float yaw)
    {
        // -999999 is the default for a missing value, and the check against -999998 avoids
        // comparing floats exactly.
        var z = b.NV.GetZDO();
        float cx = z.GetFloat("anno_cx", -999999f);
        if (cx > -999998f)
        {
            center = new Vector3(cx, 0, z.GetFloat("anno_cz", 0));
            yaw = z.GetFloat("anno_cyaw", 0);
        }
        else
        {
            // Without stored values, the centre is the middle of the group's piece positions. The
            // yaw is the building's own yaw rounded to a quarter turn; for example, 137 degrees
            // becomes 180.
            float x0 = float.MaxValue, x1 = float.MinValue, z0 = float.MaxValue, z1 = float.MinValue;
            foreach (var nv in GroupViews(b.gameObject, b.Group))
            {
                var p = nv.transform.position;
                x0 = Mathf.Min(x0, p.x); x1 = Mathf.Max(x1, p.x);
                z0 = Mathf.Min(z0, p.z); z1 = Mathf.Max(z1, p.z);
            }
            center = x0 < float.MaxValue ? new Vector3((x0 + x1) / 2, 0, (z0 + z1) / 2) : b.transform.position;
            yaw = Mathf.Round(b.transform.eulerAngles.y / 90f) * 90f;
        }
        // A stored height is used if there is one; otherwise the ground height at the centre.
        float cy = z.GetFloat("anno_cy", -999999f);
        center.y = cy > -999998f ? cy : Util.Ground(center);
    }

    /// <summary>All loaded pieces of a group: those in range, plus its buildings wherever they are.</summary>
    public static List<ZNetView> GroupViews(GameObject any, int group, float radius = 60f)
    {
        // For group 0, only the object's own net view is returned. Otherwise the result is the
        // pieces with a matching anno_grp within the radius, plus the group's valid buildings
        // wherever they are, with the seen set preventing duplicates.
        var list = new List<ZNetView>();
        if (group == 0)
        {
            var own = any.GetComponentInParent<ZNetView>();
            if (own != null) list.Add(own);
            return list;
        }
        var seen = new HashSet<ZNetView>();
        foreach (var col in Physics.OverlapSphere(any.transform.position, radius, -1, QueryTriggerInteraction.Collide))
        {
            var nv = col.GetComponentInParent<ZNetView>();
            if (nv != null && nv.IsValid() && seen.Add(nv) && nv.GetComponent<Piece>() != null && nv.GetZDO().GetInt("anno_grp", 0) == group)
                list.Add(nv);
        }
        foreach (var ab in AnnoBuilding.All)
            if (ab != null && ab.Valid && ab.Group == group && seen.Add(ab.NV)) list.Add(ab.NV);
        return list;
    }

    /// <summary>Records a standing house as a blueprint relative to its centre.</summary>
    public static Blueprint Capture(AnnoBuilding b, bool keepIds, out Vector3 center, out float yaw)
    {
        // Positions and rotations are stored relative to the centre and turned back by the inverse
        // yaw, so the blueprint uses the same house-local frame that Make produces.
        CenterOf(b, out center, out yaw);
        var inv = Quaternion.Inverse(Quaternion.Euler(0, yaw, 0));
        var bp = new Blueprint { Type = b.Type };
        float maxX = 0, maxZ = 0;
        foreach (var nv in GroupViews(b.gameObject, b.Group))
        {
            var z = nv.GetZDO();
            var part = new BPPart
            {
                Prefab = Util.PrefabName(nv.gameObject),
                Pos = inv * (nv.transform.position - center),
                Rot = inv * nv.transform.rotation,
                Tag = (BType)z.GetInt("anno_bld", 0),
                Annex = z.GetInt("anno_ax", 0)
            };
            // Parts whose prefab the scene cannot resolve are left out of the blueprint.
            if (ZNetScene.instance.GetPrefab(part.Prefab) == null) continue;
            // Without keepIds, annex pieces are left out as well.
            if (!keepIds && part.Annex > 0) continue;
            string orig = z.GetString("anno_orig", "");
            if (orig.Length > 0)
            {
                part.Orig = orig;
                // If no original position or rotation is stored, the piece's current transform is
                // used in its place.
                part.OrigPos = inv * (z.GetVec3("anno_opos", nv.transform.position) - center);
                part.OrigRot = inv * z.GetQuaternion("anno_orot", nv.transform.rotation);
            }
            // Building ids and per-building values are only kept when keepIds is set.
            if (keepIds && part.Tag != BType.None)
            {
                part.Bid = z.GetInt("anno_bid", 0);
                part.Residents = z.GetInt("anno_res", 0);
                part.Level = Levels.Of(z);
                part.Side = z.GetInt("anno_axside", 0);
                part.Style = z.GetInt("anno_style", 0);
                part.Recipe = z.GetInt("anno_recipe", 0);
                part.Dungeon = z.GetInt("anno_dv_dun", 0);
                part.Party = z.GetInt("anno_dv_n", 0);
                part.Repeat = z.GetBool("anno_dv_rep", false);
            }
            bp.Parts.Add(part);
            maxX = Mathf.Max(maxX, Mathf.Abs(part.Pos.x));
            maxZ = Mathf.Max(maxZ, Mathf.Abs(part.Pos.z));
        }
        var bz = b.NV.GetZDO();
        bp.HalfW = bz.GetFloat("anno_hw", 0);
        bp.HalfD = bz.GetFloat("anno_hd", 0);
        // Missing half sizes fall back to the farthest part from the centre plus 0.8, at least 1.
        if (bp.HalfW <= 0) bp.HalfW = Mathf.Max(1f, maxX + 0.8f);
        if (bp.HalfD <= 0) bp.HalfD = Mathf.Max(1f, maxZ + 0.8f);
        return bp;
    }

    /// <summary>What a plan costs: nothing when building is free, else the definition's cost, or for
    /// a free plan half the wood its pieces take (at least 5).</summary>
    public static Dictionary<string, int> PlanCost(BDef def, bool free, Blueprint bp)
    {
        // With free building on, the cost is nothing. Otherwise a non-free plan gets a copy of the
        // definition's cost, so callers can change the copy.
        if (DevTools.FreeBuild) return new Dictionary<string, int>();
        if (!free) return new Dictionary<string, int>(def.Cost);
        // Adds up the Wood entries of each part prefab's recipe and charges half, rounded down, at
        // least 5. Example: 60 wood costs 30, while 6 wood costs 5.
        int wood = 0;
        foreach (var part in bp.Parts)
        {
            var prefab = ZNetScene.instance.GetPrefab(part.Prefab);
            var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null || piece.m_resources == null) continue;
            foreach (var req in piece.m_resources)
                if (req != null && req.m_resItem != null && Util.PrefabName(req.m_resItem.gameObject) == "Wood")
                    wood += req.m_amount;
        }
        return new Dictionary<string, int> { { "Wood", Mathf.Max(5, wood / 2) } };
    }

    /// <summary>Empties the group's containers and returns what they held.</summary>
    public static Dictionary<string, int> TakeStock(AnnoBuilding b)
    {
        // Items are summed by their drop prefab name, and each container is emptied after it has
        // been read.
        var stock = new Dictionary<string, int>();
        foreach (var nv in GroupViews(b.gameObject, b.Group))
        {
            var cont = nv.GetComponent<Container>();
            if (cont == null) continue;
            nv.ClaimOwnership();
            foreach (var it in cont.GetInventory().GetAllItems())
            {
                string key = it.m_dropPrefab != null ? it.m_dropPrefab.name : null;
                if (key == null) continue;
                stock.TryGetValue(key, out int have);
                stock[key] = have + it.m_stack;
            }
            cont.GetInventory().RemoveAll();
        }
        return stock;
    }

    public static BDef NextTier(BDef d)
    {
        // Returns the first definition one house tier up; non-houses, null and the top tier give
        // null.
        if (d == null || !d.IsHouse) return null;
        return Defs.All.FirstOrDefault(x => x.HouseTier == d.HouseTier + 1);
    }

    public static string Upgrade(AnnoBuilding b, MonoBehaviour runner)
    {
        // The checks run in order: next tier, unlock, then cost. On success it returns Replace's
        // result, which is null, and otherwise a message for the player.
        var next = NextTier(b.Def);
        if (next == null) return "Already the highest tier";
        if (!Defs.Unlocked(next)) return next.Name + " unlocks " + Defs.UnlockNames[next.Tier];
        var cost = UpgradeCost(next);
        // The message lists only what is short, for example "7 Wood" when 10 are needed and 3 are
        // in stock.
        if (!DevTools.FreeBuild && !Economy.Has(cost))
            return "Missing: " + string.Join(", ", cost.Where(kv => Economy.Count(kv.Key) < kv.Value)
                .Select(kv => (kv.Value - Economy.Count(kv.Key)) + " " + Defs.Nice(kv.Key)).ToArray());
        return Replace(b, next, runner, !DevTools.FreeBuild, true);
    }

    /// <summary>
    /// The cost is the next definition's cost plus the current age's material at step 1, combined
    /// by Styles.Plus.
    /// </summary>
    public static Dictionary<string, int> UpgradeCost(BDef next) =>
        Styles.Plus(next.Cost, Styles.Material(Ages.Current, 1));

    /// <summary>
    /// Rebuilds the same definition without payment. Because upgrade is false, the style is 0 and
    /// the current level is kept.
    /// </summary>
    public static string Rebuild(AnnoBuilding b, MonoBehaviour runner) => Replace(b, b.Def, runner, false, false);

    /// <summary>Tears the house down and builds the given definition on the same spot.</summary>
    static string Replace(AnnoBuilding b, BDef next, MonoBehaviour runner, bool pay, bool upgrade = false)
    {
        // Tries up to four plans, full before simplified and smallest first. Each is tried at the
        // house yaw and at a quarter turn (coastal only at the house yaw), ignoring the house's
        // own pieces. If there are no imported plans, one is generated with Make.
        int group = b.Group;
        CenterOf(b, out var center, out var yaw);
        // Full plans before simplified ones, smallest first.
        var plans = Imports.Choices(next, Ages.ForBuilding(next))
            .OrderBy(c => c.Simplified ? 1 : 0).ThenBy(c => c.Plan.HalfW * c.Plan.HalfD)
            .Select(c => c.Plan).ToList();
        if (plans.Count == 0) plans.Add(Make(next, UnityEngine.Random.Range(1, int.MaxValue)));

        Blueprint plan = null;
        Quaternion rot = Quaternion.identity;
        // The dock value is read before the old building is torn down, since it lives on that
        // building's ZDO.
        float dock = next.Coastal && b.Valid ? b.NV.GetZDO().GetFloat("anno_dock", 0) : 0;
        foreach (var p in plans.Take(4))
        {
            foreach (float y in next.Coastal ? new[] { yaw } : new[] { yaw, yaw + 90f })
            {
                var r = Quaternion.Euler(0, y, 0);
                if (!BlockedExcept(p, center, r, group)) { plan = p; rot = r; break; }
            }
            if (plan != null) break;
        }
        if (plan == null) return "Not enough space – clear the area around the house";

        // The level is kept only when the definition stays the same; an upgrade starts at level 1
        // with the current age as its style.
        int level = next == b.Def ? Levels.Of(b) : 1;
        int style = upgrade ? Ages.Current : 0;
        // Payment happens only after a fitting plan is found. The stock of a Lager is taken before
        // the demolition empties the containers.
        if (pay) Economy.Spend(upgrade ? UpgradeCost(next) : next.Cost);
        int residents = Mathf.Max(1, b.Residents);
        var stock = b.Type == BType.Lager ? TakeStock(b) : null;
        // Demolition here gives no refund and also removes the settlers whose hut is this
        // building; the resident count is carried over into the new build.
        Demolish(b.gameObject, false, false);
        if (next.Coastal && dock > 0) plan = Coast.WithDock(plan, next, dock);
        // Coastal buildings take their height from Coast.Height; others use the median ground
        // height under the new footprint.
        var pos = new Vector3(center.x, next.Coastal ? Coast.Height(center, rot, plan) : TargetHeight(center, rot, plan), center.z);
        // The build runs on the caller's runner with group 0, so it gets a fresh group id, and
        // Replace returns at once.
        runner.StartCoroutine(Build(plan, pos, rot, next.Name, next, residents, stock, false, 0, 0, level, style, false, null, false));
        return null;
    }

    /// <summary>Report of which plans of the next tier fit here, and what stands in the way of the others.</summary>
    public static string UpgradeCheck(AnnoBuilding b)
    {
        // A diagnostic that, for up to four plans and two yaws, names the first piece in the way
        // that belongs to another group or to no group.
        var next = NextTier(b.Def) ?? b.Def;
        CenterOf(b, out var center, out var yaw);
        var choices = Imports.Choices(next, Ages.ForBuilding(next));
        var sb = new StringBuilder(next.Name + " at " + center.ToString("F1") + " yaw " + yaw.ToString("F0") + ": ");
        foreach (var ch in choices.OrderBy(c => c.Simplified ? 1 : 0).ThenBy(c => c.Plan.HalfW * c.Plan.HalfD).Take(4))
        {
            foreach (float y in new[] { yaw, yaw + 90f })
            {
                var rot = Quaternion.Euler(0, y, 0);
                // The test box is 1.3 smaller than the plan on each side (at least 0.5) and spans
                // 0.3 to 3.1 above the centre.
                var half = new Vector3(Mathf.Max(0.5f, ch.Plan.HalfW - 1.3f), 1.4f, Mathf.Max(0.5f, ch.Plan.HalfD - 1.3f));
                string blocker = "free";
                foreach (var col in Physics.OverlapBox(center + Vector3.up * 1.7f, half, rot, -1, QueryTriggerInteraction.Ignore))
                {
                    var piece = col.GetComponentInParent<Piece>();
                    if (piece == null) continue;
                    var nv = piece.GetComponent<ZNetView>();
                    if (nv == null || !nv.IsValid()) continue;
                    int g = nv.GetZDO().GetInt("anno_grp", 0);
                    if (g == 0 || g != b.Group)
                    {
                        blocker = Util.PrefabName(piece.gameObject) + " g" + g + " at " + piece.transform.position.ToString("F1");
                        break;
                    }
                }
                sb.Append("[" + ch.Label + " " + (ch.Plan.HalfW * 2).ToString("F1") + "x" + (ch.Plan.HalfD * 2).ToString("F1") + " yaw " + y.ToString("F0") + ": " + blocker + "] ");
            }
        }
        return sb.ToString();
    }

    /// <summary>Nothing may be built over another house; the given group's own pieces do not count.</summary>
    public static bool BlockedExcept(Blueprint bp, Vector3 c, Quaternion rot, int group) =>
        BlockedExcept(bp, c, rot, group == 0 ? null : new HashSet<int>() { group });

    /// <summary>Overlap test that ignores the pieces of the given groups.</summary>
    public static bool BlockedExcept(Blueprint bp, Vector3 c, Quaternion rot, HashSet<int> groups) =>
        Blockers.Any(bp, c, rot, groups);

    /// <summary>
    /// True while an unfinished job with this group is still in the active list.
    /// </summary>
    public static bool UnderConstruction(int group)
    {
        foreach (var job in active)
            if (job != null && !job.Done && job.Group == group) return true;
        return false;
    }

    /// <summary>True if a running construction site (not an annex or repair) overlaps this footprint.</summary>
    public static bool SiteAt(Vector3 c, Quaternion rot, Blueprint bp)
    {
        // Annex and repair jobs are not counted. The half sizes are shrunk by 1.3 so that
        // neighbours may touch at their edges.
        if (bp == null) return false;
        foreach (var job in active)
            if (job != null && !job.Done && !job.AnnexOnly && !job.Repair && job.Bp != null &&
                RectsOverlap(job.Center, job.Rot, job.Bp.HalfW - 1.3f, job.Bp.HalfD - 1.3f, c, rot, bp.HalfW - 1.3f, bp.HalfD - 1.3f))
                return true;
        return false;
    }

    /// <summary>Separating-axis test of two rotated rectangles given by centre, yaw and half sizes.</summary>
    static bool RectsOverlap(Vector3 ca, Quaternion ra, float aw, float ad, Vector3 cb, Quaternion rb, float bw, float bd)
    {
        // Half sizes are kept at 0.5 or more. On each of the four edge axes, the rectangles are
        // apart if the centre distance along that axis exceeds the sum of both projected half
        // extents. Example: unrotated half widths of 2 and 2, with centres 5 apart in X, give 5 >
        // 4, so there is no overlap.
        aw = Mathf.Max(0.5f, aw);
        ad = Mathf.Max(0.5f, ad);
        bw = Mathf.Max(0.5f, bw);
        bd = Mathf.Max(0.5f, bd);
        Vector3 ax = ra * Vector3.right, az = ra * Vector3.forward;
        Vector3 bx = rb * Vector3.right, bz = rb * Vector3.forward;
        var delta = cb - ca;
        delta.y = 0;
        foreach (var axis in new[] { ax, az, bx, bz })
            if (Mathf.Abs(Vector3.Dot(delta, axis)) > aw * Mathf.Abs(Vector3.Dot(ax, axis)) + ad * Mathf.Abs(Vector3.Dot(az, axis))
                + bw * Mathf.Abs(Vector3.Dot(bx, axis)) + bd * Mathf.Abs(Vector3.Dot(bz, axis)))
                return false;
        return true;
    }

    /// <summary>False while a zone under the footprint, or any object in it, is not loaded yet.</summary>
    public static bool AreaLoaded(Vector3 c, Quaternion rot, float hw, float hd)
    {
        // Returns true when the game systems are missing or a lookup throws.
        var zs = ZoneSystem.instance;
        var scene = ZNetScene.instance;
        var zdoMan = ZDOMan.instance;
        if (zs == null || scene == null || zdoMan == null) return true;
        try
        {
            var zones = new HashSet<Vector2s>();
            for (int i = 0; i < 5; i++)
            {
                // Checks the zones under the four rotated corners (chosen by the bits of i) and
                // the centre, each zone once.
                var zone = ZoneSystem.GetZone(i == 4 ? c : c + rot * new Vector3((i & 1) == 0 ? -hw : hw, 0, (i & 2) == 0 ? -hd : hd));
                if (!zones.Add(zone)) continue;
                if (!zs.IsZoneLoaded(zone)) return false;
                zoneZdos.Clear();
                zdoMan.FindSectorObjects(zone, new SimulationDistance(0, 0, false), zoneZdos, null);
                foreach (var zdo in zoneZdos)
                {
                    int hash = zdo != null ? zdo.GetPrefab() : 0;
                    // A zone counts as not loaded while any ZDO in it has a known prefab but no
                    // instance in the scene.
                    if (hash != 0 && scene.GetPrefab(hash) != null && scene.FindInstance(zdo) == null) return false;
                }
            }
        }
        catch (Exception e) { Plugin.Quiet(e, "AreaLoaded"); }
        return true;
    }

    public static int Demolish(GameObject any, bool refund = true, bool keepSettlers = false)
    {
        // Collects the group's pieces within 60 m plus its buildings anywhere, and with
        // keepSettlers off also the settlers living there. Everything collected is destroyed after
        // containers drop their items, and the return value is the number of objects removed.
        var nv = any != null ? any.GetComponentInParent<ZNetView>() : null;
        if (nv == null || !nv.IsValid()) return 0;
        int grp = nv.GetZDO().GetInt("anno_grp", 0);
        // The saved plan of the group is dropped before any piece is removed.
        Plans.Forget(grp);
        var all = new List<ZNetView>();
        // Group 0 means a lone object, so only that one is removed.
        if (grp == 0) all.Add(nv);
        else
        {
            // Wide sweep also sees neighbouring houses, filter to this group
            foreach (var c in Physics.OverlapSphere(any.transform.position, 60f, -1, QueryTriggerInteraction.Collide))
            {
                var n = c.GetComponentInParent<ZNetView>();
                if (n != null && n.IsValid() && !all.Contains(n) && n.GetZDO().GetInt("anno_grp", 0) == grp) all.Add(n);
            }
            // The group's buildings, wherever they are loaded
            foreach (var ab in AnnoBuilding.All.ToArray())
                if (ab != null && ab.Valid && ab.Group == grp && !all.Contains(ab.NV)) all.Add(ab.NV);
        }

        BDef bld = null;
        // The first valid building's definition decides the refund. Settlers whose hut id matches
        // a building's id are added to the removal list.
        foreach (var n in all.ToArray())
        {
            var b = n.GetComponent<AnnoBuilding>();
            if (b == null || !b.Valid) continue;
            if (bld == null) bld = b.Def;
            if (keepSettlers) continue;
            // Settlers living here go with the house.
            int bid = b.Bid;
            foreach (var s in Settler.All.ToArray())
                if (s != null && s.HutBid == bid)
                {
                    var snv = s.GetComponent<ZNetView>();
                    if (snv != null && !all.Contains(snv)) all.Add(snv);
                }
        }

        int removed = 0;
        foreach (var n in all)
        {
            // Entries that became invalid in the meantime are skipped.
            if (n == null || !n.IsValid()) continue;
            var cont = n.GetComponent<Container>();
            if (cont != null)
            {
                // Items are dropped 1 above the container, from a copy of the item list, before
                // the inventory is cleared.
                foreach (var it in cont.GetInventory().GetAllItems().ToList())
                {
                    try { ItemDrop.DropItem(it, it.m_stack, n.transform.position + Vector3.up, Quaternion.identity); }
                    catch (Exception e) { Plugin.Quiet(e, "Houses.cs:955"); }
                }
                cont.GetInventory().RemoveAll();
            }
            var wnt = n.GetComponent<WearNTear>();
            // The destroy effect plays only on every third removal.
            if (wnt != null && removed % 3 == 0)
            {
                try { wnt.m_destroyedEffect.Create(n.transform.position, n.transform.rotation); }
                catch (Exception e) { Plugin.Quiet(e, "Houses.cs:960"); }
            }
            n.ClaimOwnership();   // only owned ZDOs are deleted
            ZNetScene.instance.Destroy(n.gameObject);
            removed++;
        }

        // Each cost entry refunds half, rounded down, and entries that come to 0 are skipped. For
        // example, a cost of 5 refunds 2 and a cost of 1 refunds nothing.
        if (refund && bld != null && !DevTools.FreeBuild)
            foreach (var kv in bld.Cost)
                if (kv.Value / 2 > 0) Economy.Add(kv.Key, kv.Value / 2, any.transform.position);
        return removed;
    }

    /// <summary>
    /// The state of one running build, created by Build, advanced by PlaceNext and closed by
    /// Finish.
    /// </summary>
    class BuildJob
    {
        public Blueprint Bp;
        public Vector3 Center;
        public Quaternion Rot;
        public string Name;
        public BDef Def;
        public int Residents;
        public int Group;                  // stored on every piece as anno_grp
        public int Index;                  // next part to place
        public Dictionary<string, int> Stock;
        public bool Free;
        public bool Done;
        public List<BPPart> Order;          // placement order
        /// <summary>
        /// The building ids reserved in PendingBids until Finish releases them.
        /// </summary>
        public List<int> Pend;
        public Site Site;
        /// <summary>
        /// Every instance spawned for this job; the same list is also held in DevTools.History.
        /// </summary>
        public List<GameObject> Spawned;
        public int Annex;                   // annex number (0 = not an annex)
        public int Level, Style;            // building level and style restored after building
        public int Tier;                    // level stamped on a finished design (0 = the part's own)
        public bool Final;                  // a finished design: level and style are not replayed
        public bool AnnexOnly;
        public bool Repair;
        public Vector4? KeepField;          // field kept from the old house (x, z, size, yaw)
    }
}
