/*
 * Loads building blueprints from .blueprint and .vbuild files in a shipped folder and in the
 * user's config folder, indexes them by file stem and drops repeats that have the same piece
 * content. Reload must run first: it fills All, Unique and byStem, empties both plan caches,
 * reapplies variants.txt to the building definitions and then reloads layouts. Parse turns one
 * file into a Blueprint that is turned onto the axes and centred on its footprint, keeps only
 * buildable prefabs and sets a wood cost. FreePlan and BuildingPlan copy ib.BP, tag anchor parts
 * and cache the copies; Choices adapts them to an age, and Capture writes placed pieces out as a
 * new file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ValheimAnno
{
    public static class Imports
    {
        /// <summary>
        /// Listed blueprints: every parsed file with at least one piece line, except the anno_ax_
        /// and anno_l3_ ones, sorted by piece count after Reload.
        /// </summary>
        public static readonly List<ImportedBP> All = new List<ImportedBP>();
        /// <summary>
        /// Every parsed file with pieces, hidden ones included, keyed by file name without
        /// extension; a later file with the same stem replaces an earlier one.
        /// </summary>
        static readonly Dictionary<string, ImportedBP> byStem = new Dictionary<string, ImportedBP>();
        static readonly HashSet<string> Beds = new HashSet<string> { "bed", "piece_bed02" };
        static readonly HashSet<string> Chests = new HashSet<string> { "piece_chest_wood", "piece_chest", "piece_chest_private", "piece_chest_blackmetal", "piece_chest_barrel" };
        public static readonly List<ImportedBP> Unique = new List<ImportedBP>();
        public static int Duplicates;
        /// <summary>
        /// Snapshot of each definition's built-in Variants, taken on the first ApplyVariantFile
        /// call so later reloads can reset to it.
        /// </summary>
        static Dictionary<BType, string[]> defaultVariants;
        /// <summary>
        /// Both caches hold derived plans and are emptied on every Reload, because the ImportedBP
        /// objects they were built from are replaced.
        /// </summary>
        static readonly Dictionary<string, Blueprint> freeCache = new Dictionary<string, Blueprint>();
        static readonly Dictionary<string, Blueprint> planCache = new Dictionary<string, Blueprint>();

        /// <summary>
        /// Resolves to the config path, then Plugin.DataFolder, then "blueprints"; Reload and
        /// Capture create it if it is missing.
        /// </summary>
        public static string Dir
        {
            get { return Path.Combine(BepInEx.Paths.ConfigPath, Plugin.DataFolder, "blueprints"); }
        }

        public static string ShippedDir
        {
            get
            {
                try
                {
                    // Normally the shipped blueprints live in a "blueprints" subfolder.
                    // If that folder is missing but the plugin folder itself holds the
                    // .blueprint files, they are read from right next to the running .dll.
                    string pluginFolder = Plugin.ContentDir;
                    string sub = Path.Combine(pluginFolder, "blueprints");
                    if (!Directory.Exists(sub)
                        && Directory.GetFiles(pluginFolder, "anno_*.blueprint").Length > 0)
                    {
                        Features.Use("fix.r2modman_blueprints");
                        return pluginFolder;
                    }
                    return sub;
                }
                catch (Exception e)
                {
                    // Any failure while probing the folders ends in a null result, so every caller
                    // checks ShippedDir for null.
                    Plugin.Quiet(e, "Imports.cs:40");
                }
                return null;
            }
        }

        // Buildability check for the CONTENT of a blueprint.
        static bool Buildable(string prefab)
        {
            // Needs ZNetScene.instance to be set, so parsing only works once the game scene has
            // loaded; unknown prefab names are rejected.
            GameObject o = ZNetScene.instance.GetPrefab(prefab);
            if (o == null) return false;
            // Loose items (ItemDrop) and PrivateArea pieces are excluded even when the prefab
            // exists.
            if (o.GetComponent<ItemDrop>() != null || o.GetComponent<PrivateArea>() != null)
            {
                Features.Use("fix.blueprint_items");
                return false;
            }
            return true;
        }

        static string SourceOf(string f)
        {
            try
            {
                string sh = ShippedDir;
                // Files under the shipped folder are labelled "Built-in"; otherwise the first
                // subfolder below Dir becomes the source, e.g. Dir/Castles/keep.blueprint gives
                // "Castles", and a file directly in Dir gives "Your files".
                if (sh != null && f.StartsWith(sh, StringComparison.OrdinalIgnoreCase)) return "Built-in";
                string rel = f.Substring(Dir.Length).TrimStart('\\', '/');
                int i = rel.IndexOfAny(new[] { '\\', '/' });
                return i > 0 ? rel.Substring(0, i) : "Your files";
            }
            catch { return "Your files"; }
        }

        public static ImportedBP ByStem(string stem)
        {
            ImportedBP v;
            return byStem.TryGetValue(stem, out v) ? v : null;
        }

        public static void Reload()
        {
            All.Clear();
            Unique.Clear();
            byStem.Clear();
            try
            {
                Directory.CreateDirectory(Dir);
                // Shipped content first, then the user's own folder: the user wins on a name
                // clash.
                // Keyed by file name, so a file present in both folders is parsed only once.
                Dictionary<string, string> files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string root in new[] { ShippedDir, Dir })
                {
                    if (root == null || !Directory.Exists(root)) continue;
                    foreach (string f in Directory.GetFiles(root, "*.*", SearchOption.AllDirectories))
                        files[Path.GetFileName(f)] = f;
                }
                foreach (string f in files.Values)
                {
                    string low = Path.GetExtension(f).ToLowerInvariant();
                    // All files are enumerated, but only these two extensions are parsed.
                    if (low != ".blueprint" && low != ".vbuild") continue;
                    try
                    {
                        ImportedBP ib = new ImportedBP { File = f, Stem = Path.GetFileNameWithoutExtension(f),
                                                         Name = Path.GetFileNameWithoutExtension(f), Vbuild = low == ".vbuild" };
                        ib.Source = SourceOf(f);
                        // Starts true so that files without a header, such as .vbuild files, count
                        // every line as a piece.
                        bool inPieces = true;
                        List<string> sig = new List<string>();
                        foreach (string raw in File.ReadLines(f))
                        {
                            string line = raw.Trim();
                            if (line.Length == 0) continue;
                            // #Name and #Category are handled before the general "#" rule, so they
                            // do not end the piece section; an empty #Name keeps the file stem.
                            if (line.StartsWith("#Name:")) { string n = line.Substring(6).Trim(); if (n.Length > 0) ib.Name = n; continue; }
                            if (line.StartsWith("#Category:")) { ib.Category = line.Substring(10).Trim(); continue; }
                            if (line == "#Pieces") { inPieces = true; continue; }
                            // Any other header line ends the piece section until the next
                            // "#Pieces" line.
                            if (line.StartsWith("#")) { inPieces = false; continue; }
                            if (!inPieces) continue;
                            ib.PieceLines++;
                            // Name + offsets + rotation - not name/rot alone: two pieces with
                            // the same name.
                            if (sig.Count < 20000)
                            {
                                string[] fields = line.Split(';');
                                // Field 1 is left out, e.g. "wood_wall;Building;1;0;2;0;0;0;1"
                                // becomes "wood_wall;1;0;2;0;0;0;1"; lines with fewer than nine
                                // fields, including every .vbuild line, are used whole.
                                sig.Add(fields.Length < 9 ? line : fields[0] + ";" + string.Join(";", fields, 2, 7));
                            }
                        }
                        // Checksum over the NORMALISED piece lines, so files that differ only
                        // in whitespace or piece order are still recognised as the same.
                        sig.Sort(StringComparer.Ordinal);
                        // 32-bit FNV-1a: each character is XORed in and then multiplied by the
                        // prime, and a newline value (10) ends each entry so that entry boundaries
                        // change the result.
                        uint hh = 2166136261u;
                        foreach (string s in sig)
                        {
                            for (int hi = 0; hi < s.Length; hi++) { hh ^= s[hi]; hh *= 16777619u; }
                            hh ^= 10u; hh *= 16777619u;
                        }
                        // The piece count is part of the key, so two files only count as
                        // duplicates when they have the same number of piece lines and the same
                        // checksum.
                        ib.Hash = ib.PieceLines + ":" + hh.ToString("x8");
                        // Files with no piece lines are dropped here, before they reach byStem.
                        if (ib.PieceLines == 0) continue;
                        // anno_ax_ and anno_l3_ blueprints can be looked up by stem but are
                        // not listed.
                        byStem[ib.Stem] = ib;
                        if (ib.Stem.StartsWith("anno_ax_") || ib.Stem.StartsWith("anno_l3_")) continue;
                        All.Add(ib);
                    }
                    catch (Exception e) { Plugin.Warn("Bauplan kaputt: " + Path.GetFileName(f) + " - " + e.Message); }
                }
            }
            catch (Exception e) { Plugin.Warn("Bauplan-Ordner: " + e.Message); }

            // The sort is ascending by piece count; equal hashes imply equal counts, so duplicates
            // end up next to each other, though which one comes first among equals is not fixed.
            All.Sort((a, b) => a.PieceLines.CompareTo(b.PieceLines));
            // Dedupe same content - the first blueprint with a given checksum is kept.
            Unique.Clear();
            HashSet<string> seen = new HashSet<string>();
            foreach (ImportedBP ib in All)
                if (ib.Hash == null || seen.Add(ib.Hash)) Unique.Add(ib);
            // Number of listed blueprints hidden from Unique as content repeats.
            Duplicates = All.Count - Unique.Count;
            planCache.Clear();
            freeCache.Clear();
            ApplyVariantFile();
            Plugin.Log("Bauplaene geladen: " + All.Count + " aus " + Dir);
            // Layouts are reloaded last, after the stem index and the variant lists are current.
            Layouts.Reload();
        }

        // ---- variants.txt --------------------------------------------------

        // Which blueprints are offered for each building type can be reassigned without
        // recompiling.
        // Format per line: LagerKlein:anno_stockpile_simple_1,anno_stockpile_1 ; # = comment.
        // The file wins in both directions - removing a line restores the mod default.
        static void ApplyVariantFile()
        {
            if (defaultVariants == null)
            {
                defaultVariants = new Dictionary<BType, string[]>();
                // Taken only once, so later edits to variants.txt never leak into the defaults.
                foreach (BDef d in Defs.All) defaultVariants[d.Type] = d.Variants;
            }
            // Every type is reset first; lines in the file then override individual types.
            foreach (BDef d in Defs.All) d.Variants = defaultVariants[d.Type];
            string path = Path.Combine(Dir, "variants.txt");
            // The user's variants.txt in Dir takes precedence; the shipped one is used only when
            // the user has none.
            if (!File.Exists(path) && ShippedDir != null) path = Path.Combine(ShippedDir, "variants.txt");
            if (!File.Exists(path)) return;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int c = line.IndexOf(':');
                if (c < 0) continue;
                try
                {
                    // Type names are matched case-insensitively; an unknown name throws and that
                    // line is skipped with a warning.
                    BType t = (BType)Enum.Parse(typeof(BType), line.Substring(0, c).Trim(), true);
                    BDef d = Defs.Get(t);
                    if (d == null) continue;
                    // Blank entries are dropped, e.g. "LagerKlein: a, b,," gives ["a","b"];
                    // "LagerKlein:" gives an empty list, so that type offers no blueprints.
                    d.Variants = line.Substring(c + 1).Split(',')
                                     .Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
                    Plugin.Log("Bauplaene fuer " + d.Name + " aus variants.txt: " + d.Variants.Length);
                }
                catch (Exception e) { Plugin.Warn("variants.txt: " + line + " - " + e.Message); }
            }
        }

        static float F(string s)
        {
            // The invariant culture makes "1.5" parse the same way on every system locale; bad
            // input throws, and callers catch that per line.
            return float.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        // ---- parser ---------------------------------------------------------

        public static Blueprint Parse(ImportedBP ib)
        {
            List<KeyValuePair<string, Pose>> all = new List<KeyValuePair<string, Pose>>();
            bool inPieces = true;
            // NaN marks "no #Ground header", which selects the floor-based height below.
            float groundY = float.NaN;
            foreach (string raw in File.ReadLines(ib.File))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith("#Ground:"))
                {
                    try { groundY = F(line.Substring(8)); } catch (Exception swallowed) { Plugin.Quiet(swallowed, "Imports.cs:145"); }
                    continue;
                }
                if (line == "#Pieces") { inPieces = true; continue; }
                if (line.StartsWith("#")) { inPieces = false; continue; }
                if (!inPieces) continue;
                // Lines that use commas but no dots are read with decimal commas, e.g. "1,5"
                // becomes "1.5"; lines that contain both are left unchanged.
                if (line.IndexOf(',') > -1 && line.IndexOf('.') < 0) line = line.Replace(',', '.');
                try
                {
                    if (ib.Vbuild)
                    {
                        string[] t = line.Split(' ');
                        // .vbuild order is name, quaternion x y z w, then position x y z,
                        // separated by spaces.
                        if (t.Length < 8) continue;
                        Quaternion rot = new Quaternion(F(t[1]), F(t[2]), F(t[3]), F(t[4])).normalized;
                        // Anything from the first "(" on is cut from the name, e.g.
                        // "wood_wall(Clone)" becomes "wood_wall".
                        all.Add(new KeyValuePair<string, Pose>(t[0].Split('(')[0], new Pose(new Vector3(F(t[5]), F(t[6]), F(t[7])), rot)));
                    }
                    else
                    {
                        string[] t = line.Split(';');
                        // .blueprint order is name;category;x;y;z;qx;qy;qz;qw, and shorter lines
                        // are skipped.
                        if (t.Length < 9) continue;
                        Quaternion rot = new Quaternion(F(t[5]), F(t[6]), F(t[7]), F(t[8])).normalized;
                        all.Add(new KeyValuePair<string, Pose>(t[0].Split('(')[0], new Pose(new Vector3(F(t[2]), F(t[3]), F(t[4])), rot)));
                    }
                }
                catch (Exception swallowed) { Plugin.Quiet(swallowed, "Imports.cs:167"); }
            }

            Blueprint bp = new Blueprint { Type = BType.None };
            // Only pieces that exist as buildable prefabs are kept.

            List<KeyValuePair<string, Pose>> rows = all.Where(r => Buildable(r.Key)).ToList();
            ib.Skipped = all.Count - rows.Count;
            // With nothing buildable, the returned blueprint has no parts and keeps its default
            // footprint.
            if (rows.Count == 0) return bp;

            // Orientation: the most common yaw (modulo 90°) of walls, floors, roofs and beams
            // is turned back to 0, so every layout runs along the axes.
            Dictionary<int, int> axis = new Dictionary<int, int>();
            foreach (KeyValuePair<string, Pose> r in rows)
                if (r.Key.Contains("wall") || r.Key.Contains("floor") || r.Key.Contains("roof") || r.Key.Contains("beam"))
                {
                    // Yaw is folded into 0..89, e.g. 127.4° rounds to 127 and gives 37; only names
                    // that contain wall, floor, roof or beam vote.
                    int yaw = (Mathf.RoundToInt(r.Value.rotation.eulerAngles.y) % 90 + 90) % 90;
                    int c2; axis.TryGetValue(yaw, out c2); axis[yaw] = c2 + 1;
                }
            if (axis.Count > 0)
            {
                int best = axis.OrderByDescending(kv => kv.Value).First().Key;
                if (best != 0)
                {
                    // Positions are turned about the file's origin before centring, e.g. a winning
                    // 37° turns every piece by -37° about Y; heights do not change.
                    Quaternion inv = Quaternion.Euler(0, -best, 0);
                    rows = rows.Select(r => new KeyValuePair<string, Pose>(r.Key,
                                new Pose(inv * r.Value.position, inv * r.Value.rotation))).ToList();
                }
            }

            // The bounds use piece pivot positions, not the pieces' real extents.
            float minX = rows.Min(r => r.Value.position.x), maxX = rows.Max(r => r.Value.position.x);
            float minZ = rows.Min(r => r.Value.position.z), maxZ = rows.Max(r => r.Value.position.z);
            // Y reference: the exported ground height if present, otherwise just below the
            // lowest floor (or the lowest piece if there are no floors).
            List<KeyValuePair<string, Pose>> floors = rows.Where(r => r.Key.Contains("floor")).ToList();
            float minY = floors.Count > 0 ? floors.Min(r => r.Value.position.y) : rows.Min(r => r.Value.position.y);
            // For example, x from -3 to 5 gives a centre x of 1, and with no #Ground and a lowest
            // floor at 0.5 the reference height is 0.38.
            Vector3 center = new Vector3((minX + maxX) / 2f, float.IsNaN(groundY) ? minY - 0.12f : groundY, (minZ + maxZ) / 2f);
            // Half width is half the pivot span plus 1 m, never below 1; x from -3 to 5 gives 5.
            bp.HalfW = Mathf.Max(1f, (maxX - minX) / 2f + 1f);
            bp.HalfD = Mathf.Max(1f, (maxZ - minZ) / 2f + 1f);

            int wood = 0;
            foreach (KeyValuePair<string, Pose> r in rows)
            {
                bp.Parts.Add(new BPPart { Prefab = r.Key, Pos = r.Value.position - center, Rot = r.Value.rotation, Tag = BType.None });
                // The prefab exists here because rows were filtered through Buildable.
                Piece pc = ZNetScene.instance.GetPrefab(r.Key).GetComponent<Piece>();
                if (pc == null || pc.m_resources == null) continue;
                foreach (Piece.Requirement req in pc.m_resources)
                    if (req != null && req.m_resItem != null && Util.PrefabName(req.m_resItem.gameObject) == "Wood") wood += req.m_amount;
            }
            // Wood is summed over all requirements of all kept pieces and halved with integer
            // division, with a minimum of 5, e.g. 7 wood gives 3 and then 5, while 80 gives 40.
            ib.Cost = Mathf.Max(5, wood / 2);
            return bp;
        }

        // All pieces, untagged (for panel cost / fit checks)
        public static Blueprint FreePlan(ImportedBP ib)
        {
            Blueprint cached;
            // The same cached Blueprint instance is returned until the next Reload, so changing it
            // changes every later result.
            if (freeCache.TryGetValue(ib.Stem, out cached)) return cached;
            return freeCache[ib.Stem] = MakeFreePlan(ib);
        }
        static Blueprint MakeFreePlan(ImportedBP ib)
        {
            // Copy creates new parts, so the tags below never touch ib.BP.
            Blueprint bp = Copy(ib.BP, BType.None);
            // Chests are tagged as "stockpile", the first bed as "sleeping room".
            bool tagged = false;
            foreach (BPPart p in bp.Parts)
            {
                // Every chest is tagged, but only the first bed in part order is tagged.
                if (Chests.Contains(p.Prefab)) { p.Tag = BType.Lager; }
                else if (!tagged && Beds.Contains(p.Prefab)) { p.Tag = BType.Wohnhaus; tagged = true; }
            }
            return bp;
        }

        // Buildings offered for a type: its variant blueprints, adapted to the chosen age's
        // materials. Variants that needed no swapped or dropped pieces are preferred; if
        // there are none, all adapted variants are offered.
        public class Choice { public Blueprint Plan; public string Label, Stem; public int Native; public bool Simplified; }
        /// <summary>
        /// Variants whose stem is not in byStem, whose adaptation throws or whose adapted plan is
        /// null are skipped.
        /// </summary>
        public static List<Choice> Choices(BDef def, int age)
        {
            List<Choice> all = new List<Choice>();
            foreach (string stem in def.Variants)
            {
                ImportedBP ib = ByStem(stem);
                if (ib == null) continue;
                Ages.Result r;
                try { r = Ages.Adapt(BuildingPlan(def, ib), age); }
                catch (Exception e) { Plugin.Warn("Age check " + stem + ": " + e.Message); continue; }
                if (r.Plan == null) continue;
                // Any swapped or dropped piece marks a choice as simplified, and its label then
                // names the age's materials.
                bool simplified = r.Swapped + r.Dropped > 0;
                all.Add(new Choice { Plan = r.Plan, Stem = stem, Native = r.Native, Simplified = simplified,
                                     Label = ib.Name + (simplified ? "  ·  built with " + Ages.Roman[age] + " materials" : "") });
            }
            if (all.Any(c => !c.Simplified)) return all.Where(c => !c.Simplified).ToList();
            return all;
        }

        // Cached per building type and blueprint.
        public static Blueprint BuildingPlan(BDef def, ImportedBP ib)
        {
            // The key joins the type number and the stem, e.g. "3|anno_house_1", so one blueprint
            // can hold a differently tagged plan for each type.
            string key = ((int)def.Type) + "|" + ib.Stem;
            Blueprint cached;
            if (planCache.TryGetValue(key, out cached)) return cached;
            return planCache[key] = MakeBuildingPlan(def, ib);
        }
        static Blueprint MakeBuildingPlan(BDef def, ImportedBP ib)
        {
            Blueprint bp = Copy(ib.BP, def.Type);
            bool tagged = false;

            // Tag the anchor part; if there is none, add one.
            foreach (BPPart p in bp.Parts)
            {
                // Stockpiles tag every chest; other types tag only the first part that matches the
                // anchor prefab or, for houses, any bed.
                if (def.Type == BType.Lager)
                {
                    // A building can have more than one chest
                    if (Chests.Contains(p.Prefab)) { p.Tag = BType.Lager; tagged = true; }
                }
                else if (!tagged && (p.Prefab == def.Anchor || (def.IsHouse && Beds.Contains(p.Prefab))))
                { p.Tag = def.Type; tagged = true; }
            }
            if (!tagged)
            {
                // Subtracting the anchor's bottom centre puts the base of the added piece at the
                // given point.
                Vector3 a = PieceInfo.Get(def.Anchor).BottomCenter;
                if (def.Type == BType.Lager)
                {
                    // Stockpiles without a chest get two anchors, 1.6 m apart, centred on the
                    // origin.
                    bp.Parts.Add(new BPPart { Prefab = def.Anchor, Pos = new Vector3(-0.8f, 0.14f, 0f) - a, Rot = Quaternion.identity, Tag = def.Type });
                    bp.Parts.Add(new BPPart { Prefab = def.Anchor, Pos = new Vector3(0.8f, 0.14f, 0f) - a, Rot = Quaternion.identity, Tag = def.Type });
                }
                else if (def.AnchorOutside)
                {
                    // East of the layout, turned by 90°
                    Quaternion r = Quaternion.Euler(0, 90, 0);
                    // For example, with HalfW 4 and HalfD 3 the anchor's base sits at x 4.4 and z
                    // -0.6, turned 90° so the offset is rotated to match.
                    bp.Parts.Add(new BPPart { Prefab = def.Anchor, Pos = new Vector3(bp.HalfW + 0.4f, 0.03f, -bp.HalfD + 2.4f) - r * a, Rot = r, Tag = def.Type });
                }
                else
                    bp.Parts.Add(new BPPart { Prefab = def.Anchor, Pos = new Vector3(0, 0.14f, 0) - a, Rot = Quaternion.identity, Tag = def.Type });
                // The footprint is widened only when an outside anchor was actually added.
                if (def.AnchorOutside) bp.HalfW += 1.2f;
            }

            Vector2 plot;
            // When the type has a plot, the layout is allowed to go past it by up to 0.3 m per
            // half before a warning is logged.
            if (Plots.Get(def.Type, out plot))
            {
                // Warn when a layout is larger than its plot.
                if (bp.HalfW > plot.x / 2f + 0.3f || bp.HalfD > plot.y / 2f + 0.3f)
                    Plugin.Warn("[Plot] " + ib.Stem + " ist groesser als die Flaeche von " + def.Name + ": "
                        + (2 * bp.HalfW).ToString("F1") + " x " + (2 * bp.HalfD).ToString("F1") + " statt "
                        + plot.x + " x " + plot.y);
                // The plot size is used as the footprint.
                bp.HalfW = plot.x / 2f;
                // The plot overwrites the footprint, e.g. an 8 x 6 plot gives HalfW 4 and HalfD 3
                // whatever the layout measured.
                bp.HalfD = plot.y / 2f;
            }

            return bp;
        }

        static Blueprint Copy(Blueprint src, BType type)
        {
            Blueprint bp = new Blueprint { Type = type, HalfW = src.HalfW, HalfD = src.HalfD };
            // Every part is copied into a new BPPart with its tag reset to None, so callers can
            // tag the copy freely.
            foreach (BPPart p in src.Parts) bp.Parts.Add(new BPPart { Prefab = p.Prefab, Pos = p.Pos, Rot = p.Rot, Yaw = p.Yaw, Tag = BType.None });
            return bp;
        }

        // ---- capture --------------------------------------------------------

        public static string Capture(Vector3 center, float radius, string name)
        {
            List<Piece> pieces = new List<Piece>();
            // All layers are searched and trigger colliders are included; each Piece is found
            // through a collider's parents.
            foreach (Collider col in Physics.OverlapSphere(center, radius, -1, QueryTriggerInteraction.Collide))
            {
                Piece p = col.GetComponentInParent<Piece>();
                // A piece with several colliders is added only once.
                if (p == null || pieces.Contains(p)) continue;
                if (p.GetComponent<ZNetView>() == null) continue;
                pieces.Add(p);
            }
            // Returns null and writes no file when nothing is found.
            if (pieces.Count == 0) return null;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("#Name:" + name);
            sb.AppendLine("#Creator:ValheimAnno");
            sb.AppendLine("#Pieces");
            CultureInfo ci = CultureInfo.InvariantCulture;
            foreach (Piece p in pieces)
            {
                Vector3 rel = p.transform.position - center;
                Quaternion rot = p.transform.rotation;
                // Rows use the nine fields that Parse reads, positions relative to center; the
                // empty last entry leaves a trailing ";".
                sb.AppendLine(string.Join(";", new[] { Util.PrefabName(p.gameObject), "Building",
                    rel.x.ToString(ci), rel.y.ToString(ci), rel.z.ToString(ci),
                    rot.x.ToString(ci), rot.y.ToString(ci), rot.z.ToString(ci), rot.w.ToString(ci), "" }));
            }
            Directory.CreateDirectory(Dir);
            // The name goes into the file name as given, and an existing file with that name is
            // overwritten.
            string f = Path.Combine(Dir, name + ".blueprint");
            File.WriteAllText(f, sb.ToString());
            return f;
        }
    }
}
