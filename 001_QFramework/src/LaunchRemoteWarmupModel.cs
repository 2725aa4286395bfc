/*
 * Holds the state of the launch-time remote warmup: its stage, a completed/total counter, an error
 * text and the manifest's image and audio groups. A run calls BeginWarmup first to reset
 * everything, then ApplyManifest once the manifest arrives. UpdateDownloadProgress follows as
 * downloads report, and the run ends with MarkCompleted or MarkFailed. Groups are normalized on
 * arrival, so later readers meet no null group, key, name or asset array. CreateViewState turns
 * the counters into a 0–1 progress snapshot for display.
 */
using System;
using System.Collections.Generic;
using QFramework;

public class LaunchRemoteWarmupModel : AbstractModel
{
    public LaunchRemoteWarmupStage Stage { get; private set; }
    public int CompletedCount { get; private set; }
    public int TotalCount { get; private set; }
    public string ErrorMessage { get; private set; } = string.Empty;
    public string GeneratedAtUtc { get; private set; } = string.Empty;
    public List<LaunchRemoteWarmupAssetGroup> AssetGroups { get; private set; } =
        new List<LaunchRemoteWarmupAssetGroup>();
    public List<LaunchRemoteWarmupAudioGroup> AudioGroups { get; private set; } =
        new List<LaunchRemoteWarmupAudioGroup>();

    protected override void OnInit()
    {
    }

    /// <summary>
    /// Resets every field and enters LoadingManifest. New group lists are assigned rather than the
    /// old ones cleared, so a list a caller took from a previous run stays as it was.
    /// </summary>
    public void BeginWarmup()
    {
        Stage = LaunchRemoteWarmupStage.LoadingManifest;
        CompletedCount = 0;
        TotalCount = 0;
        ErrorMessage = string.Empty;
        GeneratedAtUtc = string.Empty;
        AssetGroups = new List<LaunchRemoteWarmupAssetGroup>();
        AudioGroups = new List<LaunchRemoteWarmupAudioGroup>();
    }

    /// <summary>
    /// Accepts a null manifest, which yields empty groups, an empty timestamp and TotalCount 0. The
    /// total covers image assets only; audio groups are stored but never counted.
    /// </summary>
    public void ApplyManifest(LaunchRemoteWarmupData data)
    {
        Stage = LaunchRemoteWarmupStage.Preloading;
        GeneratedAtUtc = (data != null ? data.GeneratedAtUtc : null) ?? string.Empty;
        AssetGroups = NormalizeGroups(data != null ? data.AssetGroups : null);
        AudioGroups = NormalizeAudioGroups(data != null ? data.AudioGroups : null);
        CompletedCount = 0;
        TotalCount = GetTotalAssetCount();
        ErrorMessage = string.Empty;
    }

    /// <summary>
    /// Negative counts become 0. Both values replace the current counters, so the downloader's
    /// total overrides the one derived from the manifest.
    /// </summary>
    public void UpdateDownloadProgress(int completedCount, int totalCount)
    {
        CompletedCount = Math.Max(0, completedCount);
        TotalCount = Math.Max(0, totalCount);
    }

    public void MarkCompleted()
    {
        Stage = LaunchRemoteWarmupStage.Completed;
        // Forces the counter to full so progress reads 1 even if the last report was short; for
        // example, 7 of 8 becomes 8 of 8.
        CompletedCount = TotalCount;
        ErrorMessage = string.Empty;
    }

    /// <summary>
    /// Counters are kept, so the view still shows how far the run got. A null or blank error falls
    /// back to a fixed default text.
    /// </summary>
    public void MarkFailed(string error)
    {
        Stage = LaunchRemoteWarmupStage.Failed;
        ErrorMessage = string.IsNullOrWhiteSpace(error) ? "请检查网络连接" : error;
    }

    /// <summary>
    /// Flattens the image groups in group order into a new list on each call, skipping null entries
    /// inside an asset array.
    /// </summary>
    public List<RemoteImageAsset> GetAllAssets()
    {
        var allAssets = new List<RemoteImageAsset>();
        for (int groupIndex = 0; groupIndex < AssetGroups.Count; groupIndex++)
        {
            var assets = AssetGroups[groupIndex].Assets;
            if (assets == null)
            {
                continue;
            }

            for (int assetIndex = 0; assetIndex < assets.Length; assetIndex++)
            {
                var asset = assets[assetIndex];
                if (asset != null)
                {
                    allAssets.Add(asset);
                }
            }
        }

        return allAssets;
    }

    /// <summary>
    /// Same flattening as GetAllAssets, applied to the audio groups.
    /// </summary>
    public List<RemoteAudioAsset> GetAllAudioAssets()
    {
        var allAssets = new List<RemoteAudioAsset>();
        for (int groupIndex = 0; groupIndex < AudioGroups.Count; groupIndex++)
        {
            var assets = AudioGroups[groupIndex].Assets;
            if (assets == null)
            {
                continue;
            }

            for (int assetIndex = 0; assetIndex < assets.Length; assetIndex++)
            {
                if (assets[assetIndex] != null)
                {
                    allAssets.Add(assets[assetIndex]);
                }
            }
        }

        return allAssets;
    }

    public LaunchRemoteWarmupViewState CreateViewState()
    {
        // Progress is Completed/Total clamped to [0,1], and it is 0 when Total is 0 so there is no
        // division by zero. For example, 3 of 4 gives 0.75 and 5 of 4 is clamped to 1.
        var progress = TotalCount <= 0
            ? 0f
            : Math.Max(0f, Math.Min(1f, (float)CompletedCount / TotalCount));
        return new LaunchRemoteWarmupViewState
        {
            Stage = Stage,
            Progress = progress,
            CompletedCount = CompletedCount,
            TotalCount = TotalCount,
            GroupCount = AssetGroups.Count,
            GeneratedAtUtc = GeneratedAtUtc,
            ErrorMessage = ErrorMessage,
        };
    }

    /// <summary>
    /// Sums the asset array lengths of the normalized image groups; a null array adds 0.
    /// </summary>
    private int GetTotalAssetCount()
    {
        var total = 0;
        for (int groupIndex = 0; groupIndex < AssetGroups.Count; groupIndex++)
        {
            total += AssetGroups[groupIndex].Assets != null ? AssetGroups[groupIndex].Assets.Length : 0;
        }

        return total;
    }

    /// <summary>
    /// Copies each non-null group into a new object, turning a null key or name into an empty
    /// string and a null asset array into an empty one. Null groups are dropped, so the result can
    /// be shorter than the input. The asset array reference is shared, not copied.
    /// </summary>
    private static List<LaunchRemoteWarmupAssetGroup> NormalizeGroups(LaunchRemoteWarmupAssetGroup[] groups)
    {
        var result = new List<LaunchRemoteWarmupAssetGroup>();
        if (groups == null)
        {
            return result;
        }

        for (int groupIndex = 0; groupIndex < groups.Length; groupIndex++)
        {
            var group = groups[groupIndex];
            if (group == null)
            {
                continue;
            }

            result.Add(new LaunchRemoteWarmupAssetGroup
            {
                GroupKey = group.GroupKey ?? string.Empty,
                GroupName = group.GroupName ?? string.Empty,
                Assets = group.Assets ?? Array.Empty<RemoteImageAsset>(),
            });
        }

        return result;
    }

    /// <summary>
    /// Audio counterpart of NormalizeGroups, following the same rules.
    /// </summary>
    private static List<LaunchRemoteWarmupAudioGroup> NormalizeAudioGroups(LaunchRemoteWarmupAudioGroup[] groups)
    {
        var result = new List<LaunchRemoteWarmupAudioGroup>();
        if (groups == null)
        {
            return result;
        }

        for (int groupIndex = 0; groupIndex < groups.Length; groupIndex++)
        {
            var group = groups[groupIndex];
            if (group == null)
            {
                continue;
            }

            result.Add(new LaunchRemoteWarmupAudioGroup
            {
                GroupKey = group.GroupKey ?? string.Empty,
                GroupName = group.GroupName ?? string.Empty,
                Assets = group.Assets ?? Array.Empty<RemoteAudioAsset>(),
            });
        }

        return result;
    }
}
