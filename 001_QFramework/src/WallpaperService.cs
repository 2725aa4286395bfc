/*
 * Plain data holders: a snapshot of a wallpaper path with two string style settings, and the
 * success, path and error of an apply.
 */
using Microsoft.Win32;
using UnityEngine;
using UnityEngine.Networking;

public sealed class WallpaperServiceSnapshot
{
    public string WallpaperPath = string.Empty;
    public string WallpaperStyleValue = "10";
    public string TileWallpaperValue = "0";
}

public sealed class WallpaperServiceResult
{
    public bool Success;
    public string AppliedWallpaperPath = string.Empty;
    public string ErrorMessage = string.Empty;
}
