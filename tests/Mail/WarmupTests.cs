using System.Collections.Generic;
using System.Linq;
using QFramework;
using QFramework.Example;
using Xunit;

namespace Tests.Mail
{
    public class WarmupTests
    {
        [Fact]
        public void TheWarmUpCachesTheListedImagesWithProgressThenEntersTheGame()
        {
            using var run = ProgramRun.Start();
            var warmup = ProgramRun.App.GetModel<LaunchRemoteWarmupModel>();
            var progress = new List<int>();
            // Records the completed count at every state change.
            ProgramRun.App.RegisterEvent<LaunchRemoteWarmupStateChangedEvent>(_ => progress.Add(warmup.CompletedCount));
            run.SignInByPhone("13800000094");
            Assert.Equal(LaunchRemoteWarmupStage.Completed, warmup.Stage);
            Assert.True(warmup.TotalCount > 0);
            // The distinct counts must run 0, 1, …, TotalCount in order, each step reported.
            Assert.Equal(Enumerable.Range(0, warmup.TotalCount + 1), progress.Distinct());
            var images = ProgramRun.App.GetSystem<RemoteImageSystem>();
            Assert.All(warmup.GetAllAssets(), asset => Assert.True(images.TryGetCachedFile(asset, out _), asset.url));
            // With every image cached, no confirm popup appears.
            Assert.Null(UIKit.GetPanel<UIPopUpConfirmCancel>());
        }

        [Fact]
        public void SomeMissingImagesStillEnterButAllMissingGiveThePopupWhoseConfirmEntersTheGame()
        {
            using (var run = ProgramRun.Start())
            {
                // Images with the item_ prefix go missing. A partial loss still enters the game
                // without a popup.
                run.Server("POST", "/__test/media/missing", new { prefix = "item_" });
                run.SignInByPhone("13800000095");
                Assert.Null(UIKit.GetPanel<UIPopUpConfirmCancel>());
            }
            using (var run = ProgramRun.Start())
            {
                var launch = ProgramRun.App.GetModel<LaunchModel>();
                // An empty prefix makes every image missing. The warm-up fails and launch holds at
                // HotUpdatePrepare until the popup is confirmed, so the game is not awaited.
                run.Server("POST", "/__test/media/missing", new { prefix = "" });
                run.SignInByPhone("13800000096", waitForGame: false);
                Assert.True(run.RunUntil(() => UIKit.GetPanel<UIPopUpConfirmCancel>() != null, 20), run.Log);
                Assert.Equal(LaunchRemoteWarmupStage.Failed, ProgramRun.App.GetModel<LaunchRemoteWarmupModel>().Stage);
                Assert.Equal(LaunchState.HotUpdatePrepare, launch.CurrentState.Value);
                UIKit.GetPanel<UIPopUpConfirmCancel>().BtnConfirm.onClick.Invoke();
                Assert.True(run.RunUntil(() => launch.CurrentState.Value == LaunchState.EnterGame), run.Log);
            }
        }
    }
}
