using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// The client side of the hosted-session protocol: the headers that ask the server for a hosted
/// session on login, register and hosted refresh, and the checks a login or refresh reply must pass
/// before its tokens are installed.
/// </summary>
public static class AccountHostedProtocol
{
    /// <summary>
    /// Same profile and version the hosted desktop client announces when it asks for a model
    /// session.
    /// </summary>
    private const string ClientProfile = "zhaozhao-desktop";
    private const string ProtocolVersion = "1";

    /// <summary>
    /// A new dictionary on every call, so a caller may add to it.
    /// </summary>
    public static Dictionary<string, string> Headers()
    {
        return new Dictionary<string, string>
        {
            ["X-Client-Profile"] = ClientProfile,
            ["X-Hosted-Session-Version"] = ProtocolVersion
        };
    }

    /// <summary>
    /// A reply is accepted only with a complete host_session (account uuid, session id, revocation
    /// token, a decimal credential_revision, a positive replay window and both expiry time stamps),
    /// both tokens, the memory namespace, positive lifetimes and a Bearer token type. Expiry time
    /// stamps are only parsed here, not compared with the clock, so a stored session whose access
    /// token has run out still passes and can be refreshed.
    /// </summary>
    public static bool IsValid(AccountHostSession host, string accessToken, string refreshToken,
        string memoryNamespaceId, long expiresIn, long refreshExpiresIn, string tokenType)
    {
        return host != null
               && !string.IsNullOrWhiteSpace(host.uuid)
               && !string.IsNullOrWhiteSpace(host.session_id)
               && !string.IsNullOrWhiteSpace(host.revocation_token)
               && ulong.TryParse(host.credential_revision, NumberStyles.None, CultureInfo.InvariantCulture, out _)
               && host.refresh_replay_window_seconds > 0
               && TryTime(host.access_expires_at, out _)
               && TryTime(host.refresh_expires_at, out _)
               && !string.IsNullOrWhiteSpace(accessToken)
               && !string.IsNullOrWhiteSpace(refreshToken)
               && !string.IsNullOrWhiteSpace(memoryNamespaceId)
               && expiresIn > 0
               && refreshExpiresIn > 0
               && string.Equals(tokenType, "Bearer", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The shorter of the reply's lifetime and the time left until the server's own expiry stamp,
    /// never under 1 second (0 would read as "no known expiry"). For example expires_in 3600 with
    /// an expiry stamp 3000 seconds ahead gives 3000.
    /// </summary>
    public static long ConservativeLifetime(AccountHostSession host, string expiresAt, long lifetimeSeconds)
    {
        if (host == null || !TryTime(expiresAt, out var time)) return lifetimeSeconds;
        var left = (long)Math.Floor((time - DateTimeOffset.UtcNow).TotalSeconds);
        return Math.Max(1, Math.Min(lifetimeSeconds, left));
    }

    /// <summary>
    /// Parses a server time stamp (ISO 8601; one without an offset is read as UTC).
    /// </summary>
    public static bool TryTime(string value, out DateTimeOffset time)
    {
        time = default;
        return !string.IsNullOrWhiteSpace(value) &&
               DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out time);
    }
}
