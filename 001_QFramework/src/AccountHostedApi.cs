/*
 * Talks to two hosted-session endpoints and vets what they return. Revoke reports whether the
 * server confirmed revocation of exactly the pending session and request id. RequestModelSession
 * fetches a model ticket with auth and refresh-retry. The static helpers turn a failed model call
 * into an error code and a retry delay. They also check a ticket's endpoint, model, token, scope,
 * limits and expiry before deriving a deadline on the caller's millisecond clock.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Security.Cryptography; using Newtonsoft.Json.Linq; using UnityEngine;

public sealed class AccountHostedApi
{
    public const string RevokePath = "/auth/session/revoke"; public const string ModelSessionPath = "/auth/zhaozhao/model-session";
    private readonly IRequestChannel mChannel; public AccountHostedApi(IRequestChannel channel) { mChannel = channel; }
    /// <summary>
    /// Completes true only when code is 200, data.revoked is true and both ids echo the pending
    /// values. A parse error or any mismatch gives false, and a 401 also marks
    /// pending.RequiresAttention.
    /// </summary>
    public void Revoke(AIRuntimeDriver runner, AccountPendingRevocation pending, Action<bool> completed)
    { mChannel.Send(runner, new ChannelRequest { Path = RevokePath, Method = AIHttpMethod.Post, RequireAuth = false, SuppressBodyLogging = true, Body = Newtonsoft.Json.JsonConvert.SerializeObject(new { session_id = pending.SessionId, revocation_token = pending.Token, revoke_request_id = pending.RequestId }) },
        response => { try { var j = JObject.Parse(response.Text); completed((int?)j["code"] == 200 && (bool?)j["data"]?["revoked"] == true && (string)j["data"]?["session_id"] == pending.SessionId && (string)j["data"]?["revoke_request_id"] == pending.RequestId); } catch (Exception) { completed(false); } }, error => { if (error.StatusCode == 401) { pending.RequiresAttention = true; } completed(false); }); }
    /// <summary>
    /// Succeeds only when BackendResponseCode.IsSuccess accepts the code (a missing code counts as
    /// 0) and data is an object. Otherwise a failure built with 0 is reported.
    /// </summary>
    public void RequestModelSession(AIRuntimeDriver runner, string model, Func<bool> cancelled, Action<JObject> success, Action<ChannelResponse> failure)
    { mChannel.Send(runner, new ChannelRequest { Path = ModelSessionPath, Method = AIHttpMethod.Post, RequireAuth = true, RetryAfterRefresh = true, SuppressBodyLogging = true, IsCancelled = cancelled, Body = Newtonsoft.Json.JsonConvert.SerializeObject(new { model, client_profile = "zhaozhao-desktop", capability_version = 1 }) },
        response => { try { var o = JObject.Parse(response.Text); if (BackendResponseCode.IsSuccess((int?)o["code"] ?? 0) && o["data"] is JObject d) { success(d); return; } } catch (Exception) {} failure(AccountRefreshCoordinator.Failure("模型凭据响应无效。", 0)); }, failure); }
    /// <summary>
    /// Precedence: lost login first, then a recognized server error_code, then status 429 or 403.
    /// Any other nonzero status is UPSTREAM_UNAVAILABLE, and status 0 or a null response is
    /// NETWORK_UNAVAILABLE.
    /// </summary>
    public static string ClassifyModelFailure(ChannelResponse response, bool loginLost)
    { if (loginLost) { return "HOST_LOGIN_REQUIRED"; } string code = null; try { code = (string)JObject.Parse(response.Text)["data"]?["error_code"]; } catch (Exception) {}
      if (code == "QUOTA_EXHAUSTED" || code == "MODEL_ACCESS_DENIED" || code == "RATE_LIMITED") { return code; } if (response != null && response.StatusCode == 429) { return "RATE_LIMITED"; } if (response != null && response.StatusCode == 403) { return "MODEL_ACCESS_DENIED"; } return response != null && response.StatusCode != 0 ? "UPSTREAM_UNAVAILABLE" : "NETWORK_UNAVAILABLE"; }
    public static long ModelRetryDelayMs(ChannelResponse response)
    {
        // The delay never drops below 5000 ms. With retry_after_ms 3000 it stays 5000; with a
        // Retry-After of "12" it becomes 12000.
        long delay = 5000L;
        try { var value = JObject.Parse(response.Text)["data"]?["retry_after_ms"]; if (value != null && value.Type == JTokenType.Integer) { delay = Math.Max(delay, (long)value); } }
        catch (Exception) {}
        var raw = response?.GetHeader("Retry-After");
        // NumberStyles.None rejects signs and spaces. Huge second counts saturate at
        // long.MaxValue, and a non-numeric header is tried as a date, where a past date cannot
        // lower the floor.
        if (long.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds) && seconds >= 0) { delay = Math.Max(delay, seconds > long.MaxValue / 1000L ? long.MaxValue : seconds * 1000L); }
        else if (DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var time)) { delay = Math.Max(delay, (long)Math.Ceiling((time - DateTimeOffset.UtcNow).TotalMilliseconds)); }
        return delay;
    }
    public static bool TryValidateModelTicket(JObject ticket, string backend, ulong start, ulong now, out ulong deadline) { return TryValidateModelTicket(ticket, backend, start, now, out deadline, out string reason); }
    /// <summary>
    /// reason is set before each check, so on failure it names the failed check, including when an
    /// exception is caught. It is null on success.
    /// </summary>
    public static bool TryValidateModelTicket(JObject ticket, string backend, ulong start, ulong now, out ulong deadline, out string reason)
    {
        deadline = 0; reason = "ticket_missing"; if (ticket == null) return false; try
        {
            reason = "backend_url_invalid"; if (!Uri.TryCreate(backend, UriKind.Absolute, out var root)) return false;
            reason = "endpoint_invalid"; if (!Uri.TryCreate((string)ticket["endpoint"], UriKind.Absolute, out var uri)) return false;
            reason = "endpoint_requires_https"; if (uri.Scheme != Uri.UriSchemeHttps) return false;
            reason = "endpoint_has_userinfo_query_or_fragment"; if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)) return false;
            reason = "endpoint_path_mismatch"; if (uri.AbsolutePath.TrimEnd('/') != "/api/v2/zhaozhao/model/v1") return false;
            reason = "model_mismatch"; if ((string)ticket["model"] != "zhaozhao-default") return false;
            reason = "token_missing_or_too_long"; if (string.IsNullOrWhiteSpace((string)ticket["token"]) || ((string)ticket["token"]).Length > 2048) return false;
            reason = "scope_invalid"; if (!(ticket["scope"] is JArray scope) || scope.Count != 1 || (string)scope[0] != "chat.completions") return false;
            reason = "expires_at_invalid"; if (!AccountHostedProtocol.TryTime((string)ticket["expires_at"], out _)) return false;
            foreach (string limit in new[] { "max_input_tokens", "max_output_tokens", "max_concurrency" }) { reason = "limits_" + limit + "_invalid"; if (ticket["limits"]?[limit]?.Type != JTokenType.Integer || (long)ticket["limits"][limit] <= 0) return false; }
            reason = "expires_in_invalid"; if (ticket["expires_in"]?.Type != JTokenType.Integer) return false; long seconds = (long)ticket["expires_in"]; if (seconds <= 2) return false;
            // With start 10000 and expires_in 60, the deadline is 10000 + 60000 − 2000 = 68000 and
            // must exceed now. Rejecting expires_in ≤ 2 keeps the subtraction positive, and
            // overflow throws and yields false.
            reason = "deadline_overflow"; deadline = checked (start + (ulong)seconds * 1000UL - 2000UL); reason = "deadline_expired"; if (deadline <= now) return false;
            reason = null; return true;
        }
        catch (Exception) { return false; }
    }
}
