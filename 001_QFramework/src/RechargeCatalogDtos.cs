/*
 * Shapes the recharge catalog reply that is read through Newtonsoft.Json. A response with a code
 * and message wraps catalog data holding a version, a refresh marker and SKUs. Each SKU carries a
 * price, a benefit type, grants and free-form metadata. RechargeSystem checks the code before
 * handing the data to RechargeModel.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>
/// 充值 API 响应数据结构
/// </summary>
[Serializable]
public class RechargeCatalogResponse
{
    public int code;
    public string message;
    /// <summary>
    /// May be null. RechargeModel.ApplyCatalog then leaves the SKU list empty but still marks the
    /// catalog loaded.
    /// </summary>
    public RechargeCatalogData data;
}

[Serializable]
public class RechargeCatalogData
{
    [JsonProperty("catalogVersion")]
    public string catalogVersion;
    [JsonProperty("refreshAt")]
    public string refreshAt;
    public RechargeSkuDto[] skus;
}

[Serializable]
public class RechargeSkuDto
{
    [JsonProperty("skuId")]
    public string skuId;
    public string displayName;
    public string description;
    public string iconKey;
    [JsonProperty("image")]
    public RemoteImageAsset image;
    public string currency;
    public long priceAmount;
    [JsonProperty("benefitType")]
    public string benefitType;
    public RechargeGrantDto[] grants;
    public Dictionary<string, string> metadata;
}

[Serializable]
public class RechargeGrantDto
{
    public string rewardType;
    public string refId;
    public long amount;
    public long bonusAmount;
    public long totalAmount;
    public string title;
}
