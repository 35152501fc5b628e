/*
 * Connects coastal buildings to the sea and plans ship routes across it. Find tries several
 * headings from a build site for deep water within reach of the house front, and WithDock extends
 * the chosen blueprint with planks, poles and beams out to that dock length. Flood fills a grid of
 * 20 m cells, starting from the sea nearest a given point, and stores the result in the shared
 * basin set. Port, NearestSea, ExploreSpot, ShoreSpots and RaidBeach all read that set and find
 * nothing until a flood has finished. FindPath uses the basin when it exists and otherwise tests
 * each cell on its own. It runs over several frames and hands a straightened, rounded and
 * densified path to its callback.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    // Alles, was den Hafen ans Meer knüpft:
    //  - Docks im Hochbau, hohe Holzstützen bis auf den Meeresgrund
    //  - das Meer vor der Küste als Karte (Flutung auf dem Höhenfeld)
    //  - Seepfad mit echten Kurven
    public static class Coast
    {
        // ZDO-Schlüssel: Länge des Stegs ab dem Hafenhaus
        public const string DockKey = "anno_dock";
        /// <summary>
        /// Edge length in meters of every sea grid cell. World positions map to cells by rounding x
        /// / Cell, so x = 47 gives cell 2 (47 / 20 = 2.35), and cell 2 is sampled at x = 40.
        /// </summary>
        public const float Cell = 20f;

        // Einzugsbereich der Flutung um den Hafen
        private const float BasinR = 2000f;

        /// <summary>
        /// Cell keys reached by the last flood. It stays null until Flood finishes once, and every
        /// basin query returns false or an empty result while it is null.
        /// </summary>
        private static HashSet<long> basin;
        /// <summary>
        /// Position the current basin was flooded from. EnsureBasin floods again only when the new
        /// position is at least 60 m away from it horizontally.
        /// </summary>
        private static Vector3 basinFrom;
        /// <summary>
        /// Set while a Flood coroutine is running, so that EnsureBasin does not start a second one.
        /// </summary>
        private static bool basinBusy;

        /// <summary>
        /// Water lengths keyed by both line endpoints rounded to 10 m. The whole cache is dropped
        /// once it holds more than 500 entries.
        /// </summary>
        private static readonly Dictionary<long, float> wetCache = new Dictionary<long, float>();
        /// <summary>
        /// Per-cell result of Sea, keyed like basin. Only ResetPorts empties it.
        /// </summary>
        private static readonly Dictionary<long, bool> cells = new Dictionary<long, bool>();

        // Ankerplatz im Meer je Siedlung, und Siedlungen ohne erreichbares Meer
        private static readonly Dictionary<int, Vector3> ports = new Dictionary<int, Vector3>();
        /// <summary>
        /// Settlements for which Port already found no sea cell, so later calls return false
        /// without scanning again.
        /// </summary>
        private static readonly HashSet<int> noPort = new HashSet<int>();

        public static bool Is(BDef d)
        {
            // Null-safe. Only harbor, shipyard and fisher buildings count as coastal.
            return d != null && (d.Type == BType.Hafen || d.Type == BType.Werft || d.Type == BType.Fischer);
        }

        /// <summary>
        /// Sea level. Every depth and height threshold in this class is measured from it.
        /// </summary>
        private static float W => AnnoWorld.Water;

        public static float H(float x, float z)
        {
            // Returns a fixed 100 when no world generator exists yet.
            if (WorldGenerator.instance == null) return 100;
            return WorldGenerator.instance.GetHeight(x, z);
        }

        private static float MaxDock(BDef d)
        {
            // How far past the house front, in meters, Find looks for deep water. Fisher docks are
            // shorter.
            return d.Type == BType.Fischer ? 12f : 18f;
        }

        private static float Deep(BDef d)
        {
            // Depth below sea level that the ground must reach to count as deep enough for the
            // building type.
            return d.Type == BType.Fischer ? 1.0f : 1.8f;
        }

        // Küstenerkennung und Hochbau der Docks

        // Ausrichtung des Bauplans zum Meer und Länge des Stegs. Der Kai
        // liegt am Strand.
        public static bool Find(Vector3 p, Blueprint plan, BDef d, bool grid, out float yaw, out float dock, out string why)
        {
            // The outputs are set first so that every early return leaves defined values.
            yaw = dock = 0;
            why = null;
            float g0 = Util.Ground(p);
            // The site must sit between 0.2 m and 7 m above the sea. With W = 30, a ground height
            // of 29.9 is rejected as water and 37.5 as too high.
            if (g0 < W + 0.2f)
            {
                why = "Build on the shore, not in the water";
                return false;
            }
            if (g0 > W + 7f)
            {
                why = "Too high above the sea – build closer to the water";
                return false;
            }
            float best = float.MaxValue;
            // With grid snapping only the four right-angle headings are tried. Otherwise 24
            // headings 15° apart are tried.
            int N = grid ? 4 : 24;
            for (int i = 0; i < N; i++)
            {
                float y = i * 360f / N;
                Quaternion r = Quaternion.Euler(0, y, 0);
                Vector3 fwd = r * Vector3.forward;
                // Front edge of the plan for this heading. The dock search starts here.
                Vector3 nose = p + fwd * plan.HalfD;
                float f = -1;
                // Walks outward 1 m at a time, up to MaxDock, and stops at the first point deep
                // enough. f is that distance, or -1 if none was found.
                for (float k = 0; k <= MaxDock(d); k += 1)
                    if (Util.Ground(nose + fwd * k) < W - Deep(d))
                    {
                        f = k;
                        break;
                    }
                if (f < 0) continue;
                // The ground 7 m beyond the first deep point must also be deep, so a single hole
                // near the shore does not count.
                Vector3 end = nose + fwd * (f + 7);
                if (Util.Ground(end) > W - Deep(d)) continue;
                // am Stegende muss seitlich genug Wasser sein
                if (d.Type != BType.Fischer)
                {
                    Vector3 sd = r * Vector3.right;
                    // For non-fisher docks, at least one side 6 m off the dock end must lie deeper
                    // than W - 1.2. A heading is dropped only if both sides are shallow.
                    if (Util.Ground(end + sd * 6) > W - 1.2f && Util.Ground(end - sd * 6) > W - 1.2f) continue;
                }
                // The back edge of the house must stay on land, at least 0.1 m above the sea.
                if (Util.Ground(p - fwd * plan.HalfD) < W + 0.1f) continue;
                // The shortest distance to deep water wins. Because the comparison is strict, a
                // tie keeps the heading tried earlier.
                if (f < best)
                {
                    best = f;
                    yaw = y;
                }
            }
            if (best == float.MaxValue)
            {
                why = "Needs deep water behind the building – place it right at the coast";
                return false;
            }
            float min = d.Type == BType.Fischer ? 4f : 6f;
            // Rounds best + 2 up to an even length to match the 2 m plank steps in WithDock, then
            // clamps it. Example: best = 5 gives 7 / 2 = 3.5, ceil 4, times 2 = 8, which stays
            // inside 6..20. A fisher with best = 0 gets 2, which is raised to 4.
            dock = Mathf.Clamp(Mathf.Ceil((best + 2f) / 2f) * 2f, min, MaxDock(d) + 2f);
            return true;
        }

        // Wie hoch das Haus am Hang stehen muss: mindestens 0,7 m über dem Meer.
        public static float Height(Vector3 p, Quaternion rot, Blueprint plan)
        {
            // The house takes the higher of its slope target height and sea level plus 0.7 m.
            return Mathf.Max(HouseGen.TargetHeight(p, rot, plan), W + 0.7f);
        }

        // Blueprint mit angehängtem Steg. Ein einziges Haus, Mesh und Kollision
        // wie gewohnt. len = Länge des Stegs ab der Hauskante. Der Fackel-Offset
        // kommt aus den echten Collidern.
        public static Blueprint WithDock(Blueprint plan, BDef d, float len)
        {
            // Builds a new blueprint with the same footprint, so the plan passed in keeps its own
            // part list.
            Blueprint o = new Blueprint(){ Type = plan.Type, HalfW = plan.HalfW, HalfD = plan.HalfD };
            foreach (BPPart p in plan.Parts)
            {
                // Copies each part field by field into a new BPPart, so the dock value set below
                // lands only on the copy.
                BPPart q = new BPPart(){ Prefab = p.Prefab, Pos = p.Pos, Rot = p.Rot, Yaw = p.Yaw, Tag = p.Tag, Bid = p.Bid, Residents = p.Residents, Level = p.Level, Side = p.Side, Annex = p.Annex, Style = p.Style, Orig = p.Orig, OrigPos = p.OrigPos, OrigRot = p.OrigRot, Dock = p.Dock };
                // The part tagged with the building's own type carries the dock length.
                if (q.Tag == d.Type) q.Dock = len;
                o.Parts.Add(q);
            }
            // Dock planks are laid at the height of the lowest floor piece in the plan.
            float fy = FloorY(plan);
            // With b = HalfD - 1, the first plank at k = b + 1 sits exactly at the front edge of
            // the house.
            float b = plan.HalfD - 1;
            bool fish = d.Type == BType.Fischer;
            // A fisher dock has one plank row on the center line. Other docks have two rows, at x
            // = -1 and x = +1.
            float[] lines = fish ? new float[]{ 0f } : new float[]{ -1f, 1f };
            float end = fish ? 1f : 2f;                        // Abstand der Doppelpfosten von der Mittellinie
            // One plank step every 2 m until len is covered. Example: HalfD = 4 and len = 8 give b
            // = 3, and k takes the values 4, 6, 8 and 10, staying below 11.01.
            for (float k = b + 1; k < b + len + 0.01f; k += 2f)
            {
                foreach (float e in lines) Add(o, "wood_floor", new Vector3(e, fy, k));
                // Pole pairs go on every second plank counted from the first, and always on the
                // last. In the example, k = 4 and 8 get poles by index, and k = 10 gets them
                // because 12 > 11. Each pair is three poles stacked downward in 2 m steps from fy
                // - 1, set 1 m past the plank.
                if (Mathf.RoundToInt((k - b - 1) / 2f) % 2 == 0 || k + 2 > b + len)
                {
                    foreach (float e in new float[]{ -end, end })
                        for (int t = 0; t < 3; t++)
                            Add(o, "wood_pole2", new Vector3(e, fy - 1 - 2 * t, k + 1));
                }
                // A beam rotated 90° runs along each side, just below the floor.
                foreach (float e in new float[]{ -end, end })
                    Add(o, "wood_beam", new Vector3(e, fy - 0.1f, k), 90);
            }
            // The far end of the dock, HalfD + len from the house center.
            float tip = b + len + 1;
            // Two short end posts, each set 0.15 m inward from the sides and from the tip.
            foreach (float e in new float[]{ -end + 0.15f, end - 0.15f })
                Add(o, "wood_pole", new Vector3(e, fy + 0.5f, tip - 0.15f));
            if (!fish)
            {
                // Only non-fisher docks get a torch, and only if PieceInfo resolves the prefab.
                // Subtracting BottomCenter from the target point shifts the piece by that offset.
                PM torch = PieceInfo.Get("piece_groundtorch_wood");
                if (torch.Ok)
                    Add(o, "piece_groundtorch_wood", new Vector3(end - 0.5f, fy, tip - 0.7f) - torch.BottomCenter);
            }
            return o;
        }

        /// <summary>
        /// Adds an untagged part rotated only about the vertical axis.
        /// </summary>
        private static void Add(Blueprint bp, string prefab, Vector3 pos, float yaw = 0)
        {
            bp.Parts.Add(new BPPart(){ Prefab = prefab, Pos = pos, Rot = Quaternion.Euler(0, yaw, 0), Tag = BType.None });
        }

        private static float FloorY(Blueprint plan)
        {
            // Höhe der tiefsten Bodenbohle im Bauplan
            List<BPPart> fl = plan.Parts.Where(p => p.Prefab != null && p.Prefab.Contains("floor")).ToList();
            // Falls back to 0.12 when the plan has no floor pieces.
            if (fl.Count == 0) return 0.12f;
            return fl.Min(p => p.Pos.y);
        }

        // Wo das Schiff im Hafen parkt: vor dem Stegende auf Meereshöhe
        public static bool GetBerth(ZDO z, out Vector3 pos, out float yaw)
        {
            pos = Vector3.zero;
            yaw = 0;
            if (z == null) return false;
            float dock = z.GetFloat(DockKey, 0);
            // A building with no stored dock length, or a length of zero or less, has no berth.
            if (dock <= 0) return false;
            int b = z.GetInt("anno_bld", 0);
            Vector3 c = new Vector3(z.GetFloat("anno_cx", 0), 0, z.GetFloat("anno_cz", 0));
            Quaternion r = Quaternion.Euler(0, z.GetFloat("anno_cyaw", 0), 0);
            // Reads the building center, yaw and half depth stored on the ZDO. The half depth
            // defaults to 4.
            float hd = z.GetFloat("anno_hd", 4);
            // The berth lies 3.5 m past the dock tip for a harbor and 4.5 m for other buildings.
            float at = b == (int)BType.Hafen ? 3.5f : 4.5f;
            // Example: hd = 4, dock = 8 and a harbor put the berth 15.5 m ahead of the center
            // along the building's heading.
            pos = c + r * new Vector3(0, 0, hd + dock + at);
            pos.y = W;
            // The ship is turned 90° to the dock heading, so it lies broadside to the dock end.
            yaw = r.eulerAngles.y + 90;
            return true;
        }

        // Erster Steg-Querbalken an der Wasserkante vor dem Hafenhaus
        public static Vector3 DockStart(ZDO z)
        {
            Vector3 c = new Vector3(z.GetFloat("anno_cx", 0), 0, z.GetFloat("anno_cz", 0));
            Quaternion r = Quaternion.Euler(0, z.GetFloat("anno_cyaw", 0), 0);
            float hd = z.GetFloat("anno_hd", 4);
            // 1.5 m past the house edge, along the dock heading.
            Vector3 o = c + r * new Vector3(0, 0, hd + 1.5f);
            // The height is held no lower than W - 1, so deep sea floor is never used.
            o.y = Mathf.Max(Util.Ground(o), W - 1);
            // A ray cast down from 12 m above, over 30 m, moves the point up onto anything on the
            // ground mask that lies higher, such as the dock itself.
            if (Physics.Raycast(o + Vector3.up * 12, Vector3.down, out RaycastHit hit, 30, Util.GroundMask) && hit.point.y > o.y)
                o.y = hit.point.y;
            return o;
        }

        // Anlandestelle: erstes Land vom Hafen aus in Richtung Ziel
        public static Vector3 Landing(Vector3 port, Vector3 toward)
        {
            float w = W;
            Vector3 dir = toward - port;
            dir.y = 0;
            // Scans at most 520 m, and never farther than the target itself.
            float best = Mathf.Min(520f, dir.magnitude);
            // When the target is almost on top of the port, the directional scan is skipped.
            if (dir.sqrMagnitude > 0.01f)
            {
                dir.Normalize();
                // Steps 2 m at a time. The first sample more than 0.6 m above the sea counts as
                // shore, and the result is placed 4 m further on.
                for (float s = 2; s <= best; s += 2)
                {
                    Vector3 q = port + dir * s;
                    if (H(q.x, q.z) > w + 0.6f)
                    {
                        q += dir * 4;
                        q.y = H(q.x, q.z);
                        return q;          // genau ein Schritt hinters Ufer
                    }
                }
            }
            // Landwärts zu: Ring um den Hafen, nächstes Festland nehmen
            for (float r = 4; r <= 90; r += 4)
                for (int i = 0; i < 16; i++)
                {
                    // Otherwise it searches rings from 4 m to 90 m in 4 m steps, with 16
                    // directions 22.5° apart starting at +x. The first land hit wins, so a nearer
                    // ring always beats a farther one.
                    float a = i * Mathf.PI / 8;
                    Vector3 q = port + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * r;
                    if (H(q.x, q.z) > w + 0.6f)
                    {
                        q.y = H(q.x, q.z);
                        return q;
                    }
                }
            // With no land found anywhere, the target itself is returned at terrain height.
            Vector3 f = toward;
            f.y = H(f.x, f.z);
            return f;
        }

        // Meer und Pfade

        // Wie viele Meter der Linie von a nach b über Wasser führen
        public static float WaterOnLine(Vector3 a, Vector3 b)
        {
            // 10-m-Raster als Cache-Schlüssel
            long key = Mathf.RoundToInt(a.x / 10f) * 73856093L ^ Mathf.RoundToInt(a.z / 10f) * 19349663L ^
                       Mathf.RoundToInt(b.x / 10f) * 83492791L ^ Mathf.RoundToInt(b.z / 10f) * 2654435761L;
            // Lines whose endpoints round to the same 10 m cells share one cached value.
            if (wetCache.TryGetValue(key, out float v)) return v;
            // Above 500 entries the whole cache is cleared before the new value is stored.
            if (wetCache.Count > 500) wetCache.Clear();
            return wetCache[key] = WetLine(a, b);
        }

        private static float WetLine(Vector3 a, Vector3 b)
        {
            // eine Höhenprobe alle 10 m, jede unter Wasser zählt 10 m
            Vector3 d = b - a;
            d.y = 0;
            float len = d.magnitude;
            float wet = 0;
            float w = W;
            // Lines shorter than 1 m count as dry.
            if (len < 1f) return 0;
            // Samples at s = 0, 10, 20 and so on while s < len. A 25 m line is sampled three times
            // and can report up to 30 m, so results are multiples of 10. A sample counts as wet
            // below W - 1.
            for (float s = 0; s < len; s += 10f)
            {
                Vector3 p = a + d * (s / len);
                if (H(p.x, p.z) < w - 1f) wet += 10f;
            }
            return wet;
        }

        /// <summary>
        /// True once any flood has finished, even if that flood found no sea.
        /// </summary>
        public static bool BasinReady => basin != null;
        public static int BasinCells => basin == null ? 0 : basin.Count;

        /// <summary>
        /// Drops the basin and every cache, so the next EnsureBasin call floods again from scratch.
        /// </summary>
        public static void ResetPorts()
        {
            ports.Clear();
            noPort.Clear();
            cells.Clear();
            basin = null;
            basinBusy = false;
        }

        // Flutung im Becken: alles zusammenhängende unter Meereshöhe, vom Meer am
        // nächsten Hafen aus.
        private static long Key(int x, int z)
        {
            // x goes into the high 32 bits and z, as unsigned, into the low 32 bits. ExploreSpot
            // decodes keys with k >> 32 and (int)(k & 0xffffffff), which recovers negative values
            // too. Example: x = -1 and z = 2 give 0xFFFFFFFF00000002.
            return ((long)x << 32) ^ (uint)z;
        }

        // Meerfeld: tief genug und ringsum in 5 m Abstand unter Wasser
        public static bool Sea(float x, float z)
        {
            float w = W;
            // The center must lie at least 2.2 m below the sea. Each of the four points 5 m away
            // must lie at least 1.4 m below it.
            if (H(x, z) > w - 2.2f) return false;
            return H(x + 5, z) < w - 1.4f && H(x - 5, z) < w - 1.4f &&
                   H(x, z + 5) < w - 1.4f && H(x, z - 5) < w - 1.4f;
        }

        private static bool SeaCell(int cx, int cz)
        {
            long k = Key(cx, cz);
            if (cells.TryGetValue(k, out bool v)) return v;
            // Samples at cell coordinate times Cell and caches the result for good.
            return cells[k] = Sea(cx * Cell, cz * Cell);
        }

        private static bool Open(int cx, int cz)
        {
            // Before any flood, each cell is tested on its own. Afterwards only cells reached by
            // the flood count, so unconnected water and cells beyond the flood range are closed.
            if (basin == null) return SeaCell(cx, cz);
            return basin.Contains(Key(cx, cz));
        }

        // Meer um den Hafen neu fluten, wenn er sich weit genug bewegt hat
        public static void EnsureBasin(Vector3 from)
        {
            // Does nothing while a flood is running or when no AnnoMode instance exists.
            if (basinBusy || AnnoMode.Instance == null) return;
            if (basin != null && Flat(from - basinFrom) < 60) return;
            basinBusy = true;
            // Runs as a coroutine on the AnnoMode instance. Until it finishes, the old basin, or
            // null, stays in use.
            AnnoMode.Instance.StartCoroutine(Flood(from));
        }

        private static float Flat(Vector3 v)
        {
            v.y = 0;
            return v.magnitude;
        }

        private static IEnumerator Flood(Vector3 from)
        {
            Stopwatch sw = Stopwatch.StartNew();
            float t0 = Time.realtimeSinceStartup;
            int cx0 = Mathf.RoundToInt(from.x / Cell), cz0 = Mathf.RoundToInt(from.z / Cell);
            // If the origin cell is not sea, rings 1 to 8 are searched; only cells whose larger
            // offset equals R lie on ring R. That covers up to 160 m. If nothing is found, the
            // basin becomes an empty set rather than null.
            Vector2Int? start = null;
            // wenn der Hafen nicht selbst im Wasser liegt, das nächste
            // Meerfeld in den nächsten acht Ringen suchen
            for (int R = 0; R <= 8 && start == null; R++)
                for (int x = -R; x <= R && start == null; x++)
                    for (int z = -R; z <= R && start == null; z++)
                        if (Mathf.Max(Mathf.Abs(x), Mathf.Abs(z)) == R && SeaCell(cx0 + x, cz0 + z))
                            start = new Vector2Int(cx0 + x, cz0 + z);
            HashSet<long> set = new HashSet<long>();
            if (start != null)
            {
                // 100 cells, so the flood stays inside a square of ±2000 m around the origin cell.
                int maxC = Mathf.RoundToInt(BasinR / Cell);
                Queue<Vector2Int> q = new Queue<Vector2Int>();
                q.Enqueue(start.Value);
                // Cells are marked when they are queued, so each cell enters the queue once.
                set.Add(Key(start.Value.x, start.Value.y));
                while (q.Count > 0)
                {
                    Vector2Int c = q.Dequeue();
                    foreach (Vector2Int n in new[]{ new Vector2Int(c.x + 1, c.y), new Vector2Int(c.x - 1, c.y), new Vector2Int(c.x, c.y + 1), new Vector2Int(c.x, c.y - 1) })
                    {
                        if (Mathf.Abs(n.x - cx0) > maxC || Mathf.Abs(n.y - cz0) > maxC) continue;
                        long k = Key(n.x, n.y);
                        if (set.Contains(k) || !SeaCell(n.x, n.y)) continue;
                        set.Add(k);
                        q.Enqueue(n);
                    }
                    // Hands control back for a frame once more than 4 ms have passed since the
                    // last yield.
                    if (sw.ElapsedMilliseconds > 4)
                    {
                        yield return null;
                        sw.Reset();
                        sw.Start();
                    }
                }
            }
            // The new basin replaces the old one only after the flood is complete.
            basin = set;
            basinFrom = from;
            basinBusy = false;
            // Port results computed from the previous basin are dropped.
            ports.Clear();
            noPort.Clear();
            // The logged area is cells × 400 m², shown in km² to one decimal. 12,500 cells give 5
            // km².
            Plugin.Log("[Schiffe] Meer vor dem Hafen: " + set.Count + " Felder (" + (Mathf.RoundToInt(set.Count * Cell * Cell / 1e6f * 10) / 10f) + " km²) in " + (Time.realtimeSinceStartup - t0).ToString("F1") + " s");
        }

        // Nächstes Meerfeld zu einer Siedlung, nicht zu nah an einem bestehenden Hafen
        public static bool Port(SiteData s, out Vector3 p)
        {
            p = Vector3.zero;
            // Needs a finished basin. Results are then cached per settlement, both found and not
            // found.
            if (s == null || basin == null) return false;
            if (ports.TryGetValue(s.Id, out p)) return true;
            if (noPort.Contains(s.Id)) return false;
            Vector3 at = Sites.Pos(s);
            int cx = Mathf.RoundToInt(at.x / Cell), cz = Mathf.RoundToInt(at.z / Cell);
            // RoundToInt takes 22.5 to the even value 22, so the search radius is 22 cells, or 440
            // m.
            int R = Mathf.RoundToInt(450f / Cell);
            List<Vector3> berths = Ships.Harbors().Select(h => h.Berth).ToList();
            float best = float.MaxValue;
            for (int x = -R; x <= R; x++)
                for (int z = -R; z <= R; z++)
                {
                    // Squared cell distance. Cells no nearer than the current best, or outside the
                    // circle, are skipped, so the nearest basin cell at least 220 m from every
                    // existing harbor berth wins.
                    float d = x * x + z * z;
                    if (d >= best || d > R * R) continue;
                    if (!basin.Contains(Key(cx + x, cz + z))) continue;
                    Vector3 q = new Vector3((cx + x) * Cell, W, (cz + z) * Cell);
                    if (berths.Any(o => Flat(o - q) < 220)) continue;
                    best = d;
                    p = q;
                }
            if (best == float.MaxValue)
            {
                // A miss stays cached until the next flood or ResetPorts.
                noPort.Add(s.Id);
                return false;
            }
            ports[s.Id] = p;
            return true;
        }

        // Nächstes Meerfeld im Umkreis maxR
        public static bool NearestSea(Vector3 c, float maxR, out Vector3 p)
        {
            p = Vector3.zero;
            if (basin == null) return false;
            int cx = Mathf.RoundToInt(c.x / Cell), cz = Mathf.RoundToInt(c.z / Cell);
            // Same nearest-cell search as Port, with the radius given by the caller and no
            // distance check against other berths.
            int R = Mathf.RoundToInt(maxR / Cell);
            float best = float.MaxValue;
            for (int x = -R; x <= R; x++)
                for (int z = -R; z <= R; z++)
                {
                    float d = x * x + z * z;
                    if (d >= best || d > R * R) continue;
                    if (!basin.Contains(Key(cx + x, cz + z))) continue;
                    best = d;
                    p = new Vector3((cx + x) * Cell, W, (cz + z) * Cell);
                }
            return best != float.MaxValue;
        }

        // Ein nahes Meerfeld am Rand des Beckens, dessen Land dahinter noch
        // nicht erkundet ist. Zuerst Stellen, die kein Späher zu Fuß erreicht.
        public static bool ExploreSpot(Vector3 from, HashSet<long> skip, out Vector3 port, out Vector3 land)
        {
            // The first pass accepts only land that scouts cannot reach on foot from home. If that
            // finds nothing, the second pass accepts any land.
            return ExploreSpot(from, skip, true, out port, out land) ||
                   ExploreSpot(from, skip, false, out port, out land);
        }

        private static bool ExploreSpot(Vector3 from, HashSet<long> skip, bool foreignOnly,
                                        out Vector3 port, out Vector3 land)
        {
            port = land = Vector3.zero;
            if (basin == null) return false;
            float sea = W;
            float best = float.MaxValue;
            // Scans the whole basin for the basin cell nearest to from that borders a non-basin
            // cell, given that the land 40 m out on that side is at least 0.8 m above the sea.
            foreach (long k in basin)
            {
                // Cells in skip are ignored, with keys built the same way as CellKey.
                if (skip != null && skip.Contains(k)) continue;
                int cx = (int)(k >> 32), cz = (int)(k & 0xffffffffL);
                Vector3 c = new Vector3(cx * Cell, 0, cz * Cell);
                float d = Flat(c - from);
                // A cell no nearer than the current best cannot win, so its neighbors are not
                // tested.
                if (d >= best) continue;
                foreach (Vector2Int d2 in new[]{ new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1) })
                {
                    int nx = cx + d2.x, nz = cz + d2.y;
                    if (basin.Contains(Key(nx, nz))) continue;
                    Vector3 step = new Vector3(d2.x, 0, d2.y);
                    Vector3 l = c + step * 40f;
                    if (H(l.x, l.z) < sea + 0.8f) continue;
                    // A side is dropped only if the points 40 m and 90 m out are both already
                    // explored.
                    if (Fog.Explored(l) && Fog.Explored(c + step * 90f)) continue;
                    if (foreignOnly && Scouts.OnFoot(AnnoWorld.Home, l)) continue;
                    best = d;
                    port = new Vector3(c.x, sea, c.z);
                    land = l;
                    land.y = H(l.x, l.z);
                    // Only the first qualifying side of a cell is used.
                    break;
                }
            }
            return best < float.MaxValue;
        }

        // Punkte an Land, 55 m hinter dem Rand des Meeres, im Abstand
        // minD bis maxD von der Heimat.
        public static List<Vector3> ShoreSpots(Vector3 home, float minD, float maxD)
        {
            List<Vector3> list = new List<Vector3>();
            if (basin == null) return list;
            foreach (long k in basin)
            {
                int cx = (int)(k >> 32), cz = (int)(k & 0xffffffffL);
                Vector3 c = new Vector3(cx * Cell, 0, cz * Cell);
                float d = Flat(c - home);
                if (d < minD || d > maxD) continue;
                foreach (Vector2Int d2 in new[]{ new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1) })
                    if (!basin.Contains(Key(cx + d2.x, cz + d2.y)))
                    {
                        // One point per edge cell, 55 m out on its first side that borders a
                        // non-basin cell. These points are not checked for height.
                        list.Add(c + new Vector3(d2.x, 0, d2.y) * 55);
                        break;
                    }
            }
            return list;
        }

        public static bool RaidBeach(Vector3 home, float maxR,
                                     out Vector3 beach, out Vector3 land)
        {
            beach = land = Vector3.zero;
            if (basin == null) return false;
            // Cell coordinates of home, so the circle below is centered on it.
            int C0 = Mathf.RoundToInt(home.x / Cell), R0 = Mathf.RoundToInt(home.z / Cell);
            int R = Mathf.RoundToInt(maxR / Cell);
            List<KeyValuePair<float, Vector3>> shore = new List<KeyValuePair<float, Vector3>>();
            for (int x = -R; x <= R; x++)
                for (int z = -R; z <= R; z++)
                {
                    float d2 = x * x + z * z;
                    if (d2 > R * R) continue;
                    if (!basin.Contains(Key(C0 + x, R0 + z))) continue;
                    // Collects every basin cell inside the circle, together with its squared cell
                    // distance.
                    shore.Add(new KeyValuePair<float, Vector3>(d2, new Vector3((C0 + x) * Cell, W, (R0 + z) * Cell)));
                }
            // Positions of all valid buildings from both building lists.
            List<Vector3> busy = AnnoBuilding.All.Concat(AnnoBuilding.Others)
                .Where(b => b != null && b.Valid).Select(b => b.transform.position).ToList();
            int tries = 0;
            // Tries cells from nearest to farthest and gives up after 80.
            foreach (KeyValuePair<float,Vector3> kv in shore.OrderBy(k => k.Key))
            {
                if (++tries > 80) break;
                Vector3 c = kv.Value;
                // The beach cell must be 26 m from any building, the landing must lie within 90 m
                // of the beach, and the landing must be 14 m from any building.
                if (busy.Any(b => Flat(b - c) < 26)) continue;
                Vector3 l = Landing(c, home);
                if (Flat(l - c) > 90) continue;
                if (busy.Any(b => Flat(b - l) < 14)) continue;
                beach = c;
                land = l;
                return true;
            }
            return false;
        }

        public static float PortDistance(SiteData s)
        {
            // Returns float.MaxValue when the settlement has no port.
            return Port(s, out Vector3 p) ? Flat(p - Sites.Pos(s)) : float.MaxValue;
        }

        // Zellschlüssel wie in ExploreSpot, aus einer Weltposition
        public static long CellKey(Vector3 p)
        {
            return Key(Mathf.RoundToInt(p.x / Cell), Mathf.RoundToInt(p.z / Cell));
        }

        // Pathfinding auf dem Meeresraster: A* mit Strafe an Landkanten

        // Das nächste offene Meerfeld im Quadrat um den Punkt
        private static Vector2Int? NearestOpen(Vector3 p, int r)
        {
            // Searches a square of 2r + 1 cells per side. The nearest open cell by squared
            // distance wins, and on a tie the first found in x-then-z order.
            int x0 = Mathf.RoundToInt(p.x / Cell), z0 = Mathf.RoundToInt(p.z / Cell);
            Vector2Int? best = null;
            float bd = float.MaxValue;
            for (int x = -r; x <= r; x++)
                for (int z = -r; z <= r; z++)
                    if (Open(x0 + x, z0 + z))
                    {
                        float d = x * x + z * z;
                        if (d < bd)
                        {
                            bd = d;
                            best = new Vector2Int(x0 + x, z0 + z);
                        }
                    }
            return best;
        }

        // Pfad glätten
        private static List<Vector2> Smooth(List<Vector2> pts)
        {
            // Two points or fewer are returned as the same list.
            if (pts.Count <= 2) return pts;
            List<Vector2> g = new List<Vector2>();
            // Gradziehen: von jedem Punkt zum weitesten ohne Landberührung
            // erreichbaren springen
            g.Add(pts[0]);
            for (int i = 0; i < pts.Count - 1; )
            {
                // From point i, takes the farthest later point reachable by a clear line. The next
                // point, i + 1, is accepted without a check, so the loop always advances.
                int best = pts.Count - 1;
                while (best > i + 1 && !Clear(pts[i], pts[best])) best--;
                g.Add(pts[best]);
                i = best;
            }
            // zweimal Ecken abrunden
            for (int k = 0; k < 2; k++)
            {
                if (g.Count < 3) break;
                List<Vector2> r = new List<Vector2>();
                r.Add(g[0]);
                // Corner cutting keeps both endpoints and replaces each inner corner with points
                // at 25% and 75% along its segments. A, B, C becomes A, lerp(A,B,0.75),
                // lerp(B,C,0.25), C.
                for (int i = 0; i < g.Count - 1; i++)
                {
                    Vector2 a = g[i], b = g[i + 1];
                    if (i > 0) r.Add(Vector2.Lerp(a, b, 0.25f));
                    if (i < g.Count - 2) r.Add(Vector2.Lerp(a, b, 0.75f));
                }
                r.Add(g[g.Count - 1]);
                g = r;
            }
            // verdichten: höchstens 40 m zwischen zwei Punkten
            List<Vector2> o = new List<Vector2>(){ g[0] };
            for (int i = 1; i < g.Count; i++)
            {
                Vector2 a = g[i - 1], b = g[i];
                // Splits each segment into n equal parts. A 100 m segment gives n = 3, with points
                // about 33.3 m apart.
                int n = Mathf.Max(1, Mathf.CeilToInt((b - a).magnitude / 40f));
                for (int k = 1; k <= n; k++) o.Add(Vector2.Lerp(a, b, k / (float)n));
            }
            return o;
        }

        public static float Length(List<Vector2> path)
        {
            float l = 0;
            // Sum of the segment lengths of the polyline.
            for (int i = 1; i < path.Count; i++) l += (path[i] - path[i - 1]).magnitude;
            return l;
        }

        // Freie Sicht zwischen zwei Punkten im Meer: alle 5 m prüfen
        private static bool Clear(Vector2 a, Vector2 b)
        {
            // Checks only points strictly between a and b. Segments shorter than 5 m give n ≤ 1
            // and are always treated as clear.
            int n = Mathf.CeilToInt((b - a).magnitude / 5f);
            for (int i = 1; i < n; i++)
            {
                Vector2 p = Vector2.Lerp(a, b, i / (float)n);
                if (!Open(Mathf.RoundToInt(p.x / Cell), Mathf.RoundToInt(p.y / Cell))) return false;
            }
            return true;
        }

        // Seeweg von a nach b per A* auf dem Meeresraster, über mehrere Frames
        // verteilt. Ergebnis geglättet an done, oder null.
        public static IEnumerator FindPath(Vector3 a, Vector3 b, System.Action<List<Vector2>> done)
        {
            // Snaps both ends to the nearest open cell within 8 cells, a square of ±160 m.
            Vector2Int? s = NearestOpen(a, 8), g = NearestOpen(b, 8);
            if (s == null || g == null)
            {
                Plugin.Log("[Schiffe] kein Wasser am " + (s == null ? "Start" : "Ziel"));
                // Failure is reported as a null path, so the callback must handle null.
                done(null);
                yield break;
            }
            Vector2Int gv = g.Value;
            int gx = gv.x, gz = gv.y;
            // der Raum um Start und Ziel, mit Sicherungsabstand
            int pad = Mathf.RoundToInt((new Vector2(a.x - b.x, a.z - b.z)).magnitude / Cell) + 120;
            int minX = Mathf.Min(s.Value.x, gx) - pad, maxX = Mathf.Max(s.Value.x, gx) + pad;
            int minZ = Mathf.Min(s.Value.y, gz) - pad, maxZ = Mathf.Max(s.Value.y, gz) + pad;
            List<Node> open = new List<Node>();
            Dictionary<long, Node> best = new Dictionary<long, Node>();
            HashSet<long> closed = new HashSet<long>();
            Node start = new Node(){ X = s.Value.x, Z = s.Value.y, G = 0 };
            start.F = Heu(start.X, start.Z, gx, gz);
            open.Add(start);
            best[Key(start.X, start.Z)] = start;
            Node found = null;
            int budget = 0, total = 0;
            Stopwatch sw = Stopwatch.StartNew();
            while (open.Count > 0)
            {
                // Picks the lowest F by a linear scan, then removes it by moving the last entry
                // into its slot.
                int m = 0;
                for (int i = 1; i < open.Count; i++)
                    if (open[i].F < open[m].F) m = i;
                Node cur = open[m];
                open[m] = open[open.Count - 1];
                open.RemoveAt(open.Count - 1);
                long ck = Key(cur.X, cur.Z);
                // A cell can be queued more than once. Any copy popped after the cell is closed is
                // skipped.
                if (!closed.Add(ck)) continue;
                if (cur.X == gx && cur.Z == gz)
                {
                    found = cur;
                    break;
                }
                // Gives up after 90,000 expansions.
                if (++total > 90000) break;
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        if (dx == 0 && dz == 0) continue;
                        int nx = cur.X + dx, nz = cur.Z + dz;
                        if (nx < minX || nx > maxX || nz < minZ || nz > maxZ) continue;
                        long key = Key(nx, nz);
                        if (closed.Contains(key) || !Open(nx, nz)) continue;
                        // auf Kanten von Land kein diagonales Vorbeischlupfen
                        if (dx != 0 && dz != 0 && (!Open(cur.X + dx, cur.Z) || !Open(cur.X, cur.Z + dz))) continue;
                        float ng = cur.G + (dx != 0 && dz != 0 ? 1.4142f : 1f);
                        // Cells next to any closed cell cost 0.6 extra, which keeps routes away
                        // from the shore.
                        if (!Open(nx + 1, nz) || !Open(nx - 1, nz) || !Open(nx, nz + 1) || !Open(nx, nz - 1)) ng += 0.6f;
                        // A cell is queued again only if the new path to it is cheaper.
                        if (best.TryGetValue(key, out Node old) && old.G <= ng) continue;
                        Node n = new Node(){ X = nx, Z = nz, G = ng, F = ng + Heu(nx, nz, gx, gz), Prev = cur };
                        best[key] = n;
                        open.Add(n);
                    }
                // Yields a frame once at least 400 expansions and more than 4 ms have passed.
                if (++budget >= 400 && sw.ElapsedMilliseconds > 4)
                {
                    budget = 0;
                    yield return null;
                    sw.Reset();
                    sw.Start();
                }
            }
            if (found == null)
            {
                Plugin.Log("[Schiffe] kein Seeweg gefunden (" + total + " Felder geprueft)");
                done(null);
                yield break;
            }
            List<Vector2> pts = new List<Vector2>();
            // Walks the Prev links back from the goal, then reverses them into start-to-goal
            // order.
            for (Node n = found; n != null; n = n.Prev) pts.Add(new Vector2(n.X * Cell, n.Z * Cell));
            pts.Reverse();
            // The exact start replaces the start cell center, and the exact end is appended after
            // the goal cell center.
            pts[0] = new Vector2(a.x, a.z);
            pts.Add(new Vector2(b.x, b.z));
            done(Smooth(pts));
        }

        // Oktil-Abstand als Schätzung: Diagonalen kosten 1,4142 statt 2
        private const float DIAG = 1.4142f - 2f;

        private static float Heu(int x, int z, int gx, int gz)
        {
            int dx = Mathf.Abs(x - gx), dz = Mathf.Abs(z - gz);
            // Example: dx = 3 and dz = 1 give 4 - 0.5858 = 3.414, which is two straight steps plus
            // one diagonal. Steps cost at least this much, so the estimate never exceeds the step
            // cost.
            return (dx + dz) + DIAG * Mathf.Min(dx, dz);
        }

        /// <summary>
        /// A* search node. G is the cost so far in cell units, F is G plus the estimate, and Prev
        /// links back toward the start.
        /// </summary>
        private class Node
        {
            public int X, Z;
            public float G, F;
            public Node Prev;
        }
    }
}
