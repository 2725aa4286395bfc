// Stand-in for the QFramework fluent extensions the program calls: InstantiateWithParent,
// GetOrAddComponent, and the pointer-event helpers (OnPointerDownEvent ... OnPointerClickEvent),
// each of which puts a small trigger component on the object that forwards the EventSystem's call.
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;

namespace QFramework
{
    public static class UnityEngineObjectExtension
    {
        public static T InstantiateWithParent<T>(this T selfObj, Transform parent) where T : Object
            => Object.Instantiate(selfObj, parent);
    }

    public static class UnityEngineGameObjectExtension
    {
        public static T GetOrAddComponent<T>(this GameObject self) where T : Component
        {
            var component = self.GetComponent<T>();
            return component != null ? component : self.AddComponent<T>();
        }
    }

    public static class PointerEventExtension
    {
        public static IUnRegister OnPointerDownEvent<T>(this T self, Action<PointerEventData> onEvent) where T : Component
            => Register<PointerDownTrigger>(self, onEvent);

        public static IUnRegister OnPointerUpEvent<T>(this T self, Action<PointerEventData> onEvent) where T : Component
            => Register<PointerUpTrigger>(self, onEvent);

        public static IUnRegister OnPointerClickEvent<T>(this T self, Action<PointerEventData> onEvent) where T : Component
            => Register<PointerClickTrigger>(self, onEvent);

        public static IUnRegister OnInitializePotentialDragEvent<T>(this T self, Action<PointerEventData> onEvent) where T : Component
            => Register<InitializePotentialDragTrigger>(self, onEvent);

        public static IUnRegister OnBeginDragEvent<T>(this T self, Action<PointerEventData> onEvent) where T : Component
            => Register<BeginDragTrigger>(self, onEvent);

        public static IUnRegister OnDragEvent<T>(this T self, Action<PointerEventData> onEvent) where T : Component
            => Register<DragTrigger>(self, onEvent);

        static IUnRegister Register<TTrigger>(Component self, Action<PointerEventData> onEvent) where TTrigger : PointerTrigger
        {
            var trigger = self.gameObject.GetOrAddComponent<TTrigger>();
            trigger.Handlers += onEvent;
            return new CustomUnRegister(() => { if (trigger != null) trigger.Handlers -= onEvent; });
        }
    }

    internal abstract class PointerTrigger : MonoBehaviour
    {
        internal Action<PointerEventData> Handlers;

        protected void Fire(PointerEventData eventData) => Handlers?.Invoke(eventData);
    }

    internal sealed class PointerDownTrigger : PointerTrigger, IPointerDownHandler
    {
        public void OnPointerDown(PointerEventData eventData) => Fire(eventData);
    }

    internal sealed class PointerUpTrigger : PointerTrigger, IPointerUpHandler
    {
        public void OnPointerUp(PointerEventData eventData) => Fire(eventData);
    }

    internal sealed class PointerClickTrigger : PointerTrigger, IPointerClickHandler
    {
        public void OnPointerClick(PointerEventData eventData) => Fire(eventData);
    }

    internal sealed class InitializePotentialDragTrigger : PointerTrigger, IInitializePotentialDragHandler
    {
        public void OnInitializePotentialDrag(PointerEventData eventData) => Fire(eventData);
    }

    internal sealed class BeginDragTrigger : PointerTrigger, IBeginDragHandler
    {
        public void OnBeginDrag(PointerEventData eventData) => Fire(eventData);
    }

    internal sealed class DragTrigger : PointerTrigger, IDragHandler
    {
        public void OnDrag(PointerEventData eventData) => Fire(eventData);
    }
}
