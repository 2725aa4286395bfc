/*
 * Lays out 24 kHz audio chunks back to back on a clock in seconds and decodes little-endian PCM16
 * to floats.
 */
using System;

namespace ObviTro.RealtimeVoice
{
    public sealed class RealtimeVoicePlaybackTimeline
    {
        public double End { get; private set; }
        public void Clear() { End = 0; }
        public double Schedule(double now, int samples, double leadSeconds)
        {
            if (double.IsNaN(now) || double.IsInfinity(now) || now < 0 || samples <= 0 ||
                double.IsNaN(leadSeconds) || double.IsInfinity(leadSeconds) || leadSeconds < 0)
                throw new ArgumentException("Invalid audio schedule.");
            // Queued audio continues where the last chunk ended, and after a gap it starts lead
            // seconds ahead. With End 2.0, now 1.5 and lead 0.1, start is 2.0, and 4800 samples
            // move End to 2.2.
            double start = Math.Max(End, now + leadSeconds);
            End = start + samples / 24000.0;
            return start;
        }
        public static bool Delivered(double now, double end, double bufferSeconds)
        {
            return bufferSeconds >= 0 && now >= end + bufferSeconds;
        }
        public static float[] Decode(byte[] pcm)
        {
            if (pcm == null || pcm.Length == 0 || pcm.Length % 2 != 0) throw new ArgumentException("Invalid PCM16.");
            float[] samples = new float[pcm.Length / 2];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = (short)(pcm[i * 2] | (pcm[i * 2 + 1] << 8)) / 32768.0f;
            return samples;
        }
    }
}
