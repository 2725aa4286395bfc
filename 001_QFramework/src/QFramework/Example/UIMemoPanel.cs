/*
 * Runs a memo screen made of a list view and a calendar view that can slide open beside it, and
 * relays every memo action to MemoSystem. OpenPage does one-time setup: it resolves the child
 * views, hands them delegates for reading memos and for reporting add, edit, finish, delete and
 * time-pick actions, and registers for memo list and item change events. Edits are checked locally
 * before any remote create or update call. Deletes hide the memo at once through a shared
 * optimistic-delete map, and it comes back if the remote call fails. A DOTween tween animates the
 * calendar width and the list's left edge, and LateUpdate moves the header to make room for a
 * collapsed sidebar.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using Newtonsoft.Json;
using QFramework;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Sirenix.OdinInspector;
namespace QFramework.Example
{
    public class UIMemoPanel : UIElement, IController, IBelongToArchitecture, ICanSendCommand,
        ICanGetSystem, ICanGetModel, ICanRegisterEvent, ICanSendQuery, ICanGetUtility,
        IPointerClickHandler
    {
        /// <summary>
        /// Upper limit on memo text length after trimming. At exactly 200 characters a memo is
        /// accepted, and at 201 it is rejected with the "memo.tooLong" toast.
        /// </summary>
        private const int MaxMemoContentLength = 200;
        /// <summary>
        /// Length in seconds of the tween that opens or closes the calendar column.
        /// </summary>
        private const float CalendarLayoutAnimationDuration = 0.28f;
        /// <summary>
        /// A property, so the localized text is looked up each time a new draft is built rather
        /// than once.
        /// </summary>
        private static string DefaultNewMemoContent => LanKit.GetLan("memo.newMemo");

        [SerializeField] public UIMemoPanel_CalendarView UIMemoPanel_CalendarView;

        [SerializeField] public UIMemoPanel_ListView UIMemoPanel_ListView;

        /// <summary>
        /// Largest rightward shift of the list header. It applies in full only when the sidebar is
        /// fully collapsed and the calendar is fully closed.
        /// </summary>
        [SerializeField, MinAttribute(0f)]
        private float mCollapsedHeaderClearance = 72f;

        [SerializeField] public MemoTimeSelector MemoTimeSelector;
        [SerializeField] public Button BtnBack;

        private MemoSystem mMemoSystem;
        private IUnRegister mMemoListChangedUnregister;
        private IUnRegister mMemoItemChangedUnregister;
        private Button mBtnCalendarView;
        private MemoTimeSelector mTimeSelector;
        private RectTransform mListViewRect;
        private RectTransform mCalendarViewRect;
        /// <summary>
        /// Tracks which layout the panel last asked for. It is set before the layout is applied, so
        /// it can read true while the opening tween is still running.
        /// </summary>
        private bool mCalendarVisible;
        /// <summary>
        /// Set once both rects were present and their metrics were read. Until then
        /// CacheCalendarLayoutMetrics retries on each call.
        /// </summary>
        private bool mCalendarLayoutMetricsCached;
        /// <summary>
        /// Left offset of the list when the calendar is closed. The calendar's left edge is also
        /// pinned here.
        /// </summary>
        private float mListCollapsedLeft;
        /// <summary>
        /// Full calendar width. Adding it to mListCollapsedLeft gives the list's left offset while
        /// the calendar is open.
        /// </summary>
        private float mCalendarExpandedWidth;
        private Tween mCalendarLayoutTween;
        private RectTransform mHeaderRect;
        /// <summary>
        /// Header position captured on first open. UpdateHeaderClearance always measures its shift
        /// from this value, so the shift never builds up over frames.
        /// </summary>
        private Vector2 mHeaderDefaultPosition;
        /// <summary>
        /// Read from the parent UIMainNew. When no parent is found it is 0, which turns off the
        /// sidebar part of the header shift.
        /// </summary>
        private float mSidebarExpandedInset;
        /// <summary>
        /// Maps the id of each memo hidden by a delete that is still in flight to a clone of its
        /// data. Both views check this map through IsOptimisticallyDeleted, so the memo disappears
        /// before the server replies.
        /// </summary>
        private readonly Dictionary<string, MemoItemData> mOptimisticDeletedMemos =
            new Dictionary<string, MemoItemData>();

        private bool mInitialized;

        /// <summary>
        /// The setup order matters. ResolveReferences must run before the header lookup because it
        /// sets mListViewRect, and the first ShowListView passes animateCalendar false so the
        /// initial layout snaps into place. Every call, including the first, reapplies header
        /// clearance and asks MemoSystem for a remote refresh, and any error is shown as a toast.
        /// </summary>
        public void OpenPage()
        {
            if (!mInitialized)
            {
                mInitialized = true;
                mMemoSystem = this.GetSystem<MemoSystem>();

                ResolveReferences();
                mHeaderRect = mListViewRect != null
                    ? mListViewRect.Find("TopButtons") as RectTransform
                    : null;
                if (mHeaderRect != null)
                {
                    mHeaderDefaultPosition = mHeaderRect.anchoredPosition;
                }
                UIMainNew mainPanel = GetComponentInParent<UIMainNew>();
                mSidebarExpandedInset = mainPanel != null ? mainPanel.MemoExpandedLeftInset : 0f;
                RegisterModelEvents();
                BindEvents();
                InitializeCalendarState(DateTime.Today);
                UIMemoPanel_ListView?.InitializeListView();
                ShowListView(MemoListFilter.All, true, false);
            }

            UpdateHeaderClearance();
            mMemoSystem?.RefreshRemoteList(null, ShowMemoApiError);
        }

        /// <summary>
        /// Runs every frame because the sidebar inset and the calendar width can both change while
        /// tweens run elsewhere.
        /// </summary>
        private void LateUpdate()
        {
            UpdateHeaderClearance();
        }

        /// <summary>
        /// Shift = clearance × sidebarProgress × calendarProgress. For example, with an inset of
        /// 200 and offsetMin.x of 50, sidebarProgress is 1 − 0.25 = 0.75. With the calendar at
        /// width 0 of 300, calendarProgress is 1, so the header moves 72 × 0.75 = 54 right. With
        /// the calendar fully open (300 of 300) the shift is 0.
        /// </summary>
        private void UpdateHeaderClearance()
        {
            if (mHeaderRect == null || mCalendarViewRect == null)
            {
                return;
            }

            float sidebarProgress = mSidebarExpandedInset > 0f
                ? 1f - Mathf.Clamp01(((RectTransform)transform).offsetMin.x / mSidebarExpandedInset)
                : 0f;
            // When the expanded width is unknown (0), the calendar counts as closed, so only the
            // sidebar controls the shift.
            float calendarProgress = mCalendarExpandedWidth > 0f
                ? 1f - Mathf.Clamp01(mCalendarViewRect.rect.width / mCalendarExpandedWidth)
                : 1f;
            Vector2 targetPosition = mHeaderDefaultPosition;
            targetPosition.x += mCollapsedHeaderClearance * sidebarProgress * calendarProgress;
            // Writes only on change, so a panel at rest does not reassign the header position
            // every frame.
            if (mHeaderRect.anchoredPosition != targetPosition)
            {
                mHeaderRect.anchoredPosition = targetPosition;
            }
        }

        /// <summary>
        /// Reapplying the last requested layout without animation kills any running tween and
        /// leaves the rects at their final sizes. The panel is therefore not reopened
        /// mid-animation.
        /// </summary>
        private void OnDisable()
        {
            mTimeSelector?.Hide();
            if (mInitialized)
            {
                ApplyCalendarLayout(mCalendarVisible, false);
            }
        }

        /// <summary>
        /// The tween is killed first so its callbacks stop touching the rects during teardown. The
        /// event registrations are then released.
        /// </summary>
        protected override void OnBeforeDestroy()
        {
            KillCalendarLayoutTween();
            UnbindEvents();
            mMemoListChangedUnregister?.UnRegister();
            mMemoItemChangedUnregister?.UnRegister();
        }

        /// <summary>
        /// Keeps the filter the list already had instead of going back to All.
        /// </summary>
        public void ShowListView()
        {
            ShowListView(GetCurrentListFilter(), resetPosition: true, animateCalendar: true);
        }

        public void ShowCalendarView()
        {
            ShowCalendarView(UIMemoPanel_CalendarView != null ? UIMemoPanel_CalendarView.SelectedDate : DateTime.Today);
        }

        /// <summary>
        /// The memo is expanded before the list is shown, and the scroll happens after, so it
        /// scrolls to a row that is already laid out. A blank id is ignored, and an unknown id only
        /// shows a toast.
        /// </summary>
        public void FocusMemo(string memoId)
        {
            if (string.IsNullOrWhiteSpace(memoId))
            {
                return;
            }

            MemoItemData memo = mMemoSystem?.GetMemoById(memoId);
            if (memo == null)
            {
                this.GetSystem<HintTopToastSystem>()?.Show(LanKit.GetLan("memo.notFound"));
                return;
            }

            UIMemoPanel_ListView?.SetOnlyMemoExpanded(memoId);
            ShowListView(MemoListFilter.All, resetPosition: false);
            UIMemoPanel_ListView?.ScrollToMemo(memoId);
        }

        /// <summary>
        /// Clicks on empty panel space collapse expanded memos, unless a memo is being edited so
        /// that its editor stays open.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (UIMemoPanel_ListView != null && UIMemoPanel_ListView.HasEditingMemo)
            {
                return;
            }

            UIMemoPanel_ListView?.CollapseAllShownMemoItems();
        }

        /// <summary>
        /// Each back press closes one layer, in this order: the time selector, then the first
        /// expanded dropdown, then the first visible remind selector. Only when none of these is
        /// open does it ask the main panel to switch to the chat panel.
        /// </summary>
        public void HandleBack()
        {
            if (mTimeSelector != null && mTimeSelector.IsOpen)
            {
                mTimeSelector.Hide();
                return;
            }

            TMP_Dropdown[] dropdowns = GetComponentsInChildren<TMP_Dropdown>();
            for (int i = 0; i < dropdowns.Length; i++)
            {
                if (dropdowns[i].IsExpanded)
                {
                    dropdowns[i].Hide();
                    return;
                }
            }

            MemoItemRemindSelector[] remindSelectors = GetComponentsInChildren<MemoItemRemindSelector>();
            for (int i = 0; i < remindSelectors.Length; i++)
            {
                if (remindSelectors[i].IsVisible)
                {
                    remindSelectors[i].Hide();
                    return;
                }
            }

            UIMainNew mainPanel = GetComponentInParent<UIMainNew>();
            mainPanel?.RequestSwitchPanel(UIMainNewPanelType.Chat);
        }

        /// <summary>
        /// Each reference is resolved only while still null, so repeated calls keep earlier values.
        /// The views receive callbacks here, which is how their UI actions reach this panel's
        /// handlers.
        /// </summary>
        private void ResolveReferences()
        {
            if (mBtnCalendarView == null)
            {
                mBtnCalendarView = UIMemoPanel_ListView != null ? UIMemoPanel_ListView.BtnCalendarView : null;
            }

            if (mTimeSelector == null)
            {
                mTimeSelector = MemoTimeSelector;
            }

            if (mListViewRect == null)
            {
                mListViewRect = UIMemoPanel_ListView != null ? UIMemoPanel_ListView.GetComponent<RectTransform>() : null;
            }

            if (mCalendarViewRect == null)
            {
                mCalendarViewRect = UIMemoPanel_CalendarView != null
                    ? UIMemoPanel_CalendarView.GetComponent<RectTransform>()
                    : null;
            }

            CacheCalendarLayoutMetrics();

            UIMemoPanel_ListView?.Configure(
                GetMemoSnapshot,
                IsOptimisticallyDeleted,
                HandleMemoDeleteClicked,
                HandleMemoFinishedClicked,
                HandleMemoEditConfirmed,
                HandleMemoStartTimeClicked,
                HandleMemoEndTimeClicked,
                HandleMemoEditCanceled,
                CanInteractWithMemo);
            UIMemoPanel_CalendarView?.Configure(GetMemoSnapshot, IsOptimisticallyDeleted);
        }

        /// <summary>
        /// Pairs with UnbindEvents, which must remove the same handler delegates.
        /// </summary>
        private void BindEvents()
        {
            BindButton(mBtnCalendarView, HandleCalendarViewClicked);
            BindButton(BtnBack, HandleBack);
            UIMemoPanel_ListView?.BindEvents(
                HandleAllFilterClicked,
                HandleTodayFilterClicked,
                HandleWeekFilterClicked,
                HandleAddMemoClicked);
            UIMemoPanel_CalendarView?.BindDateSelected(HandleDateSelected);
        }

        private void UnbindEvents()
        {
            UnbindButton(mBtnCalendarView, HandleCalendarViewClicked);
            UnbindButton(BtnBack, HandleBack);
            UIMemoPanel_ListView?.UnbindEvents(
                HandleAllFilterClicked,
                HandleTodayFilterClicked,
                HandleWeekFilterClicked,
                HandleAddMemoClicked);
            UIMemoPanel_CalendarView?.UnbindDateSelected(HandleDateSelected);
        }

        /// <summary>
        /// Removing before adding keeps a repeated bind from adding the handler a second time.
        /// </summary>
        private static void BindButton(Button button, UnityEngine.Events.UnityAction action)
        {
            if (button == null)
            {
                return;
            }

            button.onClick.RemoveListener(action);
            button.onClick.AddListener(action);
        }

        private static void UnbindButton(Button button, UnityEngine.Events.UnityAction action)
        {
            if (button != null)
            {
                button.onClick.RemoveListener(action);
            }
        }

        /// <summary>
        /// Works as a toggle. When the calendar is open it returns to the list and keeps the
        /// current filter.
        /// </summary>
        private void HandleCalendarViewClicked()
        {
            if (mCalendarVisible)
            {
                ShowListView(GetCurrentListFilter(), resetPosition: true);
                return;
            }

            ShowCalendarView(UIMemoPanel_CalendarView != null ? UIMemoPanel_CalendarView.SelectedDate : DateTime.Today);
        }

        private void HandleAllFilterClicked()
        {
            ApplyTopFilter(MemoListFilter.All, resetPosition: true);
        }

        private void HandleTodayFilterClicked()
        {
            ApplyTopFilter(MemoListFilter.Today, resetPosition: true);
        }

        private void HandleWeekFilterClicked()
        {
            ApplyTopFilter(MemoListFilter.Week, resetPosition: true);
        }

        /// <summary>
        /// Public entry point that runs the same path as the list's add button.
        /// </summary>
        public void BeginCreateMemo()
        {
            HandleAddMemoClicked();
        }

        /// <summary>
        /// Only one memo may be edited at a time, so adding is refused while another edit is open.
        /// MemoSystem.AddMemo stores a local draft, which the list marks as pending-new and opens
        /// for editing. Whether the calendar was open is read before the view changes. If it was,
        /// the calendar jumps to the draft's date; if not, the list shows everything. Confirming
        /// the edit later creates the memo remotely.
        /// </summary>
        private void HandleAddMemoClicked()
        {
            if (mMemoSystem == null)
            {
                mMemoSystem = this.GetSystem<MemoSystem>();
            }

            if (UIMemoPanel_ListView != null && UIMemoPanel_ListView.HasEditingMemo)
            {
                this.GetSystem<HintTopToastSystem>()?.Show(LanKit.GetLan("memo.finishCurrent"));
                return;
            }

            bool preserveCalendarView = mCalendarVisible;
            DateTime defaultTime = ResolveDefaultNewMemoTime();
            MemoItemData memo = mMemoSystem?.AddMemo(BuildLocalNewMemoDraft(defaultTime));
            // No id means the draft was not stored, so no view state is created for it.
            if (string.IsNullOrWhiteSpace(memo?.Id))
            {
                return;
            }

            UIMemoPanel_ListView?.RegisterPendingNewMemo(memo.Id);
            UIMemoPanel_ListView?.SetOnlyMemoExpandedAndEditing(memo.Id);

            if (preserveCalendarView)
            {
                if (memo.Date.HasValue)
                {
                    UIMemoPanel_CalendarView?.SelectDateSilently(memo.Date.Value.Date);
                }

                ShowCalendarView(UIMemoPanel_CalendarView != null ? UIMemoPanel_CalendarView.SelectedDate : DateTime.Today);
            }
            else
            {
                ShowListView(MemoListFilter.All, resetPosition: true);
            }

            RefreshCalendarMarkers();
            UIMemoPanel_ListView?.ScrollToTop();
        }

        private static DateTime ResolveDefaultNewMemoTime()
        {
            return DateTime.Now;
        }

        /// <summary>
        /// New drafts use priority 2 with the default remind offset for that priority, and start at
        /// version 1. Create and update times share one timestamp.
        /// </summary>
        private static MemoItemData BuildLocalNewMemoDraft(DateTime defaultTime)
        {
            const int priority = 2;
            DateTime now = DateTime.Now;
            return new MemoItemData
            {
                Content = DefaultNewMemoContent,
                Date = defaultTime,
                EndTime = null,
                Priority = priority,
                RemindOffsetMinutes = MemoListStore.GetDefaultRemindOffsetMinutes(priority),
                IsFinished = false,
                CreateTime = now,
                UpdateTime = now,
                Version = 1
            };
        }

        /// <summary>
        /// A null draft gives priority 2 after clamping, a schedule built from null, no remind
        /// offset and completed false. Null content is sent as an empty string.
        /// </summary>
        private static MemoCreateRequest BuildCreateMemoRequest(MemoItemEditDraft draft, string content)
        {
            int priority = MemoDtoMapper.ClampPriority(draft != null ? draft.Priority : 2);
            return new MemoCreateRequest
            {
                content = content ?? string.Empty,
                schedule = MemoScheduleRules.ToDto(draft?.ToData()),
                priority = priority,
                remindOffsetMinutes = draft?.RemindOffsetMinutes,
                completed = draft != null && draft.Completed
            };
        }

        /// <summary>
        /// The list header animates, and it is told whether the calendar column is open.
        /// </summary>
        private void HandleDateSelected(DateTime date)
        {
            UIMemoPanel_ListView?.ShowDate(date, mCalendarVisible, animatedHeader: true);

            RefreshCalendarMarkers();
        }

        /// <summary>
        /// Clears the calendar selection silently so the list shows the filter instead of a single
        /// date. The calendar layout is left as it is.
        /// </summary>
        private void ApplyTopFilter(MemoListFilter filter, bool resetPosition)
        {
            UIMemoPanel_CalendarView?.ClearSelectionSilently();
            UIMemoPanel_ListView?.ShowFilter(filter, resetPosition, animatedHeader: true);
        }

        /// <summary>
        /// Existing registrations are released first, so calling this again does not leave double
        /// subscriptions.
        /// </summary>
        private void RegisterModelEvents()
        {
            mMemoListChangedUnregister?.UnRegister();
            mMemoItemChangedUnregister?.UnRegister();
            mMemoListChangedUnregister = this.RegisterEvent<MemoListChangedEvent>(OnMemoListChanged);
            mMemoItemChangedUnregister = this.RegisterEvent<MemoItemChangedEvent>(OnMemoItemChanged);
        }

        /// <summary>
        /// The date counts are marked dirty before the markers are refreshed, so the markers are
        /// rebuilt from new counts. While a memo is being edited the list is not rebuilt, which
        /// keeps the open editor in place. The calendar markers are still updated.
        /// </summary>
        private void OnMemoListChanged(MemoListChangedEvent e)
        {
            MarkMemoDateCountDirty();
            RetainExistingMemoViewStates();
            if (UIMemoPanel_ListView == null || !UIMemoPanel_ListView.HasEditingMemo)
            {
                RefreshListView();
            }
            RefreshCalendarMarkers();
        }

        /// <summary>
        /// A change to any memo clears that memo's edit state. A delete (change type compared
        /// case-insensitively) then only removes the view state. For other changes the row is
        /// redrawn only if an edit state was actually cleared.
        /// </summary>
        private void OnMemoItemChanged(MemoItemChangedEvent e)
        {
            if (string.IsNullOrWhiteSpace(e.MemoId))
            {
                return;
            }

            MarkMemoDateCountDirty();

            bool editStateCleared = UIMemoPanel_ListView != null
                && UIMemoPanel_ListView.RemoveEditingMemoState(e.MemoId);

            if (string.Equals(e.ChangeType, "delete", StringComparison.OrdinalIgnoreCase))
            {
                RemoveMemoViewState(e.MemoId);
                return;
            }

            if (editStateCleared)
            {
                RefreshSingleMemoItem(e.MemoId);
            }
        }

        private void RefreshListView(bool resetPosition = false)
        {
            UIMemoPanel_ListView?.Refresh(resetPosition);
        }

        /// <summary>
        /// Blank ids and memos that MemoSystem no longer holds are ignored.
        /// </summary>
        private void RefreshSingleMemoItem(string memoId)
        {
            if (string.IsNullOrWhiteSpace(memoId))
            {
                return;
            }

            MemoItemData memo = mMemoSystem?.GetMemoById(memoId);
            if (memo == null)
            {
                return;
            }

            UIMemoPanel_ListView?.RefreshSingle(memoId, memo);
        }

        private void RefreshMemoAfterFinishedChanged(string memoId, MemoItemData updatedMemo)
        {
            UIMemoPanel_ListView?.RefreshAfterFinishedChanged(memoId, updatedMemo);
        }

        /// <summary>
        /// Cancelling a pending-new draft deletes it from MemoSystem, because it was never created
        /// remotely. Cancelling an edit of an existing memo needs no action here.
        /// </summary>
        private void HandleMemoEditCanceled(string memoId, bool wasPendingNew)
        {
            if (string.IsNullOrWhiteSpace(memoId))
            {
                return;
            }

            if (wasPendingNew)
            {
                mMemoSystem?.DeleteMemo(memoId);
                RefreshCalendarMarkers();
            }
        }

        private void RemoveMemoViewState(string memoId)
        {
            UIMemoPanel_ListView?.RemoveMemoViewState(memoId);
        }

        /// <summary>
        /// Runs on each list change. It lets the list view drop state it no longer needs and
        /// removes optimistic deletes whose memos have left the snapshot.
        /// </summary>
        private void RetainExistingMemoViewStates()
        {
            UIMemoPanel_ListView?.RetainExistingMemoViewStates();
            RetainExistingOptimisticDeletes(GetExistingMemoIds());
        }

        /// <summary>
        /// A clone is stored so the map keeps the memo's data as it was when the delete began. The
        /// list is then rebuilt without the memo and the calendar markers are recounted.
        /// </summary>
        private void BeginOptimisticDelete(MemoItemData memo)
        {
            if (memo == null || string.IsNullOrWhiteSpace(memo.Id))
            {
                return;
            }

            mOptimisticDeletedMemos[memo.Id] = memo.Clone();
            RemoveMemoViewState(memo.Id);
            MarkMemoDateCountDirty();
            RefreshListView();
            RefreshCalendarMarkers();
        }

        /// <summary>
        /// The memo's view state is removed as well, so a row that the server confirmed as gone
        /// does not keep leftover state.
        /// </summary>
        private void CompleteOptimisticDelete(string memoId)
        {
            if (string.IsNullOrWhiteSpace(memoId))
            {
                return;
            }

            mOptimisticDeletedMemos.Remove(memoId);
            RemoveMemoViewState(memoId);
            MarkMemoDateCountDirty();
            RefreshCalendarMarkers();
        }

        /// <summary>
        /// Removing the map entry and refreshing makes the memo visible again in both views.
        /// </summary>
        private void RevertOptimisticDelete(string memoId)
        {
            if (string.IsNullOrWhiteSpace(memoId))
            {
                return;
            }

            mOptimisticDeletedMemos.Remove(memoId);
            MarkMemoDateCountDirty();
            RefreshListView();
            RefreshCalendarMarkers();
        }

        private bool IsOptimisticallyDeleted(string memoId)
        {
            return !string.IsNullOrWhiteSpace(memoId) && mOptimisticDeletedMemos.ContainsKey(memoId);
        }

        /// <summary>
        /// Fetches MemoSystem lazily because the views may call this before OpenPage. It never
        /// returns null, so callers can loop over the result without a null check.
        /// </summary>
        private MemoItemData[] GetMemoSnapshot()
        {
            if (mMemoSystem == null)
            {
                mMemoSystem = this.GetSystem<MemoSystem>();
            }

            return mMemoSystem?.GetSnapshot() ?? Array.Empty<MemoItemData>();
        }

        /// <summary>
        /// Null entries and blank ids are skipped.
        /// </summary>
        private HashSet<string> GetExistingMemoIds()
        {
            MemoItemData[] snapshot = GetMemoSnapshot();
            var ids = new HashSet<string>();
            for (int i = 0; i < snapshot.Length; i++)
            {
                string id = snapshot[i]?.Id;
                if (!string.IsNullOrWhiteSpace(id))
                {
                    ids.Add(id);
                }
            }

            return ids;
        }

        /// <summary>
        /// Stale ids are collected first and removed after the loop, so the dictionary is not
        /// changed inside the foreach over it. Nothing is allocated when every entry is still
        /// present.
        /// </summary>
        private void RetainExistingOptimisticDeletes(HashSet<string> existingIds)
        {
            if (existingIds == null || mOptimisticDeletedMemos.Count <= 0)
            {
                return;
            }

            List<string> staleIds = null;
            foreach (var pair in mOptimisticDeletedMemos)
            {
                if (!existingIds.Contains(pair.Key))
                {
                    staleIds ??= new List<string>();
                    staleIds.Add(pair.Key);
                }
            }

            if (staleIds == null)
            {
                return;
            }

            for (int i = 0; i < staleIds.Count; i++)
            {
                mOptimisticDeletedMemos.Remove(staleIds[i]);
            }
        }

        /// <summary>
        /// The finished flag is toggled on a clone and sent with the version read just before. On
        /// success the list uses the memo passed back by the callback. On failure the row is
        /// redrawn from stored data.
        /// </summary>
        private void HandleMemoFinishedClicked(string memoId)
        {
            if (!CanInteractWithMemo(memoId))
            {
                return;
            }

            MemoItemData memo = mMemoSystem?.GetMemoById(memoId);
            if (memo == null)
            {
                return;
            }

            MemoItemData updatedMemo = memo.Clone();
            updatedMemo.IsFinished = !updatedMemo.IsFinished;

            mMemoSystem.UpdateRemoteMemo(
                updatedMemo,
                memo.Version,
                updatedMemo =>
                {
                    RefreshMemoAfterFinishedChanged(memoId, updatedMemo);
                    RefreshCalendarMarkers();
                },
                error =>
                {
                    ShowMemoApiError(error);
                    RefreshSingleMemoItem(memoId);
                    RefreshCalendarMarkers();
                });
        }

        /// <summary>
        /// The collapse-after-confirm flag is taken and cleared before the null checks, so it is
        /// used up even when the edit is dropped. The checks run in order, and each failure shows a
        /// toast and redraws the row: empty text after trimming, more than 200 characters, then
        /// schedule validation. A local draft is then created remotely. An existing memo is updated
        /// remotely only if some field differs, using the version stored in the draft.
        /// </summary>
        private void HandleMemoEditConfirmed(string memoId, MemoItemEditDraft draft)
        {
            if (!CanInteractWithMemo(memoId))
            {
                return;
            }

            bool collapseAfterConfirm = UIMemoPanel_ListView != null
                && UIMemoPanel_ListView.RemoveCollapseAfterConfirm(memoId);

            MemoItemData memo = mMemoSystem?.GetMemoById(memoId);
            if (memo == null || draft == null)
            {
                return;
            }

            string content = (draft.Content ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(content))
            {
                ShowMemoApiError(MemoApiError.BadRequest(LanKit.GetLan("memo.emptyContent")));
                RefreshSingleMemoItem(memoId);
                return;
            }

            if (content.Length > MaxMemoContentLength)
            {
                ShowMemoApiError(MemoApiError.BadRequest(LanKit.GetLan("memo.tooLong")));
                RefreshSingleMemoItem(memoId);
                return;
            }

            string validationError = MemoScheduleRules.Validate(
                draft.RepeatType,
                draft.Weekdays,
                draft.StartTime,
                draft.EndTime,
                draft.RemindOffsetMinutes);
            if (validationError != null)
            {
                ShowMemoApiError(MemoApiError.BadRequest(validationError));
                RefreshSingleMemoItem(memoId);
                return;
            }

            if (mMemoSystem.IsLocalDraft(memoId))
            {
                ConfirmPendingNewMemo(memoId, draft, content, collapseAfterConfirm);
                return;
            }

            MemoItemData updatedMemo = memo.Clone();
            updatedMemo.Content = content;
            MemoScheduleRules.ApplyEditorTimes(updatedMemo, draft.RepeatType, draft.Weekdays, draft.StartTime, draft.EndTime);
            updatedMemo.RemindOffsetMinutes = draft.RemindOffsetMinutes;
            updatedMemo.Priority = draft.Priority;
            updatedMemo.IsFinished = draft.Completed;

            // With nothing changed, the edit is closed with no remote call.
            if (!HasMemoChanges(memo, updatedMemo))
            {
                CompleteMemoEditState(memoId, collapseAfterConfirm);
                RefreshSingleMemoItem(memoId);
                return;
            }

            mMemoSystem.UpdateRemoteMemo(
                updatedMemo,
                draft.ExpectedVersion,
                _ =>
                {
                    CompleteMemoEditState(memoId, collapseAfterConfirm);
                    RefreshSingleMemoItem(memoId);
                    RefreshCalendarMarkers();
                },
                error =>
                {
                    ShowMemoApiError(error);
                    RefreshSingleMemoItem(memoId);
                    RefreshCalendarMarkers();
                });
        }

        /// <summary>
        /// The callbacks can run after the panel is gone. The "this == null" test uses Unity's
        /// object comparison, which is true for a destroyed component. The pending, editing and
        /// view state stored under the local draft id are removed. The new memo is then expanded by
        /// the id the server returned. If another memo is still being edited, the list is not
        /// rebuilt, so that editor stays open.
        /// </summary>
        private void ConfirmPendingNewMemo(string memoId, MemoItemEditDraft draft, string content, bool collapseAfterConfirm)
        {
            MemoCreateRequest request = BuildCreateMemoRequest(draft, content);

            mMemoSystem?.CreateRemoteMemo(
                request,
                createdMemo =>
                {
                    if (this == null)
                    {
                        return;
                    }

                    UIMemoPanel_ListView?.RemovePendingNewMemo(memoId);
                    UIMemoPanel_ListView?.RemoveEditingMemoState(memoId);
                    UIMemoPanel_ListView?.RemoveMemoViewState(memoId);
                    bool keepEditing = UIMemoPanel_ListView != null && UIMemoPanel_ListView.HasEditingMemo;

                    if (!keepEditing && !collapseAfterConfirm && !string.IsNullOrWhiteSpace(createdMemo?.Id))
                    {
                        UIMemoPanel_ListView?.SetOnlyMemoExpanded(createdMemo.Id);
                    }

                    if (!keepEditing)
                    {
                        RefreshListView();
                    }
                    RefreshCalendarMarkers();
                },
                error =>
                {
                    ShowMemoApiError(error);
                    RefreshSingleMemoItem(memoId);
                    RefreshCalendarMarkers();
                },
                memoId);
        }

        private void CompleteMemoEditState(string memoId, bool collapseAfterConfirm)
        {
            if (string.IsNullOrWhiteSpace(memoId))
            {
                return;
            }

            UIMemoPanel_ListView?.CompleteMemoEditState(memoId, collapseAfterConfirm);
        }

        /// <summary>
        /// Returns false when either memo is null, which counts as no change. Null and empty
        /// content compare as equal.
        /// </summary>
        private static bool HasMemoChanges(MemoItemData before, MemoItemData after)
        {
            if (before == null || after == null)
            {
                return false;
            }

            if (!string.Equals(before.Content ?? string.Empty, after.Content ?? string.Empty, StringComparison.Ordinal))
            {
                return true;
            }

            if (!MemoScheduleRules.SameSchedule(before, after))
            {
                return true;
            }

            if (before.RemindOffsetMinutes != after.RemindOffsetMinutes)
            {
                return true;
            }

            if (before.Priority != after.Priority)
            {
                return true;
            }

            return before.IsFinished != after.IsFinished;
        }

        private void HandleMemoStartTimeClicked(string memoId, DateTime? selectedDate)
        {
            if (string.IsNullOrWhiteSpace(memoId))
            {
                return;
            }

            if (mTimeSelector == null)
            {
                mTimeSelector = MemoTimeSelectorHost.Ensure(transform);
            }

            if (mTimeSelector == null)
            {
                Debug.LogWarning("[UIMemoPanel] TimeSelector is missing.");
                return;
            }

            // Repeating memos get a time-only selector and no clear button on the start time. A
            // repeat needs a start time, while the end time can always be cleared.
            bool supportsRepeat = UIMemoPanel_ListView?.FindShownMemoItem(memoId)?.IsRepeating == true;
            mTimeSelector.Show(
                selectedDate,
                selectedTime => HandleMemoTimeSelected(memoId, selectedTime),
                timeOnly: supportsRepeat,
                allowClear: !supportsRepeat);
        }

        /// <summary>
        /// Unlike the start time, the end time can always be cleared. Repeating memos get the
        /// time-only selector.
        /// </summary>
        private void HandleMemoEndTimeClicked(string memoId, DateTime? selectedDate)
        {
            if (string.IsNullOrWhiteSpace(memoId))
            {
                return;
            }

            if (mTimeSelector == null)
            {
                mTimeSelector = MemoTimeSelectorHost.Ensure(transform);
            }

            if (mTimeSelector == null)
            {
                Debug.LogWarning("[UIMemoPanel] TimeSelector is missing.");
                return;
            }

            bool supportsRepeat = UIMemoPanel_ListView?.FindShownMemoItem(memoId)?.IsRepeating == true;
            mTimeSelector.Show(
                selectedDate,
                selectedTime => HandleMemoEndTimeSelected(memoId, selectedTime),
                timeOnly: supportsRepeat,
                allowClear: true);
        }

        /// <summary>
        /// A second click while a delete is still in flight is ignored. The pending-new mark is
        /// dropped before the memo is hidden.
        /// </summary>
        private void HandleMemoDeleteClicked(string memoId)
        {
            if (!CanInteractWithMemo(memoId))
            {
                return;
            }

            MemoItemData memo = mMemoSystem?.GetMemoById(memoId);
            if (memo == null)
            {
                return;
            }

            if (mOptimisticDeletedMemos.ContainsKey(memoId))
            {
                return;
            }

            UIMemoPanel_ListView?.RemovePendingNewMemo(memoId);
            BeginOptimisticDelete(memo);

            mMemoSystem.DeleteRemoteMemo(
                memoId,
                memo.Version,
                () => CompleteOptimisticDelete(memoId),
                error =>
                {
                    RevertOptimisticDelete(memoId);
                    ShowMemoApiError(error);
                });
        }

        /// <summary>
        /// Returns true unless MemoSystem reports that this memo is being saved, and also returns
        /// true when there is no MemoSystem. When it returns false, a toast explains why.
        /// </summary>
        private bool CanInteractWithMemo(string memoId)
        {
            if (mMemoSystem?.IsSavingDraft(memoId) != true)
            {
                return true;
            }

            ShowMemoApiError(MemoApiError.LocalError(LanKit.GetLan("memo.saving")));
            return false;
        }

        private void HandleMemoTimeSelected(string memoId, DateTime? selectedTime)
        {
            if (string.IsNullOrWhiteSpace(memoId))
            {
                return;
            }

            if (selectedTime.HasValue)
            {
                ApplyDraftStartTimeToShownItem(memoId, selectedTime.Value);
            }
            else
            {
                ApplyDraftStartTimeToShownItem(memoId, null);
            }
        }

        private void HandleMemoEndTimeSelected(string memoId, DateTime? selectedTime)
        {
            if (string.IsNullOrWhiteSpace(memoId))
            {
                return;
            }

            if (selectedTime.HasValue)
            {
                ApplyDraftEndTimeToShownItem(memoId, selectedTime.Value);
            }
            else
            {
                ApplyDraftEndTimeToShownItem(memoId, null);
            }
        }

        /// <summary>
        /// If the shown row cannot take the new time (for example, the row is not on screen), the
        /// memo is redrawn from stored data instead.
        /// </summary>
        private void ApplyDraftStartTimeToShownItem(string memoId, DateTime? selectedTime)
        {
            if (UIMemoPanel_ListView == null || !UIMemoPanel_ListView.ApplyDraftStartTimeToShownItem(memoId, selectedTime))
            {
                RefreshSingleMemoItem(memoId);
            }
        }

        private void ApplyDraftEndTimeToShownItem(string memoId, DateTime? selectedTime)
        {
            if (UIMemoPanel_ListView == null || !UIMemoPanel_ListView.ApplyDraftEndTimeToShownItem(memoId, selectedTime))
            {
                RefreshSingleMemoItem(memoId);
            }
        }

        /// <summary>
        /// A null error or a blank message falls back to a generic localized message.
        /// </summary>
        private void ShowMemoApiError(MemoApiError error)
        {
            string message = error != null && !string.IsNullOrWhiteSpace(error.Message)
                ? error.Message
                : LanKit.GetLan("memo.operationFailedGeneric");
            this.GetSystem<HintTopToastSystem>()?.Show(message);
        }

        /// <summary>
        /// The flag is set first, so a back or toggle press during the tween already sees the list
        /// state. The animate flag also controls whether the list header animates.
        /// </summary>
        private void ShowListView(
            MemoListFilter filter,
            bool resetPosition,
            bool animateCalendar = true)
        {
            mCalendarVisible = false;
            UIMemoPanel_CalendarView?.ClearSelectionSilently();
            UIMemoPanel_ListView?.ShowFilter(filter, resetPosition, animateCalendar);
            ApplyCalendarLayout(false, animateCalendar);
        }

        private MemoListFilter GetCurrentListFilter()
        {
            return UIMemoPanel_ListView != null
                ? UIMemoPanel_ListView.CurrentFilter
                : MemoListFilter.All;
        }

        /// <summary>
        /// Only the date part is used for the calendar selection.
        /// </summary>
        private void ShowCalendarView(DateTime date, bool animateCalendar = true)
        {
            mCalendarVisible = true;
            UIMemoPanel_CalendarView?.SelectDateSilently(date.Date);
            UIMemoPanel_ListView?.ShowDate(date, true, animateCalendar);
            ApplyCalendarLayout(true, animateCalendar);
        }

        /// <summary>
        /// Closed: the list's left offset is mListCollapsedLeft and the calendar width is 0. Open:
        /// the list moves right by the full calendar width. For example, with 20 and 300 the list
        /// goes to 320 and the calendar to 300. The calendar is made visible before it grows and
        /// hidden only after it shrinks. This holds for both the snap path and the tween. Without
        /// both rects, only visibility is toggled.
        /// </summary>
        private void ApplyCalendarLayout(bool visible, bool animated)
        {
            ResolveCalendarLayoutReferences();
            if (mListViewRect == null || mCalendarViewRect == null)
            {
                UIMemoPanel_CalendarView?.SetVisible(visible);
                return;
            }

            CacheCalendarLayoutMetrics();

            float targetListLeft = visible
                ? mListCollapsedLeft + mCalendarExpandedWidth
                : mListCollapsedLeft;
            float targetCalendarWidth = visible ? mCalendarExpandedWidth : 0f;

            KillCalendarLayoutTween();
            SetCalendarLeft(mCalendarViewRect, mListCollapsedLeft);

            if (!animated || !Application.isPlaying)
            {
                if (visible)
                {
                    UIMemoPanel_CalendarView?.SetVisible(true);
                }

                SetLeftOffset(mListViewRect, targetListLeft);
                SetWidth(mCalendarViewRect, targetCalendarWidth);

                if (!visible)
                {
                    UIMemoPanel_CalendarView?.SetVisible(false);
                }

                return;
            }

            UIMemoPanel_CalendarView?.SetVisible(true);

            float startListLeft = mListViewRect.offsetMin.x;
            float startCalendarWidth = Mathf.Max(0f, mCalendarViewRect.sizeDelta.x);
            // When a close starts from a calendar width of 0, the start width is taken from how
            // far the list is pushed out. With the list at 320 and a collapsed left of 20, the
            // calendar starts at 300.
            if (!visible && startCalendarWidth <= Mathf.Epsilon)
            {
                startCalendarWidth = Mathf.Clamp(startListLeft - mListCollapsedLeft, 0f, mCalendarExpandedWidth);
            }

            // The tween drives a progress value from 0 to 1 over 0.28 s with InOutCubic easing,
            // and both rects are interpolated from it. OnComplete sets the exact final values and
            // clears the handle.
            mCalendarLayoutTween = DOTween.To(
                    () => 0f,
                    progress =>
                    {
                        SetLeftOffset(mListViewRect, Mathf.Lerp(startListLeft, targetListLeft, progress));
                        SetWidth(mCalendarViewRect, Mathf.Lerp(startCalendarWidth, targetCalendarWidth, progress));
                    },
                    1f,
                    CalendarLayoutAnimationDuration)
                .SetEase(Ease.InOutCubic)
                .OnComplete(() =>
                {
                    SetLeftOffset(mListViewRect, targetListLeft);
                    SetWidth(mCalendarViewRect, targetCalendarWidth);
                    UIMemoPanel_CalendarView?.SetVisible(visible);
                    mCalendarLayoutTween = null;
                });
        }

        private void ResolveCalendarLayoutReferences()
        {
            if (mListViewRect == null && UIMemoPanel_ListView != null)
            {
                mListViewRect = UIMemoPanel_ListView.GetComponent<RectTransform>();
            }

            if (mCalendarViewRect == null && UIMemoPanel_CalendarView != null)
            {
                mCalendarViewRect = UIMemoPanel_CalendarView.GetComponent<RectTransform>();
            }
        }

        /// <summary>
        /// Reads the layout once from the scene as authored. If the calendar's anchored x is about
        /// 0, the list's left offset is used for the collapsed left. If the calendar's width is
        /// about 0, the gap between the list and the collapsed left is used. For example, a
        /// calendar at x 16 with width 280 gives 16 and 280.
        /// </summary>
        private void CacheCalendarLayoutMetrics()
        {
            if (mCalendarLayoutMetricsCached)
            {
                return;
            }

            if (mListViewRect == null || mCalendarViewRect == null)
            {
                return;
            }

            mListCollapsedLeft = mCalendarViewRect.anchoredPosition.x;
            if (Mathf.Approximately(mListCollapsedLeft, 0f))
            {
                mListCollapsedLeft = mListViewRect.offsetMin.x;
            }

            mCalendarExpandedWidth = Mathf.Max(0f, mCalendarViewRect.sizeDelta.x);
            if (mCalendarExpandedWidth <= Mathf.Epsilon)
            {
                mCalendarExpandedWidth = Mathf.Max(0f, mListViewRect.offsetMin.x - mListCollapsedLeft);
            }

            mCalendarLayoutMetricsCached = true;
        }

        /// <summary>
        /// Stops a running tween before a new layout is applied, so two tweens never write to the
        /// same rects.
        /// </summary>
        private void KillCalendarLayoutTween()
        {
            if (mCalendarLayoutTween == null)
            {
                return;
            }

            mCalendarLayoutTween.Kill();
            mCalendarLayoutTween = null;
        }

        /// <summary>
        /// Moves only the left edge. The right edge stays, so the list narrows as the calendar
        /// opens.
        /// </summary>
        private static void SetLeftOffset(RectTransform rectTransform, float left)
        {
            if (rectTransform == null)
            {
                return;
            }

            Vector2 offsetMin = rectTransform.offsetMin;
            offsetMin.x = left;
            rectTransform.offsetMin = offsetMin;
        }

        private static void SetCalendarLeft(RectTransform rectTransform, float left)
        {
            if (rectTransform == null)
            {
                return;
            }

            Vector2 anchoredPosition = rectTransform.anchoredPosition;
            anchoredPosition.x = left;
            rectTransform.anchoredPosition = anchoredPosition;
        }

        /// <summary>
        /// Negative widths are clamped to 0.
        /// </summary>
        private static void SetWidth(RectTransform rectTransform, float width)
        {
            if (rectTransform == null)
            {
                return;
            }

            Vector2 sizeDelta = rectTransform.sizeDelta;
            sizeDelta.x = Mathf.Max(0f, width);
            rectTransform.sizeDelta = sizeDelta;
        }

        /// <summary>
        /// Searches all descendants, including inactive ones. It returns T from the first transform
        /// whose name matches any given name exactly. If that transform has no T, it returns null
        /// without searching further.
        /// </summary>
        private T FindChildComponent<T>(params string[] childNames) where T : Component
        {
            if (childNames == null || childNames.Length == 0)
            {
                return null;
            }

            Transform[] transforms = GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                Transform candidate = transforms[i];
                if (candidate == null)
                {
                    continue;
                }

                for (int j = 0; j < childNames.Length; j++)
                {
                    if (string.Equals(candidate.name, childNames[j], StringComparison.Ordinal))
                    {
                        return candidate.GetComponent<T>();
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Selects the date silently and then draws the markers for the initial month.
        /// </summary>
        private void InitializeCalendarState(DateTime date)
        {
            UIMemoPanel_CalendarView?.SelectDateSilently(date.Date);
            RefreshCalendarMarkers();
        }

        private void RefreshCalendarMarkers()
        {
            UIMemoPanel_CalendarView?.RefreshMarkers();
        }

        private void MarkMemoDateCountDirty()
        {
            UIMemoPanel_CalendarView?.MarkDateCountDirty();
        }

        /// <summary>
        /// Ties the panel to GameApp's architecture. GetSystem, RegisterEvent and the other
        /// extension calls used in this class resolve through it.
        /// </summary>
        public IArchitecture GetArchitecture()
        {
            return GameApp.Interface;
        }

        public override string ComponentName => "UIMemoPanel";
    }
}
