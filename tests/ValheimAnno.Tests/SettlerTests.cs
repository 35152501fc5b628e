/*
 * Tests how settlers come to staff a lumberjack's hut. Town builds a warehouse, optionally a
 * house, and the workplace at fixed offsets from the player, then waits until each building
 * exists. It hands the test a callback that lays a road from the first building to the last. In
 * finally it restores the build switches, turns the road back to ground, demolishes the buildings
 * and drops the village zones added during the run. The tests also change plugin settings or
 * resident counts and put them back in their own finally blocks.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ValheimAnno.Tests
{
    /// <summary>
    /// In the "game" collection, xUnit runs these tests one after another against the one shared
    /// GameFixture instead of in parallel.
    /// </summary>
    [Collection("game")]
    public class SettlerTests
    {
        /// <summary>
        /// Takes the fixture only so xUnit shares it; the tests reach the game through static
        /// members.
        /// </summary>
        public SettlerTests(GameFixture game) { }

        // West of the player, among the trees nearest to it, away from the other tests' spots.
        static readonly Vector3 Store = new Vector3(-10f, 0f, -28f), Hut = new Vector3(-22f, 0f, -12f), Home = new Vector3(0f, 0f, -22f);

        /// <summary>
        /// Returns the first valid building of type t within 10 m of p, or null while it has not
        /// appeared yet; Town polls this every frame.
        /// </summary>
        static AnnoBuilding Near(BType t, Vector3 p) => AnnoBuilding.All
            .FirstOrDefault(b => b != null && b.Valid && b.Type == t && (b.transform.position - p).magnitude < 10f);

        /// <summary>
        /// Calls AnnoMode's non-public static Problem through Harmony's Traverse; the tests expect
        /// null when the building has nothing to report.
        /// </summary>
        static string Problem(AnnoBuilding b) => Traverse.Create(typeof(AnnoMode)).Method("Problem", b).GetValue<string>();

        /// <summary>Builds the town (offsets from the player), runs body with it and a call that lays the road from
        /// the first building to the last, then tears down the buildings with their settlers, the road and the
        /// village zone a first warehouse gets.</summary>
        static void Town(BType[] types, Vector3[] at, System.Action<AnnoBuilding[], System.Action> body)
        {
            Vector3 me = Player.m_localPlayer.transform.position;
            // Saved here so finally can restore both dev switches even when an assertion throws.
            bool instant = DevTools.InstantBuild, free = DevTools.FreeBuild;
            DevTools.InstantBuild = DevTools.FreeBuild = true;
            var built = new AnnoBuilding[types.Length];
            var road = new List<Vector3>();
            // Only zones appended after this count belong to this run; finally removes exactly
            // those.
            int zones = VillageZones.All.Count;
            try
            {
                // RemoteBuild answers with text starting with "building" when it accepts the
                // order.
                for (int i = 0; i < types.Length; i++) Assert.StartsWith("building", AnnoMode.Instance.RemoteBuild(types[i], me + at[i], 0f));
                // Polls for up to 300 frames; ??= keeps a building once found, so the loop ends as
                // soon as every slot is filled.
                for (int f = 0; f < 300 && built.Any(b => b == null); f++)
                {
                    GameFixture.Frames(1);
                    for (int i = 0; i < types.Length; i++) built[i] ??= Near(types[i], me + at[i]);
                }
                Assert.All(built, Assert.NotNull);
                body(built, () =>
                {
                    // Runs from built[0] to the last building, so callers list the warehouse first
                    // and the workplace last.
                    road = Roads.Route(built[0].transform.position, built[built.Length - 1].transform.position);
                    Roads.Build(Roads.All[3], road);           // dirt track from the warehouse to the workplace
                });
            }
            finally
            {
                DevTools.InstantBuild = instant; DevTools.FreeBuild = free;
                // Building the same path with Roads.All[4] turns the track back to plain ground.
                if (road.Count > 0) Roads.Build(Roads.All[4], road);
                foreach (var b in built) if (b != null && b.Valid) HouseGen.Demolish(b.gameObject, false, false);
                VillageZones.All.RemoveRange(zones, VillageZones.All.Count - zones);
                // Gives the world frames to drop the demolished buildings before the next test
                // starts.
                GameFixture.Frames(40);
            }
        }

        [Fact]
        public void ALumberjacksWorkerFellsATreeAndCarriesItsWoodToTheWarehouse()
        {
            float chop = Plugin.ChopDamage.Value;
            int carry = Plugin.CarryMax.Value;
            try
            {
                Plugin.ChopDamage.Value = 100f;                // a tree falls at the first blow
                Plugin.CarryMax.Value = 1;                     // any load goes straight to the warehouse
                Town(new[] { BType.Lager, BType.Wohnhaus, BType.Holzfaeller }, new[] { Store, Home, Hut }, (b, road) =>
                {
                    // Indexes follow the order of the types array: warehouse, house, lumberjack.
                    AnnoBuilding house = b[1], cutter = b[2];
                    road();
                    // The worker is assigned only after the road exists, so this waits up to 300
                    // frames for it.
                    for (int f = 0; f < 300 && !cutter.HasWorker; f++) GameFixture.Frames(1);
                    Assert.Contains(Settler.All, s => s.HutBid == house.Bid && s.Job == Job.Walker);
                    // Single also fails if the hut has taken more than one settler.
                    Settler worker = Settler.All.Single(s => s.HutBid == cutter.Bid);
                    Assert.Equal(Job.Holz, worker.Job);
                    Assert.True(Ledger.Of(BType.Holzfaeller).Single(e => e.Bid == cutter.Bid).HasWorker);

                    // Counts trees within the work radius plus a 5 m margin around the hut.
                    int Trees() => Object.FindObjectsOfType<TreeBase>().Count(t => (t.transform.position - cutter.transform.position).magnitude < Plugin.WorkRadius.Value + 5f);
                    int trees = Trees(), wood = Economy.Count("Wood"), load = 0;
                    // Waits until the store's wood changes and keeps the peak load seen, because
                    // Carrying drops back to 0 once the wood is unloaded.
                    for (int f = 0; f < 900 && Economy.Count("Wood") == wood; f++) { GameFixture.Frames(1); load = Mathf.Max(load, worker.Carrying); }
                    Assert.True(load > 0, "the worker picked up wood");
                    // With CarryMax 1 the first load goes in, so the store must rise by exactly
                    // that load.
                    Assert.Equal(wood + load, Economy.Count("Wood"));
                    Assert.Equal(0, worker.Carrying);
                    Assert.Equal(trees - 1, Trees());          // one tree's load, then off to the warehouse
                    Assert.Null(Problem(cutter));
                });
            }
            finally { Plugin.ChopDamage.Value = chop; Plugin.CarryMax.Value = carry; }
        }

        [Fact]
        public void AWorkplaceWithoutRoadOrFreeResidentsGetsNoWorkerAndSaysWhy()
        {
            // Nobody of the first tier lives in town while the test runs.
            var homes = Ledger.Houses(1).Select(e => (e, n: e.Residents)).ToList();
            try
            {
                // Residents are zeroed here and restored from the saved tuples in finally.
                foreach (var (e, _) in homes) e.Residents = 0;
                Town(new[] { BType.Lager, BType.Holzfaeller }, new[] { Store, Hut }, (b, road) =>
                {
                    AnnoBuilding lager = b[0], cutter = b[1];
                    // Polls up to 300 frames for the given status; the assertions that follow fail
                    // if it never arrives.
                    void Until(string status) { for (int f = 0; f < 300 && cutter.Status != status; f++) GameFixture.Frames(1); }
                    Until("No road to a warehouse");
                    Assert.Equal("No road to a warehouse", cutter.Status);
                    Assert.Equal("No road to a warehouse", Problem(cutter));
                    Assert.Null(Problem(lager));

                    road();
                    Until("No workforce – need Vikings");
                    Assert.Equal("No workforce – need Vikings", cutter.Status);
                    // The status and the Problem text differ here: only Problem says "more
                    // Vikings".
                    Assert.Equal("No workforce – need more Vikings", Problem(cutter));
                    Assert.DoesNotContain(Settler.All, s => s.HutBid == cutter.Bid);
                    Assert.False(Ledger.Of(BType.Holzfaeller).Single(e => e.Bid == cutter.Bid).HasWorker);
                });
            }
            finally { foreach (var (e, n) in homes) e.Residents = n; }
        }
    }
}
