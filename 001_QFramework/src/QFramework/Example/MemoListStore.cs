/*
 * Keeps the in-memory memo list and shields it from outside changes. Every incoming item is either
 * copied through CloneNormalized or built fresh, and every outgoing item is a Clone. Normalisation
 * folds priority to 1 or 2, raises negative reminder offsets to 0, replaces default timestamps
 * with the current time and floors Version at 1. New memos go to the front of the list, while
 * updates keep their position. Lookups scan in list order and match Id with case-sensitive ordinal
 * comparison.
 */
using System;
using System.Collections.Generic;

namespace QFramework.Example
{
    public sealed class MemoListStore
    {
        /// <summary>
        /// Priority 1 is important and 2 is normal; HighestPriority and LowestPriority alias the
        /// same two values. Important memos default to a 15-minute reminder offset, normal ones to
        /// 0.
        /// </summary>
        public const int ImportantPriority = 1;
        public const int NormalPriority = 2;
        public const int HighestPriority = ImportantPriority;
        public const int LowestPriority = NormalPriority;
        public const int ImportantDefaultRemindOffsetMinutes = 15;
        public const int NormalDefaultRemindOffsetMinutes = 0;

        private readonly List<MemoItemData> mItems = new List<MemoItemData>();

        public int Count => mItems.Count;

        public void Clear()
        {
            mItems.Clear();
        }

        /// <summary>
        /// The list follows the input order. Null items and items with a blank Id are dropped;
        /// duplicate Ids are all kept, and later lookups find the first.
        /// </summary>
        public void ReplaceAll(IEnumerable<MemoItemData> items)
        {
            mItems.Clear();
            if (items == null)
            {
                return;
            }

            foreach (var item in items)
            {
                if (item != null && !string.IsNullOrWhiteSpace(item.Id))
                {
                    mItems.Add(CloneNormalized(item));
                }
            }
        }

        /// <summary>
        /// Returns null without changing anything when the source or its Id is blank. An existing
        /// Id is replaced in place and a new one is inserted at index 0; the result is a copy of
        /// what was stored.
        /// </summary>
        public MemoItemData UpsertMemo(MemoItemData source)
        {
            if (source == null || string.IsNullOrWhiteSpace(source.Id))
            {
                return null;
            }

            var target = CloneNormalized(source);
            var index = FindIndexById(target.Id);
            if (index >= 0)
            {
                mItems[index] = target;
            }
            else
            {
                mItems.Insert(0, target);
            }

            return target.Clone();
        }

        /// <summary>
        /// Accepts null and builds the memo from defaults: a new 32-character hex Guid Id when none
        /// is given, normal priority, and the current time for default timestamps. The list is not
        /// searched for an existing Id.
        /// </summary>
        public MemoItemData AddMemo(MemoItemData source)
        {
            var now = DateTime.Now;
            var createdAt = source?.CreateTime ?? default;
            var updatedAt = source?.UpdateTime ?? default;
            // When the source has no reminder offset, the default comes from its priority:
            // priority 1 gives 15, anything else gives 0.
            var data = new MemoItemData
            {
                Id = !string.IsNullOrWhiteSpace(source?.Id) ? source.Id : Guid.NewGuid().ToString("N"),
                Content = source?.Content ?? string.Empty,
                IsFinished = source?.IsFinished ?? false,
                Priority = ClampPriority(source?.Priority ?? NormalPriority),
                Date = source?.Date,
                EndTime = source?.EndTime,
                RepeatType = source?.RepeatType ?? MemoRepeatType.Once,
                Weekdays = source?.Weekdays ?? 0,
                StartTimeOfDay = source?.StartTimeOfDay,
                EndTimeOfDay = source?.EndTimeOfDay,
                RemindOffsetMinutes = NormalizeRemindOffsetMinutes(source?.RemindOffsetMinutes ?? GetDefaultRemindOffsetMinutes(source?.Priority ?? NormalPriority)),
                CreateTime = createdAt == default ? now : createdAt,
                UpdateTime = updatedAt == default ? now : updatedAt,
                Version = Math.Max(1, source?.Version ?? 1)
            };
            mItems.Insert(0, data);
            return data.Clone();
        }

        public bool DeleteMemo(string id)
        {
            var index = FindIndexById(id);
            if (index < 0)
            {
                return false;
            }

            mItems.RemoveAt(index);
            return true;
        }

        /// <summary>
        /// Out-of-range indexes, including negative ones, return null instead of throwing.
        /// </summary>
        public MemoItemData GetMemoAt(int index)
        {
            return index >= 0 && index < mItems.Count
                ? mItems[index].Clone()
                : null;
        }

        public MemoItemData GetMemoById(string id)
        {
            var item = FindById(id);
            return item != null ? item.Clone() : null;
        }

        /// <summary>
        /// Copies every item, in list order, into a new array.
        /// </summary>
        public MemoItemData[] GetSnapshot()
        {
            var result = new MemoItemData[mItems.Count];
            for (var i = 0; i < mItems.Count; i++)
            {
                result[i] = mItems[i].Clone();
            }

            return result;
        }

        private MemoItemData FindById(string id)
        {
            var index = FindIndexById(id);
            return index >= 0 ? mItems[index] : null;
        }

        /// <summary>
        /// Blank ids never match, so -1 is returned without scanning.
        /// </summary>
        private int FindIndexById(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return -1;
            }

            for (var i = 0; i < mItems.Count; i++)
            {
                if (string.Equals(mItems[i].Id, id, StringComparison.Ordinal))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Same rule as MemoDtoMapper.ClampPriority: any value other than 1 becomes 2.
        /// </summary>
        private static int ClampPriority(int priority)
        {
            return priority == ImportantPriority ? ImportantPriority : NormalPriority;
        }

        private static int? NormalizeRemindOffsetMinutes(int? remindOffsetMinutes)
        {
            return remindOffsetMinutes.HasValue ? Math.Max(0, remindOffsetMinutes.Value) : (int?)null;
        }

        /// <summary>
        /// Clamps first, so an out-of-range priority such as 5 counts as normal and gets 0 minutes.
        /// </summary>
        public static int GetDefaultRemindOffsetMinutes(int priority)
        {
            return ClampPriority(priority) == ImportantPriority
                ? ImportantDefaultRemindOffsetMinutes
                : NormalDefaultRemindOffsetMinutes;
        }

        /// <summary>
        /// EndTime is dropped when Date is null, so a memo without a date never keeps an end time.
        /// A default CreateTime or UpdateTime becomes the current local time.
        /// </summary>
        private static MemoItemData CloneNormalized(MemoItemData source)
        {
            var now = DateTime.Now;
            return new MemoItemData
            {
                Id = source.Id ?? string.Empty,
                Content = source.Content ?? string.Empty,
                IsFinished = source.IsFinished,
                Priority = ClampPriority(source.Priority),
                Date = source.Date,
                EndTime = source.Date.HasValue ? source.EndTime : null,
                RepeatType = source.RepeatType,
                Weekdays = source.Weekdays,
                StartTimeOfDay = source.StartTimeOfDay,
                EndTimeOfDay = source.EndTimeOfDay,
                RemindOffsetMinutes = NormalizeRemindOffsetMinutes(source.RemindOffsetMinutes),
                CreateTime = source.CreateTime == default ? now : source.CreateTime,
                UpdateTime = source.UpdateTime == default ? now : source.UpdateTime,
                Version = Math.Max(1, source.Version)
            };
        }
    }
}
