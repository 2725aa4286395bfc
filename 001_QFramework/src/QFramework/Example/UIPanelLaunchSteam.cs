/*
 * Drives a launch login panel made of a login form and two modal overlays, one for registering and
 * one for resetting a password. Submit reads the active form's fields into a
 * SteamLaunchAuthCommand and validates it. It then records a request id and the sending form,
 * marks the panel busy and sends the command. OnAuthResult accepts only the result event whose id
 * matches. It clears busy, then closes the panel, starts a code cooldown or returns to login.
 * OnOpen restores the toggles and a saved account from ISettingStorage. Update maps Enter, Escape
 * and Tab to these actions unless the panel is busy or a dialog is up.
 */
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example {
public class UIPanelLaunchSteamData : UIPanelData {
}

public class UIPanelLaunchSteam : UIPanel, IController,
    ITopRightWidgetHost {
    /// <summary>
    /// None shows the login surface. Register and ResetPassword show the modal layer with their own
    /// form.
    /// </summary>
    public enum Overlay {
        None,
        Register,
        ResetPassword
    }

    public Overlay CurrentOverlay { get; private set; }
    /// <summary>
    /// Busy is tied to mRequestId: Submit sets it and SetBusy(false) clears it.
    /// </summary>
    public bool IsBusy => mRequestId != null;

    protected override void OnInit(IUIData uiData = null) {
        mData = uiData as UIPanelLaunchSteamData ?? new UIPanelLaunchSteamData();
        // The forms are reinitialized on every OnInit. Listeners are bound only once, guarded by
        // mBound, so repeated OnInit calls add no duplicate handlers.
        PasswordForm.Initialize(); RegisterForm.Initialize(); ResetForm.Initialize();
        PasswordForm.ConfigureAccountInput(false);
        RegisterForm.ConfigureAccountInput(false); ResetForm.ConfigureAccountInput(false);
        if (mBound) return;
        BtnRegister.onClick.AddListener(OnRegister); BtnReset.onClick.AddListener(OnReset);
        BtnReturnLogin.onClick.AddListener(OnReturnLogin); BtnModalBack.onClick.AddListener(OnReturnLogin);
        PasswordForm.BtnSubmit.onClick.AddListener(OnLoginSubmit);
        RegisterForm.BtnSubmit.onClick.AddListener(OnRegisterSubmit); ResetForm.BtnSubmit.onClick.AddListener(OnResetSubmit);
        RegisterForm.BtnSendCode.onClick.AddListener(OnSendRegisterCode); ResetForm.BtnSendCode.onClick.AddListener(OnSendResetCode);
        PasswordForm.RememberPassword?.onValueChanged.AddListener(OnRememberPasswordChanged);
        // AutoLogin shares the RememberPassword handler because that handler always sends the
        // current state of both toggles together.
        PasswordForm.AutoLogin?.onValueChanged.AddListener(OnRememberPasswordChanged);
        PasswordForm.Protocol?.onValueChanged.AddListener(OnLoginProtocolChanged);
        mWindow = new LaunchLoginWindow(this, () => UIKit.HidePanel<UIPanelLaunchSteam>(), () => UIKit.ShowPanel<UIPanelLaunchSteam>());
        mBound = true;
    }

    protected override void OnOpen(IUIData uiData = null) {
        // Opening without data keeps the data from the previous OnInit or OnOpen.
        mData = uiData as UIPanelLaunchSteamData ?? mData;
        if (TmpVersion != null) TmpVersion.text = "v" + Application.version;
        // Setting mPresentedForm to null makes the ShowOverlay call at the end replay the show
        // motion.
        mWindow.Open(); mPresentedForm = null; ClearInputs();
        if (Application.isPlaying) {
            ListenForResults();
            var storage = this.GetUtility<ISettingStorage>();
            // Protocol is set through isOn, so a change fires OnLoginProtocolChanged, which saves
            // the loaded value back. The other two toggles are restored without notify, so
            // restoring them sends no preference command.
            if (PasswordForm.Protocol != null) PasswordForm.Protocol.isOn = storage?.Load<bool>("Account_LoginProtocolAccepted", false) == true;
            if (PasswordForm.AutoLogin != null) PasswordForm.AutoLogin.SetIsOnWithoutNotify(storage?.Load<bool>("Account_AutoLoginEnabled", false) == true);
            bool remember = storage?.Load<bool>("Account_RememberPasswordEnabled", false) == true;
            if (PasswordForm.RememberPassword != null) PasswordForm.RememberPassword.SetIsOnWithoutNotify(remember);
            string account = storage?.Load<string>("Account_SavedUserName", string.Empty);
            // The saved account is filled in only if it passes email validation. The saved
            // password is filled in only when remember-password is on.
            if (AccountCredentialRules.TryValidateEmail(account, out _)) { PasswordForm.Fields[0].Input.SetTextWithoutNotify(account);
                if (remember) PasswordForm.Fields[1].Input.SetTextWithoutNotify(storage.Load<string>("Account_SavedPassword", string.Empty));
            }
            PasswordForm.RefreshControls();
        }
        ShowOverlay(Overlay.None);
    }

    protected override void OnHide() { HidePasswords(); mWindow?.Hide(); }
    /// <summary>
    /// Results stop being handled and busy state is dropped before the inputs are wiped.
    /// </summary>
    protected override void OnClose() { StopListening(); SetBusy(false); ClearInputs(); mWindow?.Close(); }

    protected override void OnBeforeDestroy() {
        StopListening();
        if (mBound) {
            BtnRegister.onClick.RemoveListener(OnRegister); BtnReset.onClick.RemoveListener(OnReset);
            BtnReturnLogin.onClick.RemoveListener(OnReturnLogin); BtnModalBack.onClick.RemoveListener(OnReturnLogin);
            PasswordForm.BtnSubmit.onClick.RemoveListener(OnLoginSubmit);
            RegisterForm.BtnSubmit.onClick.RemoveListener(OnRegisterSubmit); ResetForm.BtnSubmit.onClick.RemoveListener(OnResetSubmit);
            RegisterForm.BtnSendCode.onClick.RemoveListener(OnSendRegisterCode); ResetForm.BtnSendCode.onClick.RemoveListener(OnSendResetCode);
            PasswordForm.RememberPassword?.onValueChanged.RemoveListener(OnRememberPasswordChanged);
            PasswordForm.AutoLogin?.onValueChanged.RemoveListener(OnRememberPasswordChanged);
            PasswordForm.Protocol?.onValueChanged.RemoveListener(OnLoginProtocolChanged);
        }
        base.OnBeforeDestroy();
    }

    private void Update() {
        RegisterForm.TickCooldown(); ResetForm.TickCooldown();
        var popup = UIKit.GetPanel<UIPopUpSingleBtn>(); var confirm = UIKit.GetPanel<UIPopUpConfirmCancel>();
        // The dialog callbacks store the frame on which they closed. Returning on that frame stops
        // the key that closed a dialog from also acting on this panel.
        if (IsBusy || Time.frameCount == mDialogClosedFrame || popup != null && popup.gameObject.activeInHierarchy || confirm != null && confirm.gameObject.activeInHierarchy) return;
        var input = NativeUIInput.For(this);
        if (input.GetKeyDown(KeyCode.Return) || input.GetKeyDown(KeyCode.KeypadEnter)) {
            // Enter submits whichever form is on screen, matching ActiveForm.
            if (CurrentOverlay == Overlay.Register) OnRegisterSubmit();
            else if (CurrentOverlay == Overlay.ResetPassword) OnResetSubmit();
            else OnLoginSubmit();
            return;
        }
        if (input.GetKeyDown(KeyCode.Escape) && CurrentOverlay != Overlay.None) OnReturnLogin();
        // Tab moves focus, passing whether either Shift key is held.
        if (input.GetKeyDown(KeyCode.Tab)) ActiveForm.MoveFocus(input.GetKey(KeyCode.LeftShift) || input.GetKey(KeyCode.RightShift));
    }

    void ITopRightWidgetHost.MinimizeWidgetPanel(UIPanel controlledPanel) => mWindow.Minimize();
    void ITopRightWidgetHost.CloseWidgetPanel(UIPanel controlledPanel) => mWindow.Quit();

    private void OnRegister() => ShowOverlay(Overlay.Register);
    private void OnReset() => ShowOverlay(Overlay.ResetPassword);
    private void OnReturnLogin() {
        if (IsBusy) return; bool conflict = ActiveForm.HasInputContent;
        // Confirmation is asked only on an overlay whose form has content. Cancelling records the
        // frame and focuses field 0.
        if (CurrentOverlay != Overlay.None && conflict) UIPopUpConfirmCancel.Open(LanKit.GetLan("auth.returnConfirm"), () => { mDialogClosedFrame = Time.frameCount; ReturnToLogin(); }, () => { mDialogClosedFrame = Time.frameCount; ActiveForm.FocusValidationTarget(0); }, LanKit.GetLan("auth.unsavedHint"), LanKit.GetLan("auth.returnAction"), LanKit.GetLan("auth.keepEditing"), this);
        else ReturnToLogin();
    }
    private void ReturnToLogin() {
        // Clearing the overlay form before hiding it means reopening that overlay starts empty.
        if (CurrentOverlay == Overlay.Register) RegisterForm.ClearInputs();
        if (CurrentOverlay == Overlay.ResetPassword) ResetForm.ClearInputs();
        ShowOverlay(Overlay.None);
    }
    private void OnLoginSubmit() => Submit(SteamLaunchAuthAction.Login, PasswordForm);
    private void OnRegisterSubmit() => Submit(SteamLaunchAuthAction.Register, RegisterForm);
    private void OnResetSubmit() => Submit(SteamLaunchAuthAction.ResetPassword, ResetForm);
    private void OnSendRegisterCode() => Submit(SteamLaunchAuthAction.SendRegisterCode, RegisterForm);
    private void OnSendResetCode() => Submit(SteamLaunchAuthAction.SendResetCode, ResetForm);

    /// <summary>
    /// The enabled argument is ignored; both toggles are read directly, so Submit can call this
    /// with false to persist the current states.
    /// </summary>
    private void OnRememberPasswordChanged(bool enabled) {
        if (!Application.isPlaying) return;
        this.SendCommand(new LaunchLoginPreferenceCommand {
            RememberPassword = PasswordForm.RememberPassword != null && PasswordForm.RememberPassword.isOn,
            AutoLogin = PasswordForm.AutoLogin != null && PasswordForm.AutoLogin.isOn
        });
    }
    private void OnLoginProtocolChanged(bool accepted) {
        if (!Application.isPlaying) return;
        this.GetUtility<ISettingStorage>()?.Save("Account_LoginProtocolAccepted", accepted);
    }
    private SteamLaunchForm ActiveForm => CurrentOverlay == Overlay.Register ? RegisterForm : CurrentOverlay == Overlay.ResetPassword ? ResetForm : PasswordForm;

    public void ShowOverlay(Overlay overlay) {
        if (IsBusy) return;
        mPresentedForm?.CancelPendingFocus();
        CurrentOverlay = overlay;
        bool modal = overlay != Overlay.None;
        ModalLayer.gameObject.SetActive(modal);
        RegisterForm.gameObject.SetActive(overlay == Overlay.Register);
        ResetForm.gameObject.SetActive(overlay == Overlay.ResetPassword);
        BtnReturnLogin.gameObject.SetActive(overlay == Overlay.Register);
        LoginSurface.interactable = !modal; LoginSurface.blocksRaycasts = !modal;
        WindowControls.interactable = !modal; WindowControls.blocksRaycasts = !modal;
        HidePasswords(); ActiveForm.PrepareForShow();
        // The motion replays only when the presented form changes. Two ShowOverlay(None) calls in
        // a row leave mPresentedForm as PasswordForm, so the second does not animate.
        if (mPresentedForm != ActiveForm) {
            mPresentedForm = ActiveForm; var motion = modal ? mModalMotion : mLoginMotion;
            motion.HideImmediate(); motion.Show();
        }
    }

    private void Submit(SteamLaunchAuthAction action, SteamLaunchForm form) {
        // Only the visible form may submit. Send-code actions are also refused while that form is
        // cooling down.
        if (IsBusy || form != ActiveForm || !Application.isPlaying) return;
        if ((action == SteamLaunchAuthAction.SendRegisterCode || action == SteamLaunchAuthAction.SendResetCode) && form.IsCoolingDown) return;
        // Login takes the password from Fields[1]. Every other action takes it from Fields[2].
        // Forms with more than three fields also supply a code from Fields[1] and a confirmation
        // from Fields[3].
        var command = new SteamLaunchAuthCommand {
            RequestId = System.Guid.NewGuid().ToString(), Action = action,
            OnRegistrationSignedIn = () => UIPopUpSingleBtn.Open(LanKit.GetLan("auth.registered"), null, "", this),
            Email = form.Fields[0].Input.text,
            Password = form.Fields[action == SteamLaunchAuthAction.Login ? 1 : 2].Input.text,
            ConfirmPassword = form.Fields.Length > 3 ? form.Fields[3].Input.text : null,
            VerificationCode = form.Fields.Length > 3 ? form.Fields[1].Input.text : null,
            ProtocolAccepted = form.Protocol != null && form.Protocol.isOn,
            RememberPassword = form.RememberPassword != null && form.RememberPassword.isOn
        };
        // Validate returns the error text plus the index of the field to focus once the message is
        // dismissed.
        var error = command.Validate(out int fi);
        if (error != null) { ShowMessage(error, form, fi); return; }
        OnRememberPasswordChanged(false); ListenForResults();
        // The request id is stored before SendCommand. A result raised while SendCommand is still
        // running therefore still matches.
        mRequestId = command.RequestId; mRequestForm = form; SetBusy(true); this.SendCommand(command);
    }

    private void OnAuthResult(SteamLaunchAuthResult result) {
        // Results with another request id, or arriving when nothing is pending, are dropped.
        if (mRequestId == null || result.RequestId != mRequestId) return;
        var form = mRequestForm;
        // The form and account are captured before SetBusy(false), because SetBusy nulls
        // mRequestForm.
        string account = form.Fields[0].Input.text.Trim();
        SetBusy(false);
        if (!result.Success) { ShowMessage(result.Message); return; }
        if (result.SignedIn) { CloseSelf(); return; }
        // A sent code locks its send button for 60 seconds.
        if (result.Action == SteamLaunchAuthAction.SendRegisterCode || result.Action == SteamLaunchAuthAction.SendResetCode) form.StartCodeCooldown(60f);
        else { ReturnToLogin(); PasswordForm.Fields[0].Input.SetTextWithoutNotify(account);
            PasswordForm.Fields[1].Clear(); PasswordForm.RefreshControls(); }
        ShowMessage(result.Message);
    }

    private void SetBusy(bool busy) {
        if (!busy) { mRequestId = null; mRequestForm = null; }
        PasswordForm.SetBusy(busy); RegisterForm.SetBusy(busy); ResetForm.SetBusy(busy);
        BtnRegister.interactable = BtnReset.interactable = BtnReturnLogin.interactable = BtnModalBack.interactable = !busy;
        // Window controls stay locked while an overlay is shown, matching ShowOverlay.
        WindowControls.interactable = !busy && CurrentOverlay == Overlay.None;
    }

    private void ShowMessage(string message, SteamLaunchForm form = null, int fieldIndex = -2) {
        // A blank or missing message falls back to the common.requestFailed text. Dismissing the
        // popup records the frame and, when a form is given, focuses fieldIndex.
        UIPopUpSingleBtn.Open(new UIPopUpSingleBtnData(string.IsNullOrWhiteSpace(message)
            ? LanKit.GetLan("common.requestFailed") : message, () => { mDialogClosedFrame = Time.frameCount;
                if (form != null) form.FocusValidationTarget(fieldIndex); }, "") { OwnerPanel = this });
    }

    private void ListenForResults() {
        // mListening keeps OnAuthResult registered at most once, although OnOpen and Submit both
        // call this method.
        if (mListening) return; this.RegisterEvent<SteamLaunchAuthResult>(OnAuthResult); mListening = true;
    }
    private void StopListening() {
        if (!mListening) return; this.UnRegisterEvent<SteamLaunchAuthResult>(OnAuthResult); mListening = false;
    }

    /// <summary>
    /// GetUtility, SendCommand and RegisterEvent on this controller resolve through this
    /// architecture.
    /// </summary>
    public QFramework.IArchitecture GetArchitecture() => GameApp.Interface;

    private void HidePasswords() {
        foreach (var field in PasswordForm.Fields) field.HidePassword();
        foreach (var field in RegisterForm.Fields) field.HidePassword();
        foreach (var field in ResetForm.Fields) field.HidePassword();
    }

    private void ClearInputs() { PasswordForm.ClearInputs(); RegisterForm.ClearInputs(); ResetForm.ClearInputs(); }
    private bool mBound, mListening;
    private string mRequestId;
    private SteamLaunchForm mRequestForm;
    /// <summary>
    /// At -1, no frame matches before a dialog has closed.
    /// </summary>
    private int mDialogClosedFrame = -1;
    private LaunchLoginWindow mWindow;

    [SerializeField] private ObviTroVisibilityMotion mLoginMotion;
    [SerializeField] private ObviTroVisibilityMotion mModalMotion;
    private SteamLaunchForm mPresentedForm;

    public const string Name = "UIPanelLaunchSteam";

    [SerializeField] public TMPro.TextMeshProUGUI TmpVersion;
    [SerializeField] public CanvasGroup WindowControls;
    [SerializeField] public Button BtnMinimize;
    [SerializeField] public Button BtnClose;
    [SerializeField] public CanvasGroup LoginSurface;
    [SerializeField] public Button BtnRegister;
    [SerializeField] public Button BtnReset;
    [SerializeField] public UIPanelLaunchSteam_PasswordForm PasswordForm;
    [SerializeField] public RectTransform ModalLayer;
    [SerializeField] public UIPanelLaunchSteam_RegisterForm RegisterForm;
    [SerializeField] public UIPanelLaunchSteam_ResetForm ResetForm;
    [SerializeField] public Button BtnModalBack;
    [SerializeField] public Button BtnReturnLogin;

    protected override void ClearUIComponents() {
        TmpVersion = null; WindowControls = null; BtnMinimize = null; BtnClose = null;
        LoginSurface = null; BtnRegister = null; BtnReset = null; PasswordForm = null;
        ModalLayer = null; RegisterForm = null; ResetForm = null; BtnModalBack = null; BtnReturnLogin = null;
        mData = null;
    }
    public UIPanelLaunchSteamData Data => mData;
    private UIPanelLaunchSteamData mPrivateData;
    private UIPanelLaunchSteamData mData {
        get => mPrivateData ?? (mPrivateData = new UIPanelLaunchSteamData());
        // The setter keeps the base mUIData in step. The getter builds a fresh empty data object
        // on demand, for example after ClearUIComponents sets it to null, without writing that
        // object to mUIData.
        set { mUIData = value; mPrivateData = value; }
    }
}
}
