/*
 * Binds one chat message to a bubble and keeps its size in step with its text. SetItemData builds
 * the visible text (message text plus an optional sticker tag) and an extra line (emotion, voice
 * and generating markers), then hands the text to the ChatBubbleTextSelection child, which decides
 * whether it can be selected. Layout is deferred: SetItemData, OnEnable, width changes and the
 * font binding's FontReady event only raise a pending flag, and LateUpdate runs the mesh update
 * and layout rebuild once the font is ready. When the rebuilt height differs from the last
 * reported one, the SuperScrollView list is told so it can update the viewport. A fade-in runs on
 * request and is cancelled when the bubble is rebound to another message or disabled.
 */
using DG.Tweening;
using SuperScrollView;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace QFramework.Example
{
    /// <summary>
    /// 聊天气泡视图，负责角色/内容样式绑定。
    /// </summary>
    public class ChatBubbleItem : MonoBehaviour, IPointerClickHandler
    {
        [SerializeField] private TMP_Text textContent;
        [SerializeField] private ChatBubbleTextSelection textSelection;
        [SerializeField] private Text textExtra;
        [SerializeField] private Image imgBubbleBg;
        [SerializeField] private HorizontalLayoutGroup layoutGroup;
        [SerializeField] private CanvasGroup mAppearanceGroup;

        /// <summary>
        /// The running fade, kept so it can be killed before a new fade, on rebind and on disable.
        /// </summary>
        private Tween mAppearanceTween;
        /// <summary>
        /// LocalId of the last bound message, or null after binding null data; SetItemData compares
        /// against it to tell a rebind to a different message from an update of the same one.
        /// </summary>
        private string mBoundMessageId;
        private LanguageFontBinding mFontBinding;
        /// <summary>
        /// Raised by QueueLayout and cleared only in LateUpdate after a rebuild has actually run,
        /// so a queued pass waits while the font is not ready.
        /// </summary>
        private bool mLayoutPending;

        private void OnEnable()
        {
            // Resolved again on each enable; the FontReady handler added here is removed in
            // OnDisable, so a disabled bubble keeps no subscription.
            mFontBinding = textContent != null
                ? textContent.GetComponent<LanguageFontBinding>()
                : null;
            if (mFontBinding != null)
                mFontBinding.FontReady += QueueLayout;
            // Queues a pass on every enable, since content may have been set while the bubble was
            // inactive.
            QueueLayout();
        }

        private void QueueLayout()
        {
            mLayoutPending = true;
        }

        /// <summary>
        /// Width at the last layout pass; -1 means no pass has run yet, so the first dimension
        /// change always queues one.
        /// </summary>
        private float mLayoutWidth = -1f;

        private void OnRectTransformDimensionsChange()
        {
            // Height changes come from our own content sizing; only a width
            // change can alter wrapping and require a new layout pass.
            if (!Mathf.Approximately(((RectTransform)transform).rect.width,
                    mLayoutWidth))
                QueueLayout();
        }

        private void LateUpdate()
        {
            // Apply at most one lazily queued layout per frame after any
            // font-asset/content mutation within the same frame has finished.
            if (!mLayoutPending || textContent == null ||
                !textContent.enabled ||
                (mFontBinding != null && mFontBinding.enabled &&
                 !mFontBinding.IsReady))
                return;

            // Regenerates the TMP mesh first so the text's preferred size reflects the current
            // text and font before the layout rebuild reads it.
            textContent.ForceMeshUpdate();
            var rt = (RectTransform)transform;
            LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
            // Recording the width lets OnRectTransformDimensionsChange ignore the height change
            // this rebuild itself causes.
            mLayoutWidth = rt.rect.width;
            mLayoutPending = false;

            var item = GetComponent<LoopListViewItem2>();
            float viewHeight = rt.rect.height;
            // Reports only while the list shows this very item at its index, and only when the
            // height moved, so an unchanged height does not call OnItemSizeChanged each time a
            // pass runs.
            if (item != null && item.ParentListView != null &&
                item.ParentListView.GetShownItemByItemIndex(item.ItemIndex) == item &&
                !Mathf.Approximately(mReportedHeight, viewHeight))
            {
                // A width change may alter wrapped text height; propagate the
                // size change so SuperScrollView updates the viewport.
                mReportedHeight = viewHeight;
                item.ParentListView.OnItemSizeChanged(item.ItemIndex);
            }
        }

        /// <summary>
        /// Height last passed to OnItemSizeChanged; reset to -1 in OnDisable so the first pass
        /// after re-enabling always reports.
        /// </summary>
        private float mReportedHeight = -1f;

        public void PlayAppearance()
        {
            if (mAppearanceGroup == null) return;
            // Killing the previous tween stops two fades from driving alpha at once.
            mAppearanceTween?.Kill();
            mAppearanceGroup.alpha = 0f;
            // Fades from 0 to 1 over 0.32 seconds; SetUpdate(true) runs it on unscaled time, so it
            // still plays when Time.timeScale is 0.
            mAppearanceTween = mAppearanceGroup.DOFade(1f, 0.32f)
                .SetEase(Ease.InOutSine).SetUpdate(true);
        }

        private void OnDisable()
        {
            if (mFontBinding != null)
                mFontBinding.FontReady -= QueueLayout;
            mFontBinding = null;
            // Forgets the reported height so the next enable reports its size again.
            mReportedHeight = -1f;
            if (textSelection != null) textSelection.ClearMessageSelection();
            mAppearanceTween?.Kill();
            mAppearanceTween = null;
            // Restores full alpha so a bubble disabled mid-fade does not come back transparent.
            if (mAppearanceGroup != null) mAppearanceGroup.alpha = 1f;
        }

        public void SetColors(Color background, Color foreground)
        {
            if (imgBubbleBg != null) imgBubbleBg.color = background;
            if (textContent != null) textContent.color = foreground;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // The selection component opens its menu only for the right button.
            textSelection.ShowContextMenu(eventData);
        }

        /// <summary>
        /// 兼容接口，空实现。
        /// </summary>
        public void Init()
        {
        }

        public void SetItemData(ChatMessageData data, int index,
            string presentedText = null)
        {
            // Null data counts as id null, so binding null twice in a row is not treated as a
            // change.
            bool messageChanged = mBoundMessageId !=
                (data != null ? data.LocalId : null);
            // A different message must not inherit a running fade, so it is stopped and alpha set
            // back to 1.
            if (messageChanged)
            {
                mAppearanceTween?.Kill();
                mAppearanceTween = null;
                if (mAppearanceGroup != null)
                    mAppearanceGroup.alpha = 1f;
                mBoundMessageId = data != null ? data.LocalId : null;
            }

            // Selection is allowed for completed messages and for sent user messages, and only
            // when the presented text is the full message text; for example presentedText "Hel"
            // with Text "Hello" gives false.
            bool allowSelection = data != null &&
                (data.State == ChatMessageState.Completed ||
                 (data.Role == ChatRole.User &&
                  data.State == ChatMessageState.Sent)) &&
                (presentedText == null || presentedText == (data.Text ?? string.Empty));
            // messageChanged acts as resetSelection, so a rebind clears the selection while an
            // in-place update keeps it.
            textSelection.SetMessageText(BuildDisplayText(data, presentedText),
                                         messageChanged, allowSelection);

            if (textExtra != null)
            {
                var extra = BuildExtraText(data);
                textExtra.text = extra;
                textExtra.gameObject.SetActive(!string.IsNullOrEmpty(extra));
            }

            // Rebuilds at once for the current frame, then queues a LateUpdate pass that runs
            // after the font is ready and reports the height.
            LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);
            QueueLayout();
        }

        private string BuildDisplayText(ChatMessageData data, string presentedText)
        {
            if (data == null)
                return string.Empty;

            // presentedText overrides data.Text. With text "hi" and sticker "wave" the result is
            // "hi [sticker] wave"; with empty text it is "[sticker] wave".
            string visi = presentedText ?? data.Text ?? string.Empty;
            if (!string.IsNullOrEmpty(data.Sticker))
            {
                if (!string.IsNullOrEmpty(visi))
                    visi += " ";
                visi += "[sticker] " + data.Sticker;
            }

            return visi;
        }

        private string BuildExtraText(ChatMessageData data)
        {
            if (data == null)
                return string.Empty;
            // Parts are added in order (localized emotion prefix plus emotion, voice label,
            // generating label), and each part after the first is preceded by " | "; an empty
            // result hides the line.
            string extra = string.Empty;
            if (!string.IsNullOrEmpty(data.Emotion))
                extra = LanKit.GetLan("chat.emotionPrefix") + data.Emotion;
            if (data.HasAudio)
            {
                if (!string.IsNullOrEmpty(extra))
                    extra += " | ";
                extra += LanKit.GetLan("chat.voice");
            }
            if (data.State == ChatMessageState.Streaming)
            {
                if (!string.IsNullOrEmpty(extra))
                    extra += " | ";
                extra += LanKit.GetLan("chat.generating");
            }
            return extra;
        }
    }
}
