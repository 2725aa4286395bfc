/*
 * Keeps one download task state for each cache key. GetOrCreateTask creates or reuses a task and
 * refreshes its wallpaper id and asset. SetTaskState records status, path and error. GetStatus
 * finds a task's status from an asset by deriving its key with RemoteImageHashUtility.
 */
using System.Collections.Generic;
using QFramework;

/// <summary>
/// 壁纸下载状态模型
/// </summary>
public class WallpaperDownloadModel : AbstractModel
{
    private readonly Dictionary<string, WallpaperDownloadTaskState> mTasksByCacheKey = new Dictionary<string, WallpaperDownloadTaskState>();

    protected override void OnInit()
    {
    }

    public bool TryGetTask(string cacheKey, out WallpaperDownloadTaskState task)
    {
        task = null;
        // A blank key returns false with task left null, and does not touch the dictionary.
        return !string.IsNullOrWhiteSpace(cacheKey) &&
               mTasksByCacheKey.TryGetValue(cacheKey, out task);
    }

    public WallpaperDownloadTaskState GetOrCreateTask(string wallpaperId, RemoteImageAsset asset, string cacheKey)
    {
        if (string.IsNullOrWhiteSpace(cacheKey))
        {
            return null;
        }

        // A stored null entry is replaced as well, as if it were missing.
        if (!mTasksByCacheKey.TryGetValue(cacheKey, out var task) || task == null)
        {
            task = new WallpaperDownloadTaskState
            {
                CacheKey = cacheKey
            };
            mTasksByCacheKey[cacheKey] = task;
        }

        // An existing task takes the latest caller's id and asset, so callers with the same cache
        // key share and overwrite one task.
        task.WallpaperId = wallpaperId ?? string.Empty;
        task.Asset = asset;
        return task;
    }

    public WallpaperDownloadStatus GetStatus(RemoteImageAsset asset)
    {
        var cacheKey = RemoteImageHashUtility.BuildCacheKey(asset);
        // An asset with no task, or whose key is blank, reports None.
        return TryGetTask(cacheKey, out var task) && task != null ? task.Status : WallpaperDownloadStatus.None;
    }

    public void SetTaskState(WallpaperDownloadTaskState task, WallpaperDownloadStatus status, string localFilePath, string errorMessage)
    {
        if (task == null)
        {
            return;
        }

        task.Status = status;
        task.LocalFilePath = localFilePath ?? string.Empty;
        task.ErrorMessage = errorMessage ?? string.Empty;
    }
}
