/*
 * Provides the storage layers for remote images. MemoryImageCache is a size-bounded,
 * reference-counted cache of decoded Texture2D and Sprite objects. DiskImageCache keeps a JSON
 * index that maps cache keys to downloaded files, and ImageDecoder turns a file into a texture and
 * wraps it in a sprite. The types can be chained: BuildTempPath gives a download target,
 * CommitDownloadedFile moves it into place, TryGetFile finds it later, ImageDecoder decodes it,
 * and Put holds the result. DiskImageCache.Initialize must run before lookups, because it loads
 * the index that TryGetFile reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Serialized by Newtonsoft.Json into the index file, with the field names used as JSON property
/// names, so renaming a field stops existing indexes from filling it.
/// </summary>
[Serializable]
public class RemoteImageCacheEntry
{
    public string cacheKey;
    public string assetId;
    public string variant;
    public int version;
    public string url;
    public string filePath;
    public long fileSize;
    /// <summary>
    /// Both tick fields hold DateTime.UtcNow.Ticks, in 100-nanosecond units.
    /// </summary>
    public long createdAtUtcTicks;
    public long lastAccessAtUtcTicks;
}

[Serializable]
public class RemoteImageCacheIndex
{
    public List<RemoteImageCacheEntry> entries = new List<RemoteImageCacheEntry>();
}

/// <summary>
/// Eviction only considers entries whose RefCount is zero, so Retain pins an entry and Release
/// unpins it; evicted or cleared entries have their Unity objects destroyed.
/// </summary>
public class MemoryImageCache
{
    private class Entry
    {
        public string CacheKey;
        public Texture2D Texture;
        public Sprite Sprite;
        public int RefCount;
        public long LastAccessTicks;
    }

    private readonly Dictionary<string, Entry> mEntries = new Dictionary<string, Entry>();
    private readonly int mMaxEntries;

    public MemoryImageCache(int maxEntries)
    {
        // Capacity is never below 32: new MemoryImageCache(10) holds 32 entries before trimming.
        mMaxEntries = Mathf.Max(32, maxEntries);
    }

    public bool TryGetSprite(string cacheKey, out Sprite sprite)
    {
        sprite = null;
        if (string.IsNullOrWhiteSpace(cacheKey))
        {
            return false;
        }

        if (!mEntries.TryGetValue(cacheKey, out Entry entry))
        {
            return false;
        }

        // An entry without a sprite counts as a miss here, while TryGetTexture can still find it.
        if (entry.Sprite == null)
        {
            return false;
        }

        entry.LastAccessTicks = DateTime.UtcNow.Ticks;
        sprite = entry.Sprite;
        return true;
    }

    public bool TryGetTexture(string cacheKey, out Texture2D texture)
    {
        texture = null;
        if (string.IsNullOrWhiteSpace(cacheKey))
        {
            return false;
        }

        if (!mEntries.TryGetValue(cacheKey, out Entry entry))
        {
            return false;
        }

        if (entry.Texture == null)
        {
            return false;
        }

        entry.LastAccessTicks = DateTime.UtcNow.Ticks;
        texture = entry.Texture;
        return true;
    }

    /// <summary>
    /// A null texture is ignored, but a null sprite is stored. Putting an existing key swaps the
    /// references and refreshes the access time without trimming, since the count does not grow.
    /// </summary>
    public void Put(string cacheKey, Texture2D texture, Sprite sprite)
    {
        if (string.IsNullOrWhiteSpace(cacheKey) || texture == null)
        {
            return;
        }

        if (mEntries.TryGetValue(cacheKey, out Entry entry))
        {
            entry.Texture = texture;
            entry.Sprite = sprite;
            entry.LastAccessTicks = DateTime.UtcNow.Ticks;
            return;
        }

        mEntries[cacheKey] = new Entry
        {
            CacheKey = cacheKey,
            Texture = texture,
            Sprite = sprite,
            LastAccessTicks = DateTime.UtcNow.Ticks
        };

        TrimIfNeeded();
    }

    /// <summary>
    /// Unknown keys are ignored, so calling Retain before Put has no effect.
    /// </summary>
    public void Retain(string cacheKey)
    {
        if (string.IsNullOrWhiteSpace(cacheKey))
        {
            return;
        }

        if (mEntries.TryGetValue(cacheKey, out Entry entry))
        {
            entry.RefCount++;
            entry.LastAccessTicks = DateTime.UtcNow.Ticks;
        }
    }

    public void Release(string cacheKey)
    {
        if (string.IsNullOrWhiteSpace(cacheKey))
        {
            return;
        }

        if (mEntries.TryGetValue(cacheKey, out Entry entry))
        {
            entry.RefCount = Mathf.Max(0, entry.RefCount - 1);
            entry.LastAccessTicks = DateTime.UtcNow.Ticks;
        }
    }

    public void Clear()
    {
        foreach (var entry in mEntries.Values)
        {
            DestroyEntry(entry);
        }

        mEntries.Clear();
    }

    /// <summary>
    /// Evicts unretained entries, oldest access first, until the count is back at the limit.
    /// Example: with a limit of 32 and 33 entries, one removal happens. Retained entries are never
    /// removed, so the cache can stay above the limit. When every other entry is retained, the
    /// entry just added is the only candidate and is evicted by the same Put.
    /// </summary>
    private void TrimIfNeeded()
    {
        if (mEntries.Count <= mMaxEntries)
        {
            return;
        }

        // ToList copies the candidates before the loop removes entries from mEntries.
        List<Entry> removableEntries = mEntries.Values
            .Where(entry => entry.RefCount <= 0)
            .OrderBy(entry => entry.LastAccessTicks)
            .ToList();

        int trimIndex = 0;
        while (mEntries.Count > mMaxEntries && trimIndex < removableEntries.Count)
        {
            Entry entry = removableEntries[trimIndex++];
            mEntries.Remove(entry.CacheKey);
            DestroyEntry(entry);
        }
    }

    /// <summary>
    /// The sprite is destroyed before its texture, and both fields are nulled so later checks treat
    /// them as gone.
    /// </summary>
    private static void DestroyEntry(Entry entry)
    {
        if (entry == null)
        {
            return;
        }

        if (entry.Sprite != null)
        {
            UnityEngine.Object.Destroy(entry.Sprite);
            entry.Sprite = null;
        }

        if (entry.Texture != null)
        {
            UnityEngine.Object.Destroy(entry.Texture);
            entry.Texture = null;
        }
    }
}

public class DiskImageCache
{
    /// <summary>
    /// Uses the default string comparer, so keys are case-sensitive.
    /// </summary>
    private readonly Dictionary<string, RemoteImageCacheEntry> mEntriesByKey = new Dictionary<string, RemoteImageCacheEntry>();

    public void Initialize()
    {
        RemoteImagePathUtility.EnsureDirectories();
        LoadIndex();
    }

    public void SaveIndex()
    {
        try
        {
            RemoteImageCacheIndex index = new RemoteImageCacheIndex
            {
                entries = new List<RemoteImageCacheEntry>(mEntriesByKey.Values)
            };

            string json = JsonConvert.SerializeObject(index, Formatting.Indented);
            File.WriteAllText(RemoteImagePathUtility.IndexPath, json);
        }
        catch (Exception)
        {
            // 本地缓存索引保存失败不应影响主流程，这里允许静默失败。
        }
    }

    /// <summary>
    /// A missing index file leaves the cache empty, and a read or parse failure also empties it
    /// instead of keeping a partial load. Entries with blank keys or missing files are dropped, and
    /// a repeated key keeps the last entry.
    /// </summary>
    private void LoadIndex()
    {
        mEntriesByKey.Clear();
        if (!File.Exists(RemoteImagePathUtility.IndexPath))
        {
            return;
        }

        try
        {
            string json = File.ReadAllText(RemoteImagePathUtility.IndexPath);
            var index = JsonConvert.DeserializeObject<RemoteImageCacheIndex>(json);
            if (index?.entries == null)
            {
                return;
            }

            foreach (var entry in index.entries)
            {
                if (entry == null || string.IsNullOrWhiteSpace(entry.cacheKey))
                {
                    continue;
                }

                if (!File.Exists(entry.filePath))
                {
                    continue;
                }

                mEntriesByKey[entry.cacheKey] = entry;
            }
        }
        catch (Exception)
        {
            mEntriesByKey.Clear();
        }
    }

    /// <summary>
    /// An entry whose file has vanished is removed here. The access-time update stays in memory
    /// until the next SaveIndex.
    /// </summary>
    public bool TryGetFile(string cacheKey, out string filePath)
    {
        filePath = string.Empty;
        if (string.IsNullOrWhiteSpace(cacheKey))
        {
            return false;
        }

        if (!mEntriesByKey.TryGetValue(cacheKey, out RemoteImageCacheEntry entry))
        {
            return false;
        }

        if (entry == null || string.IsNullOrWhiteSpace(entry.filePath) || !File.Exists(entry.filePath))
        {
            mEntriesByKey.Remove(cacheKey);
            return false;
        }

        entry.lastAccessAtUtcTicks = DateTime.UtcNow.Ticks;
        filePath = entry.filePath;
        return true;
    }

    public string BuildTempPath(string cacheKey)
    {
        RemoteImagePathUtility.EnsureDirectories();
        return RemoteImagePathUtility.BuildTempFilePath(cacheKey);
    }

    /// <summary>
    /// Moves the temp file to its final path, replacing any file already there, and records a fresh
    /// entry whose created and last-access times are equal. The whole index is then written right
    /// away. Any exception becomes errorMessage with a false result, and finalPath may already be
    /// set in that case.
    /// </summary>
    public bool CommitDownloadedFile(string cacheKey, RemoteImageAsset asset, RemoteImageVariant variant, string tempPath, out string finalPath, out string errorMessage)
    {
        finalPath = string.Empty;
        errorMessage = string.Empty;

        try
        {
            if (string.IsNullOrWhiteSpace(tempPath) || !File.Exists(tempPath))
            {
                errorMessage = "下载临时文件不存在";
                return false;
            }

            finalPath = RemoteImagePathUtility.BuildCacheFilePath(variant, cacheKey, asset);
            string directoryPath = Path.GetDirectoryName(finalPath);
            if (!string.IsNullOrWhiteSpace(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            // File.Move throws when the destination exists, so an older file is deleted first.
            if (File.Exists(finalPath))
            {
                File.Delete(finalPath);
            }

            File.Move(tempPath, finalPath);

            FileInfo fileInfo = new FileInfo(finalPath);
            long now = DateTime.UtcNow.Ticks;
            mEntriesByKey[cacheKey] = new RemoteImageCacheEntry
            {
                cacheKey = cacheKey,
                assetId = asset?.asset_id ?? string.Empty,
                variant = asset?.variant ?? string.Empty,
                version = asset?.version ?? 0,
                url = asset?.url ?? string.Empty,
                filePath = finalPath,
                fileSize = fileInfo.Exists ? fileInfo.Length : 0,
                createdAtUtcTicks = now,
                lastAccessAtUtcTicks = now,
            };

            SaveIndex();
            return true;
        }
        catch (Exception exception)
        {
            errorMessage = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Deletes the root directory recursively, then clears the in-memory index, recreates the
    /// directories and writes an empty index, even if the delete failed.
    /// </summary>
    public void Clear()
    {
        try
        {
            if (Directory.Exists(RemoteImagePathUtility.RootDirectory))
            {
                Directory.Delete(RemoteImagePathUtility.RootDirectory, true);
            }
        }
        catch (Exception)
        {
            // 清空缓存失败时不阻断主流程。
        }

        mEntriesByKey.Clear();
        RemoteImagePathUtility.EnsureDirectories();
        SaveIndex();
    }
}

public static class ImageDecoder
{
    /// <summary>
    /// On success the caller owns the returned texture and must destroy it. On every failure,
    /// texture is null and any texture created here has been destroyed.
    /// </summary>
    public static bool TryDecodeTexture(string filePath, string cacheKey, out Texture2D texture, out string errorMessage)
    {
        texture = null;
        errorMessage = string.Empty;

        try
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                errorMessage = "图片文件不存在";
                return false;
            }

            byte[] bytes = File.ReadAllBytes(filePath);
            if (bytes == null || bytes.Length == 0)
            {
                errorMessage = "图片文件为空";
                return false;
            }

            // The 2×2 size is a placeholder, because LoadImage resizes the texture to the image.
            // Passing true marks it non-readable, which releases the CPU-side copy after upload.
            texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            texture.name = "RemoteImage_Texture_" + cacheKey;
            bool loaded = texture.LoadImage(bytes, true);
            if (!loaded)
            {
                UnityEngine.Object.Destroy(texture);
                texture = null;
                errorMessage = "图片解码失败";
                return false;
            }

            return true;
        }
        catch (Exception exception)
        {
            if (texture != null)
            {
                UnityEngine.Object.Destroy(texture);
                texture = null;
            }

            errorMessage = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Uses the whole texture, a centered pivot and 100 pixels per unit, so a 200×100 texture gives
    /// a 2×1-unit sprite. Returns null for a null texture.
    /// </summary>
    public static Sprite CreateSprite(Texture2D texture, string cacheKey)
    {
        if (texture == null)
        {
            return null;
        }

        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = "RemoteImage_Sprite_" + cacheKey;
        return sprite;
    }
}
