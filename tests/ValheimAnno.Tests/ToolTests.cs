/*
 * These tests drive the plugin's screens with simulated keys and with clicks on controls that
 * GUIRecorder captured in the last frame, then check what the clicks did to the saved world data.
 * They cover research, ages, the dev tools, item rules, reloading the world save, and blueprint
 * capture. Each test first notes the state it will change and restores it in finally; F7 switches
 * the city view, so a test presses it again at the end to leave the view the way it found it.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace ValheimAnno.Tests
{
    [Collection("game")]
    public class ToolTests
    {
        public ToolTests(GameFixture game) { }

        /// <summary>Clicks the first control drawn whose text starts with this (tooltips come later).</summary>
        static void Click(string text) => GameFixture.Click(GUIRecorder.LastFrame.First(r => r.Text.TrimStart().StartsWith(text)).Rect);

        [Fact]
        public void ResearchingInThePanelSpendsKnowledgeAndUnlocksTheScoutsLodge()
        {
            bool active = AnnoMode.Active;
            WorldSave d = AnnoWorld.Data;
            float knowledge = d.Knowledge, total = d.KnowledgeTotal;
            BDef lodge = Defs.Get(BType.Spaeherhuette);
            Assert.False(Tech.Has("scouting"));
            Assert.False(Defs.Unlocked(lodge));
            // F7 switches the city view, so it is pressed only when the view is not already on.
            if (!active) GameFixture.Key(Key.F7);
            try
            {
                // K opens the research panel here, and the K press in the finally block closes it
                // again.
                GameFixture.Key(Key.K);
                // The two trailing spaces keep this prefix from also matching longer row labels
                // such as "Row II", because Click takes the first control whose text starts with
                // the string.
                Click("Row I  ");
                Assert.Contains(GameFixture.Screen(), t => t.Contains("Open for research"));
                // Without the knowledge a card refuses and spends nothing.
                d.Knowledge = 0f;
                Click("Scouting");
                Assert.False(Tech.Has("scouting"));
                Assert.Equal(0f, d.Knowledge);

                // With 30 knowledge added to an empty pool, the 10 left afterwards means the card
                // took 20.
                Tech.AddKnowledge(30f);
                Click("Scouting");
                Assert.True(Tech.Has("scouting"));
                Assert.Equal(10f, d.Knowledge, 3);
                Assert.True(Defs.Unlocked(lodge));
                Assert.Contains("Researched", GameFixture.Screen());
            }
            finally
            {
                // The tech, both knowledge counters and the save file are all put back, because
                // the research and AddKnowledge changed them in the shared world data.
                d.Techs.Remove("scouting");
                d.Knowledge = knowledge; d.KnowledgeTotal = total;
                AnnoWorld.Save();
                GameFixture.Key(Key.K);
                if (!active) GameFixture.Key(Key.F7);
            }
        }

        [Fact]
        public void TheAgeOpensTheNextRowAndItsBuildings()
        {
            int age = Ages.Override;
            // This building has tier 1 and no tech of its own, so only the age decides whether it
            // is unlocked.
            BDef later = Defs.All.First(b => b.Tier == 1 && b.Tech == null);
            try
            {
                // Age 0 keeps the tier 1 building locked, and a tech card reports that it is
                // waiting for the next age.
                Ages.Override = 0;
                Assert.False(Defs.Unlocked(later));
                Assert.Equal("Unlocks after Eikthyr", Tech.Blocker(Tech.Get("sharpaxes")));
                // Age 1 unlocks the building and opens row 2 but not row 3.
                Ages.Override = 1;
                Assert.True(Defs.Unlocked(later));
                Assert.True(Tech.RowOpen(2));
                Assert.False(Tech.RowOpen(3));
            }
            finally { Ages.Override = age; }
        }

        [Fact]
        public void F8OpensTheDevToolsWhoseFreeConstructionBoxSwitchesFreeBuild()
        {
            bool on = Plugin.DevToolsOn.Value, free = DevTools.FreeBuild;
            try
            {
                // With the module off, F8 does nothing.
                Plugin.DevToolsOn.Value = false;
                // With DevToolsOn false, the F8 press must leave the panel closed.
                GameFixture.Key(Key.F8);
                Assert.False(DevTools.Open);

                Plugin.DevToolsOn.Value = true;
                GameFixture.Key(Key.F8);
                Assert.True(DevTools.Open);
                Assert.Contains("Dev Tools (F8)", GameFixture.Screen());
                // Each click on the box flips FreeBuild, so two clicks bring it back to its
                // starting value.
                Click("Free construction");
                Assert.NotEqual(free, DevTools.FreeBuild);
                Click("Free construction");
                Assert.Equal(free, DevTools.FreeBuild);
                GameFixture.Key(Key.F8);
                Assert.False(DevTools.Open);
                Assert.DoesNotContain("Dev Tools (F8)", GameFixture.Screen());
            }
            finally
            {
                // The panel is forced shut and both switches reset in case an assertion failed
                // while the panel was open.
                DevTools.Open = false;
                DevTools.FreeBuild = free;
                Plugin.DevToolsOn.Value = on;
            }
        }

        [Fact]
        public void LOnAHoveredItemCyclesItsRuleWhichDecidesWhatGoesToTheWarehouse()
        {
            Player p = Player.m_localPlayer;
            Inventory inv = p.GetInventory();
            GameObject prefab = ObjectDB.instance.GetItemPrefab("Resin");
            // Resin clones the prefab's item data and sets its drop prefab and stack, giving a
            // stack of n that can be added to the inventory.
            ItemDrop.ItemData Resin(int n)
            {
                ItemDrop.ItemData it = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                it.m_dropPrefab = prefab; it.m_stack = n;
                return it;
            }
            string name = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            int had = inv.CountItems(name);
            bool active = AnnoMode.Active;
            // The rule cycle below starts from Auto, so the test needs that as its starting rule.
            Assert.Equal(ItemRules.Auto, ItemRules.Get("Resin"));
            // These 5 are added before the city view is entered, so they count as what the Viking
            // brought.
            Assert.True(inv.AddItem(Resin(5)));
            // Delivery is held off for 60 seconds so the Resin stays in the inventory during the
            // checks; PauseDelivery(0f) in finally ends the pause.
            PlayerWorker.PauseDelivery(60f);
            // Entering the city view notes what the Viking brings; what he gathers later is extra.
            if (active) GameFixture.Key(Key.F7);
            GameFixture.Key(Key.F7);
            try
            {
                // These 3 are added after the view is entered, so they are the extra amount.
                Assert.True(inv.AddItem(Resin(3)));
                int have = inv.CountItems(name);
                InventoryGui.instance.Show(null);
                // One frame lets the opened inventory lay out its grid before an item in it is
                // hovered.
                GameFixture.Frames(1);
                ItemDrop.ItemData item = inv.GetAllItems().First(i => i.m_shared.m_name == name);
                InventoryGui.instance.m_playerGrid.SetHovered(item.m_gridPos.x, item.m_gridPos.y);

                // From Auto the first L gives Keep, which is saved in the player's custom data as
                // "Resin=1" and lets no Resin go to the warehouse.
                GameFixture.Key(Key.L);
                Assert.Equal(ItemRules.Keep, ItemRules.Get("Resin"));
                Assert.Equal("Resin=1", p.m_customData["ValheimCityBuilder.ItemRules"]);
                Assert.Equal(0, ItemRules.Deliverable("Resin", have));

                // The second L gives Store, which lets the whole count go.
                GameFixture.Key(Key.L);
                Assert.Equal(ItemRules.Store, ItemRules.Get("Resin"));
                Assert.Equal(have, ItemRules.Deliverable("Resin", have));

                // The third L returns to Auto, which removes the custom data entry and lets only
                // the 3 gathered after entering the view go.
                GameFixture.Key(Key.L);
                Assert.Equal(ItemRules.Auto, ItemRules.Get("Resin"));
                Assert.False(p.m_customData.ContainsKey("ValheimCityBuilder.ItemRules"));
                Assert.Equal(3, ItemRules.Deliverable("Resin", have));
            }
            finally
            {
                while (ItemRules.Get("Resin") != ItemRules.Auto) ItemRules.Cycle("Resin");
                InventoryGui.instance.Hide();
                // Only the Resin above the starting count is removed, so the player keeps the
                // stack they had before the test.
                inv.RemoveItem(name, inv.CountItems(name) - had);
                // This press leaves the city view, and the next one enters it again only if it was
                // on when the test began.
                GameFixture.Key(Key.F7);
                if (active) GameFixture.Key(Key.F7);
                PlayerWorker.PauseDelivery(0f);
            }
        }

        [Fact]
        public void TheWorldSaveIsReadBackWhenTheWorldLoads()
        {
            WorldSave before = AnnoWorld.Data;
            string colony = before.ColonyName;
            try
            {
                before.ColonyName = "Saved Town";
                before.Trophies.Add("TrophyDeer");
                AnnoWorld.Save();
                Assert.True(File.Exists(AnnoWorld.BasePath + ".json"));
                // OnWorld loads the data again from disk and must put a new WorldSave in place, so
                // each later check compares a value read back from the file with the value that
                // was saved.
                AnnoWorld.OnWorld(GameWorld.World);
                Assert.NotSame(before, AnnoWorld.Data);
                Assert.Equal("Saved Town", AnnoWorld.Data.ColonyName);
                Assert.Equal(before.Trophies, AnnoWorld.Data.Trophies);
                Assert.Equal(before.Techs, AnnoWorld.Data.Techs);
                Assert.Equal(before.Knowledge, AnnoWorld.Data.Knowledge);
            }
            finally
            {
                // The cleanup changes the newly loaded Data, since that is the object the rest of
                // the collection will use.
                AnnoWorld.Data.ColonyName = colony;
                AnnoWorld.Data.Trophies.Remove("TrophyDeer");
                AnnoWorld.Save();
            }
        }

        [Fact]
        public void ACapturedBlueprintLoadsBackWithTheSamePiecesInPlace()
        {
            Vector3 c = new Vector3(-35f, 0f, 20f);
            c.y = AnnoWorld.Height(c);
            Quaternion turned = Quaternion.Euler(0f, 90f, 0f);
            // A floor is placed 1 m left of the centre, and a wall turned 90 degrees is placed 1 m
            // right and 1 m up.
            GameObject floor = Object.Instantiate(ZNetScene.instance.GetPrefab("wood_floor"), c + new Vector3(-1f, 0f, 0.5f), Quaternion.identity);
            GameObject wall = Object.Instantiate(ZNetScene.instance.GetPrefab("woodwall"), c + new Vector3(1f, 1f, -0.5f), turned);
            string file = null;
            try
            {
                // Capture takes the pieces within 3 m of the centre and returns the path of the
                // file it wrote, or null.
                file = Imports.Capture(c, 3f, "ttools capture");
                Assert.NotNull(file);
                // Reload rereads the import list so the new file appears as an ImportedBP with a
                // matching Stem.
                Imports.Reload();
                ImportedBP ib = Imports.All.Single(b => b.Stem == "ttools capture");
                Blueprint bp = ib.BP;
                // Exactly two parts means nothing else within the capture radius was picked up.
                Assert.Equal(2, bp.Parts.Count);
                BPPart f = bp.Parts.Single(q => q.Prefab == "wood_floor"), w = bp.Parts.Single(q => q.Prefab == "woodwall");
                // Centred on the pieces with the base 0.12 below the floor: the same layout, moved.
                Assert.True((f.Pos - new Vector3(-1f, 0.12f, 0.5f)).magnitude < 1e-3f);
                Assert.True((w.Pos - new Vector3(1f, 1.12f, -0.5f)).magnitude < 1e-3f);
                // The wall's rotation must survive the capture within a tenth of a degree.
                Assert.True(Quaternion.Angle(turned, w.Rot) < 0.1f);
                // A half width of 2 matches the pieces' offsets of 1 m on either side of the
                // centre plus their own size.
                Assert.Equal(2f, bp.HalfW, 3);
            }
            finally
            {
                ZNetScene.instance.Destroy(floor);
                ZNetScene.instance.Destroy(wall);
                // The capture file is deleted and the list reloaded, so the blueprint does not
                // stay behind for other tests.
                if (file != null) File.Delete(file);
                Imports.Reload();
            }
        }
    }
}
