/*
 * Shows a hover tooltip for one bound trigger and keeps it pinned to the mouse. Bind gets the
 * shared TooltipModel and TooltipSystem, and each LateUpdate checks that the model is visible and
 * names this trigger. While it is, LateUpdate copies the body text, sizes the root so design units
 * match physical pixels, and rebuilds layout when something changed. It then picks whether the
 * body sits above or below the cursor, flipping the arrow for the below case. Last, it moves the
 * root so the arrow tip lands on the mouse and pushes it back inside the padded screen edges.
 */
using UnityEngine;

namespace TDPet.Client
{
    /// <summary>
    /// A high execution order makes Unity run this LateUpdate after components with a lower order
    /// value, so positioning sees their work from the same frame.
    /// </summary>
    [DefaultExecutionOrder(20000)]
    public sealed class TooltipView : MonoBehaviour, IBackdropCaptureExcluded
    {
        [SerializeField] private RectTransform PositionRoot;
        [SerializeField] private UnityEngine.UI.Image ToolTipRoot;
        [SerializeField] private UnityEngine.UI.Image ImgArrow;
        [SerializeField] private UnityEngine.UI.Image ImgUITooltipBg;
        [SerializeField] private TMPro.TextMeshProUGUI TmpText;
        [SerializeField] private CanvasGroup visibility;
        /// <summary>
        /// Screen pixels per design unit before the device's pixelsPerDip factor is applied.
        /// </summary>
        [SerializeField] private float pixelsPerDesignUnit = 0.6f;
        /// <summary>
        /// Upper limit on the root's width in design units. ApplyPixelSize narrows it further on
        /// small screens.
        /// </summary>
        [SerializeField] private float preferredWidth = 340f;
        private TooltipTrigger mSource;
        private TooltipModel mModel;
        private TooltipSystem mSystem;
        private TMPro.TMP_FontAsset mLastFont;
        private bool mWasVisible;
        private Canvas mRootCanvas;
        private Camera mEventCamera;
        /// <summary>
        /// Placement the arrow currently shows. ApplyVerticalPlacement compares against it and
        /// skips the work when nothing changed.
        /// </summary>
        private TooltipVerticalPlacement mVerticalPlacement = TooltipVerticalPlacement.Above;
        /// <summary>
        /// Placement the layout was last rebuilt for. A change triggers a forced rebuild.
        /// </summary>
        private TooltipVerticalPlacement mLayoutPlacement = TooltipVerticalPlacement.Above;
        /// <summary>
        /// The arrow's authored anchored position for the bottom edge. SetArrowVerticalEdge mirrors
        /// its y value when the arrow moves to the top edge.
        /// </summary>
        private Vector2 mArrowBottomOffset;
        /// <summary>
        /// Four-corner buffer reused by GetTooltipScreenBounds rather than allocating a new one per
        /// call.
        /// </summary>
        private readonly Vector3[] mBoundsCorners = new Vector3[4];
        private UnityEngine.RectTransform ArrowRect => ImgArrow.rectTransform;
        private UnityEngine.RectTransform ToolTipContentRect => ToolTipRoot.rectTransform;
        private void Awake()
        {
            // This must run before Hide. Hide resets the arrow to mArrowBottomOffset, and reading
            // it afterwards would capture a zero vector instead of the authored position.
            mArrowBottomOffset = ArrowRect.anchoredPosition;
            Hide();
        }

        public void Bind(TooltipTrigger source)
        {
            mSource = source;
            // Model and system come from the global app interface. Until Bind runs, mModel is null
            // and LateUpdate keeps the view hidden.
            mModel = GameApp.Interface.GetModel<TooltipModel>();
            mSystem = GameApp.Interface.GetSystem<TooltipSystem>();
            Hide();
        }

        private void LateUpdate()
        {
            // The view shows only while the model is visible and its SourceId equals this
            // trigger's instance id. Any other hovered source hides it.
            if (mSource == null || mModel == null || !mModel.IsVisible || mModel.SourceId != mSource.GetInstanceID())
            {
                Hide();
                return;
            }

            var canvas = GetComponentInParent<Canvas>();
            mRootCanvas = canvas.rootCanvas;
            // Screen-space overlay canvases need a null camera for RectTransformUtility
            // conversions. Other modes use the canvas's world camera.
            mEventCamera = mRootCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : mRootCanvas.worldCamera;
            // This is evaluated before the text is assigned below, so a new body text is still
            // detected as a layout change.
            bool layoutChanged = !mWasVisible
                || TmpText.text != mModel.BodyText
                || mLastFont != TmpText.font;

            ToolTipRoot.gameObject.SetActive(true);
            if (TmpText.text != mModel.BodyText) TmpText.text = mModel.BodyText;
            // The non-short-circuit | makes ApplyPixelSize run every frame, even when
            // layoutChanged is already true.
            if (layoutChanged | ApplyPixelSize()) RebuildLayout();
            mLastFont = TmpText.font;

            mWasVisible = true;
            // Positioning runs after the layout rebuild, so the bounds and arrow tip it measures
            // reflect the new size.
            UpdateScreenPosition();
            visibility.alpha = 1f;
        }

        /// <summary>
        /// Measures how many screen pixels one local unit of the root's parent covers on x and on
        /// y. It then scales PositionRoot so one design unit spans pixelsPerDesignUnit ×
        /// pixelsPerDip pixels. Example: 0.6 × 2 = 1.2 px per unit; if the parent maps one unit to
        /// 0.5 px, the x scale is 2.4. It returns true when the scale or width changed, so the
        /// caller rebuilds layout.
        /// </summary>
        private bool ApplyPixelSize()
        {
            var canvasRoot = PositionRoot.parent;
            var center = RectTransformUtility.WorldToScreenPoint(mEventCamera, canvasRoot.position);
            var xScreen = Vector2.Distance(center, RectTransformUtility.WorldToScreenPoint(mEventCamera, canvasRoot.TransformPoint(Vector3.right)));
            var yScreen = Vector2.Distance(center, RectTransformUtility.WorldToScreenPoint(mEventCamera, canvasRoot.TransformPoint(Vector3.up)));
            // If the parent's projection collapses to zero, the scale cannot be derived, so
            // nothing is changed.
            if (xScreen <= 0f || yScreen <= 0f) return false;
            float pixelsPerUnit = pixelsPerDesignUnit * NativeUIInput.For(this).pixelsPerDip;
            var scale = new Vector3(pixelsPerUnit / xScreen, pixelsPerUnit / yScreen, 1f);
            var scaleChanged = PositionRoot.localScale != scale;
            PositionRoot.localScale = scale;
            float padding = GetScreenPadding();
            float availableWidth = Mathf.Max(1f, NativeUIInput.For(this).width - 2f * padding);
            // Width is capped by preferredWidth and by the padded screen width converted to design
            // units. Example: a 400 px screen with 16 px padding leaves 368 px; at 1.2 px per unit
            // that is about 306.7 units, below 340.
            float designWidth = Mathf.Min(preferredWidth, availableWidth / Mathf.Max(0.001f, pixelsPerUnit));
            var widthChanged = !Mathf.Approximately(PositionRoot.rect.width, designWidth);
            if (widthChanged) PositionRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, designWidth);
            return widthChanged | scaleChanged;
        }

        public void Hide()
        {
            // Clearing mWasVisible makes the next visible frame count as a layout change and
            // rebuild.
            mWasVisible = false;
            visibility.alpha = 0;
            ToolTipRoot.gameObject.SetActive(false);
            ResetVerticalPlacement();
        }

        /// <summary>
        /// Tells the system to stop hovering this trigger before forgetting it. After that,
        /// LateUpdate hides the view until Bind is called again.
        /// </summary>
        public void Cancel()
        {
            if (mSource != null)
            {
                mSystem?.CancelHover(mSource);
            }

            mSource = null;
            Hide();
        }

        private void OnDisable()
        {
            Cancel();
        }

        /// <summary>
        /// Returns the padding in screen pixels: the model's ScreenPadding, clamped to zero or
        /// more, or 8 when there is no model, multiplied by pixelsPerDip.
        /// </summary>
        private float GetScreenPadding()
        {
            var pixelsPerDip = NativeUIInput.For(this).pixelsPerDip;
            return (mModel != null ? Mathf.Max(0f, mModel.Placement.ScreenPadding) : 8f) * pixelsPerDip;
        }

        /// <summary>
        /// Forces immediate layout passes on the assigned rects in the order listed, text first and
        /// PositionRoot last. Sizes read later in the same frame are then current.
        /// </summary>
        private void RebuildLayout()
        {
            if (TmpText != null)
            {
                UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(TmpText.rectTransform);
            }

            if (ImgUITooltipBg != null)
            {
                UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(ImgUITooltipBg.rectTransform);
            }

            if (ToolTipContentRect != null)
            {
                UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(ToolTipContentRect);
            }

            if (PositionRoot != null)
            {
                UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(PositionRoot);
            }
        }

        private void UpdateScreenPosition()
        {
            if (PositionRoot == null || ArrowRect == null || ToolTipContentRect == null || mRootCanvas == null) return;

            var mouseScreen = NativeUIInput.For(this).mousePosition;
            float screenPadding = GetScreenPadding();
            // Placement is decided and applied before any tip is measured, because flipping the
            // arrow changes where its tip projects.
            var placement = ResolveVerticalPlacement(mouseScreen, screenPadding);
            ApplyVerticalPlacement(placement);

            var desiredArrowTipScreen = mouseScreen;
            // For Below, the target for the measured tip point is moved down by the arrow's screen
            // height. This accounts for the arrow being flipped onto the top edge.
            if (placement == TooltipVerticalPlacement.Below)
            {
                desiredArrowTipScreen.y -= GetArrowHeightScreen();
            }

            var currentArrowTipScreen = GetArrowTipScreen();
            MovePositionRootByScreenDelta((Vector2)desiredArrowTipScreen - currentArrowTipScreen);
            // The clamp runs after the arrow alignment. Near screen edges the clamp can move the
            // tip away from the cursor.
            ClampTooltipInsideScreen(screenPadding);
        }

        /// <summary>
        /// Measures with the Above layout applied, then keeps Above only if the part above the tip
        /// fits under the padded top edge. Screen y grows upward. Example: height 1080, padding 16,
        /// extent 200. A mouse at y 800 gives 1000 ≤ 1064, so Above; at y 900 it gives 1100, so
        /// Below.
        /// </summary>
        private TooltipVerticalPlacement ResolveVerticalPlacement(Vector2 mouseScreen, float padding)
        {
            ApplyVerticalPlacement(TooltipVerticalPlacement.Above);
            var aboveExtent = GetTooltipVerticalExtentScreen(TooltipVerticalPlacement.Above);
            bool fitsAbove = mouseScreen.y + aboveExtent <= NativeUIInput.For(this).height - padding;
            return fitsAbove ? TooltipVerticalPlacement.Above : TooltipVerticalPlacement.Below;
        }

        /// <summary>
        /// The pivot is top-center in both modes. For the top edge the arrow is anchored at
        /// top-center, its offset's y is negated, and it is mirrored with a y scale of -1. The
        /// bottom edge restores the authored anchoring and offset.
        /// </summary>
        private void SetArrowVerticalEdge(bool atTop)
        {
            if (ArrowRect == null) return;
            ArrowRect.pivot = new Vector2(0.5f, 1f);
            ArrowRect.localEulerAngles = Vector3.zero;
            if (atTop)
            {
                ArrowRect.anchorMin = new Vector2(0.5f, 1f);
                ArrowRect.anchorMax = new Vector2(0.5f, 1f);
                ArrowRect.anchoredPosition = new Vector2(mArrowBottomOffset.x, -mArrowBottomOffset.y);
                ArrowRect.localScale = new Vector3(1, -1, 1);
            }
            else
            {
                ArrowRect.anchorMin = new Vector2(0.5f, 0f);
                ArrowRect.anchorMax = new Vector2(0.5f, 0f);
                ArrowRect.anchoredPosition = mArrowBottomOffset;
                ArrowRect.localScale = Vector3.one;
            }
        }

        private void ApplyVerticalPlacement(TooltipVerticalPlacement placement)
        {
            bool desiredArrowAtTop = placement == TooltipVerticalPlacement.Below;

            // Returns early when the placement is unchanged, so repeated calls in a frame do not
            // touch the arrow or rebuild.
            if (mVerticalPlacement == placement)
                return;

            mVerticalPlacement = placement;
            if (ArrowRect == null) return;

            SetArrowVerticalEdge(desiredArrowAtTop);
            if (mLayoutPlacement != placement)
            {
                mLayoutPlacement = placement;
                RebuildLayout();
            }
        }

        /// <summary>
        /// Returns the screen distance from the arrow tip to the far edge of the content bounds:
        /// the top for Above, the bottom for Below. It never goes below zero.
        /// </summary>
        private float GetTooltipVerticalExtentScreen(TooltipVerticalPlacement placement)
        {
            GetTooltipScreenBounds(out _, out var minY, out _, out var maxY);
            var tipScreen = GetArrowTipScreen();

            return placement == TooltipVerticalPlacement.Above
                ? Mathf.Max(0f, maxY - tipScreen.y)
                : Mathf.Max(0f, tipScreen.y - minY);
        }

        /// <summary>
        /// Projects the bottom-center and top-center of the arrow rect and takes the absolute
        /// difference. The result stays positive when the arrow is mirrored.
        /// </summary>
        private float GetArrowHeightScreen()
        {
            if (ArrowRect == null) return 0f;

            var rect = ArrowRect.rect;
            var bottomLocal = new Vector3(rect.x + rect.width * 0.5f, rect.y, 0f);
            var topLocal = new Vector3(rect.x + rect.width * 0.5f, rect.y + rect.height, 0f);

            var bottomScreen = RectTransformUtility.WorldToScreenPoint(mEventCamera, ArrowRect.TransformPoint(bottomLocal)).y;
            var topScreen = RectTransformUtility.WorldToScreenPoint(mEventCamera, ArrowRect.TransformPoint(topLocal)).y;
            return Mathf.Abs(topScreen - bottomScreen);
        }

        /// <summary>
        /// The tip is the bottom-center of the arrow's local rect, projected to screen. It returns
        /// zero when there is no arrow.
        /// </summary>
        private Vector2 GetArrowTipScreen()
        {
            if (ArrowRect == null) return Vector2.zero;

            var rect = ArrowRect.rect;
            var tipLocal = new Vector3(rect.x + rect.width * 0.5f, rect.y, 0f);
            var tipWorld = ArrowRect.TransformPoint(tipLocal);
            return RectTransformUtility.WorldToScreenPoint(mEventCamera, tipWorld);
        }

        private void GetTooltipScreenBounds(out float minX, out float minY, out float maxX, out float maxY)
        {
            PetUiScreenUtility.TryGetScreenBounds(ToolTipContentRect, mEventCamera, mBoundsCorners, out minX, out maxX, out minY, out maxY);
        }

        /// <summary>
        /// Shifts the tooltip by the amount the content bounds overrun the padded screen edges. The
        /// left and bottom checks win over right and top, so content wider than the screen stays
        /// aligned to the left and bottom padding. Example: minX 5 with padding 16 shifts right by
        /// 11.
        /// </summary>
        private void ClampTooltipInsideScreen(float padding)
        {
            GetTooltipScreenBounds(out var minX, out var minY, out var maxX, out var maxY);
            var screenDelta = Vector2.zero;

            if (minX < padding)
                screenDelta.x = padding - minX;
            else if (maxX > NativeUIInput.For(this).width - padding)
                screenDelta.x = NativeUIInput.For(this).width - padding - maxX;

            if (minY < padding)
                screenDelta.y = padding - minY;
            else if (maxY > NativeUIInput.For(this).height - padding)
                screenDelta.y = NativeUIInput.For(this).height - padding - maxY;

            MovePositionRootByScreenDelta(screenDelta);
        }

        private void ResetVerticalPlacement()
        {
            mVerticalPlacement = TooltipVerticalPlacement.Above;
            mLayoutPlacement = TooltipVerticalPlacement.Above;
            if (ArrowRect != null)
                SetArrowVerticalEdge(false);
        }

        private void MovePositionRootByScreenDelta(Vector2 screenDelta)
        {
            // Shifts under 0.1 px (squared 0.01) are ignored, which avoids tiny repositioning
            // every frame.
            if (screenDelta.sqrMagnitude < 0.01f)
                return;

            // Moves the root's pivot in screen space by the delta, then converts that point back
            // to an anchored position.
            var currentScreen = RectTransformUtility.WorldToScreenPoint(mEventCamera, PositionRoot.position);
            var targetScreen = currentScreen + screenDelta;
            PetUiScreenUtility.TrySetAnchoredPositionAtScreenPoint(PositionRoot, targetScreen, mEventCamera);
        }
    }
}
