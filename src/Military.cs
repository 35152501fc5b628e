/*
 * Defines the trainable soldier kinds with their costs, health and damage scales and unlock rules,
 * and runs barracks training and squad commands. Train checks the squad cap, free workers and
 * stock, spends the cost, then appends the kind as one digit to a queue string on the barracks ZDO
 * and raises a separate queue counter. TickBarracks advances a level-scaled timer and, each time
 * it reaches TrainSeconds, lowers the counter and calls Spawn, which takes the first digit off the
 * string and creates a networked soldier tied to that barracks. Order and Patrol send a selected
 * squad to a point in rows of four or onto a target. Hostile decides what soldiers fight, and
 * DamageMult scales soldier hits from perk bits stored on the attacker's ZDO.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    // Combat units trained at barracks and commanded by the player. A
    // soldier told to attack chases its target; otherwise it moves to its
    // ordered point or stays at its rally point.
    public static class Military
    {
        // The base squad is 8; each building level above 1 adds 2, with
        // level 3 as the maximum.
        public const int SquadMax = 8;
        /// <summary>
        /// The level is clamped to 1..Levels.Max before scaling. For example, lv 3 gives 8 + 2*2 =
        /// 12, and lv 0 is treated as 1, giving 8.
        /// </summary>
        public static int SquadMaxFor(int lv)
        {
            return SquadMax + 2 * (Mathf.Clamp(lv, 1, Levels.Max) - 1);
        }
        public static int SquadMaxOf(AnnoBuilding b)
        {
            return SquadMaxFor(Levels.Of(b));
        }
        /// <summary>
        /// Threshold for the barracks timer, which counts level-scaled seconds (dt * Levels.Mult).
        /// </summary>
        public const float TrainSeconds = 15f;
        public const float SoldierHealth = 140f;
        public const float HealPerSecond = 3f;
        /// <summary>
        /// Run speed of soldiers on the march in m/s, before Tech.MarchMult.
        /// </summary>
        public const float RunSpeed = 6f;
        /// <summary>
        /// Coins per soldier per payday, multiplied by the total soldier count in PayUpkeep.
        /// </summary>
        public const int Upkeep = 1;

        /// <summary>
        /// Spearman kit returned by GearOf; TrainCost is the same items plus coins.
        /// </summary>
        public static readonly Dictionary<string, int> Gear =
            new Dictionary<string, int> { { "SpearFlint", 1 }, { "ShieldWood", 1 } };
        // training cost per unit kind
        public static readonly Dictionary<string, int> TrainCost =
            new Dictionary<string, int>
                { { "SpearFlint", 1 }, { "ShieldWood", 1 }, { "Coins", 5 } };
        public static readonly Dictionary<string, int> MaceCost =
            new Dictionary<string, int>
                { { "ShieldWood", 1 }, { "Stone", 4 }, { "Wood", 4 }, { "Coins", 8 } };
        public static readonly Dictionary<string, int> BowCost =
            new Dictionary<string, int>
                { { "Wood", 8 }, { "LeatherScraps", 2 }, { "Coins", 8 } };
        public static readonly Dictionary<string, int> SwordCost =
            new Dictionary<string, int>
                { { "SwordIron", 1 }, { "ShieldBanded", 1 }, { "Coins", 10 } };
        public static readonly Dictionary<string, int> SilverCost =
            new Dictionary<string, int>
                { { "SwordSilver", 1 }, { "ShieldSilver", 1 }, { "Coins", 15 } };

        // --- trainable unit kinds -------------------------------------------
        public const int Spear = 0, Mace = 1, Bow = 2, Sword = 3, SilverGuard = 4, Kinds = 5;
        /// <summary>
        /// KindKey is stored on each soldier, TrainKindKey holds the kind selected at a barracks,
        /// and QKindsKey holds the barracks queue as a string with one digit per queued unit,
        /// oldest first. Because Kinds is 5, every kind fits in a single digit from '0' to '4'.
        /// </summary>
        public const string KindKey = "anno_kind", TrainKindKey = "anno_trainkind",
            QKindsKey = "anno_qkinds", BronzeKey = "anno_bronze", PerkKey = "anno_perk";
        // soldier perk bits: siege, silver arms, drill
        public const int PerkSiege = 1, PerkSilver = 2, PerkDrill = 4;

        // spearmen are always available; the other kinds need research or an age
        public static bool KindUnlocked(int k)
        {
            // DevTools.AllTiers bypasses only the age checks, not the research checks. Any other
            // value, including Spear, falls through to true, so callers range-check first.
            return k == Mace ? Tech.Has("maces")
                : k == Bow ? Tech.Has("archery")
                : k == Sword ? (DevTools.AllTiers || Ages.Current >= 2)
                : k == SilverGuard ? (DevTools.AllTiers || Ages.Current >= 3)
                : true;
        }
        public static string KindName(int k)
        {
            return k == SilverGuard ? "Silver Guard"
                : k == Sword ? "Swordsman"
                : k == Bow ? "Archer"
                : k == Mace ? "Mace bearer" : "Spearman";
        }
        public static string KindIcon(int k)
        {
            return k == SilverGuard ? "SwordSilver"
                : k == Sword ? "SwordIron"
                : k == Bow ? "Bow"
                : k == Mace ? "MaceBronze" : "SpearFlint";
        }
        // per-kind max health scale
        public static float HealthMult(int k)
        {
            // Spear and any unmatched value get 1.
            return k == SilverGuard ? 1.6f : k == Sword ? 1.35f : k == Bow ? 0.8f : k == Mace ? 1.2f : 1f;
        }
        // per-kind damage scale
        public static float KindPower(int k)
        {
            return k == SilverGuard ? 2.2f : k == Sword ? 1.6f : k == Bow ? 0.8f : k == Mace ? 1.15f : 1f;
        }
        public static Dictionary<string, int> CostOf(int k)
        {
            // Spear and any unmatched value use TrainCost.
            return k == SilverGuard ? SilverCost : k == Sword ? SwordCost : k == Bow ? BowCost : k == Mace ? MaceCost : TrainCost;
        }
        // the kind's equipment: its training cost without the coins;
        // spearmen carry the plain kit
        public static Dictionary<string, int> GearOf(int k)
        {
            if (k == Spear) return Gear;
            // Builds a new dictionary on each call, so changing it never touches the cost tables.
            // For example, Mace gives ShieldWood 1, Stone 4 and Wood 4.
            return CostOf(k).Where(kv => kv.Key != "Coins").ToDictionary(kv => kv.Key, kv => kv.Value);
        }
        public static int NextKind(int k)
        {
            // Walks forward through the kinds with wrap-around and returns the first unlocked one.
            // For example, from Mace with Bow, Sword and Silver Guard locked, it tries 2, 3 and 4,
            // then 0, and returns Spear. If nothing else is unlocked, the loop returns k.
            for (int i = 1; i < Kinds; i++)
            {
                int n = (k + i) % Kinds;
                if (KindUnlocked(n)) return n;
            }
            return k;
        }
        public static int TrainKind(AnnoBuilding b)
        {
            if (b == null || !b.Valid) return Spear;
            int k = b.NV.GetZDO().GetInt(TrainKindKey, Spear);
            // A stored kind that is out of range, or whose unlock has since been lost, falls back
            // to Spear.
            return k >= 0 && k < Kinds && KindUnlocked(k) ? k : Spear;
        }
        public static void SetTrainKind(AnnoBuilding b, int k)
        {
            // Only barracks that pass Col.Mine can be changed. Ownership is claimed first so the
            // ZDO write comes from the owner.
            if (b == null || !b.Valid || !Col.Mine(b.NV) || k < 0 || k >= Kinds) return;
            if (!b.NV.IsOwner()) b.NV.ClaimOwnership();
            b.NV.GetZDO().Set(TrainKindKey, k);
        }
        static int PopKind(AnnoBuilding b)
        {
            // Only the owner takes from the queue, because the shortened string is written back.
            // An empty string or a non-digit head yields Spear.
            if (b == null || !b.Valid || !b.NV.IsOwner()) return Spear;
            string q = b.NV.GetZDO().GetString(QKindsKey, "");
            if (string.IsNullOrEmpty(q)) return Spear;
            // Removes the head so the queue runs first-in first-out. For example, "31" returns 3
            // and leaves "1".
            b.NV.GetZDO().Set(QKindsKey, q.Substring(1));
            int k = q[0] - '0';
            return k >= 0 && k < Kinds ? k : Spear;
        }

        public static string NameOf(Character c)
        {
            string n = c == null ? "" : (c.m_name ?? "");
            // If localization throws, the raw m_name is kept.
            try { if (Localization.instance != null) n = Localization.instance.Localize(n); }
            catch (Exception ex) { Plugin.Quiet(ex, "Military.cs:442"); }
            return n;
        }

        // --- research perks -------------------------------------------------
        public static int Perks()
        {
            // Builds the current research mask, for example siegecraft plus speardrill gives 1 | 4
            // = 5. HasPerk instead reads the mask stored on a soldier's ZDO.
            return (Tech.Has("siegecraft") ? PerkSiege : 0)
                | (Tech.Has("silverweapons") ? PerkSilver : 0)
                | (Tech.Has("speardrill") ? PerkDrill : 0);
        }
        public static bool HasPerk(HitData hit, int bit)
        {
            // Uses the loaded attacker's ZDO when the Character exists. Otherwise it looks the ZDO
            // up by id, so perks still apply to attackers that are not instantiated.
            if (hit == null || hit.m_attacker.IsNone()) return false;
            ZDO z = null;
            Character c = hit.GetAttacker();
            if (c != null)
            {
                ZNetView zv = c.GetComponent<ZNetView>();
                z = zv != null && zv.IsValid() ? zv.GetZDO() : null;
            }
            else if (ZDOMan.instance != null) z = ZDOMan.instance.GetZDO(hit.m_attacker);
            return HasPerk(z, bit);
        }
        static bool HasPerk(ZDO z, int bit)
        {
            // Requires the anno_soldier flag, so a non-soldier never counts as having a perk.
            return z != null && z.GetBool("anno_soldier") && (z.GetInt(PerkKey, 0) & bit) != 0;
        }
        // damage multiplier for a soldier's hits: squad bodies use the tech
        // multiplier, drilled soldiers hit 25% harder
        public static float DamageMult(Character c)
        {
            if (c == null) return 1f;
            // Squad bodies take the tech multiplier and skip the drill check.
            if (Soldier.Bodies.Contains(c)) return Tech.SoldierMult;
            ZNetView zv = c.GetComponent<ZNetView>();
            if (zv == null || !zv.IsValid() || !HasPerk(zv.GetZDO(), PerkDrill)) return 1f;
            Features.Use("fix.war_research");
            return 1.25f;
        }
        public static float DamageMult(HitData hit)
        {
            if (hit == null || hit.m_attacker.IsNone()) return 1f;
            Character c = hit.GetAttacker();
            // A loaded attacker goes through the Character overload. Without one, only the drill
            // bit on the stored ZDO is checked.
            if (c != null) return DamageMult(c);
            if (!HasPerk(hit, PerkDrill)) return 1f;
            Features.Use("fix.war_research");
            return 1.25f;
        }

        // --- training -------------------------------------------------------
        public static int Queue(AnnoBuilding b)
        { return b == null || !b.Valid ? 0 : b.NV.GetZDO().GetInt("anno_queue", 0); }
        static void SetQueue(AnnoBuilding b, int n)
        { if (b != null && b.Valid && b.NV.IsOwner()) b.NV.GetZDO().Set("anno_queue", Mathf.Max(0, n)); }
        // queued units across all barracks
        public static int QueuedTotal()
        {
            // Sums the stored counters of every barracks entry known to Ledger, including barracks
            // that are not loaded.
            return Ledger.Of(BType.Kaserne).Sum(e => e.Z.GetInt("anno_queue", 0));
        }

        public static List<Soldier> Squad(int bid)
        {
            return Soldier.All.Where(s => s != null && s.Valid && s.HutBid == bid).ToList();
        }

        public static string Train(AnnoBuilding b)
        {
            // squad and queue together stay within the building's cap
            if (Roster.Soldiers(b.Bid) + Queue(b) >= SquadMaxOf(b))
                return "The squad is full (" + SquadMaxOf(b) + ")";
            int kind = TrainKind(b);
            Dictionary<string, int> cost = CostOf(kind);
            // FreeBuild skips both the free-worker check and payment.
            if (!DevTools.FreeBuild)
            {
                if (Economy.FreeWorkers(1) <= 0)
                    return "No free Vikings – every Viking already has a job";
                // The message lists each short item as the missing amount and its display name.
                if (!Economy.Has(cost))
                    return "Missing: " + string.Join(", ",
                        cost.Where(kv => Economy.Count(kv.Key) < kv.Value)
                            .Select(kv => (kv.Value - Economy.Count(kv.Key)) + " " + Defs.Nice(kv.Key)).ToArray());
                Economy.Spend(cost);
            }
            // Ownership is claimed before writing. The kind digit goes at the end of the string,
            // which PopKind reads from the front, and the counter is raised alongside it.
            b.NV.ClaimOwnership();
            b.NV.GetZDO().Set(QKindsKey, b.NV.GetZDO().GetString(QKindsKey, "") + (char)('0' + kind));
            SetQueue(b, Queue(b) + 1);
            return null;
        }

        public static void TickBarracks(AnnoBuilding b, float dt)
        {
            int q = Queue(b);
            // An empty queue resets the timer, so the next unit starts from zero.
            if (q <= 0) { b.ProdTimer = 0; b.Status = "Ready"; return; }
            // When the squad is already at the cap, both the counter and the kind string are
            // cleared.
            if (Roster.Soldiers(b.Bid) >= SquadMaxOf(b)) { SetQueue(b, 0); if (b.NV.IsOwner()) b.NV.GetZDO().Set(QKindsKey, ""); return; }
            b.ProdTimer += dt * Levels.Mult(b);
            // Shows progress as a percentage, for example 7.5 / 15 gives 50%.
            b.Status = "Training " + Mathf.RoundToInt(b.ProdTimer / TrainSeconds * 100) + "%";
            if (b.ProdTimer < TrainSeconds) return;
            b.ProdTimer = 0;
            // The counter drops before Spawn, so a spawn that throws still uses up its queue slot
            // and is logged rather than retried.
            SetQueue(b, q - 1);
            try { Spawn(b); }
            catch (Exception ex) { Plugin.Warn("Soldier spawn: " + ex); }
        }

        // the standard rally spot ~4 m in front of the building
        public static Vector3 Rally(AnnoBuilding b)
        {
            // The height is snapped to ground level so the rally point sits on the terrain.
            Vector3 p = b.transform.position + b.transform.forward * 4f;
            p.y = Util.Ground(p);
            return p;
        }

        public static Soldier Spawn(AnnoBuilding b, int kind = -1)
        {
            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("AnnoViking") : null;
            if (prefab == null) { Plugin.Warn("Soldier prefab missing"); return null; }
            // The default of -1, or any out-of-range kind, takes the next kind from the building's
            // queue.
            if (kind < 0 || kind >= Kinds) kind = PopKind(b);
            // Spawns 2 m to the building's right, lifted 0.3 m above the ground.
            Vector3 pos = b.transform.position + b.transform.right * 2f;
            pos.y = Util.Ground(pos) + 0.3f;
            var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            ZNetView nv = go.GetComponent<ZNetView>();
            // When this returns null, a digit taken by PopKind is not put back.
            if (nv == null || !nv.IsValid()) return null;
            ZDO z = nv.GetZDO();
            // anno_soldier is the flag HasPerk requires. The home building id and its x/z position
            // tie the soldier to its barracks.
            z.Set("anno_soldier", true);
            Col.Stamp(z);
            z.Set("anno_hbid", b.Bid);
            z.Set("anno_hx", b.transform.position.x);
            z.Set("anno_hz", b.transform.position.z);
            z.Set("anno_job", (int)Job.Soldier);
            z.Set("anno_tier", 2);
            z.Set(KindKey, kind);
            Features.Use(kind == SilverGuard ? "mil.silverguard" : kind == Sword ? "mil.swordsman" : kind == Bow ? "mil.archer" : kind == Mace ? "mil.mace" : null);
            // With shieldwall researched, every kind except archers gets the BronzeKey flag at
            // spawn.
            if (Tech.Has("shieldwall") && kind != Bow) z.Set(BronzeKey, true);
            Roster.NoteSoldier(b.Bid);
            Soldier s = go.GetComponent<Soldier>() ?? go.AddComponent<Soldier>();
            Vikings.Outfit(s.Hum, nv, Job.Soldier);
            s.HutBid = b.Bid;
            // take a slot in rows of 4 behind the rally spot
            int slot = Roster.Soldiers(b.Bid) - 1;
            Vector3 spot = Rally(b) + b.transform.right * ((slot % 4) - 1.5f) * 1.8f
                - b.transform.forward * (slot / 4) * 1.8f;
            s.MoveTo(spot);
            AnnoMode.Toast("A new " + KindName(kind) + " joined the squad");
            return s;
        }

        // one coin per soldier per payday; warns when the coins run short
        public static int PayUpkeep()
        {
            int squad = Roster.SoldiersTotal;
            if (squad == 0 || DevTools.FreeBuild) return 0;
            // All or nothing: with 7 soldiers, 7 coins are needed. If fewer are held, nothing is
            // spent and 0 is returned.
            int need = squad * Upkeep;
            if (Economy.Count("Coins") >= need)
            {
                Economy.Spend("Coins", need);
                return need;
            }
            AnnoMode.Toast("Not enough coins to pay your soldiers!");
            return 0;
        }

        // --- command --------------------------------------------------------
        public static void Order(List<Soldier> squad, Vector3 p, Character target = null)
        {
            // Dead or invalid entries are dropped, and all remaining patrols stop before the new
            // order.
            squad = squad.Where(s => s != null && s.Valid).ToList();
            if (squad.Count == 0) return;
            foreach (Soldier s in squad) s.StopPatrol();
            if (target != null)
            {
                // With a target given, every soldier attacks it and p is not used.
                foreach (Soldier s in squad) { s.Attack(target); s.KeepOrder(); }
                return;
            }
            // all units run to one point spread in a formation: each soldier
            // takes its place in a broad line (4 a row) across the march
            // direction instead of piling onto one spot
            Vector3 cen = Vector3.zero;
            // The squad centroid sets the march direction, flattened to the ground. If p is within
            // 0.1 m of the centroid, world forward is used instead.
            foreach (Soldier s in squad) cen += s.transform.position;
            cen /= squad.Count;
            Vector3 f = p - cen; f.y = 0;
            if (f.sqrMagnitude < 0.01f) f = Vector3.forward;
            f.Normalize();
            // This is f turned a quarter turn clockwise seen from above; f = (0,0,1) gives right =
            // (1,0,0).
            Vector3 right = new Vector3(f.z, 0, -f.x);
            int row = Mathf.Min(4, squad.Count);
            // Row width is at most 4. Sorting by sideways offset keeps each soldier on the side it
            // already stands, so paths don't cross.
            var rows = squad.OrderBy(s => Vector3.Dot(s.transform.position - cen, right)).ToList();
            for (int i = 0; i < rows.Count; i++)
            {
                int r = i / row, c = i % row;
                // The front row is centred on p and later rows step 1.8 m back. For example, with
                // 6 soldiers, i = 5 gives r = 1 and c = 1, which is -0.9 m sideways and 1.8 m
                // behind.
                Vector3 d = p + right * (c - (row - 1) / 2f) * 1.8f - f * (r * 1.8f);
                d.y = Util.Ground(d);
                rows[i].MoveTo(d);
            }
        }

        public static void Patrol(List<Soldier> squad, Vector3 p)
        {
            // Archers and soldiers on expedition do not patrol. Start positions are captured
            // before Order moves anyone, so each soldier paces between where it stood and its new
            // OrderPoint.
            squad = squad.Where(s => s != null && s.Valid && !s.Archer && !s.OnExpedition).ToList();
            if (squad.Count == 0) return;
            var from = squad.ToDictionary(s => s, s => s.transform.position);
            Order(squad, p, null); // form up on the point, then pace from there
            foreach (Soldier s in squad) s.Patrol(from[s], s.OrderPoint);
        }

        // a soldier's enemy: anything that is not ours and not friendly.
        // A site unit is hostile while raiding or when its site is hostile.
        public static bool Hostile(Character c)
        {
            // Order matters here. Thieves are checked before the player test, a foe mark overrides
            // taming, and site villagers are never hostile.
            if (c != null && !c.IsDead() && c.GetComponent<Thief>() != null) return true; // thieves are always hostile
            if (c == null || c.IsDead() || c.IsPlayer()) return false;
            if (Diplo.Foe(c)) return true; // a marked foe is always an enemy
            if (c.IsTamed()) return false;
            SiteUnit su = SiteUnit.Of(c);
            if (su != null) return !su.Villager && (su.Raid != 0 || Sites.Hostile(Sites.Get(su.Site)));
            // Own soldiers and settlers are excluded before the faction test. After that, every
            // faction not listed counts as hostile.
            if (Soldier.Bodies.Contains(c) || c.GetComponent<Settler>() != null) return false;
            switch (c.GetFaction())
            {
                case Character.Faction.Players:
                case Character.Faction.AnimalsVeg:
                case Character.Faction.Dverger:
                case Character.Faction.TrainingDummy: return false;
                default: return true;
            }
        }
    }
}
