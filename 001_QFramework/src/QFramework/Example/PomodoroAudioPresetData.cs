/*
 * Holds one audio preset: a sound index and a volume for the start and for the end of a timer.
 * Every write is clamped, so indices stay within 1 to 3 and volumes within 0 to 1. Sound names are
 * built from the clamped index, so a start index of 2 gives "TimerStart2". Clone copies the four
 * values through the private constructor, which clamps them again. The timing lookups return the
 * start values for Start and the end values for any other timing.
 */
namespace QFramework.Example
{
    public sealed class PomodoroAudioPresetData
    {
        public const int MinSoundIndex = 1;
        public const int MaxSoundIndex = 3;
        public const float MinVolume = 0f;
        public const float MaxVolume = 1f;

        /// <summary>
        /// A preset made with the public constructor starts at index 1 and volume 1, both inside
        /// the allowed ranges.
        /// </summary>
        public int StartSoundIndex { get; private set; } = 1;
        public int EndSoundIndex { get; private set; } = 1;
        public float StartVolume { get; private set; } = 1f;
        public float EndVolume { get; private set; } = 1f;

        /// <summary>
        /// Built on each read, so the name always matches the current index.
        /// </summary>
        public string StartSoundName => BuildStartSoundName(StartSoundIndex);
        public string EndSoundName => BuildEndSoundName(EndSoundIndex);

        public PomodoroAudioPresetData()
        {
        }

        /// <summary>
        /// Used only by Clone; it clamps each argument, so a copy is always in range.
        /// </summary>
        private PomodoroAudioPresetData(
            int startSoundIndex,
            int endSoundIndex,
            float startVolume,
            float endVolume)
        {
            StartSoundIndex = ClampSoundIndex(startSoundIndex);
            EndSoundIndex = ClampSoundIndex(endSoundIndex);
            StartVolume = ClampVolume(startVolume);
            EndVolume = ClampVolume(endVolume);
        }

        public PomodoroAudioPresetData Clone()
        {
            return new PomodoroAudioPresetData(
                StartSoundIndex,
                EndSoundIndex,
                StartVolume,
                EndVolume);
        }

        public void SetStartSound(int soundIndex)
        {
            StartSoundIndex = ClampSoundIndex(soundIndex);
        }

        public void SetEndSound(int soundIndex)
        {
            EndSoundIndex = ClampSoundIndex(soundIndex);
        }

        public void SetStartVolume(float volume)
        {
            StartVolume = ClampVolume(volume);
        }

        public void SetEndVolume(float volume)
        {
            EndVolume = ClampVolume(volume);
        }

        public string GetSoundName(PomodoroAudioPresetTiming timing)
        {
            // Any timing other than Start falls to the end branch, not just End.
            return timing == PomodoroAudioPresetTiming.Start
                ? StartSoundName
                : EndSoundName;
        }

        public float GetVolume(PomodoroAudioPresetTiming timing)
        {
            return timing == PomodoroAudioPresetTiming.Start
                ? StartVolume
                : EndVolume;
        }

        public static string BuildStartSoundName(int soundIndex)
        {
            // Clamps again because this is also public and static: BuildStartSoundName(7) gives
            // "TimerStart3" and BuildStartSoundName(0) gives "TimerStart1".
            return $"TimerStart{ClampSoundIndex(soundIndex)}";
        }

        public static string BuildEndSoundName(int soundIndex)
        {
            return $"TimerEnd{ClampSoundIndex(soundIndex)}";
        }

        private static int ClampSoundIndex(int soundIndex)
        {
            // Out-of-range input snaps to the nearest bound: -5 becomes 1 and 4 becomes 3.
            if (soundIndex < MinSoundIndex)
            {
                return MinSoundIndex;
            }

            return soundIndex > MaxSoundIndex
                ? MaxSoundIndex
                : soundIndex;
        }

        private static float ClampVolume(float volume)
        {
            // A volume of -0.2 becomes 0, and 1.5 becomes 1.
            if (volume < MinVolume)
            {
                return MinVolume;
            }

            return volume > MaxVolume
                ? MaxVolume
                : volume;
        }
    }
}
