/*
 * Data objects passed between the wallpaper systems and the service, plus a command that forwards
 * "close current wallpaper" to WallpaperApplySystem.
 */
using System;
using QFramework;

/// <summary>
/// 系统壁纸应用命令数据
/// </summary>
[Serializable]
public sealed class WallpaperApplyCommandData
{
    /// <summary>
    /// The library item itself. The download system takes it to find or fetch the file, and
    /// validation reads its IsUnlocked.
    /// </summary>
    public WallpaperLibraryItem Wallpaper;
    public string WallpaperId = string.Empty;
    public string DisplayName = string.Empty;
    public string MediaType = "image";
    public RemoteImageAsset MediaAsset;
    public RemoteImageAsset ThumbnailAsset;
    public RemoteImageAsset PreviewAsset;
}

/// <summary>
/// 系统壁纸应用请求
/// </summary>
[Serializable]
public sealed class WallpaperApplyRequest
{
    public string WallpaperId = string.Empty;
    public string ResourcePath = string.Empty;
    public WallpaperFitMode FitMode;
    public bool MirrorHorizontally;
    public bool VideoMuted;
    /// <summary>
    /// The default of 100 is replaced by BuildApplyRequest with the runtime model's volume, which
    /// is clamped to 0–100.
    /// </summary>
    public int VideoVolume = 100;
}

/// <summary>
/// 关闭当前壁纸命令
/// </summary>
public sealed class CloseCurrentWallpaperCommand : AbstractCommand
{
    public Action OnSuccess;
    public Action<string> OnError;

    /// <summary>
    /// Either callback may be left null, because the apply system invokes them with ?.Invoke.
    /// </summary>
    protected override void OnExecute()
    {
        this.GetSystem<WallpaperApplySystem>().CloseCurrentWallpaper(OnSuccess, OnError);
    }
}
