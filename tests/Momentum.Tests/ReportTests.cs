using System;
using System.IO;
using Momentum.Core;
using Xunit;

namespace Momentum.Tests
{
    public class ReportTests : TestFiles
    {
        internal ActivityLog LogWithWork()
        {
            MonitoringAck.Acknowledge(MonitoringTier.Full);
            var log = new ActivityLog(Path.Combine(Dir, "session.json")) { AutodeskUserName = "jane.doe" };
            log.Append(ActivityEvent.Now(ActivityKind.DocumentOpened, "Tower.rvt"));
            log.Append(new ActivityEvent { Kind = ActivityKind.DocumentChanged, TimestampUtc = DateTime.UtcNow, Document = "Tower.rvt", ChangedElementCount = 3 });
            log.Append(new ActivityEvent { Kind = ActivityKind.DocumentChanged, TimestampUtc = DateTime.UtcNow, Document = "Tower.rvt", ChangedElementCount = 4 });
            log.Append(ActivityEvent.Now(ActivityKind.DocumentSaved, "Tower.rvt"));
            log.Append(ActivityEvent.Now(ActivityKind.ViewActivated, "Tower.rvt", "Level 2"));
            log.Append(new ActivityEvent { Kind = ActivityKind.IdleSpanEnd, TimestampUtc = DateTime.UtcNow, Duration = TimeSpan.FromMinutes(2), Detail = "Resumed" });
            return log;
        }

        [Fact]
        public void ReportTotalsCountTheSessionsWork()
        {
            var report = ReportBuilder.Build(LogWithWork(), includeTimeline: true, reason: "Manual");

            Assert.StartsWith("[Manual] jane.doe - ", report.Subject);
            Assert.Contains("Documents opened : 1", report.PlainText);
            Assert.Contains("Saves / SaveAs   : 1", report.PlainText);
            Assert.Contains("Views activated  : 1", report.PlainText);
            Assert.Contains("Modifications    : 2 (7 elements)", report.PlainText);
            Assert.Contains("Idle spans       : 1", report.PlainText);
            Assert.Contains("idle 2m 0s", report.PlainText);
            Assert.Contains("Timeline", report.PlainText);
            Assert.Contains("Tower.rvt", report.Html);
        }
    }
}
