/*
 * Keeps downloaded audio files on disk under one root, with a JSON index mapping each resource id
 * to its file and metadata. Initialize must run first: it creates the Files and Temp folders,
 * wipes Temp, and loads the index into memory. A download is written to the path from
 * BuildTempPath. CommitDownloadedFile then moves it into Files, replaces the entry, saves the
 * index and removes the older file. Index paths are checked to lie inside the root when loaded,
 * and paths are checked again before a move or delete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;

public sealed class RemoteAudioDiskCache
{
    private const string IndexFileName = "index.json";
    private const string FilesDirectoryName = "Files";
    private const string TempDirectoryName = "Temp";

    /// <summary>
    /// Keyed by resource id with exact, case-sensitive comparison. There is at most one entry per
    /// id, so committing a newer version replaces the older entry.
    /// </summary>
    private readonly Dictionary<string, RemoteAudioCacheEntry> mEntriesByResourceId =
        new Dictionary<string, RemoteAudioCacheEntry>(StringComparer.Ordinal);

    public string RootDirectory { get; }
    public string FilesDirectory => Path.Combine(RootDirectory, FilesDirectoryName);
    public string TempDirectory => Path.Combine(RootDirectory, TempDirectoryName);
    public string IndexPath => Path.Combine(RootDirectory, IndexFileName);

    public RemoteAudioDiskCache(string rootDirectory = null)
    {
        // The default root sits under Unity's persistentDataPath. A caller-given root is made
        // absolute so the prefix checks in EnsureInsideRoot compare full paths.
        RootDirectory = string.IsNullOrWhiteSpace(rootDirectory)
            ? Path.Combine(Application.persistentDataPath, "RemoteAudio")
            : Path.GetFullPath(rootDirectory);
    }

    public void Initialize()
    {
        EnsureDirectories();
        ClearTemporaryFiles();
        LoadIndex();
    }

    /// <summary>
    /// A hit needs the same id and version, equal normalized checksums, and a file that still
    /// exists.
    /// </summary>
    public bool TryGetFile(RemoteAudioAsset asset, out string localPath)
    {
        localPath = string.Empty;
        if (asset == null || string.IsNullOrWhiteSpace(asset.ResourceId))
        {
            return false;
        }

        if (!mEntriesByResourceId.TryGetValue(asset.ResourceId, out var entry)
            || entry == null
            || entry.Version != asset.Version
            || !ChecksumsEqual(entry.Checksum, asset.Checksum)
            || string.IsNullOrWhiteSpace(entry.FilePath)
            || !File.Exists(entry.FilePath))
        {
            return false;
        }

        var fileInfo = new FileInfo(entry.FilePath);
        // The size is compared only when the asset states one, so a truncated file is treated as a
        // miss.
        if (asset.SizeBytes > 0 && fileInfo.Length != asset.SizeBytes)
        {
            return false;
        }

        localPath = entry.FilePath;
        return true;
    }

    /// <summary>
    /// Looks up by id alone, so whatever version is stored is accepted. The size is checked against
    /// the recorded size instead of the asset's.
    /// </summary>
    public bool TryGetFile(string resourceId, out string localPath)
    {
        localPath = string.Empty;
        if (string.IsNullOrWhiteSpace(resourceId)
            || !mEntriesByResourceId.TryGetValue(resourceId, out var entry)
            || entry == null
            || string.IsNullOrWhiteSpace(entry.FilePath)
            || !File.Exists(entry.FilePath))
        {
            return false;
        }

        var fileInfo = new FileInfo(entry.FilePath);
        if (entry.SizeBytes > 0 && fileInfo.Length != entry.SizeBytes)
        {
            return false;
        }

        localPath = entry.FilePath;
        return true;
    }

    /// <summary>
    /// The name depends only on id and version, so a retry of the same download reuses the same
    /// temp path.
    /// </summary>
    public string BuildTempPath(RemoteAudioAsset asset)
    {
        EnsureDirectories();
        var key = BuildCacheKey(asset);
        return Path.Combine(TempDirectory, $"{key}.download");
    }

    public bool CommitDownloadedFile(RemoteAudioAsset asset, string tempPath, out string finalPath, out string error)
    {
        finalPath = string.Empty;
        error = string.Empty;

        try
        {
            if (asset == null || string.IsNullOrWhiteSpace(asset.ResourceId))
            {
                error = "Audio resource id is empty.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(tempPath) || !File.Exists(tempPath))
            {
                error = "Downloaded audio temporary file does not exist.";
                return false;
            }

            // Rejects a temp file that lies outside the cache root before it is moved.
            EnsureInsideRoot(tempPath);
            EnsureDirectories();

            var extension = NormalizeExtension(asset.FileExt, asset.Url);
            var key = BuildCacheKey(asset);
            // The final name is the same key plus the extension, for example 64 hex characters
            // followed by ".mp3". An existing file there is deleted first because File.Move does
            // not overwrite.
            finalPath = Path.Combine(FilesDirectory, $"{key}{extension}");
            EnsureInsideRoot(finalPath);

            // The previous entry is captured before it is replaced, so its file can be removed
            // afterwards.
            mEntriesByResourceId.TryGetValue(asset.ResourceId, out var previousEntry);
            if (File.Exists(finalPath))
            {
                File.Delete(finalPath);
            }

            File.Move(tempPath, finalPath);

            // The size comes from the file actually moved, and the checksum is stored normalized,
            // so later comparisons do not depend on prefix or case.
            mEntriesByResourceId[asset.ResourceId] = new RemoteAudioCacheEntry
            {
                ResourceId = asset.ResourceId,
                Version = asset.Version,
                Url = asset.Url ?? string.Empty,
                MimeType = asset.MimeType ?? string.Empty,
                FileExt = extension,
                SizeBytes = new FileInfo(finalPath).Length,
                DurationMs = asset.DurationMs,
                Checksum = NormalizeChecksum(asset.Checksum),
                FilePath = finalPath,
                UpdatedAtUtcTicks = DateTime.UtcNow.Ticks
            };

            // The old file is deleted only after the index is saved. If saving throws, the method
            // returns false and the old file remains on disk.
            SaveIndex();
            DeletePreviousFile(previousEntry, finalPath);
            return true;
        }
        catch (Exception e)
        {
            // Any I/O failure comes back as its message rather than an exception.
            error = e.Message;
            return false;
        }
    }

    /// <summary>
    /// Writes every in-memory entry and overwrites the whole index file.
    /// </summary>
    public void SaveIndex()
    {
        EnsureDirectories();
        var index = new RemoteAudioCacheIndex
        {
            Entries = new List<RemoteAudioCacheEntry>(mEntriesByResourceId.Values)
        };
        File.WriteAllText(IndexPath, JsonConvert.SerializeObject(index, Formatting.Indented));
    }

    /// <summary>
    /// Trims whitespace, strips a "sha256:" prefix in any case, and lowercases the rest, so "
    /// SHA256:ABcd " becomes "abcd". Null becomes empty.
    /// </summary>
    public static string NormalizeChecksum(string checksum)
    {
        var normalized = checksum?.Trim() ?? string.Empty;
        if (normalized.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized.Substring("sha256:".Length);
        }

        return normalized.ToLowerInvariant();
    }

    private void LoadIndex()
    {
        mEntriesByResourceId.Clear();
        if (!File.Exists(IndexPath))
        {
            return;
        }

        try
        {
            // Any read or parse failure empties the whole map, so the cache starts empty rather
            // than half-loaded.
            var index = JsonConvert.DeserializeObject<RemoteAudioCacheIndex>(File.ReadAllText(IndexPath));
            if (index?.Entries == null)
            {
                return;
            }

            for (var i = 0; i < index.Entries.Count; ++i)
            {
                var entry = index.Entries[i];
                // Entries without an id or path, or whose file is gone, are dropped. A later entry
                // with a repeated id replaces the earlier one.
                if (entry == null
                    || string.IsNullOrWhiteSpace(entry.ResourceId)
                    || string.IsNullOrWhiteSpace(entry.FilePath)
                    || !File.Exists(entry.FilePath))
                {
                    continue;
                }

                try
                {
                    EnsureInsideRoot(entry.FilePath);
                    mEntriesByResourceId[entry.ResourceId] = entry;
                }
                catch (InvalidOperationException)
                {
                    // Ignore corrupted or tampered entries so file existence cannot make paths point outside cache root.
                }
            }
        }
        catch (Exception)
        {
            mEntriesByResourceId.Clear();
        }
    }

    private void EnsureDirectories()
    {
        Directory.CreateDirectory(RootDirectory);
        Directory.CreateDirectory(FilesDirectory);
        Directory.CreateDirectory(TempDirectory);
    }

    /// <summary>
    /// Removes leftovers from interrupted downloads by deleting and recreating Temp. Any failure
    /// here is ignored.
    /// </summary>
    private void ClearTemporaryFiles()
    {
        try
        {
            EnsureInsideRoot(TempDirectory);
            if (Directory.Exists(TempDirectory))
            {
                Directory.Delete(TempDirectory, true);
            }

            Directory.CreateDirectory(TempDirectory);
        }
        catch (Exception)
        {
            // Cleanup is best-effort; downloads can still overwrite files by key.
        }
    }

    private void DeletePreviousFile(RemoteAudioCacheEntry previousEntry, string currentPath)
    {
        // Paths are compared ignoring case, so re-committing the same id and version, which maps
        // to the same path, does not delete the file just moved in.
        if (previousEntry == null
            || string.IsNullOrWhiteSpace(previousEntry.FilePath)
            || string.Equals(previousEntry.FilePath, currentPath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            EnsureInsideRoot(previousEntry.FilePath);
            if (File.Exists(previousEntry.FilePath))
            {
                File.Delete(previousEntry.FilePath);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The root plus a separator is used as the prefix, so for root /data/RemoteAudio a path in
    /// /data/RemoteAudioX fails. The root itself also fails. The comparison ignores case.
    /// </summary>
    private void EnsureInsideRoot(string path)
    {
        var root = Path.GetFullPath(RootDirectory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var rootWithSeparator = root + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(path);

        if (!fullPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Audio cache path is outside cache root: " + fullPath);
        }
    }

    /// <summary>
    /// Hashes "resourceId:version" with SHA-256 into 64 lowercase hex characters; for example,
    /// "bgm" at version 3 hashes the text "bgm:3". A null asset hashes ":0".
    /// </summary>
    private static string BuildCacheKey(RemoteAudioAsset asset)
    {
        var source = $"{asset?.ResourceId ?? string.Empty}:{asset?.Version ?? 0}";
        using var sha256 = SHA256.Create();
        var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(source));
        var builder = new StringBuilder(bytes.Length * 2);
        for (var i = 0; i < bytes.Length; ++i)
        {
            builder.Append(bytes[i].ToString("x2"));
        }

        return builder.ToString();
    }

    /// <summary>
    /// "MP3" becomes ".mp3". If the extension is blank, it is taken from the URL path without its
    /// query, so ".../b.ogg?x=1" gives ".ogg". If neither source yields one, ".audio" is used.
    /// </summary>
    private static string NormalizeExtension(string fileExt, string url)
    {
        var normalized = fileExt?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalized) && Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            normalized = Path.GetExtension(uri.AbsolutePath);
        }

        if (string.IsNullOrWhiteSpace(normalized))
        {
            return ".audio";
        }

        return normalized.StartsWith(".", StringComparison.Ordinal)
            ? normalized.ToLowerInvariant()
            : "." + normalized.ToLowerInvariant();
    }

    /// <summary>
    /// Both sides are normalized first, so "sha256:AB" equals "ab".
    /// </summary>
    private static bool ChecksumsEqual(string first, string second)
    {
        return string.Equals(
            NormalizeChecksum(first),
            NormalizeChecksum(second),
            StringComparison.OrdinalIgnoreCase);
    }
}
