/*
 * Drives a month-view calendar UI. It keeps the shown month normalized to its first day, the
 * current and previous selection, a first weekday of Sunday or Monday, and optional text and
 * marker providers. Every state change goes through Refresh, which builds the month grid with
 * CalendarMonthBuilder, updates the title, week headers, row visibility and each day cell's
 * binding, and then schedules one layout rebuild for the next frame. Day cells are initialized
 * once with callbacks, so a click flows back into SelectDate. State is updated and the view
 * refreshed before MonthChanged and DateSelected are raised, so listeners see the new UI.
 */
using System;
using System.Collections;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example.Calendar
{
    /// <summary>
    /// 月度日历组件，负责月份数据驱动、selection 状态同步和布局刷新。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MemoCalendar : MonoBehaviour
    {
        private const string DefaultMonthTitleFormat = "yyyy / MM";

        [SerializeField] private TMPro.TMP_Text tmpMonthAndYear;
        [SerializeField] private Button btnLastMonth;
        [SerializeField] private Button btnNextMonth;
        [SerializeField] private Button btnSetting;
        [SerializeField] private Transform weekHeader;
        [SerializeField] private Transform dailyBody;
        [SerializeField] private Transform[] weekRows;
        [SerializeField] private TMPro.TMP_Text[] weekHeaderLabels;
        [SerializeField] private MemoCalendarDayCell[] dayCells;
        [SerializeField] private DayOfWeek firstDayOfWeek = DayOfWeek.Monday;
        [SerializeField] private string monthTitleFormat = DefaultMonthTitleFormat;
        [SerializeField] private bool hideFullyOutOfMonthRows = true;

        /// <summary>
        /// The default value means "not yet set". EnsureCurrentMonth fills it with the first day of
        /// today's month on the first Refresh.
        /// </summary>
        private DateTime mCurrentMonth;
        private DateTime? mSelectedDate;
        /// <summary>
        /// Holds the previous distinct selection. It is shown with its own image and is replaced
        /// only when a different day is selected.
        /// </summary>
        private DateTime? mLastSelectedDate;
        private ICalendarSecondaryTextProvider mSecondaryTextProvider;
        private ICalendarMarkerProvider mMarkerProvider;
        /// <summary>
        /// Non-null while a next-frame layout rebuild is queued, so repeated refreshes in one frame
        /// share a single rebuild.
        /// </summary>
        private Coroutine mPendingLayoutRebuildCoroutine;
        /// <summary>
        /// Makes ResolveReferences run once per instance, so arrays assigned later are not resolved
        /// again.
        /// </summary>
        private bool mReferencesResolved;
        private IUnRegister mLanguageRegistration;

        /// <summary>
        /// These arrays only bound the header loop in play mode. Their text is used only outside
        /// play mode, where LanKit.Culture is not consulted.
        /// </summary>
        private static readonly string[] SundayFirstWeekLabels = { "日", "一", "二", "三", "四", "五", "六" };
        private static readonly string[] MondayFirstWeekLabels = { "一", "二", "三", "四", "五", "六", "日" };

        /// <summary>
        /// 日期被选中时触发。
        /// </summary>
        public event Action<DateTime> DateSelected;

        /// <summary>
        /// 当前月份发生变化时触发。
        /// </summary>
        public event Action<DateTime> MonthChanged;

        /// <summary>
        /// 日单元格 hover 状态发生变化时触发。
        /// </summary>
        public event Action<MemoCalendarDayCell, bool> DayHoverChanged;

        /// <summary>
        /// 当前展示的月份，始终归一化到月初。
        /// </summary>
        public DateTime CurrentMonth => mCurrentMonth;

        /// <summary>
        /// 当前选中的日期；无选中时为 null。
        /// </summary>
        public DateTime? SelectedDate => mSelectedDate;

        /// <summary>
        /// 上一次选择的日期；同日重复选择不会覆盖该值。
        /// </summary>
        public DateTime? LastSelectedDate => mLastSelectedDate;

        /// <summary>
        /// 当前一周的起始星期。
        /// </summary>
        public DayOfWeek FirstDayOfWeek => firstDayOfWeek;

        /// <summary>
        /// 是否在刷新月视图时隐藏完全属于上月或下月的整周行。
        /// </summary>
        public bool HideFullyOutOfMonthRows => hideFullyOutOfMonthRows;

        private void EnsureCurrentMonth()
        {
            if (mCurrentMonth != default)
            {
                return;
            }

            var today = DateTime.Today;
            mCurrentMonth = new DateTime(today.Year, today.Month, 1);
        }

        private void OnEnable()
        {
            if (Application.isPlaying)
            {
                // Subscribed only in play mode, so language changes refresh the labels. The handle
                // is released in OnDisable.
                mLanguageRegistration = Architecture<GameApp>.Interface.RegisterEvent<LanguageDisplayChangedEvent>(_ => Refresh());
            }
            RegisterEvents();
            Refresh();
        }

        private void OnDisable()
        {
            mLanguageRegistration?.UnRegister();
            mLanguageRegistration = null;
            // Clearing the handle matters. The stopped coroutine never reaches its own reset, and
            // a stale non-null handle would make RequestLayoutRebuild skip every later rebuild.
            CancelPendingLayoutRebuild();
            UnregisterEvents();
        }

        private void OnValidate()
        {
            if (Application.isPlaying)
            {
                // Because of the mReferencesResolved guard, this has an effect only if no Refresh
                // has resolved references yet.
                ResolveReferences();
            }
        }

        /// <summary>
        /// 按指定年份和月份切换月视图。
        /// </summary>
        /// <param name="year">年份。</param>
        /// <param name="month">月份，建议传 1-12。</param>
        public void SetMonth(int year, int month)
        {
            // DateTime's constructor throws ArgumentOutOfRangeException for a month outside 1 to
            // 12 or a year out of range.
            SetMonth(new DateTime(year, month, 1));
        }

        /// <summary>
        /// 按日期所在月份切换月视图，内部会统一归一化为月初。
        /// </summary>
        /// <param name="month">要展示的月份日期。</param>
        public void SetMonth(DateTime month)
        {
            // Any day of a month, such as the 17th, maps to the 1st of that month. Showing the
            // month that is already shown still refreshes but raises no MonthChanged.
            var normalized = new DateTime(month.Year, month.Month, 1);
            if (mCurrentMonth == normalized)
            {
                Refresh();
                return;
            }

            mCurrentMonth = normalized;
            Refresh();
            MonthChanged?.Invoke(mCurrentMonth);
        }

        /// <summary>
        /// 切换到今天所在月份并选中今天。
        /// </summary>
        public void ShowToday()
        {
            var today = DateTime.Today;
            // SetMonth moves the view first, so SelectDate finds the month already current and
            // raises no second MonthChanged.
            SetMonth(today);
            SelectDate(today);
        }

        /// <summary>
        /// 选中指定日期，并在必要时同步切换到该日期所在月份。
        /// </summary>
        /// <param name="date">要选中的日期。</param>
        public void SelectDate(DateTime date)
        {
            // The time of day is dropped so comparisons with cell dates match. Selecting the same
            // day again leaves both selection fields untouched.
            var normalized = date.Date;
            if (!mSelectedDate.HasValue || mSelectedDate.Value != normalized)
            {
                // The old selection, possibly null, becomes the last selection.
                mLastSelectedDate = mSelectedDate;
                mSelectedDate = normalized;
            }

            // Selecting a day in a neighbouring month moves the view there directly and raises
            // MonthChanged.
            var monthChanged = mCurrentMonth.Year != normalized.Year || mCurrentMonth.Month != normalized.Month;
            if (monthChanged)
            {
                mCurrentMonth = new DateTime(normalized.Year, normalized.Month, 1);
            }

            Refresh();
            if (monthChanged)
            {
                MonthChanged?.Invoke(mCurrentMonth);
            }
            // Raised last, after the view and any month change are updated. It is raised even when
            // the same day is selected again.
            DateSelected?.Invoke(normalized);
        }

        /// <summary>
        /// 清空当前和上一次选中的日期，不改变当前月份。
        /// </summary>
        public void ClearSelection()
        {
            // Does nothing when no date is selected, which avoids a needless refresh.
            if (!mSelectedDate.HasValue && !mLastSelectedDate.HasValue)
            {
                return;
            }

            mSelectedDate = null;
            mLastSelectedDate = null;
            Refresh();
        }

        /// <summary>
        /// 設定月視圖是否隱藏完全屬於上個月或下個月的整週行。
        /// </summary>
        /// <param name="hideRows">true 表示只保留當前月份所在行；false 表示永遠顯示 6 行。</param>
        public void SetHideFullyOutOfMonthRows(bool hideRows)
        {
            if (hideFullyOutOfMonthRows == hideRows)
            {
                return;
            }

            hideFullyOutOfMonthRows = hideRows;
            Refresh();
        }

        /// <summary>
        /// 设置每行开始的星期；目前仅支持周日或周一起始。
        /// </summary>
        /// <param name="dayOfWeek">新的周起始星期，必须是 Sunday 或 Monday。</param>
        public void SetFirstDayOfWeek(DayOfWeek dayOfWeek)
        {
            // Other weekdays are logged and ignored, because the header index math in
            // RefreshWeekHeaders handles only these two starting days.
            if (dayOfWeek != DayOfWeek.Sunday && dayOfWeek != DayOfWeek.Monday)
            {
                Debug.LogWarning("[MemoCalendar] Only Sunday and Monday are supported as first day of week.");
                return;
            }

            if (firstDayOfWeek == dayOfWeek)
            {
                return;
            }

            firstDayOfWeek = dayOfWeek;
            Refresh();
        }

        /// <summary>
        /// 注入每个日期单元格的副文本提供器，并立即刷新可见月份。
        /// </summary>
        /// <param name="provider">任意自定义的副文本数据源。</param>
        public void SetSecondaryTextProvider(ICalendarSecondaryTextProvider provider)
        {
            // A null provider is allowed. RefreshDayCells then uses empty secondary text.
            mSecondaryTextProvider = provider;
            Refresh();
        }

        /// <summary>
        /// 注入每个日期单元格的标记数量提供器，并立即刷新可见月份。
        /// </summary>
        /// <param name="provider">任意自定义的日期标记数据源。</param>
        public void SetMarkerProvider(ICalendarMarkerProvider provider)
        {
            // A null provider means zero markers for every day.
            mMarkerProvider = provider;
            Refresh();
        }

        /// <summary>
        /// 使用当前已注入的标记数据源重新刷新当前可见月份。
        /// </summary>
        public void RefreshMarkers()
        {
            // There is no separate marker path. The whole month is rebound from both providers.
            Refresh();
        }

        private void ResolveReferences()
        {
            if (mReferencesResolved)
            {
                return;
            }
            mReferencesResolved = true;

            // Null serialized arrays become empty, so every later loop can use their Length
            // without null checks.
            weekRows ??= Array.Empty<Transform>();
            weekHeaderLabels ??= Array.Empty<TMPro.TMP_Text>();
            dayCells ??= Array.Empty<MemoCalendarDayCell>();

            // The first cell is the style template. Every later non-null cell copies its colors,
            // and if the first slot is null, nothing is copied.
            var sourceCell = dayCells.Length > 0 ? dayCells[0] : null;
            for (var i = 0; i < dayCells.Length; i++)
            {
                if (dayCells[i] == null)
                {
                    continue;
                }

                if (i > 0 && sourceCell != null)
                {
                    dayCells[i].ApplyVisualStyleFrom(sourceCell);
                }
                // Every non-null cell, including the first, gets the click and hover callbacks
                // here.
                dayCells[i].Initialize(HandleDayCellClicked, HandleDayCellHoverChanged);
            }
        }

        private void RegisterEvents()
        {
            if (btnLastMonth != null)
            {
                btnLastMonth.onClick.RemoveListener(ShowPreviousMonth);
                btnLastMonth.onClick.AddListener(ShowPreviousMonth);
            }

            if (btnNextMonth != null)
            {
                btnNextMonth.onClick.RemoveListener(ShowNextMonth);
                btnNextMonth.onClick.AddListener(ShowNextMonth);
            }
        }

        private void UnregisterEvents()
        {
            if (btnLastMonth != null)
            {
                btnLastMonth.onClick.RemoveListener(ShowPreviousMonth);
            }

            if (btnNextMonth != null)
            {
                btnNextMonth.onClick.RemoveListener(ShowNextMonth);
            }
        }

        private void ShowPreviousMonth()
        {
            SetMonth(mCurrentMonth.AddMonths(-1));
        }

        private void ShowNextMonth()
        {
            SetMonth(mCurrentMonth.AddMonths(1));
        }

        private void Refresh()
        {
            // Runs before the active check, so CurrentMonth is valid even while the component is
            // inactive. An inactive calendar skips the UI work, and OnEnable refreshes it later.
            EnsureCurrentMonth();
            if (!isActiveAndEnabled)
            {
                return;
            }

            ResolveReferences();

            // The row and cell passes below read Days as a row-major grid of 7 days per row.
            var monthData = CalendarMonthBuilder.Build(mCurrentMonth.Year, mCurrentMonth.Month, firstDayOfWeek);

            RefreshMonthTitle();
            RefreshWeekHeaders();
            RefreshRowVisibility(monthData);
            RefreshDayCells(monthData);
            RequestLayoutRebuild();
        }

        private void RefreshMonthTitle()
        {
            if (tmpMonthAndYear != null)
            {
                // A blank format falls back to the default, and the title is formatted with the
                // current culture.
                var format = string.IsNullOrWhiteSpace(monthTitleFormat) ? DefaultMonthTitleFormat : monthTitleFormat;
                tmpMonthAndYear.text = mCurrentMonth.ToString(format, CultureInfo.CurrentCulture);
            }
        }

        private void RefreshWeekHeaders()
        {
            var labels = firstDayOfWeek == DayOfWeek.Monday ? MondayFirstWeekLabels : SundayFirstWeekLabels;

            for (var i = 0; i < weekHeaderLabels.Length && i < labels.Length; i++)
            {
                if (weekHeaderLabels[i] != null)
                {
                    // Maps the column to the DayOfWeek enum, where Sunday is 0. With Monday first,
                    // column 0 gives 1 (Monday) and column 6 gives 7 % 7 = 0 (Sunday). With Sunday
                    // first, the column number is used as is.
                    var dayIndex = (i + (firstDayOfWeek == DayOfWeek.Monday ? 1 : 0)) % 7;
                    weekHeaderLabels[i].text = Application.isPlaying ? LanKit.Culture.DateTimeFormat.GetShortestDayName((DayOfWeek)dayIndex) : labels[i];
                }
            }
        }

        private void RefreshRowVisibility(CalendarMonthData monthData)
        {
            // At most 6 rows are handled, even if more are assigned.
            for (var rowIndex = 0; rowIndex < weekRows.Length && rowIndex < 6; rowIndex++)
            {
                if (weekRows[rowIndex] == null)
                {
                    continue;
                }

                var shouldShow = true;
                if (hideFullyOutOfMonthRows)
                {
                    shouldShow = false;
                    // Row r covers day indices 7r to 7r+6, so row 5 checks indices 35 to 41.
                    // Indices past Days.Count count as outside the month. A row is hidden only
                    // when none of its days is in the current month.
                    var start = rowIndex * 7;
                    for (var offset = 0; offset < 7; offset++)
                    {
                        var index = start + offset;
                        if (index < monthData.Days.Count && monthData.Days[index].IsInCurrentMonth)
                        {
                            shouldShow = true;
                            break;
                        }
                    }
                }

                weekRows[rowIndex].gameObject.SetActive(shouldShow);
            }
        }

        private void RefreshDayCells(CalendarMonthData monthData)
        {
            // Today is read once, so every cell in this pass compares against the same day.
            var today = DateTime.Today;
            // Stops at the shorter of the two lists. Cells beyond Days.Count keep whatever they
            // were last bound to.
            for (var i = 0; i < dayCells.Length && i < monthData.Days.Count; i++)
            {
                var cell = dayCells[i];
                if (cell == null)
                {
                    continue;
                }

                var info = monthData.Days[i];
                var secondaryText = mSecondaryTextProvider?.GetSecondaryText(info.Date) ?? string.Empty;
                var markerCount = mMarkerProvider?.GetMarkerCount(info.Date) ?? 0;
                // Selected and last-selected are passed separately, and the cell decides which
                // highlight wins.
                var isSelected = mSelectedDate.HasValue && mSelectedDate.Value == info.Date;
                var isLastSelected = mLastSelectedDate.HasValue && mLastSelectedDate.Value == info.Date;
                var isToday = today == info.Date;
                cell.Bind(info, secondaryText, markerCount, isSelected, isLastSelected, isToday);
            }
        }

        private void HandleDayCellClicked(MemoCalendarDayCell cell)
        {
            // An unbound cell has only a default Date, so clicks on it are ignored.
            if (cell != null && cell.HasInfo)
            {
                SelectDate(cell.Date);
            }
        }

        private void HandleDayCellHoverChanged(MemoCalendarDayCell cell, bool hovered)
        {
            DayHoverChanged?.Invoke(cell, hovered);
        }

        private void RequestLayoutRebuild()
        {
            // Unity cannot start a coroutine on an inactive object, so no rebuild is queued in
            // that case.
            if (!isActiveAndEnabled)
            {
                return;
            }

            if (mPendingLayoutRebuildCoroutine != null)
            {
                return;
            }

            mPendingLayoutRebuildCoroutine = StartCoroutine(RebuildLayoutNextFrame());
        }

        private IEnumerator RebuildLayoutNextFrame()
        {
            // Waiting one frame lets the text and SetActive changes from this refresh apply before
            // layout is forced.
            yield return null;
            ForceRebuildCalendarLayout();
            // Cleared after the rebuild so the next RequestLayoutRebuild can queue a new one.
            mPendingLayoutRebuildCoroutine = null;
        }

        private void CancelPendingLayoutRebuild()
        {
            if (mPendingLayoutRebuildCoroutine == null)
            {
                return;
            }

            StopCoroutine(mPendingLayoutRebuildCoroutine);
            mPendingLayoutRebuildCoroutine = null;
        }

        private void ForceRebuildCalendarLayout()
        {
            if (!gameObject.activeInHierarchy)
            {
                return;
            }

            ForceRebuildLayoutTree(transform);
        }

        /// <summary>
        /// Rebuilds children before their parent, so a parent's LayoutGroup or ContentSizeFitter
        /// sees its children's updated sizes. Inactive subtrees are skipped, and only
        /// RectTransforms that carry one of those components are rebuilt.
        /// </summary>
        private static void ForceRebuildLayoutTree(Transform target)
        {
            if (!target.gameObject.activeInHierarchy)
            {
                return;
            }

            for (var i = 0; i < target.childCount; i++)
            {
                ForceRebuildLayoutTree(target.GetChild(i));
            }

            if (target is not RectTransform rectTransform)
            {
                return;
            }

            if (target.GetComponent<LayoutGroup>() != null || target.GetComponent<ContentSizeFitter>() != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(rectTransform);
            }
        }
    }
}
