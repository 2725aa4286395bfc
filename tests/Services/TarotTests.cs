using System;
using System.Linq;
using System.Web;
using QFramework;
using QFramework.Example;
using UnityEngine;
using Xunit;

namespace Tests.Services
{
    public class TarotTests
    {
        static string OpenedLaunchId(ProgramRun run, DesktopTarotLoginModel tarot, string before)
        {
            Assert.True(run.RunUntil(() => tarot.Status == "pending_browser" && Application.LastOpenedUrl != before, 10), run.Log);
            return HttpUtility.ParseQueryString(new Uri(Application.LastOpenedUrl).Query)["launch_id"];
        }

        // The ticket is started with the server, its browser page opened, its status polled until the web sign-in
        // completes; a cancelled attempt stops polling, so a later completion of its ticket changes nothing.
        [Fact]
        public void TarotSignInOpensTheBrowserAndFollowsItsTicket()
        {
            using var run = ProgramRun.Start();
            run.SignInByPhone("13800630001");
            var tarot = ProgramRun.App.GetModel<DesktopTarotLoginModel>();

            // The games page shows the farm and the tarot; the tarot card starts the sign-in.
            run.Tab(UIMainNewPanelType.Games);
            var cards = UIKit.GetPanel<UIMainNew>().GetComponentsInChildren<MiniGameCard>();
            Assert.Equal(new[] { "farm", "tarot" }, cards.Select(c => c.GameId));
            ProgramRun.Click(cards[1]);
            string first = OpenedLaunchId(run, tarot, Application.LastOpenedUrl);
            Assert.StartsWith("https://tarot.service-host.example/auth/desktop?", Application.LastOpenedUrl);
            run.Server("POST", "/__test/tarot/" + first + "?status=complete");
            Assert.True(run.RunUntil(() => tarot.Status == "complete" && !tarot.Active, 10), run.Log);

            ProgramRun.App.SendCommand(new StartDesktopTarotLoginCommand());
            string second = OpenedLaunchId(run, tarot, Application.LastOpenedUrl);
            Assert.NotEqual(first, second);
            ProgramRun.App.SendCommand(new CancelDesktopTarotLoginCommand());
            Assert.Equal("cancelled", tarot.Status);
            run.Server("POST", "/__test/tarot/" + second + "?status=complete");
            run.RunUntil(() => tarot.Status != "cancelled", 3);
            Assert.Equal("cancelled", tarot.Status);
        }
    }
}
