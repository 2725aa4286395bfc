/*
 * Runs the hot update flow as a QFramework system. It picks a manifest source, trying a command
 * line URL, then a manifest API, then a packaged manifest. It fetches and parses the manifest,
 * then either reuses the cached current patch or stages, verifies, commits and loads new files,
 * restoring the backup if the new patch fails to load. Most failures still end in onSuccess after
 * trying to load whatever patch is already current. onError is raised only when the runtime driver
 * is missing or the client is below the manifest's version requirement.
 */
using System;
using System.Collections;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QFramework;
using UnityEngine;

public class OfficialWebHotUpdateSystem : AbstractSystem
{
    /// <summary>
    /// Creating the driver here lets Run find it later through TryGetInstance; Run reports an error
    /// if it is absent.
    /// </summary>
    protected override void OnInit()
    {
        AIRuntimeDriver.CreateIfNeeded();
    }

    /// <summary>
    /// Returns right after starting the coroutine, and the outcome arrives through the callbacks.
    /// When the app is not on the official web channel, success is reported at once and no
    /// coroutine runs.
    /// </summary>
    public void Run(Action onSuccess, Action<string> onError)
    {
        if (OfficialWebHotUpdateRuntime.IsEnabled == false)
        {
            onSuccess?.Invoke();
            return;
        }

        LogCacheDiagnostics();

        if (AIRuntimeDriver.TryGetInstance(out var driver) == false)
        {
            onError?.Invoke("AIRuntimeDriver is not available.");
            return;
        }

        driver.Run(RunCoroutine(onSuccess, onError));
    }

    private IEnumerator RunCoroutine(Action onSuccess, Action<string> onError)
    {
        // The model may be null. In that case the API URL cannot be joined to a backend base and
        // stays as given.
        var model = this.GetModel<AIBackendConfigModel>();
        var manifestSource = OfficialWebHotUpdateRuntime.ResolveManifestCommandLineSource();
        if (string.IsNullOrWhiteSpace(manifestSource))
        {
            var manifestSourceApi = OfficialWebHotUpdateRuntime.ResolveManifestSourceApi(
                model?.Http,
                model?.LaunchEnvironment);
            if (string.IsNullOrWhiteSpace(manifestSourceApi) == false)
            {
                // The API step can only set manifestSource. Any failure leaves it empty, so the
                // packaged manifest is tried next.
                yield return ResolveManifestSourceFromApi(manifestSourceApi, resolvedSource =>
                {
                    manifestSource = resolvedSource;
                });
            }
        }

        if (string.IsNullOrWhiteSpace(manifestSource))
        {
            manifestSource = OfficialWebHotUpdateRuntime.ResolvePackagedManifestSource();
        }

        if (string.IsNullOrWhiteSpace(manifestSource))
        {
            CompleteWithCurrentPatchOrBase("manifest source is empty");
            onSuccess?.Invoke();
            yield break;
        }

        // The downloader reports through callbacks, so these locals carry the result out. The loop
        // below waits until one of the callbacks has set manifestDone.
        var manifestDone = false;
        var manifestText = string.Empty;
        var downloadError = string.Empty;

        yield return OfficialWebHotUpdateDownloader.DownloadText(
            manifestSource,
            text =>
            {
                manifestText = text;
                manifestDone = true;
            },
            error =>
            {
                downloadError = error;
                manifestDone = true;
            });

        while (manifestDone == false)
        {
            yield return null;
        }

        // Download, parse and channel failures all fall back to loading the cached current patch,
        // if there is one, and then report success so startup continues.
        if (string.IsNullOrWhiteSpace(downloadError) == false)
        {
            CompleteWithCurrentPatchOrBase(downloadError);
            onSuccess?.Invoke();
            yield break;
        }

        if (TryDeserializeManifest(manifestText, out var manifest, out var parseError) == false)
        {
            CompleteWithCurrentPatchOrBase(parseError);
            onSuccess?.Invoke();
            yield break;
        }

        if (manifest.IsOfficialChannel() == false)
        {
            CompleteWithCurrentPatchOrBase("hot update manifest channel is not official");
            onSuccess?.Invoke();
            yield break;
        }

        // This is the only manifest check that ends in onError; every other problem falls back to
        // the current patch.
        if (manifest.RequiresFullInstall(Application.version))
        {
            onError?.Invoke("Current client version is lower than hot update manifest requirement.");
            yield break;
        }

        // When the cache already holds this hotfix version and its files still verify, nothing is
        // downloaded.
        if (IsCurrentPatchReady(manifest))
        {
            TryLoadCurrentPatch("current patch matches remote manifest");
            onSuccess?.Invoke();
            yield break;
        }

        yield return DownloadPatch(manifestSource, manifest, manifestText, onSuccess);
    }

    /// <summary>
    /// Resolves to nothing on a download error or an unrecognised response, which leaves the
    /// caller's source unchanged. The error text is dropped.
    /// </summary>
    private IEnumerator ResolveManifestSourceFromApi(string apiSource, Action<string> onResolved)
    {
        var done = false;
        var responseText = string.Empty;
        var requestError = string.Empty;

        yield return OfficialWebHotUpdateDownloader.DownloadText(
            apiSource,
            text =>
            {
                responseText = text;
                done = true;
            },
            error =>
            {
                requestError = error;
                done = true;
            });

        while (done == false)
        {
            yield return null;
        }

        if (string.IsNullOrWhiteSpace(requestError) == false)
        {
            yield break;
        }

        if (TryExtractManifestSourceFromApiResponse(responseText, out var manifestSource, out _) == false)
        {
            yield break;
        }

        onResolved?.Invoke(manifestSource);
    }

    /// <summary>
    /// Accepts several response shapes: a JSON string, an object carrying a URL field at the top
    /// level or under data, or non-JSON text that is itself an http(s) or file URI or a rooted
    /// path. For example, {"data":{"signedUrl":"..."}} yields the signedUrl value.
    /// </summary>
    private static bool TryExtractManifestSourceFromApiResponse(string text, out string manifestSource, out string error)
    {
        manifestSource = string.Empty;
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            error = "response is empty";
            return false;
        }

        try
        {
            var token = JToken.Parse(text);
            if (token.Type == JTokenType.String)
            {
                manifestSource = token.Value<string>()?.Trim() ?? string.Empty;
                return string.IsNullOrWhiteSpace(manifestSource) == false;
            }

            // Top-level fields are tried before data, so a root url field wins over one nested
            // under data.
            if (token is JObject jsonObject &&
                (TryReadManifestSource(jsonObject, out manifestSource) ||
                 TryReadManifestSourceFromData(jsonObject, out manifestSource)))
            {
                return true;
            }

            error = "manifest url field was not found";
            return false;
        }
        catch (Exception e)
        {
            // Text that fails to parse as JSON is still accepted when it looks like a location,
            // because a bare URL is not valid JSON.
            var trimmed = text.Trim();
            if (OfficialWebHotUpdateRuntime.IsRemoteUri(trimmed) ||
                OfficialWebHotUpdateRuntime.IsFileUri(trimmed) ||
                Path.IsPathRooted(trimmed))
            {
                manifestSource = trimmed;
                return true;
            }

            error = e.Message;
            return false;
        }
    }

    private static bool TryReadManifestSourceFromData(JObject rootObject, out string manifestSource)
    {
        manifestSource = string.Empty;
        var dataToken = rootObject["data"];
        if (dataToken == null)
        {
            return false;
        }

        if (dataToken.Type == JTokenType.String)
        {
            manifestSource = dataToken.Value<string>()?.Trim() ?? string.Empty;
            return string.IsNullOrWhiteSpace(manifestSource) == false;
        }

        return dataToken is JObject dataObject && TryReadManifestSource(dataObject, out manifestSource);
    }

    /// <summary>
    /// Keys are tried in this order and the first non-blank string wins. A missing key reads as
    /// null and is skipped.
    /// </summary>
    private static bool TryReadManifestSource(JObject jsonObject, out string manifestSource)
    {
        manifestSource = string.Empty;
        var keys = new[]
        {
            "manifestUrl",
            "manifest_url",
            "url",
            "signedUrl",
            "signed_url",
        };

        for (var i = 0; i < keys.Length; i++)
        {
            var value = jsonObject.Value<string>(keys[i]);
            if (string.IsNullOrWhiteSpace(value) == false)
            {
                manifestSource = value.Trim();
                return true;
            }
        }

        return false;
    }

    private IEnumerator DownloadPatch(
        string manifestSource,
        OfficialWebHotUpdateManifest manifest,
        string manifestText,
        Action onSuccess)
    {
        // A SHA-256 may be missing only when the manifest came from a local path or file URI. For
        // remote manifests, every file must carry a hash.
        var allowMissingSha256 = OfficialWebHotUpdateRuntime.IsRemoteUri(manifestSource) == false;
        OfficialWebHotUpdateCache.PreparePending();
        File.WriteAllText(OfficialWebHotUpdateCache.PendingManifestPath, manifestText);

        // A null Files list skips downloading and goes straight to commit. Files are handled one
        // at a time in manifest order. The first invalid record, failed download or failed check
        // deletes everything pending and falls back to the current patch, so a partial set is
        // never committed.
        if (manifest.Files != null)
        {
            for (var i = 0; i < manifest.Files.Length; i++)
            {
                var record = manifest.Files[i];
                if (IsValidFileRecord(record, out var recordError) == false)
                {
                    OfficialWebHotUpdateCache.DeletePending();
                    CompleteWithCurrentPatchOrBase(recordError);
                    onSuccess?.Invoke();
                    yield break;
                }

                // Relative urls resolve against the manifest's own location. Each file is written
                // under the pending directory at the path the cache gives for this record.
                var fileUrl = OfficialWebHotUpdateRuntime.ResolveFileUrl(manifestSource, record.Url);
                var destinationPath = OfficialWebHotUpdateCache.GetFilePath(OfficialWebHotUpdateCache.PendingDirectory, record);
                var done = false;
                var downloadError = string.Empty;

                yield return OfficialWebHotUpdateDownloader.DownloadFile(
                    fileUrl,
                    destinationPath,
                    () =>
                    {
                        done = true;
                    },
                    error =>
                    {
                        downloadError = error;
                        done = true;
                    });

                while (done == false)
                {
                    yield return null;
                }

                if (string.IsNullOrWhiteSpace(downloadError) == false)
                {
                    OfficialWebHotUpdateCache.DeletePending();
                    CompleteWithCurrentPatchOrBase(downloadError);
                    onSuccess?.Invoke();
                    yield break;
                }

                if (OfficialWebHotUpdateVerifier.VerifyFile(record, destinationPath, allowMissingSha256, out var verifyError) == false)
                {
                    OfficialWebHotUpdateCache.DeletePending();
                    CompleteWithCurrentPatchOrBase(verifyError);
                    onSuccess?.Invoke();
                    yield break;
                }
            }
        }

        // An exception while committing discards the pending files and keeps whatever is current.
        try
        {
            OfficialWebHotUpdateCache.CommitPendingToCurrent();
        }
        catch (Exception commitException)
        {
            OfficialWebHotUpdateCache.DeletePending();
            CompleteWithCurrentPatchOrBase("commit hot update patch failed: " + commitException.Message);
            onSuccess?.Invoke();
            yield break;
        }

        // If the new patch does not load, the backup is restored and loaded instead. Even if that
        // also fails, startup continues with onSuccess.
        if (TryLoadCurrentPatch("new patch committed") == false)
        {
            OfficialWebHotUpdateCache.RestoreBackupToCurrent();
            if (TryLoadCurrentPatch("backup restored after new patch load failure") == false)
            {
                onSuccess?.Invoke();
                yield break;
            }
        }

        onSuccess?.Invoke();
    }

    /// <summary>
    /// Blank text, a JSON null that yields no object, and any Newtonsoft exception are all reported
    /// through error instead of throwing.
    /// </summary>
    private static bool TryDeserializeManifest(string text, out OfficialWebHotUpdateManifest manifest, out string error)
    {
        manifest = null;
        error = string.Empty;

        if (string.IsNullOrWhiteSpace(text))
        {
            error = "Hot update manifest is empty.";
            return false;
        }

        try
        {
            manifest = JsonConvert.DeserializeObject<OfficialWebHotUpdateManifest>(text);
            if (manifest == null)
            {
                error = "Hot update manifest deserialized to null.";
                return false;
            }

            return true;
        }
        catch (Exception e)
        {
            error = "Hot update manifest deserialize failed: " + e.Message;
            return false;
        }
    }

    /// <summary>
    /// Ready means the cached manifest parses, its hotfixVersion equals the remote one ignoring
    /// case, and every file it lists still passes verification, with a missing hash tolerated. The
    /// file list checked is the cached manifest's, not the remote one.
    /// </summary>
    private static bool IsCurrentPatchReady(OfficialWebHotUpdateManifest remoteManifest)
    {
        if (OfficialWebHotUpdateCache.HasCurrentManifest() == false)
        {
            return false;
        }

        if (TryDeserializeManifest(File.ReadAllText(OfficialWebHotUpdateCache.CurrentManifestPath), out var currentManifest, out _) == false)
        {
            return false;
        }

        if (string.Equals(currentManifest.HotfixVersion, remoteManifest.HotfixVersion, StringComparison.OrdinalIgnoreCase) == false)
        {
            return false;
        }

        if (currentManifest.Files == null)
        {
            return true;
        }

        for (var i = 0; i < currentManifest.Files.Length; i++)
        {
            var record = currentManifest.Files[i];
            var filePath = OfficialWebHotUpdateCache.GetFilePath(OfficialWebHotUpdateCache.CurrentDirectory, record);
            if (OfficialWebHotUpdateVerifier.VerifyFile(record, filePath, true, out _) == false)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Reads the cached current manifest and passes it, together with the current directory, to
    /// HybridCLRLoadSystem.TryLoadFromDirectory. With no cached manifest, or one that does not
    /// parse, nothing is loaded and false is returned.
    /// </summary>
    private static bool TryLoadCurrentPatch(string reason)
    {
        if (OfficialWebHotUpdateCache.HasCurrentManifest() == false)
        {
            return false;
        }

        if (TryDeserializeManifest(File.ReadAllText(OfficialWebHotUpdateCache.CurrentManifestPath), out var manifest, out _) == false)
        {
            return false;
        }

        return HybridCLRLoadSystem.TryLoadFromDirectory(
            OfficialWebHotUpdateCache.CurrentDirectory,
            manifest,
            out _);
    }

    /// <summary>
    /// The load result is discarded, so when no patch is cached the app simply continues without
    /// one.
    /// </summary>
    private static void CompleteWithCurrentPatchOrBase(string reason)
    {
        TryLoadCurrentPatch(reason);
    }

    private static void LogCacheDiagnostics()
    {
    }

    /// <summary>
    /// Checks the record fields that are needed before a download. The name check uses
    /// SafeFileName, so a Name such as patches/, whose last segment is empty, is rejected.
    /// </summary>
    private static bool IsValidFileRecord(OfficialWebHotUpdateFileRecord record, out string error)
    {
        error = string.Empty;
        if (record == null)
        {
            error = "Hot update file record is null.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(record.Kind))
        {
            error = "Hot update file kind is empty.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(record.SafeFileName))
        {
            error = "Hot update file name is empty.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(record.Url))
        {
            error = "Hot update file url is empty: " + record.Name;
            return false;
        }

        return true;
    }
}
