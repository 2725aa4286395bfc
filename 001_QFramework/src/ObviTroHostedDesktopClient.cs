/*
 * Runs a desktop helper process for the logged-in account and talks to it over a local HTTP
 * bridge. Open starts the process, waits for its handshake, attaches the account identity and then
 * asks the host to open. A Poll coroutine then checks the host every two seconds, tracks its
 * phase, and starts Fulfil for each new model-session request; Fulfil gets a ticket from the
 * backend and posts the result back. Every step checks Current, which ties the work to one process
 * instance, account epoch and backend endpoint. When that binding breaks, Poll calls Invalidate,
 * which asks the host to clean up and then terminates and disposes the process.
 */
using Miss;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using QFramework;
using UnityEngine;
using UnityEngine.Networking;

public sealed class ObviTroHostedDesktopClient : IDisposable
{
    /// <summary>
    /// The one host this client owns; coroutines hold their own process reference and compare it
    /// with this field by reference, so work started for a replaced process stops.
    /// </summary>
    ObviTroHostedProcess mProcess;
    AccountSessionModel mSession;
    /// <summary>
    /// Account epoch captured at attach; Current turns false as soon as the session's epoch
    /// differs, such as after an account switch.
    /// </summary>
    long mEpoch;
    /// <summary>
    /// Attachment id from a successful attach, sent in every Binding body; while null, Invalidate
    /// skips the invalidate request.
    /// </summary>
    string mAttachment;
    /// <summary>
    /// Id of the model-session request being fulfilled; Poll uses it to avoid starting a second
    /// Fulfil for the same ticket, and Fulfil stops once it changes.
    /// </summary>
    string mActiveRequest;
    string mEndpoint;
    /// <summary>
    /// mClosing makes Current false so outstanding non-cleanup requests stop while teardown runs;
    /// mReady mirrors the last successful poll.
    /// </summary>
    bool mClosing, mDisposed, mReady;
    string mPhase = "connecting";
    string mLastStateDiagnostic;
    /// <summary>
    /// Real time of the last poll that returned data; Poll gives up once 15 seconds pass without
    /// one, the same lease the attach response must announce.
    /// </summary>
    float mLastPollSuccess;
    /// <summary>
    /// Each of these must appear as a string in the attach response's capabilities array, or the
    /// attach is rejected.
    /// </summary>
    readonly string[] mCapabilities = { "hosted_model_session", "connection_retry", "invalidate_barrier", "monotonic_model_deadline" };

    /// <summary>
    /// Quitting the application disposes the host; Dispose removes this handler again.
    /// </summary>
    public ObviTroHostedDesktopClient() { Application.quitting += Dispose; }

    /// <summary>
    /// The endpoint is re-read from the backend config on every check, so changing the backend URL
    /// mid-session ends the binding.
    /// </summary>
    bool Current(ObviTroHostedProcess process) =>
        !mDisposed && !mClosing && ReferenceEquals(process, mProcess) && mSession != null &&
        mSession.IsLoggedIn && mSession.HasHostedSession && mSession.AccountEpoch == mEpoch &&
        AccountRefreshCoordinator.SameEndpoint(mEndpoint, Architecture<GameApp>.Interface.GetModel<AIBackendConfigModel>().Http.BackendBaseUrl);

    /// <summary>
    /// Calls complete exactly once on every path, and may reuse, clean up or replace an existing
    /// host before starting a new one.
    /// </summary>
    public IEnumerator Open(string executable, string directory, Action<ZhaozhaoDesktopOpenResult> complete)
    {
        // A host that has already exited is dropped along with all its attachment state, so a
        // fresh one can start below.
        if (mProcess != null && mProcess.IsEmpty)
        {
            mProcess.Dispose();
            mProcess = null;
            mAttachment = null;
            mActiveRequest = null;
            mClosing = false;
            mReady = false;
        }
        // Teardown still in progress: while the old process runs, fail instead of starting a
        // second host; a later Open can retry.
        if (mProcess != null && mClosing)
        {
            if (!mProcess.IsEmpty) { complete(Fail("host_cleanup_pending")); yield break; }
            mProcess.Dispose();
            mProcess = null;
            mClosing = false;
        }
        // A still-bound host only needs another open request; the result is SignedIn if the last
        // poll reported ready, otherwise Authorizing.
        if (mProcess != null && Current(mProcess))
        {
            JObject response = null;
            yield return Send(mProcess, "/v2/host/open", Operation(), (data, _) => response = data);
            complete(response != null && (bool?)response["opened"] == true
                ? ZhaozhaoDesktopOpenResult.Ok(mReady ? ZhaozhaoDesktopAuthState.SignedIn : ZhaozhaoDesktopAuthState.Authorizing)
                : Fail("host_open_failed"));
            yield break;
        }

        // A process whose binding is stale, for example after an epoch change, is torn down first
        // and the call fails so the caller retries with a fresh host.
        if (mProcess != null)
        {
            yield return Invalidate("account_switch");
            complete(Fail("host_cleanup_retry"));
            yield break;
        }
        mSession = Architecture<GameApp>.Interface.GetModel<AccountSessionModel>();
        if (!mSession.IsLoggedIn || !mSession.HasHostedSession) { complete(Fail("hosted_login_required")); yield break; }
        mEpoch = mSession.AccountEpoch;
        // The epoch is sent as a decimal string and must be echoed back unchanged by attach.
        if (mEpoch <= 0) { complete(Fail("host_attach_account_epoch_not_positive")); yield break; }
        mEndpoint = Architecture<GameApp>.Interface.GetModel<AIBackendConfigModel>().Http.BackendBaseUrl;
        if (!mSession.MatchesEndpoint(mEndpoint)) { complete(Fail("host_endpoint_mismatch")); yield break; }

        // mProcess is set before Start so Current(process) holds during the handshake, and a
        // failed start leaves mClosing set for the next Open to clean up.
        var process = new ObviTroHostedProcess();
        mProcess = process;
        bool started = false;
        try
        {
            process.Start(executable, directory);
            started = true;
        }
        catch (Exception exception)
        {
            // A failure recorded by the process itself is preferred over the exception's
            // description.
            LogUtilits.LogError("[ZhaozhaoDesktop] host_process_start_failed | " + (process.StartFailure ?? process.DescribeFailure(exception)));
        }
        if (!started)
        {
            mClosing = true;
            complete(Fail("host_process_start_failed"));
            yield break;
        }
        // The handshake is polled once per frame for up to 120 seconds of real time; an exception
        // from PollHandshake ends the wait as broken.
        float deadline = Time.realtimeSinceStartup + 120f;
        bool handshake = false, broken = false;
        while (Current(process) && Time.realtimeSinceStartup < deadline && !handshake && !broken)
        {
            try { handshake = process.PollHandshake(); }
            catch (Exception exception)
            {
                broken = true;
                LogUtilits.LogError("[ZhaozhaoDesktop] host_handshake_failed | " + process.DescribeFailure(exception));
            }
            if (!handshake && !broken) yield return null;
        }
        if (!handshake || !Current(process))
        {
            // A lost session binding takes priority over the handshake outcome when choosing the
            // failure reason.
            string failure = !Current(process) ? "host_session_changed" : broken ? "host_handshake_failed" : "host_handshake_timeout";
            process.Terminate();
            mClosing = true;
            complete(Fail(failure));
            yield break;
        }

        var account = mSession.HostSession;
        var attach = new JObject
        {
            ["protocol_version"] = 2,
            ["attach_request_id"] = Guid.NewGuid().ToString("D"),
            ["host_instance_id"] = process.HostInstanceId,
            ["account_epoch"] = mEpoch.ToString(CultureInfo.InvariantCulture),
            ["identity"] = new JObject { ["uuid"] = account.uuid, ["session_id"] = account.session_id, ["memory_namespace_id"] = mSession.MemoryNamespaceId }
        };
        JObject attached = null;
        long attachStatus = 0;
        string attachFailure = null;
        // Attach is tried at most twice; a 4xx status is final, while no response or another
        // status gets a second attempt.
        for (int attempt = 0; attempt < 2 && attached == null && Current(process); attempt++)
        {
            yield return Send(process, "/v2/host/attach", attach, (data, status) => { attached = data; attachStatus = status; }, false,
                reason => attachFailure = reason);
            if (attachStatus >= 400 && attachStatus < 500) break;
        }
        // Reasons are checked in order: session change, then no data (using the issue reported by
        // Send, as in host_attach_ plus that issue), then the first check ValidateAttach fails.
        string rejected = !Current(process) ? "host_session_changed"
            : attached == null ? "host_attach_" + (attachFailure ?? "no_response")
            : ValidateAttach(attached);
        if (rejected != null)
        {
            process.Terminate();
            mClosing = true;
            complete(Fail(rejected));
            yield break;
        }
        // ValidateAttach has already confirmed this is a string holding a hyphenated GUID.
        mAttachment = (string)attached["attachment_id"];
        mLastStateDiagnostic = null;
        mLastPollSuccess = Time.realtimeSinceStartup;
        mPhase = "connecting";
        mReady = false;
        // Poll runs on AIRuntimeDriver, separate from this coroutine, and starts before open so
        // the host's phase is tracked while open is in flight.
        AIRuntimeDriver.Instance.Run(Poll(process));
        JObject opened = null;
        yield return Send(process, "/v2/host/open", Operation(), (data, _) => opened = data);
        // A newly attached host always reports Authorizing; SignedIn comes only from a later Open
        // after Poll has seen the ready phase.
        complete(opened != null && (bool?)opened["opened"] == true && Current(process)
            ? ZhaozhaoDesktopOpenResult.Ok(ZhaozhaoDesktopAuthState.Authorizing)
            : Fail("host_open_failed"));
    }

    IEnumerator Poll(ObviTroHostedProcess process)
    {
        while (Current(process))
        {
            JObject state = null;
            long status = 0;
            yield return Send(process, "/v2/host/poll", Binding(), (data, code) => { state = data; status = code; });
            // Polling ends on loss of binding, a 401, 409 or 410 from the host, or 15 seconds
            // without data; a failed request with status 0 keeps looping until that lease lapses.
            if (!Current(process) || status == 401 || status == 409 || status == 410 ||
                Time.realtimeSinceStartup - mLastPollSuccess >= 15f) break;
            if (state != null)
            {
                string diagnostic = ObviTroHostedBridgeResponse.StateDiagnostic(state);
                if (diagnostic != mLastStateDiagnostic)
                    mLastStateDiagnostic = diagnostic;
                mLastPollSuccess = Time.realtimeSinceStartup;
                mPhase = (string)state["phase"];
                // Ready needs both the phase "ready" and can_submit set to true.
                mReady = mPhase == "ready" && (bool?)state["can_submit"] == true;
                var ticket = state["model_session_request"] as JObject;
                string requestId = (string)ticket?["request_id"];
                // A ticket starts Fulfil only if it is new, its id is a hyphenated GUID, its
                // deadline parses as uptime milliseconds still in the future, and its model is
                // zhaozhao-default; anything else is looked at again on the next poll.
                if (ticket != null && requestId != mActiveRequest &&
                    Guid.TryParseExact(requestId, "D", out _) &&
                    ulong.TryParse((string)ticket["deadline_uptime_ms"], out ulong deadline) &&
                    deadline > ObviTroHostedProcess.Uptime &&
                    (string)ticket["model"] == "zhaozhao-default")
                {
                    mActiveRequest = requestId;
                    AIRuntimeDriver.Instance.Run(Fulfil(process, requestId, deadline));
                }
            }
            float next = Time.realtimeSinceStartup + 2f;
            while (Current(process) && Time.realtimeSinceStartup < next) yield return null;
        }
        // Invalidate only if this process still belongs to the client; the reason depends on
        // whether the user is still logged in.
        if (ReferenceEquals(process, mProcess) && !mDisposed)
            yield return Invalidate(mSession.IsLoggedIn ? "account_switch" : "auth_revoked");
    }

    IEnumerator Fulfil(ObviTroHostedProcess process, string id, ulong deadline)
    {
        // Cancellation test, also passed to RequestModelSession: false once the binding is lost, a
        // newer request replaces this one, or the host's deadline passes.
        Func<bool> active = () => Current(process) && mActiveRequest == id && ObviTroHostedProcess.Uptime < deadline;
        bool done = false;
        JObject ticket = null;
        ChannelResponse failure = null;
        // Uptime before the backend call, so ticket validation can cover the whole window from
        // request to receipt.
        ulong start = ObviTroHostedProcess.Uptime;
        new AccountHostedApi(AIChannelFactory.CreateBackendHttpChannel()).RequestModelSession(
            AIRuntimeDriver.Instance, "zhaozhao-default",
            () => !active(),
            value => { ticket = value; done = true; },
            error => { failure = error; done = true; });
        while (!done && active()) yield return null;
        // A cancelled request reports nothing to the host.
        if (!active()) yield break;
        string fallback = "cloud_request_failed";
        ulong validUntil = 0;
        JObject result;
        // A ticket that validates is sent with the expiry computed from it; a ticket that fails
        // validation is reported as UPSTREAM_UNAVAILABLE, and a backend error is classified,
        // taking into account whether a refresh token is present.
        if (ticket != null && AccountHostedApi.TryValidateModelTicket(ticket, mEndpoint, start, ObviTroHostedProcess.Uptime, out validUntil, out fallback))
            result = new JObject { ["kind"] = "success", ["valid_until_uptime_ms"] = validUntil.ToString(CultureInfo.InvariantCulture), ["model_session"] = ticket };
        else
        {
            result = new JObject
            {
                ["kind"] = "failure",
                ["error_code"] = ticket != null ? "UPSTREAM_UNAVAILABLE" : AccountHostedApi.ClassifyModelFailure(failure, !mSession.HasRefreshToken),
                ["retry_after_ms"] = AccountHostedApi.ModelRetryDelayMs(failure)
            };
        }
        var body = Binding();
        body["request_id"] = id;
        body["result"] = result;
        // Delivery is tried up to three times, two seconds apart, while still active; it stops
        // when the receipt echoes this id with accepted true, or on 401, 409, 410 or 422.
        for (int attempt = 0; attempt < 3 && active(); attempt++)
        {
            JObject receipt = null;
            long status = 0;
            yield return Send(process, "/v2/host/model-session-result", body, (data, code) => { receipt = data; status = code; });
            if (receipt?["request_id"]?.Type == JTokenType.String && (string)receipt["request_id"] == id && receipt["accepted"]?.Type == JTokenType.Boolean && (bool)receipt["accepted"]) break;
            if (status == 401 || status == 409 || status == 410 || status == 422) break;
            yield return new WaitForSecondsRealtime(2f);
        }
    }

    /// <summary>
    /// Validates a ticket against the current process uptime as its moment of receipt.
    /// </summary>
    public static bool TryValidateTicket(JObject ticket, string backend, ulong start, out ulong deadline) =>
        AccountHostedApi.TryValidateModelTicket(ticket, backend, start, ObviTroHostedProcess.Uptime, out deadline);

    /// <summary>
    /// Reports true whenever the host returned parsed data, whatever the status code.
    /// </summary>
    public IEnumerator Retry(Action<bool> completed)
    {
        if (mProcess == null || !Current(mProcess)) { completed(false); yield break; }
        JObject response = null;
        long status = 0;
        yield return Send(mProcess, "/v2/host/retry", Operation(), (data, code) => { response = data; status = code; });
        completed(response != null);
    }

    /// <summary>
    /// Marks the client as closing first so Current fails and the other coroutines wind down.
    /// </summary>
    IEnumerator Invalidate(string reason)
    {
        mClosing = true;
        mReady = false;
        mActiveRequest = null;
        var process = mProcess;
        if (process == null) yield break;
        float until = Time.realtimeSinceStartup + 5f;
        var body = Binding();
        body["invalidate_request_id"] = Guid.NewGuid().ToString("D");
        body["reason"] = reason;
        bool clean = false;
        // The same invalidate id is resent for up to 5 seconds until the host reports
        // cleanup_complete; cleanup is true so Send goes ahead even though mClosing is set.
        while (!mDisposed && !clean && mAttachment != null && Time.realtimeSinceStartup < until)
        {
            yield return Send(process, "/v2/host/invalidate", body, (data, _) => clean = (bool?)data?["cleanup_complete"] == true, true);
            if (!clean) yield return null;
        }
        // After terminating, waits up to five more seconds for exit; a process that is still
        // running stays in mProcess with mClosing set, so the next Open fails with
        // host_cleanup_pending.
        process.Terminate();
        while (!mDisposed && !process.IsEmpty && Time.realtimeSinceStartup < until + 5f) yield return null;
        if (!process.IsEmpty) yield break;
        process.Dispose();
        // Fields are cleared only if no newer process has replaced this one in the meantime.
        if (ReferenceEquals(mProcess, process))
        {
            mProcess = null;
            mAttachment = null;
            mClosing = false;
        }
    }

    /// <summary>
    /// Host instance id comes from mProcess, not from any process a caller holds.
    /// </summary>
    JObject Binding() => new JObject
    {
        ["host_instance_id"] = mProcess?.HostInstanceId,
        ["account_epoch"] = mEpoch.ToString(CultureInfo.InvariantCulture),
        ["attachment_id"] = mAttachment
    };
    /// <summary>
    /// Every operation gets its own fresh id in addition to the binding fields.
    /// </summary>
    JObject Operation() { var value = Binding(); value["operation_id"] = Guid.NewGuid().ToString("D"); return value; }

    /// <summary>
    /// Returns null when the attach is accepted, otherwise the reason for the first failing check;
    /// version, poll interval and lease must be exactly 2, 2000 and 15000.
    /// </summary>
    string ValidateAttach(JObject attached)
    {
        var version = attached["protocol_version"];
        if (version == null || version.Type != JTokenType.Integer)
            return "host_attach_protocol_version_missing_or_invalid";
        if (!JToken.DeepEquals(version, new JValue(2L))) return "host_protocol_unsupported";
        if (attached["account_epoch"]?.Type != JTokenType.String) return "host_attach_account_epoch_missing_or_invalid";
        if ((string)attached["account_epoch"] != mEpoch.ToString(CultureInfo.InvariantCulture)) return "host_attach_account_epoch_mismatch";
        if (attached["attachment_id"]?.Type != JTokenType.String || !Guid.TryParseExact((string)attached["attachment_id"], "D", out _)) return "host_attach_attachment_id_missing_or_invalid";
        if (!(attached["capabilities"] is JArray capabilities)) return "host_attach_capabilities_missing_or_invalid";
        foreach (string capability in mCapabilities)
            if (!capabilities.Any(t => t.Type == JTokenType.String && (string)t == capability)) return "host_attach_capability_missing_" + capability;
        if (!JToken.DeepEquals(attached["poll_interval_ms"], new JValue(2000L)))
            return "host_attach_poll_interval_ms_expected_2000";
        if (!JToken.DeepEquals(attached["lease_timeout_ms"], new JValue(15000L)))
            return "host_attach_lease_timeout_ms_expected_15000";
        return null;
    }

    /// <summary>
    /// Calls complete exactly once; skipped or aborted calls give null data and status 0, and
    /// failure is called only when a response arrived that parsed to no data.
    /// </summary>
    IEnumerator Send(ObviTroHostedProcess process, string path, JObject body, Action<JObject, long> complete, bool cleanup = false, Action<string> failure = null)
    {
        if (process.BaseUrl == null || mDisposed || (!cleanup && !Current(process)))
        {
            complete(null, 0);
            yield break;
        }
        using var request = new UnityWebRequest(process.BaseUrl + path, "POST");
        request.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(body.ToString(Formatting.None)));
        request.downloadHandler = new DownloadHandlerBuffer();
        // Redirects are refused and each request times out after 5 seconds; it authenticates with
        // the process's bridge token.
        request.redirectLimit = 0;
        request.timeout = 5;
        request.SetRequestHeader("Content-Type", "application/json");
        request.SetRequestHeader("Authorization", "Bearer " + process.BridgeToken);
        request.SetRequestHeader("X-Request-Id", Guid.NewGuid().ToString("D"));
        var operation = request.SendWebRequest();
        while (!operation.isDone)
        {
            if (mDisposed || (!cleanup && !Current(process)))
            {
                request.Abort();
                complete(null, 0);
                yield break;
            }
            yield return null;
        }
        // A response that finishes after the binding was lost is discarded but keeps its status
        // code.
        if (!cleanup && !Current(process)) { complete(null, request.responseCode); yield break; }
        var parsed = ObviTroHostedBridgeResponse.Parse(request.responseCode, request.downloadHandler.text);
        if (parsed.Data == null)
            failure?.Invoke(parsed.Issue);
        complete(parsed.Data, request.responseCode);
    }

    /// <summary>
    /// Reasons not listed below map to ConnectionFailed; every failure reports SignedOut.
    /// </summary>
    static ZhaozhaoDesktopOpenResult Fail(string reason)
    {
        var kind = ZhaozhaoDesktopResultKind.ConnectionFailed;
        if (reason == "host_protocol_unsupported") kind = ZhaozhaoDesktopResultKind.Incompatible;
        else if (reason == "host_process_start_failed") kind = ZhaozhaoDesktopResultKind.ProcessStartFailed;
        else if (reason == "host_handshake_failed") kind = ZhaozhaoDesktopResultKind.HandshakeFailed;
        else if (reason == "host_handshake_timeout") kind = ZhaozhaoDesktopResultKind.StartupTimeout;
        else if (reason == "hosted_login_required" || reason == "host_session_changed" || reason == "host_endpoint_mismatch") kind = ZhaozhaoDesktopResultKind.LoginFailed;
        return ZhaozhaoDesktopOpenResult.Fail(kind, reason, ZhaozhaoDesktopAuthState.SignedOut);
    }
    /// <summary>
    /// Running twice has no further effect; the process is disposed directly with no invalidate
    /// request, and running coroutines stop once they see mDisposed.
    /// </summary>
    public void Dispose()
    {
        if (mDisposed) return;
        mDisposed = true;
        mReady = false;
        mActiveRequest = null;
        mProcess?.Dispose();
        mProcess = null;
        Application.quitting -= Dispose;
    }
}
