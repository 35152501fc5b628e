using System;
using System.Collections.Generic;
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

        /// <summary>
        /// Builds a harbour and a shipyard at the coast (instantly, for free), moves the player
        /// there and runs body with both; then tears them down with the yard's workers and puts
        /// back the view, ships, orders, sites, sea clans, knowledge, barter, the store, the
        /// colony's home and the player. The harbour's charted sea brings this coast's sea clans.
        /// </summary>
        public static void AtHarbourAndYard(Action<Ledger.Entry, Ledger.Entry> body)
        {
            for (int f = 0; f < 600 && !AnnoWorld.Data.SitesMade; f++) Frames(1);
            Vector3 me = Player.m_localPlayer.transform.position;
            WorldSave data = AnnoWorld.Data;
            float hx = data.HomeX, hz = data.HomeZ, scale = Ships.TimeScale, knowledge = data.Knowledge, total = data.KnowledgeTotal;
            bool hs = data.HomeSet, instant = DevTools.InstantBuild, free = DevTools.FreeBuild, barter = data.Techs.Contains("barter"),
                 seaDone = data.SeaClansDone, active = AnnoMode.Active;
            int ships = Ships.All.Count, queued = data.ShipQueue.Count, sites = Sites.All.Count;
            List<KV> store = data.Store, had = store.Select(kv => new KV(kv.K, kv.V)).ToList();
            var built = new List<Ledger.Entry>();
            DevTools.InstantBuild = DevTools.FreeBuild = true;
            data.SeaClansDone = false;
            try
            {
                Vector3 harbour = BuildAtCoast(BType.Hafen, me), yard = BuildAtCoast(BType.Werft, me);
                AnnoMode.RemoteTeleport(harbour);
                for (int f = 0; f < 150 && built.Count < 2; f++)
                {
                    Frames(1);
                    built = new[] { Ledger.Of(BType.Hafen).FirstOrDefault(x => (x.Pos - harbour).magnitude < 40f),
                                    Ledger.Of(BType.Werft).FirstOrDefault(x => (x.Pos - yard).magnitude < 40f) }
                        .Where(x => x?.Live != null).ToList();
                }
                Assert.Equal(2, built.Count);
                body(built[0], built[1]);
            }
            finally
            {
                if (!active && AnnoMode.Active) Key(UnityEngine.InputSystem.Key.F7);
                DevTools.InstantBuild = instant;
                DevTools.FreeBuild = free;
                Ships.TimeScale = scale;
                data.Techs.Remove("barter");
                if (barter) data.Techs.Add("barter");
                Sites.All.RemoveRange(sites, Sites.All.Count - sites);
                data.SeaClansDone = seaDone;
                data.Knowledge = knowledge; data.KnowledgeTotal = total;
                Ships.All.RemoveRange(ships, Ships.All.Count - ships);
                data.ShipQueue.RemoveRange(queued, data.ShipQueue.Count - queued);
                if (built.Count == 2)
                    foreach (Settler s in UnityEngine.Object.FindObjectsOfType<Settler>().Where(x => x.HutBid == built[1].Bid).ToList())
                        ZNetScene.instance.Destroy(s.gameObject);
                foreach (var e in built) if (e.Live != null) HouseGen.Demolish(e.Live.gameObject, false);
                Frames(40);     // the ledger drops them within a second
                AnnoMode.RemoteTeleport(me);
                Frames(20);     // a teleport blocks the next one for half a second
                data.HomeX = hx; data.HomeZ = hz; data.HomeSet = hs;
                store.Clear(); store.AddRange(had);
            }
        }

        /// <summary>The left button pressed on a screen point (counted from the bottom) and released.</summary>
        public static void ClickAt(Vector2 at)
        {
            Mouse.current.SetPosition(at);
            Frames(1);
            Mouse.current.SetButton(0, true); Frames(1);
            Mouse.current.SetButton(0, false); Frames(2);
        }

        /// <summary>Clicks the middle of a control's rect (GUI rects count from the top).</summary>
        public static void Click(Rect r) => ClickAt(new Vector2(r.center.x, UnityEngine.Screen.height - r.center.y));

        /// <summary>Clicks the first control drawn in the last frame with exactly this text.</summary>
        public static void Click(string text) => Click(GUIRecorder.LastFrame.First(r => r.Text == text).Rect);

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
