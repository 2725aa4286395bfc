using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using QFramework;
using QFramework.Example;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace QFramework.Example
{
    public class UIPopUpMemoChange : UIPanel, IController
    {
        private const int MaxMemoContentLength = 200;
        private const float PopupWindowPadding = 24f;
        private const float PopupMinimumScale = 0.6f;
        public const string Name = "UIPopUpMemoChange";
        [SerializeField] private RectTransform mMemoViewport;
        [SerializeField] private RectTransform mMemoContent;
        [SerializeField] private ScrollRect mMemoScroll;
        [SerializeField] [Min(1f)] private float mMaxMemoViewportHeight = 900f;
        private UIBackdropBlurHost mBackdropHost;
        private readonly WindowFrameBackgroundState mBackgroundState = new WindowFrameBackgroundState();
        [SerializeField] private ObviTroVisibilityMotion mContentMotion;
        private Coroutine mShowContent;

        private TMP_Text mTmpTitle;
        private TMP_Text mTmpDescription;
        private Button mBtnConfirm;
        private Button mBtnCancel;
        private Button mBtnClose;
        private Image mImgMask;
        private RawImage mImgBlurBackdrop;
        private Image mImgBg;
        private MemoTimeSelector mTimeSelector;
        private MemoItem mMemoItemBefore;
        private MemoItem mMemoItemNew;
        private GameObject mComparePart;
        private IUnRegister mToolEntryUpdatedUnregister;
        private IUnRegister mToolEntryRemovedUnregister;
        private Coroutine mLayoutRefreshCoroutine;
        private bool mRequesting;
        private bool mExpiredCloseHandled;
        private bool mItemEditing;
        private MemoItemData mOriginalMemo;
        private MemoItemEditDraft mEditedDraft;

        private static readonly Color CompareContentChangedColor = new Color32(55, 119, 184, 255);
        private static readonly Color CompareWarningChangedColor = new Color32(197, 132, 42, 255);

        [SerializeField] public RawImage ImgBlurBackdrop;
        [SerializeField] public Image ImgMask;
        [SerializeField] public Image ImgBg;
        [SerializeField] public TextMeshProUGUI TmpTitle;
        [SerializeField] public TextMeshProUGUI TmpDescription;
        [SerializeField] public RectTransform MemoItemBefor;
        [SerializeField] public Image ImgConpareArrow;
        [SerializeField] public RectTransform MemoItemNew;
        [SerializeField] public Button BtnClose;
        [SerializeField] public Button BtnCancel;
        [SerializeField] public Button BtnConfirm;

        private UIPopUpMemoChangeData mPrivateData = null;

        public static UIPopUpMemoChange Open(
            MemoChangeConfirmationData confirmation,
            Action<MemoConfirmationDecisionResponseData> onConfirmed = null,
            Action<MemoConfirmationDecisionResponseData> onCancelled = null,
            Action<MemoApiError> onError = null)
        {
            return UIKit.OpenPanel<UIPopUpMemoChange>(
                new UIPopUpMemoChangeData(confirmation, onConfirmed, onCancelled, onError));
        }

        public static UIPopUpMemoChange Open(
            string confirmationId,
            string payloadJson = "",
            Action<MemoConfirmationDecisionResponseData> onConfirmed = null,
            Action<MemoConfirmationDecisionResponseData> onCancelled = null,
            Action<MemoApiError> onError = null)
        {
            // An explicit id wins over the one inside the payload. If neither is present the id is
            // empty, and the submit paths report it as missing.
            var confirmation = ResolvePendingConfirmation(confirmationId, payloadJson);
            var data = new UIPopUpMemoChangeData
            {
                Confirmation = confirmation,
                ConfirmationId = !string.IsNullOrWhiteSpace(confirmationId)
                    ? confirmationId
                    : confirmation != null ? confirmation.confirmationId : string.Empty,
                PayloadJson = payloadJson ?? string.Empty,
                OnConfirmed = onConfirmed,
                OnCancelled = onCancelled,
                OnError = onError
            };
            return UIKit.OpenPanel<UIPopUpMemoChange>(data);
        }

        public static bool TryOpenFromJson(
            string payloadJson,
            Action<MemoConfirmationDecisionResponseData> onConfirmed = null,
            Action<MemoConfirmationDecisionResponseData> onCancelled = null,
            Action<MemoApiError> onError = null)
        {
            var confirmation = TryParseConfirmation(payloadJson);
            // Nothing opens when the payload cannot be parsed. The caller sees false.
            if (confirmation == null)
            {
                return false;
            }

            Open(confirmation, onConfirmed, onCancelled, onError);
            return true;
        }

        public UIPopUpMemoChangeData Data
        {
            get { return mData; }
        }

        private UIPopUpMemoChangeData mData
        {
            // This getter never returns null. It creates empty data on demand, so the handlers can
            // read mData without null checks.
            get { return mPrivateData ?? (mPrivateData = new UIPopUpMemoChangeData()); }
            set
            {
                // Keep the base panel's data in step with the typed copy.
                mUIData = value;
                mPrivateData = value;
            }
        }

        protected override void OnInit(IUIData uiData = null)
        {
            mData = uiData as UIPopUpMemoChangeData ?? new UIPopUpMemoChangeData();
            ResolveReferences();
            EnsureBackdropHost();
            WindowFrameLayoutUtility.CacheBackgroundNormalLayout(mImgBg, mBackgroundState);
            BindEvents();
        }

        protected override void OnOpen(IUIData uiData = null)
        {
            // The panel instance can be reopened, so all per-proposal state is reset here before
            // any view refresh.
            mData = uiData as UIPopUpMemoChangeData ?? mData ?? new UIPopUpMemoChangeData();
            mRequesting = false;
            mExpiredCloseHandled = false;
            mItemEditing = false;
            mOriginalMemo = null;
            mEditedDraft = null;
            ResolveReferences();
            BindEvents();
            ResolveConfirmationData();
            RegisterToolEntryEvents();
            EnsureBackdropHost();
            ApplySharedWindowScale();
            // Moving to the last sibling draws the popup above other panels and lets the Escape
            // check treat it as topmost.
            transform.SetAsLastSibling();
            RefreshView();
            if (mMemoScroll != null)
            {
                // Start each new proposal scrolled to the top.
                mMemoScroll.verticalNormalizedPosition = 1f;
            }
        }

        protected override void OnShow()
        {
            StopContentPresentation();
            ApplySharedWindowScale();
            transform.SetAsLastSibling();
            EnsureBackdropHost();
            // The content stays hidden while the backdrop is being captured, so it does not end up
            // in the blurred image.
            mContentMotion.HideImmediate();
            mBackdropHost?.BeginBackdrop();
            RefreshView();
            mShowContent = StartCoroutine(ShowContent());
        }

        private IEnumerator ShowContent()
        {
            yield return null;
            while (mBackdropHost.IsPreparingBackdrop || mLayoutRefreshCoroutine != null) yield return null;
            mShowContent = null;
            mContentMotion.ShowWhenReady(ForcePopupLayout);
        }

        private void StopContentPresentation()
        {
            if (mShowContent != null) StopCoroutine(mShowContent);
            mShowContent = null;
            mContentMotion.CancelAndRestore();
        }

        protected override void OnHide()
        {
            StopContentPresentation();
            StopLayoutRefresh();
            mBackdropHost?.StopBackdrop();
        }

        protected override void OnClose()
        {
            mRequesting = false;
            UnbindEvents();
            UnregisterToolEntryEvents();
            UnregisterMaskClick();
            StopLayoutRefresh();
            mBackdropHost?.StopBackdrop();
            // Callbacks are dropped on close, so a server response arriving afterwards reads null
            // and notifies no caller.
            if (mData != null)
            {
                mData.OnConfirmed = null;
                mData.OnCancelled = null;
                mData.OnError = null;
            }
        }

        private void Update()
        {
            if (CloseIfExpired())
            {
                return;
            }

            var input = NativeUIInput.For(this);
            if (input.GetKeyDown(KeyCode.Escape) && CanHandleEscape())
            {
                OnClickCancel();
            }
        }

        private void LateUpdate()
        {
            ApplySharedWindowScale();
        }

        private void ResolveReferences()
        {
            if (mTmpTitle == null)
            {
                mTmpTitle = TmpTitle != null ? TmpTitle : FindChildComponent<TMP_Text>("TmpTitle");
            }

            if (mTmpDescription == null)
            {
                mTmpDescription = TmpDescription != null ? TmpDescription : FindChildComponent<TMP_Text>("TmpDescription");
            }

            if (mBtnConfirm == null)
            {
                mBtnConfirm = BtnConfirm;
            }

            if (mBtnCancel == null)
            {
                mBtnCancel = BtnCancel;
            }

            if (mBtnClose == null)
            {
                mBtnClose = BtnClose;
            }

            if (mImgMask == null)
            {
                mImgMask = ImgMask;
            }

            if (mImgBlurBackdrop == null)
            {
                mImgBlurBackdrop = ImgBlurBackdrop;
            }

            if (mImgBg == null)
            {
                mImgBg = ImgBg;
            }

            if (mTimeSelector == null)
            {
                mTimeSelector = MemoTimeSelectorHost.Ensure(transform);
            }

            if (mComparePart == null)
            {
                var comparePart = FindChildTransform("ComparePart");
                mComparePart = comparePart != null ? comparePart.gameObject : null;
            }

            if (mMemoItemBefore == null)
            {
                mMemoItemBefore = ResolveMemoItem(MemoItemBefor, "MemoItemBefor");
            }

            if (mMemoItemNew == null)
            {
                mMemoItemNew = ResolveMemoItem(MemoItemNew, "MemoItemNew");
            }
        }

        private void BindEvents()
        {
            BindButton(mBtnConfirm, OnClickConfirm);
            BindButton(mBtnCancel, OnClickCancel);
            BindButton(mBtnClose, OnClickClose);
            RegisterMaskClick();
        }

        private void UnbindEvents()
        {
            UnbindButton(mBtnConfirm, OnClickConfirm);
            UnbindButton(mBtnCancel, OnClickCancel);
            UnbindButton(mBtnClose, OnClickClose);
        }

        private void RegisterMaskClick()
        {
            if (mImgMask == null)
            {
                return;
            }

            mImgMask.raycastTarget = true;
            // The listener is assigned, not added, so repeated registration replaces the handler
            // instead of stacking it.
            UIEventListener.Get(mImgMask.gameObject).onClick = OnClickCancel;
        }

        private void UnregisterMaskClick()
        {
            if (mImgMask == null)
            {
                return;
            }

            var listener = mImgMask.GetComponent<UIEventListener>();
            if (listener != null)
            {
                listener.onClick = null;
            }
        }

        private static void BindButton(Button button, UnityEngine.Events.UnityAction action)
        {
            if (button == null)
            {
                return;
            }
            // Remove the listener before adding it, since BindEvents runs in both OnInit and
            // OnOpen. Adding alone would fire the handler twice.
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

        private void ResolveConfirmationData()
        {
            // The payload is parsed only when Open did not already supply a confirmation.
            if (mData.Confirmation == null && !string.IsNullOrWhiteSpace(mData.PayloadJson))
            {
                mData.Confirmation = TryParseConfirmation(mData.PayloadJson);
            }

            if (mData.Confirmation != null)
            {
                // The parsed confirmation's id replaces any id given separately.
                mData.ConfirmationId = mData.Confirmation.confirmationId;
            }
        }

        private void RefreshView()
        {
            var confirmation = mData.Confirmation;
            var hasConfirmation = confirmation != null;
            var expired = hasConfirmation && IsExpired(confirmation);
            var action = confirmation != null ? confirmation.action ?? string.Empty : string.Empty;

            SetText(mTmpTitle, BuildTitle(action, hasConfirmation, expired));
            SetText(mTmpDescription, hasConfirmation ? BuildDescription(action, expired) : global::LanKit.GetLan("memo.changeMissing"));
            SetButtonText(mBtnConfirm, mRequesting ? global::LanKit.GetLan("common.processingShort") : GetConfirmText());
            SetButtonText(mBtnCancel, expired ? global::LanKit.GetLan("common.close") : GetCancelText());
            RefreshActionButtons(hasConfirmation, expired);
            if (mComparePart != null)
            {
                mComparePart.SetActive(hasConfirmation);
            }
            RefreshMemoItems(confirmation);
            RequestLayoutRefresh();
        }

        private void RefreshActionButtons(bool hasConfirmation, bool expired)
        {
            // Confirm and Cancel are locked during an inline edit, but Close stays usable except
            // while a request is running.
            var editActionsLocked = mRequesting || mItemEditing;
            if (mBtnConfirm != null)
            {
                // Confirm also needs a live, unexpired proposal. Cancel turns into Close for an
                // expired one.
                mBtnConfirm.interactable = hasConfirmation && !expired && !editActionsLocked;
            }

            if (mBtnCancel != null)
            {
                mBtnCancel.interactable = !editActionsLocked;
            }

            if (mBtnClose != null)
            {
                mBtnClose.interactable = !mRequesting;
            }
        }

        private string GetConfirmText()
        {
            return !string.IsNullOrWhiteSpace(mData.ConfirmText) ? mData.ConfirmText.Trim() : global::LanKit.GetLan("common.confirm");
        }

        private string GetCancelText()
        {
            return !string.IsNullOrWhiteSpace(mData.CancelText) ? mData.CancelText.Trim() : global::LanKit.GetLan("common.cancel");
        }

        private void OnClickConfirm()
        {
            // Clicks made during the fade-out are ignored, so no second request goes out while the
            // panel is closing.
            if (mContentMotion.IsExiting) return;
            // A blocked or stale click only repaints, which brings the button text and
            // interactable state up to date.
            if (mRequesting || mItemEditing || mData.Confirmation == null || IsExpired(mData.Confirmation))
            {
                RefreshView();
                return;
            }

            // If the user edited a created or updated memo, their version replaces the proposal
            // instead of the plain confirm.
            if (ShouldSubmitEditedReplacement())
            {
                SubmitEditedReplacement(mEditedDraft);
                return;
            }

            SubmitDecision("confirm");
        }
        private void OnClickClose()
        {
            if (mRequesting)
            {
                return;
            }

            CloseWithFade();
        }

        private void CloseWithFade()
        {
            // The check on this guards against a destroyed panel, because callbacks can arrive
            // after destruction. Fading is skipped when the panel is inactive.
            if (this == null || !gameObject.activeInHierarchy) return;
            if (mShowContent != null) StopCoroutine(mShowContent);
            mShowContent = null;
            StopLayoutRefresh();
            mContentMotion.FadeOut(CloseSelf);
        }

        private void OnClickCancel()
        {
            if (mContentMotion.IsExiting) return;
            if (mRequesting || mItemEditing)
            {
                return;
            }

            // Without a live proposal there is nothing to reject on the server, so the panel only
            // closes.
            if (mData.Confirmation == null || IsExpired(mData.Confirmation))
            {
                CloseSelf();
                return;
            }

            SubmitDecision("cancel");
        }

        private void SubmitDecision(string decision)
        {
            var system = this.GetSystem<MemoSystem>();
            if (system == null)
            {
                HandleDecisionError(MemoApiError.LocalError("memo system missing"));
                return;
            }

            var id = mData.Confirmation != null ? mData.Confirmation.confirmationId : mData.ConfirmationId;
            if (string.IsNullOrWhiteSpace(id))
            {
                HandleDecisionError(MemoApiError.BadRequest("confirmationId missing"));
                return;
            }

            // Set the busy flag before the call. Buttons, Escape, the expiry auto-close and edits
            // all consult it until a callback clears it.
            mRequesting = true;
            // Submitting ends any inline edit, so the item handlers and buttons no longer treat an
            // edit as in progress.
            mItemEditing = false;
            RefreshRequestingButtons();
            var request = new MemoConfirmationDecisionRequest
            {
                confirmationId = id,
                decision = decision
            };
            system.SubmitConfirmationDecision(
                request,
                response =>
                {
                    mRequesting = false;
                    // Read the callbacks before CloseWithFade, because the close path clears them
                    // in OnClose.
                    var onConfirmed = mData.OnConfirmed;
                    var onCancelled = mData.OnCancelled;
                    if (string.Equals(decision, "confirm", StringComparison.OrdinalIgnoreCase))
                    {
                        CloseWithFade();
                        onConfirmed?.Invoke(response);
                        ShowToast(global::LanKit.GetLan("memo.changeUpdated"));
                    }
                    else
                    {
                        CloseWithFade();
                        onCancelled?.Invoke(response);
                        ShowToast(global::LanKit.GetLan("memo.changeCancelled"));
                    }
                },
                error =>
                {
                    mRequesting = false;
                    HandleDecisionError(error);
                });
        }

        /// <summary>
        /// The proposal is cancelled on the server first, and the user's edited memo is then
        /// created or updated directly. onCancelled fires even if that second call fails, because
        /// the proposal is already cancelled by then.
        /// </summary>
        private void SubmitEditedReplacement(MemoItemEditDraft draft)
        {
            var system = this.GetSystem<MemoSystem>();
            if (system == null)
            {
                HandleDecisionError(MemoApiError.LocalError("memo system missing"));
                return;
            }

            var id = mData?.Confirmation != null ? mData.Confirmation.confirmationId : mData?.ConfirmationId;
            if (string.IsNullOrWhiteSpace(id))
            {
                HandleDecisionError(MemoApiError.BadRequest("confirmationId missing"));
                return;
            }

            // OnClickConfirm has already ensured that Confirmation is not null and not expired.
            var isUpdate = string.Equals(mData.Confirmation.action, "update", StringComparison.OrdinalIgnoreCase);
            MemoItemData updatedMemo = null;
            if (isUpdate)
            {
                var sourceMemo = MemoDtoMapper.ToData(mData.Confirmation.beforeMemo);
                if (sourceMemo == null || string.IsNullOrWhiteSpace(sourceMemo.Id))
                {
                    HandleDecisionError(MemoApiError.BadRequest(LanKit.GetLan("memo.sourceMissing")));
                    return;
                }

                updatedMemo = draft != null ? draft.ToData() : null;
                if (updatedMemo != null)
                {
                    // The identity, version and creation time come from the server's before-memo,
                    // so the update targets the existing memo at its known version. The draft
                    // supplies only the edited fields.
                    updatedMemo.Id = sourceMemo.Id;
                    updatedMemo.Version = sourceMemo.Version;
                    updatedMemo.CreateTime = sourceMemo.CreateTime;
                    updatedMemo.Content = (draft.Content ?? string.Empty).Trim();
                }
            }

            // Validation runs before mRequesting is set, so an invalid draft sends nothing and
            // leaves the popup editable.
            var content = (draft?.Content ?? string.Empty).Trim();
            var validation = ValidateEditDraft(draft, content);
            if (validation != null)
            {
                ShowToast(validation.Message);
                RefreshView();
                return;
            }

            mRequesting = true;
            mItemEditing = false;
            RefreshRequestingButtons();
            var cancelRequest = new MemoConfirmationDecisionRequest
            {
                confirmationId = id,
                decision = "cancel"
            };
            system.SubmitConfirmationDecision(
                cancelRequest,
                cancelResponse =>
                {
                    var onCancelled = mData.OnCancelled;
                    if (isUpdate)
                    {
                        // ValidateEditDraft rejects a null draft, so updatedMemo is set whenever
                        // this branch runs.
                        system.UpdateRemoteMemo(
                            updatedMemo,
                            updatedMemo.Version,
                            _ =>
                            {
                                mRequesting = false;
                                CloseWithFade();
                                onCancelled?.Invoke(cancelResponse);
                                ShowToast(LanKit.GetLan("memo.updated"));
                            },
                            error =>
                            {
                                mRequesting = false;
                                CloseWithFade();
                                onCancelled?.Invoke(cancelResponse);
                                ShowToast(error != null && !string.IsNullOrWhiteSpace(error.Message)
                                    ? error.Message
                                    : LanKit.GetLan("memo.updateFailed"));
                            });
                        return;
                    }

                    system.CreateRemoteMemo(
                        BuildCreateMemoRequest(draft, content),
                        _ =>
                        {
                            mRequesting = false;
                            CloseWithFade();
                            onCancelled?.Invoke(cancelResponse);
                            ShowToast(LanKit.GetLan("memo.created"));
                        },
                        error =>
                        {
                            mRequesting = false;
                            CloseWithFade();
                            onCancelled?.Invoke(cancelResponse);
                            ShowToast(error != null && !string.IsNullOrWhiteSpace(error.Message)
                                ? error.Message
                                : LanKit.GetLan("memo.createFailed"));
                        },
                        null);
                },
                error =>
                {
                    mRequesting = false;
                    HandleDecisionError(error);
                });
        }

        private void HandleDecisionError(MemoApiError error)
        {
            // The caller is notified before the toast, and the repaint then unlocks the buttons.
            mData.OnError?.Invoke(error);
            var message = error != null && !string.IsNullOrWhiteSpace(error.Message)
                ? error.Message
                : global::LanKit.GetLan("memo.changeFailed");
            ShowToast(message);
            RefreshView();
        }

        private void RefreshRequestingButtons()
        {
            SetButtonText(mBtnConfirm, mRequesting ? global::LanKit.GetLan("common.processingShort") : GetConfirmText());
            SetButtonText(mBtnCancel, GetCancelText());
            RefreshActionButtons(
                mData?.Confirmation != null,
                mData?.Confirmation != null && IsExpired(mData.Confirmation));
        }

        private void EnsureBackdropHost()
        {
            mBackdropHost = UIBackdropBlurHost.Bind(
                gameObject,
                mImgMask,
                mImgBlurBackdrop,
                new Graphic[]
                {
                    mImgBg,
                    mTmpTitle,
                    mTmpDescription,
                    mBtnConfirm != null ? mBtnConfirm.image : null,
                    mBtnCancel != null ? mBtnCancel.image : null,
                    mBtnClose != null ? mBtnClose.image : null
                });
        }

        private void RegisterToolEntryEvents()
        {
            UnregisterToolEntryEvents();
            mToolEntryUpdatedUnregister = this.RegisterEvent<ChatToolEntryUpdatedEvent>(OnChatToolEntryUpdated);
            mToolEntryRemovedUnregister = this.RegisterEvent<ChatToolEntryRemovedEvent>(OnChatToolEntryRemoved);
        }

        private void UnregisterToolEntryEvents()
        {
            mToolEntryUpdatedUnregister?.UnRegister();
            mToolEntryRemovedUnregister?.UnRegister();
            mToolEntryUpdatedUnregister = null;
            mToolEntryRemovedUnregister = null;
        }

        private void OnChatToolEntryUpdated(ChatToolEntryUpdatedEvent evt)
        {
            // Entries are matched against the confirmation id without regard to case.
            if (string.IsNullOrWhiteSpace(evt.EntryId) || !IsCurrentConfirmationEntry(evt.EntryId))
            {
                return;
            }

            var entrySystem = this.GetSystem<ChatToolEntrySystem>();
            var entry = entrySystem != null ? entrySystem.GetEntry(evt.EntryId) : null;
            // Only an "invalid" or "expired" status closes the popup. Any other update is ignored.
            if (entry == null || !IsInvalidatedEntryStatus(entry.Status))
            {
                return;
            }

            mRequesting = false;
            ShowToast(LanKit.GetLan("memo.changeInvalid"));
            CloseSelf();
        }

        private void OnChatToolEntryRemoved(ChatToolEntryRemovedEvent evt)
        {
            if (!string.IsNullOrWhiteSpace(evt.EntryId) && IsCurrentConfirmationEntry(evt.EntryId))
            {
                mRequesting = false;
                CloseSelf();
            }
        }

        private bool IsCurrentConfirmationEntry(string entryId)
        {
            // The parsed confirmation's id takes precedence over the id passed to Open.
            var confirmationId = mData?.Confirmation != null ? mData.Confirmation.confirmationId : mData?.ConfirmationId;
            return !string.IsNullOrWhiteSpace(confirmationId)
                   && string.Equals(entryId, confirmationId, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsInvalidatedEntryStatus(string status)
        {
            return string.Equals(status, "invalid", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(status, "expired", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Expiry is not acted on while a request is in flight, so the server's answer decides the
        /// outcome. mExpiredCloseHandled limits this to one close per open.
        /// </summary>
        private bool CloseIfExpired()
        {
            if (mExpiredCloseHandled || mRequesting || mData?.Confirmation == null || !IsExpired(mData.Confirmation))
            {
                return false;
            }

            mExpiredCloseHandled = true;
            mRequesting = false;

            var confirmationId = mData.Confirmation.confirmationId;
            if (!string.IsNullOrWhiteSpace(confirmationId))
            {
                var entrySystem = this.GetSystem<ChatToolEntrySystem>();
                // Mark the chat entry as expired, so the chat shows the proposal as no longer
                // actionable.
                entrySystem?.UpdateStatus(confirmationId, "expired");
            }

            ShowToast(LanKit.GetLan("memo.changeExpired"));
            CloseSelf();
            return true;
        }

        private void ApplySharedWindowScale()
        {
            if (mImgBg == null || !mBackgroundState.HasNormalLayout)
            {
                return;
            }

            var rootCanvas = GetComponentInParent<Canvas>().rootCanvas;
            var canvasScale = rootCanvas.scaleFactor;
            var scaleMultiplier = 1f;
            var positionOffset = mBackgroundState.NormalAnchoredPos;
            var availableSize = ((RectTransform)transform).rect.size;

            if (NativeUIKitWindow.Contains(this))
            {
                var transport = NativeUIKitWindow.Current.Transport;
                var reference = rootCanvas.GetComponent<CanvasScaler>().referenceResolution;
                var minSize = transport.MinimumRenderSize;
                // Clamp to 0.001 so a zero pixel density cannot cause a division by zero in the
                // scale math.
                var pixelScale = Mathf.Max(0.001f, transport.RenderPixelsPerDip);
                // This is the smallest canvas scale the native window can reach, in dip units. For
                // example, a minimum render size of 800x600 against a 1920x1080 reference gives
                // min(0.417, 0.556) = 0.417 at one pixel per dip.
                var minScale = Mathf.Min(minSize.x / reference.x, minSize.y / reference.y) / pixelScale;
                // Map the current scale from the range minScale..max(1, minScale) onto 0..1, which
                // the next step turns into a 0.6..1 multiplier. For example, with canvasScale 0.7
                // and minScale 0.417, (0.7 - 0.417) / (1 - 0.417) ≈ 0.486, which gives 0.6 + 0.4 *
                // 0.486 ≈ 0.794.
                var referenceScale = Mathf.InverseLerp(minScale, Mathf.Max(1f, minScale), canvasScale / pixelScale);
                scaleMultiplier = transport.IsMaximized
                    ? 1f
                    : Mathf.Lerp(PopupMinimumScale, 1f, referenceScale);
            }
            else if (!WindowFrameLayoutUtility.IsEditorWindowPreview)
            {
                var windowFrameModel = this.GetModel<MainPanelWindowFrameModel>();
                if (windowFrameModel != null && windowFrameModel.HasState)
                {
                    // A frame scale of 0.5 or below maps to the minimum popup scale of 0.6, and a
                    // scale of 1 maps to full size. For example, a frame scale of 0.75 gives 0.5
                    // on the 0..1 range and a multiplier of 0.8.
                    var referenceScale = Mathf.InverseLerp(0.5f, 1f, windowFrameModel.CurrentScale.x);
                    scaleMultiplier = windowFrameModel.IsMaximized
                        ? 1f
                        : Mathf.Lerp(PopupMinimumScale, 1f, referenceScale);
                    // Limit the fit area to the frame's visible size, so the popup stays inside a
                    // shrunken main window and not just inside its own rect.
                    availableSize = Vector2.Min(
                        availableSize,
                        Vector2.Scale(
                            windowFrameModel.CurrentSize,
                            new Vector2(windowFrameModel.CurrentScale.x, windowFrameModel.CurrentScale.y)));
                    // Follow the frame's position so the popup stays centred over the moved
                    // window.
                    positionOffset = mBackgroundState.NormalAnchoredPos + windowFrameModel.CurrentAnchoredPos;
                }
            }

            var parentScale = mImgBg.rectTransform.parent.lossyScale;
            var referenceCanvasScale = rootCanvas.transform.lossyScale;
            // Undo the root canvas scale and any extra scale between the canvas and the
            // background's parent, so the multiplier applies in reference units. For example,
            // canvasScale 2, a parent/root lossy ratio of 1 and a multiplier of 0.8 give a local
            // scale of 0.8 / 2 = 0.4.
            Vector3 popupScale = new Vector3(
                scaleMultiplier / (canvasScale * Mathf.Abs(parentScale.x / referenceCanvasScale.x)),
                scaleMultiplier / (canvasScale * Mathf.Abs(parentScale.y / referenceCanvasScale.y)),
                1f);

            // The panel still participates in parent anchor layout; keep the active popup inside its reduced frame.
            Vector2 normalSize = mImgBg.rectTransform.rect.size;
            // Shrink further, but never grow, so the scaled background fits the available area
            // minus 24 units of padding on each side. Each term is clamped to at least 1 to avoid
            // dividing by zero. For example, an available size of 800x600 and a scaled size of
            // 1000x700 give min(1, 752/1000, 552/700) = 0.752.
            var availableFit = Mathf.Min(
                1f,
                Mathf.Max(1f, availableSize.x - PopupWindowPadding * 2f)
                    / Mathf.Max(1f, normalSize.x * popupScale.x),
                Mathf.Max(1f, availableSize.y - PopupWindowPadding * 2f)
                    / Mathf.Max(1f, normalSize.y * popupScale.y));
            popupScale.x *= availableFit;
            popupScale.y *= availableFit;

            mImgBg.rectTransform.localScale = popupScale;
            mImgBg.rectTransform.anchoredPosition = positionOffset;
        }
        private bool CanHandleEscape()
        {
            if (!gameObject.activeInHierarchy)
            {
                return false;
            }

            var parent = transform.parent;
            // Escape is handled only when no later sibling is active, that is, when this popup is
            // the topmost panel.
            for (int i = transform.GetSiblingIndex() + 1; parent != null && i < parent.childCount; i++)
            {
                if (parent.GetChild(i).gameObject.activeInHierarchy)
                {
                    return false;
                }
            }

            return true;
        }

        private static string BuildTitle(string action, bool hasConfirmation, bool expired)
        {
            if (expired)
            {
                return global::LanKit.GetLan("memo.expiredChange");
            }
            if (!hasConfirmation)
            {
                return global::LanKit.GetLan("memo.change");
            }
            if (string.Equals(action, "create", StringComparison.OrdinalIgnoreCase))
            {
                return global::LanKit.GetLan("memo.confirmAdd");
            }
            if (string.Equals(action, "update", StringComparison.OrdinalIgnoreCase))
            {
                return global::LanKit.GetLan("memo.confirmChange");
            }
            if (string.Equals(action, "delete", StringComparison.OrdinalIgnoreCase))
            {
                return global::LanKit.GetLan("memo.confirmDelete");
            }
            return global::LanKit.GetLan("memo.change");
        }

        private static string BuildDescription(string action, bool expired)
        {
            if (expired)
            {
                return global::LanKit.GetLan("memo.expiredRetry");
            }
            if (string.Equals(action, "create", StringComparison.OrdinalIgnoreCase))
            {
                return global::LanKit.GetLan("memo.addHint");
            }
            if (string.Equals(action, "delete", StringComparison.OrdinalIgnoreCase))
            {
                return global::LanKit.GetLan("memo.deleteHint");
            }
            if (string.Equals(action, "update", StringComparison.OrdinalIgnoreCase))
            {
                return global::LanKit.GetLan("memo.changesHint");
            }
            return global::LanKit.GetLan("memo.changesHint");
        }

        private void RefreshMemoItems(MemoChangeConfirmationData confirmation)
        {
            if (confirmation == null)
            {
                SetGameObjectActive(MemoItemBefor, false);
                SetGameObjectActive(ImgConpareArrow, false);
                SetGameObjectActive(MemoItemNew, false);
                return;
            }

            var action = confirmation.action ?? string.Empty;
            var isUpdate = string.Equals(action, "update", StringComparison.OrdinalIgnoreCase);
            var isCreate = string.Equals(action, "create", StringComparison.OrdinalIgnoreCase);
            var isDelete = string.Equals(action, "delete", StringComparison.OrdinalIgnoreCase);
            if (isUpdate)
            {
                SetGameObjectActive(MemoItemBefor, true);
                SetGameObjectActive(ImgConpareArrow, true);
                SetGameObjectActive(MemoItemNew, true);
                BindReadonlyMemo(mMemoItemBefore, MemoDtoMapper.ToData(confirmation.beforeMemo), 0);
                BindEditableConfirmationMemo(mMemoItemNew, MemoDtoMapper.ToData(confirmation.memo), 1);
                ApplyUpdateHighlight(confirmation.beforeMemo, confirmation.memo);
                return;
            }

            // A delete shows the memo as it is before the change. Other actions show the proposed
            // memo. Each falls back to the other side when its own side is missing.
            var displayMemo = isDelete ? confirmation.beforeMemo ?? confirmation.memo : confirmation.memo ?? confirmation.beforeMemo;
            SetGameObjectActive(MemoItemBefor, false);
            SetGameObjectActive(ImgConpareArrow, false);
            // A create or delete always shows the item, even when it has no memo data.
            SetGameObjectActive(MemoItemNew, isCreate || isDelete || displayMemo != null);
            var displayData = MemoDtoMapper.ToData(displayMemo);
            if (isCreate)
            {
                BindEditableConfirmationMemo(mMemoItemNew, displayData, 0);
            }
            else
            {
                // For read-only actions there is no baseline, so HasDraftChanges returns false and
                // no replacement is submitted.
                mOriginalMemo = null;
                BindReadonlyMemo(mMemoItemNew, displayData, 0);
            }

            mMemoItemNew?.ResetCompareHighlight();
        }

        private static void BindReadonlyMemo(MemoItem memoItem, MemoItemData memoData, int index)
        {
            if (memoItem == null)
            {
                return;
            }

            memoItem.BindReadonly(memoData, index);
            memoItem.ForceDisplayLayout();
        }

        private void BindEditableConfirmationMemo(MemoItem memoItem, MemoItemData memoData, int index)
        {
            if (memoItem == null)
            {
                return;
            }

            // A clone of the unedited memo is the baseline that HasDraftChanges compares against.
            mOriginalMemo = memoData?.Clone();
            // An accepted edit survives view refreshes. The server's Id and Version are kept on
            // the edited copy.
            if (mEditedDraft != null)
            {
                var editedMemo = mEditedDraft.ToData();
                editedMemo.Id = memoData.Id;
                editedMemo.Version = memoData.Version;
                memoData = editedMemo;
            }
            memoItem.BindCreateConfirmationEditable(
                memoData,
                index,
                HandleItemEditConfirmed,
                HandleItemEditingChanged,
                HandleItemEditCanceled,
                CanConfirmItemEdit,
                HandleItemStartTimeClicked,
                HandleItemEndTimeClicked);
            memoItem.ForceDisplayLayout();
        }

        private void HandleItemStartTimeClicked(string memoId, DateTime? selectedDate)
        {
            if (mTimeSelector == null)
            {
                ShowToast(LanKit.GetLan("memo.timeSelectorUnavailable"));
                return;
            }

            mTimeSelector.Show(
                selectedDate,
                selectedTime =>
                {
                    // Choosing a time updates only the draft on the item. The edit still has to be
                    // confirmed.
                    mMemoItemNew?.ApplyDraftStartTime(selectedTime);
                    RequestLayoutRefresh();
                },
                mMemoItemNew?.IsRepeating == true,
                mMemoItemNew?.IsRepeating != true);
        }

        private void HandleItemEndTimeClicked(string memoId, DateTime? selectedDate)
        {
            if (mTimeSelector == null)
            {
                ShowToast(LanKit.GetLan("memo.timeSelectorUnavailable"));
                // The time selector may be missing. The user is told instead of nothing happening.
                return;
            }

            mTimeSelector.Show(
                selectedDate,
                selectedTime =>
                {
                    mMemoItemNew?.ApplyDraftEndTime(selectedTime);
                    RequestLayoutRefresh();
                },
                mMemoItemNew?.IsRepeating == true,
                true);
        }

        private bool CanConfirmItemEdit(string memoId, MemoItemEditDraft draft)
        {
            // Item edits are refused while a decision request is pending.
            if (mRequesting)
            {
                return false;
            }

            var content = draft != null ? draft.Content ?? string.Empty : string.Empty;
            content = content.Trim();

            var error = ValidateEditDraft(draft, content);
            if (error == null)
            {
                return true;
            }

            // A failed check shows its reason and keeps the item in edit mode.
            ShowToast(error.Message);
            return false;
        }

        private void HandleItemEditingChanged(string memoId, bool editing)
        {
            mItemEditing = editing;
            // Confirm stays disabled while the item is being edited.
            RefreshActionButtons(
                mData?.Confirmation != null,
                mData?.Confirmation != null && IsExpired(mData.Confirmation));
            RequestLayoutRefresh();
        }

        private void HandleItemEditCanceled(string memoId)
        {
            mItemEditing = false;
            RefreshActionButtons(
                mData?.Confirmation != null,
                mData?.Confirmation != null && IsExpired(mData.Confirmation));
            // Cancelling an edit keeps any earlier accepted draft.
            RequestLayoutRefresh();
        }

        private void HandleItemEditConfirmed(string memoId, MemoItemEditDraft draft)
        {
            if (mRequesting || draft == null)
            {
                return;
            }

            // The draft is copied, so later typing in the item cannot change the accepted draft.
            mEditedDraft = CloneDraft(draft);
            if (string.Equals(mData.Confirmation.action, "update", StringComparison.OrdinalIgnoreCase))
            {
                ApplyUpdateHighlight(mData.Confirmation.beforeMemo, mData.Confirmation.memo);
            }
            mItemEditing = false;
            RefreshActionButtons(
                mData?.Confirmation != null,
                mData?.Confirmation != null && IsExpired(mData.Confirmation));
            RequestLayoutRefresh();
        }

        private void ApplyUpdateHighlight(MemoItemDto before, MemoItemDto after)
        {
            // After an edit, the highlight compares the before-memo with the user's draft instead
            // of the server's proposal.
            if (mEditedDraft != null)
            {
                after = MemoDtoMapper.ToDto(mEditedDraft.ToData());
            }

            if (mMemoItemNew == null || before == null || after == null)
            {
                return;
            }

            var contentChanged = !string.Equals(
                NormalizeCompareText(before.content),
                NormalizeCompareText(after.content),
                StringComparison.Ordinal);
            var scheduleChanged = !MemoScheduleRules.SameSchedule(
                MemoDtoMapper.ToData(before),
                MemoDtoMapper.ToData(after));
            var reminderChanged = before.remindOffsetMinutes != after.remindOffsetMinutes;
            mMemoItemNew.ApplyCompareHighlight(
                contentChanged,
                scheduleChanged,
                reminderChanged,
                CompareContentChangedColor,
                CompareWarningChangedColor);
        }

        private static MemoApiError ValidateEditDraft(MemoItemEditDraft draft, string content)
        {
            if (draft == null)
            {
                return MemoApiError.BadRequest(LanKit.GetLan("memo.dataEmpty"));
            }

            if (string.IsNullOrWhiteSpace(content))
            {
                return MemoApiError.BadRequest(LanKit.GetLan("memo.emptyContent"));
            }

            // The 200-character limit applies to the trimmed content.
            if (content.Length > MaxMemoContentLength)
            {
                return MemoApiError.BadRequest(LanKit.GetLan("memo.tooLong"));
            }

            var scheduleError = MemoScheduleRules.Validate(
                draft.RepeatType,
                draft.Weekdays,
                draft.StartTime,
                draft.EndTime,
                draft.RemindOffsetMinutes);
            if (scheduleError != null)
            {
                return MemoApiError.BadRequest(scheduleError);
            }

            return null;
        }

        private static MemoCreateRequest BuildCreateMemoRequest(MemoItemEditDraft draft, string content)
        {
            return new MemoCreateRequest
            {
                content = content ?? string.Empty,
                schedule = MemoScheduleRules.ToDto(draft != null ? draft.ToData() : null),
                priority = MemoDtoMapper.ClampPriority(draft != null ? draft.Priority : 2),
                remindOffsetMinutes = MemoDtoMapper.NormalizeRemindOffsetMinutes(
                    draft != null ? draft.RemindOffsetMinutes : null),
                completed = draft != null && draft.Completed
            };
        }

        private bool ShouldSubmitEditedReplacement()
        {
            if (mEditedDraft == null || mData?.Confirmation == null)
            {
                return false;
            }

            var action = mData.Confirmation.action ?? string.Empty;
            // Only create and update proposals are replaced, and only when the draft actually
            // differs. A delete always sends the plain decision.
            return (string.Equals(action, "create", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(action, "update", StringComparison.OrdinalIgnoreCase))
                   && HasDraftChanges(mOriginalMemo, mEditedDraft);
        }

        private static bool HasDraftChanges(MemoItemData original, MemoItemEditDraft draft)
        {
            // Without a baseline or a draft, nothing counts as changed.
            if (original == null || draft == null)
            {
                return false;
            }

            var sameContent = string.Equals(
                (original.Content ?? string.Empty).Trim(),
                (draft.Content ?? string.Empty).Trim(),
                StringComparison.Ordinal);
            var sameSchedule = MemoScheduleRules.SameSchedule(original, draft.ToData());
            // Reminders and priorities are normalised before comparison, so equivalent values do
            // not count as a change.
            var sameReminder = MemoDtoMapper.NormalizeRemindOffsetMinutes(original.RemindOffsetMinutes)
                               == MemoDtoMapper.NormalizeRemindOffsetMinutes(draft.RemindOffsetMinutes);
            var samePriority = MemoDtoMapper.ClampPriority(original.Priority)
                               == MemoDtoMapper.ClampPriority(draft.Priority);
            var sameCompletion = original.IsFinished == draft.Completed;
            return !(sameContent && sameSchedule && sameReminder && samePriority && sameCompletion);
        }

        private static bool NullableDateTimeEquals(DateTime? left, DateTime? right)
        {
            if (!left.HasValue || !right.HasValue)
            {
                return left.HasValue == right.HasValue;
            }

            return left.Value == right.Value;
        }

        private static MemoItemEditDraft CloneDraft(MemoItemEditDraft draft)
        {
            if (draft == null)
            {
                return null;
            }

            return new MemoItemEditDraft
            {
                Content = draft.Content,
                StartTime = draft.StartTime,
                EndTime = draft.EndTime,
                RepeatType = draft.RepeatType,
                Weekdays = draft.Weekdays,
                RemindOffsetMinutes = draft.RemindOffsetMinutes,
                Priority = draft.Priority,
                Completed = draft.Completed,
                ExpectedVersion = draft.ExpectedVersion
            };
        }

        private void RequestLayoutRefresh()
        {
            // A coroutine cannot start on an inactive object. The next OnShow refresh handles
            // layout instead.
            if (!gameObject.activeInHierarchy)
            {
                return;
            }

            // Layout is forced right away and once more on the next frame, after TextMeshPro and
            // layout groups have settled. At most one deferred pass is ever pending.
            ForcePopupLayout();
            if (mLayoutRefreshCoroutine != null)
            {
                return;
            }

            mLayoutRefreshCoroutine = StartCoroutine(RefreshLayoutNextFrame());
        }

        private IEnumerator RefreshLayoutNextFrame()
        {
            yield return null;
            ForcePopupLayout();
            mLayoutRefreshCoroutine = null;
        }

        private void StopLayoutRefresh()
        {
            if (mLayoutRefreshCoroutine == null)
            {
                return;
            }

            StopCoroutine(mLayoutRefreshCoroutine);
            mLayoutRefreshCoroutine = null;
        }

        private void ForcePopupLayout()
        {
            mTmpTitle?.ForceMeshUpdate();
            mTmpDescription?.ForceMeshUpdate();
            ((RectTransform)transform).ForceUpdateRectTransforms();

            var rects = GetComponentsInChildren<RectTransform>(true);
            // GetComponentsInChildren lists parents before their children, so walking backwards
            // rebuilds the inner layouts first. Outer groups then measure the final child sizes.
            for (var i = rects.Length - 1; i >= 0; i--)
            {
                var rect = rects[i];
                if (rect == null
                    || !rect.gameObject.activeInHierarchy
                    || (rect.GetComponent<LayoutGroup>() == null
                        && rect.GetComponent<ContentSizeFitter>() == null))
                {
                    continue;
                }

                LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
            }

            // The viewport height depends on the rebuilt content height, so it must be sized after
            // the layout pass. The scale is reapplied afterwards because the background size has
            // changed.
            RefreshMemoViewport();
            ((RectTransform)transform).ForceUpdateRectTransforms();
            ApplySharedWindowScale();
        }

        private void RefreshMemoViewport()
        {
            if (mMemoViewport == null || mMemoContent == null || mImgBg == null)
            {
                return;
            }

            LayoutRebuilder.ForceRebuildLayoutImmediate(mMemoContent);
            var contentHeight = mMemoContent.rect.height;
            var nonViewportHeight = mImgBg.rectTransform.rect.height - mMemoViewport.rect.height;
            var rootRect = (RectTransform)transform;
            var scale = Mathf.Max(0.01f, Mathf.Abs(mImgBg.rectTransform.localScale.y));
            // Divide by the background's scale to get root space into the background's local units
            // before subtracting the chrome and padding. For example, a root height of 1000, a
            // scale of 0.5, chrome of 400 and padding of 48 leave 2000 - 400 - 48 = 1552 units.
            var availableHeight = rootRect.rect.height / scale - nonViewportHeight - PopupWindowPadding * 2f;
            // The viewport is only as tall as its content, capped by the inspector maximum and by
            // the space that remains. It is never less than 1.
            var viewportHeight = Mathf.Min(contentHeight, mMaxMemoViewportHeight, Mathf.Max(1f, availableHeight));
            mMemoViewport.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, viewportHeight);
            // A 0.5-unit tolerance keeps rounding noise from switching scrolling on when the
            // content exactly fits.
            mMemoScroll.vertical = contentHeight > viewportHeight + 0.5f;
            LayoutRebuilder.ForceRebuildLayoutImmediate(mImgBg.rectTransform);
        }

        private static void AppendMemoDiff(StringBuilder builder, MemoItemDto before, MemoItemDto after)
        {
            if (before == null)
            {
                AppendMemoSummary(builder, LanKit.GetLan("memo.changeTo"), after);
                return;
            }

            if (after == null)
            {
                AppendMemoSummary(builder, LanKit.GetLan("memo.current"), before);
                return;
            }

            builder.AppendLine(LanKit.GetLan("memo.changeContent"));
            var changedCount = 0;
            changedCount += AppendChangedLine(builder, LanKit.GetLan("memo.content"), before.content, after.content);
            changedCount += AppendChangedLine(
                builder,
                LanKit.GetLan("memo.schedule"),
                MemoScheduleRules.Describe(MemoDtoMapper.ToData(before)),
                MemoScheduleRules.Describe(MemoDtoMapper.ToData(after)));
            changedCount += AppendChangedLine(builder, LanKit.GetLan("memo.priority"), FormatPriority(before.priority), FormatPriority(after.priority));
            changedCount += AppendChangedLine(
                builder,
                LanKit.GetLan("memo.reminderTime"),
                FormatRemindOffset(before.remindOffsetMinutes),
                FormatRemindOffset(after.remindOffsetMinutes));
            changedCount += AppendChangedLine(builder, LanKit.GetLan("memo.completion"), FormatCompleted(before.completed), FormatCompleted(after.completed));
            // When nothing differs, say so explicitly instead of leaving the section empty.
            if (changedCount == 0)
            {
                builder.AppendLine(LanKit.GetLan("memo.noChanges"));
            }
        }

        private static int AppendChangedLine(StringBuilder builder, string label, string before, string after)
        {
            // Blank values on both sides read as "not set" and are treated as equal.
            var left = string.IsNullOrWhiteSpace(before) ? LanKit.GetLan("common.notSet") : before.Trim();
            var right = string.IsNullOrWhiteSpace(after) ? LanKit.GetLan("common.notSet") : after.Trim();
            if (string.Equals(left, right, StringComparison.Ordinal))
            {
                return 0;
            }

            builder.Append(label);
            builder.Append(": ");
            builder.Append(left);
            builder.Append(" -> ");
            builder.AppendLine(right);
            return 1;
        }

        private static void AppendMemoSummary(StringBuilder builder, string title, MemoItemDto memo)
        {
            builder.AppendLine(title + ":");
            if (memo == null)
            {
                builder.AppendLine(LanKit.GetLan("memo.dataEmpty"));
                return;
            }

            builder.AppendLine(LanKit.GetLan("memo.contentPrefix") + SafeText(memo.content));
            builder.AppendLine(LanKit.GetLan("memo.schedulePrefix") + MemoScheduleRules.Describe(MemoDtoMapper.ToData(memo)));
            builder.AppendLine(LanKit.GetLan("memo.priorityPrefix") + FormatPriority(memo.priority));
            builder.AppendLine(LanKit.GetLan("memo.reminderPrefix") + FormatRemindOffset(memo.remindOffsetMinutes));
            builder.AppendLine(LanKit.GetLan("memo.completionPrefix") + FormatCompleted(memo.completed));
        }

        private static string SafeText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? LanKit.GetLan("common.notSet") : value.Trim();
        }

        private static string NormalizeCompareText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }

        private static bool IsSameIsoTime(string left, string right)
        {
            if (!MemoDtoMapper.TryParseUtc(left, out var leftTime) || !MemoDtoMapper.TryParseUtc(right, out var rightTime))
            {
                // If either side fails to parse, the two count as the same only when both fail.
                return MemoDtoMapper.TryParseUtc(left, out _) == MemoDtoMapper.TryParseUtc(right, out _);
            }

            return leftTime == rightTime;
        }

        private static string FormatIsoTime(string value)
        {
            var time = MemoDtoMapper.ParseLocalTime(value);
            return time.HasValue
                ? time.Value.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture)
                : LanKit.GetLan("common.notSet");
        }

        private static string FormatPriority(int priority)
        {
            return priority == 1 ? LanKit.GetLan("memo.importantPlain") : LanKit.GetLan("memo.normalPlain");
        }

        private static string FormatRemindOffset(int? remindOffsetMinutes)
        {
            if (!remindOffsetMinutes.HasValue)
            {
                return LanKit.GetLan("memo.noReminder");
            }

            // Zero or a negative offset means the reminder fires at the start time.
            if (remindOffsetMinutes.Value <= 0)
            {
                return LanKit.GetLan("memo.atStart");
            }

            // Days are checked before hours, so 1440 reads as 1 day rather than 24 hours. For
            // example, 2880 gives 2 days, 120 gives 2 hours and 90 gives 90 minutes.
            if (remindOffsetMinutes.Value % 1440 == 0)
            {
                return LanKit.Format("memo.daysBefore", remindOffsetMinutes.Value / 1440);
            }
            if (remindOffsetMinutes.Value % 60 == 0)
            {
                return LanKit.Format("memo.hoursBefore", remindOffsetMinutes.Value / 60);
            }

            return LanKit.Format("memo.minutesBefore", remindOffsetMinutes.Value);
        }

        private static string FormatCompleted(bool completed)
        {
            return completed ? LanKit.GetLan("memo.completed") : LanKit.GetLan("memo.incomplete");
        }

        private static bool IsExpired(MemoChangeConfirmationData confirmation)
        {
            // A proposal with no expiry time never expires.
            if (confirmation == null || string.IsNullOrWhiteSpace(confirmation.expiresAt))
            {
                return false;
            }

            // An expiry that cannot be parsed never counts as expired, so the popup stays open
            // until the entry is invalidated or removed.
            return MemoDtoMapper.TryParseUtc(confirmation.expiresAt, out var expiresAt) && DateTime.UtcNow > expiresAt;
        }

        private static MemoChangeConfirmationData ResolvePendingConfirmation(string confirmationId, string payloadJson)
        {
            var confirmation = TryParseConfirmation(payloadJson);
            if (confirmation != null)
            {
                return confirmation;
            }

            return null;
        }

        private static MemoChangeConfirmationData TryParseConfirmation(string payloadJson)
        {
            if (string.IsNullOrWhiteSpace(payloadJson))
            {
                return null;
            }

            try
            {
                // The payload may be a socket envelope or the bare confirmation, so the envelope
                // is tried first. Parse errors fall through to the second attempt.
                var envelope = JsonConvert.DeserializeObject<MemoChangeConfirmationSocketMessage>(payloadJson);
                if (envelope?.data != null)
                {
                    return envelope.data;
                }
            }
            catch (Exception)
            {
            }

            try
            {
                return JsonConvert.DeserializeObject<MemoChangeConfirmationData>(payloadJson);
            }
            catch (Exception)
            {
                // Malformed JSON yields null, and callers treat that as "no proposal".
                return null;
            }
        }

        private void ShowToast(string message)
        {
            var system = this.GetSystem<HintTopToastSystem>();
            if (system != null)
            {
                // Toasts stay for two seconds. Without the toast system, messages are simply
                // dropped.
                system.Show(message, 2f);
            }
        }

        private static void SetText(TMP_Text text, string value)
        {
            if (text != null)
            {
                text.text = value ?? string.Empty;
            }
        }

        private static void SetGameObjectActive(Component component, bool active)
        {
            // SetActive is called only on a real change, which avoids redundant enable and disable
            // callbacks.
            if (component != null && component.gameObject.activeSelf != active)
            {
                component.gameObject.SetActive(active);
            }
        }

        private static void SetButtonText(Button button, string value)
        {
            var text = button != null ? button.GetComponentInChildren<TMP_Text>(true) : null;
            if (text != null)
            {
                text.text = value ?? string.Empty;
            }
        }

        private T FindChildComponent<T>(string childName) where T : Component
        {
            var child = FindChildTransform(childName);
            if (child == null)
            {
                return null;
            }

            var component = child.GetComponent<T>();
            // The component is looked up on the named child first and then anywhere beneath it,
            // including inactive objects.
            return component != null ? component : child.GetComponentInChildren<T>(true);
        }

        private MemoItem ResolveMemoItem(RectTransform reference, string fallbackName)
        {
            if (reference != null)
            {
                var component = reference.GetComponent<MemoItem>();
                if (component != null)
                {
                    return component;
                }

                component = reference.GetComponentInChildren<MemoItem>(true);
                if (component != null)
                {
                    return component;
                }
            }

            // The serialized reference is preferred. The name lookup is only a fallback.
            return FindChildComponent<MemoItem>(fallbackName);
        }

        private Transform FindChildTransform(string childName)
        {
            // The search includes inactive children and returns the first match in hierarchy
            // order.
            var allTransforms = GetComponentsInChildren<Transform>(true);
            for (var i = 0; i < allTransforms.Length; i++)
            {
                if (allTransforms[i].name == childName)
                {
                    return allTransforms[i];
                }
            }

            return null;
        }

        public IArchitecture GetArchitecture()
        {
            // Systems, models and events resolve through the game's single architecture.
            return GameApp.Interface;
        }

        protected override void ClearUIComponents()
        {
            ImgBlurBackdrop = null;
            ImgMask = null;
            ImgBg = null;
            TmpTitle = null;
            TmpDescription = null;
            MemoItemBefor = null;
            ImgConpareArrow = null;
            MemoItemNew = null;
            BtnClose = null;
            BtnCancel = null;
            BtnConfirm = null;
            // Clearing the data through the setter also clears the base panel's copy.
            mData = null;
        }
    }
}
