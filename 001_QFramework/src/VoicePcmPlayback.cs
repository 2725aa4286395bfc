/*
 * Stateless helpers for PCM16 turn playback. They size the streaming prebuffer, cut out the bytes
 * the streaming reader never consumed, and build a complete AudioClip from raw bytes.
 */
using System;
using UnityEngine;

/// <summary>Pure PCM lifecycle policy separated from Unity AudioSource so the
/// queue math, tail repair, and whole-turn clip cache are directly covered.</summary>
public static class VoicePcmPlayback
{
    public const float PrebufferSeconds = 1.0f;
    public const float DrainStableSeconds = 0.45f;
    public const float TailPaddingSeconds = 0.75f;
    public const float StopGraceSeconds = 0.35f;
    public const float TailRepairThresholdSeconds = 0.05f;

    public static int PrebufferSamples(int sampleRate, int channels, int bufferLength, int bufferCount)
    {
        // The larger of one second of audio and four times the DSP ring, for example 24000 mono
        // with 1024×4 gives max(24000, 16384) = 24000.
        var fixedMilestone = Mathf.CeilToInt(sampleRate * channels * PrebufferSeconds);
        var backendCapacity = bufferLength * bufferCount * channels * 4;
        return Mathf.Max(fixedMilestone, backendCapacity);
    }

    public static byte[] BuildTail(byte[] pcm, long consumedSamples, int rate, int channels)
    {
        // Unconsumed samples are returned only when there are at least 0.05 s of them, for example
        // 1200 at 24 kHz mono. Smaller gaps return null.
        var missingSamples = pcm.Length / 2 - consumedSamples;
        if (missingSamples <= 0 ||
            missingSamples < Mathf.CeilToInt(rate * channels * TailRepairThresholdSeconds))
            return null;
        var offset = consumedSamples * 2L;
        if (offset < 0 || offset >= pcm.Length) return null;
        var tail = new byte[pcm.Length - offset];
        Buffer.BlockCopy(pcm, (int)offset, tail, 0, tail.Length);
        return tail;
    }
    public static AudioClip BuildClip(byte[] pcmData, int sampleRate, int channels)
    {
        if (pcmData.Length < 2) return null;
        // Sample frames per channel. A trailing odd byte or a partial frame is dropped.
        var sampleCount = pcmData.Length / 2 / channels;
        if (sampleCount <= 0) return null;
        var samples = new float[sampleCount * channels];
        for (int i = 0, offset = 0; offset + 1 < pcmData.Length && i < samples.Length; offset += 2)
        {
            var raw = (short)(pcmData[offset] | (pcmData[offset + 1] << 8));
            samples[i++] = raw / 32768f;
        }
        // A non-streaming clip holding every decoded sample at once.
        var clip = AudioClip.Create("AI_TextChat_PCM", sampleCount, channels, sampleRate, false);
        clip.SetData(samples, 0);
        return clip;
    }
}
