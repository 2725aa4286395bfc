/*
 * Drives a sign-in style form: it ties a set of input fields and toggles to the state of the
 * submit and send-code buttons, runs a send-code cooldown, and moves keyboard focus between
 * fields. Initialize must run once before listeners or cached state exist. After that, input,
 * toggle, busy and cooldown changes all flow into RefreshControls, which rewrites the localized
 * labels and button interactability. Focus is never set directly. It goes through one tracked
 * coroutine that waits until the target's text is laid out, and a busy state, a disable or a
 * destroy cancels it. The three concrete forms at the end add a component name and an empty Clear.
 */
using System.Collections;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QFramework.Example
{
    public abstract class SteamLaunchForm : UIElement
    {
        /// <summary>
        /// Language key for the submit label while the form is not busy; while busy the label uses
        /// "common.processing" instead.
        /// </summary>
        [SerializeField] private string submitLanguageId = "auth.signInAction";
        [SerializeField] public SteamLaunchField[] Fields;
        [SerializeField] public Button BtnSubmit;
        [SerializeField] public Button BtnSendCode;
        [SerializeField] public Toggle Protocol;
        [SerializeField] public Toggle RememberPassword;
        [SerializeField] public Toggle AutoLogin;
        [SerializeField] public TMP_Text SubmitLabel;
        [SerializeField] public TMP_Text SendCodeLabel;

        private IUnRegister mLanguageRegistration;
        private readonly AuthCaptchaCooldown mCooldown = new();
        private bool mInitialized;
        /// <summary>
        /// Snapshot of the fields that received OnInputChanged listeners, so teardown removes them
        /// from the same objects.
        /// </summary>
        private SteamLaunchField[] mBoundFields;
        private bool mBusy;
        /// <summary>
        /// Last whole-second cooldown value applied to the UI, letting TickCooldown skip refreshes
        /// when the count has not changed.
        /// </summary>
        private int mSecondsLeft;
        private string mSubmitDefault;
        private string mSendDefault;
        /// <summary>
        /// Handle of the single running focus coroutine, or null when none is pending.
        /// </summary>
        private Coroutine mPendingFocus;

        public bool IsCoolingDown => mCooldown.IsCoolingDown;

        public virtual void Initialize()
        {
            // Repeat calls return here, so listeners are never added twice to the same fields.
            if (mInitialized) return;

            mInitialized = true;
            ConfigureToggleLabels();
            // A shallow copy of the array, so later changes to the public Fields array do not
            // change which fields teardown unhooks.
            mBoundFields = (SteamLaunchField[])Fields.Clone();
            mSubmitDefault = SubmitLabel != null ? SubmitLabel.text : string.Empty;
            mSendDefault = SendCodeLabel != null ? SendCodeLabel.text : string.Empty;

            foreach (var field in Fields)
            {
                field.Initialize();
                field.Input.onValueChanged.AddListener(OnInputChanged);
            }

            if (Protocol != null)
                Protocol.onValueChanged.AddListener(OnProtocolChanged);

            RefreshControls();
        }

        public void ConfigureToggleLabels()
        {
            SetToggleLabel(RememberPassword, "auth.rememberPassword");
            SetToggleLabel(AutoLogin, "auth.autoLogin");
        }

        private static void SetToggleLabel(Toggle toggle, string key)
        {
            if (toggle == null) return;
            // Passing true includes inactive children, so labels under hidden parts of the toggle
            // also get the key.
            foreach (var label in toggle.GetComponentsInChildren<UILanguageText>(true))
                label.LanguageId = key;
        }

        protected override void OnBeforeDestroy()
        {
            CancelPendingFocus();
            // Without Initialize no listeners were added, so there is nothing to remove.
            if (!mInitialized) return;

            foreach (var field in mBoundFields)
                field.Input.onValueChanged.RemoveListener(OnInputChanged);

            if (Protocol != null)
                Protocol.onValueChanged.RemoveListener(OnProtocolChanged);
        }

        private void OnEnable()
        {
            // Registered on every enable and removed on disable, so language changes refresh
            // labels only while the form is active; the explicit refresh catches a language switch
            // that happened while it was disabled.
            mLanguageRegistration = GameApp.Interface.RegisterEvent<LanguageDisplayChangedEvent>(_ => RefreshLabels());
            if (mInitialized)
                RefreshLabels();
        }

        private void OnDisable()
        {
            mLanguageRegistration?.UnRegister();
            mLanguageRegistration = null;
            CancelPendingFocus();
        }

        private void OnInputChanged(string value)
        {
            RefreshControls();
        }

        private void OnProtocolChanged(bool value)
        {
            RefreshControls();
        }

        public void SetBusy(bool busy)
        {
            // Going busy cancels a pending focus first, and FocusWhenReady also stops looping once
            // mBusy is set.
            if (busy) CancelPendingFocus();
            mBusy = busy;
            foreach (var field in Fields)
            {
                field.Input.interactable = !busy;
                if (field.BtnEye != null)
                    field.BtnEye.interactable = !busy;
            }
            if (Protocol != null) Protocol.interactable = !busy;
            if (RememberPassword != null) RememberPassword.interactable = !busy;
            if (AutoLogin != null) AutoLogin.interactable = !busy;

            RefreshLabels();
            RefreshControls();
        }

        public void StartCodeCooldown(float seconds = 60)
        {
            mCooldown.Start(seconds);
            TickCooldown();
        }

        public void TickCooldown()
        {
            var secs = mCooldown.GetSecondsLeft();
            // GetSecondsLeft is compared with the last applied value, so calling this often is
            // cheap: going from 42 to 42 returns here, and 42 to 41 updates the label and button.
            if (mSecondsLeft == secs) return;
            mSecondsLeft = secs;
            RefreshLabels();
            RefreshControls();
        }

        public void RefreshControls()
        {
            // Inactive forms skip the update entirely; OnEnable refreshes the labels when the form
            // becomes active again.
            if (!gameObject.activeInHierarchy) return;
            RefreshLabels();
            if (BtnSubmit != null) BtnSubmit.interactable = !mBusy;
            // Send-code stays locked both while busy and for the whole cooldown, whatever the
            // field contents.
            if (BtnSendCode != null) BtnSendCode.interactable = !mBusy && !IsCoolingDown;
        }

        private void RefreshLabels()
        {
            if (SubmitLabel != null)
                SubmitLabel.text = mBusy ? LanKit.GetLan("common.processing") : LanKit.GetLan(submitLanguageId);
            if (SendCodeLabel != null)
                SendCodeLabel.text = mCooldown.IsCoolingDown ? LanKit.Format("auth.resendSeconds", mCooldown.GetSecondsLeft()) : LanKit.GetLan("auth.getCode");
        }

        /// <summary>
        /// True when at least one field has non-empty text; an empty Fields array gives false.
        /// </summary>
        public bool HasInputContent => System.Array.Exists(Fields, field => !string.IsNullOrEmpty(field.Input.text));

        public void FocusValidationTarget(int index)
        {
            if (!gameObject.activeInHierarchy || mBusy) return;
            // Index -1 targets the Protocol toggle rather than a field, and it is selected
            // immediately, with no coroutine.
            if (index == -1)
            {
                CancelPendingFocus();
                Protocol?.Select();
                return;
            }
            if (index < 0 || index >= Fields.Length) return;
            RequestFocus(index);
        }

        public void ConfigureAccountInput(bool phone)
        {
            // Applies only to the first field; returning '\0' from a TMP validator makes the input
            // drop the typed character, so only phone or email characters get through.
            Fields[0].Input.onValidateInput = (text, index, character) =>
            {
                bool valid = phone ? AccountCredentialRules.IsValidPhoneInputCharacter(character)
                                   : AccountCredentialRules.IsValidEmailInputCharacter(character);
                return valid ? character : '\0';
            };
        }

        public virtual void ClearInputs()
        {
            CancelPendingFocus();
            foreach (var field in Fields) field.Clear();
            RefreshControls();
        }

        public void PrepareForShow()
        {
            foreach (var field in Fields) field.HidePassword();
            RefreshControls();
            // The isPlaying check keeps editor-time calls from starting a coroutine.
            if (Application.isPlaying && Fields.Length > 0) RequestFocus(0);
        }

        public void MoveFocus(bool backwards)
        {
            if (mBusy) return;
            int currentIndex = -1;
            for (int index = 0; index < Fields.Length; index++)
            {
                if (Fields[index].Input.isFocused) currentIndex = index;
            }
            if (Fields.Length == 0) return;
            // Wraps in either direction: with 3 fields, backwards from 0 gives (0+2)%3 = 2 and
            // forwards from 2 gives (2+1)%3 = 0; if no field is focused, focus goes to field 0.
            int nextIndex = currentIndex < 0 ? 0 : (currentIndex + (backwards ? Fields.Length - 1 : 1)) % Fields.Length;
            RequestFocus(nextIndex);
        }

        private void RequestFocus(int index)
        {
            CancelPendingFocus();
            // Any earlier request is cancelled before this check, so a request made while busy or
            // inactive still clears a stale pending focus.
            if (!isActiveAndEnabled || mBusy) return;
            mPendingFocus = StartCoroutine(FocusWhenReady(Fields[index].Input));
        }

        public void CancelPendingFocus()
        {
            if (mPendingFocus != null) StopCoroutine(mPendingFocus);
            mPendingFocus = null;
        }

        private IEnumerator FocusWhenReady(TMP_InputField input)
        {
            // Remembered so the loop can tell whether the user picked something else while it was
            // waiting.
            var selectionBeforeFocus = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            // Uses real time, so the 20-second limit holds even when the game time scale is zero.
            var deadline = Time.realtimeSinceStartup + 20f;
            yield return null;
            while (isActiveAndEnabled && !mBusy && input != null && input.IsActive())
            {
                var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
                // Another object the user selected wins, so the coroutine gives up rather than
                // stealing focus back.
                if (selected != null && selected != selectionBeforeFocus && selected != input.gameObject)
                    break;
                if (Time.realtimeSinceStartup >= deadline)
                {
                    Debug.LogWarning($"[SteamLaunchForm] 输入框文字准备超时，取消自动聚焦：{input.name}", this);
                    break;
                }
                // The label is rebuilt and the font made ready each frame, and focus is applied
                // only once the text component reports at least one laid-out character and line.
                input.ForceLabelUpdate();
                var textComponent = input.textComponent;
                if (LanguageFontBinding.EnsureReady(textComponent)
                    && textComponent.isActiveAndEnabled && input.IsInteractable())
                {
                    textComponent.ForceMeshUpdate();
                    if (textComponent.textInfo.characterCount > 0 && textComponent.textInfo.lineCount > 0)
                    {
                        input.Select();
                        input.ActivateInputField();
                        break;
                    }
                }
                yield return null;
            }
            // Cleared on every exit path so CancelPendingFocus does not stop a coroutine that has
            // already finished.
            mPendingFocus = null;
        }
    }

    public class UIPanelLaunchSteam_PasswordForm : SteamLaunchForm
    {
        public override string ComponentName => "UIPanelLaunchSteam_PasswordForm";
        public void Clear()
        {
        }
    }

    public class UIPanelLaunchSteam_RegisterForm : SteamLaunchForm
    {
        public override string ComponentName => "UIPanelLaunchSteam_RegisterForm";
        public void Clear()
        {
        }
    }

    public class UIPanelLaunchSteam_ResetForm : SteamLaunchForm
    {
        public override string ComponentName => "UIPanelLaunchSteam_ResetForm";
        public void Clear()
        {
        }
    }
}
