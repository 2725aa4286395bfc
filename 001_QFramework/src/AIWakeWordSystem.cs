/*
 * Runs wake-word listening as a QFramework system. When work has been requested, the setting is
 * on, the account is authenticated, text chat is enabled and voice input is available, it opens a
 * shared microphone audio bus and reuses or rebuilds a SherpaOnnx engine keyed by a config
 * signature. It then polls frames in a coroutine hosted by AIRuntimeDriver. On a detection it
 * announces the keyword and prepares the chat. It streams the command audio, including buffered
 * pre-roll, from the same bus into AIChatSystem's external voice input, then cools down and
 * listens again. mListenVersion is bumped by every start, stop and pause, so an older listening
 * coroutine exits at its next loop check. Setting, session, token and voice events start, pause or
 * stop the work, and hard failures can switch the setting back off.
 */
using System;
using System.Collections;
using Miss;
using QFramework;
using QFramework.Example;
using UnityEngine;

/// <summary>
/// Keeps one engine and at most one audio bus at a time. Every path that changes state goes through
/// SetState, which raises AIWakeWordStateChangedEvent.
/// </summary>
public class AIWakeWordSystem : AbstractSystem
{
    public AIWakeWordSystem()
    {
    }

    private AIBackendConfigModel mConfigModel;
    private SettingModel mSettingModel;
    private AccountSessionModel mSessionModel;
    private IWakeWordEngine mEngine;
    /// <summary>
    /// The config signature the current engine was initialized with. Empty means there is no engine
    /// that can be reused.
    /// </summary>
    private string mEngineSignature = string.Empty;
    private string mLastStateReason = string.Empty;
    /// <summary>
    /// Owned by this system and rebuilt on every TryStartListening. It is disposed by StopListening
    /// and DisposeRuntime, but only abandoned (not disposed) when voice input takes over.
    /// </summary>
    private AIMicrophoneAudioBus mSharedAudioBus;
    private IUnRegister mWakeWordSettingChangedUnregister;
    private IUnRegister mSessionChangedUnregister;
    private IUnRegister mTokenExpiredUnregister;
    private IUnRegister mLocalVoiceReadyUnregister;
    private IUnRegister mVoiceInputStateUnregister;
    private AIWakeWordState mState;
    /// <summary>
    /// Set only by StartWork and ResumeAfterRealtimeCall and cleared only by StopWork. CanListen
    /// refuses everything while it is false.
    /// </summary>
    private bool mWorkRequested;
    /// <summary>
    /// Marks that listening was paused because voice recording started. Only then does an Idle
    /// voice state resume listening.
    /// </summary>
    private bool mPausedForVoiceInput;
    /// <summary>
    /// Generation counter for CoListen. Incrementing it makes any running listen loop fail its
    /// version check and end.
    /// </summary>
    private int mListenVersion;
    /// <summary>
    /// Earliest unscaled time for the next audio level debug pass. It is pushed forward 2 seconds
    /// after each pass.
    /// </summary>
    private float mNextAudioDebugLogTime;
    /// <summary>
    /// Deadline for the no-audio-frame debug check. It is pushed forward 3 seconds whenever a frame
    /// arrives.
    /// </summary>
    private float mNextNoAudioFrameWarningTime;

    protected override void OnInit()
    {
        // The models are fetched before the subscriptions below. If SettingModel is missing, the
        // null-conditional leaves the setting subscription null and OnDeinit skips it.
        mConfigModel = this.GetModel<AIBackendConfigModel>();
        mSettingModel = this.GetModel<SettingModel>();
        mSessionModel = this.GetModel<AccountSessionModel>();

        mWakeWordSettingChangedUnregister = mSettingModel?.EnableVoiceWakeWord.Register(OnWakeWordSettingChanged);
        mSessionChangedUnregister = this.GetArchitecture().RegisterEvent<AccountSessionChangedEvent>(OnAccountSessionChanged);
        mTokenExpiredUnregister = this.GetArchitecture().RegisterEvent<AccountTokenExpiredEvent>(OnAccountTokenExpired);
        mLocalVoiceReadyUnregister = this.GetArchitecture().RegisterEvent<AILocalVoiceReadyStateChangedEvent>(OnLocalVoiceReadyStateChanged);
        mVoiceInputStateUnregister = this.GetArchitecture().RegisterEvent<AIVoiceInputStateChangedEvent>(OnVoiceInputStateChanged);

        // Ensures the coroutine host exists, because TryStartListening and CoHandleWakeDetected
        // run their coroutines on AIRuntimeDriver.Instance.
        AIRuntimeDriver.CreateIfNeeded();
    }

    protected override void OnDeinit()
    {
        // Stops first, so the state ends Disabled and the engine and bus are released while the
        // handlers are still registered.
        StopWork("system_deinit");

        mWakeWordSettingChangedUnregister?.UnRegister();
        mSessionChangedUnregister?.UnRegister();
        mTokenExpiredUnregister?.UnRegister();
        mLocalVoiceReadyUnregister?.UnRegister();
        mVoiceInputStateUnregister?.UnRegister();

        mWakeWordSettingChangedUnregister = null;
        mSessionChangedUnregister = null;
        mTokenExpiredUnregister = null;
        mLocalVoiceReadyUnregister = null;
        mVoiceInputStateUnregister = null;
    }

    public void StartWork()
    {
        mWorkRequested = true;
        // Passing true, true means a hard failure turns the setting off and also reports a failed
        // toggle request.
        TryStartListening("start_work", true, true);
    }

    public void ResumeAfterRealtimeCall()
    {
        // Returns without touching the state when blocked or not authenticated. The later call
        // passes false, false, so a failure here never reverts the setting or emits a toggle
        // result.
        if (LegacyVoiceHandoff.Blocked || mSessionModel == null ||
            !mSessionModel.IsLoggedIn || !mSessionModel.HasAccessToken)
        {
            return;
        }

        mWorkRequested = true;
        TryStartListening("realtime_call_ended", false, false);
    }

    public void StopWork(string reason = "stop_work")
    {
        // Clearing both flags blocks a later Idle voice event and a local-voice-ready event from
        // restarting listening.
        mWorkRequested = false;
        mPausedForVoiceInput = false;
        StopListening();
        // Disposing the engine means the next start always builds and initializes a new one.
        DisposeRuntime();
        SetState(AIWakeWordState.Disabled, reason);
    }

    private void OnWakeWordSettingChanged(bool enabled)
    {
        // Disabling tears down the engine as well, not just the bus, unlike a pause.
        if (!enabled)
        {
            StopListening();
            DisposeRuntime();
            SetState(AIWakeWordState.Disabled, "setting_disabled");
            return;
        }

        if (mWorkRequested)
        {
            TryStartListening("setting_enabled", true, true);
            return;
        }

        // "work_not_requested" is not a revert reason, so this call neither changes the setting
        // nor sends an event.
        HandleEnableAttemptFailed("work_not_requested", true, true);
    }

    private void TryStartListening(string reason, bool syncSettingOnFailure = false, bool emitToggleRequestResult = false)
    {
        // A blocked handoff exits silently, with no state change and no failure handling.
        if (LegacyVoiceHandoff.Blocked)
        {
            return;
        }

        // The first failing CanListen check supplies the reason. Soft reasons such as
        // "not_authenticated" leave the setting on.
        if (!CanListen(out var blockedReason))
        {
            SetState(AIWakeWordState.Disabled, blockedReason);
            HandleEnableAttemptFailed(blockedReason, syncSettingOnFailure, emitToggleRequestResult);
            return;
        }

        var config = mConfigModel.WakeWord;
        var microphone = this.GetSystem<AIChatSystem>().GetMicrophoneSnapshot();
        if (!microphone.HasAvailableDevices)
        {
            SetState(AIWakeWordState.Disabled, "microphone_unavailable");
            HandleEnableAttemptFailed("microphone_unavailable", syncSettingOnFailure, emitToggleRequestResult);
            return;
        }

        // Releases any bus from a previous run before engine setup, so an engine failure below
        // leaves no bus open.
        DisposeSharedAudioBus();

        var requestedSignature = BuildEngineSignature(config);
        // Reuses the engine only when the signature is unchanged. Otherwise the engine is
        // recreated and initialized.
        if (!EnsureWakeWordEngineInitialized(config, requestedSignature))
        {
            // LastError is read before DisposeRuntime clears mEngine. A null engine (unsupported
            // provider) logs the fixed fallback text.
            LogUtilits.LogError("[AI WakeWord] 唤醒引擎不可用，原因: " + (mEngine?.LastError ?? "engine_create_failed"));
            DisposeRuntime();
            SetState(AIWakeWordState.Disabled, "engine_unavailable");
            HandleEnableAttemptFailed("engine_unavailable", syncSettingOnFailure, emitToggleRequestResult);
            return;
        }

        mSharedAudioBus = new AIMicrophoneAudioBus(
            microphone.ActiveDeviceName,
            config.SampleRate,
            config.AudioFrameMilliseconds,
            config.SharedAudioBufferSeconds,
            config.EnableSherpaDebugLog);
        if (!mSharedAudioBus.Start())
        {
            DisposeRuntime();
            SetState(AIWakeWordState.Disabled, "audio_capture_failed");
            HandleEnableAttemptFailed("audio_capture_failed", syncSettingOnFailure, emitToggleRequestResult);
            return;
        }

        // The state becomes Listening before the coroutine starts, because CoListen's loop only
        // runs while the state is Listening.
        SetState(AIWakeWordState.Listening, reason);

        if (emitToggleRequestResult)
        {
            SendToggleRequestResult(true, true, reason);
        }

        // Debug audio levels are first checked 2 seconds out, and the no-frame check 3 seconds
        // out.
        mNextAudioDebugLogTime = Time.unscaledTime + 2f;
        mNextNoAudioFrameWarningTime = Time.unscaledTime + 3f;
        // The pre-increment gives this loop a new version and invalidates any older CoListen.
        AIRuntimeDriver.Instance.Run(CoListen(++mListenVersion));
    }

    /// <summary>
    /// Builds a string of every config field that affects the engine. Any difference forces a
    /// rebuild. Null strings become empty and a null config gives "null". For example, Keyword "k"
    /// with aliases ["a","b"] yields "...|kw=k|aliases=a|b|...".
    /// </summary>
    private static string BuildEngineSignature(AIWakeWordConfig config)
    {
        if (config == null)
        {
            return "null";
        }

        var aliases = config.KeywordAliases == null ? string.Empty : string.Join("|", config.KeywordAliases);
        return (config.Provider.ToString() ?? string.Empty)
            + "|kw=" + (config.Keyword ?? string.Empty)
            + "|aliases=" + aliases
            + "|modelDir=" + (config.ModelDirectory ?? string.Empty)
            + "|useProtected=" + config.UseProtectedKeywordsFile.ToString()
            + "|keywords=" + (config.KeywordsFileName ?? string.Empty)
            + "|protectedKeywords=" + (config.ProtectedKeywordsFileName ?? string.Empty)
            + "|protectedSig=" + (config.ProtectedKeywordsSignatureFileName ?? string.Empty)
            + "|tokens=" + (config.TokensFileName ?? string.Empty)
            + "|encoder=" + (config.EncoderFileName ?? string.Empty)
            + "|decoder=" + (config.DecoderFileName ?? string.Empty)
            + "|joiner=" + (config.JoinerFileName ?? string.Empty)
            + "|sr=" + config.SampleRate.ToString()
            + "|frameMs=" + config.AudioFrameMilliseconds.ToString()
            + "|featureDim=" + config.FeatureDim.ToString()
            + "|threads=" + config.NumThreads.ToString()
            + "|maxPaths=" + config.MaxActivePaths.ToString()
            + "|kwScore=" + config.KeywordsScore.ToString()
            + "|kwThreshold=" + config.KeywordsThreshold.ToString()
            + "|trailingBlanks=" + config.NumTrailingBlanks.ToString()
            + "|providerName=" + (config.ProviderName ?? string.Empty)
            + "|sherpaDebug=" + config.EnableSherpaDebugLog.ToString();
    }

    private bool EnsureWakeWordEngineInitialized(AIWakeWordConfig config, string signature)
    {
        // Ordinal comparison. An engine that is not ready is rebuilt even when its signature
        // matches.
        if (mEngine != null && mEngine.IsReady && string.Equals(mEngineSignature, signature, StringComparison.Ordinal))
        {
            return true;
        }

        mEngine?.Dispose();
        mEngine = null;
        // The signature is cleared before creating, so a failed Initialize leaves it empty and the
        // next attempt retries from scratch.
        mEngineSignature = string.Empty;

        mEngine = CreateEngine(config);
        if (mEngine == null)
        {
            return false;
        }

        // On failure mEngine is left set so the caller can read LastError. The caller then
        // disposes it.
        if (!mEngine.Initialize(config))
        {
            return false;
        }

        mEngineSignature = signature ?? string.Empty;
        return true;
    }

    private void DisposeSharedAudioBus()
    {
        mSharedAudioBus?.Dispose();
        mSharedAudioBus = null;
    }

    private void HandleEnableAttemptFailed(string reason, bool syncSettingOnFailure, bool emitToggleRequestResult)
    {
        // Reverts only when the caller asked for it and the reason is a hard failure. For example,
        // "audio_capture_failed" with true, true sets the setting to false and sends a toggle
        // result with reason "microphone_unavailable". "engine_unavailable" reports
        // "local_voice_unavailable" instead.
        var shouldRevertSetting = syncSettingOnFailure && ShouldRevertWakeWordSettingOnFailure(reason);
        if (shouldRevertSetting)
        {
            // Writing the setting value can run OnWakeWordSettingChanged(false) through the OnInit
            // registration when the value actually changes.
            ApplyWakeWordSetting(false);
        }

        if (emitToggleRequestResult && shouldRevertSetting)
        {
            SendToggleRequestResult(true, false, IsMicrophoneFailure(reason) ? "microphone_unavailable" : "local_voice_unavailable");
        }
    }

    private static bool ShouldRevertWakeWordSettingOnFailure(string reason)
    {
        return reason == "microphone_unavailable"
            || reason == "audio_capture_failed"
            || reason == "engine_unavailable"
            || reason == "unsupported_platform";
    }

    private static bool IsMicrophoneFailure(string reason)
    {
        return reason == "microphone_unavailable"
            || reason == "audio_capture_failed";
    }

    /// <summary>
    /// Does nothing when there is no SettingModel.
    /// </summary>
    private void ApplyWakeWordSetting(bool enabled)
    {
        if (mSettingModel == null)
        {
            return;
        }

        mSettingModel.EnableVoiceWakeWord.Value = enabled;
    }

    private void SendToggleRequestResult(bool requestedEnabled, bool success, string reason)
    {
        // Reports the outcome of an enable request. Both callers pass RequestedEnabled as true.
        this.SendEvent(new AIWakeWordToggleRequestResultEvent
        {
            RequestedEnabled = requestedEnabled,
            Success = success,
            Reason = reason
        });
    }

    private IEnumerator CoListen(int version)
    {
        // The config is read once, so config changes take effect on the next listen start. A poll
        // interval of 0 or less is floored to 0.02 seconds.
        var config = mConfigModel.WakeWord;
        var wait = new WaitForSecondsRealtime(Mathf.Max(0.02f, config.AudioPollIntervalSeconds));
        // The loop ends on a version bump, on leaving the Listening state, or on driver shutdown.
        while (version == mListenVersion && mState == AIWakeWordState.Listening && !AIRuntimeDriver.IsShuttingDown)
        {
            // CanListen is rechecked every tick. Losing any condition pauses listening but keeps
            // the engine for reuse.
            if (!CanListen(out var reason))
            {
                PauseListening(reason);
                yield break;
            }

            if (TryReadWakeFrame(out var samples))
            {
                mNextNoAudioFrameWarningTime = Time.unscaledTime + 3f;
                LogAudioDebugIfNeeded(config, samples);

                // On a hit, the wake handling runs as a separate coroutine and this loop ends.
                // CoHandleWakeDetected bumps the version itself.
                if (mEngine != null && mEngine.Process(samples, config.SampleRate, out var keyword))
                {
                    AIRuntimeDriver.Instance.Run(CoHandleWakeDetected(keyword));
                    yield break;
                }
            }
            else
            {
                LogNoAudioFrameIfNeeded(config);
            }

            yield return wait;
        }
    }

    /// <summary>
    /// When debug logging is on, the deadline advances by 3 seconds only once it has passed. Each
    /// frame read resets it.
    /// </summary>
    private void LogNoAudioFrameIfNeeded(AIWakeWordConfig config)
    {
        if (config == null || !config.EnableSherpaDebugLog || Time.unscaledTime < mNextNoAudioFrameWarningTime)
        {
            return;
        }

        mNextNoAudioFrameWarningTime = Time.unscaledTime + 3f;
    }

    private bool TryReadWakeFrame(out float[] samples)
    {
        samples = null;
        // Without a bus this returns false and samples stays null.
        return mSharedAudioBus != null && mSharedAudioBus.TryReadFrame(out samples);
    }

    /// <summary>
    /// Computes the peak and RMS of a frame at most once every 2 seconds, and only when Sherpa
    /// debug logging is enabled.
    /// </summary>
    private void LogAudioDebugIfNeeded(AIWakeWordConfig config, float[] samples)
    {
        if (config == null || !config.EnableSherpaDebugLog || samples == null || samples.Length == 0)
        {
            return;
        }

        if (Time.unscaledTime < mNextAudioDebugLogTime)
        {
            return;
        }

        var squareSum = 0f;
        var peak = 0f;
        for (var i = 0; i < samples.Length; i++)
        {
            var abs = Mathf.Abs(samples[i]);
            peak = Mathf.Max(peak, abs);
            squareSum += samples[i] * samples[i];
        }

        var rms = Mathf.Sqrt(squareSum / samples.Length);
        mNextAudioDebugLogTime = Time.unscaledTime + 2f;
    }

    /// <summary>
    /// Runs the wake sequence in this order: announce, stop detection, recheck, stop speech, open
    /// the panel, connect, greet, wait for readiness, capture, cool down, restart.
    /// </summary>
    private IEnumerator CoHandleWakeDetected(string keyword)
    {
        var config = mConfigModel.WakeWord;
        SetState(AIWakeWordState.WakeDetected, "wake_detected");

        this.SendEvent(new AIWakeWordDetectedEvent
        {
            Keyword = string.IsNullOrEmpty(keyword) ? config.Keyword : keyword,
            Time = Time.unscaledTime
        });

        // Detection stops but the bus keeps running, so audio spoken after the wake word stays
        // buffered for pre-roll and capture.
        StopWakeDetectionKeepAudioBus();

        if (!CanListen(out var blockedReason))
        {
            StopListening();
            SetState(AIWakeWordState.Disabled, blockedReason);
            yield break;
        }

        // Optionally stops voice output through AIVoiceSystem.
        if (config.InterruptTtsOnWake)
        {
            this.GetSystem<AIVoiceSystem>().ForceStopAllVoiceOutput();
        }

        if (config.OpenChatPanelOnWake)
        {
            OpenChatPanel();
        }

        var chatSystem = this.GetSystem<AIChatSystem>();
        if (!chatSystem.IsTextChatConnected)
        {
            chatSystem.ConnectTextChat();
        }

        if (config.PlayGreetingBeforeRecording)
        {
            // When capturing during the greeting, the greeting runs in parallel. Otherwise this
            // coroutine waits for it to finish.
            if (config.CaptureCommandDuringGreeting)
            {
                AIRuntimeDriver.Instance.Run(CoPlayGreetingBeforeRecording(config));
            }
            else
            {
                yield return CoPlayGreetingBeforeRecording(config);
            }
        }

        // True only when the greeting was awaited. The audio buffered during the greeting is then
        // dropped before capture.
        var shouldDiscardPendingAudioBeforeCommandCapture = ShouldDiscardPendingAudioBeforeCommandCapture(config);
        // Both waits use TextChatConnectWaitSeconds. A timeout is not an error here, because
        // CanCaptureCommand decides next.
        yield return CoEnsureTextChatConnected(chatSystem, config.TextChatConnectWaitSeconds);
        yield return CoEnsureVoiceInputReady(chatSystem, config.TextChatConnectWaitSeconds);

        if (!CanCaptureCommand(out blockedReason))
        {
            StopListening();
            SetState(AIWakeWordState.Disabled, blockedReason);
            if (mWorkRequested)
            {
                // A blocked capture still resumes listening when work is requested, with the
                // default no-revert, no-event flags.
                TryStartListening("shared_audio_stream_blocked_resume");
            }
            yield break;
        }

        if (shouldDiscardPendingAudioBeforeCommandCapture)
        {
            mSharedAudioBus?.DiscardPendingAudioBeforeCommandCapture();
        }

        SetState(AIWakeWordState.CapturingCommand, "capture_command_shared_audio");
        var streamResult = new WakeCommandStreamResult();
        yield return CoCaptureCommandFromSharedAudio(config, chatSystem, streamResult);

        // The bus is disposed only after command capture ends. The cooldown then keeps detection
        // off for max(0, CooldownSeconds).
        StopListening();
        SetState(AIWakeWordState.Cooldown, "cooldown");
        yield return new WaitForSecondsRealtime(Mathf.Max(0f, config.CooldownSeconds));

        if (mWorkRequested)
        {
            TryStartListening("resume_after_wake");
        }
    }

    /// <summary>
    /// Public static so other code can ask the same question. It returns false for a null config.
    /// </summary>
    public static bool ShouldDiscardPendingAudioBeforeCommandCapture(AIWakeWordConfig config)
    {
        return config != null && config.PlayGreetingBeforeRecording && !config.CaptureCommandDuringGreeting;
    }

    private IEnumerator CoCaptureCommandFromSharedAudio(AIWakeWordConfig config, AIChatSystem chatSystem, WakeCommandStreamResult result)
    {
        // Iterators cannot take out parameters, so the outcome is written into the passed-in
        // result object.
        if (chatSystem == null || result == null)
        {
            yield break;
        }

        // If external voice input cannot begin, nothing is captured and no Cancel or End call is
        // made.
        if (!chatSystem.BeginExternalVoiceInput(config.SampleRate, 1, "wake_word_shared_audio"))
        {
            yield break;
        }

        result.Started = true;
        // Pulls up to WakeCommandPreRollSeconds of already buffered audio, so a command spoken
        // right after the wake word is not lost.
        var preRollSamples = mSharedAudioBus != null
            ? mSharedAudioBus.GetBufferedSamples(config.WakeCommandPreRollSeconds)
            : Array.Empty<float>();
        if (preRollSamples.Length > 0)
        {
            // Skips the start of the pre-roll. For example, with a 16000 Hz sample rate and a 0.3
            // second trim, ceil(4800) = 4800 samples are skipped, so 1 second of pre-roll (16000
            // samples) sends 11200. A trim longer than the buffer clamps to its length and sends
            // nothing.
            var preRollTrimStart = Mathf.Clamp(
                Mathf.CeilToInt(Mathf.Max(0f, config.WakeCommandPreRollTrimSeconds) * config.SampleRate),
                0,
                preRollSamples.Length);
            var preRollCommandLength = Mathf.Max(0, preRollSamples.Length - preRollTrimStart);
            if (preRollCommandLength > 0)
            {
                var preRollCommandSamples = new float[preRollCommandLength];
                Array.Copy(preRollSamples, preRollTrimStart, preRollCommandSamples, 0, preRollCommandLength);
                if (!TryAppendWakeCommandSamples(chatSystem, config, result, preRollCommandSamples))
                {
                    yield break;
                }
            }
        }

        var startTime = Time.unscaledTime;
        // The maximum capture duration comes from AIChatSystem and is never less than 1 second.
        var maxEndTime = startTime + Mathf.Max(1, chatSystem.GetVoiceInputMaxDurationSeconds());
        var lastVoiceTime = Time.unscaledTime;
        var nextVadDebugLogTime = Time.unscaledTime + 0.5f;
        var hasDetectedVoice = false;
        var wait = new WaitForSecondsRealtime(Mathf.Max(0.02f, config.AudioPollIntervalSeconds));

        // Ends on reaching the time limit, on the bus stopping or vanishing, or on shutdown.
        // Silence rules below can end it earlier.
        while (mSharedAudioBus != null && mSharedAudioBus.IsRunning && Time.unscaledTime < maxEndTime && !AIRuntimeDriver.IsShuttingDown)
        {
            if (mSharedAudioBus.TryReadFrame(out var samples))
            {
                // An append failure has already cancelled the voice input, so the coroutine stops
                // without calling End.
                if (!TryAppendWakeCommandSamples(chatSystem, config, result, samples))
                {
                    yield break;
                }

                // With auto-send off, only the time limit or losing the bus ends capture.
                if (config.EnableSilenceAutoSend)
                {
                    CalculateAudioLevel(samples, out var rms, out var peak);
                    var isVoiceFrame = IsCommandVoice(config, rms, peak);
                    var elapsed = Time.unscaledTime - startTime;

                    if (isVoiceFrame)
                    {
                        hasDetectedVoice = true;
                        lastVoiceTime = Time.unscaledTime;
                    }
                    else
                    {
                        // Sends after speech followed by enough silence. The record must be at
                        // least MinCommandRecordSeconds old and the silence at least max(0.2,
                        // SilenceAutoSendSeconds).
                        if (hasDetectedVoice &&
                            elapsed >= Mathf.Max(0f, config.MinCommandRecordSeconds) &&
                            Time.unscaledTime - lastVoiceTime >= Mathf.Max(0.2f, config.SilenceAutoSendSeconds))
                        {
                            result.Ended = chatSystem.EndExternalVoiceInput();
                            yield break;
                        }

                        // With no speech detected at all, input is still ended (not cancelled)
                        // after max(1, NoVoiceFallbackSendSeconds).
                        if (!hasDetectedVoice && elapsed >= Mathf.Max(1f, config.NoVoiceFallbackSendSeconds))
                        {
                            result.Ended = chatSystem.EndExternalVoiceInput();
                            yield break;
                        }
                    }

                    if (config.EnableSherpaDebugLog && Time.unscaledTime >= nextVadDebugLogTime)
                    {
                        nextVadDebugLogTime = Time.unscaledTime + 0.5f;
                    }
                }
            }

            yield return wait;
        }

        // Cancels instead of ending when shutting down, when the bus is gone or stopped, or when
        // no samples were ever appended.
        if (AIRuntimeDriver.IsShuttingDown || mSharedAudioBus == null || !mSharedAudioBus.IsRunning || result.SampleCount <= 0)
        {
            result.Cancelled = chatSystem.CancelExternalVoiceInput();
            yield break;
        }

        result.Ended = chatSystem.EndExternalVoiceInput();
    }

    /// <summary>
    /// Empty frames count as success without being forwarded. On a rejected append this cancels the
    /// input and returns false, so the caller must stop.
    /// </summary>
    private static bool TryAppendWakeCommandSamples(AIChatSystem chatSystem, AIWakeWordConfig config, WakeCommandStreamResult result, float[] samples)
    {
        if (samples == null || samples.Length == 0)
        {
            return true;
        }

        if (!chatSystem.AppendExternalVoiceInputSamples(samples, config.SampleRate, 1))
        {
            result.Cancelled = chatSystem.CancelExternalVoiceInput();
            return false;
        }

        result.SampleCount += samples.Length;
        return true;
    }

    /// <summary>
    /// RMS is the square root of the mean square. For example, [0.5, -0.5] gives an RMS of 0.5 and
    /// a peak of 0.5. Null or empty input leaves both at 0.
    /// </summary>
    private static void CalculateAudioLevel(float[] samples, out float rms, out float peak)
    {
        rms = 0f;
        peak = 0f;
        if (samples == null || samples.Length == 0)
        {
            return;
        }

        var squareSum = 0f;
        for (var i = 0; i < samples.Length; i++)
        {
            var abs = Mathf.Abs(samples[i]);
            peak = Mathf.Max(peak, abs);
            squareSum += samples[i] * samples[i];
        }

        rms = Mathf.Sqrt(squareSum / samples.Length);
    }

    /// <summary>
    /// Collects the capture outcome across yields.
    /// </summary>
    private sealed class WakeCommandStreamResult
    {
        public bool Started;
        public bool Ended;
        public bool Cancelled;
        public int SampleCount;
    }

    /// <summary>
    /// A frame is voice when its RMS reaches the threshold, or when its peak reaches the peak
    /// threshold while its RMS is at least half the threshold. With thresholds of 0.02 and 0.2, an
    /// RMS of 0.012 with a peak of 0.3 is voice, but an RMS of 0.008 is not.
    /// </summary>
    private static bool IsCommandVoice(AIWakeWordConfig config, float rms, float peak)
    {
        if (config == null)
        {
            return false;
        }

        if (rms >= config.VoiceRmsThreshold)
        {
            return true;
        }

        return peak >= config.VoicePeakThreshold && rms >= config.VoiceRmsThreshold * 0.5f;
    }

    private IEnumerator CoPlayGreetingBeforeRecording(AIWakeWordConfig config)
    {
        if (config == null || !config.PlayGreetingBeforeRecording)
        {
            yield break;
        }

        // An empty configured name falls back to "WakeGreeting".
        var audioName = string.IsNullOrEmpty(config.GreetingAudioName) ? "WakeGreeting" : config.GreetingAudioName;
        if (string.IsNullOrEmpty(audioName))
        {
            yield break;
        }

        var source = AIRuntimeDriver.Instance != null ? AIRuntimeDriver.Instance.VoiceAudioSource : null;
        if (source == null)
        {
            yield break;
        }

        // The loader is recycled on every path after allocation, including when the clip is
        // missing.
        var loader = ResLoader.Allocate();
        var clip = loader.LoadSync<AudioClip>(audioName);
        if (clip == null)
        {
            loader.Recycle2Cache();
            yield break;
        }

        // The pet voice volume (1 if there is no model) scaled by GreetingVolume, clamped to 0..1.
        // For example, 0.8 × 1.5 = 1.2 becomes 1.
        var volume = Mathf.Clamp01((mSettingModel?.PetVoiceVolume.Value ?? 1f) * config.GreetingVolume);
        source.Stop();
        source.loop = false;
        source.clip = clip;
        source.volume = volume;
        source.Play();

        // Waits at most max(0.1, GreetingMaxWaitSeconds), then stops a clip that is still playing.
        var maxWait = Mathf.Max(0.1f, config.GreetingMaxWaitSeconds);
        var endTime = Time.unscaledTime + maxWait;
        while (source != null && source.isPlaying && Time.unscaledTime < endTime)
        {
            yield return null;
        }

        if (source != null && source.isPlaying)
        {
            source.Stop();
        }

        if (source != null)
        {
            // Restores the pet voice volume, not whatever volume the source had before.
            source.volume = Mathf.Clamp01(mSettingModel?.PetVoiceVolume.Value ?? 1f);
        }
        loader.Recycle2Cache();
    }

    /// <summary>
    /// Starts the connection and polls each frame until connected or until max(0, waitSeconds)
    /// passes. It returns silently on timeout.
    /// </summary>
    private IEnumerator CoEnsureTextChatConnected(AIChatSystem chatSystem, float waitSeconds)
    {
        if (chatSystem == null || chatSystem.IsTextChatConnected)
        {
            yield break;
        }

        chatSystem.ConnectTextChat();
        var endTime = Time.unscaledTime + Mathf.Max(0f, waitSeconds);
        while (!chatSystem.IsTextChatConnected && Time.unscaledTime < endTime)
        {
            yield return null;
        }
    }

    /// <summary>
    /// Only waits and starts nothing. A zero or negative wait returns on the first check.
    /// </summary>
    private IEnumerator CoEnsureVoiceInputReady(AIChatSystem chatSystem, float waitSeconds)
    {
        if (chatSystem == null || chatSystem.IsVoiceInputAvailable)
        {
            yield break;
        }

        var endTime = Time.unscaledTime + Mathf.Max(0f, waitSeconds);
        while (!chatSystem.IsVoiceInputAvailable && Time.unscaledTime < endTime)
        {
            yield return null;
        }
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure sets the reason. That reason is what
    /// callers report and what decides whether the setting is reverted.
    /// </summary>
    private bool CanListen(out string reason)
    {
        reason = string.Empty;
        if (!mWorkRequested)
        {
            reason = "work_not_requested";
            return false;
        }

        if (mSettingModel == null || !mSettingModel.EnableVoiceWakeWord.Value)
        {
            reason = "wake_word_disabled";
            return false;
        }

        if (mSessionModel == null || !mSessionModel.IsLoggedIn || !mSessionModel.HasAccessToken)
        {
            reason = "not_authenticated";
            return false;
        }

        if (mConfigModel.RealtimeChat == null || !mConfigModel.RealtimeChat.EnableTextChat)
        {
            reason = "realtime_chat_disabled";
            return false;
        }

        var chatSystem = this.GetSystem<AIChatSystem>();
        if (chatSystem == null || !chatSystem.IsVoiceInputAvailable)
        {
            reason = "voice_channel_not_ready";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Adds the text-chat connection requirement on top of CanListen, so it is used only right
    /// before capture.
    /// </summary>
    private bool CanCaptureCommand(out string reason)
    {
        if (!CanListen(out reason))
        {
            return false;
        }

        var chatSystem = this.GetSystem<AIChatSystem>();
        if (chatSystem == null || !chatSystem.IsTextChatConnected)
        {
            reason = "text_chat_not_connected";
            return false;
        }

        if (!chatSystem.IsVoiceInputAvailable)
        {
            reason = "voice_channel_not_ready";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Unlike StopWork, this keeps the engine and mWorkRequested, so a later start can reuse the
    /// engine.
    /// </summary>
    private void PauseListening(string reason)
    {
        StopListening();
        SetState(AIWakeWordState.Disabled, reason);
    }

    private void StopListening()
    {
        // The version bump ends CoListen at its next check. The engine is reset but stays alive.
        mListenVersion++;
        DisposeSharedAudioBus();
        mEngine?.Reset();
    }

    /// <summary>
    /// Ends detection but leaves the bus capturing, so command audio can be read from it.
    /// </summary>
    private void StopWakeDetectionKeepAudioBus()
    {
        mListenVersion++;
        mEngine?.Reset();
    }

    /// <summary>
    /// Full teardown. Clearing the signature forces the next start to build a new engine.
    /// </summary>
    private void DisposeRuntime()
    {
        DisposeSharedAudioBus();
        mEngine?.Dispose();
        mEngine = null;
        mEngineSignature = string.Empty;
    }

    private IWakeWordEngine CreateEngine(AIWakeWordConfig config)
    {
        // Only the SherpaOnnx provider produces an engine. Any other provider makes
        // TryStartListening report "engine_unavailable".
        if (config == null || config.Provider != AIWakeWordProvider.SherpaOnnx)
        {
            return null;
        }

        return new SherpaOnnxWakeWordEngine();
    }

    private void SetState(AIWakeWordState state, string reason)
    {
        // An event is raised only on an actual state change. Repeating the same state just updates
        // the stored reason, so Disabled followed by Disabled with a new reason sends nothing.
        if (mState == state)
        {
            if (!string.Equals(mLastStateReason, reason))
            {
                mLastStateReason = reason;
            }
            return;
        }

        mState = state;
        mLastStateReason = reason;
        this.SendEvent(new AIWakeWordStateChangedEvent
        {
            State = state,
            Reason = reason
        });
    }

    private void OnAccountSessionChanged(AccountSessionChangedEvent e)
    {
        // Only a logout reacts here. Logging in does not start listening.
        if (!e.IsLoggedIn)
        {
            StopWork("account_logged_out");
        }
    }

    private void OnAccountTokenExpired(AccountTokenExpiredEvent e)
    {
        StopWork("account_token_expired");
    }

    private void OnLocalVoiceReadyStateChanged(AILocalVoiceReadyStateChangedEvent e)
    {
        // Restarts only from Disabled, and not while paused for voice input. Passing true allows a
        // hard failure to revert the setting without sending a toggle result.
        if (e.State == AILocalVoiceReadyState.Ready &&
            mWorkRequested &&
            mSettingModel != null &&
            mSettingModel.EnableVoiceWakeWord.Value &&
            !mPausedForVoiceInput &&
            mState == AIWakeWordState.Disabled)
        {
            TryStartListening("local_voice_ready", true);
        }

        // A channel that is not ready pauses only an active listen. Other states are left alone.
        if (e.State != AILocalVoiceReadyState.Ready && mState == AIWakeWordState.Listening)
        {
            PauseListening("voice_channel_not_ready");
        }
    }

    private void OnVoiceInputStateChanged(AIVoiceInputStateChangedEvent e)
    {
        // Recording pauses only an active listen and records that it did, so Idle later resumes
        // only this pause.
        if (e.State == VoiceInputState.Recording)
        {
            if (mState == AIWakeWordState.Listening)
            {
                mPausedForVoiceInput = true;
                PauseWakeDetectionForVoiceInput();
            }
            return;
        }

        if (e.State == VoiceInputState.Idle &&
            mPausedForVoiceInput &&
            mWorkRequested &&
            mSettingModel != null &&
            mSettingModel.EnableVoiceWakeWord.Value)
        {
            // The flag is cleared before the restart so a second Idle does not trigger another
            // one.
            mPausedForVoiceInput = false;
            TryStartListening("voice_input_idle_resume");
        }
    }

    private void PauseWakeDetectionForVoiceInput()
    {
        mListenVersion++;
        mEngine?.Reset();
        // The bus is handed off through AbandonWithoutStoppingMicrophone instead of Dispose, and
        // the reference is dropped.
        mSharedAudioBus?.AbandonWithoutStoppingMicrophone();
        mSharedAudioBus = null;
        SetState(AIWakeWordState.Disabled, "voice_input_recording");
    }

    private static void OpenChatPanel()
    {
        // The panel anchor is the chat button position, then the pet transform, then the origin
        // when there is no pet UI. Without a chat panel nothing opens.
        var buttonPosition = Vector3.zero;
        var petUI = PetUIController.Default;
        if (petUI != null)
        {
            buttonPosition = petUI.TryGetChatButtonWorldPosition(out var anchorPosition)
                ? anchorPosition
                : petUI.transform.position;
        }

        UIChatPanel.Default?.ShowChatPanel(new UIChatPanelData(buttonPosition));
    }
}
