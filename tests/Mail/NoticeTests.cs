using QFramework;
using Xunit;

namespace Tests.Mail
{
    public class NoticeTests
    {
        [Fact]
        public void ASystemNoticePushEndsAsTheNoticeEvent()
        {
            using var run = ProgramRun.Start();
            const string phone = "13800000093";
            run.SignInByPhone(phone);
            AIRealtimeSystemNoticeEvent? notice = null;
            ProgramRun.App.RegisterEvent<AIRealtimeSystemNoticeEvent>(e => notice = e);
            // The push is retried until at least one socket takes it, since the socket may not be
            // up right after sign-in.
            Assert.True(run.RunUntil(() => (int)run.Server("POST", "/__test/push?account=" + phone,
                new { type = "system.notice", data = new { level = "warning", title = "维护", content = "今晚维护" } })["data"]["sockets"] > 0), run.Log);
            Assert.True(run.RunUntil(() => notice != null), run.Log);
            // The level, title and content pass through to the event unchanged.
            Assert.Equal(("warning", "维护", "今晚维护"), (notice.Value.Level, notice.Value.Title, notice.Value.Content));
        }
    }
}
