/*
 * A collapsible news-feed row that shows a title and, when expanded, a body text, animating
 * between the two heights. Bind fills the row from data. The option button's click calls
 * ToggleExpand, which tells the owner about the new state and then calls SetExpanded. SetExpanded
 * measures the target height by laying the children out in that state, then either snaps to it or
 * tweens the row height and the body's vertical scale together. The owner learns of height changes
 * through the size callback, which fires on every tween frame and at the end. If language fonts
 * are not ready, measuring waits until LateUpdate, and hover or expansion lights the child object
 * named ImgSelect.
 */
using System;
using Assets.Scripts.UI;
using DG.Tweening;
using QFramework;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QFramework.Example
{
    public class UIMainNew_ChatPanel_HotspotWidget_ItemHotspot : UIElement
    {
        /// <summary>
        /// Shared by the height tween and the body scale tween, so both finish on the same frame.
        /// </summary>
        const float ExpandDuration = 0.3f;

        RectTransform mRectTransform;
        RectTransform mParentRect;
        VerticalLayoutGroup mLayoutGroup;
        GameObject mSelectionObject;
        EventTrigger mButtonEventTrigger;
        Tween mHeightTween;
        Tween mContentScaleTween;
        /// <summary>
        /// Receives the intended new state before SetExpanded runs; replaced by each Bind and
        /// cleared by ClearBinding and destruction.
        /// </summary>
        Action<UIMainNew_ChatPanel_HotspotWidget_ItemHotspot, bool> mExpansionChanged;
        /// <summary>
        /// Raised on each height tween update and after the final state is applied, so a scrolling
        /// parent can reposition following rows.
        /// </summary>
        Action<UIMainNew_ChatPanel_HotspotWidget_ItemHotspot> mSizeChanged;
        NewsFeedItemData mBoundData;
        /// <summary>
        /// -1 marks an unbound row; ClearBinding resets it.
        /// </summary>
        int mItemIndex = -1;

        bool mInitialized;
        bool mButtonEventsBound;
        bool mIsExpanded;
        bool mIsHovered;
        /// <summary>
        /// True only when the trimmed body is non-empty; it decides whether the row can expand,
        /// whether the body may show and whether the button is clickable.
        /// </summary>
        bool mHasContent;

        [SerializeField]
        public TextMeshProUGUI TmpTitle;
        [SerializeField]
        public TextMeshProUGUI TmpContent;
        [SerializeField]
        public Button BtnOption;

        public NewsFeedItemData BoundData { get { return mBoundData; } }
        public int ItemIndex { get { return mItemIndex; } }
        public bool IsExpanded { get { return mIsExpanded; } }

        void Awake()
        {
            EnsureInitialized();
        }

        /// <summary>
        /// Killing tweens with Kill(false) skips their OnComplete, so ApplyFinalState does not run.
        /// Any pending font relayout is also dropped.
        /// </summary>
        void OnDisable()
        {
            mFontLayoutDirty = false;
            KillHeightTween();
            mIsHovered = false;
            RefreshSelection();
        }

        /// <summary>
        /// Reuses the row for new data. Null data clears everything, and a requested expansion is
        /// applied instantly and only when the body has text.
        /// </summary>
        public void Bind(
            NewsFeedItemData data,
            int itemIndex,
            bool expanded,
            Action<UIMainNew_ChatPanel_HotspotWidget_ItemHotspot, bool> expansionChanged,
            Action<UIMainNew_ChatPanel_HotspotWidget_ItemHotspot> sizeChanged)
        {
            EnsureInitialized();
            // Stops the previous binding's tweens first, so a tween still running cannot finish
            // and apply the old height to the new data.
            KillHeightTween();

            mBoundData = data;
            mItemIndex = itemIndex;
            mExpansionChanged = expansionChanged;
            mSizeChanged = sizeChanged;
            mIsHovered = false;

            if (data == null)
            {
                ClearBinding();
                return;
            }

            if (TmpTitle != null)
                TmpTitle.text = data.Title?.Trim() ?? string.Empty;

            // A body of only whitespace trims to empty, which leaves mHasContent false: the button
            // is disabled and the row stays collapsed.
            var content = data.Body?.Trim() ?? string.Empty;
            mHasContent = !string.IsNullOrEmpty(content);

            if (TmpContent != null)
            {
                // The body always wraps and overflows, so its preferred height covers every line
                // once ApplyTextPreferredHeight sizes it.
                TmpContent.enableWordWrapping = true;
                TmpContent.overflowMode = TextOverflowModes.Overflow;
                TmpContent.text = content;
            }

            if (BtnOption != null)
                BtnOption.interactable = mHasContent;

            SetExpanded(expanded && mHasContent, true);
        }

        public void ClearBinding()
        {
            KillHeightTween();
            mBoundData = null;
            mItemIndex = -1;
            mExpansionChanged = null;
            mSizeChanged = null;
            mHasContent = false;
            mIsExpanded = false;
            mIsHovered = false;

            if (TmpTitle != null)
                TmpTitle.text = string.Empty;
            if (TmpContent != null)
            {
                TmpContent.text = string.Empty;
                // Zero scale plus inactive means a later animated expand starts from a flat body
                // rather than flashing at full size.
                SetContentScale(0f);
                TmpContent.gameObject.SetActive(false);
            }

            if (BtnOption != null)
                BtnOption.interactable = false;

            RefreshSelection();
        }

        /// <summary>
        /// Does nothing for rows with no body or no data; otherwise the owner hears the new state
        /// before the animation starts.
        /// </summary>
        public void ToggleExpand()
        {
            if (!mHasContent || mBoundData == null)
                return;

            var nextExpanded = !mIsExpanded;
            mExpansionChanged?.Invoke(this, nextExpanded);
            SetExpanded(nextExpanded);
        }

        public void SetExpanded(bool expanded, bool instant = false)
        {
            EnsureInitialized();
            expanded = expanded && mHasContent;
            // Spacing is re-applied on every call, so a language switch shows on the next expand,
            // collapse or rebind.
            var language = GameApp.Interface.GetModel<SettingModel>().CurrentLanguage.Value;
            ApplyLanguageSpacing(language);
            mIsExpanded = expanded;

            if (TmpTitle != null)
            {
                // A collapsed title is one ellipsized line, and an expanded title wraps to show
                // all of it.
                TmpTitle.enableWordWrapping = expanded;
                TmpTitle.overflowMode = expanded ? TextOverflowModes.Overflow : TextOverflowModes.Ellipsis;
            }

            SetContentVisible(expanded);
            // mIsExpanded and visibility are already updated, but measuring is postponed;
            // LateUpdate redoes this call instantly once the fonts are ready.
            if (!FontsReady())
            {
                mFontLayoutDirty = true;
                RefreshSelection();
                return;
            }

            var targetHeight = MeasureHeight(expanded);
            RefreshSelection();
            // Without a RectTransform or a positive measured height, only visibility is updated
            // and the height is left alone.
            if (mRectTransform == null || targetHeight <= 0f)
            {
                SetContentVisible(expanded);
                return;
            }

            if (instant)
            {
                ApplyFinalState(expanded, targetHeight);
                return;
            }

            // In both directions the body stays active during the tween so its scale animation can
            // be seen; ApplyFinalState hides it afterwards when collapsing.
            SetContentVisible(true);
            if (expanded)
            {
                // The body gets its full height before the tween, so only scaleY animates and the
                // text does not reflow mid-animation.
                ApplyContentPreferredHeight();
                RebuildLayout();
            }
            PlayHeightTween(targetHeight, expanded);
            PlayContentScaleTween(expanded);
        }

        /// <summary>
        /// Runs once. It records the title's height and both spacings as first seen; these later
        /// serve as the collapsed minimum and the non-English spacing.
        /// </summary>
        void EnsureInitialized()
        {
            if (mInitialized)
                return;

            mRectTransform = transform as RectTransform;
            mCollapsedTitleHeight = TmpTitle != null ? TmpTitle.rectTransform.rect.height : 0f;
            mTitleCharacterSpacing = TmpTitle != null ? TmpTitle.characterSpacing : 0f;
            mContentCharacterSpacing = TmpContent != null ? TmpContent.characterSpacing : 0f;
            mTitleFont = TmpTitle != null ? TmpTitle.GetComponent<LanguageFontBinding>() : null;
            mContentFont = TmpContent != null ? TmpContent.GetComponent<LanguageFontBinding>() : null;
            if (mTitleFont != null)
                mTitleFont.FontReady += OnFontReady;
            if (mContentFont != null)
                mContentFont.FontReady += OnFontReady;
            mParentRect = mRectTransform != null ? mRectTransform.parent as RectTransform : null;
            mLayoutGroup = GetComponent<VerticalLayoutGroup>();
            // Children keep their own heights instead of being stretched, which is what
            // MeasureLayoutChildrenHeight sums.
            if (mLayoutGroup != null)
                mLayoutGroup.childForceExpandHeight = false;
            var selectObj = transform.Find("ImgSelect");
            mSelectionObject = selectObj != null ? selectObj.gameObject : null;

            BindButtonEvents();
            mInitialized = true;
            RefreshSelection();
        }

        /// <summary>
        /// Guarded by a flag, and RemoveListener before AddListener keeps a single click handler;
        /// the drag forwarder component is added so drags on the button can reach a parent scroll
        /// view.
        /// </summary>
        void BindButtonEvents()
        {
            if (mButtonEventsBound || BtnOption == null)
                return;

            BtnOption.onClick.RemoveListener(ToggleExpand);
            BtnOption.onClick.AddListener(ToggleExpand);
            BtnOption.gameObject.GetOrAddComponent<UIDragToScrollRectForwarder>();

            mButtonEventTrigger = BtnOption.gameObject.GetComponent<EventTrigger>();
            if (mButtonEventTrigger == null)
                mButtonEventTrigger = BtnOption.gameObject.AddComponent<EventTrigger>();

            // Removes every existing entry on the EventTrigger, including any from the prefab,
            // leaving only the two hover handlers.
            mButtonEventTrigger.triggers.Clear();
            AddEventTrigger(EventTriggerType.PointerEnter, OnPointerEnter);
            AddEventTrigger(EventTriggerType.PointerExit, OnPointerExit);
            mButtonEventsBound = true;
        }

        /// <summary>
        /// The body's font is checked only when expanded, because a collapsed row hides the body;
        /// SetExpanded updates mIsExpanded before calling this.
        /// </summary>
        bool FontsReady()
        {
            var titleReady = LanguageFontBinding.EnsureReady(TmpTitle);
            var contentReady = !mIsExpanded || LanguageFontBinding.EnsureReady(TmpContent);
            return titleReady && contentReady;
        }

        /// <summary>
        /// Only flags the row; LateUpdate does the relayout, so several font events in one frame
        /// cause a single pass.
        /// </summary>
        void OnFontReady()
        {
            mFontLayoutDirty = true;
        }

        /// <summary>
        /// For English, positive spacing is clamped to 0 and negative spacing is kept: an original
        /// 2 becomes 0 and -1 stays -1. Other languages get the original value back.
        /// </summary>
        void ApplyLanguageSpacing(LanguageType language)
        {
            var compact = language == LanguageType.English;
            if (TmpTitle != null)
                TmpTitle.characterSpacing = compact ? Mathf.Min(0f, mTitleCharacterSpacing) : mTitleCharacterSpacing;
            if (TmpContent != null)
                TmpContent.characterSpacing = compact ? Mathf.Min(0f, mContentCharacterSpacing) : mContentCharacterSpacing;
        }

        /// <summary>
        /// Needs bound data and ready fonts; it reapplies the current state instantly and then
        /// informs the owner of the new size.
        /// </summary>
        void LateUpdate()
        {
            if (!mFontLayoutDirty || mBoundData == null || !FontsReady())
                return;
            mFontLayoutDirty = false;
            SetExpanded(mIsExpanded, true);
            NotifySizeChanged();
        }

        void AddEventTrigger(EventTriggerType eventType, UnityEngine.Events.UnityAction<BaseEventData> callback)
        {
            var entry = new EventTrigger.Entry
            {
                eventID = eventType
            };
            entry.callback.AddListener(callback);
            mButtonEventTrigger.triggers.Add(entry);
        }

        void OnPointerEnter(BaseEventData eventData)
        {
            mIsHovered = true;
            RefreshSelection();
        }

        void OnPointerExit(BaseEventData eventData)
        {
            mIsHovered = false;
            RefreshSelection();
        }

        /// <summary>
        /// Temporarily shows or hides the body to match the target state and sizes the texts. It
        /// then sums the child heights and restores the body's earlier active state, so the visible
        /// row does not jump before the tween.
        /// </summary>
        float MeasureHeight(bool includeContent)
        {
            if (mRectTransform == null)
                return 0f;

            var restoreContent = TmpContent != null && TmpContent.gameObject.activeSelf;
            SetContentVisible(includeContent);
            RebuildLayout();
            if (includeContent)
            {
                ApplyTextPreferredHeight(TmpTitle);
            }
            else if (TmpTitle != null)
            {
                // An unbounded width gives a one-line height, never below the initial title
                // height: with an initial 40 and a preferred 31.2, ceil gives 32 and the result is
                // 40.
                var preferred = TmpTitle.GetPreferredValues(TmpTitle.text, float.PositiveInfinity, float.PositiveInfinity);
                TmpTitle.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(mCollapsedTitleHeight, Mathf.Ceil(preferred.y)));
            }

            if (includeContent)
                ApplyContentPreferredHeight();

            RebuildLayout();
            var childHeight = MeasureLayoutChildrenHeight();
            SetContentVisible(restoreContent);
            RebuildLayout();
            // Falls back to the row's current height when no child contributes any height.
            return childHeight > 0f ? childHeight : mRectTransform.rect.height;
        }

        bool mFontLayoutDirty;
        float mCollapsedTitleHeight;
        float mTitleCharacterSpacing;
        float mContentCharacterSpacing;
        LanguageFontBinding mTitleFont;
        LanguageFontBinding mContentFont;

        void ApplyContentPreferredHeight()
        {
            if (TmpContent == null || !mHasContent)
                return;

            ApplyTextPreferredHeight(TmpContent);
        }

        /// <summary>
        /// ForceMeshUpdate first, so the preferred size reflects the current text and font. The
        /// width comes from the rect or else sizeDelta, and preferredHeight is the fallback when
        /// both are zero. A non-positive result leaves the size unchanged.
        /// </summary>
        static void ApplyTextPreferredHeight(TextMeshProUGUI text)
        {
            if (text == null)
                return;

            text.ForceMeshUpdate();
            var rect = text.rectTransform;
            var width = rect.rect.width;
            if (width <= 0f)
                width = rect.sizeDelta.x;
            var preferred = width > 0f
                ? text.GetPreferredValues(text.text, width, float.PositiveInfinity)
                : new Vector2(0f, text.preferredHeight);
            if (preferred.y > 0f)
                rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Ceil(preferred.y));
        }

        /// <summary>
        /// Sums the padding, the active children that the layout does not ignore, and spacing
        /// between those children only. Padding 10+10, spacing 4 and children of 40 and 60.4 give
        /// 124.4, which rounds up to 125.
        /// </summary>
        float MeasureLayoutChildrenHeight()
        {
            var total = 0f;
            var spacing = mLayoutGroup != null ? mLayoutGroup.spacing : 0f;
            if (mLayoutGroup != null)
                total += mLayoutGroup.padding.top + mLayoutGroup.padding.bottom;

            var included = 0;
            for (var i = 0; i < mRectTransform.childCount; i++)
            {
                var child = mRectTransform.GetChild(i) as RectTransform;
                if (child == null || !child.gameObject.activeSelf || IsIgnoredByLayout(child))
                    continue;

                if (included > 0)
                    total += spacing;

                // A child with no rect height yet falls back to sizeDelta.y, and a negative value
                // counts as 0.
                var childHeight = child.rect.height > 0f ? child.rect.height : child.sizeDelta.y;
                total += Mathf.Max(0f, childHeight);
                included++;
            }

            return Mathf.Ceil(total);
        }

        static bool IsIgnoredByLayout(RectTransform child)
        {
            var layoutElement = child.GetComponent<LayoutElement>();
            return layoutElement != null && layoutElement.ignoreLayout;
        }

        void PlayHeightTween(float targetHeight, bool expanded)
        {
            KillHeightTween();

            var size = mRectTransform.sizeDelta;
            size.y = targetHeight;

            // Only y changes and x is kept. SetLink ties the tween to this GameObject, and
            // OnComplete snaps to the exact final state.
            mHeightTween = mRectTransform
                .DOSizeDelta(size, ExpandDuration)
                .SetEase(Ease.OutCubic)
                .SetLink(gameObject)
                .OnUpdate(NotifySizeChanged)
                .OnComplete(() =>
                {
                    mHeightTween = null;
                    ApplyFinalState(expanded, targetHeight);
                });
        }

        /// <summary>
        /// Also rebuilds the parent's layout, so sibling rows move to match the new height.
        /// </summary>
        void ApplyFinalState(bool expanded, float targetHeight)
        {
            SetContentVisible(expanded);
            SetContentScale(expanded ? 1f : 0f);
            if (mRectTransform != null)
            {
                var size = mRectTransform.sizeDelta;
                size.y = targetHeight;
                mRectTransform.sizeDelta = size;
            }

            RebuildLayout();
            if (mParentRect != null)
                LayoutRebuilder.ForceRebuildLayoutImmediate(mParentRect);
            NotifySizeChanged();
        }

        void PlayContentScaleTween(bool expanded)
        {
            KillContentScaleTween();
            if (TmpContent == null)
                return;

            // Runs alongside the height tween with the same duration and ease.
            mContentScaleTween = TmpContent.rectTransform
                .DOScaleY(expanded ? 1f : 0f, ExpandDuration)
                .SetEase(Ease.OutCubic)
                .SetLink(gameObject)
                .OnComplete(() => mContentScaleTween = null);
        }

        void SetContentScale(float scaleY)
        {
            if (TmpContent == null)
                return;

            var scale = TmpContent.rectTransform.localScale;
            scale.y = scaleY;
            TmpContent.rectTransform.localScale = scale;
        }

        /// <summary>
        /// The body can never be shown without text, and SetActive is called only when the state
        /// actually changes.
        /// </summary>
        void SetContentVisible(bool visible)
        {
            visible = visible && mHasContent;
            if (TmpContent != null && TmpContent.gameObject.activeSelf != visible)
                TmpContent.gameObject.SetActive(visible);
        }

        /// <summary>
        /// The overlay is shown while hovered or expanded, and either one keeps it on.
        /// </summary>
        void RefreshSelection()
        {
            var shouldSelect = mIsHovered || mIsExpanded;
            if (mSelectionObject != null && mSelectionObject.activeSelf != shouldSelect)
                mSelectionObject.SetActive(shouldSelect);
        }

        void RebuildLayout()
        {
            if (mRectTransform != null)
                LayoutRebuilder.ForceRebuildLayoutImmediate(mRectTransform);
            mRectTransform?.ForceUpdateRectTransforms();
        }

        void NotifySizeChanged()
        {
            mSizeChanged?.Invoke(this);
        }

        /// <summary>
        /// Besides the stored tween, DOKill removes any other tween on this row's RectTransform and
        /// on the body's transform, with no completion callbacks.
        /// </summary>
        void KillHeightTween()
        {
            if (mHeightTween != null && mHeightTween.IsActive())
                mHeightTween.Kill(false);
            mHeightTween = null;

            mRectTransform?.DOKill(false);
            KillContentScaleTween();
        }

        void KillContentScaleTween()
        {
            if (mContentScaleTween != null && mContentScaleTween.IsActive())
                mContentScaleTween.Kill(false);
            mContentScaleTween = null;
            TmpContent?.rectTransform.DOKill(false);
        }

        /// <summary>
        /// Unsubscribes from both font bindings so they no longer hold this handler, and detaches
        /// the click listener and owner callbacks.
        /// </summary>
        protected override void OnBeforeDestroy()
        {
            if (mTitleFont != null)
                mTitleFont.FontReady -= OnFontReady;
            if (mContentFont != null)
                mContentFont.FontReady -= OnFontReady;
            KillHeightTween();
            if (BtnOption != null)
                BtnOption.onClick.RemoveListener(ToggleExpand);
            mExpansionChanged = null;
            mSizeChanged = null;
        }

        /// <summary>
        /// Drops the three serialized references; the components themselves are left untouched.
        /// </summary>
        public void Clear()
        {
            TmpTitle = null;
            TmpContent = null;
            BtnOption = null;
        }

        public override string ComponentName
        {
            get { return "UIMainNew_ChatPanel_HotspotWidget_ItemHotspot"; }
        }
    }
}
