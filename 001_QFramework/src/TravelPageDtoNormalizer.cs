/*
 * Repairs deserialized travel home and detail responses in place. Null strings become empty, and
 * missing radio containers and lists become empty instances. Radio stations without a stream URL
 * are dropped, and home radio resource IDs are trimmed and deduplicated. The public overloads call
 * the private ones for nested parts, and a null root is left as is. TravelCard, Cover and Weather
 * are never created, so they can still be null afterwards.
 */
using System.Collections.Generic;

internal static class TravelPageDtoNormalizer
{
    public static void Normalize(TravelHomeResponseData data)
    {
        if (data == null)
        {
            return;
        }

        data.ServerTime ??= string.Empty;
        data.HeroTitle ??= string.Empty;
        Normalize(data.TravelCard);

        data.ExclusiveRadio ??= new ExclusiveRadioDto();
        data.ExclusiveRadio.RadioId ??= string.Empty;
        data.ExclusiveRadio.RadioName ??= string.Empty;
        // A blank or whitespace play mode falls back to "random"; any other value is kept as sent.
        data.ExclusiveRadio.PlayMode = string.IsNullOrWhiteSpace(data.ExclusiveRadio.PlayMode)
            ? "random"
            : data.ExclusiveRadio.PlayMode;
        data.ExclusiveRadio.ResourceIds ??= new List<string>();
        RemoveEmptyAndDuplicateValues(data.ExclusiveRadio.ResourceIds);
    }

    public static void Normalize(TravelDetailResponseData data)
    {
        if (data == null)
        {
            return;
        }

        data.CountryId ??= string.Empty;
        data.CountryName ??= string.Empty;
        // TravelDetail and CountryRadio are created when missing, but Weather is only filled in if
        // it was sent.
        data.TravelDetail ??= new CurrentTravelDetailDto();
        data.TravelDetail.CityId ??= string.Empty;
        data.TravelDetail.CityName ??= string.Empty;
        data.TravelDetail.Timezone ??= string.Empty;
        data.TravelDetail.LocalDate ??= string.Empty;
        data.TravelDetail.LocalTime ??= string.Empty;
        Normalize(data.TravelDetail.Weather);
        data.CountryRadio ??= new CountryRadioDto();
        Normalize(data.CountryRadio);
    }

    public static void Normalize(CountryRadioDto radio)
    {
        if (radio == null)
        {
            return;
        }

        radio.RadioName ??= string.Empty;
        radio.Stations ??= new List<CountryRadioStationDto>();
        radio.FallbackStations ??= new List<CountryRadioStationDto>();
        // FallbackResourceIds only gets a default list. Its entries are not trimmed or
        // deduplicated the way ExclusiveRadio.ResourceIds is.
        radio.FallbackResourceIds ??= new List<string>();
        NormalizeStations(radio.Stations);
        NormalizeStations(radio.FallbackStations);
    }

    private static void NormalizeStations(List<CountryRadioStationDto> stations)
    {
        // Walks backwards so that RemoveAt does not shift entries that are still to be visited.
        for (var index = stations.Count - 1; index >= 0; index--)
        {
            var station = stations[index];
            if (station == null || string.IsNullOrWhiteSpace(station.StreamUrl))
            {
                stations.RemoveAt(index);
                continue;
            }

            station.StationId ??= string.Empty;
            station.StationName ??= string.Empty;
            // Trimming happens after the blank check, so a URL made only of spaces is removed
            // rather than kept as an empty string.
            station.StreamUrl = station.StreamUrl.Trim();
            station.LogoUrl ??= string.Empty;
        }
    }

    private static void Normalize(TravelCardDto card)
    {
        if (card == null)
        {
            return;
        }

        card.StatusText ??= string.Empty;
        card.HistorySpotText ??= string.Empty;
        Normalize(card.Cover);
    }

    private static void Normalize(AssetResourceDto resource)
    {
        if (resource == null)
        {
            return;
        }

        resource.AssetId ??= string.Empty;
        resource.Variant ??= string.Empty;
        resource.Url ??= string.Empty;
        resource.MimeType ??= string.Empty;
    }

    private static void Normalize(TravelWeatherDto weather)
    {
        if (weather == null)
        {
            return;
        }

        weather.ConditionCode ??= string.Empty;
        weather.ConditionText ??= string.Empty;
        weather.UpdatedAt ??= string.Empty;
    }

    /// <summary>
    /// Trims each entry, drops blank ones, and keeps the last occurrence of each value, because the
    /// backward walk sees it first. Matching is ordinal and case-sensitive. For [" a", "b", "a"],
    /// index 2 adds "a", index 1 adds "b", and index 0 is a duplicate and is removed, giving ["b",
    /// "a"].
    /// </summary>
    private static void RemoveEmptyAndDuplicateValues(List<string> values)
    {
        var seen = new HashSet<string>(System.StringComparer.Ordinal);
        for (var index = values.Count - 1; index >= 0; index--)
        {
            var value = values[index]?.Trim();
            if (string.IsNullOrWhiteSpace(value) || !seen.Add(value))
            {
                values.RemoveAt(index);
                continue;
            }

            values[index] = value;
        }
    }
}
