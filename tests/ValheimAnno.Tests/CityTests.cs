/*
 * Three city checks run against the live game. Building the first warehouse adds a village zone
 * around it. Taking wood in the storage window moves one unit into the backpack and updates the
 * top bar. A workplace reports a missing road only while roads are required. Each test saves the
 * globals it changes and restores them in finally; it builds through RemoteBuild and waits on
 * frames through GameFixture.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace ValheimAnno.Tests
{
    [Collection("game")]
    public class CityTests
    {
        /// <summary>
        /// Taking GameFixture makes xUnit hand in the shared fixture of the "game" collection, so
        /// the game is up before any test runs; the tests then use the fixture's static members.
        /// </summary>
        public CityTests(GameFixture game) { }

        /// <summary>
        /// Last picks the latest matching rect in the last recorded GUI frame; when nothing matches
        /// it throws, which fails the test.
        /// </summary>
        static void Click(Func<GUIRecord, bool> which) => GameFixture.Click(GUIRecorder.LastFrame.Last(which).Rect);

        [Fact]
        public void TheFirstWarehouseGetsItsVillageZone()
        {
            Vector3 p = Player.m_localPlayer.transform.position + new Vector3(20f, 0f, 0f);
            WorldSave data = AnnoWorld.Data;
            float hx = data.HomeX, hz = data.HomeZ;
            bool hs = data.HomeSet, instant = DevTools.InstantBuild;
            int before = VillageZones.All.Count;
            try
            {
                DevTools.InstantBuild = true;
                string said = AnnoMode.Instance.RemoteBuild(BType.Lager, p, 0f);
                Assert.StartsWith("building", said);
                // There must be exactly one zone more than before, which the cleanup relies on
                // when it cuts the list back to its old length.
                Assert.Equal(before + 1, VillageZones.All.Count);
                Assert.True(VillageZones.Inside(p));
            }
            finally
            {
                // The warehouse, its zone and the home it set go again: later tests start with no warehouse.
                AnnoBuilding store = null;
                for (int f = 0; f < 300 && store == null; f++)
                {
                    GameFixture.Frames(1);
                    // Distance counts x and z only, since p keeps the player's height; the
                    // 300-frame wait covers a building that is not listed yet.
                    store = AnnoBuilding.All.FirstOrDefault(b => b != null && b.Valid && b.Type == BType.Lager && !HouseGen.Building(b.Group) && new Vector2(b.transform.position.x - p.x, b.transform.position.z - p.z).magnitude < 10f);
                }
                if (store != null) HouseGen.Demolish(store.gameObject, false);
                // Removing by index assumes that the new zone was appended after the ones already
                // there.
                VillageZones.All.RemoveRange(before, VillageZones.All.Count - before);
                GameFixture.Frames(40);
                DevTools.InstantBuild = instant;
                data.HomeX = hx; data.HomeZ = hz; data.HomeSet = hs;
            }
        }

        [Fact]
        public void WoodTakenInTheStorageWindowGoesToTheBackpackAndTheTopBarShowsWhatIsLeft()
        {
            Inventory inv = Player.m_localPlayer.GetInventory();
            // The inventory counts items by their shared m_name, not by the prefab name Wood.
            string name = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            int had = Economy.Count("Wood"), carried = inv.CountItems(name);
            bool active = AnnoMode.Active;
            if (!active) GameFixture.Key(Key.F7);
            try
            {
                PlayerWorker.PauseDelivery(60f);
                // Adding 1234 minus the current count sets the store to exactly 1234: with had =
                // 200 it adds 1034, and with had above 1234 the amount is negative.
                AnnoWorld.Add(AnnoWorld.Data.Store, "Wood", 1234 - had);
                GameFixture.Frames(2);
                // The number is drawn with a thousands separator, and y below 100 picks the copy
                // in the top bar.
                Assert.Contains(GUIRecorder.LastFrame, r => r.Text == "1,234" && r.Rect.y < 100f);
                Click(r => r.Text == "Storage");
                Assert.Contains("Settlement Storage", GameFixture.Screen());
                Click(r => r.Text.Contains("1,234"));     // the Wood cell, drawn after the top bar

                // One click takes one unit: the store drops to 1233 and the backpack holds one
                // more than before.
                Assert.Equal(1233, Economy.Count("Wood"));
                Assert.Equal(carried + 1, inv.CountItems(name));
                Assert.Contains(GUIRecorder.LastFrame, r => r.Text == "1,233" && r.Rect.y < 100f);
                Assert.Contains("1 Wood taken into your backpack", GameFixture.Screen());
            }
            finally
            {
                if (GameFixture.Screen().Contains("Close")) Click(r => r.Text == "Close");
                if (!active) GameFixture.Key(Key.F7);
                if (inv.CountItems(name) > carried) inv.RemoveItem(name, inv.CountItems(name) - carried);
                // Adds back the difference, so the store ends where it started whatever the clicks
                // took.
                AnnoWorld.Add(AnnoWorld.Data.Store, "Wood", had - Economy.Count("Wood"));
                AnnoMode.ClearNotes();
            }
        }

        [Fact]
        public void AWorkplaceWantsNoRoadToAWarehouseWhileRoadsAreNotRequired()
        {
            Vector3 p = Player.m_localPlayer.transform.position + new Vector3(110f, 0f, 60f);
            bool instant = DevTools.InstantBuild, roads = Plugin.RoadsRequired.Value;
            AnnoBuilding hut = null;
            try
            {
                DevTools.InstantBuild = true;
                Plugin.RoadsRequired.Value = true;
                Assert.StartsWith("building", AnnoMode.Instance.RemoteBuild(BType.Holzfaeller, p, 0f));
                for (int f = 0; f < 300 && hut == null; f++)
                {
                    GameFixture.Frames(1);
                    hut = AnnoBuilding.All.FirstOrDefault(b => b != null && b.Valid && b.Type == BType.Holzfaeller && !HouseGen.Building(b.Group) && new Vector2(b.transform.position.x - p.x, b.transform.position.z - p.z).magnitude < 10f);
                }
                Assert.NotNull(hut);
                GameFixture.Frames(100);                  // a road pass (every 2 s) and a worker check (every 3 s)
                Assert.False(RoadNet.Connected(hut));
                Assert.Equal("No road to a warehouse", hut.Status);

                // With the setting off, 160 more frames let the next passes mark the hut as
                // connected.
                Plugin.RoadsRequired.Value = false;
                GameFixture.Frames(160);
                Assert.True(RoadNet.Connected(hut));
                Assert.NotEqual("No road to a warehouse", hut.Status);
            }
            finally
            {
                Plugin.RoadsRequired.Value = roads;
                DevTools.InstantBuild = instant;
                if (hut != null && hut.Valid) HouseGen.Demolish(hut.gameObject, false, false);
                GameFixture.Frames(70);
            }
        }
    }
}
