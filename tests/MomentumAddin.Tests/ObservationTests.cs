using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Momentum;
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

            // Two linked models of two projects open: the session log follows the active one, back and forth.
            var ui = new UIApplication(new Application());
            var depot = ui.OpenAndActivateDocument("Bus Depot.rvt").Document;
            Assert.True(ProjectLinkStore.Write(doc, "p-tower", "Harbour Tower", "jane@ws1", out error), error);
            Assert.True(ProjectLinkStore.Write(depot, "p-depot", "Bus Depot", "jane@ws1", out error), error);
            var key = Path.Combine(Dir, "tenant-api-key.txt");
            File.WriteAllText(key, "acme-seat-key-1\n");
            var projects = new ProjectResolver(FirebaseSync.FromBroker(TenantTokenBroker.TryLoadFromFile(key)));
            projects.AcceptFreshProjects(new List<MomentumProject> { new MomentumProject { Id = "p-tower" }, new MomentumProject { Id = "p-depot" } });
            MonitoringAck.Acknowledge(MonitoringTier.Full);
            var log = new ActivityLog(Path.Combine(Dir, "session.json"));
            var app = new TrackerApplication();
            typeof(TrackerApplication).GetProperty("Projects").SetValue(app, projects);
            typeof(TrackerApplication).GetProperty("Log").SetValue(app, log);
            foreach (var (active, project) in new[] { (doc, "p-tower"), (depot, "p-depot"), (doc, "p-tower") })
            {
                ui.ActiveUIDocument = new UIDocument(active);
                app.ResolveActiveProjectLink(ui);
                Assert.Equal(project, log.LinkedProjectId);
            }
        }
    }
}
