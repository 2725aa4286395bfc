/*
 * Builds and checks messages for duration-billed voice sessions. DurationProtocol serializes
 * start, stop and ping commands and forms the billing URL path. It also holds shared checks:
 * amounts must be four-decimal strings, and the price block must match one fixed tariff.
 * DurationBilling and DurationAccountStatus parse HTTP replies. Both give false on a non-200
 * status, a mismatched envelope or any parse error these checks throw, so a record is produced
 * only when every field passed.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObviTro.RealtimeVoice
{
    public static class DurationProtocol
    {
        public const string Version = "realtime-duration-v1";
        public const string PriceVersion = "realtime-duration-20261023-v1";

        /// <summary>
        /// These are the exception types the TryParse methods treat as bad input; any other type
        /// still propagates.
        /// </summary>
        internal static bool IsParseError(Exception e)
        {
            return e is JsonException || e is ArgumentException || e is FormatException || e is OverflowException;
        }

        internal static decimal Money(JObject value, string name)
        {
            string text = Protocol.Str(value, name);
            // The text must be digits, a point and exactly four digits: "3.0000" passes, while
            // "3", "3.00" or "-1.0000" throw FormatException.
            if (!System.Text.RegularExpressions.Regex.IsMatch(text, @"\A[0-9]+\.[0-9]{4}\z")) throw new FormatException();
            return decimal.Parse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
        }

        internal static void ValidatePrice(JObject value)
        {
            // Any difference from the fixed tariff throws FormatException, including a null block;
            // 3 points per minute equals 0.05 per second, and both must match.
            if (value == null || Protocol.Str(value, "mode") != "duration" ||
                Protocol.Str(value, "price_version") != PriceVersion ||
                Money(value, "points_per_minute") != 3m || Money(value, "points_per_second") != 0.05m ||
                Protocol.Str(value, "settlement_unit") != "second" ||
                Protocol.Str(value, "rounding") != "floor_total_seconds") throw new FormatException();
        }

        public static string BillingPath(string session)
        {
            // The session id is percent-escaped so it stays a single path segment.
            return "/api/realtime/v1/sessions/" + Uri.EscapeDataString(session) + "/billing";
        }

        public static string Command(string session, string command, string request)
        {
            // Only the two duration commands are allowed. The request id must be 1 to 64 letters,
            // digits, underscores or hyphens; null becomes an empty string and so fails.
            if ((command != "duration.start" && command != "duration.stop") ||
                !System.Text.RegularExpressions.Regex.IsMatch(request ?? "", @"\A[A-Za-z0-9_-]{1,64}\z"))
                throw new ArgumentException();
            // epoch is always sent as 0, and the output is compact single-line JSON.
            return new JObject { ["type"] = command, ["session_id"] = session, ["epoch"] = 0, ["request_id"] = request }
                .ToString(Formatting.None);
        }

        public static string Ping(string session, long seq)
        {
            // This uses the same envelope as Command with epoch 0, carrying the caller's seq
            // instead of a request id.
            return new JObject { ["type"] = "duration.ping", ["session_id"] = session, ["epoch"] = 0, ["seq"] = seq }
                .ToString(Formatting.None);
        }
    }

    /// <summary>
    /// One billing snapshot of a duration session, with amounts as decimals and its state names
    /// checked against fixed lists.
    /// </summary>
    public sealed class DurationBilling
    {
        public long Revision { get; private set; }
        public string CallState { get; private set; }
        public string SettlementState { get; private set; }
        public long BillableMs { get; private set; }
        public long BillableSeconds { get; private set; }
        public decimal AccruedPoints { get; private set; }
        public decimal SettledPoints { get; private set; }
        public decimal HeldPoints { get; private set; }
        public decimal? FinalPoints { get; private set; }
        public long FundedRemainingSeconds { get; private set; }
        public string Reason { get; private set; }

        public static DurationBilling Read(JObject value)
        {
            // The price block is checked before any field is read, so no record is built for
            // another tariff.
            DurationProtocol.ValidatePrice(value);
            // final_points becomes null only when present as JSON null; when absent or holding a
            // value it is read with Money.
            DurationBilling result = new DurationBilling
            {
                Revision = Protocol.Num(value, "revision"), CallState = Protocol.Str(value, "call_state"),
                SettlementState = Protocol.Str(value, "settlement_state"), BillableMs = Protocol.Num(value, "billable_ms"),
                BillableSeconds = Protocol.Num(value, "billable_seconds"),
                AccruedPoints = DurationProtocol.Money(value, "accrued_points"),
                SettledPoints = DurationProtocol.Money(value, "settled_points"),
                HeldPoints = DurationProtocol.Money(value, "held_points"),
                FinalPoints = value["final_points"] == null || value["final_points"].Type != JTokenType.Null
                    ? (decimal?)DurationProtocol.Money(value, "final_points") : null,
                FundedRemainingSeconds = Protocol.Num(value, "funded_remaining_seconds"),
                Reason = Protocol.Str(value, "reason")
            };
            DateTimeOffset asOf;
            // as_of must parse as a date and time, though the parsed value is not kept.
            if (!DateTimeOffset.TryParse(Protocol.Str(value, "as_of"), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out asOf)) throw new FormatException();
            // Unlisted call or settlement states throw FormatException, which TryParse turns into
            // false.
            if (result.CallState != "READY" && result.CallState != "ACTIVE" && result.CallState != "STOPPED") throw new FormatException();
            if (result.SettlementState != "OPEN" && result.SettlementState != "SETTLING" &&
                result.SettlementState != "SETTLED" && result.SettlementState != "REVIEW") throw new FormatException();
            return result;
        }

        public static bool TryParse(long status, string json, string session, string character, out DurationBilling billing)
        {
            billing = null;
            if (status != 200) return false;
            try
            {
                JObject root = Protocol.ReadObject(json);
                JObject data = root["data"] as JObject;
                // The envelope must have code 200 and name the expected session, character and
                // protocol version; a mismatch returns false without reading billing.
                if (Protocol.Num(root, "code") != 200 || Protocol.Str(data, "session_id") != session ||
                    Protocol.Str(data, "character_code") != character ||
                    Protocol.Str(data, "protocol_version") != DurationProtocol.Version) return false;
                // A missing or non-object billing reaches Read as null and fails its price check,
                // which ends in false.
                billing = DurationBilling.Read(data["billing"] as JObject);
                return true;
            }
            catch (Exception e) when (DurationProtocol.IsParseError(e)) { return false; }
        }
    }

    /// <summary>
    /// Says whether the account may start a new duration session, what to do otherwise and how long
    /// to wait.
    /// </summary>
    public sealed class DurationAccountStatus
    {
        public bool CanStart { get; private set; }
        public string Action { get; private set; }
        public long RetryAfterMs { get; private set; }

        public static bool TryParse(long status, string json, out DurationAccountStatus result)
        {
            result = null;
            if (status != 200) return false;
            try
            {
                JObject root = Protocol.ReadObject(json); JObject data = root["data"] as JObject;
                // can_start must be a boolean, blocked_turns and duration_sessions must be arrays,
                // and recovery_mode must be new_session, or the reply is rejected.
                if (Protocol.Num(root, "code") != 200 || data == null || data["can_start"] == null ||
                    data["can_start"].Type != JTokenType.Boolean || data["blocked_turns"] == null ||
                    data["blocked_turns"].Type != JTokenType.Array || data["duration_sessions"] == null ||
                    data["duration_sessions"].Type != JTokenType.Array ||
                    Protocol.Str(data, "recovery_mode") != "new_session") return false;
                bool ready = (bool)data["can_start"];
                string action = Protocol.Str(data, "action");
                // An action outside these four rejects the reply.
                if (action != "start_new_session" && action != "wait" && action != "review_required" && action != "unavailable")
                    return false;
                bool hasMore = Protocol.Bool(data, "has_more");
                bool durationHasMore = Protocol.Bool(data, "duration_has_more");
                long blocking = Protocol.Num(data, "blocking_total"), durationBlocking = Protocol.Num(data, "duration_blocking_total");
                // A reply that says it can start must agree with itself. That means action
                // start_new_session, both blocking totals zero, no further pages, session idle and
                // both lists empty. Any contradiction rejects the whole reply.
                if (ready) { if ((action != "start_new_session" || blocking != 0 || durationBlocking != 0) | hasMore | durationHasMore ||
                        Protocol.Str(data, "session_state") != "idle" || ((JArray)data["blocked_turns"]).Count != 0 ||
                        ((JArray)data["duration_sessions"]).Count != 0) return false; }
                // A retry_after_ms given as JSON null defaults to 5000; when absent or holding a
                // value, it is read as a number.
                result = new DurationAccountStatus
                {
                    CanStart = ready, Action = action,
                    RetryAfterMs = data["retry_after_ms"] != null && data["retry_after_ms"].Type == JTokenType.Null
                        ? 5000 : Protocol.Num(data, "retry_after_ms")
                };
                return true;
            }
            catch (Exception e) when (DurationProtocol.IsParseError(e)) { return false; }
        }
    }
}
