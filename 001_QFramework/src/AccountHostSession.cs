using System;

/// <summary>
/// The server's hosted-session record, read from the "host_session" object of login and refresh
/// replies. credential_revision is a decimal string that grows on every refresh; the two
/// *_expires_at values are server time stamps checked by AccountHostedProtocol.
/// </summary>
[Serializable]
public class AccountHostSession
{
    public string uuid;
    public string session_id;
    public string credential_revision;
    public long refresh_replay_window_seconds;
    public string access_expires_at;
    public string refresh_expires_at;
    public string revocation_token;
}

/// <summary>
/// A hosted refresh that was sent but not yet answered. It is stored before sending, so a retry
/// after a crash reuses the same request id and refresh token. Times are Unix seconds, except
/// UptimeDeadline, which is device uptime in milliseconds and only valid while BootTime matches.
/// </summary>
[Serializable]
public class AccountPendingRefresh
{
    public string RequestId;
    public string RefreshToken;
    public string SessionId;
    public string ServerRevision;
    public long StartedAt;
    public long Deadline;
    public long BootTime;
    public ulong UptimeDeadline;
    public int Attempts;
    public long RetryAt;
}

/// <summary>
/// A logged-out hosted session whose cancellation still has to reach the server at Endpoint.
/// RetryAt is in Unix seconds; RequiresAttention stops further sends.
/// </summary>
[Serializable]
public class AccountPendingRevocation
{
    public string Endpoint;
    public string SessionId;
    public string AccountUuid;
    public long AccountEpoch;
    public string Token;
    public string RequestId;
    public int Attempts;
    public long RetryAt;
    public bool RequiresAttention;
}
