/*
 * Mirrors chat messages from the in-memory chat store into a per-account SQLite history, and
 * reloads them when an account becomes active. OnInit opens the repository, subscribes to session
 * and message events, and activates the current account if it is already logged in. A login loads
 * that account's rows into the store and then purges expired rows. Message add and update events
 * both go through SaveMessageIfNeeded, which filters each message and converts it to a row keyed
 * by account and local id. The mIsImportingHistory flag is set around store resets and imports so
 * those bulk changes are not written back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using QFramework;
using UnityEngine;

/// <summary>
/// 聊天历史 System：把 AITextChatStoreModel 的本次生命周期消息同步到 SQLite。
/// </summary>
public class ChatHistorySystem : AbstractSystem
{
    private const string DatabaseDirectoryName = "ChatHistory";
    private const string DatabaseFileName = "chat_history.sqlite3";
    /// <summary>
    /// Emptied at the start of each ClearAllHistory call, so it only describes the latest attempt.
    /// </summary>
    private string mLastClearHistoryError = string.Empty;

    private IChatHistoryRepository mRepository;
    private AccountSessionModel mSessionModel;
    private AITextChatStoreModel mChatStore;
    private IUnRegister mSessionChangedUnregister;
    private IUnRegister mMessageAddedUnregister;
    private IUnRegister mMessageUpdatedUnregister;
    /// <summary>
    /// True while this class is itself changing the store. SaveMessageIfNeeded returns early while
    /// it is set, so any store events raised by that change are not persisted.
    /// </summary>
    private bool mIsImportingHistory;

    public bool IsReady => mRepository != null && mRepository.IsInitialized;
    public string ActiveAccountKey => mRepository != null ? mRepository.ActiveAccountKey : string.Empty;
    public string DatabasePath => mRepository != null ? mRepository.DatabasePath : string.Empty;
    public string LastClearHistoryError => mLastClearHistoryError;

    /// <summary>
    /// 删除并重建聊天历史数据库文件。
    /// </summary>
    /// <returns>成功清理返回 true，失败返回 false。</returns>
    public bool ClearAllHistory()
    {
        mLastClearHistoryError = string.Empty;

        if (!IsReady)
        {
            mLastClearHistoryError = "聊天记录模块未就绪";
            return false;
        }

        // Raised before ResetSession so store events from the reset are not saved. The finally
        // block lowers it even when clearing fails.
        mIsImportingHistory = true;
        try
        {
            // The in-memory session is reset before the files are touched, so it stays empty even
            // if file deletion then fails.
            mChatStore?.ResetSession();
            mRepository.ClearAllDataFiles();
            return true;
        }
        catch (IOException)
        {
            mLastClearHistoryError = "数据文件占用，聊天记录清理失败";
            return false;
        }
        catch (Exception)
        {
            mLastClearHistoryError = "聊天记录清理失败";
            return false;
        }
        finally
        {
            mIsImportingHistory = false;
        }
    }

    /// <summary>
    /// 执行七日窗口聊天记录清理。
    /// </summary>
    public void CleanupExpired()
    {
        if (!IsReady)
        {
            return;
        }

        // The cutoff is now minus seven days in milliseconds. At now = 1,000,000,000,000, rows
        // with updatedAtMs below 999,395,200,000 are deleted, for every account in the file.
        mRepository.CleanupExpired(GetCurrentUnixMilliseconds());
    }

    protected override void OnInit()
    {
        mRepository = this.GetUtility<IChatHistoryRepository>();
        mSessionModel = this.GetModel<AccountSessionModel>();
        mChatStore = this.GetModel<AITextChatStoreModel>();

        // The repository is initialized before events are registered and before ActivateAccount.
        // ActivateAccount and SaveMessageIfNeeded do nothing until IsReady is true.
        InitializeRepository();

        var architecture = GetArchitecture();
        mSessionChangedUnregister = architecture.RegisterEvent<AccountSessionChangedEvent>(OnAccountSessionChanged);
        mMessageAddedUnregister = architecture.RegisterEvent<AIChatMessageAddedEvent>(OnChatMessageAdded);
        mMessageUpdatedUnregister = architecture.RegisterEvent<AIChatMessageUpdatedEvent>(OnChatMessageUpdated);

        // A session that was already logged in before this system started raises no change event,
        // so it is activated here directly.
        if (mSessionModel != null && mSessionModel.IsLoggedIn)
        {
            ActivateAccount(mSessionModel.MemoryNamespaceId);
        }
    }

    protected override void OnDeinit()
    {
        // Handlers are unregistered before Shutdown so no event reaches a closed or null
        // repository.
        mSessionChangedUnregister?.UnRegister();
        mMessageAddedUnregister?.UnRegister();
        mMessageUpdatedUnregister?.UnRegister();
        mSessionChangedUnregister = null;
        mMessageAddedUnregister = null;
        mMessageUpdatedUnregister = null;
        mRepository?.Shutdown();
        mRepository = null;
        mSessionModel = null;
        mChatStore = null;
    }

    private void InitializeRepository()
    {
        if (mRepository == null)
        {
            return;
        }

        var databasePath = Path.Combine(Application.persistentDataPath, DatabaseDirectoryName, DatabaseFileName);
        // Encryption follows the Easy Save settings for SettingData.es3. It is enabled only when
        // those settings use an encryption type other than None and have a non-empty password, and
        // that password becomes the database key.
        var encryptedSettings = new ES3Settings("SettingData.es3");
        var enableEncryption = encryptedSettings.encryptionType != ES3.EncryptionType.None &&
                               !string.IsNullOrEmpty(encryptedSettings.encryptionPassword);

        mRepository.Initialize(new ChatHistoryDatabaseOptions
        {
            DatabasePath = databasePath,
            EnableEncryption = enableEncryption,
            EncryptionKey = enableEncryption ? encryptedSettings.encryptionPassword : string.Empty
        });
    }

    private void OnAccountSessionChanged(AccountSessionChangedEvent e)
    {
        if (e.IsLoggedIn)
        {
            ActivateAccount(e.MemoryNamespaceId);
            return;
        }

        // Logout only clears the active account; the connection stays open. Later saves are
        // skipped because ActiveAccountKey is empty.
        mRepository?.ClearActiveAccount();
    }

    private void ActivateAccount(string accountKey)
    {
        if (!IsReady)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(accountKey))
        {
            mRepository.ClearActiveAccount();
            return;
        }

        // The key must be set before loading, because LoadHistoryForActiveAccount reads
        // ActiveAccountKey. Expiry cleanup runs after the store has been refilled.
        mRepository.SetActiveAccount(accountKey);
        LoadHistoryForActiveAccount();
        CleanupExpired();
    }

    private void OnChatMessageAdded(AIChatMessageAddedEvent e)
    {
        SaveMessageIfNeeded(e.LocalId);
    }

    private void OnChatMessageUpdated(AIChatMessageUpdatedEvent e)
    {
        SaveMessageIfNeeded(e.LocalId);
    }

    /// <summary>
    /// The repository writes with INSERT OR REPLACE on (accountKey, localId). Each later update of
    /// a message therefore overwrites its earlier row instead of adding a new one.
    /// </summary>
    private void SaveMessageIfNeeded(string localId)
    {
        if (mIsImportingHistory || !IsReady || string.IsNullOrEmpty(ActiveAccountKey) || mChatStore == null)
        {
            return;
        }

        var msg = mChatStore.GetMessage(localId);
        if (!ShouldPersist(msg))
        {
            return;
        }

        mRepository.SaveMessage(ToRecord(ActiveAccountKey, msg));
    }

    private void LoadHistoryForActiveAccount()
    {
        if (!IsReady || string.IsNullOrEmpty(ActiveAccountKey) || mChatStore == null)
        {
            return;
        }

        // Rows come back ordered by creation ticks. Any row that ToMessage rejects (null, or
        // without LocalId) is dropped, so the message list may be shorter than records.
        var records = mRepository.LoadMessages(ActiveAccountKey);
        var messages = new List<ChatMessageData>(records.Count);
        for (var i = 0; i < records.Count; i++)
        {
            var msg = ToMessage(records[i]);
            if (msg != null)
            {
                messages.Add(msg);
            }
        }

        mIsImportingHistory = true;
        try
        {
            mChatStore.ReplaceSessionFromHistory(messages);
        }
        finally
        {
            mIsImportingHistory = false;
        }
    }

    private static bool ShouldPersist(ChatMessageData msg)
    {
        if (msg == null || string.IsNullOrEmpty(msg.LocalId))
        {
            return false;
        }

        if (!HasDisplayContent(msg))
        {
            return false;
        }

        // User messages are kept in every state except Failed, so a message that is still sending
        // is already saved. Any other role is kept only once Completed, which skips updates made
        // before the reply completes.
        if (msg.Role == ChatRole.User)
        {
            return msg.State != ChatMessageState.Failed;
        }

        return msg.State == ChatMessageState.Completed;
    }

    /// <summary>
    /// Text, sticker or emotion on the message counts as content. Otherwise at least one non-null
    /// segment must carry text, emotion or audio, so a message whose only segment has audio still
    /// qualifies.
    /// </summary>
    private static bool HasDisplayContent(ChatMessageData msg)
    {
        if (!string.IsNullOrWhiteSpace(msg.Text) ||
            !string.IsNullOrWhiteSpace(msg.Sticker) ||
            !string.IsNullOrWhiteSpace(msg.Emotion))
        {
            return true;
        }

        if (msg.Segments == null)
        {
            return false;
        }

        for (var i = 0; i < msg.Segments.Count; i++)
        {
            var segment = msg.Segments[i];
            if (segment == null)
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(segment.Text) ||
                !string.IsNullOrWhiteSpace(segment.Emotion) ||
                segment.HasAudio)
            {
                return true;
            }
        }

        return false;
    }

    private static ChatHistoryMessageRecord ToRecord(string accountKey, ChatMessageData msg)
    {
        // UpdatedAtMs is stamped with the current time on every save, so each update restarts the
        // message's seven-day retention. CreatedAtTicks falls back to the current UTC ticks only
        // when the message's value is zero or negative.
        return new ChatHistoryMessageRecord
        {
            AccountKey = accountKey,
            LocalId = msg.LocalId ?? string.Empty,
            SkillId = msg.SkillId ?? string.Empty,
            RequestId = msg.RequestId ?? string.Empty,
            SessionId = msg.SessionId ?? string.Empty,
            Role = (int)msg.Role,
            Text = msg.Text ?? string.Empty,
            Emotion = msg.Emotion ?? string.Empty,
            Sticker = msg.Sticker ?? string.Empty,
            SegmentsJson = SerializeSegments(msg),
            AudioId = string.Empty,
            CreatedAtTicks = msg.CreatedAtTicks > 0 ? msg.CreatedAtTicks : DateTime.UtcNow.Ticks,
            UpdatedAtMs = GetCurrentUnixMilliseconds()
        };
    }

    private static ChatMessageData ToMessage(ChatHistoryMessageRecord record)
    {
        if (record == null || string.IsNullOrEmpty(record.LocalId))
        {
            return null;
        }

        var role = Enum.IsDefined(typeof(ChatRole), record.Role)
            ? (ChatRole)record.Role
            : ChatRole.Assistant;
        var skillId = record.SkillId ?? string.Empty;

        return new ChatMessageData
        {
            LocalId = record.LocalId,
            RequestId = record.RequestId ?? string.Empty,
            SkillId = skillId,
            ConversationKey = ChatConversationKeys.ForSkill(skillId),
            SessionId = record.SessionId ?? string.Empty,
            Scope = ChatScope.Normal,
            Role = role,
            Text = record.Text ?? string.Empty,
            Emotion = record.Emotion ?? string.Empty,
            Sticker = record.Sticker ?? string.Empty,
            Segments = DeserializeSegments(record.SegmentsJson),
            HasAudio = !string.IsNullOrEmpty(record.AudioId),
            State = role == ChatRole.User ? ChatMessageState.Sending : ChatMessageState.Completed,
            CreatedAtTicks = record.CreatedAtTicks
        };
    }

    /// <summary>
    /// Shape of each element in the SegmentsJson column. The JsonProperty names are the stored
    /// format, so renaming them stops the values in existing rows from being read.
    /// </summary>
    private sealed class ChatHistorySegmentRecord
    {
        [JsonProperty("segmentIndex")]
        public int SegmentIndex;

        [JsonProperty("text")]
        public string Text;

        [JsonProperty("emotion")]
        public string Emotion;

        [JsonProperty("audioId")]
        public string AudioId;
    }

    private static string SerializeSegments(ChatMessageData msg)
    {
        // Segments are stored only for messages with a skill id and more than one segment;
        // otherwise the column is empty.
        if (msg == null || string.IsNullOrEmpty(msg.SkillId) || msg.Segments == null || msg.Segments.Count <= 1)
        {
            return string.Empty;
        }

        var records = new List<ChatHistorySegmentRecord>();
        for (var i = 0; i < msg.Segments.Count; i++)
        {
            var segment = msg.Segments[i];
            if (segment == null)
            {
                continue;
            }

            records.Add(new ChatHistorySegmentRecord
            {
                SegmentIndex = segment.SegmentIndex,
                Text = segment.Text ?? string.Empty,
                Emotion = segment.Emotion ?? string.Empty,
                AudioId = string.Empty
            });
        }

        // Null segments are skipped before the count is checked again. Three segments with one
        // null give two records, which are serialized; two segments with one null give one record
        // and an empty string.
        return records.Count > 1 ? JsonConvert.SerializeObject(records) : string.Empty;
    }

    private static List<ChatMessageSegmentData> DeserializeSegments(string segmentsJson)
    {
        var result = new List<ChatMessageSegmentData>();
        if (string.IsNullOrWhiteSpace(segmentsJson))
        {
            return result;
        }

        List<ChatHistorySegmentRecord> records;
        // Malformed JSON yields an empty list instead of failing the whole history load. The JSON
        // literal null deserializes to null and is handled below.
        try
        {
            records = JsonConvert.DeserializeObject<List<ChatHistorySegmentRecord>>(segmentsJson);
        }
        catch (Exception)
        {
            return result;
        }

        if (records == null)
        {
            return result;
        }

        for (var i = 0; i < records.Count; i++)
        {
            var record = records[i];
            if (record == null)
            {
                continue;
            }

            result.Add(new ChatMessageSegmentData
            {
                SegmentIndex = record.SegmentIndex,
                Text = record.Text ?? string.Empty,
                Emotion = record.Emotion ?? string.Empty,
                HasAudio = !string.IsNullOrEmpty(record.AudioId),
                State = ChatMessageState.Completed
            });
        }

        return result;
    }

    private static long GetCurrentUnixMilliseconds()
    {
        // Returns Unix milliseconds, the same unit as UpdatedAtMs and the repository's retention
        // window.
        return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}
