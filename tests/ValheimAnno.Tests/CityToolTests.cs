/*
 * Drives the city-view tools the way a player does, with real clicks on named buttons and on
 * ground points. It covers the road tool, the Upgrade, Duplicate and Move buttons, the demolish
 * tool and the zone tool. InView wraps every test: it enters the view, aims the camera at a spot
 * offset from the player and turns on free and instant building, then restores all of that and the
 * listed goods. Tests that charge turn FreeBuild off again and zero a good first, so refusals and
 * exact costs can be checked.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace ValheimAnno.Tests
{
    [Collection("game")]
    public class CityToolTests
    {
        public CityToolTests(GameFixture game) { }

        // West and north-west of the player, 120-180 m out, where no other test builds.
        static readonly Vector3 RoadAt = new Vector3(-140f, 0f, 40f), UpgradeAt = new Vector3(-150f, 0f, 0f),
            MoveAt = new Vector3(-150f, 0f, -45f), DemolishAt = new Vector3(-140f, 0f, -90f), ZoneAt = new Vector3(-150f, 0f, 90f);

        static Camera Cam => GameCamera.instance?.GetComponent<Camera>() ?? Camera.main;
        /// <summary>
        /// The camera's forward with y dropped and rescaled to length 1, so steps along it stay
        /// level.
        /// </summary>
        static Vector3 Fwd { get { Vector3 f = Cam.transform.forward; f.y = 0f; return f.normalized; } }
        /// <summary>
        /// Cross(up, Fwd) gives the level right-hand direction: with Fwd = (0, 0, 1) it is (1, 0,
        /// 0).
        /// </summary>
        static Vector3 Right => Vector3.Cross(Vector3.up, Fwd);
        static Vector3 OnGround(Vector3 p) { p.y = Util.Ground(p); return p; }

        /// <summary>
        /// Named rects are multiplied by UI.S before the click, so with S = 1.5 an x of 100 clicks
        /// at 150.
        /// </summary>
        static void ClickNamed(string name)
        {
            Rect r = AnnoMode.Named[name];
            GameFixture.Click(new Rect(r.x * UI.S, r.y * UI.S, r.width * UI.S, r.height * UI.S));
        }

        static void ClickGround(Vector3 p)
        {
            Vector3 s = Cam.WorldToScreenPoint(p);
            // The point must lie in front of the camera and, since Unity's screen y runs up from
            // the bottom, within 55% to 90% of the height (594 to 972 on a 1080-pixel screen).
            // Outside that band the assertion fails and reports the projected point, and no click
            // is made.
            Assert.True(s.z > 0f && s.y > Screen.height * 0.55f && s.y < Screen.height * 0.9f, "ground point off the free screen: " + s);
            GameFixture.ClickAt(new Vector2(s.x, s.y));
        }

        static Vector3 Centre(AnnoBuilding b) { HouseGen.CenterOf(b, out Vector3 c, out _); return c; }
        static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        /// <summary>The finished building of this type centred within r of p.</summary>
        static AnnoBuilding Near(BType t, Vector3 p, float r = 1.5f) => AnnoBuilding.All.FirstOrDefault(b => b != null && b.Valid && b.Type == t
            && !HouseGen.Building(b.Group) && Flat(Centre(b), p) < r);

        static AnnoBuilding Await(System.Func<AnnoBuilding> find)
        {
            AnnoBuilding b = null;
            // At least one frame passes before the first look and at most 300 in all;
            // Assert.IsType fails the test on null and otherwise returns the building.
            for (int f = 0; f < 300 && b == null; f++) { GameFixture.Frames(1); b = find(); }
            return Assert.IsType<AnnoBuilding>(b);
        }

        /// <summary>Runs body in the city view with the camera on spot (an offset from the player), building at once;
        /// then leaves the view, flags, camera and the stock of these goods as they were.</summary>
        static void InView(Vector3 offset, string[] goods, System.Action<Vector3> body)
        {
            bool active = AnnoMode.Active, free = DevTools.FreeBuild, instant = DevTools.InstantBuild;
            Vector3 focus = AnnoMode.Focus;
            float dist = AnnoMode.CamDist;
            var kept = goods.ToDictionary(g => g, Economy.Count);
            Vector3 spot = OnGround(Player.m_localPlayer.transform.position + offset);
            if (!active) GameFixture.Key(Key.F7);
            try
            {
                DevTools.FreeBuild = DevTools.InstantBuild = true;
                AnnoMode.RemoteCamera(spot, 40f, float.NaN);
                GameFixture.Frames(3);
                body(spot);
            }
            finally
            {
                // The tool, the selection and the tab are closed before the flags go back and the
                // view is left.
                AnnoMode.Instance.RemoteEndTool();
                AnnoMode.Instance.RemoteSelect(null);
                AnnoMode.Instance.RemoteTab(null);
                DevTools.FreeBuild = free; DevTools.InstantBuild = instant;
                // Spending the whole count and then adding the kept amount sets each good exactly
                // to its old value: Stone kept at 50 and now at 3 spends 3 and adds 50.
                foreach (var kv in kept) { Economy.Spend(kv.Key, Economy.Count(kv.Key)); Economy.AddAll(kv.Key, kv.Value); }
                AnnoMode.RemoteCamera(focus, dist, float.NaN);
                if (!active) GameFixture.Key(Key.F7);
                GameFixture.Frames(10);
            }
        }

        [Fact]
        public void TheRoadToolLaysAStonePathAlongTheRouteAndChargesAStonePerTile()
        {
            var tiles = new List<RoadTile>();
            InView(RoadAt, new[] { "Stone" }, spot =>
            {
                try
                {
                    // FreeBuild goes off again, which InView had turned on, so the tiles cost
                    // stone.
                    DevTools.FreeBuild = false;
                    ClickNamed("cat:Roads");
                    ClickNamed("road:0");                       // Stone Path
                    // Ahead of the focus, 16 m across and 4 m deeper: an L of 2 m tiles.
                    Vector3 a = Roads.Snap(spot + Fwd * 10f - Right * 8f), b = Roads.Snap(spot + Fwd * 14f + Right * 8f);
                    List<Vector3> route = Roads.Route(a, b);
                    // Tile count of a 2 m grid path: the x and z gaps are summed, halved, and the
                    // start tile is added, so 16 across and 4 deeper give 20 / 2 + 1 = 11.
                    Assert.Equal(Mathf.RoundToInt(Mathf.Abs(b.x - a.x) + Mathf.Abs(b.z - a.z)) / 2 + 1, route.Count);

                    // Without stone the second click refuses and lays nothing.
                    Economy.Spend("Stone", Economy.Count("Stone"));
                    ClickGround(a);
                    ClickGround(b);
                    Assert.Contains("Missing: " + route.Count + " Stone", GameFixture.Screen());
                    Assert.DoesNotContain(route, Roads.IsRoadCell);

                    Economy.AddAll("Stone", route.Count + 3);
                    // Only b is clicked again: the test expects the first corner to stay set after
                    // the refused click.
                    ClickGround(b);
                    // Keeps the tiles that lie within 1.5 m of some route point; the list lives
                    // outside the lambda so finally can destroy them even after a failed
                    // assertion.
                    tiles = Object.FindObjectsOfType<RoadTile>().Where(t => route.Any(p => (t.transform.position - p).magnitude < 1.5f)).ToList();
                    Assert.Equal(route.Count, tiles.Count);
                    Assert.All(route, p => Assert.True(Roads.IsRoadCell(p), "no tile at " + p));
                    Assert.Equal(3, Economy.Count("Stone"));
                }
                finally { foreach (var t in tiles) if (t != null) ZNetScene.instance.Destroy(t.gameObject); }
            });
        }

        /// <summary>A blueprint of wood floors on a 2 m grid, cols x rows, centred.</summary>
        static string Floors(string stem, int cols, int rows)
        {
            var lines = new List<string> { "#Name:" + stem, "#Pieces" };
            for (int i = 0; i < cols; i++)
                for (int k = 0; k < rows; k++)
                    lines.Add(System.FormattableString.Invariant($"wood_floor;Building;{2 * i - cols + 1};0;{2 * k - rows + 1};0;0;0;1;"));
            Directory.CreateDirectory(Imports.Dir);
            string f = Path.Combine(Imports.Dir, stem + ".blueprint");
            File.WriteAllLines(f, lines);
            return f;
        }

        [Fact]
        public void TheUpgradeButtonAddsAnAnnexAtLevel2AndRebuildsInTheAgesDesignAtLevel3()
        {
            bool tiers = DevTools.AllTiers;
            var files = new[] { Floors("anno_ax_wood", 2, 1), Floors("anno_l3_wood_1", 3, 3) };
            // Reloaded after writing so the upgrade below can use the new blueprints; finally
            // deletes the files and reloads again.
            Imports.Reload();
            AnnoBuilding hut = null;
            InView(UpgradeAt, new[] { "Wood", "Stone", "Coins" }, spot =>
            {
                try
                {
                    Assert.StartsWith("building", AnnoMode.Instance.RemoteBuild(BType.Holzfaeller, spot, 0f));
                    hut = Await(() => Near(BType.Holzfaeller, spot));
                    int grp = hut.Group, bid = hut.Bid;
                    ZDO z = hut.NV.GetZDO();
                    // anno_hw is read with 4 as the fallback; it is the bound for the annex check
                    // below.
                    float hw = z.GetFloat("anno_hw", 4f);
                    HouseGen.CenterOf(hut, out Vector3 c, out float yaw);
                    // The group's views before the upgrade, so the annex pieces can be found as
                    // the difference.
                    var before = HouseGen.GroupViews(hut.gameObject, grp);
                    DevTools.FreeBuild = false;
                    // Every good the upgrades may take is zeroed, so the first click must be
                    // refused and the later costs can be checked to land exactly on 0.
                    foreach (var g in new[] { "Wood", "Stone", "Coins" }) Economy.Spend(g, Economy.Count(g));
                    AnnoMode.Instance.RemoteSelect(hut);
                    GameFixture.Frames(2);

                    // Short of the goods the button does nothing.
                    var cost2 = Levels.Cost(hut.Def, 2);
                    Assert.StartsWith("Missing: ", Levels.Blocker(hut));
                    GameFixture.Click("Upgrade to Lv 2");
                    Assert.Equal(1, Levels.Of(hut));

                    foreach (var kv in cost2) Economy.AddAll(kv.Key, kv.Value);
                    GameFixture.Click("Upgrade to Lv 2");
                    Assert.Equal(2, Levels.Of(hut));
                    Assert.All(cost2, kv => Assert.Equal(0, Economy.Count(kv.Key)));
                    // The annex may appear over several frames, so this waits up to 300 frames
                    // until the group has two more views.
                    for (int f = 0; f < 300 && HouseGen.GroupViews(hut.gameObject, grp).Count < before.Count + 2; f++) GameFixture.Frames(1);
                    var annex = HouseGen.GroupViews(hut.gameObject, grp).Except(before).ToList();
                    Assert.Equal(2, annex.Count);
                    int side = z.GetInt(Levels.SideKey, 0);
                    Assert.NotEqual(0, side);
                    Quaternion inv = Quaternion.Inverse(Quaternion.Euler(0f, yaw, 0f));
                    // Each piece is moved into the hut's own frame by undoing the yaw, and its
                    // local x on the side stored under SideKey must pass the half width hw. For
                    // example, hw = 4, side = -1 and x = -6 give 6 > 4.
                    Assert.All(annex, v => Assert.True((inv * (v.transform.position - c)).x * side > hw, "annex piece beside the hut: " + v.transform.position));

                    // Level 3 needs the next age: the hut is torn down and built again from the age's design.
                    DevTools.AllTiers = true;
                    var cost3 = Levels.Cost(hut.Def, 3);
                    foreach (var kv in cost3) Economy.AddAll(kv.Key, kv.Value);
                    GameFixture.Frames(2);
                    GameFixture.Click("Upgrade to Lv 3");
                    Assert.All(cost3, kv => Assert.Equal(0, Economy.Count(kv.Key)));
                    // The rebuilt hut is a new object, found by its group once HouseGen no longer
                    // reports the group as building.
                    hut = Await(() => AnnoBuilding.All.FirstOrDefault(b => b != null && b.Valid && b.Group == grp && !HouseGen.Building(grp)));
                    Assert.Equal(3, Levels.Of(hut));
                    Assert.Equal(1, Styles.Of(hut));
                    // The same Bid and a centre within 0.5 m: the rebuild keeps the building's
                    // identity and place.
                    Assert.Equal(bid, hut.Bid);
                    Assert.True(Flat(Centre(hut), c) < 0.5f);
                    // The annex went with the old hut: nine floors and the anchor are left.
                    Assert.Equal(10, HouseGen.GroupViews(hut.gameObject, grp).Count);
                    Assert.All(annex, v => Assert.True(v == null || !v.IsValid()));
                }
                finally
                {
                    DevTools.AllTiers = tiers;
                    if (hut != null && hut.Valid) HouseGen.Demolish(hut.gameObject, false);
                    foreach (var f in files) File.Delete(f);
                    Imports.Reload();
                }
            });
        }

        [Fact]
        public void DuplicateBuildsACopyWhereClickedAndMoveTakesTheBuildingThereWithItsId()
        {
            var made = new List<AnnoBuilding>();
            InView(MoveAt, new string[0], spot =>
            {
                try
                {
                    // The copy goes 22 m ahead and 12 m left, the move 22 m ahead and 12 m right,
                    // both clear of the hut 4 m ahead.
                    Vector3 home = OnGround(spot + Fwd * 4f), copyTo = OnGround(spot + Fwd * 22f - Right * 12f), moveTo = OnGround(spot + Fwd * 22f + Right * 12f);
                    Assert.StartsWith("building", AnnoMode.Instance.RemoteBuild(BType.Holzfaeller, home, 0f));
                    AnnoBuilding hut = Await(() => Near(BType.Holzfaeller, home));
                    made.Add(hut);
                    int bid = hut.Bid;
                    HouseGen.CenterOf(hut, out Vector3 c, out float yaw);

                    AnnoMode.Instance.RemoteSelect(hut);
                    GameFixture.Frames(2);
                    GameFixture.Click("Duplicate");
                    ClickGround(copyTo);
                    AnnoBuilding copy = Await(() => Near(BType.Holzfaeller, copyTo));
                    made.Add(copy);
                    // A copy gets its own Bid and leaves the original in place; its yaw matches
                    // the original's to one decimal place.
                    Assert.NotEqual(bid, copy.Bid);
                    Assert.True(hut.Valid);
                    HouseGen.CenterOf(copy, out _, out float copyYaw);
                    Assert.Equal(yaw, copyYaw, 1);

                    AnnoMode.Instance.RemoteSelect(hut);
                    GameFixture.Frames(2);
                    GameFixture.Click("Move");
                    ClickGround(moveTo);
                    AnnoBuilding moved = Await(() => Near(BType.Holzfaeller, moveTo));
                    made.Add(moved);
                    // Moving keeps the Bid and leaves nothing of the group behind: no building
                    // near c and no collider within 3 m.
                    Assert.Equal(bid, moved.Bid);
                    Assert.Null(Near(BType.Holzfaeller, c));
                    Assert.DoesNotContain(Physics.OverlapSphere(c, 3f), col => col.GetComponentInParent<ZNetView>()?.GetZDO().GetInt("anno_grp", 0) == hut.Group);
                }
                finally { foreach (var b in made) if (b != null && b.Valid) HouseGen.Demolish(b.gameObject, false); }
            });
        }

        [Fact]
        public void TheDemolishToolRemovesTheClickedBuildingAndRefundsHalfItsCost()
        {
            AnnoBuilding hut = null;
            InView(DemolishAt, new[] { "Wood" }, spot =>
            {
                try
                {
                    Vector3 at = OnGround(spot + Fwd * 12f);
                    Assert.StartsWith("building", AnnoMode.Instance.RemoteBuild(BType.Holzfaeller, at, 0f));
                    hut = Await(() => Near(BType.Holzfaeller, at));
                    int grp = hut.Group;
                    // Free building is off and the wood is zeroed, so the wood left after
                    // demolishing is the refund alone.
                    DevTools.FreeBuild = false;
                    Economy.Spend("Wood", Economy.Count("Wood"));
                    ClickNamed("btn:demolish");
                    ClickGround(at);
                    // The building is invalid right after the click; the colliders of its pieces
                    // are checked one frame later.
                    Assert.False(hut.Valid);
                    GameFixture.Frames(1);
                    Assert.DoesNotContain(Physics.OverlapSphere(at, 12f), col => col.GetComponentInParent<ZNetView>()?.GetZDO().GetInt("anno_grp", 0) == grp);
                    // The refund is half the wood cost with integer division: a cost of 15 refunds
                    // 7.
                    Assert.Equal(hut.Def.Cost["Wood"] / 2, Economy.Count("Wood"));
                    Assert.Contains(GameFixture.Screen(), t => t.StartsWith("Lumberjack's Hut demolished ("));
                }
                finally { if (hut != null && hut.Valid) HouseGen.Demolish(hut.gameObject, false); }
            });
        }

        [Fact]
        public void AVillageZoneDraggedWithTheZoneToolIsPaidForAndLevelledToItsHeight()
        {
            int zones = VillageZones.All.Count;
            bool fog = Plugin.FogOn.Value;
            Plugin.FogOn.Value = false;                         // the land out there is not scouted yet
            var ground = new Dictionary<Vector2Int, float>();
            InView(ZoneAt, new[] { "Wood" }, spot =>
            {
                try
                {
                    Vector3 a = Roads.Snap(spot + Fwd * 8f - Right * 6f), b = Roads.Snap(spot + Fwd * 18f + Right * 6f);
                    // The rect reaches 1 m past each snapped corner, and its y holds world z.
                    Rect r = Rect.MinMaxRect(Mathf.Min(a.x, b.x) - 1f, Mathf.Min(a.z, b.z) - 1f, Mathf.Max(a.x, b.x) + 1f, Mathf.Max(a.z, b.z) + 1f);
                    // Records ground heights on a 1 m grid with a 16 m margin around the rect, so
                    // finally can write the land back.
                    for (int x = (int)r.xMin - 16; x <= r.xMax + 16; x++)
                        for (int z = (int)r.yMin - 16; z <= r.yMax + 16; z++) ground[new Vector2Int(x, z)] = Util.Ground(new Vector3(x, 0f, z));
                    // Check must pass here; it gives the height h the zone will level to, and the
                    // reason when it fails.
                    Assert.True(VillageZones.Check(r, out float h, out string why), why);
                    int cost = VillageZones.Cost(r);

                    ClickNamed("btn:terrain");
                    ClickNamed("terrain:4");
                    // Short of wood the second corner refuses.
                    Economy.Spend("Wood", Economy.Count("Wood"));
                    ClickGround(a);
                    ClickGround(b);
                    // With no wood the second corner only reports the cost and adds no zone.
                    Assert.Contains("Missing: " + cost + " Wood", GameFixture.Screen());
                    Assert.Equal(zones, VillageZones.All.Count);

                    Economy.AddAll("Wood", cost);
                    ClickGround(b);
                    ZoneData zone = Assert.Single(VillageZones.All.Skip(zones));
                    // The new zone keeps the rect and h: the x bounds go to X0 and X1, the rect's
                    // y bounds to Z0 and Z1.
                    Assert.Equal((r.xMin, r.xMax, r.yMin, r.yMax, h), (zone.X0, zone.X1, zone.Z0, zone.Z1, zone.H));
                    Assert.Equal(0, Economy.Count("Wood"));
                    // Levelling runs over frames, and up to 90 frames pass before Done must be
                    // true.
                    for (int f = 0; f < 90 && !zone.Done; f++) GameFixture.Frames(1);
                    Assert.True(zone.Done);
                    // Every 2 m across the rect the ground must equal h to one decimal place.
                    for (float x = r.xMin; x <= r.xMax; x += 2f)
                        for (float z = r.yMin; z <= r.yMax; z += 2f)
                            Assert.Equal(h, Util.Ground(new Vector3(x, 0f, z)), 1);
                }
                finally
                {
                    Plugin.FogOn.Value = fog;
                    VillageZones.All.RemoveRange(zones, VillageZones.All.Count - zones);
                    AnnoWorld.Save();
                    // Each recorded cell gets its old height back; the callback ignores the
                    // current height cur.
                    if (ground.Count > 0) TerrainWriter.Write(ground.Keys, (x, z, cur) => ground[new Vector2Int(x, z)]);
                }
            });
        }
    }
}
