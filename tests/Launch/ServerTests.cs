using QFramework;
using Xunit;

namespace Tests.Launch
{
    public class ServerTests
    {
        [Fact]
        public void SignInEntersTheGameWithBootstrapAndChatSocket()
        {
            using var run = ProgramRun.Start();
            run.SignInByPhone("13800138000");
            var wallet = ProgramRun.App.GetModel<WalletModel>();
            Assert.True(run.RunUntil(() => wallet.LastSeq > 0 && ProgramRun.App.GetSystem<AIChatSystem>().IsTextChatConnected, 15));
        }
    }
}
