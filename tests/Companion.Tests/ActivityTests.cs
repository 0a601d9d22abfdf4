using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using ZenvoFen.Companion;
using ZenvoFen.Companion.Shared;

namespace Companion.Tests
{
    public class ActivityTests
    {
        static ForegroundWorkEvidence Seen(string process, bool eligible, DateTime at, int processId = 42) => new ForegroundWorkEvidence
        {
            Eligible = eligible, ObservedUtc = at, Reason = eligible ? "A connected Navisworks model is in the foreground." : "Not confirmed.",
            Foreground = new WorkForegroundSnapshot { ProcessName = process, ProcessId = processId, Ready = true }
        };

        static string Document(int processId) => processId == 42 ? @"C:\Projects\Tower\Coordination.nwd" : null;

        [Fact]
        public void TheRecorderKeepsStretchesOfTheForegroundApplicationAndTodaysHours()
        {
            using (var recorder = new ActivityRecorder(Readings.Folder(), () => null, Document))
            {
                var start = DateTime.UtcNow.AddMinutes(-10);
                foreach (var second in new[] { 0, 1, 2, 3 }) recorder.Record(Seen("Roamer", true, start.AddSeconds(second)));
                recorder.Record(Seen("Revit", false, start.AddSeconds(4), 7));
                recorder.Record(Seen("Roamer", true, start.AddSeconds(20)));   // after a gap: a new stretch
                recorder.Record(Seen("Roamer", true, start.AddSeconds(50)));

                var today = recorder.Today().ToList();
                Assert.Equal(new[] { "Navisworks", "Revit", "Navisworks", "Navisworks" }, today.Select(s => s.Application));
                Assert.Equal(new[] { "Active", "Not confirmed", "Active", "Active" }, today.Select(s => s.State));
                Assert.Equal(@"C:\Projects\Tower\Coordination.nwd", today[0].Document);
                Assert.Null(today[1].Document);
                Assert.Equal(3.0 / 3600, recorder.TodayHours(), 6);
                Assert.Equal("A connected Navisworks model is in the foreground.", recorder.Detail);

                // PDF review events: only with the PDF switch on, unnamed, and no hours.
                foreach (var pdf in new[] { false, true })
                {
                    recorder.SetPdfEnabled(pdf);
                    start = start.AddSeconds(100);
                    foreach (var (process, second) in new[] { ("Revit", 0), ("Acrobat", 1), ("Acrobat", 2), ("Revit", 3) })
                        recorder.Record(Seen(process, false, start.AddSeconds(second), 7));
                }
                // Turning the switch off while a reviewer is in front ends no review and splits no stretch.
                recorder.Record(Seen("Acrobat", false, start.AddSeconds(4), 7));
                recorder.SetPdfEnabled(false);
                recorder.Record(Seen("Acrobat", false, start.AddSeconds(5), 7));
                Assert.Equal(start.AddSeconds(4).ToString("o"), recorder.Today().Last().StartedUtc);
                var events = recorder.Today().Where(s => s.State == "Event").ToList();
                Assert.Equal(new[] { "PdfReviewStarted", "PdfReviewEnded", "PdfReviewStarted" }, events.Select(s => s.EventKind));
                Assert.All(events, s => Assert.Equal("Acrobat", s.Application));
                Assert.All(events, s => Assert.Null(s.Document));
                Assert.Equal(3.0 / 3600, recorder.TodayHours(), 6);
            }
        }

        [Fact]
        public void TheRecorderIsOffUntilTurnedOnAndKeepsItsSwitches()
        {
            var folder = Readings.Folder();
            using (var recorder = new ActivityRecorder(folder, () => null))
            {
                Assert.False(recorder.Enabled);
                Assert.Equal("Off", recorder.State);
                recorder.SetEnabled(true);
                recorder.SetPdfEnabled(true);
                Assert.Equal("Recording", recorder.State);
            }
            using (var again = new ActivityRecorder(folder, () => null))
            {
                Assert.True(again.Enabled);
                Assert.True(again.PdfEnabled);
                Assert.Null(again.Error);
            }
            File.WriteAllText(Path.Combine(folder, "activity.json"), "not saved settings");
            using (var damaged = new ActivityRecorder(folder, () => null))
            {
                Assert.False(damaged.Enabled);
                Assert.StartsWith("The activity settings could not be read.", damaged.Error);
            }
        }

        [Fact]
        public void EvidenceFromAConnectedNavisworksWindowIsRecordedAsActive()
        {
            var broker = new Broker(new LocalStore(Readings.Folder()));
            var context = new HostContext
            {
                ClientId = "navis-1", Host = "Navisworks", ProcessId = 42, HasOpenDocument = true,
                DocumentPath = @"C:\Projects\Tower\Coordination.nwd", CapturedUtc = DateTime.UtcNow.ToString("o"),
                WorkDocumentGeneration = "1-" + new string('a', 32)
            };
            Assert.True(broker.Handle(new WireRequest { Operation = "heartbeat", ClientId = "navis-1", Context = context }, 0).Success);
            var foreground = new WorkForegroundSnapshot { Window = 5, ProcessId = 42, ProcessName = "Roamer", Generation = 1, Ready = true };
            using (var provider = new ForegroundWorkEvidenceProvider(() => foreground,
                () => broker.Hosts().Select(h => new NavisWorkHost { Context = h, ProcessIdentity = "roamer-42" }), () => DateTime.UtcNow,
                id => id == 42 ? "roamer-42" : null))
            using (var recorder = new ActivityRecorder(Readings.Folder(), provider.Read, Document))
            {
                provider.Read();   // the first reading also loads what it uses, which can outlast its time limit on a busy machine
                recorder.Record(provider.Read());
                var stretch = recorder.Today().Single();
                Assert.Equal("Active", stretch.State);
                Assert.Equal("Navisworks", stretch.Application);

                // The Revit add-in asks the Broker for the same evidence.
                Assert.False(broker.Handle(new WireRequest { Operation = "work-evidence" }, 0).Success);
                broker.WorkEvidence = provider.Read;
                var answer = JsonCodec.Read<Dictionary<string, string>>(broker.Handle(new WireRequest { Operation = "work-evidence" }, 0).Message);
                Assert.Equal("true", answer["isEligible"]);
                Assert.True(DateTime.Parse(answer["expiresUtc"], null, System.Globalization.DateTimeStyles.RoundtripKind) > DateTime.UtcNow);
            }
        }

        [Fact]
        public void WorkContextStatesReachTheSnapshot()
        {
            var folder = Readings.Folder();
            var seen = Seen("Roamer", true, DateTime.UtcNow);
            using (var work = new WorkContextController(folder, () => seen, Document))
            {
                int told = 0;
                work.Changed += () => told++;
                Assert.False(work.Enabled);
                Assert.False(work.Snapshot().Confirmed);

                work.SetEnabled(true);
                work.Observed(seen);
                var snapshot = work.Snapshot();
                Assert.True(snapshot.Confirmed);
                Assert.Equal("Navisworks", snapshot.Application);
                Assert.Equal("Coordination.nwd", snapshot.DocumentBasename);

                work.SetPaused(true);
                Assert.True(work.Paused);
                Assert.False(work.Snapshot().Confirmed);
                Assert.True(told >= 2);
            }
            using (var again = new WorkContextController(folder, () => seen, Document))
            {
                Assert.True(again.Enabled);
                Assert.True(again.Paused);
                again.SetEnabled(false);
                Assert.False(again.Paused);
            }
            // A timer reading whose document lookup fails, or that gets no evidence, is shown, not left to end the Companion.
            using (var failing = new WorkContextController(Readings.Folder(), () => seen, _ => throw new IOException("The host list is busy.")))
            using (var empty = new WorkContextController(Readings.Folder(), () => null, Document))
            {
                failing.SetEnabled(true);
                empty.SetEnabled(true);
                Assert.True(System.Threading.SpinWait.SpinUntil(() => failing.Snapshot().Message == "The host list is busy."
                    && empty.Snapshot().Message == "The foreground work application could not be confirmed.", 5000));
                Assert.False(failing.Snapshot().Confirmed);
            }
        }
    }
}
