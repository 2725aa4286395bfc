// Stand-in for UnityEngine.UI.ScrollRect: normalized positions computed from the content and viewport
// rects, drag and wheel moving the content (kept inside the view, no inertia), onValueChanged fired
// in LateUpdate when the content moved or either rect changed size.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IEndDragHandler, IDragHandler, IScrollHandler
    {
        public enum ScrollbarVisibility { Permanent = 0, AutoHide = 1, AutoHideAndExpandViewport = 2 }

        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        /// <summary>
        /// Kept only; with no scrollbars here, AutoHideAndExpandViewport never resizes the viewport
        /// as Unity's does.
        /// </summary>
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
        public Vector2 velocity { get; set; }

        bool m_Dragging;
        Vector2 m_PointerStartLocalCursor;
        Vector2 m_ContentStartPosition;
        bool m_HasPrevData;
        Vector2 m_PrevPosition;
        Rect m_PrevContentRect;
        Rect m_PrevViewRect;

        RectTransform viewRect => viewport != null ? viewport : (RectTransform)transform;

        // View and content bounds in the view's local space; the content is grown to the view's
        // size about its pivot when smaller, as Unity does.
        void GetBounds(out Vector2 viewMin, out Vector2 viewMax, out Vector2 contentMin, out Vector2 contentMax)
        {
            var view = viewRect.rect;
            viewMin = view.min;
            viewMax = view.max;
            if (content == null)
            {
                contentMin = viewMin;
                contentMax = viewMax;
                return;
            }

            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);
            foreach (var corner in corners)
            {
                Vector2 local = viewRect.InverseTransformPoint(corner);
                min = Vector2.Min(min, local);
                max = Vector2.Max(max, local);
            }

            Vector2 size = max - min;
            Vector2 center = (min + max) * 0.5f;
            Vector2 viewSize = viewMax - viewMin;
            Vector2 pivot = content.pivot;
            if (viewSize.x - size.x > 0f)
            {
                center.x -= (viewSize.x - size.x) * (pivot.x - 0.5f);
                size.x = viewSize.x;
            }
            if (viewSize.y - size.y > 0f)
            {
                center.y -= (viewSize.y - size.y) * (pivot.y - 0.5f);
                size.y = viewSize.y;
            }
            contentMin = center - size * 0.5f;
            contentMax = center + size * 0.5f;
        }

        float GetNormalized(int axis)
        {
            GetBounds(out var viewMin, out var viewMax, out var contentMin, out var contentMax);
            float contentSize = contentMax[axis] - contentMin[axis];
            float viewSize = viewMax[axis] - viewMin[axis];
            if (contentSize <= viewSize || Mathf.Approximately(contentSize, viewSize))
                return viewMin[axis] > contentMin[axis] ? 1f : 0f;
            return (viewMin[axis] - contentMin[axis]) / (contentSize - viewSize);
        }

        void SetNormalizedPosition(float value, int axis)
        {
            if (content == null) return;
            GetBounds(out var viewMin, out var viewMax, out var contentMin, out var contentMax);
            float hiddenLength = (contentMax[axis] - contentMin[axis]) - (viewMax[axis] - viewMin[axis]);
            float contentBoundsMinPosition = viewMin[axis] - value * hiddenLength;
            float offset = contentBoundsMinPosition - contentMin[axis];
            if (Mathf.Abs(offset) <= 0.01f) return;
            var position = content.anchoredPosition;
            position[axis] += offset;
            content.anchoredPosition = position;
            var v = velocity;
            v[axis] = 0f;
            velocity = v;
        }

        public float horizontalNormalizedPosition
        {
            get => GetNormalized(0);
            set => SetNormalizedPosition(value, 0);
        }

        public float verticalNormalizedPosition
        {
            get => GetNormalized(1);
            set => SetNormalizedPosition(value, 1);
        }

        public Vector2 normalizedPosition
        {
            get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
            set
            {
                SetNormalizedPosition(value.x, 0);
                SetNormalizedPosition(value.y, 1);
            }
        }

        public virtual void StopMovement()
        {
            velocity = Vector2.zero;
        }

        // The move that keeps the content covering the view after shifting it by delta.
        Vector2 CalculateOffset(Vector2 delta)
        {
            var offset = Vector2.zero;
            GetBounds(out var viewMin, out var viewMax, out var contentMin, out var contentMax);
            if (horizontal)
            {
                float maxOffset = viewMax.x - (contentMax.x + delta.x);
                float minOffset = viewMin.x - (contentMin.x + delta.x);
                if (minOffset < -0.001f) offset.x = minOffset;
                else if (maxOffset > 0.001f) offset.x = maxOffset;
            }
            if (vertical)
            {
                float maxOffset = viewMax.y - (contentMax.y + delta.y);
                float minOffset = viewMin.y - (contentMin.y + delta.y);
                if (maxOffset > 0.001f) offset.y = maxOffset;
                else if (minOffset < -0.001f) offset.y = minOffset;
            }
            return offset;
        }

        protected virtual void SetContentAnchoredPosition(Vector2 position)
        {
            if (!horizontal) position.x = content.anchoredPosition.x;
            if (!vertical) position.y = content.anchoredPosition.y;
            if (position != content.anchoredPosition) content.anchoredPosition = position;
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            velocity = Vector2.zero;
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || content == null) return;
            m_PointerStartLocalCursor = Vector2.zero;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out m_PointerStartLocalCursor);
            m_ContentStartPosition = content.anchoredPosition;
            m_Dragging = true;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!m_Dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive() || content == null) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out var localCursor)) return;
            var position = m_ContentStartPosition + (localCursor - m_PointerStartLocalCursor);
            // Always clamps, like Unity's Clamped movement type; Unity's default, Elastic, lets
            // the content overshoot and spring back.
            position += CalculateOffset(position - content.anchoredPosition);
            SetContentAnchoredPosition(position);
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            m_Dragging = false;
        }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || content == null) return;
            Vector2 delta = data.scrollDelta;
            // Wheel down is positive; in the UI up is positive.
            delta.y *= -1f;
            if (vertical && !horizontal)
            {
                if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x;
                delta.x = 0f;
            }
            if (horizontal && !vertical)
            {
                if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y;
                delta.y = 0f;
            }
            var position = content.anchoredPosition + delta * scrollSensitivity;
            position += CalculateOffset(position - content.anchoredPosition);
            SetContentAnchoredPosition(position);
        }

        protected override void OnDisable()
        {
            m_Dragging = false;
            m_HasPrevData = false;
            velocity = Vector2.zero;
            base.OnDisable();
        }

        protected virtual void LateUpdate()
        {
            if (content == null) return;
            var position = content.anchoredPosition;
            var contentRect = content.rect;
            var view = viewRect.rect;
            bool changed = m_HasPrevData && (position != m_PrevPosition || contentRect != m_PrevContentRect || view != m_PrevViewRect);
            m_HasPrevData = true;
            m_PrevPosition = position;
            m_PrevContentRect = contentRect;
            m_PrevViewRect = view;
            if (changed) onValueChanged.Invoke(normalizedPosition);
        }
    }
}
