/*
 * Plays the server's streamed 24 kHz mono PCM16 turns through one AudioSource, one turn at a time
 * in arrival order, and reports played audio back to the socket client. OnReceived creates a Turn
 * on a turn id's first audio delta, feeding both a StreamingPcmPlayer and an archive copy of the
 * bytes. Update drives the head of the queue: it starts streaming playback, waits until the stream
 * has drained stably, and replays any unconsumed tail from the archive as a full clip.
 * CompleteTurn then marks every sequence played and acknowledges the turn. A turn that finishes
 * before streaming starts plays its whole archive as one clip, and a PlaybackVersion change,
 * connection close, disable or failure drops all queued turns.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ObviTro.RealtimeVoice;

public sealed class RealtimeVoicePlayer : MonoBehaviour
{
    private RealtimeVoiceSocketClient client;
    private AudioSource source;
    private readonly List<Turn> turns = new List<Turn>();
    /// <summary>
    /// PlaybackVersion snapshot that queued turns belong to. A mismatch with the client state marks
    /// them stale, and they are cleared.
    /// </summary>
    private long version;
    public float OutputLevel { get; private set; }
    /// <summary>
    /// Scratch buffer reused every frame for output metering.
    /// </summary>
    private readonly float[] outputSamples = new float[256];

    public void SetVolume(float volume) { if (source != null) source.volume = Mathf.Clamp01(volume); }

    public void Bind(RealtimeVoiceSocketClient socket)
    {
        // Binding is allowed once. A second bind, or a null socket, throws.
        if (client != null || socket == null) throw new InvalidOperationException();
        client = socket;
        version = client.State.PlaybackVersion;
        source = gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 0f;
        source.pitch = 1f;
        client.Received += OnReceived;
        client.Closed += OnClosed;
    }

    private void OnReceived(ServerEvent e)
    {
        // Checked before handling each event so that audio for a new playback version never joins
        // stale turns.
        if (version != client.State.PlaybackVersion) ClearSources("playback_version_changed");
        // After StopOutput every event is ignored, including acknowledgements.
        if (!outputEnabled) return;
        // A stop for any reason other than finished drops that turn's audio at once, even if it is
        // mid-playback.
        if (e.Type == "auto.stopped" && e.Reason != "finished" && e.TurnId != null)
            ClearTurn(e.TurnId);
        if (e.Type == "auto.audio.delta")
        {
            try
            {
                // Turns are keyed by TurnId. The prebuffer is sized from the current DSP buffer
                // settings.
                var turn = turns.Find(t => t.Id == e.TurnId);
                if (turn == null)
                {
                    turn = new Turn { Session = e.SessionId, Id = e.TurnId, Epoch = e.Epoch, Version = version };
                    AudioSettings.GetDSPBufferSize(out var bufferLength, out var bufferCount);
                    turn.Stream.BeginStream(turn.Id, 24000, 1,
                        VoicePcmPlayback.PrebufferSamples(24000, 1, bufferLength, bufferCount));
                    turns.Add(turn);
                }
                turn.Stream.AppendPcm16(e.Audio);
                // The archive keeps every byte because the streaming buffer discards samples once
                // Unity reads them, and the full-clip and tail paths need the whole turn.
                turn.Archive.Write(e.Audio, 0, e.Audio.Length);
                turn.LastSeq = e.Seq;
                StartHead();
            }
            catch
            {
                ClearSources("playback_failure");
                client.AbortPlayback();
            }
            finally
            {
                // Incoming audio bytes are zeroed once copied, whether or not the append
                // succeeded.
                if (e.Audio != null) Array.Clear(e.Audio, 0, e.Audio.Length);
            }
        }
        else if (e.Type == "auto.stopped" && e.Reason == "finished")
        {
            var turn = turns.Find(t => t.Id == e.TurnId);
            if (turn != null)
            {
                turn.Finished = true;
                turn.Stream.MarkStreamEnded(VoicePcmPlayback.StopGraceSeconds);
                StartHead();
            }
            // Finished is acknowledged even when no audio for that turn ever arrived.
            if (e.TurnId != null) client.AcknowledgePlayback(e.SessionId, e.Epoch, version, e.TurnId);
        }
        else if (e.Type == "auto.turn.ready_for_played" || e.Type == "auto.billing" ||
                 (e.Type == "auto.error" && e.Code == "AUTO_STILL_GENERATING"))
        {
            if (e.TurnId != null) client.AcknowledgePlayback(e.SessionId, e.Epoch, version, e.TurnId);
        }
    }

    /// <summary>
    /// Only the head turn ever plays. If it finished before streaming started, its whole archive is
    /// played as one clip instead of streaming.
    /// </summary>
    private void StartHead()
    {
        if (turns.Count == 0) return;
        var turn = turns[0];
        if (turn.FullClip != null) return;
        if (turn.Finished && !turn.Stream.PlaybackStarted)
        {
            var pcm = turn.Archive.ToArray();
            try { PlayFullClip(turn, pcm); }
            finally { Array.Clear(pcm, 0, pcm.Length); }
            return;
        }
        if (turn.Stream.TryStartPlayback(source))
            client.State.MarkSpeaking(turn.Session, turn.Epoch, turn.Version);
    }

    private void Update()
    {
        OutputLevel = 0f;
        if (client == null) return;
        if (version != client.State.PlaybackVersion) ClearSources("playback_version_changed");
        // 未恢复的移动端音频会话可能报告播放仍在进行；禁止推进队尾，
        // 否则会把用户尚未听到的音频误标为 played。
        if (turns.Count == 0 || AudioListener.pause) return;
        StartHead(); UpdateOutputLevel();
        var turn = turns[0];
        // A full clip, whether the whole turn or a repaired tail, completes the turn once the
        // source stops playing.
        if (turn.FullClip != null) { if (!source.isPlaying) CompleteTurn(turn); return; }
        // Resetting DrainedAt restarts the tail-padding wait whenever the stream is not stably
        // drained.
        if (!turn.Stream.IsDrainStableComplete(VoicePcmPlayback.DrainStableSeconds)) { turn.DrainedAt = -1; return; }
        double now = AudioSettings.dspTime;
        // 已排入 AudioClip 的样本和输出状态都稳定后再检查队尾；只有样本
        // 读取前进、未发生新接收、dspTime 也前进才完成补偿。
        if (turn.DrainedAt < 0) { turn.DrainedAt = now; return; }
        // Wait TailPaddingSeconds of DSP time after the first stable observation before checking
        // for lost audio.
        if (now - turn.DrainedAt < VoicePcmPlayback.TailPaddingSeconds) return;
        var pcm = turn.Archive.ToArray();
        byte[] tail;
        // Extracts archive bytes the streaming reader never consumed. For example, 24000 archived
        // samples with 22000 consumed leaves 2000 missing, which exceeds the 1200-sample
        // threshold, so a 4000-byte tail is replayed.
        try { tail = VoicePcmPlayback.BuildTail(pcm, turn.Stream.ConsumedSamples, 24000, 1); }
        finally { Array.Clear(pcm, 0, pcm.Length); }
        // The tail becomes FullClip, so a later Update completes the turn after it finishes. With
        // no tail, the turn completes now.
        if (tail != null) { try { PlayFullClip(turn, tail); } finally { Array.Clear(tail, 0, tail.Length); } return; }
        CompleteTurn(turn);
    }

    private void PlayFullClip(Turn turn, byte[] pcm)
    {
        // Stops the source and destroys the streaming clip before swapping in the full clip.
        turn.Stream.Reset(source);
        turn.FullClip = VoicePcmPlayback.BuildClip(pcm, 24000, 1);
        source.loop = false; source.clip = turn.FullClip; source.Play();
        client.State.MarkSpeaking(turn.Session, turn.Epoch, turn.Version);
    }

    private void CompleteTurn(Turn turn)
    {
        // Marks sequences 0 through LastSeq. The first refusal leaves the turn at the head, so the
        // next Update retries.
        for (long s = 0; s <= turn.LastSeq; s++)
            if (!client.State.MarkPlayed(turn.Session, turn.Epoch, turn.Version, turn.Id, s)) return;
        Release(turn, source);
        turns.RemoveAt(0);
        client.AcknowledgePlayback(turn.Session, turn.Epoch, turn.Version, turn.Id);
        // The next queued turn can start in the same frame.
        StartHead();
    }

    private void UpdateOutputLevel()
    {
        try
        {
            if (source == null || !source.isPlaying) return;
            source.GetOutputData(outputSamples, 0);
            var sum = 0f;
            foreach (var sample in outputSamples) sum += sample * sample;
            // RMS scaled by 8 and clamped, for example an RMS of 0.05 gives a level of 0.4.
            OutputLevel = Mathf.Clamp01(Mathf.Sqrt(sum / outputSamples.Length) * 8f);
        }
        catch (Exception) { OutputLevel = 0f; }
    }

    public void StopOutput()
    {
        // No code in this class sets outputEnabled back to true.
        outputEnabled = false;
        client?.State.ClearPlayback();
        ClearSources("output_disabled");
        client?.SetAudioOutputState(false);
    }
    private void ClearSources(string reason)
    {
        OutputLevel = 0f;
        client?.Trace("stage=play_cleared reason=" + reason + " turns=" + turns.Count);
        // Only the head turn's stream is attached to the source, so only it gets the source to
        // stop.
        for (var i = 0; i < turns.Count; i++) Release(turns[i], i == 0 ? source : null);
        turns.Clear();
        // Adopts the current version, or 0 without a client, so new events are not treated as
        // stale.
        version = client?.State.PlaybackVersion ?? 0;
    }

    private void ClearTurn(string id)
    {
        var index = turns.FindIndex(t => t.Id == id);
        if (index < 0) return;
        Release(turns[index], index == 0 ? source : null);
        turns.RemoveAt(index);
        OutputLevel = 0f;
        client.Trace("stage=play_turn_cleared reason=auto.stopped turn_id=" + id);
        StartHead();
    }

    /// <summary>
    /// Zeroes only the written part of the archive, since GetBuffer may be longer than Length, then
    /// disposes it.
    /// </summary>
    private static void Release(Turn turn, AudioSource source)
    {
        turn.Stream.Reset(source);
        if (turn.FullClip != null) Destroy(turn.FullClip);
        Array.Clear(turn.Archive.GetBuffer(), 0, (int)turn.Archive.Length);
        turn.Archive.Dispose();
    }
    private void OnClosed(string ignored)
    {
        ClearSources("connection_closed");
    }
    /// <summary>
    /// Disabling the component stops output for good, through StopOutput.
    /// </summary>
    private void OnDisable()
    {
        if (client != null) StopOutput();
    }

    private void OnDestroy()
    {
        ClearSources("destroy");
        if (client != null)
        {
            client.Received -= OnReceived;
            client.Closed -= OnClosed;
        }
        if (source != null) Destroy(source);
        client = null;
    }

    private sealed class Turn
    {
        public string Session, Id;
        public long Epoch, Version, LastSeq;
        public bool Finished;
        public AudioClip FullClip;
        public readonly StreamingPcmPlayer Stream = new StreamingPcmPlayer();
        public readonly System.IO.MemoryStream Archive = new System.IO.MemoryStream();
        /// <summary>
        /// -1 means drain stability has not been observed yet. Otherwise it holds the dspTime of
        /// the first stable observation.
        /// </summary>
        public double DrainedAt = -1;
    }
    private bool outputEnabled = true;
}
