/*
 * Keeps the chat's tool confirmation entries on top of ChatToolEntryModel and announces each
 * successful change as an event. Callers add, update, open or remove entries through the public
 * methods, and each model change that succeeds is followed by SendEvent so listeners can refresh.
 * Entries of tool type memo.change_confirmation get extra handling. Their JSON payload is parsed
 * into MemoChangeConfirmationData, either wrapped in a socket message or bare, so they can be
 * marked expired once expiresAt passes, or invalid when the memo they reference changes. OnInit
 * must run before any other member, since every method reads mModel.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using QFramework;

namespace QFramework.Example
{
    public sealed class ChatToolEntrySystem : AbstractSystem
    {
        private ChatToolEntryModel mModel;

        protected override void OnInit()
        {
            mModel = this.GetModel<ChatToolEntryModel>();
        }

        /// <summary>
        /// The event carries the id of the entry the model returns, not of the argument, so
        /// listeners see whatever id the model assigns or keeps on replace.
        /// </summary>
        public ChatConfirmEntryData AddConfirmEntry(ChatConfirmEntryData entry)
        {
            var added = mModel.AddOrReplace(entry);
            this.SendEvent(new ChatToolEntryAddedEvent { EntryId = added.EntryId });
            return added;
        }

        /// <summary>
        /// Null strings become empty and the key goes through ChatConversationKeys.Normalize. Blank
        /// button text falls back to the default, and every new entry starts as pending with the
        /// current UTC ticks.
        /// </summary>
        public ChatConfirmEntryData AddConfirmEntry(
            string toolType,
            string title,
            string referenceId,
            string payloadJson,
            string conversationKey,
            string buttonText = "查看")
        {
            return AddConfirmEntry(new ChatConfirmEntryData
            {
                ToolType = toolType ?? string.Empty,
                Title = title ?? string.Empty,
                ReferenceId = referenceId ?? string.Empty,
                PayloadJson = payloadJson ?? string.Empty,
                ConversationKey = ChatConversationKeys.Normalize(conversationKey),
                ButtonText = string.IsNullOrWhiteSpace(buttonText) ? "查看" : buttonText,
                Status = "pending",
                CreatedAtTicks = DateTime.UtcNow.Ticks
            });
        }

        /// <summary>
        /// Returns false without an event when the model reports no update, for example for an
        /// unknown id. Only a true result is followed by ChatToolEntryUpdatedEvent.
        /// </summary>
        public bool UpdateStatus(string entryId, string status)
        {
            if (!mModel.TryUpdateStatus(entryId, status, out var entry))
            {
                return false;
            }

            this.SendEvent(new ChatToolEntryUpdatedEvent { EntryId = entry.EntryId });
            return true;
        }

        /// <summary>
        /// Marks actionable memo change confirmations whose new or previous memo has this id as
        /// invalid, and returns how many were targeted. Example: one entry is a pending
        /// confirmation for memo A, one an expired confirmation for A, one a pending confirmation
        /// for memo B; passing A gives 1.
        /// </summary>
        public int InvalidateMemoChangeConfirmationsForMemoId(string memoId)
        {
            if (string.IsNullOrWhiteSpace(memoId))
            {
                return 0;
            }

            var entries = mModel.GetAllEntries();
            // Ids are gathered first and updated in a second loop, so no status changes while the
            // array is being walked. The list is only allocated once a match is found.
            List<string> entryIdsToInvalidate = null;
            for (var index = 0; index < entries.Length; index++)
            {
                var entry = entries[index];
                if (entry == null ||
                    !ChatToolEntryStatus.IsActionable(entry.Status) ||
                    !string.Equals(entry.ToolType, "memo.change_confirmation", StringComparison.OrdinalIgnoreCase) ||
                    !MemoConfirmationContainsMemoId(TryParseMemoConfirmation(entry.PayloadJson), memoId))
                {
                    continue;
                }

                if (entryIdsToInvalidate == null)
                {
                    entryIdsToInvalidate = new List<string>();
                }

                entryIdsToInvalidate.Add(entry.EntryId);
            }

            if (entryIdsToInvalidate == null)
            {
                return 0;
            }

            for (var index = 0; index < entryIdsToInvalidate.Count; index++)
            {
                UpdateStatus(entryIdsToInvalidate[index], "invalid");
            }

            // This is the number of targeted ids, not the number of UpdateStatus calls that
            // returned true.
            return entryIdsToInvalidate.Count;
        }

        /// <summary>
        /// The model hands back the removed entry's conversation key so listeners can refresh that
        /// conversation; a null id is sent as empty.
        /// </summary>
        public bool RemoveEntry(string entryId)
        {
            if (!mModel.Remove(entryId, out var conversationKey))
            {
                return false;
            }

            this.SendEvent(new ChatToolEntryRemovedEvent
            {
                EntryId = entryId ?? string.Empty,
                ConversationKey = conversationKey
            });
            return true;
        }

        /// <summary>
        /// Expiry is checked first, so an outdated confirmation becomes expired and is refused here
        /// rather than opened. Only actionable entries raise ChatToolEntryOpenRequestedEvent.
        /// </summary>
        public bool OpenEntry(string entryId)
        {
            MarkExpiredMemoConfirmationIfNeeded(entryId);

            var entry = mModel.Get(entryId);
            if (entry == null)
            {
                return false;
            }

            if (!ChatToolEntryStatus.IsActionable(entry.Status))
            {
                return false;
            }

            this.SendEvent(new ChatToolEntryOpenRequestedEvent
            {
                EntryId = entry.EntryId,
                ToolType = entry.ToolType,
                ReferenceId = entry.ReferenceId
            });
            return true;
        }

        /// <summary>
        /// Checks every entry and counts those switched to expired; each switch sends its own
        /// update event.
        /// </summary>
        public int RefreshExpiredMemoChangeConfirmations()
        {
            var entries = mModel.GetAllEntries();
            var changedCount = 0;

            for (var i = 0; i < entries.Length; i++)
            {
                if (MarkExpiredMemoConfirmationIfNeeded(entries[i]))
                {
                    changedCount++;
                }
            }

            return changedCount;
        }

        public bool MarkExpiredMemoConfirmationIfNeeded(string entryId)
        {
            return MarkExpiredMemoConfirmationIfNeeded(mModel.Get(entryId));
        }

        public ChatConfirmEntryData GetEntry(string entryId)
        {
            return mModel.Get(entryId);
        }

        public ChatConfirmEntryData[] GetEntries(string conversationKey)
        {
            return mModel.GetEntries(conversationKey);
        }

        public bool HasDisplayEntries(string conversationKey)
        {
            return mModel.HasDisplayEntries(conversationKey);
        }

        public void ResetEntries()
        {
            mModel.Reset();
            this.SendEvent(new ChatToolEntriesResetEvent());
        }

        /// <summary>
        /// Uses an ordinal match against either the new memo or the before memo, so a change is
        /// caught whichever side names the memo.
        /// </summary>
        private static bool MemoConfirmationContainsMemoId(
            MemoChangeConfirmationData confirmation,
            string memoId)
        {
            if (confirmation == null || string.IsNullOrWhiteSpace(memoId))
            {
                return false;
            }

            return string.Equals(confirmation.memo?.memoId, memoId, StringComparison.Ordinal) ||
                   string.Equals(confirmation.beforeMemo?.memoId, memoId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Tries the socket message shape first and uses its data when present. If data is absent,
        /// or that parse throws JsonException, it parses the payload as a bare confirmation. A
        /// blank or unparsable payload gives null.
        /// </summary>
        private static MemoChangeConfirmationData TryParseMemoConfirmation(string payloadJson)
        {
            if (string.IsNullOrWhiteSpace(payloadJson))
            {
                return null;
            }

            try
            {
                var outer = JsonConvert.DeserializeObject<MemoChangeConfirmationSocketMessage>(payloadJson);
                if (outer?.data != null)
                {
                    return outer.data;
                }
            }
            catch (JsonException)
            {
            }

            try
            {
                return JsonConvert.DeserializeObject<MemoChangeConfirmationData>(payloadJson);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true only when an actionable memo confirmation is past its expiry and
        /// UpdateStatus succeeds.
        /// </summary>
        private bool MarkExpiredMemoConfirmationIfNeeded(ChatConfirmEntryData entry)
        {
            if (entry == null ||
                !ChatToolEntryStatus.IsActionable(entry.Status) ||
                !string.Equals(entry.ToolType, "memo.change_confirmation", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var confirmation = TryParseMemoConfirmation(entry.PayloadJson);
            if (!IsMemoConfirmationExpired(confirmation))
            {
                return false;
            }

            return UpdateStatus(entry.EntryId, "expired");
        }

        /// <summary>
        /// A missing confirmation, or an expiresAt that MemoDtoMapper.TryParseUtc cannot parse,
        /// counts as not expired. The bound is inclusive, so an entry counts as expired at the
        /// exact expiry instant.
        /// </summary>
        private static bool IsMemoConfirmationExpired(MemoChangeConfirmationData confirmation)
        {
            return confirmation != null &&
                   MemoDtoMapper.TryParseUtc(confirmation.expiresAt, out var expiresAt) &&
                   DateTime.UtcNow >= expiresAt;
        }
    }
}
