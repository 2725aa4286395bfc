/*
 * Sends pet clicks upstream under a cooldown and a pending lock, receives pet-bubble realtime
 * messages, and assembles dynamic bubbles from a prepare message plus a streamed TTS sequence.
 * PetBubbleRealtimeHandler routes three message types to PetBubbleSocketSystem and drops TTS
 * messages whose scene is not "pet_bubble". A fixed line is forwarded as an event that carries
 * only its line id. A dynamic bubble is collected per stream id until prepare, start and stop have
 * all arrived and audio chunks 1 through the total are present; one ready event then carries the
 * text and the joined audio. A click_response reply from either path releases the click lock.
 */
using System;
using System.Collections.Generic;
using QFramework;
using UnityEngine;

/// <summary>
/// 悬浮宠物冒泡文本场景的 WebSocket 协议定义和消息处理系统。
///
/// 服务器推送两类消息：
///   1. pet_bubble_message  — 固定冒泡：服务器只发 line_id + source，本地查表并播放本地语音；
///   2. pet_bubble_prepare  — 动态冒泡：文本 + source + TTS 数据包，现场播放。
/// </summary>
[Serializable]
public class WSPetClickData
{
}

[Serializable]
public class WSPetBubbleFixedLineData
{
    public string source;   // "timer" | "click_response"
    public string line_id;  // PetBubbleLineCfg.xlsx.id
}

[Serializable]
public class WSPetBubblePrepareData
{
    public string bubble_id;   // 本地查 PetBubbleDynamicCfg.id；服务器未知选择时为空
    public string source;      // "timer" | "click_response"
    public string request_id;
    public string stream_id;
    public string text;
}
/// <summary>
/// 悬浮宠物冒泡处理器（固定冒泡只收 line_id，本地查表 + 本地播放语音）。
/// </summary>
public class PetBubbleRealtimeHandler : IRealtimeMessageHandler
{
    /// <summary>
    /// "chat.tts" is claimed here as well, and HandleTts filters it by scene so only pet_bubble TTS
    /// reaches the system.
    /// </summary>
    private static readonly string[] sMessageTypes = new[]
    {
        "pet_bubble_message",
        "pet_bubble_prepare",
        "chat.tts"
    };

    private readonly PetBubbleSocketSystem mSystem;

    public PetBubbleRealtimeHandler(PetBubbleSocketSystem system)
    {
        mSystem = system;
    }

    public IReadOnlyList<string> MessageTypes => sMessageTypes;

    public void Handle(AIRealtimeMessage message)
    {
        if (message == null)
        {
            return;
        }

        // Any other type falls through the switch and is ignored.
        switch (message.type)
        {
            case "pet_bubble_message":
                HandleFixedLine(message);
                break;
            case "pet_bubble_prepare":
                HandlePrepare(message);
                break;
            case "chat.tts":
                HandleTts(message);
                break;
        }
    }

    private void HandleFixedLine(AIRealtimeMessage message)
    {
        WSPetBubbleFixedLineData data = message.ToDataObject<WSPetBubbleFixedLineData>();
        // If no system was supplied, the message is dropped. A null payload is passed on and
        // rejected by the system method.
        mSystem?.HandleFixedLineMessage(message.msgid, data);
    }

    private void HandlePrepare(AIRealtimeMessage message)
    {
        WSPetBubblePrepareData data = message.ToDataObject<WSPetBubblePrepareData>();
        mSystem?.HandlePrepareMessage(message.msgid, data);
    }

    private void HandleTts(AIRealtimeMessage message)
    {
        WSTTSMessage msg = message.ToDataObject<WSTTSMessage>();
        if (msg == null)
        {
            return;
        }
        if (!PetBubbleSocketSystem.IsPetBubbleScene(msg.scene))
        {
            return;
        }
        mSystem?.HandlePetBubbleTtsMessage(message.msgid, msg);
    }
}

/// <summary>
/// 负责点击上行、WebSocket 消息接收、动态 TTS 聚合。
/// </summary>
public class PetBubbleSocketSystem : AbstractSystem
{
    /// <summary>
    /// The cooldown separates successful click sends. The pending lock lapses after its timeout if
    /// no click_response arrives. The sample-rate and channel defaults apply when a TTS start omits
    /// them.
    /// </summary>
    private const float ClickCooldownSeconds = 2f;
    private const float ClickPendingTimeoutSeconds = 5f;
    private const int DefaultSampleRate = 16000;
    private const int DefaultChannels = 1;

    private AIChatSystem mChatSystem;

    /// <summary>
    /// All three click fields are measured in Time.unscaledTime seconds, so a changed time scale
    /// does not stretch the cooldown or the timeout.
    /// </summary>
    private float mNextAllowedClickTime;
    private bool mClickPending;
    private float mClickPendingExpireAt;

    /// <summary>
    /// Keyed by stream id with ordinal comparison. A task is removed when it is dispatched, when
    /// its text is empty, or when it has no chunk count; otherwise it stays until ResetSession.
    /// </summary>
    private readonly Dictionary<string, PendingDynamicBubbleTask> mTasksByStreamId =
        new Dictionary<string, PendingDynamicBubbleTask>(StringComparer.Ordinal);

    protected override void OnInit()
    {
        mChatSystem = this.GetSystem<AIChatSystem>();
    }

    protected override void OnDeinit()
    {
        mChatSystem = null;
        ResetSession();
    }

    /// <summary>
    /// Clears the click lock and the cooldown, and discards every partly assembled stream.
    /// </summary>
    public void ResetSession()
    {
        mClickPending = false;
        mClickPendingExpireAt = 0f;
        mNextAllowedClickTime = 0f;
        mTasksByStreamId.Clear();
    }

    public static bool IsPetBubbleScene(string scene)
    {
        return string.Equals(scene, "pet_bubble", StringComparison.Ordinal);
    }

    public static bool IsChatScene(string scene)
    {
        // Null, empty and whitespace-only scenes all count as chat.
        return string.IsNullOrWhiteSpace(scene)
            || string.Equals(scene, "chat", StringComparison.Ordinal);
    }

    public bool TrySendPetClick()
    {
        if (this.GetModel<SettingModel>().EnableInteractionSound.Value) {
            return false;
        }
        // A stale lock is expired before the checks below, so a lost reply blocks clicks for at
        // most the pending timeout.
        RefreshClickPendingTimeout();

        // Cooldown is checked before pending. Example: a click sent at t=10 sets the cooldown to
        // 12 and the lock to 15. A click at 11 reports "cooldown". A click at 13 with no reply
        // reports "pending". A click at 15.1 finds the lock expired and sends.
        if (Time.unscaledTime < mNextAllowedClickTime)
        {
            SendClickStateEvent(false, "cooldown");
            return false;
        }

        if (mClickPending)
        {
            SendClickStateEvent(false, "pending");
            return false;
        }

        if (!SendPetClickMessage())
        {
            SendClickStateEvent(false, "send_failed");
            return false;
        }

        // Lock and cooldown are set only after a successful send, so a failed send can be retried
        // immediately.
        mClickPending = true;
        mClickPendingExpireAt = Time.unscaledTime + ClickPendingTimeoutSeconds;
        mNextAllowedClickTime = Time.unscaledTime + ClickCooldownSeconds;
        SendClickStateEvent(true, "sent");
        return true;
    }

    public void HandleFixedLineMessage(string socketMessageId, WSPetBubbleFixedLineData data)
    {
        if (data == null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(data.line_id))
        {
            return;
        }

        // Only a click_response source releases the lock. This runs before the event is raised.
        ReleaseClickPendingIfNeeded(socketMessageId, data.source);

        this.SendEvent(new PetBubbleFixedLineReceivedEvent
        {
            MessageId = socketMessageId ?? string.Empty,
            Source = data.source ?? string.Empty,
            LineId = data.line_id
        });
    }

    public void HandlePrepareMessage(string socketMessageId, WSPetBubblePrepareData data)
    {
        if (data == null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(data.stream_id))
        {
            return;
        }

        // Prepare and TTS messages for one stream may arrive in either order, so whichever comes
        // first creates the task. Prepare then overwrites source and request id even if TTS set
        // them earlier.
        PendingDynamicBubbleTask task = GetOrCreateTask(data.stream_id);
        task.BubbleId = data.bubble_id ?? string.Empty;
        task.Source = data.source ?? string.Empty;
        task.RequestId = data.request_id ?? string.Empty;
        task.StreamId = data.stream_id;
        // Text from prepare always wins. A sentence_start only fills text that is still blank.
        task.Text = data.text ?? string.Empty;
        task.HasPrepare = true;

        ReleaseClickPendingIfNeeded(socketMessageId, task.Source);
        TryDispatchDynamicReady(task);
    }

    public void HandlePetBubbleTtsMessage(string socketMessageId, WSTTSMessage data)
    {
        if (data == null)
        {
            return;
        }

        string streamId = data.stream_id;
        if (string.IsNullOrWhiteSpace(streamId))
        {
            return;
        }

        // TTS fields overwrite request id and source only when they are non-blank, so they never
        // erase values from prepare.
        PendingDynamicBubbleTask task = GetOrCreateTask(streamId);
        task.StreamId = streamId;
        if (!string.IsNullOrWhiteSpace(data.request_id))
        {
            task.RequestId = data.request_id;
        }
        if (!string.IsNullOrWhiteSpace(data.source))
        {
            task.Source = data.source;
        }

        // An unknown state still creates or updates the task but triggers nothing else.
        switch (data.state)
        {
            case "start":
                HandleTtsStart(task, data);
                break;
            case "sentence_start":
                HandleTtsSentence(task, data);
                break;
            case "audio_chunk":
                HandleTtsAudioChunk(socketMessageId, task, data);
                break;
            case "stop":
                HandleTtsStop(task, data);
                break;
        }
    }

    private void HandleTtsStart(PendingDynamicBubbleTask task, WSTTSMessage data)
    {
        task.HasStart = true;
        // A missing format, or a zero or negative rate or channel count, falls back to the
        // defaults.
        task.AudioFormat = string.IsNullOrWhiteSpace(data.audio_format) ? "pcm16" : data.audio_format;
        task.SampleRate = data.sample_rate > 0 ? data.sample_rate : DefaultSampleRate;
        task.Channels = data.channels > 0 ? data.channels : DefaultChannels;
    }

    private void HandleTtsSentence(PendingDynamicBubbleTask task, WSTTSMessage data)
    {
        if (string.IsNullOrWhiteSpace(task.Text) && !string.IsNullOrWhiteSpace(data.text))
        {
            task.Text = data.text;
        }
    }

    private void HandleTtsAudioChunk(string socketMessageId, PendingDynamicBubbleTask task, WSTTSMessage data)
    {
        // Chunk numbering starts at 1. A repeated seq replaces the bytes stored earlier for that
        // seq.
        if (data.seq <= 0)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(data.audio_base64))
        {
            return;
        }

        // Invalid Base64 makes Convert.FromBase64String throw. The exception is caught and that
        // chunk is skipped without a dispatch attempt.
        try
        {
            byte[] chunkBytes = Convert.FromBase64String(data.audio_base64);
            if (chunkBytes.Length == 0)
            {
                return;
            }

            task.Chunks[data.seq] = chunkBytes;
            TryDispatchDynamicReady(task);
        }
        catch (Exception)
        {
        }
    }

    private void HandleTtsStop(PendingDynamicBubbleTask task, WSTTSMessage data)
    {
        task.HasStop = true;
        // A zero or negative total_chunks keeps the earlier value. If the total is still zero,
        // assembly uses the count of received chunks instead.
        task.TotalChunks = data.total_chunks > 0 ? data.total_chunks : task.TotalChunks;
        TryDispatchDynamicReady(task);
    }

    private void TryDispatchDynamicReady(PendingDynamicBubbleTask task)
    {
        // Dispatched stops a second ready event for a stream whose messages keep arriving after
        // the task was completed.
        if (task == null || task.Dispatched)
        {
            return;
        }

        // Every arriving chunk, prepare or stop re-runs this check, so dispatch happens on
        // whichever message completes the set, for example a chunk that comes after stop.
        if (!task.HasPrepare || !task.HasStart || !task.HasStop)
        {
            return;
        }

        // A bubble with no text is discarded without any event.
        if (string.IsNullOrWhiteSpace(task.Text))
        {
            RemoveTask(task.StreamId);
            return;
        }

        byte[] pcmBytes;
        // When a chunk is still missing, the task stays in the map and a later audio_chunk retries
        // the assembly.
        if (!TryBuildOrderedAudio(task, out pcmBytes))
        {
            return;
        }

        task.Dispatched = true;
        this.SendEvent(new PetBubbleDynamicReadyEvent
        {
            BubbleId = task.BubbleId,
            Source = task.Source,
            RequestId = task.RequestId,
            StreamId = task.StreamId,
            Text = task.Text,
            PcmBytes = pcmBytes,
            SampleRate = task.SampleRate > 0 ? task.SampleRate : DefaultSampleRate,
            Channels = task.Channels > 0 ? task.Channels : DefaultChannels
        });
        RemoveTask(task.StreamId);
    }

    private bool TryBuildOrderedAudio(PendingDynamicBubbleTask task, out byte[] pcmBytes)
    {
        pcmBytes = null;
        // Example: stop says 3 and chunks 1 and 3 arrived, so seq 2 fails and assembly waits. With
        // no total, the same two chunks give a count of 2, and seq 2 is still missing.
        int totalChunks = task.TotalChunks > 0 ? task.TotalChunks : task.Chunks.Count;
        if (totalChunks <= 0)
        {
            RemoveTask(task.StreamId);
            return false;
        }

        int totalLength = 0;
        // The first pass checks every seq and sums the sizes so that the second pass can copy into
        // one buffer of exact length.
        for (int seq = 1; seq <= totalChunks; seq++)
        {
            byte[] chunk;
            if (!task.Chunks.TryGetValue(seq, out chunk) || chunk == null || chunk.Length == 0)
            {
                return false;
            }

            totalLength += chunk.Length;
        }

        pcmBytes = new byte[totalLength];
        int writeOffset = 0;
        for (int seq = 1; seq <= totalChunks; seq++)
        {
            byte[] chunk = task.Chunks[seq];
            Buffer.BlockCopy(chunk, 0, pcmBytes, writeOffset, chunk.Length);
            writeOffset += chunk.Length;
        }
        return true;
    }

    private PendingDynamicBubbleTask GetOrCreateTask(string streamId)
    {
        PendingDynamicBubbleTask task;
        if (!mTasksByStreamId.TryGetValue(streamId, out task))
        {
            // A new task starts with default audio settings, which a later start message may
            // replace.
            task = new PendingDynamicBubbleTask
            {
                StreamId = streamId,
                SampleRate = DefaultSampleRate,
                Channels = DefaultChannels,
                AudioFormat = "pcm16"
            };
            mTasksByStreamId.Add(streamId, task);
        }

        return task;
    }

    private void RemoveTask(string streamId)
    {
        if (!string.IsNullOrWhiteSpace(streamId))
        {
            mTasksByStreamId.Remove(streamId);
        }
    }

    private bool SendPetClickMessage()
    {
        if (mChatSystem == null)
        {
            return false;
        }

        return mChatSystem.SendPetClick();
    }

    private void RefreshClickPendingTimeout()
    {
        if (!mClickPending)
        {
            return;
        }

        if (Time.unscaledTime < mClickPendingExpireAt)
        {
            return;
        }

        mClickPending = false;
        mClickPendingExpireAt = 0f;
    }

    private void ReleaseClickPendingIfNeeded(string socketMessageId, string source)
    {
        if (!mClickPending)
        {
            return;
        }

        // Timer bubbles and other sources leave the click lock in place.
        if (!string.Equals(source, "click_response", StringComparison.Ordinal))
        {
            return;
        }

        mClickPending = false;
        mClickPendingExpireAt = 0f;
    }

    private void SendClickStateEvent(bool sent, string reason)
    {
        this.SendEvent(new PetBubbleClickSendStateEvent
        {
            Sent = sent,
            Reason = reason ?? string.Empty
        });
    }

    /// <summary>
    /// Per-stream accumulator. Chunks maps each seq number to its decoded bytes until assembly.
    /// </summary>
    private sealed class PendingDynamicBubbleTask
    {
        public string BubbleId;
        public string Source;
        public string RequestId;
        public string StreamId;
        public string Text;
        public bool HasPrepare;
        public bool HasStart;
        public bool HasStop;
        public bool Dispatched;
        public string AudioFormat;
        public int SampleRate;
        public int Channels;
        public int TotalChunks;

        public readonly Dictionary<int, byte[]> Chunks = new Dictionary<int, byte[]>();
    }
}
