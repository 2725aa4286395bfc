/*
 * Shows and hides a UI object by fading its CanvasGroup together with sliding it between a show
 * offset and its rest position, using one DOTween sequence at a time. The offset is tracked
 * separately as mAppliedOffset and applied as deltas, so the rest position itself is never stored.
 * Show and hide durations shrink in proportion to how far alpha already is from the target, so
 * reversing mid-animation keeps a steady speed. Input on the CanvasGroup is put back to the values
 * captured when it was first found, and is disabled once hidden. The extension methods add the
 * component on demand and fall back to invoking callbacks directly.
 */
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
    /// <summary>
    /// 组合淡入淡出与上→下滑动，用作 ObviTro 内容首次显示与退场隐藏的唯一动画。
    /// </summary>
    public class UISlideFadeEffect : MonoBehaviour
    {
        /// <summary>
        /// Offset of the hidden pose from rest, in anchored units for a RectTransform and local
        /// units otherwise.
        /// </summary>
        [SerializeField] private Vector2 mShowOffset = new Vector2(0f, -0.2f);
        [SerializeField] private float mShowDuration = 0.18f;
        [SerializeField] private float mHideDuration = 0.14f;
        [SerializeField] private Ease mShowEase = Ease.OutCubic;
        [SerializeField] private Ease mHideEase = Ease.InCubic;
        [SerializeField] private bool mUseUnscaledTime = true;
        [SerializeField] private bool mAddCanvasGroupIfMissing = true;
        [SerializeField] private bool mDeactivateOnHide = true;

        private RectTransform mRectTransform;
        private CanvasGroup mCanvasGroup;
        private Tween mTween;
        /// <summary>
        /// Offset currently added on top of the rest position; SetOffset moves the object only by
        /// the difference.
        /// </summary>
        private Vector2 mAppliedOffset;
        private bool mHasPlayed;
        /// <summary>
        /// Set by completed or immediate hides and by OnDisable; PlayShow restarts from alpha 0 and
        /// the full offset when it is set.
        /// </summary>
        private bool mHidden;
        /// <summary>
        /// Input flags captured from the CanvasGroup when it is first found; showing restores these
        /// instead of forcing input on.
        /// </summary>
        private bool mShownInteractable;
        private bool mShownBlocksRaycasts;

        public bool IsHiding { get; private set; }

        private void Awake()
        {
            EnsureReferences();
        }

        private void OnDisable()
        {
            // Killing here drops any pending hide callback and clears IsHiding. Removing the
            // offset leaves the object at rest while inactive.
            KillTween();
            SetOffset(Vector2.zero);
            mHidden = true;
        }

        private void OnDestroy()
        {
            KillTween();
        }

        /// <summary>
        /// Removes the slide offset so outside code can set the rest position without the offset
        /// being baked into it.
        /// </summary>
        public void PrepareForReposition()
        {
            EnsureReferences();
            KillTween();
            SetOffset(Vector2.zero);
        }

        public void PlayShow()
        {
            EnsureReferences();
            // A show tween is already running (a hide would have set IsHiding), so repeated calls
            // do not restart it.
            if (mHasPlayed && !mHidden && !IsHiding && mTween != null)
            {
                return;
            }

            // A fresh start resets to alpha 0 and the full offset. Otherwise, for example when
            // reversing a hide, the show continues from the current alpha and offset.
            var shouldReset = !mHasPlayed || mHidden || !gameObject.activeSelf;
            KillTween();
            gameObject.SetActive(true);
            mHasPlayed = true;
            mHidden = false;
            SetVisibleInput(true);

            if (shouldReset)
            {
                SetAlpha(0f);
                SetOffset(mShowOffset);
            }

            var currentAlpha = mCanvasGroup != null ? mCanvasGroup.alpha : 0f;
            var sequence = DOTween.Sequence()
                .SetUpdate(mUseUnscaledTime)
                .SetLink(gameObject);
            // For example, reversing a hide at alpha 0.4 gives 0.18 × 0.6 = 0.108 seconds, and a
            // reset start at alpha 0 gives the full 0.18. Without a CanvasGroup, alpha counts as
            // 0, so the full duration is used.
            var duration = mShowDuration * Mathf.Clamp01(1f - currentAlpha);
            sequence.Join(DOTween.To(() => mAppliedOffset, SetOffset, Vector2.zero, duration)
                .SetEase(mShowEase));

            if (mCanvasGroup != null)
            {
                sequence.Join(mCanvasGroup.DOFade(1f, duration));
            }

            mTween = sequence.OnComplete(() =>
            {
                mTween = null;
                SetOffset(Vector2.zero);
                SetAlpha(1f);
            });
        }

        public void PlayHide(Action onComplete = null)
        {
            PlayHide(mDeactivateOnHide, onComplete);
        }

        public void PlayHide(bool deactivateOnComplete, Action onComplete = null)
        {
            EnsureReferences();
            // A running hide ignores further hide requests, including their callbacks.
            if (IsHiding)
            {
                return;
            }

            // Already hidden or inactive objects complete synchronously, so callers still get
            // their callback.
            if (!gameObject.activeSelf || mHidden)
            {
                if (deactivateOnComplete)
                {
                    gameObject.SetActive(false);
                }
                onComplete?.Invoke();
                return;
            }

            KillTween();
            mHasPlayed = true;
            IsHiding = true;
            // Input stays at its shown values during the fade and is only switched off when the
            // hide completes.
            SetVisibleInput(true);
            var currentAlpha = mCanvasGroup != null ? mCanvasGroup.alpha : 1f;
            // For example, starting a hide at alpha 0.5 gives 0.14 × 0.5 = 0.07 seconds. Without a
            // CanvasGroup, alpha counts as 1 and the full duration is used.
            var duration = mHideDuration * Mathf.Clamp01(currentAlpha);

            var sequence = DOTween.Sequence()
                .SetUpdate(mUseUnscaledTime)
                .SetLink(gameObject);
            sequence.Join(DOTween.To(() => mAppliedOffset, SetOffset, mShowOffset, duration)
                .SetEase(mHideEase));

            if (mCanvasGroup != null)
            {
                sequence.Join(mCanvasGroup.DOFade(0f, duration));
            }

            // The completion leaves the object at rest position with alpha 0 and input off, then
            // deactivates it if requested, and invokes the callback last.
            mTween = sequence.OnComplete(() =>
            {
                mTween = null;
                IsHiding = false;
                mHidden = true;
                SetAlpha(0f);
                SetOffset(Vector2.zero);
                SetVisibleInput(false);
                if (deactivateOnComplete)
                {
                    gameObject.SetActive(false);
                }
                onComplete?.Invoke();
            });
        }

        public void ShowImmediate()
        {
            EnsureReferences();
            KillTween();
            gameObject.SetActive(true);
            mHasPlayed = true;
            mHidden = false;
            SetOffset(Vector2.zero);
            SetAlpha(1f);
            SetVisibleInput(true);
        }

        public void HideImmediate()
        {
            EnsureReferences();
            KillTween();
            mHasPlayed = true;
            mHidden = true;
            SetOffset(Vector2.zero);
            SetAlpha(0f);
            SetVisibleInput(false);
            if (mDeactivateOnHide)
            {
                gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The reference and IsHiding are cleared even for an inactive tween, so a killed hide
        /// never runs its completion.
        /// </summary>
        public void KillTween()
        {
            if (mTween != null && mTween.IsActive())
            {
                mTween.Kill();
            }
            mTween = null;
            IsHiding = false;
        }

        private void EnsureReferences()
        {
            if (mRectTransform == null)
            {
                mRectTransform = transform as RectTransform;
            }
            // The lookup and input capture run only until a CanvasGroup is found. After that, the
            // shown input values stay fixed.
            if (mCanvasGroup != null)
            {
                return;
            }

            mCanvasGroup = GetComponent<CanvasGroup>();
            if (mCanvasGroup == null && mAddCanvasGroupIfMissing)
            {
                mCanvasGroup = gameObject.AddComponent<CanvasGroup>();
            }
            if (mCanvasGroup != null)
            {
                mShownInteractable = mCanvasGroup.interactable;
                mShownBlocksRaycasts = mCanvasGroup.blocksRaycasts;
            }
        }

        private void SetOffset(Vector2 offset)
        {
            // Only the change in offset is applied, so movement made by other code to the rest
            // position is kept underneath.
            var delta = offset - mAppliedOffset;
            if (mRectTransform != null)
            {
                mRectTransform.anchoredPosition += delta;
            }
            else
            {
                transform.localPosition += new Vector3(delta.x, delta.y, 0f);
            }
            mAppliedOffset = offset;
        }

        private void SetAlpha(float alpha)
        {
            if (mCanvasGroup != null)
            {
                mCanvasGroup.alpha = alpha;
            }
        }

        private void SetVisibleInput(bool visible)
        {
            if (mCanvasGroup == null)
            {
                return;
            }
            mCanvasGroup.interactable = visible && mShownInteractable;
            mCanvasGroup.blocksRaycasts = visible && mShownBlocksRaycasts;
        }
    }

    /// <summary>
    /// ObviTro 内容显示动画拥有者的退场 API：页面、弹窗、Toast 或 UIKit 面板可互相 fallback。
    /// </summary>
    public static class UISlideFadeEffectExtensions
    {
        public static UISlideFadeEffect EnsureSlideFadeEffect(this Component component)
        {
            return component != null ? component.gameObject.EnsureSlideFadeEffect() : null;
        }

        /// <summary>
        /// Adds the component when it is missing, so a first call on a bare object also adds a
        /// CanvasGroup through Awake when mAddCanvasGroupIfMissing is set.
        /// </summary>
        public static UISlideFadeEffect EnsureSlideFadeEffect(this GameObject gameObject)
        {
            if (gameObject == null)
            {
                return null;
            }

            var effect = gameObject.GetComponent<UISlideFadeEffect>();
            return effect != null ? effect : gameObject.AddComponent<UISlideFadeEffect>();
        }

        public static void PlaySlideFadeShow(this Component component)
        {
            component.EnsureSlideFadeEffect()?.PlayShow();
        }

        /// <summary>
        /// With no effect obtainable, the callback still runs at once.
        /// </summary>
        public static void PlaySlideFadeHide(this Component component, Action onComplete = null)
        {
            var effect = component.EnsureSlideFadeEffect();
            if (effect != null)
            {
                effect.PlayHide(onComplete);
                return;
            }
            onComplete?.Invoke();
        }

        public static void PlaySlideFadeShow(this GameObject gameObject)
        {
            gameObject.EnsureSlideFadeEffect()?.PlayShow();
        }

        public static void PlaySlideFadeHide(this GameObject gameObject, Action onComplete = null)
        {
            var effect = gameObject.EnsureSlideFadeEffect();
            if (effect != null)
            {
                effect.PlayHide(onComplete);
                return;
            }
            onComplete?.Invoke();
        }

        public static void HideUIKitPanelWithSlideFade(this UIPanel panel)
        {
            if (panel == null)
            {
                return;
            }

            var effect = panel.EnsureSlideFadeEffect();
            if (effect != null)
            {
                // The effect is told not to deactivate the object, and the panel's own Hide runs
                // after the fade instead.
                effect.PlayHide(false, panel.Hide);
                return;
            }
            panel.Hide();
        }
    }
}
