/*
 * Fetches a travel archive of spots, filtered by an optional month, country and city, and pins or
 * unpins single spots. Requests go over an injected channel, with paths and timeout taken from the
 * config. GetArchive checks the filters and builds the query in TryBuildQuery, then hands off to
 * Send with a validator that checks the reply against its own identity rules and against the
 * requested filters. SetPinned puts the spot ID into the configured path and requires the reply to
 * echo the requested state. Send unwraps the JSON envelope and runs the validator, then calls
 * onError on failure and onSuccess only when validation returns null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

public sealed class TravelArchiveApi
{
    private readonly IRequestChannel mChannel;
    private readonly AIBackendHttpConfig mConfig;

    public TravelArchiveApi(IRequestChannel channel, AIBackendHttpConfig config)
    {
        mChannel = channel;
        mConfig = config;
    }

    public void GetArchive(AIRuntimeDriver runner, int? month, string countryId, string cityId, Action<TravelArchiveDto> onSuccess, Action<string> onError)
    {
        // Bad filters are reported at once and no request is sent.
        if (!TryBuildQuery(month, countryId, cityId, out string query, out string inputError)) { onError?.Invoke(inputError); return; }
        Send(runner, mConfig?.TravelArchiveApiPath, query, AIHttpMethod.Get, data => Validate(data, month, countryId, cityId), onSuccess, onError);
    }

    /// <summary>
    /// Returns null when the reply is acceptable and otherwise the first error found; Send treats
    /// any non-null result as failure.
    /// </summary>
    private static string Validate(TravelArchiveDto data, int? month, string countryId, string cityId)
    {
        // Country IDs must be unique across the whole reply, compared ordinally, so the comparison
        // is case-sensitive.
        var countries = new HashSet<string>(StringComparer.Ordinal);
        foreach (var country in data.Countries)
        {
            if (country == null || string.IsNullOrWhiteSpace(country.CountryId) ||
                string.IsNullOrWhiteSpace(country.CountryName) || !countries.Add(country.CountryId)) return "Invalid archive country.";
            // City IDs get a fresh set per country, so the same city ID may appear under two
            // countries but not twice under one.
            var cities = new HashSet<string>(StringComparer.Ordinal);
            foreach (var city in country.Cities)
                if (city == null || string.IsNullOrWhiteSpace(city.CityId) ||
                    string.IsNullOrWhiteSpace(city.CityName) || !cities.Add(city.CityId)) return "Invalid archive city.";
        }
        // Spot IDs must be unique across all items, and each item must match every filter that was
        // sent, so an item outside the requested month, country or city fails the whole reply.
        var spots = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in data.Items)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.SpotId) || !spots.Add(item.SpotId) ||
                string.IsNullOrWhiteSpace(item.SpotName) || string.IsNullOrWhiteSpace(item.CityId) ||
                string.IsNullOrWhiteSpace(item.CountryId) || string.IsNullOrWhiteSpace(item.CityName) ||
                string.IsNullOrWhiteSpace(item.CountryName) || item.RecommendedMonths.Count == 0 ||
                (month.HasValue && !item.RecommendedMonths.Contains(month.Value)) ||
                (countryId != null && item.CountryId != countryId) ||
                (cityId != null && item.CityId != cityId)) return "Archive spot does not match its identity or requested filters.";
            // Starting from 0 forces the first month to be at least 1 and each later one to be
            // strictly larger; for example [3, 5, 7] passes, while [5, 3], [4, 4], [0] and [13]
            // fail.
            int previous = 0;
            foreach (int value in item.RecommendedMonths)
            {
                if (value <= previous || value > 12) return "Archive recommended months must be unique, ascending and within 1-12.";
                previous = value;
            }
        }
        return null;
    }

    public void SetPinned(AIRuntimeDriver runner, string spotId, bool isPinned, Action<TravelArchivePinDto> onSuccess, Action<string> onError)
    {
        string path = mConfig?.TravelArchiveFavoriteApiPath;
        // The template must contain the literal {spotId} token, otherwise Replace would leave the
        // path unchanged for every spot.
        if (string.IsNullOrWhiteSpace(spotId) || string.IsNullOrWhiteSpace(path) || !path.Contains("{spotId}"))
        {
            onError?.Invoke("Archive spot ID or {spotId} path configuration is invalid.");
            return;
        }
        // The ID is percent-escaped so characters such as slashes or spaces stay inside one path
        // segment.
        path = path.Replace("{spotId}", Uri.EscapeDataString(spotId));
        // PUT pins and DELETE unpins, with no query string; the reply must echo the same spot ID
        // and pin state.
        Send(runner, path, string.Empty, isPinned ? AIHttpMethod.Put : AIHttpMethod.Delete,
            data => data.SpotId == spotId && data.IsPinned == isPinned ? null : "Archive pin response does not match the requested target state.", onSuccess, onError);
    }

    private static bool TryBuildQuery(int? month, string countryId, string cityId, out string query, out string error)
    {
        query = string.Empty; error = null;
        // A null month matches neither range pattern, so an omitted month passes. The branches are
        // exclusive, so only the first broken rule is reported, and a city ID without its country
        // is rejected.
        if (month is < 1 or > 12) error = "Archive month must be within 1-12.";
        else if ((countryId != null && (string.IsNullOrWhiteSpace(countryId) || countryId is "all" or "null")) ||
            (cityId != null && (string.IsNullOrWhiteSpace(cityId) || cityId is "all" or "null")))
            error = "Omit archive location IDs with null, not placeholder strings.";
        else if (cityId != null && countryId == null) error = "Archive city requires its country ID.";
        if (error != null) return false;
        // Example: month 4 and country ID "c 1" with no city give "?month=4&countryId=c%201"; with
        // no filters the query stays empty.
        var parts = new List<string>();
        if (month.HasValue) parts.Add($"month={month.Value}");
        if (countryId != null) parts.Add($"countryId={Uri.EscapeDataString(countryId)}");
        if (cityId != null) parts.Add($"cityId={Uri.EscapeDataString(cityId)}");
        if (parts.Count > 0) query = "?" + string.Join("&", parts);
        return true;
    }
    private void Send<T>(AIRuntimeDriver runner, string path, string query, AIHttpMethod method, Func<T, string> validate, Action<T> onSuccess, Action<string> onError) where T : class
    {
        // Channel, config and path are all checked here, so the public methods can pass straight
        // through to Send.
        if (mChannel == null || mConfig == null || string.IsNullOrWhiteSpace(path))
        {
            onError?.Invoke("Archive HTTP channel or API path is not configured.");
            return;
        }
        // PUT sends an empty JSON object as its body; other methods send no body.
        mChannel.Send(runner, new ChannelRequest { Path = path + query, Method = method, Body = method == AIHttpMethod.Put ? "{}" : null, ContentType = "application/json", TimeoutSeconds = mConfig.RequestTimeoutSeconds, RequireAuth = true },
            response => {
                T data;
                string inner;
                try
                {
                    var envelope = JsonConvert.DeserializeObject<ApiResponse<T>>(response.Text);
                    data = envelope?.Data;
                    // The validator only runs on a 200 envelope with non-null data; otherwise the
                    // server message becomes the error, or "empty response" when the body parsed
                    // to null.
                    inner = envelope != null && envelope.Code == 200 && data != null ? validate(data) : $"Archive request failed: {envelope?.Message ?? "empty response"}";
                }
                catch (Exception exception) { onError?.Invoke($"Invalid archive response: {exception.Message}"); return; }
                // Parse and validation exceptions reach onError through the catch above; onSuccess
                // is called outside the try, so exceptions it throws do not become onError calls.
                if (inner != null) { onError?.Invoke(inner); return; }
                onSuccess?.Invoke(data);
            },
            response => onError?.Invoke(ChannelResponse.GetErrorMessage(response)));
    }
}
