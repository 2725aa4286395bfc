/*
 * Realtime handler for "pet.stickers" messages. It turns each message's JSON data into a
 * PetEmotionBubbleStickerNotification and sends that as a command through the architecture it was
 * built with. Each field is looked up under a camelCase key, then under a snake_case key. Missing
 * or null values become empty strings, null assets or a zero duration. The raw data is also kept
 * as compact JSON.
 */
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QFramework;

public class PetEmotionBubbleSocketHandler : IRealtimeMessageHandler
{
    /// <summary>
    /// The only message type this handler declares through MessageTypes.
    /// </summary>
    private static readonly string[] sMessageTypes = { "pet.stickers" };
    private readonly IArchitecture mArchitecture;

    public IReadOnlyList<string> MessageTypes => sMessageTypes;

    public PetEmotionBubbleSocketHandler(IArchitecture architecture)
    {
        mArchitecture = architecture;
    }

    public void Handle(AIRealtimeMessage message)
    {
        if (message == null)
        {
            return;
        }

        // Data may be null; every helper then returns its empty result, and RawDataJson becomes
        // "{}".
        var data = message.data;
        var notification = new PetEmotionBubbleStickerNotification
        {
            MessageId = message.msgid ?? string.Empty,
            MessageType = message.type ?? string.Empty,
            RequestId = ResolveString(data, "requestId", "request_id"),
            StickerId = ResolveString(data, "stickerId", "sticker_id"),
            ExpressionId = ResolveString(data, "expressionId", "expression_id"),
            BubbleId = ResolveString(data, "bubbleId", "bubble_id"),
            StickerImage = ResolveAsset(data, "stickerImage", "sticker_image"),
            BubbleImage = ResolveAsset(data, "bubbleImage", "bubble_image"),
            DurationSeconds = ResolveDurationSeconds(data),
            RawDataJson = ToCompactJson(data)
        };
        mArchitecture.SendCommand(new PetEmotionBubbleCommand_ApplySocketSticker
        {
            Notification = notification
        });
    }

    /// <summary>
    /// Returns the first key whose value is a JSON object, deserialized as RemoteImageAsset. A
    /// string or any other token type under a key is skipped, not converted.
    /// </summary>
    private static RemoteImageAsset ResolveAsset(JObject data, params string[] keys)
    {
        if (data == null || keys == null)
        {
            return null;
        }

        for (var index = 0; index < keys.Length; index++)
        {
            var key = keys[index];
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            var token = data[key] as JObject;
            if (token != null)
            {
                return token.ToObject<RemoteImageAsset>();
            }
        }

        return null;
    }

    private static string ResolveString(JObject data, params string[] keys)
    {
        if (data == null || keys == null)
        {
            return string.Empty;
        }

        for (var index = 0; index < keys.Length; index++)
        {
            var key = keys[index];
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            var token = data[key];
            if (token == null || token.Type == JTokenType.Null)
            {
                continue;
            }

            // A non-string token uses its text, so the number 3 becomes "3". Whitespace-only text
            // falls through to the next key.
            var text = token.Type == JTokenType.String ? token.Value<string>() : token.ToString();
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text;
            }
        }

        return string.Empty;
    }

    private static float ResolveDurationSeconds(JObject data)
    {
        // Seconds win when positive. Otherwise milliseconds are converted, so a durationMs of 2500
        // gives 2.5. If both are missing, zero or negative, the result is 0.
        var seconds = ResolveFloat(data, "durationSeconds", "duration_seconds");
        if (seconds > 0f)
        {
            return seconds;
        }

        var milliseconds = ResolveFloat(data, "durationMs", "duration_ms");
        return milliseconds > 0f ? milliseconds / 1000f : 0f;
    }

    private static float ResolveFloat(JObject data, params string[] keys)
    {
        // Goes through ResolveString, so the same key order and token-to-text rules apply.
        var text = ResolveString(data, keys);
        // Parses with the invariant number format first, then the current culture's. Unparsable text yields 0.
        return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            || float.TryParse(text, out value) ? value : 0f;
    }

    private static string ToCompactJson(JObject data)
    {
        // Null data becomes an empty JSON object, so Handle never stores a null raw string.
        return data == null ? "{}" : data.ToString(Formatting.None);
    }
}

/// <summary>
/// Carrier from the socket handler to the bubble system. When built by Handle, the string fields
/// are non-null, the images may be null, and a duration of 0 means none was given.
/// </summary>
public class PetEmotionBubbleStickerNotification
{
    public string MessageId;
    public string MessageType;
    public string RequestId;
    public string StickerId;
    public string ExpressionId;
    public string BubbleId;
    public RemoteImageAsset StickerImage;
    public RemoteImageAsset BubbleImage;
    public float DurationSeconds;
    public string RawDataJson;
}
