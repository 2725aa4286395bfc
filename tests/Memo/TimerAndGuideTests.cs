using System.Collections.Generic;
using System.Linq;
using QFramework;
using QFramework.Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests.Memo
{
    /// <summary>
    /// Pomodoro panel timers and local guides; each test signs in its own phone number.
    /// </summary>
    public class TimerAndGuideTests
    {
        // A start or stop button: the ButtonClickGuard the part listens to, clicked through its button.
        static void Click(ButtonClickGuard guard) => guard.GetComponentInChildren<Button>().onClick.Invoke();

        [Fact]
        public void TimersRunOnTheFrameLoopWithTheChosenSoundsAndDoNotDisturb()
        {
            using var run = ProgramRun.Start();
            run.SignInByPhone("13800000061");
            Assert.True(run.RunUntil(() => ProgramRun.App.GetSystem<AIChatSystem>().IsTextChatConnected, 15), run.Log);
            // The companion modes the server confirms, in order.
            var modes = new List<string>();
            // Only events with Changed set are kept, so repeating the current mode adds nothing
            // and the lists below can match exactly.
            ProgramRun.App.RegisterEvent<CompanionModeStateChangedEvent>(e => { if (e.Changed) modes.Add(e.CurrentMode); });
            // SequenceEqual compares the whole list, so a missing or extra switch fails, not just
            // a wrong last mode.
            void Switched(params string[] expected) => Assert.True(run.RunUntil(() => modes.SequenceEqual(expected), 10), string.Join(",", modes));
            // The pet's pomodoro button opens the panel.
            run.ClickPetEntry(pet => pet.BtnPomodoro);
            var panel = UIPomodoroPanel.Default;
            Assert.True(panel != null && panel.IsPanelVisible, run.Log);
            // The timing part is hidden until a timer starts; the asserts below read it as "a
            // timer is running".
            Assert.True(run.RunUntil(() => !panel.TimingPart.gameObject.activeSelf), run.Log);
            string Clock() => panel.TmpTimer.text;

            var sounds = panel.UIPomodoroPanel_AudioPreset;
            sounds.BtnTimer.onClick.Invoke();
            sounds.BtnAudioStart3.onClick.Invoke();
            sounds.BtnAudioEnd2.onClick.Invoke();
            Assert.Equal((3, 2), (ProgramRun.App.GetModel<PomodoroAudioPresetModel>().GetPreset(PomodoroAudioPresetMode.Timer).StartSoundIndex,
                ProgramRun.App.GetModel<PomodoroAudioPresetModel>().GetPreset(PomodoroAudioPresetMode.Timer).EndSoundIndex));

            // Length of the log before the countdown, so the sound check below reads only what
            // this countdown logged.
            int mark = run.Log.Length;
            // Countdown of 2 s: paused time does not count; it ends by itself and the mode comes back.
            panel.BtnTimerPart.onClick.Invoke();
            var timer = panel.UIPomodoroPanel_TimerPart;
            (timer.InputTimerHour.text, timer.InputTimerMinute.text, timer.InputTimerSecond.text) = ("0", "0", "2");
            Click(timer.GetComponentInChildren<ButtonClickGuard>());
            Assert.True(panel.TimingPart.gameObject.activeSelf);
            Switched("dnd");
            panel.BtnPause.onClick.Invoke();
            // The condition is never true, so this always runs the full 2.5 s of frames. While
            // paused, the clock must still read 2 s.
            run.RunUntil(() => false, 2.5);
            Assert.Equal(("00 : 00 : 02", true), (Clock(), panel.TimingPart.gameObject.activeSelf));
            panel.BtnResume.onClick.Invoke();
            Assert.True(run.RunUntil(() => !panel.TimingPart.gameObject.activeSelf, 5), run.Log);
            Switched("dnd", "daily");
            // The sounds of the chosen preset are asked for (there are no sound files: ResKit reports each by name).
            Assert.Matches("\"TimerStart3\"(.|\n)*\"TimerEnd2\"", run.Log.Substring(mark));

            // One pomodoro round: work, then rest, skipped through to the end.
            panel.BtnPomodoroPart.onClick.Invoke();
            panel.UIPomodoroPanel_PomodoroPart.InputStageCount.text = "1";
            Click(panel.UIPomodoroPanel_PomodoroPart.GetComponentInChildren<ButtonClickGuard>());
            // A stage count of 1 gives one 25-minute focus stage followed by one 5-minute rest.
            Assert.Equal(("1/1", "专注", "00 : 25 : 00"), (panel.StageCount.text, panel.TmpCurStage.text, Clock()));
            panel.BtnNextStage.onClick.Invoke();
            Assert.Equal(("休息中", "00 : 05 : 00"), (panel.TmpCurStage.text, Clock()));
            panel.BtnNextStage.onClick.Invoke();
            Assert.False(panel.TimingPart.gameObject.activeSelf);
            Switched("dnd", "daily", "dnd", "daily");

            // The stopwatch counts up until stopped.
            panel.BtnStopwatchPart.onClick.Invoke();
            Click(panel.UIPomodoroPanel_StopwatchPart.GetComponentInChildren<ButtonClickGuard>());
            Assert.True(run.RunUntil(() => Clock() == "00 : 00 : 01", 5), run.Log);
            Switched("dnd", "daily", "dnd", "daily", "dnd");
            ProgramRun.Click(panel.BtnStop);
            Assert.False(panel.TimingPart.gameObject.activeSelf);
            Switched("dnd", "daily", "dnd", "daily", "dnd", "daily");
        }

        [Fact]
        public void GuidesSeenStayMarkedAcrossRestartsAndOldPlayerPrefsMoveToTheSettings()
        {
            const string phone = "13800000056", travelKey = "ObviTro.LocalGuide.v1.Travel";
            var folder = ProgramRun.NewFolder();
            using (var run = ProgramRun.Start(folder))
            {
                run.SignInByPhone(phone);
                var guides = ProgramRun.App.GetSystem<LocalGuideSystem>();
                Assert.NotNull(UIKit.GetPanel<UIMainNew>()); // unseen: the main panel opens on entering the game, with its guide
                Assert.True(run.RunUntil(() => UIKit.GetPanel<UIPopUpGuide>() != null), run.Log);
                ProgramRun.Click(UIKit.GetPanel<UIPopUpGuide>().BtnClose);
                Assert.True(guides.HasSeen(GuideTopic.Main));
                // Written after the run has started; reading Travel must move the key into the
                // settings and delete it.
                PlayerPrefs.SetInt(travelKey, 1); // as an older build wrote it
                PlayerPrefs.Save();
                Assert.True(guides.HasSeen(GuideTopic.Travel));
                Assert.False(PlayerPrefs.HasKey(travelKey));
            }
            using (var run = ProgramRun.Start(folder))
            {
                run.SignInByPhone(phone);
                var guides = ProgramRun.App.GetSystem<LocalGuideSystem>();
                // Marks are kept per topic: Memo was never seen, so it stays false after the
                // restart.
                Assert.True(guides.HasSeen(GuideTopic.Main) && guides.HasSeen(GuideTopic.Travel) && !guides.HasSeen(GuideTopic.Memo));
                // With the main guide seen, the main panel no longer opens on entering the game.
                Assert.Null(UIKit.GetPanel<UIMainNew>());
            }
        }
    }
}
