using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    // ---------------- World editor core ----------------
    // Tool switching and the undo history. Every editor action runs between EdBegin and EdCommit
    // and records into edCur what it is about to change: the first height of each cell, removed
    // objects as snapshots, the ids of made objects, paint, zone strings and global keys. Undo and
    // redo both flip a step: they put back what it recorded and record what they replaced, so the
    // same step can go back and forth any number of times.
    public partial class AnnoMode
    {
        // switch the world editor to tool e; the editor becomes the active tool
        void SelectEd(Ed e)
        {
            if (tool != Tool.Editor) SetTool(Tool.Editor);
            else if (e != ed)
            {
                // A running stroke is committed, and a started line or paste does not carry over
                // to the other tool.
                EdEndStroke();
                edLineStarted = false; edPasting = false;
                HideEdLine();
            }
            ed = e;
        }

        // leaving the editor: the running stroke is committed and its marks are hidden; the
        // selected area is kept for the next visit
        void EdLeave()
        {
            EdEndStroke();
            if (edCur != null) EdCommit();
            edLineStarted = false; edPasting = false; edSelDrag = false;
            HideEdLine();
            HideRing();
        }

        // per active frame: the nature size follows the editor's real-size setting
        void EdTick()
        {
            bool real = EditorRealSize;
            if (real == edRealLast) return;
            edRealLast = real;
            try { AnnoScaler.Refresh(); } catch (Exception e) { Plugin.Quiet(e, "AnnoMode.EdTick"); }
        }

        /// <summary>
        /// True while the editor (the Creator or the editor tool) is open and set to show trees
        /// and rocks at their real size.
        /// </summary>
        public static bool EditorRealSize
        {
            get
            {
                return Plugin.EdRealSize != null && Plugin.EdRealSize.Value
                    && (Creator || (Instance != null && Instance.tool == Tool.Editor));
            }
        }

        // the sculpt brushes, Raise to Peak; Clear, Forest, Rocks and Paint are no terrain brushes
        static bool EdTerrainBrush(Ed e) { return e <= Ed.Peak; }

        // the square brush; paint is always round
        bool EdSquare { get { return Plugin.BrushSquare.Value && ed != Ed.Paint; } }

        // height or depth of the area and line tools, within the terrain limit
        static float EdAmt { get { return Mathf.Clamp(Plugin.EdAmount.Value, 1f, Mathf.Min(100f, TerrainLimit.Max)); } }

        // ----- recording -----

        void EdBegin(string what)
        {
            // A step still open is closed first, so nothing it recorded is lost.
            if (edCur != null) EdCommit();
            edCur = new EdStep { What = what };
        }

        /// <summary>
        /// Closes the running step. A step that changed something goes on the undo list, which
        /// keeps EdUndoMax steps, and clears the redo list. After a terrain change the Creator
        /// paths under it are fitted again a moment later, inside the same step.
        /// </summary>
        void EdCommit()
        {
            EdStep s = edCur;
            edCur = null;
            // A step a coroutine has put back into edCur is already on the list.
            if (s == null || s.Empty || edUndo.Contains(s)) return;
            edUndo.Add(s);
            while (edUndo.Count > EdUndoMax) edUndo.RemoveAt(0);
            edRedo.Clear();
            if (s.H.Count > 0 && Plugin.CrPathAdapt != null && Plugin.CrPathAdapt.Value) StartCoroutine(CrAdaptLater(s));
        }

        // writes terrain like TerrainWriter.Write and keeps the first height of every written cell
        // in the running step
        int EdWrite(IEnumerable<Vector2Int> pts, TerrainWriter.Target target)
        {
            EdStep rec = edCur;
            return TerrainWriter.Write(pts, (x, z, cur) =>
            {
                float v = target(x, z, cur);
                // Skipped cells (NaN) are not recorded, so H only holds ground that really
                // changed; a later write in the same step keeps the first height.
                if (rec != null && !float.IsNaN(v))
                {
                    long key = VKey(x, z);
                    if (!rec.H.ContainsKey(key)) rec.H[key] = cur;
                }
                return v;
            });
        }

        // the height of a cell before the running step
        float EdOrig(int x, int z, float cur)
        {
            return edCur != null && edCur.H.TryGetValue(VKey(x, z), out float h) ? h : cur;
        }

        // everything needed to put a placed object back exactly
        Removed EdSnap(GameObject go)
        {
            var r = new Removed { Prefab = Util.PrefabName(go), Pos = go.transform.position, Rot = go.transform.rotation, Scale = go.transform.localScale };
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return r;
            ZDO z = nv.GetZDO();
            r.Was = z.m_uid;
            r.Creator = z.GetLong(ZDOVars.s_creator, 0L);
            r.Line = z.GetString(LineKey, ""); r.Def = z.GetString(LineDefKey, ""); r.Auto = z.GetString(AutoKey, "");
            r.Deco = z.GetString(DecoKey, ""); r.Bp = z.GetString(BpKey, ""); r.BpYaw = z.GetFloat(BpYawKey, 0f);
            r.Tun = z.GetInt(TunKey, 0) == 1;
            return r;
        }

        // the inverse of EdSnap: spawns the object again with its tags; the id it had now leads to
        // the new one
        GameObject Respawn(Removed r)
        {
            GameObject pf = ZNetScene.instance != null && !string.IsNullOrEmpty(r.Prefab) ? ZNetScene.instance.GetPrefab(r.Prefab) : null;
            if (pf == null) return null;
            GameObject go = Instantiate(pf, r.Pos, r.Rot);
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return go;
            // An unset scale (zero) and the prefab's own scale are left alone.
            if (r.Scale != Vector3.zero && r.Scale != pf.transform.localScale)
                try { nv.SetLocalScale(r.Scale); } catch (Exception e) { Plugin.Quiet(e, "Ed.Respawn"); }
            ZDO z = nv.GetZDO();
            if (r.Creator != 0) z.Set(ZDOVars.s_creator, r.Creator);
            if (!string.IsNullOrEmpty(r.Line)) z.Set(LineKey, r.Line);
            if (!string.IsNullOrEmpty(r.Def)) z.Set(LineDefKey, r.Def);
            if (!string.IsNullOrEmpty(r.Auto)) z.Set(AutoKey, r.Auto);
            if (!string.IsNullOrEmpty(r.Deco)) z.Set(DecoKey, r.Deco);
            if (!string.IsNullOrEmpty(r.Bp)) { z.Set(BpKey, r.Bp); z.Set(BpYawKey, r.BpYaw); }
            if (r.Tun) z.Set(TunKey, 1);
            // The link goes from the end of the old id's chain, so an object respawned again and
            // again is still found under every id it ever had. The new id has no link yet, so no
            // loop can form.
            if (!r.Was.IsNone()) edRemap[EdResolve(r.Was)] = z.m_uid;
            return go;
        }

        // the id an object has now, after undo, redo or a move respawned it
        static ZDOID EdResolve(ZDOID id)
        {
            for (int i = 0; i < 1000 && edRemap.TryGetValue(id, out ZDOID next); i++) id = next;
            return id;
        }

        // 0 tree (also logs and stumps), 1 bush or plant, 2 rock
        static int VegKind(GameObject g)
        {
            if (g.GetComponent<TreeBase>() != null || g.GetComponent<TreeLog>() != null) return 0;
            if (g.GetComponent<MineRock>() != null || g.GetComponent<MineRock5>() != null) return 2;
            string n = Util.PrefabName(g).ToLowerInvariant();
            if (n.Contains("stub") || n.Contains("stump")) return 0;
            return n.Contains("rock") || n.Contains("boulder") ? 2 : 1;
        }

        // loose items lying around c (wood, stone, drops), each once
        List<ItemDrop> EdItemsIn(Vector3 c, float r)
        {
            var found = new List<ItemDrop>();
            foreach (Collider col in Physics.OverlapBox(new Vector3(c.x, Util.Ground(c), c.z), new Vector3(r, 90f, r), Quaternion.identity, ~0, QueryTriggerInteraction.Collide))
            {
                ItemDrop d = col.GetComponentInParent<ItemDrop>();
                if (d == null || found.Contains(d)) continue;
                ZNetView nv = d.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid()) found.Add(d);
            }
            return found;
        }

        /// <summary>
        /// Removes what stands inside into the running step and returns how many went, at most
        /// max. The clear brush takes what its filters allow (trees, bushes, rocks, items, built
        /// pieces); forced clearing for rivers, lakes, houses, biomes and pastes takes every plant,
        /// rock and item but never built pieces. City buildings, city walls and roads always stay.
        /// </summary>
        int EdClear(Vector3 c, float r, Func<Vector3, bool> inside, bool force, int max)
        {
            if (ZNetScene.instance == null) return 0;
            bool trees = force || Plugin.EdClearTrees.Value, bushes = force || Plugin.EdClearBushes.Value, rocks = force || Plugin.EdClearRocks.Value;
            bool pieces = !force && Plugin.EdClearPieces.Value;
            var seen = new HashSet<GameObject>();
            var gone = new List<GameObject>();
            foreach (Collider col in Physics.OverlapBox(new Vector3(c.x, Util.Ground(c), c.z), new Vector3(r + 1f, 90f, r + 1f), Quaternion.identity, ~0, QueryTriggerInteraction.Collide))
            {
                if (gone.Count >= max) break;
                GameObject go = Roads.Vegetation(col);
                if (go != null)
                {
                    int k = VegKind(go);
                    if (k == 0 ? !trees : k == 1 ? !bushes : !rocks) continue;
                }
                else if (pieces)
                {
                    Piece p = col.GetComponentInParent<Piece>();
                    ZNetView pv = p != null ? p.GetComponent<ZNetView>() : null;
                    if (pv == null || !pv.IsValid() || p.GetComponent<AnnoBuilding>() != null) continue;
                    ZDO pz = pv.GetZDO();
                    if (pz.GetInt("anno_grp", 0) != 0 || pz.GetBool("anno_road", false)) continue;
                    go = p.gameObject;
                }
                if (go == null || !seen.Add(go) || !inside(go.transform.position)) continue;
                gone.Add(go);
            }
            if (force || Plugin.EdClearItems.Value)
                foreach (ItemDrop d in EdItemsIn(c, r))
                {
                    if (gone.Count >= max) break;
                    if (inside(d.transform.position) && seen.Add(d.gameObject)) gone.Add(d.gameObject);
                }
            int n = 0;
            foreach (GameObject go in gone)
            {
                ZNetView nv = go.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                if (edCur != null) edCur.Gone.Add(EdSnap(go));
                // Ownership first, so the removal goes out over the network from here.
                nv.ClaimOwnership();
                ZNetScene.instance.Destroy(go);
                n++;
            }
            return n;
        }

        // ----- undo and redo -----

        void EdUndoLast()
        {
            EdEndStroke();
            if (edCur != null) EdCommit();
            if (edUndo.Count == 0) { Toast("Nothing to undo"); return; }
            EdStep s = edUndo[edUndo.Count - 1];
            edUndo.RemoveAt(edUndo.Count - 1);
            EdFlip(s);
            edRedo.Add(s);
            Toast("Undone: " + s.What + "  ·  Ctrl+Y redoes it");
        }

        void EdRedoLast()
        {
            EdEndStroke();
            if (edCur != null) EdCommit();
            if (edRedo.Count == 0) { Toast("Nothing to redo"); return; }
            EdStep s = edRedo[edRedo.Count - 1];
            edRedo.RemoveAt(edRedo.Count - 1);
            EdFlip(s);
            edUndo.Add(s);
            while (edUndo.Count > EdUndoMax) edUndo.RemoveAt(0);
            Toast("Redone: " + s.What);
        }

        /// <summary>
        /// Puts back what the step recorded and turns the step into its own reverse: made objects
        /// are removed and kept as snapshots, removed ones come back and are kept as made, and
        /// heights, paint, zone strings and global keys swap with what they replaced. What is not
        /// loaded right now is left as it is and drops out of the step. Adapted only guards the
        /// path fitting of the original edit and stays.
        /// </summary>
        void EdFlip(EdStep s)
        {
            int missed = 0;
            var made = new List<ZDOID>();
            var gone = new List<Removed>();
            foreach (ZDOID id in s.Made)
            {
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(EdResolve(id)) : null;
                ZNetView nv = go != null ? go.GetComponent<ZNetView>() : null;
                if (nv == null || !nv.IsValid()) { missed++; continue; }
                gone.Add(EdSnap(go));
                nv.ClaimOwnership();
                ZNetScene.instance.Destroy(go);
            }
            // A changed piece is swapped for its recorded state; its ids still lead to it.
            foreach (PieceSnap ps in s.Pieces)
            {
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(EdResolve(ps.Id)) : null;
                ZNetView nv = go != null ? go.GetComponent<ZNetView>() : null;
                if (nv == null || !nv.IsValid()) { missed++; continue; }
                Removed now = EdSnap(go), back = ps.R;
                back.Was = now.Was;
                nv.ClaimOwnership();
                ZNetScene.instance.Destroy(go);
                Respawn(back);
                ps.R = now;
            }
            if (s.H.Count > 0)
            {
                var now = new Dictionary<long, float>();
                TerrainWriter.Write(s.H.Keys.Select(k => new Vector2Int((int)(k >> 32), (int)(uint)k)).ToList(),
                    (x, z, cur) => { long k = VKey(x, z); now[k] = cur; return s.H[k]; });
                missed += s.H.Count - now.Count;
                s.H.Clear();
                foreach (var kv in now) s.H[kv.Key] = kv.Value;
                SnapVegetation(now.Keys);
            }
            foreach (Removed r in s.Gone)
            {
                GameObject go = Respawn(r);
                ZNetView nv = go != null ? go.GetComponent<ZNetView>() : null;
                if (nv != null && nv.IsValid()) made.Add(nv.GetZDO().m_uid); else missed++;
            }
            s.Made.Clear(); s.Made.AddRange(made);
            s.Gone.Clear(); s.Gone.AddRange(gone);
            if (s.Paint.Count > 0)
            {
                PInit();
                foreach (PaintSnap p in s.Paint)
                {
                    Color[] mask = p.TC != null && fPMask != null ? fPMask.GetValue(p.TC) as Color[] : null;
                    bool[] mod = p.TC != null && fPMod != null ? fPMod.GetValue(p.TC) as bool[] : null;
                    if (mask == null || mod == null) { missed++; continue; }
                    var nowMask = (Color[])mask.Clone();
                    var nowMod = (bool[])mod.Clone();
                    RestorePaint(p);
                    p.Mask = nowMask; p.Mod = nowMod;
                }
            }
            if (EdSwapZones(s.Water, Rivers.Key, ref missed).Count > 0) Rivers.Refresh();
            EdSwapZones(s.Lines, LinesKey, ref missed);
            foreach (Vector2s zn in EdSwapZones(s.Holes, TerrainHoles.Key, ref missed)) TerrainHoles.PokeZone(zn);
            if (s.GKAdd.Count > 0 || s.GKDel.Count > 0)
            {
                BiomePaint.SetKeys(s.GKDel, s.GKAdd);
                var add = new List<string>(s.GKDel);
                s.GKDel.Clear(); s.GKDel.AddRange(s.GKAdd);
                s.GKAdd.Clear(); s.GKAdd.AddRange(add);
            }
            // Selections pointing at removed objects or changed lines follow the new state.
            CrRefreshAll();
            CrRefreshSel();
            if (missed > 0) Plugin.Log("[Editor] " + s.What + ": " + missed + " recorded changes are not loaded and stay as they are");
        }

        // swaps each recorded zone string with the zone's current one; returns the zones written
        static List<Vector2s> EdSwapZones(Dictionary<Vector2s, string> rec, string key, ref int missed)
        {
            var done = new List<Vector2s>();
            foreach (Vector2s zn in rec.Keys.ToList())
            {
                string now = Rivers.Get(zn, key);
                if (now == null || !Rivers.Set(zn, rec[zn], key)) { rec.Remove(zn); missed++; continue; }
                rec[zn] = now;
                done.Add(zn);
            }
            return done;
        }
    }
}
