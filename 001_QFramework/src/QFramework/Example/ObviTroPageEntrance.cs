/*
 * Plays a page's entrance once after each enable: OnEnable only raises a pending flag, and the
 * next LateUpdate starts every active content motion from a partial visibility and fades listed
 * backdrop graphics from a fraction of their alpha up to full. Backdrop alphas are read on the
 * first entrance and scaled by the tween's progress. CancelPendingEntrance skips the entrance for
 * the current enable. OnDisable stops the tween, restores backdrop alphas and restores each
 * content motion.
 */
using QFramework;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

namespace QFramework.Example
{
    [DisallowMultipleComponent]
    public sealed class ObviTroPageEntrance : MonoBehaviour
    {
        [SerializeField, Min(0f)] private float mBackdropDuration = 0.16f;
        [SerializeField, Range(0f, 1f)] private float mContentStartVisibility = 0.75f;
        [SerializeField, Range(0f, 1f)] private float mBackdropStartVisibility = 0.90f;
        [SerializeField] private ObviTroVisibilityMotion[] mContentMotions;

        [Tooltip("只绑定无颜色动画的背景 Graphic，不包含按钮目标或已有局部动效。")]
        [SerializeField] private Graphic[] mBackdropGraphics;
        /// <summary>
        /// Parallel to mBackdropGraphics by index; filled on the first entrance and reused
        /// afterwards, so later entrances scale from the same base alpha.
        /// </summary>
        private float[] mBackdropAlphas;
        private Tween mBackdropTween;
        private bool mEntrancePending;

        private void OnEnable()
        {
            // 启用后在 LateUpdate 中统一入场。
            mEntrancePending = true;
        }

        public void CancelPendingEntrance()
        {
            mEntrancePending = false;
        }

        private void LateUpdate()
        {
            if (!mEntrancePending)
            {
                return;
            }

            // Cleared first so the entrance runs once per enable.
            mEntrancePending = false;
            foreach (var motion in mContentMotions)
            {
                if (motion.isActiveAndEnabled)
                {
                    motion.ShowFrom(mContentStartVisibility);
                }
            }

            if (mBackdropAlphas == null)
            {
                mBackdropAlphas = new float[mBackdropGraphics.Length];
                for (var i = 0; i < mBackdropGraphics.Length; i++)
                {
                    mBackdropAlphas[i] = mBackdropGraphics[i].canvasRenderer.GetAlpha();
                }
            }

            if (mBackdropGraphics.Length == 0)
            {
                // 没有无颜色背景时不创建虚拟 Tween。
                return;
            }

            // 为每个 Graphic 保留首次记录的原始透明度。
            mBackdropTween?.Kill();
            ApplyBackdrop(mBackdropStartVisibility);
            // Example: with start 0.90 and a graphic whose base alpha is 0.5, its alpha goes from
            // 0.45 to 0.5 over mBackdropDuration, on unscaled time because of SetUpdate(true).
            mBackdropTween = DOVirtual.Float(
                    mBackdropStartVisibility,
                    1f,
                    mBackdropDuration,
                    ApplyBackdrop)
                .SetEase(Ease.OutCubic)
                .SetUpdate(true)
                .OnComplete(() => mBackdropTween = null);
        }

        private void ApplyBackdrop(float progress)
        {
            for (var i = 0; i < mBackdropGraphics.Length; i++)
            {
                if (mBackdropGraphics[i] != null)
                {
                    mBackdropGraphics[i].canvasRenderer.SetAlpha(mBackdropAlphas[i] * progress);
                }
            }
        }

        private void OnDisable()
        {
            mEntrancePending = false;
            mBackdropTween?.Kill();
            mBackdropTween = null;
            // Skipped when no entrance has run yet, because ApplyBackdrop indexes the alpha array.
            if (mBackdropAlphas != null)
            {
                // 关闭时恢复原始透明度。
                ApplyBackdrop(1f);
            }
            if (mContentMotions != null)
            {
                foreach (var motion in mContentMotions)
                {
                    if (motion != null)
                    {
                        motion.CancelAndRestore();
                    }
                }
            }
        }
    }
}
