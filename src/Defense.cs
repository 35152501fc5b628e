using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    // ---------------------------------------------------------------------------------------------
    // Watchtower archers. Each tower recruits two men who stand at its posts. They fight raiders,
    // thieves, foreign units, and hostile creatures that hunt or go after your people.
    // ---------------------------------------------------------------------------------------------
    public static class Towers
    {
        public const string ArcherKey = "anno_archer";
        public const string PostKey   = "anno_post";
        public const int    Archers   = 2;
        public const float  RecruitSeconds = 12f;

        public static readonly Dictionary<string, int> ArcherCost = new Dictionary<string, int>
        { { "Wood", 5 }, { "Coins", 5 } };

        // Local space around the tower for the two men.
        public static Vector3 Post(AnnoBuilding b, int i)
        {
            var t = b.transform;
            return t.position + t.rotation * new Vector3(i == 0 ? -2.25f : -0.65f, 0.08f, -2.35f);
        }

        public static float Range { get { return Tech.TowerRange; } }

        // The tower recruits archers one at a time for coin and wood, the way the basic tiers
        // recruit soldiers.
        public static void Tick(AnnoBuilding b, float dt)
        {
            var have = Roster.Soldiers(b.Bid);
            // If the count ever goes above Archers the tower still counts as fully manned.
            if (have >= Archers) { b.Status = "On watch"; b.ProdTimer = 0; return; }
            // Recruiting needs one free Viking and the cost; the timer only runs while both are
            // there, and it pauses rather than resets when one is missing.
            if (!DevTools.FreeBuild && Economy.FreeWorkers(1) <= 0) { b.Status = "No free Vikings for the archers"; return; }
            if (!DevTools.FreeBuild && !Economy.Has(ArcherCost)) { b.Status = "Missing " + Defs.CostText(ArcherCost) + " for an archer"; return; }
            b.ProdTimer += dt;
            b.Status = "Recruiting an archer " + Mathf.RoundToInt(b.ProdTimer / RecruitSeconds * 100f) + "%";
            if (b.ProdTimer < RecruitSeconds) return;
            b.ProdTimer = 0;
            // The cost is paid before spawning, so a spawn that fails or returns early still keeps
            // the payment.
            if (!DevTools.FreeBuild) Economy.Spend(ArcherCost);
            try { Spawn(b, have); }
            catch (System.Exception ex) { Plugin.Warn("Archer spawn: " + ex); }
        }

        static void Spawn(AnnoBuilding b, int index)
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("AnnoViking") : null;
            if (prefab == null) return;
            var taken = Military.Squad(b.Bid).Select(s => s.transform.position).ToList();
            var pos = Post(b, 0);
            // A second archer takes post 1 when someone already stands within 0.8 m of post 0.
            if (taken.Any(p => (p - pos).magnitude < 0.8f)) pos = Post(b, 1);
            var go = UnityEngine.Object.Instantiate(prefab, pos, b.transform.rotation);
            var nv = go.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            var z = nv.GetZDO();
            z.Set("anno_soldier", true);
            Col.Stamp(z);
            z.Set("anno_hbid", b.Bid);
            z.Set("anno_job", (int)Job.Archer);
            z.Set("anno_tier", 2);
            z.Set(Towers.ArcherKey, true);
            z.Set(Towers.PostKey, pos);                       // his place to stand, replicated so it survives him
            Roster.NoteSoldier(b.Bid);
            var s = go.GetComponent<Soldier>();
            if (s == null) s = go.AddComponent<Soldier>();
            s.MakeArcher(pos);
            Vikings.Outfit(s.Hum, nv, Job.Archer);
            s.HutBid = b.Bid;
            AnnoMode.Toast("An archer climbs the watchtower");
        }

        public static bool Target(Character c)
        {
            // Order matters: raid, thief and foreign units count whenever they are hostile,
            // animals never do, and other monsters count only if they hunt or already target the
            // player, a soldier or a settler.
            if (!Military.Hostile(c)) return false;
            if (SiteUnit.Of(c) != null || c.GetComponent<Thief>() != null || c.GetComponent<ForeignUnit>() != null) return true;
            var ai = c.GetBaseAI();
            if (ai is AnimalAI) return false;
            var m = ai as MonsterAI;
            if (m == null) return true;
            if (m.m_enableHuntPlayer) return true;
            var t = m.GetTargetCreature();
            if (t != null && (t.IsPlayer() || Soldier.Bodies.Contains(t) || t.GetComponent<Settler>() != null)) return true;
            // Passive, aggravatable and tameable monsters that are not after anyone are left
            // alone; any other hostile monster is a target.
            if (m.m_passiveAggresive || m.IsAggravatable() || c.GetComponent<Tameable>() != null) return false;
            return true;
        }

        public static Character Nearest(Vector3 p, float range)
        {
            // Starts at range, so only characters strictly closer than range are picked, and null
            // comes back when none is in range.
            Character best = null; var bestD = range;
            foreach (var c in Character.GetAllCharacters())
            {
                if (!Target(c)) continue;
                // Distance is measured flat, so height differences such as a tower's height do not
                // count.
                var v = c.transform.position - p; v.y = 0;
                var d = v.magnitude; if (d < bestD) { bestD = d; best = c; }
            }
            return best;
        }
    }

    // ---------------------------------------------------------------------------------------------
    // Soldiers defending the town against raiders. Press "To arms" and every soldier of yours
    // takes the nearest raider. Optionally on its own: once every 2 seconds, a soldier with
    // nothing to do within 60 m of a raider goes after it.
    // ---------------------------------------------------------------------------------------------
    public static class Defense
    {
        public const float TownRange = 45f;   // within this of a building you own
        public const float AutoRange = 60f;

        static float t;

        public static List<Character> RaidersInTown()
        {
            var out_ = new List<Character>();
            // With no owned buildings there is no town, so nobody counts as a raider.
            var bases = Ledger.Buildings.Select(e => e.Pos).ToList();
            if (bases.Count == 0) return out_;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead()) continue;
                if (!Towers.Target(c)) continue;        // people just walking through are left alone
                var p = c.transform.position;
                foreach (var b in bases) if (Flat(b - p) < TownRange) { out_.Add(c); break; }
            }
            return out_;
        }

        static IEnumerable<Soldier> MySoldiers()
        {
            // Archers, soldiers on an expedition, heroes who are away and other players' soldiers
            // are never sent.
            return Soldier.All.Where(s => s != null && s.Valid && !s.Archer && !s.OnExpedition
                                          && Col.Mine(s.gameObject) && !Heroes.Away(s));
        }

        // Explicit: every soldier of your own takes the nearest raider.
        public static string Alarm()
        {
            var raiders = RaidersInTown();
            if (raiders.Count == 0) return "No raiders in the settlement";
            int n = 0;
            foreach (var s in MySoldiers().ToList())
            {
                // No range limit here: every soldier goes, however far off the raider is.
                var e = Nearest(raiders, s.transform.position, float.MaxValue);
                if (e == null) continue;
                s.Defend(e);
                n++;
            }
            if (n > 0) Features.Use("mil.to_arms");
            return n == 0 ? "You have no soldiers to send" : n + " soldiers fight " + raiders.Count + " raiders";
        }

        // Optional, every 2 s: a soldier of yours that is idle takes the nearest raider within 60 m.
        public static void Tick(float dt)
        {
            // The timer runs even when auto defense is off, so turning it on takes effect at the
            // next two-second step.
            t -= dt; if (t > 0f) return; t = 2f;
            if (Plugin.AutoDefense == null || !Plugin.AutoDefense.Value) return;
            if (Soldier.All.Count == 0) return;
            List<Character> raiders = null;
            foreach (var s in MySoldiers().ToList())
            {
                if (s.Fighting) continue;
                // Raiders are looked up only once a soldier is found idle, and the loop stops at
                // once when there are none.
                if (raiders == null) { raiders = RaidersInTown(); if (raiders.Count == 0) break; }
                var e = Nearest(raiders, s.transform.position, AutoRange);
                if (e != null) Features.Use("mil.auto_defense");
                if (e != null) s.Defend(e);
            }
        }

        static Character Nearest(List<Character> list, Vector3 p, float range)
        {
            Character best = null; float bestD = range;
            foreach (var c in list)
            {
                if (c == null || c.IsDead()) continue;
                float d = Flat(c.transform.position - p);
                if (d < bestD) { bestD = d; best = c; }
            }
            return best;
        }

        static float Flat(Vector3 v) { v.y = 0; return v.magnitude; }
    }
}
