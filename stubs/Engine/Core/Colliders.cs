// Stand-in for the Unity engine (not the engine): colliders as query shapes. Collider is the
// extension point for other shapes (e.g. a ground collider): override Raycast, bounds and ClosestPoint.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => go != null ? go.GetComponentInParent<Rigidbody>(true) : null;

        internal override void Registered() => Physics.Add(this);
        internal override void Unregistered() => Physics.Removed();

        /// <summary>World-space axis-aligned bounds.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        /// <summary>Ray test against this collider alone (no layer or enabled checks); no hit from inside.</summary>
        public virtual bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return false;
        }

        /// <summary>Closest point on (or in) the collider to a world position; the position itself when inside.</summary>
        public virtual Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        // Sphere sweep; the default treats the surface near the ray hit as a plane.
        internal virtual bool SweepSphere(Ray ray, float radius, float maxDistance, out RaycastHit hit)
        {
            if (!Raycast(ray, out hit, maxDistance + radius * 4f)) return false;
            float cos = Math.Max(0.2f, Math.Abs(Vector3.Dot(hit.normal, ray.direction)));
            hit.distance = Math.Max(0f, hit.distance - radius / cos);
            return hit.distance <= maxDistance;
        }

        // helpers for the box-shaped colliders: a box in the transform's local space
        internal bool RaycastLocalBox(Ray ray, Vector3 center, Vector3 size, float maxDistance, float inflate, out RaycastHit hit)
        {
            hit = default;
            Transform t = transform;
            Matrix4x4 w2l = t.worldToLocalMatrix;
            Vector3 o = w2l.MultiplyPoint3x4(ray.origin), d = w2l.MultiplyVector(ray.direction);
            Vector3 s = t.lossyScale;
            Vector3 pad = new Vector3(inflate / Math.Max(1e-6f, Math.Abs(s.x)), inflate / Math.Max(1e-6f, Math.Abs(s.y)), inflate / Math.Max(1e-6f, Math.Abs(s.z)));
            Vector3 half = Geometry.Abs(size) * 0.5f + pad;
            if (!Physics.RayBox(o, d, center - half, center + half, out float dist, out Vector3 n) || dist > maxDistance) return false;
            Vector3 wn = t.rotation * Geometry.Div(n, s);
            hit.normal = wn.normalized;
            hit.distance = dist;
            hit.point = ray.GetPoint(dist) - hit.normal * inflate;
            hit.collider = this;
            return true;
        }

        int boxStamp = -1;
        Vector3 boxCenter, boxSize;
        Bounds boxBounds;

        internal Bounds LocalBoxBounds(Vector3 center, Vector3 size)
        {
            int stamp = transform.ChainStamp();
            if (stamp != boxStamp || center != boxCenter || size != boxSize)
            {
                boxBounds = ComputeBoxBounds(center, size);
                boxStamp = stamp; boxCenter = center; boxSize = size;
            }
            return boxBounds;
        }

        Bounds ComputeBoxBounds(Vector3 center, Vector3 size)
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3 h = size * 0.5f;
            var b = new Bounds(m.MultiplyPoint3x4(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(center + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z)));
            return b;
        }

        internal Vector3 ClosestOnLocalBox(Vector3 center, Vector3 size, Vector3 p)
        {
            Vector3 l = transform.InverseTransformPoint(p);
            Vector3 h = Geometry.Abs(size) * 0.5f;
            l = Vector3.Min(Vector3.Max(l, center - h), center + h);
            return transform.TransformPoint(l);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => LocalBoxBounds(center, size);
        public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => RaycastLocalBox(ray, center, size, maxDistance, 0f, out hitInfo);
        public override Vector3 ClosestPoint(Vector3 position) => ClosestOnLocalBox(center, size, position);
        internal override bool SweepSphere(Ray ray, float radius, float maxDistance, out RaycastHit hit) => RaycastLocalBox(ray, center, size, maxDistance, radius, out hit);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        Vector3 WorldCenter => transform.TransformPoint(center);
        float WorldRadius { get { Vector3 s = transform.lossyScale; return Math.Abs(radius) * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }

        public override Bounds bounds => new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius));
        public override Vector3 ClosestPoint(Vector3 position) => Geometry.ClosestOnSphere(WorldCenter, WorldRadius, position);
        public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Geometry.RaySphere(this, ray, WorldCenter, WorldRadius, 0f, maxDistance, out hitInfo);
        internal override bool SweepSphere(Ray ray, float radius, float maxDistance, out RaycastHit hit) => Geometry.RaySphere(this, ray, WorldCenter, WorldRadius, radius, maxDistance, out hit);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>Axis of the capsule: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;

        void World(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            float axisScale = Math.Abs(s[direction]);
            float side = Math.Max(Math.Abs(s[(direction + 1) % 3]), Math.Abs(s[(direction + 2) % 3]));
            r = Math.Abs(radius) * side;
            float half = Math.Max(0f, Math.Abs(height) * axisScale * 0.5f - r);
            Vector3 axis = Vector3.zero; axis[direction] = 1f;
            Vector3 c = transform.TransformPoint(center);
            Vector3 w = (transform.rotation * axis) * half;
            a = c - w; b = c + w;
        }

        public override Bounds bounds
        {
            get
            {
                World(out var a, out var b, out float r);
                var bb = new Bounds(a, Vector3.one * (2f * r));
                bb.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
                return bb;
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            World(out var a, out var b, out float r);
            return Geometry.ClosestOnSphere(Geometry.ClosestOnSegment(a, b, position), r, position);
        }

        public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            World(out var a, out var b, out float r);
            return Geometry.RayCapsule(this, ray, a, b, r, maxDistance, 0f, out hitInfo);
        }

        internal override bool SweepSphere(Ray ray, float radius, float maxDistance, out RaycastHit hit)
        {
            World(out var a, out var b, out float r);
            return Geometry.RayCapsule(this, ray, a, b, r, maxDistance, radius, out hit);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Stored only: Raycast below always tests the mesh triangles, while Unity tests the convex
        /// hull of the mesh when this is true.
        /// </summary>
        public bool convex { get; set; }

        Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);

        public override Bounds bounds => sharedMesh != null ? LocalBoxBounds(LocalBounds.center, LocalBounds.size) : new Bounds(transform.position, Vector3.zero);
        /// <summary>
        /// Clamps to the mesh's local bounding box whether or not convex is set, unlike Unity,
        /// which gives the point on the convex mesh itself.
        /// </summary>
        public override Vector3 ClosestPoint(Vector3 position) => ClosestOnLocalBox(LocalBounds.center, LocalBounds.size, position);

        public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (sharedMesh == null) return false;
            Bounds lb = LocalBounds;
            if (!RaycastLocalBoxOrInside(ray, lb, maxDistance)) return false;
            Vector3[] v = sharedMesh.vertices;
            int[] tri = sharedMesh.triangles;
            if (v == null || tri == null || tri.Length < 3) return RaycastLocalBox(ray, lb.center, lb.size, maxDistance, 0f, out hitInfo);
            return Geometry.RayMesh(this, ray, v, tri, maxDistance, out hitInfo);
        }

        // true when the ray starts in the mesh's local box or enters it within maxDistance
        bool RaycastLocalBoxOrInside(Ray ray, Bounds lb, float maxDistance)
        {
            Vector3 o = transform.InverseTransformPoint(ray.origin);
            Bounds padded = lb; padded.Expand(1e-3f);
            return padded.Contains(o) || RaycastLocalBox(ray, lb.center, lb.size, maxDistance, 0f, out _);
        }
    }

    internal static class Geometry
    {
        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));

        internal static Vector3 Div(Vector3 a, Vector3 b)
            => new Vector3(b.x != 0f ? a.x / b.x : a.x, b.y != 0f ? a.y / b.y : a.y, b.z != 0f ? a.z / b.z : a.z);

        internal static Vector3 ClosestOnSphere(Vector3 c, float r, Vector3 p)
        {
            Vector3 d = p - c;
            float m = d.magnitude;
            return m <= r ? p : c + d / m * r;
        }

        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l = ab.sqrMagnitude;
            if (l < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        internal static Bounds OrientedBounds(Vector3 c, Vector3 half, Quaternion q)
        {
            Vector3 x = q * new Vector3(half.x, 0f, 0f), y = q * new Vector3(0f, half.y, 0f), z = q * new Vector3(0f, 0f, half.z);
            return new Bounds(c, 2f * (Abs(x) + Abs(y) + Abs(z)));
        }

        // ray against a sphere of radius r + inflate; the hit point lies on the collider surface
        internal static bool RaySphere(Collider owner, Ray ray, Vector3 c, float r, float inflate, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            float R = r + inflate;
            Vector3 oc = ray.origin - c;
            float b = Vector3.Dot(oc, ray.direction), cc = oc.sqrMagnitude - R * R;
            if (cc < 0f) return false;   // starts inside
            float disc = b * b - cc;
            if (disc < 0f) return false;
            float t = -b - (float)Math.Sqrt(disc);
            if (t < 0f || t > maxDistance) return false;
            Vector3 n = (ray.GetPoint(t) - c).normalized;
            hit.distance = t; hit.normal = n; hit.point = c + n * r; hit.collider = owner;
            return true;
        }

        internal static bool RayCapsule(Collider owner, Ray ray, Vector3 a, Vector3 b, float r, float maxDistance, float inflate, out RaycastHit hit)
        {
            hit = default;
            float R = r + inflate;
            Vector3 o = ray.origin, d = ray.direction;
            if ((ClosestOnSegment(a, b, o) - o).sqrMagnitude < R * R) return false;   // starts inside
            float best = float.PositiveInfinity;
            Vector3 bestAxis = a;
            Vector3 ab = b - a;
            float abLen2 = ab.sqrMagnitude;
            if (abLen2 > 1e-12f)
            {
                // infinite cylinder around ab, limited to the segment
                Vector3 ao = o - a;
                Vector3 dPerp = d - ab * (Vector3.Dot(d, ab) / abLen2);
                Vector3 oPerp = ao - ab * (Vector3.Dot(ao, ab) / abLen2);
                float A = dPerp.sqrMagnitude, B = 2f * Vector3.Dot(dPerp, oPerp), C = oPerp.sqrMagnitude - R * R;
                float disc = B * B - 4f * A * C;
                if (A > 1e-12f && disc >= 0f)
                {
                    float t = (-B - (float)Math.Sqrt(disc)) / (2f * A);
                    if (t >= 0f)
                    {
                        float s = Vector3.Dot(o + d * t - a, ab) / abLen2;
                        if (s >= 0f && s <= 1f) { best = t; bestAxis = a + ab * s; }
                    }
                }
            }
            foreach (var cap in new[] { a, b })
            {
                Vector3 oc = o - cap;
                float bb = Vector3.Dot(oc, d), cc = oc.sqrMagnitude - R * R, disc = bb * bb - cc;
                if (disc < 0f) continue;
                float t = -bb - (float)Math.Sqrt(disc);
                if (t >= 0f && t < best) { best = t; bestAxis = cap; }
            }
            if (best > maxDistance) return false;
            Vector3 n = (ray.GetPoint(best) - bestAxis).normalized;
            hit.distance = best; hit.normal = n; hit.point = bestAxis + n * r; hit.collider = owner;
            return true;
        }

        // Moller-Trumbore in the collider's local space; front faces only (normal = cross(v1-v0, v2-v0))
        internal static bool RayMesh(Collider owner, Ray ray, Vector3[] v, int[] tri, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Transform t = owner.transform;
            Matrix4x4 w2l = t.worldToLocalMatrix, l2w = t.localToWorldMatrix;
            Vector3 o = w2l.MultiplyPoint3x4(ray.origin), d = w2l.MultiplyVector(ray.direction);
            float best = float.PositiveInfinity;
            int bestTri = -1;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 v0 = v[tri[i]], e1 = v[tri[i + 1]] - v0, e2 = v[tri[i + 2]] - v0;
                Vector3 pv = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, pv);
                if (det < 1e-12f) continue;   // back face or parallel
                float inv = 1f / det;
                Vector3 tv = o - v0;
                float u = Vector3.Dot(tv, pv) * inv;
                if (u < 0f || u > 1f) continue;
                Vector3 qv = Vector3.Cross(tv, e1);
                float w = Vector3.Dot(d, qv) * inv;
                if (w < 0f || u + w > 1f) continue;
                float dist = Vector3.Dot(e2, qv) * inv;
                if (dist >= 0f && dist < best) { best = dist; bestTri = i; }
            }
            if (bestTri < 0 || best > maxDistance) return false;
            Vector3 a = v[tri[bestTri]], b = v[tri[bestTri + 1]], c = v[tri[bestTri + 2]];
            Vector3 n = Vector3.Cross(l2w.MultiplyPoint3x4(b) - l2w.MultiplyPoint3x4(a), l2w.MultiplyPoint3x4(c) - l2w.MultiplyPoint3x4(a)).normalized;
            hit.distance = best; hit.point = ray.GetPoint(best); hit.normal = n; hit.collider = owner;
            return true;
        }
    }
}
