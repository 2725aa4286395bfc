/*
 * Queues image download tasks and runs up to a fixed number at once through a runner, each time
 * taking the highest-priority task still waiting. Each started task gets a coroutine that retries
 * a single HTTP GET into a temp file, with a growing delay between attempts. It stops early on
 * success, a 4xx status or cancellation. Its finally block frees the slot in mRunningCount, hands
 * one result to the task's OnCompleted and schedules more work, so TryStartNext and the coroutines
 * share that counter. Cancellation is cooperative: the CancelRequested flag is checked before
 * start, before each attempt and on every polled frame.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

// MARK: 下载队列，负责并发控制和请求生命周期。
public class ImageDownloadQueue
{
    /// <summary>
    /// Receives each download coroutine. When it is null, TryStartNext starts nothing, so queued
    /// tasks stay in mWaitingTasks.
    /// </summary>
    private readonly AIRuntimeDriver mRunner;
    /// <summary>
    /// Concurrency limit, clamped to at least 1 in the constructor. A value of 0 or less still
    /// allows one download at a time.
    /// </summary>
    private readonly int mMaxConcurrentCount;
    private readonly List<ImageDownloadTask> mWaitingTasks = new List<ImageDownloadTask>();
    /// <summary>
    /// Count of coroutines handed to the runner and not yet finished. TryStartNext raises it and
    /// the coroutine's finally block lowers it.
    /// </summary>
    private int mRunningCount;

    public ImageDownloadQueue(AIRuntimeDriver runner, int maxConcurrentCount)
    {
        mRunner = runner;
        mMaxConcurrentCount = Mathf.Max(1, maxConcurrentCount);
    }

    // MARK: 加入队列 远程下载队列
    public void Enqueue(ImageDownloadTask task)
    {
        // A null task is ignored rather than queued.
        if (task == null)
        {
            return;
        }
        mWaitingTasks.Add(task);
        TryStartNext();
    }

    // MARK: 尝试开始下一个任务 可用时调度。
    private void TryStartNext()
    {
        if (mRunner == null)
        {
            return;
        }

        // Fills the free slots. For example, with a limit of 3, 1 running and 5 waiting, it starts
        // up to 2 tasks. Canceled tasks are skipped without using a slot.
        while (mRunningCount < mMaxConcurrentCount && mWaitingTasks.Count > 0)
        {
            ImageDownloadTask task = TakeNextTask();
            if (task == null)
            {
                return;
            }
            // A task canceled while it waited gets its canceled result here and is dropped. The
            // loop then moves on to the next waiting task.
            if (task.CancelRequested)
            {
                NotifyCanceled(task);
                continue;
            }
            mRunningCount++;
            mRunner.Run(DownloadCoroutine(task));
        }
    }

    // MARK: 取下一个任务 取下一个可用条目。
    private ImageDownloadTask TakeNextTask()
    {
        // OrderByDescending is a stable sort, so among equal priorities the task enqueued first is
        // taken. Each pick sorts the whole waiting list.
        ImageDownloadTask task = mWaitingTasks.OrderByDescending(item => item.Priority).FirstOrDefault();
        if (task != null)
        {
            mWaitingTasks.Remove(task);
        }
        return task;
    }

    // MARK: 下载协程 下载产物到本地缓存。
    private IEnumerator DownloadCoroutine(ImageDownloadTask task)
    {
        ImageDownloadResult result = null;
        try
        {
            // The first attempt plus retries. A RetryCount of 2 gives 3 attempts, a null policy
            // gives 1, and a negative RetryCount is still raised to 1.
            int maxAttempt = Mathf.Max(1, (task.Policy?.RetryCount ?? 0) + 1);
            for (int attempt = 1; attempt <= maxAttempt; attempt++)
            {
                if (task.CancelRequested)
                {
                    result = BuildCanceledResult(task);
                    break;
                }

                // Cleared on every attempt so that an attempt which never calls back is not
                // mistaken for the previous attempt's result.
                result = null;
                string downloadDiagnostics = string.Empty;
                yield return DownloadOnce(task,
                    downloadedResult => result = downloadedResult,
                    diagnostics => downloadDiagnostics = diagnostics);
                if (result != null && result.Success)
                {
                    break;
                }

                // A 4xx status means the server rejected the request itself, so another attempt
                // would get the same answer and the loop stops.
                bool httpClientError = result != null
                    && result.Error == RemoteImageError.HttpError
                    && result.HttpStatusCode >= 400
                    && result.HttpStatusCode < 500;
                if (result != null && result.Error != RemoteImageError.Canceled && !httpClientError)
                {
                    _ = attempt;
                    _ = maxAttempt;
                }
                if (httpClientError)
                {
                    break;
                }
                if (attempt < maxAttempt)
                {
                    // Linear backoff: 0.35 s after attempt 1 and 0.70 s after attempt 2. There is
                    // no wait after the last attempt.
                    yield return new WaitForSeconds(0.35f * attempt);
                }
            }
        }
        finally
        {
            // Runs on every exit path. It releases the slot first, then reports. A null result,
            // for example when the coroutine is stopped mid-attempt, is reported as canceled.
            // Finally it starts waiting tasks.
            mRunningCount = Mathf.Max(0, mRunningCount - 1);
            task.OnCompleted?.Invoke(result ?? BuildCanceledResult(task));
            TryStartNext();
        }
    }

    private IEnumerator DownloadOnce(ImageDownloadTask task, Action<ImageDownloadResult> onCompleted, Action<string> onDiagnostics)
    {
        // Progress restarts at 0 on every attempt, including retries.
        task.Progress = 0f;
        EnsureTempDirectory(task.TempFilePath);

        // The using block disposes the request on every yield break below, as well as on normal
        // completion.
        using (UnityWebRequest request = new UnityWebRequest(task.Asset.url, UnityWebRequest.kHttpVerbGET))
        {
            // When the request is aborted, the handler removes the partially written temp file.
            DownloadHandlerFile handler = new DownloadHandlerFile(task.TempFilePath)
            {
                removeFileOnAbort = true
            };
            request.downloadHandler = handler;

            // A null policy gives 15 s, and values below 1 become 1.
            int timeoutSeconds = Mathf.Max(1, task.Policy?.TimeoutSeconds ?? 15);
            bool useInactivityTimeout = task.Policy?.UseInactivityTimeout == true;
            // In inactivity mode, Unity's total-duration timeout is disabled (0) and the idle
            // check in the loop below takes over.
            request.timeout = useInactivityTimeout ? 0 : timeoutSeconds;

            float requestStartTime = Time.realtimeSinceStartup;
            UnityWebRequestAsyncOperation operation = request.SendWebRequest();
            ulong lastDownloadedBytes = 0;
            float lastProgressTime = requestStartTime;
            // Polls once per frame until the request finishes.
            while (!operation.isDone)
            {
                if (task.CancelRequested)
                {
                    request.Abort();
                    onCompleted(BuildCanceledResult(task));
                    yield break;
                }

                task.Progress = Mathf.Clamp01(request.downloadProgress);
                ulong downloadedBytes = request.downloadedBytes;
                // The idle timer restarts whenever the byte count grows. With TimeoutSeconds 30,
                // thirty seconds without new bytes aborts the request with a Timeout result.
                if (downloadedBytes != lastDownloadedBytes)
                {
                    lastDownloadedBytes = downloadedBytes;
                    lastProgressTime = Time.realtimeSinceStartup;
                }
                else if (useInactivityTimeout
                    && (Time.realtimeSinceStartup - lastProgressTime) >= timeoutSeconds)
                {
                    // The status code is read before Abort so the result can still carry it.
                    long httpStatusCode = request.responseCode;
                    onDiagnostics(BuildDownloadDiagnostics(
                        task,
                        request,
                        timeoutSeconds,
                        useInactivityTimeout,
                        requestStartTime,
                        lastProgressTime,
                        lastDownloadedBytes));
                    request.Abort();
                    DeleteTempFile(task.TempFilePath);
                    onCompleted(new ImageDownloadResult
                    {
                        Success = false,
                        CacheKey = task.CacheKey,
                        Error = RemoteImageError.Timeout,
                        ErrorMessage = $"连续 {timeoutSeconds} 秒未收到下载数据",
                        HttpStatusCode = httpStatusCode
                    });
                    yield break;
                }

                yield return null;
            }

            // Cancellation can be set between the last poll and completion, so it is checked once
            // more before the outcome is judged.
            if (task.CancelRequested)
            {
                onCompleted(BuildCanceledResult(task));
                yield break;
            }

            if (request.result == UnityWebRequest.Result.Success)
            {
                task.Progress = 1f;
                onCompleted(new ImageDownloadResult
                {
                    Success = true,
                    CacheKey = task.CacheKey,
                    TempFilePath = task.TempFilePath,
                    Error = RemoteImageError.None,
                    HttpStatusCode = request.responseCode
                });
                yield break;
            }

            // On failure it records diagnostics, removes the partial file, then classifies the
            // error through BuildFailedResult.
            onDiagnostics(BuildDownloadDiagnostics(
                task,
                request,
                timeoutSeconds,
                useInactivityTimeout,
                requestStartTime,
                lastProgressTime,
                lastDownloadedBytes));
            DeleteTempFile(task.TempFilePath);
            onCompleted(BuildFailedResult(task, request));
        }
    }

    private static string BuildDownloadDiagnostics(
        ImageDownloadTask task,
        UnityWebRequest request,
        int timeoutSeconds,
        bool useInactivityTimeout,
        float requestStartTime,
        float lastProgressTime,
        ulong lastDownloadedBytes)
    {
        float now = Time.realtimeSinceStartup;
        // Takes the larger of the live byte count and the last polled one. If bytes arrived since
        // the last poll, the idle time is measured from now.
        ulong downloadedBytes = Math.Max(request.downloadedBytes, lastDownloadedBytes);
        if (request.downloadedBytes > lastDownloadedBytes)
        {
            lastProgressTime = now;
        }

        string timeoutMode = useInactivityTimeout ? "Inactivity" : "TotalDuration";
        string contentLength = request.GetResponseHeader("Content-Length") ?? "unknown";
        return $"variant={task.Asset.variant}, timeoutMode={timeoutMode}, timeoutSeconds={timeoutSeconds}, elapsedSeconds={now - requestStartTime:F2}, observedIdleSeconds={now - lastProgressTime:F2}, downloadedBytes={downloadedBytes}, contentLength={contentLength}, assetSizeBytes={task.Asset.sizeBytes}, requestResult={request.result}, nativeError={request.error}, url={task.Asset.url}";
    }

    private static ImageDownloadResult BuildFailedResult(ImageDownloadTask task, UnityWebRequest request)
    {
        RemoteImageError error = RemoteImageError.NetworkError;
        // A ProtocolError, meaning a response with an error status, becomes HttpError. Error text
        // containing "timeout" becomes Timeout. Anything else is NetworkError.
        if (request.result == UnityWebRequest.Result.ProtocolError)
        {
            error = RemoteImageError.HttpError;
        }
        else if (!string.IsNullOrWhiteSpace(request.error) && request.error.ToLowerInvariant().Contains("timeout"))
        {
            error = RemoteImageError.Timeout;
        }

        return new ImageDownloadResult
        {
            Success = false,
            CacheKey = task.CacheKey,
            Error = error,
            ErrorMessage = request.error ?? string.Empty,
            HttpStatusCode = request.responseCode
        };
    }

    private static ImageDownloadResult BuildCanceledResult(ImageDownloadTask task)
    {
        // Every canceled result also removes any temp file left by the task.
        DeleteTempFile(task.TempFilePath);
        return new ImageDownloadResult
        {
            Success = false,
            CacheKey = task.CacheKey,
            Error = RemoteImageError.Canceled,
            ErrorMessage = "请求已取消"
        };
    }

    private static void NotifyCanceled(ImageDownloadTask task)
    {
        task.OnCompleted?.Invoke(BuildCanceledResult(task));
    }

    private static void EnsureTempDirectory(string tempPath)
    {
        // A bare file name has no directory part, so nothing is created for it.
        string directory = Path.GetDirectoryName(tempPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }

    private static void DeleteTempFile(string tempPath)
    {
        if (string.IsNullOrWhiteSpace(tempPath))
        {
            return;
        }
        // Exceptions from the delete are ignored so that building a result and the finally path
        // can continue.
        try
        {
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
        catch (Exception)
        {
        }
    }
}
/// <summary>
/// Outcome of one download. TempFilePath is filled only on success, and HttpStatusCode stays 0 on
/// canceled results.
/// </summary>
public class ImageDownloadResult
{
    public bool Success;
    public string CacheKey;
    public string TempFilePath;
    public RemoteImageError Error;
    public string ErrorMessage;
    public long HttpStatusCode;
}

public class ImageDownloadTask
{
    public string CacheKey;
    public RemoteImageAsset Asset;
    public RemoteImagePolicy Policy;
    public string TempFilePath;
    public Action<ImageDownloadResult> OnCompleted;
    /// <summary>
    /// Setting this flag does not stop a running download at once. It takes effect at the
    /// coroutine's next check, which happens within a frame while a request is polled.
    /// </summary>
    public bool CancelRequested;

    public float Progress { get; internal set; }
    /// <summary>
    /// Taken from the policy, or 0 when there is no policy. TakeNextTask reads it to order the
    /// queue.
    /// </summary>
    public int Priority => Policy?.Priority ?? 0;

    public void Cancel()
    {
        CancelRequested = true;
    }
}
