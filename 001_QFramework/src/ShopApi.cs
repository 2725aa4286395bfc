/*
 * Wraps two authenticated backend calls, fetching the shop catalog and buying goods, over an
 * injected IRequestChannel, with paths and timeout read from AIBackendHttpConfig. Each method
 * first checks its configured path and inputs, and reports a problem through onError without
 * sending anything. Otherwise it sends the request. The success callback rejects empty text,
 * deserializes the JSON with Newtonsoft.Json and passes the object to onSuccess. Channel failures
 * are turned into a message by ChannelResponse.GetErrorMessage. The remaining classes are
 * serializable payload shapes, and their JsonProperty attributes pin the wire names.
 */
using System;
using Newtonsoft.Json;

public class ShopApi
{
    private const string CatalogTimingTag = "[ShopApi][CatalogTiming]";
    /// <summary>
    /// Transport for every request; results come back only through the callbacks handed to Send,
    /// never as return values.
    /// </summary>
    private readonly IRequestChannel mChannel;
    private readonly AIBackendHttpConfig mConfig;

    public ShopApi(IRequestChannel channel, AIBackendHttpConfig config)
    {
        mChannel = channel;
        mConfig = config;
    }

    public void GetCatalog(
        AIRuntimeDriver runner,
        Action<ShopCatalogResponse> onSuccess,
        Action<string> onError)
    {
        // Captured once, so every timing step, including those inside callbacks that run later,
        // measures elapsed time from the same call start.
        long startTimestamp = GetTimestamp();
        LogCatalogTiming("GetCatalog.Start", startTimestamp);
        // A blank path stops before any request is built, and onError runs synchronously inside
        // GetCatalog, so callers must cope with an error reported before the call returns.
        if (string.IsNullOrWhiteSpace(mConfig.ShopCatalogApiPath))
        {
            LogCatalogTiming("ConfigPath.Missing", startTimestamp);
            onError?.Invoke("商店目录接口路径未配置");
            return;
        }

        LogCatalogTiming("Channel.Send", startTimestamp);
        // GET with no body; RequireAuth asks the channel to treat this as an authenticated
        // request.
        mChannel.Send(runner, new ChannelRequest
        {
            Path = mConfig.ShopCatalogApiPath,
            Method = AIHttpMethod.Get,
            TimeoutSeconds = mConfig.RequestTimeoutSeconds,
            RequireAuth = true
        }, response =>
        {
            // A null response is folded into null text, so it reaches the same empty-response
            // error instead of throwing.
            string responseText = response != null ? response.Text : null;
            LogCatalogTiming("Channel.Success", startTimestamp, responseText);
            if (string.IsNullOrWhiteSpace(responseText))
            {
                // Empty text reuses the Deserialize.Failed step name, so timing output does not
                // separate empty responses from parse exceptions.
                LogCatalogTiming("Deserialize.Failed", startTimestamp);
                onError?.Invoke("商店目录响应为空");
                return;
            }

            ShopCatalogResponse parsedResponse;
            try
            {
                long deserializeStartTimestamp = GetTimestamp();
                // The JSON literal null deserializes to null without throwing, so onSuccess can
                // receive null; the business code inside the envelope is not checked here.
                parsedResponse = JsonConvert.DeserializeObject<ShopCatalogResponse>(responseText);
                // Passing the deserialize start adds a phase duration for parsing alone, alongside
                // the total measured from startTimestamp.
                LogCatalogTiming("Deserialize.Success", startTimestamp, phaseStartTimestamp: deserializeStartTimestamp);
            }
            catch (Exception exception)
            {
                LogCatalogTiming("Deserialize.Failed", startTimestamp);
                onError?.Invoke($"商店目录响应反序列化失败: {exception.Message}");
                return;
            }

            // Called outside the try, so an exception thrown by the caller's handler is not
            // reported as a deserialization failure.
            onSuccess?.Invoke(parsedResponse);
            LogCatalogTiming("OnSuccess.Done", startTimestamp);
        }, errorResponse =>
        {
            // Only the length of any error text is passed for timing; choosing the message is left
            // to ChannelResponse.GetErrorMessage.
            LogCatalogTiming("Channel.Error", startTimestamp, errorResponse != null ? errorResponse.Text : null);
            onError?.Invoke(ChannelResponse.GetErrorMessage(errorResponse));
        });
    }

    public void PurchaseGoods(
        AIRuntimeDriver runner,
        ShopPurchaseRequest request,
        Action<ShopPurchaseResponse> onSuccess,
        Action<string> onError)
    {
        // Checks run in order: path, then request and goodsId, then quantity. The first failure is
        // reported synchronously and nothing is sent.
        if (string.IsNullOrWhiteSpace(mConfig.ShopPurchaseApiPath))
        {
            onError?.Invoke("商店商品购买接口路径未配置");
            return;
        }
        if (request == null || string.IsNullOrWhiteSpace(request.goodsId))
        {
            onError?.Invoke("购买商品 goodsId 不能为空");
            return;
        }
        // Zero or negative counts are rejected before sending, e.g. quantity 0 gives the quantity
        // error.
        if (request.quantity <= 0)
        {
            onError?.Invoke("购买商品 quantity 必须大于 0");
            return;
        }

        // The whole request object becomes the POST body. Newtonsoft includes null fields by
        // default, so an unset expectedCatalogVersion or requestId is sent as null.
        mChannel.Send(runner, new ChannelRequest
        {
            Path = mConfig.ShopPurchaseApiPath,
            Method = AIHttpMethod.Post,
            Body = JsonConvert.SerializeObject(request),
            TimeoutSeconds = mConfig.RequestTimeoutSeconds,
            RequireAuth = true
        }, response =>
        {
            // Same empty-text and parse handling as the catalog call, without timing steps.
            string responseText = response != null ? response.Text : null;
            if (string.IsNullOrWhiteSpace(responseText))
            {
                onError?.Invoke("商店商品购买响应为空");
                return;
            }

            ShopPurchaseResponse parsedResponse;
            try
            {
                parsedResponse = JsonConvert.DeserializeObject<ShopPurchaseResponse>(responseText);
            }
            catch (Exception exception)
            {
                onError?.Invoke($"商店商品购买响应反序列化失败: {exception.Message}");
                return;
            }

            onSuccess?.Invoke(parsedResponse);
        }, errorResponse =>
        {
            onError?.Invoke(ChannelResponse.GetErrorMessage(errorResponse));
        });
    }

    /// <summary>
    /// Builds optional suffixes: the text length when responseText is non-null, and a phase
    /// duration in milliseconds with three decimals when phaseStartTimestamp is positive. The
    /// default of 0 means no phase.
    /// </summary>
    private static void LogCatalogTiming(
        string step,
        long startTimestamp,
        string responseText = null,
        long phaseStartTimestamp = 0)
    {
        string detailText = responseText != null ? $" | textLength={responseText.Length}" : string.Empty;
        string phaseText = phaseStartTimestamp > 0
            ? $" | phase={GetElapsedMilliseconds(phaseStartTimestamp):F3}ms"
            : string.Empty;
    }

    private static long GetTimestamp()
    {
        return System.Diagnostics.Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// Converts Stopwatch ticks to milliseconds as ticks × 1000 / Frequency; e.g. 5,000,000 ticks
    /// at a frequency of 10,000,000 gives 500 ms. A non-positive start counts as unset and yields
    /// 0.
    /// </summary>
    private static double GetElapsedMilliseconds(long startTimestamp)
    {
        if (startTimestamp <= 0)
            return 0d;

        return (System.Diagnostics.Stopwatch.GetTimestamp() - startTimestamp) * 1000d / System.Diagnostics.Stopwatch.Frequency;
    }
}

/// <summary>
/// Response envelope; code and message are left uninterpreted here, and ShopSystem judges success
/// from code.
/// </summary>
[System.Serializable]
public class ShopCatalogResponse
{
    public int code;
    public string message;
    public ShopCatalogData data;
}

[System.Serializable]
public class ShopPurchaseRequest
{
    /// <summary>
    /// Sent as the purchase body; goodsId and quantity are validated by both ShopSystem and ShopApi
    /// before sending.
    /// </summary>
    [JsonProperty("goodsId")]
    public string goodsId;
    [JsonProperty("expectedCatalogVersion")]
    public string expectedCatalogVersion;
    /// <summary>
    /// Defaults to 1, so a request that never sets quantity still passes the positive-quantity
    /// checks.
    /// </summary>
    public int quantity = 1;
    [JsonProperty("requestId")]
    public string requestId;
}

[System.Serializable]
public class ShopPurchaseResponse
{
    public int code;
    public string message;
    public ShopPurchaseData data;
}

[System.Serializable]
public class ShopPurchaseData
{
    /// <summary>
    /// Carried alongside code; ShopSystem judges success from code and non-null data, not from this
    /// flag.
    /// </summary>
    public bool success;
    [JsonProperty("orderId")]
    public string orderId;
    [JsonProperty("goodsId")]
    public string goodsId;
    public int quantity;
    [JsonProperty("remainingCurrencyType")]
    public string remainingCurrencyType;
    [JsonProperty("remainingCurrencyAmount")]
    public int remainingCurrencyAmount;
    public ShopCatalogGrantDto[] granted;
    [JsonProperty("skillGrantResult")]
    public SkillGrantResultDto skillGrantResult;
}

[System.Serializable]
public class ShopCatalogData
{
    [JsonProperty("shopId")]
    public string shopId;
    /// <summary>
    /// ShopSystem stores this after a successful fetch and sends it back as expectedCatalogVersion
    /// on purchases.
    /// </summary>
    [JsonProperty("catalogVersion")]
    public string catalogVersion;
    [JsonProperty("refreshAt")]
    public string refreshAt;
    public ShopCurrencyAmountDto[] balances;
    public ShopCatalogGoodsDto[] goods;
}

[System.Serializable]
public class ShopCurrencyAmountDto
{
    [JsonProperty("currencyType")]
    public string currencyType;
    public int amount;
}

[System.Serializable]
public class ShopCatalogGoodsDto
{
    [JsonProperty("goodsId")]
    public string goodsId;
    [JsonProperty("goodsType")]
    public string goodsType;
    [JsonProperty("displayName")]
    public string displayName;
    public string description;
    public string rarity;
    public ShopCurrencyAmountDto[] prices;
    public ShopCatalogGrantDto[] grants;
    [JsonProperty("purchaseLimitScope")]
    public string purchaseLimitScope;
    [JsonProperty("purchaseLimitCount")]
    public int purchaseLimitCount;
    [JsonProperty("remainingPurchaseCount")]
    public int remainingPurchaseCount;
    [JsonProperty("iconUrl")]
    public string iconUrl;
    [JsonProperty("icon")]
    public RemoteImageAsset icon;
    [JsonProperty("bannerUrl")]
    public string bannerUrl;
    [JsonProperty("banner")]
    public RemoteImageAsset banner;
    [JsonProperty("images")]
    public System.Collections.Generic.Dictionary<string, RemoteImageAsset> images;
    public string[] tags;
    [JsonProperty("availableFrom")]
    public string availableFrom;
    [JsonProperty("availableTo")]
    public string availableTo;
    /// <summary>
    /// Six fields bind camelCase and snake_case spellings of three expiry names, so whichever
    /// spelling the server uses lands in its own field. Nothing here merges them.
    /// </summary>
    [JsonProperty("expiresAt")]
    public string expiresAt;
    [JsonProperty("expires_at")]
    public string expiresAtSnake;
    [JsonProperty("expireAt")]
    public string expireAt;
    [JsonProperty("expire_at")]
    public string expireAtSnake;
    [JsonProperty("validUntil")]
    public string validUntil;
    [JsonProperty("valid_until")]
    public string validUntilSnake;
    public System.Collections.Generic.Dictionary<string, string> metadata;
}

[System.Serializable]
public class ShopCatalogGrantDto
{
    [JsonProperty("rewardType")]
    public string rewardType;
    [JsonProperty("refId")]
    public string refId;
    public int amount;
    public string title;
    public string source;
    public System.Collections.Generic.Dictionary<string, string> metadata;
}
