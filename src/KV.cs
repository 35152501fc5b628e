using System.Collections.Generic;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>
    /// A name and an amount (a good and its count, an enemy and its number, ...). A class, not a
    /// struct: lists of it are looked up and changed in place, and a missing entry is null. Public
    /// fields and a parameterless constructor so MiniJson can save and load it.
    /// </summary>
    [System.Serializable]
    public class KV
    {
        public string K = "";
        public int V;

        public KV() { }
        public KV(string k, int v) { K = k; V = v; }
    }

    /// <summary>
    /// Measures of a piece prefab, made and cached by PieceInfo.Get: its snap points (in the
    /// prefab's root space) with their bounds SMin/SMax, and the bounds of its meshes.
    /// Ok is false when the prefab was not found.
    /// </summary>
    public class PM
    {
        public bool Ok;
        public readonly List<Vector3> Snaps = new List<Vector3>();
        public Vector3 SMin, SMax;
        public bool HasMesh;
        public Bounds Mesh;

        /// <summary>The point the piece stands on: the centre of the mesh bounds' bottom face.</summary>
        public Vector3 BottomCenter => new Vector3(Mesh.center.x, Mesh.min.y, Mesh.center.z);
    }

    /// <summary>
    /// A component that wants to hear when its piece is taken down by a worker.
    /// </summary>
    public interface IRemoved
    {
        void OnRemoved();
    }
}
