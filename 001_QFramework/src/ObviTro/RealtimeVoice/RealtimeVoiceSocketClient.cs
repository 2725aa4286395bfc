/*
 * Runs one realtime voice call over an event channel, from admission through authentication,
 * server event handling and teardown. Connect checks the URL and admission, takes the one-time
 * ticket and subscribes to the channel. OnState sends the auth message when the channel first
 * opens, and OnText parses each server event and applies it to State before acting on it. The host
 * calls Tick periodically to enforce timeouts, backlog pauses, heartbeats and duration-mode pings.
 * All of these paths share the closed flag, the microphone confirmation queue and deadlines read
 * from the injected clock, and teardown goes through Finish, which runs at most once.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Linq;
namespace ObviTro.RealtimeVoice
{
    /// <summary>
    /// Single-use client: Connect throws once started or closed, so each call needs a new instance
    /// and admission ticket.
    /// </summary>
    public sealed class RealtimeVoiceSocketClient : IDisposable
    {
        private readonly IEventChannel channel;
        private readonly Func<double> now;
        private readonly Func<bool> sendBacklogged;
        private readonly Action disconnectAfterSending;
        /// <summary>
        /// Completes true when the session becomes usable and false from Finish; continuations run
        /// asynchronously so awaiting code does not run inline inside channel callbacks.
        /// </summary>
        private TaskCompletionSource<bool> startup;
        /// <summary>
        /// Taken from the admission in Connect, consumed by the auth message, then cleared; Finish
        /// clears it too.
        /// </summary>
        private string ticket;
        /// <summary>
        /// deadline starts as the connect timeout and becomes the 5 second ready timeout after
        /// auth; heartbeat is when the next idle microphone-off message is due.
        /// </summary>
        private double deadline, heartbeat;
        /// <summary>
        /// mic and output hold the wanted states, while State.MicEnabled holds the state the server
        /// confirmed.
        /// </summary>
        private bool started, opened, closed, mic, output;
        private const double NetworkBacklogTimeoutSeconds = 10.0;
        public const string NetworkBacklogMessage = "网络不稳定，通话已结束，请重新开始。";
        public RealtimeVoiceState State { get; } = new RealtimeVoiceState();
        public event Action<ServerEvent> Received;
        public event Action<string> Closed, Diagnostic;
        private readonly string callId = Guid.NewGuid().ToString("N");
        private string diagnosticSessionId = "none";
        private string connectionUrl = "invalid";
        private long eventCount, audioFrames, decodedBytes, ignoredAudioFrames;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// High-frequency playback stages are dropped, and handler exceptions are swallowed so
        /// diagnostics cannot break protocol handling.
        /// </summary>
        internal void Trace(string message)
        {
            if (message.StartsWith("stage=play_enqueued ") ||
                message.StartsWith("stage=play_observed ") ||
                message.StartsWith("stage=play_due ") ||
                message.StartsWith("stage=play_dsp_completed ")) return;
            try { Diagnostic?.Invoke("call_id=" + callId + " session_id=" + diagnosticSessionId +
                " utc=" + DateTime.UtcNow.ToString("O") + " elapsed_ms=" + clock.ElapsedMilliseconds +
                " " + message); }
            catch { }
        }
        /// <summary>
        /// Each sent microphone request enqueues its value, and an auto.mic event is accepted only
        /// if it matches the head. RequestMicrophone never enqueues while one is pending, so the
        /// queue holds at most one entry.
        /// </summary>
        private readonly Queue<bool> micConfirmations = new Queue<bool>();
        public bool MicrophonePending => micConfirmations.Count > 0;
        public bool InputBlocked { get; private set; }
        public bool NetworkPaused { get; private set; }
        /// <summary>
        /// Resuming requires that the confirmed microphone is off, nothing is pending and the send
        /// queue has drained.
        /// </summary>
        public bool CanResumeAfterNetworkPause => CanSend && !MicrophonePending &&
            !State.MicEnabled && !IsSendBacklogged;
        private bool IsSendBacklogged => sendBacklogged != null && sendBacklogged();
        /// <summary>
        /// A value of -1 means no continuous backlog is being timed.
        /// </summary>
        private double networkBacklogSince = -1.0;
        /// <summary>
        /// Requires both the wanted and the confirmed microphone state to be on, with no
        /// confirmation outstanding.
        /// </summary>
        public bool CanUploadAudio => CanSend && MediaReady && !InputBlocked && !NetworkPaused && mic && State.MicEnabled && !MicrophonePending;
        public RealtimeVoiceSocketClient(IEventChannel channel, Func<double> monotonicClock = null,
            Func<bool> sendBacklogged = null, Action disconnectAfterSending = null,
            Action disconnectDurationAfterSending = null)
        {
            // The default clock is the stopwatch in seconds, so deadlines are unaffected by
            // wall-clock changes.
            this.channel = channel ?? throw new ArgumentNullException(nameof(channel)); now = monotonicClock ?? (() => clock.Elapsed.TotalSeconds);
            this.sendBacklogged = sendBacklogged;
            // Both disconnect callbacks fall back to channel.Disconnect when not supplied.
            this.disconnectAfterSending = disconnectAfterSending ?? channel.Disconnect;
            this.disconnectDurationAfterSending = disconnectDurationAfterSending ?? channel.Disconnect;
        }

        public Task<bool> Connect(string url, AdmissionTicket admission, bool micEnabled, bool outputEnabled)
        {
            if (started || closed) throw new InvalidOperationException("Create a new client and ticket for each connection.");
            // startup is created before validation, so an early failure still returns a task
            // completed with false by Finish.
            diagnosticSessionId = admission?.SessionId ?? "none"; started = true; startup = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (!Uri.TryCreate(url, UriKind.Absolute, out var destination) || (destination.Scheme != "ws" && destination.Scheme != "wss") ||
                destination.AbsolutePath != "/api/realtime/v1/ws" || destination.Query.Length != 0 ||
                destination.Fragment.Length != 0 || destination.UserInfo.Length != 0 || admission == null)
            {
                // The admission is discarded so its ticket cannot be used after a rejected URL.
                admission?.Discard();
                Finish("暂时无法开始通话，请稍后重试", false); return startup.Task;
            }
            // Only scheme, authority and path are kept for logs.
            connectionUrl = destination.GetLeftPart(UriPartial.Path);
            DurationMode = admission.DurationMode;
            Trace("stage=connect url=" + connectionUrl);
            ticket = admission.TakeTicket();
            // A null ticket ends the attempt before any channel handler is subscribed.
            if (ticket == null) { Finish("连接已失效，请重新开始通话", false); return startup.Task; }
            mic = micEnabled; output = outputEnabled;
            State.BeginAdmission();
            State.BeginConnection(admission.SessionId);
            // The connect timeout reuses the 10 second backlog constant.
            deadline = now() + NetworkBacklogTimeoutSeconds;
            channel.OnStateChanged += OnState; channel.OnTextMessage += OnText; channel.OnBinaryMessage += OnBinary;
            // A synchronous throw from Connect ends the attempt, and the returned task resolves to
            // false.
            try { channel.Connect(url); } catch { Finish("实时连接失败", false); }
            return startup.Task;
        }

        /// <summary>
        /// A disconnect always ends the call, and the send-backlog reason maps to the backlog
        /// message. Only the first connected notification sends auth, and it fails if it arrives
        /// after the connect deadline.
        /// </summary>
        private void OnState(bool connected, string ignoredReason)
        {
            if (closed) return;
            if (!connected) { Finish(ignoredReason == "realtime_send_backlog" ? NetworkBacklogMessage : "实时连接已断开，请重新进入", false); return; }
            if (opened) return;
            if (now() >= deadline) { Finish("实时连接超时", false); return; }
            opened = true; string auth;
            try { auth = Protocol.Auth(State.SessionId, ticket); } catch { Finish("连接失败，请重新开始通话", false); return; }
            // The ticket is cleared before sending so it is used once, and the deadline becomes 5
            // seconds for the server to reach ready.
            ticket = null; deadline = now() + 5.0; Send(auth);
        }
        /// <summary>
        /// Binary frames are not part of the protocol, so any binary frame ends the call.
        /// </summary>
        private void OnBinary(byte[] ignored) => Finish("连接异常，请重新开始通话", false);
        private void OnText(string ignoredType, string json)
        {
            if (closed) return;
            if (!opened) { Finish("连接异常，请重新开始通话", false); return; }
            // The ready timeout is checked on every message as well as in Tick.
            if (State.Status != Lifecycle.Ready && now() >= deadline) { Finish("连接超时，请重新开始通话", false); return; }
            var result = Protocol.ParseServer(json, out var e, DurationMode);
            if (result == ParseResult.Invalid) { Trace("stage=parse_invalid"); Finish("连接异常，请重新开始通话", false); return; }
            // Unknown event types are skipped without closing.
            if (result == ParseResult.Unknown) { Trace("stage=receive_unknown"); return; }
            // In duration mode, media arriving before billing is active is dropped and its audio
            // buffer is zeroed.
            if (DurationMode && !MediaReady && e.SessionId == State.SessionId &&
                (e.Type == "auto.audio.delta" || e.Type == "auto.text.delta" || e.Type == "auto.input.started"))
            {
                if (e.Audio != null) Array.Clear(e.Audio, 0, e.Audio.Length);
                Trace("stage=early_media_ignored");
                return;
            }
            if (e.Type == "auto.mic")
            {
                // Stale or unsolicited acknowledgements are ignored; for example, with true
                // queued, an auto.mic reporting false is ignored.
                if (micConfirmations.Count == 0 || micConfirmations.Peek() != e.MicEnabled)
                {
                    Trace("stage=mic_ack_ignored");
                    return;
                }
            }
            var applied = State.Apply(e);
            eventCount++;
            if (e.Type == "auto.audio.delta")
            {
                audioFrames++;
                decodedBytes += e.Audio.Length;
                if (applied == ApplyResult.Ignored)
                    ignoredAudioFrames++;
            }
            if (e.Type != "auto.audio.delta" && e.Type != "auto.text.delta" && e.Type != "auto.billing")
                Trace("stage=receive type=" + e.Type +
                    " turn_id=" + (e.TurnId ?? "none") +
                    " event_index=" + eventCount +
                    " epoch=" + e.Epoch +
                    " audio_frames=" + audioFrames +
                    " decoded_bytes=" + decodedBytes +
                    " ignored_audio_frames=" + ignoredAudioFrames +
                    " seq=" + e.Seq +
                    " pcm_bytes=" + (e.Audio?.Length ?? 0) +
                    " result=" + applied +
                    " playback_version=" + State.PlaybackVersion +
                    (e.Reason == null ? string.Empty : " reason=" + SafeCode(e.Reason)));
            // Ignored events still have their audio buffer zeroed before returning.
            if (applied == ApplyResult.Ignored)
            {
                if (e.Audio != null) Array.Clear(e.Audio, 0, e.Audio.Length);
                return;
            }
            if (applied == ApplyResult.ProtocolError) { Finish("连接异常，请重新开始通话", false); return; }
            if (e.Type == "session.error") { Trace("stage=server_error code=" + SafeCode(e.Code)); Finish(Error(e.Code), false); return; }
            if (DurationMode)
            {
                // Duration handling can finish the call, so the closed check follows it.
                ReceiveDuration(e);
                if (closed) return;
            }
            if (e.Type == "auto.mic")
            {
                // If the wanted state changed while a request was pending, a new request follows.
                // For example, request true is pending and the user switches off: mic becomes
                // false with no send; when true is acknowledged it is dequeued and false is then
                // sent.
                micConfirmations.Dequeue();
                if (mic != e.MicEnabled && !RequestMicrophone(mic)) return;
            }
            if (e.Type == "auto.error")
            {
                Trace("stage=auto_error code=" + SafeCode(e.Code));
                // Outside duration mode the two billing codes block input instead of ending the
                // call. The three retry codes are forwarded without closing, and every other code
                // is forwarded and then ends the call, as the billing codes do in duration mode.
                if (!DurationMode)
                {
                    if (e.Code == "AUTO_BILLING_PENDING" ||
                        e.Code == "AUTO_PREVIOUS_TURN_SETTLING")
                        SetInputBlocked(true);
                }
                // SetInputBlocked may send a microphone message, and that send can close the
                // client.
                if (closed) return;
                if (e.Code != "AUTO_INPUT_TOO_LONG_WAIT_SILENCE" &&
                    e.Code != "AUTO_QUEUE_FULL_REPEAT_AFTER_READY" &&
                    e.Code != "AUTO_STILL_GENERATING" &&
                    (DurationMode || (e.Code != "AUTO_BILLING_PENDING" &&
                        e.Code != "AUTO_PREVIOUS_TURN_SETTLING")))
                {
                    Received?.Invoke(e); Finish(Error(e.Code), false); return;
                }
            }
            if (e.Type == "auto.ready")
            {
                Trace("stage=ready pcm_format=s16le channels=1 pcm_rate=" + 24000);
                // In duration mode startup completes later, once billing is active. Otherwise the
                // wanted microphone state is sent first and the task resolves true only if that
                // send went through.
                heartbeat = now() + 5; if (DurationMode) StartDuration(); else { if (!RequestMicrophone(mic)) return; startup.TrySetResult(true); }
            }
            Received?.Invoke(e);
        }
        public void Tick()
        {
            if (!started || closed) return;
            // Before ready only the deadline is checked, and the message depends on whether the
            // channel ever opened.
            if (State.Status != Lifecycle.Ready) { if (now() >= deadline) Finish(opened ? "连接超时，请重新开始通话" : "实时连接超时", false); return; }
            var backlogged = IsSendBacklogged;
            // A backlog pauses input only while the microphone is wanted on.
            if (mic && backlogged) PauseForNetworkBacklog();
            if (closed) return;
            if (NetworkPaused)
            {
                // Once paused, only continuous backlog is timed, and any clear tick resets the
                // timer. For example, backlog seen at 100 s and still present at 110 s ends the
                // call.
                if (!backlogged) networkBacklogSince = -1.0;
                else if (networkBacklogSince < 0.0) networkBacklogSince = now();
                else if (now() - networkBacklogSince >= NetworkBacklogTimeoutSeconds)
                {
                    Finish(NetworkBacklogMessage, false);
                    return;
                }
            }
            if (DurationMode) { TickDuration(); return; }
            // With the microphone off and idle, microphone-off is resent every 5 seconds as a
            // keepalive; RequestMicrophone also pushes this time forward.
            if (!mic && !MicrophonePending && now() >= heartbeat)
            {
                heartbeat = now() + 5.0; var submitted = RequestMicrophone(false);
                Trace("stage=heartbeat mic=" + mic + " output=" + output +
                    " submitted=" + submitted);
            }
        }
        public void SetInputState(bool micEnabled, bool outputEnabled) { output = outputEnabled; SetMicrophoneState(micEnabled); }
        public void SetMicrophoneState(bool enabled)
        {
            // Enabling is refused while input is blocked or paused, but disabling always proceeds.
            if (enabled && (InputBlocked || NetworkPaused)) return;
            // Before media is ready in duration mode only the wish is recorded; ReceiveDuration
            // sends it once billing becomes active.
            if (started && !closed && DurationMode && !MediaReady) { mic = enabled; return; }
            // No request is made when the wanted state is unchanged and either a request is
            // pending or the server already confirms it.
            if (!CanSend || mic == enabled && (MicrophonePending || State.MicEnabled == enabled)) return;
            RequestMicrophone(enabled);
        }
        public void SetInputBlocked(bool blocked)
        {
            InputBlocked = blocked;
            // Unblocking does not turn the microphone back on.
            if (blocked) SetMicrophoneState(false);
        }
        /// <summary>
        /// The wish is recorded even while a request is pending and is reconciled when that request
        /// is acknowledged. The method returns true in that case and otherwise returns the send
        /// result.
        /// </summary>
        private bool RequestMicrophone(bool enabled)
        { mic = enabled; if (MicrophonePending) return true; micConfirmations.Enqueue(enabled); heartbeat = now() + 5.0; return Send(Protocol.Microphone(State.SessionId, enabled)); }
        public void SetAudioOutputState(bool enabled) { output = enabled; }
        public void PauseForNetworkBacklog()
        {
            // Pausing needs a ready session, and it also turns the microphone off.
            if (!CanSend || NetworkPaused) return;
            NetworkPaused = true;
            networkBacklogSince = now();
            Trace("stage=network_paused");
            SetMicrophoneState(false);
        }
        public bool ResumeAfterNetworkPause()
        {
            if (!NetworkPaused) return true;
            // Clearing the pause does not re-enable the microphone, so the caller must request
            // that separately.
            if (!CanResumeAfterNetworkPause || InputBlocked) return false;
            NetworkPaused = false;
            networkBacklogSince = -1.0;
            return true;
        }
        public void AbortPlayback() => Finish("实时音频播放失败，请重新进入", false);
        public bool SendAudio(byte[] pcm)
        {
            // Only frames of exactly 3200 bytes are accepted; a backlog pauses input and drops the
            // frame.
            if (!CanUploadAudio || pcm == null || pcm.Length != 3200) return false;
            if (IsSendBacklogged)
            {
                PauseForNetworkBacklog();
                return false;
            }
            var seq = State.InputSeq;
            var json = Protocol.InputAudio(State.SessionId, seq, pcm);
            bool submitted = Send(json);
            // The sequence is consumed only after a successful send, so a failed frame's number is
            // reused by the next one.
            if (submitted) State.TakeInputSequence();
            // Logs failures, the first three frames and every 50th frame.
            if (!submitted || seq < 3 || seq % 50 == 0)
                Trace("stage=audio_submit seq=" + seq + " pcm_bytes=" + pcm.Length +
                    " json_bytes=" + System.Text.Encoding.UTF8.GetByteCount(json) +
                    " submitted=" + submitted);
            return submitted;
        }
        public bool SetPaused(bool paused) => false;
        public bool SetProactive(bool enabled) => false;
        public bool AcknowledgePlayback(string session, long epoch, long version, string response)
        {
            // State builds the acknowledgement; the method returns false when the session is not
            // ready or State declines it.
            if (!CanSend || !State.TryAcknowledge(session, epoch, version, response, false, out var json, now())) return false;
            var submitted = Send(json);
            Trace("stage=played_submit turn_id=" + response + " submitted=" + submitted);
            return submitted;
        }
        private bool CanSend => !closed && State.Status == Lifecycle.Ready;
        private bool Send(string json)
        {
            if (closed) return false;
            // A dropped channel ends the call, and a timeout maps to the backlog message. It
            // returns !closed because SendText can trigger callbacks that close the client.
            try { if (!channel.IsConnected) { Finish("实时连接已断开，请重新进入", false); return false; } channel.SendText(json); return !closed; }
            catch (TimeoutException) { Finish(NetworkBacklogMessage, false); return false; }
            catch { Finish("实时消息发送失败", false); return false; }
        }
        public void Dispose()
        {
            if (closed) return;
            // Outside duration mode a close message is sent first, and Finish then uses the
            // graceful disconnect.
            if (CanSend && !DurationMode) Send(Protocol.Close(State.SessionId));
            Finish(null, true);
        }
        /// <summary>
        /// closed is set first so re-entrant callbacks return at once. The duration stop is sent
        /// before unsubscribing and disconnecting, startup resolves false unless it already
        /// resolved, and Closed receives null for a user close or a normal stop.
        /// </summary>
        private void Finish(string error, bool graceful = false)
        {
            if (closed) return;
            closed = true; ticket = null; mic = false; output = false;
            micConfirmations.Clear();
            if (DurationMode) SendDurationStop();
            Trace("stage=finish status=" + State.Status + " reason=" + (error ?? "user_close") +
                " url=" + connectionUrl + " events=" + eventCount +
                " audio_frames=" + audioFrames + " decoded_bytes=" + decodedBytes +
                " ignored_audio_frames=" + ignoredAudioFrames);
            channel.OnStateChanged -= OnState; channel.OnTextMessage -= OnText; channel.OnBinaryMessage -= OnBinary;
            State.Close(error != null); startup?.TrySetResult(false);
            try
            {
                if (DurationMode) disconnectDurationAfterSending();
                else if (graceful) disconnectAfterSending();
                else channel.Disconnect();
            }
            catch { }
            Closed?.Invoke(error);
        }
        private static string SafeCode(string code)
        {
            // Only 1 to 80 letters, digits, underscores or hyphens are logged as given; for
            // example a code containing a space is logged as "unknown".
            return Regex.IsMatch(code ?? string.Empty, @"\A[A-Za-z0-9_-]{1,80}\z")
                ? code : "unknown";
        }
        private static string Error(string code)
        {
            // Unlisted or null codes fall to the default message.
            switch (code)
            {
                case "AUTO_POINTS_INSUFFICIENT":
                    return "暂时无法继续通话，请稍后重试";
                case "AUTO_BILLING_PENDING":
                case "AUTO_PREVIOUS_TURN_SETTLING":
                    return "通话暂时不可用，请稍后重试";
                case "AUTO_CONTEXT_COMMIT_FAILED":
                case "AUTO_USER_TRANSCRIPT_INVALID":
                    return "通话处理失败，请重新开始";
                case "PTT_FAILED_OR_REVIEW": return "通话处理失败，请重新开始";
                case "invalid_message":
                case "protocol_error": return "连接异常，请重新开始通话";
                case "mode_conflict": return "当前已有其他语音连接";
                case "provider_error": return "通话暂时不可用，请稍后重试";
                case "session_timeout": return "实时会话已超时";
                case "rate_limited": return "请求过于频繁，请稍后重新进入";
                case "owner_lost": return "连接已失效，请重新开始通话";
                case "service_unavailable": return "实时服务不可用";
                default: return "连接异常，请重新开始通话";
            }
        }

        public bool DurationMode { get; private set; }
        public DurationBilling DurationSnapshot { get; private set; }
        /// <summary>
        /// Outside duration mode the client counts as ready whenever it is not closed; in duration
        /// mode it also needs the start acknowledgement and an ACTIVE snapshot.
        /// </summary>
        public bool MediaReady => !closed && (!DurationMode ||
            (durationStartAcknowledged && DurationSnapshot?.CallState == "ACTIVE"));
        public event Action<DurationBilling> DurationBillingChanged;
        /// <summary>
        /// durationStartRequest matches the start acknowledgement, and the automatic retry reuses
        /// the same id.
        /// </summary>
        private string durationStartRequest, durationSession;
        private bool durationStartAcknowledged, durationStartRetried;
        private bool durationStartRejected, durationMicrophoneInitialized;
        private double durationReadyDeadline, durationStartDeadline;
        private double durationNextPing;
        private double durationLastPong;
        private long durationNextPingSeq;
        /// <summary>
        /// Starts at -1 so a pong for ping 0 counts.
        /// </summary>
        private long durationLastPongSeq = -1;
        private readonly Action disconnectDurationAfterSending;

        private void StartDuration()
        {
            durationSession = State.SessionId;
            // Liveness is measured from ready, and media must be active within 15 seconds.
            durationLastPong = now();
            durationNextPing = now() + 5;
            durationReadyDeadline = now() + 15;
            RequestDurationStart();
        }

        private void RequestDurationStart()
        {
            durationStartRejected = false;
            durationStartRetried = false;
            // Each user-driven attempt gets a new request id and resets the rejected and retried
            // flags.
            durationStartRequest = Guid.NewGuid().ToString("N");
            durationStartDeadline = now() + 5;
            Send(DurationProtocol.Command(State.SessionId, "duration.start", durationStartRequest));
        }

        public bool RetryDurationStartByUser()
        {
            // A retry is allowed only after a points-insufficient rejection, while the snapshot is
            // READY and before the ready deadline.
            if (closed || !DurationMode || !durationStartRejected ||
                DurationSnapshot?.CallState != "READY" || now() >= durationReadyDeadline) return false;
            RequestDurationStart();
            return !closed;
        }

        private bool ApplyDurationSnapshot(DurationBilling snapshot)
        {
            // Returns false only when a handler closed the client; stale revisions and regressions
            // are ignored but processing continues. For example, with revision 7 ACTIVE and 5000
            // ms billable, revision 8 READY is ignored, and so is revision 8 ACTIVE with 4000 ms.
            if (DurationSnapshot != null)
            {
                if (snapshot.Revision <= DurationSnapshot.Revision) return true;
                if (DurationSnapshot.CallState == "STOPPED" && snapshot.CallState != "STOPPED" ||
                    DurationSnapshot.CallState == "ACTIVE" && snapshot.CallState == "READY" ||
                    DurationSnapshot.SettlementState == "SETTLED" && snapshot.SettlementState != "SETTLED" ||
                    snapshot.CallState != "STOPPED" && snapshot.SettlementState != "REVIEW" &&
                        snapshot.BillableMs < DurationSnapshot.BillableMs)
                {
                    Trace("stage=duration_snapshot_ignored");
                    return true;
                }
            }
            DurationSnapshot = snapshot;
            DurationBillingChanged?.Invoke(snapshot);
            return !closed;
        }

        private void ReceiveDuration(ServerEvent e)
        {
            // The snapshot is applied before the acknowledgement so the READY check sees the
            // latest state.
            if (e.DurationBilling != null && !ApplyDurationSnapshot(e.DurationBilling)) return;
            if (e.Type == "duration.ack" && e.Command == "duration.start" &&
                e.RequestId == durationStartRequest)
            {
                if (!e.Accepted)
                {
                    // A points-insufficient rejection in READY waits for a user retry; any other
                    // rejection ends the call.
                    if (e.Code == "DURATION_POINTS_INSUFFICIENT" && DurationSnapshot?.CallState == "READY")
                        durationStartRejected = true;
                    else { Finish("暂时无法开始通话，请稍后再试", false); return; }
                }
                else durationStartAcknowledged = true;
            }
            // STOPPED ends with a null error, while REVIEW ends with a message.
            if (DurationSnapshot?.CallState == "STOPPED") { Finish(null, false); return; }
            if (DurationSnapshot?.SettlementState == "REVIEW") { Finish("通话暂时不可用，请稍后再试", false); return; }
            if (MediaReady)
            {
                // The wanted microphone state is sent once, on the first active media, before
                // startup resolves.
                if (!durationMicrophoneInitialized)
                {
                    durationMicrophoneInitialized = true;
                    if (!RequestMicrophone(mic)) return;
                }
                startup.TrySetResult(true);
            }
            if (e.Type == "duration.pong")
            {
                // Only pongs for pings already sent count, and only an increasing sequence
                // refreshes liveness. For example, after pings 0 to 3, pong 4 is ignored and pong
                // 2 after pong 3 changes nothing.
                if (e.Seq >= durationNextPingSeq) { Trace("stage=pong_ignored"); return; }
                if (e.Seq > durationLastPongSeq) { durationLastPongSeq = e.Seq; durationLastPong = now(); }
            }
        }

        private void TickDuration()
        {
            if (!MediaReady && now() >= durationReadyDeadline)
            { Finish("暂时无法开始通话，请重新开始", false); return; }
            // 15 seconds without a valid pong ends the call; pings go out every 5 seconds.
            if (now() - durationLastPong >= 15) { Finish("网络连接已中断", false); return; }
            if (now() >= durationNextPing)
            {
                durationNextPing = now() + 5;
                var seq = durationNextPingSeq++;
                if (!Send(DurationProtocol.Ping(State.SessionId, seq))) return;
            }
            // An unanswered start is resent once after 5 seconds with the same id, and a second
            // timeout ends the call; this is suppressed while a rejection awaits the user.
            if (!MediaReady && !durationStartRejected && now() >= durationStartDeadline)
            {
                if (durationStartRetried) { Finish("连接确认超时，请重新开始通话", false); return; }
                durationStartRetried = true;
                durationStartDeadline = now() + 5;
                if (!Send(DurationProtocol.Command(State.SessionId, "duration.start",
                    durationStartRequest))) return;
            }
            // ToArray materializes the due turns before AcknowledgePlayback calls back into State.
            foreach (var turn in State.DuePlayedConfirmations(now(), turn =>
                Trace("stage=played_ack_missing turn_id=" + turn)).ToArray())
            {
                AcknowledgePlayback(State.SessionId, State.Epoch, State.PlaybackVersion, turn);
                if (closed) return;
            }
        }

        private void SendDurationStop()
        {
            // SendText is called directly because Send refuses once closed; this is best effort
            // and skipped when disconnected, never started or already stopped.
            if (!channel.IsConnected || durationSession == null ||
                DurationSnapshot?.CallState == "STOPPED") return;
            try { channel.SendText(DurationProtocol.Command(durationSession, "duration.stop",
                Guid.NewGuid().ToString("N"))); }
            catch { Trace("stage=stop_send_failed"); }
        }
    }
}
