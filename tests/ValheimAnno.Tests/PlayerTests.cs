/*
 * Plays the local Viking's hands-on side through simulated keys, mouse moves and clicks. The tests
 * cover the Tab inventory with item rules, hovering and commanding a hired hero, a worker order
 * that clears a tree and a rock, and the warehouse chest with the shared stock and map fog.
 * Building places a structure instantly, hands it to the test body and afterwards restores the
 * home, knowledge, stock, village zones, build switches and F7 mode. Item and Face prepare items
 * and the Viking's position. Tests record inventory counts, and his position where they move him,
 * and give them back in finally, since later tests see the same player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace ValheimAnno.Tests
{
    /// <summary>The Viking's own hands in the game: his inventory (Tab), what he hovers, E and the hotbar keys.</summary>
    [Collection("game")]
    public class PlayerTests
    {
        /// <summary>
        /// The fixture is requested only so the game is running before these tests.
        /// </summary>
        public PlayerTests(GameFixture game) { }

        /// <summary>The inventory screen's cell whose text starts with the item's name.</summary>
        static GUIRecord Cell(string item) => GUIRecorder.LastFrame.First(r => r.Kind == "Box" && r.Text.StartsWith(item));

        /// <summary>
        /// Sets the drop prefab and stack size on a clone of the prefab's item data.
        /// </summary>
        static ItemDrop.ItemData Item(string prefab, int stack)
        {
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop.ItemData it = go.GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_dropPrefab = go; it.m_stack = stack;
            return it;
        }

        /// <summary>Stands the Viking d m from `at`, facing it; gives where he stood.</summary>
        static Vector3 Face(Vector3 at, float d)
        {
            Player p = Player.m_localPlayer;
            // The spot lies d metres south (Vector3.back is negative z) of the target, so with
            // identity rotation, facing positive z, he looks at it.
            Vector3 was = p.transform.position, from = at + Vector3.back * d;
            // The spot takes the ground height so the teleport lands on the terrain.
            from.y = ZoneSystem.instance.GetGroundHeight(from);
            p.TeleportTo(from, Quaternion.identity, false);
            // Three frames pass before callers check what he hovers.
            GameFixture.Frames(3);
            return was;
        }

        /// <summary>Builds t instantly 120 m north of the Viking, runs body with it in the Viking view, then tears it
        /// down and puts back the town's home, stock, knowledge, village zones and the build switches.</summary>
        static void Building(BType t, Action<AnnoBuilding> body)
        {
            // The site is 10 m east and 120 m north of the player.
            Vector3 at = Player.m_localPlayer.transform.position + new Vector3(10f, 0f, 120f);
            WorldSave data = AnnoWorld.Data;
            float hx = data.HomeX, hz = data.HomeZ, knowledge = data.Knowledge, total = data.KnowledgeTotal;
            bool hs = data.HomeSet, instant = DevTools.InstantBuild, free = DevTools.FreeBuild, active = AnnoMode.Active;
            // Each entry is copied into a new KV, so later changes to the store's entries don't
            // reach the saved list.
            List<KV> had = data.Store.Select(kv => new KV(kv.K, kv.V)).ToList();
            // Zones added after this count are cut off in finally.
            int zones = VillageZones.All.Count;
            AnnoBuilding b = null;
            // Instant and free building are both on, so placing spends no stock.
            DevTools.InstantBuild = DevTools.FreeBuild = true;
            try
            {
                Assert.StartsWith("building", AnnoMode.Instance.RemoteBuild(t, at, 0f));
                // Waits up to 300 frames for the building to appear within 10 m of the site.
                for (int f = 0; f < 300 && b == null; f++)
                {
                    GameFixture.Frames(1);
                    b = AnnoBuilding.All.FirstOrDefault(x => x != null && x.Valid && x.Type == t && Vector3.Distance(x.transform.position, at) < 10f);
                }
                Assert.NotNull(b);
                // Instant build is off again for the body, while free build stays on until
                // finally.
                DevTools.InstantBuild = instant;
                // F7 toggles the mode; if it was on, it is switched off so the body starts in the
                // Viking view.
                if (active) GameFixture.Key(Key.F7);
                body(b);
            }
            finally
            {
                // Presses F7 only when the mode differs from the start, whatever the body did.
                if (AnnoMode.Active != active) GameFixture.Key(Key.F7);
                DevTools.InstantBuild = instant; DevTools.FreeBuild = free;
                if (b != null && b.Valid) HouseGen.Demolish(b.gameObject, false, false);
                VillageZones.All.RemoveRange(zones, VillageZones.All.Count - zones);
                GameFixture.Frames(40);
                // Home and stock are restored after the 40 frames, so anything changed during
                // those frames is overwritten.
                data.HomeX = hx; data.HomeZ = hz; data.HomeSet = hs;
                data.Knowledge = knowledge; data.KnowledgeTotal = total;
                data.Store.Clear(); data.Store.AddRange(had);
            }
        }

        [Fact]
        public void TabOpensTheInventoryAndLOnTheCellUnderThePointerMarksTheItemsRule()
        {
            bool active = AnnoMode.Active;
            Inventory inv = Player.m_localPlayer.GetInventory();
            ItemDrop.ItemData resin = Item("Resin", 3);
            string name = resin.m_shared.m_name;
            // The starting count lets finally remove just the three added resin.
            int had = inv.CountItems(name);
            // Switches to the Viking view, as Building does.
            if (active) GameFixture.Key(Key.F7);
            try
            {
                Assert.True(inv.AddItem(resin));
                GameFixture.Key(Key.Tab);
                Assert.True(InventoryGui.IsVisible());
                Rect cell = Cell(Localization.instance.Localize(name)).Rect;
                // GUI rects measure y from the top and the mouse from the bottom, hence
                // Screen.height minus the cell centre's y.
                Mouse.current.SetPosition(new Vector2(cell.center.x, Screen.height - cell.center.y));
                GameFixture.Frames(1);
                // One L press on the hovered cell moves Resin's rule from Auto to Keep, and the
                // cell text then ends with the [vcb_rule] mark.
                GameFixture.Key(Key.L);
                Assert.Equal(ItemRules.Keep, ItemRules.Get("Resin"));
                Assert.EndsWith("[vcb_rule]", Cell(Localization.instance.Localize(name)).Text);
                GameFixture.Key(Key.Tab);
                Assert.False(InventoryGui.IsVisible());
            }
            finally
            {
                while (ItemRules.Get("Resin") != ItemRules.Auto) ItemRules.Cycle("Resin");
                // Hides the inventory in case the test stopped while it was open.
                InventoryGui.instance.Hide();
                // Removes only the surplus over the starting count.
                inv.RemoveItem(name, inv.CountItems(name) - had);
                if (active) GameFixture.Key(Key.F7);
            }
        }

        [Fact]
        public void AHiredHeroInFrontOfTheVikingIsHoveredAnswersEAndTakesTheHotbarItem()
        {
            Building(BType.Taverne, tavern =>
            {
                Player p = Player.m_localPlayer;
                Inventory inv = p.GetInventory();
                ItemDrop.ItemData helmet = Item("HelmetLeather", 1);
                string name = helmet.m_shared.m_name;
                int had = inv.CountItems(name);
                HeroData h = null;
                Vector3 was = p.transform.position;
                try
                {
                    // The tavern's first candidate is hired, and null means success.
                    Heroes.Candidate c = Heroes.Candidates(tavern)[0];
                    Assert.Null(Heroes.Hire(tavern, c));
                    h = c.Data;
                    Hero body = null;
                    // Polls up to 60 frames until Body returns a hero whose character name matches
                    // the hired one.
                    for (int f = 0; f < 60 && (body == null || body.S.Hum.m_name != h.Name); f++) { GameFixture.Frames(1); body = Heroes.Body(h); }
                    Assert.NotNull(body);
                    GameFixture.Frames(30);

                    // Standing 2 m in front puts the hero under the Viking's hover.
                    Face(body.transform.position, 2f);
                    Assert.Same(body.gameObject, p.GetHoverObject());
                    // The hover text starts with the hero's name and two spaces.
                    Assert.Contains(GameFixture.Screen(), t => t.StartsWith(h.Name + "  "));
                    GameFixture.Key(Key.E);
                    // E sets the hero to mode 1, and the message reports that he follows.
                    Assert.Equal(1, h.Mode);
                    Assert.Equal("[Center] " + h.Name + " follows you", MessageHud.instance.m_messages.Last());

                    Assert.True(inv.AddItem(helmet));
                    // The helmet must land in the first row so a digit key reaches its slot.
                    Assert.Equal(0, helmet.m_gridPos.y);
                    // Key.Digit1 plus the column picks the key: column 0 gives 1 and column 2
                    // gives 3.
                    GameFixture.Key(Key.Digit1 + helmet.m_gridPos.x);
                    // The helmet moves into the hero's kit, leaving the Viking with his starting
                    // count.
                    Assert.Equal(name, Assert.Single(Heroes.KitItems(h)).m_shared.m_name);
                    Assert.Equal(had, inv.CountItems(name));
                }
                finally
                {
                    // Dismissing the hero undoes the hire.
                    if (h != null) Heroes.Dismiss(h);
                    inv.RemoveItem(name, inv.CountItems(name) - had);
                    p.TeleportTo(was, Quaternion.identity, false);
                    GameFixture.Frames(20);
                }
            });
        }

        [Fact]
        public void TheVikingClearsATreeAndARockInTheCityViewAndDeliversWhatHePicksUpToTheWarehouse()
        {
            Building(BType.Lager, warehouse =>
            {
                Player p = Player.m_localPlayer;
                Inventory inv = p.GetInventory();
                string wood = Economy.SharedName("Wood"), stone = Economy.SharedName("Stone");
                int hadWood = inv.CountItems(wood), hadStone = inv.CountItems(stone);
                Vector3 was = p.transform.position;
                var things = new List<GameObject>();
                // Places a beech 8 m and a rock 14 m east of the Viking, set on the ground.
                foreach ((string prefab, float east) in new[] { ("Beech1", 8f), ("Rock_3", 14f) })
                {
                    Vector3 at = was + Vector3.right * east;
                    at.y = ZoneSystem.instance.GetGroundHeight(at);
                    things.Add(UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity));
                }
                // F7 opens the city view, which Building left off.
                GameFixture.Key(Key.F7);
                try
                {
                    // Wood and stone stock are summed before the order.
                    int before = Economy.Count("Wood") + Economy.Count("Stone");
                    PlayerWorker.Order(things);
                    string done = null;
                    // Allows up to 30 × 180 frames, three minutes at 30 frames a second, for the
                    // delivery notice.
                    for (int f = 0; f < 30 * 180 && done == null; f++)
                    {
                        GameFixture.Frames(1);
                        done = GameFixture.Screen().FirstOrDefault(t => t.EndsWith(" goods delivered to the warehouse"));
                    }
                    Assert.NotNull(done);
                    // Skips the first character and reads up to the first space, so a first word
                    // such as "+12" would give 12.
                    int n = int.Parse(done.Substring(1, done.IndexOf(' ') - 1));
                    Assert.True(n > 0);
                    // The stock rises by exactly the delivered count.
                    Assert.Equal(before + n, Economy.Count("Wood") + Economy.Count("Stone"));
                }
                finally
                {
                    // Stops the worker order before its targets are destroyed.
                    PlayerWorker.Stop();
                    foreach (GameObject g in things) if (g != null) ZNetScene.instance.Destroy(g);
                    inv.RemoveItem(wood, inv.CountItems(wood) - hadWood);
                    inv.RemoveItem(stone, inv.CountItems(stone) - hadStone);
                    p.TeleportTo(was, Quaternion.identity, false);
                    GameFixture.Frames(20);
                }
            });
        }

        [Fact]
        public void EOpensTheOwnWarehouseChestWithTheSharedStockAndTheGameMapShowsLandRevealedInTheCity()
        {
            Building(BType.Lager, warehouse =>
            {
                Player p = Player.m_localPlayer;
                Container chest = warehouse.Chest;
                string wood = Economy.SharedName("Wood");
                Vector3 was = p.transform.position;
                int had = p.GetInventory().CountItems(wood);
                try
                {
                    Economy.AddAll("Wood", 30);
                    int stock = Economy.Count("Wood");
                    // Stands 3.2 m from the chest so it is hovered.
                    Face(chest.transform.position, 3.2f);
                    Assert.Same(chest, p.GetHoverObject().GetComponentInParent<Container>());
                    GameFixture.Key(Key.E);
                    Assert.True(InventoryGui.IsVisible());
                    // 150 frames pass before the chest's contents are checked.
                    GameFixture.Frames(150);
                    Assert.Contains("Warehouse  (shared stock)", GameFixture.Screen());
                    // After E the whole wood stock sits in the chest, and the shared count reads
                    // 0.
                    Assert.Equal(stock, chest.GetInventory().CountItems(wood));
                    Assert.Equal(0, Economy.Count("Wood"));

                    // A click on the Wood cell moves that stack into the Viking's inventory; the rest goes back on Tab.
                    ItemDrop.ItemData stack = chest.GetInventory().GetAllItems().First(i => i.m_shared.m_name == wood);
                    int taken = stack.m_stack;
                    // The hover is set on the grid directly, then a click at the current mouse
                    // position takes that stack.
                    InventoryGui.instance.m_containerGrid.SetHovered(stack.m_gridPos.x, stack.m_gridPos.y);
                    GameFixture.ClickAt(Mouse.current.position.ReadValue());
                    Assert.Equal(had + taken, p.GetInventory().CountItems(wood));
                    // Tab closes the chest, and the wood left in it returns to the stock minus
                    // what the Viking took.
                    GameFixture.Key(Key.Tab);
                    Assert.Equal(0, chest.GetInventory().CountItems(wood));
                    Assert.Equal(stock - taken, Economy.Count("Wood"));
                }
                finally
                {
                    InventoryGui.instance.Hide();
                    p.GetInventory().RemoveItem(wood, p.GetInventory().CountItems(wood) - had);
                    p.TeleportTo(was, Quaternion.identity, false);
                    GameFixture.Frames(20);
                }
            });

            // Land the settlement's fog lost (as a scout reveals it) is painted into the game map's explored bits.
            bool fog = Plugin.FogOn.Value;
            Minimap map = Minimap.instance;
            // The explored bits are private, so they are read by reflection and cloned so finally
            // can put them back.
            FieldInfo bits = typeof(Minimap).GetField("m_explored", BindingFlags.Instance | BindingFlags.NonPublic);
            var explored = (BitArray)((BitArray)bits.GetValue(map)).Clone();
            // Fog.Save writes the current fog first, then the file is backed up to a temporary
            // file, or noted as absent.
            string file = AnnoWorld.BasePath + ".fog", keep = Path.GetTempFileName();
            Fog.Save();
            bool had = File.Exists(file);
            if (had) File.Copy(file, keep, true);
            Plugin.FogOn.Value = true;
            try
            {
                // a pixel centre of the map (84 m pixels) 2-3 km out
                Vector3 far = Enumerable.Range(24, 12).Select(i => new Vector3(-84f * i, 0f, 84f * i)).First(v => !Fog.Explored(v) && !map.IsExplored(v));
                // far is the first point on the north-west diagonal, 24 to 35 pixels out, that
                // neither the fog nor the map has explored, and revealing 40 m there must reach
                // the map.
                Fog.Reveal(far, 40f);
                // M opens the map, then up to 400 frames pass for the bit to show.
                GameFixture.Key(Key.M);
                for (int f = 0; f < 400 && !map.IsExplored(far); f++) GameFixture.Frames(1);
                Assert.True(map.IsExplored(far));
            }
            finally
            {
                if (Minimap.IsOpen()) GameFixture.Key(Key.M);
                Plugin.FogOn.Value = fog;
                bits.SetValue(map, explored);
                // Puts the fog file back or deletes it if none existed, then reloads it.
                if (had) File.Copy(keep, file, true); else File.Delete(file);
                Fog.Load(file);
                File.Delete(keep);
            }
        }
    }
}
