// Stand-in for Unity's audio types: AudioClip keeps its sample data (SetData/GetData work on it);
// AudioSource playback is plain state that moves on in real time on the frame loop (nothing is
// heard): a clip ends after its length, a streamed clip's reader callback is pulled at the clip's
// rate. AudioSettings.dspTime runs from a stopwatch. There is no microphone here.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);

        const int ChunkFrames = 4096;
        float[] mData;
        PCMReaderCallback mReader;

        AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;
        public AudioDataLoadState loadState { get; private set; }
        /// <summary>An import setting; assets of the program load in the background.</summary>
        public bool loadInBackground { get; internal set; } = true;

        internal bool IsStream { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => Create(name, lengthSamples, channels, frequency, stream, null);

        /// <summary>A clip of that size; a non-streamed clip is filled from the callback at once, a streamed one while it plays.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream,
            PCMReaderCallback pcmreadercallback)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            var clip = new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                IsStream = stream,
                mReader = pcmreadercallback,
                loadState = AudioDataLoadState.Loaded,
            };
            if (!stream)
            {
                clip.mData = new float[(long)lengthSamples * channels];
                if (pcmreadercallback != null)
                {
                    for (int frame = 0; frame < lengthSamples; frame += ChunkFrames)
                    {
                        var chunk = new float[Math.Min(ChunkFrames, lengthSamples - frame) * channels];
                        pcmreadercallback(chunk);
                        Array.Copy(chunk, 0, clip.mData, (long)frame * channels, chunk.Length);
                    }
                }
            }
            return clip;
        }

        public bool LoadAudioData()
        {
            loadState = AudioDataLoadState.Loaded;
            return true;
        }

        public bool UnloadAudioData()
        {
            loadState = AudioDataLoadState.Unloaded;
            return true;
        }

        /// <summary>Copies interleaved samples from frame offsetSamples on, wrapping at the end of the clip.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || mData == null || offsetSamples < 0) return false;
            long start = (long)(offsetSamples % samples) * channels;
            for (int i = 0; i < data.Length; i++) data[i] = mData[(start + i) % mData.Length];
            return true;
        }

        /// <summary>Writes interleaved samples from frame offsetSamples on, wrapping at the end of the clip.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || mData == null || offsetSamples < 0) return false;
            long start = (long)(offsetSamples % samples) * channels;
            for (int i = 0; i < data.Length; i++) mData[(start + i) % mData.Length] = data[i];
            return true;
        }

        internal float SampleAt(long frame, int channel)
        {
            if (mData == null || channel < 0 || channel >= channels) return 0f;
            long index = ((frame % samples + samples) % samples) * channels + channel;
            return mData[index];
        }

        // Pulls the next samples of a streamed clip from its reader, as the audio device would.
        internal void ReadStream(float[] buffer)
        {
            if (mReader != null) mReader(buffer);
            else Array.Clear(buffer, 0, buffer.Length);
        }
    }

    public class AudioSource : Behaviour
    {
        const int ChunkFrames = 4096;
        static readonly HashSet<AudioSource> sActive = new HashSet<AudioSource>(ReferenceEqualityComparer.Instance);

        AudioClip mClip;
        bool mPlaying;
        double mStartAt;       // dspTime at which playback begins (later for PlayScheduled)
        double mLastAdvance;   // dspTime up to which the position has been moved on
        double mPosition;      // seconds into the clip
        double mFrameRemainder;
        float[] mRecentStream = Array.Empty<float>();

        static AudioSource()
        {
            EngineLoop.LateTick += AdvanceAll;
        }

        public AudioClip clip
        {
            get => mClip;
            set
            {
                if (ReferenceEquals(mClip, value)) return;
                if (mPlaying) Stop();
                mClip = value;
                mPosition = 0;
            }
        }

        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }

        public bool isPlaying
        {
            get
            {
                Advance();
                return mPlaying;
            }
        }

        public int timeSamples
        {
            get { Advance(); return mClip != null ? (int)(mPosition * mClip.frequency) : 0; }
            set { Advance(); mPosition = mClip != null ? Math.Max(0, Math.Min(value, mClip.samples)) / (double)mClip.frequency : 0; }
        }

        public void Play() => PlayScheduled(AudioSettings.dspTime);

        /// <summary>Starts playing at the given dspTime; isPlaying is true from now on, as in Unity.</summary>
        public void PlayScheduled(double time)
        {
            if (mClip == null) return;
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return;
            }
            if (mPlaying) mPosition = 0;
            mPlaying = true;
            mStartAt = time;
            mLastAdvance = AudioSettings.dspTime;
            mFrameRemainder = 0;
            lock (sActive) sActive.Add(this);
        }

        public void Stop()
        {
            mPlaying = false;
            mPosition = 0;
            mRecentStream = Array.Empty<float>();
            lock (sActive) sActive.Remove(this);
        }

        /// <summary>The latest output of one channel (the clip's samples at the play position, times volume).</summary>
        public void GetOutputData(float[] samples, int channel)
        {
            if (samples == null) throw new ArgumentNullException(nameof(samples));
            Array.Clear(samples, 0, samples.Length);
            if (!isPlaying || mClip == null || channel < 0 || channel >= mClip.channels) return;
            int channels = mClip.channels;
            if (mClip.IsStream)
            {
                int frames = mRecentStream.Length / channels;
                int count = Math.Min(frames, samples.Length);
                for (int i = 0; i < count; i++)
                    samples[samples.Length - count + i] = mRecentStream[(frames - count + i) * channels + channel] * volume;
                return;
            }
            long end = (long)(mPosition * mClip.frequency);
            for (int i = 0; i < samples.Length; i++)
                samples[i] = mClip.SampleAt(end - samples.Length + i, channel) * volume;
        }

        static void AdvanceAll()
        {
            AudioSource[] sources;
            lock (sActive)
            {
                sources = new AudioSource[sActive.Count];
                sActive.CopyTo(sources);
            }
            foreach (var source in sources)
            {
                if (!source) { lock (sActive) sActive.Remove(source); continue; }
                if (!source.isActiveAndEnabled) { source.Stop(); continue; }
                source.Advance();
            }
        }

        // Moves the play position on by the real time passed since the last call.
        void Advance()
        {
            if (!mPlaying) return;
            double now = AudioSettings.dspTime;
            double from = Math.Max(mLastAdvance, mStartAt);
            mLastAdvance = now;
            if (now <= from || AudioListener.pause) return;
            if (!mClip) { Stop(); return; }
            double length = mClip.length;
            double seconds = (now - from) * Math.Max(0f, pitch);
            if (!loop) seconds = Math.Min(seconds, length - mPosition);
            if (mClip.IsStream) PullStream(seconds);
            mPosition += seconds;
            if (mPosition < length) return;
            if (loop) mPosition %= length;
            else Stop();
        }

        void PullStream(double seconds)
        {
            double frames = seconds * mClip.frequency + mFrameRemainder;
            long whole = (long)frames;
            mFrameRemainder = frames - whole;
            while (whole > 0)
            {
                int count = (int)Math.Min(ChunkFrames, whole);
                var buffer = new float[count * mClip.channels];
                mClip.ReadStream(buffer);
                mRecentStream = buffer;
                whole -= count;
            }
        }
    }

    public class AudioListener : Behaviour
    {
        /// <summary>While true, playing sources do not move on.</summary>
        public static bool pause { get; set; }
    }

    public sealed class AudioSettings
    {
        static readonly Stopwatch sClock = Stopwatch.StartNew();

        public static double dspTime => sClock.Elapsed.TotalSeconds;

        public static void GetDSPBufferSize(out int bufferLength, out int numBuffers)
        {
            bufferLength = 1024;
            numBuffers = 4;
        }
    }

    /// <summary>No recording device exists here.</summary>
    public sealed class Microphone
    {
        public static string[] devices => Array.Empty<string>();

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency) => null;

        public static void End(string deviceName) { }

        public static bool IsRecording(string deviceName) => false;

        public static int GetPosition(string deviceName) => 0;

        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq)
        {
            minFreq = 0;
            maxFreq = 0;
        }
    }
}
