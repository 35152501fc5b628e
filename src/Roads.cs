/*
 * Keeps a grid of 2 m road cells in two maps and builds on it. Floor pieces go in `cells` through
 * `Register`; terrain-painted kinds go in `painted`, which is saved to a per-world text file.
 * Placement runs through `Snap` and `Route` or `AreaCells`, then `Cost` and `Build`, or through
 * `CellsIn`, `CellCost` and `BuildCells` for saved layouts, or through `FreeBegin`, `FreePaint`
 * and `FreeEnd` for freehand strokes. After `LoadWorld`, `RestoreTick` repaints every saved cell
 * once in small batches and then writes a marker file so this happens only once per world.
 * `FindPath` runs a breadth-first search over both maps to find a route along the existing
 * network.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
namespace ValheimAnno
{
    /// <summary>
    /// Roads. Stamps vanilla floor pieces for the piece kinds (stone, plank) and repaints the terrain with the
    /// vanilla terrain ops for the ground kinds, on 2 m cells. The last two kinds are not roads: a meadow
    /// painted back to grass, and a levelled area.
    /// </summary>
    public static class Roads
    {
        /// <summary>
        /// Edge length of one grid cell in metres. Cell (x, z) is centred on world (x*Tile,
        /// z*Tile).
        /// </summary>
        public const float Tile = 2f;

        /// <summary>
        /// One road kind. Its index in `All` is the type number stored in the cell maps and in the
        /// save file, so the order of `All` must stay fixed.
        /// </summary>
        public class RDef
        {
            /// <summary>
            /// `Icon` is only carried here; none of the shown methods read it.
            /// </summary>
            public string Name, Desc, Icon;
            /// <summary>
            /// Terrain op prefab names tried in order by `TerrainTools.Find`; non-null only for the
            /// ground kinds.
            /// </summary>
            public string[] Ops;
            /// <summary>
            /// Floor prefab name for the piece kinds; when set, this takes priority over `Ops` in
            /// `Build` and `BuildCells`.
            /// </summary>
            public string Piece;
            /// <summary>
            /// Subtracted from the spawn height, so a 0.5 m thick stone slab sinks until its top
            /// sits about 0.05 m above the ground.
            /// </summary>
            public float Top;
            /// <summary>
            /// Area kinds skip vegetation clearing and are never recorded as painted cells.
            /// </summary>
            public bool Area;
            /// <summary>
            /// A null `CostItem` makes the kind free in `Cost` and `CellCost`.
            /// </summary>
            public string CostItem;
            /// <summary>
            /// Number of `CostItem` units charged for each cell not already covered.
            /// </summary>
            public int CostPerTile;
            public bool Level;
        }

        /// <summary>
        /// Indices 0 to 5. Index 0 is the fallback for `TypeOfPiece`, and 2 (Paved Road) is the
        /// default type for save lines that have no type field.
        /// </summary>
        public static readonly RDef[] All = new[]
        {
            new RDef { Name = "Stone Path", Desc = "Stone slabs, snapped to the grid", Icon = "Stone", Piece = "stone_floor_2x2", Top = 0.5f,
                       CostItem = "Stone", CostPerTile = 1 },
            new RDef { Name = "Plank Path", Desc = "Wooden planks, snapped to the grid", Icon = "Wood", Piece = "wood_floor", Top = 0f,
                       CostItem = "Wood", CostPerTile = 1 },
            new RDef { Name = "Paved Road", Desc = "Cobblestone, follows the ground", Icon = "Stone",
                       Ops = new[] { "paved_road_v2", "paved_road" }, CostItem = "Stone", CostPerTile = 1 },
            new RDef { Name = "Dirt Track", Desc = "Simple dirt path, free", Icon = "Hoe",
                       Ops = new[] { "path_v2", "path" } },
            new RDef { Name = "Meadow", Desc = "Turns an area back into grass", Icon = "Dandelion",
                       Ops = new[] { "replant_v2", "replant" }, Area = true },
            new RDef { Name = "Level Ground", Desc = "Your settlers or your Viking flatten the area, so buildings stand on even ground", Icon = "Hoe",
                       Area = true, Level = true },
        };

        // Every stamped floor piece. Cell key -> kind.
        private static readonly Dictionary<long, int> cells = new Dictionary<long, int>();

        // Terrain roads leave no pieces behind, so their footprint is saved with the world too.
        private static readonly Dictionary<long, int> painted = new Dictionary<long, int>();
        /// <summary>
        /// Path of the current world's save file. It stays null until `LoadWorld` sets it, and
        /// `SavePainted` does nothing while it is null.
        /// </summary>
        private static string paintFile;
        /// <summary>
        /// Spacing in metres between terrain-op stamps, so consecutive stamps overlap and leave no
        /// gaps.
        /// </summary>
        public const float PaintStep = 0.6f;

        // Cells still to be repainted once after loading a world that has no restore marker yet.
        private static readonly Queue<long> pending = new Queue<long>();
        /// <summary>
        /// Non-null only while a one-time restore is running. It holds the marker path that
        /// `RestoreTick` writes when the queue empties.
        /// </summary>
        private static string restoreMarker;
        /// <summary>
        /// Countdown in seconds to the next `RestoreTick` batch. It starts at 0, so the first batch
        /// runs on the first tick.
        /// </summary>
        private static float restoreT;
        /// <summary>
        /// Count of cells repainted during the current restore; it is written into the marker file.
        /// </summary>
        private static int restored;

        /// <summary>
        /// Rounds to the nearest cell and packs x into the high 32 bits and z into the low 32 bits.
        /// Casting z to `uint` keeps a negative z from filling the high bits. For example, p =
        /// (5.2, y, -3.1) gives x = 3 and z = -2, and decodes back to cell (3, -2), centred at (6,
        /// -4).
        /// </summary>
        public static long Key(Vector3 p) =>
            ((long)Mathf.RoundToInt(p.x / Tile) << 32) ^ (uint)Mathf.RoundToInt(p.z / Tile);

        /// <summary>
        /// True if the cell under `p` holds either a stamped piece or a painted ground road.
        /// </summary>
        public static bool IsRoadCell(Vector3 p)
        {
            long k = Key(p);
            return cells.ContainsKey(k) || painted.ContainsKey(k);
        }

        /// <summary>
        /// Resets `painted` and the restore state, then reloads them from
        /// `&lt;config&gt;/&lt;DataFolder&gt;/roads/&lt;world&gt;.txt`. Each line reads "key;type".
        /// </summary>
        public static void LoadWorld(string world)
        {
            painted.Clear();
            // Any I/O or parse exception only logs a warning. Cells read before the failure stay
            // in `painted`.
            try
            {
                // The folder is created up front, so later writes in `SavePainted` and
                // `RestoreTick` find it.
                string dir = Path.Combine(BepInEx.Paths.ConfigPath, Plugin.DataFolder, "roads");
                Directory.CreateDirectory(dir);
                // Replaces characters that are not allowed in a file name with '_', so any world
                // name maps to a usable file name.
                foreach (char c in Path.GetInvalidFileNameChars()) world = world.Replace(c, '_');
                // On a client, the player id is appended to the name, so each player keeps a
                // separate file for the same world.
                if (!Col.Host) world += "_p" + Col.PlayerId();   // every player has their own roads
                paintFile = Path.Combine(dir, world + ".txt");
                if (File.Exists(paintFile))
                    foreach (string ln in File.ReadAllLines(paintFile))
                    {
                        string[] p = ln.Split(';');
                        // Lines whose key does not parse are skipped.
                        if (!long.TryParse(p[0], out long k)) continue;
                        int t = 2;
                        // If there is no type field, the type stays 2. If the field is present but
                        // does not parse, `int.TryParse` sets it to 0, so the cell becomes Stone
                        // Path.
                        if (p.Length > 1) int.TryParse(p[1], out t);
                        painted[k] = t;
                    }
            }
            catch (System.Exception e) { Plugin.Warn("Wege laden: " + e.Message); }
            // The restore state is reset on every load, so a queue left over from a previous world
            // is never carried over.
            pending.Clear();
            restored = 0;
            restoreMarker = null;
            // repaint every remembered cell once, then write the marker file
            if (paintFile != null && !File.Exists(paintFile + ".wege2"))
            {
                // When no marker exists next to the save file, every saved cell is queued.
                // `RestoreTick` then works through the queue.
                restoreMarker = paintFile + ".wege2";
                foreach (long k in painted.Keys) pending.Enqueue(k);
            }
        }

        /// <summary>
        /// Overwrites the save file with one "key;type" line per painted cell. Piece cells are not
        /// written, because the pieces persist as world objects.
        /// </summary>
        private static void SavePainted()
        {
            if (paintFile == null) return;
            // Exceptions are logged quietly. A failed write leaves the old file in place.
            try { File.WriteAllLines(paintFile, painted.Select(kv => kv.Key + ";" + kv.Value).ToArray()); }
            catch (System.Exception e) { Plugin.Quiet(e, "Roads.cs:75"); }
        }

        /// <summary>
        /// Same test as `IsRoadCell`, but for a key that is already packed.
        /// </summary>
        private static bool IsRoadKey(long k) =>
            cells.ContainsKey(k) || painted.ContainsKey(k);

        /// <summary>
        /// Packs grid coordinates the same way as `Key`. Decoding uses `(int)(k &gt;&gt; 32)` for x
        /// and `(int)(uint)k` for z.
        /// </summary>
        private static long K(int x, int z) => ((long)x << 32) ^ (uint)z;

        /// <summary>The nearest road cell inside the search radius.</summary>
        private static bool NearestRoad(Vector3 p, int range, out int rx, out int rz)
        {
            // Scans square rings of growing Chebyshev radius around the cell under `p`; ring 0 is
            // that cell itself. The first hit within a ring wins in scan order (dx, then dz,
            // ascending), so ties are settled by position, not by Euclidean distance.
            int ox = Mathf.RoundToInt(p.x / Tile), oz = Mathf.RoundToInt(p.z / Tile);
            for (int ring = 0; ring <= range; ring++)
                for (int dx = -ring; dx <= ring; dx++)
                    for (int dz = -ring; dz <= ring; dz++)
                        if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) == ring
                            && IsRoadKey(K(ox + dx, oz + dz)))
                        { rx = ox + dx; rz = oz + dz; return true; }
            // Both outputs are zeroed on failure, because out parameters must always be assigned.
            rx = rz = 0;
            return false;
        }

        /// <summary>The way from one road to another along the existing network (collinear runs merged),
        /// or null if the two are not connected.</summary>
        public static List<Vector3> FindPath(Vector3 a, Vector3 b)
        {
            // Both ends are snapped to a road cell within 6 rings (12 m). Without roads, or
            // without a road near either end, the method returns null.
            if (cells.Count + painted.Count == 0) return null;
            if (!NearestRoad(a, 6, out int ax, out int az) || !NearestRoad(b, 6, out int cx, out int cz)) return null;
            long start = K(ax, az), goal = K(cx, cz);
            // The start maps to itself, which lets the back-walk below stop at the start.
            var prev = new Dictionary<long, long> { [start] = start };
            var q = new Queue<long>();
            q.Enqueue(start);
            // At most 5000 cells are dequeued. If the goal has not been reached by then, the
            // search gives up and returns null, even if the two cells are connected.
            int budget = 5000;
            bool found = false;
            while (q.Count > 0 && budget-- > 0)
            {
                long c = q.Dequeue();
                // Breadth-first search over 4-neighbours, so the chain found has the fewest cells.
                // No diagonal steps are taken.
                if (c == goal) { found = true; break; }
                int x = (int)(c >> 32), z = (int)(uint)c;
                // A neighbour is queued only if it is a road cell not yet reached. Its `prev`
                // entry then records the cell it came from.
                foreach (long n in new[] { K(x + 1, z), K(x - 1, z), K(x, z + 1), K(x, z - 1) })
                    if (!prev.ContainsKey(n) && IsRoadKey(n)) { prev[n] = c; q.Enqueue(n); }
            }
            if (!found) return null;
            var chain = new List<long>();
            // Walks back from the goal through `prev` until it reaches the start. If start equals
            // goal, the chain is that single cell.
            for (long c = goal; ; c = prev[c]) { chain.Add(c); if (c == start) break; }
            chain.Reverse();
            var pts = new List<Vector3>();
            for (int i = 0; i < chain.Count; i++)
            {
                // The first and last cells are always kept. An interior cell is dropped when the
                // step into it equals the step out of it.
                if (i > 0 && i < chain.Count - 1)
                {
                    int px = (int)(chain[i - 1] >> 32), pz = (int)(uint)chain[i - 1], cxx = (int)(chain[i] >> 32), czz = (int)(uint)chain[i], nx = (int)(chain[i + 1] >> 32), nz = (int)(uint)chain[i + 1];
                    // For example, the chain (0,0), (1,0), (2,0), (2,1) drops (1,0) but keeps
                    // (2,0), where the direction turns. The world points are (0,0), (4,0) and
                    // (4,2).
                    if (cxx - px == nx - cxx && czz - pz == nz - czz) continue;   // straight through, no corner here
                }
                // The cell centre is placed on the ground through `Util.Ground`.
                Vector3 q2 = new Vector3((int)(chain[i] >> 32) * Tile, 0f, (int)(uint)chain[i] * Tile);
                q2.y = Util.Ground(q2);
                pts.Add(q2);
            }
            return pts;
        }

        /// <summary>
        /// Cell centres as world (x, z) pairs. A key present in both maps appears twice here,
        /// whereas `CellsIn` lists it once.
        /// </summary>
        public static List<Vector2> AllCells()
        {
            var list = new List<Vector2>(cells.Count + painted.Count);
            foreach (long k in cells.Keys) list.Add(new Vector2((int)(k >> 32) * Tile, (int)(uint)k * Tile));
            foreach (long k in painted.Keys) list.Add(new Vector2((int)(k >> 32) * Tile, (int)(uint)k * Tile));
            return list;
        }

        /// <summary>
        /// Fills `cells`, the map that piece-cell checks such as `Build` and `CellCost` rely on. An
        /// existing entry is overwritten.
        /// </summary>
        public static void Register(Vector3 p, int type) => cells[Key(p)] = type;
        public static void Unregister(Vector3 p) => cells.Remove(Key(p));
        /// <summary>
        /// Linear search by prefab name. Ground kinds have no `Piece`, so they never match, and an
        /// unknown prefab gives 0.
        /// </summary>
        public static int TypeOfPiece(string prefab)
        {
            for (int i = 0; i < All.Length; i++)
                if (All[i].Piece == prefab) return i;
            return 0;
        }

        /// <summary>Every remembered road cell (pieces and terrain) inside a world rectangle.</summary>
        public static List<KeyValuePair<Vector2Int, int>> CellsIn(float minX, float maxX, float minZ, float maxZ)
        {
            // Bounds are inclusive and are tested against cell centres.
            var list = new List<KeyValuePair<Vector2Int, int>>();
            var done = new HashSet<long>();
            // `cells` is scanned first, so when a key is in both maps, the piece kind is reported.
            foreach (var d in new[] { cells, painted })
                foreach (var kv in d)
                {
                    int x = (int)(kv.Key >> 32), z = (int)(uint)kv.Key;
                    float wx = x * Tile, wz = z * Tile;
                    if (wx < minX || wx > maxX || wz < minZ || wz > maxZ) continue;
                    // `done` skips the second copy of a key found in both maps.
                    if (done.Add(kv.Key)) list.Add(new KeyValuePair<Vector2Int, int>(new Vector2Int(x, z), kv.Value));
                }
            return list;
        }

        /// <summary>World grid coordinates to the cell key.</summary>
        public static long CellKey(int x, int z) => K(x, z);

        /// <summary>Item name to amount for the cells of the list that are not laid yet.</summary>
        public static Dictionary<string, int> CellCost(List<KeyValuePair<Vector2Int, int>> list)
        {
            // Returns an empty map when `DevTools.FreeBuild` is set. An empty list also gives an
            // empty map.
            var need = new Dictionary<string, int>();
            if (DevTools.FreeBuild) return need;
            foreach (var kv in list)
            {
                // Out-of-range type values are clamped to a valid kind rather than throwing.
                RDef d = All[Mathf.Clamp(kv.Value, 0, All.Length - 1)];
                if (d.CostItem == null) continue;
                long k = K(kv.Key.x, kv.Key.y);
                // A piece kind counts a tile already stamped as that piece; a ground kind counts any road there.
                bool have = d.Piece != null ? cells.ContainsKey(k) : IsRoadKey(k);
                if (have) continue;
                // Sums the cost per item. For example, three new Paved Road cells and two new
                // Plank cells give Stone 3 and Wood 2.
                need.TryGetValue(d.CostItem, out int a);
                need[d.CostItem] = a + d.CostPerTile;
            }
            return need;
        }

        /// <summary>
        /// Rebuilds a list of cells, each with its own kind. Pieces are spawned at once. Ground
        /// kinds are recorded first and painted afterwards. Area kinds do nothing here.
        /// </summary>
        public static void BuildCells(List<KeyValuePair<Vector2Int, int>> list)
        {
            // `pt` collects painted keys, and `nb` collects spawned pieces for a single history
            // entry.
            var pt = new List<long>();
            List<GameObject> nb = new List<GameObject>();
            foreach (var kv in list)
            {
                // Clamped the same way as in `CellCost`, so both agree on the kind of each entry.
                int type = Mathf.Clamp(kv.Value, 0, All.Length - 1);
                RDef d = All[type];
                long k = K(kv.Key.x, kv.Key.y);
                // Centre of the cell at ground height.
                Vector3 wp = CellPos(k);
                // vegetation is cleared under every cell that is not an area kind
                if (!d.Area) { try { ClearCell(wp); } catch (System.Exception e) { Plugin.Quiet(e, "Roads.cs:200"); } }
                if (d.Piece != null)
                {
                    // A piece cell already in `cells` is skipped, so nothing is stacked on it.
                    if (cells.ContainsKey(k)) continue;
                    GameObject pf = ZNetScene.instance.GetPrefab(d.Piece);
                    // If the prefab is not found in the scene, the cell is silently skipped.
                    if (pf == null) continue;
                    // Spawned 0.05 m above the ground minus the kind's `Top`, which is the same
                    // offset `Build` uses.
                    GameObject go = Object.Instantiate(pf, new Vector3(wp.x, wp.y + 0.05f - d.Top, wp.z), Quaternion.identity);
                    var nvz = go.GetComponent<ZNetView>();
                    if (nvz != null && nvz.IsValid())
                    {
                        // The ZDO is tagged only when the net view is valid. A piece without one
                        // is still kept and recorded.
                        nvz.GetZDO().Set("anno_road", true);
                        Col.Stamp(nvz);
                    }
                    TerrainTools.StripPaint(go);
                    RoadTile.Attach(go);
                    nb.Add(go);
                }
                else if (d.Ops != null && !d.Area)
                {
                    // Every ground cell is recorded before any painting starts. That way, the
                    // neighbour joins in `PaintCell` see the whole batch.
                    painted[k] = type;
                    pt.Add(k);
                }
            }
            // Painting after the loop lets each cell reach halfway towards same-kind neighbours
            // from this same list.
            foreach (long k in pt) PaintCell(k);
            // Saved once per batch, and only when ground cells were added.
            if (pt.Count > 0) SavePainted();
            // All pieces of the batch form one history entry.
            if (nb.Count > 0) DevTools.History.Add(nb);
        }

        /// <summary>
        /// Moves `p` to the nearest cell centre and onto the ground. For example, (3.1, ?, -0.9)
        /// becomes (4, ground, 0).
        /// </summary>
        public static Vector3 Snap(Vector3 p)
        {
            p.x = Mathf.Round(p.x / Tile) * Tile;
            p.z = Mathf.Round(p.z / Tile) * Tile;
            p.y = Util.Ground(p);
            return p;
        }

        /// <summary>Snapped L shape, the longer axis first.</summary>
        public static List<Vector3> Route(Vector3 a, Vector3 b)
        {
            // Both ends are snapped first, so all points lie on cell centres.
            a = Snap(a);
            b = Snap(b);
            var pts = new List<Vector3>();
            int dx = Mathf.RoundToInt((b.x - a.x) / Tile), dz = Mathf.RoundToInt((b.z - a.z) / Tile);
            // On equal counts, x comes first.
            bool xFirst = Mathf.Abs(dx) >= Mathf.Abs(dz);
            Vector3 c = a;
            pts.Add(c);
            // The first leg runs along the longer axis and the second along the other axis. Each
            // step is one cell, and the height is re-sampled each time.
            for (int leg = 0; leg < 2; leg++)
            {
                bool x = (leg == 0) == xFirst;
                int n = x ? dx : dz;
                for (int i = 0; i < Mathf.Abs(n); i++)
                {
                    // `c` keeps its height from `a`. Only the added point takes the ground height.
                    c += x ? new Vector3(Mathf.Sign(n) * Tile, 0, 0) : new Vector3(0, 0, Mathf.Sign(n) * Tile);
                    pts.Add(new Vector3(c.x, Util.Ground(c), c.z));
                }
            }
            // Yields |dx| + |dz| + 1 points. For example, from (0,0) to (6,2) it gives (0,0),
            // (2,0), (4,0), (6,0), (6,2).
            return pts;
        }

        /// <summary>
        /// Every cell centre in the snapped rectangle, inclusive on all sides. For example, (0,0)
        /// to (4,2) yields 3 × 2 = 6 cells.
        /// </summary>
        public static List<Vector3> AreaCells(Vector3 a, Vector3 b)
        {
            a = Snap(a);
            b = Snap(b);
            var pts = new List<Vector3>();
            // The 0.01 tolerance keeps float drift from the repeated += Tile from dropping the
            // last row or column.
            for (float x = Mathf.Min(a.x, b.x); x <= Mathf.Max(a.x, b.x) + 0.01f; x += Tile)
                for (float z = Mathf.Min(a.z, b.z); z <= Mathf.Max(a.z, b.z) + 0.01f; z += Tile)
                { Vector3 c = new Vector3(x, 0, z); c.y = Util.Ground(c); pts.Add(c); }
            return pts;
        }

        /// <summary>
        /// Uses the same coverage rule as `CellCost`: piece kinds count cells not yet in `cells`,
        /// and ground kinds count cells not yet any road.
        /// </summary>
        public static int NewTiles(RDef d, List<Vector3> pts)
        {
            int n = 0;
            foreach (Vector3 p in pts) if (d.Piece != null ? !cells.ContainsKey(Key(p)) : !IsRoadCell(p)) n++;
            return n;
        }

        /// <summary>
        /// Zero in free-build or creator mode, or for a kind without a `CostItem`.
        /// </summary>
        public static int Cost(RDef d, List<Vector3> pts) =>
            !DevTools.FreeBuild && !AnnoMode.Creator && d.CostItem != null ? NewTiles(d, pts) * d.CostPerTile : 0;

        /// <summary>
        /// Removes trees, logs, plants, destructibles, pickables and mine rocks standing on a cell, so a floor
        /// does not clip into them.
        /// </summary>
        public static void ClearCell(Vector3 p)
        {
            // Tracks objects already handled, because one object can own several colliders in the
            // box.
            var removed = new HashSet<GameObject>();
            // The box is 4.9 m square and 10 m tall, reaching from 2 m below to 8 m above `p`. It
            // uses all layers and includes triggers, so it catches objects anchored near the cell.
            foreach (Collider c in Physics.OverlapBox(p + Vector3.up * 3f, new Vector3(2.45f, 5f, 2.45f), Quaternion.identity, -1, QueryTriggerInteraction.Collide))
            {
                GameObject go = Vegetation(c);
                if (go == null || !removed.Add(go)) continue;
                Vector3 tp = go.transform.position;
                // Keeps only objects whose own position is within 1.45 m of the cell centre on
                // each axis. Large objects that just reach into the box stay.
                if (Mathf.Abs(tp.x - p.x) > 1.45f || Mathf.Abs(tp.z - p.z) > 1.45f) continue;
                var nvz = go.GetComponent<ZNetView>();
                // Objects without a valid net view are left alone.
                if (nvz == null || !nvz.IsValid()) continue;
                // Ownership is claimed before the object is destroyed through `ZNetScene`.
                nvz.ClaimOwnership();
                ZNetScene.instance.Destroy(go);
            }
        }

        /// <summary>
        /// Returns the game object of the first matching component, checked in the order listed, or
        /// null.
        /// </summary>
        public static GameObject Vegetation(Collider c)
        {
            Component r = c.GetComponentInParent<TreeBase>();
            if (r == null) r = c.GetComponentInParent<TreeLog>();
            if (r == null) r = c.GetComponentInParent<Plant>();
            if (r == null) r = c.GetComponentInParent<Destructible>();
            if (r == null) r = c.GetComponentInParent<Pickable>();
            if (r == null) r = c.GetComponentInParent<MineRock>();
            if (r == null) r = c.GetComponentInParent<MineRock5>();
            // Anything that has a `Piece` on itself or a parent counts as built and is never
            // returned.
            if (r == null || r.GetComponent<Piece>() != null || r.GetComponentInParent<Piece>() != null) return null; // built things stay
            var nvz = r.GetComponent<ZNetView>();
            // Objects whose ZDO has the `anno_field` flag set are kept as well.
            if (nvz != null && nvz.IsValid() && nvz.GetZDO().GetBool("anno_field", false)) return null; // that's a crop you're growing
            return r.gameObject;
        }

        /// <summary>
        /// Builds one kind along a list of points. Piece kinds spawn floors, area kinds regrass the
        /// bounding box and forget those cells, and ground kinds paint a continuous strip and then
        /// smooth it.
        /// </summary>
        public static void Build(RDef d, List<Vector3> pts)
        {
            // Vegetation is cleared first, one point at a time. A failing point is logged and
            // skipped.
            if (!d.Area) foreach (Vector3 p in pts) { try { ClearCell(p); } catch (System.Exception e) { Plugin.Quiet(e, "Roads.cs:310"); } }
            if (d.Piece != null)
            {
                GameObject pf = ZNetScene.instance.GetPrefab(d.Piece);
                // A missing prefab shows a toast and builds nothing.
                if (pf == null) { AnnoMode.Toast("Missing piece: " + d.Piece); return; }
                var nb = new List<GameObject>();
                foreach (Vector3 p in pts)
                {
                    // Only `cells` is checked, so a floor can be stamped over painted ground.
                    if (cells.ContainsKey(Key(p))) continue;   // already a road here
                    // Re-reads the ground height at placement time, rather than trusting the
                    // height stored in `p`.
                    Vector3 wp = new Vector3(p.x, Util.Ground(p) + 0.05f - d.Top, p.z);
                    var go = Object.Instantiate(pf, wp, Quaternion.identity);
                    var nvz = go.GetComponent<ZNetView>();
                    if (nvz != null && nvz.IsValid())
                    {
                        nvz.GetZDO().Set("anno_road", true);
                        Col.Stamp(nvz);
                    }
                    TerrainTools.StripPaint(go);
                    RoadTile.Attach(go);
                    nb.Add(go);
                }
                // Nothing is added to history when every point was already covered.
                if (nb.Count > 0) DevTools.History.Add(nb);
                return;
            }
            var op = TerrainTools.Find(d.Ops);
            if (op == null) { AnnoMode.Toast("Not in this game version: " + d.Ops[0]); return; }
            if (d.Area)
            {
                // The bounding box of all points is regrassed in one call, widened by 1 m on each
                // side so it covers the whole outer cells.
                float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
                foreach (Vector3 p in pts)
                {
                    minX = Mathf.Min(minX, p.x);
                    maxX = Mathf.Max(maxX, p.x);
                    minZ = Mathf.Min(minZ, p.z);
                    maxZ = Mathf.Max(maxZ, p.z);
                }
                TerrainTools.GrassArea(minX - 1f, maxX + 1f, minZ - 1f, maxZ + 1f, Quaternion.identity, Vector3.zero, true);
                // Painted cells inside the area are forgotten. Floor pieces in `cells` are not
                // touched.
                foreach (Vector3 p in pts) painted.Remove(Key(p));   // the cells are plain ground again
                SavePainted();
                return;
            }
            // The index in `All` becomes the type stored with each cell. It is -1 if `d` is not
            // one of the `All` instances.
            int type = System.Array.IndexOf(All, d);
            for (int k = 0; k < pts.Count; k++)
            {
                // each point is remembered and painted, and the gap to the next one is filled in PaintStep steps
                painted[Key(pts[k])] = type;
                TerrainTools.PaintOnly(op, pts[k]);
                if (k + 1 < pts.Count)
                {
                    // Fills the gap in even steps of at most `PaintStep`. For two cells 2 m apart,
                    // n = ceil(2 / 0.6) = 4, giving stamps at 0.25, 0.5 and 0.75 of the way.
                    int n = Mathf.CeilToInt(Vector3.Distance(pts[k], pts[k + 1]) / PaintStep);
                    for (int i = 1; i < n; i++)
                    {
                        Vector3 mid = Vector3.Lerp(pts[k], pts[k + 1], (float)i / n);
                        mid.y = Util.Ground(mid);
                        TerrainTools.PaintOnly(op, mid);
                    }
                }
            }
            // A smoothing failure only logs a warning. The painted route and its save are kept.
            try { SmoothRoute(pts); } catch (System.Exception e) { Plugin.Warn("Weg glaetten: " + e.Message); }
            SavePainted();
        }

        /// <summary>
        /// Smooths the ground along a laid route: the heights along the line are averaged over neighbouring
        /// samples and the terrain within 1.7 m of the line is pulled towards them, outside building plots.
        /// </summary>
        private static void SmoothRoute(List<Vector3> pts)
        {
            // A single point has no line to smooth.
            if (pts.Count < 2) return;
            var line = new List<Vector3>();
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                // Steps of roughly 1 m along the horizontal distance, at least one per segment.
                // The end of each segment is taken as the start of the next one.
                int n = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(new Vector3(pts[i].x, 0, pts[i].z), new Vector3(pts[i + 1].x, 0, pts[i + 1].z))));
                for (int k = 0; k < n; k++)
                {
                    Vector3 m = Vector3.Lerp(pts[i], pts[i + 1], (float)k / n);
                    m.y = Util.Ground(m);
                    line.Add(m);
                }
            }
            // The final point is added separately, because the loop above stops short of each
            // segment's end.
            Vector3 last = pts[pts.Count - 1];
            last.y = Util.Ground(last);
            line.Add(last);
            var sm = new float[line.Count];
            for (int i = 0; i < line.Count; i++)
            {
                float v = 0f; int c = 0;
                // A five-sample moving average (i-2 to i+2), truncated at the ends. For example,
                // sample 0 averages samples 0, 1 and 2.
                for (int k = Mathf.Max(0, i - 2); k <= Mathf.Min(line.Count - 1, i + 2); k++) { v += line[k].y; c++; }
                sm[i] = v / c;
            }
            // The bounding box of the line is widened by 2 m, which covers the 1.7 m reach of the
            // target.
            var bx = new Vector2(line.Min(p => p.x) - 2f, line.Max(p => p.x) + 2f);
            var bz = new Vector2(line.Min(p => p.z) - 2f, line.Max(p => p.z) + 2f);
            // This list holds 1 m terrain vertices, not road cells.
            var verts = new List<Vector2Int>();
            for (int x = Mathf.FloorToInt(bx.x); x <= Mathf.CeilToInt(bx.y); x++)
                for (int z = Mathf.FloorToInt(bz.x); z <= Mathf.CeilToInt(bz.y); z++)
                    verts.Add(new Vector2Int(x, z));
            // building plots are left alone
            var plots = TerrainWriter.Plots();
            // The callback receives a vertex and its current height, and returns a new height or
            // NaN.
            TerrainWriter.Write(verts, new TerrainWriter.Target((x, z, cur) =>
            {
                float best = float.MaxValue; int at = -1;
                // Finds the closest line sample by brute force, comparing squared distances.
                for (int i = 0; i < line.Count; i++)
                {
                    float dd = (line[i].x - x) * (line[i].x - x) + (line[i].z - z) * (line[i].z - z);
                    if (dd < best) { best = dd; at = i; }
                }
                float d = Mathf.Sqrt(best);
                // Returns NaN for vertices farther than 1.7 m from the line.
                if (at < 0 || d > 1.7f) return float.NaN;
                // Vertices within 0.3 m of a building plot also get NaN.
                if (TerrainWriter.InPlot(plots, x, z, 0.3f)) return float.NaN;
                // Full weight within 1.1 m, falling linearly to 0 at 1.7 m. For example, d = 1.4
                // gives w = 0.5.
                float w = d < 1.1f ? 1f : 1f - (d - 1.1f) / 0.6f;
                // The pull is capped at ±0.6 m and scaled by w × 0.85. For example, cur = 10,
                // target 11 and d = 0.5 give 10 + 0.6 × 0.85 = 10.51.
                return cur + Mathf.Clamp(sm[at] - cur, -0.6f, 0.6f) * w * 0.85f;
            }));
        }

        /// <summary>
        /// Decodes a key to its cell centre, placed on the current ground.
        /// </summary>
        private static Vector3 CellPos(long k)
        {
            Vector3 p = new Vector3((int)(k >> 32) * Tile, 0, (int)(uint)k * Tile);
            p.y = Util.Ground(p);
            return p;
        }
        /// <summary>The terrain op prefab of a ground kind, looked up at paint time.</summary>
        private static GameObject OpOf(int type) =>
            type < 0 || type >= All.Length || All[type].Ops == null || All[type].Area ? null : TerrainTools.Find(All[type].Ops);

        /// <summary>
        /// Remembered cells well inside the rotated rectangle are forgotten; the others within the margin
        /// are painted again.
        /// </summary>
        public static void RepaintAround(Vector3 center, Quaternion rot, float hw, float hd, float margin)
        {
            // Each painted cell is brought into the rectangle's local frame, so the test is
            // axis-aligned.
            Quaternion inv = Quaternion.Inverse(rot);
            var again = new List<long>();
            // Iterates over a copy of the keys, because entries are removed inside the loop.
            foreach (long k in painted.Keys.ToArray())
            {
                Vector3 p = CellPos(k);
                Vector3 local = inv * (p - center);
                float dx = Mathf.Abs(local.x), dz = Mathf.Abs(local.z);
                // Cells beyond the half sizes plus the margin on either axis are left alone.
                if (dx > hw + margin || dz > hd + margin) continue;
                // Cells lying more than 0.5 m inside both half sizes are dropped. For example,
                // with hw = 4, hd = 3 and margin = 2, local (3, 1) is removed, (5, 1) is
                // repainted, and (7, 1) is skipped.
                if (dx < hw - 0.5f && dz < hd - 0.5f) { painted.Remove(k); continue; }
                again.Add(k);
            }
            // The band near the edge is repainted after the loop, once every removal is done. That
            // way, the neighbour joins no longer reach dropped cells.
            foreach (long k in again) PaintCell(k);
            SavePainted();
        }

        /// <summary>One remembered cell, with samples halfway towards each neighbour of the same kind, so
        /// adjacent cells join up.</summary>
        private static void PaintCell(long k)
        {
            // Unknown keys and kinds without a paintable op, including the area kinds, are
            // skipped.
            if (!painted.TryGetValue(k, out int type)) return;
            var op = OpOf(type);
            if (op == null) return;
            Vector3 p = CellPos(k);
            TerrainTools.PaintOnly(op, p);
            int x = (int)(k >> 32), z = (int)(uint)k;
            foreach (Vector2Int o in new[] { new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1) })
            {
                // Packs the neighbour key exactly as `K` does.
                long k2 = ((long)(x + o.x) << 32) ^ (uint)(z + o.y);
                // A join is only drawn towards a neighbour of the same type, so different road
                // kinds meet with a visible seam.
                if (!painted.TryGetValue(k2, out int t) || t != type) continue;
                Vector3 a = CellPos(k2);
                // n = ceil(2 / 0.6) = 4. With i = 1 to 2, the stamps reach 0.25 and 0.5 of the
                // way, and the neighbour's own paint covers the other half.
                int n = Mathf.CeilToInt(Tile / PaintStep);
                for (int i = 1; i <= n / 2; i++)
                {
                    Vector3 m = Vector3.Lerp(p, a, (float)i / n);
                    m.y = Util.Ground(m);
                    TerrainTools.PaintOnly(op, m);
                }
            }
        }

        /// <summary>
        /// Runs only during a one-time restore, and only while a scene exists. It handles at most
        /// one batch every 0.5 s.
        /// </summary>
        public static void RestoreTick(float dt)
        {
            if (restoreMarker == null || ZNetScene.instance == null) return;
            restoreT -= dt;
            if (restoreT > 0f) return;
            restoreT = 0.5f;
            // When the queue is empty, the marker is written with the count, and `restoreMarker`
            // is cleared so no later load repeats this world.
            if (pending.Count == 0)
            {
                try { File.WriteAllText(restoreMarker, restored.ToString()); } catch (System.Exception ex) { Plugin.Quiet(ex, "Roads.cs:477"); }
                Plugin.Log("[Wege] " + restored + " Wegfelder wiederhergestellt");
                restoreMarker = null;
                return;
            }
            // one pass over the queue; cells whose terrain is not loaded yet go back to the end
            int n = pending.Count;
            // At most 40 cells are painted per batch. Cells that are skipped or re-queued do not
            // count.
            int limit = 40;
            while (n-- > 0 && limit > 0)
            {
                long k = pending.Dequeue();
                // A cell removed from `painted` since the load is dropped from the queue.
                if (!painted.ContainsKey(k)) continue;
                // A cell whose terrain has no heightmap loaded yet goes back to the end of the
                // queue, and is retried on a later tick.
                if (Heightmap.FindHeightmap(new Vector3((int)(k >> 32) * Tile, 0f, (int)(uint)k * Tile)) == null) { pending.Enqueue(k); continue; }
                PaintCell(k);
                restored++;
                limit--;
            }
        }

        /// <summary>Paints the rotated rectangle in PaintStep steps.</summary>
        public static void Paint(GameObject op, float x0, float x1, float z0, float z1, Quaternion rot, Vector3 center)
        {
            // Steps through the rectangle in local coordinates at `PaintStep`, inclusive at the
            // far edges. Each point is rotated and moved into the world, then stamped at ground
            // height.
            for (float lx = x0; lx <= x1 + 0.01f; lx += PaintStep)
                for (float lz = z0; lz <= z1 + 0.01f; lz += PaintStep)
                {
                    Vector3 wp = center + rot * new Vector3(lx, 0, lz);
                    wp.y = Util.Ground(wp);
                    TerrainTools.PaintOnly(op, wp);
                }
        }

        // Freehand painting: stamps at constant spacing along the cursor's travel, interpolated between frames.
        public const float MeadowRadius = 2.5f;
        /// <summary>
        /// Position of the last stamp in the current stroke.
        /// </summary>
        private static Vector3 freeLast;
        /// <summary>
        /// False until the stroke's first stamp, and again after `FreeEnd`.
        /// </summary>
        private static bool freeHas;
        /// <summary>
        /// Key of the last cell recorded by the stroke. The value long.MinValue means no cell has
        /// been recorded yet.
        /// </summary>
        private static long freeKey;
        /// <summary>
        /// Set when `painted` changed during the stroke, so `FreeEnd` saves only once.
        /// </summary>
        private static bool freeDirty;

        /// <summary>
        /// Must be called before each stroke, so the first `FreePaint` stamps at the cursor and no
        /// corner cell is linked to the last stroke.
        /// </summary>
        public static void FreeBegin() { freeHas = false; freeKey = long.MinValue; }

        /// <summary>
        /// The default brush radius: MeadowRadius for area kinds, otherwise the paint radius of the terrain op,
        /// 2 m if it has none.
        /// </summary>
        public static float BaseRadius(RDef d)
        {
            // Area kinds always use the fixed radius.
            if (d.Area) return MeadowRadius;
            var op = d.Ops != null ? TerrainTools.Find(d.Ops) : null;
            var t = op != null ? op.GetComponent<TerrainOp>() : null;
            // A paint radius of 0.1 m or less counts as unset.
            return t != null && t.m_settings != null && t.m_settings.m_paintRadius > 0.1f
                ? t.m_settings.m_paintRadius : 2f;
        }

        public static float FreeRadius(RDef d)
        {
            // Reads the configured width, treating a missing entry as 0.
            float cfg = Plugin.RoadWidth != null ? Plugin.RoadWidth.Value : 0f;
            // Rounds the width to half-metre steps and halves it to get the radius. For example,
            // 3.3 rounds to 3.5, giving 1.75. A width of 0.1 or less falls back to `BaseRadius`.
            return cfg > 0.1f ? Mathf.Round(cfg * 2f) / 4f : BaseRadius(d);
        }

        /// <summary>
        /// Saves once per stroke, and only if it changed something.
        /// </summary>
        public static void FreeEnd() { if (freeDirty) { freeDirty = false; SavePainted(); } freeHas = false; }

        /// <summary>
        /// Paints one freehand point, plus the interpolated stamps since the last one. New cells are counted and
        /// limited to maxNew; the number of new cells is returned.
        /// </summary>
        public static int FreePaint(RDef d, Vector3 p, int maxNew)
        {
            // Kinds without a terrain op, such as the piece kinds and Level Ground, paint nothing
            // and return 0.
            var op = d.Ops != null ? TerrainTools.Find(d.Ops) : null;
            if (op == null) return 0;
            float radius = FreeRadius(d);
            // Only a radius that differs from the default is passed to `PaintOnly`.
            bool custom = Mathf.Abs(radius - BaseRadius(d)) > 0.05f;
            // Area stamps are spaced one radius apart. Other kinds use 0.35 × radius but at least
            // `PaintStep`. For example, r = 2 gives 0.7 m.
            float step = d.Area ? radius : Mathf.Max(PaintStep, radius * 0.35f);
            var stamps = new List<Vector3>();
            if (!freeHas) { stamps.Add(p); }
            else
            {
                // Horizontal distance only, so slopes do not add stamps.
                float dist = Vector3.Distance(new Vector3(p.x, 0, p.z), new Vector3(freeLast.x, 0, freeLast.z));
                // Short moves return without updating `freeLast`, so the distance builds up until
                // one full step is reached.
                if (dist < step) return 0;
                // Even steps ending exactly at `p`. For example, dist = 2.1 and step = 0.7 give n
                // = 3 stamps.
                int n = Mathf.CeilToInt(dist / step);
                for (int i = 1; i <= n; i++) { Vector3 m = Vector3.Lerp(freeLast, p, (float)i / n); m.y = Util.Ground(m); stamps.Add(m); }
            }
            // The index in `All`, stored as the type of each painted cell.
            int type = System.Array.IndexOf(All, d);
            int made = 0;
            foreach (Vector3 s in stamps)
            {
                if (d.Area)
                {
                    // Area stamps regrass a square of side 2 × radius. They never count toward
                    // `maxNew`, so `made` stays 0 for them.
                    TerrainTools.GrassArea(s.x - radius, s.x + radius, s.z - radius, s.z + radius, Quaternion.identity, Vector3.zero, true);
                    Features.Use("roads.freehand");
                    // cells under the area are no longer remembered roads
                    for (float cx = s.x - radius; cx <= s.x + radius + 0.01f; cx += Tile)
                        for (float cz = s.z - radius; cz <= s.z + radius + 0.01f; cz += Tile)
                            if (painted.Remove(Key(new Vector3(cx, 0, cz)))) freeDirty = true;
                    freeLast = s;
                    freeHas = true;
                    continue;
                }
                long k = Key(s);
                // Cell bookkeeping runs only when the stamp enters a new cell.
                if (k != freeKey)
                {
                    var ins = new List<long>();
                    // a diagonal step also takes the corner cell, so the cells stay connected
                    if (freeKey != long.MinValue)
                    {
                        // Decodes the previous and current cells.
                        int lx = (int)(freeKey >> 32), lz = (int)(uint)freeKey, nx = (int)(k >> 32), nz = (int)(uint)k;
                        // On a diagonal move, the cell at the new x and old z is added first. For
                        // example, (0,0) to (1,1) also takes (1,0), which keeps the cells
                        // connected along edges.
                        if (lx != nx && lz != nz) ins.Add(K(nx, lz));
                    }
                    ins.Add(k);
                    int need = 0;
                    foreach (long c in ins) if (!cells.ContainsKey(c) && !painted.ContainsKey(c)) need++;
                    // If the new cells would go over `maxNew`, the method stops before this stamp.
                    // Nothing more is painted, and `freeKey` stays on the last accepted cell.
                    if (need > maxNew - made) return made;
                    foreach (long c in ins)
                    {
                        // only cells that are not a road yet count as new
                        bool fresh = !cells.ContainsKey(c) && !painted.ContainsKey(c);
                        // Only uncovered cells are counted and cleared. Painting over an existing
                        // road only changes its kind.
                        if (fresh) { made++; try { ClearCell(CellPos(c)); } catch (System.Exception e) { Plugin.Quiet(e, "Roads.FreePaint"); } }
                        // A cell already holding this type is not rewritten, so `freeDirty` only
                        // marks real changes.
                        if (!painted.TryGetValue(c, out int cur) || cur != type)
                        {
                            painted[c] = type;
                            freeDirty = true;
                        }
                    }
                    freeKey = k;
                }
                // Passes the radius only when it differs from the default.
                if (custom) TerrainTools.PaintOnly(op, s, radius);
                else TerrainTools.PaintOnly(op, s);
                Features.Use("roads.freehand");
                freeLast = s;
                freeHas = true;
            }
            return made;
        }

        /// <summary>
        /// Created on first use and kept across scene loads, then shown or hidden as needed.
        /// </summary>
        private static LineRenderer lr;
        public static void Preview(List<Vector3> pts, bool area, bool ok)
        {
            if (lr == null)
            {
                // If the shader is not found, no preview is drawn.
                var sh = Shader.Find("Sprites/Default");
                if (sh == null) return;
                var go = new GameObject("AnnoRoadPreview");
                Object.DontDestroyOnLoad(go);
                lr = go.AddComponent<LineRenderer>();
                lr.sharedMaterial = new Material(sh);
                lr.useWorldSpace = true;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            lr.gameObject.SetActive(true);
            var ps = new List<Vector3>();
            // For areas, draws a closed outline around the points. The box is widened by half a
            // tile, so it encloses the full 2 m squares.
            if (area && pts.Count > 0)
            {
                float x0 = float.MaxValue, x1 = float.MinValue, z0 = float.MaxValue, z1 = float.MinValue;
                foreach (Vector3 p in pts)
                {
                    x0 = Mathf.Min(x0, p.x);
                    x1 = Mathf.Max(x1, p.x);
                    z0 = Mathf.Min(z0, p.z);
                    z1 = Mathf.Max(z1, p.z);
                }
                x0 -= Tile / 2;
                z0 -= Tile / 2;
                x1 += Tile / 2;
                z1 += Tile / 2;
                // Five corners, with the first repeated at the end to close the loop. Each corner
                // is lifted 0.15 m above its own ground height.
                foreach (Vector3 c in new[] { new Vector3(x0, 0, z0), new Vector3(x1, 0, z0), new Vector3(x1, 0, z1), new Vector3(x0, 0, z1), new Vector3(x0, 0, z0) })
                    ps.Add(new Vector3(c.x, Util.Ground(c) + 0.15f, c.z));
                lr.widthMultiplier = 0.25f;
            }
            else
            {
                // Route mode draws a 2 m wide line through the cell centres, lifted 0.15 m.
                foreach (Vector3 p in pts) ps.Add(p + Vector3.up * 0.15f);
                // A single point gets a second point 0.01 m away, so the line renderer has a
                // segment to draw.
                if (ps.Count == 1) ps.Add(ps[0] + Vector3.forward * 0.01f);
                lr.widthMultiplier = Tile;
            }
            lr.positionCount = ps.Count;
            lr.SetPositions(ps.ToArray());
            // Translucent gold when `ok` is true, otherwise translucent red.
            var col = ok ? new Color(0.95f, 0.80f, 0.45f, 0.45f) : new Color(1f, 0.35f, 0.3f, 0.5f);
            lr.startColor = lr.endColor = col;
        }

        /// <summary>
        /// Hides the preview but keeps it for reuse; it does nothing if no preview was ever
        /// created.
        /// </summary>
        public static void HidePreview() { if (lr != null) lr.gameObject.SetActive(false); }
    }
}
