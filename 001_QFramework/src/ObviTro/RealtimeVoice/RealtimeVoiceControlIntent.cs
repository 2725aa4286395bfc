/*
 * Keeps an optimistic on/off value with a queue of up to 16 requests the server has not yet
 * confirmed, confirmed oldest first against a deadline of 10 units on the caller's clock. Request
 * sends and updates Value at once, rolling back if the send fails. Confirm pops matching
 * acknowledgements, TimedOut reports when the oldest is overdue, and Reset drops everything.
 */
using System.Collections.Generic;

namespace ObviTro.RealtimeVoice
{
    public sealed class RealtimeVoiceControlIntent
    {
        private readonly Queue<bool> pending = new Queue<bool>();
        private int revision;
        public bool Value { get; private set; }
        public bool HasPending { get { return pending.Count > 0; } }
        public double Deadline { get; private set; }

        public void Reset(bool value) { revision++; pending.Clear(); Value = value; Deadline = 0; }

        public bool Request(bool value, double now, System.Func<bool, bool> send)
        {
            if (value == Value) return true;
            if (pending.Count >= 16) return false;
            // The snapshot is kept for rollback; sentRevision lets a failed send skip rollback
            // when Reset or Confirm ran during send.
            bool oldValue = Value; bool[] oldValues = pending.ToArray(); double oldDeadline = Deadline; int sentRevision = revision;
            pending.Enqueue(value); Value = value;
            // Only the oldest request is timed: a first request at now 5 gets Deadline 15.
            if (pending.Count == 1) Deadline = now + 10.0;
            if (send(value)) return true;
            if (revision == sentRevision)
            {
                pending.Clear();
                foreach (bool queued in oldValues) pending.Enqueue(queued);
                Value = oldValue; Deadline = oldDeadline;
            }
            return false;
        }

        public void Confirm(bool value, double now)
        {
            revision++;
            if (pending.Count == 0) { Value = value; return; }
            // An acknowledgement that does not match the oldest pending value is ignored, though
            // revision was already bumped.
            if (pending.Peek() != value) return;
            pending.Dequeue();
            // With requests still queued, Value keeps the latest requested value and the next one
            // gets a fresh 10-unit deadline.
            if (pending.Count == 0) { Value = value; Deadline = 0; } else Deadline = now + 10.0;
        }

        public bool TimedOut(double now) { return HasPending && now >= Deadline; }
    }
}
