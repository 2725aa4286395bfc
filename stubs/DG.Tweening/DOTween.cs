// Stand-in for DOTween's static entry points: DOTween.Sequence, DOTween.To, DOTween.Kill, DOVirtual.Float.
using DG.Tweening.Core;
using UnityEngine;

namespace DG.Tweening.Core
{
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);
}

namespace DG.Tweening
{
    public static class DOTween
    {
        public static Sequence Sequence() => new Sequence();

        public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration) =>
            new ValueTweener<float>(() => getter(), v => setter(v), endValue, duration, Lerp.Float);

        public static Tweener To(DOGetter<Vector2> getter, DOSetter<Vector2> setter, Vector2 endValue, float duration) =>
            new ValueTweener<Vector2>(() => getter(), v => setter(v), endValue, duration, Lerp.Vector2);

        // Kills the top-level tweens whose target is the given object; returns how many.
        public static int Kill(object target, bool complete = false)
        {
            if (target == null) return 0;
            int count = 0;
            foreach (var t in TweenRunner.TopLevel())
            {
                if (!t.active || !Equals(t.target, target)) continue;
                t.Kill(complete);
                count++;
            }
            return count;
        }
    }

    public static class DOVirtual
    {
        // Tweens a value from 'from' to 'to', handing each step's value to the callback.
        public static Tweener Float(float from, float to, float duration, TweenCallback<float> onVirtualUpdate)
        {
            float value = from;
            return new ValueTweener<float>(() => value, v =>
            {
                value = v;
                onVirtualUpdate(v);
            }, to, duration, Lerp.Float);
        }
    }

    // Unclamped interpolation, so Back/Elastic eases may overshoot.
    internal static class Lerp
    {
        public static float Float(float a, float b, float t) => a + (b - a) * t;
        public static Vector2 Vector2(Vector2 a, Vector2 b, float t) => new Vector2(Float(a.x, b.x, t), Float(a.y, b.y, t));
        public static Vector3 Vector3(Vector3 a, Vector3 b, float t) => new Vector3(Float(a.x, b.x, t), Float(a.y, b.y, t), Float(a.z, b.z, t));
        public static Color Color(Color a, Color b, float t) => new Color(Float(a.r, b.r, t), Float(a.g, b.g, t), Float(a.b, b.b, t), Float(a.a, b.a, t));
    }
}
