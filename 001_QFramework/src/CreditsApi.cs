/*
 * Sends authenticated credits requests and turns their responses into typed data or a
 * CreditsError. Send serializes the body to JSON and hides it from logging. It unwraps the
 * CreditsEnvelope on success and sends every failure through ParseError. A cancellation check is
 * run before any callback, so a request cancelled after sending ends quietly.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public sealed class CreditsApi
{
    private readonly IRequestChannel channel;
    private readonly float timeout;
    public CreditsApi(IRequestChannel channel, float timeout)
    {
        // The given channel is wrapped in LocalizationRequestChannel, so every request of this
        // class passes through that wrapper.
        this.channel = new LocalizationRequestChannel(channel);
        this.timeout = timeout;
    }

    public void Send<T>(AIRuntimeDriver runner, string path, AIHttpMethod method, object body,
        Func<bool> cancelled, Action<T> success, Action<CreditsError> failure) where T : class
    {
        channel.Send(runner, new ChannelRequest
        {
            Path = path, Method = method,
            Body = body == null ? null : JsonConvert.SerializeObject(body),
            RequireAuth = true, TimeoutSeconds = timeout,
            IsCancelled = cancelled, SuppressBodyLogging = true
        }, response =>
        {
            // After cancellation the response is dropped, and neither success nor failure runs.
            if (cancelled != null && cancelled()) { return; }
            CreditsEnvelope<T> envelope;
            // A body that is not valid JSON becomes INVALID_RESPONSE with a localized message,
            // which CreditsError.IsUncertain counts as an uncertain outcome.
            try { envelope = JsonConvert.DeserializeObject<CreditsEnvelope<T>>(response.Text); }
            catch (JsonException)
            {
                failure?.Invoke(new CreditsError
                {
                    errorCode = "INVALID_RESPONSE",
                    message = LanKit.GetLan("payment.invalidResponse", "接口数据格式不正确，请重试")
                });
                return;
            }
            // A parsed envelope still fails unless its code is 200 and data is present; ParseError
            // then builds the error from the raw response.
            if (envelope == null || envelope.code != 200 || envelope.data == null) { failure?.Invoke(ParseError(response)); return; }
            success?.Invoke(envelope.data);
        }, response =>
        {
            if (cancelled == null || !cancelled()) { failure?.Invoke(ParseError(response)); }
        });
    }

    public static CreditsError ParseError(ChannelResponse response)
    {
        // The HTTP status is the first code, or 0 when there is no response; a numeric code in the
        // JSON body replaces it, and detail fields come from its data object.
        var error = new CreditsError { code = (int)(response != null ? response.StatusCode : 0L), message = ChannelResponse.GetErrorMessage(response) };
        try
        {
            var root = JObject.Parse(response != null && response.Text != null ? response.Text : "{}");
            error.code = root.Value<int?>("code") ?? error.code;
            var data = root["data"] as JObject;
            error.errorCode = data?.Value<string>("errorCode");
            error.requestId = data?.Value<string>("requestId");
            error.activeOrderId = data?.Value<string>("activeOrderId");
            error.retryAfterSeconds = data?.Value<int?>("retryAfterSeconds");
        }
        catch (JsonException) { }
        int retryAfter;
        // The Retry-After header is only used when the body gave no retryAfterSeconds, and
        // negative values become 0.
        if (!error.retryAfterSeconds.HasValue && int.TryParse(response?.GetHeader("Retry-After"), out retryAfter))
        {
            error.retryAfterSeconds = Math.Max(0, retryAfter);
        }
        // Code 200 here means the call looked successful but gave no usable data, for example HTTP
        // 200 with no data, so it is marked INVALID_RESPONSE.
        if (error.code == 200) { error.errorCode = "INVALID_RESPONSE"; }
        return error;
    }
}
