/*
 * Current wallpaper id as reported in the overview data. Null data or a null id become an empty
 * string.
 */
using System;

/// <summary>
/// 壁纸当前状态快照
/// </summary>
[Serializable]
public class WallpaperLibraryStateSnapshot
{
    public string CurrentWallpaperId = string.Empty;

    public static WallpaperLibraryStateSnapshot FromOverviewData(WallpaperOverviewResponseData data)
    {
        if (data == null)
        {
            return new WallpaperLibraryStateSnapshot();
        }

        return new WallpaperLibraryStateSnapshot
        {
            CurrentWallpaperId = data.CurrentWallpaperId ?? string.Empty
        };
    }
}
