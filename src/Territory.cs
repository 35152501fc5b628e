/*
 * Keeps a per-world memory of our own buildings' positions, turns them into a grid shape, and
 * shares shapes with other colonies. Own rate-limits ComputeOwn, which updates the memory from
 * Ledger.Buildings, drops entries Gone confirms, and writes changes back to WorldSave.TownLand. It
 * then claims a disc of cells around each remembered spot, runs Smooth, and hands the cell set to
 * Build. Build cuts the cells into row runs with a signature and lets Trace walk the outline.
 * Write and Read move runs over the network, and FromRuns rebuilds a peer's shape, reusing the
 * cached one while the signature matches.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>What your land covers.  Each of YOUR colony's buildings marks a round patch
    /// of ground around it, and the boundary is drawn around the joined patches.  The merge
    /// and the outline are pure logic on grid cells.
    ///
    /// The set of patches is MEMORISED in the save, a building does not vanish from the land
    /// the instant it stops being loaded.  The world only keeps objects near players, so
    /// shrinking the zone every time you walk away would be wrong.  A patch is only forgotten
    /// when it has REALLY gone (its own record says so on the server, a client waits until
    /// the zone has been simulated for a while without it).</summary>
    public static class Territory
    {
        /// <summary>
        /// Grid cell size in metres; every cell key, run, texture pixel and outline corner is
        /// measured in these units.
        /// </summary>
        public const float Cell = 16f;

        // the radius of the round patch of ground one building claims.
        public static float Claim { get { return 30f; } }

        /// <summary>A finished shape in plan metres: its cells, their row runs, its outline
        /// loops, the box of the biggest loop, and its fill packed into a small bitmap so
        /// holding and drawing it costs almost nothing.</summary>
        public class Shape
        {
            /// <summary>
            /// Cell keys as packed by Key; this set is the truth the runs, loops and texture are
            /// all derived from.
            /// </summary>
            public readonly HashSet<int> Cells = new HashSet<int>();
            public readonly List<Vector3Int> Runs = new List<Vector3Int>();     // x = first cell index, y = row, z = run length
            /// <summary>
            /// Closed outlines in metres, with Vector2.y holding world z; loops around filled land
            /// wind one way and holes the other.
            /// </summary>
            public readonly List<List<Vector2>> Loops = new List<List<Vector2>>();
            /// <summary>
            /// Hash of the runs in row order; Build and FromRuns compute it the same way, so equal
            /// runs give equal signatures and a rebuild can be skipped.
            /// </summary>
            public int Sig;
            /// <summary>
            /// Bounding box of the outline with the largest signed area; x and y here are world x
            /// and z.
            /// </summary>
            public Rect Main;
            public bool Partial;       // we know the land should be there but we have not got the buildings yet, do not trust the outline

            public Texture2D Tex;
            /// <summary>
            /// Cell coordinates of texture pixel (0,0) and the texture size in cells, set only when
            /// Texture builds it.
            /// </summary>
            public int MinCX, MinCZ, W, H;      // what Tex covers, one pixel a cell

            public bool Empty { get { return Cells.Count == 0; } }
            /// <summary>
            /// Only the horizontal position counts: the point is floored to its cell and looked up,
            /// and height is ignored.
            /// </summary>
            public bool Contains(Vector3 p) { return Cells.Contains(Key(CellOf(p.x), CellOf(p.z))); }
            /// <summary>
            /// Longer side of the main box in metres, rounded, e.g. a 96 by 64 box gives 96.
            /// </summary>
            public int Across { get { return Mathf.RoundToInt(Mathf.Max(Main.width, Main.height)); } }
            public Vector3 Center { get { return new Vector3(Main.center.x, 0f, Main.center.y); } }

            /// <summary>The fill as a white texture, sized to the cells so it stays small
            /// even over a sprawling village.  Built once and kept until freed.</summary>
            public Texture2D Texture()
            {
                // A cached texture is returned as is, and an empty shape yields null without
                // creating anything.
                if (Tex != null || Cells.Count == 0) { return Tex; }
                int minX = int.MaxValue, minZ = int.MaxValue, maxX = int.MinValue, maxZ = int.MinValue;
                foreach (int k in Cells)
                {
                    int cx = KX(k), cz = KZ(k);
                    if (cx < minX) { minX = cx; } if (cx > maxX) { maxX = cx; }
                    if (cz < minZ) { minZ = cz; } if (cz > maxZ) { maxZ = cz; }
                }
                // One pixel per cell, capped at 2048 per side; cells beyond the cap are skipped by
                // the bounds test further down rather than drawn.
                W = Mathf.Min(maxX - minX + 1, 2048);
                H = Mathf.Min(maxZ - minZ + 1, 2048);
                MinCX = minX; MinCZ = minZ;
                Tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
                Tex.wrapMode = TextureWrapMode.Clamp;
                // Point filtering keeps each cell a hard-edged square when the small texture is
                // stretched over the map.
                Tex.filterMode = FilterMode.Point;
                // With these flags Unity does not unload the texture on its own, so Free must
                // destroy it or it stays in memory.
                Tex.hideFlags = HideFlags.HideAndDontSave;
                // A new Color32 array is all zeros, so every cell outside the shape stays fully
                // transparent.
                var px = new Color32[W * H];
                foreach (int k in Cells)
                {
                    // Row-major layout: a cell at (MinCX+3, MinCZ+2) lands at index 2*W+3.
                    int ix = KX(k) - minX, iz = KZ(k) - minZ;
                    if (ix < W && iz < H) { px[iz * W + ix] = new Color32(255, 255, 255, 255); }
                }
                Tex.SetPixels32(px);
                Tex.Apply();
                return Tex;
            }

            public void Free()
            {
                // Destroying and nulling lets a later Texture call rebuild a fresh texture if the
                // shape is used again.
                if (Tex != null) { UnityEngine.Object.Destroy(Tex); Tex = null; }
            }
        }

        // the four step directions used by the outline trace and the flood fill.
        private static readonly int[] DX = { 1, 0, -1, 0 };
        /// <summary>
        /// Direction indices shared by Trace and Smooth: 0 is +x, 1 is +z, 2 is -x, 3 is -z, so
        /// (d+1)&amp;3 is a quarter turn from +x towards +z.
        /// </summary>
        private static readonly int[] DZ = { 0, 1, 0, -1 };

        private static Shape own;                         // our shape, remade only when the memory behind it changes
        /// <summary>
        /// Starts in the past so the first Own call always computes.
        /// </summary>
        private static float ownT = -99f;                 // when to look again

        /// <summary>
        /// Packs two signed cell coordinates into one int, x in the high 16 bits and z in the low
        /// 16; only values from -32768 to 32767 survive the round trip.
        /// </summary>
        public static int Key(int cx, int cz) { return ((cx & 0xffff) << 16) | (cz & 0xffff); }
        /// <summary>
        /// The arithmetic shift plus the short cast restores the sign, e.g. Key(-1, 2) is
        /// 0xFFFF0002, giving KX -1 and KZ 2.
        /// </summary>
        public static int KX(int k) { return (short)(k >> 16); }
        public static int KZ(int k) { return (short)(k & 0xffff); }
        /// <summary>
        /// Floors rather than truncates, so -0.5 m falls in cell -1 and 15.9 m in cell 0.
        /// </summary>
        public static int CellOf(float v) { return Mathf.FloorToInt(v / Cell); }

        /// <summary>A shape from a set of cells: its row runs, a signature of them, and its
        /// outline.  A run carries its length in a byte, so a longer one is simply split.</summary>
        public static Shape Build(HashSet<int> cells)
        {
            // The shape gets its own copy of the cells, so later changes to the caller's set do
            // not reach it.
            Shape s = new Shape();
            foreach (int k in cells) { s.Cells.Add(k); }
            Dictionary<int, List<int>> rows = new Dictionary<int, List<int>>();
            foreach (int k in cells)
            {
                int cz = KZ(k);
                List<int> row;
                if (!rows.TryGetValue(cz, out row)) { rows[cz] = row = new List<int>(); }
                row.Add(KX(k));
            }
            List<int> rz = new List<int>(rows.Keys);
            rz.Sort();
            int sig = 17;
            foreach (int cz in rz)
            {
                List<int> xs = rows[cz];
                xs.Sort();
                // A row always has at least one cell because rows are only created when a cell is
                // added.
                int start = xs[0], end = xs[0];
                // The loop runs one step past the end so the last open run is always flushed in
                // the else branch.
                for (int i = 1; i <= xs.Count; i++)
                {
                    // A run only grows while cells are consecutive and its length stays at most
                    // 255, so it fits the byte Write sends; a row 3,4,5,9 gives runs (3,row,3) and
                    // (9,row,1).
                    if (i < xs.Count && xs[i] == end + 1 && xs[i] - start < 255)
                    {
                        end = xs[i];
                    }
                    else
                    {
                        int len = end - start + 1;
                        s.Runs.Add(new Vector3Int(start, cz, len));
                        // The signature mixes each run's start key and length in ascending row
                        // order, the same sequence FromRuns hashes.
                        sig = sig * 31 + Key(start, cz);
                        sig = sig * 31 + len;
                        if (i < xs.Count) { start = end = xs[i]; }
                    }
                }
            }
            s.Sig = sig;
            Trace(s);
            return s;
        }

        /// <summary>The boundary of a shape as closed loops of corner points.  Every boundary
        /// edge of a cell is an outgoing step from one corner, and the loops are walked from
        /// those steps until none are left.  Also finds the box of the loop with the largest
        /// signed area.</summary>
        private static void Trace(Shape s)
        {
            // Corner key to the list of boundary steps leaving it; each step is used once, and a
            // corner's entry is removed when its list empties.
            Dictionary<int, List<int>> outE = new Dictionary<int, List<int>>();      // corner -> outgoing steps
            Action<int, int, int> add = delegate(int x, int z, int dir)
            {
                int v = Key(x, z);
                List<int> o;
                if (!outE.TryGetValue(v, out o)) { outE[v] = o = new List<int>(2); }
                o.Add(dir);
            };
            foreach (int c in s.Cells)
            {
                int cx = KX(c), cz = KZ(c);
                // Each exposed side becomes one directed step, bottom going +x, right +z, top -x,
                // left -z, so filled land is circled with positive signed area and holes with
                // negative.
                if (!s.Cells.Contains(Key(cx, cz - 1))) { add(cx, cz, 0); }
                if (!s.Cells.Contains(Key(cx + 1, cz))) { add(cx + 1, cz, 1); }
                if (!s.Cells.Contains(Key(cx, cz + 1))) { add(cx + 1, cz + 1, 2); }
                if (!s.Cells.Contains(Key(cx - 1, cz))) { add(cx, cz + 1, 3); }
            }
            float best = float.MinValue;
            int guard = 0;
            // Each pass takes any corner still holding a step and walks one closed loop from it;
            // the guards cap the loop count and the steps per loop.
            while (outE.Count > 0 && guard++ < 5000)
            {
                int start = 0;
                foreach (KeyValuePair<int, List<int>> kv in outE) { start = kv.Key; break; }
                List<Vector2> loop = new List<Vector2>();
                int cur = start, curDir = -1;
                for (int guard2 = 0; guard2++ < 200000; )
                {
                    List<int> opts;
                    if (!outE.TryGetValue(cur, out opts) || opts.Count == 0) { break; }
                    int pick = 0;
                    // Two steps leave a corner only where cells touch diagonally; preferring a
                    // quarter turn from +x towards +z keeps the two touching pieces as separate
                    // loops.
                    if (opts.Count > 1 && curDir >= 0)
                    {
                        // where two pieces meet at one corner, try the next direction round,
                        // then straight on, then the previous one.
                        foreach (int want in new[] { (curDir + 1) & 3, curDir, (curDir + 3) & 3 })
                        {
                            int i = opts.IndexOf(want); if (i >= 0) { pick = i; break; }
                        }
                    }
                    int dir = opts[pick];
                    opts.RemoveAt(pick);
                    if (opts.Count == 0) { outE.Remove(cur); }
                    // A corner is recorded only when the direction changes, so a straight edge of
                    // many cells gives just its two end points.
                    if (dir != curDir) { loop.Add(new Vector2(KX(cur) * Cell, KZ(cur) * Cell)); }
                    curDir = dir;
                    cur = Key(KX(cur) + DX[dir], KZ(cur) + DZ[dir]);
                    // Returning to the start corner closes the loop; the walk also stops if it
                    // reaches a corner with no steps left.
                    if (cur == start) { break; }
                }
                if (loop.Count > 2)
                {
                    Vector2 a = loop[loop.Count - 1], c0 = loop[0], b1 = loop[1];
                    // The start corner was recorded even if the walk began mid-edge; if it lies on
                    // a straight line between its neighbours it is not a real corner and is
                    // removed.
                    if ((Mathf.Abs(a.x - c0.x) < 0.01f && Mathf.Abs(c0.x - b1.x) < 0.01f) || (Mathf.Abs(a.y - c0.y) < 0.01f && Mathf.Abs(c0.y - b1.y) < 0.01f))
                    {
                        loop.RemoveAt(0);
                    }
                }
                // A closed outline made of axis-aligned edges needs at least four corners, so
                // shorter walks are discarded.
                if (loop.Count >= 4)
                {
                    s.Loops.Add(loop);
                    float a2 = 0; float minx = float.MaxValue, minz = float.MaxValue, maxx = float.MinValue, maxz = float.MinValue;
                    for (int i = 0; i < loop.Count; i++)
                    {
                        Vector2 p = loop[i], q = loop[(i + 1) % loop.Count];
                        // Shoelace sum, twice the signed area: a single cell at the origin gives
                        // corners (0,0),(16,0),(16,16),(0,16) and a2 = 512.
                        a2 += p.x * q.y - q.x * p.y;
                        minx = Mathf.Min(minx, p.x); maxx = Mathf.Max(maxx, p.x); minz = Mathf.Min(minz, p.y); maxz = Mathf.Max(maxz, p.y);
                    }
                    // Holes have negative area, so the main box always comes from the largest loop
                    // winding the land's way.
                    if (a2 > best) { best = a2; s.Main = Rect.MinMaxRect(minx, minz, maxx, maxz); }
                }
            }
        }

        /// <summary>How many settlements we are currently remembering, for the log line.</summary>
        public static int SpotCount { get { return mem.Count; } }

        /// <summary>Drop EVERYTHING we remember between worlds.  This is static and a static
        /// constructor does not re-run after a reload, so left alone the land of the world you
        /// just shut would still be drawn over the next one.</summary>
        public static void Reset()
        {
            // Textures are freed before the references are dropped, because Unity will not reclaim
            // them otherwise.
            if (own != null) { own.Free(); }
            foreach (var kv in cache) { if (kv.Value != null) { kv.Value.Free(); } }
            // Clearing memOf makes the next ComputeOwn reload the memory from whatever world is
            // loaded.
            own = null; ownT = -99f; memOf = null;
            mem.Clear(); zoneSince.Clear(); cache.Clear();
        }

        /// <summary>OUR land as a shape, looked at again at most every three seconds and only
        /// replaced when its signature or its partial flag changes.</summary>
        public static Shape Own()
        {
            // Between checks the cached shape is returned without touching the world, for up to
            // three seconds of unscaled time.
            if (own != null && Time.unscaledTime < ownT) { return own; }
            // The next check time moves forward before computing, so a throwing computation is not
            // retried until three seconds later either.
            ownT = Time.unscaledTime + 3f;
            try
            {
                Shape fresh = ComputeOwn();
                // An unchanged result is dropped and the old shape kept, so its texture is reused
                // instead of being rebuilt.
                if (own != null && fresh != null && fresh.Sig == own.Sig && fresh.Partial == own.Partial) { return own; }
                if (own != null) { own.Free(); }
                own = fresh;
            }
            catch (Exception e) { Plugin.Quiet(e, "Territory.Own"); }
            return own;
        }

        /// <summary>Brings the memory up to date with the buildings we can see, forgets the
        /// ones that are really gone, stores the memory in the save when it changed, and
        /// builds the shape from it.</summary>
        private static Shape ComputeOwn()
        {
            WorldSave data = AnnoWorld.Loaded ? AnnoWorld.Data : null;
            // Outside a loaded world the result is an empty shape, not null.
            if (data == null) { return Build(new HashSet<int>()); }
            // The memory is rebuilt from the save only when the save object changes, so switching
            // worlds never mixes spots.
            if (memOf != data)
            {
                memOf = data;
                mem.Clear();
                zoneSince.Clear();
                if (data.TownLand != null)
                {
                    foreach (LandSpot saved in data.TownLand)
                    {
                        if (saved != null && !string.IsNullOrEmpty(saved.Id)) { mem[saved.Id] = saved; }
                    }
                }
            }
            bool changed = false;
            HashSet<string> seen = new HashSet<string>();
            foreach (Ledger.Entry b in Ledger.Buildings)
            {
                if (b == null || !b.Alive) { continue; }
                Vector3 pos = b.Pos;
                // The key is the building record's owner and ID joined by a colon, the same form
                // TryId parses back.
                string id = b.Uid.UserID.ToString() + ":" + b.Uid.ID.ToString();
                seen.Add(id);
                LandSpot have;
                if (!mem.TryGetValue(id, out have))
                {
                    mem[id] = new LandSpot { Id = id, X = pos.x, Z = pos.z };
                    changed = true;
                }
                else if (Mathf.Abs(have.X - pos.x) > 2f || Mathf.Abs(have.Z - pos.z) > 2f)
                {
                    have.X = pos.x;
                    have.Z = pos.z;
                    changed = true;
                }
            }
            // Removals are gathered first because the dictionary cannot change while it is being
            // enumerated.
            List<string> drop = null;
            // With no network object the game counts as server, so a missing record there means
            // the building is gone.
            bool server = ZNet.instance == null || ZNet.instance.IsServer();
            foreach (KeyValuePair<string, LandSpot> kv in mem)
            {
                if (!seen.Contains(kv.Key) && Gone(kv.Value, server))
                {
                    if (drop == null) { drop = new List<string>(); }
                    drop.Add(kv.Key);
                }
            }
            if (drop != null)
            {
                foreach (string k in drop) { mem.Remove(k); }
                changed = true;
            }
            // The save list is replaced only when something was added, moved or dropped.
            if (changed) { data.TownLand = new List<LandSpot>(mem.Values); }
            float r = Claim;
            HashSet<int> cells = new HashSet<int>();
            foreach (LandSpot spot in mem.Values) { ClaimAround(cells, spot.X, spot.Z, r); }
            Smooth(cells);
            Shape s = Build(cells);
            // Partial when fewer than half the colony's buildings are remembered: with 10
            // buildings, 4 spots gives 8 < 10 and is partial, while 5 gives 10 < 10 and is not.
            s.Partial = data.TownBuildings > 0 && mem.Count * 2 < data.TownBuildings;
            return s;
        }

        /// <summary>One settlement we have seen, by its building's ZDOID ("owner:uuid").  Kept
        /// so the land does not shrink the moment the world unloads the buildings.</summary>
        private static readonly Dictionary<string, LandSpot> mem = new Dictionary<string, LandSpot>();
        /// <summary>
        /// Compared by reference against AnnoWorld.Data to detect a world change.
        /// </summary>
        private static WorldSave memOf;                           // the world the memory belongs to; a new world starts clean
        /// <summary>
        /// Keyed by zone, so one timer is shared by every remembered spot in that zone.
        /// </summary>
        private static readonly Dictionary<int, float> zoneSince = new Dictionary<int, float>();   // zone key -> when we first saw it loaded without the building

        // the building marker a structure's record carries.
        private static readonly int HBuilding = StringExtensionMethods.GetStableHashCode("anno_bld");

        // shapes received for other colonies, by colony.
        private static readonly Dictionary<long, Shape> cache = new Dictionary<long, Shape>();

        /// <summary>Is it REALLY gone, as opposed to just not loaded right now?  Where the
        /// building's record is at hand it decides.  On the SERVER a missing record means gone.
        /// On a CLIENT a missing record is the normal "not loaded" case, so the answer is time:
        /// the place has had objects around it for a while and the building is not among
        /// them.</summary>
        private static bool Gone(LandSpot m, bool server)
        {
            ZDOID id;
            // An ID that cannot be parsed can never be checked, so that spot is dropped.
            if (!TryId(m.Id, out id)) { return true; }
            if (ZDOMan.instance == null) { return false; }      // not in a world at all
            ZDO z = ZDOMan.instance.GetZDO(id);
            // A record at hand decides: it is gone when the building marker is missing or zero, or
            // when Col.Mine rejects it.
            if (z != null) { return z.GetInt(HBuilding, 0) <= 0 || !Col.Mine(z); }

            if (server) { return true; }          // server has no record of it, it REALLY went

            Vector3 at = new Vector3(m.X, 0f, m.Z);
            Vector2s zone = ZoneSystem.GetZone(at);
            // Zone coordinates are packed with the same Key function, so the same 16-bit range
            // applies.
            int zk = Key(zone.x, zone.y);
            // nothing loaded around the place: we cannot tell whether the building survived,
            // so leave the land where it was.
            if (AnnoWorld.NearObjects(at) <= 0) { zoneSince.Remove(zk); return false; }

            // the place is loaded and the building is not there: once that has held for a
            // while, ours is really gone.
            float since;
            // The first time the place is loaded without the building, the clock starts and the
            // spot stays.
            if (!zoneSince.TryGetValue(zk, out since)) { zoneSince[zk] = Time.time; return false; }
            // The spot is dropped after 10 s of game time with the place loaded and the building
            // absent.
            return Time.time - since >= 10f;
        }

        /// <summary>"owner:uuid" back into a ZDOID, or none.</summary>
        private static bool TryId(string s, out ZDOID id)
        {
            id = ZDOID.None;
            if (string.IsNullOrEmpty(s)) { return false; }
            int c = s.IndexOf(':');
            // A colon missing or at the start leaves no owner part, so the ID is rejected.
            if (c <= 0) { return false; }
            long user; uint lid;
            if (!long.TryParse(s.Substring(0, c), out user) || !uint.TryParse(s.Substring(c + 1), out lid)) { return false; }
            id = new ZDOID(user, lid);
            // Parsing can succeed yet give the empty ID, which also counts as failure.
            return !id.IsNone();
        }

        private static void ClaimAround(HashSet<int> cells, float x, float z, float r)
        {
            // Only the square of cells that could touch the disc is scanned.
            int minX = CellOf(x - r), maxX = CellOf(x + r), minZ = CellOf(z - r), maxZ = CellOf(z + r);
            float r2 = r * r;
            for (int cx = minX; cx <= maxX; cx++)
                for (int cz = minZ; cz <= maxZ; cz++)
                {
                    float ex = (cx + 0.5f) * Cell - x, ez = (cz + 0.5f) * Cell - z;
                    // A cell is claimed when its centre lies within r: a building at (0,0) with r
                    // = 30 gets a 4 by 4 block from -2 to 1 minus its four corners, whose centres
                    // at 24,24 m are too far.
                    if (ex * ex + ez * ez <= r2) { cells.Add(Key(cx, cz)); }
                }
        }

        /// <summary>
        /// Closes gaps in our land in two passes and never fills a cell another colony claims.
        /// </summary>
        private static void Smooth(HashSet<int> cells)
        {
            if (cells.Count == 0) { return; }
            // pass 1: fill small gaps and holes that are not another colony's land
            HashSet<int> work = new HashSet<int>(cells);
            foreach (int k in cells)                              // dilate by one
            {
                int x = KX(k), z = KZ(k);
                // Dilating by one in all eight directions makes any gap one cell wide fully
                // covered.
                for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++) { work.Add(Key(x + dx, z + dz)); }
            }
            List<int> fill = new List<int>();
            foreach (int k in work)
            {
                if (cells.Contains(k)) { continue; }
                int x = KX(k), z = KZ(k);
                bool all = true;
                // A missing cell is filled only when its whole 3 by 3 neighbourhood is in the
                // dilated set, i.e. it sits within one cell of land on every side.
                for (int dx = -1; dx <= 1 && all; dx++) for (int dz = -1; dz <= 1; dz++)
                    { if (!work.Contains(Key(x + dx, z + dz))) { all = false; break; } }
                if (all && !Foreign(k)) { fill.Add(k); }
            }
            foreach (int k in fill) { cells.Add(k); }

            // pass 2: fill pockets that are enclosed and not another colony's land.
            int minX = int.MaxValue, maxX = int.MinValue, minZ = int.MaxValue, maxZ = int.MinValue;
            foreach (int k in cells) { int x = KX(k), z = KZ(k); if (x < minX) { minX = x; } if (x > maxX) { maxX = x; } if (z < minZ) { minZ = z; } if (z > maxZ) { maxZ = z; } }
            // Padding the box by one puts a ring of empty cells around the land, so the flood from
            // the corner can reach every outside cell.
            minX -= 1; minZ -= 1; maxX += 1; maxZ += 1;
            // safety: don't flood-fill a huge area
            if ((long)(maxX - minX + 1) * (maxZ - minZ + 1) > 250000L) { return; }
            HashSet<int> outside = new HashSet<int>();
            Queue<int> q = new Queue<int>();
            int start = Key(minX, minZ);
            outside.Add(start); q.Enqueue(start);
            while (q.Count > 0)
            {
                int k = q.Dequeue();
                int x = KX(k), z = KZ(k);
                for (int d = 0; d < 4; d++)
                {
                    int nx = x + DX[d], nz = z + DZ[d];
                    // The flood uses four neighbours and stays inside the padded box.
                    if (nx < minX || nx > maxX || nz < minZ || nz > maxZ) { continue; }
                    int nk = Key(nx, nz);
                    if (cells.Contains(nk) || outside.Contains(nk)) { continue; }
                    outside.Add(nk); q.Enqueue(nk);
                }
            }
            List<int> holes = new List<int>();
            for (int x = minX; x <= maxX; x++)
                for (int z = minZ; z <= maxZ; z++)
                {
                    int k = Key(x, z);
                    // Any empty cell the flood could not reach is enclosed by our land and is
                    // filled unless it is foreign.
                    if (!cells.Contains(k) && !outside.Contains(k) && !Foreign(k)) { holes.Add(k); }
                }
            foreach (int k in holes) { cells.Add(k); }
        }

        private static bool Foreign(int k)
        {
            foreach (Peers.Info pv in Peers.All.Values)
            {
                // Our own colony, missing peers and empty shapes are skipped, so only other
                // colonies' land blocks filling.
                if (pv == null || pv.Colony == Col.Me || pv.Land == null || pv.Land.Cells.Count == 0) { continue; }
                if (pv.Land.Cells.Contains(k)) { return true; }
            }
            return false;
        }

        /// <summary>Writes a shape as its row runs, at most MaxRuns of them; a partial shape
        /// is written as empty.</summary>
        public static void Write(ZPackage p, Shape s)
        {
            // Partial or missing shapes send zero runs, and receivers treat zero as no land;
            // beyond MaxRuns the later runs, those in the highest rows, are not sent.
            int n = s == null || s.Partial ? 0 : Mathf.Min(s.Runs.Count, MaxRuns);
            p.Write(n);
            for (int i = 0; i < n; i++)
            {
                Vector3Int r = s.Runs[i];
                p.Write(Key(r.x, r.y));
                // Build keeps lengths at 255 or less, so the byte cast never cuts a length.
                p.Write((byte)r.z);
            }
        }

        /// <summary>The shape written by Write, rebuilt for the given colony.</summary>
        public static Shape Read(ZPackage p, long colony)
        {
            int n = p.ReadInt();
            // Counts outside 0 to 5000 are refused and give null.
            if (n < 0 || n > 5000) { return null; }
            List<int> runs = new List<int>(n * 2);
            for (int i = 0; i < n; i++)
            {
                runs.Add(p.ReadInt());
                runs.Add(p.ReadByte());
            }
            return FromRuns(runs, colony);
        }


        private const int MaxRuns = 800;

        public static Shape FromRuns(List<int> runs, long colony)
        {
            // Fewer than two numbers means no land: the colony's cached shape is freed and
            // forgotten.
            if (runs == null || runs.Count < 2)
            {
                Shape gone; if (cache.TryGetValue(colony, out gone) && gone != null) { gone.Free(); }
                cache.Remove(colony); return null;
            }
            int sig = 17;
            // The hash follows the same sequence as Build's, so resending the same runs matches
            // the cached shape and nothing is rebuilt.
            for (int i = 0; i + 1 < runs.Count; i += 2) { sig = sig * 31 + runs[i]; sig = sig * 31 + runs[i + 1]; }
            Shape have;
            if (cache.TryGetValue(colony, out have) && have != null && have.Sig == sig) { return have; }
            HashSet<int> cells = new HashSet<int>();
            for (int i = 0; i + 1 < runs.Count; i += 2)
            {
                // Lengths are clamped to 0 to 255, so one run can never spread past that many
                // cells.
                int cx = KX(runs[i]), cz = KZ(runs[i]), w = Mathf.Clamp(runs[i + 1], 0, 255);
                for (int d = 0; d < w; d++) { cells.Add(Key(cx + d, cz)); }
            }
            if (have != null) { have.Free(); }                   // Tex, or we leak one per colony per rebuild
            have = Build(cells);
            // The new shape replaces the colony's entry, and it is the one whose texture the next
            // rebuild or drop will free.
            cache[colony] = have;
            return have;
        }

        /// <summary>The shape as a flat list, two numbers a run: the key of its first cell
        /// and its length.</summary>
        public static List<int> ToRuns(Shape s)
        {
            List<int> r = new List<int>();
            if (s == null) { return r; }
            // Two numbers per run, the packed key of its first cell and its length, the layout
            // FromRuns reads back.
            foreach (Vector3Int row in s.Runs) { r.Add(Key(row.x, row.y)); r.Add(row.z); }
            return r;
        }

        public static string Debug(Shape s)
        {
            if (s == null) { return "none"; }
            // A one-line summary for logs, giving cell, run and loop counts, the main box corners,
            // its size in metres and the signature.
            return (s.Partial ? "PARTIAL " : "") + s.Cells.Count + " cells, " + s.Runs.Count + " runs, " + s.Loops.Count
                + " pieces, main " + Mathf.RoundToInt(s.Main.xMin) + "," + Mathf.RoundToInt(s.Main.yMin)
                + " .. " + Mathf.RoundToInt(s.Main.xMax) + "," + Mathf.RoundToInt(s.Main.yMax) + " (" + s.Across + " m), sig " + s.Sig;
        }
    }

    /// <summary>A settlement we have seen, WHERE a building of it is.  Memorised so the land
    /// is not forgotten the instant the world unloads the place.</summary>
    [Serializable]
    public class LandSpot
    {
        /// <summary>
        /// World x and z of the building, in metres; public fields on a serializable class, so they
        /// are kept in the save list.
        /// </summary>
        public float X, Z;
        public string Id = "";
    }
}
