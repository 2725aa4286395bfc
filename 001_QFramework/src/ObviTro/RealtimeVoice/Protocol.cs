/*
 * Checks the JSON frames a realtime voice server sends and builds the JSON frames the client sends
 * back. ParseServer loads one object through ReadObject, filters on its type, then reads each
 * field with the strict helpers Str, Num, Bool and Amount, which throw FormatException when a
 * value is missing, has the wrong type or is out of range. ParseServer returns ParseResult.Invalid
 * for any exception that DurationProtocol.IsParseError accepts. Outgoing builders put their fields
 * in a shared envelope and pass through Encode, which limits frame size. The durationMode flag
 * changes both the accepted event types and the auto.ready settings that must be present.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObviTro.RealtimeVoice
{
    public static class Protocol
    {
        public const int InputSampleRate = 16000;
        public const int OutputSampleRate = 24000;
        /// <summary>
        /// Maximum byte length of an outgoing PCM frame. ParseServer also uses it as the maximum
        /// length of the base64 text in an incoming audio delta.
        /// </summary>
        public const int InputFrameBytes = 3200;
        public const int HeartbeatSeconds = 5;

        /// <summary>
        /// Parses exactly one JSON object. A null body becomes empty text, so JObject.Load fails
        /// instead of being given a null reader.
        /// </summary>
        public static JObject ReadObject(string json)
        {
            string body = json == null ? string.Empty : json;
            // DateParseHandling.None keeps date-like strings as strings, so Str still sees
            // JTokenType.String. MaxDepth stops deeply nested input.
            using var reader = new JsonTextReader(new System.IO.StringReader(body))
            {
                DateParseHandling = DateParseHandling.None,
                MaxDepth = 16
            };
            // Duplicate keys throw here, so a frame cannot carry two different values for the same
            // field.
            var value = JObject.Load(reader, new JsonLoadSettings
            {
                DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
            });
            // A successful Read after the object means another token follows it, such as a second
            // object. The body is then rejected rather than partly used.
            if (reader.Read())
            {
                throw new FormatException();
            }
            return value;
        }

        /// <summary>
        /// Returns Unknown for unrecognised types, Invalid for malformed known types, and Known
        /// with a filled result otherwise. The result stays null unless the result is Known.
        /// </summary>
        public static ParseResult ParseServer(
            string json,
            out ServerEvent result,
            bool durationMode = false
        )
        {
            result = null;
            try
            {
                var o = ReadObject(json);
                string type = Str(o, "type");
                // The first switch only decides whether a type is accepted. Each field is checked
                // in the second switch, after the common fields have been read.
                switch (type)
                {
                    case "auto.ready":
                    case "auto.mic":
                    case "auto.stopped":
                    case "auto.input.started":
                    case "auto.input.ended":
                    case "auto.input.text":
                    case "auto.queued":
                    case "auto.text.delta":
                    case "auto.audio.delta":
                    case "auto.billing":
                    case "auto.error":
                    case "session.error":
                        break;
                    case "duration.ack":
                    case "duration.billing":
                    case "duration.pong":
                    case "duration.warning":
                    case "auto.turn.ready_for_played":
                    case "auto.played.ack":
                    case "auto.warning":
                        // Types used only in duration sessions report Unknown outside durationMode
                        // rather than Invalid, so an ordinary session can ignore them.
                        if (durationMode)
                        {
                            break;
                        }
                        return ParseResult.Unknown;
                    default:
                        return ParseResult.Unknown;
                }

                var e = new ServerEvent
                {
                    Type = type,
                    DurationMode = durationMode
                };
                // Every accepted type except session.error must carry session_id and epoch.
                // session.error may leave them out, but if a key is present it must still be
                // valid.
                if (type != "session.error" || o["session_id"] != null)
                {
                    e.SessionId = Str(o, "session_id");
                }
                if (type != "session.error" || o["epoch"] != null)
                {
                    e.Epoch = Num(o, "epoch");
                }
                // turn_id is optional at this point but is always checked when present.
                // RequireTurn later makes it mandatory for the turn-bound types.
                if (o["turn_id"] != null)
                {
                    e.TurnId = ValidateTurnId(Str(o, "turn_id"));
                }
                switch (type)
                {
                    case "auto.ready":
                        // The interruption value must match the mode:
                        // "stop_playback_cancel_generation" with durationMode and
                        // "stop_playback_complete_billing" without it. Sample rates must equal the
                        // fixed input and output constants.
                        if (Str(o, "mode") != "auto" ||
                            Num(o, "input_sample_rate") != InputSampleRate ||
                            Num(o, "output_sample_rate") != OutputSampleRate ||
                            Str(o, "interruption") != (
                                durationMode
                                    ? "stop_playback_cancel_generation"
                                    : "stop_playback_complete_billing"
                            ) ||
                            Num(o, "end_silence_ms") <= 0)
                        {
                            throw new FormatException();
                        }
                        long duration = Num(o, "max_input_ms");
                        // Allows 1 to 60000 ms, so the checked int cast that follows cannot
                        // overflow.
                        if (duration <= 0 ||
                            duration > 60000)
                        {
                            throw new FormatException();
                        }
                        e.MaxInputMs = checked((int)duration);
                        if (durationMode)
                        {
                            // Duration mode requires fixed timing values. The 5000 ms heartbeat
                            // interval matches HeartbeatSeconds. Idle, session and turn limits
                            // only need to be positive, because Num already rejects negative
                            // values.
                            if (Str(o, "protocol_version") !=
                                    "realtime-duration-v1" ||
                                !Bool(o, "requires_start") ||
                                Num(o, "start_timeout_ms") != 15000 ||
                                Num(o, "idle_stop_ms") == 0 ||
                                Num(o, "max_session_ms") == 0 ||
                                Num(o, "max_turns") == 0 ||
                                Num(o, "heartbeat_interval_ms") != 5000 ||
                                Num(o, "heartbeat_timeout_ms") != 15000)
                            {
                                throw new FormatException();
                            }
                            DurationProtocol.ValidatePrice(o["billing"] as JObject);
                            // After the checks above pass, the received heartbeat values equal
                            // these constants, so the constants are stored.
                            e.HeartbeatIntervalMs = 5000;
                            e.HeartbeatTimeoutMs = 15000;
                        }
                        else if (o["protocol_version"] != null)
                        {
                            throw new FormatException();
                        }
                        break;
                    case "auto.mic":
                        // A direct type check is used because a plain bool cast would also accept
                        // strings like "true".
                        if (o["enabled"]?.Type != JTokenType.Boolean)
                        {
                            throw new FormatException();
                        }
                        e.MicEnabled = (bool)o["enabled"];
                        break;
                    case "auto.stopped":
                        e.Reason = Str(o, "reason");
                        break;
                    case "auto.input.ended":
                    case "auto.queued":
                        RequireTurn(e);
                        break;
                    case "auto.input.text":
                        RequireTurn(e);
                        e.Text = Str(o, "text");
                        break;
                    case "auto.text.delta":
                        RequireTurn(e);
                        e.Seq = Num(o, "seq");
                        e.Text = Str(o, "text");
                        break;
                    case "auto.audio.delta":
                        RequireTurn(e);
                        e.Seq = Num(o, "seq");
                        string b64 = Str(o, "audio");
                        // Checking the text length before decoding bounds the work done. For
                        // example, the largest allowed payload of 2400 bytes encodes to exactly
                        // 3200 base64 characters.
                        if (b64.Length > InputFrameBytes)
                        {
                            throw new FormatException();
                        }
                        e.Audio = Convert.FromBase64String(b64);
                        // Audio must be non-empty, at most 2400 bytes, and of even length.
                        // Re-encoding must reproduce the received text, which rejects
                        // non-canonical base64 such as embedded whitespace that FromBase64String
                        // would skip.
                        if (e.Audio.Length == 0 ||
                            e.Audio.Length > 2400 ||
                            e.Audio.Length % 2 != 0 ||
                            Convert.ToBase64String(e.Audio) != b64)
                        {
                            throw new FormatException();
                        }
                        break;
                    case "auto.billing":
                        // Per-turn billing is not allowed in a duration session. The throw turns
                        // this frame into a parse failure instead of a billing update.
                        if (durationMode)
                        {
                            throw new FormatException();
                        }
                        RequireTurn(e);
                        e.BillingState = Str(o, "state");
                        e.ReservedPoints = Amount(o, "reserved_points");
                        e.ActualPoints = Amount(o, "actual_points");
                        break;
                    case "auto.error":
                    case "session.error":
                        e.Code = Str(o, "code");
                        break;
                    case "auto.warning":
                        e.Code = Str(o, "code");
                        break;
                    case "duration.ack":
                        // request_id must follow the same character and length rules as a turn id.
                        e.RequestId = ValidateTurnId(Str(o, "request_id"));
                        e.Command = Str(o, "command");
                        if (e.Command != "duration.start" &&
                            e.Command != "duration.stop")
                        {
                            throw new FormatException();
                        }
                        e.Accepted = Bool(o, "ok");
                        // When ok is true, error_code must be present and explicitly null. When ok
                        // is false, it must be a non-empty string.
                        e.Code = NullableCode(o, "error_code", e.Accepted);
                        e.DurationBilling = DurationBilling.Read(o["billing"] as JObject);
                        break;
                    case "duration.billing":
                        e.DurationBilling = DurationBilling.Read(o["billing"] as JObject);
                        break;
                    case "duration.pong":
                        e.Seq = Num(o, "seq");
                        // The value is discarded. The call only requires server_time to be a
                        // non-empty string.
                        Str(o, "server_time");
                        break;
                    case "duration.warning":
                        e.Code = Str(o, "code");
                        // The remaining funded seconds are stored in Seq.
                        e.Seq = Num(o, "funded_remaining_seconds");
                        break;
                    case "auto.turn.ready_for_played":
                        RequireTurn(e);
                        break;
                    case "auto.played.ack":
                        RequireTurn(e);
                        e.Accepted = Bool(o, "accepted");
                        e.Code = NullableCode(o, "error_code", e.Accepted);
                        break;
                }
                result = e;
                return ParseResult.Known;
            }
            catch (Exception exception) when (
                DurationProtocol.IsParseError(exception)
            )
            {
                return ParseResult.Invalid;
            }
        }

        private static void RequireTurn(ServerEvent e)
        {
            if (e.TurnId == null)
            {
                throw new FormatException();
            }
        }

        /// <summary>
        /// Accepts 1 to 64 letters, digits, underscores or hyphens. \A and \z anchor the whole
        /// string, so a trailing newline fails where $ would allow it.
        /// </summary>
        public static string ValidateTurnId(string id)
        {
            if (id == null ||
                !Regex.IsMatch(id, @"\A[A-Za-z0-9_-]{1,64}\z"))
            {
                throw new FormatException();
            }
            return id;
        }

        /// <summary>
        /// Throws for a null object, a missing key, a non-string token or an empty string. A result
        /// is therefore never null or empty.
        /// </summary>
        public static string Str(JObject o, string key)
        {
            if (o == null ||
                o[key]?.Type != JTokenType.String ||
                string.IsNullOrEmpty((string)o[key]))
            {
                throw new FormatException();
            }
            return (string)o[key];
        }

        /// <summary>
        /// An explicit JSON null returns null, but a missing key still throws through Str.
        /// Otherwise the value must be digits with an optional fraction: "12.50" passes, while
        /// "-1", ".5" and "1." throw.
        /// </summary>
        public static string Amount(JObject o, string key)
        {
            if (o[key]?.Type == JTokenType.Null)
            {
                return null;
            }
            string value = Str(o, key);
            if (!Regex.IsMatch(value, @"\A[0-9]+(?:\.[0-9]+)?\z"))
            {
                throw new FormatException();
            }
            return value;
        }

        internal static bool Bool(JObject o, string key)
        {
            if (o == null || o[key]?.Type != JTokenType.Boolean)
            {
                throw new FormatException();
            }
            return (bool)o[key];
        }

        /// <summary>
        /// A missing key gives a null token type, which is not JTokenType.Null, so on success the
        /// key must exist with a null value.
        /// </summary>
        private static string NullableCode(JObject o, string key, bool success)
        {
            if (success)
            {
                if (o[key]?.Type != JTokenType.Null)
                {
                    throw new FormatException();
                }
                return null;
            }
            return Str(o, key);
        }

        /// <summary>
        /// Only integer tokens are accepted, so 5.0 or "5" throws. Negative values and
        /// long.MaxValue are rejected, which leaves zero as the smallest accepted value.
        /// </summary>
        public static long Num(JObject o, string key)
        {
            if (o == null || o[key]?.Type != JTokenType.Integer)
            {
                throw new FormatException();
            }
            long number = o[key].Value<long>();
            if (number < 0 || number == long.MaxValue)
            {
                throw new FormatException();
            }
            return number;
        }

        /// <summary>
        /// Compact formatting keeps frames small. The limit counts UTF-8 bytes, not characters, so
        /// non-ASCII text reaches the 8192 limit sooner.
        /// </summary>
        private static string Encode(JObject o)
        {
            string s = o.ToString(Formatting.None);
            if (Encoding.UTF8.GetByteCount(s) > 8192)
            {
                throw new ArgumentException("Realtime frame too large.");
            }
            return s;
        }
        /// <summary>
        /// Shared header for the session-scoped outgoing frames. epoch is always sent as 0.
        /// </summary>
        private static JObject Envelope(string type, string session)
        {
            if (string.IsNullOrWhiteSpace(session))
            {
                throw new ArgumentException("Missing session.");
            }
            return new JObject { ["type"] = type, ["session_id"] = session, ["epoch"] = 0 };
        }

        /// <summary>
        /// Builds the authentication frame without the envelope, so it has no epoch. Blank or
        /// whitespace-only arguments throw before any JSON is built.
        /// </summary>
        public static string Auth(string sessionId, string ticket)
        {
            if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(ticket))
            {
                throw new ArgumentException();
            }
            return Encode(new JObject {
                ["type"] = "session.auth", ["session_id"] = sessionId, ["ticket"] = ticket
            });
        }
        public static string InputAudio(string session, long seq, byte[] pcm)
        {
            // Applies the same sequence range as Num on the receiving side. PCM must be 1 to 3200
            // bytes with an even count. For example, 3200 bytes become 4268 base64 characters,
            // well under the Encode limit.
            if (seq < 0 || seq == long.MaxValue || pcm == null || pcm.Length == 0 ||
                pcm.Length > InputFrameBytes || pcm.Length % 2 != 0)
            {
                throw new ArgumentException("Invalid PCM frame.");
            }
            var o = Envelope("auto.audio", session); o["seq"] = seq;
            o["audio"] = Convert.ToBase64String(pcm); return Encode(o);
        }
        public static string Microphone(string session, bool enabled)
        { var o = Envelope("auto.mic", session); o["enabled"] = enabled; return Encode(o); }
        public static string Close(string session) => Encode(Envelope("session.close", session));
        /// <summary>
        /// Checks the turn id before encoding, so an invalid id throws instead of being sent.
        /// </summary>
        internal static string Ack(string session, string turn)
        { var o = Envelope("auto.played", session); o["turn_id"] = ValidateTurnId(turn); return Encode(o); }
    }
}
