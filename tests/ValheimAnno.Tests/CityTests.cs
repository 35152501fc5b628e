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
            int before = VillageZones.All.Count;
            string said = AnnoMode.Instance.RemoteBuild(BType.Lager, p, 0f);
            Assert.StartsWith("building", said);
            Assert.Equal(before + 1, VillageZones.All.Count);
            Assert.True(VillageZones.Inside(p));
        }
    }
}
