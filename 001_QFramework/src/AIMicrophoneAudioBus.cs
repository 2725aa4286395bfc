/*
 * Pulls fixed-size mono frames from a looping Unity microphone clip and keeps a rolling history of
 * the most recent frames for pre-roll. Start opens a six-second looping recording and resets the
 * read cursor. Each TryReadFrame call compares the device write position with that cursor,
 * handling wrap-around, and reads exactly one frame once enough audio is ready. It downmixes the
 * frame to mono and appends it to the ring buffer that GetBufferedSamples reads back.
 * DiscardPendingAudioBeforeCommandCapture empties the ring and jumps the cursor to the live
 * position, and Stop or AbandonWithoutStoppingMicrophone reset the state, with only Stop ending
 * the device recording.
 */
using System;
using UnityEngine;

public sealed class AIMicrophoneAudioBus : IDisposable
{
    /// <summary>
    /// Length of the looping recording. Audio left unread for longer than this is overwritten by
    /// the device before TryReadFrame reaches it.
    /// </summary>
    private const int ClipLengthSeconds = 6;

    private readonly string mDeviceName;
    private readonly int mSampleRate;
    private readonly int mFrameSamples;
    /// <summary>
    /// Mono history of the most recently read frames. mRingWriteIndex is the next slot to write,
    /// and mRingSampleCount is how many slots hold valid audio, capped at the array length.
    /// </summary>
    private readonly float[] mRingBuffer;
    private readonly bool mDebugLog;

    private AudioClip mClip;
    /// <summary>
    /// Read cursor in sample frames within the clip, chasing Microphone.GetPosition.
    /// </summary>
    private int mLastPosition;
    private int mRingWriteIndex;
    private int mRingSampleCount;
    private float mLastPositionChangedTime;
    private float mNextStallWarningTime;
    private bool mIsRunning;
    /// <summary>
    /// -1 means no position has been observed yet, so the first observation always counts as
    /// movement.
    /// </summary>
    private int mLastObservedPosition = -1;

    public AIMicrophoneAudioBus(string deviceName, int sampleRate, int frameMilliseconds, float preRollSeconds, bool debugLog = false)
    {
        mDeviceName = deviceName;
        mSampleRate = Mathf.Max(8000, sampleRate);
        // Frame size in samples, for example 16000 Hz with 20 ms gives 16000*20/1000 = 320. Frame
        // lengths under 20 ms are raised to 20, and the result is never below 160.
        mFrameSamples = Mathf.Max(160, mSampleRate * Mathf.Max(20, frameMilliseconds) / 1000);
        // Pre-roll is clamped to 0.2–6 s, so 1.5 s at 16000 Hz gives 24000 samples. The ring below
        // is never smaller than one frame.
        int preRollSamples = Mathf.CeilToInt(mSampleRate * Mathf.Clamp(preRollSeconds, 0.2f, 6f));
        mRingBuffer = new float[Mathf.Max(mFrameSamples, preRollSamples)];
        mDebugLog = debugLog;
    }

    public bool IsRunning
    {
        get
        {
            return mIsRunning;
        }
    }

    public bool Start()
    {
        if (mIsRunning)
        {
            return true;
        }

        // Without a device name nothing is started and the bus stays stopped.
        if (string.IsNullOrEmpty(mDeviceName))
        {
            return false;
        }

        mClip = Microphone.Start(mDeviceName, true, ClipLengthSeconds, mSampleRate);
        mLastPosition = 0;
        mLastObservedPosition = -1;
        mRingWriteIndex = 0;
        mRingSampleCount = 0;
        mLastPositionChangedTime = Time.unscaledTime;
        mNextStallWarningTime = Time.unscaledTime + 3f;
        // A null clip from Microphone.Start leaves the bus not running, so every read returns
        // false.
        mIsRunning = mClip != null;

        if (!mIsRunning)
        {
            return false;
        }

        if (mDebugLog)
        {
            int minFreq;
            int maxFreq;
            Microphone.GetDeviceCaps(mDeviceName, out minFreq, out maxFreq);
        }

        return mIsRunning;
    }

    public void Stop()
    {
        if (!mIsRunning)
        {
            return;
        }

        if (!string.IsNullOrEmpty(mDeviceName) && Microphone.IsRecording(mDeviceName))
        {
            Microphone.End(mDeviceName);
        }

        mClip = null;
        mLastPosition = 0;
        mRingWriteIndex = 0;
        mRingSampleCount = 0;
        mIsRunning = false;
    }

    public bool TryReadFrame(out float[] samples)
    {
        samples = null;

        if (!mIsRunning || mClip == null)
        {
            return false;
        }

        // Index of the sample frame the device will write next in the looping clip. A negative
        // value is treated as not ready.
        int currentPosition = Microphone.GetPosition(mDeviceName);
        if (currentPosition < 0)
        {
            return false;
        }

        TrackMicrophonePosition(currentPosition);

        int availableSamples = GetAvailableSamples(currentPosition);
        // Partial frames stay in the clip for a later call, so every frame returned has exactly
        // mFrameSamples mono samples.
        if (availableSamples < mFrameSamples)
        {
            return false;
        }

        // availableSamples is at least mFrameSamples here, so this is always one frame.
        int samplesToRead = Mathf.Min(availableSamples, mFrameSamples);
        samples = ReadSamples(samplesToRead);
        // Advance and wrap the cursor, for example in a 96000-sample clip, 95800 + 320 becomes
        // 120.
        mLastPosition = (mLastPosition + samplesToRead) % mClip.samples;

        if (samples == null || samples.Length == 0)
        {
            return false;
        }

        AppendToRing(samples);
        return true;
    }

    /// <summary>
    /// Records when the device position last moved. When debug logging is on and the position has
    /// not moved for at least 2 s, it only pushes the next check 3 s ahead.
    /// </summary>
    private void TrackMicrophonePosition(int currentPosition)
    {
        if (currentPosition != mLastObservedPosition)
        {
            mLastObservedPosition = currentPosition;
            mLastPositionChangedTime = Time.unscaledTime;
            return;
        }

        if (!mDebugLog || Time.unscaledTime < mNextStallWarningTime)
        {
            return;
        }

        float stallSeconds = Time.unscaledTime - mLastPositionChangedTime;
        if (stallSeconds < 2f)
        {
            return;
        }

        mNextStallWarningTime = Time.unscaledTime + 3f;
    }

    public float[] GetBufferedSamples(float seconds)
    {
        // Convert seconds to samples and cap at what the ring holds, for example 0.5 s at 16000 Hz
        // asks for 8000 but returns 3000 if only 3000 are buffered. Zero or negative seconds yield
        // an empty array.
        int sampleCount = Mathf.Min(Mathf.CeilToInt(Mathf.Max(0f, seconds) * mSampleRate), mRingSampleCount);
        if (sampleCount <= 0)
        {
            return Array.Empty<float>();
        }

        float[] samples = new float[sampleCount];
        // Step back from the write index to the oldest requested sample, adding the length to stay
        // non-negative, for example (100 − 300 + 24000) % 24000 = 23800.
        int startIndex = (mRingWriteIndex - sampleCount + mRingBuffer.Length) % mRingBuffer.Length;
        for (int i = 0; i < sampleCount; i++)
        {
            samples[i] = mRingBuffer[(startIndex + i) % mRingBuffer.Length];
        }

        return samples;
    }

    /// <summary>
    /// The ring is cleared even when not running. The cursor then jumps to the live device
    /// position, so audio recorded before this call is never returned by TryReadFrame.
    /// </summary>
    public void DiscardPendingAudioBeforeCommandCapture()
    {
        ClearBufferedSamples();

        if (!mIsRunning || mClip == null || string.IsNullOrEmpty(mDeviceName))
        {
            return;
        }

        int currentPosition = Microphone.GetPosition(mDeviceName);
        if (currentPosition < 0)
        {
            return;
        }

        TrackMicrophonePosition(currentPosition);
        // The modulo keeps the cursor inside the clip, and Max(1, …) guards against a zero-length
        // clip.
        mLastPosition = currentPosition % Mathf.Max(1, mClip.samples);
    }

    public void Dispose()
    {
        Stop();
    }

    /// <summary>
    /// Resets the state like Stop but does not call Microphone.End, so the device keeps recording.
    /// Because mIsRunning becomes false, a later Stop or Dispose does nothing.
    /// </summary>
    public void AbandonWithoutStoppingMicrophone()
    {
        mClip = null;
        mLastPosition = 0;
        mLastObservedPosition = -1;
        mRingWriteIndex = 0;
        mRingSampleCount = 0;
        mIsRunning = false;
    }

    /// <summary>
    /// Handles the device wrapping past the clip end, for example clip 96000, cursor 95000, device
    /// 500 gives 96000 − 95000 + 500 = 1500.
    /// </summary>
    private int GetAvailableSamples(int currentPosition)
    {
        if (currentPosition >= mLastPosition)
        {
            return currentPosition - mLastPosition;
        }

        return mClip.samples - mLastPosition + currentPosition;
    }

    /// <summary>
    /// GetData offsets count sample frames while arrays hold interleaved channels, so the buffer is
    /// samplesToRead × channels long.
    /// </summary>
    private float[] ReadSamples(int samplesToRead)
    {
        int channels = Mathf.Max(1, mClip.channels);
        float[] rawSamples = new float[samplesToRead * channels];

        if (mLastPosition + samplesToRead <= mClip.samples)
        {
            mClip.GetData(rawSamples, mLastPosition);
        }
        else
        {
            // When the span crosses the clip end, read the tail from the cursor and then the head
            // from 0, joined in order.
            int firstSamples = mClip.samples - mLastPosition;
            int secondSamples = samplesToRead - firstSamples;
            float[] firstPart = new float[firstSamples * channels];
            float[] secondPart = new float[secondSamples * channels];
            mClip.GetData(firstPart, mLastPosition);
            mClip.GetData(secondPart, 0);
            Array.Copy(firstPart, 0, rawSamples, 0, firstPart.Length);
            Array.Copy(secondPart, 0, rawSamples, firstPart.Length, secondPart.Length);
        }

        if (channels == 1)
        {
            return rawSamples;
        }

        // Downmix by averaging the channels of each frame.
        float[] mono = new float[samplesToRead];
        for (int i = 0; i < samplesToRead; i++)
        {
            float total = 0f;
            for (int c = 0; c < channels; c++)
            {
                total += rawSamples[i * channels + c];
            }

            mono[i] = total / channels;
        }

        return mono;
    }

    /// <summary>
    /// Overwrites the oldest samples once the ring is full, and the count saturates at the ring
    /// length.
    /// </summary>
    private void AppendToRing(float[] samples)
    {
        for (int i = 0; i < samples.Length; i++)
        {
            mRingBuffer[mRingWriteIndex] = samples[i];
            mRingWriteIndex = (mRingWriteIndex + 1) % mRingBuffer.Length;
        }

        mRingSampleCount = Mathf.Min(mRingBuffer.Length, mRingSampleCount + samples.Length);
    }

    private void ClearBufferedSamples()
    {
        // Leave stale samples physically ahead of the ring write index and
        // make the skip explicit via the count reset below.
        mRingWriteIndex = 0;
        mRingSampleCount = 0;
    }
}
