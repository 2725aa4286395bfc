/*
 * Captures the frame the UIRoot camera has just rendered, crops it to the screen area covered by a
 * frame RectTransform, and blurs the crop into a temporary RenderTexture that is handed to a
 * callback. CaptureAndBlur is a coroutine: it creates a CaptureRequest, subscribes it to URP
 * camera callbacks, waits for end of frame, then passes the request's captured texture and
 * normalized crop rect to BlurCapture. For a base camera drawing to the screen, the request
 * enqueues a render pass after post-processing; for a camera with a target texture, it copies that
 * texture when the camera finishes rendering. Either path sets Completed. A static field tracks
 * the newest request so CancelCapture can dispose it, and the caller owns the returned texture and
 * must pass it to Release.
 */
#define OBVITRO_ERROR_LOG

using System.Collections;
using Miss;
using QFramework;
using QFramework.Example;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

/// <summary>
/// URP 版窗口前景背景虚化流水线：在 UIRoot 相机将本帧画面渲染后截取画面，
/// 再按窗口框裁剪并做模糊。
/// </summary>
internal static class UIBackdropBlurPipeline
{
    private const string GatherShader = "Hidden/UIBackdropGatherBlur";
    private const string BlitShader = "Hidden/UIBackdropBlit";

    /// <summary>
    /// Fixed gather settings, written to the gather material's _Radius, _Step and _Jump on every
    /// blur.
    /// </summary>
    private const float GatherRadius = 64f;
    private const float GatherStep = 4f;
    private const float GatherJump = 0.4f;

    private static Material sGatherMaterial;
    private static Material sBlitMaterial;
    private static ResLoader sShaderResLoader;

    /// <summary>
    /// Holds the newest in-flight request. A later CaptureAndBlur call overwrites it, so
    /// CancelCapture reaches only the latest one, while older requests still dispose themselves in
    /// their own finally blocks.
    /// </summary>
    private static CaptureRequest sCaptureRequest;

    /// <summary>
    /// onComplete receives null when the frame root or an active UI camera is missing, when nothing
    /// was captured, or when the blur fails. A non-null result is a temporary texture the caller
    /// must pass to Release. If the request is cancelled during the wait, onComplete is not invoked
    /// at all.
    /// </summary>
    public static IEnumerator CaptureAndBlur(RectTransform frameRoot, System.Action<RenderTexture> onComplete)
    {
        if (frameRoot == null)
        {
            onComplete?.Invoke(null);
            yield break;
        }

        var cam = ResolveUiCamera();
        if (cam == null)
        {
            onComplete?.Invoke(null);
            yield break;
        }

        var request = new CaptureRequest(cam, frameRoot);
        sCaptureRequest = request;
        try
        {
            request.Subscribe();
            // The subscribed callbacks run while cameras render this frame, so by end of frame the
            // request has either captured the image or not.
            yield return new WaitForEndOfFrame();

            // Set by CancelCapture during the wait; the coroutine exits without a callback, and
            // the finally block still runs.
            if (request.IsCancelled)
            {
                yield break;
            }

            RenderTexture result = null;
            if (request.Completed)
            {
                // BlurCapture writes into its own textures, so the capture texture can be released
                // by Dispose right after this.
                result = BlurCapture(request.CropRect, request.Texture);
            }

            onComplete?.Invoke(result);
        }
        finally
        {
            request.Dispose();
            // Clears the static slot only if no newer call has replaced it in the meantime.
            if (ReferenceEquals(sCaptureRequest, request))
            {
                sCaptureRequest = null;
            }
        }
    }

    public static void CancelCapture()
    {
        // Marks the request cancelled and unsubscribes its callbacks, so the waiting coroutine
        // exits quietly at its check after end of frame.
        sCaptureRequest?.Dispose();
        sCaptureRequest = null;
    }

    public static void Release(RenderTexture texture)
    {
        if (texture != null)
        {
            // Textures from this pipeline come from GetTemporary, so they go back to the temporary
            // pool instead of being destroyed.
            RenderTexture.ReleaseTemporary(texture);
        }
    }

    /// <summary>
    /// 解析模拟窗口通知面板的真实屏幕框。
    /// </summary>
    public static RectTransform ResolveMainPanelFrame()
    {
        return UIPopupFrameFollow.CaptureNotificationFrame();
    }

    /// <summary>
    /// 尽量让虚化层与模拟窗口留存框保持一致（不依赖模拟窗口此刻是否真正响应）。
    /// 优先实时布局框；回退共享模型。
    /// </summary>
    public static bool TrySyncFrameToLiveLayout(RectTransform frameRoot, out RectTransform followTarget)
    {
        followTarget = null;
        if (frameRoot == null)
        {
            return false;
        }

        // The live frame is used only when it is active in the hierarchy, and it is returned as
        // followTarget. With the model fallback, followTarget stays null. The method returns false
        // when neither source is available.
        var live = ResolveMainPanelFrame();
        if (live != null && live.gameObject.activeInHierarchy)
        {
            followTarget = live;
            SyncFrameRoot(frameRoot, live);
            return true;
        }

        if (TryApplyFrameFromModel(frameRoot))
        {
            return true;
        }

        return false;
    }

    public static bool TryApplyFrameFromModel(RectTransform frameRoot)
    {
        if (frameRoot == null)
        {
            return false;
        }

        var frameModel = GameApp.Interface.GetModel<MainPanelWindowFrameModel>();
        // Returns false while the model has no state yet, leaving frameRoot untouched.
        if (frameModel == null || !frameModel.HasState)
        {
            return false;
        }

        WindowFrameLayoutUtility.ApplySharedFrame(frameModel, frameRoot);
        return true;
    }

    public static void SyncFrameRoot(RectTransform frameRoot, RectTransform targetFrame)
    {
        if (frameRoot == null || targetFrame == null)
        {
            return;
        }

        frameRoot.anchorMin = targetFrame.anchorMin;
        frameRoot.anchorMax = targetFrame.anchorMax;
        frameRoot.pivot = targetFrame.pivot;
        // Position and rotation are copied in world space, so they match even when the two
        // transforms have different parents. Anchors, pivot and sizeDelta are copied as local
        // values.
        frameRoot.position = targetFrame.position;
        frameRoot.rotation = targetFrame.rotation;
        frameRoot.sizeDelta = targetFrame.sizeDelta;

        // localScale is the target's world scale divided by the parent's world scale, so the lossy
        // scales end up equal. For example, a target scale of 2 under a parent scale of 0.5 gives
        // a localScale of 4.
        var parent = frameRoot.parent;
        var parentScale = parent != null ? parent.lossyScale : Vector3.one;
        var tScale = targetFrame.lossyScale;
        frameRoot.localScale = new Vector3(
            Divide(tScale.x, parentScale.x),
            Divide(tScale.y, parentScale.y),
            Divide(tScale.z, parentScale.z));
    }

    private static RenderTexture BlurCapture(Rect normalizedRect, RenderTexture captureRt)
    {
        // A zero-size or inverted crop yields no texture.
        if (normalizedRect.width <= 0f || normalizedRect.height <= 0f)
        {
            return null;
        }

        // Output size is the crop's share of the capture in pixels, with at least 1 pixel per
        // side. For example, a rect 0.5 wide on a 1920-pixel capture gives a width of 960.
        var width = Mathf.Max(1, Mathf.RoundToInt(normalizedRect.width * captureRt.width));
        var height = Mathf.Max(1, Mathf.RoundToInt(normalizedRect.height * captureRt.height));

        var cropped = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
        var blurred = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
        cropped.filterMode = FilterMode.Bilinear;
        blurred.filterMode = FilterMode.Bilinear;

        try
        {
            var blitMat = GetBlitMaterial();
            var gatherMat = GetGatherMaterial();
            if (blitMat == null || gatherMat == null)
            {
                return null;
            }

            // _CropRect carries x, y, width and height in 0..1 viewport units, as produced by
            // GetNormalizedScreenRect.
            blitMat.SetVector("_CropRect", new Vector4(normalizedRect.x, normalizedRect.y, normalizedRect.width, normalizedRect.height));
            blitMat.SetFloat("_UseCrop", 1f);
            blitMat.SetFloat("_FlipY", 0f);
            // The first pass crops the capture into cropped; the second pass blurs cropped into
            // blurred.
            Graphics.Blit(captureRt, cropped, blitMat);

            gatherMat.SetFloat("_Radius", GatherRadius);
            gatherMat.SetFloat("_Step", GatherStep);
            gatherMat.SetFloat("_Jump", GatherJump);
            Graphics.Blit(cropped, blurred, gatherMat);

            // Nulling blurred hands it to the caller, so the finally block releases only cropped.
            // On an early return or an exception, both textures are released.
            var result = blurred;
            blurred = null;
            return result;
        }
        finally
        {
            RenderTexture.ReleaseTemporary(cropped);
            if (blurred != null)
            {
                RenderTexture.ReleaseTemporary(blurred);
            }
        }
    }

    /// <summary>
    /// Projects the four world corners through the UI camera and takes their bounding box in
    /// viewport space, measured from the bottom-left. A rotated frame therefore yields its
    /// axis-aligned bounds, and values outside 0..1 are not clamped.
    /// </summary>
    private static Rect GetNormalizedScreenRect(RectTransform frameRoot, Camera uiCamera)
    {
        var corners = new Vector3[4];
        frameRoot.GetWorldCorners(corners);

        var minX = float.MaxValue;
        var minY = float.MaxValue;
        var maxX = float.MinValue;
        var maxY = float.MinValue;

        for (var i = 0; i < corners.Length; i++)
        {
            var viewport = uiCamera.WorldToViewportPoint(corners[i]);
            minX = Mathf.Min(minX, viewport.x);
            minY = Mathf.Min(minY, viewport.y);
            maxX = Mathf.Max(maxX, viewport.x);
            maxY = Mathf.Max(maxY, viewport.y);
        }

        return new Rect(minX, minY, maxX - minX, maxY - minY);
    }

    /// <summary>
    /// Returns null unless UIRoot exists and its camera is both active and enabled.
    /// </summary>
    private static Camera ResolveUiCamera()
    {
        var uiRoot = UIRoot.Instance;
        var cam = uiRoot != null ? uiRoot.UICamera : null;
        if (cam == null || !cam.isActiveAndEnabled)
        {
            return null;
        }

        return cam;
    }

    private static Material GetBlitMaterial()
    {
        return GetMaterial("uibackdropblit_shader", "UIBackdropBlit", BlitShader, ref sBlitMaterial);
    }

    private static Material GetGatherMaterial()
    {
        return GetMaterial("uibackdropgatherblur_shader", "UIBackdropGatherBlur", GatherShader, ref sGatherMaterial);
    }

    /// <summary>
    /// Each cache slot gets one material, which is reused on later calls. A failed shader load logs
    /// and returns null without filling the cache, so the next call tries to load again.
    /// </summary>
    private static Material GetMaterial(string bundleName, string assetName, string shaderName, ref Material cache)
    {
        if (cache != null)
        {
            return cache;
        }

        var shader = ResolveShader(bundleName, assetName, shaderName);
        if (shader == null)
        {
            LogUtilits.LogError("[UIBackdropBlur] 找不到 Shader: " + shaderName + " (" + bundleName + "/" + assetName + ")");
            return null;
        }

        cache = new Material(shader)
        {
            hideFlags = HideFlags.HideAndDontSave,
        };
        return cache;
    }

    private static Shader ResolveShader(string bundleName, string assetName, string shaderName)
    {
        if (sShaderResLoader == null)
        {
            // One loader is created lazily and shared by both shader loads; it lives in a static
            // field and is not recycled here.
            sShaderResLoader = ResLoader.Allocate();
        }

        var shader = sShaderResLoader.LoadSync<Shader>(bundleName, assetName);
        if (shader != null)
        {
            return shader;
        }

        return null;
    }

    /// <summary>
    /// Guards the scale division: a divisor near zero returns the numerator unchanged instead of
    /// producing infinity.
    /// </summary>
    private static float Divide(float a, float b)
    {
        if (!Mathf.Approximately(b, 0f))
        {
            return a / b;
        }

        return a;
    }

    /// <summary>
    /// One capture attempt: the camera to watch, the frame to crop to, and the pass it may enqueue.
    /// PrepareTexture fills Texture and CropRect together, and Completed is set once the copy has
    /// been issued.
    /// </summary>
    private sealed class CaptureRequest : System.IDisposable
    {
        private readonly Camera mCamera;
        private readonly RectTransform mFrameRoot;
        private readonly CapturePass mPass;

        public RenderTexture Texture { get; private set; }

        public Rect CropRect { get; private set; }

        public bool Completed { get; private set; }

        public bool IsCancelled { get; private set; }

        public CaptureRequest(Camera camera, RectTransform frameRoot)
        {
            mCamera = camera;
            mFrameRoot = frameRoot;
            mPass = new CapturePass(this);
        }

        /// <summary>
        /// 订阅相机渲染回调，在 UI 相机完成后处理之后抓取本帧画面。
        /// </summary>
        public void Subscribe()
        {
            RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering;
            RenderPipelineManager.endCameraRendering += OnEndCameraRendering;
        }

        /// <summary>
        /// This gate is shared by both callbacks and the pass. After the first capture, or after
        /// Dispose, every later callback does nothing.
        /// </summary>
        private bool CanCapture(Camera camera)
        {
            return !IsCancelled
                   && !Completed
                   && camera == mCamera
                   && mFrameRoot != null;
        }

        private void OnBeginCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            // The pass path covers only cameras drawing straight to the screen; cameras with a
            // target texture are handled in OnEndCameraRendering instead.
            if (!CanCapture(camera) || camera.targetTexture != null)
            {
                return;
            }

            var additionalCameraData = camera.GetUniversalAdditionalCameraData();
            // Overlay cameras are skipped, so the pass is enqueued only on a base camera's
            // renderer.
            if (additionalCameraData.renderType != CameraRenderType.Base)
            {
                return;
            }

            additionalCameraData.scriptableRenderer.EnqueuePass(mPass);
        }

        private void OnEndCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            if (!CanCapture(camera))
            {
                return;
            }

            // Handles cameras that render into a texture by copying the finished target. For
            // screen cameras the target is null, so this returns early.
            var sourceRt = camera.targetTexture;
            if (sourceRt == null || !sourceRt.IsCreated())
            {
                return;
            }

            // The crop rect is taken at this point as well, so it matches this frame's layout.
            PrepareTexture(sourceRt.width, sourceRt.height);
            var cmd = CommandBufferPool.Get("UIBackdropBlur.OutputCapture");
            try
            {
                cmd.Blit(sourceRt, Texture);
                context.ExecuteCommandBuffer(cmd);
                // Submit sends the queued copy to the render pipeline now instead of leaving it
                // pending on the context.
                context.Submit();
                Completed = true;
            }
            finally
            {
                CommandBufferPool.Release(cmd);
            }
        }

        /// <summary>
        /// Runs at most once per successful capture, because CanCapture rejects callbacks after
        /// Completed. The crop rect uses the same viewport space that the blit shader reads.
        /// </summary>
        private void PrepareTexture(int width, int height)
        {
            Texture = RenderTexture.GetTemporary(
                Mathf.Max(1, width),
                Mathf.Max(1, height),
                0,
                RenderTextureFormat.ARGB32);
            Texture.filterMode = FilterMode.Bilinear;
            CropRect = GetNormalizedScreenRect(mFrameRoot, mCamera);
        }

        /// <summary>
        /// Can run twice, first from CancelCapture and then from the coroutine's finally block.
        /// Removing handlers that are not subscribed does nothing, and Release ignores a null
        /// texture.
        /// </summary>
        public void Dispose()
        {
            IsCancelled = true;
            RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering;
            RenderPipelineManager.endCameraRendering -= OnEndCameraRendering;
            Release(Texture);
            Texture = null;
        }

        private sealed class CapturePass : ScriptableRenderPass
        {
            private readonly CaptureRequest mRequest;

            public CapturePass(CaptureRequest request)
            {
                mRequest = request;
                // Runs after post-processing, and ConfigureInput requests the camera color
                // texture, so the copy holds this camera's final image.
                renderPassEvent = RenderPassEvent.AfterRenderingPostProcessing;
                ConfigureInput(ScriptableRenderPassInput.Color);
            }

            public override void Execute(ScriptableRenderContext context, ref RenderingData renderingData)
            {
                var camera = renderingData.cameraData.camera;
                if (!mRequest.CanCapture(camera) || camera.targetTexture != null)
                {
                    return;
                }

                var source = renderingData.cameraData.renderer.cameraColorTargetHandle;
                if (source == null)
                {
                    return;
                }

                mRequest.PrepareTexture(camera.pixelWidth, camera.pixelHeight);
                // Wraps the request's texture in an RTHandle for the Blitter API. Only the wrapper
                // is released in finally; the texture itself stays with the request.
                var destination = RTHandles.Alloc((Texture)mRequest.Texture);
                var cmd = CommandBufferPool.Get("UIBackdropBlur.PassCapture");
                try
                {
                    Blitter.BlitCameraTexture(cmd, source, destination);
                    context.ExecuteCommandBuffer(cmd);
                    // Completed is set once the blit has been queued; the pixels reach Texture
                    // when the command buffer executes.
                    mRequest.Completed = true;
                }
                finally
                {
                    CommandBufferPool.Release(cmd);
                    destination.Release();
                }
            }
        }
    }
}
