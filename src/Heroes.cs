/*
 * Keeps the hero records in the world data and runs everything around them: generating and hiring
 * tavern candidates, spawning bodies whose stats and gear follow class, level and gear age,
 * switching modes, carrying followers through portals and on ships, healing, wages, falls and
 * experience. The records are what is saved; bodies are respawned from them by Spawn and Rebody
 * and found again through Hero.All, or through Roster.HeroZdos when not loaded here. Tick does the
 * per-frame work in a fixed order: hotkey, travel, healing every 2 s, then catch-up and rejoin
 * once a second. Co-op peers share kills, damage multipliers and body fetches through ZDO values
 * and routed RPCs set up by Register.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    // Heroes: named vikings you hire at the tavern. They follow you, travel with you through
    // portals and on ships, level up with kills and return to their tavern when they fall.
    public static class Heroes
    {
        // Classes.
        public const int Warrior = 0;  // sword & shield, a lot of health
        public const int Berserker = 1;  // two-handed weapon, high damage
        public const int Hunter = 2;  // bow, stays at range
        public const int Volva = 3;  // healer

        /// <summary>
        /// ZDO int that holds the hero Id on a body; 0 means the object is no hero.
        /// </summary>
        public const string Key = "anno_hero";
        /// <summary>
        /// ZDO bool set while a body travels through a portal; Travel hides every body that carries
        /// it until it is revealed near the player.
        /// </summary>
        public const string TravelKey = "anno_htrav";
        /// <summary>
        /// FollowRefusal counts the other following heroes against this, so at most three follow at
        /// once.
        /// </summary>
        public const int MaxFollowers = 3;
        /// <summary>
        /// 600 s, shown as 10 minutes in Fall.
        /// </summary>
        public const float DownSeconds = 600f;
        public const int MaxLevel = 10;
        public const float CampaignBasePower = 2f;

        /// <summary>
        /// These arrays and ClassHealth and ClassDamage are indexed by class 0..3; lookups clamp
        /// Cls, so an out-of-range class uses the nearest one.
        /// </summary>
        public static readonly string[] ClassName = { "Warrior", "Berserker", "Hunter", "Völva" };
        public static readonly string[] ClassDesc =
        {
            "Sword and shield, lots of health, stands in front.",
            "Two-handed weapon, hits hard, lighter armor.",
            "Bow, keeps her distance and shoots from up to 30 m.",
            "Seeress: heals you and everyone near her, fights only a little.",
        };
        // Icon items per class, for the hero window.
        public static readonly string[] ClassIcon = { "SwordIron", "Battleaxe", "BowHuntsman", "MaceIron" };
        /// <summary>
        /// Health and damage factors per class; Warrior 1.30 health, Berserker 1.30 damage.
        /// </summary>
        static readonly float[] ClassHealth = { 1.30f, 1.10f, 0.85f, 0.80f };
        static readonly float[] ClassDamage = { 1.00f, 1.30f, 1.10f, 0.70f };

        // Gear per class and age (index per gear age 1..6): weapon, shield, chest, legs, helmet, cape.
        static readonly string[][][] Gear = {
            new[] { null,  // Warrior
                new[] { "SwordBronze", "ShieldBronzeBuckler", "ArmorBronzeChest", "ArmorBronzeLegs", "HelmetBronze", "CapeDeerHide" },
                new[] { "SwordIron", "ShieldBanded", "ArmorIronChest", "ArmorIronLegs", "HelmetIron", "CapeTrollHide" },
                new[] { "SwordSilver", "ShieldSilver", "ArmorWolfChest", "ArmorWolfLegs", "HelmetDrake", "CapeWolf" },
                new[] { "SwordBlackmetal", "ShieldBlackmetal", "ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded", "CapeLox" },
                new[] { "SwordMistwalker", "ShieldCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs", "HelmetCarapace", "CapeFeather" },
                new[] { "SwordNiedhogg", "ShieldFlametal", "ArmorFlametalChest", "ArmorFlametalLegs", "HelmetFlametal", "CapeAsh" } },
            new[] { null,  // Berserker
                new[] { "AtgeirBronze", "", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "HelmetTrollLeather", "CapeTrollHide" },
                new[] { "Battleaxe", "", "ArmorRootChest", "ArmorRootLegs", "HelmetRoot", "CapeTrollHide" },
                new[] { "BattleaxeCrystal", "", "ArmorFenringChest", "ArmorFenringLegs", "HelmetFenring", "CapeWolf" },
                new[] { "AtgeirBlackmetal", "", "ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded", "CapeLox" },
                new[] { "THSwordKrom", "", "ArmorCarapaceChest", "ArmorCarapaceLegs", "HelmetCarapace", "CapeFeather" },
                new[] { "THSwordSlayer", "", AshChest,
                    AshLegs,
                    AshHelm, "CapeAsh" } },
            new[] { null,  // Hunter
                new[] { "BowFineWood", "ArrowBronze", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "HelmetTrollLeather", "CapeTrollHide" },
                new[] { "BowHuntsman", "ArrowIron", "ArmorRootChest", "ArmorRootLegs", "HelmetRoot", "CapeTrollHide" },
                new[] { "BowDraugrFang", "ArrowSilver", "ArmorFenringChest", "ArmorFenringLegs", "HelmetFenring", "CapeWolf" },
                new[] { "BowDraugrFang", "ArrowNeedle", "ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded", "CapeLinen" },
                new[] { "BowSpineSnap", "ArrowCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs", "HelmetCarapace", "CapeFeather" },
                new[] { "BowAshlands", "ArrowCharred", AshChest,
                    AshLegs,
                    AshHelm, "CapeAsh" } },
            new[] { null,  // Volva
                new[] { "MaceBronze", "ShieldWood", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "HelmetTrollLeather", "CapeDeerHide" },
                new[] { "MaceIron", "ShieldWood", "ArmorRootChest", "ArmorRootLegs", "HelmetRoot", "CapeTrollHide" },
                new[] { "MaceSilver", "ShieldSilver", "ArmorFenringChest", "ArmorFenringLegs", "HelmetFenring", "CapeWolf" },
                new[] { "MaceNeedle", "ShieldBlackmetal", "ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded", "CapeLinen" },
                new[] { "MaceNeedle", "ShieldCarapace", "ArmorMageChest", "ArmorMageLegs", "HelmetMage", "CapeFeather" },
                new[] { "MaceEldner", "ShieldFlametal", "ArmorMageChest_Ashlands|ArmorMageAshlandsChest",
                    "ArmorMageLegs_Ashlands|ArmorMageAshlandsLegs", "HelmetMage_Ashlands|HelmetAshlandsMage", "CapeAsh" } },
        };

        /// <summary>
        /// Gear is indexed [class][gear age][slot], with index 0 null so ages 1..6 index it
        /// directly. An empty string means the class has no item in that slot, and a '|' separates
        /// alternative prefab names that GearOf tries in order; these three constants hold such
        /// alternatives.
        /// </summary>
        const string AshChest = "ArmorAshlandsMediumChest|ArmorMediumAshlandsChest|ArmorMediumChest_Ashlands";
        const string AshLegs = "ArmorAshlandsMediumlegs|ArmorMediumAshlandsLegs|ArmorMediumLegs_Ashlands";
        const string AshHelm = "HelmetAshlandsMediumHood|HelmetAshlandsMedium|HelmetMedium_Ashlands";

        /// <summary>
        /// Candidates picks from these with its seeded random, so the same seed always gives the
        /// same name.
        /// </summary>
        static readonly string[] Male = { "Bjorn", "Ragnar", "Leif", "Sigurd", "Halvard", "Torvald", "Gunnar",
            "Eirik", "Ulf", "Hakon", "Sven", "Ivar", "Arne", "Knut", "Orm", "Thorstein", "Vidar", "Asger", "Rolf", "Egil" };
        static readonly string[] Female = { "Sigrun", "Astrid", "Freydis", "Gudrun", "Ingrid", "Thora", "Ragnhild", "Solveig",
            "Hilda", "Brynja", "Eir", "Runa", "Sigrid", "Yrsa", "Alfhild", "Gunnhild", "Liv", "Svala", "Dagny", "Hervor" };

        /// <summary>
        /// The single list of records, stored in the world data and saved with it; every other hero
        /// list here is filtered from it.
        /// </summary>
        public static List<HeroData> All => AnnoWorld.Data.Heroes;

        /// <summary>
        /// 1 + Ages.Current, kept between 2 and 7: age 1 gives 2, age 3 gives 4, age 6 or more
        /// gives 7.
        /// </summary>
        public static int MaxHeroes => Mathf.Clamp(1 + Ages.Current, 2, 7);

        /// <summary>
        /// Network time when ZNet exists, otherwise Time.time; Back and Now must come from the same
        /// clock to compare.
        /// </summary>
        static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

        /// <summary>
        /// Linear search of the records; null for id 0 or while no world is loaded.
        /// </summary>
        public static HeroData Get(int id) => id == 0 || !AnnoWorld.Loaded ? null : All.FirstOrDefault(h => h.Id == id);
        public static HeroData Of(ZDO z) => z == null ? null : Get(z.GetInt(Key, 0));
        public static bool IsHero(ZDO z) => z != null && z.GetInt(Key, 0) != 0;
        public static bool Exists(ZDO z) => IsHero(z);
        /// <summary>
        /// A record with Owner 0 counts as owned by every player.
        /// </summary>
        public static bool Mine(HeroData h) => h != null && (h.Owner == 0 || h.Owner == Col.PlayerId());
        public static List<HeroData> MineAll() => AnnoWorld.Loaded ? All.Where(Mine).ToList() : new List<HeroData>();

        /// <summary>
        /// Only a valid body counts, so a record whose body is not loaded on this peer gives null.
        /// </summary>
        public static Hero Body(HeroData h) =>
            h == null ? null : Hero.All.FirstOrDefault(x => x != null && x.Id == h.Id && x.Valid);

        // True when the soldier is a hero that is not guarding the town.
        public static bool Away(Soldier s)
        {
            // Mode 1 and mode 2 both count as away; only mode 0 stays in town.
            HeroData d = s != null ? Of(s.ZdoRef) : null;
            return d != null && d.Mode != 0;
        }

        public static string ModeText(HeroData h)
        {
            // Minutes are rounded up, so 61 s left shows 2 min. Once Back has passed, the text
            // waits for town, since Rejoin clears Down only when a tavern is loaded.
            if (h.Down) { int m = Mathf.Max(0, Mathf.CeilToInt((float)(h.Back - Now) / 60f)); return m <= 0 ? "wounded, back at the tavern as soon as you are in town" : "wounded, back at the tavern in " + m + " min"; }
            if (OnCampaign(h)) return "on campaign with your army";
            if (h.Unpaid > 0 && h.Mode == 0) return "waiting for the pay";
            switch (h.Mode) { case 1: return "following you"; case 2: return "waiting where you left them"; default: return "guarding the town"; }
        }

        /// <summary>
        /// Example: a Warrior with gear age 3 at level 5 gets (200 + 120) × 1.30 × 1.32 = 549.12.
        /// </summary>
        public static float Health(HeroData h) =>
            (200f + 60f * (Mathf.Clamp(h.GearAge, 1, 6) - 1)) * ClassHealth[Mathf.Clamp(h.Cls, 0, 3)] * (1f + 0.08f * (h.Level - 1));

        // Published on the hero's own ZDO, so every peer scales the damage this hero deals through Harmony.
        public const string DamageKey = "anno_hdmg";
        /// <summary>
        /// Only the owner writes the multiplier; ScaleDamage on peers without the record reads it
        /// from the ZDO.
        /// </summary>
        static void PublishDamage(Soldier s, HeroData h)
        {
            ZNetView nv = s != null ? s.GetComponent<ZNetView>() : null;
            if (nv != null && nv.IsValid() && nv.IsOwner()) nv.GetZDO().Set(DamageKey, DamageMult(h));
        }

        // Strength for a campaign against a base.
        public static float CampaignPower(HeroData h) =>
            CampaignBasePower * ClassHealth[Mathf.Clamp(h.Cls, 0, 3)] * (1f + 0.08f * (h.Level - 1)) * DamageMult(h);

        public static bool OnCampaign(HeroData h)
        {
            // Campaign state lives on the body's ZDO ("anno_exp" non-zero) in Roster.HeroZdos, not
            // in the record.
            ZDO z = h == null ? null : Roster.HeroZdos.FirstOrDefault(x => x != null && x.IsValid() && x.GetInt(Key, 0) == h.Id);
            return z != null && z.GetInt("anno_exp", 0) != 0;
        }

        /// <summary>
        /// The first matching reason is returned; null means the hero may go on campaign.
        /// </summary>
        public static string CampaignRefusal(HeroData h)
        {
            if (h == null || !Mine(h)) return "Not your hero";
            if (h.Down) return h.Name + " is wounded";
            if (h.Unpaid > 0) return h.Name + " wants the pay first";
            if (OnCampaign(h)) return h.Name + " is already on campaign";
            if (h.Mode != 0) return h.Name + " is not in town (send them home first)";
            return null;
        }

        /// <summary>
        /// Example: a Hunter at level 10 deals 1.10 × 1.54 = 1.694 times normal damage.
        /// CampaignPower multiplies this in, so a level 1 Berserker has 2 × 1.10 × 1 × 1.30 = 2.86.
        /// </summary>
        public static float DamageMult(HeroData h) =>
            ClassDamage[Mathf.Clamp(h.Cls, 0, 3)] * (1f + 0.06f * (h.Level - 1));

        /// <summary>
        /// Returns up to six prefab names in slot order; slots with no usable prefab are skipped,
        /// so the list can be shorter.
        /// </summary>
        public static List<string> GearOf(int cls, int age)
        {
            var list = new List<string>();
            string[][] set = Gear[Mathf.Clamp(cls, 0, 3)];
            for (int i = 0; i < 6; i++)
            {
                // Falls back to an earlier age when no prefab of this age exists.
                string pick = null;
                // The search starts at the clamped gear age and walks down to age 1; for example,
                // if no age 6 chest name is known, the age 5 chest is taken.
                for (int a = Mathf.Clamp(age, 1, 6); a >= 1; a--)
                {
                    string name = set[a][i];
                    // An empty entry stops the search at once, so a Berserker never falls back to
                    // a shield from another age.
                    if (name.Length == 0) break;  // this class has no item in this slot
                    // The first alternative known to the item database wins; without an ObjectDB
                    // no name matches and the list comes back empty.
                    pick = name.Split('|').FirstOrDefault(n => ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(n) != null);
                    if (pick != null) break;
                }
                if (pick != null) list.Add(pick);
            }
            return list;
        }

        // Stats and gear for the body (called after spawn).
        public static void Setup(Soldier s)
        {
            // The record is found through the ZDO key, so Spawn writes Key before it calls Setup.
            HeroData h = Of(s.ZdoRef);
            if (h == null || s.Hum == null) return;
            // Hero.Update compares this name with the record to decide whether the body must be
            // respawned.
            s.Hum.m_name = h.Name;
            s.Hum.m_health = Health(h);
            PublishDamage(s, h);
            // Names the database does not know are filtered out, so default items hold only real
            // prefabs.
            if (ObjectDB.instance != null)
                s.Hum.m_defaultItems = GearOf(h.Cls, h.GearAge).Select(n => ObjectDB.instance.GetItemPrefab(n)).Where(p => p != null).ToArray();
            if (s.AI != null)
            {
                // View, hearing, alert and chase ranges, in metres, for the hero's AI.
                s.AI.m_viewRange = 35f; s.AI.m_hearRange = 30f;
                s.AI.m_alertRange = 22f; s.AI.m_maxChaseDistance = 40f;
            }
        }

        // ===================== tavern ===================================================
        public class Candidate
        {
            /// <summary>
            /// A fresh record with no Id or Owner yet; Hire fills those in.
            /// </summary>
            public HeroData Data;
            public int Cost;
            public int Slot;  // part of the daily hire stock, remembered in the tavern ZDO
        }

        /// <summary>
        /// Example: level 3 with gear age 2 costs 50 + 120 + 40 = 210 coins.
        /// </summary>
        public static int HireCost(HeroData h) => 50 + 40 * h.Level + 40 * (Mathf.Clamp(h.GearAge, 1, 6) - 1);
        /// <summary>
        /// Example: level 4 costs 15 + 40 = 55 coins.
        /// </summary>
        public static int HealCost(HeroData h) => 15 + 10 * h.Level;
        /// <summary>
        /// Depends only on the current age, not on the hero: age 3 costs 120 coins.
        /// </summary>
        public static int GearCost(HeroData h) => 40 * Mathf.Clamp(Ages.Current, 1, 6);

        // The same three arrive at a tavern for the whole day, so there is a real
        // decision to make instead of a reroll.
        static int Day()
        {
            // Without an EnvMan every call returns day 0, so the offers stay the same.
            return EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
        }

        /// <summary>
        /// Offers are deterministic: the same tavern Bid, day and slot give the same seed, so the
        /// three offers stay the same all day. Hired slots are kept as a bitmask under
        /// "anno_tv_hired", which counts only while "anno_tv_day" matches today; a stored older day
        /// counts as nothing hired.
        /// </summary>
        public static List<Candidate> Candidates(AnnoBuilding tavern)
        {
            var list = new List<Candidate>();
            if (tavern == null || !tavern.Valid) return list;
            ZDO z = tavern.NV.GetZDO();
            int day = Day();
            // A missing day key reads as -1, which never matches, so a new tavern starts with no
            // slots taken.
            int taken = z.GetInt("anno_tv_day", -1) == day ? z.GetInt("anno_tv_hired", 0) : 0;
            int age = Mathf.Clamp(Ages.Current, 1, 6);
            for (int s = 0; s < 3; s++)
            {
                // Example: taken = 5 (binary 101) hides slots 0 and 2 and offers only slot 1.
                if ((taken & (1 << s)) != 0) continue;  // already hired today, back tomorrow
                int seed = tavern.Bid * 7919 + day * 104729 + s * 31 + 17;
                var rnd = new System.Random(seed);
                // Look is drawn first, and gender comes from a second random seeded with Look, so
                // gender follows from Look alone.
                int look = rnd.Next(1, int.MaxValue);
                bool female = new System.Random(look).NextDouble() < 0.45;
                // Level is 1 to 3, or 2 to 4 from age 4 on; the clamp to 5 is a cap this range
                // never reaches.
                var h = new HeroData
                {
                    Cls = rnd.Next(4),
                    Level = Mathf.Clamp(1 + rnd.Next(3) + (age >= 4 ? 1 : 0), 1, 5),
                    Look = look,
                    GearAge = age,
                    Tavern = tavern.Bid,
                };
                // The name index is drawn after class and level, so it belongs to the same seeded
                // sequence.
                h.Name = female ? Female[rnd.Next(Female.Length)] : Male[rnd.Next(Male.Length)];
                // Example: level 3 at age 4 asks 2 + 3 + 3 = 8 coins per round.
                h.Wage = 2 + h.Level + (age - 1);
                list.Add(new Candidate { Data = h, Cost = HireCost(h), Slot = s });
            }
            return list;
        }

        public static string Hire(AnnoBuilding tavern, Candidate c)
        {
            if (tavern == null || !tavern.Valid || c == null) return "The tavern is gone";
            if (Ruins.Is(tavern)) return "The tavern is in ruins – rebuild it first";
            // Only this player's records count toward the cap.
            if (MineAll().Count >= MaxHeroes)
                return "You have " + MaxHeroes + " heroes, the most for now (one more with every boss you defeat)";
            // Coins are checked and spent before any record exists, so a failed spawn after this
            // point does not refund them.
            if (!DevTools.FreeBuild)
            {
                if (Economy.Count("Coins") < c.Cost) return "Missing: " + (c.Cost - Economy.Count("Coins")) + " coins";
                Economy.Spend("Coins", c.Cost);
            }
            HeroData h = c.Data;
            // Id and Owner are set on the candidate's own record, which then becomes the saved
            // hero.
            h.Id = AnnoWorld.NewId();
            h.Owner = Col.PlayerId();
            h.Mode = 0;
            // The hero joins the list before the rally index is taken, so All.IndexOf(h) puts him
            // in his own spot of four.
            All.Add(h);
            ZDO z = tavern.NV.GetZDO();
            int day = Day();
            int taken = z.GetInt("anno_tv_day", -1) == day ? z.GetInt("anno_tv_hired", 0) : 0;
            // The tavern ZDO is claimed before the day and bitmask are written.
            tavern.NV.ClaimOwnership();
            z.Set("anno_tv_day", day);
            z.Set("anno_tv_hired", taken | (1 << c.Slot));
            // Spawn failures are not reported; the record stays in All and Rejoin later spawns a
            // body at the tavern.
            Spawn(h, Rally(tavern, All.IndexOf(h)));
            Features.Use("hero.hire");
            AnnoWorld.Save();
            return null;
        }

        // A small spot in front of a tavern where idle heroes wait. Front of the square when
        // the forecourt is laid out, one fixed spot before.
        public static Vector3 Rally(AnnoBuilding tavern, int i)
        {
            // Uses the tavern's live transform as anchor; RallyAt reads the stored layout from its
            // ZDO.
            return RallyAt(tavern.NV.GetZDO(), tavern.transform.position, tavern.transform.rotation, i);
        }

        // Same spot from the stored layout, so it also works for heroes whose tavern is not loaded.
        static Vector3 RallyAt(ZDO z, Vector3 anchor, Quaternion anchorRot, int i)
        {
            // "anno_hd" above 0 means a forecourt layout is stored, with its centre in
            // "anno_cx"/"anno_cz" and its yaw in "anno_cyaw"; otherwise the tavern transform is
            // used.
            float depth = z.GetFloat("anno_hd", 0);
            Vector3 at = depth > 0 ? new Vector3(z.GetFloat("anno_cx", anchor.x), anchor.y, z.GetFloat("anno_cz", anchor.z)) : anchor;
            Quaternion rot = depth > 0 ? Quaternion.Euler(0f, z.GetFloat("anno_cyaw", anchorRot.eulerAngles.y), 0f) : anchorRot;
            // The spot lies max(depth, 2) + 2.5 m forward, in one of four side slots (i % 4 - 1.5)
            // × 1.8 m: index 0 at -2.7, 1 at -0.9, 2 at 0.9, 3 at 2.7, and index 4 shares slot 0.
            Vector3 p = at + rot * (Vector3.forward * (Mathf.Max(depth, 2f) + 2.5f) + Vector3.right * ((i % 4 - 1.5f) * 1.8f));
            p.y = Util.Ground(p);
            return p;
        }

        static Ledger.Entry TavernEntry(HeroData h)
        {
            // Prefers the living ledger entry of the hero's own tavern, then any living tavern,
            // else null.
            Ledger.Entry e = Ledger.Of(BType.Taverne).FirstOrDefault(x => x.Alive && x.Bid == h.Tavern);
            return e ?? Ledger.Of(BType.Taverne).FirstOrDefault(x => x.Alive);
        }

        public static Soldier Spawn(HeroData h, Vector3 pos, ZDO orders = null)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("AnnoViking") : null;
            if (prefab == null) { Plugin.Warn("[Heroes] AnnoViking prefab missing"); return null; }
            // Stamped before the prefab checks, so Rejoin leaves this id alone for 12 s even if
            // spawning fails.
            spawned[h.Id] = Time.time;
            // The body appears 0.3 m above the given point.
            var go = UnityEngine.Object.Instantiate(prefab, pos + Vector3.up * 0.3f, Quaternion.identity);
            ZNetView nv = go.GetComponent<ZNetView>();
            // Returns null without a valid view, leaving the new object unconfigured.
            if (nv == null || !nv.IsValid()) return null;
            ZDO z = nv.GetZDO();
            // All ZDO values are written before the Soldier and Hero components are set up, so
            // Setup and Hero.Id find the hero key.
            z.Set(Key, h.Id);
            Col.Stamp(z);
            z.Set("anno_hbid", h.Tavern);
            z.Set("anno_job", (int)Job.Soldier);
            z.Set("anno_tier", 3);
            z.Set("anno_kind", h.Cls == Hunter ? 2 : 0);
            z.Set("anno_look", h.Look);
            // When respawning, the old body's orders and state are copied so the new body carries
            // on.
            if (orders != null) CopyOrders(orders, z);
            if (go.GetComponent<OwnKeeper>() == null) go.AddComponent<OwnKeeper>();
            var s = go.GetComponent<Soldier>() ?? go.AddComponent<Soldier>();
            s.HutBid = h.Tavern;  // home tavern, so they defend and return there first
            // Setup gives name, health, damage and default gear from the record; the Hero
            // component added after it keeps the body in line.
            Setup(s);
            if (go.GetComponent<Hero>() == null) go.AddComponent<Hero>();
            return s;
        }

        static void CopyOrders(ZDO from, ZDO to)
        {
            to.Set("anno_hasord", from.GetBool("anno_hasord", false));
            to.Set("anno_ord", from.GetVec3("anno_ord", Vector3.zero));
            to.Set("anno_patrol", from.GetBool("anno_patrol", false));
            to.Set("anno_pa", from.GetVec3("anno_pa", Vector3.zero));
            to.Set("anno_pb", from.GetVec3("anno_pb", Vector3.zero));
            to.Set("anno_ptob", from.GetBool("anno_ptob", true));
            to.Set("anno_exp", from.GetInt("anno_exp", 0));
            to.Set("anno_uid", from.GetInt("anno_uid", 0));
            to.Set("anno_aboard", from.GetBool("anno_aboard", false));
            // A body on campaign swaps its entry in Roster.HeroZdos to the new ZDO, so OnCampaign
            // and Home keep finding it.
            if (from.GetInt("anno_exp", 0) != 0) { Roster.HeroZdos.Remove(from); Roster.HeroZdos.Add(to); }
        }

        // ===================== commands ==================================================
        static AnnoBuilding TavernOf(HeroData h) =>
            AnnoBuilding.All.FirstOrDefault(b => b != null && b.Valid && b.Bid == h.Tavern) ??
            AnnoBuilding.All.FirstOrDefault(b => b != null && b.Valid && b.Type == BType.Taverne && Col.Mine(b.NV.GetZDO()));

        static void Say(string s)
        {
            // In build mode, or without a player, the message is a toast; otherwise it appears
            // centred on screen.
            if (AnnoMode.Active || Player.m_localPlayer == null) AnnoMode.Toast(s);
            else Player.m_localPlayer.Message(MessageHud.MessageType.Center, s);
        }

        public static string HoverText(HeroData h, Hero body)
        {
            if (h == null) return "";
            // The first two lines are shown to everyone: name, class, level and ModeText.
            string t = h.Name + "  <color=#b3b0a3>(" + ClassName[Mathf.Clamp(h.Cls, 0, 3)] + ", level " + h.Level + ")</color>\n<color=#b3b0a3>" + ModeText(h) + "</color>";
            // Another player's hero lists no commands, since Command and Give refuse them.
            if (!Mine(h)) return t + "\n<color=#b3b0a3>hero of another player</color>";
            t += "\n[<color=yellow><b>$KEY_Use</b></color>] " + (h.Mode == 1 ? "Wait here" : "Follow me");
            t += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Back to town";
            t += "\n[<color=yellow><b>1-8</b></color>] Give the item from your hotbar";
            // Localize replaces the $KEY_ tokens with the bound keys.
            return Localization.instance == null ? t : Localization.instance.Localize(t);
        }

        public static void Command(HeroData h, bool alt)
        {
            if (h == null) return;
            // The checks run in order: ownership, campaign, then alt sends home, and otherwise use
            // switches between follow and wait.
            if (!Mine(h)) { Say(h.Name + " follows only the one who hired them"); return; }
            if (OnCampaign(h)) { Say(h.Name + " is on campaign with your army"); return; }
            if (alt) { Home(h); return; }
            if (h.Mode == 1) Wait(h); else Follow(h);
        }

        public static string FollowRefusal(HeroData h)
        {
            if (h.Down) return h.Name + " is wounded";
            if (h.Unpaid > 0) return h.Name + " wants the pay first (not enough coins at the last tax round)";
            if (OnCampaign(h)) return h.Name + " is on campaign with your army";
            // Counts other following, non-downed heroes of this player, so re-asking a hero that
            // already follows never counts itself.
            int following = All.Count(x => x != h && Mine(x) && x.Mode == 1 && !x.Down);
            if (following >= MaxFollowers) return "At most " + MaxFollowers + " heroes follow you at once";
            return null;
        }

        public static void Follow(HeroData h)
        {
            string why = FollowRefusal(h);
            if (why != null) { Say(why); return; }
            h.Mode = 1;
            Hero b = Body(h);
            // The body is updated at once instead of at its next half-second tick.
            if (b != null) b.Apply(h);
            Features.Use("hero.follow");
            Say(h.Name + " follows you");
            AnnoWorld.Save();
        }

        public static void Wait(HeroData h)
        {
            h.Mode = 2;
            Hero b = Body(h);
            // Moving the body to its own position makes it stop and hold there; Order keeps this
            // from counting as a player command.
            if (b != null) { b.Apply(h); Order(b.S, b.transform.position); }
            Features.Use("hero.wait");
            Say(h.Name + " waits here");
            AnnoWorld.Save();
        }

        // Where a hero belongs: the forecourt of his tavern, wherever that is, else the town's home.
        public static Vector3 TavernRally(HeroData h)
        {
            // TavernOf tries loaded buildings first, so the live forecourt is used when the tavern
            // is near.
            AnnoBuilding t = TavernOf(h);
            if (t != null) return Rally(t, All.IndexOf(h));
            Ledger.Entry e = TavernEntry(h);
            // Without any tavern the town's home point is used.
            return e == null ? AnnoWorld.Home : RallyAt(e.Z, e.Pos, e.Z.GetRotation(), All.IndexOf(h));
        }

        public static void Home(HeroData h, bool quiet = false)
        {
            h.Mode = 0;
            // Leaving aboard stops KeepAboard from pulling the hero back onto the ship.
            aboard.Remove(h.Id);
            Hero b = Body(h);
            AnnoBuilding t = TavernOf(h);
            // The ledger entry is looked up only when no tavern is loaded here.
            Ledger.Entry e = t == null ? TavernEntry(h) : null;
            if (b != null)
            {
                b.Apply(h);
                if (e != null)  // his tavern is not loaded, so he is moved there directly
                {
                    Vector3 away = RallyAt(e.Z, e.Pos, e.Z.GetRotation(), All.IndexOf(h));
                    Order(b.S, away);
                    Relocate(b.gameObject, away);
                }
                else if (t != null)
                {
                    Vector3 home = Rally(t, All.IndexOf(h));
                    // A walk home shorter than 120 m flat is left to the AI; longer ones move the
                    // body straight to the forecourt.
                    if (Flat(home - b.transform.position) > 120f) Relocate(b.gameObject, home);  // long trip home
                    Order(b.S, home);
                }
            }
            else
            {
                // With no body here, the body's ZDO is edited directly: it is moved to the rally
                // spot, given a standing order there and taken off patrol.
                ZDO z = Roster.HeroZdos.FirstOrDefault(x => x != null && x.IsValid() && x.GetInt(Key, 0) == h.Id);
                Vector3? at = t != null ? Rally(t, All.IndexOf(h)) : e != null ? RallyAt(e.Z, e.Pos, e.Z.GetRotation(), All.IndexOf(h)) : (Vector3?)null;
                if (z != null && at.HasValue) { Own(z); z.SetPosition(at.Value); z.Set("anno_hasord", true); z.Set("anno_ord", at.Value); z.Set("anno_patrol", false); }
            }
            // Quiet calls still save but skip the feature count and the message.
            if (quiet) { AnnoWorld.Save(); return; }
            Features.Use("hero.home");
            Say(h.Name + " goes back to town" + (t == null && e == null ? "" : " and guards it"));
            AnnoWorld.Save();
        }

        /// <summary>
        /// True only during Order's MoveTo; OnOrder ignores moves while it is set.
        /// </summary>
        public static bool Commanding;
        static void Order(Soldier s, Vector3 p)
        {
            if (s == null) return;
            Commanding = true;  // our own move, not a player command (see OnOrder)
            // finally clears the flag even if MoveTo throws, so later player orders are still
            // seen.
            try { s.MoveTo(p); } finally { Commanding = false; }
        }

        // Any order from the player hands control back to the town.
        public static void OnOrder(Soldier s)
        {
            // Moves made by this class are skipped here, so only player orders reach the rest.
            if (Commanding || s == null) return;
            HeroData h = Of(s.ZdoRef);
            // The feature is counted for any hero, even one already guarding the town.
            if (h != null) Features.Use("hero.town_orders");
            // Only a hero that follows or waits is switched back to town mode.
            if (h == null || h.Mode == 0) return;
            h.Mode = 0;
            aboard.Remove(h.Id);
            Hero b = s.GetComponent<Hero>();
            if (b != null) b.Apply(h);
        }

        // ===================== loss ======================================================
        public static System.Collections.Generic.List<ItemDrop.ItemData> KitItems(HeroData h) =>
            LoadKit(h).GetAllItems().ToList();

        /// <summary>
        /// The record is removed first, the kit goes to the local player (or is only logged when
        /// there is none), then the body or its bare ZDO is destroyed after taking ownership.
        /// </summary>
        public static void Dismiss(HeroData h)
        {
            if (h == null) return;
            Features.Use("hero.dismiss");
            All.Remove(h);
            foreach (ItemDrop.ItemData it in LoadKit(h).GetAllItems()) GiveBack(Player.m_localPlayer, it);
            Hero b = Body(h);
            if (b != null)
            {
                ZNetView nv = b.GetComponent<ZNetView>();
                // Ownership is claimed before Destroy, so this peer is allowed to remove it.
                if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(b.gameObject); }
            }
            else
            {
                ZDO z = Roster.HeroZdos.FirstOrDefault(x => x != null && x.IsValid() && x.GetInt(Key, 0) == h.Id);
                // A bare ZDO is owned first, then destroyed through ZDOMan.
                if (z != null) { Own(z); ZDOMan.instance.DestroyZDO(z); }
            }
            AnnoWorld.Save();
        }

        public static void HealNow(HeroData h)
        {
            int cost = HealCost(h);
            if (!DevTools.FreeBuild)
            {
                if (Economy.Count("Coins") < cost) { AnnoMode.Toast("Missing: " + (cost - Economy.Count("Coins")) + " coins"); return; }
                Economy.Spend("Coins", cost);
            }
            // Only Back is moved to now; Down stays set until Rejoin sees it has passed and a
            // tavern is loaded.
            h.Back = Now;
            Features.Use("hero.heal");
            AnnoWorld.Save();
        }

        // Wears the current age's kit.
        public static void NewGear(HeroData h)
        {
            // Charged at the current age's price even when the gear is already of that age.
            int cost = GearCost(h);
            if (!DevTools.FreeBuild)
            {
                if (Economy.Count("Coins") < cost) { AnnoMode.Toast("Missing: " + (cost - Economy.Count("Coins")) + " coins"); return; }
                Economy.Spend("Coins", cost);
            }
            // The new gear age applies from the next spawn, so a loaded body is respawned.
            h.GearAge = Mathf.Clamp(Ages.Current, 1, 6);
            Features.Use("hero.gear");
            Hero b = Body(h);
            if (b != null) Rebody(h, b);
            // Ages.Lands is indexed by the new gear age for the land name.
            AnnoMode.Toast(h.Name + " wears new " + Ages.Lands[h.GearAge] + " gear");
            AnnoWorld.Save();
        }

        // Re-spawns the body with the current data (gear and stats change only at spawn).
        public static void Rebody(HeroData h, Hero body)
        {
            // Gear and stats are applied only at spawn, so a change reaches a loaded body only
            // through this respawn.
            if (h == null || body == null) return;
            Vector3 pos = body.transform.position;
            ZNetView nv = body.GetComponent<ZNetView>();
            // mine here means only that the old view is valid; only then are its orders copied and
            // the old body destroyed.
            bool mine = nv != null && nv.IsValid();
            // The new body is spawned before the old one is destroyed, at the same position.
            Spawn(h, pos, mine ? nv.GetZDO() : null);
            if (mine) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(body.gameObject); }
        }

        public static void Fallen(Character c)
        {
            // Only the peer that owns the record marks it fallen.
            HeroData h = c == null ? null : Of(c.GetComponent<ZNetView>()?.GetZDO());
            if (h != null && Mine(h)) Fall(h);
        }

        public static void Fall(HeroData h)
        {
            // A second call while already down changes nothing, so Back is not pushed further.
            if (h == null || h.Down) return;
            h.Down = true;
            h.Back = Now + DownSeconds;
            // The body is not removed here; the fallen hero returns in town mode after the wait.
            h.Mode = 0;
            AnnoMode.Notify(h.Name + " has fallen – back at the tavern in " + Mathf.RoundToInt(DownSeconds / 60f) + " minutes");
            AnnoWorld.Save();
        }

        // Once per sun round. Returns the coins taken.
        public static int PayWages()
        {
            // Returns the coins actually spent this round; 0 under free build.
            int paid = 0;
            // MineAll returns a copy, so Dismiss removing records from All does not disturb this
            // loop.
            foreach (HeroData h in MineAll())
            {
                // Free build clears any debt without charging.
                if (DevTools.FreeBuild) { h.Unpaid = 0; continue; }
                // The full wage is paid or nothing; Unpaid resets to 0 only on a full payment.
                if (Economy.Count("Coins") >= h.Wage)
                {
                    Economy.Spend("Coins", h.Wage);
                    paid += h.Wage;
                    Features.Use("hero.wage");
                    h.Unpaid = 0;
                }
                else
                {
                    h.Unpaid++;
                    // Example: three rounds in a row without enough coins give Unpaid 1, 2 and 3,
                    // and the third dismisses the hero with the kit returned.
                    if (h.Unpaid >= 3) { AnnoMode.Notify(h.Name + " left you – three rounds without pay"); Dismiss(h); }
                    else
                    {
                        // An unpaid follower stops and waits; nobody leaves before the third round.
                        if (h.Mode == 1) h.Mode = 2;
                        AnnoMode.Toast(h.Name + " wasn't paid and stops (" + h.Unpaid + "/3)");
                    }
                }
            }
            return paid;
        }

        // ===================== behaviour =================================================
        // Damage for hits delivered by heroes.
        public static void ScaleDamage(HitData hit)
        {
            // Both the record and the ZDO path end in the same DamageMult value.
            if (hit == null) return;
            Character a = hit.GetAttacker();
            Hero hb = a != null ? a.GetComponent<Hero>() : null;
            var h = hb != null ? hb.Data : null;
            // A hero body on this peer with a record: the multiplier comes from the record
            // directly.
            if (h != null) { hit.ApplyModifier(DamageMult(h)); return; }
            // Other players' heroes: the multiplier travels on the attacker's ZDO.
            ZNetView nv = a != null ? a.GetComponent<ZNetView>() : null;
            // When the attacker is no longer a live character, its ZDO is looked up by the hit's
            // attacker id.
            ZDO az = nv != null && nv.IsValid() ? nv.GetZDO()
                   : a == null && ZDOMan.instance != null && !hit.m_attacker.IsNone() ? ZDOMan.instance.GetZDO(hit.m_attacker) : null;
            if (az != null && az.GetInt(Key, 0) != 0)
            {
                float m = az.GetFloat(DamageKey, 1f);
                // A multiplier of 1 or below zero is not applied, so a missing key (default 1)
                // leaves damage alone.
                if (m > 0f && !Mathf.Approximately(m, 1f)) hit.ApplyModifier(m);
            }
        }

        // ===================== following, rejoining ======================================
        static readonly List<GameObject> hidden = new List<GameObject>();
        /// <summary>
        /// Time.time of each hero's last Spawn; Rejoin skips that hero for 12 s afterwards.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<int, float> spawned = new System.Collections.Generic.Dictionary<int, float>();

        // Teleporting takes the nearby followers along.
        public static void OnTeleport(Player p, Vector3 target)
        {
            // Only the local player's own teleport takes heroes along.
            if (p == null || p != Player.m_localPlayer || !AnnoWorld.Loaded) return;
            int taken = 0;
            foreach (Hero b in Hero.All.ToList())
            {
                HeroData h = b != null ? b.Data : null;
                if (h == null || h.Mode != 1 || !Mine(h) || !b.Valid) continue;
                // Following heroes within 30 m flat of the player board; others stay behind.
                if (Flat(b.transform.position - p.transform.position) >= 30f) continue;
                Board(b.gameObject, target);
                taken++;
            }
            // Heroes travelling from an earlier trip join in too.
            foreach (GameObject g in hidden)
            {
                ZNetView nv = g != null ? g.GetComponent<ZNetView>() : null;
                // Heroes still hidden from an earlier trip are moved to the new target as well.
                if (nv != null && nv.IsValid()) { Own(nv.GetZDO()); nv.GetZDO().SetPosition(target); }
            }
            if (taken > 0)
            {
                Plugin.Log("[Heroes] " + taken + " followers travel with you");
                // A height over 3000 at either end counts as "hero.dungeon", otherwise
                // "hero.portal".
                Features.Use(target.y > 3000f || p.transform.position.y > 3000f ? "hero.dungeon" : "hero.portal");
            }
        }

        // Mode stays 1 so they keep following after the trip.
        static void Board(GameObject go, Vector3 target)
        {
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            // The hero leaves any ship first, so KeepAboard no longer pulls it back.
            aboard.Remove(nv.GetZDO().GetInt(Key, 0));
            Own(nv.GetZDO());
            // The ZDO is marked and moved to the target; Travel reveals the body there once the
            // player has landed.
            nv.GetZDO().Set(TravelKey, true);
            nv.GetZDO().SetPosition(target);
            Hide(go);
        }

        // Keeps a travelling hero hidden until they arrive.
        static void Hide(GameObject go)
        {
            if (go == null) return;
            // The list holds each body once; deactivating is skipped when it is already inactive.
            if (!hidden.Contains(go)) hidden.Add(go);
            if (go.activeSelf) go.SetActive(false);
        }

        /// <summary>
        /// slowT counts down to the next once-a-second pass of CatchUp and Rejoin.
        /// </summary>
        static float slowT;
        /// <summary>
        /// Seconds the player has stood on the ground off a ship; reset to 0 on a ship or in the
        /// air.
        /// </summary>
        static float groundT;
        static bool wasOnShip;

        // Every frame: hotkey, ship ride, travelling, healing, keeping up, rejoining.
        public static void Tick(float dt)
        {
            // No work without a loaded world, a scene, or a living local player.
            if (!AnnoWorld.Loaded || ZNetScene.instance == null) return;
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            // Any exception is logged and the rest of this frame's pass is skipped.
            try
            {
                Hotkey();
                Travel(p, dt);
                healT -= dt;
                // Healing runs every 2 s.
                if (healT <= 0f) { healT = 2f; Healers(p); }
                slowT -= dt;
                // Returning here skips only CatchUp and Rejoin until a full second has passed.
                if (slowT > 0f) return;
                slowT = 1f;
                CatchUp(p);
                Rejoin(p);
            }
            catch (Exception e) { Plugin.Warn("[Heroes] " + e.Message); }
        }

        // The hero key: your heroes close in, or wait where you left them if they already follow.
        static void Hotkey()
        {
            // The key is ignored in build mode, while typing, or with the inventory, menu or map
            // open.
            if (AnnoMode.Active || !In.Pressed(Plugin.HeroKey.Value) || AnnoMode.TypingSomewhere()
                || InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen()) return;
            Player me = Player.m_localPlayer;
            // Only this player's heroes that are not down and whose body is within 40 m flat take
            // part.
            var near = MineAll().Where(h => !h.Down && Body(h) != null && Flat(Body(h).transform.position - me.transform.position) < 40f).ToList();
            if (near.Count == 0) { Say("No hero of yours nearby"); return; }
            // Follow when any nearby non-follower may follow, or when none follows yet; otherwise
            // all nearby followers wait. Example: one following and one wounded means nobody else
            // can follow, so the follower is told to wait.
            bool toFollow = near.Any(h => h.Mode != 1 && FollowRefusal(h) == null) || !near.Any(h => h.Mode == 1);
            if (toFollow)
            {
                // A refused hero gets its own message and is skipped; the others still start
                // following.
                foreach (HeroData h in near.Where(h => h.Mode != 1))
                {
                    string why = FollowRefusal(h);
                    if (why != null) { Say(why); continue; }
                    h.Mode = 1;
                    Body(h)?.Apply(h);
                }
                Features.Use("hero.hotkey");
                Say("Your heroes follow you");
            }
            else
            {
                foreach (HeroData h in near.Where(h => h.Mode == 1))
                {
                    // Each follower is set to wait and held at its current spot, as in Wait.
                    h.Mode = 2;
                    Hero b = Body(h);
                    if (b != null) { b.Apply(h); Order(b.S, b.transform.position); }
                }
                Features.Use("hero.hotkey");
                Say("Your heroes wait here");
            }
            AnnoWorld.Save();
        }

        static bool OnShip(Player p) =>
            Ship.GetLocalShip() != null || p.GetStandingOnShip() != null || p.IsAttachedToShip();

        static void Travel(Player p, float dt)
        {
            bool onShip = OnShip(p);
            // Only the ship the local player controls counts for embarking.
            Ship ship = Ship.GetLocalShip();
            if (ship != null)
                foreach (Hero b in Hero.All.ToList())
                {
                    HeroData h = b != null ? b.Data : null;
                    // Each following hero not already aboard is a candidate.
                    if (h == null || h.Mode != 1 || !Mine(h) || !b.Valid || aboard.ContainsKey(b.Id)) continue;
                    if (Flat(b.transform.position - p.transform.position) >= 25f) continue;
                    // Heroes within 25 m flat take the next free deck slot, numbered by the
                    // current aboard count.
                    Embark(b, ship, aboard.Count);
                }
            // The groundT rule below replaces a simple ship-leaving check: a short hop off the
            // deck does not unload the heroes.
            wasOnShip = onShip;
            // Timer counts up only while you actually stand on the ground; it is reset in the
            // same instant you board the boat.
            groundT = !onShip && p.IsOnGround() ? groundT + dt : 0f;
            if (aboard.Count > 0)
            {
                // After more than 1 s on the ground off a ship the heroes go ashore; until then
                // they are kept on deck.
                if (!onShip && groundT > 1f) Disembark(p);
                else KeepAboard();
            }

            // Heroes that arrived through a portal.
            foreach (Hero b in Hero.All.ToList())
            {
                ZNetView nv = b != null ? b.GetComponent<ZNetView>() : null;
                // Bodies whose ZDO still carries the travel flag, including ones just loaded here,
                // are hidden until revealed below.
                if (nv != null && nv.IsValid() && nv.GetZDO().GetBool(TravelKey, false)) Hide(b.gameObject);
            }
            if (hidden.Count == 0) return;
            // Destroyed bodies are dropped from the list.
            hidden.RemoveAll(g => g == null);

            // Reappear near the player only once you are on solid ground or a ship, not
            // teleporting, and the area around you is loaded. Until then they are moved along with you.
            bool ready = !p.IsTeleporting() && (groundT > 1f || ship != null) && ZNetScene.instance.IsAreaReady(p.transform.position);
            int i = 0;
            foreach (GameObject g in hidden.ToList())
            {
                ZNetView nv = g.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) { hidden.Remove(g); continue; }
                // While not ready, the hidden ZDO is dragged to the player's position so it moves
                // with the player.
                if (!ready) { Own(nv.GetZDO()); nv.GetZDO().SetPosition(p.transform.position); continue; }
                Own(nv.GetZDO());
                nv.GetZDO().Set(TravelKey, false);
                hidden.Remove(g);
                g.SetActive(true);
                Hero b = g.GetComponent<Hero>();
                // One index counts across embarking and landing, so each arrival gets its own
                // spot.
                if (ship != null && b != null) Embark(b, ship, i++);
                else Relocate(g, Beside(p, i++));
            }
        }

        // A spot right beside the player, on the ground behind him.
        static Vector3 Beside(Player p, int i)
        {
            // The player's facing flattened to the ground plane; a facing straight up or down
            // falls back to world forward.
            Vector3 back = p.transform.forward;
            back.y = 0f;
            if (back.sqrMagnitude < 0.01f) back = Vector3.forward;
            back.Normalize();
            // side is back turned 90° in the horizontal plane.
            Vector3 side = new Vector3(back.z, 0f, -back.x);
            // 2.5 m behind the player, in three side slots (i % 3 - 1) × 1.5: -1.5, 0, +1.5 m, and
            // index 3 reuses the first.
            Vector3 p0 = p.transform.position - back * 2.5f + side * ((i % 3 - 1f) * 1.5f);
            // A ray cast from 2.5 m above, 8 m downward, finds the ground; with no hit the spot
            // becomes the player's own position.
            if (Physics.Raycast(p0 + Vector3.up * 2.5f, Vector3.down, out RaycastHit rh, 8f, GroundMask(), QueryTriggerInteraction.Ignore))
                p0.y = rh.point.y + 0.1f;
            else p0 = p.transform.position + Vector3.up * 0.1f;
            return p0;
        }

        static int groundMask;
        static int GroundMask()
        {
            // Computed on first use; 0 means not yet computed.
            if (groundMask == 0) groundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
            return groundMask;
        }

        // Heroes riding a ship, with their spot on its deck.
        static readonly System.Collections.Generic.Dictionary<int, Deck> aboard = new System.Collections.Generic.Dictionary<int, Deck>();
        /// <summary>
        /// The spot is stored in the ship's local space, so it moves with the ship.
        /// </summary>
        class Deck { public Ship Ship; public Vector3 Local; }

        // Moves a hero's body and its ZDO.
        static void Relocate(GameObject go, Vector3 p)
        {
            // Ownership is taken before the ZDO is moved, then the body is moved too.
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid()) { Own(nv.GetZDO()); nv.GetZDO().SetPosition(p); }
            Expeditions.MoveBody(go, p);
        }

        // Followers left too far behind are put back beside you, but not while you are on a ship.
        static readonly System.Collections.Generic.Dictionary<int, float> shotT = new System.Collections.Generic.Dictionary<int, float>();
        /// <summary>
        /// Distance here is 3D, unlike the flat distances elsewhere.
        /// </summary>
        static void CatchUp(Player p)
        {
            if (p.IsTeleporting() || OnShip(p)) return;  // resume following as soon as you are back on land
            int i = 0;
            foreach (Hero b in Hero.All.ToList())
            {
                HeroData h = b != null ? b.Data : null;
                // Inactive bodies are skipped, so heroes hidden for a portal trip are not moved.
                if (h == null || h.Mode != 1 || !Mine(h) || !b.Valid || !b.gameObject.activeSelf) continue;
                if (b.S != null && b.S.Fighting) continue;  // never abandon a fight
                // Farther than 45 m, a follower is set down behind the player, each in the next
                // side slot.
                if (Vector3.Distance(b.transform.position, p.transform.position) > 45f) { Relocate(b.gameObject, Beside(p, i++)); Features.Use("hero.catchup"); }
            }
        }

        // On a client, a hero last seen in a zone that is not loaded here is not spawned anew.
        static bool MayRespawn(HeroData h)
        {
            // Servers and single-player sessions may always respawn; a client may only when it has
            // loaded the zone where the hero was last seen, otherwise Rejoin fetches the body
            // instead.
            if (!h.HasLast || ZNet.instance == null || ZNet.instance.IsServer() || ZoneSystem.instance == null) return true;
            return ZoneSystem.instance.IsZoneLoaded(new Vector3(h.LastX, 0f, h.LastZ));
        }

        // Puts back fallen heroes and followers whose body was lost or left behind.
        static readonly System.Collections.Generic.Dictionary<int, float> fetchT = new System.Collections.Generic.Dictionary<int, float>();
        /// <summary>
        /// For each own record: skip fresh spawns and portal travellers, remember the last
        /// position, then bring back fallen heroes when their time is up, pull or recreate missing
        /// followers, and respawn other heroes at their tavern.
        /// </summary>
        static void Rejoin(Player p)
        {
            if (!Roster.Ready || p.IsTeleporting()) return;
            int i = 0;
            foreach (HeroData h in MineAll())
            {
                // Within 12 s of a spawn the new body may not be listed yet, so no second body is
                // made.
                if (spawned.TryGetValue(h.Id, out float t) && Time.time - t < 12f) continue;  // spawned just now
                if (hidden.Any(g => g != null && g.GetComponent<ZNetView>()?.GetZDO()?.GetInt(Key, 0) == h.Id)) continue;  // arrives through a portal
                var body = Body(h);
                // The ZDO is searched only when no body is loaded here.
                var z = body != null ? null : Roster.HeroZdos.FirstOrDefault(x => x != null && x.IsValid() && x.GetInt(Key, 0) == h.Id);
                if (body != null || z != null)  // remember where they were, for fetching them later
                {
                    Vector3 seen = body != null ? body.transform.position : z.GetPosition();
                    h.LastX = seen.x; h.LastZ = seen.z; h.HasLast = true;
                }
                // A downed hero returns only once Back has passed and a tavern is loaded; until
                // then Down stays set.
                if (h.Down)
                {
                    if (Now < h.Back) continue;
                    AnnoBuilding tav = TavernOf(h);
                    if (tav == null) continue;
                    h.Down = false;
                    // A body is spawned only when none exists anywhere; an existing one keeps its
                    // place.
                    if (body == null && z == null) Spawn(h, Rally(tav, All.IndexOf(h)));
                    AnnoMode.Toast(h.Name + " is back at the tavern");
                    Features.Use("hero.fallen");
                    AnnoWorld.Save();
                }
                else if (h.Mode == 1)
                {
                    // A follower with a loaded body is left to CatchUp, and nothing is done while
                    // on a ship.
                    if (body != null || OnShip(p)) continue;
                    if (z != null)
                    {
                        // A known but unloaded body over 60 m away is moved beside the player
                        // through its ZDO.
                        if (Flat(z.GetPosition() - p.transform.position) > 60f) { Own(z); z.SetPosition(Beside(p, i++)); Features.Use("hero.rejoin"); }
                    }
                    else if (MayRespawn(h)) { Spawn(h, Beside(p, i++)); Features.Use("hero.rejoin"); }
                    else Fetch(h, Beside(p, i++));  // their body is out of reach: ask its holder to move it
                }
                else if (body == null && z == null && MayRespawn(h))
                {
                    AnnoBuilding tav = TavernOf(h);
                    if (tav != null) Spawn(h, Rally(tav, All.IndexOf(h)));
                }
            }
        }

        // Asks the peer holding the hero's body to move it here.
        public const string RpcFetch = "AnnoHeroFetch";
        /// <summary>
        /// Reply sent by the server when no peer's ZDO matches the fetched hero.
        /// </summary>
        public const string RpcFetchMiss = "AnnoHeroFetchMiss";
        /// <summary>
        /// Throttled to one request per hero every 10 s, and only in multiplayer.
        /// </summary>
        static void Fetch(HeroData h, Vector3 pos)
        {
            // The package carries the colony id, hero id and target position, in the order OnFetch
            // reads them.
            if (!Col.Multi || ZRoutedRpc.instance == null || fetchT.TryGetValue(h.Id, out float t0) && Time.time - t0 < 10f) return;
            fetchT[h.Id] = Time.time;
            var pkg = new ZPackage();
            pkg.Write(Col.Me);
            pkg.Write(h.Id);
            pkg.Write(pos);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcFetch, pkg);
        }

        static void OnFetch(long sender, ZPackage p)
        {
            // Own broadcasts come back to the sender and are ignored.
            if (sender == ZDOMan.GetSessionID() || ZDOMan.instance == null) return;
            try
            {
                long col = p.ReadLong();
                int id = p.ReadInt();
                Vector3 pos = p.ReadVector3();
                var list = new System.Collections.Generic.List<ZDO>();
                int dc = 0, ev = 0;
                // ZDOs of the hero prefab are gathered in steps until the iterator reports done,
                // stopping after 100000 steps.
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("AnnoViking", list, ref dc)) { if (++ev > 100000) break; }
                // The hero id alone is not enough: the colony must match too.
                var z = list.FirstOrDefault(x => x != null && x.IsValid() && x.GetInt(Key, 0) == id && Col.Of(x) == col);
                if (z != null)
                {
                    // A body loaded here is moved with its ZDO; otherwise only the ZDO is moved.
                    var nv = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
                    if (nv != null) Relocate(nv.gameObject, pos); else { Own(z); z.SetPosition(pos); }
                }
                else if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    // Only the server replies, so the asker gets at most one miss message.
                    var miss = new ZPackage();
                    miss.Write(id);
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcFetchMiss, miss);
                }
            }
            catch (Exception e) { Plugin.Quiet(e, "Heroes.OnFetch"); }
        }

        static void OnFetchMiss(long sender, ZPackage p)
        {
            // Clearing HasLast makes MayRespawn true, so the client's next Rejoin spawns a new
            // body.
            try { HeroData h = Get(p.ReadInt()); if (h != null && Mine(h)) h.HasLast = false; }
            catch (Exception e) { Plugin.Quiet(e, "Heroes.OnFetchMiss"); }
        }


        // Every völva heals the soldiers near her, and you when she is yours.
        static float healT;
        /// <summary>
        /// Every active völva heals; several völvas near the same target stack.
        /// </summary>
        static void Healers(Player p)
        {
            foreach (Hero b in Hero.All.ToList())
            {
                HeroData h = b != null ? b.Data : null;
                if (h == null || h.Cls != Volva || !b.Valid || !b.gameObject.activeSelf) continue;
                // Example: gear age 2 at level 3 heals 3 + 4 + 3 = 10 per pass.
                float amount = 3f + 2f * Mathf.Clamp(h.GearAge, 1, 6) + h.Level;
                Vector3 at = b.transform.position;
                // Only a völva this player owns heals the player, within 15 m and only when health
                // is not full.
                if (Mine(h) && Vector3.Distance(p.transform.position, at) < 15f && p.GetHealthPercentage() < 1f)
                { p.Heal(amount, true); Features.Use("hero.volva"); }  // only your own völvas heal you
                // Soldiers within 15 m are healed by any völva, including other players'.
                foreach (Soldier s in Soldier.All)
                    if (s != null && s.Valid && s.Hum.GetHealthPercentage() < 1f && Vector3.Distance(s.transform.position, at) < 15f)
                        s.Hum.Heal(amount, false);
            }
        }

        static void Own(ZDO z)
        {
            // Ownership is taken only when not held already; errors are logged quietly.
            try { if (z != null && !z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID()); }
            catch (Exception e) { Plugin.Quiet(e, "Heroes.Own"); }
        }

        // ===================== experience ================================================
        // Experience needed to pass a level.
        public static float XpNeed(int level) => 150f * Mathf.Pow(Mathf.Max(1, level), 1.6f);
        /// <summary>
        /// Horizontal distance: height is ignored.
        /// </summary>
        static float Flat(Vector3 v) { v.y = 0; return v.magnitude; }

        // ===================== hero gear =================================================
        // Every hero has a kit, filled by giving items (hotbar keys 1-8, aiming at the hero).
        // It is saved on the hero and goes back to the player's inventory when he is dismissed.

        static readonly FieldInfo fLastHit = AccessTools.Field(typeof(Character), "m_lastHit");

        // Kills are shared, so heroes also gain experience in co-op.
        public const string RpcKill = "AnnoHeroKill";
        /// <summary>
        /// Ids of dead foes already awarded, so a kill seen locally and again by RPC counts once;
        /// cleared whole once over 200.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<ZDOID> kills = new System.Collections.Generic.HashSet<ZDOID>();

        public static void Register(ZRoutedRpc r)
        {
            // The handler names must match the names used when invoking the RPCs.
            r.Register<ZPackage>(RpcKill, OnRemoteKill);
            r.Register<ZPackage>(RpcFetch, OnFetch);
            r.Register<ZPackage>(RpcFetchMiss, OnFetchMiss);
        }

        /// <summary>
        /// Players, tamed creatures and the town's own units give no experience.
        /// </summary>
        public static void OnKill(Character dead)
        {
            if (dead == null || dead.IsPlayer() || !AnnoWorld.Loaded) return;
            if (dead.IsTamed() || dead.GetComponent<Soldier>() != null || dead.GetComponent<Settler>() != null ||
                dead.GetComponent<Scout>() != null || dead.GetComponent<ForeignUnit>() != null) return;

            // The killer is read through reflection; without the field or a last hit there is no
            // killer and only nearby heroes gain.
            HitData hit = fLastHit != null ? fLastHit.GetValue(dead) as HitData : null;
            Character c = hit == null ? null : hit.GetAttacker();
            ZNetView anv = c != null ? c.GetComponent<ZNetView>() : null, dnv = dead.GetComponent<ZNetView>();
            ZDOID deadId = dnv != null && dnv.IsValid() ? dnv.GetZDO().m_uid : ZDOID.None;
            ZDOID killerId = anv != null && anv.IsValid() ? anv.GetZDO().m_uid : ZDOID.None;

            // Experience is a fifth of the foe's max health, kept between 2 and 600;
            // a boss then gets three times that.
            float baseXp = Mathf.Clamp(dead.GetMaxHealth() / 5f, 2f, 600f);
            // Example: a foe with 800 max health gives 160; a boss with the same health gives 480.
            // The clamp applies first, so a boss gives at most 1800.
            if (dead.IsBoss()) baseXp *= 3f;
            Vector3 pos = dead.transform.position;

            // Local heroes are awarded first, then other peers get the same numbers.
            AwardKill(deadId, killerId, pos, baseXp);
            if (Col.Multi && ZRoutedRpc.instance != null)
            {
                var pkg = new ZPackage();
                pkg.Write(deadId);
                pkg.Write(killerId);
                pkg.Write(pos);
                pkg.Write(baseXp);
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcKill, pkg);
            }
        }

        static void OnRemoteKill(long sender, ZPackage p)
        {
            // The sender already awarded its own heroes in OnKill.
            if (sender == ZDOMan.GetSessionID() || !AnnoWorld.Loaded) return;
            try
            {
                ZDOID dead = p.ReadZDOID(), killer = p.ReadZDOID();
                Vector3 pos = p.ReadVector3();
                AwardKill(dead, killer, pos, p.ReadSingle());
            }
            catch (Exception e) { Plugin.Quiet(e, "Heroes.OnRemoteKill"); }
        }

        static void AwardKill(ZDOID dead, ZDOID killer, Vector3 pos, float xp)
        {
            // No hero bodies here, nothing to award.
            if (Hero.All.Count == 0) return;
            // Kills without an id cannot be matched and are never deduplicated.
            if (dead != ZDOID.None)
            {
                if (kills.Contains(dead)) return;
                if (kills.Count > 200) kills.Clear();
                kills.Add(dead);
            }
            foreach (Hero b in Hero.All.ToList())
            {
                HeroData h = b != null ? b.Data : null;
                if (h == null || !Mine(h) || !b.Valid) continue;
                var nv = b.GetComponent<ZNetView>();
                // The killer hero gets the full amount, other own heroes within 25 m get 40%,
                // others nothing.
                float share = killer != ZDOID.None && nv != null && nv.IsValid() && nv.GetZDO().m_uid == killer ? 1f
                            : Vector3.Distance(b.transform.position, pos) < 25f ? 0.4f : 0f;
                if (share > 0f) Award(h, xp * share, b);
            }
        }

        static void Award(HeroData h, float xp, Hero body)
        {
            // A hero at the top level gains nothing.
            if (h.Level >= MaxLevel) return;
            h.Xp += xp;
            bool up = false;
            // Several levels can be passed at once, with the rest carried over. Example: level 1
            // with 100 xp gains 400, so 500 - 150 leaves 350 at level 2, short of the 454.7 needed
            // next.
            while (h.Level < MaxLevel && h.Xp >= XpNeed(h.Level))
            {
                h.Xp -= XpNeed(h.Level);
                h.Level++;
                // Every level raises the wage by one coin.
                h.Wage++;
                up = true;
            }
            // At the top level the rest is dropped.
            if (h.Level >= MaxLevel) h.Xp = 0f;
            if (!up) return;
            if (body != null && body.S != null && body.S.Hum != null)
            {
                // The body gets the new health at once and a full heal, and the new damage
                // multiplier is published.
                float hp = Health(h);
                body.S.Hum.m_health = hp;
                body.S.Hum.SetMaxHealth(hp);
                PublishDamage(body.S, h);
                body.S.Hum.Heal(hp, false);
                try
                {
                    GameObject vfx = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("vfx_skilllevelup") : null;
                    if (vfx != null) UnityEngine.Object.Instantiate(vfx, body.transform.position, Quaternion.identity);
                    GameObject sfx = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("sfx_levelup") : null;
                    if (sfx != null) UnityEngine.Object.Instantiate(sfx, body.transform.position, Quaternion.identity);
                }
                catch (Exception e) { Plugin.Quiet(e, "Heroes.LevelUp effect"); }
            }
            Features.Use("hero.levelup");
            Say(h.Name + " reached level " + h.Level + "!");
            AnnoWorld.Save();
        }

        public static string Slot(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return null;
            // Compared by the type's name; types not listed give null and cannot be given to a
            // hero.
            switch (item.m_shared.m_itemType.ToString())
            {
                case "OneHandedWeapon": case "TwoHandedWeapon": case "TwoHandedWeaponLeft": case "Bow": return "weapon";
                case "Shield": return "shield";
                case "Helmet": return "helmet";
                case "Chest": return "chest";
                case "Legs": return "legs";
                case "Shoulder": return "cape";
                case "Utility": return "utility";
                case "Trinket": return "trinket";
                default: return null;
            }
        }

        public static Inventory LoadKit(HeroData h)
        {
            // An 8 by 2 inventory, rebuilt from the record on every call, so changes to it matter
            // only once SaveKit writes them back.
            var inv = new Inventory("HeroKit", null, 8, 2);
            if (h != null && !string.IsNullOrEmpty(h.Kit))
                try { inv.Load(h.Kit.StartsWith(HexTag) ? new ZPackage(FromHex(h.Kit.Substring(HexTag.Length))) : new ZPackage(h.Kit)); }
                catch (Exception e) { Plugin.Quiet(e, "Heroes.LoadKit"); }
            return inv;
        }

        // The kit is kept as hex, so the binary package survives being saved as text.
        const string HexTag = "hex:";
        const string HexDigits = "0123456789abcdef";
        static void SaveKit(HeroData h, Inventory kit)
        {
            // An empty kit is stored as "", which ApplyKit and ReturnKit treat as no kit.
            if (kit.GetAllItems().Count == 0) { h.Kit = ""; return; }
            var pkg = new ZPackage();
            kit.Save(pkg);
            h.Kit = HexTag + ToHex(pkg.GetArray());
        }

        static string ToHex(byte[] b)
        {
            var sb = new System.Text.StringBuilder(b.Length * 2);
            // High nibble first: the byte 0x3A becomes "3a".
            foreach (byte x in b) { sb.Append(HexDigits[x >> 4]); sb.Append(HexDigits[x & 15]); }
            return sb.ToString();
        }

        static byte[] FromHex(string s)
        {
            var b = new byte[s.Length / 2];
            // Two characters make one byte, high nibble first, the reverse of ToHex.
            for (int i = 0; i < b.Length; i++) b[i] = (byte)(HexDigits.IndexOf(s[2 * i]) << 4 | HexDigits.IndexOf(s[2 * i + 1]));
            return b;
        }

        static string NameOf(ItemDrop.ItemData item) =>
            Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name;

        // Give = use: the next kit piece of this slot replaces the current one (swap).
        public static bool Give(HeroData h, Hero body, Player p, ItemDrop.ItemData item)
        {
            // Returns false only for missing inputs; every handled attempt, even refused, returns
            // true.
            if (h == null || p == null || item == null) return false;
            if (!Mine(h)) { Say(h.Name + " takes items only from the one who hired them"); return true; }  // your hero takes only your items
            string slot = Slot(item);
            if (slot == null) { Say(h.Name + " can't wear or wield " + NameOf(item)); return true; }
            // Hunters take only bows as weapons, all other classes take no bows.
            bool bows = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
            if (slot == "weapon" && h.Cls == Hunter && !bows) { Say(h.Name + " is a hunter and fights with a bow"); return true; }
            if (slot == "weapon" && h.Cls != Hunter && bows) { Say(h.Name + " fights up close – give the bow to a hunter"); return true; }

            Inventory kit = LoadKit(h);
            ItemDrop.ItemData old = kit.GetAllItems().FirstOrDefault(i => Slot(i) == slot);
            // A single piece of the stack is given.
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = 1;
            copy.m_equipped = false;
            // The kit holds one item per slot: the old piece is taken out before the new one goes
            // in.
            if (old != null) kit.RemoveItem(old);
            // SaveKit has not run yet, so a refused add leaves the saved record unchanged.
            if (!kit.AddItem(copy)) { Say(h.Name + " can't carry more"); return true; }
            // They wear it: unequip it so a single item is not both hero and player gear at once.
            if (p.IsItemEquiped(item)) p.UnequipItem(item, false);
            // Only one piece leaves the player's inventory.
            p.GetInventory().RemoveItem(item, 1);
            if (old != null) { old.m_equipped = false; GiveBack(p, old); }
            // The kit is saved before the body is updated, since ApplyKit reads it from the
            // record.
            SaveKit(h, kit);
            if (body != null)
            {
                // Swapping out a two-handed weapon re-spawns the body instead of a plain re-apply.
                if (old != null && old.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) Rebody(h, body);
                else body.ApplyKit(h);
            }
            Features.Use("hero.give_item");
            Say(h.Name + " now uses " + NameOf(copy) + (old != null ? " and gives you " + NameOf(old) + " back" : ""));
            AnnoWorld.Save();
            return true;
        }

        // Empties the kit; the equipment comes back to your inventory.
        public static void ReturnKit(HeroData h)
        {
            // The kit goes to the local player, and nothing happens without a kit.
            Player p = Player.m_localPlayer;
            if (h == null || p == null || string.IsNullOrEmpty(h.Kit)) return;
            // Still travelling with you: a copy of these items may arrive within the next
            // few seconds, so never hand them back from that copy (permanent exact dupe).
            if (hidden.Any(g => g != null && g.GetComponent<ZNetView>()?.GetZDO()?.GetInt(Key, 0) == h.Id))
            { Say(h.Name + " is travelling with you – take the items back once they have arrived"); return; }
            // Every kit piece goes back; items that do not fit are dropped at the player's feet.
            foreach (ItemDrop.ItemData old in LoadKit(h).GetAllItems()) GiveBack(p, old);
            h.Kit = "";
            Features.Use("hero.return_items");
            Hero b = Body(h);
            // The body is respawned so the returned items disappear from it.
            if (b != null) Rebody(h, b);
            AnnoWorld.Save();
        }

        static void GiveBack(Player p, ItemDrop.ItemData item)
        {
            if (item == null) return;
            item.m_equipped = false;
            if (p == null) { Plugin.Warn("[Heroes] no player to give " + item.m_shared.m_name + " back to"); return; }
            // When the inventory is full the item is dropped 1 m in front of the player, raised 1
            // m.
            if (!p.GetInventory().AddItem(item))
            {
                ItemDrop.DropItem(item, item.m_stack, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
                Say("Inventory full – " + NameOf(item) + " lies at your feet");
            }
        }

        // Heroes aboard a ship stand still and shoot at the nearest foe.
        public static bool Control(Soldier s, float dt)
        {
            // Returns false for heroes not aboard, and true for every hero aboard a ship.
            Hero h = s != null ? s.GetComponent<Hero>() : null;
            if (h == null || aboard.Count == 0 || !aboard.ContainsKey(h.Id)) return false;
            s.StopMove();
            HeroData d = h.Data;
            // A hero aboard whose record or soldier is gone stays still and does not shoot.
            if (d == null || !s.Valid) return true;
            shotT.TryGetValue(h.Id, out float next);
            if (Time.time < next) return true;
            Character foe = s.NearestFoe(32f);
            // With no foe within 32 m, the next look is in 1 s.
            if (foe == null) { shotT[h.Id] = Time.time + 1f; return true; }
            s.FireAt(foe);
            Features.Use("hero.ship_fight");
            // Hunters shoot about every 2.4 s, others every 4.5 s, each with up to 0.3 s random
            // shift.
            shotT[h.Id] = Time.time + (d.Cls == Hunter ? 2.4f : 4.5f) + UnityEngine.Random.Range(-0.3f, 0.3f);
            return true;
        }

        static void Embark(Hero body, Ship ship, int i)
        {
            if (body == null || ship == null) return;
            Player me = Player.m_localPlayer;
            // Spots are chosen near the player's height.
            var spots = DeckSpots(ship, me != null ? me.transform.position : ship.transform.position);
            // Slot i wraps around the spots found; with none, the spot is 1.5 m behind the player
            // in ship space.
            Vector3 local = spots.Count > 0 ? spots[i % spots.Count] : ship.transform.InverseTransformPoint(me != null ? me.transform.position - me.transform.forward * 1.5f : ship.transform.position);
            Features.Use("hero.ship");
            // An existing entry for this hero is replaced.
            aboard[body.Id] = new Deck { Ship = ship, Local = local };
            if (body.S != null) body.S.StopMove();
            Relocate(body.gameObject, ship.transform.TransformPoint(local) + Vector3.up * 0.1f);
        }

        // Heroes told to wait stay aboard; the others go ashore beside you.
        static void Disembark(Player p)
        {
            // n gives each hero going ashore its own spot beside the player.
            int n = 0;
            foreach (int id in aboard.Keys.ToList())
            {
                var d = Get(id);
                // A hero waiting and not down stays aboard and keeps its entry.
                if (d != null && d.Mode == 2 && !d.Down) continue;
                var b = Body(d);
                if (b != null) Relocate(b.gameObject, Beside(p, n++));
                // Others are removed even without a body here, so they stop being kept on deck.
                aboard.Remove(id);
            }
        }

        // Everyone aboard rides with the ship and is put back on his spot when he drifts off or falls in the water.
        static void KeepAboard()
        {
            foreach (var kv in aboard.ToList())
            {
                Hero b = Body(Get(kv.Key));
                // An entry is dropped when its ship is gone, its record is gone, or the hero is
                // down; a body just not loaded here keeps its spot.
                if (b == null || kv.Value.Ship == null) { if (kv.Value.Ship == null || Get(kv.Key) == null || Get(kv.Key).Down) aboard.Remove(kv.Key); continue; }
                Vector3 want = kv.Value.Ship.transform.TransformPoint(kv.Value.Local);
                // A body more than 2 m off its spot, or in water, is put back 0.1 m above the
                // spot.
                if (Vector3.Distance(b.transform.position, want) > 2f || (b.S != null && b.S.Hum != null && b.S.Hum.InWater()))
                    Expeditions.MoveBody(b.gameObject, want + Vector3.up * 0.1f);
            }
        }

        // Walkable spots on the ship's deck, near the player's height.
        static System.Collections.Generic.List<Vector3> DeckSpots(Ship ship, Vector3 avoid)
        {
            // Returns spots in ship-local space.
            var spots = new System.Collections.Generic.List<Vector3>();
            BoxCollider col = ship.m_floatCollider;
            Transform t = col != null ? col.transform : ship.transform;
            // Without a float collider a 2 × 1 × 6 box around the ship's origin is used.
            Vector3 c = col != null ? col.center : Vector3.zero, s = col != null ? col.size : new Vector3(2f, 1f, 6f);
            // 5 × 3 = 15 probes across the top of the collider, as fractions of its length and
            // width.
            float[] along = { 0f, -0.25f, 0.25f, -0.38f, 0.38f };
            float[] across = { 0f, -0.22f, 0.22f };
            foreach (float az in along) foreach (float ax in across)
            {
                // Each probe starts 4 m above the collider's top and is cast 10 m down.
                Vector3 probe = t.TransformPoint(c + new Vector3(s.x * ax, s.y * 0.5f, s.z * az)) + Vector3.up * 4f;
                RaycastHit[] hits = Physics.RaycastAll(probe, Vector3.down, 10f, ~0, QueryTriggerInteraction.Ignore);
                float best = float.MaxValue;
                Vector3 at = Vector3.zero;
                foreach (RaycastHit h in hits)
                {
                    float dy = Mathf.Abs(h.point.y - avoid.y);
                    // A hit counts when it faces upward (normal.y above 0.6), lies from 1.2 m
                    // below to 0.8 m above the player and belongs to this ship; the hit closest in
                    // height wins.
                    if (h.normal.y > 0.6f && h.point.y > avoid.y - 1.2f && h.point.y < avoid.y + 0.8f && dy < best && h.collider.GetComponentInParent<Ship>() == ship) { best = dy; at = h.point; }
                }
                // Not the player's own spot, and apart from the other spots.
                if (best != float.MaxValue && Vector3.Distance(at, avoid) > 1.2f && spots.All(q => Vector3.Distance(ship.transform.TransformPoint(q), at) > 1f))
                    spots.Add(ship.transform.InverseTransformPoint(at + Vector3.up * 0.05f));
            }
            return spots;
        }

        /// <summary>
        /// Clears every static cache here but leaves the records in the world data.
        /// </summary>
        public static void Reset() { hidden.Clear(); aboard.Clear(); shotT.Clear(); spawned.Clear(); kills.Clear(); fetchT.Clear(); wasOnShip = false; groundT = 0f; }
    }
}
