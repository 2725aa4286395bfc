using System;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Forwards pointer clicks and presses on its GameObject to one callback each. Callbacks are
/// assigned, not added, so setting one replaces the previous handler and null removes it.
/// </summary>
public class UIEventListener : MonoBehaviour, IPointerClickHandler, IPointerDownHandler
{
    public Action onClick;
    public Action<BaseEventData> onPointerDown;

    /// <summary>
    /// Returns the listener on the object, adding one first when there is none.
    /// </summary>
    public static UIEventListener Get(GameObject go)
    {
        var listener = go.GetComponent<UIEventListener>();
        return listener != null ? listener : go.AddComponent<UIEventListener>();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        onClick?.Invoke();
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        onPointerDown?.Invoke(eventData);
    }
}
