/*
 * Runs the launch warmup: it fetches a remote manifest, stores it in LaunchRemoteWarmupModel,
 * starts audio preloading in the background and waits for image preloading. A state-changed event
 * is sent after each model update. Image failures whose text starts with the partial-failure
 * prefix still end in success. Any other failure marks the model failed and reports one fixed
 * message. The API object is rebuilt on each run from the current backend configuration.
 */
using System;
using System.Collections.Generic;
using QFramework;

public class LaunchRemoteWarmupSystem : AbstractSystem
{
    /// <summary>
    /// HandlePreloadFailure compares this against the start of the preloader's error with an
    /// ordinal comparison, so only text beginning with exactly these characters counts as partial.
    /// </summary>
    public const string WarmupPartialFailurePrefix = "启动资源预加载部分失败";
    public const string WarmupFullFailurePrefix = "启动资源预加载全部失败";
    public const string WarmupFailedMessage = "启动资源预加载失败\n将直接进入游戏";

    private LaunchRemoteWarmupModel mModel;
    private RemoteImageSystem mRemoteImageSystem;
    private RemoteAudioSystem mRemoteAudioSystem;

    /// <summary>
    /// The runtime driver is created here, before later requests pass AIRuntimeDriver.Instance as
    /// the runner.
    /// </summary>
    protected override void OnInit()
    {
        AIRuntimeDriver.CreateIfNeeded();
        mModel = this.GetModel<LaunchRemoteWarmupModel>();
        mRemoteImageSystem = this.GetSystem<RemoteImageSystem>();
        mRemoteAudioSystem = this.GetSystem<RemoteAudioSystem>();
    }

    public void RunWarmup(Action onSuccess, Action<string> onError)
    {
        var api = CreateApiWithCurrentConfig();
        // The audio system is not required; when it is missing, only the background audio step is
        // skipped.
        if (api == null || mModel == null || mRemoteImageSystem == null)
        {
            onError?.Invoke("启动远端预热系统未初始化完成");
            return;
        }

        // The model is reset and an event sent before the request, so listeners see
        // LoadingManifest while the manifest is pending.
        mModel.BeginWarmup();
        NotifyStateChanged();
        api.GetWarmupManifest(
            AIRuntimeDriver.Instance,
            response =>
            {
                if (!IsBusinessSuccess(response, out var businessError))
                {
                    FailWarmup(businessError, onError);
                    return;
                }

                if (response == null)
                {
                    FailWarmup("启动远端预热清单响应为空", onError);
                    return;
                }

                var manifestData = LaunchRemoteWarmupManifestMapper.ToData(response);
                mModel.ApplyManifest(manifestData);
                NotifyStateChanged();
                // Audio preloading is started and not awaited; its outcome never affects success,
                // failure or progress.
                StartAudioPreloadInBackground(mModel.GetAllAudioAssets());

                var allAssets = mModel.GetAllAssets();
                // With no image assets the run completes immediately, without calling the image
                // preloader.
                if (allAssets.Count == 0)
                {
                    mModel.MarkCompleted();
                    NotifyStateChanged();
                    onSuccess?.Invoke();
                    return;
                }

                // The progress callback overwrites the model counters with the preloader's own
                // counts before each event.
                mRemoteImageSystem.PreloadAsync(
                    allAssets,
                    (completedCount, progressTotalCount) =>
                    {
                        mModel.UpdateDownloadProgress(completedCount, progressTotalCount);
                        NotifyStateChanged();
                    },
                    () =>
                    {
                        mModel.MarkCompleted();
                        NotifyStateChanged();
                        onSuccess?.Invoke();
                    },
                    warmupError => HandlePreloadFailure(warmupError, onSuccess, onError));
            },
            requestError => FailWarmup(requestError, onError));
    }

    private void StartAudioPreloadInBackground(List<RemoteAudioAsset> audioAssets)
    {
        if (mRemoteAudioSystem == null || audioAssets == null || audioAssets.Count == 0)
        {
            return;
        }

        mRemoteAudioSystem.PreloadInBackground(audioAssets, (successCount, failedCount) => { });
    }

    /// <summary>
    /// A partial failure is treated as completion so launch continues. Any other error, including
    /// null or blank text, goes to FailWarmup.
    /// </summary>
    private void HandlePreloadFailure(string warmupError, Action onSuccess, Action<string> onError)
    {
        if (!string.IsNullOrWhiteSpace(warmupError) &&
            warmupError.StartsWith(WarmupPartialFailurePrefix, StringComparison.Ordinal))
        {
            mModel.MarkCompleted();
            NotifyStateChanged();
            onSuccess?.Invoke();
            return;
        }

        FailWarmup(warmupError, onError);
    }

    /// <summary>
    /// Built fresh on each run, so it uses whatever backend Http config the model holds at that
    /// moment.
    /// </summary>
    private LaunchRemoteWarmupApi CreateApiWithCurrentConfig()
    {
        var backendModel = this.GetModel<AIBackendConfigModel>();
        _ = backendModel.IsLoadFinish;
        var backendHttpConfig = backendModel.Http;
        var channel = AIChannelFactory.CreateBackendHttpChannel();
        return new LaunchRemoteWarmupApi(channel, backendHttpConfig);
    }

    /// <summary>
    /// A null response or a code that BackendResponseCode rejects counts as failure. The response
    /// message is used when it is not blank; otherwise a fixed default is used.
    /// </summary>
    private static bool IsBusinessSuccess(LaunchRemoteWarmupResponse response, out string error)
    {
        if (response != null && BackendResponseCode.IsSuccess(response.Code))
        {
            error = string.Empty;
            return true;
        }

        error = response != null && !string.IsNullOrWhiteSpace(response.Message)
            ? response.Message
            : "启动远端预热接口返回失败";
        return false;
    }

    /// <summary>
    /// The model and onError both receive WarmupFailedMessage, so every failure path reports the
    /// same text.
    /// </summary>
    private void FailWarmup(string error, Action<string> onError)
    {
        mModel.MarkFailed(WarmupFailedMessage);
        NotifyStateChanged();
        onError?.Invoke(WarmupFailedMessage);
    }

    private void NotifyStateChanged()
    {
        this.SendEvent<LaunchRemoteWarmupStateChangedEvent>();
    }
}
