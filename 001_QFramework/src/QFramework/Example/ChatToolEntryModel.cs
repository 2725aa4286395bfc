/*
 * Keeps an in-memory store of chat tool confirmation entries, held both as an insertion-ordered
 * list and as a dictionary by entry id. Incoming entries are cloned and normalized before storage,
 * and every read or update result is a fresh clone, so callers never hold the stored objects. Each
 * mutation bumps Version, letting readers detect change by comparing one number. Conversation
 * filtering compares each stored key, normalized on insert, with the caller's key passed through
 * the same ChatConversationKeys.Normalize call.
 */
using System.Collections.Generic;

namespace QFramework.Example
{
    public static class ChatToolEntryStatus
    {
        public const string Pending = "pending";
        public const string Confirmed = "confirmed";
        public const string Cancelled = "cancelled";
        public const string Expired = "expired";
        public const string Invalid = "invalid";

        /// <summary>
        /// A null, empty or blank status counts as pending; otherwise only "pending" in any letter
        /// case is actionable, so "Confirmed" or "expired" give false.
        /// </summary>
        public static bool IsActionable(string status)
        {
            return string.IsNullOrWhiteSpace(status) ||
                   string.Equals(status, Pending, System.StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// The Status and ButtonText defaults here match the fallbacks Normalize applies to blank
    /// values.
    /// </summary>
    [System.Serializable]
    public sealed class ChatConfirmEntryData
    {
        public string EntryId = string.Empty;
        public string ToolType = string.Empty;
        public string Title = string.Empty;
        public string ButtonText = "查看";
        public string ReferenceId = string.Empty;
        public string SourceRequestId = string.Empty;
        public string PayloadJson = string.Empty;
        public string Status = ChatToolEntryStatus.Pending;
        public string ConversationKey = "normal";
        /// <summary>
        /// A value of zero or less is replaced with the current UTC ticks when the entry is stored.
        /// </summary>
        public long CreatedAtTicks;

        /// <summary>
        /// Field-by-field copy; all fields are strings or a long, so the copy shares nothing
        /// mutable with the source. A new field must be added here and in CopyInto.
        /// </summary>
        public ChatConfirmEntryData Clone()
        {
            return new ChatConfirmEntryData
            {
                EntryId = EntryId,
                ToolType = ToolType,
                Title = Title,
                ButtonText = ButtonText,
                ReferenceId = ReferenceId,
                SourceRequestId = SourceRequestId,
                PayloadJson = PayloadJson,
                Status = Status,
                ConversationKey = ConversationKey,
                CreatedAtTicks = CreatedAtTicks
            };
        }
    }

    public sealed class ChatToolEntryModel : AbstractModel
    {
        /// <summary>
        /// The list gives insertion order for reads, and the dictionary gives lookup by id; both
        /// must reference the same instances and be changed together.
        /// </summary>
        private readonly List<ChatConfirmEntryData> mEntries = new List<ChatConfirmEntryData>();
        private readonly Dictionary<string, ChatConfirmEntryData> mEntryById =
            new Dictionary<string, ChatConfirmEntryData>();

        /// <summary>
        /// Starts at 0 and rises on every mutation, including a replace that changes no values.
        /// </summary>
        public int Version { get; private set; }

        protected override void OnInit()
        {
        }

        /// <summary>
        /// An id already present updates the stored object in place, keeping its list position; a
        /// new id is appended. For example, a blank id gets "tool_entry_" plus 32 hex digits and is
        /// always appended.
        /// </summary>
        public ChatConfirmEntryData AddOrReplace(ChatConfirmEntryData entry)
        {
            var normalized = Normalize(entry);
            if (mEntryById.TryGetValue(normalized.EntryId, out var existing))
            {
                // Updating in place keeps the single instance that both the list and the
                // dictionary point to; CopyInto skips EntryId, which already matches.
                CopyInto(existing, normalized);
                Version++;
                return existing.Clone();
            }

            mEntries.Add(normalized);
            mEntryById[normalized.EntryId] = normalized;
            Version++;
            return normalized.Clone();
        }

        /// <summary>
        /// Returns false with null, leaving Version unchanged, for a blank or unknown id. Ids match
        /// exactly and case-sensitively. A blank status resets to pending; others are trimmed but
        /// not checked against the known constants.
        /// </summary>
        public bool TryUpdateStatus(string entryId, string status, out ChatConfirmEntryData updated)
        {
            updated = null;
            if (string.IsNullOrWhiteSpace(entryId) ||
                !mEntryById.TryGetValue(entryId, out var entry))
            {
                return false;
            }

            entry.Status = string.IsNullOrWhiteSpace(status)
                ? ChatToolEntryStatus.Pending
                : status.Trim();
            Version++;
            updated = entry.Clone();
            return true;
        }

        public bool Remove(string entryId, out string conversationKey)
        {
            // Stays "normal" when nothing is removed; on success it reports the removed entry's
            // key.
            conversationKey = "normal";
            if (string.IsNullOrWhiteSpace(entryId) ||
                !mEntryById.TryGetValue(entryId, out var entry))
            {
                return false;
            }

            conversationKey = entry.ConversationKey;
            mEntryById.Remove(entryId);
            // The entry instance is found by a linear scan of the list.
            mEntries.Remove(entry);
            Version++;
            return true;
        }

        /// <summary>
        /// Null for a blank or unknown id; otherwise a clone, so edits to the result do not reach
        /// the store.
        /// </summary>
        public ChatConfirmEntryData Get(string entryId)
        {
            if (string.IsNullOrWhiteSpace(entryId) ||
                !mEntryById.TryGetValue(entryId, out var entry))
            {
                return null;
            }

            return entry.Clone();
        }

        /// <summary>
        /// Returns matching clones in insertion order, or an empty array when none match; status is
        /// not checked.
        /// </summary>
        public ChatConfirmEntryData[] GetEntries(string conversationKey)
        {
            var normalizedConversationKey = ChatConversationKeys.Normalize(conversationKey);
            var entries = new List<ChatConfirmEntryData>();
            for (var i = 0; i < mEntries.Count; i++)
            {
                var entry = mEntries[i];
                if (entry != null &&
                    string.Equals(entry.ConversationKey,
                        normalizedConversationKey,
                        System.StringComparison.Ordinal))
                {
                    entries.Add(entry.Clone());
                }
            }

            return entries.ToArray();
        }

        public ChatConfirmEntryData[] GetAllEntries()
        {
            var entries = new ChatConfirmEntryData[mEntries.Count];
            for (var i = 0; i < mEntries.Count; i++)
            {
                entries[i] = mEntries[i]?.Clone();
            }

            return entries;
        }

        /// <summary>
        /// Uses the same matching rule as GetEntries but stops at the first hit; cancelled or
        /// expired entries still count.
        /// </summary>
        public bool HasDisplayEntries(string conversationKey)
        {
            var normalizedConversationKey = ChatConversationKeys.Normalize(conversationKey);
            for (var i = 0; i < mEntries.Count; i++)
            {
                var entry = mEntries[i];
                if (entry != null &&
                    string.Equals(entry.ConversationKey,
                        normalizedConversationKey,
                        System.StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Clears both collections and bumps Version once.
        /// </summary>
        public void Reset()
        {
            mEntries.Clear();
            mEntryById.Clear();
            Version++;
        }

        private static ChatConfirmEntryData Normalize(ChatConfirmEntryData entry)
        {
            // Works on a clone so the caller's object is never modified; null input becomes a
            // default entry.
            var normalized = entry != null ? entry.Clone() : new ChatConfirmEntryData();
            if (string.IsNullOrWhiteSpace(normalized.EntryId))
            {
                normalized.EntryId = "tool_entry_" + System.Guid.NewGuid().ToString("N");
            }

            // Null strings become empty; only ButtonText and Status are trimmed and given
            // fallbacks when blank.
            normalized.ToolType = normalized.ToolType ?? string.Empty;
            normalized.Title = normalized.Title ?? string.Empty;
            normalized.ButtonText = string.IsNullOrWhiteSpace(normalized.ButtonText)
                ? "查看"
                : normalized.ButtonText.Trim();
            normalized.ReferenceId = normalized.ReferenceId ?? string.Empty;
            normalized.SourceRequestId = normalized.SourceRequestId ?? string.Empty;
            normalized.PayloadJson = normalized.PayloadJson ?? string.Empty;
            normalized.Status = string.IsNullOrWhiteSpace(normalized.Status)
                ? ChatToolEntryStatus.Pending
                : normalized.Status.Trim();
            normalized.ConversationKey = ChatConversationKeys.Normalize(normalized.ConversationKey);
            // On a replace this also applies, so an incoming entry with ticks 0 overwrites the
            // stored creation time with the current time.
            if (normalized.CreatedAtTicks <= 0)
            {
                normalized.CreatedAtTicks = System.DateTime.UtcNow.Ticks;
            }

            return normalized;
        }

        /// <summary>
        /// Copies every field but EntryId, covering the same fields as Clone.
        /// </summary>
        private static void CopyInto(
            ChatConfirmEntryData target,
            ChatConfirmEntryData source)
        {
            target.ToolType = source.ToolType;
            target.Title = source.Title;
            target.ButtonText = source.ButtonText;
            target.ReferenceId = source.ReferenceId;
            target.SourceRequestId = source.SourceRequestId;
            target.PayloadJson = source.PayloadJson;
            target.Status = source.Status;
            target.ConversationKey = source.ConversationKey;
            target.CreatedAtTicks = source.CreatedAtTicks;
        }
    }
}
