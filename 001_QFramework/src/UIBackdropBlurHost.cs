/*
 * Gives a popup panel a backdrop made from a blurred capture of the screen behind it, with a dim
 * overlay drawn over the blur, or the dim overlay alone when no blurred texture comes back. Bind
 * and Configure store the graphics to use; unless the prefab supplies its own frame, they also
 * find, create or repair the frame container, the blur image and the dim overlay. BeginBackdrop
 * starts a coroutine that waits one layout frame and then waits while another host holds the
 * static capture slot. It hides this panel's backdrop graphics and any excluded panels, asks
 * UIBackdropBlurPipeline for a blurred texture, shows the result and restores everything it hid.
 * StopBackdrop, also run from OnDisable, cancels this work, restores hidden state and releases the
 * texture.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using QFramework;

/// <summary>
/// 弹窗通用背景层。
///
/// Prefab 结构至少两层：
///   BackdropFrameRoot       固定对话框尺寸，背景层的布局容器
///     ├ ImgBlurBackdrop     RawImage，仅在模糊截图成功时激活
///     └ ImgDim              普通遮罩（无模糊包或截图失败时的兜底）
/// </summary>
[DisallowMultipleComponent]
public sealed class UIBackdropBlurHost : MonoBehaviour
{
    private const string FrameRootName = "BackdropFrameRoot";
    /// <summary>旧版 Prefab 用作固定尺寸的子物体名称。</summary>
    private const string LegacyFrameRootName = "MaskRoot";
    /// <summary>
    /// Written back to the dim overlay each time it is shown or restored, so a colour changed
    /// elsewhere does not persist.
    /// </summary>
    [SerializeField] private Color mDimColor = DefaultDimColor;
    [SerializeField] private RectTransform mFrameRoot;
    /// <summary>
    /// When true, the prefab hierarchy is left untouched, the whole panel is faded through
    /// mCaptureVisibility during capture, and capture starts on enable and again after a resize.
    /// mCaptureVisibility must then be assigned, because CoApplyBackdrop reads its alpha without a
    /// null check.
    /// </summary>
    [SerializeField] private bool mUseAuthoredFrame;
    [SerializeField] private CanvasGroup mCaptureVisibility;
    /// <summary>
    /// Alpha saved before fading the panel to zero; mCapturing records that it still has to be
    /// written back, so the restore happens only once.
    /// </summary>
    private float mCaptureAlpha;
    private bool mCapturing;
    private bool mBackdropRequested;
    /// <summary>
    /// Screen size at the last capture, latest size seen, and the unscaled time the seen size last
    /// moved by more than one pixel; LateUpdate compares these to decide when to recapture.
    /// </summary>
    private Vector2 mCapturedSize;
    private Vector2 mObservedSize;
    private float mSizeChangedAt;
    /// <summary>
    /// The host whose capture is in progress; other hosts wait in their coroutine until it is
    /// cleared, so only one capture runs at a time.
    /// </summary>
    private static UIBackdropBlurHost sCaptureOwner;
    [SerializeField] private RawImage mBlurBackdrop;
    [SerializeField] private Graphic mDimOverlay;

    private static readonly Color DefaultDimColor = new Color(0f, 0f, 0f, 0.28f);
    /// <summary>模糊截图时须暂时关掉的装饰图。</summary>
    private readonly List<Graphic> mHideWhileCapture = new List<Graphic>();
    /// <summary>不参与截图的面板及其原 alpha。捕获时临时隐藏，关闭时恢复。</summary>
    private readonly List<CaptureExcludedVisualState> mCaptureExcludedVisualStates = new List<CaptureExcludedVisualState>();

    private struct CaptureExcludedVisualState
    {
        public CanvasGroup CanvasGroup;
        public float Alpha;
    }

    private RectTransform mFollowTarget;
    /// <summary>
    /// The texture currently shown, held by this host until ReleaseBlur hands it back to the
    /// pipeline.
    /// </summary>
    private RenderTexture mBlurTexture;
    private Coroutine mCoroutine;

    /// <summary>是否正在截取并模糊背景。</summary>
    public bool IsPreparingBackdrop => mCoroutine != null;

    /// <summary>在弹窗 Prefab 的根节点上查找背景层并配置（旧 Prefab 没有背景层会自动补一套）。</summary>
    public static UIBackdropBlurHost Bind(GameObject panelRoot, Graphic dimOverlay, RawImage blurBackdrop,
        params Graphic[] hideWhileCapture)
    {
        // An existing component is reused, so binding the same panel again reconfigures it instead
        // of adding a second host.
        UIBackdropBlurHost host = panelRoot.GetComponent<UIBackdropBlurHost>();
        if (host == null) host = panelRoot.AddComponent<UIBackdropBlurHost>();
        host.Configure(dimOverlay, blurBackdrop);
        host.SetAdditionalChrome(hideWhileCapture);
        return host;
    }

    public void Configure(Graphic dimOverlay, RawImage blurBackdrop = null)
    {
        mDimOverlay = dimOverlay;
        mBlurBackdrop = blurBackdrop;
        EnsureHierarchy();
    }

    /// <summary>设置模糊截图前需要隐藏的装饰性 UI。</summary>
    public void SetAdditionalChrome(params Graphic[] graphics)
    {
        // Each call replaces the whole list; a null array leaves it empty and null entries are
        // dropped.
        mHideWhileCapture.Clear();
        if (graphics == null) return;
        for (int i = 0; i < graphics.Length; i++)
        {
            if (graphics[i] != null) mHideWhileCapture.Add(graphics[i]);
        }
    }

    /// <summary>面板开启后调用：暂时关闭本面板背景，截取现场后把模糊图铺到屏幕背景，再恢复。</summary>
    public void BeginBackdrop()
    {
        // Stopping first cancels a running capture and releases the previous texture, so repeated
        // calls start over cleanly.
        StopBackdrop();
        mBackdropRequested = true;
        EnsureHierarchy();
        ResolveFrameLayout();
        mCoroutine = StartCoroutine(CoApplyBackdrop());
    }

    public void StopBackdrop()
    {
        mBackdropRequested = false;
        if (mCoroutine != null)
        {
            StopCoroutine(mCoroutine);
            mCoroutine = null;
        }
        RestoreCaptureVisualState();
        if (sCaptureOwner == this)
        {
            UIBackdropBlurPipeline.CancelCapture();
            sCaptureOwner = null;
        }
        ReleaseBlur();
    }
    private void OnEnable()
    {
        if (mUseAuthoredFrame) BeginBackdrop();
    }

    private void LateUpdate()
    {
        // Only authored frames are watched, only while a backdrop is wanted, and never during a
        // capture, because the capture itself fades the panel.
        if (!mUseAuthoredFrame || !mBackdropRequested || mCoroutine != null) return;
        Vector2 current = GetScreenSize();
        // Example: the frame goes from 800x600 to 1024x768, so the timestamp resets; once 0.15 s
        // pass with no further change and the size still differs from the captured one, capture
        // runs again. Continuous resizing keeps resetting the timer.
        if (Vector2.Distance(current, mObservedSize) > 1f)
        {
            mObservedSize = current;
            mSizeChangedAt = Time.unscaledTime;
        }
        // 尺寸变化并稳定一段时间后重新截取。
        if (Vector2.Distance(current, mCapturedSize) > 1f && Time.unscaledTime - mSizeChangedAt > 0.15f)
            BeginBackdrop();
    }

    private Vector2 GetScreenSize()
    {
        // World corners run bottom-left, top-left, top-right, bottom-right, so corner 2 minus
        // corner 0 is the frame's width and height in screen pixels. A null camera is used when
        // the canvas has no world camera. Requires mFrameRoot to be set.
        Vector3[] corners = new Vector3[4];
        mFrameRoot.GetWorldCorners(corners);
        Canvas canvas = GetComponentInParent<Canvas>();
        Camera cam = canvas != null ? canvas.worldCamera : null;
        return RectTransformUtility.WorldToScreenPoint(cam, corners[2]) -
               RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
    }

    private void Update()
    {
        // In self-built mode the frame is re-synced to the live layout every frame.
        if (mUseAuthoredFrame || mFrameRoot == null) return;
        UIBackdropBlurPipeline.TrySyncFrameToLiveLayout(mFrameRoot, out mFollowTarget);
    }

    private void OnDisable()
    {
        StopBackdrop();
    }

    private IEnumerator CoApplyBackdrop()
    {
        // 让布局先落一帧，否则 mBlurBackdrop.rectTransform 可能尚未就位。
        yield return null;
        while (sCaptureOwner != null && sCaptureOwner != this) yield return null;
        sCaptureOwner = this;
        // Recording both sizes here keeps LateUpdate from treating the new capture as a pending
        // resize.
        mCapturedSize = mObservedSize = GetScreenSize();
        if (mUseAuthoredFrame)
        {
            mCaptureAlpha = mCaptureVisibility.alpha;
            mCapturing = true;
            mCaptureVisibility.alpha = 0f;
        }

        if (!mUseAuthoredFrame && mDimOverlay != null)
            mDimOverlay.enabled = false; // 避免截图把遮罩糊进去

        if (mBlurBackdrop != null)
            mBlurBackdrop.enabled = false; // 先关浮层，别把自己也截进去

        SetCaptureExcludedOverlaysVisible(false);
        SetDialogChromeVisible(false);

        RenderTexture blurTexture = null;
        // Without a frame or a blur image no capture is requested, blurTexture stays null and the
        // dim-only path is taken.
        if (mFrameRoot != null && mBlurBackdrop != null)
            yield return UIBackdropBlurPipeline.CaptureAndBlur(mFrameRoot, t => blurTexture = t);

        // If the host is no longer active when the capture returns, the texture is released
        // instead of shown.
        if (!isActiveAndEnabled)
        {
            UIBackdropBlurPipeline.Release(blurTexture);
            RestoreCaptureVisualState();
            mCoroutine = null;
            yield break;
        }

        if (blurTexture != null)
        {
            ShowBlur(blurTexture);
        }
        else
        {
            ShowDimOnly();
        }

        // Runs after ShowBlur has set mBlurTexture, so the restore also re-enables the blur image.
        RestoreCaptureVisualState();
        if (sCaptureOwner == this) sCaptureOwner = null;
        mCoroutine = null;
    }

    /// <summary>
    /// Called both when a capture ends and from StopBackdrop. The dim overlay is always switched
    /// back on with mDimColor; the blur image is re-enabled only while a texture is held.
    /// </summary>
    private void RestoreCaptureVisualState()
    {
        if (mCapturing)
        {
            if (mCaptureVisibility != null) mCaptureVisibility.alpha = mCaptureAlpha;
            mCapturing = false;
        }
        SetCaptureExcludedOverlaysVisible(true);
        SetDialogChromeVisible(true);

        if (mDimOverlay != null)
        {
            mDimOverlay.enabled = true;
            mDimOverlay.color = mDimColor;
        }
        if (mBlurBackdrop != null && mBlurTexture != null)
            mBlurBackdrop.enabled = true;
    }

    private void ShowBlur(RenderTexture blurTexture)
    {
        // The host takes ownership of the texture; a white tint draws it unchanged, and the dim
        // overlay stays on top to darken it.
        mBlurTexture = blurTexture;
        mBlurBackdrop.texture = blurTexture;
        mBlurBackdrop.color = Color.white;
        mBlurBackdrop.enabled = true;
        mBlurBackdrop.gameObject.SetActive(true);

        if (mDimOverlay != null)
        {
            mDimOverlay.enabled = true;
            mDimOverlay.gameObject.SetActive(true);
            mDimOverlay.color = mDimColor;
        }
    }

    private void ShowDimOnly()
    {
        // The whole blur object is deactivated so no stale texture shows behind the dim overlay.
        if (mBlurBackdrop != null) mBlurBackdrop.gameObject.SetActive(false);
        if (mDimOverlay != null)
        {
            mDimOverlay.enabled = true; // 兜底：模糊失败时仍保留纯色遮罩
            mDimOverlay.gameObject.SetActive(true);
            mDimOverlay.color = mDimColor;
        }
    }

    private void SetDialogChromeVisible(bool visible)
    {
        for (int i = 0; i < mHideWhileCapture.Count; i++)
        {
            Graphic g = mHideWhileCapture[i];
            if (g != null) g.enabled = visible;
        }
    }

    private void SetCaptureExcludedOverlaysVisible(bool visible)
    {
        if (visible) RestoreCaptureExcludedOverlays();
        else HideCaptureExcludedOverlays();
    }

    private void HideCaptureExcludedOverlays()
    {
        // 避免上一场捕获在协程意外中断时残留的旧状态误伤本次快照。
        RestoreCaptureExcludedOverlays();

        // Only active UIPanels other than this one that implement IBackdropCaptureExcluded are
        // hidden.
        foreach (IPanel panel in UIKit.Table)
        {
            UIPanel uiPanel = panel as UIPanel;
            if (uiPanel == null || uiPanel.gameObject == gameObject || panel is not IBackdropCaptureExcluded) continue;

            GameObject panelObject = uiPanel.gameObject;
            if (panelObject == null || !panelObject.activeInHierarchy) continue;

            CanvasGroup canvasGroup = panelObject.GetComponent<CanvasGroup>();
            // A missing CanvasGroup is added and stays on the panel after restore, with its
            // default alpha of 1 saved and written back.
            if (canvasGroup == null) canvasGroup = panelObject.AddComponent<CanvasGroup>();
            mCaptureExcludedVisualStates.Add(new CaptureExcludedVisualState
            {
                CanvasGroup = canvasGroup,
                Alpha = canvasGroup.alpha
            });
            canvasGroup.alpha = 0f;
        }
    }

    private void RestoreCaptureExcludedOverlays()
    {
        // Groups destroyed since hiding are skipped; clearing afterwards makes a second call do
        // nothing.
        for (int i = 0; i < mCaptureExcludedVisualStates.Count; i++)
        {
            CaptureExcludedVisualState state = mCaptureExcludedVisualStates[i];
            if (state.CanvasGroup != null) state.CanvasGroup.alpha = state.Alpha;
        }
        mCaptureExcludedVisualStates.Clear();
    }

    private void ReleaseBlur()
    {
        // Clears the reference and deactivates the blur object so the next capture starts with no
        // image.
        UIBackdropBlurPipeline.Release(mBlurTexture);
        mBlurTexture = null;
        if (mBlurBackdrop != null)
        {
            mBlurBackdrop.texture = null;
            mBlurBackdrop.gameObject.SetActive(false);
        }
    }

    /// <summary>让 BackdropFrameRoot 跟随实际布局；同步失败时铺满父节点。</summary>
    private void ResolveFrameLayout()
    {
        if (mUseAuthoredFrame) return;
        // When the pipeline cannot sync the frame to a live layout, the frame fills its parent
        // instead.
        if (UIBackdropBlurPipeline.TrySyncFrameToLiveLayout(mFrameRoot, out mFollowTarget)) return;

        StretchFull(mFrameRoot);
        mFollowTarget = null;
    }

    // ── 层级自愈 ──

    /// <summary>自建层级不依赖 Prefab：没有容器就建，没有模糊层就补一张。</summary>
    private void EnsureHierarchy()
    {
        // Authored frames keep the prefab's own layout and are never reparented or created.
        if (mUseAuthoredFrame) return;
        EnsureFrameRoot();
        EnsureBlurBackdrop();

        // Prefab 里若误放在 BackdropFrameRoot 外部，仍拉进固定盒。
        if (mDimOverlay != null && mFrameRoot != null && mDimOverlay.rectTransform.parent != mFrameRoot)
        {
            mDimOverlay.rectTransform.SetParent(mFrameRoot, false);
            mDimOverlay.rectTransform.SetAsLastSibling();
        }

        // Blur and dim layers fill the frame container exactly.
        StretchFull(mBlurBackdrop != null ? mBlurBackdrop.rectTransform : null);
        StretchFull(mDimOverlay != null ? mDimOverlay.rectTransform : null);
    }

    private void EnsureFrameRoot()
    {
        // Lookup order is the serialized reference, the current child name, then the legacy name.
        // Otherwise a centred zero-size container is created as first sibling so it draws behind
        // panel content; ResolveFrameLayout gives it its size.
        if (mFrameRoot != null) return;

        Transform found = transform.Find(FrameRootName);
        if (found == null) found = transform.Find(LegacyFrameRootName);
        if (found != null)
        {
            mFrameRoot = found as RectTransform;
            return;
        }

        var go = new GameObject(FrameRootName, typeof(RectTransform));
        mFrameRoot = go.GetComponent<RectTransform>();
        mFrameRoot.SetParent(transform, false);
        mFrameRoot.SetAsFirstSibling();
        mFrameRoot.anchorMin = new Vector2(0.5f, 0.5f);
        mFrameRoot.anchorMax = new Vector2(0.5f, 0.5f);
        mFrameRoot.pivot = new Vector2(0.5f, 0.5f);
        mFrameRoot.sizeDelta = Vector2.zero;
    }

    private void EnsureBlurBackdrop()
    {
        // Falls back to the panel's own transform when no frame exists.
        Transform blurParent = mFrameRoot != null ? (Transform)mFrameRoot : transform;
        if (mBlurBackdrop == null)
        {
            Transform found = blurParent.Find("ImgBlurBackdrop");
            if (found != null) mBlurBackdrop = ResolveRawImage(found);
        }

        if (mBlurBackdrop != null)
        {
            PlaceBlurBackdrop(blurParent);
            return;
        }

        // A created blur image stays inactive until ShowBlur and ignores raycasts so it never
        // blocks input.
        var go = new GameObject("ImgBlurBackdrop", typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.SetParent(blurParent, false);
        rt.SetAsFirstSibling();
        mBlurBackdrop = go.GetComponent<RawImage>();
        mBlurBackdrop.raycastTarget = false;
        go.SetActive(false);
    }

    /// <summary>兼容把模糊层挂成 Image 的旧 Prefab：换成 RawImage，并保留原有颜色、射线与启用状态。</summary>
    private static RawImage ResolveRawImage(Transform node)
    {
        if (node == null) return null;
        RawImage raw = node.GetComponent<RawImage>();
        if (raw != null) return raw;

        Image img = node.GetComponent<Image>();
        if (img == null)
        {
            Miss.LogUtilits.LogError($"[UIBackdropBlur] {node.name} 缺少 RawImage 组件。");
            return null;
        }

        GameObject go = img.gameObject;
        bool wasEnabled = img.enabled;
        Color tint = img.color;
        bool raycast = img.raycastTarget;
        // A GameObject can hold only one Graphic, so the Image must be destroyed at once before a
        // RawImage can be added.
        DestroyImmediate(img);

        raw = go.GetComponent<RawImage>();
        if (raw == null) raw = go.AddComponent<RawImage>();
        if (raw == null)
        {
            Miss.LogUtilits.LogError($"[UIBackdropBlur] 无法把 {node.name} 上的 Image 换成 RawImage，请在 Prefab 里手动改组件。");
            return null;
        }

        raw.raycastTarget = raycast;
        raw.color = tint;
        raw.enabled = wasEnabled;
        return raw;
    }

    /// <summary>把模糊层挂到 blurParent 下并置于最底层，关闭射线检测。</summary>
    private void PlaceBlurBackdrop(Transform blurParent)
    {
        // Putting the blur first among its siblings keeps it under the dim overlay, which
        // EnsureHierarchy moves last.
        if (mBlurBackdrop == null || blurParent == null) return;
        RectTransform rt = mBlurBackdrop.rectTransform;
        if (rt.parent != blurParent) rt.SetParent(blurParent, false);
        rt.SetAsFirstSibling();
        mBlurBackdrop.raycastTarget = false;
    }

    /// <summary>
    /// Anchors span the parent, zero offsets remove margins, and scale is reset so the rect covers
    /// its parent exactly.
    /// </summary>
    private static void StretchFull(RectTransform rect)
    {
        if (rect == null) return;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        rect.localScale = Vector3.one;
    }
}
