/*
 * Shows a verification-code popup that either binds a phone number the user types or unbinds the
 * already bound one, with mode and success callback carried in UIPopUpPhoneBindData. The user
 * first sends a code through AccountAuthSystem.SendPhoneCode, which starts a cooldown on success,
 * then confirms, which calls BindPhone or UnbindPhone. mRequestVersion is bumped on open, hide and
 * close, and every async callback compares it with its captured copy so replies from stale
 * requests are dropped. The busy flags and the cooldown feed RefreshCaptchaCooldownState, which
 * sets button and input interactivity and is re-run by Update whenever the shown seconds change.
 * LateUpdate keeps the panel aligned with its followed frame and closes it once that frame is no
 * longer valid.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace QFramework.Example
{
    /// <summary>
    /// 通用手机号验证码弹窗，支持绑定手机号与解绑当前手机号。
    /// </summary>
    public class UIPopUpPhoneBindData : UIPanelData
    {
        /// <summary>
        /// Picks bind or unbind; it drives the title, confirm text, which phone is sent, the code
        /// purpose and whether the phone field is editable.
        /// </summary>
        public UIPopUpPhoneBindMode Mode;
        /// <summary>
        /// Bound phone used in unbind mode; when blank, ResolveBoundPhoneReference falls back to
        /// AccountSessionModel.PhoneBinding.
        /// </summary>
        public string PhoneReference;
        /// <summary>
        /// Invoked at most once after a successful request: HandleSuccess clears it before
        /// invoking, and OnClose clears it too.
        /// </summary>
        public Action OnSuccess;
        /// <summary>
        /// Panel whose frame the popup follows; when null, OnOpen captures the notification frame
        /// instead.
        /// </summary>
        public UIPanel OwnerPanel;

        public UIPopUpPhoneBindData(
            UIPopUpPhoneBindMode mode = UIPopUpPhoneBindMode.Bind,
            string phoneReference = "",
            Action onSuccess = null)
        {
            Mode = mode;
            PhoneReference = phoneReference ?? string.Empty;
            OnSuccess = onSuccess;
        }
    }

    /// <summary>
    /// Gets its systems and models from the GameApp architecture through IController.
    /// </summary>
    public class UIPopUpPhoneBind : UIPanel, IController
    {
        /// <summary>
        /// Keeps the serialized reference that was stored under the name TmpTitle.
        /// </summary>
        [FormerlySerializedAs("TmpTitle")]
        [SerializeField]
        private TMP_Text mTitleText;

        [SerializeField]
        private ObviTroVisibilityMotion mContentMotion;

        /// <summary>
        /// Created in OnInit, bound to a target in OnOpen, synced in OnShow and every LateUpdate.
        /// </summary>
        private UIPopupFrameFollow mFrameFollow;
        /// <summary>
        /// First TMP_Text under BtnConfirm, inactive children included, found once in
        /// CacheButtonTexts.
        /// </summary>
        private TMP_Text mConfirmButtonText;
        private readonly AuthCaptchaCooldown mCaptchaCooldown = new AuthCaptchaCooldown();
        private string mCaptchaButtonDefaultText = string.Empty;
        /// <summary>
        /// Placeholder captured at init and restored in bind mode, because unbind mode blanks the
        /// placeholder.
        /// </summary>
        private string mPhonePlaceholderDefaultText = string.Empty;
        /// <summary>
        /// True while a bind or unbind request is pending; it disables confirm, code sending and
        /// both inputs.
        /// </summary>
        private bool mIsRequesting;
        /// <summary>
        /// True while a code send is pending; it only disables the send-code button.
        /// </summary>
        private bool mIsSendingCode;
        /// <summary>
        /// Each async call captures this value; for example, sending a code at version 3 and then
        /// closing moves it to 4, so the late reply sees 3 != 4 and is ignored.
        /// </summary>
        private int mRequestVersion;
        /// <summary>
        /// Last seconds value written to the button; Update compares against it so the text is
        /// rewritten only when the count changes.
        /// </summary>
        private int mLastShownCaptchaSeconds = -1;

        public const string Name = "UIPopUpPhoneBind";

        [SerializeField]
        public Image TransPanel;

        [SerializeField]
        public Image ImgBg;

        [SerializeField]
        public TMP_InputField InputPhoneTmp;

        [SerializeField]
        public TMP_InputField InputCode;

        [SerializeField]
        public Button BtnGetCode;

        [SerializeField]
        public TextMeshProUGUI TmpGetCode;

        [SerializeField]
        public Button BtnConfirm;

        [SerializeField]
        public Button BtnCancel;

        /// <summary>
        /// Backing field for the mData property.
        /// </summary>
        private UIPopUpPhoneBindData mPrivateData;

        private static string BindTitle => LanKit.GetLan("auth.bindTitle"); // 绑定手机号
        private static string UnbindTitle => LanKit.GetLan("auth.unbindAlternate"); // 解绑手机号
        private static string BindConfirmText => LanKit.GetLan("auth.confirmBind"); // 确认绑定
        private static string UnbindConfirmText => LanKit.GetLan("auth.confirmUnbind"); // 确认解绑
        private static string DefaultCaptchaButtonText => LanKit.GetLan("auth.getCode"); // 获取验证码

        /// <summary>
        /// Bind mode with an empty phone reference, so the phone is taken from the input field.
        /// </summary>
        public static UIPopUpPhoneBind OpenBind(Action onSuccess = null, UIPanel owner = null)
        {
            return UIKit.OpenPanel<UIPopUpPhoneBind>(
                new UIPopUpPhoneBindData(UIPopUpPhoneBindMode.Bind, string.Empty, onSuccess)
                {
                    OwnerPanel = owner
                });
        }

        /// <summary>
        /// A blank phoneReference still works when the session model holds a bound phone.
        /// </summary>
        public static UIPopUpPhoneBind OpenUnbind(string phoneReference, Action onSuccess = null, UIPanel owner = null)
        {
            return UIKit.OpenPanel<UIPopUpPhoneBind>(
                new UIPopUpPhoneBindData(UIPopUpPhoneBindMode.Unbind, phoneReference, onSuccess)
                {
                    OwnerPanel = owner
                });
        }

        /// <summary>
        /// Registers listeners once; OnClose removes the same ones. The placeholder and button
        /// texts are cached here, before RefreshView can blank the placeholder in unbind mode.
        /// </summary>
        protected override void OnInit(IUIData uiData = null)
        {
            // Anything other than UIPopUpPhoneBindData yields default data, which is bind mode
            // with no callback.
            mData = uiData as UIPopUpPhoneBindData ?? new UIPopUpPhoneBindData();
            mFrameFollow = new UIPopupFrameFollow((RectTransform)transform);

            ApplyInputRules();
            CacheButtonTexts();
            CacheInputPlaceholderText();

            InputPhoneTmp?.onValueChanged.AddListener(OnPhoneInputChanged);

            BtnGetCode?.onClick.AddListener(OnClickSendCaptcha);
            BtnConfirm?.onClick.AddListener(OnClickConfirm);
            BtnCancel?.onClick.AddListener(OnClickClose);
        }

        protected override void OnOpen(IUIData uiData = null)
        {
            // Invalidates callbacks still pending from an earlier opening before busy flags are
            // reset below.
            mRequestVersion++;
            // A reopen without matching data keeps the previous data.
            mData = uiData as UIPopUpPhoneBindData ?? mData ?? new UIPopUpPhoneBindData();
            mIsRequesting = false;
            mIsSendingCode = false;
            mFrameFollow.Bind(
                mData.OwnerPanel,
                mData.OwnerPanel == null ? UIPopupFrameFollow.CaptureNotificationFrame() : null);
            // Moving to last sibling makes the popup draw on top and lets CanHandleEscape treat it
            // as topmost.
            transform.SetAsLastSibling();
            RefreshView(resetInputs: true);
        }

        protected override void OnShow()
        {
            mFrameFollow.Sync();
            transform.SetAsLastSibling();
            // Hiding first makes the entrance motion replay on every show.
            mContentMotion.HideImmediate();
            mContentMotion.ShowWhenReady();
        }

        protected override void OnHide()
        {
            // Replies arriving while hidden are dropped; OnOpen resets the busy flags they would
            // have cleared.
            mRequestVersion++;
            mContentMotion.CancelAndRestore();
        }

        protected override void OnClose()
        {
            // Undoes the registrations made in OnInit.
            InputPhoneTmp?.onValueChanged.RemoveListener(OnPhoneInputChanged);

            BtnGetCode?.onClick.RemoveListener(OnClickSendCaptcha);
            BtnConfirm?.onClick.RemoveListener(OnClickConfirm);
            BtnCancel?.onClick.RemoveListener(OnClickClose);

            if (mData != null)
            {
                // Prevents the success callback from firing after the popup has closed.
                mData.OnSuccess = null;
            }
        }

        private void Update()
        {
            // Runs a refresh when the countdown ticks, which also re-enables the send button once
            // the cooldown reaches zero.
            if (mCaptchaCooldown.GetSecondsLeft() != mLastShownCaptchaSeconds)
            {
                RefreshCaptchaCooldownState();
            }

            if (NativeUIInput.For(this).GetKeyDown(KeyCode.Escape) && CanHandleEscape())
            {
                OnClickClose();
            }
        }

        /// <summary>
        /// Returns true only when this panel is active and no later sibling under the same parent
        /// is active, for example another popup opened after it.
        /// </summary>
        private bool CanHandleEscape()
        {
            if (!gameObject.activeInHierarchy)
            {
                return false;
            }

            Transform parent = transform.parent;
            for (int siblingIndex = transform.GetSiblingIndex() + 1;
                parent != null && siblingIndex < parent.childCount;
                siblingIndex++)
            {
                if (parent.GetChild(siblingIndex).gameObject.activeInHierarchy)
                {
                    return false;
                }
            }

            return true;
        }

        private void LateUpdate()
        {
            // Closes instead of syncing once the follow target is no longer valid.
            if (!mFrameFollow.IsValid)
            {
                CloseSelf();
                return;
            }

            mFrameFollow.Sync();
        }

        /// <summary>
        /// resetInputs is true only from OnOpen, which clears typed text; other callers keep what
        /// the user entered.
        /// </summary>
        private void RefreshView(bool resetInputs)
        {
            bool isUnbindMode = IsUnbindMode();

            if (mTitleText != null)
            {
                mTitleText.text = isUnbindMode ? UnbindTitle : BindTitle;
            }

            if (mConfirmButtonText != null)
            {
                mConfirmButtonText.text = isUnbindMode ? UnbindConfirmText : BindConfirmText;
            }

            if (resetInputs)
            {
                if (InputPhoneTmp != null)
                {
                    // Unbind mode shows the masked bound phone; setting text without notify keeps
                    // OnPhoneInputChanged from firing.
                    SetInputTextWithoutNotify(
                        InputPhoneTmp,
                        isUnbindMode
                            ? MaskPhoneForDisplay(ResolveBoundPhoneReference())
                            : string.Empty);
                }

                if (InputCode != null)
                {
                    SetInputTextWithoutNotify(InputCode, string.Empty);
                }
            }

            // 解绑模式预先展示已绑定手机；绑定模式保留原来的输入占位。
            SetInputPlaceholderText(
                InputPhoneTmp,
                isUnbindMode ? string.Empty : mPhonePlaceholderDefaultText);

            // Brings button and input interactivity in line with the mode just applied.
            RefreshCaptchaCooldownState();
        }

        /// <summary>
        /// Typing changes HasCaptchaTarget, so the send button's enabled state must be recomputed.
        /// </summary>
        private void OnPhoneInputChanged(string _)
        {
            RefreshCaptchaCooldownState();
        }

        private void ApplyInputRules()
        {
            if (InputPhoneTmp != null)
            {
                // Length is capped at 20 and each typed character passes through
                // ValidatePhoneCharacter.
                InputPhoneTmp.characterLimit = 20;
                InputPhoneTmp.onValidateInput = ValidatePhoneCharacter;
            }

            if (InputCode != null)
            {
                InputCode.characterLimit = 10;
            }
        }

        private void CacheButtonTexts()
        {
            // Only a non-blank design-time label is kept.
            if (TmpGetCode != null && !string.IsNullOrWhiteSpace(TmpGetCode.text))
            {
                mCaptchaButtonDefaultText = TmpGetCode.text;
            }

            mConfirmButtonText = BtnConfirm != null ? BtnConfirm.GetComponentInChildren<TMP_Text>(true) : null;
        }

        private void CacheInputPlaceholderText()
        {
            TMP_Text placeholderText = InputPhoneTmp != null ? InputPhoneTmp.placeholder as TMP_Text : null;
            if (placeholderText != null)
            {
                mPhonePlaceholderDefaultText = placeholderText.text ?? string.Empty;
            }
        }

        /// <summary>
        /// Ignored while exiting, busy or cooling down; otherwise it validates the phone, marks
        /// sending and calls SendPhoneCode with a purpose matching the mode.
        /// </summary>
        private void OnClickSendCaptcha()
        {
            if (mContentMotion.IsExiting)
            {
                return;
            }

            if (mIsRequesting || mIsSendingCode || mCaptchaCooldown.IsCoolingDown)
            {
                return;
            }

            if (!TryResolveRequestPhone(requireVerificationStep: false, out string phone))
            {
                return;
            }

            string purpose = IsUnbindMode() ? "unbind_phone" : "bind_phone";

            SetSendingCode(true);
            int requestVersion = mRequestVersion;
            this.GetSystem<AccountAuthSystem>().SendPhoneCode(
                phone,
                purpose,
                response =>
                {
                    // this == null is Unity's check for a destroyed object; stale, closed or
                    // inactive panels leave their state alone.
                    if (this == null || requestVersion != mRequestVersion || !gameObject.activeInHierarchy)
                    {
                        return;
                    }

                    SetSendingCode(false);

                    if (response != null && BackendResponseCode.IsSuccess(response.code))
                    {
                        // The cooldown starts only on a success code, so a failed send can be
                        // retried at once.
                        StartCaptchaCooldown(response);
                        ShowWarning(LanKit.GetLan("auth.codeSent")); // 验证码已发送
                        return;
                    }

                    // The server's message is preferred, with a localized fallback when it is
                    // empty.
                    string message = response != null && !string.IsNullOrEmpty(response.message)
                        ? response.message
                        : LanKit.GetLan("auth.codeFailed"); // 验证码发送失败
                    ShowWarning(message);
                },
                error =>
                {
                    if (this == null || requestVersion != mRequestVersion || !gameObject.activeInHierarchy)
                    {
                        return;
                    }

                    SetSendingCode(false);
                    ShowWarning(LanKit.GetLan("auth.codeFailedPrefix") + error); // 验证码发送失败：
                });
        }

        /// <summary>
        /// Validates the phone with requireVerificationStep true, so a bad phone does not grab
        /// focus; a blank trimmed code focuses the code field instead.
        /// </summary>
        private void OnClickConfirm()
        {
            if (mContentMotion.IsExiting)
            {
                return;
            }

            if (mIsRequesting)
            {
                return;
            }

            if (!TryResolveRequestPhone(requireVerificationStep: true, out string phone))
            {
                return;
            }

            string verificationCode = InputCode != null ? InputCode.text.Trim() : string.Empty;
            if (string.IsNullOrWhiteSpace(verificationCode))
            {
                ShowWarning(LanKit.GetLan("auth.enterCode")); // 请输入验证码
                FocusInputField(InputCode);
                return;
            }

            if (IsUnbindMode())
            {
                SubmitUnbind(phone, verificationCode);
                return;
            }

            SubmitBind(phone, verificationCode);
        }

        /// <summary>
        /// Repeated clicks during the fade are ignored; the version bump drops any reply that
        /// arrives while fading out.
        /// </summary>
        private void OnClickClose()
        {
            if (mContentMotion.IsExiting)
            {
                return;
            }

            mRequestVersion++;
            mContentMotion.FadeOut(CloseSelf);
        }

        /// <summary>
        /// Success needs a success code and data.bound true; any other reply shows the server
        /// message or a default failure text.
        /// </summary>
        private void SubmitBind(string phone, string verificationCode)
        {
            int requestVersion = mRequestVersion;
            SetRequesting(true);
            this.GetSystem<AccountAuthSystem>().BindPhone(
                phone,
                verificationCode,
                response =>
                {
                    if (this == null || requestVersion != mRequestVersion || !gameObject.activeInHierarchy)
                    {
                        return;
                    }

                    SetRequesting(false);

                    if (response != null
                        && BackendResponseCode.IsSuccess(response.code)
                        && response.data != null
                        && response.data.bound)
                    {
                        HandleSuccess(!string.IsNullOrEmpty(response.message)
                            ? response.message
                            : LanKit.GetLan("auth.phoneBound")); // 手机号已绑定
                        return;
                    }

                    string message = response != null && !string.IsNullOrEmpty(response.message)
                        ? response.message
                        : LanKit.GetLan("auth.phoneBindFailed"); // 绑定失败
                    ShowWarning(message);
                },
                error =>
                {
                    if (this == null || requestVersion != mRequestVersion || !gameObject.activeInHierarchy)
                    {
                        return;
                    }

                    SetRequesting(false);
                    ShowWarning(LanKit.GetLan("auth.phoneBindFailedPrefix") + error); // 绑定失败：
                });
        }

        /// <summary>
        /// Mirrors SubmitBind but checks data.unbound.
        /// </summary>
        private void SubmitUnbind(string phone, string verificationCode)
        {
            int requestVersion = mRequestVersion;
            SetRequesting(true);
            this.GetSystem<AccountAuthSystem>().UnbindPhone(
                phone,
                verificationCode,
                response =>
                {
                    if (this == null || requestVersion != mRequestVersion || !gameObject.activeInHierarchy)
                    {
                        return;
                    }

                    SetRequesting(false);

                    if (response != null
                        && BackendResponseCode.IsSuccess(response.code)
                        && response.data != null
                        && response.data.unbound)
                    {
                        HandleSuccess(!string.IsNullOrEmpty(response.message)
                            ? response.message
                            : LanKit.GetLan("auth.unbound")); // 手机号已解绑
                        return;
                    }

                    string message = response != null && !string.IsNullOrEmpty(response.message)
                        ? response.message
                        : LanKit.GetLan("auth.unbindFailed"); // 解绑失败
                    ShowWarning(message);
                },
                error =>
                {
                    if (this == null || requestVersion != mRequestVersion || !gameObject.activeInHierarchy)
                    {
                        return;
                    }

                    SetRequesting(false);
                    ShowWarning(LanKit.GetLan("auth.unbindFailedPrefix") + error); // 解绑失败：
                });
        }

        /// <summary>
        /// The callback is taken and cleared first, so the clearing in OnClose cannot lose it and
        /// it cannot run twice. It is invoked after the fade-out starts, then the message is shown.
        /// </summary>
        private void HandleSuccess(string message)
        {
            Action onSuccess = mData.OnSuccess;
            mData.OnSuccess = null;
            OnClickClose();
            onSuccess?.Invoke();
            ShowWarning(message);
        }

        /// <summary>
        /// Unbind mode accepts the bound reference if it is a valid mainland number or a masked
        /// one. Bind mode validates and normalizes the typed text. requireVerificationStep only
        /// decides whether a failure focuses the phone field.
        /// </summary>
        private bool TryResolveRequestPhone(bool requireVerificationStep, out string phone)
        {
            phone = IsUnbindMode()
                ? ResolveBoundPhoneReference()
                : InputPhoneTmp != null
                    ? InputPhoneTmp.text.Trim()
                    : string.Empty;

            if (IsUnbindMode())
            {
                if (IsUsableBoundPhoneReference(phone))
                {
                    return true;
                }

                ShowWarning(LanKit.GetLan("settings.phoneUnavailableNoPeriod")); // 手机号暂不可用，请刷新登录状态后重试
                return false;
            }

            if (!AccountCredentialRules.TryValidateMainlandChinaPhone(phone, out string validationMessage))
            {
                ShowWarning(validationMessage);
                if (!requireVerificationStep)
                {
                    FocusInputField(InputPhoneTmp);
                }

                return false;
            }

            phone = AccountCredentialRules.NormalizePhoneNumber(phone);
            return true;
        }

        /// <summary>
        /// The data's trimmed reference wins; otherwise the session model's binding is used, and
        /// empty if neither exists.
        /// </summary>
        private string ResolveBoundPhoneReference()
        {
            if (mData != null && !string.IsNullOrWhiteSpace(mData.PhoneReference))
            {
                return mData.PhoneReference.Trim();
            }

            return this.GetModel<AccountSessionModel>()?.PhoneBinding?.Trim() ?? string.Empty;
        }

        private bool IsUnbindMode()
        {
            return mData != null && mData.Mode == UIPopUpPhoneBindMode.Unbind;
        }

        /// <summary>
        /// Uses the server's cooldown_seconds when positive; for example 0 or a missing data object
        /// gives 60.
        /// </summary>
        private void StartCaptchaCooldown(AccountPhoneCodeSendResponse response)
        {
            int seconds = response != null && response.data != null && response.data.cooldown_seconds > 0
                ? response.data.cooldown_seconds
                : Mathf.RoundToInt(60f);
            mCaptchaCooldown.Start(seconds);
            RefreshCaptchaCooldownState();
        }

        private void RefreshCaptchaCooldownState()
        {
            int secondsLeft = mCaptchaCooldown.GetSecondsLeft();
            // Recording the value here stops Update from refreshing again until the count changes.
            mLastShownCaptchaSeconds = secondsLeft;

            if (TmpGetCode != null)
            {
                // While counting down, the button shows the formatted seconds; at zero it shows
                // the default label.
                TmpGetCode.text = secondsLeft > 0
                    ? LanKit.Format("auth.seconds", secondsLeft) // 60s
                    : DefaultCaptchaButtonText;
            }

            SetButtonInteractable(BtnGetCode, CanSendCaptcha());
            SetButtonInteractable(BtnConfirm, !mIsRequesting);
            // The phone field stays locked in unbind mode, because the bound number is not
            // editable there.
            SetInputInteractable(InputPhoneTmp, !IsUnbindMode() && !mIsRequesting);
            SetInputInteractable(InputCode, !mIsRequesting);
        }

        /// <summary>
        /// The send button is enabled only when nothing is pending, the cooldown is over and there
        /// is a phone to send to.
        /// </summary>
        private bool CanSendCaptcha()
        {
            return !mIsRequesting && !mIsSendingCode && !mCaptchaCooldown.IsCoolingDown && HasCaptchaTarget();
        }

        /// <summary>
        /// In bind mode any non-blank text is enough; full validation happens when the button is
        /// clicked.
        /// </summary>
        private bool HasCaptchaTarget()
        {
            if (!IsUnbindMode())
            {
                return InputPhoneTmp != null && !string.IsNullOrWhiteSpace(InputPhoneTmp.text);
            }

            return IsUsableBoundPhoneReference(ResolveBoundPhoneReference());
        }

        private void SetRequesting(bool requesting)
        {
            mIsRequesting = requesting;
            RefreshCaptchaCooldownState();
        }

        private void SetSendingCode(bool sending)
        {
            mIsSendingCode = sending;
            RefreshCaptchaCooldownState();
        }

        private void ShowWarning(string message)
        {
            UIPopUpSingleBtn.Open(message);
        }

        /// <summary>
        /// Besides a valid number, a non-blank value containing '*' is accepted and sent as is.
        /// </summary>
        private static bool IsUsableBoundPhoneReference(string phone)
        {
            if (AccountCredentialRules.TryValidateMainlandChinaPhone(
                    phone,
                    out _))
            {
                return true;
            }

            // 兼容服务端偶尔返回的已脱敏号码；输入框中显示后仍不伪造可解绑的完整号码。
            return !string.IsNullOrWhiteSpace(phone) && phone.IndexOf('*') >= 0;
        }

        /// <summary>
        /// An 11-character local number keeps its first three and last four characters, so
        /// "12345678901" becomes "123****8901". A leading "+86" in the normalized form is stripped
        /// first. Blank or already masked values and other lengths come back trimmed.
        /// </summary>
        private static string MaskPhoneForDisplay(string phone)
        {
            if (string.IsNullOrWhiteSpace(phone) || phone.IndexOf('*') >= 0)
            {
                return phone?.Trim() ?? string.Empty;
            }

            string normalized = AccountCredentialRules.NormalizePhoneNumber(phone);
            string localPhone = normalized.StartsWith("+86", StringComparison.Ordinal)
                ? normalized.Substring(3)
                : normalized;

            return localPhone.Length == 11
                ? localPhone.Substring(0, 3) + "****" + localPhone.Substring(7)
                : phone.Trim();
        }

        /// <summary>
        /// Returning '\0' makes TMP_InputField discard the typed character.
        /// </summary>
        private static char ValidatePhoneCharacter(string text, int charIndex, char addedChar)
        {
            return AccountCredentialRules.IsValidPhoneInputCharacter(addedChar)
                ? addedChar
                : '\0';
        }

        private static void SetButtonInteractable(Button button, bool interactable)
        {
            if (button != null)
            {
                button.interactable = interactable;
            }
        }

        /// <summary>
        /// readOnly and interactable are set together, then the label is refreshed so the change
        /// shows at once.
        /// </summary>
        private static void SetInputInteractable(TMP_InputField inputField, bool interactable)
        {
            if (inputField != null)
            {
                inputField.readOnly = !interactable;
                inputField.interactable = interactable;
                inputField.ForceLabelUpdate();
            }
        }

        private static void SetInputTextWithoutNotify(TMP_InputField inputField, string value)
        {
            if (inputField == null)
            {
                return;
            }

            // Skips onValueChanged, so listeners such as OnPhoneInputChanged are not triggered.
            inputField.SetTextWithoutNotify(value ?? string.Empty);
            inputField.ForceLabelUpdate();
        }

        private static void SetInputPlaceholderText(TMP_InputField inputField, string value)
        {
            TMP_Text placeholderText = inputField != null ? inputField.placeholder as TMP_Text : null;
            if (placeholderText == null)
            {
                return;
            }

            placeholderText.text = value ?? string.Empty;
        }

        /// <summary>
        /// Does nothing for a missing, disabled or inactive field.
        /// </summary>
        private static void FocusInputField(TMP_InputField inputField)
        {
            if (inputField == null || !inputField.interactable || !inputField.isActiveAndEnabled)
            {
                return;
            }

            inputField.Select();
            inputField.ActivateInputField();
        }

        public IArchitecture GetArchitecture()
        {
            return Architecture<GameApp>.Interface;
        }

        /// <summary>
        /// Nulling mData also clears mUIData; a later read of mData creates fresh default data.
        /// </summary>
        protected override void ClearUIComponents()
        {
            TransPanel = null;
            ImgBg = null;
            InputPhoneTmp = null;
            InputCode = null;
            BtnGetCode = null;
            TmpGetCode = null;
            BtnConfirm = null;
            BtnCancel = null;
            mData = null;
        }

        public UIPopUpPhoneBindData Data => mData;

        /// <summary>
        /// The getter lazily creates bind-mode data, so it never returns null; the setter also
        /// writes mUIData so the base panel holds the same object.
        /// </summary>
        private UIPopUpPhoneBindData mData
        {
            get => mPrivateData ?? (mPrivateData = new UIPopUpPhoneBindData());
            set
            {
                mUIData = value;
                mPrivateData = value;
            }
        }
    }

    /// <summary>
    /// 兼容旧调用方名称；实际逻辑已由 UIPopUpPhoneBind 承接。
    /// </summary>
    public class UIPopUpPhoneUnBindData : UIPanelData
    {
        public string PhoneReference;
        public Action OnSuccess;
        public UIPanel OwnerPanel;
        public RectTransform FollowFrame;

        /// <summary>
        /// Null phoneReference becomes empty; OwnerPanel and FollowFrame are left for callers to
        /// set.
        /// </summary>
        public UIPopUpPhoneUnBindData(string phoneReference = null, Action onSuccess = null)
        {
            PhoneReference = phoneReference ?? string.Empty;
            OnSuccess = onSuccess;
        }
    }
}
