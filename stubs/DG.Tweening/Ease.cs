// Stand-in for DOTween's Ease and LoopType enums (the values the program uses) and the easing equations.
using System;

namespace DG.Tweening
{
    /// <summary>
    /// Numbering starts at Linear = 0, but DOTween's Ease has Unset first, so integer values
    /// differ.
    /// </summary>
    public enum Ease
    {
        Linear,
        InSine, OutSine, InOutSine,
        InQuad, OutQuad, InOutQuad,
        InCubic, OutCubic, InOutCubic,
        InBack
    }

    public enum LoopType { Restart }

    // Maps a 0..1 time fraction to an eased 0..1 progress.
    internal static class EaseCurves
    {
        const float Overshoot = 1.70158f;

        public static float Evaluate(Ease ease, float t)
        {
            if (t <= 0f) return 0f;
            if (t >= 1f) return 1f;
            switch (ease)
            {
                case Ease.Linear: return t;
                case Ease.InSine: return 1f - MathF.Cos(t * MathF.PI / 2f);
                case Ease.OutSine: return MathF.Sin(t * MathF.PI / 2f);
                case Ease.InOutSine: return -(MathF.Cos(MathF.PI * t) - 1f) / 2f;
                case Ease.InQuad: return t * t;
                case Ease.OutQuad: return 1f - (1f - t) * (1f - t);
                case Ease.InOutQuad: return t < 0.5f ? 2f * t * t : 1f - MathF.Pow(-2f * t + 2f, 2f) / 2f;
                case Ease.InCubic: return t * t * t;
                case Ease.OutCubic: return 1f - MathF.Pow(1f - t, 3f);
                case Ease.InOutCubic: return t < 0.5f ? 4f * t * t * t : 1f - MathF.Pow(-2f * t + 2f, 3f) / 2f;
                case Ease.InBack: return (Overshoot + 1f) * t * t * t - Overshoot * t * t;
                default: return t;
            }
        }
    }
}
