/*
 * Marks a UI element as a tooltip source. Pointer enter binds it to a view from
 * TooltipPresentation and asks TooltipSystem to start the delayed show. Update forwards every
 * frame to the system's Tick, and exit or disable cancel the hover. It also supplies the text,
 * from a language ID or plain text, plus the delay, the hover rect and the rules for allowing
 * hover. The system is fetched from the GameApp architecture and fetched again on enter if it was
 * not ready in Awake.
 */
using QFramework;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TDPet.Client;

[DisallowMultipleComponent]
public class TooltipTrigger : MonoBehaviour
    , IPointerEnterHandler, IPointerExitHandler
{
    [Tooltip("留空则使用 TooltipModel.DefaultShowDelaySeconds。")]
    [SerializeField] private float showDelaySeconds = -1f;
    [SerializeField] private bool requireInteractable = true;
    [TextArea(2, 6)]
    [SerializeField] private string tooltipText;
    [SerializeField] private string tooltipLanguageId;
    [SerializeField] private RectTransform hoverTarget;
    private TooltipSystem mSystem;

    public bool HasContent
    {
        // Either a language ID or plain text counts as content; whitespace alone does not.
        get { return !string.IsNullOrWhiteSpace(tooltipLanguageId) || !string.IsNullOrWhiteSpace(tooltipText); }
    }

    private void Awake()
    {
        ResolveSystem();
    }

    private void Update()
    {
        mSystem?.Tick(this);
    }

    private void OnDisable()
    {
        mSystem?.CancelHover(this);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (!HasContent)
        {
            return;
        }

        ResolveSystem();
        if (mSystem == null || !IsHoverAllowed())
        {
            return;
        }

        // The view is bound before RequestHover, so it knows its source before any show is
        // reported.
        TooltipView view = TooltipPresentation.GetView(this);
        if (view == null)
        {
            return;
        }
        view.Bind(this);
        mSystem.RequestHover(this);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        mSystem?.CancelHover(this);
    }

    public string GetBodyText()
    {
        // The language ID wins when both are set, so plain text is only the fallback.
        if (!string.IsNullOrEmpty(tooltipLanguageId))
        {
            return LanKit.GetLan(tooltipLanguageId);
        }
        return tooltipText ?? string.Empty;
    }

    public void SetBodyText(string text)
    {
        tooltipText = text ?? string.Empty;
        // Clearing the ID is required because GetBodyText prefers it; otherwise the new text would
        // never show.
        tooltipLanguageId = null;
    }

    public float GetShowDelaySeconds()
    {
        // Example: -1 gives the model's 0.5, 0 gives no delay, 1.2 stays 1.2.
        return showDelaySeconds >= 0f ? showDelaySeconds : TooltipModel.DefaultShowDelaySeconds;
    }

    public RectTransform GetHoverTarget()
    {
        // A plain Transform casts to null here, which makes IsPointerInside return false.
        return hoverTarget != null ? hoverTarget : transform as RectTransform;
    }

    public bool IsHoverAllowed()
    {
        if (!isActiveAndEnabled || !HasContent)
        {
            return false;
        }
        // Inside the native camera window, hover is refused while that window is closed or
        // minimized.
        if (NativeUIKitWindow.Contains(this))
        {
            ObviTro.NativeWindows.NativeCameraWindow window = NativeUIKitWindow.Current.Transport;
            if (!window.IsOpen || window.IsMinimized)
            {
                return false;
            }
        }
        if (!requireInteractable)
        {
            return true;
        }
        Selectable selectable = GetComponent<Selectable>();
        // An element without a Selectable counts as interactable.
        return selectable == null || selectable.IsInteractable();
    }

    public bool IsPointerInside()
    {
        RectTransform target = GetHoverTarget();
        if (target == null || !target.gameObject.activeInHierarchy)
        {
            return false;
        }

        Canvas canvas = target.GetComponentInParent<Canvas>();
        Camera eventCamera = null;
        // Overlay canvases need a null camera for the screen-point test; other modes use the
        // canvas's world camera.
        if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
        {
            eventCamera = canvas.worldCamera;
        }

        // The mouse position comes from NativeUIInput for this trigger, not from event data.
        return RectTransformUtility.RectangleContainsScreenPoint(target, NativeUIInput.For(this).mousePosition, eventCamera);
    }

    private void ResolveSystem()
    {
        if (mSystem != null)
        {
            return;
        }
        // Returns without caching while the architecture is not set up, so a later call can try
        // again.
        if (Architecture<GameApp>.Interface == null)
        {
            return;
        }
        mSystem = Architecture<GameApp>.Interface.GetSystem<TooltipSystem>();
    }
}
