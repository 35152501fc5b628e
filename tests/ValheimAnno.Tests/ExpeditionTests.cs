/*
 * Runs two end-to-end tests in the shared game world. In the first, a barracks trains a soldier
 * and an expedition hall sends him to the Burial Chambers three times: the first party is called
 * off, the second comes back with loot and the third is lost. In the second, a shipyard builds a
 * ship that sails a trade route to a test clan. Each test changes process-wide state (the dev
 * build flags, the store, delves, techs and sites), so it restores that state in finally or
 * through the fixture helper. Time passes by stepping frames in bounded loops, and a fixed random
 * seed decides whether a party lives.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimAnno.Tests
{
    [Collection("game")]
    public class ExpeditionTests
    {
        /// <summary>
        /// Takes the fixture only so that xUnit starts the game before the test runs; nothing is
        /// kept.
        /// </summary>
        public ExpeditionTests(GameFixture game) { }

        /// <summary>
        /// Measures only the horizontal distance: both y values are zeroed on the struct copies, so
        /// (3,5,4) and (0,-2,0) give 5.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) { a.y = b.y = 0f; return (a - b).magnitude; }

        /// <summary>
        /// Orders a remote build and then polls for up to 150 frames (5 s at 1/30 s a frame) for a
        /// valid building of that type within 10 m of the spot; the test fails if none appears.
        /// </summary>
        static AnnoBuilding BuildNear(BType t, Vector3 at)
        {
            // Any reply that does not start with "building" means the order was refused.
            Assert.StartsWith("building", AnnoMode.Instance.RemoteBuild(t, at, 0f));
            AnnoBuilding b = null;
            for (int f = 0; f < 150 && b == null; f++)
            {
                GameFixture.Frames(1);
                // The check is horizontal because the building stands at ground height, not at the
                // y of the requested point.
                b = AnnoBuilding.All.FirstOrDefault(x => x != null && x.Valid && x.Type == t && Flat(x.transform.position, at) < 10f);
            }
            return Assert.IsType<AnnoBuilding>(b);
        }

        /// <summary>Seeds the dice so that the next Random.value is at least chance (survive) or below it.</summary>
        static void Dice(float chance, bool survive)
        {
            int seed = 0;
            // Tries seeds 1, 2, 3 and so on until the first Random.value after InitState falls on
            // the wanted side (at least chance to survive, below it to die); `>=` binds tighter
            // than `!=`.
            do UnityEngine.Random.InitState(++seed); while (UnityEngine.Random.value >= chance != survive);
            // Re-seeding with the found seed makes the next Random.value repeat the value just
            // tested.
            UnityEngine.Random.InitState(seed);
        }

        [Fact]
        public void AHallSendsAPartyIntoTheBurialChambersAndItComesBackWithLoot()
        {
            Vector3 me = Player.m_localPlayer.transform.position;
            // The flags are saved here and put back in finally.
            bool instant = DevTools.InstantBuild, free = DevTools.FreeBuild;
            DevTools.InstantBuild = true;
            AnnoBuilding barracks = null, hall = null;
            // Copies each entry so that the finally block can rebuild the live store list as it
            // was.
            List<KV> store = AnnoWorld.Data.Store, had = store.Select(kv => new KV(kv.K, kv.V)).ToList();
            // Adds enough meals for the provisions that each Start takes (three, as the count
            // below shows).
            AnnoWorld.Add(store, Defs.FoodT1[0], 6);
            try
            {
                barracks = BuildNear(BType.Kaserne, me + new Vector3(35f, 0f, 40f));
                hall = BuildNear(BType.Expeditionshalle, me + new Vector3(35f, 0f, 10f));
                // FreeBuild is on only for training and is turned off before the delves, so their
                // food is really taken.
                DevTools.FreeBuild = true;
                Assert.Null(Military.Train(barracks));
                for (int f = 0; f < 600 && Military.Squad(barracks.Bid).Count == 0; f++) GameFixture.Frames(1);
                Soldier s = Assert.Single(Military.Squad(barracks.Bid));
                DevTools.FreeBuild = false;
                // Reading Bid here assigns the hall's id before the delve needs it.
                int hb = hall.Bid;                  // given on first read, as the hall panel does
                ZDO hz = hall.NV.GetZDO(), sz = s.ZdoRef;
                int meals = Economy.CountAny(Defs.FoodT1);

                // Called off while gathering: the provisions come back and the soldier is free.
                Assert.Null(Delves.Start(hz, 0, 1));
                // Start returns null on success and a message on refusal. Here three meals leave
                // the store, and a hall with a party out refuses a second one.
                Assert.Equal(meals - 3, Economy.CountAny(Defs.FoodT1));
                Assert.Equal("A party of this hall is already out", Delves.Start(hz, 0, 1));
                GameFixture.Frames(10);             // the soldier was trained after the last census
                DelveData d = Delves.OfHall(hb);
                Assert.Equal(sz, Assert.Single(Delves.Members(d)));
                Assert.Equal("gathering for the Burial Chambers", Delves.StateOf(sz));
                // Recall removes the delve, gives back the three meals and frees the soldier.
                Delves.Recall(d);
                Assert.Null(Delves.OfHall(hb));
                Assert.Equal(meals, Economy.CountAny(Defs.FoodT1));
                Assert.False(Delves.Busy(sz));

                // Gathered in front of the hall, the party leaves, searches and comes home with loot.
                var loot = Delves.All[0].Loot.ToDictionary(kv => kv.Key, kv => Economy.Count(kv.Key));
                Assert.Null(Delves.Start(hz, 0, 1));
                d = Delves.OfHall(hb);
                // State 0 is gathering. The loop waits up to 2700 frames (90 s) for the party to
                // set off.
                for (int f = 0; f < 2700 && d.State == 0; f++) GameFixture.Frames(1);
                Assert.Equal(1, d.State);
                // While the party is away the soldier's object is inactive and is counted as away
                // from his barracks.
                Assert.False(s.gameObject.activeSelf);
                Assert.Equal(1, Delves.AwayFrom(barracks.Bid));
                Assert.Empty(d.Packed);             // eaten on the way
                // Trace: after 30 s the party is not there, after 60 s it is, and the 200 s tick
                // brings the total to 260 s, past the 240 s duration, so the trip ends.
                Assert.Equal(240f, d.Dur);
                Delves.Tick(30f);
                Assert.False(d.Reached);
                Assert.Equal("On the way to the Burial Chambers", Delves.Phase(d));
                Delves.Tick(30f);
                Assert.True(d.Reached);
                Assert.Equal("Searching the Burial Chambers", Delves.Phase(d));
                // The chance comes from the party's power divided by the destination's strength;
                // survive=true makes the next draw at least that chance.
                Dice(Delves.DeathChance(d.Power / Delves.All[0].Strength), true);
                Delves.Tick(200f);
                Assert.Null(Delves.OfHall(hb));
                Assert.True(s.gameObject.activeSelf);
                Assert.Null(Delves.StateOf(sz));
                Assert.StartsWith("1 of 1 back from the Burial Chambers", hz.GetString("anno_dv_last", ""));
                Assert.All(loot, kv => Assert.True(Economy.Count(kv.Key) > kv.Value, kv.Key + " not found"));
                // After a return the hall has more than 59 s of rest left.
                Assert.True(Delves.RestLeft(hb) > 59f);

                // The next party does not survive: nobody back, nothing found.
                Assert.Null(Delves.Start(hz, 0, 1));
                d = Delves.OfHall(hb);
                for (int f = 0; f < 2700 && d.State == 0; f++) GameFixture.Frames(1);
                // survive=false makes the next draw fall below the chance, so the party is lost.
                Dice(Delves.DeathChance(d.Power / Delves.All[0].Strength), false);
                // A single 300 s tick is longer than the whole 240 s trip.
                Delves.Tick(300f);
                Assert.Null(Delves.OfHall(hb));
                // The lost soldier's ZDO is no longer valid.
                Assert.False(sz.IsValid());
                Assert.Equal("0 of 1 back from the Burial Chambers · nothing found", hz.GetString("anno_dv_last", ""));
            }
            finally
            {
                DevTools.InstantBuild = instant;
                DevTools.FreeBuild = free;
                // Destroys every valid soldier ZDO whose "anno_hbid" points at this barracks. It
                // uses the scene instance if one is loaded and otherwise destroys the ZDO
                // directly; ToList takes a snapshot before anything is destroyed.
                if (barracks != null)
                    foreach (ZDO z in Roster.SoldierZdos.Where(z => z.IsValid() && z.GetInt("anno_hbid", 0) == barracks.Bid).ToList())
                    {
                        ZNetView nv = ZNetScene.instance.FindInstance(z);
                        if (nv != null) ZNetScene.instance.Destroy(nv.gameObject); else ZDOMan.instance.DestroyZDO(z);
                    }
                foreach (var b in new[] { barracks, hall }) if (b != null && b.Valid) HouseGen.Demolish(b.gameObject, false, false);
                // Drops the hall's delve records so that no later test sees them.
                if (hall != null) AnnoWorld.Data.Delves.RemoveAll(x => x.Hall == hall.Bid);
                store.Clear(); store.AddRange(had);
                // Gives the world frames to settle after the demolitions.
                GameFixture.Frames(40);
            }
        }

        [Fact]
        public void AShipFromTheYardSailsATradeRouteAndComesHome()
        {
            // The counts are kept so that the new ship can be picked out; AtHarbourAndYard puts
            // the ships, queue, sites and store back afterwards.
            WorldSave data = AnnoWorld.Data;
            int ships = Ships.All.Count, queued = data.ShipQueue.Count;
            List<KV> store = data.Store;
            GameFixture.AtHarbourAndYard((harbour, yard) =>
            {
                // The order is built once a shipwright works at the yard, and launched at the harbour.
                Ships.TimeScale = 20f;
                // Order(0) returns null when accepted. Until a settler works at the yard, the
                // status says it is waiting.
                Assert.Null(Ships.Order(0));
                Assert.Equal("Raft: waiting for a shipwright", Ships.YardStatus);
                Settler.Spawn(yard.Live);
                Assert.Single(UnityEngine.Object.FindObjectsOfType<Settler>(), x => x.HutBid == yard.Bid);
                // Waits up to 900 frames for a ship to be added after the existing ones.
                for (int f = 0; f < 900 && Ships.All.Count == ships; f++) GameFixture.Frames(1);
                ShipData ship = Assert.Single(Ships.All.Skip(ships));
                // The order has left the queue, so the queue is back to its earlier size.
                Assert.Equal(queued, data.ShipQueue.Count);
                Assert.Equal((0, harbour.Bid), (ship.Phase, ship.Home));

                // A clan on this sea's coast, with a port: the hold takes wood there and brings their honey.
                for (int f = 0; f < 900 && !Coast.BasinReady; f++) GameFixture.Frames(1);
                // The berth is taken from the harbour entry whose Z matches the built harbour.
                Vector3 berth = Ships.Harbors().Single(h => h.E.Z == harbour.Z).Berth, port = Vector3.zero;
                SiteData site = new SiteData { Id = -4712, Kind = Sites.Clan, Name = "Testvik", Makes = { "Honey" } };
                AnnoWorld.Add(site.Stock, "Coins", 1000);
                AnnoWorld.Add(site.Stock, "Honey", 30);
                // Walks shore spots 300 to 1500 m from the berth. The lambda writes each spot into
                // the site and keeps the first one where Coast.Port finds a port, which also fills
                // port.
                Vector3 shore = Coast.ShoreSpots(berth, 300f, 1500f).First(x => { site.X = x.x; site.Z = x.z; return Coast.Port(site, out port); });
                site.Y = Coast.H(shore.x, shore.z);
                Sites.All.Add(site);
                data.Techs.Remove("barter");
                // StartRoute refuses an undiscovered site first and then a missing barter tech,
                // before it accepts.
                Assert.Equal("Not discovered", Ships.StartRoute(ship, site.Id));
                site.Discovered = true;
                Assert.Equal("Research Barter first", Ships.StartRoute(ship, site.Id));
                data.Techs.Add("barter");
                int honey = Economy.Count("Honey");
                // Stocks exactly the 5 Wood that the ship exports.
                AnnoWorld.Add(store, "Wood", 5);
                ship.Export.Add(new KV("Wood", 5));
                ship.Import.Add(new KV("Honey", 3));
                Assert.Null(Ships.StartRoute(ship, site.Id));

                var phases = new List<int> { ship.Phase };
                // Records each phase change until at least one trip is counted and the ship has
                // left phase 0 again; during phase 3 (trading) the ship must be within 10 m of the
                // port.
                for (int f = 0; f < 3000 && (ship.Trips == 0 || ship.Phase == 0); f++)
                {
                    GameFixture.Frames(1);
                    if (ship.Phase != phases.Last()) phases.Add(ship.Phase);
                    if (ship.Phase == 3) Assert.True((Ships.PoseOf(ship) - port).magnitude < 10f, "trading at " + Ships.PoseOf(ship) + ", port " + port);
                }
                // The course is charted (7) first; the search may end within the frame.
                Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 0, 1 }, phases.Where(p => p != 7));
                Assert.Equal(1, ship.Trips);
                // The report shows that the 5 Wood were sold, the profit is positive, the 3 Honey
                // reached the economy and only coins remain aboard.
                Assert.StartsWith("At " + site.Name + ": sold 5 Wood", ship.Last);
                Assert.True(ship.Profit > 0);
                Assert.Equal(honey + 3, Economy.Count("Honey"));
                Assert.Empty(ship.Cargo.Where(kv => kv.K != "Coins"));
            });
        }
    }
}
