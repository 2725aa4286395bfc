/*
 * Converts a travel event JSON object, with its options, results, effects and images, into the
 * socket DTOs. It accepts camelCase, snake_case and some plain key names for each field. Missing
 * or wrongly typed parts become empty strings, zero, empty arrays or null. The realtime handler
 * calls ParseEvent, and ParseEvents applies it across an array.
 */
using Newtonsoft.Json.Linq;

public static class TravelEventSocketDtoParser
{
    public static TravelEventSocketEventDto ParseEvent(JObject eventObject)
    {
        if (eventObject == null)
        {
            return null;
        }

        // Any object yields a DTO, even when every field is blank. Title and content fall back to
        // plain title and content keys, and eventImage is looked up only under its camelCase name.
        return new TravelEventSocketEventDto
        {
            EventId = ResolveString(eventObject, "eventId", "event_id"),
            EventTitle = ResolveString(eventObject, "eventTitle", "event_title", "title"),
            EventContent = ResolveString(eventObject, "eventContent", "event_content", "content"),
            EventImage = ParseRemoteImageAsset(eventObject["eventImage"]),
            DurationSeconds = ResolveInt(eventObject, "durationSeconds", "duration_seconds"),
            TriggeredAt = ResolveString(eventObject, "triggeredAt", "triggered_at"),
            ExpiresAt = ResolveString(eventObject, "expiresAt", "expires_at"),
            Options = ParseOptions(eventObject["options"]),
            DefaultOptionId = ResolveString(eventObject, "defaultOptionId", "default_option_id")
        };
    }

    /// <summary>
    /// Elements that are not objects are skipped. Objects are kept even when EventId is blank,
    /// whereas the realtime handler drops such events.
    /// </summary>
    public static TravelEventSocketEventDto[] ParseEvents(JToken token)
    {
        if (!(token is JArray array) || array.Count == 0)
        {
            return System.Array.Empty<TravelEventSocketEventDto>();
        }

        var result = new System.Collections.Generic.List<TravelEventSocketEventDto>(array.Count);
        for (var i = 0; i < array.Count; i++)
        {
            var dto = ParseEvent(array[i] as JObject);
            if (dto != null)
            {
                result.Add(dto);
            }
        }

        return result.ToArray();
    }

    /// <summary>
    /// Non-object elements are skipped, and an option is kept when either its id or its text is
    /// non-blank. An entry holding only label Go becomes an option with an empty OptionId and the
    /// text Go.
    /// </summary>
    private static TravelEventSocketOptionDto[] ParseOptions(JToken token)
    {
        if (!(token is JArray array) || array.Count == 0)
        {
            return System.Array.Empty<TravelEventSocketOptionDto>();
        }

        var result = new System.Collections.Generic.List<TravelEventSocketOptionDto>(array.Count);
        for (var i = 0; i < array.Count; i++)
        {
            if (!(array[i] is JObject optionObject))
            {
                continue;
            }

            var optionId = ResolveString(optionObject, "optionId", "option_id");
            var optionText = ResolveString(optionObject, "optionText", "option_text", "label");
            if (string.IsNullOrWhiteSpace(optionId) && string.IsNullOrWhiteSpace(optionText))
            {
                continue;
            }

            // A missing or non-object result leaves Result null.
            var resultObject = optionObject["result"] as JObject;
            result.Add(new TravelEventSocketOptionDto
            {
                OptionId = optionId,
                OptionText = optionText,
                Result = ParseResult(resultObject)
            });
        }

        return result.ToArray();
    }

    private static TravelEventSocketResultDto ParseResult(JObject resultObject)
    {
        if (resultObject == null)
        {
            return null;
        }

        return new TravelEventSocketResultDto
        {
            ResultText = ResolveString(resultObject, "resultText", "result_text"),
            ResultImage = ParseRemoteImageAsset(resultObject["resultImage"] ?? resultObject["result_image"]),
            Effects = ParseEffects(resultObject["effects"])
        };
    }

    /// <summary>
    /// Every object element is kept, even with all three fields empty; other elements are skipped.
    /// </summary>
    private static TravelEventSocketEffectDto[] ParseEffects(JToken token)
    {
        if (!(token is JArray array) || array.Count == 0)
        {
            return System.Array.Empty<TravelEventSocketEffectDto>();
        }

        var result = new System.Collections.Generic.List<TravelEventSocketEffectDto>(array.Count);
        for (var i = 0; i < array.Count; i++)
        {
            if (!(array[i] is JObject effectObject))
            {
                continue;
            }

            result.Add(new TravelEventSocketEffectDto
            {
                EffectType = ResolveString(effectObject, "effectType", "effect_type"),
                EffectValue = ResolveString(effectObject, "effectValue", "effect_value"),
                Message = ResolveString(effectObject, "message")
            });
        }

        return result.ToArray();
    }

    /// <summary>
    /// Only a JSON object is converted, using Json.NET's default ToObject mapping into
    /// RemoteImageAsset; anything else gives null.
    /// </summary>
    private static RemoteImageAsset ParseRemoteImageAsset(JToken token)
    {
        if (!(token is JObject obj))
        {
            return null;
        }

        return obj.ToObject<RemoteImageAsset>();
    }

    /// <summary>
    /// The first key with a non-blank value wins and is returned trimmed. Dates and other
    /// non-string tokens go through ToString.
    /// </summary>
    private static string ResolveString(JObject data, params string[] keys)
    {
        if (data == null || keys == null)
        {
            return string.Empty;
        }

        foreach (var key in keys)
        {
            var token = data[key];
            if (token == null || token.Type == JTokenType.Null)
            {
                continue;
            }

            var value = token.Type == JTokenType.String ? token.Value<string>() : token.ToString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Integer text or a JSON integer such as 90 parses; 1.5, blank or missing values give 0.
    /// </summary>
    private static int ResolveInt(JObject data, params string[] keys)
    {
        return int.TryParse(ResolveString(data, keys), out var value)
            ? value
            : 0;
    }
}
