using System;
using System.Linq;
using Momentum.Core;
using Xunit;

namespace MomentumAddin.Tests
{
    public class ProjectCalendarTests
    {
        static ScheduleItemRecord Item(string label, string start, string end = null, string status = "open")
            => new ScheduleItemRecord { Id = label, Label = label, StartDate = start, EndDate = end, Status = status };

        [Fact]
        public void MonthGridIsSixSundayFirstWeeksAroundTheMonth()
        {
            var days = ProjectCalendar.MonthDays(ProjectCalendar.MonthStart(new DateTime(2026, 12, 17)));

            Assert.Equal(42, days.Count);
            Assert.Equal(new DateTime(2026, 11, 29), days[0]);          // 1 December 2026 is a Tuesday
            Assert.Equal(DayOfWeek.Sunday, days[0].DayOfWeek);
            Assert.Equal(new DateTime(2026, 12, 1), days[2]);
            Assert.Equal(new DateTime(2027, 1, 9), days[41]);
        }

        [Fact]
        public void ItemsFallOnEveryDayOfTheirRangeAndTakeTheirStatusFromToday()
        {
            var today = new DateTime(2026, 12, 10);
            var items = new[]
            {
                Item("Shop drawings", "2026-12-01", "2026-12-09"),
                Item("Model drop", "2026-12-08", "2026-12-12"),
                Item("Clash meeting", "2026-12-10"),
                Item("Kick-off", "2026-12-20"),
                Item("Closed", "2026-12-01", "2026-12-09", "Done"),
                Item("Reversed", "2026-12-12", "2026-12-08"),
                Item("No start", null, "2026-12-08"),
                Item("Wrong format", "12/10/2026")
            };

            Assert.Equal(new[] { "Model drop", "Clash meeting" }, ProjectCalendar.ForDay(items, today).Select(i => i.Label));
            Assert.Equal(new[] { "Closed", "Shop drawings", "Model drop" }, ProjectCalendar.ForDay(items, new DateTime(2026, 12, 8)).Select(i => i.Label));
            Assert.Equal(new[] { "Overdue", "In progress", "In progress", "Upcoming", "Done", "Check dates", "Check dates", "Check dates" },
                items.Select(i => ProjectCalendar.Status(i, today)));
        }
    }
}
