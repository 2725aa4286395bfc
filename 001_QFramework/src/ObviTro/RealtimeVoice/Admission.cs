/*
 * Builds the JSON body for a realtime admission request, checks the server's reply and turns it
 * into a short-lived, single-use ticket, and turns failed replies into messages for the user.
 * RequestBody and TryParse share the durationMode flag. When it is set, the request carries the
 * protocol version, and the reply must echo that version, carry a billing path derived from the
 * session, and carry a billing object that passes DurationProtocol.ValidatePrice. TryParse returns
 * false for any reply that does not match the expected shape, instead of throwing. ErrorMessage
 * reads the same reply format to find an error code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObviTro.RealtimeVoice {
    /// <summary>Ephemeral admission capability.</summary>
    public sealed class AdmissionTicket {
        public string SessionId { get; }
        /// <summary>
        /// Cleared by TakeTicket or Discard, so the value can be read at most once.
        /// </summary>
        string ticket;
        public int ExpiresInSeconds { get; }
        public bool DurationMode { get; }
        public string BillingPath { get; }
        /// <summary>
        /// Starts when this object is constructed, so expiry is counted from construction, not from
        /// any server-side time.
        /// </summary>
        readonly Stopwatch age = Stopwatch.StartNew();
        internal AdmissionTicket(string session, string value, int expires, bool durationMode = false) { SessionId = session; ticket = value; ExpiresInSeconds = expires; DurationMode = durationMode; BillingPath = durationMode ? DurationProtocol.BillingPath(session) : null; }
        /// <summary>
        /// Returns the value only on the first call, and only while fewer than ExpiresInSeconds
        /// seconds have passed. It clears the stored value in both cases. With the 30-second
        /// lifetime that TryParse enforces, a call after 30 seconds or a second call gets null.
        /// </summary>
        public string TakeTicket() { var value = age.Elapsed.TotalSeconds >= ExpiresInSeconds ? null : ticket; ticket = null; return value; }
        public void Discard() => ticket = null;
        /// <summary>
        /// Keeps the ticket value out of logs and string formatting.
        /// </summary>
        public override string ToString() => "Realtime admission ticket (hidden)";
    }

    public static class Admission {
        /// <summary>
        /// Throws ArgumentException for a null code, for a code that is not 1 to 128 ASCII letters,
        /// digits, underscores or hyphens, and for any request for proactive generation. Otherwise
        /// the body always asks for auto mode with proactive generation off.
        /// </summary>
        public static string RequestBody(string characterCode, bool proactive, bool durationMode = false) {
            if (characterCode == null || !Regex.IsMatch(characterCode, "\\A[A-Za-z0-9_-]{1,128}\\z")) throw new ArgumentException("Invalid character code.");
            if (proactive) throw new ArgumentException("Auto mode does not support proactive generation.");
            var body = new JObject {["character_code"]=characterCode,["mode"]="auto",["proactive_enabled"]=false};
            if (durationMode) body["protocol_version"]="realtime-duration-v1";
            return body.ToString(Formatting.None);
        }
        /// <summary>
        /// Parses exactly one JSON object. Nesting deeper than 16 and duplicate property names
        /// throw. Date-like strings stay strings, so the callers' type checks see them as String.
        /// Any token after the object throws FormatException. Null input becomes an empty string,
        /// which fails to load.
        /// </summary>
        static JObject Read(string json) {
            using (var reader = new JsonTextReader(new StringReader(json ?? string.Empty))) {
                reader.MaxDepth = 16; reader.DateParseHandling = DateParseHandling.None;
                var o = JObject.Load(reader, new JsonLoadSettings {DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error});
                if (reader.Read()) throw new FormatException();
                return o;
            }
        }
        /// <summary>
        /// Succeeds only for HTTP 200 with a body code of 200 and a data object where session_id,
        /// ticket and mode are strings, mode is auto, and expires_in is an integer. The ticket must
        /// be exactly 43 characters and expires_in exactly 30. Exceptions of the listed types
        /// become false, and result stays null on every failure.
        /// </summary>
        public static bool TryParse(long status, string json, out AdmissionTicket result, bool durationMode = false) {
            result = null;
            if (status != 200) return false;
            try {
                var o = Read(json);
                if (o["code"]?.Type != JTokenType.Integer || o["code"].Value<long>() != 200) return false;
                if (!(o["data"] is JObject data) || data["session_id"]?.Type != JTokenType.String || data["ticket"]?.Type != JTokenType.String || data["expires_in"]?.Type != JTokenType.Integer) return false;
                if (data["mode"]?.Type != JTokenType.String || (string)data["mode"] != "auto") return false;
                var session = (string)data["session_id"]; var value = (string)data["ticket"];
                long expires = data["expires_in"].Value<long>();
                if (string.IsNullOrWhiteSpace(session) || string.IsNullOrWhiteSpace(value) || value.Length != 43 || expires != 30) return false;
                if (durationMode) {
                    if (Protocol.Str(data,"protocol_version") != "realtime-duration-v1" || Protocol.Str(data,"billing_path") != DurationProtocol.BillingPath(session)) return false;
                    DurationProtocol.ValidatePrice(data["billing"] as JObject);
                } else if (data["protocol_version"] != null) return false;
                // The cast cannot overflow because expires was checked to equal 30.
                result = new AdmissionTicket(session, value, (int)expires, durationMode); return true;
            } catch (Exception e) when (e is JsonException || e is FormatException || e is ArgumentException || e is OverflowException) { return false; }
        }
        /// <summary>
        /// Parse errors are swallowed, so a malformed or empty body still gets a message based on
        /// the status alone. The realtime_billing_not_ready code takes precedence over every
        /// status, and status 403 is split by the character_unavailable code.
        /// </summary>
        public static string ErrorMessage(long status, string json) {
            string code = null;
            try { var data = Read(json)["data"] as JObject; if (data != null && data["error_code"]?.Type == JTokenType.String) code=(string)data["error_code"]; } catch(Exception e) when (e is JsonException || e is FormatException || e is ArgumentException) {}
            if (code=="realtime_billing_not_ready") return "通话暂时不可用，请稍后重试";
            switch (status) {
                case 0: return "无法连接实时服务，请检查网络后重试";
                case 400: return "暂时无法开始通话，请稍后重试";
                case 401: return "登录已失效，请重新登录";
                case 403: return code=="character_unavailable"?"当前角色不可用于实时对话":"当前无法进入实时对话";
                case 409: return "当前已有其他语音连接，请先结束其他语音会话";
                case 408: return "实时会话创建超时，请手动重试";
                case 413: return "实时会话请求异常，请稍后重试";
                case 429: return "实时服务繁忙，请稍后手动重试";
                case 426: return "请更新客户端后使用通话";
                case 502: case 503: return "实时服务暂不可用，可继续使用原聊天功能";
                default: return "实时会话创建失败，请稍后重试";
            }
        }
    }
}
