/*
 * Plain serializable classes for the payment HTTP protocol. They cover the request bodies, the
 * response envelopes with code, message and data, and the order, method and grant records those
 * envelopes carry. Newtonsoft maps the JSON keys to the public field names.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>
/// 客户端支付协议 DTO 定义。
/// </summary>
[Serializable]
public class PaymentMethodDto
{
    public string channel;
    public string method;
    public string displayName;
    /// <summary>
    /// When the JSON has no enabled key, the method keeps the default value true.
    /// </summary>
    public bool enabled = true;
    public string actionType;
    public Dictionary<string, string> metadata;
}

[Serializable]
public class PaymentOrderDto
{
    public string orderId;
    public string skuId;
    public int quantity;
    public string channel;
    public string method;
    public string status;
    public string currency;
    public long priceAmount;
    public long totalAmount;
    public string actionType;
    public string actionPayload;
    public string message;
    public string createdAt;
    public string updatedAt;
    public string expiresAt;
    /// <summary>
    /// Null when the JSON has no grants key.
    /// </summary>
    public PaymentOrderGrantDto[] grants;
    public Dictionary<string, string> providerPayload;
    public Dictionary<string, string> metadata;
}

[Serializable]
public class PaymentOrderGrantDto
{
    public string rewardType;
    public string refId;
    public long amount;
    public long bonusAmount;
    public long totalAmount;
}

[Serializable]
public class PaymentMethodsResponse
{
    /// <summary>
    /// Code and message reach callers as-is; PaymentApi does not interpret them.
    /// </summary>
    public int code;
    public string message;
    public PaymentMethodsData data;
}

[Serializable]
public class PaymentMethodsData
{
    public string channel;
    public PaymentMethodDto[] methods;
}

[Serializable]
public class PaymentCreateRequest
{
    /// <summary>
    /// These explicit names equal the field names, so the JSON keys stay fixed even if a field is
    /// renamed.
    /// </summary>
    [JsonProperty("skuId")]
    public string skuId;
    /// <summary>
    /// Defaults to one when the caller does not set it.
    /// </summary>
    public int quantity = 1;
    public string channel;
    public string method;
    [JsonProperty("clientRequestId")]
    public string clientRequestId;
    public Dictionary<string, string> extra;
}

[Serializable]
public class PaymentCreateResponse
{
    public int code;
    public string message;
    public PaymentOrderDto data;
}

[Serializable]
public class PaymentAuthorizeRequest
{
    public string orderId;
    public bool authorized;
    public Dictionary<string, string> providerPayload;
}

[Serializable]
public class PaymentOrderResponse
{
    public int code;
    public string message;
    public PaymentOrderDto data;
}

[Serializable]
public class PaymentCancelRequest
{
    public string orderId;
}

[Serializable]
public class PaymentPendingResponse
{
    public int code;
    public string message;
    public PaymentPendingData data;
}

[Serializable]
public class PaymentPendingData
{
    /// <summary>
    /// The pending response wraps its orders in data.orders, matching the envelope shape of the
    /// other responses.
    /// </summary>
    public PaymentOrderDto[] orders;
}
