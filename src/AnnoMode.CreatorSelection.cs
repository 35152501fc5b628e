/*
 * Handles picking things in the creator: it hovers with a mouse raycast, selects by click,
 * Shift+click or a dragged screen box, and outlines what is picked with world-space LineRenderer
 * wire boxes. It also rebuilds placed lines: nearby lines are torn down and rebuilt, and deck
 * tiles are laid along a line after a short delay. Selected units live in crSelU and the hovered
 * unit in crHov. Each CrUnit is assembled by CrUnitOf or CrSingle, and its bounds come from
 * CrBounds. UpdateCrPick runs each frame: it refreshes units, updates the hover, handles keys and
 * the mouse, then draws the boxes, while CrSelGui draws the drag rectangle. Destructive edits
 * record snapshots into the open edit step, edCur.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace ValheimAnno
{
    public partial class AnnoMode : MonoBehaviour
    {
        /// Rebuilds the other lines that pass within reach of these points, except paths and bridges.
        void CrRefitNear(string pathId, List<Vector3> pts, float maxDist)
        {
            // The private m_instances field of ZNetScene is looked up by reflection once and
            // cached. If the field or its dictionary can't be had, the method returns without
            // rebuilding anything.
            if (fInstances == null)
            {
                fInstances = AccessTools.Field(typeof(ZNetScene), "m_instances");
            }
            IDictionary instances = fInstances != null ? fInstances.GetValue(ZNetScene.instance) as IDictionary : null;
            if (instances == null)
            {
                return;
            }
            // An XZ rectangle around all points, grown by maxDist, serves as a cheap pre-filter
            // before per-point distances. For points with x from 10 to 30 and maxDist 5, x must
            // lie in 5..35. pts must not be empty, since LINQ Min and Max throw on an empty
            // sequence.
            float minX = pts.Min(q => q.x) - maxDist;
            float maxX = pts.Max(q => q.x) + maxDist;
            float minZ = pts.Min(q => q.z) - maxDist;
            float maxZ = pts.Max(q => q.z) + maxDist;
            // Maps each nearby line id to its serialized definition. Keying by id means a line
            // made of many objects is collected only once.
            Dictionary<string, string> near = new Dictionary<string, string>();
            foreach (DictionaryEntry entry in instances)
            {
                ZDO zdo = entry.Key as ZDO;
                if (zdo == null)
                {
                    continue;
                }
                string id = zdo.GetString(LineKey, "");
                // Objects with no line id are skipped, as is the line named by pathId itself.
                if (id.Length == 0 || id == pathId || near.ContainsKey(id))
                {
                    continue;
                }
                Vector3 pos = zdo.GetPosition();
                if (pos.x < minX || pos.x > maxX || pos.z < minZ || pos.z > maxZ)
                {
                    continue;
                }
                bool close = false;
                // Only every second point is tested (i += 2). With 7 points, indices 0, 2, 4 and 6
                // are checked against maxDist.
                for (int i = 0; i < pts.Count && !close; i += 2)
                {
                    if (FlatDist(pts[i] - pos) <= maxDist)
                    {
                        close = true;
                    }
                }
                if (close)
                {
                    // The definition string is taken from the first object of that line that was
                    // found close enough.
                    near[id] = zdo.GetString(LineDefKey, "");
                }
            }
            // SyncTransforms pushes pending transform changes into the physics scene, so physics
            // queries made during the rebuilds see current positions.
            Physics.SyncTransforms();
            foreach (KeyValuePair<string, string> kv in near)
            {
                CrLineDef def = CrLineDef.Parse(kv.Key, kv.Value);
                if (def == null)
                {
                    continue;
                }
                CrLineType type = CrLineTypeOf(def.Type);
                // Lines whose type is unknown, or whose kind is path or bridge, are left as they
                // are.
                if (type == null || type.Kind == "path" || type.Kind == "bridge")
                {
                    continue;
                }
                foreach (ZNetView nv in CrLineObjs(def.Id))
                {
                    if (nv == null || !nv.IsValid())
                    {
                        continue;
                    }
                    // While an edit step is open, each object is snapshotted into that step's Gone
                    // list before it is destroyed.
                    if (edCur != null)
                    {
                        edCur.Gone.Add(EdSnap(nv.gameObject));
                    }
                    // Ownership of the object's ZDO is claimed before ZNetScene.Destroy is called.
                    nv.ClaimOwnership();
                    ZNetScene.instance.Destroy(nv.gameObject);
                }
                // The line is rebuilt from its parsed definition only after all of its old objects
                // are gone.
                CrBuild(def);
            }
        }

        /// Replaces a line's tiles a moment later, recording the change into the step it belongs to.
        IEnumerator CrTilesLater(EdStep s, CrLineDef d)
        {
            // HashSet.Add returns false when the id is already pending, so repeated requests for
            // one line during the wait collapse into a single rebuild.
            if (!crTilesPending.Add(d.Id))
            {
                yield break;
            }
            // Realtime wait, so the delay is unaffected by Time.timeScale.
            yield return new WaitForSecondsRealtime(0.6f);
            // The id is cleared after the wait so that a later request can schedule again.
            crTilesPending.Remove(d.Id);
            // If step s is neither in edUndo nor the current step, the rebuild is dropped rather
            // than recorded into a step that is no longer live.
            if (!edUndo.Contains(s) && edCur != s)
            {
                yield break;
            }
            // edCur is switched to s for the rebuild so the snapshots taken below land in s. The
            // finally block restores the previous step even when an exception occurs.
            EdStep prev = edCur;
            edCur = s;
            try
            {
                foreach (ZNetView nv in CrLineObjs(d.Id))
                {
                    // Objects whose ZDO has a non-empty AutoKey string are kept; every other
                    // object of the line is removed.
                    if (nv == null || !nv.IsValid() || nv.GetZDO().GetString(AutoKey, "").Length > 0)
                    {
                        continue;
                    }
                    if (edCur != null)
                    {
                        edCur.Gone.Add(EdSnap(nv.gameObject));
                    }
                    nv.ClaimOwnership();
                    ZNetScene.instance.Destroy(nv.gameObject);
                }
                CrLineType t = CrLineTypeOf(d.Type);
                // New tiles are laid only when the line type has a prefab.
                if (t != null && t.Prefab != null)
                {
                    CrPlaceTiles(d, t);
                }
            }
            catch (Exception e)
            {
                // Failures are logged as a warning and not rethrown, so the coroutine ends
                // quietly.
                Plugin.Warn("Creator tiles: " + e.Message);
            }
            finally
            {
                edCur = prev;
            }
        }

        /// Lays deck tiles along the line, following the ground and skipping spots already built over.
        int CrPlaceTiles(CrLineDef d, CrLineType t)
        {
            // Curved lines are first passed through CrCurve. The points are then resampled at
            // DeckSize spacing, so each segment holds about one tile length.
            List<Vector3> pts = CrResample(d.Curve ? CrCurve(d.Pts) : new List<Vector3>(d.Pts), t.DeckSize);
            // Number of tiles side by side. Width 6 with DeckSize 2 gives 3. Width 1 with DeckSize
            // 2 rounds to 0 and is raised to 1.
            int across = Mathf.Max(1, Mathf.RoundToInt(d.Width / t.DeckSize));
            // The build tag and definition are set for the whole placement loop and cleared in
            // finally, so they hold only while these tiles are spawned.
            crBuildTag = d.Id;
            crBuildDef = d.Ser();
            Physics.SyncTransforms();
            int placed = 0;
            try
            {
                // Placement stops at 4000 tiles, whatever the length of the line.
                for (int i = 0; i + 1 < pts.Count && placed < 4000; i++)
                {
                    Vector3 a = pts[i];
                    Vector3 b = pts[i + 1];
                    Vector3 dir = b - a;
                    dir.y = 0f;
                    float len = dir.magnitude;
                    // Segments shorter than 0.2 m horizontally are skipped; this also avoids
                    // dividing by a near-zero length.
                    if (len < 0.2f)
                    {
                        continue;
                    }
                    dir /= len;
                    Vector3 mid = (a + b) * 0.5f;
                    // A horizontal vector perpendicular to the direction of travel. For dir
                    // (0,0,1), side is (1,0,0).
                    Vector3 side = Vector3.Cross(Vector3.up, dir);
                    for (int k = 0; k < across; k++)
                    {
                        // Offsets are centred on the line. With across 3 and DeckSize 2 they are
                        // -2, 0 and 2; with across 2 they are -1 and 1.
                        float offs = (k - (across - 1) * 0.5f) * t.DeckSize;
                        Vector3 pos = mid + side * offs;
                        float ground = Util.Ground(pos);
                        // Spots above or below an object carrying AutoKey get no tile.
                        if (CrOnStructure(new Vector3(pos.x, ground, pos.z)))
                        {
                            continue;
                        }
                        float ya = Util.Ground(a + side * offs);
                        float yb = Util.Ground(b + side * offs);
                        // The tile tilts to follow the ground between the two ends of its lane.
                        // With len 2, ya 10 and yb 11, the forward vector rises 1 over 2, about
                        // 26.6 degrees.
                        Vector3 fwd = new Vector3(dir.x * len, yb - ya, dir.z * len).normalized;
                        // The tile is lowered by its DeckTop so its top sits 0.04 above the
                        // ground.
                        pos.y = ground - t.DeckTop + 0.04f;
                        // Only successful spawns count toward the returned total and the 4000 cap.
                        if (CrSpawn(t.Prefab, pos, Quaternion.LookRotation(fwd, Vector3.up), true) != null)
                        {
                            placed++;
                        }
                    }
                }
            }
            finally
            {
                crBuildTag = null;
                crBuildDef = null;
            }
            return placed;
        }

        /// <summary>
        /// Sweeps a 0.9-radius capsule from 2 m above the point to 40 m below it, on all layers and
        /// ignoring triggers. Hits go into the shared tunHits buffer, and hits beyond its size are
        /// dropped. The result is true when any hit has a ZNetView with a non-empty AutoKey.
        /// </summary>
        static bool CrOnStructure(Vector3 p)
        {
            int n = Physics.OverlapCapsuleNonAlloc(p + Vector3.up * 2f, p + Vector3.down * 40f, 0.9f, tunHits, -1, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                ZNetView nv = tunHits[i] != null ? tunHits[i].GetComponentInParent<ZNetView>() : null;
                if (nv != null && nv.IsValid() && nv.GetZDO().GetString(AutoKey, "").Length > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the same capsule sweep as CrOnStructure, but matches objects whose TunKey integer
        /// equals 1.
        /// </summary>
        static bool CrInTunnel(Vector3 p)
        {
            int n = Physics.OverlapCapsuleNonAlloc(p + Vector3.up * 2f, p + Vector3.down * 40f, 0.9f, tunHits, -1, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                ZNetView nv = tunHits[i] != null ? tunHits[i].GetComponentInParent<ZNetView>() : null;
                if (nv != null && nv.IsValid() && nv.GetZDO().GetInt(TunKey, 0) == 1)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Yields every valid ZNetView in the scene. The values are copied to a list first, so
        /// callers may destroy objects while iterating without touching the dictionary being
        /// enumerated.
        /// </summary>
        static IEnumerable<ZNetView> CrAllViews()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                yield break;
            }
            if (fCrInstances == null)
            {
                fCrInstances = AccessTools.Field(typeof(ZNetScene), "m_instances");
            }
            IDictionary instances = fCrInstances != null ? fCrInstances.GetValue(scene) as IDictionary : null;
            if (instances == null)
            {
                yield break;
            }
            foreach (object o in instances.Values.Cast<object>().ToList())
            {
                ZNetView nv = o as ZNetView;
                if (nv != null && nv.IsValid())
                {
                    yield return nv;
                }
            }
        }

        /// <summary>
        /// Rejects objects named with a leading underscore, characters, item drops, ships, and
        /// anything flagged with anno_grp or anno_bld. What remains must carry at least one of the
        /// listed building or resource components.
        /// </summary>
        static bool CrSelectable(ZNetView nv)
        {
            if (nv == null || !nv.IsValid())
            {
                return false;
            }
            GameObject go = nv.gameObject;
            if (go.name.StartsWith("_"))
            {
                return false;
            }
            if (go.GetComponent<Character>() != null || go.GetComponent<ItemDrop>() != null || go.GetComponent<Ship>() != null)
            {
                return false;
            }
            ZDO zdo = nv.GetZDO();
            if (zdo.GetInt("anno_grp", 0) != 0 || zdo.GetInt("anno_bld", 0) != 0)
            {
                return false;
            }
            return go.GetComponent<Piece>() != null || go.GetComponent<TreeBase>() != null || go.GetComponent<TreeLog>() != null || go.GetComponent<MineRock>() != null || go.GetComponent<MineRock5>() != null || go.GetComponent<Destructible>() != null || go.GetComponent<Pickable>() != null;
        }

        /// <summary>
        /// Tries the localized Piece name first, then the localized hover text, then the prefab
        /// name with underscores turned into spaces. Results still starting with "$" count as
        /// untranslated and are passed over.
        /// </summary>
        static string CrNiceName(GameObject go)
        {
            Piece piece = go.GetComponent<Piece>();
            if (piece != null && Localization.instance != null)
            {
                string name = Localization.instance.Localize(piece.m_name);
                if (!string.IsNullOrEmpty(name) && !name.StartsWith("$"))
                {
                    return name;
                }
            }
            HoverText ht = go.GetComponent<HoverText>();
            if (ht != null && Localization.instance != null)
            {
                string name = Localization.instance.Localize(ht.m_text);
                if (!string.IsNullOrEmpty(name) && !name.StartsWith("$"))
                {
                    return name;
                }
            }
            return Util.PrefabName(go).Replace("_", " ");
        }

        /// <summary>
        /// The unit's bounds are the union of all enabled, non-particle renderers of its objects.
        /// The 1 m fallback box is used only while nothing has been found yet, so an object without
        /// renderers adds nothing after the first bounds exist. With no usable objects, u.B stays a
        /// zero-size default at the origin.
        /// </summary>
        static void CrBounds(CrUnit u)
        {
            bool any = false;
            Bounds b = default(Bounds);
            foreach (GameObject go in u.Objs)
            {
                if (go == null)
                {
                    continue;
                }
                foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
                {
                    if (r is ParticleSystemRenderer || !r.enabled)
                    {
                        continue;
                    }
                    if (!any)
                    {
                        b = r.bounds;
                        any = true;
                    }
                    else
                    {
                        b.Encapsulate(r.bounds);
                    }
                }
                if (!any)
                {
                    b = new Bounds(go.transform.position, Vector3.one);
                    any = true;
                }
            }
            u.B = b;
        }

        /// <summary>
        /// Group units are rebuilt by scanning all views for the same DecoKey. Id-based units map
        /// each stored ZDOID through EdResolve before looking up its instance. A unit with neither
        /// keeps its current object list. Bounds are recomputed in every case.
        /// </summary>
        void CrRefresh(CrUnit u)
        {
            if (u.Group != null)
            {
                u.Objs.Clear();
                foreach (ZNetView nv in CrAllViews())
                {
                    if (nv.GetZDO().GetString(DecoKey, "") == u.Group)
                    {
                        u.Objs.Add(nv.gameObject);
                    }
                }
            }
            else if (u.Ids.Count > 0 && ZNetScene.instance != null)
            {
                u.Objs.Clear();
                foreach (ZDOID id in u.Ids)
                {
                    GameObject go = ZNetScene.instance.FindInstance(EdResolve(id));
                    if (go != null)
                    {
                        u.Objs.Add(go);
                    }
                }
            }
            CrBounds(u);
        }

        /// <summary>
        /// Units left with no objects after the refresh are dropped, and their box renderers
        /// destroyed.
        /// </summary>
        void CrRefreshAll()
        {
            foreach (CrUnit u in crSelU)
            {
                CrRefresh(u);
            }
            crSelU.RemoveAll(u =>
            {
                if (u.Objs.Count == 0)
                {
                    if (u.LR != null)
                    {
                        UnityEngine.Object.Destroy(u.LR.gameObject);
                    }
                    return true;
                }
                return false;
            });
        }

        /// <summary>
        /// Unlike CrUnitOf, this does not call CrSelectable, so callers must filter first.
        /// </summary>
        static CrUnit CrSingle(ZNetView nv)
        {
            CrUnit u = new CrUnit()
            {
                Name = CrNiceName(nv.gameObject),
                Objs = { nv.gameObject },
                Ids = { nv.GetZDO().m_uid }
            };
            CrBounds(u);
            return u;
        }

        /// The thing a view belongs to: a whole placed house if it is part of one, else the object on its own.
        CrUnit CrUnitOf(ZNetView nv)
        {
            if (!CrSelectable(nv))
            {
                return null;
            }
            ZDO zdo = nv.GetZDO();
            string group = zdo.GetString(DecoKey, "");
            // A non-empty DecoKey makes this a group unit, which stays tracked by that key; its
            // Ids list is left empty, so CrRefresh takes the group branch for it.
            CrUnit u = new CrUnit() { Group = group.Length > 0 ? group : null };
            if (u.Group != null)
            {
                foreach (ZNetView v in CrAllViews())
                {
                    if (v.GetZDO().GetString(DecoKey, "") == group)
                    {
                        u.Objs.Add(v.gameObject);
                    }
                }
                // Group units are named after the imported blueprint found by the BpKey stem, or
                // "House" when there is none.
                string stem = zdo.GetString(BpKey, "");
                ImportedBP bp = stem.Length > 0 ? Imports.ByStem(stem) : null;
                u.Name = bp != null ? bp.Name : "House";
            }
            else
            {
                u.Objs.Add(nv.gameObject);
                u.Ids.Add(zdo.m_uid);
                u.Name = CrNiceName(nv.gameObject);
            }
            // Returns null when no matching object was collected, so callers must handle a null
            // unit.
            if (u.Objs.Count == 0)
            {
                return null;
            }
            CrBounds(u);
            return u;
        }

        ZNetView CrRayView()
        {
            Camera cam = Cam();
            if (cam == null || MouseOverUI())
            {
                return null;
            }
            // A mask of 0 means not yet built; it is created on first use and then reused.
            if (crSelMask == 0)
            {
                crSelMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle", "item");
            }
            RaycastHit h;
            // The ray reaches 1500 m and ignores triggers. The hit collider's parent ZNetView
            // decides what is hovered.
            if (!Physics.Raycast(In.MouseRay(cam), out h, 1500f, crSelMask, QueryTriggerInteraction.Ignore))
            {
                return null;
            }
            ZNetView nv = h.collider.GetComponentInParent<ZNetView>();
            if (!CrSelectable(nv))
            {
                return null;
            }
            return nv;
        }

        bool CrInSel(GameObject go)
        {
            return crSelU.Any(u => u.Objs.Contains(go));
        }

        /// <summary>
        /// One material shared by every selection box, created the first time it is needed.
        /// </summary>
        static Material crLRMat;

        static LineRenderer CrNewLR()
        {
            Shader shader = Shader.Find("Sprites/Default");
            GameObject go = new GameObject("AnnoCrSelBox");
            // The box object survives scene loads, so its owners destroy it explicitly when a unit
            // leaves the selection.
            UnityEngine.Object.DontDestroyOnLoad(go);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            // When the shader is not found, no material is assigned and the renderer keeps its
            // default.
            if (shader != null)
            {
                if (crLRMat == null)
                {
                    crLRMat = new Material(shader);
                }
                lr.sharedMaterial = crLRMat;
            }
            lr.useWorldSpace = true;
            lr.loop = false;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return lr;
        }

        /// Outlines the bounds as a wire box, slightly padded.
        static void CrBox(LineRenderer lr, Bounds b, Color c)
        {
            if (lr == null)
            {
                return;
            }
            lr.gameObject.SetActive(true);
            lr.startColor = lr.endColor = c;
            // Line width grows with the box size: an extents magnitude of 10 gives 0.12, clamped
            // to the range 0.06..0.35.
            lr.widthMultiplier = Mathf.Clamp(b.extents.magnitude * 0.012f, 0.06f, 0.35f);
            Vector3 lo = b.min - Vector3.one * 0.15f;
            Vector3 hi = b.max + Vector3.one * 0.15f;
            Vector3 p0 = new Vector3(lo.x, lo.y, lo.z);
            Vector3 p1 = new Vector3(hi.x, lo.y, lo.z);
            Vector3 p2 = new Vector3(hi.x, lo.y, hi.z);
            Vector3 p3 = new Vector3(lo.x, lo.y, hi.z);
            Vector3 p4 = new Vector3(lo.x, hi.y, lo.z);
            Vector3 p5 = new Vector3(hi.x, hi.y, lo.z);
            Vector3 p6 = new Vector3(hi.x, hi.y, hi.z);
            Vector3 p7 = new Vector3(lo.x, hi.y, hi.z);
            // These 16 points trace all 12 edges in one open strip, retracing three verticals. The
            // bottom square runs p0-p1-p2-p3-p0, then the path climbs to the top and zig-zags
            // through the remaining edges.
            Vector3[] path = new Vector3[] { p0, p1, p2, p3, p0, p4, p5, p1, p5, p6, p2, p6, p7, p3, p7, p4 };
            lr.positionCount = path.Length;
            lr.SetPositions(path);
        }

        /// One box per selected unit, or a single box around them all when there are many.
        void CrDrawBoxes()
        {
            // Above 60 units, the per-unit renderers are destroyed and one union box is drawn.
            // This branch is only reached with a non-empty list, so crSelU[0] exists.
            if (crSelU.Count > 60)
            {
                foreach (CrUnit u in crSelU)
                {
                    if (u.LR != null)
                    {
                        UnityEngine.Object.Destroy(u.LR.gameObject);
                        u.LR = null;
                    }
                }
                Bounds all = crSelU[0].B;
                foreach (CrUnit u in crSelU)
                {
                    all.Encapsulate(u.B);
                }
                if (crAllLR == null)
                {
                    crAllLR = CrNewLR();
                }
                CrBox(crAllLR, all, CrSelColor);
            }
            else
            {
                if (crAllLR != null)
                {
                    crAllLR.gameObject.SetActive(false);
                }
                foreach (CrUnit u in crSelU)
                {
                    if (u.LR == null)
                    {
                        u.LR = CrNewLR();
                    }
                    CrBox(u.LR, u.B, CrSelColor);
                }
            }
            // The hover box is hidden while moving, and when the hovered unit's first object is
            // also a selected unit's first object. Eyedrop mode uses its own colour.
            if (crHov != null && !crMoving && !crSelU.Any(u => u.Objs.Count > 0 && crHov.Objs.Count > 0 && u.Objs[0] == crHov.Objs[0]))
            {
                if (crHovLR == null)
                {
                    crHovLR = CrNewLR();
                }
                CrBox(crHovLR, crHov.B, ed == Ed.Eyedrop ? CrPipColor : CrHovColor);
                return;
            }
            if (crHovLR != null)
            {
                crHovLR.gameObject.SetActive(false);
            }
        }

        void CrHover()
        {
            ZNetView nv = CrRayView();
            if (nv == null)
            {
                crHov = null;
                return;
            }
            // Keeping the current hover unit while the ray stays on one of its objects avoids
            // rescanning every view each frame for group units.
            if (crHov != null && crHov.Objs.Contains(nv.gameObject))
            {
                return;
            }
            crHov = CrUnitOf(nv);
        }

        void CrClearSel()
        {
            // Floor display is turned off before the units are dropped.
            CrFloorsOff();
            foreach (CrUnit u in crSelU)
            {
                if (u.LR != null)
                {
                    UnityEngine.Object.Destroy(u.LR.gameObject);
                }
            }
            crSelU.Clear();
            crFloors = null;
            if (crAllLR != null)
            {
                crAllLR.gameObject.SetActive(false);
            }
        }

        void CrSelReset()
        {
            // A move in progress is cancelled first, before the selection itself is cleared.
            if (crMoving)
            {
                CrMoveCancel();
            }
            CrClearSel();
            crHov = null;
            if (crHovLR != null)
            {
                crHovLR.gameObject.SetActive(false);
            }
            crBoxing = false;
            crPressed = false;
            CrStampOff();
        }

        /// <summary>
        /// A unit counts as already selected when its first object belongs to any selected unit.
        /// With toggle set, that selected unit is removed; otherwise the new one is ignored.
        /// Objects of newly added units join the set, so duplicates within one batch are skipped.
        /// Floors are recomputed after each change and the floor view resets to -1.
        /// </summary>
        void CrSetSel(IEnumerable<CrUnit> units, bool add, bool toggle = false)
        {
            if (!add)
            {
                CrClearSel();
            }
            // Floors are turned off even when adding, because the floor list is rebuilt below.
            CrFloorsOff();
            HashSet<GameObject> have = new HashSet<GameObject>(crSelU.SelectMany(q => q.Objs));
            foreach (CrUnit u in units)
            {
                if (u == null || u.Objs.Count == 0)
                {
                    continue;
                }
                if (have.Contains(u.Objs[0]))
                {
                    if (toggle)
                    {
                        CrUnit old = crSelU.FirstOrDefault(q => q.Objs.Contains(u.Objs[0]));
                        if (old != null)
                        {
                            if (old.LR != null)
                            {
                                UnityEngine.Object.Destroy(old.LR.gameObject);
                            }
                            crSelU.Remove(old);
                        }
                    }
                }
                else
                {
                    crSelU.Add(u);
                    foreach (GameObject go in u.Objs)
                    {
                        have.Add(go);
                    }
                }
            }
            crFloors = CrComputeFloors();
            crFloor = -1;
            if (crSelU.Count > 0)
            {
                Features.Use("creator.select");
            }
        }

        /// <summary>
        /// While moving, only the move update and the boxes run. Otherwise, each key action below
        /// ends the frame early once it fires.
        /// </summary>
        void UpdateCrPick()
        {
            HideRing();
            if (crMoving)
            {
                UpdateCrMove();
                CrDrawBoxes();
                return;
            }
            // Units are refreshed at most once a second, and not while a single floor is shown.
            if (crSelU.Count > 0 && Time.unscaledTime > crRefreshT && crFloor < 0)
            {
                crRefreshT = Time.unscaledTime + 1f;
                CrRefreshAll();
            }
            bool alt = In.Held(Key.LeftAlt) || In.Held(Key.RightAlt);
            if (!crBoxing)
            {
                CrHover();
            }
            if (crSelU.Count > 0)
            {
                if (In.Pressed(Key.M))
                {
                    CrMoveStart(false);
                    return;
                }
                if (In.Pressed(Key.R))
                {
                    CrTurnSel(In.Shift ? -15f : 15f);
                    return;
                }
                if (In.Pressed(Key.Delete) || In.Pressed(Key.Backspace))
                {
                    CrDeleteSel();
                    return;
                }
                if (In.Ctrl && In.PressedChar("d"))
                {
                    CrDuplicate();
                    return;
                }
                if (crFloors != null && crFloors.Count > 1)
                {
                    if (In.Pressed(Key.DownArrow))
                    {
                        // With 3 floors: from -1, Down goes to 2, Down again to 1, Up to 2, and Up
                        // from 2 back to -1. Down stops at 0, and Up does nothing while crFloor is
                        // -1.
                        CrShowFloor(crFloor < 0 ? crFloors.Count - 1 : Mathf.Max(0, crFloor - 1));
                    }
                    if (In.Pressed(Key.UpArrow) && crFloor >= 0)
                    {
                        CrShowFloor(crFloor >= crFloors.Count - 1 ? -1 : crFloor + 1);
                    }
                }
            }
            Camera cam = Cam();
            if (In.LeftDown && !MouseOverUI())
            {
                // Alt+click makes the hovered unit the only selection and deletes it at once.
                if (alt)
                {
                    if (crHov != null)
                    {
                        CrSetSel(new CrUnit[] { crHov }, false, false);
                        CrDeleteSel();
                        crHov = null;
                    }
                    return;
                }
                crPressed = true;
                // The press point is kept in input coordinates for the box selection and in UI
                // coordinates for drawing the drag rectangle.
                crBoxA = In.MousePos;
                crBoxAUi = UI.MouseFromInput();
            }
            if (crPressed && In.LeftHeld && !crBoxing)
            {
                // A press turns into a box drag once the mouse has moved more than 10 units from
                // the press point.
                if ((In.MousePos - crBoxA).magnitude > 10f)
                {
                    crBoxing = true;
                }
            }
            if (crPressed && In.LeftUp)
            {
                crPressed = false;
                // On release, a drag box-selects, with Shift adding. A click on a hovered unit
                // replaces the selection, or toggles that unit with Shift. A click on nothing
                // clears the selection unless Shift is held.
                if (crBoxing)
                {
                    crBoxing = false;
                    if (cam != null)
                    {
                        CrBoxSelect(cam, crBoxA, In.MousePos, In.Shift);
                    }
                }
                else if (crHov != null)
                {
                    CrSetSel(new CrUnit[] { crHov }, In.Shift, In.Shift);
                }
                else if (!In.Shift)
                {
                    CrClearSel();
                }
            }
            CrDrawBoxes();
            if (crHov != null)
            {
                // Group units also show how many pieces they hold.
                hoverText = crHov.Name + (crHov.Group != null ? "  ·  " + crHov.Objs.Count.ToString() + " pieces" : "") + "  ·  click selects  ·  Shift+click adds  ·  Alt+click deletes";
                return;
            }
            hoverText = crSelU.Count > 0 ? "M moves  ·  R turns  ·  Ctrl+D copies  ·  Del deletes" + (crFloors != null && crFloors.Count > 1 ? "  ·  arrow keys up/down floors" : "") : "Select  ·  click a house or anything else  ·  drag a box for many";
        }

        /// Selects what lies inside the dragged screen rectangle, within 600m of the camera.
        void CrBoxSelect(Camera cam, Vector2 a, Vector2 b, bool add)
        {
            // Normalizes the two corners, so a drag in any direction gives the same rectangle.
            Rect rect = Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
            Dictionary<string, ZNetView> groups = new Dictionary<string, ZNetView>();
            List<ZNetView> singles = new List<ZNetView>();
            Vector3 camPos = cam.transform.position;
            foreach (ZNetView nv in CrAllViews())
            {
                Vector3 pos = nv.transform.position;
                // 360000 is 600 squared; comparing squared distances avoids a square root.
                if ((pos - camPos).sqrMagnitude > 360000f)
                {
                    continue;
                }
                Vector3 sp = In.WorldToScreen(cam, pos);
                // A screen z of 0 or less means the point is behind the camera.
                if (sp.z <= 0f || !rect.Contains(new Vector2(sp.x, sp.y)) || !CrSelectable(nv))
                {
                    continue;
                }
                // Each group keeps one representative view, later expanded by CrUnitOf. Loose
                // objects are capped at 3000.
                string group = nv.GetZDO().GetString(DecoKey, "");
                if (group.Length > 0)
                {
                    if (!groups.ContainsKey(group))
                    {
                        groups[group] = nv;
                    }
                }
                else if (singles.Count < 3000)
                {
                    singles.Add(nv);
                }
            }
            List<CrUnit> units = new List<CrUnit>();
            foreach (ZNetView nv in groups.Values)
            {
                // CrUnitOf may return null; CrSetSel skips null units.
                units.Add(CrUnitOf(nv));
            }
            foreach (ZNetView nv in singles)
            {
                units.Add(CrSingle(nv));
            }
            CrSetSel(units, add, false);
            if (units.Count > 0)
            {
                // The toast counts the whole selection, including units that were already selected
                // before the drag.
                Toast(crSelU.Count.ToString() + " selected");
            }
        }

        void CrSelGui()
        {
            if (!crBoxing || ed != Ed.Pick)
            {
                return;
            }
            // The rectangle is built from UI coordinates each call, but drawn only during repaint
            // events: a translucent fill plus a 2-pixel border.
            Vector2 m = UI.MouseFromInput();
            Rect r = Rect.MinMaxRect(Mathf.Min(crBoxAUi.x, m.x), Mathf.Min(crBoxAUi.y, m.y), Mathf.Max(crBoxAUi.x, m.x), Mathf.Max(crBoxAUi.y, m.y));
            if (!UI.Repaint)
            {
                return;
            }
            UI.Tex(r, UI.White, new Color(1f, 0.85f, 0.4f, 0.12f));
            UI.Tex(new Rect(r.x, r.y, r.width, 2f), UI.White, CrSelColor);
            UI.Tex(new Rect(r.x, r.yMax - 2f, r.width, 2f), UI.White, CrSelColor);
            UI.Tex(new Rect(r.x, r.y, 2f, r.height), UI.White, CrSelColor);
            UI.Tex(new Rect(r.xMax - 2f, r.y, 2f, r.height), UI.White, CrSelColor);
        }

        /// Backs out of whatever selection step is active; false when there was nothing to back out of.
        bool CrSelEscape()
        {
            // Steps are backed out one at a time, in this order: a move, then a press or drag,
            // then an eyedrop stamp, then the selection itself.
            if (crMoving)
            {
                CrMoveCancel();
                return true;
            }
            if (crBoxing || crPressed)
            {
                crBoxing = false;
                crPressed = false;
                return true;
            }
            if (ed == Ed.Eyedrop && crStamp != null)
            {
                CrStampOff();
                return true;
            }
            if (crSelU.Count > 0)
            {
                CrClearSel();
                return true;
            }
            return false;
        }
    }
}
