/*
 * Plain carriers passed to and from payment providers: the creation context going in, the begin
 * result coming out, and the callback that later settles an order.
 */
using System.Collections.Generic;

/// <summary>
/// 支付 Provider 接口需要的请求、回调和响应数据定义。
/// </summary>
public class PaymentCreateContext
{
    public string SkuId;
    public string Channel;
    public string Method;
    public string ClientRequestId;
    public int Quantity = 1;
    public Dictionary<string, string> Extra = new Dictionary<string, string>();
}

public class PaymentBeginResult
{
    public PaymentOrderDto Order;
    public string ActionType;
    public string ActionPayload;
}

public class PaymentProviderCallback
{
    public string Provider;
    public string AppId;
    public string OrderId;
    public bool Authorized;
}
