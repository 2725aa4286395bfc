using QFramework;
using Xunit;

namespace Tests.Account
{
    public class SignInTests
    {
        static bool AtState(LaunchState state) => ProgramRun.App.GetModel<LaunchModel>().CurrentState.Value == state;

        static OfficialLaunchAuthResult Send(ProgramRun run, OfficialLaunchAuthAction action, string account, string password = null, string code = null) =>
            run.Auth(new OfficialLaunchAuthCommand
            {
                Action = action, Account = account, Password = password, ConfirmPassword = password, VerificationCode = code, ProtocolAccepted = true
            });

        [Fact]
        public void EmailAndPasswordSignInRefusingAWrongPasswordAndAnInvalidEmail()
        {
            using var run = ProgramRun.Start();
            Stand.EmailAccount(run.Server, "amy@example.com", "secret123");
            Assert.True(run.RunUntil(() => AtState(LaunchState.AccountCheck)));

            var wrong = Send(run, OfficialLaunchAuthAction.PasswordLogin, "amy@example.com", "secret999");
            Assert.Equal((false, "账号或密码错误"), (wrong.Success, wrong.Message));
            var invalid = Send(run, OfficialLaunchAuthAction.PasswordLogin, "amy@example", "secret123");
            Assert.Equal((false, "请输入有效的邮箱地址"), (invalid.Success, invalid.Message));

            Assert.True(Send(run, OfficialLaunchAuthAction.PasswordLogin, " amy@example.com ", "secret123").SignedIn, run.Log);
            Assert.True(run.RunUntil(() => AtState(LaunchState.EnterGame), 20), run.Log);
        }

        [Fact]
        public void PhoneCodeSignInWithTheResendRefusedDuringTheCooldown()
        {
            using var run = ProgramRun.Start();
            Assert.True(run.RunUntil(() => AtState(LaunchState.AccountCheck)));
            var sent = Send(run, OfficialLaunchAuthAction.SendLoginPhoneCode, "138 0013 8001");
            Assert.Equal((true, 60), (sent.Success, sent.CooldownSeconds));
            var resent = Send(run, OfficialLaunchAuthAction.SendLoginPhoneCode, "13800138001");
            Assert.False(resent.Success);
            Assert.StartsWith("发送过于频繁", resent.Message);

            Assert.True(Send(run, OfficialLaunchAuthAction.PhoneCodeLogin, "13800138001", code: run.Code("13800138001")).SignedIn, run.Log);
            Assert.True(run.RunUntil(() => AtState(LaunchState.EnterGame), 20), run.Log);
        }

        [Fact]
        public void RegisterWithAnEmailCodeSignsIn()
        {
            using var run = ProgramRun.Start();
            Assert.True(run.RunUntil(() => AtState(LaunchState.AccountCheck)));
            Assert.True(Send(run, OfficialLaunchAuthAction.SendRegisterCode, "bo@example.com").Success, run.Log);
            var registered = Send(run, OfficialLaunchAuthAction.Register, "bo@example.com", "secret123", run.Code("bo@example.com"));
            Assert.True(registered.SignedIn, registered.Message);
            Assert.True(run.RunUntil(() => AtState(LaunchState.EnterGame), 20), run.Log);
        }

        [Fact]
        public void ResetPasswordByEmailThenSignInWithTheNewOne()
        {
            using var run = ProgramRun.Start();
            Stand.EmailAccount(run.Server, "cy@example.com", "secret123");
            Assert.True(run.RunUntil(() => AtState(LaunchState.AccountCheck)));
            Assert.True(Send(run, OfficialLaunchAuthAction.SendResetEmailCode, "cy@example.com").Success, run.Log);
            var reset = Send(run, OfficialLaunchAuthAction.ResetEmail, "cy@example.com", "newpass456", run.Code("cy@example.com"));
            Assert.True(reset.Success && !reset.SignedIn, reset.Message);

            Assert.False(Send(run, OfficialLaunchAuthAction.PasswordLogin, "cy@example.com", "secret123").Success);
            Assert.True(Send(run, OfficialLaunchAuthAction.PasswordLogin, "cy@example.com", "newpass456").SignedIn, run.Log);
        }

        [Fact]
        public void ResetPasswordByPhoneThenSignInWithPhoneAndPassword()
        {
            using var run = ProgramRun.Start();
            Stand.PhoneAccount(run.Server, "13900139000");
            Assert.True(run.RunUntil(() => AtState(LaunchState.AccountCheck)));
            Assert.True(Send(run, OfficialLaunchAuthAction.SendResetPhoneCode, "13900139000").Success, run.Log);
            var reset = Send(run, OfficialLaunchAuthAction.ResetPhone, "13900139000", "newpass456", run.Code("13900139000"));
            Assert.True(reset.Success, reset.Message);

            Assert.True(Send(run, OfficialLaunchAuthAction.PasswordLogin, "+86 139-0013-9000", "newpass456").SignedIn, run.Log);
            Assert.True(run.RunUntil(() => AtState(LaunchState.EnterGame), 20), run.Log);
        }
    }
}
