/*
 * Checks production chains in a small town south-east of the player: a smokehouse's recipe choice
 * and cycle time, a carrot farm's field and harvest, a lumberjack's tree regrowth and a festival's
 * food cost and doubled taxes. Town builds the listed buildings instantly, can link them with dirt
 * roads from the first, runs the body and tears everything down. Take empties the named goods from
 * stock before a test, and Give puts the recorded counts back afterwards. Until advances frames
 * until a condition holds and returns how many passed, which the tests divide by 30 to get
 * seconds.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimAnno.Tests
{
    [Collection("game")]
    public class ProductionTests
    {
        public ProductionTests(GameFixture game) { }

        // South-east of the player, about 100 m out, where no other test builds.
        static readonly Vector3 Store = new Vector3(70f, 0f, -70f), Home = new Vector3(58f, 0f, -58f),
            Work = new Vector3(84f, 0f, -60f), Farm = new Vector3(88f, 0f, -84f);

        /// <summary>
        /// Horizontal distance with both heights zeroed on the copies.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) { a.y = b.y = 0f; return (a - b).magnitude; }

        /// <summary>Builds the buildings (offsets from the player), lays a road from the first to each other one if asked,
        /// runs body, then tears down the buildings with their settlers, the roads and a first warehouse's village zone.</summary>
        static void Town(BType[] types, Vector3[] at, bool roads, System.Action<AnnoBuilding[]> body)
        {
            Vector3 me = Player.m_localPlayer.transform.position;
            bool instant = DevTools.InstantBuild, free = DevTools.FreeBuild;
            DevTools.InstantBuild = DevTools.FreeBuild = true;
            var built = new AnnoBuilding[types.Length];
            var laid = new List<List<Vector3>>();
            // Village zones added after this count are removed in finally.
            int zones = VillageZones.All.Count;
            try
            {
                for (int i = 0; i < types.Length; i++) Assert.StartsWith("building", AnnoMode.Instance.RemoteBuild(types[i], me + at[i], 0f));
                // Waits up to 300 frames until every slot holds a building for which
                // HouseGen.Building returns false.
                for (int f = 0; f < 300 && built.Any(b => b == null || HouseGen.Building(b.Group)); f++)
                {
                    GameFixture.Frames(1);
                    for (int i = 0; i < types.Length; i++)
                        built[i] ??= AnnoBuilding.All.FirstOrDefault(b => b != null && b.Valid && b.Type == types[i] && Flat(b.transform.position, me + at[i]) < 10f);
                }
                // Fails if any slot is empty or HouseGen.Building still returns true for it after
                // the wait.
                Assert.All(built, b => Assert.False(b == null || HouseGen.Building(b.Group)));
                if (roads)
                    for (int i = 1; i < built.Length; i++)
                    {
                        // Each road runs from the first building to one of the others, so all
                        // connect through the first.
                        laid.Add(Roads.Route(built[0].transform.position, built[i].transform.position));
                        Roads.Build(Roads.All[3], laid[laid.Count - 1]);      // dirt track
                    }
                body(built);
            }
            finally
            {
                DevTools.InstantBuild = instant; DevTools.FreeBuild = free;
                foreach (var road in laid) Roads.Build(Roads.All[4], road);
                foreach (var b in built) if (b != null && b.Valid) HouseGen.Demolish(b.gameObject, false, false);
                // Removes the zones that were added, such as a first warehouse's zone.
                VillageZones.All.RemoveRange(zones, VillageZones.All.Count - zones);
                GameFixture.Frames(40);
            }
        }

        /// <summary>
        /// Returns the frames spent: 0 if done already holds, and equal to frames on a time-out, so
        /// timing checks catch time-outs too.
        /// </summary>
        static int Until(System.Func<bool> done, int frames)
        {
            int f = 0;
            for (; f < frames && !done(); f++) GameFixture.Frames(1);
            return f;
        }

        static Dictionary<string, int> Take(params string[] items)
        {
            // Records each item's count, then spends it all so the test starts from zero.
            var kept = items.ToDictionary(i => i, Economy.Count);
            foreach (var i in items) Economy.Spend(i, kept[i]);
            return kept;
        }

        static void Give(Dictionary<string, int> kept)
        {
            // Empties what the test left, then adds back the recorded count.
            foreach (var kv in kept) { Economy.Spend(kv.Key, Economy.Count(kv.Key)); Economy.Add(kv.Key, kv.Value); }
        }

        [Fact]
        public void ASmokehouseWithAWorkerTurnsTheInputInStockIntoItsOutput()
        {
            // All four meats go to zero, so the recipe choice depends only on what the test adds.
            var kept = Take("RawMeat", "DeerMeat", "CookedMeat", "CookedDeerMeat");
            try
            {
                Town(new[] { BType.Lager, BType.Wohnhaus, BType.Raeucherei }, new[] { Store, Home, Work }, true, b =>
                {
                    AnnoBuilding smoke = b[2];
                    // Waits for a worker, whose settler must have the Station job.
                    Until(() => smoke.HasWorker, 300);
                    Assert.Equal(Job.Station, Settler.All.Single(s => s.HutBid == smoke.Bid).Job);

                    // On Auto, what is missing is listed per recipe.
                    Until(() => smoke.Status.StartsWith("Missing"), 90);
                    // With no input, the status lists the inputs of both recipes joined by "or".
                    Assert.Equal("Missing: Raw Meat or Venison", smoke.Status);

                    // Only venison in stock: Auto passes over the first recipe to the one that can run.
                    Economy.Add("DeerMeat", 1);
                    // One venison in stock turns the status to producing cooked venison.
                    Until(() => smoke.Status.StartsWith("Producing"), 60);
                    Assert.EndsWith("· Cooked Venison", smoke.Status);
                    // Frames until the first cooked venison, divided by 30, give seconds.
                    float secs = Until(() => Economy.Count("CookedDeerMeat") > 0, 900) / 30f;
                    // The expected cycle is the recipe's seconds divided by the level multiplier
                    // times the tech multiplier; for example, 60 s with 1.5 and 1 gives 40 s.
                    float cycle = smoke.Def.Seconds / (Levels.Mult(Levels.Of(smoke.NV.GetZDO())) * Tech.ProductionMult);
                    // Allows the cycle to end 2 s early or 1 s late.
                    Assert.InRange(secs, cycle - 2f, cycle + 1f);
                    Assert.Equal(1, Economy.Count("CookedDeerMeat"));
                    Assert.Equal(0, Economy.Count("DeerMeat"));
                    // No cooked meat means the first recipe never ran.
                    Assert.Equal(0, Economy.Count("CookedMeat"));
                    GameFixture.Frames(40);
                    // After 40 frames with the venison used up, the status is back to Missing.
                    Assert.Equal("Missing: Raw Meat or Venison", smoke.Status);
                });
            }
            finally { Give(kept); }
        }

        [Fact]
        public void ACarrotFarmLaysOutItsFieldAndItsFarmerPlantsAndHarvestsIt()
        {
            float grow = Plugin.FieldGrow.Value;
            int carry = Plugin.CarryMax.Value;
            var crops = new HashSet<Plant>();
            try
            {
                Plugin.FieldGrow.Value = 1f;                   // crops ripen at once
                Plugin.CarryMax.Value = 1;                     // the first carrot goes to the warehouse
                Town(new[] { BType.Lager, BType.Wohnhaus, BType.Karottenhof }, new[] { Store, Home, Farm }, true, b =>
                {
                    AnnoBuilding farm = b[2];
                    ZDO z = farm.NV.GetZDO();
                    // The farm's ZDO stores its field size and centre under anno_fs, anno_fx and
                    // anno_fz.
                    Assert.Equal(farm.Def.FieldSize, z.GetFloat("anno_fs", 0f));
                    var field = new Vector3(z.GetFloat("anno_fx", 0f), 0f, z.GetFloat("anno_fz", 0f));
                    field.y = Util.Ground(field);
                    // The field centre lies more than half a field size from the farm.
                    Assert.True(Flat(field, farm.transform.position) > farm.Def.FieldSize / 2f, "the field lies beside the farm");
                    Assert.True(Heightmap.FindHeightmap(field).IsCultivated(field));

                    Until(() => farm.HasWorker, 300);
                    Assert.Equal(Job.Farm, Settler.All.Single(s => s.HutBid == farm.Bid).Job);
                    int carrots = Economy.Count("Carrot");
                    // Up to 1500 frames until a carrot reaches the stock; plants near the field
                    // are gathered every frame so plants harvested before the end are still
                    // counted.
                    Until(() =>
                    {
                        foreach (var p in Object.FindObjectsOfType<Plant>())
                            if (Flat(p.transform.position, field) < farm.Def.FieldSize) crops.Add(p);
                        return Economy.Count("Carrot") > carrots;
                    }, 1500);
                    Assert.True(crops.Count >= 2, crops.Count + " crops planted");
                    var spots = crops.Select(p => p.transform.position).ToList();
                    // Each plant lies within 5 m of the field centre on both axes.
                    Assert.All(spots, p => Assert.True(Mathf.Abs(p.x - field.x) < 5f && Mathf.Abs(p.z - field.z) < 5f, "in the field: " + p));
                    // Rounding positions to a 1.5 m grid gives as many distinct cells as plants,
                    // so no two plants share a cell.
                    Assert.Equal(spots.Count, spots.Select(p => new Vector2(Mathf.Round(p.x / 1.5f), Mathf.Round(p.z / 1.5f))).Distinct().Count());
                    // With a carry limit of 1, exactly one carrot reaches the stock.
                    Assert.Equal(carrots + 1, Economy.Count("Carrot"));
                });
            }
            finally
            {
                Plugin.FieldGrow.Value = grow; Plugin.CarryMax.Value = carry;
                // Removes every carrot sapling and carrot pickable in the scene, not only this
                // farm's.
                foreach (var p in Object.FindObjectsOfType<Plant>().Concat<Component>(Object.FindObjectsOfType<Pickable>()))
                    if (Util.PrefabName(p.gameObject) is "sapling_carrot" or "Pickable_Carrot") ZNetScene.instance.Destroy(p.gameObject);
            }
        }

        [Fact]
        public void AFelledTreeNearALumberjackGrowsBackInRegrowTime()
        {
            float regrow = Plugin.RegrowTime.Value;
            try
            {
                // A regrow time of 6 s, checked by the timing window below.
                Plugin.RegrowTime.Value = 6f;
                // No road: no worker comes to fell more trees.
                Town(new[] { BType.Lager, BType.Holzfaeller }, new[] { Store, Work }, false, b =>
                {
                    AnnoBuilding hut = b[1];
                    Vector3 home = hut.transform.position;
                    // Only trees within 80% of the work radius count.
                    float r = Plugin.WorkRadius.Value * 0.8f;
                    List<TreeBase> Trees() => Object.FindObjectsOfType<TreeBase>().Where(t => Flat(t.transform.position, home) < r).ToList();
                    var trees = Trees();
                    hut.NV.GetZDO().Set("anno_rich", (float)trees.Count);   // the hut wants the forest as it stands (at least 10)

                    // Fells the first tree more than 8 m from the hut with 1000 chop damage at
                    // tool tier 10.
                    var tree = trees.First(t => Flat(t.transform.position, home) > 8f);
                    var hit = new HitData { m_toolTier = 10, m_point = tree.transform.position };
                    hit.m_damage.m_chop = 1000f;
                    tree.Damage(hit);
                    GameFixture.Frames(1);
                    // One frame later, that tree is gone from the count.
                    Assert.Equal(trees.Count - 1, Trees().Count);

                    // Finds a plant near the hut whose ZDO carries the anno_regrow flag.
                    Plant Sapling() => Object.FindObjectsOfType<Plant>().FirstOrDefault(p => Flat(p.transform.position, home) < r
                        && p.GetComponent<ZNetView>().GetZDO().GetBool("anno_regrow", false));
                    // Waits up to 40 seconds for the sapling.
                    Until(() => Sapling() != null, 40 * 30);
                    Plant sapling = Sapling();
                    Assert.NotNull(sapling);
                    Vector3 at = sapling.transform.position;
                    // Unity's equality makes a destroyed sapling compare equal to null, so this
                    // counts the seconds until it turns into a tree.
                    float secs = Until(() => sapling == null, 20 * 30) / 30f;
                    Assert.InRange(secs, 5f, 9f);                 // RegrowTime, and the plant looks every 2 s
                    // A tree now stands within 0.1 m of the sapling's spot.
                    Assert.Contains(Trees(), t => Flat(t.transform.position, at) < 0.1f);
                    Assert.Equal(trees.Count, Trees().Count);
                    Assert.Null(Sapling());                       // one tree felled, one planted
                });
            }
            finally { Plugin.RegrowTime.Value = regrow; }
        }

        [Fact]
        public void AHarvestFestivalCostsFoodAndDoublesGrowthAndTaxes()
        {
            // All tier-1 foods and mead go to zero, so only the raspberries added below can pay.
            var kept = Take(Defs.FoodT1.Concat(Defs.Mead).ToArray());
            int coinsWere = Economy.Count("Coins");
            try
            {
                Town(new[] { BType.Lager, BType.Wohnhaus }, new[] { Store, Home }, true, b =>
                {
                    AnnoBuilding house = b[1];
                    DevTools.FreeBuild = false;                   // the festival is paid for
                    // Waits up to 90 frames for every tier-1 house to be connected.
                    Until(() => Ledger.Houses(1).All(e => e.Connected), 90);
                    Assert.All(Ledger.Houses(1), e => Assert.True(e.Connected));
                    Assert.Null(Events.Start(Events.Festival));
                    Assert.True(Events.Active);
                    Assert.Equal(Events.Festival, AnnoWorld.Data.EventId);
                    Assert.Equal("Food", Events.FestivalCost.Label);
                    // The festival costs 15 food.
                    Assert.Equal(15, Events.FestivalCost.Amount);

                    Economy.Add("Raspberry", 14);
                    Events.Celebrate();                           // one short: nothing happens
                    Assert.Equal(1f, Events.TaxMult);
                    Assert.Equal(14, Economy.Count("Raspberry"));

                    // With 14 + 2 = 16 raspberries, paying 15 leaves 1.
                    Economy.Add("Raspberry", 2);
                    Events.Celebrate();
                    Assert.Equal(2f, Events.TaxMult);
                    Assert.Equal(1, Economy.Count("Raspberry"));

                    // The needs tick: the one raspberry feeds the empty hut, which fills up twice as fast and pays double.
                    foreach (var e in Ledger.Houses(1)) e.Residents = 0;
                    int coins = Economy.Count("Coins");
                    // Forces a needs tick instead of waiting for one.
                    Colony.ForceNeedTick();
                    GameFixture.Frames(2);
                    Assert.True(Colony.Satisfied[1]);
                    Assert.Equal(0, Economy.Count("Raspberry"));
                    Assert.Equal(house.Def.Capacity, house.Residents);
                    // Expected tax is capacity × tier-1 rate × tech multiplier × 2, rounded; for
                    // example, 4 × 1.5 × 1 × 2 gives 12.
                    Assert.Equal(coins + Mathf.RoundToInt(house.Def.Capacity * Defs.Tax[1] * Tech.TaxMult * 2f), Economy.Count("Coins"));

                    // Setting the end to the current clock lets the festival end within the next
                    // 40 frames.
                    AnnoWorld.Data.EventEnd = AnnoWorld.Data.Clock;
                    GameFixture.Frames(40);
                    Assert.False(Events.Active);
                    Assert.Equal(1f, Events.TaxMult);
                });
            }
            finally
            {
                // Ends a festival still running if the test stopped midway.
                if (Events.Active) { AnnoWorld.Data.EventEnd = AnnoWorld.Data.Clock; GameFixture.Frames(40); }
                Give(kept);
                Economy.Spend("Coins", Economy.Count("Coins")); Economy.AddAll("Coins", coinsWere);   // the taxes it paid go again
            }
        }
    }
}
