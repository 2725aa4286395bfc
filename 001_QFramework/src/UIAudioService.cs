/*
 * Plays UI sound effects by semantic event, using a config asset that is loaded lazily and cached
 * in static state. Each Play call resolves the config entry, scales its volume by the caller's
 * factor and the user's click-volume setting, throttles repeats per event, and plays either a clip
 * variant or a named sound through AudioKit. A failed load leaves the cache empty, so the next
 * Play tries again with the same loader. ReleaseConfig drops the cache, the throttle history and
 * the loader, and the next Play reloads everything.
 */
using System.Collections.Generic;
using QFramework;
using UnityEngine;

/// <summary>
/// 全局轻量 UI 音效服务，和按钮点击、语音播报保持解耦。
/// </summary>
public static class UIAudioService
{
    /// <summary>
    /// UI 音效配置所在 AssetBundle 名。
    /// </summary>
    private const string ConfigBundleName = "uiaudioconfig_asset";

    /// <summary>
    /// UI 音效配置资产名。
    /// </summary>
    private const string ConfigAssetName = "UIAudioConfig";

    /// <summary>
    /// Unscaled time of the last sound played for each event, used for the MinimumInterval
    /// throttle.
    /// </summary>
    private static readonly Dictionary<UIAudioEvent, float> sLastPlayed = new Dictionary<UIAudioEvent, float>();
    private static UIAudioConfig sConfig;
    private static ResLoader sConfigLoader;
    private static bool sMissingConfigWarned;
    private static bool sMissingEntryWarned;
    private static string sLastConfigLoadError;

    /// <summary>
    /// 播放一个语义化 UI 音效。
    /// </summary>
    public static void Play(UIAudioEvent audioEvent, float volumeScale = 1f)
    {
        if (audioEvent == UIAudioEvent.None)
        {
            return;
        }

        UIAudioConfig config = GetConfig();
        if (config == null)
        {
            if (!sMissingConfigWarned)
            {
                sMissingConfigWarned = true;
            }
            return;
        }

        // An entry is usable when it has at least one clip or a non-blank SoundName. Anything else
        // is skipped without playing a sound.
        if (!config.TryGetEntry(audioEvent, out UIAudioEntry entry) || entry == null ||
            ((entry.Clips == null || entry.Clips.Length == 0) && string.IsNullOrWhiteSpace(entry.SoundName)))
        {
            if (!sMissingEntryWarned)
            {
                sMissingEntryWarned = true;
            }
            return;
        }

        // Example: entry volume 1, volumeScale 1 and user volume 0.5 give 1 × 1 × 0.5 × 0.8 = 0.4.
        // A user volume of 0 stops here.
        float finalVolume = Mathf.Clamp01(entry.Volume * Mathf.Clamp01(volumeScale) * ResolveUserVolume() * 0.8f);
        if (finalVolume <= 0f)
        {
            return;
        }

        float now = Time.unscaledTime;
        // Throttling uses unscaled time, so it still works while the game is paused through
        // timeScale.
        if (sLastPlayed.TryGetValue(audioEvent, out float lastPlayed) && now - lastPlayed < entry.MinimumInterval)
        {
            return;
        }
        AudioClip clip = entry.NextClip();
        // When clips are configured, a null result counts as a broken reference and nothing plays.
        // With no clips, playback falls through to SoundName.
        if (entry.Clips != null && entry.Clips.Length > 0 && clip == null)
        {
            Debug.LogError($"[UIAudioService] 音效变体引用丢失：{audioEvent}");
            return;
        }
        // The timestamp is recorded only once a sound is about to play, so calls dropped earlier
        // do not restart the interval.
        sLastPlayed[audioEvent] = now;
        if (clip != null)
        {
            AudioKit.PlaySound(clip, volume: finalVolume);
        }
        else
        {
            AudioKit.PlaySound(entry.SoundName, volume: finalVolume);
        }
    }

    /// <summary>
    /// 从用户设置读取 UI 点击音效音量；读取失败时使用最大音量。
    /// </summary>
    private static float ResolveUserVolume()
    {
        try
        {
            // Any failure reading the setting, including an exception, falls back to full volume
            // rather than muting UI sounds.
            SettingModel settings = GameApp.Interface.GetModel<SettingModel>();
            return settings != null ? Mathf.Clamp01(settings.ClickSoundVolume.Value) : 1f;
        }
        catch
        {
            return 1f;
        }
    }

    /// <summary>
    /// 释放缓存的配置引用，让配置资源可以被正常释放。
    /// </summary>
    public static void ReleaseConfig()
    {
        sConfig = null;
        sMissingConfigWarned = false;
        sMissingEntryWarned = false;
        sLastConfigLoadError = null;
        sLastPlayed.Clear();
        // Returns the loader to QFramework's cache, so the next GetConfig allocates a fresh one.
        sConfigLoader?.Recycle2Cache();
        sConfigLoader = null;
    }

    private static UIAudioConfig GetConfig()
    {
        if (sConfig != null)
        {
            return sConfig;
        }

        // The loader is kept across failed loads and reused on the next attempt.
        if (sConfigLoader == null)
        {
            sConfigLoader = ResLoader.Allocate();
        }

        sConfig = LoadConfigSafely();
        if (sConfig != null)
        {
            sConfig.RebuildCache();
        }
        return sConfig;
    }

    /// <summary>
    /// Tries three lookups in order: bundle and asset together, the asset name alone, and then the
    /// bundle name used as an asset name. The first non-null result wins.
    /// </summary>
    private static UIAudioConfig LoadConfigSafely()
    {
        if (TryLoadConfigByBundleAndAsset(ConfigBundleName, ConfigAssetName, out UIAudioConfig config))
        {
            return config;
        }

        if (TryLoadConfigByAssetName(ConfigAssetName, out config))
        {
            return config;
        }

        if (TryLoadConfigByAssetName(ConfigBundleName, out config))
        {
            return config;
        }

        return null;
    }

    private static bool TryLoadConfigByAssetName(string assetName, out UIAudioConfig config)
    {
        config = null;
        if (string.IsNullOrWhiteSpace(assetName))
        {
            return false;
        }

        try
        {
            // Exceptions are caught and recorded so that a missing asset only yields false for
            // this lookup.
            config = sConfigLoader.LoadSync<UIAudioConfig>(assetName);
            return config != null;
        }
        catch (System.Exception ex)
        {
            RecordConfigLoadError(assetName, null, ex);
            return false;
        }
    }

    private static bool TryLoadConfigByBundleAndAsset(string bundleName, string assetName, out UIAudioConfig config)
    {
        config = null;
        if (string.IsNullOrWhiteSpace(bundleName) || string.IsNullOrWhiteSpace(assetName))
        {
            return false;
        }

        try
        {
            config = sConfigLoader.LoadSync<UIAudioConfig>(bundleName, assetName);
            return config != null;
        }
        catch (System.Exception ex)
        {
            RecordConfigLoadError(assetName, bundleName, ex);
            return false;
        }
    }

    private static void RecordConfigLoadError(string assetName, string bundleName, System.Exception exception)
    {
        string assetRef = string.IsNullOrWhiteSpace(bundleName)
            ? $"AssetName={assetName}"
            : $"BundleName={bundleName}, AssetName={assetName}";
        sLastConfigLoadError = $" 最后一次加载异常：{assetRef}，{exception.GetType().Name}：{exception.Message}";
    }
}
