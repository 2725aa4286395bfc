/*
 * Turns interleaved float audio at any supported rate into 16 kHz mono 16-bit little-endian PCM.
 * The output goes out in 3200-byte frames of 1600 samples. Append averages the channels, resamples
 * by linear interpolation and quantizes. It carries the last sample and the position across calls
 * so chunks join without a seam. Reset drops any partial frame and restarts the timeline.
 */
using System;

namespace ObviTro.RealtimeVoice
{
    public sealed class RealtimeVoicePcmEncoder
    {
        private readonly int rate; private readonly int channels; private readonly Func<byte[], bool> send;
        /// <summary>
        /// Positions use units in which one input sample spans 16000 and one output sample spans
        /// rate, so no fractional error builds up.
        /// </summary>
        private readonly byte[] frame = new byte[3200]; private long nextPosition; private long sourceIndex = -1;
        private float previous; private int bytes, version;
        public int PendingSamples { get { return bytes / 2; } }
        public RealtimeVoicePcmEncoder(int inputRate, int inputChannels, Func<byte[], bool> sendFrame)
        {
            if (inputRate < 8000 || inputRate > 192000 || inputChannels < 1 || inputChannels > 8) throw new ArgumentOutOfRangeException();
            rate = inputRate; channels = inputChannels; send = sendFrame ?? throw new ArgumentNullException("sendFrame");
        }
        public bool Append(float[] interleaved)
        {
            if (interleaved == null || interleaved.Length % channels != 0) throw new ArgumentException("Incomplete input frame.");
            int start = version;
            for (int i = 0; i < interleaved.Length; i += channels)
            {
                double sample = 0;
                for (int c = 0; c < channels; c++)
                {
                    float value = interleaved[i + c];
                    // A NaN or infinite value resets the stream and drops the rest of this call;
                    // frames already sent stay sent.
                    if (float.IsNaN(value) || float.IsInfinity(value)) { Reset(); return false; }
                    sample += Math.Max(-1f, Math.Min(1f, value));
                }
                float current = (float)(sample / channels);
                sourceIndex++;
                long sourceEnd = sourceIndex * 16000L;
                // This emits every output sample that falls up to this input sample. At 48000 Hz,
                // outputs fall at 0, 48000 and 96000, so every third input sample yields one. At
                // 8000 Hz two outputs fall per input, at fractions 0.5 and 1.0.
                while (nextPosition <= sourceEnd)
                {
                    double interpolationPosition = sourceIndex == 0
                        ? 1.0
                        : (nextPosition - (sourceEnd - 16000L)) / 16000.0;
                    float value = sourceIndex == 0
                        ? current
                        : (float)(previous + (current - previous) * interpolationPosition);
                    nextPosition += rate;
                    // Full scale 1.0 rounds to 32768 and is then clamped to 32767.
                    int sample16 = (int)Math.Round(Math.Max(-1f, Math.Min(1f, value)) * 32768.0);
                    sample16 = Math.Max(Int16.MinValue, Math.Min(Int16.MaxValue, sample16));
                    frame[bytes++] = (byte)(sample16 & 0xff);
                    frame[bytes++] = (byte)((sample16 >> 8) & 0xff);
                    if (bytes == frame.Length)
                    {
                        bool sent;
                        // The same array is zeroed as soon as send returns, so a callback that
                        // keeps the reference later sees zeros.
                        try { sent = send(frame); } finally { Array.Clear(frame, 0, frame.Length); bytes = 0; }
                        // A failed send, or a Reset during the callback (seen as a changed
                        // version), resets the stream and ends the call.
                        if (!sent || version != start) { Reset(); return false; }
                    }
                }
                previous = current;
            }
            return true;
        }
        public void Reset()
        {
            Array.Clear(frame, 0, frame.Length); bytes = 0; previous = 0; sourceIndex = -1; nextPosition = 0; version++;
        }
    }
}
