/*
 * Turns equipment and travel-item realtime messages into notification objects and sends each one
 * as a command through the architecture given to the constructor. Handle dispatches on the message
 * type. Item-change messages with a success key become change responses; those without it become
 * monthly-card entitlement refreshes or are dropped. The static helpers try camelCase and
 * snake_case keys in turn and fall back to empty strings, empty arrays, false or zero.
 */
using Newtonsoft.Json.Linq;
using QFramework;

public class TravelEquipmentRealtimeHandler : IRealtimeMessageHandler
{
    private readonly IArchitecture mArchitecture;

    private static readonly string[] sMessageTypes =
    {
        "travel.equipment.status",
        "travel.travelitem.change"
    };

    public System.Collections.Generic.IReadOnlyList<string> MessageTypes => sMessageTypes;

    public TravelEquipmentRealtimeHandler(IArchitecture architecture)
    {
        mArchitecture = architecture;
    }

    public void Handle(AIRealtimeMessage message)
    {
        if (message?.data == null)
        {
            return;
        }

        switch (message.type)
        {
            case "travel.equipment.status":
                HandleEquipmentStatus(message);
                break;
            case "travel.travelitem.change":
                HandleTravelItemChangeResponse(message);
                break;
        }
    }

    private void HandleEquipmentStatus(AIRealtimeMessage message)
    {
        var data = message.data;
        var notification = new TravelEquipmentStatusNotification
        {
            MessageId = message.msgid ?? string.Empty,
            Slots = ParseSlots(data["slots"] as JObject),
            RawDataJson = data.ToString(Newtonsoft.Json.Formatting.None)
        };

        mArchitecture.SendCommand(new TravelEquipmentCommand_ApplyStatus
        {
            Notification = notification
        });
    }

    private void HandleTravelItemChangeResponse(AIRealtimeMessage message)
    {
        var data = message.data;
        // ContainsKey is true even when success holds JSON null or false, so any message carrying
        // the key takes the response path.
        if (!data.ContainsKey("success"))
        {
            HandleTravelItemChangeEntitlementRefresh(message);
            return;
        }

        // Success is false unless the value is a JSON boolean true or text that bool.TryParse
        // reads as true. Effects stays null when effects is missing or not an object. item_id is
        // checked before itemId, the reverse of the slot parser's order.
        var notification = new TravelItemChangeResponseNotification
        {
            MessageId = message.msgid ?? string.Empty,
            Success = ResolveBool(data, "success"),
            ItemId = ResolveString(data, "item_id", "itemId"),
            Action = ResolveString(data, "action"),
            Slot = ResolveString(data, "slot"),
            Effects = ParseEffects(data["effects"] as JObject),
            RawDataJson = data.ToString(Newtonsoft.Json.Formatting.None)
        };

        mArchitecture.SendCommand(new TravelEquipmentCommand_ApplyItemChangeResponse
        {
            Notification = notification
        });
    }

    private void HandleTravelItemChangeEntitlementRefresh(AIRealtimeMessage message)
    {
        var data = message.data;
        var reason = ResolveString(data, "reason");
        // Only the three monthly-card reasons, matched case-insensitively, go on; any other or
        // blank reason drops the message without sending a command.
        if (!TravelItemChangeReasonValues.IsMonthlyCardEntitlementRefresh(reason))
        {
            return;
        }

        // The indexer gives C# null only for a missing key, so the snake_case fallback applies
        // only then. A camelCase key holding JSON null gives an empty array. ChangedAt takes the
        // first non-blank of its four keys, so changedAt wins over serverTime.
        var notification = new TravelItemChangeEntitlementNotification
        {
            MessageId = message.msgid ?? string.Empty,
            Reason = reason,
            RemovedItemIds = ParseStringArray(data["removedItemIds"] ?? data["removed_item_ids"]),
            CurrentItemIds = ParseStringArray(data["currentItemIds"] ?? data["current_item_ids"]),
            ChangedAt = ResolveTime(data, "changedAt", "changed_at", "serverTime", "server_time"),
            RawDataJson = data.ToString(Newtonsoft.Json.Formatting.None)
        };

        mArchitecture.SendCommand(new TravelEquipmentCommand_ApplyItemChangeEntitlementRefresh
        {
            Notification = notification
        });
    }

    /// <summary>
    /// Makes one entry per non-blank key. A JSON null value gives an empty slot, and an object
    /// gives its itemId. Any other value is skipped, so that slot is absent. For example, head
    /// null, body with itemId a, and hand x yield head empty, body holding a, and no hand.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, TravelEquipmentSlotDto> ParseSlots(JObject slotsObject)
    {
        var result = new System.Collections.Generic.Dictionary<string, TravelEquipmentSlotDto>();
        if (slotsObject == null)
        {
            return result;
        }

        foreach (var pair in slotsObject)
        {
            var slot = pair.Key ?? string.Empty;
            if (string.IsNullOrWhiteSpace(slot))
            {
                continue;
            }

            if (pair.Value == null || pair.Value.Type == JTokenType.Null)
            {
                result[slot] = new TravelEquipmentSlotDto { IsEmpty = true };
                continue;
            }

            if (pair.Value is JObject slotObject)
            {
                var itemId = ResolveString(slotObject, "itemId", "item_id");
                result[slot] = new TravelEquipmentSlotDto
                {
                    ItemId = itemId,
                    IsEmpty = string.IsNullOrWhiteSpace(itemId)
                };
            }
        }

        return result;
    }

    private static TravelItemChangeEffectsDto ParseEffects(JObject effectsObject)
    {
        if (effectsObject == null)
        {
            return null;
        }

        return new TravelItemChangeEffectsDto
        {
            UnlockedSpots = ParseStringArray(effectsObject["unlockedSpots"] ?? effectsObject["unlocked_spots"]),
            ExpandedEventCategories = ParseStringArray(effectsObject["expandedEventCategories"] ?? effectsObject["expanded_event_categories"]),
            Message = ResolveString(effectsObject, "message")
        };
    }

    /// <summary>
    /// A missing, non-array or empty token gives an empty array. Elements are turned into text;
    /// blank or null ones are dropped and the rest are trimmed, so " a ", "" and 3 become a and 3.
    /// </summary>
    private static string[] ParseStringArray(JToken token)
    {
        if (!(token is JArray array) || array.Count == 0)
        {
            return System.Array.Empty<string>();
        }

        var result = new System.Collections.Generic.List<string>(array.Count);
        for (var i = 0; i < array.Count; i++)
        {
            var value = array[i]?.Type == JTokenType.String ? array[i].Value<string>() : array[i]?.ToString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                result.Add(value.Trim());
            }
        }

        return result.ToArray();
    }

    /// <summary>
    /// Returns the first key whose converted value is non-blank, trimmed, or empty if none match.
    /// Date tokens are written in round-trip format with the invariant culture, so the text does
    /// not depend on the current culture.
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

            var value = token.Type == JTokenType.String ? token.Value<string>()
                : token.Type == JTokenType.Date ? ((JValue)token).ToString("o", System.Globalization.CultureInfo.InvariantCulture)
                : token.ToString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// A JSON boolean is returned directly. Other tokens are parsed as text, where bool.TryParse
    /// accepts true or false in any case. An unparsable value moves on to the next key, and false
    /// is the fallback.
    /// </summary>
    private static bool ResolveBool(JObject data, params string[] keys)
    {
        if (data == null || keys == null)
        {
            return false;
        }

        foreach (var key in keys)
        {
            var token = data[key];
            if (token == null || token.Type == JTokenType.Null)
            {
                continue;
            }

            if (token.Type == JTokenType.Boolean)
            {
                return token.Value<bool>();
            }

            if (bool.TryParse(token.ToString(), out var parsed))
            {
                return parsed;
            }
        }

        return false;
    }

    /// <summary>
    /// Integer text is taken as Unix seconds unchanged. Other text is parsed as a date and
    /// converted to Unix seconds. Blank or unparsable text gives 0.
    /// </summary>
    private static long ResolveTime(JObject data, params string[] keys)
    {
        var raw = ResolveString(data, keys);
        if (long.TryParse(raw, out var unixSeconds))
        {
            return unixSeconds;
        }

        return System.DateTimeOffset.TryParse(raw, out var parsed)
            ? parsed.ToUnixTimeSeconds()
            : 0L;
    }
}
