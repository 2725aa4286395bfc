using System;
using System.Collections.Generic;
using QFramework;

/// <summary>
/// Text chat replies on the realtime socket: the user's transcript (chat.stt), the reply text
/// (chat.llm_partial pieces, then chat.llm_response) and its voice (chat.tts and the binary PCM
/// frames that follow its start). Everything is written to AITextChatStoreModel, whose events
/// drive the chat pages and ChatHistorySystem; the voice is played by AIVoiceSystem.
/// </summary>
public class AIChatRealtimeHandler : IRealtimeMessageHandler
{
    private static readonly string[] sMessageTypes =
    {
        AIRealtimeMessageType.ChatSTT,
        AIRealtimeMessageType.ChatTTS,
        AIRealtimeMessageType.ChatLLMPartial,
        AIRealtimeMessageType.ChatLLMResponse
    };

    private const int DefaultSampleRate = 16000;
    private const int DefaultChannels = 1;
    /// <summary>
    /// Reply states kept; older requests get no more messages.
    /// </summary>
    private const int MaxTrackedReplies = 64;

    private readonly IArchitecture mArchitecture;
    private readonly AITextChatStoreModel mStore;
    private readonly Dictionary<string, ReplyState> mReplies = new Dictionary<string, ReplyState>();
    private readonly Queue<string> mReplyOrder = new Queue<string>();
    /// <summary>
    /// The chat TTS stream the binary frames belong to; empty when none is open.
    /// </summary>
    private string mTtsRequestId = string.Empty;

    public string SessionId { get; private set; } = string.Empty;

    public IReadOnlyList<string> MessageTypes => sMessageTypes;

    public AIChatRealtimeHandler(IArchitecture architecture)
    {
        mArchitecture = architecture;
        mStore = architecture.GetModel<AITextChatStoreModel>();
    }

    private sealed class ReplyState
    {
        /// <summary>
        /// The reply text comes from the llm messages, or, when a spoken sentence came first, from
        /// the TTS sentences; the other source then only adds emotions.
        /// </summary>
        public bool HasLlmText;
        public bool HasSentenceText;
        public bool LlmDone;
        public bool TtsDone;
        public bool HasAssistantMessage;
        /// <summary>
        /// The assistant message is streaming and has not been finished yet.
        /// </summary>
        public bool Open;
        /// <summary>
        /// Set when a newer request interrupted this reply; its voice is no longer played.
        /// </summary>
        public bool VoiceMuted;
        public int Segment;
        public int AudioMarkedSegment = -1;
    }

    public void BindRequestRoute(string requestId, string skillId, string conversationKey, ChatScope scope)
    {
        mStore.BindRequestRoute(requestId, skillId, conversationKey, scope);
        GetReply(requestId);
    }

    public void NotifyUserTextSent(string text, string sticker, string requestId, string skillId, string conversationKey, ChatScope scope)
    {
        mStore.AddUserMessage(text, sticker, requestId, skillId, conversationKey, scope);
        mArchitecture.SendEvent(new AITextChatSentEvent
        {
            Text = text ?? string.Empty,
            Sticker = sticker ?? string.Empty
        });
        InterruptActiveVoiceForNewRequest(requestId);
    }

    /// <summary>
    /// A new request silences the voice of every earlier reply, including replies whose voice has
    /// not started yet.
    /// </summary>
    public void InterruptActiveVoiceForNewRequest(string requestId)
    {
        foreach (var pair in mReplies)
        {
            if (pair.Key != requestId && !pair.Value.TtsDone)
            {
                pair.Value.VoiceMuted = true;
            }
        }

        if (mTtsRequestId != requestId)
        {
            mTtsRequestId = string.Empty;
        }

        mArchitecture.GetSystem<AIVoiceSystem>()?.StopChatVoice();
    }

    public void Handle(AIRealtimeMessage message)
    {
        if (message == null)
        {
            return;
        }

        switch (message.type)
        {
            case AIRealtimeMessageType.ChatSTT:
                HandleStt(message.ToDataObject<WSSTTMessage>());
                break;
            case AIRealtimeMessageType.ChatTTS:
                HandleTts(message.ToDataObject<WSTTSMessage>());
                break;
            case AIRealtimeMessageType.ChatLLMPartial:
                HandleLlmPartial(message.ToDataObject<WSLLMPartialMessage>());
                break;
            case AIRealtimeMessageType.ChatLLMResponse:
                HandleLlmResponse(message.ToDataObject<WSLLMResponseMessage>());
                break;
        }
    }

    /// <summary>
    /// TTS PCM16 frames of the chat TTS stream that is open.
    /// </summary>
    public void HandleBinaryMessage(byte[] data)
    {
        if (data == null || data.Length == 0 || string.IsNullOrEmpty(mTtsRequestId))
        {
            return;
        }

        if (!mReplies.TryGetValue(mTtsRequestId, out var reply) || reply.VoiceMuted)
        {
            return;
        }

        mArchitecture.GetSystem<AIVoiceSystem>()?.AppendChatVoice(mTtsRequestId, data);
        MarkAudioReceived(mTtsRequestId, reply);
    }

    /// <summary>
    /// The chat voice stops and every reply still open is finished with the text it has, so no
    /// message stays streaming. Later audio of these replies is not played.
    /// </summary>
    public void HandleSocketDisconnected()
    {
        mTtsRequestId = string.Empty;
        mArchitecture.GetSystem<AIVoiceSystem>()?.StopChatVoice();
        foreach (var pair in mReplies)
        {
            var reply = pair.Value;
            reply.VoiceMuted = true;
            if (reply.Open)
            {
                Complete(pair.Key, reply);
            }
        }
    }

    /// <summary>
    /// Plays PCM16 as if it had arrived as the voice of a reply; the chat store is not touched.
    /// </summary>
    public void SimulateIncomingBinaryAudio(byte[] pcm, int sampleRate, int channels)
    {
        if (pcm == null || pcm.Length == 0)
        {
            return;
        }

        var voice = mArchitecture.GetSystem<AIVoiceSystem>();
        if (voice == null)
        {
            return;
        }

        var requestId = "simulated-" + Guid.NewGuid().ToString("N");
        voice.BeginChatVoice(requestId, sampleRate, channels);
        voice.AppendChatVoice(requestId, pcm);
        voice.EndChatVoice(requestId);
    }

    private void HandleStt(WSSTTMessage data)
    {
        if (data == null)
        {
            return;
        }

        UpdateSession(data.session_id);
        // A transcript the server marks as not for display is not shown.
        if (data.display == false)
        {
            return;
        }

        var requestId = data.request_id ?? string.Empty;
        // An empty transcript only confirms a message already sent; it never adds an empty one.
        if (string.IsNullOrWhiteSpace(data.text) && !HasUserMessage(requestId))
        {
            return;
        }

        ResolveRoute(requestId, data.skill_id, out var skillId, out var conversationKey, out var scope);
        mStore.ConfirmUserMessageBySTT(requestId, SessionId, data.text, skillId, conversationKey, scope);
        mArchitecture.SendEvent(new AITextChatSTTEvent
        {
            Text = data.text ?? string.Empty,
            SessionId = SessionId,
            RequestId = requestId
        });
    }

    private void HandleLlmPartial(WSLLMPartialMessage data)
    {
        if (data == null)
        {
            return;
        }

        var requestId = data.request_id ?? string.Empty;
        var reply = GetReply(requestId);
        reply.Segment = data.segment_index ?? reply.Segment;
        mArchitecture.SendEvent(new AITextChatLLMPartialEvent
        {
            Content = data.content ?? string.Empty,
            RequestId = requestId,
            SegmentIndex = reply.Segment
        });

        if (string.IsNullOrEmpty(data.content) || reply.HasSentenceText)
        {
            return;
        }

        ResolveRoute(requestId, data.skill_id, out var skillId, out var conversationKey, out var scope);
        reply.HasLlmText = true;
        Touch(reply);
        mStore.AppendAssistantStreamingText(requestId, data.content, reply.Segment, skillId, conversationKey, scope);
        Settle(requestId, reply);
    }

    /// <summary>
    /// The final reply: its text replaces what was streamed, and the message is finished.
    /// </summary>
    private void HandleLlmResponse(WSLLMResponseMessage data)
    {
        if (data == null)
        {
            return;
        }

        var requestId = data.request_id ?? string.Empty;
        var reply = GetReply(requestId);
        reply.LlmDone = true;
        ResolveRoute(requestId, data.skill_id, out var skillId, out var conversationKey, out var scope);
        if (!string.IsNullOrEmpty(data.content))
        {
            reply.HasLlmText = true;
            Touch(reply);
            mStore.ReplaceAssistantStreamingText(requestId, data.content, skillId, conversationKey, scope);
        }

        if (!string.IsNullOrEmpty(data.sticker))
        {
            Touch(reply);
            mStore.SetAssistantSticker(requestId, data.sticker, skillId, conversationKey, scope);
            mArchitecture.SendEvent(new AITextChatStickerEvent
            {
                Sticker = data.sticker
            });
        }

        if (reply.HasAssistantMessage)
        {
            Complete(requestId, reply);
        }
    }

    private void HandleTts(WSTTSMessage data)
    {
        // Pet bubble voices share chat.tts and are PetBubbleRealtimeHandler's.
        if (data == null || !PetBubbleSocketSystem.IsChatScene(data.scene))
        {
            return;
        }

        UpdateSession(data.session_id);
        var requestId = data.request_id ?? string.Empty;
        var reply = GetReply(requestId);
        switch (data.state)
        {
            case "start":
                HandleTtsStart(requestId, reply, data);
                break;
            case "sentence_start":
                HandleTtsSentence(requestId, reply, data);
                break;
            case "audio_chunk":
                HandleTtsAudioChunk(requestId, reply, data);
                break;
            case "stop":
                HandleTtsStop(requestId, reply);
                break;
        }
    }

    private void HandleTtsStart(string requestId, ReplyState reply, WSTTSMessage data)
    {
        ResolveRoute(requestId, data.skill_id, out var skillId, out var conversationKey, out var scope);
        // A reply already finished stays finished; the store does not reopen it on a late start.
        reply.Open = reply.Open || !reply.HasAssistantMessage;
        reply.HasAssistantMessage = true;
        mStore.StartAssistantMessage(requestId, SessionId, skillId, conversationKey, scope);
        mArchitecture.SendEvent(new AITextChatTTSStartEvent
        {
            SessionId = SessionId,
            RequestId = requestId
        });

        if (reply.VoiceMuted)
        {
            return;
        }

        mTtsRequestId = requestId;
        mArchitecture.GetSystem<AIVoiceSystem>()?.BeginChatVoice(
            requestId,
            data.sample_rate > 0 ? data.sample_rate : DefaultSampleRate,
            data.channels > 0 ? data.channels : DefaultChannels);
    }

    private void HandleTtsSentence(string requestId, ReplyState reply, WSTTSMessage data)
    {
        reply.Segment = data.segment_index ?? reply.Segment;
        mArchitecture.SendEvent(new AITextChatTTSSentenceEvent
        {
            Text = data.text ?? string.Empty,
            Emotion = data.emotion ?? string.Empty,
            SessionId = SessionId,
            RequestId = requestId,
            SegmentIndex = reply.Segment
        });

        ResolveRoute(requestId, data.skill_id, out var skillId, out var conversationKey, out var scope);
        if (!reply.HasLlmText && !string.IsNullOrEmpty(data.text))
        {
            reply.HasSentenceText = true;
            Touch(reply);
            mStore.AppendAssistantSentence(requestId, data.text, data.emotion, reply.Segment, skillId, conversationKey, scope);
        }
        else if (!string.IsNullOrEmpty(data.emotion))
        {
            Touch(reply);
            mStore.SetAssistantSegmentEmotion(requestId, reply.Segment, data.emotion, skillId, conversationKey, scope);
        }

        Settle(requestId, reply);
    }

    private void HandleTtsAudioChunk(string requestId, ReplyState reply, WSTTSMessage data)
    {
        if (reply.VoiceMuted || requestId != mTtsRequestId || string.IsNullOrEmpty(data.audio_base64))
        {
            return;
        }

        byte[] pcm;
        try
        {
            pcm = Convert.FromBase64String(data.audio_base64);
        }
        catch (FormatException)
        {
            return;
        }

        if (pcm.Length == 0)
        {
            return;
        }

        mArchitecture.GetSystem<AIVoiceSystem>()?.AppendChatVoice(requestId, pcm);
        MarkAudioReceived(requestId, reply);
    }

    private void HandleTtsStop(string requestId, ReplyState reply)
    {
        reply.TtsDone = true;
        if (requestId == mTtsRequestId)
        {
            mTtsRequestId = string.Empty;
            mArchitecture.GetSystem<AIVoiceSystem>()?.EndChatVoice(requestId);
        }

        mArchitecture.SendEvent(new AITextChatTTSStopEvent
        {
            SessionId = SessionId,
            RequestId = requestId
        });
        Settle(requestId, reply);
    }

    /// <summary>
    /// Sentences and emotions set the message streaming again, so a reply that is over is
    /// finished again after them. A reply is over with its llm_response, or, when its text came
    /// only from the spoken sentences, with the end of its voice.
    /// </summary>
    private void Settle(string requestId, ReplyState reply)
    {
        if (!reply.HasAssistantMessage)
        {
            return;
        }

        if (reply.Open && (reply.LlmDone || (reply.TtsDone && !reply.HasLlmText)))
        {
            Complete(requestId, reply);
        }
    }

    private static void Touch(ReplyState reply)
    {
        reply.HasAssistantMessage = true;
        reply.Open = true;
    }

    private void Complete(string requestId, ReplyState reply)
    {
        reply.Open = false;
        ResolveRoute(requestId, null, out var skillId, out var conversationKey, out var scope);
        mStore.CompleteAssistantMessage(requestId, skillId, conversationKey, scope);
    }

    /// <summary>
    /// Once per segment, so audio frames do not update the message for every frame.
    /// </summary>
    private void MarkAudioReceived(string requestId, ReplyState reply)
    {
        if (reply.AudioMarkedSegment == reply.Segment)
        {
            return;
        }

        reply.AudioMarkedSegment = reply.Segment;
        // The first touch creates the message, streaming.
        reply.Open = reply.Open || !reply.HasAssistantMessage;
        reply.HasAssistantMessage = true;
        ResolveRoute(requestId, null, out var skillId, out var conversationKey, out var scope);
        mStore.MarkAssistantAudioReceived(requestId, reply.Segment, skillId, conversationKey, scope);
    }

    /// <summary>
    /// A route bound when the request was sent wins; otherwise the skill the server names, falling
    /// back to the conversation the store currently shows.
    /// </summary>
    private void ResolveRoute(string requestId, string messageSkillId, out string skillId, out string conversationKey, out ChatScope scope)
    {
        if (mStore.TryGetRequestRoute(requestId, out skillId, out conversationKey, out scope))
        {
            return;
        }

        skillId = messageSkillId ?? string.Empty;
        conversationKey = ChatConversationKeys.FromSkillOrFallback(skillId, mStore.CurrentConversationKey);
        scope = mStore.CurrentScope;
    }

    private ReplyState GetReply(string requestId)
    {
        var key = requestId ?? string.Empty;
        if (mReplies.TryGetValue(key, out var reply))
        {
            return reply;
        }

        reply = new ReplyState();
        mReplies.Add(key, reply);
        mReplyOrder.Enqueue(key);
        while (mReplyOrder.Count > MaxTrackedReplies)
        {
            mReplies.Remove(mReplyOrder.Dequeue());
        }

        return reply;
    }

    private bool HasUserMessage(string requestId)
    {
        if (string.IsNullOrEmpty(requestId))
        {
            return false;
        }

        var messages = mStore.GetMessages();
        for (var i = messages.Count - 1; i >= 0; i--)
        {
            var msg = messages[i];
            if (msg != null && msg.Role == ChatRole.User && msg.RequestId == requestId)
            {
                return true;
            }
        }

        return false;
    }

    private void UpdateSession(string sessionId)
    {
        if (!string.IsNullOrEmpty(sessionId))
        {
            SessionId = sessionId;
        }
    }
}
