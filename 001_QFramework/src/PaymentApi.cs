/*
 * Wraps the payment HTTP endpoints. Each public method first checks that its path is configured;
 * if not, it reports an error through onError and sends nothing. Otherwise it hands off to
 * SendJson, which serializes any body, sends an authenticated request through the channel with the
 * configured timeout, and deserializes the response text into the requested type. Results and
 * failures come back only through the two callbacks.
 */
using System;
using Newtonsoft.Json;

/// <summary>
/// 支付 HTTP 接口入口。
/// </summary>
public class PaymentApi
{
    private readonly IRequestChannel mChannel;
    private readonly AIBackendHttpConfig mConfig;

    public PaymentApi(IRequestChannel channel, AIBackendHttpConfig config)
    {
        mChannel = channel;
        mConfig = config;
    }

    public void GetMethods(AIRuntimeDriver runner, string channel, Action<PaymentMethodsResponse> onSuccess, Action<string> onError)
    {
        if (string.IsNullOrWhiteSpace(mConfig.PaymentMethodsApiPath))
        {
            onError?.Invoke("支付方式接口路径未配置");
            return;
        }

        var path = mConfig.PaymentMethodsApiPath;
        // GET requests pass a null body, so no JSON is sent.
        SendJson(runner, path, AIHttpMethod.Get, null, onSuccess, onError);
    }

    public void CreatePayment(AIRuntimeDriver runner, PaymentCreateRequest request, Action<PaymentCreateResponse> onSuccess, Action<string> onError)
    {
        if (string.IsNullOrWhiteSpace(mConfig.PaymentCreateApiPath))
        {
            onError?.Invoke("创建支付订单接口路径未配置");
            return;
        }

        SendJson(runner, mConfig.PaymentCreateApiPath, AIHttpMethod.Post, request, onSuccess, onError);
    }

    public void AuthorizePayment(AIRuntimeDriver runner, PaymentAuthorizeRequest request, Action<PaymentOrderResponse> onSuccess, Action<string> onError)
    {
        if (string.IsNullOrWhiteSpace(mConfig.PaymentAuthorizeApiPath))
        {
            onError?.Invoke("支付授权接口路径未配置");
            return;
        }

        SendJson(runner, mConfig.PaymentAuthorizeApiPath, AIHttpMethod.Post, request, onSuccess, onError);
    }

    public void CancelPayment(AIRuntimeDriver runner, PaymentCancelRequest request, Action<PaymentOrderResponse> onSuccess, Action<string> onError)
    {
        if (string.IsNullOrWhiteSpace(mConfig.PaymentCancelApiPath))
        {
            onError?.Invoke("取消支付订单接口路径未配置");
            return;
        }

        SendJson(runner, mConfig.PaymentCancelApiPath, AIHttpMethod.Post, request, onSuccess, onError);
    }

    public void QueryOrder(AIRuntimeDriver runner, string orderId, Action<PaymentOrderResponse> onSuccess, Action<string> onError)
    {
        // The id is checked before the path, so a blank id fails even when the path is also
        // missing.
        if (string.IsNullOrWhiteSpace(orderId))
        {
            onError?.Invoke("订单 ID 不能为空");
            return;
        }

        if (string.IsNullOrWhiteSpace(mConfig.PaymentOrderApiPath))
        {
            onError?.Invoke("支付订单查询接口路径未配置");
            return;
        }

        // The {orderId} placeholder is replaced with the escaped id, so "a b" becomes a%20b. A
        // path without the placeholder is sent unchanged.
        var path = mConfig.PaymentOrderApiPath.Replace("{orderId}", Uri.EscapeDataString(orderId));
        SendJson(runner, path, AIHttpMethod.Get, null, onSuccess, onError);
    }

    public void GetPendingOrders(AIRuntimeDriver runner, Action<PaymentPendingResponse> onSuccess, Action<string> onError)
    {
        if (string.IsNullOrWhiteSpace(mConfig.PaymentPendingApiPath))
        {
            onError?.Invoke("未完成支付订单接口路径未配置");
            return;
        }

        SendJson(runner, mConfig.PaymentPendingApiPath, AIHttpMethod.Get, null, onSuccess, onError);
    }

    private void SendJson<T>(AIRuntimeDriver runner, string path, AIHttpMethod method, object body, Action<T> onSuccess, Action<string> onError)
    {
        // Newtonsoft uses each DTO field's name, or its JsonProperty name, as the JSON key.
        var json = body == null ? null : JsonConvert.SerializeObject(body);
        mChannel.Send(runner,
            new ChannelRequest
            {
                Path = path,
                Method = method,
                Body = json,
                TimeoutSeconds = mConfig.RequestTimeoutSeconds,
                RequireAuth = true
            },
            response =>
            {
                // onSuccess runs inside the try, so an exception thrown by the caller's handler is
                // also reported through onError as a deserialization failure. The parsed object is
                // passed on whatever its code field says, so callers must inspect that field
                // themselves.
                try
                {
                    var parsed = JsonConvert.DeserializeObject<T>(response.Text);
                    onSuccess?.Invoke(parsed);
                }
                catch (Exception ex)
                {
                    onError?.Invoke("支付接口响应反序列化失败: " + ex.Message);
                }
            },
            errorResponse => { onError?.Invoke(ChannelResponse.GetErrorMessage(errorResponse)); });
    }
}
