using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Momentum.Core;
using Xunit;

namespace MomentumBackend.Tests
{
    public class BackendClientTests : BackendTest
    {
        static T Eventually<T>(Func<T> read) where T : class
        {
            var until = DateTime.UtcNow + Wait;
            T value;
            while ((value = read()) == null && DateTime.UtcNow < until) Thread.Sleep(100);
            return value;
        }

        ActivityLog NewSession(FirebaseSync firebase)
        {
            return new ActivityLog(Path.Combine(Dir, "sessions", "session.json"), null, firebase,
                CapturedTrackingPolicy.Start(firebase.Broker.TrackingPolicy, true, 10, DateTime.UtcNow));
        }

        [Fact]
        public void SessionSnapshotIsUploadedAndConfirmedByTheStoredDocument()
        {
            MonitoringAck.Acknowledge(MonitoringTier.Full);
            var firebase = FirebaseSync.FromBroker(BrokerFor("acme-seat-key-1"));
            var log = NewSession(firebase);
            log.Append(ActivityEvent.Now(ActivityKind.DocumentOpened, "Harbour Tower MEP", @"C:\Models\HT.rvt"));
            log.Append(ActivityEvent.Now(ActivityKind.SessionEnd));

            Assert.True(firebase.FinishSessionSync(Wait));
            var acknowledgement = firebase.SessionSyncState.LastAcknowledgement;
            Assert.True(acknowledgement.HasSnapshotIdentity);
            Assert.StartsWith("Latest saved snapshot received at", firebase.SessionSyncStatus);
        }

        [Fact]
        public void SessionWaitsForTheMonitoringNoticeAndTheCompanyTier()
        {
            var firebase = FirebaseSync.FromBroker(BrokerFor("acme-seat-key-1"));
            var log = NewSession(firebase);
            log.Append(ActivityEvent.Now(ActivityKind.SessionEnd));
            Assert.False(firebase.FinishSessionSync(TimeSpan.FromSeconds(2)));
            Assert.True(firebase.WaitForSessionSyncStop(Wait));

            MonitoringAck.Acknowledge(MonitoringTier.HoursOnly);
            firebase = FirebaseSync.FromBroker(firebase.Broker);
            Assert.False(firebase.FinishSessionSync(TimeSpan.FromSeconds(2)));
            Assert.Null(firebase.SessionSyncState.LastAcknowledgement);
            Assert.Equal(1, firebase.SessionSyncState.PendingSessions);
            Assert.Equal(1, firebase.RequiredMinTier);
        }

        [Fact]
        public void TokenExchangeNamesTheSeatAndKeepsTheCompanyPolicyForTheNextStart()
        {
            var broker = BrokerFor("acme-seat-key-1");
            Assert.Null(broker.TrackingPolicy);
            Assert.False(string.IsNullOrEmpty(broker.GetIdTokenAsync().GetAwaiter().GetResult()));
            Assert.Equal("acme", broker.TenantId);
            Assert.Equal("seat-1", broker.SeatId);

            var nextStart = BrokerFor("acme-seat-key-1");
            Assert.Equal(broker.QueueScope, nextStart.QueueScope);
            Assert.Equal(new string('a', 64), nextStart.TrackingPolicy.RevisionId);
            var captured = CapturedTrackingPolicy.Start(nextStart.TrackingPolicy, true, 30, DateTime.UtcNow);
            Assert.StartsWith("Company tracking: 15-minute inactivity threshold", nextStart.DescribeTrackingPolicy(captured));
        }

        [Fact]
        public void UnknownKeyGetsNoTokenAndTheClientReadsNothing()
        {
            var broker = BrokerFor("not-a-key");
            Assert.Null(broker.GetIdTokenAsync().GetAwaiter().GetResult());
            var firebase = FirebaseSync.FromBroker(broker);
            Assert.Null(firebase.QueryProjectsAsync().GetAwaiter().GetResult());
            Assert.Null(firebase.GetApiTokenAsync().GetAwaiter().GetResult());
        }

        [Fact]
        public void TaskListenerPopsANewTaskOnce()
        {
            var firebase = FirebaseSync.FromBroker(BrokerFor("acme-seat-key-1"));
            var popped = new ConcurrentQueue<TaskRecord>();
            var listener = new TaskListener(firebase, () => Jane, popped.Enqueue) { MinInterval = TimeSpan.Zero };
            var task = Eventually(() => { listener.Tick(); return popped.FirstOrDefault(); });

            Assert.Equal("t1", task.Id);
            Assert.Single(popped);
            Assert.Equal(MomentumTaskStatus.Pending, task.GetStatus());
        }

        [Fact]
        public void FlaggedRevisionIsANewOpenTaskOfTheSameProject()
        {
            var firebase = FirebaseSync.FromBroker(BrokerFor("acme-seat-key-1"));
            var original = firebase.QueryTasksByAssigneeAsync(Jane).GetAwaiter().GetResult().Single().Task;
            var revision = firebase.CreateTaskRevisionAsync(original, "Re-route ducts at grid C", "Client moved the shaft", "RFI-12").GetAwaiter().GetResult();

            Assert.NotEqual("t1", revision.Id);
            Assert.Equal("p-tower", revision.ProjectId);
            Assert.Equal("ScopeReview", revision.ScopeStatus);
            Assert.Equal("M-300", revision.CostCode);
            Assert.Equal(MomentumTaskStatus.Pending, revision.GetStatus());
            Assert.Equal(2, firebase.QueryTasksByAssigneeAsync(Jane).GetAwaiter().GetResult().Count);
        }

        [Fact]
        public void RejectedTaskAttachmentOpensFromItsProjectFileAddress()
        {
            var firebase = FirebaseSync.FromBroker(BrokerFor("acme-seat-key-1"));
            var task = firebase.QueryTasksByAssigneeAsync(Jane).GetAwaiter().GetResult().Single().Task;

            string url = firebase.GetProjectFileUrlAsync(task.ProjectId, task.RejectFileId).GetAwaiter().GetResult();
            using (var http = new System.Net.Http.HttpClient())
                Assert.Equal("%PDF-1.7 markup", http.GetStringAsync(url).GetAwaiter().GetResult());
            Assert.Null(firebase.GetProjectFileUrlAsync(task.ProjectId, "f-missing").GetAwaiter().GetResult());
        }

        [Fact]
        public void ScheduleListenerAnnouncesOnlyTheLinkedProjectsDueItemsOnce()
        {
            var firebase = FirebaseSync.FromBroker(BrokerFor("acme-seat-key-1"));
            var notices = new ConcurrentQueue<IReadOnlyList<ScheduleItemRecord>>();
            var listener = new ScheduleListener(firebase, notices.Enqueue, () => "p-tower") { MinInterval = TimeSpan.Zero };
            var items = Eventually(() => { listener.Tick(); return notices.FirstOrDefault(); });

            Assert.Equal(new[] { "s-due", "s-soon" }, items.Select(i => i.Id).OrderBy(i => i));
            Assert.Equal("Duct shop drawings", items.First(i => i.Id == "s-due").Label);
            Thread.Sleep(500); listener.Tick(); Thread.Sleep(500); listener.Tick();
            Assert.Single(notices);
            Assert.Contains(firebase.QueryScheduleItemsAsync(buildAdmin: true).GetAwaiter().GetResult(), i => i.Id == "s-draft" && i.Draft);
        }

        [Fact]
        public void ProjectResolverLoadsTheCompanyProjects()
        {
            var resolver = new ProjectResolver(FirebaseSync.FromBroker(BrokerFor("acme-seat-key-1")));
            var projects = resolver.FetchFresh();

            Assert.True(resolver.HasLoaded);
            Assert.Equal("Harbour Tower", resolver.NameOf("p-tower"));
            var tower = projects.Single(p => p.Id == "p-tower");
            Assert.Equal(1, tower.ChecklistDone);
        }

        [Fact]
        public void ChecklistTickIsStoredAndAnUnknownItemReportsAnError()
        {
            var firebase = FirebaseSync.FromBroker(BrokerFor("acme-seat-key-1"));
            var result = firebase.TickChecklistItemAsync("p-tower", "c1", true, "Jane Doe").GetAwaiter().GetResult();

            Assert.Null(result.Error);
            var item = result.Checklist.Single(i => i.Id == "c1");
            Assert.True(item.Done);
            Assert.Equal(2, firebase.QueryProjectsAsync().GetAwaiter().GetResult().Single(p => p.Id == "p-tower").ChecklistDone);

            var missing = firebase.TickChecklistItemAsync("p-tower", "nope", true, "Jane Doe").GetAwaiter().GetResult();
            Assert.Null(missing.Checklist);
            Assert.Equal("No such checklist item.", missing.Error);
        }

        [Fact]
        public void DrawingUploadCountsUploadedAndReplacedAndReportsBadFiles()
        {
            var firebase = FirebaseSync.FromBroker(BrokerFor("acme-seat-key-1"));
            byte[] pdf = Encoding.ASCII.GetBytes("%PDF-1.7\n%%EOF\n");
            var first = firebase.UploadProjectDrawingsAsync("p-tower", "Jane", new List<(string FileName, string SheetNumber, byte[] Pdf)>
                { ("M1.01 - Level 1.pdf", "M1.01", pdf), ("M1.02 - Level 2.pdf", "M1.02", pdf) }).GetAwaiter().GetResult();
            Assert.Equal(2, first.Uploaded);
            Assert.Equal(0, first.Replaced);

            var second = firebase.UploadProjectDrawingsAsync("p-tower", "Jane", new List<(string FileName, string SheetNumber, byte[] Pdf)>
                { ("M1.01 - Level 1.pdf", "M1.01", pdf), ("M1.03 - Level 3.pdf", "M1.03", pdf), ("M1.04 - Broken.pdf", "M1.04", new byte[] { 1, 2, 3 }) }).GetAwaiter().GetResult();
            Assert.Null(second.Error);
            Assert.Equal(1, second.Uploaded);
            Assert.Equal(1, second.Replaced);
            Assert.Equal(new[] { "M1.04 - Broken.pdf: not a PDF drawing." }, second.Errors);

            var elsewhere = firebase.UploadProjectDrawingsAsync("p-nowhere", "Jane", new List<(string FileName, string SheetNumber, byte[] Pdf)>
                { ("A.pdf", "A", pdf) }).GetAwaiter().GetResult();
            Assert.Equal("No such project.", elsewhere.Error);
        }
    }
}
