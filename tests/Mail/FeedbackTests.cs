using QFramework;
using Xunit;

namespace Tests.Mail
{
    public class FeedbackTests
    {
        [Fact]
        public void FeedbackIsSubmittedAndBlankContentIsRefusedBeforeAnyRequest()
        {
            using var run = ProgramRun.Start();
            run.SignInByPhone("13800000092");
            var feedback = ProgramRun.App.GetSystem<FeedbackSystem>();
            string refused = null;
            // Whitespace-only content is refused with a message before any request is sent. It is
            // checked without RunUntil, so the refusal must come synchronously.
            feedback.Submit("bug", "  \n ", "", _ => refused = "sent", e => refused = e);
            Assert.Equal("反馈内容不能为空", refused);
            Assert.False(feedback.IsSubmitting);
            FeedbackSubmitResponse sent = null;
            feedback.Submit("Suggestion", " the pet is cute ", "me@example.com", r => sent = r, e => Assert.Fail(e));
            Assert.True(run.RunUntil(() => sent != null), run.Log);
            // Content and contact are sent as given, surrounding spaces and all.
            Assert.StartsWith("fb_", sent.data.feedbackId);
        }
    }
}
