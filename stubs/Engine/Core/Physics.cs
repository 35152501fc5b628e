// Stand-in for the Unity engine (not the engine): scene queries (raycasts, overlaps, sphere casts)
// against the colliders in the scene. There is no simulation: Rigidbody only holds values.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public struct LayerMask
    {
        static readonly string[] names = new string[32];

        static LayerMask()
        {
            names[0] = "Default"; names[1] = "TransparentFX"; names[2] = "Ignore Raycast"; names[4] = "Water"; names[5] = "UI";
        }

        int mask;

        public int value { get => mask; set => mask = value; }

        public static implicit operator int(LayerMask m) => m.mask;
        public static implicit operator LayerMask(int v) => new LayerMask { mask = v };

        /// <summary>Stand-in extension: names a layer (the game's project settings define its layers).</summary>
        public static void SetLayerName(int layer, string name) => names[layer] = name;

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";

        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < 32; i++) if (names[i] != null && names[i] == layerName) return i;
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            if (layerNames == null) return 0;
            foreach (var n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) m |= 1 << l;
            }
            return m;
        }
    }

    public class Rigidbody : Component
    {
        Vector3 velocityV;

        /// <summary>
        /// Setting position writes the Transform at once here, while in Unity setting
        /// Rigidbody.position moves the body and the Transform follows only after the next physics
        /// step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 velocity { get => velocityV; set => velocityV = value; }
        public Vector3 linearVelocity { get => velocityV; set => velocityV = value; }
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        public static bool queriesHitTriggers { get; set; } = true;

        static readonly List<Collider> colliders = new List<Collider>();
        static bool dirty;

        internal static void Add(Collider c) => colliders.Add(c);
        internal static void Removed() => dirty = true;

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            if (dirty) { colliders.RemoveAll(c => c.destroyed); dirty = false; }
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            for (int i = 0; i < colliders.Count; i++)
            {
                var c = colliders[i];
                if (c.destroyed || !c.enabled || c.go == null || !c.go.Live) continue;
                if ((layerMask & (1 << c.go.layer)) == 0) continue;
                if (c.isTrigger && !triggers) continue;
                yield return c;
            }
        }

        // ---- rays ----

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool any = false;
            if (ray.direction == Vector3.zero) return false;
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (!c.Raycast(ray, out var h, maxDistance) || h.distance > maxDistance) continue;
                if (!any || h.distance < hitInfo.distance) { h.collider = c; hitInfo = h; any = true; }
            }
            return any;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            if (ray.direction == Vector3.zero) return hits.ToArray();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
                if (c.Raycast(ray, out var h, maxDistance) && h.distance <= maxDistance) { h.collider = c; hits.Add(h); }
            return hits.ToArray();
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool any = false;
            if (direction == Vector3.zero) return false;
            var ray = new Ray(origin, direction);
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (!c.SweepSphere(ray, radius, maxDistance, out var h) || h.distance > maxDistance) continue;
                if (!any || h.distance < hitInfo.distance) { h.collider = c; hitInfo = h; any = true; }
            }
            return any;
        }

        // ---- overlaps ----
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(new Shape.Sphere(position, radius), layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Overlap(new Shape.Sphere(position, radius), layerMask, queryTriggerInteraction), results);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(new Shape.Sphere(position, radius), layerMask, queryTriggerInteraction).Count > 0;

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(new Shape.Box(center, halfExtents, orientation), layerMask, queryTriggerInteraction).ToArray();

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(new Shape.Capsule(point0, point1, radius), layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Overlap(new Shape.Capsule(point0, point1, radius), layerMask, queryTriggerInteraction), results);

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(new Shape.Capsule(start, end, radius), layerMask, queryTriggerInteraction).Count > 0;

        /// <summary>
        /// IgnoreCollision has an empty body in this stub, while in Unity it makes the physics
        /// engine skip contacts between the two colliders until it is called again with ignore set
        /// to false.
        /// </summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true) { }

        /// <summary>
        /// SyncTransforms has an empty body in this stub, while Unity pushes pending Transform
        /// changes into the physics engine here so that later queries see them.
        /// </summary>
        public static void SyncTransforms() { }

        static int Fill(List<Collider> found, Collider[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        static List<Collider> Overlap(Shape shape, int layerMask, QueryTriggerInteraction q)
        {
            var list = new List<Collider>();
            Bounds qb = shape.Bounds;
            foreach (var c in Candidates(layerMask, q))
                if (c.bounds.Intersects(qb) && Touches(c, shape)) list.Add(c);
            return list;
        }

        // Alternating projections between two convex sets: converges to a closest pair, which is
        // a common point when they overlap.
        static bool Touches(Collider c, Shape shape)
        {
            Vector3 p = shape.Center;
            for (int i = 0; i < 24; i++)
            {
                Vector3 q = c.ClosestPoint(p);
                Vector3 back = shape.ClosestPoint(q);
                if ((back - q).sqrMagnitude < 1e-8f) return true;
                if ((back - p).sqrMagnitude < 1e-10f) return false;
                p = back;
            }
            return false;
        }

        // Query volumes for the overlap tests.
        abstract class Shape
        {
            public abstract Vector3 Center { get; }
            public abstract Bounds Bounds { get; }
            public abstract Vector3 ClosestPoint(Vector3 p);

            public sealed class Sphere : Shape
            {
                readonly Vector3 c; readonly float r;
                public Sphere(Vector3 c, float r) { this.c = c; this.r = Math.Max(0f, r); }
                public override Vector3 Center => c;
                public override Bounds Bounds => new Bounds(c, Vector3.one * (2f * r));
                public override Vector3 ClosestPoint(Vector3 p) => Geometry.ClosestOnSphere(c, r, p);
            }

            public sealed class Box : Shape
            {
                readonly Vector3 c, h; readonly Quaternion q;
                public Box(Vector3 c, Vector3 half, Quaternion q) { this.c = c; h = half; this.q = q; }
                public override Vector3 Center => c;
                public override Bounds Bounds => Geometry.OrientedBounds(c, h, q);
                public override Vector3 ClosestPoint(Vector3 p)
                {
                    Vector3 l = Quaternion.Inverse(q) * (p - c);
                    l = Vector3.Min(Vector3.Max(l, -h), h);
                    return c + q * l;
                }
            }

            public sealed class Capsule : Shape
            {
                readonly Vector3 a, b; readonly float r;
                public Capsule(Vector3 a, Vector3 b, float r) { this.a = a; this.b = b; this.r = Math.Max(0f, r); }
                public override Vector3 Center => (a + b) * 0.5f;
                public override Bounds Bounds
                {
                    get
                    {
                        var bb = new Bounds(a, Vector3.one * (2f * r));
                        bb.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
                        return bb;
                    }
                }
                public override Vector3 ClosestPoint(Vector3 p) => Geometry.ClosestOnSphere(Geometry.ClosestOnSegment(a, b, p), r, p);
            }
        }

        // Slab test against an axis-aligned box; hits only from outside.
        internal static bool RayBox(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float t, out Vector3 normal)
        {
            float tNear = float.NegativeInfinity, tFar = float.PositiveInfinity;
            normal = Vector3.zero;
            Vector3 nNear = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) { t = 0f; return false; }
                    continue;
                }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                float sign = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); sign = 1f; }
                if (t1 > tNear)
                {
                    tNear = t1;
                    nNear = Vector3.zero; nNear[i] = sign;
                }
                if (t2 < tFar) tFar = t2;
                if (tNear > tFar) { t = 0f; return false; }
            }
            if (tNear < 0f || float.IsNegativeInfinity(tNear)) { t = 0f; return false; }
            t = tNear;
            normal = nNear;
            return true;
        }
    }
}
