using System.Linq;
using QFramework;
using Xunit;
using static Tests.Chat.ChatRun;

namespace Tests.Chat
{
    public class ChatTests
    {
        const string Phone = "13800138001";

        [Fact]
        public void ChatSocketReconnectsAfterTheServerDropsIt()
        {
            using var run = SignedIn(Phone);
            // Exactly one socket is open for the account and dropped.
            Assert.Equal(1, (int)run.Server("POST", "/__test/sockets/drop?account=" + Phone)["data"]["dropped"]);
            // Waiting for the disconnect first keeps the old socket from passing the reconnect
            // check.
            Assert.True(run.RunUntil(() => !ChatSystem.IsTextChatConnected, 10), run.Log);
            Assert.True(run.RunUntil(() => ChatSystem.IsTextChatConnected, 10), run.Log);
            // After reconnecting, only one socket remains; the old one is not kept alongside.
            Assert.Equal(1, (int)run.Server("GET", "/__test/sockets?account=" + Phone)["data"]["count"]);
        }

        [Fact]
        public void TextGetsAStreamedReplyAndAnEmptyOneIsNotSent()
        {
            using var run = SignedIn(Phone);
            int partials = 0;
            ProgramRun.App.RegisterEvent<AITextChatLLMPartialEvent>(_ => partials++);
            // Whitespace-only text is not sent, so the store stays empty.
            Page.InputChat.text = " ";
            ProgramRun.Click(Page.BtnSend);
            Assert.Empty(Store.GetMessages());
            var reply = Say(run, "你好");
            Assert.StartsWith("你说「你好」。", reply.Text);
            // The list shows its newest bubble: the reply's.
            Assert.Equal("ChatBubbleLeft", Page.ChatScrollerView.GetShownItemByIndex(Page.ChatScrollerView.ShownItemCount - 1).ItemPrefabName);
            Assert.True(partials > 1, "reply not streamed in parts");
            // Only the user's message and its reply; the blank send added nothing.
            Assert.Equal(2, Store.GetMessages().Count);
        }

        [Fact]
        public void ChatModeSwitchSendsTheNextTextUnderItsSkill()
        {
            using var run = SignedIn(Phone);
            var skills = ProgramRun.App.GetSystem<SkillChatSystem>();
            ChatMessageData reply = null;
            // Ends on Normal, so the final reply checks that memo text is gone after leaving Memo.
            foreach (var (mode, tab) in new[] { (SkillChatMode.Skill1, Page.BtnPlanning), (SkillChatMode.Skill2, Page.BtnFortune),
                         (SkillChatMode.Memo, Page.BtnMemo), (SkillChatMode.Normal, Page.BtnChat) })
            {
                // Each click waits for the previous switch's cooldown to end and for its tab to be
                // clickable.
                Assert.True(run.RunUntil(() => !skills.IsChatModeSwitchCoolingDown && tab.interactable, 3));
                ProgramRun.Click(tab);
                Assert.True(run.RunUntil(() => skills.GetCurrentMode() == mode, 5), run.Log);
                reply = Say(run, "明天上午九点开会");
                // The skill id that reached the server with this text.
                Assert.Equal(ChatSkillDefine.GetSkillId(mode), (string)run.Server("GET", "/__test/chat/skills?account=" + Phone)["data"]["skillIds"].Last);
                if (mode == SkillChatMode.Memo) Assert.Contains("备忘录", reply.Text);
            }
            Assert.DoesNotContain("备忘录", reply.Text);
            // A tab clicked during the switch cooldown changes nothing.
            ProgramRun.Click(Page.BtnMemo);
            // Expected to time out: it only gives the ignored click 0.5 s to take effect.
            run.RunUntil(() => skills.GetCurrentMode() != SkillChatMode.Normal, 0.5);
            Assert.Equal(SkillChatMode.Normal, skills.GetCurrentMode());
        }

        [Fact]
        public void SpokenRepliesAreTurnedOffOnTheServerAndHere()
        {
            using var run = SignedIn(Phone);
            var settings = ProgramRun.App.GetModel<SettingModel>();
            var context = ProgramRun.App.GetModel<AIContextModel>();
            Assert.True(settings.EnableVoiceOutput.Value);
            Assert.Contains(Say(run, "你好").Segments, s => s.HasAudio);
            Assert.True(run.RunUntil(() => context.IsPetSpeaking, 5), run.Log);
            bool? confirmed = null;
            // A failure callback fails the test at once.
            ProgramRun.App.GetSystem<AIVoicePreferenceSystem>().SetVoiceOutputEnabled(false, v => confirmed = v, e => Assert.Fail(e));
            Assert.True(run.RunUntil(() => confirmed.HasValue, 10));
            Assert.False(settings.EnableVoiceOutput.Value);
            // Turning voice off also stops the speech already playing.
            Assert.False(context.IsPetSpeaking);
            Assert.DoesNotContain(Say(run, "再见").Segments, s => s.HasAudio);
        }

        [Fact]
        public void PetReplyLanguageSwitchesToEnglish()
        {
            using var run = SignedIn(Phone);
            var settings = ProgramRun.App.GetModel<SettingModel>();
            string error = null;
            ProgramRun.App.GetSystem<AIVoiceLanguageSystem>().SwitchVoiceLanguage(LanguageType.English,
                _ => ProgramRun.App.SendCommand(new SettingCommandSetPetLanguage { Value = LanguageType.English }), e => error = e);
            Assert.True(run.RunUntil(() => settings.PetLanguage.Value == LanguageType.English || error != null, 10));
            Assert.Null(error);
            Assert.StartsWith("You said \"你好\".", Say(run, "你好").Text);
        }

        [Fact]
        public void ChatHistoryIsKeptInTheSqliteFileAndCleared()
        {
            using var run = SignedIn(Phone);
            var reply = Say(run, "你好");
            var history = ProgramRun.App.GetSystem<ChatHistorySystem>();
            using (var file = new SQLite.SQLiteConnection(history.DatabasePath))
            {
                // Ordered by creation: the user's text first, then the reply.
                Assert.Equal(new[] { "你好", reply.Text }, file.QueryScalars<string>("SELECT text FROM chatMessages ORDER BY createdAtTicks"));
                // A message last updated eight days ago is past the seven-day window.
                file.Execute("UPDATE chatMessages SET updatedAtMs = updatedAtMs - ? WHERE text = ?", 8L * 24 * 3600 * 1000, "你好");
            }
            // Only the aged message is removed; the reply stays.
            history.CleanupExpired();
            using (var file = new SQLite.SQLiteConnection(history.DatabasePath))
                Assert.Equal(new[] { reply.Text }, file.QueryScalars<string>("SELECT text FROM chatMessages"));
            Assert.True(history.ClearAllHistory(), history.LastClearHistoryError);
            Assert.Empty(Store.GetMessages());
            // The saved history is empty too, not just the in-memory store.
            Assert.Empty(ProgramRun.App.GetUtility<IChatHistoryRepository>().LoadMessages(history.ActiveAccountKey));
        }
    }
}
