/*
 * Sends ChannelRequest objects over UnityWebRequest in coroutines started on an AIRuntimeDriver,
 * and reports each outcome through one of two callbacks. Send starts SendCoroutine. The coroutine
 * checks for cancellation and an access token, builds the request from the base URL, method, body
 * and headers, then waits for it while polling IsCancelled. Transport failures, cancellations and
 * responses whose JSON "code" is not a successful business code go to onError; other responses go
 * to onSuccess. A 401 status also reaches the optional unauthorized callback. Static helpers
 * format log lines, masking sensitive JSON fields and hiding bodies on request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

public class HttpRequestChannel : IRequestChannel
{
    private const string ShopCatalogTimingTag = "[HttpRequestChannel][ShopCatalogTiming]";
    /// <summary>
    /// Property names, matched case-insensitively at any depth of a JSON body, whose values
    /// MaskSensitiveFields replaces with "***" in log text.
    /// </summary>
    private static readonly HashSet<string> SensitiveRequestBodyFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "password",
        "new_password",
        "verification_code",
        "access_token",
        "refresh_token",
        "token",
        "ticket",
        "audio"
    };

    /// <summary>
    /// Stored with every trailing slash trimmed so BuildFullUrl can add exactly one; a null base
    /// URL becomes empty, which makes BuildFullUrl use the path as given.
    /// </summary>
    private readonly string mBaseUrl;
    /// <summary>
    /// Null when the one-argument constructor is used, which turns off both the token check and the
    /// Authorization header.
    /// </summary>
    private readonly IHttpAuthProvider mAuthProvider;
    /// <summary>
    /// Invoked only for responses with status 401: the synthetic one from
    /// CanSendAuthenticatedRequest and real server responses alike.
    /// </summary>
    private readonly Action<ChannelResponse> mOnUnauthorized;

    public HttpRequestChannel(string baseUrl)
    {
        mBaseUrl = baseUrl?.TrimEnd('/') ?? string.Empty;
    }

    public HttpRequestChannel(
        string baseUrl,
        IHttpAuthProvider authProvider,
        Action<ChannelResponse> onUnauthorized = null)
    {
        mBaseUrl = baseUrl?.TrimEnd('/') ?? string.Empty;
        mAuthProvider = authProvider;
        mOnUnauthorized = onUnauthorized;
    }

    public void Send(AIRuntimeDriver runner, ChannelRequest request, Action<ChannelResponse> onSuccess, Action<ChannelResponse> onError)
    {
        // Returns at once; the outcome arrives later through onSuccess or onError, invoked from
        // inside the coroutine that runner drives.
        runner.Run(SendCoroutine(request, onSuccess, onError));
    }

    private System.Collections.IEnumerator SendCoroutine(ChannelRequest request, Action<ChannelResponse> onSuccess, Action<ChannelResponse> onError)
    {
        bool isShopCatalogRequest = IsShopCatalogRequest(request);
        long coroutineStartTimestamp = isShopCatalogRequest ? GetTimestamp() : 0L;
        if (isShopCatalogRequest)
        {
            LogShopCatalogTiming("SendCoroutine.Start", coroutineStartTimestamp, request);
        }

        // Cancellation is checked before any auth or network work, so a request cancelled before
        // its coroutine starts never builds a UnityWebRequest.
        if (request.IsCancelled != null && request.IsCancelled())
        {
            onError?.Invoke(new ChannelResponse
            {
                Error = "request_cancelled"
            });
            yield break;
        }

        // CanSendAuthenticatedRequest has already invoked onError when it returns false, so the
        // coroutine only has to stop.
        if (!CanSendAuthenticatedRequest(request, onError))
        {
            if (isShopCatalogRequest)
            {
                LogShopCatalogTiming("CanSendAuthenticatedRequest.Blocked", coroutineStartTimestamp, request);
            }
            yield break;
        }

        // The using block disposes the UnityWebRequest when the iterator finishes, including the
        // cancellation exits below.
        using (UnityWebRequest uwr = BuildRequest(request))
        {
            uwr.downloadHandler = new DownloadHandlerBuffer();
            if (isShopCatalogRequest)
            {
                LogShopCatalogTiming("UnityWebRequest.Send.Start", coroutineStartTimestamp, request);
            }
            long requestSendTimestamp = GetTimestamp();
            UnityWebRequestAsyncOperation operation = uwr.SendWebRequest();
            // With a cancellation predicate, the coroutine polls once per frame and aborts the
            // transfer as soon as the predicate returns true; without one, it just waits on the
            // async operation.
            if (request.IsCancelled != null)
            {
                while (!operation.isDone)
                {
                    if (request.IsCancelled())
                    {
                        uwr.Abort();
                        onError?.Invoke(new ChannelResponse
                        {
                            Error = "request_cancelled"
                        });
                        yield break;
                    }

                    yield return null;
                }
            }
            else
            {
                yield return operation;
            }

            // Checked again after completion so that a cancel landing on the finishing frame is
            // still reported as cancelled instead of delivering a result.
            if (request.IsCancelled != null && request.IsCancelled())
            {
                onError?.Invoke(new ChannelResponse
                {
                    Error = "request_cancelled"
                });
                yield break;
            }

            // Measured from just before SendWebRequest, so the value covers the transfer from send
            // to completion as the coroutine observes it.
            double elapsedMilliseconds = GetElapsedMilliseconds(requestSendTimestamp);
            using (RuntimeStallDiagnostics.Measure("Runtime.HttpResponse", route: request?.Path))
            {
                if (isShopCatalogRequest)
                {
                    LogShopCatalogTiming("UnityWebRequest.Send.End", coroutineStartTimestamp, request, uwr.downloadedBytes);
                }

                // Every result other than Success takes this path, including HTTP error statuses
                // such as 401 or 500, which Unity reports as protocol errors.
                if (uwr.result != UnityWebRequest.Result.Success)
                {
                    ChannelResponse errorResponse = BuildErrorResponse(uwr);
                    if (isShopCatalogRequest)
                    {
                        LogShopCatalogTiming(
                            "UnityWebRequest.Error",
                            coroutineStartTimestamp,
                            request,
                            uwr.downloadedBytes,
                            errorResponse?.Text);
                    }
                    Miss.LogUtilits.LogDiagnostic(BuildHttpDiagnosticLogMessage(request, errorResponse, elapsedMilliseconds));
                    Miss.LogUtilits.LogError(BuildHttpErrorLogMessage(request, errorResponse, elapsedMilliseconds));
                    // When bodies must stay hidden, the unauthorized callback gets a copy that
                    // carries only the status code, a fixed message and an empty Text; onError
                    // below still receives the full errorResponse.
                    HandleUnauthorizedIfNeeded(request.SuppressBodyLogging
                        ? new ChannelResponse
                        {
                            StatusCode = errorResponse.StatusCode,
                            Error = "认证失败",
                            Text = string.Empty
                        }
                        : errorResponse);
                    using (RuntimeStallDiagnostics.Measure("Runtime.HttpErrorCallback", onError, request?.Path))
                    {
                        onError?.Invoke(errorResponse);
                    }
                }
                else
                {
                    string responseText = uwr.downloadHandler.text;
                    if (isShopCatalogRequest)
                    {
                        LogShopCatalogTiming(
                            "DownloadHandler.TextReady",
                            coroutineStartTimestamp,
                            request,
                            uwr.downloadedBytes,
                            responseText);
                    }
                    // The transport succeeded, so the response starts out as a success; it is
                    // downgraded only if the body carries a business code that is not successful.
                    ChannelResponse response = new ChannelResponse
                    {
                        StatusCode = uwr.responseCode,
                        Headers = uwr.GetResponseHeaders(),
                        Text = responseText,
                        IsSuccess = true,
                        Error = string.Empty
                    };
                    int businessCode;
                    // A body without a parseable integer "code" field leaves BusinessCode unset
                    // and is treated as a success, for example a plain-text 200 body.
                    bool hasBusinessCode = TryGetBusinessCode(responseText, out businessCode);
                    if (hasBusinessCode)
                    {
                        response.BusinessCode = businessCode;
                    }
                    Miss.LogUtilits.LogDiagnostic(BuildHttpDiagnosticLogMessage(request, response, elapsedMilliseconds));
                    if (hasBusinessCode && isShopCatalogRequest)
                    {
                        LogShopCatalogTiming(
                            $"BusinessCode.Parsed={businessCode}",
                            coroutineStartTimestamp,
                            request,
                            uwr.downloadedBytes,
                            responseText);
                    }
                    // For example, an HTTP 200 with {"code":1001} reaches onError with IsSuccess
                    // false whenever IsSuccessfulBusinessCode rejects 1001.
                    if (hasBusinessCode && !ChannelResponse.IsSuccessfulBusinessCode(businessCode))
                    {
                        response.IsSuccess = false;
                        response.Error = response.GetErrorMessage();
                        using (RuntimeStallDiagnostics.Measure("Runtime.HttpErrorCallback", onError, request?.Path))
                        {
                            onError?.Invoke(response);
                        }
                    }
                    else
                    {
                        if (isShopCatalogRequest)
                        {
                            LogShopCatalogTiming(
                                "onSuccess.Invoke",
                                coroutineStartTimestamp,
                                request,
                                uwr.downloadedBytes,
                                responseText);
                        }
                        using (RuntimeStallDiagnostics.Measure("Runtime.HttpSuccessCallback", onSuccess, request?.Path))
                        {
                            onSuccess?.Invoke(response);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds the UnityWebRequest but does not send it; SendCoroutine attaches the download handler
    /// and starts the transfer.
    /// </summary>
    private UnityWebRequest BuildRequest(ChannelRequest request)
    {
        string fullUrl = BuildFullUrl(request.Path);
        string method = ConvertMethod(request.Method);
        LogHttpRequest(fullUrl, request);

        UnityWebRequest uwr = new UnityWebRequest(fullUrl, method);
        // A null or empty body attaches no upload handler, so such requests go out without a body.
        if (!string.IsNullOrEmpty(request.Body))
        {
            byte[] bodyRaw = Encoding.UTF8.GetBytes(request.Body);
            uwr.uploadHandler = new UploadHandlerRaw(bodyRaw);
        }
        // Rounded up to whole seconds, so 2.1 becomes 3; Unity treats 0 as no timeout.
        uwr.timeout = Mathf.CeilToInt(request.TimeoutSeconds);

        if (!string.IsNullOrEmpty(request.ContentType))
        {
            uwr.SetRequestHeader("Content-Type", request.ContentType);
        }
        uwr.SetRequestHeader("X-Channel", AppChannelRuntime.Channel);

        // Extra headers are applied after Content-Type and X-Channel, and the Authorization header
        // is applied after the extra headers.
        if (request.ExtraHeaders != null)
        {
            foreach (KeyValuePair<string, string> kv in request.ExtraHeaders)
            {
                uwr.SetRequestHeader(kv.Key, kv.Value);
            }
        }
        // The bearer token is added only when the request asks for auth and a token exists; when a
        // provider is set, CanSendAuthenticatedRequest has already stopped auth requests that lack
        // a token.
        if (request.RequireAuth && mAuthProvider != null && mAuthProvider.HasAccessToken)
        {
            uwr.SetRequestHeader("Authorization", $"Bearer {mAuthProvider.AccessToken}");
        }

        return uwr;
    }

    private void LogHttpRequest(string fullUrl, ChannelRequest request)
    {
        BuildRequestBodyLogText(request);
    }

    /// <summary>
    /// The body text follows BuildRequestBodyLogText: hidden, masked JSON, or raw text.
    /// </summary>
    public static string BuildHttpRequestLogMessage(string fullUrl, ChannelRequest request)
    {
        string body = BuildRequestBodyLogText(request);
        return $"[HTTP] Request {fullUrl ?? string.Empty} Body: {body}";
    }

    public static string BuildHttpResponseLogMessage(long statusCode, string responseText)
    {
        return $"[HTTP] Response {statusCode}: {BuildResponseBodyLogText(responseText)}";
    }

    /// <summary>
    /// Masks the body the same way as the two-argument overload, but also honours
    /// SuppressBodyLogging and labels the line with the method and the path without its query.
    /// </summary>
    public static string BuildHttpResponseLogMessage(
        ChannelRequest request,
        long statusCode,
        string responseText,
        double? elapsedMilliseconds = null)
    {
        string body = request != null && request.SuppressBodyLogging
            ? "<hidden>"
            : BuildResponseBodyLogText(responseText);
        return $"[HTTP] Response | interface={BuildRequestInterfaceLabel(request)} | status={statusCode}{BuildElapsedLogText(elapsedMilliseconds)} | body={body}";
    }

    public static string BuildHttpDiagnosticLogMessage(
        ChannelRequest request,
        ChannelResponse response,
        double? elapsedMilliseconds = null)
    {
        // Shows code=none when the response has no BusinessCode, for example a transport error
        // with a non-JSON body; a null response shows status 0.
        return
            $"[HTTP] Result | method={(request != null ? request.Method.ToString() : "UNKNOWN")} | status={(response != null ? response.StatusCode : 0)} | code={response?.BusinessCode?.ToString() ?? "none"}{BuildElapsedLogText(elapsedMilliseconds)}";
    }

    public static string BuildHttpErrorLogMessage(
        ChannelRequest request,
        ChannelResponse response,
        double? elapsedMilliseconds = null)
    {
        // Error lines never include the response body or the error text; details is always written
        // as <hidden>.
        return
            $"[HTTP] Error | interface={BuildRequestInterfaceLabel(request)} | status={(response != null ? response.StatusCode : 0)}{BuildElapsedLogText(elapsedMilliseconds)} | details=<hidden>";
    }

    private static string BuildElapsedLogText(double? elapsedMilliseconds)
    {
        if (!elapsedMilliseconds.HasValue)
        {
            return string.Empty;
        }

        // Uses the invariant culture with three decimals, so 12.34567 gives " | elapsed=12.346ms"
        // whatever the device locale.
        return $" | elapsed={elapsedMilliseconds.Value.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)}ms";
    }

    private static string BuildRequestInterfaceLabel(ChannelRequest request)
    {
        if (request == null)
        {
            return "UNKNOWN";
        }

        string path = request.Path ?? string.Empty;
        // Cuts the query and fragment so labels stay stable; for example, Get with
        // "/shop/catalog?page=2" gives "GET /shop/catalog".
        int queryIndex = path.IndexOfAny(new[] { '?', '#' });
        if (queryIndex >= 0)
        {
            path = path.Substring(0, queryIndex);
        }

        return $"{request.Method.ToString().ToUpperInvariant()} {path}";
    }

    private static string BuildRequestBodyLogText(ChannelRequest request)
    {
        if (request != null && request.SuppressBodyLogging)
        {
            return "<hidden>";
        }

        // A missing or blank body logs as "{}" rather than as empty text.
        if (string.IsNullOrWhiteSpace(request?.Body))
        {
            return "{}";
        }

        try
        {
            JToken token = JToken.Parse(request.Body);
            MaskSensitiveFields(token);
            return token.ToString(Formatting.None);
        }
        catch (JsonException)
        {
            // A non-JSON body cannot be masked field by field, so on paths containing "/auth/" the
            // whole body is withheld; on other paths it is logged as is.
            return IsAuthPath(request?.Path) ? "<non-json auth body hidden>" : request.Body;
        }
    }

    private static string BuildResponseBodyLogText(string responseText)
    {
        if (string.IsNullOrWhiteSpace(responseText))
        {
            return string.Empty;
        }

        try
        {
            JToken token = JToken.Parse(responseText);
            MaskSensitiveFields(token);
            return token.ToString(Formatting.None);
        }
        catch (JsonException)
        {
            // A non-JSON response is returned without masking.
            return responseText;
        }
    }

    private static void MaskSensitiveFields(JToken token)
    {
        if (token == null)
        {
            return;
        }

        // A matching property has its whole value replaced without descending into it; for
        // example, {"user":{"token":"t"},"list":[{"password":"p"}]} becomes
        // {"user":{"token":"***"},"list":[{"password":"***"}]}.
        if (token is JObject obj)
        {
            foreach (JProperty property in obj.Properties())
            {
                if (SensitiveRequestBodyFields.Contains(property.Name))
                {
                    property.Value = "***";
                    continue;
                }

                MaskSensitiveFields(property.Value);
            }
            return;
        }

        if (token is JArray array)
        {
            for (int i = 0; i < array.Count; i++)
            {
                MaskSensitiveFields(array[i]);
            }
        }
    }

    private static bool IsAuthPath(string value)
    {
        // A plain substring test: "/v1/auth/login" matches, but a path ending in "/auth" with no
        // slash after it does not.
        return !string.IsNullOrEmpty(value)
            && value.IndexOf("/auth/", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static bool IsShopCatalogRequest(ChannelRequest request)
    {
        // A substring match, so any path containing "/shop/catalog" counts, including sub-paths
        // and paths with a query.
        return request != null
            && !string.IsNullOrEmpty(request.Path)
            && request.Path.IndexOf("/shop/catalog", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static void LogShopCatalogTiming(
        string step,
        long startTimestamp,
        ChannelRequest request,
        ulong downloadedBytes = 0,
        string responseText = null)
    {
        string interfaceLabel = request == null || string.IsNullOrEmpty(request.Path) ? "UNKNOWN" : request.Path;
        string bytesText = downloadedBytes > 0 ? $" | bytes={downloadedBytes}" : string.Empty;
        string textLengthText = responseText != null ? $" | textLength={responseText.Length}" : string.Empty;
    }

    private static long GetTimestamp()
    {
        return Stopwatch.GetTimestamp();
    }

    private static double GetElapsedMilliseconds(long startTimestamp)
    {
        // A start value of zero or less is treated as unknown and gives 0.
        if (startTimestamp <= 0)
        {
            return 0d;
        }

        // Converts Stopwatch ticks to milliseconds; for example, 25,000 ticks at a frequency of
        // 10,000,000 gives 2.5 ms.
        return (Stopwatch.GetTimestamp() - startTimestamp) * 1000d / Stopwatch.Frequency;
    }

    /// <summary>
    /// Decides before any network work whether the request may go out; it returns false only after
    /// reporting the reason through onError.
    /// </summary>
    private bool CanSendAuthenticatedRequest(ChannelRequest request, Action<ChannelResponse> onError)
    {
        if (request == null)
        {
            onError?.Invoke(new ChannelResponse
            {
                StatusCode = 0,
                Text = string.Empty,
                IsSuccess = false,
                Error = "请求不能为空"
            });
            return false;
        }

        // Requests without RequireAuth, and channels built without a provider, pass without a
        // token check.
        if (!request.RequireAuth || mAuthProvider == null)
        {
            return true;
        }

        if (mAuthProvider.HasAccessToken)
        {
            return true;
        }

        // A missing token is reported as a synthetic 401 so that the unauthorized callback runs
        // just as it does for a server 401; onError then receives the same object.
        ChannelResponse response = new ChannelResponse
        {
            StatusCode = 401,
            Text = string.Empty,
            IsSuccess = false,
            Error = "登录状态不存在，请重新登录。"
        };
        HandleUnauthorizedIfNeeded(response);
        onError?.Invoke(response);
        return false;
    }

    private ChannelResponse BuildErrorResponse(UnityWebRequest uwr)
    {
        // Text falls back to empty when there is no download handler, and Error is never null.
        ChannelResponse response = new ChannelResponse
        {
            StatusCode = uwr.responseCode,
            Headers = uwr.GetResponseHeaders(),
            Text = uwr.downloadHandler != null ? uwr.downloadHandler.text : string.Empty,
            IsSuccess = false,
            Error = uwr.error ?? string.Empty
        };

        int businessCode;
        // An error body may still carry a business code; for example, a 400 with {"code":2001}
        // sets BusinessCode to 2001.
        if (TryGetBusinessCode(response.Text, out businessCode))
        {
            response.BusinessCode = businessCode;
        }

        return response;
    }

    private void HandleUnauthorizedIfNeeded(ChannelResponse response)
    {
        // Only HTTP 401 triggers the callback; a business code alone never does.
        if (response == null || response.StatusCode != 401)
        {
            return;
        }

        mOnUnauthorized?.Invoke(response);
    }

    private bool TryGetBusinessCode(string text, out int code)
    {
        code = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        try
        {
            // JObject.Parse throws on a JSON array or on invalid JSON, and the catch turns that
            // into false.
            JObject json = JObject.Parse(text);
            JToken token = json["code"];
            if (token == null)
            {
                return false;
            }

            // The token's text is parsed, so {"code":"7"} gives 7, while {"code":1.5} and
            // {"code":true} fail.
            return int.TryParse(token.ToString(), out code);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private string BuildFullUrl(string path)
    {
        if (string.IsNullOrEmpty(mBaseUrl))
        {
            return path ?? string.Empty;
        }

        if (string.IsNullOrEmpty(path))
        {
            return mBaseUrl;
        }

        // Exactly one slash joins the two parts; for example, base "BASE/" is stored as "BASE",
        // and both "users" and "/users" give "BASE/users".
        string suffix = path.StartsWith("/") ? path : "/" + path;
        return mBaseUrl + suffix;
    }

    private string ConvertMethod(AIHttpMethod method)
    {
        switch (method)
        {
            case AIHttpMethod.Get:
                return "GET";
            case AIHttpMethod.Put:
                return "PUT";
            case AIHttpMethod.Delete:
                return "DELETE";
            case AIHttpMethod.Patch:
                return "PATCH";
            // Post and any value not listed above map to POST.
            default:
                return "POST";
        }
    }
}
