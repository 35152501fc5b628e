/*
 * Draws an in-game debug window that opens with F8 only while the plugin's dev-tools setting is
 * on. From it the user can add resources, set static switches that other code reads (free, instant
 * and all-tier building), write settings to the plugin config, and change game speed, time of day,
 * weather, the miniature look and god mode. It can also save nearby pieces as a blueprint. Update
 * handles the F8 and Ctrl+Z keys, and OnGUI draws the window each frame through Draw. Other code
 * fills the static History list with each building's pieces, so Undo can remove the newest entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>Development and testing tools. Off by default; shown with F8.
    /// Produces mock resources and offers shortcuts for testing.</summary>
    public class DevTools : MonoBehaviour
    {
        /// <summary>
        /// Whether the window is shown: it is forced false on every frame while the dev-tools
        /// setting is off, and otherwise flipped by F8.
        /// </summary>
        public static bool Open;
        public static bool FreeBuild;      // building costs no resources
        public static bool AllTiers;        // all pieces immediately, ignoring materials
        public static bool InstantBuild;   // no construction site; pieces appear at once
        public static bool Sated;
        public static bool HideBadges;
        public static bool NoRaids;
        /// <summary>
        /// Last state passed to SetGod, so the toggle calls it only when the checkbox changes; it
        /// starts off whatever the player's actual state is.
        /// </summary>
        private bool god;
        private Vector2 scroll;
        /// <summary>
        /// Set in Awake; WindowRect reads Instance.win whenever Open is true, so Open must not
        /// become true before this component has woken.
        /// </summary>
        private static DevTools Instance;

        /// <summary>The window counts as pointer-obscured so click-to-select ignores clicks below it.</summary>
        public static Rect WindowRect => Open ? Instance.win : Rect.zero;

        private void Awake() => Instance = this;

        private void Update()
        {
            // Without a local player, neither the window toggle nor undo runs.
            if (Player.m_localPlayer == null) return;
            // The setting is checked before the key, so turning dev tools off closes an open
            // window on the next frame and F8 does nothing.
            if (!Plugin.DevToolsOn.Value) Open = false;
            else if (In.Pressed(UnityEngine.InputSystem.Key.F8)) Open = !Open;

            // Ctrl+Z removes the last building
            if (AnnoMode.Active && !AnnoMode.TerrainOpen && In.Ctrl && In.PressedChar("z")) Undo();
        }

        private void OnGUI()
        {
            if (!Open || Player.m_localPlayer == null) return;
            // Unlocks and shows the cursor so the window can be clicked; in Anno mode this is
            // applied again on every frame even when the cursor is already visible.
            if (AnnoMode.Active || !Cursor.visible)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            // GUILayout.Window returns the rectangle after any drag, and storing it back in win
            // keeps the new position; the initial height of 10 grows to fit the layout.
            win = GUILayout.Window(77001, win, Draw, "Dev Tools (F8)", GUILayout.Width(300));
        }

        private Rect win = new Rect(20, 80, 300, 10);
        private float timeScale = 1f;

        /// <summary>Pieces of each placed building, most recent last. Undo removes the last entry.</summary>
        public static readonly List<List<GameObject>> History = new List<List<GameObject>>();

        /// <summary>
        /// Immediate-mode layout callback, rebuilt on every GUI event. Each config-backed control
        /// is compared with the stored value, so the config is written only when the user actually
        /// changes it, not on every frame.
        /// </summary>
        private void Draw(int id)
        {
            GUILayout.Label("Resources");
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("+50 Wood")) AddWood(50);
            if (GUILayout.Button("+500 Wood")) AddWood(500);
            GUILayout.EndHorizontal();
            if (GUILayout.Button("Starter pack (wood, stone, coins, food, mead)"))
            {
                (string, int)[] pack = { ("Wood", 300), ("Stone", 150), ("Coins", 300), ("CookedMeat", 30),
                    ("Raspberry", 40), ("Honey", 30), ("MeadHealthMinor", 20), ("Coal", 20) };
                // Each item goes through Give, which shows a toast and adds nothing when no
                // warehouse is found near the player.
                foreach (var (prefab, n) in pack) Give(prefab, n);
                AnnoMode.Toast("Starter pack added to the warehouse");
            }
            FreeBuild = GUILayout.Toggle(FreeBuild, " Free construction");
            AllTiers = GUILayout.Toggle(AllTiers, " Unlock all tiers");
            InstantBuild = GUILayout.Toggle(InstantBuild, " Instant build (no construction site)");
            // Settings checkboxes write through to the config
            bool roads = GUILayout.Toggle(Plugin.RoadsRequired.Value, " Roads required");
            if (roads != Plugin.RoadsRequired.Value) Plugin.RoadsRequired.Value = roads;
            bool walkers = GUILayout.Toggle(Plugin.Walkers.Value, " Residents walk around");
            if (walkers != Plugin.Walkers.Value) Plugin.Walkers.Value = walkers;
            if (GUILayout.Button("Check needs now")) Colony.ForceNeedTick();

            GUILayout.Space(6);
            GUILayout.Label($"Time: x{timeScale}");
            GUILayout.BeginHorizontal();
            // Time.timeScale speeds up the whole game; the timeScale field keeps the chosen value
            // for the label above.
            foreach (float speed in new[] { 1f, 3f, 10f })
                if (GUILayout.Button("x" + speed))
                {
                    timeScale = speed;
                    Time.timeScale = speed;
                }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Noon")) SetTimeOfDay(0.5f);
            // Evening and Normal day cycle also switch Always day off in the config before
            // changing the time.
            if (GUILayout.Button("Evening")) { Plugin.AlwaysDay.Value = false; SetTimeOfDay(0.78f); }
            if (GUILayout.Button("Normal day cycle")) { Plugin.AlwaysDay.Value = false; SetTimeOfDay(-1f); }
            GUILayout.EndHorizontal();
            bool alwaysDay = GUILayout.Toggle(Plugin.AlwaysDay.Value, " Always day");
            if (alwaysDay != Plugin.AlwaysDay.Value)
            {
                Plugin.AlwaysDay.Value = alwaysDay;
                // Turning Always day off also returns to the normal cycle through
                // SetTimeOfDay(-1).
                if (!alwaysDay) SetTimeOfDay(-1f);
            }
            if (GUILayout.Button("Weather: clear"))
            {
                try { EnvMan.instance.SetForceEnvironment("Clear"); } catch (Exception e) { Plugin.Quiet(e, "DevTools.cs:81"); }
            }

            GUILayout.Space(6);
            bool mini = GUILayout.Toggle(Miniature.Enabled, " Miniature look (F9)");
            if (mini != Miniature.Enabled) { Miniature.Enabled = mini; Plugin.MiniOn.Value = mini; }
            GUILayout.BeginHorizontal();
            GUILayout.Label("Strength " + Miniature.Strength.ToString("F1"), GUILayout.Width(90));
            float s = GUILayout.HorizontalSlider(Miniature.Strength, 0.2f, 1.5f);
            // The 0.01 threshold stops unchanged frames and tiny slider movement from rewriting
            // the config on every GUI event.
            if (Mathf.Abs(s - Miniature.Strength) > 0.01f) { Miniature.Strength = s; Plugin.MiniStrength.Value = s; }
            GUILayout.EndHorizontal();

            GUILayout.Space(6);
            bool newGod = GUILayout.Toggle(god, " God mode");
            // god is updated before the call, so a failing SetGod is not retried on every frame.
            if (newGod != god) { god = newGod; SetGod(newGod); }

            GUILayout.Space(6);
            GUILayout.Label("Buildings");
            if (GUILayout.Button("Undo last building (Ctrl+Z)")) Undo();
            if (GUILayout.Button("Respawn all settlers")) RespawnSettlers();
            if (GUILayout.Button($"Reload blueprints ({Imports.All.Count})"))
            {
                Imports.Reload();
                AnnoMode.Toast($"{Imports.All.Count} blueprints loaded");
            }

            GUILayout.Space(6);
            GUILayout.Label("Capture (around the mouse cursor)");
            captureName = GUILayout.TextField(captureName);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Radius " + captureRadius.ToString("F0") + " m", GUILayout.Width(90));
            captureRadius = GUILayout.HorizontalSlider(captureRadius, 4f, 40f);
            GUILayout.EndHorizontal();
            if (GUILayout.Button("Save as blueprint")) Capture();

            GUILayout.Space(6);
            GUILayout.Label($"<size=11>Settlers: {Settler.All.Count}  Buildings: {AnnoBuilding.All.Count}  " +
                $"Wood in storage: {Economy.Count("Wood")}</size>");

            Features.Use("perf.measure");
            GUILayout.Label($"<size=11>{Prof.RenderLine(false)}</size>");

            // Called last, so the window can be dragged from any point that the controls above did
            // not use.
            GUI.DragWindow();
        }

        private static void Give(string prefab, int n)
        {
            // The warehouse lookup only decides whether to continue; the items are added through
            // the position-based Economy.Add.
            var lager = Economy.NearestLager(Player.m_localPlayer.transform.position);
            if (lager == null) { AnnoMode.Toast("Build a warehouse first"); return; }
            Economy.Add(prefab, n, Player.m_localPlayer.transform.position);
        }

        private static void AddWood(int n)
        {
            // Economy.Add returns the amount that did not fit; for example, adding 500 with 120
            // left over shows "+380 wood (storage full)".
            int rest = Economy.Add("Wood", n);
            AnnoMode.Toast("+" + (n - rest) + " wood" + (rest > 0 ? " (storage full)" : ""));
        }

        private static void SetTimeOfDay(float t)
        {
            try
            {
                var env = EnvMan.instance;
                // The debug time-of-day flag is on for any t >= 0 and off for a negative t, which
                // returns to the normal cycle; m_debugTime is written only when the flag goes on.
                // Both fields are set by name through Traverse, and any exception is passed to
                // Plugin.Quiet.
                Traverse.Create(env).Field("m_debugTimeOfDay").SetValue(t >= 0);
                if (t >= 0) Traverse.Create(env).Field("m_debugTime").SetValue(t);
            }
            catch (Exception e) { Plugin.Quiet(e, "DevTools.cs:139"); }
        }

        private static void SetGod(bool on)
        {
            try
            {
                // Looked up by name through reflection; if no such method is found, m is null and
                // nothing is invoked.
                var m = AccessTools.Method(typeof(Player), "SetGodMode");
                m?.Invoke(Player.m_localPlayer, new object[] { on });
                AnnoMode.Toast(on ? "God mode on" : "God mode off");
            }
            catch (Exception e) { Plugin.Quiet(e, "DevTools.cs:150"); }
        }

        public static void Undo()
        {
            // The entry is removed before anything is destroyed, so an entry whose objects are all
            // gone still uses up one undo.
            if (History.Count == 0) { AnnoMode.Toast("Nothing to undo"); return; }
            var last = History[History.Count - 1];
            History.RemoveAt(History.Count - 1);
            int n = 0;
            foreach (var go in last)
            {
                // Pieces already destroyed elsewhere compare equal to null under Unity's equality
                // operator, so they are skipped and not counted.
                if (go == null) continue;
                var zn = go.GetComponent<ZNetView>();
                // Networked pieces have ownership claimed and are removed through
                // ZNetScene.Destroy; the others are destroyed locally with Object.Destroy.
                if (zn != null && zn.IsValid()) { zn.ClaimOwnership(); ZNetScene.instance.Destroy(go); }
                else UnityEngine.Object.Destroy(go);
                n++;
            }
            AnnoMode.Toast("Building removed (" + n + " pieces)");
        }

        private static void RespawnSettlers()
        {
            // The loop runs over a copy, so any change to Settler.All while settlers are destroyed
            // cannot disturb it.
            foreach (var s in Settler.All.ToArray())
            {
                if (s == null) continue;
                var zn = s.GetComponent<ZNetView>();
                // Settlers without a valid ZNetView are left in place.
                if (zn != null && zn.IsValid()) { zn.ClaimOwnership(); ZNetScene.instance.Destroy(s.gameObject); }
            }
            AnnoMode.Toast("Settlers removed - huts will send new ones");
        }

        /// <summary>
        /// Blueprint name typed into the capture text field.
        /// </summary>
        private string captureName = "MyHouse";
        /// <summary>
        /// Capture radius in metres; the slider keeps it between 4 and 40.
        /// </summary>
        private float captureRadius = 12f;

        private void Capture()
        {
            // Around the mouse cursor, falling back to the character.
            if (!AnnoMode.MouseGround(out var center)) center = Player.m_localPlayer.transform.position;
            // An empty text field saves as Blueprint; a null result from Imports.Capture is
            // reported as no pieces in range.
            string name = string.IsNullOrEmpty(captureName) ? "Blueprint" : captureName;
            if (Imports.Capture(center, captureRadius, name) == null)
            { AnnoMode.Toast("No building pieces in range"); return; }
            // Reloading right after saving adds the new blueprint to Imports.All and to the count
            // on the reload button.
            Imports.Reload();
            AnnoMode.Toast("Saved: " + name);
        }
    }
}
