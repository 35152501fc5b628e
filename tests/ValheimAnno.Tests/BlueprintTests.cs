/*
 * Two checks on the clan blueprints run in the live game. While a Wohnhaus is being placed, T
 * swaps the hut for another variant. A test village planted on empty dry land builds houses and
 * workshops by itself. Everything the test touches is put back in finally: the city view, the
 * world data, the site list, the spawned pieces and the player's position.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace ValheimAnno.Tests
{
    /// <summary>The blueprints shipped with the city plugin: clan villages and building variants.</summary>
    [Collection("game")]
    public class BlueprintTests
    {
        public BlueprintTests(GameFixture game) { }

        [Fact]
        public void AClanVillageBuildsHousesAndWorkshopsAndTTurnsTheHutToItsNextVariant()
        {
            var data = AnnoWorld.Data;
            var logWas = data.Log.ToList();
            float knowledge = data.Knowledge, total = data.KnowledgeTotal;
            Vector3 me = Player.m_localPlayer.transform.position;
            bool active = AnnoMode.Active;
            // Dry land 700 m out, far from every other site: the village's ground is nobody else's.
            Vector3 at = Enumerable.Range(0, 36).Select(i => me + Quaternion.Euler(0f, i * 10f, 0f) * Vector3.forward * 700f)
                .First(p => new[] { Vector3.zero, Vector3.forward, Vector3.back, Vector3.left, Vector3.right }
                                .All(d => Coast.H(p.x + d.x * 60f, p.z + d.z * 60f) > AnnoWorld.Water + 2f)
                            && Sites.All.All(o => (Sites.Pos(o) - p).magnitude > 300f));
            // Cleanup matches this id against each object's anno_site ZDO value. The point at is
            // taken from 36 bearings 10° apart: the first one whose centre and four points 60 m
            // out all stand more than 2 above water, and which is over 300 m from every site.
            var site = new SiteData { Id = -4720, Kind = Sites.Clan, Name = "Testby", Seed = 4720, Pop = 12, Houses = 6,
                                      X = at.x, Y = Coast.H(at.x, at.z), Z = at.z, Makes = { "Wood" } };
            Sites.All.Add(site);
            try
            {
                if (!active) GameFixture.Key(Key.F7);
                AnnoMode.Instance.RemoteStartPlace(BType.Wohnhaus);
                Mouse.current.SetPosition(new Vector2(Screen.width / 2f, Screen.height / 2f));
                GameFixture.Frames(2);
                // Single fails the test unless exactly one screen text ends in "/6)", and the
                // label is read off the screen again on each call.
                string Variant() => GameFixture.Screen().Single(t => t.EndsWith("/6)"));
                string first = Variant();
                GameFixture.Key(Key.T);
                Assert.StartsWith("anno_th1_", first);
                Assert.StartsWith("anno_th1_", Variant());
                Assert.NotEqual(first, Variant());
                AnnoMode.Instance.RemoteEndTool();
                if (!active) GameFixture.Key(Key.F7);

                AnnoMode.RemoteTeleport(at);
                // Waits at most 120 × 30 = 3600 frames, stopping early once the site is built and
                // Villages no longer reports it busy.
                for (int f = 0; f < 120 * 30 && !(site.Built && !Villages.Busy(site)); f++) GameFixture.Frames(1);
                // The index in Where pairs each plot role with PlotLv, so only plots with a level
                // above 0 count.
                Assert.Contains(site.PlotRole.Where((r, i) => site.PlotLv[i] > 0), r => r == "house");
                Assert.Contains(site.PlotRole.Where((r, i) => site.PlotLv[i] > 0), r => r.StartsWith("work:"));
                Assert.DoesNotContain(" 0 buildings", Villages.Summary(site));
            }
            finally
            {
                AnnoMode.Instance.RemoteEndTool();
                if (AnnoMode.Active != active) GameFixture.Key(Key.F7);
                Sites.All.Remove(site);
                foreach (var v in Object.FindObjectsOfType<ZNetView>().Where(v => v.IsValid() && v.GetZDO().GetInt("anno_site", 0) == site.Id))
                    ZNetScene.instance.Destroy(v.gameObject);
                Villages.Forget(site.Id);
                AnnoMode.RemoteTeleport(me);
                GameFixture.Frames(20);
                data.Knowledge = knowledge; data.KnowledgeTotal = total;
                data.Log.Clear(); data.Log.AddRange(logWas);
            }
        }
    }
}
