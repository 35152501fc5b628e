/*
 * Runs the player's outgoing armies and enemy raids as ExpeditionData records kept in the world
 * data. StartAttack and StartRaid create records. Tick is fed frame time and works in steps of a
 * quarter second or more, routing each record to TickAttack or TickRaid. These move an abstract
 * position (X,Z) toward a target (TX,TZ), drive any sea leg through the Sea stage field, and
 * settle fights either live or by comparing power numbers. Soldier and raider AI hooks (Control,
 * RaiderTick, RaiderDied) read the same records, found through the anno_exp key on each ZDO or
 * through the raid id. Runtime tables keyed by expedition id track spawned raiders, stuck groups
 * and pending sea-route searches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    public static class Expeditions
    {
        /// <summary>
        /// Values of ExpeditionData.Kind: Attack for the player's armies, Raid for enemy raids
        /// heading for AnnoWorld.Home.
        /// </summary>
        public const int Attack = 0, Raid = 1;
        /// <summary>
        /// Values of ExpeditionData.State: attacks use March, Battle and Return; raids use March,
        /// then Leave once a raider has reached and looted a storehouse.
        /// </summary>
        public const int March = 0, Battle = 1, Return = 2, Leave = 3;
        /// <summary>
        /// ZDO int key holding the id of the expedition a soldier or hero belongs to; 0 means at
        /// home, which is what FreeSoldiers, HomePower and Control test for.
        /// </summary>
        public const string ExpKey = "anno_exp";
        /// <summary>
        /// ZDO int key giving each member a random id, used to sort members so each keeps the same
        /// formation slot from tick to tick.
        /// </summary>
        public const string UidKey = "anno_uid";
        /// <summary>
        /// ZDO bool key set while a member is carried on a ship and hidden.
        /// </summary>
        public const string AboardKey = "anno_aboard";
        /// <summary>
        /// Values of ExpeditionData.Sea: SeaBoard is heading for or waiting on a ship or route,
        /// SeaOut is under way, SeaLanded has gone ashore, SeaBack sails home, and SeaNone travels
        /// on foot.
        /// </summary>
        public const int SeaNone = 0, SeaBoard = 1, SeaOut = 2, SeaLanded = 3, SeaBack = 5;

        /// <summary>
        /// Every expedition, attacks and raids alike, sits in this one list; loops that may remove
        /// entries walk a ToList() copy.
        /// </summary>
        public static List<ExpeditionData> All { get { return AnnoWorld.Data.Expeditions; } }

        /// <summary>
        /// Linear search by id; null once the expedition has been removed, which Control,
        /// RaiderTick and the route callback use to spot stale links.
        /// </summary>
        public static ExpeditionData Get(int id) { return All.FirstOrDefault(e => e.Id == id); }

        public static void Reset() { raiders.Clear(); Aboard.Clear(); raidPathJobs.Clear(); stuck.Clear(); }

        /// <summary>
        /// Members are found by scanning the roster for a matching anno_exp rather than stored on
        /// the record, so a destroyed unit simply drops out.
        /// </summary>
        public static IEnumerable<ZDO> Members(ExpeditionData e)
        {
            return Roster.SoldierZdos.Concat(Roster.HeroZdos)
                .Where(z => z != null && z.IsValid() && z.GetInt(ExpKey, 0) == e.Id);
        }

        /// <summary>
        /// Scale turning unit power from MemberPower or Military.KindPower into the numbers
        /// compared with site strength.
        /// </summary>
        const float SoldierPower = 12f;

        /// <summary>
        /// Heroes count with their campaign power; everyone else counts with the power of their
        /// anno_kind.
        /// </summary>
        static float MemberPower(ZDO z)
        {
            var h = Heroes.Of(z);
            return h != null ? Heroes.CampaignPower(h) : Military.KindPower(z.GetInt("anno_kind", 0));
        }

        /// <summary>
        /// Sums frame time so Tick only works once at least 0.25 s has built up.
        /// </summary>
        static float t;
        /// <summary>
        /// Metres per second of a raid longship along its path; StartRaid also uses it for the
        /// arrival estimate.
        /// </summary>
        public const float RaidShipSpeed = 9f;
        /// <summary>
        /// Time.time of the last processed tick; RaidShip adds the time since then, capped at 0.3
        /// s, so the ship moves smoothly between ticks.
        /// </summary>
        public static float LastTick;

        /// <summary>
        /// Assigns a random uid on first use. Zero marks "unset", so the range starts at 1, and
        /// ownership is claimed before the write so this peer holds the object it changes.
        /// </summary>
        public static int Uid(ZDO z)
        {
            int u = z.GetInt(UidKey, 0);
            if (u == 0) { u = UnityEngine.Random.Range(1, int.MaxValue); Own(z); z.Set(UidKey, u); }
            return u;
        }

        /// <summary>
        /// Claims network ownership before a ZDO is changed; any exception is logged quietly and
        /// ignored.
        /// </summary>
        static void Own(ZDO z)
        {
            try { if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID()); }
            catch (Exception e) { Plugin.Quiet(e, "Expeditions.cs:37"); }
        }

        // ---------- Power ----------

        public static float HomePower()
        {
            // Only soldiers at home count: anno_exp 0 and not busy in a delve. Heroes are left
            // out, and Walls.Power is added after scaling. Example: two soldiers of kind power 1,
            // SoldierMult 1 and walls 20 give 2*12+20 = 44.
            return Roster.SoldierZdos.Where(z => z != null && z.IsValid() && z.GetInt(ExpKey, 0) == 0 && !Delves.Busy(z))
                                     .Sum(z => Military.KindPower(z.GetInt("anno_kind", 0))) * SoldierPower * Tech.SoldierMult
                   + Walls.Power;
        }

        /// <summary>
        /// Raids are valued by their remaining enemy counts times Sites.UnitPower at the site's
        /// tier, or tier 1 when the site is gone. Attacks are valued by their members below.
        /// </summary>
        public static float Power(ExpeditionData e)
        {
            if (e.Kind == Raid)
            {
                SiteData s = Sites.Get(e.Site);
                return e.Enemies.Sum(kv => kv.V * Sites.UnitPower(kv.K, s != null ? s.Tier : 1));
            }
            float p = 0f;
            foreach (ZDO z in Members(e))
            {
                float hp = 1f;
                ZNetView zv = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
                Character c = zv != null ? zv.GetComponent<Character>() : null;
                if (c != null) hp = c.GetHealthPercentage();
                // Health scales each member: Lerp(0.4, 1, hp) makes a member at half health count
                // 0.7, and one not loaded in the scene counts as full health.
                p += SoldierPower * Tech.SoldierMult * MemberPower(z) * Mathf.Lerp(0.4f, 1f, hp);
            }
            return p;
        }

        public static bool Attacking(int siteId)
        {
            // A camp counts as under attack while an army fights there, or while it marches within
            // 120 m of a target that is that camp; a fleet whose target is still its dock does not
            // count.
            return All.Any(e => e.Kind == Attack && e.Site == siteId &&
                                (e.State == Battle || (e.State == March && Flat(new Vector3(e.X, 0, e.Z) - new Vector3(e.TX, 0, e.TZ)) < 120f)));
        }

        public static List<ZDO> FreeSoldiers(int bid)
        {
            // Soldiers housed by barracks bid (anno_hbid) that are neither on an expedition nor in
            // a delve.
            return Roster.SoldierZdos
                .Where(z => z != null && z.IsValid() && z.GetInt("anno_hbid", 0) == bid && z.GetInt(ExpKey, 0) == 0 && !Delves.Busy(z)).ToList();
        }

        public static List<HeroData> FreeHeroes()
        {
            // Heroes whose unit is in the roster and for whom CampaignRefusal returns null.
            return Heroes.MineAll().Where(h => HeroZdo(h) != null && Heroes.CampaignRefusal(h) == null).ToList();
        }

        static ZDO HeroZdo(HeroData h)
        {
            // Null when no roster ZDO carries this hero's anno_hero id.
            return Roster.HeroZdos.FirstOrDefault(z => z != null && z.IsValid() && z.GetInt("anno_hero", 0) == h.Id);
        }

        /// <summary>
        /// Preview of an army's strength before sending. It uses the same selection as StartAttack
        /// but no health scaling and no ship troop cap, so it can be higher than what Power reports
        /// after launch.
        /// </summary>
        public static float PickPower(IEnumerable<int> barracks, IEnumerable<int> heroIds)
        {
            var heroes = new HashSet<int>(heroIds);
            float p = barracks.SelectMany(b => FreeSoldiers(b)).Sum(z => MemberPower(z));
            p += FreeHeroes().Where(h => heroes.Contains(h.Id)).Sum(h => Heroes.CampaignPower(h));
            return p * SoldierPower * Tech.SoldierMult;
        }

        // ---------- Sending ----------

        public static ShipData SeaShip(SiteData s, out Vector3 port)
        {
            // Returns null with port at zero when the site is missing or Coast.Port finds no port
            // for it; otherwise it hands over whatever troop ship Ships offers.
            port = Vector3.zero;
            if (s == null) return null;
            if (!Coast.Port(s, out port)) return null;
            return Ships.TroopShip();
        }

        // Fails with a reason, or null on success.
        public static string StartAttack(SiteData s, List<int> barracks, bool bySea = false, List<int> heroIds = null)
        {
            // Returns the first reason the attack cannot start. Members are only claimed after
            // every check has passed, so a failed call leaves everyone at home.
            string why;
            if (!Sites.CanAttack(s, out why)) return why;

            var heroes = heroIds != null ? new HashSet<int>(heroIds) : new HashSet<int>();
            // Heroes come first in the member list, so when the ship's troop limit trims the list
            // it drops soldiers before heroes.
            var picked = FreeHeroes().Where(h => heroes.Contains(h.Id)).Select(HeroZdo).ToList();
            var members = picked.Concat(barracks.SelectMany(FreeSoldiers)).ToList();
            if (members.Count == 0) return "No free soldiers or heroes selected";
            ShipData ship = null;
            Vector3 port = Vector3.zero;
            if (bySea)
            {
                ship = SeaShip(s, out port);
                if (ship == null) return "No free ship for the army (Karve or bigger, in the harbor)";
                int max = Ships.Kind(ship.Kind).Troops;
                // Example: 12 members on a ship with Troops 8 sends the first 8; the other 4 keep
                // anno_exp 0 and stay home.
                if (members.Count > max) members = members.Take(max).ToList();
            }

            // Land armies march straight at the camp; a sea attack is redirected below to its
            // ship's home dock and starts in SeaBoard.
            var e = new ExpeditionData { Id = AnnoWorld.NewId(), Kind = Attack, Site = s.Id, State = March,
                                         TX = s.X, TZ = s.Z, Label = "Army → " + s.Name };
            if (ship != null)
            {
                // The army first walks to the start of the dock; TickAttack boards it once it is
                // within 6 m.
                Vector3 dock = Coast.DockStart(Ships.HomeOf(ship).E.Z);
                e.Ship = ship.Id;
                e.Sea = SeaBoard;
                e.TX = dock.x; e.TZ = dock.z;
                e.Label = "Fleet → " + s.Name;
                // The failure callback captures this expedition, so it can reach it even when it
                // runs later.
                Ships.StartTroops(ship, e, s, port, err => SeaFailed(e, err));
            }
            // The expedition's position starts at the members' average position, so the column
            // forms around where they stand.
            Vector3 c = Vector3.zero;
            foreach (ZDO z in members)
            {
                // Ownership is claimed before tagging, and Uid makes sure each member has the sort
                // key used for formation slots.
                Own(z);
                z.Set(ExpKey, e.Id);
                Uid(z);
                c += z.GetPosition();
            }
            c /= members.Count;
            e.X = c.x; e.Z = c.z;
            All.Add(e);

            // Attacking a village or ally that is not already an enemy declares war on it first.
            if (s.Kind == (int)SiteKind.Village || s.Kind == (int)SiteKind.Ally)
                if (s.Status != (int)SiteStatus.Enemy) Sites.DeclareWar(s);

            // Heroes are counted for the note, and soldiers are the rest of the members.
            int nh = members.Count(m => Heroes.IsHero(m));
            if (nh > 0) Features.Use("hero.campaign");
            AnnoWorld.Note((e.Ship != 0 ? "Army sails for " : "Army marches on ") + s.Name + " (" + (members.Count - nh) + " soldiers" + (nh > 0 ? ", " + nh + " heroes" : "") + ")");
            AnnoWorld.Save();
            return null;
        }

        // The ship route fell through (the ship is gone, or the trip could not be
        // planned): the army marches on foot instead of standing at the dock.
        static void SeaFailed(ExpeditionData e, string why)
        {
            Plugin.Log("[Expedition] " + e.Label + ": kein Schiff (" + why + ", Abschnitt " + e.Sea + ")");
            // Only a fleet still heading for the dock falls back to walking; once it is at sea or
            // landed the failure is only logged.
            if (e.Sea != SeaBoard) return;
            e.Ship = 0;
            e.Sea = SeaNone;
            SiteData s = Sites.Get(e.Site);
            e.Label = "Army → " + (s != null ? s.Name : "?");
            // A marching army retargets the camp itself; one already returning keeps its current
            // target.
            if (e.State == March && s != null) { e.TX = s.X; e.TZ = s.Z; }
            AnnoMode.Notify("The ship can't take the army (" + why + ") – they march on foot");
        }

        // ---------- Retreat ----------

        public static void Recall(ExpeditionData e)
        {
            // Raids cannot be recalled; only Attack expeditions respond.
            if (e.Kind != Attack) return;
            // Sea expeditions retreat by stage: at the dock they drop the ship and walk, at sea
            // they wait for the ship to reach the coast, landed they walk back to the landing
            // point, and sailing home they are already on their way.
            if (e.Ship != 0)
            {
                ShipData ship = Ships.Get(e.Ship);
                if (e.Sea == SeaBoard)
                {
                    // Still waiting at the dock: the ship is released and they walk home.
                    if (ship != null && ship.Troops == e.Id) Ships.ReleaseTroops(ship);
                    // Clearing Ship and Sea lets the code below send them home on foot.
                    e.Ship = 0;
                    e.Sea = SeaNone;
                }
                else if (e.Sea == SeaOut)
                {
                    // At sea: the ship turns back once it reaches the coast.
                    e.State = Return;
                    AnnoMode.Toast("The ship turns back after reaching the coast");
                    return;
                }
                else if (e.Sea == SeaLanded)
                {
                    e.State = Return;
                    // LX,LZ is the landing point saved by SeaTick; coming within 6 m of it makes
                    // TickAttack put them back on board.
                    e.TX = e.LX; e.TZ = e.LZ;
                    AnnoMode.Toast(e.Label.Replace("Fleet →", "Army returns to the ship from"));
                    return;
                }
                else if (e.Sea == SeaBack)
                {
                    // Already sailing home: nothing changes.
                    return;
                }
            }
            // Land armies, and dock-bound fleets once released, turn toward their home rally
            // point.
            e.State = Return;
            Vector3 home = HomeRally(e);
            e.TX = home.x; e.TZ = home.z;
            AnnoMode.Toast(e.Label.Replace("Army →", "Army returns from"));
        }

        // Where an expedition comes back to: the rally point of its first soldier's
        // barracks, or the tavern when only heroes went.
        static Vector3 HomeRally(ExpeditionData e)
        {
            var members = Members(e).ToList();
            var sol = members.FirstOrDefault(m => !Heroes.IsHero(m));
            if (sol == null)
            {
                // With only heroes, the first member that resolves to hero data chooses the tavern
                // rally.
                var h = members.Select(Heroes.Of).FirstOrDefault(x => x != null);
                return h != null ? Heroes.TavernRally(h) : AnnoWorld.Home;
            }
            // anno_hbid names the barracks building; when it is gone or invalid, the army falls
            // back to AnnoWorld.Home.
            int bid = sol.GetInt("anno_hbid", 0);
            AnnoBuilding b = AnnoBuilding.All.FirstOrDefault(x => x != null && x.Valid && x.Bid == bid);
            return b != null ? Military.Rally(b) : AnnoWorld.Home;
        }

        // ---------- Raids ----------

        public static void StartRaid(SiteData s, int n)
        {
            // No raid starts while DevTools.NoRaids is set.
            if (DevTools.NoRaids) return;
            if (All.Any(u => u.Kind == Raid && u.Site == s.Id)) return; // one raid at a time
            Vector3 home = AnnoWorld.Home;
            // The requested size is scaled by the age multiplier and never drops below 1; for
            // example n = 4 with AgeMult 1.5 gives 6.
            n = Mathf.Max(1, Mathf.RoundToInt(n * Raids.AgeMult));

            // Villages send vikings; other camps at most half of each garrison unit.
            var eligible = new List<KV>();
            if (s.Kind == (int)SiteKind.Village)
            {
                eligible.Add(new KV("AnnoViking", n));
            }
            else
            {
                // Each garrison unit gives at most half its count, at least 1, until the size is
                // used up. Example: n = 5 with garrison {A:6, B:3, C:4} takes A 3, B 1, C 1.
                var have = s.Garrison.Where(kv => kv.V > 0).ToList();
                int left = n;
                foreach (KV kv in have)
                {
                    int k = Mathf.Min(left, Mathf.Max(1, kv.V / 2));
                    if (k > 0) { eligible.Add(new KV(kv.K, k)); left -= k; if (left <= 0) break; }
                }
                // A camp with an empty garrison sends nothing; age extras are only added to camp
                // raids, not village ones.
                if (eligible.Count == 0) return;
                Raids.AddAgeExtras(eligible, false);
            }

            int members = eligible.Sum(kv => kv.V);

            // A big raid is split in two: a vanguard and a main body that comes along later.
            var w1 = new List<KV>(); var w2 = new List<KV>();
            // Five or more raiders split: the vanguard takes the first ceil(60%) unit by unit, and
            // the rest form the second wave. Example: 7 raiders {A:4, B:3} gives wave one A:4, B:1
            // and wave two B:2.
            if (members >= 5)
            {
                int rem = Mathf.CeilToInt(members * 0.6f);
                foreach (KV kv in eligible)
                {
                    int k = Mathf.Min(kv.V, rem);
                    if (k > 0) { w1.Add(new KV(kv.K, k)); rem -= k; }
                    if (kv.V - k > 0) w2.Add(new KV(kv.K, kv.V - k));
                }
            }
            else w1 = eligible;

            // The raid starts at the site with home as its target; Wait delays the start by
            // Tech.SignalDelay, and TickRaid counts it down while marching.
            var e = new ExpeditionData { Id = AnnoWorld.NewId(), Kind = Raid, Site = s.Id, State = March,
                                         X = s.X, Z = s.Z, TX = home.x, TZ = home.z,
                                         Label = "Raiders from " + s.Name };
            e.Enemies.AddRange(w1);
            e.Wait += Tech.SignalDelay;
            All.Add(e);
            if (w2.Count > 0)
            {
                // The second wave waits 45 s longer than the first.
                var r2 = new ExpeditionData { Id = AnnoWorld.NewId(), Kind = Raid, Site = s.Id, State = March,
                                              X = s.X, Z = s.Z, TX = home.x, TZ = home.z,
                                              Label = "Raiders from " + s.Name + " (2nd wave)",
                                              Wait = 45f + Tech.SignalDelay };
                r2.Enemies.AddRange(w2);
                All.Add(r2);
            }
            // Arrival estimate for the notice: distance over 2.8 m/s, the walking speed TickRaid
            // uses for unseen raiders.
            float el = Flat(Sites.Pos(s) - home) / 2.8f;

            // Only the first wave decides whether the raid goes by sea; if so, the second wave
            // runs its own route search to the same site.
            bool sea = PlanSeaRaid(e, s);
            if (sea)
            {
                // The second wave takes the sea route too.
                foreach (ExpeditionData sib in All.Where(x => x.Kind == Raid && x.Site == s.Id && x != e).ToList()) PlanSeaRaid(sib, s);
                // By sea the estimate is distance at RaidShipSpeed plus 30 s; for example 900 m
                // gives 900/9+30 = 130 s, shown as 2 min.
                el = Flat(Sites.Pos(s) - home) / RaidShipSpeed + 30f;
            }
            AnnoWorld.Note("Raid from " + s.Name);
            AnnoMode.Notify("Raid! " + s.Name + " attacks from the " + Raids.Compass(Sites.Pos(s), home)
                            + (sea ? " by sea" : "") + " – " + members + " enemies"
                            + (w2.Count > 0 ? " in two waves" : "") + ", arrival in about "
                            + Mathf.Max(1, Mathf.RoundToInt(el / 60f)) + " min",
                            "Show", () => AnnoMode.LookAt(new Vector3(e.X, 0, e.Z)));
            // The centre-screen message only appears while the player is outside the Anno view.
            try { if (Player.m_localPlayer != null && !AnnoMode.Active) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Raid from " + s.Name + "!", 0, null); }
            catch (Exception ex) { Plugin.Quiet(ex, "Expeditions.cs:202"); }
        }

        // onlyUnseen keeps raids whose raiders are already on the map.
        public static void CancelRaids(int siteId, bool onlyUnseen = false)
        {
            // Walks a copy because EndRaid removes from All; with onlyUnseen, raids that currently
            // have live spawned raiders are skipped.
            foreach (ExpeditionData e in All.Where(x => x.Kind == Raid && x.Site == siteId).ToList())
            {
                if (onlyUnseen && raiders.TryGetValue(e.Id, out var seen) && seen.Count > 0) continue;
                EndRaid(e);
            }
        }

        // ---------- Ticking ----------

        public static void Tick(float dt)
        {
            // Frame time is summed into t and handled as one step of at least 0.25 s, so movement
            // uses the whole elapsed time.
            if (!AnnoWorld.Loaded || ZNetScene.instance == null) return;
            t += dt;
            if (t < 0.25f) return;
            float step = t;
            t = 0f;
            LastTick = Time.time;
            // Aboard and each expedition run in their own try blocks, so one failing record does
            // not stop the rest.
            try { Aboard.Tick(); } catch (Exception e) { Plugin.Warn("An Bord: " + e.Message); }

            // A copy is walked because ticks remove finished expeditions.
            foreach (ExpeditionData e in All.ToList())
            {
                try
                {
                    if (e.Kind == Attack) TickAttack(e, step);
                    else TickRaid(e, step);
                }
                catch (Exception ex) { Plugin.Warn("Feldzug " + e.Id + ": " + ex.Message); }
            }
            Delves.Tick(step);
        }

        /// <summary>
        /// Horizontal distance, ignoring height; every range check in this class uses it.
        /// </summary>
        static float Flat(Vector3 v) { v.y = 0; return v.magnitude; }

        // Teleports a physics body and clears its velocity.
        public static void MoveBody(GameObject go, Vector3 p)
        {
            Rigidbody rb = go.GetComponent<Rigidbody>();
            if (rb != null) { rb.position = p; rb.linearVelocity = Vector3.zero; }
            go.transform.position = p;
        }

        // Marching formation: up to four abreast, rows behind the column's centre.
        static Vector3 Slot(ExpeditionData e, int i, int count)
        {
            // Example: 6 members give 4 columns; index 5 lands in row 1, column 1, offset (1 -
            // 1.5)*1.8 = -0.9 m sideways and 1.8 m behind the centre.
            Vector3 c = new Vector3(e.X, 0, e.Z);
            Vector3 f = new Vector3(e.TX - e.X, 0, e.TZ - e.Z);
            // With no heading left, for example at the target, the column faces world forward so
            // Normalize has a direction.
            if (f.sqrMagnitude < 0.01f) f = Vector3.forward;
            f.Normalize();
            Vector3 side = new Vector3(f.z, 0, -f.x);
            int cols = Mathf.Min(4, Mathf.Max(1, count));
            int row = i / cols, col = i % cols;
            Vector3 p = c + side * (col - (cols - 1) / 2f) * 1.8f - f * row * 1.8f;
            p.y = AnnoWorld.Height(p);
            return p;
        }

        // An attacking army walks to its camp, fights there, and on victory or recall
        // walks back home.
        static void TickAttack(ExpeditionData e, float dt)
        {
            SiteData s = Sites.Get(e.Site);
            // Members are sorted by uid every tick, so slot indices stay fixed while membership
            // does not change.
            var members = Members(e).OrderBy(Uid).ToList();
            // An empty army is only ended once Roster.Ready is set, so a roster that is not filled
            // yet cannot end it. An army wiped out while returning is removed without a defeat
            // notice.
            if (members.Count == 0 && Roster.Ready)
            {
                if (e.State != Return) Defeat(e, s);
                All.Remove(e);
                return;
            }

            if (e.Ship != 0 && SeaTick(e, s, members, dt)) return; // still travelling by sea

            Vector3 target = new Vector3(e.TX, 0, e.TZ);
            Vector3 from = new Vector3(e.X, 0, e.Z);
            float d = Flat(target - from);

            // Close to home the army heads for its rally point.
            if (e.State == Return && d < 120f && e.Sea == SeaNone)
            {
                // The rally point replaces the target only when it is over 1 m from both
                // AnnoWorld.Home and the current target, so a Home fallback or a rally already set
                // is not reassigned.
                Vector3 home = HomeRally(e);
                if (Flat(home - AnnoWorld.Home) > 1f && Flat(home - target) > 1f)
                { e.TX = home.x; e.TZ = home.z; target = new Vector3(e.TX, 0, e.TZ); d = Flat(target - from); }
            }

            if (e.State == March || e.State == Return)
            {
                // March speed is 3 m/s times the tech multiplier; Min(d, speed*dt) stops exactly
                // on the target instead of overshooting it.
                float speed = 3f * Tech.MarchMult;
                if (d > 0.5f)
                {
                    Vector3 mv = (target - from).normalized * Mathf.Min(d, speed * dt);
                    e.X += mv.x; e.Z += mv.z;
                    from = new Vector3(e.X, 0, e.Z);
                    d = Flat(target - from);
                }
                // A loaded unit is teleported to its slot only when it is outside the live area or
                // 25 m or more away; an unloaded one just has its ZDO moved, and the fog is lifted
                // around it.
                for (int i = 0; i < members.Count; i++)
                {
                    ZDO z = members[i];
                    Vector3 p = Slot(e, i, members.Count);
                    p.y += 0.3f;
                    ZNetView zv = ZNetScene.instance.FindInstance(z);
                    if (zv != null)
                    {
                        // Loaded soldiers close to their slot walk there on their own.
                        if (!AnnoWorld.Live(zv.transform.position) || Flat(zv.transform.position - p) >= 25f)
                        { MoveBody(zv.gameObject, p); Own(z); z.SetPosition(p); }
                    }
                    else { Own(z); z.SetPosition(p); Fog.Reveal(p, 30); }
                }

                if (e.State == March)
                {
                    // The approach warning fires once within 170 m, only while the camp is not
                    // loaded and the army is not heading for a dock.
                    if (s != null && !e.Warned && e.Sea != SeaBoard && d < 170f && !AnnoWorld.Live(target))
                    { e.Warned = true; AnnoMode.Notify("Your army is about to reach " + s.Name, "Watch", () => { e.Watched = true; AnnoMode.LookAt(target); }); }

                    // Fleets board within 6 m of the dock. Land armies start the battle within 16
                    // m of the camp, with Wait reset for the auto-resolve timer.
                    if (e.Sea == SeaBoard) { if (d < 6) { Board(e, members); return; } }
                    else if (d < 16)
                    {
                        e.State = Battle; e.Wait = 0;
                        AnnoMode.Toast("Battle at " + (s != null ? s.Name : "the camp") + "!");
                        return;
                    }
                }
                else
                {
                    // Returning within 6 m: at a landing point the army boards again, otherwise it
                    // is home.
                    if (d < 6 && e.Sea == SeaLanded) { Board(e, members); return; }
                    if (d < 6) // back home
                    {
                        Vector3 rally = HomeRally(e);
                        // Clearing anno_exp hands soldiers back to their own AI and frees them for
                        // new campaigns; heroes are sent home, and loaded soldiers are ordered to
                        // the rally point.
                        foreach (ZDO z in members) { Own(z); z.Set(ExpKey, 0); }
                        foreach (HeroData h in members.Select(Heroes.Of).Where(x => x != null))
                            Heroes.Home(h, true);
                        // Only soldiers loaded as Soldier components can be ordered; unloaded ones
                        // stay at their ZDO position.
                        var sols = Soldier.All.Where(x => x != null && x.Valid && !x.IsHero && members.Any(m => m == x.ZdoRef)).ToList();
                        if (sols.Count > 0) Military.Order(sols, rally);
                        Plugin.Log("[Expedition] " + e.Label + " zurueck: Sammelplatz " + rally.x.ToString("F0") + "," + rally.z.ToString("F0")
                                   + ", " + sols.Count + "/" + members.Count + " Soldaten geladen");
                        AnnoMode.Toast("Your army is back home");
                        All.Remove(e);
                    }
                }
                return;
            }

            // Battle at the camp.
            if (s == null) { Recall(e); return; }
            bool inRange = AnnoWorld.Live(Sites.Pos(s));
            // A camp is beaten when its garrison count is zero, and a boss camp also needs its
            // boss marked defeated.
            bool destroyed = s.Garrison.Sum(kv => kv.V) == 0
                             && (s.Kind != (int)SiteKind.Boss || s.Defeated);
            if (destroyed) { Victory(e, s); return; }

            // Where the garrison is loaded the soldiers fight it out; otherwise the
            // fight is worked out from numbers after a short wait.
            if (inRange && Sites.Units(s.Id).Count > 0)
            {
                // Live fighting keeps resetting the timer, so the numbers only decide once no site
                // unit is loaded.
                e.Wait = 0f;
                return;
            }
            e.Wait += dt;
            // Watched armies get 14 s instead of 8 s before the numbers decide.
            if (e.Wait < (e.Watched ? 14f : 8f)) return;
            AutoResolve(e, s, members);
        }

        // ---------- Sea ----------

        // Sends a village's raid by longship when there is sea between it and home.
        // The route is searched in the background; until it is found the raid waits
        // (SeaBoard), and without a usable route it walks.
        static bool PlanSeaRaid(ExpeditionData e, SiteData s)
        {
            try
            {
                // A sea route needs a village, the mode object to run the coroutine, a ready basin
                // map and at least one harbor; without any of these the raid walks.
                if (s == null || s.Kind != (int)SiteKind.Village || AnnoMode.Instance == null || !Coast.BasinReady || Ships.Harbors().Count == 0) return false;
                Vector3 home = AnnoWorld.Home;
                // Less than 150 m of water on the straight line between site and home means
                // walking.
                if (Coast.WaterOnLine(Sites.Pos(s), home) < 150f) return false; // no sea between
                Vector3 port, beach, land;
                if (!Coast.Port(s, out port) || !Coast.RaidBeach(home, 450f, out beach, out land)) return false;
                // The landing point is stored before the route is known, and the raid waits at the
                // port in SeaBoard.
                e.LX = land.x; e.LZ = land.z;
                e.Sea = SeaBoard;
                e.X = port.x; e.Z = port.z;

                // The id marks a pending search; TickRaid treats a SeaBoard raid with no pending
                // search as a failed one and makes it walk.
                int id = e.Id; raidPathJobs.Add(id);
                var world = AnnoWorld.Data;
                AnnoMode.Instance.StartCoroutine(Coast.FindPath(port, beach, path =>
                {
                    // The callback checks that the world data is still the same object, then
                    // fetches the raid again by id, since it may have ended during the search.
                    if (!ReferenceEquals(world, AnnoWorld.Data)) return; // world switched
                    raidPathJobs.Remove(id);
                    ExpeditionData a = Get(id);
                    if (a == null || a.Kind != Raid || a.Sea != SeaBoard) return;
                    // No route, or one longer than 4500 m, sends the raid walking from its site.
                    if (path == null || Coast.Length(path) > 4500f)
                    { a.Sea = SeaNone; a.X = s.X; a.Z = s.Z; return; }
                    a.Path.Clear();
                    // The path is stored flat as x,y pairs; T is reset so travel along the path
                    // starts at zero.
                    foreach (Vector2 p in path) { a.Path.Add(p.x); a.Path.Add(p.y); }
                    a.Sea = SeaOut; a.T = 0;
                    Plugin.Log("[Ueberfall] " + a.Label + " kommt per Schiff: " + Mathf.RoundToInt(Coast.Length(path)) + " m");
                }));
                return true;
            }
            catch (Exception ex) { Plugin.Warn("Seeweg der Raeuber: " + ex.Message); return false; }
        }

        // Where a raid's longship is and which way it faces; false when the raid has
        // no ship on the water.
        public static bool RaidShip(ExpeditionData e, out Vector3 pos, out float yaw, out bool moving)
        {
            pos = Vector3.zero; yaw = 0f; moving = false;
            // Needs at least two points, four floats, on the path.
            if (e.Kind != Raid || (e.Sea != SeaOut && e.Sea != SeaLanded) || e.Path.Count < 4) return false;
            var path = Ships.PathOf(e.Path);
            float len = Coast.Length(path);
            // Distance along the path is T*speed plus up to 0.3 s since the last tick, capped at
            // the path length; a raid still waiting sits at the start, and a landed one at the
            // end.
            float dist = e.Sea == SeaOut && e.Wait <= 0
                ? Mathf.Min(len, (e.T + Mathf.Clamp(Time.time - LastTick, 0f, 0.3f)) * RaidShipSpeed)
                : len;
            if (e.Sea == SeaOut && e.Wait > 0) dist = 0;
            Vector2 a = Ships.Sample(path, dist);
            // The heading looks 4 m ahead; near the end it extrapolates from the point 4 m behind.
            Vector2 d = dist + 4f <= len ? Ships.Sample(path, dist + 4f) : a + (a - Ships.Sample(path, Mathf.Max(0f, dist - 4f)));
            pos = new Vector3(a.x, 0, a.y);
            // Yaw is measured in degrees from +Z toward +X.
            yaw = Mathf.Atan2(d.x - a.x, d.y - a.y) * Mathf.Rad2Deg;
            moving = e.Sea == SeaOut && e.Wait <= 0 && dist < len;
            return true;
        }

        // Puts the company on board (hidden at the ship) or back ashore around a point.
        static void SetAboard(List<ZDO> members, bool on, Vector3 at)
        {
            // Boarding stacks everyone hidden at one point; landing spreads them out with SeaSlot
            // and shows them again.
            for (int i = 0; i < members.Count; i++)
            {
                ZDO z = members[i];
                Own(z); z.Set(AboardKey, on);
                Vector3 p = on ? at : SeaSlot(at, i, members.Count);
                ZNetView zv = ZNetScene.instance.FindInstance(z);
                if (zv != null) { if (on) Aboard.Hide(zv.gameObject); else { Aboard.Show(zv.gameObject); MoveBody(zv.gameObject, p + Vector3.up * 0.3f); } }
                z.SetPosition(p);
            }
        }

        static Vector3 SeaSlot(Vector3 c, int i, int n)
        {
            // A spiral around the landing point, never below the ground.
            float a = i * 2.39996f;
            // Each index turns a fixed angle further out: i = 0 sits at angle 0 and radius
            // 1.4*sqrt(0.5) ≈ 0.99 m, i = 1 at about 2.4 rad and 1.71 m.
            float r = 1.4f * Mathf.Sqrt(i + 0.5f);
            Vector3 p = c + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * r;
            p.y = Mathf.Max(Util.Ground(p), c.y);
            return p;
        }

        // The army reaches its ship: at the home dock to sail out, or at the landing
        // spot to sail home.
        static void Board(ExpeditionData e, List<ZDO> members)
        {
            ShipData ship = Ships.Get(e.Ship);
            // A missing ship, or one carrying another expedition, goes to SeaFailed, which only
            // acts while the army is in SeaBoard.
            if (ship == null || ship.Troops != e.Id) { SeaFailed(e, "the ship is gone"); return; }
            if (e.Sea == SeaBoard)
            {
                // At the dock boarding waits until the ship's Phase is 8, then moves it to 9 with
                // a fresh sailing time and sets the army to SeaOut.
                if (ship.Phase != 8) return;
                SetAboard(members, true, Ships.PoseOf(ship));
                ship.Phase = 9; ship.T = 0f; ship.Dur = Ships.SailSeconds(ship);
                e.Sea = SeaOut;
                AnnoMode.Toast("The army boards the " + Ships.Kind(ship.Kind).Name + " '" + ship.Name + "'");
                Plugin.Log("[Expedition] " + e.Label + ": " + members.Count + " Soldaten an Bord, Fahrt " + Mathf.RoundToInt(ship.Dur) + " s");
                return;
            }
            if (e.Sea == SeaLanded)
            {
                // At the landing point the same happens with Phase 10 to 11, and the army is set
                // to SeaBack.
                if (ship.Phase != 10) return;
                SetAboard(members, true, Ships.PoseOf(ship));
                ship.Phase = 11; ship.T = 0f; ship.Dur = Ships.SailSeconds(ship);
                e.Sea = SeaBack;
                AnnoMode.Toast("The army is back on board and sails home");
            }
        }

        // Follows an army travelling by ship. True while the ship carries it, so the
        // march on land is skipped.
        static bool SeaTick(ExpeditionData e, SiteData s, List<ZDO> members, float dt)
        {
            ShipData ship = Ships.Get(e.Ship);
            if (e.Sea == SeaBoard)
            {
                // While the army walks to the dock, StartTroops is issued again whenever the
                // ship's Phase is back at 0.
                if (ship == null || ship.Troops != e.Id) { SeaFailed(e, "the ship is gone"); return false; }
                Vector3 port;
                if (ship.Phase == 0 && s != null && Coast.Port(s, out port))
                {
                    Ships.StartTroops(ship, e, s, port, err => SeaFailed(e, err));
                }
                return false;
            }
            if (e.Sea == SeaOut || e.Sea == SeaBack)
            {
                if (ship == null)
                {
                    // The ship is lost: the army goes ashore where it is.
                    Vector3 shore = Coast.Landing(new Vector3(e.X, 0, e.Z), e.Sea == SeaOut && s != null ? Sites.Pos(s) : AnnoWorld.Home);
                    // homeward is read before Sea is cleared: a lost ship on the way home leads to
                    // Recall and a walk home, while one on the way out lets the army walk on to
                    // the camp.
                    bool homeward = e.Sea == SeaBack;
                    SetAboard(members, false, shore);
                    e.X = shore.x; e.Z = shore.z;
                    e.Ship = 0; e.Sea = SeaNone;
                    if (homeward) Recall(e);
                    else if (s != null && e.State == March) { e.TX = s.X; e.TZ = s.Z; }
                    return true;
                }
                // While aboard, the army's position follows the ship, and members stay hidden at
                // its pose and are hidden again if they reload.
                Vector3 pose = Ships.PoseOf(ship);
                e.X = pose.x; e.Z = pose.z;
                foreach (ZDO z in members)
                {
                    Own(z);
                    if (!z.GetBool(AboardKey, false)) z.Set(AboardKey, true);
                    z.SetPosition(pose);
                    ZNetView zv = ZNetScene.instance.FindInstance(z);
                    if (zv != null && zv.gameObject.activeSelf) Aboard.Hide(zv.gameObject);
                }
                // Phase 10 on the way out ends the outward voyage: a recalled army sails back at
                // once, otherwise it lands and heads for the camp.
                if (e.Sea == SeaOut && ship.Phase == 10)
                {
                    if (e.State == Return)
                    {
                        ship.Phase = 11; ship.T = 0f; ship.Dur = Ships.SailSeconds(ship);
                        e.Sea = SeaBack;
                        return true;
                    }
                    Vector3 land = Coast.Landing(pose, s != null ? Sites.Pos(s) : pose);
                    SetAboard(members, false, land);
                    e.X = land.x; e.Z = land.z;
                    // The landing point is saved for the way back.
                    e.LX = land.x; e.LZ = land.z;
                    e.Sea = SeaLanded;
                    if (s != null) { e.TX = s.X; e.TZ = s.Z; }
                    AnnoMode.Notify("Your army lands near " + (s != null ? s.Name : "the coast"), "Watch", () => { e.Watched = true; AnnoMode.LookAt(land); });
                    Plugin.Log("[Expedition] " + e.Label + " an Land bei " + Mathf.RoundToInt(land.x) + "," + Mathf.RoundToInt(land.z));
                }
                else if (e.Sea == SeaBack && ship.Phase != 11)
                {
                    // Once the homeward ship's Phase is no longer 11, the army goes ashore at its
                    // home dock, or at the landing toward home if the harbor is gone; the ship is
                    // released and the march continues to the rally.
                    Ships.Harbor harbor = Ships.HomeOf(ship);
                    Vector3 dock = harbor != null ? Coast.DockStart(harbor.E.Z) : Coast.Landing(pose, AnnoWorld.Home);
                    SetAboard(members, false, dock);
                    e.X = dock.x; e.Z = dock.z;
                    e.Ship = 0; e.Sea = SeaNone;
                    Ships.ReleaseTroops(ship);
                    e.State = Return;
                    Vector3 rally = HomeRally(e);
                    e.TX = rally.x; e.TZ = rally.z;
                    AnnoMode.Toast("The army is home from the sea");
                }
                return true;
            }
            if (e.Sea == SeaLanded && e.State == Return)
            {
                // While landed and returning, the target stays pinned to the landing point.
                if (Mathf.Abs(e.TX - e.LX) > 0.5f || Mathf.Abs(e.TZ - e.LZ) > 0.5f) { e.TX = e.LX; e.TZ = e.LZ; }
            }
            if (e.Sea == SeaLanded && (ship == null || ship.Troops != e.Id))
            {
                // The ship left without them: they walk home.
                e.Ship = 0; e.Sea = SeaNone;
                if (e.State == Return) { Vector3 home = HomeRally(e); e.TX = home.x; e.TZ = home.z; }
            }
            return false;
        }

        // ---------- Resolving ----------

        // A fight nobody watches: the stronger side wins, the winner loses men by the ratio.
        static void AutoResolve(ExpeditionData e, SiteData s, List<ZDO> members)
        {
            // Both sides get a random factor between 0.85 and 1.15, and a tie goes to the army.
            float mine = Power(e) * UnityEngine.Random.Range(0.85f, 1.15f);
            float theirs = Sites.Strength(s) * UnityEngine.Random.Range(0.85f, 1.15f);
            if (mine >= theirs)
            {
                // Winner losses scale with the square of the strength ratio times 0.7. Example:
                // 100 against 80 loses 0.64*0.7 ≈ 45% of members, 100 against 40 about 11%.
                float losses = Mathf.Clamp01(Mathf.Pow(theirs / Mathf.Max(1f, mine), 2f) * 0.7f);
                Kill(members, Mathf.RoundToInt(members.Count * losses));
                Net.Event(s, Net.EvGarrisonClear, "", 0f);
                if (s.Kind == (int)SiteKind.Boss) KillBossAbstract(s);
                Victory(e, s);
                return;
            }
            // A loss wipes out the army and sends (mine/theirs)² as the garrison scale value; for
            // example 60 against 100 gives 0.36.
            float damage = Mathf.Clamp01(Mathf.Pow(mine / Mathf.Max(1f, theirs), 2f));
            Net.Event(s, Net.EvGarrisonScale, "", damage);
            Kill(members, members.Count);
            Defeat(e, s);
            All.Remove(e);
        }

        // Soldiers fall before heroes.
        static void Kill(List<ZDO> members, int n)
        {
            // OrderBy keeps the given order within each group, so soldiers fall first and heroes
            // last.
            foreach (ZDO z in members.OrderBy(m => Heroes.IsHero(m) ? 1 : 0).Take(n).ToList())
            {
                HeroData h = Heroes.Of(z);
                if (h != null) Heroes.Fall(h);
                try
                {
                    ZNetView zv = ZNetScene.instance.FindInstance(z);
                    // A loaded unit is destroyed through its scene object and an unloaded one by
                    // removing its ZDO; in both cases it is taken out of the roster lists.
                    if (zv != null) { zv.ClaimOwnership(); ZNetScene.instance.Destroy(zv.gameObject); }
                    else { Own(z); ZDOMan.instance.DestroyZDO(z); }
                }
                catch (Exception ex) { Plugin.Quiet(ex, "Expeditions.cs:572"); }
                Roster.SoldierZdos.Remove(z);
                Roster.HeroZdos.Remove(z);
            }
        }

        static void KillBossAbstract(SiteData s)
        {
            Net.Event(s, Net.EvDefeated, "", 1f);
            // Sets the global key of the next age when Ages.Keys has an entry for it.
            if (s.Boss >= 0 && s.Boss + 1 < Ages.Keys.Length)
            {
                try { ZoneSystem.instance.SetGlobalKey(Ages.Keys[s.Boss + 1]); }
                catch (Exception e) { Plugin.Quiet(e, "Expeditions.cs:582"); }
            }
        }

        public static void BossKilled(SiteData s)
        {
            // Skipped while an army is fighting there, since Victory then handles the loot and the
            // notice.
            if (All.Any(x => x.Kind == Attack && x.Site == s.Id && x.State == Battle)) return;
            Sites.Loot(s, 1f);
            AnnoMode.Notify(Sites.BossCampName[Mathf.Max(0, s.Boss)] + " has fallen! A new age begins.");
        }

        static void Victory(ExpeditionData e, SiteData s)
        {
            switch (s.Kind)
            {
                case (int)SiteKind.Boss:
                    // The defeat event is only sent if the boss is not marked defeated yet; the
                    // age shown is capped at index 6.
                    if (!s.Defeated) KillBossAbstract(s);
                    Sites.Loot(s, 1f);
                    AnnoMode.Notify("Victory! " + s.Name + " has fallen – " + Ages.Name(Mathf.Min(6, s.Boss + 1)) + " begins");
                    Tech.AddKnowledge(60f, "victory at " + s.Name);
                    break;
                case (int)SiteKind.Camp:
                    Net.Event(s, Net.EvDefeated, "", 1f);
                    Sites.Loot(s, 1f);
                    AnnoMode.Notify("Victory! " + s.Name + " is wiped out – the loot is on its way");
                    Tech.AddKnowledge(15f, "victory at " + s.Name);
                    break;
                // A village pays half loot and is conquered; its relation drops by 25 but not
                // below -90, and every other village's relation drops by 6.
                case (int)SiteKind.Village:
                    Sites.Loot(s, 0.5f);
                    s.Status = (int)SiteStatus.Conquered;
                    s.Relation = Mathf.Max(-90f, s.Relation - 25f);
                    Net.Event(s, Net.EvPop, "min4", -2f);
                    Sites.SetHostile(s, false);
                    foreach (SiteData o in Sites.All.Where(x => x.Kind == (int)SiteKind.Village && x != s)) o.Relation -= 6f;
                    AnnoMode.Notify("Victory! " + s.Name + " surrenders and pays tribute");
                    break;
                case (int)SiteKind.Ally:
                    Sites.Loot(s, 0.5f);
                    s.Status = (int)SiteStatus.Enemy;
                    s.Relation = -100f;
                    AnnoMode.Notify("Victory over the " + s.Name + " – the Dvergr will remember this");
                    break;
            }
            // Unseen raids from the beaten site are cancelled, and raids already on the map play
            // out; allies keep theirs.
            if (s.Kind != (int)SiteKind.Ally) CancelRaids(s.Id, true);
            AnnoWorld.Note("Victory at " + s.Name);
            // Recall sends the winners home, and back to the ship for a landed fleet.
            Recall(e);
            AnnoWorld.Save();
        }

        static void Defeat(ExpeditionData e, SiteData s)
        {
            AnnoMode.Notify("Defeat! Your army fell at " + (s != null ? s.Name : "the enemy camp"));
            AnnoWorld.Note("Defeat at " + (s != null ? s.Name : "?"));
        }

        // ---------- Expedition-controlled movement ----------

        // Steers a soldier on an expedition: in battle it picks the nearest enemy,
        // on the march it keeps its slot in the column. False leaves it to its own AI.
        public static bool Control(Soldier so, float dt)
        {
            ZDO z = so.ZdoRef;
            // Returns false whenever the soldier's own AI should act; an anno_exp pointing at a
            // removed expedition is cleared.
            if (z == null) return false;
            int id = z.GetInt(ExpKey, 0);
            if (id == 0) return false;
            ExpeditionData e = Get(id);
            if (e == null) { Own(z); z.Set(ExpKey, 0); return false; }

            Character target = so.Target;
            if (e.State == Battle)
            {
                // A soldier in battle without a live target picks the nearest non-villager site
                // unit within 70 m; it still returns false, so its AI does the fighting.
                if (target == null || target.IsDead())
                {
                    SiteData s = Sites.Get(e.Site);
                    Character best = null;
                    float bestDist = 70f;
                    foreach (Character c in s != null ? Sites.Units(s.Id) : new List<Character>())
                    {
                        SiteUnit su = SiteUnit.Of(c);
                        if (su == null || su.Villager) continue;
                        float dist = Flat(c.transform.position - so.transform.position);
                        if (dist < bestDist) { bestDist = dist; best = c; }
                    }
                    if (best != null) so.Attack(best);
                }
                return false;
            }
            // Outside battle a soldier fights a live target that is closer than 12 m.
            if (target != null && !target.IsDead() && Flat(target.transform.position - so.transform.position) < 12f) return false;

            var members = Members(e).OrderBy(Uid).ToList();
            int i = members.IndexOf(z);
            if (i < 0) return false;
            Vector3 slot = Slot(e, i, members.Count);
            float d = Flat(slot - so.transform.position);
            Vector3 dir = new Vector3(e.TX - e.X, 0, e.TZ - e.Z);
            // While the column moves, more than 2 m from its target, the soldier aims 4 m ahead of
            // its slot to keep pace; the bool passed is true when it is more than 4 m off its
            // slot.
            if ((e.State == March || e.State == Return) && dir.magnitude > 2f)
            {
                Vector3 ahead = slot + dir.normalized * 4f;
                ahead.y = AnnoWorld.Height(ahead);
                if (miMoveTo != null && so.AI != null)
                {
                    try { miMoveTo.Invoke(so.AI, new object[] { dt, ahead, 0.3f, d > 4f }); }
                    catch (Exception ex) { Plugin.Quiet(ex, "Expeditions.cs:673"); }
                }
                return true;
            }
            // In a resting column the soldier stops within 1.2 m; otherwise it moves to the slot,
            // with the bool set beyond 3 m.
            if (d < 1.2f) { so.StopMove(); return true; }
            if (miMoveTo != null && so.AI != null)
            {
                try { miMoveTo.Invoke(so.AI, new object[] { dt, slot, 1f, d > 3f }); }
                catch (Exception ex) { Plugin.Quiet(ex, "Expeditions.cs:673"); }
            }
            return true;
        }

        // ---------- Raids: ticking ----------

        static void TickRaid(ExpeditionData e, float dt)
        {
            SiteData s = Sites.Get(e.Site);
            // A raid with no site or no enemies left ends at once.
            if (s == null || e.Enemies.Sum(kv => kv.V) <= 0) { EndRaid(e, true); return; }
            // Only marching raids count down Wait.
            if (e.Wait > 0f && e.State == March) { e.Wait -= dt; return; }

            if (e.Sea == SeaBoard)
            {
                // Route search finished without a route: they walk.
                if (!raidPathJobs.Contains(e.Id)) { e.Sea = SeaNone; e.X = s.X; e.Z = s.Z; }
                return;
            }

            if (e.Sea == SeaOut)
            {
                var path = Ships.PathOf(e.Path);
                float len = path.Count >= 2 ? Coast.Length(path) : 0f;
                // Ship travel advances by scaled time. When the distance reaches the path length,
                // the raid lands at LX,LZ, or at a landing toward home if none was stored.
                e.T += dt * Ships.TimeScale;
                float dist = Mathf.Min(len, e.T * RaidShipSpeed);
                Vector2 at = path.Count > 0 ? Ships.Sample(path, dist) : new Vector2(e.X, e.Z);
                e.X = at.x; e.Z = at.y;
                try { Fog.Reveal(new Vector3(at.x, 0, at.y), 40f); }
                catch (Exception ex) { Plugin.Quiet(ex, "Expeditions.cs:698"); }
                if (dist >= len)
                {
                    Vector3 land = new Vector3(e.LX, 0, e.LZ);
                    // A landing point at the origin counts as unset.
                    if (land.sqrMagnitude < 1f)
                    {
                        land = Coast.Landing(new Vector3(at.x, AnnoWorld.Water, at.y), AnnoWorld.Home);
                        e.LX = land.x; e.LZ = land.z;
                    }
                    land.y = AnnoWorld.Height(land);
                    e.X = land.x; e.Z = land.z;
                    e.Sea = SeaLanded;
                    AnnoMode.Notify("The longships of " + s.Name + " have landed – the raiders are coming!", "Show", () => AnnoMode.LookAt(land));
                    Plugin.Log("[Ueberfall] " + e.Label + " an Land bei " + Mathf.RoundToInt(land.x) + "," + Mathf.RoundToInt(land.z));
                }
                return;
            }

            List<Character> list;
            // The raider list is created on first use, and dead or destroyed raiders are dropped
            // every tick.
            if (!raiders.TryGetValue(e.Id, out list)) { list = new List<Character>(); raiders[e.Id] = list; }
            list.RemoveAll(r => r == null || r.IsDead());
            Vector3 home = AnnoWorld.Home;
            Vector3 pos = new Vector3(e.X, 0, e.Z);
            pos.y = AnnoWorld.Height(pos);
            // With no raider alive, the alive clock is cleared.
            if (list.Count == 0) aliveSince.Remove(e.Id);

            if (list.Count > 0)
            {
                // Once raiders have lived more than 20 s, the spawn-retry count goes back to zero.
                if (LongAlive(e.Id)) spawnedRaids[e.Id] = 0;
                Vector3 centre = Vector3.zero;
                foreach (Character r in list) centre += r.transform.position;
                centre /= list.Count;
                float hp = list.Sum(r => r.GetHealth());
                bool fighting = list.Any(r =>
                {
                    MonsterAI m = r.GetBaseAI() as MonsterAI;
                    return m != null && (m.GetTargetCreature() != null || fTargetStatic != null && fTargetStatic.GetValue(m) != null);
                });

                // Raiders that neither move, fight nor take damage for a while are stuck.
                Stuck st;
                // The stuck record restarts whenever the group centre moved over 4 m, anyone is
                // fighting, or total health changed by over 0.5. After 75 s with none of these,
                // the raiders are despawned and the raid is settled by numbers.
                if (!stuck.TryGetValue(e.Id, out st) || Flat(centre - st.At) > 4f || fighting || Mathf.Abs(hp - st.Hp) > 0.5f)
                {
                    st = new Stuck { At = centre, T = 0f, Hp = hp };
                    stuck[e.Id] = st;
                }
                st.T += dt;
                if (st.T > 75f)
                {
                    stuck.Remove(e.Id);
                    Plugin.Log("[Ueberfall] " + e.Label + ": Raeuber haengen fest - wird ausgerechnet");
                    foreach (Character r in list) Despawn(r);
                    raiders.Remove(e.Id);
                    // A stuck group that was leaving just ends, while one still attacking fights
                    // by numbers.
                    FightAtHome(e, s, e.State == Leave);
                    return;
                }

                e.X = centre.x; e.Z = centre.z;
                // Leaving raiders vanish once they are over 140 m from home or within 12 m of
                // their boats.
                bool atBoats = e.Sea == SeaLanded && Flat(centre - new Vector3(e.LX, 0, e.LZ)) < 12f;
                if (e.State == Leave && (Flat(centre - home) > 140f || atBoats))
                {
                    foreach (Character r in list) Despawn(r);
                    EndRaid(e);
                }
                return;
            }

            // Raiders are only spawned well inside the loaded area, and only when there
            // is a storehouse to plunder.
            if (e.State == March && AnnoWorld.Live(pos) && WellInside(pos) && Economy.Of(BType.Lager).Any())
            {
                // After three spawns with no raider lasting more than 20 s, the raid is settled by
                // numbers instead.
                int tries;
                spawnedRaids.TryGetValue(e.Id, out tries);
                if (tries >= 3)
                {
                    Features.Use("fix.raids");
                    spawnedRaids.Remove(e.Id);
                    Plugin.Warn("[Ueberfall] " + e.Label + ": Raeuber verschwinden immer wieder - wird ausgerechnet");
                    FightAtHome(e, s, false);
                    return;
                }
                spawnedRaids[e.Id] = tries + 1;
                foreach (KV kv in e.Enemies)
                    for (int i = 0; i < kv.V; i++)
                    {
                        // Each enemy is spawned at the raid's position with the raid id passed
                        // along.
                        Character c = Sites.SpawnUnit(s, kv.K, pos, false, e.Id, -1f);
                        if (c != null) list.Add(c);
                    }
                return;
            }

            // A leaving raid that is not loaded simply ends.
            if (e.State == Leave) { EndRaid(e); return; }

            // Unseen raiders march on and the fight at home is worked out from numbers.
            Vector3 target = new Vector3(e.TX, 0, e.TZ);
            float d = Flat(target - pos);
            // Unseen raiders walk at 2.8 m/s and fight once within 25 m of home.
            Vector3 mv = (target - pos).normalized * Mathf.Min(d, 2.8f * dt);
            e.X += mv.x; e.Z += mv.z;
            if (d < 25f) FightAtHome(e, s, false);
        }

        // A raid at home worked out from numbers; leaving raiders just go.
        static void FightAtHome(ExpeditionData e, SiteData s, bool leaving)
        {
            // Random factors between 0.8 and 1.2, and a tie goes to the defenders. A lost fight
            // takes loot as deferred deliveries and leaves ruins, two when the raid counts six or
            // more.
            float mine = HomePower() * UnityEngine.Random.Range(0.8f, 1.2f);
            float theirs = Power(e) * UnityEngine.Random.Range(0.8f, 1.2f);
            if (leaving || mine >= theirs)
            {
                if (!leaving) AnnoMode.Notify("Your soldiers drove off the raiders from " + s.Name);
                EndRaid(e, true);
                return;
            }
            TakeLoot(e, s, true);
            Ruins.AfterRaid(AnnoWorld.Home, Raids.Count(e) >= 6 ? 2 : 1, "raiders from " + s.Name);
            EndRaid(e, false);
        }

        // True once a raid's raiders have been alive for over 20 s; the first call starts the clock.
        static bool LongAlive(int id) { float s; if (!aliveSince.TryGetValue(id, out s)) { aliveSince[id] = Time.time; return false; } return Time.time - s > 20f; }

        static bool WellInside(Vector3 p)
        {
            try
            {
                if (ZNet.instance == null) return true;
                Vector3 reference = ZNet.instance.GetReferencePosition();
                // The radius is the active-area setting clamped to 1–4, times 64, minus 30, and at
                // least 40 m; for example 2 gives 98 m. With no network instance or on error, the
                // check passes.
                float radius = Mathf.Max(40f, Mathf.Clamp(Plugin.ActiveArea.Value, 1, 4) * 64f - 30f);
                return Flat(p - reference) < radius;
            }
            catch (Exception ex) { Plugin.Quiet(ex, "Expeditions.WellInside"); return true; }
        }

        // Steers a spawned raider: to the nearest storehouse to plunder it, then back
        // to the boats or its camp.
        public static void RaiderTick(SiteUnit su, Character ch, BaseAI ai)
        {
            ExpeditionData e = Get(su.Raid);
            if (e == null) { Despawn(ch); return; }
            Vector3 goal;
            // Leaving raiders head for the landing point if they came by sea, otherwise for their
            // site, or their spawn home when the site is gone.
            if (e.State == Leave)
            {
                SiteData s = Sites.Get(e.Site);
                goal = e.Sea == SeaLanded ? new Vector3(e.LX, AnnoWorld.Height(new Vector3(e.LX, 0, e.LZ)), e.LZ)
                     : s != null ? Sites.Pos(s) : su.Home;
            }
            else
            {
                AnnoBuilding lager = Economy.NearestLager(ch.transform.position);
                goal = lager != null ? lager.transform.position : AnnoWorld.Home;
                // Within 7 m of the nearest storehouse the raid loots, only while Cargo is empty,
                // and the whole raid turns to Leave.
                if (lager != null && Flat(lager.transform.position - ch.transform.position) < 7f)
                {
                    SiteData s = Sites.Get(e.Site);
                    if (s != null && e.Cargo.Count == 0)
                    {
                        TakeLoot(e, s, false);
                        Ruins.AfterRaid(lager.transform.position, 1, "raiders from " + s.Name);
                    }
                    e.State = Leave;
                }
            }
            if (ai != null)
            {
                // The patrol point is set through a reflection lookup on every call.
                try { AccessTools.Method(typeof(BaseAI), "SetPatrolPoint", new[] { typeof(Vector3) }).Invoke(ai, new object[] { goal }); }
                catch (Exception ex) { Plugin.Quiet(ex, "Expeditions.cs:797"); }
            }
            MonsterAI monster = ai as MonsterAI;
            // Raiders without a target move in steps of at most 24 m toward the goal, each step
            // placed on the ground.
            if (monster != null && monster.GetTargetCreature() == null && miMoveTo != null)
            {
                Vector3 step = goal;
                Vector3 dir = goal - ch.transform.position;
                dir.y = 0f;
                if (dir.magnitude > 24f)
                {
                    step = ch.transform.position + dir.normalized * 24f;
                    step.y = Util.Ground(step);
                }
                try { miMoveTo.Invoke(ai, new object[] { 1f, step, 3f, true }); }
                catch (Exception ex) { Plugin.Quiet(ex, "Expeditions.cs:804"); }
            }
        }

        public static void RaiderDied(int raidId, string unit)
        {
            ExpeditionData e = Get(raidId);
            if (e == null) return;
            // Lowers the first matching unit entry that still has a count; an unknown unit name
            // leaves the counts unchanged.
            var kv = e.Enemies.FirstOrDefault(x => x.K == unit && x.V > 0);
            if (kv != null) kv.V--;
            if (e.Enemies.Sum(x => x.V) <= 0)
            {
                SiteData s = Sites.Get(e.Site);
                AnnoMode.Notify("Raid repelled! The raiders from " + (s != null ? s.Name : "the wilds") + " are dead");
                Tech.AddKnowledge(5f);
                if (s != null)
                    s.RaidT = Mathf.Max(s.RaidT, 600f);
                EndRaid(e);
            }
        }

        static void TakeLoot(ExpeditionData e, SiteData s, bool deferred)
        {
            // Loot is taken once per raid; the Coins 0 entry added when nothing was found still
            // marks it as done.
            if (e.Cargo.Count > 0) return;
            // Loot value is three times raid power. Items are taken in the fixed order, each up to
            // a quarter of stock and the value left. Example: worth 100 and 40 Coins of worth 1
            // take min(10, 100) = 10, leaving 90.
            float worth = Power(e) * 3f * Tech.RaidLootMult;
            string[] order = { "Coins", "CookedMeat", "Honey", "Wood", "Stone", "Flint", "MeadHealthMinor", "Bread", "DeerHide", "Raspberry", "Mushroom", "Coal" };
            var taken = new List<string>();
            foreach (string it in order)
            {
                if (worth <= 0) break;
                int have = Economy.Count(it);
                if (have <= 0) continue;
                int amount = Mathf.Min(Mathf.CeilToInt(have * 0.25f), Mathf.CeilToInt(worth / Sites.Worth(it)));
                if (amount <= 0) continue;
                // Deferred loot, from a raid settled by numbers, is queued as a loss delivery,
                // while live raiders spend it from stock at once; either way the site's stock
                // gains it.
                if (deferred) AnnoWorld.Data.Deliveries.Add(new DeliveryData { Item = it, Amount = amount, Due = 0, From = s.Id, Loss = true });
                else Economy.Spend(it, amount);
                AnnoWorld.Add(s.Stock, it, amount);
                e.Cargo.Add(new KV(it, amount));
                taken.Add(amount + " " + Defs.Nice(it));
                worth -= amount * Sites.Worth(it);
            }
            if (e.Cargo.Count == 0) e.Cargo.Add(new KV("Coins", 0));
            AnnoMode.Notify("Raiders from " + s.Name + " plundered: " + (taken.Count > 0 ? string.Join(", ", taken.ToArray()) : "nothing"));
            AnnoWorld.Note("Plundered by " + s.Name);
        }

        /// <summary>
        /// Despawns any live raiders and clears the raid's tracking entries before removing the
        /// record.
        /// </summary>
        static void EndRaid(ExpeditionData e, bool? repelled = null)
        {
            List<Character> list;
            if (raiders.TryGetValue(e.Id, out list))
            {
                foreach (Character c in list) Despawn(c);
                raiders.Remove(e.Id);
            }
            stuck.Remove(e.Id);
            spawnedRaids.Remove(e.Id);
            aliveSince.Remove(e.Id);
            All.Remove(e);
        }

        static void Despawn(Character c)
        {
            if (c == null) return;
            ZNetView zv = c.GetComponent<ZNetView>();
            // Only valid network objects are destroyed, after ownership is claimed.
            if (zv != null && zv.IsValid()) { zv.ClaimOwnership(); ZNetScene.instance.Destroy(c.gameObject); }
        }

        /// <summary>
        /// Reflection handle to BaseAI.MoveTo; every caller checks it for null first.
        /// </summary>
        static readonly MethodInfo miMoveTo = AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
        /// <summary>
        /// Spawned raiders per raid id, filled by TickRaid and emptied by EndRaid.
        /// </summary>
        static readonly Dictionary<int, List<Character>> raiders = new Dictionary<int, List<Character>>();
        /// <summary>
        /// Reflection handle to MonsterAI.m_targetStatic, used to count a raider attacking a static
        /// target as fighting.
        /// </summary>
        static readonly FieldInfo fTargetStatic = AccessTools.Field(typeof(MonsterAI), "m_targetStatic");
        /// <summary>
        /// Stuck-detection state per raid id.
        /// </summary>
        static readonly Dictionary<int, Stuck> stuck = new Dictionary<int, Stuck>();
        /// <summary>
        /// Raid ids whose sea-route search is still running.
        /// </summary>
        static readonly HashSet<int> raidPathJobs = new HashSet<int>();
        /// <summary>
        /// Spawn attempts per raid id that did not last past 20 s.
        /// </summary>
        static readonly Dictionary<int, int> spawnedRaids = new Dictionary<int, int>();
        /// <summary>
        /// Time.time when each raid's raiders were first seen alive.
        /// </summary>
        static readonly Dictionary<int, float> aliveSince = new Dictionary<int, float>();

        /// <summary>
        /// Last group centre, seconds without change, and total health, as used for stuck
        /// detection.
        /// </summary>
        class Stuck { public Vector3 At; public float T, Hp; }
    }
}
