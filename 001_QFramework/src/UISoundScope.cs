using UnityEngine;

/// <summary>
/// 挂载到按钮父节点上的 UI 音效作用域。
/// <para>
/// 全局 <see cref="UIGlobalClickSoundListener"/> 沿按钮点击节点向上查找最近的 UISoundScope，
/// 当按钮自身没有 <see cref="UISoundProfile"/> 时使用该范围内的默认音效。
/// </para>
/// </summary>
[DisallowMultipleComponent]
public class UISoundScope : MonoBehaviour
{
    /// <summary>
    /// None is the default, so an unconfigured scope silences every button under it that has no
    /// profile of its own.
    /// </summary>
    [Tooltip("该节点下按钮默认使用的 UI 音效类型。当前设置为 None 表示整组静音。")]
    [SerializeField]
    private UIAudioEvent sound = UIAudioEvent.None;

    [Tooltip("该范围内按钮音效的额外音量系数。")]
    [SerializeField, Range(0f, 1f)]
    private float volume = 1f;

    /// <summary>
    /// 该范围内按钮默认使用的 UI 音效类型。
    /// None 表示静音。
    /// </summary>
    public UIAudioEvent Sound => sound;

    /// <summary>
    /// 该范围内按钮音效的额外音量系数。
    /// </summary>
    public float Volume => volume;
}
