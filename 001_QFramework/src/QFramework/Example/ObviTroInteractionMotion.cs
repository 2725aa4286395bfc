/*
 * Drives hover, press, selected and disabled visuals for a UI element by tweening the color and
 * local scale of configured targets, without touching selection logic. Pointer events,
 * SetSelected, SetInteractable and a per-frame interactability poll each update a few flags and
 * call Refresh. Refresh picks one VisualState, lets every VisualTarget compute its from/to values
 * in Prepare, then drives a single 0-to-1 tween whose progress is fed to each target's Apply.
 * Resting colors and scales are captured once and put back on disable, and
 * ContinuePointerFeedbackFrom hands the current look and pointer flags over from another instance.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QFramework.Example
{
    /// <summary>
    /// 组件态交互表现：只改目标的颜色和局部缩放，不改变当前选中状态。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ObviTroInteractionMotion : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        /// <summary>
        /// One graphic and/or transform with its own colors and scale factors per state. Its
        /// resting values are captured once, and each transition lerps from whatever is currently
        /// shown toward the state's target.
        /// </summary>
        [Serializable]
        private sealed class VisualTarget
        {
            public Graphic Graphic;
            public bool SelectedPointerFeedback;
            [Tooltip("只绑定可运动的内部视觉节点，不绑定点击区域或布局节点。")]
            public Transform ScaleTarget;
            public bool AnimateColor = true;
            public Color HoverColor = Color.white;
            public Color PressedColor = new Color(0.9f, 0.88f, 0.85f, 1f);
            public Color SelectedColor = Color.white;
            public Color SelectedHoverColor = Color.white;
            public Color SelectedPressedColor = Color.white;
            public Color DisabledColor = new Color(1f, 1f, 1f, 0.45f);
            [Min(0.01f)] public float HoverScale = 1f;
            [Min(0.01f)] public float PressedScale = 0.98f;
            [Min(0.01f)] public float SelectedScale = 1f;

            private Color mNormalColor;
            private Color mFromColor;
            private Color mToColor;
            private Vector3 mBaseScale;
            private Vector3 mFromScale;
            private Vector3 mToScale;

            public void Capture()
            {
                if (Graphic != null)
                {
                    mNormalColor = Graphic.color;
                }
                if (ScaleTarget != null)
                {
                    mBaseScale = ScaleTarget.localScale;
                }
            }

            public void Prepare(VisualState state)
            {
                // Without SelectedPointerFeedback, hovering a selected item looks like plain
                // Selected, and pressing it looks like plain Pressed.
                if (!SelectedPointerFeedback)
                {
                    if (state == VisualState.SelectedHover)
                    {
                        state = VisualState.Selected;
                    }
                    if (state == VisualState.SelectedPressed)
                    {
                        state = VisualState.Pressed;
                    }
                }
                if (Graphic != null)
                {
                    mFromColor = Graphic.color;
                    // Normal falls through to the captured resting color. The target color is
                    // still computed when AnimateColor is off, but Apply then ignores it.
                    mToColor = state == VisualState.Disabled ? DisabledColor
                        : state == VisualState.SelectedPressed ? SelectedPressedColor
                        : state == VisualState.SelectedHover ? SelectedHoverColor
                        : state == VisualState.Selected ? SelectedColor
                        : state == VisualState.Pressed ? PressedColor
                        : state == VisualState.Hover ? HoverColor : mNormalColor;
                }
                if (ScaleTarget != null)
                {
                    mFromScale = ScaleTarget.localScale;
                    // Scale factors multiply the captured base scale; Normal and Disabled use 1.
                    // For example, in Pressed with base (2, 2, 1) and PressedScale 0.98, the
                    // target is (1.96, 1.96, 1).
                    var scale = state == VisualState.Pressed || state == VisualState.SelectedPressed ? PressedScale
                        : state == VisualState.SelectedHover ? HoverScale
                        : state == VisualState.Selected ? SelectedScale
                        : state == VisualState.Hover ? HoverScale : 1f;
                    // Only x and y are scaled, and z keeps the base value.
                    mToScale = new Vector3(mBaseScale.x * scale, mBaseScale.y * scale, mBaseScale.z);
                }
            }

            public void Apply(float progress)
            {
                if (Graphic != null && AnimateColor)
                {
                    // Unclamped lerp lets eases that overshoot 1 push color and scale past the
                    // target.
                    Graphic.color = Color.LerpUnclamped(mFromColor, mToColor, progress);
                }
                if (ScaleTarget != null)
                {
                    ScaleTarget.localScale = Vector3.LerpUnclamped(mFromScale, mToScale, progress);
                }
            }

            public void Restore()
            {
                if (Graphic != null && AnimateColor)
                {
                    Graphic.color = mNormalColor;
                }
                if (ScaleTarget != null)
                {
                    ScaleTarget.localScale = mBaseScale;
                }
            }

            /// <summary>
            /// Matches another target's current look. Color is copied directly, while scale is
            /// copied as a ratio to the source's base scale. For example, source base 1 shown at
            /// 0.98 on a target with base 2 gives 1.96. A zero source base axis counts as ratio 1,
            /// which avoids dividing by zero.
            /// </summary>
            public void CopyPresentationFrom(VisualTarget source)
            {
                if (source == null)
                {
                    return;
                }
                if (AnimateColor && Graphic != null && source.Graphic != null)
                {
                    Graphic.color = source.Graphic.color;
                }
                if (ScaleTarget == null || source.ScaleTarget == null)
                {
                    return;
                }
                var sourceScale = source.ScaleTarget.localScale;
                ScaleTarget.localScale = new Vector3(
                    mBaseScale.x * (Mathf.Approximately(source.mBaseScale.x, 0f) ? 1f : sourceScale.x / source.mBaseScale.x),
                    mBaseScale.y * (Mathf.Approximately(source.mBaseScale.y, 0f) ? 1f : sourceScale.y / source.mBaseScale.y),
                    mBaseScale.z);
            }
        }

        /// <summary>
        /// Without a Selectable, only the flag from SetInteractable decides whether the element can
        /// be interacted with.
        /// </summary>
        [Tooltip("可选；绑定后自动跟随 Button/Toggle 的禁用状态及父级 CanvasGroup。")]
        [SerializeField] private Selectable mSelectable;
        [SerializeField] private VisualTarget[] mTargets = Array.Empty<VisualTarget>();
        [SerializeField, Min(0f)] private float mHoverDuration = 0.12f;
        [SerializeField, Min(0f)] private float mPressDuration = 0.08f;
        [SerializeField, Min(0f)] private float mReleaseDuration = 0.12f;
        [SerializeField] private Ease mEase = Ease.OutQuad;
        [SerializeField] private bool mUseUnscaledTime = true;
        private Tween mTween;
        private bool mCaptured;
        private bool mHovering;
        private bool mPressed;
        private bool mSelected;
        private bool mInteractable = true;
        /// <summary>
        /// Last interactability seen by LateUpdate; changes are detected against it.
        /// </summary>
        private bool mLastInteractable;
        private enum VisualState { Normal, Hover, Pressed, Selected, Disabled, SelectedHover, SelectedPressed }
        /// <summary>
        /// Reused buffer for raycast hits, so hover checks do not allocate a list each time.
        /// </summary>
        private readonly List<RaycastResult> mPointerHits = new List<RaycastResult>();

        public bool IsSelected => mSelected;

        private void Awake()
        {
            CaptureDefaults();
        }

        private void OnEnable()
        {
            CaptureDefaults();
            // Hover is re-tested on enable because the pointer may already be over the element
            // without an enter event having fired.
            mLastInteractable = CanInteract();
            mPressed = false;
            mHovering = mLastInteractable && IsPointerOverTarget();
            Refresh(true);
        }

        /// <summary>
        /// A Selectable or its parent CanvasGroup can change interactability without any pointer
        /// event. Polling catches that, and only a change clears the press, re-tests hover and
        /// refreshes.
        /// </summary>
        private void LateUpdate()
        {
            var canInteract = CanInteract();
            if (canInteract == mLastInteractable)
            {
                return;
            }
            mLastInteractable = canInteract;
            mPressed = false;
            mHovering = canInteract && IsPointerOverTarget();
            Refresh(false);
        }

        private void OnDisable()
        {
            KillTween();
            mHovering = mPressed = false;
            // Puts resting visuals back so a disabled object never keeps a half-tweened color or
            // scale.
            if (mCaptured)
            {
                foreach (var target in mTargets)
                {
                    target?.Restore();
                }
            }
        }

        private void OnDestroy()
        {
            KillTween();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!isActiveAndEnabled || !CanInteract())
            {
                return;
            }
            mHovering = true;
            Refresh(false);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Leaving the element also clears the press, so dragging off it drops pressed visuals.
            mHovering = mPressed = false;
            if (isActiveAndEnabled)
            {
                Refresh(false);
            }
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // Only the left button starts press feedback.
            if (!isActiveAndEnabled || !CanInteract() || eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            mPressed = true;
            Refresh(false);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            // Release is not gated on CanInteract, so a press begun before interaction was lost
            // still clears.
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            mPressed = false;
            if (isActiveAndEnabled)
            {
                Refresh(false);
            }
        }

        /// <summary>
        /// Copies visuals target-by-target by index, up to the shorter array. It then inherits the
        /// source's hover and press flags, but only while this instance can interact. The follow-up
        /// Refresh animates from the copied look to this instance's own state.
        /// </summary>
        public void ContinuePointerFeedbackFrom(ObviTroInteractionMotion source)
        {
            if (source == null || source == this || !isActiveAndEnabled)
            {
                return;
            }
            CaptureDefaults();
            source.CaptureDefaults();
            KillTween();
            for (var i = 0; i < Mathf.Min(mTargets.Length, source.mTargets.Length); i++)
            {
                mTargets[i]?.CopyPresentationFrom(source.mTargets[i]);
            }
            mLastInteractable = CanInteract();
            mHovering = mLastInteractable && source.mHovering;
            mPressed = mLastInteractable && source.mPressed;
            Refresh(false);
        }

        /// <summary>设置选中态；不可交互时自动落到 disabled 视觉态。</summary>
        public void SetSelected(bool selected, bool immediate = false)
        {
            // Passing immediate forces a snap refresh even when the selection is unchanged.
            if (mSelected == selected && !immediate)
            {
                return;
            }
            mSelected = selected;
            if (isActiveAndEnabled)
            {
                Refresh(immediate);
            }
        }

        /// <summary>设置外部交互条件。</summary>
        public void SetInteractable(bool interactable, bool immediate = false)
        {
            mInteractable = interactable;
            mLastInteractable = CanInteract();
            mPressed = false;
            // Any change to interactability cancels a press, and hover is recomputed from the
            // actual pointer position.
            mHovering = mLastInteractable && IsPointerOverTarget();
            if (isActiveAndEnabled)
            {
                Refresh(immediate);
            }
        }

        /// <summary>重置一次性交互候选态；页面持久选中态应通过 SetSelected 单独维护。</summary>
        public void ResetState(bool selected = false)
        {
            // Snaps straight to the resulting state with no tween.
            mSelected = selected;
            mHovering = mPressed = false;
            if (isActiveAndEnabled)
            {
                Refresh(true);
            }
        }

        private bool CanInteract()
        {
            return mInteractable && (mSelectable == null || (mSelectable.IsActive() && mSelectable.IsInteractable()));
        }

        /// <summary>
        /// Builds a synthetic pointer event at NativeUIInput.For(this).mousePosition and raycasts
        /// it. The result is true only when the topmost hit is this transform or one of its
        /// descendants, so an overlapping element on top blocks hover.
        /// </summary>
        private bool IsPointerOverTarget()
        {
            var eventSystem = EventSystem.current;
            if (eventSystem == null || !isActiveAndEnabled)
            {
                return false;
            }
            var data = new PointerEventData(eventSystem)
            {
                position = NativeUIInput.For(this).mousePosition
            };
            mPointerHits.Clear();
            NativeUIInput.For(this).RaycastAll(data, mPointerHits);
            return mPointerHits.Count > 0 && mPointerHits[0].gameObject.transform.IsChildOf(transform);
        }

        private void CaptureDefaults()
        {
            // Runs once per component; later calls keep the first captured resting values even if
            // colors or scales were changed since.
            if (mCaptured)
            {
                return;
            }
            mCaptured = true;
            mTargets ??= Array.Empty<VisualTarget>();
            foreach (var target in mTargets)
            {
                target?.Capture();
            }
            if (mTargets.Length == 0)
            {
                Debug.LogWarning("[ObviTroInteractionMotion] 未配置表现目标：" + name, this);
            }
        }

        private void Refresh(bool immediate)
        {
            CaptureDefaults();
            KillTween();
            // Disabled beats everything, then pressed beats hover. Selected combines with press or
            // hover; for example, pressed while selected gives SelectedPressed.
            var state = !CanInteract() ? VisualState.Disabled
                : mPressed ? mSelected ? VisualState.SelectedPressed : VisualState.Pressed
                : mSelected ? mHovering ? VisualState.SelectedHover : VisualState.Selected
                : mHovering ? VisualState.Hover : VisualState.Normal;
            foreach (var target in mTargets)
            {
                target?.Prepare(state);
            }
            // The press duration applies while pressing and the hover duration while hovering.
            // Every other case, including release and disable, uses the release duration;
            // immediate or zero means snap via Apply(1).
            var duration = immediate ? 0f
                : mPressed && CanInteract() ? mPressDuration
                : mHovering && CanInteract() ? mHoverDuration : mReleaseDuration;
            if (duration <= 0f)
            {
                Apply(1f);
                return;
            }
            // The tween calls Apply every update with eased progress from 0 to 1.
            mTween = DOVirtual.Float(0f, 1f, duration, Apply)
                .SetEase(mEase)
                .SetUpdate(mUseUnscaledTime)
                .OnComplete(() => mTween = null);
        }

        private void Apply(float progress)
        {
            foreach (var target in mTargets)
            {
                target?.Apply(progress);
            }
        }

        private void KillTween()
        {
            mTween?.Kill();
            mTween = null;
        }
    }
}
