/*
 * Keeps the creator's planting presets for two kinds, rocks and vegetation. The built-in set for
 * each kind is merged with presets read from a JSON file under the config folder, cached per kind,
 * and written back with only user presets and changed built-ins. CrPreset picks the active preset
 * by the name held in a config entry and falls back to the first. CrPresetOptions draws the IMGUI
 * editor for that preset on every GUI pass, edits it in place and saves it, holding the save while
 * a preset slider is dragged. A biome catalog built from ZoneSystem's vegetation feeds the add
 * list, and CrVegStep turns one brush step into a count to plant or, with Shift, an erase.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    public partial class AnnoMode : MonoBehaviour
    {
        /// ------------------------------------------------------------------ creator: preset editor

        /// A preset with a name the mod knows ships with the mod; anything else is yours.
        private static CrVegPreset P(string name, float spacing, float smin, float smax, params object[] items)
        {
            var p = new CrVegPreset { Name = name, Spacing = spacing, ScaleMin = smin, ScaleMax = smax, Builtin = true };
            // Items alternate prefab name and weight, so ("Rock_3", 2, "Rock_4", 2) gives two
            // entries; a trailing name without a weight is dropped by the i + 1 bound.
            for (var i = 0; i + 1 < items.Length; i += 2)
                p.Items.Add(new CrVegItem { Prefab = (string)items[i], W = Convert.ToSingle(items[i + 1]) });
            return p;
        }

        /// <summary>
        /// Builds new objects on every call, which is what lets Reset take a fresh copy of a
        /// built-in; any kind other than KRock gets the vegetation set.
        /// </summary>
        private static List<CrVegPreset> Builtins(int kind)
        {
            if (kind == KRock)
                return new List<CrVegPreset>
                {
                    P("Boulders", 6f, .9f, 1.5f, "Rock_3", 2, "Rock_4", 2, "Rock_7_meadows", 1),
                    P("Pebbles", 1.5f, 1f, 1f, "Pickable_Stone", 3, "Pickable_Flint", 1),
                    P("Mountain rocks", 8f, .7f, 1.3f, "rock1_mountain", 2, "rock2_mountain", 2, "rock3_mountain", 1),
                    P("Coast rocks", 5f, .8f, 1.3f, "rock4_coast", 3, "rock2_heath", 1),
                    P("Mossy rocks", 5f, .8f, 1.3f, "rock4_forest", 3, "Rock_3", 1),
                    P("Giant stones", 15f, .6f, 1f, "highstone", 1, "widestone", 1, "RockFinger", 1),
                    P("Ore rocks", 10f, .9f, 1.1f, "rock4_copper", 1, "MineRock_Tin", 1),
                };
            return new List<CrVegPreset>
            {
                P("Meadow mix", 3.5f, .85f, 1.2f, "Beech1", 3, "Oak1", 1, "Birch1", 1, "Bush01", 2, "RaspberryBush", 1, "Pickable_Dandelion", 2),
                P("Dark forest", 3f, .85f, 1.2f, "FirTree", 4, "Pine_tree", 2, "Bush02_en", 1, "rock4_forest", 1, "Pickable_Mushroom", 1, "BlueberryBush", 1),
                P("Birch grove", 4f, .85f, 1.2f, "Birch1", 2, "Birch2", 2, "Bush01_heath", 1),
                P("Swamp", 4f, .85f, 1.2f, "SwampTree1", 3, "Bush02_en", 1, "Pickable_Thistle", 1),
                P("Rocky slope", 6f, .85f, 1.2f, "Rock_3", 2, "Rock_4", 2, "rock4_coast", 1, "rock2_heath", 1),
                P("Flower meadow", 2f, .85f, 1.2f, "Pickable_Dandelion", 3, "Pickable_Thistle", 1, "Bush01_heath", 1),
                P("Bushes", 1.8f, .85f, 1.2f, "Bush01", 2, "Bush01_heath", 2, "Bush02_en", 1),
            };
        }

        private static string PresetFile(int kind)
        {
            return Path.Combine(Paths.ConfigPath, Plugin.DataFolder, "creator", kind == KRock ? "rocks.json" : "vegetation.json");
        }
        private static ConfigEntry<string> PresetCfg(int kind)
        {
            return kind == KRock ? Plugin.CrRockPreset : Plugin.CrVegPreset;
        }

        /// <summary>
        /// The list is cached before the file is read, so a read that throws partway still leaves
        /// the built-ins and any presets added so far as the cached list. The cache is indexed by
        /// kind, so kind must be a valid index into crPresetLists.
        /// </summary>
        private static List<CrVegPreset> CrPresets(int kind = 0)
        {
            if (crPresetLists[kind] != null) return crPresetLists[kind];
            var list = Builtins(kind);
            crPresetLists[kind] = list;
            try
            {
                var file = PresetFile(kind);
                if (File.Exists(file))
                {
                    var store = MiniJson.Read<CrPresetFile>(File.ReadAllText(file));
                    if (store?.Presets != null)
                        foreach (var p in store.Presets)
                        {
                            if (p == null || string.IsNullOrEmpty(p.Name)) continue;
                            // A stored preset replaces a built-in only when its name matches and
                            // it is itself flagged built in. Any other preset is appended as the
                            // user's own, even if its name matches a built-in.
                            var i = list.FindIndex(q => q.Builtin && q.Name == p.Name);
                            if (i >= 0 && p.Builtin)
                            {
                                // Modified is set on load rather than trusted from the file, so
                                // the merged entry shows as changed and gets saved again.
                                p.Modified = true;
                                list[i] = p;
                            }
                            else
                            {
                                p.Builtin = false;
                                p.Modified = false;
                                list.Add(p);
                            }
                        }
                }
            }
            catch (Exception e)
            {
                Plugin.Warn("Presets: " + e.Message);
                // Keep a copy of the unreadable file so the next save cannot erase its presets.
                try
                {
                    var bad = PresetFile(kind);
                    // Overwrites any earlier .bak, so only the most recent unreadable file is
                    // kept.
                    if (File.Exists(bad)) File.Copy(bad, bad + ".bak", true);
                }
                catch (Exception e2) { Plugin.Warn("Presets backup: " + e2.Message); }
            }
            return list;
        }

        private static void CrSavePresets(int kind = 0)
        {
            try
            {
                // Built-ins ride along only when touched, so a save is still just the difference.
                var store = new CrPresetFile { Presets = CrPresets(kind).Where(p => !p.Builtin || p.Modified).ToList() };
                // Creates the creator folder on first save; the whole save is skipped with a
                // warning if the write throws.
                Directory.CreateDirectory(Path.GetDirectoryName(PresetFile(kind)));
                File.WriteAllText(PresetFile(kind), MiniJson.Write(store));
            }
            catch (Exception e) { Plugin.Warn("Presets save: " + e.Message); }
        }

        private static CrVegPreset CrPreset(int kind = 0)
        {
            var list = CrPresets(kind);
            var cfg = PresetCfg(kind);
            // A config name that no longer exists, for example after a rename elsewhere or a
            // deleted file, falls back to the first preset, which is a built-in.
            return list.FirstOrDefault(q => q.Name == cfg.Value) ?? list.FirstOrDefault();
        }

        private static string CrPresetTip(CrVegPreset p)
        {
            // Shares are relative to the summed weights: Pebbles (Stone 3, Flint 1) shows 75% and
            // 25%. With a total of 0 the percentages are left off instead of dividing by zero.
            var tot = p.Items.Sum(i => i.W);
            return string.Join(", ", p.Items.Select(i => CrNice(i.Prefab) + (tot > 0f ? " " + Mathf.RoundToInt(i.W / tot * 100) + "%" : "")).ToArray())
                + "\n" + Mathf.RoundToInt(p.ScaleMin * 100) + "–" + Mathf.RoundToInt(p.ScaleMax * 100) + " % size, " + p.Spacing.ToString("0.#") + " m apart"
                + (p.Builtin ? "\n<color=#b3b0a3>Built in" + (p.Modified ? ", changed by you" : "") + "</color>" : "");
        }

        /// ------------------------------------------------------------------ creator: what can be planted

        private static string CrNice(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return "?";
            if (CrNames.TryGetValue(prefab, out var nice)) return nice;
            // Fallback for names not in CrNames: "rock4_coast" becomes "rock4 coast", the regex
            // splits lower-to-digit into "rock 4 coast", and the first letter is raised to "Rock 4
            // coast".
            var s = prefab.Replace("Pickable_", "").Replace("_", " ");
            s = Regex.Replace(s, "([a-z])([A-Z0-9])", "$1 $2");
            return char.ToUpperInvariant(s[0]) + s.Substring(1);
        }
        private static Sprite CrVegIcon(string prefab)
        {
            // Checks run in order and the first substring match wins. "BlueberryBush" gets the
            // blueberry icon before the bush rule, "rock4_forest" gets Stone, and a null name
            // falls through to Wood.
            var s = (prefab ?? "").ToLowerInvariant();
            if (s.Contains("beech")) return Icons.Item("BeechSeeds");
            if (s.Contains("oak")) return Icons.Item("Acorn");
            if (s.Contains("birch")) return Icons.Item("BirchSeeds");
            if (s.Contains("fir")) return Icons.Item("FirCone");
            if (s.Contains("pine")) return Icons.Item("PineCone");
            if (s.Contains("swamp")) return Icons.Item("ElderBark") ?? Icons.Item("Wood");
            if (s.Contains("raspberry")) return Icons.Item("Raspberry");
            if (s.Contains("blueberry")) return Icons.Item("Blueberries");
            if (s.Contains("cloudberry")) return Icons.Item("Cloudberry");
            if (s.Contains("mushroom")) return Icons.Item("Mushroom");
            if (s.Contains("dandelion")) return Icons.Item("Dandelion");
            if (s.Contains("thistle")) return Icons.Item("Thistle");
            if (s.Contains("rock") || s.Contains("stone")) return Icons.Item("Stone");
            if (s.Contains("bush") || s.Contains("shrub")) return Icons.Item("Resin") ?? Icons.Item("Wood");
            return Icons.Item("Wood");
        }

        private static bool IsRockName(string n)
        {
            n = n.ToLowerInvariant();
            return RockWords.Any(w => n.Contains(w));
        }
        /// The creator's picker part: biome → prefabs, from the loaded ZoneSystem; for rocks only
        /// the prefabs whose names read as rocks.
        private static Dictionary<string, List<string>> CrCatalog(int kind)
        {
            // Rocks are a filtered view of the same catalog, and biomes left with no rock-like
            // names are dropped.
            var all = CrCatalogAll();
            if (kind != KRock) return all;
            var rocks = new Dictionary<string, List<string>>();
            foreach (var kv in all)
            {
                var list = kv.Value.Where(IsRockName).ToList();
                if (list.Count > 0) rocks[kv.Key] = list;
            }
            return rocks;
        }
        private static Dictionary<string, List<string>> CrCatalogAll()
        {
            // Only a non-empty catalog is cached, so calls made before the world has loaded keep
            // retrying.
            if (crCatalog != null && crCatalog.Count > 0) return crCatalog;
            var d = new Dictionary<string, List<string>>();
            var zs = ZoneSystem.instance;
            if (zs == null || zs.m_vegetation == null) return d; // not loaded yet → retry later
            foreach (var v in zs.m_vegetation)
            {
                if (v == null || v.m_prefab == null) continue;
                var name = v.m_prefab.name;
                // Names starting with "_" and prefabs without a ZNetView are skipped, so only
                // networked objects are offered.
                if (name.StartsWith("_") || v.m_prefab.GetComponent<ZNetView>() == null) continue;
                var biome = "Other";
                // Enum.GetValues runs in ascending value order, so vegetation allowed in several
                // biomes is listed only under the lowest-valued set flag; with none set it goes to
                // "Other".
                foreach (Heightmap.Biome b in Enum.GetValues(typeof(Heightmap.Biome)))
                    if (b != Heightmap.Biome.None && (v.m_biome & b) != 0) { biome = b.ToString(); break; }
                if (!d.TryGetValue(biome, out var list)) { list = new List<string>(); d[biome] = list; }
                if (!list.Contains(name)) list.Add(name);
            }
            // Names are de-duplicated per biome and sorted alphabetically for the picker.
            foreach (var l in d.Values) l.Sort();
            crCatalog = d;
            return d;
        }

        private void CrPresetOptions(float x, ref float y, float w, int kind)
        {
            // Runs on every IMGUI event. After Copy, Delete or Reset it returns at once, so the
            // rest of the pass never draws a preset that was just swapped out.
            var p = CrPreset(kind);
            if (p == null) return;
            var cfg = PresetCfg(kind);
            var what = kind == KRock ? "rocks" : "plants, trees or rocks";
            CrLabel(x, ref y, w, "Preset");
            UI.Text(new Rect(x, y, w, 26), p.Name + (p.Builtin ? "  <color=#b3b0a3>(built in" + (p.Modified ? ", changed" : "") + ")</color>" : ""), UI.Small);
            y += SelRowH;
            var half = new Rect(x, y, (w - 6) / 2f, SelRowH);
            if (EdChip(half, "Copy", false, "crveg:copy", "Make a new preset from this one."))
            { CrCopyPreset(p, kind); return; }
            if (!p.Builtin && EdChip(new Rect(half.xMax + 6, y, half.width, SelRowH), "Delete", false, "crveg:delete", "Deletes this preset."))
            {
                // Only user presets can be deleted, so the built-ins remain and index 0 is always
                // available to select afterwards.
                CrPresets(kind).Remove(p); CrSavePresets(kind); cfg.Value = CrPresets(kind)[0].Name; return;
            }
            if (p.Builtin && p.Modified && EdChip(new Rect(half.xMax + 6, y, half.width, SelRowH), "Reset", false, "crveg:reset", "Back to how it came with the mod."))
            {
                // Reset puts a fresh built-in at the same position. That copy is unmodified, so
                // the save drops it from the file.
                var fresh = Builtins(kind).FirstOrDefault(q => q.Name == p.Name);
                var list = CrPresets(kind);
                var i = list.IndexOf(p);
                if (fresh != null && i >= 0) { list[i] = fresh; CrSavePresets(kind); }
                return;
            }
            y += 38;

            if (!p.Builtin)
            {
                CrLabel(x, ref y, w, "Name");
                var nr = new Rect(x, y, w, SelRowH);
                GUI.SetNextControlName("crvegname");
                // Only user presets can be renamed. A rename is taken only when it is non-blank
                // and unique among the other presets, and it is saved and reselected on each
                // accepted keystroke.
                var n = GUI.TextField(nr, p.Name, 40, UI.Field);
                // Records whether the name field holds keyboard focus; it is cleared for
                // built-ins, which have no field.
                crTyping = GUI.GetNameOfFocusedControl() == "crvegname";
                if (n != p.Name && n.Trim().Length > 0 && !CrPresets(kind).Any(q => q != p && q.Name == n))
                { p.Name = n; cfg.Value = n; CrSavePresets(kind); }
                y += 38;
            }
            else crTyping = false;
            var ch = false;
            CrLabel(x, ref y, w, "Size");
            var smin = CrSlider(x, ref y, w, "Smallest", "brush_crps0", p.ScaleMin, 0.2f, 3f, v => Mathf.RoundToInt(v * 100) + " %", "Smallest random size (100 % = normal Valheim size).");
            // Snaps to 0.05 steps and never goes above the largest size: dragging to 1.63 gives
            // Round(32.6)/20 = 1.65, then Min with ScaleMax.
            if (Mathf.Abs(smin - p.ScaleMin) > 0.001f) { p.ScaleMin = Mathf.Min(Mathf.Round(smin * 20) / 20f, p.ScaleMax); ch = true; }
            var smax = CrSlider(x, ref y, w, "Largest", "brush_crps1", p.ScaleMax, 0.2f, 4f, v => Mathf.RoundToInt(v * 100) + " %", "Largest random size.");
            // The mirror case: the largest size is kept at or above the smallest.
            if (Mathf.Abs(smax - p.ScaleMax) > 0.001f) { p.ScaleMax = Mathf.Max(Mathf.Round(smax * 20) / 20f, p.ScaleMin); ch = true; }

            CrLabel(x, ref y, w, "Mix");
            // The total is taken once before the loop and floored at 0.001 so the share labels
            // never divide by zero.
            var tot = Mathf.Max(.001f, p.Items.Sum(i => i.W));
            for (var i = 0; i < p.Items.Count; i++)
            {
                var it = p.Items[i];
                var missing = ZNetScene.instance == null || ZNetScene.instance.GetPrefab(it.Prefab) == null;
                var label = CrNice(it.Prefab) + (missing ? " <color=#b3b0a3>(missing)</color>" : "");
                // The label previews this item's share at the dragged weight: with weights 3 and
                // 1, dragging the 1 to 2 shows 2 / (4 - 1 + 2) = 40 %.
                var wv = CrSlider(x, ref y, w - 40, label, "brush_crvw" + i, it.W, 0f, 5f, v => Mathf.RoundToInt(v / Mathf.Max(.001f, tot - it.W + v) * 100) + " %", "How often this one is picked.");
                // Weights snap to 0.1 steps. Slider ids "brush_crvw…" do not start with
                // "brush_crp", so weight changes save as they happen instead of waiting for the
                // drag to end.
                if (Mathf.Abs(wv - it.W) > 0.01f) { it.W = Mathf.Round(wv * 10) / 10f; ch = true; }
                // Placed relative to y, which CrSlider has already advanced, so the button sits
                // beside the row just drawn.
                var del = new Rect(x + w - RowH, y - 58, RowH, 28);
                // The last item cannot be removed. The loop breaks after a removal because the
                // later indices have shifted.
                if (p.Items.Count > 1 && EdChip(del, "✕", false, "crveg:del" + i, "Remove from the mix"))
                { p.Items.RemoveAt(i); ch = true; break; }
            }

            // ---- adding: pick a biome, then from its list
            var addR = new Rect(x, y, w, SelRowH);
            // The biome list stays open across GUI passes through the crAddOpen field.
            if (EdChip(addR, crAddOpen ? "Close list" : "+  Add " + what, crAddOpen, "crveg:add", kind == KRock ? "All rocks and stones in Valheim, sorted by biome." : "Everything that grows in Valheim, sorted by biome."))
                crAddOpen = !crAddOpen;
            y += 38;
            if (crAddOpen)
            {
                // Rocks reuse the plant catalog, so the biome list can end up oddly short.
                var cat = CrCatalog(kind);
                var order = new[] { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth", "Ocean", "Other" };
                // Biomes follow the fixed order, and names not in it get 50 and sort after all
                // known ones.
                var keys = cat.Keys.OrderBy(k => { var i = Array.IndexOf(order, k); return i < 0 ? 50 : i; }).ToArray();
                var names = keys.Select(k => k == "BlackForest" ? "Black Forest" : k == "AshLands" ? "Ashlands" : k == "DeepNorth" ? "Deep North" : k).ToArray();
                // Keeps the chosen biome valid when the catalog or kind changes by falling back to
                // the first biome shown.
                if (keys.Length > 0 && Array.IndexOf(keys, crAddBiome) < 0) crAddBiome = keys[0];
                var bi = CrChips(x, ref y, w, names, Array.IndexOf(keys, crAddBiome), "crvegbiome", null, 3);
                if (bi >= 0) crAddBiome = keys[bi];
                if (cat.TryGetValue(crAddBiome, out var list))
                {
                    const int H = 260;
                    var view = new Rect(x, y, w, H);
                    UI.Nine(view, UI.Slot, 9);
                    // Content height grows with the list, so long biomes scroll within the fixed
                    // 260 px view.
                    crCatScroll = GUI.BeginScrollView(view, crCatScroll, new Rect(0, 0, w - 20, list.Count * SelRowH + 6));
                    for (var i = 0; i < list.Count; i++)
                    {
                        var r = new Rect(4, 3 + i * SelRowH, w - 28, 28);
                        var have = p.Items.Any(q => q.Prefab == list[i]);
                        if (UI.Hover(r)) UI.Nine(r, UI.SlotHi, 9);
                        UI.Icon(new Rect(r.x + 4, r.y + 3, 22, 22), CrVegIcon(list[i]));
                        UI.Text(new Rect(r.x + 32, r.y, r.width - 40, r.height), (have ? "<color=#f5d07a>✓ </color>" : "+ ") + CrNice(list[i]), UI.Small);
                        // A prefab already in the mix is shown ticked and ignores clicks; new
                        // entries start at weight 1.
                        if (UI.Click(r) && !have)
                        { p.Items.Add(new CrVegItem { Prefab = list[i], W = 1f }); ch = true; }
                    }
                    GUI.EndScrollView();
                    y += H + 8;
                }
            }
            CrLabel(x, ref y, w, "Brush");
            CrShapeChips(x, ref y, w);
            // Brush shape and size are global config rather than part of the preset, so they never
            // set ch.
            CrSizeSlider(x, ref y, w, "Brush size", "Half the width of the brush. Keys: " + In.SizeKeys + ".");
            var den = CrSlider(x, ref y, w, "Density", "brush_crpd", p.Density, 0.1f, 3f, v => Mathf.RoundToInt(v * 100) + " %", "How much is placed per stroke.");
            // Density snaps to 0.05 steps, spacing to 0.1 m and the steepest slope to whole
            // degrees.
            if (Mathf.Abs(den - p.Density) > 0.001f) { p.Density = Mathf.Round(den * 20) / 20f; ch = true; }
            var sp = CrSlider(x, ref y, w, "Spacing", "brush_crps", p.Spacing, 0.8f, 25f, v => v.ToString("F1") + " m", "Minimum distance between two of them.");
            if (Mathf.Abs(sp - p.Spacing) > 0.01f) { p.Spacing = Mathf.Round(sp * 10) / 10f; ch = true; }
            var slope = CrSlider(x, ref y, w, "Steepest slope", "brush_crpsl", p.MaxSlope, 5f, 80f, v => Mathf.RoundToInt(v) + "°", "Nothing is placed on ground steeper than this.");
            if (Mathf.Abs(slope - p.MaxSlope) > 0.1f) { p.MaxSlope = Mathf.Round(slope); ch = true; }
            UI.Text(new Rect(x, y, w, 40), "<color=#b3b0a3>Hold Shift while painting to remove only what is in this mix.</color>", UI.TinyWrap);
            y += 40;
            if (ch)
            {
                // Any edit to a built-in marks it changed, so the next save writes it to the file.
                if (p.Builtin) p.Modified = true;
                // While a preset slider whose id starts with "brush_crp" is dragged, the save is
                // held in crPresetSave as kind + 1, so 0 can mean nothing pending.
                if (sliderDrag == null || !sliderDrag.StartsWith("brush_crp")) CrSavePresets(kind);
                else crPresetSave = kind + 1; // while dragging: save when the drag ends
            }
            // The held save is written on the first pass after sliderDrag clears, for whichever
            // kind was stored.
            if (crPresetSave > 0 && sliderDrag == null)
            { CrSavePresets(crPresetSave - 1); crPresetSave = 0; }
        }
        /// Round or square, and the square's angle.
        private void CrShapeChips(float x, ref float y, float w)
        {
            var half = new Rect(x, y, (w - 6) / 2f, SelRowH);
            if (EdChip(half, "Round", !Plugin.BrushSquare.Value, "crshape:round")) Plugin.BrushSquare.Value = false;
            if (EdChip(new Rect(half.xMax + 6, y, half.width, SelRowH), "Square", Plugin.BrushSquare.Value, "crshape:square", "Key: B"))
                Plugin.BrushSquare.Value = true;
            y += SelRowH + 8;
            // The angle slider is shown only for the square brush and not in Ed.Paint; EdSnapAngle
            // handles the snapping.
            if (Plugin.BrushSquare.Value && ed != Ed.Paint)
            {
                var a = Plugin.BrushAngle.Value;
                var na = CrSlider(x, ref y, w, "Angle" + (EdAligned ? "   <color=#8fe08f>✓ straight</color>" : ""), "brush_crangle", a, 0f, 89f, v => Mathf.RoundToInt(v) + "°",
                    "Turn the square brush. At 0° and 45° the edges run perfectly straight along Valheim's terrain grid – it snaps there. Keys: R and Shift+R (15° steps).");
                if (Mathf.Abs(na - a) > 0.01f) Plugin.BrushAngle.Value = EdSnapAngle(na);
            }
        }

        private void CrCopyPreset(CrVegPreset src, int kind)
        {
            // Built-ins copy to "My " plus the lowercased name, for example "My dark forest", and
            // user presets get " copy" appended.
            var baseName = src.Builtin ? "My " + src.Name.ToLowerInvariant() : src.Name + " copy";
            var name = baseName;
            // The for header tries the base name first, then "… 2", "… 3" and so on until no
            // preset uses it.
            for (var n = 2; CrPresets(kind).Any(q => q.Name == name); name = baseName + " " + (n++)) { }
            // Items are copied one by one, so editing the copy leaves the source's mix untouched.
            var cp = new CrVegPreset { Name = name, Density = src.Density, Spacing = src.Spacing, ScaleMin = src.ScaleMin, ScaleMax = src.ScaleMax, MaxSlope = src.MaxSlope };
            foreach (var it in src.Items) cp.Items.Add(new CrVegItem { Prefab = it.Prefab, W = it.W });
            CrPresets(kind).Add(cp);
            CrSavePresets(kind); PresetCfg(kind).Value = name;
            Toast("Preset \"" + name + "\" created");
        }
        private void CrVegStep(Vector3 c, float r, bool square, int kind = 0)
        {
            var p = CrPreset(kind);
            if (p == null || p.Items.Count == 0 || ZNetScene.instance == null) return;
            var inside = Inside(c, r, square);
            if (In.Shift) { CrVegErase(c, r, inside, p); return; }
            // The count scales with brush area: a round brush of radius 5 at density 1 gives 78.5
            // / 100 × 1.2 ≈ 0.94, which rounds to 1. Radius 20 at density 2 gives about 30. The
            // result is always kept between 1 and 40.
            var n = Mathf.Clamp(Mathf.RoundToInt((square ? 4 * r * r : Mathf.PI * r * r) / 100f * p.Density * 1.2f), 1, 40);
            CrVegPlant(c, r, inside, p, n);
            // Usage is recorded under a key that depends on the kind, and only for planting, since
            // the Shift path returns earlier.
            Features.Use(kind == KRock ? "creator.rocks" : "creator.vegetation");
        }
    }
}
