/*
 * Builds a fixed 6 × 7 month grid for a given year, month and starting weekday. Build steps back
 * from the 1st of the month to the nearest earlier (or same) starting weekday, then fills six rows
 * of seven consecutive dates, so the day list has 42 entries in row-major order and the week list
 * has 6. Each row gets a week number taken from its first date. Every day keeps the month's first
 * day, so cells from the previous or next month can be told apart.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace QFramework.Example.Calendar
{
    /// <summary>
    /// 构建一个类型化的 42 格月历模型。
    /// 网格顺序永远表示固定的 6 行 × 7 列。
    /// </summary>
    public static class CalendarMonthBuilder
    {
        public const int RowCount = 6;
        public const int ColumnCount = 7;
        public const int DayCellCount = RowCount * ColumnCount;

        public static CalendarMonthData Build(int year, int month, DayOfWeek firstDayOfWeek)
        {
            DateTime monthStart = new DateTime(year, month, 1);
            DateTime firstVisibleDate = ResolveFirstVisibleDate(monthStart, firstDayOfWeek);
            var days = new List<CalendarDayInfo>(DayCellCount);
            var weeks = new List<CalendarWeekInfo>(RowCount);
            // Six rows always suffice: at most 6 leading days plus 31 days of the month is 37
            // cells, which is no more than 42.
            for (int rowIndex = 0; rowIndex < RowCount; rowIndex++)
            {
                DateTime weekStart = firstVisibleDate.AddDays(rowIndex * 7);
                DateTime weekEnd = weekStart.AddDays(ColumnCount - 1);
                // The week number comes only from the row's first date, so a row that crosses a
                // year boundary is numbered by its earlier year.
                int weekNumber = GetWeekNumber(weekStart, firstDayOfWeek);
                weeks.Add(new CalendarWeekInfo(weekNumber, weekStart, weekEnd, rowIndex));
                for (int columnIndex = 0; columnIndex < ColumnCount; columnIndex++)
                {
                    DateTime date = weekStart.AddDays(columnIndex);
                    days.Add(new CalendarDayInfo(date, monthStart, rowIndex, columnIndex));
                }
            }
            return new CalendarMonthData(monthStart, firstDayOfWeek, days, weeks);
        }

        public static DateTime ResolveFirstVisibleDate(DateTime month, DayOfWeek firstDayOfWeek)
        {
            DateTime monthStart = new DateTime(month.Year, month.Month, 1);
            // Days to step back so the grid starts on firstDayOfWeek, always between 0 and 6.
            // Example: a month starting on Wednesday (3) with Monday (1) first gives (3 - 1 + 7) %
            // 7 = 2; a Sunday (0) start with Monday first gives 6, and the +7 keeps the value
            // non-negative.
            int backtrack = ((int)monthStart.DayOfWeek - (int)firstDayOfWeek + 7) % 7;
            return monthStart.AddDays(-backtrack);
        }

        static int GetWeekNumber(DateTime date, DayOfWeek firstDayOfWeek)
        {
            System.Globalization.Calendar calendar = CultureInfo.InvariantCulture.Calendar;
            // A Monday start uses FirstFourDayWeek, where week 1 must have at least four days of
            // the new year. Any other start uses FirstDay, where week 1 is the week containing
            // January 1.
            CalendarWeekRule rule = firstDayOfWeek == DayOfWeek.Monday
                ? CalendarWeekRule.FirstFourDayWeek
                : CalendarWeekRule.FirstDay;
            return calendar.GetWeekOfYear(date, rule, firstDayOfWeek);
        }
    }

    public readonly struct CalendarDayInfo
    {
        public CalendarDayInfo(DateTime date, DateTime month, int rowIndex, int columnIndex)
        {
            Date = date.Date;
            // Normalised to the 1st, so IsInCurrentMonth compares only year and month and ignores
            // the time part.
            Month = new DateTime(month.Year, month.Month, 1);
            RowIndex = rowIndex;
            ColumnIndex = columnIndex;
        }

        public DateTime Date { get; }
        public DateTime Month { get; }
        public int RowIndex { get; }
        public int ColumnIndex { get; }
        /// <summary>
        /// This is false for the leading and trailing cells that belong to the neighbouring months.
        /// </summary>
        public bool IsInCurrentMonth => Date.Year == Month.Year && Date.Month == Month.Month;
    }

    public readonly struct CalendarWeekInfo
    {
        public CalendarWeekInfo(int weekNumber, DateTime startDate, DateTime endDate, int rowIndex)
        {
            WeekNumber = weekNumber;
            StartDate = startDate.Date;
            EndDate = endDate.Date;
            RowIndex = rowIndex;
        }

        public int WeekNumber { get; }
        public DateTime StartDate { get; }
        public DateTime EndDate { get; }
        public int RowIndex { get; }
    }

    public sealed class CalendarMonthData
    {
        public CalendarMonthData(DateTime month, DayOfWeek firstDayOfWeek,
            List<CalendarDayInfo> days, List<CalendarWeekInfo> weeks)
        {
            Month = new DateTime(month.Year, month.Month, 1);
            FirstDayOfWeek = firstDayOfWeek;
            // The lists passed in are stored by reference, so later changes by the caller show up
            // here.
            Days = days;
            Weeks = weeks;
        }

        public DateTime Month { get; }
        public DayOfWeek FirstDayOfWeek { get; }
        public List<CalendarDayInfo> Days { get; }
        public List<CalendarWeekInfo> Weeks { get; }
    }
}
