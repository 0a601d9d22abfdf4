using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Momentum.Core
{
    /// <summary>
    /// Plain (no WPF) calendar arithmetic for the Project Schedule window: the 6×7 month grid
    /// (Sunday first), the items that fall on a day, and each item's status. Schedule dates
    /// are local calendar days written yyyy-MM-dd; an item without an end date is one day long.
    /// </summary>
    internal static class ProjectCalendar
    {
        internal static DateTime MonthStart(DateTime day) => new DateTime(day.Year, day.Month, 1);

        /// <summary>The 42 days of the grid: from the Sunday on or before the 1st.</summary>
        internal static IList<DateTime> MonthDays(DateTime month)
        {
            DateTime first = MonthStart(month);
            DateTime start = first.AddDays(-(int)first.DayOfWeek);
            return Enumerable.Range(0, 42).Select(i => start.AddDays(i)).ToList();
        }

        internal static IReadOnlyList<ScheduleItemRecord> ForDay(IEnumerable<ScheduleItemRecord> items, DateTime day)
        {
            return (items ?? Enumerable.Empty<ScheduleItemRecord>())
                .Where(it => it != null && TryRange(it, out var start, out var end) && day.Date >= start && day.Date <= end)
                .OrderBy(it => it.StartDate, StringComparer.Ordinal)
                .ThenBy(it => it.Label ?? "", StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        internal static bool IsDone(ScheduleItemRecord item)
            => item != null && string.Equals(item.Status?.Trim(), "done", StringComparison.OrdinalIgnoreCase);

        /// <summary>"Done", "Check dates" (missing or reversed dates), "Overdue", "In progress" or "Upcoming".</summary>
        internal static string Status(ScheduleItemRecord item, DateTime today)
        {
            if (IsDone(item)) return "Done";
            if (!TryRange(item, out var start, out var end)) return "Check dates";
            if (today.Date > end) return "Overdue";
            if (today.Date >= start) return "In progress";
            return "Upcoming";
        }

        internal static bool TryRange(ScheduleItemRecord item, out DateTime start, out DateTime end)
        {
            start = end = DateTime.MinValue;
            if (item == null || !Day(item.StartDate, out start)) return false;
            if (string.IsNullOrWhiteSpace(item.EndDate)) { end = start; return true; }
            return Day(item.EndDate, out end) && end >= start;
        }

        private static bool Day(string text, out DateTime day)
            => DateTime.TryParseExact(text?.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day);
    }
}
