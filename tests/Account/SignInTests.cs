using QFramework;
using QFramework.Example;
using Xunit;

namespace Tests.Account
{
    // The login panel's forms, typed into and clicked.
    public class SignInTests
    {
        static bool AtState(LaunchState state) => ProgramRun.App.GetModel<LaunchModel>().CurrentState.Value == state;

        static void ChooseEmail(OfficialLaunchMethodSelector selector)
        {
            // The selector opens from its toggle first; the email choice is not clickable before
            // that.
            ProgramRun.Click(selector.BtnToggle);
            ProgramRun.Click(selector.BtnEmail);
        }

        [Fact]
        public void EmailAndPasswordSignInRefusingAWrongPasswordAndAnInvalidEmail()
        {
            using var run = ProgramRun.Start();
            Stand.EmailAccount(run.Server, "amy@example.com", "secret123");
            var login = run.LoginPanel;
            ChooseEmail(login.LoginMethodSelector);

            var wrong = run.Submit(login.PasswordForm, "amy@example.com", "secret999");
            // A refused sign-in returns the server's message and shows the same text in the
            // single-button popup, which must be confirmed before the next try.
            Assert.Equal((false, "账号或密码错误"), (wrong.Success, wrong.Message));
            Assert.Equal("账号或密码错误", UIKit.GetPanel<UIPopUpSingleBtn>().TmpTips.text);
            ProgramRun.Click(UIKit.GetPanel<UIPopUpSingleBtn>().BtnConfirm);
            // An address without a dotted domain is refused by the credential rules, and the popup
            // shows that rule's message.
            login.PasswordForm.Fields[0].Input.text = "amy@example";
            ProgramRun.Click(login.PasswordForm.BtnSubmit);
            Assert.Equal("请输入有效的邮箱地址", UIKit.GetPanel<UIPopUpSingleBtn>().TmpTips.text);

            // Spaces around the email are trimmed before sending, so this still signs in.
            Assert.True(run.Submit(login.PasswordForm, " amy@example.com ", "secret123").SignedIn, run.Log);
            Assert.True(run.RunUntil(() => AtState(LaunchState.EnterGame), 20), run.Log);
        }

        [Fact]
        public void PhoneCodeSignInWithTheResendRefusedDuringTheCooldown()
        {
            using var run = ProgramRun.Start();
            var form = run.LoginPanel.PhoneCodeForm;
            ProgramRun.Click(run.LoginPanel.BtnCodeTab);
            form.Fields[0].Input.text = "138 0013 8001";
            var sent = run.Press(form.BtnSendCode);
            // A successful send starts a 60 second cooldown that disables the send button.
            Assert.Equal((true, 60), (sent.Success, sent.CooldownSeconds));
            Assert.True(form.IsCoolingDown);
            Assert.False(form.BtnSendCode.interactable);

            // The number typed with spaces and the plain form name the same account, so the code
            // sent above applies here.
            var wrong = run.Submit(form, "13800138001", "000000");
            Assert.Equal((false, "验证码错误或已过期"), (wrong.Success, wrong.Message));
            // run.Code returns the code the test server issued for this number.
            Assert.True(run.Submit(form, "13800138001", run.Code("13800138001")).SignedIn, run.Log);
            Assert.True(run.RunUntil(() => AtState(LaunchState.EnterGame), 20), run.Log);
        }

        [Fact]
        public void RegisterWithAnEmailCodeSignsIn()
        {
            using var run = ProgramRun.Start();
            var login = run.LoginPanel;
            ProgramRun.Click(login.BtnRegister);
            login.RegisterForm.Fields[0].Input.text = "bo@example.com";
            Assert.True(run.Press(login.RegisterForm.BtnSendCode).Success, run.Log);
            // The password goes in twice, as the password and its confirmation, and both must
            // match.
            var registered = run.Submit(login.RegisterForm, "bo@example.com", run.Code("bo@example.com"), "secret123", "secret123");
            Assert.True(registered.SignedIn, registered.Message);
            Assert.True(run.RunUntil(() => AtState(LaunchState.EnterGame), 20), run.Log);
        }

        [Fact]
        public void ResetPasswordByEmailThenSignInWithTheNewOne()
        {
            using var run = ProgramRun.Start();
            Stand.EmailAccount(run.Server, "cy@example.com", "secret123");
            var login = run.LoginPanel;
            ProgramRun.Click(login.BtnReset);
            ChooseEmail(login.ResetMethodSelector);
            login.ResetEmailForm.Fields[0].Input.text = "cy@example.com";
            Assert.True(run.Press(login.ResetEmailForm.BtnSendCode).Success, run.Log);
            var reset = run.Submit(login.ResetEmailForm, "cy@example.com", run.Code("cy@example.com"), "newpass456", "newpass456");
            // A reset succeeds without signing in; the player has to log in with the new password.
            Assert.True(reset.Success && !reset.SignedIn, reset.Message);

            // Back on the password form, with the account filled in.
            Assert.Equal(UIPanelLaunchOfficial.Overlay.None, login.CurrentOverlay);
            Assert.Equal("cy@example.com", login.PasswordForm.Fields[0].Input.text);
            // After the reset the old password must be refused.
            Assert.False(run.Submit(login.PasswordForm, "cy@example.com", "secret123").Success);
            Assert.True(run.Submit(login.PasswordForm, "cy@example.com", "newpass456").SignedIn, run.Log);
        }

        [Fact]
        public void ResetPasswordByPhoneThenSignInWithPhoneAndPassword()
        {
            using var run = ProgramRun.Start();
            Stand.PhoneAccount(run.Server, "13900139000");
            var login = run.LoginPanel;
            ProgramRun.Click(login.BtnReset);
            login.ResetPhoneForm.Fields[0].Input.text = "13900139000";
            Assert.True(run.Press(login.ResetPhoneForm.BtnSendCode).Success, run.Log);
            var reset = run.Submit(login.ResetPhoneForm, "13900139000", run.Code("13900139000"), "newpass456", "newpass456");
            Assert.True(reset.Success, reset.Message);

            // The +86 form with dashes must reach the same account that was reset by the plain
            // number.
            Assert.True(run.Submit(login.PasswordForm, "+86 139-0013-9000", "newpass456").SignedIn, run.Log);
            Assert.True(run.RunUntil(() => AtState(LaunchState.EnterGame), 20), run.Log);
        }
    }
}
