using System.Collections.Generic;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>
    /// Which buildings are linked by roads to a warehouse (Lager). Every 2 s the road cells
    /// (Roads, 2 m grid, pieces and painted ground) touching a warehouse are flooded along
    /// their four neighbours; a building whose footprint - anno_cx/cz, anno_hw/hd, anno_cyaw on
    /// its ZDO, grown by 4 m - holds a reached cell is connected. Warehouses always are, and so is
    /// every building while Plugin.RoadsRequired is off. The result goes to the ZDO key
    /// Ledger.Conn ("anno_conn", read by Ledger.Entry.Connected) of every building of the
    /// ledger, and Connected answers from it.
    /// </summary>
    public static class RoadNet
    {
        const float Margin = 4f;
        static float t;
        static readonly Dictionary<ZDOID, bool> byId = new Dictionary<ZDOID, bool>();
        static readonly Dictionary<int, bool> byGroup = new Dictionary<int, bool>();

        /// <summary>
        /// True for warehouses and for buildings linked by road to one. Before the first pass,
        /// and for buildings the pass did not cover, the stored key decides (missing = true).
        /// </summary>
        public static bool Connected(AnnoBuilding b)
        {
            if (b == null || !b.Valid) return false;
            if (b.Type == BType.Lager) return true;
            ZDO z = b.NV.GetZDO();
            if (byId.TryGetValue(z.m_uid, out bool c)) return c;
            int g = b.Group;
            if (g != 0 && byGroup.TryGetValue(g, out c)) return c;
            return z.GetBool(Ledger.Conn, true);
        }

        public static void Update(float dt)
        {
            t -= dt;
            if (t > 0f) return;
            t = 2f;
            var roads = new HashSet<long>();
            foreach (Vector2 c in Roads.AllCells()) roads.Add(Roads.Key(new Vector3(c.x, 0f, c.y)));
            var reached = new HashSet<long>();
            var q = new Queue<long>();
            foreach (Ledger.Entry e in Ledger.Of(BType.Lager))
                foreach (long k in Footprint(e.Z))
                    if (roads.Contains(k) && reached.Add(k)) q.Enqueue(k);
            while (q.Count > 0)
            {
                long k = q.Dequeue();
                int x = (int)(k >> 32), z = (int)(uint)k;
                Step(Roads.CellKey(x + 1, z), roads, reached, q);
                Step(Roads.CellKey(x - 1, z), roads, reached, q);
                Step(Roads.CellKey(x, z + 1), roads, reached, q);
                Step(Roads.CellKey(x, z - 1), roads, reached, q);
            }
            byId.Clear(); byGroup.Clear();
            foreach (Ledger.Entry e in Ledger.Buildings)
            {
                if (e == null || e.Z == null) continue;
                bool c = e.Type == BType.Lager || !Plugin.RoadsRequired.Value;
                if (!c && reached.Count > 0)
                    foreach (long k in Footprint(e.Z))
                        if (reached.Contains(k)) { c = true; break; }
                byId[e.Uid] = c;
                if (e.Group != 0) byGroup[e.Group] = c;
                if (e.Z.GetBool(Ledger.Conn, true) != c) e.Z.Set(Ledger.Conn, c);
            }
        }

        static void Step(long n, HashSet<long> roads, HashSet<long> reached, Queue<long> q)
        {
            if (roads.Contains(n) && reached.Add(n)) q.Enqueue(n);
        }

        /// <summary>The road-grid cells under the building's footprint grown by Margin.</summary>
        static IEnumerable<long> Footprint(ZDO z)
        {
            Vector3 p = z.GetPosition();
            float cx = z.GetFloat("anno_cx", p.x), cz = z.GetFloat("anno_cz", p.z);
            float hw = z.GetFloat("anno_hw", 3f) + Margin, hd = z.GetFloat("anno_hd", 3f) + Margin;
            Quaternion inv = Quaternion.Inverse(Quaternion.Euler(0f, z.GetFloat("anno_cyaw", 0f), 0f));
            float r = Mathf.Sqrt(hw * hw + hd * hd);
            int x0 = Mathf.FloorToInt((cx - r) / Roads.Tile), x1 = Mathf.CeilToInt((cx + r) / Roads.Tile);
            int z0 = Mathf.FloorToInt((cz - r) / Roads.Tile), z1 = Mathf.CeilToInt((cz + r) / Roads.Tile);
            for (int gx = x0; gx <= x1; gx++)
                for (int gz = z0; gz <= z1; gz++)
                {
                    Vector3 l = inv * new Vector3(gx * Roads.Tile - cx, 0f, gz * Roads.Tile - cz);
                    if (Mathf.Abs(l.x) <= hw && Mathf.Abs(l.z) <= hd) yield return Roads.CellKey(gx, gz);
                }
        }
    }
}
