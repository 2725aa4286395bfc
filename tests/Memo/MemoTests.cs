using System;
using System.Linq;
using System.Reflection;
using QFramework;
using QFramework.Example;
using SuperScrollView;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests.Memo
{
    public class MemoTests
    {
        static MemoSystem Memos => ProgramRun.App.GetSystem<MemoSystem>();

        static T Await<T>(ProgramRun run, Action<Action<T>, Action<MemoApiError>> call) where T : class
        {
            T result = null; MemoApiError error = null;
            call(r => result = r, e => error = e);
            Assert.True(run.RunUntil(() => result != null || error != null, 10), run.Log);
            Assert.True(result != null, error?.Code + " " + error?.Message);
            return result;
        }

        static MemoItemData Create(ProgramRun run, MemoItemEditDraft draft) => Await<MemoItemData>(run, (ok, fail) =>
            Memos.CreateRemoteMemo(new MemoCreateRequest
            {
                content = draft.Content, schedule = MemoScheduleRules.ToDto(draft.ToData()), priority = draft.Priority,
                remindOffsetMinutes = draft.RemindOffsetMinutes
            }, ok, fail));

        [Fact]
        public void MemosAreCreatedListedEditedCompletedAndDeleted()
        {
            using var run = ProgramRun.Start();
            run.SignInByPhone("13800000059");
            // The memo page's prefab: its list view shows one blank row per memo that passes the filter.
            var page = PrefabStandIn.Place<UIMemoPanel>(SceneController.Default.UIPos_Init, "UIMemoPanel");
            var rows = page.UIMemoPanel_ListView.ChatScrollerView.gameObject.AddComponent<LoopListView2>();
            var row = new GameObject("MemoItem");
            row.SetActive(false);
            ((RectTransform)row.transform).sizeDelta = Vector2.zero; // no layout here: every row is shown
            rows.ItemPrefabDataList.Add(new ItemPrefabConfData { mItemPrefab = row });
            page.OpenPage();
            int todayBit = 1 << (((int)DateTime.Today.DayOfWeek + 6) % 7);
            var once = Create(run, new MemoItemEditDraft { Content = "买牛奶", StartTime = DateTime.Today.AddHours(20), Priority = 1, RemindOffsetMinutes = 15 });
            var later = Create(run, new MemoItemEditDraft { Content = "交房租", StartTime = DateTime.Today.AddDays(8).AddHours(9) });
            var weekly = Create(run, new MemoItemEditDraft
            {
                Content = "健身", RepeatType = MemoRepeatType.Weekly, Weekdays = todayBit | 1, StartTime = DateTime.Today.AddHours(7), RemindOffsetMinutes = 30
            });
            Assert.Equal((todayBit | 1, TimeSpan.FromHours(7), 30), (weekly.Weekdays, weekly.StartTimeOfDay.Value, weekly.RemindOffsetMinutes.Value));
            int Shown(Button filter) { filter.onClick.Invoke(); return rows.ShownItemCount; }
            var filters = page.UIMemoPanel_ListView;
            Assert.Equal((2, 2, 3), (Shown(filters.BtnToday), Shown(filters.BtnWeek), Shown(filters.BtnAll)));
            // A repeating memo cannot be reminded a whole day or more ahead.
            Assert.NotNull(MemoScheduleRules.Validate(MemoRepeatType.Daily, 0, DateTime.Today.AddHours(7), null, 1440));

            var list = Await<MemoListResponseData>(run, (ok, fail) => Memos.RefreshRemoteList(ok, fail));
            Assert.Equal(new[] { once.Id, later.Id, weekly.Id }, list.memos.Select(m => m.memoId));

            var edited = once.Clone();
            edited.Content = "买两盒牛奶";
            edited = Await<MemoItemData>(run, (ok, fail) => Memos.UpdateRemoteMemo(edited, once.Version, ok, fail));
            var done = edited.Clone();
            done.IsFinished = true;
            done = Await<MemoItemData>(run, (ok, fail) => Memos.UpdateRemoteMemo(done, edited.Version, ok, fail));
            Assert.Equal(("买两盒牛奶", true, 3), (Memos.GetMemoById(once.Id).Content, Memos.GetMemoById(once.Id).IsFinished, done.Version));
            MemoApiError conflict = null;
            Memos.UpdateRemoteMemo(edited, edited.Version, null, e => conflict = e);
            Assert.True(run.RunUntil(() => conflict != null, 10), run.Log);
            Assert.Equal((409, 3), (conflict.Code, Memos.GetMemoById(once.Id).Version));

            // The page refuses a blank text before anything is sent.
            typeof(UIMemoPanel).GetMethod("HandleMemoEditConfirmed", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(page, new object[] { later.Id, new MemoItemEditDraft { Content = "  ", StartTime = later.Date, ExpectedVersion = 1 } });
            Assert.Equal(LanKit.GetLan("memo.emptyContent"), UIKit.GetPanel<UITipsBayWindow>()?.Data.Message);

            bool deleted = false;
            ProgramRun.App.SendCommand(new DeleteMemoCommand(later.Id, later.Version, () => deleted = true, e => Assert.Fail(e.Message)));
            Assert.True(run.RunUntil(() => deleted, 10), run.Log);
            list = Await<MemoListResponseData>(run, (ok, fail) => Memos.RefreshRemoteList(ok, fail));
            Assert.Equal(new[] { once.Id, weekly.Id }, list.memos.Select(m => m.memoId));
            Assert.Equal(new[] { weekly.Id, once.Id }.OrderBy(x => x), Memos.GetSnapshot().Select(m => m.Id).OrderBy(x => x));
        }

        [Fact]
        public void AReminderPushedByTheServerFillsTheReminderCard()
        {
            using var run = ProgramRun.Start();
            Assert.True(run.RunUntil(() => SceneController.Default != null), run.Log);
            // The card's prefab, which PetLoadSystem finds under UIPos_Init and keeps at the game's start.
            var card = PrefabStandIn.Place<UIMemoNotification>(SceneController.Default.UIPos_Init, "UIMemoNotification");
            run.SignInByPhone("13800000060");
            var start = DateTime.Now.AddMinutes(1);
            Create(run, new MemoItemEditDraft { Content = "喝水", StartTime = start, RemindOffsetMinutes = 1 });
            var text = card.transform.Find("mTmpContext").GetComponent<TMP_Text>();
            Assert.True(run.RunUntil(() => text.text.Contains("喝水"), 10), run.Log);
            Assert.True(card.transform.Find("mVisualRoot").gameObject.activeSelf);
            Assert.EndsWith(start.ToString("HH") + "：" + start.ToString("mm"), card.transform.Find("mTmpTime").GetComponent<TMP_Text>().text);
        }

        [Fact]
        public void AMemoTheAIProposesIsAddedWhenConfirmedAndNotWhenRejected()
        {
            using var run = ProgramRun.Start();
            run.SignInByPhone("13800000032");
            var chat = ProgramRun.App.GetSystem<AIChatSystem>();
            var entries = ProgramRun.App.GetSystem<ChatToolEntrySystem>();
            Assert.True(run.RunUntil(() => chat.IsTextChatConnected, 15), run.Log);

            ChatConfirmEntryData Propose(string text)
            {
                string id = null;
                var added = ProgramRun.App.RegisterEvent<ChatToolEntryAddedEvent>(e => id = e.EntryId);
                Assert.True(chat.SendTextChat(text, ""));
                Assert.True(run.RunUntil(() => id != null, 10), run.Log);
                added.UnRegister();
                var entry = entries.GetEntry(id);
                Assert.Equal(("memo.change_confirmation", "pending"), (entry.ToolType, entry.Status));
                Assert.True(entries.OpenEntry(entry.EntryId));
                return entry;
            }
            MemoConfirmationDecisionResponseData Decide(ChatConfirmEntryData entry, string decision) =>
                Await<MemoConfirmationDecisionResponseData>(run, (ok, fail) => Memos.SubmitConfirmationDecision(
                    new MemoConfirmationDecisionRequest { confirmationId = entry.ReferenceId, decision = decision }, ok, fail));

            var accepted = Decide(Propose("提醒我明天下午3点开会"), "confirm");
            Assert.True(accepted.applied);
            Assert.Equal(("开会", DateTime.Today.AddDays(1).AddHours(15)), (Memos.GetMemoById(accepted.memoId).Content, Memos.GetMemoById(accepted.memoId).Date.Value));

            var rejected = Decide(Propose("提醒我明天早上8点跑步"), "cancel");
            Assert.False(rejected.applied);
            Assert.Equal(new[] { accepted.memoId }, Memos.GetSnapshot().Select(m => m.Id));
        }
    }
}
