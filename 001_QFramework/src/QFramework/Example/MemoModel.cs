/*
 * Holds the memo model for the QFramework architecture and the MemoItemData record that the store,
 * mapper and handler pass around. The model owns one MemoListStore and a Version counter that
 * rises by one on each MarkChanged call. MemoItemData keeps both one-off fields (Date, EndTime)
 * and repeating fields (StartTimeOfDay, EndTimeOfDay, Weekdays), and exposes editor times chosen
 * by RepeatType.
 */
using System;

namespace QFramework.Example
{
    public sealed class MemoModel : AbstractModel
    {
        public int Version { get; private set; }
        public MemoListStore Store { get; } = new MemoListStore();

        /// <summary>
        /// Version only changes here; MemoListStore never calls this itself.
        /// </summary>
        public void MarkChanged()
        {
            Version += 1;
        }

        protected override void OnInit()
        {
        }
    }

    public sealed class MemoItemData
    {
        public string Id { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;
        public bool IsFinished { get; set; }
        public int Priority { get; set; } = MemoListStore.NormalPriority;
        public DateTime? Date { get; set; }
        public DateTime? EndTime { get; set; }
        public MemoRepeatType RepeatType { get; set; } = MemoRepeatType.Once;
        public int Weekdays { get; set; }
        public TimeSpan? StartTimeOfDay { get; set; }
        public TimeSpan? EndTimeOfDay { get; set; }
        public bool IsRepeating => RepeatType != MemoRepeatType.Once;
        /// <summary>
        /// A repeating memo shows its time of day converted by MemoScheduleRules.ToEditorTime; a
        /// one-off memo shows Date as is.
        /// </summary>
        public DateTime? EditorStartTime => IsRepeating
            ? MemoScheduleRules.ToEditorTime(StartTimeOfDay)
            : Date;
        public DateTime? EditorEndTime => IsRepeating
            ? MemoScheduleRules.ToEditorTime(EndTimeOfDay)
            : EndTime;
        public int? RemindOffsetMinutes { get; set; }
        public DateTime CreateTime { get; set; } = DateTime.Now;
        public DateTime UpdateTime { get; set; } = DateTime.Now;
        public int Version { get; set; } = 1;

        /// <summary>
        /// Every property is a string or a value type, so the copy shares no mutable state with the
        /// original.
        /// </summary>
        public MemoItemData Clone()
        {
            return new MemoItemData
            {
                Id = Id,
                Content = Content,
                IsFinished = IsFinished,
                Priority = Priority,
                Date = Date,
                EndTime = EndTime,
                RepeatType = RepeatType,
                Weekdays = Weekdays,
                StartTimeOfDay = StartTimeOfDay,
                EndTimeOfDay = EndTimeOfDay,
                RemindOffsetMinutes = RemindOffsetMinutes,
                CreateTime = CreateTime,
                UpdateTime = UpdateTime,
                Version = Version
            };
        }
    }
}
