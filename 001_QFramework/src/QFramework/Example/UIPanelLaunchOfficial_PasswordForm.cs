/*
 * Runs a login form that switches between email and phone accounts. Both methods share one
 * password field, Fields[1], and each method keeps its own password draft. SelectAccountMethod
 * saves the outgoing draft and loads the incoming one. It then shows only the matching account
 * field, puts that field into Fields[0] and refreshes the form's controls. Edits to the phone
 * field also refresh the controls.
 */
using UnityEngine;

namespace QFramework.Example {
public class UIPanelLaunchOfficial_PasswordForm : OfficialLaunchForm {
    public OfficialVerificationMethod AccountMethod { get; private set; }
    private string mEmailPassword = string.Empty;
    private string mPhonePassword = string.Empty;

    [SerializeField] public SteamLaunchField EmailAccount;
    [SerializeField] public SteamLaunchField PhoneAccount;

    public override void Initialize() {
        base.Initialize();
        PhoneAccount.Initialize();
        // Removing the listener before adding it means a second Initialize call does not subscribe
        // OnPhoneChanged twice.
        PhoneAccount.Input.onValueChanged.RemoveListener(OnPhoneChanged);
        PhoneAccount.Input.onValueChanged.AddListener(OnPhoneChanged);
    }

    protected override void OnBeforeDestroy() {
        if (PhoneAccount != null) PhoneAccount.Input.onValueChanged.RemoveListener(OnPhoneChanged);
        base.OnBeforeDestroy();
    }

    private void OnPhoneChanged(string value) => RefreshControls();

    public void SelectAccountMethod(OfficialVerificationMethod method) {
        if (AccountMethod != method) {
            // Drafts are swapped only when the method really changes. Example: "abc" is typed
            // under Email and then Phone is picked. mEmailPassword becomes "abc", and the field
            // shows mPhonePassword without raising change events. Any method other than Email
            // saves into the phone draft.
            if (AccountMethod == OfficialVerificationMethod.Email) mEmailPassword = Fields[1].Input.text;
            else mPhonePassword = Fields[1].Input.text;
            Fields[1].Input.SetTextWithoutNotify(method == OfficialVerificationMethod.Email ? mEmailPassword : mPhonePassword);
            Fields[1].HidePassword();
        }
        AccountMethod = method;
        EmailAccount.gameObject.SetActive(method == OfficialVerificationMethod.Email);
        PhoneAccount.gameObject.SetActive(method == OfficialVerificationMethod.Phone);
        // Fields[0] is replaced, so code that reads Fields[0] afterwards sees the visible account
        // input.
        Fields[0] = method == OfficialVerificationMethod.Email ? EmailAccount : PhoneAccount;
        ConfigureAccountInput(method == OfficialVerificationMethod.Phone);
        RefreshControls();
    }

    public override void ClearInputs() {
        ClearPasswordDrafts();
        EmailAccount.Clear();
        PhoneAccount.Clear();
        base.ClearInputs();
    }

    public void ClearPasswordDrafts() {
        // Both drafts are emptied along with the visible field, so switching methods after a clear
        // cannot bring back an old password.
        mEmailPassword = mPhonePassword = string.Empty;
        Fields[1].Clear();
    }
    public void Clear() { }
    public override string ComponentName => nameof(UIPanelLaunchOfficial_PasswordForm);
}
}
