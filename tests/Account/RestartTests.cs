using System.IO;
using QFramework;
using QFramework.Example;
using Xunit;

namespace Tests.Account
{
    public class RestartTests
    {
        static bool AtState(LaunchState state) => ProgramRun.App.GetModel<LaunchModel>().CurrentState.Value == state;
        static ISettingStorage Settings => ProgramRun.App.GetUtility<ISettingStorage>();

        [Fact]
        public void NextStartSignsInWithTheStoredTokensAndFallsBackToTheLoginWhenTheyAreRefused()
        {
            using var server = new SharedServer();
            Stand.EmailAccount(server.Call, "dee@example.com", "secret123");
            string deviceId;
            // Every run shares the server's folder and starts no server of its own, so settings
            // and the session file survive from one start to the next.
            using (var run = ProgramRun.Start(server.Folder, withServer: false))
            {
                // The login panel's remember-password, auto-login and terms toggles.
                ProgramRun.Click(run.LoginPanel.PasswordForm.RememberPassword);
                ProgramRun.Click(run.LoginPanel.PasswordForm.AutoLogin);
                ProgramRun.Click(run.LoginPanel.PasswordForm.Protocol);
                var login = run.SignInByEmail("dee@example.com", "secret123");
                Assert.True(login.SignedIn, login.Message);
                Assert.True(run.RunUntil(() => AtState(LaunchState.EnterGame), 20), run.Log);
                deviceId = DeviceIdentityUtility.GetStableDeviceId(Settings);
            }
            // The signed-in session is written under the shared folder's persistent directory,
            // which is what the next start reads.
            Assert.True(File.Exists(Path.Combine(server.Folder, "persistent", "account-session.bin")));

            using (var run = ProgramRun.Start(server.Folder, withServer: false))
            {
                // No login step here: the stored tokens alone must carry the second start into the
                // game.
                Assert.True(run.RunUntil(() => AtState(LaunchState.EnterGame), 20), run.Log);
                // The device id is read from the same settings storage, so it must not change
                // across starts.
                Assert.Equal(deviceId, DeviceIdentityUtility.GetStableDeviceId(Settings));
            }

            // A password reset ends the stored session on the server.
            server.Call("POST", "/auth/email/code/send", new { email = "dee@example.com", purpose = "reset_password" });
            server.Call("POST", "/auth/password/reset/email", new { email = "dee@example.com", new_password = "secret456", verification_code = Stand.Code(server.Call, "dee@example.com") });
            using (var run = ProgramRun.Start(server.Folder, withServer: false))
            {
                // The refused tokens send the program back to the account check with the login
                // panel open, and the access token is dropped.
                Assert.True(run.RunUntil(() => AtState(LaunchState.AccountCheck) && LaunchLoginEntry.ActivePanel != null, 20), run.Log);
                Assert.False(ProgramRun.App.GetModel<AccountSessionModel>().HasAccessToken);
                // The login panel puts the saved toggles and fields back when it opens.
                var form = run.LoginPanel.PasswordForm;
                Assert.True(form.AutoLogin.isOn && form.RememberPassword.isOn && form.Protocol.isOn);
                // The saved password is the old one, since the reset went straight to the server
                // and not through the program.
                Assert.Equal(("dee@example.com", "secret123"), (form.Fields[0].Input.text, form.Fields[1].Input.text));

                // Turning remember-password off must delete the saved password at once, not on the
                // next sign-in.
                ProgramRun.Click(form.RememberPassword);
                Assert.False(Settings.HasKey("Account_SavedPassword"));
            }
        }
    }
}
