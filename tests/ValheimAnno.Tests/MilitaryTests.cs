/*
 * Drives the military code end to end inside the running game. WithBarracks places an instantly
 * built barracks near the player, hands it to the test and afterwards removes it with its
 * soldiers. TrainOne turns that barracks into a trained spearman. The tests then check marching
 * orders, a fight with a spawned creature, an army sent by sea and an attack on a discovered
 * tribe. Waits are bounded frame loops, so a condition that never comes true fails an assertion
 * instead of hanging. The global switches, lists and world data a test touches are saved first and
 * put back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimAnno.Tests
{
    /// <summary>
    /// The "game" collection makes xUnit run these tests one after another against the single
    /// shared fixture, never in parallel with other classes in that collection.
    /// </summary>
    [Collection("game")]
    public class MilitaryTests
    {
        /// <summary>
        /// The fixture is only requested so that xUnit starts the game before the first test;
        /// nothing of it is kept.
        /// </summary>
        public MilitaryTests(GameFixture game) { }

        /// <summary>
        /// Gives the horizontal distance by zeroing both heights on the copies, so a slope doesn't
        /// count. For example, (3,5,4) and (0,0,0) give 5.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) { a.y = b.y = 0f; return (a - b).magnitude; }

        /// <summary>
        /// Builds a barracks (instantly) at the offset from the player, runs use and tears the
        /// barracks and every soldier it trained down again.
        /// </summary>
        static void WithBarracks(Vector3 offset, Action<AnnoBuilding> use)
        {
            // The site is taken relative to where the player stands now, so it lands beside him
            // wherever earlier tests left him.
            Vector3 at = Player.m_localPlayer.transform.position + offset;
            // Both switches are saved because this method, TrainOne and the test bodies change
            // them, and finally restores both.
            bool instant = DevTools.InstantBuild, free = DevTools.FreeBuild;
            // Instant build lets the barracks appear complete within the wait loop below.
            DevTools.InstantBuild = true;
            AnnoBuilding b = null;
            try
            {
                // RemoteBuild answers with a status text, and one starting with "building" means
                // the placement was accepted.
                Assert.StartsWith("building", AnnoMode.Instance.RemoteBuild(BType.Kaserne, at, 0f));
                // The building appears only after some frames, so this polls up to 150 frames for
                // a valid barracks within 10 m flat of the requested spot.
                for (int f = 0; f < 150 && b == null; f++)
                {
                    GameFixture.Frames(1);
                    b = AnnoBuilding.All.FirstOrDefault(x => x != null && x.Valid && x.Type == BType.Kaserne && Flat(x.transform.position, at) < 10f);
                }
                Assert.NotNull(b);
                // Instant build goes back to the caller's value before use runs, so anything the
                // test itself builds takes normal time.
                DevTools.InstantBuild = instant;
                use(b);
            }
            finally
            {
                DevTools.InstantBuild = instant;
                DevTools.FreeBuild = free;
                if (b != null)
                {
                    // Soldiers are found through the barracks id and destroyed before the barracks
                    // is demolished, so none outlive it into later tests.
                    foreach (Soldier s in Military.Squad(b.Bid)) ZNetScene.instance.Destroy(s.gameObject);
                    HouseGen.Demolish(b.gameObject, false, false);
                }
                // Forty frames let the removals settle before the next test starts.
                GameFixture.Frames(40);
            }
        }

        /// <summary>Trains one spearman at b for free and waits until he stands in the squad.</summary>
        static Soldier TrainOne(AnnoBuilding b)
        {
            // With FreeBuild on, training needs no gear, so Train returns null for success and one
            // soldier is queued.
            DevTools.FreeBuild = true;
            Assert.Null(Military.Train(b));
            Assert.Equal(1, Military.Queue(b));
            // Waits at most 600 frames for the trainee to join the squad.
            for (int f = 0; f < 600 && Military.Squad(b.Bid).Count == 0; f++) GameFixture.Frames(1);
            // Assert.Single fails on zero or several soldiers and otherwise returns the one.
            return Assert.Single(Military.Squad(b.Bid));
        }

        [Fact]
        public void ABarracksTrainsASoldierWhoMarchesWhereHeIsOrdered()
        {
            WithBarracks(new Vector3(-35f, 0f, 20f), b =>
            {
                // Training takes a free Viking and the gear from the warehouse.
                DevTools.FreeBuild = false;
                // Which refusal comes depends on the town: with no free worker Train reports that,
                // and otherwise it reports the missing gear.
                if (Economy.FreeWorkers(1) <= 0)
                    Assert.Equal("No free Vikings – every Viking already has a job", Military.Train(b));
                else Assert.StartsWith("Missing: ", Military.Train(b));
                // A refused training queues nothing.
                Assert.Equal(0, Military.Queue(b));

                Soldier s = TrainOne(b);
                // Once the soldier stands in the squad, the queue is empty again.
                Assert.Equal(0, Military.Queue(b));
                Assert.Equal("Spearman", s.Title);
                Assert.True(s.ZdoRef.GetBool("anno_soldier"));

                // The target lies 25 m south (negative z) of the barracks.
                Vector3 to = b.transform.position + new Vector3(0f, 0f, -25f);
                Military.Order(new List<Soldier> { s }, to);
                Assert.Equal("marching", s.StateText);
                // Waits up to 600 frames for him to get within 1 m flat of the target, and the
                // message shows both positions if he doesn't.
                for (int f = 0; f < 600 && Flat(s.transform.position, to) > 1f; f++) GameFixture.Frames(1);
                Assert.True(Flat(s.transform.position, to) <= 1f, "soldier at " + s.transform.position + ", ordered to " + to);
                // After arriving, his state text changes from marching to standing guard.
                Assert.Equal("standing guard", s.StateText);
            });
        }

        [Fact]
        public void ASoldierOrderedAtAnEnemyFightsItDown()
        {
            WithBarracks(new Vector3(-35f, 0f, -10f), b =>
            {
                Soldier s = TrainOne(b);
                // The creature is set 15 m west of the soldier and 0.3 m above the ground height
                // there.
                Vector3 at = s.transform.position + new Vector3(-15f, 0f, 0f);
                at.y = Util.Ground(at) + 0.3f;
                var foe = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), at, Quaternion.identity).GetComponent<Character>();
                try
                {
                    // The creature must count as hostile before the order below is given.
                    Assert.True(Military.Hostile(foe));
                    float hp = foe.GetHealth();
                    // The whole squad of the barracks, here only s, is ordered at the spot with
                    // the creature as target.
                    Military.Order(Military.Squad(b.Bid), at, foe);
                    Assert.Same(foe, s.OrderTarget);
                    // Gives the fight at most 900 frames.
                    for (int f = 0; f < 900 && !foe.IsDead(); f++) GameFixture.Frames(1);
                    Assert.True(foe.IsDead(), "greydwarf health " + foe.GetHealth() + " of " + hp + ", soldier " + s.StateText);
                    GameFixture.Frames(20);
                    Assert.False(s.Fighting);               // no other foe within 25 m: the order ends
                }
                finally { if (foe != null) ZNetScene.instance.Destroy(foe.gameObject); }
            });
        }

        [Fact]
        public void AnArmySentBySeaStaysInTheClansAttackTabWhileItBoards()
        {
            // Site generation happens once per world, so the test waits up to 600 frames for it
            // before counting sites.
            for (int f = 0; f < 600 && !AnnoWorld.Data.SitesMade; f++) GameFixture.Frames(1);
            // These three values are taken first so finally can cut the expedition list back and
            // restore the age override.
            int sites = Sites.All.Count, expeditions = Expeditions.All.Count, age = Ages.Override;
            GameFixture.AtHarbourAndYard((harbour, yard) =>
            {
                // A sea clan at war, a Karve from the yard in the harbour and a spearman from a barracks inland.
                for (int f = 0; f < 900 && Sites.All.Count == sites; f++) GameFixture.Frames(1);
                // The first site added after the count is used as the clan, and the loop above
                // waited for it to appear.
                SiteData clan = Sites.All[sites];
                clan.Status = Sites.StWar;
                // Ship time runs 20 times faster so the ship is ready within the wait loop.
                Ships.TimeScale = 20f;
                // This is the flattened direction from the first harbour's berth to the harbour
                // position, and the barracks goes 45 m along it.
                Vector3 inland = harbour.Pos - Ships.Harbors()[0].Berth;
                inland.y = 0f;
                WithBarracks(inland.normalized * 45f, b =>
                {
                    try
                    {
                        TrainOne(b);
                        // The age is overridden to 1 for the ship order, and finally puts the old
                        // value back.
                        Ages.Override = 1;
                        Assert.Null(Ships.Order(1));
                        // A settler is spawned at the yard, then up to 900 frames pass waiting for
                        // a troop ship.
                        Settler.Spawn(yard.Live);
                        for (int f = 0; f < 900 && Ships.TroopShip() == null; f++) GameFixture.Frames(1);
                        // F7 toggles the mode, so it is pressed only when the mode isn't already
                        // on.
                        if (!AnnoMode.Active) GameFixture.Key(UnityEngine.InputSystem.Key.F7);
                        AnnoMode.OpenSite(clan.Id);
                        GameFixture.Frames(1);
                        GameFixture.Click("Attack");
                        // Clicks the first element of the last drawn frame whose text starts with
                        // "Squad".
                        GameFixture.Click(GUIRecorder.LastFrame.First(r => r.Text.StartsWith("Squad")).Rect);
                        GameFixture.Click("Sail!");
                        // Right after Sail! the army still shows in the clan's attack tab, as
                        // boarding.
                        Assert.Contains("Your army  1 soldiers  ·  boarding the ship", GameFixture.Screen());
                        GameFixture.Click("Retreat");
                        // After Retreat it stays listed, now marching home.
                        Assert.Contains("Your army  1 soldiers  ·  marching home", GameFixture.Screen());
                    }
                    finally
                    {
                        Ages.Override = age;
                        // Removes only the expeditions this test added, keeping the ones that
                        // existed before.
                        Expeditions.All.RemoveRange(expeditions, Expeditions.All.Count - expeditions);
                    }
                });
            });
        }

        [Fact]
        public void ADiscoveredTribeCanBeAttackedByFreeSoldiers()
        {
            // This test doesn't wait for site generation; it requires it to be finished already.
            Assert.True(AnnoWorld.Data.SitesMade);
            // The target is the undiscovered, undefeated tribe nearest to home.
            SiteData camp = Sites.All.Where(x => x.Kind == Sites.Tribe && !x.Discovered && !x.Defeated)
                .OrderBy(x => (Sites.Pos(x) - AnnoWorld.Home).magnitude).First();
            SiteData trader = Sites.All.First(x => x.Kind == Sites.Trader);
            // Kept so finally can undo discovery, because CheckDiscover and the trader line below
            // set these flags.
            var undiscovered = Sites.All.Where(x => !x.Discovered).ToList();
            float knowledge = AnnoWorld.Data.Knowledge, total = AnnoWorld.Data.KnowledgeTotal;
            const int bid = -7373;
            // A bare ZDO created at the origin; below it is marked with the barracks id and added
            // to the roster.
            ZDO soldier = ZDOMan.instance.CreateNewZDO(Vector3.zero, 0);
            int expeditions = Expeditions.All.Count;
            try
            {
                // While the camp is undiscovered, the attack is refused before any soldiers are
                // checked.
                Assert.Equal("Not discovered", Expeditions.StartAttack(camp, new List<int> { bid }));

                // What comes within reach is discovered, and only that.
                Sites.CheckDiscover(Sites.Pos(camp) + new Vector3(30f, 0f, 0f), 40f);
                // A point 30 m east of the camp with a 40 m reach covers the camp.
                Assert.True(camp.Discovered && camp.Scouted);
                // Exactly one site changed, so the undiscovered count drops by one.
                Assert.Equal(undiscovered.Count - 1, Sites.All.Count(x => !x.Discovered));
                // Discovering the camp adds 15 knowledge.
                Assert.Equal(knowledge + 15f, AnnoWorld.Data.Knowledge);
                Assert.True(Fog.AreaExplored(Sites.Pos(camp), 40f));

                // Once the camp is discovered, the attack fails on the soldiers, because none is
                // registered for the id yet.
                Assert.Equal("No free soldiers or heroes selected", Expeditions.StartAttack(camp, new List<int> { bid }));
                trader.Discovered = true;
                // A trader is refused even when discovered.
                Assert.Equal("Traders are under the gods' protection", Expeditions.StartAttack(trader, new List<int> { bid }));

                // Tagging the ZDO with anno_hbid and adding it to the roster makes it a free
                // soldier of that barracks.
                soldier.Set("anno_hbid", bid);
                Roster.SoldierZdos.Add(soldier);
                Assert.Single(Expeditions.FreeSoldiers(bid));
                // Null means the attack was accepted.
                Assert.Null(Expeditions.StartAttack(camp, new List<int> { bid }));
                ExpeditionData e = Expeditions.All.Last();
                Assert.Equal(expeditions + 1, Expeditions.All.Count);
                // The new expedition is an attack in the march state aimed at the camp.
                Assert.Equal((Expeditions.Attack, Expeditions.March, camp.Id), (e.Kind, e.State, e.Site));
                // The soldier carries the expedition id under ExpKey, and that takes him off the
                // free list.
                Assert.Equal(e.Id, soldier.GetInt(Expeditions.ExpKey));
                Assert.Empty(Expeditions.FreeSoldiers(bid));
            }
            finally
            {
                Expeditions.All.RemoveRange(expeditions, Expeditions.All.Count - expeditions);
                Roster.SoldierZdos.Remove(soldier);
                ZDOMan.instance.DestroyZDO(soldier);
                // Clears both flags on every site that was undiscovered at the start, which undoes
                // the camp and the trader.
                foreach (var x in undiscovered) x.Discovered = x.Scouted = false;
                AnnoWorld.Data.Knowledge = knowledge;
                AnnoWorld.Data.KnowledgeTotal = total;
            }
        }
    }
}
