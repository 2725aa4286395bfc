// Stand-in for UnityEngine.Networking.DownloadHandlerAudioClip and UnityWebRequestMultimedia: the body is
// kept in memory; WAV is decoded to samples, MP3 and Ogg Vorbis are measured from their frame headers
// (no decoder here, so those clips have the real length, channels and rate but play silence).
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly string mUrl;
        readonly AudioType mType;
        AudioClip mClip;
        bool mBuilt;

        public DownloadHandlerAudioClip(string url, AudioType audioType)
        {
            mUrl = url;
            mType = audioType;
        }

        public AudioClip audioClip
        {
            get
            {
                if (!mBuilt && isDone)
                {
                    mBuilt = true;
                    mClip = AudioFileReader.Read(data, mType, ClipName(mUrl));
                }
                return mClip;
            }
        }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (!(www?.downloadHandler is DownloadHandlerAudioClip handler))
                throw new InvalidOperationException("The request has no DownloadHandlerAudioClip.");
            return handler.audioClip;
        }

        static string ClipName(string url)
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri)) return Path.GetFileNameWithoutExtension(uri.LocalPath);
            return Path.GetFileNameWithoutExtension(url ?? string.Empty);
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET) { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }

    static class AudioFileReader
    {
        internal static AudioClip Read(byte[] b, AudioType type, string name)
        {
            if (b == null || b.Length < 12) return null;
            if (Tag(b, 0) == "RIFF" && Tag(b, 8) == "WAVE") return Wav(b, name);
            if (Tag(b, 0) == "OggS") return Ogg(b, name);
            return type == AudioType.WAV || type == AudioType.OGGVORBIS ? null : Mp3(b, name);
        }

        static string Tag(byte[] b, int at) => at + 4 <= b.Length ? Encoding.ASCII.GetString(b, at, 4) : string.Empty;

        static AudioClip Wav(byte[] b, string name)
        {
            int pos = 12, format = 0, channels = 0, rate = 0, bits = 0, dataStart = -1, dataLength = 0;
            while (pos + 8 <= b.Length)
            {
                string id = Tag(b, pos);
                int size = BitConverter.ToInt32(b, pos + 4), body = pos + 8;
                if (size < 0) return null;
                if (id == "fmt " && size >= 16 && body + 16 <= b.Length)
                {
                    format = BitConverter.ToUInt16(b, body);
                    channels = BitConverter.ToUInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4);
                    bits = BitConverter.ToUInt16(b, body + 14);
                    if (format == 0xFFFE && size >= 26 && body + 26 <= b.Length) format = BitConverter.ToUInt16(b, body + 24);
                }
                else if (id == "data")
                {
                    dataStart = body;
                    dataLength = Math.Min(size, b.Length - body);
                    break;
                }
                pos = body + size + (size & 1);
            }
            int bytes = bits / 8;
            if (dataStart < 0 || channels <= 0 || rate <= 0 || bytes <= 0 || (format != 1 && format != 3)) return null;
            int frames = dataLength / (bytes * channels);
            if (frames <= 0) return null;
            var samples = new float[frames * channels];
            for (int i = 0; i < samples.Length; i++)
            {
                int at = dataStart + i * bytes;
                samples[i] = format == 3 && bits == 32 ? BitConverter.ToSingle(b, at)
                    : bits == 8 ? (b[at] - 128) / 128f
                    : bits == 16 ? BitConverter.ToInt16(b, at) / 32768f
                    : bits == 24 ? ((b[at] << 8 | b[at + 1] << 16 | b[at + 2] << 24) >> 8) / 8388608f
                    : bits == 32 ? BitConverter.ToInt32(b, at) / 2147483648f : 0f;
            }
            var clip = AudioClip.Create(name, frames, channels, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        static AudioClip Ogg(byte[] b, string name)
        {
            int header = IndexOf(b, Encoding.ASCII.GetBytes("\u0001vorbis"), 0, Math.Min(b.Length, 4096));
            if (header < 0 || header + 16 > b.Length) return null;
            int channels = b[header + 11];
            int rate = BitConverter.ToInt32(b, header + 12);
            long granule = -1;
            for (int at = b.Length - 27; at >= 0 && granule < 0; at--)
                if (b[at] == 'O' && b[at + 1] == 'g' && b[at + 2] == 'g' && b[at + 3] == 'S') granule = BitConverter.ToInt64(b, at + 6);
            if (channels <= 0 || rate <= 0 || granule <= 0 || granule > int.MaxValue) return null;
            return AudioClip.Create(name, (int)granule, channels, rate, true);
        }

        static readonly int[][] sBitrates =
        {
            new[] { 0, 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448 }, // MPEG-1 layer I
            new[] { 0, 32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384 },    // MPEG-1 layer II
            new[] { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 },     // MPEG-1 layer III
            new[] { 0, 32, 48, 56, 64, 80, 96, 112, 128, 144, 160, 176, 192, 224, 256 },    // MPEG-2/2.5 layer I
            new[] { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 },         // MPEG-2/2.5 layers II, III
        };

        static AudioClip Mp3(byte[] b, string name)
        {
            int pos = 0;
            if (b[0] == 'I' && b[1] == 'D' && b[2] == '3')
                pos = 10 + ((b[6] & 0x7F) << 21 | (b[7] & 0x7F) << 14 | (b[8] & 0x7F) << 7 | (b[9] & 0x7F)) + ((b[5] & 0x10) != 0 ? 10 : 0);
            long frames = 0;
            int rate = 0, channels = 0;
            while (pos + 4 <= b.Length)
            {
                int version = (b[pos + 1] >> 3) & 3, layer = (b[pos + 1] >> 1) & 3; // version 3 = MPEG-1; layer 1 = III
                int rateIndex = (b[pos + 2] >> 2) & 3, bitrateIndex = b[pos + 2] >> 4, padding = (b[pos + 2] >> 1) & 1;
                if (b[pos] != 0xFF || (b[pos + 1] & 0xE0) != 0xE0 || version == 1 || layer == 0 || bitrateIndex == 0 || bitrateIndex == 15 || rateIndex == 3)
                {
                    pos++;
                    continue;
                }
                int sampleRate = new[] { 44100, 48000, 32000 }[rateIndex] >> (version == 3 ? 0 : version == 2 ? 1 : 2);
                if (rate != 0 && sampleRate != rate) { pos++; continue; }
                int table = version == 3 ? 3 - layer : (layer == 3 ? 3 : 4);
                int kbps = sBitrates[table][bitrateIndex];
                int perFrame = layer == 3 ? 384 : (layer == 2 || version == 3) ? 1152 : 576;
                int length = layer == 3 ? (12 * kbps * 1000 / sampleRate + padding) * 4 : perFrame / 8 * kbps * 1000 / sampleRate + padding;
                if (rate == 0) { rate = sampleRate; channels = (b[pos + 3] >> 6) == 3 ? 1 : 2; }
                frames += perFrame;
                pos += length;
            }
            if (frames <= 0 || frames > int.MaxValue) return null;
            return AudioClip.Create(name, (int)frames, channels, rate, true);
        }

        static int IndexOf(byte[] b, byte[] pattern, int start, int end)
        {
            for (int i = start; i + pattern.Length <= end; i++)
            {
                int j = 0;
                while (j < pattern.Length && b[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }
    }
}
