// Part of the engine stand-in: coroutines and the yield instructions Unity understands
// (null, WaitForSeconds, WaitForSecondsRealtime, WaitUntil/WaitWhile, WaitForEndOfFrame,
// another Coroutine, an AsyncOperation, a nested IEnumerator).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Root;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal object Waiting;
        internal double WaitUntilTime;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator root)
        {
            Owner = owner;
            Root = root;
            Stack.Push(root);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float mEnd;
        public WaitForSecondsRealtime(float time) { mEnd = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < mEnd;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> mPredicate;
        public WaitUntil(Func<bool> predicate) { mPredicate = predicate; }
        public override bool keepWaiting => !mPredicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> mPredicate;
        public WaitWhile(Func<bool> predicate) { mPredicate = predicate; }
        public override bool keepWaiting => mPredicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        Action<AsyncOperation> mCompleted;

        public bool isDone { get; private set; }

        public virtual float progress => isDone ? 1f : 0f;



        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone) value?.Invoke(this);
                else mCompleted += value;
            }
            remove => mCompleted -= value;
        }

        /// <summary>Finishes the operation and fires <see cref="completed"/>; call it on the frame loop.</summary>
        protected void SetDone()
        {
            if (isDone) return;
            isDone = true;
            var callbacks = mCompleted;
            mCompleted = null;
            callbacks?.Invoke(this);
        }
    }

    internal static class Coroutines
    {
        static readonly List<Coroutine> sRunning = new List<Coroutine>();
        static readonly List<Coroutine> sEndOfFrame = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            sRunning.Add(co);
            Advance(co);
            return co;
        }

        internal static void Stop(MonoBehaviour owner, Coroutine co)
        {
            if (co != null && co.Owner == owner) Finish(co);
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var co in sRunning.ToArray())
                if (co.Owner == owner && co.Root == routine) Finish(co);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var co in sRunning.ToArray())
                if (co.Owner == owner) Finish(co);
        }

        static void Finish(Coroutine co)
        {
            co.Done = true;
            sRunning.Remove(co);
            sEndOfFrame.Remove(co);
        }

        internal static void Step()
        {
            foreach (var co in sRunning.ToArray())
            {
                if (co.Done || co.Waiting is WaitForEndOfFrame) continue;
                if (IsWaiting(co)) continue;
                Advance(co);
            }
        }

        internal static void StepEndOfFrame()
        {
            var ready = sEndOfFrame.ToArray();
            sEndOfFrame.Clear();
            foreach (var co in ready)
            {
                if (co.Done) continue;
                co.Waiting = null;
                Advance(co);
            }
        }

        static bool IsWaiting(Coroutine co)
        {
            switch (co.Waiting)
            {
                case null: return false;
                case WaitForSeconds _: return Time.time < co.WaitUntilTime;
                case CustomYieldInstruction custom: return custom.keepWaiting;
                case Coroutine other: return !other.Done;
                case AsyncOperation op: return !op.isDone;
                default: return false;
            }
        }

        static void Advance(Coroutine co)
        {
            co.Waiting = null;
            while (!co.Done)
            {
                if (!Object.IsAlive(co.Owner)) { Finish(co); return; }
                var top = co.Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e, co.Owner);
                    Finish(co);
                    return;
                }
                if (!moved)
                {
                    co.Stack.Pop();
                    if (co.Stack.Count == 0) { Finish(co); return; }
                    continue;
                }
                var current = top.Current;
                switch (current)
                {
                    case CustomYieldInstruction custom:
                        if (!custom.keepWaiting) continue;
                        co.Waiting = custom;
                        return;
                    case IEnumerator nested:
                        co.Stack.Push(nested);
                        continue;
                    case WaitForSeconds wait:
                        co.Waiting = wait;
                        co.WaitUntilTime = Time.time + wait.Seconds;
                        return;
                    case WaitForEndOfFrame _:
                        co.Waiting = current;
                        sEndOfFrame.Add(co);
                        return;
                    default:
                        co.Waiting = current is Coroutine || current is AsyncOperation ? current : null;
                        return;
                }
            }
        }
    }
}
