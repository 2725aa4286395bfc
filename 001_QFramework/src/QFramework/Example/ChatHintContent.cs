/*
 * Switches a hint panel between its authored memo layout and a notice layout, where the
 * description text stretches over the whole panel and the panel is sized to fit the message. The
 * first call to SetNotice or RestoreMemo takes a snapshot of the panel size, the description text,
 * whether the example is shown, and the description rect; RestoreMemo puts all of these back.
 * While a notice is showing, a FontReady event from a LanguageFontBinding on the description runs
 * the fit again, because new font metrics change the text's preferred size.
 */
using TMPro;
using UnityEngine;

namespace QFramework.Example
{
    public sealed class ChatHintContent : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI mDescription;
        [SerializeField] private TextMeshProUGUI mExample;
        [SerializeField] private Vector2 mNoticePadding = new Vector2(32f, 20f);
        [SerializeField] private float mNoticeMinimumHeight = 48f;

        /// <summary>
        /// Also serves as the "already cached" flag for Cache. It stays null until the first
        /// SetNotice or RestoreMemo, so ResizeNotice must not run before one of them.
        /// </summary>
        private RectTransform mRoot;
        private string mMemoDescription;
        private Vector2 mMemoSize;
        private Vector2 mTextAnchorMin;
        private Vector2 mTextAnchorMax;
        private Vector2 mTextPosition;
        private Vector2 mTextSize;
        private bool mExampleActive;
        /// <summary>
        /// Guards ResizeNotice so that a FontReady event arriving after RestoreMemo leaves the memo
        /// layout's size alone.
        /// </summary>
        private bool mShowingNotice;
        private LanguageFontBinding mFontBinding;

        private void OnEnable()
        {
            // The binding is looked up on each enable and the handler is removed in OnDisable, so
            // a disabled panel holds no subscription.
            mFontBinding = mDescription.GetComponent<LanguageFontBinding>();
            if (mFontBinding != null)
            {
                mFontBinding.FontReady += ResizeNotice;
            }
        }

        private void OnDisable()
        {
            if (mFontBinding != null)
            {
                mFontBinding.FontReady -= ResizeNotice;
            }
        }

        private void Cache()
        {
            // The snapshot is taken once. Later calls keep the layout seen before the first notice
            // rather than capturing a notice layout.
            if (mRoot != null)
            {
                return;
            }

            mRoot = (RectTransform)transform;
            mMemoSize = mRoot.sizeDelta;
            mMemoDescription = mDescription.text;
            mExampleActive = mExample.gameObject.activeSelf;

            RectTransform description = mDescription.rectTransform;
            mTextAnchorMin = description.anchorMin;
            mTextAnchorMax = description.anchorMax;
            mTextPosition = description.anchoredPosition;
            mTextSize = description.sizeDelta;
        }

        public void SetNotice(string message)
        {
            Cache();
            mShowingNotice = true;
            mDescription.text = message;
            mExample.gameObject.SetActive(false);

            RectTransform description = mDescription.rectTransform;
            description.anchorMin = Vector2.zero;
            description.anchorMax = Vector2.one;
            description.anchoredPosition = Vector2.zero;
            // Stretched anchors with a negative sizeDelta inset the text. With padding (32, 20)
            // the text is 32 narrower and 20 shorter than the panel, split between both sides.
            description.sizeDelta = -mNoticePadding;
            ResizeNotice();
        }

        private void ResizeNotice()
        {
            if (!mShowingNotice)
            {
                return;
            }

            // Example: preferred 200x30 with the default padding gives a width of Ceil(232) = 232
            // and a height of Max(48, 50) = 50. A one-line text 20 high would give 40, which is
            // raised to the 48 minimum.
            Vector2 preferred = mDescription.GetPreferredValues(mDescription.text);
            mRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Ceil(preferred.x + mNoticePadding.x));
            mRoot.SetSizeWithCurrentAnchors(
                RectTransform.Axis.Vertical,
                Mathf.Max(mNoticeMinimumHeight, Mathf.Ceil(preferred.y + mNoticePadding.y)));
        }

        public void RestoreMemo()
        {
            Cache();
            mShowingNotice = false;
            mDescription.text = mMemoDescription;
            mExample.gameObject.SetActive(mExampleActive);
            mRoot.sizeDelta = mMemoSize;

            RectTransform description = mDescription.rectTransform;
            description.anchorMin = mTextAnchorMin;
            description.anchorMax = mTextAnchorMax;
            description.anchoredPosition = mTextPosition;
            description.sizeDelta = mTextSize;
        }
    }
}
