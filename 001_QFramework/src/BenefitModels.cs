/*
 * JSON-mapped data carriers: one active benefit entry, and the parsed form of a benefit-changed
 * message with its sequence, reason, time, entries and raw data text.
 */
using Newtonsoft.Json;

/// <summary>
/// 生效权益条目。
/// </summary>
[System.Serializable]
public class ActiveBenefitDto
{
    /// <summary>权益类型（如 monthly_card_small）。</summary>
    [JsonProperty("benefitType")]
    public string benefitType;

    /// <summary>权益到期时间。</summary>
    [JsonProperty("expiresAt")]
    public string expiresAt;

    /// <summary>权益来源标识。</summary>
    [JsonProperty("sourceId")]
    public string sourceId;
}

/// <summary>
/// asset.benefit_changed 消息解析出的通知对象。
/// </summary>
public class BenefitChangedNotification
{
    public string MessageId;
    public string MessageType;
    public long Seq;
    public string Reason;
    /// <summary>
    /// Unix seconds when the source was a date string, otherwise the number exactly as sent.
    /// </summary>
    public long ChangedAt;
    public ActiveBenefitDto[] ActiveBenefits;
    public string RawDataJson;
}
