/*
 * Tests the world map window, the cloud layer of the city view and the hiding of soldiers aboard
 * ships. Each test saves the fog setting and the view mode, drives the game with keys, clicks
 * found in the recorded GUI controls and frame steps, and restores its state in finally. The map
 * test samples the baked texture and compares fogged and bare pixels against Fog.Explored and the
 * generator's heights. The soldier test drives a spawned viking only through his ZDO's aboard mark
 * and position.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace ValheimAnno.Tests
{
    /// <summary>The world map window, the cloud layer of the city view and soldiers carried by ship.</summary>
    [Collection("game")]
    public class MapTests
    {
        public MapTests(GameFixture game) { }

        /// <summary>
        /// Clicks the middle of the first control in the last frame that matches the predicate.
        /// </summary>
        static void Click(Func<GUIRecord, bool> which) => GameFixture.Click(GUIRecorder.LastFrame.First(which).Rect);

        [Fact]
        public void TheMapButtonShowsTheLandAroundHomeBakedFromTheGeneratorWithCloudsOverUnexploredLand()
        {
            bool active = AnnoMode.Active, fog = Plugin.FogOn.Value;
            Plugin.FogOn.Value = true;
            if (!active) GameFixture.Key(Key.F7);
            try
            {
                Click(r => r.Kind == "Button" && r.Text.Trim() == "Map");
                Assert.Contains("World Map", GameFixture.Screen());
                // The bake runs on a pool thread while frames go on; the detail layer is centred on home in 512 m steps.
                Vector3 home = AnnoWorld.Home;
                // Home is rounded to the nearest 512 m; for example x 700 gives 512 and z -300
                // gives -512.
                var centre = new Vector2(Mathf.Round(home.x / 512f) * 512f, Mathf.Round(home.z / 512f) * 512f);
                var sw = Stopwatch.StartNew();
                // Polls for up to 120 s of wall time, sleeping 5 ms a frame so the pool thread can
                // bake.
                while ((WorldMap.Origin != centre || WorldMap.TexO == null) && sw.Elapsed.TotalSeconds < 120) { GameFixture.Frames(1); Thread.Sleep(5); }
                Assert.Equal(centre, WorldMap.Origin);
                GameFixture.Frames(1);
                // Overview and detail layer are drawn over the map's frame (the window's own textures are named).
                Assert.Equal(2, GUIRecorder.LastFrame.Count(r => r.Kind == "Texture" && r.Text == "" && r.Rect.width > 300f));

                // The texture has 512 pixels a side at 10 m each, covering 5120 m, so the corner
                // is 2560 m from the origin.
                const int n = 512;
                float x0 = WorldMap.Origin.x - 2560f, z0 = WorldMap.Origin.y - 2560f;
                // Pixel i is column i % n and row i / n, taken at the cell centre; i=513 gives
                // x0+15, z0+15.
                Vector3 At(int i) => new Vector3(x0 + (i % n + 0.5f) * 10f, 0f, z0 + (i / n + 0.5f) * 10f);
                // Every eighth pixel on both axes: k runs over 64×64, and k=65 gives row 8, column
                // 8, index 8*512+8=4104.
                var samples = Enumerable.Range(0, n / 8 * n / 8).Select(k => k / (n / 8) * 8 * n + k % (n / 8) * 8).ToList();
                Color32[] fogged = WorldMap.Tex.GetPixels32();
                var unexplored = samples.Where(i => !Fog.Explored(At(i))).ToList();
                // Uses the same row-major indexing as At.
                int homePx = Mathf.FloorToInt((home.z - z0) / 10f) * n + Mathf.FloorToInt((home.x - x0) / 10f);
                Assert.True(Fog.Explored(home));

                // With the fog off the map is repainted at once, every pixel bare.
                Plugin.FogOn.Value = false;
                GameFixture.Frames(1);
                Color32[] bare = WorldMap.Tex.GetPixels32();
                // Home is explored, so its pixel is the same with or without the fog.
                Assert.Equal(bare[homePx], fogged[homePx]);
                Assert.NotEmpty(unexplored);
                var cloud = new Color32(226, 230, 236, 255);
                foreach (int i in unexplored)
                {
                    // A clouded pixel is 80% cloud colour and 20% bare colour, and each channel
                    // may differ by 2 for rounding.
                    Color32 want = Color32.Lerp(cloud, bare[i], 0.2f), got = fogged[i];
                    Assert.True(Math.Abs(want.r - got.r) <= 2 && Math.Abs(want.g - got.g) <= 2 && Math.Abs(want.b - got.b) <= 2,
                        "unexplored pixel " + i + " is " + got + ", not clouded " + want);
                }

                // Sea (below the water by the generator) is blue, land is not.
                WorldGenerator wg = WorldGenerator.instance;
                float water = AnnoWorld.Water;
                int sea = 0, land = 0;
                foreach (int i in samples)
                {
                    Vector3 p = At(i);
                    float h = wg.GetHeight(p.x, p.z);
                    // Blueness is the blue channel minus the red one.
                    int blue = bare[i].b - bare[i].r;
                    // The band from 1 m below the water to 2 m above it is skipped, because shore
                    // pixels may be either colour.
                    if (h < water - 1f) { sea++; Assert.True(blue > 80, "sea pixel " + i + " is " + bare[i]); }
                    else if (h > water + 2f) { land++; Assert.True(blue < 40, "land pixel " + i + " is " + bare[i]); }
                }
                // Makes sure both classes were actually sampled.
                Assert.True(sea > 0 && land > 0, sea + " sea and " + land + " land pixels");

                // The window's close button (its cross) closes the map.
                Rect title = GUIRecorder.LastFrame.First(r => r.Text == "World Map").Rect;
                // The cross lies to the right of the title's centre and within 30 px of it
                // vertically.
                Click(r => r.Text == "UI.Cross" && r.Rect.x > title.center.x && Math.Abs(r.Rect.center.y - title.center.y) < 30f);
                Assert.DoesNotContain("World Map", GameFixture.Screen());
            }
            finally
            {
                Plugin.FogOn.Value = fog;
                // Closes the map window in case the cross click did not run.
                AnnoMode.Instance.RemoteWorldUi("close", 0);
                if (!active) GameFixture.Key(Key.F7);
            }
        }

        [Fact]
        public void TheCloudLayerCoversUnexploredLandInTheCityViewOnlyWithTheFogOnOutsideTheCreator()
        {
            bool active = AnnoMode.Active, fog = Plugin.FogOn.Value;
            // The layer is centred on home, so home must be set.
            Assert.True(AnnoWorld.Data.HomeSet);
            Plugin.FogOn.Value = true;
            if (active) GameFixture.Key(Key.F7);
            try
            {
                Assert.Null(GameObject.Find("AnnoFogLayer"));
                GameFixture.Key(Key.F7);
                // 35 frames are longer than one second at 1/30 s a frame, so at least one repaint
                // has happened.
                GameFixture.Frames(35);                     // repainted at most once a second
                GameObject layer = GameObject.Find("AnnoFogLayer");
                Assert.NotNull(layer);
                var tex = (Texture2D)layer.GetComponent<MeshRenderer>().sharedMaterial.mainTexture;

                // One pixel per 8 m cell over 2048 m around home: an unexplored one is cloud until revealed.
                float x0 = Mathf.Round(AnnoWorld.Data.HomeX / 256f) * 256f - 1024f, z0 = Mathf.Round(AnnoWorld.Data.HomeZ / 256f) * 256f - 1024f;
                // The layer has 256 pixels of 8 m, covering 2048 m, with its corner 1024 m from
                // home rounded to 256 m. This finds the first unexplored pixel.
                int px = Enumerable.Range(0, 256 * 256).First(i => !Fog.Explored(x0 + (i % 256 + 0.5f) * 8f, z0 + (i / 256 + 0.5f) * 8f));
                Vector3 at = new Vector3(x0 + (px % 256 + 0.5f) * 8f, 0f, z0 + (px / 256 + 0.5f) * 8f);
                // An unexplored pixel has alpha 215 (cloud); a revealed one drops to 0.
                Assert.Equal(215, tex.GetPixels32()[px].a);
                int ver = Fog.Version;
                // A 12 m reveal at the pixel centre covers that cell and raises Fog.Version.
                Fog.Reveal(at, 12f);
                Assert.True(Fog.Version > ver);
                for (int f = 0; f < 60 && tex.GetPixels32()[px].a != 0; f++) GameFixture.Frames(1);
                Assert.Equal(0, tex.GetPixels32()[px].a);

                GameFixture.Key(Key.F6);
                Assert.True(AnnoMode.Creator);
                // The layer is hidden while the Creator is open.
                Assert.False(layer.activeSelf);
                GameFixture.Key(Key.F6);                    // leaves the Creator and the city view
                Assert.False(layer.activeSelf);
                GameFixture.Key(Key.F7);
                Assert.True(layer.activeSelf);
                // With the fog off, the layer hides within a frame.
                Plugin.FogOn.Value = false;
                GameFixture.Frames(1);
                Assert.False(layer.activeSelf);
            }
            finally
            {
                Plugin.FogOn.Value = fog;
                if (AnnoMode.Creator) GameFixture.Key(Key.F6);
                if (AnnoMode.Active != active) GameFixture.Key(Key.F7);
            }
        }

        [Fact]
        public void ASoldierAboardStaysHiddenWhileHisRecordSaysSoAndComesBackWhereItPutsHim()
        {
            Vector3 at = Player.m_localPlayer.transform.position + new Vector3(-30f, 0f, -25f);
            // The viking is placed 0.3 m above the ground.
            at.y = Util.Ground(at) + 0.3f;
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("AnnoViking"), at, Quaternion.identity);
            ZNetView nv = go.GetComponent<ZNetView>();
            // A Soldier component is added so that the aboard handling applies.
            go.AddComponent<Soldier>();
            ZDO z = nv.GetZDO();
            try
            {
                GameFixture.Frames(2);
                Assert.True(go.activeSelf);
                Assert.False(Aboard.Is(nv));
                // Marked aboard, the soldier hides himself, and nothing brings him back while the mark stays.
                z.Set(Expeditions.AboardKey, true);
                // 15 frames give the soldier time to see the mark and hide.
                GameFixture.Frames(15);
                Assert.False(go.activeSelf);
                Assert.True(Aboard.Is(nv));

                // The mark cleared elsewhere: the tick shows him where his record stands.
                Vector3 ashore = at + new Vector3(6f, 0f, 0f);
                ashore.y = Util.Ground(ashore) + 0.3f;
                z.SetPosition(ashore);
                z.Set(Expeditions.AboardKey, false);
                // The soldier reappears at the position stored in his record, not where he was
                // hidden.
                for (int f = 0; f < 30 && !go.activeSelf; f++) GameFixture.Frames(1);
                Assert.True(go.activeSelf);
                Assert.False(Aboard.Is(nv));
                Assert.True(Vector3.Distance(go.transform.position, ashore) < 0.5f, "shown at " + go.transform.position + ", record at " + ashore);

                // Landing (as an expedition lands its company): Show brings him back at once.
                z.Set(Expeditions.AboardKey, true);
                GameFixture.Frames(2);
                Assert.False(go.activeSelf);
                z.Set(Expeditions.AboardKey, false);
                // Show brings him back in the same call without waiting for a tick, and he stays
                // shown after 15 frames.
                Aboard.Show(go);
                Assert.True(go.activeSelf);
                GameFixture.Frames(15);
                Assert.True(go.activeSelf);
            }
            finally
            {
                ZNetScene.instance.Destroy(go);
                // Lets the destroy go through before the next test.
                GameFixture.Frames(10);
            }
        }
    }
}
