// Stand-in for DOTween's TweenSettingsExtensions and TweenExtensions (settings, callbacks, sequence building, control).
using UnityEngine;

namespace DG.Tweening
{
    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween
        {
            if (t != null && t.active) t.ease = ease;
            return t;
        }

        // true: unscaled (real) time, independent of Time.timeScale.
        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween
        {
            if (t != null && t.active) t.isIndependentUpdate = isIndependentUpdate;
            return t;
        }

        // The tween is killed when the linked GameObject is destroyed.
        public static T SetLink<T>(this T t, GameObject gameObject) where T : Tween
        {
            if (t != null && t.active) t.link = gameObject;
            return t;
        }

        // -1 loops forever; each loop restarts from the beginning.
        public static T SetLoops<T>(this T t, int loops, LoopType loopType) where T : Tween
        {
            if (t == null || !t.active || t.started) return t;
            t.loops = loops < 0 ? -1 : loops == 0 ? 1 : loops;
            return t;
        }

        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween
        {
            if (t != null && t.active) t.onComplete = action;
            return t;
        }

        public static T OnUpdate<T>(this T t, TweenCallback action) where T : Tween
        {
            if (t != null && t.active) t.onUpdate = action;
            return t;
        }

        public static Sequence Append(this Sequence s, Tween t)
        {
            if (s != null && s.active && !s.started) s.AddTween(s.Duration, t);
            return s;
        }

        public static Sequence Join(this Sequence s, Tween t)
        {
            if (s != null && s.active && !s.started) s.AddTween(s.LastAppendAt, t);
            return s;
        }

        public static Sequence Insert(this Sequence s, float atPosition, Tween t)
        {
            if (s != null && s.active && !s.started) s.AddTween(atPosition, t);
            return s;
        }

        public static Sequence AppendInterval(this Sequence s, float interval)
        {
            if (s != null && s.active && !s.started) s.Extend(interval);
            return s;
        }

        public static Sequence AppendCallback(this Sequence s, TweenCallback callback)
        {
            if (s != null && s.active && !s.started) s.AddCallback(s.Duration, callback);
            return s;
        }

        public static Sequence InsertCallback(this Sequence s, float atPosition, TweenCallback callback)
        {
            if (s != null && s.active && !s.started) s.AddCallback(atPosition, callback);
            return s;
        }
    }

    public static class TweenExtensions
    {
        // complete: jump to the end and fire OnComplete first; otherwise stop where it is.
        public static void Kill(this Tween t, bool complete = false)
        {
            if (t == null || !t.active || t.parent != null) return;
            if (complete) t.GotoEnd();
            t.DoKill();
        }

        // Jumps to the end; a sequence's own OnComplete fires, its inner callbacks do not.
        public static void Complete(this Tween t)
        {
            // DOTween's Complete takes a withCallbacks flag that lets a sequence's inner callbacks
            // fire, but this stub has no such overload, so they never fire here.
            if (t == null || !t.active || t.parent != null) return;
            var sequence = t as Sequence;
            if (sequence != null) sequence.muteNested = true;
            try { t.GotoEnd(); }
            finally { if (sequence != null) sequence.muteNested = false; }
        }

        public static bool IsActive(this Tween t) => t != null && t.active;
    }
}
