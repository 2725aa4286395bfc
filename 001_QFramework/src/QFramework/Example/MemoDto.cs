/*
 * Converts between the in-app MemoItemData and the JSON wire shape MemoItemDto, and declares the
 * request, response and push payload classes exchanged with the memo service. Both mapping
 * directions apply the same rules: priority is folded to the two known values, versions are
 * floored at 1, and null strings become empty. Timestamps cross the boundary as UTC ISO strings
 * with milliseconds and a trailing Z, and are turned back into local DateTime values on the way
 * in. Schedule fields are not mapped here; both directions hand them to MemoScheduleRules.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace QFramework.Example
{
    public static class MemoDtoMapper
    {
        /// <summary>
        /// Returns null for null input. Version is floored at 1, so a data object with Version 0
        /// goes out as 1, while the reminder offset is passed through as stored.
        /// </summary>
        public static MemoItemDto ToDto(MemoItemData data)
        {
            if (data == null)
            {
                return null;
            }

            // Both timestamps go through ToUtcIso, which treats an Unspecified-kind DateTime as
            // local time before shifting it to UTC.
            return new MemoItemDto
            {
                memoId = data.Id ?? string.Empty,
                content = data.Content ?? string.Empty,
                schedule = MemoScheduleRules.ToDto(data),
                priority = ClampPriority(data.Priority),
                remindOffsetMinutes = data.RemindOffsetMinutes,
                completed = data.IsFinished,
                createdAt = ToUtcIso(data.CreateTime),
                updatedAt = ToUtcIso(data.UpdateTime),
                version = Math.Max(1, data.Version)
            };
        }

        /// <summary>
        /// Reverses ToDto. A missing or unparseable createdAt or updatedAt falls back to the
        /// current local time. A negative reminder offset is raised to 0 while null stays null, and
        /// a version of 0 or below becomes 1.
        /// </summary>
        public static MemoItemData ToData(MemoItemDto dto)
        {
            if (dto == null)
            {
                return null;
            }

            var data = new MemoItemData
            {
                Id = dto.memoId ?? string.Empty,
                Content = dto.content ?? string.Empty,
                Priority = ClampPriority(dto.priority),
                RemindOffsetMinutes = NormalizeRemindOffsetMinutes(dto.remindOffsetMinutes),
                IsFinished = dto.completed,
                CreateTime = ParseLocalTime(dto.createdAt) ?? DateTime.Now,
                UpdateTime = ParseLocalTime(dto.updatedAt) ?? DateTime.Now,
                Version = Math.Max(1, dto.version)
            };
            // The schedule is applied after the object is built, so whatever MemoScheduleRules
            // writes from dto.schedule is not overwritten by the initializer above.
            MemoScheduleRules.ApplyDto(data, dto.schedule);

            return data;
        }

        /// <summary>
        /// Returns null when the text is blank or unparseable; otherwise returns the parsed instant
        /// in the machine's local time zone.
        /// </summary>
        public static DateTime? ParseLocalTime(string value)
        {
            if (!TryParseUtc(value, out var utc))
            {
                return null;
            }

            return utc.ToLocalTime();
        }

        /// <summary>
        /// Parses with the invariant culture. AssumeUniversal makes text without an offset count as
        /// UTC, and AdjustToUniversal converts text that has one. For example "10:00:00" reads as
        /// 10:00 UTC, while "10:00:00+08:00" reads as 02:00 UTC.
        /// </summary>
        public static bool TryParseUtc(string value, out DateTime utc)
        {
            // utc is left as default(DateTime) on every false return, so callers must check the
            // result before using it.
            utc = default;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            if (!DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var parsed))
            {
                return false;
            }

            utc = parsed.UtcDateTime;
            return true;
        }

        /// <summary>
        /// Null in, null out; any value goes through ToUtcIso.
        /// </summary>
        public static string ToUtcIsoOrNull(DateTime? value)
        {
            return value.HasValue ? ToUtcIso(value.Value) : null;
        }

        /// <summary>
        /// An Unspecified-kind value is taken as local before converting, so in a UTC+8 zone an
        /// unspecified 09:30 becomes 01:30:00.000Z. Utc-kind values keep their clock time.
        /// </summary>
        public static string ToUtcIso(DateTime value)
        {
            var utc = value.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(value, DateTimeKind.Local)
                : value;
            return utc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only ImportantPriority (1) survives; every other value, such as 0 or 3, becomes
        /// NormalPriority (2).
        /// </summary>
        public static int ClampPriority(int priority)
        {
            return priority == MemoListStore.ImportantPriority
                ? MemoListStore.ImportantPriority
                : MemoListStore.NormalPriority;
        }

        /// <summary>
        /// Negative offsets are raised to 0, so -10 becomes 0; null is kept as null.
        /// </summary>
        public static int? NormalizeRemindOffsetMinutes(int? remindOffsetMinutes)
        {
            return remindOffsetMinutes.HasValue
                ? Math.Max(0, remindOffsetMinutes.Value)
                : (int?)null;
        }
    }

    /// <summary>
    /// Generic wrapper for service replies; with no JsonProperty attributes, the fields are matched
    /// by their own names code, message and data.
    /// </summary>
    [Serializable]
    public sealed class MemoApiEnvelope<T>
    {
        public int code;
        public string message;
        public T data;
    }

    [Serializable]
    public sealed class MemoItemDto
    {
        [JsonProperty("memoId")] public string memoId;
        [JsonProperty("content")] public string content;
        [JsonProperty("schedule")] public MemoScheduleDto schedule;
        /// <summary>
        /// Priority defaults to NormalPriority and version defaults to 1, so a JSON body that lacks
        /// these keys still maps to valid values.
        /// </summary>
        [JsonProperty("priority")] public int priority = MemoListStore.NormalPriority;
        [JsonProperty("remindOffsetMinutes")] public int? remindOffsetMinutes;
        [JsonProperty("completed")] public bool completed;
        [JsonProperty("createdAt")] public string createdAt;
        [JsonProperty("updatedAt")] public string updatedAt;
        [JsonProperty("version")] public int version = 1;
    }

    [Serializable]
    public sealed class MemoCreateRequest
    {
        [JsonProperty("content")] public string content;
        [JsonProperty("schedule")] public MemoScheduleDto schedule;
        [JsonProperty("priority")] public int priority = MemoListStore.NormalPriority;
        [JsonProperty("remindOffsetMinutes")] public int? remindOffsetMinutes;
        [JsonProperty("completed")] public bool completed;
    }

    [Serializable]
    public sealed class MemoUpdateRequest
    {
        [JsonProperty("memo")] public MemoItemDto memo;
        [JsonProperty("expectedVersion")] public int expectedVersion;
    }

    [Serializable]
    public sealed class MemoDeleteRequest
    {
        [JsonProperty("memoId")] public string memoId;
        [JsonProperty("expectedVersion")] public int expectedVersion;
    }

    [Serializable]
    public sealed class MemoConfirmationDecisionRequest
    {
        [JsonProperty("confirmationId")] public string confirmationId;
        [JsonProperty("decision")] public string decision;
    }

    [Serializable]
    public sealed class MemoListResponseData
    {
        /// <summary>
        /// Required.Always makes Json.NET reject a response whose memos key is missing or null,
        /// rather than leaving an empty list.
        /// </summary>
        [JsonProperty("memos", Required = Required.Always)] public List<MemoItemDto> memos = new List<MemoItemDto>();
        [JsonProperty("serverTime")] public string serverTime;
    }

    [Serializable]
    public sealed class MemoGetResponseData
    {
        [JsonProperty("memo")] public MemoItemDto memo;
    }

    [Serializable]
    public sealed class MemoItemResponseData
    {
        [JsonProperty("memo")] public MemoItemDto memo;
    }

    [Serializable]
    public sealed class MemoDeleteResponseData
    {
        [JsonProperty("memoId")] public string memoId;
        [JsonProperty("deleted")] public bool deleted;
    }

    [Serializable]
    public sealed class MemoChangeConfirmationData
    {
        [JsonProperty("confirmationId")] public string confirmationId;
        [JsonProperty("sourceRequestId")] public string sourceRequestId;
        /// <summary>
        /// skillId and conflictHints start with values, so they are not null when the JSON omits
        /// them.
        /// </summary>
        [JsonProperty("skillId")] public string skillId = "memo";
        [JsonProperty("action")] public string action;
        [JsonProperty("memo")] public MemoItemDto memo;
        [JsonProperty("beforeMemo")] public MemoItemDto beforeMemo;
        [JsonProperty("conflictHints")] public List<object> conflictHints = new List<object>();
        [JsonProperty("expiresAt")] public string expiresAt;
    }

    [Serializable]
    public sealed class MemoChangeConfirmationSocketMessage
    {
        /// <summary>
        /// This type string is the one MemoRealtimeHandler routes to its confirmation path.
        /// </summary>
        [JsonProperty("type")] public string type = "memo.change_confirmation";
        [JsonProperty("data")] public MemoChangeConfirmationData data;
    }

    [Serializable]
    public sealed class MemoConfirmationDecisionResponseData
    {
        [JsonProperty("confirmationId")] public string confirmationId;
        [JsonProperty("decision")] public string decision;
        [JsonProperty("applied")] public bool applied;
        [JsonProperty("action")] public string action;
        [JsonProperty("memo")] public MemoItemDto memo;
        [JsonProperty("memoId")] public string memoId;
        [JsonProperty("deleted")] public bool deleted;
    }

    /// <summary>
    /// Not marked for JSON. MemoRealtimeHandler fills it from a reminder notification, keeping the
    /// raw DTO, its mapped MemoItemData (null when the payload has no memo) and the raw data JSON.
    /// </summary>
    public sealed class MemoReminderNotificationData
    {
        public string MessageId;
        public string NotificationId;
        public string NotificationType;
        public string ServerTime;
        public string Content;
        public MemoItemDto Memo;
        public MemoItemData MemoData;
        public string RawDataJson;
    }
}
