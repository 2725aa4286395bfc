/*
 * Fetches the travel map overview with an authenticated GET and turns the JSON into a
 * TravelMapOverviewResponse whose lists are filled in rather than null. Parsing goes through a
 * JObject. The currentCity travelLogs value is cut out before typed deserialization and parsed by
 * hand afterwards, because it may be an array, a single string or a single object. After
 * NormalizeResponse fills in missing data, the city list and the current city,
 * EnsureAttractionItemLists gives every attraction an item list and exactly four images whenever
 * any image is available. RemoteImageAssetListJsonConverter lets attractionImage accept either one
 * object or an array.
 */
using System; using Newtonsoft.Json; using Newtonsoft.Json.Linq; 
/// <summary>
/// 旅行地图接口客户端。
/// </summary>
public class TravelMapOverviewApi
{
    private readonly IRequestChannel mChannel;
    private readonly AIBackendHttpConfig mConfig;

        public TravelMapOverviewApi(IRequestChannel channel, AIBackendHttpConfig config)
    {
        mChannel = channel;
        mConfig = config;
    }

    public void GetOverview(AIRuntimeDriver runner, Action<TravelMapOverviewResponse> onSuccess, Action<string> onError)
    {
        // A non-null config is required here, because the path is read without a null-conditional.
        if (string.IsNullOrWhiteSpace(mConfig.TravelMapOverviewApiPath))
        {
            onError?.Invoke("旅行地图总览接口路径未配置");
            return;
        }

        var request = new ChannelRequest
        {
            Path = mConfig.TravelMapOverviewApiPath,
            Method = AIHttpMethod.Get,
            TimeoutSeconds = mConfig.RequestTimeoutSeconds,
            RequireAuth = true
        };
        mChannel.Send(runner, request,
            response =>
            {
                // Exceptions from JObject.Parse, ToObject or onSuccess itself all reach onError
                // with the deserialization message.
                try
                {
                    var payload = DeserializeResponse(response.Text);
                    onSuccess?.Invoke(payload);
                }
                catch (Exception ex)
                {
                    onError?.Invoke("旅行地图总览响应反序列化失败: " + ex.Message);
                }
            },
            errorResponse => onError?.Invoke(ChannelResponse.GetErrorMessage(errorResponse)));
    }

    private static TravelMapOverviewResponse DeserializeResponse(string json)
    {
        // An empty or whitespace body yields a response with code -1 instead of throwing. Its
        // fresh TravelMapOverviewData already carries a non-null currentCity and lists from its
        // initializers.
        if (string.IsNullOrWhiteSpace(json))
        {
            return new TravelMapOverviewResponse
            {
                code = -1,
                message = "旅行地图总览响应为空",
                data = new TravelMapOverviewData()
            };
        }

        // JObject.Parse throws on text that is not a JSON object, and GetOverview turns that into
        // an error callback.
        var root = JObject.Parse(json);
        // SelectToken returns null when data or currentCity is missing, and the as-cast gives null
        // when currentCity is not an object. Either way travelLogsToken is null and Remove is
        // skipped.
        var currentCityObject = root.SelectToken("data.currentCity") as JObject;
        var travelLogsToken = currentCityObject?["travelLogs"];
        // The property is removed before ToObject so the typed deserializer never meets a string,
        // or a list of strings, where it expects List<TravelMapTravelLogDto>. The detached token
        // still holds the original value.
        currentCityObject?.Remove("travelLogs");

        var payload = root.ToObject<TravelMapOverviewResponse>();
        // Normalization must run before the assignment below, because it is what makes data and
        // currentCity non-null.
        NormalizeResponse(payload);
        // The list ToObject left in travelLogs (its empty default, since the property was removed)
        // is replaced by the hand-parsed result.
        payload.data.currentCity.travelLogs = ParseTravelLogs(travelLogsToken);
        return payload;
    }

    private static void NormalizeResponse(TravelMapOverviewResponse response)
    {
        if (response == null)
        {
            return;
        }

        // ??= replaces only nulls, which Json.NET writes when the JSON holds an explicit null.
        // Absent properties keep their field initializers.
        response.data ??= new TravelMapOverviewData();
        response.data.cityList ??= new System.Collections.Generic.List<string>();
        response.data.currentCity ??= new TravelCurrentCityDto();
        NormalizeCurrentCity(response.data.currentCity);
    }

    private static void NormalizeCurrentCity(TravelCurrentCityDto currentCity)
    {
        if (currentCity == null)
        {
            return;
        }

        currentCity.attractionGroup ??= new System.Collections.Generic.List<TravelSpotGroupDto>();
        currentCity.travelLogs ??= new System.Collections.Generic.List<TravelMapTravelLogDto>();
        EnsureAttractionItemLists(currentCity.attractionGroup);
    }

    private static System.Collections.Generic.List<TravelMapTravelLogDto> ParseTravelLogs(JToken travelLogsToken)
    {
        var travelLogs = new System.Collections.Generic.List<TravelMapTravelLogDto>();
        // A missing property and an explicit JSON null both give an empty list.
        if (travelLogsToken == null || travelLogsToken.Type == JTokenType.Null)
        {
            return travelLogs;
        }

        // Each array element is handled on its own. An array that mixes strings, objects and other
        // values keeps only the strings and objects that carry text.
        if (travelLogsToken.Type == JTokenType.Array)
        {
            var entries = (JArray)travelLogsToken;
            for (var i = 0; i < entries.Count; i++)
            {
                AppendTravelLog(travelLogs, entries[i]);
            }

            return travelLogs;
        }

        // A lone string or object is treated like a one-entry array. For example, "travelLogs": "
        // Arrived " yields one log with content "Arrived".
        AppendTravelLog(travelLogs, travelLogsToken);
        return travelLogs;
    }

    private static void AppendTravelLog(System.Collections.Generic.List<TravelMapTravelLogDto> travelLogs, JToken token)
    {
        if (travelLogs == null || token == null || token.Type == JTokenType.Null)
        {
            return;
        }

        // A bare string becomes a log with only content set, trimmed. Whitespace-only strings are
        // dropped.
        if (token.Type == JTokenType.String)
        {
            var content = token.Value<string>();
            if (!string.IsNullOrWhiteSpace(content))
            {
                travelLogs.Add(new TravelMapTravelLogDto
                {
                    content = content.Trim()
                });
            }

            return;
        }

        // Numbers, booleans, nested arrays and other token types add nothing.
        if (token.Type != JTokenType.Object)
        {
            return;
        }

        // Fields missing from the object keep their empty-string initializers, while an explicit
        // null leaves the field null. IsNullOrWhiteSpace covers both cases before Trim.
        var parsed = token.ToObject<TravelMapTravelLogDto>() ?? new TravelMapTravelLogDto();
        if (!string.IsNullOrWhiteSpace(parsed.time))
        {
            parsed.time = parsed.time.Trim();
        }

        if (!string.IsNullOrWhiteSpace(parsed.content))
        {
            parsed.content = parsed.content.Trim();
        }

        if (!string.IsNullOrWhiteSpace(parsed.text))
        {
            parsed.text = parsed.text.Trim();
        }

        // The entry is kept if at least one of time, content or text has visible characters.
        // {"time":" "} is dropped, and {"text":" hi "} is kept as "hi".
        if (!string.IsNullOrWhiteSpace(parsed.time) ||
            !string.IsNullOrWhiteSpace(parsed.content) ||
            !string.IsNullOrWhiteSpace(parsed.text))
        {
            travelLogs.Add(parsed);
        }
    }

    private static void EnsureAttractionItemLists(System.Collections.Generic.List<TravelSpotGroupDto> attractionGroups)
    {
        if (attractionGroups == null)
        {
            return;
        }

        // By this point NormalizeCurrentCity has made attractionGroup a list. Each group's
        // attraction list is made non-null before the inner loop reads its Count.
        for (var i = 0; i < attractionGroups.Count; i++)
        {
            var group = attractionGroups[i];
            group.attractions ??= new System.Collections.Generic.List<TravelSpotDto>();
            for (var j = 0; j < group.attractions.Count; j++)
            {
                var attraction = group.attractions[j];
                // Null attractions stay in the list and are skipped.
                if (attraction == null)
                {
                    continue;
                }

                attraction.availableItems ??= new System.Collections.Generic.List<TravelSpotItemDto>();
                // The thumbnail is passed as the fallback. An attraction with no usable gallery
                // images still gets a four-entry list built from its thumbnail.
                attraction.attractionImage = NormalizeAttractionImages(
                    attraction.attractionImage,
                    attraction.attractionThumbnail);
            }
        }
    }

    private static System.Collections.Generic.List<RemoteImageAsset> NormalizeAttractionImages(
        System.Collections.Generic.List<RemoteImageAsset> images,
        RemoteImageAsset fallbackImage)
    {
        // Produces exactly four entries, or an empty list when neither the gallery nor the
        // thumbnail supplies an image.
        var normalized = new System.Collections.Generic.List<RemoteImageAsset>(4);
        if (images != null)
        {
            // Null entries are skipped and collection stops at four, so [A, null, B, C, D, E]
            // gives [A, B, C, D].
            for (var i = 0; i < images.Count && normalized.Count < 4; i++)
            {
                if (images[i] != null)
                {
                    normalized.Add(images[i]);
                }
            }
        }

        // The thumbnail is used only when the gallery contributed nothing. A non-empty gallery
        // never includes it.
        if (normalized.Count == 0 && fallbackImage != null)
        {
            normalized.Add(fallbackImage);
        }

        // Short lists are padded by repeating the last image. [A, B] becomes [A, B, B, B], and a
        // thumbnail T alone becomes [T, T, T, T].
        while (normalized.Count > 0 && normalized.Count < 4)
        {
            normalized.Add(normalized[normalized.Count - 1]);
        }

        return normalized;
    }
}

/// <summary>
/// 地图总览接口响应模型
/// </summary>
[Serializable]
public class TravelMapOverviewResponse
{
    public int code;
    public string message;
    public TravelMapOverviewData data;
}

[Serializable]
public class TravelMapOverviewData
{
    [JsonProperty("cityList")]
    public System.Collections.Generic.List<string> cityList = new System.Collections.Generic.List<string>();

    [JsonProperty("currentCity")]
    public TravelCurrentCityDto currentCity = new TravelCurrentCityDto();
}

[Serializable]
public class TravelCurrentCityDto
{
    [JsonProperty("cityName")]
    public string cityName = string.Empty;

    [JsonProperty("cityDescription")]
    public string cityDescription = string.Empty;

    [JsonProperty("attractionGroup")]
    public System.Collections.Generic.List<TravelSpotGroupDto> attractionGroup = new System.Collections.Generic.List<TravelSpotGroupDto>();

    [JsonProperty("travelLogs")]
    public System.Collections.Generic.List<TravelMapTravelLogDto> travelLogs = new System.Collections.Generic.List<TravelMapTravelLogDto>();
}

[Serializable]
public class TravelMapTravelLogDto
{
    [JsonProperty("time")]
    public string time = string.Empty;

    [JsonProperty("content")]
    public string content = string.Empty;

    [JsonProperty("text")]
    public string text = string.Empty;
}

[Serializable]
public class TravelSpotGroupDto
{
    [JsonProperty("groupId")]
    public string groupId = string.Empty;

    [JsonProperty("groupName")]
    public string groupName = string.Empty;

    [JsonProperty("groupMapImage")]
    public RemoteImageAsset groupMapImage;

    [JsonProperty("attractions")]
    public System.Collections.Generic.List<TravelSpotDto> attractions = new System.Collections.Generic.List<TravelSpotDto>();
}

[Serializable]
public class TravelSpotDto
{
    [JsonProperty("attractionId")]
    public string attractionId = string.Empty;

    [JsonProperty("isUnlocked")]
    public bool isUnlocked;

    [JsonProperty("attractionName")]
    public string attractionName = string.Empty;

    [JsonProperty("attractionDescription")]
    public string attractionDescription = string.Empty;

    [JsonProperty("attractionThumbnail")]
    public RemoteImageAsset attractionThumbnail;

    [JsonProperty("isOutlyingScenery")]
    public bool isOutlyingScenery;

    /// <summary>
    /// The converter lets this field be an array, a single object or null, so one image can be sent
    /// without wrapping it in an array.
    /// </summary>
    [JsonProperty("attractionImage")]
    [JsonConverter(typeof(RemoteImageAssetListJsonConverter))]
    public System.Collections.Generic.List<RemoteImageAsset> attractionImage = new System.Collections.Generic.List<RemoteImageAsset>();

    [JsonProperty("spotCoordinates")]
    public TravelMapCoordinatesDto spotCoordinates = new TravelMapCoordinatesDto();

    [JsonProperty("availableItems")]
    public System.Collections.Generic.List<TravelSpotItemDto> availableItems = new System.Collections.Generic.List<TravelSpotItemDto>();
}

[Serializable]
public class TravelMapCoordinatesDto
{
    [JsonProperty("x")]
    public float x;

    [JsonProperty("y")]
    public float y;
}

[Serializable]
public class TravelSpotItemDto
{
    [JsonProperty("itemName")]
    public string itemName = string.Empty;

    [JsonProperty("itemImage")]
    public RemoteImageAsset itemImage;
}

/// <summary>
/// Reads a List&lt;RemoteImageAsset&gt; from JSON and returns a non-null list on every read path.
/// </summary>
public class RemoteImageAssetListJsonConverter : JsonConverter
{
    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(System.Collections.Generic.List<RemoteImageAsset>);
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        var token = JToken.Load(reader);
        var images = new System.Collections.Generic.List<RemoteImageAsset>();
        // JSON null gives an empty list rather than null.
        if (token.Type == JTokenType.Null)
        {
            return images;
        }

        if (token.Type == JTokenType.Array)
        {
            var array = (JArray)token;
            for (var i = 0; i < array.Count; i++)
            {
                var itemToken = array[i];
                // Null array elements are dropped rather than stored as null entries.
                var image = itemToken.Type == JTokenType.Null
                    ? null
                    : itemToken.ToObject<RemoteImageAsset>(serializer);
                if (image != null)
                {
                    images.Add(image);
                }
            }

            return images;
        }

        // A single object becomes a one-element list. Strings, numbers and other tokens fall
        // through and give an empty list.
        if (token.Type == JTokenType.Object)
        {
            var image = token.ToObject<RemoteImageAsset>(serializer);
            if (image != null)
            {
                images.Add(image);
            }
        }

        return images;
    }

    /// <summary>
    /// Writing hands the list straight to the serializer; only reading is customized.
    /// </summary>
    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        serializer.Serialize(writer, value);
    }
}
