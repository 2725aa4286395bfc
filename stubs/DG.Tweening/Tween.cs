// Stand-in for DOTween's Tween, Tweener and Sequence: timelines advanced on the frame loop
// (EngineLoop.LateTick) by real frame time, writing eased values through setters.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public delegate void TweenCallback();
    public delegate void TweenCallback<in T>(T value);

    public abstract class Tween
    {
        internal object target;
        internal float duration;
        internal int loops = 1;
        internal Ease ease;
        internal bool isIndependentUpdate;
        internal bool autoKill = true;
        internal GameObject link;
        internal TweenCallback onComplete, onUpdate;
        internal bool active = true, started, isComplete;
        internal Sequence parent;
        internal float position;       // time on the timeline
        internal int completedLoops;

        internal Tween(Ease defaultEase)
        {
            ease = defaultEase;
            TweenRunner.Add(this);
        }

        internal float FullDuration => loops < 0 ? float.PositiveInfinity : duration * loops;

        internal abstract void Startup();
        internal abstract void Apply(float eased, int loopIndex);
        internal virtual void OnKilled() { }

        // A linked GameObject or a target Unity object that was destroyed kills the tween.
        internal bool IsOrphaned() =>
            (link is not null && link == null) || (target is UnityEngine.Object o && o == null);

        // Moves the timeline to the given time, firing callbacks on the way.
        internal void Goto(float to)
        {
            if (!active) return;
            if (isComplete && to >= position) return;
            if (!started)
            {
                started = true;
                Startup();
            }
            if (to < 0f) to = 0f;
            if (to < position)
            {
                isComplete = false;
                completedLoops = duration > 0f ? (int)(to / duration) : 0;
            }
            bool completes = loops >= 0 && to >= FullDuration;
            int newLoops;
            float loopTime = 0f;
            if (completes) { to = FullDuration; newLoops = loops; }
            else if (duration > 0f) { newLoops = (int)(to / duration); loopTime = to - newLoops * duration; }
            else newLoops = completedLoops + 1; // endless zero-length loop: one pass per step

            for (int l = completedLoops; l < newLoops; l++)
            {
                ApplyAt(l, duration);
                if (!active) return;
                completedLoops = l + 1;
            }
            position = to;
            if (!completes && duration > 0f) ApplyAt(newLoops, loopTime);
            if (!active) return;
            Fire(onUpdate);
            if (!active || !completes) return;
            isComplete = true;
            Fire(onComplete);
            if (autoKill && parent == null) DoKill();
        }

        void ApplyAt(int loopIndex, float loopTime)
        {
            float t = duration > 0f ? loopTime / duration : 1f;
            Apply(EaseCurves.Evaluate(ease, t), loopIndex);
        }

        // Jumps to the end (finite tweens), firing the completion callbacks.
        internal void GotoEnd()
        {
            if (!active || loops < 0) return;
            Goto(FullDuration);
        }

        internal void DoKill()
        {
            if (!active) return;
            active = false;
            OnKilled();
        }

        // Callback exceptions are logged and the tween goes on, as DOTween's safe mode does.
        internal void Fire(TweenCallback callback)
        {
            if (callback == null || (parent != null && parent.muteNested)) return;
            try { callback(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    public abstract class Tweener : Tween
    {
        internal Tweener() : base(Ease.OutQuad) { }
    }

    // A getter/setter tween from the value found at start-up to the end value.
    internal sealed class ValueTweener<T> : Tweener
    {
        readonly Func<T> getter;
        readonly Action<T> setter;
        readonly Func<T, T, float, T> lerp;
        readonly T endValue;
        T startValue;

        internal ValueTweener(Func<T> getter, Action<T> setter, T endValue, float duration, Func<T, T, float, T> lerp)
        {
            this.getter = getter;
            this.setter = setter;
            this.endValue = endValue;
            this.duration = Math.Max(0f, duration);
            this.lerp = lerp;
        }

        internal override void Startup() => startValue = getter();

        internal override void Apply(float eased, int loopIndex)
        {
            if (IsOrphaned()) return;
            setter(lerp(startValue, endValue, eased));
        }
    }

    public sealed class Sequence : Tween
    {
        struct Item
        {
            public float at;
            public int order;
            public Tween tween;
            public TweenCallback callback;
        }

        readonly List<Item> items = new List<Item>();
        float lastAppendAt;
        float lastTime = -1f;
        int lastLoop = -1;
        bool sorted;
        internal bool muteNested;

        internal Sequence() : base(Ease.Linear) { }

        internal void AddTween(float at, Tween t)
        {
            if (t == null || !t.active || t.parent != null || t == this) return;
            t.parent = this;
            lastAppendAt = at;
            Add(new Item { at = at, tween = t });
            float length = t.loops < 0 ? t.duration : t.FullDuration;
            duration = Math.Max(duration, at + length);
        }

        internal void AddCallback(float at, TweenCallback callback)
        {
            if (callback == null) return;
            Add(new Item { at = at, callback = callback });
            duration = Math.Max(duration, at);
        }

        internal float Duration => duration;
        internal float LastAppendAt => lastAppendAt;
        internal void Extend(float seconds) => duration += Math.Max(0f, seconds);

        void Add(Item item)
        {
            item.order = items.Count;
            items.Add(item);
            sorted = false;
        }

        internal override void Startup() { }

        internal override void Apply(float eased, int loopIndex)
        {
            // At the end every part reaches its own end, whatever the float sums give.
            float time = eased >= 1f ? float.PositiveInfinity : eased * duration;
            if (!sorted)
            {
                items.Sort((a, b) => a.at != b.at ? a.at.CompareTo(b.at) : a.order.CompareTo(b.order));
                sorted = true;
            }
            if (loopIndex != lastLoop)
            {
                if (lastLoop >= 0) lastTime = -1f;
                lastLoop = loopIndex;
            }
            foreach (var item in items)
            {
                if (!active) return;
                if (item.callback != null)
                {
                    if (lastTime < item.at && item.at <= time && !muteNested) Fire(item.callback);
                    continue;
                }
                var child = item.tween;
                if (!child.active) continue;
                float local = time - item.at;
                if (local < 0f)
                {
                    if (child.started && child.position > 0f) child.Goto(0f);
                    continue;
                }
                child.Goto(Math.Min(local, child.loops < 0 ? child.duration : child.FullDuration));
            }
            lastTime = Math.Min(time, duration);
        }

        internal override void OnKilled()
        {
            foreach (var item in items)
                if (item.tween != null) item.tween.DoKill();
        }
    }

    // Drives every top-level tween once per frame.
    internal static class TweenRunner
    {
        static readonly List<Tween> sTweens = new List<Tween>();

        static TweenRunner() => EngineLoop.LateTick += Tick;

        internal static void Add(Tween t) => sTweens.Add(t);

        internal static List<Tween> TopLevel()
        {
            sTweens.RemoveAll(t => !t.active);
            return sTweens.FindAll(t => t.parent == null);
        }

        static void Tick()
        {
            foreach (var t in sTweens.ToArray())
            {
                if (!t.active || t.parent != null) continue;
                if (t.IsOrphaned()) { t.DoKill(); continue; }
                if (t.isComplete) continue;
                float dt = t.isIndependentUpdate ? Time.unscaledDeltaTime : Time.deltaTime;
                try { t.Goto(t.position + dt); }
                catch (Exception e)
                {
                    // A setter that throws (e.g. on a destroyed object) ends its tween.
                    Debug.LogException(e);
                    t.DoKill();
                }
            }
            sTweens.RemoveAll(t => !t.active);
        }
    }
}
