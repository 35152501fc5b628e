// Stand-in for the Unity engine (not the engine): Transform (hierarchy and local/world space).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentV;
        internal List<Transform> children = new List<Transform>();
        Vector3 localPositionV;
        Quaternion localRotationV = Quaternion.identity;
        Vector3 localScaleV = Vector3.one;
        // change stamps: a cached matrix is valid while no transform up the chain changed since
        static int globalStamp;
        int stamp = ++globalStamp, l2wStamp = -1;
        Matrix4x4 l2wCache, w2lCache;

        internal void Touch() => stamp = ++globalStamp;

        internal int ChainStamp()
        {
            int m = 0;
            for (Transform t = this; t != null; t = t.parentV) if (t.stamp > m) m = t.stamp;
            return m;
        }

        protected Transform() { }

        internal override void ResetForClone()
        {
            parentV = null;
            children = new List<Transform>();
            Touch();
        }

        internal void SetParentRaw(Transform p)
        {
            parentV?.children.Remove(this);
            parentV = p;
            p?.children.Add(this);
            Touch();
        }

        internal void TakeOver(Transform old)
        {
            localPositionV = old.localPositionV; localRotationV = old.localRotationV; localScaleV = old.localScaleV;
            parentV = old.parentV;
            if (parentV != null) parentV.children[parentV.children.IndexOf(old)] = this;
            children = old.children;
            foreach (var c in children) c.parentV = this;
            old.children = new List<Transform>();
            old.parentV = null;
            Touch();
        }

        // ---- local space ----
        public Vector3 localPosition { get => localPositionV; set { localPositionV = value; Touch(); } }
        public Quaternion localRotation { get => localRotationV; set { localRotationV = value.normalized; Touch(); } }
        public Vector3 localScale { get => localScaleV; set { localScaleV = value; Touch(); } }

        // ---- world space ----
        public Vector3 position
        {
            get => parentV == null ? localPositionV : parentV.localToWorldMatrix.MultiplyPoint3x4(localPositionV);
            set => localPosition = parentV == null ? value : parentV.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => parentV == null ? localRotationV : (parentV.rotation * localRotationV).normalized;
            set => localRotation = parentV == null ? value : Quaternion.Inverse(parentV.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        /// <summary>
        /// The scales are multiplied axis by axis up the chain without regard to rotation; Unity
        /// derives lossyScale from the world matrix, so the results differ under a rotated parent
        /// with non-uniform scale.
        /// </summary>
        public Vector3 lossyScale => parentV == null ? localScaleV : Vector3.Scale(parentV.lossyScale, localScaleV);

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                int chain = ChainStamp();
                if (chain != l2wStamp)
                {
                    Matrix4x4 m = Matrix4x4.TRS(localPositionV, localRotationV, localScaleV);
                    l2wCache = parentV == null ? m : parentV.localToWorldMatrix * m;
                    w2lCache = l2wCache.inverse;
                    l2wStamp = chain;
                }
                return l2wCache;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                _ = localToWorldMatrix;
                return w2lCache;
            }
        }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);

        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        // ---- hierarchy ----
        public Transform parent
        {
            get => parentV;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.parentV != null) t = t.parentV;
                return t;
            }
        }

        public int childCount => children.Count;
        /// <summary>
        /// An out-of-range index throws the list's ArgumentOutOfRangeException here, where Unity
        /// throws its own "Transform child out of bounds" exception.
        /// </summary>
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            if ((object)p == this) return;
            for (Transform t = p; t != null; t = t.parentV) if ((object)t == this) return;   // would form a cycle
            if ((object)p == parentV) return;
            Vector3 wp = default, ws = default;
            Quaternion wr = default;
            if (worldPositionStays) { wp = position; wr = rotation; ws = lossyScale; }
            parentV?.children.Remove(this);
            parentV = p;
            p?.children.Add(this);
            Touch();
            if (worldPositionStays)
            {
                localScale = p == null ? ws : Div(ws, p.lossyScale);
                rotation = wr;
                position = wp;
            }
            EngineLoop.SyncTree(go);
        }

        static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(b.x != 0f ? a.x / b.x : 0f, b.y != 0f ? a.y / b.y : 0f, b.z != 0f ? a.z / b.z : 0f);

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform hit = null;
                foreach (var c in t.children) if (c.go.name == part) { hit = c; break; }
                if (hit == null) return null;
                t = hit;
            }
            return t;
        }

        public void SetSiblingIndex(int index)
        {
            // A root transform keeps its place here; Unity reorders root objects within the scene.
            if (parentV == null) return;
            var list = parentV.children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// <summary>
        /// This enumerates a copy of the child list, so children added or removed during the loop
        /// are not seen; Unity's enumerator reads the live children by index.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }
}
