/*
 * Placeholder provider that reports the same channel and methods as the official web provider but
 * completes no operation. Begin, query and cancel each call onError with a fixed message and never
 * call onSuccess, and HandleCallback ignores every callback.
 */
using System;

/// <summary>
/// 暂不支持的支付方式占位适配器。
/// </summary>
public class UnsupportedPaymentProvider : IPaymentProvider
{
    public string Channel => "official";

    public bool Supports(string method)
    {
        return string.Equals(method, "wechat_pay", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(method, "alipay", StringComparison.OrdinalIgnoreCase);
    }

    public void BeginPayment(PaymentCreateContext context, Action<PaymentBeginResult> onSuccess, Action<string> onError)
    {
        onError?.Invoke("当前版本暂不支持该支付方式");
    }

    public void HandleCallback(PaymentProviderCallback callback)
    {
    }

    public void QueryPayment(string orderId, Action<PaymentOrderDto> onSuccess, Action<string> onError)
    {
        onError?.Invoke("当前支付方式暂不支持订单查询");
    }

    public void CancelPayment(string orderId, Action onSuccess, Action<string> onError)
    {
        onError?.Invoke("当前支付方式暂不支持取消订单");
    }
}
