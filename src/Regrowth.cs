/*
 * Replants resources around worker buildings on a shared two-second clock. Update finds the
 * buildings this machine owns and keeps a timer for each one. When a timer passes its interval, it
 * sends the building to Forest, Gatherables or Tick, depending on the job. Those methods compare a
 * count of nearby objects (Count) with a target taken from the building's richness, find ground
 * with FindSpot and SpotOk, and place prefabs through Spawn. Spawn marks each placed object so
 * Count can tell regrown plants apart. Richness is measured once and cached on the building's ZDO,
 * and the same formulas also produce the estimates in AbstractYield and RateText.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    // Buildings replant what their workers harvest: saplings for foresters,
    // rocks for quarries, pickables for gatherers and game for hunters.
    // How fast depends on the job and on how rich the building's ground is.
    public static class Regrowth
    {
        /// <summary>
        /// Ties a job to the prefabs Tick and PickPrefab choose from. Holz uses its own biome pools
        /// in PickPrefab instead of this list.
        /// </summary>
        private class Rule
        {
            public Job Job; public string[] Prefabs;
        }

        /// <summary>
        /// One entry in a gatherer's wanted mix. Min is the count below which it gets topped up,
        /// Age is the lowest Ages.Current at which it counts, and Main marks the first-pass items
        /// in Gatherables.
        /// </summary>
        private class Mix
        {
            public string Prefab;
            public int Min;
            public int Age;
            public bool Main;
        }

        /// <summary>
        /// Update looks up a building's job here, so any job without an entry is never regrown. The
        /// Sammeln entry's empty list is never indexed, because Update sends that job to
        /// Gatherables and never to PickPrefab.
        /// </summary>
        private static readonly Rule[] Rules = new[]
        {
            new Rule { Job = Job.Holz,     Prefabs = new[] { "Beech_Sapling", "Birch_Sapling", "Oak_Sapling", "FirTree_Sapling", "PineTree_Sapling" } },
            new Rule { Job = Job.Stein,    Prefabs = new[] { "rock4_coast", "Rock_3", "Rock_4", "Rock_7", "rock4_forest", "rock1_mountain", "rock2_heath", "rock4_heath" } },
            new Rule { Job = Job.Sammeln,  Prefabs = new string[0] },           // per building, see Gatherables
            new Rule { Job = Job.Jagd,     Prefabs = new[] { "Deer", "Boar" } },
        };

        /// <summary>
        /// Seconds each building has waited since its last regrowth, keyed by Unity instance ID and
        /// grown by 2 on each Update tick.
        /// </summary>
        private static readonly Dictionary<int, float> timers = new Dictionary<int, float>();
        /// <summary>
        /// Shared cap so Gatherables writes at most 20 log lines over the whole session.
        /// </summary>
        private static int logN;
        /// <summary>
        /// Prefab lookups by name, including failed ones stored as null, so a missing prefab warns
        /// only once.
        /// </summary>
        private static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        /// <summary>
        /// Countdown to the next two-second processing pass in Update.
        /// </summary>
        private static float tick;

        /// <summary>
        /// A stored value of -1 means the richness was never measured, because valid values are
        /// never negative. Only the owner writes the result, so other machines measure again on
        /// every call until the owner's value arrives.
        /// </summary>
        public static float Richness(AnnoBuilding b)
        {
            ZDO z = b.NV.GetZDO();
            float stored = z.GetFloat("anno_rich", -1f);
            if (stored >= 0f) return stored;

            // DefaultRich works as a floor. A Holz building with only 5 trees nearby still gets
            // 18, and so does one where CountNear failed and returned 0.
            float r = Mathf.Max(Measure(b.Def.Job, b.transform.position), DefaultRich(b.Def.Job));
            if (b.NV.IsOwner()) z.Set("anno_rich", r);
            return r;
        }

        /// <summary>
        /// Baseline richness per job. It is used as the minimum in Richness.
        /// </summary>
        public static float DefaultRich(Job job)
        {
            switch (job)
            {
                case Job.Holz:    return 18f;
                case Job.Stein:   return 6f;
                case Job.Sammeln: return 20f;
                case Job.Jagd:    return 6f;
                default: return 0f;
            }
        }

        // What the land around a stall offers.
        public static float Measure(Job job, Vector3 p)
        {
            // Richness is just the count of matching objects within WorkRadius, plus a biome bonus
            // for hunting. For example, 2 deer in Meadows give 2 + 4 = 6.
            float n = CountNear(job, p);
            if (job == Job.Jagd)
            {
                // Without a world generator, the biome is treated as Meadows. The same fallback is
                // used throughout this class.
                switch (WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(p) : Heightmap.Biome.Meadows)
                {
                    case Heightmap.Biome.BlackForest:  n += 3f; break;
                    case Heightmap.Biome.Meadows:      n += 4f; break;
                    default:                           n += 2f; break;
                }
            }
            return n;
        }

        // Which tree a forester plants again, by the biome it stands in.
        private static string PickPrefab(Regrowth.Rule r, Vector3 p)
        {
            // Non-Holz jobs pick evenly from the rule's list. For Jagd, that gives Deer or Boar at
            // 50% each.
            if (r.Job != Job.Holz) return r.Prefabs[UnityEngine.Random.Range(0, r.Prefabs.Length)];

            Heightmap.Biome biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(p) : Heightmap.Biome.Meadows;
            string[] pool;
            switch (biome)
            {
                // Listing a name twice doubles its weight, so Black Forest plants pine two times
                // in three.
                case Heightmap.Biome.BlackForest:   pool = new[] { "PineTree_Sapling", "PineTree_Sapling", "FirTree_Sapling" }; break;
                case Heightmap.Biome.Mountain:      pool = new[] { "FirTree_Sapling" }; break;
                case Heightmap.Biome.Plains:        pool = new[] { "Birch_Sapling" }; break;
                default:                            pool = new[] { "Beech_Sapling", "Beech_Sapling", "Oak_Sapling", "Birch_Sapling" }; break;
            }
            return pool[UnityEngine.Random.Range(0, pool.Length)];
        }

        /// <summary>
        /// Seconds between regrowth attempts. Richer ground shortens the interval, but never below
        /// the clamp floor. For example, Holz at r = 15 gives 30/(1+1) = 15 s, and Stein at r = 6
        /// gives 120/2.5 = 48 s. Update scales the result further for boost, hunting grounds and
        /// level.
        /// </summary>
        public static float Interval(Job job, float r)
        {
            switch (job)
            {
                case Job.Holz:    return Mathf.Clamp(30f / (1f + r / 15f), 6f, 30f);
                case Job.Stein:   return Mathf.Clamp(120f / (1f + r / 4f), 25f, 120f);
                case Job.Sammeln: return Mathf.Clamp(40f / (1f + r / 12f), 8f, 40f);
                case Job.Jagd:    return Mathf.Clamp(90f / (1f + r / 4f), 25f, 90f);
                default: return 60f;
            }
        }

        /// <summary>
        /// How many objects the area should hold before regrowth stops. For example, Holz at r = 18
        /// wants 18 trees, and Jagd at r = 6 wants 2 + 3 = 5 animals. Sammeln gets 0 here because
        /// Gatherables uses GatherMix minimums instead.
        /// </summary>
        private static int Target(Job job, float r)
        {
            switch (job)
            {
                case Job.Holz:  return Mathf.Clamp(Mathf.RoundToInt(r), 10, 30);
                case Job.Stein: return Mathf.Clamp(Mathf.RoundToInt(r), 3, 12);
                case Job.Jagd:  return Mathf.Clamp(2 + Mathf.RoundToInt(r / 2f), 2, 8);
                default: return 0;
            }
        }

        // Estimated yield per minute of a building of this kind on ground of richness r.
        public static IEnumerable<KeyValuePair<string, float>> AbstractYield(BDef d, float r, Vector3 pos, float huntFree = 1f)
        {
            // Jobs not listed here yield an empty sequence.
            switch (d.Job)
            {
                case Job.Holz:
                    // For example, r = 18 gives 5 + 2.16 = 7.16 Wood per minute.
                    yield return new KeyValuePair<string, float>("Wood", 5f + r * 0.12f);
                    break;
                case Job.Stein:
                    yield return new KeyValuePair<string, float>("Stone", 2.5f + r * 0.35f);
                    yield return new KeyValuePair<string, float>("Flint", 0.3f);
                    break;
                case Job.Sammeln:
                {
                    Heightmap.Biome biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(pos) : Heightmap.Biome.Meadows;
                    yield return new KeyValuePair<string, float>(biome == Heightmap.Biome.BlackForest ? "Blueberries" : "Raspberry", 1.5f + r / 15f);
                    yield return new KeyValuePair<string, float>("Mushroom", 0.8f + r / 30f);
                    yield return new KeyValuePair<string, float>("Flint", 0.8f + r / 30f);
                    break;
                }
                case Job.Jagd:
                {
                    // Trips per minute are 60 divided by the trip length after the hunting-grounds
                    // multiplier. If TripMult returns 1, then r = 5 gives a 35 s trip and about
                    // 1.71 trips per minute, or about 1.54 DeerMeat.
                    float trips = 60f / (HuntTrip(r) * HuntGrounds.TripMult(huntFree));
                    yield return new KeyValuePair<string, float>("DeerMeat", trips * 0.9f);
                    yield return new KeyValuePair<string, float>("DeerHide", trips * 0.75f);
                    yield return new KeyValuePair<string, float>("RawMeat", trips * 0.6f);
                    yield return new KeyValuePair<string, float>("LeatherScraps", trips * 0.8f);
                    break;
                }
                case Job.Farm:
                    if (!string.IsNullOrEmpty(d.CropItem))
                        yield return new KeyValuePair<string, float>(d.CropItem, d.FieldSize * 0.3f);
                    break;
            }
        }

        /// <summary>
        /// Length of one hunting trip in seconds. For example, r = 5 gives 70/2 = 35 s, kept
        /// between 25 and 70.
        /// </summary>
        public static float HuntTrip(float r)
        {
            return Mathf.Clamp(70f / (1f + r / 5f), 25f, 70f);
        }

        public static string RateText(Job job, float r, float huntFree = 1f)
        {
            if (job == Job.Jagd)
            {
                // Below 15% free hunting ground, the text reports that no game comes, but it still
                // shows the trip time.
                return (huntFree < 0.15f ? "no game comes here" : "game every " + Mathf.RoundToInt(Interval(job, r) * HuntGrounds.SpawnMult(huntFree)) + " s")
                    + ", hunting trips " + Mathf.RoundToInt(HuntTrip(r) * HuntGrounds.TripMult(huntFree)) + " s";
            }
            return "regrows every " + Mathf.RoundToInt(Interval(job, r)) + " s";
        }

        // What a gatherer's surroundings should hold, by biome; main items first.
        private static Mix[] GatherMix(Vector3 p, float r)
        {
            Heightmap.Biome biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(p) : Heightmap.Biome.Meadows;
            // Target counts grow with richness but are capped. For example, r = 24 gives main = 3
            // + 3 = 6 and side = 3 + 2 = 5.
            int main = Mathf.Min(10, 3 + Mathf.RoundToInt(r / 8f));
            int side = Mathf.Min(8, 3 + Mathf.RoundToInt(r / 12f));
            if (biome == Heightmap.Biome.BlackForest)
            {
                return new[]
                {
                    new Mix { Prefab = "BlueberryBush", Min = main, Main = true },
                    new Mix { Prefab = "Pickable_Mushroom", Min = side, Main = true },
                    new Mix { Prefab = "Pickable_Flint", Min = side, Main = true },
                    new Mix { Prefab = "Pickable_Thistle", Min = 2 },
                    new Mix { Prefab = "Pickable_Mushroom_yellow", Min = 2 },
                    new Mix { Prefab = "RaspberryBush", Min = 2 },
                };
            }
            return new[]
            {
                new Mix { Prefab = "RaspberryBush", Min = main, Main = true },
                new Mix { Prefab = "Pickable_Mushroom", Min = side, Main = true },
                new Mix { Prefab = "Pickable_Flint", Min = side, Main = true },
                new Mix { Prefab = "Pickable_Dandelion", Min = 2 },
                new Mix { Prefab = "Pickable_Stone", Min = 2 },
                new Mix { Prefab = "BlueberryBush", Min = 3, Age = 1 },
                new Mix { Prefab = "Pickable_Thistle", Min = 2, Age = 1 },
            };
        }

        public static void Update(float dt)
        {
            // Stops quietly when regrowth is turned off or when no scene is loaded. Prefab and
            // Spawn need ZNetScene.instance.
            if (!Plugin.RegrowOn.Value || ZNetScene.instance == null) return;
            tick -= dt;
            if (tick > 0f) return;
            // Each pass adds a fixed 2 s to every timer, no matter how large dt was, so timing
            // stays in two-second steps.
            tick = 2f;

            // Works on a copy of the building list, since spawning and destroying objects during
            // the loop could change AnnoBuilding.All.
            AnnoBuilding[] all = AnnoBuilding.All.ToArray();
            for (int i = 0; i < all.Length; i++)
            {
                AnnoBuilding b = all[i];
                // Only the owner of a building runs its regrowth, so two machines do not both
                // spawn for the same building.
                if (b == null || !b.Valid || !b.NV.IsOwner()) continue;
                Rule rule = Rules.FirstOrDefault(r => r.Job == b.Def.Job);
                if (rule == null) continue;

                int id = b.GetInstanceID();
                float t;
                timers.TryGetValue(id, out t);
                t += 2f;
                float rich = Richness(b);
                bool boost = rule.Job == Job.Holz && ForagerNear(b.transform.position);
                // Hunting intervals are stretched or shrunk by how free the building's hunting
                // grounds are.
                float huntMult = rule.Job == Job.Jagd ? HuntGrounds.SpawnMult(HuntGrounds.Of(b).Free) : 1f;
                // The effective wait is Interval × 0.5 if a gatherer is near a Holz building × the
                // hunt factor ÷ the level factor. For example, Holz at r = 15 with boost needs 7.5
                // s, so it fires on the fourth tick, at 8 s.
                if (t < Interval(rule.Job, rich) * (boost ? 0.5f : 1f) * huntMult / Levels.Mult(b))
                {
                    timers[id] = t;
                    continue;
                }
                // The timer resets before the work runs, so a building that throws an exception
                // still waits a full interval before trying again.
                timers[id] = 0f;
                try
                {
                    if (rule.Job == Job.Holz) Forest(b, rule, boost, rich);
                    else if (rule.Job == Job.Sammeln) Gatherables(b, rich);
                    else Tick(b, rule, rich);
                }
                catch (Exception e)
                {
                    Plugin.Warn("Nachwachsen: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Asks ZNetScene.instance only on a cache miss, so it needs a loaded scene the first time
        /// each name is used.
        /// </summary>
        private static GameObject Prefab(string name)
        {
            GameObject go;
            if (prefabs.TryGetValue(name, out go)) return go;
            go = ZNetScene.instance.GetPrefab(name);
            prefabs[name] = go;
            if (go == null) Plugin.Warn("[Nachwachsen] Prefab fehlt: " + name);
            return go;
        }

        private static GameObject Spawn(string name, Vector3 p)
        {
            GameObject prefab = Prefab(name);
            if (prefab == null) return null;
            // Gives each spawned object a random yaw.
            GameObject go = UnityEngine.Object.Instantiate(prefab, p, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            ZNetView nv = go.GetComponent<ZNetView>();
            // The anno_regrow flag lets Count include these saplings among trees. Plants without
            // the flag are not counted.
            if (nv != null && nv.IsValid()) nv.GetZDO().Set("anno_regrow", true);
            Fields.Tune(go.GetComponent<Plant>());
            return go;
        }

        /// <summary>
        /// Horizontal distance only. Any Sammler building within WorkRadius + 15 of this spot
        /// doubles Holz regrowth.
        /// </summary>
        private static bool ForagerNear(Vector3 p)
        {
            float r = Plugin.WorkRadius.Value + 15f;
            return Economy.Of(BType.Sammler).Any(s => Flat(s.transform.position - p) < r);
        }

        // Foresters replant on old stumps first, otherwise on a free spot.
        private static void Forest(AnnoBuilding b, Rule r, bool boost, float rich)
        {
            Vector3 home = b.transform.position;
            float radius = Plugin.WorkRadius.Value * 0.8f;
            // Counting uses 80% of the work radius, the same area the saplings are planted in.
            int have = Count(Job.Holz, home, radius);
            int want = Target(Job.Holz, rich) + (boost ? 6 : 0);
            if (have >= want) return;

            // Plants two saplings when more than 8 are missing, otherwise one. For example, want
            // 18 and have 9 gives a deficit of 9, so two are planted.
            int n = want - have > 8 ? 2 : 1;
            List<GameObject> stumps = Stumps(home, radius);
            for (int i = 0; i < n; i++)
            {
                Vector3 spot;
                GameObject stump = null;
                // Takes stumps in random order and drops each one from the list as it is tried, so
                // neither iteration reuses it. Stumps closer than 6 m to the building, or without
                // 2.2 m of clearance, are skipped.
                while (stumps.Count > 0)
                {
                    int k = UnityEngine.Random.Range(0, stumps.Count);
                    GameObject s = stumps[k];
                    stumps.RemoveAt(k);
                    if (s == null) continue;
                    Vector3 sp = s.transform.position;
                    if (Flat(sp - home) >= 6f && SpotOk(sp, 2.2f, true))
                    {
                        stump = s;
                        break;
                    }
                }

                if (stump != null)
                {
                    spot = stump.transform.position;
                    ZNetView nv = stump.GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid())
                    {
                        // The stump is claimed before it is destroyed, so this machine is allowed
                        // to remove the networked object.
                        nv.ClaimOwnership();
                        ZNetScene.instance.Destroy(stump);
                    }
                    // The planting height is reset to the ground, since the stump's pivot may not
                    // sit on the terrain.
                    spot.y = Util.Ground(spot);
                }
                else if (!FindSpot(home, radius, 6f, 3.2f, out spot))
                {
                    // If there is neither a usable stump nor a free spot, the remaining saplings
                    // in this round are skipped as well.
                    return;
                }

                GameObject sapling = Spawn(PickPrefab(r, spot), spot);
                if (boost && sapling != null)
                {
                    Plant plant = sapling.GetComponent<Plant>();
                    if (plant != null)
                    {
                        // Boosted saplings get half the growth time. Only the spawned instance
                        // changes, not the prefab.
                        plant.m_growTime *= 0.5f;
                        plant.m_growTimeMax *= 0.5f;
                    }
                }
            }
        }

        private static List<GameObject> Stumps(Vector3 home, float radius)
        {
            var found = new HashSet<GameObject>();
            // Trigger colliders are ignored. Player-built Pieces are skipped, so only natural
            // Destructibles whose name contains "stub" count.
            foreach (Collider c in Physics.OverlapSphere(home, radius, Settler.PickMask, QueryTriggerInteraction.Ignore))
            {
                Destructible d = c.GetComponentInParent<Destructible>();
                if (d == null || d.GetComponent<Piece>() != null) continue;
                if (d.name.ToLowerInvariant().Contains("stub")) found.Add(d.gameObject);
            }
            return found.ToList();
        }

        // Gatherers: shorten respawn times and top up whatever the biome mix lacks most.
        private static void Gatherables(AnnoBuilding b, float rich)
        {
            Vector3 home = b.transform.position;
            float radius = Plugin.WorkRadius.Value;
            // The cap on pickable respawn time, in minutes. For example, rich = 20 gives 8/2 = 4,
            // kept between 3 and 8. Pickables that already respawn faster are left alone.
            float respawn = Mathf.Clamp(8f / (1f + rich / 20f), 3f, 8f);
            var counts = new Dictionary<string, int>();
            var seen = new HashSet<GameObject>();
            foreach (Collider c in Physics.OverlapSphere(home, radius, Settler.PickMask, QueryTriggerInteraction.Collide))
            {
                Pickable pk = c.GetComponentInParent<Pickable>();
                // An object with several colliders is counted once through seen. Field crops are
                // excluded completely.
                if (pk == null || IsField(pk) || !seen.Add(pk.gameObject)) continue;
                if (pk.m_respawnTimeMinutes > respawn) pk.m_respawnTimeMinutes = respawn;
                string name = Util.PrefabName(pk.gameObject);
                int have;
                counts.TryGetValue(name, out have);
                counts[name] = have + 1;
            }

            int age = Ages.Current;
            Mix[] mix = GatherMix(home, rich);
            // Pass 0 considers only Main entries. Pass 1 runs only when no Main entry is short.
            // Either pass refills just the single kind with the largest relative shortfall.
            for (int pass = 0; pass < 2; pass++)
            {
                Mix best = null;
                float lack = 0f;
                foreach (Mix m in mix)
                {
                    if (m.Age > age || m.Main != (pass == 0)) continue;
                    int have;
                    counts.TryGetValue(m.Prefab, out have);
                    if (have >= m.Min) continue;
                    // Shortfall is the missing fraction of Min. For example, 1 of 5 present gives
                    // 0.8, which is above 0.6, so two are spawned.
                    float l = 1f - (float)have / m.Min;
                    if (l > lack)
                    {
                        lack = l;
                        best = m;
                    }
                }
                if (best == null) continue;

                int n = lack > 0.6f ? 2 : 1;
                for (int i = 0; i < n; i++)
                {
                    Vector3 spot;
                    if (!FindSpot(home, radius * 0.85f, 5f, 2f, out spot))
                    {
                        if (logN++ < 20) Plugin.Log("[Nachwachsen] kein Platz fuer " + best.Prefab);
                        // A failed spot search ends the whole call, because the ground is likely
                        // full.
                        return;
                    }
                    // A missing prefab stops the loop for this kind without logging.
                    if (Spawn(best.Prefab, spot) == null) break;
                    if (logN++ < 20)
                        Plugin.Log("[Nachwachsen] Sammler: " + best.Prefab + " ("
                            + counts.Where(kv => mix.Any(m => m.Prefab == kv.Key))
                                .Select(kv => kv.Key + " " + kv.Value)
                                .Aggregate("", (x, y) => x + y + "; ") + ")");
                }
                // Returns after handling one kind, so each call tops up at most one entry of the
                // mix.
                return;
            }
        }

        private static void Tick(AnnoBuilding b, Rule r, float rich)
        {
            Vector3 home = b.transform.position;
            float radius = Plugin.WorkRadius.Value;
            Vector3 spot;
            if (r.Job == Job.Jagd)
            {
                HuntGrounds.Info info = HuntGrounds.Of(b);
                // Hunting compares living prey against a target that HuntGrounds adjusts by free
                // ground, and it picks its spot through HuntGrounds instead of FindSpot.
                if (Count(r.Job, home, radius) >= HuntGrounds.Target(Target(r.Job, rich), info.Free)) return;
                if (!HuntGrounds.PickSpot(info, out spot)) return;
                Spawn(PickPrefab(r, spot), spot);
                return;
            }
            if (Count(r.Job, home, radius) >= Target(r.Job, rich)) return;
            // Stein places rocks at least 9 m from the building with 2.5 m of clearance.
            if (!FindSpot(home, radius, 9f, 2.5f, out spot)) return;
            Spawn(PickPrefab(r, spot), spot);
        }

        /// <summary>
        /// Never throws: errors are reported through Plugin.Quiet and count as 0, which leaves
        /// Richness at its DefaultRich floor.
        /// </summary>
        public static int CountNear(Job job, Vector3 home)
        {
            try
            {
                return Count(job, home, Plugin.WorkRadius.Value);
            }
            catch (Exception e)
            {
                Plugin.Quiet(e, "Regrowth.cs:316");
                return 0;
            }
        }

        /// <summary>
        /// Horizontal distance, so height differences on slopes do not change range checks.
        /// </summary>
        private static float Flat(Vector3 v)
        {
            v.y = 0f;
            return v.magnitude;
        }

        // How many harvestable objects of the job's kind stand within the radius.
        private static int Count(Job job, Vector3 home, float radius)
        {
            if (job == Job.Jagd)
            {
                // Animals count within 1.8 times the radius and only if they are alive, not tamed,
                // and named in Settler.Prey.
                return Character.GetAllCharacters().Count(c => c != null && !c.IsDead() && !c.IsTamed()
                    && Settler.Prey.Contains(c.m_name) && Flat(c.transform.position - home) < radius * 1.8f);
            }

            var found = new HashSet<GameObject>();
            // Holz queries every layer (-1), and the other jobs use PickMask. Trigger colliders
            // are included, and the set counts each object once even when several of its colliders
            // are hit.
            foreach (Collider col in Physics.OverlapSphere(home, radius, job == Job.Holz ? -1 : Settler.PickMask, QueryTriggerInteraction.Collide))
            {
                Component hit = null;
                switch (job)
                {
                    case Job.Holz:
                        hit = col.GetComponentInParent<TreeBase>();
                        if (hit == null)
                        {
                            Plant plant = col.GetComponentInParent<Plant>();
                            // Growing saplings count only if Spawn placed them, so plants set by
                            // players do not fill the quota.
                            if (plant != null && IsRegrow(plant)) hit = plant;
                        }
                        break;
                    case Job.Stein:
                        hit = col.GetComponentInParent<MineRock5>();
                        if (hit == null) hit = col.GetComponentInParent<MineRock>();
                        if (hit == null)
                        {
                            Destructible d = col.GetComponentInParent<Destructible>();
                            // Rocks are found as MineRock5, MineRock, or any Destructible whose
                            // name contains "rock".
                            if (d != null && d.name.ToLowerInvariant().Contains("rock")) hit = d;
                        }
                        break;
                    case Job.Sammeln:
                        Pickable pk = col.GetComponentInParent<Pickable>();
                        if (pk != null && !IsField(pk)) hit = pk;
                        break;
                }
                if (hit != null) found.Add(hit.gameObject);
            }
            return found.Count;
        }

        /// <summary>
        /// True only for objects Spawn flagged.
        /// </summary>
        private static bool IsRegrow(Component c)
        {
            ZNetView nv = c.GetComponent<ZNetView>();
            return nv != null && nv.IsValid() && nv.GetZDO().GetBool("anno_regrow", false);
        }

        /// <summary>
        /// True for objects carrying the anno_field flag. Gatherables and Count use it to leave
        /// crops out.
        /// </summary>
        private static bool IsField(Component c)
        {
            ZNetView nv = c.GetComponent<ZNetView>();
            return nv != null && nv.IsValid() && nv.GetZDO().GetBool("anno_field", false);
        }

        // Random ring spot around home; the second half of the tries is less strict.
        private static bool FindSpot(Vector3 home, float radius, float minD, float clear, out Vector3 spot)
        {
            for (int i = 0; i < 28; i++)
            {
                bool strict = i < 14;
                // Random direction times a random distance between minD and 95% of the radius. Max
                // keeps that range at least 1 m wide when the radius is small.
                Vector2 off = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(minD, Mathf.Max(minD + 1f, radius * 0.95f));
                Vector3 p = home + new Vector3(off.x, 0f, off.y);
                p.y = Util.Ground(p);
                spot = p;
                // The last 14 of the 28 tries accept cleared ground and cap clearance at 1.2 m.
                // For example, a 3.2 m Forest clearance drops to 1.2 m.
                if (SpotOk(p, strict ? clear : Mathf.Min(clear, 1.2f), strict)) return true;
            }
            // On failure, spot is zero, and callers must check the return value.
            spot = Vector3.zero;
            return false;
        }

        public static bool SpotOk(Vector3 p, float clear, bool strict = true)
        {
            // With no zone system, the water level is taken as 30. The spot must sit at least 0.6
            // m above it.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            if (p.y < water + 0.6f) return false;
            if (Roads.IsRoadCell(p)) return false;
            // Also checks road cells 1.6 m away along ±x and ±z, so nothing grows right at a
            // road's edge.
            for (int i = 0; i < 4; i++)
            {
                float dx = i == 0 ? 1.6f : i == 1 ? -1.6f : 0f;
                float dz = i == 2 ? 1.6f : i == 3 ? -1.6f : 0f;
                if (Roads.IsRoadCell(p + new Vector3(dx, 0f, dz))) return false;
            }

            Heightmap hm = Heightmap.FindHeightmap(p);
            // Cultivated ground is always refused. Cleared ground is refused only in strict mode.
            if (hm != null && (hm.IsCultivated(p) || (strict && hm.IsCleared(p)))) return false;
            if (InField(p)) return false;

            // The probe is raised 1 m so the ground itself is less likely to be hit. Any building
            // piece, tree, rock, plant or pickable within clear metres blocks the spot.
            foreach (Collider c in Physics.OverlapSphere(p + Vector3.up, clear, -1, QueryTriggerInteraction.Ignore))
            {
                if (c.GetComponentInParent<Piece>() != null || c.GetComponentInParent<TreeBase>() != null
                    || c.GetComponentInParent<MineRock5>() != null || c.GetComponentInParent<Plant>() != null
                    || c.GetComponentInParent<Pickable>() != null)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Reads each crop building's field centre and size from its ZDO. A spot counts as in the
        /// field within 0.75 × size + 2 m horizontally, for example 8 m for a size of 8.
        /// </summary>
        public static bool InField(Vector3 p)
        {
            foreach (AnnoBuilding b in AnnoBuilding.All)
            {
                if (b == null || !b.Valid || b.Def.Crop == null) continue;
                ZDO z = b.NV.GetZDO();
                float size = z.GetFloat("anno_fs", 0f);
                // Buildings with no stored field size (0) are skipped.
                if (size <= 0f) continue;
                Vector3 centre = new Vector3(z.GetFloat("anno_fx", 0f), p.y, z.GetFloat("anno_fz", 0f));
                if (Flat(p - centre) < size * 0.75f + 2f) return true;
            }
            return false;
        }
    }
}
