/*
 * Holds the editable fields of a memo item and builds a MemoItemData from them, copying content,
 * priority, reminder offset and finished state directly and passing repeat type, weekdays and both
 * times to MemoScheduleRules.
 */
using System;
using QFramework;

namespace QFramework.Example
{
    public sealed class MemoItemEditDraft
    {
        public string Content;
        public DateTime? StartTime;
        public DateTime? EndTime;
        public MemoRepeatType RepeatType;
        public int Weekdays;
        public int Priority = 2;
        public int? RemindOffsetMinutes;
        public bool Completed;
        public int ExpectedVersion = 1;

        public MemoItemData ToData()
        {
            var data = new MemoItemData
            {
                Content = Content,
                Priority = Priority,
                RemindOffsetMinutes = RemindOffsetMinutes,
                IsFinished = Completed
            };
            MemoScheduleRules.ApplyEditorTimes(data, RepeatType, Weekdays, StartTime, EndTime);
            return data;
        }
    }
}
