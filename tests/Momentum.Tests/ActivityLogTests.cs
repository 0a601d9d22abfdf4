using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Momentum.Core;
using Xunit;

namespace Momentum.Tests
{
    public class ActivityLogTests : TestFiles
    {
        string SessionPath => Path.Combine(Dir, "sessions", "session.json");

        Dictionary<string, object> Saved() => (Dictionary<string, object>)JsonMini.Parse(File.ReadAllText(SessionPath));

        static object[] Kinds(Dictionary<string, object> snapshot) =>
            ((List<object>)snapshot["events"]).Select(e => ((Dictionary<string, object>)e)["kind"]).ToArray();

        [Fact]
        public void RevitEventsAreAppendedAndTheSnapshotIsPersisted()
        {
            MonitoringAck.Acknowledge(MonitoringTier.Full);
            var log = new ActivityLog(SessionPath) { RevitVersion = "2025" };
            var doc = new Document();
            doc.Add(new Element { Id = new ElementId(42), Name = "Duct 1", Category = new Category { Name = "Ducts" } });
            log.Touches = new ElementTouchLog();
            log.Touches.Record(doc, new[] { new ElementId(42) });
            var changed = new ActivityEvent { Kind = ActivityKind.DocumentChanged, TimestampUtc = DateTime.UtcNow, Document = "A.rvt", ChangedElementCount = 1 };
            log.Append(ActivityEvent.Now(ActivityKind.DocumentOpened, "A.rvt"));
            log.Append(changed);
            log.SetOpenViews(new List<OpenViewInfo> { new OpenViewInfo { Document = "A.rvt", ViewName = "Level 1", ViewType = "FloorPlan", IsActive = true } });

            var saved = Saved();
            Assert.Equal(new object[] { "SessionStart", "DocumentOpened", "DocumentChanged" }, Kinds(saved));
            Assert.Equal("2025", saved["revitVersion"]);
            Assert.Equal("Level 1", ((Dictionary<string, object>)((List<object>)saved["openViews"])[0])["viewName"]);
            var touch = (Dictionary<string, object>)((List<object>)saved["elementsTouched"])[0];
            Assert.Equal("Ducts", touch["category"]);
            Assert.Equal(changed.TimestampUtc, log.LastServerVisibleRevitEventUtc);
            Assert.True(log.LocalRecordingDurable);
            Assert.Single(Directory.GetFiles(Path.Combine(Dir, "sessions", "capture-unverified-v1"), "header.json", SearchOption.AllDirectories));

            log.Append(ActivityEvent.Now(ActivityKind.SessionEnd));
            Assert.True(log.TryCloseLocalRecording());
            log.Append(ActivityEvent.Now(ActivityKind.Note, null, "after close"));
            Assert.Equal("SessionEnd", Kinds(Saved()).Last());
        }

        [Fact]
        public void EventsTheChosenTierForbidsAreNotCapturedAndArePrunedOnATierChange()
        {
            MonitoringAck.Acknowledge(MonitoringTier.Full);
            var log = new ActivityLog(SessionPath);
            log.Append(ActivityEvent.Now(ActivityKind.ViewActivated, "A.rvt", "Level 1"));
            log.Append(ActivityEvent.Now(ActivityKind.DocumentSaved, "A.rvt"));

            MonitoringAck.Acknowledge(MonitoringTier.ProjectLevel);
            log.PruneToTier();
            Assert.Equal(new object[] { "SessionStart", "DocumentSaved" }, Kinds(Saved()));

            MonitoringAck.Acknowledge(MonitoringTier.HoursOnly);
            log.Append(ActivityEvent.Now(ActivityKind.DocumentOpened, "B.rvt"));
            log.Append(ActivityEvent.Now(ActivityKind.IdleSpanStart));
            Assert.Equal(new[] { ActivityKind.SessionStart, ActivityKind.DocumentSaved, ActivityKind.IdleSpanStart },
                log.Snapshot().Select(e => e.Kind).ToArray());
        }

        [Fact]
        public void OversizedSessionIsTrimmedKeepingStartAttributionAndIdleCoverage()
        {
            MonitoringAck.Acknowledge(MonitoringTier.Full);
            var log = new ActivityLog(SessionPath);
            var t = DateTime.UtcNow;
            log.Append(new ActivityEvent { Kind = ActivityKind.WorkContextChanged, TimestampUtc = t, Detail = "{\"taskId\":\"t1\"}" });
            log.Append(new ActivityEvent { Kind = ActivityKind.IdleSpanStart, TimestampUtc = t.AddSeconds(1) });
            log.Append(new ActivityEvent { Kind = ActivityKind.IdleSpanEnd, TimestampUtc = t.AddSeconds(61), Duration = TimeSpan.FromMinutes(1) });
            var detail = new string('x', 4096);
            for (int i = 0; i < 240; i++)
                log.Append(new ActivityEvent { Kind = ActivityKind.Note, TimestampUtc = t.AddSeconds(100 + i), Detail = detail });

            var events = log.Snapshot();
            Assert.True(events.Count < 243);
            Assert.Equal(ActivityKind.SessionStart, events[0].Kind);
            Assert.Equal(ActivityKind.WorkContextChanged, events[1].Kind);
            Assert.DoesNotContain(events, e => e.Kind == ActivityKind.IdleSpanEnd);
            var saved = Saved();
            Assert.Equal(true, saved["captureHistoryTrimmed"]);
            var idle = (Dictionary<string, object>)((List<object>)saved["compactedIdleSpans"]).Single();
            Assert.Equal(JsonMini.Serialize(t.AddSeconds(1)), "\"" + idle["startUtc"] + "\"");
            Assert.True(File.ReadAllText(SessionPath).Length < 900_000);
        }
    }
}
