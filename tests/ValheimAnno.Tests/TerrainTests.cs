/*
 * These tests run against the live game world shared by the "game" collection fixture and check
 * the plugin's terrain changes: reshaped generator heights, the raised level-edit limit, stored
 * holes and painted biomes. Each test picks ground near the local player through Spot, changes the
 * world inside try, and undoes the change in finally, so later tests in the collection find the
 * terrain as it was. The height test compares the generator's unpatched GetBiomeHeight, copied by
 * a Harmony reverse patch, with the patched call at the same point.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ValheimAnno.Tests
{
    /// <summary>
    /// Tests in one xUnit collection share one GameFixture and run one after another, which these
    /// need because they all change the same world.
    /// </summary>
    [Collection("game")]
    public class TerrainTests
    {
        /// <summary>
        /// The fixture is taken only so xUnit supplies the shared game; the constructor does not
        /// use it.
        /// </summary>
        public TerrainTests(GameFixture game) { }

        // Harmony fills this with the generator's own GetBiomeHeight, without the plugin's postfix.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static float PlainBiomeHeight(WorldGenerator wg, Heightmap.Biome b, float x, float z, out Color mask, bool pre)
            => throw new NotImplementedException();

        /// <summary>A ground point at an offset from the Viking, on whole metres so it is a heightmap vertex.</summary>
        static Vector3 Spot(float dx, float dz)
        {
            Vector3 p = Player.m_localPlayer.transform.position + new Vector3(dx, 0f, dz);
            // Rounding both axes to whole metres puts the point on a heightmap vertex, so a later
            // read returns exactly the height an edit set there.
            p = new Vector3(Mathf.Round(p.x), 0f, Mathf.Round(p.z));
            // GetHeight writes the ground height into p.y, and the test fails here if no heightmap
            // is loaded under the point.
            Assert.True(Heightmap.GetHeight(p, out p.y));
            return p;
        }

        [Fact]
        public void TheGentleWorldSquashesTheGeneratorsHills()
        {
            Assert.Equal(TerrainStyle.Gentle, Flat.Style);
            var orig = AccessTools.Method(typeof(WorldGenerator), "GetBiomeHeight");
            // This must run before PlainBiomeHeight is called below; until it has run, that method
            // only throws.
            Harmony.ReversePatch(orig, new HarmonyMethod(typeof(TerrainTests), nameof(PlainBiomeHeight)));
            var wg = WorldGenerator.instance;
            float f = Flat.FactorOf(Plugin.GentleFactor.Value), range = Flat.RangeOf(Plugin.FlatRange.Value);
            int hills = 0, sea = 0;
            // The sample grid runs from -3000 to 3000 in 250 m steps on each axis, which gives 25
            // by 25, or 625, sample points.
            for (float x = -3000f; x <= 3000f; x += 250f)
                for (float z = -3000f; z <= 3000f; z += 250f)
                {
                    var b = wg.GetBiome(x, z);
                    float plain = PlainBiomeHeight(wg, b, x, z, out _, false);
                    float shaped = wg.GetBiomeHeight(b, x, z, out _);
                    // Any point whose unpatched height is above 45 m must come out at least 5 m
                    // lower after the patch.
                    if (plain > 45f) { hills++; Assert.True(shaped < plain - 5f, $"{b} {x},{z}: {shaped} vs {plain}"); }
                    // At or below water level the patch must leave the height exactly unchanged.
                    if (plain <= WorldGenerator.waterLevel) { sea++; Assert.Equal(plain, shaped); }
                    // Every sample must match Flat.Squash to 3 decimals, so the patched generator
                    // is held to that function.
                    Assert.Equal(Flat.Squash(plain, f, range), shaped, 3);
                }
            // Requiring both counts above zero makes sure the grid reached hills and sea, so the
            // two checks above were not skipped.
            Assert.True(hills > 0 && sea > 0, $"hills {hills}, sea {sea}");
        }

        [Fact]
        public void ALevelEditOf12MetresIsNoLongerClampedAt8()
        {
            Vector3 p = Spot(128f, 128f);
            float ground = p.y;
            TerrainComp tc = Heightmap.FindHeightmap(p).GetAndCreateTerrainCompiler();
            Assert.NotNull(tc);
            // One vertex, as the hoe's level op would set it.
            var op = new TerrainOp.Settings { m_level = true, m_levelRadius = 0.5f, m_paintCleared = false };
            try
            {
                // The target is 12 m above the ground, which is more than the 8 m the test's name
                // says used to be the limit.
                tc.DoOperation(p + Vector3.up * 12f, op);
                Assert.True(Heightmap.GetHeight(p, out float h));
                Assert.Equal(ground + 12f, h, 2);

                // Aiming 50 m past TerrainLimit.Max checks that the edit stops exactly at ground
                // plus Max.
                tc.DoOperation(p + Vector3.up * (TerrainLimit.Max + 50f), op);
                Assert.True(Heightmap.GetHeight(p, out h));
                Assert.Equal(ground + TerrainLimit.Max, h, 2);
            }
            finally { tc.DoOperation(new Vector3(p.x, ground, p.z), op); }
            Assert.True(Heightmap.GetHeight(p, out float back));
            Assert.Equal(ground, back, 3);
        }

        [Fact]
        public void AHoleIsKeptWithItsZoneAndCutAgainOnEveryRebuild()
        {
            Vector3 p = Spot(-128f, 128f);
            // Ground counts only ray hits on a Heightmap collider in the terrain layer, cast 40 m
            // down from 20 m above the point.
            bool Ground() => Physics.Raycast(p + Vector3.up * 20f, Vector3.down, out RaycastHit hit, 40f, LayerMask.GetMask("terrain"))
                             && hit.collider.GetComponent<Heightmap>() != null;
            Assert.True(Ground());
            // The hole is a 4 by 4 m square centred on the point, with its corners listed in order
            // around the edge.
            var quad = new[] { new Vector2(p.x - 2f, p.z - 2f), new Vector2(p.x + 2f, p.z - 2f), new Vector2(p.x + 2f, p.z + 2f), new Vector2(p.x - 2f, p.z + 2f) };
            try
            {
                TerrainHoles.Store("tterrain", new List<Vector2[]> { quad }, null);
                // The polygon must appear in the data of the zone that holds the point, stored
                // under TerrainHoles.Key and tagged with its name followed by "~".
                Assert.Contains("tterrain~", Rivers.Get(ZoneSystem.GetZone(p), TerrainHoles.Key));
                Assert.False(Ground());
                // Rebuilding every heightmap checks that the hole is cut again from the stored
                // zone data rather than lost.
                Heightmap.ForceGenerateAll();
                Assert.False(Ground());
            }
            finally { TerrainHoles.Store("tterrain", null, null); }
            Assert.True(Ground());
        }

        [Fact]
        public void PaintingABiomeChangesTheGeneratorsBiomeThere()
        {
            Vector3 p = Spot(128f, -128f);
            var vanilla = WorldGenerator.instance.GetBiome(p);
            Assert.NotEqual(Heightmap.Biome.Ocean, vanilla);
            // Swamp is used where the generator already says Plains, so the painted biome always
            // differs from the original one.
            var paint = vanilla == Heightmap.Biome.Plains ? Heightmap.Biome.Swamp : Heightmap.Biome.Plains;
            int cx = BiomePaint.CellOf(p.x), cz = BiomePaint.CellOf(p.z);
            // The key covers the 3 by 3 block of cells around the point's cell and uses the next
            // sequence number.
            string key = BiomePaint.MakeKey(BiomePaint.Seq + 1, paint, cx - 1, cz - 1, cx + 1, cz + 1);
            try
            {
                // The first array holds keys to add and the second keys to remove, so the finally
                // block below swaps them to take the paint off.
                BiomePaint.SetKeys(new[] { key }, new string[0]);
                Assert.Equal(paint, WorldGenerator.instance.GetBiome(p.x, p.z));
                Assert.Equal(paint, Heightmap.FindBiome(p));
                // Original must still report the unpainted biome while the paint is in place.
                Assert.Equal(vanilla, BiomePaint.Original(p));
            }
            finally { BiomePaint.SetKeys(new string[0], new[] { key }); }
            Assert.Equal(vanilla, WorldGenerator.instance.GetBiome(p));
            Assert.Equal(vanilla, Heightmap.FindBiome(p));
        }
    }
}
