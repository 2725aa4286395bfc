/*
 * Resolves a remote image request to a file, texture or sprite by trying the memory cache, then
 * the disk cache, then a shared download. Each load returns a numbered handle; concurrent requests
 * for one cache key join a single PendingDownload in mPendingDownloads, whose one
 * ImageDownloadTask is enqueued once and whose subscribers are all notified when it ends. After a
 * download is committed to disk, a coroutine on the runner decodes the file once for every texture
 * and sprite subscriber and fills the memory cache when the policy allows. Cancelling removes one
 * subscriber, and the task itself is cancelled only when no subscribers remain.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class RemoteImageService
{
    private readonly AIRuntimeDriver mRunner;
    private readonly MemoryImageCache mMemoryCache;
    private readonly DiskImageCache mDiskCache;
    private readonly ImageDownloadQueue mDownloadQueue;

    /// <summary>
    /// Keyed by cache key; holds at most one live download per key, and an entry leaves the map
    /// when its download completes or loses its last subscriber.
    /// </summary>
    private readonly Dictionary<string, PendingDownload> mPendingDownloads = new Dictionary<string, PendingDownload>();

    /// <summary>
    /// One caller waiting on a shared download; Mode decides what its result carries.
    /// </summary>
    private class Subscriber
    {
        public RemoteImageHandle Handle;
        public RemoteImageLoadMode Mode;
        public Action<RemoteImageResult> Callback;
    }

    /// <summary>
    /// Asset, Variant and Policy come from the request that created the download, so later
    /// subscribers with another mode reuse that first policy.
    /// </summary>
    private class PendingDownload
    {
        public string CacheKey;
        public RemoteImageAsset Asset;
        public RemoteImageVariant Variant;
        public RemoteImagePolicy Policy;
        public ImageDownloadTask Task;
        public readonly List<Subscriber> Subscribers = new List<Subscriber>();
    }

    public RemoteImageService(
        AIRuntimeDriver runner,
        MemoryImageCache memoryCache,
        DiskImageCache diskCache,
        ImageDownloadQueue downloadQueue)
    {
        mRunner = runner;
        mMemoryCache = memoryCache;
        mDiskCache = diskCache;
        mDownloadQueue = downloadQueue;
    }

    /// <summary>
    /// Starts at 1 and advances on every load, including loads that fail validation.
    /// </summary>
    private int mNextHandleId = 1;

    public RemoteImageHandle LoadSpriteAsync(RemoteImageAsset asset, Action<RemoteImageResult> onCompleted)
    {
        return LoadInternal(asset, RemoteImageLoadMode.Sprite, onCompleted);
    }

    public RemoteImageHandle LoadTextureAsync(RemoteImageAsset asset, Action<RemoteImageResult> onCompleted)
    {
        return LoadInternal(asset, RemoteImageLoadMode.Texture, onCompleted);
    }

    public RemoteImageHandle LoadFileAsync(RemoteImageAsset asset, Action<RemoteImageResult> onCompleted)
    {
        return LoadInternal(asset, RemoteImageLoadMode.File, onCompleted);
    }

    public void PreloadAsync(IEnumerable<RemoteImageAsset> assets)
    {
        if (assets == null)
        {
            return;
        }

        foreach (var asset in assets)
        {
            LoadFileAsync(asset, null);
        }
    }

    /// <summary>
    /// Only non-null assets are counted; with none it reports (0, 0) and succeeds at once, and
    /// otherwise onSuccess or onError fires a single time, after the last item calls back.
    /// </summary>
    public void PreloadAsync(
        IEnumerable<RemoteImageAsset> assets,
        Action<int, int> onProgress,
        Action onSuccess,
        Action<string> onError)
    {
        if (assets == null)
        {
            onProgress?.Invoke(0, 0);
            onSuccess?.Invoke();
            return;
        }

        var normalizedAssets = new List<RemoteImageAsset>();
        foreach (RemoteImageAsset asset in assets)
        {
            if (asset == null)
            {
                continue;
            }

            normalizedAssets.Add(asset);
        }

        int totalCount = normalizedAssets.Count;
        onProgress?.Invoke(0, totalCount);

        if (totalCount == 0)
        {
            onSuccess?.Invoke();
            return;
        }

        int completedCount = 0;
        int failedCount = 0;
        string firstErrorMessage = string.Empty;
        var failedAssetLogs = new List<string>();
        bool finished = false;

        // Items served from memory, from disk in File mode, or failing validation call back
        // synchronously inside the loop below, so counters can advance before the loop ends;
        // finished ignores any call after the batch is settled.
        Action<RemoteImageResult> onItemCompleted = result =>
        {
            if (finished)
            {
                return;
            }

            completedCount++;
            if (result == null || !result.Success)
            {
                failedCount++;
                failedAssetLogs.Add(BuildFailedAssetLog(result));
                if (string.IsNullOrWhiteSpace(firstErrorMessage))
                {
                    // Only the first failure's message is kept for the summary, while every
                    // failure still counts in failedCount.
                    firstErrorMessage = result != null && !string.IsNullOrWhiteSpace(result.ErrorMessage)
                        ? result.ErrorMessage
                        : "资源预加载失败";
                }
            }

            onProgress?.Invoke(completedCount, totalCount);
            if (completedCount < totalCount)
            {
                return;
            }

            finished = true;
            if (failedCount > 0)
            {
                onError?.Invoke(BuildPreloadErrorMessage(firstErrorMessage, failedCount, totalCount));
                return;
            }

            onSuccess?.Invoke();
        };

        for (int i = 0; i < normalizedAssets.Count; i++)
        {
            LoadFileAsync(normalizedAssets[i], onItemCompleted);
        }
    }

    /// <summary>
    /// With 2 of 5 failed this picks the partial-failure prefix, appends the counts "2 / 5" and
    /// puts the first reason on a second line; 5 of 5 picks the all-failed prefix.
    /// </summary>
    private static string BuildPreloadErrorMessage(string firstErrorMessage, int failedCount, int totalCount)
    {
        string prefix = failedCount >= totalCount
            ? "启动资源预加载全部失败"
            : "启动资源预加载部分失败";

        string normalizedReason = NormalizeMultilineMessage(firstErrorMessage);
        if (string.IsNullOrWhiteSpace(normalizedReason))
        {
            return $"{prefix}（失败 {failedCount} / {totalCount}）";
        }

        return $"{prefix}（失败 {failedCount} / {totalCount}）\n原因：{normalizedReason}";
    }

    private static string BuildPreloadFailedAssetsLog(List<string> failedAssetLogs, int failedCount, int totalCount)
    {
        StringBuilder builder = new StringBuilder();
        builder.Append("[RemoteImage] 预加载失败资源清单（失败 ")
            .Append(failedCount)
            .Append(" / ")
            .Append(totalCount)
            .AppendLine("）");

        for (int i = 0; i < failedAssetLogs.Count; i++)
        {
            builder.Append(i + 1)
                .Append(". ")
                .AppendLine(failedAssetLogs[i]);
        }

        return builder.ToString().TrimEnd();
    }

    private static string BuildFailedAssetLog(RemoteImageResult result)
    {
        RemoteImageAsset asset = result != null ? result.Asset : null;
        string assetId = asset != null && !string.IsNullOrWhiteSpace(asset.asset_id) ? asset.asset_id : "<empty>";
        string variant = asset != null && !string.IsNullOrWhiteSpace(asset.variant) ? asset.variant : "<empty>";
        string url = asset != null && !string.IsNullOrWhiteSpace(asset.url) ? asset.url : "<empty>";
        string error = result != null && !string.IsNullOrWhiteSpace(result.ErrorMessage) ? result.ErrorMessage : "未知错误";

        return $"assetId={assetId}, variant={variant}, url={url}, error={error}";
    }

    /// <summary>
    /// Unifies line endings and collapses blank lines: "a\r\n\r\nb" becomes "a\n\nb", then "a\nb".
    /// </summary>
    private static string NormalizeMultilineMessage(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return string.Empty;
        }

        string normalized = message.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        while (normalized.Contains("\n\n"))
        {
            normalized = normalized.Replace("\n\n", "\n");
        }

        return normalized;
    }

    public void RetainMemory(string cacheKey)
    {
        mMemoryCache?.Retain(cacheKey);
    }

    public void ReleaseMemory(string cacheKey)
    {
        mMemoryCache?.Release(cacheKey);
    }

    public void ClearMemoryCache()
    {
        mMemoryCache?.Clear();
    }

    public void ClearDiskCache()
    {
        mDiskCache?.Clear();
    }

    /// <summary>
    /// Checks the disk cache only and never downloads; a null asset gives an empty key and returns
    /// false.
    /// </summary>
    public bool TryGetCachedFile(RemoteImageAsset asset, out string localPath)
    {
        localPath = string.Empty;

        string cacheKey = RemoteImageHashUtility.BuildCacheKey(asset);
        if (string.IsNullOrWhiteSpace(cacheKey) || mDiskCache == null)
        {
            return false;
        }

        return mDiskCache.TryGetFile(cacheKey, out localPath);
    }

    /// <summary>
    /// Validation failures, memory hits and File-mode disk hits complete synchronously, so
    /// onCompleted may run before the caller receives the handle.
    /// </summary>
    private RemoteImageHandle LoadInternal(RemoteImageAsset asset, RemoteImageLoadMode mode, Action<RemoteImageResult> onCompleted)
    {
        var handle = CreateHandle();
        string cacheKey = RemoteImageHashUtility.BuildCacheKey(asset);

        if (!ValidateAsset(asset, out RemoteImageError validateError, out string validateMessage))
        {
            // cacheKey is empty when asset is null, and the failed result carries it as it is.
            CompleteHandle(handle, onCompleted, RemoteImageResult.Fail(asset, cacheKey, validateError, validateMessage));
            return handle;
        }

        RemoteImageVariant variant = RemoteImageVariantUtility.Parse(asset.variant);
        RemoteImagePolicy policy = RemoteImagePolicy.Create(variant, mode);

        // Memory is tried whatever the policy says, and only for Sprite and Texture modes; File
        // requests always go to disk or download.
        if (TryCompleteFromMemory(asset, cacheKey, mode, onCompleted, handle))
        {
            return handle;
        }

        // A disk hit in Sprite or Texture mode still needs decoding; the empty cancel action adds
        // no work, so that path relies on the IsCanceled checks in DecodeSingleCoroutine and
        // CompleteHandle.
        if (policy.UseDiskCache && mDiskCache.TryGetFile(cacheKey, out string cachedFilePath))
        {
            CompleteFromFileAsync(handle, asset, cacheKey, cachedFilePath, mode, policy, onCompleted);
            handle.SetCancelAction(_ => { });
            return handle;
        }

        AddToPendingOrStartDownload(handle, asset, cacheKey, variant, mode, policy, onCompleted);
        return handle;
    }

    private bool TryCompleteFromMemory(
        RemoteImageAsset asset,
        string cacheKey,
        RemoteImageLoadMode mode,
        Action<RemoteImageResult> onCompleted,
        RemoteImageHandle handle)
    {
        // A Sprite hit also returns the sprite's texture; a Texture hit returns no sprite even if
        // one is cached.
        if (mode == RemoteImageLoadMode.Sprite && mMemoryCache.TryGetSprite(cacheKey, out Sprite cachedSprite))
        {
            CompleteHandle(handle, onCompleted, new RemoteImageResult
            {
                Success = true,
                Asset = asset,
                CacheKey = cacheKey,
                Sprite = cachedSprite,
                Texture = cachedSprite != null ? cachedSprite.texture : null
            });
            return true;
        }

        if (mode == RemoteImageLoadMode.Texture && mMemoryCache.TryGetTexture(cacheKey, out Texture2D cachedTexture))
        {
            CompleteHandle(handle, onCompleted, new RemoteImageResult
            {
                Success = true,
                Asset = asset,
                CacheKey = cacheKey,
                Texture = cachedTexture
            });
            return true;
        }

        return false;
    }

    private void CompleteFromFileAsync(
        RemoteImageHandle handle,
        RemoteImageAsset asset,
        string cacheKey,
        string filePath,
        RemoteImageLoadMode mode,
        RemoteImagePolicy policy,
        Action<RemoteImageResult> onCompleted)
    {
        // File mode needs only the path, so it completes at once without decoding.
        if (mode == RemoteImageLoadMode.File)
        {
            CompleteHandle(handle, onCompleted, new RemoteImageResult
            {
                Success = true,
                Asset = asset,
                CacheKey = cacheKey,
                LocalFilePath = filePath
            });
            return;
        }

        mRunner.Run(DecodeSingleCoroutine(handle, asset, cacheKey, filePath, mode, policy, onCompleted));
    }

    private void AddToPendingOrStartDownload(
        RemoteImageHandle handle,
        RemoteImageAsset asset,
        string cacheKey,
        RemoteImageVariant variant,
        RemoteImageLoadMode mode,
        RemoteImagePolicy policy,
        Action<RemoteImageResult> onCompleted)
    {
        // A new download replaces the entry when none exists, when it has no task, or when its
        // task was asked to cancel, so a request arriving after cancellation never joins a dying
        // task.
        if (!mPendingDownloads.TryGetValue(cacheKey, out PendingDownload pending) ||
            pending?.Task == null ||
            pending.Task.CancelRequested)
        {
            mPendingDownloads.Remove(cacheKey);
            pending = CreatePendingDownload(asset, cacheKey, variant, policy);
            mPendingDownloads[cacheKey] = pending;
            mDownloadQueue.Enqueue(pending.Task);
        }

        var subscriber = new Subscriber
        {
            Handle = handle,
            Mode = mode,
            Callback = onCompleted
        };

        pending.Subscribers.Add(subscriber);
        handle.DownloadTask = pending.Task;
        // The cancel action captures this key and handle so CancelSubscriber removes exactly this
        // subscriber.
        handle.SetCancelAction(_ => CancelSubscriber(cacheKey, handle));
    }

    private PendingDownload CreatePendingDownload(RemoteImageAsset asset, string cacheKey, RemoteImageVariant variant, RemoteImagePolicy policy)
    {
        string tempFilePath = mDiskCache.BuildTempPath(cacheKey);
        PendingDownload pending = new PendingDownload
        {
            Asset = asset,
            CacheKey = cacheKey,
            Variant = variant,
            Policy = policy
        };

        pending.Task = new ImageDownloadTask
        {
            Asset = asset,
            CacheKey = cacheKey,
            Policy = policy,
            TempFilePath = tempFilePath,
            OnCompleted = result => OnDownloadCompleted(pending, result)
        };

        return pending;
    }

    private void OnDownloadCompleted(PendingDownload pending, ImageDownloadResult downloadResult)
    {
        if (pending == null)
        {
            return;
        }

        // The entry is removed only if it is still this download; a replacement created after
        // cancellation must stay in the map.
        if (mPendingDownloads.TryGetValue(pending.CacheKey, out PendingDownload currentPending) && currentPending == pending)
        {
            mPendingDownloads.Remove(pending.CacheKey);
        }

        // With no subscribers left nothing is committed or decoded.
        if (pending.Subscribers.Count == 0)
        {
            return;
        }

        // A null result counts as DownloadFailed with a default message; every subscriber not
        // canceled gets the same failure result.
        if (downloadResult == null || !downloadResult.Success)
        {
            RemoteImageError error = downloadResult != null ? downloadResult.Error : RemoteImageError.DownloadFailed;
            string message = downloadResult != null ? downloadResult.ErrorMessage : "下载失败";
            NotifySubscribers(pending.Subscribers, RemoteImageResult.Fail(pending.Asset, pending.CacheKey, error, message));
            return;
        }

        if (!mDiskCache.CommitDownloadedFile(pending.CacheKey, pending.Asset, pending.Variant, downloadResult.TempFilePath, out string finalLocalPath, out string commitError))
        {
            NotifySubscribers(pending.Subscribers, RemoteImageResult.Fail(pending.Asset, pending.CacheKey, RemoteImageError.DiskWriteError, commitError));
            return;
        }

        mRunner.Run(CompletePendingFromFileCoroutine(pending, finalLocalPath));
    }

    private IEnumerator CompletePendingFromFileCoroutine(PendingDownload pending, string filePath)
    {
        // This pending is already out of mPendingDownloads, and CancelSubscriber reaches pendings
        // only through that map, so Subscribers does not change while these loops run;
        // cancellation shows up only as Handle.IsCanceled.
        bool hasTextureSubscriber = false;
        bool needSprite = false;

        // A Sprite subscriber implies a texture; if only File subscribers remain, decoding is
        // skipped and they get just the path.
        foreach (var subscriber in pending.Subscribers)
        {
            if (subscriber.Handle.IsCanceled)
            {
                continue;
            }

            if (subscriber.Mode == RemoteImageLoadMode.Sprite)
            {
                hasTextureSubscriber = true;
                needSprite = true;
            }
            else if (subscriber.Mode == RemoteImageLoadMode.Texture)
            {
                hasTextureSubscriber = true;
            }
        }

        Texture2D texture = null;
        Sprite sprite = null;
        string decodeError = string.Empty;

        if (hasTextureSubscriber)
        {
            // Waits one frame before decoding, so subscribers canceled during that frame are
            // skipped by the checks that follow.
            yield return null;

            if (!ImageDecoder.TryDecodeTexture(filePath, pending.CacheKey, out texture, out decodeError))
            {
                foreach (var subscriber in pending.Subscribers)
                {
                    if (subscriber.Handle.IsCanceled)
                    {
                        continue;
                    }

                    // A decode failure does not fail File subscribers, because the file is already
                    // on disk.
                    if (subscriber.Mode == RemoteImageLoadMode.File)
                    {
                        CompleteHandle(subscriber.Handle, subscriber.Callback, BuildSuccessResult(pending.Asset, pending.CacheKey, filePath, subscriber.Mode, null, null));
                    }
                    else
                    {
                        CompleteHandle(subscriber.Handle, subscriber.Callback, RemoteImageResult.Fail(pending.Asset, pending.CacheKey, RemoteImageError.DecodeError, decodeError));
                    }
                }

                yield break;
            }

            // One sprite is built and shared, and the texture goes to every subscriber, File ones
            // included.
            if (needSprite)
            {
                sprite = ImageDecoder.CreateSprite(texture, pending.CacheKey);
            }

            if (pending.Policy.UseMemoryCache)
            {
                // sprite is null when no Sprite subscriber was active, so the cache may hold a
                // texture without a sprite.
                mMemoryCache.Put(pending.CacheKey, texture, sprite);
            }
        }

        foreach (var subscriber in pending.Subscribers)
        {
            if (subscriber.Handle.IsCanceled)
            {
                continue;
            }

            RemoteImageResult result = BuildSuccessResult(pending.Asset, pending.CacheKey, filePath, subscriber.Mode, texture, sprite);
            CompleteHandle(subscriber.Handle, subscriber.Callback, result);
        }
    }

    private IEnumerator DecodeSingleCoroutine(
        RemoteImageHandle handle,
        RemoteImageAsset asset,
        string cacheKey,
        string filePath,
        RemoteImageLoadMode mode,
        RemoteImagePolicy policy,
        Action<RemoteImageResult> onCompleted)
    {
        // Yields one frame, then stops silently if the handle was canceled meanwhile.
        yield return null;

        if (handle.IsCanceled)
        {
            yield break;
        }

        if (!ImageDecoder.TryDecodeTexture(filePath, cacheKey, out Texture2D texture, out string errorMessage))
        {
            CompleteHandle(handle, onCompleted, RemoteImageResult.Fail(asset, cacheKey, RemoteImageError.DecodeError, errorMessage));
            yield break;
        }

        Sprite sprite = mode == RemoteImageLoadMode.Sprite
            ? ImageDecoder.CreateSprite(texture, cacheKey)
            : null;

        if (policy.UseMemoryCache)
        {
            mMemoryCache.Put(cacheKey, texture, sprite);
        }

        CompleteHandle(handle, onCompleted, BuildSuccessResult(asset, cacheKey, filePath, mode, texture, sprite));
    }

    /// <summary>
    /// When the last subscriber leaves, the entry is dropped and the task cancelled, so a later
    /// load for the key starts a fresh download.
    /// </summary>
    private void CancelSubscriber(string cacheKey, RemoteImageHandle handle)
    {
        if (string.IsNullOrWhiteSpace(cacheKey) || handle == null)
        {
            return;
        }

        if (!mPendingDownloads.TryGetValue(cacheKey, out PendingDownload pending))
        {
            return;
        }

        pending.Subscribers.RemoveAll(subscriber => subscriber.Handle == handle);
        if (pending.Subscribers.Count == 0)
        {
            if (mPendingDownloads.TryGetValue(cacheKey, out PendingDownload currentPending) && currentPending == pending)
            {
                mPendingDownloads.Remove(cacheKey);
            }

            pending.Task.Cancel();
        }
    }

    private static void NotifySubscribers(List<Subscriber> subscribers, RemoteImageResult result)
    {
        foreach (var subscriber in subscribers)
        {
            if (!subscriber.Handle.IsCanceled)
            {
                CompleteHandle(subscriber.Handle, subscriber.Callback, result);
            }
        }
    }

    /// <summary>
    /// Canceled handles get nothing, not even IsDone; IsDone is set before the callback runs, and a
    /// null callback is allowed, as the plain PreloadAsync passes.
    /// </summary>
    private static void CompleteHandle(RemoteImageHandle handle, Action<RemoteImageResult> callback, RemoteImageResult result)
    {
        if (handle == null || handle.IsCanceled)
        {
            return;
        }

        handle.IsDone = true;
        if (callback != null)
        {
            callback(result);
        }
    }

    private RemoteImageHandle CreateHandle()
    {
        return new RemoteImageHandle(mNextHandleId++);
    }

    /// <summary>
    /// Sprite reaches only Sprite subscribers even when a shared sprite exists; Texture and File
    /// subscribers get the texture whenever one was decoded.
    /// </summary>
    private static RemoteImageResult BuildSuccessResult(
        RemoteImageAsset asset,
        string cacheKey,
        string filePath,
        RemoteImageLoadMode mode,
        Texture2D texture,
        Sprite sprite)
    {
        return new RemoteImageResult
        {
            Success = true,
            Asset = asset,
            CacheKey = cacheKey,
            LocalFilePath = filePath,
            Texture = texture,
            Sprite = mode == RemoteImageLoadMode.Sprite ? sprite : null,
            Error = RemoteImageError.None
        };
    }

    /// <summary>
    /// Checks run in order (null asset, empty asset_id, URL not http or https, negative version)
    /// and the first failure wins; an empty variant passes and parses to Unknown.
    /// </summary>
    private static bool ValidateAsset(RemoteImageAsset asset, out RemoteImageError error, out string message)
    {
        error = RemoteImageError.None;
        message = string.Empty;

        if (asset == null)
        {
            error = RemoteImageError.InvalidAsset;
            message = "图片资源为空";
            return false;
        }

        if (string.IsNullOrWhiteSpace(asset.asset_id))
        {
            error = RemoteImageError.InvalidAsset;
            message = "图片 asset_id 为空";
            return false;
        }

        if (!RemoteImageUrlUtility.IsValidHttpUrl(asset.url))
        {
            error = RemoteImageError.InvalidUrl;
            message = $"图片 URL 无效: {asset.url}";
            return false;
        }

        if (asset.version < 0)
        {
            error = RemoteImageError.InvalidAsset;
            message = "图片 version 不能小于 0";
            return false;
        }

        return true;
    }
}
