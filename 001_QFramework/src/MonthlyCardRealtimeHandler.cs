/*
 * Turns realtime monthly-card change messages into MonthlyCardChangedNotification objects and
 * passes them to MonthlyCardSystem. Each field is looked up under several key spellings, and the
 * first non-null value wins. Unparsable values become 0, empty or null rather than throwing. The
 * raw data is also kept as compact JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using QFramework;

public class MonthlyCardRealtimeHandler : IRealtimeMessageHandler
{
    /// <summary>
    /// The single message type this handler registers for.
    /// </summary>
    private static readonly string[] sMessageTypes = { "asset.monthly_card_changed" };
    private readonly IArchitecture mArchitecture;

    public IReadOnlyList<string> MessageTypes => sMessageTypes;

    public MonthlyCardRealtimeHandler(IArchitecture architecture)
    {
        mArchitecture = architecture;
    }

    public void Handle(AIRealtimeMessage message)
    {
        if (message == null)
        {
            return;
        }

        var notification = ParseChangedNotification(message);
        // Does nothing when the architecture has no MonthlyCardSystem. The notification is built
        // even without a card payload, and the system discards it.
        mArchitecture.GetSystem<MonthlyCardSystem>()?.ApplySocketChanged(notification);
    }

    /// <summary>
    /// Blank input yields an empty data object; invalid JSON throws from JObject.Parse.
    /// </summary>
    public static MonthlyCardChangedNotification ParseChangedNotificationForTest(string json)
    {
        var data = string.IsNullOrWhiteSpace(json) ? new JObject() : JObject.Parse(json);
        return ParseChangedNotification(new AIRealtimeMessage
        {
            msgid = "test_monthly_card_changed",
            type = "asset.monthly_card_changed",
            data = data
        });
    }

    private static MonthlyCardChangedNotification ParseChangedNotification(AIRealtimeMessage message)
    {
        var data = message != null ? message.data : null;
        var monthlyCard = ResolveMonthlyCard(data);
        return new MonthlyCardChangedNotification
        {
            MessageId = message != null ? message.msgid ?? string.Empty : string.Empty,
            MessageType = message != null ? message.type ?? string.Empty : string.Empty,
            Seq = ResolveLong(data, "seq", "version"),
            Reason = ResolveString(data, "reason"),
            MonthlyCard = monthlyCard,
            ChangedAt = ResolveTime(data, "changedAt", "changed_at", "serverTime", "server_time"),
            RawDataJson = data == null ? "{}" : data.ToString(Newtonsoft.Json.Formatting.None)
        };
    }

    /// <summary>
    /// Returns null when the card is missing, is JSON null, or cannot be converted to
    /// ClientBootstrapMonthlyCardData.
    /// </summary>
    private static ClientBootstrapMonthlyCardData ResolveMonthlyCard(JObject data)
    {
        var token = ResolveToken(data, "monthlyCard", "monthly_card");
        if (token == null || token.Type == JTokenType.Null)
        {
            return null;
        }

        try
        {
            return token.ToObject<ClientBootstrapMonthlyCardData>();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Keys are tried in order and blank keys skipped. A JSON null counts as absent, so
    /// {"seq":null,"version":3} with keys seq, version yields the version token.
    /// </summary>
    private static JToken ResolveToken(JObject data, params string[] keys)
    {
        if (data == null || keys == null)
        {
            return null;
        }

        for (int i = 0; i < keys.Length; i++)
        {
            var key = keys[i];
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            var token = data[key];
            if (token != null && token.Type != JTokenType.Null)
            {
                return token;
            }
        }

        return null;
    }

    private static string ResolveString(JObject data, params string[] keys)
    {
        var token = ResolveToken(data, keys);
        if (token == null)
        {
            return string.Empty;
        }

        // Date tokens, which Json.NET can create from date-like strings while parsing, are written
        // back in round-trip "o" format. Other non-string tokens use their JSON text, so 12
        // becomes "12".
        var value = token.Type == JTokenType.String
            ? token.Value<string>()
            : token.Type == JTokenType.Date
                ? ((JValue)token).ToString("o", CultureInfo.InvariantCulture)
                : token.ToString();
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }

    /// <summary>
    /// Integer numbers and integer strings parse; anything else, including 1.5, gives 0.
    /// </summary>
    private static long ResolveLong(JObject data, params string[] keys)
    {
        var value = ResolveString(data, keys);
        return long.TryParse(value, out var parsed) ? parsed : 0L;
    }

    /// <summary>
    /// A plain integer is returned unchanged as the epoch. Other text is parsed as a date with the
    /// current culture and converted to Unix seconds, and text that does not parse gives 0.
    /// </summary>
    private static long ResolveTime(JObject data, params string[] keys)
    {
        var value = ResolveString(data, keys);
        if (long.TryParse(value, out var epoch))
        {
            return epoch;
        }

        if (!DateTimeOffset.TryParse(value, out var dateTimeOffset))
        {
            return 0L;
        }

        return dateTimeOffset.ToUnixTimeSeconds();
    }
}

public class MonthlyCardChangedNotification
{
    public string MessageId;
    public string MessageType;
    public long Seq;
    public string Reason;
    public ClientBootstrapMonthlyCardData MonthlyCard;
    public long ChangedAt;
    public string RawDataJson;
}
