/*
 * Lays out the on-disk image cache under Unity's persistent data path: one folder per variant, a
 * temp folder for downloads in progress, and an index file, all recomputed on each property read.
 * A cache file name is the cache key plus an extension taken from the asset's fileExt, then its
 * MIME type, then its URL, with ".img" as the fallback when none gives an allowed extension. The
 * path builders only combine strings, so EnsureDirectories must run before files are written
 * there.
 */
using System;
using System.IO;
using UnityEngine;

public static class RemoteImagePathUtility
{
    public static string RootDirectory => Path.Combine(Application.persistentDataPath, "RemoteImageCache");
    public static string TempDirectory => Path.Combine(RootDirectory, "temp");
    public static string IndexPath => Path.Combine(RootDirectory, "index.json");

    public static string GetVariantDirectory(RemoteImageVariant variant)
    {
        return Path.Combine(RootDirectory, RemoteImageVariantUtility.ToFolderName(variant));
    }

    public static string BuildCacheFilePath(RemoteImageVariant variant, string cacheKey, string url)
    {
        string extension = GuessExtension(url);
        return Path.Combine(GetVariantDirectory(variant), cacheKey + extension);
    }

    public static string BuildCacheFilePath(RemoteImageVariant variant, string cacheKey, RemoteImageAsset asset)
    {
        string extension = GuessExtension(asset);
        return Path.Combine(GetVariantDirectory(variant), cacheKey + extension);
    }

    public static string BuildTempFilePath(string cacheKey)
    {
        // The random GUID suffix makes every call unique, so two downloads of the same key write
        // to separate temp files.
        return Path.Combine(TempDirectory, cacheKey + "_" + Guid.NewGuid().ToString("N") + ".download");
    }

    public static void EnsureDirectories()
    {
        Directory.CreateDirectory(RootDirectory);
        Directory.CreateDirectory(TempDirectory);
        // Unknown is skipped because it maps to the "common" folder, which is created explicitly
        // below.
        foreach (RemoteImageVariant variant in Enum.GetValues(typeof(RemoteImageVariant)))
        {
            if (variant == RemoteImageVariant.Unknown)
            {
                continue;
            }

            Directory.CreateDirectory(GetVariantDirectory(variant));
        }

        Directory.CreateDirectory(Path.Combine(RootDirectory, "common"));
    }

    public static string GuessExtension(RemoteImageAsset asset)
    {
        if (asset == null)
        {
            return ".img";
        }

        // A recognised fileExt wins over mimeType, which wins over the URL, so fileExt "png" with
        // mimeType "image/webp" is stored as .png.
        string extension = NormalizeExtension(asset.fileExt);
        if (!string.IsNullOrWhiteSpace(extension))
        {
            return extension;
        }

        extension = GuessExtensionFromMimeType(asset.mimeType);
        if (!string.IsNullOrWhiteSpace(extension))
        {
            return extension;
        }

        return GuessExtension(asset.url);
    }

    private static string GuessExtension(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return ".img";
        }

        // The query is cut first, so a URL ending in "pic.PNG?v=2" gives "pic.PNG" and then ".png"
        // after lowercasing.
        string cleanUrl = url;
        int queryIndex = cleanUrl.IndexOf('?');
        if (queryIndex >= 0)
        {
            cleanUrl = cleanUrl.Substring(0, queryIndex);
        }

        string extension = Path.GetExtension(cleanUrl);
        if (string.IsNullOrWhiteSpace(extension))
        {
            return ".img";
        }

        extension = extension.ToLowerInvariant();
        if (IsAllowedExtension(extension))
        {
            return extension;
        }

        return ".img";
    }

    private static string NormalizeExtension(string extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
        {
            return string.Empty;
        }

        // " PNG" becomes ".png"; a name outside the allowed list, such as "gif", returns empty so
        // the caller moves on to the MIME type.
        extension = extension.Trim().ToLowerInvariant();
        if (!extension.StartsWith("."))
        {
            extension = "." + extension;
        }

        if (!IsAllowedExtension(extension))
        {
            return string.Empty;
        }

        return extension;
    }

    private static string GuessExtensionFromMimeType(string mimeType)
    {
        if (string.IsNullOrWhiteSpace(mimeType))
        {
            return string.Empty;
        }

        switch (mimeType.Trim().ToLowerInvariant())
        {
            // Both JPEG MIME spellings give ".jpg"; ".jpeg" can still come from fileExt or the
            // URL.
            case "image/jpeg":
            case "image/jpg":
                return ".jpg";
            case "image/png":
                return ".png";
            case "image/webp":
                return ".webp";
            case "video/mp4":
                return ".mp4";
            case "video/quicktime":
                return ".mov";
            case "video/webm":
                return ".webm";
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// The comparison is exact, so callers lowercase and dot-prefix the extension before checking
    /// it.
    /// </summary>
    private static bool IsAllowedExtension(string extension)
    {
        return extension == ".png" ||
               extension == ".jpg" ||
               extension == ".jpeg" ||
               extension == ".webp" ||
               extension == ".mp4" ||
               extension == ".mov" ||
               extension == ".webm";
    }
}
