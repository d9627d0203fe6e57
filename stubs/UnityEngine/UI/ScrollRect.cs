// Stand-in for UnityEngine.UI.ScrollRect: the content moves inside the viewport by drag;
// normalizedPosition is computed from the content and view bounds as in Unity, and setting
// it moves the content. Clamped and Elastic movement keep the content inside (Elastic snaps back
// at once), inertia glides with decelerationRate, onValueChanged fires after the content moved.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Unlike Unity's ScrollRect, this stub handles no scroll-wheel events (it has no
    /// IScrollHandler) and has no elasticity or scroll-sensitivity settings.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IEndDragHandler, IDragHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }

        [SerializeField] RectTransform m_Content;
        [SerializeField] bool m_Horizontal = true;
        [SerializeField] bool m_Vertical = true;
        [SerializeField] MovementType m_MovementType = MovementType.Elastic;
        [SerializeField] bool m_Inertia = true;
        [SerializeField] float m_DecelerationRate = 0.135f;
        [SerializeField] RectTransform m_Viewport;
        /// <summary>
        /// The scrollbars here only receive the normalized position in LateUpdate. Unlike in Unity,
        /// dragging a scrollbar does not move the content, and the scrollbar's size and visibility
        /// are never updated.
        /// </summary>
        [SerializeField] Scrollbar m_HorizontalScrollbar;
        [SerializeField] Scrollbar m_VerticalScrollbar;
        [SerializeField] ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();

        [NonSerialized] Vector2 m_PointerStartLocalCursor, m_ContentStartPosition, m_Velocity, m_PrevPosition;
        [NonSerialized] bool m_Dragging;
        [NonSerialized] Bounds m_ContentBounds, m_ViewBounds;

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }

        RectTransform viewRect => m_Viewport != null ? m_Viewport : (RectTransform)transform;

        // ---------------- bounds and normalized position ----------------
        void UpdateBounds()
        {
            Rect vr = viewRect.rect;
            m_ViewBounds = new Bounds(vr.center, vr.size);
            if (m_Content == null) { m_ContentBounds = default; return; }
            var corners = new Vector3[4];
            m_Content.GetWorldCorners(corners);
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
            foreach (var c in corners)
            {
                Vector3 p = viewRect.InverseTransformPoint(c);
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            var b = new Bounds(min, Vector3.zero);
            b.Encapsulate(max);
            // content smaller than the view counts as filling it, around the content's pivot
            Vector3 size = b.size, center = b.center;
            Vector3 excess = m_ViewBounds.size - size;
            if (excess.x > 0f) { center.x -= excess.x * (m_Content.pivot.x - 0.5f); size.x = m_ViewBounds.size.x; }
            if (excess.y > 0f) { center.y -= excess.y * (m_Content.pivot.y - 0.5f); size.y = m_ViewBounds.size.y; }
            b.size = size; b.center = center;
            m_ContentBounds = b;
        }

        public Vector2 normalizedPosition
        {
            get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
            set { SetNormalizedPosition(value.x, 0); SetNormalizedPosition(value.y, 1); }
        }
        public float horizontalNormalizedPosition { get => GetNormalizedPosition(0); set => SetNormalizedPosition(value, 0); }
        public float verticalNormalizedPosition { get => GetNormalizedPosition(1); set => SetNormalizedPosition(value, 1); }

        float GetNormalizedPosition(int axis)
        {
            UpdateBounds();
            if (m_ContentBounds.size[axis] <= m_ViewBounds.size[axis] || Mathf.Approximately(m_ContentBounds.size[axis], m_ViewBounds.size[axis]))
                return m_ViewBounds.min[axis] > m_ContentBounds.min[axis] ? 1f : 0f;
            return (m_ViewBounds.min[axis] - m_ContentBounds.min[axis]) / (m_ContentBounds.size[axis] - m_ViewBounds.size[axis]);
        }

        protected virtual void SetNormalizedPosition(float value, int axis)
        {
            if (m_Content == null) return;
            UpdateBounds();
            float hiddenLength = m_ContentBounds.size[axis] - m_ViewBounds.size[axis];
            float contentBoundsMinPosition = m_ViewBounds.min[axis] - value * hiddenLength;
            float newLocalPosition = m_Content.localPosition[axis] + contentBoundsMinPosition - m_ContentBounds.min[axis];
            Vector3 localPosition = m_Content.localPosition;
            if (Mathf.Abs(localPosition[axis] - newLocalPosition) > 0.01f)
            {
                localPosition[axis] = newLocalPosition;
                m_Content.localPosition = localPosition;
                m_Velocity[axis] = 0f;
            }
        }

        Vector2 CalculateOffset(Vector2 delta)
        {
            Vector2 offset = Vector2.zero;
            // Elastic is treated the same as Clamped here. Unity lets an Elastic drag pull the
            // content past the view with a rubber-band delta, but this stub pushes it straight
            // back inside.
            if (m_MovementType == MovementType.Unrestricted) return offset;
            Vector2 min = (Vector2)m_ContentBounds.min + delta, max = (Vector2)m_ContentBounds.max + delta;
            Vector2 vmin = m_ViewBounds.min, vmax = m_ViewBounds.max;
            if (m_Horizontal)
            {
                if (min.x > vmin.x) offset.x = vmin.x - min.x;
                else if (max.x < vmax.x) offset.x = vmax.x - max.x;
            }
            if (m_Vertical)
            {
                if (max.y < vmax.y) offset.y = vmax.y - max.y;
                else if (min.y > vmin.y) offset.y = vmin.y - min.y;
            }
            return offset;
        }

        protected virtual void SetContentAnchoredPosition(Vector2 position)
        {
            if (!m_Horizontal) position.x = m_Content.anchoredPosition.x;
            if (!m_Vertical) position.y = m_Content.anchoredPosition.y;
            if (position != m_Content.anchoredPosition) { m_Content.anchoredPosition = position; UpdateBounds(); }
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            m_Velocity = Vector2.zero;
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || m_Content == null) return;
            UpdateBounds();
            RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out m_PointerStartLocalCursor);
            m_ContentStartPosition = m_Content.anchoredPosition;
            m_Dragging = true;
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            m_Dragging = false;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!m_Dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive() || m_Content == null) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out Vector2 localCursor)) return;
            UpdateBounds();
            Vector2 position = m_ContentStartPosition + (localCursor - m_PointerStartLocalCursor);
            position += CalculateOffset(position - m_Content.anchoredPosition);
            SetContentAnchoredPosition(position);
        }

        protected virtual void LateUpdate()
        {
            if (m_Content == null) return;
            float dt = Time.unscaledDeltaTime;
            UpdateBounds();
            if (!m_Dragging && dt > 0f)
            {
                // Content that is out of bounds is moved back by the whole offset in one frame,
                // where Unity's Elastic mode eases it back with SmoothDamp over its elasticity
                // time.
                Vector2 offset = CalculateOffset(Vector2.zero);
                Vector2 position = m_Content.anchoredPosition + offset;
                if (m_Inertia && offset == Vector2.zero && m_Velocity != Vector2.zero)
                {
                    m_Velocity *= Mathf.Pow(m_DecelerationRate, dt);
                    // The whole velocity is dropped once its length falls under 1, where Unity
                    // zeroes each axis on its own when that axis falls under 1.
                    if (m_Velocity.magnitude < 1f) m_Velocity = Vector2.zero;
                    position += m_Velocity * dt;
                    UpdateBounds();
                    position += CalculateOffset(position - m_Content.anchoredPosition);
                }
                else if (!m_Inertia || offset != Vector2.zero) m_Velocity = Vector2.zero;
                if (position != m_Content.anchoredPosition) SetContentAnchoredPosition(position);
            }
            if (m_Dragging && m_Inertia && dt > 0f)
            {
                Vector2 newVelocity = (m_Content.anchoredPosition - m_PrevPosition) / dt;
                m_Velocity = Vector2.Lerp(m_Velocity, newVelocity, dt * 10f);
            }
            // Unity also fires onValueChanged when the view or content bounds change while the
            // content stays put; here only a new content position does.
            if (m_Content.anchoredPosition != m_PrevPosition)
            {
                Vector2 n = normalizedPosition;
                if (m_HorizontalScrollbar != null) m_HorizontalScrollbar.SetValueWithoutNotify(n.x);
                if (m_VerticalScrollbar != null) m_VerticalScrollbar.SetValueWithoutNotify(n.y);
                m_OnValueChanged.Invoke(n);
                m_PrevPosition = m_Content.anchoredPosition;
            }
        }
    }
}
