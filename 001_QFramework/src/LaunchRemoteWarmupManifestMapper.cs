/*
 * Converts a warmup manifest response into LaunchRemoteWarmupData, turning keyed image and audio
 * entries into asset groups. Every null response, payload, list or optional string becomes an
 * empty array or empty string instead of null. Each key serves as both group key and group name,
 * and entries lacking an id or URL are dropped while their group is kept.
 */
using System;
using System.Collections.Generic;

public static class LaunchRemoteWarmupManifestMapper
{
    /// <summary>
    /// A null response or payload still yields a data object, with an empty timestamp and no
    /// groups.
    /// </summary>
    public static LaunchRemoteWarmupData ToData(LaunchRemoteWarmupResponse response)
    {
        var payload = response != null ? response.Data : null;
        return new LaunchRemoteWarmupData
        {
            GeneratedAtUtc = payload != null ? payload.GeneratedAtUtc ?? string.Empty : string.Empty,
            AssetGroups = ResolveAssetGroups(payload),
            AudioGroups = ResolveAudioGroups(payload)
        };
    }

    private static LaunchRemoteWarmupAssetGroup[] ResolveAssetGroups(LaunchRemoteWarmupManifestPayload payload)
    {
        var images = payload != null ? payload.Images : null;
        if (images == null || images.Count <= 0)
        {
            return Array.Empty<LaunchRemoteWarmupAssetGroup>();
        }

        // One group per key, in the collection's enumeration order; a group whose entries are all
        // invalid stays, with an empty Assets array.
        var groups = new List<LaunchRemoteWarmupAssetGroup>(images.Count);
        foreach (var pair in images)
        {
            groups.Add(new LaunchRemoteWarmupAssetGroup
            {
                GroupKey = pair.Key ?? string.Empty,
                GroupName = pair.Key ?? string.Empty,
                Assets = ToAssets(pair.Value)
            });
        }

        return groups.ToArray();
    }

    private static RemoteImageAsset[] ToAssets(List<LaunchRemoteWarmupImageResourceDto> resources)
    {
        if (resources == null || resources.Count <= 0)
        {
            return Array.Empty<RemoteImageAsset>();
        }

        var assets = new List<RemoteImageAsset>(resources.Count);
        for (var i = 0; i < resources.Count; i++)
        {
            var resource = resources[i];
            // Whitespace-only ids or URLs count as missing; kept image values are copied
            // untrimmed, and a null Variant becomes empty.
            if (resource == null
                || string.IsNullOrWhiteSpace(resource.AssetId)
                || string.IsNullOrWhiteSpace(resource.Url))
            {
                continue;
            }

            assets.Add(new RemoteImageAsset
            {
                asset_id = resource.AssetId,
                variant = resource.Variant ?? string.Empty,
                url = resource.Url ?? string.Empty,
                version = resource.Version
            });
        }

        return assets.ToArray();
    }

    private static LaunchRemoteWarmupAudioGroup[] ResolveAudioGroups(LaunchRemoteWarmupManifestPayload payload)
    {
        // Uses the same null and empty handling as images, so no audio entries gives an empty
        // array.
        var audios = payload != null ? payload.Audios : null;
        if (audios == null || audios.Count <= 0)
        {
            return Array.Empty<LaunchRemoteWarmupAudioGroup>();
        }

        var groups = new List<LaunchRemoteWarmupAudioGroup>(audios.Count);
        foreach (var pair in audios)
        {
            groups.Add(new LaunchRemoteWarmupAudioGroup
            {
                GroupKey = pair.Key ?? string.Empty,
                GroupName = pair.Key ?? string.Empty,
                Assets = ToAudioAssets(pair.Value)
            });
        }

        return groups.ToArray();
    }

    private static RemoteAudioAsset[] ToAudioAssets(List<LaunchRemoteWarmupAudioResourceDto> resources)
    {
        if (resources == null || resources.Count <= 0)
        {
            return Array.Empty<RemoteAudioAsset>();
        }

        var assets = new List<RemoteAudioAsset>(resources.Count);
        for (var i = 0; i < resources.Count; i++)
        {
            var resource = resources[i];
            if (resource == null
                || string.IsNullOrWhiteSpace(resource.ResourceId)
                || string.IsNullOrWhiteSpace(resource.Url))
            {
                continue;
            }

            // Audio ids and URLs are trimmed, unlike image fields, so an id of " a1 " is stored as
            // "a1"; the other optional strings default to empty.
            assets.Add(new RemoteAudioAsset
            {
                ResourceId = resource.ResourceId.Trim(),
                Url = resource.Url.Trim(),
                Version = resource.Version,
                MimeType = resource.MimeType ?? string.Empty,
                FileExt = resource.FileExt ?? string.Empty,
                SizeBytes = resource.SizeBytes,
                DurationMs = resource.DurationMs,
                Checksum = resource.Checksum ?? string.Empty
            });
        }

        return assets.ToArray();
    }
}
