/*
 * A launcher login panel that switches between password login, phone-code login and register or
 * reset-password overlays, turns submit, send-code and Enter presses into auth commands, and
 * handles their result events. OnInit wires the five forms and every listener once. OnOpen
 * restores the saved toggles, account and login mode from settings storage. ApplyForms works out
 * what is visible from CurrentOverlay, CurrentLoginMode and the reset selector, and ActiveForm
 * picks the single form that submit, focus and validation act on. While a request's id is stored
 * the panel counts as busy and ignores mode changes, and OnAuthResult accepts only the result
 * carrying that id.
 */
namespace QFramework.Example
{
	using QFramework;
	using UnityEngine;
	using UnityEngine.UI;
	using Sirenix.OdinInspector;
	using Sirenix.Serialization;
	using System;
	using TMPro;

	/// <summary>
	/// Minimize and close requests from the top-right widget go to the LaunchLoginWindow created in
	/// OnInit.
	/// </summary>
	public class UIPanelLaunchOfficial : UIPanel, IController, global::ITopRightWidgetHost
	{
		/// <summary>
		/// Order is Password, PhoneCode, Register, ResetEmail, ResetPhone; used for broadcast work
		/// such as initializing, clearing, ticking cooldowns, busy state and hiding passwords.
		/// </summary>
		private OfficialLaunchForm[] mForms;
		/// <summary>
		/// Set at the end of the first OnInit so wiring runs once; OnBeforeDestroy removes
		/// listeners only when it is set.
		/// </summary>
		private bool mBound;
		/// <summary>
		/// Id of the request in flight; non-null means busy, and SetBusy(false) clears it.
		/// </summary>
		private string mRequestId;
		/// <summary>
		/// Form that sent the pending request; OnAuthResult reads its account field and starts its
		/// cooldown.
		/// </summary>
		private OfficialLaunchForm mRequestForm;
		/// <summary>
		/// Frame in which a popup was closed; Update ignores keys on that frame, so a key press
		/// that closed the dialog is not handled again by the panel. -1 matches no frame.
		/// </summary>
		private int mDialogClosedFrame = -1;
		/// <summary>
		/// Guards against registering OnAuthResult twice, since both OnOpen and Submit call
		/// ListenForResults.
		/// </summary>
		private bool mListening;
		/// <summary>
		/// True while OnOpen restores state, so SaveLoginMode does not write back the intermediate
		/// modes chosen during restore.
		/// </summary>
		private bool mRestoringLoginMode;
		private LaunchLoginWindow mWindow;
		[SerializeField] private ObviTroVisibilityMotion mLoginMotion;
		[SerializeField] private ObviTroVisibilityMotion mModalMotion;
		/// <summary>
		/// Form last shown with an entrance motion; ApplyForms replays the motion only when
		/// ActiveForm differs from it.
		/// </summary>
		private SteamLaunchForm mPresentedForm;
		public const string Name = "UIPanelLaunchOfficial";
		[SerializeField] public TextMeshProUGUI TmpVersion;
		[SerializeField] public CanvasGroup WindowControls;
		[SerializeField] public Button BtnMinimize;
		[SerializeField] public Button BtnClose;
		[SerializeField] public CanvasGroup LoginSurface;
		[SerializeField] public LaunchLoginTabButton BtnAccountTab;
		[SerializeField] public RectTransform AccountUnderline;
		[SerializeField] public LaunchLoginTabButton BtnCodeTab;
		[SerializeField] public RectTransform CodeUnderline;
		[SerializeField] public UIPanelLaunchOfficial_PasswordForm PasswordForm;
		[SerializeField] public OfficialLaunchMethodSelector LoginMethodSelector;
		[SerializeField] public Button BtnRegister;
		[SerializeField] public Button BtnReset;
		[SerializeField] public RectTransform CodeLoginGroup;
		[SerializeField] public UIPanelLaunchOfficial_PhoneCodeForm PhoneCodeForm;
		[SerializeField] public RectTransform ModalLayer;
		[SerializeField] public UIPanelLaunchOfficial_RegisterForm RegisterForm;
		[SerializeField] public RectTransform ResetGroup;
		[SerializeField] public UIPanelLaunchOfficial_ResetEmailForm ResetEmailForm;
		[SerializeField] public UIPanelLaunchOfficial_ResetPhoneForm ResetPhoneForm;
		[SerializeField] public OfficialLaunchMethodSelector ResetMethodSelector;
		[SerializeField] public Button BtnModalBack;
		[SerializeField] public Button BtnReturnLogin;
		/// <summary>
		/// Backing store for the mData property at the end of the class.
		/// </summary>
		private UIPanelLaunchOfficialData mPrivateData;

		public enum LoginMode { Password, VerificationCode }
		public LoginMode CurrentLoginMode { get; private set; }
		public enum Overlay { None, Register, ResetPassword }
		public Overlay CurrentOverlay { get; private set; }
		public bool IsBusy => mRequestId != null;

		protected override void OnInit(IUIData uiData = null)
		{
			// Data is refreshed on every init, but the wiring below is skipped once mBound is set.
			mData = uiData as UIPanelLaunchOfficialData ?? new UIPanelLaunchOfficialData();
			if (mBound) return;
			mForms = new OfficialLaunchForm[] { PasswordForm, PhoneCodeForm, RegisterForm, ResetEmailForm, ResetPhoneForm };
			foreach (var form in mForms) form.Initialize();
			// True is passed only for the two phone-based forms, false for the register and
			// email-reset forms.
			RegisterForm.ConfigureAccountInput(false);
			ResetEmailForm.ConfigureAccountInput(false);
			ResetPhoneForm.ConfigureAccountInput(true);
			PhoneCodeForm.ConfigureAccountInput(true);
			LoginMethodSelector.Initialize();
			ResetMethodSelector.Initialize();
			LoginMethodSelector.Changed += OnLoginMethodChanged;
			ResetMethodSelector.Changed += OnResetMethodChanged;
			BtnAccountTab.onClick.AddListener(OnAccountTab);
			BtnCodeTab.onClick.AddListener(OnCodeTab);
			BtnRegister.onClick.AddListener(OnRegister);
			BtnReset.onClick.AddListener(OnReset);
			BtnReturnLogin.onClick.AddListener(OnReturnLogin);
			// The modal back button and the return button share OnReturnLogin, so both go through
			// the unsaved-input confirmation.
			BtnModalBack.onClick.AddListener(OnReturnLogin);
			// Every submit button shares OnSubmit; ActiveForm decides which auth action is sent.
			PasswordForm.BtnSubmit.onClick.AddListener(OnSubmit);
			RegisterForm.BtnSubmit.onClick.AddListener(OnSubmit);
			ResetEmailForm.BtnSubmit.onClick.AddListener(OnSubmit);
			ResetPhoneForm.BtnSubmit.onClick.AddListener(OnSubmit);
			PhoneCodeForm.BtnSubmit.onClick.AddListener(OnSubmit);
			PhoneCodeForm.BtnSendCode.onClick.AddListener(OnSendCode);
			RegisterForm.BtnSendCode.onClick.AddListener(OnSendCode);
			ResetEmailForm.BtnSendCode.onClick.AddListener(OnSendCode);
			ResetPhoneForm.BtnSendCode.onClick.AddListener(OnSendCode);
			PasswordForm.RememberPassword.onValueChanged.AddListener(OnPreferenceChanged);
			PasswordForm.AutoLogin.onValueChanged.AddListener(OnPreferenceChanged);
			PasswordForm.Protocol.onValueChanged.AddListener(OnLoginProtocolChanged);
			// The window gets callbacks that hide or show this panel through UIKit.
			mWindow = new LaunchLoginWindow(this, () => UIKit.HidePanel<UIPanelLaunchOfficial>(),
					() => UIKit.ShowPanel<UIPanelLaunchOfficial>());
			LoginMethodSelector.BtnEmail.interactable = true;
			mBound = true;
		}

		protected override void OnOpen(IUIData uiData = null)
		{
			// Keeps the data from init when no new data is passed.
			mData = uiData as UIPanelLaunchOfficialData ?? mData;
			if (TmpVersion != null) TmpVersion.text = "v" + Application.version;
			mWindow.Open();
			// Clearing this forces the entrance motion to play on each open.
			mPresentedForm = null;
			mRestoringLoginMode = true;
			foreach (var form in mForms) form.ClearInputs();
			CurrentOverlay = Overlay.None;
			// Defaults used when not playing; the block below overrides them from storage at
			// runtime.
			LoginMethodSelector.Select(OfficialVerificationMethod.Email);
			ResetMethodSelector.Select(OfficialVerificationMethod.Phone);
			ShowLoginMode(LoginMode.Password); ShowOverlay(Overlay.None);
			if (Application.isPlaying)
			{
				ListenForResults();
				var settings = this.GetUtility<ISettingStorage>();
				// Plain isOn (not the WithoutNotify variant) can fire OnLoginProtocolChanged,
				// which saves the same value back.
				PasswordForm.Protocol.isOn = settings?.Load("Account_LoginProtocolAccepted", false) ?? false;
				var remember = settings?.Load("Account_RememberPasswordEnabled", false) ?? false;
				// Set without notify so restoring does not send a LaunchLoginPreferenceCommand.
				PasswordForm.RememberPassword.SetIsOnWithoutNotify(remember);
				PasswordForm.AutoLogin.SetIsOnWithoutNotify(settings?.Load("Account_AutoLoginEnabled", false) ?? false);
				var savedAccount = settings?.Load("Account_SavedUserName", string.Empty);
				// A saved account is applied only if it passes validation; an email-format account
				// selects Email, any other valid account selects Phone.
				if (AccountCredentialRules.TryValidateLoginAccount(savedAccount, "official", out _))
				{
					LoginMethodSelector.Select(AccountCredentialRules.TryValidateEmail(savedAccount, out _)
							? OfficialVerificationMethod.Email : OfficialVerificationMethod.Phone);
					PasswordForm.Fields[0].Input.SetTextWithoutNotify(savedAccount);
					if (remember)
						PasswordForm.Fields[1].Input.SetTextWithoutNotify(
								settings.Load("Account_SavedPassword", string.Empty));
				}
				// Fallback follows the method just chosen, e.g. a saved email account gives
				// MailPassword.
				var fallback = PasswordForm.AccountMethod == OfficialVerificationMethod.Email
						? AccountLoginMode.MailPassword : AccountLoginMode.PhonePassword;
				var mode = settings?.Load("Account_LoginMode", fallback) ?? fallback;
				// A stored number that is not a defined AccountLoginMode member falls back too.
				if (!Enum.IsDefined(typeof(AccountLoginMode), mode)) mode = fallback;
				LoginMethodSelector.Select(mode == AccountLoginMode.MailPassword
						? OfficialVerificationMethod.Email : OfficialVerificationMethod.Phone);
				// The code-login form is prefilled only when the saved account is a mainland China
				// phone number.
				if (AccountCredentialRules.TryValidateMainlandChinaPhone(savedAccount, out _))
					PhoneCodeForm.Fields[0].Input.SetTextWithoutNotify(savedAccount);
				ShowLoginMode(mode == AccountLoginMode.PhoneCode ? LoginMode.VerificationCode : LoginMode.Password);
				ActiveForm.RefreshControls();
			}
			mRestoringLoginMode = false;
		}

		protected override void OnHide() { CollapseSelectors(); HidePasswords(); mWindow?.Hide(); }
		protected override void OnClose() { StopListening(); SetBusy(false); foreach (var form in mForms) form.ClearInputs(); mWindow?.Close(); }
		/// <summary>
		/// StopListening is safe to call when not listening, because of the mListening check.
		/// </summary>
		protected override void OnBeforeDestroy()
		{
			StopListening();
			if (mBound)
			{
				LoginMethodSelector.Changed -= OnLoginMethodChanged; ResetMethodSelector.Changed -= OnResetMethodChanged;
				BtnAccountTab.onClick.RemoveListener(OnAccountTab); BtnCodeTab.onClick.RemoveListener(OnCodeTab); BtnRegister.onClick.RemoveListener(OnRegister); BtnReset.onClick.RemoveListener(OnReset); BtnReturnLogin.onClick.RemoveListener(OnReturnLogin); BtnModalBack.onClick.RemoveListener(OnReturnLogin);
				PasswordForm.BtnSubmit.onClick.RemoveListener(OnSubmit); RegisterForm.BtnSubmit.onClick.RemoveListener(OnSubmit); ResetEmailForm.BtnSubmit.onClick.RemoveListener(OnSubmit); ResetPhoneForm.BtnSubmit.onClick.RemoveListener(OnSubmit); PhoneCodeForm.BtnSubmit.onClick.RemoveListener(OnSubmit);
				PhoneCodeForm.BtnSendCode.onClick.RemoveListener(OnSendCode); RegisterForm.BtnSendCode.onClick.RemoveListener(OnSendCode); ResetEmailForm.BtnSendCode.onClick.RemoveListener(OnSendCode); ResetPhoneForm.BtnSendCode.onClick.RemoveListener(OnSendCode);
				PasswordForm.RememberPassword.onValueChanged.RemoveListener(OnPreferenceChanged);
				PasswordForm.AutoLogin.onValueChanged.RemoveListener(OnPreferenceChanged);
				PasswordForm.Protocol.onValueChanged.RemoveListener(OnLoginProtocolChanged);
			}
			base.OnBeforeDestroy();
		}

		private void Update()
		{
			// Cooldowns tick for every form each frame, so a hidden form's send-code countdown
			// keeps running.
			foreach (var form in mForms) form.TickCooldown();
			var infoDialog = UIKit.GetPanel<UIPopUpSingleBtn>();
			var confirmDialog = UIKit.GetPanel<UIPopUpConfirmCancel>();
			// Keys are ignored while a request is pending, on the frame a popup closed, or while
			// either popup is active.
			if (IsBusy || Time.frameCount == mDialogClosedFrame || infoDialog && infoDialog.gameObject.activeInHierarchy
					|| confirmDialog && confirmDialog.gameObject.activeInHierarchy) return;
			// Enter submits the active form; the return skips Tab handling on the same frame.
			if (NativeUIInput.For(this).GetKeyDown(KeyCode.Return) || NativeUIInput.For(this).GetKeyDown(KeyCode.KeypadEnter)) { OnSubmit(); return; }
			else if (NativeUIInput.For(this).GetKeyDown(KeyCode.Escape))
			{
				// Escape first collapses an open selector; only a later Escape leaves an overlay,
				// and on the plain login view it does nothing more.
				if (LoginMethodSelector.IsExpanded || ResetMethodSelector.IsExpanded) CollapseSelectors();
				else if (CurrentOverlay != Overlay.None) OnReturnLogin();
			}
			if (NativeUIInput.For(this).GetKeyDown(KeyCode.Tab))
			{
				CollapseSelectors();
				// Passes whether either Shift key is held.
				ActiveForm.MoveFocus(NativeUIInput.For(this).GetKey(KeyCode.LeftShift) || NativeUIInput.For(this).GetKey(KeyCode.RightShift));
			}
		}

		void ITopRightWidgetHost.MinimizeWidgetPanel(UIPanel controlledPanel) => mWindow.Minimize();
		void ITopRightWidgetHost.CloseWidgetPanel(UIPanel controlledPanel) => mWindow.Quit();
		private void OnAccountTab() => ShowLoginMode(LoginMode.Password);
		private void OnCodeTab() => ShowLoginMode(LoginMode.VerificationCode);
		private void OnRegister() => ShowOverlay(Overlay.Register);
		private void OnReset() => ShowOverlay(Overlay.ResetPassword);
		private void OnLoginMethodChanged(OfficialVerificationMethod method)
		{
			PasswordForm.SelectAccountMethod(method);
			// SaveLoginMode persists the new method unless OnOpen is restoring.
			ApplyForms(); SaveLoginMode();
		}
		/// <summary>
		/// Changing the reset method swaps which reset form ApplyForms shows.
		/// </summary>
		private void OnResetMethodChanged(OfficialVerificationMethod method) { HidePasswords(); ApplyForms(); }

		private void OnReturnLogin()
		{
			if (IsBusy) return;
			// In the reset overlay both reset forms are checked, since switching method hides one
			// form without clearing it.
			var editing = CurrentOverlay == Overlay.ResetPassword
					? ResetEmailForm.HasInputContent || ResetPhoneForm.HasInputContent : ActiveForm.HasInputContent;
			if (CurrentOverlay != Overlay.None && editing)
				UIPopUpConfirmCancel.Open(LanKit.GetLan("auth.returnConfirm"), () => { mDialogClosedFrame = Time.frameCount; ReturnToLogin(); },
					() => { mDialogClosedFrame = Time.frameCount; ActiveForm.FocusValidationTarget(0); },
						LanKit.GetLan("auth.unsavedHint"), LanKit.GetLan("auth.returnAction"), LanKit.GetLan("auth.keepEditing"), this);
			else ReturnToLogin();
		}
		/// <summary>
		/// Clears only the overlay's forms; the login forms keep their inputs.
		/// </summary>
		private void ReturnToLogin()
		{
			if (CurrentOverlay == Overlay.Register) RegisterForm.ClearInputs();
			if (CurrentOverlay == Overlay.ResetPassword) { ResetEmailForm.ClearInputs(); ResetPhoneForm.ClearInputs(); }
			ShowOverlay(Overlay.None);
		}

		/// <summary>
		/// An overlay takes priority over the login mode, e.g. ResetPassword with Phone selected
		/// gives ResetPhoneForm whatever CurrentLoginMode is.
		/// </summary>
		private OfficialLaunchForm ActiveForm => CurrentOverlay == Overlay.Register ? RegisterForm
				: CurrentOverlay == Overlay.ResetPassword ? (ResetMethodSelector.CurrentMethod == OfficialVerificationMethod.Email ? ResetEmailForm : ResetPhoneForm)
				: (CurrentLoginMode == LoginMode.Password ? PasswordForm : PhoneCodeForm);

		public void ShowLoginMode(LoginMode mode)
		{
			// Ignored while busy or while an overlay is open, so callers must clear the overlay
			// first, as OnOpen and OnAuthResult do.
			if (IsBusy || CurrentOverlay != Overlay.None) return;
			CurrentLoginMode = mode; CollapseSelectors(); HidePasswords(); ApplyForms(); SaveLoginMode();
		}
		public void ShowOverlay(Overlay overlay) { if (IsBusy) return; CurrentOverlay = overlay; CollapseSelectors(); HidePasswords(); ApplyForms(); }

		private void ApplyForms()
		{
			// Stops the previous form from taking focus later, after it has been replaced.
			mPresentedForm?.CancelPendingFocus();
			var overlay = CurrentOverlay != Overlay.None; var code = CurrentLoginMode == LoginMode.VerificationCode;
			var reset = CurrentOverlay == Overlay.ResetPassword; var resetEmail = ResetMethodSelector.CurrentMethod == OfficialVerificationMethod.Email;
			CodeLoginGroup.gameObject.SetActive(code); ResetGroup.gameObject.SetActive(reset);
			PasswordForm.gameObject.SetActive(!code); PhoneCodeForm.gameObject.SetActive(code);
			BtnAccountTab.SetTabSelected(!code); BtnCodeTab.SetTabSelected(code);
			LoginMethodSelector.gameObject.SetActive(!code); ModalLayer.gameObject.SetActive(overlay);
			RegisterForm.gameObject.SetActive(CurrentOverlay == Overlay.Register);
			ResetEmailForm.gameObject.SetActive(reset && resetEmail); ResetPhoneForm.gameObject.SetActive(reset && !resetEmail);
			ResetMethodSelector.gameObject.SetActive(reset); BtnReturnLogin.gameObject.SetActive(CurrentOverlay == Overlay.Register);
			LoginSurface.interactable = LoginSurface.blocksRaycasts = !overlay;
			WindowControls.interactable = WindowControls.blocksRaycasts = !overlay;
			// The motion replays only when the active form changes; overlays use the modal motion,
			// login views use the login motion.
			ActiveForm.PrepareForShow();
			if (mPresentedForm != ActiveForm)
			{
				mPresentedForm = ActiveForm;
				var motion = overlay ? mModalMotion : mLoginMotion;
				motion.HideImmediate();
				motion.Show(null);
			}
		}
		private void CollapseSelectors() { LoginMethodSelector.Collapse(); ResetMethodSelector.Collapse(); }
		private void HidePasswords() { foreach (var form in mForms) form.HidePasswords(); }
		private void SaveLoginMode()
		{
			if (!Application.isPlaying || mRestoringLoginMode) return;
			// VerificationCode always stores PhoneCode; password mode stores Mail or Phone
			// password from the account method.
			var mode = CurrentLoginMode == LoginMode.VerificationCode ? AccountLoginMode.PhoneCode
					: PasswordForm.AccountMethod == OfficialVerificationMethod.Email ? AccountLoginMode.MailPassword : AccountLoginMode.PhonePassword;
			this.GetUtility<ISettingStorage>()?.Save("Account_LoginMode", mode);
		}
		private void OnPreferenceChanged(bool value)
		{
			// The toggle value is ignored; both toggles are read and sent together.
			if (Application.isPlaying) this.SendCommand(new LaunchLoginPreferenceCommand { RememberPassword = PasswordForm.RememberPassword.isOn, AutoLogin = PasswordForm.AutoLogin.isOn });
		}

		private void OnLoginProtocolChanged(bool accepted)
		{
			if (!Application.isPlaying) return;
			this.GetUtility<ISettingStorage>()?.Save("Account_LoginProtocolAccepted", accepted);
		}
		private void OnSubmit() => Submit(false);
		private void OnSendCode() => Submit(true);

		private void Submit(bool sendCode)
		{
			if (IsBusy || !Application.isPlaying) return;
			var form = ActiveForm;
			// Send-code is dropped for forms with no send button or during a cooldown.
			if (sendCode && (form.BtnSendCode == null || form.IsCoolingDown)) return;
			// Any form other than the four named ones, here PasswordForm, maps to PasswordLogin.
			var action = form == RegisterForm ? (sendCode ? OfficialLaunchAuthAction.SendRegisterCode : OfficialLaunchAuthAction.Register)
					: form == ResetEmailForm ? (sendCode ? OfficialLaunchAuthAction.SendResetEmailCode : OfficialLaunchAuthAction.ResetEmail)
					: form == ResetPhoneForm ? (sendCode ? OfficialLaunchAuthAction.SendResetPhoneCode : OfficialLaunchAuthAction.ResetPhone)
					: form == PhoneCodeForm ? (sendCode ? OfficialLaunchAuthAction.SendLoginPhoneCode : OfficialLaunchAuthAction.PhoneCodeLogin)
					: OfficialLaunchAuthAction.PasswordLogin;
			// Fields[0] is the account everywhere; PasswordForm has its password in Fields[1],
			// while other forms have the code in [1], password in [2] and confirmation in [3]. A
			// two-field form sends null for both passwords.
			var command = new OfficialLaunchAuthCommand
			{
				RequestId = Guid.NewGuid().ToString(), Action = action,
				OnRegistrationSignedIn = () => UIPopUpSingleBtn.Open(LanKit.GetLan("auth.registered"), null, "", this),
				Account = form.Fields[0].Input.text,
				Password = form == PasswordForm ? form.Fields[1].Input.text
					: form.Fields.Length > 2 ? form.Fields[2].Input.text : null,
				ConfirmPassword = form.Fields.Length > 3 ? form.Fields[3].Input.text : null,
				VerificationCode = form == PasswordForm ? null : form.Fields[1].Input.text,
				ProtocolAccepted = form.Protocol != null && form.Protocol.isOn,
				RememberPassword = PasswordForm.RememberPassword.isOn,
			};
			string validation;
			// Password login checks the account against the selected method first; email input is
			// trimmed before checking, phone input is not.
			if (form == PasswordForm && !(PasswordForm.AccountMethod == OfficialVerificationMethod.Email
					? AccountCredentialRules.TryValidateEmail(command.Account?.Trim(), out validation)
					: AccountCredentialRules.TryValidateMainlandChinaPhone(command.Account, out validation)))
			{ ShowMessage(validation, form, 0); return; }
			var validationIndex = 0;
			// Validate returns the message and the index of the field to focus.
			validation = command.Validate(out validationIndex);
			if (validation != null) { ShowMessage(validation, form, validationIndex); return; }
			// Stores the current toggle states before sending.
			OnPreferenceChanged(false);
			// The id is stored before SendCommand, so a result raised during SendCommand is still
			// matched.
			ListenForResults(); mRequestId = command.RequestId; mRequestForm = form; SetBusy(true);
			this.SendCommand(command);
		}
		private void OnAuthResult(OfficialLaunchAuthResult result)
		{
			// Results for other or stale requests are ignored.
			if (mRequestId == null || result.RequestId != mRequestId) return;
			// The account is read before SetBusy clears mRequestForm and before ReturnToLogin
			// clears the overlay forms.
			var form = mRequestForm; var account = form.Fields[0].Input.text.Trim();
			SetBusy(false);
			// Failures show the message without refocusing any field.
			if (!result.Success) { ShowMessage(result.Message); return; }
			if (result.SignedIn) { CloseSelf(); return; }
			if (OfficialLaunchAuthCommand.IsSendCode(result.Action))
				form.StartCodeCooldown(result.CooldownSeconds > 0 ? result.CooldownSeconds : 60f);
			else
			{
				// After a successful register or reset the panel returns to password login with
				// that account filled in and the password fields cleared.
				ReturnToLogin(); ShowLoginMode(LoginMode.Password);
				LoginMethodSelector.Select(AccountCredentialRules.TryValidateEmail(account, out _)
						? OfficialVerificationMethod.Email : OfficialVerificationMethod.Phone);
				PasswordForm.Fields[0].Input.SetTextWithoutNotify(account); PasswordForm.ClearPasswordDrafts();
				PasswordForm.RefreshControls();
			}
			ShowMessage(result.Message);
		}
		private void SetBusy(bool busy)
		{
			// Request tracking is cleared only when leaving the busy state.
			if (!busy) { mRequestId = null; mRequestForm = null; }
			foreach (var form in mForms) form.SetBusy(busy);
			ActiveForm.RefreshControls();
			BtnAccountTab.interactable = BtnCodeTab.interactable = BtnRegister.interactable = BtnReset.interactable = BtnReturnLogin.interactable = BtnModalBack.interactable = !busy;
			LoginMethodSelector.BtnToggle.interactable = ResetMethodSelector.BtnToggle.interactable = !busy;
			// Window controls stay disabled while an overlay is open, matching ApplyForms.
			WindowControls.interactable = !busy && CurrentOverlay == Overlay.None;
			if (busy) CollapseSelectors();
		}
		private void ShowMessage(string message, SteamLaunchForm form = null, int fieldIndex = -2)
		{
			// A blank message falls back to the generic failure text; closing refocuses the given
			// field only when a form is passed.
			UIPopUpSingleBtn.Open(new UIPopUpSingleBtnData(string.IsNullOrWhiteSpace(message) ? LanKit.GetLan("common.requestFailed") : message,
					() => { mDialogClosedFrame = Time.frameCount; if (form != null) form.FocusValidationTarget(fieldIndex); }, "") { OwnerPanel = this });
		}
		private void ListenForResults()
		{
			if (mListening) return;
			this.RegisterEvent<OfficialLaunchAuthResult>(OnAuthResult);
			mListening = true;
		}
		private void StopListening()
		{
			if (!mListening) return;
			this.UnRegisterEvent<OfficialLaunchAuthResult>(OnAuthResult);
			mListening = false;
		}
		/// <summary>
		/// Commands, events and utilities used by this panel resolve through GameApp.Interface.
		/// </summary>
		public IArchitecture GetArchitecture() => GameApp.Interface;

		protected override void ClearUIComponents()
		{
			TmpVersion = null;
			WindowControls = null;
			BtnMinimize = null;
			BtnClose = null;
			LoginSurface = null;
			BtnAccountTab = null;
			AccountUnderline = null;
			BtnCodeTab = null;
			CodeUnderline = null;
			PasswordForm = null;
			LoginMethodSelector = null;
			BtnRegister = null;
			BtnReset = null;
			CodeLoginGroup = null;
			PhoneCodeForm = null;
			ModalLayer = null;
			RegisterForm = null;
			ResetGroup = null;
			ResetEmailForm = null;
			ResetPhoneForm = null;
			ResetMethodSelector = null;
			BtnModalBack = null;
			BtnReturnLogin = null;
			// Goes through the setter, so the next read of mData creates a fresh empty data
			// object.
			mData = null;
		}
		public UIPanelLaunchOfficialData Data => mData;
		private UIPanelLaunchOfficialData mData
		{
			// Created on first read, so mData is never null.
			get => mPrivateData ?? (mPrivateData = new UIPanelLaunchOfficialData());
			// Also stores the value into the base class's mUIData.
			set { mUIData = value; mPrivateData = value; }
		}
	}
}
