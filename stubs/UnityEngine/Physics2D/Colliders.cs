// Stand-in for UnityEngine.Collider2D and its shapes BoxCollider2D, CircleCollider2D and
// CapsuleCollider2D: local shape (offset, size, radius, direction) placed by the transform's
// position, rotation and lossy scale; registered with the physics world while active and enabled.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CapsuleDirection2D { Vertical = 0, Horizontal = 1 }

    public partial class Collider2D : Behaviour
    {
        [SerializeField] bool m_IsTrigger;
        [SerializeField] Vector2 m_Offset;
        [SerializeField] LayerMask m_ExcludeLayers;

        [NonSerialized] internal Shape shape;
        [NonSerialized] internal bool registered;
        [NonSerialized] internal Rigidbody2D body;
        [NonSerialized] internal int cx0, cy0, cx1, cy1;
        [NonSerialized] internal bool inBig, inGrid;
        [NonSerialized] internal int mark;

        public bool isTrigger { get => m_IsTrigger; set { m_IsTrigger = value; PhysicsWorld2D.Changed(this); } }
        public Vector2 offset { get => m_Offset; set { m_Offset = value; PhysicsWorld2D.Changed(this); } }
        /// <summary>Layers this collider makes no contacts with (queries ignore it).</summary>
        public LayerMask excludeLayers { get => m_ExcludeLayers; set => m_ExcludeLayers = value; }

        public Rigidbody2D attachedRigidbody => PhysicsWorld2D.FindBody(this);

        /// <summary>World-space bounding box of the shape (z from the transform).</summary>
        public Bounds bounds
        {
            get
            {
                var s = new Shape();
                BuildShape(s);
                Vector2 c = (s.min + s.max) * 0.5f, size = s.max - s.min;
                return new Bounds(new Vector3(c.x, c.y, s.z), new Vector3(size.x, size.y, 0f));
            }
        }

        public Vector2 ClosestPoint(Vector2 position)
        {
            var s = new Shape();
            BuildShape(s);
            return Geometry.ClosestPoint(s, position);
        }

        /// <summary>The colliders overlapping this one that pass the filter (this one excluded).</summary>
        public int OverlapCollider(ContactFilter2D contactFilter, List<Collider2D> results)
        {
            results.Clear();
            var s = new Shape();
            BuildShape(s);
            foreach (var c in PhysicsWorld2D.Candidates(s.min, s.max))
                if (c != this && contactFilter.Accepts(c) && Geometry.Overlaps(s, c.shape)) results.Add(c);
            return results.Count;
        }

        /// <summary>World placement of the local shape: origin and the world images of the local x and y axes.</summary>
        internal void BuildShape(Shape s)
        {
            var t = transform;
            Vector3 o3 = t.TransformPoint(Vector3.zero);
            Vector2 o = o3;
            Vector2 ax = (Vector2)t.TransformPoint(Vector3.right) - o;
            Vector2 ay = (Vector2)t.TransformPoint(Vector3.up) - o;
            s.z = o3.z;
            BuildLocal(s, o, ax, ay);
        }

        internal virtual void BuildLocal(Shape s, Vector2 o, Vector2 ax, Vector2 ay) => s.SetCircle(o + ax * m_Offset.x + ay * m_Offset.y, 0f);

        internal override void OnHierarchyActivate()
        {
            if (enabled && !destroyed && go != null && go.activeInHierarchy) PhysicsWorld2D.Register(this);
        }
        internal override void OnHierarchyDeactivate() => PhysicsWorld2D.Unregister(this);
        internal override void DestroyFromObject()
        {
            PhysicsWorld2D.Unregister(this);
            base.DestroyFromObject();
        }
    }

    public partial class BoxCollider2D : Collider2D
    {
        [SerializeField] Vector2 m_Size = Vector2.one;

        public Vector2 size { get => m_Size; set { m_Size = value; PhysicsWorld2D.Changed(this); } }

        internal override void BuildLocal(Shape s, Vector2 o, Vector2 ax, Vector2 ay)
        {
            Vector2 c = o + ax * offset.x + ay * offset.y, hx = ax * (Math.Abs(m_Size.x) * 0.5f), hy = ay * (Math.Abs(m_Size.y) * 0.5f);
            s.n = 4; s.r = 0f;
            // counter-clockwise unless the scale mirrors the box
            bool ccw = ax.x * ay.y - ax.y * ay.x >= 0f;
            s.v[0] = c - hx - hy;
            s.v[ccw ? 1 : 3] = c + hx - hy;
            s.v[2] = c + hx + hy;
            s.v[ccw ? 3 : 1] = c - hx + hy;
            s.Bound();
        }
    }

    public partial class CircleCollider2D : Collider2D
    {
        [SerializeField] float m_Radius = 0.5f;

        public float radius { get => m_Radius; set { m_Radius = value; PhysicsWorld2D.Changed(this); } }

        internal override void BuildLocal(Shape s, Vector2 o, Vector2 ax, Vector2 ay)
            => s.SetCircle(o + ax * offset.x + ay * offset.y, m_Radius * Math.Max(ax.magnitude, ay.magnitude));
    }

    public partial class CapsuleCollider2D : Collider2D
    {
        [SerializeField] Vector2 m_Size = new Vector2(0.5f, 1f);
        [SerializeField] CapsuleDirection2D m_Direction;

        public Vector2 size { get => m_Size; set { m_Size = value; PhysicsWorld2D.Changed(this); } }
        public CapsuleDirection2D direction { get => m_Direction; set { m_Direction = value; PhysicsWorld2D.Changed(this); } }

        internal override void BuildLocal(Shape s, Vector2 o, Vector2 ax, Vector2 ay)
        {
            float sx = ax.magnitude, sy = ay.magnitude;
            Vector2 ux = sx > 0f ? ax / sx : Vector2.right, uy = sy > 0f ? ay / sy : Vector2.up;
            s.SetCapsule(o + ax * offset.x + ay * offset.y, ux, uy, m_Size.x * sx, m_Size.y * sy, m_Direction);
        }
    }
}
