/*
 * Captures speech either from a Unity microphone or from float samples a caller supplies, converts
 * it to 16 kHz mono PCM16 (low byte first), and drives the socket service's voice start, chunk,
 * end and cancel messages. Microphone input records into a one-second looping clip. A coroutine on
 * AIRuntimeDriver reads the clip every 20 ms in chunks of 1,600 frames and either sends each chunk
 * at once or, in buffer-until-submit mode, holds it until StopRecording. A second coroutine stops
 * recording near 30 seconds. Each coroutine is cancelled by bumping its version counter, and each
 * exit passes through ReleaseRecordingData.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using QFramework;
using UnityEngine;

/// <summary>
/// 统一管理麦克风采集、PCM16 编码，并负责发送 voice_start / voice_pcm_chunk / voice_end / voice_cancel。
/// </summary>
public class AIVoiceInputService
{
    private const int RecordingSampleRate = 16000;
    private const int RecordingChannels = 1;
    private const float ChunkDurationSeconds = 0.1f;
    /// <summary>
    /// Works out to 1,600 frames, or 0.1 s at 16 kHz; one PCM chunk is therefore 3,200 bytes.
    /// </summary>
    private const int ChunkSampleFrames = (int)(RecordingSampleRate * ChunkDurationSeconds);
    public const int DefaultMaxRecordingSeconds = 30;
    private const float AutoStopCheckIntervalSeconds = 0.1f;
    private const float AudioPumpIntervalSeconds = 0.02f;

    private readonly IArchitecture mArchitecture;
    private readonly AIRealtimeSocketService mSocketService;
    /// <summary>
    /// Handle for the WebSocket state subscription made in the constructor; Dispose releases it.
    /// </summary>
    private readonly IUnRegister mWsStateUnregister;

    private AudioClip mRecordingClip;
    private string mCurrentDevice;
    private bool mIsRecording;
    private VoiceInputState mState = VoiceInputState.Idle;
    private float mRecordingStartTime;
    /// <summary>
    /// Incremented both to start and to stop the timeout coroutine; a running coroutine exits once
    /// the version it captured no longer matches.
    /// </summary>
    private int mRecordingWatchVersion;
    /// <summary>
    /// Uses the same versioning scheme for the audio pump coroutine.
    /// </summary>
    private int mAudioPumpVersion;
    /// <summary>
    /// Frame index in the looping clip up to which audio has already been read; it wraps modulo the
    /// clip length.
    /// </summary>
    private int mLastSampleFramePosition;
    private bool mIsExternalRecording;
    /// <summary>
    /// When true, microphone chunks go into mPendingPcm and voice_start is not sent until
    /// submission.
    /// </summary>
    private bool mBufferUntilSubmit;
    private readonly List<byte[]> mPendingPcm = new List<byte[]>();

    public bool IsRecording => mIsRecording;
    public VoiceInputState State => mState;
    public int MaxRecordingDurationSeconds => DefaultMaxRecordingSeconds;

    public float RemainingRecordingSeconds
    {
        get
        {
            if (!mIsRecording)
            {
                return 0f;
            }

            // Counts down from 30 s on unscaled time, so pausing or slowing game time does not
            // extend the limit; the value never goes below zero.
            return Mathf.Max(0f, MaxRecordingDurationSeconds - (Time.unscaledTime - mRecordingStartTime));
        }
    }

    public float RecordingElapsedSeconds
    {
        get
        {
            if (!mIsRecording)
            {
                return 0f;
            }

            return Mathf.Max(0f, Time.unscaledTime - mRecordingStartTime);
        }
    }

    public AIVoiceInputService(IArchitecture architecture, AIRealtimeSocketService socketService)
    {
        mArchitecture = architecture;
        mSocketService = socketService;
        mWsStateUnregister = mArchitecture.RegisterEvent<AIWebSocketStateChangedEvent>(OnWsStateChanged);
    }

    /// <summary>
    /// Stops both coroutines and unsubscribes before aborting, so an active recording is discarded
    /// without sending end or cancel.
    /// </summary>
    public void Dispose()
    {
        StopRecordingWatch();
        StopAudioPump();
        mWsStateUnregister?.UnRegister();
        AbortRecordingIfActive();
    }

    /// <summary>
    /// 统一根据最新麦克风快照维护“当前设备”语义，避免 input 模块重复监控同一份设备状态。
    /// </summary>
    public void HandleMicrophoneSnapshotChanged(AIMicrophoneState snapshot)
    {
        var currentDeviceName = snapshot.ActiveDeviceName ?? string.Empty;
        // Cancels a microphone recording whose device has vanished; external recordings are not
        // tied to a device and keep running.
        if (mIsRecording && !mIsExternalRecording && !IsDeviceAvailable(mCurrentDevice))
        {
            CancelRecording();
            // Cancelling clears mCurrentDevice, so the new active device has to be stored after
            // it.
            mCurrentDevice = currentDeviceName;
            return;
        }

        // While recording, the snapshot's device is ignored so the capture device does not change
        // in the middle of a recording.
        if (!mIsRecording)
        {
            mCurrentDevice = currentDeviceName;
        }
    }

    private void OnWsStateChanged(AIWebSocketStateChangedEvent e)
    {
        // With the socket gone nothing can be sent, so the recording is dropped locally without a
        // cancel or end message.
        if (!e.IsConnected && mIsRecording)
        {
            AbortRecordingIfActive();
        }
    }

    /// <summary>
    /// 开始录音并进入 ASR 语音输入链路。
    /// </summary>
    public void StartRecording(string deviceName, bool bufferUntilSubmit = false)
    {
        if (mIsRecording)
        {
            return;
        }

        if (mSocketService == null || !mSocketService.IsConnected)
        {
            return;
        }

        if (string.IsNullOrEmpty(deviceName))
        {
            return;
        }

        // In streaming mode, the server must accept voice_start before the microphone opens;
        // buffered mode sends voice_start later, in FinishRecording.
        if (!bufferUntilSubmit && !mSocketService.SendVoiceStart())
        {
            return;
        }

        // Clears leftover state first, because this also resets mBufferUntilSubmit and
        // mCurrentDevice, which are set on the next lines.
        ReleaseRecordingData();
        mBufferUntilSubmit = bufferUntilSubmit;
        mCurrentDevice = deviceName;
        // Loops a one-second clip at 16 kHz, so the clip holds 16,000 frames and the pump must
        // read it before it wraps.
        mRecordingClip = Microphone.Start(deviceName, true, 1, RecordingSampleRate);
        if (mRecordingClip == null)
        {
            // Undoes the voice_start already sent when the microphone fails to open.
            if (!bufferUntilSubmit)
            {
                mSocketService.SendVoiceCancel();
            }
            ReleaseRecordingData();
            return;
        }

        mLastSampleFramePosition = 0;
        mIsRecording = true;
        mRecordingStartTime = Time.unscaledTime;

        StartRecordingWatch();
        StartAudioPump();
        // Runs after mCurrentDevice is set, so the Recording event carries the device name.
        SetState(VoiceInputState.Recording);
    }

    public void StopRecording()
    {
        FinishRecording(submitToAsr: true);
    }

    public void CancelRecording()
    {
        FinishRecording(submitToAsr: false);
    }

    /// <summary>
    /// Runs a whole external recording in one call; if appending fails, the started session is
    /// cancelled and the method returns false.
    /// </summary>
    public bool SubmitExternalRecording(float[] samples, int sampleRate, int channels, string sourceName)
    {
        if (samples == null || samples.Length == 0)
        {
            return false;
        }

        if (!BeginExternalRecording(sampleRate, channels, sourceName))
        {
            return false;
        }

        if (!AppendExternalRecordingSamples(samples, sampleRate, channels))
        {
            CancelExternalRecording();
            return false;
        }

        return EndExternalRecording();
    }

    public bool BeginExternalRecording(int sampleRate, int channels, string sourceName)
    {
        if (mIsRecording)
        {
            return false;
        }

        if (mSocketService == null || !mSocketService.IsConnected)
        {
            return false;
        }

        if (!mSocketService.SendVoiceStart())
        {
            return false;
        }

        // External sources have no clip and no audio pump; samples arrive only through
        // AppendExternalRecordingSamples, but the 30-second watch still applies.
        mCurrentDevice = string.IsNullOrEmpty(sourceName) ? "external_pcm" : sourceName;
        mRecordingClip = null;
        mLastSampleFramePosition = 0;
        mIsExternalRecording = true;
        mIsRecording = true;
        mRecordingStartTime = Time.unscaledTime;
        StartRecordingWatch();
        SetState(VoiceInputState.Recording);
        return true;
    }

    public bool AppendExternalRecordingSamples(float[] samples, int sampleRate, int channels)
    {
        if (!mIsRecording || !mIsExternalRecording)
        {
            return false;
        }

        if (samples == null || samples.Length == 0)
        {
            // Treats an empty batch as a successful no-op.
            return true;
        }

        if (mSocketService == null || !mSocketService.IsConnected)
        {
            return false;
        }

        // Converts the batch to 16 kHz mono and sends it at once, without going through the submit
        // buffer.
        var normalizedSamples = NormalizeToRecordingFormat(samples, sampleRate, channels);
        SendPcmSamplesInChunks(normalizedSamples, normalizedSamples.Length);
        return true;
    }

    public bool EndExternalRecording()
    {
        if (!mIsRecording || !mIsExternalRecording)
        {
            return false;
        }

        return FinishRecording(submitToAsr: true);
    }

    public bool CancelExternalRecording()
    {
        if (!mIsRecording || !mIsExternalRecording)
        {
            return false;
        }

        return FinishRecording(submitToAsr: false);
    }

    public bool TryGetRecentVoiceLevel(float windowSeconds, out float rms, out float peak)
    {
        rms = 0f;
        peak = 0f;
        if (!mIsRecording || mRecordingClip == null || string.IsNullOrEmpty(mCurrentDevice))
        {
            return false;
        }

        if (!Microphone.IsRecording(mCurrentDevice))
        {
            return false;
        }

        var position = Microphone.GetPosition(mCurrentDevice);
        if (position <= 0)
        {
            return false;
        }

        // The window is at least 50 ms and is clamped to the frames written since the start of the
        // clip, so the read never wraps: a 0.2 s window at 16 kHz asks for 3,200 frames, but at
        // position 1,000 only frames 0 to 999 are read.
        var sampleFrameCount = Mathf.Clamp(
            Mathf.CeilToInt(Mathf.Max(0.05f, windowSeconds) * mRecordingClip.frequency),
            1,
            Mathf.Min(position, mRecordingClip.samples));

        var startFrame = Mathf.Max(0, position - sampleFrameCount);
        var frameData = ReadFramesFromLoopClip(startFrame, sampleFrameCount);
        var mono = ConvertToMono(frameData, mRecordingClip.channels, sampleFrameCount);
        if (mono.Length == 0)
        {
            return false;
        }

        float sumSquares = 0f;
        for (var i = 0; i < mono.Length; i++)
        {
            var sample = mono[i];
            var abs = Mathf.Abs(sample);
            if (abs > peak)
            {
                peak = abs;
            }

            sumSquares += sample * sample;
        }

        // RMS and peak are on the -1 to 1 float scale of the mono average.
        rms = Mathf.Sqrt(sumSquares / mono.Length);
        return true;
    }

    private bool FinishRecording(bool submitToAsr)
    {
        if (!mIsRecording)
        {
            return false;
        }

        StopRecordingWatch();
        StopAudioPump();

        // Reads the audio still in the clip, including a final partial chunk, before the
        // microphone is stopped.
        if (submitToAsr && !mIsExternalRecording)
        {
            FlushAvailableAudio(sendPartialChunk: true);
        }

        bool result;
        // In buffered mode, cancelling sends nothing and returns true; submitting sends start,
        // every held chunk and then end in one go, and returns false if any step fails.
        if (mBufferUntilSubmit)
        {
            result = !submitToAsr;
            if (submitToAsr && mSocketService != null)
            {
                if (mSocketService.SendVoiceStart())
                {
                    var allChunksSent = true;
                    foreach (var chunk in mPendingPcm)
                    {
                        // Sends copies because ReleaseRecordingData zeroes the buffered arrays
                        // right afterwards.
                        if (!mSocketService.SendVoicePcmChunk((byte[])chunk.Clone()))
                        {
                            allChunksSent = false;
                            break;
                        }
                    }

                    // A failed chunk sends voice_cancel instead of voice_end; the result is false
                    // either way.
                    result = allChunksSent ? mSocketService.SendVoiceEnd() : mSocketService.SendVoiceCancel();
                    if (!allChunksSent)
                    {
                        result = false;
                    }
                }
            }
        }
        else
        {
            // In streaming mode, start and all chunks have already been sent, so only end or
            // cancel remains.
            result = submitToAsr
                ? mSocketService != null && mSocketService.SendVoiceEnd()
                : mSocketService != null && mSocketService.SendVoiceCancel();
        }

        // Runs before the Idle event, so that event's DeviceName is null.
        ReleaseRecordingData();
        SetState(VoiceInputState.Idle);
        return result;
    }

    private void AbortRecordingIfActive()
    {
        if (!mIsRecording)
        {
            return;
        }

        StopRecordingWatch();
        StopAudioPump();
        ReleaseRecordingData();
        SetState(VoiceInputState.Idle);
    }

    private void ReleaseRecordingData()
    {
        StopRecordingWatch();
        StopAudioPump();
        // Only a microphone recording holds the device; external sources leave it alone.
        if (!mIsExternalRecording && !string.IsNullOrEmpty(mCurrentDevice) && Microphone.IsRecording(mCurrentDevice))
        {
            Microphone.End(mCurrentDevice);
        }

        var clip = mRecordingClip;
        mRecordingClip = null;
        mIsRecording = false;
        mIsExternalRecording = false;
        mLastSampleFramePosition = 0;
        mRecordingStartTime = 0f;
        foreach (var chunk in mPendingPcm)
        {
            // Zeroes the buffered audio before dropping the references to it.
            Array.Clear(chunk, 0, chunk.Length);
        }
        mPendingPcm.Clear();
        mBufferUntilSubmit = false;
        mCurrentDevice = null;

        if (clip != null)
        {
            UnityEngine.Object.Destroy(clip);
        }
    }

    private void StartRecordingWatch()
    {
        AIRuntimeDriver.CreateIfNeeded();
        var driver = AIRuntimeDriver.Instance;
        // The new version invalidates any earlier watch coroutine that is still waiting.
        var version = ++mRecordingWatchVersion;
        driver.Run(WatchRecordingTimeout(version));
    }

    private void StopRecordingWatch()
    {
        ++mRecordingWatchVersion;
    }

    private IEnumerator WatchRecordingTimeout(int version)
    {
        while (version == mRecordingWatchVersion && mIsRecording && !AIRuntimeDriver.IsShuttingDown)
        {
            var elapsedSeconds = Time.unscaledTime - mRecordingStartTime;
            // Stops 0.1 s before the limit, which matches the check interval, so the recording
            // ends at about 29.9 to 30 s instead of running past it.
            if (elapsedSeconds >= MaxRecordingDurationSeconds - 0.1f)
            {
                StopRecording();
                yield break;
            }

            yield return new WaitForSecondsRealtime(AutoStopCheckIntervalSeconds);
        }
    }

    private void StartAudioPump()
    {
        AIRuntimeDriver.CreateIfNeeded();
        var driver = AIRuntimeDriver.Instance;
        var version = ++mAudioPumpVersion;
        driver.Run(PumpAudioChunks(version));
    }

    private void StopAudioPump()
    {
        ++mAudioPumpVersion;
    }

    private IEnumerator PumpAudioChunks(int version)
    {
        // Each pass reads only whole chunks; a partial tail waits for more audio or for the final
        // flush.
        while (version == mAudioPumpVersion && mIsRecording && !AIRuntimeDriver.IsShuttingDown)
        {
            FlushAvailableAudio(sendPartialChunk: false);
            yield return new WaitForSecondsRealtime(AudioPumpIntervalSeconds);
        }
    }

    private void FlushAvailableAudio(bool sendPartialChunk)
    {
        if (!mIsRecording || mRecordingClip == null || string.IsNullOrEmpty(mCurrentDevice))
        {
            return;
        }

        if (!Microphone.IsRecording(mCurrentDevice))
        {
            return;
        }

        var currentPosition = Microphone.GetPosition(mCurrentDevice);
        var availableFrames = currentPosition - mLastSampleFramePosition;
        // The position has wrapped past the end of the loop. For example, a last read at 15,000
        // and a position now at 600 give -14,400 + 16,000 = 1,600 available frames.
        if (availableFrames < 0)
        {
            availableFrames += mRecordingClip.samples;
        }

        // With sendPartialChunk set, a tail shorter than 1,600 frames is sent as a smaller chunk.
        while (availableFrames >= ChunkSampleFrames || (sendPartialChunk && availableFrames > 0))
        {
            var frameCountToRead = availableFrames >= ChunkSampleFrames ? ChunkSampleFrames : availableFrames;
            var rawData = ReadFramesFromLoopClip(mLastSampleFramePosition, frameCountToRead);
            var monoSamples = ConvertToMono(rawData, mRecordingClip.channels, frameCountToRead);
            var pcmBytes = FloatToPcm16(monoSamples);
            if (pcmBytes.Length > 0)
            {
                if (mBufferUntilSubmit)
                {
                    mPendingPcm.Add(pcmBytes);
                }
                else
                {
                    mSocketService?.SendVoicePcmChunk(pcmBytes);
                }
            }

            // Advances the read position modulo the clip length, so 15,000 + 1,600 becomes 600.
            mLastSampleFramePosition = (mLastSampleFramePosition + frameCountToRead) % mRecordingClip.samples;
            availableFrames -= frameCountToRead;
        }
    }

    private float[] ReadFramesFromLoopClip(int startFrame, int frameCount)
    {
        if (mRecordingClip == null || frameCount <= 0)
        {
            return Array.Empty<float>();
        }

        var channels = Mathf.Max(1, mRecordingClip.channels);
        var totalSamples = mRecordingClip.samples;
        var output = new float[frameCount * channels];

        // Reads a contiguous range in one call; otherwise the read is split at the clip end, so
        // 1,600 frames starting at 15,000 take 1,000 frames from the end and 600 from the start.
        if (startFrame + frameCount <= totalSamples)
        {
            mRecordingClip.GetData(output, startFrame);
            return output;
        }

        var firstPartFrames = totalSamples - startFrame;
        var secondPartFrames = frameCount - firstPartFrames;
        var firstPart = new float[firstPartFrames * channels];
        var secondPart = new float[secondPartFrames * channels];

        mRecordingClip.GetData(firstPart, startFrame);
        mRecordingClip.GetData(secondPart, 0);

        Array.Copy(firstPart, 0, output, 0, firstPart.Length);
        Array.Copy(secondPart, 0, output, firstPart.Length, secondPart.Length);
        return output;
    }

    private void SendPcmSamplesInChunks(float[] monoSamples, int sampleCount)
    {
        if (monoSamples == null || sampleCount <= 0)
        {
            return;
        }

        var offset = 0;
        while (offset < sampleCount)
        {
            // The last chunk may be shorter than 1,600 samples.
            var chunkFrames = Mathf.Min(ChunkSampleFrames, sampleCount - offset);
            var chunkSamples = new float[chunkFrames];
            Array.Copy(monoSamples, offset, chunkSamples, 0, chunkFrames);
            var pcmBytes = FloatToPcm16(chunkSamples);
            mSocketService?.SendVoicePcmChunk(pcmBytes);
            offset += chunkFrames;
        }
    }

    private static float[] NormalizeToRecordingFormat(float[] samples, int sampleRate, int channels)
    {
        var safeChannels = Mathf.Max(1, channels);
        // The frame count is the sample count divided by the channel count, so a trailing partial
        // frame is dropped.
        var monoSamples = ConvertToMono(samples, safeChannels, samples.Length / safeChannels);
        var safeSampleRate = Mathf.Max(1, sampleRate);
        if (safeSampleRate == RecordingSampleRate)
        {
            return monoSamples;
        }

        // Scales the target length by the rate ratio: 4,800 samples at 48 kHz become 1,600 at 16
        // kHz.
        var targetSampleCount = Mathf.Max(1, Mathf.RoundToInt(monoSamples.Length * (float)RecordingSampleRate / safeSampleRate));
        var resampled = new float[targetSampleCount];
        for (var i = 0; i < targetSampleCount; i++)
        {
            // Maps the first and last output samples onto the first and last inputs and
            // interpolates linearly between neighbours.
            var sourceIndex = i * (float)(monoSamples.Length - 1) / Mathf.Max(1, targetSampleCount - 1);
            var leftIndex = Mathf.Clamp(Mathf.FloorToInt(sourceIndex), 0, monoSamples.Length - 1);
            var rightIndex = Mathf.Clamp(leftIndex + 1, 0, monoSamples.Length - 1);
            var t = sourceIndex - leftIndex;
            resampled[i] = Mathf.Lerp(monoSamples[leftIndex], monoSamples[rightIndex], t);
        }

        return resampled;
    }

    private static float[] ConvertToMono(float[] rawData, int channels, int frameCount)
    {
        if (rawData == null || rawData.Length == 0 || frameCount <= 0)
        {
            return Array.Empty<float>();
        }

        var safeChannels = Mathf.Max(1, channels);
        if (safeChannels == 1)
        {
            var copyCount = Mathf.Min(frameCount, rawData.Length);
            var mono = new float[copyCount];
            Array.Copy(rawData, mono, copyCount);
            return mono;
        }

        // Averages the channels of each interleaved frame; both frameCount and the array length
        // cap the output.
        var outputCount = Mathf.Min(frameCount, rawData.Length / safeChannels);
        var output = new float[outputCount];
        for (var frame = 0; frame < outputCount; frame++)
        {
            float sum = 0f;
            var baseIndex = frame * safeChannels;
            for (var c = 0; c < safeChannels; c++)
            {
                sum += rawData[baseIndex + c];
            }

            output[frame] = sum / safeChannels;
        }

        return output;
    }

    private static byte[] FloatToPcm16(float[] samples)
    {
        if (samples == null || samples.Length == 0)
        {
            return Array.Empty<byte>();
        }

        var pcmBytes = new byte[samples.Length * 2];
        for (var i = 0; i < samples.Length; i++)
        {
            // Clamps to -1 to 1, scales by 32,767 and writes the low byte first: 0.5 becomes
            // 16,383, giving bytes 0xFF and then 0x3F.
            var pcmValue = (short)(Mathf.Clamp(samples[i], -1f, 1f) * short.MaxValue);
            pcmBytes[i * 2] = (byte)(pcmValue & 0xFF);
            pcmBytes[i * 2 + 1] = (byte)((pcmValue >> 8) & 0xFF);
        }

        return pcmBytes;
    }

    private void SetState(VoiceInputState state)
    {
        // Sends events only on an actual change, so a repeated Idle transition is silent.
        if (mState == state)
        {
            return;
        }

        mState = state;
        mArchitecture.SendEvent(new AIVoiceInputStateChangedEvent
        {
            State = state,
            DeviceName = mCurrentDevice
        });
    }

    private static bool IsDeviceAvailable(string deviceName)
    {
        if (string.IsNullOrEmpty(deviceName))
        {
            return false;
        }

        var devices = Microphone.devices;
        if (devices == null)
        {
            return false;
        }

        for (var i = 0; i < devices.Length; i++)
        {
            // Device names must match exactly, including case.
            if (string.Equals(devices[i], deviceName, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }
}
