// Stand-in for UnityEngine.Texture, Texture2D, RenderTexture and ImageConversion: sizes, formats and
// pixel data kept as plain state (nothing is uploaded to a GPU). LoadImage reads the real size from a
// PNG or JPEG header and keeps the encoded bytes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Texture : Object
    {
        internal int mWidth;
        internal int mHeight;

        public int width => mWidth;
        public int height => mHeight;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        static Texture2D sGray;
        Color32[] mPixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// mipChain is ignored here, as is updateMipmaps in Apply: no mip levels exist, unlike
        /// Unity.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive.");
            mWidth = width;
            mHeight = height;
            format = textureFormat;
        }

        /// <summary>A 4x4 mid-gray texture, as Unity's built-in one.</summary>
        public static Texture2D grayTexture
        {
            get
            {
                if (sGray == null)
                {
                    sGray = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityGrey" };
                    var pixels = new Color32[16];
                    for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(128, 128, 128, 255);
                    sGray.SetPixels32(pixels);
                    sGray.Apply(false, false);
                }
                return sGray;
            }
        }

        internal TextureFormat format { get; private set; }
        internal Color32[] Pixels => mPixels;
        public bool isReadable { get; private set; } = true;

        /// <summary>The encoded image bytes given to LoadImage, if any.</summary>
        internal byte[] EncodedData { get; private set; }

        public void SetPixels32(Color32[] colors)
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            if (colors == null || colors.Length != mWidth * mHeight)
                throw new ArgumentException("Texture2D.SetPixels32: size of data does not match the texture size.");
            mPixels = (Color32[])colors.Clone();
            EncodedData = null;
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            if (makeNoLongerReadable) isReadable = false;
        }

        internal bool LoadEncoded(byte[] data, bool markNonReadable)
        {
            if (!isReadable || !TryReadImageSize(data, out int w, out int h, out bool png)) return false;
            mWidth = w;
            mHeight = h;
            format = png ? TextureFormat.RGBA32 : TextureFormat.RGB24;
            EncodedData = (byte[])data.Clone();
            // The image is not decoded, so Pixels is null afterwards and EncodeToJPG gives black.
            // Unity would decode the pixels.
            mPixels = null;
            if (markNonReadable) isReadable = false;
            return true;
        }

        // Reads the image size from a PNG IHDR chunk or a JPEG start-of-frame segment.
        static bool TryReadImageSize(byte[] data, out int width, out int height, out bool png)
        {
            width = height = 0;
            png = false;
            if (data == null || data.Length < 24) return false;
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            bool isPng = true;
            for (int i = 0; i < signature.Length; i++) isPng &= data[i] == signature[i];
            if (isPng)
            {
                if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
                width = ReadInt32BE(data, 16);
                height = ReadInt32BE(data, 20);
                png = true;
                return width > 0 && height > 0;
            }
            if (data[0] != 0xFF || data[1] != 0xD8) return false;
            int pos = 2;
            while (pos + 4 <= data.Length)
            {
                if (data[pos] != 0xFF) return false;
                byte marker = data[pos + 1];
                if (marker == 0xFF) { pos++; continue; }
                if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) { pos += 2; continue; }
                if (marker == 0xD9 || marker == 0xDA) return false;
                int length = (data[pos + 2] << 8) | data[pos + 3];
                bool startOfFrame = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                if (startOfFrame)
                {
                    if (pos + 9 > data.Length) return false;
                    height = (data[pos + 5] << 8) | data[pos + 6];
                    width = (data[pos + 7] << 8) | data[pos + 8];
                    return width > 0 && height > 0;
                }
                pos += 2 + length;
            }
            return false;
        }

        static int ReadInt32BE(byte[] data, int offset)
            => (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
    }

    public static class ImageConversion
    {
        /// <summary>Takes the size and format of a PNG or JPEG image; false (texture unchanged) for other data.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new NullReferenceException("tex");
            return tex.LoadEncoded(data, markNonReadable);
        }

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        /// <summary>A real JPEG of the texture's pixels (through StbImageWriteSharp); unset pixels are black.</summary>
        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            // isReadable is not checked here, but Unity needs a readable texture to encode.
            int w = tex.width, h = tex.height;
            var rgb = new byte[w * h * 3];
            var pixels = tex.Pixels;
            if (pixels != null)
            {
                // Unity keeps the bottom row first; the image file starts with the top row.
                for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var c = pixels[(h - 1 - y) * w + x];
                    int at = (y * w + x) * 3;
                    rgb[at] = c.r; rgb[at + 1] = c.g; rgb[at + 2] = c.b;
                }
            }
            using var stream = new System.IO.MemoryStream();
            new StbImageWriteSharp.ImageWriter().WriteJpg(rgb, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlue, stream, Mathf.Clamp(quality, 1, 100));
            return stream.ToArray();
        }
    }

    public class RenderTexture : Texture
    {
        static readonly HashSet<RenderTexture> sTemporaries = new HashSet<RenderTexture>();
        bool mCreated;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("RenderTexture dimensions must be positive.");
            mWidth = width;
            mHeight = height;
            this.depth = depth;
            this.format = format;
        }

        internal int depth { get; }
        internal RenderTextureFormat format { get; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            // This is always a new texture. Unity may hand back a released temporary of the same
            // size and format.
            var texture = new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
            texture.Create();
            lock (sTemporaries) sTemporaries.Add(texture);
            return texture;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (ReferenceEquals(temp, null)) return;
            bool known;
            lock (sTemporaries) known = sTemporaries.Remove(temp);
            if (!known) Debug.LogError("Attempting to release RenderTexture that was not gotten as a temp buffer");
            // Unity keeps a released temporary for reuse, while here IsCreated turns false at
            // once.
            temp.Release();
        }

        public bool Create() => mCreated = true;

        public void Release() => mCreated = false;

        public bool IsCreated() => mCreated;
    }
}
