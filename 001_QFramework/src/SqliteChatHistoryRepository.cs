/*
 * Stores chat history rows in one SQLite file through a single sqlite-net connection, which can be
 * encrypted with a key and a pre-key cipher setup. Initialize must run first: it resolves the full
 * path, opens the file and creates the table and indexes. The data methods throw until then. Rows
 * live in one table keyed by (accountKey, localId), so saving the same message again replaces its
 * row. ActiveAccountKey is only remembered for callers; queries take the key as an argument.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SQLite;

/// <summary>
/// 聊天室历史仓储，负责库和表的初始化、退出、切换库和数据的清理、增删查改工具接口。
/// </summary>
public class SqliteChatHistoryRepository : IChatHistoryRepository
{
    private const string ChatMessagesTableName = "chatMessages";
    /// <summary>
    /// 7 × 24 × 60 × 60 × 1000 = 604,800,000 ms. The L suffix makes the product a long.
    /// </summary>
    private const long RetentionWindowMilliseconds = 7L * 24 * 60 * 60 * 1000;

    private SQLiteConnection mConnection;
    /// <summary>
    /// Copy of the last options with the full path. It survives Shutdown, so ClearAllDataFiles can
    /// reopen the same file with the same key.
    /// </summary>
    private ChatHistoryDatabaseOptions mOptions;

    public string DatabasePath { get; private set; } = string.Empty;
    public string ActiveAccountKey { get; private set; } = string.Empty;
    public bool IsInitialized => mConnection != null;

    /// <summary>
    /// 初始化聊天历史 SQLite 库和表。
    /// </summary>
    /// <param name="options">聊天历史库配置。</param>
    public void Initialize(ChatHistoryDatabaseOptions options)
    {
        var requestedDatabasePath = options != null ? options.DatabasePath : string.Empty;
        // Null options and a blank path both throw.
        if (string.IsNullOrWhiteSpace(requestedDatabasePath))
        {
            throw new ArgumentException("Chat history database path is empty.", "databasePath");
        }

        var fullDatabasePath = Path.GetFullPath(requestedDatabasePath);
        // Reopening the path that is already open is a no-op, even when the encryption settings
        // differ. Paths are compared ordinally after GetFullPath.
        if (mConnection != null && string.Equals(DatabasePath, fullDatabasePath, StringComparison.Ordinal))
        {
            return;
        }

        // Options are copied before Shutdown, which clears DatabasePath but leaves mOptions in
        // place.
        mOptions = CloneOptions(options, fullDatabasePath);
        Shutdown();

        var directory = Path.GetDirectoryName(fullDatabasePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        OpenConnection(fullDatabasePath, options);
        ConfigureConnection();
        CreateSchema();
    }

    /// <summary>
    /// 关闭数据库连接并释放仓储状态。
    /// </summary>
    public void Shutdown()
    {
        // Path and active account are cleared even when nothing is open, so callers always see the
        // same empty state afterwards.
        if (mConnection == null)
        {
            DatabasePath = string.Empty;
            ActiveAccountKey = string.Empty;
            return;
        }

        mConnection.Close();
        mConnection.Dispose();
        mConnection = null;
        DatabasePath = string.Empty;
        ActiveAccountKey = string.Empty;
    }

    /// <summary>
    /// 设置当前登录账号命名空间。
    /// </summary>
    /// <param name="accountKey">账号命名空间，StoryType=2 时使用游客 memoryNamespaceId。</param>
    public void SetActiveAccount(string accountKey)
    {
        EnsureInitialized();

        // The key is trimmed, so " abc " becomes "abc" and an all-whitespace key becomes empty.
        ActiveAccountKey = NormalizeAccountKey(accountKey);
    }

    /// <summary>
    /// 清空当前登录账号。
    /// </summary>
    public void ClearActiveAccount()
    {
        // Unlike SetActiveAccount, this does not require an open connection.
        ActiveAccountKey = string.Empty;
    }

    /// <summary>
    /// 保存一条聊天消息。
    /// </summary>
    /// <param name="record">消息记录。</param>
    public void SaveMessage(ChatHistoryMessageRecord record)
    {
        EnsureInitialized();

        if (record == null)
        {
            return;
        }

        // The passed-in record is normalized in place. Records left with no account or local id
        // after trimming are dropped without an error.
        record.AccountKey = NormalizeAccountKey(record.AccountKey);
        record.LocalId = NormalizeValue(record.LocalId);
        if (string.IsNullOrEmpty(record.AccountKey) || string.IsNullOrEmpty(record.LocalId))
        {
            return;
        }

        record.SkillId = NormalizeValue(record.SkillId);
        record.RequestId = NormalizeValue(record.RequestId);
        record.SessionId = NormalizeValue(record.SessionId);
        // Text, emotion and segment JSON keep their whitespace and only turn null into empty. Ids,
        // sticker and audio id are trimmed.
        record.Text = Coalesce(record.Text);
        record.Emotion = Coalesce(record.Emotion);
        record.Sticker = NormalizeValue(record.Sticker);
        record.SegmentsJson = Coalesce(record.SegmentsJson);
        record.AudioId = NormalizeValue(record.AudioId);
        // INSERT OR REPLACE on the (accountKey, localId) primary key rewrites the whole row,
        // createdAtTicks included, from this record.
        mConnection.Execute(
            "INSERT OR REPLACE INTO " + ChatMessagesTableName + " " +
            "(accountKey, localId, skillId, requestId, sessionId, role, text, emotion, sticker, segmentsJson, audioId, createdAtTicks, updatedAtMs) " +
            "VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?);",
            record.AccountKey,
            record.LocalId,
            record.SkillId,
            record.RequestId,
            record.SessionId,
            record.Role,
            record.Text,
            record.Emotion,
            record.Sticker,
            record.SegmentsJson,
            record.AudioId,
            record.CreatedAtTicks,
            record.UpdatedAtMs);
    }

    /// <summary>
    /// 读取当前命名空间下的聊天历史消息。
    /// </summary>
    /// <param name="accountKey">账号命名空间。</param>
    /// <returns>按创建时间升序排列的消息记录。</returns>
    public IReadOnlyList<ChatHistoryMessageRecord> LoadMessages(string accountKey)
    {
        EnsureInitialized();

        var normalizedAccountKey = NormalizeAccountKey(accountKey);
        if (string.IsNullOrEmpty(normalizedAccountKey))
        {
            return new List<ChatHistoryMessageRecord>();
        }

        // The aliases match columns to the record's property names for sqlite-net's mapping. Ties
        // in createdAtTicks are broken by updatedAtMs.
        return mConnection.Query<ChatHistoryMessageRecord>(
            "SELECT accountKey AS AccountKey, localId AS LocalId, skillId AS SkillId, requestId AS RequestId, " +
            "sessionId AS SessionId, role AS Role, text AS Text, emotion AS Emotion, sticker AS Sticker, " +
            "segmentsJson AS SegmentsJson, audioId AS AudioId, createdAtTicks AS CreatedAtTicks, " +
            "updatedAtMs AS UpdatedAtMs FROM " + ChatMessagesTableName + " WHERE accountKey = ? " +
            "ORDER BY createdAtTicks ASC, updatedAtMs ASC;",
            normalizedAccountKey);
    }

    /// <summary>
    /// 删除并重建聊天历史数据库文件。
    /// </summary>
    public void ClearAllDataFiles()
    {
        EnsureInitialized();

        // State is captured first because Shutdown clears DatabasePath and ActiveAccountKey.
        var currentOptions = mOptions;
        var currentDatabasePath = DatabasePath;
        var currentAccountKey = ActiveAccountKey;

        Shutdown();

        // A delete failure is held back so the database is reopened first. The IOException thrown
        // at the end leaves the repository initialized on whatever files remain.
        Exception deleteException = null;
        try
        {
            DeleteDatabaseFileSet(currentDatabasePath);
        }
        catch (Exception ex)
        {
            deleteException = ex;
        }

        if (currentOptions == null)
        {
            throw new InvalidOperationException("Chat history database options are missing.");
        }

        Initialize(currentOptions);
        // The active account is restored because Shutdown cleared it.
        if (!string.IsNullOrEmpty(currentAccountKey))
        {
            SetActiveAccount(currentAccountKey);
        }

        if (deleteException != null)
        {
            throw new IOException("Failed to delete chat history database files.", deleteException);
        }
    }

    /// <summary>
    /// 执行过期聊天记录清理：删除最后更新早于七日窗口（ChatHistorySystem 所说的窗口）的消息。
    /// </summary>
    /// <param name="nowUnixMilliseconds">当前 Unix 毫秒时间。</param>
    public void CleanupExpired(long nowUnixMilliseconds)
    {
        EnsureInitialized();
        // Deletes expired rows for every account in the file, not only the active one. At now =
        // 1,000,000,000,000 the cutoff is 999,395,200,000.
        mConnection.Execute("DELETE FROM " + ChatMessagesTableName + " WHERE updatedAtMs < ?;",
            nowUnixMilliseconds - RetentionWindowMilliseconds);
    }

    /// <summary>
    /// 释放仓储占用的数据库资源。
    /// </summary>
    public void Dispose()
    {
        Shutdown();
    }

    private void ConfigureConnection()
    {
        mConnection.Execute("PRAGMA foreign_keys = ON;");
        // journal_mode returns the resulting mode as a row, so it goes through ExecuteScalar. WAL
        // mode creates the -wal and -shm files that DeleteDatabaseFileSet removes.
        mConnection.ExecuteScalar<string>("PRAGMA journal_mode = WAL;");
    }

    private void CreateSchema()
    {
        // IF NOT EXISTS lets this run on every open without touching existing data. The column
        // defaults are the same empty strings that SaveMessage writes.
        mConnection.Execute(
            "CREATE TABLE IF NOT EXISTS " + ChatMessagesTableName + " " +
            "(accountKey TEXT NOT NULL, localId TEXT NOT NULL, skillId TEXT NOT NULL DEFAULT '', requestId TEXT NOT NULL DEFAULT '', sessionId TEXT NOT NULL DEFAULT '', role INTEGER NOT NULL, text TEXT NOT NULL DEFAULT '', emotion TEXT NOT NULL DEFAULT '', sticker TEXT NOT NULL DEFAULT '', segmentsJson TEXT NOT NULL DEFAULT '', audioId TEXT NOT NULL DEFAULT '', createdAtTicks INTEGER NOT NULL, updatedAtMs INTEGER NOT NULL, PRIMARY KEY (accountKey, localId));");
        mConnection.Execute("CREATE INDEX IF NOT EXISTS idxChatMessagesAccountSkillTime ON " + ChatMessagesTableName + " (accountKey, skillId, createdAtTicks);");
        mConnection.Execute("CREATE INDEX IF NOT EXISTS idxChatMessagesRequest ON " + ChatMessagesTableName + " (accountKey, requestId);");
    }

    private void OpenConnection(string databasePath, ChatHistoryDatabaseOptions options)
    {
        var enableEncryption = options != null && options.EnableEncryption;
        var encryptionKey = options != null ? options.EncryptionKey : string.Empty;
        // FullMutex opens the connection in serialized mode, so it may be shared across threads.
        // Key and preKeyAction are passed only when encryption is enabled; an unencrypted file
        // gets neither.
        var connectionString = new SQLiteConnectionString(
            databasePath,
            SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex,
            storeDateTimeAsTicks: true,
            key: enableEncryption ? encryptionKey : null,
            preKeyAction: enableEncryption ? ConfigureSqlCipher4 : null);

        mConnection = new SQLiteConnection(connectionString);
        DatabasePath = databasePath;
    }

    private static ChatHistoryDatabaseOptions CloneOptions(ChatHistoryDatabaseOptions options, string databasePath)
    {
        return new ChatHistoryDatabaseOptions
        {
            DatabasePath = databasePath,
            EnableEncryption = options != null && options.EnableEncryption,
            EncryptionKey = options != null ? options.EncryptionKey ?? string.Empty : string.Empty
        };
    }

    private static void DeleteDatabaseFileSet(string databasePath)
    {
        DeleteFileIfExists(databasePath);
        DeleteFileIfExists(databasePath + "-wal");
        DeleteFileIfExists(databasePath + "-shm");
        DeleteFileIfExists(databasePath + "-journal");
    }

    private static void DeleteFileIfExists(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return;
        }

        // An exception from File.Delete, such as a locked file, stops the remaining deletions in
        // DeleteDatabaseFileSet.
        File.Delete(path);
    }

    private static void ConfigureSqlCipher4(SQLiteConnection connection)
    {
        // Runs before the key is applied and selects the sqlcipher scheme with legacy setting 4.
        // Every encrypted open of this file goes through these same settings.
        connection.ExecuteScalar<string>("PRAGMA cipher = 'sqlcipher';");
        connection.ExecuteScalar<string>("PRAGMA legacy = 4;");
    }

    private void EnsureInitialized()
    {
        if (mConnection == null)
        {
            throw new InvalidOperationException("Chat history repository is not initialized.");
        }
    }

    private static string NormalizeAccountKey(string accountKey)
    {
        return !string.IsNullOrWhiteSpace(accountKey) ? accountKey.Trim() : string.Empty;
    }

    private static string NormalizeValue(string value)
    {
        return !string.IsNullOrWhiteSpace(value) ? value.Trim() : string.Empty;
    }

    private static string Coalesce(string value)
    {
        // Only turns null into empty; unlike NormalizeValue, it keeps surrounding whitespace.
        return value ?? string.Empty;
    }
}
