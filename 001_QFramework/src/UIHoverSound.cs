/*
 * Plays a Hover sound once when the pointer enters an interactable Selectable, and resets on exit
 * or disable so the next entry can trigger it again. The sound is skipped while a sibling
 * interaction-motion or hover-effect component reports the element as selected.
 */
using QFramework.Example;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// 标准 UnityEngine.UI.Selectable 的轻量悬停音效挂件。
/// 进入交互物可用状态时播放一次 Hover，退出或禁用后允许下一次进入重新触发。
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(Selectable))]
public sealed class UIHoverSound : MonoBehaviour, IPointerEnterHandler
    , IPointerExitHandler
{
    private Selectable         mSelectable;
    private ObviTroInteractionMotion mInteractionMotion;
    private UIButtonHoverEffect    mHoverEffect;
    /// <summary>
    /// Set on the first enter and cleared only on exit or disable, so repeated enter events play at
    /// most once.
    /// </summary>
    private bool               mHovered;

    private void Awake()
    {
        mSelectable       = GetComponent<Selectable>();
        mInteractionMotion = GetComponent<ObviTroInteractionMotion>();
        mHoverEffect      = GetComponent<UIButtonHoverEffect>();
    }

    private void OnDisable()
    {
        mHovered = false;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // A non-interactable element leaves the flag unset, so entering it again after it becomes
        // interactable can still play the sound.
        if (mHovered || !isActiveAndEnabled || !mSelectable.IsInteractable())
        {
            return;
        }

        mHovered = true;
        // The hover is marked before this check, so leaving the selected state while still inside
        // does not play the sound.
        if ((mInteractionMotion != null && mInteractionMotion.IsSelected)
            || (mHoverEffect != null && mHoverEffect.IsSelected))
        {
            return;
        }

        UIAudioService.Play(UIAudioEvent.Hover);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        mHovered = false;
    }
}
