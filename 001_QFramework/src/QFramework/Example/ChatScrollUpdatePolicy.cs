/*
 * Pure decisions for a chat scroll view: whether the user is scrolling, whether the view sits at
 * the bottom, and whether an update should snap to the bottom or keep the bottom anchored.
 */
using System;

namespace QFramework.Example
{
    public static class ChatScrollUpdatePolicy
    {
        public const float DefaultUserScrollVelocityThreshold = 5f;

        public static bool IsUserScrollActive(bool isDragging, float verticalVelocity)
        {
            return IsUserScrollActive(isDragging, verticalVelocity, DefaultUserScrollVelocityThreshold);
        }

        public static bool IsUserScrollActive(bool isDragging, float verticalVelocity, float velocityThreshold)
        {
            // Velocity is compared by magnitude. With the default of 5, a velocity of -6 counts as
            // active but exactly 5 does not.
            return isDragging || Math.Abs(verticalVelocity) > velocityThreshold;
        }

        public static bool IsNearBottom(float verticalNormalizedPosition, float contentHeight, float viewportHeight, float bottomThreshold)
        {
            // Content no taller than the viewport always counts as at the bottom. Otherwise the
            // normalized position must be at or below the threshold, where 0 is the bottom in
            // Unity's ScrollRect.
            return contentHeight <= viewportHeight || verticalNormalizedPosition <= bottomThreshold;
        }

        public static bool ShouldAutoScrollToBottom(bool wasNearBottom, bool isUserScrollActive, bool moveToBottom, bool updatedLastItem)
        {
            return wasNearBottom && !isUserScrollActive && (moveToBottom || updatedLastItem);
        }

        public static bool ShouldMaintainBottomAnchor(bool wasNearBottom, bool isUserScrollActive, bool updatedLastItem)
        {
            // Narrower than ShouldAutoScrollToBottom: only an update to the last item keeps the
            // anchor, and a plain move-to-bottom request does not.
            return wasNearBottom && !isUserScrollActive && updatedLastItem;
        }
    }
}
