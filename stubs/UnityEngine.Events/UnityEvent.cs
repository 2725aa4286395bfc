// Stand-in for UnityEngine.Events (UnityAction delegates, UnityEvent and its generic forms):
// runtime listeners kept in order and called on Invoke; no serialized (inspector) listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase
    {
        readonly List<Delegate> mCalls = new List<Delegate>();

        protected void AddCall(Delegate call)
        {
            if (call != null) mCalls.Add(call);
        }

        // Removes every registration of the same target and method, as Unity does.
        protected void RemoveCall(Delegate call)
        {
            if (call == null) return;
            mCalls.RemoveAll(c => c.Method == call.Method && Equals(c.Target, call.Target));
        }

        // A copy, so listeners added or removed during Invoke take effect on the next Invoke.
        protected Delegate[] Calls() => mCalls.ToArray();

    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddCall(call);
        public void RemoveListener(UnityAction call) => RemoveCall(call);

        public void Invoke()
        {
            foreach (var call in Calls()) ((UnityAction)call)();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0> call) => RemoveCall(call);

        public void Invoke(T0 arg0)
        {
            foreach (var call in Calls()) ((UnityAction<T0>)call)(arg0);
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0, T1> call) => RemoveCall(call);

        public void Invoke(T0 arg0, T1 arg1)
        {
            foreach (var call in Calls()) ((UnityAction<T0, T1>)call)(arg0, arg1);
        }
    }
}
