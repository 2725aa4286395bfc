/*
 * Holds one decoded server message as a flat record whose setters are reachable only inside this
 * assembly. Fields for audio, text, turn billing, duration billing, command replies and heartbeat
 * settings all share this one type. RealtimeVoiceBilling.FromEvent copies its turn id, billing
 * state and point strings.
 */
using System;
using Newtonsoft.Json.Linq;

namespace ObviTro.RealtimeVoice
{
    public sealed class ServerEvent
    {
        public string Type { get; internal set; }
        public string SessionId { get; internal set; }
        public long Epoch { get; internal set; }
        public string TurnId { get; internal set; }
        public long Seq { get; internal set; }
        public byte[] Audio { get; internal set; }
        public string Text { get; internal set; }
        public string Code { get; internal set; }
        public string Reason { get; internal set; }
        public bool MicEnabled { get; internal set; }
        public int MaxInputMs { get; internal set; }
        public string BillingState { get; internal set; }
        /// <summary>
        /// Point amounts stay as unparsed text here, unlike the decimal amounts in DurationBilling.
        /// </summary>
        public string ReservedPoints { get; internal set; }
        public string ActualPoints { get; internal set; }
        public bool DurationMode { get; internal set; }
        public DurationBilling DurationBilling { get; internal set; }
        public string RequestId { get; internal set; }
        public string Command { get; internal set; }
        public bool Accepted { get; internal set; }
        public int HeartbeatIntervalMs { get; internal set; }
        public int HeartbeatTimeoutMs { get; internal set; }
    }
}
