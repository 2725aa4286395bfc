// Plain stand-in of the program's server: memos (list, get, create, update with expectedVersion, delete), change
// confirmations built from the user's chat text, the confirmation decision, and memo reminders pushed on the chat socket.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public static class Memos
    {
        static readonly Regex Trigger = new Regex(@"提醒我|备忘|记一下|记得|别忘了|remind me|reminder|memo", RegexOptions.IgnoreCase);

        public static void Map(IEndpointRouteBuilder app, Store store)
        {
            app.MapPost("/memo/item/list", (HttpContext ctx) => Auth.WithUser(store, ctx, user =>
                Reply.Ok(new JObject
                {
                    ["memos"] = new JArray(user.State.Memos.Values.OrderBy(m => m.CreatedAt).Select(Dto)),
                    ["serverTime"] = Time.IsoMs(Time.Now)
                })));

            app.MapPost("/memo/item/get", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                return Auth.WithUser(store, ctx, user =>
                    user.State.Memos.TryGetValue(Req.Str(body, "memoId") ?? "", out var memo)
                        ? Reply.Ok(new JObject { ["memo"] = Dto(memo) })
                        : Reply.NotFound("memo not found"));
            });

            app.MapPost("/memo/item/create", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                return Auth.WithUser(store, ctx, user =>
                {
                    var memo = new Memo { Id = Ids.New("memo_"), CreatedAt = Time.Now };
                    string error = Apply(memo, body);
                    if (error != null) return Reply.BadRequest(error);
                    memo.UpdatedAt = memo.CreatedAt;
                    user.State.Memos[memo.Id] = memo;
                    return Reply.Ok(new JObject { ["memo"] = Dto(memo) });
                });
            });

            app.MapPost("/memo/item/update", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                return Auth.WithUser(store, ctx, user =>
                {
                    var dto = body["memo"] as JObject;
                    if (dto == null) return Reply.BadRequest("缺少 memo");
                    if (!user.State.Memos.TryGetValue(Req.Str(dto, "memoId") ?? "", out var memo)) return Reply.NotFound("memo not found");
                    if (body["expectedVersion"]?.Type != JTokenType.Integer || (int)body["expectedVersion"] != memo.Version)
                        return Reply.Fail(409, 409, "memo version conflict", new JObject { ["currentMemo"] = Dto(memo) });
                    var copy = Clone(memo);
                    string error = Apply(copy, dto);
                    if (error != null) return Reply.BadRequest(error);
                    copy.Version = memo.Version + 1;
                    copy.UpdatedAt = Time.Now;
                    if (!JToken.DeepEquals(copy.Schedule, memo.Schedule) || copy.RemindOffsetMinutes != memo.RemindOffsetMinutes) copy.LastReminderKey = null;
                    user.State.Memos[memo.Id] = copy;
                    return Reply.Ok(new JObject { ["memo"] = Dto(copy) });
                });
            });

            app.MapPost("/memo/item/delete", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                return Auth.WithUser(store, ctx, user =>
                {
                    string id = Req.Str(body, "memoId") ?? "";
                    if (!user.State.Memos.TryGetValue(id, out var memo)) return Reply.NotFound("memo not found");
                    if (body["expectedVersion"]?.Type != JTokenType.Integer || (int)body["expectedVersion"] != memo.Version)
                        return Reply.Fail(409, 409, "memo version conflict", new JObject { ["currentMemo"] = Dto(memo) });
                    user.State.Memos.Remove(id);
                    return Reply.Ok(new JObject { ["memoId"] = id, ["deleted"] = true });
                });
            });

            app.MapPost("/memo/confirmation/confirm", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                return Auth.WithUser(store, ctx, user =>
                {
                    string decision = Req.Str(body, "decision");
                    if (decision != "confirm" && decision != "cancel") return Reply.BadRequest("decision 必须是 confirm 或 cancel");
                    if (!user.State.MemoConfirmations.TryGetValue(Req.Str(body, "confirmationId") ?? "", out var c))
                        return Reply.NotFound("confirmation not found");
                    if (c.Result != null) return Reply.Ok(c.Result);
                    if (c.ExpiresAt <= Time.Now) return Reply.Fail(410, 410, "confirmation expired");
                    c.Decision = decision;
                    var result = new JObject
                    {
                        ["confirmationId"] = c.Id, ["decision"] = decision, ["applied"] = false, ["action"] = c.Action,
                        ["memo"] = null, ["memoId"] = c.TargetMemoId, ["deleted"] = false
                    };
                    if (decision == "confirm")
                    {
                        var memo = new Memo { Id = Ids.New("memo_"), CreatedAt = Time.Now };
                        string error = Apply(memo, c.Memo);
                        if (error != null) return Reply.BadRequest(error);
                        memo.UpdatedAt = memo.CreatedAt;
                        user.State.Memos[memo.Id] = memo;
                        result["applied"] = true;
                        result["memo"] = Dto(memo);
                        result["memoId"] = memo.Id;
                    }
                    c.Result = result;
                    return Reply.Ok(result);
                });
            });
        }

        public static JObject Dto(Memo m) => new JObject
        {
            ["memoId"] = m.Id,
            ["content"] = m.Content,
            ["schedule"] = m.Schedule.DeepClone(),
            ["priority"] = m.Priority,
            ["remindOffsetMinutes"] = m.RemindOffsetMinutes,
            ["completed"] = m.Completed,
            ["createdAt"] = Time.IsoMs(m.CreatedAt),
            ["updatedAt"] = Time.IsoMs(m.UpdatedAt),
            ["version"] = m.Version
        };

        static Memo Clone(Memo m) => new Memo
        {
            Id = m.Id, Content = m.Content, Schedule = (JObject)m.Schedule.DeepClone(), Priority = m.Priority,
            RemindOffsetMinutes = m.RemindOffsetMinutes, Completed = m.Completed, CreatedAt = m.CreatedAt,
            UpdatedAt = m.UpdatedAt, Version = m.Version, LastReminderKey = m.LastReminderKey
        };

        // Copies the DTO fields into the memo after checking them; returns an error text or null.
        static string Apply(Memo memo, JObject dto)
        {
            string content = dto?["content"]?.Type == JTokenType.String ? (string)dto["content"] : null;
            if (string.IsNullOrWhiteSpace(content)) return "备忘录内容不能为空";
            if (content.Length > 500) return "备忘录内容不能超过 500 字";
            if (!(dto["schedule"] is JObject schedule)) return "备忘录缺少 schedule";
            string type = (string)schedule["type"];
            var clean = new JObject { ["type"] = type };
            int? offset = dto["remindOffsetMinutes"]?.Type == JTokenType.Integer ? (int)dto["remindOffsetMinutes"] : (int?)null;
            if (offset < 0) return "提醒分钟数不能为负数";
            if (type == "once")
            {
                var start = Time.Parse((string)schedule["startTime"]);
                var end = Time.Parse((string)schedule["endTime"]);
                if (end.HasValue && !start.HasValue) return "请先选择开始时间";
                if (start.HasValue && end.HasValue && end <= start) return "结束时间必须晚于开始时间";
                clean["startTime"] = start.HasValue ? Time.IsoMs(start.Value) : null;
                clean["endTime"] = end.HasValue ? Time.IsoMs(end.Value) : null;
            }
            else if (type == "daily" || type == "weekly")
            {
                var start = TimeOfDay((string)schedule["startTimeOfDay"]);
                string endText = (string)schedule["endTimeOfDay"];
                var end = TimeOfDay(endText);
                if (!start.HasValue) return "请选择开始时间";
                if (!string.IsNullOrEmpty(endText) && (!end.HasValue || end <= start)) return "结束时间必须晚于开始时间，重复事项不支持跨夜";
                if (offset > 1439) return "重复提醒的提前分钟数必须小于1440";
                clean["startTimeOfDay"] = (string)schedule["startTimeOfDay"];
                clean["endTimeOfDay"] = end.HasValue ? endText : null;
                if (type == "weekly")
                {
                    var days = (schedule["weekdays"] as JArray)?.Select(t => t.Type == JTokenType.Integer ? (int)t : 0).ToList();
                    if (days == null || days.Count == 0 || days.Any(d => d < 1 || d > 7) || days.Distinct().Count() != days.Count)
                        return "重复日期必须为1至7";
                    clean["weekdays"] = new JArray(days.OrderBy(d => d));
                }
            }
            else return "不支持的备忘录重复类型";
            int priority = dto["priority"]?.Type == JTokenType.Integer ? (int)dto["priority"] : 2;
            memo.Content = content.Trim();
            memo.Schedule = clean;
            memo.Priority = priority == 1 ? 1 : 2;
            memo.RemindOffsetMinutes = offset;
            memo.Completed = dto["completed"]?.Type == JTokenType.Boolean && (bool)dto["completed"];
            return null;
        }

        static TimeSpan? TimeOfDay(string text) =>
            !string.IsNullOrEmpty(text) && DateTime.TryParseExact(text, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
                ? t.TimeOfDay : (TimeSpan?)null;

        // Reminders that are due now: one system.notification per occurrence, sent while the user has a chat socket.
        public static void Tick(Store store)
        {
            var now = Time.Now;
            foreach (var user in store.Accounts.Values)
            {
                if (user.State.Memos.Count == 0 || !store.Hub.IsConnected(user)) continue;
                foreach (var memo in user.State.Memos.Values.ToList())
                {
                    if (memo.Completed) continue;
                    var due = DueOccurrence(memo, now);
                    if (due == null || memo.LastReminderKey == due) continue;
                    memo.LastReminderKey = due;
                    store.Hub.Push(user, "system.notification", new JObject
                    {
                        ["notificationId"] = Ids.New("ntf_"),
                        ["notificationType"] = "memo.reminder",
                        ["serverTime"] = Time.IsoMs(now),
                        ["content"] = (user.State.ContentLocale == "en" ? "Reminder: " : "提醒：") + memo.Content,
                        ["payload"] = new JObject { ["memo"] = Dto(memo) }
                    });
                    Store.Log("memo reminder " + memo.Id + " (" + due + ") sent to " + user.Id);
                }
            }
        }

        static string DueOccurrence(Memo memo, DateTimeOffset now)
        {
            int offset = memo.RemindOffsetMinutes ?? 0;
            string type = (string)memo.Schedule["type"];
            if (type == "once")
            {
                var start = Time.Parse((string)memo.Schedule["startTime"]);
                if (!start.HasValue) return null;
                var remindAt = start.Value.AddMinutes(-offset);
                bool fresh = start.Value >= memo.UpdatedAt || remindAt >= memo.UpdatedAt;
                return now >= remindAt && fresh && now - remindAt < TimeSpan.FromDays(1) ? "once:" + Time.Iso(start.Value) : null;
            }
            var time = TimeOfDay((string)memo.Schedule["startTimeOfDay"]);
            if (!time.HasValue) return null;
            var localNow = now.ToLocalTime();
            for (int dayShift = 0; dayShift <= 1; dayShift++)
            {
                var day = localNow.Date.AddDays(dayShift);
                int weekday = ((int)day.DayOfWeek + 6) % 7 + 1;
                if (type == "weekly" && !((JArray)memo.Schedule["weekdays"]).Any(t => (int)t == weekday)) continue;
                var start = new DateTimeOffset(day + time.Value, localNow.Offset);
                var remindAt = start.AddMinutes(-offset);
                if (now >= remindAt && remindAt >= memo.UpdatedAt && now - remindAt < TimeSpan.FromHours(1))
                    return "day:" + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            return null;
        }

        // A memo the user's chat text asks for, offered as a change confirmation; null when the text asks for none.
        public static MemoConfirmation FromChat(Store store, Account user, string text, string requestId, string skillId)
        {
            if (string.IsNullOrWhiteSpace(text) || (skillId != "memo" && !Trigger.IsMatch(text))) return null;
            var now = Time.Now;
            var parsed = ParseWhen(text, now.ToLocalTime());
            string content = Trigger.Replace(parsed.rest, " ");
            content = Regex.Replace(content, @"^(?:[\s,，。:：]|帮我|请|一下|to\b)+|[\s,，。!！]+$", "", RegexOptions.IgnoreCase).Trim();
            if (content.Length == 0) content = text.Trim();
            var schedule = parsed.daily
                ? new JObject { ["type"] = "daily", ["startTimeOfDay"] = parsed.when?.ToString("HH:mm", CultureInfo.InvariantCulture) ?? "09:00" }
                : new JObject { ["type"] = "once", ["startTime"] = parsed.when.HasValue ? Time.IsoMs(parsed.when.Value) : null };
            var memoDto = new JObject
            {
                ["memoId"] = null, ["content"] = content, ["schedule"] = schedule, ["priority"] = 2,
                ["remindOffsetMinutes"] = 0, ["completed"] = false, ["createdAt"] = Time.IsoMs(now),
                ["updatedAt"] = Time.IsoMs(now), ["version"] = 1
            };
            var confirmation = new MemoConfirmation
            {
                Id = Ids.New("mcf_"),
                SourceRequestId = requestId,
                SkillId = string.IsNullOrEmpty(skillId) ? "memo" : skillId,
                Action = "create",
                Memo = memoDto,
                ExpiresAt = now.AddMinutes(10)
            };
            user.State.MemoConfirmations[confirmation.Id] = confirmation;
            var hints = new JArray();
            if (parsed.when.HasValue)
                foreach (var other in user.State.Memos.Values)
                {
                    var start = Time.Parse((string)other.Schedule["startTime"]);
                    if (start.HasValue && Math.Abs((start.Value - parsed.when.Value).TotalMinutes) < 30)
                        hints.Add(new JObject { ["memoId"] = other.Id, ["content"] = other.Content, ["reason"] = "time_overlap" });
                }
            store.Hub.Push(user, "memo.change_confirmation", new JObject
            {
                ["confirmationId"] = confirmation.Id,
                ["sourceRequestId"] = requestId,
                ["skillId"] = confirmation.SkillId,
                ["action"] = "create",
                ["memo"] = memoDto,
                ["beforeMemo"] = null,
                ["conflictHints"] = hints,
                ["expiresAt"] = Time.IsoMs(confirmation.ExpiresAt)
            });
            return confirmation;
        }

        // A time named in the text ("10分钟后", "明天下午3点", "at 15:30", "in 2 hours", "每天8点"), and the text without it.
        public static (DateTimeOffset? when, bool daily, string rest) ParseWhen(string text, DateTimeOffset localNow)
        {
            string rest = text;
            DateTimeOffset? when = null;
            bool daily = Regex.IsMatch(text, @"每天|every ?day|daily", RegexOptions.IgnoreCase);
            rest = Regex.Replace(rest, @"每天|every ?day|daily", " ", RegexOptions.IgnoreCase);
            var rel = Regex.Match(rest, @"(?:in\s*)?(\d+)\s*(分钟|mins?|minutes?|小时|个小时|hours?)\s*(?:后|以后|later)?", RegexOptions.IgnoreCase);
            if (rel.Success)
            {
                int n = int.Parse(rel.Groups[1].Value, CultureInfo.InvariantCulture);
                bool hours = Regex.IsMatch(rel.Groups[2].Value, "小时|hour", RegexOptions.IgnoreCase);
                when = localNow.AddMinutes(hours ? n * 60 : n);
                rest = rest.Remove(rel.Index, rel.Length);
                return (TrimSeconds(when.Value), daily, rest);
            }
            int dayShift = 0;
            if (Regex.IsMatch(rest, "后天")) dayShift = 2;
            else if (Regex.IsMatch(rest, "明天|tomorrow", RegexOptions.IgnoreCase)) dayShift = 1;
            rest = Regex.Replace(rest, "后天|明天|今天|tomorrow|today", " ", RegexOptions.IgnoreCase);
            int? hour = null, minute = null;
            var clock = Regex.Match(rest, @"(?:at\s*)?(\d{1,2})[:：](\d{2})", RegexOptions.IgnoreCase);
            var zh = Regex.Match(rest, @"(上午|早上|中午|下午|晚上)?\s*(\d{1,2})\s*点(半|(\d{1,2})\s*分?)?");
            var ampm = Regex.Match(rest, @"(\d{1,2})\s*(am|pm)", RegexOptions.IgnoreCase);
            if (clock.Success)
            {
                hour = int.Parse(clock.Groups[1].Value); minute = int.Parse(clock.Groups[2].Value);
                rest = rest.Remove(clock.Index, clock.Length);
            }
            else if (zh.Success)
            {
                hour = int.Parse(zh.Groups[2].Value);
                minute = zh.Groups[3].Value == "半" ? 30 : zh.Groups[4].Success ? int.Parse(zh.Groups[4].Value) : 0;
                string part = zh.Groups[1].Value;
                if ((part == "下午" || part == "晚上") && hour < 12) hour += 12;
                rest = rest.Remove(zh.Index, zh.Length);
            }
            else if (ampm.Success)
            {
                hour = int.Parse(ampm.Groups[1].Value) % 12 + (ampm.Groups[2].Value.ToLowerInvariant() == "pm" ? 12 : 0);
                minute = 0;
                rest = rest.Remove(ampm.Index, ampm.Length);
            }
            if (hour.HasValue && hour < 24 && minute < 60)
            {
                var day = new DateTimeOffset(localNow.Date, localNow.Offset).AddDays(dayShift);
                when = day.AddHours(hour.Value).AddMinutes(minute.Value);
                if (dayShift == 0 && !daily && when <= localNow) when = when.Value.AddDays(1);
            }
            else if (dayShift > 0)
                when = new DateTimeOffset(localNow.Date, localNow.Offset).AddDays(dayShift).AddHours(9);
            return (when, daily, rest);
        }

        static DateTimeOffset TrimSeconds(DateTimeOffset t) => new DateTimeOffset(t.Year, t.Month, t.Day, t.Hour, t.Minute, 0, t.Offset);
    }
}
