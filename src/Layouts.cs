/*
 * Manages saved arrangements. Reload scans the layout folder and builds a list of entries sorted
 * by path, each with a name and counts of building and road lines. Load turns one entry into a
 * clip: each "B" line starts a building, the "P" lines after it add parts to that building, and
 * "R" lines add road cells. Afterwards, buildings without parts are dropped, the rest are adapted
 * by Ages, and their costs are computed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace ValheimAnno
{
    // Gespeicherte Anordnungen: .annolayout-Dateien im Layout-Ordner, die als Clip wieder eingesetzt werden.
    public static class Layouts
    {
        /// <summary>
        /// Filled only by Reload, which clears it first.
        /// </summary>
        public static readonly List<Entry> All = new List<Entry>();

        // Eintrag der Liste: Name, Datei und wie viele Gebaeude und Wegstuecke darin stehen.
        public class Entry
        {
            public string Name;
            public string File;
            public int Buildings;
            public int Roads;
        }

        public static void Reload()
        {
            All.Clear();
            try
            {
                Directory.CreateDirectory(AnnoMode.LayoutDir);
                foreach (var file in Directory.GetFiles(AnnoMode.LayoutDir, "*.annolayout"))
                {
                    var en = new Entry { File = file, Name = Path.GetFileNameWithoutExtension(file) };
                    foreach (var l in File.ReadLines(file))
                    {
                        // A "#Name:" line overrides the file name, and the last one wins. Counting
                        // looks only at the prefix, so the counts can differ from what Load
                        // accepts.
                        if (l.StartsWith("#Name:")) en.Name = l.Substring(6).Trim();
                        else if (l.StartsWith("B;")) en.Buildings++;
                        else if (l.StartsWith("R;")) en.Roads++;
                    }
                    All.Add(en);
                }
            }
            catch (Exception ex) { Plugin.Warn("Layouts: " + ex.Message); }
            All.Sort((a, b) => string.Compare(a.File, b.File, StringComparison.OrdinalIgnoreCase));
        }

        private static float F(string s)
        {
            // Invariant culture makes "1.5" parse the same under any locale. Bad text throws, and
            // Load then returns null for the whole layout.
            return float.Parse(s, NumberStyles.Any, CultureInfo.InvariantCulture);
        }

        // Laedt ein .annolayout als Clip (Name, Gebaeude mit Bauplan, Wege im Raster).
        public static AnnoMode.Clip Load(Entry e)
        {
            try
            {
                var c = new AnnoMode.Clip { Name = e.Name, OnRoadGrid = true };
                AnnoMode.ClipItem ci = null;
                foreach (var l in File.ReadLines(e.File))
                {
                    var f = l.Split(';');
                    if (f[0] == "B" && f.Length >= 8)
                    {
                        // The "B" fields are type id, free flag ("1" means true), x and z offset,
                        // yaw, half width and half depth. An unknown type sets ci to null, so its
                        // "P" lines are skipped.
                        var d = Defs.Get((BType)int.Parse(f[1]));
                        if (d == null) { ci = null; continue; }
                        ci = new AnnoMode.ClipItem
                        {
                            Def = d,
                            Free = f[2] == "1",
                            Off = new Vector3(F(f[3]), 0, F(f[4])),
                            Yaw = F(f[5]),
                            Plan = new Blueprint { Type = d.Type, HalfW = F(f[6]), HalfD = F(f[7]) }
                        };
                        c.Items.Add(ci);
                    }
                    else if (f[0] == "P" && f.Length >= 10 && ci != null)
                    {
                        // Parts whose prefab ZNetScene doesn't know are dropped.
                        if (ZNetScene.instance.GetPrefab(f[1]) == null) continue;
                        ci.Plan.Parts.Add(new BPPart
                        {
                            Prefab = f[1],
                            Pos = new Vector3(F(f[2]), F(f[3]), F(f[4])),
                            Rot = (new Quaternion(F(f[5]), F(f[6]), F(f[7]), F(f[8]))).normalized,
                            Tag = (BType)int.Parse(f[9])
                        });
                    }
                    else if (f[0] == "R" && f.Length >= 4)
                        c.Roads.Add(new KeyValuePair<Vector2Int,int>(
                            new Vector2Int(int.Parse(f[1]), int.Parse(f[2])), int.Parse(f[3])));
                }
                // Buildings whose parts were all dropped are removed before adapting.
                c.Items.RemoveAll(i => i.Plan.Parts.Count == 0);
                foreach (var i in c.Items)
                {
                    var ad = Ages.Adapt(i.Plan, Ages.ForBuilding(i.Def));
                    // The adapted plan replaces the loaded one only when Adapt returns one.
                    if (ad.Plan != null) i.Plan = ad.Plan;
                }
                // Cost is computed after adapting, so it reflects the final plan.
                foreach (var i in c.Items) i.Cost = HouseGen.PlanCost(i.Def, i.Free, i.Plan);
                return c;
            }
            catch (Exception ex) { Plugin.Warn("Layout " + e.Name + ": " + ex.Message); return null; }
        }
    }
}
