// Stand-in for the engine's physics queries: colliders found by their geometry (box, sphere, capsule; a mesh collider by its mesh bounds), no simulation.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public struct LayerMask
    {
        // The built-in layers; any other name gets the next free layer the first time it is asked for.
        private static readonly List<string> Names = new() { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };
        private int mask;
        public int value { get => mask; set => mask = value; }
        public static implicit operator int(LayerMask m) => m.mask;
        public static implicit operator LayerMask(int v) => new() { mask = v };
        /// <summary>
        /// A name not yet in the list is appended and gets a new index instead of -1, unlike Unity,
        /// which returns -1 for a layer not defined in the project. As the list starts with six
        /// entries, the first such name gets 6.
        /// </summary>
        public static int NameToLayer(string name)
        {
            if (string.IsNullOrEmpty(name)) return -1;
            int i = Names.IndexOf(name);
            if (i >= 0) return i;
            if (Names.Count >= 32) return -1;
            Names.Add(name);
            return Names.Count - 1;
        }
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2, DefaultRaycastLayers = ~IgnoreRaycastLayer, AllLayers = -1;
        public static bool queriesHitTriggers = true;

        // Live enabled colliders on active objects matching the mask and trigger rule.
        private static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
                if (c.enabled && c.gameObject.activeInHierarchy && (triggers || !c.isTrigger) && (mask & (1 << c.gameObject.layer)) != 0)
                    yield return c;
        }

        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return hits;
            foreach (Collider c in Candidates(mask, q))
                if (c.Shape.Raycast(origin, dir, out float t, out Vector3 n) && t <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + dir * t, normal = n, distance = t, collider = c });
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        /// <summary>
        /// The hits come sorted nearest first because Cast sorts them, whereas Unity returns
        /// RaycastAll hits in no guaranteed order.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        /// <summary>
        /// When results is shorter than the hit list, this keeps the nearest hits in distance
        /// order, whereas Unity fills the buffer in no guaranteed order.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, n);
            return n;
        }

        private static Collider[] Overlap(ColliderShape query, int mask, QueryTriggerInteraction q) =>
            Candidates(mask, q).Where(c => c.Shape.Intersects(query)).ToArray();

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(ColliderShape.Capsule(position, position, radius), layerMask, queryTriggerInteraction);

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(ColliderShape.Capsule(point0, point1, radius), layerMask, queryTriggerInteraction);

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(ColliderShape.Box(center, orientation, halfExtents), layerMask, queryTriggerInteraction);
    }

    // World-space geometry of a collider or query: an oriented box, or a capsule (a sphere when a == b).
    internal struct ColliderShape
    {
        private bool box;
        private Vector3 c, h, a, b;
        private Quaternion rot;
        private float r;

        public static ColliderShape Box(Vector3 center, Quaternion rotation, Vector3 half) =>
            new() { box = true, c = center, rot = rotation, h = new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z)) };
        public static ColliderShape Capsule(Vector3 a, Vector3 b, float radius) => new() { a = a, b = b, r = Math.Abs(radius) };

        private Vector3 Axis(int i) => rot * (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);
        private static float Get(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

        public Bounds Bounds
        {
            get
            {
                if (!box) return new Bounds((a + b) * 0.5f, Vector3.Max(a - b, b - a) + Vector3.one * (2f * r));
                Vector3 e = Vector3.zero;
                for (int i = 0; i < 3; i++) { Vector3 ax = Axis(i) * Get(h, i); e += new Vector3(Math.Abs(ax.x), Math.Abs(ax.y), Math.Abs(ax.z)); }
                return new Bounds(c, e * 2f);
            }
        }

        private static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len2 = Vector3.Dot(ab, ab);
            return len2 < 1e-12f ? a : a + ab * Math.Clamp(Vector3.Dot(p - a, ab) / len2, 0f, 1f);
        }

        // The point itself when inside, otherwise the nearest point on the surface.
        public Vector3 ClosestPoint(Vector3 p)
        {
            if (box)
            {
                Vector3 l = Quaternion.Inverse(rot) * (p - c);
                l = new Vector3(Math.Clamp(l.x, -h.x, h.x), Math.Clamp(l.y, -h.y, h.y), Math.Clamp(l.z, -h.z, h.z));
                return c + rot * l;
            }
            Vector3 q = OnSegment(a, b, p), v = p - q;
            float d = v.magnitude;
            return d <= r ? p : q + v * (r / d);
        }

        private float Distance(Vector3 p) => (ClosestPoint(p) - p).magnitude;

        // Distance from a point to a convex shape is convex along a segment, so a ternary search finds its minimum.
        private float SegmentDistance(Vector3 p0, Vector3 p1)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40 && hi - lo > 1e-5f; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (Distance(Vector3.LerpUnclamped(p0, p1, m1)) <= Distance(Vector3.LerpUnclamped(p0, p1, m2))) hi = m2; else lo = m1;
            }
            return Math.Min(Distance(Vector3.LerpUnclamped(p0, p1, (lo + hi) * 0.5f)), Math.Min(Distance(p0), Distance(p1)));
        }

        public bool Intersects(ColliderShape o)
        {
            if (!box) return o.SegmentDistance(a, b) <= r + 1e-5f;
            if (!o.box) return SegmentDistance(o.a, o.b) <= o.r + 1e-5f;
            // Separating axis test of two oriented boxes.
            var axes = new List<Vector3>();
            for (int i = 0; i < 3; i++) { axes.Add(Axis(i)); axes.Add(o.Axis(i)); }
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) axes.Add(Vector3.Cross(Axis(i), o.Axis(j)));
            Vector3 between = o.c - c;
            foreach (Vector3 l in axes)
            {
                if (l.sqrMagnitude < 1e-8f) continue;
                float ra = 0f, rb = 0f;
                for (int i = 0; i < 3; i++) { ra += Get(h, i) * Math.Abs(Vector3.Dot(Axis(i), l)); rb += Get(o.h, i) * Math.Abs(Vector3.Dot(o.Axis(i), l)); }
                if (Math.Abs(Vector3.Dot(between, l)) > ra + rb + 1e-5f) return false;
            }
            return true;
        }

        // A ray starting inside the shape does not hit it.
        public bool Raycast(Vector3 origin, Vector3 dir, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.zero;
            if (box)
            {
                Quaternion inv = Quaternion.Inverse(rot);
                Vector3 o = inv * (origin - c), d = inv * dir;
                float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
                int axis = -1; float sign = 0f;
                for (int i = 0; i < 3; i++)
                {
                    float oi = Get(o, i), di = Get(d, i), hi = Get(h, i);
                    if (Math.Abs(di) < 1e-9f) { if (Math.Abs(oi) > hi) return false; continue; }
                    float t1 = (-hi - oi) / di, t2 = (hi - oi) / di, s = -1f;
                    if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                    if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                    tmax = Math.Min(tmax, t2);
                    if (tmin > tmax) return false;
                }
                if (axis < 0 || tmin < 0f) return false;
                t = tmin;
                normal = Axis(axis) * sign;
                return true;
            }
            if (Distance(origin) <= 0f) return false;
            float best = float.PositiveInfinity;
            Sphere(origin, dir, a, r, ref best);
            Sphere(origin, dir, b, r, ref best);
            Vector3 ab = b - a;
            float len = ab.magnitude;
            if (len > 1e-6f)
            {
                Vector3 u = ab / len, m = origin - a;
                Vector3 dp = dir - u * Vector3.Dot(dir, u), mp = m - u * Vector3.Dot(m, u);
                float qa = Vector3.Dot(dp, dp), qb = Vector3.Dot(mp, dp), qc = Vector3.Dot(mp, mp) - r * r, disc = qb * qb - qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float tc = (-qb - MathF.Sqrt(disc)) / qa, s = Vector3.Dot(m + dir * tc, u);
                    if (tc >= 0f && s >= 0f && s <= len && tc < best) best = tc;
                }
            }
            if (float.IsPositiveInfinity(best)) return false;
            t = best;
            Vector3 p = origin + dir * t;
            normal = (p - OnSegment(a, b, p)).normalized;
            return true;
        }

        private static void Sphere(Vector3 o, Vector3 d, Vector3 center, float radius, ref float best)
        {
            Vector3 m = o - center;
            float qb = Vector3.Dot(m, d), qc = Vector3.Dot(m, m) - radius * radius, disc = qb * qb - qc;
            if (disc < 0f) return;
            float t = -qb - MathF.Sqrt(disc);
            if (t >= 0f && t < best) best = t;
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        internal abstract ColliderShape Shape { get; }
        public Bounds bounds => Shape.Bounds;
        public Vector3 ClosestPoint(Vector3 position) => Shape.ClosestPoint(position);

        internal ColliderShape WorldBox(Vector3 localCenter, Vector3 localSize) =>
            ColliderShape.Box(transform.TransformPoint(localCenter), transform.rotation, Vector3.Scale(localSize, transform.lossyScale) * 0.5f);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override ColliderShape Shape => WorldBox(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override ColliderShape Shape
        {
            get
            {
                Vector3 s = transform.lossyScale, p = transform.TransformPoint(center);
                return ColliderShape.Capsule(p, p, radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))));
            }
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override ColliderShape Shape
        {
            get
            {
                Vector3 s = transform.lossyScale, axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
                float along = Math.Abs(direction == 0 ? s.x : direction == 2 ? s.z : s.y);
                float across = direction == 0 ? Math.Max(Math.Abs(s.y), Math.Abs(s.z))
                    : direction == 2 ? Math.Max(Math.Abs(s.x), Math.Abs(s.y)) : Math.Max(Math.Abs(s.x), Math.Abs(s.z));
                float r = radius * across, half = Math.Max(0f, height * along * 0.5f - r);
                Vector3 p = transform.TransformPoint(center), w = transform.rotation * axis * half;
                return ColliderShape.Capsule(p - w, p + w, r);
            }
        }
    }

    public class MeshCollider : Collider
    {
        private Mesh mesh;
        public Mesh sharedMesh { get => mesh ?? GetComponent<MeshFilter>()?.sharedMesh; set => mesh = value; }
        internal override ColliderShape Shape
        {
            // With no mesh, the default bounds give a zero-size box at the transform's position,
            // and queries can still touch it. In Unity, a mesh collider without a mesh collides
            // with nothing.
            get { Bounds b = sharedMesh != null ? sharedMesh.bounds : default; return WorldBox(b.center, b.size); }
        }
    }

    // Keeps its settings; nothing is simulated. Its pose is its transform's.
    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public LayerMask includeLayers { get; set; }
        public LayerMask excludeLayers { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }
}
