using System;

/// <summary>
/// 客户端壁纸下载任务状态，描述单个壁纸资源的下载生命周期。
/// </summary>
[Serializable]
public class WallpaperDownloadTaskState
{
    /// <summary>
    /// 远程图片资源描述。
    /// </summary>
    public RemoteImageAsset Asset;

    /// <summary>当前任务所处的壁纸下载状态。</summary>
    public WallpaperDownloadStatus Status;

    /// <summary>该任务对应的壁纸 ID。</summary>
    public string WallpaperId = string.Empty;

    /// <summary>任务对应的缓存键。</summary>
    public string CacheKey = string.Empty;

    /// <summary>最近一次缓存成功的本地文件路径。</summary>
    public string LocalFilePath = string.Empty;

    /// <summary>下载或缓存失败时的错误信息。空表示无错误。</summary>
    public string ErrorMessage = string.Empty;
}
