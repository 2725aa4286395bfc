/*
 * Data shapes for the travel detail response that TravelDetailApi deserializes. They include
 * CountryRadioDto, which is embedded here and also returned on its own by
 * TravelRadioApi.GetCurrent. Initialized fields keep their defaults when the JSON omits them.
 * Fields without an initializer, such as Background, Weather and RadioRegion, stay null and need a
 * check before use.
 */
using System; using Newtonsoft.Json; using Newtonsoft.Json.Linq; 
[Serializable]
public sealed class TravelDetailResponseData
{
    [JsonProperty("countryId")]
    public string CountryId = string.Empty;

    [JsonProperty("countryNameId")]
    public string CountryNameId;

    [JsonProperty("countryName")]
    public string CountryName = string.Empty;

    /// <summary>
    /// Both nested objects default to empty instances, so an omitted travelDetail or countryRadio
    /// still gives non-null values.
    /// </summary>
    [JsonProperty("travelDetail")]
    public CurrentTravelDetailDto TravelDetail = new CurrentTravelDetailDto();

    [JsonProperty("countryRadio")]
    public CountryRadioDto CountryRadio = new CountryRadioDto();
}

[Serializable]
public sealed class CurrentTravelDetailDto
{
    [JsonProperty("cityId")]
    public string CityId = string.Empty;

    [JsonProperty("cityName")]
    public string CityName = string.Empty;

    [JsonProperty("cityNameId")]
    public string CityNameId;

    [JsonProperty("spotNameId")]
    public string SpotNameId;

    [JsonProperty("provinceNameId")]
    public string ProvinceNameId;

    [JsonProperty("provinceName")]
    public string ProvinceName;

    [JsonProperty("spotId")]
    public string SpotId;

    [JsonProperty("spotName")]
    public string SpotName;

    /// <summary>
    /// Absent numeric fields read as 0, and LocalWeekday behaves the same way.
    /// </summary>
    [JsonProperty("currentDay")]
    public int CurrentDay;

    [JsonProperty("totalDays")]
    public int TotalDays;

    [JsonProperty("timezone")]
    public string Timezone = string.Empty;

    [JsonProperty("localDate")]
    public string LocalDate = string.Empty;

    [JsonProperty("localTime")]
    public string LocalTime = string.Empty;

    [JsonProperty("localWeekday")]
    public int LocalWeekday;

    [JsonProperty("background")]
    public TravelDetailBackgroundDto Background;

    [JsonProperty("weather")]
    public TravelWeatherDto Weather;
}

[Serializable]
public sealed class TravelDetailBackgroundDto
{
    [JsonProperty("image")]
    public RemoteImageAsset Image;
}

[Serializable]
public sealed class TravelWeatherDto
{
    /// <summary>
    /// decimal keeps the JSON number as written, so 21.5 stays exactly 21.5. A missing value reads
    /// as 0.
    /// </summary>
    [JsonProperty("temperatureC")]
    public decimal TemperatureC;

    [JsonProperty("conditionCode")]
    public string ConditionCode = string.Empty;

    [JsonProperty("conditionText")]
    public string ConditionText = string.Empty;

    [JsonProperty("updatedAt")]
    public string UpdatedAt = string.Empty;
}

[Serializable]
public sealed class CountryRadioDto
{
    [JsonProperty("radioRegion")]
    public RadioRegionDto RadioRegion;

    [JsonProperty("radioName")]
    public string RadioName = string.Empty;

    /// <summary>
    /// Stations and FallbackStations are separate lists, and each is empty rather than null when
    /// omitted.
    /// </summary>
    [JsonProperty("stations")]
    public System.Collections.Generic.List<CountryRadioStationDto> Stations = new System.Collections.Generic.List<CountryRadioStationDto>();

    [JsonProperty("fallbackStations")]
    public System.Collections.Generic.List<CountryRadioStationDto> FallbackStations = new System.Collections.Generic.List<CountryRadioStationDto>();

    /// <summary>
    /// Empty when omitted, like the two station lists above.
    /// </summary>
    [JsonProperty("fallbackResourceIds")]
    public System.Collections.Generic.List<string> FallbackResourceIds = new System.Collections.Generic.List<string>();
}

[Serializable]
public sealed class RadioRegionDto
{
    /// <summary>
    /// None of the five region fields has a default, so each stays null when absent.
    /// </summary>
    [JsonProperty("requestedLevel")]
    public string RequestedLevel;

    [JsonProperty("requestedId")]
    public string RequestedId;

    [JsonProperty("selectedLevel")]
    public string SelectedLevel;

    [JsonProperty("selectedId")]
    public string SelectedId;

    [JsonProperty("reason")]
    public string Reason;
}

[Serializable]
public sealed class CountryRadioStationDto
{
    [JsonProperty("stationId")]
    public string StationId = string.Empty;

    [JsonProperty("stationName")]
    public string StationName = string.Empty;

    /// <summary>
    /// SongName has no default, unlike the other station strings, so it is null when the JSON omits
    /// it.
    /// </summary>
    [JsonProperty("songName")]
    public string SongName;

    [JsonProperty("streamUrl")]
    public string StreamUrl = string.Empty;

    [JsonProperty("logoUrl")]
    public string LogoUrl = string.Empty;
}
