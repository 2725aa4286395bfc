// Plain stand-in of the program's server: generated media (small valid PNG images, WAV/PCM tones) served by the stand-in
// itself, and the payment page an order's action URL points at.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public static class Media
    {
        static readonly ConcurrentDictionary<string, byte[]> Cache = new ConcurrentDictionary<string, byte[]>();

        public static void Map(IEndpointRouteBuilder app, Store store)
        {
            app.MapGet("/media/img/{name}.png", (string name, int? size) =>
            {
                lock (store.Gate)
                    if (store.MissingMedia.Any(prefix => name.StartsWith(prefix, StringComparison.Ordinal))) return Results.NotFound();
                int side = Math.Clamp(size ?? 96, 8, 512);
                return Results.Bytes(Png(name, side, side), "image/png");
            });
            app.MapGet("/media/wallpapers/{id}.png", (string id) =>
            {
                var def = Catalog.FindWallpaper(id);
                return def == null ? Results.NotFound() : Results.Bytes(Png(id, def.Width, def.Height), "image/png");
            });
            app.MapGet("/media/audio/{id}.wav", (string id) => Results.Bytes(Wav(id), "audio/wav"));
            app.MapGet("/pay/policy", () => Results.Content("<!doctype html><meta charset=\"utf-8\"><title>Billing policy</title>" +
                "<p>Points are used by chat and voice features. This is the stand-in server's billing page.</p>", "text/html; charset=utf-8"));
            app.MapGet("/pay/{orderId}", (string orderId) =>
            {
                string status;
                lock (store.Gate) status = store.Orders.TryGetValue(orderId, out var order) ? order.Status : null;
                if (status == null) return Results.NotFound();
                string html = "<!doctype html><meta charset=\"utf-8\"><title>Payment " + orderId + "</title>" +
                    "<p>Order " + orderId + " is <b>" + status + "</b>. This stand-in has no payment provider; " +
                    "the order stays unpaid unless a test marks it paid.</p>";
                return Results.Content(html, "text/html; charset=utf-8");
            });
        }

        // A remote image asset record pointing at the stand-in's own generated PNG.
        public static JObject Image(string baseUrl, string assetId, string variant = "default", int size = 96) =>
            new JObject
            {
                ["assetId"] = assetId,
                ["variant"] = variant,
                ["version"] = 1,
                ["url"] = baseUrl + "/media/img/" + Uri.EscapeDataString(assetId) + ".png" + (size == 96 ? "" : "?size=" + size),
                ["mimeType"] = "image/png",
                ["fileExt"] = ".png",
                ["sizeBytes"] = Png(assetId, size, size).Length,
                ["width"] = size,
                ["height"] = size,
                ["durationMs"] = 0,
                ["checksum"] = Ids.Sha256Hex(Png(assetId, size, size))
            };

        public static byte[] Png(string seed, int width, int height)
        {
            return Cache.GetOrAdd("png:" + seed + ":" + width + "x" + height, _ =>
            {
                int h = Ids.Hash(seed);
                byte r0 = (byte)(h & 0xff), g0 = (byte)((h >> 8) & 0xff), b0 = (byte)((h >> 16) & 0xff);
                var raw = new byte[(width * 3 + 1) * height];
                int p = 0;
                for (int y = 0; y < height; y++)
                {
                    raw[p++] = 0;
                    for (int x = 0; x < width; x++)
                    {
                        raw[p++] = (byte)((r0 + x * 128 / Math.Max(1, width)) & 0xff);
                        raw[p++] = (byte)((g0 + y * 128 / Math.Max(1, height)) & 0xff);
                        raw[p++] = b0;
                    }
                }
                using var ms = new MemoryStream();
                ms.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
                var ihdr = new byte[13];
                WriteBE(ihdr, 0, width); WriteBE(ihdr, 4, height);
                ihdr[8] = 8; ihdr[9] = 2; ihdr[10] = 0; ihdr[11] = 0; ihdr[12] = 0;
                Chunk(ms, "IHDR", ihdr);
                using (var z = new MemoryStream())
                {
                    using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw, 0, raw.Length);
                    Chunk(ms, "IDAT", z.ToArray());
                }
                Chunk(ms, "IEND", Array.Empty<byte>());
                return ms.ToArray();
            });
        }

        // A short melody as PCM16 mono; the notes come from the seed.
        public static byte[] Pcm(string seed, int sampleRate, double seconds)
        {
            int count = (int)(sampleRate * seconds);
            var pcm = new byte[count * 2];
            int h = Ids.Hash(seed);
            double[] notes = { 261.6, 293.7, 329.6, 349.2, 392.0, 440.0, 493.9, 523.3 };
            int noteLength = Math.Max(1, count / 4);
            for (int i = 0; i < count; i++)
            {
                double freq = notes[(h >> (3 * (i / noteLength % 8))) & 7];
                double envelope = 1.0 - (i % noteLength) / (double)noteLength;
                short value = (short)(Math.Sin(2 * Math.PI * freq * i / sampleRate) * 6000 * envelope);
                pcm[2 * i] = (byte)(value & 0xff);
                pcm[2 * i + 1] = (byte)((value >> 8) & 0xff);
            }
            return pcm;
        }

        public static byte[] Wav(string seed)
        {
            return Cache.GetOrAdd("wav:" + seed, _ =>
            {
                const int rate = 16000;
                byte[] pcm = Pcm(seed, rate, 1.0);
                using var ms = new MemoryStream();
                var w = new BinaryWriter(ms);
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + pcm.Length); w.Write(Encoding.ASCII.GetBytes("WAVE"));
                w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16); w.Write((short)1); w.Write((short)1);
                w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(pcm.Length); w.Write(pcm);
                w.Flush();
                return ms.ToArray();
            });
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var len = new byte[4]; WriteBE(len, 0, data.Length); s.Write(len);
            byte[] typeBytes = Encoding.ASCII.GetBytes(type);
            s.Write(typeBytes); s.Write(data);
            uint crc = Crc(Crc(0xffffffffu, typeBytes), data) ^ 0xffffffffu;
            var c = new byte[4]; WriteBE(c, 0, (int)crc); s.Write(c);
        }

        static void WriteBE(byte[] b, int o, int v)
        {
            b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v;
        }

        static uint Crc(uint crc, byte[] data)
        {
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            return crc;
        }
    }
}
