using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace ValheimAnno.Tests
{
    [Collection("game")]
    public class ShipTests
    {
        public ShipTests(GameFixture game) { }

        [Fact]
        public void AHarbourAtTheCoastGetsItsBerthAndAPortInTheFloodedSea()
        {
            AtCoast(BType.Hafen, built =>
            {
                float w = AnnoWorld.Water;
                Ships.Harbor harbour = Ships.Harbors().Single(h => h.E.Z == built.Z);
                Assert.Equal(w, harbour.Berth.y);
                Assert.True(Coast.H(harbour.Berth.x, harbour.Berth.z) < w - 1.8f, "the berth lies in deep water");

                // Ships.Tick floods the sea from the berth every 2 s until the basin is known.
                for (int f = 0; f < 900 && !Coast.BasinReady; f++) GameFixture.Frames(1);
                Assert.True(Coast.BasinReady);
                Assert.True(Coast.NearestSea(harbour.Berth, 40f, out _));
                // A settlement on this sea's shore gets an anchor point, away from the harbour.
                Vector3 shore = Coast.ShoreSpots(harbour.Berth, 300f, 1500f).First();
                var site = new SiteData { Id = -4711, X = shore.x, Y = Coast.H(shore.x, shore.z), Z = shore.z };
                Assert.True(Coast.Port(site, out Vector3 port));
                Assert.True((port - harbour.Berth).magnitude >= 220f);
            });
            Assert.Empty(Ships.Harbors());
        }

        [Fact]
        public void ShipOrdersAndShipCommandsAreRefusedByTheirRules()
        {
            int age = Ages.Override;
            bool free = DevTools.FreeBuild;
            List<int> queue = AnnoWorld.Data.ShipQueue;
            int queued = queue.Count;
            try
            {
                Ages.Override = 0;
                Assert.Equal("The Karve needs " + Ages.Name(1), Ships.Order(1));
                Assert.Equal("Build a Shipyard first", Ships.Order(0));
                AtCoast(BType.Werft, yard =>
                {
                    Ages.Override = 2;
                    Assert.StartsWith("Missing: ", Ships.Order(2));
                    Assert.Equal(queued, queue.Count);
                    DevTools.FreeBuild = true;
                    Assert.Null(Ships.Order(2));
                    Assert.Equal(2, queue.Last());
                    while (Ships.All.Count + queue.Count < Ships.MaxFleet) Assert.Null(Ships.Order(0));
                    Assert.Equal("Your fleet is full (8 ships)", Ships.Order(0));
                });
            }
            finally
            {
                DevTools.FreeBuild = free;
                Ages.Override = age;
                queue.RemoveRange(queued, queue.Count - queued);
            }

            var ship = new ShipData { Id = -1 };
            Assert.Equal("Choose a trading partner first", Ships.StartRoute(ship, -4711));
            Assert.Equal("Build a Harbor first", Ships.StartExplore(ship));
            Assert.Null(Ships.ScrapRefusal(ship));
            ship.Phase = 2;
            Assert.Equal("Only a ship in the harbor can be scrapped", Ships.ScrapRefusal(ship));
            ship.Phase = 0; ship.Troops = 3;
            Assert.Equal("The ship is on war duty", Ships.ScrapRefusal(ship));
        }

        [Fact]
        public void AHarbourNearTheStartBringsASeaClanThatAShipTradesWith()
        {
            for (int f = 0; f < 600 && !AnnoWorld.Data.SitesMade; f++) GameFixture.Frames(1);
            int ships = Ships.All.Count, sites = Sites.All.Count;
            GameFixture.AtHarbourAndYard((harbour, yard) =>
            {
                // Once the sea before the harbour is charted, seafarers settle on its coast and the
                // first of them sails in.
                for (int f = 0; f < 900 && Sites.All.Count == sites; f++) GameFixture.Frames(1);
                SiteData clan = Assert.IsType<SiteData>(Sites.All.ElementAtOrDefault(sites));
                Assert.Equal(Sites.Clan, clan.Kind);
                Assert.True(clan.Discovered);
                Assert.Contains("Seafarers from " + clan.Name + " sailed into your harbor – they want to trade [Open]", AnnoMode.NotesText());

                // A raft from the yard; its panel takes the clan as partner and starts the route.
                Ships.TimeScale = 20f;
                Assert.Null(Ships.Order(0));
                Settler.Spawn(yard.Live);
                Assert.Single(UnityEngine.Object.FindObjectsOfType<Settler>(), x => x.HutBid == yard.Bid);
                for (int f = 0; f < 900 && Ships.All.Count == ships; f++) GameFixture.Frames(1);
                ShipData ship = Assert.Single(Ships.All.Skip(ships));
                AnnoWorld.Data.Techs.Add("barter");
                if (!AnnoMode.Active) GameFixture.Key(Key.F7);
                AnnoMode.OpenShip(ship.Id);
                GameFixture.Frames(1);
                for (int i = 0; i < 12 && ship.Site != clan.Id; i++) GameFixture.Click(">");
                Assert.Equal(clan.Id, ship.Site);
                string good = Assert.Single(ship.Import).K;
                int had0 = Economy.Count(good);
                GameFixture.Click("Start route");
                Assert.True(ship.Active);
                for (int f = 0; f < 3000 && ship.Trips == 0; f++) GameFixture.Frames(1);
                Assert.StartsWith("At " + clan.Name + ": ", ship.Last);
                Assert.True(Economy.Count(good) > had0, "the hold brought " + good + " home");
            });
        }

        /// <summary>
        /// Builds t (instantly) where a ray from the player first meets deep water and the shore
        /// 18 m from there takes it, with the player moved there so its zones are live; then runs
        /// check, tears the building down and puts the player, the colony's home and the sites back.
        /// </summary>
        static void AtCoast(BType t, Action<Ledger.Entry> check)
        {
            Vector3 me = Player.m_localPlayer.transform.position;
            WorldSave data = AnnoWorld.Data;
            float hx = data.HomeX, hz = data.HomeZ; bool hs = data.HomeSet;
            bool instant = DevTools.InstantBuild, seaDone = data.SeaClansDone;
            for (int f = 0; f < 600 && !data.SitesMade; f++) GameFixture.Frames(1);
            int sites = Sites.All.Count;
            DevTools.InstantBuild = true;
            Vector3 at = GameFixture.BuildAtCoast(t, me);
            AnnoMode.RemoteTeleport(at);
            Ledger.Entry e = null;
            try
            {
                for (int f = 0; f < 120 && e?.Live == null; f++)
                {
                    GameFixture.Frames(1);
                    e = Ledger.Of(t).FirstOrDefault(x => (x.Pos - at).magnitude < 40f);
                }
                DevTools.InstantBuild = instant;
                Assert.NotNull(e?.Live);
                check(e);
            }
            finally
            {
                DevTools.InstantBuild = instant;
                if (e?.Live != null) HouseGen.Demolish(e.Live.gameObject, false);
                GameFixture.Frames(40);     // the ledger drops it within a second
                AnnoMode.RemoteTeleport(me);
                GameFixture.Frames(20);     // a teleport blocks the next one for half a second
                data.HomeX = hx; data.HomeZ = hz; data.HomeSet = hs;
                // a harbour's charted sea brings sea clans
                Sites.All.RemoveRange(sites, Sites.All.Count - sites);
                data.SeaClansDone = seaDone;
            }
        }
    }
}
