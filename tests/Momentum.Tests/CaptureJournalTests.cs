using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Momentum.Core;
using Xunit;

namespace Momentum.Tests
{
    public class CaptureJournalTests : TestFiles
    {
        static readonly DateTime Start = new DateTime(2026, 12, 10, 8, 0, 0, DateTimeKind.Utc);
        const string SessionId = "user_PC1_2026-12-10-080000Z_0123456789abcdef0123456789abcdef";

        static readonly Dictionary<string, object> Binding = new Dictionary<string, object>
        {
            ["tenantId"] = "tenant1", ["seatId"] = "seat1", ["memberUid"] = "member1",
            ["deviceId"] = CaptureProtocol.Hash("device"), ["fingerprint"] = CaptureProtocol.Hash("key")
        };

        static string Sign(string text) => "signed:" + CaptureProtocol.Hash(text);

        CaptureJournal Create(Dictionary<string, object> binding = null) =>
            CaptureJournal.Create(Path.Combine(Dir, "journals"), SessionId, Start,
                CapturedTrackingPolicy.Start(null, false, 15, Start), binding ?? Binding,
                new Dictionary<string, object> { ["user"] = "user", ["machine"] = "PC1" }, Sign);

        static ActivityEvent Event(ActivityKind kind, int minutes) =>
            new ActivityEvent { Kind = kind, TimestampUtc = Start.AddMinutes(minutes), Document = "A.rvt" };

        static Dictionary<string, object> ReceiptFor(Dictionary<string, object> envelope) => new Dictionary<string, object>
        {
            ["schemaVersion"] = 1, ["tenantId"] = envelope["tenantId"], ["seatId"] = envelope["seatId"],
            ["deviceId"] = envelope["deviceId"], ["sessionId"] = envelope["sessionId"],
            ["chunkSequence"] = envelope["chunkSequence"], ["payloadSha256"] = envelope["payloadSha256"],
            ["receivedUtc"] = CaptureProtocol.Utc(DateTime.UtcNow)
        };

        [Fact]
        public void JournalSealsSignedChunksAndTakesOnlyTheirOwnReceipt()
        {
            using (var journal = Create())
            {
                journal.Append(Event(ActivityKind.SessionStart, 0), null, DateTime.MinValue);
                journal.Append(Event(ActivityKind.DocumentOpened, 1), "p1", DateTime.MinValue);
                journal.Append(Event(ActivityKind.DocumentSaved, 2), "p1", Start.AddMinutes(2));
                journal.Seal(true);

                var chunk = journal.NextChunk();
                Assert.Equal(1L, CaptureProtocol.Number(chunk, "chunkSequence", -1));
                Assert.Equal(Sign(CaptureProtocol.ChunkSigningText(chunk)), chunk["signature"]);
                var payload = (Dictionary<string, object>)JsonMini.Parse((string)chunk["payloadJson"]);
                Assert.Equal(3L, CaptureProtocol.Number(payload, "lastEventSequence", -1));
                Assert.Equal("p1", payload["linkedProjectId"]);
                Assert.Equal(new object[] { "SessionStart", "DocumentOpened", "DocumentSaved" },
                    ((List<object>)payload["events"]).Select(e => ((Dictionary<string, object>)e)["kind"]).ToArray());
                Assert.Equal(1, journal.PendingChunks);

                var forged = ReceiptFor(chunk);
                forged["payloadSha256"] = CaptureProtocol.Hash("other");
                Assert.False(journal.Acknowledge(forged));
                Assert.True(journal.Acknowledge(ReceiptFor(chunk)));
                Assert.Equal(0, journal.PendingChunks);
                Assert.Equal("saved", journal.Snapshot()["state"]);
            }
        }

        [Fact]
        public void UnverifiedJournalKeepsFramesButSealsNoChunks()
        {
            using (var journal = CaptureJournal.Create(Path.Combine(Dir, "journals"), SessionId, Start, null, null, null, null))
            {
                journal.Append(Event(ActivityKind.SessionStart, 0), null, DateTime.MinValue);
                journal.Seal(true);
                Assert.Null(journal.NextChunk());
                Assert.Equal("unverified-local", journal.Snapshot()["state"]);
                Assert.Equal(1L, CaptureProtocol.Number(journal.Snapshot(), "lastDurableEventSequence", -1));
            }
        }

        [Fact]
        public void RecoveryAfterATornWriteKeepsTheVerifiedPrefix()
        {
            string directory;
            using (var journal = Create())
            {
                journal.Append(Event(ActivityKind.SessionStart, 0), null, DateTime.MinValue);
                journal.Append(Event(ActivityKind.DocumentOpened, 1), null, DateTime.MinValue);
                directory = journal.DirectoryPath;
            }
            var segment = Path.Combine(directory, "events-00000001.journal");
            long intact = new FileInfo(segment).Length;
            using (var file = new FileStream(segment, FileMode.Append))
                file.Write(new byte[] { 200, 0, 0, 0, (byte)'{', (byte)'"' }, 0, 6);

            using (var recovered = CaptureJournal.RecoverWithSigner(directory, binding => Sign))
            {
                Assert.True(recovered.RecoveryRequired);
                Assert.Contains("verified prefix", recovered.Problem);
                var recovery = (Dictionary<string, object>)JsonMini.Parse(File.ReadAllText(Path.Combine(directory, "recovery.json")));
                Assert.Equal(2L, CaptureProtocol.Number(recovery, "finalSequence", -1));
                Assert.Equal((long)intact, CaptureProtocol.Number(recovery, "truncatedOffset", -1));
                var payload = (Dictionary<string, object>)JsonMini.Parse((string)recovered.NextChunk()["payloadJson"]);
                Assert.Equal(2L, CaptureProtocol.Number(payload, "lastEventSequence", -1));
                Assert.Throws<InvalidOperationException>(() => recovered.Append(Event(ActivityKind.Note, 3), null, DateTime.MinValue));
            }
        }
    }
}
