/*
 * Places the crafting stations a workshop lacks for the current age. Stations lists each prefab
 * with the age it becomes due and a position and yaw relative to the building center. Tick counts
 * down a timer on the building, and every 6 seconds Missing compares the due stations with the
 * prefabs found in the building's house group. Stations the stock can pay for, or all of them in
 * free build, are paid for and handed to HouseGen.Build as one blueprint. Cost reads and caches
 * each piece's requirements, and CheckTable logs layout problems once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    // Eine Arbeitsstelle der Werkstatt: Prefab, ab welcher Stufe, Lage im Haus.
    public class CraftStation
    {
        public string Prefab;
        public int Age;
        public Vector3 Pos;         // relativ zur Gebaeudemitte
        public float Yaw;
    }

    public static class Workshop
    {
        /// <summary>
        /// Helper that puts every station at FloorY height.
        /// </summary>
        private static CraftStation S(int age, string prefab, float x, float z, float yaw)
        { return new CraftStation { Age = age, Prefab = prefab, Pos = new Vector3(x, FloorY, z), Yaw = yaw }; }

        // Anzeigename eines Bauteils; ohne Piece-Komponente der rohe Prefab-Name.
        public static string Label(string prefab)
        {
            try
            {
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                Piece pc = go != null ? go.GetComponent<Piece>() : null;
                // Returns the raw prefab name when no piece exists, and also after an exception.
                if (pc == null) return prefab;
                return Localization.instance != null ? Localization.instance.Localize(pc.m_name) : pc.m_name;
            }
            catch (Exception ex) { Plugin.Quiet(ex, "Workshop.Label"); return prefab; }
        }
        // Zwischenspeicher der Piece-Ressourcen je Bauteil.
        private static readonly Dictionary<string, Dictionary<string, int>> costs = new Dictionary<string, Dictionary<string, int>>();
        /// <summary>
        /// Table order matters: Missing keeps it, and Tick reports the shortfall of the first
        /// missing entry.
        /// </summary>
        public static readonly List<CraftStation> Stations = new List<CraftStation> {
            S(0, "piece_workbench_ext1",  -4.3f, -2.5f, 90),
            S(0, "piece_workbench_ext2",  -4.3f, -6.3f, 90),
            S(1, "forge",                   4.3f, -4.5f, -90),
            S(1, "piece_workbench_ext3",  -2.3f, -6.3f, 90),
            S(1, "piece_cauldron",        -2.3f, -2.5f, 90),
            S(2, "piece_workbench_ext4",  -2.3f, -4.5f, 90),
            S(1, "forge_ext1",              4.3f, -2.5f, -90),
            S(1, "forge_ext2",               4.3f, -6.3f, -90),
            S(2, "piece_stonecutter",         4.3f, 2.0f, -90),
            S(3, "forge_ext3",              2.3f, -6.3f, -90),
            S(3, "forge_ext4",              2.3f, -4.5f, -90),
            S(4, "piece_artisanstation",  -4.3f, 0, 90),
            S(4, "piece_spinningwheel",  -4.3f, 2.5f, 90),
            S(4, "forge_ext5",              2.3f, -2.5f, -90),
            S(5, "blackforge",              4.3f, 4.8f, -90),
            S(5, "piece_magetable",       -4.3f, 5.3f, 90),
            S(5, "piece_preptable",         0,    6.3f, 180),
            S(5, "forge_ext6",              4.3f, -0.5f, -90),
            S(6, "blackforge_ext1",         2.3f, 5.8f, -90),
            S(6, "piece_magetable_ext",   -2.3f, 6.3f, 90),
        };
        // Standort der Grund-Werkbank im Haus (fuer CheckTable).
        private static readonly Vector3 Bench = new Vector3(-4.7f, FloorY, -4.155f);

        /// <summary>
        /// The AllTiers switch forces the top age, 6, making every station due.
        /// </summary>
        public static int Age { get { return DevTools.AllTiers ? Ages.Max : Ages.Current; } }
        public static IEnumerable<CraftStation> Due { get { return Stations.Where(s => s.Age <= Age); } }
        /// <summary>
        /// Stations of exactly the next age; at age 6 this yields nothing, since none is above 6.
        /// </summary>
        public static IEnumerable<CraftStation> NextAge { get { return Stations.Where(s => s.Age == Mathf.Min(Age + 1, Ages.Max) && s.Age > Age); } }

        // Was in dieser Hausgruppe fuer die aktuelle Stufe noch fehlt.
        public static List<CraftStation> Missing(AnnoBuilding b)
        {
            if (b == null || !b.Valid) return new List<CraftStation>();
            HashSet<string> have = new HashSet<string>();
            // Collects the prefab names of all network objects in the group within 60 units;
            // duplicates collapse in the set.
            foreach (ZNetView v in HouseGen.GroupViews(b.gameObject, b.Group, 60f))
                if (v != null) have.Add(Util.PrefabName(v.gameObject));
            return Due.Where(s => !have.Contains(s.Prefab)).ToList();
        }

        // Konfigurations-Selbstpruefung: zu dicht stehende Plaetze und Anbauten ausser Reichweite
        // ihrer Grundstation stehen im Log.
        private static bool tableChecked;
        public static void CheckTable()
        {
            // Runs only once per process, on the first workshop tick.
            if (tableChecked) return;
            tableChecked = true;
            List<KeyValuePair<string, Vector3>> all = new List<KeyValuePair<string, Vector3>> {
                new KeyValuePair<string, Vector3>("piece_workbench", Bench) };
            foreach (var s in Stations) all.Add(new KeyValuePair<string, Vector3>(s.Prefab, s.Pos));
            // Pairwise check including the base workbench; any two spots closer than 1.6 are
            // logged.
            for (int i = 0; i < all.Count; i++)
                for (int j = i + 1; j < all.Count; j++)
                    if ((all[i].Value - all[j].Value).magnitude < 1.6f)
                        Plugin.Warn("[Werkstatt] " + all[i].Key + " und " + all[j].Key + " stehen zu dicht beieinander");
            foreach (var s in Stations)
            {
                string bas = s.Prefab.StartsWith("piece_workbench_ext") ? "piece_workbench"
                           : s.Prefab.StartsWith("blackforge_ext") ? "blackforge"
                           : s.Prefab.StartsWith("forge_ext") ? "forge"
                           : s.Prefab == "piece_magetable_ext" ? "piece_magetable" : null;
                if (bas == null) continue;
                var hb = all.FirstOrDefault(k => k.Key == bas);
                if (hb.Key == null) { Plugin.Warn("[Werkstatt] " + s.Prefab + " ohne " + bas); continue; }
                float d = (s.Pos - hb.Value).magnitude;
                // Example: forge_ext3 at (2.3,-6.3) is about 2.7 from the forge at (4.3,-4.5),
                // inside the 4.5 limit.
                if (d > 4.5f) Plugin.Warn("[Werkstatt] " + s.Prefab + " steht " + d.ToString("F1") + " m von " + bas + " entfernt - ausser Reichweite");
            }
        }

        public static void Tick(AnnoBuilding b, float dt)
        {
            CheckTable();
            // Logic runs once per 6 seconds of accumulated dt, not on every call.
            b.ProdTimer -= dt;
            if (b.ProdTimer > 0) return;
            b.ProdTimer = 6f;
            // Waits while HouseGen is still building this group, so stations are not paid for
            // twice.
            if (HouseGen.Building(b.Group)) { b.Status = L.N("Setting up the benches"); return; }
            List<CraftStation> miss = Missing(b);
            if (miss.Count == 0) { b.Status = Due.Count().ToString() + " work benches ready"; return; }
            // A station is ready only if its whole cost is in stock after the ready stations
            // before it, unless free build is on.
            var ready = new List<CraftStation>();
            var used = new Dictionary<string, int>();
            foreach (var s in miss)
            {
                var c = Cost(s.Prefab);
                if (!DevTools.FreeBuild)
                {
                    if (c.Any(kv => Economy.Count(kv.Key) < kv.Value + (used.ContainsKey(kv.Key) ? used[kv.Key] : 0))) continue;
                    foreach (var kv in c) used[kv.Key] = (used.ContainsKey(kv.Key) ? used[kv.Key] : 0) + kv.Value;
                }
                ready.Add(s);
            }
            if (ready.Count == 0)
            {
                var miss0 = Cost(miss[0].Prefab).Where(kv => Economy.Count(kv.Key) < kv.Value);
                // Example: a cost of 10 of a good with 4 in stock shows "Needs 6" plus the good's
                // nice name.
                b.Status = "Needs " + string.Join(", ", miss0.Select(kv => (kv.Value - Economy.Count(kv.Key)) + " " + Defs.Nice(kv.Key)).ToArray());
                return;
            }
            b.Status = L.N("Setting up the benches");
            try { Add(b, ready); }
            catch (Exception e) { Plugin.Warn("Werkstatt: " + e); }
        }

        // Fehlende Stationen bezahlen und als Bauplan im Haus aufstellen.
        private static void Add(AnnoBuilding b, List<CraftStation> miss)
        {
            Vector3 center; float cy;
            HouseGen.CenterOf(b, out center, out cy);
            Quaternion rot = Quaternion.Euler(0, cy, 0);
            ZDO z = b.NV.GetZDO();
            // Blueprint half sizes come from the building's ZDO, defaulting to 6 and 8.
            Blueprint bp = new Blueprint { HalfW = z.GetFloat("anno_hw", 6f), HalfD = z.GetFloat("anno_hd", 8f) };
            foreach (var s in miss)
            {
                // Each station is paid for before the build coroutine starts.
                if (!DevTools.FreeBuild) Economy.Spend(Cost(s.Prefab));
                bp.Parts.Add(new BPPart { Prefab = s.Prefab, Pos = s.Pos, Rot = Quaternion.Euler(0, s.Yaw, 0), Yaw = s.Yaw });
            }
            // Builds the stations relative to the building center and its yaw cy.
            b.StartCoroutine(HouseGen.Build(bp, center, rot, b.Def.Name, null, 0, null, false, b.Group));
            Features.Use("build.workshop_stations");
            AnnoMode.Notify(miss.Count == 1 ? L.T("The workshop sets up a {0}", Label(miss[0].Prefab))
                : L.T("The workshop sets up {0} work benches", miss.Count), L.T("Show"), () => AnnoMode.LookAt(center));
        }

        public static string CostText(string prefab)
        {
            return Defs.CostText(Cost(prefab));
        }

        public static Dictionary<string, int> Cost(string prefab)
        {
            Dictionary<string, int> cached;
            // Returns the cached requirements; a missing piece or an exception leaves nothing
            // cached, so later calls try again.
            if (costs.TryGetValue(prefab, out cached)) return cached;
            cached = new Dictionary<string, int>();
            try
            {
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                Piece pc = go != null ? go.GetComponent<Piece>() : null;
                if (pc == null) return cached;
                if (pc.m_resources != null)
                    foreach (Piece.Requirement r in pc.m_resources)
                        if (r != null && r.m_resItem != null)
                            cached[r.m_resItem.gameObject.name] = Mathf.Max(1, r.m_amount);
                costs[prefab] = cached;
            }
            catch (Exception ex) { Plugin.Quiet(ex, "Workshop.Cost"); }
            return cached;
        }

        /// <summary>
        /// Height above the floor used for every station and the base workbench.
        /// </summary>
        public const float FloorY = 0.12f;
    }
}
