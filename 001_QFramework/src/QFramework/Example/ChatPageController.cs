/*
 * Builds and drives a chat page's scrolling conversation list. Chat-store messages and tool
 * confirmation entries for the displayed conversation are merged into one sorted list of display
 * rows. A LoopListView2 pulls those rows by index, and the view keeps following the bottom unless
 * the user is dragging, coasting or selecting bubble text. The host page calls OnPageEnabled,
 * OnPageDisabled and Update each frame; Update handles viewport resizes, deferred Enter submits,
 * tool-entry expiry polling, throttled row refreshes and the gradual reveal of assistant replies.
 * Input handling covers Enter versus Shift+Enter, per-conversation drafts and sending through a
 * replaceable delegate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using QFramework;
using SuperScrollView;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QFramework.Example
{
    /// <summary>
    /// Not a component itself: it uses the host for the page's active state and for coroutines.
    /// Initialize must run once before list events arrive, because it binds OnGetItemByIndex to the
    /// list view. Dispose undoes Initialize's registrations and any tool-entry subscriptions that
    /// are still active.
    /// </summary>
    public sealed class ChatPageController
    {
        /// <summary>
        /// Null until ConfigureHint succeeds. Every use is null-conditional, so hint calls before
        /// then do nothing.
        /// </summary>
        private ChatHintPresenter mHint;
        private IUnRegister mBillingErrorRegistration;

        /// <summary>
        /// A null motion logs an error and keeps the current presenter. Otherwise the old presenter
        /// is hidden before it is replaced, so its hint cannot stay on screen with nothing
        /// controlling it.
        /// </summary>
        public void ConfigureHint(ObviTroVisibilityMotion motion, float spacing)
        {
            if (motion == null)
            {
                Debug.LogError("[ChatPageController] 提示视图未绑定，请检查调用方 Prefab。",
                    mChatScrollerView);
                return;
            }
            mHint?.Hide();
            mHint = new ChatHintPresenter(motion, mChatScrollerView.ScrollRect.viewport, spacing);
        }
        public void ShowHint()
        {
            if (mHost.IsChatPageActiveAndEnabled)
            {
                mHint?.Show();
            }
        }
        public void HideHint() => mHint?.Hide();
        /// <summary>
        /// Shows a 2.5-second toast only while the page is active. TrySendChatContent calls this
        /// instead of sending when the chat system reports that it is not connected.
        /// </summary>
        public void ShowConnectionPendingHint()
        {
            if (!mHost.IsChatPageActiveAndEnabled)
            {
                return;
            }
            GameApp.Interface.GetSystem<HintTopToastSystem>().Show("建立连接中，请稍后重试", 2.5f);
        }
        public static string NetworkErrorAlertMessage => LanKit.GetLan("chat.networkError");
        /// <summary>
        /// Keyed by display item ID. Used only in stable presentation mode, for assistant rows
        /// whose text is still being revealed. GetPresentedText reads each entry's Visible prefix
        /// from here.
        /// </summary>
        private readonly Dictionary<string, StreamingPresentation> mStreamingPresentations = new Dictionary<string, StreamingPresentation>();
        /// <summary>
        /// Holds the same keys as mStreamingPresentations, but in display order.
        /// UpdateStreamingTargets rebuilds it so that AdvanceStreamingPresentation walks earlier
        /// rows first.
        /// </summary>
        private readonly List<string> mActiveStreamingIds = new List<string>();
        /// <summary>
        /// Maps a request key to the unscaled time its reveal may begin. All segments of one reply
        /// share that time, and the entry stays until a reload or the page is disabled.
        /// </summary>
        private readonly Dictionary<string, float> mReplyReadyTimes = new Dictionary<string, float>();
        /// <summary>
        /// This set and the list below are per-frame scratch collections for
        /// AdvanceStreamingPresentation. They are cleared and refilled on each call.
        /// </summary>
        private readonly HashSet<string> mBlockedStreamingRequests = new HashSet<string>();
        private readonly List<string> mFinishedStreamingIds = new List<string>();
        private readonly List<ChatListItemData> mChatListItems = new List<ChatListItemData>();
        /// <summary>
        /// Maps each row's ItemId to its index. A segmented assistant message also maps its source
        /// LocalId to its last segment row, so events that carry the original message ID still find
        /// a row.
        /// </summary>
        private readonly Dictionary<string, int> mIndexByItemId = new Dictionary<string, int>();
        /// <summary>
        /// Normalized scroll fraction used only when stable presentation is off. Stable mode
        /// instead converts a fixed 48-unit distance in GetBottomThreshold.
        /// </summary>
        private const float AutoScrollBottomThreshold = 0.08f;
        /// <summary>
        /// In non-stable mode, single-row refreshes are limited to one per 0.08 seconds. Refreshes
        /// that come too soon go to mDeferredRefreshItemIds.
        /// </summary>
        private const float StreamingItemRefreshIntervalSeconds = 0.08f;
        private const float ToolEntryExpirationCheckIntervalSeconds = 1f;
        private const string ChatRecordTraceTag = "[CHAT_RECORD_TRACE]";
        private readonly IChatPageControllerHost mHost;
        private readonly AIChatSystem mChatSystem;
        private readonly AITextChatStoreModel mChatStore;
        private readonly ChatToolEntryModel mToolEntryModel;
        private readonly TMP_InputField mInputChatTmp;
        /// <summary>
        /// Captured on the first CenterInputLine call that finds a laid-out viewport, before any
        /// adjustment is made. Restoring it removes every centring offset.
        /// </summary>
        private Vector4? mInputBaseMargin;
        private readonly LoopListView2 mChatScrollerView;
        private readonly Func<string, string, bool> mSendTextChat;
        private readonly Action<string> mShowNetworkErrorAlert;
        /// <summary>
        /// IDs of rows whose refresh was postponed by scrolling or by the throttle.
        /// FlushDeferredItemRefresh resolves them to current indices, so IDs that have since left
        /// the list are dropped.
        /// </summary>
        private readonly HashSet<string> mDeferredRefreshItemIds = new HashSet<string>();
        /// <summary>
        /// Maps item ID to the unscaled time an appearance animation stops being allowed.
        /// OnGetItemByIndex removes the entry on the first bind and plays the animation only if
        /// that expiry has not passed.
        /// </summary>
        private readonly Dictionary<string, float> mPendingAppearances = new Dictionary<string, float>();
        private readonly Dictionary<string, string> mDraftsByConversation = new Dictionary<string, string>(StringComparer.Ordinal);
        private IUnRegister mToolEntryAddedUnregister;
        private IUnRegister mCreditsBudgetUnregister;
        private IUnRegister mToolEntryUpdatedUnregister;
        private IUnRegister mToolEntryRemovedUnregister;
        private IUnRegister mToolEntriesResetUnregister;
        private IUnRegister mToolEntryOpenRequestedUnregister;
        private string mDisplayConversationKey = "normal";
        private ChatScope mDisplayLegacyScope = ChatScope.Normal;
        /// <summary>
        /// Set by ValidateChatInput for a plain Enter and consumed on the next Update, so the send
        /// happens outside the input field's character validation callback.
        /// </summary>
        private bool mPendingKeyboardSubmit;
        private Coroutine mPendingScrollToBottomCoroutine;
        private bool mChatListDragCallbackRegistered;
        private bool mIsChatListDragging;
        private float mNextAllowedStreamingRefreshTime;
        private float mNextToolEntryExpirationCheckTime;
        private Rect mLastViewportRect;
        /// <summary>
        /// Raised by OnPageEnabled to force one viewport sync even when the viewport size is
        /// unchanged. mPageEnabledFrame makes that sync wait until a later frame.
        /// </summary>
        private bool mViewportSyncPending;
        private int mPageEnabledFrame;
        public Action<ChatBubbleItem, ChatMessageData> BindBubbleStyle { private get; set; }
        /// <summary>
        /// Switches between two behaviours. Stable mode adds gradual reveal, appearance animations,
        /// anchor-preserving resizes and a pixel-based bottom threshold. The other mode throttles
        /// refreshes and refreshes the whole list on resize.
        /// </summary>
        public bool UseStablePresentation { private get; set; }

        /// <summary>
        /// If no sender is given, sending falls back to the chat system and returns false when
        /// there is none. If no alert is given, a single-button popup opens. The tool-entry model
        /// is fetched once, here.
        /// </summary>
        public ChatPageController(
            IChatPageControllerHost host,
            AIChatSystem chatSystem,
            AITextChatStoreModel chatStore,
            TMP_InputField inputChatTmp,
            LoopListView2 chatScrollerView,
            Func<string, string, bool> sendTextChat = null,
            Action<string> showNetworkErrorAlert = null)
        {
            mHost = host;
            mChatSystem = chatSystem;
            mChatStore = chatStore;
            mToolEntryModel = GameApp.Interface.GetModel<ChatToolEntryModel>();
            mInputChatTmp = inputChatTmp;
            mChatScrollerView = chatScrollerView;
            mSendTextChat = sendTextChat ?? ((text, sticker) => mChatSystem != null && mChatSystem.SendTextChat(text, sticker));
            mShowNetworkErrorAlert = showNetworkErrorAlert ?? (message => UIPopUpSingleBtn.Open(message));
        }

        /// <summary>
        /// Vertically centres the line under the caret, or the last line when the field is
        /// unfocused, inside the input viewport. It does this by moving the text margin top and
        /// bottom by equal and opposite amounts. With centerMultiline false and wrapped text, the
        /// base margin is restored instead. Nothing happens while the field is inactive, the
        /// viewport has no width or the text is empty.
        /// </summary>
        public void CenterInputLine(bool centerMultiline)
        {
            if (mInputChatTmp == null || !mInputChatTmp.gameObject.activeInHierarchy)
            {
                return;
            }

            var text = mInputChatTmp.textComponent;
            var viewport = mInputChatTmp.textViewport;
            if (viewport.rect.width <= 0f)
            {
                return;
            }

            if (!mInputBaseMargin.HasValue)
            {
                mInputBaseMargin = text.margin;
            }
            if (text.havePropertiesChanged)
            {
                text.ForceMeshUpdate();
            }
            var info = text.textInfo;
            if (info.characterCount == 0 || info.lineCount == 0)
            {
                return;
            }
            if (!centerMultiline && info.lineCount > 1)
            {
                if (text.margin != mInputBaseMargin.Value)
                {
                    text.margin = mInputBaseMargin.Value;
                    text.ForceMeshUpdate();
                    mInputChatTmp.ForceLabelUpdate();
                }
                return;
            }

            // caretPosition can equal characterCount when the caret sits after the last character.
            // Clamping keeps the characterInfo lookup in range.
            var characterIndex = mInputChatTmp.isFocused
                ? Mathf.Clamp(mInputChatTmp.caretPosition, 0, info.characterCount - 1)
                : info.characterCount - 1;
            var line = info.lineInfo[info.characterInfo[characterIndex].lineNumber];
            // Bounds come only from visible glyphs on that line. A line of only whitespace leaves
            // both at infinity, which falls back to the line's own ascender/descender midpoint.
            var ascender = float.NegativeInfinity;
            var descender = float.PositiveInfinity;
            for (var i = line.firstCharacterIndex; i <= line.lastCharacterIndex; i++)
            {
                var character = info.characterInfo[i];
                if (!character.isVisible)
                {
                    continue;
                }
                ascender = Mathf.Max(ascender, character.topRight.y);
                descender = Mathf.Min(descender, character.bottomLeft.y);
            }
            var glyphCenterY = float.IsInfinity(ascender)
                ? (line.ascender + line.descender) * 0.5f
                : (ascender + descender) * 0.5f;
            // Converts the glyph centre from text space to viewport space, so it can be compared
            // with the viewport's rect centre.
            var actualViewportY = viewport
                .InverseTransformPoint(text.rectTransform.TransformPoint(new Vector3(0f, glyphCenterY, 0f))).y;
            var correction = viewport.rect.center.y - actualViewportY;
            // Offsets under 0.05 units are ignored. This lets repeated calls settle instead of
            // rewriting the margin and rebuilding the mesh every time.
            if (Mathf.Abs(correction) < 0.05f)
            {
                return;
            }
            // Example: a glyph centre 3 units below the viewport centre gives a correction of 3.
            // The top margin drops by 3 and the bottom margin grows by 3, which lifts the text by
            // 3 while keeping the total margin the same.
            var adjusted = text.margin;
            adjusted.y -= correction;
            adjusted.w += correction;
            text.margin = adjusted;
            text.ForceMeshUpdate();
            mInputChatTmp.ForceLabelUpdate();
        }
        /// <summary>
        /// Without a scroller, nothing is bound or subscribed. The billing-error subscription shows
        /// that error code's localized notice through the hint, and only while the page is active.
        /// </summary>
        public void Initialize()
        {
            if (mChatScrollerView == null)
            {
                return;
            }

            mChatScrollerView.InitListView(mChatListItems.Count, OnGetItemByIndex);
            RegisterChatListDragCallbacks();
            mBillingErrorRegistration = GameApp.Interface.RegisterEvent<CreditsBillingErrorEvent>(error =>
            {
                if (error.ErrorCode == "POINTS_INSUFFICIENT" && mHost.IsChatPageActiveAndEnabled)
                {
                    mHint?.ShowNotice(LanKit.GetLan("chat.insufficientPoints"));
                }
            });
        }
        /// <summary>
        /// Each step checks its own registration or handle first, so a second call, or a call after
        /// a failed Initialize, does nothing extra.
        /// </summary>
        public void Dispose()
        {
            mBillingErrorRegistration?.UnRegister();
            mBillingErrorRegistration = null;
            HideHint();
            UnregisterChatListDragCallbacks();
            UnregisterToolEntryEvents();
            CancelPendingScrollToBottom();
        }
        /// <summary>
        /// Records the frame and sets the sync flag, so SyncViewportAfterLayout waits until a later
        /// frame and then relays the list once. RegisterToolEntryEvents unsubscribes first, so
        /// repeated enables do not stack handlers.
        /// </summary>
        public void OnPageEnabled(string inputText)
        {
            mViewportSyncPending = true;
            mPageEnabledFrame = Time.frameCount;
            if (mInputChatTmp != null)
            {
                mInputChatTmp.text = inputText ?? string.Empty;
            }
            mChatStore?.SetCurrentConversationKey(mDisplayConversationKey, mDisplayLegacyScope);
            RegisterToolEntryEvents();
            ReloadAllMessagesFromStore();
        }

        /// <summary>
        /// Drops all transient presentation state. Re-enabling reloads from the store, which shows
        /// in-progress replies' current text at once rather than replaying it.
        /// </summary>
        public void OnPageDisabled()
        {
            HideHint();
            mViewportSyncPending = false;
            CancelPendingScrollToBottom();
            UnregisterToolEntryEvents();
            mDeferredRefreshItemIds.Clear();
            mPendingAppearances.Clear();
            mStreamingPresentations.Clear();
            mReplyReadyTimes.Clear();
            mActiveStreamingIds.Clear();
        }

        public void Update()
        {
            SyncViewportAfterLayout();
            ProcessPendingKeyboardSubmit();
            RefreshExpiredToolEntriesIfNeeded();
            FlushDeferredItemRefresh(forceImmediate: false);
            AdvanceStreamingPresentation();
        }

        /// <summary>
        /// Relays the list when the viewport size changes, and once after enable. Sizes of zero are
        /// skipped. It re-anchors to the bottom only when the user is not scrolling or selecting,
        /// and either a sync was requested or the view was near the bottom under the previous
        /// viewport height. Otherwise, in stable mode, it pins the first shown row that still
        /// reaches into the viewport. In the other mode it restores the old content position.
        /// </summary>
        private void SyncViewportAfterLayout()
        {
            if (mChatScrollerView == null || !mHost.IsChatPageActiveAndEnabled || Time.frameCount <= mPageEnabledFrame)
            {
                return;
            }

            var scrollRect = mChatScrollerView.ScrollRect;
            var viewport = scrollRect.viewport != null
                ? scrollRect.viewport
                : (RectTransform)scrollRect.transform;
            var viewportRect = viewport.rect;
            if (viewportRect.width <= 0f || viewportRect.height <= 0f || (!mViewportSyncPending && viewportRect == mLastViewportRect))
            {
                return;
            }

            var reanchorToBottom = !IsUserControllingScroll()
                && !HasSelectedMessageText()
                && (mViewportSyncPending || ChatScrollUpdatePolicy.IsNearBottom(
                    scrollRect.verticalNormalizedPosition,
                    mChatScrollerView.ContainerTrans.rect.height,
                    mLastViewportRect.height,
                    GetBottomThreshold(mChatScrollerView.ContainerTrans.rect.height, mLastViewportRect.height)));
            var oldPosition = mChatScrollerView.ContainerTrans.anchoredPosition;
            RectTransform anchorItem = null;
            var anchorItemBeforeBottom = 0f;
            if (UseStablePresentation && !reanchorToBottom)
            {
                for (var i = 0; i < mChatScrollerView.ShownItemCount; i++)
                {
                    // Rows whose lower edge is at or above the viewport top are fully scrolled
                    // past and cannot serve as the anchor.
                    var item = (RectTransform)mChatScrollerView.GetShownItemByIndex(i).transform;
                    var top = viewport.InverseTransformPoint(
                            item.TransformPoint(new Vector3(0f, item.rect.yMin))).y;
                    if (top >= viewport.rect.yMax)
                    {
                        continue;
                    }

                    anchorItem = item;
                    anchorItemBeforeBottom = viewport.InverseTransformPoint(
                        item.TransformPoint(new Vector3(0f, item.rect.yMax))).y;
                    break;
                }
            }
            // Rebuilds item placement without moving the scroll position. Stable mode then rebinds
            // only the shown rows, through RefreshVisibleItem, so revealed-text prefixes survive.
            mChatScrollerView.ResetListView(resetPos: false);
            mLastViewportRect = viewportRect;
            mViewportSyncPending = false;
            if (UseStablePresentation)
            {
                for (var i = 0; i < mChatScrollerView.ShownItemCount; i++)
                {
                    RefreshVisibleItem(mChatScrollerView.GetShownItemByIndex(i).ItemIndex);
                }
            }
            else
            {
                RefreshList(false);
            }
            if (reanchorToBottom)
            {
                RequestScrollToBottomNextFrame();
            }
            else if (anchorItem != null)
            {
                // Example: the anchor's upper edge sat at -120 in viewport space before the reset
                // and at -150 after it. That gives a 30-unit shift, converted into the container
                // parent's space and added to anchoredPosition, which puts the row back at -120.
                var anchorItemAfterBottom = viewport.InverseTransformPoint(
                    anchorItem.TransformPoint(new Vector3(0f, anchorItem.rect.yMax))).y;
                var viewportBottomShift = mChatScrollerView.ContainerTrans.parent.InverseTransformVector(
                    viewport.TransformVector(new Vector3(
                        0f, anchorItemBeforeBottom - anchorItemAfterBottom)));
                mChatScrollerView.ContainerTrans.anchoredPosition += new Vector2(0f, viewportBottomShift.y);
            }
            else
            {
                mChatScrollerView.ContainerTrans.anchoredPosition = oldPosition;
            }
        }

        public void OnChatInputSubmit(string text)
        {
            TrySubmitChatInput(reactivateInput: true);
        }

        /// <summary>
        /// A newline that did not come from a fresh Return or keypad Enter press, or that came with
        /// Shift held, is inserted as '\n'. This also turns '\r' into '\n'. A plain Enter returns
        /// '\0' so nothing is inserted, and flags a submit for the next Update.
        /// </summary>
        public char ValidateChatInput(string text, int charIndex, char addedChar)
        {
            if (!IsEnterCharacter(addedChar))
            {
                return addedChar;
            }

            if (IsShiftPressed() || !IsEnterKeyPressed())
            {
                return '\n';
            }

            mPendingKeyboardSubmit = true;
            return '\0';
        }

        /// <summary>
        /// Trims only CR and LF at the ends, so "  hi\n" is sent as "  hi". Whitespace-only input
        /// just clears the field. The field is cleared after a send only when the send succeeds, so
        /// a failed send keeps the text.
        /// </summary>
        public void SendCurrentInput()
        {
            if (mInputChatTmp == null)
            {
                return;
            }

            var content = mInputChatTmp.text ?? string.Empty;
            var normalizedContent = content.Trim('\r', '\n');
            if (string.IsNullOrWhiteSpace(normalizedContent))
            {
                mInputChatTmp.text = string.Empty;
                return;
            }

            if (TrySendChatContent(normalizedContent))
            {
                mInputChatTmp.text = string.Empty;
            }
        }

        /// <summary>
        /// A sticker with empty text is still sent. A known disconnection shows the pending hint
        /// and no alert. When mChatSystem is null the connection check is skipped, the default
        /// sender returns false and the network alert appears.
        /// </summary>
        public bool TrySendChatContent(string rawContent, string sticker = "")
        {
            var normalizedContent = (rawContent ?? string.Empty).Trim('\r', '\n');
            if (string.IsNullOrWhiteSpace(normalizedContent)
                && string.IsNullOrWhiteSpace(sticker))
            {
                return false;
            }
            if (mChatSystem != null && !mChatSystem.IsTextChatConnected)
            {
                ShowConnectionPendingHint();
                return false;
            }
            var sent = mSendTextChat != null && mSendTextChat(normalizedContent, sticker);
            if (!sent)
            {
                mShowNetworkErrorAlert?.Invoke(NetworkErrorAlertMessage);
            }

            return sent;
        }

        /// <summary>
        /// Assumes a scroller is present. Updates the count without resetting position and rebinds
        /// shown rows. The bottom jump is queued for the next frame, after the new count has been
        /// laid out.
        /// </summary>
        public void RefreshList(bool moveToBottom)
        {
            mChatScrollerView.SetListItemCount(mChatListItems.Count, false);
            mChatScrollerView.RefreshAllShownItem();
            if (moveToBottom && mChatListItems.Count > 0)
            {
                RequestScrollToBottomNextFrame();
            }
        }

        public void SetDisplayScope(ChatScope scope)
        {
            SetDisplayConversation(ChatConversationKeys.ForScope(scope), scope);
        }

        public void SetDisplayConversation(string conversationKey)
        {
            SetDisplayConversation(conversationKey, ChatScope.Normal);
        }

        /// <summary>
        /// The store always receives the normalized key. When only the legacy scope differs, the
        /// scope is updated without swapping drafts or reloading. On a real key change, the current
        /// text is saved as the old key's draft, and the new key's draft is restored without change
        /// notifications. A pending Enter submit is cancelled so it cannot send into the new
        /// conversation, and then the list reloads.
        /// </summary>
        public void SetDisplayConversation(string conversationKey, ChatScope legacyScope)
        {
            var normalized = ChatConversationKeys.Normalize(conversationKey);
            if (mDisplayConversationKey != normalized || mDisplayLegacyScope != legacyScope)
            {
                HideHint();
            }
            mChatStore?.SetCurrentConversationKey(normalized, legacyScope);

            if (mDisplayConversationKey == normalized)
            {
                mDisplayLegacyScope = legacyScope;
                return;
            }
            if (mInputChatTmp != null)
            {
                mDraftsByConversation[mDisplayConversationKey] = mInputChatTmp.text ?? string.Empty;
                mInputChatTmp.SetTextWithoutNotify(mDraftsByConversation.TryGetValue(normalized, out var draft) ? draft : string.Empty);
            }
            mPendingKeyboardSubmit = false;
            mDisplayConversationKey = normalized;
            mDisplayLegacyScope = legacyScope;
            ReloadAllMessagesFromStore();
        }

        /// <summary>
        /// Events for other conversations are ignored. A new user message hides the hint, and every
        /// added message asks to follow the bottom.
        /// </summary>
        public void OnChatMessageAdded(AIChatMessageAddedEvent e)
        {
            var msg = mChatStore.GetMessage(e.LocalId);
            if (msg == null || ResolveMessageConversationKey(msg) != mDisplayConversationKey)
            {
                return;
            }
            if (msg.Role == ChatRole.User)
            {
                HideHint();
            }
            AddOrUpdateListData(msg, moveToBottom: true);
        }
        public void OnChatMessageUpdated(AIChatMessageUpdatedEvent e)
        {
            var msg = mChatStore.GetMessage(e.LocalId);
            if (msg == null || ResolveMessageConversationKey(msg) != mDisplayConversationKey)
            {
                return;
            }

            AddOrUpdateListData(msg, moveToBottom: false);
        }

        public void OnChatSessionReset(AIChatSessionResetEvent e)
        {
            ReloadAllMessagesFromStore();
        }

        private void OnToolEntryAdded(ChatToolEntryAddedEvent e)
        {
            var entry = mToolEntryModel?.Get(e.EntryId);
            if (entry == null || ChatConversationKeys.Normalize(entry.ConversationKey) != mDisplayConversationKey)
            {
                return;
            }
            AddOrUpdateToolEntry(entry, moveToBottom: true);
        }

        private void OnToolEntryUpdated(ChatToolEntryUpdatedEvent e)
        {
            var entry = mToolEntryModel?.Get(e.EntryId);
            if (entry == null || ChatConversationKeys.Normalize(entry.ConversationKey) != mDisplayConversationKey)
            {
                return;
            }
            AddOrUpdateToolEntry(entry, moveToBottom: false);
        }

        private void OnToolEntryRemoved(ChatToolEntryRemovedEvent e)
        {
            if (ChatConversationKeys.Normalize(e.ConversationKey) != mDisplayConversationKey)
            {
                return;
            }
            // A removal carries no entry. Passing null gives index -1 in AddOrUpdateToolEntry, so
            // every shown row is refreshed after the rebuild.
            AddOrUpdateToolEntry(null, moveToBottom: false);
        }

        private void OnToolEntriesReset(ChatToolEntriesResetEvent e)
        {
            ReloadAllMessagesFromStore();
        }

        /// <summary>
        /// Acts only on entries with that tool type (compared case-insensitively) and an actionable
        /// status. The popup's confirm and cancel callbacks write "confirmed" or "cancelled", and
        /// its errors go to HandleMemoChangePopupError.
        /// </summary>
        private void OnToolEntryOpenRequested(ChatToolEntryOpenRequestedEvent e)
        {
            var entry = mToolEntryModel?.Get(e.EntryId);
            if (entry == null
                || !string.Equals(entry.ToolType, "memo.change_confirmation", StringComparison.OrdinalIgnoreCase)
                || !ChatToolEntryStatus.IsActionable(entry.Status))
            {
                return;
            }

            UIPopUpMemoChange.Open(
                entry.ReferenceId,
                entry.PayloadJson,
                _ => UpdateToolEntryStatus(entry.EntryId, "confirmed"),
                _ => UpdateToolEntryStatus(entry.EntryId, "cancelled"),
                error => HandleMemoChangePopupError(entry.EntryId, error));
        }

        private void TrySubmitChatInput(bool reactivateInput)
        {
            if (mInputChatTmp == null)
            {
                return;
            }
            // Nothing is sent while an IME composition string is pending. The input field stays as
            // it is.
            if (!string.IsNullOrEmpty(Input.compositionString))
            {
                return;
            }

            SendCurrentInput();
            if (reactivateInput)
            {
                mInputChatTmp.Select();
                mInputChatTmp.ActivateInputField();
            }
        }

        private void ProcessPendingKeyboardSubmit()
        {
            if (!mPendingKeyboardSubmit)
            {
                return;
            }

            mPendingKeyboardSubmit = false;
            TrySubmitChatInput(reactivateInput: true);
        }

        private bool IsShiftPressed()
        {
            return NativeUIInput.For(mInputChatTmp).GetKey(KeyCode.RightShift)
                || NativeUIInput.For(mInputChatTmp).GetKey(KeyCode.LeftShift);
        }

        private bool IsEnterKeyPressed()
        {
            return NativeUIInput.For(mInputChatTmp).GetKeyDown(KeyCode.Return)
                || NativeUIInput.For(mInputChatTmp).GetKeyDown(KeyCode.KeypadEnter);
        }

        private static bool IsEnterCharacter(char addedChar)
        {
            return addedChar == '\n' || addedChar == '\r';
        }

        /// <summary>
        /// Out-of-range indices and rows without a message return null. Confirm rows use the
        /// "ChatConfirm" prefab. Text rows use the right bubble for user messages and the left
        /// bubble for every other role. Init runs once per pooled item, tracked by
        /// IsInitHandlerCalled.
        /// </summary>
        private LoopListViewItem2 OnGetItemByIndex(LoopListView2 listView, int index)
        {
            if (index < 0 || index >= mChatListItems.Count)
            {
                return null;
            }

            var item = mChatListItems[index];
            var msg = item?.Message;
            if (item != null && item.Kind == ChatListItemKind.Confirm)
            {
                var confirmListItem = listView.NewListViewItem("ChatConfirm");
                if (confirmListItem == null)
                {
                    return null;
                }

                var confirmItem = confirmListItem.GetComponent<ChatConfirmItem>();
                if (confirmItem == null)
                {
                    return confirmListItem;
                }

                if (!confirmListItem.IsInitHandlerCalled)
                {
                    confirmListItem.IsInitHandlerCalled = true;
                    confirmItem.Init();
                }

                confirmItem.SetItemData(item.Confirm, index);
                return confirmListItem;
            }

            if (msg == null)
            {
                return null;
            }
            var listViewItem = msg.Role == ChatRole.User
                ? listView.NewListViewItem("ChatBubbleRight")
                : listView.NewListViewItem("ChatBubbleLeft");
            if (listViewItem == null)
            {
                return null;
            }

            var chatItem = listViewItem.GetComponent<ChatBubbleItem>();
            if (!listViewItem.IsInitHandlerCalled)
            {
                listViewItem.IsInitHandlerCalled = true;
                chatItem.Init();
            }

            BindBubbleStyle?.Invoke(chatItem, msg);
            chatItem.SetItemData(msg, index, GetPresentedText(item));
            // The pending appearance is removed on the first bind whether or not it plays. A row
            // first bound more than 0.5 seconds after it arrived appears without animation, and
            // rebinding never replays it.
            if (UseStablePresentation && mPendingAppearances.TryGetValue(item.ItemId, out var expiresAt))
            {
                mPendingAppearances.Remove(item.ItemId);
                if (Time.unscaledTime <= expiresAt)
                {
                    chatItem.PlayAppearance();
                }
            }
            return listViewItem;
        }

        /// <summary>
        /// Rebuilds every row and clears per-row state. The empty previous-ID set then gives every
        /// streaming assistant row a presentation, which RevealCurrentTarget shows in full, so only
        /// text arriving later animates. Forcing the host layout before refreshing lets the list
        /// measure against the final page size.
        /// </summary>
        private void ReloadAllMessagesFromStore()
        {
            RebuildDisplayItemsFromSources();
            mDeferredRefreshItemIds.Clear();
            mPendingAppearances.Clear();
            mStreamingPresentations.Clear();
            mReplyReadyTimes.Clear();
            mActiveStreamingIds.Clear();
            UpdateStreamingTargets(new HashSet<string>(), animateInstantReplies: false);
            foreach (var presentation in mStreamingPresentations.Values)
            {
                presentation.RevealCurrentTarget();
            }
            if (mChatStore == null && mToolEntryModel == null)
            {
                mChatScrollerView.SetListItemCount(0, false);
                return;
            }

            if (mHost.ChatPageLayoutRoot != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(mHost.ChatPageLayoutRoot);
            }
            RefreshList(moveToBottom: true);
        }

        /// <summary>
        /// Captures near-bottom state, row count, whether the ID was known and, in stable mode, the
        /// previous IDs, all before the full rebuild. The rebuild passes animateInstantReplies
        /// true, so a reply that arrives already completed is still revealed gradually. previousIds
        /// is null outside stable mode, and every use of it is behind a UseStablePresentation
        /// check.
        /// </summary>
        private void AddOrUpdateListData(ChatMessageData msg, bool moveToBottom)
        {
            if (msg == null)
            {
                return;
            }
            var shouldFollow = IsNearBottom();
            var previousCount = mChatListItems.Count;
            var wasPresent = mIndexByItemId.ContainsKey(msg.LocalId);
            var previousIds = UseStablePresentation ? new HashSet<string>(mIndexByItemId.Keys) : null;
            RebuildDisplayItemsFromSources();
            UpdateStreamingTargets(previousIds, animateInstantReplies: true);
            // Appearance windows are opened only when the view is following the bottom and idle.
            // Expired windows are pruned first, then each new message row (not confirm rows) gets
            // 0.5 seconds.
            if (UseStablePresentation && shouldFollow && !IsUserControllingScroll())
            {
                var expired = new List<string>();
                foreach (var appearance in mPendingAppearances)
                {
                    if (appearance.Value < Time.unscaledTime)
                    {
                        expired.Add(appearance.Key);
                    }
                }
                foreach (var itemId in expired)
                {
                    mPendingAppearances.Remove(itemId);
                }
                foreach (var item in mChatListItems)
                {
                    if (item.Message != null && !previousIds.Contains(item.ItemId))
                    {
                        mPendingAppearances[item.ItemId] = Time.unscaledTime + 0.5f;
                    }
                }
            }

            var index = ResolveLastDisplayIndex(msg.LocalId);
            TraceUserListChange(wasPresent ? "UIListUpdateExisting" : "UIListAddNew", msg, index);
            mChatScrollerView.SetListItemCount(mChatListItems.Count, false);
            var hasActiveScroll = IsUserControllingScroll() || HasSelectedMessageText();
            var shouldScrollToBottom = ChatScrollUpdatePolicy.ShouldAutoScrollToBottom(
                shouldFollow, hasActiveScroll, moveToBottom, index == mChatListItems.Count - 1);
            var shouldMaintainBottomAnchor = ChatScrollUpdatePolicy.ShouldMaintainBottomAnchor(
                shouldFollow, hasActiveScroll, index == mChatListItems.Count - 1);

            // A new ID or a count change counts as structural: all shown rows refresh and the
            // method returns. The single-row path is used only when the message already existed
            // and the row count is unchanged.
            if (!wasPresent || previousCount != mChatListItems.Count)
            {
                mChatScrollerView.RefreshAllShownItem();
                if (shouldScrollToBottom && mChatListItems.Count > 0)
                {
                    RequestScrollToBottomNextFrame();
                }
                return;
            }

            if (index >= 0)
            {
                // forceImmediate bypasses the 0.08-second throttle. It applies only outside stable
                // mode, and only when the view is about to jump to the bottom.
                RefreshOrDeferUpdatedItem(index, forceImmediate: !UseStablePresentation && shouldScrollToBottom, maintainBottomAnchor: shouldMaintainBottomAnchor);
            }
            else
            {
                mChatScrollerView.RefreshAllShownItem();
            }

            if (!UseStablePresentation && shouldScrollToBottom && mChatListItems.Count > 0)
            {
                RequestScrollToBottomNextFrame();
            }
        }

        /// <summary>
        /// Follows the same steps as AddOrUpdateListData, but for confirm rows. A null entry or an
        /// unresolved ID gives index -1, which refreshes every shown row. The bottom request here
        /// does not depend on UseStablePresentation.
        /// </summary>
        private void AddOrUpdateToolEntry(ChatConfirmEntryData entry, bool moveToBottom)
        {
            var shouldFollow = IsNearBottom();
            var previousCount = mChatListItems.Count;
            var wasPresent = entry != null && mIndexByItemId.ContainsKey(entry.EntryId);
            RebuildDisplayItemsFromSources();

            var index = entry != null && !string.IsNullOrEmpty(entry.EntryId)
                && mIndexByItemId.TryGetValue(entry.EntryId, out var displayIndex)
                    ? displayIndex
                    : -1;
            mChatScrollerView.SetListItemCount(mChatListItems.Count, false);
            var hasActiveScroll = IsUserControllingScroll() || HasSelectedMessageText();
            var shouldScrollToBottom = ChatScrollUpdatePolicy.ShouldAutoScrollToBottom(
                shouldFollow, hasActiveScroll, moveToBottom, index == mChatListItems.Count - 1);
            var shouldMaintainBottomAnchor = ChatScrollUpdatePolicy.ShouldMaintainBottomAnchor(
                shouldFollow, hasActiveScroll, index == mChatListItems.Count - 1);

            if (!wasPresent || previousCount != mChatListItems.Count || index < 0)
            {
                mChatScrollerView.RefreshAllShownItem();
            }
            else
            {
                RefreshOrDeferUpdatedItem(index,
                    forceImmediate: !UseStablePresentation && shouldScrollToBottom,
                    maintainBottomAnchor: shouldMaintainBottomAnchor);
            }

            if (shouldScrollToBottom && mChatListItems.Count > 0)
            {
                RequestScrollToBottomNextFrame();
            }
        }

        /// <summary>
        /// One sequence counter runs across messages and then tool entries, so every row gets a
        /// unique, increasing Sequence in source order. Anchors are built while the list still
        /// holds only message rows. A tool entry tied to a request is left out until an assistant
        /// row with that request ID exists.
        /// </summary>
        private void RebuildDisplayItemsFromSources()
        {
            mChatListItems.Clear();
            mIndexByItemId.Clear();
            var sequence = 0;
            if (mChatStore != null)
            {
                var messages = mChatStore.GetMessages(mDisplayConversationKey);
                for (var i = 0; i < messages.Count; i++)
                {
                    AddDisplayMessages(messages[i], ref sequence);
                }
            }

            var assistantRequestAnchors = BuildAssistantRequestAnchors();
            if (mToolEntryModel != null)
            {
                var entries = mToolEntryModel.GetEntries(mDisplayConversationKey);
                for (var i = 0; i < entries.Length; i++)
                {
                    var entry = entries[i];
                    if (ShouldDisplayToolEntry(entry, assistantRequestAnchors))
                    {
                        AddDisplayItem(ChatListItemData.FromConfirm(entry, sequence++));
                    }
                }
            }

            SortDisplayItems(assistantRequestAnchors);
            RebuildDisplayIndex();
        }

        /// <summary>
        /// An assistant message with segments becomes one row per segment that has text. If no
        /// segment has text, it falls back to a single row for the whole message, as every other
        /// message gets.
        /// </summary>
        private void AddDisplayMessages(ChatMessageData msg, ref int sequence)
        {
            if (msg == null)
            {
                return;
            }

            if (msg.Role == ChatRole.Assistant
                && msg.Segments != null
                && msg.Segments.Count > 0)
            {
                var addedSegment = false;
                for (var i = 0; i < msg.Segments.Count; i++)
                {
                    var segment = msg.Segments[i];
                    if (segment == null || string.IsNullOrEmpty(segment.Text))
                    {
                        continue;
                    }

                    AddDisplayItem(ChatListItemData.FromText(
                        CreateSegmentDisplayMessage(msg, segment),
                        sequence++));
                    addedSegment = true;
                }

                if (addedSegment)
                {
                    return;
                }
            }

            AddDisplayItem(ChatListItemData.FromText(msg, sequence++));
        }

        private void AddDisplayItem(ChatListItemData item)
        {
            if (item == null)
            {
                return;
            }

            mChatListItems.Add(item);
        }

        /// <summary>
        /// For each normalized request ID, records the ticks and sequence of that request's
        /// assistant row with the highest Sequence. On equal sequences the later row wins because
        /// of &gt;=.
        /// </summary>
        private Dictionary<string, AssistantRequestAnchor> BuildAssistantRequestAnchors()
        {
            var result = new Dictionary<string, AssistantRequestAnchor>();
            for (var index = 0; index < mChatListItems.Count; index++)
            {
                var item = mChatListItems[index];
                var message = item?.Message;
                var requestId = NormalizeRequestId(message?.RequestId);
                if (message == null || message.Role != ChatRole.Assistant || string.IsNullOrEmpty(requestId))
                {
                    continue;
                }

                if (!result.TryGetValue(requestId, out var anchor))
                {
                    result[requestId] = new AssistantRequestAnchor
                    {
                        CreatedAtTicks = item.CreatedAtTicks,
                        Sequence = item.Sequence,
                    };
                    continue;
                }

                // 一次请求的多个文本 segment 获得连续 Sequence；取最大值表示
                // assistant 气泡结束、其工具卡可以插入的最后位置。
                if (item.Sequence >= anchor.Sequence)
                {
                    // AssistantRequestAnchor is a class, so changing the instance returned by
                    // TryGetValue updates the dictionary's entry.
                    anchor.CreatedAtTicks = item.CreatedAtTicks;
                    anchor.Sequence = item.Sequence;
                }
            }

            return result;
        }

        private static bool ShouldDisplayToolEntry(
            ChatConfirmEntryData entry,
            Dictionary<string, AssistantRequestAnchor> assistantRequestAnchors)
        {
            var requestId = NormalizeRequestId(entry?.SourceRequestId);
            return string.IsNullOrEmpty(requestId)
                || (assistantRequestAnchors != null && assistantRequestAnchors.ContainsKey(requestId));
        }

        /// <summary>
        /// Orders rows by creation ticks, then Sequence, then AfterAnchor, then the row's own
        /// Sequence. Example: reply segments with sequences 4 and 5 at time T, plus a card with
        /// sequence 9 for that request. The card's key becomes (T, 5, 1), so it sorts right after
        /// segment 5 (T, 5, 0) and before anything later. The last tiebreak compares unique
        /// sequences, which makes the otherwise unstable List.Sort give the same order every time.
        /// </summary>
        private void SortDisplayItems(Dictionary<string, AssistantRequestAnchor> assistantRequestAnchors)
        {
            mChatListItems.Sort((left, right) =>
            {
                if (ReferenceEquals(left, right))
                {
                    return 0;
                }
                if (left == null)
                {
                    return -1;
                }
                if (right == null)
                {
                    return 1;
                }

                var leftKey = BuildDisplaySortKey(left, assistantRequestAnchors);
                var rightKey = BuildDisplaySortKey(right, assistantRequestAnchors);
                var createdAtComparison = leftKey.CreatedAtTicks.CompareTo(rightKey.CreatedAtTicks);
                if (createdAtComparison != 0)
                {
                    return createdAtComparison;
                }

                var sequenceComparison = leftKey.Sequence.CompareTo(rightKey.Sequence);
                if (sequenceComparison != 0)
                {
                    return sequenceComparison;
                }

                var anchorComparison = leftKey.AfterAnchor.CompareTo(rightKey.AfterAnchor);
                return anchorComparison != 0
                    ? anchorComparison
                    : left.Sequence.CompareTo(right.Sequence);
            });
        }

        /// <summary>
        /// Only a confirm row whose request has an anchor borrows that anchor's ticks and sequence,
        /// with AfterAnchor 1. Every other row, including confirm rows without a request, keeps its
        /// own values.
        /// </summary>
        private static DisplaySortKey BuildDisplaySortKey(
            ChatListItemData item,
            Dictionary<string, AssistantRequestAnchor> assistantRequestAnchors)
        {
            if (item != null && item.Kind == ChatListItemKind.Confirm)
            {
                var requestId = NormalizeRequestId(item.Confirm?.SourceRequestId);
                if (!string.IsNullOrEmpty(requestId)
                    && assistantRequestAnchors != null
                    && assistantRequestAnchors.TryGetValue(requestId, out var anchor))
                {
                    return new DisplaySortKey
                    {
                        CreatedAtTicks = anchor.CreatedAtTicks,
                        Sequence = anchor.Sequence,
                        AfterAnchor = 1,
                    };
                }
            }

            return new DisplaySortKey
            {
                CreatedAtTicks = item != null ? item.CreatedAtTicks : 0L,
                Sequence = item != null ? item.Sequence : 0,
                AfterAnchor = 0,
            };
        }

        /// <summary>
        /// Blank or null becomes empty; anything else is trimmed, so " r1 " and "r1" match.
        /// </summary>
        private static string NormalizeRequestId(string requestId)
        {
            return string.IsNullOrWhiteSpace(requestId) ? string.Empty : requestId.Trim();
        }

        /// <summary>
        /// Example: "m7:segment:0" at index 3 and "m7:segment:1" at index 4 map "m7" to 4, because
        /// the later write wins. A LocalId that starts with ":segment:" has no source part and
        /// registers only itself.
        /// </summary>
        private void RebuildDisplayIndex()
        {
            mIndexByItemId.Clear();
            for (var i = 0; i < mChatListItems.Count; i++)
            {
                var item = mChatListItems[i];
                if (item == null || string.IsNullOrEmpty(item.ItemId))
                {
                    continue;
                }

                mIndexByItemId[item.ItemId] = i;
                if (item.Kind == ChatListItemKind.Text
                    && item.Message != null
                    && !string.IsNullOrEmpty(item.Message.LocalId)
                    && item.Message.LocalId.Contains(":segment:"))
                {
                    var sourceIdEnd = item.Message.LocalId.IndexOf(":segment:", StringComparison.Ordinal);
                    if (sourceIdEnd > 0)
                    {
                        var sourceLocalId = item.Message.LocalId.Substring(0, sourceIdEnd);
                        mIndexByItemId[sourceLocalId] = i;
                    }
                }
            }
        }

        /// <summary>
        /// The synthetic message carries the source's identity fields and the segment's text, audio
        /// and state. Emotion falls back to the source when the segment has none, and Sticker is
        /// always empty. It keeps the source's CreatedAtTicks, so all segments tie on time and sort
        /// by Sequence.
        /// </summary>
        private static ChatMessageData CreateSegmentDisplayMessage(ChatMessageData source, ChatMessageSegmentData segment)
        {
            return new ChatMessageData
            {
                LocalId = BuildSegmentDisplayLocalId(source.LocalId, segment.SegmentIndex),
                RequestId = source.RequestId,
                SkillId = source.SkillId,
                ConversationKey = source.ConversationKey,
                SessionId = source.SessionId,
                Scope = source.Scope,
                Role = source.Role,
                Text = segment.Text ?? string.Empty,
                Emotion = string.IsNullOrEmpty(segment.Emotion) ? source.Emotion : segment.Emotion,
                Sticker = string.Empty,
                HasAudio = segment.HasAudio,
                State = segment.State,
                CreatedAtTicks = source.CreatedAtTicks,
            };
        }

        private static string BuildSegmentDisplayLocalId(string sourceLocalId, int segmentIndex)
        {
            return (sourceLocalId ?? string.Empty) + ":segment:" + segmentIndex;
        }

        /// <summary>
        /// Returns the index of the last row whose LocalId starts with the source ID plus
        /// ":segment:". If there is none, it returns the direct ID mapping, or -1 when both are
        /// missing.
        /// </summary>
        private int ResolveLastDisplayIndex(string sourceLocalId)
        {
            if (string.IsNullOrEmpty(sourceLocalId))
            {
                return -1;
            }

            var result = -1;
            if (mIndexByItemId.TryGetValue(sourceLocalId, out var baseIndex))
            {
                result = baseIndex;
            }

            var prefix = sourceLocalId + ":segment:";
            for (var i = 0; i < mChatListItems.Count; i++)
            {
                var message = mChatListItems[i]?.Message;
                if (message != null
                    && !string.IsNullOrEmpty(message.LocalId)
                    && message.LocalId.StartsWith(prefix, StringComparison.Ordinal))
                {
                    result = i;
                }
            }

            return result;
        }

        /// <summary>
        /// An explicit key is normalized. Otherwise the key comes from the skill ID, falling back
        /// to the scope's key. A null message resolves to "normal".
        /// </summary>
        private static string ResolveMessageConversationKey(ChatMessageData msg)
        {
            if (msg == null)
            {
                return "normal";
            }
            if (!string.IsNullOrWhiteSpace(msg.ConversationKey))
            {
                return ChatConversationKeys.Normalize(msg.ConversationKey);
            }
            return ChatConversationKeys.FromSkillOrFallback(msg.SkillId, ChatConversationKeys.ForScope(msg.Scope));
        }

        /// <summary>
        /// A missing scroller, an empty list or a non-vertical ScrollRect count as near the bottom,
        /// so early content still triggers following.
        /// </summary>
        private bool IsNearBottom()
        {
            if (mChatScrollerView == null || mChatListItems.Count <= 0)
            {
                return true;
            }

            var scrollRect = mChatScrollerView.ScrollRect;
            if (scrollRect == null || !scrollRect.vertical)
            {
                return true;
            }

            // The first AI message can arrive before Unity has applied the chat page
            // layout to LoopListView2. Keep the normal path on its original contract.
            if (!UseStablePresentation && mChatListItems.Count == 1)
            {
                return true;
            }

            var content = mChatScrollerView.ContainerTrans;
            var contentHeight = content != null ? content.rect.height : 0f;
            var viewportHeight = mChatScrollerView.ViewPortHeight;
            return ChatScrollUpdatePolicy.IsNearBottom(
                scrollRect.verticalNormalizedPosition,
                contentHeight,
                viewportHeight,
                GetBottomThreshold(contentHeight, viewportHeight));
        }

        /// <summary>
        /// Drops presentations whose rows disappeared. A presentation is created only for a row
        /// that was not in previousIds and is streaming, or completed when animateInstantReplies is
        /// set. Every existing presentation then gets the row's current text, and is marked
        /// complete once the state is no longer Streaming. Active IDs are rebuilt in display order
        /// at the end.
        /// </summary>
        private void UpdateStreamingTargets(HashSet<string> previousIds, bool animateInstantReplies = false)
        {
            if (!UseStablePresentation)
            {
                return;
            }

            var removed = new List<string>();
            foreach (var presentationId in mStreamingPresentations.Keys)
            {
                if (!mIndexByItemId.ContainsKey(presentationId))
                {
                    removed.Add(presentationId);
                }
            }
            foreach (var presentationId in removed)
            {
                mStreamingPresentations.Remove(presentationId);
            }

            var now = Time.unscaledTime;
            foreach (var item in mChatListItems)
            {
                var msg = item.Message;
                if (msg == null || msg.Role != ChatRole.Assistant)
                {
                    continue;
                }
                if (!mStreamingPresentations.TryGetValue(item.ItemId, out var presentation))
                {
                    var animateReply = !previousIds.Contains(item.ItemId)
                        && (msg.State == ChatMessageState.Streaming
                            || (animateInstantReplies && msg.State == ChatMessageState.Completed));
                    if (!animateReply)
                    {
                        continue;
                    }

                    // Without a RequestId, the item ID up to ":segment:" becomes the key. Segments
                    // of one message therefore still share a ready time and block each other in
                    // AdvanceStreamingPresentation.
                    var requestKey = msg.RequestId;
                    if (string.IsNullOrEmpty(requestKey))
                    {
                        var segmentStart = item.ItemId.IndexOf(":segment:", StringComparison.Ordinal);
                        requestKey = segmentStart >= 0 ? item.ItemId.Substring(0, segmentStart) : item.ItemId;
                    }
                    // Only the first row of a request computes the ready time. If no user row has
                    // the same RequestId, the reveal may start at once.
                    if (!mReplyReadyTimes.TryGetValue(requestKey, out var readyAt))
                    {
                        readyAt = now;
                        if (!string.IsNullOrEmpty(msg.RequestId))
                        {
                            foreach (var requestItem in mChatListItems)
                            {
                                if (requestItem.Message != null && requestItem.Message.Role == ChatRole.User
                                    && requestItem.Message.RequestId == msg.RequestId)
                                {
                                    readyAt = CalculateReplyReadyAt(requestKey, requestItem.Message.CreatedAtTicks, now, DateTime.UtcNow.Ticks);
                                    break;
                                }
                            }
                        }
                        mReplyReadyTimes.Add(requestKey, readyAt);
                    }
                    presentation = new StreamingPresentation(readyAt) { RequestKey = requestKey };
                    mStreamingPresentations.Add(item.ItemId, presentation);
                }
                presentation.SetTarget(msg.Text, msg.State != ChatMessageState.Streaming, now);
            }
            mActiveStreamingIds.Clear();
            foreach (var item in mChatListItems)
            {
                if (mStreamingPresentations.ContainsKey(item.ItemId))
                {
                    mActiveStreamingIds.Add(item.ItemId);
                }
            }
        }

        /// <summary>
        /// The delay is 0.15 to 0.30 seconds, chosen per key by a 32-bit FNV-1a hash modulo 151, in
        /// milliseconds. Time already passed since the user row's CreatedAtTicks, treated as UTC
        /// ticks, is subtracted. Example: a remainder of 100 gives 0.25 seconds; with 0.10 seconds
        /// elapsed, the reveal waits 0.15 seconds more. Missing or future send times start
        /// immediately.
        /// </summary>
        private static float CalculateReplyReadyAt(string requestKey, long sentAtTicks, float now, long utcNowTicks)
        {
            if (sentAtTicks <= 0 || sentAtTicks > utcNowTicks)
            {
                return now;
            }
            uint hash = 2166136261u;
            foreach (var ch in requestKey)
            {
                hash = unchecked((hash ^ ch) * 16777619u);
            }
            var delay = 0.15f + (hash % 151u) * 0.001f;
            var elapsed = (utcNowTicks - sentAtTicks) / (double)TimeSpan.TicksPerSecond;
            return now + Mathf.Max(0f, delay - (float)elapsed);
        }

        private string GetPresentedText(ChatListItemData item)
        {
            return UseStablePresentation
                && mStreamingPresentations.TryGetValue(item.ItemId, out var presentation)
                    ? presentation.Visible
                    : null;
        }

        /// <summary>
        /// Does nothing while the user scrolls. Rows are walked in display order, and once a
        /// request still has hidden text, its later rows wait, so segments reveal one after
        /// another. Other requests advance in the same frame. A row that has shown everything but
        /// is not complete stays active without blocking. Rows that are completed and fully shown
        /// are removed afterwards.
        /// </summary>
        private void AdvanceStreamingPresentation()
        {
            if (!UseStablePresentation || mStreamingPresentations.Count == 0
                || IsUserControllingScroll())
            {
                return;
            }

            var followBottom = IsNearBottom() && !HasSelectedMessageText();
            var changed = false;
            mBlockedStreamingRequests.Clear();
            mFinishedStreamingIds.Clear();
            foreach (var itemId in mActiveStreamingIds)
            {
                if (!mStreamingPresentations.TryGetValue(itemId, out var presentation)
                    || mBlockedStreamingRequests.Contains(presentation.RequestKey))
                {
                    continue;
                }
                if (presentation.Advance(Time.unscaledDeltaTime, Time.unscaledTime)
                    && mIndexByItemId.TryGetValue(itemId, out var index))
                {
                    RefreshVisibleItem(index);
                    changed = true;
                }
                if (presentation.HasPending)
                {
                    // Keep one request ordered, but do not starve later requests.
                    mBlockedStreamingRequests.Add(presentation.RequestKey);
                }
                else if (presentation.Completed)
                {
                    mFinishedStreamingIds.Add(itemId);
                }
            }
            foreach (var itemId in mFinishedStreamingIds)
            {
                mStreamingPresentations.Remove(itemId);
                mActiveStreamingIds.Remove(itemId);
            }

            if (changed && followBottom)
            {
                KeepScrollAtBottom();
            }
        }

        /// <summary>
        /// Example in stable mode: content 2000 and viewport 800 give 48 / 1200 = 0.04. When
        /// content is no taller than the viewport, the divisor clamps to 1, giving 48, so the view
        /// always counts as near the bottom.
        /// </summary>
        private float GetBottomThreshold(float contentHeight, float viewportHeight)
        {
            return UseStablePresentation
                ? 48f / Mathf.Max(1f, contentHeight - viewportHeight)
                : AutoScrollBottomThreshold;
        }

        /// <summary>
        /// Only rows currently shown are touched. In stable mode, a text row is rebound in place,
        /// and the list hears about a size change only when its height differs after binding.
        /// Confirm rows, and all rows outside stable mode, go through the list's own item refresh.
        /// </summary>
        private void RefreshVisibleItem(int index)
        {
            var item = mChatScrollerView.GetShownItemByItemIndex(index);
            if (item == null)
            {
                return;
            }

            var data = mChatListItems[index];
            var chatItem = item.GetComponent<ChatBubbleItem>();
            if (UseStablePresentation && data.Message != null && chatItem != null)
            {
                BindBubbleStyle?.Invoke(chatItem, data.Message);
                var previousHeight = item.CachedRectTransform.rect.height;
                chatItem.SetItemData(data.Message, index, GetPresentedText(data));
                if (!Mathf.Approximately(previousHeight, item.CachedRectTransform.rect.height))
                {
                    mChatScrollerView.OnItemSizeChanged(index);
                }
                return;
            }
            mChatScrollerView.RefreshItemByItemIndex(index);
        }

        /// <summary>
        /// True only while a focused ChatBubbleTextSelection inside this list has a non-empty range
        /// (anchor differs from focus). Auto-scrolling checks this so it does not move text the
        /// user is selecting.
        /// </summary>
        private bool HasSelectedMessageText()
        {
            var selected = EventSystem.current != null
                ? EventSystem.current.currentSelectedGameObject
                : null;
            if (selected == null
                || mChatScrollerView == null
                || !selected.transform.IsChildOf(mChatScrollerView.transform))
            {
                return false;
            }

            var selection = selected.GetComponent<ChatBubbleTextSelection>();
            return selection != null
                && selection.isFocused
                && selection.selectionStringAnchorPosition != selection.selectionStringFocusPosition;
        }

        /// <summary>
        /// Combines this controller's drag flag, the list's own drag flag and the vertical
        /// velocity, so inertia after a drag can still count as user control.
        /// </summary>
        private bool IsUserControllingScroll()
        {
            if (mChatScrollerView == null)
            {
                return false;
            }

            var draggingInertia = mChatScrollerView.ScrollRect != null
                ? mChatScrollerView.ScrollRect.velocity.y
                : 0f;
            return ChatScrollUpdatePolicy.IsUserScrollActive(mIsChatListDragging || mChatScrollerView.IsDraging, draggingInertia);
        }

        /// <summary>
        /// While the user scrolls, the row is only queued. Outside stable mode, a refresh within
        /// 0.08 seconds of the last one is also queued unless forced. Example: a refresh at 10.00
        /// sets the next allowed time to 10.08, so an update at 10.03 waits for Update to flush it.
        /// </summary>
        private void RefreshOrDeferUpdatedItem(int index, bool forceImmediate, bool maintainBottomAnchor)
        {
            if (IsUserControllingScroll())
            {
                mDeferredRefreshItemIds.Add(mChatListItems[index].ItemId);
                return;
            }

            if (!UseStablePresentation && !forceImmediate
                && Time.unscaledTime < mNextAllowedStreamingRefreshTime)
            {
                mDeferredRefreshItemIds.Add(mChatListItems[index].ItemId);
                return;
            }

            mDeferredRefreshItemIds.Remove(mChatListItems[index].ItemId);
            RefreshVisibleItem(index);
            mNextAllowedStreamingRefreshTime = Time.unscaledTime + StreamingItemRefreshIntervalSeconds;

            if (maintainBottomAnchor)
            {
                KeepScrollAtBottom();
            }
        }

        /// <summary>
        /// Uses the same scroll and throttle checks as RefreshOrDeferUpdatedItem. Queued IDs are
        /// resolved to current indices and refreshed top to bottom. Stable mode then re-pins the
        /// bottom if the view was near it.
        /// </summary>
        private void FlushDeferredItemRefresh(bool forceImmediate)
        {
            if (mDeferredRefreshItemIds.Count <= 0 || mChatScrollerView == null)
            {
                return;
            }

            if (IsUserControllingScroll())
            {
                return;
            }

            if (!UseStablePresentation && !forceImmediate
                && Time.unscaledTime < mNextAllowedStreamingRefreshTime)
            {
                return;
            }

            // Measured before the refreshes, so rows growing taller do not take the view out of
            // the near-bottom range.
            var shouldFollow = UseStablePresentation && IsNearBottom();
            var deferredIndices = new List<int>();
            foreach (var itemId in mDeferredRefreshItemIds)
            {
                if (mIndexByItemId.TryGetValue(itemId, out var index))
                {
                    deferredIndices.Add(index);
                }
            }

            deferredIndices.Sort();
            mDeferredRefreshItemIds.Clear();
            for (var i = 0; i < deferredIndices.Count; i++)
            {
                var index = deferredIndices[i];
                if (index >= 0 && index < mChatListItems.Count)
                {
                    RefreshVisibleItem(index);
                }
            }

            if (shouldFollow)
            {
                KeepScrollAtBottom();
            }
            mNextAllowedStreamingRefreshTime = Time.unscaledTime + StreamingItemRefreshIntervalSeconds;
        }

        /// <summary>
        /// Only one scroll coroutine is pending at a time; further requests are ignored until it
        /// finishes or is cancelled.
        /// </summary>
        private void RequestScrollToBottomNextFrame()
        {
            if (!mHost.IsChatPageActiveAndEnabled || mChatListItems.Count <= 0 || IsUserControllingScroll() || HasSelectedMessageText())
            {
                return;
            }

            if (mPendingScrollToBottomCoroutine != null)
            {
                return;
            }

            mPendingScrollToBottomCoroutine = mHost.StartChatPageCoroutine(ScrollToBottomNextFrame());
        }

        /// <summary>
        /// Waits one frame, then checks the same conditions again. It flushes queued rows and
        /// resyncs the count before moving. Stable mode jumps to the last row only when that row is
        /// not already shown, and otherwise just pins the bottom. The handle is cleared even when
        /// the move is skipped.
        /// </summary>
        private IEnumerator ScrollToBottomNextFrame()
        {
            yield return null;

            if (mChatScrollerView != null && mChatListItems.Count > 0 && !IsUserControllingScroll() && !HasSelectedMessageText())
            {
                FlushDeferredItemRefresh(forceImmediate: true);
                mChatScrollerView.SetListItemCount(mChatListItems.Count, false);
                if (!UseStablePresentation || mChatScrollerView.GetShownItemByItemIndex(mChatListItems.Count - 1) == null)
                {
                    mChatScrollerView.MovePanelToItemIndex(mChatListItems.Count - 1, 0f);
                }
                KeepScrollAtBottom();
            }

            mPendingScrollToBottomCoroutine = null;
        }

        /// <summary>
        /// Stops inertia before setting the normalized position to 0, the bottom of a vertical
        /// ScrollRect, so leftover velocity cannot drift the view away again.
        /// </summary>
        private void KeepScrollAtBottom()
        {
            if (mChatScrollerView == null || IsUserControllingScroll() || HasSelectedMessageText())
            {
                return;
            }

            var scrollRect = mChatScrollerView.ScrollRect;
            if (scrollRect == null || !scrollRect.vertical)
            {
                return;
            }

            scrollRect.StopMovement();
            scrollRect.velocity = Vector2.zero;
            scrollRect.verticalNormalizedPosition = 0f;
        }

        private void CancelPendingScrollToBottom()
        {
            if (mPendingScrollToBottomCoroutine == null)
            {
                return;
            }

            mHost.StopChatPageCoroutine(mPendingScrollToBottomCoroutine);
            mPendingScrollToBottomCoroutine = null;
        }

        /// <summary>
        /// The flag prevents double subscription to the list's drag actions and lets Dispose remove
        /// exactly what was added.
        /// </summary>
        private void RegisterChatListDragCallbacks()
        {
            if (mChatScrollerView == null || mChatListDragCallbackRegistered)
            {
                return;
            }

            mChatScrollerView.mOnBeginDragAction += OnChatListBeginDrag;
            mChatScrollerView.mOnEndDragAction += OnChatListEndDrag;
            mChatListDragCallbackRegistered = true;
        }

        /// <summary>
        /// Budget notices show a 5-second toast, using the notice's own message or a localized
        /// fallback, and only while the page is active.
        /// </summary>
        private void RegisterToolEntryEvents()
        {
            UnregisterToolEntryEvents();
            IArchitecture architecture = GameApp.Interface;
            mCreditsBudgetUnregister = architecture.RegisterEvent<CreditsBudgetNoticeEvent>(notice =>
            {
                if (mHost.IsChatPageActiveAndEnabled
                    && notice.NoticeCode == "OUTPUT_BUDGET_REDUCED")
                {
                    architecture.GetSystem<HintTopToastSystem>().Show(
                        string.IsNullOrEmpty(notice.Message) ? LanKit.GetLan("chat.lowPoints") : notice.Message,
                        5f);
                }
            });
            mToolEntryAddedUnregister = architecture.RegisterEvent<ChatToolEntryAddedEvent>(OnToolEntryAdded);
            mToolEntryUpdatedUnregister = architecture.RegisterEvent<ChatToolEntryUpdatedEvent>(OnToolEntryUpdated);
            mToolEntryRemovedUnregister = architecture.RegisterEvent<ChatToolEntryRemovedEvent>(OnToolEntryRemoved);
            mToolEntriesResetUnregister = architecture.RegisterEvent<ChatToolEntriesResetEvent>(OnToolEntriesReset);
            mToolEntryOpenRequestedUnregister = architecture.RegisterEvent<ChatToolEntryOpenRequestedEvent>(OnToolEntryOpenRequested);
        }

        private void UnregisterToolEntryEvents()
        {
            mCreditsBudgetUnregister?.UnRegister();
            mCreditsBudgetUnregister = null;
            mToolEntryAddedUnregister?.UnRegister();
            mToolEntryUpdatedUnregister?.UnRegister();
            mToolEntryRemovedUnregister?.UnRegister();
            mToolEntriesResetUnregister?.UnRegister();
            mToolEntryOpenRequestedUnregister?.UnRegister();
            mToolEntryAddedUnregister = null;
            mToolEntryUpdatedUnregister = null;
            mToolEntryRemovedUnregister = null;
            mToolEntriesResetUnregister = null;
            mToolEntryOpenRequestedUnregister = null;
        }

        /// <summary>
        /// Blank IDs are ignored. If the tool-entry system is not registered, the call does
        /// nothing.
        /// </summary>
        private static void UpdateToolEntryStatus(string entryId, string status)
        {
            if (string.IsNullOrWhiteSpace(entryId))
            {
                return;
            }

            GameApp.Interface.GetSystem<ChatToolEntrySystem>()?.UpdateStatus(entryId, status);
        }

        /// <summary>
        /// Polls the tool-entry system at most once per second of unscaled time.
        /// </summary>
        private void RefreshExpiredToolEntriesIfNeeded()
        {
            if (Time.unscaledTime < mNextToolEntryExpirationCheckTime)
            {
                return;
            }

            mNextToolEntryExpirationCheckTime = Time.unscaledTime + ToolEntryExpirationCheckIntervalSeconds;
            GameApp.Interface.GetSystem<ChatToolEntrySystem>()?.RefreshExpiredMemoChangeConfirmations();
        }

        /// <summary>
        /// Code 410 marks the entry "expired", and codes 404 or 409 mark it "invalid". Any other
        /// code, or a null error, leaves the status unchanged.
        /// </summary>
        private static void HandleMemoChangePopupError(string entryId, MemoApiError error)
        {
            if (error == null)
            {
                return;
            }

            if (error.Code == 410)
            {
                UpdateToolEntryStatus(entryId, "expired");
                return;
            }
            if (error.Code == 404 || error.Code == 409)
            {
                UpdateToolEntryStatus(entryId, "invalid");
            }
        }

        private void UnregisterChatListDragCallbacks()
        {
            if (mChatScrollerView == null || !mChatListDragCallbackRegistered)
            {
                return;
            }

            mChatScrollerView.mOnBeginDragAction -= OnChatListBeginDrag;
            mChatScrollerView.mOnEndDragAction -= OnChatListEndDrag;
            mChatListDragCallbackRegistered = false;
        }

        /// <summary>
        /// A queued jump to the bottom is cancelled so it cannot run while the user drags.
        /// </summary>
        private void OnChatListBeginDrag()
        {
            mIsChatListDragging = true;
            CancelPendingScrollToBottom();
        }

        /// <summary>
        /// The flush still checks velocity, so rows stay queued while the list coasts, and Update
        /// releases them later.
        /// </summary>
        private void OnChatListEndDrag()
        {
            mIsChatListDragging = false;
            FlushDeferredItemRefresh(forceImmediate: false);
        }

        private void TraceUserListChange(string action, ChatMessageData msg, int index)
        {
        }

        private static string FormatTraceText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            var escaped = text.Replace("\r", "\\r").Replace("\n", "\\n");
            return escaped.Length <= 80 ? escaped : escaped.Substring(0, 80) + "...";
        }

        /// <summary>
        /// Reveals Target as a growing Visible prefix. mCharacters holds the start index of each
        /// text element from StringInfo, so a reveal never cuts a combining sequence or surrogate
        /// pair. mShown counts revealed elements, and mCredit builds up fractional elements between
        /// frames.
        /// </summary>
        private sealed class StreamingPresentation
        {
            public string RequestKey;
            public string Target = string.Empty;
            public string Visible = string.Empty;
            public bool Completed;
            int[] mCharacters = Array.Empty<int>();
            int mShown;
            float mCredit;
            float mSpeed = 30f;
            float mLastArrival;
            float mReadyAt;
            float mPauseUntil;
            int mRevealGroupSize = 1;
            uint mRevealSequence = 1;
            public StreamingPresentation(float readyAt) => mReadyAt = readyAt;
            /// <summary>
            /// Completed is updated on every call, even when the text is unchanged. New text keeps
            /// the same number of revealed elements, clamped if the new text is shorter.
            /// mLastArrival lets Advance hold back the newest few elements while text is still
            /// arriving.
            /// </summary>
            public void SetTarget(string text, bool completed, float now)
            {
                Completed = completed;
                text ??= string.Empty;
                if (text == Target)
                {
                    return;
                }
                Target = text;
                mCharacters = StringInfo.ParseCombiningCharacters(text);
                mShown = Mathf.Min(mShown, mCharacters.Length);
                var visibleLength = mShown < mCharacters.Length ? mCharacters[mShown] : Target.Length;
                Visible = Target.Substring(0, visibleLength);
                mLastArrival = now;
            }
            public void RevealCurrentTarget()
            {
                mShown = mCharacters.Length;
                Visible = Target;
                mCredit = 0f;
            }
            public bool HasPending => mShown < mCharacters.Length;
            /// <summary>
            /// Returns true only when Visible changed. Before the ready time, during a pause, or
            /// with nothing to show, the credit resets so waiting time is not saved up. While
            /// streaming, and within 0.12 seconds of the last arrival, the final 3 elements stay
            /// hidden. Frame time is capped at 0.05 seconds so a long frame does not dump text.
            /// </summary>
            public bool Advance(float deltaTime, float now)
            {
                if (!HasPending || now < mReadyAt || now < mPauseUntil)
                {
                    mCredit = 0f;
                    return false;
                }
                var remaining = mCharacters.Length - mShown;
                var safeRemaining = !Completed && now - mLastArrival < 0.12f ? 3 : 0;
                var available = Mathf.Max(0, remaining - safeRemaining);
                if (available == 0)
                {
                    mCredit = 0f;
                    return false;
                }
                var dt = Mathf.Min(deltaTime, 0.05f);
                var targetSpeed = 30f + 3f * Mathf.Sin(mShown * 0.17f);
                // Base speed is 30 elements per second, varied by up to 3 along the text. A
                // backlog over 72 elements speeds this up to remaining / 1.8, capped at 60; for
                // example, 90 remaining gives 50. mSpeed eases toward the target by at most 24 ×
                // dt per call.
                var speed = remaining > 72 ? Mathf.Min(60f, remaining / 1.8f) : targetSpeed;
                mSpeed = Mathf.MoveTowards(mSpeed, speed, 24f * dt);
                mCredit += mSpeed * dt;

                // A group stops at its first whitespace or punctuation element, which it includes.
                // Example: a group size of 3 facing "a", ",", "b" reveals 2.
                var count = Mathf.Min(available, mRevealGroupSize);
                for (var i = 0; i < count; i++)
                {
                    var ch = Target[mCharacters[mShown + i]];
                    if (char.IsWhiteSpace(ch) || char.IsPunctuation(ch))
                    {
                        // Never bury a closing symbol in the middle of a multi-character group.
                        count = i + 1;
                        break;
                    }
                }
                if (mCredit < count)
                {
                    return false;
                }
                // Any leftover credit above 1 is discarded, so a slow stretch cannot trigger a
                // burst afterwards.
                mCredit = Mathf.Min(1f, mCredit - count);
                for (var i = 0; i < count; i++)
                {
                    var index = mCharacters[mShown++];
                    var pause = GetPunctuationPause(index);
                    if (pause > 0)
                    {
                        // The group ends at the first element that earns a pause. That pause is
                        // halved while more than 72 elements remain.
                        mPauseUntil = now + pause * (remaining > 72 ? 0.5f : 1f);
                        mCredit = 0f;
                        break;
                    }
                }
                var end = mShown < mCharacters.Length ? mCharacters[mShown] : Target.Length;
                Visible = Target.Substring(0, end);
                // A linear congruential step. Its top two bits choose the next group size: 0 gives
                // 1, 3 gives 3, and 1 or 2 give 2.
                mRevealSequence = unchecked(mRevealSequence * 1664525u + 1013904223u);
                var group = mRevealSequence >> 30;
                mRevealGroupSize = group == 0 ? 1 : group == 3 ? 3 : 2;
                return true;
            }
            /// <summary>
            /// No pause is given when the next character is another listed punctuation mark, or
            /// when a dot is followed by a dot, so only the last mark of a run pauses. Commas and
            /// similar marks pause 0.08 seconds, sentence ends 0.18, an ellipsis or a dot after a
            /// dot 0.26. A lone '.' pauses 0.18 only before whitespace or the end and not after a
            /// digit, so "v2. x" has no pause but "done. " does.
            /// </summary>
            private float GetPunctuationPause(int index)
            {
                var ch = Target[index];
                var next = index + 1 < Target.Length ? Target[index + 1] : '\0';
                if ("，、；：。？！!?…".IndexOf(next) >= 0 || (ch == '.' && next == '.'))
                {
                    return 0f;
                }
                if (ch is '，' or '、' or ',' or ';' or '；' or '：')
                {
                    return 0.08f;
                }
                if (ch is '。' or '？' or '！' or '?' or '!')
                {
                    return 0.18f;
                }
                if (ch == '…' || (ch == '.' && index > 0 && Target[index - 1] == '.'))
                {
                    return 0.26f;
                }
                return ch == '.' && (next == '\0' || char.IsWhiteSpace(next))
                    && (index == 0 || !char.IsDigit(Target[index - 1])) ? 0.18f : 0f;
            }
        }

        /// <summary>
        /// A class, not a struct, so BuildAssistantRequestAnchors can update entries in place
        /// through TryGetValue.
        /// </summary>
        private sealed class AssistantRequestAnchor
        {
            public long CreatedAtTicks;
            public int Sequence;
        }

        private struct DisplaySortKey
        {
            public long CreatedAtTicks;
            public int Sequence;
            public int AfterAnchor;
        }
    }
}
