/*
 * Queues wallpaper media downloads, runs at most two at a time, and merges repeat requests for the
 * same media by cache key so that later callers attach their callbacks to the existing request.
 * EnqueueDownload validates the wallpaper and finishes at once if the file is already on disk.
 * Otherwise it marks the task Queued in the download model and pumps the FIFO queue through
 * TryStartNextDownloads. StartDownload either completes local-path assets immediately or hands the
 * asset to RemoteImageSystem, whose callback ends in OnDownloadCompleted, which frees the slot and
 * pumps the queue again. Every status change is written to the model and then broadcast as a
 * WallpaperDownloadStateChangedEvent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using QFramework;
using UnityEngine;

public class WallpaperDownloadSystem : AbstractSystem
{
    /// <summary>
    /// Caps the number of entries in mRunningRequests; a third request stays in mWaitingRequests
    /// until a completion frees a slot.
    /// </summary>
    private const int MaxConcurrentDownloadCount = 2;

    /// <summary>
    /// FIFO of requests that have not started yet; entries that fail the checks in
    /// TryStartNextDownloads are discarded when dequeued.
    /// </summary>
    private readonly Queue<WallpaperDownloadRequest> mWaitingRequests = new Queue<WallpaperDownloadRequest>();
    /// <summary>
    /// Every live request, whether queued or running, keyed by cache key; EnqueueDownload uses it
    /// to merge duplicates and GetDownloadHandle reads it; OnDownloadCompleted removes the entry.
    /// </summary>
    private readonly Dictionary<string, WallpaperDownloadRequest> mRequestsByCacheKey = new Dictionary<string, WallpaperDownloadRequest>();
    /// <summary>
    /// Only the requests handed to RemoteImageSystem; its size is what MaxConcurrentDownloadCount
    /// limits.
    /// </summary>
    private readonly Dictionary<string, WallpaperDownloadRequest> mRunningRequests = new Dictionary<string, WallpaperDownloadRequest>();

    private WallpaperDownloadModel mDownloadModel;
    private RemoteImageSystem mRemoteImageSystem;

    /// <summary>
    /// Both dependencies are fetched here, so the system must be initialised before
    /// EnqueueDownload, which uses mDownloadModel without a null check.
    /// </summary>
    protected override void OnInit()
    {
        mDownloadModel = this.GetModel<WallpaperDownloadModel>();
        mRemoteImageSystem = this.GetSystem<RemoteImageSystem>();
    }

    /// <summary>
    /// Checks a local or non-http url first and answers with File.Exists; only http urls fall
    /// through to the remote image cache. A local path that resolves but is missing returns false
    /// with localPath still set, and the cache is not consulted.
    /// </summary>
    public bool IsDownloaded(WallpaperLibraryItem wallpaper, out string localPath)
    {
        localPath = string.Empty;
        RemoteImageAsset media = wallpaper != null ? wallpaper.MediaAsset : null;
        if (media == null)
        {
            return false;
        }

        if (TryResolveLocalAssetPath(media, out localPath))
        {
            return File.Exists(localPath);
        }

        if (mRemoteImageSystem != null && mRemoteImageSystem.TryGetCachedFile(media, out localPath))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// The disk check wins over the model, so a file that is present reports Downloaded even if the
    /// model still holds Failed or Queued.
    /// </summary>
    public WallpaperDownloadStatus GetDownloadStatus(WallpaperLibraryItem wallpaper)
    {
        if (wallpaper == null || wallpaper.MediaAsset == null)
        {
            return WallpaperDownloadStatus.None;
        }

        string localPath;
        if (IsDownloaded(wallpaper, out localPath))
        {
            return WallpaperDownloadStatus.Downloaded;
        }

        return mDownloadModel != null
            ? mDownloadModel.GetStatus(wallpaper.MediaAsset)
            : WallpaperDownloadStatus.None;
    }

    /// <summary>
    /// Returns null while the request is still queued, because Handle is assigned only in
    /// StartDownload, and also after completion, because the cache-key entry has been removed by
    /// then.
    /// </summary>
    public RemoteImageHandle GetDownloadHandle(WallpaperLibraryItem wallpaper)
    {
        if (wallpaper == null || wallpaper.MediaAsset == null)
        {
            return null;
        }

        string cacheKey = RemoteImageHashUtility.BuildCacheKey(wallpaper.MediaAsset);
        WallpaperDownloadRequest request;
        return mRequestsByCacheKey.TryGetValue(cacheKey, out request) ? request.Handle : null;
    }

    /// <summary>
    /// onError or onDownloaded may run synchronously inside this call: on validation failure, when
    /// the file is already present, or when a local-path asset is started straight from the queue.
    /// </summary>
    public void EnqueueDownload(WallpaperLibraryItem wallpaper, Action<string> onDownloaded, Action<string> onError)
    {
        string validationError;
        if (!TryValidateDownloadRequest(wallpaper, out validationError))
        {
            onError?.Invoke(validationError);
            return;
        }

        string localPath;
        if (IsDownloaded(wallpaper, out localPath))
        {
            MarkDownloaded(wallpaper, localPath);
            onDownloaded?.Invoke(localPath);
            return;
        }

        RemoteImageAsset media = wallpaper.MediaAsset;
        string cacheKey = RemoteImageHashUtility.BuildCacheKey(media);
        if (string.IsNullOrWhiteSpace(cacheKey))
        {
            onError?.Invoke("壁纸下载缓存 key 为空");
            return;
        }

        WallpaperDownloadTaskState taskState = mDownloadModel.GetOrCreateTask(wallpaper.WallpaperId, media, cacheKey);
        if (taskState == null)
        {
            onError?.Invoke("创建壁纸下载任务失败");
            return;
        }

        // A task the model reports as in progress is joined if a live request exists for its key.
        // If no request exists, the task is marked Failed and then rebuilt below as a fresh
        // request.
        if (taskState.Status == WallpaperDownloadStatus.Downloading || taskState.Status == WallpaperDownloadStatus.Queued)
        {
            WallpaperDownloadRequest runningRequest;
            if (mRequestsByCacheKey.TryGetValue(cacheKey, out runningRequest) && runningRequest != null)
            {
                runningRequest.AddCallbacks(onDownloaded, onError);
                return;
            }

            // This Failed state is not broadcast; it is overwritten by Queued a few lines later.
            mDownloadModel.SetTaskState(taskState, WallpaperDownloadStatus.Failed, string.Empty, "下载任务已丢失，重新入队");
        }

        WallpaperDownloadRequest request = new WallpaperDownloadRequest
        {
            Wallpaper = wallpaper,
            CacheKey = cacheKey,
            TaskState = taskState
        };
        request.AddCallbacks(onDownloaded, onError);

        mDownloadModel.SetTaskState(taskState, WallpaperDownloadStatus.Queued, string.Empty, string.Empty);
        SendStateChanged(taskState);

        // Registered before TryStartNextDownloads, so a synchronous completion can remove it
        // again.
        mRequestsByCacheKey[cacheKey] = request;
        mWaitingRequests.Enqueue(request);
        // Starts this request right away only if fewer than two downloads are running.
        TryStartNextDownloads();
    }

    /// <summary>
    /// Checks run in order, and the first failing one sets the error message. Local assets whose
    /// file is missing are rejected here, so StartDownload's local shortcut only sees paths that
    /// existed at validation time.
    /// </summary>
    private bool TryValidateDownloadRequest(WallpaperLibraryItem wallpaper, out string error)
    {
        if (wallpaper == null)
        {
            error = "壁纸为空";
            return false;
        }

        if (!wallpaper.IsUnlocked)
        {
            error = "壁纸尚未解锁，不能下载";
            return false;
        }

        if (wallpaper.MediaAsset == null)
        {
            error = "壁纸缺少 media 资源";
            return false;
        }

        if (string.IsNullOrWhiteSpace(wallpaper.MediaAsset.url))
        {
            error = "壁纸 media 资源 URL 为空";
            return false;
        }

        string localPath;
        // Applies only to urls that TryResolveLocalAssetPath treats as local; http urls pass this
        // check.
        if (TryResolveLocalAssetPath(wallpaper.MediaAsset, out localPath) && !File.Exists(localPath))
        {
            error = "壁纸本地文件不存在: " + localPath;
            return false;
        }

        error = string.Empty;
        return true;
    }

    private void TryStartNextDownloads()
    {
        // Discarded entries do not use a slot, so the loop keeps dequeuing until two are running
        // or the queue is empty.
        while (mRunningRequests.Count < MaxConcurrentDownloadCount && mWaitingRequests.Count > 0)
        {
            WallpaperDownloadRequest request = mWaitingRequests.Dequeue();
            if (request == null || request.Wallpaper == null || request.TaskState == null || mRunningRequests.ContainsKey(request.CacheKey))
            {
                continue;
            }

            StartDownload(request);
        }
    }

    /// <summary>
    /// Local assets skip mRunningRequests and complete at once. Because OnDownloadCompleted calls
    /// TryStartNextDownloads again, this nests a second pump inside the outer loop, which then
    /// rechecks both counts.
    /// </summary>
    private void StartDownload(WallpaperDownloadRequest request)
    {
        string localPath;
        if (TryResolveLocalAssetPath(request.Wallpaper.MediaAsset, out localPath))
        {
            OnDownloadCompleted(
                request,
                new RemoteImageResult
                {
                    Success = true,
                    Asset = request.Wallpaper.MediaAsset,
                    CacheKey = request.CacheKey,
                    LocalFilePath = localPath
                });
            return;
        }

        // Recorded as running before LoadFileAsync so that a callback firing during that call
        // finds the entry to remove and the concurrency count stays correct.
        mRunningRequests[request.CacheKey] = request;
        mDownloadModel.SetTaskState(request.TaskState, WallpaperDownloadStatus.Downloading, string.Empty, string.Empty);
        SendStateChanged(request.TaskState);

        request.Handle = mRemoteImageSystem.LoadFileAsync(
            request.Wallpaper.MediaAsset,
            result => OnDownloadCompleted(request, result));

        // The state is broadcast again now that Handle is set, so a listener calling
        // GetDownloadHandle receives a handle. If the callback already ran during LoadFileAsync,
        // the status is no longer Downloading and the repeat is skipped.
        if (request.TaskState.Status == WallpaperDownloadStatus.Downloading)
        {
            SendStateChanged(request.TaskState);
        }
    }

    /// <summary>
    /// Handles both real downloads and the local-path shortcut from StartDownload.
    /// </summary>
    private void OnDownloadCompleted(WallpaperDownloadRequest request, RemoteImageResult result)
    {
        if (request == null)
        {
            return;
        }

        // The request is removed before callbacks run, so a callback that enqueues the same
        // wallpaper again creates a new request instead of joining this finished one.
        mRunningRequests.Remove(request.CacheKey);
        mRequestsByCacheKey.Remove(request.CacheKey);

        // The request counts as failed on a null result, Success false, or an empty path. The
        // error falls back to a generic message when the result carries none.
        if (result == null || !result.Success || string.IsNullOrWhiteSpace(result.LocalFilePath))
        {
            string error = result != null && !string.IsNullOrWhiteSpace(result.ErrorMessage)
                ? result.ErrorMessage
                : "壁纸下载失败";
            mDownloadModel.SetTaskState(request.TaskState, WallpaperDownloadStatus.Failed, string.Empty, error);
            SendStateChanged(request.TaskState);
            request.NotifyError(error);
            // Frees the slot for the next waiting request even on failure.
            TryStartNextDownloads();
            return;
        }

        mDownloadModel.SetTaskState(
            request.TaskState,
            WallpaperDownloadStatus.Downloaded,
            result.LocalFilePath,
            string.Empty);
        SendStateChanged(request.TaskState);
        request.NotifyDownloaded(result.LocalFilePath);
        TryStartNextDownloads();
    }

    /// <summary>
    /// Used when the file is already present before any download. It creates the task if needed, so
    /// the model records the path and listeners get a Downloaded event.
    /// </summary>
    private void MarkDownloaded(WallpaperLibraryItem wallpaper, string localPath)
    {
        string cacheKey = RemoteImageHashUtility.BuildCacheKey(wallpaper.MediaAsset);
        WallpaperDownloadTaskState taskState = mDownloadModel.GetOrCreateTask(wallpaper.WallpaperId, wallpaper.MediaAsset, cacheKey);
        mDownloadModel.SetTaskState(taskState, WallpaperDownloadStatus.Downloaded, localPath, string.Empty);
        SendStateChanged(taskState);
    }

    /// <summary>
    /// The event copies the task's fields at send time, so later changes to the task do not alter
    /// events already sent.
    /// </summary>
    private void SendStateChanged(WallpaperDownloadTaskState taskState)
    {
        if (taskState == null)
        {
            return;
        }

        this.SendEvent(new WallpaperDownloadStateChangedEvent
        {
            WallpaperId = taskState.WallpaperId,
            CacheKey = taskState.CacheKey,
            Status = taskState.Status,
            LocalFilePath = taskState.LocalFilePath,
            ErrorMessage = taskState.ErrorMessage
        });
    }

    private static bool TryResolveLocalAssetPath(RemoteImageAsset asset, out string localPath)
    {
        localPath = string.Empty;
        if (asset == null || string.IsNullOrWhiteSpace(asset.url))
        {
            return false;
        }

        Uri uri;
        if (Uri.TryCreate(asset.url, UriKind.Absolute, out uri) && uri.IsFile)
        {
            localPath = uri.LocalPath;
            return true;
        }

        if (!RemoteImageUrlUtility.IsValidHttpUrl(asset.url))
        {
            localPath = asset.url;
            return true;
        }

        return false;
    }

    /// <summary>
    /// One instance per cache key; it fans a single download result out to every caller that
    /// enqueued the same media.
    /// </summary>
    private sealed class WallpaperDownloadRequest
    {
        private readonly List<Action<string>> mDownloadedCallbacks = new List<Action<string>>();
        private readonly List<Action<string>> mErrorCallbacks = new List<Action<string>>();

        public WallpaperLibraryItem Wallpaper;
        public string CacheKey;
        public WallpaperDownloadTaskState TaskState;
        /// <summary>
        /// Assigned only when a remote load starts; stays null for local-path completions.
        /// </summary>
        public RemoteImageHandle Handle;

        public void AddCallbacks(Action<string> onDownloaded, Action<string> onError)
        {
            if (onDownloaded != null)
            {
                mDownloadedCallbacks.Add(onDownloaded);
            }

            if (onError != null)
            {
                mErrorCallbacks.Add(onError);
            }
        }

        /// <summary>
        /// Callbacks run in the order they were added.
        /// </summary>
        public void NotifyDownloaded(string localPath)
        {
            for (int i = 0; i < mDownloadedCallbacks.Count; i++)
            {
                mDownloadedCallbacks[i]?.Invoke(localPath);
            }
        }

        public void NotifyError(string error)
        {
            for (int i = 0; i < mErrorCallbacks.Count; i++)
            {
                mErrorCallbacks[i]?.Invoke(error);
            }
        }
    }
}
