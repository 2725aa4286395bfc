/*
 * Runtime state of the applied wallpaper. The current id, video mute and volume are persisted
 * through ISettingStorage and loaded in OnInit. The path, the applying flag, the fit mode and the
 * original snapshot exist only in memory.
 */
using QFramework;

/// <summary>
/// 当前壁纸运行时模型
/// </summary>
public class WallpaperRuntimeModel : AbstractModel
{
    private ISettingStorage mStorage;

    public BindableProperty<string> CurrentWallpaperId { get; } = new BindableProperty<string>(string.Empty);
    public BindableProperty<string> CurrentWallpaperPath { get; } = new BindableProperty<string>(string.Empty);
    public BindableProperty<bool> IsApplying { get; } = new BindableProperty<bool>(false);
    public BindableProperty<WallpaperFitMode> FitMode { get; } = new BindableProperty<WallpaperFitMode>(WallpaperFitMode.Fill);
    public BindableProperty<bool> VideoWallpaperMuted { get; } = new BindableProperty<bool>(false);
    public BindableProperty<int> VideoWallpaperVolume { get; } = new BindableProperty<int>(100);
    /// <summary>
    /// Set by WallpaperApplySystem before its first apply, when the service's capture succeeds.
    /// HasOriginalWallpaperSnapshot decides whether a restore is allowed.
    /// </summary>
    public WallpaperServiceSnapshot OriginalAppearanceSnapshot { get; set; }
    public bool HasOriginalWallpaperSnapshot => OriginalAppearanceSnapshot != null;

    protected override void OnInit()
    {
        mStorage = this.GetUtility<ISettingStorage>();
        // With no storage, the defaults remain, and the setters change the properties without
        // persisting them.
        if (mStorage == null)
        {
            return;
        }

        CurrentWallpaperId.Value = mStorage.Load("Setting_CurrentWallpaperId", string.Empty);
        VideoWallpaperMuted.Value = mStorage.Load("Setting_VideoWallpaperMuted", false);
        // A stored volume is clamped on load, so a stored 250 becomes 100.
        VideoWallpaperVolume.Value = ClampVolume(mStorage.Load("Setting_VideoWallpaperVolume", 100));
    }

    public void SetCurrentWallpaper(string wallpaperId)
    {
        CurrentWallpaperId.Value = wallpaperId ?? string.Empty;
        if (mStorage == null)
        {
            return;
        }

        // A blank id deletes the key instead of saving an empty value, so the next launch loads
        // the default empty id.
        if (string.IsNullOrWhiteSpace(CurrentWallpaperId.Value))
        {
            mStorage.DeleteKey("Setting_CurrentWallpaperId");
            return;
        }

        mStorage.Save("Setting_CurrentWallpaperId", CurrentWallpaperId.Value);
    }

    public void SetFitMode(WallpaperFitMode fitMode)
    {
        // The fit mode is not persisted. BuildApplyRequest reads it only on the next apply.
        FitMode.Value = fitMode;
    }

    public void SetVideoWallpaperMuted(bool muted)
    {
        VideoWallpaperMuted.Value = muted;
        mStorage?.Save("Setting_VideoWallpaperMuted", muted);
    }

    public void SetVideoWallpaperVolume(int volume)
    {
        var clampedVolume = ClampVolume(volume);
        VideoWallpaperVolume.Value = clampedVolume;
        mStorage?.Save("Setting_VideoWallpaperVolume", clampedVolume);
    }

    /// <summary>
    /// Limits volume to 0–100. For example, -5 becomes 0 and 150 becomes 100.
    /// </summary>
    private static int ClampVolume(int volume)
    {
        if (volume < 0)
        {
            return 0;
        }

        return volume <= 100 ? volume : 100;
    }
}
