// Stand-in for the Unity engine (not the engine): Mesh keeps its vertex data and index lists and
// computes bounds, normals and tangents from them; MeshFilter holds a mesh. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed class Mesh : Object
    {
        Vector3[] verts = Array.Empty<Vector3>();
        Vector3[] norms = Array.Empty<Vector3>();
        Vector4[] tans = Array.Empty<Vector4>();
        Color[] cols = Array.Empty<Color>();
        Vector4[][] uvs = new Vector4[8][];
        List<(int[] idx, MeshTopology topo)> subs = new List<(int[], MeshTopology)> { (Array.Empty<int>(), MeshTopology.Triangles) };
        Bounds bnd;

        public Mesh() { name = ""; }

        internal override void AfterClone()
        {
            verts = (Vector3[])verts.Clone(); norms = (Vector3[])norms.Clone(); tans = (Vector4[])tans.Clone(); cols = (Color[])cols.Clone();
            uvs = uvs.Select(u => (Vector4[])u?.Clone()).ToArray();
            subs = subs.Select(s => ((int[])s.idx.Clone(), s.topo)).ToList();
        }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        /// <summary>
        /// Always true in this stub, whereas Unity reports false for meshes imported without
        /// read/write access.
        /// </summary>
        public bool isReadable { get; private set; } = true;
        public int vertexCount => verts.Length;
        public Bounds bounds { get => bnd; set => bnd = value; }

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => SetVertices(value); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = Checked(value); }
        public Vector4[] tangents { get => (Vector4[])tans.Clone(); set => tans = Checked(value); }
        public Color[] colors { get => (Color[])cols.Clone(); set => cols = Checked(value); }
        public Color32[] colors32
        {
            get => cols.Select(c => (Color32)c).ToArray();
            set => cols = Checked(value?.Select(c => (Color)c).ToArray());
        }
        public Vector2[] uv { get => Uv2(0); set => SetUVs(0, value); }
        public Vector2[] uv2 { get => Uv2(1); set => SetUVs(1, value); }
        public Vector2[] uv3 { get => Uv2(2); set => SetUVs(2, value); }

        T[] Checked<T>(T[] a)
        {
            a ??= Array.Empty<T>();
            if (a.Length != 0 && a.Length != verts.Length) throw new ArgumentException("Mesh: the array size must match the vertex count");
            return (T[])a.Clone();
        }

        Vector2[] Uv2(int ch) => uvs[ch]?.Select(v => new Vector2(v.x, v.y)).ToArray() ?? Array.Empty<Vector2>();

        public int subMeshCount
        {
            get => subs.Count;
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount must not be negative");
                while (subs.Count > value) subs.RemoveAt(subs.Count - 1);
                while (subs.Count < value) subs.Add((Array.Empty<int>(), MeshTopology.Triangles));
            }
        }

        public int[] triangles
        {
            get => subs.Where(s => s.topo == MeshTopology.Triangles).SelectMany(s => s.idx).ToArray();
            set { subMeshCount = 1; SetTriangles(value, 0); }
        }

        public void Clear() => Clear(true);
        /// <summary>
        /// keepVertexLayout is ignored here: every vertex stream, the index lists and the bounds
        /// are dropped either way.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            verts = Array.Empty<Vector3>(); norms = Array.Empty<Vector3>(); tans = Array.Empty<Vector4>(); cols = Array.Empty<Color>();
            uvs = new Vector4[8][];
            subs = new List<(int[], MeshTopology)> { (Array.Empty<int>(), MeshTopology.Triangles) };
            bnd = default;
        }

        public void SetVertices(List<Vector3> inVertices) => SetVertices(inVertices?.ToArray());
        public void SetVertices(Vector3[] inVertices)
        {
            inVertices ??= Array.Empty<Vector3>();
            int n = inVertices.Length;
            bool same = n == verts.Length;
            verts = (Vector3[])inVertices.Clone();
            if (!same)
            {
                // per-vertex streams of another length no longer fit
                if (norms.Length != 0) norms = new Vector3[n];
                if (tans.Length != 0) tans = new Vector4[n];
                if (cols.Length != 0) cols = new Color[n];
                for (int i = 0; i < uvs.Length; i++) if (uvs[i] != null) uvs[i] = new Vector4[n];
            }
        }

        public void SetColors(List<Color> inColors) => colors = inColors?.ToArray();

        public void SetUVs(int channel, List<Vector2> uvs) => SetUv(channel, uvs?.Select(v => new Vector4(v.x, v.y, 0f, 0f)).ToArray());
        public void SetUVs(int channel, Vector2[] uvs) => SetUv(channel, uvs?.Select(v => new Vector4(v.x, v.y, 0f, 0f)).ToArray());

        void SetUv(int channel, Vector4[] values)
        {
            if (channel < 0 || channel >= uvs.Length) throw new ArgumentOutOfRangeException(nameof(channel));
            values = Checked(values);
            uvs[channel] = values.Length == 0 ? null : values;
        }

        public void SetTriangles(List<int> triangles, int submesh) => SetIndices(triangles?.ToArray(), MeshTopology.Triangles, submesh, true);
        public void SetTriangles(int[] triangles, int submesh) => SetIndices(triangles, MeshTopology.Triangles, submesh, true);

        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetIndices(indices, topology, submesh, true);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds)
        {
            if (submesh < 0) throw new ArgumentOutOfRangeException(nameof(submesh));
            indices ??= Array.Empty<int>();
            if (topology == MeshTopology.Triangles && indices.Length % 3 != 0) throw new ArgumentException("Mesh: the triangle index count must be a multiple of 3");
            foreach (int i in indices)
                if (i < 0 || i >= verts.Length) throw new ArgumentException("Mesh: an index points past the vertices (" + i + " of " + verts.Length + ")");
            if (submesh >= subs.Count) subMeshCount = submesh + 1;
            subs[submesh] = ((int[])indices.Clone(), topology);
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetIndices(int submesh) => (int[])subs[submesh].idx.Clone();
        public uint GetIndexCount(int submesh) => (uint)subs[submesh].idx.Length;

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bnd = default; return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (var v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bnd = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Area-weighted face normals summed per vertex.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var (idx, topo) in subs)
            {
                if (topo != MeshTopology.Triangles) continue;
                for (int i = 0; i + 2 < idx.Length; i += 3)
                {
                    int a = idx[i], b = idx[i + 1], c = idx[i + 2];
                    Vector3 f = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                    n[a] += f; n[b] += f; n[c] += f;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].sqrMagnitude > 0f ? n[i].normalized : Vector3.zero;
            norms = n;
        }

        // Meshes for GameObject.CreatePrimitive, in the engine's sizes (unit cube, 1x1 quad, 10x10 plane,
        // unit-diameter sphere, cylinder and capsule of height 2).
        internal static Mesh Primitive(PrimitiveType type)
        {
            var m = new Mesh { name = type.ToString() };
            var v = new List<Vector3>();
            var t = new List<int>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    Vector3[] dirs = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
                    foreach (var d in dirs)
                    {
                        Vector3 u = Math.Abs(d.y) > 0.5f ? Vector3.right : Vector3.up, r = Vector3.Cross(u, d);
                        Quad(v, t, d * 0.5f, r * 0.5f, u * 0.5f);
                    }
                    break;
                case PrimitiveType.Quad: Quad(v, t, Vector3.zero, Vector3.left * 0.5f, Vector3.up * 0.5f); break;   // faces -z
                // A single quad here, whereas Unity's plane is a subdivided grid of many vertices.
                case PrimitiveType.Plane: Quad(v, t, Vector3.zero, Vector3.forward * 5f, Vector3.right * 5f); break;   // faces +y
                default:
                    // a latitude-longitude body; the cylinder and capsule stretch it to height 2
                    float half = type == PrimitiveType.Sphere ? 0f : 0.5f;
                    // An 8-ring by 12-segment lattice, much coarser than Unity's own sphere,
                    // cylinder and capsule meshes, so their vertex and triangle counts differ from
                    // the engine's.
                    const int rings = 8, segs = 12;
                    for (int i = 0; i <= rings; i++)
                    {
                        float phi = Mathf.PI * i / rings, y = Mathf.Cos(phi) * 0.5f, rad = Mathf.Sin(phi) * 0.5f;
                        if (type == PrimitiveType.Cylinder) { rad = i == 0 || i == rings ? 0f : 0.5f; y = i < rings / 2 ? 0.5f : i > rings / 2 ? -0.5f : 0f; }
                        float yo = y + (y > 0f ? half : y < 0f ? -half : 0f);
                        for (int j = 0; j <= segs; j++)
                        {
                            float th = 2f * Mathf.PI * j / segs;
                            v.Add(new Vector3(Mathf.Cos(th) * rad, type == PrimitiveType.Cylinder ? y * 2f : yo, Mathf.Sin(th) * rad));
                        }
                    }
                    for (int i = 0; i < rings; i++)
                        for (int j = 0; j < segs; j++)
                        {
                            int a = i * (segs + 1) + j, b = a + segs + 1;
                            t.AddRange(new[] { a, a + 1, b, b, a + 1, b + 1 });
                        }
                    break;
            }
            // The primitives built here get positions, indices and normals only, with no UVs or
            // tangents, unlike Unity's built-in primitive meshes, which carry UVs.
            m.SetVertices(v);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            return m;
        }

        // a quad around c whose face normal (as RecalculateNormals computes it) is Cross(right, up)
        static void Quad(List<Vector3> v, List<int> t, Vector3 c, Vector3 right, Vector3 up)
        {
            int b = v.Count;
            v.Add(c - right - up); v.Add(c + right - up); v.Add(c + right + up); v.Add(c - right + up);
            t.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
        }
    }

    public class MeshFilter : Component
    {
        Mesh shared;
        bool instanced;

        public Mesh sharedMesh { get => shared; set { shared = value; instanced = false; } }

        /// <summary>This filter's own copy of the mesh, made on first use as the engine does.</summary>
        public Mesh mesh
        {
            get
            {
                if (shared != null && !instanced)
                {
                    string n = shared.name;
                    shared = Instantiate(shared);
                    shared.name = n + " Instance";
                    instanced = true;
                }
                return shared;
            }
            set { shared = value; instanced = true; }
        }

        internal override void AfterClone() => instanced = false;
    }

    // CreatePrimitive's visual parts (the collider is added by GameObject.CreatePrimitive).
    internal static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();

        internal static void Dress(GameObject g, PrimitiveType type)
        {
            if (!meshes.TryGetValue(type, out var m) || m == null) meshes[type] = m = Mesh.Primitive(type);
            g.AddComponent<MeshFilter>().sharedMesh = m;
            // A new material per object here, whereas Unity gives every primitive the one shared
            // built-in Default-Material.
            g.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}
