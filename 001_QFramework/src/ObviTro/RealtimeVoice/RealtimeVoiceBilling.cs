/*
 * Tracks the billing status of one voice turn as plain strings. A record comes from one of three
 * sources: an empty record for a turn not yet reported, a copy of a server event's billing fields,
 * or a parsed HTTP reply. Point amounts stay as text. State is compared against fixed names to
 * tell finished turns from known in-progress ones.
 */
using System;
using Newtonsoft.Json.Linq;

namespace ObviTro.RealtimeVoice
{
    public sealed class RealtimeVoiceBilling
    {
        public string TurnId { get; private set; }
        public string State { get; private set; }
        public string ReservedPoints { get; private set; }
        public string ActualPoints { get; private set; }
        public bool IsFinal
        {
            // A turn in any of these three states is treated as finished; every other state,
            // including null, counts as not final.
            get { return State == "SETTLED" || State == "REJECTED" || State == "ABANDONED"; }
        }
        public bool IsKnown
        {
            // Null or an unlisted name makes this false, so a record made by Pending reads as
            // unknown until a state arrives.
            get { return IsFinal || State == "REVIEW" || State == "COLLECTING" || State == "PREPARING" ||
                State == "RESERVING" || State == "RESERVED" || State == "DISPATCHING" || State == "SETTLING"; }
        }
        public static RealtimeVoiceBilling Pending(string turn)
        {
            return new RealtimeVoiceBilling { TurnId = Protocol.ValidateTurnId(turn) };
        }
        public static RealtimeVoiceBilling FromEvent(ServerEvent e)
        {
            return new RealtimeVoiceBilling
            {
                TurnId = e.TurnId, State = e.BillingState,
                ReservedPoints = e.ReservedPoints, ActualPoints = e.ActualPoints
            };
        }
        public static bool TryParse(long status, string json, string turn, out RealtimeVoiceBilling value)
        {
            value = null;
            // Only an HTTP 200 is parsed; any other status gives false with value left null.
            if (status != 200) return false;
            try
            {
                JObject root = Protocol.ReadObject(json);
                JObject data;
                // The body's code must be an integer token equal to 200, so a string "200" fails.
                // data must be an object, and its turn_id must equal the requested turn, so a
                // reply for another turn is refused.
                if (root["code"] == null || root["code"].Type != JTokenType.Integer ||
                    root["code"].Value<long>() != 200 || !((data = root["data"] as JObject) != null) ||
                    Protocol.Str(data, "turn_id") != turn) return false;
                value = new RealtimeVoiceBilling
                {
                    TurnId = Protocol.ValidateTurnId(turn), State = Protocol.Str(data, "state"),
                    ReservedPoints = Protocol.Amount(data, "reserved_points"),
                    ActualPoints = Protocol.Amount(data, "actual_points")
                };
                return true;
            }
            catch (Exception e) when (
                e is Newtonsoft.Json.JsonException || e is ArgumentException || e is FormatException || e is OverflowException)
            {
                // Malformed JSON or a bad field read ends as false instead of an exception;
                // exceptions of other types still propagate.
                return false;
            }
        }
    }
}
