/*
 * Turns mouse input into world edits. Each frame the brush update finds the ground under the
 * cursor and draws a ring. While the left button is held it fires a timed step that clears, plants
 * trees or rocks, paints ground, or reshapes heights through a per-point falloff. A press opens an
 * edit step and release commits it; planting records each spawned object into that step, and
 * painting first copies each touched terrain compiler's paint arrays there so RestorePaint can
 * write them back and save. Selection turns a drag into a whole-metre rectangle that the helpers
 * at the end walk and measure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValheimAnno
{
    // ---------------- In-game world editor ----------------
    // Brush tools that sculpt, paint or plant the ground under the mouse, plus a rectangle selection.
    // Every brush step is recorded into the current edit step so it can be undone.
    public partial class AnnoMode
    {
        // ----- planting -----

        static string PickTree(Vector3 p)
        {
            // Picks a tree prefab name for spot p: a fixed species from the setting, or a
            // biome-based pool for any other value. Repeated names weight the draw, so the
            // fallback pool gives Beech1 four chances in six.
            string[] pool;
            switch (Plugin.EdTree.Value)
            {
                case "Beech": pool = new[] { "Beech1" }; break;
                case "Oak": pool = new[] { "Oak1" }; break;
                case "Birch": pool = new[] { "Birch1", "Birch2" }; break;
                case "Fir": pool = new[] { "FirTree" }; break;
                case "Pine": pool = new[] { "Pine_tree" }; break;
                default:
                    Heightmap.Biome biome = Heightmap.FindBiome(p);
                    // the newer biomes take whatever the game itself grows there
                    if (biome == Heightmap.Biome.Mistlands || biome == Heightmap.Biome.AshLands || biome == Heightmap.Biome.DeepNorth)
                    {
                        string[] veg = BiomeVeg(biome, false);
                        // Returns only when the biome table yields at least one name; an empty
                        // table falls through to the fixed pools below, where DeepNorth gets
                        // FirTree.
                        if (veg.Length != 0) return veg[UnityEngine.Random.Range(0, veg.Length)];
                    }
                    if (biome == Heightmap.Biome.BlackForest) pool = new[] { "FirTree", "FirTree", "Pine_tree", "Beech1" };
                    else if (biome == Heightmap.Biome.Swamp) pool = new[] { "SwampTree1" };
                    else if (biome == Heightmap.Biome.Mountain || biome == Heightmap.Biome.DeepNorth) pool = new[] { "FirTree" };
                    else if (biome == Heightmap.Biome.Plains) pool = new[] { "Birch1", "Birch2" };
                    else pool = new[] { "Beech1", "Beech1", "Beech1", "Beech1", "Oak1", "Birch1" };
                    break;
            }
            // Four random draws are allowed because a pool name may not be registered as a prefab;
            // when every name exists, the first draw returns.
            for (int i = 0; i < 4; i++)
            {
                string name = pool[UnityEngine.Random.Range(0, pool.Length)];
                if (ZNetScene.instance.GetPrefab(name) != null) return name;
            }
            // Falls back to Beech1, and to null when even that is missing, which EdPlant counts as
            // a wasted attempt.
            return ZNetScene.instance.GetPrefab("Beech1") != null ? "Beech1" : null;
        }

        /// <summary>The trees (or rocks) the game's own vegetation table grows in a biome; cached per biome.</summary>
        public static string[] BiomeVeg(Heightmap.Biome b, bool rocks)
        {
            // Trees and rocks get separate cache entries, e.g. Swamp gives "Swamp_t" and
            // "Swamp_r".
            string key = b.ToString() + (rocks ? "_r" : "_t");
            // Cached arrays are returned without rescanning, empty ones included; nothing here
            // clears the cache, so later changes to the vegetation table go unseen.
            if (biomeVeg.TryGetValue(key, out string[] cached)) return cached;
            List<string> names = new List<string>();
            try
            {
                foreach (ZoneSystem.ZoneVegetation v in ZoneSystem.instance.m_vegetation)
                {
                    // m_biome is a flag mask, so an entry that lists several biomes counts for
                    // each of them.
                    if (v == null || !v.m_enable || v.m_prefab == null || (v.m_biome & b) == 0) continue;
                    GameObject prefab = v.m_prefab;
                    bool isTree = prefab.GetComponent<TreeBase>() != null;
                    // Anything whose prefab name contains "rock" counts as a rock, even without a
                    // mining component.
                    bool isRock = prefab.GetComponent<MineRock>() != null || prefab.GetComponent<MineRock5>() != null || prefab.name.ToLowerInvariant().Contains("rock");
                    if (rocks ? !isRock : !isTree) continue;
                    // Drops names the network scene cannot spawn, cliff pieces, and repeats from
                    // entries that share a prefab.
                    if (ZNetScene.instance.GetPrefab(prefab.name) == null || prefab.name.ToLowerInvariant().Contains("cliff") || names.Contains(prefab.name)) continue;
                    names.Add(prefab.name);
                }
            }
            catch (Exception e) { Plugin.Quiet(e, "Ed.BiomeVeg"); }
            // After an exception, the names gathered so far are still cached, possibly as an empty
            // array.
            cached = names.ToArray();
            biomeVeg[key] = cached;
            return cached;
        }

        static string PickRock(Vector3 p)
        {
            // The game's own table is used only for the three newer biomes, and only when it
            // offers rocks; otherwise any spawnable name from RockPrefabs.
            Heightmap.Biome biome = Heightmap.FindBiome(p);
            if (biome == Heightmap.Biome.Mistlands || biome == Heightmap.Biome.AshLands || biome == Heightmap.Biome.DeepNorth)
            {
                string[] veg = BiomeVeg(biome, true);
                if (veg.Length != 0) return veg[UnityEngine.Random.Range(0, veg.Length)];
            }
            return PickRock();
        }

        static string PickRock()
        {
            // The filter runs on every call, so this returns null when no listed rock prefab is
            // registered.
            string[] found = RockPrefabs.Where(n => ZNetScene.instance.GetPrefab(n) != null).ToArray();
            return found.Length != 0 ? found[UnityEngine.Random.Range(0, found.Length)] : null;
        }

        // something planted or built already stands within spacing of this spot
        static bool EdCrowded(float x, float z, float ground, float spacing)
        {
            // Probes a sphere centred 1.5 m above the ground on all layers, ignoring triggers;
            // with tree spacing 3.4, any tree, rock or piece within 3.4 m counts.
            foreach (Collider c in Physics.OverlapSphere(new Vector3(x, ground + 1.5f, z), spacing, -1, QueryTriggerInteraction.Ignore))
            {
                if (c.GetComponentInParent<TreeBase>() != null || c.GetComponentInParent<MineRock>() != null || c.GetComponentInParent<MineRock5>() != null) return true;
                if (c.GetComponentInParent<Piece>() != null) return true;
                // Rocks without a mining component are caught by the name of their top-level
                // object.
                string root = c.transform.root.name.ToLowerInvariant();
                if (root.StartsWith("rock") || root.Contains("_rock")) return true;
            }
            return false;
        }

        /// <summary>
        /// Makes a given number of random tries in the square of half-size half around center, and
        /// the inside test trims that square to the real brush shape. Returns how many objects were
        /// spawned.
        /// </summary>
        int EdPlant(Vector3 center, float half, Func<Vector3, bool> inside, bool rocks, int attempts, List<TerrainWriter.Plot> plots = null)
        {
            if (ZNetScene.instance == null) return 0;
            // The plot list is fetched once per call unless a caller passes one in to share.
            if (plots == null) plots = TerrainWriter.Plots();
            float water = AnnoWorld.Water;
            int made = 0;
            float spacing = rocks ? 7f : 3.4f;
            for (int i = 0; i < attempts; i++)
            {
                float x = center.x + UnityEngine.Random.Range(-half, half);
                float z = center.z + UnityEngine.Random.Range(-half, half);
                Vector3 p = new Vector3(x, 0f, z);
                // Samples outside the brush shape, or on terrain TerrainWriter reports as not
                // loaded, are dropped and still use up an attempt.
                if (!inside(p) || !TerrainWriter.Loaded(x, z)) continue;
                float ground = Util.Ground(p);
                // Rejects spots less than 0.6 m above water, within 3 m of a plot, or on a road
                // cell.
                if (ground < water + 0.6f || TerrainWriter.InPlot(plots, x, z, 3f) || Roads.IsRoadCell(p)) continue;
                // trees stay off steep slopes; rocks don't mind
                float groundX = Util.Ground(new Vector3(x + 1.5f, 0f, z));
                float groundZ = Util.Ground(new Vector3(x, 0f, z + 1.5f));
                // Compares the ground 1.5 m along x and along z; a difference over 2.2 m in
                // either, about a 56° slope, rejects a tree.
                if (!rocks && (Mathf.Abs(groundX - ground) > 2.2f || Mathf.Abs(groundZ - ground) > 2.2f)) continue;
                // Rocks need 7 m of clear space, trees 3.4 m.
                if (EdCrowded(x, z, ground, spacing)) continue;
                string name = rocks ? PickRock(p) : PickTree(p);
                GameObject prefab = name != null ? ZNetScene.instance.GetPrefab(name) : null;
                if (prefab == null) continue;
                Quaternion rot = rocks
                    ? Quaternion.Euler(UnityEngine.Random.Range(-8f, 8f), UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(-8f, 8f))
                    : Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                // Rocks sink 0.4 m and tilt up to 8° on two axes; trees sink 0.05 m and only turn
                // about the vertical.
                ZNetView nview = Instantiate(prefab, new Vector3(x, ground - (rocks ? 0.4f : 0.05f), z), rot).GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid()) continue;
                // Random uniform scale: 0.55 to 1.1 for rocks, 0.85 to 1.25 for trees. A failure
                // to scale is logged quietly and the object still counts.
                float scale = rocks ? UnityEngine.Random.Range(0.55f, 1.1f) : UnityEngine.Random.Range(0.85f, 1.25f);
                try { nview.SetLocalScale(Vector3.one * scale); } catch (Exception e) { Plugin.Quiet(e, "Ed.Plant"); }
                // Recording the ZDO id ties the object to the open edit step; without an open step
                // the object is planted but not recorded.
                if (edCur != null) edCur.Made.Add(nview.GetZDO().m_uid);
                made++;
            }
            if (made > 0) Features.Use("editor.nature");
            return made;
        }

        // ----- paint snapping: TC-level recording (safe, no game-state side effects) -----

        static void PInit()
        {
            // The reflection lookups run once. A lookup that fails leaves its field null, and
            // callers check those fields before use.
            if (pInit) return;
            pInit = true;
            fPMask = AccessTools.Field(typeof(TerrainComp), "m_paintMask");
            fPMod = AccessTools.Field(typeof(TerrainComp), "m_modifiedPaint");
            fPOps = AccessTools.Field(typeof(TerrainComp), "m_operations");
            fPNview = AccessTools.Field(typeof(TerrainComp), "m_nview");
            mPSave = AccessTools.Method(typeof(TerrainComp), "Save");
        }

        // remember each touched terrain compiler's paint once per step, so undo can put it back
        void SnapPaint(Vector3 center, float radius)
        {
            // Snapshots are taken only while an edit step is open to hold them.
            if (edCur == null) return;
            PInit();
            if (fPMask == null || fPMod == null) return;
            List<Heightmap> maps = new List<Heightmap>();
            // Searches 2 m beyond the brush radius so heightmaps at the edge are included.
            Heightmap.FindHeightmap(center, radius + 2f, maps);
            foreach (Heightmap hm in maps)
            {
                if (hm == null || hm.IsDistantLod) continue;
                TerrainComp tc = hm.GetAndCreateTerrainCompiler();
                // Each compiler is copied once per step, so the snapshot holds its paint from
                // before the step's first dab and later dabs do not overwrite it.
                if (tc == null || edCur.Paint.Any(s => s.TC == tc)) continue;
                Color[] mask = fPMask.GetValue(tc) as Color[];
                bool[] mod = fPMod.GetValue(tc) as bool[];
                // Clones keep the snapshot separate from paint written into the live arrays
                // afterwards.
                if (mask != null && mod != null)
                    edCur.Paint.Add(new PaintSnap { TC = tc, HM = hm, Mask = (Color[])mask.Clone(), Mod = (bool[])mod.Clone() });
            }
        }

        static void RestorePaint(PaintSnap s)
        {
            PInit();
            if (s.TC == null || fPMask == null || fPMod == null || mPSave == null) return;
            Color[] mask = fPMask.GetValue(s.TC) as Color[];
            bool[] mod = fPMod.GetValue(s.TC) as bool[];
            if (mask == null || mod == null) return;
            // Copies into the live arrays in place, cut to the shorter length if the sizes differ.
            Array.Copy(s.Mask, mask, Mathf.Min(mask.Length, s.Mask.Length));
            Array.Copy(s.Mod, mod, Mathf.Min(mod.Length, s.Mod.Length));
            ZNetView nview = fPNview != null ? fPNview.GetValue(s.TC) as ZNetView : null;
            // Takes ownership when another peer holds it, then bumps the operation counter, calls
            // Save(false) and pokes the heightmap so it rebuilds.
            if (nview != null && nview.IsValid() && !nview.IsOwner()) nview.ClaimOwnership();
            if (fPOps != null) fPOps.SetValue(s.TC, (int)fPOps.GetValue(s.TC) + 1);
            mPSave.Invoke(s.TC, new object[] { false });
            if (s.HM != null) s.HM.Poke(1, false);
        }

        /// <summary>
        /// Maps the paint kind to the first terrain tool found, trying a v2 name before an older
        /// one. Grass and unknown kinds use the replant tool; an unknown kind then paints as
        /// Cultivate.
        /// </summary>
        void EdPaint(Vector3 center, float radius, string type = null)
        {
            string kind = type ?? Plugin.EdPaint.Value;
            GameObject tool = kind == "Dirt" ? TerrainTools.Find(new[] { "path_v2", "path" })
                : kind == "Paved" ? TerrainTools.Find(new[] { "paved_road_v2", "paved_road" })
                : kind == "Cultivated" ? TerrainTools.Find(new[] { "cultivate_v2", "cultivate" })
                : TerrainTools.Find(new[] { "replant_v2", "replant" });
            if (tool == null) { Toast("Paint not found: " + kind); return; }
            // The snapshot must come before the operation so it holds the paint from before this
            // dab.
            SnapPaint(center, radius);
            Vector3 at = new Vector3(center.x, Util.Ground(center), center.z);
            TerrainTools.Op(tool, at, Quaternion.identity, s =>
            {
                // Turns the tool into pure paint: no levelling, raising or smoothing, a radius of
                // at least 1 m, and full strength.
                s.m_level = false;
                s.m_raise = false;
                s.m_smooth = false;
                s.m_paintHeightCheck = false;
                s.m_paintCleared = true;
                s.m_paintRadius = Mathf.Max(1f, radius);
                s.m_paintStrength = 1f;
                if (kind == "Grass") s.m_paintType = TerrainModifier.PaintType.Reset;
                else if (kind == "Dirt") s.m_paintType = TerrainModifier.PaintType.Dirt;
                else if (kind == "Paved") s.m_paintType = TerrainModifier.PaintType.Paved;
                else s.m_paintType = TerrainModifier.PaintType.Cultivate;
                // A missing or empty curve is replaced by a flat one, which gives full strength
                // across the whole radius.
                if (s.m_paintCurve == null || s.m_paintCurve.length == 0)
                    s.m_paintCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));
            });
            Features.Use("editor.paint");
        }

        // ----- noise -----

        static float Fbm(float x, float z)
        {
            // Four Perlin octaves, each at half the amplitude and about twice the frequency.
            // Dividing by the summed amplitudes (0.9375) keeps the result within Perlin's range.
            float sum = 0f, amp = 0.5f, freq = 0.045f, norm = 0f;
            for (int i = 0; i < 4; i++)
            {
                sum += amp * Mathf.PerlinNoise(x * freq + 311.7f, z * freq + 97.3f);
                norm += amp;
                amp *= 0.5f;
                freq *= 2.03f;
            }
            return sum / norm;
        }

        static float Ridge(float x, float z)
        {
            float sum = 0f, amp = 0.5f, freq = 0.03f, norm = 0f;
            for (int i = 0; i < 4; i++)
            {
                // Folding each octave as 1 - |2n - 1| turns mid-range noise into a peak of 1 and
                // both extremes into 0, which forms ridge lines.
                sum += amp * (1f - Mathf.Abs(2f * Mathf.PerlinNoise(x * freq + 51.3f, z * freq + 17.9f) - 1f));
                norm += amp;
                amp *= 0.5f;
                freq *= 2.1f;
            }
            return sum / norm;
        }

        static float Smooth01(float u)
        {
            u = Mathf.Clamp01(u);
            // Smoothstep with flat ends, e.g. 0.5 → 0.5 and 0.25 → 0.15625; input is clamped
            // first.
            return u * u * (3f - 2f * u);
        }

        // ----- the brush -----

        void UpdateEdBrush()
        {
            // The shape toggle is ignored in Paint mode, and the hint text below leaves it out
            // there too.
            if (In.Pressed(Key.B) && ed != Ed.Paint)
            {
                Plugin.BrushSquare.Value = !Plugin.BrushSquare.Value;
                Toast(Plugin.BrushSquare.Value ? "Square brush" : "Round brush");
            }
            // Turning applies only while the square brush is in use; Shift turns the other way.
            if (EdSquare && In.Pressed(Key.R)) EdRotateBrush(In.Shift ? -15f : 15f);
            // With no ground under the cursor, everything below is skipped, including the release
            // check, so an open stroke stays open until the cursor is over ground again.
            if (!MouseGround(out Vector3 at)) { HideRing(); return; }
            float size = Plugin.BrushSize.Value;
            // a straight square terrain brush sits on whole metres
            if (EdSquare && EdAligned && EdTerrainBrush(ed))
            {
                // Rounds to whole metres, e.g. x 12.6 becomes 13.
                at.x = Mathf.Round(at.x);
                at.z = Mathf.Round(at.z);
            }
            Color col = EdColor(ed);
            // Straight square brushes tint the ring 45% toward green.
            if (EdSquare && EdAligned) col = Color.Lerp(col, new Color(0.45f, 1f, 0.45f, col.a), 0.45f);
            ShowRing(at, size, col);
            hoverText = EdNames[(int)ed] + "  ·  hold left mouse  ·  " + In.SizeKeys + " size"
                + (ed != Ed.Paint ? "  ·  B " + (Plugin.BrushSquare.Value ? "round" : "square") : "")
                + (EdSquare ? "  ·  R turn (" + Mathf.RoundToInt(EdAngle).ToString() + "°" + (EdAligned ? ", straight" : "") + ")" : "")
                + "  ·  Ctrl+Z undo";
            if (In.LeftDown && !MouseOverUI())
            {
                // A press opens an edit step named after the tool and records the ground height
                // under the cursor; Flatten aims at that height for the whole stroke.
                edStroking = true;
                // Zero makes the first step fire on this same frame.
                edStrokeT = 0f;
                edFlatH = Util.Ground(at);
                EdBegin(EdNames[(int)ed]);
                Features.Use("editor.brush");
            }
            if (edStroking && !In.LeftHeld) { EdEndStroke(); return; }
            if (!edStroking) return;
            // Unscaled time keeps steps running at the same pace when the game's time scale
            // changes.
            edStrokeT -= Time.unscaledDeltaTime;
            if (edStrokeT > 0f) return;
            // Terrain brushes step every 0.07 s at size 15 or below, rising linearly to 0.2 s at
            // BrushMax; Paint steps every 0.15 s and the rest every 0.12 s. The interval is also
            // passed as dt, so height change per second stays about the same at any size.
            float step = EdTerrainBrush(ed) ? Mathf.Lerp(0.07f, 0.2f, Mathf.InverseLerp(15f, BrushMax, size)) : ed == Ed.Paint ? 0.15f : 0.12f;
            edStrokeT = step;
            // A failing step is logged and the stroke continues.
            try { EdBrushStep(at, size, step); }
            catch (Exception e) { Plugin.Warn("World editor brush: " + e.Message); }
        }

        void EdEndStroke()
        {
            // The guard makes repeated calls commit the step only once.
            if (!edStroking) return;
            edStroking = false;
            EdCommit();
        }

        static Color EdColor(Ed e)
        {
            switch (e)
            {
                case Ed.Raise:
                case Ed.Peak: return new Color(0.5f, 1f, 0.5f, 0.9f);
                case Ed.Lower: return new Color(1f, 0.55f, 0.4f, 0.9f);
                case Ed.Smooth: return new Color(0.55f, 0.8f, 1f, 0.9f);
                case Ed.Clear: return new Color(1f, 0.35f, 0.3f, 0.95f);
                case Ed.Forest:
                case Ed.Veg: return new Color(0.3f, 0.9f, 0.35f, 0.95f);
                case Ed.Rocks: return new Color(0.75f, 0.75f, 0.75f, 0.95f);
                case Ed.Paint: return new Color(0.95f, 0.75f, 0.45f, 0.95f);
                default: return new Color(1f, 0.85f, 0.4f, 0.9f);
            }
        }

        /// <summary>
        /// Wraps the saved angle into [0, 90), since a square looks the same every 90°, e.g. 100 →
        /// 10 and -15 → 75; a missing setting reads as 0.
        /// </summary>
        static float EdAngle => Plugin.BrushAngle == null ? 0f : Mathf.Repeat(Plugin.BrushAngle.Value, 90f);

        // square edges run along the axes or the diagonals
        static bool EdAligned
        {
            get
            {
                float a = EdAngle;
                // The test above 89.99 catches angles that wrap to just below 90.
                return a < 0.01f || Mathf.Abs(a - 45f) < 0.01f || a > 89.99f;
            }
        }

        static float EdSnapAngle(float a)
        {
            // Snaps to 0 or 45 when within 3°, with 90 folding to 0; otherwise rounds to whole
            // degrees, e.g. 43 → 45, 88 → 0, 30.6 → 31.
            a = Mathf.Repeat(a, 90f);
            foreach (float snap in new[] { 0f, 45f, 90f })
                if (Mathf.Abs(a - snap) < 3f) return snap >= 90f ? 0f : snap;
            return Mathf.Round(a);
        }

        // world offset -> brush-local offset (undoes the brush turn)
        static Vector2 EdLocal(float dx, float dz)
        {
            float a = EdAngle;
            // A zero angle skips the trigonometry.
            if (a == 0f) return new Vector2(dx, dz);
            // Rotates by minus the brush angle, e.g. at 45° the offset (1, 0) becomes about
            // (0.707, -0.707).
            a *= -Mathf.Deg2Rad;
            float cos = Mathf.Cos(a), sin = Mathf.Sin(a);
            return new Vector2(dx * cos - dz * sin, dx * sin + dz * cos);
        }

        void EdRotateBrush(float d)
        {
            Plugin.BrushAngle.Value = EdSnapAngle(EdAngle + d);
            Toast("Brush " + Mathf.RoundToInt(EdAngle).ToString() + "°" + (EdAligned ? "  ·  straight" : ""));
            Features.Use("editor.brush_angle");
        }

        /// <summary>
        /// Builds the membership test used by planting and clearing. Round is an inclusive distance
        /// check. Square requires both brush-local offsets to be at most r, so r is half the side.
        /// </summary>
        Func<Vector3, bool> Inside(Vector3 c, float r, bool square)
        {
            if (square)
                return q =>
                {
                    Vector2 l = EdLocal(q.x - c.x, q.z - c.z);
                    return Mathf.Abs(l.x) <= r && Mathf.Abs(l.y) <= r;
                };
            return q => (q.x - c.x) * (q.x - c.x) + (q.z - c.z) * (q.z - c.z) <= r * r;
        }

        void EdBrushStep(Vector3 c, float r, float dt)
        {
            // Non-sculpting tools dispatch here and return; every other mode falls through to the
            // height pass, which builds per-point weights and hands EdWrite a height function.
            bool square = EdSquare;
            switch (ed)
            {
                case Ed.Clear:
                    EdClear(c, r, Inside(c, r, square), false, 600);
                    return;
                case Ed.Rocks:
                case Ed.Forest:
                    // With Creator set, Rocks goes to CrVegStep instead of random planting; Forest
                    // always plants here.
                    if (ed == Ed.Rocks && Creator) { CrVegStep(c, r, square, 1); return; }
                    {
                        bool rocks = ed == Ed.Rocks;
                        float area = square ? 4f * r * r : Mathf.PI * r * r;
                        // Tries scale with area, per 100 m² times density, at 0.8 for trees and
                        // 0.12 for rocks, clamped to 1–30. E.g. round r=10 (≈314 m²) at density 1
                        // gives 3 tree tries, and for rocks 0 raised to 1.
                        int tries = Mathf.Clamp(Mathf.RoundToInt(area / 100f * Plugin.EdDensity.Value * (rocks ? 0.12f : 0.8f)), 1, 30);
                        EdPlant(c, r, Inside(c, r, square), rocks, tries);
                    }
                    return;
                case Ed.Paint:
                    EdPaint(c, r);
                    return;
                case Ed.Veg:
                    CrVegStep(c, r, square, 0);
                    return;
            }

            // sculpting
            float k = Mathf.Clamp(Plugin.BrushStrength.Value, 0.05f, 4f);
            // a turned square reaches out to its corners
            float reach = square && EdAngle != 0f ? r * 1.415f : r;
            // Integer grid bounds around the brush's reach; each whole-metre point inside is a
            // candidate.
            int x0 = Mathf.FloorToInt(c.x - reach), x1 = Mathf.CeilToInt(c.x + reach);
            int z0 = Mathf.FloorToInt(c.z - reach), z1 = Mathf.CeilToInt(c.z + reach);
            Dictionary<long, float> heights = new Dictionary<long, float>();
            // Smooth first reads heights one cell beyond the bounds, so every 3x3 average uses
            // heights from before this step, not ones already changed.
            if (ed == Ed.Smooth)
            {
                for (int hx = x0 - 1; hx <= x1 + 1; hx++)
                    for (int hz = z0 - 1; hz <= z1 + 1; hz++)
                        if (Heightmap.GetHeight(new Vector3(hx, 0f, hz), out float gh)) heights[VKey(hx, hz)] = gh;
            }
            // A square brush fades only across an edge band of 15% of r, clamped to 1–4 m; a round
            // brush fades all the way from the centre to the rim.
            float edge = Mathf.Clamp(r * 0.15f, 1f, 4f);
            List<Vector2Int> pts = new List<Vector2Int>();
            Dictionary<long, float> fall = new Dictionary<long, float>();
            for (int px = x0; px <= x1; px++)
            {
                for (int pz = z0; pz <= z1; pz++)
                {
                    float weight;
                    if (square)
                    {
                        Vector2 l = EdLocal(px - c.x, pz - c.z);
                        float sd = Mathf.Max(Mathf.Abs(l.x), Mathf.Abs(l.y));
                        if (sd > r) continue;
                        // E.g. r=20 gives edge=3; a point 18.5 m out gets Smooth01(0.5)=0.5, and
                        // points 3 m or more inside the edge get full weight.
                        weight = Smooth01((r - sd) / edge);
                    }
                    else
                    {
                        float rd = Mathf.Sqrt((px - c.x) * (px - c.x) + (pz - c.z) * (pz - c.z));
                        if (rd > r) continue;
                        // E.g. halfway to the rim the weight is Smooth01(0.5)=0.5.
                        weight = Smooth01(1f - rd / r);
                    }
                    // Points with under 1% weight are left out and untouched.
                    if (weight < 0.01f) continue;
                    pts.Add(new Vector2Int(px, pz));
                    fall[VKey(px, pz)] = weight;
                }
            }
            // Change per step is strength × 5 × interval, so about 5 m per second at strength 1
            // and full weight.
            float rate = k * 5f * dt;
            float amt = EdAmt;
            // Terrace step height is clamped to 1–20 m.
            float stepH = Mathf.Clamp(Plugin.EdStepH.Value, 1f, 20f);
            Ed mode = ed;
            float flat = edFlatH;
            EdWrite(pts, (x, z, cur) =>
            {
                float w = fall[VKey(x, z)];
                switch (mode)
                {
                    case Ed.Raise:
                        return cur + rate * w;
                    case Ed.Lower:
                        return cur - rate * w;
                    case Ed.Flatten:
                        // Moves by at least rate, or faster when far off: 35% of the gap times
                        // strength. MoveTowards never overshoots the stroke's start height.
                        return Mathf.MoveTowards(cur, flat, Mathf.Max(rate, Mathf.Abs(flat - cur) * k * 0.35f) * w);
                    case Ed.Roughen:
                        {
                            // The goal is the height EdOrig gives plus noise of up to ±0.35 ×
                            // EdAmt. Each step moves toward it by at least rate, or a quarter of
                            // the gap.
                            float goal = EdOrig(x, z, cur) + (Fbm(x, z) - 0.5f) * 2f * amt * 0.35f;
                            return Mathf.MoveTowards(cur, goal, Mathf.Max(rate, Mathf.Abs(goal - cur) * 0.25f) * w);
                        }
                    case Ed.Terrace:
                        {
                            // Rounds to the nearest multiple of the step height, e.g. with step 4,
                            // 9.9 → 8 and 10.1 → 12.
                            float goal = Mathf.Round(cur / stepH) * stepH;
                            return Mathf.MoveTowards(cur, goal, Mathf.Max(rate * 0.5f, Mathf.Abs(goal - cur) * k * 0.3f) * w);
                        }
                    case Ed.Peak:
                        // Cubing the weight concentrates the rise near the centre, and the ridge
                        // noise scales it between 0.55 and 1.45.
                        return cur + rate * 1.7f * w * w * w * (0.55f + 0.9f * Ridge(x, z));
                    default:
                        {
                            // smooth: pull towards the 3x3 average of the heights before this step
                            float sum = 0f;
                            int n = 0;
                            for (int dx = -1; dx <= 1; dx++)
                                for (int dz = -1; dz <= 1; dz++)
                                    if (heights.TryGetValue(VKey(x + dx, z + dz), out float nh)) { sum += nh; n++; }
                            // NaN is returned when none of the nine neighbour heights could be
                            // read.
                            if (n == 0) return float.NaN;
                            // Blends by 0.6 × strength × weight, capped at 1, so at strength 1 the
                            // centre moves 60% of the way to the average each step.
                            return Mathf.Lerp(cur, sum / n, Mathf.Clamp01(k * 0.6f * w));
                        }
                }
            });
        }

        // ----- selection -----

        void UpdateEdSelect()
        {
            bool onGround = MouseGround(out Vector3 at);
            Color selCol = new Color(0.45f, 0.85f, 1f, 1f);
            if (edSelDrag)
            {
                if (onGround)
                {
                    float minX = Mathf.Min(edSelA.x, at.x);
                    float maxX = Mathf.Max(edSelA.x, at.x);
                    float minZ = Mathf.Min(edSelA.z, at.z);
                    float maxZ = Mathf.Max(edSelA.z, at.z);
                    // Each side is limited to EdMaxSel from the minimum corner. When dragging
                    // toward negative x or z, that trims the side holding the anchor.
                    maxX = Mathf.Min(maxX, minX + EdMaxSel);
                    maxZ = Mathf.Min(maxZ, minZ + EdMaxSel);
                    // Rounds outward to whole metres, e.g. x 3.2–7.8 becomes 3–8.
                    edSel = Rect.MinMaxRect(Mathf.Floor(minX), Mathf.Floor(minZ), Mathf.Ceil(maxX), Mathf.Ceil(maxZ));
                }
                // While the cursor is off the ground, the last rectangle stays shown.
                DrawEdRect(edSel, 0f, selCol);
                hoverText = "Selection " + Mathf.RoundToInt(edSel.width).ToString() + " × " + Mathf.RoundToInt(edSel.height).ToString()
                    + " m  ·  release to select (max " + Mathf.RoundToInt(EdMaxSel).ToString() + " m)";
                if (!In.LeftHeld)
                {
                    edSelDrag = false;
                    // On release, a selection under 2 m on either side is dropped and its outline
                    // hidden.
                    edSelHas = edSel.width >= 2f && edSel.height >= 2f;
                    if (edSelHas) { Features.Use("editor.select"); return; }
                    HideEdLine();
                }
                return;
            }
            if (edSelHas) DrawEdRect(edSel, 0f, selCol);
            hoverText = edSelHas
                ? "Selection " + Mathf.RoundToInt(edSel.width).ToString() + " × " + Mathf.RoundToInt(edSel.height).ToString() + " m  ·  pick an action in the World Editor bar  ·  drag again for a new selection  ·  right click clears"
                : "Select: drag out an area with the left mouse button";
            // A press on the ground starts a new drag from a zero-size rectangle at the press
            // point.
            if (onGround && In.LeftDown && !MouseOverUI())
            {
                edSelA = at;
                edSelDrag = true;
                edSel = new Rect(at.x, at.z, 0f, 0f);
            }
        }

        IEnumerable<Vector2Int> RectPts(Rect r, float pad)
        {
            // Lazily yields integer points over the rectangle grown by pad, both rounded ends
            // included; e.g. x 3–8 with pad 1 gives 2 through 9.
            for (int x = Mathf.FloorToInt(r.xMin - pad); x <= Mathf.CeilToInt(r.xMax + pad); x++)
                for (int z = Mathf.FloorToInt(r.yMin - pad); z <= Mathf.CeilToInt(r.yMax + pad); z++)
                    yield return new Vector2Int(x, z);
        }

        // distance from a point outside the rectangle to its edge (0 inside)
        static float OutDist(Rect r, float x, float z)
        {
            // Taking the max with 0 keeps each axis term at zero while the point lies within that
            // axis's span; e.g. rect 0–10 on both axes and point (13, 14) give √(9+16)=5.
            float dx = Mathf.Max(r.xMin - x, 0f, x - r.xMax);
            float dz = Mathf.Max(r.yMin - z, 0f, z - r.yMax);
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        // average ground height along the rectangle's border
        static float BorderHeight(Rect r)
        {
            float sum = 0f;
            int n = 0;
            // Roughly one sample every 3 m of half-perimeter, clamped to 4–120 steps; e.g. 30×30
            // gives 20 steps, so 21 points per side, with corners counted twice.
            int steps = Mathf.Clamp(Mathf.RoundToInt((r.width + r.height) / 3f), 4, 120);
            for (int i = 0; i <= steps; i++)
            {
                float t = (float)i / steps;
                Vector3[] samples =
                {
                    new Vector3(Mathf.Lerp(r.xMin, r.xMax, t), 0f, r.yMin),
                    new Vector3(Mathf.Lerp(r.xMin, r.xMax, t), 0f, r.yMax),
                    new Vector3(r.xMin, 0f, Mathf.Lerp(r.yMin, r.yMax, t)),
                    new Vector3(r.xMax, 0f, Mathf.Lerp(r.yMin, r.yMax, t))
                };
                foreach (Vector3 p in samples)
                    if (Heightmap.GetHeight(p, out float h)) { sum += h; n++; }
            }
            // When no border height can be read, falls back to the ground at the centre.
            return n > 0 ? sum / n : Util.Ground(new Vector3(r.center.x, 0f, r.center.y));
        }
    }
}
