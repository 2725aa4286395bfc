/*
 * Asset that holds six pools of interaction audio clips, plus start offsets and a minimum gap
 * measured in seconds. Min(0) keeps each of these values non-negative in the inspector.
 */
using UnityEngine;

/// <summary>
/// 宠物交互音频的随机片段配置。所有时间均以秒为单位；片段标记仅作用于各自的数组。
/// </summary>
[CreateAssetMenu(menuName = "ObviTro/Pet Interaction Audio")]
public sealed class PetInteractionAudioConfig : ScriptableObject
{
    public AudioClip[] Howl;
    public AudioClip[] Grunt;
    public AudioClip[] TouchDizzy;
    public AudioClip[] LandingDizzy;
    public AudioClip[] ShortFall;
    public AudioClip[] LongFall;
    [Min(0f)] public float HowlStart = 0.1667f;
    [Min(0f)] public float GruntStart = 2f;
    [Min(0f)] public float MinimumGap = 0.15f;
    /// <summary>
    /// 轻触 TouchDizzy 音频在拉扯动画开始后跳过的起始偏移（秒）。
    /// 该标记仅作用于 TouchDizzy 数组，不影响其他随机音频。
    /// </summary>
    [Min(0f)] public float TouchDizzyStart = 0.4667f;
}
