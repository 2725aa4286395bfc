/*
 * Plays radio through AudioKit from two sources: one exclusive live station whose status is polled
 * over HTTP, and a country source built from a travel-page candidate list that falls back from
 * local stations to fallback stations and then to background-music resources. Live streams are
 * decoded by a bundled ffmpeg process on a worker task into a PCM ring buffer, and a streaming
 * AudioClip pulls from that buffer on the audio thread. Each start, stop or failure bumps
 * mPlaybackVersion. Every coroutine and callback carries the version it started with and exits
 * once that version is stale, so late results cannot touch newer playback. All state changes go
 * through SetState, which publishes RadioPlaybackStateChangedEvent. User actions enter through
 * Control, which wraps ControlCore with a switch sound and a loading watchdog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QFramework;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// 封装 AudioKit 播放的易主的实时直播与国家地理随机电台；主题音乐在播放过程中仍可响应用户的暂停与继续。
/// </summary>
public sealed class RadioPlaybackSystem : AbstractSystem
{
    #region 当地随机电台
    /// <summary>
    /// Set from the refreshed candidate data in ConfigureCountryRadio. Reset to null whenever the
    /// location context refreshes or the country session is invalidated, so a region from an older
    /// place is never shown for a new one.
    /// </summary>
    public RadioRegionDto CountryRadioRegion { get; private set; }
    // 旅途状态事件无法保证串行送达；递增覆盖上下文，保证晚到响应不会改变地点。
    public int CountryContextVersion { get; private set; }
    #endregion

    private const float StreamConnectTimeoutSeconds = 15f;
    /// <summary>
    /// The streaming clip's length in frames is SampleRate times this value, for example 48000 × 60
    /// = 2,880,000 frames. The clip loops, so this is only the window the reader callback fills
    /// repeatedly, not the stream's duration.
    /// </summary>
    private const int StreamClipLengthSeconds = 60;
    /// <summary>
    /// Fixed attenuation applied on top of the user's slider; see EffectiveVolumeScale.
    /// </summary>
    private const float RadioVolumeScale = 0.5f;
    /// <summary>
    /// Generation counter for playback. ReleasePlaybackResources increments it, and every loader,
    /// monitor and AudioKit completion callback compares its captured copy against it before
    /// acting.
    /// </summary>
    private int mPlaybackVersion;
    /// <summary>
    /// Realtime stamp of the last successful AudioKit start; ContinueAfterPlaybackFinished compares
    /// it with mExpectedBgmDuration to tell a finished background track from one cut short.
    /// </summary>
    private float mPlaybackStartedAt;
    /// <summary>
    /// The player, clip and live stream below are owned by this system; ReleasePlaybackResources
    /// detaches and disposes all three together.
    /// </summary>
    private AudioPlayer mAudioPlayer;
    private AudioClip mAudioClip;
    private CountryRadioLiveStream mCountryStream;
    private IUnRegister mSoundSwitchUnregister;
    private IUnRegister mRadioVolumeUnregister;

    /// <summary>
    /// The order matters: the runtime driver must exist before any coroutine is scheduled, and the
    /// volume must be applied before the exclusive station may restore playback.
    /// </summary>
    protected override void OnInit()
    {
        // Later code calls AIRuntimeDriver.Instance.Run without null checks, so the driver is
        // created here first.
        AIRuntimeDriver.CreateIfNeeded();
        // 总静音只观察并停止音频，不改动用户保存的电台/总音效偏好。
        mSoundSwitchUnregister = AudioKit.Settings.IsSoundOn.Register(OnSoundSwitchChanged);
        var settings = this.GetModel<SettingModel>();
        // Applies the stored value once, because Register only reports later changes.
        SetVolumeScale(settings.RadioVolume.Value);
        mRadioVolumeUnregister = settings.RadioVolume.Register(SetVolumeScale);
        // May call RestoreRadioPlayback for an already logged-in account and starts the station
        // poll loop.
        InitializeExclusiveStation();
        InitializeCountryLifetime();
    }

    /// <summary>
    /// Teardown mirrors OnInit: subscriptions are removed before playback is released, so no late
    /// event can restart audio during shutdown.
    /// </summary>
    protected override void OnDeinit()
    {
        CancelSwitchFeedback();
        mSoundSwitchUnregister?.UnRegister();
        mSoundSwitchUnregister = null;
        mRadioVolumeUnregister?.UnRegister();
        mRadioVolumeUnregister = null;
        ShutdownExclusiveStation();
        ShutdownCountryLifetime();
        // Invalidating callbacks bumps the version, so loaders and monitors still scheduled on the
        // driver exit on their next step.
        ReleasePlaybackResources(invalidateCallbacks: true);
        mCountryStations.Clear();
    }

    /// <summary>退出应用前停下解码线程，避免后台进程端口继续解析已退出的 SDK。</summary>
    public Task StopForApplicationExit()
    {
        // The stream must be captured before Stop, because Stop releases resources and clears
        // mCountryStream. The returned task then completes once the decoder worker has ended after
        // its cancellation.
        var stream = mCountryStream;
        Stop();
        return stream?.Completion ?? Task.CompletedTask;
    }

    /// <summary>继续播放；直播流断开后重建。</summary>
    public bool Play()
    {
        // Idempotent. A source that is already playing or still connecting reports success without
        // restarting.
        if (mState.Status == RadioPlaybackStatus.Playing || mState.Status == RadioPlaybackStatus.Loading)
            return true;

        // Only a plain pause keeps a player to resume. A paused country stream released its
        // player, so it falls through and reconnects at the stored index.
        if (mState.Status == RadioPlaybackStatus.Paused && mAudioPlayer != null)
        {
            mAudioPlayer.Resume();
            SetState(CloneStateWithStatus(RadioPlaybackStatus.Playing));
            return true;
        }

        if (mState.SourceType == RadioSourceType.Exclusive) return PlayExclusiveRadio();
        // Mathf.Max maps the "no selection" index -1 to 0, so a country source with nothing chosen
        // starts from its first candidate.
        return mState.SourceType == RadioSourceType.Country && PlayCountryRadio(Mathf.Max(0, mCountryIndex));
    }

    /// <summary>暂停当前来源。直播流会中断网络连接；是否可从头继续由用户手动操作。</summary>
    public bool Pause()
    {
        EndCountrySession("paused");
        CancelSwitchFeedback();
        // A live exclusive stream cannot be held, so pausing it is a full Stop, which also clears
        // the wish to play and stops the poll loop from reconnecting.
        if (mState.SourceType == RadioSourceType.Exclusive)
        {
            Stop();
            return true;
        }
        // A country stream is torn down on pause but its state stays Paused with the same index,
        // so Play later reconnects to the same candidate.
        if (mState.SourceType == RadioSourceType.Country &&
            (mState.Status == RadioPlaybackStatus.Loading || mState.Status == RadioPlaybackStatus.Playing))
        {
            ReleasePlaybackResources(invalidateCallbacks: true);
            SetState(CloneStateWithStatus(RadioPlaybackStatus.Paused));
            return true;
        }

        if (mState.Status == RadioPlaybackStatus.Loading)
        {
            ReleasePlaybackResources(invalidateCallbacks: true);
            SetState(CloneStateWithStatus(RadioPlaybackStatus.Paused));
            return true;
        }

        // The remaining case is a finished clip still held by an AudioKit player; only that case
        // is paused in place.
        if (mState.Status != RadioPlaybackStatus.Playing || mAudioPlayer == null) return false;
        mAudioPlayer.Pause();
        SetState(CloneStateWithStatus(RadioPlaybackStatus.Paused));
        return true;
    }

    /// <summary>
    /// Loading counts as playing here, so a press during connection cancels it instead of starting
    /// a second attempt.
    /// </summary>
    public bool TogglePlayPause()
    {
        if (mState.Status == RadioPlaybackStatus.Playing || mState.Status == RadioPlaybackStatus.Loading)
            return Pause();
        return Play();
    }

    /// <summary>电台输出和主题音乐输出只接受设置里保存的附加音量系数。</summary>
    public void SetVolumeScale(float volumeScale)
    {
        // The slider is clamped into 0..1, so 1.4 becomes 1 and -0.2 becomes 0.
        mVolumeScale = Mathf.Clamp01(volumeScale);
        // A running player is updated at once; a new player picks up EffectiveVolumeScale when
        // BeginAudioKitPlayback creates it.
        mAudioPlayer?.VolumeScale(EffectiveVolumeScale);
    }

    /// <summary>
    /// 电台/旅行链路最终只以 AudioKit 的音频输出系数为准；
    /// 设置里的 0..1 电台滑杆由本系统唯一折算一侧，避免设置层、播放层重复折算造成低音量污染总线。
    /// </summary>
    private float EffectiveVolumeScale { get { return mVolumeScale * RadioVolumeScale; } }

    /// <summary>
    /// Keeps the source, names and index in the state and changes only the status, so the UI still
    /// shows what was stopped.
    /// </summary>
    public void Stop()
    {
        EndCountrySession("stopped");
        CancelSwitchFeedback();
        // Cleared before the release, so the poll loop's reconnect check stops firing for the
        // exclusive station.
        mExclusiveWantsPlayback = false;
        ReleasePlaybackResources(invalidateCallbacks: true);
        SetState(CloneStateWithStatus(RadioPlaybackStatus.Stopped));
    }

    /// <summary>
    /// Only the country source has a list. WrapIndex turns index 0 minus 1 into the last entry, for
    /// example index 4 of 5.
    /// </summary>
    public bool PlayPrevious()
    {
        if (mState.SourceType == RadioSourceType.Exclusive) return false;
        return mState.SourceType == RadioSourceType.Country &&
               CountryStationCount > 0 &&
               PlayCountryRadio(WrapIndex(mCountryIndex - 1, CountryStationCount));
    }

    /// <summary>
    /// Wraps forward, so with 5 entries index 4 plus 1 becomes index 0.
    /// </summary>
    public bool PlayNext()
    {
        if (mState.SourceType == RadioSourceType.Exclusive) return false;
        return mState.SourceType == RadioSourceType.Country &&
               CountryStationCount > 0 &&
               PlayCountryRadio(WrapIndex(mCountryIndex + 1, CountryStationCount));
    }
    #region 本地直播流背压
    /// <summary>直播流循环返回 PCM；筛选API只提供入点，不提供播放时钟或断点续播。</summary>
    private IEnumerator LoadLiveStream(int version, string streamUrl, string stationId, bool exclusive)
    {
        // The request may have been superseded between scheduling and the coroutine's first step.
        if (version != mPlaybackVersion) yield break;
        // The decoder is launched as a Windows executable, so other platforms fail the attempt
        // immediately and let HandleLoadFailure choose the next step.
        if (Application.platform != RuntimePlatform.WindowsPlayer && Application.platform != RuntimePlatform.WindowsEditor)
        {
            HandleLoadFailure(version, "unsupported_platform: 当前随包直播解码器仅支持Windows");
            yield break;
        }
        // 电台直播解码由本进程通过随包 ffmpeg 完成。
        var decoderPath = Path.Combine(Path.GetDirectoryName(Application.dataPath),
            Application.isEditor ? "local-memory-service/bin/ffmpeg.exe" : "ObviTroServices/local-memory-service/bin/ffmpeg.exe");
        // 电台原地主重连会显著延后断流判定；当地来源仍由下方首块 PCM 窗口独立限时换源。
        var stream = new CountryRadioLiveStream(streamUrl, decoderPath, false, exclusive ? 15f : 5f);
        // Stored before Start so later loops can compare identity and notice when a newer attempt
        // has replaced this stream.
        mCountryStream = stream;
        stream.Start();
        var startedAt = Time.realtimeSinceStartup;
        while (!stream.IsFormatReady)
        {
            if (version != mPlaybackVersion || mCountryStream != stream) yield break;
            if (stream.HasError)
            {
                HandleLoadFailure(version, "直播在首批PCM前失败（连接/解码阶段，详见错误）：" + stream.ErrorMessage);
                yield break;
            }
            // The exclusive station measures 15 s from its own start. Country attempts share
            // mAttemptDeadline, set in StartCountryAt, so connection and buffering together stay
            // inside one attempt budget.
            if (exclusive ? Time.realtimeSinceStartup - startedAt >= 15f : Time.realtimeSinceStartup >= mAttemptDeadline)
            {
                HandleLoadFailure(version, "first_pcm_timeout: 尚未产出PCM，不能据此断言网络连接失败。");
                yield break;
            }
            // Polls once per frame; this runs on the main thread and only reads the stream's
            // locked properties.
            yield return null;
        }

        // AudioKit 按播放时钟读取；解码器预缓冲，避免低速解码或网络抖动造成持续爆音。
        var prebufferSampleCount = Mathf.CeilToInt(stream.SampleRate * stream.Channels * 2f);
        while (stream.BufferedSampleCount < prebufferSampleCount)
        {
            if (version != mPlaybackVersion || mCountryStream != stream) yield break;
            if (stream.HasError)
            {
                HandleLoadFailure(version, "电台直播流解码失败：" + stream.ErrorMessage);
                yield break;
            }
            if (exclusive ? Time.realtimeSinceStartup - startedAt >= 15f : Time.realtimeSinceStartup >= mAttemptDeadline)
            {
                HandleLoadFailure(version, "电台直播流缓冲超时。");
                yield break;
            }
            yield return null;
        }

        // A streaming clip whose reader is ReadPcm. Unity calls the reader from its audio thread,
        // and underruns are filled with silence there rather than stopping the clip.
        var clip = AudioClip.Create((exclusive ? "RadioExclusive:" : "RadioCountry:") + (stationId ?? string.Empty), stream.SampleRate * StreamClipLengthSeconds, stream.Channels, stream.SampleRate, true, stream.ReadPcm);
        if (clip == null)
        {
            HandleLoadFailure(version, "电台流式 AudioClip 创建失败。");
            yield break;
        }

        // Looping keeps Unity calling the reader for as long as the stream lives, instead of
        // ending after the clip window.
        BeginAudioKitPlayback(version, clip, loop: true);
        // Only the exclusive station gets this monitor; country playback is watched by
        // ConfirmCountryPlayback, which BeginAudioKitPlayback starts.
        if (exclusive && version == mPlaybackVersion && mCountryStream == stream && mState.Status == RadioPlaybackStatus.Playing)
            AIRuntimeDriver.Instance.Run(MonitorCountryStream(version, stream));
    }

    /// <summary>
    /// Runs while this version and stream remain current. It records when ConsumedSamples last
    /// moved and fails the attempt if the decoder reports an error. Its stall check applies only
    /// while the state's source type is Country.
    /// </summary>
    private IEnumerator MonitorCountryStream(int version, CountryRadioLiveStream stream)
    {
        var consumed = stream.ConsumedSamples;
        var progressedAt = Time.realtimeSinceStartup;
        while (version == mPlaybackVersion && mCountryStream == stream)
        {
            // Progress means the audio thread has pulled real samples since the last frame;
            // silence padding is not counted.
            if (stream.ConsumedSamples != consumed) { consumed = stream.ConsumedSamples; progressedAt = Time.realtimeSinceStartup; }
            if (mState.SourceType == RadioSourceType.Country && Time.realtimeSinceStartup - progressedAt >= 5f)
            {
                // 遇到播放进度卡住时跳过当前点。
                HandleLoadFailure(version, "电台持续缓冲，正在尝试下一来源。");
                yield break;
            }
            if (stream.HasError)
            {
                HandleLoadFailure(version, "电台直播流中断：" + stream.ErrorMessage);
                yield break;
            }
            yield return null;
        }
    }
    #endregion

    #region AudioKit 播放器 回调
    /// <summary>
    /// Takes ownership of the clip only when the version is still current and sound is on;
    /// otherwise the clip is destroyed here, since nothing else holds it.
    /// </summary>
    private void BeginAudioKitPlayback(int version, AudioClip clip, bool loop = false)
    {
        if (version != mPlaybackVersion)
        {
            DestroyClip(clip);
            return;
        }
        // The global sound switch also blocks new playback, so a stream that finished connecting
        // after sound was turned off is discarded and reported.
        if (!AudioKit.Settings.IsSoundOn.Value)
        {
            DestroyClip(clip);
            HandleLoadFailure(version, "当前音效总开关已关闭，无法播放电台。");
            return;
        }

        mAudioClip = clip;
        // The completion callback captures this version and clip, so a player that ends after a
        // newer start is ignored by HandlePlaybackFinished.
        mAudioPlayer = AudioKit.PlaySound(
            clip,
            loop,
            _ => HandlePlaybackFinished(version, clip),
            EffectiveVolumeScale,
            1f,
            AudioKit.PlaySoundModes.EveryOne);

        // AudioKit may hand back a player that is already recycled; that is treated the same as no
        // player.
        if (mAudioPlayer == null || mAudioPlayer.IsRecycled)
        {
            HandleLoadFailure(version, "音频播放器未能开始播放。");
            return;
        }

        mPlaybackStartedAt = Time.realtimeSinceStartup;
        // A country source stays in Loading until ConfirmCountryPlayback sees real progress. The
        // exclusive station is marked Playing as soon as AudioKit starts.
        if (mState.SourceType == RadioSourceType.Country) AIRuntimeDriver.Instance.Run(ConfirmCountryPlayback(version, clip));
        else SetState(CloneStateWithStatus(RadioPlaybackStatus.Playing));
    }

    /// <summary>
    /// Runs inside AudioKit's completion callback. It only detaches the player and clip references
    /// and defers all cleanup to the next frame.
    /// </summary>
    private void HandlePlaybackFinished(int version, AudioClip finishedClip)
    {
        if (version != mPlaybackVersion) return;
        mAudioPlayer = null;
        mAudioClip = null;
        // 主题音乐在计量驱动 SDK 回调栈内收到 Stop 可能让 ResKit/SDK 状态不一致。
        // 句柄已在上方脱离系统所有权，此处只把实际清理挪到下一帧；计量会因播放器引用已脱离而保持暂停。
        AIRuntimeDriver.Instance.Run(ContinueAfterPlaybackFinished(version, finishedClip));
    }

    /// <summary>
    /// After one frame it either discards a stale clip or decides what the end means for the
    /// current source. Exclusive: error and scheduled retry. Country live: failure and next
    /// candidate. Background track: completed or cut short.
    /// </summary>
    private IEnumerator ContinueAfterPlaybackFinished(int version, AudioClip finishedClip)
    {
        yield return null;
        if (version != mPlaybackVersion)
        {
            DestroyClip(finishedClip);
            yield break;
        }
        // Disposes the decoder stream, if any, before the clip whose reader it feeds.
        DisposeCountryStream();
        DestroyClip(finishedClip);

        if (mState.SourceType == RadioSourceType.Exclusive)
        {
            // 直播结束视为电台异常。重连成功时旧连接祖先取消清理完毕后，快照会再次回到播放状态。
            SetState(CloneStateWithStatus(RadioPlaybackStatus.Error));
            // The retry follows the backoff in ScheduleExclusiveRetry; the poll loop performs the
            // actual reconnect.
            ScheduleExclusiveRetry();
        }
        else if (mState.SourceType == RadioSourceType.Country)
        {
            // For a background track with an expected length of 120 s, ending after 60 s gives 60
            // + 0.25 < 120, a failure. Ending after 119.8 s gives 120.05, not below 120, so it
            // counts as completed and ContinueCountryBgm runs.
            if (IsCountryBgm && !mCountryConfirmed) HandleLoadFailure(version, "背景音乐结束前未观察到有效播放进度。");
            else if (IsCountryBgm && Time.realtimeSinceStartup - mPlaybackStartedAt + 0.25f < mExpectedBgmDuration)
                HandleLoadFailure(version, "背景音乐意外结束。");
            else if (IsCountryBgm) ContinueCountryBgm();
            else HandleLoadFailure(version, "电台直播意外结束。");
        }
    }
    #endregion

    #region AudioKit 播放器
    /// <summary>
    /// The version is bumped before the player is stopped, so any completion callback triggered by
    /// that Stop already sees a stale version and returns.
    /// </summary>
    private void ReleasePlaybackResources(bool invalidateCallbacks)
    {
        if (invalidateCallbacks) mPlaybackVersion++;
        // The observed AudioSource belongs to the released player and must not be watched by the
        // next attempt.
        mObservedSource = null;

        var player = mAudioPlayer;
        mAudioPlayer = null;
        // Fields are cleared before Stop is called, so re-entrant code never sees a player being
        // torn down.
        if (player != null && !player.IsRecycled) player.Stop();

        DisposeCountryStream();

        var clip = mAudioClip;
        mAudioClip = null;
        DestroyClip(clip);
    }

    private void DisposeCountryStream()
    {
        var stream = mCountryStream;
        mCountryStream = null;
        stream?.Dispose();
    }

    /// <summary>
    /// Positive modulo for list navigation: WrapIndex(-1, 5) gives -1 % 5 = -1, then -1 + 5 = 4.
    /// WrapIndex(7, 5) gives 2.
    /// </summary>
    private static int WrapIndex(int index, int count)
    {
        // An empty list yields -1, which StartCountryAt rejects.
        if (count <= 0) return -1;
        var result = index % count;
        return result < 0 ? result + count : result;
    }

    /// <summary>
    /// Only absolute http or https addresses pass. Relative paths, file URIs and null all fail
    /// TryCreate or the scheme check.
    /// </summary>
    private static bool IsHttpUrl(string value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
               (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }
    #endregion

    /// <summary>
    /// Releases playback with callback invalidation and replaces the whole state, including names
    /// and index, with an Error status carrying the message.
    /// </summary>
    private void SetError(RadioSourceType sourceType, string error, string radioId, string radioName,
        string itemId, string itemName, int index, int count)
    {
        ReleasePlaybackResources(invalidateCallbacks: true);
        SetState(CreateState(sourceType, RadioPlaybackStatus.Error, radioId, radioName, itemId, itemName, index, count, error));
    }

    /// <summary>
    /// Reacts only when sound turns off. Turning sound back on never restarts anything here; the
    /// user or RestoreRadioPlayback must start playback again.
    /// </summary>
    private void OnSoundSwitchChanged(bool isSoundOn)
    {
        // Bumping the selection version makes any pending country list response ignore itself.
        if (!isSoundOn) { mSelectionVersion++; CountrySelectionLoading = false; CancelSwitchFeedback(); }
        // Stops when the exclusive station still wants to play, even while its state is Error or
        // Stopped between retries, so the poll loop will not reconnect while muted.
        if (!isSoundOn && mExclusiveWantsPlayback) Stop();
        else if (!isSoundOn && (mState.Status == RadioPlaybackStatus.Loading ||
             mState.Status == RadioPlaybackStatus.Playing || mState.Status == RadioPlaybackStatus.Paused)) Stop();
    }

    /// <summary>
    /// Every state change is broadcast. A null state falls back to the stopped state rather than
    /// being stored.
    /// </summary>
    private void SetState(RadioPlaybackState state)
    {
        mState = state ?? CreateStoppedState();
        this.SendEvent(new RadioPlaybackStateChangedEvent { State = mState });
    }

    /// <summary>
    /// Copies identity fields but always clears the error message; callers that must keep the error
    /// reassign ErrorMessage afterwards.
    /// </summary>
    private RadioPlaybackState CloneStateWithStatus(RadioPlaybackStatus status)
    {
        return CreateState(
            mState.SourceType,
            status,
            mState.RadioId,
            mState.RadioName,
            mState.ItemId,
            mState.ItemName,
            mState.CurrentIndex,
            mState.ItemCount,
            string.Empty);
    }

    /// <summary>
    /// Index -1 and count 0 mark "nothing selected" for both sources.
    /// </summary>
    private static RadioPlaybackState CreateStoppedState()
    {
        return CreateState(
            RadioSourceType.None,
            RadioPlaybackStatus.Stopped,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            -1,
            0,
            string.Empty);
    }

    /// <summary>
    /// Null strings are normalized to empty, so subscribers never null-check the state's text
    /// fields.
    /// </summary>
    private static RadioPlaybackState CreateState(
        RadioSourceType sourceType,
        RadioPlaybackStatus status,
        string radioId,
        string radioName,
        string itemId,
        string itemName,
        int index,
        int count,
        string error)
    {
        return new RadioPlaybackState
        {
            SourceType = sourceType,
            Status = status,
            RadioId = radioId ?? string.Empty,
            RadioName = radioName ?? string.Empty,
            ItemId = itemId ?? string.Empty,
            ItemName = itemName ?? string.Empty,
            CurrentIndex = index,
            ItemCount = count,
            ErrorMessage = error ?? string.Empty
        };
    }

    /// <summary>
    /// Clips created or downloaded here are not assets, so they are destroyed explicitly once
    /// ownership ends.
    /// </summary>
    private static void DestroyClip(AudioClip clip)
    {
        if (clip != null) UnityEngine.Object.Destroy(clip);
    }
    #region 国家地理电台
    /// <summary>
    /// Background-music resource ids. In the combined country index they follow the stations: with
    /// 3 stations and 2 tracks, indices 3 and 4 are tracks.
    /// </summary>
    private readonly List<string> mCountryBgm = new List<string>();
    /// <summary>
    /// Per-session record of tried station ids, so FindNextCountrySource does not retry a station
    /// within one session.
    /// </summary>
    private readonly HashSet<string> mAttemptedStationIds = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Tried URLs, kept separately because stations without an id are matched by URL alone.
    /// </summary>
    private readonly HashSet<string> mAttemptedUrls = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Tracks tried during the current background phase; ContinueCountryBgm clears it so tracks can
    /// play again after one completes.
    /// </summary>
    private readonly HashSet<string> mAttemptedBgm = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Tracks that failed. Not cleared by ContinueCountryBgm, so they stay excluded until the
    /// session resets.
    /// </summary>
    private readonly HashSet<string> mFailedBgm = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Local stations first, then fallback stations, deduplicated by id or URL; mLocalStationCount
    /// marks the boundary.
    /// </summary>
    private readonly List<CountryRadioStationDto> mCountryStations = new List<CountryRadioStationDto>();
    private string mCountryRadioName = string.Empty;
    /// <summary>
    /// Combined index over stations then tracks; -1 means no selection.
    /// </summary>
    private int mCountryIndex = -1;
    /// <summary>
    /// The user's slider value after clamping; the radio output uses it halved, while the switch
    /// sound uses it directly.
    /// </summary>
    private float mVolumeScale = 1f;
    private RadioPlaybackState mState = CreateStoppedState();
    /// <summary>
    /// Length in seconds of the current background clip, used to detect early endings.
    /// </summary>
    private float mExpectedBgmDuration;

    // 国家台直播状态只由设置界面“国家地理电台”按钮知道，系统登录和重启后是否播放直接继续读取设置开关。
    public RadioSourceType SelectedSource { get; private set; } = RadioSourceType.Exclusive;
    /// <summary>
    /// With 3 stations and 2 tracks (count 5), indices 3 and 4 are tracks, while -1 and 0 to 2 are
    /// not.
    /// </summary>
    public bool IsCountryBgm { get { return mCountryIndex >= mCountryStations.Count && mCountryIndex < CountryStationCount; } }
    /// <summary>
    /// True for indices at or after the local count but before the end of the station list, for
    /// example 2 when there are 2 local stations and 3 stations in total.
    /// </summary>
    public bool IsFallbackStation { get { return mCountryIndex >= mLocalStationCount && mCountryIndex < mCountryStations.Count; } }
    /// <summary>
    /// Falls back to the first station when nothing is selected, and returns null while a
    /// background track is selected or the list is empty.
    /// </summary>
    public CountryRadioStationDto CurrentCountryStation
    {
        get
        {
            if (mCountryIndex >= 0 && mCountryIndex < mCountryStations.Count) return mCountryStations[mCountryIndex];
            return mCountryIndex < 0 && mCountryStations.Count > 0 ? mCountryStations[0] : null;
        }
    }
    private int mLocalStationCount;
    /// <summary>
    /// Maps the combined index back into mCountryBgm: with 3 stations, index 4 gives
    /// mCountryBgm[1].
    /// </summary>
    private string CurrentBgmId { get { return IsCountryBgm ? mCountryBgm[mCountryIndex - mCountryStations.Count] : null; } }
    private string mCountrySelectionErrorId = string.Empty;
    /// <summary>
    /// Diagnostic label written into traces; reset by InvalidateCountrySession and replaced by
    /// SetDiagnosticCountry.
    /// </summary>
    private string mDiagnosticCountry = "unavailable:not_in_response";

    #region 生命周期
    private IUnRegister mCountryLocationSubscription;
    private IUnRegister mCountryAccountSubscription;
    private IUnRegister mAccountExpiredSubscription;
    private IUnRegister mCountryReconnectSubscription;

    /// <summary>
    /// Wires four events: location changes, reconnects, account changes and token expiry. All of
    /// them route into refresh or reset paths so the country list follows the current trip and
    /// account.
    /// </summary>
    private void InitializeCountryLifetime()
    {
        // Baseline taken now, so the first location event that carries identical data is ignored.
        mCountryContext = GetCountryContext();
        // 本地随机电台是独立数据集；当地天气/PB 快照未刷新时仍继续播放并更新电台资料。
        mCountryLocationSubscription = this.RegisterEvent<TravelPetLocationChangedEvent>(_ =>
        {
            var context = GetCountryContext();
            // Identical context strings mean nothing relevant changed, for example a repeated
            // event with the same run and spot.
            if (context == mCountryContext) return;
            mCountryContext = context;
            RefreshCountryForLocation();
        });
        mCountryReconnectSubscription = this.RegisterEvent<AIWebSocketReconnectSucceededEvent>(_ =>
        {
            // 能力态由候选/请求本身表达。同位置未收到响应时切入复用会话并请求候选；有响应却没有候选时不重复请求。
            if (SelectedSource == RadioSourceType.Country) RefreshCountryForLocation();
        });
        mCountryAccountSubscription = this.RegisterEvent<AccountSessionChangedEvent>(e =>
        {
            // Every session change resets first. Only a logged-in session then restores playback
            // from the saved preference.
            ResetAccountPlayback();
            if (e.IsLoggedIn) RestoreRadioPlayback();
        });
        mAccountExpiredSubscription = this.RegisterEvent<AccountTokenExpiredEvent>(_ => ResetAccountPlayback());
    }

    /// <summary>停止一切账号相关音频，避免旧登录流或世界台继续回调。</summary>
    private void ResetAccountPlayback()
    {
        // Stop first, so the country session and trace are ended before their data is cleared.
        Stop();
        InvalidateCountrySession();
        SelectedSource = RadioSourceType.Exclusive;
        SetState(CreateStoppedState());
        // The selection falls back to the exclusive source, and listeners are told even if nothing
        // was playing.
        this.SendEvent<RadioSelectionChangedEvent>();
    }

    private string mCountryContext;

    /// <summary>
    /// Joins traveling flag, run id and spot id, for example "True|r1|s3". Any change in one part
    /// counts as a new context.
    /// </summary>
    private string GetCountryContext()
    {
        var location = this.GetModel<TravelPetLocationModel>();
        return location.IsTraveling + "|" + location.RunId + "|" + location.DisplaySpotId;
    }

    /// <summary>
    /// Re-requests the candidate list for the new place while keeping the current trace session. If
    /// not traveling or the country source is not selected, everything country-related is dropped.
    /// </summary>
    private void RefreshCountryForLocation()
    {
        if (!this.GetModel<TravelPetLocationModel>().IsTraveling || SelectedSource != RadioSourceType.Country)
        {
            InvalidateCountrySession();
            return;
        }
        // Resume if a pending selection already meant to play, or if the current state is playing
        // or loading. The && binds before the ||.
        var resume = CountrySelectionLoading && mCountrySelectionResume ||
                     mState.Status == RadioPlaybackStatus.Playing || mState.Status == RadioPlaybackStatus.Loading;
        CountryContextVersion++;
        CountryRadioRegion = null;
        CancelSwitchFeedback();
        // preservePlayback skips starting a new session here; the current audio keeps going until
        // ConfigureCountryRadio drops it.
        LoadSelectedCountry(resume, preservePlayback: true);
    }

    private void ShutdownCountryLifetime()
    {
        // Subscriptions are removed before invalidation, so the invalidation cannot trigger
        // another refresh.
        mCountryLocationSubscription?.UnRegister();
        mCountryAccountSubscription?.UnRegister();
        mAccountExpiredSubscription?.UnRegister();
        mCountryReconnectSubscription?.UnRegister();
        InvalidateCountrySession();
    }
    #endregion

    /// <summary>
    /// 旅行状态、国家或本地筛选变化后，舍弃上一轮播放派生的全部偏好：
    /// 同一电台在新的候选里可能绑定不同国家地理流/背景音乐，继续沿用 URL、台站 id 或资源 id 会串台。
    /// </summary>
    public void InvalidateCountrySession()
    {
        // A switch still waiting on a source that never reached Playing is stopped first, so the
        // following feedback cancel does not leave it loading.
        if (mSwitchWaiting && mState.Status != RadioPlaybackStatus.Playing) Stop();
        CancelSwitchFeedback();
        EndCountrySession("context_invalidated");
        mDiagnosticCountry = "unavailable:not_in_response";
        CountryRadioRegion = null;
        CountryContextVersion++;
        mSelectionVersion++;
        CountrySelectionLoading = false;
        mCountrySelectionErrorId = string.Empty;
        // Only a state whose source is Country is stopped here; an exclusive stream keeps playing
        // through a location change.
        if (mState.SourceType == RadioSourceType.Country) Stop();
        mCountryStations.Clear();
        mCountryBgm.Clear();
        mLocalStationCount = 0;
        mCountryIndex = -1;
        // Attempt sets are cleared with the lists, because ids and URLs from the old list may mean
        // different sources in a new one.
        ResetCountryAttempts();
        this.SendEvent<RadioSelectionChangedEvent>();
    }

    /// <summary>
    /// Rebuilds the candidate list and then tries to keep the current selection: the same track id
    /// first, otherwise the same station by id and URL. If neither survives while the country
    /// source is shown, it starts a new session and, if audio was active, moves to the next
    /// candidate.
    /// </summary>
    public void ConfigureCountryRadio(CountryRadioDto radio)
    {
        var oldStation = CurrentCountryStation;
        var oldBgm = CurrentBgmId;
        var wasSelected = mState.SourceType == RadioSourceType.Country;
        var wasPlaying = wasSelected && (mState.Status == RadioPlaybackStatus.Playing || mState.Status == RadioPlaybackStatus.Loading);
        var rebuilt = new List<CountryRadioStationDto>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var urls = new HashSet<string>(StringComparer.Ordinal);
        // Local stations are appended first and counted before fallback stations. The shared id
        // and URL sets drop a fallback station that repeats a local one.
        AppendStations(radio?.Stations, rebuilt, ids, urls);
        mLocalStationCount = rebuilt.Count;
        AppendStations(radio?.FallbackStations, rebuilt, ids, urls);
        mCountryStations.Clear();
        mCountryStations.AddRange(rebuilt);
        mCountryRadioName = radio?.RadioName ?? string.Empty;
        CountryRadioRegion = radio?.RadioRegion;
        mCountryBgm.Clear();
        // Track ids are taken as given, without deduplication or validation; resolution happens
        // later in PreloadCountryBgm.
        if (radio?.FallbackResourceIds != null) mCountryBgm.AddRange(radio.FallbackResourceIds);

        // 优先保留相同资源 id；否则保留相同直播条目；两者都不存在时停止，不跳到其他背景音乐。
        var restored = oldBgm != null ? mCountryBgm.IndexOf(oldBgm) : -1;
        // A BGM's restored position is offset past the stations, keeping the combined index
        // layout.
        if (restored >= 0) restored += mCountryStations.Count;
        else if (oldStation != null && oldBgm == null)
            restored = mCountryStations.FindIndex(s => s.StationId == oldStation.StationId && s.StreamUrl == oldStation.StreamUrl);
        // Example: the old track "b" now at mCountryBgm index 1 with 4 stations gives restored 5.
        // A station is matched only when no track was selected. Nothing matched leaves -1.
        mCountryIndex = restored;

        // The playback status is kept and only the index, count and labels are rewritten, so audio
        // in progress is not interrupted.
        if (wasSelected && restored >= 0)
        {
            var updated = CloneStateWithStatus(mState.Status);
            updated.CurrentIndex = restored;
            updated.ItemCount = CountryStationCount;
            updated.RadioName = IsCountryBgm ? "旅途背景音乐" : CurrentCountryStation.StationName;
            updated.ItemName = IsCountryBgm ? string.Empty : CurrentCountryStation.SongName ?? string.Empty;
            // CloneStateWithStatus cleared the error, so it is copied back to keep an existing
            // message visible.
            updated.ErrorMessage = mState.ErrorMessage;
            SetState(updated);
        }
        else if (wasSelected)
        {
            // The selected entry vanished, so a fresh trace session and empty attempt sets are
            // used for whatever comes next.
            BeginCountrySession("station_removed_from_refreshed_list");
            SetState(CreateState(RadioSourceType.Country, wasPlaying ? RadioPlaybackStatus.Loading : RadioPlaybackStatus.Stopped,
                string.Empty, string.Empty, string.Empty, string.Empty, -1, CountryStationCount, string.Empty));
            // Previously active audio moves straight to the next candidate, which may end in the
            // exclusive-station fallback.
            if (wasPlaying) TryNextCountrySource();
        }
        this.SendEvent<RadioSelectionChangedEvent>();
    }

    /// <summary>
    /// Appends stations with an http or https address that are not duplicates. Example: B with the
    /// same URL as A is dropped, and so is C with the same id as A.
    /// </summary>
    private static void AppendStations(IEnumerable<CountryRadioStationDto> source, List<CountryRadioStationDto> target, HashSet<string> ids, HashSet<string> urls)
    {
        if (source == null) return;
        foreach (var station in source)
        {
            if (station == null || !IsHttpUrl(station.StreamUrl)) continue;
            // A station is a duplicate if its non-empty id was seen or its URL was seen. Stations
            // without an id are compared by URL only.
            var duplicate = !string.IsNullOrEmpty(station.StationId) && ids.Contains(station.StationId) || urls.Contains(station.StreamUrl);
            if (!string.IsNullOrEmpty(station.StationId)) ids.Add(station.StationId);
            urls.Add(station.StreamUrl);
            // id 或 URL 任一相同视为同一电台。
            if (!duplicate) target.Add(station);
        }
    }

    /// <summary>
    /// Clears only the per-session attempt sets; the cooldown dictionary is cleared separately in
    /// BeginCountrySession.
    /// </summary>
    private void ResetCountryAttempts()
    {
        mAttemptedStationIds.Clear();
        mAttemptedUrls.Clear();
        mAttemptedBgm.Clear();
        mFailedBgm.Clear();
    }

    /// <summary>
    /// The default retainSession false starts a new trace session and clears attempts and
    /// cooldowns, so a manual choice may retry sources that failed earlier.
    /// </summary>
    public bool PlayCountryRadio(int stationIndex = 0, bool retainSession = false)
    {
        if (!AudioKit.Settings.IsSoundOn.Value) return false;
        mExclusiveWantsPlayback = false;
        if (!retainSession) BeginCountrySession("play_or_manual_switch");
        // Without stations the next-source search still considers background tracks, and at last
        // falls back to the exclusive station.
        if (mCountryStations.Count == 0) return TryNextCountrySource();
        return StartCountryAt(WrapIndex(stationIndex, CountryStationCount));
    }

    /// <summary>
    /// Starts one country candidate. It bumps the version, records the attempt in the trace, sets
    /// the attempt deadline, marks the candidate as tried and schedules either the live loader or
    /// the background loader.
    /// </summary>
    private bool StartCountryAt(int index)
    {
        if (index < 0 || index >= CountryStationCount) return false;
        if (!AudioKit.Settings.IsSoundOn.Value) return false;
        // A station picked while in the background phase, or during its 60 s cooldown, is not
        // started; the choice is redirected to the next eligible candidate.
        if (index < mCountryStations.Count && (mBgmPhase || SourceCoolingDown(mCountryStations[index]))) return TryNextCountrySource();
        mExclusiveWantsPlayback = false;
        // Old callbacks are invalidated before the index changes, so a late failure cannot be
        // blamed on the new candidate.
        ReleasePlaybackResources(invalidateCallbacks: true);
        mCountryIndex = index;
        // Captured after the bump in ReleasePlaybackResources; this is the version all coroutines
        // of this attempt carry.
        var version = mPlaybackVersion;
        mCountryConfirmed = false;
        var trace = GetCountryTrace();
        trace.Attempt++;
        trace.Tier = IsCountryBgm ? "fallbackResourceIds" : IsFallbackStation ? "fallbackStations" : "stations";
        trace.ItemId = IsCountryBgm ? CurrentBgmId : CurrentCountryStation.StationId;
        trace.Source = IsCountryBgm ? "resolved_by_resource_id" : RadioPlaybackTrace.FormatSource(CurrentCountryStation.StreamUrl);
        // The background phase is entered once, with a 10 s budget. Each track attempt then gets
        // the lesser of that budget and 5 s: entering at t=100 gives a deadline of 110, and an
        // attempt at 107 gets min(110, 112) = 110. A station attempt gets 5 s and starts
        // preloading the first track.
        var now = Time.realtimeSinceStartup; if (IsCountryBgm) { if (!mBgmPhase) { mBgmPhase = true; mBgmDeadline = now + 10f; trace.Write("bgm_phase_enter", null); } mAttemptDeadline = Mathf.Min(mBgmDeadline, now + 5f); } else { mAttemptDeadline = now + 5f; if (mBgmPreload == null && mCountryBgm.Count > 0) StartBgmPreload(mCountryBgm[0]); }

        if (IsCountryBgm)
        {
            // Marked as tried before loading, so a failing track is not chosen again within this
            // phase.
            var id = CurrentBgmId; mAttemptedBgm.Add(id);
            SetState(CreateState(RadioSourceType.Country, RadioPlaybackStatus.Loading, string.Empty,
                "旅途背景音乐", id, string.Empty, index, CountryStationCount, string.Empty));
            TraceCountry("attempt_start", "bgm");
            AIRuntimeDriver.Instance.Run(LoadCountryBgm(version, id));
        }
        else
        {
            var station = mCountryStations[index];
            // Both the id and the URL are recorded, so a different entry sharing either one is
            // skipped as well.
            if (!string.IsNullOrEmpty(station.StationId)) mAttemptedStationIds.Add(station.StationId);
            mAttemptedUrls.Add(station.StreamUrl);
            SetState(CreateState(RadioSourceType.Country, RadioPlaybackStatus.Loading, string.Empty,
                station.StationName, station.StationId, station.SongName, index, CountryStationCount, string.Empty));
            TraceCountry("attempt_start", station.SongName == null ? "songName=null; playback_not_blocked" : "live");
            // exclusive: false selects the 5 s network timeout and the shared attempt deadline in
            // LoadLiveStream.
            AIRuntimeDriver.Instance.Run(LoadLiveStream(version, station.StreamUrl, station.StationId, exclusive: false));
        }
        return true;
    }

    /// <summary>
    /// Returns the next combined index to try, or -1. Outside the background phase it prefers
    /// stations in list order, local before fallback. After that come tracks that were neither
    /// tried nor failed, until the background budget runs out.
    /// </summary>
    private int FindNextCountrySource()
    {
        // 非背景音乐阶段先尝试直播来源（当地→备用），再尝试背景音乐。
        for (var i = 0; !mBgmPhase && i < mCountryStations.Count; i++)
        {
            // A station qualifies only if it is not cooling down, its URL is untried, and its id,
            // when present, is untried.
            var station = mCountryStations[i];
            if (!SourceCoolingDown(station) && !mAttemptedUrls.Contains(station.StreamUrl) &&
                (string.IsNullOrEmpty(station.StationId) || !mAttemptedStationIds.Contains(station.StationId))) return i;
        }
        // Once the background budget has expired, no track is offered, even if some remain
        // untried.
        if (mBgmPhase && Time.realtimeSinceStartup >= mBgmDeadline) return -1;
        for (var i = 0; i < mCountryBgm.Count; i++)
        {
            // The returned index is offset past the stations to stay in the combined layout.
            if (!mAttemptedBgm.Contains(mCountryBgm[i]) && !mFailedBgm.Contains(mCountryBgm[i])) return mCountryStations.Count + i;
        }
        return -1;
    }

    /// <summary>
    /// Either starts the next candidate or, with none left, abandons the country source: it ends
    /// the session, stops, switches the selection to the exclusive station and tries to play it.
    /// </summary>
    private bool TryNextCountrySource()
    {
        var next = FindNextCountrySource();
        if (next >= 0) return StartCountryAt(next);
        TraceCountry("final_unavailable", "all_candidates_failed_empty_or_budget_exhausted");
        EndCountrySession("fallback_to_exclusive");
        mSelectionVersion++;
        CountrySelectionLoading = false;
        mCountrySelectionErrorId = string.Empty;
        Stop();
        SelectedSource = RadioSourceType.Exclusive; // 自动接管按电台优先级执行，不发独占→国家用户选择事件。
        // The state is set to the exclusive station before playing it, so if PlayExclusiveRadio
        // returns false the UI shows a stopped exclusive station instead of a stale country one.
        SetState(CreateState(RadioSourceType.Exclusive, RadioPlaybackStatus.Stopped, "zhaozhao-live", "朝朝电台", string.Empty, string.Empty, -1, 0, string.Empty));
        this.SendEvent<RadioSelectionChangedEvent>();
        // 无可用当地来源时直接接管播放独占电台。
        return PlayExclusiveRadio();
    }

    /// <summary>
    /// The background phase stays active, so stations remain skipped. With a renewed 10 s budget
    /// and the tried set cleared, the first track not marked failed, which may be the one that just
    /// ended, is chosen again.
    /// </summary>
    private void ContinueCountryBgm()
    {
        TraceCountry("bgm_completed");
        // 背景音乐播完后重新开放预算并清空已试集，继续选下一来源。
        mBgmDeadline = Time.realtimeSinceStartup + 10f;
        mAttemptedBgm.Clear();
        TryNextCountrySource();
    }

    /// <summary>
    /// Waits for the shared preload of this id within the attempt deadline, then takes its clip and
    /// plays it once without looping.
    /// </summary>
    private IEnumerator LoadCountryBgm(int version, string resourceId)
    {
        if (version != mPlaybackVersion) yield break;
        // Returns early when a preload for the same id is already running, so the one started
        // during a station attempt is reused instead of downloading again.
        StartBgmPreload(resourceId);
        var preload = mBgmPreload;
        while (!preload.Done)
        {
            if (version != mPlaybackVersion) yield break;
            // The deadline here is mAttemptDeadline, already limited by the background budget in
            // StartCountryAt.
            if (Time.realtimeSinceStartup >= mAttemptDeadline)
            {
                HandleLoadFailure(version, "bgm_stage_or_attempt_deadline");
                yield break;
            }
            yield return null;
        }
        if (version != mPlaybackVersion) yield break;
        // The deadline is checked again after completion, because the preload can finish in the
        // same frame the budget ends.
        if (Time.realtimeSinceStartup >= mAttemptDeadline || preload.Clip == null)
        {
            HandleLoadFailure(version, preload.Error ?? "bgm_deadline_or_decode_failed");
            yield break;
        }
        var clip = preload.Clip;
        // Clearing the preload's clip and reference transfers ownership, so a later
        // CancelBgmPreload cannot destroy the clip now playing.
        preload.Clip = null;
        mBgmPreload = null;
        // Recorded for ContinueAfterPlaybackFinished's early-end check.
        mExpectedBgmDuration = clip.length;
        // No looping, so AudioKit's completion callback fires when the track ends.
        BeginAudioKitPlayback(version, clip);
    }

    /// <summary>当前候选明确失败时按自动递进策略换源；用户主动旅行播放失败时回退到朝朝电台。</summary>
    private void HandleLoadFailure(int version, string error)
    {
        // Failures from superseded attempts are dropped entirely, including their trace entry.
        if (version != mPlaybackVersion) return;
        error = RadioPlaybackTrace.FormatText(error);
        TraceCountry("attempt_failed", error);
        // The exclusive station does not switch sources. It shows the error and waits for the
        // backoff retry driven by the poll loop.
        if (mState.SourceType == RadioSourceType.Exclusive)
        {
            ReleasePlaybackResources(invalidateCallbacks: true);
            var error2 = CloneStateWithStatus(RadioPlaybackStatus.Error);
            error2.ErrorMessage = error;
            SetState(error2);
            ScheduleExclusiveRetry();
            return;
        }

        // A failure after playback had been confirmed counts as recovery, so the background budget
        // is renewed to 10 s from now.
        if (mCountryConfirmed) { mBgmDeadline = Time.realtimeSinceStartup + 10f; TraceCountry("recovery_start", error); }
        // A failing track is marked failed and its preload cancelled; a failing station is put on
        // a 60 s cooldown instead.
        if (IsCountryBgm) { mFailedBgm.Add(CurrentBgmId); CancelBgmPreload(); }
        else CoolDownCurrentSource();
        ReleasePlaybackResources(invalidateCallbacks: true);
        // Loading rather than Error, since another candidate follows.
        SetState(CloneStateWithStatus(RadioPlaybackStatus.Loading));
        // 下一跳在当前系统回调栈之外进行，避免播放器/网络资源清理期间候选列表被动变化。
        AIRuntimeDriver.Instance.Run(TryNextCountryAfterFailure(mPlaybackVersion));
    }

    private IEnumerator TryNextCountryAfterFailure(int failedVersion)
    {
        yield return null;
        // Skipped if anything started since, or if the state is no longer the country source.
        if (failedVersion != mPlaybackVersion || mState.SourceType != RadioSourceType.Country) yield break;
        TryNextCountrySource();
    }
    #endregion

    public RadioPlaybackState CurrentState { get { return mState; } }

    #region exclusive_station
    /// <summary>
    /// Base of both the live stream path and the status endpoint path used below.
    /// </summary>
    public const string ExclusiveRadioBaseUrl = "https://radio.station.example";
    private const float StationPollSeconds = 5f;
    /// <summary>
    /// A status read older than 15 s no longer counts as fresh, so availability reverts to unknown.
    /// </summary>
    private const float StationFreshSeconds = 15f;
    private bool mStationRunning;
    /// <summary>
    /// Number of open observers, counted up and down by ObserveExclusiveStation and never below 0.
    /// </summary>
    private int mStationViewers;
    private bool mStationRefreshRequested;
    private bool mStationReadCompleted;
    /// <summary>
    /// Starts as failed, so nothing counts as fresh before the first successful read.
    /// </summary>
    private bool mStationReadFailed = true;
    /// <summary>
    /// Negative infinity keeps the age check false until a read succeeds.
    /// </summary>
    private float mStationReceivedAt = float.NegativeInfinity;
    private bool mExclusiveWantsPlayback;
    private int mExclusiveRetryAttempt;
    private float mExclusiveRetryAt;
    private UnityWebRequest mStationRequest;

    public ExclusiveStation CurrentExclusiveStation { get; private set; }
    public bool ExclusiveWantsPlayback { get { return mExclusiveWantsPlayback; } }
    /// <summary>
    /// Fresh requires a successful latest read, a parsed station and a receive time under 15 s ago.
    /// </summary>
    public bool IsExclusiveStationFresh
    {
        get
        {
            return !mStationReadFailed && CurrentExclusiveStation != null &&
                   Time.realtimeSinceStartup - mStationReceivedAt < StationFreshSeconds;
        }
    }
    public bool CanListenExclusive { get { return IsExclusiveStationFresh && CurrentExclusiveStation.CanListen; } }
    /// <summary>
    /// Order of checks: fetch state, then broadcast status, then the local connection state, then
    /// the current program title. Only "playing" with an available stream reaches the last two.
    /// </summary>
    public string ExclusiveStationDescription
    {
        get
        {
            if (!IsExclusiveStationFresh)
            {
                // Before any read completes it reports fetching; after a completed but failed or
                // stale read it reports that the program could not be fetched.
                return mStationReadCompleted ? LanKit.GetLan("radio.fetchFailed", "暂时无法获取节目") : LanKit.GetLan("radio.fetching", "正在获取节目…");
            }
            switch (CurrentExclusiveStation.Status)
            {
                case "playing":
                    if (!CurrentExclusiveStation.StreamAvailable) return LanKit.GetLan("radio.cannotListen", "当前无法收听");
                    break;
                case "starting": return LanKit.GetLan("radio.starting", "正在启动");
                case "waiting": return LanKit.GetLan("radio.waiting", "等待节目");
                case "stopped": return LanKit.GetLan("radio.stopped", "已停播");
                case "error": return LanKit.GetLan("radio.broadcastError", "播出异常");
                default: return LanKit.GetLan("radio.noProgramInfo", "暂无节目信息");
            }
            // A stream with the wish to play that is between retries shows the reconnecting text
            // instead of the program title.
            if (mExclusiveWantsPlayback && mState.Status == RadioPlaybackStatus.Error) return LanKit.GetLan("radio.reconnecting", "连接中断，正在重试");
            if (mExclusiveWantsPlayback && mState.Status == RadioPlaybackStatus.Loading) return LanKit.GetLan("radio.connectingLive", "正在连接直播…");
            return CurrentExclusiveStation.CurrentProgram?.Title ?? LanKit.GetLan("radio.noCurrentProgram", "暂无当前节目");
        }
    }

    /// <summary>
    /// Calls must be paired; each true raises the count and forces an immediate read. While the
    /// count is above 0 the loop polls every 5 s even without playback.
    /// </summary>
    public void ObserveExclusiveStation(bool observe)
    {
        mStationViewers = Mathf.Max(0, mStationViewers + (observe ? 1 : -1));
        if (observe) mStationRefreshRequested = true;
    }

    private void InitializeExclusiveStation()
    {
        mStationRunning = true;
        // 已登录启动或账号刚恢复时，播放开关表示“希望后台播放”，不是要求长期停留在设置界面。
        if (this.GetModel<AccountSessionModel>().IsLoggedIn) RestoreRadioPlayback();
        // The poll loop lives until ShutdownExclusiveStation clears mStationRunning.
        AIRuntimeDriver.Instance.Run(PollExclusiveStation());
    }

    // 每次收到 session_changed 都按当前持久化偏好恢复；已登录态由事件触发、已播放态由 Play 覆盖；无需靠进程内 bool。
    private void RestoreRadioPlayback()
    {
        // 这不是清除开关本身，而是把 true 传播为当前会话态；否则同一登录会话里的 session_changed 会再次关闭它。
        if (!this.GetModel<SettingModel>().RadioEnabled.Value || !AudioKit.Settings.IsSoundOn.Value) return;
        // Only the intent is set here, with retry counters reset. The poll loop starts the stream
        // once a fresh status says listening is possible, so restoring never connects blindly.
        mExclusiveWantsPlayback = true;
        mExclusiveRetryAttempt = 0;
        mExclusiveRetryAt = 0f;
        mStationRefreshRequested = true;
        SetState(CreateState(RadioSourceType.Exclusive, RadioPlaybackStatus.Stopped, "zhaozhao-live",
            LanKit.GetLan("radio.zhaozhao", "朝朝电台"), string.Empty, string.Empty, -1, 0, string.Empty));
    }
    /// <summary>
    /// Persists the user's explicit choice both in the model and in storage, so a restart follows
    /// it via RestoreRadioPlayback.
    /// </summary>
    private void SaveRadioEnabled(bool enabled)
    { // 显式偏好是唯一持久化项；重启由 RestoreRadioPlayback 按开关继续，已登录态只是会话事件。
        this.GetModel<SettingModel>().RadioEnabled.Value = enabled;
        this.GetUtility<ISettingStorage>().Save("Setting_RadioEnabled", enabled);
    }

    private void ShutdownExclusiveStation()
    {
        mStationRunning = false;
        mExclusiveWantsPlayback = false;
        // Aborting the pending status request lets ReadExclusiveStation finish; it then returns
        // because mStationRunning is false.
        mStationRequest?.Abort();
    }

    /// <summary>
    /// Returns false when the last status does not allow listening or sound is off. A fresh read is
    /// requested in every case so the next poll can correct a stale status.
    /// </summary>
    public bool PlayExclusiveRadio()
    {
        mStationRefreshRequested = true;
        if (!CanListenExclusive || !AudioKit.Settings.IsSoundOn.Value) return false;
        // Already wanting and playing or loading counts as success without reconnecting.
        if (mExclusiveWantsPlayback && mState.SourceType == RadioSourceType.Exclusive &&
            (mState.Status == RadioPlaybackStatus.Playing || mState.Status == RadioPlaybackStatus.Loading)) return true;

        mExclusiveWantsPlayback = true;
        // A fresh start resets the backoff to its first step.
        mExclusiveRetryAttempt = 0;
        StartExclusiveStream();
        return true;
    }

    /// <summary>
    /// Connects the exclusive live stream using the current program's labels. It must only be
    /// called with CurrentExclusiveStation set, since its fields are read without null checks.
    /// </summary>
    private void StartExclusiveStream()
    {
        ReleasePlaybackResources(invalidateCallbacks: true);
        SetState(CreateState(RadioSourceType.Exclusive, RadioPlaybackStatus.Loading, "zhaozhao-live",
            CurrentExclusiveStation.StationName, CurrentExclusiveStation.CurrentProgram?.Id,
            CurrentExclusiveStation.CurrentProgram?.Title, -1, 0, string.Empty));
        // exclusive: true selects the 15 s network timeout and the stream monitor in
        // LoadLiveStream.
        AIRuntimeDriver.Instance.Run(LoadLiveStream(mPlaybackVersion, ExclusiveRadioBaseUrl + "/stream.mp3", "zhaozhao-live", exclusive: true));
    }

    /// <summary>
    /// Does nothing without a wish to play. Otherwise it sets the earliest time the poll loop may
    /// reconnect: 2 s after the first failure, 5 s after the second, 10 s after every later one.
    /// </summary>
    private void ScheduleExclusiveRetry()
    {
        if (!mExclusiveWantsPlayback) return;
        // 5s 轮询也会提早检查；断流重连使用 2s → 5s → 10s 的独立节奏。
        var delay = mExclusiveRetryAttempt == 0 ? 2f : mExclusiveRetryAttempt == 1 ? 5f : 10f;
        // The counter stops at 3; every value from 2 up maps to the 10 s delay.
        mExclusiveRetryAttempt = Math.Min(mExclusiveRetryAttempt + 1, 3);
        mExclusiveRetryAt = Time.realtimeSinceStartup + delay;
        // A refresh is requested too, so the reconnect decision is made against a current status.
        mStationRefreshRequested = true;
    }

    /// <summary>
    /// Main-thread loop for the exclusive station: it reads status on demand or every 5 s while
    /// observed or wanted, reconciles state after each read, and reconnects once the retry time has
    /// passed and the status allows listening.
    /// </summary>
    private IEnumerator PollExclusiveStation()
    {
        var nextPoll = 0f;
        var wasFocused = Application.isFocused;
        while (mStationRunning)
        {
            var focused = Application.isFocused;
            // Regaining focus forces a read, since status may have changed while the app was in
            // the background.
            if (focused && !wasFocused) mStationRefreshRequested = true;
            wasFocused = focused;
            // 有界面观察或聆听需求时每 5 秒轮询；刷新请求会立即触发一次读取。
            if (mStationViewers > 0 || mExclusiveWantsPlayback)
            {
                if (mStationRefreshRequested || Time.realtimeSinceStartup >= nextPoll)
                {
                    mStationRefreshRequested = false;
                    yield return ReadExclusiveStation();
                    // Shutdown can happen during the read; the loop exits instead of touching
                    // state afterwards.
                    if (!mStationRunning) yield break;
                    nextPoll = Time.realtimeSinceStartup + StationPollSeconds;
                    // Reconciled after every read, then ExclusiveStationChangedEvent tells
                    // listeners about new status text even if the state did not change.
                    ReconcileExclusivePlayback();
                    this.SendEvent(new ExclusiveStationChangedEvent());
                }
            }
            // Reconnects only while the exclusive source is shown but neither playing nor loading,
            // and the backoff time has passed.
            if (mExclusiveWantsPlayback && CanListenExclusive &&
                mState.SourceType == RadioSourceType.Exclusive &&
                mState.Status != RadioPlaybackStatus.Playing && mState.Status != RadioPlaybackStatus.Loading &&
                Time.realtimeSinceStartup >= mExclusiveRetryAt)
            {
                // A status older than 1 s is refreshed first and the stream started on a later
                // frame. If that read fails, freshness is lost and the reconnect waits for a good
                // status.
                if (Time.realtimeSinceStartup - mStationReceivedAt > 1f) mStationRefreshRequested = true;
                else StartExclusiveStream();
            }
            yield return null;
        }
    }

    /// <summary>
    /// Fetches and parses the station status with a 10 s timeout. Only a parsed status that is
    /// current for the present UTC time replaces CurrentExclusiveStation and clears the failed
    /// flag.
    /// </summary>
    private IEnumerator ReadExclusiveStation()
    {
        using (var request = UnityWebRequest.Get(ExclusiveRadioBaseUrl + "/public/station"))
        {
            // Kept in a field so ShutdownExclusiveStation can abort it while it is in flight.
            mStationRequest = request; request.timeout = 10;
            request.SetRequestHeader("Accept", "application/json");
            request.SetRequestHeader("Cache-Control", "no-cache, no-store");
            yield return request.SendWebRequest();
            mStationRequest = null;
            if (!mStationRunning) yield break;

            mStationReadCompleted = true;
            // Assumed failed until parsing succeeds, so a transport error, a bad body or an
            // outdated status all leave the station non-fresh.
            mStationReadFailed = true;
            if (request.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    var station = ExclusiveStation.Parse(request.downloadHandler.text, request.GetResponseHeader("Content-Type"));
                    // An outdated status goes through the same catch as a parse error; the
                    // previous station object is kept but no longer counts as fresh.
                    if (!station.IsCurrentAt(DateTimeOffset.UtcNow)) throw new FormatException("电台状态已过期。");
                    CurrentExclusiveStation = station; mStationReceivedAt = Time.realtimeSinceStartup; mStationReadFailed = false;
                }
                catch (Exception) { }
            }
        }
    }

    // 独占台以朝朝 /public/station 为唯一状态源；过期时保留最后线上状态兜底，
    // 绝不重新引入软件仓库内"服务器当前是哪一首歌"的平行记录。
    private void ReconcileExclusivePlayback()
    {
        // Only applies while the exclusive source is shown. A stale status changes nothing, so
        // playback continues on the last known status.
        if (mState.SourceType != RadioSourceType.Exclusive) return;
        if (!IsExclusiveStationFresh) return; // 暂时读不到状态时保留最后一次线上状态兜底
        if (!CurrentExclusiveStation.CanListen)
        {
            // Broadcast that forbids listening stops any running stream and player and shows
            // Stopped.
            if (mCountryStream != null || mAudioPlayer != null) ReleasePlaybackResources(invalidateCallbacks: true);
            SetState(CloneStateWithStatus(RadioPlaybackStatus.Stopped));
            return;
        }
        // Keeps the current status and error and refreshes only the station name and program
        // labels.
        var updated = CloneStateWithStatus(mState.Status);
        updated.RadioName = CurrentExclusiveStation.StationName;
        updated.ItemId = CurrentExclusiveStation.CurrentProgram?.Id ?? string.Empty;
        updated.ItemName = CurrentExclusiveStation.CurrentProgram?.Title ?? string.Empty;
        updated.ErrorMessage = mState.ErrorMessage;
        SetState(updated);
    }
    #endregion
    #region player_controls
    /// <summary>
    /// Generation counter for country list requests; any bump makes pending LoadCurrentRadio
    /// callbacks return without effect.
    /// </summary>
    private int mSelectionVersion;
    /// <summary>
    /// Whether the pending list request should start playback when it arrives; Control may set it
    /// while a request is in flight.
    /// </summary>
    private bool mCountrySelectionResume;

    /// <summary>国家台请求是同一服务端上下文的补充数据，瞬时异常不断开独占台聆听需求。</summary>
    public bool CountrySelectionLoading { get; private set; }
    public string CountrySelectionError
    {
        // Stores a language key rather than text, so the message follows the current language when
        // read.
        get { return string.IsNullOrEmpty(mCountrySelectionErrorId) ? string.Empty : LanKit.GetLan(mCountrySelectionErrorId); }
    }
    /// <summary>
    /// Combined count of stations and background tracks, the modulus used for navigation.
    /// </summary>
    public int CountryStationCount { get { return mCountryStations.Count + mCountryBgm.Count; } }

    /// <summary>
    /// Applies one action: source selection, pause, play or previous/next. Reloading the country
    /// list takes precedence over playback when the last request failed, when playback errored on a
    /// Play action, or when the list is empty.
    /// </summary>
    private void ControlCore(TravelRadioAction action)
    {
        if (action == TravelRadioAction.Exclusive || action == TravelRadioAction.Country || action == TravelRadioAction.CountryAndPlay)
        {
            var play = action == TravelRadioAction.CountryAndPlay;
            // Only the select-and-play variant saves the radio as enabled; plain selection leaves
            // the preference alone.
            if (play) SaveRadioEnabled(true);
            SelectSource(action == TravelRadioAction.Exclusive ? RadioSourceType.Exclusive : RadioSourceType.Country, forcePlay: play);
            return;
        }
        if (action == TravelRadioAction.Pause)
        {
            // Pausing saves the radio as disabled and drops any pending list request before the
            // actual pause.
            SaveRadioEnabled(false);
            mSelectionVersion++;
            CountrySelectionLoading = false;
            Pause();
            this.SendEvent<RadioSelectionChangedEvent>();
            return;
        }
        // Other actions are ignored while a list request is pending, so they cannot race its
        // result.
        if (CountrySelectionLoading) return;
        if (action == TravelRadioAction.Play) SaveRadioEnabled(true);
        // 当前状态已拿到但没有可播条目、或首次播放内容请求临时失败时，在用户点按播放时重新同步服务端清单。
        if (SelectedSource == RadioSourceType.Country && (!string.IsNullOrEmpty(CountrySelectionError) ||
            (action == TravelRadioAction.Play && mState.Status == RadioPlaybackStatus.Error) || CountryStationCount == 0))
        {
            // The reload itself resumes playback when its response arrives.
            LoadSelectedCountry(resume: true);
            return;
        }
        bool success;
        if (SelectedSource == RadioSourceType.Exclusive)
        {
            if (action != TravelRadioAction.Play) return; // 朝朝电台无切换语义；避免左右/话筒触发的 Previous/Next 在该台被翻译成播放
            success = PlayExclusiveRadio();
        }
        else
        {
            if (action == TravelRadioAction.Previous || action == TravelRadioAction.Next)
            {
                // Navigation needs at least two entries; with one, previous and next would only
                // restart the same candidate.
                if (CountryStationCount < 2) return;
                // From no selection, next goes to index 1 and previous wraps to the last entry.
                var current = mCountryIndex < 0 ? 0 : mCountryIndex;
                success = PlayCountryRadio(WrapIndex(current + (action == TravelRadioAction.Next ? 1 : -1), CountryStationCount));
            }
            else success = mState.SourceType == RadioSourceType.Country ? Play() : PlayCountryRadio();
        }
        // Any failed start shows a toast explaining why, from ShowSelectionFailure.
        if (!success) ShowSelectionFailure();
    }

    /// <summary>
    /// Switches the selected source, carrying over whether audio was active. Error counts as
    /// active, so a source that was retrying resumes on the new source.
    /// </summary>
    private void SelectSource(RadioSourceType source, bool forcePlay = false)
    {
        // Selecting the current source does nothing, not even a forced play.
        if (SelectedSource == source) return;
        var wasPlaying = forcePlay || ExclusiveWantsPlayback ||
                         mState.Status == RadioPlaybackStatus.Playing || mState.Status == RadioPlaybackStatus.Loading || mState.Status == RadioPlaybackStatus.Error;
        mSelectionVersion++;
        CountrySelectionLoading = false;
        // Stop comes before the selection changes, so the old source's trace session ends under
        // the old selection.
        Stop();
        SelectedSource = source;
        mCountrySelectionErrorId = string.Empty;
        this.SendEvent<RadioSelectionChangedEvent>();
        // The country source needs its list first; playback, if wanted, starts in the response
        // callback.
        if (source == RadioSourceType.Country) LoadSelectedCountry(wasPlaying);
        else if (wasPlaying && !PlayExclusiveRadio()) ShowSelectionFailure();
    }

    /// <summary>
    /// Requests the candidate list for the current trip. The success callback starts playback when
    /// resume is wanted and nothing is active. The failure callback either keeps a refreshed
    /// session going or shows an error key and a toast. Both callbacks, and the continue predicate,
    /// require the request to still be current.
    /// </summary>
    private void LoadSelectedCountry(bool resume, bool preservePlayback = false)
    {
        if (!preservePlayback) BeginCountrySession("country_selection_request");
        // Pre-incremented, so this request's version differs from every earlier one.
        var version = ++mSelectionVersion;
        mCountrySelectionErrorId = string.Empty;
        // Not traveling: the list is emptied and a not-traveling error is stored, without any
        // request being sent.
        if (!this.GetSystem<TravelPetLocationSystem>().IsTraveling)
        {
            ConfigureCountryRadio(null);
            mCountrySelectionErrorId = "radio.notTraveling";
            EndCountrySession("not_traveling");
            this.SendEvent<RadioSelectionChangedEvent>();
            return;
        }
        mCountrySelectionResume = resume;
        CountrySelectionLoading = true;
        this.SendEvent<RadioSelectionChangedEvent>();
        this.GetSystem<TravelPageSystem>().LoadCurrentRadio(data =>
        {
            // Models 为异步快照：较慢的上一请求不能在切回其他电台后改写当前播放。
            if (version != mSelectionVersion || SelectedSource != RadioSourceType.Country) return;
            CountrySelectionLoading = false;
            this.SendEvent<RadioSelectionChangedEvent>();
            // mCountrySelectionResume is read when the response arrives, not captured, so a
            // Control call made during the request can still ask for playback.
            if (mCountrySelectionResume && mState.Status != RadioPlaybackStatus.Playing && mState.Status != RadioPlaybackStatus.Loading)
                PlayCountryRadio(0, retainSession: !preservePlayback);
        }, error => {
            if (version != mSelectionVersion || SelectedSource != RadioSourceType.Country) return;
            CountrySelectionLoading = false;
            GetCountryTrace().Write("api_failed", new { error = RadioPlaybackTrace.FormatText(error) });
            if (preservePlayback)
            {
                // Clearing the list may run the next-source step and fall back to the exclusive
                // station, so the selection check is repeated before anything else.
                ConfigureCountryRadio(null);
                if (version != mSelectionVersion || SelectedSource != RadioSourceType.Country) return;
                // With an empty list this plays the background or fallback path through
                // PlayCountryRadio's empty-list branch.
                if (mCountrySelectionResume) { PlayCountryRadio(0); return; }
            }
            EndCountrySession("api_failed");
            mCountrySelectionErrorId = "radio.localFailed";
            this.SendEvent<RadioSelectionChangedEvent>();
            var toast = this.GetSystem<HintTopToastSystem>();
            // The raw error text from the request is shown as the toast.
            toast?.Show(error, 2f);
        }, () => version == mSelectionVersion && SelectedSource == RadioSourceType.Country);
    }

    private void ShowSelectionFailure()
    {
        // Reasons in order: sound off, exclusive station status, the country error message, or a
        // generic no-local-station text.
        var message = !AudioKit.Settings.IsSoundOn.Value ? "音效已关闭，请先打开音效开关" :
            SelectedSource == RadioSourceType.Exclusive ? ExclusiveStationDescription :
            string.IsNullOrEmpty(mState.ErrorMessage) ? "暂无可用的当地电台" : mState.ErrorMessage;
        var toast = this.GetSystem<HintTopToastSystem>();
        toast?.Show(message, 2f);
    }
    #endregion

    #region country_diagnostics
    private RadioPlaybackTrace mCountryTrace;
    /// <summary>
    /// Absolute realtime deadline for the current country attempt, shared by LoadLiveStream,
    /// LoadCountryBgm and ConfirmCountryPlayback.
    /// </summary>
    private float mAttemptDeadline;
    /// <summary>
    /// Once set, stations are skipped until BeginCountrySession resets it.
    /// </summary>
    private bool mBgmPhase;
    /// <summary>
    /// True after real audio progress was seen for the current attempt; it decides between
    /// start-timeout and stall handling.
    /// </summary>
    private bool mCountryConfirmed;
    private AudioSource mObservedSource;
    /// <summary>
    /// Maps "id:" and "url:" keys to the realtime until which that source is skipped.
    /// </summary>
    private readonly Dictionary<string, float> mSourceCooldown = new Dictionary<string, float>(StringComparer.Ordinal);
    /// <summary>
    /// Positive infinity means no background budget is running.
    /// </summary>
    private float mBgmDeadline = float.PositiveInfinity;

    /// <summary>
    /// Created on demand, so trace writes outside a session still have a target; ending a session
    /// discards it.
    /// </summary>
    public RadioPlaybackTrace GetCountryTrace()
    {
        return mCountryTrace ?? (mCountryTrace = new RadioPlaybackTrace { Country = mDiagnosticCountry });
    }

    public void SetDiagnosticCountry(string countryId, string countryName)
    {
        mDiagnosticCountry = string.IsNullOrEmpty(countryId) && string.IsNullOrEmpty(countryName)
            ? "unavailable:not_in_response" : countryId + "/" + countryName;
        // An existing trace is relabelled in place so later entries carry the new country.
        if (mCountryTrace != null) mCountryTrace.Country = mDiagnosticCountry;
    }

    /// <summary>
    /// Ends any previous session, releases playback, and resets attempts, cooldowns, the background
    /// phase and the confirmation flag, so a new user intent starts from a clean candidate state.
    /// </summary>
    private void BeginCountrySession(string reason)
    {
        EndCountrySession("replaced:" + reason);
        ReleasePlaybackResources(invalidateCallbacks: true);
        // Only a country-sourced state is shown as stopped; an exclusive state is left as it is.
        if (mState.SourceType == RadioSourceType.Country) SetState(CloneStateWithStatus(RadioPlaybackStatus.Stopped));
        ResetCountryAttempts(); mSourceCooldown.Clear();
        mCountryTrace = new RadioPlaybackTrace { Country = mDiagnosticCountry };
        mBgmDeadline = float.PositiveInfinity; mBgmPhase = mCountryConfirmed = false;
        mCountryTrace.Write("session_start", new { reason });
    }

    private void EndCountrySession(string reason)
    {
        mCountryTrace?.Write("session_end", new { reason, status = mState.Status.ToString() });
        // A pending preload belongs to its session and is cancelled with it.
        CancelBgmPreload();
        mCountryTrace = null;
    }

    /// <summary>
    /// A station is cooling down if either its id key or its URL key has an expiry still in the
    /// future.
    /// </summary>
    private bool SourceCoolingDown(CountryRadioStationDto station)
    {
        var now = Time.realtimeSinceStartup;
        return !string.IsNullOrEmpty(station.StationId) && mSourceCooldown.TryGetValue("id:" + station.StationId, out var id) && now < id ||
               mSourceCooldown.TryGetValue("url:" + station.StreamUrl, out var url) && now < url;
    }

    /// <summary>
    /// Blocks the current live station for 60 s under both its id and URL: a failure at t=200 skips
    /// it until t=260.
    /// </summary>
    private void CoolDownCurrentSource()
    {
        var station = CurrentCountryStation;
        if (station == null || IsCountryBgm) return;
        var until = Time.realtimeSinceStartup + 60f;
        if (!string.IsNullOrEmpty(station.StationId)) mSourceCooldown["id:" + station.StationId] = until;
        mSourceCooldown["url:" + station.StreamUrl] = until;
    }

    private void TraceCountry(string name, string reason = null)
    {
        // Writes only during a country session; exclusive failures are not traced.
        if (mState.SourceType != RadioSourceType.Country || mCountryTrace == null) return;
        mCountryTrace.Write(name, new
        {
            reason = RadioPlaybackTrace.FormatText(reason),
            attemptRemainingSeconds = Mathf.Max(0f, mAttemptDeadline - Time.realtimeSinceStartup),
            bgmRemainingSeconds = mBgmPhase && !float.IsPositiveInfinity(mBgmDeadline) ? Mathf.Max(0f, mBgmDeadline - Time.realtimeSinceStartup) : (float?)null,
            formatReady = mCountryStream != null && mCountryStream.IsFormatReady,
            sourcePlaying = mObservedSource != null && mObservedSource.isPlaying
        });
    }

    /// <summary>
    /// Confirms a country start only when both the AudioSource position and the decoder's
    /// consumed-sample count advance in the same frame. Unconfirmed by the attempt deadline it
    /// fails; after confirmation, 5 s without progress or any decoder error fails it.
    /// </summary>
    private IEnumerator ConfirmCountryPlayback(int version, AudioClip clip)
    {
        // The AudioSource playing this clip is located by scanning scene sources once at start,
        // then watched directly.
        foreach (var source in UnityEngine.Object.FindObjectsOfType<AudioSource>())
        {
            if (source.clip != clip) continue;
            mObservedSource = source;
            break;
        }
        // 流式 AudioClip. LiveStream 的 Clip.timeSamples 会一直显示初始位置，不能与 length 构成进度计量。
        // 国家台样本凭 source.timeSamples 移动、EOF/丢 PC M/断流。
        var lastPosition = mObservedSource != null ? mObservedSource.timeSamples : 0;
        // Baseline for the stream check; a background track has no stream, so its check passes
        // without one.
        var consumed = mCountryStream?.ConsumedSamples ?? 0L;
        var progressedAt = Time.realtimeSinceStartup;
        // Runs until the version changes or the clip is no longer the current one.
        while (version == mPlaybackVersion && mAudioClip == clip)
        {
            var now = Time.realtimeSinceStartup;
            if (!mCountryConfirmed && now >= mAttemptDeadline)
            {
                HandleLoadFailure(version, "playback_start_deadline: 未观察到有效音频进度"); yield break;
            }
            // Progress needs a playing source whose sample position moved since the last frame
            // where progress was seen.
            var sourceOk = mObservedSource != null && mObservedSource.isPlaying && mObservedSource.timeSamples != lastPosition;
            var streamOk = mCountryStream == null || mCountryStream.ConsumedSamples > consumed;
            if (sourceOk && streamOk)
            {
                // Baselines move only on frames where both checks pass, so the stall timer
                // measures time since the last real progress.
                progressedAt = now; lastPosition = mObservedSource.timeSamples; consumed = mCountryStream?.ConsumedSamples ?? 0;
                if (!mCountryConfirmed)
                {
                    mCountryConfirmed = true;
                    SetState(CloneStateWithStatus(RadioPlaybackStatus.Playing));
                    TraceCountry("playback_progress_confirmed", "audio_source_and_pcm_progress; human_audibility_pending");
                    // The preload started during the station attempt is no longer needed once a
                    // source is audible.
                    CancelBgmPreload();
                }
            }
            if (mCountryStream != null && mCountryStream.HasError)
            {
                HandleLoadFailure(version, "stream_interrupted: " + mCountryStream.ErrorMessage); yield break;
            }
            if (mCountryConfirmed && now - progressedAt >= 5f)
            {
                HandleLoadFailure(version, "audio_stalled: 连续5秒无有效音频进度"); yield break;
            }
            yield return null;
        }
    }
    #endregion

    #region switch_feedback
    /// <summary>
    /// Only the exclusive station's switch wait times out; country waits end through their own
    /// attempt deadlines.
    /// </summary>
    private const float SwitchWaitTimeoutSeconds = 30f;
    /// <summary>
    /// Minimum gap between switch sounds.
    /// </summary>
    private const float SwitchSoundCooldownSeconds = 1.2f;
    /// <summary>
    /// The switch sound plays at least this long before it may fade.
    /// </summary>
    private const float SwitchSoundMinimumSeconds = 0.35f;
    /// <summary>
    /// Duration of the fade-out.
    /// </summary>
    private const float SwitchSoundFadeSeconds = 0.3f;
    private AudioClip mSwitchClip;
    private AudioPlayer mSwitchFeedbackPlayer;
    private int mSwitchFeedbackVersion;
    private int mSwitchSoundVersion;
    private bool mSwitchWaiting;
    private bool mChangingRadioSource;
    private float mSwitchCooldownUntil;

    public bool IsSwitchCoolingDown { get { return Time.realtimeSinceStartup < mSwitchCooldownUntil; } }

    /// <summary>
    /// Public entry for radio actions. It filters no-op and invalid actions, runs ControlCore,
    /// plays a switch sound for source changes and, when something is still loading, starts a
    /// watcher that turns a failed or timed-out switch into an error event.
    /// </summary>
    public void Control(TravelRadioAction action)
    {
        if (action == TravelRadioAction.Country || action == TravelRadioAction.CountryAndPlay)
        {
            // Country actions require an active trip; otherwise the user gets a hint and nothing
            // changes.
            if (!this.GetSystem<TravelPetLocationSystem>().IsTraveling)
            { this.GetSystem<HintTopToastSystem>()?.Show(LanKit.GetLan("radio.travelFirst", "开始旅行后，就能收听当地电台啦"), 2f); return; }
        }
        // 旅行自动恢复后进入终端，朝朝台可能仍在恢复中。已在播放/加载的国家台不中断；
        // 尚未开始则锁定为完成后的开播意图，不再要求第二次输入。
        if (action == TravelRadioAction.CountryAndPlay && SelectedSource == RadioSourceType.Country)
        {
            // An active country source is not interrupted by a repeated select-and-play.
            if (mState.SourceType == RadioSourceType.Country && (mState.Status == RadioPlaybackStatus.Playing || mState.Status == RadioPlaybackStatus.Loading)) return;
            // During a pending request the play intent is stored and the preference saved, so the
            // response starts playback without another input.
            if (CountrySelectionLoading) { SaveRadioEnabled(true); mCountrySelectionResume = true; return; }
            action = TravelRadioAction.Play;
        }
        // Pause skips the switch feedback entirely.
        if (action == TravelRadioAction.Pause) { ControlCore(action); return; }
        var sourceSelect = action == TravelRadioAction.Exclusive || action == TravelRadioAction.Country || action == TravelRadioAction.CountryAndPlay;
        // Re-selecting the current source is ignored here too.
        if (sourceSelect && (SelectedSource == (action == TravelRadioAction.Exclusive ? RadioSourceType.Exclusive : RadioSourceType.Country))) return;
        // Non-selection actions are ignored during a pending list request.
        if (!sourceSelect && CountrySelectionLoading) return;
        var trackChange = action == TravelRadioAction.Previous || action == TravelRadioAction.Next;
        // 方位/话筒翻译出的 Previous/Next 在非国家（朝朝）台上不播放，也不触发"切台"过渡感
        if (trackChange && (SelectedSource != RadioSourceType.Country || CountryStationCount < 2)) return;
        // While set, CancelSwitchFeedback triggered inside ControlCore leaves an already playing
        // switch sound alone.
        mChangingRadioSource = sourceSelect;
        try { ControlCore(action); } finally { mChangingRadioSource = false; }
        if (sourceSelect) TryPlaySwitchSound();
        // A watcher is started only when the outcome is still pending or the action changed
        // sources or tracks; the new feedback version retires any earlier watcher.
        if (sourceSelect || trackChange || mState.Status == RadioPlaybackStatus.Loading || CountrySelectionLoading)
        {
            var feedbackVersion = ++mSwitchFeedbackVersion; mSwitchWaiting = true;
            AIRuntimeDriver.Instance.Run(WatchSwitchFeedback(feedbackVersion, Time.realtimeSinceStartup));
        }
    }

    /// <summary>
    /// Loading covers a pending list request, a loading state, or the exclusive station waiting to
    /// reach Playing.
    /// </summary>
    private bool IsSwitchLoading()
    {
        return CountrySelectionLoading || mState.Status == RadioPlaybackStatus.Loading ||
               (SelectedSource == RadioSourceType.Exclusive && mExclusiveWantsPlayback && mState.Status != RadioPlaybackStatus.Playing);
    }

    /// <summary>
    /// Plays the switch sound unless on cooldown, already playing, or muted, and schedules its
    /// fade. A missing resource is logged and skipped.
    /// </summary>
    private void TryPlaySwitchSound()
    {
        if (IsSwitchCoolingDown || mSwitchFeedbackPlayer != null || !AudioKit.Settings.IsSoundOn.Value) return;
        if (mSwitchClip == null) mSwitchClip = Resources.Load<AudioClip>("Radio/TeleSwitch");
        if (mSwitchClip == null) { UnityEngine.Debug.LogError("[Radio] 缺少 Resources/Radio/TeleSwitch 音效。"); return; }
        var version = ++mSwitchSoundVersion;
        // The switch sound uses mVolumeScale without the radio's 0.5 factor. Its completion
        // callback clears the player only if no newer sound started.
        mSwitchFeedbackPlayer = AudioKit.PlaySound(mSwitchClip, false,
            _ => { if (version == mSwitchSoundVersion) mSwitchFeedbackPlayer = null; }, mVolumeScale, 1f, AudioKit.PlaySoundModes.EveryOne);
        // A player that was never started or is already recycled is not kept.
        if (mSwitchFeedbackPlayer == null || mSwitchFeedbackPlayer.IsRecycled) { mSwitchFeedbackPlayer = null; return; }
        var started = Time.realtimeSinceStartup;
        mSwitchCooldownUntil = started + SwitchSoundCooldownSeconds;
        AIRuntimeDriver.Instance.Run(FadeSwitchSoundWhenReady(version, started, mSwitchClip.length));
    }

    /// <summary>
    /// Fades the switch sound out over 0.3 s once loading finishes after at least 0.35 s, or at the
    /// latest 0.3 s before the clip ends. For a 1 s clip the fade starts between 0.35 s and 0.7 s.
    /// </summary>
    private IEnumerator FadeSwitchSoundWhenReady(int version, float started, float duration)
    {
        float fadeStarted = -1f;
        while (version == mSwitchSoundVersion && mSwitchFeedbackPlayer != null)
        {
            if (mSwitchFeedbackPlayer.IsRecycled) { mSwitchFeedbackPlayer = null; yield break; }
            var now = Time.realtimeSinceStartup; var elapsed = now - started;
            if (fadeStarted < 0f && ((elapsed >= SwitchSoundMinimumSeconds && !IsSwitchLoading()) ||
                elapsed >= Mathf.Max(0f, duration - SwitchSoundFadeSeconds))) fadeStarted = now;
            var progress = fadeStarted < 0f ? 0f : Mathf.Clamp01((now - fadeStarted) / SwitchSoundFadeSeconds);
            // SmoothStep eases the fade: at progress 0.5 the volume is half, and it falls off
            // gently near both ends.
            mSwitchFeedbackPlayer.VolumeScale(mVolumeScale * (1f - Mathf.SmoothStep(0f, 1f, progress)));
            // At full progress the player is stopped explicitly rather than left to finish at zero
            // volume.
            if (progress >= 1f) { StopSwitchFeedbackAudio(); yield break; }
            yield return null;
        }
    }

    /// <summary>
    /// Waits one frame so ControlCore's effects settle. It then polls until loading ends, reports
    /// failure if the result is an error, and fails the exclusive switch after 30 s of loading.
    /// </summary>
    private IEnumerator WatchSwitchFeedback(int version, float started)
    {
        yield return null;
        while (version == mSwitchFeedbackVersion)
        {
            if (!IsSwitchLoading())
            {
                mSwitchWaiting = false;
                // Loading that ends in an error state or with a stored country error is converted
                // into a switch failure with a generic message.
                if (mState.Status == RadioPlaybackStatus.Error || !string.IsNullOrEmpty(CountrySelectionError))
                    FailSwitch(LanKit.GetLan("radio.playFailed", "电台暂时无法播放，请稍后重试。"));
                yield break;
            }
            if (SelectedSource == RadioSourceType.Exclusive && Time.realtimeSinceStartup - started >= SwitchWaitTimeoutSeconds)
            { FailSwitch(LanKit.GetLan("radio.timeout", "电台加载超时，请检查网络后重试。")); yield break; }
            yield return null;
        }
    }

    /// <summary>
    /// Cancels any list request, stops playback, shows the message as an Error state and raises
    /// RadioSwitchFailedEvent.
    /// </summary>
    private void FailSwitch(string message)
    {
        mSelectionVersion++; CountrySelectionLoading = false; Stop();
        var state = CloneStateWithStatus(RadioPlaybackStatus.Error); state.ErrorMessage = message; SetState(state);
        this.SendEvent(new RadioSwitchFailedEvent { Message = message });
    }

    private void StopSwitchFeedbackAudio()
    {
        // The version bump makes the sound's own completion callback and fade loop ignore
        // themselves.
        mSwitchSoundVersion++;
        var player = mSwitchFeedbackPlayer; mSwitchFeedbackPlayer = null;
        if (player != null && !player.IsRecycled) player.Stop();
    }

    /// <summary>新意图、暂停、设置和总静音会立即取消未完成等待和音效。</summary>
    private void CancelSwitchFeedback()
    {
        // Retires any pending switch watcher. The switch sound is stopped unless a source change
        // is in progress.
        mSwitchFeedbackVersion++; mSwitchWaiting = false;
        if (!mChangingRadioSource) StopSwitchFeedbackAudio();
        this.SendEvent<RadioSelectionChangedEvent>();
    }
    #endregion

    #region country_bgm_preload
    /// <summary>
    /// The single in-flight or finished preload; starting one with another id cancels it.
    /// </summary>
    private BgmPreload mBgmPreload;
    /// <summary>
    /// Produces the scope ids -1, -2 and so on, one per preload trace.
    /// </summary>
    private int mPreloadAttemptSerial;

    /// <summary>
    /// Shared between the preload coroutine and its consumers. Done is set last, so readers of Clip
    /// and Error poll Done first.
    /// </summary>
    private sealed class BgmPreload
    {
        public string Id;
        public UnityWebRequest Request;
        public AudioClip Clip;
        public bool Done;
        public bool Cancelled;
        public string Error;
        public float Started;
    }
    private void StartBgmPreload(string id)
    {
        // A request for the id already preloading is reused, even if it has finished.
        if (mBgmPreload != null && mBgmPreload.Id == id) return;
        CancelBgmPreload();
        var preload = new BgmPreload { Id = id, Started = Time.realtimeSinceStartup };
        mBgmPreload = preload;
        // Each preload traces under its own scope, tagged as a fallback-resource preload.
        AIRuntimeDriver.Instance.Run(PreloadCountryBgm(preload, GetCountryTrace().Scope(-(++mPreloadAttemptSerial),
            "fallbackResourceIds.preload", id, "resolved_by_resource_id")));
    }
    private void CancelBgmPreload()
    {
        var preload = mBgmPreload; mBgmPreload = null; if (preload == null) return;
        preload.Cancelled = true; preload.Request?.Abort(); preload.Request = null;
        DestroyClip(preload.Clip); preload.Clip = null;
    }
    /// <summary>
    /// Resolves the resource to a cached file or a manifest http address, downloads and decodes it
    /// with a 5 s budget, and validates the clip. It always ends with Done set, leaving either a
    /// loaded clip or an Error, unless it was cancelled.
    /// </summary>
    private IEnumerator PreloadCountryBgm(BgmPreload preload, RadioPlaybackTrace trace)
    {
        var audio = this.GetSystem<RemoteAudioSystem>();
        string url = null, extension = null;
        // The local cache is preferred; a manifest asset is used only when its address is http or
        // https.
        if (audio.TryGetCachedFile(preload.Id, out var localPath))
        {
            // Converted to an absolute file URI so UnityWebRequest can load the cached file.
            url = new Uri(Path.GetFullPath(localPath)).AbsoluteUri; extension = Path.GetExtension(localPath);
        }
        else if (audio.TryGetManifestAsset(preload.Id, out var asset) && IsHttpUrl(asset.Url))
        {
            url = asset.Url; extension = asset.FileExt;
        }
        trace.Source = RadioPlaybackTrace.FormatSource(url);
        // Unresolvable ids finish immediately as failed, before any request is made.
        if (url == null)
        {
            preload.Error = "resource_resolution_failed";
            preload.Done = true;
            trace.Write("bgm_preload_end", new { resourceId = RadioPlaybackTrace.FormatText(preload.Id), error = preload.Error });
            yield break;
        }
        // Chosen by extension: .ogg and .wav are matched case-insensitively, and anything else,
        // including no extension, is decoded as MPEG.
        var type = string.Equals(extension, ".ogg", StringComparison.OrdinalIgnoreCase) ? AudioType.OGGVORBIS :
                   string.Equals(extension, ".wav", StringComparison.OrdinalIgnoreCase) ? AudioType.WAV : AudioType.MPEG;
        using (var request = UnityWebRequestMultimedia.GetAudioClip(url, type))
        {
            // The request timeout and the manual 5 s check below share one budget measured from
            // preload start.
            preload.Request = request; request.timeout = 5;
            var operation = request.SendWebRequest();
            while (!operation.isDone && !preload.Cancelled)
            {
                if (Time.realtimeSinceStartup - preload.Started >= 5f)
                {
                    preload.Error = "bgm_load_timeout";
                    request.Abort();
                    break;
                }
                yield return null;
            }
            // Cancellation aborts the request, and all checks below skip the cancelled case, so a
            // cancelled preload neither keeps a clip nor records an error.
            if (preload.Cancelled) request.Abort();
            if (!preload.Cancelled && preload.Error == null && request.result == UnityWebRequest.Result.Success)
            {
                try { preload.Clip = DownloadHandlerAudioClip.GetContent(request); }
                catch (Exception e) { preload.Error = RadioPlaybackTrace.FormatText(e.ToString()); }
            }
            // A download that succeeded after the 5 s budget is discarded, matching the deadline
            // the loader enforces.
            if (!preload.Cancelled && Time.realtimeSinceStartup - preload.Started >= 5f)
            {
                preload.Error = "bgm_load_or_decode_deadline"; DestroyClip(preload.Clip); preload.Clip = null;
            }
            // A clip counts only when loaded with a positive length; anything else is destroyed
            // and recorded as a download or decode failure.
            if (!preload.Cancelled && (preload.Clip == null || preload.Clip.loadState != AudioDataLoadState.Loaded || preload.Clip.length <= 0f))
            {
                preload.Error = preload.Error ?? "bgm_download_or_decode_failed: " + RadioPlaybackTrace.FormatText(request.error);
                DestroyClip(preload.Clip); preload.Clip = null;
            }
            if (!preload.Cancelled && preload.Error != null)
                trace.Write("bgm_preload_failed", new
                {
                    resourceId = RadioPlaybackTrace.FormatText(preload.Id),
                    responseCode = request.responseCode,
                    elapsedMs = (Time.realtimeSinceStartup - preload.Started) * 1000f,
                    cancelled = preload.Cancelled,
                    clipState = preload.Clip == null ? "not_ready" : preload.Clip.loadState.ToString(),
                    error = preload.Error
                });
            // Request is cleared before Done is set, so CancelBgmPreload cannot abort a disposed
            // request after the using block.
            preload.Request = null; preload.Done = true;
        }
    }
    #endregion

    /// <summary>
    /// Runs one decoder process on a worker task and exposes its output as 48 kHz stereo float
    /// samples. State shared with the main and audio threads is guarded by mStateLock, and Dispose
    /// cancels the worker and detaches the buffer so readers get silence.
    /// </summary>
    private sealed class CountryRadioLiveStream : IDisposable
    {
        /// <summary>
        /// The worker task, or a completed task before Start; StopForApplicationExit awaits it.
        /// </summary>
        public Task Completion { get { lock (mStateLock) return mWorker; } }
        /// <summary>
        /// Read with Interlocked because ReadPcm updates it from the audio thread.
        /// </summary>
        public long ConsumedSamples { get { return Interlocked.Read(ref mConsumedSamples); } }
        /// <summary>
        /// Buffer capacity in seconds, 12 × 48000 × 2 = 1,152,000 floats.
        /// </summary>
        private const int MaxBufferedSeconds = 12;
        private readonly string mUrl;
        private readonly string mDecoderPath;
        private readonly bool mAutoReconnect;
        private readonly float mNetworkTimeoutSeconds;
        private readonly object mStateLock = new object();
        /// <summary>
        /// Decoder stderr lines, capped at 16,384 characters and appended to ErrorMessage.
        /// </summary>
        private readonly StringBuilder mDecoderErrors = new StringBuilder();
        private CancellationTokenSource mCancellation;
        private Task mWorker = Task.CompletedTask;
        private PcmRingBuffer mPcmBuffer;
        private string mErrorMessage = string.Empty;
        private bool mStarted;
        private bool mDisposed;
        private bool mFormatReady;
        private int mSampleRate;
        private int mChannels;
        private long mConsumedSamples;

        public CountryRadioLiveStream(string url, string decoderPath, bool autoReconnect, float networkTimeoutSeconds = 15f)
        {
            mUrl = url ?? string.Empty;
            mDecoderPath = decoderPath;
            mAutoReconnect = autoReconnect;
            mNetworkTimeoutSeconds = networkTimeoutSeconds;
        }

        public bool IsFormatReady { get { lock (mStateLock) return mFormatReady; } }
        public bool HasError { get { lock (mStateLock) return !string.IsNullOrEmpty(mErrorMessage); } }
        /// <summary>
        /// Adds the decoder's own error lines after the main message, when there are any.
        /// </summary>
        public string ErrorMessage { get { lock (mStateLock) return mErrorMessage + (mDecoderErrors.Length > 0 ? "\n" + mDecoderErrors : string.Empty); } }
        public int SampleRate { get { lock (mStateLock) return mSampleRate; } }
        public int Channels { get { lock (mStateLock) return mChannels; } }
        /// <summary>
        /// The buffer reference is copied under the state lock and counted outside it; the ring
        /// buffer has its own lock.
        /// </summary>
        public int BufferedSampleCount { get { PcmRingBuffer buffer; lock (mStateLock) buffer = mPcmBuffer; return buffer?.Count ?? 0; } }

        /// <summary>
        /// Starts at most once, and never after Dispose.
        /// </summary>
        public void Start()
        {
            CancellationToken cancellationToken;
            lock (mStateLock)
            {
                if (mStarted || mDisposed) return;
                mStarted = true;
                mCancellation = new CancellationTokenSource();
                cancellationToken = mCancellation.Token;
                // Task.Run gets the same token, so cancelling before the task starts prevents it
                // from running at all.
                mWorker = Task.Run(() => RunAsync(cancellationToken), cancellationToken);
            }
        }

        /// <summary>
        /// Called by Unity's audio thread. Only real samples count as consumed, and any shortfall
        /// is zero-filled: a 4096 request with 1000 available gives 1000 samples followed by 3096
        /// zeros.
        /// </summary>
        public void ReadPcm(float[] data)
        {
            if (data == null || data.Length == 0) return;
            PcmRingBuffer buffer;
            lock (mStateLock) buffer = mPcmBuffer;
            var read = buffer?.Read(data, 0, data.Length) ?? 0;
            Interlocked.Add(ref mConsumedSamples, read);
            if (read < data.Length) Array.Clear(data, read, data.Length - read);
        }

        /// <summary>
        /// Idempotent. The buffer is detached under the lock, so ReadPcm returns silence at once,
        /// and cancellation runs outside the lock.
        /// </summary>
        public void Dispose()
        {
            CancellationTokenSource cancellation;
            lock (mStateLock)
            {
                if (mDisposed) return;
                mDisposed = true;
                cancellation = mCancellation;
                mPcmBuffer = null;
            }
            try { cancellation?.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        private async Task RunAsync(CancellationToken cancellationToken)
        {
            await RunLiveDecoderAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Validates the decoder and the address, launches ffmpeg with float PCM on stdout, and
        /// copies whole samples into the ring buffer while throttling when it is nearly full. Any
        /// exception ends the worker and becomes the stream's error unless cancellation caused it.
        /// </summary>
        private async Task RunLiveDecoderAsync(CancellationToken cancellationToken)
        {
            try
            {
                if (!File.Exists(mDecoderPath))
                    throw new FileNotFoundException("电台直播解码器缺失，请检查随包部署的 ffmpeg.exe。", mDecoderPath);
                // The address is re-validated here because the worker builds a command line from
                // it.
                if (!Uri.TryCreate(mUrl, UriKind.Absolute, out var streamUri) ||
                    (streamUri.Scheme != Uri.UriSchemeHttp && streamUri.Scheme != Uri.UriSchemeHttps))
                    throw new InvalidDataException("电台地址必须为 HTTP 或 HTTPS。");
                cancellationToken.ThrowIfCancellationRequested();
                // rw_timeout is in microseconds, so 5 s becomes 5,000,000. Output is forced to 2
                // channels at 48000 Hz as raw little-endian floats on stdout, and a double quote
                // in the address becomes %22 so it cannot break the quoted argument.
                var arguments = "-hide_banner -loglevel error -nostdin -rw_timeout " +
                    ((long)(mNetworkTimeoutSeconds * 1000000f)).ToString(CultureInfo.InvariantCulture) + " " +
                    (mAutoReconnect ? "-reconnect 1 -reconnect_streamed 1 -reconnect_delay_max 3 " : string.Empty) +
                    "-i \"" + streamUri.AbsoluteUri.Replace("\"", "%22") + "\" -vn -sn -dn -ac 2 -ar 48000 -f f32le pipe:1";
                using (var process = new WindowsManagedProcess())
                {
                    process.Start(new ProcessStartInfo
                    {
                        FileName = mDecoderPath,
                        Arguments = arguments,
                        WorkingDirectory = Path.GetDirectoryName(mDecoderPath),
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    }, true, null, null);
                    // Sized for 12 seconds at the fixed output format: 12 × 48000 × 2 = 1,152,000
                    // floats.
                    var pcm = new PcmRingBuffer(MaxBufferedSeconds * 48000 * 2);
                    lock (mStateLock)
                    {
                        // A Dispose that landed during process start stops the worker before the
                        // buffer is published.
                        if (mDisposed) return;
                        mSampleRate = 48000;
                        mChannels = 2;
                        mPcmBuffer = pcm;
                    }
                    var readBuffer = new byte[8 * 1024];
                    // Holds up to 3 bytes carried over from the last read plus one full read.
                    var bytes = new byte[8 * 1024 + 4];
                    var errorBytes = new byte[4096];
                    var errorChars = new char[Encoding.UTF8.GetMaxCharCount(errorBytes.Length)];
                    var errorDecoder = Encoding.UTF8.GetDecoder();
                    var errorLine = new StringBuilder();
                    // 2049 floats hold 8196 bytes, enough for the largest whole-sample block of
                    // 8192 bytes.
                    var samples = new float[2049];
                    var pending = 0;
                    while (true)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        DrainDecoderErrors(process, errorBytes, errorChars, errorDecoder, errorLine);
                        // Back-pressure: reading pauses above (12 − 1) × 48000 × 2 = 1,056,000
                        // buffered floats less one block, so the ring buffer never overwrites
                        // unplayed audio.
                        if (pcm.Count + samples.Length > (MaxBufferedSeconds - 1) * 48000 * 2)
                        {
                            await Task.Delay(20, cancellationToken).ConfigureAwait(false);
                            continue;
                        }
                        // A negative result means stdout closed, which ends the stream as an
                        // error; zero means no data yet.
                        var read = process.ReadOutput(readBuffer);
                        if (read < 0)
                        {
                            DrainDecoderErrors(process, errorBytes, errorChars, errorDecoder, errorLine);
                            AppendDecoderError(errorLine);
                            throw new IOException("ffmpeg_stdout_closed");
                        }
                        if (read == 0) { await Task.Delay(10, cancellationToken).ConfigureAwait(false); continue; }
                        System.Buffer.BlockCopy(readBuffer, 0, bytes, pending, read);
                        var total = pending + read;
                        // Only whole 4-byte floats are converted. With 3 pending bytes and 8192
                        // read, total is 8195, 8192 bytes are converted and 3 carry over to the
                        // front of the buffer.
                        var complete = total - total % 4;
                        System.Buffer.BlockCopy(bytes, 0, samples, 0, complete);
                        pcm.Write(samples, 0, complete / 4);
                        // Format readiness is announced only after the first whole sample arrives,
                        // which ends LoadLiveStream's first phase.
                        if (complete > 0) lock (mStateLock) mFormatReady = true;
                        pending = total - complete;
                        if (pending > 0) System.Buffer.BlockCopy(bytes, complete, bytes, 0, pending);
                    }
                }
            }
            catch (Exception exception)
            {
                // Exceptions caused by Dispose's cancellation are not recorded as errors.
                if (!cancellationToken.IsCancellationRequested) SetError(RadioPlaybackTrace.FormatText(exception.ToString()));
            }
        }

        /// <summary>
        /// Reads at most 4 chunks per call, so a noisy stderr cannot starve stdout. Complete lines
        /// go to AppendDecoderError, and a partial line is kept up to 8192 characters.
        /// </summary>
        private void DrainDecoderErrors(WindowsManagedProcess process, byte[] bytes, char[] chars,
            Decoder decoder, StringBuilder line)
        {
            for (int i = 0; i < 4; i++)
            {
                var count = process.ReadError(bytes); if (count <= 0) return;
                var chars2 = decoder.GetChars(bytes, 0, count, chars, 0, flush: false);
                for (int j = 0; j < chars2; j++) if (chars[j] == '\n') AppendDecoderError(line);
                else if (line.Length < 8192) line.Append(chars[j]);
            }
        }

        /// <summary>
        /// Each line is formatted and appended until the collected text reaches 16,384 characters;
        /// later lines are dropped.
        /// </summary>
        private void AppendDecoderError(StringBuilder line)
        {
            if (line.Length == 0) return;
            var text = RadioPlaybackTrace.FormatText(line.ToString());
            lock (mStateLock) if (mDecoderErrors.Length < 16384) mDecoderErrors.AppendLine(text);
            line.Clear();
        }

        /// <summary>
        /// The first error wins, and errors after Dispose are ignored; blank text becomes a generic
        /// message.
        /// </summary>
        private void SetError(string error)
        {
            lock (mStateLock)
            {
                if (!mDisposed && string.IsNullOrEmpty(mErrorMessage))
                    mErrorMessage = string.IsNullOrWhiteSpace(error) ? "未知网络或解码错误。" : error.Trim();
            }
        }
    }

    /// <summary>
    /// Fixed-size float FIFO shared by the decoder worker and the audio thread, with every access
    /// under one lock.
    /// </summary>
    private sealed class PcmRingBuffer
    {
        public int Count { get { lock (mLock) return mCount; } }
        private readonly float[] mBuffer;
        private readonly object mLock = new object();
        private int mReadPosition;
        private int mWritePosition;
        private int mCount;

        /// <summary>
        /// Capacity is at least 1, so the modulo arithmetic never divides by zero.
        /// </summary>
        public PcmRingBuffer(int capacity) { mBuffer = new float[Math.Max(1, capacity)]; }

        /// <summary>
        /// Appends samples, dropping the oldest unread ones when space runs out, so the writer
        /// never blocks.
        /// </summary>
        public void Write(float[] source, int offset, int count)
        {
            if (source == null || count <= 0)
                return;
            lock (mLock)
            {
                // A block at least as large as the buffer keeps only its newest part: capacity 10
                // and count 25 gives offset + 15, count 10, and an emptied buffer.
                if (count >= mBuffer.Length)
                {
                    offset += count - mBuffer.Length;
                    count = mBuffer.Length;
                    mReadPosition = 0;
                    mWritePosition = 0;
                    mCount = 0;
                }
                // Example: capacity 10, 9 stored, 3 incoming gives overwrite 2; the read position
                // skips the 2 oldest and the count ends at 10.
                var overwrite = mCount + count - mBuffer.Length;
                if (overwrite > 0)
                {
                    mReadPosition = (mReadPosition + overwrite) % mBuffer.Length;
                    mCount -= overwrite;
                }
                // Copies up to the end of the array, then wraps to index 0: with capacity 10,
                // write position 8 and 5 samples, 2 go at the end and 3 at the front.
                var tail = Math.Min(count, mBuffer.Length - mWritePosition);
                Array.Copy(source, offset, mBuffer, mWritePosition, tail);
                var head = count - tail;
                if (head > 0) Array.Copy(source, offset + tail, mBuffer, 0, head);
                mWritePosition = (mWritePosition + count) % mBuffer.Length;
                mCount += count;
            }
        }

        /// <summary>
        /// Returns up to count samples in FIFO order and how many were copied; an empty buffer
        /// returns 0, and ReadPcm then pads with silence.
        /// </summary>
        public int Read(float[] destination, int offset, int count)
        {
            if (destination == null || count <= 0)
                return 0;
            lock (mLock)
            {
                var read = Math.Min(count, mCount);
                var tail = Math.Min(read, mBuffer.Length - mReadPosition);
                Array.Copy(mBuffer, mReadPosition, destination, offset, tail);
                var head = read - tail;
                if (head > 0) Array.Copy(mBuffer, 0, destination, offset + tail, head);
                mReadPosition = (mReadPosition + read) % mBuffer.Length;
                mCount -= read;
                return read;
            }
        }
    }
}
