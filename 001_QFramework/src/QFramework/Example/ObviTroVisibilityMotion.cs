/*
 * Animates a UI block between shown and hidden through one progress value from 0 to 1. That value
 * drives a dedicated CanvasGroup's alpha and, optionally, an offset and scale on a motion root.
 * The first successful EnsureReferences captures the shown alpha, input flags and base scale, and
 * later states are derived from those. Show and Hide tween from the current progress for a time in
 * proportion to the remaining distance, so reversals continue smoothly. ShowFrom, FadeOut and
 * ShowWhenReady are variants that force a start point, fade alpha only, or wait for fonts first,
 * and disabling restores the captured shown state.
 */
using System.Collections;
using DG.Tweening;
using QFramework;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
    [DisallowMultipleComponent]
    public sealed class ObviTroVisibilityMotion : MonoBehaviour
    {
        [Tooltip("Canvas 局部坐标单位，不是固定屏幕像素。")]
        [SerializeField] private Vector2 mHiddenOffset = new Vector2(0f, -8f);
        [SerializeField, Range(0.01f, 1f)] private float mHiddenScale = 0.98f;
        [SerializeField, Min(0f)] private float mShowDuration = 0.20f;
        [SerializeField, Min(0f)] private float mHideDuration = 0.14f;
        [SerializeField] private Ease mShowEase = Ease.OutCubic;
        [SerializeField] private Ease mHideEase = Ease.InCubic;
        [SerializeField] private bool mUseUnscaledTime = true;

        [Tooltip("必填。使用专门的表现 CanvasGroup，避免与业务淡入淡出争抢。")]
        [SerializeField] private CanvasGroup mCanvasGroup;
        [Tooltip("启用位移或缩放时必填。应绑定内部表现容器，避开拖动根节点与 Layout 控制的节点。")]
        [SerializeField] private RectTransform mMotionRoot;
        [SerializeField] private bool mAnimatePosition;
        [SerializeField] private bool mAnimateScale;
        [Tooltip("每次启用时置为隐藏，由界面显式调用 Show；不会自动播放。")]
        [SerializeField] private bool mStartHidden;
        [Tooltip("过渡期间禁止此 CanvasGroup 内控件交互，仍保留原有射线阻挡。")]
        [SerializeField] private bool mBlockInteractionDuringTransition = true;

        private Tween mTween;
        private Coroutine mPreparation;
        private System.Action mOnComplete;
        /// <summary>
        /// Set once the shown state has been captured; until then nothing animates and
        /// CancelAndRestore does nothing.
        /// </summary>
        private bool mCaptured;
        private bool mReportedConfigurationError;
        /// <summary>
        /// Current visibility from 0 hidden to 1 shown; tweens start from this value.
        /// </summary>
        private float mProgress = 1f;
        private bool mTargetVisible = true;
        /// <summary>
        /// Captured shown-state alpha and input flags; hidden and transitional states are computed
        /// from them.
        /// </summary>
        private float mShownAlpha;
        private bool mShownInteractable;
        private bool mShownBlocksRaycasts;
        private Vector3 mBaseScale;
        /// <summary>
        /// Offset this component has added to anchoredPosition, so Apply can remove it before
        /// adding the next one.
        /// </summary>
        private Vector2 mAppliedOffset;

        /// <summary>动画进行中或正在等待显示前的准备。</summary>
        public bool IsTransitioning => mTween != null || mPreparation != null;

        /// <summary>目标状态是否为可见。它不等于隐藏动画是否已经完成。</summary>
        public bool TargetVisible => mTargetVisible;

        /// <summary>隐藏方向的动画正在推进。</summary>
        public bool IsExiting => mTween != null && !mTargetVisible;

        /// <summary>当前视觉可见度；反转动画可从该位置继续，而不重置到起始姿态。</summary>
        public float Visibility => mProgress;

        private void Awake()
        {
            EnsureReferences();
        }

        private void OnEnable()
        {
            if (EnsureReferences())
            {
                // Each enable resets to shown or hidden without animation, according to
                // mStartHidden.
                SetImmediate(!mStartHidden);
            }
        }

        private void OnDisable()
        {
            CancelAndRestore();
        }

        private void OnDestroy()
        {
            KillTween();
        }

        public void Show(System.Action onComplete = null)
        {
            Play(true, onComplete);
        }

        /// <summary>
        /// 从指定可见度开始，以完整的显示时长入场。
        /// </summary>
        public void ShowFrom(float visibility)
        {
            if (!isActiveAndEnabled || !EnsureReferences())
            {
                return;
            }
            KillTween();
            Apply(Mathf.Clamp01(visibility));
            // With useFullDuration the tween lasts mShowDuration however close the start
            // visibility is to 1.
            Play(true, null, useFullDuration: true);
        }

        public void Hide(System.Action onComplete = null)
        {
            Play(false, onComplete);
        }

        public void StopAtCurrent()
        {
            KillTween();
        }

        /// <summary>
        /// 从当前透明度淡出，状态稳定后才执行完成回调。
        /// </summary>
        public void FadeOut(System.Action onComplete)
        {
            if (!isActiveAndEnabled)
            {
                onComplete?.Invoke();
                return;
            }

            if (!EnsureReferences())
            {
                onComplete?.Invoke();
                return;
            }

            // While a tween toward hidden is running it keeps its own callback, and this
            // onComplete is not stored.
            if (mTween != null && !mTargetVisible)
            {
                return;
            }

            KillTween();
            mTargetVisible = false;
            mOnComplete = onComplete;
            mCanvasGroup.interactable = false;
            // Fades only alpha, from its current value over 0.11 s on unscaled time; progress is
            // alpha over shown alpha, e.g. 0.4 of 0.8 gives 0.5.
            mTween = mCanvasGroup
                .DOFade(0f, 0.11f)
                .SetEase(Ease.InQuad)
                .SetUpdate(true)
                .OnUpdate(() => mProgress = mShownAlpha > 0f ? mCanvasGroup.alpha / mShownAlpha : 0f)
                .OnComplete(() =>
                {
                    mProgress = 0f;
                    Complete();
                });
        }

        public void ShowImmediate()
        {
            SetImmediate(true);
        }

        public void HideImmediate()
        {
            SetImmediate(false);
        }

        /// <summary>
        /// 先在完全透明状态下等待字体与布局就绪，再播放显示动画。
        /// </summary>
        public void ShowWhenReady(System.Action prepareLayout = null)
        {
            if (!isActiveAndEnabled || !EnsureReferences())
            {
                return;
            }
            // Resets to the full shown pose, then makes it transparent and blocks input so layout
            // settles at final size while nothing is visible.
            SetImmediate(true);
            mCanvasGroup.alpha = 0f;
            mProgress = 0f;
            SetInput(false);
            mPreparation = StartCoroutine(PrepareAndShow(prepareLayout));
        }

        private IEnumerator PrepareAndShow(System.Action prepareLayout)
        {
            // Includes inactive children, but each pass skips those not active in the hierarchy.
            var texts = mCanvasGroup.GetComponentsInChildren<TMP_Text>(true);
            var deadline = Time.realtimeSinceStartup + 20f;
            var stableFrames = 0;
            // 先等待一帧，让布局变化传播到子层。
            yield return null;
            // Exits after two consecutive frames in which every active text with an enabled
            // LanguageFontBinding passes EnsureReady, or at the 20-second real-time deadline; a
            // not-ready frame resets the count.
            while (stableFrames < 2)
            {
                var ready = true;
                foreach (var text in texts)
                {
                    if (text == null || !text.gameObject.activeInHierarchy)
                    {
                        continue;
                    }
                    var binding = text.GetComponent<LanguageFontBinding>();
                    if (binding != null && binding.isActiveAndEnabled &&
                        !LanguageFontBinding.EnsureReady(text))
                    {
                        ready = false;
                    }
                }
                if (Time.realtimeSinceStartup >= deadline)
                {
                    Debug.LogWarning(
                        "[ObviTroVisibilityMotion] 弹窗字体准备超时：" + name,
                        this);
                    break;
                }
                // 需要连续两帧字体就绪才算稳定。
                stableFrames = ready ? stableFrames + 1 : 0;
                if (ready)
                {
                    // 字体就绪后强制重建布局。
                    var motionRoot = (RectTransform)mCanvasGroup.transform;
                    LayoutRebuilder.ForceRebuildLayoutImmediate(motionRoot);
                    prepareLayout?.Invoke();
                    Canvas.ForceUpdateCanvases();
                }
                yield return null;
            }
            mPreparation = null;
            // Resets progress to 0 so Show plays the whole motion: distance 1 gives the full
            // mShowDuration.
            HideImmediate();
            Show();
        }

        /// <summary>
        /// 停止后续动画，并恢复记录的原始透明度、交互与射线阻挡。
        /// </summary>
        public void CancelAndRestore()
        {
            KillTween();
            // Without a captured shown state there is nothing to restore to.
            if (!mCaptured)
            {
                return;
            }
            mTargetVisible = true;
            Apply(1f);
            SetInput(true);
        }

        private void Play(
            bool visible,
            System.Action onComplete,
            bool useFullDuration = false)
        {
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning(
                    "[ObviTroVisibilityMotion] 请先启用对象和组件再播放：" + name,
                    this);
                return;
            }
            if (!EnsureReferences())
            {
                return;
            }
            // Same direction already running: only the callback is replaced and the tween keeps
            // its timing.
            if (mTween != null && mTargetVisible == visible)
            {
                mOnComplete = onComplete;
                return;
            }

            KillTween();
            mTargetVisible = visible;
            var target = visible ? 1f : 0f;
            var distance = Mathf.Abs(target - mProgress);
            var fullDuration = visible ? mShowDuration : mHideDuration;
            // Example: hiding from progress 0.6 with mHideDuration 0.14 takes 0.084 s; showing
            // from 0.6 with 0.20 takes 0.08 s.
            var duration = fullDuration * (useFullDuration ? 1f : distance);
            mOnComplete = onComplete;

            // A zero duration jumps to the target and invokes the callback synchronously.
            if (duration <= 0f)
            {
                Apply(target);
                Complete();
                return;
            }

            // During the tween raycasts stay as captured, while interaction stays on only if
            // mBlockInteractionDuringTransition is off.
            SetInput(true, true);
            mTween = DOVirtual.Float(mProgress, target, duration, Apply)
                .SetEase(visible ? mShowEase : mHideEase)
                .SetUpdate(mUseUnscaledTime)
                .OnComplete(() =>
                {
                    // Applying the target again sets the exact end value after easing.
                    Apply(target);
                    Complete();
                });
        }

        private void SetImmediate(bool visible)
        {
            if (!EnsureReferences())
            {
                return;
            }
            KillTween();
            mTargetVisible = visible;
            Apply(visible ? 1f : 0f);
            SetInput(visible);
        }

        private void Complete()
        {
            // The callback is cleared before it runs, so one that starts a new Show or Hide keeps
            // that call's callback.
            mTween = null;
            SetInput(mTargetVisible);
            var callback = mOnComplete;
            mOnComplete = null;
            callback?.Invoke();
        }

        private bool EnsureReferences()
        {
            if (mCaptured)
            {
                return true;
            }
            // The error is logged once; capture is retried on each later call until references are
            // set.
            if (mCanvasGroup == null || ((mAnimatePosition || mAnimateScale) && mMotionRoot == null))
            {
                if (!mReportedConfigurationError)
                {
                    Debug.LogError("[ObviTroVisibilityMotion] 缺少 CanvasGroup 或运动容器绑定：" + name, this);
                }
                mReportedConfigurationError = true;
                return false;
            }

            // Captured by the first successful call, normally in Awake, so the shown alpha is the
            // group's alpha at that moment.
            mShownAlpha = mCanvasGroup.alpha;
            mShownInteractable = mCanvasGroup.interactable;
            mShownBlocksRaycasts = mCanvasGroup.blocksRaycasts;
            if (mMotionRoot != null)
            {
                mBaseScale = mMotionRoot.localScale;
            }
            mCaptured = true;
            return true;
        }

        private void Apply(float progress)
        {
            mProgress = Mathf.Clamp01(progress);
            if (mCanvasGroup != null)
            {
                mCanvasGroup.alpha = mShownAlpha * mProgress;
            }

            if (mMotionRoot == null)
            {
                return;
            }

            // 每次只移除上一次自己叠加的偏移，再加上当前的入场偏移，保留布局设定的位置。
            var previousOffset = mAppliedOffset;
            var offset = mAnimatePosition
                ? mHiddenOffset * (1f - mProgress)
                : Vector2.zero;
            // Example: offset (0,-8) at progress 0.5 is (0,-4); moving to progress 1 adds (0,4),
            // back to the layout position.
            mMotionRoot.anchoredPosition += offset - previousOffset;
            mAppliedOffset = offset;

            if (mAnimateScale)
            {
                // Example: hidden scale 0.98 at progress 0.5 gives 0.99 times the captured base
                // scale.
                mMotionRoot.localScale = mBaseScale * Mathf.Lerp(mHiddenScale, 1f, mProgress);
            }
        }

        private void SetInput(bool visible, bool transitioning = false)
        {
            if (mCanvasGroup == null)
            {
                return;
            }

            // Hidden disables both flags; shown restores the captured ones.
            mCanvasGroup.interactable = visible
                && mShownInteractable
                && (!transitioning || !mBlockInteractionDuringTransition);
            mCanvasGroup.blocksRaycasts = visible && mShownBlocksRaycasts;
        }

        /// <summary>
        /// Also stops a pending ShowWhenReady preparation and drops any stored callback without
        /// invoking it.
        /// </summary>
        private void KillTween()
        {
            if (mPreparation != null)
            {
                StopCoroutine(mPreparation);
            }
            mPreparation = null;
            mTween?.Kill();
            mTween = null;
            mOnComplete = null;
        }
    }
}
