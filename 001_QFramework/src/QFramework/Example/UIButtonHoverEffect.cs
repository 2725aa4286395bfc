namespace QFramework.Example
{
    using System.Collections.Generic;
    using DG.Tweening;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;

    /// <summary>
    ///     Provides hover, press, and selection feedback for buttons.
    /// </summary>
    public class UIButtonHoverEffect : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        /// <summary>
        ///     Hover scale multiplier.
        /// </summary>
        [SerializeField]
        private float mHoverScale = 1.06f;

        /// <summary>
        ///     Pressed scale multiplier.
        /// </summary>
        [SerializeField]
        private float mPressedScale = 1f;

        /// <summary>
        ///     Scale transition duration.
        /// </summary>
        [SerializeField]
        private float mDuration = 0.12f;

        /// <summary>
        ///     Scale transition ease.
        /// </summary>
        [SerializeField]
        private Ease mEase = Ease.OutQuad;

        /// <summary>
        ///     Uses unscaled time for Time.timeScale independent UI motion.
        /// </summary>
        [SerializeField]
        private bool mUseUnscaledTime = true;

        /// <summary>
        ///     Optional Graphic color targets.
        /// </summary>
        [SerializeField]
        private List<GraphicColorTarget> mGraphicColorTargets = new List<GraphicColorTarget>();

        /// <summary>
        ///     GameObjects active only while selected.
        /// </summary>
        [SerializeField]
        private List<GameObject> mSelectedActiveTargets = new List<GameObject>();
        /// <summary>
        ///     Original transform scale.
        /// </summary>
        private Vector3 mOriginalScale;
        /// <summary>
        ///     Active scale tween.
        /// </summary>
        private Tween mScaleTween;
        /// <summary>
        ///     Whether the pointer is over the item.
        /// </summary>
        private bool mHovering;
        /// <summary>
        ///     Whether the item is pressed.
        /// </summary>
        private bool mPressed;
        /// <summary>
        ///     Whether the item is selected.
        /// </summary>
        [SerializeField]
        private bool mSelected;

        /// <summary>
        ///     Gets whether this item is selected.
        /// </summary>
        public bool IsSelected
        {
            get { return mSelected; }
        }

        private void Awake()
        {
            // Captured once in Awake; all hover and press scales are multiples of this, so tweens
            // never compound.
            mOriginalScale = transform.localScale;
        }

        private void OnEnable()
        {
            // Pointer state is cleared because exit and up events are not delivered while
            // disabled.
            mHovering = false;
            mPressed = false;
            RefreshSelectedActiveTargets();
            SetGraphicStateImmediate();
        }

        private void OnDisable()
        {
            KillTweens();
            mHovering = false;
            mPressed = false;
            // Snaps back to the base scale so a tween killed mid-flight leaves no enlarged button.
            transform.localScale = mOriginalScale;
            // Selected-only targets are hidden on disable; OnEnable restores them from mSelected.
            SetSelectedActiveTargets(false);
            SetGraphicStateImmediate();
        }

        private void OnDestroy()
        {
            KillTweens();
        }

        /// <summary>
        ///     Handles pointer enter.
        /// </summary>
        /// <param name="eventData">Pointer event data.</param>
        public void OnPointerEnter(PointerEventData eventData)
        {
            mHovering = true;
            PlayScale(GetTargetScale());
            PlayGraphicState();
        }

        /// <summary>
        ///     Handles pointer exit.
        /// </summary>
        /// <param name="eventData">Pointer event data.</param>
        public void OnPointerExit(PointerEventData eventData)
        {
            mHovering = false;
            // Leaving while held also drops the press, since pointer-up may arrive off the item.
            mPressed = false;
            PlayScale(GetTargetScale());
            PlayGraphicState();
        }

        /// <summary>
        ///     Handles pointer down.
        /// </summary>
        /// <param name="eventData">Pointer event data.</param>
        public void OnPointerDown(PointerEventData eventData)
        {
            mPressed = true;
            PlayScale(GetTargetScale());
            PlayGraphicState();
        }

        /// <summary>
        ///     Handles pointer up.
        /// </summary>
        /// <param name="eventData">Pointer event data.</param>
        public void OnPointerUp(PointerEventData eventData)
        {
            mPressed = false;
            PlayScale(GetTargetScale());
            PlayGraphicState();
        }

        /// <summary>
        ///     Sets selected state.
        /// </summary>
        /// <param name="selected">Whether the item is selected.</param>
        public void SetSelected(bool selected)
        {
            // Unchanged state is skipped to avoid restarting color tweens.
            if (mSelected == selected)
            {
                return;
            }

            mSelected = selected;
            RefreshSelectedActiveTargets();
            PlayGraphicState();
        }

        /// <summary>
        ///     Sets selected state without animation.
        /// </summary>
        /// <param name="selected">Whether the item is selected.</param>
        public void SetSelectedImmediate(bool selected)
        {
            // No equality check, so this also forces visuals into line with the current state.
            mSelected = selected;
            RefreshSelectedActiveTargets();
            SetGraphicStateImmediate();
        }

        /// <summary>
        ///     Plays a scale tween.
        /// </summary>
        /// <param name="targetScale">Target scale.</param>
        private void PlayScale(Vector3 targetScale)
        {
            // Kills the previous tween first so two scale tweens never fight over the transform.
            KillScaleTween();
            mScaleTween = transform.DOScale(targetScale, mDuration)
                .SetEase(mEase)
                .SetUpdate(mUseUnscaledTime)
                .SetLink(this.gameObject);
        }

        /// <summary>
        ///     Gets the current target scale from interaction flags.
        /// </summary>
        /// <returns>Target scale.</returns>
        private Vector3 GetTargetScale()
        {
            if (mPressed)
            {
                // Pressed wins over hover; with the default 1.0 the press returns to the original
                // size.
                return mOriginalScale * mPressedScale;
            }

            // With the default 1.06, a base scale of 1 grows to 1.06 on hover.
            return mHovering ? mOriginalScale * mHoverScale : mOriginalScale;
        }

        /// <summary>
        ///     Plays Graphic color states.
        /// </summary>
        private void PlayGraphicState()
        {
            if (mGraphicColorTargets == null)
            {
                return;
            }

            for (var i = 0; i < mGraphicColorTargets.Count; i++)
            {
                // Null list entries from the inspector are skipped.
                mGraphicColorTargets[i]?.PlayState(mSelected, mHovering, mPressed, mDuration, mEase, mUseUnscaledTime, this.gameObject);
            }
        }

        /// <summary>
        ///     Applies the current Graphic color states immediately.
        /// </summary>
        private void SetGraphicStateImmediate()
        {
            if (mGraphicColorTargets == null)
            {
                return;
            }

            for (var i = 0; i < mGraphicColorTargets.Count; i++)
            {
                mGraphicColorTargets[i]?.SetStateImmediate(mSelected, mHovering, mPressed);
            }
        }

        /// <summary>
        ///     Aligns inspector-authored selected-only targets with the
        ///     persisted selected state.
        /// </summary>
        private void RefreshSelectedActiveTargets()
        {
            SetSelectedActiveTargets(mSelected);
        }

        private void SetSelectedActiveTargets(bool active)
        {
            if (mSelectedActiveTargets == null)
            {
                return;
            }

            for (var i = 0; i < mSelectedActiveTargets.Count; i++)
            {
                var target = mSelectedActiveTargets[i];
                if (target != null)
                {
                    target.SetActive(active);
                }
            }
        }

        /// <summary>
        ///     Kills all hover tweens.
        /// </summary>
        private void KillTweens()
        {
            KillScaleTween();

            if (mGraphicColorTargets == null)
            {
                return;
            }

            for (var i = 0; i < mGraphicColorTargets.Count; i++)
            {
                mGraphicColorTargets[i]?.KillTween();
            }
        }

        /// <summary>
        ///     Kills the scale tween.
        /// </summary>
        private void KillScaleTween()
        {
            if (mScaleTween != null && mScaleTween.IsActive())
            {
                mScaleTween.Kill();
            }

            mScaleTween = null;
        }

        /// <summary>
        ///     A Graphic that responds to selected, hover, and pressed state.
        /// </summary>
        [System.Serializable]
        private sealed class GraphicColorTarget
        {
            /// <summary>
            ///     Target Graphic.
            /// </summary>
            [SerializeField]
            private Graphic mGraphic;

            /// <summary>
            ///     Normal color.
            /// </summary>
            [SerializeField]
            private Color mNormalColor = Color.white;

            /// <summary>
            ///     Hover color.
            /// </summary>
            [SerializeField]
            private Color mHoverColor = Color.white;

            /// <summary>
            ///     Selected color.
            /// </summary>
            [SerializeField]
            private Color mSelectedColor = Color.white;

            /// <summary>
            ///     Pressed color.
            /// </summary>
            [SerializeField]
            private Color mPressedColor = Color.white;

            /// <summary>
            ///     Whether pressed state uses pressed color.
            /// </summary>
            [SerializeField]
            private bool mUsePressedColor;

            /// <summary>
            ///     Active color tween.
            /// </summary>
            private Tween mTween;

            /// <summary>
            ///     Plays the color that matches the state.
            /// </summary>
            /// <param name="selected">Whether selected.</param>
            /// <param name="hovering">Whether hovering.</param>
            /// <param name="pressed">Whether pressed.</param>
            /// <param name="duration">Transition duration.</param>
            /// <param name="ease">Transition ease.</param>
            /// <param name="useUnscaledTime">Whether to use unscaled time.</param>
            /// <param name="linkTarget">Link target.</param>
            public void PlayState(bool selected, bool hovering, bool pressed, float duration, Ease ease, bool useUnscaledTime, GameObject linkTarget)
            {
                PlayColor(GetColor(selected, hovering, pressed), duration, ease, useUnscaledTime, linkTarget);
            }

            /// <summary>
            ///     Applies the color that matches the state without animation.
            /// </summary>
            /// <param name="selected">Whether selected.</param>
            /// <param name="hovering">Whether hovering.</param>
            /// <param name="pressed">Whether pressed.</param>
            public void SetStateImmediate(bool selected, bool hovering, bool pressed)
            {
                if (mGraphic == null)
                {
                    return;
                }

                mGraphic.color = GetColor(selected, hovering, pressed);
            }

            /// <summary>
            ///     Kills this color tween.
            /// </summary>
            public void KillTween()
            {
                if (mTween != null && mTween.IsActive())
                {
                    mTween.Kill();
                }

                mTween = null;
            }

            /// <summary>
            ///     Gets the color for the state.
            /// </summary>
            /// <param name="selected">Whether selected.</param>
            /// <param name="hovering">Whether hovering.</param>
            /// <param name="pressed">Whether pressed.</param>
            /// <returns>State color.</returns>
            private Color GetColor(bool selected, bool hovering, bool pressed)
            {
                // The pressed color applies only when enabled; otherwise a press shows the
                // selected, hover or normal color.
                if (pressed && mUsePressedColor)
                {
                    return mPressedColor;
                }

                // Selected outranks hover, so hovering a selected item keeps the selected color.
                return selected ? mSelectedColor : hovering ? mHoverColor : mNormalColor;
            }

            /// <summary>
            ///     Plays a color tween.
            /// </summary>
            /// <param name="targetColor">Target color.</param>
            /// <param name="duration">Transition duration.</param>
            /// <param name="ease">Transition ease.</param>
            /// <param name="useUnscaledTime">Whether to use unscaled time.</param>
            /// <param name="linkTarget">Link target.</param>
            private void PlayColor(Color targetColor, float duration, Ease ease, bool useUnscaledTime, GameObject linkTarget)
            {
                if (mGraphic == null)
                {
                    return;
                }

                // The previous color tween is killed so quick state changes do not blend two
                // targets.
                KillTween();
                mTween = mGraphic.DOColor(targetColor, duration)
                    .SetEase(ease)
                    .SetUpdate(useUnscaledTime)
                    .SetLink(linkTarget);
            }
        }
    }
}
