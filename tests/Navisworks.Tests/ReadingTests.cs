using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Xunit;
using ZenvoFen.Companion;
using ZenvoFen.Companion.Navisworks;
using ZenvoFen.Companion.Shared;
using Host = Autodesk.Navisworks.Api.Application;

namespace Navisworks.Tests
{
    public class ReadingTests
    {
        const string UniqueA = "2f1b6a0e-4c8d-4f6a-9b1e-0c2d3e4f5a6b-000003e9";

        // Runs work on this thread as the Navisworks command thread, pumping its messages until done.
        static T OnHostThread<T>(Func<Task<T>> work)
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            HostThread.Initialize();
            try
            {
                Task<T> task = work();
                while (!task.IsCompleted) { System.Windows.Forms.Application.DoEvents(); Thread.Sleep(1); }
                return task.GetAwaiter().GetResult();
            }
            finally
            {
                LiveDocumentState.Watch(null);
                HostThread.Dispose();
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        // The source stamp FingerprintAsync takes of the open document, after its Beta date check.
        static SourceStamp Stamp(Document document)
        {
            return new SourceStamp
            {
                Document = document, Path = document.FileName, SavedVersion = document.DocumentInfo.Value.FileVersionGuid.ToString("D"),
                Generation = LiveDocumentState.Capture(document), GeometryRevision = LiveDocumentState.GeometryRevision,
                SourceGuid = document.DocumentInfo.Value.SourceGuid.ToString("D"), Units = document.Units.ToString()
            };
        }

        // The batches the automatic reading sends for the open document (AutoImport's reading, after
        // the Beta date check that ends it today), and the header it begins with.
        static List<CoordinationPackage> ReadBatches(Document document, out CoordinationPackage sentHeader)
        {
            Host.Open(document);
            CoordinationPackage begun = null;
            List<CoordinationPackage> read = OnHostThread(async () =>
            {
                SourceStamp source = Stamp(document);
                CoordinationPackage header = begun = NativeDocumentReader.BatchHeader(source, ImportPolicy.DefaultProject(source.Path), ImportPolicy.DefaultSupplier("Coordination Ltd", null));
                var batches = new List<CoordinationPackage>();
                await NativeDocumentReader.ReadBatchesAsync(source, header, (batch, index) => { batches.Add(batch); return Task.CompletedTask; }, CancellationToken.None, null);
                return batches;
            });
            sentHeader = begun;
            return read;
        }

        static Document NewDocument(out ModelItem level)
        {
            var document = new Document(Path.Combine(Path.GetTempPath(), "Coordination-" + Guid.NewGuid().ToString("N") + ".nwd"));
            var root = new ModelItem("Architecture.rvt") { InstanceGuid = Guid.NewGuid() };
            document.Models.Add(new Model(root) { FileName = "Architecture.rvt" });
            level = root.Add(new ModelItem("Level 1") { InstanceGuid = Guid.NewGuid() });
            return document;
        }

        // An element with the given properties (category, property, value) and the solid a clash names.
        static ModelItem Solid(ModelItem level, string name, params string[][] properties)
        {
            var element = level.Add(new ModelItem(name) { InstanceGuid = Guid.NewGuid() });
            foreach (string[] p in properties)
            {
                var category = new PropertyCategory(p[0], p[0]);
                bool revitId = p[0] == PropertyCategoryNames.RevitElementId;
                category.Properties.Add(new DataProperty(revitId ? DataPropertyNames.RevitElementIdValue : p[1], p[1],
                    revitId ? VariantData.FromInt32(int.Parse(p[2])) : VariantData.FromDisplayString(p[2])));
                element.PropertyCategories.Add(category);
            }
            return element.Add(new ModelItem("Solid") { InstanceGuid = Guid.NewGuid() });
        }

        static ClashTest AddTest(Document document, params ClashResult[] results)
        {
            var test = new ClashTest("Walls vs Beams");
            test.Children.AddRange(results);
            document.GetClash().TestsData.Tests.Add(test);
            return test;
        }

        [Fact]
        public void ReadingTakesTheRevitIdentityFromTheNearestOwnerAndGuessesNothing()
        {
            ModelItem level;
            Document document = NewDocument(out level);
            ModelItem clear = Solid(level, "Wall", new[] { PropertyCategoryNames.RevitElementId, "Value", "1001" }, new[] { "Element", "UniqueId", UniqueA });
            ModelItem ambiguous = Solid(level, "Beam", new[] { "Element", "UniqueId", UniqueA }, new[] { "Item", "UniqueId", UniqueA.Replace("3e9", "3ea") });
            ModelItem missing = Solid(level, "Duct");
            AddTest(document, new ClashResult("Clash1", clear, missing), new ClashResult("Clash2", ambiguous, missing));

            CoordinationPackage batch = ReadBatches(document, out _).Single();
            ElementReference wall = batch.Issues[0].Participants[0], duct = batch.Issues[0].Participants[1], beam = batch.Issues[1].Participants[0];
            Assert.Equal(new[] { "Matched", "1001", UniqueA, "1" }, new[] { wall.IdentityStatus, wall.RevitElementId, wall.RevitUniqueId, wall.IdentityOwnerDepth.ToString() });
            Assert.Equal("Ambiguous", beam.IdentityStatus);
            Assert.Null(beam.RevitUniqueId);
            Assert.Equal("Missing", duct.IdentityStatus);
            Assert.Null(duct.RevitElementId);
            Assert.Contains("Some elements carry conflicting Revit identities in the NWD. They stay unmatched; nothing is guessed.", batch.Warnings);
        }

        [Fact]
        public void LargeReadingArrivesInBatchesTheCompanionAppends()
        {
            ModelItem level;
            Document document = NewDocument(out level);
            ModelItem first = Solid(level, "Wall", new[] { PropertyCategoryNames.RevitElementId, "Value", "1001" }), second = Solid(level, "Beam");
            var results = new List<ClashResult>();
            for (int i = 0; i < 300; i++)
            {
                var clash = new ClashResult("Clash" + (i + 1), first, second);
                // Each "<" is six bytes of JSON, so these chunks outgrow what the reading estimates.
                clash.Comments.Add(new Comment(new string('<', 3000), CommentStatus.Active) { Author = "Coordinator", Id = i });
                results.Add(clash);
            }
            AddTest(document, results.ToArray());

            List<CoordinationPackage> batches = ReadBatches(document, out CoordinationPackage header);
            Assert.True(batches.Count > 2);
            var store = new LocalStore(Path.Combine(Path.GetTempPath(), "companion-" + Guid.NewGuid().ToString("N")));
            string transfer = store.BeginReading(header);
            for (int i = 0; i < batches.Count; i++)
                Assert.Equal(i + 1, store.AppendReading(transfer, i, batches[i]).NextBatchIndex);
            CoordinationPackage committed = store.CommitReading(transfer, batches.Count, 300);
            Assert.Equal(300, committed.IssueCount);
            Assert.Equal(committed.Id, committed.SourceHash);
        }

        [Fact]
        public void ChosenTestsAreReadAsOnePackageTheCompanionAccepts()
        {
            ModelItem level;
            Document document = NewDocument(out level);
            ModelItem first = Solid(level, "Wall", new[] { PropertyCategoryNames.RevitElementId, "Value", "1001" }), second = Solid(level, "Beam");
            ClashTest chosen = AddTest(document, new ClashResult("Clash1", first, second), new ClashResult("Clash2", second, first));
            AddTest(document, new ClashResult("Clash3", first, second));
            document.SavedViewpoints.Value.Add(new SavedViewpoint("Overview", new Viewpoint()));
            Host.Open(document);

            CoordinationPackage package = OnHostThread(() => NativeDocumentReader.ExtractAsync(new PreviewData { Source = Stamp(document) },
                new HashSet<string> { NativeDocumentReader.Key(chosen) }, "Tower", "Coordination Ltd", CancellationToken.None, null));
            Assert.Equal(new[] { "Clash1", "Clash2" }, package.Issues.Select(i => i.Title));
            Assert.Equal("Selected", package.ImportMode);
            ImportPolicy.ValidateImport(package);
            package.Issues[0].Title = "Renamed";
            Assert.Equal("The open model changed while its clashes were read. Momentum will read it again.",
                Assert.Throws<InvalidDataException>(() => ImportPolicy.ValidateImport(package)).Message);
        }

        [Fact]
        public void AutomaticReadingEndsInTheBetaMessageAndIsNotStartedAgainForTheSameState()
        {
            ModelItem level;
            Document document = NewDocument(out level);
            Host.Open(document);
            int changes = 0;
            Action counted = () => changes++;
            AutoImport.Changed += counted;
            try
            {
                OnHostThread(() =>
                {
                    AutoImport.Consider(new HostContext { DocumentPath = document.FileName });
                    Assert.Equal("Failed", AutoImport.State);
                    Assert.Equal("Beta pilot expired or system date incorrect.", AutoImport.Message);
                    int first = changes;
                    AutoImport.Consider(new HostContext { DocumentPath = document.FileName });
                    Assert.True(first > 0);
                    Assert.Equal(first, changes);
                    return Task.FromResult(0);
                });
            }
            finally { AutoImport.Changed -= counted; }
        }

        // AutoImport reaches this gate only after the Beta date check, so it is driven as AutoImport does.
        [Fact]
        public void RepeatedChangesOfOneDocumentPauseTheReadingUntilTryAgain()
        {
            var gate = new ReadInterruptionGate();
            gate.Observe("doc-a", true);
            Assert.False(gate.Interrupted("doc-a", "doc-a", true));
            Assert.False(gate.Interrupted("doc-a", null, false));
            Assert.False(gate.Interrupted("doc-a", "doc-a", true));
            Assert.True(gate.Interrupted("doc-a", "doc-a", true));
            gate.Observe("doc-a", true);
            Assert.True(gate.IsBlocked);
            gate.Retry("doc-a");
            Assert.False(gate.IsBlocked);
            gate.Interrupted("doc-a", "doc-a", true);
            gate.Interrupted("doc-a", "doc-a", true);
            Assert.False(gate.Interrupted("doc-a", "doc-b", true));
            Assert.Equal(0, gate.Count);
        }

        [Fact]
        public void HostActionsAreTakenOnlyWhenMeantForThisWindowAndRecent()
        {
            DateTime now = new DateTime(2026, 10, 1, 12, 0, 0, DateTimeKind.Utc);
            var action = new HostActionRequest { Id = "1", Action = "AutoImport", TargetClientId = "navis-1", CreatedUtc = now.AddSeconds(-5).ToString("o") };
            Assert.Equal("AutoImport", ImportPolicy.ValidateHostAction(action, "navis-1", now));
            Assert.Equal("This request was meant for another Navisworks window.",
                Assert.Throws<InvalidOperationException>(() => ImportPolicy.ValidateHostAction(action, "navis-2", now)).Message);
            Assert.Contains("out of date", Assert.Throws<InvalidOperationException>(() => ImportPolicy.ValidateHostAction(action, "navis-1", now.AddMinutes(10))).Message);
        }
    }
}
