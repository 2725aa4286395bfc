/*
 * Newtonsoft.Json DTOs for the travel archive and travel tips responses and their pin results. An
 * archive holds a country tree with nested cities plus a flat list of spot items. A tips response
 * reuses that country tree, with city items that list spot IDs. Members marked Required.Always
 * make deserialization throw when the key is missing or null. Required.AllowNull members must be
 * present but may be null, and unmarked members are optional.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

[Serializable]
public sealed class TravelArchiveDto
{
    /// <summary>
    /// Both lists are required, so a response that lacks either one fails to deserialize instead of
    /// yielding a null list. An empty list is still accepted.
    /// </summary>
    [JsonProperty("countries", Required = Required.Always)] public List<TravelArchiveCountryDto> Countries;
    [JsonProperty("items", Required = Required.Always)] public List<TravelArchiveSpotDto> Items;
}

[Serializable]
public sealed class TravelArchiveCountryDto
{
    /// <summary>
    /// The NameId members are optional and may be null, while the matching display names are
    /// required.
    /// </summary>
    [JsonProperty("countryNameId")] public string CountryNameId;
    [JsonProperty("countryId", Required = Required.Always)] public string CountryId;
    [JsonProperty("countryName", Required = Required.Always)] public string CountryName;
    [JsonProperty("cities", Required = Required.Always)] public List<TravelArchiveCityDto> Cities;
}

[Serializable]
public sealed class TravelArchiveCityDto
{
    [JsonProperty("cityNameId")] public string CityNameId;
    [JsonProperty("provinceNameId")] public string ProvinceNameId;
    [JsonProperty("cityId", Required = Required.Always)] public string CityId;
    [JsonProperty("cityName", Required = Required.Always)] public string CityName;
    [JsonProperty("provinceName")] public string ProvinceName;
}

[Serializable]
public sealed class TravelArchiveSpotDto
{
    [JsonProperty("spotNameId")] public string SpotNameId;
    [JsonProperty("cityNameId")] public string CityNameId;
    [JsonProperty("provinceNameId")] public string ProvinceNameId;
    [JsonProperty("countryNameId")] public string CountryNameId;
    [JsonProperty("titleId")] public string TitleId;
    [JsonProperty("feelingId")] public string FeelingId;
    [JsonProperty("detailDescriptionId")] public string DetailDescriptionId;
    /// <summary>
    /// Nullable, so an absent value stays distinct from false. Unlike TravelTipsCityDto.IsUnlocked,
    /// this key is optional.
    /// </summary>
    [JsonProperty("isUnlocked")] public bool? IsUnlocked;
    [JsonProperty("spotId", Required = Required.Always)] public string SpotId;
    [JsonProperty("spotName", Required = Required.Always)] public string SpotName;
    [JsonProperty("cityId", Required = Required.Always)] public string CityId;
    [JsonProperty("cityName", Required = Required.Always)] public string CityName;
    [JsonProperty("provinceName")] public string ProvinceName;
    [JsonProperty("countryId", Required = Required.Always)] public string CountryId;
    [JsonProperty("countryName", Required = Required.Always)] public string CountryName;
    /// <summary>
    /// The image key must be present, but a null value is allowed. DetailImages may be absent
    /// altogether.
    /// </summary>
    [JsonProperty("image", Required = Required.AllowNull)] public RemoteImageAsset Image;
    [JsonProperty("title", Required = Required.Always)] public string Title;
    [JsonProperty("feeling", Required = Required.Always)] public string Feeling;
    [JsonProperty("detailDescription")] public string DetailDescription;
    [JsonProperty("detailImages")] public List<RemoteImageAsset> DetailImages;
    /// <summary>
    /// Deserialization does no range check on these ints. TravelTipsApi checks the tips city months
    /// for the 1 to 12 range and for uniqueness, but it does not check this archive list.
    /// </summary>
    [JsonProperty("recommendedMonths", Required = Required.Always)] public List<int> RecommendedMonths;
    [JsonProperty("isPinned", Required = Required.Always)] public bool IsPinned;
}

[Serializable]
public sealed class TravelArchivePinDto
{
    [JsonProperty("spotId", Required = Required.Always)] public string SpotId;
    [JsonProperty("isPinned", Required = Required.Always)] public bool IsPinned;
}

[Serializable]
public sealed class TravelTipsDto
{
    /// <summary>
    /// Reuses the archive country DTO, so TravelTipsApi.Validate applies its country and city rules
    /// to this tree.
    /// </summary>
    [JsonProperty("countries", Required = Required.Always)] public List<TravelArchiveCountryDto> Countries;
    [JsonProperty("items", Required = Required.Always)] public List<TravelTipsCityDto> Items;
}

[Serializable]
public sealed class TravelTipsCityDto
{
    [JsonProperty("cityId", Required = Required.Always)] public string CityId;
    [JsonProperty("cityName", Required = Required.Always)] public string CityName;
    [JsonProperty("countryId", Required = Required.Always)] public string CountryId;
    [JsonProperty("countryName", Required = Required.Always)] public string CountryName;
    [JsonProperty("provinceName")] public string ProvinceName;
    [JsonProperty("cityNameId")] public string CityNameId;
    [JsonProperty("countryNameId")] public string CountryNameId;
    [JsonProperty("provinceNameId")] public string ProvinceNameId;
    /// <summary>
    /// Required list, but TravelTipsApi.Validate does not inspect its entries.
    /// </summary>
    [JsonProperty("spotIds", Required = Required.Always)] public List<string> SpotIds;
    [JsonProperty("recommendedMonths", Required = Required.Always)] public List<int> RecommendedMonths;
    [JsonProperty("image", Required = Required.AllowNull)] public RemoteImageAsset Image;
    [JsonProperty("detailImages", Required = Required.Always)] public List<RemoteImageAsset> DetailImages;
    /// <summary>
    /// Unlike the spot DTO, both flags here are required non-nullable bools, so a missing or null
    /// value fails deserialization.
    /// </summary>
    [JsonProperty("isUnlocked", Required = Required.Always)] public bool IsUnlocked;
    [JsonProperty("isPinned", Required = Required.Always)] public bool IsPinned;
}

[Serializable]
public sealed class TravelTipsPinDto
{
    /// <summary>
    /// TravelTipsApi.SetPinned accepts this result only when CityId and IsPinned both equal what
    /// was requested.
    /// </summary>
    [JsonProperty("cityId", Required = Required.Always)] public string CityId;
    [JsonProperty("isPinned", Required = Required.Always)] public bool IsPinned;
}
