using UnityEngine;

/// <summary>
/// 挂载到 Button 或具体可点击节点上的 UI 音效标记。
/// <para>
/// 全局 <see cref="UIGlobalClickSoundListener"/> 的查找优先级中，<see cref="UISoundProfile"/>
/// 是最高优先级（按钮自身覆盖 -> 上级 <see cref="UISoundScope"/> -> 监听器默认音效）。
/// </para>
/// </summary>
[DisallowMultipleComponent]
public class UISoundProfile : MonoBehaviour
{
    /// <summary>
    /// None is the default, so adding this component without picking a sound mutes the button.
    /// </summary>
    [Tooltip("该按钮点击时使用的 UI 音效类型。当前设置为 None 表示静音。")]
    [SerializeField]
    private UIAudioEvent sound = UIAudioEvent.None;

    /// <summary>
    /// Multiplied into the final volume by UIAudioService.Play.
    /// </summary>
    [Tooltip("该按钮音效的额外音量系数。")]
    [SerializeField, Range(0f, 1f)]
    private float volume = 1f;

    /// <summary>
    /// 该按钮使用的 UI 音效类型。
    /// </summary>
    public UIAudioEvent Sound => sound;

    /// <summary>
    /// 该按钮音效的额外音量系数。
    /// </summary>
    public float Volume => volume;
}
