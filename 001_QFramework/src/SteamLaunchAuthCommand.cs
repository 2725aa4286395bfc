/*
 * Implements the Steam-channel launch account actions with two commands. One persists the
 * remember-password preference. The other validates and runs email-based login, registration,
 * password reset or verification-code sending, emitting one SteamLaunchAuthResult per execution.
 * SteamLaunchAuthCommand mirrors the official-channel command: Validate returns a localized
 * message plus a field index, and OnExecute validates again, dispatches to AccountAuthSystem and
 * routes every outcome through a once-only finish. HasLoginSession is also used by the
 * official-channel command.
 */
using System;
using Newtonsoft.Json;
using QFramework;
using UnityEngine;
using UnityWebSocket;

public sealed class SteamLaunchRememberPasswordCommand : AbstractCommand
{
    public bool Enabled;

    protected override void OnExecute()
    {
        // Outside the Steam channel the command stores nothing.
        if (!AppChannelRuntime.IsSteam) return;
        var storage = this.GetUtility<ISettingStorage>();
        storage?.Save("Account_RememberPasswordEnabled", Enabled);
        // Turning the preference off also drops any stored password, so none outlives the setting.
        if (!Enabled) storage?.DeleteKey("Account_SavedPassword");
    }
}

public sealed class SteamLaunchAuthCommand : AbstractCommand
{
    public string RequestId;
    public SteamLaunchAuthAction Action;
    public string Email;
    public string Password;
    public string ConfirmPassword;
    public string VerificationCode;
    public bool ProtocolAccepted;
    public bool RememberPassword;
    public Action OnRegistrationSignedIn;

    public string Validate()
    {
        int unused;
        return Validate(out unused);
    }

    /// <summary>
    /// fieldIndex uses the same scheme as the official command: -2 none, -1 protocol, 0 email, 1
    /// code (or password for Login), 2 password, 3 confirmation.
    /// </summary>
    public string Validate(out int fieldIndex)
    {
        fieldIndex = -2;
        if (!AppChannelRuntime.IsSteam)
        {
            return LanKit.GetLan("auth.wrongSteamChannel", "当前渠道不支持 Steam 登录界面");
        }

        if (!Enum.IsDefined(typeof(SteamLaunchAuthAction), Action))
        {
            return LanKit.GetLan("auth.invalidAction", "不支持的认证操作");
        }

        // Only the two send-code actions stop after the email check.
        var send = Action == SteamLaunchAuthAction.SendRegisterCode || Action == SteamLaunchAuthAction.SendResetCode;
        fieldIndex = 0;
        // The email is checked trimmed, matching the Email.Trim() used by OnExecute.
        if (!AccountCredentialRules.TryValidateEmail(Email?.Trim(), out var emailMessage)) return emailMessage;
        if (send) return null;

        if (Action != SteamLaunchAuthAction.Login)
        {
            fieldIndex = 1;
            if (string.IsNullOrWhiteSpace(VerificationCode))
                return LanKit.GetLan("auth.emailCode", "请输入邮箱验证码");
        }

        fieldIndex = Action == SteamLaunchAuthAction.Login ? 1 : 2;
        if (!AccountCredentialRules.TryValidatePassword(Password, out var passwordMessage))
        {
            if (Action != SteamLaunchAuthAction.Login) return passwordMessage;
            return string.IsNullOrWhiteSpace(Password)
                ? LanKit.GetLan("auth.passwordPlaceholder", "请输入密码")
                : LanKit.GetLan("auth.invalidPassword", "请输入有效密码");
        }
        fieldIndex = 3;
        // Confirmation must match for every non-send action except Login, that is Register and
        // ResetPassword.
        if (Action != SteamLaunchAuthAction.Login && Password != ConfirmPassword)
        {
            return LanKit.GetLan("auth.passwordMismatch", "两次输入的密码不一致");
        }

        // Protocol acceptance is required for Login as well.
        if (!ProtocolAccepted)
        {
            fieldIndex = -1;
            return AccountCredentialRules.RegisterProtocolUncheckedMessage;
        }

        fieldIndex = -2;
        return null;
    }

    /// <summary>
    /// Example: a success code with an access_token of only whitespace returns false, so the caller
    /// reports no session.
    /// </summary>
    public static bool HasLoginSession(int code, AccountRegisterData data)
    {
        return BackendResponseCode.IsSuccess(code) &&
               !string.IsNullOrWhiteSpace(data?.access_token);
    }

    protected override void OnExecute()
    {
        var architecture = this.GetArchitecture();
        var completed = false;
        // A null message becomes an empty string in the event.
        Action<bool, bool, string> finish = (success, signedIn, message) =>
        {
            if (completed) return;
            completed = true;
            architecture.SendEvent(new SteamLaunchAuthResult
            {
                RequestId = RequestId,
                Action = Action,
                Success = success,
                SignedIn = signedIn,
                Message = message ?? string.Empty
            });
        };
        var error = Validate();
        if (error != null) { finish(false, false, error); return; }

        var email = Email.Trim();
        var storage = architecture.GetUtility<ISettingStorage>();
        var auth = architecture.GetSystem<AccountAuthSystem>();
        Action<string> fail = message => finish(
            false,
            false,
            string.IsNullOrWhiteSpace(message) ? LanKit.GetLan("common.requestFailed", "请求失败，请稍后重试") : message);
        try
        {
            switch (Action)
            {
                case SteamLaunchAuthAction.Login:
                    auth.LoginByPassword(email, Password, response =>
                    {
                        // On sign-in the email, the remember flag and either the password or its
                        // deletion are all persisted. This keeps the stored preference in step
                        // with the checkbox used for this login.
                        var signedIn = response != null && HasLoginSession(response.code, response.data);
                        if (signedIn)
                        {
                            storage?.Save("Account_SavedUserName", email);
                            storage?.Save("Account_RememberPasswordEnabled", RememberPassword);
                            if (RememberPassword) storage?.Save("Account_SavedPassword", Password);
                            else storage?.DeleteKey("Account_SavedPassword");
                        }

                        // The backend message is shown only when a response arrived with a
                        // non-success code. A null response or a success without a token gets the
                        // no-session text.
                        finish(signedIn, signedIn,
                            signedIn ? string.Empty :
                            response != null && !BackendResponseCode.IsSuccess(response.code) ? response.message :
                            LanKit.GetLan("auth.noSession", "登录响应缺少有效会话，请重试"));
                    }, fail);
                    break;
                case SteamLaunchAuthAction.Register:
                    auth.Register(email, Password, VerificationCode.Trim(), response =>
                    {
                        var success = response != null && BackendResponseCode.IsSuccess(response.code);
                        if (success)
                        {
                            storage?.Save("Account_SavedUserName", email);
                            // Registration never stores a password, even when a session token is
                            // returned.
                            storage?.DeleteKey("Account_SavedPassword");
                        }
                        finish(success,
                            success && HasLoginSession(response.code, response.data),
                            success
                                ? LanKit.GetLan("auth.registerSignIn", "注册成功，请登录")
                                : response?.message ?? LanKit.GetLan("auth.registerEmpty", "注册失败，响应为空"));
                        if (success && HasLoginSession(response.code, response.data))
                        {
                            OnRegistrationSignedIn?.Invoke();
                        }
                    }, fail);
                    break;
                case SteamLaunchAuthAction.ResetPassword:
                    auth.ResetPasswordByEmail(email, VerificationCode.Trim(), Password, response =>
                    {
                        var success = response != null && BackendResponseCode.IsSuccess(response.code);
                        if (success && string.Equals(
                                storage?.Load("Account_SavedUserName", string.Empty),
                                email,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            storage?.DeleteKey("Account_SavedPassword");
                        }
                        finish(success, false,
                            success
                                ? LanKit.GetLan("auth.passwordReset", "密码重置成功，请重新登录")
                                : response?.message ?? LanKit.GetLan("auth.resetEmpty", "重置失败，响应为空"));
                    }, fail);
                    break;
                default:
                    // This branch handles SendRegisterCode ("register") and SendResetCode
                    // ("reset_password").
                    auth.SendEmailCode(email,
                        Action == SteamLaunchAuthAction.SendRegisterCode ? "register" : "reset_password",
                        response =>
                        {
                            var success = response != null && BackendResponseCode.IsSuccess(response.code);
                            finish(success,
                                false,
                                success
                                    ? LanKit.GetLan("auth.codeCheckEmail", "验证码已发送，请查收邮箱")
                                    : response?.message ?? LanKit.GetLan("auth.codeEmpty", "验证码发送失败，响应为空"));
                        }, fail);
                    break;
            }
        }
        catch (Exception)
        {
            // An exception thrown while starting a request becomes a failure result unless finish
            // already ran.
            fail(LanKit.GetLan("auth.requestIncomplete", "认证请求未能完成，请检查服务器配置后重试"));
        }
    }
}
