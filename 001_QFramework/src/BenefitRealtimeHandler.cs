/*
 * Turns asset.benefit_changed socket messages into BenefitChangedNotification objects and forwards
 * them to BenefitSystem. Parsing is tolerant: each field is looked up under several alternative
 * key spellings. Missing or unparsable values fall back to an empty string, 0 or an empty array,
 * and the whole data object is kept as compact JSON text.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using QFramework;

/// <summary>
/// asset.benefit_changed Socket 消息处理器。解析通知后交由 BenefitSystem 更新权益快照。
/// </summary>
public class BenefitRealtimeHandler : IRealtimeMessageHandler
{
    /// <summary>
    /// The only message type this handler registers for.
    /// </summary>
    private static readonly string[] sMessageTypes =
    {
        "asset.benefit_changed"
    };

    private readonly IArchitecture mArchitecture;

    public IReadOnlyList<string> MessageTypes => sMessageTypes;

    public BenefitRealtimeHandler(IArchitecture architecture)
    {
        mArchitecture = architecture;
    }

    public void Handle(AIRealtimeMessage message)
    {
        if (message == null)
        {
            return;
        }

        BenefitChangedNotification notification = ParseChangedNotification(message);
        // The null-conditional call skips the update when no BenefitSystem is registered. The bool
        // that ApplySocketChanged returns is not used.
        mArchitecture.GetSystem<BenefitSystem>()?.ApplySocketChanged(notification);
    }

    /// <summary>
    /// 解析 asset.benefit_changed 通知 JSON。RawDataJson 保留原始数据。
    /// </summary>
    public static BenefitChangedNotification ParseChangedNotificationForTest(string json)
    {
        // Blank input becomes an empty object, so every field takes its default; malformed JSON
        // throws from JObject.Parse.
        JObject data = string.IsNullOrWhiteSpace(json) ? new JObject() : JObject.Parse(json);
        return ParseChangedNotification(new AIRealtimeMessage
        {
            msgid = "test_benefit_changed",
            type = "asset.benefit_changed",
            data = data
        });
    }

    private static BenefitChangedNotification ParseChangedNotification(AIRealtimeMessage message)
    {
        // Seq also accepts a "version" key. ChangedAt tries its four keys in the order listed and
        // takes the first one that is present.
        JObject data = message != null ? message.data : null;

        return new BenefitChangedNotification
        {
            MessageId = message != null ? message.msgid ?? string.Empty : string.Empty,
            MessageType = message != null ? message.type ?? string.Empty : string.Empty,
            Seq = ResolveLong(data, "seq", "version"),
            Reason = ResolveString(data, "reason"),
            ChangedAt = ResolveTime(data, "changedAt", "changed_at", "serverTime", "server_time"),
            ActiveBenefits = ResolveActiveBenefits(data),
            RawDataJson = data == null ? "{}" : data.ToString(Newtonsoft.Json.Formatting.None)
        };
    }

    private static ActiveBenefitDto[] ResolveActiveBenefits(JObject data)
    {
        // A list that cannot be converted, for example a string in place of an array, yields an
        // empty array. Once applied, that empty array clears every benefit in the model.
        JToken token = ResolveToken(data, "activeBenefits", "active_benefits");
        if (token == null || token.Type == JTokenType.Null)
        {
            return Array.Empty<ActiveBenefitDto>();
        }

        try
        {
            return token.ToObject<ActiveBenefitDto[]>() ?? Array.Empty<ActiveBenefitDto>();
        }
        catch (Exception)
        {
            return Array.Empty<ActiveBenefitDto>();
        }
    }

    /// <summary>
    /// Returns the first listed key whose token exists and is not JSON null. For example, with keys
    /// ("seq", "version") and data {"seq":null,"version":7}, the result is the token 7.
    /// </summary>
    private static JToken ResolveToken(JObject data, params string[] keys)
    {
        if (data == null || keys == null)
        {
            return null;
        }

        for (int index = 0; index < keys.Length; index++)
        {
            string key = keys[index];
            if (string.IsNullOrWhiteSpace(key) || data[key] == null || data[key].Type == JTokenType.Null)
            {
                continue;
            }

            return data[key];
        }

        return null;
    }

    private static string ResolveString(JObject data, params string[] keys)
    {
        JToken token = ResolveToken(data, keys);
        if (token == null)
        {
            return string.Empty;
        }

        // String tokens pass through unchanged. Date tokens, which Json.NET creates from date-like
        // strings by default, are rendered in round-trip "o" format. Any other token uses
        // ToString.
        string value = token.Type == JTokenType.String
            ? token.Value<string>()
            : token.Type == JTokenType.Date
                ? ((JValue)token).ToString("o", System.Globalization.CultureInfo.InvariantCulture)
                : token.ToString();
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }

    private static long ResolveLong(JObject data, params string[] keys)
    {
        // Text that is not an integer, such as "1.5" or "abc", gives 0.
        return long.TryParse(ResolveString(data, keys), out long value) ? value : 0L;
    }

    /// <summary>
    /// A plain integer is taken as the timestamp with no unit conversion. Otherwise a parsable date
    /// string becomes Unix seconds, so "1970-01-01T00:01:00Z" gives 60, and anything else gives 0.
    /// </summary>
    private static long ResolveTime(JObject data, params string[] keys)
    {
        string raw = ResolveString(data, keys);
        if (long.TryParse(raw, out long number))
        {
            return number;
        }

        if (!DateTimeOffset.TryParse(raw, out DateTimeOffset time))
        {
            return 0L;
        }

        return time.ToUnixTimeSeconds();
    }
}
