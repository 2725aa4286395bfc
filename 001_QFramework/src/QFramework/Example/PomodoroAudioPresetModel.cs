/*
 * Keeps one audio preset per mode in a fixed array of three slots. GetPreset returns a clone, so
 * changing the returned object leaves the stored preset alone. The setters write straight into the
 * stored instance, which clamps each value. A mode whose integer value falls outside the array is
 * served by the Pomodoro slot.
 */
namespace QFramework.Example
{
    public sealed class PomodoroAudioPresetModel : AbstractModel
    {
        /// <summary>
        /// Each slot is found by casting the mode to int, so the slot order follows the enum
        /// values.
        /// </summary>
        private readonly PomodoroAudioPresetData[] mPresets =
        {
            new PomodoroAudioPresetData(),
            new PomodoroAudioPresetData(),
            new PomodoroAudioPresetData()
        };

        public PomodoroAudioPresetData GetPreset(PomodoroAudioPresetMode mode)
        {
            return GetStoredPreset(mode).Clone();
        }

        public void SetStartSound(PomodoroAudioPresetMode mode, int soundIndex)
        {
            GetStoredPreset(mode).SetStartSound(soundIndex);
        }

        public void SetEndSound(PomodoroAudioPresetMode mode, int soundIndex)
        {
            GetStoredPreset(mode).SetEndSound(soundIndex);
        }

        public void SetStartVolume(PomodoroAudioPresetMode mode, float volume)
        {
            GetStoredPreset(mode).SetStartVolume(volume);
        }

        public void SetEndVolume(PomodoroAudioPresetMode mode, float volume)
        {
            GetStoredPreset(mode).SetEndVolume(volume);
        }

        public void ResetSession()
        {
            for (var i = 0; i < mPresets.Length; i++)
            {
                // Each slot gets a new default preset with indices of 1 and volumes of 1.
                mPresets[i] = new PomodoroAudioPresetData();
            }
        }

        protected override void OnInit()
        {
        }

        private PomodoroAudioPresetData GetStoredPreset(PomodoroAudioPresetMode mode)
        {
            var index = (int)mode;

            // A mode that casts to -1 or to 5, for example, reads and writes the Pomodoro slot
            // instead.
            if (index < 0 || index >= mPresets.Length)
            {
                index = (int)PomodoroAudioPresetMode.Pomodoro;
            }

            return mPresets[index];
        }
    }
}
