using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimAnno.Tests
{
    [Collection("game")]
    public class CityTests
    {
        public CityTests(GameFixture game) { }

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
                    store = AnnoBuilding.All.FirstOrDefault(b => b != null && b.Valid && b.Type == BType.Lager && !HouseGen.Building(b.Group) && new Vector2(b.transform.position.x - p.x, b.transform.position.z - p.z).magnitude < 10f);
                }
                if (store != null) HouseGen.Demolish(store.gameObject, false);
                VillageZones.All.RemoveRange(before, VillageZones.All.Count - before);
                GameFixture.Frames(40);
                DevTools.InstantBuild = instant;
                data.HomeX = hx; data.HomeZ = hz; data.HomeSet = hs;
            }
        }
    }
}
