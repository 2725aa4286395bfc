/*
 * ScrollRect that maps mostly-vertical wheel scrolling onto the horizontal axis, then restores the
 * event's original delta in finally so the shared event data isn't left altered.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QFramework.Example
{
    public sealed class RechargeHorizontalScrollRect : ScrollRect
    {
        public override void OnScroll(PointerEventData eventData)
        {
            var original = eventData.scrollDelta;
            if (Mathf.Abs(original.y) > Mathf.Abs(original.x))
            {
                eventData.scrollDelta = new Vector2(original.y, 0);
            }
            try
            {
                base.OnScroll(eventData);
            }
            finally
            {
                eventData.scrollDelta = original;
            }
        }
    }
}
