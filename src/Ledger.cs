/*
 * Tracks the local player's buildings found in ZDO data, keyed by ZDOID. Every 120 seconds
 * FullScan walks ZDOMan's private object table and passes each ZDO with a known anchor prefab and
 * a positive building id to Note, which also takes newly placed buildings. Tidy, run every second
 * and on the Update after any Note, drops entries that are no longer alive and rebuilds Buildings
 * with one entry per group. Entry properties read the ZDO on each access. Reset clears everything,
 * and Rescan forces a scan on the next Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    // ===== Bauliste: ein Eintrag je Gebaeude im Spielstand ==================
    // Der ganze ZDOMan wird regelmaessig durchsucht und alles gemerkt, was per
    // HBuilding gekennzeichnet ist und einem selbst gehoert. Neue Gebaeude
    // kommen zusaetzlich ueber Note() dazu.
    public static class Ledger
    {
        /// <summary>
        /// HBuilding stores the BType as an int. Zero or a missing value means the ZDO is not a
        /// building.
        /// </summary>
        static readonly int HBuilding = StringExtensionMethods.GetStableHashCode("anno_bld");
        static readonly int HBid = StringExtensionMethods.GetStableHashCode("anno_bid");
        static readonly int HRes = StringExtensionMethods.GetStableHashCode("anno_res");
        public const string Conn = "anno_conn";
        static readonly int HConn = StringExtensionMethods.GetStableHashCode(Conn);
        static readonly int HGroup = StringExtensionMethods.GetStableHashCode("anno_grp");
        static readonly int HLevel = StringExtensionMethods.GetStableHashCode("anno_lvl");

        /// <summary>
        /// Wraps one building ZDO. Position, id, residents and connection are read from the ZDO
        /// each time, so they reflect its current values.
        /// </summary>
        public class Entry
        {
            public ZDO Z;
            public ZDOID Uid;
            public BType Type;
            public BDef Def;
            public int Group;              // Gebaeudegruppe; sonst 0
            public Vector3 Pos { get { return Z.GetPosition(); } }
            public int Bid { get { return Z.GetInt(HBid, 0); } }
            // Solange die ZDO existiert und einem gehoert, liegt das Objekt
            // irgendwo in der Welt - auch wenn es gerade nicht geladen ist.
            public bool Alive { get { return Z != null && ZDOMan.instance != null
                && ZDOMan.instance.GetZDO(Uid) == Z && Z.GetInt(HBuilding, 0) == (int)Type && Col.Mine(Z); } }
            /// <summary>
            /// Reads 1 when unset. The setter clamps to 0 through Capacity, so setting 6 with a
            /// capacity of 4 stores 4.
            /// </summary>
            public int Residents { get { return Z.GetInt(HRes, 1); } set { Z.Set(HRes, Mathf.Clamp(value, 0, Def.Capacity)); } }
            /// <summary>
            /// Counts as connected until the flag is set.
            /// </summary>
            public bool Connected { get { return Z.GetBool(HConn, true); } }
            /// <summary>
            /// A building without a job always counts as staffed. Otherwise Roster must report at
            /// least one for its Bid.
            /// </summary>
            public bool HasWorker { get { return Def.Job == Job.None || Roster.Count(Bid, false) > 0; } }
            public AnnoBuilding Live
            {
                // Bei einer ungeladenen ZDO gibt es keine Instanz - dann null.
                get
                { ZNetView nv = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(Z) : null; return nv != null ? nv.GetComponent<AnnoBuilding>() : null; }
            }
        }

        /// <summary>
        /// Holds every tracked part, including group members that are left out of Buildings.
        /// </summary>
        static readonly Dictionary<ZDOID, Entry> all = new Dictionary<ZDOID, Entry>();
        public static readonly List<Entry> Buildings = new List<Entry>();   // ein Eintrag je Gebaeude bzw. Gebaeudegruppe
        /// <summary>
        /// Countdowns in seconds. Setting one to zero makes the next Update run that step.
        /// </summary>
        static float scanT, tidyT;
        /// <summary>
        /// Starts at -1 so the first scan always logs.
        /// </summary>
        static int lastLogged = -1;
        static HashSet<int> anchorHashes;
        static FieldInfo fiObjects;

        public static void Reset()
        { all.Clear(); Buildings.Clear(); scanT = 0; tidyT = 0; lastLogged = -1; }
        public static void Rescan() { scanT = 0; }

        /// <summary>
        /// Bid 0 never matches. Only group representatives are checked, and each must still be
        /// Alive.
        /// </summary>
        public static bool HasBid(int bid)
        { if (bid == 0) return false; foreach (var b in Buildings) if (b != null && b.Bid == bid && b.Alive) return true; return false; }

        public static IEnumerable<Entry> Of(BType t) { return Buildings.Where(e => e.Type == t); }
        public static IEnumerable<Entry> Houses(int tier) { return Buildings.Where(e => e.Def.HouseTier == tier); }
        public static int Count(BType t)
        { int n = 0; foreach (var e in Buildings) if (e.Type == t) n++; return n; }

        /// <summary>
        /// Ignores ZDOs without a positive building id, ones already known, ones Col.Mine rejects,
        /// and types without a definition. Clearing tidyT gets the entry into Buildings on the next
        /// Update.
        /// </summary>
        public static void Note(ZDO z)       // ein neues Gebaeude
        {
            if (z == null) return;
            int id = z.GetInt(HBuilding, 0);
            if (id <= 0 || all.ContainsKey(z.m_uid)) return;
            if (!Col.Mine(z)) return;
            BDef d = Defs.Get((BType)id); if (d == null) return;
            all[z.m_uid] = new Entry { Z = z, Uid = z.m_uid, Type = (BType)id, Def = d, Group = z.GetInt(HGroup, 0) };
            tidyT = 0;
        }

        /// <summary>
        /// After Reset both countdowns are zero, so the first Update scans right away.
        /// </summary>
        public static void Update(float dt)
        {
            if (ZDOMan.instance == null) return;
            scanT -= dt;
            if (scanT <= 0)
            {
                scanT = 120f;
                FullScan();
            }
            tidyT -= dt;
            if (tidyT <= 0)
            {
                tidyT = 1f;
                Tidy();
            }
        }

        static void FullScan()
        {
            try
            {
                // Die Anker einmal in Hashes uebersetzen und nur die Zeiger der
                // ZDOMan-Tabelle durchgehen.
                if (anchorHashes == null)
                {
                    // The anchor set is a fixed list of vanilla pieces plus each definition's
                    // Anchor prefab.
                    var names = new HashSet<string> { "piece_workbench", "bed", "piece_bed02", "piece_chest_wood",
                        "piece_chest", "piece_chest_private", "piece_chest_blackmetal", "piece_chest_barrel" };
                    foreach (var d in Defs.All) if (!string.IsNullOrEmpty(d.Anchor)) names.Add(d.Anchor);
                    anchorHashes = new HashSet<int>(names.Select(n => n.GetStableHashCode()));
                }
                if (fiObjects == null) fiObjects = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
                var objs = fiObjects.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO>;
                if (objs == null) return;
                int n = 0;
                foreach (var z in objs.Values)
                    if (z != null && anchorHashes.Contains(z.GetPrefab()) && z.GetInt(HBuilding, 0) > 0)
                    { Note(z); n++; }
                Tidy();
                if (Buildings.Count != lastLogged) { lastLogged = Buildings.Count; Plugin.Log("[Ledger] " + Buildings.Count + " Gebaeude im Spielstand (" + n + " Funktionsteile)"); }
            }
            catch (Exception e) { Plugin.Warn("Ledger: " + e.Message); }
        }
        /// <summary>
        /// Sorting by UserID and then ID makes the group representative the same on every pass.
        /// Parts of a group are raised to the highest level in order. Example: levels 1, 3, 2 give
        /// main 1, then main set to 3, then the third part set to 3.
        /// </summary>
        static void Tidy()
        {
            // Dead entries are removed before the rebuild so they cannot become a group's
            // representative.
            foreach (var k in all.Where(kv => !kv.Value.Alive).Select(kv => kv.Key).ToList()) all.Remove(k);
            Buildings.Clear();
            var firstOf = new Dictionary<int, Entry>();      // eine Entscheidung je Gebaeudegruppe
            foreach (var e in all.Values.OrderBy(v => v.Uid.UserID).ThenBy(v => v.Uid.ID))
            {
                e.Group = e.Z.GetInt(HGroup, 0);
                Entry main;
                if (e.Group != 0 && firstOf.TryGetValue(e.Group, out main))
                {
                    // Eine Gruppe ist ein Bau; ihre Teile halten ihre Stufe per
                    // HLevel einheitlich auf dem hoechsten Wert.
                    int a = e.Z.GetInt(HLevel, 1), b = main.Z.GetInt(HLevel, 1);
                    if (a > b) main.Z.Set(HLevel, a); else if (b > a) e.Z.Set(HLevel, b);
                }
                else
                {
                    if (e.Group != 0) firstOf[e.Group] = e;
                    Buildings.Add(e);
                }
            }
        }

        /// <summary>
        /// Looks up all, so it also finds group members that are not in Buildings.
        /// </summary>
        public static Entry Of(ZDO z) { Entry e; return z != null && all.TryGetValue(z.m_uid, out e) ? e : null; }
    }
}
