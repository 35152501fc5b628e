/*
 * Plain data classes nested in the AnnoMode component, covering pending builds, on-screen notes
 * and labels, clipboard contents, co-op peer state, line-drawing types and definitions, vegetation
 * presets and undo steps. Most are field bags that other parts of AnnoMode fill and read. Logic
 * lives only in Clip.Parts, CrLineType.Available, CrLineDef.Ser and Parse, and EdStep.Empty. Ser
 * and Parse convert a line definition to and from a pipe-delimited string, so a definition can be
 * stored as text and rebuilt under its Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Valheim.SettingsGui;
using UnityEngine.UI;

namespace ValheimAnno {
    public partial class AnnoMode : MonoBehaviour {
        class PendingBuild { public BDef Def; public Blueprint Plan; public Vector3 Pos; public Quaternion Rot; public float Coast; public List<ZDOID> Ids; public WorldSave World; public GameObject Ghost; public float ClearAt; }
        class Note { public string Text; public float Until; public string Label; public Action Act; }
        // One on-screen label per building.
        class LabelInfo { public float Until; public int Group; public string Problem; }
        public class ClipItem {
            public BDef Def; public Blueprint Plan; public Vector3 Off; public float Yaw; public bool Free;
            public Dictionary<string, int> Cost; public AnnoBuilding Source; public int Group;
            public Vector3 SrcCenter; public float SrcYaw;
        }
        public class Clip {
            public string Name;
            public bool Move, OnRoadGrid;
            /// <summary>
            /// Recomputed on every read by summing each item's plan part count, so an empty clip
            /// gives 0.
            /// </summary>
            public int Parts { get { return Items.Sum(i => i.Plan.Parts.Count); } }
            public readonly List<ClipItem> Items = new List<ClipItem>();
            public List<KeyValuePair<Vector2Int, int>> Roads = new List<KeyValuePair<Vector2Int, int>>();
        }
        public class CoPeer {
            public long Id; public float Seen;
            public bool On, HasCur, Square, Busy, HasGhost;
            public Vector3 Cur, Focus, Show;
            public float R, Ang;
            public Bounds Ghost;
            public Color Col;
            public LineRenderer Ring, GhostLR;
            public string Name = "", Tool = "", Act = "";
            public int ActN = -1;
            public float ActT = -99f;
            public readonly List<Bounds> Boxes = new List<Bounds>();
            public readonly List<LineRenderer> BoxLR = new List<LineRenderer>();
        }
        class CrUnit {
            public string Group, Name;
            public Bounds B;
            public LineRenderer LR;
            public readonly List<GameObject> Objs = new List<GameObject>();
            public readonly List<ZDOID> Ids = new List<ZDOID>();
        }
        class CrTool {
            public string Cat, Name, Group, Tip;
            public Ed E;                                        // panel option this tool selects
            public Ed[] Eds;                                    // what it does, as selectable options of its panel
            public Ed? Ic;                                      // icon; defaults to E, which lets two tools share one panel
        }
        class CrLineType {
            public string Name, Prefab, Gate, Tip, Paint, Rail, Pillar;
            public float DeckTop, DeckSize = 2f, PillarLen = 4f, SagDefault;   // bridge: deck height, deck width and its top edge, what bridges and railings stand on, drop in the middle of the bridge
            public string Group = "Fences";                      // palette panel
            public string Kind = "seg";                          // seg: as wide as drawn and snapped onto a grid; path: follows the curve; bridge: a span over a gap; post: spaced along the curve
            public float Len = 2f, Off, Base, RowH, GateOff, GateBase;  // fixed length (0 = free) / lift / base lift / row height / gate offset and seat height
            public bool Fixed;                                           // true: the element's own size, gaps aligned to it; false: a continuous wall
            public string[] Veg;                                         // Kind=veg: species mixed into the row
            /// <summary>
            /// Availability is checked against the live ZNetScene. Path and bridge kinds are tested
            /// first. A veg row needs only one of its species to resolve. Every other kind needs
            /// its own Prefab to resolve.
            /// </summary>
            public bool Available {
                get {
                    // && binds tighter than ||, so a path with a null Prefab is available even
                    // when no ZNetScene exists yet.
                    if (Kind == "path") return Prefab == null || ZNetScene.instance != null && ZNetScene.instance.GetPrefab(Prefab) != null;
                    if (Kind == "bridge") return ZNetScene.instance != null && ZNetScene.instance.GetPrefab(Prefab) != null;
                    var zs = ZNetScene.instance; if (zs == null) return false;
                    // Example: Veg = {"a","b"} where only "b" resolves still counts as available,
                    // and the missing species can still be listed in the row.
                    if (Kind == "veg") return Veg != null && Veg.Any(v => zs.GetPrefab(v) != null);
                    return zs.GetPrefab(Prefab) != null;
                }
            }
        }
        public class CrLineDef {
            public string Id = "", Type = "Wood fence", Sides = "Line";
            public bool Curve = true;
            public float Width = 3f, Spacing = 6f, Sag = float.NaN;     // Spacing 0 = continuous wall; Sag NaN = straight from A to B
            public int Rows = 1, Gap, Hill;                            // Hill 0 = flat
            public List<Vector3> Pts = new List<Vector3>();
            static readonly System.Globalization.CultureInfo CI = System.Globalization.CultureInfo.InvariantCulture;
            /// <summary>
            /// The layout is version "1", type, sides, curve flag (1/0), width, spacing, rows, gap,
            /// then the points as x,z pairs joined by ';'. Id and each point's y are not written.
            /// Floats use the invariant culture and at most two decimals. For example, Width 3,
            /// Spacing 6, Rows 1, Gap 0 and points (0,0) and (10.5,2) give "1|Wood
            /// fence|Line|1|3|6|1|0|0,0;10.5,2".
            /// </summary>
            public string Ser() {
                var b = new System.Text.StringBuilder("1|").Append(Type).Append('|').Append(Sides).Append('|').Append(Curve ? 1 : 0).Append('|')
                    .Append(Width.ToString("0.##", CI)).Append('|').Append(Spacing.ToString("0.##", CI)).Append('|').Append(Rows).Append('|').Append(Gap).Append('|');
                for (int i = 0; i < Pts.Count; i++) { if (i > 0) b.Append(';'); b.Append(Pts[i].x.ToString("0.##", CI)).Append(',').Append(Pts[i].z.ToString("0.##", CI)); }
                // The sag field is written whenever Hill is set, even as an empty string for a NaN
                // sag. This keeps Hill at field index 10 where Parse expects it.
                if (!float.IsNaN(Sag) || Hill != 0) b.Append('|').Append(float.IsNaN(Sag) ? "" : Sag.ToString("0.##", CI));
                if (Hill != 0) b.Append('|').Append(Hill);
                return b.ToString();
            }
            /// <summary>
            /// Returns null for an empty string, for fewer than nine fields, or for a version other
            /// than "1". The id is supplied by the caller because Ser does not write it.
            /// </summary>
            public static CrLineDef Parse(string id, string s) {
                if (string.IsNullOrEmpty(s)) return null;
                var f = s.Split('|');
                if (f.Length < 9 || f[0] != "1") return null;
                var d = new CrLineDef { Id = id, Type = f[1], Sides = f[2], Curve = f[3] == "1" };
                var ns = System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowLeadingSign;
                // A failed TryParse writes 0 into its out field, so a malformed width or spacing
                // becomes 0 rather than keeping the 3 or 6 default.
                float.TryParse(f[4], ns, CI, out d.Width); float.TryParse(f[5], ns, CI, out d.Spacing);
                int.TryParse(f[6], out d.Rows); int.TryParse(f[7], out d.Gap);
                // Sag is only set when field 9 exists and is non-empty. Strings without it, or
                // with the empty placeholder, keep NaN, meaning a straight line from A to B.
                float sg; if (f.Length > 9 && f[9].Length > 0 && float.TryParse(f[9], ns, CI, out sg)) d.Sag = sg;
                // A missing field 10 leaves Hill at 0 (flat), so older nine- or ten-field strings
                // still load.
                if (f.Length > 10) int.TryParse(f[10], out d.Hill);
                foreach (var p in f[8].Split(';')) {
                    var xy = p.Split(',');
                    float x, z;
                    // Pairs that do not split into exactly two numbers are skipped silently.
                    // Points come back with y = 0, matching what Ser dropped.
                    if (xy.Length == 2 && float.TryParse(xy[0], ns, CI, out x) && float.TryParse(xy[1], ns, CI, out z)) d.Pts.Add(new Vector3(x, 0, z));
                }
                // A line needs at least two surviving points. For example, "0,0;bad" leaves one
                // point and yields null.
                return d.Pts.Count < 2 ? null : d;
            }
        }
        public class CrVegItem { public string Prefab = ""; public float W = 1f; }
        public class CrVegPreset {
            public bool Builtin, Modified;
            public string Name = "";
            public List<CrVegItem> Items = new List<CrVegItem>();
            public float Density = 1f, Spacing = 3.5f;
            public float ScaleMin = 0.85f, ScaleMax = 1.2f, MaxSlope = 40f;
        }
        public class CrPresetFile { public List<CrVegPreset> Presets = new List<CrVegPreset>(); }
        class PieceSnap { public ZDOID Id; public Removed R; }
        class PaintSnap { public TerrainComp TC; public Heightmap HM; public Color[] Mask; public bool[] Mod; }
        class EdStep {
            public string What;
            /// <summary>
            /// A step counts as empty when these nine collections all have no entries. Pieces,
            /// PieceIds and Adapted are not consulted.
            /// </summary>
            public bool Empty {
                get {
                    return H.Count == 0 && Gone.Count == 0 && Made.Count == 0 && Paint.Count == 0 && Water.Count == 0 && Lines.Count == 0
                        && Holes.Count == 0 && GKAdd.Count == 0 && GKDel.Count == 0;
                }
            }
            public readonly Dictionary<long, float> H = new Dictionary<long, float>();
            public readonly List<Removed> Gone = new List<Removed>();
            public readonly List<ZDOID> Made = new List<ZDOID>();
            public readonly List<PaintSnap> Paint = new List<PaintSnap>();
            public readonly List<PieceSnap> Pieces = new List<PieceSnap>();
            public readonly HashSet<ZDOID> PieceIds = new HashSet<ZDOID>();
            /// <summary>
            /// Water, Lines and Holes are keyed by Vector2s, so each key holds one string per step,
            /// and a second write to the same key replaces the first.
            /// </summary>
            public readonly Dictionary<Vector2s, string> Water = new Dictionary<Vector2s, string>();
            public readonly Dictionary<Vector2s, string> Lines = new Dictionary<Vector2s, string>();
            public readonly HashSet<string> Adapted = new HashSet<string>();
            public readonly Dictionary<Vector2s, string> Holes = new Dictionary<Vector2s, string>();
            public readonly List<string> GKAdd = new List<string>();
            public readonly List<string> GKDel = new List<string>();
        }
        class TerrainClip {
            public int W, D;
            public float[] H;
            public readonly List<Removed> Veg = new List<Removed>();
        }
    }
}
