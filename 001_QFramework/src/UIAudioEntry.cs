using System;
using UnityEngine;

/// <summary>
/// UI 音效语义类型。
/// </summary>
// The copy in QFramework/Example/EventNames.cs is the one built; this one stays out.
#if DUPLICATE_COPY
public enum UIAudioEvent
{
    None,
    Click
}
#endif

/// <summary>
/// 单个 UI 语义事件对应的音频配置。
/// AudioKit 播放入口使用 SoundName；如果配置了 Clips，则外层优先使用 AudioClip。
/// </summary>
[Serializable]
public class UIAudioEntry
{
    [Tooltip("UI 音效语义类型。")]
    public UIAudioEvent Event = UIAudioEvent.Click;

    [Tooltip("AudioKit 播放使用的音频资源名。资源本身走项目现有 QFramework/AB 加载链路。")]
    public string SoundName = string.Empty;

    [Tooltip("同组音效变体，随机选择且不连续重复。为空时兼容 SoundName。")]
    public AudioClip[] Clips = Array.Empty<AudioClip>();

    /// <summary>
    /// Runtime only, so the no-repeat memory resets on reload and is not saved.
    /// </summary>
    [NonSerialized]
    private int mLastClipIndex = -1;

    [Range(0.0f, 1.0f)]
    [Tooltip("该音效的基础音量。最终音量还会乘以调用方传入的音量系数。")]
    public float Volume = 1.0f;

    [Min(0.0f)]
    public float MinimumInterval = 0.0f;

    public AudioClip NextClip()
    {
        if (Clips == null || Clips.Length == 0)
        {
            return null;
        }

        // Draws from one fewer slot and shifts past the last index, so the same clip never repeats
        // twice in a row. With 3 clips and last=1, a draw of 0 or 1 maps to 0 or 2.
        int min = 0;
        int max = Clips.Length;
        // With a single clip, or no previous pick, nothing is excluded.
        int excludedLastIndex = mLastClipIndex >= 0 && Clips.Length > 1 ? 1 : 0;
        int index = UnityEngine.Random.Range(min, max - excludedLastIndex);
        if (Clips.Length > 1 && mLastClipIndex >= 0 && index >= mLastClipIndex)
        {
            index++;
        }

        mLastClipIndex = index;
        return Clips[index];
    }
}
