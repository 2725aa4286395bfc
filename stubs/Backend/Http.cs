// Plain stand-in of the program's server: JSON envelope replies, request body reading, ids and time formatting.
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public static class Reply
    {
        // {code:200, message, data} with HTTP 200.
        public static IResult Ok(JToken data, string message = "ok") =>
            Json(200, new JObject { ["code"] = 200, ["message"] = message, ["data"] = data ?? JValue.CreateNull() });

        // Error envelope: HTTP status, business code, message and optional data.
        public static IResult Fail(int status, int code, string message, JObject data = null) =>
            Json(status, new JObject { ["code"] = code, ["message"] = message, ["data"] = (JToken)data ?? JValue.CreateNull() });

        public static IResult BadRequest(string message, string errorCode = null) =>
            Fail(400, 400, message, errorCode == null ? null : new JObject { ["errorCode"] = errorCode });

        public static IResult NotFound(string message, string errorCode = null) =>
            Fail(404, 404, message, errorCode == null ? null : new JObject { ["errorCode"] = errorCode });

        public static IResult Unauthorized(string message = "unauthorized") => Fail(401, 401, message);

        public static IResult Json(int status, JToken body) =>
            Results.Text(body.ToString(Formatting.None), "application/json; charset=utf-8", Encoding.UTF8, status);
    }

    public static class Req
    {
        // The request body as a JSON object; an empty or invalid body gives an empty object.
        public static async Task<JObject> Body(HttpContext ctx)
        {
            using var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8);
            string text = await reader.ReadToEndAsync();
            if (string.IsNullOrWhiteSpace(text)) return new JObject();
            try { return JToken.Parse(text) as JObject ?? new JObject(); }
            catch (JsonException) { return new JObject(); }
        }

        public static string Str(JObject o, string key) => o?[key]?.Type == JTokenType.String ? ((string)o[key]).Trim() : null;

        public static string BaseUrl(HttpContext ctx) => ctx.Request.Scheme + "://" + ctx.Request.Host.Value;
    }

    public static class Ids
    {
        public static string Token(int bytes = 32)
        {
            return Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static string New(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 20);

        public static string Digits(int count)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < count; i++) sb.Append((char)('0' + RandomNumberGenerator.GetInt32(10)));
            return sb.ToString();
        }

        // Stable non-negative number from text, used for the stand-in's deterministic choices.
        public static int Hash(string text)
        {
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty));
            return BitConverter.ToInt32(hash, 0) & 0x7fffffff;
        }

        public static string Sha256Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    public static class Time
    {
        public static DateTimeOffset Now => DateTimeOffset.UtcNow;

        public static string Iso(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

        public static string IsoMs(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

        public static long Ms(DateTimeOffset t) => t.ToUnixTimeMilliseconds();

        public static DateTimeOffset? Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var value) ? value : null;
        }
    }
}
