/*
 * Shows memos in a virtualized LoopListView2 list, filtered by All, Today, This Week or a picked
 * date, with unfinished memos listed before finished ones. Memo data comes from the snapshot
 * provider passed to Configure, and each change is reported back through the callbacks passed
 * there. Expanded, editing, pending-new and collapse-after-confirm state is kept in sets keyed by
 * memo id, so it survives row recycling and is applied again whenever a row is bound. Call
 * Configure before InitializeListView; Refresh and the other list updates do nothing until
 * initialization has succeeded. A date header can be shown, and the scroll area's top inset then
 * moves down by the header's height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using SuperScrollView;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace QFramework.Example
{
	public class UIMemoPanel_ListView : UIElement
	{
		/// <summary>
		/// Length in seconds of the tween that moves the scroll view's top inset.
		/// </summary>
		private const float ScrollTopAnimationDuration = 0.2f;

		/// <summary>
		/// Filtered, ordered snapshot of the memos; positions here are the item indices the list
		/// view asks for.
		/// </summary>
		private readonly List<MemoItemData> mMemos = new List<MemoItemData>();
		/// <summary>
		/// View-state sets are keyed by memo id with the default ordinal string comparison, which
		/// matches the Ordinal comparisons used elsewhere in this class.
		/// </summary>
		private readonly HashSet<string> mExpandedMemoIds = new HashSet<string>();
		private readonly HashSet<string> mEditingMemoIds = new HashSet<string>();
		/// <summary>
		/// Ids of memos created but not yet confirmed; HasEditingNewMemo checks these against the
		/// editing set.
		/// </summary>
		private readonly HashSet<string> mPendingNewMemoIds = new HashSet<string>();
		/// <summary>
		/// Ids of memos whose edits were confirmed because another memo was expanded; callers take
		/// them out with RemoveCollapseAfterConfirm.
		/// </summary>
		private readonly HashSet<string> mMemoIdsToCollapseAfterConfirm = new HashSet<string>();
		private UIButtonHoverEffect mAllFilterEffect;
		private UIButtonHoverEffect mTodayFilterEffect;
		private UIButtonHoverEffect mWeekFilterEffect;
		private LoopListView2 mLoopListView;
		private RectTransform mScrollViewRoot;
		private Func<MemoItemData[]> mSnapshotProvider;
		private Func<string, bool> mIsMemoHidden;
		private Func<string, bool> mCanInteractWithMemo;
		private Action<string> mOnDeleteClicked;
		private Action<string> mOnFinishedClicked;
		private Action<string, MemoItemEditDraft> mOnEditConfirmed;
		private Action<string, DateTime?> mOnStartTimeClicked;
		private Action<string, DateTime?> mOnEndTimeClicked;
		private Action<string, bool> mOnEditCanceled;
		private Tween mScrollTopTween;
		/// <summary>
		/// A negative value means the default top inset has not been captured yet;
		/// ApplyScrollViewTopForDateHeader reads it the first time it runs.
		/// </summary>
		private float mDefaultScrollViewTop = -1f;
		private MemoListFilter mFilter;
		private DateTime? mSelectedDate;
		private bool mListViewInitialized;
		private bool mFilterEffectsCached;

		[SerializeField]
		public Button BtnCalendarView;
		[SerializeField]
		public Button BtnToday;
		[SerializeField]
		public Button BtnWeek;
		[SerializeField]
		public Button BtnAll;
		[SerializeField]
		public RectTransform CalendarTextArea;
		[SerializeField]
		public TextMeshProUGUI TmpDate;
		[SerializeField]
		public TextMeshProUGUI TmpWeek;
		[SerializeField]
		public Button BtnAddMemoItem;
		[SerializeField]
		public ScrollRect ChatScrollerView;

		public override string ComponentName => "UIMemoPanel_ListView";

		public bool HasEditingMemo => mEditingMemoIds.Count > 0;

		/// <summary>
		/// True when any memo now being edited is also a pending new memo.
		/// </summary>
		public bool HasEditingNewMemo => mPendingNewMemoIds.Overlaps(mEditingMemoIds);

		public MemoListFilter CurrentFilter => mFilter;

		public DateTime? SelectedDate => mSelectedDate;

		private void Awake()
		{
			CacheFilterEffects();
		}

		/// <summary>
		/// Each MemoItem receives these callbacks only once, in its first bind, so later calls do
		/// not reach rows that are already initialized.
		/// </summary>
		public void Configure(
			Func<MemoItemData[]> snapshotProvider,
			Func<string, bool> isMemoHidden,
			Action<string> onDeleteClicked,
			Action<string> onFinishedClicked,
			Action<string, MemoItemEditDraft> onEditConfirmed,
			Action<string, DateTime?> onStartTimeClicked,
			Action<string, DateTime?> onEndTimeClicked,
			Action<string, bool> onEditCanceled,
			Func<string, bool> canInteractWithMemo = null)
		{
			mSnapshotProvider = snapshotProvider;
			mIsMemoHidden = isMemoHidden;
			mOnDeleteClicked = onDeleteClicked;
			mOnFinishedClicked = onFinishedClicked;
			mOnEditConfirmed = onEditConfirmed;
			mOnStartTimeClicked = onStartTimeClicked;
			mOnEndTimeClicked = onEndTimeClicked;
			mOnEditCanceled = onEditCanceled;
			mCanInteractWithMemo = canInteractWithMemo;
		}

		public LoopListView2 GetLoopListView()
		{
			return ChatScrollerView != null ? ChatScrollerView.GetComponent<LoopListView2>() : null;
		}

		public void InitializeListView()
		{
			if (mLoopListView == null)
			{
				mLoopListView = GetLoopListView();
			}

			// Initialization happens at most once; without a LoopListView2 the panel stays
			// uninitialized and Refresh returns early.
			if (mListViewInitialized || mLoopListView == null)
			{
				return;
			}

			RebuildMemoSnapshot();
			mLoopListView.InitListView(mMemos.Count, OnGetMemoItemByIndex);
			mListViewInitialized = true;
		}

		public void ShowFilter(MemoListFilter filter, bool resetPosition, bool animatedHeader = true)
		{
			mFilter = filter;
			// A selected date overrides the filter in ShouldShowMemo, so it must be cleared for
			// the filter to take effect.
			mSelectedDate = null;
			RefreshFilterButtonVisuals();
			Refresh(resetPosition);
			SetSelectedDateHeader(null, animatedHeader);
		}

		public void ShowDate(DateTime date, bool resetPosition, bool animatedHeader = true)
		{
			// Drops the time of day so date checks and the header use the calendar day only.
			mSelectedDate = date.Date;
			RefreshFilterButtonVisuals();
			Refresh(resetPosition);
			SetSelectedDateHeader(mSelectedDate, animatedHeader);
		}

		public void Refresh(bool resetPosition)
		{
			if (mLoopListView == null)
			{
				mLoopListView = GetLoopListView();
			}

			if (mLoopListView == null || !mListViewInitialized)
			{
				return;
			}

			RebuildMemoSnapshot();
			// Resets the item count to the rebuilt snapshot, then rebinds the visible rows so they
			// show current data and view state.
			mLoopListView.SetListItemCount(mMemos.Count, resetPosition);
			mLoopListView.RefreshAllShownItem();
		}

		public void RefreshSingle(string memoId, MemoItemData updatedMemo)
		{
			if (string.IsNullOrWhiteSpace(memoId) || updatedMemo == null)
			{
				return;
			}

			var existingMemo = mMemos.Find(memo => string.Equals(memo.Id, memoId, StringComparison.Ordinal));
			// A change in finished state moves the memo between the unfinished and finished
			// groups, so the whole list has to be rebuilt.
			if (existingMemo != null && existingMemo.IsFinished != updatedMemo.IsFinished)
			{
				Refresh(false);
				return;
			}

			// Otherwise the memo is swapped in place; if it is not in the snapshot nothing
			// changes.
			ReplaceMemoSnapshotItem(updatedMemo);
			RefreshShownMemoItem(memoId, updatedMemo);
		}

		public void RefreshAfterFinishedChanged(string memoId, MemoItemData updatedMemo)
		{
			if (updatedMemo == null)
			{
				Refresh(false);
				return;
			}

			// When the memo no longer passes the current filter, its view state is dropped before
			// the list is rebuilt without it.
			if (!ShouldShowMemo(updatedMemo))
			{
				RemoveMemoViewState(memoId);
				Refresh(false);
				return;
			}

			RefreshSingle(memoId, updatedMemo);
		}

		public void RetainExistingMemoViewStates()
		{
			// Ids come from the unfiltered provider data, so state for memos hidden by the filter
			// is kept.
			var existingIds = GetExistingMemoIds();
			mExpandedMemoIds.RemoveWhere(id => !existingIds.Contains(id));
			mEditingMemoIds.RemoveWhere(id => !existingIds.Contains(id));
			mPendingNewMemoIds.RemoveWhere(id => !existingIds.Contains(id));
			mMemoIdsToCollapseAfterConfirm.RemoveWhere(id => !existingIds.Contains(id));
		}

		/// <summary>
		/// Only the expanded and editing sets are reset; pending-new and collapse-after-confirm ids
		/// are left alone.
		/// </summary>
		public void SetOnlyMemoExpanded(string memoId)
		{
			mExpandedMemoIds.Clear();
			mEditingMemoIds.Clear();
			if (!string.IsNullOrWhiteSpace(memoId))
			{
				mExpandedMemoIds.Add(memoId);
			}
		}

		public void SetOnlyMemoExpandedAndEditing(string memoId)
		{
			mExpandedMemoIds.Clear();
			mEditingMemoIds.Clear();
			if (string.IsNullOrWhiteSpace(memoId))
			{
				return;
			}

			mExpandedMemoIds.Add(memoId);
			mEditingMemoIds.Add(memoId);
		}

		public void RegisterPendingNewMemo(string memoId)
		{
			if (!string.IsNullOrWhiteSpace(memoId))
			{
				mPendingNewMemoIds.Add(memoId);
			}
		}

		public bool RemovePendingNewMemo(string memoId)
		{
			return !string.IsNullOrWhiteSpace(memoId) && mPendingNewMemoIds.Remove(memoId);
		}

		public bool RemoveEditingMemoState(string memoId)
		{
			return !string.IsNullOrWhiteSpace(memoId) && mEditingMemoIds.Remove(memoId);
		}

		public bool IsPendingNewMemo(string memoId)
		{
			return !string.IsNullOrWhiteSpace(memoId) && mPendingNewMemoIds.Contains(memoId);
		}

		public bool RemoveCollapseAfterConfirm(string memoId)
		{
			return !string.IsNullOrWhiteSpace(memoId) && mMemoIdsToCollapseAfterConfirm.Remove(memoId);
		}

		/// <summary>
		/// Clears editing and pending-new state; the memo stays expanded unless
		/// collapseAfterConfirm is set.
		/// </summary>
		public void CompleteMemoEditState(string memoId, bool collapseAfterConfirm)
		{
			if (string.IsNullOrWhiteSpace(memoId))
			{
				return;
			}

			mEditingMemoIds.Remove(memoId);
			mPendingNewMemoIds.Remove(memoId);
			if (collapseAfterConfirm)
			{
				mExpandedMemoIds.Remove(memoId);
			}
		}

		public void RemoveMemoViewState(string memoId)
		{
			if (string.IsNullOrWhiteSpace(memoId))
			{
				return;
			}

			mExpandedMemoIds.Remove(memoId);
			mEditingMemoIds.Remove(memoId);
			mPendingNewMemoIds.Remove(memoId);
			mMemoIdsToCollapseAfterConfirm.Remove(memoId);
		}

		public void CollapseAllShownMemoItems()
		{
			if (mLoopListView == null)
			{
				mLoopListView = GetLoopListView();
			}

			// Returns early when no memo id is expanded, even if the editing set is not empty.
			if (mLoopListView == null || mExpandedMemoIds.Count <= 0)
			{
				return;
			}

			for (var i = 0; i < mLoopListView.ShownItemCount; i++)
			{
				var viewItem = mLoopListView.GetShownItemByIndex(i);
				var memoItem = viewItem != null ? viewItem.GetComponent<MemoItem>() : null;
				if (memoItem != null && (memoItem.IsExpanded || memoItem.IsEditing))
				{
					memoItem.CollapseFromParent(true);
				}
			}

			// Rows off screen take the collapsed state from these cleared sets when they are bound
			// again.
			mExpandedMemoIds.Clear();
			mEditingMemoIds.Clear();
		}

		/// <summary>
		/// Searches only the rows the list view has instantiated, so a memo that is scrolled out of
		/// view yields null.
		/// </summary>
		public MemoItem FindShownMemoItem(string memoId)
		{
			if (mLoopListView == null)
			{
				mLoopListView = GetLoopListView();
			}

			if (mLoopListView == null || string.IsNullOrWhiteSpace(memoId))
			{
				return null;
			}

			for (var i = 0; i < mLoopListView.ShownItemCount; i++)
			{
				var viewItem = mLoopListView.GetShownItemByIndex(i);
				var memoItem = viewItem != null ? viewItem.GetComponent<MemoItem>() : null;
				if (memoItem != null && string.Equals(memoItem.MemoId, memoId, StringComparison.Ordinal))
				{
					return memoItem;
				}
			}

			return null;
		}

		/// <summary>
		/// Returns false when the memo's row is not shown, so the caller knows the draft time was
		/// not applied.
		/// </summary>
		public bool ApplyDraftStartTimeToShownItem(string memoId, DateTime? selectedTime)
		{
			var memoItem = FindShownMemoItem(memoId);
			if (memoItem != null)
			{
				memoItem.ApplyDraftStartTime(selectedTime);
				return true;
			}

			return false;
		}

		public bool ApplyDraftEndTimeToShownItem(string memoId, DateTime? selectedTime)
		{
			var memoItem = FindShownMemoItem(memoId);
			if (memoItem != null)
			{
				memoItem.ApplyDraftEndTime(selectedTime);
				return true;
			}

			return false;
		}

		public void ScrollToTop()
		{
			if (mLoopListView == null)
			{
				mLoopListView = GetLoopListView();
			}

			if (mLoopListView != null && mMemos.Count > 0)
			{
				mLoopListView.MovePanelToItemIndex(0, 0f);
			}
		}

		public void ScrollToMemo(string memoId)
		{
			if (mLoopListView == null)
			{
				mLoopListView = GetLoopListView();
			}

			if (mLoopListView == null || string.IsNullOrWhiteSpace(memoId))
			{
				return;
			}

			// Searches the filtered snapshot, so a memo hidden by the current filter is not
			// scrolled to.
			for (var i = 0; i < mMemos.Count; i++)
			{
				if (mMemos[i] != null && string.Equals(mMemos[i].Id, memoId, StringComparison.Ordinal))
				{
					mLoopListView.MovePanelToItemIndex(i, 0f);
					mLoopListView.RefreshAllShownItem();
					return;
				}
			}
		}

		public void SetSelectedFilter(bool allSelected, bool todaySelected, bool weekSelected)
		{
			// Fills the cache here as well, in case this runs before Awake.
			CacheFilterEffects();
			mAllFilterEffect?.SetSelected(allSelected);
			mTodayFilterEffect?.SetSelected(todaySelected);
			mWeekFilterEffect?.SetSelected(weekSelected);
		}

		public void SetSelectedDateHeader(DateTime? date, bool animated)
		{
			var hasDate = date.HasValue;
			SetActive(CalendarTextArea, hasDate);

			if (hasDate)
			{
				var selectedDate = date.Value.Date;
				// Month and day format, e.g. March 5 gives "3月5日".
				SetText(TmpDate, $"{selectedDate.Month}月{selectedDate.Day}日");
				SetText(TmpWeek, GetWeekText(selectedDate.DayOfWeek));
			}

			ApplyScrollViewTopForDateHeader(hasDate, animated);
		}

		public void BindEvents(UnityAction onAll, UnityAction onToday, UnityAction onWeek, UnityAction onAdd)
		{
			BindButton(BtnAll, onAll);
			BindButton(BtnToday, onToday);
			BindButton(BtnWeek, onWeek);
			BindButton(BtnAddMemoItem, onAdd);
		}

		public void UnbindEvents(UnityAction onAll, UnityAction onToday, UnityAction onWeek, UnityAction onAdd)
		{
			UnbindButton(BtnAll, onAll);
			UnbindButton(BtnToday, onToday);
			UnbindButton(BtnWeek, onWeek);
			UnbindButton(BtnAddMemoItem, onAdd);
		}

		/// <summary>
		/// Called by LoopListView2 for each index it needs; the row comes from the first prefab in
		/// ItemPrefabDataList.
		/// </summary>
		private LoopListViewItem2 OnGetMemoItemByIndex(LoopListView2 listView, int index)
		{
			if (index < 0 || index >= mMemos.Count)
			{
				return null;
			}

			var itemPrefabName = GetMemoItemPrefabName(listView);
			if (string.IsNullOrWhiteSpace(itemPrefabName))
			{
				Debug.LogWarning("[UIMemoPanel_ListView] Memo list view has no item prefab configured.");
				return null;
			}

			var item = listView.NewListViewItem(itemPrefabName);
			if (item == null)
			{
				return null;
			}

			var memoItem = item.GetComponent<MemoItem>();
			if (memoItem == null)
			{
				Debug.LogWarning("[UIMemoPanel_ListView] Memo list item prefab must contain MemoItem.");
				// The row is still returned, but without being bound to a memo.
				return item;
			}

			// Pooled rows keep this flag, so Init runs once per row instance and rows that are
			// reused are only bound again.
			if (!item.IsInitHandlerCalled)
			{
				item.IsInitHandlerCalled = true;
				memoItem.Init(
					mOnDeleteClicked,
					mOnFinishedClicked,
					mOnEditConfirmed,
					mOnStartTimeClicked,
					mOnEndTimeClicked,
					HandleMemoExpandedChanged,
					HandleMemoEditingChanged,
					HandleMemoEditCanceled,
					mCanInteractWithMemo);
			}

			var memo = mMemos[index];
			// Expanded and editing flags come from the id sets because a reused row may last have
			// shown a different memo.
			memoItem.Bind(memo, index, IsMemoExpanded(memo), IsMemoEditing(memo));
			return item;
		}

		private void RebuildMemoSnapshot()
		{
			mMemos.Clear();

			// OrderBy on a bool key puts false before true, so unfinished memos come first; the
			// sort is stable, so the provider's order is kept within each group.
			foreach (var memo in (mSnapshotProvider?.Invoke() ?? Array.Empty<MemoItemData>()).OrderBy(item => item != null && item.IsFinished))
			{
				if (memo != null && ShouldShowMemo(memo))
				{
					mMemos.Add(memo);
				}
			}
		}

		/// <summary>
		/// Order of checks: the hidden-memo callback first, then a selected date, then the list
		/// filter.
		/// </summary>
		private bool ShouldShowMemo(MemoItemData memo)
		{
			if (memo == null)
			{
				return false;
			}

			if (mIsMemoHidden != null && mIsMemoHidden(memo.Id))
			{
				return false;
			}

			if (mSelectedDate.HasValue)
			{
				return MemoScheduleRules.IncludesDate(memo, mSelectedDate.Value);
			}

			switch (mFilter)
			{
				case MemoListFilter.Today:
					return MemoScheduleRules.IncludesDate(memo, DateTime.Today);
				case MemoListFilter.Week:
					// (DayOfWeek + 6) % 7 counts the days since Monday: Sunday (0) gives 6 and
					// Wednesday (3) gives 2, so the range runs from this week's Monday to the
					// Monday after it.
					var weekStart = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));
					return MemoScheduleRules.IncludesRange(memo, weekStart, weekStart.AddDays(7));
				case MemoListFilter.All:
				default:
					return true;
			}
		}

		private bool IsMemoExpanded(MemoItemData memo)
		{
			return memo != null && !string.IsNullOrWhiteSpace(memo.Id) && mExpandedMemoIds.Contains(memo.Id);
		}

		private bool IsMemoEditing(MemoItemData memo)
		{
			return memo != null && !string.IsNullOrWhiteSpace(memo.Id) && mEditingMemoIds.Contains(memo.Id);
		}

		/// <summary>
		/// Expanding one memo collapses the other shown memos (confirming any edits), so at most
		/// one memo id stays expanded and only this memo can keep editing state.
		/// </summary>
		private void HandleMemoExpandedChanged(string memoId, bool expanded)
		{
			if (string.IsNullOrWhiteSpace(memoId))
			{
				return;
			}

			if (expanded)
			{
				ConfirmAndCollapseShownMemoItemsExcept(memoId);
				mExpandedMemoIds.Clear();
				mExpandedMemoIds.Add(memoId);
				mEditingMemoIds.RemoveWhere(id => !string.Equals(id, memoId, StringComparison.Ordinal));
			}
			else
			{
				mExpandedMemoIds.Remove(memoId);
				mEditingMemoIds.Remove(memoId);
			}
		}

		/// <summary>
		/// Starting an edit also expands the memo and makes it the only memo being edited.
		/// </summary>
		private void HandleMemoEditingChanged(string memoId, bool editing)
		{
			if (string.IsNullOrWhiteSpace(memoId))
			{
				return;
			}

			if (editing)
			{
				ConfirmAndCollapseShownMemoItemsExcept(memoId);
				mExpandedMemoIds.Clear();
				mExpandedMemoIds.Add(memoId);
				mEditingMemoIds.Clear();
				mEditingMemoIds.Add(memoId);
			}
			else
			{
				mEditingMemoIds.Remove(memoId);
			}
		}

		/// <summary>
		/// Cancelling a pending new memo also collapses it; the callback is told whether it was
		/// pending new.
		/// </summary>
		private void HandleMemoEditCanceled(string memoId)
		{
			if (string.IsNullOrWhiteSpace(memoId))
			{
				return;
			}

			var removedPending = mPendingNewMemoIds.Remove(memoId);
			mEditingMemoIds.Remove(memoId);
			mMemoIdsToCollapseAfterConfirm.Remove(memoId);
			if (removedPending)
			{
				mExpandedMemoIds.Remove(memoId);
			}

			mOnEditCanceled?.Invoke(memoId, removedPending);
		}

		private void ConfirmAndCollapseShownMemoItemsExcept(string keepMemoId)
		{
			if (mLoopListView == null)
			{
				mLoopListView = GetLoopListView();
			}

			if (mLoopListView == null)
			{
				return;
			}

			for (var i = 0; i < mLoopListView.ShownItemCount; i++)
			{
				var viewItem = mLoopListView.GetShownItemByIndex(i);
				var memoItem = viewItem != null ? viewItem.GetComponent<MemoItem>() : null;
				// Skips rows without a MemoItem or memo id, and the row being kept open.
				if (memoItem == null || string.IsNullOrWhiteSpace(memoItem.MemoId) || string.Equals(memoItem.MemoId, keepMemoId, StringComparison.Ordinal))
				{
					continue;
				}

				if (memoItem.IsExpanded || memoItem.IsEditing)
				{
					if (memoItem.IsEditing)
					{
						// The id is recorded before the confirm call, so code handling that
						// confirmation can find it with RemoveCollapseAfterConfirm.
						mMemoIdsToCollapseAfterConfirm.Add(memoItem.MemoId);
						memoItem.ConfirmEditingFromParent();
					}
					memoItem.CollapseFromParent(true);
				}
			}
		}

		private void ReplaceMemoSnapshotItem(MemoItemData updatedMemo)
		{
			if (updatedMemo == null)
			{
				return;
			}

			// Replaces the first entry with a matching id, keeping its position in the order.
			for (var i = 0; i < mMemos.Count; i++)
			{
				if (mMemos[i] != null && string.Equals(mMemos[i].Id, updatedMemo.Id, StringComparison.Ordinal))
				{
					mMemos[i] = updatedMemo;
					return;
				}
			}
		}

		private void RefreshShownMemoItem(string memoId, MemoItemData updatedMemo)
		{
			if (mLoopListView == null)
			{
				mLoopListView = GetLoopListView();
			}

			if (mLoopListView == null || updatedMemo == null)
			{
				return;
			}

			for (var i = 0; i < mLoopListView.ShownItemCount; i++)
			{
				var viewItem = mLoopListView.GetShownItemByIndex(i);
				if (viewItem == null)
				{
					continue;
				}

				var memoItem = viewItem.GetComponent<MemoItem>();
				if (memoItem != null && string.Equals(memoItem.MemoId, memoId, StringComparison.Ordinal))
				{
					// Rebinds with the row's current item index and the view state taken from the
					// id sets.
					memoItem.Bind(updatedMemo, viewItem.ItemIndex, IsMemoExpanded(updatedMemo), IsMemoEditing(updatedMemo));
				}
			}
		}

		/// <summary>
		/// Collects the non-blank ids from the unfiltered provider data.
		/// </summary>
		private HashSet<string> GetExistingMemoIds()
		{
			var ids = new HashSet<string>();
			foreach (var memo in mSnapshotProvider?.Invoke() ?? Array.Empty<MemoItemData>())
			{
				var id = memo?.Id;
				if (!string.IsNullOrWhiteSpace(id))
				{
					ids.Add(id);
				}
			}

			return ids;
		}

		private void RefreshFilterButtonVisuals()
		{
			// While a date is selected, no filter button shows as selected.
			var shouldSelectFilterButton = !mSelectedDate.HasValue;
			SetSelectedFilter(
				shouldSelectFilterButton && mFilter == MemoListFilter.All,
				shouldSelectFilterButton && mFilter == MemoListFilter.Today,
				shouldSelectFilterButton && mFilter == MemoListFilter.Week);
		}

		protected override void OnBeforeDestroy()
		{
			// Stops the running tween so its setter does not write to the RectTransform after the
			// panel is destroyed.
			mScrollTopTween?.Kill();
			mScrollTopTween = null;
		}

		private void CacheFilterEffects()
		{
			if (mFilterEffectsCached)
			{
				return;
			}

			mAllFilterEffect = GetHoverEffect(BtnAll);
			mTodayFilterEffect = GetHoverEffect(BtnToday);
			mWeekFilterEffect = GetHoverEffect(BtnWeek);
			mFilterEffectsCached = true;
		}

		/// <summary>
		/// Example: a default top of 40 and a 60-high header give a top of 100 when the header is
		/// shown and 40 when it is hidden.
		/// </summary>
		private void ApplyScrollViewTopForDateHeader(bool showDateHeader, bool animated)
		{
			var scrollRoot = GetScrollViewRoot();
			if (scrollRoot == null)
			{
				return;
			}

			if (mDefaultScrollViewTop < 0f)
			{
				mDefaultScrollViewTop = GetTopOffset(scrollRoot);
			}

			// Uses the larger of the laid-out height and sizeDelta.y as the header height.
			var headerHeight = CalendarTextArea != null
				? Mathf.Max(CalendarTextArea.rect.height, CalendarTextArea.sizeDelta.y)
				: 0f;
			var targetTop = mDefaultScrollViewTop + (showDateHeader ? headerHeight : 0f);

			mScrollTopTween?.Kill();
			// Outside play mode, or when animation is not wanted, the inset is set at once.
			if (!animated || !Application.isPlaying)
			{
				SetTopOffset(scrollRoot, targetTop);
				return;
			}

			// Starts from the current inset, so an interrupted tween continues from where it
			// stopped.
			var startTop = GetTopOffset(scrollRoot);
			mScrollTopTween = DOTween
				.To(() => startTop, top => SetTopOffset(scrollRoot, top), targetTop, ScrollTopAnimationDuration)
				.SetEase(Ease.InOutCubic)
				.OnComplete(() =>
				{
					// Sets the exact target value at the end and clears the handle.
					SetTopOffset(scrollRoot, targetTop);
					mScrollTopTween = null;
				});
		}

		private RectTransform GetScrollViewRoot()
		{
			if (mScrollViewRoot != null)
			{
				return mScrollViewRoot;
			}

			if (ChatScrollerView == null)
			{
				return null;
			}

			// Prefers the scroll rect's parent and falls back to the scroll rect itself; the
			// result is cached.
			mScrollViewRoot = ChatScrollerView.transform.parent as RectTransform;
			if (mScrollViewRoot == null)
			{
				mScrollViewRoot = ChatScrollerView.GetComponent<RectTransform>();
			}

			return mScrollViewRoot;
		}

		private static UIButtonHoverEffect GetHoverEffect(Button button)
		{
			return button != null ? button.GetComponent<UIButtonHoverEffect>() : null;
		}

		private static float GetTopOffset(RectTransform rectTransform)
		{
			// The top inset is returned as a positive distance, the negated offsetMax.y.
			return rectTransform != null ? -rectTransform.offsetMax.y : 0f;
		}

		private static void SetTopOffset(RectTransform rectTransform, float top)
		{
			if (rectTransform == null)
			{
				return;
			}

			var offsetMax = rectTransform.offsetMax;
			// Negative values are clamped to zero, so the inset never extends above the parent.
			offsetMax.y = -Mathf.Max(0f, top);
			rectTransform.offsetMax = offsetMax;
		}

		private static void BindButton(Button button, UnityAction action)
		{
			if (button == null || action == null)
			{
				return;
			}

			// Removing the listener first stops duplicate listeners when BindEvents is called more
			// than once.
			button.onClick.RemoveListener(action);
			button.onClick.AddListener(action);
		}

		private static void UnbindButton(Button button, UnityAction action)
		{
			if (button != null && action != null)
			{
				button.onClick.RemoveListener(action);
			}
		}

		private static void SetActive(Component component, bool active)
		{
			if (component != null && component.gameObject.activeSelf != active)
			{
				component.gameObject.SetActive(active);
			}
		}

		private static void SetText(TMP_Text text, string value)
		{
			if (text != null)
			{
				text.text = value ?? string.Empty;
			}
		}

		/// <summary>
		/// Returns the localized full weekday name, using Sunday's key for any value not matched.
		/// </summary>
		private static string GetWeekText(DayOfWeek dayOfWeek)
		{
			switch (dayOfWeek)
			{
				case DayOfWeek.Monday:
					return LanKit.GetLan("calendar.mondayFull");
				case DayOfWeek.Tuesday:
					return LanKit.GetLan("calendar.tuesdayFull");
				case DayOfWeek.Wednesday:
					return LanKit.GetLan("calendar.wednesdayFull");
				case DayOfWeek.Thursday:
					return LanKit.GetLan("calendar.thursdayFull");
				case DayOfWeek.Friday:
					return LanKit.GetLan("calendar.fridayFull");
				case DayOfWeek.Saturday:
					return LanKit.GetLan("calendar.saturdayFull");
				case DayOfWeek.Sunday:
				default:
					return LanKit.GetLan("calendar.sundayFull");
			}
		}

		private static bool IsDateInCurrentWeek(DateTime date)
		{
			var today = DateTime.Today;
			var todayIndex = ((int)today.DayOfWeek - 1 + 7) % 7;
			var weekStart = today.AddDays(-todayIndex).Date;
			var weekEnd = weekStart.AddDays(7);
			return date >= weekStart && date < weekEnd;
		}

		/// <summary>
		/// Returns an empty string when no prefab is configured; OnGetMemoItemByIndex then logs a
		/// warning.
		/// </summary>
		private static string GetMemoItemPrefabName(LoopListView2 listView)
		{
			if (listView == null || listView.ItemPrefabDataList == null || listView.ItemPrefabDataList.Count == 0)
			{
				return string.Empty;
			}

			var itemPrefabData = listView.ItemPrefabDataList[0];
			if (itemPrefabData == null || itemPrefabData.mItemPrefab == null)
			{
				return string.Empty;
			}

			return itemPrefabData.mItemPrefab.name;
		}

		/// <summary>
		/// Clears the serialized references; the null checks then turn the methods that use them
		/// into no-ops.
		/// </summary>
		public void Clear()
		{
			BtnCalendarView = null;
			BtnToday = null;
			BtnWeek = null;
			BtnAll = null;
			CalendarTextArea = null;
			TmpDate = null;
			TmpWeek = null;
			BtnAddMemoItem = null;
			ChatScrollerView = null;
		}
	}
}
