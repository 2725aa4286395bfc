// Helpers of the chat tests: a signed-in run with its chat socket up, and a text sent the way the chat page sends it.
using System.Linq;
using QFramework;
using Xunit;

namespace Tests.Chat
{
    static class ChatRun
    {
        public static AIChatSystem ChatSystem => ProgramRun.App.GetSystem<AIChatSystem>();
        public static AITextChatStoreModel Store => ProgramRun.App.GetModel<AITextChatStoreModel>();

        public static ProgramRun SignedIn(string phone, string folder = null)
        {
            var run = ProgramRun.Start(folder);
            run.SignInByPhone(phone);
            Assert.True(run.RunUntil(() => ChatSystem.IsTextChatConnected, 15), run.Log);
            return run;
        }

        /// <summary>Sends the text and waits for the finished assistant reply to it.</summary>
        public static ChatMessageData Say(ProgramRun run, string text)
        {
            Assert.True(ChatSystem.SendTextChat(text, ""));
            string requestId = Store.GetMessages().Last(m => m.Role == ChatRole.User).RequestId;
            ChatMessageData reply = null;
            Assert.True(run.RunUntil(() => (reply = Store.GetMessages().FirstOrDefault(m => m.Role == ChatRole.Assistant
                && m.RequestId == requestId && m.State == ChatMessageState.Completed)) != null, 10), run.Log);
            return reply;
        }
    }
}
