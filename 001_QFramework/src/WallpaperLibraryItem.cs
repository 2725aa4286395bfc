/*
 * A client-side wallpaper entry. FromDto turns a server definition into one and replaces missing
 * strings, collections and enum-like values with defaults. Asset records are normalized, and those
 * without a URL are dropped to null.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// 单个壁纸条目
/// </summary>
[Serializable]
public class WallpaperLibraryItem
{
    public string WallpaperId = string.Empty;
    public string DisplayName = string.Empty;
    public string Description = string.Empty;
    public string DisplayDescription = string.Empty;
    public string NameId;
    public string DescriptionId;
    public string MediaType = "image";
    public string SourceType = "default";
    public string Rarity = "common";
    public List<string> Tags = new List<string>();
    public Dictionary<string, object> Metadata = new Dictionary<string, object>();
    public string ObtainedLocationId;
    public bool HasObtainedInfo;
    public string ObtainedAt;
    public string ObtainedLocation;
    public ItemRedDotRef RedDot;
    public RemoteImageAsset MediaAsset;
    public RemoteImageAsset ThumbnailAsset;
    public RemoteImageAsset PreviewAsset;
    public bool IsUnlocked;
    public bool IsFavorite;

    public static WallpaperLibraryItem FromDto(WallpaperDefinitionDto dto)
    {
        if (dto == null)
        {
            // A null dto gives an empty, locked entry with no media asset, which
            // TryBuildCommandData rejects.
            return new WallpaperLibraryItem();
        }

        return new WallpaperLibraryItem
        {
            WallpaperId = dto.WallpaperId ?? string.Empty,
            DisplayName = dto.DisplayName ?? string.Empty,
            Description = dto.Description ?? string.Empty,
            DisplayDescription = dto.DisplayDescription ?? string.Empty,
            NameId = dto.NameId,
            DescriptionId = dto.DescriptionId,
            ObtainedLocationId = dto.ObtainedLocationId,
            HasObtainedInfo = dto.HasObtainedInfo,
            ObtainedAt = dto.ObtainedAt,
            ObtainedLocation = dto.ObtainedLocation,
            RedDot = dto.RedDot == null
                ? null
                : new ItemRedDotRef { id = dto.RedDot.id },
            MediaType = NormalizeMediaType(dto.MediaType),
            SourceType = dto.SourceType ?? "default",
            Rarity = dto.Rarity ?? "common",
            MediaAsset = NormalizeAsset(dto.MediaAsset, "full"),
            ThumbnailAsset = NormalizeAsset(dto.ThumbnailAsset, "thumbnail"),
            PreviewAsset = NormalizeAsset(dto.PreviewAsset, "preview"),
            Tags = dto.Tags ?? new List<string>(),
            IsUnlocked = dto.IsUnlocked,
            IsFavorite = dto.Favorite,
            Metadata = dto.Metadata ?? new Dictionary<string, object>()
        };
    }

    private static RemoteImageAsset NormalizeAsset(WallpaperResourceDto asset, string variant)
    {
        // An asset without a URL becomes null. For media, this makes TryBuildCommandData report
        // that the media resource is missing.
        if (asset == null || string.IsNullOrWhiteSpace(asset.Url))
        {
            return null;
        }

        return new RemoteImageAsset
        {
            asset_id = asset.AssetId ?? string.Empty,
            variant = string.IsNullOrWhiteSpace(asset.Variant) ? variant : asset.Variant,
            url = asset.Url,
            version = Math.Max(0, asset.Version),
            mimeType = asset.MimeType ?? string.Empty,
            fileExt = asset.FileExt ?? string.Empty,
            sizeBytes = Math.Max(0L, asset.SizeBytes),
            width = Math.Max(0, asset.Width),
            height = Math.Max(0, asset.Height),
            durationMs = Math.Max(0, asset.DurationMs),
            checksum = asset.Checksum ?? string.Empty
        };
    }

    private static string NormalizeMediaType(string mediaType)
    {
        if (string.IsNullOrWhiteSpace(mediaType))
        {
            return "image";
        }

        // For example, " Video " becomes "video", while any other value, such as "gif", becomes
        // "image".
        mediaType = mediaType.Trim().ToLowerInvariant();
        return mediaType == "video" ? "video" : "image";
    }
}
