/*
 * Shows and hides a hint panel and makes room for it by raising the bottom edge of a viewport rect
 * while the panel is visible. Show restores the memo content, and ShowNotice swaps in a message
 * that can be hidden again after a realtime delay. Every show calls Hide first, so the reserved
 * height is returned before it is measured and added again, and the offset never piles up.
 */
using System.Collections;
using UnityEngine;

namespace QFramework.Example
{
    public sealed class ChatHintPresenter
    {
        private readonly ObviTroVisibilityMotion mMotion;
        private readonly RectTransform mRoot;
        private readonly RectTransform mViewport;
        private readonly float mSpacing;
        private readonly ChatHintContent mContent;
        /// <summary>
        /// The amount currently added to the viewport's offsetMin.y. Hide subtracts it and then
        /// zeroes it, so a second Hide leaves the viewport unchanged.
        /// </summary>
        private float mReservedHeight;
        private Coroutine mAutoHide;

        public ChatHintPresenter(ObviTroVisibilityMotion motion, RectTransform viewport, float spacing)
        {
            mMotion = motion;
            mContent = motion.GetComponent<ChatHintContent>();
            mRoot = (RectTransform)motion.transform;
            mViewport = viewport;
            // A negative spacing is treated as 0, so the reserved height is never smaller than the
            // panel itself.
            mSpacing = Mathf.Max(0f, spacing);
            mRoot.gameObject.SetActive(false);
        }

        public void Show()
        {
            Hide();
            if (mContent != null)
            {
                mContent.RestoreMemo();
            }

            ShowCurrentContent();
        }

        public void ShowNotice(string message, float duration = 0f)
        {
            if (mContent == null)
            {
                Debug.LogError("[ChatHintPresenter] ChatHintContent is missing on the hint prefab.", mMotion);
                return;
            }

            Hide();
            mRoot.gameObject.SetActive(true);
            mContent.SetNotice(message);
            ShowCurrentContent();
            if (duration > 0f)
            {
                // The coroutine runs on the ChatHintContent component because this class is not a
                // MonoBehaviour. WaitForSecondsRealtime keeps counting even while Time.timeScale
                // is zero.
                mAutoHide = mContent.StartCoroutine(HideAfterDelay(duration));
            }
        }

        private IEnumerator HideAfterDelay(float duration)
        {
            yield return new WaitForSecondsRealtime(duration);
            mAutoHide = null;
            Hide();
        }

        private void ShowCurrentContent()
        {
            mRoot.gameObject.SetActive(true);
            // The panel is activated before its height is read. Example: a height of 60 with
            // spacing 8 raises the viewport bottom by 68.
            mReservedHeight = mRoot.rect.height + mSpacing;
            mViewport.offsetMin += Vector2.up * mReservedHeight;
            // HideImmediate before Show makes the motion start from the hidden state on every
            // show.
            mMotion.HideImmediate();
            mMotion.Show();
        }

        public void Hide()
        {
            if (mAutoHide != null && mContent != null)
            {
                mContent.StopCoroutine(mAutoHide);
            }

            mAutoHide = null;
            if (mMotion != null)
            {
                mMotion.HideImmediate();
            }

            if (mRoot != null)
            {
                mRoot.gameObject.SetActive(false);
            }

            if (mViewport != null)
            {
                mViewport.offsetMin -= Vector2.up * mReservedHeight;
            }

            mReservedHeight = 0f;
        }
    }
}
