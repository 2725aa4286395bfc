/*
 * Shows one calendar day: the day number, optional secondary text, a marker count and state
 * images. It reports clicks and hover changes to its owner. The owner calls Initialize once to
 * supply callbacks, and calls Bind on each refresh to supply the date and the selected,
 * last-selected and today flags. Hover is tracked locally from pointer events. RefreshVisualState
 * turns these flags into at most one highlight image plus an independent out-of-month overlay.
 * Clicks arrive through the Button's onClick when a Button is assigned, and otherwise through
 * IPointerClickHandler.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QFramework.Example.Calendar
{
    /// <summary>
    /// 单个日期格子的视图组件，负责展示数字、状态图、副文本，并把点击和 hover 回传给日历。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MemoCalendarDayCell : MonoBehaviour,
        IPointerEnterHandler,
        IPointerExitHandler,
        IPointerClickHandler
    {
        [SerializeField] private Button button;
        [SerializeField] private Image backgroundImage;
        [SerializeField] private Image otherMonthImage;
        [SerializeField] private Image hoverImage;
        [SerializeField] private Image selectedImage;
        [SerializeField] private Image lastImage;
        [SerializeField] private Image todayImage;
        [SerializeField] private GameObject markerRoot;
        [SerializeField] private TMPro.TMP_Text dayText;
        [SerializeField] private TMPro.TMP_Text secondaryText;
        [SerializeField] private Image additionalImage;
        [SerializeField] private TMPro.TMP_Text additionalText;
        /// <summary>
        /// Default text colors. ApplyVisualStyleFrom may overwrite them with another cell's values.
        /// </summary>
        [SerializeField] private Color currentMonthTextColor = new Color32(32, 36, 40, 255);
        [SerializeField] private Color otherMonthTextColor = new Color32(145, 153, 160, 255);
        [SerializeField] private Color selectedTextColor = Color.white;
        [SerializeField] private Color disabledTextColor = new Color32(170, 176, 182, 255);

        private Action<MemoCalendarDayCell> mClickHandler;
        private Action<MemoCalendarDayCell, bool> mHoverHandler;
        private CalendarDayInfo mInfo;
        /// <summary>
        /// False until the first Bind. The calendar ignores clicks while this is false.
        /// </summary>
        private bool mHasInfo;
        private bool mInteractable = true;
        private bool mHovered;
        private bool mSelected;
        private bool mLastSelected;
        private bool mToday;

        /// <summary>
        /// 当前格子绑定的日期；未绑定时返回默认值。
        /// </summary>
        public DateTime Date => mInfo.Date;

        /// <summary>
        /// 是否已经绑定了有效的日期数据。
        /// </summary>
        public bool HasInfo => mHasInfo;

        private void Awake()
        {
            // Registered in both Awake and OnEnable. RegisterButton removes the listener before
            // adding it, so it is never doubled.
            RegisterButton();
        }

        private void OnEnable()
        {
            RegisterButton();
        }

        private void OnDisable()
        {
            if (button != null)
            {
                button.onClick.RemoveListener(HandleClick);
            }

            // Hover is cleared so a cell disabled while hovered does not come back showing the
            // hover image.
            mHovered = false;
            RefreshVisualState();
        }

        private void OnValidate()
        {
            if (Application.isPlaying)
            {
                RefreshVisualState();
            }
        }

        /// <summary>
        /// 使用外部回调初始化当前格子的点击和 hover 行为。
        /// </summary>
        /// <param name="clickHandler">点击格子时要调用的回调。</param>
        /// <param name="hoverHandler">hover 状态变化时要调用的回调。</param>
        public void Initialize(Action<MemoCalendarDayCell> clickHandler, Action<MemoCalendarDayCell, bool> hoverHandler)
        {
            mClickHandler = clickHandler;
            mHoverHandler = hoverHandler;
            RegisterButton();
            RefreshVisualState();
        }

        /// <summary>
        /// 使用指定日期数据和状态刷新当前格子的内容与状态图。
        /// </summary>
        /// <param name="info">当前格子要显示的日期信息。</param>
        /// <param name="secondary">附加在格子上的副文本。</param>
        /// <param name="markerCount">当前日期的标记数量。</param>
        /// <param name="selected">当前格子是否为最近一次选中的日期。</param>
        /// <param name="lastSelected">当前格子是否为上一次选中的日期。</param>
        /// <param name="today">当前格子是否对应今天。</param>
        public void Bind(CalendarDayInfo info, string secondary, int markerCount, bool selected, bool lastSelected, bool today)
        {
            mInfo = info;
            mHasInfo = true;
            mSelected = selected;
            mLastSelected = lastSelected;
            mToday = today;
            mInteractable = true;
            // Binding resets hover, so a refresh under the pointer clears the hover highlight
            // until the pointer enters again.
            mHovered = false;

            if (dayText != null)
            {
                dayText.text = info.Date.Day.ToString();
            }

            if (secondaryText != null)
            {
                secondaryText.text = secondary ?? string.Empty;
            }

            if (markerRoot != null)
            {
                // The marker root, the additional image and its count text appear only for a count
                // above zero. A count of 3 shows "3", and zero shows an empty string.
                markerRoot.SetActive(markerCount > 0);
            }

            var showAdditional = markerCount > 0;
            SetActive(additionalImage, showAdditional);
            if (additionalText != null)
            {
                additionalText.text = showAdditional ? markerCount.ToString() : string.Empty;
            }

            RefreshVisualState();
        }

        /// <summary>
        /// Copies the four text colors, plus the colors of the state images and the count text,
        /// from the template cell. Sprites and layout are left alone, and a null or self source is
        /// ignored.
        /// </summary>
        public void ApplyVisualStyleFrom(MemoCalendarDayCell source)
        {
            if (source == null || source == this)
            {
                return;
            }

            currentMonthTextColor = source.currentMonthTextColor;
            otherMonthTextColor = source.otherMonthTextColor;
            selectedTextColor = source.selectedTextColor;
            disabledTextColor = source.disabledTextColor;

            CopyImageColor(source.backgroundImage, backgroundImage);
            CopyImageColor(source.otherMonthImage, otherMonthImage);
            CopyImageColor(source.hoverImage, hoverImage);
            CopyImageColor(source.selectedImage, selectedImage);
            CopyImageColor(source.lastImage, lastImage);
            CopyImageColor(source.todayImage, todayImage);
            CopyImageColor(source.additionalImage, additionalImage);
            CopyTextColor(source.additionalText, additionalText);

            RefreshVisualState();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!mInteractable)
            {
                return;
            }

            // The hover sound plays only when the pointer enters a cell that is neither already
            // hovered nor selected. The hover callback still fires for selected cells.
            if (!mHovered && !mSelected)
            {
                UIAudioService.Play(UIAudioEvent.Hover);
            }

            mHovered = true;
            mHoverHandler?.Invoke(this, true);
            RefreshVisualState();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Exit has no interactable check, so hover always clears.
            mHovered = false;
            mHoverHandler?.Invoke(this, false);
            RefreshVisualState();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // When a Button is assigned, its onClick already calls HandleClick, so handling the
            // pointer click as well would select twice.
            if (button == null)
            {
                HandleClick();
            }
        }

        private void HandleClick()
        {
            if (!mInteractable || !mHasInfo)
            {
                return;
            }

            mClickHandler?.Invoke(this);
        }

        private void RegisterButton()
        {
            if (button == null)
            {
                return;
            }

            button.onClick.RemoveListener(HandleClick);
            button.onClick.AddListener(HandleClick);
        }

        private void RefreshVisualState()
        {
            // Highlights are exclusive, by priority: selected, hovered, last-selected, today. A
            // selected cell that is also today shows only the selected image, and a hovered cell
            // that was last selected shows only the hover image.
            var isSelected = mSelected;
            var isHovered = !isSelected && mHovered;
            var isLastSelected = !isSelected && !isHovered && mLastSelected;
            var isToday = !isSelected && !isHovered && !isLastSelected && mToday;
            // Unbound cells never show the out-of-month overlay.
            var isOutOfCurrentMonth = mHasInfo && !mInfo.IsInCurrentMonth;

            SetActive(otherMonthImage, isOutOfCurrentMonth);
            SetActive(selectedImage, isSelected);
            SetActive(hoverImage, isHovered);
            SetActive(lastImage, isLastSelected);
            SetActive(todayImage, isToday);

            if (backgroundImage != null)
            {
                backgroundImage.gameObject.SetActive(true);
            }

            var textColor = ResolveTextColor();
            if (dayText != null)
            {
                dayText.color = textColor;
            }

            if (secondaryText != null)
            {
                secondaryText.color = mInfo.IsInCurrentMonth ? otherMonthTextColor : disabledTextColor;
            }
        }

        private Color ResolveTextColor()
        {
            // Priority is: not interactable, then selected, then unbound or out of month, then the
            // current-month color.
            if (!mInteractable)
            {
                return disabledTextColor;
            }

            if (mSelected)
            {
                return selectedTextColor;
            }

            if (!mHasInfo || !mInfo.IsInCurrentMonth)
            {
                return otherMonthTextColor;
            }

            return currentMonthTextColor;
        }

        /// <summary>
        /// Null-tolerant, so unassigned optional images are skipped.
        /// </summary>
        private static void SetActive(Component component, bool active)
        {
            if (component != null)
            {
                component.gameObject.SetActive(active);
            }
        }

        private static void CopyImageColor(Image source, Image target)
        {
            if (source != null && target != null)
            {
                target.color = source.color;
            }
        }

        private static void CopyTextColor(TMPro.TMP_Text source, TMPro.TMP_Text target)
        {
            if (source != null && target != null)
            {
                target.color = source.color;
            }
        }

    }
}
