/*
 * Applies, restores or closes the system wallpaper through IWallpaperService, and gets the media
 * file from WallpaperDownloadSystem before it applies one. ApplyWallpaperById builds command data
 * from the library, and ApplyWallpaper validates it and captures the original appearance once.
 * StartWallpaperRequest then reuses or downloads the file, and the service call follows. The
 * runtime model's IsApplying flag allows one service call at a time. A request that arrives while
 * a call is running waits in a single pending slot and starts when the running call completes.
 * mPendingApplyRevision and mPendingApplyWallpaperId let late download callbacks from superseded
 * applies be ignored. Every outcome reaches the caller's callbacks, and most also raise started,
 * applied or failed events.
 */
using System;
using System.IO;
using QFramework;

/// <summary>
/// 壁纸应用系统
///
/// 模块边界：
/// 1. 壁纸应用流程只通过 WallpaperDownloadSystem 下载或复用本地壁纸文件。
/// </summary>
public class WallpaperApplySystem : AbstractSystem
{
    /// <summary>
    /// Single waiting request. A newer request overwrites it, and the overwritten request's
    /// callbacks are not invoked.
    /// </summary>
    private WallpaperApplySystem.PendingWallpaperRequest mPendingRequest;
    /// <summary>
    /// Id of the latest apply that has started. Restore and close clear it, so the file callbacks
    /// of an earlier apply that is still downloading find no match and return.
    /// </summary>
    private string mPendingApplyWallpaperId = string.Empty;
    private WallpaperLibraryModel mLibraryModel;
    private WallpaperDownloadSystem mDownloadSystem;
    private IWallpaperService mWallpaperService;
    private WallpaperRuntimeModel mRuntimeModel;
    /// <summary>
    /// Incremented by each StartWallpaperRequest, and each file callback carries the value it
    /// captured. For example, apply A takes revision 1 and apply B takes revision 2. When A's
    /// download finishes, 1 != 2, so A's callback does nothing.
    /// </summary>
    private int mPendingApplyRevision;

    protected override void OnInit()
    {
        mLibraryModel = this.GetModel<WallpaperLibraryModel>();
        mDownloadSystem = this.GetSystem<WallpaperDownloadSystem>();
        mWallpaperService = this.GetUtility<IWallpaperService>();
        mRuntimeModel = this.GetModel<WallpaperRuntimeModel>();
    }

    public void ApplyWallpaperById(string wallpaperId, Action onSuccess, Action<string> onError)
    {
        if (!TryBuildCommandData(wallpaperId, out var commandData, out var commandError))
        {
            onError?.Invoke(commandError);
            return;
        }

        // Reports success at once, with no service call or event, when the id is already current
        // and a path is recorded. This runs after TryBuildCommandData, so a missing or locked
        // wallpaper still reports an error.
        if (!string.IsNullOrWhiteSpace(mRuntimeModel.CurrentWallpaperPath.Value) &&
            string.Equals(wallpaperId, mRuntimeModel.CurrentWallpaperId.Value, StringComparison.Ordinal))
        {
            onSuccess?.Invoke();
            return;
        }

        // The selection changes before the apply starts, and it stays changed even if the apply
        // later fails.
        mLibraryModel.SetSelectedWallpaperId(wallpaperId);
        ApplyWallpaper(commandData, onSuccess, onError);
    }

    public void ApplyWallpaper(WallpaperApplyCommandData commandData, Action onSuccess, Action<string> onError)
    {
        if (!TryValidateCommandData(commandData, out var error))
        {
            onError?.Invoke(error);
            return;
        }

        // Taken before the first apply, so that restore and close have the pre-app appearance to
        // go back to.
        CaptureOriginalSystemStateIfNeeded();

        StartWallpaperRequest(commandData, onSuccess, onError);
    }

    public void RestoreOriginalWallpaper(Action onSuccess, Action<string> onError)
    {
        if (!mRuntimeModel.HasOriginalWallpaperSnapshot)
        {
            onError?.Invoke("当前没有可还原的原始壁纸快照");
            return;
        }

        mPendingApplyWallpaperId = string.Empty;
        // While a service call is running, the restore waits in the pending slot and replaces any
        // request already there.
        if (IsApplying())
        {
            mPendingRequest = new WallpaperApplySystem.PendingWallpaperRequest
            {
                RequestType = WallpaperApplySystem.PendingWallpaperRequestType.RestoreOriginal,
                OnSuccess = onSuccess,
                OnError = onError
            };
            return;
        }

        StartRestoreRequest(onSuccess, onError);
    }

    public void CloseCurrentWallpaper(Action onSuccess, Action<string> onError)
    {
        // As in restore, this makes in-flight downloads for an earlier apply drop their results.
        mPendingApplyWallpaperId = string.Empty;
        if (IsApplying())
        {
            mPendingRequest = new WallpaperApplySystem.PendingWallpaperRequest
            {
                RequestType = WallpaperApplySystem.PendingWallpaperRequestType.CloseCurrent,
                OnSuccess = onSuccess,
                OnError = onError
            };
            return;
        }

        // Unlike restore, this does not require HasOriginalWallpaperSnapshot. It passes
        // OriginalAppearanceSnapshot to the service as it stands.
        StartCloseCurrentWallpaperRequest(onSuccess, onError);
    }

    public void SetVideoWallpaperMuted(bool muted)
    {
        mRuntimeModel.SetVideoWallpaperMuted(muted);
        // The model stores and persists the flag first. The service is then told directly, so a
        // wallpaper that is already playing changes without a re-apply.
        mWallpaperService?.SetVideoWallpaperMuted(muted);
    }

    public void SetVideoWallpaperVolume(int volume)
    {
        mRuntimeModel.SetVideoWallpaperVolume(volume);
        // The clamped value is read back from the model. For example, 150 is stored as 100, and
        // the service receives 100.
        mWallpaperService?.SetVideoWallpaperVolume(mRuntimeModel.VideoWallpaperVolume.Value);
    }

    public bool IsVideoWallpaperMuted()
    {
        return mRuntimeModel.VideoWallpaperMuted.Value;
    }

    public int GetVideoWallpaperVolume()
    {
        return mRuntimeModel.VideoWallpaperVolume.Value;
    }

    private void CaptureOriginalSystemStateIfNeeded()
    {
        if (mRuntimeModel.HasOriginalWallpaperSnapshot)
        {
            return;
        }

        // The snapshot is taken only when none is held and the capture succeeds. A failed capture
        // leaves none, so the next apply tries again.
        if (mWallpaperService != null && mWallpaperService.TryCaptureSnapshot(out var snapshot))
        {
            mRuntimeModel.OriginalAppearanceSnapshot = snapshot;
        }
    }

    private bool IsApplying()
    {
        return mRuntimeModel.IsApplying.Value;
    }

    private void StartWallpaperRequest(WallpaperApplyCommandData commandData, Action onSuccess, Action<string> onError)
    {
        // These checks fail before any event is sent or the revision changes.
        if (mWallpaperService == null || !mWallpaperService.IsSupported)
        {
            var unsupportedMessage = "当前平台不支持壁纸应用。";
            onError?.Invoke(unsupportedMessage);
            return;
        }

        if (mDownloadSystem == null)
        {
            var missingDownloadError = "壁纸下载系统未初始化。";
            onError?.Invoke(missingDownloadError);
            return;
        }

        // The id and revision are recorded before the file is fetched, so every callback can later
        // tell whether it is still the latest apply.
        mPendingApplyWallpaperId = commandData.WallpaperId;
        var applyRevision = ++mPendingApplyRevision;
        this.SendEvent(new WallpaperApplyStartedEvent
        {
            WallpaperId = commandData.WallpaperId
        });

        // An already-downloaded file goes on synchronously. Otherwise the download callbacks
        // capture applyRevision for the staleness check.
        if (mDownloadSystem.IsDownloaded(commandData.Wallpaper, out var localPath))
        {
            OnWallpaperFileReady(commandData, applyRevision, localPath, onSuccess, onError);
            return;
        }

        mDownloadSystem.EnqueueDownload(commandData.Wallpaper,
            downloadedPath => OnWallpaperFileReady(commandData, applyRevision, downloadedPath, onSuccess, onError),
            error => OnWallpaperFileFailed(commandData, applyRevision, error, onError));
    }

    private void StartRestoreRequest(Action onSuccess, Action<string> onError)
    {
        if (mWallpaperService == null || !mWallpaperService.IsSupported)
        {
            var unsupportedMessage = "当前平台不支持还原壁纸。";
            onError?.Invoke(unsupportedMessage);
            return;
        }

        // The flag is set before the async call and cleared in OnRestoreRequestCompleted. Requests
        // that arrive in between are queued.
        mRuntimeModel.IsApplying.Value = true;

        mWallpaperService.RestoreAsync(mRuntimeModel.OriginalAppearanceSnapshot, result =>
        {
            OnRestoreRequestCompleted(result, onSuccess, onError);
        });
    }

    private void StartCloseCurrentWallpaperRequest(Action onSuccess, Action<string> onError)
    {
        if (mWallpaperService == null || !mWallpaperService.IsSupported)
        {
            var unsupportedMessage = "当前平台不支持关闭壁纸。";
            onError?.Invoke(unsupportedMessage);
            return;
        }

        mRuntimeModel.IsApplying.Value = true;

        mWallpaperService.RestoreAsync(mRuntimeModel.OriginalAppearanceSnapshot, result =>
        {
            OnRestoreRequestCompleted(result, onSuccess, onError);
        });
    }

    private void OnWallpaperFileReady(WallpaperApplyCommandData commandData, int applyRevision, string localPath, Action onSuccess, Action<string> onError)
    {
        // Drops the result when a newer apply has started or when restore or close cleared the
        // pending id.
        if (applyRevision != mPendingApplyRevision ||
            !string.Equals(mPendingApplyWallpaperId, commandData.WallpaperId, StringComparison.Ordinal))
        {
            return;
        }

        // A blank path or a missing file counts as an apply failure and raises
        // WallpaperApplyFailedEvent.
        if (string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath))
        {
            HandleApplyFailure("壁纸本地文件不存在: " + localPath, commandData.WallpaperId, onError);
            return;
        }

        // The file is ready, but another service call is still running. The apply is parked
        // together with its revision, and StartPendingRequestIfNeeded later rechecks that revision
        // before it restarts the apply.
        if (IsApplying())
        {
            mPendingRequest = new WallpaperApplySystem.PendingWallpaperRequest
            {
                CommandData = commandData,
                ApplyRevision = applyRevision,
                OnSuccess = onSuccess,
                OnError = onError,
                RequestType = WallpaperApplySystem.PendingWallpaperRequestType.Apply
            };
            return;
        }

        StartApplyPreparedWallpaper(commandData, localPath, onSuccess, onError);
    }

    private void OnWallpaperFileFailed(WallpaperApplyCommandData commandData, int applyRevision, string error, Action<string> onError)
    {
        if (applyRevision != mPendingApplyRevision ||
            !string.Equals(mPendingApplyWallpaperId, commandData.WallpaperId, StringComparison.Ordinal))
        {
            return;
        }

        HandleApplyFailure(error, commandData.WallpaperId, onError);
    }

    private void StartApplyPreparedWallpaper(WallpaperApplyCommandData commandData, string localPath, Action onSuccess, Action<string> onError)
    {
        // The flag is cleared in OnWallpaperRequestCompleted. Apply, restore or close requests
        // that arrive until then are held in the pending slot.
        mRuntimeModel.IsApplying.Value = true;

        ApplyPreparedWallpaper(commandData, localPath, onSuccess, onError);
    }

    private void ApplyPreparedWallpaper(WallpaperApplyCommandData commandData, string localPath, Action onSuccess, Action<string> onError)
    {
        var request = BuildApplyRequest(commandData, localPath);
        mWallpaperService.ApplyAsync(
            request,
            serviceResult => OnWallpaperRequestCompleted(serviceResult, commandData, request, onSuccess, onError));
    }

    private void OnWallpaperRequestCompleted(
        WallpaperServiceResult result,
        WallpaperApplyCommandData commandData,
        WallpaperApplyRequest request,
        Action onSuccess,
        Action<string> onError)
    {
        // The flag is cleared before the result is handled, so the pending request started at the
        // end of each branch is not queued again behind this one.
        mRuntimeModel.IsApplying.Value = false;

        if (result == null)
        {
            HandleApplyFailure("壁纸应用失败: 返回结果为空", commandData.WallpaperId, onError);
            StartPendingRequestIfNeeded();
            return;
        }

        if (!result.Success)
        {
            HandleApplyFailure(result.ErrorMessage, commandData.WallpaperId, onError);
            StartPendingRequestIfNeeded();
            return;
        }

        // On success, the path, the runtime id (which is persisted) and the library's current id
        // are updated before the event and the callback, so listeners see the new state.
        mRuntimeModel.CurrentWallpaperPath.Value = result.AppliedWallpaperPath;
        mRuntimeModel.SetCurrentWallpaper(request.WallpaperId);
        mLibraryModel.SetCurrentWallpaperId(request.WallpaperId);
        this.SendEvent(new WallpaperAppliedEvent
        {
            WallpaperId = request.WallpaperId,
            WallpaperPath = result.AppliedWallpaperPath,
            ThumbnailAsset = commandData.ThumbnailAsset,
            MediaAsset = commandData.MediaAsset
        });
        onSuccess?.Invoke();
        StartPendingRequestIfNeeded();
    }

    private void OnRestoreRequestCompleted(WallpaperServiceResult result, Action onSuccess, Action<string> onError)
    {
        mRuntimeModel.IsApplying.Value = false;

        if (result == null)
        {
            HandleApplyFailure("壁纸还原失败: 返回结果为空", string.Empty, onError);
            StartPendingRequestIfNeeded();
            return;
        }

        if (!result.Success)
        {
            HandleApplyFailure(result.ErrorMessage, string.Empty, onError);
            StartPendingRequestIfNeeded();
            return;
        }

        // After a restore, the path returns to the snapshot's path, or to empty if there is none.
        // Both ids are cleared, and no WallpaperAppliedEvent is sent.
        mRuntimeModel.CurrentWallpaperPath.Value = mRuntimeModel.OriginalAppearanceSnapshot?.WallpaperPath ?? string.Empty;
        mRuntimeModel.SetCurrentWallpaper(string.Empty);
        mLibraryModel.SetCurrentWallpaperId(string.Empty);
        onSuccess?.Invoke();
        StartPendingRequestIfNeeded();
    }

    private void HandleApplyFailure(string error, string wallpaperId, Action<string> onError)
    {
        // A blank error becomes a generic message. Restore and close failures report an empty
        // wallpaper id.
        var errorMessage = string.IsNullOrWhiteSpace(error) ? "壁纸应用失败" : error;
        this.SendEvent(new WallpaperApplyFailedEvent
        {
            WallpaperId = wallpaperId ?? string.Empty,
            ErrorMessage = errorMessage
        });
        onError?.Invoke(errorMessage);
    }

    private void StartPendingRequestIfNeeded()
    {
        if (mPendingRequest == null)
        {
            return;
        }

        // The slot is emptied before the request is started, so a request that queues itself again
        // cannot be lost or run twice.
        var pendingRequest = mPendingRequest;
        mPendingRequest = null;
        if (pendingRequest.RequestType == WallpaperApplySystem.PendingWallpaperRequestType.RestoreOriginal)
        {
            StartRestoreRequest(pendingRequest.OnSuccess, pendingRequest.OnError);
            return;
        }

        if (pendingRequest.RequestType == WallpaperApplySystem.PendingWallpaperRequestType.CloseCurrent)
        {
            StartCloseCurrentWallpaperRequest(pendingRequest.OnSuccess, pendingRequest.OnError);
            return;
        }

        // A parked apply is dropped if a newer apply took its revision or if restore or close
        // cleared the pending id. Otherwise it restarts from StartWallpaperRequest. That sends a
        // new started event, takes a new revision and checks the download again.
        if (pendingRequest.ApplyRevision != mPendingApplyRevision ||
            !string.Equals(mPendingApplyWallpaperId, pendingRequest.CommandData.WallpaperId, StringComparison.Ordinal))
        {
            return;
        }

        StartWallpaperRequest(pendingRequest.CommandData, pendingRequest.OnSuccess, pendingRequest.OnError);
    }

    /// <summary>
    /// Fit mode, mute and volume are read at the moment the request is built. MirrorHorizontally is
    /// not set, so it keeps its default of false.
    /// </summary>
    private WallpaperApplyRequest BuildApplyRequest(WallpaperApplyCommandData commandData, string resourcePath)
    {
        return new WallpaperApplyRequest
        {
            WallpaperId = commandData.WallpaperId,
            ResourcePath = resourcePath,
            FitMode = mRuntimeModel.FitMode.Value,
            VideoMuted = mRuntimeModel.VideoWallpaperMuted.Value,
            VideoVolume = mRuntimeModel.VideoWallpaperVolume.Value
        };
    }

    /// <summary>
    /// Checks run in this order: blank id, unknown id, locked, no media asset. The first one that
    /// fails gives the error. The media URL is checked later, by TryValidateCommandData.
    /// </summary>
    private bool TryBuildCommandData(string wallpaperId, out WallpaperApplyCommandData commandData, out string error)
    {
        commandData = null;
        error = string.Empty;

        if (string.IsNullOrWhiteSpace(wallpaperId))
        {
            error = "壁纸 ID 不能为空";
            return false;
        }

        // The lookup is an exact, case-sensitive match on WallpaperId.
        if (!mLibraryModel.TryGetWallpaperById(wallpaperId, out var wallpaper) || wallpaper == null)
        {
            error = "未找到对应壁纸定义: " + wallpaperId;
            return false;
        }

        if (!wallpaper.IsUnlocked)
        {
            error = "当前壁纸尚未解锁";
            return false;
        }

        if (wallpaper.MediaAsset == null)
        {
            error = "当前壁纸缺少 media 资源";
            return false;
        }

        commandData = new WallpaperApplyCommandData
        {
            Wallpaper = wallpaper,
            WallpaperId = wallpaper.WallpaperId,
            DisplayName = wallpaper.DisplayName,
            MediaType = wallpaper.MediaType,
            MediaAsset = wallpaper.MediaAsset,
            ThumbnailAsset = wallpaper.ThumbnailAsset,
            PreviewAsset = wallpaper.PreviewAsset
        };
        return true;
    }

    /// <summary>
    /// Static validation for callers that build command data themselves. Beyond
    /// TryBuildCommandData, it also requires a non-blank media URL.
    /// </summary>
    private static bool TryValidateCommandData(WallpaperApplyCommandData commandData, out string error)
    {
        if (commandData == null)
        {
            error = "壁纸应用参数为空";
            return false;
        }

        if (string.IsNullOrWhiteSpace(commandData.WallpaperId))
        {
            error = "壁纸 ID 不能为空";
            return false;
        }

        if (commandData.Wallpaper == null)
        {
            error = "壁纸定义不能为空";
            return false;
        }

        if (!commandData.Wallpaper.IsUnlocked)
        {
            error = "当前壁纸尚未解锁";
            return false;
        }

        if (commandData.MediaAsset == null)
        {
            error = "壁纸 media 资源不能为空";
            return false;
        }

        if (string.IsNullOrWhiteSpace(commandData.MediaAsset.url))
        {
            error = "壁纸 media 资源 URL 不能为空";
            return false;
        }

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// CommandData and ApplyRevision are filled only for Apply. Restore and close requests carry
    /// just their callbacks.
    /// </summary>
    private sealed class PendingWallpaperRequest
    {
        public WallpaperApplyCommandData CommandData;
        public int ApplyRevision;
        public Action OnSuccess;
        public Action<string> OnError;
        public WallpaperApplySystem.PendingWallpaperRequestType RequestType;
    }

    private enum PendingWallpaperRequestType
    {
        Apply,
        RestoreOriginal,
        CloseCurrent
    }
}
