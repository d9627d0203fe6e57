// Stand-in for UnityEngine.RectTransform's own members: anchors, pivot, sizeDelta and the rect inside
// the parent's rect. localPosition (Transform) is the pivot in the parent's space; anchoredPosition
// is it measured from the anchor reference point, as in Unity. Changing anchors, pivot or size keeps
// the anchoredPosition of this rect and of every rect below it, as Unity does.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class RectTransform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        [SerializeField] Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        [SerializeField] Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        [SerializeField] Vector2 m_SizeDelta = new Vector2(100f, 100f);
        [SerializeField] Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        Rect ParentRect => parent is RectTransform p ? p.rect : default;

        public Rect rect
        {
            get
            {
                Vector2 size = m_SizeDelta + Vector2.Scale(m_AnchorMax - m_AnchorMin, ParentRect.size);
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>The point in the parent's space that anchoredPosition is measured from.</summary>
        Vector2 AnchorReference()
        {
            Rect pr = ParentRect;
            Vector2 a = m_AnchorMin + Vector2.Scale(m_AnchorMax - m_AnchorMin, m_Pivot);
            return pr.position + Vector2.Scale(a, pr.size);
        }

        public Vector2 anchoredPosition
        {
            get { Vector3 lp = localPosition; return new Vector2(lp.x, lp.y) - AnchorReference(); }
            set { Vector2 r = AnchorReference(); localPosition = new Vector3(value.x + r.x, value.y + r.y, localPosition.z); }
        }

        public Vector2 anchorMin { get => m_AnchorMin; set => Change(() => m_AnchorMin = value); }
        public Vector2 anchorMax { get => m_AnchorMax; set => Change(() => m_AnchorMax = value); }
        public Vector2 pivot { get => m_Pivot; set => Change(() => m_Pivot = value); }
        public Vector2 sizeDelta { get => m_SizeDelta; set => Change(() => m_SizeDelta = value); }

        /// <summary>Applies a change of anchors, pivot or size keeping every anchoredPosition below.</summary>
        void Change(Action apply)
        {
            var saved = new List<(RectTransform rt, Vector2 ap, Vector2 size)>();
            void Walk(RectTransform rt)
            {
                saved.Add((rt, rt.anchoredPosition, rt.rect.size));
                foreach (var c in rt.children) if (c is RectTransform crt) Walk(crt);
            }
            Walk(this);
            apply();
            foreach (var (rt, ap, _) in saved) rt.anchoredPosition = ap;
            foreach (var (rt, _, size) in saved) if (rt.rect.size != size) rt.DimensionsChanged();
        }

        /// <summary>Unity sends OnRectTransformDimensionsChange to the scripts of a resized rect.</summary>
        void DimensionsChanged()
        {
            foreach (var c in gameObject.GetComponents<MonoBehaviour>())
                if (c.isActiveAndEnabled) Messages.Call(c, "OnRectTransformDimensionsChange");
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) { Debug.LogError("Calling GetLocalCorners with an array that is null or has less than 4 elements."); return; }
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) { Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements."); return; }
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 sd = m_SizeDelta;
            sd[i] = size - ParentRect.size[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
            sizeDelta = sd;
        }
    }
}
