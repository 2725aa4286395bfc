/*
 * Prepares a target language and the manifest's default language as one pair. It fetches the
 * manifest, falling back to the disk cache, resolves the requested locale, then loads both packs
 * in parallel. Each pack comes from an active preparation, the cache or a download, and downloads
 * are saved through LocalizationDiskCache. Manifest and pack tasks still in progress are shared by
 * concurrent callers and dropped once they finish, so later calls start fresh. PrepareAsync
 * reports failures as a LocalizationPreparation with a localized Error rather than throwing, and
 * LoadCachedAsync reads only the cache.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// A verified language pack ready to install into any number of runtime resolvers.
/// </summary>
public sealed class LocalizationPreparedPack
{
    public LocalizationPackInfo Info { get; }
    internal Dictionary<string, string> Texts { get; }

    internal LocalizationPreparedPack(LocalizationPackInfo info, Dictionary<string, string> texts)
    {
        Info = info;
        Texts = texts;
    }
}

/// <summary>
/// Validates remote language resources and prepares target/default packs atomically.
/// </summary>
public sealed class RemoteLocalizationService
{
    private sealed class ManifestResult
    {
        public LocalizationManifest Manifest;
        /// <summary>
        /// True only when the manifest came from the network and parsed; a cache fallback leaves it
        /// false, and it becomes CheckedLatest.
        /// </summary>
        public bool Fresh;
    }

    public const string ManifestPath = "/game/localization/manifest";

    private readonly IRequestChannel channel;
    private readonly AIRuntimeDriver runner;
    private readonly LocalizationDiskCache cache;
    /// <summary>
    /// The shared manifest request still in progress; it is cleared on completion, so the next
    /// preparation asks the server again.
    /// </summary>
    private Task<ManifestResult> manifestRequest;
    /// <summary>
    /// Pack loads still in progress, keyed by locale, version and hash, so callers wanting the same
    /// pack share one load.
    /// </summary>
    private readonly Dictionary<string, Task<LocalizationPreparedPack>> downloads =
        new Dictionary<string, Task<LocalizationPreparedPack>>();

    public RemoteLocalizationService(IRequestChannel channel, AIRuntimeDriver runner,
        string cacheDirectory)
    {
        this.channel = channel ?? throw new ArgumentNullException("channel");
        this.runner = runner ?? throw new ArgumentNullException("runner");
        cache = new LocalizationDiskCache(cacheDirectory);
    }

    public async Task<LocalizationPreparation> PrepareAsync(string locale,
        LocalizationPreparation active = null)
    {
        try
        {
            ManifestResult manifestResult = await GetManifestAsync();
            LocalizationManifest manifest = manifestResult.Manifest;
            // A null manifest means both the network and the cache gave nothing.
            if (manifest == null)
                return new LocalizationPreparation { Error = LanKit.GetLan("locale.manifestUnavailable", "语言清单暂不可用，请稍后重试。") };

            string target = manifest.Canonical(locale);
            // Null means the manifest offers no pack for the requested locale.
            if (target == null)
                return new LocalizationPreparation { Error = LanKit.GetLan("locale.noBusinessPack", "当前语言暂未提供业务文案包。") };

            LocalizationPackInfo targetInfo = manifest.languagePacks.Find(
                p => p.locale == target);
            LocalizationPackInfo defaultInfo = manifest.languagePacks.Find(
                p => p.locale == manifest.defaultLocale);
            // Both packs load at the same time; when the target is the default, both calls share
            // one task through the downloads map.
            Task<LocalizationPreparedPack> targetTask = GetPackAsync(targetInfo, active);
            Task<LocalizationPreparedPack> fallbackTask = GetPackAsync(defaultInfo, active);
            // WhenAll rethrows a pack failure, so one failed pack discards both and yields the
            // resource-failed result.
            await Task.WhenAll(targetTask, fallbackTask);
            return new LocalizationPreparation
            {
                Manifest = manifest,
                CheckedLatest = manifestResult.Fresh,
                Target = targetTask.Result,
                Default = fallbackTask.Result
            };
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[Localization] Resource preparation failed: "
                + exception.GetType().Name + ": " + exception.Message);
            return new LocalizationPreparation
            {
                Error = LanKit.GetLan("locale.resourceFailed", "语言资源准备失败，请稍后重试。")
            };
        }
    }

    /// <summary>
    /// Loads a locale strictly from an already validated offline manifest/cache.
    /// </summary>
    public Task<LocalizationPreparation> LoadCachedAsync(string locale)
    {
        // Runs on the thread pool so disk reads do not block the caller; a missing manifest or
        // pack yields a not-ready preparation with no Error.
        return Task.Run(() =>
        {
            LocalizationManifest manifest = cache.LoadManifest();
            string target = manifest?.Canonical(locale);
            if (target == null) return new LocalizationPreparation();
            if (!cache.TryLoadPack(target, out LocalizationPackInfo targetInfo,
                out Dictionary<string, string> targetTexts))
                return new LocalizationPreparation();
            LocalizationPreparedPack targetPack = new LocalizationPreparedPack(targetInfo, targetTexts);
            // When the target is the default locale, one pack fills both roles and is read only
            // once.
            if (target == manifest.defaultLocale)
                return new LocalizationPreparation
                {
                    Manifest = manifest,
                    Target = targetPack,
                    Default = targetPack
                };
            if (!cache.TryLoadPack(manifest.defaultLocale, out LocalizationPackInfo defaultInfo,
                out Dictionary<string, string> defaultTexts))
                return new LocalizationPreparation();
            return new LocalizationPreparation
            {
                Manifest = manifest,
                Target = targetPack,
                Default = new LocalizationPreparedPack(defaultInfo, defaultTexts)
            };
        });
    }

    private Task<ManifestResult> GetManifestAsync()
    {
        // A request already in progress is reused, so concurrent preparations share it.
        if (manifestRequest == null) manifestRequest = LoadManifestAsync();
        return AwaitManifestAsync(manifestRequest);
    }

    private async Task<ManifestResult> AwaitManifestAsync(Task<ManifestResult> task)
    {
        // Every awaiter clears the shared field when the task ends, but only if the field still
        // holds this task, so a newer request is kept.
        try { return await task; }
        finally { if (ReferenceEquals(manifestRequest, task)) manifestRequest = null; }
    }

    private async Task<ManifestResult> LoadManifestAsync()
    {
        // Turns the channel's callbacks into an awaitable; a non-200 response or a failure yields
        // null instead of an exception.
        TaskCompletionSource<string> completion = new TaskCompletionSource<string>();
        channel.Send(runner, new ChannelRequest
        {
            Path = ManifestPath,
            Method = AIHttpMethod.Get,
            RequireAuth = false
        }, response => completion.TrySetResult(response.StatusCode == 200 ? response.Text : null),
        response =>
        {
            Debug.LogWarning("[Localization] Manifest request failed: HTTP "
                + response.StatusCode + "; " + response.Error);
            completion.TrySetResult(null);
        });
        string json = await completion.Task;
        // Parsing and file I/O run off the calling thread.
        return await Task.Run(() =>
        {
            if (json != null)
            {
                try
                {
                    LocalizationManifest manifest = LocalizationManifest.Parse(json);
                    // Saving happens after Parse, so if Parse throws, the cached manifest stays
                    // untouched.
                    cache.SaveManifest(json);
                    return new ManifestResult { Manifest = manifest, Fresh = true };
                }
                catch (Exception exception)
                {
                    Debug.LogWarning("[Localization] Manifest validation/cache failed: "
                        + exception.GetType().Name + ": " + exception.Message);
                }
            }
            // A network failure, a parse error or a failed save falls back to the cached manifest,
            // which may be null, and Fresh stays false.
            return new ManifestResult { Manifest = cache.LoadManifest() };
        });
    }

    private Task<LocalizationPreparedPack> GetPackAsync(LocalizationPackInfo info,
        LocalizationPreparation active)
    {
        // Packs already held by the active preparation are reused when locale, version and hash
        // all match, skipping both the cache and the network.
        if (Matches(active?.Target, info)) return Task.FromResult(active.Target);
        if (Matches(active?.Default, info)) return Task.FromResult(active.Default);
        string key = info.locale + ":" + info.version + ":" + info.sha256;
        if (!downloads.TryGetValue(key, out Task<LocalizationPreparedPack> task))
        {
            task = LoadPackAsync(info);
            downloads.Add(key, task);
        }
        return AwaitPackAsync(key, task);
    }

    private async Task<LocalizationPreparedPack> AwaitPackAsync(string key,
        Task<LocalizationPreparedPack> task)
    {
        // The entry is removed only if the map still holds this same task, as with the manifest
        // field.
        try { return await task; }
        finally
        {
            if (downloads.TryGetValue(key, out Task<LocalizationPreparedPack> running)
                && ReferenceEquals(task, running)) downloads.Remove(key);
        }
    }

    private static bool Matches(LocalizationPreparedPack pack, LocalizationPackInfo info)
    {
        return pack != null && pack.Info.locale == info.locale
            && pack.Info.version == info.version && pack.Info.sha256 == info.sha256;
    }

    private async Task<LocalizationPreparedPack> LoadPackAsync(LocalizationPackInfo info)
    {
        LocalizationPreparedPack cached = await Task.Run(() =>
        {
            // A cached pack counts only if its stored version and hash equal the manifest's;
            // otherwise it is downloaded again.
            if (cache.TryLoadPack(info.locale, out LocalizationPackInfo stored,
                out Dictionary<string, string> texts)
                && stored.version == info.version && stored.sha256 == info.sha256)
                return new LocalizationPreparedPack(stored, texts);
            return null;
        });
        if (cached != null) return cached;

        TaskCompletionSource<byte[]> completion = new TaskCompletionSource<byte[]>();
        // The coroutine runs on the runner and settles the completion source; its exception
        // surfaces from the await below.
        runner.Run(Download(info.url, completion));
        byte[] bytes = await completion.Task;
        return await Task.Run(() =>
            new LocalizationPreparedPack(info, cache.SavePack(info, bytes)));
    }

    /// <summary>
    /// Construction and send errors, and any result other than success with status 200, fault the
    /// completion; only a success delivers the bytes.
    /// </summary>
    private static IEnumerator Download(string url, TaskCompletionSource<byte[]> completion)
    {
        UnityWebRequest request;
        try
        {
            request = UnityWebRequest.Get(url);
            request.timeout = 30;
        }
        catch (Exception exception)
        {
            completion.TrySetException(exception);
            yield break;
        }
        // The request is disposed after its result is read, including on the early exit after a
        // send error.
        using (request)
        {
            UnityWebRequestAsyncOperation operation;
            try { operation = request.SendWebRequest(); }
            catch (Exception exception)
            {
                completion.TrySetException(exception);
                yield break;
            }
            yield return operation;
            if (request.result == UnityWebRequest.Result.Success && request.responseCode == 200)
                completion.TrySetResult(request.downloadHandler.data);
            else completion.TrySetException(new InvalidOperationException("Language download failed."));
        }
    }
}
