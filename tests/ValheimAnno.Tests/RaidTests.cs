/*
 * Game tests for defending the settlement and for its fighters. Most of them build real buildings
 * next to the local player through Town, which saves home, stock, knowledge and the dev switches,
 * runs the test body, and then tears everything down and restores it in a finally block. The tests
 * drive the running game by stepping frames with GameFixture.Frames. Each wait polls until a
 * condition holds or its frame budget runs out, and the asserts after it report which case
 * happened. All tests share the "game" collection, so xUnit runs them one after another against
 * one game, and each must leave that game as it found it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace ValheimAnno.Tests
{
    /// <summary>
    /// Joins the shared "game" collection, so these tests never run in parallel with other classes
    /// that use the same game instance.
    /// </summary>
    [Collection("game")]
    public class RaidTests
    {
        /// <summary>
        /// Asking for GameFixture makes xUnit set up the shared game before any test here runs.
        /// Nothing is stored, because the tests reach the game through static state.
        /// </summary>
        public RaidTests(GameFixture game) { }

        // West of the player, 95-125 m out, away from the other tests' spots.
        static readonly Vector3 Store = new Vector3(-115f, 0f, 0f), Barracks = new Vector3(-95f, 0f, -22f),
            Tower = new Vector3(-100f, 0f, 24f), Tavern = new Vector3(-120f, 0f, -32f);

        /// <summary>
        /// Gives the distance on the ground plane, ignoring height; for example (3,10,4) against
        /// (0,0,0) gives 5. The Vector3 arguments are struct copies, so zeroing y does not touch
        /// the caller's values.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) { a.y = b.y = 0f; return (a - b).magnitude; }

        /// <summary>Builds the given buildings instantly (offsets from the player), runs body with them, then tears
        /// them down with every soldier they trained, the first warehouse's village zone, and puts back the town's
        /// home, stock, knowledge and the build switches.</summary>
        static void Town(BType[] types, Vector3[] at, Action<AnnoBuilding[]> body)
        {
            Vector3 me = Player.m_localPlayer.transform.position;
            WorldSave data = AnnoWorld.Data;
            // Snapshot of the values written back in the finally block, taken before anything is
            // built.
            float hx = data.HomeX, hz = data.HomeZ, knowledge = data.Knowledge, total = data.KnowledgeTotal;
            bool hs = data.HomeSet, instant = DevTools.InstantBuild, free = DevTools.FreeBuild;
            // Copies each entry into a new KV, so the snapshot shares no entry objects with the
            // live store the body changes.
            List<KV> had = data.Store.Select(kv => new KV(kv.K, kv.V)).ToList();
            // Only zones appended after this count are removed later, which relies on new zones
            // being added at the end of the list.
            int zones = VillageZones.All.Count;
            var built = new AnnoBuilding[types.Length];
            // Both switches go on so each RemoteBuild finishes without waiting or paying.
            DevTools.InstantBuild = DevTools.FreeBuild = true;
            try
            {
                // A success message starts with "building"; each position is the player's position
                // plus the matching offset in at.
                for (int i = 0; i < types.Length; i++) Assert.StartsWith("building", AnnoMode.Instance.RemoteBuild(types[i], me + at[i], 0f));
                // RemoteBuild does not return the building, so each slot is found in
                // AnnoBuilding.All by type and by lying within 10 m of the requested spot. Polling
                // goes on for up to 300 frames or until every slot is filled.
                for (int f = 0; f < 300 && built.Any(b => b == null); f++)
                {
                    GameFixture.Frames(1);
                    for (int i = 0; i < types.Length; i++)
                        built[i] ??= AnnoBuilding.All.FirstOrDefault(b => b != null && b.Valid && b.Type == types[i] && Flat(b.transform.position, me + at[i]) < 10f);
                }
                // Fails here if the 300 frames ran out with any building still missing.
                Assert.All(built, Assert.NotNull);
                // InstantBuild is switched back before the body runs, while FreeBuild stays on;
                // bodies that need real costs switch FreeBuild off themselves.
                DevTools.InstantBuild = instant;
                body(built);
            }
            finally
            {
                // Restored again because the body may have flipped them, or an exception may have
                // skipped the earlier reset.
                DevTools.InstantBuild = instant; DevTools.FreeBuild = free;
                // Soldiers carry their building's bid in "anno_hbid", which is how the ones these
                // buildings trained are picked out below.
                var bids = built.Where(b => b != null).Select(b => b.Bid).ToList();
                // the census lists soldiers up to 3 s late: a tower's second archer may be newer
                var theirs = Roster.SoldierZdos.Concat(Soldier.All.Where(x => x != null).Select(x => x.GetComponent<ZNetView>().GetZDO()));
                foreach (ZDO z in theirs.Where(z => z != null && z.IsValid() && bids.Contains(z.GetInt("anno_hbid", 0))).Distinct().ToList())
                {
                    // A loaded soldier is removed through its scene object. One with no loaded
                    // instance only has its ZDO to destroy.
                    ZNetView nv = ZNetScene.instance.FindInstance(z);
                    if (nv != null) ZNetScene.instance.Destroy(nv.gameObject); else ZDOMan.instance.DestroyZDO(z);
                }
                // Only buildings that were found and are still valid get demolished.
                foreach (var b in built) if (b != null && b.Valid) HouseGen.Demolish(b.gameObject, false, false);
                // The count is zero when no zone was added, which makes this a no-op.
                VillageZones.All.RemoveRange(zones, VillageZones.All.Count - zones);
                // Lets 40 frames pass after the teardown before the snapshot is written back, so
                // changes the game makes in those frames are overwritten instead of left behind.
                GameFixture.Frames(40);
                data.HomeX = hx; data.HomeZ = hz; data.HomeSet = hs;
                data.Knowledge = knowledge; data.KnowledgeTotal = total;
                // Clear plus AddRange refills the same list instance that the rest of the game
                // holds.
                data.Store.Clear(); data.Store.AddRange(had);
            }
        }

        /// <summary>
        /// Places the prefab 0.3 m above the ground height at the given x and z, and returns its
        /// Character component.
        /// </summary>
        static Character Spawn(string prefab, Vector3 at)
        {
            at.y = Util.Ground(at) + 0.3f;
            return UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<Character>();
        }

        [Fact]
        public void RaidersComeForTheWarehouseAndTheTownsSoldierFightsThemOff()
        {
            Town(new[] { BType.Lager, BType.Kaserne }, new[] { Store, Barracks }, b =>
            {
                AnnoBuilding store = b[0], barracks = b[1];
                // Train returns null when it accepts the order; then up to 600 frames are allowed
                // for the soldier to appear in the barracks' squad.
                Assert.Null(Military.Train(barracks));
                for (int f = 0; f < 600 && Military.Squad(barracks.Bid).Count == 0; f++) GameFixture.Frames(1);
                // Assert.Single also checks that exactly one soldier was trained.
                Soldier s = Assert.Single(Military.Squad(barracks.Bid));
                DevTools.FreeBuild = false;

                // A Tribe site 1500 m west of the origin with a garrison of two Greydwarfs to send
                // raiders from.
                var camp = new SiteData { Id = -4713, Kind = Sites.Tribe, Name = "Testcamp", X = -1500f, Z = 0f };
                camp.Garrison.Add(new KV("Greydwarf", 2));
                Sites.All.Add(camp);
                // Gives the warehouse coins to lose; the count taken next must still hold at the
                // end to show nothing was stolen.
                Economy.Add("Coins", 60);
                int raids = Expeditions.All.Count, coins = Economy.Count("Coins");
                float knowledge = AnnoWorld.Data.Knowledge;
                try
                {
                    Assert.Equal("No raiders in the settlement", Defense.Alarm());
                    Expeditions.StartRaid(camp, 1);
                    // Skip(raids) looks only at expeditions added by this StartRaid, and Single
                    // checks that it added exactly one.
                    ExpeditionData e = Assert.Single(Expeditions.All.Skip(raids));
                    Assert.Equal((Expeditions.Raid, Expeditions.March, "Raiders from Testcamp"), (e.Kind, e.State, e.Label));
                    Assert.Equal("Greydwarf", Assert.Single(e.Enemies).K);
                    // The size 1 passed to StartRaid shows up as one raider in the raid.
                    Assert.Equal(1, Raids.Count(e));
                    Expeditions.StartRaid(camp, 1);             // one raid at a time per camp
                    // The second StartRaid was refused, so the count is still one above the start.
                    Assert.Equal(raids + 1, Expeditions.All.Count);

                    // Unseen they march on; once they are near, they come out of the woods 60 m east of the warehouse.
                    Vector3 edge = store.transform.position + new Vector3(60f, 0f, 0f);
                    // Moving the raid's map position straight to the edge skips the long unseen
                    // march.
                    e.X = edge.x; e.Z = edge.z;
                    Character raider = null;
                    // Polls up to 60 frames for a spawned character whose SiteUnit belongs to this
                    // raid; ?. keeps the lambda false for characters without one.
                    for (int f = 0; f < 60 && raider == null; f++)
                    {
                        GameFixture.Frames(1);
                        raider = Character.GetAllCharacters().FirstOrDefault(c => SiteUnit.Of(c)?.Raid == e.Id);
                    }
                    Assert.NotNull(raider);
                    // The raider must count as a valid target for towers.
                    Assert.True(Towers.Target(raider));

                    // They head for the warehouse; in town, the idle soldier goes after them by himself.
                    for (int f = 0; f < 900 && s.OrderTarget != raider; f++) GameFixture.Frames(1);
                    Assert.Same(raider, s.OrderTarget);
                    Assert.Contains(raider, Defense.RaidersInTown());
                    for (int f = 0; f < 900 && !raider.IsDead(); f++) GameFixture.Frames(1);
                    // The message reports the raider's health and the soldier's state when the
                    // 900-frame wait ran out.
                    Assert.True(raider.IsDead(), "raider health " + raider.GetHealth() + ", soldier " + s.StateText);
                    // A few frames for the game to clear away the ended raid before it is checked.
                    GameFixture.Frames(10);

                    Assert.DoesNotContain(e, Expeditions.All);
                    // The camp's RaidT must be at least 600 once its raid has been beaten.
                    Assert.True(camp.RaidT >= 600f);
                    // Beating the raid adds exactly 5 knowledge.
                    Assert.Equal(knowledge + 5f, AnnoWorld.Data.Knowledge);
                    Assert.Equal(coins, Economy.Count("Coins"));     // stopped before they reached the warehouse
                }
                finally
                {
                    // Runs even after a failed assert, so no raid from this camp outlives the
                    // test.
                    Expeditions.CancelRaids(camp.Id);
                    Sites.All.Remove(camp);
                }
            });
        }

        [Fact]
        public void AVictoryOverAClanCallsOffItsRaidThatStillMarchesUnseen()
        {
            WorldSave data = AnnoWorld.Data;
            var clan = new SiteData { Id = -4718, Kind = Sites.Clan, Name = "Testfjord", X = -1500f, Z = 0f,
                                      Status = Sites.StWar, Relation = -100f, Discovered = true };
            // Saves every site's relation, because a victory may shift relations that the cleanup
            // has to put back.
            var relations = Sites.All.ToDictionary(x => x, x => x.Relation);
            var logWas = data.Log.ToList();
            // A made-up building id used only to tag the soldier ZDO so that StartAttack can pick
            // it.
            const int bid = -7575;
            // The ZDO stands 10 m from the clan at x = -1500, so the army starts at their gates.
            ZDO soldier = ZDOMan.instance.CreateNewZDO(new Vector3(-1490f, 0f, 0f), 0);
            soldier.Set("anno_hbid", bid);
            int expeditions = Expeditions.All.Count;
            Sites.All.Add(clan);
            // Registering it in the roster is what lets StartAttack find a soldier with this bid.
            Roster.SoldierZdos.Add(soldier);
            try
            {
                // Their raid sets out far from town; an army at their gates wins before it is seen.
                Expeditions.StartRaid(clan, 2);
                // Expeditions.All.Last() is the raid just started, kept to check later that it was
                // called off.
                ExpeditionData raid = Expeditions.All.Last();
                // null means the attack was accepted.
                Assert.Null(Expeditions.StartAttack(clan, new List<int> { bid }));
                // Up to six 5-second ticks, 30 s of game time, until the log reports the victory.
                for (int i = 0; i < 6 && !data.Log.Last().EndsWith("Victory at Testfjord"); i++) Expeditions.Tick(5f);
                Assert.EndsWith("Victory at Testfjord", data.Log.Last());
                Assert.DoesNotContain(raid, Expeditions.All);
            }
            finally
            {
                Expeditions.CancelRaids(clan.Id);
                // Drops the attack expedition and anything else appended during the test.
                Expeditions.All.RemoveRange(expeditions, Expeditions.All.Count - expeditions);
                Roster.SoldierZdos.Remove(soldier);
                ZDOMan.instance.DestroyZDO(soldier);
                Sites.All.Remove(clan);
                // Removes deliveries coming from the clan, which the victory may have queued.
                data.Deliveries.RemoveAll(d => d.From == clan.Id);
                foreach (var kv in relations) kv.Key.Relation = kv.Value;
                // Clear plus AddRange puts back the log's old entries in the same list instance.
                data.Log.Clear(); data.Log.AddRange(logWas);
            }
        }

        [Fact]
        public void AWatchtowerRecruitsTwoArchersWhoShootAMonsterInRangeButNotADeer()
        {
            Town(new[] { BType.Wachturm }, new[] { Tower }, b =>
            {
                AnnoBuilding tower = b[0];
                // Up to 900 frames for the tower to fill its squad to Towers.Archers.
                for (int f = 0; f < 900 && Military.Squad(tower.Bid).Count < Towers.Archers; f++) GameFixture.Frames(1);
                Assert.Equal(Towers.Archers, Military.Squad(tower.Bid).Count);
                // A few more frames before the tower's status text is checked.
                GameFixture.Frames(20);
                Assert.Equal("On watch", tower.Status);
                Assert.All(Military.Squad(tower.Bid), s => Assert.True(s.Archer));

                Vector3 at = tower.transform.position;
                // The greydwarf stands 25 m west of the tower and the deer 20 m north, so the deer
                // is the nearer of the two.
                Character foe = Spawn("Greydwarf", at + new Vector3(-25f, 0f, 0f)), deer = Spawn("Deer", at + new Vector3(0f, 0f, 20f));
                try
                {
                    float hp = foe.GetHealth(), deerHp = deer.GetHealth();
                    // Nearest returns the greydwarf even though the deer is 5 m closer, which
                    // shows that deer are skipped as targets.
                    Assert.Same(foe, Towers.Nearest(at, Towers.Range));
                    for (int f = 0; f < 600 && !foe.IsDead(); f++) GameFixture.Frames(1);
                    Assert.True(foe.IsDead(), "greydwarf health " + foe.GetHealth() + " of " + hp);
                    // The deer's health is unchanged, so no arrow hit it.
                    Assert.Equal(deerHp, deer.GetHealth());
                    // Every archer is still within 5 m of the tower, so the greydwarf was shot
                    // from there and not chased.
                    Assert.All(Military.Squad(tower.Bid), s => Assert.True(Flat(s.transform.position, at) < 5f));
                }
                finally
                {
                    // The spawned creatures are destroyed even when an assert failed; the null
                    // check covers a Spawn that returned nothing.
                    foreach (var c in new[] { foe, deer }) if (c != null) ZNetScene.instance.Destroy(c.gameObject);
                }
            });
        }

        /// <summary>The Viking walks ahead for 5 s; gives where he stops.</summary>
        static Vector3 Walk()
        {
            // Holds W for 150 frames. Releasing it and stepping one more frame lets the stop take
            // effect before the position is read.
            Keyboard.current.Press(Key.W); GameFixture.Frames(150);
            Keyboard.current.Release(Key.W); GameFixture.Frames(1);
            return Player.m_localPlayer.transform.position;
        }

        [Fact]
        public void AHeroHiredAtTheTavernFollowsTheVikingOnHAndWaitsOnTheNextH()
        {
            // Saved so the finally block can teleport the player back.
            Vector3 me = Player.m_localPlayer.transform.position;
            // Declared outside the body so the finally block can dismiss the hero even if a later
            // step fails.
            HeroData h = null;
            Town(new[] { BType.Taverne }, new[] { Tavern }, b =>
            {
                AnnoBuilding tavern = b[0];
                try
                {
                    List<Heroes.Candidate> offer = Heroes.Candidates(tavern);
                    Assert.Equal(3, offer.Count);
                    DevTools.FreeBuild = false;
                    Economy.Spend("Coins", Economy.Count("Coins"));     // Town puts the stock back
                    // With FreeBuild off and no coins, Hire is refused with a message that names
                    // the candidate's cost.
                    Assert.Equal("Missing: " + offer[0].Cost + " coins", Heroes.Hire(tavern, offer[0]));
                    DevTools.FreeBuild = true;
                    // With FreeBuild on again, the same hire goes through without coins.
                    Assert.Null(Heroes.Hire(tavern, offer[0]));
                    h = offer[0].Data;
                    Assert.Contains(h, Heroes.MineAll());
                    Assert.Equal(2, Heroes.Candidates(tavern).Count);       // that one is taken for the day
                    Hero body = null;
                    // Up to 60 frames for the hero's body to exist, matched by its m_name against
                    // the hired hero's name.
                    for (int f = 0; f < 60 && (body == null || body.S.Hum.m_name != h.Name); f++) { GameFixture.Frames(1); body = Heroes.Body(h); }
                    Assert.NotNull(body);
                    // He stands at his own spot of the tavern's four.
                    Vector3 spot = Heroes.Rally(tavern, Heroes.All.IndexOf(h));
                    Assert.True(Flat(body.transform.position, spot) < 0.9f, "hero at " + body.transform.position + ", his spot " + spot);
                    Assert.Equal("guarding the town", Heroes.ModeText(h));

                    // The Viking comes to the tavern and calls: the hero follows him where he walks.
                    AnnoMode.RemoteTeleport(body.transform.position + new Vector3(6f, 0f, 0f));
                    GameFixture.Frames(30);
                    // The first H switches the hero to mode 1, and his AI follows the player.
                    GameFixture.Key(Key.H);
                    Assert.Equal(1, h.Mode);
                    Assert.Same(Player.m_localPlayer.gameObject, body.S.AI.GetFollowTarget());
                    Vector3 from = body.transform.position, to = Walk();
                    // Makes sure the walk covered more than 15 m, so a hero ending within 5 m
                    // really followed.
                    Assert.True(Flat(to, from) > 15f, "the Viking walked from " + from + " to " + to);
                    // Up to 600 frames for the hero to close within 5 m of where the player
                    // stopped.
                    for (int f = 0; f < 600 && Flat(body.transform.position, to) > 5f; f++) GameFixture.Frames(1);
                    Assert.True(Flat(body.transform.position, to) <= 5f, "hero at " + body.transform.position + ", Viking at " + to);

                    // The next H: he waits where he stands.
                    GameFixture.Key(Key.H);
                    // The second H switches him to mode 2, which clears the follow target.
                    Assert.Equal(2, h.Mode);
                    Assert.Equal("waiting where you left them", Heroes.ModeText(h));
                    Assert.Null(body.S.AI.GetFollowTarget());
                    Vector3 stays = body.transform.position;
                    Walk();
                    GameFixture.Frames(60);
                    // Even after the player walks away and 60 more frames pass, the hero is still
                    // within 3 m of where he was left.
                    Assert.True(Flat(body.transform.position, stays) < 3f, "hero walked from " + stays + " to " + body.transform.position);
                }
                finally
                {
                    if (h != null) Heroes.Dismiss(h);
                    AnnoMode.RemoteTeleport(me);
                    GameFixture.Frames(20);
                }
            });
        }

        [Fact]
        public void AThiefStealsCoinsFromTheWarehouseAndGivesThemBackWhenCaught()
        {
            WorldSave data = AnnoWorld.Data;
            // The event schedule is saved so that starting a thief event here does not shift the
            // world's next event.
            string last = data.EventLast;
            float next = data.EventNext;
            Town(new[] { BType.Lager }, new[] { Store }, b =>
            {
                DevTools.FreeBuild = false;
                // Adds 90 coins so the share the thief takes is easy to predict.
                Economy.Add("Coins", 90);
                int coins = Economy.Count("Coins");
                Thief thief = null;
                try
                {
                    // Start returns null when the event begins.
                    Assert.Null(Events.Start(Events.ThiefEv));
                    Assert.True(Events.Active);
                    // Up to 90 frames for the thief to appear in the scene.
                    for (int f = 0; f < 90 && thief == null; f++) { GameFixture.Frames(1); thief = UnityEngine.Object.FindObjectOfType<Thief>(); }
                    Assert.NotNull(thief);
                    Character body = thief.GetComponent<Character>();
                    // The thief must be both hostile and a valid target for towers.
                    Assert.True(Military.Hostile(body) && Towers.Target(body));

                    // He sneaks to the warehouse, grabs a sixth of the coins and runs.
                    int take = Mathf.Max(10, coins / 6);
                    // Up to 1200 frames for the thief to reach the warehouse and take his loot.
                    for (int f = 0; f < 1200 && thief.Loot == 0; f++) GameFixture.Frames(1);
                    Assert.Equal(take, thief.Loot);
                    Assert.Equal(coins - take, Economy.Count("Coins"));

                    // Caught: the loot comes back with his own purse, and the event is over.
                    var hit = new HitData();
                    hit.m_damage.m_slash = 100f;
                    hit.SetAttacker(Player.m_localPlayer);
                    body.Damage(hit);
                    GameFixture.Frames(2);
                    // After the hit the stock is the starting amount plus 20: the loot comes back,
                    // and the thief's purse adds 20 more.
                    Assert.Equal(coins + 20, Economy.Count("Coins"));
                    Assert.False(Events.Active);
                }
                finally
                {
                    // If the event is still running, setting its end to the current clock and
                    // waiting 40 frames lets it end before the schedule is restored.
                    if (Events.Active) { data.EventEnd = data.Clock; GameFixture.Frames(40); }
                    if (thief != null) ZNetScene.instance.Destroy(thief.gameObject);
                    data.EventLast = last; data.EventNext = next;
                }
            });
        }
    }
}
