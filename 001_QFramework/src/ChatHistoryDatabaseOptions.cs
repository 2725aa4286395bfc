/// <summary>
/// 本地聊天历史数据库的配置选项。
/// </summary>
public sealed class ChatHistoryDatabaseOptions
{
    public bool EnableEncryption { get; set; }
    /// <summary>
    /// Both strings start as empty rather than null unless a caller assigns null.
    /// </summary>
    public string DatabasePath { get; set; } = string.Empty;
    public string EncryptionKey { get; set; } = string.Empty;
}
