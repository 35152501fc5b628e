using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimAnno.Tests
{
    /// <summary>
    /// Starts the plugins the way the host does (both plugins through the loader, then a world)
    /// once for every test of the "game" collection: the plugin's Harmony patches and statics
    /// are process-wide.
    /// </summary>
    public sealed class GameFixture : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "anno-tests-" + Guid.NewGuid().ToString("N"));

        public GameFixture()
        {
            Paths.SetRoot(Root);
            Application.persistentDataPath = Path.Combine(Root, "data");
            Chainloader.LoadPlugins(new[] { typeof(Plugin).Assembly, typeof(CityPlugin).Assembly });
            Frames(3);
            GameWorld.Start("Tests");
            Frames(30);
        }

        public static void Frames(int n) { for (int i = 0; i < n; i++) EngineLoop.Step(1f / 30f); }

        public static void Key(Key k)
        {
            Keyboard.current.Press(k); Frames(1);
            Keyboard.current.Release(k); Frames(1);
        }

        /// <summary>
        /// Builds t where a ray from `from` first meets water deep enough for a dock (1.8 m) and a
        /// shore point 18 m from there takes it; returns that point.
        /// </summary>
        public static Vector3 BuildAtCoast(BType t, Vector3 from)
        {
            float w = AnnoWorld.Water;
            Vector3 at = from;
            string said = null;
            for (int i = 0; i < 128 && said?.StartsWith("building") != true; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, i * 360f / 128f, 0f) * Vector3.forward;
                float d = 8f;
                while (d < 2500f && Coast.H(from.x + dir.x * d, from.z + dir.z * d) > w - 1.8f) d += 8f;
                for (int j = 0; j < 24 && d < 2500f && said?.StartsWith("building") != true; j++)
                {
                    at = from + dir * d + Quaternion.Euler(0f, j * 15f, 0f) * Vector3.forward * 18f;
                    float h = Coast.H(at.x, at.z);
                    if (h > w + 0.3f && h < w + 3f) said = AnnoMode.Instance.RemoteBuild(t, at, 0f);
                }
            }
            Assert.StartsWith("building", said);
            return at;
        }

        /// <summary>The texts of the IMGUI controls drawn in the last frame.</summary>
        public static string[] Screen() => GUIRecorder.LastFrame.Select(r => r.Text).Where(t => t.Length > 0).ToArray();

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<GameFixture> { }
}
