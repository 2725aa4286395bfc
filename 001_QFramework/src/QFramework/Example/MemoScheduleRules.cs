/*
 * Converts memo schedules between editor values, stored memo fields, transport DTOs and display
 * text, and answers which days a memo falls on. One-off memos use full Date and EndTime values.
 * Daily and weekly memos keep only times of day, plus a seven-bit weekday mask where bit 0 is
 * Monday and bit 6 is Sunday. ApplyEditorTimes and ApplyDto write these fields, while ToDto,
 * IncludesDate, IncludesRange and the Describe methods read them back. Validate checks editor
 * input and returns a localized message, or null when it is acceptable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace QFramework.Example
{
    public static class MemoScheduleRules
    {
        /// <summary>
        /// One less than the 1440 minutes in a day; Validate rejects repeat reminders above it.
        /// </summary>
        public const int MaxRepeatRemindMinutes = 1439;
        /// <summary>
        /// Rebuilds the time on today's date from hours and minutes only, so seconds and any day
        /// part are dropped; for example 1.09:30:45 becomes today at 09:30, and null stays null.
        /// </summary>
        public static DateTime? ToEditorTime(TimeSpan? time) { if (!time.HasValue) return null; var value = DateTime.Today; value = value.AddHours(time.Value.Hours); return value.AddMinutes(time.Value.Minutes); }
        /// <summary>
        /// Clears fields that do not belong to the chosen type. Weekly keeps the mask, once keeps
        /// full start and end date-times, and repeats keep only minute-truncated times of day. An
        /// end is kept only when a start exists.
        /// </summary>
        public static void ApplyEditorTimes(MemoItemData memo, MemoRepeatType type, int weekdays, DateTime? start, DateTime? end) { memo.RepeatType = type; memo.Weekdays = type == MemoRepeatType.Weekly ? weekdays : 0; memo.Date = type == MemoRepeatType.Once ? start : null; memo.EndTime = type == MemoRepeatType.Once && start.HasValue ? end : null; memo.StartTimeOfDay = type == MemoRepeatType.Once ? null : ToEditorTime(start?.TimeOfDay)?.TimeOfDay; memo.EndTimeOfDay = type == MemoRepeatType.Once || !start.HasValue ? null : ToEditorTime(end?.TimeOfDay)?.TimeOfDay; }
        /// <summary>
        /// Returns null for a null memo. One-off memos become "once" with UTC ISO strings; repeats
        /// send "HH:mm" times, plus the mask as day numbers 1–7 for weekly only.
        /// </summary>
        public static MemoScheduleDto ToDto(MemoItemData memo) { if (memo == null) return null; if (!memo.IsRepeating) return new MemoScheduleDto { type = "once", startTime = MemoDtoMapper.ToUtcIsoOrNull(memo.Date), endTime = memo.Date.HasValue ? MemoDtoMapper.ToUtcIsoOrNull(memo.EndTime) : null }; return new MemoScheduleDto { type = memo.RepeatType == MemoRepeatType.Daily ? "daily" : "weekly", startTimeOfDay = FormatTimeOfDay(memo.StartTimeOfDay), endTimeOfDay = FormatTimeOfDay(memo.EndTimeOfDay), weekdays = memo.RepeatType == MemoRepeatType.Weekly ? ToWeekdays(memo.Weekdays) : null }; }
        /// <summary>
        /// A missing schedule or an unknown type throws FormatException. Only the fields of the
        /// incoming type are written; the others keep their prior values.
        /// </summary>
        public static void ApplyDto(MemoItemData memo, MemoScheduleDto schedule) { if (schedule == null) throw new FormatException("备忘录缺少 schedule"); switch (schedule.type) { case "once": memo.RepeatType = MemoRepeatType.Once; memo.Date = MemoDtoMapper.ParseLocalTime(schedule.startTime); memo.EndTime = memo.Date.HasValue ? MemoDtoMapper.ParseLocalTime(schedule.endTime) : null; break; case "daily": case "weekly": memo.RepeatType = schedule.type == "daily" ? MemoRepeatType.Daily : MemoRepeatType.Weekly; memo.StartTimeOfDay = ParseTimeOfDay(schedule.startTimeOfDay); memo.EndTimeOfDay = ParseTimeOfDay(schedule.endTimeOfDay); memo.Weekdays = memo.RepeatType == MemoRepeatType.Weekly ? FromWeekdays(schedule.weekdays) : 0; break; default: throw new FormatException("不支持的备忘录重复类型: " + schedule.type); } }
        /// <summary>
        /// Bit day-1 maps to day number day; for example mask 5 (bits 0 and 2) gives [1, 3]. Bits
        /// above 6 are ignored.
        /// </summary>
        public static List<int> ToWeekdays(int mask) { var result = new List<int>(); for (var day = 1; day <= 7; day++) if ((mask & (1 << (day - 1))) != 0) result.Add(day); return result; }
        /// <summary>
        /// A null list gives 0, and duplicates set the same bit. Any number outside 1–7 throws.
        /// </summary>
        static int FromWeekdays(List<int> days) { var result = 0; if (days != null) foreach (var day in days) { if (day < 1 || day > 7) throw new FormatException("重复日期必须为1至7"); result |= 1 << (day - 1); } return result; }
        /// <summary>
        /// Blank text means no time. Anything other than exact two-digit 24-hour "HH:mm" throws:
        /// "9:30" fails, while "09:30" gives 09:30.
        /// </summary>
        public static TimeSpan? ParseTimeOfDay(string text) { if (string.IsNullOrWhiteSpace(text)) return null; if (!DateTime.TryParseExact(text, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)) throw new FormatException("重复时间格式必须为HH:mm"); return value.TimeOfDay; }
        /// <summary>
        /// In a span format, "hh" is the hours component, so 9 hours 5 minutes prints "09:05".
        /// </summary>
        public static string FormatTimeOfDay(TimeSpan? time) { return time?.ToString("hh\\:mm", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Checks run in order, and the first failure's localized message is returned. Weekly needs
        /// a non-empty mask within the low seven bits. For repeats, end and start are compared by
        /// time of day, so 22:00 to 01:00 is rejected as overnight. A null remindMinutes passes
        /// both reminder checks, because lifted comparisons with null are false.
        /// </summary>
        public static string Validate(MemoRepeatType type, int weekdays, DateTime? start, DateTime? end, int? remindMinutes) { if (type < MemoRepeatType.Once || type > MemoRepeatType.Weekly) return global::LanKit.GetLan("memo.invalidRepeat", "请选择有效的重复类型"); if (type == MemoRepeatType.Weekly && (weekdays == 0 || (weekdays & ~0x7f) != 0)) return global::LanKit.GetLan("memo.selectRepeatDay", "请至少选择一个重复日期"); if (type != MemoRepeatType.Once && !start.HasValue) return global::LanKit.GetLan("memo.selectStart", "请选择开始时间"); if (end.HasValue && !start.HasValue) return global::LanKit.GetLan("memo.selectStartFirst", "请先选择开始时间"); if (start.HasValue && end.HasValue && (type == MemoRepeatType.Once ? end.Value <= start.Value : ToEditorTime(end.Value.TimeOfDay) <= ToEditorTime(start.Value.TimeOfDay))) return type == MemoRepeatType.Once ? global::LanKit.GetLan("memo.endBeforeStart", "结束时间必须晚于开始时间") : global::LanKit.GetLan("memo.noOvernight", "结束时间必须晚于开始时间，重复事项不支持跨夜"); if (remindMinutes < 0) return global::LanKit.GetLan("memo.negativeReminder", "提醒分钟数不能为负数"); if (type != MemoRepeatType.Once && remindMinutes > MaxRepeatRemindMinutes) return global::LanKit.GetLan("memo.repeatReminderLimit", "重复提醒的提前分钟数必须小于1440"); return null; }
        /// <summary>
        /// One-off memos match by calendar date. Repeats need a start time and never match days
        /// before the creation date. DayOfWeek counts Sunday as 0, so (d + 6) % 7 gives Monday bit
        /// 0 and Sunday bit 6.
        /// </summary>
        public static bool IncludesDate(MemoItemData memo, DateTime date) { if (memo == null) return false; if (!memo.IsRepeating) return memo.Date?.Date == date.Date; if (!memo.StartTimeOfDay.HasValue || date.Date < memo.CreateTime.Date) return false; return memo.RepeatType == MemoRepeatType.Daily || (memo.Weekdays & (1 << (((int)date.DayOfWeek + 6) % 7))) != 0; }
        /// <summary>
        /// An empty or reversed range returns false. One-off memos test the exact start instant
        /// against the half-open range. Repeats scan at most seven days from the later of the range
        /// start and the creation date, which visits each weekday once.
        /// </summary>
        public static bool IncludesRange(MemoItemData memo, DateTime from, DateTime toExclusive) { if (memo == null || toExclusive <= from) return false; if (!memo.IsRepeating) return memo.Date.HasValue && memo.Date.Value >= from && memo.Date.Value < toExclusive; var day = from.Date < memo.CreateTime.Date ? memo.CreateTime.Date : from.Date; for (var i = 0; i < 7 && day < toExclusive; i++, day = day.AddDays(1)) if (IncludesDate(memo, day)) return true; return false; }
        /// <summary>
        /// Two nulls count as the same and one null does not. Only these six schedule fields are
        /// compared.
        /// </summary>
        public static bool SameSchedule(MemoItemData left, MemoItemData right) { if (ReferenceEquals(left, null) || ReferenceEquals(right, null)) return ReferenceEquals(left, right); return left.RepeatType == right.RepeatType && left.Weekdays == right.Weekdays && left.Date == right.Date && left.EndTime == right.EndTime && left.StartTimeOfDay == right.StartTimeOfDay && left.EndTimeOfDay == right.EndTimeOfDay; }
        /// <summary>
        /// Mask 127 (all days), 31 (Monday–Friday) and 96 (Saturday and Sunday) get named labels,
        /// and a single-bit mask uses that weekday's name. Any other mask keeps the custom label.
        /// Only the start time is shown.
        /// </summary>
        public static string DescribeBrief(MemoItemData memo) { if (memo == null) return string.Empty; if (!memo.IsRepeating) return Describe(memo); var label = global::LanKit.GetLan("memo.custom", "自定义"); if (memo.RepeatType == MemoRepeatType.Daily || memo.Weekdays == 127) label = global::LanKit.GetLan("memo.daily", "每天"); else if (memo.Weekdays == 31) label = global::LanKit.GetLan("memo.weekdays", "工作日"); else if (memo.Weekdays == 96) label = global::LanKit.GetLan("memo.weekends", "周末"); else for (var i = 0; i < 7; i++) if (memo.Weekdays == (1 << i)) label = global::LanKit.GetLan(WeekdayIds[i]); return label + " " + (FormatTimeOfDay(memo.StartTimeOfDay) ?? global::LanKit.GetLan("common.notSet", "未设置")); }
        public static string Describe(MemoItemData memo)
        {
            if (memo == null) return string.Empty;
            // Shows the local date and time, with "～" and the end appended when one is set.
            if (!memo.IsRepeating) return (memo.Date?.ToString("yyyy-MM-dd HH:mm") ?? global::LanKit.GetLan("common.notSet", "未设置")) + (memo.EndTime.HasValue ? "～" + memo.EndTime.Value.ToString("yyyy-MM-dd HH:mm") : string.Empty);
            var label = memo.RepeatType == MemoRepeatType.Daily ? global::LanKit.GetLan("memo.daily", "每天") : global::LanKit.GetLan("memo.weekly", "每周");
            // Adds each set weekday in Monday-first order.
            if (memo.RepeatType == MemoRepeatType.Weekly) { var names = new List<string>(); for (var i = 0; i < 7; i++) { if ((memo.Weekdays & (1 << i)) != 0) names.Add(global::LanKit.GetLan(WeekdayIds[i])); } label += " " + string.Join(", ", names); }
            return label + " " + (FormatTimeOfDay(memo.StartTimeOfDay) ?? global::LanKit.GetLan("common.notSet", "未设置")) + (memo.EndTimeOfDay.HasValue ? "～" + FormatTimeOfDay(memo.EndTimeOfDay) : string.Empty);
        }
        /// <summary>
        /// Index i matches mask bit i, Monday first, the same order used by ToWeekdays and
        /// IncludesDate.
        /// </summary>
        static readonly string[] WeekdayIds = { "travel.monday", "travel.tuesday", "travel.wednesday", "travel.thursday", "travel.friday", "travel.saturday", "travel.sunday" };
    }
}
