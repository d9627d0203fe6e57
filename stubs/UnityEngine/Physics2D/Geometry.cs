// Stand-in for the shape maths inside Unity's 2D physics engine: every collider is a convex core
// (1 point = circle, 2 points = capsule, 3+ points = box) grown by a radius; overlap depth and
// normal, closest points, point tests and ray/shape casts against such shapes.
using System;

namespace UnityEngine
{
    /// <summary>A collider's world shape: convex core (counter-clockwise) plus radius, and its AABB.</summary>
    internal sealed class Shape
    {
        internal readonly Vector2[] v = new Vector2[8];
        internal int n;
        internal float r;
        internal float z;
        internal Vector2 min, max;

        internal Vector2 Center
        {
            get { Vector2 c = Vector2.zero; for (int i = 0; i < n; i++) c += v[i]; return n > 0 ? c / n : c; }
        }

        internal void Bound()
        {
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            for (int i = 0; i < n; i++)
            {
                x0 = Math.Min(x0, v[i].x); y0 = Math.Min(y0, v[i].y);
                x1 = Math.Max(x1, v[i].x); y1 = Math.Max(y1, v[i].y);
            }
            min = new Vector2(x0 - r, y0 - r);
            max = new Vector2(x1 + r, y1 + r);
        }

        internal void Translate(Vector2 d)
        {
            for (int i = 0; i < n; i++) v[i] += d;
            min += d; max += d;
        }

        internal void SetCircle(Vector2 c, float radius) { n = 1; v[0] = c; r = radius; Bound(); }

        /// <summary>Capsule of the given size and direction, rotated by angle degrees, centred at c.</summary>
        internal void SetCapsule(Vector2 c, Vector2 ux, Vector2 uy, float width, float height, CapsuleDirection2D dir)
        {
            // ux/uy: unit axes; width along ux, height along uy
            Vector2 along = dir == CapsuleDirection2D.Vertical ? uy : ux;
            float across = dir == CapsuleDirection2D.Vertical ? width : height;
            float length = dir == CapsuleDirection2D.Vertical ? height : width;
            r = Math.Abs(across) * 0.5f;
            float half = Math.Max(0f, Math.Abs(length) * 0.5f - r);
            if (half <= 0f) { n = 1; v[0] = c; }
            else { n = 2; v[0] = c - along * half; v[1] = c + along * half; }
            Bound();
        }

        internal void CopyFrom(Shape s)
        {
            n = s.n; r = s.r; z = s.z; min = s.min; max = s.max;
            Array.Copy(s.v, v, s.n);
        }
    }

    internal static class Geometry
    {
        const float Eps = 1e-9f;

        static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;
        static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        static Vector2 Unit(Vector2 a) { float m = (float)Math.Sqrt(a.x * a.x + a.y * a.y); return m > 1e-12f ? new Vector2(a.x / m, a.y / m) : new Vector2(0f, 0f); }

        /// <summary>Number of core edges: a point and a segment count as one (degenerate) edge.</summary>
        static int EdgeCount(Shape s) => s.n < 3 ? 1 : s.n;
        static void Edge(Shape s, int i, out Vector2 a, out Vector2 b)
        {
            if (s.n == 1) { a = b = s.v[0]; return; }
            a = s.v[i]; b = s.v[(i + 1) % s.n];
        }

        internal static Vector2 ClosestOnSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float l2 = Dot(ab, ab);
            if (l2 <= Eps) return a;
            float t = Mathf.Clamp01(Dot(p - a, ab) / l2);
            return a + ab * t;
        }

        /// <summary>Closest points of two segments; returns the squared distance.</summary>
        static float SegmentSegment(Vector2 p1, Vector2 q1, Vector2 p2, Vector2 q2, out Vector2 c1, out Vector2 c2)
        {
            Vector2 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Dot(d1, d1), e = Dot(d2, d2), f = Dot(d2, r);
            float s, t;
            if (a <= Eps && e <= Eps) { s = t = 0f; }
            else if (a <= Eps) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Dot(d1, r);
                if (e <= Eps) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Dot(d1, d2), denom = a * e - b * b;
                    s = denom > Eps ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s; c2 = p2 + d2 * t;
            Vector2 d = c1 - c2;
            return Dot(d, d);
        }

        /// <summary>Closest point of the core to p; inside tells whether p lies in a polygon core.</summary>
        internal static Vector2 ClosestOnCore(Shape s, Vector2 p, out bool inside)
        {
            inside = s.n >= 3;
            if (inside)
                for (int i = 0; i < s.n; i++)
                    if (Cross(s.v[(i + 1) % s.n] - s.v[i], p - s.v[i]) < 0f) { inside = false; break; }
            if (inside) return p;
            Vector2 best = s.v[0];
            float bestD = float.MaxValue;
            for (int i = 0, m = EdgeCount(s); i < m; i++)
            {
                Edge(s, i, out var a, out var b);
                var q = ClosestOnSegment(p, a, b);
                float d = Dot(p - q, p - q);
                if (d < bestD) { bestD = d; best = q; }
            }
            return best;
        }

        internal static bool ContainsPoint(Shape s, Vector2 p)
        {
            var q = ClosestOnCore(s, p, out bool inside);
            return inside || (s.r > 0f && Dot(p - q, p - q) <= s.r * s.r);
        }

        /// <summary>The point of the shape nearest to p (p itself when inside).</summary>
        internal static Vector2 ClosestPoint(Shape s, Vector2 p)
        {
            var q = ClosestOnCore(s, p, out bool inside);
            if (inside) return p;
            Vector2 d = p - q;
            float m = d.magnitude;
            if (m <= s.r) return p;
            return q + d * (s.r / m);
        }

        static void Project(Shape s, Vector2 axis, out float lo, out float hi)
        {
            lo = float.MaxValue; hi = float.MinValue;
            for (int i = 0; i < s.n; i++) { float d = Dot(s.v[i], axis); if (d < lo) lo = d; if (d > hi) hi = d; }
        }

        static bool TestAxis(Shape a, Shape b, Vector2 axis, ref float depth, ref Vector2 normal)
        {
            if (Dot(axis, axis) < 1e-12f) return true;
            Project(a, axis, out float a0, out float a1);
            Project(b, axis, out float b0, out float b1);
            float o1 = a1 - b0, o2 = b1 - a0;
            if (o1 <= 0f || o2 <= 0f) return false;
            if (o1 < depth) { depth = o1; normal = axis; }
            if (o2 < depth) { depth = o2; normal = -axis; }
            return true;
        }

        static bool AxesOf(Shape s, Shape a, Shape b, ref float depth, ref Vector2 normal)
        {
            if (s.n >= 3)
            {
                for (int i = 0; i < s.n; i++)
                {
                    Vector2 e = s.v[(i + 1) % s.n] - s.v[i];
                    if (!TestAxis(a, b, Unit(new Vector2(e.y, -e.x)), ref depth, ref normal)) return false;
                }
            }
            else if (s.n == 2)
            {
                Vector2 e = Unit(s.v[1] - s.v[0]);
                if (!TestAxis(a, b, new Vector2(e.y, -e.x), ref depth, ref normal)) return false;
                if (!TestAxis(a, b, e, ref depth, ref normal)) return false;
            }
            return true;
        }

        /// <summary>
        /// Overlap of a and b: returns the penetration depth (positive when they overlap) and the
        /// unit normal pointing from a to b; moving b by normal*depth separates them.
        /// </summary>
        internal static float Penetration(Shape a, Shape b, out Vector2 normal)
        {
            // cores overlapping: separating-axis test over the edge normals of both
            float depth = float.MaxValue;
            normal = new Vector2(0f, 1f);
            if (AxesOf(a, a, b, ref depth, ref normal) && AxesOf(b, a, b, ref depth, ref normal)
                && (a.n >= 3 || b.n >= 3 || TestAxis(a, b, Unit(b.Center - a.Center), ref depth, ref normal)))
            {
                if (depth == float.MaxValue) depth = 0f;
                return depth + a.r + b.r;
            }
            // cores apart: nearest pair of edges
            float dist = CoreDistance(a, b, out var pa, out var pb);
            if (dist > 1e-6f) normal = (pb - pa) / dist;
            else { var c = Unit(b.Center - a.Center); normal = Dot(c, c) > 0f ? c : new Vector2(0f, 1f); }
            return a.r + b.r - dist;
        }

        internal static float CoreDistance(Shape a, Shape b, out Vector2 pa, out Vector2 pb)
        {
            float best = float.MaxValue;
            pa = a.v[0]; pb = b.v[0];
            for (int i = 0, na = EdgeCount(a); i < na; i++)
            {
                Edge(a, i, out var a0, out var a1);
                for (int j = 0, nb = EdgeCount(b); j < nb; j++)
                {
                    Edge(b, j, out var b0, out var b1);
                    float d = SegmentSegment(a0, a1, b0, b1, out var c1, out var c2);
                    if (d < best) { best = d; pa = c1; pb = c2; }
                }
            }
            return (float)Math.Sqrt(best);
        }

        internal static bool Overlaps(Shape a, Shape b)
        {
            if (a.max.x <= b.min.x || b.max.x <= a.min.x || a.max.y <= b.min.y || b.max.y <= a.min.y) return false;
            return Penetration(a, b, out _) > 1e-5f;
        }

        /// <summary>The point on b's surface nearest to a (a's centre when the cores overlap).</summary>
        internal static Vector2 ContactPoint(Shape a, Shape b)
        {
            float dist = CoreDistance(a, b, out var pa, out var pb);
            if (dist <= 1e-6f) return pb;
            return pb + (pa - pb) * (Math.Min(b.r, dist) / dist);
        }

        /// <summary>Convex hull (counter-clockwise) of target ⊕ (−cast core), written into sum.</summary>
        internal static void MinkowskiDifference(Shape target, Vector2[] cast, int castCount, Shape sum)
        {
            var pts = new Vector2[target.n * castCount];
            int k = 0;
            for (int i = 0; i < target.n; i++) for (int j = 0; j < castCount; j++) pts[k++] = target.v[i] - cast[j];
            Array.Sort(pts, (p, q) => p.x != q.x ? p.x.CompareTo(q.x) : p.y.CompareTo(q.y));
            var hull = new Vector2[2 * k];
            int h = 0;
            for (int i = 0; i < k; i++)
            {
                while (h >= 2 && Cross(hull[h - 1] - hull[h - 2], pts[i] - hull[h - 2]) <= 1e-9f) h--;
                hull[h++] = pts[i];
            }
            for (int i = k - 2, lower = h + 1; i >= 0; i--)
            {
                while (h >= lower && Cross(hull[h - 1] - hull[h - 2], pts[i] - hull[h - 2]) <= 1e-9f) h--;
                hull[h++] = pts[i];
            }
            if (h > 1) h--; // last point repeats the first
            if (h == 2 && (hull[0] - hull[1]).sqrMagnitude < 1e-12f) h = 1;
            sum.n = Math.Min(h, sum.v.Length);
            Array.Copy(hull, sum.v, sum.n);
            sum.r = target.r; sum.z = target.z;
            sum.Bound();
        }

        /// <summary>
        /// Ray o + t·d (d unit, 0 ≤ t ≤ maxT) against core s grown by radius rr. startInside: o lies
        /// in the shape (t = 0). normal: the outward surface normal where the ray enters.
        /// </summary>
        internal static bool Ray(Shape s, float rr, Vector2 o, Vector2 d, float maxT, out float t, out Vector2 normal, out bool startInside)
        {
            t = float.PositiveInfinity; normal = -d; startInside = false;
            var q = ClosestOnCore(s, o, out bool inside);
            if (inside || (rr > 0f && Dot(o - q, o - q) <= rr * rr)) { t = 0f; startInside = true; return true; }
            if (rr <= 0f)
            {
                if (s.n < 3) return false;
                float tEnter = float.NegativeInfinity, tExit = float.PositiveInfinity;
                Vector2 nEnter = -d;
                for (int i = 0; i < s.n; i++)
                {
                    Vector2 e = s.v[(i + 1) % s.n] - s.v[i];
                    Vector2 nrm = Unit(new Vector2(e.y, -e.x));
                    if (!Slab(nrm, Dot(nrm, s.v[i]), o, d, ref tEnter, ref tExit, ref nEnter)) return false;
                }
                if (tEnter > tExit || tEnter < 0f) return false;
                t = tEnter; normal = nEnter;
            }
            else if (s.n == 1) RayCircle(s.v[0], rr, o, d, ref t, ref normal);
            else for (int i = 0, m = EdgeCount(s); i < m; i++) { Edge(s, i, out var a, out var b); RayCapsule(a, b, rr, o, d, ref t, ref normal); }
            return t <= maxT;
        }

        static bool Slab(Vector2 nrm, float c, Vector2 o, Vector2 d, ref float tEnter, ref float tExit, ref Vector2 nEnter)
        {
            float denom = Dot(nrm, d), dist = c - Dot(nrm, o);
            if (Math.Abs(denom) < 1e-12f) return dist >= 0f;
            float tt = dist / denom;
            if (denom < 0f) { if (tt > tEnter) { tEnter = tt; nEnter = nrm; } }
            else if (tt < tExit) tExit = tt;
            return true;
        }

        static void RayCircle(Vector2 c, float rr, Vector2 o, Vector2 d, ref float t, ref Vector2 normal)
        {
            Vector2 m = o - c;
            float b = Dot(m, d), cc = Dot(m, m) - rr * rr;
            if (cc > 0f && b > 0f) return;
            float disc = b * b - cc;
            if (disc < 0f) return;
            float tt = Math.Max(0f, -b - (float)Math.Sqrt(disc));
            if (tt < t) { t = tt; normal = Unit(o + d * tt - c); }
        }

        static void RayCapsule(Vector2 a, Vector2 b, float rr, Vector2 o, Vector2 d, ref float t, ref Vector2 normal)
        {
            RayCircle(a, rr, o, d, ref t, ref normal);
            RayCircle(b, rr, o, d, ref t, ref normal);
            Vector2 u = Unit(b - a);
            if (Dot(u, u) == 0f) return;
            Vector2 p = new Vector2(-u.y, u.x);
            float tEnter = float.NegativeInfinity, tExit = float.PositiveInfinity;
            Vector2 nEnter = -d;
            if (!Slab(p, Dot(p, a) + rr, o, d, ref tEnter, ref tExit, ref nEnter)) return;
            if (!Slab(-p, -Dot(p, a) + rr, o, d, ref tEnter, ref tExit, ref nEnter)) return;
            if (!Slab(u, Dot(u, b), o, d, ref tEnter, ref tExit, ref nEnter)) return;
            if (!Slab(-u, -Dot(u, a), o, d, ref tEnter, ref tExit, ref nEnter)) return;
            if (tEnter <= tExit && tEnter >= 0f && tEnter < t) { t = tEnter; normal = nEnter; }
        }
    }
}
