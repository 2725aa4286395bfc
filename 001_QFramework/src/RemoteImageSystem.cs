/*
 * Registers the remote image pipeline as a QFramework system: OnInit builds the memory cache,
 * initializes the disk cache, creates the download queue on the shared runtime driver and hands
 * all three to a RemoteImageService, to which every public method delegates.
 * AIRuntimeDriver.CreateIfNeeded must run first because both the queue and the service take
 * AIRuntimeDriver.Instance.
 */
using System;
using QFramework;
using UnityEngine;

public class RemoteImageSystem : AbstractSystem
{
    private RemoteImageService mService;
    private MemoryImageCache mMemoryCache;
    private DiskImageCache mDiskCache;
    private ImageDownloadQueue mDownloadQueue;

    protected override void OnInit()
    {
        AIRuntimeDriver.CreateIfNeeded();

        mMemoryCache = new MemoryImageCache(512);
        mDiskCache = new DiskImageCache();
        // Initialize runs before the service is built, so the first load meets an initialized disk
        // cache.
        mDiskCache.Initialize();
        mDownloadQueue = new ImageDownloadQueue(AIRuntimeDriver.Instance, 5);
        mService = new RemoteImageService(
            AIRuntimeDriver.Instance,
            mMemoryCache,
            mDiskCache,
            mDownloadQueue);
    }

    protected override void OnDeinit()
    {
        // Saves the disk index and clears memory only; cached files on disk are left in place.
        mDiskCache?.SaveIndex();
        mMemoryCache?.Clear();
    }

    /// <summary>
    /// These wrappers dereference mService unchecked, so they need OnInit to have run.
    /// </summary>
    public RemoteImageHandle LoadSpriteAsync(RemoteImageAsset asset, Action<RemoteImageResult> onCompleted)
    {
        return mService.LoadSpriteAsync(asset, onCompleted);
    }

    public RemoteImageHandle LoadTextureAsync(RemoteImageAsset asset, Action<RemoteImageResult> onCompleted)
    {
        return mService.LoadTextureAsync(asset, onCompleted);
    }

    public RemoteImageHandle LoadFileAsync(RemoteImageAsset asset, Action<RemoteImageResult> onCompleted)
    {
        return mService.LoadFileAsync(asset, onCompleted);
    }

    public void PreloadAsync(System.Collections.Generic.IEnumerable<RemoteImageAsset> assets)
    {
        mService.PreloadAsync(assets);
    }

    public void PreloadAsync(
        System.Collections.Generic.IEnumerable<RemoteImageAsset> assets,
        Action<int, int> onProgress,
        Action onSuccess,
        Action<string> onError)
    {
        mService.PreloadAsync(assets, onProgress, onSuccess, onError);
    }

    public void RetainMemory(string cacheKey)
    {
        mService.RetainMemory(cacheKey);
    }

    public void ReleaseMemory(string cacheKey)
    {
        mService.ReleaseMemory(cacheKey);
    }

    public void ClearMemoryCache()
    {
        mService.ClearMemoryCache();
    }

    public void ClearDiskCache()
    {
        mService.ClearDiskCache();
    }

    public bool TryGetCachedFile(RemoteImageAsset asset, out string localPath)
    {
        // Unlike the other wrappers, this one returns false with an empty path when called before
        // OnInit.
        localPath = string.Empty;
        return mService != null && mService.TryGetCachedFile(asset, out localPath);
    }
}
