/*
 * Drives a panel's title-bar controls (minimize, maximize, restore, close) and lays out optional
 * help and sidebar buttons. Clicks go to the native window when this widget lives in one,
 * otherwise to an ITopRightWidgetHost panel, otherwise straight to the controlled panel. Bind ties
 * the widget to a panel and the shared MainPanelWindowFrameModel through a
 * SharedWindowFrameBinder, which calls RefreshState back. Inside a native window or editor
 * preview, LateUpdate rescales the buttons to fixed dip sizes and polls the native maximized flag.
 */
using System;
using QFramework;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TDPet
{
    public class TopRightWidget : MonoBehaviour
    {
        // ---------------- 窗口控制按钮 ----------------
        [Header("窗口控制按钮")]
        public Button BtnMini;
        public Button BtnWindow;
        public Button BtnMax;
        public Button BtnClose;

        private UIPanel mControlledPanel;
        private UIPanel mHostPanel;
        private RectTransform mScaleTarget;
        private MainPanelWindowFrameModel mFrameModel;
        private bool mButtonEventsBound;
        private SharedWindowFrameBinder mWindowFrameBinder;
        /// <summary>
        /// Last native maximized flag seen by LateUpdate. RefreshState runs only when the flag
        /// differs from this value.
        /// </summary>
        private bool mLastNativeMaximized;

        public RectTransform WindowFrame => mScaleTarget;
        /// <summary>
        /// Inside a native window this reads the transport's flag. Otherwise it reads the shared
        /// frame model, and is false when the widget is unbound.
        /// </summary>
        public bool IsMaximized => NativeUIKitWindow.Contains(this)
            ? NativeUIKitWindow.Current.Transport.IsMaximized
            : mFrameModel != null && mFrameModel.IsMaximized;

        private Button mHelpButton;
        private Button mSidebarButton;

        public void BindSidebarButton(Button button)
        {
            mSidebarButton = button;
        }

        public void BindHelpButton(Button button)
        {
            mHelpButton = button;
            if (button != null)
            {
                // The button is reparented without keeping its world position so it lays out in
                // this widget's space.
                button.transform.SetParent(transform, false);
            }

            // Resetting the cached unit makes the next RefreshControlGeometry reapply geometry,
            // including the newly added help button.
            mControlUnit = -1f;
        }

        private void LateUpdate()
        {
            RefreshControlGeometry();
            RefreshSidebarGeometry();
            // The maximized state is polled only inside a native window, since the native side can
            // change it without going through these buttons.
            if (!NativeUIKitWindow.Contains(this) || mLastNativeMaximized == IsMaximized) return;
            mLastNativeMaximized = IsMaximized;
            RefreshState();
        }

        /// <summary>
        /// Places the sidebar button left of the control row, measured from this widget's top-right
        /// corner in screen pixels. The offset is (8 + 4×36 + 16, 20) = (168, 20) dip, so it clears
        /// four 36-dip slots plus a 16-dip gap. Example: at 2 px per dip the center sits 336 px
        /// left of and 40 px below the corner.
        /// </summary>
        private void RefreshSidebarGeometry()
        {
            if (mSidebarButton == null || !mSidebarButton.gameObject.activeInHierarchy
                || !NativeUIKitWindow.Contains(this) && !WindowFrameLayoutUtility.IsEditorWindowPreview)
            {
                return;
            }

            var canvas = GetComponentInParent<UnityEngine.Canvas>();
            var camera = canvas != null ? canvas.worldCamera : null;
            var sidebar = (RectTransform)mSidebarButton.transform;
            var parent = sidebar.parent as RectTransform;
            if (parent == null) return;

            var pixelsPerDip = NativeUIInput.For(this).pixelsPerDip;
            const float DesignButtonSize = 36f;
            const float DesignControlGap = 16f;
            var rightTop = RectTransformUtility.WorldToScreenPoint(camera, ((RectTransform)transform).TransformPoint(((RectTransform)transform).rect.max));
            var desiredSidebarCenterScreen = rightTop - new Vector2(8f + 4 * DesignButtonSize + DesignControlGap, 20f) * pixelsPerDip;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, desiredSidebarCenterScreen, camera, out var sidebarCenter)) return;

            // The button is anchored at the parent's pivot so that anchoredPosition matches the
            // local point from ScreenPointToLocalPointInRectangle.
            sidebar.anchorMin = sidebar.anchorMax = parent.pivot;
            sidebar.pivot = new Vector2(0.5f, 0.5f);
            sidebar.anchoredPosition = sidebarCenter;
            var parentScreenWidth = Vector2.Distance(RectTransformUtility.WorldToScreenPoint(camera, parent.position), RectTransformUtility.WorldToScreenPoint(camera, parent.TransformPoint(Vector3.right)));
            if (parentScreenWidth <= 0f) return;
            var targetScreenWidth = 32f * pixelsPerDip;
            // The scale is chosen so the sidebar's width, times the parent's screen pixels per
            // unit, comes out to 32 dip. The icon then gets 14/32 of the sidebar's local width,
            // matching the control buttons' ratio.
            var sidebarScale = targetScreenWidth / Mathf.Max(0.001f, sidebar.rect.width * parentScreenWidth);
            sidebar.localScale = Vector3.one * sidebarScale;
            ApplyIconGeometry(mSidebarButton, sidebar.rect.width * 14f / 32f);
        }

        private float mControlUnit = -1f;

        private void RefreshControlGeometry()
        {
            if (!NativeUIKitWindow.Contains(this) && !WindowFrameLayoutUtility.IsEditorWindowPreview) return;
            var canvas = GetComponentInParent<UnityEngine.Canvas>();
            var camera = canvas != null ? canvas.worldCamera : null;
            var center = RectTransformUtility.WorldToScreenPoint(camera, transform.position);
            var xScreen = Vector2.Distance(center, RectTransformUtility.WorldToScreenPoint(camera, transform.TransformPoint(Vector3.right)));
            if (xScreen <= 0f) return;
            // Local units per dip at this transform: pixelsPerDip divided by the screen pixels one
            // local unit covers. Example: 2 px per dip and 4 px per unit give 0.5.
            var unit = NativeUIInput.For(this).pixelsPerDip / xScreen;
            // Geometry is reapplied only when the unit changes.
            if (Mathf.Approximately(unit, mControlUnit)) return;
            mControlUnit = unit;
            ApplyControlGeometry(BtnClose, 0, unit);
            ApplyControlGeometry(BtnMax, 1, unit);
            // Max and Window share slot 1, since RefreshState shows only one of them at a time.
            ApplyControlGeometry(BtnWindow, 1, unit);
            ApplyControlGeometry(BtnMini, 2, unit);
            ApplyControlGeometry(mHelpButton, 3, unit);
        }

        private static void ApplyControlGeometry(Button button, int index, float unit)
        {
            if (button == null) return;
            var rect = (RectTransform)button.transform;
            // Each button is a 32-dip square pinned to the top-right corner, with slots 36 dip
            // apart and a 4-dip gap between them. Example: index 2 sits 8 + 72 = 80 dip from the
            // right edge, 4 dip down.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(1f, 1f);
            rect.sizeDelta = Vector2.one * (32f * unit);
            rect.anchoredPosition = new Vector2(-(8f + 36f * index) * unit, -4f * unit);
            ApplyIconGeometry(button, 14f * unit);
        }

        private static void ApplyIconGeometry(Button button, float size)
        {
            // Includes inactive children. The button's own graphic is skipped, so its hit area
            // stays intact.
            foreach (var graphic in button.GetComponentsInChildren<Graphic>(true))
            {
                if (graphic.gameObject == button.gameObject) continue;
                // Icons stop receiving raycasts, so clicks land on the button itself.
                graphic.raycastTarget = false;
                var rect = graphic.rectTransform;
                rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
                rect.anchoredPosition = Vector2.zero;
                var maxSide = Mathf.Max(rect.rect.width, rect.rect.height);
                // Scales uniformly so the longer side equals size, keeping the aspect ratio.
                // Example: 28×14 with size 14 becomes 14×7. Zero-size graphics are left alone.
                if (maxSide > 0f) rect.sizeDelta = rect.rect.size * (size / maxSide);
            }
        }

        private void Awake()
        {
            ResolveButtonsIfNeeded();
            // The mButtonEventsBound flag keeps listeners from being added twice.
            BindButtonEvents();
        }

        private void OnEnable()
        {
            ApplyWindowState();
        }

        private void Start()
        {
            // Start auto-binds to the enclosing panel only if Bind was not already called.
            BindToParentPanelIfNeeded();
        }

        /// <summary>
        /// In the editor, Reset and OnValidate fill any unassigned button fields from same-named
        /// children.
        /// </summary>
        private void Reset()
        {
            ResolveButtonsIfNeeded();
        }

        private void OnValidate()
        {
            ResolveButtonsIfNeeded();
        }

        private void OnDestroy()
        {
            UnbindButtonEvents();
            ReleaseBinding();
        }

        public void Bind(UIPanel controlledPanel, RectTransform scaleTarget = null, UIPanel hostPanel = null)
        {
            // Any previous binder is released first, so only one binder drives the buttons.
            ReleaseBinding();
            mControlledPanel = controlledPanel;
            mHostPanel = hostPanel;
            // Without an explicit target, the frame to scale is the ancestor that is a direct
            // child of the controlled panel.
            mScaleTarget = scaleTarget != null ? scaleTarget : ResolveScaleTarget(controlledPanel);
            mFrameModel = GetSharedWindowFrameModel();
            WindowFrameLayoutUtility.InitializeSharedFrame(mFrameModel, mScaleTarget);
            // The binder calls RefreshState back, so button visibility follows changes to the
            // shared frame model.
            mWindowFrameBinder = new SharedWindowFrameBinder(mFrameModel, mScaleTarget, null, null, RefreshState);
            mWindowFrameBinder.Apply();
        }

        public void Unbind(UIPanel controlledPanel = null)
        {
            // A call naming a different panel is ignored. Passing null unbinds unconditionally.
            if (controlledPanel != null && mControlledPanel != controlledPanel) return;
            ReleaseBinding();
            RefreshState();
        }

        public void ApplyWindowState()
        {
            // When no frame is bound, only the button states are refreshed.
            if (mScaleTarget == null)
            {
                RefreshState();
                return;
            }

            mWindowFrameBinder?.Apply();
        }

        public void RefreshState()
        {
            bool hasPanel = mControlledPanel != null;
            // With no panel, all four buttons are disabled and Max stays shown, because
            // isMaximized is then false.
            bool isMaximized = hasPanel && IsMaximized;

            SetButtonInteractable(BtnMini,   hasPanel);
            SetButtonInteractable(BtnWindow, hasPanel);
            SetButtonInteractable(BtnMax,    hasPanel);
            SetButtonInteractable(BtnClose,  hasPanel);

            // 最大化 ⇄ 窗口模式 互斥显示
            SetButtonVisible(BtnMax,    !isMaximized);
            SetButtonVisible(BtnWindow,  isMaximized);
        }

        private void BindButtonEvents()
        {
            if (mButtonEventsBound) return;
            BtnMini ?.onClick.AddListener(OnMiniClicked);
            BtnWindow ?.onClick.AddListener(OnWindowClicked);
            BtnMax   ?.onClick.AddListener(OnMaxClicked);
            BtnClose ?.onClick.AddListener(OnCloseClicked);
            mButtonEventsBound = true;
        }

        private void UnbindButtonEvents()
        {
            if (!mButtonEventsBound) return;
            BtnMini ?.onClick.RemoveListener(OnMiniClicked);
            BtnWindow ?.onClick.RemoveListener(OnWindowClicked);
            BtnMax   ?.onClick.RemoveListener(OnMaxClicked);
            BtnClose ?.onClick.RemoveListener(OnCloseClicked);
            mButtonEventsBound = false;
        }

        // ---------------- 点击处理 ----------------

        private void OnMiniClicked()
        {
            // Precedence is native window first, then a host panel, then hiding the controlled
            // panel directly.
            if (NativeUIKitWindow.Contains(this))
            {
                NativeUIKitWindow.Current.Minimize();
                return;
            }

            if (TryGetWindowHost(out var windowHost))
            {
                windowHost.MinimizeWidgetPanel(mControlledPanel);
                return;
            }

            if (mControlledPanel != null)
            {
                mControlledPanel.Hide();
            }
        }

        private void OnWindowClicked()
        {
            SetMaximized(false);
        }

        private void OnMaxClicked()
        {
            SetMaximized(true);
        }

        private void OnCloseClicked()
        {
            // Closing has no native-window branch. It goes to a host if one exists, otherwise
            // UIKit closes the panel.
            if (TryGetWindowHost(out var windowHost))
            {
                windowHost.CloseWidgetPanel(mControlledPanel);
                return;
            }

            if (mControlledPanel != null)
            {
                UIKit.ClosePanel(mControlledPanel);
            }
        }

        // ---------------- 内部辅助 ----------------

        private void BindToParentPanelIfNeeded()
        {
            if (mControlledPanel != null) return;

            // 默认：找到挂载自己的 UIPanel 并完成绑定
            UIPanel parentPanel = GetComponentInParent<UIPanel>(true);
            if (parentPanel != null)
            {
                Bind(parentPanel);
                return;
            }

            RefreshState();
        }

        private bool TryGetWindowHost(out ITopRightWidgetHost host)
        {
            // The host panel is preferred over the controlled panel when both implement the host
            // interface.
            host = mHostPanel as ITopRightWidgetHost;
            if (host != null)
            {
                return true;
            }

            host = mControlledPanel as ITopRightWidgetHost;
            return host != null;
        }

        private void ReleaseBinding()
        {
            // The binder is unbound before the references it uses are cleared.
            mWindowFrameBinder?.Unbind();
            mWindowFrameBinder = null;
            mScaleTarget = null;
            mFrameModel = null;
            mControlledPanel = null;
            mHostPanel = null;
        }

        public void SetMaximized(bool isMaximized)
        {
            if (NativeUIKitWindow.Contains(this))
            {
                NativeUIKitWindow.Current.SetMaximized(isMaximized);
                return;
            }

            // Without a native window or a binder, this does nothing.
            mWindowFrameBinder?.SetMaximized(isMaximized);
        }

        private static MainPanelWindowFrameModel GetSharedWindowFrameModel()
        {
            return GameApp.Interface.GetModel<MainPanelWindowFrameModel>();
        }

        private RectTransform ResolveScaleTarget(UIPanel controlledPanel)
        {
            if (controlledPanel == null) return null;

            // Walks up from this widget's parent until it reaches a transform whose parent is the
            // panel. If none is found, or that transform is not a RectTransform, it falls back to
            // the panel's own transform.
            var current = transform.parent;
            while (current != null && current.parent != controlledPanel.transform)
            {
                current = current.parent;
            }

            return current as RectTransform ?? controlledPanel.transform as RectTransform;
        }

        private void ResolveButtonsIfNeeded()
        {
            BtnMini   = ResolveButton(BtnMini,   "BtnMini");
            BtnWindow = ResolveButton(BtnWindow, "BtnWindow");
            BtnMax    = ResolveButton(BtnMax,    "BtnMax");
            BtnClose  = ResolveButton(BtnClose,  "BtnClose");
        }

        private Button ResolveButton(Button currentButton, string childName)
        {
            // An assigned reference wins. Otherwise a child found by name is used, and the result
            // is null if that child has no Button.
            if (currentButton != null) return currentButton;

            var child = transform.Find(childName);
            return child != null ? child.GetComponent<Button>() : null;
        }

        private static void SetButtonInteractable(Button button, bool interactable)
        {
            if (button != null)
                button.interactable = interactable;
        }

        private static void SetButtonVisible(Button button, bool visible)
        {
            // Visibility is set by activating or deactivating the button's GameObject.
            if (button != null)
                button.gameObject.SetActive(visible);
        }
    }
}
