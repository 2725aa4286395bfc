// Stand-in for DOTween's shortcut extensions (ShortcutExtensions, DOTweenModuleUI): tweens whose
// setters write the stand-in objects' real properties; the tween's target is the object itself.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public static class ShortcutExtensions
    {
        // Kills the tweens whose target is this component; returns how many.
        public static int DOKill(this Component target, bool complete = false) => DOTween.Kill(target, complete);

        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration, bool snapping = false) =>
            Make(target, () => target.position, v => target.position = Snap(v, snapping), endValue, duration, Lerp.Vector3);

        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration) =>
            Make(target, () => target.localScale, v => target.localScale = v, endValue, duration, Lerp.Vector3);

        public static Tweener DOScale(this Transform target, float endValue, float duration) =>
            target.DOScale(new Vector3(endValue, endValue, endValue), duration);

        public static Tweener DOScaleY(this Transform target, float endValue, float duration) =>
            Make(target, () => target.localScale.y, y =>
            {
                var s = target.localScale;
                s.y = y;
                target.localScale = s;
            }, endValue, duration, Lerp.Float);

        internal static Tweener Make<T>(object target, Func<T> getter, Action<T> setter, T endValue, float duration, Func<T, T, float, T> lerp) =>
            new ValueTweener<T>(getter, setter, endValue, duration, lerp) { target = target };

        internal static Vector3 Snap(Vector3 v, bool snapping) =>
            snapping ? new Vector3(MathF.Round(v.x), MathF.Round(v.y), MathF.Round(v.z)) : v;

        internal static Vector2 Snap(Vector2 v, bool snapping) =>
            snapping ? new Vector2(MathF.Round(v.x), MathF.Round(v.y)) : v;
    }

    public static class DOTweenModuleUI
    {
        public static Tweener DOFade(this CanvasGroup target, float endValue, float duration) =>
            ShortcutExtensions.Make(target, () => target.alpha, a => target.alpha = a, endValue, duration, Lerp.Float);

        public static Tweener DOFade(this Graphic target, float endValue, float duration) =>
            ShortcutExtensions.Make(target, () => target.color.a, a =>
            {
                var c = target.color;
                c.a = a;
                target.color = c;
            }, endValue, duration, Lerp.Float);

        public static Tweener DOColor(this Graphic target, Color endValue, float duration) =>
            ShortcutExtensions.Make(target, () => target.color, c => target.color = c, endValue, duration, Lerp.Color);

        public static Tweener DOAnchorPos(this RectTransform target, Vector2 endValue, float duration, bool snapping = false) =>
            ShortcutExtensions.Make(target, () => target.anchoredPosition,
                v => target.anchoredPosition = ShortcutExtensions.Snap(v, snapping), endValue, duration, Lerp.Vector2);

        public static Tweener DOAnchorPosX(this RectTransform target, float endValue, float duration, bool snapping = false) =>
            ShortcutExtensions.Make(target, () => target.anchoredPosition.x, x =>
            {
                var p = target.anchoredPosition;
                p.x = snapping ? MathF.Round(x) : x;
                target.anchoredPosition = p;
            }, endValue, duration, Lerp.Float);

        public static Tweener DOSizeDelta(this RectTransform target, Vector2 endValue, float duration, bool snapping = false) =>
            ShortcutExtensions.Make(target, () => target.sizeDelta,
                v => target.sizeDelta = ShortcutExtensions.Snap(v, snapping), endValue, duration, Lerp.Vector2);
    }
}
