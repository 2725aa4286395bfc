/*
 * Keeps a RectTransform window frame in step with a shared MainPanelWindowFrameModel.
 * SharedWindowFrameBinder listens to the model's Changed event and to Canvas.willRenderCanvases.
 * Each Apply pushes the model's layout and background onto the frame and rebinds the drag handler,
 * whose DragEnded writes the dragged layout back into the model. WindowFrameLayoutUtility holds
 * the static steps: a frame inside a native window is stretched to its parent, any other frame is
 * sized from the model's normal or maximized state, and the background either covers the frame or
 * returns to a cached layout. Unbind drops both subscriptions.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A binder stays subscribed until Unbind runs, or until Apply or the render callback finds the
/// frame destroyed and unbinds it.
/// </summary>
public sealed class SharedWindowFrameBinder
{
    private readonly MainPanelWindowFrameModel mFrameModel;
    private readonly RectTransform mFrameRoot;
    private readonly Image mBackgroundImage;
    private readonly WindowFrameBackgroundState mBackgroundState;
    private UIDragHandler mDragHandler;
    private readonly System.Action mOnApplied;
    /// <summary>
    /// Holds the last frame size RefreshNativeLayout acted on. It starts at zero, so the first
    /// non-zero size recomputes the background.
    /// </summary>
    private Vector2 mLastNativeSize;

    public SharedWindowFrameBinder(
        MainPanelWindowFrameModel frameModel,
        RectTransform frameRoot,
        Image backgroundImage = null,
        WindowFrameBackgroundState backgroundState = null,
        System.Action onApplied = null)
    {
        mFrameModel = frameModel;
        if (frameRoot != null)
        {
            // Typography is applied once here, not on each Apply.
            UiDesignMetrics.ApplyTypography(frameRoot);
        }

        mFrameRoot = frameRoot;
        mBackgroundImage = backgroundImage;
        mBackgroundState = backgroundState;
        mOnApplied = onApplied;

        if (mFrameModel != null)
        {
            // The constructor does not call Apply, so the frame keeps its current layout until the
            // model changes or the caller calls Apply.
            mFrameModel.Changed += Apply;
        }

        // This static event keeps the binder alive and called every render until Unbind removes
        // it.
        Canvas.willRenderCanvases += RefreshNativeLayout;
    }

    public void Apply()
    {
        if (mFrameRoot == null)
        {
            Unbind();
            return;
        }

        WindowFrameLayoutUtility.ApplySharedFrame(mFrameModel, mFrameRoot);
        WindowFrameLayoutUtility.ApplySharedFrameBackground(mFrameModel, mFrameRoot, mBackgroundImage, mBackgroundState);
        // The drag handler is rebound after layout so its lock matches the maximized state just
        // applied.
        BindDragSync();
        mOnApplied?.Invoke();
    }

    public void SetMaximized(bool isMaximized)
    {
        WindowFrameLayoutUtility.SetSharedMaximizedState(mFrameModel, mFrameRoot, isMaximized);
    }

    public void ToggleMaximized()
    {
        // With no model this requests maximize, but SetSharedMaximizedState then returns without
        // doing anything.
        SetMaximized(mFrameModel == null || !mFrameModel.IsMaximized);
    }

    public void RefreshMaximizeIcons(Image normalIcon, Image maximizedIcon)
    {
        WindowFrameLayoutUtility.RefreshMaximizeIcons(normalIcon, maximizedIcon, mFrameModel != null && mFrameModel.IsMaximized);
    }

    public void Unbind()
    {
        if (mFrameModel != null)
        {
            mFrameModel.Changed -= Apply;
        }

        Canvas.willRenderCanvases -= RefreshNativeLayout;
        UnbindDragSync();
    }

    private void RefreshNativeLayout()
    {
        if (mFrameRoot == null)
        {
            Unbind();
            return;
        }

        // Only frames inside a native window track size on every render; floating frames update
        // their background through Apply alone.
        if (!NativeUIKitWindow.Contains(mFrameRoot) && !WindowFrameLayoutUtility.IsEditorWindowPreview)
        {
            return;
        }

        if (WindowFrameLayoutUtility.IsEditorWindowPreview)
        {
            WindowFrameLayoutUtility.ApplySharedFrame(mFrameModel, mFrameRoot);
        }

        // For example, resizing a native window from 800x600 to 1024x768 recomputes the background
        // once, and later renders at the same size skip it.
        Vector2 size = mFrameRoot.rect.size;
        if (size == mLastNativeSize)
        {
            return;
        }

        mLastNativeSize = size;
        WindowFrameLayoutUtility.ApplySharedFrameBackground(mFrameModel, mFrameRoot, mBackgroundImage, mBackgroundState);
    }

    private void UnbindDragSync()
    {
        if (mDragHandler == null)
        {
            return;
        }

        mDragHandler.DragEnded -= OnDragEnded;
        mDragHandler = null;
    }

    private void BindDragSync()
    {
        UnbindDragSync();
        mDragHandler = WindowFrameLayoutUtility.FindFrameDragHandler(mFrameRoot);
        if (mDragHandler == null)
        {
            return;
        }

        // Native-window frames move the OS window, so they are never locked. Other frames are
        // locked while maximized.
        mDragHandler.MovesNativeWindow = NativeUIKitWindow.Contains(mFrameRoot);
        mDragHandler.Locked = !mDragHandler.MovesNativeWindow && mFrameModel != null && mFrameModel.IsMaximized;
        mDragHandler.DragEnded += OnDragEnded;
    }

    private void OnDragEnded(RectTransform frameRoot)
    {
        // The maximized flag lets CaptureSharedFrame keep the stored normal layout instead of
        // saving the full-parent one.
        WindowFrameLayoutUtility.CaptureSharedFrame(
            mFrameModel,
            frameRoot,
            mFrameModel != null && mFrameModel.IsMaximized);
    }
}

public static class WindowFrameLayoutUtility
{
    /// <summary>
    /// This is a constant false, so every branch guarded by it takes the non-preview path.
    /// </summary>
    public static bool IsEditorWindowPreview => false;

    /// <summary>
    /// The first child is the content root. The result is null when there are no children or that
    /// child is not a RectTransform.
    /// </summary>
    public static RectTransform GetPanelContentRoot(Transform panelTransform)
    {
        if (panelTransform == null || panelTransform.childCount <= 0)
        {
            return null;
        }

        return panelTransform.GetChild(0) as RectTransform;
    }

    public static void InitializeSharedFrame(MainPanelWindowFrameModel frameModel, RectTransform frameRoot)
    {
        // Defaults are written only when the model has no state yet, so existing state is never
        // overwritten.
        if (frameModel == null || frameModel.HasState || frameRoot == null)
        {
            return;
        }

        frameModel.InitializeDefault();
    }

    public static void ApplySharedFrame(MainPanelWindowFrameModel frameModel, RectTransform frameRoot)
    {
        if (frameRoot == null)
        {
            return;
        }

        // A native-window frame fills its parent with zero offsets and ignores the model. Its drag
        // lock is set to the preview flag.
        if (NativeUIKitWindow.Contains(frameRoot) || IsEditorWindowPreview)
        {
            frameRoot.anchorMin = Vector2.zero;
            frameRoot.anchorMax = Vector2.one;
            frameRoot.localScale = Vector3.one;
            frameRoot.offsetMin = frameRoot.offsetMax = Vector2.zero;
            SetFrameDragLocked(frameRoot, IsEditorWindowPreview);
            return;
        }

        if (frameModel == null || !frameModel.HasState || frameRoot == null)
        {
            return;
        }

        if (frameModel.IsMaximized)
        {
            TryApplyMaximizedFrame(frameRoot);
            return;
        }

        // A normal frame is centred and takes the model's scale, size and position.
        ApplyFrameLayout(
            frameRoot,
            frameModel.NormalScale,
            ResolveNormalSize(frameModel),
            frameModel.NormalAnchoredPos);
    }

    public static void CaptureSharedFrame(MainPanelWindowFrameModel frameModel, RectTransform frameRoot, bool isMaximized)
    {
        if (IsEditorWindowPreview)
        {
            return;
        }

        if (frameModel == null || frameRoot == null)
        {
            return;
        }

        // The live transform values start out as the normal state to save.
        Vector3 normalScale = frameRoot.localScale;
        Vector2 normalSize = frameRoot.rect.size;
        Vector2 sizeDelta = frameRoot.sizeDelta;
        Vector2 anchoredPos = frameRoot.anchoredPosition;

        // While maximized the live frame fills its parent, so the normal values come from the
        // model instead. The first three UpdateState arguments always stay the live ones.
        if (isMaximized && frameModel.HasState)
        {
            normalScale = frameModel.NormalScale;
            normalSize = ResolveNormalSize(frameModel);
            sizeDelta = frameModel.NormalSizeDelta;
            anchoredPos = frameModel.NormalAnchoredPos;
        }

        frameModel.UpdateState(
            frameRoot.localScale,
            frameRoot.rect.size,
            frameRoot.anchoredPosition,
            normalScale,
            normalSize,
            sizeDelta,
            anchoredPos,
            isMaximized);
    }

    public static void SetSharedMaximizedState(MainPanelWindowFrameModel frameModel, RectTransform frameRoot, bool isMaximized)
    {
        if (IsEditorWindowPreview)
        {
            ApplySharedFrame(frameModel, frameRoot);
            return;
        }

        if (frameModel == null || frameRoot == null)
        {
            return;
        }

        // A stored model layout takes priority over the live frame. Restoring therefore returns to
        // the saved normal layout, and only a model with no state adopts the current frame as
        // normal.
        Vector3 normalScale = frameRoot.localScale;
        Vector2 normalSize = frameRoot.rect.size;
        Vector2 sizeDelta = frameRoot.sizeDelta;
        Vector2 anchoredPos = frameRoot.anchoredPosition;

        if (frameModel.HasState)
        {
            normalScale = frameModel.NormalScale;
            normalSize = ResolveNormalSize(frameModel);
            sizeDelta = frameModel.NormalSizeDelta;
            anchoredPos = frameModel.NormalAnchoredPos;
        }

        if (isMaximized)
        {
            // With no parent or a zero-sized parent nothing changes, and the model is left
            // untouched.
            if (!TryApplyMaximizedFrame(frameRoot))
            {
                return;
            }
        }
        else
        {
            ApplyFrameLayout(frameRoot, normalScale, normalSize, anchoredPos);
            // This is read back after layout because, with centred anchors, sizeDelta equals the
            // size just set.
            sizeDelta = frameRoot.sizeDelta;
        }

        SetFrameDragLocked(frameRoot, isMaximized);
        frameModel.UpdateState(
            frameRoot.localScale,
            frameRoot.rect.size,
            frameRoot.anchoredPosition,
            normalScale,
            normalSize,
            sizeDelta,
            anchoredPos,
            isMaximized);
    }

    public static void RefreshMaximizeIcons(Image normalIcon, Image maximizedIcon, bool isMaximized)
    {
        if (normalIcon != null)
        {
            normalIcon.gameObject.SetActive(!isMaximized);
        }

        if (maximizedIcon != null)
        {
            maximizedIcon.gameObject.SetActive(isMaximized);
        }
    }

    /// <summary>
    /// A handler on the frame itself wins. Otherwise the first descendant handler whose DragTarget
    /// is this frame is used, inactive ones included.
    /// </summary>
    public static UIDragHandler FindFrameDragHandler(RectTransform frameRoot)
    {
        if (frameRoot == null)
        {
            return null;
        }

        UIDragHandler handler = frameRoot.GetComponent<UIDragHandler>();
        if (handler != null)
        {
            return handler;
        }

        UIDragHandler[] handlers = frameRoot.GetComponentsInChildren<UIDragHandler>(true);
        for (int i = 0; i < handlers.Length; i++)
        {
            UIDragHandler candidate = handlers[i];
            if (candidate != null && candidate.DragTarget == frameRoot)
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Stretched anchors with zero sizeDelta and position make the frame exactly its parent's rect.
    /// It returns false while the parent has no area, for example before layout.
    /// </summary>
    private static bool TryApplyMaximizedFrame(RectTransform frameRoot)
    {
        RectTransform parent = frameRoot.parent as RectTransform;
        if (parent == null)
        {
            return false;
        }

        if (parent.rect.width <= 0f || parent.rect.height <= 0f)
        {
            return false;
        }

        frameRoot.anchorMin = Vector2.zero;
        frameRoot.anchorMax = Vector2.one;
        frameRoot.pivot = new Vector2(0.5f, 0.5f);
        frameRoot.localScale = Vector3.one;
        frameRoot.sizeDelta = Vector2.zero;
        frameRoot.anchoredPosition = Vector2.zero;
        return true;
    }

    private static void ApplyFrameLayout(RectTransform frameRoot, Vector3 scale, Vector2 size, Vector2 anchoredPosition)
    {
        // Centred anchors make sizeDelta equal the size and make anchoredPosition an offset from
        // the parent's centre.
        frameRoot.anchorMin = frameRoot.anchorMax = new Vector2(0.5f, 0.5f);
        frameRoot.pivot = new Vector2(0.5f, 0.5f);
        frameRoot.localScale = scale;
        frameRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size.x);
        frameRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size.y);
        frameRoot.anchoredPosition = anchoredPosition;
    }

    private static Vector2 ResolveNormalSize(MainPanelWindowFrameModel frameModel)
    {
        if (frameModel == null)
        {
            return Vector2.zero;
        }

        // A non-zero NormalSize is preferred; a zero one falls back to NormalSizeDelta.
        if (frameModel.NormalSize != Vector2.zero)
        {
            return frameModel.NormalSize;
        }

        return frameModel.NormalSizeDelta;
    }

    private static void SetFrameDragLocked(RectTransform frameRoot, bool locked)
    {
        UIDragHandler handler = FindFrameDragHandler(frameRoot);
        if (handler != null)
        {
            handler.MovesNativeWindow = NativeUIKitWindow.Contains(frameRoot);
            handler.Locked = locked;
        }
    }

    /// <summary>
    /// This must run before ApplySharedFrameBackground has any effect, because HasNormalLayout
    /// gates it.
    /// </summary>
    public static void CacheBackgroundNormalLayout(Image backgroundImage, WindowFrameBackgroundState backgroundState)
    {
        if (backgroundImage == null || backgroundState == null)
        {
            return;
        }

        RectTransform rect = backgroundImage.rectTransform;
        backgroundState.HasNormalLayout = true;
        backgroundState.NormalScale = rect.localScale;
        backgroundState.NormalSizeDelta = rect.sizeDelta;
        backgroundState.NormalAnchoredPos = rect.anchoredPosition;
    }

    public static void ApplySharedFrameBackground(
        MainPanelWindowFrameModel frameModel,
        RectTransform frameRoot,
        Image backgroundImage,
        WindowFrameBackgroundState backgroundState)
    {
        if (backgroundImage == null || backgroundState == null || !backgroundState.HasNormalLayout)
        {
            return;
        }

        RectTransform backgroundRect = backgroundImage.rectTransform;
        // The background goes full-screen for native windows, preview, or a maximized frame that
        // has model state.
        bool useFullscreenBackground = NativeUIKitWindow.Contains(frameRoot) ||
                                       IsEditorWindowPreview ||
                                       (frameModel != null && frameModel.HasState && frameRoot != null && frameModel.IsMaximized);
        if (!useFullscreenBackground)
        {
            RestoreBackgroundNormalLayout(backgroundRect, backgroundState);
            return;
        }

        float targetWidth = frameRoot.rect.width;
        float targetHeight = frameRoot.rect.height;
        // The clamp to at least 1 keeps a zero-sized cached layout from dividing by zero below.
        float normalWidth = Mathf.Max(
            1f,
            backgroundState.NormalSizeDelta.x * Mathf.Abs(backgroundState.NormalScale.x));
        float normalHeight = Mathf.Max(
            1f,
            backgroundState.NormalSizeDelta.y * Mathf.Abs(backgroundState.NormalScale.y));
        // The larger ratio makes the background cover both axes. For example, a 400x300 background
        // at scale 1 on a 1200x600 frame gets max(3, 2) = 3 and becomes 1200x900, overflowing
        // vertically.
        float coverScale = Mathf.Max(targetWidth / normalWidth, targetHeight / normalHeight);

        // Only the scale grows; sizeDelta stays cached, z scale is kept, and the background is
        // centred.
        backgroundRect.sizeDelta = backgroundState.NormalSizeDelta;
        backgroundRect.localScale = new Vector3(
            backgroundState.NormalScale.x * coverScale,
            backgroundState.NormalScale.y * coverScale,
            backgroundState.NormalScale.z);
        backgroundRect.anchoredPosition = Vector2.zero;
    }

    private static void RestoreBackgroundNormalLayout(RectTransform backgroundRect, WindowFrameBackgroundState backgroundState)
    {
        if (backgroundRect == null || backgroundState == null || !backgroundState.HasNormalLayout)
        {
            return;
        }

        backgroundRect.localScale = backgroundState.NormalScale;
        backgroundRect.sizeDelta = backgroundState.NormalSizeDelta;
        backgroundRect.anchoredPosition = backgroundState.NormalAnchoredPos;
    }
}
