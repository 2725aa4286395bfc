/*
 * Drives one memo row in a scrolling list: a collapsed brief view, an expandable detail view, and
 * an edit mode whose changes are kept as a draft until confirmed or cancelled. The bind methods
 * copy a MemoItemData into private fields and push them into the TMP texts, selectors and buttons.
 * While editing, clicks and typing change only those fields. A confirm packs them into a
 * MemoItemEditDraft, checks it with MemoScheduleRules and hands it to the owner's callbacks.
 * Height changes are animated with DOTween and reported to the parent LoopListViewItem2 list.
 * Height refreshes requested during a tween are held back and applied in LateUpdate. Init should
 * run before Bind, because Bind keeps whatever callbacks Init stored.
 */
using DG.Tweening;
using System;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QFramework.Example
{
    /// <summary>
    /// Works in three binding modes. Bind gives a normal interactive row. BindReadonly gives an
    /// expanded display with no edits. BindCreateConfirmationEditable gives an expanded display
    /// whose fields can still be edited, but which has no delete, finish or minimize actions.
    /// mReadOnlyDisplayMode and mAllowReadOnlyEditing encode these modes, and most handlers check
    /// them before acting.
    /// </summary>
    public sealed class MemoItem : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// Duration handed to DOTween for both the expand tween in ShowDetail and the collapse
        /// tween in ShowBriefAnimated.
        /// </summary>
        private const float ExpandDuration = 0.25f;

        [SerializeField] private RectTransform mBriefView;
        [SerializeField] private RectTransform mDetailView;
        [SerializeField] private RectTransform mRectTransform;
        [SerializeField] private LayoutElement mLayoutElement;
        [SerializeField] private SuperScrollView.LoopListViewItem2 mLoopListViewItem;

        [SerializeField] private GameObject mBriefFinishedState;
        [SerializeField] private GameObject mBriefUnfinishedState;
        [SerializeField] private Button mBtnFinishState;
        /// <summary>
        /// Found lazily by BindGuardedButton from the finish button's own components. When present,
        /// clicks reach HandleFinishStateClicked through its OnGuardedClick event instead of the
        /// button's onClick.
        /// </summary>
        private ButtonClickGuard mBtnFinishStateGuard;
        [SerializeField] private GameObject mBriefImportantState;
        [SerializeField] private GameObject mBriefNormalState;
        [SerializeField] private TMP_Text mTmpBriefContext;
        [SerializeField] private TMP_Text mTmpBriefStartTime;
        [SerializeField] private RectTransform mClickExpandArea;

        [SerializeField] private Button mBtnDelete;
        [SerializeField] private Button mBtnEdit;
        [SerializeField] private Button mBtnMinimize;
        [SerializeField] private TMP_InputField mInputContext;
        [SerializeField] private Image mImgInputLine;
        [SerializeField] private TMP_Text mTmpPriority;
        [SerializeField] private Button mBtnStartTime;
        [SerializeField] private Button mBtnEndTime;
        [SerializeField] private TMP_Text mTmpStartTime;
        [SerializeField] private TMP_Text mTmpEndTime;
        [SerializeField] private TMP_Text mTmpCreateTime;
        [SerializeField] private MemoItemRemindSelector mRemindSelector;
        [SerializeField] private MemoItemRepeatSelector mRepeatSelector;
        [SerializeField] private Button mBtnImportantPriority;
        [SerializeField] private Button mBtnNormalPriority;
        [SerializeField] private TMP_Text mTmpImportantPriority;
        [SerializeField] private TMP_Text mTmpNormalPriority;
        [SerializeField] private TMP_Text mTmpDeleteButton;
        [SerializeField] private TMP_Text mTmpEditButton;

        /// <summary>
        /// An empty or whitespace id means nothing usable is bound. HasMemoId then suppresses every
        /// outgoing callback and blocks submitting a draft.
        /// </summary>
        private string mMemoId = string.Empty;
        private string mContent = string.Empty;
        /// <summary>
        /// A value of 1 is treated as important and anything else as normal. Bind copies the data's
        /// value unchanged, while SetDraftPriority only ever stores 1 or 2.
        /// </summary>
        private int mPriority = 2;
        /// <summary>
        /// Copied from the bound data and sent back in the draft as ExpectedVersion, raised to at
        /// least 1 there.
        /// </summary>
        private int mExpectedVersion = 1;
        /// <summary>
        /// Parent RectTransform of the edit (or delete) button, so the whole action row can be
        /// hidden in read-only display.
        /// </summary>
        private RectTransform mButtonPart;
        private LayoutElement mContentLayout;
        /// <summary>
        /// The input field's original LayoutElement.minHeight, captured once, so leaving edit mode
        /// can restore it after the two-line editing minimum was applied.
        /// </summary>
        private float mContentNormalMinHeight;
        private LanguageFontBinding mContentFontBinding;
        private Tween mSizeTween;
        /// <summary>
        /// List index given at bind time. NotifyListViewItemSizeChanged only reports when the list
        /// item's current index still equals this. OnDisable sets it to -1 so a disabled row stops
        /// reporting.
        /// </summary>
        private int mBoundIndex = -1;
        private DateTime? mStartTime;
        private DateTime? mEndTime;
        private MemoRepeatType mRepeatType = MemoRepeatType.Once;
        private int mWeekdays;
        private int? mRemindOffsetMinutes;
        private bool mIsFinished;
        /// <summary>
        /// The mEditSnapshot fields hold the field values at the moment editing began.
        /// CancelEditing copies them back, which is how a cancelled edit discards every draft
        /// change.
        /// </summary>
        private string mEditSnapshotContent = string.Empty;
        private DateTime? mEditSnapshotStartTime;
        private DateTime? mEditSnapshotEndTime;
        private MemoRepeatType mEditSnapshotRepeatType;
        private int mEditSnapshotWeekdays;
        private bool mEditSnapshotFinished;
        private int? mEditSnapshotRemindOffsetMinutes;
        private int mEditSnapshotPriority = 2;
        private Action<string> mOnDeleteClicked;
        private Action<string> mOnFinishedClicked;
        private Action<string, MemoItemEditDraft> mOnEditConfirmed;
        private Action<string, DateTime?> mOnStartTimeClicked;
        private Action<string, DateTime?> mOnEndTimeClicked;
        private Action<string, bool> mOnExpandedChanged;
        private Action<string, bool> mOnEditingChanged;
        private Action<string> mOnEditCanceled;
        /// <summary>
        /// Optional gate asked with the memo id before delete, finish, edit and confirm actions. A
        /// false result makes the click do nothing.
        /// </summary>
        private Func<string, bool> mCanInteract;
        /// <summary>
        /// Optional last veto checked after schedule validation passes. Only
        /// BindCreateConfirmationEditable sets it, and Init clears it.
        /// </summary>
        private Func<string, MemoItemEditDraft, bool> mCanConfirmEdit;
        private float mBriefHeight;
        private float mDetailHeight;
        private float mItemWidth;
        private bool mIsExpanded;
        private bool mIsEditing;
        private bool mReadOnlyDisplayMode;
        private bool mAllowReadOnlyEditing;
        /// <summary>
        /// False during BindInternal so the many intermediate ApplyItemSize calls do not each call
        /// OnItemSizeChanged. Bind turns it on at the end and sends one notification.
        /// </summary>
        private bool mCanNotifyListSize;
        /// <summary>
        /// Set by RequestCurrentViewHeightRefresh. LateUpdate consumes it only when no size tween
        /// is running, so a re-measure never cuts into an expand or collapse animation.
        /// </summary>
        private bool mPendingCurrentViewHeightRefresh;
        /// <summary>
        /// Makes CacheDetailVisualColors read the prefab colors only once. Later highlight and
        /// priority recoloring therefore never becomes the baseline that resets return to.
        /// </summary>
        private bool mDetailVisualColorsCached;
        private Color mStartTimeButtonBgColor = Color.white;
        private Color mEndTimeButtonBgColor = Color.white;
        private Color mImportantPriorityBgColor = Color.white;
        private Color mNormalPriorityBgColor = Color.white;
        private Color mContentTextColor = Color.black;
        private Color mStartTimeTextColor = Color.black;
        private Color mEndTimeTextColor = Color.black;
        private Color mImportantPriorityTextColor = Color.black;
        private Color mNormalPriorityTextColor = Color.black;
        private IUnRegister mLanguageRegistration;

        private static readonly Color EditingButtonColor = new Color(0.25f, 0.72f, 0.33f, 1f);
        private static readonly Color NormalEditButtonColor = Color.white;
        /// <summary>
        /// White with zero alpha. Used for the unselected priority button's background while
        /// editing, so only the chosen priority shows its colored fill.
        /// </summary>
        private static readonly Color TransparentColor = new Color(1f, 1f, 1f, 0f);
        private static readonly Color BlackTextColor = Color.black;
        /// <summary>
        /// Looked up on each access rather than stored, so the placeholder follows the current
        /// language after a language change.
        /// </summary>
        private static string UnspecifiedTimeText => LanKit.GetLan("memo.noTime");

        public bool IsRepeating => mRepeatType != MemoRepeatType.Once;

        public string MemoId => mMemoId;

        public bool IsExpanded => mIsExpanded;

        public bool IsEditing => mIsEditing;

        private bool HasMemoId => !string.IsNullOrWhiteSpace(mMemoId);

        /// <summary>
        /// False only for BindReadonly-style binding. Normal binding and the create-confirmation
        /// binding both allow editing.
        /// </summary>
        private bool CanStartEditing => !mReadOnlyDisplayMode || mAllowReadOnlyEditing;

        /// <summary>
        /// Draft edits need both an active edit session and a mode that permits editing. A
        /// read-only row therefore ignores field input even if mIsEditing were set.
        /// </summary>
        private bool CanEditDraft => mIsEditing && CanStartEditing;

        /// <summary>
        /// Ordering matters here. Colors are cached before ApplyBriefInstant runs ApplyEditState,
        /// because that method recolors buttons and would otherwise corrupt the baseline. Sizes are
        /// measured before the brief size is applied. false keeps the list from being notified
        /// before any index is bound.
        /// </summary>
        private void Awake()
        {
            mRepeatSelector?.Configure(HandleRepeatChanged);
            ResolveButtonPart();
            ResolveRemindSelector();
            CacheDetailVisualColors();
            BindEvents();
            mRemindSelector?.Hide();
            RefreshMeasuredSizes();
            ApplyBriefInstant(false);
        }

        /// <summary>
        /// The language listener is registered on each enable because OnDisable removes it.
        /// BindEvents and BindContentFont remove before adding, so repeated enables leave a single
        /// listener each.
        /// </summary>
        private void OnEnable()
        {
            mLanguageRegistration = GameApp.Interface.RegisterEvent<LanguageDisplayChangedEvent>(_ =>
            {
                RefreshLocalizedState();
            });
            BindContentFont();
            ResolveButtonPart();
            ResolveRemindSelector();
            BindEvents();
            RefreshRemindSelector();
            RefreshMeasuredSizes();
        }

        private void LateUpdate()
        {
            // Resizing an expanded row can re-wrap the detail text and change its height. A width
            // drift of more than 0.1 therefore schedules a re-measure, which also stores the new
            // width.
            if (mIsExpanded && Mathf.Abs(GetCurrentWidth() - mItemWidth) > 0.1f)
            {
                RequestCurrentViewHeightRefresh();
            }

            if (mPendingCurrentViewHeightRefresh && mSizeTween == null)
            {
                mPendingCurrentViewHeightRefresh = false;
                RefreshCurrentViewHeight();
            }
        }

        /// <summary>
        /// Button listeners stay attached here and are removed only in OnDestroy. Resetting
        /// mBoundIndex and mCanNotifyListSize stops a disabled or recycled row from reporting size
        /// changes for an index it no longer owns.
        /// </summary>
        private void OnDisable()
        {
            mLanguageRegistration?.UnRegister();
            mLanguageRegistration = null;
            if (mContentFontBinding != null)
            {
                mContentFontBinding.FontReady -= HandleContentFontReady;
            }
            mCanNotifyListSize = false;
            mBoundIndex = -1;
            mPendingCurrentViewHeightRefresh = false;
            mRemindSelector?.HandleOwnerDisabled();
            KillSizeTween();
        }

        private void OnDestroy()
        {
            UnbindEvents();
            KillSizeTween();
        }

        /// <summary>
        /// Re-renders text that depends on the language and reapplies the button captions in
        /// ApplyEditState. Localized strings can change line counts, so the expanded height is
        /// re-measured on the next LateUpdate.
        /// </summary>
        private void RefreshLocalizedState()
        {
            RefreshTimeTexts();
            RefreshRemindSelector();
            ApplyEditState();
            RequestCurrentViewHeightRefresh();
        }

        /// <summary>
        /// Stores the owner's callbacks for normal interactive use and clears mCanConfirmEdit.
        /// BindReadonly and BindCreateConfirmationEditable overwrite some of these fields, so a row
        /// reused after them needs Init again before Bind.
        /// </summary>
        public void Init(
            Action<string> onDeleteClicked,
            Action<string> onFinishedClicked,
            Action<string, MemoItemEditDraft> onEditConfirmed,
            Action<string, DateTime?> onStartTimeClicked,
            Action<string, DateTime?> onEndTimeClicked,
            Action<string, bool> onExpandedChanged = null,
            Action<string, bool> onEditingChanged = null,
            Action<string> onEditCanceled = null,
            Func<string, bool> canInteract = null)
        {
            mOnDeleteClicked = onDeleteClicked;
            mOnFinishedClicked = onFinishedClicked;
            mOnEditConfirmed = onEditConfirmed;
            mOnStartTimeClicked = onStartTimeClicked;
            mOnEndTimeClicked = onEndTimeClicked;
            mOnExpandedChanged = onExpandedChanged;
            mOnEditingChanged = onEditingChanged;
            mOnEditCanceled = onEditCanceled;
            mCanInteract = canInteract;
            mCanConfirmEdit = null;
            ResolveRemindSelector();
            BindEvents();
        }

        /// <summary>
        /// Keeps the callbacks from Init and turns off read-only editing. expanded is ignored for
        /// null data, and editing is ignored unless the row ends up expanded.
        /// </summary>
        public void Bind(MemoItemData data, int index, bool expanded = false, bool editing = false)
        {
            mAllowReadOnlyEditing = false;
            BindInternal(data, index, expanded, editing, false);
        }

        /// <summary>
        /// Always expanded and never editing. Clearing mCanInteract here persists until the next
        /// Init.
        /// </summary>
        public void BindReadonly(MemoItemData data, int index)
        {
            mCanInteract = null;
            mAllowReadOnlyEditing = false;
            BindInternal(data, index, true, false, true);
        }

        /// <summary>
        /// Binds expanded in read-only display mode but with editing allowed, and not yet in an
        /// edit session. Delete and finish callbacks are cleared, so while editing the delete
        /// button acts only as cancel. Time buttons are clickable only when their callbacks are
        /// passed, because ApplyTimeButtonEditState checks them.
        /// </summary>
        public void BindCreateConfirmationEditable(
            MemoItemData data,
            int index,
            Action<string, MemoItemEditDraft> onEditConfirmed,
            Action<string, bool> onEditingChanged,
            Action<string> onEditCanceled,
            Func<string, MemoItemEditDraft, bool> canConfirmEdit = null,
            Action<string, DateTime?> onStartTimeClicked = null,
            Action<string, DateTime?> onEndTimeClicked = null)
        {
            mOnDeleteClicked = null;
            mOnFinishedClicked = null;
            mOnEditConfirmed = onEditConfirmed;
            mOnStartTimeClicked = onStartTimeClicked;
            mOnEndTimeClicked = onEndTimeClicked;
            mOnExpandedChanged = null;
            mOnEditingChanged = onEditingChanged;
            mOnEditCanceled = onEditCanceled;
            mCanConfirmEdit = canConfirmEdit;
            mCanInteract = null;
            mAllowReadOnlyEditing = true;
            BindInternal(data, index, true, false, true);
        }

        /// <summary>
        /// Colors are cached first so the baseline exists before any recoloring. timeChanged colors
        /// both start and end texts. Fields whose flag is false go back to their cached baseline,
        /// so stale highlights from an earlier call are cleared.
        /// </summary>
        public void ApplyCompareHighlight(bool contentChanged, bool timeChanged, bool remindChanged, Color contentColor, Color warningColor)
        {
            CacheDetailVisualColors();
            SetInputTextColor(contentChanged ? contentColor : mContentTextColor);
            SetTextColor(mTmpStartTime, timeChanged ? warningColor : mStartTimeTextColor);
            SetTextColor(mTmpEndTime, timeChanged ? warningColor : mEndTimeTextColor);

            if (remindChanged)
            {
                mRemindSelector?.SetDisplayTextColor(warningColor);
            }
            else
            {
                mRemindSelector?.ResetDisplayTextColor();
            }
        }

        public void ResetCompareHighlight()
        {
            CacheDetailVisualColors();
            SetInputTextColor(mContentTextColor);
            SetTextColor(mTmpStartTime, mStartTimeTextColor);
            SetTextColor(mTmpEndTime, mEndTimeTextColor);
            mRemindSelector?.ResetDisplayTextColor();
        }

        /// <summary>
        /// Re-measures and snaps to the current view's height without notifying the list, then
        /// forces an immediate layout rebuild of the row.
        /// </summary>
        public void ForceDisplayLayout()
        {
            RefreshMeasuredSizes();
            ApplyCurrentViewInstant(false);

            if (mRectTransform != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(mRectTransform);
            }
        }

        private void BindInternal(MemoItemData data, int index, bool expanded, bool editing, bool readOnlyDisplay)
        {
            // Hooks HandleRepeatChanged again before the bound repeat values are pushed into the
            // selector.
            mRepeatSelector?.Configure(HandleRepeatChanged);
            mRepeatType = data?.RepeatType ?? MemoRepeatType.Once;
            mWeekdays = data?.Weekdays ?? 0;
            mRepeatSelector?.BindValue(mRepeatType, mWeekdays);
            // A recycled row may still be mid-animation from its previous memo. Killing the tween
            // stops it from resizing the row after the new data is applied.
            KillSizeTween();
            mPendingCurrentViewHeightRefresh = false;
            mReadOnlyDisplayMode = readOnlyDisplay;
            mBoundIndex = index;
            mCanNotifyListSize = false;
            var newMemoId = data != null ? data.Id : string.Empty;
            // Child ObviTroInteractionMotion states are reset only when a different memo id
            // arrives. Rebinding the same memo, such as after a refresh, keeps them as they are.
            if (!string.Equals(mMemoId, newMemoId, StringComparison.Ordinal))
            {
                var motions = GetComponentsInChildren<ObviTroInteractionMotion>(true);
                foreach (var motion in motions) motion.ResetState(false);
            }
            mMemoId = newMemoId;
            mContent = data != null ? data.Content : string.Empty;
            mStartTime = data?.EditorStartTime;
            mEndTime = data?.EditorEndTime;
            mRemindOffsetMinutes = data?.RemindOffsetMinutes;
            mPriority = data != null ? data.Priority : 2;
            mIsFinished = data != null && data.IsFinished;
            mExpectedVersion = data != null ? data.Version : 1;
            // Expansion needs data, and editing needs expansion. For example, Bind(null, 0, true,
            // true) leaves both false.
            mIsExpanded = data != null && expanded;
            mIsEditing = mIsExpanded && editing;
            var createTime = data != null ? data.CreateTime : DateTime.Now;

            SetFinishedVisual(mIsFinished);
            SetPriorityVisual(mPriority);
            if (mTmpBriefContext != null)
            {
                // The brief line is forced to a single unwrapped line ending in an ellipsis, so
                // long content cannot change the brief height.
                mTmpBriefContext.enableWordWrapping = false;
                mTmpBriefContext.overflowMode = TextOverflowModes.Ellipsis;
                mTmpBriefContext.text = mContent;
            }
            // Written without notify, so HandleContentChanged does not fire and mContent is not
            // overwritten by the setter.
            SetInputText(mInputContext, mContent);
            SetPriorityLabel();
            RefreshTimeTexts();
            // Clears any compare highlight left on a recycled row.
            ResetCompareHighlight();
            SetText(mTmpCreateTime, createTime.ToString("yyyy-MM-dd HH:mm"));
            SetGameObjectActive(mTmpCreateTime, false);
            RefreshRemindSelector();
            mRemindSelector?.Hide();
            ApplyEditState();

            // Binding straight into edit mode skips HandleEditClicked, so the snapshot that cancel
            // restores to is taken here.
            if (mIsEditing)
            {
                SaveEditSnapshot();
            }

            // Measuring happens after all texts are set, since their content decides both heights.
            // Notifications stay off through the instant resize, then one OnItemSizeChanged is
            // sent for the final size.
            RefreshMeasuredSizes();

            ApplyCurrentViewInstant(false);
            mCanNotifyListSize = true;
            NotifyListViewItemSizeChanged();
        }

        /// <summary>
        /// Only expands, never collapses. The click is ignored when the press began on anything
        /// under a Button, or when the point falls outside mClickExpandArea. Without event data,
        /// the position comes from NativeUIInput.For(this) and no camera is used.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (mIsExpanded || mClickExpandArea == null || mDetailView == null)
            {
                return;
            }

            if (eventData != null && eventData.pointerPress != null && eventData.pointerPress.GetComponentInParent<Button>() != null)
            {
                return;
            }

            var pressEventCamera = eventData != null ? eventData.pressEventCamera : null;
            var screenPoint = eventData != null ? eventData.position : (Vector2)NativeUIInput.For(this).mousePosition;

            if (!RectTransformUtility.RectangleContainsScreenPoint(mClickExpandArea, screenPoint, pressEventCamera))
            {
                return;
            }

            ShowDetail();
        }

        public void ShowBrief()
        {
            RefreshMeasuredSizes();
            ShowBriefAnimated();
        }

        /// <summary>
        /// The current height is written first so the row keeps its size when the detail view
        /// activates. The tween then grows it to the measured detail height. The getter always
        /// returns fromSize, which DOTween reads as the start value. OnComplete clears mSizeTween
        /// so LateUpdate can run a pending re-measure.
        /// </summary>
        public void ShowDetail()
        {
            RefreshMeasuredSizes();

            if (mRectTransform == null || mDetailView == null)
            {
                return;
            }

            mIsExpanded = true;
            NotifyExpandedChanged(true);
            KillSizeTween();

            SetViewActive(mBriefView, false);
            SetViewActive(mDetailView, true);

            var fromSize = new Vector2(mItemWidth, GetCurrentHeight());
            var toSize = new Vector2(mItemWidth, mDetailHeight);
            ApplyItemSize(fromSize);

            mSizeTween = DOTween
                .To(() => fromSize, value => ApplyItemSize(value), toSize, ExpandDuration)
                .SetEase(Ease.InOutCubic)
                .OnComplete(() => mSizeTween = null);
        }

        /// <summary>
        /// Does nothing when the row is neither expanded nor editing. Either path cancels an open
        /// edit and raises the cancel callback, but only the animated path keeps the detail view
        /// visible while it shrinks.
        /// </summary>
        public void CollapseFromParent(bool animated = true)
        {
            if (!mIsExpanded && !mIsEditing)
            {
                return;
            }

            if (animated)
            {
                ShowBriefAnimated();
            }
            else
            {
                if (mIsEditing)
                {
                    CancelEditing();
                    NotifyEditCanceled();
                }

                NotifyExpandedChanged(false);
                ApplyBriefInstant();
            }
        }

        /// <summary>
        /// Mirrors the confirm half of HandleEditClicked but reports the outcome to the caller. It
        /// also returns false without leaving edit mode when there is no memo id, whereas the
        /// button would just close editing.
        /// </summary>
        public bool ConfirmEditingFromParent()
        {
            if (mCanInteract != null && !mCanInteract.Invoke(mMemoId))
            {
                return false;
            }

            if (!CanStartEditing || !mIsEditing || !HasMemoId)
            {
                return false;
            }

            if (!SubmitEditDraft())
            {
                return false;
            }

            mIsEditing = false;
            NotifyEditingChanged(false);
            ApplyEditState();
            return true;
        }

        /// <summary>
        /// The detail view stays active while shrinking and is swapped for the brief view only on
        /// completion. The final ApplyItemSize reapplies the target height after that swap.
        /// </summary>
        private void ShowBriefAnimated()
        {
            RefreshMeasuredSizes();

            if (mRectTransform == null || mBriefView == null)
            {
                return;
            }

            if (mIsEditing)
            {
                CancelEditing();
                NotifyEditCanceled();
            }

            mIsExpanded = false;
            NotifyExpandedChanged(false);
            ApplyEditState();
            KillSizeTween();

            var fromSize = new Vector2(mItemWidth, GetCurrentHeight());
            var targetSize = new Vector2(mItemWidth, mBriefHeight);
            ApplyItemSize(fromSize);

            mSizeTween = DOTween
                .To(() => fromSize, value => ApplyItemSize(value), targetSize, ExpandDuration)
                .SetEase(Ease.InOutCubic)
                .OnComplete(() =>
                {
                    SetViewActive(mDetailView, false);
                    SetViewActive(mBriefView, true);
                    ApplyItemSize(targetSize);
                    mSizeTween = null;
                });
        }

        /// <summary>
        /// Clears mIsEditing directly, without restoring the snapshot or raising any callback.
        /// CollapseFromParent calls CancelEditing first when it needs cancel behavior.
        /// </summary>
        private void ApplyBriefInstant(bool notifyListSize = true)
        {
            mIsExpanded = false;
            mIsEditing = false;
            ApplyEditState();
            KillSizeTween();
            SetViewActive(mBriefView, true);
            SetViewActive(mDetailView, false);
            ApplyItemSize(new Vector2(mItemWidth, mBriefHeight), notifyListSize);
        }

        /// <summary>
        /// Leaves mIsEditing unchanged, so an edit session can survive an instant re-layout.
        /// </summary>
        private void ApplyDetailInstant(bool notifyListSize = true)
        {
            mIsExpanded = true;
            KillSizeTween();
            SetViewActive(mBriefView, false);
            SetViewActive(mDetailView, true);
            ApplyItemSize(new Vector2(mItemWidth, mDetailHeight), notifyListSize);
        }

        private void ApplyCurrentViewInstant(bool notifyListSize = true)
        {
            if (mIsExpanded)
            {
                ApplyDetailInstant(notifyListSize);
                return;
            }

            ApplyBriefInstant(notifyListSize);
        }

        /// <summary>
        /// Only the detail height is re-measured. The content minimum height is reapplied first,
        /// since it feeds into that measurement.
        /// </summary>
        private void RefreshCurrentViewHeight()
        {
            if (!mIsExpanded)
            {
                return;
            }

            KillSizeTween();
            ApplyContentMinimumHeight(CanEditDraft);
            mDetailHeight = MeasureHeight(mDetailView);
            mItemWidth = GetCurrentWidth();
            ApplyItemSize(new Vector2(mItemWidth, mDetailHeight));
        }

        /// <summary>
        /// The LanguageFontBinding on the input's text component raises FontReady. A new font
        /// changes glyph metrics, so the handler schedules a height refresh.
        /// </summary>
        private void BindContentFont()
        {
            if (mInputContext == null || mInputContext.textComponent == null)
            {
                return;
            }

            mContentFontBinding = mInputContext.textComponent.GetComponent<LanguageFontBinding>();
            if (mContentFontBinding == null)
            {
                return;
            }

            mContentFontBinding.FontReady -= HandleContentFontReady;
            mContentFontBinding.FontReady += HandleContentFontReady;
        }

        private void HandleContentFontReady()
        {
            RequestCurrentViewHeightRefresh();
        }

        /// <summary>
        /// Ignored while collapsed. The brief height is re-measured on the next
        /// RefreshMeasuredSizes call instead.
        /// </summary>
        private void RequestCurrentViewHeightRefresh()
        {
            if (!mIsExpanded)
            {
                return;
            }

            mPendingCurrentViewHeightRefresh = true;
        }

        /// <summary>
        /// Runs from Awake, OnEnable and Init. Each listener is removed before being added, so
        /// repeated calls leave exactly one listener per button.
        /// </summary>
        private void BindEvents()
        {
            BindButton(mBtnDelete, HandleDeleteClicked);
            BindGuardedButton(mBtnFinishState, ref mBtnFinishStateGuard, HandleFinishStateClicked);
            BindButton(mBtnEdit, HandleEditClicked);
            BindButton(mBtnMinimize, HandleMinimizeClicked);
            BindButton(mBtnStartTime, HandleStartTimeClicked);
            BindButton(mBtnEndTime, HandleEndTimeClicked);
            BindButton(mBtnImportantPriority, HandleImportantPriorityClicked);
            BindButton(mBtnNormalPriority, HandleNormalPriorityClicked);

            if (mInputContext != null)
            {
                mInputContext.onValueChanged.RemoveListener(HandleContentChanged);
                mInputContext.onValueChanged.AddListener(HandleContentChanged);
            }
        }

        private void UnbindEvents()
        {
            UnbindButton(mBtnDelete, HandleDeleteClicked);
            UnbindGuardedButton(mBtnFinishState, mBtnFinishStateGuard, HandleFinishStateClicked);
            UnbindButton(mBtnEdit, HandleEditClicked);
            UnbindButton(mBtnMinimize, HandleMinimizeClicked);
            UnbindButton(mBtnStartTime, HandleStartTimeClicked);
            UnbindButton(mBtnEndTime, HandleEndTimeClicked);
            UnbindButton(mBtnImportantPriority, HandleImportantPriorityClicked);
            UnbindButton(mBtnNormalPriority, HandleNormalPriorityClicked);
            mRemindSelector?.UnbindEvents();

            if (mInputContext != null)
            {
                mInputContext.onValueChanged.RemoveListener(HandleContentChanged);
            }
        }

        /// <summary>
        /// The same button means cancel while editing and delete otherwise. In read-only display it
        /// only works as cancel, and only when editing is allowed and in progress.
        /// </summary>
        private void HandleDeleteClicked()
        {
            if (mCanInteract != null && !mCanInteract.Invoke(mMemoId))
            {
                return;
            }

            if (mReadOnlyDisplayMode)
            {
                if (!mAllowReadOnlyEditing || !mIsEditing)
                {
                    return;
                }
            }

            if (mIsEditing)
            {
                CancelEditing();
                NotifyEditCanceled();
                return;
            }

            if (HasMemoId)
            {
                mOnDeleteClicked?.Invoke(mMemoId);
            }
        }

        private void HandleFinishStateClicked()
        {
            if (mCanInteract != null && !mCanInteract.Invoke(mMemoId))
            {
                return;
            }

            if (mReadOnlyDisplayMode && !mAllowReadOnlyEditing)
            {
                return;
            }

            if (!HasMemoId)
            {
                return;
            }

            // While editing, the finished flag is only toggled in the draft, and the owner sees it
            // on confirm. Outside editing, the owner is told at once and is expected to rebind
            // with the new state.
            if (mIsEditing)
            {
                mIsFinished = !mIsFinished;
                SetFinishedVisual(mIsFinished);
                return;
            }

            mOnFinishedClicked?.Invoke(mMemoId);
        }

        private void HandleEditClicked()
        {
            if (mCanInteract != null && !mCanInteract.Invoke(mMemoId))
            {
                return;
            }

            if (!CanStartEditing)
            {
                return;
            }

            // The first press starts editing and takes a snapshot. The second press submits the
            // draft and stays in edit mode if validation or the veto fails. With no memo id the
            // second press just closes editing without submitting anything.
            if (!mIsEditing)
            {
                mIsEditing = true;
                SaveEditSnapshot();
                NotifyEditingChanged(true);
                ApplyEditState();
                return;
            }

            if (HasMemoId && !SubmitEditDraft())
            {
                return;
            }

            mIsEditing = false;
            NotifyEditingChanged(false);
            ApplyEditState();
        }

        /// <summary>
        /// A read-only display row cannot be collapsed by the user.
        /// </summary>
        private void HandleMinimizeClicked()
        {
            if (mReadOnlyDisplayMode)
            {
                return;
            }

            ShowBriefAnimated();
        }

        /// <summary>
        /// Only passes the current draft value to the owner. ApplyDraftStartTime is the entry that
        /// accepts a new start time back.
        /// </summary>
        private void HandleStartTimeClicked()
        {
            if (CanEditDraft && HasMemoId)
            {
                mOnStartTimeClicked?.Invoke(mMemoId, mStartTime);
            }
        }

        private void HandleEndTimeClicked()
        {
            if (CanEditDraft && HasMemoId)
            {
                mOnEndTimeClicked?.Invoke(mMemoId, mEndTime);
            }
        }

        /// <summary>
        /// mContent follows typing only while editable. The height refresh lets the detail view
        /// grow as text wraps onto new lines.
        /// </summary>
        private void HandleContentChanged(string content)
        {
            if (!CanEditDraft)
            {
                return;
            }

            mContent = content ?? string.Empty;
            RequestCurrentViewHeightRefresh();
        }

        private void HandleImportantPriorityClicked()
        {
            SetDraftPriority(1);
        }

        private void HandleNormalPriorityClicked()
        {
            SetDraftPriority(2);
        }

        /// <summary>
        /// Any value other than 1 becomes 2. The remind selector is refreshed as well, and the
        /// priority buttons are recolored to mark the new choice.
        /// </summary>
        private void SetDraftPriority(int priority)
        {
            if (!CanEditDraft)
            {
                return;
            }

            mPriority = priority == 1 ? 1 : 2;
            SetPriorityLabel();
            SetPriorityVisual(mPriority);
            RefreshRemindSelector();
            ApplyPriorityEditState();
        }

        /// <summary>
        /// A repeating memo must keep a start time, so clearing it shows a toast and changes
        /// nothing. For repeating memos only the time of day is kept, through ToEditorTime. The end
        /// time is dropped when it is not after the new start, or when no start remains. For
        /// example, a new start of 10:00 with an end of 09:30 clears the end.
        /// </summary>
        public void ApplyDraftStartTime(DateTime? startTime)
        {
            if (!CanEditDraft)
            {
                return;
            }

            if (IsRepeating && !startTime.HasValue)
            {
                GameApp.Interface.GetSystem<HintTopToastSystem>()?.Show(LanKit.GetLan("memo.repeatNeedsStart"), 2f);
                return;
            }

            mStartTime = IsRepeating ? MemoScheduleRules.ToEditorTime(startTime?.TimeOfDay) : startTime;
            if (mStartTime.HasValue && mEndTime.HasValue && mEndTime.Value <= mStartTime.Value)
            {
                mEndTime = null;
            }

            if (!mStartTime.HasValue)
            {
                mEndTime = null;
            }

            RefreshTimeTexts();
            RefreshRemindSelector();
        }

        /// <summary>
        /// An end that is not after the start is rejected with a toast and the old end is kept.
        /// Without a start any end is stored as null. For example, picking 18:00 with no start
        /// leaves mEndTime null.
        /// </summary>
        public void ApplyDraftEndTime(DateTime? endTime)
        {
            if (!CanEditDraft)
            {
                return;
            }

            endTime = IsRepeating ? MemoScheduleRules.ToEditorTime(endTime?.TimeOfDay) : endTime;
            if (mStartTime.HasValue && endTime.HasValue && endTime.Value <= mStartTime.Value)
            {
                ShowInvalidTimeRangeToast();
                return;
            }
            mEndTime = mStartTime.HasValue ? endTime : null;
            RefreshEndTimeText();
        }

        /// <summary>
        /// Pushes repeat mode, the current offset and the start time into the remind selector.
        /// CanEditDraft tells the selector whether the start-time context is editable.
        /// </summary>
        private void RefreshRemindSelector()
        {
            mRemindSelector?.SetRepeating(IsRepeating);
            mRemindSelector?.BindValue(mRemindOffsetMinutes);
            mRemindSelector?.SetStartTime(mStartTime, CanEditDraft);
        }

        /// <summary>
        /// Switching to a repeating type turns both times into time-of-day values through
        /// ToEditorTime. A missing start defaults to the current time of day, and an end not after
        /// the start is dropped. Switching back to Once leaves the stored times as they are.
        /// </summary>
        private void HandleRepeatChanged()
        {
            mRepeatType = mRepeatSelector?.RepeatType ?? MemoRepeatType.Once;
            mWeekdays = mRepeatSelector?.Weekdays ?? 0;
            if (IsRepeating)
            {
                mStartTime = MemoScheduleRules.ToEditorTime((mStartTime ?? DateTime.Now).TimeOfDay);
                mEndTime = MemoScheduleRules.ToEditorTime(mEndTime?.TimeOfDay);
                if (mEndTime.HasValue && mStartTime.HasValue && mEndTime.Value <= mStartTime.Value) mEndTime = null;
            }
            RefreshTimeTexts();
            RefreshRemindSelector();
            RequestCurrentViewHeightRefresh();
        }

        /// <summary>
        /// Falls back to the first MemoItemRemindSelector in the children, including inactive ones.
        /// Configure runs on every call, which re-attaches HandleRemindOffsetChanged.
        /// </summary>
        private void ResolveRemindSelector()
        {
            if (mRemindSelector == null)
            {
                mRemindSelector = GetComponentInChildren<MemoItemRemindSelector>(true);
            }

            if (mRemindSelector != null)
            {
                mRemindSelector.Configure(transform, HandleRemindOffsetChanged);
            }
        }

        private void HandleRemindOffsetChanged(int? value)
        {
            mRemindOffsetMinutes = value;
        }

        /// <summary>
        /// Content is read from the input field rather than mContent. The end time is dropped when
        /// there is no start. Weekdays are zeroed unless the type is Weekly. For example,
        /// mExpectedVersion 0 is sent as 1.
        /// </summary>
        private MemoItemEditDraft BuildDraft()
        {
            return new MemoItemEditDraft
            {
                Content = mInputContext != null ? mInputContext.text : string.Empty,
                StartTime = mStartTime,
                EndTime = mStartTime.HasValue ? mEndTime : null,
                RepeatType = mRepeatType,
                Weekdays = mRepeatType == MemoRepeatType.Weekly ? mWeekdays : 0,
                RemindOffsetMinutes = mRemindOffsetMinutes,
                Priority = mPriority,
                Completed = mIsFinished,
                ExpectedVersion = Math.Max(1, mExpectedVersion)
            };
        }

        /// <summary>
        /// Runs in a fixed order: sync content, build the draft, validate, veto, then confirm. A
        /// non-null string from Validate is shown as a toast and blocks the submit. The result is
        /// true whenever both checks pass, even when no confirm callback is set.
        /// </summary>
        private bool SubmitEditDraft()
        {
            if (!HasMemoId)
            {
                return false;
            }

            mContent = mInputContext != null ? mInputContext.text : string.Empty;

            var draft = BuildDraft();
            string validation = MemoScheduleRules.Validate(
                draft.RepeatType, draft.Weekdays, draft.StartTime, draft.EndTime, draft.RemindOffsetMinutes);
            if (validation != null)
            {
                GameApp.Interface.GetSystem<HintTopToastSystem>()?.Show(validation, 2f);
                return false;
            }

            if (mCanConfirmEdit != null && !mCanConfirmEdit.Invoke(mMemoId, draft))
            {
                return false;
            }

            mOnEditConfirmed?.Invoke(mMemoId, draft);
            return true;
        }

        /// <summary>
        /// Editability of the input, content height and selectors follows CanEditDraft. The input
        /// line, time buttons and priority buttons follow mIsEditing alone. Fully read-only rows
        /// hide every action control. In create-confirmation mode delete appears only while
        /// editing, as cancel, and minimize never appears.
        /// </summary>
        private void ApplyEditState()
        {
            ResolveButtonPart();
            CacheDetailVisualColors();
            var editing = CanEditDraft;
            SetInputFieldRaycastTarget(mInputContext, editing);
            ApplyContentMinimumHeight(editing);
            SetGameObjectActive(mImgInputLine, mIsEditing);
            ApplyTimeButtonEditState(mBtnStartTime, mStartTimeButtonBgColor);
            ApplyTimeButtonEditState(mBtnEndTime, mEndTimeButtonBgColor);
            ApplyPriorityEditState();
            mRemindSelector?.SetEditable(editing);
            mRepeatSelector?.SetEditable(editing);

            if (mReadOnlyDisplayMode && !mAllowReadOnlyEditing)
            {
                SetGameObjectActive(mButtonPart, false);
                SetGameObjectActive(mBtnDelete, false);
                SetGameObjectActive(mBtnEdit, false);
                SetGameObjectActive(mBtnMinimize, false);
                SetGameObjectActive(mImgInputLine, false);
                return;
            }

            SetGameObjectActive(mButtonPart, true);
            SetGameObjectActive(mBtnDelete, !mReadOnlyDisplayMode || mIsEditing);
            SetGameObjectActive(mBtnEdit, true);
            SetGameObjectActive(mBtnMinimize, !mReadOnlyDisplayMode);
            SetText(mTmpDeleteButton, mIsEditing ? LanKit.GetLan("common.cancel") : LanKit.GetLan("common.delete"));
            SetText(mTmpEditButton, mIsEditing ? LanKit.GetLan("common.confirm") : LanKit.GetLan("common.edit"));
            SetButtonImageColor(mBtnEdit, mIsEditing ? EditingButtonColor : NormalEditButtonColor);
        }

        /// <summary>
        /// In edit mode the minimum is the larger of the normal minimum and the two-line height
        /// plus the viewport's vertical insets. For example, lines measuring 60 with offsetMin.y 10
        /// and offsetMax.y -10 give 80. The equality check matters because RefreshCurrentViewHeight
        /// calls this method. Without it, each refresh would request another one every frame.
        /// </summary>
        private void ApplyContentMinimumHeight(bool editing)
        {
            if (mInputContext == null || mInputContext.textComponent == null)
            {
                return;
            }

            if (mContentLayout == null)
            {
                mContentLayout = mInputContext.GetComponent<LayoutElement>();

                if (mContentLayout == null)
                {
                    return;
                }

                mContentNormalMinHeight = mContentLayout.minHeight;
            }

            var minHeight = mContentNormalMinHeight;
            if (editing)
            {
                // 编辑态固定预留两行可见高度。
                var lineHeight = mInputContext.textComponent.GetPreferredValues("M\nM", float.PositiveInfinity, float.PositiveInfinity).y;
                var viewport = mInputContext.textViewport;
                var viewportPadding = viewport != null ? Mathf.Max(0f, viewport.offsetMin.y - viewport.offsetMax.y) : 0f;
                minHeight = Mathf.Max(minHeight, lineHeight + viewportPadding);
            }

            if (Mathf.Approximately(mContentLayout.minHeight, minHeight))
            {
                return;
            }

            mContentLayout.minHeight = minHeight;
            RequestCurrentViewHeightRefresh();
        }

        /// <summary>
        /// Resolved once. The edit button's parent is preferred, and the delete button's parent is
        /// the fallback.
        /// </summary>
        private void ResolveButtonPart()
        {
            if (mButtonPart != null)
            {
                return;
            }

            if (mBtnEdit != null && mBtnEdit.transform.parent is RectTransform buttonPart)
            {
                mButtonPart = buttonPart;
                return;
            }

            if (mBtnDelete != null && mBtnDelete.transform.parent is RectTransform deleteButtonPart)
            {
                mButtonPart = deleteButtonPart;
            }
        }

        private void SetFinishedVisual(bool isFinished)
        {
            SetGameObjectActive(mBriefFinishedState, isFinished);
            SetGameObjectActive(mBriefUnfinishedState, !isFinished);
        }

        private void SetPriorityVisual(int priority)
        {
            var isImportant = priority == 1;
            SetGameObjectActive(mBriefImportantState, isImportant);
            SetGameObjectActive(mBriefNormalState, !isImportant);
        }

        /// <summary>
        /// While editing, both priority buttons are shown and clickable. The chosen one keeps its
        /// colored fill and text, and the other turns transparent with black text. Outside editing,
        /// only the current priority's button shows, in its baseline colors, and it cannot be
        /// clicked.
        /// </summary>
        private void ApplyPriorityEditState()
        {
            var isImportant = mPriority == 1;

            if (mIsEditing)
            {
                SetGameObjectActive(mBtnImportantPriority, true);
                SetGameObjectActive(mBtnNormalPriority, true);
                SetButtonImageColor(mBtnImportantPriority, isImportant ? mImportantPriorityBgColor : TransparentColor);
                SetButtonImageColor(mBtnNormalPriority, isImportant ? TransparentColor : mNormalPriorityBgColor);
                SetButtonRaycastTarget(mBtnImportantPriority, true);
                SetButtonRaycastTarget(mBtnNormalPriority, true);
                SetTextColor(mTmpImportantPriority, isImportant ? mImportantPriorityTextColor : BlackTextColor);
                SetTextColor(mTmpNormalPriority, isImportant ? BlackTextColor : mNormalPriorityTextColor);
            }
            else
            {
                SetGameObjectActive(mBtnImportantPriority, isImportant);
                SetGameObjectActive(mBtnNormalPriority, !isImportant);
                SetButtonImageColor(mBtnImportantPriority, mImportantPriorityBgColor);
                SetButtonImageColor(mBtnNormalPriority, mNormalPriorityBgColor);
                SetButtonRaycastTarget(mBtnImportantPriority, false);
                SetButtonRaycastTarget(mBtnNormalPriority, false);
                SetTextColor(mTmpImportantPriority, mImportantPriorityTextColor);
                SetTextColor(mTmpNormalPriority, mNormalPriorityTextColor);
            }
        }

        /// <summary>
        /// The button image is hidden outside editing. Clicks need both editing and a registered
        /// callback: the start callback for mBtnStartTime, and the end callback for any other
        /// button.
        /// </summary>
        private void ApplyTimeButtonEditState(Button button, Color normalColor)
        {
            SetButtonImageVisible(button, mIsEditing);
            if (mIsEditing)
            {
                SetButtonImageColor(button, normalColor);
            }
            var hasHandler = button == mBtnStartTime ? mOnStartTimeClicked != null : mOnEndTimeClicked != null;
            SetButtonRaycastTarget(button, mIsEditing && hasHandler);
        }

        private void SaveEditSnapshot()
        {
            mEditSnapshotContent = mContent;
            mEditSnapshotStartTime = mStartTime;
            mEditSnapshotEndTime = mEndTime;
            mEditSnapshotRepeatType = mRepeatType;
            mEditSnapshotWeekdays = mWeekdays;
            mEditSnapshotFinished = mIsFinished;
            mEditSnapshotRemindOffsetMinutes = mRemindOffsetMinutes;
            mEditSnapshotPriority = mPriority;
        }

        /// <summary>
        /// Restores every draft field from the snapshot and pushes it back into the input, labels,
        /// time texts and selectors. It raises the editing-changed callback itself. Callers that
        /// also call NotifyEditCanceled therefore produce editing-changed first and edit-canceled
        /// second.
        /// </summary>
        private void CancelEditing()
        {
            mRepeatType = mEditSnapshotRepeatType;
            mWeekdays = mEditSnapshotWeekdays;
            mRepeatSelector?.BindValue(mRepeatType, mWeekdays);
            mIsFinished = mEditSnapshotFinished;
            SetFinishedVisual(mIsFinished);
            RequestCurrentViewHeightRefresh();
            mIsEditing = false;
            mContent = mEditSnapshotContent;
            mStartTime = mEditSnapshotStartTime;
            mEndTime = mEditSnapshotEndTime;
            mRemindOffsetMinutes = mEditSnapshotRemindOffsetMinutes;
            mPriority = mEditSnapshotPriority;
            SetInputText(mInputContext, mContent);
            SetPriorityLabel();
            RefreshTimeTexts();
            mRemindSelector?.Hide();
            RefreshRemindSelector();
            SetPriorityVisual(mPriority);
            NotifyEditingChanged(false);
            ApplyEditState();
        }

        /// <summary>
        /// Reads the prefab's button fills and text colors as the baseline. Any missing component
        /// keeps the default from the field initializer.
        /// </summary>
        private void CacheDetailVisualColors()
        {
            if (mDetailVisualColorsCached)
            {
                return;
            }

            mStartTimeButtonBgColor = GetButtonImageColor(mBtnStartTime, mStartTimeButtonBgColor);
            mEndTimeButtonBgColor = GetButtonImageColor(mBtnEndTime, mEndTimeButtonBgColor);
            mImportantPriorityBgColor = GetButtonImageColor(mBtnImportantPriority, mImportantPriorityBgColor);
            mNormalPriorityBgColor = GetButtonImageColor(mBtnNormalPriority, mNormalPriorityBgColor);
            var inputText = GetInputTextComponent(mInputContext);
            if (inputText != null)
            {
                mContentTextColor = inputText.color;
            }

            if (mTmpStartTime != null)
            {
                mStartTimeTextColor = mTmpStartTime.color;
            }

            if (mTmpEndTime != null)
            {
                mEndTimeTextColor = mTmpEndTime.color;
            }

            if (mTmpImportantPriority != null)
            {
                mImportantPriorityTextColor = mTmpImportantPriority.color;
            }

            if (mTmpNormalPriority != null)
            {
                mNormalPriorityTextColor = mTmpNormalPriority.color;
            }

            mDetailVisualColorsCached = true;
        }

        /// <summary>
        /// Repeating memos show MemoScheduleRules.DescribeBrief for data built from the current
        /// draft. Other memos show the short date, or the no-time text when no start is set.
        /// </summary>
        private void SetBriefStartTime(DateTime? value)
        {
            SetGameObjectActive(mTmpBriefStartTime, true);
            SetText(mTmpBriefStartTime, IsRepeating ? MemoScheduleRules.DescribeBrief(BuildDraft().ToData()) : FormatBriefDate(value));
        }

        /// <summary>
        /// Repeating memos show only the time of day, falling back to the common.notSet text when
        /// FormatTimeOfDay returns null. Other memos show the full date and time. The brief line is
        /// refreshed too.
        /// </summary>
        private void RefreshTimeTexts()
        {
            SetText(mTmpStartTime, IsRepeating ? MemoScheduleRules.FormatTimeOfDay(mStartTime?.TimeOfDay) ?? LanKit.GetLan("common.notSet") : FormatDateTime(mStartTime));
            RefreshEndTimeText();
            SetBriefStartTime(mStartTime);
        }

        private void RefreshEndTimeText()
        {
            SetText(mTmpEndTime, IsRepeating ? MemoScheduleRules.FormatTimeOfDay(mEndTime?.TimeOfDay) ?? LanKit.GetLan("common.notSet") : FormatDateTime(mEndTime));
        }

        private void SetPriorityLabel()
        {
            SetText(mTmpPriority, LanKit.GetLan("memo.priority"));
        }

        private void RefreshMeasuredSizes()
        {
            mBriefHeight = MeasureHeight(mBriefView);
            mDetailHeight = MeasureHeight(mDetailView);
            mItemWidth = GetCurrentWidth();
        }

        /// <summary>
        /// Returns the cached width when there is no RectTransform. When the rect reports zero
        /// width, such as before a layout pass, it falls back to sizeDelta.x.
        /// </summary>
        private float GetCurrentWidth()
        {
            if (mRectTransform == null)
            {
                return mItemWidth;
            }

            var width = mRectTransform.rect.width;
            return width > 0f ? width : mRectTransform.sizeDelta.x;
        }

        private float GetCurrentHeight()
        {
            if (mRectTransform == null)
            {
                return mBriefHeight;
            }

            var height = mRectTransform.rect.height;
            return height > 0f ? height : mRectTransform.sizeDelta.y;
        }

        /// <summary>
        /// Only the height is written, and the width in sizeDelta is kept. preferredHeight is set
        /// too, so a parent layout group sizes the row the same way. The parent is marked for
        /// rebuild, which runs in Unity's next layout pass rather than immediately.
        /// </summary>
        private void ApplyItemSize(Vector2 size, bool notifyListSize = true)
        {
            if (mRectTransform == null)
            {
                return;
            }

            var sizeDelta = mRectTransform.sizeDelta;
            mRectTransform.sizeDelta = new Vector2(sizeDelta.x, size.y);

            if (mLayoutElement != null)
            {
                mLayoutElement.preferredHeight = size.y;
            }

            if (mRectTransform.parent is RectTransform parentRect)
            {
                LayoutRebuilder.MarkLayoutForRebuild(parentRect);
            }

            if (notifyListSize)
            {
                NotifyListViewItemSizeChanged();
            }
        }

        /// <summary>
        /// Reports only when notifications are enabled, the item belongs to a list, and the list
        /// item's index still matches mBoundIndex. A recycled item showing another index is
        /// therefore never resized by this row.
        /// </summary>
        private void NotifyListViewItemSizeChanged()
        {
            if (!mCanNotifyListSize || mLoopListViewItem == null || mLoopListViewItem.ParentListView == null)
            {
                return;
            }

            if (mLoopListViewItem.ItemIndex != mBoundIndex)
            {
                return;
            }

            mLoopListViewItem.ParentListView.OnItemSizeChanged(mLoopListViewItem.ItemIndex);
        }

        private void NotifyExpandedChanged(bool expanded)
        {
            if (HasMemoId)
            {
                mOnExpandedChanged?.Invoke(mMemoId, expanded);
            }
        }

        private void NotifyEditingChanged(bool editing)
        {
            if (HasMemoId)
            {
                mOnEditingChanged?.Invoke(mMemoId, editing);
            }
        }

        private void NotifyEditCanceled()
        {
            if (HasMemoId)
            {
                mOnEditCanceled?.Invoke(mMemoId);
            }
        }

        /// <summary>
        /// Measures even an inactive view by activating it for the duration and restoring its
        /// previous state afterwards. The result is the largest of the preferred height, rect
        /// height, absolute sizeDelta.y and children's bounds. For example, a preferred height of
        /// 120 with children spanning 140 returns 140.
        /// </summary>
        private float MeasureHeight(RectTransform view)
        {
            if (view == null)
            {
                return 0f;
            }

            var wasActive = view.gameObject.activeSelf;
            SetViewActive(view, true);
            view.ForceUpdateRectTransforms();
            LayoutRebuilder.ForceRebuildLayoutImmediate(view);
            RebuildMeasuredChildren(view);

            var height = Mathf.Max(
                LayoutUtility.GetPreferredHeight(view),
                view.rect.height,
                Mathf.Abs(view.sizeDelta.y),
                MeasureChildrenBounds(view).y);

            SetViewActive(view, wasActive);
            return height;
        }

        /// <summary>
        /// Recurses depth first, so nested LayoutGroup or ContentSizeFitter objects are rebuilt
        /// before their parents read their sizes. Inactive children are skipped.
        /// </summary>
        private static void RebuildMeasuredChildren(RectTransform view)
        {
            for (var i = 0; i < view.childCount; i++)
            {
                if (view.GetChild(i) is RectTransform child && child.gameObject.activeInHierarchy)
                {
                    RebuildMeasuredChildren(child);
                }
            }

            if (view.GetComponent<LayoutGroup>() != null || view.GetComponent<ContentSizeFitter>() != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(view);
            }
        }

        /// <summary>
        /// Unions the four world corners of each active direct child, converted into the view's
        /// local space, and returns the width and height of that box. It returns zero when no child
        /// is active. Grandchildren count only through their parent's rect.
        /// </summary>
        private Vector2 MeasureChildrenBounds(RectTransform view)
        {
            var corners = new Vector3[4];
            var hasBounds = false;
            var minX = 0f;
            var maxX = 0f;
            var minY = 0f;
            var maxY = 0f;

            for (var i = 0; i < view.childCount; i++)
            {
                var child = view.GetChild(i) as RectTransform;
                if (child == null || !child.gameObject.activeSelf)
                {
                    continue;
                }

                child.GetWorldCorners(corners);
                for (var cornerIndex = 0; cornerIndex < corners.Length; cornerIndex++)
                {
                    var point = view.InverseTransformPoint(corners[cornerIndex]);
                    if (!hasBounds)
                    {
                        minX = maxX = point.x;
                        minY = maxY = point.y;
                        hasBounds = true;
                        continue;
                    }

                    minX = Mathf.Min(minX, point.x);
                    maxX = Mathf.Max(maxX, point.x);
                    minY = Mathf.Min(minY, point.y);
                    maxY = Mathf.Max(maxY, point.y);
                }
            }

            if (!hasBounds)
            {
                return Vector2.zero;
            }

            return new Vector2(maxX - minX, maxY - minY);
        }

        private static void SetViewActive(RectTransform view, bool active)
        {
            if (view != null && view.gameObject.activeSelf != active)
            {
                view.gameObject.SetActive(active);
            }
        }

        private void KillSizeTween()
        {
            if (mSizeTween == null)
            {
                return;
            }

            mSizeTween.Kill();
            mSizeTween = null;
        }

        private static void BindButton(Button button, UnityEngine.Events.UnityAction action)
        {
            if (button == null)
            {
                return;
            }

            button.onClick.RemoveListener(action);
            button.onClick.AddListener(action);
        }

        /// <summary>
        /// The guard is looked up once and stored through ref. With a guard, the plain onClick
        /// listener is removed so the handler fires only through OnGuardedClick. Without one, the
        /// button is bound normally.
        /// </summary>
        private static void BindGuardedButton(Button button, ref ButtonClickGuard guard, UnityEngine.Events.UnityAction action)
        {
            if (button == null)
            {
                return;
            }

            if (guard == null)
            {
                guard = button.GetComponent<ButtonClickGuard>();
            }

            if (guard == null)
            {
                BindButton(button, action);
                return;
            }

            button.onClick.RemoveListener(action);
            guard.OnGuardedClick.RemoveListener(action);
            guard.OnGuardedClick.AddListener(action);
        }

        private static void UnbindButton(Button button, UnityEngine.Events.UnityAction action)
        {
            if (button != null)
            {
                button.onClick.RemoveListener(action);
            }
        }

        private static void UnbindGuardedButton(Button button, ButtonClickGuard guard, UnityEngine.Events.UnityAction action)
        {
            if (guard != null)
            {
                guard.OnGuardedClick.RemoveListener(action);
            }

            UnbindButton(button, action);
        }

        private static void SetText(TMP_Text text, string value)
        {
            if (text != null)
            {
                text.text = value ?? string.Empty;
            }
        }

        private static void SetInputText(TMP_InputField input, string value)
        {
            if (input != null)
            {
                input.SetTextWithoutNotify(value ?? string.Empty);
            }
        }

        /// <summary>
        /// The field stays interactable but is made read-only, and its graphics stop receiving
        /// raycasts. If it still holds focus when locked, it is deselected.
        /// </summary>
        private static void SetInputFieldRaycastTarget(TMP_InputField input, bool raycastTarget)
        {
            if (input == null)
            {
                return;
            }

            input.readOnly = !raycastTarget;
            input.interactable = true;
            SetGraphicRaycastTarget(input.transform, raycastTarget);

            if (!raycastTarget && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == input.gameObject)
            {
                EventSystem.current.SetSelectedGameObject(null);
            }
        }

        private static void SetGameObjectActive(Component component, bool active)
        {
            if (component != null && component.gameObject.activeSelf != active)
            {
                component.gameObject.SetActive(active);
            }
        }

        private static void SetGameObjectActive(GameObject gameObject, bool active)
        {
            if (gameObject != null && gameObject.activeSelf != active)
            {
                gameObject.SetActive(active);
            }
        }

        private static Color GetButtonImageColor(Button button, Color fallback)
        {
            var image = GetButtonImage(button);
            return image != null ? image.color : fallback;
        }

        private static void SetButtonImageColor(Button button, Color color)
        {
            var image = GetButtonImage(button);
            if (image != null)
            {
                image.color = color;
            }
        }

        private static void SetButtonImageVisible(Button button, bool visible)
        {
            var image = GetButtonImage(button);
            if (image != null)
            {
                image.enabled = visible;
            }
        }

        private static void SetButtonRaycastTarget(Button button, bool raycastTarget)
        {
            if (button != null)
            {
                SetGraphicRaycastTarget(button.transform, raycastTarget);
            }
        }

        private static void SetGraphicRaycastTarget(Transform root, bool raycastTarget)
        {
            if (root == null) return;

            // Includes inactive children, so graphics enabled later already carry the right
            // setting.
            var graphics = root.GetComponentsInChildren<Graphic>(true);
            for (var i = 0; i < graphics.Length; i++)
            {
                if (graphics[i] != null)
                {
                    graphics[i].raycastTarget = raycastTarget;
                }
            }
        }

        /// <summary>
        /// Prefers the button's target graphic when it is an Image, and otherwise uses an Image on
        /// the button itself.
        /// </summary>
        private static Image GetButtonImage(Button button)
        {
            return button == null ? null : (button.targetGraphic as Image) ?? button.GetComponent<Image>();
        }

        private static void SetTextColor(TMP_Text text, Color color)
        {
            if (text != null)
            {
                text.color = color;
            }
        }

        private static TMP_Text GetInputTextComponent(TMP_InputField input)
        {
            return input != null ? input.textComponent : null;
        }

        private void SetInputTextColor(Color color)
        {
            SetTextColor(GetInputTextComponent(mInputContext), color);
        }

        private static string FormatBriefDate(DateTime? value)
        {
            if (!value.HasValue)
            {
                return UnspecifiedTimeText;
            }

            // Uses the invariant culture with quoted literal separators: month and day joined by a
            // slash, two spaces, then hours and minutes around a spaced colon.
            return value.Value.ToString("MM'/'dd  HH' : 'mm", CultureInfo.InvariantCulture);
        }

        private static string FormatDateTime(DateTime? value)
        {
            // No culture is passed, so the current culture's calendar and digits apply, unlike
            // FormatBriefDate.
            return value.HasValue ? value.Value.ToString("yyyy-MM-dd HH:mm") : UnspecifiedTimeText;
        }

        private static void ShowInvalidTimeRangeToast()
        {
            GameApp.Interface.GetSystem<HintTopToastSystem>()?.Show(LanKit.GetLan("memo.endBeforeStart"), 2f);
        }
    }
}
