/*
 * Tests separate subsystems: a config change written to disk and read back by a new binding,
 * fog-of-war reveal with save and load, flow forecasts for a good, road connection to a warehouse,
 * and the order of delve refusals together with field grow time. Each test changes shared state
 * such as settings, fog, store contents, buildings or ZDOs and undoes it in finally.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace ValheimAnno.Tests
{
    [Collection("game")]
    public class SubsystemTests
    {
        public SubsystemTests(GameFixture game) { }

        // Plugin.Start's tree-height migration (5.5/9 -> 9/14) runs only inside Start, on entries
        // bound once per run; it cannot be reached without starting the plugin again, so no test.
        [Fact]
        public void AChangedSettingIsInTheFileAndReadBackByANewBinding()
        {
            // Saved so finally can restore the grid size whatever the asserts do.
            float was = Plugin.GridSize.Value;
            try
            {
                Plugin.GridSize.Value = 3.5f;
                string path = Plugin.Cfg.ConfigFilePath;
                string text = File.ReadAllText(path);
                Assert.Contains("[Bauen]", text);
                Assert.Contains("RasterGroesse = 3.5", text);
                // A fresh ConfigFile reads the file from disk; the default 2f would come back only
                // if the key were missing.
                Assert.Equal(3.5f, new ConfigFile(path).Bind("Bauen", "RasterGroesse", 2f, "").Value);
            }
            finally { Plugin.GridSize.Value = was; }
        }

        [Fact]
        public void RevealedLandIsExploredAndSurvivesSaveAndLoad()
        {
            // A point the test expects to be unexplored at the start, which the first assert
            // checks.
            var p = new Vector3(9001f, 0f, -9003f);
            // A unique temporary name, so the copy cannot collide with an earlier run's file.
            string copy = Path.Combine(Path.GetTempPath(), "fogtest-" + System.Guid.NewGuid().ToString("N") + ".fog");
            try
            {
                Assert.False(Fog.Explored(p));
                // With fog turned off, every point and area counts as explored.
                Plugin.FogOn.Value = false;
                Assert.True(Fog.Explored(p) && Fog.AreaExplored(p, 50f));
                Plugin.FogOn.Value = true;

                int v = Fog.Version;
                Fog.Reveal(p, 30f);
                // Version goes up only when Reveal uncovers new ground; the 20 m circle lies
                // inside the 30 m one, so the second call leaves it unchanged.
                Assert.Equal(v + 1, Fog.Version);
                Fog.Reveal(p, 20f);                       // nothing new
                Assert.Equal(v + 1, Fog.Version);
                // 20 m east falls inside the 30 m radius and 60 m falls outside it; likewise an
                // area of 20 m is fully revealed but one of 50 m is not.
                Assert.True(Fog.Explored(p + new Vector3(20f, 0f, 0f)));
                Assert.False(Fog.Explored(p + new Vector3(60f, 0f, 0f)));
                Assert.True(Fog.AreaExplored(p, 20f));
                Assert.False(Fog.AreaExplored(p, 50f));

                // Save writes BasePath + ".fog"; the copy keeps that state after Load(null) has
                // cleared everything.
                Fog.Save();
                File.Copy(AnnoWorld.BasePath + ".fog", copy);
                Fog.Load(null);
                Assert.False(Fog.Explored(p));
                Fog.Load(copy);
                Assert.True(Fog.AreaExplored(p, 20f));
                Assert.False(Fog.Explored(p + new Vector3(60f, 0f, 0f)));
            }
            finally
            {
                Plugin.FogOn.Value = true;
                // Reloads the world's own fog file so later tests see the saved state.
                Fog.Load(AnnoWorld.BasePath + ".fog");
                File.Delete(copy);
            }
        }

        [Fact]
        public void FlowsTellWhenAGoodRunsOut()
        {
            string good = "FlowTestGood";
            // A made-up good, so the flow records start empty for it.
            AnnoWorld.Add(AnnoWorld.Data.Store, good, 100);
            try
            {
                Economy.Spend(good, 30);                  // records 30 out
                // 30 spent out of 100 gives a drain; the test only bounds the forecast to between
                // 0 and 10 minutes.
                float left = Flows.MinutesLeft(good);
                Assert.True(left > 0f && left < 10f, "minutes left " + left);
                Assert.Contains("Runs out", Flows.Tip(good));

                // While Ignore is set, In is not recorded, so the forecast must not change.
                Flows.Ignore = true;
                Flows.In(good, 500);                      // not recorded
                Flows.Ignore = false;
                Assert.Equal(left, Flows.MinutesLeft(good));

                Flows.In(good, 30);                       // as much in as out: no drain
                // -1 means there is no drain: inflow equals outflow, or the good never moved.
                Assert.Equal(-1f, Flows.MinutesLeft(good));
                Assert.Equal(-1f, Flows.MinutesLeft("NeverMovedGood"));
            }
            finally { Flows.Ignore = false; AnnoWorld.Add(AnnoWorld.Data.Store, good, -1000); }
        }

        /// <summary>
        /// Unlike SettlerTests' Near, this returns the nearest building of the type at any
        /// distance; the caller checks the distance itself.
        /// </summary>
        static AnnoBuilding Near(BType t, Vector3 p) => AnnoBuilding.All
            .Where(b => b != null && b.Valid && b.Type == t)
            .OrderBy(b => (b.transform.position - p).sqrMagnitude).FirstOrDefault();

        [Fact]
        public void ABuildingIsConnectedOnceARoadLinksItToAWarehouse()
        {
            Vector3 me = Player.m_localPlayer.transform.position;
            Vector3 wp = me + new Vector3(-40f, 0f, -40f), hp = me + new Vector3(-40f, 0f, -90f);
            bool instant = DevTools.InstantBuild;
            DevTools.InstantBuild = true;
            var built = new System.Collections.Generic.List<AnnoBuilding>();
            var road = new System.Collections.Generic.List<Vector3>();
            try
            {
                var store = Ledger.Of(BType.Lager).FirstOrDefault();
                // An existing warehouse is reused and not added to built, so finally demolishes
                // only what this test made.
                if (store == null) Assert.StartsWith("building", AnnoMode.Instance.RemoteBuild(BType.Lager, wp, 0f));
                else wp = store.Pos;
                Assert.StartsWith("building", AnnoMode.Instance.RemoteBuild(BType.Wohnhaus, hp, 0f));
                // 150 frames give the instant builds time to appear.
                GameFixture.Frames(150);
                AnnoBuilding house = Near(BType.Wohnhaus, hp), lager = Near(BType.Lager, wp);
                built.Add(house);
                if (store == null) built.Add(lager);
                Assert.True((house.transform.position - hp).magnitude < 10f);

                Assert.False(RoadNet.Connected(house));
                Assert.False(Ledger.Of(BType.Wohnhaus).First(e => e.Group == house.Group).Connected);
                // The warehouse itself always counts as connected.
                Assert.True(RoadNet.Connected(lager));

                road = Roads.Route(lager.transform.position, house.transform.position);
                Roads.Build(Roads.All[3], road);          // dirt track
                // Waits for the road network and the ledger to pick up the new track.
                GameFixture.Frames(70);
                Assert.True(RoadNet.Connected(house));
                Assert.True(Ledger.Of(BType.Wohnhaus).First(e => e.Group == house.Group).Connected);
            }
            finally
            {
                DevTools.InstantBuild = instant;
                // Building the same path as meadow turns it back to plain ground.
                if (road.Count > 0) Roads.Build(Roads.All[4], road);   // meadow: plain ground again
                foreach (var b in built) if (b != null && b.Valid) HouseGen.Demolish(b.gameObject, false, false);
                GameFixture.Frames(70);
            }
        }

        [Fact]
        public void ADelveIsRefusedInOrderAndFieldPlantsGrowInTheSetTime()
        {
            // A fresh ZDO at the player's position is passed as the hall; finally destroys it.
            ZDO hall = ZDOMan.instance.CreateNewZDO(Player.m_localPlayer.transform.position, 0);
            int age = Ages.Override;
            float grow = Plugin.FieldGrow.Value;
            try
            {
                Ages.Override = 0;
                // Refusals come in order: with no anno_bid the hall is not ready; then an index
                // one past the end is unknown; then at age 0 index 4 is locked. "Nobody is ready"
                // can be checked only when no one is.
                Assert.Equal("The hall is not ready yet", Delves.Start(hall, 0, 4));
                hall.Set("anno_bid", 987654);
                Assert.Equal("Unknown destination", Delves.Start(hall, Delves.All.Length, 4));
                Assert.Equal("The Infested Mine is still locked", Delves.Start(hall, 4, 4));
                if (Delves.Ready().Count == 0)
                    Assert.StartsWith("Nobody is ready", Delves.Start(hall, 0, 4));

                Plugin.FieldGrow.Value = 33f;
                Vector3 p = Player.m_localPlayer.transform.position + new Vector3(5f, 0f, 7f);
                Fields.Plant("sapling_barley", p, 4242);
                var plant = Object.FindObjectsOfType<Plant>().First(x => x.GetComponent<ZNetView>().GetZDO().GetInt("anno_fgrp", 0) == 4242);
                // Both the minimum and maximum grow times take the FieldGrow setting.
                Assert.Equal(33f, plant.m_growTime);
                Assert.Equal(33f, plant.m_growTimeMax);
                // Removes the planted field through ZNetScene so that its network object goes too.
                ZNetScene.instance.Destroy(plant.gameObject);
            }
            finally
            {
                Ages.Override = age;
                Plugin.FieldGrow.Value = grow;
                ZDOMan.instance.DestroyZDO(hall);
            }
        }
    }
}
