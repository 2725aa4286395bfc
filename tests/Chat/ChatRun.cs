// Helpers of the chat tests: a signed-in run with its chat socket up, and a text typed into the main window's chat page and sent.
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

        public static QFramework.Example.UIMainNew_ChatPanel_ChatWidget Page => UIKit.GetPanel<QFramework.Example.UIMainNew>().ChatPanel.ChatWidget;

        /// <summary>Types the text on the chat page, clicks send and waits for the finished assistant reply to it.</summary>
        public static ChatMessageData Say(ProgramRun run, string text)
        {
            Page.InputChat.text = text;
            ProgramRun.Click(Page.BtnSend);
            Assert.Equal("", Page.InputChat.text);
            string requestId = Store.GetMessages().Last(m => m.Role == ChatRole.User).RequestId;
            ChatMessageData reply = null;
            Assert.True(run.RunUntil(() => (reply = Store.GetMessages().FirstOrDefault(m => m.Role == ChatRole.Assistant
                && m.RequestId == requestId && m.State == ChatMessageState.Completed)) != null, 10), run.Log);
            return reply;
        }
    }
}
