/*
 * Lets the app reach a separate local desktop component over HTTP. ZhaozhaoDesktopSystem builds a
 * manager from callbacks that read the account session model and from the deployment system. It
 * then runs the manager's Open and RetryConnection coroutines on AIRuntimeDriver.
 * ZhaozhaoDesktopHttpClient sends JSON requests to a base URL, attaching a bearer token when one
 * is given, and turns failures into short error strings. A sanitizer masks token-like text for
 * logging. The remaining classes are Newtonsoft-mapped shapes for the manifest, checksums, startup
 * info and the health, status and open exchanges.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QFramework;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// The manager exists only between OnInit and OnDeinit. Outside that window both public methods
/// report failure through their callbacks instead of throwing.
/// </summary>
public sealed class ZhaozhaoDesktopSystem : AbstractSystem
{
    private ZhaozhaoDesktopManager mManager;

    protected override void OnInit()
    {
        // Both lambdas read the model on every call, so the manager sees the current login and
        // account epoch rather than values captured at init. The token callback yields null when
        // the model is missing or the user is logged out.
        mManager = new ZhaozhaoDesktopManager(
            () => this.GetModel<AccountSessionModel>()?.IsLoggedIn == true
                ? this.GetModel<AccountSessionModel>().AccessToken
                : null,
            this.GetSystem<ZhaozhaoDesktopDeploymentSystem>(),
            () => this.GetModel<AccountSessionModel>().AccountEpoch);
    }

    protected override void OnDeinit()
    {
        // Nulling after Dispose sends any later Open or RetryConnection down the missing-manager
        // branch instead of reaching a disposed object.
        mManager?.Dispose();
        mManager = null;
    }

    public void Open(Action<ZhaozhaoDesktopOpenResult> onComplete)
    {
        // The callback still fires, synchronously, with a ComponentDamaged result, the
        // "manager_missing" reason and a SignedOut auth state.
        if (mManager == null)
        {
            onComplete?.Invoke(ZhaozhaoDesktopOpenResult.Fail(
                ZhaozhaoDesktopResultKind.ComponentDamaged,
                "manager_missing",
                ZhaozhaoDesktopAuthState.SignedOut));
            return;
        }

        // CreateIfNeeded must run before Instance is read. The manager's Open only builds an
        // IEnumerator, which does nothing until Run starts stepping it.
        AIRuntimeDriver.CreateIfNeeded();
        AIRuntimeDriver.Instance.Run(mManager.Open(onComplete));
    }

    public void RetryConnection(Action<bool> onComplete)
    {
        if (mManager == null)
        {
            onComplete?.Invoke(false);
            return;
        }

        AIRuntimeDriver.CreateIfNeeded();
        AIRuntimeDriver.Instance.Run(mManager.RetryConnection(onComplete));
    }
}

internal sealed class ZhaozhaoDesktopHttpClient
{
    private readonly string mBaseUrl;
    private readonly int mTimeoutSeconds;

    public ZhaozhaoDesktopHttpClient(string baseUrl, int timeoutSeconds)
    {
        mBaseUrl = (baseUrl ?? string.Empty).TrimEnd('/');
        // Values of 0 or below become 1 second, so configuration cannot leave the timeout at 0,
        // which UnityWebRequest treats as no timeout.
        mTimeoutSeconds = Mathf.Max(1, timeoutSeconds);
    }

    /// <summary>
    /// Health passes an empty token, so the request carries no Authorization header. A blank path
    /// falls back to "/health".
    /// </summary>
    public IEnumerator Health(string path, Action<bool, long, ZhaozhaoDesktopHealthResponse, string> onComplete)
    {
        yield return SendJson<ZhaozhaoDesktopHealthResponse>(
            "GET",
            string.IsNullOrWhiteSpace(path) ? "/health" : path,
            null,
            string.Empty,
            onComplete);
    }

    public IEnumerator GetStatus(string authToken, string path, Action<bool, long, ZhaozhaoDesktopStatusResponse, string> onComplete)
    {
        yield return SendJson<ZhaozhaoDesktopStatusResponse>(
            "GET",
            string.IsNullOrWhiteSpace(path) ? "/v1/status" : path,
            null,
            authToken,
            onComplete);
    }

    /// <summary>
    /// No request is sent here. The method invokes onComplete with false and status 426 at once and
    /// ends.
    /// </summary>
    public IEnumerator HandoffToken(string bridgeToken, string accessToken, Action<bool, long> onComplete)
    {
        onComplete?.Invoke(false, 426);
        yield break;
    }

    /// <summary>
    /// A null request is replaced by a default open request. The parsed response body is dropped,
    /// and callers receive only success, status and error.
    /// </summary>
    public IEnumerator Open(string authToken, string path, ZhaozhaoDesktopOpenRequest request, Action<bool, long, string> onComplete)
    {
        yield return SendJson<ZhaozhaoDesktopSimpleResponse>(
            "POST",
            string.IsNullOrWhiteSpace(path) ? "/v1/open" : path,
            request ?? new ZhaozhaoDesktopOpenRequest(),
            authToken,
            (success, statusCode, response, error) => onComplete?.Invoke(success, statusCode, error));
    }

    private IEnumerator SendJson<T>(
        string method,
        string path,
        object payload,
        string authToken,
        Action<bool, long, T, string> onComplete,
        bool credentialsRequest = false)
    {
        if (string.IsNullOrEmpty(mBaseUrl))
        {
            onComplete?.Invoke(false, 0, default, "base_url_empty");
            yield break;
        }

        // The using declaration disposes the request when the coroutine finishes or its enumerator
        // is disposed.
        using var request = new UnityWebRequest(mBaseUrl + path, method);
        request.downloadHandler = new DownloadHandlerBuffer();
        request.timeout = credentialsRequest ? 15 : mTimeoutSeconds;
        // A limit of 0 means redirects are not followed, so the bearer token is never carried to a
        // redirect target.
        request.redirectLimit = 0;
        // GET calls pass a null payload, so they send neither a body nor a Content-Type header.
        if (payload != null)
        {
            var body = JsonConvert.SerializeObject(payload);
            request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
            request.SetRequestHeader("Content-Type", "application/json; charset=utf-8");
        }

        if (!string.IsNullOrWhiteSpace(authToken))
        {
            request.SetRequestHeader("Authorization", "Bearer " + authToken);
        }

        yield return request.SendWebRequest();

        // Credential requests report only success and the status code, without reading the body.
        // Their error string is always empty.
        if (credentialsRequest)
        {
            onComplete?.Invoke(request.result == UnityWebRequest.Result.Success, request.responseCode, default, string.Empty);
            yield break;
        }

        var text = request.downloadHandler != null ? request.downloadHandler.text : string.Empty;
        if (request.result != UnityWebRequest.Result.Success)
        {
            onComplete?.Invoke(false, request.responseCode, default, SanitizeHttpError(text, request.error));
            yield break;
        }
        // A blank body on a simple response counts as success with a default response and is never
        // parsed. For other types, blank text still goes to the deserializer.
        if (typeof(T) == typeof(ZhaozhaoDesktopSimpleResponse) && string.IsNullOrWhiteSpace(text))
        {
            onComplete?.Invoke(true, request.responseCode, default, string.Empty);
            yield break;
        }

        try
        {
            var response = JsonConvert.DeserializeObject<T>(text);
            onComplete?.Invoke(true, request.responseCode, response, string.Empty);
        }
        catch (Exception exception)
        {
            // A parse failure keeps the HTTP status code but reports false, with the exception
            // message behind the "response_parse_failed: " prefix.
            onComplete?.Invoke(false, request.responseCode, default, "response_parse_failed: " + exception.Message);
        }
    }

    /// <summary>
    /// The transport error text wins when present. Otherwise a JSON body such as
    /// {"code":401,"message":"expired"} becomes "401:expired", and a body that is not a JSON object
    /// becomes "http_error".
    /// </summary>
    private static string SanitizeHttpError(string responseText, string requestError)
    {
        if (!string.IsNullOrWhiteSpace(requestError))
        {
            return requestError;
        }

        if (string.IsNullOrWhiteSpace(responseText))
        {
            return string.Empty;
        }

        try
        {
            var token = JObject.Parse(responseText);
            return (token["code"]?.ToString() ?? string.Empty) + ":" + (token["message"]?.ToString() ?? string.Empty);
        }
        catch (Exception)
        {
            return "http_error";
        }
    }
}

internal static class ZhaozhaoDesktopLogSanitizer
{
    private const int MaxLogTextLength = 2048;
    private static readonly Regex NamedSecretPattern = new Regex(
        "([\\\"']?(?:auth[_-]?token|access[_-]?token|refresh[_-]?token|authorization|jwt)[\\\"']?\\s*[:=]\\s*[\\\"']?(?:Bearer\\s+)?)([^\\\"'\\s,}]+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// This pattern keeps the word "Bearer" and the following space, and masks the token characters
    /// after them.
    /// </summary>
    private static readonly Regex BearerPattern = new Regex(
        "(\\bBearer\\s+)[A-Za-z0-9._~+/=-]+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// This pattern matches three dot-separated base64url-style segments, the first starting with
    /// "eyJ", and replaces the whole match.
    /// </summary>
    private static readonly Regex JwtPattern = new Regex(
        "\\beyJ[A-Za-z0-9_-]*\\.[A-Za-z0-9_-]+\\.[A-Za-z0-9_-]+\\b",
        RegexOptions.CultureInvariant);

    public static string Sanitize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Line breaks become spaces so that a sanitized value stays on one log line.
        var text = value.Replace('\r', ' ').Replace('\n', ' ');
        // Keeps the key, separator and any Bearer scheme word in group 1 and masks only the value,
        // so access_token=abc becomes access_token=[REDACTED]. It stops at quote, whitespace, comma
        // or brace.
        text = NamedSecretPattern.Replace(text, "$1[REDACTED]");
        // The named pattern runs first, so "Authorization: Bearer abc.def" is already
        // "Authorization: Bearer [REDACTED]". The bearer pattern then cannot match, because '[' is
        // outside its character class.
        text = BearerPattern.Replace(text, "$1[REDACTED]");
        text = JwtPattern.Replace(text, "[REDACTED]");
        // Truncated output can reach 2048 plus the 14 characters of the suffix, 2062 in all.
        return text.Length > MaxLogTextLength
            ? text.Substring(0, MaxLogTextLength) + "...[truncated]"
            : text;
    }
}

internal sealed class ZhaozhaoDesktopManifest
{
    [JsonProperty("component")] public string Component = string.Empty;
    [JsonProperty("version")] public string Version = string.Empty;
    [JsonProperty("protocol_version")] public int ProtocolVersion;
    [JsonProperty("executable")] public string Executable = string.Empty;
    [JsonProperty("startup_info")] public string StartupInfo = string.Empty;
    [JsonProperty("health_path")] public string HealthPath = string.Empty;
    [JsonProperty("status_path")] public string StatusPath = string.Empty;
    [JsonProperty("open_path")] public string OpenPath = string.Empty;
    [JsonProperty("checksums")] public string Checksums = string.Empty;
    [JsonProperty("supported_arch")] public string[] SupportedArch = Array.Empty<string>();

    /// <summary>
    /// Call this after deserializing a manifest, because it fills blank fields and turns a protocol
    /// version of 0 or below into 1. Version, Executable and SupportedArch are left as read. The
    /// %LOCALAPPDATA% token in the default startup-info path is not expanded here.
    /// </summary>
    public void ApplyDefaults()
    {
        if (string.IsNullOrWhiteSpace(Component)) Component = "zhaozhao-desktop";
        if (ProtocolVersion <= 0) ProtocolVersion = 1;
        if (string.IsNullOrWhiteSpace(StartupInfo)) StartupInfo = "%LOCALAPPDATA%/Zhaozhao/startup-info.json";
        if (string.IsNullOrWhiteSpace(HealthPath)) HealthPath = "/health";
        if (string.IsNullOrWhiteSpace(StatusPath)) StatusPath = "/v1/status";
        if (string.IsNullOrWhiteSpace(OpenPath)) OpenPath = "/v1/open";
        if (string.IsNullOrWhiteSpace(Checksums)) Checksums = "checksums.json";
    }
}

internal sealed class ZhaozhaoChecksumEntry
{
    /// <summary>
    /// These fields carry no JsonProperty names, so they rely on Newtonsoft's default matching of
    /// member names, which ignores case.
    /// </summary>
    public string Path = string.Empty;
    public string Sha256 = string.Empty;
}

internal sealed class ZhaozhaoStartupInfo
{
    [JsonProperty("protocol_version")] public int ProtocolVersion;
    [JsonProperty("pid")] public int Pid;
    [JsonProperty("port")] public int Port;
    [JsonProperty("component_version")] public string ComponentVersion = string.Empty;
    [JsonProperty("host")] public string Host = string.Empty;
    [JsonProperty("auth_token")] public string AuthToken = string.Empty;
    [JsonProperty("started_at")] public string StartedAt = string.Empty;
    [JsonProperty("expires_at")] public string ExpiresAt = string.Empty;
}

internal sealed class ZhaozhaoDesktopHealthResponse
{
    [JsonProperty("ok")] public bool Ok;
    [JsonProperty("protocol_version")] public int ProtocolVersion;
    [JsonProperty("version")] public string Version = string.Empty;
}

internal sealed class ZhaozhaoDesktopStatusResponse
{
    [JsonProperty("installed")] public bool Installed;
    [JsonProperty("running")] public bool Running;
    [JsonProperty("ready")] public bool Ready;
    [JsonProperty("protocol_version")] public int ProtocolVersion;
    [JsonProperty("version")] public string Version = string.Empty;
    [JsonProperty("auth_state")] public string AuthState = string.Empty;
}

internal sealed class ZhaozhaoDesktopOpenRequest
{
    /// <summary>
    /// These defaults are what Open sends when handed a null request: source "steam", protocol 1,
    /// focus true and auth mode "required".
    /// </summary>
    [JsonProperty("source")] public string Source = "steam";
    [JsonProperty("protocol_version")] public int ProtocolVersion = 1;
    [JsonProperty("focus")] public bool Focus = true;
    [JsonProperty("auth_mode")] public string AuthMode = "required";
}

internal sealed class ZhaozhaoDesktopSimpleResponse
{
    /// <summary>
    /// The "code" and "message" keys match the ones that SanitizeHttpError reads from error bodies.
    /// </summary>
    [JsonProperty("code")] public int Code;
    [JsonProperty("message")] public string Message = string.Empty;
}

internal sealed class ZhaozhaoDesktopTokenRequest
{
    /// <summary>
    /// No default is assigned, so an unset token serializes as "access_token": null under
    /// Newtonsoft's default settings.
    /// </summary>
    [JsonProperty("access_token")] public string AccessToken;
}
