using System;
using System.IO;
using System.Linq;
using Xunit;
using ZenvoFen.Companion;
using ZenvoFen.Companion.Shared;

namespace Companion.Tests
{
    public class LocalStoreTests
    {
        static WireRequest Update(CoordinationIssue issue, string status, string note, string assignee = null, string requestId = "r1")
            => new WireRequest { Operation = "update", RequestId = requestId, IssueId = issue.Id, ExpectedRevision = issue.Revision, Status = status, Note = note, Assignee = assignee };

        [Fact]
        public void AWholeReadingIsReadBackAfterTheStoreReopens()
        {
            var root = Readings.Folder();
            var reading = Readings.Reading(1, 14);
            Assert.Equal("14 clashes read from Coordination.nwd.", new LocalStore(root).Import(reading));

            var store = new LocalStore(root);
            Assert.Null(store.ReadError);
            var header = store.PackageHeaders().Single();
            Assert.Equal(reading.Id, header.Id);
            Assert.Equal(14, header.IssueCount);
            Assert.Equal("Clash7", store.Get(reading.Issues[6].Id).Title);
            Assert.Equal("The clashes from Coordination.nwd were already read. Your notes and statuses were kept.", store.Import(LocalStore.Clone(reading)));
        }

        [Fact]
        public void ABatchedReadingIsCommittedAndPagedByQueryStatusAndOffset()
        {
            var root = Readings.Folder();
            var store = new LocalStore(root);
            var transfer = store.BeginReading(Readings.Header());
            Assert.Equal(1, store.AppendReading(transfer, 0, Readings.Reading(1, 6)).NextBatchIndex);
            var batch = Readings.Reading(7, 12);
            var second = store.AppendReading(transfer, 1, LocalStore.Clone(batch));
            Assert.Equal(2, second.NextBatchIndex);
            Assert.Equal(12, second.Total);
            Assert.Equal(2, store.AppendReading(transfer, 1, batch).NextBatchIndex);   // a repeated batch is taken once
            var header = store.CommitReading(transfer, 2, 12);
            Assert.Equal(12, header.IssueCount);
            Assert.True(header.Complete);

            var page = store.ReadPage(new WireRequest { PackageId = header.Id, PageSize = 5 });
            Assert.Equal(12, page.Total);
            Assert.Equal(5, page.Issues.Count);
            Assert.True(page.HasMore);
            Assert.Equal(5, page.NextOffset);
            var last = store.ReadPage(new WireRequest { PackageId = header.Id, PageSize = 5, Offset = 10 });
            Assert.Equal(2, last.Issues.Count);
            Assert.Equal(-1, last.NextOffset);

            var ducts = store.ReadPage(new WireRequest { PackageId = header.Id, PageSize = 100, Query = "ducts vs" });
            Assert.Equal(4, ducts.Total);
            Assert.All(ducts.Issues, i => Assert.Equal("Ducts vs Beams", i.TestName));

            var chosen = ducts.Issues[0];
            store.Update(Update(chosen, "In progress", "Sleeve needed", "Ana"));
            var reopened = new LocalStore(root);
            var inProgress = reopened.ReadPage(new WireRequest { PackageId = header.Id, PageSize = 100, ReviewStatus = "In progress" });
            Assert.Equal(chosen.Id, inProgress.Issues.Single().Id);
            Assert.Equal("Sleeve needed", inProgress.Issues[0].Notes.Single().Text);
            Assert.Equal(1, inProgress.StatusCounts["In progress"]);
            Assert.Equal(11, inProgress.StatusCounts["Open"]);
            Assert.Throws<InvalidOperationException>(() => reopened.ReadPage(new WireRequest { PackageId = header.Id, ReviewRevision = page.ReviewRevision }));
        }

        [Fact]
        public void AnUpdateChecksTheRevisionAndIsAppliedOncePerRequest()
        {
            var store = new LocalStore(Readings.Folder());
            var reading = Readings.Reading(1, 3);
            store.Import(reading);
            var issue = store.Get(reading.Issues[0].Id);

            var saved = store.Update(Update(issue, "Ready for review", "Moved the duct", "Ana"));
            Assert.Equal(2, saved.Revision);
            Assert.Equal("Ana", saved.Assignee);
            Assert.Equal("Ready for review", saved.Notes.Single().Status);
            store.Update(Update(issue, "Ready for review", "Moved the duct", "Ana"));
            Assert.Single(store.Get(issue.Id).Notes);

            var again = Assert.Throws<InvalidOperationException>(() => store.Update(Update(issue, "Reopened", "", requestId: "r2")));
            Assert.Equal("This clash changed since you opened it. Read the latest notes, then save again.", again.Message);
            Assert.Throws<InvalidOperationException>(() => store.Update(Update(issue, "Open", "other words")));
            Assert.Equal("This change has no identity. Try again.",
                Assert.Throws<InvalidDataException>(() => store.Update(Update(saved, "Open", "", requestId: null))).Message);
            Assert.Throws<InvalidDataException>(() => store.Update(Update(saved, "Resolved", "", requestId: "r3")));
            Assert.Equal(2, store.Get(issue.Id).Revision);
        }

        [Fact]
        public void AModelIsBoundAndUnbound()
        {
            var root = Readings.Folder();
            var store = new LocalStore(root);
            var reading = Readings.Reading(1, 2);
            store.Import(reading);
            store.Bind(new ModelBinding { PackageId = reading.Id, SourceModelId = "model:mep", TargetClientId = "revit-1", TargetModelKey = "key-mep", TargetRevision = "r5" });

            var bound = new LocalStore(root).Bindings().Single();
            Assert.Equal("key-mep", bound.TargetModelKey);
            Assert.False(string.IsNullOrEmpty(bound.ConfirmedUtc));
            Assert.Throws<InvalidDataException>(() => store.Bind(new ModelBinding { PackageId = reading.Id, SourceModelId = "model:none", TargetModelKey = "k", TargetRevision = "r" }));
            Assert.True(store.Unbind(reading.Id, "model:mep"));
            Assert.False(store.Unbind(reading.Id, "model:mep"));
            Assert.Empty(new LocalStore(root).Bindings());
        }

        [Fact]
        public void TheReviewIsExportedWithAReadableReport()
        {
            var root = Readings.Folder();
            var store = new LocalStore(root);
            var reading = Readings.Reading(1, 3);
            store.Import(reading);
            store.Update(Update(store.Get(reading.Issues[1].Id), "In progress", "Ask the engineer"));

            var path = Path.Combine(root, "review.momentum-review.json");
            store.StreamExportPackage(reading.Id, path, new object());
            store.StreamReportPackage(reading.Id, path + ".txt", new object());
            var review = File.ReadAllText(path);
            Assert.StartsWith("{\"format\":\"Momentum coordination review\",\"schemaVersion\":2,\"header\":", review);
            var issues = (System.Collections.ArrayList)JsonCodec.Read<System.Collections.Generic.Dictionary<string, object>>(review)["issues"];
            Assert.Equal(3, issues.Count);
            var report = File.ReadAllText(path + ".txt");
            Assert.StartsWith("MOMENTUM COORDINATION REVIEW", report);
            Assert.Contains("[In progress] Ask the engineer", report);
        }

        [Fact]
        public void APackageWhoseIdentityDoesNotMatchIsRefused()
        {
            var store = new LocalStore(Readings.Folder());
            var renamed = Readings.Reading(1, 2);
            renamed.Id = new string('a', 64);
            Assert.Equal("The file could not be identified. Open the coordinator's NWD again.",
                Assert.Throws<InvalidDataException>(() => store.Import(renamed)).Message);
            var edited = Readings.Reading(1, 2);
            edited.Issues[0].Title = "Changed after reading";
            Assert.Equal("The open model changed while its clashes were read. Momentum will read it again.",
                Assert.Throws<InvalidDataException>(() => store.Import(edited)).Message);
            Assert.Empty(store.PackageHeaders());
        }

        [Fact]
        public void BatchesOverTheLimitsOrFromAnotherModelAreRefused()
        {
            var store = new LocalStore(Readings.Folder());
            var transfer = store.BeginReading(Readings.Header());
            Assert.Equal("This batch is too large. Momentum must send a smaller batch.",
                Assert.Throws<InvalidDataException>(() => store.AppendReading(transfer, 0, Readings.Reading(1, 251))).Message);
            var other = Readings.Reading(1, 2, @"C:\Projects\Other.nwd");
            Assert.Equal("The model changed between batches. The previous reading is unchanged.",
                Assert.Throws<InvalidDataException>(() => store.AppendReading(transfer, 0, other)).Message);
            store.AppendReading(transfer, 0, Readings.Reading(1, 2));
            Assert.Equal("A batch is missing. Retry the expected batch.",
                Assert.Throws<InvalidDataException>(() => store.AppendReading(transfer, 2, Readings.Reading(3, 4))).Message);
            Assert.Equal("Some batches are missing. The previous reading is unchanged.",
                Assert.Throws<InvalidDataException>(() => store.CommitReading(transfer, 2, 4)).Message);
            store.AbortReading(transfer);
            Assert.Equal("This reading is no longer pending. Read the model again.",
                Assert.Throws<InvalidOperationException>(() => store.CommitReading(transfer, 1, 2)).Message);
        }

        [Fact]
        public void ADamagedFileSetsReadErrorAndRefusesWrites()
        {
            var root = Readings.Folder();
            var reading = Readings.Reading(1, 2);
            new LocalStore(root).Import(reading);
            File.WriteAllText(Path.Combine(root, "packages", reading.Id + ".json"), "{\"Package\":");

            var store = new LocalStore(root);
            Assert.StartsWith("Saved clashes could not be read completely. Changes are turned off to protect them.", store.ReadError);
            Assert.Equal(store.ReadError, Assert.Throws<InvalidOperationException>(() => store.Import(Readings.Reading(3, 4))).Message);
            Assert.Throws<InvalidOperationException>(() => store.Bind(new ModelBinding()));
        }
    }
}
