/*
 * Positions and shows a floating text bubble beside the current pet, using a bubble model and
 * system taken from the GameApp architecture. Start caches the models and the system, hides the
 * visual and subscribes to bubble-state and chat-panel-avoidance events. Update ticks the system
 * every frame and re-places the bubble while the model is visible. RefreshViewFromModel pushes the
 * model text into the label and rebuilds the layout. UpdateBubbleTransform then picks an arrow,
 * moves this transform so that the arrow's tip meets the pet anchor, and corrects the placement
 * for screen edges and the chat panel.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
    /// <summary>
    /// 读取桌宠悬浮气泡模型，并负责气泡在屏幕上的布局与动画表现。
    /// </summary>
    public class PetUIFloatingBubbleController : ViewController
    {
        /// <summary>
        /// Unity's GetWorldCorners fills corners in the order bottom-left, top-left, top-right,
        /// bottom-right, so index 3 is the arrow rect's bottom-right corner. That corner is treated
        /// as the tip for all four arrow variants.
        /// </summary>
        private const int BottomArrowTipCornerIndex = 3;

        /// <summary>
        /// Filled lazily by the Default getter and cleared in OnDestroy only when it refers to the
        /// instance being destroyed.
        /// </summary>
        private static PetUIFloatingBubbleController mDefault;
        private PetAssetModel mAssetModel;
        private PetRuntimeModel mRuntimeModel;
        private PetFloatingBubbleModel mFloatingBubbleModel;
        private PetFloatingBubbleSystem mFloatingBubbleSystem;
        private IUnRegister mBubbleStateChangedUnregister;
        private IUnRegister mChatPanelAvoidanceChangedUnregister;
        /// <summary>
        /// Both corner arrays are preallocated with length 4, as GetWorldCorners requires, and are
        /// overwritten on every query instead of allocating new arrays.
        /// </summary>
        private readonly Vector3[] mArrowWorldCorners = new Vector3[4];
        private readonly Vector3[] mBubbleWorldCorners = new Vector3[4];
        private Transform mVisualRoot;
        private RectTransform mLayoutRoot;
        /// <summary>
        /// When true, ApplyChatPanelAvoidance may flip or raise the bubble. It is seeded in Start
        /// from whether the chat panel can report a top Y, and later set by avoidance events.
        /// </summary>
        private bool mUseOffsetFlush;

        [Header("Bubble")]
        public RectTransform ImgBg;
        public Image ImgArrowRightBotom;
        public Image ImgArrowRightTop;
        public Image ImgArrowLeftBotom;
        public Image ImgArrowLeftTop;
        public RectTransform DecLB;
        public RectTransform DecRT;
        public TextMeshProUGUI TmpText;

        /// <summary>
        /// 获取当前场景挂载的悬浮气泡实例。
        /// </summary>
        public static PetUIFloatingBubbleController Default
        {
            get
            {
                if (mDefault == null)
                {
                    // FindObjectOfType returns null if no instance is loaded, so the lookup
                    // repeats on each access until one exists.
                    mDefault = FindObjectOfType<PetUIFloatingBubbleController>();
                }

                return mDefault;
            }
        }

        /// <summary>
        /// 初始化模型引用、隐藏状态并监听气泡状态变化事件。
        /// </summary>
        private void Start()
        {
            // The scale factor passed here is used as given.
            DesktopUiScaleBinding.Attach(this, 0.432f);
            mAssetModel = Architecture<GameApp>.Interface.GetModel<PetAssetModel>();
            mRuntimeModel = Architecture<GameApp>.Interface.GetModel<PetRuntimeModel>();
            mFloatingBubbleModel = Architecture<GameApp>.Interface.GetModel<PetFloatingBubbleModel>();
            mFloatingBubbleSystem = Architecture<GameApp>.Interface.GetSystem<PetFloatingBubbleSystem>();
            // If ImgBg is unassigned, the visual root falls back to this GameObject, so hiding the
            // visual would also stop this component's Update.
            mVisualRoot = ImgBg != null ? ImgBg.transform : transform;
            mLayoutRoot = ImgBg;
            // The visual root must be assigned above before this call, otherwise the hide is
            // skipped.
            SetVisualActive(false);
            SetOffsetFlushActive(UIChatPanel.Default != null && UIChatPanel.Default.TryGetTopWorldY(out _));
            mBubbleStateChangedUnregister = Architecture<GameApp>.Interface.RegisterEvent<PetFloatingBubbleStateChangedEvent>(OnBubbleStateChanged);
            mChatPanelAvoidanceChangedUnregister = Architecture<GameApp>.Interface.RegisterEvent<PetChatPanelAvoidanceChangedEvent>(OnChatPanelAvoidanceChanged);
            // Syncs the view with the current model state right away, since an event raised before
            // registration would not reach this instance.
            RefreshViewFromModel();
        }

        /// <summary>
        /// 在表现层销毁时清理静态引用和事件注销状态。
        /// </summary>
        private void OnDestroy()
        {
            mBubbleStateChangedUnregister?.UnRegister();
            mBubbleStateChangedUnregister = null;
            mChatPanelAvoidanceChangedUnregister?.UnRegister();
            mChatPanelAvoidanceChangedUnregister = null;
            if (mDefault == this)
            {
                mDefault = null;
            }
        }

        /// <summary>
        /// 驱动系统逻辑并在气泡显示时持续刷新位置。
        /// </summary>
        private void Update()
        {
            // The system ticks even while the bubble is hidden. Only the re-placement below
            // depends on IsVisible.
            mFloatingBubbleSystem?.Tick();

            if (mFloatingBubbleModel != null && mFloatingBubbleModel.IsVisible)
            {
                UpdateBubbleTransform();
            }
        }

        /// <summary>
        /// 在收到气泡状态变化事件后立即刷新表现。
        /// </summary>
        private void OnBubbleStateChanged(PetFloatingBubbleStateChangedEvent e)
        {
            RefreshViewFromModel();
        }

        private void OnChatPanelAvoidanceChanged(PetChatPanelAvoidanceChangedEvent e)
        {
            SetOffsetFlushActive(e.IsAvoidanceActive);
        }

        private void SetOffsetFlushActive(bool isActive)
        {
            mUseOffsetFlush = isActive;
        }

        /// <summary>
        /// 根据模型内容刷新文字和可见状态。
        /// </summary>
        private void RefreshViewFromModel()
        {
            // Whitespace-only text counts as empty and hides the bubble, as does a missing model.
            if (mFloatingBubbleModel == null || !mFloatingBubbleModel.IsVisible || string.IsNullOrWhiteSpace(mFloatingBubbleModel.CurrentText))
            {
                SetVisualActive(false);
                return;
            }

            // Without a pet anchor there is nowhere to attach the bubble, so it stays hidden
            // rather than showing at a stale position.
            if (!TryGetFloatingBubbleAnchorWorldPosition(out _))
            {
                SetVisualActive(false);
                return;
            }

            if (TmpText != null)
            {
                TmpText.text = mFloatingBubbleModel.CurrentText;
            }

            // Layout is rebuilt once before and once after activation, so the line count and
            // corner reads below see a layout built with the visual root active.
            RebuildLayoutIfNeeded();
            SetVisualActive(true);
            RebuildLayoutIfNeeded();
            ApplyDecorationLayoutState();
            UpdateBubbleTransform();
        }

        /// <summary>
        /// 将当前箭头朝下的角点设置到设定坐标，并保持气泡主体无间距。
        /// </summary>
        private void UpdateBubbleTransform()
        {
            // Placement runs in this order: preferred side, above the anchor; then flip to the
            // right if it overflows the left edge; then chat-panel avoidance; then drop below the
            // pet if it overflows the top. A failed step hides the bubble.
            if (!TryGetFloatingBubbleAnchorWorldPosition(out var anchorWorldPosition))
            {
                SetVisualActive(false);
                return;
            }

            var extendRight = ResolvePreferredDirection(anchorWorldPosition);
            var placeBelow = false;
            var arrowTargetWorldPosition = anchorWorldPosition;
            if (!TryPlaceBubble(arrowTargetWorldPosition, extendRight, placeBelow))
            {
                SetVisualActive(false);
                return;
            }

            // Only a left-extending bubble is flipped. A right-extending bubble that overflows the
            // right edge is left as placed here.
            if (!extendRight && IsBubbleOverflowingLeft())
            {
                extendRight = true;
                if (!TryPlaceBubble(arrowTargetWorldPosition, extendRight, placeBelow))
                {
                    SetVisualActive(false);
                    return;
                }
            }

            ApplyChatPanelAvoidance(ref extendRight, placeBelow);

            // Avoidance may have raised the bubble past the top edge. In that case this branch
            // moves it below the pet instead.
            if (!placeBelow && IsBubbleOverflowingTop())
            {
                placeBelow = true;
                // Below-placement keeps the anchor's x and z but aims the arrow tip at the bottom
                // of the pet's collider.
                arrowTargetWorldPosition = new Vector3(anchorWorldPosition.x, GetBindingColliderBottomWorldY(), anchorWorldPosition.z);
                if (!TryPlaceBubble(arrowTargetWorldPosition, extendRight, placeBelow))
                {
                    SetVisualActive(false);
                    return;
                }
            }
        }

        private bool TryPlaceBubble(Vector3 arrowTargetWorldPosition, bool extendRight, bool placeBelow)
        {
            // Activating the arrow first keeps the visible arrow matched to the one whose tip is
            // measured.
            ApplyExpandDirection(extendRight, placeBelow);

            var arrowRectTransform = ResolveArrowRectTransform(extendRight, placeBelow);
            if (arrowRectTransform == null)
            {
                return false;
            }

            arrowRectTransform.GetWorldCorners(mArrowWorldCorners);
            var currentTipWorldPosition = mArrowWorldCorners[BottomArrowTipCornerIndex];
            var tipOffsetFromPivot = currentTipWorldPosition - transform.position;
            // The arrow moves rigidly with this transform, so shifting the pivot by the target
            // minus the tip offset lands the tip on the target. Example: tip (5,2,0) and pivot
            // (4,1,0) give offset (1,1,0); a target of (10,3,0) moves the pivot to (9,2,0).
            transform.position = arrowTargetWorldPosition - tipOffsetFromPivot;
            return true;
        }

        /// <summary>
        /// 获取当前绑定 Collider2D 的最低世界坐标。
        /// </summary>
        private float GetBindingColliderBottomWorldY()
        {
            // Returns 0 with no pet. If the named child is missing, has no Collider2D, or the
            // collider is disabled, the pet's own y is used instead.
            if (mAssetModel == null || !mAssetModel.CurrentPetInstance)
            {
                return 0f;
            }

            var currentPet = mAssetModel.CurrentPetInstance;
            var bindingColliderTransform = currentPet.transform.Find("BoindingCollider2D");
            if (bindingColliderTransform != null &&
                bindingColliderTransform.TryGetComponent<Collider2D>(out var bindingCollider) &&
                bindingCollider.enabled)
            {
                return bindingCollider.bounds.min.y;
            }

            return currentPet.transform.position.y;
        }

        /// <summary>
        /// 复用桌宠脚底锚点，确保保持和对话气泡使用同一个引用。
        /// </summary>
        private bool TryGetFloatingBubbleAnchorWorldPosition(out Vector3 worldPosition)
        {
            worldPosition = Vector3.zero;
            // The Unity-overloaded bool check also rejects a pet instance that has been destroyed
            // but not nulled.
            if (mAssetModel == null || !mAssetModel.CurrentPetInstance)
            {
                return false;
            }

            var petView = mAssetModel.CurrentPetView;
            return petView != null && petView.TryGetFloatingBubbleAnchorWorldPosition(out worldPosition);
        }

        /// <summary>
        /// 根据桌宠吸附的屏幕边缘决定气泡的默认展开方向。
        /// </summary>
        private bool ResolvePreferredDirection(Vector3 anchorWorldPosition)
        {
            // Left edge gives true (extend right), Right edge gives false. Any other edge, or a
            // missing runtime model, defaults to extending left.
            if (mRuntimeModel != null)
            {
                switch (mRuntimeModel.CurrentEdge)
                {
                    case ScreenEdge.Left:
                        return true;
                    case ScreenEdge.Right:
                        return false;
                }
            }

            return false;
        }

        private void ApplyChatPanelAvoidance(ref bool extendRight, bool placeBelow)
        {
            // Only applies to above-placement while avoidance is active and the bubble
            // horizontally overlaps the panel's avoidance bounds.
            if (placeBelow || !mUseOffsetFlush || !IsBubbleOverlappingChatPanelHorizontally())
            {
                return;
            }

            if (!TryGetFloatingBubbleAnchorWorldPosition(out var anchorWorldPosition))
            {
                return;
            }

            // First tries flipping a left-extending bubble to the right. The flip is kept only if
            // it neither overflows the right edge nor still overlaps the panel.
            if (!extendRight && TryPlaceBubble(anchorWorldPosition, true, placeBelow) &&
                !IsBubbleOverflowingRight() &&
                !IsBubbleOverlappingChatPanelHorizontally())
            {
                extendRight = true;
                return;
            }

            if (!extendRight)
            {
                // The trial flip above has already moved the bubble and switched arrows, so it is
                // placed back on the left before raising.
                TryPlaceBubble(anchorWorldPosition, false, placeBelow);
            }

            var verticalOffset = GetVerticalOffsetToClearChatPanel();
            if (verticalOffset > 0f)
            {
                // Raising only moves the bubble up. Example: panel top at y=120 and bubble bottom
                // at y=100 give a lift of 20.
                transform.position += Vector3.up * verticalOffset;
            }
        }

        private float GetVerticalOffsetToClearChatPanel()
        {
            if (!IsBubbleOverlappingChatPanelHorizontally())
            {
                return 0f;
            }

            if (UIChatPanel.Default == null || !UIChatPanel.Default.TryGetTopWorldY(out var panelTopWorldY))
            {
                return 0f;
            }

            if (!TryGetBubbleBottomWorldY(out var bubbleBottomWorldY))
            {
                return 0f;
            }

            // Clamped at zero, so a bubble already above the panel is never pulled down. A bottom
            // at 130 against a top at 120 yields 0.
            return Mathf.Max(0f, panelTopWorldY - bubbleBottomWorldY);
        }

        private bool IsBubbleOverlappingChatPanelHorizontally()
        {
            if (!TryGetBubbleScreenBounds(out var bubbleMinX, out var bubbleMaxX, out _, out _))
            {
                return false;
            }

            // Uses strict comparisons, so edges that only touch do not overlap. A bubble spanning
            // 100–200 beside a panel starting at 200 counts as clear.
            return UIChatPanel.Default != null &&
                   UIChatPanel.Default.TryGetAvoidanceScreenBounds(out var avoidanceBounds) &&
                   bubbleMaxX > avoidanceBounds.xMin &&
                   bubbleMinX < avoidanceBounds.xMax;
        }

        private bool TryGetBubbleScreenBounds(out float minX, out float maxX, out float minY, out float maxY)
        {
            if (ImgBg == null)
            {
                minX = 0f;
                maxX = 0f;
                minY = 0f;
                maxY = 0f;
                return false;
            }

            return PetUiScreenUtility.TryGetScreenBounds(
                ImgBg,
                PetUiScreenUtility.ResolveCanvasCameraOrMain(ImgBg),
                mBubbleWorldCorners,
                out minX,
                out maxX,
                out minY,
                out maxY);
        }

        private bool TryGetBubbleBottomWorldY(out float bottomWorldY)
        {
            bottomWorldY = 0f;
            if (ImgBg == null)
            {
                return false;
            }

            ImgBg.GetWorldCorners(mBubbleWorldCorners);
            // Corners 0 and 3 are the bottom-left and bottom-right corners. Taking the lower of
            // the two still gives the bottom when the rect is rotated.
            bottomWorldY = Mathf.Min(mBubbleWorldCorners[0].y, mBubbleWorldCorners[3].y);
            return true;
        }

        private bool IsBubbleOverflowingLeft()
        {
            // If the bounds cannot be computed, each overflow check reports false, so no flip
            // happens.
            return TryGetBubbleScreenBounds(out var minX, out _, out _, out _) &&
                   PetUiScreenUtility.IsBeyondScreenLeft(minX);
        }

        private bool IsBubbleOverflowingRight()
        {
            return TryGetBubbleScreenBounds(out _, out var maxX, out _, out _) &&
                   PetUiScreenUtility.IsBeyondScreenRight(maxX);
        }

        private bool IsBubbleOverflowingTop()
        {
            return TryGetBubbleScreenBounds(out _, out _, out _, out var maxY) &&
                   PetUiScreenUtility.IsBeyondScreenTop(maxY);
        }

        private void RebuildLayoutIfNeeded()
        {
            if (mLayoutRoot == null)
            {
                return;
            }

            PetUiScreenUtility.RebuildLayoutImmediate(mLayoutRoot, false);
        }

        private void ApplyDecorationLayoutState()
        {
            // Decorations show only for multi-line text. With no label assigned, IsSingleLineText
            // is false, so they stay shown.
            var shouldShowDecorations = !IsSingleLineText();
            SetDecorationActive(DecLB, shouldShowDecorations);
            SetDecorationActive(DecRT, shouldShowDecorations);
        }

        private bool IsSingleLineText()
        {
            if (TmpText == null)
            {
                return false;
            }

            // Forces TextMeshPro to regenerate textInfo for the text just assigned. Without it,
            // lineCount could still describe the previous text.
            TmpText.ForceMeshUpdate();
            return TmpText.textInfo != null && TmpText.textInfo.lineCount <= 1;
        }

        private void SetDecorationActive(RectTransform target, bool isActive)
        {
            if (target == null)
            {
                return;
            }

            target.gameObject.SetActive(isActive);
        }

        /// <summary>
        /// 根据朝向切换当前气泡显示的箭头模型。
        /// </summary>
        private void ApplyExpandDirection(bool extendRight, bool placeBelow)
        {
            // Exactly one of the four arrows is active for each side/vertical combination.
            // Extending right uses the "Left" images. This mapping must stay in step with
            // ResolveArrowRectTransform.
            SetArrowActive(ImgArrowLeftBotom, !placeBelow && extendRight);
            SetArrowActive(ImgArrowRightBotom, !placeBelow && !extendRight);
            SetArrowActive(ImgArrowLeftTop, placeBelow && extendRight);
            SetArrowActive(ImgArrowRightTop, placeBelow && !extendRight);
        }

        private static void SetArrowActive(Image arrowImage, bool isActive)
        {
            if (arrowImage != null)
            {
                arrowImage.gameObject.SetActive(isActive);
            }
        }

        private RectTransform ResolveArrowRectTransform(bool extendRight, bool placeBelow)
        {
            Image arrowImage;
            if (placeBelow)
            {
                arrowImage = extendRight ? ImgArrowLeftTop : ImgArrowRightTop;
            }
            else
            {
                arrowImage = extendRight ? ImgArrowLeftBotom : ImgArrowRightBotom;
            }

            // A missing arrow image makes TryPlaceBubble return false, which hides the bubble.
            return arrowImage != null ? arrowImage.transform as RectTransform : null;
        }

        /// <summary>
        /// 统一控制气泡显示与隐藏，避免控制器自身隐藏导致系统层无法更新。
        /// </summary>
        private void SetVisualActive(bool isActive)
        {
            if (mVisualRoot != null)
            {
                mVisualRoot.gameObject.SetActive(isActive);
            }
        }
    }
}
