/*
 * Holds the wallpaper overview: the item list, a state snapshot, and bindable loading, selected
 * and current ids. UpdateOverview maps server data, and ReplaceOverview takes an already built
 * list. Both order unlocked items first, sync CurrentWallpaperId from the snapshot and stamp the
 * load time. The apply system reads items through TryGetWallpaperById and writes the current id
 * through SetCurrentWallpaperId.
 */
using System;
using System.Collections.Generic;
using QFramework;

/// <summary>
/// 壁纸总览数据模型
/// </summary>
public class WallpaperLibraryModel : AbstractModel
{
    public BindableProperty<bool> IsLoading { get; } = new BindableProperty<bool>(false);
    public BindableProperty<string> SelectedWallpaperId { get; } = new BindableProperty<string>(string.Empty);
    public BindableProperty<string> CurrentWallpaperId { get; } = new BindableProperty<string>(string.Empty);
    public long LastLoadedAtUnixSeconds { get; private set; }
    public WallpaperLibraryStateSnapshot StateSnapshot { get; private set; } = new WallpaperLibraryStateSnapshot();
    public List<WallpaperLibraryItem> Wallpapers { get; private set; } = new List<WallpaperLibraryItem>();

    /// <summary>
    /// Becomes false after UpdateOverview(null), which empties the list.
    /// </summary>
    public bool HasOverviewData => Wallpapers != null && Wallpapers.Count > 0;

    protected override void OnInit()
    {
    }

    public void SetLoading(bool value)
    {
        IsLoading.Value = value;
    }

    public void SetSelectedWallpaperId(string wallpaperId)
    {
        SelectedWallpaperId.Value = wallpaperId ?? string.Empty;
    }

    public void SetCurrentWallpaperId(string wallpaperId)
    {
        CurrentWallpaperId.Value = wallpaperId ?? string.Empty;
        // The id is kept in both places, so StateSnapshot matches the bindable property.
        StateSnapshot.CurrentWallpaperId = wallpaperId ?? string.Empty;
    }

    public bool TryGetWallpaperById(string wallpaperId, out WallpaperLibraryItem wallpaper)
    {
        wallpaper = null;
        if (string.IsNullOrWhiteSpace(wallpaperId))
        {
            return false;
        }

        // Linear scan with ordinal comparison. With duplicate ids, the first entry in the sorted
        // list wins, and null entries are skipped.
        for (var i = 0; i < Wallpapers.Count; i++)
        {
            var item = Wallpapers[i];
            if (item == null || !string.Equals(item.WallpaperId, wallpaperId, StringComparison.Ordinal))
            {
                continue;
            }

            wallpaper = item;
            return true;
        }

        return false;
    }

    public void UpdateOverview(WallpaperOverviewResponseData data)
    {
        if (data == null)
        {
            // Null data still counts as a load and updates the timestamp. SelectedWallpaperId is
            // not reset.
            StateSnapshot = new WallpaperLibraryStateSnapshot();
            Wallpapers = new List<WallpaperLibraryItem>();
            CurrentWallpaperId.Value = string.Empty;
            LastLoadedAtUnixSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return;
        }

        StateSnapshot = WallpaperLibraryStateSnapshot.FromOverviewData(data);
        Wallpapers = MapWallpapers(data.Definitions);
        CurrentWallpaperId.Value = StateSnapshot.CurrentWallpaperId ?? string.Empty;
        LastLoadedAtUnixSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    public void ReplaceOverview(WallpaperLibraryStateSnapshot snapshot, List<WallpaperLibraryItem> wallpapers)
    {
        StateSnapshot = snapshot ?? new WallpaperLibraryStateSnapshot();
        // A list of 0 or 1 items is kept as the same instance, and null becomes a new empty list.
        Wallpapers = SortWallpapersByUnlockStatus(wallpapers);
        CurrentWallpaperId.Value = StateSnapshot.CurrentWallpaperId ?? string.Empty;
        LastLoadedAtUnixSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    private static List<WallpaperLibraryItem> MapWallpapers(List<WallpaperDefinitionDto> definitions)
    {
        var wallpapers = new List<WallpaperLibraryItem>();
        if (definitions == null)
        {
            return wallpapers;
        }

        for (var i = 0; i < definitions.Count; i++)
        {
            var dto = definitions[i];
            if (dto == null)
            {
                continue;
            }

            wallpapers.Add(WallpaperLibraryItem.FromDto(dto));
        }

        return SortWallpapersByUnlockStatus(wallpapers);
    }

    private static List<WallpaperLibraryItem> SortWallpapersByUnlockStatus(List<WallpaperLibraryItem> wallpapers)
    {
        if (wallpapers == null || wallpapers.Count <= 1)
        {
            return wallpapers ?? new List<WallpaperLibraryItem>();
        }

        // Stable partition in which each group keeps its order. For example, [L1, U1, L2, U2]
        // becomes [U1, U2, L1, L2]. Null entries count as locked and are kept.
        var unlockedWallpapers = new List<WallpaperLibraryItem>(wallpapers.Count);
        var lockedWallpapers = new List<WallpaperLibraryItem>(wallpapers.Count);
        for (var i = 0; i < wallpapers.Count; i++)
        {
            var wallpaper = wallpapers[i];
            if (wallpaper != null && wallpaper.IsUnlocked)
            {
                unlockedWallpapers.Add(wallpaper);
            }
            else
            {
                lockedWallpapers.Add(wallpaper);
            }
        }

        unlockedWallpapers.AddRange(lockedWallpapers);
        return unlockedWallpapers;
    }
}
