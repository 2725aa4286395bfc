/*
 * Wraps the MemoCalendar component found on a referenced RectTransform. It forwards the calendar's
 * date picks to listeners and answers the calendar's per-day marker count query from a memo
 * snapshot. Configure supplies the snapshot source and the hidden-memo filter and installs this
 * object as both providers. Counts are cached per date: MarkDateCountDirty marks the cache stale,
 * and the next query reloads the snapshot and recounts dates one by one as they are asked for. The
 * Silently methods change the calendar's selection without raising UserDateSelected.
 */
using QFramework;
using QFramework.Example.Calendar;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
	/// <summary>
	/// 备忘录日历视图。
	/// 负责封装 MemoCalendar 的外部数据来源与日历子面板显隐，由 UIMemoPanel 作为容器挂载和调度。
	/// </summary>
	public class UIMemoPanel_CalendarView : UIElement, ICalendarMarkerProvider, ICalendarSecondaryTextProvider
	{
		/// <summary>
		/// Called only when the cache is rebuilt, not on each marker query.
		/// </summary>
		private Func<MemoItemData[]> mSnapshotProvider;
		private Func<string, bool> mIsMemoHidden;
		/// <summary>
		/// Filled lazily, one date at a time, as the calendar asks for counts.
		/// </summary>
		private readonly Dictionary<DateTime, int> mMemoCountByDate = new Dictionary<DateTime, int>();
		/// <summary>
		/// Starts true so the first query loads a snapshot.
		/// </summary>
		private bool mMemoCountByDateDirty = true;
		private MemoItemData[] mCalendarMemos = Array.Empty<MemoItemData>();
		/// <summary>
		/// While set, a DateSelected raised by the calendar updates SelectedDate but is not
		/// forwarded to listeners.
		/// </summary>
		private bool mSuppressDateSelected;
		/// <summary>
		/// Binding does nothing if the calendar component is missing, so Configure tries again
		/// later.
		/// </summary>
		private bool mDateSelectedBound;

		[SerializeField] public RectTransform MemoCalendar;

		public DateTime SelectedDate { get; private set; } = DateTime.Today;

		public event Action<DateTime> UserDateSelected;

		private void Awake()
		{
			EnsureCalendarBound();
		}

		public void Configure(Func<MemoItemData[]> snapshotProvider, Func<string, bool> isMemoHidden)
		{
			mSnapshotProvider = snapshotProvider;
			mIsMemoHidden = isMemoHidden;
			EnsureCalendarBound();
			SetProviders(this, this);
		}

		public MemoCalendar GetMemoCalendar()
		{
			return MemoCalendar != null ? MemoCalendar.GetComponent<MemoCalendar>() : null;
		}

		public void SetVisible(bool visible)
		{
			if (gameObject.activeSelf != visible)
				gameObject.SetActive(visible);
		}

		public void SetProviders(ICalendarMarkerProvider markerProvider, ICalendarSecondaryTextProvider secondaryTextProvider)
		{
			var calendar = GetMemoCalendar();
			if (calendar == null)
				return;

			calendar.SetMarkerProvider(markerProvider);
			calendar.SetSecondaryTextProvider(secondaryTextProvider);
		}

		/// <summary>
		/// The handler is removed before it is added, so the same delegate is subscribed at most
		/// once; null is ignored.
		/// </summary>
		public void BindDateSelected(Action<DateTime> onDateSelected)
		{
			if (onDateSelected == null)
				return;

			UserDateSelected -= onDateSelected;
			UserDateSelected += onDateSelected;
		}

		public void UnbindDateSelected(Action<DateTime> onDateSelected)
		{
			if (onDateSelected != null)
				UserDateSelected -= onDateSelected;
		}

		/// <summary>
		/// SelectedDate is set directly, because the calendar may or may not raise DateSelected
		/// during SelectDate.
		/// </summary>
		public void SelectDateSilently(DateTime date)
		{
			SelectedDate = date.Date;
			mSuppressDateSelected = true;
			GetMemoCalendar()?.SelectDate(date);
			mSuppressDateSelected = false;
		}

		public void ClearSelectionSilently()
		{
			mSuppressDateSelected = true;
			GetMemoCalendar()?.ClearSelection();
			mSuppressDateSelected = false;
		}

		public void MarkDateCountDirty()
		{
			mMemoCountByDateDirty = true;
		}

		public void RefreshMarkers()
		{
			EnsureMemoDateCountCache();
			GetMemoCalendar()?.RefreshMarkers();
		}

		/// <summary>
		/// Example: with three memos, one null, one hidden and one whose schedule includes the
		/// date, the count is 1. That count is stored under the date's midnight and returned from
		/// the cache until it is marked dirty.
		/// </summary>
		public int GetMarkerCount(DateTime date)
		{
			EnsureMemoDateCountCache();
			if (mMemoCountByDate.TryGetValue(date.Date, out var count))
				return count;

			var scanCount = 0;
			foreach (var memo in mCalendarMemos)
			{
				if (memo == null)
					continue;
				if (mIsMemoHidden != null && mIsMemoHidden(memo.Id))
					continue;

				if (MemoScheduleRules.IncludesDate(memo, date))
					scanCount++;
			}

			mMemoCountByDate[date.Date] = scanCount;
			return scanCount;
		}

		/// <summary>
		/// No secondary text is shown for any day.
		/// </summary>
		public string GetSecondaryText(DateTime date)
		{
			return string.Empty;
		}

		private void EnsureCalendarBound()
		{
			if (mDateSelectedBound)
				return;

			var calendar = GetMemoCalendar();
			if (calendar == null)
				return;

			calendar.DateSelected -= HandleDateSelected;
			calendar.DateSelected += HandleDateSelected;
			mDateSelectedBound = true;
		}

		private void HandleDateSelected(DateTime date)
		{
			SelectedDate = date.Date;
			if (!mSuppressDateSelected)
				UserDateSelected?.Invoke(SelectedDate);
		}

		private void EnsureMemoDateCountCache()
		{
			if (!mMemoCountByDateDirty)
				return;

			RebuildMemoDateCountCache();
		}

		/// <summary>
		/// Only clears the counts; each date is recounted against the new snapshot when it is next
		/// queried.
		/// </summary>
		private void RebuildMemoDateCountCache()
		{
			mMemoCountByDate.Clear();
			mCalendarMemos = mSnapshotProvider?.Invoke() ?? Array.Empty<MemoItemData>();
			mMemoCountByDateDirty = false;
		}

		/// <summary>
		/// Detaches from the calendar and drops all listeners, and clears the bound flag so a later
		/// EnsureCalendarBound can bind again.
		/// </summary>
		protected override void OnBeforeDestroy()
		{
			var calendar = GetMemoCalendar();
			if (calendar != null)
				calendar.DateSelected -= HandleDateSelected;
			UserDateSelected = null;
			mDateSelectedBound = false;
		}

		public void Clear()
		{
			MemoCalendar = null;
		}

		public override string ComponentName
		{
			get { return "UIMemoPanel_CalendarView"; }
		}
	}
}
