using System;
using System.Linq;
using QFramework;
using QFramework.Example;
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

        // A row's control, by its name in the row.
        static T Control<T>(Component row, string name) where T : Component =>
            row.GetComponentsInChildren<T>(true).First(c => c.name == name);

        // The memo's row, the list scrolled to it.
        static MemoItem Row(UIMemoPanel page, string memoId)
        {
            var list = page.UIMemoPanel_ListView;
            list.GetLoopListView().MovePanelToItemIndex(list.Field<System.Collections.Generic.List<MemoItemData>>("mMemos").FindIndex(m => m.Id == memoId), 0);
            return page.GetComponentsInChildren<MemoItem>().Single(row => row.MemoId == memoId);
        }

        [Fact]
        public void MemosAreCreatedListedEditedCompletedAndDeleted()
        {
            using var run = ProgramRun.Start();
            run.SignInByPhone("13800000059");
            run.ClickPetEntry(pet => pet.BtnMemo);
            Assert.True(run.RunUntil(() => UIKit.GetPanel<UIMainNew>()?.CurrentPanel == UIMainNewPanelType.Memo), run.Log);
            var page = UIKit.GetPanel<UIMainNew>().GetComponentInChildren<UIMemoPanel>();
            var filters = page.UIMemoPanel_ListView;

            // Added on the page: a new row opens for editing, its text typed and confirmed.
            ProgramRun.Click(filters.BtnAddMemoItem);
            var draft = page.GetComponentsInChildren<MemoItem>().Single(row => row.IsEditing);
            Control<TMP_InputField>(draft, "mInputContext").text = "买牛奶";
            ProgramRun.Click(Control<Button>(draft, "mBtnEdit"));
            Assert.True(run.RunUntil(() => Memos.GetSnapshot().Any(m => m.Content == "买牛奶" && !string.IsNullOrEmpty(m.Id) && m.Version > 0)), run.Log);
            var once = Memos.GetSnapshot().Single(m => m.Content == "买牛奶");

            int todayBit = 1 << (((int)DateTime.Today.DayOfWeek + 6) % 7);
            var later = Create(run, new MemoItemEditDraft { Content = "交房租", StartTime = DateTime.Today.AddDays(8).AddHours(9) });
            var weekly = Create(run, new MemoItemEditDraft
            {
                Content = "健身", RepeatType = MemoRepeatType.Weekly, Weekdays = todayBit | 1, StartTime = DateTime.Today.AddHours(7), RemindOffsetMinutes = 30
            });
            Assert.Equal((todayBit | 1, TimeSpan.FromHours(7), 30), (weekly.Weekdays, weekly.StartTimeOfDay.Value, weekly.RemindOffsetMinutes.Value));
            // The rows the list holds for the filter (the viewport shows as many of them as fit).
            int Shown(Button filter) { ProgramRun.Click(filter); return filters.Field<System.Collections.IList>("mMemos").Count; }
            Assert.Equal((3, 2, 2), (Shown(filters.BtnAll), Shown(filters.BtnToday), Shown(filters.BtnWeek)));
            Shown(filters.BtnAll);
            // A repeating memo cannot be reminded a whole day or more ahead.
            Assert.NotNull(MemoScheduleRules.Validate(MemoRepeatType.Daily, 0, DateTime.Today.AddHours(7), null, 1440));

            // Edited and finished by the row's controls: the server keeps each version.
            var row = Row(page, once.Id);
            ProgramRun.Click(Control<Button>(row, "mBtnEdit"));
            Control<TMP_InputField>(row, "mInputContext").text = "买两盒牛奶";
            ProgramRun.Click(Control<Button>(row, "mBtnEdit"));
            Assert.True(run.RunUntil(() => Memos.GetMemoById(once.Id).Content == "买两盒牛奶"), run.Log);
            ProgramRun.Click(Control<Button>(Row(page, once.Id), "mBtnFinishState"));
            Assert.True(run.RunUntil(() => Memos.GetMemoById(once.Id).IsFinished), run.Log);
            var list = Await<MemoListResponseData>(run, (ok, fail) => Memos.RefreshRemoteList(ok, fail));
            var stored = list.memos.Single(m => m.memoId == once.Id);
            Assert.Equal(("买两盒牛奶", true, 3), (stored.content, stored.completed, stored.version));

            // A blank text is refused before anything is sent.
            row = Row(page, later.Id);
            ProgramRun.Click(Control<Button>(row, "mBtnEdit"));
            Control<TMP_InputField>(row, "mInputContext").text = "  ";
            ProgramRun.Click(Control<Button>(row, "mBtnEdit"));
            Assert.Equal(LanKit.GetLan("memo.emptyContent"), UIKit.GetPanel<UITipsBayWindow>()?.Data.Message);
            Assert.Equal("交房租", Memos.GetMemoById(later.Id).Content);

            ProgramRun.Click(Control<Button>(Row(page, later.Id), "mBtnDelete"));
            Assert.True(run.RunUntil(() => Memos.GetSnapshot().Count() == 2), run.Log);
            list = Await<MemoListResponseData>(run, (ok, fail) => Memos.RefreshRemoteList(ok, fail));
            Assert.Equal(new[] { once.Id, weekly.Id }.OrderBy(x => x), list.memos.Select(m => m.memoId).OrderBy(x => x));
            Assert.Equal(new[] { once.Id, weekly.Id }.OrderBy(x => x), Memos.GetSnapshot().Select(m => m.Id).OrderBy(x => x));

            // A time selector built into a page while it was hidden reports the time confirmed on its first opening.
            var hidden = new GameObject("HiddenPage");
            hidden.SetActive(false);
            var selector = MemoTimeSelectorHost.Ensure(hidden.transform);
            hidden.SetActive(true);
            DateTime? picked = null;
            selector.Show(DateTime.Today.AddHours(9), time => picked = time);
            Assert.True(run.RunUntil(() => selector.GetComponent<CanvasGroup>().interactable), run.Log);
            ProgramRun.Click(selector.BtnConfirm);
            Assert.Equal(DateTime.Today.AddHours(9), picked);
        }

        [Fact]
        public void AReminderPushedByTheServerFillsTheReminderCard()
        {
            using var run = ProgramRun.Start();
            run.SignInByPhone("13800000060");
            Assert.True(run.RunUntil(() => ProgramRun.App.GetSystem<AIChatSystem>().IsTextChatConnected, 15), run.Log); // reminders come on the chat socket
            var card = UIMemoNotification.Default;
            var start = DateTime.Now.AddMinutes(1);
            Create(run, new MemoItemEditDraft { Content = "喝水", StartTime = start, RemindOffsetMinutes = 1 });
            var text = Control<TMP_Text>(card, "mTmpContext");
            Assert.True(run.RunUntil(() => text.text.Contains("喝水"), 10), run.Log);
            Assert.True(Control<RectTransform>(card, "mVisualRoot").gameObject.activeSelf);
            Assert.EndsWith(start.ToString("HH") + "：" + start.ToString("mm"), Control<TMP_Text>(card, "mTmpTime").text);
        }

        [Fact]
        public void AMemoTheAIProposesIsAddedWhenConfirmedAndNotWhenRejected()
        {
            using var run = ProgramRun.Start();
            run.SignInByPhone("13800000032");
            var entries = ProgramRun.App.GetSystem<ChatToolEntrySystem>();
            Assert.True(run.RunUntil(() => ProgramRun.App.GetSystem<AIChatSystem>().IsTextChatConnected, 15), run.Log);

            // Said on the chat page; the proposal's row in the chat list opens the confirm popup.
            UIPopUpMemoChange Propose(string text)
            {
                string id = null;
                var added = ProgramRun.App.RegisterEvent<ChatToolEntryAddedEvent>(e => id = e.EntryId);
                var page = Tests.Chat.ChatRun.Page;
                page.InputChat.text = text;
                ProgramRun.Click(page.BtnSend);
                Assert.True(run.RunUntil(() => id != null, 10), run.Log);
                added.UnRegister();
                Assert.Equal(("memo.change_confirmation", "pending"), (entries.GetEntry(id).ToolType, entries.GetEntry(id).Status));
                Button view = null;
                Assert.True(run.RunUntil(() => (view = page.ChatScrollerView.GetComponentsInChildren<ChatConfirmItem>()
                    .Select(row => Control<Button>(row, "mBtnView")).FirstOrDefault(b => b.interactable)) != null), run.Log);
                ProgramRun.Click(view);
                Assert.True(run.RunUntil(() => UIKit.GetPanel<UIPopUpMemoChange>() != null), run.Log);
                return UIKit.GetPanel<UIPopUpMemoChange>();
            }

            ProgramRun.Click(Propose("提醒我明天下午3点开会").BtnConfirm);
            Assert.True(run.RunUntil(() => Memos.GetSnapshot().Any(m => m.Content == "开会")), run.Log);
            Assert.Equal(DateTime.Today.AddDays(1).AddHours(15), Memos.GetSnapshot().Single(m => m.Content == "开会").Date.Value);

            ProgramRun.Click(Propose("提醒我明天早上8点跑步").BtnCancel);
            Assert.True(run.RunUntil(() => UIKit.GetPanel<UIPopUpMemoChange>() == null), run.Log);
            var list = Await<MemoListResponseData>(run, (ok, fail) => Memos.RefreshRemoteList(ok, fail));
            Assert.Equal(new[] { "开会" }, list.memos.Select(m => m.content));
        }
    }
}
