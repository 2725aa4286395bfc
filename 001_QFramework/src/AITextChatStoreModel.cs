/*
 * Keeps one chat session's messages in a single ordered list, with indexes by local id and by
 * request id. These indexes let every streamed assistant event for a request (start, sentence,
 * text, emotion, sticker, audio, completion) update the same message instead of adding a new one.
 * Each message carries a conversation key, either "skill:<id>" or "normal", resolved from its
 * skill id, an explicit key or its scope, and the key-based queries filter the shared list by it.
 * A request's route (scope, skill id and key) is recorded when a message with that request id is
 * added or when BindRequestRoute is called. User messages sent without a request id queue their
 * local id, scope and key in FIFO order, so a later speech confirmation or new assistant reply can
 * claim them. Adding a message raises AIChatMessageAddedEvent and the mutators raise
 * AIChatMessageUpdatedEvent, while resetting or loading history clears every index and queue and
 * raises AIChatSessionResetEvent.
 */
using System;
using System.Collections.Generic;
using QFramework;

/// <summary>
/// 🤖 AI 文本聊天数据模型
/// 
/// 这个模型只保存产品侧需要看到的聊天消息。底层每次收到的
/// delta/audio/sticker 仍可用于播放和诊断，但不会无节制地写入
/// 完成态消息记录。
/// 
/// 主要功能：
/// 1. 保存用户消息和 AI 消息
/// 2. 保存当前会话的 session_id
/// 3. 以 requestId 为主键聚合 AI 回答的最终视图
/// 4. 通过事件通知 UI 做真正的增量更新
/// </summary>
public class AITextChatStoreModel : AbstractModel
{
    /// <summary>
    /// ResetSession and ReplaceSessionFromHistory replace this object rather than clearing it, so a
    /// list obtained earlier from GetMessages() keeps referring to the old session's messages.
    /// </summary>
    private ChatSessionData mCurrentSession = new ChatSessionData();
    /// <summary>
    /// Default scope for the overloads that take no scope; SetCurrentConversationKey(string) resets
    /// it to Normal only when the key resolves to "normal" and otherwise leaves it as it was.
    /// </summary>
    public ChatScope CurrentScope { get; private set; }
    public string CurrentConversationKey { get; private set; } = ChatConversationKeys.Normal;
    public ChatSessionData CurrentSession => mCurrentSession;

    /// <summary>
    /// Backs GetMessage; filled by RegisterMessageIndexes, which skips messages whose LocalId is
    /// empty.
    /// </summary>
    private readonly Dictionary<string, ChatMessageData> mMessageByLocalId = new Dictionary<string, ChatMessageData>();
    /// <summary>
    /// Lets GetOrCreateAssistantMessage return the same message for every event carrying one
    /// request id instead of creating another.
    /// </summary>
    private readonly Dictionary<string, string> mAssistantLocalIdByRequestId = new Dictionary<string, string>();
    /// <summary>
    /// Lets ConfirmUserMessageBySTT update the user message already recorded for a request id
    /// rather than adding a second one.
    /// </summary>
    private readonly Dictionary<string, string> mUserLocalIdByRequestId = new Dictionary<string, string>();
    /// <summary>
    /// These three maps together form a request's route; TryResolveRequestRoute and HasRequestRoute
    /// treat a request as routed only when it is present in mConversationKeyByRequestId.
    /// </summary>
    private readonly Dictionary<string, ChatScope> mScopeByRequestId = new Dictionary<string, ChatScope>();
    private readonly Dictionary<string, string> mSkillIdByRequestId = new Dictionary<string, string>();
    private readonly Dictionary<string, string> mConversationKeyByRequestId = new Dictionary<string, string>();
    /// <summary>
    /// Filled together by AddUserMessage when no request id is given, but dequeued separately: the
    /// local id by ConfirmUserMessageBySTT, the scope by ResolveAssistantScope and the key by
    /// ResolveAssistantConversationKey.
    /// </summary>
    private readonly Queue<string> mPendingUserLocalIds = new Queue<string>();
    private readonly Queue<ChatScope> mPendingAssistantScopes = new Queue<ChatScope>();
    private readonly Queue<string> mPendingAssistantConversationKeys = new Queue<string>();
    private const string ChatRecordTraceTag = "[CHAT_RECORD_TRACE]";

    /// <summary>
    /// The session object already exists from the field initializer; this only supplies the default
    /// id "local_session" when none is set.
    /// </summary>
    protected override void OnInit()
    {
        if (string.IsNullOrEmpty(mCurrentSession.SessionId))
        {
            mCurrentSession.SessionId = "local_session";
        }
    }

    /// <summary>
    /// Returns the session's own list across every conversation, not a copy, so it grows as
    /// messages are added.
    /// </summary>
    public IReadOnlyList<ChatMessageData> GetMessages()
    {
        return mCurrentSession.Messages;
    }

    /// <summary>
    /// 按 &quot;对话桶&quot;（ChatScope）查询当前会话的消息。
    /// 由于模型是所有 scope 共用一份消息列表，这个方法主要给需要
    /// 只看某个对话（例如技能 / memo）上下文的上层使用。
    /// </summary>
    public IReadOnlyList<ChatMessageData> GetMessages(ChatScope scope)
    {
        return GetMessages(ChatConversationKeys.ForScope(scope));
    }

    /// <summary>
    /// Builds a new list on each call. A null or blank key means "normal", and " skill:task " is
    /// trimmed to "skill:task" before comparing.
    /// </summary>
    public IReadOnlyList<ChatMessageData> GetMessages(string conversationKey)
    {
        string normalizedKey = ChatConversationKeys.Normalize(conversationKey);
        List<ChatMessageData> result = new List<ChatMessageData>();
        List<ChatMessageData> allMessages = mCurrentSession?.Messages;
        if (allMessages == null)
        {
            return result;
        }

        for (int i = 0; i < allMessages.Count; i++)
        {
            ChatMessageData msg = allMessages[i];
            if (msg == null)
            {
                continue;
            }

            // Compares through ResolveMessageConversationKey, so a message with a blank stored key
            // is still matched by its skill id or scope.
            if (ResolveMessageConversationKey(msg) == normalizedKey)
            {
                result.Add(msg);
            }
        }
        return result;
    }

    /// <summary>
    /// 设置当前输入框期望发往哪个 scope。
    /// 上层 UI 切换技能 / 输入框模式时同步调用。
    /// </summary>
    public void SetCurrentScope(ChatScope scope)
    {
        CurrentScope = scope;
        CurrentConversationKey = ChatConversationKeys.ForScope(scope);
    }

    /// <summary>
    /// Example: "skill:slot1" updates only the key and keeps CurrentScope, while "" or "  " becomes
    /// "normal" and also sets CurrentScope to Normal.
    /// </summary>
    public void SetCurrentConversationKey(string conversationKey)
    {
        CurrentConversationKey = ChatConversationKeys.Normalize(conversationKey);
        if (CurrentConversationKey == ChatConversationKeys.Normal)
        {
            CurrentScope = ChatScope.Normal;
        }
    }

    /// <summary>
    /// Sets the scope exactly as given; it is not derived from the key.
    /// </summary>
    public void SetCurrentConversationKey(string conversationKey, ChatScope legacyScope)
    {
        CurrentConversationKey = ChatConversationKeys.Normalize(conversationKey);
        CurrentScope = legacyScope;
    }

    /// <summary>
    /// True as soon as any non-null message has non-whitespace text, sticker or emotion, or has
    /// audio. A session holding only empty streaming placeholders returns false.
    /// </summary>
    public bool HasDisplayMessages()
    {
        List<ChatMessageData> messages = mCurrentSession?.Messages;
        if (messages == null || messages.Count <= 0)
        {
            return false;
        }

        for (int i = 0; i < messages.Count; i++)
        {
            ChatMessageData msg = messages[i];
            if (msg == null)
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(msg.Text)
                || !string.IsNullOrWhiteSpace(msg.Sticker)
                || !string.IsNullOrWhiteSpace(msg.Emotion)
                || msg.HasAudio)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns null for an empty id or for an id not indexed in the current session.
    /// </summary>
    public ChatMessageData GetMessage(string localId)
    {
        if (string.IsNullOrEmpty(localId))
        {
            return null;
        }

        ChatMessageData msg;
        mMessageByLocalId.TryGetValue(localId, out msg);
        return msg;
    }

    /// <summary>
    /// Indexes and pending queues are cleared along with the messages, so request ids from the old
    /// session cannot attach later events to messages that are gone. The reset event is sent only
    /// after scope and key are back to Normal.
    /// </summary>
    public void ResetSession(string sessionId = "")
    {
        mCurrentSession = new ChatSessionData
        {
            SessionId = string.IsNullOrEmpty(sessionId) ? "local_session" : sessionId
        };
        ClearRuntimeIndexes();

        CurrentScope = ChatScope.Normal;
        CurrentConversationKey = ChatConversationKeys.Normal;
        this.SendEvent(new AIChatSessionResetEvent
        {
            SessionId = mCurrentSession.SessionId
        });
    }

    /// <summary>
    /// Loads history into a fresh session. RegisterMessageIndexes re-creates request routes, so
    /// later events with a historical request id attach to the loaded message. Null entries are
    /// skipped. Only the single reset event is sent, with no per-message added events.
    /// </summary>
    public void ReplaceSessionFromHistory(IReadOnlyList<ChatMessageData> messages, string sessionId = "")
    {
        mCurrentSession = new ChatSessionData
        {
            SessionId = string.IsNullOrEmpty(sessionId) ? "local_session" : sessionId
        };
        ClearRuntimeIndexes();

        CurrentScope = ChatScope.Normal;
        CurrentConversationKey = ChatConversationKeys.Normal;
        if (messages != null)
        {
            for (int i = 0; i < messages.Count; i++)
            {
                // NormalizeHistoryMessage changes the passed instance in place, so the caller's
                // objects are the ones stored and modified.
                ChatMessageData msg = NormalizeHistoryMessage(messages[i]);
                if (msg == null)
                {
                    continue;
                }

                mCurrentSession.Messages.Add(msg);
                RegisterMessageIndexes(msg);
            }
        }

        this.SendEvent(new AIChatSessionResetEvent
        {
            SessionId = mCurrentSession.SessionId
        });
    }

    /// <summary>
    /// No request id is passed, so this message always goes through the pending FIFO path using the
    /// current key and scope.
    /// </summary>
    public ChatMessageData AddUserMessage(string text, string sticker)
    {
        return AddUserMessage(text, sticker, string.Empty, string.Empty, CurrentConversationKey, CurrentScope);
    }

    /// <summary>
    /// 记录用户发出的消息。如果 requestId 不为空，则会把它登记为 requestId
    /// 对应的用户轮次。若上层暂未生成 requestId，调用 ConfirmUserMessageBySTT
    /// 时会按 FIFO 与 stt.asr_final 绑定。
    /// </summary>
    public ChatMessageData AddUserMessage(string text, string sticker, string requestId, string skillId, ChatScope scope)
    {
        // The skill id takes precedence over the scope. Example: skill "task" with Skill1 gives
        // "skill:task", while an empty skill with Skill1 gives "skill:slot1".
        string conversationKey = ChatConversationKeys.FromSkillOrFallback(
            skillId,
            ChatConversationKeys.ForScope(scope));
        return AddUserMessage(text, sticker, requestId, skillId, conversationKey, scope);
    }

    /// <summary>
    /// Sends only the added event through AddMessage; no update event follows.
    /// </summary>
    public ChatMessageData AddUserMessage(string text, string sticker, string requestId, string skillId, string conversationKey, ChatScope scope)
    {
        string normalizedKey = ChatConversationKeys.FromSkillOrFallback(skillId, conversationKey);
        ChatMessageData msg = new ChatMessageData
        {
            LocalId = Guid.NewGuid().ToString("N"),
            RequestId = requestId ?? string.Empty,
            SkillId = skillId ?? string.Empty,
            ConversationKey = normalizedKey,
            Scope = scope,
            Role = ChatRole.User,
            Text = text ?? string.Empty,
            Sticker = sticker ?? string.Empty,
            Emotion = string.Empty,
            State = ChatMessageState.Sent,
            CreatedAtTicks = DateTime.UtcNow.Ticks
        };

        AddMessage(msg);

        // With a request id the route is recorded immediately, so replies carrying that id land in
        // this message's conversation.
        if (!string.IsNullOrEmpty(msg.RequestId))
        {
            mUserLocalIdByRequestId[msg.RequestId] = msg.LocalId;
            mScopeByRequestId[msg.RequestId] = msg.Scope;
            mSkillIdByRequestId[msg.RequestId] = msg.SkillId ?? string.Empty;
            mConversationKeyByRequestId[msg.RequestId] = ResolveMessageConversationKey(msg);
        }
        else
        {
            // Without a request id, the three entries are queued in the same order, so the nth
            // later confirmation or assistant message claims the nth unrouted user turn.
            mPendingUserLocalIds.Enqueue(msg.LocalId);
            mPendingAssistantScopes.Enqueue(msg.Scope);
            mPendingAssistantConversationKeys.Enqueue(ResolveMessageConversationKey(msg));
        }

        return msg;
    }

    /// <summary>
    /// Records a route before any message exists for the request. A null or blank id is ignored,
    /// and the id is stored trimmed. Example: skill "memo" gives "skill:memo" whatever key is
    /// passed, while an empty skill with a blank key gives "normal".
    /// </summary>
    public void BindRequestRoute(string requestId, string skillId, string conversationKey, ChatScope scope)
    {
        if (string.IsNullOrWhiteSpace(requestId))
        {
            return;
        }

        string key = requestId.Trim();
        string safeSkillId = skillId ?? string.Empty;
        string normalizedKey = ChatConversationKeys.FromSkillOrFallback(safeSkillId, conversationKey);
        mScopeByRequestId[key] = scope;
        mSkillIdByRequestId[key] = safeSkillId;
        mConversationKeyByRequestId[key] = normalizedKey;
    }

    /// <summary>
    /// Returns false, with an empty skill, "normal" and Normal, when the request has no recorded
    /// key.
    /// </summary>
    public bool TryGetRequestRoute(string requestId, out string skillId, out string conversationKey, out ChatScope scope)
    {
        return TryResolveRequestRoute(requestId, out skillId, out conversationKey, out scope);
    }

    public ChatMessageData ConfirmUserMessageBySTT(string requestId, string sessionId, string text)
    {
        return ConfirmUserMessageBySTT(
            requestId,
            sessionId,
            text,
            string.Empty,
            CurrentConversationKey,
            CurrentScope);
    }

    public ChatMessageData ConfirmUserMessageBySTT(
        string requestId,
        string sessionId,
        string text,
        string skillId,
        ChatScope fallbackScope)
    {
        string fallbackConversationKey = ChatConversationKeys.FromSkillOrFallback(
            skillId,
            ChatConversationKeys.ForScope(fallbackScope));
        return ConfirmUserMessageBySTT(
            requestId,
            sessionId,
            text,
            skillId,
            fallbackConversationKey,
            fallbackScope);
    }

    /// <summary>
    /// Resolution order: a recorded route overrides the caller's values; then the user message
    /// already mapped to the request id is reused; then, only if the request is unrouted, the
    /// oldest pending typed message is used; otherwise a new user message is created.
    /// </summary>
    public ChatMessageData ConfirmUserMessageBySTT(
        string requestId,
        string sessionId,
        string text,
        string skillId,
        string fallbackConversationKey,
        ChatScope fallbackScope)
    {
        ChatMessageData msg = null;
        string localId;
        string pendingLocalId = string.Empty;
        bool attachedByRequestId = false;
        string requestSkillId;
        string requestConversationKey;
        ChatScope requestScope;
        bool hasRequestRoute = TryResolveRequestRoute(
            requestId,
            out requestSkillId,
            out requestConversationKey,
            out requestScope);
        if (hasRequestRoute)
        {
            // The caller's skill, key and scope are replaced, so a routed request ignores the
            // fallbacks entirely.
            skillId = requestSkillId;
            fallbackConversationKey = requestConversationKey;
            fallbackScope = requestScope;
        }

        if (!string.IsNullOrEmpty(requestId) && mUserLocalIdByRequestId.TryGetValue(requestId, out localId))
        {
            attachedByRequestId = true;
            msg = GetMessage(localId);
        }

        // A routed request never consumes the pending queue, so queued typed turns stay available
        // for unrouted confirmations.
        if (msg == null && !hasRequestRoute && mPendingUserLocalIds.Count > 0)
        {
            pendingLocalId = mPendingUserLocalIds.Dequeue();
            // A requestId routes this turn's replies from here on, so its queued scope and key are
            // used up with it.
            if (!string.IsNullOrEmpty(requestId) && mPendingAssistantScopes.Count > 0)
            {
                mPendingAssistantScopes.Dequeue();
            }
            if (!string.IsNullOrEmpty(requestId) && mPendingAssistantConversationKeys.Count > 0)
            {
                mPendingAssistantConversationKeys.Dequeue();
            }
            // May be null if the queued id is no longer indexed, in which case the next block
            // creates a fresh message.
            msg = GetMessage(pendingLocalId);
        }

        // Covers recognized speech with no typed counterpart. AddMessage sends the added event
        // here, and NotifyUpdated below sends an update event as well.
        if (msg == null)
        {
            msg = new ChatMessageData
            {
                LocalId = Guid.NewGuid().ToString("N"),
                SkillId = skillId ?? string.Empty,
                ConversationKey = ChatConversationKeys.FromSkillOrFallback(skillId, fallbackConversationKey),
                Scope = fallbackScope,
                Role = ChatRole.User,
                Text = text ?? string.Empty,
                State = ChatMessageState.Sent,
                CreatedAtTicks = DateTime.UtcNow.Ticks
            };

            AddMessage(msg);
        }

        msg.RequestId = requestId ?? string.Empty;
        msg.SessionId = sessionId ?? string.Empty;
        // The skill is overwritten only when routed or when the caller supplies one, so an empty
        // skill never clears a typed message's skill.
        if (hasRequestRoute || !string.IsNullOrEmpty(skillId))
        {
            msg.SkillId = skillId ?? string.Empty;
        }

        // A routed request takes its scope and key from the route. A message reached from the
        // queue or newly created keeps its key unless that key is blank or a skill id was given.
        if (hasRequestRoute)
        {
            msg.Scope = fallbackScope;
            msg.ConversationKey = ChatConversationKeys.Normalize(fallbackConversationKey);
        }
        else if (!attachedByRequestId)
        {
            if (string.IsNullOrWhiteSpace(msg.ConversationKey)
                || !string.IsNullOrWhiteSpace(skillId))
            {
                msg.ConversationKey = ChatConversationKeys.FromSkillOrFallback(
                    skillId,
                    fallbackConversationKey);
            }
        }
        // Empty recognized text keeps whatever text the message already had; non-empty text
        // replaces it.
        if (!string.IsNullOrEmpty(text))
        {
            msg.Text = text;
        }

        // Records the route from the message's final values, so assistant replies with this
        // request id follow the user turn's conversation.
        if (!string.IsNullOrEmpty(requestId))
        {
            mUserLocalIdByRequestId[requestId] = msg.LocalId;
            mScopeByRequestId[requestId] = msg.Scope;
            mSkillIdByRequestId[requestId] = msg.SkillId ?? string.Empty;
            mConversationKeyByRequestId[requestId] = ResolveMessageConversationKey(msg);
        }

        // A non-empty server session id becomes the session's id; an empty one leaves it
        // unchanged.
        if (!string.IsNullOrEmpty(sessionId))
        {
            mCurrentSession.SessionId = sessionId;
        }

        NotifyUpdated(msg);
        return msg;
    }

    public ChatMessageData StartAssistantMessage(string requestId, string sessionId)
    {
        return StartAssistantMessage(
            requestId,
            sessionId,
            string.Empty,
            CurrentConversationKey,
            CurrentScope);
    }

    public ChatMessageData StartAssistantMessage(string requestId, string sessionId, string skillId, ChatScope fallbackScope)
    {
        string fallbackConversationKey = ChatConversationKeys.FromSkillOrFallback(
            skillId,
            ChatConversationKeys.ForScope(fallbackScope));
        return StartAssistantMessage(requestId, sessionId, skillId, fallbackConversationKey, fallbackScope);
    }

    /// <summary>
    /// Marks the message Streaming unless it is already Completed, so a late start event does not
    /// reopen a finished reply.
    /// </summary>
    public ChatMessageData StartAssistantMessage(string requestId, string sessionId, string skillId, string fallbackConversationKey, ChatScope fallbackScope)
    {
        ChatMessageData msg = GetOrCreateAssistantMessage(requestId, skillId, fallbackConversationKey, fallbackScope);
        msg.SessionId = sessionId ?? string.Empty;
        // For a routed request, the route's skill set at creation is kept and the caller's skill
        // is ignored.
        if (!HasRequestRoute(requestId) && !string.IsNullOrEmpty(skillId))
        {
            msg.SkillId = skillId;
        }

        if (msg.State != ChatMessageState.Completed)
        {
            msg.State = ChatMessageState.Streaming;
        }

        if (!string.IsNullOrEmpty(sessionId))
        {
            mCurrentSession.SessionId = sessionId;
        }

        NotifyUpdated(msg);
        return msg;
    }

    /// <summary>
    /// All overloads without a segment index write to segment 0.
    /// </summary>
    public ChatMessageData AppendAssistantSentence(string requestId, string text, string emotion)
    {
        return AppendAssistantSentence(
            requestId,
            text,
            emotion,
            0,
            string.Empty,
            CurrentConversationKey,
            CurrentScope);
    }

    public ChatMessageData AppendAssistantSentence(string requestId, string text, string emotion, string skillId, ChatScope fallbackScope)
    {
        string fallbackConversationKey = ChatConversationKeys.FromSkillOrFallback(
            skillId,
            ChatConversationKeys.ForScope(fallbackScope));
        return AppendAssistantSentence(requestId, text, emotion, skillId, fallbackConversationKey, fallbackScope);
    }

    public ChatMessageData AppendAssistantSentence(
        string requestId,
        string text,
        string emotion,
        string skillId,
        string fallbackConversationKey,
        ChatScope fallbackScope)
    {
        return AppendAssistantSentence(
            requestId,
            text,
            emotion,
            0,
            skillId,
            fallbackConversationKey,
            fallbackScope);
    }

    /// <summary>
    /// Always sets Streaming, even on a message that was Completed. Text goes to the segment and to
    /// the whole-message Text. Example: "Hi" on segment 0, then " there" on segment 1, gives Text
    /// "Hi there" and two segments.
    /// </summary>
    public ChatMessageData AppendAssistantSentence(
        string requestId,
        string text,
        string emotion,
        int segmentIndex,
        string skillId,
        string fallbackConversationKey,
        ChatScope fallbackScope)
    {
        ChatMessageData msg = GetOrCreateAssistantMessage(
            requestId,
            skillId,
            fallbackConversationKey,
            fallbackScope);
        msg.State = ChatMessageState.Streaming;

        if (!string.IsNullOrEmpty(text))
        {
            msg.AppendSegmentText(segmentIndex, text);
        }

        if (!string.IsNullOrEmpty(emotion))
        {
            // The message-level emotion follows the most recent non-empty emotion from any
            // segment.
            msg.Emotion = emotion;
            msg.SetSegmentEmotion(segmentIndex, emotion);
        }

        NotifyUpdated(msg);
        return msg;
    }

    /// <summary>
    /// Same as AppendAssistantSentence without text. A segment is created only when the emotion is
    /// non-empty, but the state is set to Streaming and an update is sent either way.
    /// </summary>
    public ChatMessageData SetAssistantSegmentEmotion(
        string requestId,
        int segmentIndex,
        string emotion,
        string skillId,
        string fallbackConversationKey,
        ChatScope fallbackScope)
    {
        ChatMessageData msg = GetOrCreateAssistantMessage(
            requestId,
            skillId,
            fallbackConversationKey,
            fallbackScope);
        msg.State = ChatMessageState.Streaming;

        if (!string.IsNullOrEmpty(emotion))
        {
            msg.Emotion = emotion;
            msg.SetSegmentEmotion(segmentIndex, emotion);
        }

        NotifyUpdated(msg);
        return msg;
    }

    public ChatMessageData AppendAssistantStreamingText(string requestId, string text)
    {
        return AppendAssistantStreamingText(
            requestId,
            text,
            0,
            string.Empty,
            CurrentConversationKey,
            CurrentScope);
    }

    public ChatMessageData AppendAssistantStreamingText(string requestId, string text, string skillId, ChatScope fallbackScope)
    {
        string fallbackConversationKey = ChatConversationKeys.FromSkillOrFallback(
            skillId,
            ChatConversationKeys.ForScope(fallbackScope));
        return AppendAssistantStreamingText(requestId, text, skillId, fallbackConversationKey, fallbackScope);
    }

    public ChatMessageData AppendAssistantStreamingText(
        string requestId,
        string text,
        string skillId,
        string fallbackConversationKey,
        ChatScope fallbackScope)
    {
        return AppendAssistantStreamingText(requestId, text, 0, skillId, fallbackConversationKey, fallbackScope);
    }

    /// <summary>
    /// Text-only variant of AppendAssistantSentence; empty text still marks the message Streaming
    /// and sends an update.
    /// </summary>
    public ChatMessageData AppendAssistantStreamingText(
        string requestId,
        string text,
        int segmentIndex,
        string skillId,
        string fallbackConversationKey,
        ChatScope fallbackScope)
    {
        ChatMessageData msg = GetOrCreateAssistantMessage(
            requestId,
            skillId,
            fallbackConversationKey,
            fallbackScope);
        msg.State = ChatMessageState.Streaming;

        if (!string.IsNullOrEmpty(text))
        {
            msg.AppendSegmentText(segmentIndex, text);
        }

        NotifyUpdated(msg);
        return msg;
    }

    public ChatMessageData ReplaceAssistantStreamingText(string requestId, string text)
    {
        return ReplaceAssistantStreamingText(
            requestId,
            text,
            string.Empty,
            CurrentConversationKey,
            CurrentScope);
    }

    public ChatMessageData ReplaceAssistantStreamingText(string requestId, string text, string skillId, ChatScope fallbackScope)
    {
        string fallbackConversationKey = ChatConversationKeys.FromSkillOrFallback(
            skillId,
            ChatConversationKeys.ForScope(fallbackScope));
        return ReplaceAssistantStreamingText(requestId, text, skillId, fallbackConversationKey, fallbackScope);
    }

    /// <summary>
    /// Replaces the whole Text and completes the message and every segment. Segment texts are left
    /// as they are, so they can differ from Text afterward.
    /// </summary>
    public ChatMessageData ReplaceAssistantStreamingText(
        string requestId,
        string text,
        string skillId,
        string fallbackConversationKey,
        ChatScope fallbackScope)
    {
        ChatMessageData msg = GetOrCreateAssistantMessage(
            requestId,
            skillId,
            fallbackConversationKey,
            fallbackScope);
        msg.State = ChatMessageState.Completed;
        msg.Text = text ?? string.Empty;
        msg.SetSegmentsState(ChatMessageState.Completed);
        NotifyUpdated(msg);
        return msg;
    }

    public ChatMessageData SetAssistantSticker(string requestId, string sticker)
    {
        return SetAssistantSticker(requestId, sticker, string.Empty, CurrentConversationKey, CurrentScope);
    }

    public ChatMessageData SetAssistantSticker(string requestId, string sticker, string skillId, ChatScope fallbackScope)
    {
        string fallbackConversationKey = ChatConversationKeys.FromSkillOrFallback(
            skillId,
            ChatConversationKeys.ForScope(fallbackScope));
        return SetAssistantSticker(requestId, sticker, skillId, fallbackConversationKey, fallbackScope);
    }

    /// <summary>
    /// A null sticker clears it to empty; the message state is not changed.
    /// </summary>
    public ChatMessageData SetAssistantSticker(string requestId, string sticker, string skillId, string fallbackConversationKey, ChatScope fallbackScope)
    {
        ChatMessageData msg = GetOrCreateAssistantMessage(requestId, skillId, fallbackConversationKey, fallbackScope);
        msg.Sticker = sticker ?? string.Empty;
        NotifyUpdated(msg);
        return msg;
    }

    public ChatMessageData MarkAssistantAudioReceived(string requestId)
    {
        return MarkAssistantAudioReceived(
            requestId,
            0,
            string.Empty,
            CurrentConversationKey,
            CurrentScope);
    }

    public ChatMessageData MarkAssistantAudioReceived(string requestId, string skillId, ChatScope fallbackScope)
    {
        string fallbackConversationKey = ChatConversationKeys.FromSkillOrFallback(
            skillId,
            ChatConversationKeys.ForScope(fallbackScope));
        return MarkAssistantAudioReceived(requestId, skillId, fallbackConversationKey, fallbackScope);
    }

    public ChatMessageData MarkAssistantAudioReceived(
        string requestId,
        string skillId,
        string fallbackConversationKey,
        ChatScope fallbackScope)
    {
        return MarkAssistantAudioReceived(requestId, 0, skillId, fallbackConversationKey, fallbackScope);
    }

    /// <summary>
    /// Creates the segment if needed and sets the audio flag on both the segment and the message,
    /// without changing the state.
    /// </summary>
    public ChatMessageData MarkAssistantAudioReceived(
        string requestId,
        int segmentIndex,
        string skillId,
        string fallbackConversationKey,
        ChatScope fallbackScope)
    {
        ChatMessageData msg = GetOrCreateAssistantMessage(requestId, skillId, fallbackConversationKey, fallbackScope);
        msg.MarkSegmentAudioReceived(segmentIndex);
        NotifyUpdated(msg);
        return msg;
    }

    public ChatMessageData CompleteAssistantMessage(string requestId)
    {
        return CompleteAssistantMessage(requestId, string.Empty, CurrentConversationKey, CurrentScope);
    }

    public ChatMessageData CompleteAssistantMessage(string requestId, string skillId, ChatScope fallbackScope)
    {
        string fallbackConversationKey = ChatConversationKeys.FromSkillOrFallback(
            skillId,
            ChatConversationKeys.ForScope(fallbackScope));
        return CompleteAssistantMessage(requestId, skillId, fallbackConversationKey, fallbackScope);
    }

    /// <summary>
    /// Completes the message and all its segments. A later append for the same request sets it back
    /// to Streaming.
    /// </summary>
    public ChatMessageData CompleteAssistantMessage(
        string requestId,
        string skillId,
        string fallbackConversationKey,
        ChatScope fallbackScope)
    {
        ChatMessageData msg = GetOrCreateAssistantMessage(requestId, skillId, fallbackConversationKey, fallbackScope);
        msg.State = ChatMessageState.Completed;
        msg.SetSegmentsState(ChatMessageState.Completed);
        NotifyUpdated(msg);
        return msg;
    }

    /// <summary>
    /// Reuses the message mapped to the request id if it is still indexed. With an empty request id
    /// it always creates a new, unmapped message, so each such event produces its own message.
    /// </summary>
    private ChatMessageData GetOrCreateAssistantMessage(
        string requestId,
        string skillId,
        string fallbackConversationKey,
        ChatScope fallbackScope)
    {
        if (!string.IsNullOrEmpty(requestId) && mAssistantLocalIdByRequestId.TryGetValue(requestId, out string localId))
        {
            ChatMessageData existing = GetMessage(localId);
            if (existing != null)
            {
                return existing;
            }
        }

        // 上层允许先用 AppendAssistantSentence(不经过 StartAssistantMessage),
        // 我们仍要把它登记到 requestId 映射里，避免后续同一 requestId
        // 触发重复消息并通过事件总线通知 UI。
        ChatMessageData msg = new ChatMessageData
        {
            LocalId = Guid.NewGuid().ToString("N"),
            RequestId = requestId ?? string.Empty,
            SkillId = ResolveAssistantSkillId(requestId, skillId),
            ConversationKey = ResolveAssistantConversationKey(requestId, skillId, fallbackConversationKey),
            Scope = ResolveAssistantScope(requestId, fallbackScope),
            Role = ChatRole.Assistant,
            Text = string.Empty,
            Emotion = string.Empty,
            Sticker = string.Empty,
            State = ChatMessageState.Streaming,
            CreatedAtTicks = DateTime.UtcNow.Ticks
        };

        AddMessage(msg);
        // Registers the new message and its route so that every later event for this request
        // reaches it.
        if (!string.IsNullOrEmpty(requestId))
        {
            mAssistantLocalIdByRequestId[requestId] = msg.LocalId;
            mScopeByRequestId[requestId] = msg.Scope;
            mSkillIdByRequestId[requestId] = msg.SkillId ?? string.Empty;
            mConversationKeyByRequestId[requestId] = ResolveMessageConversationKey(msg);
        }
        return msg;
    }

    /// <summary>
    /// Order: the request's route, then the head of the pending scope queue, then the fallback. An
    /// unrouted request id still consumes a queued scope.
    /// </summary>
    private ChatScope ResolveAssistantScope(string requestId, ChatScope fallbackScope)
    {
        if (!string.IsNullOrEmpty(requestId) && mScopeByRequestId.TryGetValue(requestId, out ChatScope mappedScope))
        {
            return mappedScope;
        }

        if (mPendingAssistantScopes.Count > 0)
        {
            return mPendingAssistantScopes.Dequeue();
        }

        return fallbackScope;
    }

    /// <summary>
    /// Order: the route's skill, then the caller's skill, then empty.
    /// </summary>
    private string ResolveAssistantSkillId(string requestId, string skillId)
    {
        if (!string.IsNullOrEmpty(requestId) && mSkillIdByRequestId.TryGetValue(requestId, out string mappedSkillId))
        {
            return mappedSkillId ?? string.Empty;
        }

        if (!string.IsNullOrEmpty(skillId))
        {
            return skillId;
        }

        return string.Empty;
    }

    /// <summary>
    /// Order: route key, caller skill, pending key, fallback. Example: with no route, no skill and
    /// "skill:slot1" queued, the result is "skill:slot1"; with skill "task" it is "skill:task" and
    /// the queued key stays in place.
    /// </summary>
    private string ResolveAssistantConversationKey(string requestId, string skillId, string fallbackConversationKey)
    {
        if (!string.IsNullOrEmpty(requestId) && mConversationKeyByRequestId.TryGetValue(requestId, out string mappedConversationKey))
        {
            return ChatConversationKeys.Normalize(mappedConversationKey);
        }

        if (!string.IsNullOrEmpty(skillId))
        {
            return ChatConversationKeys.ForSkill(skillId);
        }

        if (mPendingAssistantConversationKeys.Count > 0)
        {
            return ChatConversationKeys.Normalize(mPendingAssistantConversationKeys.Dequeue());
        }

        return ChatConversationKeys.Normalize(fallbackConversationKey);
    }

    /// <summary>
    /// A request counts as routed only by its presence in the key map, matching
    /// TryResolveRequestRoute.
    /// </summary>
    private bool HasRequestRoute(string requestId)
    {
        return !string.IsNullOrEmpty(requestId) && mConversationKeyByRequestId.ContainsKey(requestId);
    }

    private bool TryResolveRequestRoute(string requestId, out string skillId, out string conversationKey, out ChatScope scope)
    {
        // Defaults are assigned first so the out values are set even when the method returns
        // false.
        skillId = string.Empty;
        conversationKey = ChatConversationKeys.Normal;
        scope = ChatScope.Normal;

        if (string.IsNullOrEmpty(requestId) || !mConversationKeyByRequestId.TryGetValue(requestId, out string mappedKey))
        {
            return false;
        }

        conversationKey = ChatConversationKeys.Normalize(mappedKey);
        if (mSkillIdByRequestId.TryGetValue(requestId, out string mappedSkillId))
        {
            skillId = mappedSkillId ?? string.Empty;
        }

        if (mScopeByRequestId.TryGetValue(requestId, out ChatScope mappedScope))
        {
            scope = mappedScope;
        }

        return true;
    }

    /// <summary>
    /// Uses the stored key trimmed; if it is blank, derives the key from the skill id and then the
    /// scope. Example: blank key, empty skill and Scope Memo give "skill:memo"; a null message
    /// gives "normal".
    /// </summary>
    private static string ResolveMessageConversationKey(ChatMessageData msg)
    {
        if (msg == null)
        {
            return ChatConversationKeys.Normal;
        }

        if (!string.IsNullOrWhiteSpace(msg.ConversationKey))
        {
            return ChatConversationKeys.Normalize(msg.ConversationKey);
        }

        return ChatConversationKeys.FromSkillOrFallback(
            msg.SkillId,
            ChatConversationKeys.ForScope(msg.Scope));
    }

    /// <summary>
    /// The key is normalized before storing, so the key-based filters compare trimmed values. The
    /// message is appended, indexed, and then announced.
    /// </summary>
    private void AddMessage(ChatMessageData msg)
    {
        if (msg != null)
        {
            msg.ConversationKey = ResolveMessageConversationKey(msg);
        }

        mCurrentSession.Messages.Add(msg);
        RegisterMessageIndexes(msg);
        this.SendEvent(new AIChatMessageAddedEvent
        {
            LocalId = msg.LocalId
        });
    }

    /// <summary>
    /// The event carries only the local id; listeners read the current data through GetMessage.
    /// </summary>
    private void NotifyUpdated(ChatMessageData msg)
    {
        this.SendEvent(new AIChatMessageUpdatedEvent
        {
            LocalId = msg.LocalId
        });
    }

    /// <summary>
    /// Clears only the indexes and pending queues; messages live in the session object and are
    /// dropped by replacing it.
    /// </summary>
    private void ClearRuntimeIndexes()
    {
        mMessageByLocalId.Clear();
        mAssistantLocalIdByRequestId.Clear();
        mUserLocalIdByRequestId.Clear();
        mScopeByRequestId.Clear();
        mSkillIdByRequestId.Clear();
        mConversationKeyByRequestId.Clear();
        mPendingUserLocalIds.Clear();
        mPendingAssistantScopes.Clear();
        mPendingAssistantConversationKeys.Clear();
    }

    /// <summary>
    /// Messages without a local id are not indexed. Only messages with a request id get request
    /// mappings, and role picks the assistant or user map. A later message with the same request id
    /// overwrites the route.
    /// </summary>
    private void RegisterMessageIndexes(ChatMessageData msg)
    {
        if (msg == null || string.IsNullOrEmpty(msg.LocalId))
        {
            return;
        }

        mMessageByLocalId[msg.LocalId] = msg;
        if (string.IsNullOrEmpty(msg.RequestId))
        {
            return;
        }

        if (msg.Role == ChatRole.Assistant)
        {
            mAssistantLocalIdByRequestId[msg.RequestId] = msg.LocalId;
        }
        else if (msg.Role == ChatRole.User)
        {
            mUserLocalIdByRequestId[msg.RequestId] = msg.LocalId;
        }

        mScopeByRequestId[msg.RequestId] = msg.Scope;
        mSkillIdByRequestId[msg.RequestId] = msg.SkillId ?? string.Empty;
        mConversationKeyByRequestId[msg.RequestId] = ResolveMessageConversationKey(msg);
    }

    /// <summary>
    /// Fills nulls, assigns a local id when one is missing, sets user messages to Sent and all
    /// other roles to Completed, and applies that state to every segment.
    /// </summary>
    private static ChatMessageData NormalizeHistoryMessage(ChatMessageData msg)
    {
        if (msg == null)
        {
            return null;
        }

        if (string.IsNullOrEmpty(msg.LocalId))
        {
            msg.LocalId = Guid.NewGuid().ToString("N");
        }

        msg.RequestId = msg.RequestId ?? string.Empty;
        msg.SkillId = msg.SkillId ?? string.Empty;
        // 远程历史记录按排除法分桶：SkillId 为空属于 memo/普通聊天的历史，
        // SkillId 非空属于对应 skill。这样新建 app、重新打开窗口或通过远程
        // UI 查询时，都能用同一套逻辑过滤出目标对话。
        msg.ConversationKey = ChatConversationKeys.ForSkill(msg.SkillId);
        // 历史远程数据只保留了 skillId，不应该还原成“发送缓冲”的 Scope。
        // 否则再次点击同一个技能页签时，CreateSkillSession(scopeFilter) 会精确匹配 Skill1，
        // 导致同一份文本被过滤掉两次，中间窗口就会长期空白。
        msg.Scope = ChatScope.Normal;
        msg.Text = msg.Text ?? string.Empty;
        msg.Emotion = msg.Emotion ?? string.Empty;
        msg.Sticker = msg.Sticker ?? string.Empty;
        msg.Segments = msg.Segments ?? new List<ChatMessageSegmentData>();
        msg.State = msg.Role == ChatRole.User ? ChatMessageState.Sent : ChatMessageState.Completed;
        // A missing or non-positive timestamp is replaced with the current UTC ticks, which places
        // it at load time.
        if (msg.CreatedAtTicks <= 0)
        {
            msg.CreatedAtTicks = DateTime.UtcNow.Ticks;
        }
        msg.SetSegmentsState(msg.State);
        return msg;
    }

    /// <summary>
    /// Escapes CR and LF as literal "\r" and "\n", then cuts to 80 characters plus "..."; a
    /// 100-character line yields its first 80 characters followed by "...".
    /// </summary>
    private static string FormatTraceText(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        string compact = text.Replace("\r", "\\r").Replace("\n", "\\n");
        if (compact.Length > 80)
        {
            return compact.Substring(0, 80) + "...";
        }

        return compact;
    }
}

/// <summary>
/// Builds conversation keys: "skill:" plus a trimmed skill id, or "normal". Every other key in the
/// model is produced or normalized here.
/// </summary>
public static class ChatConversationKeys
{
    public const string Normal = "normal";
    private const string SkillPrefix = "skill:";

    /// <summary>
    /// Example: " task " gives "skill:task", while null, empty or whitespace gives "normal".
    /// </summary>
    public static string ForSkill(string skillId)
    {
        // 只信任 skillId 字段来判定技能桶；memo/普通聊天不得从 requestId 反推成
        // skill:memo，否则会把 memo 请求包广播到真实技能面板（例如 skill:task）。
        string safeSkillId = string.IsNullOrWhiteSpace(skillId)
            ? string.Empty
            : skillId.Trim();

        if (!string.IsNullOrEmpty(safeSkillId))
        {
            return SkillPrefix + safeSkillId;
        }

        return Normal;
    }

    /// <summary>
    /// Skill1 maps to "skill:slot1", Skill2 to "skill:slot2", and Memo to "skill:memo", the same
    /// key a skill id "memo" produces. Every other scope maps to "normal".
    /// </summary>
    public static string ForScope(ChatScope scope)
    {
        switch (scope)
        {
            case ChatScope.Skill1:
                return SkillPrefix + "slot1";
            case ChatScope.Skill2:
                return SkillPrefix + "slot2";
            case ChatScope.Memo:
                return ForSkill("memo");
            default:
                return Normal;
        }
    }

    /// <summary>
    /// Only trims; case is kept, and null or blank becomes "normal".
    /// </summary>
    public static string Normalize(string conversationKey)
    {
        if (!string.IsNullOrWhiteSpace(conversationKey))
        {
            return conversationKey.Trim();
        }

        return Normal;
    }

    /// <summary>
    /// A usable skill id always wins. Example: ("", " skill:slot2 ") gives "skill:slot2", while
    /// ("x", anything) gives "skill:x".
    /// </summary>
    public static string FromSkillOrFallback(string skillId, string fallbackConversationKey)
    {
        string skillKey = ForSkill(skillId);
        return skillKey == Normal ? Normalize(fallbackConversationKey) : skillKey;
    }
}

/// <summary>
/// One indexed part of a message, holding its own text, emotion, audio flag and state.
/// </summary>
[Serializable]
public class ChatMessageSegmentData
{
    public int SegmentIndex;
    public string Text;
    public string Emotion;
    public bool HasAudio;
    public ChatMessageState State;
}

/// <summary>
/// Text holds the whole message and grows with every appended segment text. Segments are kept in
/// ascending SegmentIndex order by GetOrCreateSegment.
/// </summary>
[Serializable]
public class ChatMessageData
{
    public string LocalId;
    public string RequestId;
    public string SkillId;
    public string ConversationKey;
    public string SessionId;
    public ChatScope Scope;
    public ChatRole Role;
    public string Text;
    public string Emotion;
    public string Sticker;
    public bool HasAudio;
    public ChatMessageState State;
    public long CreatedAtTicks;
    public List<ChatMessageSegmentData> Segments = new List<ChatMessageSegmentData>();

    /// <summary>
    /// A negative index is clamped to 0, and a null list is created. An existing segment with the
    /// index is returned, so an index never appears twice through this method. A new segment takes
    /// the message's current State and is inserted before the first larger index. Example: with
    /// indices [0,2], creating 1 inserts at position 1, giving [0,1,2].
    /// </summary>
    public ChatMessageSegmentData GetOrCreateSegment(int segmentIndex)
    {
        if (segmentIndex < 0)
        {
            segmentIndex = 0;
        }

        if (Segments == null)
        {
            Segments = new List<ChatMessageSegmentData>();
        }

        for (int i = 0; i < Segments.Count; i++)
        {
            ChatMessageSegmentData existing = Segments[i];
            if (existing != null && existing.SegmentIndex == segmentIndex)
            {
                return existing;
            }
        }

        ChatMessageSegmentData segment = new ChatMessageSegmentData
        {
            SegmentIndex = segmentIndex,
            Text = string.Empty,
            Emotion = string.Empty,
            HasAudio = false,
            State = State
        };

        int insertIndex = Segments.Count;
        for (int i = 0; i < Segments.Count; i++)
        {
            ChatMessageSegmentData existing = Segments[i];
            if (existing != null && existing.SegmentIndex > segmentIndex)
            {
                insertIndex = i;
                break;
            }
        }

        Segments.Insert(insertIndex, segment);
        return segment;
    }

    /// <summary>
    /// Empty text is ignored. Message Text grows in call order, not segment order: "B" on segment 1
    /// and then "A" on segment 0 gives Text "BA" while the segments read 0:"A", 1:"B".
    /// </summary>
    public void AppendSegmentText(int segmentIndex, string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        ChatMessageSegmentData segment = GetOrCreateSegment(segmentIndex);
        segment.Text += text;
        segment.State = State;
        Text += text;
    }

    /// <summary>
    /// An empty emotion is ignored and creates no segment.
    /// </summary>
    public void SetSegmentEmotion(int segmentIndex, string emotion)
    {
        if (string.IsNullOrEmpty(emotion))
        {
            return;
        }

        ChatMessageSegmentData segment = GetOrCreateSegment(segmentIndex);
        segment.Emotion = emotion;
    }

    /// <summary>
    /// Creates the segment if needed and sets the audio flag on both the segment and the message.
    /// </summary>
    public void MarkSegmentAudioReceived(int segmentIndex)
    {
        ChatMessageSegmentData segment = GetOrCreateSegment(segmentIndex);
        segment.HasAudio = true;
        HasAudio = true;
    }

    /// <summary>
    /// A null segment list is left alone, and null entries are skipped.
    /// </summary>
    public void SetSegmentsState(ChatMessageState state)
    {
        if (Segments == null)
        {
            return;
        }

        for (int i = 0; i < Segments.Count; i++)
        {
            if (Segments[i] != null)
            {
                Segments[i].State = state;
            }
        }
    }
}

/// <summary>
/// Serializable container for the session id and its ordered messages.
/// </summary>
[Serializable]
public class ChatSessionData
{
    public string SessionId;
    public List<ChatMessageData> Messages = new List<ChatMessageData>();
}
