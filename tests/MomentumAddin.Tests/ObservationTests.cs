using System;
using System.IO;
using System.Linq;
using Momentum.Core;
using Momentum.Tests;
using Xunit;

namespace MomentumAddin.Tests
{
    public class ObservationTests : TestFiles
    {
        [Fact]
        public void CompanionEvidenceEndsAtTheBetaCheckAndYieldsNone()
        {
            using (var observer = new CompanionWorkObserver(() => true, () => 7))
            {
                observer.SetDocument("doc-1");
                observer.Ask();

                Assert.Null(observer.Current);
            }
            string log = File.ReadAllText(Directory.GetFiles(Path.Combine(Dir, "logs"), "momentum-*.log").Single());
            Assert.Contains("Companion work evidence is unavailable: Beta pilot expired or system date incorrect.", log);
        }

        [Fact]
        public void ModelCarriesItsProjectLinkUntilUnlinked()
        {
            var doc = new SheetModel().Doc;

            Assert.Null(ProjectLinkStore.TryRead(doc));
            Assert.True(ProjectLinkStore.Write(doc, "p-tower", "Harbour Tower", "jane@ws1", out string error), error);
            var link = ProjectLinkStore.TryRead(doc);
            Assert.Equal(new[] { "p-tower", "Harbour Tower", "jane@ws1" }, new[] { link.ProjectId, link.ProjectName, link.LinkedBy });
            Assert.False(doc.IsModifiable);

            Assert.True(ProjectLinkStore.Write(doc, null, null, "jane@ws1", out error), error);
            Assert.Null(ProjectLinkStore.TryRead(doc));
            Assert.False(ProjectLinkStore.Write(null, "p-tower", "Harbour Tower", "jane@ws1", out error));
            Assert.Equal("Open a project model first.", error);
        }
    }
}
