/*
 * Saves the two login preferences and deletes stored secrets they no longer allow. Turning off
 * remember-password deletes the saved password. Turning off auto-login clears the session model's
 * saved credentials and both stored tokens. Without storage, only the model is cleared.
 */
#nullable enable

using QFramework;
using UnityEngine;

public sealed class LaunchLoginPreferenceCommand : AbstractCommand
{
    public bool AutoLogin;
    public bool RememberPassword;

    protected override void OnExecute()
    {
        ISettingStorage? storage = this.GetUtility<ISettingStorage>();
        storage?.Save("Account_AutoLoginEnabled", AutoLogin);
        storage?.Save("Account_RememberPasswordEnabled", RememberPassword);
        if (!RememberPassword)
        {
            storage?.DeleteKey("Account_SavedPassword");
        }
        if (!AutoLogin)
        {
            this.GetModel<AccountSessionModel>().ForgetSavedCredentials();
            storage?.DeleteKey("Account_AccessToken");
            storage?.DeleteKey("Account_RefreshToken");
        }
    }
}
