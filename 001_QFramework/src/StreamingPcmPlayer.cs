/*
 * Turns PCM16 bytes that arrive over time into continuous playback through a Unity streaming
 * AudioClip. AppendPcm16 decodes little-endian samples into a growable float ring. Unity's PCM
 * reader callback OnReadPcm drains that ring on the audio thread, so all state is guarded by
 * mLock. BeginStream creates a short looping clip, and TryStartPlayback attaches it once the
 * prebuffer is met or the stream has ended with data. MarkStreamEnded and IsDrainStableComplete
 * let the owner tell when every decoded sample has been read and nothing new has arrived.
 */
using System;
using System.Diagnostics;
using UnityEngine;

public class StreamingPcmPlayer
{
    /// <summary>
    /// Shared between the caller's thread and Unity's audio callback.
    /// </summary>
    private readonly object mLock = new object();

    /// <summary>Stopwatch 与墙钟解耦——用户改墙钟/DST/换时区/
    /// NTP 不再触发 mStreamEndGraceSeconds 误判。</summary>
    private static readonly Stopwatch sClock = Stopwatch.StartNew();
    private static double GetNowSeconds() => sClock.Elapsed.TotalSeconds;
    /// <summary>
    /// Length of the looping clip that paces the reader callback.
    /// </summary>
    private const float StreamingClipSeconds = 0.2f;
    private const int BytesPerSample = 2;
    private float[] mSampleBuffer = Array.Empty<float>();
    /// <summary>
    /// mReadIndex, mWriteIndex and mBufferedSamples describe the unread region of the circular
    /// mSampleBuffer.
    /// </summary>
    private int mReadIndex;
    private int mWriteIndex;
    private int mBufferedSamples;
    private long mUnderflowSamples;
    private long mConsumedSamples;
    private AudioClip mStreamingClip;
    private bool mPlaybackStarted;
    private bool mStreamEnded;

    /// <summary>
    /// Stopwatch time of the last append, used by the drain-stability check.
    /// </summary>
    private double mLastAppendRealtime;

    private double mStreamEndedRealtime;
    private double mStreamEndGraceSeconds;
    private float mLastSampleValue;
    private bool mHasLastSampleValue;
    private int mPrebufferSamples;
    private int mSampleRate;
    private int mChannels;
    private string mRequestId;

    public bool PlaybackStarted
    {
        get { lock (mLock) { return mPlaybackStarted; } }
    }

    /// <summary>Buffered decoded samples waiting for output. This is a
    /// diagnostic count only; callers must not use it as a completion gate.</summary>
    public int BufferedSamples
    {
        get { lock (mLock) { return mBufferedSamples; } }
    }

    /// <summary>Samples emitted without decoded data to keep the reader live
    /// while a realtime provider is gapped or the stream has just ended. These
    /// are deliberately excluded from <see cref="ConsumedSamples"/>.</summary>
    public long UnderflowSamples
    {
        get { lock (mLock) { return mUnderflowSamples; } }
    }

    /// <summary>Real decoded samples handed to Unity's PCMReaderCallback.</summary>
    public long ConsumedSamples
    {
        get { lock (mLock) { return mConsumedSamples; } }
    }

    /// <summary>True only when the provider stream has ended and every
    /// decoded PCM sample accepted by AppendPcm16 has been handed to
    /// Unity's output reader. Partial odd-byte frames are ignored by
    /// <see cref="AppendPcm16"/>, so counting bytes would report completion
    /// too early on a malformed final frame.</summary>
    public bool IsPlaybackComplete
    {
        get
        {
            lock (mLock)
            {
                return mStreamEnded && mPlaybackStarted && mBufferedSamples <= 0;
            }
        }
    }

    public bool IsDrainStableComplete(float stableWindowSeconds)
    {
        return IsDrainStableComplete(GetNowSeconds(), stableWindowSeconds);
    }

    /// <summary>
    /// Both the last append and the end mark must be at least the window old. With a 0.45 s window
    /// and the end marked at 10.0, a call at 10.3 returns false and a call at 10.5 returns true.
    /// </summary>
    public bool IsDrainStableComplete(double nowRealtime, float stableWindowSeconds)
    {
        lock (mLock)
        {
            if (!mStreamEnded || !mPlaybackStarted || mBufferedSamples > 0)
            {
                return false;
            }

            double stableWindow = Math.Max(0d, stableWindowSeconds);
            return nowRealtime - mLastAppendRealtime >= stableWindow &&
                   nowRealtime - mStreamEndedRealtime >= stableWindow;
        }
    }

    public void BeginStream(
        string requestId,
        int sampleRate,
        int channels,
        int prebufferSamples)
    {
        lock (mLock)
        {
            mRequestId = requestId ?? string.Empty;
            // Non-positive rates fall back to 16000 and channel counts fall back to 1.
            mSampleRate = sampleRate > 0 ? sampleRate : 16000;
            mChannels = channels > 0 ? channels : 1;
            mPrebufferSamples = Mathf.Max(prebufferSamples, mChannels);
            mReadIndex = 0;
            mWriteIndex = 0;
            mBufferedSamples = 0;
            mPlaybackStarted = false;
            mStreamEnded = false;
            mUnderflowSamples = 0;
            mConsumedSamples = 0;
            mLastAppendRealtime = 0;
            mStreamEndedRealtime = 0;
            mStreamEndGraceSeconds = 0;
            mLastSampleValue = 0f;
            mHasLastSampleValue = false;

            // Reserve at least one second of audio or twice the prebuffer, for example 48000 for
            // 24 kHz mono with a 24000-sample prebuffer.
            int requiredSamples = Mathf.Max(
                mSampleRate * mChannels,
                mPrebufferSamples * 2);
            if (mSampleBuffer.Length < requiredSamples)
            {
                mSampleBuffer = new float[requiredSamples];
            }

            // 销毁旧 clip（未 reset 直接复用/创建时）
            if (mStreamingClip != null)
            {
                UnityEngine.Object.Destroy(mStreamingClip);
                mStreamingClip = null;
            }

            // clip 本身只是流水线节拍器，缓冲量由 mSampleBuffer 决定。
            int streamSamples = Mathf.Max(
                Mathf.CeilToInt(mSampleRate * StreamingClipSeconds),
                mChannels);
            // The clip is created in streaming mode, so Unity fills it by calling OnReadPcm.
            mStreamingClip = AudioClip.Create(
                "AI_TTS_Stream_" + mRequestId,
                streamSamples,
                mChannels,
                mSampleRate,
                true,
                OnReadPcm);
        }
    }

    public void AppendPcm16(byte[] pcmData)
    {
        if (pcmData == null || pcmData.Length < BytesPerSample)
        {
            return;
        }

        lock (mLock)
        {
            mLastAppendRealtime = GetNowSeconds();
            // An odd trailing byte is dropped, for example 5 bytes give 2 samples.
            int sampleCount = pcmData.Length / BytesPerSample;
            // Growth happens before writing so new samples never overwrite unread ones.
            EnsureCapacity(mBufferedSamples + sampleCount);
            for (int i = 0; i + 1 < pcmData.Length; i += BytesPerSample)
            {
                // Little-endian signed 16-bit, scaled by 1/32768, so bytes 0x00 0x80 give −1.0.
                short raw = (short)(pcmData[i] | (pcmData[i + 1] << 8));
                mSampleBuffer[mWriteIndex] = raw / 32768f;
                mWriteIndex = (mWriteIndex + 1) % mSampleBuffer.Length;
                mBufferedSamples++;
            }
        }
    }

    public bool TryStartPlayback(AudioSource source)
    {
        if (source == null)
        {
            return false;
        }

        lock (mLock)
        {
            if (mStreamingClip == null || mPlaybackStarted)
            {
                return false;
            }

            // Start once the prebuffer is full, or earlier when the stream has ended with some
            // audio buffered.
            bool canStartByPrebuffer = mBufferedSamples >= mPrebufferSamples;
            bool shortResponseReady = mStreamEnded && mBufferedSamples > 0;
            if (!canStartByPrebuffer && !shortResponseReady)
            {
                return false;
            }

            // Looping keeps Unity pulling from the callback for as long as the source plays.
            source.loop = true;
            source.clip = mStreamingClip;
            source.Play();
            mPlaybackStarted = true;
            return true;
        }
    }

    public void MarkStreamEnded(
        float graceSeconds = 0f)
    {
        lock (mLock)
        {
            mStreamEnded = true;
            mStreamEndedRealtime = GetNowSeconds();
            // A negative grace is treated as 0.
            mStreamEndGraceSeconds = Math.Max(0d, graceSeconds);
        }
    }

    /// <summary>
    /// Keeps the sample array for reuse but destroys the clip. BeginStream must run again before
    /// TryStartPlayback can succeed.
    /// </summary>
    public void Reset(AudioSource source)
    {
        lock (mLock)
        {
            if (source != null)
            {
                source.Stop();
                source.loop = false;
                source.clip = null;
            }

            mReadIndex = 0;
            mWriteIndex = 0;
            mBufferedSamples = 0;
            mPlaybackStarted = false;
            mStreamEnded = false;
            mUnderflowSamples = 0;
            mConsumedSamples = 0;
            mLastAppendRealtime = 0;
            mStreamEndedRealtime = 0;
            mStreamEndGraceSeconds = 0;
            mLastSampleValue = 0f;
            mHasLastSampleValue = false;
            mRequestId = string.Empty;

            if (mStreamingClip != null)
            {
                UnityEngine.Object.Destroy(mStreamingClip);
                mStreamingClip = null;
            }
        }
    }

    private void OnReadPcm(float[] data)
    {
        lock (mLock)
        {
            for (int i = 0; i < data.Length; i++)
            {
                // Each real sample advances the read index and counts toward ConsumedSamples.
                if (mBufferedSamples > 0)
                {
                    data[i] = mSampleBuffer[mReadIndex];
                    mReadIndex = (mReadIndex + 1) % mSampleBuffer.Length;
                    mBufferedSamples--;
                    mConsumedSamples++;
                    mLastSampleValue = data[i];
                    mHasLastSampleValue = true;
                }
                else
                {
                    mUnderflowSamples++;
                    bool hardEod = IsHardEnded(GetNowSeconds());
                    // While the stream has not hard-ended, gaps repeat the last real sample value.
                    // After that, or before any real sample, gaps are silence.
                    data[i] = (!hardEod && mHasLastSampleValue) ? mLastSampleValue : 0f;
                }
            }
        }
    }


    /// <summary>
    /// The stream is hard-ended once the grace has elapsed after MarkStreamEnded, for example 0.35
    /// s later with StopGraceSeconds.
    /// </summary>
    private bool IsHardEnded(double nowRealtime)
    {
        if (!mStreamEnded)
        {
            return false;
        }
        return (nowRealtime - mStreamEndedRealtime) >= mStreamEndGraceSeconds;
    }

    private void EnsureCapacity(int requiredSamples)
    {
        if (mSampleBuffer.Length >= requiredSamples)
        {
            return;
        }

        // Capacity doubles from at least 1024, for example 48000 needing 50000 grows to 96000.
        int capacity = Mathf.Max(1024, mSampleBuffer.Length);
        while (capacity < requiredSamples)
        {
            capacity *= 2;
        }

        float[] grown = new float[capacity];
        // Unwraps the unread samples to the start of the new array, so reading resumes at 0 and
        // writing continues right after them.
        for (int i = 0; i < mBufferedSamples; i++)
        {
            int readIndex = (mReadIndex + i) % mSampleBuffer.Length;
            grown[i] = mSampleBuffer[readIndex];
        }

        mSampleBuffer = grown;
        mReadIndex = 0;
        mWriteIndex = mBufferedSamples;
    }
}
