/*
 * Holds the signed-in account's tokens, expiry times, hosted session and queued session
 * revocations, loads them from credential storage at init and writes them back through Save.
 * SetSession and ApplyRefresh replace the credentials, bump the revision counters and shorten
 * expiries from the hosted session's limits. A failed Save sets RequestsBlocked, which turns
 * HasHostedSession false until a later SetSession succeeds. BeginHostedLogout queues a revocation
 * and leaves only revocations on disk, and CompleteRevocation and SaveRevocations persist that
 * queue as it is worked off. When the auto-login setting is off, both Load and Save keep only
 * revocations and mark stored credentials invalidated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QFramework;
using UnityEngine;

public class AccountSessionModel : AbstractModel, IHttpAuthProvider
{
    public bool HasRefreshToken =>
        !string.IsNullOrWhiteSpace(RefreshToken);
    public string RefreshToken { get; private set; } = string.Empty;
    public string BackendBaseUrl { get; private set; } = string.Empty;
    public string CredentialChannel { get; private set; } = string.Empty;
    public List<AccountPendingRevocation> Revocations { get; private set; } = new();
    ISettingStorage mStorage;
    IAccountCredentialStorage mCredentials;
    /// <summary>
    /// Incremented by a successful SetSession, by Clear and by BeginHostedLogout, and once by
    /// SetLoggedInState while it is still 0, so it changes whenever the signed-in identity changes
    /// or logout begins.
    /// </summary>
    public long AccountEpoch { get; private set; }
    /// <summary>
    /// Incremented by SetSession, Clear and ApplyRefresh, but not by logout.
    /// </summary>
    public long CredentialRevision { get; private set; }
    /// <summary>
    /// Unix seconds; 0 means no known expiry (see Expiry), which AccessIsFresh treats as fresh.
    /// </summary>
    public long AccessExpiresAt { get; private set; }
    public long RefreshExpiresAt { get; private set; }
    public AccountHostSession HostSession { get; private set; }
    public AccountPendingRefresh PendingRefresh { get; private set; }
    public bool RequestsBlocked { get; private set; }
    /// <summary>
    /// Deadline on the AccountCredentialClock.Uptime scale rather than Unix time; AccessIsFresh
    /// checks it only for hosted sessions, and it is restored from disk only on the same boot.
    /// </summary>
    ulong mAccessUptimeDeadline;
    public bool HasHostedSession => HostSession != null && !RequestsBlocked && HasAccessToken && HasRefreshToken &&
        HasMemoryNamespaceId;
    public bool HasAccessToken => !string.IsNullOrEmpty(AccessToken);
    public bool HasMemoryNamespaceId => !string.IsNullOrWhiteSpace(MemoryNamespaceId);
    public bool HasPhoneBinding => !string.IsNullOrWhiteSpace(PhoneBinding);
    public string AccessToken { get; private set; } = string.Empty;
    public string MemoryNamespaceId { get; private set; } = string.Empty;
    public string PhoneBinding { get; private set; } = string.Empty;
    public bool IsLoggedIn { get; private set; }

    protected override void OnInit()
    {
        mStorage = this.GetUtility<ISettingStorage>();
        mCredentials = this.GetUtility<IAccountCredentialStorage>();
        Load();
    }

    /// <summary>
    /// Null data clears everything and returns false. Hosted data that is revoked for this endpoint
    /// or fails protocol validation returns false without touching the current state.
    /// </summary>
    public bool SetSession(AccountRegisterData data, string endpoint = null, string channel = null)
    {
        if (data == null)
        {
            Clear();
            return false;
        }

        if (data.host_session != null &&
            (IsRevoked(data.host_session.session_id, endpoint) ||
             !AccountHostedProtocol.IsValid(data.host_session, data.access_token, data.refresh_token,
                 data.memory_namespace_id, data.expires_in, data.refresh_expires_in, data.token_type)))
        {
            return false;
        }

        AccountEpoch++;
        CredentialRevision++;
        AccessToken = data.access_token ?? string.Empty;
        RefreshToken = data.refresh_token ?? string.Empty;
        MemoryNamespaceId = data.memory_namespace_id ?? string.Empty;
        BackendBaseUrl = endpoint ?? string.Empty;
        CredentialChannel = channel ?? string.Empty;
        HostSession = data.host_session;
        PendingRefresh = null;
        RequestsBlocked = false;
        // Counting from the request start keeps expiries from running past the server's:
        // RequestStartedAt 1000 with expires_in 3600 gives AccessExpiresAt 4600.
        var now = data.RequestStartedAt > 0
            ? data.RequestStartedAt
            : System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        AccessExpiresAt = Expiry(now, data.expires_in);
        RefreshExpiresAt = Expiry(now, data.refresh_expires_in);
        ApplyConservativeExpiry(data.expires_in, data.refresh_expires_in, now);
        // On a failed write the new tokens stay in memory, but requests are blocked and the
        // account is logged out.
        if (Save()) return true;
        RequestsBlocked = true;
        IsLoggedIn = false;
        return false;
    }

    public void SetMemoryNamespaceId(string memoryNamespaceId)
    {
        // A hosted session takes its namespace id from the server, so a hosted account ignores
        // this call.
        if (HostSession != null) return;
        MemoryNamespaceId = memoryNamespaceId ?? string.Empty;
        Save();
    }

    public void SetPhoneBinding(string phoneBinding)
    {
        // Kept in memory only: Save is not called and the snapshot has no field for it.
        PhoneBinding = phoneBinding?.Trim() ?? string.Empty;
    }

    public void SetLoggedInState(bool isLoggedIn)
    {
        // A blocked model can never report logged in, whatever the caller passes.
        IsLoggedIn = isLoggedIn && !RequestsBlocked;
        if (IsLoggedIn && AccountEpoch == 0) AccountEpoch++;
    }

    public void BlockRequests()
    {
        RequestsBlocked = true;
        IsLoggedIn = false;
    }

    /// <summary>
    /// Both counters move first, and ForgetSavedCredentials still keeps any queued revocations on
    /// disk.
    /// </summary>
    public void Clear()
    {
        AccountEpoch++;
        CredentialRevision++;
        HostSession = null;
        PendingRefresh = null;
        RefreshToken = string.Empty;
        RefreshExpiresAt = AccessExpiresAt = 0;
        BackendBaseUrl = CredentialChannel = string.Empty;
        ForgetSavedCredentials();
        AccessToken = string.Empty;
        MemoryNamespaceId = string.Empty;
        PhoneBinding = string.Empty;
        IsLoggedIn = false;
        // The plain setting keys are removed only when storage was resolved in OnInit.
        if (mStorage == null) return;
        mStorage.DeleteKey("Account_AccessToken");
        mStorage.DeleteKey("Account_RefreshToken");
        mStorage.DeleteKey("Account_UserId");
        mStorage.DeleteKey("Account_MemoryNamespaceId");
    }

    void Load()
    {
        if (mStorage == null) return;
        try
        {
            // Revocations load before the auto-login check so that they survive even when
            // credentials are dropped; a read failure blocks requests.
            Revocations = mCredentials?.Load()?.Revocations ?? new List<AccountPendingRevocation>();
        }
        catch (Exception)
        {
            RequestsBlocked = true;
            return;
        }

        // With auto-login off, or credentials already invalidated, nothing but revocations is
        // restored.
        if (!mStorage.Load("Account_AutoLoginEnabled", false) ||
            mStorage.Load("Account_CredentialsInvalidated", false))
        {
            ForgetSavedCredentials();
            return;
        }

        try
        {
            var credentials = mCredentials?.Load();
            if (credentials != null)
            {
                // A session already queued for revocation at this endpoint is discarded instead of
                // restored.
                if (credentials.HostSession != null &&
                    IsRevoked(credentials.HostSession.session_id, credentials.BackendBaseUrl))
                {
                    ForgetSavedCredentials();return;
                }
                AccessToken = credentials.AccessToken ?? string.Empty;
                RefreshToken = credentials.RefreshToken ?? string.Empty;
                MemoryNamespaceId = credentials.MemoryNamespaceId ?? string.Empty;
                BackendBaseUrl = credentials.BackendBaseUrl ?? string.Empty;
                CredentialChannel = credentials.Channel ?? string.Empty;
                AccessExpiresAt = credentials.AccessExpiresAt;
                RefreshExpiresAt = credentials.RefreshExpiresAt;
                HostSession = credentials.HostSession;
                PendingRefresh = credentials.PendingRefresh;
                if (HostSession != null)
                {
                    // Remaining lifetimes are floored at 1 so that stored tokens that have already
                    // expired still pass as positive lifetimes to validation.
                    var accessLife = Math.Max(1, AccessExpiresAt - System.DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                    var refreshLife = Math.Max(1, RefreshExpiresAt - System.DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                    if (!AccountHostedProtocol.IsValid(HostSession, AccessToken, RefreshToken, MemoryNamespaceId,
                            accessLife, refreshLife, "Bearer"))
                    {
                        RequestsBlocked = true;
                        return;
                    }
                    else if (AccountCredentialClock.SameBoot(credentials.BootTime))
                        mAccessUptimeDeadline = credentials.AccessUptimeDeadline;
                    else AccessExpiresAt = 1;
                }
            }
            else
            {
                // Without a snapshot, the plain setting keys are the fallback source.
                AccessToken = mStorage.Load("Account_AccessToken", string.Empty);
                MemoryNamespaceId = mStorage.Load("Account_MemoryNamespaceId", string.Empty);
            }
        }
        catch (Exception)
        {
        }
        // Restored credentials never mark the account logged in; SetLoggedInState does that.
        IsLoggedIn = false;
    }

    /// <summary>
    /// An empty saved URL or channel matches any endpoint or channel.
    /// </summary>
    public bool MatchesEndpoint(string endpoint) =>
        (string.IsNullOrEmpty(BackendBaseUrl) ||
         AccountRefreshCoordinator.SameEndpoint(BackendBaseUrl, endpoint)) &&
        (string.IsNullOrEmpty(CredentialChannel) || CredentialChannel == AppChannelRuntime.Channel);

    /// <summary>
    /// Same account, so AccountEpoch stays; a null memory_namespace_id keeps the current one. A
    /// failed save blocks requests but leaves IsLoggedIn as it was.
    /// </summary>
    public bool ApplyRefresh(AccountRefreshData data, string endpoint, long now)
    {
        AccessToken = data.access_token;
        RefreshToken = data.refresh_token;
        AccessExpiresAt = Expiry(now, data.expires_in);
        RefreshExpiresAt = Expiry(now, data.refresh_expires_in);
        BackendBaseUrl = endpoint;
        CredentialChannel = AppChannelRuntime.Channel;
        HostSession = data.host_session;
        PendingRefresh = null;
        if (data.memory_namespace_id != null) MemoryNamespaceId = data.memory_namespace_id;
        CredentialRevision++;
        ApplyConservativeExpiry(data.expires_in, data.refresh_expires_in, now);
        if (Save()) return true;
        RequestsBlocked = true;
        return false;
    }

    /// <summary>
    /// ConservativeLifetime combines the hosted session's absolute expiry with the response
    /// lifetime. The uptime deadline uses the smaller remaining time measured from now and from the
    /// current clock, floored at 0: now 1000, AccessExpiresAt 4600 and current time 1010 give 3590
    /// seconds.
    /// </summary>
    void ApplyConservativeExpiry(long accessLife, long refreshLife, long now)
    {
        if (HostSession == null) return;
        AccessExpiresAt = Expiry(now,
            AccountHostedProtocol.ConservativeLifetime(HostSession, HostSession.access_expires_at, accessLife));
        RefreshExpiresAt = Expiry(now,
            AccountHostedProtocol.ConservativeLifetime(HostSession, HostSession.refresh_expires_at, refreshLife));
        mAccessUptimeDeadline = AccountCredentialClock.AddSeconds(AccountCredentialClock.Uptime,
            Math.Max(0, Math.Min(AccessExpiresAt - now, AccessExpiresAt - System.DateTimeOffset.UtcNow.ToUnixTimeSeconds())));
    }

    /// <summary>
    /// Needs more than 30 seconds of margin: with now 1000, AccessExpiresAt 1020 is not fresh,
    /// while 0 is.
    /// </summary>
    public bool AccessIsFresh(long now) =>
        HasAccessToken && (AccessExpiresAt == 0 || AccessExpiresAt > now + 30) &&
        (HostSession == null || mAccessUptimeDeadline > AccountCredentialClock.AddSeconds(
            AccountCredentialClock.Uptime, 30));
    /// <summary>
    /// A revocation matches only on both session id and equivalent endpoint.
    /// </summary>
    public bool IsRevoked(string sessionId, string endpoint) =>
        Revocations.Exists(r => r.SessionId == sessionId &&
                                AccountRefreshCoordinator.SameEndpoint(r.Endpoint, endpoint));

    public bool SavePendingRefresh(AccountPendingRefresh pending)
    {
        PendingRefresh = pending;
        if (Save()) return true;
        RequestsBlocked = true;
        return false;
    }

    /// <summary>
    /// Requests are blocked and the epoch bumped even without a hosted session, which returns
    /// false. The queued entry records the epoch from before the bump, and disk is rewritten with
    /// only revocations and the invalidated flag.
    /// </summary>
    public bool BeginHostedLogout()
    {
        RequestsBlocked = true;
        AccountEpoch++;
        IsLoggedIn = false;
        if (HostSession == null) return false;
        if (!IsRevoked(HostSession.session_id, BackendBaseUrl))
        {
            Revocations.Add(new AccountPendingRevocation
            {
                Endpoint = BackendBaseUrl,
                SessionId = HostSession.session_id,
                AccountUuid = HostSession.uuid,
                AccountEpoch = AccountEpoch - 1,
                Token = HostSession.revocation_token,
                RequestId = System.Guid.NewGuid().ToString("D")
            });
        }
        try
        {
            mCredentials.Save(new AccountCredentialSnapshot { Revocations = Revocations.ToList() });
            mStorage.Save("Account_CredentialsInvalidated", true);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public bool SaveRevocations() => Save();

    /// <summary>
    /// If the write fails the entry is added back, at the end of the list.
    /// </summary>
    public bool CompleteRevocation(AccountPendingRevocation pending)
    {
        Revocations.Remove(pending);
        if (Save()) return true;
        Revocations.Add(pending);
        return false;
    }

    /// <summary>
    /// Non-positive lifetimes and sums that would overflow give 0, meaning no expiry: now 1000 with
    /// seconds 0 gives 0, and with 60 gives 1060.
    /// </summary>
    static long Expiry(long now, long seconds)
    {
        return seconds <= 0 || seconds > long.MaxValue - now ? 0 : now + seconds;
    }

    /// <summary>
    /// Write errors are swallowed; the invalidated flag is set first, so Load still skips the
    /// credentials.
    /// </summary>
    public void ForgetSavedCredentials()
    {
        mStorage?.Save("Account_CredentialsInvalidated", true);
        try
        {
            if (Revocations.Count == 0) mCredentials?.Clear();
            else mCredentials?.Save(new AccountCredentialSnapshot
            {
                Revocations = Revocations.ToList()
            });
        }
        catch (Exception)
        {
        }

        mStorage?.DeleteKey("Account_AccessToken");
        mStorage?.DeleteKey("Account_RefreshToken");
    }

    /// <summary>
    /// Returns true when no storage is registered, so in-memory changes count as saved.
    /// </summary>
    bool Save()
    {
        if (mStorage == null) return true;
        // With auto-login off only the revocation queue is written, and the credentials are marked
        // invalidated.
        if (!mStorage.Load("Account_AutoLoginEnabled", false))
        {
            try
            {
                mStorage.Save("Account_CredentialsInvalidated", true);
                if (Revocations.Count == 0) mCredentials?.Clear();
                else mCredentials.Save(new AccountCredentialSnapshot
                {
                    Revocations = Revocations.ToList()
                });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        try
        {
            if (mCredentials == null) throw new InvalidOperationException("Credential storage is not registered.");
            // Blocked or revoked sessions write a snapshot holding only revocations.
            var canUseSession = !RequestsBlocked && (HostSession == null ||
                                                    !IsRevoked(HostSession.session_id, BackendBaseUrl));
            mCredentials.Save(canUseSession ? new AccountCredentialSnapshot
            {
                AccessToken = AccessToken,
                RefreshToken = RefreshToken,
                MemoryNamespaceId = MemoryNamespaceId,
                BackendBaseUrl = BackendBaseUrl,
                Channel = CredentialChannel,
                AccessExpiresAt = AccessExpiresAt,
                RefreshExpiresAt = RefreshExpiresAt,
                HostSession = HostSession,
                PendingRefresh = PendingRefresh,
                Revocations = Revocations.ToList(),
                BootTime = AccountCredentialClock.BootTime,
                AccessUptimeDeadline = mAccessUptimeDeadline
            } : new AccountCredentialSnapshot { Revocations = Revocations.ToList() });
            // The flag mirrors whether usable credentials were written, and the plain token keys
            // are dropped after every full save.
            mStorage.Save("Account_CredentialsInvalidated", !canUseSession);
            mStorage.DeleteKey("Account_AccessToken");
            mStorage.DeleteKey("Account_RefreshToken");
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
