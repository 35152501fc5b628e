using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace ValheimAnno
{
    public partial class AnnoMode : MonoBehaviour
    {
        // one line: its bed plus, for a path, the gravel on each side
        private void CrDrawDef(CrLineDef d, bool selected, int hot)
        {
            List<Vector3> spine = d.Curve ? CrCurve(d.Pts) : new List<Vector3>(d.Pts);
            Color wc = selected ? new Color(0.45f, 0.9f, 1f, 1f) : new Color(0.45f, 0.9f, 1f, 0.55f);
            CrLine(0, spine, wc);
            if (IsPath(d))
            {
                Color gc = new Color(1f, 0.85f, 0.5f, 0.8f);
                CrLine(1, CrOffset(spine, d.Width * 0.5f), gc);
                CrLine(2, CrOffset(spine, -d.Width * 0.5f), gc);
            }
            else if (d.Sides == "Both")
            {
                Color dc = new Color(0.6f, 1f, 0.6f, 0.8f);
                CrLine(1, CrOffset(spine, d.Width), dc);
                CrLine(2, CrOffset(spine, -d.Width), dc);
            }
            else
            {
                // A single-side line hides the two side lines left from an earlier path or
                // two-sided line.
                for (int i = 1; i < 3; i++)
                    if (crLR[i] != null) crLR[i].gameObject.SetActive(false);
            }
            CrHandles(selected ? d.Pts : null, hot);
        }

        // a ring at every drafted node of the picked line
        private static void CrHandles(List<Vector3> pts, int hot)
        {
            int n = pts != null ? pts.Count : 0;
            // Rings beyond the current node count are hidden rather than destroyed, and reused on
            // the next pick.
            for (int i = 0; i < Mathf.Max(n, crHandleLR.Count); i++)
            {
                if (i >= n)
                {
                    if (i < crHandleLR.Count && crHandleLR[i] != null) crHandleLR[i].gameObject.SetActive(false);
                    continue;
                }
                if (i >= crHandleLR.Count)
                {
                    Shader sh = UnityEngine.Shader.Find("Sprites/Default");
                    // Without the shader no rings are created and drawing stops for this frame.
                    if (sh == null) return;
                    GameObject go = new GameObject("AnnoCreatorHandle" + i);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    LineRenderer line = go.AddComponent<LineRenderer>();
                    line.sharedMaterial = new Material(sh);
                    line.useWorldSpace = true;
                    line.loop = true;
                    line.positionCount = 20;
                    line.shadowCastingMode = ShadowCastingMode.Off;
                    crHandleLR.Add(line);
                }
                LineRenderer lrh = crHandleLR[i];
                lrh.gameObject.SetActive(true);
                bool hot1 = i == hot;
                lrh.startColor = lrh.endColor = hot1 ? new Color(1f, 0.85f, 0.4f, 1f) : Color.white;
                lrh.widthMultiplier = hot1 ? 0.3f : 0.22f;
                float r = hot1 ? 1.1f : 0.8f;
                Vector3 v = pts[i];
                float gy = Util.Ground(v) + 0.35f;
                const int S = 20;
                for (int s = 0; s < S; s++)
                {
                    float a = s / (float)S * Mathf.PI * 2f;
                    lrh.SetPosition(s, new Vector3(v.x + Mathf.Cos(a) * r, gy, v.z + Mathf.Sin(a) * r));
                }
            }
        }

        // the panel's current choice as a line (the picked one, or the new line being shaped)
        private CrLineDef CrDefFromUi()
        {
            return new CrLineDef
            {
                Type = Plugin.CrFence.Value, Sides = Plugin.CrFenceSides.Value, Curve = Plugin.CrFenceCurve.Value,
                Width = Plugin.CrFenceWidth.Value, Rows = Plugin.CrFenceRows.Value, Gap = Plugin.CrFenceGap.Value,
                Spacing = Plugin.CrFenceSpacing.Value, Pts = new List<Vector3>(crPts), Hill = crNewHill
            };
        }

        // Place the drawn line under a fresh id, built as one undoable step.
        public string CrPlaceLine()
        {
            CrLineType lt = CrLineTypeOf(Plugin.CrFence.Value);
            // A line needs a known type and at least two points.
            if (lt == null || crPts.Count < 2) return "line: nothing to place";
            CrLineDef def = CrDefFromUi();
            def.Id = "L" + System.Guid.NewGuid().ToString("N").Substring(0, 10);
            EdBegin(lt.Name);
            int n = CrBuild(def);
            EdCommit();
            crPts.Clear();
            CrHidePath();
            Toast(lt.Name + ": " + n + " placed  ·  click it to change it");
            if (n > 0) Features.Use("creator.line");
            return "line " + lt.Name + " " + n + " id " + def.Id;
        }

        // build one line (bed + gravel both sides for a path)
        private int CrBuild(CrLineDef d)
        {
            CrLineType t = CrLineTypeOf(d.Type);
            if (t == null || d.Pts.Count < 2) return 0;
            if (t.Kind == "path")
            {
                CrPaintPath(d, t.Paint, 0f);
                CrStoreLine(d);
                // crAdapting guards against re-entering the path adaptation while it is already
                // building lines.
                if (!crAdapting) CrAdaptPath(d);
                if (t.Prefab != null)
                {
                    // During an undo step tiles are placed later by a coroutine bound to that
                    // step; without a step they go down at once.
                    if (edCur != null) StartCoroutine(CrTilesLater(edCur, d));
                    else CrPlaceTiles(d, t);
                }
                return 1;
            }
            if (t.Kind == "bridge")
            {
                // every piece of one bridge is stamped with the line id and the whole
                // definition, so the bridge comes back as one line to remove or edit
                crBuildTag = d.Id;
                crBuildDef = d.Ser();
                // The tag is cleared in finally so a failed bridge cannot stamp later unrelated
                // spawns with its id.
                try { return CrBuildBridge(d, t); }
                catch (Exception e) { Plugin.Warn("Creator bridge: " + e.Message); return 0; }
                finally { crBuildTag = null; crBuildDef = null; }
            }
            List<Vector3> path = d.Curve ? CrCurve(d.Pts) : new List<Vector3>(d.Pts);
            List<List<Vector3>> sides = new List<List<Vector3>>();
            if (d.Sides == "Both") { sides.Add(CrOffset(path, d.Width)); sides.Add(CrOffset(path, -d.Width)); }
            else sides.Add(path);
            // Curved segment walls are resampled to the piece length so bays follow the curve at
            // piece size.
            if (d.Curve && t.Kind == "seg")
                for (int i = 0; i < sides.Count; i++) sides[i] = CrResample(sides[i], t.Len);
            // The tag must be set before any CrSpawn call and is always cleared afterwards, even
            // on failure.
            crBuildTag = d.Id;
            crBuildDef = d.Ser();
            int n = 0;
            try
            {
                foreach (List<Vector3> p in sides)
                    n += CrPlaceAlong(p, t, d);
            }
            catch (Exception e) { Plugin.Warn("Creator line: " + e.Message); }
            finally { crBuildTag = null; crBuildDef = null; }
            return n;
        }

        // drop what a line left on the ground and in the zones' memory
        private void CrClearLine(string id)
        {
            CrLineDef old = CrStoredLine(id);
            // The path is repainted as grass 1.5 m wider than it was, so the old gravel edges are
            // covered too.
            if (old != null && IsPath(old)) CrPaintPath(old, "Grass", 1.5f); // gravel lifts into grass
            if (old != null) CrUnstoreLine(id);                              // and out of the network's memory
            // its stored holes go too — the rebuild writes its own
            Dictionary<Vector2s, string> holeRec = edCur != null ? edCur.Holes : null;
            // Holes are stored with the running step's look, if any, so undo can bring them back.
            TerrainHoles.Store(id, null, holeRec);
        }

        // rebuild a line in place after an edit — as one step
        public int CrRebuild(CrLineDef d, string what)
        {
            EdBegin(what);
            // The old memory entry and holes are dropped before the rebuild writes new ones; the
            // old pieces are snapshotted into the step before destruction so undo can restore
            // them.
            CrClearLine(d.Id);
            foreach (ZNetView v in CrLineObjs(d.Id))
            {
                if (v == null || !v.IsValid()) continue;
                edCur.Gone.Add(EdSnap(v.gameObject));
                // Ownership is claimed before destroying so the network accepts the removal from
                // this client.
                v.ClaimOwnership();
                ZNetScene.instance.Destroy(v.gameObject);
            }
            int n = CrBuild(d);
            EdCommit();
            return n;
        }

        // remove a picked line — as one undoable step
        private void CrDeleteLine(CrLineDef d)
        {
            EdBegin("Delete line");
            CrClearLine(d.Id);
            int n = 0;
            foreach (ZNetView v in CrLineObjs(d.Id))
            {
                if (v == null || !v.IsValid()) continue;
                edCur.Gone.Add(EdSnap(v.gameObject));
                v.ClaimOwnership();
                ZNetScene.instance.Destroy(v.gameObject);
                n++;
            }
            EdCommit();
            CrDeselect();
            Toast("Line deleted (" + n + ")  ·  Ctrl+Z brings it back");
        }

        // re-read a picked line after edits: the object carries its complete definition, while
        // the memory keeps the shape too (for stretches unloaded at the time)
        private void CrRefreshSel()
        {
            if (crSel == null) return;
            string id = crSel.Id;
            CrLineDef fresh = null;
            foreach (ZNetView v in CrLineObjs(id))
            {
                // The first loaded piece with a parsable definition wins; the zone memory is the
                // fallback, and if neither has the line, it is deselected.
                fresh = CrLineDef.Parse(id, v.GetZDO().GetString(LineDefKey, ""));
                if (fresh != null) break;
            }
            if (fresh == null) fresh = CrStoredLine(id);
            if (fresh == null) { CrDeselect(); return; }
            crSel = fresh;
        }

        // placed objects carrying a given line id, scanned from the loaded scene
        private static List<ZNetView> CrLineObjs(string id)
        {
            List<ZNetView> found = new List<ZNetView>();
            if (ZNetScene.instance == null || string.IsNullOrEmpty(id)) return found;
            // The scene's private instance map is read by reflection once and the field cached.
            if (fInstances == null) fInstances = AccessTools.Field(typeof(ZNetScene), "m_instances");
            IDictionary dict = fInstances != null ? fInstances.GetValue(ZNetScene.instance) as IDictionary : null;
            if (dict == null) return found;
            foreach (DictionaryEntry de in dict)
            {
                ZDO z = de.Key as ZDO;
                ZNetView v = de.Value as ZNetView;
                if (z == null || v == null) continue;
                if (z.GetString(LineKey, "") == id) found.Add(v);
            }
            return found;
        }

        // a PLACED line near a point, with its definition — the pick only hits placed ones
        private static CrLineDef CrLineAt(Vector3 p)
        {
            float ground = Util.Ground(p);
            ZNetView hit = null;
            float bd = float.MaxValue;
            foreach (Collider col in Physics.OverlapCapsule(new Vector3(p.x, ground - 1f, p.z),
                new Vector3(p.x, ground + 16f, p.z), 1.6f, ~0, QueryTriggerInteraction.Collide))
            {
                ZNetView v = col.GetComponentInParent<ZNetView>();
                if (v == null || !v.IsValid()) continue;
                if (v.GetZDO().GetString(LineKey, "").Length == 0) continue;
                float d = FlatDist(v.transform.position - p);
                if (d < bd) { bd = d; hit = v; }
            }
            if (hit != null)
            {
                ZDO z = hit.GetZDO();
                return CrLineDef.Parse(z.GetString(LineKey, ""), z.GetString(LineDefKey, ""));
            }
            // where the pieces are not loaded, a tap still picks the line by its stored definition
            foreach (CrLineDef sd in CrStoredNear(p))
            {
                // For unloaded lines the hit test is distance to the drawn spine within half the
                // width plus 0.5 m.
                List<Vector3> cs = sd.Curve ? CrCurve(sd.Pts) : sd.Pts;
                for (int i = 1; i < cs.Count; i++)
                    if (SegDist(p, cs[i - 1], cs[i]) <= sd.Width * 0.5f + 0.5f) return sd;
            }
            return null;
        }

        private static bool IsPath(CrLineDef d) { CrLineType t = CrLineTypeOf(d.Type); return t != null && t.Kind == "path"; }

        // Add a companion along a line: fence &c. each side, or the line itself for a path.
        public string CrAddAlong(CrLineDef src, string type)
        {
            CrLineType nt = CrLineTypeOf(type);
            if (nt == null) return "no type";
            bool bedPath = IsPath(src);

            Func<CrLineDef> mkLine = () => new CrLineDef
            {
                Id = "L" + System.Guid.NewGuid().ToString("N").Substring(0, 10),
                Type = nt.Name, Curve = src.Curve, Rows = 1, Gap = 0, Spacing = 6f, Sides = "Line", Width = 3f
            };
            // a companion along a side is its own line

            List<CrLineDef> placeLines = new List<CrLineDef>();
            if (nt.Kind == "path")
            {
                CrLineDef l = mkLine();
                l.Pts = new List<Vector3>(src.Pts);
                // A path companion to a two-sided line fills the space between the sides, less 1.6
                // m, never under 1 m; 3 m sides give 4.4 m.
                l.Width = src.Sides == "Both" ? Mathf.Max(1f, src.Width * 2f - 1.6f) : 3f;
                placeLines.Add(l);
            }
            else
            {
                // gap kept between a new line and the line it follows
                float gap = bedPath ? src.Width * 0.5f + (nt.Kind == "seg" ? 1f : 1.5f)
                    : (src.Sides == "Both" ? src.Width + 1.5f : 2f);
                foreach (float side in new[] { 1f, -1f })
                {
                    CrLineDef l = mkLine();
                    // Heights are zeroed since the offset line is re-grounded when placed.
                    l.Pts = CrOffset(src.Pts, side * gap).Select(p => new Vector3(p.x, 0f, p.z)).ToList();
                    placeLines.Add(l);
                }
            }
            EdBegin("Add " + nt.Name);
            int n = 0;
            foreach (CrLineDef l in placeLines) n += CrBuild(l);
            EdCommit();
            Features.Use("creator.line_path");
            Toast(nt.Name + (placeLines.Count > 1
                ? " added on both sides – each side is its own line"
                : " added along the line") + "  ·  click it to change it");
            return "added " + nt.Name + " " + n + " lines " + placeLines.Count;
        }

        private static bool IsPathType(string type)
        {
            CrLineType lt = CrLineTypeOf(type);
            return lt != null && lt.Kind == "path";
        }

        // the zones a line passes through
        private static HashSet<Vector2s> CrZonesOf(CrLineDef d)
        {
            HashSet<Vector2s> zs = new HashSet<Vector2s>();
            // Sampling every 4 m finds zones a long segment crosses between its points; the points
            // are added too so ends are never missed.
            foreach (Vector3 v in CrResample(d.Curve ? CrCurve(d.Pts) : d.Pts, 4f)) zs.Add(ZoneSystem.GetZone(v));
            foreach (Vector3 v in d.Pts) zs.Add(ZoneSystem.GetZone(v));
            return zs;
        }

        // the network of lines: every zone's record keeps the definitions of the lines crossing
        // it ("id~definition" entries joined by '#'); a line's earlier entry is replaced.
        private void CrStoreLine(CrLineDef d)
        {
            string entry = d.Id + "~" + d.Ser();
            foreach (Vector2s zn in CrZonesOf(d))
            {
                string cur = Rivers.Get(zn, LinesKey);
                // A null record means the zone has no store, and that zone is skipped; an empty
                // string is a store with no lines.
                if (cur == null) continue; // zone outside the store
                // Only the first change in a step records the zone's prior text, so undo returns
                // it to the step's start.
                if (edCur != null && !edCur.Lines.ContainsKey(zn)) edCur.Lines[zn] = cur; // as it was at the step's start
                List<string> parts = cur.Length == 0 ? new List<string>()
                    : cur.Split('#').Where(e => !e.StartsWith(d.Id + "~")).ToList(); // this line's old entry goes first
                parts.Add(entry);
                Rivers.Set(zn, string.Join("#", parts.ToArray()), LinesKey);
            }
        }

        // Every loaded zone's memory minus one line — the step records a zone's original on
        // its first change.
        private void CrUnstoreLine(string id)
        {
            EdStep rec = edCur;
            Rivers.ForEachLoaded(delegate (Vector2s zn, ZNetView nv)
            {
                string cur = nv.GetZDO().GetString(LinesKey, "");
                // Matching on id plus '~' keeps one id from matching a longer one that merely
                // begins with it.
                if (cur.Length == 0 || !cur.Contains(id + "~")) return;
                if (rec != null && !rec.Lines.ContainsKey(zn)) rec.Lines[zn] = cur;
                nv.ClaimOwnership();
                nv.GetZDO().Set(LinesKey, string.Join("#", cur.Split('#')
                    .Where(e => !e.StartsWith(id + "~")).ToArray()));
            });
        }

        // the stored definition of a line, looked up in any of its zones (they all carry it)
        private static CrLineDef CrStoredLine(string id)
        {
            CrLineDef found = null;
            Rivers.ForEachLoaded(delegate (Vector2s zn, ZNetView nv)
            {
                // The first loaded zone holding the line ends the search.
                if (found != null) return;
                foreach (string e in nv.GetZDO().GetString(LinesKey, "").Split('#'))
                {
                    if (!e.StartsWith(id + "~")) continue;
                    found = CrLineDef.Parse(id, e.Substring(id.Length + 1));
                    return;
                }
            });
            return found;
        }

        // every line remembered near a point (nothing is loaded there): its zone and the ring
        // around it, every line once
        private static IEnumerable<CrLineDef> CrStoredNear(Vector3 p)
        {
            Vector2s o = ZoneSystem.GetZone(p);
            HashSet<string> seen = new HashSet<string>();
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    string store = Rivers.Get(new Vector2s(o.x + dx, o.y + dz), LinesKey);
                    if (string.IsNullOrEmpty(store)) continue;
                    foreach (string e in store.Split('#'))
                    {
                        int i = e.IndexOf('~');
                        // Entries without an id before '~' are skipped; each line is returned once
                        // even when several zones carry it.
                        if (i <= 0) continue;
                        string lid = e.Substring(0, i);
                        if (!seen.Add(lid)) continue;
                        CrLineDef d = CrLineDef.Parse(lid, e.Substring(i + 1));
                        if (d != null) yield return d;
                    }
                }
        }

        #region paths
        // the gravel along a path line, swept across its width so consecutive points
        // leave no gap under the lane
        private void CrPaintPath(CrLineDef d, string paint, float extra)
        {
            // The width is at least 1 m; stamps are placed at no more than 35% of it apart (at
            // least 0.8 m), so circles of half the width overlap.
            float w = Mathf.Max(1f, d.Width) + extra;
            foreach (Vector3 s in CrResample(d.Curve ? CrCurve(d.Pts) : new List<Vector3>(d.Pts), Mathf.Max(0.8f, w * 0.35f)))
                EdPaint(s, w * 0.5f, paint);
        }
        #endregion

        #region placement
        // a bridge: deck tiles along the resampled spine on a sagging curve between the ground
        // heights at both ends, a rail on either edge and pillars under it where the deck stands high
        private int CrBuildBridge(CrLineDef d, CrLineType t)
        {
            List<Vector3> spine = CrResample(d.Curve ? CrCurve(d.Pts) : new List<Vector3>(d.Pts), t.DeckSize);
            if (spine.Count < 2) return 0;
            float total = CrPathLen(spine);
            float h0 = Util.Ground(spine[0]) + 0.05f, h1 = Util.Ground(spine[spine.Count - 1]) + 0.05f;
            float sag = float.IsNaN(d.Sag) ? t.SagDefault : d.Sag;   // the sag at mid-span
            // Deck rows are the width divided by the tile size, rounded, never fewer than one; a 2
            // m tile on a 5 m line gives round(2.5) = 2 rows, and a line narrower than a tile
            // still gets one.
            int rows = Mathf.Max(1, Mathf.RoundToInt(Mathf.Max(t.DeckSize, d.Width) / t.DeckSize));
            float half = rows * t.DeckSize * 0.5f;
            // The deck follows a straight slope between the end heights plus a parabola that peaks
            // at u = 0.5 with exactly sag, since 4·0.5·0.5 = 1; e.g. h0 = 10, h1 = 12, sag = 1
            // gives 12 at mid-span.
            Func<float, float> surf = u => Mathf.Lerp(h0, h1, u) + sag * 4f * u * (1f - u);
            int n = 0;
            float acc = 0f, nextPillar = 0f;
            // On small tiles a rail goes only on every railStep-th segment so rails land about 2 m
            // apart; a 0.5 m tile gives a step of 4.
            int railStep = Mathf.Max(1, Mathf.RoundToInt(2f / t.DeckSize));
            // The 2500 piece cap is checked in every placement loop so one oversized line cannot
            // flood the world.
            for (int i = 1; i < spine.Count && n < 2500; i++)
            {
                Vector3 a = spine[i - 1], b = spine[i];
                Vector3 fwd = b - a; fwd.y = 0f;
                float seg = fwd.magnitude; if (seg < 0.05f) continue;
                fwd /= seg;
                // u0 and u1 are the fractions of the span at the segment's ends, which feed the
                // sag curve; acc is advanced here so the pillar check below sees the distance to
                // this segment's far end.
                float u0 = (acc) / total, u1 = (acc + seg) / total; acc += seg;
                float sy0 = surf(u0), sy1 = surf(u1);
                // The deck height for the whole segment is the average of the curve at its two
                // ends, so tiles sit on the chord rather than stepping.
                float deckY = (sy0 + sy1) * 0.5f;
                Vector3 side = Vector3.Cross(Vector3.up, fwd);
                Vector3 slope = new Vector3(fwd.x * seg, sy1 - sy0, fwd.z * seg);
                Quaternion rot = Quaternion.LookRotation(slope.normalized, Vector3.up);
                Vector3 center = (a + b) * 0.5f;
                for (int row = 0; row < rows; row++)
                {
                    float off = (row - (rows - 1) * 0.5f) * t.DeckSize;
                    Vector3 q = center + side * off;
                    q.y = deckY - t.DeckTop;
                    if (CrSpawn(t.Prefab, q, rot, true) != null) n++;
                }
                if (t.Rail != null && (i % railStep == 0 || t.DeckSize >= 2f))
                {
                    Quaternion rr = Quaternion.LookRotation(Vector3.Cross(fwd, Vector3.up), Vector3.up);
                    foreach (float s in new[] { 1f, -1f })
                    {
                        Vector3 q = center + side * s * (half - 0.15f) - (t.DeckSize < 2f ? fwd * 0.5f : Vector3.zero);
                        q.y = deckY;
                        if (CrSpawn(t.Rail, q, rr, true) != null) n++;
                    }
                }
                // Pillars skip the first and last 5% of the span, where the deck meets the ground,
                // and are spaced by distance along the spine rather than by segment count.
                if (t.Pillar != null && acc >= nextPillar && u0 > 0.05f && u1 < 0.95f)
                {
                    // a column of pillars under each edge, every 8 m, down to the ground
                    nextPillar = acc + 8f;
                    foreach (float s in new[] { 1f, -1f })
                    {
                        Vector3 q = center + side * s * (half - 0.4f);
                        float gy = Util.Ground(q), top = deckY - t.DeckTop - (t.DeckTop > 0f ? t.DeckTop : 0.1f);
                        // Where the deck is less than 1.2 m above the ground no pillar is stacked
                        // on that edge.
                        if (top - gy < 1.2f) continue;
                        float ytop = top - t.PillarLen * 0.5f;
                        // Pillars are stacked downward one length at a time until the lowest one
                        // reaches half a length below ground; the 2500 cap also bounds this loop.
                        for (float py = ytop; py > gy - t.PillarLen * 0.5f && n < 2500; py -= t.PillarLen)
                            if (CrSpawn(t.Pillar, new Vector3(q.x, py, q.z), Quaternion.identity, true) != null) n++;
                    }
                }
            }
            return n;
        }

        // place dots along one path at the chosen spacing (gate lines hold a gate every other bay)
        private int CrPlaceAlong(List<Vector3> path, CrLineType t, CrLineDef def)
        {
            int n = 0, step = 0;
            // Colliders moved earlier this frame must be synced before ground and tunnel queries
            // read them.
            Physics.SyncTransforms(); // search colliders moved this frame
            if (t.Kind == "seg")
            {
                // segmented walls: rows stacked per bay, and a gate takes a bay in its place
                int rows = t.RowH > 0f ? Mathf.Clamp(def.Rows, 1, 6) : 1;
                int gi = def.Gap;
                for (int i = 1; i < path.Count && n < 2500; i++)
                {
                    Vector3 a = path[i - 1], dir = path[i] - a; dir.y = 0f;
                    float len = dir.magnitude; if (len < 0.3f) continue;
                    dir /= len;
                    // A segment is split into whole bays of roughly the piece length and each bay
                    // is stretched to fit: 10 m at a 4 m piece gives 3 bays of 3.33 m.
                    int bays = Mathf.Max(1, Mathf.RoundToInt(len / t.Len));
                    float l = len / bays;
                    Quaternion rot = Quaternion.LookRotation(Vector3.Cross(dir, Vector3.up), Vector3.up);
                    for (int b = 0; b < bays && n < 2500; b++)
                    {
                        Vector3 c = a + dir * (l * (b + 0.5f));
                        // the bay takes its pieces at the LOWEST of its middle and ends, so
                        // it does not hang over a dip
                        float g = Mathf.Min(Util.Ground(c), Mathf.Min(Util.Ground(c - dir * (l * 0.5f)), Util.Ground(c + dir * (l * 0.5f))));
                        if (CrInTunnel(new Vector3(c.x, g, c.z))) { step++; continue; } // a tunnel owns this ground
                        // With gap g, every (g+1)-th bay becomes a gate: g = 2 puts gates at steps
                        // 2, 5, 8. Bays skipped by a tunnel still count, which keeps gate
                        // positions stable when terrain changes.
                        if (gi > 0 && step % (gi + 1) == gi)
                        {
                            // the bay where a gate goes takes the gate piece alone
                            if (t.Gate == null) { step++; continue; }
                            Vector3 gp = c - rot * new Vector3(t.GateOff, 0f, 0f);
                            gp.y = g + t.GateBase - 0.05f;
                            if (CrSpawn(t.Gate, gp, rot, true) != null) n++;
                            step++; continue;
                        }
                        for (int r = 0; r < rows; r++)
                        {
                            Vector3 q = c - rot * new Vector3(t.Off, 0f, 0f);
                            q.y = g + t.Base + r * t.RowH - 0.05f;
                            if (CrSpawn(t.Prefab, q, rot, true) != null) n++;
                        }
                        step++;
                    }
                }
                return n;
            }
            // dots: fixed-length pieces keep their length, others use the panel spacing;
            // vegetation picks among the prefabs that exist
            float sp = t.Fixed ? t.Len : Mathf.Max(1f, def.Spacing);
            // Vegetation picks only from prefabs the scene actually knows, so a missing name is
            // never chosen; if none exist, no vegetation is placed.
            string[] vegs = t.Kind == "veg" ? t.Veg.Where(v => ZNetScene.instance.GetPrefab(v) != null).ToArray() : null;
            float carry = 0f;
            for (int i = 1; i < path.Count && n < 2500; i++)
            {
                Vector3 a = path[i - 1], dir = path[i] - a; dir.y = 0f;
                float len = dir.magnitude; if (len < 0.01f) continue;
                dir /= len;
                Quaternion rot = Quaternion.LookRotation(Vector3.Cross(dir, Vector3.up), Vector3.up);
                // carry is how far past the previous point the next dot belongs, so spacing stays
                // even across corners: a 7 m segment at 3 m spacing leaves dots at 0, 3, 6 and
                // carries 2 m into the next segment.
                float d = carry;
                for (; d <= len && n < 2500; d += sp)
                {
                    Vector3 c = a + dir * d;
                    float gh = Util.Ground(c);
                    if (CrInTunnel(new Vector3(c.x, gh, c.z))) continue; // tunnel area: nothing placed
                    if (t.Kind == "veg")
                    {
                        // Vegetation is not placed at or just above water level.
                        if (gh < AnnoWorld.Water + 0.3f || vegs.Length == 0) continue;
                        float jx = t.Fixed ? Random.Range(-0.25f, 0.25f) : 0f, jz = t.Fixed ? Random.Range(-0.25f, 0.25f) : 0f;
                        GameObject go = CrSpawn(vegs[Random.Range(0, vegs.Length)], new Vector3(c.x + jx, gh - 0.05f, c.z + jz),
                            Quaternion.Euler(0f, Random.Range(0f, 360f), 0f), false);
                        if (go != null)
                        {
                            ZNetView zv = go.GetComponent<ZNetView>();
                            try { if (zv != null && zv.IsValid()) zv.SetLocalScale(Vector3.one * Random.Range(0.85f, 1.2f)); } catch (Exception e) { Plugin.Quiet(e, "Creator.vegScale"); }
                            n++;
                        }
                    }
                    else
                    {
                        Vector3 q = new Vector3(c.x, gh + t.Base - 0.05f, c.z);
                        if (CrSpawn(t.Prefab, q, rot, true) != null) n++;
                    }
                }
                // Because d has stepped one spacing past len, this is the remaining distance into
                // the next segment.
                carry = d - len;
            }
            return n;
        }

        // spawn a prefab as a placed object, tagged with the line being built and the running undo step
        private GameObject CrSpawn(string prefab, Vector3 pos, Quaternion rot, bool piece)
        {
            ZNetScene zs = ZNetScene.instance;
            GameObject pf = zs != null ? zs.GetPrefab(prefab) : null;
            if (pf == null) return null;
            GameObject go = UnityEngine.Object.Instantiate(pf, pos, rot);
            ZNetView z = go.GetComponent<ZNetView>();
            // Objects without a valid network view come back untagged and untracked by undo.
            if (z == null || !z.IsValid()) return go;
            if (piece) // built in the local player's name
            {
                Piece p = go.GetComponent<Piece>();
                try
                {
                    if (p != null && Game.instance != null)
                        p.SetCreator(Game.instance.GetPlayerProfile().GetPlayerID(),
                            Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
                }
                catch (Exception e) { Plugin.Quiet(e, "Creator.SetCreator"); }
            }
            // Every piece spawned while a line is being built carries its id and full definition;
            // CrLineObjs and CrLineAt rely on this tag to find and pick the line.
            if (crBuildTag != null)
            {
                ZDO zd = z.GetZDO();
                zd.Set(LineKey, crBuildTag); // the line an object belongs to
                zd.Set(LineDefKey, crBuildDef); // and its complete shape
            }
            if (crAutoSig != null) { ZDO zd = z.GetZDO(); zd.Set(AutoKey, crAutoSig); if (crTunFlag) zd.Set(TunKey, 1); }
            // Recording the network id lets the running undo step remove what this build made.
            if (edCur != null) edCur.Made.Add(z.GetZDO().m_uid); // undo list of the running Creator build
            return go;
        }
        #endregion
        private int CrKind => ed == Ed.Rocks ? KRock : KVeg;

    }
}
