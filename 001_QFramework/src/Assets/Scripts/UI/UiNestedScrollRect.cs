/*
 * Splits drag and wheel input between this ScrollRect and an enclosing ScrollRect. On pointer down
 * it clears the per-gesture route and prepares both itself and the parent. When the drag starts,
 * it measures how far the pointer has moved from the press point. If that movement is mostly
 * vertical and the parent scrolls vertically, the whole gesture goes to the parent; otherwise this
 * rect handles it. The end event goes to the same side as the rest of the gesture, and the route
 * is then cleared. Wheel input uses the same vertical rule.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Assets.Scripts.UI
{
    [AddComponentMenu("UI/Nested Scroll Rect")]
    public class UiNestedScrollRect : ScrollRect
    {
        /// <summary>
        /// Set this in the inspector, or leave it null and ParentScrollRect fills it on first
        /// access. Once found it stays cached, so the hierarchy is searched again only while it is
        /// still null.
        /// </summary>
        [SerializeField]
        [Tooltip("外层 ScrollRect。留空时会自动向父节点查找。")]
        private ScrollRect _parentScrollRect;

        /// <summary>
        /// Minimum movement from the press point on either axis before direction is judged. With
        /// the default 5, a delta of (3, 4) stays with this rect.
        /// </summary>
        [SerializeField]
        [Tooltip("拖拽方向判定阈值，越大越不容易误判。")]
        private float _directionThreshold = 5f;

        private ScrollRect ParentScrollRect
        {
            get
            {
                if (_parentScrollRect == null)
                {
                    _parentScrollRect = FindParentScrollRect();
                }

                return _parentScrollRect;
            }
        }

        /// <summary>
        /// Holds a meaningful value only while _hasDecidedRoute is true, and both are cleared at
        /// every pointer down and drag end.
        /// </summary>
        private bool _routeToParent;
        private bool _hasDecidedRoute;

        public override void OnInitializePotentialDrag(PointerEventData eventData)
        {
            ResetRouteState();
            base.OnInitializePotentialDrag(eventData);
            // The parent is prepared too, so it is ready if the gesture is later routed to it.
            if (ParentScrollRect != null)
            {
                ParentScrollRect.OnInitializePotentialDrag(eventData);
            }
        }

        public override void OnBeginDrag(PointerEventData eventData)
        {
            if (!IsActive() || !CanDrag(eventData))
            {
                return;
            }

            DecideRoute(eventData);

            if (_routeToParent)
            {
                ParentScrollRect?.OnBeginDrag(eventData);
                return;
            }

            base.OnBeginDrag(eventData);
        }

        public override void OnDrag(PointerEventData eventData)
        {
            if (!IsActive() || !CanDrag(eventData))
            {
                return;
            }

            // This decides the route on the first drag frame if OnBeginDrag did not already set
            // it.
            if (!_hasDecidedRoute)
            {
                DecideRoute(eventData);
            }

            if (_routeToParent)
            {
                ParentScrollRect?.OnDrag(eventData);
                return;
            }

            base.OnDrag(eventData);
        }

        public override void OnEndDrag(PointerEventData eventData)
        {
            // There is no IsActive or button check here, so the end event reaches whichever side
            // received the drag.
            if (_routeToParent)
            {
                ParentScrollRect?.OnEndDrag(eventData);
            }
            else
            {
                base.OnEndDrag(eventData);
            }

            ResetRouteState();
        }

        public override void OnScroll(PointerEventData data)
        {
            var parentScrollRect = ParentScrollRect;
            // The scroll goes to the parent whenever it scrolls vertically and the wheel moves
            // more vertically than horizontally, even if this rect also scrolls vertically.
            if (parentScrollRect != null
                && parentScrollRect.vertical
                && Mathf.Abs(data.scrollDelta.y) > Mathf.Abs(data.scrollDelta.x))
            {
                parentScrollRect.OnScroll(data);
                return;
            }

            base.OnScroll(data);
        }

        private void DecideRoute(PointerEventData eventData)
        {
            var delta = eventData.position - eventData.pressPosition;
            var absX = Mathf.Abs(delta.x);
            var absY = Mathf.Abs(delta.y);

            // A small movement is locked to this rect for the rest of the gesture, because OnDrag
            // does not decide the route again.
            if (absX < _directionThreshold && absY < _directionThreshold)
            {
                _routeToParent = false;
                _hasDecidedRoute = true;
                return;
            }

            var parentScrollRect = ParentScrollRect;
            // A delta of (4, 20) goes to a vertical parent, while (20, 4) or a non-vertical parent
            // keeps the drag here.
            var shouldRouteToParent = parentScrollRect != null
                && parentScrollRect.vertical
                && absY > absX;

            _routeToParent = shouldRouteToParent;
            _hasDecidedRoute = true;
        }

        private void ResetRouteState()
        {
            _routeToParent = false;
            _hasDecidedRoute = false;
        }

        private bool CanDrag(PointerEventData eventData)
        {
            // Right and middle button drags are ignored entirely.
            return eventData != null && eventData.button == PointerEventData.InputButton.Left;
        }

        private ScrollRect FindParentScrollRect()
        {
            var parent = transform.parent;
            while (parent != null)
            {
                // GetComponentInParent checks this ancestor and everything above it, so the first
                // match is the nearest enclosing ScrollRect.
                var scrollRect = parent.GetComponentInParent<ScrollRect>();
                if (scrollRect != null && scrollRect != this)
                {
                    return scrollRect;
                }

                parent = parent.parent;
            }

            return null;
        }
    }
}
