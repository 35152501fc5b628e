/*
 * Part of the AnnoMode behaviour. It handles three things: the pending notes list, the settings
 * panel with its gear button, and the coast-placement preview and info panels for harbors and
 * shipyards. The settings panel is drawn each GUI pass by DrawSettings. Rows are stacked with
 * Choice, Toggle and Slider; each takes y by ref and moves it down one row, so rows must be drawn
 * in order. Changes are written straight into Plugin config entries. The shared fields
 * settingsOpen, sliderDrag, pendingNature and settingsH carry state between frames, and tip
 * collects the hover text that some other part shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    public partial class AnnoMode : MonoBehaviour
    {
        public static string RunLastNote()
        {
            // Takes the latest note that has an action and skips plain notes. The note is removed
            // before Act runs, so it is already gone from the list when Act executes, even if Act
            // throws.
            var n = notes.LastOrDefault(x => x.Act != null);
            if (n == null) return "no note with a button";
            notes.Remove(n);
            n.Act();
            return "pressed '" + n.Label + "' on: " + n.Text;
        }

        public static void DropNote(string text)
        {
            // Null or empty text removes nothing. Otherwise every note with exactly this text is
            // removed, duplicates included.
            if (!string.IsNullOrEmpty(text)) notes.RemoveAll(n => n.Text == text);
        }

        public static string NotesText()
        {
            // Example: a plain note "Food low" and a note "Fire" with label "Go" give "Food low |
            // Fire [Go]".
            return string.Join(" | ", notes.Select(x =>
                x.Text + (x.Act != null ? " [" + x.Label + "]" : "")).ToArray());
        }

        static string StripTags(string s)
        {
            // The lazy pattern removes each tag on its own, so text between tags survives:
            // "<b>Hi</b> there" becomes "Hi there". Null is treated as empty.
            return System.Text.RegularExpressions.Regex.Replace(s ?? "", "<.*?>", "");
        }

        // ===== settings panel (gear button top right) =====

        public void RemoteSettings(bool on) { settingsOpen = on; }

        void SettingsButton(Rect plate)
        {
            // The button is 26 px square, 36 px in from the plate's right edge and 8 px below its
            // top.
            var r = Reg(new Rect(plate.xMax - 36f, plate.y + 8f, 26f, 26f));
            Name("btn:settings", r);
            bool hov = UI.Hover(r);
            // The gear shows white while hovered or while the panel is open, and cream otherwise.
            UI.Tex(r, Gear(), (hov || settingsOpen) ? Color.white : UI.Cream);
            if (hov) tip = "<b>Settings</b>\nLook of the city view, terrain for new worlds and more.";
            if (UI.Click(r))
            {
                settingsOpen = !settingsOpen;
                // Opening settings closes the map, research, site and ship views so only one
                // window is up. Closing reopens nothing.
                if (settingsOpen) { mapOpen = researchOpen = false; siteOpen = 0; selShip = 0; }
            }
        }
        void SettingsKeys()
        {
            // Escape only closes the panel; it never opens it.
            if (settingsOpen && In.Pressed(UnityEngine.InputSystem.Key.Escape))
                settingsOpen = false;
        }

        void DrawSettings()
        {
            // The panel's own slider ids (tmin, tmax, grass, gentle, walkers) are cleared once it
            // is closed. Ids starting with "brush" are kept.
            if (!settingsOpen)
            {
                // released outside any slider
                if (sliderDrag != null && !sliderDrag.StartsWith("brush")) sliderDrag = null;
                return;
            }
            Features.Use("ui.settings");
            // Every mouse press first drops the drag id. Slider then claims it again only if the
            // press lands in its hit area, so a click anywhere else ends a stale drag.
            if (Event.current.type == EventType.MouseDown) sliderDrag = null;
            const float PanelW = 700f;
            // Uses the height measured at the end of the last draw. Before the first measure it
            // estimates, with a larger estimate for Gentle because the extra Gentle slider row
            // appears only then.
            float ph = settingsH > 0
                ? settingsH
                : ((Plugin.NewWorldTerrain.Value == ValheimAnno.TerrainStyle.Gentle ? 790f : 756f) + ModesHeight);
            // The panel is centred on the UI.W × UI.H screen area.
            Rect panel = Reg(new Rect((UI.W - PanelW) / 2f, (UI.H - ph) / 2f, PanelW, ph));
            UI.Frame(panel);
            UI.TextShadow(new Rect(panel.x, panel.y + 12f, PanelW, 32f), "Settings", UI.Title);
            UI.Text(new Rect(panel.x, panel.y + 44f, PanelW, 18f),
                "<color=#b3b0a3>Changes apply right away and are saved in the mod's config file</color>", UI.TinyC);
            UI.Divider(panel.x + 40f, panel.y + 70f, PanelW - 80f);
            // Closing returns at once, so nothing below runs this pass and settingsH is not
            // updated.
            if (UI.CloseButton(new Rect(panel.xMax - 46f, panel.y + 14f, 30f, 30f)))
            { settingsOpen = false; return; }
            // Content is inset 36 px on each side. Every row helper below moves y down by its own
            // height.
            float x = panel.x + 36f, cw = PanelW - 72f;
            float y = panel.y + 86f;

            DrawModes(x, ref y, cw);
            Section(x, ref y, cw, Plugin.CityMod ? "City view look" : "Top-down look");
            if (Plugin.CityMod)
            {
                // The buttons map to stored enum ints: "City view only" = 1, "Always" = 2, "Off" =
                // 0. A change rebuilds the scaling at once, and turns SmallNature on when that
                // entry exists.
                var naturePick = Choice(x, ref y, cw, "Small trees, rocks and grass", (int)Plugin.NatureMode.Value,
                    new[] { "City view only", "Always", "Off" }, new[] { 1, 2, 0 },
                    "<b>Small trees, rocks and grass</b>\nCity view only: small like in a city builder when you look from above, full Valheim size when you play your Viking.\nAlways: small everywhere.\nOff: normal Valheim size everywhere.");
                if (naturePick != (int)Plugin.NatureMode.Value)
                {
                    Plugin.NatureMode.Value = (NatureScale)naturePick;
                    if (Plugin.SmallNature != null) Plugin.SmallNature.Value = true;
                    AnnoScaler.Rebuild();
                }
                // Sliders return raw, unrounded values while dragging. Rounding happens only when
                // the value is stored.
                float tmin = Slider(x, ref y, cw, "Smallest trees", "tmin",
                    Plugin.TreeHeightMin.Value, 4f, 20f, v => v.ToString("0") + " m",
                    "Height of the smallest trees in the city view.");
                float tmax = Slider(x, ref y, cw, "Tallest trees", "tmax",
                    Plugin.TreeHeightMax.Value, 5f, 25f, v => v.ToString("0") + " m",
                    "Height of the tallest trees in the city view.");
                if (!Mathf.Approximately(tmin, Plugin.TreeHeightMin.Value)
                    || !Mathf.Approximately(tmax, Plugin.TreeHeightMax.Value))
                {
                    // Min and max are stored sorted, so dragging the smallest above the tallest
                    // swaps them. Example: tmin 18 and tmax 10 store as 10 and 18. The rebuild
                    // waits via pendingNature until the drag ends.
                    Plugin.TreeHeightMin.Value = Mathf.Round(Mathf.Min(tmin, tmax));
                    Plugin.TreeHeightMax.Value = Mathf.Round(Mathf.Max(tmin, tmax));
                    pendingNature = true;
                }
                float g = Slider(x, ref y, cw, "Grass height", "grass",
                    Plugin.GrassScale.Value, 0.10f, 1.00f, v => Mathf.RoundToInt(v * 100f) + " %",
                    "Grass height in the city view (100 % = Valheim).");
                if (!Mathf.Approximately(g, Plugin.GrassScale.Value))
                {
                    // Snaps to 5 % steps: 0.47 → round(9.4) / 20 = 0.45.
                    Plugin.GrassScale.Value = Mathf.Round(g * 20f) / 20f;
                    pendingNature = true;
                }
            }
            bool mini = Toggle(x, ref y, cw, "Miniature effect (F9)", Plugin.MiniOn.Value,
                "Tilt-shift blur at the top and bottom of the screen, like a model town.");
            if (mini != Plugin.MiniOn.Value)
            {
                Plugin.MiniOn.Value = mini;
                // The live effect is switched together with the saved setting, so F9's state and
                // the panel agree.
                Miniature.Enabled = mini;
            }
            bool al = Toggle(x, ref y, cw, "City-builder light", Plugin.AnnoLight.Value,
                "Warm sunlight, less fog and stronger colors in the city view.");
            if (al != Plugin.AnnoLight.Value) Plugin.AnnoLight.Value = al;

            if (Plugin.CityMod)
            {
                y += 6f;
                Section(x, ref y, cw, "Terrain");
                UI.Text(new Rect(x, y, LabelW, RowH), "This world", UI.Small);
                // With migration on, the text reads, for example, "Flat where you've been, gentle
                // hills in new land". Otherwise it shows the single style plus the creation note.
                string wst = Migration.On
                    ? StyleName(Flat.Style) + " where you've been, "
                        + StyleName(Migration.To).ToLowerInvariant() + " in new land"
                    : StyleName(Flat.Style);
                UI.Text(new Rect(x + LabelW, y, cw - LabelW, RowH),
                    "<color=#f5d07a>" + wst + "</color>"
                    + (Migration.On ? "" : "  <color=#b3b0a3>(set when the world was created)</color>"), UI.Small);
                y += RowH;
                // Once a migration has been tried, its result message takes the place of the
                // buttons for as long as migrateDone is set.
                if (migrateDone != null)
                {
                    UI.Text(new Rect(x, y, cw, 40f), "<color=#9ee377>" + migrateDone + "</color>", WrapL);
                    y += 42f;
                }
                else if (Migration.CanMigrate)
                {
                    string mh = "<b>Make new land hilly</b>\nEverything you have explored so far keeps its terrain, so your town and everything you built stays exactly as it is. All land you haven't been to yet gets the new style, with a smooth slope in between.\n\n<color=#b3b0a3>Can't be undone. Takes effect after you reload the world.</color>";
                    // A current value of -1 matches neither button, so both stay clickable. The
                    // first click only stores the pick and turns the label into a red confirm
                    // prompt.
                    int want = Choice(x, ref y, cw,
                        migratePick == null ? "Make new land hilly"
                            : "<color=#ff7a62>Click " + migratePick + " again to confirm</color>",
                        -1, new[] { "Gentle", "Valheim" }, new[] { 1, 2 }, mh);
                    if (want == 1 || want == 2)
                    {
                        string pick = want == 1 ? "Gentle" : "Valheim";
                        // Migration runs only when the same button is clicked twice in a row.
                        // Clicking the other button just moves the pending pick.
                        if (migratePick == pick)
                        {
                            // A null result counts as success: the feature is recorded and the
                            // default text is shown. Any returned string is shown as the message.
                            var mres = Migration.Migrate(want == 1 ? TerrainStyle.Gentle : TerrainStyle.Valheim);
                            if (mres == null) Features.Use("terrain.make_hilly");
                            migrateDone = mres ?? "Done! Exit to the main menu and load this world again – all land you haven't explored yet will have hills.";
                            migratePick = null;
                        }
                        else migratePick = pick;
                    }
                }
                // Stored ints: Flat = 1, Gentle = 2, Valheim = 0. The order of buttons and values
                // differs on purpose.
                int nt = Choice(x, ref y, cw, "New worlds", (int)Plugin.NewWorldTerrain.Value,
                    new[] { "Flat", "Gentle", "Valheim" }, new[] { 1, 2, 0 },
                    "<b>Terrain for new worlds</b>\nFlat: easy building, big mountains stay.\nGentle: rolling hills, still easy to build on.\nValheim: natural Valheim terrain. Your Vikings level village zones for your town (hoe button).\n\n<color=#b3b0a3>Only for worlds you create from now on. Existing worlds keep their terrain.</color>");
                if (nt != (int)Plugin.NewWorldTerrain.Value)
                    Plugin.NewWorldTerrain.Value = (ValheimAnno.TerrainStyle)nt;
                // The hill slider appears only when new worlds are set to Gentle. It snaps to 5 %
                // steps like grass.
                if (Plugin.NewWorldTerrain.Value == TerrainStyle.Gentle)
                {
                    float gf = Slider(x, ref y, cw, "Gentle: hills keep", "gentle",
                        Plugin.GentleFactor.Value, 0.10f, 0.80f, v => Mathf.RoundToInt(v * 100f) + " %",
                        "How much of Valheim's hills stays in new Gentle worlds.");
                    if (!Mathf.Approximately(gf, Plugin.GentleFactor.Value))
                        Plugin.GentleFactor.Value = Mathf.Round(gf * 20f) / 20f;
                }
            }

            y += 6f;
            Section(x, ref y, cw, "Other");
            if (Plugin.CityMod)
            {
                // When walkers are off, the slider shows 0. The value is rounded to an int before
                // comparing, so small moves within the same number write nothing.
                int nw = Mathf.RoundToInt(Slider(x, ref y, cw, "Strolling residents", "walkers",
                    Plugin.Walkers.Value ? Plugin.MaxWalkers.Value : 0f, 0f, 40f,
                    v => Mathf.RoundToInt(v).ToString(),
                    "How many residents stroll through your town at most. They are only decoration – fewer means more FPS in big towns."));
                if (nw != (Plugin.Walkers.Value ? Plugin.MaxWalkers.Value : 0))
                {
                    // 0 turns walkers off. Any positive count turns them on with that maximum.
                    // Example: dragging to 12.6 gives 13, with walkers on.
                    Plugin.MaxWalkers.Value = nw;
                    Plugin.Walkers.Value = nw > 0;
                }
            }
            bool blds = Toggle(x, ref y, cw, "Building shadows", Plugin.BuildingShadows.Value,
                "Your buildings cast shadows. Off gives a lot more FPS in big towns: from the city camera the sun's shadows draw the whole town a second time.");
            // The feature is recorded on every change, in either direction.
            if (blds != Plugin.BuildingShadows.Value) { Features.Use("perf.shadows"); Plugin.BuildingShadows.Value = blds; }
            bool sms = Toggle(x, ref y, cw, "Smoke from fires", Plugin.FireSmoke.Value,
                "Fires and torches in your buildings make smoke. Off saves FPS – every smoke puff is a physics object.");
            if (sms != Plugin.FireSmoke.Value) { Features.Use("perf.smoke"); Plugin.FireSmoke.Value = sms; }
            // Outside city mode the row is not drawn and the stored value passes through, so the
            // comparison below never fires.
            bool war = Plugin.CityMod
                ? Toggle(x, ref y, cw, "War between players", Plugin.PlayerWar.Value,
                    "Multiplayer: other players can declare war on you and you on them. Off: nobody can declare war on you, your town stays protected.")
                : Plugin.PlayerWar.Value;
            if (war != Plugin.PlayerWar.Value) Plugin.PlayerWar.Value = war;
            bool gog = Toggle(x, ref y, cw, "Grid for buildings (G)", Plugin.GridOn.Value,
                "Buildings snap to a grid, and roads are placed on the 2 m grid. Off: buildings go anywhere and turn in fine steps (R), dirt tracks, paved roads and meadow are painted freely with the mouse.");
            if (gog != Plugin.GridOn.Value) Plugin.GridOn.Value = gog;
            // The row exists only when the SupportLink config entry exists.
            if (Plugin.SupportLink != null)
            {
                bool sl = Toggle(x, ref y, cw, "Ko-fi & Discord buttons", Plugin.SupportLink.Value,
                    "The two small buttons at the bottom left: support the mod on Ko-fi, join the Discord.");
                if (sl != Plugin.SupportLink.Value) Plugin.SupportLink.Value = sl;
            }

            // The deferred rebuild runs once, on the first pass after the drag has ended, so
            // moving the tree or grass sliders does not rebuild on every frame.
            if (pendingNature && sliderDrag == null)
            {
                pendingNature = false;
                AnnoScaler.Rebuild();
            }

            if (Plugin.CityMod)
                UI.Text(new Rect(x, y + 4f, cw, 20f),
                    "<color=#b3b0a3>Inventory: hover an item and press " + Plugin.ItemRuleKey.Value.ToString()
                    + " to keep it with your Viking or send it to the warehouse.</color>", UI.Tiny);
            // Content height plus one row of bottom margin, at least 300. The next pass uses it to
            // size and centre the panel.
            settingsH = Mathf.Max(300f, y + RowH - panel.y);
        }

        static string StyleName(TerrainStyle s)
        {
            // Any style other than Flat and Gentle is labelled as Valheim terrain.
            switch (s)
            {
                case TerrainStyle.Flat: return "Flat";
                case TerrainStyle.Gentle: return "Gentle hills";
                default: return "Valheim terrain";
            }
        }

        /// <summary>A row of choice buttons; returns the picked value (or current).</summary>
        int Choice(float x, ref float y, float cw, string label, int current, string[] names, int[] values, string help)
        {
            // The label takes LabelW. The buttons share the rest equally, each 6 px narrower to
            // leave a gap.
            var lbl = new Rect(x, y, LabelW, RowH);
            UI.Text(lbl, label, UI.Small);
            if (UI.Hover(lbl)) tip = help;
            float bw = (cw - LabelW) / names.Length;
            // Returns current unless another button is clicked this pass. If current matches no
            // value, every button is clickable.
            int pick = current;
            for (int j = 0; j < names.Length; j++)
            {
                var b = new Rect(x + LabelW + j * bw, y + 3f, bw - 6f, 26f);
                // The selected option is drawn as a gold-tinted plate with no button, so clicking
                // it does nothing.
                if (values[j] == current)
                {
                    UI.PlateBox(b);
                    UI.Tex(new Rect(b.x + 2f, b.y + 2f, b.width - 4f, b.height - 4f), UI.White,
                        new Color(UI.Gold.r, UI.Gold.g, UI.Gold.b, 0.28f));
                    UI.Text(b, "<b><color=#ffe7a8>" + names[j] + "</color></b>", UI.SmallC);
                }
                else if (UI.Button(b, names[j], false, true)) pick = values[j];
                if (UI.Hover(b)) tip = help;
            }
            y += RowH;
            return pick;
        }

        bool Toggle(float x, ref float y, float cw, string label, bool on, string help)
        {
            // On is 1 and Off is 0, and the result is true only when On is picked. The label is
            // prepended in bold to the help text.
            return Choice(x, ref y, cw, label, on ? 1 : 0,
                new[] { "On", "Off" }, new[] { 1, 0 }, "<b>" + label + "</b>\n" + help) == 1;
        }

        /// <summary>Horizontal slider; returns the new value while dragging.</summary>
        float Slider(float x, ref float y, float cw, string label, string id, float value, float min, float max,
            Func<float, string> fmt, string help)
        {
            var lab = new Rect(x, y, LabelW, RowH);
            UI.Text(lab, label, UI.Small);
            // The track stops 70 px short of the row's end, leaving room for the value text 12 px
            // to its right.
            var track = new Rect(x + LabelW, y + 11f, cw - LabelW - 70f, 12f);
            // full-height hit area (also directly under the drawn track line)
            var hit = new Rect(track.x - 8f, y, track.width + 16f, RowH);
            // The hit area reaches 8 px past each end of the track and spans the full row height,
            // so the end values are easy to hit.
            if (UI.Hover(lab) || UI.Hover(hit)) tip = "<b>" + label + "</b>\n" + help;
            var ev = Event.current;
            // Only a left press inside the hit area claims the drag. From then on the slider
            // follows the mouse even outside its row, until release.
            if (ev.type == EventType.MouseDown && ev.button == 0 && hit.Contains(ev.mousePosition))
                sliderDrag = id;
            if (sliderDrag == id)
            {
                if (ev.type == EventType.MouseDown || ev.type == EventType.MouseDrag)
                {
                    // The mouse x maps to the clamped track fraction, then to the range. Example:
                    // track 200–500, range 4–20, mouse at 350 → 0.5 → 12. Past either end the
                    // value clamps to min or max.
                    value = Mathf.Lerp(min, max, Mathf.InverseLerp(track.x, track.xMax, ev.mousePosition.x));
                    // The event is consumed so no other control handles the drag.
                    ev.Use();
                }
                if (ev.type == EventType.MouseUp)
                {
                    sliderDrag = null;
                    ev.Use();
                }
            }
            float f = Mathf.InverseLerp(min, max, value);
            UI.Bar(track, f, null);
            // The 14 px knob is centred on the value's fraction of the track.
            UI.PlateBox(new Rect(track.x + track.width * f - 7f, track.y - 5f, 14f, 22f));
            UI.Text(new Rect(track.xMax + 12f, y, 60f, RowH), fmt(value), UI.Small);
            y += RowH;
            return value;
        }

        static Texture2D Gear()
        {
            // Built once into the static gearTex and reused afterwards.
            if (gearTex != null) return gearTex;
            gearTex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            float c = 31.5f;
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                // The centre is 31.5 so the 64 px image is symmetric. Eight cosine lobes mark the
                // teeth: where the cosine exceeds 0.35 the outer radius is 30, elsewhere 23.
                float dx = x - c, dy = y - c, d = Mathf.Sqrt(dx * dx + dy * dy);
                float toothOuter = (Mathf.Cos(Mathf.Atan2(dy, dx) * 8f) > 0.35f) ? 30f : 23f;
                float a = 0f;
                // Opaque ring between radius 10 and the outer edge.
                if (d <= toothOuter && d >= 10f) a = 1f;
                // Fades alpha across one pixel at both edges for smooth rims. Example: d = 30.2 in
                // a tooth gives 30.5 − 30.2 = 0.3.
                a *= Mathf.Clamp01(toothOuter + 0.5f - d) * Mathf.Clamp01(d - 9.5f);
                gearTex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(a)));
            }
            gearTex.Apply();
            gearTex.filterMode = FilterMode.Bilinear;
            return gearTex;
        }

        /// <summary>Point the camera at a position on the next open.</summary>
        public static void FocusOn(Vector3 p) { focusTarget = p; }

        /// <summary>Open the ship screen from another window.</summary>
        public static void OpenShip(int id)
        {
            // Does nothing without an instance. Otherwise it clears the selection and shows ship
            // id with the site and map closed.
            if (Instance == null) return;
            Instance.ClearSelection();
            Instance.selShip = id;
            Instance.siteOpen = 0;
            Instance.mapOpen = false;
        }

        // shore placement for harbors and shipyards
        Quaternion CoastPlacement(Vector3 p, Quaternion rot)
        {
            // Non-coast buildings, or no plan, reset the cached length and reason and keep the
            // caller's rotation.
            if (!Coast.Is(selected) || plan == null)
            {
                coastLen = 0f;
                coastWhy = null;
                return rot;
            }
            // Coast.Find reruns only on first use (NaN) or once the cursor is more than 0.5 m from
            // the last search point (0.25 squared). Otherwise the cached yaw and length are
            // reused.
            if (float.IsNaN(coastAt.x) || (p - coastAt).sqrMagnitude > 0.25f)
            {
                coastAt = p;
                coastLen = 0f;
                // On failure the length stays 0 and the reason is kept in coastWhy.
                if (Coast.Find(p, plan, selected, Plugin.GridOn.Value, out float yaw, out float len,
                    out string why))
                {
                    coastLen = len;
                    coastYaw = yaw;
                    coastWhy = null;
                }
                else coastWhy = why;
            }
            // A found coast overrides the rotation with its yaw. Otherwise the caller's rotation
            // stands.
            if (coastLen > 0f) rot = Quaternion.Euler(0f, coastYaw, 0f);
            DockGhost();
            return rot;
        }

        /// <summary>A dark planking strip across the harbor mouth, from the site
        /// corner to the shoreline, so the mouth is seen before anything is built.</summary>
        void DockGhost()
        {
            if (ghost == null) return;
            // The strip is recreated when missing or when the ghost has been replaced, since its
            // parent no longer matches. Its collider is removed.
            if (dockGhost == null || dockGhost.transform.parent != ghost.transform)
            {
                dockGhost = GameObject.CreatePrimitive(PrimitiveType.Cube);
                UnityEngine.Object.Destroy(dockGhost.GetComponent<Collider>());
                dockGhost.transform.SetParent(ghost.transform, false);
                var sh = Shader.Find("Sprites/Default");
                var r = dockGhost.GetComponent<Renderer>();
                // If Sprites/Default is not found, the cube keeps its own material.
                if (sh != null && r != null) r.material = new Material(sh);
            }
            bool boat = selected != null && selected.Type == BType.Fischer;
            float len = coastLen > 0f ? coastLen : 8f;
            // Fischer gets a 2 m wide strip, others 4 m. Without a found coast the length falls
            // back to 8 m.
            dockGhost.transform.localScale = new Vector3(boat ? 2f : 4f, 0.15f, len);
            // The strip starts 1 m inside the plan's far edge and runs outward: its centre is at
            // HalfD − 1 + len / 2.
            dockGhost.transform.localPosition = new Vector3(0f, 0.1f, plan.HalfD - 1f + len / 2f);
            var rr = dockGhost.GetComponent<Renderer>();
            // Blue means a coast was found; red means none.
            if (rr != null)
                rr.material.color = coastLen > 0f
                    ? new Color(0.55f, 0.85f, 1f, 0.45f)
                    : new Color(1f, 0.35f, 0.30f, 0.45f);
        }

        void HarborInfo(AnnoBuilding b, float x, ref float y, float cw)
        {
            Section(x, ref y, cw, "Fleet");
            var mine = Ships.All;
            if (mine.Count == 0)
            {
                UI.Text(new Rect(x, y, cw, 40f),
                    "<color=#b3b0a3>No ships yet. Build a Shipyard on the coast and order a ship there.</color>", WrapL);
                y += 48f;
            }
            // At most five rows are drawn from a snapshot copy. Clicking one opens that ship and
            // returns, skipping the rest of the panel.
            foreach (var s in mine.Take(5).ToArray())
            {
                var row = new Rect(x, y, cw, SelRowH);
                bool hov = UI.Hover(row);
                if (hov) UI.Nine(row, UI.SlotHi, 9);
                UI.Icon(new Rect(x + 4f, y + 2f, 26f, 26f), Icons.Piece(Ships.Kind(s.Kind).Prefab), 1f);
                UI.Text(new Rect(x + 36f, y, 170f, SelRowH), "<color=#f5d07a>" + s.Name + "</color>", UI.Small);
                UI.Text(new Rect(x + 200f, y, cw - 200f, SelRowH), Ships.StatusText(s), UI.Tiny);
                if (hov) tip = "<b>" + s.Name + "</b>  (" + Ships.Kind(s.Kind).Name + ")\n"
                    + "Click to open the ship and set up a trade route.";
                if (UI.Click(row)) { OpenShip(s.Id); return; }
                y += 32f;
            }
            // Ships past the first five are only counted, e.g. 8 ships → "+3 more".
            if (mine.Count > 5)
            {
                UI.Text(new Rect(x, y, cw, 18f), "+" + (mine.Count - 5) + " more", UI.Tiny);
                y += 20f;
            }
            y += 6f;
            Section(x, ref y, cw, "Sea trade");
            int ports = Ships.PortSites().Count();
            UI.Text(new Rect(x, y, cw, 40f),
                ports > 0
                    ? ports + " known settlements can be reached by sea. Ships sell your goods there and bring back what you buy."
                    : "<color=#b3b0a3>No known settlement at the coast yet – send scouts along the shore.</color>", WrapL);
            y += 44f;
        }

        void ShipyardInfo(AnnoBuilding b, float x, ref float y, float cw)
        {
            Section(x, ref y, cw, "Order a ship");
            // Card width fits four cards per row with 6 px gaps, three gaps being 18 px.
            float bw = (cw - 18f) / 4f;
            for (int i = 0; i < Ships.Kinds.Length; i++)
            {
                var k = Ships.Kinds[i];
                var r = new Rect(x + i * (bw + 6f), y, bw, 112f);
                // Locked kinds are dimmed, show the age they need instead of cargo, and get no
                // Build button.
                bool ok = Ships.KindUnlocked(i);
                bool hov = UI.Hover(r);
                UI.Nine(r, hov && ok ? UI.SlotHi : UI.Slot, 9);
                UI.Icon(new Rect(r.x + (r.width - 40) / 2f, r.y + 6f, 40f, 40f),
                    Icons.Piece(k.Prefab), ok ? 1f : 0.30f);
                UI.Text(new Rect(r.x, r.y + 48f, r.width, 18f),
                    ok ? k.Name : "<color=#b3b0a3>" + k.Name + "</color>", UI.SmallC);
                UI.Text(new Rect(r.x, r.y + 66f, r.width, 16f),
                    ok ? k.Cap + " cargo" : "<color=#ff7a62>Age " + Ages.Roman[k.Age] + "</color>",
                    UI.TinyC);
                Name("btn:ship" + i, r);
                // Ships.Order returning null means success and toasts "<name> ordered". Any string
                // it returns is toasted instead.
                if (ok && UI.Button(new Rect(r.x + 6f, r.yMax - 28f, r.width - 12f, 24f), "Build",
                    false, true))
                    Toast(Ships.Order(i) ?? k.Name + " ordered");
                if (hov) tip = "<b>" + k.Name + "</b>\n" + k.Desc
                    + "\n\nCargo: " + k.Cap + " goods per trip"
                    + "\nSpeed: " + k.Speed.ToString("F1") + " m/s"
                    + "\nBuild time: " + Mathf.RoundToInt(k.Build) + " s\n"
                    + Req(DevTools.FreeBuild || Economy.Has(k.Cost), "Cost: " + Defs.CostText(k.Cost)) + "\n"
                    + Req(ok, "Reached " + Ages.Name(k.Age));
            }
            y += 120f;
            Section(x, ref y, cw, "In the yard");
            var q = AnnoWorld.Data.ShipQueue;
            // An empty queue shows the fleet count against its limit.
            if (q.Count == 0)
            {
                UI.Text(new Rect(x, y, cw, 22f),
                    "<color=#b3b0a3>Nothing ordered  ·  fleet " + Ships.All.Count + " / " + Ships.MaxFleet + "</color>",
                    UI.Small);
            }
            else
            {
                // The head of the queue is shown with its progress bar. The others are listed by
                // name below it.
                UI.Text(new Rect(x, y, 260f, 22f), Ships.YardStatus, UI.Small);
                UI.Bar(new Rect(x + 270f, y + 5f, cw - 280f, 12f), Ships.QueueProgress, UI.FillGreen);
                if (q.Count > 1)
                    UI.Text(new Rect(x, y + 20f, cw, 18f),
                        (q.Count - 1) + " more waiting: "
                            + string.Join(", ", q.Skip(1).Select(k => Ships.Kind(k).Name).ToArray()),
                        UI.Tiny);
            }
            y += 42f;
        }
    }
}
