/*
 * Checks the plugin's startup and the F7 toggle. The first test confirms that the city components
 * are attached, that settings go to the city builder's config file and not to a file under the
 * plugin's own GUID, that a GameCamera.LateUpdate postfix is owned by the plugin, and that the
 * player holds a hammer and an axe as the current weapon.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine.InputSystem;
using Xunit;

namespace ValheimAnno.Tests
{
    [Collection("game")]
    public class StartTests
    {
        /// <summary>
        /// Kept for its Root, the game folder in which the config file is looked up.
        /// </summary>
        readonly GameFixture game;
        public StartTests(GameFixture game) { this.game = game; }

        [Fact]
        public void BothPluginsStartTheCityHalfWithItsSettingsAndPatches()
        {
            Assert.True(Plugin.CityMod);
            // Gets the live plugin instance through BepInEx's Chainloader by its GUID.
            var plugin = (Plugin)Chainloader.PluginInfos[Plugin.Guid].Instance;
            Assert.NotNull(plugin.GetComponent<AnnoMode>());
            Assert.NotNull(plugin.GetComponent<DevTools>());

            // Every setting is kept in the city builder's config file, under its German keys.
            string cfg = File.ReadAllText(Path.Combine(game.Root, "BepInEx", "config", Plugin.CityGuid + ".cfg"));
            Assert.Contains("[Steuerung]", cfg);
            Assert.Contains("AnnoAnsicht = F7", cfg);
            Assert.False(File.Exists(Path.Combine(game.Root, "BepInEx", "config", Plugin.Guid + ".cfg")));

            var info = Harmony.GetPatchInfo(AccessTools.Method(typeof(GameCamera), "LateUpdate"));
            // A postfix owned by Plugin.Guid shows that this plugin's Harmony instance patched the
            // camera.
            Assert.Contains(info.Postfixes, p => p.owner == Plugin.Guid);

            // The city half hands the Viking its starter kit and equips the axe.
            Assert.Equal(1, Player.m_localPlayer.GetInventory().CountItems("Hammer"));
            Assert.Equal(Skills.SkillType.Axes, Player.m_localPlayer.GetCurrentWeapon().m_shared.m_skillType);
        }

        [Fact]
        public void F7InARunningWorldTurnsOnTheCityView()
        {
            bool was = AnnoMode.Active;
            // Pressing F7 twice must flip the view and then restore its original state, so the
            // test works whether the view starts on or off.
            GameFixture.Key(Key.F7);
            Assert.NotEqual(was, AnnoMode.Active);
            GameFixture.Key(Key.F7);
            Assert.Equal(was, AnnoMode.Active);
        }
    }
}
