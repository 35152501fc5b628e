/*
 * Tests of the Creator's path drawing, river, lake, hill and crater forms, copy and paste, and
 * house placement, each run on ground west of the origin. Open records which tool the Creator came
 * up with, and Close selects it again before switching off, so a test leaves the next visit as it
 * found it. Checks read the world directly: ground heights along lines, built water volumes under
 * a "CB_River" parent, vegetation offsets around a point, and network objects found by overlap.
 * Press and OnScreen move and click the Input System mouse at a world point seen through the main
 * camera. Every test ends by undoing its steps, checking that heights, water and objects come
 * back, and restoring any config it changed, some of them inside try/finally.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace ValheimAnno.Tests
{
    /// <summary>The Creator's water, forms, copy and house tools, driven through its own remote hooks (all west of the Viking).</summary>
    [Collection("game")]
    public class CreatorToolTests
    {
        public CreatorToolTests(GameFixture game) { }

        static string Cr(params string[] a) => AnnoMode.Instance.CrRemote(new[] { "cr" }.Concat(a).ToArray());
        static string Ed(params string[] a) => AnnoMode.Instance.RemoteEd(new[] { "ed" }.Concat(a).ToArray());
        // opens the Creator and gives the tool it opened with, which Close leaves it on again for the next visit
        static string Open() { Cr("on"); return Cr("state").Split(' ').First(w => w.StartsWith("ed=")).Substring(3); }
        static void Close(string ed) { Cr("tool", ed); Cr("off"); }
        /// <summary>
        /// Uses the invariant culture so a level is always sent as "-0.5", whatever the machine's
        /// decimal comma.
        /// </summary>
        static string S(float v) => v.ToString(CultureInfo.InvariantCulture);
        static float[] Heights(float x0, float z0, float dx, float dz, int n) =>
            Enumerable.Range(0, n).Select(i => Util.Ground(new Vector3(x0 + dx * i, 0, z0 + dz * i))).ToArray();
        // a water volume the rivers and lakes built (not the sea's) at p
        static bool BuiltWater(Vector3 p) =>
            Physics.OverlapSphere(p, 0.5f, -1, QueryTriggerInteraction.Collide)
                .Any(c => c.GetComponent<WaterVolume>() != null && c.transform.parent != null && c.transform.parent.name == "CB_River");
        // the trees, bushes and rocks within r of (x, z): prefab and offset from (x, z), one line each
        static List<string> Veg(float x, float z, float r) =>
            Physics.OverlapBox(new Vector3(x, Util.Ground(new Vector3(x, 0, z)), z), new Vector3(r, 90f, r), Quaternion.identity, -1, QueryTriggerInteraction.Collide)
                .Select(Roads.Vegetation).Where(g => g != null).Distinct()
                .Select(g => Util.PrefabName(g) + " " + (g.transform.position.x - x).ToString("F1") + " " + (g.transform.position.z - z).ToString("F1"))
                .OrderBy(s => s).ToList();

        // the left button held on a screen point for some frames (GUI rects count from the top)
        static void Press(Vector2 at, int frames)
        {
            // The pointer is moved a frame before the button goes down, so the press lands on the
            // new point.
            Mouse.current.SetPosition(at); GameFixture.Frames(1);
            Mouse.current.SetButton(0, true); GameFixture.Frames(frames);
            // Two frames after release let the tool finish handling the click.
            Mouse.current.SetButton(0, false); GameFixture.Frames(2);
        }
        /// <summary>
        /// Lifts p onto the ground, projects it through the main camera and drops the depth.
        /// </summary>
        static Vector2 OnScreen(Vector3 p) { p.y = Util.Ground(p); Vector3 s = Camera.main.WorldToScreenPoint(p); return new Vector2(s.x, s.y); }

        [Fact]
        public void APathDrawnWithTheToolCutsARampThroughAHillRaisedOnItStrokeByStroke()
        {
            bool adapt = Plugin.CrPathAdapt.Value;
            // Open's tool, the fence setting and the camera are saved so the finally block can
            // restore them even if an assert fails.
            string fence = Plugin.CrFence.Value, ed = Open();
            Vector3 focus = AnnoMode.Focus, mid = new Vector3(-180, 0, 160);
            float dist = AnnoMode.CamDist;
            try
            {
                Plugin.CrPathAdapt.Value = true;
                AnnoMode.RemoteCamera(mid, 40f, float.NaN);
                GameFixture.Frames(3);
                // The camera's right vector is flattened, so the path runs straight across the
                // screen.
                Vector3 along = Camera.main.transform.right;
                along.y = 0f; along.Normalize();
                // Takes 11 samples 2 m apart, from 10 m before mid to 10 m after it along the
                // path.
                float[] Path() => Enumerable.Range(0, 11).Select(i => Util.Ground(mid + along * (2 * i - 10))).ToArray();
                float[] before = Path();
                GameFixture.Click("Paths & roads"); GameFixture.Click("Dirt path");
                // Clicks at -10, 0 and 10 m along the line, and Enter then finishes the path.
                foreach (float s in new[] { -10f, 0f, 10f }) Press(OnScreen(mid + along * s), 1);
                GameFixture.Key(Key.Enter);
                GameFixture.Frames(15);
                float[] laid = Path();
                // 18 strokes of the 6 m brush on the path, each fitted a moment after it ends
                GameFixture.Click("Sculpt"); GameFixture.Click("Raise");
                float rose = 0f;
                // Each 9-frame press is followed by 15 frames for the fit. rose adds up only the
                // rise seen right after each press, before the fit cuts it down.
                for (int i = 0; i < 18; i++)
                {
                    float h = Util.Ground(mid);
                    Press(OnScreen(mid), 9);
                    rose += Util.Ground(mid) - h;
                    GameFixture.Frames(15);
                }
                Assert.True(rose > 6f, "the strokes raised the path by " + rose);
                float[] cut = Path();
                // A step of 0.8 m over 2 m is the steepest this walkable ramp may be.
                Assert.All(Enumerable.Range(1, 10), i => Assert.InRange(cut[i] - cut[i - 1], -0.8f, 0.8f));
                // the fit went back with each stroke's undo step
                for (int i = 0; i < 18; i++) Cr("undo");
                Assert.Equal(laid, Path());
                // One more undo removes the drawn path itself.
                Cr("undo");
                Assert.Equal(before, Path());
            }
            finally
            {
                Plugin.CrPathAdapt.Value = adapt;
                Plugin.CrFence.Value = fence;
                AnnoMode.RemoteCamera(focus, dist, float.NaN);
                Close(ed);
            }
        }

        [Fact]
        public void ARiverDigsItsBedBelowItsWaterAndUndoFillsItIn()
        {
            string ed = Open();
            var mid = new Vector3(-150, 0, -20);
            // The zone's river text is kept so undo can be checked to restore it exactly.
            var zone = ZoneSystem.GetZone(mid);
            string water = Rivers.Get(zone);
            float[] before = Heights(-170, -20, 2, 0, 21);
            // The level is half a metre under the rounded ground: 23.7 rounds to 24, giving 23.5.
            float level = Mathf.Round(Util.Ground(mid)) - 0.5f;
            // Draws a river from (-170, -20) to (-130, -20) at that level. The second word of the
            // reply is its id, beginning with R.
            string made = Cr("river", "6", "2", "4", S(level), "-170", "-20", "-130", "-20");
            Assert.StartsWith("river R", made);
            Assert.Contains(" missed 0 ", made);
            // a rounded channel, 2 m deep under the water in the middle, the whole way along
            Assert.All(Heights(-170, -20, 2, 0, 21), h => Assert.True(h < level - 2f, h + " vs " + level));
            Assert.Equal(made.Split(' ')[1], Rivers.IdAt(mid));
            Assert.Contains(made.Split(' ')[1], Rivers.Get(zone));
            // Frames are given so the water volume exists before the probe 1 m under the surface.
            GameFixture.Frames(2);
            Assert.True(BuiltWater(new Vector3(-150, level - 1f, -20)));

            Cr("undo");
            Assert.Equal(before, Heights(-170, -20, 2, 0, 21));
            Assert.Null(Rivers.IdAt(mid));
            // Undo must leave the zone's river text exactly as it was, not merely without this id.
            Assert.Equal(water, Rivers.Get(zone));
            GameFixture.Frames(2);
            Assert.False(BuiltWater(new Vector3(-150, level - 1f, -20)));
            Close(ed);
        }

        [Fact]
        public void ALakeDigsItsBasinAndFillsItWithWaterAndUndoRemovesIt()
        {
            string ed = Open();
            var mid = new Vector3(-150, 0, 50);
            float[] before = Heights(-170, 50, 2, 0, 21);
            // The four corners make a 24 m square around (-150, 50). With "auto", the chosen water
            // level comes back as the fourth word of the reply.
            string made = Cr("lake", "3", "8", "auto", "-162", "38", "-138", "38", "-138", "62", "-162", "62");
            Assert.StartsWith("lake K", made);
            float level = float.Parse(made.Split(' ')[3], CultureInfo.InvariantCulture);
            GameFixture.Frames(2);
            // The notice rounds the height above AnnoWorld.Water: a level of 37.6 over 30 shows as
            // 8 m.
            Assert.Contains(GameFixture.Screen(), s => s.StartsWith("Lake made  ·  water " + Mathf.RoundToInt(level - AnnoWorld.Water) + " m above the sea"));
            // the middle is dug 3 m under the water
            Assert.Equal(level - 3.2f, Util.Ground(mid), 1);
            Assert.Equal(made.Split(' ')[1], Rivers.IdAt(mid));
            Assert.True(BuiltWater(new Vector3(mid.x, level - 1f, mid.z)));

            Cr("undo");
            Assert.Equal(before, Heights(-170, 50, 2, 0, 21));
            Assert.Null(Rivers.IdAt(mid));
            GameFixture.Frames(2);
            Assert.False(BuiltWater(new Vector3(mid.x, level - 1f, mid.z)));
            Close(ed);
        }

        [Fact]
        public void AHillRisesAndACraterSinksInTheDraggedArea()
        {
            float amount = Plugin.EdAmount.Value;
            string ed = Open();
            Ed("amount", "5");
            // There are 29 samples from x = -164 to -136, with index 14 at the centre -150 and
            // index 9 at -155, halfway to the area's edge at -160.
            float[] before = Heights(-164, 110, 1, 0, 29);
            Assert.StartsWith("form Hill", Cr("form", "Hill"));
            Cr("dragsel", "-160", "100", "-140", "120");
            GameFixture.Frames(1);
            float[] hill = Heights(-164, 110, 1, 0, 29);
            // the full height in the middle (x = -150), softer halfway out, nothing outside the area
            Assert.Equal(before[14] + 5f, hill[14], 2);
            // Halfway out the hill is sin(π/4) ≈ 0.707 of full height: 5 m gives about 3.54 m.
            Assert.Equal(before[9] + 5f * Mathf.Sin(Mathf.PI / 4f), hill[9], 2);
            // Indices 0–3 and 25–28 are x ≤ -161 and x ≥ -139, outside the -160 to -140 area.
            Assert.Equal(before.Take(4), hill.Take(4));
            Assert.Equal(before.Skip(25), hill.Skip(25));
            // Smooth pulls the top down toward the ground around it.
            Ed("sel", "-160", "100", "-140", "120");
            Ed("op", "Smooth");
            float top = Heights(-164, 110, 1, 0, 29)[14];
            Assert.True(top < hill[14] - 0.05f, "top " + top + " after Smooth, " + hill[14] + " before");
            // The first undo removes Smooth and the second removes the hill.
            Cr("undo");
            Cr("undo");

            Cr("form", "Crater");
            Cr("dragsel", "-160", "100", "-140", "120");
            GameFixture.Frames(1);
            float[] crater = Heights(-164, 110, 1, 0, 29);
            // a ring 5 m deep halfway out around an untouched middle
            Assert.Equal(before[14], crater[14], 2);
            // Samples 9 and 19 (x = -155 and -145) lie on the ring, each 5 m below where it
            // started.
            Assert.Equal(before[9] - 5f, crater[9], 2);
            Assert.Equal(before[19] - 5f, crater[19], 2);
            Cr("undo");
            Assert.Equal(before, Heights(-164, 110, 1, 0, 29));
            Plugin.EdAmount.Value = amount;
            Close(ed);
        }

        [Fact]
        public void ACopiedAreaIsPastedWithItsShapeAndPlantsAndUndoPutsTheOldGroundBack()
        {
            string ed = Open();
            // The destination's heights and vegetation are read before anything changes so the
            // undo can be checked against them.
            float[] dest = Heights(-157, -150, 1, 0, 15);
            var destVeg = Veg(-150, -150, 10);
            // A small bump near (-150, -90) gives the copied ground a shape that its paste can be
            // recognised by.
            Ed("brush", "raise", "-147", "-88", "4", "3", "0.5");
            float[] src = Heights(-157, -90, 1, 0, 15);
            var srcVeg = Veg(-150, -90, 10);
            Assert.NotEmpty(srcVeg);

            Assert.StartsWith("picked Copy", Cr("pick", "Copy"));
            // Drags the 20 × 20 m square centred on (-150, -90), the size the copy reply reports.
            Cr("dragsel", "-160", "-100", "-140", "-80");
            Assert.StartsWith("ed op Copy: copied 20 × 20 m", Ed("op", "Copy"));
            Assert.StartsWith("ed paste: pasted", Ed("paste", "-150", "-150", "0"));
            GameFixture.Frames(5);
            // the same bump over the same ground, standing on the new spot's edge
            float[] pasted = Heights(-157, -150, 1, 0, 15);
            // Heights are compared relative to each line's first sample, so a different base level
            // at the paste spot cancels out.
            Assert.All(Enumerable.Range(0, 15), i => Assert.Equal(src[i] - src[0], pasted[i] - pasted[0], 2));
            // Veg lists offsets from the centre, so the same plants at the same offsets compare
            // equal.
            Assert.Equal(srcVeg, Veg(-150, -150, 10));

            Cr("undo");
            GameFixture.Frames(1);
            Assert.Equal(dest, Heights(-157, -150, 1, 0, 15));
            Assert.Equal(destVeg, Veg(-150, -150, 10));
            // This second undo takes away the source bump.
            Cr("undo");
            Close(ed);
        }

        [Fact]
        public void AHouseGoesDownTurnedAsOneGroupAndUndoTakesItAway()
        {
            string file = Path.Combine(Imports.Dir, "tcreator house.blueprint");
            Directory.CreateDirectory(Imports.Dir);
            // The blueprint is written into the import folder and Reload is called so the house
            // command can find it by name.
            File.WriteAllText(file, "#Name:tcreator house\n#Pieces\nwood_floor;Building;0;0;0;0;0;0;1;\nwoodwall;Building;1;1;-0.5;0;0.7071068;0;0.7071068;\n");
            Imports.Reload();
            string ed = Open();
            try
            {
                var at = new Vector3(-110, 0, -60);
                float[] ground = Heights(-118, -60, 1, 0, 17);
                // The name is passed with an underscore, turned 90°, and the reply ends with the
                // part count 2.
                Assert.Equal("house tcreator house 2", Cr("house", "tcreator_house", "-110", "-60", "90"));
                // each part at its place turned by 90° about the spot, on the ground the spot had
                var turn = Quaternion.Euler(0, 90, 0);
                // ground[8] is the height at x = -110, the spot the house stands on.
                var origin = new Vector3(at.x, ground[8], at.z);
                var group = new HashSet<string>();
                foreach (BPPart part in Imports.All.Single(b => b.Stem == "tcreator house").BP.Parts)
                {
                    // For each part, exactly one object of its prefab must lie within 0.3 m of the
                    // turned offset, its rotation must be within 0.5°, and its group key is
                    // collected.
                    var near = Physics.OverlapSphere(origin + turn * part.Pos, 0.3f, -1, QueryTriggerInteraction.Collide)
                        .Select(c => c.GetComponentInParent<ZNetView>()).Where(v => v != null && Util.PrefabName(v.gameObject) == part.Prefab).Distinct().ToList();
                    var view = Assert.Single(near);
                    Assert.True(Quaternion.Angle(turn * part.Rot, view.transform.rotation) < 0.5f);
                    group.Add(view.GetZDO().GetString(AnnoMode.DecoKey, ""));
                }
                // All parts must share one group key, and that key starts with H.
                Assert.StartsWith("H", Assert.Single(group));

                Cr("undo");
                GameFixture.Frames(1);
                // Counts within 4 of the spot must be zero for both prefabs once undo has run.
                Assert.Equal("count woodwall 0", Cr("count", "woodwall", "-110", "-60", "4"));
                Assert.Equal("count wood_floor 0", Cr("count", "wood_floor", "-110", "-60", "4"));
                Assert.Equal(ground, Heights(-118, -60, 1, 0, 17));
            }
            finally
            {
                // The Creator is closed and the blueprint is removed and reloaded even when an
                // assert above has failed.
                Close(ed);
                File.Delete(file);
                Imports.Reload();
            }
        }
    }
}
