/*
 * Keeps a periodic census of this player's settler, soldier, scout and hero ZDOs, so callers can
 * ask by building id how many of each exist and which worker serves a building. Update rebuilds
 * every table from a full ZDO scan on a timer and then swaps the results in. It deletes settlers
 * with no building, of a foreign prefab or duplicated. Between scans the Note methods bump the
 * counts so new spawns show at once; the next scan overwrites those guesses. Reset clears
 * everything and sets Ready false until a scan completes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimAnno
{
    public static class Roster
    {
        public static int SoldiersTotal;
        public static int ScoutsTotal;
        public static bool Ready;
        public static int Total;
        public static int LastRemoved;

        /// <summary>
        /// Keyed by Key(bid, walker), so one building has separate slots for its worker and its
        /// walker.
        /// </summary>
        static readonly Dictionary<long, int> count = new Dictionary<long, int>();
        static readonly Dictionary<int, int> soldiers = new Dictionary<int, int>();
        public static readonly List<ZDO> SoldierZdos = new List<ZDO>();
        public static readonly List<ZDO> ScoutZdos = new List<ZDO>();
        static readonly Dictionary<int, int> scouts = new Dictionary<int, int>();
        /// <summary>
        /// Shared scratch list that the prefab query fills; it is cleared before each prefab is
        /// scanned.
        /// </summary>
        static readonly List<ZDO> tmp = new List<ZDO>();
        static readonly Dictionary<int, ZDO> workers = new Dictionary<int, ZDO>();
        /// <summary>
        /// Seconds until the next scan. The first one comes 2 s after Reset, then one every 3 s.
        /// </summary>
        static float timer = 2f;
        public static readonly List<ZDO> HeroZdos = new List<ZDO>();

        public static int Soldiers(int bid)
        {
            int n;
            // Building id 0 means no building, so it always reads as zero even if unassigned
            // soldiers were tallied under 0.
            if (bid == 0 || !soldiers.TryGetValue(bid, out n)) return 0;
            return n;
        }

        /// <summary>
        /// Provisional bump until the next Update recounts from ZDOs.
        /// </summary>
        public static void NoteSoldier(int bid)
        {
            int n;
            soldiers.TryGetValue(bid, out n);
            soldiers[bid] = n + 1;
            SoldiersTotal++;
        }

        public static int Scouts(int bid)
        {
            int n;
            if (bid == 0 || !scouts.TryGetValue(bid, out n)) return 0;
            return n;
        }

        public static void NoteScout(int bid, ZDO z)
        {
            int n;
            scouts.TryGetValue(bid, out n);
            scouts[bid] = n + 1;
            ScoutsTotal++;
            if (z != null && !ScoutZdos.Contains(z)) ScoutZdos.Add(z);
        }

        public static ZDO Worker(int bid)
        {
            ZDO zdo;
            if (bid == 0 || !workers.TryGetValue(bid, out zdo)) return null;
            return zdo;
        }

        /// <summary>
        /// True when the building's worker is instantiated and inside the active area. If the area
        /// check throws, it reports active rather than idle.
        /// </summary>
        public static bool WorkerActive(int bid)
        {
            ZDO zdo = Worker(bid);
            if (zdo == null || ZNetScene.instance == null) return false;
            ZNetView view = ZNetScene.instance.FindInstance(zdo);
            if (view == null) return false;
            try
            {
                return !ZNetScene.instance.OutsideActiveArea(view.transform.position);
            }
            catch (Exception ex)
            {
                Plugin.Quiet(ex, "Roster.cs:33");
                return true;
            }
        }

        /// <summary>
        /// Packs the id into the upper bits and the walker flag into bit 0. For example, bid 5
        /// gives 10 for the worker and 11 for the walker.
        /// </summary>
        static long Key(int bid, bool walker)
        {
            return (long)bid << 1 | (walker ? 1L : 0L);
        }

        public static int Count(int bid, bool walker)
        {
            int n;
            if (bid == 0 || !count.TryGetValue(Key(bid, walker), out n)) return 0;
            return n;
        }

        /// <summary>
        /// A scan stores at most 1 per key, so values above 1 come only from notes made since the
        /// last scan.
        /// </summary>
        public static void Note(int bid, bool walker)
        {
            long key = Key(bid, walker);
            int n;
            count.TryGetValue(key, out n);
            count[key] = n + 1;
        }

        public static void Reset()
        {
            Ready = false;
            timer = 2f;
            count.Clear();
            workers.Clear();
            // Ledger state is cleared together with the roster so both start empty.
            Ledger.Reset();
            soldiers.Clear();
            SoldiersTotal = 0;
            scouts.Clear();
            ScoutsTotal = 0;
            SoldierZdos.Clear();
            ScoutZdos.Clear();
            HeroZdos.Clear();
        }

        public static void Update(float dt)
        {
            timer -= dt;
            if (timer > 0f) return;
            timer = 3f;
            // The timer is re-armed before this check, so without a world or local player the scan
            // retries 3 s later.
            if (ZDOMan.instance == null || ZNetScene.instance == null || Player.m_localPlayer == null) return;

            var seen = new HashSet<long>();
            var broken = new List<ZDO>();
            var newCount = new Dictionary<long, int>();
            var newWorkers = new Dictionary<int, ZDO>();
            var newSoldiers = new Dictionary<int, int>();
            var newScouts = new Dictionary<int, int>();
            var soldierList = new List<ZDO>();
            var scoutList = new List<ZDO>();
            var heroList = new List<ZDO>();
            int total = 0;
            int soldierTotal = 0;
            int scoutTotal = 0;

            var prefabs = new List<string> { "AnnoViking" };
            // The default prefab is always scanned, plus the configured settler prefab if it
            // differs.
            if (Plugin.SettlerPrefab.Value != "AnnoViking") prefabs.Add(Plugin.SettlerPrefab.Value);

            foreach (string prefab in prefabs)
            {
                tmp.Clear();
                int index = 0;
                int guard = 0;
                // The iterative query returns true once finished. The guard caps the number of
                // calls so the loop ends even if it never reports done.
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, tmp, ref index) && guard++ < 100000) { }

                foreach (ZDO zdo in tmp)
                {
                    // Only valid ZDOs that Col.Mine accepts are counted. The checks run in order
                    // hero, soldier, scout, settler, so a ZDO with several flags lands in the
                    // first match, and one with none is ignored.
                    if (zdo == null || !zdo.IsValid() || !Col.Mine(zdo)) continue;
                    if (zdo.GetInt("anno_hero", 0) != 0)
                    {
                        heroList.Add(zdo);
                    }
                    else if (zdo.GetBool("anno_soldier", false))
                    {
                        int bid = zdo.GetInt("anno_hbid", 0);
                        int n;
                        newSoldiers.TryGetValue(bid, out n);
                        newSoldiers[bid] = n + 1;
                        soldierTotal++;
                        soldierList.Add(zdo);
                    }
                    else if (zdo.GetBool("anno_scout", false))
                    {
                        int bid = zdo.GetInt("anno_hbid", 0);
                        int n;
                        newScouts.TryGetValue(bid, out n);
                        newScouts[bid] = n + 1;
                        scoutTotal++;
                        scoutList.Add(zdo);
                    }
                    else if (zdo.GetBool("anno_settler", false))
                    {
                        int bid = zdo.GetInt("anno_hbid", 0);
                        bool walker = zdo.GetInt("anno_job", 0) == (int)Job.Walker;
                        // With Vikings enabled, settlers of any prefab other than the default are
                        // treated as foreign and removed.
                        bool foreign = Vikings.Enabled && prefab != "AnnoViking";
                        if (bid == 0 | foreign)
                        {
                            broken.Add(zdo);
                        }
                        else
                        {
                            long key = Key(bid, walker);
                            // The first settler seen for a building and role is kept and any later
                            // one is a duplicate. For example, two walkers for building 5 both
                            // give key 11, so the second is removed.
                            if (!seen.Add(key))
                            {
                                broken.Add(zdo);
                            }
                            else
                            {
                                newCount[key] = 1;
                                if (!walker) newWorkers[bid] = zdo;
                                total++;
                            }
                        }
                    }
                }
            }

            // Live tables are replaced only after the whole scan, so readers never see a
            // half-built census.
            count.Clear();
            foreach (var kv in newCount) count[kv.Key] = kv.Value;
            workers.Clear();
            foreach (var kv in newWorkers) workers[kv.Key] = kv.Value;
            soldiers.Clear();
            foreach (var kv in newSoldiers) soldiers[kv.Key] = kv.Value;
            SoldiersTotal = soldierTotal;
            scouts.Clear();
            foreach (var kv in newScouts) scouts[kv.Key] = kv.Value;
            ScoutsTotal = scoutTotal;
            SoldierZdos.Clear();
            SoldierZdos.AddRange(soldierList);
            ScoutZdos.Clear();
            ScoutZdos.AddRange(scoutList);
            HeroZdos.Clear();
            HeroZdos.AddRange(heroList);
            Total = total;

            // Removal runs after the swap, so Total already excludes the removed settlers.
            foreach (ZDO zdo in broken) Remove(zdo);
            if (broken.Count > 0)
            {
                LastRemoved = broken.Count;
                Plugin.Log("[Roster] removed " + broken.Count + " broken/duplicate settlers, " + total + " remain");
            }
            Ready = true;
        }

        /// <summary>
        /// A spawned instance is claimed and destroyed through the scene. A ZDO without one is
        /// taken over by this session and then destroyed directly. Any error is only logged.
        /// </summary>
        static void Remove(ZDO z)
        {
            try
            {
                ZNetView view = ZNetScene.instance.FindInstance(z);
                if (view != null)
                {
                    view.ClaimOwnership();
                    ZNetScene.instance.Destroy(view.gameObject);
                    return;
                }
                z.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(z);
            }
            catch (Exception ex)
            {
                Plugin.Warn("Roster remove: " + ex.Message);
            }
        }
    }
}
