/*
 * Tests scouts, armies and diplomacy. Most of them call the game's Tick methods with fixed steps
 * instead of waiting frames, so distances and timings can be checked exactly. Units are either
 * trained at a real lodge or are bare ZDOs tagged with "anno_hbid" and registered in Roster lists,
 * and sites are SiteData entries added to Sites.All. Fog changes are undone by KeepingFog, which
 * copies the saved fog file aside and reloads it afterwards. Each test records the world data it
 * touches and restores it in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimAnno.Tests
{
    /// <summary>Scouts, the campaign against a camp, and diplomacy with clans and other colonies (far north-west).</summary>
    [Collection("game")]
    public class ScoutTests
    {
        public ScoutTests(GameFixture game) { }

        /// <summary>
        /// Gives the distance on the ground plane; the y components are zeroed on struct copies, so
        /// the caller's vectors are left alone.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) { a.y = b.y = 0f; return (a - b).magnitude; }

        /// <summary>Runs use and puts the explored land back as it was saved before.</summary>
        static void KeepingFog(Action use)
        {
            string fog = AnnoWorld.BasePath + ".fog", keep = Path.GetTempFileName();
            // Saves first, so the copy kept below reflects the fog as it is now and not an older
            // file.
            Fog.Save();
            bool had = File.Exists(fog);
            if (had) File.Copy(fog, keep, true);
            try { use(); }
            finally
            {
                // Puts the old file back, or deletes a file created during the test when there was
                // none before, and then reloads the fog into the game.
                if (had) File.Copy(keep, fog, true); else File.Delete(fog);
                Fog.Load(fog);
                File.Delete(keep);
            }
        }

        [Fact]
        public void ALodgeTrainsAScoutWhoExploresTheFogAndComesHomeWhenRecalled()
        {
            // 70 m west and 110 m north of the player.
            Vector3 at = Player.m_localPlayer.transform.position + new Vector3(-70f, 0f, 110f);
            WorldSave data = AnnoWorld.Data;
            float hx = data.HomeX, hz = data.HomeZ;
            bool hs = data.HomeSet, instant = DevTools.InstantBuild, free = DevTools.FreeBuild;
            AnnoBuilding lodge = null;
            int bid = 0;
            KeepingFog(() =>
            {
                try
                {
                    DevTools.InstantBuild = DevTools.FreeBuild = true;
                    Assert.StartsWith("building", AnnoMode.Instance.RemoteBuild(BType.Spaeherhuette, at, 0f));
                    // Polls up to 150 frames for the lodge, matched by type and by lying within 10
                    // m of the requested spot.
                    for (int f = 0; f < 150 && lodge == null; f++)
                    {
                        GameFixture.Frames(1);
                        lodge = AnnoBuilding.All.FirstOrDefault(x => x != null && x.Valid && x.Type == BType.Spaeherhuette && Flat(x.transform.position, at) < 10f);
                    }
                    Assert.NotNull(lodge);
                    bid = lodge.Bid;

                    // Queued scouts count toward the lodge's two; 20 s later the first one is out.
                    Assert.Null(Scouts.Train(lodge));
                    Assert.Null(Scouts.Train(lodge));
                    // The two queued orders already use up the lodge's limit, so a third is
                    // refused.
                    Assert.Equal("This lodge already has 2 scouts", Scouts.Train(lodge));
                    // One second short of TrainSeconds yields no scout yet; the final second
                    // brings the first one out, leaving one in the queue.
                    Scouts.TickLodge(lodge, Scouts.TrainSeconds - 1f);
                    Assert.Empty(Scouts.Of(bid));
                    Scouts.TickLodge(lodge, 1f);
                    ZDO z = Assert.Single(Scouts.Of(bid));
                    Assert.Equal(1, Scouts.Queue(lodge));

                    // It heads for unexplored land and uncovers it, walking 6 m/s.
                    Assert.Equal("exploring the fog", Scout.StateOf(z));
                    // The scout's current target is read from its TxKey and TzKey floats.
                    var target = new Vector3(z.GetFloat(Scout.TxKey), 0f, z.GetFloat(Scout.TzKey));
                    Assert.False(Fog.Explored(target), "target " + target);
                    // Fog.Version is recorded so an increase can show that newly explored land was
                    // registered.
                    int v = Fog.Version;
                    Scouts.Tick(2f);                        // takes the time left over from the last frame too
                    Vector3 was = Scouts.PosOf(z);
                    Scouts.Tick(2f);
                    // At 6 m/s, a 2-second tick moves the scout 12 m, checked to one decimal
                    // place.
                    Assert.Equal(12f, Flat(Scouts.PosOf(z), was), 1);
                    // Up to 100 ticks, 200 s of game time, for the target to become explored.
                    for (int i = 0; i < 100 && !Fog.Explored(target); i++) Scouts.Tick(2f);
                    Assert.True(Fog.Explored(target), "scout at " + Scouts.PosOf(z) + ", target " + target);
                    Assert.True(Fog.Version > v);

                    // Recalled, it walks back and waits at its lodge's door.
                    Scouts.Order(z, SMode.Guard, Vector3.zero);
                    Assert.Equal("returning home", Scout.StateOf(z));
                    // The door is taken to be 3 m in front of the lodge, along its forward
                    // direction.
                    Vector3 door = lodge.transform.position + lodge.transform.forward * 3f;
                    for (int i = 0; i < 100 && Flat(Scouts.PosOf(z), door) >= 3f; i++) Scouts.Tick(2f);
                    Assert.True(Flat(Scouts.PosOf(z), door) < 3f, "scout at " + Scouts.PosOf(z) + ", lodge door " + door);
                    Assert.Equal("waiting at the lodge", Scout.StateOf(z));
                }
                finally
                {
                    DevTools.InstantBuild = instant;
                    DevTools.FreeBuild = free;
                    if (lodge != null)
                    {
                        HouseGen.Demolish(lodge.gameObject, false, false);
                        // Scouts still tagged with the lodge's bid are removed, whether loaded in
                        // the scene or existing only as ZDOs.
                        foreach (ZDO z in Scouts.Of(bid))
                        {
                            ZNetView nv = ZNetScene.instance.FindInstance(z);
                            if (nv != null) ZNetScene.instance.Destroy(nv.gameObject); else ZDOMan.instance.DestroyZDO(z);
                        }
                    }
                    GameFixture.Frames(40);
                    data.HomeX = hx; data.HomeZ = hz; data.HomeSet = hs;
                }
            });
        }

        [Fact]
        public void AScoutSentOutDiscoversASettlementOnceItComesWithinSight()
        {
            // The settlement lies 100 m north of where the scout starts.
            Vector3 from = Player.m_localPlayer.transform.position + new Vector3(-70f, 0f, 110f), at = from + new Vector3(0f, 0f, 100f);
            var vik = new SiteData { Id = -4718, Kind = Sites.Clan, Name = "Testvik", X = at.x, Y = Util.Ground(at), Z = at.z };
            WorldSave data = AnnoWorld.Data;
            float knowledge = data.Knowledge, total = data.KnowledgeTotal;
            var logWas = data.Log.ToList();
            // Sites that are undiscovered now are reset afterwards, including any this scout
            // happens to find on its way.
            var undiscovered = Sites.All.Where(x => !x.Discovered).ToList();
            ZDO scout = ZDOMan.instance.CreateNewZDO(from, 0);
            scout.Set("anno_scout", true);
            scout.Set("anno_hbid", -7575);
            Sites.All.Add(vik);
            KeepingFog(() =>
            {
                try
                {
                    // Sent to a point on the map, it sees 48 m around it on the way (6 m/s).
                    Roster.NoteScout(-7575, scout);
                    Scouts.Order(scout, SMode.Return, at);
                    // After one 2-second tick the scout is about 12 m along, so the site is still
                    // about 88 m away, and it is expected to be out of sight.
                    Scouts.Tick(2f);
                    Assert.False(vik.Discovered);
                    for (int i = 0; i < 20 && !vik.Discovered; i++) Scouts.Tick(2f);
                    Assert.True(vik.Discovered && vik.Scouted);
                    float sight = Scouts.Sight * Tech.ScoutRevealMult;
                    // Each tick moves 12 m, so the site is discovered somewhere within one step of
                    // the sight boundary; the 15 m window allows for that overshoot.
                    Assert.InRange(Flat(Scouts.PosOf(scout), at), sight - 15f, sight);
                    Assert.Equal(knowledge + 15f, data.Knowledge);
                    // One frame lets the discovery note reach the screen.
                    GameFixture.Frames(1);
                    Assert.Contains("Discovered: Testvik  (Viking Clan)", GameFixture.Screen());
                }
                finally
                {
                    Roster.ScoutZdos.Remove(scout);
                    ZDOMan.instance.DestroyZDO(scout);
                    Sites.All.Remove(vik);
                    // Resets both flags on every site that was undiscovered before the test.
                    foreach (var x in undiscovered) x.Discovered = x.Scouted = false;
                    data.Knowledge = knowledge; data.KnowledgeTotal = total;
                    data.Log.Clear(); data.Log.AddRange(logWas);
                    // Clears the on-screen notes, including the discovery message.
                    AnnoMode.ClearNotes();
                }
            });
        }

        [Fact]
        public void AnArmyMarchesOnACampWinsComesHomeAndFallsToAStrongerOne()
        {
            WorldSave data = AnnoWorld.Data;
            // The camp is 250 m west and 300 m north of home, about 390.5 m away, so at 3 m/s the
            // march takes about 130 s, well inside the 300 s that 60 ticks of 5 s allow.
            Vector3 home = AnnoWorld.Home, p = home + new Vector3(-250f, 0f, 300f);
            var camp = new SiteData { Id = -4714, Kind = Sites.Tribe, Name = "Test camp", X = p.x, Y = Util.Ground(p), Z = p.z,
                                      Status = Sites.StWar, Relation = -100f, Discovered = true,
                                      Garrison = { new KV("Greydwarf", 1) }, Stock = { new KV("Resin", 10) } };
            const int bid = -7474;
            ZDO soldier = ZDOMan.instance.CreateNewZDO(home, 0);
            soldier.Set("anno_hbid", bid);
            int expeditions = Expeditions.All.Count;
            float knowledge = data.Knowledge, total = data.KnowledgeTotal;
            var logWas = data.Log.ToList();
            Sites.All.Add(camp);
            Roster.SoldierZdos.Add(soldier);
            // Starts an attack with the one tagged soldier, asserts that it was accepted, and
            // returns the newest expedition.
            ExpeditionData Army()
            {
                Assert.Null(Expeditions.StartAttack(camp, new List<int> { bid }));
                return Expeditions.All.Last();
            }
            KeepingFog(() =>
            {
                try
                {
                    // It marches 3 m/s and stands in battle once within 16 m of the camp.
                    ExpeditionData e = Army();
                    Assert.Contains("Army marches on Test camp", data.Log.Last());
                    for (int i = 0; i < 60 && e.State == Expeditions.March; i++) Expeditions.Tick(5f);
                    Assert.Equal(Expeditions.Battle, e.State);
                    Assert.True(Flat(soldier.GetPosition(), p) < 20f, "soldier at " + soldier.GetPosition());
                    // The army uncovers the fog where it stands.
                    Assert.True(Fog.Explored(soldier.GetPosition()));

                    // Nobody watches the unloaded camp: after 8 s the stronger side wins and the loot travels home.
                    Expeditions.Tick(5f);
                    Assert.Equal(Expeditions.Battle, e.State);
                    Expeditions.Tick(5f);
                    Assert.True(camp.Defeated);
                    Assert.Empty(camp.Garrison);
                    Assert.EndsWith("Victory at Test camp", data.Log.Last());
                    Assert.Equal(knowledge + 15f, data.Knowledge);
                    // The camp's 10 Resin are sent home as a delivery.
                    Assert.Contains(data.Deliveries, d => d.From == camp.Id && d.Item == "Resin" && d.Amount == 10);
                    Assert.Equal(Expeditions.Return, e.State);
                    Assert.Equal("Already defeated", Expeditions.StartAttack(camp, new List<int> { bid }));

                    for (int i = 0; i < 60 && Expeditions.Get(e.Id) != null; i++) Expeditions.Tick(5f);
                    Assert.Null(Expeditions.Get(e.Id));
                    // ExpKey back at 0 shows the soldier no longer belongs to an expedition.
                    Assert.Equal(0, soldier.GetInt(Expeditions.ExpKey));
                    Assert.True(Flat(soldier.GetPosition(), home) < 6f, "soldier at " + soldier.GetPosition());

                    // Re-settled with trolls, the camp is too strong: every soldier falls.
                    camp.Defeated = false;
                    camp.Garrison.Add(new KV("Troll", 3));
                    e = Army();
                    for (int i = 0; i < 60 && e.State == Expeditions.March; i++) Expeditions.Tick(5f);
                    // Two 5-second ticks give the 8 s needed to decide the battle.
                    Expeditions.Tick(5f); Expeditions.Tick(5f);
                    Assert.Null(Expeditions.Get(e.Id));
                    // The fallen soldier's ZDO is destroyed and removed from the roster.
                    Assert.False(soldier.IsValid());
                    Assert.DoesNotContain(soldier, Roster.SoldierZdos);
                    Assert.EndsWith("Defeat at Test camp", data.Log.Last());
                }
                finally
                {
                    Expeditions.All.RemoveRange(expeditions, Expeditions.All.Count - expeditions);
                    Roster.SoldierZdos.Remove(soldier);
                    // Destroys the ZDO only if the lost battle has not already done so.
                    if (soldier.IsValid()) ZDOMan.instance.DestroyZDO(soldier);
                    Sites.All.Remove(camp);
                    data.Deliveries.RemoveAll(d => d.From == camp.Id);
                    data.Knowledge = knowledge; data.KnowledgeTotal = total;
                    data.Log.Clear(); data.Log.AddRange(logWas);
                }
            });
        }

        [Fact]
        public void GiftsWinAClanOverAndAWarOnItAngersTheOtherClansOnce()
        {
            bool free = DevTools.FreeBuild, envoys = Tech.Has("envoys");
            // Builds a clan with the given id and personality; its relation starts at 0.
            SiteData Clan(int id, int personality) => new SiteData { Id = id, Kind = Sites.Clan, Name = "Testholm " + id, Personality = personality };
            SiteData merchants = Clan(-4715, Sites.PTrader), other = Clan(-4716, Sites.PWarrior);
            var tribe = new SiteData { Id = -4717, Kind = Sites.Tribe, Name = "Test tribe" };
            var logWas = AnnoWorld.Data.Log.ToList();
            Sites.All.AddRange(new[] { merchants, other, tribe });
            try
            {
                DevTools.FreeBuild = true;
                // The "envoys" tech is added for the test; the finally block removes it only if it
                // was not there before.
                AnnoWorld.Data.Techs.Add("envoys");
                Assert.Equal("They don't accept gifts", Sites.Gift(tribe, 100));

                // Merchants value coins a fifth more: 100 coins are 12 points, up to 100 at most.
                Assert.Equal("Needs relation 30 (now 0)", Sites.Agreement(merchants));
                Assert.Null(Sites.Gift(merchants, 100));
                Assert.Equal(12f, merchants.Relation, 3);
                // The 100 gifted coins end up in the clan's own stock.
                Assert.Equal(100, Sites.Stock(merchants, "Coins"));
                // With 100 coins worth 12 points, 200 more add 24, and 36 clears the 30 an
                // agreement needs.
                Assert.Null(Sites.Gift(merchants, 200));
                Assert.Null(Sites.Agreement(merchants));
                Assert.Equal(Sites.StAgreement, merchants.Status);
                // A gift of 1000 coins would be worth 120 points, but the relation stops at 100.
                Assert.Null(Sites.Gift(merchants, 1000));
                Assert.Equal(100f, merchants.Relation);

                // War drops the relation to -60 at most and costs 8 with every other clan, only when declared anew.
                Sites.DeclareWar(merchants);
                Assert.Equal((Sites.StWar, -60f, -8f), (merchants.Status, merchants.Relation, other.Relation));
                Assert.EndsWith("War with " + merchants.Name, AnnoWorld.Data.Log.Last());
                // Declaring again on a clan already at war costs the other clans nothing more.
                Sites.DeclareWar(merchants);
                Assert.Equal(-8f, other.Relation);
                Assert.Equal("Make peace first", Sites.Agreement(merchants));
            }
            finally
            {
                DevTools.FreeBuild = free;
                if (!envoys) AnnoWorld.Data.Techs.Remove("envoys");
                foreach (var s in new[] { merchants, other, tribe }) Sites.All.Remove(s);
                // Gives back the 8 points the war took from each clan still in Sites.All, because
                // the test's own clans have already been removed.
                foreach (var s in Sites.All.Where(x => x.Kind == Sites.Clan)) s.Relation += 8f;
                AnnoWorld.Data.Log.Clear(); AnnoWorld.Data.Log.AddRange(logWas);
            }
        }

        [Fact]
        public void AWarOnAnotherColonyStartsAfterAMinuteAndEndsAtOnceWhenOnlyWeDeclaredIt()
        {
            const long them = 474747;
            bool pvp = Plugin.PlayerWar.Value;
            // Seen is the current time, so the peer counts as online.
            var peer = new Peers.Info { Colony = them, Name = "Testburg", Owner = "Tester", Peer = 474748, Pvp = true, Seen = Time.time };
            Peers.All[them] = peer;
            try
            {
                Plugin.PlayerWar.Value = true;
                Assert.Equal("You are not at war", Diplo.MakePeace(them));
                Assert.Null(Diplo.DeclareWar(them));
                Assert.Equal("You are already at war", Diplo.DeclareWar(them));
                Assert.Equal(Diplo.Stance.War, Diplo.StanceOf(Col.Me, them));
                Assert.True(Diplo.WarComing(Col.Me, them));
                Assert.False(Diplo.AtWar(Col.Me, them));
                Assert.False(Diplo.MayHurt(Col.Me, them));
                // A declared war starts after about a minute, so between 59 and 60 s remain.
                Assert.InRange(Diplo.WarIn(Col.Me, them), 59f, 60f);
                Assert.Equal("Make peace first", Diplo.OfferAlliance(them));
                // The stance is also stored in the world's Relations, keyed by the colony id as a
                // string.
                Assert.Contains(AnnoWorld.Data.Relations, r => r.K == them.ToString() && r.V == (int)Diplo.Stance.War);

                // Peace ends the coming war at once because only this side declared it, and the
                // Relations entry is dropped.
                Assert.Null(Diplo.MakePeace(them));
                Assert.Equal(Diplo.Stance.None, Diplo.StanceOf(Col.Me, them));
                Assert.False(Diplo.WarComing(Col.Me, them));
                Assert.DoesNotContain(AnnoWorld.Data.Relations, r => r.K == them.ToString());

                // A peer last seen 60 s ago counts as offline, and war cannot be declared on it.
                peer.Seen = Time.time - 60f;
                Assert.Equal("The player has to be online", Diplo.DeclareWar(them));
            }
            finally
            {
                Plugin.PlayerWar.Value = pvp;
                Peers.All.Remove(them);
            }
        }
    }
}
