/*
 * Runs access-token refreshes for an account session so that concurrent callers share one network
 * round trip. EnsureAccess checks the epoch, endpoint and block state, and returns early when the
 * stored token is usable. Otherwise it opens a Flight, whose waiter list collects every caller for
 * the same epoch and endpoint. For hosted sessions it first records a pending refresh with a
 * request id, retry backoff and a capped replay window, and saves it before sending. The send
 * callbacks go to OnSuccess or OnFailure, which use Owns to confirm the session has not moved on,
 * then apply or reject the result and release all waiters through Complete.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

public sealed class AccountRefreshCoordinator
{
    /// <summary>
    /// One refresh in progress, tagged with the epoch, credential revision, endpoint and hosted
    /// session it started under, so that a late result can be checked against the current session.
    /// </summary>
    private sealed class Flight
    {
        public long Epoch;
        public long Revision;
        public string Endpoint;
        public AccountHostSession Host;
        public readonly List<Action<ChannelResponse>> Waiters = new List<Action<ChannelResponse>>();
    }

    private readonly AccountSessionModel mSession;
    private readonly Func<string> mEndpoint;
    private readonly Func<string> mDeviceId;
    private readonly Func<long> mNow;
    private readonly Action<AccountRefreshRequest, Action<AccountRefreshResponse>, Action<ChannelResponse>> mSend;
    private readonly Action<ChannelResponse> mExpire;
    /// <summary>
    /// The single active flight, or null; Complete clears it only while it still points at the
    /// flight being finished.
    /// </summary>
    private Flight mFlight;
    private bool mDisposed;

    public AccountRefreshCoordinator(
        AccountSessionModel session,
        Func<string> endpoint,
        Func<string> deviceId,
        Action<AccountRefreshRequest, Action<AccountRefreshResponse>, Action<ChannelResponse>> send,
        Action<ChannelResponse> expire,
        Func<long> now = null)
    {
        mSession = session;
        mEndpoint = endpoint;
        mDeviceId = deviceId;
        mSend = send;
        mExpire = expire;
        // A supplied clock replaces the default of Unix seconds in UTC.
        mNow = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    /// <summary>
    /// False after Dispose, after the account epoch changes, or once the configured endpoint no
    /// longer matches.
    /// </summary>
    public bool IsCurrent(long epoch, string endpoint)
    {
        return !mDisposed && epoch == mSession.AccountEpoch && SameEndpoint(endpoint, mEndpoint());
    }

    public static bool SameEndpoint(string left, string right)
    {
        return string.Equals(left?.TrimEnd('/'), right?.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
    }

    public void EnsureAccess(long epoch, long revision, string endpoint, bool force, Action<ChannelResponse> completed)
    {
        if (!IsCurrent(epoch, endpoint))
        {
            completed(Failure(LanKit.GetLan("auth.sessionChanged", "登录会话已变化，请重试。")));
            return;
        }
        if (mSession.RequestsBlocked)
        {
            completed(Failure(LanKit.GetLan("auth.blocked", "当前凭据已阻断，请重新登录或完成退出。")));
            return;
        }
        if (!mSession.MatchesEndpoint(endpoint))
        {
            completed(Failure(LanKit.GetLan("auth.wrongServer", "保存的登录凭证属于其他服务器，请重新登录。")));
            return;
        }
        // A forced refresh asked about revision R, but the session has moved past R and holds a
        // token, so another refresh has already landed; completing with null lets the caller retry
        // with the newer token.
        if (force && revision != mSession.CredentialRevision && mSession.HasAccessToken)
        {
            completed(null);
            return;
        }
        // Joins the running refresh for the same epoch and endpoint, so this caller gets that
        // flight's result.
        if (mFlight != null && mFlight.Epoch == epoch && SameEndpoint(mFlight.Endpoint, endpoint))
        {
            mFlight.Waiters.Add(completed);
            return;
        }
        // A pending hosted refresh has to be finished even while the access token still looks
        // fresh.
        if (!force && mSession.PendingRefresh == null && mSession.AccessIsFresh(mNow()))
        {
            completed(null);
            return;
        }
        if (!mSession.HasRefreshToken)
        {
            // Without a refresh token, a non-forced call still goes ahead with an existing access
            // token; otherwise the session is expired through mExpire with status 401.
            if (!force && mSession.HasAccessToken)
            {
                completed(null);
                return;
            }
            var failure = Failure(LanKit.GetLan("auth.expired", "登录已失效，请重新登录。"), 401);
            mExpire(failure);
            completed(failure);
            return;
        }
        var host = mSession.HostSession;
        var pending = mSession.PendingRefresh;
        if (host != null)
        {
            // The pending record is created once and later attempts reuse it, so the same
            // RequestId and RefreshToken are resent. Example: a replay window of 7200 is capped to
            // 3600, so Deadline is the earlier of refresh expiry and now + 3600, with a matching
            // deadline on the uptime clock.
            if (pending == null)
            {
                const long maxWindow = 3600;
                long window = Math.Min(host.refresh_replay_window_seconds, maxWindow);
                pending = new AccountPendingRefresh
                {
                    RequestId = Guid.NewGuid().ToString("D"),
                    RefreshToken = mSession.RefreshToken,
                    SessionId = host.session_id,
                    ServerRevision = host.credential_revision,
                    StartedAt = mNow(),
                    Deadline = Math.Min(mSession.RefreshExpiresAt, mNow() + window),
                    BootTime = AccountCredentialClock.BootTime,
                    UptimeDeadline = AccountCredentialClock.AddSeconds(AccountCredentialClock.Uptime, window)
                };
            }
            // Gives up when the hosted session or its revision changed, the wall clock went
            // backwards or passed Deadline, five attempts are used, the boot changed, or uptime
            // passed its deadline.
            if (pending.SessionId != host.session_id
                || pending.ServerRevision != host.credential_revision
                || mNow() < pending.StartedAt
                || mNow() >= pending.Deadline
                || pending.Attempts >= 5
                || !AccountCredentialClock.SameBoot(pending.BootTime)
                || AccountCredentialClock.Uptime >= pending.UptimeDeadline)
            {
                completed(Failure(LanKit.GetLan("auth.refreshExpired", "刷新恢复窗口已结束，请重新登录。")));
                return;
            }
            // Still inside the backoff delay from the last attempt, so it fails without sending.
            if (mNow() < pending.RetryAt)
            {
                completed(Failure(LanKit.GetLan("auth.refreshPending", "刷新结果待恢复，请稍后重试。")));
                return;
            }
            pending.Attempts++;
            // The backoff is 2, 4, 8 and 16 seconds for attempts 1 to 4, and is capped at 30 for
            // attempt 5 (1 << 5 = 32).
            pending.RetryAt = mNow() + Math.Min(30, 1 << pending.Attempts);
            // The incremented attempt and RetryAt are saved before sending; if saving fails,
            // nothing is sent.
            if (!mSession.SavePendingRefresh(pending))
            {
                completed(Failure(LanKit.GetLan("auth.refreshSaveFailed", "无法安全保存刷新请求，已停止刷新。")));
                return;
            }
        }
        // The revision is captured so that Owns can reject the result if credentials change while
        // the request is out.
        var flight = new Flight { Epoch = epoch, Revision = mSession.CredentialRevision, Endpoint = endpoint, Host = host };
        flight.Waiters.Add(completed);
        mFlight = flight;
        try
        {
            // Hosted sessions send the stored pending token and request id; other sessions send
            // the current refresh token and no request id.
            mSend(
                new AccountRefreshRequest { refresh_token = pending?.RefreshToken ?? mSession.RefreshToken, device_id = mDeviceId(), refresh_request_id = pending?.RequestId },
                response => OnSuccess(flight, response),
                error => OnFailure(flight, error));
        }
        catch (Exception)
        {
            // A synchronous throw from mSend goes through OnFailure, so the flight is cleared and
            // every waiter is still completed.
            OnFailure(flight, Failure(LanKit.GetLan("auth.refreshUnavailable", "暂时无法刷新登录，请稍后重试。")));
        }
    }

    private void OnSuccess(Flight flight, AccountRefreshResponse response)
    {
        // A result for a flight that no longer matches the session is dropped, and its waiters are
        // told the session changed.
        if (!Owns(flight))
        {
            Complete(flight, Failure(LanKit.GetLan("auth.sessionChanged", "登录会话已变化，请重试。")));
            return;
        }
        var data = response?.data;
        // A missing token, a non-positive lifetime or a token type other than Bearer rejects the
        // whole response, and stored credentials stay untouched.
        if (response == null || !BackendResponseCode.IsSuccess(response.code) || data == null
            || string.IsNullOrWhiteSpace(data.access_token)
            || string.IsNullOrWhiteSpace(data.refresh_token)
            || data.expires_in <= 0
            || data.refresh_expires_in <= 0
            || !string.Equals(data.token_type, "Bearer", StringComparison.OrdinalIgnoreCase))
        {
            Complete(flight, Failure(LanKit.GetLan("auth.refreshInvalid", "刷新响应无效，请稍后重试。")));
            return;
        }
        if (flight.Host != null)
        {
            // A hosted reply must keep the same uuid and session id and carry a strictly higher
            // credential revision, compared as unsigned integers; any mismatch blocks further
            // requests.
            if (!AccountHostedProtocol.IsValid(
                    data.host_session,
                    data.access_token,
                    data.refresh_token,
                    data.memory_namespace_id,
                    data.expires_in,
                    data.refresh_expires_in,
                    data.token_type)
                || data.host_session.uuid != flight.Host.uuid
                || data.host_session.session_id != flight.Host.session_id
                || ulong.Parse(data.host_session.credential_revision) <= ulong.Parse(flight.Host.credential_revision))
            {
                mSession.BlockRequests();
                Complete(flight, Failure(LanKit.GetLan("auth.refreshIdentityMismatch", "托管刷新响应身份或版本不匹配，请重新登录。")));
                return;
            }
        }
        // Hosted refreshes pass the pending refresh's start time to ApplyRefresh, and others pass
        // the current time.
        long startedAt = flight.Host != null ? mSession.PendingRefresh.StartedAt : mNow();
        if (!mSession.ApplyRefresh(data, flight.Endpoint, startedAt))
        {
            Complete(flight, Failure(LanKit.GetLan("auth.credentialsSaveFailed", "新凭据保存失败，已阻断后续请求。")));
            return;
        }
        Complete(flight, null);
    }

    private void OnFailure(Flight flight, ChannelResponse error)
    {
        if (!Owns(flight))
        {
            Complete(flight, Failure(LanKit.GetLan("auth.sessionChanged", "登录会话已变化，请重试。")));
            return;
        }
        // Only an unauthorized error expires the session; other failures keep the credentials and
        // report the transport status, or 0 if there is none.
        if (IsUnauthorized(error))
        {
            mExpire(Failure(LanKit.GetLan("auth.expired", "登录已失效，请重新登录。"), 401));
        }
        Complete(flight, Failure(
            IsUnauthorized(error)
                ? LanKit.GetLan("auth.expired", "登录已失效，请重新登录。")
                : LanKit.GetLan("auth.refreshFailed", "暂时无法刷新登录，请检查网络后重试。"),
            error?.StatusCode ?? 0));
    }

    private bool Owns(Flight flight)
    {
        // Needs requests unblocked, the session still current, and the credential revision
        // unchanged since the flight started.
        return !mSession.RequestsBlocked && IsCurrent(flight.Epoch, flight.Endpoint) && flight.Revision == mSession.CredentialRevision;
    }

    private void Complete(Flight flight, ChannelResponse error)
    {
        // Clears the active flight only if it is this one, so finishing a stale flight leaves a
        // newer one running.
        if (ReferenceEquals(mFlight, flight))
        {
            mFlight = null;
        }
        // Waiters are copied and the list cleared before any is called, so a second Complete on
        // the same flight calls no one; an exception from one waiter is swallowed so the rest
        // still run.
        var waiters = flight.Waiters.ToArray();
        flight.Waiters.Clear();
        foreach (var waiter in waiters)
        {
            try
            {
                waiter(error);
            }
            catch (Exception)
            {
            }
        }
    }

    public void Dispose()
    {
        // Once this flag is set, IsCurrent returns false, so any later refresh callback fails
        // Owns.
        mDisposed = true;
        if (mFlight != null)
        {
            Complete(mFlight, Failure(LanKit.GetLan("auth.serviceStopped", "登录服务已停止。")));
        }
    }

    public static bool IsUnauthorized(ChannelResponse response)
    {
        // A 401 in either the HTTP status or the business code counts, unless the body's JSON
        // "code" is "WEB_TOKEN_INVALID"; a body that fails to parse is ignored and the response
        // still counts as unauthorized.
        if (response == null || response.StatusCode != 401 && response.BusinessCode != 401)
        {
            return false;
        }
        try
        {
            if (!string.IsNullOrWhiteSpace(response.Text) && (string)JObject.Parse(response.Text)["code"] == "WEB_TOKEN_INVALID")
            {
                return false;
            }
        }
        catch (Exception)
        {
        }
        return true;
    }

    public static ChannelResponse Failure(string message, long status = 0)
    {
        // A status of 0 means no status code is attached.
        return new ChannelResponse { StatusCode = status, Error = message, IsSuccess = false };
    }
}
