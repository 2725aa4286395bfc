/*
 * Client for the travel tips HTTP endpoints: fetching tips with optional month, country and city
 * filters, and pinning or unpinning a city. Bad input goes to onError without a request being
 * sent. Otherwise the call goes through Send, which unwraps the ApiResponse envelope and runs a
 * per-call validator that returns null or an error message. Each handled response ends in exactly
 * one callback.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

public sealed class TravelTipsApi
{
    private readonly IRequestChannel mChannel;
    private readonly AIBackendHttpConfig mConfig;
    public TravelTipsApi(IRequestChannel channel, AIBackendHttpConfig config) { mChannel = channel; mConfig = config; }
    /// <summary>
    /// A null argument means no filter for that field. Validate later checks the returned rows
    /// against the same filters.
    /// </summary>
    public void GetTips(AIRuntimeDriver runner, int? month, string countryId, string cityId, Action<TravelTipsDto> onSuccess, Action<string> onError)
    {
        string query; string error;
        if (!TryBuildQuery(month, countryId, cityId, out query, out error)) { onError?.Invoke(error); return; }
        Send(runner, mConfig?.TravelTipsApiPath, query, AIHttpMethod.Get, data => Validate(data, month, countryId, cityId), onSuccess, onError);
    }
    /// <summary>
    /// Returns the first problem found, or null. City IDs need only be unique within each country,
    /// because the set is recreated per country, but item rows need city IDs unique across the
    /// whole list. Each row's months are checked against the month filter before the 1 to 12 check.
    /// </summary>
    private static string Validate(TravelTipsDto data, int? month, string countryId, string cityId)
    {
        var countryIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var country in data.Countries)
        {
            if (country == null || string.IsNullOrWhiteSpace(country.CountryId) || string.IsNullOrWhiteSpace(country.CountryName) || !countryIds.Add(country.CountryId)) return "Invalid tips country.";
            var cityIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var city in country.Cities) if (city == null || string.IsNullOrWhiteSpace(city.CityId) || string.IsNullOrWhiteSpace(city.CityName) || !cityIds.Add(city.CityId)) return "Invalid tips city.";
        }
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in data.Items)
        {
            if (row == null || string.IsNullOrWhiteSpace(row.CityId) || !seen.Add(row.CityId) || string.IsNullOrWhiteSpace(row.CityName) || string.IsNullOrWhiteSpace(row.CountryId) || string.IsNullOrWhiteSpace(row.CountryName) || (month.HasValue && !row.RecommendedMonths.Contains(month.Value)) || (countryId != null && row.CountryId != countryId) || (cityId != null && row.CityId != cityId)) return "Tips city does not match its identity or requested filters.";
            var monthSet = new HashSet<int>();
            foreach (var tipMonth in row.RecommendedMonths) if (tipMonth < 1 || tipMonth > 12 || !monthSet.Add(tipMonth)) return "Tips recommended months must be unique and within 1-12.";
        }
        return null;
    }
    public void SetPinned(AIRuntimeDriver runner, string cityId, bool isPinned, Action<TravelTipsPinDto> onSuccess, Action<string> onError)
    {
        var template = mConfig?.TravelTipsFavoriteApiPath;
        if (string.IsNullOrWhiteSpace(cityId) || string.IsNullOrWhiteSpace(template) || !template.Contains("{cityId}")) { onError?.Invoke("Tips city ID or {cityId} path configuration is invalid."); return; }
        // A city ID of "a b" is escaped to "a%20b" before it replaces {cityId}. Pinning sends PUT
        // and unpinning sends DELETE to the same path.
        var path = template.Replace("{cityId}", Uri.EscapeDataString(cityId));
        Send(runner, path, "", isPinned ? AIHttpMethod.Put : AIHttpMethod.Delete, data => data.CityId == cityId && data.IsPinned == isPinned ? null : "Tips pin response does not match the requested target state.", onSuccess, onError);
    }
    /// <summary>
    /// Blank strings, "all" and "null" are rejected, because null is how a filter is left out, and
    /// a city needs its country. For month 5 and countryId "jp" the query is
    /// "?month=5&amp;countryId=jp". With no filters it stays empty.
    /// </summary>
    private static bool TryBuildQuery(int? month, string countryId, string cityId, out string query, out string error)
    {
        query = ""; error = null;
        if (month.HasValue && (month < 1 || month > 12)) error = "Tips month must be within 1-12.";
        else if ((countryId != null && (string.IsNullOrWhiteSpace(countryId) || countryId == "all" || countryId == "null")) || (cityId != null && (string.IsNullOrWhiteSpace(cityId) || cityId == "all" || cityId == "null"))) error = "Omit tips location IDs with null, not placeholder strings.";
        else if (cityId != null && countryId == null) error = "Tips city requires its country ID.";
        if (error != null) return false;
        var parts = new List<string>();
        if (month.HasValue) parts.Add("month=" + month.Value);
        if (countryId != null) parts.Add("countryId=" + Uri.EscapeDataString(countryId));
        if (cityId != null) parts.Add("cityId=" + Uri.EscapeDataString(cityId));
        if (parts.Count > 0) query = "?" + string.Join("&", parts); return true;
    }
    private void Send<T>(AIRuntimeDriver runner, string path, string query, AIHttpMethod method, Func<T, string> validate, Action<T> onSuccess, Action<string> onError) where T : class
    {
        // A missing channel, config or path fails before any request is made.
        if (mChannel == null || mConfig == null || string.IsNullOrWhiteSpace(path)) { onError?.Invoke("Tips HTTP channel or API path is not configured."); return; }
        // Only PUT carries a body, an empty JSON object. Every tips call requires auth and uses
        // the configured timeout.
        mChannel.Send(runner, new ChannelRequest { Path = path + query, Method = method, Body = method == AIHttpMethod.Put ? "{}" : null, ContentType = "application/json", TimeoutSeconds = mConfig.RequestTimeoutSeconds, RequireAuth = true }, response =>
        {
            T data; string error;
            // Success needs a non-null envelope with Code 200 and non-null Data before the
            // validator runs. The validator runs inside the try, so an exception it throws is also
            // reported as an invalid response.
            try { var wrapper = JsonConvert.DeserializeObject<ApiResponse<T>>(response.Text); data = wrapper?.Data; error = wrapper != null && wrapper.Code == 200 && data != null ? validate(data) : "Tips request failed: " + (wrapper?.Message ?? "empty response"); }
            catch (Exception ex) { onError?.Invoke("Invalid tips response: " + ex.Message); return; }
            if (error != null) onError?.Invoke(error); else onSuccess?.Invoke(data);
        }, response => onError?.Invoke(ChannelResponse.GetErrorMessage(response)));
    }
}
