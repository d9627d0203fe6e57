// Stand-in for the uGUI auto layout (UnityEngine.UI): LayoutElement, Horizontal/Vertical/Grid
// LayoutGroup, ContentSizeFitter, LayoutUtility, LayoutRebuilder and UnityEngine.RectOffset. The
// sizes and positions follow Unity's algorithm (horizontal sizes bottom-up, set top-down, then the
// vertical ones). Unity rebuilds dirty layouts before each render; here every layout root is rebuilt
// at the end of each frame, and at once by LayoutRebuilder.ForceRebuildLayoutImmediate.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    [Serializable]
    public class RectOffset
    {
        [SerializeField] int m_Left, m_Right, m_Top, m_Bottom;
        /// <summary>
        /// Unlike Unity's RectOffset, this stub has no right property and no four-value
        /// constructor, so m_Right changes only through serialization and horizontal is otherwise
        /// just left.
        /// </summary>
        public RectOffset() { }
        public int left { get => m_Left; set => m_Left = value; }
        public int top { get => m_Top; set => m_Top = value; }
        public int bottom { get => m_Bottom; set => m_Bottom = value; }
        public int horizontal => m_Left + m_Right;
        public int vertical => m_Top + m_Bottom;
    }
}

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        void CalculateLayoutInputHorizontal();
        void CalculateLayoutInputVertical();
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }
    public interface ILayoutController { void SetLayoutHorizontal(); void SetLayoutVertical(); }
    public interface ILayoutGroup : ILayoutController { }
    public interface ILayoutSelfController : ILayoutController { }
    public interface ILayoutIgnorer { bool ignoreLayout { get; } }

    public static class LayoutUtility
    {
        static bool Live(object c) => !(c is Behaviour b) || b.isActiveAndEnabled;

        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue)
        {
            if (rect == null) return 0f;
            float value = defaultValue;
            int maxPriority = int.MinValue;
            foreach (var e in rect.GetComponents<ILayoutElement>())
            {
                if (!Live(e)) continue;
                int priority = e.layoutPriority;
                if (priority < maxPriority) continue;
                float prop = property(e);
                if (prop < 0f) continue;
                if (priority > maxPriority) { value = prop; maxPriority = priority; }
                else if (prop > value) value = prop;
            }
            return value;
        }

        public static float GetMinWidth(RectTransform rect) => GetLayoutProperty(rect, e => e.minWidth, 0f);
        public static float GetPreferredWidth(RectTransform rect) => Mathf.Max(GetMinWidth(rect), GetLayoutProperty(rect, e => e.preferredWidth, 0f));
        public static float GetFlexibleWidth(RectTransform rect) => GetLayoutProperty(rect, e => e.flexibleWidth, 0f);
        public static float GetMinHeight(RectTransform rect) => GetLayoutProperty(rect, e => e.minHeight, 0f);
        public static float GetPreferredHeight(RectTransform rect) => Mathf.Max(GetMinHeight(rect), GetLayoutProperty(rect, e => e.preferredHeight, 0f));
        public static float GetFlexibleHeight(RectTransform rect) => GetLayoutProperty(rect, e => e.flexibleHeight, 0f);
        public static float GetMinSize(RectTransform rect, int axis) => axis == 0 ? GetMinWidth(rect) : GetMinHeight(rect);
        public static float GetPreferredSize(RectTransform rect, int axis) => axis == 0 ? GetPreferredWidth(rect) : GetPreferredHeight(rect);
        public static float GetFlexibleSize(RectTransform rect, int axis) => axis == 0 ? GetFlexibleWidth(rect) : GetFlexibleHeight(rect);
    }

    public static class LayoutRebuilder
    {
        static bool Live(object c) => !(c is Behaviour b) || b.isActiveAndEnabled;

        /// <summary>Lays out the rect and everything below it now, as Unity does.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            Calculate(layoutRoot, e => e.CalculateLayoutInputHorizontal());
            Control(layoutRoot, c => c.SetLayoutHorizontal());
            Calculate(layoutRoot, e => e.CalculateLayoutInputVertical());
            Control(layoutRoot, c => c.SetLayoutVertical());
        }

        static bool HasGroup(RectTransform rt)
        {
            foreach (var g in rt.GetComponents<ILayoutGroup>()) if (Live(g)) return true;
            return false;
        }

        static void Calculate(RectTransform rect, Action<ILayoutElement> action)
        {
            if (rect == null || !rect.gameObject.activeInHierarchy) return;
            var elements = new List<ILayoutElement>();
            foreach (var e in rect.GetComponents<ILayoutElement>()) if (Live(e)) elements.Add(e);
            // Unity recurses whenever the rect has any ILayoutGroup component, enabled or not;
            // here a disabled group with no live element ends the walk, so the inputs of its
            // children are not calculated in that pass.
            if (elements.Count == 0 && !HasGroup(rect)) return;
            foreach (var c in rect.children.ToArray()) Calculate(c as RectTransform, action);
            foreach (var e in elements) action(e);
        }

        static void Control(RectTransform rect, Action<ILayoutController> action)
        {
            if (rect == null || !rect.gameObject.activeInHierarchy) return;
            var controllers = new List<ILayoutController>();
            foreach (var c in rect.GetComponents<ILayoutController>()) if (Live(c)) controllers.Add(c);
            if (controllers.Count == 0) return;
            foreach (var c in controllers) if (c is ILayoutSelfController) action(c);
            foreach (var c in controllers) if (!(c is ILayoutSelfController)) action(c);
            foreach (var c in rect.children.ToArray()) Control(c as RectTransform, action);
        }

        /// <summary>End-of-frame rebuild run by each layout controller; the first one on a layout root lays it out.</summary>
        internal static IEnumerator RebuildEachFrame(UIBehaviour owner)
        {
            var wait = new WaitForEndOfFrame();
            while (true)
            {
                yield return wait;
                if (!owner.isActiveAndEnabled || !(owner.transform is RectTransform rt)) continue;
                if (rt.parent is RectTransform p && HasGroup(p)) continue;
                ILayoutController first = null;
                foreach (var c in rt.GetComponents<ILayoutController>()) if (Live(c)) { first = c; break; }
                if (first == (object)owner) ForceRebuildLayoutImmediate(rt);
            }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
    {
        [SerializeField] bool m_IgnoreLayout;
        [SerializeField] float m_MinWidth = -1f, m_MinHeight = -1f, m_PreferredWidth = -1f, m_PreferredHeight = -1f, m_FlexibleWidth = -1f, m_FlexibleHeight = -1f;
        [SerializeField] int m_LayoutPriority = 1;

        public virtual bool ignoreLayout { get => m_IgnoreLayout; set => m_IgnoreLayout = value; }
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth { get => m_MinWidth; set => m_MinWidth = value; }
        public virtual float minHeight { get => m_MinHeight; set => m_MinHeight = value; }
        public virtual float preferredWidth { get => m_PreferredWidth; set => m_PreferredWidth = value; }
        public virtual float preferredHeight { get => m_PreferredHeight; set => m_PreferredHeight = value; }
        public virtual float flexibleWidth { get => m_FlexibleWidth; set => m_FlexibleWidth = value; }
        public virtual float flexibleHeight { get => m_FlexibleHeight; set => m_FlexibleHeight = value; }
        public virtual int layoutPriority { get => m_LayoutPriority; set => m_LayoutPriority = value; }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutGroup
    {
        [NonSerialized] Coroutine m_Rebuild;
        protected override void OnEnable() { base.OnEnable(); m_Rebuild = StartCoroutine(LayoutRebuilder.RebuildEachFrame(this)); }
        protected override void OnDisable() { if (m_Rebuild != null) StopCoroutine(m_Rebuild); m_Rebuild = null; base.OnDisable(); }
        [SerializeField] protected RectOffset m_Padding = new RectOffset();
        [SerializeField] protected TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;
        [NonSerialized] readonly List<RectTransform> m_RectChildren = new List<RectTransform>();
        [NonSerialized] Vector2 m_TotalMinSize, m_TotalPreferredSize, m_TotalFlexibleSize;

        protected RectTransform rectTransform => transform as RectTransform;
        public RectOffset padding { get => m_Padding; set => m_Padding = value; }
        public TextAnchor childAlignment { get => m_ChildAlignment; set => m_ChildAlignment = value; }
        protected List<RectTransform> rectChildren => m_RectChildren;

        public virtual void CalculateLayoutInputHorizontal()
        {
            m_RectChildren.Clear();
            foreach (var t in transform.children)
            {
                if (!(t is RectTransform rt) || !rt.gameObject.activeInHierarchy) continue;
                bool ignore = false;
                foreach (var ig in rt.GetComponents<ILayoutIgnorer>())
                    if ((!(ig is Behaviour b) || b.isActiveAndEnabled) && ig.ignoreLayout) { ignore = true; break; }
                if (!ignore) m_RectChildren.Add(rt);
            }
        }
        public abstract void CalculateLayoutInputVertical();
        public abstract void SetLayoutHorizontal();
        public abstract void SetLayoutVertical();

        public virtual float minWidth => m_TotalMinSize.x;
        public virtual float preferredWidth => m_TotalPreferredSize.x;
        public virtual float flexibleWidth => m_TotalFlexibleSize.x;
        public virtual float minHeight => m_TotalMinSize.y;
        public virtual float preferredHeight => m_TotalPreferredSize.y;
        public virtual float flexibleHeight => m_TotalFlexibleSize.y;
        public virtual int layoutPriority => 0;

        protected float GetTotalMinSize(int axis) => m_TotalMinSize[axis];
        protected float GetTotalPreferredSize(int axis) => m_TotalPreferredSize[axis];
        protected float GetTotalFlexibleSize(int axis) => m_TotalFlexibleSize[axis];

        protected void SetLayoutInputForAxis(float totalMin, float totalPreferred, float totalFlexible, int axis)
        {
            m_TotalMinSize[axis] = totalMin;
            m_TotalPreferredSize[axis] = totalPreferred;
            m_TotalFlexibleSize[axis] = totalFlexible;
        }

        protected float GetAlignmentOnAxis(int axis)
            => axis == 0 ? ((int)m_ChildAlignment % 3) * 0.5f : ((int)m_ChildAlignment / 3) * 0.5f;

        protected float GetStartOffset(int axis, float requiredSpaceWithoutPadding)
        {
            float requiredSpace = requiredSpaceWithoutPadding + (axis == 0 ? m_Padding.horizontal : m_Padding.vertical);
            float surplus = rectTransform.rect.size[axis] - requiredSpace;
            return (axis == 0 ? m_Padding.left : m_Padding.top) + surplus * GetAlignmentOnAxis(axis);
        }

        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos) => SetChildAlongAxis(rect, axis, pos, rect.sizeDelta[axis], false);
        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size) => SetChildAlongAxis(rect, axis, pos, size, true);
        void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size, bool setSize)
        {
            if (rect == null) return;
            rect.anchorMin = Vector2.up;
            rect.anchorMax = Vector2.up;
            if (setSize) { Vector2 sd = rect.sizeDelta; sd[axis] = size; rect.sizeDelta = sd; }
            Vector2 ap = rect.anchoredPosition;
            ap[axis] = axis == 0 ? pos + size * rect.pivot[axis] : -pos - size * (1f - rect.pivot[axis]);
            rect.anchoredPosition = ap;
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField] protected float m_Spacing;
        [SerializeField] protected bool m_ChildForceExpandWidth = true, m_ChildForceExpandHeight = true;
        [SerializeField] protected bool m_ChildControlWidth = true, m_ChildControlHeight = true;
        [SerializeField] protected bool m_ReverseArrangement;

        public float spacing { get => m_Spacing; set => m_Spacing = value; }
        public bool childForceExpandWidth { get => m_ChildForceExpandWidth; set => m_ChildForceExpandWidth = value; }
        public bool childForceExpandHeight { get => m_ChildForceExpandHeight; set => m_ChildForceExpandHeight = value; }
        public bool childControlWidth { get => m_ChildControlWidth; set => m_ChildControlWidth = value; }
        public bool childControlHeight { get => m_ChildControlHeight; set => m_ChildControlHeight = value; }

        void GetChildSizes(RectTransform child, int axis, out float min, out float preferred, out float flexible)
        {
            bool control = axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;
            bool expand = axis == 0 ? m_ChildForceExpandWidth : m_ChildForceExpandHeight;
            if (!control) { min = child.sizeDelta[axis]; preferred = min; flexible = 0f; }
            else
            {
                min = LayoutUtility.GetMinSize(child, axis);
                preferred = LayoutUtility.GetPreferredSize(child, axis);
                flexible = LayoutUtility.GetFlexibleSize(child, axis);
            }
            if (expand) flexible = Mathf.Max(flexible, 1f);
        }

        protected void CalcAlongAxis(int axis, bool isVertical)
        {
            float combinedPadding = axis == 0 ? m_Padding.horizontal : m_Padding.vertical;
            float totalMin = combinedPadding, totalPreferred = combinedPadding, totalFlexible = 0f;
            bool alongOtherAxis = isVertical ^ (axis == 1);
            foreach (var child in rectChildren)
            {
                GetChildSizes(child, axis, out float min, out float preferred, out float flexible);
                if (alongOtherAxis)
                {
                    totalMin = Mathf.Max(min + combinedPadding, totalMin);
                    totalPreferred = Mathf.Max(preferred + combinedPadding, totalPreferred);
                    totalFlexible = Mathf.Max(flexible, totalFlexible);
                }
                else
                {
                    totalMin += min + m_Spacing;
                    totalPreferred += preferred + m_Spacing;
                    totalFlexible += flexible;
                }
            }
            if (!alongOtherAxis && rectChildren.Count > 0) { totalMin -= m_Spacing; totalPreferred -= m_Spacing; }
            totalPreferred = Mathf.Max(totalMin, totalPreferred);
            SetLayoutInputForAxis(totalMin, totalPreferred, totalFlexible, axis);
        }

        protected void SetChildrenAlongAxis(int axis, bool isVertical)
        {
            float size = rectTransform.rect.size[axis];
            bool control = axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;
            float alignmentOnAxis = GetAlignmentOnAxis(axis);
            bool alongOtherAxis = isVertical ^ (axis == 1);
            int count = rectChildren.Count;
            if (alongOtherAxis)
            {
                float innerSize = size - (axis == 0 ? m_Padding.horizontal : m_Padding.vertical);
                for (int i = 0; i < count; i++)
                {
                    var child = rectChildren[i];
                    GetChildSizes(child, axis, out float min, out float preferred, out float flexible);
                    float required = Mathf.Clamp(innerSize, min, flexible > 0f ? size : preferred);
                    float start = GetStartOffset(axis, required);
                    if (control) SetChildAlongAxis(child, axis, start, required);
                    else SetChildAlongAxis(child, axis, start + (required - child.sizeDelta[axis]) * alignmentOnAxis);
                }
            }
            else
            {
                float pos = axis == 0 ? m_Padding.left : m_Padding.top;
                float itemFlexibleMultiplier = 0f;
                float surplus = size - GetTotalPreferredSize(axis);
                if (surplus > 0f)
                {
                    if (GetTotalFlexibleSize(axis) == 0f) pos = GetStartOffset(axis, GetTotalPreferredSize(axis) - (axis == 0 ? m_Padding.horizontal : m_Padding.vertical));
                    else if (GetTotalFlexibleSize(axis) > 0f) itemFlexibleMultiplier = surplus / GetTotalFlexibleSize(axis);
                }
                float minMaxLerp = 0f;
                if (GetTotalMinSize(axis) != GetTotalPreferredSize(axis))
                    minMaxLerp = Mathf.Clamp01((size - GetTotalMinSize(axis)) / (GetTotalPreferredSize(axis) - GetTotalMinSize(axis)));
                for (int k = 0; k < count; k++)
                {
                    var child = rectChildren[m_ReverseArrangement ? count - 1 - k : k];
                    GetChildSizes(child, axis, out float min, out float preferred, out float flexible);
                    float childSize = Mathf.Lerp(min, preferred, minMaxLerp) + flexible * itemFlexibleMultiplier;
                    if (control) SetChildAlongAxis(child, axis, pos, childSize);
                    else SetChildAlongAxis(child, axis, pos + (childSize - child.sizeDelta[axis]) * alignmentOnAxis);
                    pos += childSize + m_Spacing;
                }
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal() { base.CalculateLayoutInputHorizontal(); CalcAlongAxis(0, false); }
        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, false);
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, false);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, false);
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal() { base.CalculateLayoutInputHorizontal(); CalcAlongAxis(0, true); }
        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, true);
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, true);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, true);
    }

    /// <summary>Cells of cellSize in rows from the upper left (the start corner and axis this game leaves at their defaults).</summary>
    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }
        [SerializeField] protected Vector2 m_CellSize = new Vector2(100f, 100f);
        [SerializeField] protected Vector2 m_Spacing = Vector2.zero;
        [SerializeField] protected Constraint m_Constraint = Constraint.Flexible;
        [SerializeField] protected int m_ConstraintCount = 2;

        int Columns()
        {
            int n = rectChildren.Count;
            if (m_Constraint == Constraint.FixedColumnCount) return m_ConstraintCount;
            if (m_Constraint == Constraint.FixedRowCount) return Mathf.CeilToInt(n / (float)m_ConstraintCount - 0.001f);
            float width = rectTransform.rect.width - m_Padding.horizontal + m_Spacing.x + 0.001f;
            return Mathf.Max(1, Mathf.FloorToInt(width / (m_CellSize.x + m_Spacing.x)));
        }

        public override void CalculateLayoutInputHorizontal()
        {
            base.CalculateLayoutInputHorizontal();
            int cols = m_Constraint == Constraint.Flexible ? Mathf.CeilToInt(Mathf.Sqrt(rectChildren.Count)) : Columns();
            float w = m_Padding.horizontal + (m_CellSize.x + m_Spacing.x) * cols - m_Spacing.x;
            // Under the Flexible constraint Unity's minimum width is one column, and only the
            // preferred width uses ceil(sqrt(count)) columns; here both use the latter, so 9
            // children give a minimum of 3 cells' width rather than 1.
            SetLayoutInputForAxis(w, w, -1f, 0);
        }

        public override void CalculateLayoutInputVertical()
        {
            int cols = Mathf.Max(1, Columns());
            // For FixedRowCount Unity takes m_ConstraintCount rows as given; here the rows come
            // back from the column count, so 5 children with a count of 4 give 2 columns and 3
            // rows, where Unity's height counts 4 rows.
            int rows = Mathf.CeilToInt(rectChildren.Count / (float)cols - 0.001f);
            float h = m_Padding.vertical + (m_CellSize.y + m_Spacing.y) * rows - m_Spacing.y;
            SetLayoutInputForAxis(h, h, -1f, 1);
        }

        public override void SetLayoutHorizontal() => SetCells(0);
        public override void SetLayoutVertical() => SetCells(1);

        void SetCells(int axis)
        {
            int cols = Mathf.Max(1, Columns());
            int rows = Mathf.Max(1, Mathf.CeilToInt(rectChildren.Count / (float)cols - 0.001f));
            int used = Mathf.Min(cols, rectChildren.Count);
            float start = axis == 0
                ? GetStartOffset(0, used * m_CellSize.x + (used - 1) * m_Spacing.x)
                : GetStartOffset(1, rows * m_CellSize.y + (rows - 1) * m_Spacing.y);
            for (int i = 0; i < rectChildren.Count; i++)
            {
                int cell = axis == 0 ? i % cols : i / cols;
                SetChildAlongAxis(rectChildren[i], axis, start + (m_CellSize[axis] + m_Spacing[axis]) * cell, m_CellSize[axis]);
            }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour, ILayoutSelfController
    {
        [NonSerialized] Coroutine m_Rebuild;
        protected override void OnEnable() { base.OnEnable(); m_Rebuild = StartCoroutine(LayoutRebuilder.RebuildEachFrame(this)); }
        protected override void OnDisable() { if (m_Rebuild != null) StopCoroutine(m_Rebuild); m_Rebuild = null; base.OnDisable(); }
        RectTransform rectTransform => transform as RectTransform;
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        [SerializeField] protected FitMode m_HorizontalFit = FitMode.Unconstrained;
        [SerializeField] protected FitMode m_VerticalFit = FitMode.Unconstrained;

        public FitMode horizontalFit { get => m_HorizontalFit; set => m_HorizontalFit = value; }
        public FitMode verticalFit { get => m_VerticalFit; set => m_VerticalFit = value; }

        void HandleSelfFittingAlongAxis(int axis)
        {
            FitMode fit = axis == 0 ? m_HorizontalFit : m_VerticalFit;
            if (fit == FitMode.Unconstrained) return;
            float size = fit == FitMode.MinSize ? LayoutUtility.GetMinSize(rectTransform, axis) : LayoutUtility.GetPreferredSize(rectTransform, axis);
            rectTransform.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, size);
        }

        public virtual void SetLayoutHorizontal() => HandleSelfFittingAlongAxis(0);
        public virtual void SetLayoutVertical() => HandleSelfFittingAlongAxis(1);
    }
}
