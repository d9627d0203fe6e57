// Stand-in for UnityEngine.UI.GraphicRaycaster and CanvasScaler: the raycaster finds the graphics of
// its canvas under a screen point (raycastTarget, rect contains the point, filters up the hierarchy),
// deepest in draw order first; the scaler sets the canvas scale factor from the screen size.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {

        [SerializeField] bool m_IgnoreReversedGraphics = true;

        Canvas canvas => GetComponent<Canvas>();
        public override Camera eventCamera => canvas != null ? canvas.EventCamera : null;

        public override int sortOrderPriority
            => canvas != null && canvas.rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? canvas.sortingOrder : base.sortOrderPriority;
        public override int renderOrderPriority
            => canvas != null && canvas.rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? 0 : base.renderOrderPriority;
        public override BaseRaycaster rootRaycaster
        {
            get
            {
                BaseRaycaster root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    var r = t.GetComponent<GraphicRaycaster>();
                    if (r != null && r.isActiveAndEnabled) root = r;
                }
                return root;
            }
        }

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var cv = canvas;
            if (cv == null || !cv.isActiveAndEnabled) return;
            cv.rootCanvas.DriveRoot();
            Camera cam = eventCamera;
            Vector2 pos = eventData.position;

            // draw order: pre-order over the root canvas's hierarchy; below a disabled canvas nothing is drawn
            var depthOf = new Dictionary<Graphic, int>();
            int n = 0;
            void Walk(Transform t)
            {
                if (!t.gameObject.activeInHierarchy) return;
                var c = t.GetComponent<Canvas>();
                if (c != null && !c.enabled) return;
                foreach (var g in t.GetComponents<Graphic>()) depthOf[g] = n++;
                foreach (var ch in t.children) Walk(ch);
            }
            Walk(cv.rootCanvas.transform);

            var hits = new List<(Graphic g, int depth)>();
            foreach (var pair in depthOf)
            {
                var g = pair.Key;
                if (!g.raycastTarget || !g.isActiveAndEnabled || g.canvas != cv) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, pos, cam)) continue;
                if (!g.Raycast(pos, cam)) continue;
                if (m_IgnoreReversedGraphics)
                {
                    Vector3 dir = g.transform.rotation * Vector3.forward;
                    // Unity uses this world-forward test only without an event camera; with a
                    // camera it compares the graphic's forward with its offset from the camera, so
                    // reversed graphics on camera canvases can be judged differently.
                    if (Vector3.Dot(Vector3.forward, dir) <= 0f) continue;
                }
                hits.Add((g, pair.Value));
            }
            hits.Sort((a, b) => b.depth.CompareTo(a.depth));
            foreach (var (g, depth) in hits)
            {
                // Unity sets distance to 0 only for overlay canvases or without a camera, and
                // otherwise to the distance along the pointer ray; this stub leaves it at 0 and
                // sets no worldPosition or worldNormal.
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = g.gameObject,
                    module = this,
                    distance = 0f,
                    screenPosition = pos,
                    index = resultAppendList.Count,
                    depth = depth,
                    sortingLayer = cv.sortingLayerID,
                    sortingOrder = cv.sortingOrder,
                });
            }
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

        [SerializeField] ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
        [SerializeField] float m_ReferencePixelsPerUnit = 100f;
        [SerializeField] float m_ScaleFactor = 1f;
        [SerializeField] Vector2 m_ReferenceResolution = new Vector2(800f, 600f);
        [SerializeField] ScreenMatchMode m_ScreenMatchMode = ScreenMatchMode.MatchWidthOrHeight;
        [SerializeField] float m_MatchWidthOrHeight;
        public float matchWidthOrHeight { get => m_MatchWidthOrHeight; set { m_MatchWidthOrHeight = value; Handle(); } }

        protected override void OnEnable() { base.OnEnable(); Handle(); }
        protected virtual void Update() => Handle();

        /// <summary>Sets the canvas scale factor as Unity's scaler does for a root screen-space canvas.</summary>
        protected virtual void Handle()
        {
            var cv = GetComponent<Canvas>();
            // For a world-space canvas Unity sets the scale factor from dynamicPixelsPerUnit along
            // with referencePixelsPerUnit, while this stub returns and changes neither.
            if (cv == null || !cv.isRootCanvas || cv.renderMode == RenderMode.WorldSpace) return;
            // ConstantPhysicalSize keeps m_ScaleFactor here, unlike Unity, which derives that
            // mode's factor from the screen DPI.
            float s = m_ScaleFactor;
            if (m_UiScaleMode == ScaleMode.ScaleWithScreenSize)
            {
                float w = UIBridge.ScreenWidth, h = UIBridge.ScreenHeight;
                switch (m_ScreenMatchMode)
                {
                    case ScreenMatchMode.MatchWidthOrHeight:
                        float lw = Mathf.Log(w / m_ReferenceResolution.x, 2f), lh = Mathf.Log(h / m_ReferenceResolution.y, 2f);
                        s = Mathf.Pow(2f, Mathf.Lerp(lw, lh, m_MatchWidthOrHeight));
                        break;
                    case ScreenMatchMode.Expand: s = Mathf.Min(w / m_ReferenceResolution.x, h / m_ReferenceResolution.y); break;
                    case ScreenMatchMode.Shrink: s = Mathf.Max(w / m_ReferenceResolution.x, h / m_ReferenceResolution.y); break;
                }
            }
            if (cv.scaleFactor != s) cv.scaleFactor = s;
            cv.referencePixelsPerUnit = m_ReferencePixelsPerUnit;
        }
    }
}
