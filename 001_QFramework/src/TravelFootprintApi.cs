/*
 * Loads the list of travel footprint regions, and one region's detail with its cities and spots,
 * through authenticated GET requests on an injected channel. The decoded data is cleaned before it
 * reaches the caller. The public methods check their inputs and configuration and report problems
 * through onError without sending anything. Send builds the request, and DeserializeResponse
 * unwraps the JSON envelope and runs TravelFootprintDtoNormalizer on its Data in place. The DTO
 * classes map JSON names onto fields. The normalizer removes null list entries, replaces missing
 * lists with empty ones and trims text, so the normalized fields can be read without null checks.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>
/// Travel footprint HTTP API.
/// </summary>
public sealed class TravelFootprintApi
{
    /// <summary>
    /// Placeholder that GetRegion replaces with the escaped region ID; the configured region path
    /// must contain it.
    /// </summary>
    private const string RegionIdPathToken = "{regionId}";

    private readonly IRequestChannel mChannel;
    private readonly AIBackendHttpConfig mConfig;

    public TravelFootprintApi(IRequestChannel channel, AIBackendHttpConfig config)
    {
        mChannel = channel;
        mConfig = config;
    }

    /// <summary>Loads travel footprint regions.</summary>
    public void GetRegions(
        AIRuntimeDriver runner,
        Action<ApiResponse<TravelFootprintRegionsResponseData>> onSuccess,
        Action<string> onError)
    {
        // Send does not check the channel itself, so each public method must check it before
        // calling Send.
        if (mChannel == null)
        {
            onError?.Invoke("Travel footprint HTTP channel is not initialized.");
            return;
        }

        if (string.IsNullOrWhiteSpace(mConfig?.TravelFootprintRegionsApiPath))
        {
            onError?.Invoke("Travel footprint regions API path is not configured.");
            return;
        }

        // The method group resolves to the normalizer overload for the regions type.
        Send<TravelFootprintRegionsResponseData>(runner, mConfig.TravelFootprintRegionsApiPath, TravelFootprintDtoNormalizer.Normalize, onSuccess, onError, "travel footprint regions");
    }

    /// <summary>Loads one travel footprint region.</summary>
    public void GetRegion(
        AIRuntimeDriver runner,
        string regionId,
        Action<ApiResponse<TravelFootprintRegionResponseData>> onSuccess,
        Action<string> onError)
    {
        // The checks run in this order, so the first problem reported is the ID, then the channel,
        // then the path template.
        if (string.IsNullOrWhiteSpace(regionId))
        {
            onError?.Invoke("Travel footprint region id is empty.");
            return;
        }

        if (mChannel == null)
        {
            onError?.Invoke("Travel footprint HTTP channel is not initialized.");
            return;
        }

        string pathTemplate = mConfig?.TravelFootprintRegionApiPath;
        if (string.IsNullOrWhiteSpace(pathTemplate))
        {
            onError?.Invoke("Travel footprint region API path is not configured.");
            return;
        }

        if (!pathTemplate.Contains(RegionIdPathToken))
        {
            onError?.Invoke("Travel footprint region API path is missing {regionId}.");
            return;
        }

        // Escaping keeps an ID inside one path segment; for example "a/b" becomes "a%2Fb".
        string path = pathTemplate.Replace(RegionIdPathToken, Uri.EscapeDataString(regionId));
        Send<TravelFootprintRegionResponseData>(runner, path, TravelFootprintDtoNormalizer.Normalize, onSuccess, onError, "travel footprint region");
    }

    private void Send<T>(
        AIRuntimeDriver runner,
        string path,
        Action<T> normalize,
        Action<ApiResponse<T>> onSuccess,
        Action<string> onError,
        string apiName) where T : class
    {
        // Falls back to 15 seconds when there is no config or its timeout is zero or negative.
        float timeoutSeconds = mConfig != null && mConfig.RequestTimeoutSeconds > 0f ? mConfig.RequestTimeoutSeconds : 15f;
        mChannel.Send(runner,
            new ChannelRequest
            {
                Path = path,
                Method = AIHttpMethod.Get,
                TimeoutSeconds = timeoutSeconds,
                RequireAuth = true
            },
            response => DeserializeResponse(response.Text, normalize, onSuccess, onError, apiName),
            errorResponse => onError?.Invoke(ChannelResponse.GetErrorMessage(errorResponse)));
    }

    /// <summary>
    /// The envelope's status code is not inspected here; the caller receives the whole envelope and
    /// decides what it means.
    /// </summary>
    private static void DeserializeResponse<T>(string json, Action<T> normalize, Action<ApiResponse<T>> onSuccess, Action<string> onError, string apiName) where T : class
    {
        try
        {
            var response = JsonConvert.DeserializeObject<ApiResponse<T>>(json);
            // A body that parses to null, such as the literal null, is reported as empty instead
            // of reaching the normalizer or the caller.
            if (response == null)
            {
                onError?.Invoke(apiName + " response is empty.");
                return;
            }

            // Normalization changes Data in place before the caller sees it; both normalizers
            // return early on a null Data.
            normalize?.Invoke(response.Data);
            // Because this call sits inside the try, an exception thrown by the caller's handler
            // is also reported through onError as a deserialize failure.
            onSuccess?.Invoke(response);
        }
        catch (Exception exception)
        {
            onError?.Invoke("Failed to deserialize " + apiName + " response: " + exception.Message);
        }
    }
}

/// <summary>
/// Travel footprint regions response data.
/// </summary>
[Serializable]
public sealed class TravelFootprintRegionsResponseData
{
    /// <summary>
    /// The initializer gives an empty list when the key is missing, but an explicit JSON null still
    /// sets the field to null, which the normalizer then replaces.
    /// </summary>
    [JsonProperty("regions")]
    public List<TravelFootprintRegionSummaryDto> Regions = new List<TravelFootprintRegionSummaryDto>();
}

/// <summary>
/// Travel footprint region summary.
/// </summary>
[Serializable]
public sealed class TravelFootprintRegionSummaryDto
{
    [JsonProperty("regionId")]
    public string RegionId = string.Empty;

    [JsonProperty("regionType")]
    public string RegionType = string.Empty;

    [JsonProperty("countryId")]
    public string CountryId = string.Empty;

    [JsonProperty("displayName")]
    public string DisplayName = string.Empty;

    /// <summary>
    /// Optional names default to null; DisplayNameId is never normalized, while DisplayNameEn is.
    /// </summary>
    [JsonProperty("displayNameId")]
    public string DisplayNameId;

    [JsonProperty("displayNameEn")]
    public string DisplayNameEn;

    [JsonProperty("cover")]
    public RemoteImageAsset Cover;

    [JsonProperty("isVisited")]
    public bool IsVisited;

    [JsonProperty("visitedCityCount")]
    public int VisitedCityCount;

    [JsonProperty("visitedSpotCount")]
    public int VisitedSpotCount;

    [JsonProperty("firstVisitedDate")]
    public string FirstVisitedDate;

    [JsonProperty("sealDate")]
    public string SealDate;
}

/// <summary>
/// Travel footprint region detail.
/// </summary>
[Serializable]
public sealed class TravelFootprintRegionResponseData
{
    [JsonProperty("regionId")]
    public string RegionId = string.Empty;

    [JsonProperty("regionType")]
    public string RegionType = string.Empty;

    [JsonProperty("countryId")]
    public string CountryId = string.Empty;

    [JsonProperty("displayName")]
    public string DisplayName = string.Empty;

    [JsonProperty("displayNameId")]
    public string DisplayNameId;

    [JsonProperty("displayNameEn")]
    public string DisplayNameEn;

    [JsonProperty("cities")]
    public List<TravelFootprintCityDto> Cities = new List<TravelFootprintCityDto>();
}

/// <summary>
/// Travel footprint city.
/// </summary>
[Serializable]
public sealed class TravelFootprintCityDto
{
    [JsonProperty("cityId")]
    public string CityId = string.Empty;

    [JsonProperty("cityName")]
    public string CityName = string.Empty;

    [JsonProperty("cityNameId")]
    public string CityNameId;

    [JsonProperty("provinceNameId")]
    public string ProvinceNameId;

    [JsonProperty("provinceName")]
    public string ProvinceName;

    [JsonProperty("cityNameEn")]
    public string CityNameEn;

    [JsonProperty("cover")]
    public RemoteImageAsset Cover;

    [JsonProperty("isVisited")]
    public bool IsVisited;

    [JsonProperty("firstVisitedDate")]
    public string FirstVisitedDate;

    [JsonProperty("sealDate")]
    public string SealDate;

    [JsonProperty("visitedSpotCount")]
    public int VisitedSpotCount;

    [JsonProperty("totalSpotCount")]
    public int TotalSpotCount;

    [JsonProperty("spots")]
    public List<TravelFootprintSpotDto> Spots = new List<TravelFootprintSpotDto>();
}

/// <summary>
/// Travel footprint spot.
/// </summary>
[Serializable]
public sealed class TravelFootprintSpotDto
{
    [JsonProperty("spotId")]
    public string SpotId = string.Empty;

    [JsonProperty("spotName")]
    public string SpotName;

    [JsonProperty("spotNameId")]
    public string SpotNameId;

    [JsonProperty("image")]
    public RemoteImageAsset Image;

    [JsonProperty("isVisited")]
    public bool IsVisited;

    [JsonProperty("firstVisitedDate")]
    public string FirstVisitedDate;
}

/// <summary>
/// Cleans decoded footprint data in place. Required text is trimmed and null becomes empty,
/// optional text is trimmed and blank becomes null, null list entries are removed and missing lists
/// become empty.
/// </summary>
internal static class TravelFootprintDtoNormalizer
{
    public static void Normalize(TravelFootprintRegionsResponseData data)
    {
        if (data == null)
        {
            return;
        }

        // The list is defaulted before null entries are removed, so callers can iterate Regions
        // without a null check.
        data.Regions ??= new List<TravelFootprintRegionSummaryDto>();
        RemoveNullItems(data.Regions);
        for (int index = 0; index < data.Regions.Count; index++)
        {
            var region = data.Regions[index];
            // Only the display names, dates and cover are cleaned; RegionId, RegionType and
            // CountryId are left as received.
            region.DisplayName = NormalizeRequiredText(region.DisplayName);
            region.DisplayNameEn = NormalizeNullableText(region.DisplayNameEn);
            region.FirstVisitedDate = NormalizeNullableText(region.FirstVisitedDate);
            region.SealDate = NormalizeNullableText(region.SealDate);
            NormalizeImage(region.Cover);
        }
    }

    public static void Normalize(TravelFootprintRegionResponseData data)
    {
        if (data == null)
        {
            return;
        }

        data.DisplayName = NormalizeRequiredText(data.DisplayName);
        data.DisplayNameEn = NormalizeNullableText(data.DisplayNameEn);
        // The same pattern runs one level deeper: each city and then each of its spots is cleaned,
        // so the city list and every spot list are non-null afterwards.
        data.Cities ??= new List<TravelFootprintCityDto>();
        RemoveNullItems(data.Cities);
        for (int cityIndex = 0; cityIndex < data.Cities.Count; cityIndex++)
        {
            var city = data.Cities[cityIndex];
            city.CityId = NormalizeRequiredText(city.CityId);
            city.CityName = NormalizeRequiredText(city.CityName);
            city.CityNameEn = NormalizeNullableText(city.CityNameEn);
            city.FirstVisitedDate = NormalizeNullableText(city.FirstVisitedDate);
            city.SealDate = NormalizeNullableText(city.SealDate);
            NormalizeImage(city.Cover);

            city.Spots ??= new List<TravelFootprintSpotDto>();
            RemoveNullItems(city.Spots);
            for (int spotIndex = 0; spotIndex < city.Spots.Count; spotIndex++)
            {
                var spot = city.Spots[spotIndex];
                spot.SpotId = NormalizeRequiredText(spot.SpotId);
                spot.SpotName = NormalizeNullableText(spot.SpotName);
                spot.FirstVisitedDate = NormalizeNullableText(spot.FirstVisitedDate);
                NormalizeImage(spot.Image);
            }
        }
    }

    /// <summary>
    /// A missing image stays null; an existing one has its asset ID, variant and URL trimmed, with
    /// null becoming empty.
    /// </summary>
    private static void NormalizeImage(RemoteImageAsset image)
    {
        if (image == null)
        {
            return;
        }

        image.asset_id = NormalizeRequiredText(image.asset_id);
        image.variant = NormalizeRequiredText(image.variant);
        image.url = NormalizeRequiredText(image.url);
    }

    /// <summary>
    /// Trims and maps null to empty; for example " A " becomes "A" and null becomes "".
    /// </summary>
    private static string NormalizeRequiredText(string value)
    {
        return value?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null and other text is trimmed; for example "   "
    /// becomes null and " B " becomes "B".
    /// </summary>
    private static string NormalizeNullableText(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static void RemoveNullItems<T>(List<T> values) where T : class
    {
        // Walks backwards so RemoveAt never shifts an entry that has not been checked yet.
        for (int index = values.Count - 1; index >= 0; index--)
        {
            if (values[index] == null)
            {
                values.RemoveAt(index);
            }
        }
    }
}
