/*
 * Defines the request and response shapes passed through request channels. ChannelResponse turns a
 * failed reply into one display message. It prefers a JSON "message" from the body, then the
 * default texts for the business code or the HTTP status code.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityWebSocket;

/// <summary>
/// The defaults describe an authenticated JSON POST with a 15-second timeout; callers set only the
/// fields that differ.
/// </summary>
public class ChannelRequest
{
    public string Path;
    public AIHttpMethod Method = AIHttpMethod.Post;
    public string Body;
    public string ContentType = "application/json";
    public Func<string, string> BuildAuthenticatedBody;
    public bool RetryAfterRefresh;
    public float TimeoutSeconds = 15f;
    public bool RequireAuth = true;
    /// <summary>诊断日志只抑制请求正文；包含账号物料时禁止把整个业务对象作为回退内容打印。</summary>
    public bool SuppressBodyLogging;
    public Func<bool> IsCancelled;
    public Dictionary<string, string> ExtraHeaders;
}

public class ChannelResponse
{
    public long StatusCode;
    public Dictionary<string, string> Headers;
    public string Text;
    public bool IsSuccess;
    public int? BusinessCode;
    public string Error;

    /// <summary>
    /// Linear, case-insensitive scan where the first matching key wins. Null means there are no
    /// headers or no match.
    /// </summary>
    public string GetHeader(string name)
    {
        if (Headers != null)
        {
            foreach (var entry in Headers)
            {
                if (string.Equals(entry.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    return entry.Value;
                }
            }
        }

        return null;
    }

    public static bool IsSuccessfulBusinessCode(int code)
    {
        return BackendResponseCode.IsSuccess(code);
    }

    public static string GetErrorMessage(ChannelResponse response)
    {
        // The static form lets callbacks pass a possibly null response without checking it first.
        if (response == null) return "HTTP 请求失败";
        return response.GetErrorMessage();
    }

    public string GetErrorMessage()
    {
        // A non-blank body decides the message by itself, so Error and StatusCode are never
        // consulted when the server sent text without a JSON message.
        if (!string.IsNullOrWhiteSpace(Text))
        {
            var message = TryGetJsonMessage(Text);
            if (!string.IsNullOrWhiteSpace(message)) return message;
            if (BusinessCode.HasValue)
            {
                var code = BackendResponseCode.GetDefaultMessage(BusinessCode.Value);
                if (!string.IsNullOrWhiteSpace(code)) return code;
            }
            return "服务器响应异常，请稍后重试";
        }

        if (!string.IsNullOrWhiteSpace(Error)) return Error;
        if (StatusCode > 0)
        {
            var statusMessage = BackendResponseCode.GetDefaultMessage((int)StatusCode);
            if (!string.IsNullOrWhiteSpace(statusMessage)) return statusMessage;
            // StatusCode 404 gives the 404 default text, while 502 has no default and yields "HTTP
            // 502".
            return $"HTTP {StatusCode}";
        }

        return "HTTP 请求失败";
    }

    private static string TryGetJsonMessage(string text)
    {
        try
        {
            // JObject.Parse throws for non-object text such as an array or plain HTML, and the
            // catch turns that into an empty string. A missing message key gives null.
            var json = JObject.Parse(text);
            return json.Value<string>("message");
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }
}
