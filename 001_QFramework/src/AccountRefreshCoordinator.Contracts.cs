/*
 * Data contracts for refreshing account credentials: the refresh request body, the response
 * envelope and its payload, and a snapshot of stored credentials with pending refresh and
 * revocation records.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

[Serializable]
public sealed class AccountRefreshRequest
{
    public string refresh_token;
    public string device_id;
    /// <summary>
    /// When refresh_request_id is null, Newtonsoft leaves the field out of the serialized request,
    /// and the coordinator sets it only for hosted sessions.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string refresh_request_id;
}

[Serializable]
public sealed class AccountRefreshResponse
{
    public int code;
    public string message;
    public AccountRefreshData data;
}

[Serializable]
public sealed class AccountRefreshData
{
    public string access_token;
    public string refresh_token;
    public long expires_in;
    public long refresh_expires_in;
    public string token_type;
    public string memory_namespace_id;
    public AccountHostSession host_session;
}

[Serializable]
public sealed class AccountCredentialSnapshot
{
    public int Version = 1;
    public string AccessToken;
    public string RefreshToken;
    public string MemoryNamespaceId;
    public string BackendBaseUrl;
    public string Channel;
    public long AccessExpiresAt;
    public long RefreshExpiresAt;
    public AccountHostSession HostSession;
    public AccountPendingRefresh PendingRefresh;
    /// <summary>
    /// Starts as an empty list, so a new snapshot never holds null here.
    /// </summary>
    public List<AccountPendingRevocation> Revocations = new List<AccountPendingRevocation>();
    public long BootTime;
    public ulong AccessUptimeDeadline;
}
