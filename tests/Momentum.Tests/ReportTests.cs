using System;
using System.IO;
using System.Linq;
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

        [Fact]
        public void ReportMailReachesTheReceiverWithSubjectHtmlAndText()
        {
            var report = ReportBuilder.Build(LogWithWork(), includeTimeline: false, reason: "Revit close");
            using (var server = EmailTests.Receiver())
            {
                var result = EmailSender.Send(EmailTests.MailSettings(server), "adsk-1", report.Subject, report.Html, report.PlainText, connectTimeoutMs: 5000);
                Assert.True(result.Success, result.Error);

                var mail = server.Messages.Single();
                Assert.Contains("\r\nSubject: [Momentum] " + report.Subject + "\r\n", mail);
                Assert.Contains("multipart/alternative", mail);
                var parts = mail.Split(new[] { "content-type: " }, StringSplitOptions.None);
                Assert.Contains(parts, p => p.StartsWith("text/plain") && p.Contains("Documents opened : 1"));
                Assert.Contains(parts, p => p.StartsWith("text/html") && p.Contains("Tower.rvt"));
            }
        }
    }
}
