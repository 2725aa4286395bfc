/*
 * Forwards pointer drag and scroll events that the EventSystem sends to this UI element on to a
 * ScrollRect, so a child graphic that catches the pointer does not stop its scroll view from
 * scrolling. The target is the serialized ScrollRect if one is set. Otherwise it is the nearest
 * ScrollRect found by walking up the parents, looked up on first use. Begin, drag and end are
 * forwarded only for the left button, and every begin or drag step cancels the pending click.
 * Potential-drag setup and scroll-wheel events are forwarded for any button.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Assets.Scripts.UI
{
    /// <summary>
    /// 将 UI 子图形上由 EventSystem 派发的拖拽事件转交给父级 ScrollRect。
    /// 不引入项目架构依赖，可安全复用于 Launcher 与后续业务 UI。
    /// </summary>
    [DisallowMultipleComponent]
    public class UIDragToScrollRectForwarder :
        MonoBehaviour,
        IInitializePotentialDragHandler,
        IBeginDragHandler,
        IDragHandler,
        IEndDragHandler,
        IScrollHandler
    {
        [SerializeField] private ScrollRect mTargetScrollRect;

        /// <summary>
        /// Resolves the target lazily. An unset or destroyed reference compares equal to null under
        /// Unity's equality, so the parent search runs and its result is cached. If no parent has a
        /// ScrollRect, null comes back on each access and every handler does nothing.
        /// </summary>
        private ScrollRect TargetScrollRect
        {
            get
            {
                if (mTargetScrollRect == null)
                {
                    mTargetScrollRect = FindParentScrollRect();
                }

                return mTargetScrollRect;
            }
        }

        /// <summary>
        /// Forwarded without the button filter, which applies only to the begin, drag and end
        /// stages.
        /// </summary>
        public void OnInitializePotentialDrag(PointerEventData eventData)
        {
            TargetScrollRect?.OnInitializePotentialDrag(eventData);
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            // Right and middle button drags stop here, so the ScrollRect only sees left-button
            // drag sequences.
            if (!CanForwardDrag(eventData))
            {
                return;
            }

            // The click is cleared on every drag step, not only at the start, so releasing the
            // pointer after a drag does not also fire a click on the pressed element.
            CancelPendingClick(eventData);
            TargetScrollRect?.OnBeginDrag(eventData);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!CanForwardDrag(eventData))
            {
                return;
            }

            CancelPendingClick(eventData);
            TargetScrollRect?.OnDrag(eventData);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (!CanForwardDrag(eventData))
            {
                return;
            }

            TargetScrollRect?.OnEndDrag(eventData);
        }

        public void OnScroll(PointerEventData eventData)
        {
            TargetScrollRect?.OnScroll(eventData);
        }

        private bool CanForwardDrag(PointerEventData eventData)
        {
            return eventData != null && eventData.button == PointerEventData.InputButton.Left;
        }

        private static void CancelPendingClick(PointerEventData eventData)
        {
            // 拖拽已经成立时，不应再触发此前按下时预置的点击。
            eventData.eligibleForClick = false;
        }

        /// <summary>
        /// Starts from the parent rather than this object and returns the first match, which is the
        /// innermost enclosing ScrollRect.
        /// </summary>
        private ScrollRect FindParentScrollRect()
        {
            for (Transform current = transform.parent; current != null; current = current.parent)
            {
                ScrollRect scrollRect = current.GetComponent<ScrollRect>();
                if (scrollRect != null)
                {
                    return scrollRect;
                }
            }

            return null;
        }
    }
}
