/*
 * Fetches hot update content from either an http(s) URL through UnityWebRequest or a local path or
 * file URI through System.IO, and reports the outcome through success and error callbacks instead
 * of return values. Callers therefore run these as coroutines and read results from captured
 * variables. DownloadText hands back the whole body as a string, while DownloadFile writes to a
 * destination path and creates its directory first. Remote file downloads land in a side file and
 * replace the destination only after the request succeeds, so a failed transfer leaves any earlier
 * copy in place.
 */
using System;
using System.Collections;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

public static class OfficialWebHotUpdateDownloader
{
    public static IEnumerator DownloadText(string source, Action<string> onSuccess, Action<string> onError)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            onError?.Invoke("Hot update manifest source is empty.");
            yield break;
        }

        if (OfficialWebHotUpdateRuntime.IsRemoteUri(source) == false)
        {
            var localPath = OfficialWebHotUpdateRuntime.ToLocalPath(source);
            if (File.Exists(localPath) == false)
            {
                onError?.Invoke("Hot update manifest file was not found: " + localPath);
                yield break;
            }

            onSuccess?.Invoke(File.ReadAllText(localPath));
            yield break;
        }

        using var request = UnityWebRequest.Get(source);
        yield return request.SendWebRequest();

        if (IsFailed(request))
        {
            onError?.Invoke("Hot update manifest download failed: " + request.error);
            yield break;
        }

        onSuccess?.Invoke(request.downloadHandler.text);
    }

    public static IEnumerator DownloadFile(string source, string destinationPath, Action onSuccess, Action<string> onError)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            onError?.Invoke("Hot update file source is empty.");
            yield break;
        }

        var destinationDirectory = Path.GetDirectoryName(destinationPath);
        if (string.IsNullOrWhiteSpace(destinationDirectory) == false)
        {
            Directory.CreateDirectory(destinationDirectory);
        }

        if (OfficialWebHotUpdateRuntime.IsRemoteUri(source) == false)
        {
            var localPath = OfficialWebHotUpdateRuntime.ToLocalPath(source);
            if (File.Exists(localPath) == false)
            {
                onError?.Invoke("Hot update source file was not found: " + localPath);
                yield break;
            }

            // Overwrite is on, so a copy left at destinationPath by an earlier run is replaced.
            File.Copy(localPath, destinationPath, true);
            onSuccess?.Invoke();
            yield break;
        }

        // A side file left by an interrupted earlier attempt is removed, so the new response
        // starts from an empty file.
        var tempPath = destinationPath + ".download";
        if (File.Exists(tempPath))
        {
            File.Delete(tempPath);
        }

        using (var request = new UnityWebRequest(source, UnityWebRequest.kHttpVerbGET))
        {
            request.downloadHandler = new DownloadHandlerFile(tempPath);
            yield return request.SendWebRequest();

            if (IsFailed(request))
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }

                onError?.Invoke("Hot update file download failed: " + source + " | " + request.error);
                yield break;
            }
        }

        // The move runs after the using block has disposed the request and its file handler. The
        // old destination is deleted first because the two-argument File.Move does not overwrite
        // an existing file.
        if (File.Exists(destinationPath))
        {
            File.Delete(destinationPath);
        }

        File.Move(tempPath, destinationPath);
        onSuccess?.Invoke();
    }

    /// <summary>
    /// Any result other than Success counts as failure, including HTTP error status codes, so an
    /// error page body is not handed on as content.
    /// </summary>
    private static bool IsFailed(UnityWebRequest request)
    {
        return request.result != UnityWebRequest.Result.Success;
    }
}
