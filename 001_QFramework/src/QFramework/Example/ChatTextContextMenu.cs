/*
 * A popup with Copy and Select All for one ChatBubbleTextSelection at a time. Show snapshots the
 * target's whole text and its ordered selected substring, activates the menu, places the panel
 * near the pointer but inside the root rect, and records the list's scroll position. Update closes
 * it when the target is no longer valid (disabled or text changed), on Escape, on wheel input, or
 * on a click outside the panel after the opening frame; list scrolling past a small threshold and
 * losing application focus also close it. Close only deactivates, and the resulting OnDisable
 * removes the scroll listener and clears all references.
 */
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
    public sealed class ChatTextContextMenu : MonoBehaviour
    {
        [SerializeField] private RectTransform mPanel;
        [SerializeField] private Button mCopy;
        [SerializeField] private Button mSelectAll;

        private ChatBubbleTextSelection mTarget;
        private ScrollRect mScrollRect;
        private Vector2 mScrollContentPosition;
        private string mWholeText;
        private string mSelectedText;
        private Camera mEventCamera;
        private int mOpenedFrame;

        private void Awake()
        {
            // Button handlers are added once, in Awake.
            mCopy.onClick.AddListener(Copy);
            mSelectAll.onClick.AddListener(SelectAll);
        }

        public void Show(ChatBubbleTextSelection target, Vector2 position,
                         Camera eventCamera)
        {
            // No menu for a disabled field or empty text.
            if (!target.isActiveAndEnabled || string.IsNullOrEmpty(target.text))
                return;

            // Closing first runs OnDisable, which removes the previous scroll listener and forgets
            // the previous target before the new one is stored.
            Close();
            mTarget = target;
            mWholeText = target.text;
            // Orders the range; anchor 8 and focus 2 select Substring(2, 6). Without a context
            // selection mSelectedText is null and Copy copies the whole text.
            int anchor = Mathf.Min(target.selectionStringAnchorPosition,
                target.selectionStringFocusPosition);
            int focus = Mathf.Max(target.selectionStringAnchorPosition,
                target.selectionStringFocusPosition);
            mSelectedText = target.HasContextSelection && focus > anchor
                ? mWholeText.Substring(anchor, focus - anchor) : null;
            mEventCamera = eventCamera;
            // Remembering the opening frame keeps the click that opened the menu from counting as
            // an outside click in Update.
            mOpenedFrame = Time.frameCount;
            gameObject.SetActive(true);
            transform.SetAsLastSibling();
            // Rebuilds the panel now so its rect size is current before it is used for clamping.
            LayoutRebuilder.ForceRebuildLayoutImmediate(mPanel);
            var root = (RectTransform)transform;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                root, position, eventCamera, out var local);
            // Offsets 6 units right and keeps x at least 8 units inside both sides; Max keeps the
            // upper bound from falling below the lower one. With xMin -400, xMax 400 and a panel
            // width of 200, x lies in [-392, 192].
            local.x = Mathf.Clamp(local.x + 6f,
                root.rect.xMin + 8f,
                Mathf.Max(root.rect.xMin + 8f,
                    root.rect.xMax - mPanel.rect.width - 8f));
            // Offsets 6 units down and clamps y to [yMin + panel height + 8, yMax - 8]; Min keeps
            // the lower bound from exceeding the upper one when the panel is taller than the root.
            local.y = Mathf.Clamp(local.y - 6f,
                Mathf.Min(root.rect.yMax - 8f,
                    root.rect.yMin + mPanel.rect.height + 8f),
                root.rect.yMax - 8f);
            mPanel.anchoredPosition = local;

            mScrollRect = target.ChatScrollRect;
            if (mScrollRect != null)
            {
                // Baseline for OnScrolled, which closes the menu once the list content has moved.
                mScrollContentPosition = mScrollRect.content.anchoredPosition;
                mScrollRect.onValueChanged.AddListener(OnScrolled);
            }
        }

        public void CloseFor(ChatBubbleTextSelection target)
        {
            // Only the owner of the open menu may close it, so one field cannot close a menu shown
            // for another.
            if (mTarget == target)
                Close();
        }

        public void Close()
        {
            if (gameObject.activeSelf)
                gameObject.SetActive(false);
        }

        /// <summary>
        /// Valid while the target is enabled and still shows the text that was snapshotted in Show.
        /// </summary>
        private bool TargetValid => mTarget != null &&
            mTarget.isActiveAndEnabled && mTarget.text == mWholeText;

        private void Update()
        {
            var input = NativeUIInput.For(this);
            if (!TargetValid || input.GetKeyDown(KeyCode.Escape) ||
                input.mouseScrollDelta.sqrMagnitude > 0f)
            {
                Close();
                return;
            }

            // Skips the outside-click test in the frame the menu opened.
            if (Time.frameCount == mOpenedFrame)
                return;
            if (input.GetMouseButtonDown(0) || input.GetMouseButtonDown(1))
            {
                // Clicks inside the panel are left to its buttons.
                if (!RectTransformUtility.RectangleContainsScreenPoint(
                    mPanel, input.mousePosition, mEventCamera))
                    Close();
            }
        }

        private void Copy()
        {
            // Copies the selected range, or the whole text when nothing was selected.
            if (TargetValid) GUIUtility.systemCopyBuffer = mSelectedText ?? mWholeText;
            Close();
        }

        private void SelectAll()
        {
            // The target is captured before Close, because Close triggers OnDisable, which clears
            // mTarget.
            var target = TargetValid ? mTarget : null;
            Close();
            target?.SelectEntireMessage();
        }

        private void OnScrolled(Vector2 delta)
        {
            // Closes once the content has moved more than 0.5 units, since 0.25 is the squared
            // distance.
            if (mScrollRect != null && (mScrollRect.content.anchoredPosition -
                mScrollContentPosition).sqrMagnitude > 0.25f)
                Close();
        }

        private void OnApplicationFocus(bool focused) { if (!focused) Close(); }

        private void OnDisable()
        {
            // Removes the listener added in Show, so a closed menu no longer reacts to list
            // scrolling.
            if (mScrollRect != null) mScrollRect.onValueChanged.RemoveListener(OnScrolled);
            mScrollRect = null;
            mTarget = null;
            mWholeText = null;
            mSelectedText = null;
        }
    }
}
