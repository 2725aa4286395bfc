using System.IO;
using System.Runtime.InteropServices;
using QFramework;
using QFramework.Example;
using Xunit;

namespace Tests.Services
{
    public class FarmTests
    {
        // The farm needs a login and its program at <data>/../Games/ObviTroFarm/ObviTroFarm.exe. The launch permit is
        // a kernel32 event (CreateEventW), so the launcher starts the farm only on Windows; elsewhere the launch fails at
        // the permit and leaves nothing running.
        [Fact]
        public void FarmLaunchNeedsALoginAndItsProgramAndStops()
        {
            using var run = ProgramRun.Start();
            var games = ProgramRun.App.GetSystem<MiniGameSystem>();
            string Send(bool launch)
            {
                string message = null;
                if (launch) ProgramRun.App.SendCommand(new LaunchMiniGameCommand("farm", m => message = m));
                else ProgramRun.App.SendCommand(new StopMiniGameCommand("farm", m => message = m));
                return message;
            }

            Assert.True(run.RunUntil(() => ProgramRun.App.GetModel<LaunchModel>().CurrentState.Value == LaunchState.AccountCheck), run.Log);
            Assert.Equal(LanKit.GetLan("games.loginFirst", "请先登录，再启动农场。"), Send(true));
            run.SignInByPhone("13800640001");
            // Signed in, the games page's farm card launches it and shows what came of it.
            var page = run.Tab(UIMainNewPanelType.Games).GetComponentInChildren<MiniGameLibraryPage>();
            bool Shows(string message)
            {
                var card = System.Array.Find(page.GetComponentsInChildren<MiniGameCard>(), c => c.GameId == "farm");
                run.RunUntil(() => !card.GetComponentInChildren<ButtonClickGuard>().IsLocked, 2); // its click cooldown
                ProgramRun.Click(card);
                return run.RunUntil(() => page.Field<TMPro.TMP_Text>("mStatus").text == message, 3);
            }
            Assert.True(Shows(LanKit.GetLan("games.farmMissing", "农场程序缺失，请修复或重新安装主游戏。")), run.Log);

            StandIn.Place("ObviTroFarm", Path.Combine(run.Folder, "Games", "ObviTroFarm"), "ObviTroFarm.exe");
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Assert.Equal(LanKit.GetLan("games.started", "农场已启动。"), Send(true));
                Assert.True(games.IsRunning("farm"));
                Assert.Equal(LanKit.GetLan("games.stopRequested", "已请求停止农场。"), Send(false));
                Assert.True(run.RunUntil(() => !games.IsRunning("farm"), 5));
            }
            else
            {
                Assert.True(Shows(LanKit.GetLan("games.startFailed", "农场启动失败，请稍后重试。")), run.Log);
                Assert.Contains("stage=create-permit", run.Log);
                Assert.False(games.IsRunning("farm"));
            }
            Assert.Equal(LanKit.GetLan("games.farmNotRunning", "农场尚未运行。"), Send(false));
        }
    }
}
