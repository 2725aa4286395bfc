/*
 * Builds chat list entries that wrap either a text message or a confirm entry, each with an item
 * id, a normalized conversation key, a creation time and a sequence number supplied by the caller.
 * A null input still produces an item, with an empty id, the "normal" key, and the current UTC
 * time in ticks.
 */
using System;

namespace QFramework.Example
{
    public sealed class ChatListItemData
    {
        public string ItemId;
        public ChatListItemKind Kind;
        public string ConversationKey;
        public long CreatedAtTicks;
        public int Sequence;
        public ChatMessageData Message;
        public ChatConfirmEntryData Confirm;

        /// <summary>
        /// ItemId is the message's LocalId and the sequence is stored exactly as passed in. The
        /// kind is always Text.
        /// </summary>
        public static ChatListItemData FromText(ChatMessageData message, int sequence)
        {
            return new ChatListItemData
            {
                ItemId = message?.LocalId ?? string.Empty,
                Kind = ChatListItemKind.Text,
                ConversationKey = ResolveConversationKey(message),
                CreatedAtTicks = message?.CreatedAtTicks ?? DateTime.UtcNow.Ticks,
                Sequence = sequence,
                Message = message
            };
        }

        /// <summary>
        /// A confirm entry's key is normalized the same way as a message's explicit key, and a null
        /// entry falls back to "normal".
        /// </summary>
        public static ChatListItemData FromConfirm(ChatConfirmEntryData confirm, int sequence)
        {
            return new ChatListItemData
            {
                ItemId = confirm?.EntryId ?? string.Empty,
                Kind = ChatListItemKind.Confirm,
                ConversationKey = confirm != null ? ChatConversationKeys.Normalize(confirm.ConversationKey) : "normal",
                CreatedAtTicks = confirm?.CreatedAtTicks ?? DateTime.UtcNow.Ticks,
                Sequence = sequence,
                Confirm = confirm
            };
        }

        /// <summary>
        /// Precedence: an explicit non-blank conversation key, normalized; otherwise whatever
        /// FromSkillOrFallback returns for the skill id, with the scope-derived key passed as its
        /// fallback.
        /// </summary>
        private static string ResolveConversationKey(ChatMessageData message)
        {
            if (message == null)
            {
                return "normal";
            }

            if (!string.IsNullOrWhiteSpace(message.ConversationKey))
            {
                return ChatConversationKeys.Normalize(message.ConversationKey);
            }

            return ChatConversationKeys.FromSkillOrFallback(
                message.SkillId,
                ChatConversationKeys.ForScope(message.Scope));
        }
    }
}
