/*
 * Tests of the Creator world editor, run in the shared "game" collection, that drive it through
 * AnnoMode's remote hooks and read the world back. Cr and Ed put the command word in front of
 * their arguments and return the hook's reply, which the tests match by its start or a fragment.
 * Heights samples ground heights along a straight line, and Objects lists the network objects near
 * a point as sorted text, so two snapshots compare as lists. Most tests switch the Creator on,
 * change the ground or the objects, check the change, undo it, and switch it off again. Config
 * values they change are saved first and put back at the end.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace ValheimAnno.Tests
{
    /// <summary>The Creator (world editor, F6), driven through its own remote hooks.</summary>
    [Collection("game")]
    public class CreatorTests
    {
        /// <summary>
        /// The fixture is injected by the collection and not kept; each test reaches the game
        /// through static members.
        /// </summary>
        public CreatorTests(GameFixture game) { }

        /// <summary>
        /// Turns Cr("undo") into CrRemote(["cr", "undo"]) and hands back the reply text.
        /// </summary>
        static string Cr(params string[] a) => AnnoMode.Instance.CrRemote(new[] { "cr" }.Concat(a).ToArray());
        /// <summary>
        /// Same as Cr for the ed hook, with "ed" as the first word.
        /// </summary>
        static string Ed(params string[] a) => AnnoMode.Instance.RemoteEd(new[] { "ed" }.Concat(a).ToArray());
        /// <summary>
        /// Samples n ground heights, stepping (dx, dz) from (x0, z0). For example, Heights(-60, 60,
        /// 2, 0, 21) covers x = -60 to -20 at z = 60, and index 10 is x = -40.
        /// </summary>
        static float[] Heights(float x0, float z0, float dx, float dz, int n) =>
            Enumerable.Range(0, n).Select(i => Util.Ground(new Vector3(x0 + dx * i, 0, z0 + dz * i))).ToArray();
        // the network objects around (x, z): prefab, position and yaw, one line each
        static List<string> Objects(float x, float z, float r) =>
            Physics.OverlapSphere(new Vector3(x, Util.Ground(new Vector3(x, 0, z)), z), r, -1, QueryTriggerInteraction.Collide)
                .Select(c => c.GetComponentInParent<ZNetView>()).Where(v => v != null).Distinct()
                .Select(v => Util.PrefabName(v.gameObject) + " " + v.transform.position.ToString("F2") + " " + Mathf.Round(v.transform.rotation.eulerAngles.y) % 360)
                .OrderBy(s => s).ToList();

        /// <summary>
        /// F6 toggles the Creator, and the plate's Built width goes from 1000 to 1750 on opening
        /// and back to 1000 on closing.
        /// </summary>
        [Fact]
        public void F6OpensTheCreatorWithItsToolNamesAndNotes()
        {
            // AddComponent runs Awake at once, so Built starts at 1000 before the Creator opens.
            var plate = new GameObject("TerrainLod").AddComponent<TerrainLod>();
            // a frame first, so the view that a Creator closed just before left widened goes back
            GameFixture.Frames(1);
            GameFixture.Key(Key.F6);
            Assert.True(AnnoMode.Creator);
            // Far, the view it opens with, builds the land plate 1.75 times as wide.
            Assert.Equal(1750f, plate.Built);
            var screen = GameFixture.Screen();
            foreach (string t in new[] { "Sculpt", "Forms", "River", "Plants", "Fences & walls", "Paths & roads", "Select & move", "Copy" })
                Assert.Contains(t, screen);
            // The Creator opens on the tool last used: the sculpt chips show with Sculpt picked.
            Assert.StartsWith("picked Sculpt", Cr("pick", "Sculpt"));
            GameFixture.Frames(1);
            screen = GameFixture.Screen();
            foreach (string s in new[] { "Raise", "Lower", "Smooth", "Flatten", "Roughen", "Terrace", "Peak" })
                Assert.Contains(s, screen);

            Assert.StartsWith("picked Paths & roads", Cr("pick", "Paths_&_roads"));
            // The toast has to appear on the Creator's screen on the next frame, next to the road
            // names.
            AnnoMode.Toast("A note for the Creator test");
            GameFixture.Frames(1);
            screen = GameFixture.Screen();
            foreach (string t in new[] { "Dirt path", "Paved road", "Farm track", "A note for the Creator test" })
                Assert.Contains(t, screen);

            GameFixture.Key(Key.F6);
            Assert.False(AnnoMode.Creator);
            Assert.Equal(1000f, plate.Built);
            // Removed so that later tests that open the Creator don't find this plate.
            Object.Destroy(plate.gameObject);
        }

        /// <summary>
        /// The same raise is tried with path adapting on and then off, and the fit must follow the
        /// setting.
        /// </summary>
        [Fact]
        public void APathIsFittedAgainAfterTheGroundUnderItRisesOnlyWithAdaptOn()
        {
            // Saved here because adaptcfg changes it, and restored before the Creator closes.
            bool adapt = Plugin.CrPathAdapt.Value;
            Cr("on");
            Cr("adaptcfg", "1");
            // A dirt path from (-60, 60) to (-20, 60) lies exactly under the 21 height samples.
            Assert.StartsWith("line Dirt path 1", Cr("fence", "Dirt_path", "Line", "-60", "60", "-20", "60"));
            // Frames are given so the laid path settles before the flat baseline is read.
            GameFixture.Frames(15);
            float[] flat = Heights(-60, 60, 2, 0, 21);

            Assert.StartsWith("ed brush Raise", Ed("brush", "raise", "-40", "60", "14", "6", "1"));
            float[] raised = Heights(-60, 60, 2, 0, 21);
            // The brush first lifts the middle by over 3 m, so any later flattening comes from the
            // fit and not from a weak stroke.
            Assert.True(raised[10] > flat[10] + 3f);
            GameFixture.Frames(15);
            // the path cut a walkable ramp through the new hill, within the same undo step
            float[] fitted = Heights(-60, 60, 2, 0, 21);
            // Samples are 2 m apart, so steps within ±0.8 m keep the slope at no more than 0.4
            // along the path.
            Assert.All(Enumerable.Range(1, 20), i => Assert.InRange(fitted[i] - fitted[i - 1], -0.8f, 0.8f));
            // A single undo must restore the flat ground, which proves the raise and the fit share
            // one undo step.
            Cr("undo");
            Assert.Equal(flat, Heights(-60, 60, 2, 0, 21));

            // With adapting off, the raised heights must be exactly the same after the same wait.
            Cr("adaptcfg", "0");
            Ed("brush", "raise", "-40", "60", "14", "6", "1");
            raised = Heights(-60, 60, 2, 0, 21);
            GameFixture.Frames(15);
            Assert.Equal(raised, Heights(-60, 60, 2, 0, 21));

            // The first undo removes the second raise and the second removes the path, so the
            // ground must end up flat.
            Cr("undo"); Cr("undo");
            Plugin.CrPathAdapt.Value = adapt;
            Cr("off");
            Assert.Equal(flat, Heights(-60, 60, 2, 0, 21));
        }

        [Fact]
        public void UndoAndRedoPutBackHeightsAndRemovedObjects()
        {
            Cr("on");
            // Two 17-sample lines cross at the brush centre (60, -60), one running along x and one
            // along z.
            float[] before = Heights(52, -60, 1, 0, 17), cross = Heights(60, -68, 0, 1, 17);
            Assert.StartsWith("ed brush Raise", Ed("brush", "raise", "60", "-60", "6", "3", "0.5"));
            float[] after = Heights(52, -60, 1, 0, 17), crossAfter = Heights(60, -68, 0, 1, 17);
            Assert.NotEqual(before, after);
            Cr("undo");
            Assert.Equal(before, Heights(52, -60, 1, 0, 17));
            Assert.Equal(cross, Heights(60, -68, 0, 1, 17));
            Cr("redo");
            Assert.Equal(after, Heights(52, -60, 1, 0, 17));
            Assert.Equal(crossAfter, Heights(60, -68, 0, 1, 17));
            Cr("undo");

            var standing = Objects(-20, -60, 14);   // away from the production tests' town, which clears its ground
            Assert.NotEmpty(standing);
            // The clear brush's reply has to report something as " gone ".
            Assert.Contains(" gone ", Ed("brush", "clear", "-20", "-60", "10", "1"));
            GameFixture.Frames(1);
            Assert.True(Objects(-20, -60, 14).Count < standing.Count);
            Cr("undo");
            GameFixture.Frames(1);
            // The sorted snapshots hold prefab, position and yaw, so equality means every object
            // is back exactly where it was.
            Assert.Equal(standing, Objects(-20, -60, 14));
            Cr("off");
        }

        [Fact]
        public void APiecePlacedFromTheBuildMenuIsOneUndoStep()
        {
            Cr("on");
            // The reply starts with the prefab name, and the floor must show up within 2 m of (30,
            // -30).
            Assert.StartsWith("piece wood_floor ", Cr("piece", "wood_floor", "30", "-30"));
            GameFixture.Frames(1);
            Assert.Contains(Objects(30, -30, 2), o => o.StartsWith("wood_floor "));
            Cr("undo");
            GameFixture.Frames(1);
            Assert.DoesNotContain(Objects(30, -30, 2), o => o.StartsWith("wood_floor "));
            Cr("off");
        }

        [Fact]
        public void MoveLiftsAndTurnsTheSelectionAndTheRockFillUsesTheRockPreset()
        {
            Cr("on");
            var was = Objects(-60, -60, 12);
            // Selects the object nearest (-60, -60), and the reply reports one selected.
            Assert.StartsWith("sel=1", AnnoMode.Instance.CrSelRemote(new[] { "sel", "near", "-60", "-60" }));
            // Asks to move the selection 3 up and turn it 90.
            AnnoMode.Instance.CrSelRemote(new[] { "sel", "move", "0", "0", "3", "90" });
            GameFixture.Frames(1);
            var now = Objects(-60, -60, 12);
            // Except leaves just the moved entry. Vector3.ToString("F2") writes "(x, y, z)", so
            // splitting "p (1.00, 2.00, 3.00) 90" on spaces gives y with its comma at [2] and the
            // yaw at [4].
            var from = Assert.Single(was.Except(now)).Split(' ');
            var to = Assert.Single(now.Except(was)).Split(' ');
            Assert.Equal(from[0], to[0]);
            Assert.Equal(float.Parse(from[2].TrimEnd(',')) + 3f, float.Parse(to[2].TrimEnd(',')), 0.05f);
            // Objects already reduces yaw mod 360, so 300 + 90 is expected as 30, within 1°.
            Assert.Equal((float.Parse(from[4]) + 90f) % 360f, float.Parse(to[4]), 1f);
            Cr("undo");

            string rocks = Plugin.CrRockPreset.Value;
            Plugin.CrRockPreset.Value = "Mountain rocks";
            // With area mode 1, the drag fills the square from (50, 50) to (70, 70) with the
            // picked rock preset.
            Cr("pick", "Rocks"); Cr("area", "1"); Cr("dragsel", "50", "50", "70", "70");
            GameFixture.Frames(1);
            // The screen must show a "Mountain rocks: " count that is not 0.
            Assert.Contains(GameFixture.Screen(), s => s.StartsWith("Mountain rocks: ") && !s.StartsWith("Mountain rocks: 0 "));
            // Area mode goes back to 0 first, and then the fill is undone.
            Cr("area", "0"); Cr("undo");
            Plugin.CrRockPreset.Value = rocks;
            Cr("off");
        }
    }
}

/// <summary>The game's land plate as the Creator's view finds it, by name: it sizes its mesh once, on Awake.</summary>
public class TerrainLod : MonoBehaviour
{
    /// <summary>
    /// Awake copies this into Built, and Built is the value the first test reads.
    /// </summary>
    float m_terrainSize = 1000f;
    public float Built;
    void Awake() { Built = m_terrainSize; }
}
