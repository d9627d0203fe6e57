// Stand-in for UnityEngine.Camera: Camera.main, projection settings, and the screen/viewport/world
// conversions computed for real from the transform, the orthographic size or field of view, and
// the screen (or target texture) size. Nothing is rendered.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Camera
    {
        static readonly List<Camera> all = new List<Camera>();
        [NonSerialized] bool registered;
        [NonSerialized] float? aspectOverride;

        [SerializeField] bool m_Orthographic;
        [SerializeField] float m_OrthographicSize = 5f;
        [SerializeField] float m_FieldOfView = 60f;
        [SerializeField] RenderTexture m_TargetTexture;

        /// <summary>The first enabled camera, on an active object, tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (var c in all) if (!c.destroyed && c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        internal override void OnAdded() { if (!registered) { registered = true; all.Add(this); } }
        internal override void DestroyFromObject() { all.Remove(this); base.DestroyFromObject(); }
        internal static void ResetAll() => all.Clear();

        public bool orthographic { get => m_Orthographic; set => m_Orthographic = value; }
        public float orthographicSize { get => m_OrthographicSize; set => m_OrthographicSize = value; }
        public RenderTexture targetTexture { get => m_TargetTexture; set => m_TargetTexture = value; }
        public int pixelWidth => m_TargetTexture != null ? m_TargetTexture.width : Screen.width;
        public int pixelHeight => m_TargetTexture != null ? m_TargetTexture.height : Screen.height;
        /// <summary>Width over height of what it renders to, unless set.</summary>
        public float aspect { get => aspectOverride ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); set => aspectOverride = value; }

        // camera space: x right, y up, z forward (distance in front of the camera)
        Vector3 ToCamera(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);
        Vector3 FromCamera(Vector3 local) => transform.position + transform.rotation * local;
        float HalfHeightAt(float z) => m_Orthographic ? m_OrthographicSize : Mathf.Tan(m_FieldOfView * 0.5f * Mathf.Deg2Rad) * z;

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var c = ToCamera(position);
            float hh = HalfHeightAt(c.z), hw = hh * aspect;
            if (hh == 0f) return new Vector3(0.5f, 0.5f, c.z);
            return new Vector3(c.x / (2f * hw) + 0.5f, c.y / (2f * hh) + 0.5f, c.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float hh = HalfHeightAt(position.z), hw = hh * aspect;
            return FromCamera(new Vector3((position.x - 0.5f) * 2f * hw, (position.y - 0.5f) * 2f * hh, position.z));
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
        public Vector3 ScreenToWorldPoint(Vector3 position)
            => ViewportToWorldPoint(new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z));
    }
}
