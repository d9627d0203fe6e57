// Stand-in for UnityEngine.Canvas, CanvasGroup, RenderMode and RectTransformUtility (UIModule). A
// root screen-space canvas drives its RectTransform to the screen: in overlay mode (and camera mode
// without a converting camera) world units are screen pixels; in camera mode it is placed at
// planeDistance in front of the camera, covering its view.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        [SerializeField] RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        [SerializeField] Camera m_Camera;
        [SerializeField] float m_PlaneDistance = 100f;
        [SerializeField] float m_ScaleFactor = 1f;
        [SerializeField] float m_ReferencePixelsPerUnit = 100f;
        [SerializeField] bool m_OverrideSorting;
        [SerializeField] int m_SortingOrder;
        [SerializeField] int m_SortingLayerID;

        public RenderMode renderMode { get => m_RenderMode; set { m_RenderMode = value; DriveRoot(); } }
        public Camera worldCamera { get => m_Camera; set { m_Camera = value; DriveRoot(); } }
        public float planeDistance { get => m_PlaneDistance; set { m_PlaneDistance = value; DriveRoot(); } }
        public float scaleFactor { get => m_ScaleFactor; set { m_ScaleFactor = value > 0f ? value : 1f; DriveRoot(); } }
        public float referencePixelsPerUnit { get => m_ReferencePixelsPerUnit; set => m_ReferencePixelsPerUnit = value; }
        public bool overrideSorting { get => m_OverrideSorting; set => m_OverrideSorting = value; }
        public int sortingOrder { get => isRootCanvas || m_OverrideSorting ? m_SortingOrder : rootCanvas.sortingOrder; set => m_SortingOrder = value; }
        public int sortingLayerID { get => m_SortingLayerID; set => m_SortingLayerID = value; }

        Canvas ParentCanvas()
        {
            for (Transform t = transform.parent; t != null; t = t.parent)
            {
                var c = t.GetComponent<Canvas>();
                if (c != null && c.isActiveAndEnabled) return c;
            }
            return null;
        }
        public bool isRootCanvas => ParentCanvas() == null;
        public Canvas rootCanvas { get { Canvas c = this, p; while ((p = c.ParentCanvas()) != null) c = p; return c; } }

        /// <summary>Screen-space canvases that compute world to screen through their camera.</summary>
        internal bool UsesCamera => m_RenderMode == RenderMode.ScreenSpaceCamera && UIBridge.Converts(m_Camera);
        /// <summary>The camera events on this canvas are seen through (null: world = screen pixels).</summary>
        internal Camera EventCamera
        {
            get
            {
                var root = rootCanvas;
                if (root.m_RenderMode == RenderMode.ScreenSpaceOverlay) return null;
                if (root.m_RenderMode == RenderMode.ScreenSpaceCamera) return root.UsesCamera ? root.m_Camera : null;
                return root.m_Camera;
            }
        }

        /// <summary>Sizes and places a root screen-space canvas as Unity does each frame.</summary>
        internal void DriveRoot()
        {
            if (go == null || m_RenderMode == RenderMode.WorldSpace || !isRootCanvas) return;
            var rt = (RectTransform)transform;
            float w = UIBridge.ScreenWidth, h = UIBridge.ScreenHeight;
            Vector2 size = new Vector2(w / m_ScaleFactor, h / m_ScaleFactor);
            if (rt.anchorMin != Vector2.zero) rt.anchorMin = Vector2.zero;
            if (rt.anchorMax != Vector2.zero) rt.anchorMax = Vector2.zero;
            if (rt.pivot != new Vector2(0.5f, 0.5f)) rt.pivot = new Vector2(0.5f, 0.5f);
            if (rt.sizeDelta != size) rt.sizeDelta = size;
            rt.rotation = Quaternion.identity;
            if (UsesCamera)
            {
                Vector3 bl = UIBridge.ScreenToWorld(m_Camera, new Vector3(0f, 0f, m_PlaneDistance));
                Vector3 tr = UIBridge.ScreenToWorld(m_Camera, new Vector3(w, h, m_PlaneDistance));
                float s = size.x != 0f ? (tr.x - bl.x) / size.x : 1f;
                rt.localScale = new Vector3(s, s, s);
                rt.position = UIBridge.ScreenToWorld(m_Camera, new Vector3(w * 0.5f, h * 0.5f, m_PlaneDistance));
            }
            else
            {
                rt.localScale = new Vector3(m_ScaleFactor, m_ScaleFactor, m_ScaleFactor);
                rt.position = new Vector3(w * 0.5f, h * 0.5f, 0f);
            }
        }

        internal override void OnAdded() { if (!(transform is RectTransform)) go.AddComponent<RectTransform>(); DriveRoot(); }
        internal override void OnHierarchyActivate() => DriveRoot();

        /// <summary>
        /// This only re-sizes and re-places root canvases; Unity's ForceUpdateCanvases also runs
        /// the pending canvas updates, such as layout and graphic rebuilds.
        /// </summary>
        public static void ForceUpdateCanvases()
        {
            foreach (var c in FindObjectsOfType<Canvas>()) c.DriveRoot();
        }
    }

    public sealed class CanvasGroup : Behaviour, ICanvasRaycastFilter
    {
        [SerializeField] float m_Alpha = 1f;
        [SerializeField] bool m_Interactable = true;
        [SerializeField] bool m_BlocksRaycasts = true;
        [SerializeField] bool m_IgnoreParentGroups;

        public float alpha { get => m_Alpha; set => m_Alpha = Mathf.Clamp01(value); }
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public bool blocksRaycasts { get => m_BlocksRaycasts; set => m_BlocksRaycasts = value; }
        public bool ignoreParentGroups { get => m_IgnoreParentGroups; set => m_IgnoreParentGroups = value; }

        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => m_BlocksRaycasts;
    }

    public static class RectTransformUtility
    {
        static (Vector3 origin, Vector3 direction) ScreenRay(Camera cam, Vector2 screenPos)
        {
            if (!UIBridge.Converts(cam)) return (new Vector3(screenPos.x, screenPos.y, -100f), Vector3.forward);
            Vector3 a = UIBridge.ScreenToWorld(cam, new Vector3(screenPos.x, screenPos.y, 0f));
            Vector3 b = UIBridge.ScreenToWorld(cam, new Vector3(screenPos.x, screenPos.y, 1f));
            return (a, b - a);
        }

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector2.zero;
            var ray = ScreenRay(cam, screenPoint);
            Vector3 n = rect.rotation * Vector3.back;
            float denom = Vector3.Dot(ray.direction, n);
            if (Mathf.Abs(denom) < 1e-6f) return false;
            // A plane behind the ray origin (t below zero) still counts as a hit here and gives a
            // point behind the camera, where Unity returns false.
            float t = Vector3.Dot(rect.position - ray.origin, n) / denom;
            worldPoint = ray.origin + ray.direction * t;
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 world)) return false;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
            => ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => UIBridge.WorldToScreen(cam, worldPoint);
    }
}
