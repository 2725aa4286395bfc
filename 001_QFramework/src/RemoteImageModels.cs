/*
 * Shows a remote image in a UI Image through RemoteImageBinder, which asks RemoteImageSystem for a
 * sprite and switches between loading, failed and loaded states. A bind token that grows on every
 * request and cancel lets late callbacks from older requests be ignored. The binder retains memory
 * for at most one cache key at a time and releases it on replacement, disable, destroy or clear.
 * Alongside it are the data types used by the load: the JSON-mapped asset description, a
 * cancelable handle, the per-variant policy and the load result.
 */
using System;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

// MARK: 可自动绑定的远程图片组件。
[DisallowMultipleComponent]
public class RemoteImageBinder : MonoBehaviour
{
    [Header("目标组件")]
    [Tooltip("远程图片加载成功后显示到这个 Image。")]
    [SerializeField] private Image mTargetImage;
    [Tooltip("可选：按加载图片的实际比例更新，裁切范围由 Prefab 的父级遮罩控制。")]
    [SerializeField] private AspectRatioFitter mTargetAspect;

    [Header("状态组件")]
    [Tooltip("加载中状态使用的独立 Image。可选；不配置时会临时复用目标 Image 显示默认加载图。")]
    [SerializeField] private Image mLoadingImage;
    [Tooltip("加载失败状态使用的独立 Image。可选；不配置时会临时复用目标 Image 显示默认失败图。")]
    [SerializeField] private Image mFailedImage;

    [Header("状态默认图")]
    [Tooltip("加载中默认图。配置了加载中 Image 时会赋给加载中 Image；未配置时会显示到目标 Image。")]
    [SerializeField] private Sprite mPlaceholderSprite;
    [Tooltip("加载失败默认图。配置了失败 Image 时会赋给失败 Image；未配置时会显示到目标 Image。为空时回退使用加载中默认图。")]
    [SerializeField] private Sprite mFailedSprite;

    [Header("行为")]
    [Tooltip("组件禁用时是否清空当前显示和释放已保留的远程图片引用。列表项复用场景建议保持开启。")]
    [SerializeField] private bool mClearOnDisable = true;

    /// <summary>
    /// Handle of the request in flight. It is canceled and cleared by CancelCurrentRequest.
    /// </summary>
    private RemoteImageHandle mHandle;
    /// <summary>
    /// SetImage captures this value in its callback, and any later SetImage or cancel moves it on.
    /// For example, a first SetImage cancels to 1 and binds 2; a second SetImage makes it 3 and
    /// then 4, so the first callback sees 2 ≠ 4 and returns.
    /// </summary>
    private int mBindToken;
    /// <summary>
    /// The key whose memory this binder holds. When it is non-empty, SetImage keeps the current
    /// picture visible while a new one loads.
    /// </summary>
    private string mRetainedCacheKey;

    // MARK: 重置
    private void Reset()
    {
        // Unity calls Reset when the component is added or reset in the editor, so the target
        // defaults to an Image on the same object.
        mTargetImage = GetComponent<Image>();
    }

    // MARK: 组件禁用
    private void OnDisable()
    {
        // Disabling always drops the request and the retained memory. Wiping the display depends
        // on mClearOnDisable.
        CancelCurrentRequest();
        ReleaseRetainedImage();
        if (mClearOnDisable)
        {
            ClearTarget();
        }
    }

    // MARK: 组件销毁
    private void OnDestroy()
    {
        CancelCurrentRequest();
        ReleaseRetainedImage();
    }

    // MARK: 设置目标图片
    public void SetTargetImage(Image targetImage)
    {
        // Assigning the same target again is a no-op and keeps any request in flight.
        if (mTargetImage == targetImage)
        {
            return;
        }

        CancelCurrentRequest();
        ReleaseRetainedImage();
        mTargetImage = targetImage;
        ClearTarget();
    }

    // MARK: 设置加载中/失败默认图
    public void SetPlaceholderSprites(Sprite placeholderSprite, Sprite failedSprite = null)
    {
        mPlaceholderSprite = placeholderSprite;
        // A null failed sprite falls back to the placeholder.
        mFailedSprite = failedSprite != null ? failedSprite : placeholderSprite;
    }

    // MARK: 设置图片资源
    public void SetImage(RemoteImageAsset asset, Action<Sprite> onLoaded = null)
    {
        CancelCurrentRequest();

        // Read before anything changes. With an image already retained, the old sprite stays on
        // screen during the load and remains if the load fails.
        bool keepCurrentDisplay = HasRetainedLoadedImage();
        int token = ++mBindToken;
        // A null asset drops the retained image and shows the failed state without calling the
        // system.
        if (asset == null)
        {
            ReleaseRetainedImage();
            ShowFailed();
            return;
        }

        if (!keepCurrentDisplay)
        {
            ShowPlaceholder();
        }
        else
        {
            HideTransientStateImages();
        }
        RemoteImageSystem system = GameApp.Interface.GetSystem<RemoteImageSystem>();
        // The callback can arrive later, so it first checks its captured token against the current
        // one.
        mHandle = system.LoadSpriteAsync(asset, result =>
        {
            if (token != mBindToken)
            {
                return;
            }

            // On failure the failed state is shown only when there was no earlier picture to keep.
            if (result == null || !result.Success || result.Sprite == null)
            {
                LogLoadFailure(asset, result);
                if (!keepCurrentDisplay)
                {
                    ShowFailed();
                }
                return;
            }

            ApplySprite(result.Sprite);
            // The new key is retained after the sprite is applied. RetainLoadedImage releases the
            // previously held key first.
            RetainLoadedImage(result.CacheKey);
            onLoaded?.Invoke(result.Sprite);
        });
    }

    // MARK: 取消当前请求 当前操作。
    public void Cancel()
    {
        CancelCurrentRequest();
    }

    // MARK: 清空内容
    public void Clear()
    {
        CancelCurrentRequest();
        ReleaseRetainedImage();
        ClearTarget();
    }

    #region --- 显示控制 ---

    // MARK: 展示加载中 相关展示 预留展示。
    private void ShowPlaceholder()
    {
        // With a separate loading Image, the target is hidden, and the loading image shows only if
        // it holds a sprite, either the placeholder or one it already had.
        if (mLoadingImage != null)
        {
            if (mPlaceholderSprite != null)
            {
                mLoadingImage.sprite = mPlaceholderSprite;
            }
            SetImageVisible(mTargetImage, false);
            SetImageVisible(mLoadingImage, mLoadingImage.sprite != null);
            SetImageVisible(mFailedImage, false);
            return;
        }

        // Without a loading Image, the target itself shows the placeholder and is disabled when no
        // placeholder is set.
        if (mTargetImage != null)
        {
            mTargetImage.sprite = mPlaceholderSprite;
            mTargetImage.enabled = mPlaceholderSprite != null;
        }
        SetImageVisible(mFailedImage, false);
    }

    // MARK: 展示失败 相关展示 预留展示。
    private void ShowFailed()
    {
        // Falls back to the placeholder sprite when no failed sprite is set.
        Sprite failedSprite = mFailedSprite != null ? mFailedSprite : mPlaceholderSprite;
        if (mFailedImage != null)
        {
            if (failedSprite != null)
            {
                mFailedImage.sprite = failedSprite;
            }
            SetImageVisible(mTargetImage, false);
            SetImageVisible(mLoadingImage, false);
            SetImageVisible(mFailedImage, mFailedImage.sprite != null);
            return;
        }

        if (mTargetImage != null)
        {
            mTargetImage.sprite = failedSprite;
            mTargetImage.enabled = mTargetImage.sprite != null;
        }
        SetImageVisible(mLoadingImage, false);
    }

    // MARK: 打印加载失败日志
    private void LogLoadFailure(RemoteImageAsset requestedAsset, RemoteImageResult result)
    {
        RemoteImageAsset asset = result != null && result.Asset != null ? result.Asset : requestedAsset;
        if (asset != null && !string.IsNullOrWhiteSpace(asset.asset_id))
        {
            _ = asset.asset_id;
        }
        if (asset != null && !string.IsNullOrWhiteSpace(asset.variant))
        {
            _ = asset.variant;
        }
        if (asset != null && !string.IsNullOrWhiteSpace(asset.url))
        {
            _ = asset.url;
        }
        if (result != null && !string.IsNullOrWhiteSpace(result.ErrorMessage))
        {
            _ = result.ErrorMessage;
        }
    }

    // MARK: 应用图片
    private void ApplySprite(Sprite sprite)
    {
        if (mTargetAspect != null && sprite != null)
        {
            // Width over height: a 200×100 sprite gives an aspect ratio of 2.
            mTargetAspect.aspectRatio = sprite.rect.width / sprite.rect.height;
        }
        if (mTargetImage != null)
        {
            mTargetImage.sprite = sprite;
            mTargetImage.enabled = sprite != null;
        }
        HideTransientStateImages();
    }

    // MARK: 清空目标
    private void ClearTarget()
    {
        if (mTargetImage != null)
        {
            mTargetImage.sprite = null;
            mTargetImage.enabled = false;
        }
        SetImageVisible(mLoadingImage, false);
        SetImageVisible(mFailedImage, false);
    }

    // MARK: 隐藏状态图片 相关状态。
    private void HideTransientStateImages()
    {
        SetImageVisible(mLoadingImage, false);
        SetImageVisible(mFailedImage, false);
    }

    // MARK: 设置图片显示 目标对象。
    private static void SetImageVisible(Image image, bool visible)
    {
        if (image != null)
        {
            image.enabled = visible;
        }
    }

    #endregion

    #region --- 请求生命周期 ---

    // MARK: 取消当前请求 当前操作。
    private void CancelCurrentRequest()
    {
        // The token is raised even when no handle exists, so any pending callback from an earlier
        // SetImage is ignored.
        mBindToken++;
        if (mHandle != null)
        {
            mHandle.Cancel();
            mHandle = null;
        }
    }

    // MARK: 保持图片 图片对象。
    private void RetainLoadedImage(string cacheKey)
    {
        // Blank keys are never retained, so HasRetainedLoadedImage stays false for them.
        if (string.IsNullOrWhiteSpace(cacheKey))
        {
            return;
        }

        // Releasing before storing keeps at most one retained key per binder.
        ReleaseRetainedImage();
        mRetainedCacheKey = cacheKey;
        GameApp.Interface.GetSystem<RemoteImageSystem>().RetainMemory(cacheKey);
    }

    // MARK: 释放图片 图片对象。
    private void ReleaseRetainedImage()
    {
        if (string.IsNullOrWhiteSpace(mRetainedCacheKey))
        {
            return;
        }

        GameApp.Interface.GetSystem<RemoteImageSystem>().ReleaseMemory(mRetainedCacheKey);
        mRetainedCacheKey = null;
    }

    // MARK: 判断存在图片 图片对象。
    private bool HasRetainedLoadedImage()
    {
        return !string.IsNullOrWhiteSpace(mRetainedCacheKey);
    }

    #endregion
}

// MARK: 远程图片模型。
[Serializable]
public class RemoteImageAsset
{
    [JsonProperty("asset_id")]
    public string asset_id;

    /// <summary>
    /// Deserialize-only alias for the "assetId" key. It fills asset_id only while that is blank, so
    /// a non-blank "asset_id" value wins whichever key comes first.
    /// </summary>
    [JsonProperty("assetId")]
    string AssetIdAlias
    {
        set
        {
            if (string.IsNullOrWhiteSpace(asset_id))
            {
                asset_id = value;
            }
        }
    }

    public string variant;
    public string url;
    public int version;
    public string mimeType;
    public string fileExt;
    public long sizeBytes;
    public int width;
    public int height;
    public int durationMs;
    public string checksum;
}

// MARK: 图片句柄，用于绑定组件。
public class RemoteImageHandle
{
    /// <summary>
    /// Set by the code that creates the handle. Cancel invokes it at most once.
    /// </summary>
    private Action<RemoteImageHandle> mCancelAction;

    public int Id { get; }
    public bool IsCanceled { get; private set; }
    public bool IsDone { get; internal set; }
    internal ImageDownloadTask DownloadTask { get; set; }
    /// <summary>
    /// Reads the linked download task's progress, or 0 when there is no task.
    /// </summary>
    public float DownloadProgress => DownloadTask?.Progress ?? 0f;

    internal RemoteImageHandle(int id)
    {
        Id = id;
    }

    // MARK: 设置取消动作 动作关联。
    internal void SetCancelAction(Action<RemoteImageHandle> cancelAction)
    {
        mCancelAction = cancelAction;
    }

    // MARK: 取消请求 当前操作。
    public void Cancel()
    {
        // Repeated calls, or a call after the handle is done, do nothing.
        if (IsCanceled || IsDone)
        {
            return;
        }
        IsCanceled = true;
        mCancelAction?.Invoke(this);
    }
}

// MARK: 远程图片加载策略。
public class RemoteImagePolicy
{
    public bool UseInactivityTimeout;
    public int Priority;
    public int TimeoutSeconds;
    public int RetryCount;
    public bool UseMemoryCache;
    public bool UseDiskCache;
    public bool PreferFile;

    // MARK: 创建当前对象 根据模式生成结果。
    public static RemoteImagePolicy Create(RemoteImageVariant variant, RemoteImageLoadMode mode)
    {
        // Defaults for every variant are priority 50, a 15 s timeout and 2 retries. File mode
        // turns off the memory cache and prefers a file.
        RemoteImagePolicy policy = new RemoteImagePolicy
        {
            Priority = 50,
            TimeoutSeconds = 15,
            RetryCount = 2,
            UseMemoryCache = mode != RemoteImageLoadMode.File,
            UseDiskCache = true,
            PreferFile = mode == RemoteImageLoadMode.File
        };

        // Variants not listed keep the defaults. Background keeps priority 50 but uses a 30 s idle
        // timeout.
        switch (variant)
        {
            case RemoteImageVariant.IconSmall:
                policy.Priority = 100;
                policy.TimeoutSeconds = 10;
                break;
            case RemoteImageVariant.IconLarge:
                policy.Priority = 90;
                policy.TimeoutSeconds = 12;
                break;
            case RemoteImageVariant.Thumbnail:
                policy.Priority = 95;
                policy.TimeoutSeconds = 12;
                break;
            case RemoteImageVariant.Preview:
                policy.Priority = 70;
                policy.TimeoutSeconds = 18;
                break;
            case RemoteImageVariant.Background:
                // 仅在连续无数据时认定挂死，避免正常慢速下载被总时长截断。
                policy.UseInactivityTimeout = true;
                policy.TimeoutSeconds = 30;
                break;
            case RemoteImageVariant.Full:
                // 完整图在文件模式下沿用“连续无数据”判定。
                policy.UseInactivityTimeout = mode == RemoteImageLoadMode.File;
                policy.Priority = mode == RemoteImageLoadMode.File ? 45 : 35;
                policy.TimeoutSeconds = 30;
                policy.UseMemoryCache = mode != RemoteImageLoadMode.File;
                policy.PreferFile = true;
                break;
            case RemoteImageVariant.Banner:
                policy.Priority = 80;
                policy.TimeoutSeconds = 15;
                break;
            case RemoteImageVariant.Avatar:
                policy.Priority = 85;
                policy.TimeoutSeconds = 10;
                break;
        }

        return policy;
    }
}

// MARK: 图片加载结果。
public class RemoteImageResult
{
    public bool Success;
    public RemoteImageAsset Asset;
    public string CacheKey;
    public string LocalFilePath;
    public Sprite Sprite;
    public Texture2D Texture;
    public RemoteImageError Error;
    public string ErrorMessage;

    // MARK: 失败 图片处理流程。
    public static RemoteImageResult Fail(RemoteImageAsset asset, string cacheKey, RemoteImageError error, string message)
    {
        return new RemoteImageResult
        {
            Success = false,
            Asset = asset,
            CacheKey = cacheKey,
            Error = error,
            ErrorMessage = message ?? string.Empty
        };
    }
}
