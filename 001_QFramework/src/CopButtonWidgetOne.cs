/*
 * Shows the serialized target image only while the pointer is over the button, and hides it on
 * enable and disable so it never stays visible after the widget is re-enabled.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[DisallowMultipleComponent]
[RequireComponent(typeof(Button))]
public sealed class CopButtonWidgetOne : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [SerializeField] private Image mTargetImage;

    private void OnEnable() => SetTargetImageVisible(false);
    private void OnDisable() => SetTargetImageVisible(false);
    public void OnPointerEnter(PointerEventData eventData) => SetTargetImageVisible(true);
    public void OnPointerExit(PointerEventData eventData) => SetTargetImageVisible(false);

    private void SetTargetImageVisible(bool visible)
    {
        // With no image assigned, every handler does nothing.
        if (mTargetImage != null) mTargetImage.gameObject.SetActive(visible);
    }
}
