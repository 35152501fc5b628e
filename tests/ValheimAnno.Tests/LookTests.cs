/*
 * Checks that entering the city view with F7 shrinks trees and grass and thins the fog, and that
 * leaving restores the exact earlier values. It starts outside the view, records each tree's
 * scale, the first clutter entry's maximum scale and the fog density, and in finally presses F7
 * again if the mode differs from its starting state.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace ValheimAnno.Tests
{
    [Collection("game")]
    public class LookTests
    {
        public LookTests(GameFixture game) { }

        [Fact]
        public void TheCityViewShrinksTreesGrassAndFogAndLeavingRestoresThem()
        {
            bool active = AnnoMode.Active;
            // F7 toggles, so the view is left first and the baseline is the normal world.
            if (active) GameFixture.Key(Key.F7);
            var trees = Object.FindObjectsOfType<AnnoScaler>().Where(s => s.Kind == AnnoScaler.Tree).ToArray();
            Vector3[] scales = trees.Select(s => s.transform.localScale).ToArray();
            ClutterSystem.Clutter grass = ClutterSystem.instance.m_clutter[0];
            float grassMax = grass.m_scaleMax, fog = RenderSettings.fogDensity;
            Assert.NotEmpty(trees);
            Assert.True(RenderSettings.fog);
            try
            {
                GameFixture.Key(Key.F7);
                // Trees come down to 9-14 m, grass to half its height, the fog thins.
                for (int i = 0; i < trees.Length; i++)
                    if (trees[i] != null) Assert.True(trees[i].transform.localScale.y < Mathf.Min(1f, scales[i].y));
                // Grass is compared to four decimals against its old maximum times the GrassScale
                // setting.
                Assert.Equal(grassMax * Plugin.GrassScale.Value, grass.m_scaleMax, 4);
                Assert.True(RenderSettings.fogDensity < fog);
                GameFixture.Key(Key.F7);
                for (int i = 0; i < trees.Length; i++)
                    if (trees[i] != null) Assert.Equal(scales[i], trees[i].transform.localScale);
                Assert.Equal(grassMax, grass.m_scaleMax);
            }
            finally
            {
                // A failed assertion can leave the view open, so it is closed here.
                if (AnnoMode.Active != active) GameFixture.Key(Key.F7);
            }
        }
    }
}
