/*
 * Creates, queries and cancels website payment orders for WeChat Pay and Alipay through
 * PaymentApi, and reports each result through the caller's success or error callback. BeginPayment
 * checks its inputs, then builds a PaymentCreateRequest whose extra map is a copy of the caller's
 * data; for Alipay it also adds a return address taken from the configured backend base URL. Every
 * backend reply passes through IsBusinessSuccess before success is reported, while transport
 * errors go straight to onError. Provider callbacks are ignored.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// 官网包支付适配器。
///
/// 负责创建支付订单并透传支付入口。
/// </summary>
public class OfficialWebPaymentProvider : IPaymentProvider
{
    /// <summary>
    /// May be null; each public operation checks it and reports an error instead of calling it.
    /// </summary>
    private readonly PaymentApi mPaymentApi;
    /// <summary>
    /// Read only for BackendBaseUrl; when it is null, no Alipay return address is added.
    /// </summary>
    private readonly AIBackendHttpConfig mConfig;

    public string Channel => "official";

    public OfficialWebPaymentProvider(PaymentApi paymentApi, AIBackendHttpConfig config)
    {
        mPaymentApi = paymentApi;
        mConfig = config;
    }

    /// <summary>
    /// The match ignores case, so "AliPay" is accepted; any other value, null included, returns
    /// false.
    /// </summary>
    public bool Supports(string method)
    {
        return string.Equals(method, "wechat_pay", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(method, "alipay", StringComparison.OrdinalIgnoreCase);
    }

    public void BeginPayment(PaymentCreateContext context, Action<PaymentBeginResult> onSuccess, Action<string> onError)
    {
        // This check comes before Supports because the support check reads context.Method.
        if (context == null)
        {
            onError?.Invoke("官网支付上下文不能为空");
            return;
        }

        if (mPaymentApi == null)
        {
            onError?.Invoke("官网支付 API 未初始化");
            return;
        }

        if (!Supports(context.Method))
        {
            onError?.Invoke($"官网包不支持当前支付方式: {context.Method}");
            return;
        }

        var request = new PaymentCreateRequest
        {
            skuId = context.SkuId,
            quantity = context.Quantity,
            channel = Channel,
            method = context.Method,
            clientRequestId = context.ClientRequestId,
            extra = BuildPaymentExtra(context)
        };

        mPaymentApi.CreatePayment(AIRuntimeDriver.Instance, request, response =>
        {
            // A null response is checked as code -1, and the error text falls back to a fixed
            // message when the reply carries none.
            if (!IsBusinessSuccess(response?.code ?? -1, response?.message, out var error))
            {
                onError?.Invoke(error);
                return;
            }

            // A success code is not enough, because ActionType and ActionPayload are read from
            // data, so an empty body is reported as an error.
            if (response.data == null)
            {
                onError?.Invoke("创建官网支付订单成功，但订单数据为空");
                return;
            }

            onSuccess?.Invoke(new PaymentBeginResult
            {
                Order = response.data,
                ActionType = response.data.actionType,
                ActionPayload = response.data.actionPayload
            });
        }, onError);
    }

    public void HandleCallback(PaymentProviderCallback callback)
    {
        // 官网支付当前不接收适配器回调。
    }

    public void QueryPayment(string orderId, Action<PaymentOrderDto> onSuccess, Action<string> onError)
    {
        if (mPaymentApi == null)
        {
            onError?.Invoke("官网支付 API 未初始化");
            return;
        }

        mPaymentApi.QueryOrder(AIRuntimeDriver.Instance, orderId, response =>
        {
            if (!IsBusinessSuccess(response?.code ?? -1, response?.message, out var error))
            {
                onError?.Invoke(error);
                return;
            }

            // response.data is passed on as is, with no null check.
            onSuccess?.Invoke(response.data);
        }, onError);
    }

    public void CancelPayment(string orderId, Action onSuccess, Action<string> onError)
    {
        if (mPaymentApi == null)
        {
            onError?.Invoke("官网支付 API 未初始化");
            return;
        }

        mPaymentApi.CancelPayment(AIRuntimeDriver.Instance, new PaymentCancelRequest
        {
            orderId = orderId
        }, response =>
        {
            if (!IsBusinessSuccess(response?.code ?? -1, response?.message, out var error))
            {
                onError?.Invoke(error);
                return;
            }

            onSuccess?.Invoke();
        }, onError);
    }

    private static bool IsBusinessSuccess(int code, string message, out string error)
    {
        if (ChannelResponse.IsSuccessfulBusinessCode(code))
        {
            error = string.Empty;
            return true;
        }

        // Blank or whitespace messages are replaced by the generic failure text, so onError never
        // receives an empty string here.
        error = string.IsNullOrWhiteSpace(message) ? "支付接口返回失败" : message;
        return false;
    }

    private Dictionary<string, string> BuildPaymentExtra(PaymentCreateContext context)
    {
        // The caller's map is copied, so adding returnUrl never changes context.Extra.
        var extra = context.Extra != null
            ? new Dictionary<string, string>(context.Extra)
            : new Dictionary<string, string>();

        // A returnUrl the caller already supplied is kept; without a usable base URL, no key is
        // added.
        if (string.Equals(context.Method, "alipay", StringComparison.OrdinalIgnoreCase) &&
            !extra.ContainsKey("returnUrl"))
        {
            var returnUrl = BuildAlipayReturnUrl();
            if (!string.IsNullOrWhiteSpace(returnUrl))
            {
                extra["returnUrl"] = returnUrl;
            }
        }

        return extra;
    }

    private string BuildAlipayReturnUrl()
    {
        var backendBaseUrl = mConfig != null ? mConfig.BackendBaseUrl : string.Empty;
        if (string.IsNullOrWhiteSpace(backendBaseUrl))
        {
            return string.Empty;
        }

        // Trailing slashes are trimmed first, so a base of "X/" or "X//" both give
        // "X/payment/return/alipay".
        return backendBaseUrl.TrimEnd('/') + "/payment/return/alipay";
    }
}
