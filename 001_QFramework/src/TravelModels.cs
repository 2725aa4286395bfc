/*
 * Data shapes for the travel home response that TravelHomeApi deserializes: the top-level body,
 * the travel card, its cover asset and the exclusive radio. Fields with initializers keep them
 * when the JSON omits the property, and fields without one stay null. An explicit JSON null sets a
 * reference-type field to null either way.
 */
using System; using Newtonsoft.Json; using Newtonsoft.Json.Linq; 
/// <summary>
/// 旅行首页聚合响应Body
/// </summary>
[Serializable]
public sealed class TravelHomeResponseData
{
    [JsonProperty("serverTime")]
    public string ServerTime = string.Empty;

    [JsonProperty("heroTitleId")]
    public string HeroTitleId;

    [JsonProperty("heroTitle")]
    public string HeroTitle = string.Empty;

    [JsonProperty("countryNameId")]
    public string CountryNameId;

    /// <summary>
    /// Holds whatever object the JSON sends here, with no fixed schema. It is null when absent.
    /// </summary>
    [JsonProperty("textParams")]
    public JObject TextParams;

    [JsonProperty("countryName")]
    public string CountryName;

    /// <summary>
    /// Has no initializer, so a response without travelCard leaves it null.
    /// </summary>
    [JsonProperty("travelCard")]
    public TravelCardDto TravelCard;

    /// <summary>
    /// Defaults to an empty radio, so a missing property still gives a non-null object.
    /// </summary>
    [JsonProperty("exclusiveRadio")]
    public ExclusiveRadioDto ExclusiveRadio = new ExclusiveRadioDto();
}

/// <summary>
/// 旅行核心信息
/// </summary>
[Serializable]
public sealed class TravelCardDto
{
    [JsonProperty("cityNameId")]
    public string CityNameId;

    [JsonProperty("spotNameId")]
    public string SpotNameId;

    [JsonProperty("provinceNameId")]
    public string ProvinceNameId;

    [JsonProperty("statusTextId")]
    public string StatusTextId;

    [JsonProperty("historySpotTextId")]
    public string HistorySpotTextId;

    [JsonProperty("textParams")]
    public JObject TextParams;

    /// <summary>
    /// Nullable, so an absent or null isTraveling stays distinguishable from an explicit false.
    /// </summary>
    [JsonProperty("isTraveling")]
    public bool? IsTraveling;

    [JsonProperty("status")]
    public string Status;

    [JsonProperty("runId")]
    public string RunId;

    [JsonProperty("cityId")]
    public string CityId;

    [JsonProperty("cityName")]
    public string CityName;

    [JsonProperty("provinceName")]
    public string ProvinceName;

    [JsonProperty("spotId")]
    public string SpotId;

    [JsonProperty("spotName")]
    public string SpotName;

    /// <summary>
    /// A missing currentDay or totalDays reads as 0.
    /// </summary>
    [JsonProperty("currentDay")]
    public int CurrentDay;

    [JsonProperty("totalDays")]
    public int TotalDays;

    /// <summary>
    /// Null when cover is absent, since it has no initializer.
    /// </summary>
    [JsonProperty("cover")]
    public AssetResourceDto Cover;

    [JsonProperty("statusText")]
    public string StatusText = string.Empty;

    [JsonProperty("historySpotText")]
    public string HistorySpotText = string.Empty;
}

/// <summary>
/// 图片资产
/// </summary>
[Serializable]
public sealed class AssetResourceDto
{
    [JsonProperty("assetId")]
    public string AssetId = string.Empty;

    [JsonProperty("variant")]
    public string Variant = string.Empty;

    [JsonProperty("url")]
    public string Url = string.Empty;

    [JsonProperty("mimeType")]
    public string MimeType = string.Empty;

    [JsonProperty("version")]
    public int Version;

    [JsonProperty("width")]
    public int Width;

    [JsonProperty("height")]
    public int Height;
}

/// <summary>
/// 专属电台
/// </summary>
[Serializable]
public sealed class ExclusiveRadioDto
{
    [JsonProperty("radioNameId")]
    public string RadioNameId;

    [JsonProperty("radioId")]
    public string RadioId = string.Empty;

    [JsonProperty("radioName")]
    public string RadioName = string.Empty;

    /// <summary>
    /// "random" applies only when the JSON omits playMode.
    /// </summary>
    [JsonProperty("playMode")]
    public string PlayMode = "random";

    /// <summary>
    /// Starts as an empty list, so a body without resourceIds still gives a list to iterate.
    /// </summary>
    [JsonProperty("resourceIds")]
    public System.Collections.Generic.List<string> ResourceIds = new System.Collections.Generic.List<string>();
}
