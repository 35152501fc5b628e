// Stand-in for the Unity engine (not the engine): Bounds, Ray, Pose.
using System;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// Axis-aligned boxes are kept as center and half-size (extents), so size, min and max are
    /// derived on each read and SetMinMax rebuilds both from two corners; Ray normalizes its
    /// direction on every set.
    /// </summary>
    public struct Bounds : IEquatable<Bounds>
    {
        Vector3 centerV, extentsV;

        public Bounds(Vector3 center, Vector3 size) { centerV = center; extentsV = size * 0.5f; }

        public Vector3 center { get => centerV; set => centerV = value; }
        public Vector3 extents { get => extentsV; set => extentsV = value; }
        public Vector3 size { get => extentsV * 2f; set => extentsV = value * 0.5f; }
        public Vector3 min { get => centerV - extentsV; set => SetMinMax(value, max); }
        public Vector3 max { get => centerV + extentsV; set => SetMinMax(min, value); }

        public void SetMinMax(Vector3 min, Vector3 max) { extentsV = (max - min) * 0.5f; centerV = min + extentsV; }
        public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
        public void Encapsulate(Bounds b) { Encapsulate(b.center - b.extents); Encapsulate(b.center + b.extents); }
        public void Expand(float amount) => extentsV += new Vector3(amount, amount, amount) * 0.5f;

        public bool Contains(Vector3 p)
        {
            Vector3 lo = min, hi = max;
            return p.x >= lo.x && p.x <= hi.x && p.y >= lo.y && p.y <= hi.y && p.z >= lo.z && p.z <= hi.z;
        }

        public bool Intersects(Bounds b)
        {
            Vector3 lo = min, hi = max, blo = b.min, bhi = b.max;
            return lo.x <= bhi.x && hi.x >= blo.x && lo.y <= bhi.y && hi.y >= blo.y && lo.z <= bhi.z && hi.z >= blo.z;
        }

        public Vector3 ClosestPoint(Vector3 p) => Vector3.Min(Vector3.Max(p, min), max);
        public float SqrDistance(Vector3 p) => (ClosestPoint(p) - p).sqrMagnitude;

        public static bool operator ==(Bounds a, Bounds b) => a.centerV == b.centerV && a.extentsV == b.extentsV;
        public static bool operator !=(Bounds a, Bounds b) => !(a == b);
        public bool Equals(Bounds o) => centerV.Equals(o.centerV) && extentsV.Equals(o.extentsV);
        public override bool Equals(object o) => o is Bounds b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(centerV, extentsV);
        public override string ToString() => "Center: " + centerV + ", Extents: " + extentsV;
    }

    public struct Ray
    {
        Vector3 originV, directionV;

        public Ray(Vector3 origin, Vector3 direction) { originV = origin; directionV = direction.normalized; }

        public Vector3 origin { get => originV; set => originV = value; }
        public Vector3 direction { get => directionV; set => directionV = value.normalized; }
        public Vector3 GetPoint(float distance) => originV + directionV * distance;
        public override string ToString() => "Origin: " + originV + ", Dir: " + directionV;
    }

    public struct Pose
    {
        public Vector3 position;
        public Quaternion rotation;

        public Pose(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
    }
}
