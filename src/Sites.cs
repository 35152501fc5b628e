/*
 * Keeps the world's neighbouring settlements (boss camps, viking clans, traders, hostile tribes
 * and Dvergr outposts) as SiteData records in AnnoWorld.Data.Sites and runs them. Tick is the
 * per-frame entry: after Net sync, the keeper generates the sites once from world locations, and
 * from then on the slow Think pass runs every 20 s, clans are added around colonies, and
 * Materialize turns live sites into spawned characters once a second. Trade, gifts, diplomacy,
 * tribute and looting change a site's Stock, Relation and Status, while goods and coins for the
 * player travel as DeliveryData entries that Deliveries pays out once a second. Spawned characters
 * are tracked per site id and tagged with a SiteUnit component and ZDO keys, which the death hook,
 * hostility and boss shielding read back. Reset clears the tracked characters and timers when a
 * new world starts.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>
    /// The neighbours: bosses, viking clans, traders, hostile tribes (and, in the
    /// Mistlands, Dvergr outposts). Diplomacy with the clans, trade with everyone,
    /// war when they attack or when you want to loot them.
    /// </summary>
    public static class Sites
    {
        /// <summary>
        /// Kind codes stored in SiteData.Kind; they also index KindNames directly, so the order of
        /// both must match.
        /// </summary>
        public const int Boss = 0, Clan = 1, Trader = 2, Tribe = 3, Dvergr = 4;
        /// <summary>
        /// Read as KindNames[s.Kind] in Discover and in the generation log, so each kind code needs
        /// an entry here or those lookups throw.
        /// </summary>
        public static readonly string[] KindNames = { "Boss Camp", "Viking Clan", "Trader", "Hostile Tribe", "Dvergr Outpost" };

        /// <summary>
        /// Values of SiteData.Status. KindColor treats any status of StAgreement or higher as
        /// friendly, so StTributary (3) shows in the same colour as an agreement.
        /// </summary>
        public const int StWar = -1, StNeutral = 0, StAgreement = 1, StAlliance = 2, StTributary = 3;
        /// <summary>
        /// Personality codes; NewClan picks a random one with rnd.Next(3), so they must stay 0 to
        /// 2, and PersonalityNames is indexed by them.
        /// </summary>
        public const int PTrader = 0, PWarrior = 1, PBuilder = 2;
        public static readonly string[] PersonalityNames = { "Merchants", "Warriors", "Builders" };

        // ---------- the world's bosses, tribes and clans
        public static readonly string[] BossLoc = { "Eikthyrnir", "GDKing", "Bonemass", "Dragonqueen", "GoblinKing", "Mistlands_DvergrBossEntrance1", "FaderLocation" };
        /// <summary>
        /// BossLoc, BossPrefab, BossCampName, BossGuards and BossLoot are parallel arrays indexed
        /// by SiteData.Boss, so all five must keep the same length and order.
        /// </summary>
        public static readonly string[] BossPrefab = { "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen", "Fader" };
        /// <summary>
        /// Display names of the camps, same index as BossLoc.
        /// </summary>
        public static readonly string[] BossCampName = { "Eikthyr's Grove", "The Elder's Root Fortress", "Bonemass' Sunken Crypt", "Moder's Eyrie", "Yagluth's Fuling Hold", "The Queen's Infested Citadel", "Fader's Ash Fortress" };

        /// <summary>
        /// Each entry is "Prefab:count" and is read by Parse; generation writes the count into both
        /// Garrison and GarrisonMax, so a camp starts at full strength.
        /// </summary>
        static readonly string[][] BossGuards =
        {
            new[] { "Neck:4", "Boar:3", "Greyling:4" },
            new[] { "Greydwarf:6", "Greydwarf_Elite:3", "Greydwarf_Shaman:2", "Troll:1" },
            new[] { "Draugr:5", "Draugr_Elite:2", "Skeleton:4", "Blob:3" },
            new[] { "Hatchling:4", "Wolf:4", "Fenring:2" },
            new[] { "Goblin:8", "GoblinBrute:3", "GoblinShaman:2" },
            new[] { "Seeker:6", "SeekerBrute:2", "Tick:4" },
            new[] { "Charred_Melee:6", "Charred_Archer:4", "Morgen:1" },
        };

        /// <summary>
        /// Extra goods that Loot sends home from a boss camp on top of its share of the camp's
        /// stock.
        /// </summary>
        static readonly string[][] BossLoot =
        {
            new[] { "TrophyEikthyr:1", "HardAntler:3" },
            new[] { "TrophyTheElder:1", "CryptKey:1" },
            new[] { "TrophyBonemass:1", "Wishbone:1" },
            new[] { "TrophyDragonQueen:1", "DragonTear:5" },
            new[] { "TrophyGoblinKing:1", "YagluthDrop:3" },
            new[] { "TrophySeekerQueen:1", "QueenDrop:1" },
            new[] { "TrophyFader:1", "FaderDrop:1" },
        };

        /// <summary>
        /// One hostile tribe type, found in the world by a substring of the location name.
        /// </summary>
        class TribeType
        {
            /// <summary>
            /// Matched against the lowercased location name with Contains, so it must itself be
            /// lowercase.
            /// </summary>
            public string Pattern;
            public string Name;
            public string Biome;
            /// <summary>
            /// Starting warband, written into both Garrison and GarrisonMax.
            /// </summary>
            public string[] Units;
            /// <summary>
            /// Starting stock that a raid on the camp can loot.
            /// </summary>
            public string[] Loot;
        }

        /// <summary>
        /// Generate takes up to four greydwarf camps and up to two of each other type, each time
        /// the ones nearest home.
        /// </summary>
        static readonly TribeType[] Tribes =
        {
            new TribeType { Pattern = "greydwarf_camp", Name = "Greydwarf Camp", Biome = "BlackForest",
                            Units = new[] { "Greydwarf:4", "Greydwarf_Elite:1", "Greydwarf_Shaman:1" },
                            Loot = new[] { "Resin:20", "GreydwarfEye:8", "Stone:30", "Wood:30" } },
            new TribeType { Pattern = "goblincamp", Name = "Fuling Village", Biome = "Plains",
                            Units = new[] { "Goblin:6", "GoblinBrute:2", "GoblinShaman:1" },
                            Loot = new[] { "BlackMetalScrap:15", "Flax:20", "Coins:120" } },
            new TribeType { Pattern = "swamphut", Name = "Draugr Village", Biome = "Swamp",
                            Units = new[] { "Draugr:4", "Draugr_Elite:1", "Skeleton:2" },
                            Loot = new[] { "Iron:6", "Coins:60", "Entrails:15" } },
            new TribeType { Pattern = "drakenest", Name = "Drake Nest", Biome = "Mountain",
                            Units = new[] { "Hatchling:3" },
                            Loot = new[] { "FreezeGland:6", "Crystal:5" } },
        };

        /// <summary>
        /// Substrings of any Dvergr location; generation keeps the three matches nearest home,
        /// whatever their kind.
        /// </summary>
        static readonly string[] DvergrPatterns = { "mistlands_excavation", "mistlands_guardtower", "mistlands_harbour", "mistlands_dvergrtownentrance" };
        /// <summary>
        /// Only written into GarrisonMax, so an outpost has no guards until Materialize sees it
        /// attacked and fills Garrison from this maximum.
        /// </summary>
        static readonly string[] DvergrUnits = { "Dverger:4", "DvergerMage:2" };

        /// <summary>
        /// ClanNames and Leaders are parallel: the index of a clan's name picks its leader, and the
        /// set of used indexes keeps names unique, so there can be at most twelve clans.
        /// </summary>
        static readonly string[] ClanNames = { "Ravnsvik", "Ulfheim", "Bjornstad", "Skjoldvik", "Gunnarsby", "Torvik", "Hrafnholt", "Sigrund", "Eiriksfjord", "Haukadal", "Ormsvik", "Jarnberg" };
        static readonly string[] Leaders = { "Jarl Hakon", "Jarl Sigrid", "Jarl Ragnvald", "Jarl Astrid", "Jarl Thorkel", "Jarl Gudrun", "Jarl Ulf", "Jarl Ingrid", "Jarl Bjarni", "Jarl Freydis", "Jarl Orm", "Jarl Halla" };

        static readonly string[] AgeIGoods = { "Wood", "Stone", "Flint", "Resin", "Honey", "Raspberry", "Mushroom", "DeerHide", "LeatherScraps", "RawMeat", "Feathers", "CookedMeat" };
        /// <summary>
        /// When a clan reaches tier 2 it adds two of these to what it makes, each starting with a
        /// stock of 10.
        /// </summary>
        static readonly string[] AgeIIGoods = { "Copper", "Tin", "Coal", "Bronze", "MeadHealthMinor", "Blueberries", "Thistle", "TrollHide", "FineWood", "Carrot" };

        /// <summary>
        /// Base value of an item in coins; Worth returns 5 for anything not listed, and both trade
        /// prices scale from this value.
        /// </summary>
        static readonly Dictionary<string, float> Value = new Dictionary<string, float>
        {
            { "Wood", 1f }, { "Stone", 1f }, { "Flint", 2f }, { "Resin", 2f }, { "Raspberry", 1f }, { "Blueberries", 2f },
            { "Mushroom", 2f }, { "Honey", 4f }, { "RawMeat", 3f }, { "DeerMeat", 3f }, { "CookedMeat", 5f }, { "CookedDeerMeat", 5f },
            { "LeatherScraps", 2f }, { "DeerHide", 4f }, { "Feathers", 2f }, { "Carrot", 3f }, { "MeadHealthMinor", 12f }, { "Coal", 3f },
            { "Copper", 8f }, { "Tin", 8f }, { "Bronze", 20f }, { "Barley", 3f }, { "BarleyFlour", 5f }, { "Bread", 10f },
            { "SpearFlint", 15f }, { "ShieldWood", 12f }, { "TrophyDeer", 15f }, { "Thistle", 3f }, { "GreydwarfEye", 4f }, { "BoneFragments", 2f },
            { "TrollHide", 15f }, { "FineWood", 3f }, { "Amber", 30f }, { "Ruby", 40f }, { "AmberPearl", 50f }, { "SurtlingCore", 20f },
            { "Iron", 25f }, { "Silver", 40f }, { "BlackMetal", 60f }, { "Sap", 15f }, { "Softtissue", 20f }, { "CarrotSeeds", 3f },
            { "TurnipSeeds", 5f }, { "BarleySeeds", 6f }, { "AncientSeed", 20f }, { "HardAntler", 25f }, { "QueenBee", 40f }, { "Chain", 30f },
            { "ElderBark", 6f }, { "Guck", 8f }, { "Entrails", 3f }, { "Flax", 6f }, { "LinenThread", 12f }, { "FishCooked", 5f },
            { "IronScrap", 10f }, { "SilverOre", 15f }, { "SilverNecklace", 90f }, { "WitheredBone", 8f }, { "Ooze", 4f }, { "Crystal", 12f },
            { "JuteRed", 8f }, { "WolfHairBundle", 6f }, { "WolfClaw", 8f }, { "BlackCore", 60f }, { "Carapace", 15f }, { "Mandible", 15f },
            { "RoyalJelly", 10f }, { "SwordIron", 60f }, { "ShieldBanded", 45f }, { "SwordSilver", 120f }, { "ShieldSilver", 90f },
        };

        /// <summary>
        /// Fighting power of one unit of a prefab, summed per garrison by Strength; prefabs not
        /// listed count 10, and AnnoViking is priced separately by tier.
        /// </summary>
        static readonly Dictionary<string, float> Power = new Dictionary<string, float>
        {
            { "Neck", 3f }, { "Boar", 4f }, { "Greyling", 3f }, { "Eikthyr", 70f }, { "Greydwarf", 6f }, { "Greydwarf_Elite", 15f },
            { "Greydwarf_Shaman", 8f }, { "Troll", 45f }, { "gd_king", 180f }, { "Draugr", 18f }, { "Draugr_Elite", 35f }, { "Skeleton", 10f },
            { "Blob", 12f }, { "Bonemass", 350f }, { "Goblin", 30f }, { "GoblinBrute", 70f }, { "GoblinShaman", 30f }, { "Hatchling", 30f },
            { "Wolf", 25f }, { "Fenring", 50f }, { "Dragon", 600f }, { "GoblinKing", 900f }, { "Seeker", 60f }, { "SeekerBrute", 150f },
            { "Tick", 15f }, { "SeekerQueen", 1600f }, { "Charred_Melee", 100f }, { "Charred_Archer", 80f }, { "Morgen", 300f }, { "Fader", 3200f },
            { "Dverger", 50f }, { "DvergerMage", 70f },
        };

        // ---------- values (base stock prices)
        public static float Worth(string item) => Value.TryGetValue(item, out var v) ? v : 5f;

        /// <summary>
        /// Clan vikings scale with the site's tier: tier 1 gives 12 and tier 3 gives 36. Strength
        /// passes the tier for every unit, but only AnnoViking uses it.
        /// </summary>
        public static float UnitPower(string prefab, int tier = 1)
        {
            if (prefab == "AnnoViking") return 12f * Mathf.Max(1, tier);
            return Power.TryGetValue(prefab, out var v) ? v : 10f;
        }

        // ---------- data access
        public static List<SiteData> All => AnnoWorld.Data.Sites;

        /// <summary>
        /// Returns null when no site has the id, for example From = 0 on a delivery without a
        /// source; callers check for null.
        /// </summary>
        public static SiteData Get(int id) => All.FirstOrDefault(s => s.Id == id);

        /// <summary>
        /// Builds the stored world position; generation fills the height from terrain when it was
        /// zero.
        /// </summary>
        public static Vector3 Pos(SiteData s) => new Vector3(s.X, s.Y, s.Z);

        /// <summary>
        /// Starts a new world's timing: generation is tried 3 s after the first tick, the AI after
        /// 5 s. Only the dictionaries of tracked characters are cleared; the characters themselves
        /// are not destroyed here.
        /// </summary>
        public static void Reset()
        {
            spawned.Clear();
            liveSince.Clear();
            aiT = 5f;
            genT = 3f;
            Net.Reset();
            LocQuery.Reset();
        }

        /// <summary>
        /// Countdown between generation attempts on the keeper; it is reset to 5 s before each try,
        /// so a try that finds no locations yet is repeated five seconds later.
        /// </summary>
        static float genT;

        /// <summary>
        /// Called every frame with dt in seconds; each sub-step catches its own exceptions so one
        /// failing part does not stop the others.
        /// </summary>
        public static void Tick(float dt)
        {
            // Nothing runs until the world data is loaded, the zone system exists and there is a
            // local player.
            if (!AnnoWorld.Loaded || ZoneSystem.instance == null || Player.m_localPlayer == null) return;
            try { Net.Tick(dt); } catch (System.Exception e) { Plugin.Warn("[MP] Lager-Sync: " + e.Message); }
            // Until SitesMade is set, only generation runs; Think, clan creation and materializing
            // wait for the site list.
            if (!AnnoWorld.Data.SitesMade)
            {
                if (!Net.IsKeeper) return;   // they come from the keeper; a guest waits until they arrive
                genT -= dt;
                // Generate returns early while world locations are not known, so this retry loop
                // is what brings the sites in eventually.
                if (genT <= 0f) { genT = 5f; try { Generate(); } catch (System.Exception e) { Plugin.Warn("Siedlungen erzeugen: " + e); } }
                return;
            }
            aiT -= dt;
            // Think is called with a fixed step of 20, so all timers inside it (RespawnT,
            // TributeT, WarT, RaidT) advance in 20 s steps; a 60 s tribute timer fires on every
            // third call.
            if (aiT <= 0f) { aiT = 20f; try { Think(20f); } catch (System.Exception e) { Plugin.Warn("Siedlungs-KI: " + e); } }
            // Only the keeper adds clans around colonies, so the site list is not extended by two
            // players at once.
            if (Net.IsKeeper)
                try { ClansForColonies(dt); } catch (System.Exception e) { Plugin.Warn("Clans anlegen: " + e.Message); }
            liveT -= dt;
            // Materialize runs once a second; liveT starts at zero, so the first run happens on
            // the first tick after generation.
            if (liveT <= 0f) { liveT = 1f; try { Materialize(); } catch (System.Exception e) { Plugin.Warn("Siedlungen laden: " + e); } }
        }

        // ---------- generation once per world
        static List<KeyValuePair<string, Vector3>> WorldLocations()
        {
            // Returns null to mean "not ready yet, try again", never an empty list for that case.
            var zs = ZoneSystem.instance;
            // locations not generated yet: leave it for now
            if (zs.m_locationInstances != null && zs.m_locationInstances.Count > 0)
            {
                // If reading LocationsGenerated throws, the exception is logged quietly and the
                // list is used as it stands.
                try { if (!zs.LocationsGenerated) return null; } catch (System.Exception e) { Plugin.Quiet(e, "Sites.cs:119"); }
                // Each pair is the location's prefab name (or its name, or "" when both are null)
                // and its position; entries without a location are skipped.
                return zs.m_locationInstances.Values.Where(li => li.m_location != null)
                    .Select(li => new KeyValuePair<string, Vector3>(li.m_location.m_prefabName ?? li.m_location.m_name ?? "", li.m_position)).ToList();
            }
            // no local location list: in multiplayer, ask for the wanted ones
            if (!Col.Multi) return null;
            // The first call only starts the query around home with WantedLocation as filter and
            // returns null; later calls wait for it to settle.
            if (!LocQuery.Started) { LocQuery.Start(AnnoWorld.Home, WantedLocation); return null; }
            if (!LocQuery.Settled) return null;
            return LocQuery.Found.ToList();
        }

        /// <summary>
        /// Filter for the multiplayer location query: boss locations by exact name ignoring case,
        /// the three trader camps by lowercased name, and tribe and Dvergr locations by substring.
        /// </summary>
        static bool WantedLocation(string n)
        {
            var low = (n ?? "").ToLowerInvariant();
            // Compares the original name with case ignored, so a null name never matches a boss.
            if (BossLoc.Any(b => string.Equals(b, n, System.StringComparison.OrdinalIgnoreCase))) return true;
            if (low == "vendor_blackforest" || low == "hildir_camp" || low == "bogwitch_camp") return true;
            if (Tribes.Any(t => low.Contains(t.Pattern))) return true;
            return DvergrPatterns.Any(d => low.Contains(d));
        }

        /// <summary>
        /// Builds every site of the world once, always taking the instances nearest home. It adds
        /// bosses, traders, tribes and Dvergr outposts from locations, then four clans on free
        /// ground, then sets SitesMade and saves; while locations are missing it returns without
        /// marking anything.
        /// </summary>
        static void Generate()
        {
            var locs = WorldLocations();
            if (locs == null) return;
            Vector3 home = AnnoWorld.Home;
            // Seeded from the home position and the world seed so the same world and home produce
            // the same clans and timers; for home (100, 200) the first part is 1300 + 1400 = 2700,
            // which is then XORed with the world seed.
            var rnd = new System.Random((int)(AnnoWorld.Data.HomeX * 13 + AnnoWorld.Data.HomeZ * 7)
                                        ^ (WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 1));

            // distance from home and name of a location
            float Dist(KeyValuePair<string, Vector3> li) { var d = new Vector2(li.Value.x - home.x, li.Value.z - home.z); return d.magnitude; }
            // Null keys become "" so the case-insensitive comparisons and Contains calls below
            // work.
            string Name(KeyValuePair<string, Vector3> li) => li.Key ?? "";

            // ---------- bosses
            for (int b = 0; b < BossLoc.Length; b++)
            {
                // Takes the instance of this boss location nearest home, ignoring case.
                var found = locs.Where(x => string.Equals(Name(x), BossLoc[b], System.StringComparison.OrdinalIgnoreCase))
                                .OrderBy(Dist).FirstOrDefault();
                // FirstOrDefault on no match gives a default pair whose Key is null, which marks
                // "not in this world".
                if (found.Key == null) continue;
                var s = NewSite(Boss, BossCampName[b], found.Value, BossLoc[b]);
                s.Boss = b;
                // Guards are written into both the current and the maximum garrison.
                foreach (var kv in BossGuards[b]) { var p = Parse(kv); AnnoWorld.Set(s.Garrison, p.K, p.V); AnnoWorld.Set(s.GarrisonMax, p.K, p.V); }
                // Boss camps start at the lowest relation and at war; StatusName and Hostile treat
                // them as hostile by kind in any case.
                s.Relation = -100f;
                s.Status = StWar;
            }

            // ---------- traders, clans, tribes, dvergr
            var neutral = new[] { ("Vendor_BlackForest", "Haldor's Camp"), ("Hildir_camp", "Hildir's Camp"), ("BogWitch_Camp", "The Bog Witch's Hut") };
            // Each of the three trader camps is placed at most once, at its nearest instance.
            foreach (var (loc, nm) in neutral)
            {
                var found = locs.Where(x => string.Equals(Name(x), loc, System.StringComparison.OrdinalIgnoreCase)).OrderBy(Dist).FirstOrDefault();
                if (found.Key == null) continue;
                var s = NewSite(Trader, nm, found.Value, loc);
                // Traders start friendly at 20 and never need a relation check to trade.
                s.Relation = 20f;
                s.Pop = 1;
                // Fills what the trader sells and wants, from its location name.
                TraderGoods(s);
            }

            foreach (var tt in Tribes)
            {
                // Greydwarf camps get up to four sites, every other tribe up to two.
                var cnt = tt.Pattern == "greydwarf_camp" ? 4 : 2;   // greydwarf camps are thick with the forest
                var found = locs.Where(x => Name(x).ToLowerInvariant().Contains(tt.Pattern)).OrderBy(Dist).Take(cnt);
                foreach (var li in found)
                {
                    var s = NewSite(Tribe, tt.Name, li.Value, Name(li));
                    foreach (var kv in tt.Units) { var p = Parse(kv); AnnoWorld.Set(s.Garrison, p.K, p.V); AnnoWorld.Set(s.GarrisonMax, p.K, p.V); }
                    foreach (var kv in tt.Loot) { var p = Parse(kv); AnnoWorld.Set(s.Stock, p.K, p.V); }
                    s.Relation = -100f;
                    s.Status = StWar;
                    // The first tribe raid comes between 600 and 1500 s, and TribeRaid also waits
                    // for the world clock to pass 2700 s.
                    s.RaidT = 600f + (float)rnd.NextDouble() * 900f;
                }
            }

            // Up to three outposts in total across all Dvergr location kinds, nearest home first.
            var dv = locs.Where(x => DvergrPatterns.Any(p => Name(x).ToLowerInvariant().Contains(p))).OrderBy(Dist).Take(3);
            foreach (var li in dv)
            {
                var s = NewSite(Dvergr, "Dvergr Outpost", li.Value, Name(li));
                // Guards go only into GarrisonMax, so the outpost shows no units until attacked.
                foreach (var kv in DvergrUnits) { var p = Parse(kv); AnnoWorld.Set(s.GarrisonMax, p.K, p.V); }
                s.Relation = 0f;
                s.Pop = 8;
                // Each of the five goods starts with 20 to 49 units.
                foreach (var k in new[] { ("Iron", 20 + rnd.Next(30)), ("Copper", 20 + rnd.Next(30)), ("Softtissue", 20 + rnd.Next(30)), ("Sap", 20 + rnd.Next(30)), ("BlackMetal", 20 + rnd.Next(30)) })
                    AnnoWorld.Set(s.Stock, k.Item1, k.Item2);
                s.Makes.AddRange(new[] { "Iron", "Softtissue", "Sap" });
                s.Wants.AddRange(new[] { "MeadHealthMinor", "Bread", "CookedMeat", "Coal" });
            }

            // Four clans around home, placed by random angle and distance with terrain checks.
            MakeClans(home, rnd, 4);

            // Set only after everything above succeeded; a thrown exception leaves it false, so
            // Tick tries again.
            AnnoWorld.Data.SitesMade = true;
            Plugin.Log("[Siedlungen] " + All.Count + " erzeugt: " + string.Join(", ", All.Select(x => x.Name + " (" + KindNames[x.Kind] + ", " + Mathf.RoundToInt((Pos(x) - home).magnitude) + " m)").ToArray()));
            AnnoWorld.Save();
        }

        /// <summary>
        /// Places up to want clans around a point, trying at most 500 random spots 350 to 1200 m
        /// away, and returns how many it made. It stops early once all twelve clan names are in
        /// use.
        /// </summary>
        static int MakeClans(Vector3 home, System.Random rnd, int want)
        {
            // Indexes of clan names already taken by existing clans; names not in ClanNames are
            // left out.
            var used = new HashSet<int>(All.Where(o => o.Kind == Clan).Select(o => System.Array.IndexOf(ClanNames, o.Name)).Where(i => i >= 0));
            int made = 0;
            for (int tries = 0; tries < 500 && made < want && used.Count < ClanNames.Length; tries++)
            {
                float ang = (float)rnd.NextDouble() * Mathf.PI * 2f;
                // Distance from the centre is uniform between 350 and 1200 m.
                float dist = 350f + (float)rnd.NextDouble() * 850f;
                var p = home + new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * dist;
                // Only the last wanted clan may sit in the Black Forest; after 300 failed tries
                // the slope tolerance loosens from 5 m to 9 m. With want 4, the clan made when
                // made is 3 may use forest.
                if (!GoodClanSpot(p, made == want - 1, tries < 300 ? 5f : 9f)) continue;
                // New clans keep at least 260 m from every existing site, including ones made
                // earlier in this loop, since NewSite adds them to All at once.
                if (All.Any(o => (Pos(o) - p).magnitude < 260f)) continue;
                // Stays clear of any peer colony with buildings by its radius plus 250 m.
                if (Peers.All.Values.Any(i => i.Buildings > 0 &&
                        new Vector2(i.X - p.x, i.Z - p.z).magnitude < i.Radius + 250f)) continue;
                NewClan(p, rnd, used, -1);
                made++;
            }
            return made;
        }

        /// <summary>One clan: name, leader, personality, goods, garrison.</summary>
        static SiteData NewClan(Vector3 p, System.Random rnd, HashSet<int> used, int personality)
        {
            // Draws until it hits an unused name index; callers check used.Count against
            // ClanNames.Length first, since with all twelve names taken this loop could not
            // finish.
            int ni; do { ni = rnd.Next(ClanNames.Length); } while (used.Contains(ni));
            used.Add(ni);
            var s = NewSite(Clan, ClanNames[ni], p, "");
            // The leader shares the name's index, so each clan name always comes with the same
            // jarl.
            s.Leader = Leaders[ni];
            // A personality of -1 means pick one at random.
            s.Personality = personality >= 0 ? personality : rnd.Next(3);
            s.Banner = 1 + rnd.Next(10);
            // Seed is between 1 and int.MaxValue - 1, since Next excludes its upper bound.
            s.Seed = rnd.Next(1, int.MaxValue);
            // Population starts at 6 to 11.
            s.Pop = 6 + rnd.Next(6);
            // Starting relation equals the target that ThinkClanOwn later pulls the relation
            // towards for this personality.
            s.Relation = s.Personality == PTrader ? 15f : s.Personality == PWarrior ? -15f : 0f;
            // Shuffles by random keys and keeps three goods the clan makes.
            var goods = AgeIGoods.OrderBy(_ => rnd.Next()).Take(3).ToList();
            s.Makes.AddRange(goods);
            // Wants come only from goods the clan does not make, so the two lists never overlap.
            s.Wants.AddRange(AgeIGoods.Where(g => !goods.Contains(g)).OrderBy(_ => rnd.Next()).Take(3));
            // Made goods start at 30 to 69, wanted goods at 0 to 7, coins at 150 to 349.
            foreach (var g in goods) AnnoWorld.Set(s.Stock, g, 30 + rnd.Next(40));
            foreach (var w in s.Wants) AnnoWorld.Set(s.Stock, w, rnd.Next(8));
            AnnoWorld.Set(s.Stock, "Coins", 150 + rnd.Next(200));

            // The garrison and the house count both follow Pop, so they are set after it.
            ClanGarrison(s);
            s.Houses = HousesFor(s);
            return s;
        }

        /// <summary>
        /// Seafaring clans on the coast near home: at most two near a port, each on a shore spot
        /// away from other sites and from other colonies; the first one is a merchant clan.
        /// </summary>
        public static int SeaClans(Vector3 home)
        {
            // Counts clans and traders already within 500 m of a port; with two or more no sea
            // clan is added.
            int have = All.Count(o => (o.Kind == Clan || o.Kind == Trader) && Coast.PortDistance(o) < 500f);
            // With one such site already present, want becomes 1.
            int want = Mathf.Clamp(2 - have, 0, 2);   // at most a couple
            if (want == 0) return 0;
            // Mixes home and world seed with factors swapped compared to Generate, so this draw
            // differs from the home clans' draw.
            var rnd = new System.Random((int)(home.x * 7 + home.z * 13) ^ (int)(WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 3));
            var used = new HashSet<int>(All.Where(o => o.Kind == Clan).Select(o => System.Array.IndexOf(ClanNames, o.Name)).Where(i => i >= 0));
            // Candidate shore spots 380 to 1700 m from home, taken in a shuffled order.
            var spots = Coast.ShoreSpots(home, 380f, 1700f).OrderBy(_ => rnd.Next()).ToList();
            int made = 0;
            var fresh = new List<SiteData>();
            foreach (var p in spots)
            {
                if (made >= want) break;
                // A spot needs a free name, a flat dry meadow or forest patch, 320 m from every
                // site and clearance from peer colonies; the first clan made is always a merchant
                // clan.
                if (used.Count < ClanNames.Length && ShoreClanSpot(p)
                    && !All.Any(o => (Pos(o) - p).magnitude < 320f)
                    && !Peers.All.Values.Any(i => i.Buildings > 0 && new Vector2(i.X - p.x, i.Z - p.z).magnitude < i.Radius + 250f))
                { var s = NewClan(p, rnd, used, made == 0 ? PTrader : -1); fresh.Add(s); made++; }
            }
            // Logging, discovery, notification and saving happen only when at least one clan was
            // added.
            if (made > 0)
            {
                Plugin.Log("[Siedlungen] " + made + " Seefahrer-Clans an der Kueste angelegt: " + string.Join(", ", fresh.Select(x => x.Name + " " + Mathf.RoundToInt((Pos(x) - home).magnitude) + " m").ToArray()));
                // the first one is discovered right away
                var first = fresh[0];
                // Discovering marks it scouted, adds knowledge and reveals the fog around it.
                Discover(first);
                AnnoMode.Notify("Seafarers from " + first.Name + " sailed into your harbor – they want to trade", "Open", () => AnnoMode.OpenSite(first.Id));
                AnnoWorld.Save();
            }
            return made;
        }

        /// <summary>Meadows or Black Forest, dry ground and fairly flat within 36 m.</summary>
        static bool ShoreClanSpot(Vector3 p)
        {
            var wg = WorldGenerator.instance;
            if (wg == null) return false;
            Heightmap.Biome b = wg.GetBiome(p);
            if (b != Heightmap.Biome.Meadows && b != Heightmap.Biome.BlackForest) return false;
            float water = AnnoWorld.Water;
            float lo = float.MaxValue, hi = float.MinValue;
            // Samples 12 directions 30 degrees apart at 0, 12, 24 and 36 m; the lowest sample must
            // be more than 1 m above water and the spread under 6 m.
            for (int k = 0; k < 12; k++)
            {
                float a = k * Mathf.PI / 6f;
                for (float d = 0f; d <= 36f; d += 12f)
                {
                    float g = wg.GetHeight(p.x + Mathf.Cos(a) * d, p.z + Mathf.Sin(a) * d);
                    lo = Mathf.Min(lo, g); hi = Mathf.Max(hi, g);
                }
            }
            return lo > water + 1f && hi - lo < 6f;
        }

        /// <summary>
        /// Starts at zero, so the first check happens on the first keeper tick after generation.
        /// </summary>
        static float clanCheckT;

        /// <summary>Once a minute: my colony and every peer colony with at least three buildings
        /// get clans around them when there is none within 1300 m.</summary>
        static void ClansForColonies(float dt)
        {
            clanCheckT -= dt;
            if (clanCheckT > 0f) return;
            clanCheckT = 60f;
            var bases = new List<KeyValuePair<long, Vector3>>();
            // My colony counts only once it has a warehouse; peer colonies need at least three
            // buildings.
            if (Economy.HasWarehouse) bases.Add(new KeyValuePair<long, Vector3>(Col.Me, AnnoWorld.Home));
            foreach (var i in Peers.All.Values)
                if (i.Buildings >= 3) bases.Add(new KeyValuePair<long, Vector3>(i.Colony, i.Home));
            foreach (var kv in bases)
            {
                // Any clan within 1300 m of a base means that base is already served.
                if (All.Any(o => o.Kind == Clan && (Pos(o) - kv.Value).magnitude < 1300f)) continue;
                // The colony id's high and low 32 bits are folded together and XORed with the
                // world seed, so each colony draws its own fixed sequence; up to three clans per
                // base.
                int made = MakeClans(kv.Value, new System.Random((int)(kv.Key ^ (kv.Key >> 32)) ^ (int)(WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 1)), 3);
                if (made > 0) { Plugin.Log("[Siedlungen] " + made + " Clans bei " + Peers.NameOf(kv.Key) + " angelegt"); AnnoWorld.Save(); }
            }
        }

        /// <summary>A good viking clan spot: meadows (or Black Forest when allowed), dry ground
        /// and no more height difference than the tolerance within 44 m.</summary>
        static bool GoodClanSpot(Vector3 p, bool forest, float tol = 5f)
        {
            // Samples 16 directions 22.5 degrees apart at 0, 22 and 44 m; the ground must stay
            // more than 1.2 m above water and the height spread below tol.
            var wg = WorldGenerator.instance;
            if (wg == null) return false;
            var b = wg.GetBiome(p);
            // Meadows always pass; Black Forest passes only when forest is true.
            if (b != Heightmap.Biome.Meadows && (!forest || b != Heightmap.Biome.BlackForest)) return false;
            float water = AnnoWorld.Water, lo = float.MaxValue, hi = float.MinValue;
            for (int k = 0; k < 16; k++)
            {
                float a = k * Mathf.PI / 8f;
                for (float d = 0f; d <= 44f; d += 22f)
                {
                    float h = wg.GetHeight(p.x + Mathf.Cos(a) * d, p.z + Mathf.Sin(a) * d);
                    lo = Mathf.Min(lo, h); hi = Mathf.Max(hi, h);
                }
            }
            return lo > water + 1.2f && hi - lo < tol;
        }

        // ---------- new site
        static SiteData NewSite(int kind, string name, Vector3 p, string loc)
        {
            // Every site gets a fresh id and is added to All at once, which later placement checks
            // rely on.
            var s = new SiteData { Id = AnnoWorld.NewId(), Kind = kind, Name = name, X = p.x, Y = p.y, Z = p.z, Loc = loc };
            // Biome is stored as its enum name; if reading it fails the field is left unset.
            try { if (WorldGenerator.instance != null) s.Biome = WorldGenerator.instance.GetBiome(p).ToString(); } catch (System.Exception e) { Plugin.Quiet(e, "Sites.cs:334"); }
            // A height of exactly zero is taken as unknown and replaced by the terrain height at
            // that point.
            if (s.Y == 0f) s.Y = AnnoWorld.Height(p);
            All.Add(s);
            return s;
        }

        /// <summary>
        /// Splits "Name:count"; a string without a colon or with a non-numeric count throws.
        /// </summary>
        static KV Parse(string s)
        {
            var a = s.Split(':');
            return new KV(a[0], int.Parse(a[1]));
        }

        static void TraderGoods(SiteData s)
        {
            // Seeded by the site id, so a trader's starting stock amounts depend only on its id.
            var rnd = new System.Random(s.Id * 31);
            string[] sells, wants;
            // The lowercased location name picks the goods list.
            switch (s.Loc.ToLowerInvariant())
            {
                case "vendor_blackforest":
                    sells = new[] { "CarrotSeeds", "TurnipSeeds", "QueenBee", "MeadHealthMinor", "Coins" };
                    wants = new[] { "Amber", "Ruby", "AmberPearl", "TrophyDeer", "DeerHide", "Honey" };
                    break;
                case "hildir_camp":
                    sells = new[] { "LeatherScraps", "DeerHide", "Feathers", "Honey" };
                    wants = new[] { "Raspberry", "Mushroom", "CookedMeat", "Wood", "Flint" };
                    break;
                // Any location other than the two named ones gets the bog witch's goods.
                default:   // bog witch
                    sells = new[] { "Guck", "Entrails", "BarleySeeds", "Thistle" };
                    wants = new[] { "Mushroom", "Honey", "Bread", "Carrot" };
                    break;
            }
            // Coins are not added to Makes; each good it sells starts with 10 to 29 units.
            foreach (var it in sells) if (it != "Coins") { s.Makes.Add(it); AnnoWorld.Set(s.Stock, it, 10 + rnd.Next(20)); }
            s.Wants.AddRange(wants);
            // Traders hold 1000 coins, and Sell never checks a trader's coffers.
            AnnoWorld.Set(s.Stock, "Coins", 1000);
        }

        /// <summary>Clan warriors are ordinary vikings with a shield; their number follows the clan's size and wealth.</summary>
        static void ClanGarrison(SiteData s)
        {
            // For Pop 10 and a warrior clan: 2 + 2 + 2 = 6 warriors; the result stays between 2
            // and 12.
            int n = Mathf.Clamp(2 + s.Pop / 5 + (s.Personality == PWarrior ? 2 : 0), 2, 12);
            // On the first call the current garrison is set to the full count; afterwards it is
            // only cut down when above the new maximum, and losses are refilled slowly by
            // ThinkClan.
            bool add = AnnoWorld.Get(s.GarrisonMax, "AnnoViking") == 0;
            AnnoWorld.Set(s.GarrisonMax, "AnnoViking", n);
            if (add || AnnoWorld.Get(s.Garrison, "AnnoViking") > n) AnnoWorld.Set(s.Garrison, "AnnoViking", n);
        }

        // A clan's houses follow its population; its population cap follows tier and personality.
        static int HousesFor(SiteData s) => Mathf.Clamp(2 + s.Pop / 2, 3, 22);
        /// <summary>
        /// HousesFor gives Pop 6 → 5 houses and never less than 3; PopCap is 18 at tier 1, and a
        /// builder clan at tier 3 gets 18 + 24 + 6 = 48.
        /// </summary>
        static int PopCap(SiteData s) => 18 + 12 * (s.Tier - 1) + (s.Personality == PBuilder ? 6 : 0);

        // ---------- discovering
        public static void CheckDiscover(Vector3 p, float r)
        {
            // Discovers every undiscovered site within r on the ground plane, ignoring height.
            if (!AnnoWorld.Loaded) return;
            foreach (var s in All)
            {
                if (s.Discovered) continue;
                var d = new Vector2(s.X - p.x, s.Z - p.z).magnitude;
                if (d <= r) Discover(s);
            }
        }

        /// <summary>
        /// Runs once per site: the flag check makes later calls no-ops. Bosses give 30 knowledge,
        /// other sites 15, and the fog is revealed 50 m around the site.
        /// </summary>
        public static void Discover(SiteData s)
        {
            if (s.Discovered) return;
            s.Discovered = true;
            s.Scouted = true;
            AnnoWorld.Note("Discovered " + s.Name);
            Tech.AddKnowledge(s.Kind == Boss ? 30f : 15f, "discovered " + s.Name);
            AnnoMode.Notify("Discovered: " + s.Name + "  (" + KindNames[s.Kind] + ")", "Open", () => AnnoMode.OpenSite(s.Id));
            try { Fog.Reveal(Pos(s), 50f); } catch (System.Exception e) { Plugin.Quiet(e, "Sites.cs:389"); }
        }

        /// <summary>
        /// Order of checks matters: defeated non-clans are reported first, then kinds with a fixed
        /// label, and only clans and Dvergr reach the status switch.
        /// </summary>
        public static string StatusName(SiteData s)
        {
            if (s.Defeated && s.Kind != Clan) return "Defeated";
            if (s.Kind == Boss || s.Kind == Tribe) return "Hostile";
            if (s.Kind == Trader) return "Trader";
            switch (s.Status)
            {
                case StWar: return "At war";
                case StAgreement: return "Trade agreement";
                case StAlliance: return "Alliance";
                case StTributary: return "Pays tribute";
                default:
                    // Neutral and any status without its own case are described by relation: 30 or
                    // more friendly, -20 or less hostile.
                    if (s.Relation >= 30f) return "Friendly";
                    if (s.Relation <= -20f) return "Hostile";
                    return "Neutral";
            }
        }

        /// <summary>
        /// Defeated non-clan sites are grey; the other fixed kinds have their own colour, and only
        /// clans are coloured by status.
        /// </summary>
        public static Color KindColor(SiteData s)
        {
            if (s.Defeated && s.Kind != Clan) return new Color(.6f, .6f, .6f);
            switch (s.Kind)
            {
                case Boss: return new Color(.92f, .32f, .28f);
                case Tribe: return new Color(.85f, .45f, .30f);
                case Trader: return new Color(.98f, .82f, .48f);
                case Dvergr: return new Color(.55f, .75f, .95f);
            }
            if (s.Status == StWar) return new Color(1f, .4f, .35f);
            if (s.Status >= StAgreement) return new Color(.62f, .89f, .47f);
            return new Color(.85f, .85f, .8f);
        }

        /// <summary>
        /// Sums count times power; for the Elder's camp: 6×6 + 3×15 + 2×8 + 1×45 = 142, plus 180
        /// for the living boss gives 322.
        /// </summary>
        public static float Strength(SiteData s)
        {
            float p = s.Garrison.Sum(kv => kv.V * UnitPower(kv.K, s.Tier));
            if (s.Kind == Boss && !s.Defeated && s.Boss >= 0) p += UnitPower(BossPrefab[s.Boss]);
            return p;
        }

        // ---------- trade
        public static bool CanTrade(SiteData s, out string why)
        {
            // Checks run in a fixed order so the first failing reason is the one shown.
            why = null;
            if (!s.Discovered) { why = "Not discovered"; return false; }
            if (s.Kind == Boss || s.Kind == Tribe) { why = "They don't trade"; return false; }
            if (!Tech.Has("barter")) { why = "Research Barter first"; return false; }
            if (s.Status == StWar) { why = "You are at war"; return false; }
            // Traders trade at any relation; others refuse below -30.
            if (s.Kind != Trader && s.Relation < -30f) { why = "They refuse to trade (relation too low)"; return false; }
            return true;
        }

        /// <summary>
        /// A defeated clan can be attacked again; other defeated sites cannot.
        /// </summary>
        public static bool CanAttack(SiteData s, out string why)
        {
            why = null;
            if (!s.Discovered) { why = "Not discovered"; return false; }
            if (s.Kind == Trader) { why = "Traders are under the gods' protection"; return false; }
            if (s.Defeated && s.Kind != Clan) { why = "Already defeated"; return false; }
            if (s.Kind == Clan && s.Status == StAlliance) { why = "You are allied – break the alliance first"; return false; }
            return true;
        }

        public static int Stock(SiteData s, string item) => AnnoWorld.Get(s.Stock, item);

        /// <summary>What I pay: my price, scaled down when they have plenty and up when they need it.</summary>
        public static int BuyPrice(SiteData s, string item)
        {
            // Stock below 40 raises the price and above it lowers it. With no stock f clamps to
            // 0.7, giving a factor of 1.72; Copper (8) then costs 8 × 1.72 = 13.76, about 14
            // before Tech.BuyMult.
            float basePrice = 40f;
            float stock = Stock(s, item);
            // plenty of stock -> cheaper; none left -> dear
            float f = Mathf.Clamp((basePrice - stock) / basePrice, -0.3f, 0.7f);
            float mult = 1.3f + f * 0.6f;                 // 1.12 .. 1.72
            if (s.Status == StAgreement || s.Status == StAlliance) mult *= 0.85f;
            if (s.Kind == Trader) mult *= 1.1f;
            return Mathf.Max(1, Mathf.RoundToInt(Worth(item) * mult * Tech.BuyMult));
        }

        /// <summary>What they pay: my price, lower when they have plenty of it, bonus when they want it.</summary>
        public static int SellPrice(SiteData s, string item)
        {
            // An unwanted good pays 0.6 of its value and a wanted one 0.95, minus up to 0.3 for
            // stock (stock 60 already takes the full 0.3); the factor never drops below 0.25.
            // Wanted Honey (4) with an agreement: 4 × 0.95 × 1.12 ≈ 4.26, rounded to 4 before
            // Tech.SellMult.
            bool wanted = s.Wants.Contains(item);
            float stock = Stock(s, item);
            float mult = (wanted ? 0.95f : 0.6f) - Mathf.Clamp(stock / 200f, 0f, 0.3f);
            if (s.Status == StAgreement || s.Status == StAlliance) mult *= 1.12f;
            return Mathf.Max(1, Mathf.RoundToInt(Worth(item) * Mathf.Max(0.25f, mult) * Tech.SellMult));
        }

        /// <summary>Travel time by straight line from home, scaled by research.</summary>
        public static float TravelSeconds(SiteData s)
        {
            // Straight-line distance in 3D; 800 m gives 20 + 200 = 220 s before the research
            // multiplier.
            float d = (Pos(s) - AnnoWorld.Home).magnitude;
            return (20f + d / 4f) * Tech.TravelMult;
        }

        /// <summary>
        /// Returns null on success or the reason it failed. The amount is cut to what they hold,
        /// the price is fixed for the whole lot, and the goods arrive after the travel time.
        /// </summary>
        public static string Buy(SiteData s, string item, int n)
        {
            if (!CanTrade(s, out var why)) return why;
            n = Mathf.Min(n, Stock(s, item));
            if (n <= 0) return "Sold out";
            int total = BuyPrice(s, item) * n;
            if (!DevTools.FreeBuild && Economy.Count("Coins") < total) return "Not enough coins (" + total + ")";
            if (!DevTools.FreeBuild) Economy.Spend("Coins", total);
            // Stock changes go through Net.Stock rather than writing the dictionary directly.
            Net.Stock(s, item, -n);
            Net.Stock(s, "Coins", total);
            AddDelivery(item, n, s, TravelSeconds(s));
            TradeDone(s, total);
            return null;
        }

        /// <summary>
        /// Returns null on success or a reason. The amount is cut to what is in storage; my goods
        /// leave at once, while the coins arrive after twice the travel time.
        /// </summary>
        public static string Sell(SiteData s, string item, int n)
        {
            if (!CanTrade(s, out var why)) return why;
            n = Mathf.Min(n, Economy.Count(item));
            if (n <= 0) return "Nothing in storage";
            int total = SellPrice(s, item) * n;
            int coffers = Stock(s, "Coins");
            // Only non-traders can run out of coins to pay with.
            if (s.Kind != Trader && coffers < total) return "They only have " + coffers + " coins";
            Economy.Spend(item, n);
            Net.Stock(s, item, n);
            if (s.Kind != Trader) Net.Stock(s, "Coins", -total);
            AddDelivery("Coins", total, s, TravelSeconds(s) * 2f);
            TradeDone(s, total);
            return null;
        }

        /// <summary>
        /// Relation grows by value/40, at most 4 per trade: 80 coins gives +2 and anything from 160
        /// on gives +4; it never exceeds 100.
        /// </summary>
        public static void TradeDone(SiteData s, int value)
        {
            s.TradeValue += value;
            s.Relation = Mathf.Min(100f, s.Relation + Mathf.Min(4f, value / 40f));
            Tech.AddKnowledge(value / 25f);
        }

        /// <summary>Caravans take time: the goods arrive at the warehouse after a while.</summary>
        public static void AddDelivery(string item, int n, SiteData from, float seconds)
        {
            // Due is measured on the world clock; From is 0 when there is no source site.
            AnnoWorld.Data.Deliveries.Add(new DeliveryData
            {
                Item = item, Amount = n, Due = AnnoWorld.Data.Clock + seconds, From = from != null ? from.Id : 0
            });
        }

        static float delT;

        /// <summary>Merchants delivering goods and coins, warehouse-owner only, once a second.</summary>
        public static void Deliveries(float dt)
        {
            // Pays out due caravans once a second, and only while a warehouse exists; otherwise
            // they stay queued.
            delT -= dt;
            if (delT > 0f) return;
            delT = 1f;
            var list = AnnoWorld.Data.Deliveries;
            if (list.Count == 0 || !Economy.HasWarehouse) return;
            Vector3 home = AnnoWorld.Home;
            // Iterates over a copy so entries can be removed from the list inside the loop.
            foreach (var d in list.ToList())
            {
                if (d.Due > AnnoWorld.Data.Clock) continue;
                if (d.Loss)                 // a caravan that never arrived: goods lost on the way
                {
                    // A lost caravan takes back at most what is actually in storage.
                    Economy.Spend(d.Item, Mathf.Min(d.Amount, Economy.Count(d.Item)));
                    list.Remove(d);
                    continue;
                }
                // Economy.Add returns what did not fit; the toast reports only the part that was
                // stored.
                int left = Economy.Add(d.Item, d.Amount, home);
                var src = Get(d.From);
                if (left < d.Amount && d.Amount - left >= 1 && d.Item != "Coins")
                    AnnoMode.Toast("Caravan" + (src != null ? " from " + src.Name : "") + ": " + (d.Amount - left) + " " + Defs.Nice(d.Item) + " delivered");
                else if (left < d.Amount && d.Item == "Coins")
                    AnnoMode.Toast("Caravan" + (src != null ? " from " + src.Name : "") + ": +" + (d.Amount - left) + " coins");
                // A fully stored delivery is removed; otherwise the remainder stays queued for the
                // next second.
                if (left <= 0) list.Remove(d);
                else d.Amount = left;       // warehouse full: wait for more room
            }
        }

        /// <summary>
        /// Only clans and Dvergr accept gifts. The coins go into their stock, and the relation
        /// rises by coins/10, times 1.2 for merchant clans: 100 coins to a merchant clan gives +12
        /// when GiftMult is 1.
        /// </summary>
        public static string Gift(SiteData s, int coins)
        {
            if (s.Kind != Clan && s.Kind != Dvergr) return "They don't accept gifts";
            if (!DevTools.FreeBuild && Economy.Count("Coins") < coins) return "Not enough coins";
            if (!DevTools.FreeBuild) Economy.Spend("Coins", coins);
            Net.Stock(s, "Coins", coins);
            float gain = coins / 10f * Tech.GiftMult * (s.Personality == PTrader ? 1.2f : 1f);
            s.Relation = Mathf.Min(100f, s.Relation + gain);
            return null;
        }

        /// <summary>
        /// Needs Envoys, no war, relation of at least 30 and 100 coins; the fee is skipped under
        /// FreeBuild.
        /// </summary>
        public static string Agreement(SiteData s)
        {
            if (!Tech.Has("envoys")) return "Research Envoys first";
            if (s.Status == StWar) return "Make peace first";
            if (s.Relation < 30f) return "Needs relation 30 (now " + Mathf.RoundToInt(s.Relation) + ")";
            const int fee = 100;
            if (!DevTools.FreeBuild && Economy.Count("Coins") < fee) return "Costs " + fee + " coins";
            if (!DevTools.FreeBuild) Economy.Spend("Coins", fee);
            s.Status = StAgreement;
            AnnoWorld.Note("Trade agreement with " + s.Name);
            return null;
        }

        /// <summary>
        /// Only an existing trade agreement can become an alliance, at relation 70 and for 300
        /// coins.
        /// </summary>
        public static string Alliance(SiteData s)
        {
            if (!Tech.Has("envoys")) return "Research Envoys first";
            if (s.Status != StAgreement) return "Needs a trade agreement first";
            if (s.Relation < 70f) return "Needs relation 70 (now " + Mathf.RoundToInt(s.Relation) + ")";
            const int fee = 300;
            if (!DevTools.FreeBuild && Economy.Count("Coins") < fee) return "Costs " + fee + " coins";
            if (!DevTools.FreeBuild) Economy.Spend("Coins", fee);
            s.Status = StAlliance;
            AnnoWorld.Note("Alliance with " + s.Name);
            return null;
        }

        /// <summary>
        /// Only clans and Dvergr can be put at war. The relation drops to at most -60 and the war
        /// timer and any peace offer are reset, even when the site was already at war.
        /// </summary>
        public static void DeclareWar(SiteData s)
        {
            if (s.Kind != Clan && s.Kind != Dvergr) return;
            bool was = s.Status == StWar;
            s.Status = StWar;
            s.Relation = Mathf.Min(s.Relation, -60f);
            s.WarT = 0f;
            s.PeaceOffered = false;
            if (!was)
            {
                AnnoWorld.Note("War with " + s.Name);
                // their neighbours hear about it too
                foreach (var o in All.Where(o => o.Kind == Clan && o != s)) o.Relation -= 8f;
            }
            // Makes the site's spawned units pick up the new hostility at once.
            SetHostile(s, true);
        }

        /// <summary>
        /// Peace costs 80 plus twice their strength, so a strength of 100 costs 280 coins; the
        /// coins go into their stock before MakePeace runs.
        /// </summary>
        public static string OfferPeace(SiteData s)
        {
            if (s.Status != StWar) return "You are not at war";
            int fee = Mathf.RoundToInt(80f + Strength(s) * 2f);
            // If they are below 1.3 times my home power, they count as weakened and the "want
            // blood" refusal below does not apply.
            bool beaten = Strength(s) < Expeditions.HomePower() * 1.3f;
            // Only a peace they offered themselves is free.
            if (s.PeaceOffered) fee = 0;                 // they ask for peace themselves: free
            if (s.Relation < -80f && !s.PeaceOffered && !beaten) return "They want blood – weaken them first";
            if (!DevTools.FreeBuild && Economy.Count("Coins") < fee) return "Peace costs " + fee + " coins";
            if (!DevTools.FreeBuild && fee > 0) Economy.Spend("Coins", fee);
            if (fee > 0) Net.Stock(s, "Coins", fee);
            MakePeace(s);
            return null;
        }

        /// <summary>
        /// Ends a war: the relation is lifted to at least -25, pending raids from the site are
        /// cancelled and its units stop being hostile.
        /// </summary>
        public static void MakePeace(SiteData s)
        {
            s.Status = StNeutral;
            s.Relation = Mathf.Max(s.Relation, -25f);
            s.PeaceOffered = false;
            s.WarT = 0f;
            Expeditions.CancelRaids(s.Id, false);
            SetHostile(s, false);
            AnnoWorld.Note("Peace with " + s.Name);
            AnnoMode.Toast("Peace with " + s.Name);
        }

        /// <summary>
        /// Every demand costs 15 relation. Only when my home power is above 1.6 times theirs do
        /// they pay 50 plus the power difference, capped by their coins: 300 against 100 asks for
        /// 250 coins.
        /// </summary>
        public static string DemandTribute(SiteData s)
        {
            if (s.Kind != Clan) return "Only clans pay tribute";
            float mine = Expeditions.HomePower();
            float theirs = Strength(s);
            s.Relation -= 15f;                           // demands sting, peace-loving or not
            if (mine > theirs * 1.6f)
            {
                int paid = Mathf.Min(Stock(s, "Coins"), 50 + Mathf.RoundToInt(mine - theirs));
                Net.Stock(s, "Coins", -paid);
                AddDelivery("Coins", paid, s, TravelSeconds(s));
                return "They pay " + paid + " coins, grudgingly";
            }
            // A refusal that pushes the relation below -50 makes them declare war.
            if (s.Relation < -50f) { DeclareWar(s); AnnoMode.Notify(s.Name + " refuses and declares war!", "Open", () => AnnoMode.OpenSite(s.Id)); return "They declared war"; }
            return "They laugh at you";
        }

        // ---------- the slow think: stocks, personality, growth, martial states
        static float aiT = 5f;

        static void Think(float dt)
        {
            int age = Ages.Current;
            var clans = All.Where(s => s.Kind == Clan).ToList();
            var rnd = new System.Random((int)AnnoWorld.Data.Clock);

            foreach (var s in All)
            {
                // Without authority the site's stock and population are left untouched here.
                if (!Net.Authority(s))                 // someone else's colony
                {
                    if (s.Kind == Clan) ThinkClanOwn(s, dt, rnd);
                    else if (s.Kind == Tribe && !s.Defeated) TribeRaid(s, dt);
                    continue;
                }
                switch (s.Kind)
                {
                    case Clan:
                        ThinkClan(s, dt, age, rnd);
                        ThinkClanOwn(s, dt, rnd);
                        break;
                    case Trader:
                        // traders restock what they sell
                        foreach (var it in s.Makes) if (Stock(s, it) < 40) AnnoWorld.Add(s.Stock, it, 1 + rnd.Next(2));
                        break;
                    case Dvergr:
                        foreach (var it in s.Makes) if (Stock(s, it) < 60) AnnoWorld.Add(s.Stock, it, 1);
                        break;
                    case Tribe:
                        if (s.Defeated)
                        {
                            s.RespawnT += dt;
                            // 2400 s of defeat, that is 120 passes, before a tribe comes back at
                            // full strength.
                            if (s.RespawnT > 2400f)        // after a while they re-settle
                            {
                                s.Defeated = false;
                                s.RespawnT = 0f;
                                foreach (var kv in s.GarrisonMax) AnnoWorld.Set(s.Garrison, kv.K, kv.V);
                            }
                            break;
                        }
                        foreach (var kv in s.GarrisonMax)
                            if (AnnoWorld.Get(s.Garrison, kv.K) < kv.V && rnd.NextDouble() < 0.08) AnnoWorld.Add(s.Garrison, kv.K, 1);
                        TribeRaid(s, dt);
                        break;
                }
            }

            // clan merchants trade with fellow clans
            if (clans.Count >= 2 && rnd.NextDouble() < 0.5 && Net.IsKeeper)
            {
                var a = clans[rnd.Next(clans.Count)];
                var b = clans[rnd.Next(clans.Count)];
                // The two picks may be the same clan, which is skipped; a clan at war with the
                // player does not sell.
                if (a != b && a.Status != StWar && Net.Authority(a) && Net.Authority(b))
                {
                    string give = a.Makes.FirstOrDefault(x => b.Wants.Contains(x) && Stock(a, x) > 20);
                    if (give != null)
                    {
                        // Since the seller holds more than 20, it sells between 6 and 10: with 22
                        // in stock it sells 7 and keeps 15.
                        int n = Mathf.Min(10, Stock(a, give) - 15);
                        AnnoWorld.Add(a.Stock, give, -n);
                        AnnoWorld.Add(b.Stock, give, n);
                        // The buyer pays the goods' value up to what it has; the goods move even
                        // when it pays less.
                        int pay = Mathf.Min(Stock(b, "Coins"), Mathf.RoundToInt(Worth(give) * n));
                        AnnoWorld.Add(b.Stock, "Coins", -pay);
                        AnnoWorld.Add(a.Stock, "Coins", pay);
                    }
                }
            }
        }

        /// <summary>
        /// One pass of a clan's own economy: production, consumption, growth, tier, houses, village
        /// building and garrison.
        /// </summary>
        static void ThinkClan(SiteData s, float dt, int age, System.Random rnd)
        {
            // clan production, up to 220 of each good
            foreach (var g in s.Makes)
                if (Stock(s, g) < 220) AnnoWorld.Add(s.Stock, g, 1 + s.Pop / 6);
            AnnoWorld.Add(s.Stock, "Coins", 1 + s.Pop / 5);   // and a little trade of their own
            foreach (var w in s.Wants)
                if (Stock(s, w) > 0 && rnd.NextDouble() < 0.35) AnnoWorld.Add(s.Stock, w, -1);

            // A clan is content when any wanted good is in stock or it makes one of these foods
            // itself.
            bool content = s.Wants.Count(g => Stock(s, g) > 0) >= 1 || s.Makes.Any(g => g == "Raspberry" || g == "Mushroom" || g == "CookedMeat" || g == "RawMeat" || g == "Honey");
            // Growth moves +1 when content and -0.5 otherwise, times 1.5 for builders; at 6 Pop
            // rises (four passes for a content builder, six for others) and at -6 it falls, never
            // below 4.
            s.Growth += (content ? 1f : -0.5f) * (s.Personality == PBuilder ? 1.5f : 1f);
            if (s.Growth >= 6f && s.Pop < PopCap(s)) { s.Pop++; s.Growth = 0f; }
            if (s.Growth <= -6f && s.Pop > 4) { s.Pop--; s.Growth = 0f; }

            // Tier 2 needs age 1 and Pop 12; tier 3 needs age 2 and Pop 20. The tier only ever
            // rises.
            int tier = 1 + (age >= 1 && s.Pop >= 12 ? 1 : 0) + (age >= 2 && s.Pop >= 20 ? 1 : 0);
            if (tier > s.Tier)
            {
                s.Tier = tier;
                if (s.Tier == 2)
                {
                    foreach (var g in AgeIIGoods.OrderBy(_ => rnd.Next()).Take(2))
                        if (!s.Makes.Contains(g)) { s.Makes.Add(g); AnnoWorld.Set(s.Stock, g, 10); }
                }
                if (s.Discovered) AnnoMode.Toast(s.Name + " has grown into a " + (s.Tier == 2 ? "village of Karls" : "town of Jarls"));
            }
            s.Houses = HousesFor(s);
            // Village building errors are caught so the rest of the pass still runs.
            try { Villages.Think(s, dt, rnd); } catch (System.Exception e) { Plugin.Warn("Dorf-Ausbau " + s.Name + ": " + e.Message); }
            // Recomputes the garrison size after Pop may have changed.
            ClanGarrison(s);
            // Outside war a missing warrior comes back with a 15% chance per pass.
            if (AnnoWorld.Get(s.Garrison, "AnnoViking") < AnnoWorld.Get(s.GarrisonMax, "AnnoViking") && rnd.NextDouble() < 0.15 && s.Status != StWar)
                AnnoWorld.Add(s.Garrison, "AnnoViking", 1);
        }

        /// <summary>
        /// Runs for every clan, including ones under another player's authority. The relation moves
        /// at most 0.6 per pass towards a target from personality and status: a merchant clan with
        /// an agreement aims at 35.
        /// </summary>
        static void ThinkClanOwn(SiteData s, float dt, System.Random rnd)
        {
            // relation creeps towards the personality's target
            float target = s.Personality == PTrader ? 15f : s.Personality == PWarrior ? -15f : 0f;
            if (s.Status == StAgreement) target += 20f;
            if (s.Status == StAlliance) target += 40f;
            // War overrides everything else and pulls towards -70.
            if (s.Status == StWar) target = -70f;
            s.Relation += Mathf.Clamp(target - s.Relation, -0.6f, 0.6f);

            if (s.Status == StTributary)
            {
                s.TributeT += dt;
                // Every 60 s a tributary pays 5 + Pop/2 coins, capped by its stock, sent as a
                // caravan.
                if (s.TributeT >= 60f)
                {
                    s.TributeT = 0f;
                    int paid = Mathf.Min(Stock(s, "Coins"), 5 + s.Pop / 2);
                    if (paid > 0) { Net.Stock(s, "Coins", -paid); AddDelivery("Coins", paid, s, TravelSeconds(s)); }
                }
                // Tribute ends when the relation climbs above -10, or by a 0.4% chance per pass.
                if (s.Relation > -10f || rnd.NextDouble() < 0.004)
                { s.Status = StNeutral; AnnoMode.Toast(s.Name + " stops paying tribute"); }
            }

            // warriors (and provoked neutral clans) go to war
            float warline = s.Personality == PWarrior ? -35f : -55f;
            // Only discovered clans declare war, and tributaries do not.
            if (s.Status != StWar && s.Status != StTributary && s.Relation < warline && s.Discovered)
            {
                DeclareWar(s);
                AnnoMode.Notify(s.Leader + " of " + s.Name + " declares war on you!", "Open", () => AnnoMode.OpenSite(s.Id));
            }

            // war: raids now and then, and peace offers once it drags on and they are not too angry or are weaker
            if (s.Status == StWar)
            {
                s.WarT += dt;
                s.RaidT -= dt;
                if (s.RaidT <= 0f)
                {
                    // Next raid after 360 to 660 s.
                    s.RaidT = 360f + (float)rnd.NextDouble() * 300f;
                    // A raid needs at least two vikings in the garrison and sends one fewer than
                    // it has, between 2 and 8.
                    if (Plugin.RaidsOn.Value && AnnoWorld.Get(s.Garrison, "AnnoViking") >= 2)
                        Expeditions.StartRaid(s, Mathf.Clamp(AnnoWorld.Get(s.Garrison, "AnnoViking") - 1, 2, 8));
                }
                // After 900 s of war they offer peace once, if their anger has cooled above -60 or
                // they have fallen below 0.6 times my home power.
                if (!s.PeaceOffered && s.WarT > 900f)
                {
                    if (s.Relation > -60f || Strength(s) < Expeditions.HomePower() * 0.6f)
                    {
                        s.PeaceOffered = true;
                        // Accepting calls MakePeace directly, so no fee is paid.
                        AnnoMode.Notify(s.Name + " offers peace", "Accept", () => MakePeace(s));
                    }
                }
            }
        }

        /// <summary>Hostile tribes attack the player's settlement with half their warband when nearby.</summary>
        static void TribeRaid(SiteData s, float dt)
        {
            // Sends part of a tribe's warband against home when raids are on, the world is old
            // enough and the tribe is close enough.
            if (!Plugin.RaidsOn.Value) return;
            if (AnnoWorld.Data.Clock < 2700f) return;  // not in the first hour of a world
            float d = (Pos(s) - AnnoWorld.Home).magnitude;
            // Only tribes within 1300 m raid, and undiscovered ones only within 700 m.
            if (d > 1300f || (!s.Discovered && d > 700f)) return;   // an army can't cross a world
            s.RaidT -= dt;
            if (s.RaidT > 0f) return;
            // The next raid is 900 to 1800 s away; the timer resets before the building check, so
            // a raid blocked for lack of buildings waits a full interval.
            s.RaidT = 900f + Random.Range(0f, 900f);
            // Half the warband, between 2 and 6.
            int size = Mathf.Clamp(s.Garrison.Sum(kv => kv.V) / 2, 2, 6);
            if (AnnoBuilding.All.Count(b => b != null && b.Valid) < 6) return;   // nothing to loot yet
            Expeditions.StartRaid(s, size);
        }

        // ---------- materialising the dots
        static float liveT;
        /// <summary>
        /// spawned holds the characters tracked per site id; liveSince records when a site's area
        /// became live.
        /// </summary>
        static readonly Dictionary<int, List<Character>> spawned = new Dictionary<int, List<Character>>();
        static readonly Dictionary<int, float> liveSince = new Dictionary<int, float>();

        /// <summary>
        /// Spawns or removes a site's characters depending on whether its position is live. A site
        /// must stay live for 2 s before units appear, and sites under another player's authority
        /// are only watched.
        /// </summary>
        static void Materialize()
        {
            foreach (var s in All)
            {
                Vector3 p = Pos(s);
                bool live = AnnoWorld.Live(p);
                if (!spawned.TryGetValue(s.Id, out var list)) { list = new List<Character>(); spawned[s.Id] = list; }
                // Removes entries whose characters were destroyed, which compare equal to null.
                list.RemoveAll(c => c == null);

                // Outside the live area the tracked units are despawned and the live timer starts
                // over.
                if (!live)
                {
                    liveSince.Remove(s.Id);
                    foreach (var c in list) Despawn(c);
                    list.Clear();
                    continue;
                }
                if (!liveSince.TryGetValue(s.Id, out var since)) { since = Time.time; liveSince[s.Id] = since; }
                // A 2 s grace period after the area goes live before anything spawns.
                if (Time.time - since < 2f) continue;

                // Being near a live site discovers it.
                if (!s.Discovered) Discover(s);
                if (!Net.Authority(s))             // another player's colony: I just look
                { foreach (var c in SiteUnit.AliveOf(s.Id)) if (!list.Contains(c)) list.Add(c); continue; }
                if (s.Kind == Clan) Villages.Tick(s);
                if (s.Kind == Boss && !s.Built) { try { BossCamp.Build(s, p); } catch (System.Exception e) { Plugin.Warn("Boss-Lager: " + e.Message); } }

                // Traders never get units, and Dvergr only while under attack.
                bool wantUnits = s.Kind == Boss || s.Kind == Tribe || s.Kind == Clan
                                 || (s.Kind == Dvergr && Expeditions.Attacking(s.Id));
                // an attacked dvergr outpost musters its full garrison
                if (s.Kind == Dvergr && Expeditions.Attacking(s.Id) && s.Garrison.Count == 0)
                    foreach (var kv in s.GarrisonMax) AnnoWorld.Set(s.Garrison, kv.K, kv.V);
                if (!wantUnits) continue;
                // Defeated boss camps and tribes stay empty; defeated clans keep their units.
                if (s.Defeated && s.Kind != Clan) continue;

                SpawnMissing(s, list);
                if (s.Kind == Clan) Villagers(s, list);
            }
        }

        /// <summary>
        /// Only the owning peer destroys a character; dead characters are left as they are.
        /// </summary>
        static void Despawn(Character c)
        {
            try
            {
                if (c == null || c.IsDead()) return;
                var nv = c.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid() && nv.IsOwner()) ZNetScene.instance.Destroy(c.gameObject);
            }
            catch (System.Exception e) { Plugin.Quiet(e, "Sites.cs:820"); }
        }

        /// <summary>How many of a boss's own warriors are still guarding him; the boss may not be
        /// touched before that, and the altar may not be raised until then.</summary>
        public static int GuardsLeft(Character boss)
        {
            // Counts the garrison record, not living characters; gives 0 for characters that
            // belong to no site.
            var u = SiteUnit.Of(boss);
            var s = u != null ? Get(u.Site) : null;
            if (s == null) return 0;
            return s.Garrison.Sum(kv => kv.V);
        }

        static void SpawnMissing(SiteData s, List<Character> list)
        {
            // adopt the ones already here
            foreach (var c in SiteUnit.AliveOf(s.Id))
                if (!list.Contains(c)) list.Add(c);
            Vector3 p = Pos(s);
            // Iterates over a copy of the garrison; for each unit type only the missing number of
            // non-villagers is spawned.
            foreach (var kv in s.Garrison.ToList())
            {
                int have = list.Count(c => c != null && SiteUnit.Of(c) != null && SiteUnit.Of(c).Unit == kv.K && !SiteUnit.Of(c).Villager);
                for (int i = have; i < kv.V; i++)
                {
                    var c = SpawnUnit(s, kv.K, p, false);
                    if (c != null) list.Add(c);
                }
            }
            if (s.Kind == Boss && !s.Defeated && s.Boss >= 0)
            {
                // A boss is spawned only if no tracked character is marked as the boss.
                if (!list.Any(c => c != null && SiteUnit.Of(c) != null && SiteUnit.Of(c).IsBoss))
                {
                    var c = SpawnUnit(s, BossPrefab[s.Boss], p, false);
                    if (c != null) { SiteUnit.Of(c).IsBoss = true; SiteUnit.MarkBoss(c); list.Add(c); }
                }
            }
        }

        /// <summary>A clan's own people walk its village (pop/3, two to seven of them).</summary>
        static void Villagers(SiteData s, List<Character> list)
        {
            // Pop 9 gives 3 villagers; at least 2 and at most 7.
            int want = Mathf.Clamp(s.Pop / 3, 2, 7);
            int have = list.Count(c => c != null && SiteUnit.Of(c) != null && SiteUnit.Of(c).Villager);
            for (int i = have; i < want; i++)
            {
                // Villagers appear within 2 m of a street point of the village, with no raid id.
                var c = SpawnUnit(s, "AnnoViking", Villages.StreetPoint(s), true, 0, 2f);
                if (c != null) list.Add(c);
            }
        }

        /// <summary>Create one unit of a site; raids get their spread and their raid id from the outside.</summary>
        public static Character SpawnUnit(SiteData s, string prefabName, Vector3 center, bool villager, int raid = 0, float spread = -1f)
        {
            // Returns null when the prefab does not exist or the spawned object lacks a valid view
            // or Character.
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null) { Plugin.Warn("[Siedlungen] Prefab fehlt: " + prefabName); return null; }

            var off = Random.insideUnitCircle;
            // Spread radius: the given spread if not negative, otherwise 10 m for clan villagers,
            // 16 m for clan warriors and 9 m for others.
            float ring = spread >= 0f ? spread : (s.Kind == Clan ? (villager ? 10f : 16f) : 9f);
            Vector3 pos = center + new Vector3(off.x, 0, off.y) * ring;
            // Placed 0.4 m above ground.
            pos.y = Util.Ground(pos) + 0.4f;

            var nv0 = prefab.GetComponent<ZNetView>();
            bool old = nv0 != null && nv0.m_persistent;
            GameObject go;
            try
            {
                // The prefab's persistent flag is switched off only while instantiating and
                // restored in finally, even if instantiation throws.
                if (nv0 != null) nv0.m_persistent = false;
                go = Object.Instantiate(prefab, pos, Quaternion.Euler(0, Random.Range(0f, 360f), 0));
            }
            finally { if (nv0 != null) nv0.m_persistent = old; }
            var nv = go.GetComponent<ZNetView>();
            var ch = go.GetComponent<Character>();
            if (nv == null || !nv.IsValid() || ch == null)
            {
                if (go != null) Object.Destroy(go);
                return null;
            }
            // The ZDO keeps the site, unit, raid, villager flag and centre, so the unit can be
            // matched to its site again later.
            ZDO z = nv.GetZDO();
            z.Set("anno_site", s.Id);
            z.Set("anno_unit", prefabName);
            if (raid != 0) z.Set("anno_raid", raid);
            if (villager) z.Set("anno_svil", true);
            z.Set("anno_shx", center.x);   // remembered with the unit, so a raid refresh after a
            z.Set("anno_shz", center.z);   // restart knows whose raider this is and sends it back
            if (prefabName == "AnnoViking")
            {
                // a clan warrior of the right tier and with proper equipment
                z.Set("anno_tier", villager ? 1 : Mathf.Clamp(s.Tier + 1, 2, 3));
                z.Set("anno_job", villager ? (int)Job.Builder : (int)Job.Warrior);
                if (ch is Humanoid h) Vikings.Outfit(h, nv, villager ? Job.Builder : Job.Warrior);
                ch.m_name = villager ? "Villager of " + s.Name : "Warrior of " + s.Name;
                // Warrior health is 120 + 40 per tier: 200 at tier 2.
                if (!villager) ch.m_health = 120f + 40f * s.Tier;
            }
            // bosses drop nothing of their own; the camp's loot goes home by caravan
            if (System.Array.IndexOf(BossPrefab, prefabName) >= 0)
            {
                // Bosses lose their drop component, so their loot only comes through Loot.
                var cd = go.GetComponent<CharacterDrop>();
                if (cd != null) Object.Destroy(cd);
            }
            // The component mirrors the ZDO values for fast lookups by the death hook and
            // hostility code.
            var u = go.AddComponent<SiteUnit>();
            u.Site = s.Id;
            u.Unit = prefabName;
            u.Villager = villager;
            u.Raid = raid;
            u.Home = center;
            return ch;
        }

        /// <summary>Everyone of a site here that is alive.</summary>
        public static List<Character> Units(int siteId)
        {
            // Returns an empty list for sites never tracked, and only living characters otherwise.
            if (!spawned.TryGetValue(siteId, out var list)) return new List<Character>();
            return list.Where(c => c != null && !c.IsDead()).ToList();
        }

        /// <summary>Lets every unit of a site apply its hostility after a status change.</summary>
        public static void SetHostile(SiteData s, bool on)
        {
            // Each unit works out its hostility itself through ApplyHostility.
            foreach (var c in Units(s.Id))
            {
                var u = SiteUnit.Of(c);
                if (u != null) u.ApplyHostility();
            }
        }

        /// <summary>Whether a site's units should be hostile to the player.</summary>
        public static bool Hostile(SiteData s)
        {
            // Units without a site are treated as hostile.
            if (s == null) return true;
            if (s.Kind == Boss || s.Kind == Tribe) return !s.Defeated;
            if (s.Kind == Trader) return false;
            // Clans and Dvergr are hostile only at war or while an expedition attacks them.
            return s.Status == StWar || Expeditions.Attacking(s.Id);
        }

        /// <summary>Called from the character-death hook: win conditions and lasting relations.</summary>
        public static void OnUnitDeath(Character c)
        {
            // Handles raiders first, then villagers, the boss and finally garrison units; each
            // case returns so only one applies.
            var u = SiteUnit.Of(c);
            if (u == null) return;
            if (u.Raid != 0) { Expeditions.RaiderDied(u.Raid, u.Unit); return; }
            var s = Get(u.Site);
            if (s == null) return;
            // A villager's death lowers Pop by one through a Net event and costs 5 relation.
            if (u.Villager) { Net.Event(s, Net.EvPop, "", -1f); s.Relation -= 5f; return; }
            if (u.IsBoss) { Net.Event(s, Net.EvDefeated, "", 1f); Expeditions.BossKilled(s); return; }
            // A guard's death lowers the garrison count by one, which in turn lowers Strength and
            // GuardsLeft.
            Net.Garrison(s, u.Unit, -1);
            if (s.Kind == Clan) s.Relation -= 2f;   // hurting their warriors costs, even without war
        }

        /// <summary>A boss cannot be hurt while any of his own warriors are still on guard.</summary>
        public static bool Shielded(Character c)
        {
            // Only boss units are shielded, and only while the garrison record still holds any
            // unit.
            var u = SiteUnit.Of(c);
            if (u == null || !u.IsBoss) return false;
            var s = Get(u.Site);
            return s != null && s.Garrison.Sum(kv => kv.V) > 0;
        }

        /// <summary>Looting a site: a share of its stock travels home by caravan; boss camps
        /// also send their trophies.</summary>
        public static void Loot(SiteData s, float frac)
        {
            // Takes floor(stock × frac) of each item: with frac 0.5, 25 Resin sends 12, and a
            // single unit sends nothing.
            foreach (var kv in s.Stock.ToList())
            {
                int n = Mathf.FloorToInt(kv.V * frac);
                if (n <= 0) continue;
                Net.Stock(s, kv.K, -n);
                AddDelivery(kv.K, n, s, TravelSeconds(s));
            }
            // Boss camp trophies are added on every call, on top of the stock share.
            if (s.Kind == Boss && s.Boss >= 0)
            {
                // the boss's trophies
                foreach (var kv in BossLoot[s.Boss]) { var p = Parse(kv); AddDelivery(p.K, p.V, s, TravelSeconds(s)); }
            }
        }

        // ---------- boss altars
        /// <summary>The altar of a camp boss stays closed; the boss has to be fought at his camp.</summary>
        public static bool AltarBlocked(OfferingBowl bowl, Humanoid user)
        {
            // Returns true to block the altar for any of the camp bosses whenever boss camps are
            // on; other altars are left alone.
            if (!Plugin.BossCamps.Value || bowl == null || bowl.m_bossPrefab == null) return false;
            string name = bowl.m_bossPrefab.name;
            int b = System.Array.IndexOf(BossPrefab, name);
            if (b < 0) return false;                      // not one of the camp bosses
            var s = All.FirstOrDefault(x => x.Kind == Boss && x.Boss == b);
            try
            {
                // The message differs by whether the camp's boss is already defeated.
                string msg = s != null && s.Defeated ? "The altar is silent."
                    : BossCampName[b] + ": the boss is guarded by his host. Lead your army here from the city view.";
                // user may be null, in which case no message is shown.
                user?.Message(MessageHud.MessageType.Center, msg);
            }
            catch (System.Exception e) { Plugin.Quiet(e, "Sites.cs:981"); }
            return true;
        }
    }
}
