// Stand-in for QFramework's type event system: IUnRegister, CustomUnRegister, TypeEventSystem and
// UnRegisterWhenGameObjectDestroyed (a trigger component that unregisters in OnDestroy).
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace QFramework
{
    public interface IUnRegister
    {
        void UnRegister();
    }

    public struct CustomUnRegister : IUnRegister
    {
        private Action mOnUnRegister;

        public CustomUnRegister(Action onUnRegister)
        {
            mOnUnRegister = onUnRegister;
        }

        public void UnRegister()
        {
            mOnUnRegister?.Invoke();
            mOnUnRegister = null;
        }
    }

    // One delegate list per event type; sending calls the handlers registered at that moment. A
    // handler of a component (a panel whose prefab references are missing here) that throws is
    // logged, and the other handlers still get the event (DESIGN: UIKit without prefabs).
    public class TypeEventSystem
    {
        private readonly Dictionary<Type, Delegate> mEvents = new Dictionary<Type, Delegate>();

        public void Send<T>() where T : new() => Send(new T());

        public void Send<T>(T e)
        {
            if (!mEvents.TryGetValue(typeof(T), out var handlers) || handlers == null) return;
            foreach (Action<T> handler in handlers.GetInvocationList())
            {
                if (!(handler.Target is Object)) { handler(e); continue; }
                try { handler(e); }
                catch (Exception exception) { Debug.LogException(exception); }
            }
        }

        public IUnRegister Register<T>(Action<T> onEvent)
        {
            mEvents.TryGetValue(typeof(T), out var handlers);
            mEvents[typeof(T)] = Delegate.Combine(handlers, onEvent);
            return new CustomUnRegister(() => UnRegister(onEvent));
        }

        public void UnRegister<T>(Action<T> onEvent)
        {
            if (mEvents.TryGetValue(typeof(T), out var handlers))
                mEvents[typeof(T)] = Delegate.Remove(handlers, onEvent);
        }

        public void Clear() => mEvents.Clear();
    }

    // Added to a GameObject by UnRegisterWhenGameObjectDestroyed; unregisters everything on OnDestroy.
    public class UnRegisterOnDestroyTrigger : MonoBehaviour
    {
        private readonly HashSet<IUnRegister> mUnRegisters = new HashSet<IUnRegister>();

        public void AddUnRegister(IUnRegister unRegister) => mUnRegisters.Add(unRegister);

        private void OnDestroy()
        {
            var items = new List<IUnRegister>(mUnRegisters);
            mUnRegisters.Clear();
            foreach (var item in items) item.UnRegister();
        }
    }

    public static class UnRegisterExtension
    {
        public static IUnRegister UnRegisterWhenGameObjectDestroyed(this IUnRegister unRegister, GameObject gameObject)
        {
            var trigger = gameObject.GetComponent<UnRegisterOnDestroyTrigger>();
            if (!trigger) trigger = gameObject.AddComponent<UnRegisterOnDestroyTrigger>();
            trigger.AddUnRegister(unRegister);
            return unRegister;
        }

        public static IUnRegister UnRegisterWhenGameObjectDestroyed<T>(this IUnRegister unRegister, T component)
            where T : Component =>
            unRegister.UnRegisterWhenGameObjectDestroyed(component.gameObject);
    }
}
