// Stand-in for UnityEngine.Rigidbody2D (with RigidbodyType2D and ForceMode2D): a body moved by
// the physics world in the fixed step; its pose is its transform's.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps a 2D body's type, mass, drag, gravity scale and velocities, with its position held on
    /// the transform; AddForce on a Dynamic body adds impulse/mass to velocity or sums a force, and
    /// the body registers with PhysicsWorld2D on activation and unregisters on deactivation or
    /// destruction.
    /// </summary>
    public enum RigidbodyType2D { Dynamic = 0, Kinematic = 1, Static = 2 }
    public enum ForceMode2D { Force = 0, Impulse = 1 }

    public sealed partial class Rigidbody2D : Component
    {
        [SerializeField] RigidbodyType2D m_BodyType;
        [SerializeField] float m_Mass = 1f;
        [SerializeField] float m_LinearDrag;
        [SerializeField] float m_GravityScale = 1f;

        [NonSerialized] Vector2 m_Velocity;
        [NonSerialized] float m_AngularVelocity;
        [NonSerialized] internal Vector2 force;
        [NonSerialized] internal bool registered;
        [NonSerialized] internal readonly List<Collider2D> colliders = new List<Collider2D>();

        public RigidbodyType2D bodyType
        {
            get => m_BodyType;
            set
            {
                m_BodyType = value;
                if (value == RigidbodyType2D.Static) { m_Velocity = Vector2.zero; m_AngularVelocity = 0f; }
                force = Vector2.zero;
                PhysicsWorld2D.MarkDirty();
            }
        }
        public bool isKinematic
        {
            get => m_BodyType == RigidbodyType2D.Kinematic;
            set => bodyType = value ? RigidbodyType2D.Kinematic : RigidbodyType2D.Dynamic;
        }
        public Vector2 velocity
        {
            get => m_Velocity;
            set { if (m_BodyType != RigidbodyType2D.Static) m_Velocity = value; }
        }
        /// <summary>Degrees per second about z.</summary>
        public float angularVelocity
        {
            get => m_AngularVelocity;
            set { if (m_BodyType != RigidbodyType2D.Static) m_AngularVelocity = value; }
        }
        public float drag { get => m_LinearDrag; set => m_LinearDrag = Math.Max(0f, value); }
        public float mass { get => m_Mass; set => m_Mass = Math.Max(0.0001f, value); }
        public float gravityScale { get => m_GravityScale; set => m_GravityScale = value; }

        public Vector2 position
        {
            get => transform.position;
            set
            {
                var p = transform.position;
                transform.position = new Vector3(value.x, value.y, p.z);
                PhysicsWorld2D.MarkDirty();
            }
        }

        public void AddForce(Vector2 force, ForceMode2D mode = ForceMode2D.Force)
        {
            if (m_BodyType != RigidbodyType2D.Dynamic) return;
            if (mode == ForceMode2D.Impulse) m_Velocity += force / m_Mass;
            else this.force += force;
        }

        internal override void OnHierarchyActivate() => PhysicsWorld2D.Register(this);
        internal override void OnHierarchyDeactivate() => PhysicsWorld2D.Unregister(this);
        internal override void DestroyFromObject()
        {
            PhysicsWorld2D.Unregister(this);
            base.DestroyFromObject();
        }
    }
}
