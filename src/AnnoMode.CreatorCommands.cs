/*
 * Turns a console argument array into creator-mode actions and returns a one-line status string
 * for each. a[1] picks the action and later entries are its parameters. Actions change the partial
 * class's editor state (ed, tool, crSel, crPts, the undo and redo stacks) or plugin config
 * entries, then call the same builders the UI uses. Edits that create objects are wrapped in
 * EdBegin/EdCommit so that each command becomes a single undo step. Point lists arrive as flat x z
 * pairs and are copied into crPts before the builder that reads them is called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace ValheimAnno;

public partial class AnnoMode // remote control for testing
{
    /// <summary>
    /// a[0] is never read. Cases that index a[2] or later directly expect those arguments to be
    /// present. Only values read through f fall back to 0 when they are missing.
    /// </summary>
    public string CrRemote(string[] a)
    {
        // Parses with the invariant culture, so "1.5" reads the same under any locale. An index
        // past the end yields 0, and a non-numeric value throws FormatException.
        Func<int, float> f = (i) => i < a.Length ? float.Parse(a[i], CultureInfo.InvariantCulture) : 0;
        // With no subcommand the call reports state.
        switch (a.Length > 1 ? a[1] : "state")
        {
            // on and off only act when the current state differs, so repeating either command
            // changes nothing.
            case "on": if (!Creator) CrToggle(); return "creator on=" + Creator;
            case "off": if (Creator) CrLeave(); return "creator on=" + Creator;
            // "0" as the third argument clears the blocking global key. Anything else, including
            // no argument, sets it.
            case "lock": if (a.Length > 2 && a[2] == "0") ZoneSystem.instance.RemoveGlobalKey(CrBlockKey); else ZoneSystem.instance.SetGlobalKey(CrBlockKey); return "lock set";
            case "lockstate": return "blocked=" + CrBlocked + " admin=" + CrIsAdmin + " mp=" + CrMultiplayer + " allowed=" + CrAllowed;
            case "city": if (Creator) CrToCity(); return "creator on=" + Creator + " active=" + Active;
            case "catalog": { var cat = CrCatalog(0); return "catalog " + string.Join(", ", cat.Select(kv => kv.Key + " " + kv.Value.Count).ToArray()); }
            case "active": { var ac = CrActive(); return "active " + (ac != null ? ac.Name : "-") + " ed=" + ed + " tool=" + tool + " area=" + CrAreaOn + " form=" + CrCurForm() + " undo=" + edUndo.Count + (edUndo.Count > 0 ? " last=" + edUndo.Last().What : ""); }
            case "test": CrTest(); return "creator test active=" + Active;
            // Enum.Parse ignores case here. A name that is not an Ed member throws
            // ArgumentException.
            case "tool": SelectEd((Ed)Enum.Parse(typeof(Ed), a[2], true)); return "creator tool " + ed;
            case "pick":
            {
                // Palette names are compared with their spaces turned into underscores, so
                // "stone_wall" matches a tool named "Stone wall".
                var p = CrPalette.FirstOrDefault(q => q.Name.Replace(" ", "_").Equals(a[2], StringComparison.OrdinalIgnoreCase));
                if (p == null) return "no tool " + a[2];
                CrPick(p); var ac = CrActive(); return "picked " + (ac != null ? ac.Name : "-") + " ed=" + ed + " tool=" + tool;
            }
            // Adds or removes the current editor's key in crAreaEds: "1" turns area mode on, any
            // other value turns it off.
            case "area": if (a[2] == "1") crAreaEds.Add(AreaKey(ed)); else crAreaEds.Remove(AreaKey(ed)); return "area " + CrAreaOn + " ed=" + ed;
            // Corners may come in either order and are normalised. For example, 10 20 0 5 gives
            // min (0,5) and max (10,20). edSelDrag is cleared so the rect counts as a finished
            // selection.
            case "dragsel": edSel = Rect.MinMaxRect(Mathf.Min(f(2), f(4)), Mathf.Min(f(3), f(5)), Mathf.Max(f(2), f(4)), Mathf.Max(f(3), f(5))); edSelHas = true; edSelDrag = false;
                return "dragsel " + edSel + " ed=" + ed + " area=" + CrAreaOn + " for=" + crSelFor;
            case "form": CrSetForm(a[2]); return "form " + CrCurForm() + " ed=" + ed;
            case "rockcat":
            {
                var cat = CrCatalog(KRock);
                return "rockcat " + string.Join(" | ", cat.Select(kv => kv.Key + ": " + string.Join(",", kv.Value.ToArray())).ToArray());
            }
            // Uses int.Parse with the current culture, unlike f.
            case "hill": crNewHill = int.Parse(a[2]); return "hill " + crNewHill;
            case "piece":
            {
                // Picks the first piece whose name contains a[2], ignoring case. a[3] and a[4] are
                // x and z, and a[5] is an optional yaw.
                var p = CrPieces().FirstOrDefault(q => q.name.IndexOf(a[2], StringComparison.OrdinalIgnoreCase) >= 0);
                if (p == null) return "no piece " + a[2] + " (" + CrPieces().Count + " pieces)";
                CrSelectPiece(p);
                crPieceYaw = a.Length > 5 ? f(5) : 0;
                // The height is taken from the ground under x,z, so callers pass only horizontal
                // coordinates.
                var pos = new Vector3(f(3), 0, f(4)); pos.y = Util.Ground(pos);
                EdBegin(p.name);
                var go = UnityEngine.Object.Instantiate(p.gameObject, pos, Quaternion.Euler(0, crPieceYaw, 0));
                // The ZDO id is recorded in the open undo entry so that undoing this step can find
                // and remove the spawned object.
                var nv = go.GetComponent<ZNetView>(); if (nv != null && nv.IsValid()) edCur.Made.Add(nv.GetZDO().m_uid);
                EdCommit();
                return "piece " + p.name + " snaps " + crPieceSnaps.Count + " cats " + string.Join(",", CrPieces().Select(q => q.m_category.ToString()).Distinct().ToArray());
            }
            case "adapt": if (crSel == null) return "no selection"; EdBegin("Fit path"); var adr = CrAdaptPath(crSel); EdCommit(); return adr;
            case "adaptcfg": Plugin.CrPathAdapt.Value = a.Length > 2 && a[2] == "1"; return "adapt " + Plugin.CrPathAdapt.Value;
            case "road":
            {
                // Underscores become spaces, then the first road whose name contains the text is
                // chosen.
                var r = Roads.All.FirstOrDefault(r => r.Name.IndexOf(a[2].Replace("_", " "), StringComparison.OrdinalIgnoreCase) >= 0);
                if (r == null) return "no road";
                SelectEd(Ed.Road); SelectRoad(r); return "road tool " + r.Name + " tool=" + tool;
            }
            case "bplist": return "bp " + Imports.All.Count + ": " + string.Join(", ", Imports.All.Take(15).Select(b => b.Name).ToArray());
            case "house":
            {
                var q = a[2].Replace("_", " ");
                // Blueprints need an exact name match after the underscore swap, unlike the
                // substring search used for pieces and roads.
                var b = Imports.All.FirstOrDefault(b => b.Name == q);
                if (b == null) return "no blueprint " + q;
                CrSelectBp(b);
                crBpYaw = a.Length > 5 ? f(5) : 0;
                return CrPlaceHouse(new Vector3(f(3), 0, f(4)));
            }
            // Both flags are written only when a[2] and a[3] are given. Otherwise the current
            // values are just reported.
            case "modules": if (a.Length > 3) { Plugin.CityOn.Value = a[2] != "0"; Plugin.CreatorOn.Value = a[3] != "0"; } return "city=" + Plugin.CityOn.Value + " creator=" + Plugin.CreatorOn.Value;
            case "riverdel": { var rid = Rivers.IdAt(new Vector3(f(2), 0, f(3))); if (rid == null) return "no river"; return CrRemoveRiver(rid) + " " + rid; }
            case "veg":
            {
                Plugin.CrVegPreset.Value = a[2].Replace("_", " ");
                var pr = CrPreset(0);
                var p = new Vector3(f(3), 0, f(4)); var r = f(5);
                EdBegin("Vegetation");
                // The plant count is about 1.2 per 100 square units scaled by density, clamped to
                // 1..400. For example, r=10 and density 1 give π·100/100·1.2 ≈ 3.77, which rounds
                // to 4.
                int n = CrVegPlant(p, r, Inside(p, r, false), pr, Mathf.Clamp(Mathf.RoundToInt(Mathf.PI * r * r / 100f * 1.2f * pr.Density), 1, 400));
                EdCommit();
                return "veg " + pr.Name + " planted " + n;
            }
            case "copypreset": CrCopyPreset(CrPreset(KVeg), KVeg); return "preset " + Plugin.CrVegPreset.Value + " total " + CrPresets(KVeg).Count;
            case "rock":
            {
                Plugin.CrRockPreset.Value = a[2].Replace("_", " ");
                var pr = CrPreset(KRock);
                // Scale overrides are applied only when both a[6] and a[7] are present, and they
                // change the preset object returned by CrPreset.
                if (a.Length > 7) { pr.ScaleMin = f(6); pr.ScaleMax = f(7); }
                var p = new Vector3(f(3), 0, f(4)); var r = f(5);
                EdBegin("Rocks");
                // Rocks triple the rounded estimate before clamping, so the r=10, density 1 case
                // above asks for 12.
                int n = CrVegPlant(p, r, Inside(p, r, false), pr, Mathf.Clamp(Mathf.RoundToInt(Mathf.PI * r * r / 100f * 1.2f * pr.Density) * 3, 1, 400));
                EdCommit();
                // The crRej counters are listed in the order the label names them. The prefab list
                // shows only preset items that ZNetScene can resolve.
                return "rock " + pr.Name + " placed " + n + " rej[out,unloaded,water,plot,steep,near]=" + string.Join(",", crRej.Select(v => v.ToString()).ToArray())
                    + " (" + string.Join(",", pr.Items.Where(i => ZNetScene.instance.GetPrefab(i.Prefab) != null).Select(i => i.Prefab).ToArray()) + ")";
            }
            case "near":
            {
                var c = new Vector3(f(2), 0, f(3)); float r = f(4);
                // The probe centre sits 1 unit above the ground so the sphere reaches objects
                // standing on the terrain.
                float gy = Util.Ground(c); var pp = new Vector3(c.x, gy + 1, c.z);
                var near = new List<string>();
                var all = Physics.OverlapSphere(pp, r, -1, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < all.Length; i++)
                {
                    Collider col = all[i];
                    Bounds b = col.bounds; float sq = b.SqrDistance(pp);
                    Piece pc = col.GetComponentInParent<Piece>(); GameObject vg = Roads.Vegetation(col);
                    if (pc == null && vg == null) continue;
                    // Distances are measured to each collider's bounds, not to its pivot.
                    // Duplicate lines from objects with several colliders are removed by Distinct
                    // before the list is cut to 20.
                    near.Add((pc != null ? "piece " + Util.PrefabName(pc.gameObject) : "veg " + Util.PrefabName(vg) + (vg.GetComponent<Pickable>() != null ? "(pick)" : "")) + " " + Mathf.Sqrt(sq).ToString("F1"));
                }
                return "near " + CrNear(c.x, c.z, gy, r, true) + ": " + string.Join(", ", near.Distinct().Take(20));
            }
            // Reports the stack sizes before and after, so a call that changes nothing shows equal
            // numbers.
            case "redo": { int was = edRedo.Count; EdRedoLast(); return "creator redo (" + was + " -> " + edRedo.Count + ") undo " + edUndo.Count; }
            case "undo": { int was = edUndo.Count; EdUndoLast(); return "creator undo (" + was + " -> " + edUndo.Count + ") redo " + edRedo.Count; }
            case "state":
                return "creator on=" + Creator + " active=" + Active + " tool=" + tool + " ed=" + ed + " pts=" + crPts.Count
                    + " fence=" + Plugin.CrFence.Value + " veg=" + Plugin.CrVegPreset.Value + " undo=" + edUndo.Count;
            // Coordinates are read in pairs from index 2. An unpaired trailing value is ignored.
            case "pts": crPts.Clear(); for (int i = 2; i + 1 < a.Length; i += 2) crPts.Add(new Vector3(f(i), 0, f(i + 1))); CrDrawPath(null); return "pts " + crPts.Count;
            // a[2] is the fence type with underscores for spaces, a[3] the sides value, and point
            // pairs start at a[4].
            case "fence": Plugin.CrFence.Value = a[2].Replace("_", " "); Plugin.CrFenceSides.Value = a[3]; crPts.Clear(); for (int i = 4; i + 1 < a.Length; i += 2) crPts.Add(new Vector3(f(i), 0, f(i + 1))); return CrPlaceLine();
            case "curve": Plugin.CrFenceCurve.Value = a.Length < 3 || a[2] != "0"; return "curve " + Plugin.CrFenceCurve.Value;
            case "items": { var c = new Vector3(f(2), 0, f(3)); return "items " + EdItemsIn(c, f(4)).Count; }
            case "trees":
            {
                var c = new Vector3(f(2), 0, f(3)); float r = f(4);
                int n = 0;
                var hs = new HashSet<GameObject>();
                // The box spans r on each horizontal axis and 150 units up and down from the
                // ground, and it includes trigger colliders.
                var all = Physics.OverlapBox(new Vector3(c.x, Util.Ground(c), c.z), new Vector3(r, 150, r), Quaternion.identity, -1, QueryTriggerInteraction.Collide);
                for (int i = 0; i < all.Length; i++)
                {
                    var v = Roads.Vegetation(all[i]);
                    // The HashSet makes a tree with several colliders count only once.
                    if (v != null && hs.Add(v) && v.GetComponent<TreeBase>() != null) n++;
                }
                return "trees " + n;
            }
            // a[5] set to "ground" means the river follows the terrain. Any other value is parsed
            // as a fixed water level. Point pairs start at a[6].
            case "river": crRiverW = f(2); crRiverD = f(3); crRiverBank = f(4); crRiverFixed = a[5] != "ground"; if (crRiverFixed) crRiverLevel = f(5);
                crPts.Clear(); for (int i = 6; i + 1 < a.Length; i += 2) crPts.Add(new Vector3(f(i), 0, f(i + 1))); return CrMakeRiver();
            // The lake works the same way: "auto" in a[4] means no fixed level. Point pairs start
            // at a[5].
            case "lake": crLakeD = f(2); crLakeBank = f(3); crLakeFixed = a[4] != "auto"; if (crLakeFixed) crLakeLevel = f(4);
                crPts.Clear(); for (int i = 5; i + 1 < a.Length; i += 2) crPts.Add(new Vector3(f(i), 0, f(i + 1))); return CrMakeLake();
            // Reports the length of the stored cb_water string for the zone at x,z. A missing
            // entry prints 4, the length of the literal "null".
            case "water": return "water built " + Rivers.Built + " wv " + UnityEngine.Object.FindObjectsOfType<WaterVolume>().Length + " here '" + (Rivers.Get(ZoneSystem.GetZone(new Vector3(f(2), 0, f(3))), "cb_water") ?? "null").Length + "'";
            case "holes": return TerrainHoles.Debug(new Vector3(float.Parse(a[2], CultureInfo.InvariantCulture), 0, float.Parse(a[3], CultureInfo.InvariantCulture)));
            case "count":
            {
                var c = new Vector3(f(3), 0, f(4)); float r = f(5);
                int n = 0;
                var seen = new HashSet<ZNetView>();
                var all = Physics.OverlapSphere(new Vector3(c.x, Util.Ground(c), c.z), r, -1, QueryTriggerInteraction.Collide);
                for (int i = 0; i < all.Length; i++)
                {
                    ZNetView z = all[i].GetComponentInParent<ZNetView>();
                    // Each ZNetView is counted once and must match a[2] exactly by prefab name.
                    if (z != null && seen.Add(z) && Util.PrefabName(z.gameObject) == a[2]) n++;
                }
                return "count " + a[2] + " " + n;
            }
            // A width of zero or less hides that panel and keeps its previous width. A positive
            // width shows the panel and stores the new width.
            case "panels": { float l = f(2), rr = f(3); Plugin.CrLeftHidden.Value = l <= 0; Plugin.CrRightHidden.Value = rr <= 0; if (l > 0) crLW = l; if (rr > 0) crRW = rr; crHideAll = a.Length > 4 && a[4] == "1";
                    return "panels L=" + CrLW + " R=" + CrRW + " all=" + crHideAll; }
            case "selsides": if (crSel == null) return "no selection"; crSel.Sides = a[2]; return "rebuilt " + CrRebuild(crSel, "Change line");
            case "seltype": if (crSel == null) return "no selection"; crSel.Type = a[2].Replace("_", " "); return "rebuilt " + CrRebuild(crSel, "Change line");
            // Paved and Cultivated map to their road names. Any other value falls back to "Dirt
            // path".
            case "selpath": if (crSel == null) return "no selection"; return CrAddAlong(crSel, a[2] == "Paved" ? "Paved road" : a[2] == "Cultivated" ? "Farm track" : "Dirt path");
            // The float index is truncated toward zero. An index outside Pts throws
            // ArgumentOutOfRangeException.
            case "selpt": if (crSel == null) return "no selection"; { int i = (int)f(2); crSel.Pts[i] = new Vector3(f(3), 0, f(4)); return "rebuilt " + CrRebuild(crSel, "Move line point"); }
            case "seladd": if (crSel == null) return "no selection"; { int i = (int)f(2); crSel.Pts.Insert(i, new Vector3(f(3), 0, f(4))); return "rebuilt " + CrRebuild(crSel, "Add line point"); }
            case "addalong": if (crSel == null) return "no selection"; return CrAddAlong(crSel, a[2].Replace("_", " "));
            case "extend": if (crSel == null) return "no selection"; { var p = new Vector3(f(2), 0, f(3));
                    // The new point joins whichever end of the line is nearer in the horizontal
                    // plane. A tie goes to the end.
                    if (FlatDist(p - crSel.Pts[0]) < FlatDist(p - crSel.Pts[crSel.Pts.Count - 1])) crSel.Pts.Insert(0, p); else crSel.Pts.Add(p);
                    return "rebuilt " + CrRebuild(crSel, "Extend line") + " pts " + crSel.Pts.Count; }
            case "select":
                // Replaces the selection even when nothing is found, so a miss leaves crSel null.
                crSel = CrLineAt(new Vector3(f(2), 0, f(3)));
                return crSel != null ? "selected " + crSel.Id + " " + crSel.Ser() : "no line there";
            case "deselect": CrDeselect(); return "deselected";
            case "seldel": if (crSel == null) return "no selection"; CrDeleteLine(crSel); return "deleted";
            case "selobjs": if (crSel == null) return "no selection"; return "objs " + CrLineObjs(crSel.Id).Count + " def " + crSel.Ser();
            case "group": crLineGroup = a[2]; return "group " + crLineGroup;
            case "addlist": crAddOpen = true; if (a.Length > 2) crAddBiome = a[2]; return "addlist " + crAddBiome;
            default: return "creator ?";
        }
    }
}
