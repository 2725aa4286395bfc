/*
 * Fetches the user's travel letter list with a GET, and one letter's detail with a POST whose JSON
 * body carries the trimmed letter ID, both as authenticated requests through an injected channel.
 * Each reply is decoded as a JSON envelope, and its Data is cleaned in place by
 * TravelLetterDtoNormalizer before the whole envelope goes to onSuccess. The normalizer trims text
 * fields, turns nulls into empty strings and keeps only letters with a non-empty, unique ID.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>
/// Travel letter HTTP API.
/// </summary>
public sealed class TravelLetterApi
{
    private readonly IRequestChannel mChannel;
    private readonly AIBackendHttpConfig mConfig;

    public TravelLetterApi(IRequestChannel channel, AIBackendHttpConfig config)
    {
        mChannel = channel;
        mConfig = config;
    }

    /// <summary>Loads the current user's unlocked travel letters.</summary>
    public void GetList(
        AIRuntimeDriver runner,
        Action<ApiResponse<TravelLetterListResponseData>> onSuccess,
        Action<string> onError)
    {
        // A missing config and a blank path are both reported here without sending.
        if (string.IsNullOrWhiteSpace(mConfig?.TravelLetterListApiPath))
        {
            onError?.Invoke("Travel letter list API path is not configured.");
            return;
        }

        mChannel.Send(runner,
            new ChannelRequest
            {
                Path = mConfig.TravelLetterListApiPath,
                Method = AIHttpMethod.Get,
                TimeoutSeconds = mConfig.RequestTimeoutSeconds,
                RequireAuth = true
            },
            response => DeserializeResponse(response.Text, TravelLetterDtoNormalizer.Normalize, onSuccess, onError, "travel letter list"),
            errorResponse => onError?.Invoke(ChannelResponse.GetErrorMessage(errorResponse)));
    }

    /// <summary>Loads one unlocked travel letter detail and marks it read.</summary>
    public void GetDetail(
        AIRuntimeDriver runner,
        string letterId,
        Action<ApiResponse<TravelLetterDetailResponseData>> onSuccess,
        Action<string> onError)
    {
        if (string.IsNullOrWhiteSpace(letterId))
        {
            onError?.Invoke("Travel letter id is empty.");
            return;
        }

        if (string.IsNullOrWhiteSpace(mConfig?.TravelLetterDetailApiPath))
        {
            onError?.Invoke("Travel letter detail API path is not configured.");
            return;
        }

        // The ID is trimmed before serializing, so surrounding spaces never reach the server; the
        // JsonProperty name makes the body {"letterId": ...}.
        var request = new TravelLetterDetailRequest
        {
            LetterId = letterId.Trim()
        };

        mChannel.Send(runner,
            new ChannelRequest
            {
                Path = mConfig.TravelLetterDetailApiPath,
                Method = AIHttpMethod.Post,
                Body = JsonConvert.SerializeObject(request),
                TimeoutSeconds = mConfig.RequestTimeoutSeconds,
                RequireAuth = true
            },
            response => DeserializeResponse(response.Text, TravelLetterDtoNormalizer.Normalize, onSuccess, onError, "travel letter detail"),
            errorResponse => onError?.Invoke(ChannelResponse.GetErrorMessage(errorResponse)));
    }

    /// <summary>
    /// A body that parses to null is not rejected here: the normalizer receives null and onSuccess
    /// receives a null envelope, so handlers must allow for it.
    /// </summary>
    private static void DeserializeResponse<T>(string json, Action<T> normalize, Action<ApiResponse<T>> onSuccess, Action<string> onError, string apiName) where T : class
    {
        try
        {
            var response = JsonConvert.DeserializeObject<ApiResponse<T>>(json);
            normalize?.Invoke(response != null ? response.Data : null);
            // The status code is not checked here, and because this call is inside the try,
            // exceptions from the handler are reported as deserialize failures.
            onSuccess?.Invoke(response);
        }
        catch (Exception exception)
        {
            onError?.Invoke("Failed to deserialize " + apiName + " response: " + exception.Message);
        }
    }
}

/// <summary>
/// Detail request body.
/// </summary>
[Serializable]
public sealed class TravelLetterDetailRequest
{
    /// <summary>
    /// Serialized as the request body of the detail POST.
    /// </summary>
    [JsonProperty("letterId")]
    public string LetterId = string.Empty;
}

/// <summary>
/// Letter list response data.
/// </summary>
[Serializable]
public sealed class TravelLetterListResponseData
{
    [JsonProperty("letters")]
    public List<TravelLetterSummaryDto> Letters = new List<TravelLetterSummaryDto>();
}

/// <summary>
/// List item for one unlocked letter.
/// </summary>
[Serializable]
public sealed class TravelLetterSummaryDto
{
    [JsonProperty("letterId")]
    public string LetterId = string.Empty;

    [JsonProperty("cityName")]
    public string CityName = string.Empty;

    [JsonProperty("letterDate")]
    public string LetterDate = string.Empty;

    [JsonProperty("sealDate")]
    public string SealDate = string.Empty;

    [JsonProperty("summary")]
    public string Summary = string.Empty;

    [JsonProperty("contentLocale")]
    public string ContentLocale;

    [JsonProperty("placeDisplayName")]
    public string PlaceDisplayName;

    [JsonProperty("isRead")]
    public bool IsRead;
}

/// <summary>
/// Detail response data.
/// </summary>
[Serializable]
public sealed class TravelLetterDetailResponseData
{
    /// <summary>
    /// May be null, in which case the detail normalizer leaves the reply unchanged.
    /// </summary>
    [JsonProperty("letter")]
    public TravelLetterDetailDto Letter;

    [JsonProperty("readChanged")]
    public bool ReadChanged;
}

/// <summary>
/// One unlocked travel letter detail.
/// </summary>
[Serializable]
public sealed class TravelLetterDetailDto
{
    [JsonProperty("letterId")]
    public string LetterId = string.Empty;

    [JsonProperty("cityNameEn")]
    public string CityNameEn = string.Empty;

    [JsonProperty("letterDate")]
    public string LetterDate = string.Empty;

    [JsonProperty("sealDate")]
    public string SealDate = string.Empty;

    [JsonProperty("content")]
    public string Content = string.Empty;

    [JsonProperty("spotName")]
    public string SpotName = string.Empty;

    [JsonProperty("contentLocale")]
    public string ContentLocale;

    [JsonProperty("placeDisplayName")]
    public string PlaceDisplayName;

    [JsonProperty("thumbnailImage")]
    public RemoteImageAsset ThumbnailImage;

    [JsonProperty("isRead")]
    public bool IsRead;
}

/// <summary>
/// Cleans letter replies in place; text goes through NormalizeText, which trims and maps null to
/// empty.
/// </summary>
internal static class TravelLetterDtoNormalizer
{
    public static void Normalize(TravelLetterListResponseData data)
    {
        if (data == null)
        {
            return;
        }

        // Each letter is normalized before the duplicate check, so IDs are compared after
        // trimming; the first occurrence wins, compared ordinally.
        data.Letters ??= new List<TravelLetterSummaryDto>();
        var letterIds = new HashSet<string>(StringComparer.Ordinal);
        // The index only advances when an entry is kept, because RemoveAt moves the next entry
        // into the current slot. Example: IDs "a", " a ", "" and a null entry leave only the first
        // "a".
        for (int index = 0; index < data.Letters.Count;)
        {
            var letter = data.Letters[index];
            if (letter == null)
            {
                data.Letters.RemoveAt(index);
                continue;
            }

            Normalize(letter);
            if (string.IsNullOrEmpty(letter.LetterId) || !letterIds.Add(letter.LetterId))
            {
                data.Letters.RemoveAt(index);
                continue;
            }

            index++;
        }
    }

    public static void Normalize(TravelLetterDetailResponseData data)
    {
        var letter = data?.Letter;
        if (letter == null)
        {
            return;
        }

        letter.LetterId = NormalizeText(letter.LetterId);
        letter.CityNameEn = NormalizeText(letter.CityNameEn);
        letter.LetterDate = NormalizeText(letter.LetterDate);
        letter.SealDate = NormalizeText(letter.SealDate);
        // The letter body is only null-coalesced, not trimmed, so its leading and trailing
        // whitespace is kept.
        letter.Content ??= string.Empty;
        letter.SpotName = NormalizeText(letter.SpotName);
        // The thumbnail stays null when absent; when present, its asset ID, variant and URL are
        // trimmed.
        if (letter.ThumbnailImage != null)
        {
            letter.ThumbnailImage.asset_id = NormalizeText(letter.ThumbnailImage.asset_id);
            letter.ThumbnailImage.variant = NormalizeText(letter.ThumbnailImage.variant);
            letter.ThumbnailImage.url = NormalizeText(letter.ThumbnailImage.url);
        }
    }

    /// <summary>
    /// ContentLocale, PlaceDisplayName and IsRead are left as received.
    /// </summary>
    private static void Normalize(TravelLetterSummaryDto letter)
    {
        letter.LetterId = NormalizeText(letter.LetterId);
        letter.CityName = NormalizeText(letter.CityName);
        letter.LetterDate = NormalizeText(letter.LetterDate);
        letter.SealDate = NormalizeText(letter.SealDate);
        letter.Summary = NormalizeText(letter.Summary);
    }

    private static string NormalizeText(string value)
    {
        return value?.Trim() ?? string.Empty;
    }
}
