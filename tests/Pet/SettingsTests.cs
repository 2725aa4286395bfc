using System.Linq;
using QFramework;
using QFramework.Example;
using UnityEngine;
using Xunit;

namespace Tests.Pet
{
    /// <summary>Sound settings, the interface language and the F6 language test panel.</summary>
    public class SettingsTests
    {
        static SettingModel Settings => ProgramRun.App.GetModel<SettingModel>();

        /// <summary>
        /// Interaction sources are found by their object name, which equals the system's config
        /// path; inactive sources are included.
        /// </summary>
        static AudioSource[] InteractionSources() =>
            Object.FindObjectsOfType<AudioSource>(true).Where(s => s.gameObject.name == PetInteractionAudioSystem.ConfigResourcePath).ToArray();

        [Fact]
        public void SoundCommandsReachTheAudioSourcesAndAreKeptForTheNextStart()
        {
            var folder = ProgramRun.NewFolder();
            using (var run = ProgramRun.Start(folder))
            {
                var interaction = ProgramRun.App.GetSystem<PetInteractionAudioSystem>();
                Assert.True(run.RunUntil(() => interaction.IsReady), run.Log);
                ProgramRun.App.SendCommand(new SettingCommandSetPetVoiceVolume { Value = 0.5f });
                ProgramRun.App.SendCommand(new SettingCommandSetClickSoundVolume { Value = 0.25f });
                // 1.5 is out of range; the restart below reads it back as 1.
                ProgramRun.App.SendCommand(new SettingCommandSetRadioVolume { Value = 1.5f });
                // Interaction clips play at 30% of the pet voice volume; a click at 80% of the click volume.
                Assert.Equal(new[] { 0.15f, 0.15f }, InteractionSources().Select(s => (float)System.Math.Round(s.volume, 3)));
                UIAudioService.Play(UIAudioEvent.Click);
                // 0.25 × 80% = 0.2, matched within 1e-4 against every playing source.
                Assert.Contains(Object.FindObjectsOfType<AudioSource>(true), s => s.isPlaying && System.Math.Abs(s.volume - 0.2f) < 1e-4f);
                ProgramRun.App.SendCommand(new SettingCommandSetEnableInteractionSound { Value = false });
                // Turning interaction sound off unloads it: the system stops being ready and its
                // sources are removed.
                Assert.True(run.RunUntil(() => !interaction.IsReady && InteractionSources().Length == 0), run.Log);
            }
            // The same folder again, so the values saved by the first run are read back.
            using var again = ProgramRun.Start(folder);
            Assert.Equal((false, 0.5f, 0.25f, 1f), (Settings.EnableInteractionSound.Value, Settings.PetVoiceVolume.Value,
                Settings.ClickSoundVolume.Value, Settings.RadioVolume.Value));
        }

        [Fact]
        public void SwitchingToEnglishLoadsTheServersPackPatchesTheAccountLocaleAndRereadsTexts()
        {
            using var run = ProgramRun.Start();
            using var trust = new TrustedStandIn(run);
            run.SignInByPhone("13800005101");
            var locale = ProgramRun.App.GetModel<ContentLocaleModel>();
            // The first login writes the interface language as the account's content locale once the packs are in.
            Assert.True(run.RunUntil(() => locale.Confirmed?.Initialized == true && !locale.IsBusy), run.Log);
            Assert.Equal("zh-CN", locale.Confirmed.ContentLocale);
            string outcome = null;
            ProgramRun.App.SendCommand(new SettingCommandSetCurrentLanguage { Value = LanguageType.English, Completed = (ok, error) => outcome = ok + " " + error });
            Assert.True(run.RunUntil(() => locale.Confirmed.ContentLocale == "en" && !locale.IsBusy, 15), run.Log);
            // On success the error is null or empty, so the text ends in a space.
            Assert.Equal("True ", outcome);
            // The stand-in takes the content locale only by PATCH.
            Assert.Equal(2, locale.Confirmed.Revision);
            var id = Backend.Texts.All.Keys.First();
            Assert.Equal(Backend.Texts.All[id][1], LanKit.GetBusinessText(id, "?"));
            // A real switch saves the choice under this key; the F6 preview below must not.
            Assert.Equal(LanguageType.English, ProgramRun.App.GetUtility<ISettingStorage>().Load("Setting_CurrentLanguage", LanguageType.Chinese));
        }

        [Fact]
        public void F6LanguageTestPanelPreviewsALanguageWithoutSavingAndRestoresItOnClose()
        {
            using var run = ProgramRun.Start();
            Assert.True(run.RunUntil(() => ProgramRun.App.GetModel<LanguageRuntimeModel>().LocalReady), run.Log);
            Input.PressKey(KeyCode.F6);
            Assert.True(run.RunUntil(() => UIKit.GetPanel<UILanguageTest>() != null), run.Log);
            var panel = UIKit.GetPanel<UILanguageTest>();
            // Sets the dropdown without its change callback; only OK applies the choice.
            panel.DropdownLanguage.SetValueWithoutNotify(LanguageCodeMapper.GetSupportedLanguageTypes().ToList().IndexOf(LanguageType.English));
            panel.BtnOK.onClick.Invoke();
            Assert.True(run.RunUntil(() => Settings.CurrentLanguage.Value == LanguageType.English && panel.BtnOK.interactable), run.Log);
            // A preview: nothing is written to storage.
            Assert.False(ProgramRun.App.GetUtility<ISettingStorage>().HasKey("Setting_CurrentLanguage"));
            Input.PressKey(KeyCode.F6);
            // Pressing F6 again closes the panel and brings back Chinese, the language in use
            // before the preview.
            Assert.True(run.RunUntil(() => UIKit.GetPanel<UILanguageTest>() == null && Settings.CurrentLanguage.Value == LanguageType.Chinese), run.Log);
        }
    }
}
