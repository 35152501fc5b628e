/*
 * Checks world rules away from combat: migrating to another terrain style, the terrain chooser for
 * new worlds in the settings window, whether a clan at war will take a peace offer, and a scout's
 * state at home. Each test saves what it changes, such as the style, a config value, the mouse
 * position, dev switches or roster ZDOs, and puts it back in finally for the tests that run after
 * it on the same game.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace ValheimAnno.Tests
{
    [Collection("game")]
    public class RulesTests
    {
        public RulesTests(GameFixture game) { }

        [Fact]
        public void MigrationRefusesFlatAndTheCurrentStyleButMakesAGentleWorldHilly()
        {
            TerrainStyle was = Flat.Style;
            // Reads Migration's private static field "file" through Harmony's Traverse, to find
            // where the migration plan is written and to delete it afterwards.
            string plan = Traverse.Create(typeof(Migration)).Field<string>("file").Value;
            Assert.NotNull(plan);
            try
            {
                Flat.Style = TerrainStyle.Gentle;
                Assert.True(Migration.CanMigrate);
                // With Gentle as the current style, both Flat and Gentle are refused as targets.
                Assert.Equal("Pick a hillier style", Migration.Migrate(TerrainStyle.Flat));
                Assert.Equal("Pick a hillier style", Migration.Migrate(TerrainStyle.Gentle));
                // The plain style is the target the settings offer: the plan is written.
                Assert.Null(Migration.Migrate(TerrainStyle.Valheim));
                // A successful Migrate writes a plan file that names the target style.
                Assert.Contains("to=Valheim", File.ReadAllText(plan));
            }
            finally
            {
                Flat.Style = was;
                File.Delete(plan);
            }
        }

        [Fact]
        public void TheNewWorldsChooserStoresThePickedStyle()
        {
            bool active = AnnoMode.Active;
            TerrainStyle was = Plugin.NewWorldTerrain.Value;
            Vector2 mouse = Mouse.current.position.ReadValue();
            // F7 is pressed only when Anno mode was off, and the finally block presses it again so
            // the mode ends up as it was.
            if (!active) GameFixture.Key(Key.F7);
            try
            {
                // Starts from Valheim so that clicking Gentle is a visible change.
                Plugin.NewWorldTerrain.Value = TerrainStyle.Valheim;
                AnnoMode.Instance.RemoteSettings(true);
                GameFixture.Frames(2);
                // Takes the screen rectangle of the last "Gentle" control drawn in the recorded
                // GUI frame.
                Rect b = GUIRecorder.LastFrame.Last(r => r.Text == "Gentle").Rect;
                // GUI rectangles count y from the top of the screen, and the input system counts
                // from the bottom, hence Screen.height minus y.
                Mouse.current.SetPosition(new Vector2(b.center.x, Screen.height - b.center.y));
                // Press and release each get their own frame, so the GUI sees a full click.
                Mouse.current.SetButton(0, true); GameFixture.Frames(1);
                Mouse.current.SetButton(0, false); GameFixture.Frames(1);
                Assert.Equal(TerrainStyle.Gentle, Plugin.NewWorldTerrain.Value);
            }
            finally
            {
                AnnoMode.Instance.RemoteSettings(false);
                Plugin.NewWorldTerrain.Value = was;
                Mouse.current.SetPosition(mouse);
                if (!active) GameFixture.Key(Key.F7);
            }
        }

        [Fact]
        public void AClanThatWantsBloodMakesPeaceOnlyOnceItIsWeakerThanHome()
        {
            // A soldier ZDO in the roster gives HomePower something to count; the test then needs
            // home power to be at least 12.
            ZDO soldier = ZDOMan.instance.CreateNewZDO(Vector3.zero, 0);
            Roster.SoldierZdos.Add(soldier);
            bool free = DevTools.FreeBuild;
            try
            {
                DevTools.FreeBuild = true;
                float home = Expeditions.HomePower();
                Assert.True(home >= 12f);
                SiteData Clan(int vikings) => new SiteData
                {
                    Id = 990000 + vikings, Kind = Sites.Clan, Name = "Test clan", Status = Sites.StWar, Relation = -90f,
                    Garrison = { new KV { K = "AnnoViking", V = vikings } },
                };
                // Sized against home power: with home at 12, (int)(12 × 1.3 / 12) + 1 gives 2
                // vikings.
                var strong = Clan((int)(home * 1.3f / 12f) + 1);
                Assert.Equal("They want blood – weaken them first", Sites.OfferPeace(strong));
                Assert.Equal(Sites.StWar, strong.Status);
                var weak = Clan(1);
                Assert.Null(Sites.OfferPeace(weak));
                // A one-viking clan accepts the peace offer, and its status becomes neutral.
                Assert.Equal(Sites.StNeutral, weak.Status);
            }
            finally
            {
                DevTools.FreeBuild = free;
                Roster.SoldierZdos.Remove(soldier);
                ZDOMan.instance.DestroyZDO(soldier);
            }
        }

        [Fact]
        public void AScoutAtHomeWaitsOnlyNearItsLodge()
        {
            Vector3 lodge = AnnoWorld.Home;
            // A bare ZDO 50 m east of the home, standing in for a scout that belongs to no real
            // lodge.
            ZDO z = ZDOMan.instance.CreateNewZDO(lodge + new Vector3(50f, 0f, 0f), 0);
            try
            {
                z.Set("anno_hbid", -424242);
                z.Set(Scout.ModeKey, Scout.Home);
                // The last target lies where the scout stands: far from the lodge it still walks home.
                z.Set(Scout.TxKey, z.GetPosition().x); z.Set(Scout.TzKey, z.GetPosition().z);
                Assert.Equal("returning home", Scout.StateOf(z));
                // Beside the lodge it waits, however far the last target was.
                z.SetPosition(lodge + new Vector3(3f, 0f, 0f));
                // The target is now 300 m away, but standing 3 m from the lodge is enough for it
                // to wait.
                z.Set(Scout.TxKey, lodge.x + 300f);
                Assert.Equal("waiting at the lodge", Scout.StateOf(z));
            }
            finally { ZDOMan.instance.DestroyZDO(z); }
        }
    }
}
