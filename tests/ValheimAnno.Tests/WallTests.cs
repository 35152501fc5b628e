/*
 * These tests use the city view as a player would: they move the remote camera, click build
 * categories and ground points projected onto the screen, then check the pieces that were built,
 * the wood spent, and the squad selection. Each test saves the camera focus and distance, the
 * dev-tool switches and the stock it touches, and restores them in finally.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace ValheimAnno.Tests
{
    [Collection("game")]
    public class WallTests
    {
        public WallTests(GameFixture game) { }

        /// <summary>
        /// The game camera is used when it exists, and Camera.main otherwise.
        /// </summary>
        static Camera Cam => GameCamera.instance?.GetComponent<Camera>() ?? Camera.main;

        static void ClickGround(Vector3 p)
        {
            Vector3 s = Cam.WorldToScreenPoint(p);
            // Unity screen y counts up from the bottom, so the point must be in front of the
            // camera and in the band from 55% to 90% of the screen height, which is above the
            // build tray.
            Assert.True(s.z > 0f && s.y > Screen.height * 0.55f && s.y < Screen.height * 0.9f, "ground point off the free screen: " + s);
            GameFixture.ClickAt(new Vector2(s.x, s.y));
        }

        [Fact]
        public void TheWallToolBuildsAPalisadeBetweenTwoClicksAndPaysForIt()
        {
            bool active = AnnoMode.Active, free = DevTools.FreeBuild;
            Vector3 focus = AnnoMode.Focus;
            float dist = AnnoMode.CamDist;
            int wood = Economy.Count("Wood");
            Vector3 spot = Player.m_localPlayer.transform.position + new Vector3(0f, 0f, 100f);
            // The test spot is 100 m from the player along +z, dropped onto the ground.
            spot.y = Util.Ground(spot);
            var built = new List<ZNetView>();
            if (!active) GameFixture.Key(Key.F7);
            try
            {
                // FreeBuild is turned off so the wall has to be paid for in wood.
                DevTools.FreeBuild = false;
                AnnoMode.RemoteCamera(spot, 40f, float.NaN);
                GameFixture.Frames(3);
                Rect cat = AnnoMode.Named["cat:Military"];
                // The named rect is stored in unscaled units, and multiplying it by UI.S gives
                // screen pixels.
                GameFixture.Click(new Rect(cat.x * UI.S, cat.y * UI.S, cat.width * UI.S, cat.height * UI.S));
                GameFixture.Click("Palisade");

                // Ahead of the focus (upper half of the screen, clear of the build tray), 16 m across.
                Vector3 fwd = Cam.transform.forward; fwd.y = 0f; fwd.Normalize();
                // With fwd flat, up crossed with fwd gives the horizontal direction to the
                // camera's right.
                Vector3 right = Vector3.Cross(Vector3.up, fwd);
                // Both ends lie 12 m ahead of the spot, 8 m on either side, so the wall is 16 m
                // long.
                Vector3 a = spot + fwd * 12f - right * 8f, b = spot + fwd * 12f + right * 8f;
                a.y = Util.Ground(a); b.y = Util.Ground(b);

                // Short of wood: the second click refuses and builds nothing.
                Economy.Spend("Wood", Economy.Count("Wood"));
                ClickGround(a);
                ClickGround(b);
                Assert.Contains(GameFixture.Screen(), t => t.Contains("Missing: "));
                // No wall piece may appear within 12 m of the midpoint after the refused click.
                Assert.DoesNotContain(Physics.OverlapSphere((a + b) / 2f, 12f), c => Walls.IsWall(c.gameObject));

                Economy.AddAll("Wood", 40);
                // Clicking b again completes the wall from the start point a, which is still held
                // from the first click.
                ClickGround(b);
                // A piece can have several colliders, so the colliders are reduced to distinct
                // ZNetViews.
                built = Physics.OverlapSphere((a + b) / 2f, 12f).Where(c => Walls.IsWall(c.gameObject))
                    .Select(c => c.GetComponentInParent<ZNetView>()).Distinct().ToList();
                Assert.Equal(8, built.Count);
                foreach (var v in built)
                {
                    Vector3 p = v.transform.position - a; p.y = 0f;
                    // Each piece must lie within 0.5 m of the line from a to b and between its two
                    // ends.
                    Assert.True(Vector3.Cross(p, right).magnitude < 0.5f && Vector3.Dot(p, right) > 0f && Vector3.Dot(p, right) < 16f, "piece at " + v.transform.position);
                }
                Assert.Equal(40 - 8 * 4, Economy.Count("Wood"));      // 4 wood a piece
            }
            finally
            {
                foreach (var v in built) ZNetScene.instance.Destroy(v.gameObject);
                AnnoMode.Instance.RemoteEndTool();
                AnnoMode.Instance.RemoteTab(null);
                DevTools.FreeBuild = free;
                // Spending the whole stock and adding back the saved count restores the wood to
                // what it was before the test.
                Economy.Spend("Wood", Economy.Count("Wood"));
                Economy.AddAll("Wood", wood);
                AnnoMode.RemoteCamera(focus, dist, float.NaN);
                if (!active) GameFixture.Key(Key.F7);
            }
        }

        /// <summary>The "Squad" flag drawn over this soldier.</summary>
        static Rect Banner(Soldier s)
        {
            // The banner is looked for 3.4 m above the soldier's position.
            Vector3 p = Cam.WorldToScreenPoint(s.transform.position + Vector3.up * 3.4f);
            return GUIRecorder.LastFrame.Where(r => r.Text == "Squad")
                .OrderBy(r => Mathf.Abs(r.Rect.center.x - p.x) + Mathf.Abs(r.Rect.yMax - (Screen.height - p.y))).First().Rect;
        }

        [Fact]
        public void ASquadsBannerSelectsItsSoldiersAndShiftClickAddsAnother()
        {
            bool active = AnnoMode.Active, instant = DevTools.InstantBuild, free = DevTools.FreeBuild;
            Vector3 focus = AnnoMode.Focus, me = Player.m_localPlayer.transform.position;
            float dist = AnnoMode.CamDist;
            var huts = new List<AnnoBuilding>();
            try
            {
                // Instant and free building let each barracks finish at once without costing
                // anything.
                DevTools.InstantBuild = DevTools.FreeBuild = true;
                foreach (float dz in new[] { -15f, 15f })
                {
                    // The two barracks stand 90 m along +x from the player, 15 m on either side.
                    Vector3 at = me + new Vector3(90f, 0f, dz);
                    Assert.StartsWith("building", AnnoMode.Instance.RemoteBuild(BType.Kaserne, at, 0f));
                    AnnoBuilding b = null;
                    // The test waits up to 150 frames for a valid barracks to appear within 10 m
                    // of the requested spot.
                    for (int f = 0; f < 150 && b == null; f++)
                    {
                        GameFixture.Frames(1);
                        b = AnnoBuilding.All.FirstOrDefault(x => x != null && x.Valid && x.Type == BType.Kaserne && (x.transform.position - at).magnitude < 10f);
                    }
                    huts.Add(Assert.IsType<AnnoBuilding>(b));
                    Assert.Null(Military.Train(b));
                }
                DevTools.InstantBuild = instant;
                // The test waits up to 600 frames, until every barracks has at least one soldier.
                for (int f = 0; f < 600 && huts.Any(b => Military.Squad(b.Bid).Count == 0); f++) GameFixture.Frames(1);
                Soldier s1 = Assert.Single(Military.Squad(huts[0].Bid)), s2 = Assert.Single(Military.Squad(huts[1].Bid));

                if (!active) GameFixture.Key(Key.F7);
                AnnoMode.RemoteCamera((s1.transform.position + s2.transform.position) / 2f, 50f, float.NaN);
                GameFixture.Frames(3);
                // Exactly two banners must be drawn, one for each squad.
                Assert.Equal(2, GameFixture.Screen().Count(t => t == "Squad"));
                GameFixture.Click(Banner(s1));
                Assert.Contains("Squad  1 soldier", GameFixture.Screen());
                // Shift is held only for this click, so the second squad is added to the selection
                // instead of replacing it.
                Keyboard.current.Press(Key.LeftShift);
                GameFixture.Click(Banner(s2));
                Keyboard.current.Release(Key.LeftShift);
                Assert.Contains("Squad  2 soldiers", GameFixture.Screen());
                // A plain click selects that squad alone again.
                GameFixture.Click(Banner(s2));
                Assert.Contains("Squad  1 soldier", GameFixture.Screen());
            }
            finally
            {
                // The selection is cleared before the soldiers and barracks it may refer to are
                // destroyed.
                AnnoMode.Instance.RemoteSelect(null);
                DevTools.InstantBuild = instant;
                DevTools.FreeBuild = free;
                foreach (AnnoBuilding b in huts)
                {
                    foreach (Soldier x in Military.Squad(b.Bid)) ZNetScene.instance.Destroy(x.gameObject);
                    HouseGen.Demolish(b.gameObject, false, false);
                }
                AnnoMode.RemoteCamera(focus, dist, float.NaN);
                if (!active) GameFixture.Key(Key.F7);
                GameFixture.Frames(40);
            }
        }
    }
}
