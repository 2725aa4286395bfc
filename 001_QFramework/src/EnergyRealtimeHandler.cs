/*
 * Turns pushed stamina-change messages into StaminaChangedNotification objects and forwards them
 * to EnergySystem. Payload fields are read leniently: missing or unparsable numbers become 0, and
 * strings are trimmed. The nested stamina object is kept only when every required field is present
 * and well typed; otherwise it is passed on as null. The raw payload JSON travels along for the
 * consumer.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using QFramework;

/// <summary>
/// 电池实时推送处理器，把 `asset.stamina_changed` 推送转换成本地系统事件。
/// </summary>
public class EnergyRealtimeHandler : IRealtimeMessageHandler
{
    private static readonly string[] sMessageTypes = { "asset.stamina_changed" };
    private readonly IArchitecture mArchitecture;

    public IReadOnlyList<string> MessageTypes => sMessageTypes;

    public EnergyRealtimeHandler(IArchitecture architecture)
    {
        mArchitecture = architecture;
    }

    public void Handle(AIRealtimeMessage message)
    {
        if (message == null)
            return;

        JObject data = message.data;
        StaminaChangedNotification notification = new StaminaChangedNotification
        {
            MessageId = message.msgid ?? string.Empty,
            MessageType = message.type ?? string.Empty,
            Seq = ResolveLong(data, "seq"),
            Reason = ResolveString(data, "reason"),
            Stamina = ResolveStamina(data),
            ChangedAt = ResolveTime(data, "changedAt", "changed_at", "serverTime", "server_time"),
            RawDataJson = data == null ? "{}" : data.ToString(Newtonsoft.Json.Formatting.None)
        };
        // If no EnergySystem is registered, the notification is silently dropped.
        mArchitecture.GetSystem<EnergySystem>()?.ApplySocketStaminaChanged(notification, "stamina_changed");
    }

    private static ClientBootstrapStaminaData ResolveStamina(JObject data)
    {
        JToken token = ResolveToken(data, "stamina");
        // A partial or malformed stamina object yields null rather than a half-filled data object
        // with zero balances.
        if (!(token is JObject staminaData) || !HasCompleteStamina(staminaData))
            return null;

        try
        {
            return token.ToObject<ClientBootstrapStaminaData>();
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static bool HasCompleteStamina(JObject stamina)
    {
        foreach (string key in new[] { "naturalBalance", "monthlyBalance", "paidBalance", "totalBalance", "totalBalanceCap", "version" })
        {
            JToken value = stamina[key];
            // Integer tokens can exceed the long range, so TryParse rejects those as well as
            // negatives; numeric strings fail because their token type is not Integer.
            if (value == null || value.Type != JTokenType.Integer || !long.TryParse(value.ToString(), out long result) || result < 0L)
                return false;
        }

        return stamina["paidSpendEnabled"]?.Type == JTokenType.Boolean
               && stamina["lowStamina"]?.Type == JTokenType.Boolean;
    }

    /// <summary>
    /// Returns the token for the first key that exists and is not an explicit JSON null, skipping
    /// blank keys.
    /// </summary>
    private static JToken ResolveToken(JObject data, params string[] keys)
    {
        if (data == null || keys == null)
            return null;

        for (int i = 0; i < keys.Length; i++)
        {
            string key = keys[i];
            if (string.IsNullOrWhiteSpace(key))
                continue;

            JToken token = data[key];
            if (token != null && token.Type != JTokenType.Null)
                return token;
        }

        return null;
    }

    private static string ResolveString(JObject data, params string[] keys)
    {
        JToken token = ResolveToken(data, keys);
        if (token == null)
            return string.Empty;

        // Date tokens, which Newtonsoft can create from ISO-like strings, are written back in
        // round-trip "o" format so that ResolveTime can parse them again.
        string value = token.Type == JTokenType.String ? token.Value<string>()
            : token.Type == JTokenType.Date ? ((JValue)token).ToString("o", System.Globalization.CultureInfo.InvariantCulture)
            : token.ToString();
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }

    private static long ResolveLong(JObject data, params string[] keys)
    {
        string raw = ResolveString(data, keys);
        return long.TryParse(raw, out long value) ? value : 0L;
    }

    private static long ResolveTime(JObject data, params string[] keys)
    {
        string raw = ResolveString(data, keys);
        // A purely numeric value is returned as-is with no unit conversion. Any other text is
        // parsed as a date using the current culture and converted to Unix seconds. Anything
        // unparsable gives 0.
        if (long.TryParse(raw, out long unixTime))
            return unixTime;

        return DateTimeOffset.TryParse(raw, out DateTimeOffset dateTimeOffset)
            ? dateTimeOffset.ToUnixTimeSeconds()
            : 0L;
    }
}

public class StaminaChangedNotification
{
    public string MessageId;
    public string MessageType;
    public long Seq;
    public string Reason;
    public ClientBootstrapStaminaData Stamina;
    public long ChangedAt;
    public string RawDataJson;
}
