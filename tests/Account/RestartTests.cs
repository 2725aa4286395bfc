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
            using (var run = ProgramRun.Start(server.Folder, withServer: false))
            {
                Assert.True(run.RunUntil(() => AtState(LaunchState.AccountCheck)));
                // What the login panel's remember-password, auto-login and terms toggles do.
                ProgramRun.App.SendCommand(new LaunchLoginPreferenceCommand { AutoLogin = true, RememberPassword = true });
                Settings.Save("Account_LoginProtocolAccepted", true);
                var login = run.Auth(new OfficialLaunchAuthCommand
                {
                    Action = OfficialLaunchAuthAction.PasswordLogin, Account = "dee@example.com", Password = "secret123", ProtocolAccepted = true, RememberPassword = true
                });
                Assert.True(login.SignedIn, login.Message);
                Assert.True(run.RunUntil(() => AtState(LaunchState.EnterGame), 20), run.Log);
                deviceId = DeviceIdentityUtility.GetStableDeviceId(Settings);
            }
            Assert.True(File.Exists(Path.Combine(server.Folder, "persistent", "account-session.bin")));

            using (var run = ProgramRun.Start(server.Folder, withServer: false))
            {
                Assert.True(run.RunUntil(() => AtState(LaunchState.EnterGame), 20), run.Log);
                Assert.Equal(deviceId, DeviceIdentityUtility.GetStableDeviceId(Settings));
            }

            // A password reset ends the stored session on the server.
            server.Call("POST", "/auth/email/code/send", new { email = "dee@example.com", purpose = "reset_password" });
            server.Call("POST", "/auth/password/reset/email", new { email = "dee@example.com", new_password = "secret456", verification_code = Stand.Code(server.Call, "dee@example.com") });
            using (var run = ProgramRun.Start(server.Folder, withServer: false))
            {
                Assert.True(run.RunUntil(() => AtState(LaunchState.AccountCheck) && LaunchLoginEntry.ActivePanel != null, 20), run.Log);
                Assert.False(ProgramRun.App.GetModel<AccountSessionModel>().HasAccessToken);
                // The values the login panel puts back into its toggles and fields when it opens.
                Assert.True(Settings.Load("Account_AutoLoginEnabled", false) && Settings.Load("Account_RememberPasswordEnabled", false)
                            && Settings.Load("Account_LoginProtocolAccepted", false));
                Assert.Equal(("dee@example.com", "secret123"), (Settings.Load("Account_SavedUserName", ""), Settings.Load("Account_SavedPassword", "")));

                ProgramRun.App.SendCommand(new LaunchLoginPreferenceCommand { AutoLogin = true, RememberPassword = false });
                Assert.False(Settings.HasKey("Account_SavedPassword"));
            }
        }
    }
}
