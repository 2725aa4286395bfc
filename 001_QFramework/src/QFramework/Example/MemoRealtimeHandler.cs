/*
 * Receives realtime messages of two types and turns them into app-side actions. A
 * memo.change_confirmation message becomes a pending confirm entry in ChatToolEntrySystem, tagged
 * with a resolved conversation key. A system.notification message is read as
 * MemoSystemNotificationData. Only when its notificationType is memo.reminder is it mapped through
 * MemoDtoMapper and broadcast as MemoReminderNotificationReceivedEvent. Messages without data, and
 * payloads that cannot be read, are dropped without error.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using QFramework;

namespace QFramework.Example
{
    public sealed class MemoRealtimeHandler : IRealtimeMessageHandler
    {
        private const string MemoReminderNotificationType = "memo.reminder";

        /// <summary>
        /// May be null; every use goes through ?., so a null architecture turns the handler into a
        /// no-op.
        /// </summary>
        private readonly IArchitecture mArchitecture;
        private static readonly string[] sMessageTypes =
        {
            "system.notification",
            "memo.change_confirmation"
        };

        public IReadOnlyList<string> MessageTypes => sMessageTypes;

        public MemoRealtimeHandler(IArchitecture architecture)
        {
            mArchitecture = architecture;
        }

        public void Handle(AIRealtimeMessage message)
        {
            if (message?.data == null)
            {
                return;
            }

            // The type match is case-insensitive. Any other type falls through to the notification
            // path, which for the listed types means system.notification.
            if (string.Equals(message.type, "memo.change_confirmation", StringComparison.OrdinalIgnoreCase))
            {
                HandleMemoChangeConfirmation(message);
                return;
            }

            var notification = message.ToDataObject<MemoSystemNotificationData>();
            if (notification == null)
            {
                return;
            }

            // Other notification types, compared case-insensitively, are ignored here.
            if (!string.Equals(notification.notificationType, MemoReminderNotificationType, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var memo = notification.payload?.memo;
            // MemoData is null when the payload has no memo, because ToData returns null for null
            // input; RawDataJson keeps the unmapped data alongside it.
            var data = new MemoReminderNotificationData
            {
                MessageId = message.msgid ?? string.Empty,
                NotificationId = notification.notificationId ?? string.Empty,
                NotificationType = notification.notificationType ?? string.Empty,
                ServerTime = notification.serverTime ?? string.Empty,
                Content = notification.content ?? string.Empty,
                Memo = memo,
                MemoData = MemoDtoMapper.ToData(memo),
                RawDataJson = message.GetDataJson()
            };

            mArchitecture?.SendEvent(new MemoReminderNotificationReceivedEvent
            {
                Notification = data
            });
        }

        /// <summary>
        /// Nothing is stored when the payload cannot be read or no ChatToolEntrySystem is
        /// available. Otherwise the entry keeps the whole confirmation reserialized as JSON, starts
        /// as pending, and is stamped with UTC ticks.
        /// </summary>
        private void HandleMemoChangeConfirmation(AIRealtimeMessage message)
        {
            var confirmation = message.ToDataObject<MemoChangeConfirmationData>();
            if (confirmation == null)
            {
                return;
            }

            var toolEntries = mArchitecture?.GetSystem<ChatToolEntrySystem>();
            if (toolEntries == null)
            {
                return;
            }

            toolEntries.AddConfirmEntry(new ChatConfirmEntryData
            {
                EntryId = ResolveEntryId(confirmation, message),
                ToolType = "memo.change_confirmation",
                Title = BuildConfirmationTitle(confirmation),
                ButtonText = LanKit.GetLan("common.view", "查看"),
                ReferenceId = confirmation.confirmationId ?? string.Empty,
                SourceRequestId = confirmation.sourceRequestId ?? string.Empty,
                PayloadJson = JsonConvert.SerializeObject(confirmation),
                Status = "pending",
                ConversationKey = ResolveConversationKey(confirmation),
                CreatedAtTicks = DateTime.UtcNow.Ticks
            });
        }

        /// <summary>
        /// Tries three sources in order. First comes the conversation recorded for sourceRequestId
        /// in AITextChatStoreModel, then a skill key built from skillId. Last comes the chat
        /// store's current conversation, or "normal" when there is no store. skillId starts as
        /// "memo", so the skill step is skipped only when the payload clears it.
        /// </summary>
        private string ResolveConversationKey(MemoChangeConfirmationData confirmation)
        {
            var chatStore = mArchitecture?.GetModel<AITextChatStoreModel>();
            if (chatStore != null
                && chatStore.TryGetRequestRoute(confirmation?.sourceRequestId, out _, out var conversationKey, out _))
            {
                return ChatConversationKeys.Normalize(conversationKey);
            }

            var skillId = confirmation?.skillId ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(skillId))
            {
                return ChatConversationKeys.ForSkill(skillId);
            }

            return chatStore == null
                ? "normal"
                : ChatConversationKeys.Normalize(chatStore.CurrentConversationKey);
        }

        /// <summary>
        /// Prefers confirmationId; otherwise it derives an id from the message id, so msgid "42"
        /// gives "memo_confirm_42". Returns empty when both are blank.
        /// </summary>
        private static string ResolveEntryId(MemoChangeConfirmationData confirmation, AIRealtimeMessage message)
        {
            if (!string.IsNullOrWhiteSpace(confirmation?.confirmationId))
            {
                return confirmation.confirmationId;
            }

            return string.IsNullOrWhiteSpace(message?.msgid)
                ? string.Empty
                : "memo_confirm_" + message.msgid;
        }

        /// <summary>
        /// Picks a localised title by action, matched case-insensitively against create, update and
        /// delete; any other or missing action gets the generic change title.
        /// </summary>
        private static string BuildConfirmationTitle(MemoChangeConfirmationData confirmation)
        {
            var action = confirmation?.action ?? string.Empty;
            if (string.Equals(action, "create", StringComparison.OrdinalIgnoreCase))
            {
                return LanKit.GetLan("memo.addConfirmation", "新增备忘录确认");
            }

            if (string.Equals(action, "update", StringComparison.OrdinalIgnoreCase))
            {
                return LanKit.GetLan("memo.updateConfirmation", "修改备忘录确认");
            }

            if (string.Equals(action, "delete", StringComparison.OrdinalIgnoreCase))
            {
                return LanKit.GetLan("memo.deleteConfirmation", "删除备忘录确认");
            }

            return LanKit.GetLan("memo.changeConfirmation", "备忘录变更确认");
        }
    }

    /// <summary>
    /// Shape read from a system.notification message; payload.memo carries the memo for reminders.
    /// </summary>
    [Serializable]
    public sealed class MemoSystemNotificationData
    {
        [JsonProperty("notificationId")] public string notificationId;
        [JsonProperty("notificationType")] public string notificationType;
        [JsonProperty("serverTime")] public string serverTime;
        [JsonProperty("content")] public string content;
        [JsonProperty("payload")] public MemoSystemNotificationPayload payload;
    }

    [Serializable]
    public sealed class MemoSystemNotificationPayload
    {
        [JsonProperty("memo")] public MemoItemDto memo;
    }
}
