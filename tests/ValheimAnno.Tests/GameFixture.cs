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
