/*
 * Downloads remote audio files into a local disk cache and reports whether a resource is already
 * cached. PreloadInBackground first replaces the in-memory manifest with the deduplicated input.
 * It then runs a coroutine on AIRuntimeDriver that handles the assets one at a time. A cache hit
 * counts as success; otherwise the asset is validated, fetched to a temp path in up to three
 * attempts, checked for size and SHA-256, and committed through the disk cache. Each step is
 * reported as a RemoteAudioDownloadStateChangedEvent, and the callback receives the success and
 * failure counts at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using QFramework;
using UnityEngine;
using UnityEngine.Networking;

public class RemoteAudioSystem : AbstractSystem
{
    /// <summary>
    /// Passed to UnityWebRequest.timeout, so each attempt is aborted after 60 seconds; it does not
    /// limit the whole retry sequence.
    /// </summary>
    private const int DownloadTimeoutSeconds = 60;
    /// <summary>
    /// Includes the first try, so at most two retries follow a failed request.
    /// </summary>
    private const int MaxDownloadAttempts = 3;

    /// <summary>
    /// Holds the manifest from the most recent PreloadInBackground call, keyed by trimmed resource
    /// id with ordinal, case-sensitive comparison; it is cleared and rebuilt on every preload.
    /// </summary>
    private readonly Dictionary<string, RemoteAudioAsset> mManifestAssetsById = new Dictionary<string, RemoteAudioAsset>(StringComparer.Ordinal);

    private RemoteAudioDiskCache mDiskCache;

    protected override void OnInit()
    {
        AIRuntimeDriver.CreateIfNeeded();
        // The disk cache is created only here; until OnInit runs, TryGetCachedFile returns false
        // because mDiskCache is null.
        mDiskCache = new RemoteAudioDiskCache(null);
        mDiskCache.Initialize();
    }

    protected override void OnDeinit()
    {
        try
        {
            // The null-conditional call covers a deinit that happens without OnInit having created
            // the cache.
            mDiskCache?.SaveIndex();
        }
        catch (Exception)
        {
            // Cache shutdown is best effort.
        }
    }

    /// <summary>
    /// Replaces the manifest synchronously, so lookups change at once while downloads proceed in
    /// the coroutine. onCompleted receives (successCount, failedCount); with no usable assets it is
    /// called immediately with (0, 0) and no coroutine starts.
    /// </summary>
    public void PreloadInBackground(IEnumerable<RemoteAudioAsset> assets, Action<int, int> onCompleted = null)
    {
        List<RemoteAudioAsset> normalizedAssets = RegisterManifest(assets);
        if (normalizedAssets.Count == 0)
        {
            onCompleted?.Invoke(0, 0);
            return;
        }

        AIRuntimeDriver.Instance.Run(PreloadCoroutine(normalizedAssets, onCompleted));
    }

    /// <summary>
    /// Manifest assets are looked up through the asset overload, and ids absent from the manifest
    /// fall back to the string overload. A blank id or an uninitialized cache yields false with
    /// localPath empty.
    /// </summary>
    public bool TryGetCachedFile(string resourceId, out string localPath)
    {
        localPath = string.Empty;
        if (string.IsNullOrWhiteSpace(resourceId) || mDiskCache == null)
        {
            return false;
        }

        if (mManifestAssetsById.TryGetValue(resourceId, out var asset))
        {
            return mDiskCache.TryGetFile(asset, out localPath);
        }

        return mDiskCache.TryGetFile(resourceId, out localPath);
    }

    public bool TryGetManifestAsset(string resourceId, out RemoteAudioAsset asset)
    {
        asset = null;
        return !string.IsNullOrWhiteSpace(resourceId) &&
               mManifestAssetsById.TryGetValue(resourceId, out asset) &&
               asset != null;
    }

    /// <summary>
    /// Keeps input order and duplicates; null or blank ids are skipped, and a null sequence gives
    /// an empty list.
    /// </summary>
    public List<string> GetAvailableResourceIds(IEnumerable<string> resourceIds)
    {
        var availableIds = new List<string>();
        if (resourceIds == null)
        {
            return availableIds;
        }

        foreach (string resourceId in resourceIds)
        {
            if (!string.IsNullOrWhiteSpace(resourceId) && TryGetCachedFile(resourceId, out _))
            {
                availableIds.Add(resourceId);
            }
        }

        return availableIds;
    }

    /// <summary>
    /// Drops null assets and blank ids, and trims each id in place on the caller's object. For
    /// duplicate ids the highest Version wins, and on equal versions the first one seen stays.
    /// Example: " a" v1, "a" v3, "a" v3 keeps the second object.
    /// </summary>
    private List<RemoteAudioAsset> RegisterManifest(IEnumerable<RemoteAudioAsset> assets)
    {
        var assetsById = new Dictionary<string, RemoteAudioAsset>(StringComparer.Ordinal);
        if (assets != null)
        {
            foreach (RemoteAudioAsset asset in assets)
            {
                if (asset == null || string.IsNullOrWhiteSpace(asset.ResourceId))
                {
                    continue;
                }

                asset.ResourceId = asset.ResourceId.Trim();
                if (!assetsById.TryGetValue(asset.ResourceId, out RemoteAudioAsset existing) ||
                    existing == null ||
                    asset.Version > existing.Version)
                {
                    assetsById[asset.ResourceId] = asset;
                }
            }
        }

        // The old manifest is discarded even when the new input is null or empty, so a preload
        // with nothing to do still forgets earlier assets.
        mManifestAssetsById.Clear();
        foreach (var pair in assetsById)
        {
            mManifestAssetsById[pair.Key] = pair.Value;
        }

        return new List<RemoteAudioAsset>(assetsById.Values);
    }

    /// <summary>
    /// Assets are processed one after another, never in parallel. A cache hit emits Downloaded with
    /// no Queued event. A miss emits Queued, then the download coroutine's Downloading events, then
    /// Downloaded or Failed.
    /// </summary>
    private IEnumerator PreloadCoroutine(List<RemoteAudioAsset> assets, Action<int, int> onCompleted)
    {
        int successCount = 0;
        int failedCount = 0;

        for (int index = 0; index < assets.Count; index++)
        {
            RemoteAudioAsset asset = assets[index];
            bool succeeded = false;
            string localPath = string.Empty;
            string error = string.Empty;

            if (mDiskCache.TryGetFile(asset, out localPath))
            {
                succeeded = true;
            }
            else
            {
                SendStateChanged(asset, RemoteAudioDownloadStatus.Queued, string.Empty, string.Empty);
                // Yielding the nested enumerator makes Unity run it to completion before the loop
                // continues; the lambdas write into locals that are read right after.
                yield return DownloadAssetCoroutine(
                    asset,
                    path =>
                    {
                        localPath = path;
                        succeeded = true;
                    },
                    message => error = message);
            }

            if (succeeded)
            {
                successCount++;
                SendStateChanged(asset, RemoteAudioDownloadStatus.Downloaded, localPath, string.Empty);
            }
            else
            {
                failedCount++;
                SendStateChanged(asset, RemoteAudioDownloadStatus.Failed, string.Empty, error);
            }
        }

        onCompleted?.Invoke(successCount, failedCount);
    }

    /// <summary>
    /// Each path out of this coroutine invokes exactly one of onSuccess or onError.
    /// </summary>
    private IEnumerator DownloadAssetCoroutine(RemoteAudioAsset asset, Action<string> onSuccess, Action<string> onError)
    {
        if (!ValidateAsset(asset, out string validateError))
        {
            onError?.Invoke(validateError);
            yield break;
        }

        // The same temp path is reused across attempts, so it is deleted before each one to clear
        // any partial file left by the previous attempt.
        string tempPath = mDiskCache.BuildTempPath(asset);
        for (int attempt = 1; attempt <= MaxDownloadAttempts; attempt++)
        {
            DeleteFileIfExists(tempPath);
            SendStateChanged(asset, RemoteAudioDownloadStatus.Downloading, string.Empty, string.Empty);

            using (UnityWebRequest request = new UnityWebRequest(asset.Url, UnityWebRequest.kHttpVerbGET))
            {
                // DownloadHandlerFile streams the body to disk rather than memory;
                // removeFileOnAbort deletes the partial file if the request is aborted.
                request.downloadHandler = new DownloadHandlerFile(tempPath)
                {
                    removeFileOnAbort = true
                };
                request.timeout = DownloadTimeoutSeconds;

                yield return request.SendWebRequest();

                if (request.result == UnityWebRequest.Result.Success)
                {
                    // A failed size or checksum check ends the download without a retry, because
                    // the server did answer successfully.
                    if (!VerifyDownloadedFile(asset, tempPath, out string verifyError))
                    {
                        DeleteFileIfExists(tempPath);
                        onError?.Invoke(verifyError);
                        yield break;
                    }

                    if (mDiskCache.CommitDownloadedFile(asset, tempPath, out string finalPath, out string cacheError))
                    {
                        onSuccess?.Invoke(finalPath);
                    }
                    else
                    {
                        DeleteFileIfExists(tempPath);
                        onError?.Invoke("Failed to commit downloaded audio: " + cacheError);
                    }
                    yield break;
                }

                long responseCode = request.responseCode;
                // Retries happen for non-protocol errors and for HTTP codes outside 400–499, while
                // a 4xx fails at once. Example: a 503 on attempt 1 retries, but a 404 does not.
                bool shouldRetry = request.result != UnityWebRequest.Result.ProtocolError ||
                                   responseCode < 400L ||
                                   responseCode >= 500L;
                string error = request.error ?? "Audio download failed.";
                if (!shouldRetry || attempt >= MaxDownloadAttempts)
                {
                    DeleteFileIfExists(tempPath);
                    onError?.Invoke(error);
                    yield break;
                }
            }

            // Linear backoff in real time, unaffected by Time.timeScale: 0.35 s after attempt 1
            // and 0.70 s after attempt 2. The final attempt has already exited above and never
            // waits.
            yield return new WaitForSecondsRealtime(0.35f * attempt);
        }
    }

    /// <summary>
    /// Rules are checked in order, and only the first one that fails is reported.
    /// </summary>
    private static bool ValidateAsset(RemoteAudioAsset asset, out string error)
    {
        if (asset == null)
        {
            error = "Audio resource is null.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(asset.ResourceId))
        {
            error = "Audio resource id is empty.";
            return false;
        }

        if (!Uri.TryCreate(asset.Url, UriKind.Absolute, out Uri uri) ||
            (uri.Scheme != Uri.UriSchemeHttp &&
             uri.Scheme != Uri.UriSchemeHttps &&
             uri.Scheme != Uri.UriSchemeFile))
        {
            error = "Audio resource URL is invalid.";
            return false;
        }

        if (asset.Version <= 0)
        {
            error = "Audio resource version must be greater than zero.";
            return false;
        }

        if (asset.SizeBytes <= 0)
        {
            error = "Audio resource size must be greater than zero.";
            return false;
        }

        string checksum = RemoteAudioDiskCache.NormalizeChecksum(asset.Checksum);
        // 64 characters is the hex length of a 32-byte SHA-256 digest.
        if (checksum.Length != 64 || !IsHex(checksum))
        {
            error = "Audio resource SHA-256 checksum is invalid.";
            return false;
        }

        // The extension must include the leading dot; case and surrounding whitespace are ignored,
        // so " .MP3 " passes.
        string extension = asset.FileExt?.Trim().ToLowerInvariant() ?? string.Empty;
        if (extension != ".mp3" && extension != ".ogg" && extension != ".wav")
        {
            error = "Audio resource file extension is not supported: " + extension;
            return false;
        }

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Accepts either letter case. An empty string returns true, which the 64-length check in
    /// ValidateAsset rules out.
    /// </summary>
    private static bool IsHex(string value)
    {
        for (int index = 0; index < value.Length; index++)
        {
            char c = value[index];
            bool isDigit = c >= '0' && c <= '9';
            bool isLower = c >= 'a' && c <= 'f';
            bool isUpper = c >= 'A' && c <= 'F';
            if (!isDigit && !isLower && !isUpper)
            {
                return false;
            }
        }

        return true;
    }

    private static bool VerifyDownloadedFile(RemoteAudioAsset asset, string path, out string error)
    {
        if (!File.Exists(path))
        {
            error = "Downloaded audio file does not exist.";
            return false;
        }

        // Size is compared first, so a wrongly sized file is rejected without reading all of it
        // for hashing.
        long actualSize = new FileInfo(path).Length;
        if (actualSize != asset.SizeBytes)
        {
            error = "Audio file size mismatch. expected=" + asset.SizeBytes + ", actual=" + actualSize;
            return false;
        }

        string actualChecksum = ComputeSha256(path);
        string expectedChecksum = RemoteAudioDiskCache.NormalizeChecksum(asset.Checksum);
        // ComputeSha256 produces lowercase hex, and the case-insensitive comparison accepts an
        // expected checksum in either case.
        if (!string.Equals(actualChecksum, expectedChecksum, StringComparison.OrdinalIgnoreCase))
        {
            error = "Audio file SHA-256 mismatch.";
            return false;
        }

        error = string.Empty;
        return true;
    }

    private static string ComputeSha256(string path)
    {
        using (FileStream stream = File.OpenRead(path))
        using (SHA256 sha256 = SHA256.Create())
        {
            byte[] hash = sha256.ComputeHash(stream);
            StringBuilder builder = new StringBuilder(hash.Length * 2);
            for (int index = 0; index < hash.Length; index++)
            {
                builder.Append(hash[index].ToString("x2"));
            }

            return builder.ToString();
        }
    }

    /// <summary>
    /// A null asset or null strings become empty strings and version 0, so listeners never receive
    /// nulls.
    /// </summary>
    private void SendStateChanged(RemoteAudioAsset asset, RemoteAudioDownloadStatus status, string localFilePath, string errorMessage)
    {
        this.SendEvent(new RemoteAudioDownloadStateChangedEvent
        {
            ResourceId = asset?.ResourceId ?? string.Empty,
            Version = asset?.Version ?? 0,
            Status = status,
            LocalFilePath = localFilePath ?? string.Empty,
            ErrorMessage = errorMessage ?? string.Empty
        });
    }

    /// <summary>
    /// Swallows IO errors; callers report their own outcome whether or not the delete succeeded.
    /// </summary>
    private static void DeleteFileIfExists(string path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception)
        {
            // Temporary file cleanup is best effort.
        }
    }
}
