/*
 * Fades a CanvasGroup to zero over 0.11 seconds of unscaled time with its input switched off, then
 * runs a completion callback. The static Play runs the callback at once when the owner has no
 * active, enabled instance. An instance Play first halts any pending page entrance and stops the
 * entrance motion where it is. Restore, which OnDisable also calls, cancels the fade and returns
 * alpha and the saved interactable flag.
 */
using System;
using DG.Tweening;
using UnityEngine;

namespace QFramework.Example
{
    [DisallowMultipleComponent]
    public sealed class ObviTroExitMotion : MonoBehaviour
    {
        [SerializeField] private CanvasGroup mGroup;
        [SerializeField] private ObviTroVisibilityMotion mEntrance;
        private Tween mTween;
        private Action mCompleted;
        private bool mInteractable;
        private bool mOwnsInput;

        public bool IsExiting => mTween != null;

        public static void Play(Component owner, Action completed)
        {
            var motion = owner != null ? owner.GetComponent<ObviTroExitMotion>() : null;
            // An inactive component cannot tween, so the callback runs at once rather than being
            // left waiting.
            if (motion == null || !motion.isActiveAndEnabled)
            {
                completed?.Invoke();
                return;
            }
            motion.Play(completed);
        }

        public static void Restore(Component owner)
        {
            if (owner != null)
            {
                owner.GetComponent<ObviTroExitMotion>()?.Restore();
            }
        }

        public void Play(Action completed)
        {
            // The callback is stored before the running-tween check, so a second call during an
            // exit replaces the earlier callback instead of starting a second fade.
            mCompleted = completed;
            if (mTween != null)
            {
                return;
            }
            GetComponent<ObviTroPageEntrance>()?.CancelPendingEntrance();
            mEntrance?.StopAtCurrent();
            // Saves the pre-exit interactable flag for Restore; mOwnsInput marks that this
            // component changed it.
            mInteractable = mGroup.interactable;
            mOwnsInput = true;
            mGroup.interactable = false;
            mTween = mGroup.DOFade(0f, 0.11f).SetEase(Ease.InQuad).SetUpdate(true).OnComplete(() =>
            {
                // State is cleared before the callback runs, so the callback can call Play or
                // Restore again without seeing a stale tween.
                mTween = null;
                var action = mCompleted;
                mCompleted = null;
                action?.Invoke();
            });
        }

        public void Restore()
        {
            if (!mOwnsInput)
            {
                return;
            }
            // Killing the tween drops the stored callback; it is not invoked.
            mTween?.Kill();
            mTween = null;
            mCompleted = null;
            if (mGroup == null)
            {
                return;
            }
            mGroup.alpha = 1f;
            if (mOwnsInput)
            {
                mGroup.interactable = mInteractable;
            }
            mOwnsInput = false;
        }

        private void OnDisable()
        {
            Restore();
        }
    }
}
