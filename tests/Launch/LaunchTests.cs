using QFramework;
using QFramework.Example;
using Xunit;

namespace Tests.Launch
{
    public class LaunchTests
    {
        [Fact]
        public void LaunchReachesAccountCheckWithTheLoginEntryOpen()
        {
            using var run = ProgramRun.Start();
            var launch = ProgramRun.App.GetModel<LaunchModel>();
            // With no sign-in, launch stops at AccountCheck, the official login panel open and the
            // bundled config giving an active server.
            Assert.True(run.RunUntil(() => launch.CurrentState.Value == LaunchState.AccountCheck && LaunchLoginEntry.ActivePanel != null));
            Assert.IsType<UIPanelLaunchOfficial>(LaunchLoginEntry.ActivePanel);
            Assert.True(ProgramRun.App.GetModel<AIBackendConfigModel>().HasActiveServer);
        }
    }
}
