/*
 * Requests realtime voice sessions and reads duration billing, account status and per-turn billing
 * over an injected channel. Every request requires auth and logs diagnostics under one id per
 * instance. The read-only queries report a null result with the HTTP status (0 when there is no
 * response). They drop the result once the caller's cancellation function returns true. Create
 * returns a cancel action that only sets a flag. The request still completes, so an accepted
 * ticket can be handed to onAbandoned and discarded.
 */
#define OBVITRO_DIAGNOSTIC_LOG
using System;
using System.Diagnostics;
using ObviTro.RealtimeVoice;

/// <summary>登录桌面直接持有账号令牌并申请一次实时语音会话。</summary>
public sealed class RealtimeVoiceSessionApi
{
    readonly IRequestChannel channel;
    /// <summary>
    /// Generated once per instance, so every request made through the same object shares this id in
    /// the logs.
    /// </summary>
    readonly string diagnosticId = Guid.NewGuid().ToString("N");

    /// <summary>注入远端请求通道。</summary>
    public RealtimeVoiceSessionApi(IRequestChannel channel)
    {
        this.channel = channel ?? throw new ArgumentNullException(nameof(channel));
    }

    /// <summary>
    /// 查询指定角色在指定会话中的计费。
    /// </summary>
    /// <param name="runner">提供结果级协程。</param>
    /// <param name="character">会话申请时的角色。</param>
    /// <param name="session">本端最近一次 accepted 会话。</param>
    /// <param name="cancelled">宿主是否已不再接收结果。</param>
    /// <param name="completed">解析后的计费；没有则为null。</param>
    public void QueryDurationBilling(
        AIRuntimeDriver runner,
        string character,
        string session,
        Func<bool> cancelled,
        Action<DurationBilling, long> completed)
    {
        // The built body is thrown away. The call only lets the character code be rejected before
        // anything is sent, and its exception reaches the caller.
        Admission.RequestBody(character, false, false);
        // Checked after the character code, so an invalid character fails first.
        if (string.IsNullOrWhiteSpace(session)) throw new ArgumentException("session");
        Query(
            runner,
            DurationProtocol.BillingPath(session) +
                "?character_code=" + Uri.EscapeDataString(character),
            cancelled,
            response =>
            {
                DurationBilling billing = null;
                // billing stays null on a failed response or a failed parse, and the status code
                // is 0 when no response arrived.
                if (response != null && response.IsSuccess) DurationBilling.TryParse(response.StatusCode, response.Text, session, character, out billing);
                completed(billing, response != null ? response.StatusCode : 0);
            });
    }

    /// <summary>查询 backend 授权的长会话账户状态。</summary>
    /// <param name="runner">提供结果级协程。</param>
    /// <param name="cancelled">宿主是否已不再接收结果。</param>
    /// <param name="completed">解析后的账户状态；失败则为空。</param>
    public void QueryDurationStatus(
        AIRuntimeDriver runner,
        string character,
        Func<bool> cancelled,
        Action<DurationAccountStatus, long> completed)
    {
        Admission.RequestBody(character, false, false);
        Miss.LogUtilits.LogDiagnostic("[RealtimeVoice] stage=status_request request_id=" + diagnosticId);
        // The character code is URL-escaped, so "a b" becomes "a%20b" in the query string.
        Query(runner, "/api/realtime/v1/auto/status?character_code=" + Uri.EscapeDataString(character), cancelled, response =>
        {
            DurationAccountStatus status = null;
            if (response != null && response.IsSuccess)
                DurationAccountStatus.TryParse(response.StatusCode, response.Text, out status);
            Miss.LogUtilits.LogDiagnostic("[RealtimeVoice] stage=status_response request_id=" + diagnosticId +
                " http=" + (response != null ? response.StatusCode : 0) +
                " code=" + response?.BusinessCode +
                " parsed=" + (status != null) +
                " can_start=" + (status?.CanStart ?? false));
            completed(status, response != null ? response.StatusCode : 0);
        });
    }

    /// <summary>
    /// 按本次宿主生命周期取消只读查询回调，且只回调一次。
    /// </summary>
    void Query(
        AIRuntimeDriver runner,
        string path,
        Func<bool> cancelled,
        Action<ChannelResponse> completed)
    {
        // Shared by both callbacks, so completed runs at most once even if both were delivered.
        var finished = false;
        void FinishOnce(ChannelResponse response)
        {
            // cancelled is invoked on every delivery and must not be null. Once it returns true,
            // the result is dropped and completed is never called.
            if (finished || cancelled()) return;
            finished = true;
            completed(response);
        }
        channel.Send(runner, new ChannelRequest
        {
            Path = path,
            Method = AIHttpMethod.Get,
            RequireAuth = true,
            IsCancelled = cancelled,
            TimeoutSeconds = 10f
        }, FinishOnce, FinishOnce);
    }

    /// <summary>按轮次查询实时语音计费。</summary>
    public void QueryTurn(AIRuntimeDriver runner, string characterCode, string turn, Func<bool> cancelled, Action<RealtimeVoiceBilling, long> completed)
    {
        Admission.RequestBody(characterCode, false, false);
        // The turn id is validated before it is placed unescaped in the path; the character code
        // is escaped.
        Protocol.ValidateTurnId(turn);
        // Only the cancellation check guards this callback; there is no once-only flag as in
        // Query.
        Action<ChannelResponse> finish = response =>
        {
            if (cancelled()) return;
            RealtimeVoiceBilling value = null;
            if (response != null && response.IsSuccess) RealtimeVoiceBilling.TryParse(response.StatusCode, response.Text, turn, out value);
            completed(value, response != null ? response.StatusCode : 0);
        };
        channel.Send(runner, new ChannelRequest
        {
            Path = "/api/realtime/v1/auto/turns/" + turn + "?character_code=" + Uri.EscapeDataString(characterCode),
            Method = AIHttpMethod.Get,
            RequireAuth = true,
            IsCancelled = cancelled,
            TimeoutSeconds = 10f
        }, finish, finish);
    }

    /// <summary>
    /// 申请一次实时语音会话；返回的委托用于取消接收结果。
    /// </summary>
    public Action Create(
        AIRuntimeDriver runner,
        string characterCode,
        bool proactive,
        Action<AdmissionTicket> onSuccess,
        Action<string> onError,
        Action<AdmissionTicket> onAbandoned = null,
        Action onCompleted = null,
        bool durationMode = false)
    {
        // Guards deliver so that only the first response is handled.
        var completed = false;
        var elapsed = Stopwatch.StartNew();
        Miss.LogUtilits.LogDiagnostic("[RealtimeVoice] stage=session_request request_id=" + diagnosticId + " duration_mode=" + durationMode);
        var cancelled = false;
        // The action only sets this flag; the request is not informed, since no IsCancelled is set
        // on it below.
        Action cancel = () => cancelled = true;
        string payload;
        // On invalid input nothing is sent. onCompleted runs before onError, the same order as for
        // a real response, and the cancel action is still returned.
        try { payload = Admission.RequestBody(characterCode, proactive, durationMode); }
        catch (ArgumentException) { onCompleted?.Invoke(); onError?.Invoke("暂时无法开始通话，请稍后重试"); return cancel; }
        Action<ChannelResponse> deliver = response =>
        {
            if (completed) return;
            completed = true;
            Miss.LogUtilits.LogDiagnostic("[RealtimeVoice] stage=session_response request_id=" + diagnosticId +
                " http=" + (response != null ? response.StatusCode : 0) +
                " code=" + response?.BusinessCode +
                " cancelled=" + cancelled +
                " elapsed_ms=" + elapsed.ElapsedMilliseconds);
            // Runs before success or failure handling, and also when cancelled, so it fires on
            // every handled outcome.
            onCompleted?.Invoke();
            if (response != null && response.IsSuccess &&
                Admission.TryParse(response.StatusCode, response.Text, out var ticket, durationMode))
            {
                Miss.LogUtilits.LogDiagnostic("[RealtimeVoice] stage=session_created request_id=" + diagnosticId +
                    " session_id=" + ticket.SessionId);
                // A cancelled but accepted session goes to onAbandoned, and Discard runs in
                // finally even if that callback throws. With no onSuccess, the ticket is discarded
                // too.
                if (cancelled)
                {
                    try { onAbandoned?.Invoke(ticket); }
                    finally { ticket.Discard(); }
                }
                else if (onSuccess != null) onSuccess(ticket);
                else ticket.Discard();
            }
            else if (!cancelled)
            {
                // Reached only when not cancelled; a cancelled failure reports nothing beyond
                // onCompleted. Without a response the status is 0 and the text is null.
                var message = Admission.ErrorMessage(response != null ? response.StatusCode : 0,
                    response != null ? response.Text : null);
                Miss.LogUtilits.LogDiagnostic("[RealtimeVoice] stage=session_rejected request_id=" + diagnosticId + " reason=" + message);
                onError?.Invoke(message);
            }
        };
        channel.Send(runner, new ChannelRequest
        {
            Path = "/api/realtime/v1/sessions",
            Method = AIHttpMethod.Post,
            Body = payload,
            RequireAuth = true,
            TimeoutSeconds = 15f
        }, deliver, deliver);
        return cancel;
    }
}
