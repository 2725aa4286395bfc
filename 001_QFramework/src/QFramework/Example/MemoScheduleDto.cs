/*
 * Describes a memo's schedule for JSON. Json.NET's ShouldSerialize convention writes only the
 * fields that fit type: once writes startTime and endTime, daily writes the time-of-day pair, and
 * weekly adds weekdays.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace QFramework.Example
{
    [Serializable]
    public sealed class MemoScheduleDto
    {
        public string type = "once";
        public string startTime;
        public string endTime;
        public string startTimeOfDay;
        public string endTimeOfDay;
        public List<int> weekdays;

        /// <summary>
        /// Comparisons are exact and case-sensitive, so a type such as "Once" or any unknown value
        /// writes only type.
        /// </summary>
        public bool ShouldSerializestartTime()
        {
            return type == "once";
        }

        public bool ShouldSerializeendTime()
        {
            return type == "once";
        }

        public bool ShouldSerializestartTimeOfDay()
        {
            return type == "daily" || type == "weekly";
        }

        public bool ShouldSerializeendTimeOfDay()
        {
            return type == "daily" || type == "weekly";
        }

        public bool ShouldSerializeweekdays()
        {
            return type == "weekly";
        }
    }
}
