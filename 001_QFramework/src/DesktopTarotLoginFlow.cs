/*
 * Runs one desktop login attempt that is finished in the browser. Start posts "start", checks the
 * returned launch id, secret, lifetime and browser URL, and then opens the browser. Tick then
 * polls "status" about every 2 seconds until the server reports a final state or the deadline
 * passes. Each attempt has a generation number, and Finish bumps it so late callbacks drop
 * themselves. Current also ends the attempt when the session key changes or the deadline passes.
 * All visible state lives in the model, and every change is announced through the changed
 * callback.
 */
#nullable enable
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QFramework;
using UnityEngine;

/// <summary>
/// The setters are internal, so code in this assembly writes the state; the system's error path
/// also writes Message and Status directly.
/// </summary>
public sealed class DesktopTarotLoginModel : AbstractModel
{
    public bool Active { get; internal set; }
    public string Message { get; internal set; } = string.Empty;
    public string Status { get; internal set; } = string.Empty;
    protected override void OnInit() { /* State-only model. */ }
}

public sealed class DesktopTarotLoginFlow
{
    /// <summary>
    /// The operation name is appended to this prefix, giving the "start", "status" and "cancel"
    /// endpoints.
    /// </summary>
    private const string Prefix = "/api/v2/auth/web/desktop/";
    private readonly DesktopTarotLoginModel mState;
    private readonly Func<double> mNow;
    private readonly Func<string> mSessionKey;
    private readonly Action<string> mOpenBrowser;
    private readonly Action<bool> mBackground;
    private readonly Action mUnauthorized;
    private readonly Action mChanged;
    private IRequestChannel? mChannel;
    private AIRuntimeDriver? mRunner;
    private string? mOwner;
    private string? mLaunchId;
    private string? mLaunchSecret;
    /// <summary>
    /// Both are absolute times on the mNow clock, in seconds. The deadline starts 180 seconds after
    /// Start and can only shrink when the server's expires_in is applied.
    /// </summary>
    private double mDeadline, mNextPoll;
    /// <summary>
    /// Incremented by each Start and each Finish. Callbacks capture the value and treat a mismatch
    /// as stale.
    /// </summary>
    private int mGeneration;
    /// <summary>
    /// mInFlight stops Tick from polling while a request is outstanding. mBrowserOpened is set only
    /// after the open delegate returns without throwing.
    /// </summary>
    private bool mInFlight, mBrowserOpened;

    /// <summary>
    /// Nonzero only while the browser page is open for a live attempt of the same session. For
    /// example, a deadline of 250 at now 100 gives 150.
    /// </summary>
    public double LoginPageReuseSecondsRemaining
    {
        get
        {
            if (!mBrowserOpened || !mState.Active || mOwner != mSessionKey()) return 0;
            return Math.Max(0, mDeadline - mNow());
        }
    }

    public DesktopTarotLoginFlow(DesktopTarotLoginModel state, Func<double> now, Func<string> sessionKey, Action<string> openBrowser,
        Action<bool> background, Action unauthorized, Action changed)
    {
        mState = state;
        mNow = now;
        mSessionKey = sessionKey;
        mOpenBrowser = openBrowser;
        mBackground = background;
        mUnauthorized = unauthorized;
        mChanged = changed;
    }

    public void Start(IRequestChannel channel, AIRuntimeDriver runner, string accessToken, string launchChannel)
    {
        // Current can itself finish an expired attempt or one whose account changed. While the
        // start request is still pending (no launch id yet), a repeat Start is ignored. Otherwise
        // the old attempt ends as "superseded" without cancelling its ticket.
        if (mState.Active && Current(mGeneration))
        {
            if (mLaunchId == null) return;
            Finish("superseded", string.Empty, false);
        }
        // These checks run before any state change, so a rejected call only sets the message and
        // status and leaves Active untouched.
        if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(mSessionKey()))
        {
            mState.Message = LanKit.GetLan("tarot.loginFirst", "请先登录朝朝，再打开塔罗。"); mState.Status = "error"; mChanged(); return;
        }
        if (launchChannel != "steam" && launchChannel != "official")
        {
            mState.Message = LanKit.GetLan("tarot.channelError", "客户端发行渠道配置错误，无法打开塔罗。"); mState.Status = "error"; mChanged(); return;
        }
        mChannel = channel; mRunner = runner; mOwner = mSessionKey(); mBrowserOpened = false;
        // The session key is captured as the owner, and the 180-second cap bounds the whole
        // attempt.
        mDeadline = mNow() + 180; mState.Active = true; mState.Status = "starting";
        mState.Message = LanKit.GetLan("tarot.opening", "正在打开塔罗…"); mInFlight = true;
        int generation = ++mGeneration;
        // Keeps the app running in the background while the user works in the browser.
        mBackground(true); mChanged();
        Send(channel, runner, "start", new JObject { ["channel"] = launchChannel }, response =>
        {
            // The response belongs to a finished attempt, so any ticket it issued is cancelled on
            // the server because nothing will poll it.
            if (!Current(generation)) { CancelReturnedTicket(channel, runner, response); return; }
            mInFlight = false;
            if (!ReadSuccess(response, out JObject? data, out string error))
            {
                Fail(error, LanKit.GetLan("tarot.openFailed", "打开塔罗失败，请重新打开。"), false);
                return;
            }
            mLaunchId = StringField(data, "launch_id"); mLaunchSecret = StringField(data, "launch_secret");
            string browserUrl = StringField(data, "browser_url");
            // expires_in must be a JSON integer greater than zero, and the URL must pass
            // IsAllowedBrowserUrl. Finish is called with cancel set, so the issued ticket is also
            // cancelled.
            if (string.IsNullOrEmpty(mLaunchId) || string.IsNullOrEmpty(mLaunchSecret) || data?["expires_in"]?.Type != JTokenType.Integer ||
                !double.TryParse(data["expires_in"]!.ToString(), out double ttl) || ttl <= 0 ||
                !IsAllowedBrowserUrl(browserUrl, accessToken, mLaunchSecret))
            {
                Finish("error", LanKit.GetLan("tarot.invalidLogin", "塔罗登录响应无效，请重新打开。"), true); return;
            }
            // The earlier deadline wins. For example, Start at 100 gives 280; a ttl of 120 applied
            // at 101 gives 221, so 221 is kept.
            mDeadline = Math.Min(mDeadline, mNow() + ttl);
            mState.Status = "pending_browser";
            mState.Message = LanKit.GetLan("tarot.browserLogin", "请在浏览器中完成登录。");
            mNextPoll = mNow() + 2;
            mChanged();
            OpenBrowser(browserUrl);
        });
    }

    private void OpenBrowser(string url)
    {
        // Throwing from the open delegate ends the attempt and cancels the ticket, and
        // mBrowserOpened stays false.
        try { mOpenBrowser(url); mBrowserOpened = true; }
        catch { Finish("error", LanKit.GetLan("tarot.browserFailed", "无法打开浏览器，请重新打开塔罗。"), true); }
    }

    public void Tick()
    {
        // Current runs every tick, so this is also where the deadline and account changes are
        // enforced while the app waits.
        if (!mState.Active || !Current(mGeneration)) return;
        if (mInFlight) return;
        // A null launch id means the start response has not been applied yet.
        if (mNow() >= mNextPoll && mLaunchId != null) RequestStatus();
    }

    public void Cancel(string? message = null)
    {
        // Does nothing when no attempt is active. Otherwise the ticket is also cancelled on the
        // server.
        if (mState.Active) Finish("cancelled", message ?? LanKit.GetLan("tarot.cancelled", "已取消塔罗登录。"), true);
    }

    /// <summary>
    /// A stale generation or an inactive attempt returns false with no side effects. An account
    /// change finishes the attempt and cancels the ticket. A passed deadline finishes it as expired
    /// without a cancel request.
    /// </summary>
    private bool Current(int generation)
    {
        if (generation != mGeneration || !mState.Active) return false;
        if (mOwner != mSessionKey()) { Finish("cancelled", LanKit.GetLan("tarot.accountChanged", "账号已变化，请重新打开塔罗。"), true); return false; }
        if (mNow() >= mDeadline) { Finish("expired", LanKit.GetLan("tarot.waitExpired", "等待已结束，请查看浏览器；若提示过期，请重新打开塔罗。"), false); return false; }
        return true;
    }

    private void RequestStatus()
    {
        var body = new JObject { ["launch_id"] = mLaunchId, ["launch_secret"] = mLaunchSecret };
        int generation = mGeneration; mInFlight = true;
        Send(mChannel!, mRunner!, "status", body, response =>
        {
            if (!Current(generation)) return;
            // The next poll is timed from this reply, so polls run 2 seconds after each response
            // rather than at a fixed rate.
            mInFlight = false; mNextPoll = mNow() + 2;
            if (!ReadSuccess(response, out JObject? data, out string error))
            {
                // NETWORK covers a missing response, status 0 and 5xx. Polling continues with a
                // retry message.
                if (error == "NETWORK")
                {
                    mState.Message = LanKit.GetLan("tarot.networkRetry", "网络异常，正在查询授权状态…");
                    mChanged();
                    return;
                }
                // Only authentication and ticket errors end the attempt. Any other error keeps
                // polling and asks the user to continue in the browser.
                if (error == "UNAUTHORIZED" || error == "401" || error == "WEB_TOKEN_INVALID")
                    Fail(error, LanKit.GetLan("tarot.queryFailed", "查询塔罗登录失败，请重新打开。"), false);
                else
                {
                    mState.Message = LanKit.GetLan("tarot.continueBrowser", "暂时无法查询登录状态，请在浏览器中继续。");
                    mChanged();
                }
                return;
            }
            ApplyStatus(data!);
        });
    }

    private void ApplyStatus(JObject data)
    {
        // A missing or non-string status gives null and falls to the default branch, which keeps
        // polling.
        string? status = StringField(data, "status"); mState.Status = status!;
        switch (status)
        {
            case "pending_browser": case "pending_approval": case "approved":
                mState.Message = LanKit.GetLan("tarot.browserLogin", "请在浏览器中完成登录。"); break;
            case "complete":
                Finish("complete", LanKit.GetLan("tarot.authorized", "已授权，请查看浏览器"), false);
                return;
            case "cancelled": case "expired":
                // The server's own word ("cancelled" or "expired") becomes the final status.
                Finish(status!, LanKit.GetLan("tarot.expired", "塔罗登录已取消或过期，请重新打开。"), false);
                return;
            default:
                mState.Message = LanKit.GetLan("tarot.browserLogin", "请在浏览器中完成登录。");
                break;
        }
        mChanged();
    }

    /// <summary>
    /// WEB_TOKEN_INVALID gets the ticket message. UNAUTHORIZED or "401" gets the session message,
    /// suppresses the ticket cancel, and then calls mUnauthorized after the state is final.
    /// </summary>
    private void Fail(string error, string fallback, bool cancel)
    {
        bool unauthorized = error == "UNAUTHORIZED" || error == "401";
        Finish("error", error == "WEB_TOKEN_INVALID" ? LanKit.GetLan("tarot.ticketExpired", "塔罗登录票据已失效，请重新打开。") :
            unauthorized ? LanKit.GetLan("tarot.sessionExpired", "登录已失效，请重新登录朝朝。") : fallback, cancel && !unauthorized);
        if (unauthorized) mUnauthorized();
    }

    /// <summary>
    /// The channel, runner and ticket are copied before the fields are cleared, so the cancel
    /// request can still be sent. The generation bump drops any pending callback.
    /// </summary>
    private void Finish(string status, string message, bool cancel)
    {
        var channel = mChannel;
        var runner = mRunner;
        string? id = mLaunchId;
        string? secret = mLaunchSecret;
        mGeneration++;
        mState.Active = false; mState.Status = status; mState.Message = message;
        mOwner = mLaunchId = mLaunchSecret = null; mChannel = null; mRunner = null; mInFlight = false;
        mBackground(false); mChanged();
        if (cancel) CancelTicket(channel!, runner!, id!, secret!);
    }

    private static void CancelReturnedTicket(IRequestChannel channel, AIRuntimeDriver runner, ChannelResponse response)
    {
        // A ticket is cancelled only when the stale response was itself a success that carried
        // one.
        if (ReadSuccess(response, out JObject? data, out _)) CancelTicket(channel, runner, StringField(data, "launch_id")!, StringField(data, "launch_secret")!);
    }

    private static void CancelTicket(IRequestChannel channel, AIRuntimeDriver runner, string? id, string? secret)
    {
        // Returns quietly when there is nothing to cancel. The reply to the cancel request is
        // ignored.
        if (channel == null || string.IsNullOrEmpty(id) || string.IsNullOrEmpty(secret)) return;
        Send(channel, runner, "cancel", new JObject { ["launch_id"] = id, ["launch_secret"] = secret }, _ => { });
    }

    private static void Send(IRequestChannel channel, AIRuntimeDriver runner, string operation, JObject body,
        Action<ChannelResponse> completed)
    {
        // Each call is an authenticated POST with a 10-second timeout, and body logging is
        // suppressed because bodies carry the launch secret.
        var request = new ChannelRequest { Path = Prefix + operation, Method = AIHttpMethod.Post,
            Body = body.ToString(Formatting.None), RequireAuth = true, SuppressBodyLogging = true, TimeoutSeconds = 10 };
        // The same callback handles success and failure. A thrown exception becomes a status-0
        // response, which ReadSuccess reports as NETWORK.
        try { channel.Send(runner, request, completed, completed); }
        catch { completed(new ChannelResponse { StatusCode = 0, IsSuccess = false }); }
    }

    /// <summary>
    /// Classification order: no response, 0 or 5xx gives NETWORK; an envelope code of
    /// WEB_TOKEN_INVALID wins even on a 401; any other 401 gives UNAUTHORIZED. Otherwise the code
    /// itself becomes the error. For example, status 200 with code "401" yields "401", and only
    /// code "0" or "200" on a successful response succeeds.
    /// </summary>
    private static bool ReadSuccess(ChannelResponse? response, out JObject? data, out string error)
    {
        data = null; error = "INVALID_RESPONSE";
        if (response == null || response.StatusCode == 0 || response.StatusCode >= 500) { error = "NETWORK"; return false; }
        if (response.StatusCode == 401) error = "UNAUTHORIZED";
        if (string.IsNullOrWhiteSpace(response.Text)) return false;
        try
        {
            var envelope = JObject.Parse(response.Text);
            string? code = envelope["code"]?.ToString();
            if (code == "WEB_TOKEN_INVALID") { error = code; return false; }
            if (response.StatusCode == 401) return false;
            error = code ?? "INVALID_RESPONSE";
            if (!response.IsSuccess || (error != "0" && error != "200")) return false;
            // data is null when the envelope has no object under "data".
            data = envelope["data"] as JObject;
            return true;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Returns null for missing or non-string fields, so numbers are never turned into text.
    /// </summary>
    private static string? StringField(JObject? data, string field) => data?[field]?.Type == JTokenType.String ? (string?)data[field] : null;

    /// <summary>
    /// The URL must use https on port 443 with the expected host (compared case-insensitively), no
    /// user info, no fragment and the exact path. The raw URL, its once-decoded form and its
    /// twice-decoded form must not contain the token, the secret, or either parameter name.
    /// </summary>
    public static bool IsAllowedBrowserUrl(string? url, string? token, string? secret)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme != "https" ||
            !string.Equals(uri.IdnHost, "tarot.service-host.example", StringComparison.OrdinalIgnoreCase) ||
            uri.Port != 443 || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0 || uri.AbsolutePath != "/auth/desktop") return false;
        string value = url!;
        // For example, "%2561ccess_token" decodes to "%61ccess_token" and then to "access_token",
        // which the third check rejects.
        for (int i = 0; i < 3; i++)
        {
            if (!string.IsNullOrEmpty(token) && value.Contains(token!) || !string.IsNullOrEmpty(secret) && value.Contains(secret!)
                || value.IndexOf("access_token", StringComparison.OrdinalIgnoreCase) >= 0 ||
                value.IndexOf("launch_secret", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            value = Uri.UnescapeDataString(value);
        }
        return true;
    }
}
