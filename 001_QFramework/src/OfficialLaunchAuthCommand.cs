/*
 * Validates and runs one official-channel account action: password or phone-code login,
 * registration, password reset by email or phone, or sending a verification code. The outcome is
 * reported as a single OfficialLaunchAuthResult event tagged with RequestId. Callers fill the
 * public fields and may call Validate first to get a localized error plus the index of the
 * offending field. OnExecute validates again, dispatches to AccountAuthSystem and, on success,
 * updates the saved user name and password in ISettingStorage. The completed flag lets finish send
 * at most one event, even if several callbacks fire.
 */
using System;
using Newtonsoft.Json;
using QFramework;
using UnityEngine;
using UnityWebSocket;

public sealed class OfficialLaunchAuthCommand : AbstractCommand
{
    public string RequestId;
    public OfficialLaunchAuthAction Action;
    public string Account;
    public string Password;
    public string ConfirmPassword;
    public string VerificationCode;
    public bool ProtocolAccepted;
    public bool RememberPassword;
    /// <summary>
    /// Invoked only when registration succeeds and the response carries an access token, after the
    /// result event has been sent.
    /// </summary>
    public Action OnRegistrationSignedIn;

    public string Validate()
    {
        int unused;
        return Validate(out unused);
    }

    public string Validate(out int fieldIndex)
    {
        return ValidateForChannel(AppChannelRuntime.Channel, out fieldIndex);
    }

    public string ValidateForChannel(string channel)
    {
        int unused;
        return ValidateForChannel(channel, out unused);
    }

    /// <summary>
    /// fieldIndex scheme: -2 means no field (success, wrong channel or undefined action), -1 the
    /// protocol checkbox, 0 the account, 1 the code (or the password for PasswordLogin), 2 the
    /// password and 3 the confirmation.
    /// </summary>
    public string ValidateForChannel(string channel, out int fieldIndex)
    {
        fieldIndex = -2;
        // The channel must equal "official" exactly, with ordinal, case-sensitive comparison.
        if (channel != "official")
        {
            return LanKit.GetLan("auth.wrongOfficialChannel", "当前渠道不支持官网登录界面");
        }

        if (!Enum.IsDefined(typeof(OfficialLaunchAuthAction), Action))
        {
            return LanKit.GetLan("auth.invalidAction", "不支持的认证操作");
        }

        fieldIndex = 0;
        var phoneAction = Action == OfficialLaunchAuthAction.PhoneCodeLogin ||
                          Action == OfficialLaunchAuthAction.ResetPhone ||
                          Action == OfficialLaunchAuthAction.SendResetPhoneCode ||
                          Action == OfficialLaunchAuthAction.SendLoginPhoneCode;
        string message;
        // PasswordLogin uses the login-account rules and the phone actions use the mainland phone
        // rule, which receives Account untrimmed. Every other action validates a trimmed email.
        var accountValid = Action == OfficialLaunchAuthAction.PasswordLogin
            ? AccountCredentialRules.TryValidateLoginAccount(Account?.Trim(), channel, out message)
            : phoneAction
                ? AccountCredentialRules.TryValidateMainlandChinaPhone(Account, out message)
                : AccountCredentialRules.TryValidateEmail(Account?.Trim(), out message);
        if (!accountValid) return message;
        // Send-code actions need only a valid account, so the code, password and protocol checks
        // are skipped for them.
        if (IsSendCode(Action)) return null;
        if (Action != OfficialLaunchAuthAction.PasswordLogin)
        {
            fieldIndex = 1;
            if (string.IsNullOrWhiteSpace(VerificationCode))
                return LanKit.GetLan("auth.enterCode", "请输入验证码");
        }

        fieldIndex = Action == OfficialLaunchAuthAction.PasswordLogin ? 1 : 2;
        // PhoneCodeLogin has no password. PasswordLogin gets its own empty-versus-invalid
        // messages, and other actions return the rule's message.
        if (Action != OfficialLaunchAuthAction.PhoneCodeLogin &&
            !AccountCredentialRules.TryValidatePassword(Password, out message))
        {
            if (Action != OfficialLaunchAuthAction.PasswordLogin) return message;
            return string.IsNullOrWhiteSpace(Password)
                ? LanKit.GetLan("auth.passwordPlaceholder", "请输入密码")
                : LanKit.GetLan("auth.invalidPassword", "请输入有效密码");
        }

        fieldIndex = 3;
        // Confirmation must match for every non-send action other than the two logins, such as
        // Register and both resets.
        if (Action != OfficialLaunchAuthAction.PasswordLogin &&
            Action != OfficialLaunchAuthAction.PhoneCodeLogin &&
            Password != ConfirmPassword)
        {
            return LanKit.GetLan("auth.passwordMismatch", "两次输入的密码不一致");
        }

        // Protocol acceptance is required for every non-send action, logins included.
        if (!ProtocolAccepted)
        {
            fieldIndex = -1;
            return AccountCredentialRules.RegisterProtocolUncheckedMessage;
        }

        fieldIndex = -2;
        return null;
    }

    public static bool IsSendCode(OfficialLaunchAuthAction action)
    {
        return action == OfficialLaunchAuthAction.SendRegisterCode ||
               action == OfficialLaunchAuthAction.SendResetEmailCode ||
               action == OfficialLaunchAuthAction.SendResetPhoneCode ||
               action == OfficialLaunchAuthAction.SendLoginPhoneCode;
    }

    protected override void OnExecute()
    {
        var architecture = this.GetArchitecture();
        var completed = false;
        Action<bool, bool, string, int> finish = (success, signedIn, message, cooldown) =>
        {
            if (completed) return;
            completed = true;
            architecture.SendEvent(new OfficialLaunchAuthResult
            {
                RequestId = RequestId,
                Action = Action,
                Success = success,
                SignedIn = signedIn,
                Message = message,
                CooldownSeconds = cooldown
            });
        };
        // Validation is repeated here with the current AppChannelRuntime.Channel, so a command
        // executed without a prior Validate call still fails fast.
        var error = Validate();
        if (error != null)
        {
            finish(false, false, error, 0);
            return;
        }

        var auth = architecture.GetSystem<AccountAuthSystem>();
        var storage = architecture.GetUtility<ISettingStorage>();
        var account = Account.Trim();
        // A null or blank failure message is replaced by the generic request-failed text.
        Action<string> fail = message => finish(
            false,
            false,
            string.IsNullOrWhiteSpace(message) ? LanKit.GetLan("common.requestFailed", "请求失败，请稍后重试") : message,
            0);
        Action<int, AccountRegisterData, string> login = (code, data, message) =>
        {
            // Signed in means a success code plus a non-blank access_token. A success code without
            // a token still reports failure here.
            var signedIn = SteamLaunchAuthCommand.HasLoginSession(code, data);
            if (signedIn)
            {
                storage?.Save("Account_SavedUserName", account);
                // The password is stored only for PasswordLogin with RememberPassword set. Any
                // other sign-in, including phone-code login, deletes a previously saved password.
                if (RememberPassword && Action == OfficialLaunchAuthAction.PasswordLogin)
                    storage?.Save("Account_SavedPassword", Password);
                else
                    storage?.DeleteKey("Account_SavedPassword");
            }

            finish(signedIn, signedIn,
                signedIn ? string.Empty : message ?? LanKit.GetLan("auth.noSession", "登录响应缺少有效会话，请重试"),
                0);
        };
        Action<int, string> reset = (code, message) =>
        {
            // A successful reset deletes the saved password for whichever account is stored,
            // unlike the Steam reset, which checks the saved user name first.
            var success = BackendResponseCode.IsSuccess(code);
            if (success) storage?.DeleteKey("Account_SavedPassword");
            finish(success, false,
                success ? LanKit.GetLan("auth.passwordReset", "密码重置成功，请重新登录") : message,
                0);
        };

        try
        {
            switch (Action)
            {
                case OfficialLaunchAuthAction.PasswordLogin:
                    // A null response is mapped to code -1 with null data and message, so login
                    // still ends by calling finish.
                    auth.LoginByPassword(account, Password,
                        response => login(response != null ? response.code : -1,
                            response != null ? response.data : null,
                            response != null ? response.message : null), fail);
                    break;
                case OfficialLaunchAuthAction.PhoneCodeLogin:
                    auth.LoginByPhoneCode(account, VerificationCode.Trim(),
                        response => login(response != null ? response.code : -1,
                            response != null ? response.data : null,
                            response != null ? response.message : null), fail);
                    break;
                case OfficialLaunchAuthAction.Register:
                    auth.Register(account, Password, VerificationCode.Trim(), response =>
                    {
                        // On success the saved password is removed even when a session is
                        // returned. The message still asks the user to log in, while SignedIn
                        // reflects whether a token came back.
                        var success = response != null && BackendResponseCode.IsSuccess(response.code);
                        if (success)
                        {
                            storage?.Save("Account_SavedUserName", account);
                            storage?.DeleteKey("Account_SavedPassword");
                        }
                        finish(success,
                            success && SteamLaunchAuthCommand.HasLoginSession(response.code, response.data),
                            success
                                ? LanKit.GetLan("auth.registerSignIn", "注册成功，请登录")
                                : response?.message ?? LanKit.GetLan("auth.registerFailed", "注册失败"),
                            0);
                        if (success && SteamLaunchAuthCommand.HasLoginSession(response.code, response.data))
                        {
                            OnRegistrationSignedIn?.Invoke();
                        }
                    }, fail);
                    break;
                case OfficialLaunchAuthAction.ResetEmail:
                    auth.ResetPasswordByEmail(account, VerificationCode.Trim(), Password,
                        response => reset(response != null ? response.code : -1,
                            response != null ? response.message : null), fail);
                    break;
                case OfficialLaunchAuthAction.ResetPhone:
                    auth.ResetPasswordByPhone(account, VerificationCode.Trim(), Password,
                        response => reset(response != null ? response.code : -1,
                            response != null ? response.message : null), fail);
                    break;
                case OfficialLaunchAuthAction.SendResetPhoneCode:
                case OfficialLaunchAuthAction.SendLoginPhoneCode:
                    // The backend purpose is "login" for SendLoginPhoneCode and "reset_password"
                    // for SendResetPhoneCode. CooldownSeconds falls back to 0 when the response or
                    // its data is missing.
                    auth.SendPhoneCode(account,
                        Action == OfficialLaunchAuthAction.SendLoginPhoneCode ? "login" : "reset_password",
                        response =>
                        {
                            var success = response != null && BackendResponseCode.IsSuccess(response.code);
                            finish(success, false,
                                success
                                    ? LanKit.GetLan("auth.codeSent", "验证码已发送")
                                    : response != null ? response.message : null,
                                response?.data?.cooldown_seconds ?? 0);
                        }, fail);
                    break;
                default:
                    // This branch handles SendRegisterCode ("register") and SendResetEmailCode
                    // ("reset_password"), since every other defined action has its own case.
                    auth.SendEmailCode(account,
                        Action == OfficialLaunchAuthAction.SendRegisterCode ? "register" : "reset_password",
                        response =>
                        {
                            var success = response != null && BackendResponseCode.IsSuccess(response.code);
                            finish(success, false,
                                success
                                    ? LanKit.GetLan("auth.codeCheckEmail", "验证码已发送，请查收邮箱")
                                    : (response != null ? response.message : null), 0);
                        }, fail);
                    break;
            }
        }
        catch (Exception)
        {
            // An exception thrown while starting a request becomes a failure result. If finish
            // already ran, this call is ignored.
            fail(LanKit.GetLan("auth.requestIncomplete", "认证请求未能完成，请检查服务器配置后重试"));
        }
    }
}
