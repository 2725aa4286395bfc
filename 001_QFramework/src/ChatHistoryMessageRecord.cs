/// <summary>
/// 聊天历史库中的单条消息记录。
/// </summary>
public sealed class ChatHistoryMessageRecord
{
    /// <summary>
    /// Holds a ChatRole value cast to int. Any stored number that ChatRole does not define loads
    /// back as Assistant.
    /// </summary>
    public int Role { get; set; }
    /// <summary>
    /// CreatedAtTicks is in DateTime ticks, while UpdatedAtMs is in Unix milliseconds. Expiry
    /// cleanup looks only at UpdatedAtMs.
    /// </summary>
    public long CreatedAtTicks { get; set; }
    public long UpdatedAtMs { get; set; }
    public string AccountKey { get; set; } = string.Empty;
    public string LocalId { get; set; } = string.Empty;
    public string SkillId { get; set; } = string.Empty;
    public string RequestId { get; set; } = string.Empty;
    public string SessionId { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public string Emotion { get; set; } = string.Empty;
    public string Sticker { get; set; } = string.Empty;
    public string SegmentsJson { get; set; } = string.Empty;
    public string AudioId { get; set; } = string.Empty;
}
