// Stand-in for UnityEngine.Physics2D (the queries the game calls: overlaps, ray, circle and capsule
// casts), RaycastHit2D and ContactFilter2D, over the stand-in's physics world.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unity's RaycastHit2D also has fraction and rigidbody members and converts implicitly to
    /// bool, so `if (hit)` works there; this stub has none of these.
    /// </summary>
    public struct RaycastHit2D
    {
        public Collider2D collider { get; set; }
        public Vector2 point { get; set; }
        public Vector2 normal { get; set; }
        public Vector2 centroid { get; set; }
        public float distance { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    /// <summary>
    /// Unity's ContactFilter2D can also filter by depth and by normal angle; this stub keeps only
    /// the trigger and layer-mask settings, and Accepts checks just those two.
    /// </summary>
    public struct ContactFilter2D
    {
        public bool useTriggers;
        public bool useLayerMask;
        public LayerMask layerMask;

        public void SetLayerMask(LayerMask layerMask) { this.layerMask = layerMask; useLayerMask = true; }

        internal bool Accepts(Collider2D c)
            => (useTriggers || !c.isTrigger) && (!useLayerMask || (layerMask.value & (1 << c.gameObject.layer)) != 0);
    }

    public static partial class Physics2D
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

        public static Vector2 gravity { get; set; } = new Vector2(0f, -9.81f);
        /// <summary>Whether ray and shape casts starting inside a collider report it (distance 0).</summary>
        public static bool queriesStartInColliders { get; set; } = true;

        internal static void ResetSettings() { gravity = new Vector2(0f, -9.81f); queriesStartInColliders = true; }

        public static void SyncTransforms() => PhysicsWorld2D.SyncAll();

        static readonly List<Collider2D> found = new List<Collider2D>();

        /// <summary>
        /// Triggers are never filtered here, so every query hits trigger colliders. That matches
        /// Unity's default, but Unity lets Physics2D.queriesHitTriggers turn it off, and this stub
        /// has no such setting.
        /// </summary>
        static bool Pass(Collider2D c, int layerMask, float minDepth, float maxDepth)
            => (layerMask & (1 << c.gameObject.layer)) != 0 && c.shape.z >= minDepth && c.shape.z <= maxDepth;

        // ---------------- overlaps ----------------
        static List<Collider2D> OverlapShape(Shape s, int layerMask, float minDepth, float maxDepth)
        {
            var result = new List<Collider2D>();
            PhysicsWorld2D.Query(s.min, s.max, found);
            foreach (var c in found)
                if (Pass(c, layerMask, minDepth, maxDepth) && Geometry.Overlaps(s, c.shape)) result.Add(c);
            return result;
        }

        static List<Collider2D> Circle(Vector2 point, float radius, int layerMask, float minDepth, float maxDepth)
        {
            var s = new Shape();
            s.SetCircle(point, radius);
            return OverlapShape(s, layerMask, minDepth, maxDepth);
        }

        static int Fill<T>(List<T> list, T[] results)
        {
            int n = Math.Min(list.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = list[i];
            return n;
        }

        public static Collider2D OverlapCircle(Vector2 point, float radius, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            var list = Circle(point, radius, layerMask, minDepth, maxDepth);
            return list.Count > 0 ? list[0] : null;
        }

        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
            => Circle(point, radius, layerMask, minDepth, maxDepth).ToArray();

        public static int OverlapCircleNonAlloc(Vector2 point, float radius, Collider2D[] results, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
            => Fill(Circle(point, radius, layerMask, minDepth, maxDepth), results);

        static List<Collider2D> Point(Vector2 point, int layerMask, float minDepth, float maxDepth)
        {
            var result = new List<Collider2D>();
            PhysicsWorld2D.Query(point, point, found);
            foreach (var c in found)
                if (Pass(c, layerMask, minDepth, maxDepth) && Geometry.ContainsPoint(c.shape, point)) result.Add(c);
            return result;
        }

        public static Collider2D OverlapPoint(Vector2 point, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            var list = Point(point, layerMask, minDepth, maxDepth);
            return list.Count > 0 ? list[0] : null;
        }

        public static int OverlapPointNonAlloc(Vector2 point, Collider2D[] results, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
            => Fill(Point(point, layerMask, minDepth, maxDepth), results);

        // ---------------- casts ----------------
        /// <summary>
        /// Sweeps a shape (core points relative to origin, grown by castRadius) along direction and
        /// returns every collider met, nearest first.
        /// </summary>
        static List<RaycastHit2D> Cast(Vector2[] core, float castRadius, Vector2 origin, Vector2 direction, float distance, int layerMask, float minDepth, float maxDepth)
        {
            var hits = new List<RaycastHit2D>();
            Vector2 d = direction.normalized;
            if (d.sqrMagnitude == 0f) { d = Vector2.right; distance = 0f; }
            if (distance < 0f || float.IsNaN(distance)) distance = 0f;

            var cast = new Shape { n = core.Length, r = castRadius };
            for (int i = 0; i < core.Length; i++) cast.v[i] = origin + core[i];
            cast.Bound();
            Vector2 lo = cast.min - origin, hi = cast.max - origin;
            float reach = Math.Min(distance, PhysicsWorld2D.Reach(origin, Math.Max(hi.magnitude, lo.magnitude)));

            // candidates along the sweep, a few cells at a time
            const float piece = 8f;
            int pieces = Math.Max(1, Math.Min(4096, (int)Math.Ceiling(reach / piece)));
            for (int i = 0; i < pieces; i++)
            {
                Vector2 p0 = origin + d * (reach * i / pieces), p1 = origin + d * (reach * (i + 1) / pieces);
                PhysicsWorld2D.Query(Vector2.Min(p0, p1) + lo, Vector2.Max(p0, p1) + hi, found, i > 0);
            }

            bool ray = core.Length == 1 && core[0].sqrMagnitude == 0f && castRadius == 0f;
            bool round = core.Length == 1 && core[0].sqrMagnitude == 0f;
            var sum = new Shape();
            foreach (var c in found)
            {
                if (!Pass(c, layerMask, minDepth, maxDepth)) continue;
                Shape target = c.shape;
                if (!round) { Geometry.MinkowskiDifference(target, core, core.Length, sum); target = sum; }
                if (!Geometry.Ray(target, c.shape.r + castRadius, origin, d, distance, out float t, out Vector2 normal, out bool inside)) continue;
                if (inside && !queriesStartInColliders) continue;
                Vector2 centroid = origin + d * t;
                Vector2 point = centroid;
                if (!ray && !inside)
                {
                    var at = new Shape();
                    at.CopyFrom(cast);
                    at.Translate(d * t);
                    point = Geometry.ContactPoint(at, c.shape);
                }
                hits.Add(new RaycastHit2D { collider = c, point = point, normal = normal, centroid = centroid, distance = t });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        static readonly Vector2[] pointCore = { Vector2.zero };

        public static int RaycastNonAlloc(Vector2 origin, Vector2 direction, RaycastHit2D[] results, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
            => Fill(Cast(pointCore, 0f, origin, direction, distance, layerMask, minDepth, maxDepth), results);

        public static int CircleCastNonAlloc(Vector2 origin, float radius, Vector2 direction, RaycastHit2D[] results, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
            => Fill(Cast(pointCore, radius, origin, direction, distance, layerMask, minDepth, maxDepth), results);

        public static int CapsuleCastNonAlloc(Vector2 origin, Vector2 size, CapsuleDirection2D capsuleDirection, float angle, Vector2 direction, RaycastHit2D[] results, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            float a = angle * Mathf.Deg2Rad;
            Vector2 ux = new Vector2(Mathf.Cos(a), Mathf.Sin(a)), uy = new Vector2(-ux.y, ux.x);
            var capsule = new Shape();
            capsule.SetCapsule(Vector2.zero, ux, uy, size.x, size.y, capsuleDirection);
            var core = new Vector2[capsule.n];
            Array.Copy(capsule.v, core, capsule.n);
            return Fill(Cast(core, capsule.r, origin, direction, distance, layerMask, minDepth, maxDepth), results);
        }
    }
}
