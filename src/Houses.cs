/*
 * Holds blueprint data as lists of prefab parts with placement fields, and measures building-piece
 * prefabs. A measurement looks up the prefab by name in the scene registry, collects its snap
 * points in root-local space with their min and max corners, and encloses all mesh bounds in one
 * root-local box. Results are cached per name. The dump runs this over every registered Piece
 * prefab and writes one line per piece.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using UnityEngine;
using Splatform;

namespace ValheimAnno
{
    // ---------- Blueprint ----------
    public class BPPart
    {
        public string Prefab;
        public Vector3 Pos;
        public float Yaw;
        public BType Tag;
        public int Bid, Residents, Level, Side, Annex, Style, Recipe, Dungeon, Party;
        public bool Repeat;
        public Quaternion Rot = Quaternion.identity;
        public string Orig;
        public Vector3 OrigPos; public Quaternion OrigRot = Quaternion.identity;
        public float Dock;
    }

    public class Blueprint
    {
        public BType Type;
        public float HalfW, HalfD;
        public readonly List<BPPart> Parts = new List<BPPart>();
    }

    // ---------- Vermessung der Vorlagen-Bauteile ----------
    public static class PieceInfo
    {
        static readonly Dictionary<string, PM> cache = new Dictionary<string, PM>();

        public static PM Get(string name)
        {
            PM r;
            // Every lookup is cached, including one made when no prefab was found, so a miss is
            // not retried for that name.
            if (cache.TryGetValue(name, out r)) return r;
            r = new PM();
            GameObject go = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            if (go)
            {
                r.Ok = true;
                Transform root = go.transform;
                foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                {
                    if (t == root) continue;
                    bool isSnap = false;
                    // Unity's CompareTag throws for an undefined tag name; the error is logged
                    // quietly and the child counts as no snap point.
                    try { isSnap = t.CompareTag("snappoint"); } catch (Exception e) { Plugin.Quiet(e, "Houses.cs:61"); }
                    if (isSnap) r.Snaps.Add(root.InverseTransformPoint(t.position));
                }
                if (r.Snaps.Count > 0)
                {
                    // Seeding both corners with the first point keeps the origin out of the span
                    // unless it is a snap point.
                    r.SMin = r.SMax = r.Snaps[0];
                    foreach (var s in r.Snaps) { r.SMin = Vector3.Min(r.SMin, s); r.SMax = Vector3.Max(r.SMax, s); }
                }
                Matrix4x4 toRoot = root.worldToLocalMatrix;
                foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf.sharedMesh == null) continue;
                    Bounds b = mf.sharedMesh.bounds;
                    // The root's world-to-local matrix times the mesh's local-to-world matrix maps
                    // mesh space into root space, so the prefab's own world placement drops out.
                    Matrix4x4 m = toRoot * mf.transform.localToWorldMatrix;
                    for (int i = 0; i < 8; i++)
                    {
                        // Each bit of i picks one axis sign, giving all 8 corners; i = 5 gives
                        // center plus (+ex, -ey, +ez).
                        Vector3 c = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                        Vector3 p = m.MultiplyPoint3x4(c);
                        // The first corner starts a zero-size box, so the origin stays out unless
                        // a corner lies there.
                        if (!r.HasMesh) { r.Mesh = new Bounds(p, Vector3.zero); r.HasMesh = true; }
                        else r.Mesh.Encapsulate(p);
                    }
                }
            }
            cache[name] = r;
            return r;
        }

        public static void Dump()
        {
            // Any exception, such as a missing scene instance, ends the dump with a warning and no
            // file written.
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (GameObject go in ZNetScene.instance.m_prefabs)
                {
                    if (go == null || go.GetComponent<Piece>() == null) continue;
                    PM p = Get(go.name);
                    sb.Append(go.name).Append(" | snaps ").Append(p.Snaps.Count);
                    if (p.Snaps.Count > 0) sb.Append(" min ").Append(p.SMin.ToString("F2")).Append(" max ").Append(p.SMax.ToString("F2"));
                    if (p.HasMesh) sb.Append(" | mesh ").Append(p.Mesh.min.ToString("F2")).Append(" ").Append(p.Mesh.max.ToString("F2"));
                    sb.Append(" | pts ").Append(string.Join(" ", p.Snaps.Select(s => s.ToString("F2")).ToArray()));
                    sb.AppendLine();
                }
                // The file is overwritten on every dump.
                string file = Path.Combine(BepInEx.Paths.BepInExRootPath, "anno_pieces.txt");
                File.WriteAllText(file, sb.ToString());
                Plugin.Log("Bauteile vermessen -> " + file);
            }
            catch (Exception e) { Plugin.Warn("Dump fehlgeschlagen: " + e.Message); }
        }
    }
}
