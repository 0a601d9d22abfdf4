using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Momentum.Core;
using Xunit;

namespace Momentum.Tests
{
    public class SessionQueueTests : TestFiles
    {
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        static Task<SessionAcknowledgement> Ack(string id) =>
            Task.FromResult(new SessionAcknowledgement(id, DateTime.UtcNow));

        [Fact]
        public void OutboxDeliversTheLatestSnapshotAndClearsItsRecord()
        {
            var sent = new ConcurrentQueue<string>();
            var outbox = new SessionOutbox(Dir, (id, payload) => { sent.Enqueue(id + "=" + payload); return Ack(id); }, null);
            outbox.Enqueue("s1", "{\"n\":1}", urgent: true);

            Assert.True(outbox.Finish(Wait));
            Assert.True(outbox.WaitForStop(Wait));
            Assert.Contains("s1={\"n\":1}", sent);
            Assert.Empty(Directory.GetFiles(Dir, "*.json", SearchOption.AllDirectories));
            Assert.Equal("s1", outbox.State.LastAcknowledgement.SessionId);
        }

        [Fact]
        public void OutboxRetriesAnUnconfirmedUpload()
        {
            int calls = 0;
            var outbox = new SessionOutbox(Dir, (id, payload) =>
                ++calls == 1 ? Task.FromResult<SessionAcknowledgement>(null) : Ack(id),
                null, interval: TimeSpan.FromMilliseconds(50), retry: TimeSpan.FromMilliseconds(50));
            outbox.Enqueue("s1", "{}", urgent: true);

            Assert.True(outbox.Finish(Wait));
            Assert.Equal(2, calls);
            Assert.Empty(Directory.GetFiles(Dir, "*.json", SearchOption.AllDirectories));
        }

        [Fact]
        public void UndeliveredRecordIsKeptAndAdoptedByTheNextOutbox()
        {
            var first = new SessionOutbox(Dir, (id, payload) => Task.FromResult<SessionAcknowledgement>(null), null);
            first.Enqueue("s1", "{\"kept\":true}", urgent: true);
            Assert.False(first.Finish(TimeSpan.FromMilliseconds(300)));
            Assert.True(first.WaitForStop(Wait));
            Assert.Single(Directory.GetFiles(Dir, "*.json", SearchOption.AllDirectories));
            Assert.Contains("waiting to upload", first.Status);

            var sent = new ConcurrentQueue<string>();
            var second = new SessionOutbox(Dir, (id, payload) => { sent.Enqueue(payload); return Ack(id); }, null);
            Assert.True(second.Finish(Wait));
            Assert.Equal(new[] { "{\"kept\":true}" }, sent.ToArray());
            Assert.Empty(Directory.GetFiles(Dir, "*.json", SearchOption.AllDirectories));
        }

        static string Snapshot(params ActivityKind[] kinds) => JsonMini.Serialize(new Dictionary<string, object>
        {
            ["user"] = "u",
            ["openViews"] = new List<OpenViewInfo> { new OpenViewInfo { Document = "A.rvt", ViewName = "Level 1", IsActive = true } },
            ["elementsTouched"] = new List<object> { new Dictionary<string, object> { ["elementId"] = 7 } },
            ["elementsTouchedOverflow"] = 0,
            ["events"] = kinds.Select(k => new ActivityEvent { Kind = k, TimestampUtc = DateTime.UtcNow }).ToList()
        });

        [Fact]
        public void SharedMirrorWritesTheTierFilteredCopy()
        {
            MonitoringAck.Acknowledge(MonitoringTier.ProjectLevel);
            var dest = Path.Combine(Dir, "shared");
            var mirror = new SharedSessionMirror(dest, Path.Combine(Dir, "queue"), null);
            mirror.Save("s1", Snapshot(ActivityKind.SessionStart, ActivityKind.ViewActivated,
                ActivityKind.DocumentChanged, ActivityKind.DocumentSaved), true);

            Assert.True(mirror.Finish(Wait));
            var copy = (Dictionary<string, object>)JsonMini.Parse(File.ReadAllText(Path.Combine(dest, "s1.json")));
            Assert.Equal(new object[] { "SessionStart", "DocumentSaved" },
                ((List<object>)copy["events"]).Select(e => ((Dictionary<string, object>)e)["kind"]).ToArray());
            Assert.Empty((List<object>)copy["openViews"]);
            Assert.Empty((List<object>)copy["elementsTouched"]);
        }

        [Fact]
        public void SharedMirrorWritesNothingBeforeTheNoticeIsAcknowledgedOrBelowTheCompanyFloor()
        {
            var dest = Path.Combine(Dir, "shared");
            var mirror = new SharedSessionMirror(dest, Path.Combine(Dir, "queue"), null,
                retry: TimeSpan.FromMilliseconds(50), requiredMinTier: () => 1);
            mirror.Save("s1", Snapshot(ActivityKind.SessionStart), true);
            Assert.False(mirror.Finish(TimeSpan.FromMilliseconds(300)));

            MonitoringAck.Acknowledge(MonitoringTier.HoursOnly);
            var second = new SharedSessionMirror(dest, Path.Combine(Dir, "queue2"), null, requiredMinTier: () => 1);
            second.Save("s2", Snapshot(ActivityKind.SessionStart), true);
            Assert.False(second.Finish(TimeSpan.FromMilliseconds(300)));
            Assert.False(Directory.Exists(dest) && Directory.GetFiles(dest).Any());
        }
    }
}
