/*
 * Runs one realtime voice call at a time, from preflight checks through admission, socket
 * connection and teardown, then keeps polling the backend for that call's billing after the call
 * ends. StartCall reserves voice ownership, optionally checks duration status, and asks the
 * backend for an admission ticket. OnAdmission builds the socket runner and connects it, and
 * WaitForReady promotes the call to Ready. Every exit, whether user end, socket close, capture
 * failure or startup error, goes through Finish. The generation counter is bumped on each start
 * and finish, and every asynchronous callback compares its captured attempt against it so stale
 * results are discarded. Billing state lives in a per-call CallBilling object that reconciliation
 * coroutines keep polling after the next call has replaced it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QFramework;
using UnityEngine;
using ObviTro.RealtimeVoice;
using RealtimeVoice = ObviTro.RealtimeVoice;

/// <summary>
/// A QFramework system whose Status moves from Idle or Failed to Admitting, then Connecting, then
/// Ready, and passes through Closing on its way back to Idle (clean end) or Failed (error).
/// </summary>
public sealed class AIRealtimeVoiceSystem : AbstractSystem
{
    /// <summary>
    /// Non-null only from OnAdmission until Finish detaches it, so every property that reads it
    /// checks for null first.
    /// </summary>
    private RealtimeVoiceSocketRunner runner;
    private SettingModel settings;
    /// <summary>
    /// Holds the undo action for the pending preflight or admission; Finish invokes it so a call
    /// ended mid-admission releases its reservation or cancels the backend request.
    /// </summary>
    private Action cancelAdmission;
    /// <summary>
    /// Incremented by StartCall and by Finish; a callback whose captured attempt differs belongs to
    /// a superseded call and must not touch current state.
    /// </summary>
    private int generation;
    /// <summary>
    /// Session id adopted in LegacyVoiceHandoff; Finish ends that ownership and clears it.
    /// </summary>
    private string session;
    private string lastError = string.Empty;
    /// <summary>
    /// Realtime clock value taken when the call became Ready; DurationSeconds measures from it.
    /// </summary>
    private double began;
    private IUnRegister accountChanged;
    private IUnRegister tokenExpired;
    private CallBilling billing;
    /// <summary>
    /// Stops Finish from re-entering itself through the cancel and close actions it invokes.
    /// </summary>
    private bool finishing;
    /// <summary>
    /// Set in OnDeinit before the final EndCall; CanQueryBilling then returns false, so no new
    /// billing polls start and running ones stop.
    /// </summary>
    private bool disposed;
    /// <summary>
    /// Billing state for one call. Coroutines and callbacks capture the instance, so a finished
    /// call keeps reconciling against its own object even after StartCall assigns a new one.
    /// ReconcileStarted keeps a second poller from starting on the same call.
    /// </summary>
    private sealed class CallBilling
    {
        public string Character;
        public string Session;
        public long AccountEpoch;
        public bool ReconcileStarted;
        public bool DurationMode;
        public bool WalletRefreshed;
        public DurationBilling DurationSnapshot;
        public DurationAccountStatus DurationStatus;
        /// <summary>
        /// Per-turn billing snapshots keyed by turn id; used only when DurationMode is false.
        /// </summary>
        public readonly Dictionary<string, RealtimeVoiceBilling> Turns = new Dictionary<string, RealtimeVoiceBilling>();
    }

    public DurationBilling LatestDurationBilling => billing?.DurationSnapshot;
    public bool IsDurationCall => billing != null && billing.DurationMode;
    /// <summary>
    /// Returns false when no runner exists, i.e. outside an admitted call.
    /// </summary>
    public bool RetryDurationStartByUser()
        => runner != null && runner.Client.RetryDurationStartByUser();

    /// <summary>
    /// Wires the backend Create callbacks. A ticket goes to OnAdmission. An error ends the call
    /// only if the attempt is still current. An abandoned ticket goes to HandleAbandonedAdmission.
    /// The extra action releases the local admission reservation.
    /// </summary>
    private void CreateAdmission(
        RealtimeVoiceSessionApi api, int attempt, string ws,
        long reservation, CallBilling call)
    {
        // If a newer attempt already exists when Create returns, the returned cancel is invoked at
        // once instead of being stored.
        var cancel = api.Create(
            AIRuntimeDriver.Instance, call.Character, false,
            ticket => OnAdmission(attempt, ws, ticket, call),
            error => { if (attempt == generation) Finish(error); },
            ticket => HandleAbandonedAdmission(call, ticket),
            () => LegacyVoiceHandoff.CompleteLocalAdmission(reservation),
            call.DurationMode);
        // Create may have re-entered and ended the request before it returned.
        if (attempt == generation && Status == RealtimeVoice.Lifecycle.Admitting)
            cancelAdmission = cancel;
        else if (attempt != generation) cancel();
    }

    /// <summary>
    /// Handles a ticket nobody will use. Per-turn calls release the session after a delay. Duration
    /// calls record the session id and start duration reconciliation so that session's charges are
    /// still queried.
    /// </summary>
    private void HandleAbandonedAdmission(CallBilling call, AdmissionTicket ticket)
    {
        if (!call.DurationMode)
        {
            AIRuntimeDriver.Instance.Run(
                ReleaseUnusedAdmission(ticket.SessionId));
            return;
        }
        call.Session = ticket.SessionId;
        if (!call.ReconcileStarted && CanQueryBilling(call))
        {
            call.ReconcileStarted = true;
            AIRuntimeDriver.Instance.Run(
                ReconcileDuration(call));
        }
    }

    /// <summary>
    /// Server duration updates are ignored unless the current call is in duration mode.
    /// </summary>
    private void OnDurationBilling(DurationBilling value)
    {
        if (billing != null && billing.DurationMode)
            ApplyDurationBilling(billing, value);
    }

    /// <summary>
    /// Keeps the snapshot monotonic. An update is dropped if its revision is not newer, if it moves
    /// a STOPPED call back to another state, or if billable time shrinks. Example: old revision 4
    /// with 12000 ms against new revision 5 with 11000 ms is rejected. The wallet is refreshed once
    /// per call on the first SETTLED snapshot.
    /// </summary>
    private void ApplyDurationBilling(
        CallBilling call, DurationBilling value)
    {
        if (!CanQueryBilling(call) || value == null) return;
        var old = call.DurationSnapshot;
        if (old != null && (value.Revision <= old.Revision
            || old.CallState == "STOPPED" && value.CallState != "STOPPED"
            || value.BillableMs < old.BillableMs)) return;
        call.DurationSnapshot = value;
        if (value.SettlementState == "SETTLED"
            && !call.WalletRefreshed)
        {
            call.WalletRefreshed = true;
            this.GetSystem<CreditsSystem>().RefreshWallet();
        }
        // Only the current call raises Changed; updates for an older call update its object
        // silently.
        if (call == billing) Changed?.Invoke();
    }

    /// <summary>
    /// Lets the user re-query duration billing only after the call has ended and while no reconcile
    /// pass is running for the same account.
    /// </summary>
    public void RefreshDurationBillingByUser()
    {
        if (billing == null || !billing.DurationMode
            || IsCallActive || billing.ReconcileStarted
            || !CanQueryBilling(billing)) return;
        billing.ReconcileStarted = true;
        AIRuntimeDriver.Instance.Run(
            ReconcileDuration(billing, manualRefresh: true));
    }

    /// <summary>
    /// Polls up to 6 rounds, waiting 5 seconds before each. Each round queries duration status,
    /// then, if a session exists, its billing. It stops early on account change, HTTP 401 or 403,
    /// or a SETTLED or REVIEW snapshot.
    /// </summary>
    private System.Collections.IEnumerator ReconcileDuration(
        CallBilling call, bool manualRefresh = false)
    {
        try
        {
            var api = new RealtimeVoiceSessionApi(
                AIChannelFactory.CreateBackendHttpChannel());
            for (var attempt = 0; attempt < 6
                && CanQueryBilling(call); attempt++)
            {
                yield return new WaitForSecondsRealtime(5f);
                if (!CanQueryBilling(call)) yield break;
                // The callback fills these captured locals, and the loop below waits frame by
                // frame until it fires or the account changes.
                var done = false; long status = 0;
                api.QueryDurationStatus(
                    AIRuntimeDriver.Instance, call.Character,
                    () => !CanQueryBilling(call), (value, http) =>
                    {
                        call.DurationStatus = value; status = http; done = true;
                    });
                while (!done && CanQueryBilling(call)) yield return null;
                if (!CanQueryBilling(call)
                    || status == 401 || status == 403) yield break;
                // A null Session means no session was ever admitted, so only status matters, and
                // polling stops once the backend reports the account can start again.
                if (call.Session == null)
                {
                    if (call.DurationStatus?.CanStart == true)
                        yield break;
                }
                else
                {
                    // Example with manualRefresh: in round 0 a REVIEW snapshot still gets one
                    // billing query, which then exits below. In any later round, or without manual
                    // refresh, REVIEW exits before querying.
                    var snapshot = call.DurationSnapshot;
                    // A manual refresh asks once more for a review-pending
                    // snapshot; a settled result stops immediately.
                    if (snapshot?.SettlementState == "SETTLED"
                        || (snapshot?.SettlementState == "REVIEW"
                            && (!manualRefresh || attempt != 0))) yield break;
                    done = false;
                    api.QueryDurationBilling(
                        AIRuntimeDriver.Instance, call.Character,
                        call.Session, () => !CanQueryBilling(call),
                        (value, http) =>
                        {
                            ApplyDurationBilling(call, value);
                            status = http; done = true;
                        });
                    while (!done && CanQueryBilling(call)) yield return null;
                    if (!CanQueryBilling(call)
                        || status == 401 || status == 403
                        || call.DurationSnapshot?.SettlementState == "SETTLED"
                        || call.DurationSnapshot?.SettlementState == "REVIEW")
                        yield break;
                }
            }
        }
        finally { call.ReconcileStarted = false; }
    }

    public bool InputBlocked => runner != null && runner.Client.InputBlocked;
    public bool NetworkPaused => runner != null && runner.Client.NetworkPaused;
    /// <summary>
    /// Integer division truncates, so 59999 ms reports 59 seconds; 0 when there is no runner.
    /// </summary>
    public int MaxInputSeconds => runner == null ? 0 : runner.Client.State.MaxInputMs / 1000;
    public bool MicrophonePending => runner != null
        && (runner.Capture.IsStarting || runner.Client.MicrophonePending);
    /// <summary>
    /// The microphone can be toggled only when Ready, not already starting, not blocked by billing,
    /// and, if the network paused, when the client allows resuming.
    /// </summary>
    public bool CanToggleMicrophone => IsConnected && !MicrophonePending
        && !InputBlocked
        && (!NetworkPaused || runner.Client.CanResumeAfterNetworkPause);
    public RealtimeVoice.Lifecycle Status { get; private set; }

    /// <summary>
    /// The raw message is stored and translated on each read. Messages with no mapping, such as
    /// preflight rejections not listed below, come back unchanged.
    /// </summary>
    public string LastError
    {
        get => LocalizeCallError(lastError);
        private set => lastError = value;
    }

    /// <summary>Maps realtime admission and establishment messages to the active language.</summary>
    private static string LocalizeCallError(string message)
        => message switch
        {
            "声音传输中断，请重新开始通话" => LanKit.GetLan("voice.audioInterrupted", message),
            "实时会话创建失败，请稍后重试" => LanKit.GetLan("voice.admissionFailed", message),
            "实时会话创建超时，请手动重试" => LanKit.GetLan("voice.admissionTimeout", message),
            "实时会话已超时" => LanKit.GetLan("voice.sessionTimeout", message),
            "实时会话请求异常，请稍后重试" => LanKit.GetLan("voice.admissionInvalid", message),
            "实时服务不可用" => LanKit.GetLan("voice.serviceUnavailable", message),
            "实时服务暂不可用，可继续使用原聊天功能" => LanKit.GetLan("voice.useChat", message),
            "实时服务繁忙，请稍后手动重试" => LanKit.GetLan("voice.busy", message),
            "实时消息发送失败" => LanKit.GetLan("voice.sendFailed", message),
            "实时连接启动失败" => LanKit.GetLan("voice.connectionStartFailed", message),
            "实时连接失败" => LanKit.GetLan("voice.connectionFailed", message),
            "实时连接已断开，请重新进入" => LanKit.GetLan("voice.disconnected", message),
            "实时连接超时" => LanKit.GetLan("voice.timeout", message),
            "实时通话启动失败" => LanKit.GetLan("voice.startFailed", message),
            "实时通话尚未开放" => LanKit.GetLan("chat.callUnavailable", message),
            "实时音频播放失败，请重新进入" => LanKit.GetLan("voice.playbackFailed", message),
            "尚未取得当前角色信息" => LanKit.GetLan("voice.noCharacter", message),
            "当前已有其他语音连接" => LanKit.GetLan("voice.otherConnection", message),
            "当前已有其他语音连接，请先结束其他语音会话" => LanKit.GetLan("voice.endOtherSessions", message),
            "当前已有其他语音连接，请稍后重试" => LanKit.GetLan("voice.otherConnectionRetry", message),
            "当前无法进入实时对话" => LanKit.GetLan("voice.cannotEnter", message),
            "当前角色不可用于实时对话" => LanKit.GetLan("voice.characterUnavailable", message),
            "无法连接实时服务，请检查网络后重试" => LanKit.GetLan("voice.cannotConnect", message),
            "暂时无法开始通话，请稍后再试" => LanKit.GetLan("voice.startRetry", message),
            "暂时无法开始通话，请稍后重试" => LanKit.GetLan("chat.callStartFailed", message),
            "暂时无法开始通话，请重新开始" => LanKit.GetLan("voice.restart", message),
            "暂时无法继续通话，请稍后重试" => LanKit.GetLan("voice.cannotContinue", message),
            "没有听清，请再说一次" => LanKit.GetLan("voice.notHeard", message),
            "登录已失效，请重新登录" => LanKit.GetLan("auth.expiredShort", message),
            "网络不稳定，通话已结束，请重新开始。" => LanKit.GetLan("voice.networkEnded", message),
            "网络连接已中断" => LanKit.GetLan("voice.networkLost", message),
            "请停顿一下再说" => LanKit.GetLan("voice.pauseSpeaking", message),
            "请先结束其他语音通话" => LanKit.GetLan("voice.endOtherCalls", message),
            "请更新客户端后使用通话" => LanKit.GetLan("voice.updateClient", message),
            "请求过于频繁，请稍后重新进入" => LanKit.GetLan("voice.rateLimited", message),
            "请稍后再说" => LanKit.GetLan("voice.speakLater", message),
            "连接失败，请重新开始通话" => LanKit.GetLan("voice.connectFailedRestart", message),
            "连接已失效，请重新开始通话" => LanKit.GetLan("voice.connectionExpired", message),
            "连接异常，请重新开始通话" => LanKit.GetLan("voice.connectionError", message),
            "连接确认超时，请重新开始通话" => LanKit.GetLan("voice.confirmTimeout", message),
            "连接超时，请重新开始通话" => LanKit.GetLan("voice.timeoutRestart", message),
            "通话中暂不支持关闭声音" => LanKit.GetLan("voice.keepSound", message),
            "通话处理失败，请重新开始" => LanKit.GetLan("voice.processingFailed", message),
            "通话暂时不可用，请稍后再试" => LanKit.GetLan("voice.unavailableLater", message),
            "通话暂时不可用，请稍后重试" => LanKit.GetLan("voice.unavailableRetry", message),
            "音频采集失败" => LanKit.GetLan("voice.captureFailed", message),
            "麦克风不可用或正在被占用" => LanKit.GetLan("voice.microphoneBusy", message),
            "麦克风不可用，请检查设备" => LanKit.GetLan("voice.microphoneUnavailable", message),
            "麦克风启动失败" => LanKit.GetLan("voice.microphoneStartFailed", message),
            "麦克风已停止录音" => LanKit.GetLan("voice.microphoneStopped", message),
            "麦克风没有返回音频，请重新开启" => LanKit.GetLan("voice.microphoneNoAudio", message),
            "麦克风状态异常" => LanKit.GetLan("voice.microphoneError", message),
            "麦克风连接异常，请重新开始通话" => LanKit.GetLan("voice.microphoneConnectionError", message),
            _ => message
        };
    public Activity Activity => runner == null ? Activity.None : runner.Client.State.CurrentActivity;
    public bool MicrophoneEnabled => runner != null && runner.Capture.IsCapturing;
    public float OutputLevel => runner == null || runner.Player == null ? 0f : runner.Player.OutputLevel;
    public bool AudioOutputEnabled => Status == RealtimeVoice.Lifecycle.Ready;
    public bool Paused => false;
    public bool ProactiveEnabled => false;
    /// <summary>
    /// Elapsed time since Ready, clamped to zero; 0 in every other status.
    /// </summary>
    public double DurationSeconds => Status == RealtimeVoice.Lifecycle.Ready ? Math.Max(0, Time.realtimeSinceStartupAsDouble - began) : 0;
    public event Action Changed;

    /// <summary>
    /// Failed and Idle count as inactive, so StartCall and SetCallMode can begin a new call from
    /// either.
    /// </summary>
    public bool IsCallActive => Status == RealtimeVoice.Lifecycle.Admitting
        || Status == RealtimeVoice.Lifecycle.Connecting
        || Status == RealtimeVoice.Lifecycle.Ready
        || Status == RealtimeVoice.Lifecycle.Closing;

    public bool IsConnected => Status == RealtimeVoice.Lifecycle.Ready;

    public bool IsFeatureEnabled => this.GetModel<AIBackendConfigModel>().RealtimeVoice.Enabled;

    /// <summary>
    /// Enabling during Closing fails, and enabling an active call returns true without restarting
    /// it. Disabling from any non-Idle status, Failed included, runs EndCall, which resets a Failed
    /// call to Idle with an empty error.
    /// </summary>
    public bool SetCallMode(bool enabled)
    {
        if (enabled)
            return Status != RealtimeVoice.Lifecycle.Closing && (IsCallActive || StartCall());
        if (Status != RealtimeVoice.Lifecycle.Idle) EndCall();
        return true;
    }

    public bool ToggleCallMode() => SetCallMode(!IsCallActive);

    protected override void OnInit()
    {
        settings = this.GetModel<SettingModel>();
        settings.PetVoiceVolume.Register(ApplyVoiceVolume);
        // Ends the call on logout, or when the account epoch no longer matches the one recorded
        // when the call started.
        accountChanged = this.RegisterEvent<AccountSessionChangedEvent>(e =>
        {
            if (!e.IsLoggedIn || billing != null
                && billing.AccountEpoch != this.GetModel<AccountSessionModel>().AccountEpoch)
                EndCall();
        });
        // Token expiry always ends the call.
        tokenExpired = this.RegisterEvent<AccountTokenExpiredEvent>(_ => EndCall());
        // EndCall is also hooked to application quit so the socket and voice ownership are
        // released.
        Application.quitting += EndCall;
    }

    protected override void OnDeinit()
    {
        settings.PetVoiceVolume.UnRegister(ApplyVoiceVolume);
        // Must be set before EndCall so the Finish it triggers starts no billing reconciliation.
        disposed = true;
        EndCall();
        accountChanged?.UnRegister();
        tokenExpired?.UnRegister();
        Application.quitting -= EndCall;
    }

    private void ApplyVoiceVolume(float volume)
    {
        if (runner != null && runner.Player != null) runner.Player.SetVolume(volume);
    }

    /// <summary>
    /// Checks run in order: status, feature flag, login, text-chat connection, microphone (duration
    /// mode only), endpoints, character, then voice-ownership reservation. A rejection sets
    /// LastError and returns false with Status unchanged. Otherwise it returns true unless a
    /// synchronous failure already moved Status to Failed.
    /// </summary>
    public bool StartCall()
    {
        Miss.LogUtilits.LogDiagnostic("[RealtimeVoice] stage=start_requested status=" + Status);
        if (Status != RealtimeVoice.Lifecycle.Idle
            && Status != RealtimeVoice.Lifecycle.Failed) return false;
        var cfg = this.GetModel<AIBackendConfigModel>();
        var account = this.GetModel<AccountSessionModel>();
        Miss.LogUtilits.LogDiagnostic("[RealtimeVoice] stage=preflight enabled="
            + cfg.RealtimeVoice.Enabled + " logged_in="
            + account.IsLoggedIn + " has_token="
            + account.HasAccessToken + " text_connected="
            + this.GetSystem<AIChatSystem>().IsTextChatConnected
            + " has_character="
            + !string.IsNullOrWhiteSpace(
                this.GetModel<PetBehaviorRuntimeModel>().CharacterCode)
            + " duration_mode="
            + cfg.RealtimeVoice.DurationProtocolEnabled);
        if (!cfg.RealtimeVoice.Enabled) return Reject("实时通话尚未开放");
        if (!account.IsLoggedIn || !account.HasAccessToken) return Reject("请先登录");
        if (!this.GetSystem<AIChatSystem>().IsTextChatConnected)
            return Reject("建立连接中，请稍后重试");
        if (cfg.RealtimeVoice.DurationProtocolEnabled)
        {
            // Duration calls need an available microphone, as reported by
            // AIChatSystem, before the call starts.
            var snapshot = this.GetSystem<AIChatSystem>()
                .GetMicrophoneSnapshot();
            var device = snapshot.ActiveDeviceName;
            if (string.IsNullOrEmpty(device)
                || Array.IndexOf(Microphone.devices, device) < 0)
                return Reject("麦克风不可用，请检查设备");
        }
        if (!AIRealtimeVoiceConfig.TryResolveEndpoints(cfg.Http.BackendBaseUrl, out _, out var ws))
            return Reject("暂时无法开始通话，请稍后重试");
        var character = this.GetModel<PetBehaviorRuntimeModel>().CharacterCode;
        // Building the request body is used only to validate the character; an ArgumentException
        // means no usable character code.
        try { RealtimeVoice.Admission.RequestBody(character, proactive: false, durationMode: false); }
        catch (ArgumentException) { return Reject("尚未取得当前角色信息"); }
        // Reserve voice ownership before admission; another voice session blocks the call.
        if (!LegacyVoiceHandoff.BeginLocalAdmission())
            return Reject("请先结束其他语音通话");
        var reservation = LegacyVoiceHandoff.PendingAdmission;
        // Invalidates callbacks from any earlier attempt.
        var attempt = ++generation;
        Miss.LogUtilits.LogDiagnostic("[RealtimeVoice] stage=admission_begin attempt="
            + attempt);
        Status = RealtimeVoice.Lifecycle.Admitting; LastError = string.Empty;
        // Replaces the previous call's billing object; that object stays alive only through its
        // own reconciliation coroutines.
        billing = new CallBilling { Character = character, AccountEpoch = account.AccountEpoch, DurationMode = cfg.RealtimeVoice.DurationProtocolEnabled };
        try
        {
            // Two calls must not compete for the one shared voice AudioSource.
            this.GetSystem<AIWakeWordSystem>().StopWork("realtime_call");
            this.GetSystem<AIChatSystem>().ClearLegacyVoiceForRealtime();
            this.GetSystem<AIVoiceSystem>().ForceStopAllVoiceOutput();
            this.GetSystem<PetFloatingBubbleSystem>().ResetSession();
            var api = new RealtimeVoiceSessionApi(AIChannelFactory.CreateBackendHttpChannel());
            // Until the status query answers, cancelling only needs to release the reservation, so
            // that is stored as the cancel action. The cancel predicate stops the query once a
            // newer attempt starts or the account changes.
            if (billing.DurationMode)
            {
                // Check the duration status before ever creating a
                // realtime session.
                cancelAdmission = () =>
                    LegacyVoiceHandoff.CompleteLocalAdmission(reservation);
                var preflightBilling = billing;
                api.QueryDurationStatus(
                    AIRuntimeDriver.Instance, character,
                    () => attempt != generation
                        || !CanQueryBilling(preflightBilling),
                    (status, http) =>
                    {
                        preflightBilling.DurationStatus = status;
                        Miss.LogUtilits.LogDiagnostic("[RealtimeVoice] stage=status_checked attempt="
                            + attempt + " http=" + http + " parsed="
                            + (status != null) + " can_start="
                            + (status?.CanStart == true));
                        if (status == null || !status.CanStart)
                        {
                            Finish("暂时无法开始通话，请稍后再试");
                            return;
                        }
                        CreateAdmission(
                            api, attempt, ws, reservation,
                            preflightBilling);
                    });
            }
            else CreateAdmission(api, attempt, ws, reservation, billing);
        }
        catch
        {
            // The reservation is released here explicitly because cancelAdmission may not yet have
            // been set when the exception was thrown.
            LegacyVoiceHandoff.CompleteLocalAdmission(reservation);
            Finish("实时通话启动失败"); return false;
        }
        Changed?.Invoke();
        return Status != RealtimeVoice.Lifecycle.Failed;
    }

    /// <summary>
    /// Returns a stale ticket and discards it. For the current attempt it adopts the session,
    /// builds the runner, subscribes to its events and connects with the microphone off. Readiness
    /// is awaited in WaitForReady.
    /// </summary>
    private void OnAdmission(
        int attempt, string ws, AdmissionTicket ticket, CallBilling call)
    {
        if (attempt != generation)
        {
            // A stale admission is released without touching the current attempt.
            HandleAbandonedAdmission(call, ticket);
            ticket.Discard();
            return;
        }
        // Admission is complete, so Finish must no longer cancel it.
        cancelAdmission = null; call.Session = ticket.SessionId;
        if (!LegacyVoiceHandoff.AdoptLocalSession(ticket.SessionId))
        {
            ticket.Discard();
            Finish("当前已有其他语音连接，请稍后重试");
            return;
        }
        session = ticket.SessionId;
        billing.Session = session;
        try
        {
            // Every subscription made here is undone in Finish in the same set; adding one here
            // requires removing it there.
            runner = RealtimeVoiceSocketRunner.Create();
            ApplyVoiceVolume(settings.PetVoiceVolume.Value);
            runner.Client.Received += OnReceived;
            runner.Client.Closed += OnClosed;
            runner.Client.DurationBillingChanged += OnDurationBilling;
            runner.Capture.CaptureFailed += OnCaptureFailed;
            runner.Updated += OnTick;
            Status = RealtimeVoice.Lifecycle.Connecting;
            // The microphone starts closed; WaitForReady opens it only if the runner allows it
            // initially.
            var queued = runner.Client.Connect(
                ws, ticket, micEnabled: false, outputEnabled: true);
            AIRuntimeDriver.Instance.Run(WaitForReady(attempt, queued));
        }
        catch { ticket.Discard(); Finish("实时连接启动失败"); }
    }

    /// <summary>
    /// Claims the abandoned session when no owner holds it, waits 31 seconds, then ends ownership
    /// only if the handoff version shows no change in between.
    /// </summary>
    private System.Collections.IEnumerator ReleaseUnusedAdmission(
        string abandonedSession)
    {
        // Take ownership of the abandoned session if nobody holds it.
        if (LegacyVoiceHandoff.OwnerSession == null)
            LegacyVoiceHandoff.AdoptLocalSession(abandonedSession);
        var ownerVersion = LegacyVoiceHandoff.Version;
        // Release only if ownership has not changed in the meantime.
        yield return new WaitForSecondsRealtime(31f);
        if (LegacyVoiceHandoff.Version == ownerVersion)
            LegacyVoiceHandoff.EndOwnership(abandonedSession);
    }

    /// <summary>
    /// Polls the connect task each frame while this attempt is current. A superseded attempt exits
    /// without touching state.
    /// </summary>
    private System.Collections.IEnumerator WaitForReady(int attempt, System.Threading.Tasks.Task<bool> task)
    {
        while (attempt == generation && !task.IsCompleted) yield return null;
        if (attempt != generation) yield break;
        // Faulted and cancelled are checked before Result is read, because Result on a faulted
        // task throws.
        if (task.IsFaulted || task.IsCanceled || !task.Result) Finish("实时连接失败");
        else
        {
            Status = RealtimeVoice.Lifecycle.Ready; began = Time.realtimeSinceStartupAsDouble;
            Miss.LogUtilits.LogDiagnostic("[RealtimeVoice] stage=call_ready attempt=" +
                attempt);
            if (runner.InitialMicrophoneAllowed) StartMicrophone();
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// In duration mode, selected server codes only set LastError; the call continues. In per-turn
    /// mode, every new turn id gets a pending entry so reconciliation knows about it even before a
    /// billing event arrives.
    /// </summary>
    private void OnReceived(ServerEvent e)
    {
        if (billing == null) return;
        if (billing.DurationMode)
        {
            if (e.Type == "duration.ack" && !e.Accepted)
                LastError = "暂时无法开始通话，请稍后再试";
            else if (e.Type == "auto.warning"
                && e.Code == "AUTO_NO_SPEECH_RECOGNIZED")
                LastError = "没有听清，请再说一次";
            else if (e.Type == "auto.error"
                && e.Code == "AUTO_QUEUE_FULL_REPEAT_AFTER_READY")
                LastError = "请稍后再说";
            else if (e.Type == "auto.error"
                && e.Code == "AUTO_INPUT_TOO_LONG_WAIT_SILENCE")
                LastError = "请停顿一下再说";
            Changed?.Invoke();
            return;
        }
        if (e.TurnId != null && !billing.Turns.ContainsKey(e.TurnId))
            billing.Turns.Add(e.TurnId, RealtimeVoiceBilling.Pending(e.TurnId));
        switch (e.Type)
        {
            case "auto.billing":      // Points may be unchanged; still parse the result.
                var update = RealtimeVoiceBilling.FromEvent(e);
                billing.Turns[e.TurnId] = update;
                // Refresh the wallet on every billing report; keep input
                // closed while the turn is unknown or under review.
                this.GetSystem<CreditsSystem>().RefreshWallet();
                // An unknown or REVIEW result closes input until reconciliation confirms it; any
                // other result may reopen input.
                if (!update.IsKnown || update.State == "REVIEW") SuspendInput();
                else UpdateInputAvailability(billing);
                break;
            case "auto.error":
                if (e.Code == "AUTO_POINTS_INSUFFICIENT")
                    this.GetSystem<CreditsSystem>().RefreshWallet();
                // This is not a definitive "not finalized" answer.  Keep the
                // microphone closed until this same call reports a final turn.
                if (e.Code == "AUTO_BILLING_PENDING"
                    || e.Code == "AUTO_PREVIOUS_TURN_SETTLING")
                    SuspendInput();
                break;
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Blocks input, stops capture and starts reconciliation, which reopens input through
    /// UpdateInputAvailability once all turns are final.
    /// </summary>
    private void SuspendInput()
    {
        if (runner == null) return;
        runner.Client.SetInputBlocked(true);
        runner?.Capture.StopCapture();
        BeginBillingReconciliation();
    }

    /// <summary>
    /// Re-open input once every known billing snapshot has reached a final
    /// state.
    /// </summary>
    private void UpdateInputAvailability(CallBilling call)
    {
        // Acts only for the current call while input is blocked. An empty turn map keeps it
        // blocked. Example: turn A final and turn B pending keeps input closed until B is final.
        if (call != billing || runner == null || !runner.Client.InputBlocked) return;
        if (call.Turns.Count > 0
            && call.Turns.Values.All(t => t.IsFinal))
            runner.Client.SetInputBlocked(false);
    }

    /// <summary>
    /// Runs on every runner update; Changed fires each tick so level and activity displays stay
    /// current.
    /// </summary>
    private void OnTick()
    {
        UpdateSpeakingPresentation(Status == RealtimeVoice.Lifecycle.Ready
            && Activity == RealtimeVoice.Activity.Speaking);
        Changed?.Invoke();
    }

    /// <summary>
    /// Uses the device AIChatSystem reports as active, the same one StartCall checked in duration
    /// mode.
    /// </summary>
    private bool StartMicrophone()
    {
        var name = this.GetSystem<AIChatSystem>()
            .GetMicrophoneSnapshot()
            .ActiveDeviceName;
        return runner.Capture.StartCapture(runner.Client, name);
    }

    /// <summary>
    /// Turning off only stops capture. Turning on is a no-op while already capturing, and fails if
    /// the client refuses to resume after a network pause.
    /// </summary>
    public bool SetMicrophone(bool enabled)
    {
        if (!CanToggleMicrophone || runner == null) return false;
        if (!enabled)
        {
            runner.Capture.StopCapture(); Changed?.Invoke(); return true;
        }
        if (runner.Capture.IsCapturing) return true;
        if (!runner.Client.ResumeAfterNetworkPause()) return false;
        return StartMicrophone();
    }

    public bool SetPaused(bool value) => false;
    public bool SetProactive(bool value) => false;

    /// <summary>
    /// Output can't be switched off mid-call: the request records an error and returns false.
    /// </summary>
    public bool SetAudioOutput(bool enabled)
    {
        if (Status != RealtimeVoice.Lifecycle.Ready) return false;
        if (enabled) return true;
        LastError = "通话中暂不支持关闭声音";
        Changed?.Invoke();
        return false;
    }

    private void OnCaptureFailed(string message) => Finish(message);
    private void OnClosed(string message) => Finish(message);
    /// <summary>
    /// A null error makes Finish end in Idle; the two handlers above pass a message and end in
    /// Failed.
    /// </summary>
    public void EndCall() => Finish(null);

    /// <summary>
    /// Leaves Status untouched, so a rejected start never leaves Admitting behind.
    /// </summary>
    private bool Reject(string message)
    {
        Miss.LogUtilits.LogDiagnostic("[RealtimeVoice] stage=preflight_rejected reason=" +
            message);
        LastError = message; Changed?.Invoke(); return false;
    }

    /// <summary>
    /// Returns early when already finishing, or when nothing is held and Status is Idle, so
    /// repeated EndCall calls are harmless. A Failed call with nothing held still passes and is
    /// reset.
    /// </summary>
    private void Finish(string error)
    {
        if (finishing || runner == null && cancelAdmission == null && session == null
            && Status == RealtimeVoice.Lifecycle.Idle) return;
        finishing = true;
        Miss.LogUtilits.LogDiagnostic("[RealtimeVoice] stage=call_finish attempt=" +
            generation + " status=" + Status + " failed=" +
            (error != null));
        UpdateSpeakingPresentation(false);
        // Bumped before cancelling so any callback the cancel triggers sees itself as stale.
        ++generation;
        cancelAdmission?.Invoke(); cancelAdmission = null;
        // The runner is detached and its handlers removed before Close, so its Closed event can't
        // reach Finish again.
        var r = runner; runner = null; Status = RealtimeVoice.Lifecycle.Closing;
        if (r != null)
        {
            r.Client.Received -= OnReceived;
            r.Client.Closed -= OnClosed;
            r.Client.DurationBillingChanged -= OnDurationBilling;
            r.Capture.CaptureFailed -= OnCaptureFailed;
            r.Updated -= OnTick;
            r.Close();
        }
        if (session != null) LegacyVoiceHandoff.EndOwnership(session);
        session = null; LastError = error ?? string.Empty;
        Status = error == null ? RealtimeVoice.Lifecycle.Idle
            : RealtimeVoice.Lifecycle.Failed;
        finishing = false;
        // Runs after every finish, clean or failed, so billing for the ended call is still
        // collected.
        BeginBillingReconciliation();
        Changed?.Invoke();
    }

    /// <summary>
    /// Close makes the realtime socket/audio stop immediately and independently,
    /// while still asking for the authoritative asynchronous turn snapshot.
    /// </summary>
    private void BeginBillingReconciliation()
    {
        var call = billing;
        if (call == null || call.ReconcileStarted || disposed) return;
        if (!CanQueryBilling(call)) return;
        call.ReconcileStarted = true;
        // Duration calls always poll. Per-turn calls with no turns have nothing to check and clear
        // the flag at once.
        if (call.DurationMode)
        {
            AIRuntimeDriver.Instance.Run(ReconcileDuration(call));
        }
        else if (call.Turns.Count == 0)
        {
            // A preflight or admission can stop a call that produced no asynchronous progress.
            call.ReconcileStarted = false;
        }
        else AIRuntimeDriver.Instance.Run(ReconcileBilling(call));
    }

    /// <summary>
    /// The stop condition for every billing poll: false after deinit, logout, or a switch to a
    /// different account epoch.
    /// </summary>
    private bool CanQueryBilling(CallBilling call)
    {
        var account = this.GetModel<AccountSessionModel>();
        return !disposed && account.IsLoggedIn && account.AccountEpoch == call.AccountEpoch;
    }

    /// <summary>
    /// Makes up to 3 rounds. Each round lists non-final turns and queries them one by one with a
    /// 3-second gap, so 2 pending turns take at least 6 seconds per round. If turns remain
    /// non-final after the last round, it ends without reopening input.
    /// </summary>
    private System.Collections.IEnumerator ReconcileBilling(CallBilling call)
    {
        const int maxAttempts = 3;
        try
        {
            var api = new RealtimeVoiceSessionApi(AIChannelFactory.CreateBackendHttpChannel());
            for (var attempt = 0; attempt < maxAttempts; attempt++)
            {
                // Copied to an array because the query callback writes into Turns while this list
                // is iterated.
                var notFinal = call.Turns.Values.Where(t => !t.IsFinal).Select(t => t.TurnId).ToArray();
                if (notFinal.Length == 0)
                {
                    UpdateInputAvailability(call);
                    yield break;
                }
                foreach (var turn in notFinal)
                {
                    // Space out the queries for each pending turn.
                    yield return new WaitForSecondsRealtime(3f);
                    if (!CanQueryBilling(call)) yield break;
                    var done = false; long status = 0;
                    api.QueryTurn(AIRuntimeDriver.Instance, call.Character, turn, () => !CanQueryBilling(call), (value, http) =>
                    {
                        done = true; status = http;
                        // Never let an older poll overwrite a final snapshot.
                        if (value != null && (!call.Turns.TryGetValue(turn, out var old) || !old.IsFinal))
                            call.Turns[turn] = value;
                        if (call == billing && CanQueryBilling(call))
                        {
                            UpdateInputAvailability(call); Changed?.Invoke();
                        }
                        if (value != null) this.GetSystem<CreditsSystem>().RefreshWallet();
                    });
                    while (!done && CanQueryBilling(call)) yield return null;
                    // Stop on account change or authorization failure.
                    if (!CanQueryBilling(call) || status == 401 || status == 403) yield break;
                }
            }
        }
        finally { call.ReconcileStarted = false; }
    }

    /// <summary>
    /// Explicit user opt-in to resume legacy voice once no realtime call is
    /// in progress.
    /// </summary>
    public bool ResumeLegacyVoiceByUser()
    {
        // Allowed only when no call is in progress; on success the wake-word system resumes too.
        if (Status != RealtimeVoice.Lifecycle.Idle
            && Status != RealtimeVoice.Lifecycle.Failed) return false;
        if (!LegacyVoiceHandoff.ResumeLegacyByUser()) return false;
        this.GetSystem<AIWakeWordSystem>()
            ?.ResumeAfterRealtimeCall();
        return true;
    }

    public bool EndCallAndResumeLegacyVoiceByUser()
    {
        // Finish runs synchronously with a null error, leaving Status Idle, so the resume check
        // that follows can pass.
        SetCallMode(false);
        return ResumeLegacyVoiceByUser();
    }

    /// <summary>
    /// Acts only when the realtime speaking flag changes. Stopping ends the pet presentation only
    /// if legacy speech is not also using it.
    /// </summary>
    private void UpdateSpeakingPresentation(bool speaking)
    {
        var context = this.GetModel<AIContextModel>();
        if (context.IsRealtimeSpeaking == speaking) return;
        context.IsRealtimeSpeaking = speaking;
        var voice = this.GetSystem<AIVoiceSystem>();
        if (speaking) voice.BeginPetSpeakingPresentation();
        else if (!context.IsPetSpeaking)
            voice.EndPetSpeakingPresentation();
        // If legacy speech has already taken over, do not turn off its output.
    }
}
