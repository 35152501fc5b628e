/*
 * Holds a fixed research table and everything that reads or changes research state in
 * AnnoWorld.Data. Research runs Blocker's checks, then pays knowledge and goods and records the id
 * in AnnoWorld.Data.Techs. The effect properties call Has each time they are read, so a new
 * research takes effect without any refresh. HoldFeast starts the skald feast by setting FeastEnd
 * and FeastNext against AnnoWorld.Data.Clock, and TaxMult reads FeastActive from those. Tick has
 * to be called regularly with elapsed seconds. Every five seconds it adds knowledge from skald
 * fires, found sites and seers, keeping its countdown in a static field.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>
    /// The research tree: what a research is called, what it costs and what it changes.
    /// Researches marked not <see cref="TechDef.Ready"/> can be seen, but not researched.
    /// </summary>
    public static class Tech
    {
        /// <summary>The branches, left to right.</summary>
        public static readonly string[] Branches = { "Economy", "Community", "War" };

        /// <summary>
        /// The shared 1.25 factor, used by Flint Tools, Sharp Axes, Flametal Forges, Spear Drill
        /// and Shield Wall, so all of them match the "25%" in their descriptions.
        /// </summary>
        public const float Drill = 1.25f;
        /// <summary>
        /// Mead for one feast.
        /// </summary>
        public const int FeastMead = 10;

        /// <summary>The most rows: the deepest research, for the width to be measured against.</summary>
        public static int MaxRow => All.Max(t => t.Row);

        /// <summary>What a row waits for before it can be researched.</summary>
        public static readonly string[] RowGate =
        {
            "", "", "after Eikthyr", "after The Elder", "after Bonemass",
            "after Moder", "after Yagluth", "after the Queen"
        };

        /// <summary>
        /// Builds a goods map from alternating name and amount arguments. For example, C("Thistle",
        /// 10, "Honey", 10) gives two entries.
        /// </summary>
        private static Dictionary<string, int> C(params object[] kv)
        {
            var d = new Dictionary<string, int>();
            // The i + 1 < kv.Length test drops a trailing name that has no amount. A repeated name
            // keeps its last amount. Any argument that is not a string name or a boxed int makes
            // the cast throw InvalidCastException.
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = (int)kv[i + 1];
            return d;
        }

        /// <summary>
        /// A linear search over All. It returns null for an unknown id, and the first entry if two
        /// ever share an id.
        /// </summary>
        public static TechDef Get(string id) => All.FirstOrDefault(t => t.Id == id);

        /// <summary>
        /// Entries are grouped by Row, not by array position, so rows 1 to 3 are listed twice. Cost
        /// is the knowledge paid. Goods, when set, are the materials paid on top of it.
        /// </summary>
        public static readonly TechDef[] All =
        {
            // ════════════════════════════════ ROW 1
            new TechDef { Id = "barter", Row = 1, Branch = "Economy", Name = "Barter", Icon = "Coins", Cost = 25,
              Desc = "Trade goods with clans, traders and the Dvergr. Caravans carry the goods." },
            new TechDef { Id = "flinttools", Row = 1, Branch = "Economy", Name = "Flint Tools", Icon = "AxeFlint", Cost = 45, Goods = C("Flint", 10),
              Desc = "Lumberjacks, foragers, hunters and stonecutters work 25% faster." },
            new TechDef { Id = "frames", Row = 1, Branch = "Economy", Name = "Carrying Frames", Icon = "Wood", Cost = 40, Goods = C("Wood", 25),
              Desc = "Workers carry 5 more goods per trip." },
            new TechDef { Id = "hospitality", Row = 1, Branch = "Community", Name = "Hospitality", Icon = "MeadHealthMinor", Cost = 30,
              Desc = "+20 relation with every clan. Gifts count twice." },
            new TechDef { Id = "envoys", Row = 1, Branch = "Community", Name = "Envoys", Icon = "piece_banner02", Cost = 50,
              Desc = "Sign trade agreements and alliances with clans and the Dvergr." },
            new TechDef { Id = "midwives", Row = 1, Branch = "Community", Name = "Midwives", Icon = "bed", Cost = 40, Goods = C("Honey", 5),
              Desc = "Homes fill up twice as fast." },
            new TechDef { Id = "scouting", Row = 1, Branch = "War", Name = "Scouting", Icon = "ArmorRagsChest", Cost = 20,
              Desc = "Build a Scout's Lodge. Scouts explore the fog and find other settlements." },
            new TechDef { Id = "speardrill", Row = 1, Branch = "War", Name = "Spear Drill", Icon = "SpearFlint", Cost = 50, Goods = C("Flint", 10),
              Desc = "Spearmen deal 25% more damage and have 25% more health." },
            new TechDef { Id = "palisade", Row = 1, Branch = "War", Name = "Palisade", Icon = "stake_wall", Cost = 40, Goods = C("Wood", 30),
              Desc = "Raiders carry off only half as much loot." },

            // ════════════════════════════════ ROW 2 - after Eikthyr
            new TechDef { Id = "sharpaxes", Row = 2, Branch = "Economy", Name = "Sharp Axes", Icon = "AxeBronze", Cost = 120, Goods = C("Bronze", 5),
              Desc = "Lumberjacks work 25% faster." },
            new TechDef { Id = "wheelbarrows", Row = 2, Branch = "Economy", Name = "Wheelbarrows", Icon = "Cart", Cost = 120, Goods = C("Wood", 40),
              Desc = "Workers carry 5 more goods per trip." },
            new TechDef { Id = "croprotation", Row = 2, Branch = "Economy", Name = "Crop Rotation", Icon = "Carrot", Cost = 140,
              Desc = "Fields grow 20% faster." },
            new TechDef { Id = "meadhall", Row = 2, Branch = "Community", Name = "Mead Hall", Icon = "MeadHealthMinor", Cost = 150,
              Desc = "Karl houses within 40 m of a Meadery pay 25% more taxes." },
            new TechDef { Id = "thing", Row = 2, Branch = "Community", Name = "Thing", Icon = "Coins", Cost = 150, Goods = C("Coins", 100),
              Desc = "+10% taxes." },
            new TechDef { Id = "skaldfeast", Row = 2, Branch = "Community", Name = "Skald Feast", Icon = "piece_cauldron", Cost = 160,
              Desc = "Hold a feast at the Skald's Fire: " + FeastMead + " mead for three minutes of double taxes (every 20 minutes)." },
            new TechDef { Id = "archery", Row = 2, Branch = "War", Name = "Archery", Icon = "Bow", Cost = 150,
              Desc = "The Barracks also train archers. They shoot from up to 28 m and keep their distance." },
            new TechDef { Id = "shieldwall", Row = 2, Branch = "War", Name = "Shield Wall", Icon = "ShieldBronzeBuckler", Cost = 170,
              Desc = "New soldiers get bronze armor and a bronze buckler. All soldiers have 25% more health." },
            new TechDef { Id = "warhorn", Row = 2, Branch = "War", Name = "War Horn", Icon = "piece_banner04", Cost = 140,
              Desc = "Your armies march 20% faster." },

            // ════════════════════════════════ ROW 3 - after The Elder
            new TechDef { Id = "irontools", Row = 3, Branch = "Economy", Name = "Iron Tools", Icon = "PickaxeIron", Cost = 300,
              Desc = "Stonecutters work 30% faster." },
            new TechDef { Id = "bigstore", Row = 3, Branch = "Economy", Name = "Great Warehouse", Icon = "piece_chest", Cost = 300,
              Desc = "+50% storage." },
            new TechDef { Id = "pavedroads", Row = 3, Branch = "Economy", Name = "Paved Roads", Icon = "Stone", Cost = 320,
              Desc = "Workers and residents walk 20% faster." },
            new TechDef { Id = "biggerhouses", Row = 3, Branch = "Community", Name = "Bigger Houses", Icon = "bed", Cost = 300,
              Desc = "+1 resident per house." },
            new TechDef { Id = "freya", Row = 3, Branch = "Community", Name = "Freya's Shrine", Icon = "Dandelion", Cost = 300,
              Desc = "Homes fill up 50% faster." },
            new TechDef { Id = "seers", Row = 3, Branch = "Community", Name = "Order of Seers", Icon = "GreydwarfEye", Cost = 350,
              Desc = "Seers move into Jarl Halls: +1 knowledge per minute for every Jarl Hall." },
            new TechDef { Id = "maces", Row = 3, Branch = "War", Name = "Mace Smith", Icon = "MaceBronze", Cost = 320,
              Desc = "The Barracks also train mace bearers: blunt blows and 20% more health." },
            new TechDef { Id = "healing", Row = 3, Branch = "War", Name = "Healing", Icon = "MeadHealthMedium", Cost = 320,
              Desc = "Soldiers heal anywhere, slowly even while they fight." },
            new TechDef { Id = "watchtower", Row = 3, Branch = "War", Name = "Watchtower", Icon = "piece_walltorch", Cost = 300,
              Desc = "Watchtower archers see 15 m farther and shoot faster." },

            // ════════════════════════════════ more of rows 1 to 3
            new TechDef { Id = "rootcellar", Row = 1, Branch = "Economy", Name = "Root Cellar", Icon = "Carrot", Cost = 40, Goods = C("Wood", 20),
              Desc = "Residents eat 15% less food." },
            new TechDef { Id = "villagewell", Row = 1, Branch = "Community", Name = "Village Well", Icon = "Stone", Cost = 35, Goods = C("Stone", 20),
              Desc = "Putting out a fire costs nothing, and fires break out less often." },
            new TechDef { Id = "signalfires", Row = 1, Branch = "War", Name = "Signal Fires", Icon = "Torch", Cost = 35, Goods = C("Wood", 15),
              Desc = "Raids are announced 60 seconds earlier." },
            new TechDef { Id = "haggling", Row = 2, Branch = "Economy", Name = "Haggling", Icon = "Coins", Cost = 130, Goods = C("Coins", 80),
              Desc = "Buy 15% cheaper and sell 10% dearer at clans and traders." },
            new TechDef { Id = "feastdays", Row = 2, Branch = "Community", Name = "Feast Days", Icon = "Honey", Cost = 140, Goods = C("MeadHealthMinor", 10),
              Desc = "Harvest festivals come more often and last half as long again." },
            new TechDef { Id = "firearrows", Row = 2, Branch = "War", Name = "Fire Arrows", Icon = "ArrowFire", Cost = 150, Goods = C("Coal", 10),
              Desc = "Archers deal 50% more damage." },
            new TechDef { Id = "tradefleet", Row = 3, Branch = "Economy", Name = "Trade Fleet", Icon = "FineWood", Cost = 300, Goods = C("FineWood", 20),
              Desc = "Ships carry 50% more goods." },
            new TechDef { Id = "nightwatch", Row = 3, Branch = "Community", Name = "Night Watch", Icon = "Lantern", Cost = 310, Goods = C("Coins", 120),
              Desc = "Thieves are caught at the gate, and raiders carry off a quarter less." },
            new TechDef { Id = "poisonmead", Row = 3, Branch = "War", Name = "Poison Mead", Icon = "MeadPoisonResist", Cost = 320, Goods = C("Thistle", 10, "Honey", 10),
              Desc = "Soldiers take half damage from poison. Good against Bonemass." },

            // ════════════════════════════════ ROW 4 - after Bonemass
            new TechDef { Id = "silverprospecting", Row = 4, Branch = "Economy", Name = "Silver Prospecting", Icon = "SilverOre", Cost = 450, Goods = C("Stone", 100),
              Desc = "Stonecutters now and then find silver ore." },
            new TechDef { Id = "hallofheroes", Row = 4, Branch = "Community", Name = "Hall of Heroes", Icon = "TrophyEikthyr", Cost = 450, Goods = C("Coins", 300),
              Desc = "+5% taxes for every boss defeated in this world." },
            new TechDef { Id = "silverweapons", Row = 4, Branch = "War", Name = "Silver Weapons", Icon = "SwordSilver", Cost = 480, Goods = C("Coins", 200, "Coal", 30),
              Desc = "Soldiers deal 30% more damage to undead and drakes." },

            // ════════════════════════════════ ROW 5 - after Moder
            new TechDef { Id = "loxcaravans", Row = 5, Branch = "Economy", Name = "Lox Caravans", Icon = "TrophyLox", Cost = 600, Goods = C("Barley", 50),
              Desc = "Caravans over land travel twice as fast." },
            new TechDef { Id = "festivalgrounds", Row = 5, Branch = "Community", Name = "Festival Grounds", Icon = "MeadTasty", Cost = 600, Goods = C("Bread", 20),
              Desc = "A skald feast lasts five minutes and can be held every ten minutes." },
            new TechDef { Id = "siegecraft", Row = 5, Branch = "War", Name = "Siege Craft", Icon = "SledgeIron", Cost = 620, Goods = C("Wood", 100, "Stone", 50),
              Desc = "Soldiers can break the palisades and gates of camps, with 50% more damage." },

            // ════════════════════════════════ ROW 6 - after Yagluth
            new TechDef { Id = "dvergrengineering", Row = 6, Branch = "Economy", Name = "Dvergr Engineering", Icon = "BlackMetal", Cost = 800, Goods = C("Coins", 400),
              Desc = "All production buildings work 20% faster." },
            new TechDef { Id = "wisplanterns", Row = 6, Branch = "Community", Name = "Wisp Lanterns", Icon = "Wisp", Cost = 800, Goods = C("Coal", 50),
              Desc = "The fog clears 300 m around the town, and scouts uncover half as much again." },
            new TechDef { Id = "staffofshielding", Row = 6, Branch = "War", Name = "Staff of Shielding", Icon = "StaffShield", Cost = 820, Goods = C("Coins", 300),
              Desc = "Soldiers take 25% less damage." },

            // ════════════════════════════════ ROW 7 - after The Queen
            new TechDef { Id = "flametalforges", Row = 7, Branch = "Economy", Name = "Flametal Forges", Icon = "FlametalNew", Cost = 1000, Goods = C("Coins", 500, "Coal", 80),
              Desc = "All workers work 25% faster." },
            new TechDef { Id = "worldtreeshrine", Row = 7, Branch = "Community", Name = "World Tree Shrine", Icon = "YggdrasilWood", Cost = 1000, Goods = C("FineWood", 100, "Coins", 500),
              Desc = "+50% knowledge and +20% taxes." },
            new TechDef { Id = "ballistatowers", Row = 7, Branch = "War", Name = "Ballista Towers", Icon = "BoltIron", Cost = 1000, Goods = C("Wood", 200, "Coins", 300),
              Desc = "Watchtowers hit twice as hard and reach 75 m." }
        };

        /// <summary>Is this one researched (DevTools.AllTiers opens them all).</summary>
        public static bool Has(string id) => DevTools.AllTiers || (AnnoWorld.Loaded && AnnoWorld.Data.Techs.Contains(id));

        /// <summary>Is the age far enough along to research this row. AllTiers opens them all.</summary>
        public static bool RowOpen(int row) => row <= 1 || DevTools.AllTiers || !(Ages.Current < row - 1);
        /// <summary>
        /// Reads AnnoWorld.Data directly, with no Loaded check, unlike the feast properties below.
        /// </summary>
        public static float Knowledge => AnnoWorld.Data.Knowledge;

        /// <summary>
        /// Adds knowledge to both the spendable pool and the lifetime total.
        /// </summary>
        public static void AddKnowledge(float k, string why = null)
        {
            // Zero or negative amounts are ignored, as is any call while no world is loaded. So
            // this never lowers knowledge; Research subtracts from the pool directly.
            if (k <= 0f || !AnnoWorld.Loaded) return;
            AnnoWorld.Data.Knowledge += k;
            AnnoWorld.Data.KnowledgeTotal += k;
            // A toast appears only when a reason is given and the gain is at least 5, shown
            // rounded. Tick's five-second gains pass no reason, so they never toast.
            if (why != null && k >= 5f) AnnoMode.Toast($"+{Mathf.RoundToInt(k)} knowledge  ·  {why}");
        }

        /// <summary>Why this one cannot be researched now, or null if it can.</summary>
        public static string Blocker(TechDef t)
        {
            // The checks run in a fixed order, and only the first failure is reported. A
            // researched entry reads "Researched" even if it is not Ready.
            if (Has(t.Id)) return "Researched";
            if (!t.Ready) return "Coming in a later update";
            // RowGate is clamped to its last index, so any row above 7 still reads "after the
            // Queen". Row 2 reads "after Eikthyr".
            if (!RowOpen(t.Row)) return "Unlocks " + RowGate[Mathf.Min(t.Row, RowGate.Length - 1)];
            if (Knowledge < t.Cost) return $"Needs {t.Cost} knowledge";
            // Lists only the goods that fall short, with the missing amount. For example, needing
            // 10 Flint with 4 in stock gives "6 " plus the nice name. The whole goods check is
            // skipped under FreeBuild.
            if (!DevTools.FreeBuild && !Economy.Has(t.Goods)) return "Missing: " + string.Join(", ", t.Goods.Where(kv => Economy.Count(kv.Key) < kv.Value).Select(kv => $"{kv.Value - Economy.Count(kv.Key)} {Defs.Nice(kv.Key)}").ToArray());
            return null;
        }

        /// <summary>
        /// Returns null on success, or Blocker's reason unchanged on failure, so callers can show
        /// the string directly.
        /// </summary>
        public static string Research(TechDef t)
        {
            var need = Blocker(t);
            if (need != null) return need;
            // Blocker has just confirmed Knowledge >= Cost, so the pool cannot go negative here.
            AnnoWorld.Data.Knowledge -= t.Cost;
            if (!DevTools.FreeBuild) Economy.Spend(t.Goods);
            // The id is recorded before the side effects below, so Has already reports it as
            // researched while they run.
            AnnoWorld.Data.Techs.Add(t.Id);
            Features.Use("tech." + t.Id);
            AnnoWorld.Note("Researched " + t.Name);
            if (t.Id == "wisplanterns")
            {
                // The 300 m fog reveal happens once, at research time. A failure is passed to
                // Plugin.Quiet so the research is still saved.
                try { Fog.Reveal(AnnoWorld.Home, 300f); } catch (System.Exception e) { Plugin.Quiet(e, "Tech.cs:120"); }
            }
            // The +20 to clan relations is also applied once here, capped at 100. Later gifts are
            // doubled through GiftMult instead.
            if (t.Id == "hospitality")
                foreach (var s in AnnoWorld.Data.Sites.Where(x => x.Kind == (int)SiteKind.Clan))
                    s.Relation = Mathf.Min(100f, s.Relation + 20f);
            // Persists the spent knowledge and goods together with the new entry in Techs.
            AnnoWorld.Save();
            return null;
        }

        // ════════════════════════════ EFFECTS
        public static float GatherSpeed(Job j)
        {
            // The bonuses multiply together. For example, Holz with Flint Tools, Sharp Axes and
            // Flametal Forges gives 1.25 × 1.25 × 1.25 ≈ 1.95. Stein with Flint Tools and Iron
            // Tools gives 1.25 × 1.3 = 1.625.
            float m = 1f;
            if (Has("flinttools") && (j == Job.Holz || j == Job.Stein || j == Job.Sammeln || j == Job.Jagd)) m *= Tech.Drill;
            if (Has("sharpaxes") && j == Job.Holz) m *= Tech.Drill;
            if (Has("irontools") && j == Job.Stein) m *= 1.3f;
            // Flametal Forges applies to every job, not only the gathering jobs listed above.
            if (Has("flametalforges")) m *= Tech.Drill;
            return m;
        }

        /// <summary>
        /// Flat extra goods per trip. With both researches it is +10.
        /// </summary>
        public static int CarryBonus => (Has("frames") ? 5 : 0) + (Has("wheelbarrows") ? 5 : 0);
        /// <summary>
        /// A product of four factors. For example, Thing, an active feast, Hall of Heroes at
        /// Ages.Current 3 and the World Tree Shrine give 1.1 × 2 × 1.15 × 1.2 ≈ 3.04. The Hall of
        /// Heroes factor is driven by Ages.Current.
        /// </summary>
        public static float TaxMult => (Has("thing") ? 1.1f : 1f) * (FeastActive ? 2f : 1f) * (Has("hallofheroes") ? 1f + 0.05f * Ages.Current : 1f) * (Has("worldtreeshrine") ? 1.20f : 1f);
        /// <summary>
        /// 1.25 with Spear Drill. It is also the base of SoldierHealthMult.
        /// </summary>
        public static float SoldierMult { get { return Has("speardrill") ? Tech.Drill : 1f; } }
        public static float MarchMult { get { return Has("warhorn") ? 1.2f : 1f; } }
        /// <summary>
        /// With both researches, raiders take 0.5 × 0.75 = 0.375 of the loot.
        /// </summary>
        public static float RaidLootMult => (Has("palisade") ? 0.5f : 1f) * (Has("nightwatch") ? 0.75f : 1f);
        /// <summary>
        /// With both researches this is 2 × 1.5 = 3.
        /// </summary>
        public static float GrowthMult => (Has("midwives") ? 2f : 1f) * (Has("freya") ? 1.5f : 1f);
        public static int GrowthStep()
        {
            // the fraction of the multiplier becomes a chance of one more
            float g = GrowthMult;
            // With Freya only, g = 1.5, so whole = 1. Random.value is below 0.5 about half the
            // time, so the step averages 1.5.
            int whole = Mathf.FloorToInt(g);
            // When g is a whole number the fraction is 0, and Random.value < 0 never holds, so the
            // step is exactly g.
            return Random.value < g - whole ? whole + 1 : whole;
        }
        public static float FieldMult => Has("croprotation") ? 0.8f : 1f;
        public static float GiftMult => Has("hospitality") ? 2f : 1f;
        public static float StorageMult => Has("bigstore") ? 1.5f : 1f;
        public static float WalkMult => Has("pavedroads") ? 1.2f : 1f;
        public static int HouseBonus => Has("biggerhouses") ? 1 : 0;
        /// <summary>
        /// Ballista Towers give 75 whether or not Watchtower is researched. Watchtower alone gives
        /// 60, which is 45 + 15.
        /// </summary>
        public static float TowerRange => Has("ballistatowers") ? 75 : Has("watchtower") ? 60 : 45;
        public static float TowerDamage => Has("ballistatowers") ? 2 : 1;
        /// <summary>
        /// 0.7 with Watchtower. Ballista Towers do not change it.
        /// </summary>
        public static float TowerReload => Has("watchtower") ? 0.7f : 1f;
        /// <summary>
        /// Spear Drill and Shield Wall stack to 1.25 × 1.25 = 1.5625.
        /// </summary>
        public static float SoldierHealthMult => SoldierMult * (Has("shieldwall") ? Drill : 1f);

        /// <summary>
        /// What a Meadery within 40 m of the house raises its taxes by, with Mead Hall researched.
        /// A ruined Meadery does not count.
        /// </summary>
        public static float KarlTaxBonus(Vector3 house)
        {
            // Without Mead Hall the bonus is 0, and no buildings are searched.
            if (!Has("meadhall")) return 0f;
            // The first intact Brauerei strictly within 40 m (squared distance under 1600) returns
            // 0.25. Several nearby ones do not stack.
            foreach (var h in Ledger.Of(BType.Brauerei))
                if ((h.Pos - house).sqrMagnitude < 1600f && !Ruins.Is(h.Z)) return 0.25f;
            return 0f;
        }

        /// <summary>
        /// Festival Grounds lengthens the feast from 180 to 300 seconds.
        /// </summary>
        public static float FeastSeconds => Has("festivalgrounds") ? 300f : 180f;
        /// <summary>
        /// The cooldown counts from the feast's start, because HoldFeast sets FeastNext from the
        /// same Clock. Without Festival Grounds a new feast is possible 1200 s after the last one
        /// began.
        /// </summary>
        public static float FeastCooldown => Has("festivalgrounds") ? 600f : 1200f;

        /// <summary>
        /// The feast stays active while FeastEnd lies ahead of the world Clock. Before the first
        /// feast FeastEnd is presumably not ahead of Clock, so it reads false.
        /// </summary>
        public static bool FeastActive => AnnoWorld.Loaded && AnnoWorld.Data.FeastEnd > AnnoWorld.Data.Clock;
        /// <summary>
        /// Clamped to 0 after the feast ends, and 0 while no world is loaded.
        /// </summary>
        public static float FeastLeft => AnnoWorld.Loaded ? Mathf.Max(0, (AnnoWorld.Data.FeastEnd - AnnoWorld.Data.Clock)) : 0;
        /// <summary>
        /// A value above 0 means HoldFeast refuses with the minutes left.
        /// </summary>
        public static float FeastReadyIn => AnnoWorld.Loaded ? Mathf.Max(0, AnnoWorld.Data.FeastNext - AnnoWorld.Data.Clock) : 0;
        /// <summary>Trade: buying cheaper, selling dearer.</summary>
        public static float BuyMult => Has("haggling") ? 0.85f : 1f;
        /// <summary>
        /// Together with BuyMult: 0.85 when buying, 1.10 when selling, and 1 for both without
        /// Haggling.
        /// </summary>
        public static float SellMult => Has("haggling") ? 1.10f : 1f;
        /// <summary>Caravans over land take this share of the time.</summary>
        public static float TravelMult => Has("loxcaravans") ? 0.5f : 1f;
        /// <summary>Ships carry 50% more goods per voyage.</summary>
        public static float CargoMult => Has("tradefleet") ? 1.5f : 1f;
        /// <summary>All production buildings work 20% faster.</summary>
        public static float ProductionMult => Has("dvergrengineering") ? 1.2f : 1f;
        /// <summary>Knowledge generation (+50% with the World Tree Shrine).</summary>
        public static float KnowledgeMult => Has("worldtreeshrine") ? 1.5f : 1f;
        /// <summary>
        /// Fire Arrows give archers 1.5 times damage.
        /// </summary>
        public static float ArrowMult => Has("firearrows") ? 1.5f : 1f;
        /// <summary>The fog clears this much faster around every place found.</summary>
        public static float ScoutRevealMult => Has("wisplanterns") ? 1.5f : 1f;
        /// <summary>Putting out a fire costs this much.</summary>
        public static int FireCost => Has("villagewell") ? 0 : 15;
        /// <summary>
        /// Feast Days make festivals 450 s instead of 300 s, "half as long again".
        /// </summary>
        public static float FestivalSeconds => Has("feastdays") ? 450f : 300f;
        /// <summary>A raid is announced this much earlier.</summary>
        public static float SignalDelay => Has("signalfires") ? 60f : 0f;

        /// <summary>Hold the skald's feast by hand: costs mead now.</summary>
        public static string HoldFeast()
        {
            if (!AnnoWorld.Loaded) return "No town";
            if (!Has("skaldfeast")) return "Research Skald Feast first";
            if (FeastActive) return "The feast is still going";
            // Minutes are rounded up, so 61 seconds left reads "2 min".
            if (FeastReadyIn > 0) return $"The next feast is possible in {Mathf.CeilToInt(FeastReadyIn / 60)} min";
            var cost = new List<Need> { new Need("Mead", FeastMead, Defs.Mead) };
            // Under FreeBuild the mead is neither checked nor spent.
            if (!DevTools.FreeBuild) { if (!Economy.Has(cost, 1)) return $"Needs {FeastMead} mead"; Economy.Spend(cost, 1); }
            // Both timestamps are set from the same Clock reading. The feast end and the cooldown
            // therefore start together.
            AnnoWorld.Data.FeastEnd = AnnoWorld.Data.Clock + FeastSeconds;
            AnnoWorld.Data.FeastNext = AnnoWorld.Data.Clock + FeastCooldown;
            AnnoWorld.Note("Held a skald feast");
            // Saving here keeps the feast timers if the world is reloaded.
            AnnoWorld.Save();
            return null;
        }

        // ════════════════════════════ KNOWLEDGE PER MINUTE
        static float t;
        /// <summary>
        /// Written by Tick every five seconds. It holds the last rate per minute, after
        /// KnowledgeMult is applied.
        /// </summary>
        public static float PerMinute;

        /// <summary>
        /// Expects elapsed seconds each call. The static t starts at 0, so the first call after
        /// load computes straight away.
        /// </summary>
        public static void Tick(float dt)
        {
            // The countdown does not advance while no world is loaded.
            if (!AnnoWorld.Loaded) return;
            t -= dt;
            if (t > 0) return;
            // Resets to a fixed 5 s rather than adding to t, so time beyond zero in a long frame
            // is dropped.
            t = 5f;
            // m is knowledge per minute. Each fire adds SkaldRate times its level multiplier. A
            // Free site adds 1, a Razed site adds 2, and other statuses add 0.
            float m = 0;
            // each Skaldenfeuer for itself, by its level
            foreach (var h in Ledger.Of(BType.Skaldenfeuer)) m += SkaldRate(h.Pos) * Levels.Mult(Levels.Of(h.Z));
            // settlements found in the world
            foreach (var s in AnnoWorld.Data.Sites) m += s.Status == (int)SiteStatus.Free ? 1f : s.Status == (int)SiteStatus.Razed ? 2f : 0f;
            // With Seers, each Jarlshof that is not in ruins adds 1 per minute.
            if (Has("seers")) m += Ledger.Houses(HType.Jarlshof).Count(e => !Ruins.Is(e.Z));
            m *= KnowledgeMult;
            PerMinute = m;
            // Converts the per-minute rate to one 5-second share. For example, one fire at level
            // multiplier 1 with 4 houses (3), one Razed site (2) and two Jarl Halls (2) gives 7.
            // With the World Tree Shrine that becomes 10.5 per minute, or 0.875 per tick.
            AddKnowledge(m * 5f / 60f);
        }

        /// <summary>One Skaldenfeuer's share, with its own level.</summary>
        public static float SkaldRate(AnnoBuilding b) => SkaldRate(b.transform.position) * Levels.Mult(b);

        /// <summary>The rule: 1 knowledge for the fire, +0.5 for each house within 30 m of it, counting at most twelve.</summary>
        public static float SkaldRate(UnityEngine.Vector3 p)
        {
            // Counts every building whose Def is a house strictly within 30 m (squared distance
            // under 900) of p.
            int near = Ledger.Buildings.Count(h => h.Def.IsHouse && (h.Pos - p).sqrMagnitude < 900);
            // Capped at twelve houses, so one fire gives at most 1 + 6 = 7. For example, four
            // nearby houses give 1 + 2 = 3.
            return 1f + 0.5f * Mathf.Min(12, near);
        }
    }
}
