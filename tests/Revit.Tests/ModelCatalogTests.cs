using System;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using ZenvoFen.Companion.Revit;

namespace Revit.Tests
{
    public class ModelCatalogTests
    {
        internal static Transform Placement()
        {
            // Turned a quarter round the Z axis and moved 100 ft east, 20 ft north.
            var t = Transform.CreateTranslation(new XYZ(100, 20, 0));
            t.BasisX = new XYZ(0, 1, 0); t.BasisY = new XYZ(-1, 0, 0);
            return t;
        }

        [Fact]
        public void CaptureListsASavedModelAndItsLoadedLinks()
        {
            var revit = new Application { VersionNumber = "2025" };
            var ui = new UIApplication(revit);
            Document tower = ui.OpenAndActivateDocument("/models/Tower.rvt").Document;
            tower.ProjectInformation.Number = "P-12";
            Document mep = revit.OpenDocumentFile("/models/MEP.rvt");
            var link = new RevitLinkInstance(mep, Placement()) { Id = new ElementId(500), Name = "MEP.rvt : 1" };
            tower.Add(link);
            tower.Add(new RevitLinkInstance(null, Placement()) { Id = new ElementId(501) });
            var flat = Transform.Identity; flat.BasisZ = XYZ.Zero;
            tower.Add(new RevitLinkInstance(revit.OpenDocumentFile("/models/Site.rvt"), flat) { Id = new ElementId(502) });

            var catalog = new ModelCatalog();
            var context = catalog.Capture(ui, "revit-1", "issue-1");
            Assert.Equal("Revit", context.Host);
            Assert.Equal(2025, context.HostYear);
            Assert.Equal("issue-1", context.ActiveIssueId);
            Assert.True(context.HasOpenDocument);
            Assert.Equal("Project", context.DocumentKind);
            Assert.StartsWith("file:", context.DocumentKey);
            Assert.Equal(2, context.Models.Count);

            var owner = context.Models[0];
            Assert.Equal(context.DocumentKey, owner.Key);
            Assert.Equal("P-12", owner.ProjectNumber);
            Assert.False(owner.IsLinked);

            var linked = context.Models[1];
            Assert.True(linked.IsLinked);
            Assert.Equal(link.UniqueId, linked.LinkInstanceUniqueId);
            Assert.Equal(BoundaryPolicy.LinkedKey(owner.Key, link.UniqueId, ModelCatalog.ReadIdentity(mep)), linked.Key);
            Assert.StartsWith(context.Revision + ":", linked.Revision);
            Assert.Equal(5, linked.Revision.Split(':').Length);
            Assert.Equal("MEP - MEP.rvt : 1", linked.Name);
            var target = catalog.Targets[1];
            Assert.Same(mep, target.Document);
            Assert.Equal(new[] { 100d, 21, 0 }, new[] { target.Transform.OfPoint(new XYZ(1, 0, 0)) }.SelectMany(p => new[] { p.X, p.Y, p.Z }));
            Assert.True(catalog.IsActive(ui, true));

            // The key names the model; the revision names this session of it.
            var again = new ModelCatalog().Capture(ui, "revit-1", null);
            Assert.Equal(context.Models.Select(m => m.Key), again.Models.Select(m => m.Key));
            Assert.NotEqual(context.Revision, again.Revision);
        }

        [Fact]
        public void LocalCopiesOfOneCentralModelShareItsKey()
        {
            var revit = new Application();
            var ui = new UIApplication(revit);
            var central = Guid.NewGuid();
            Document ana = revit.OpenDocumentFile("/local/Tower_ana.rvt");
            Document ben = revit.OpenDocumentFile("/local/Tower_ben.rvt");
            Document byPath = revit.OpenDocumentFile("/local/Tower_cy.rvt");
            foreach (var d in new[] { ana, ben }) { d.IsWorkshared = true; d.WorksharingCentralGUID = central; }
            byPath.IsWorkshared = true; byPath.WorksharingCentralModelPath = new ModelPath(@"\\server\Tower.rvt");

            ui.ActiveUIDocument = new UIDocument(ana);
            string key = new ModelCatalog().Capture(ui, "revit-1", null).DocumentKey;
            Assert.StartsWith("central:", key);
            Assert.Equal(key, ModelCatalog.ReadIdentity(ben));
            Assert.StartsWith("central:", ModelCatalog.ReadIdentity(byPath));
            Assert.NotEqual(key, ModelCatalog.ReadIdentity(byPath));

            Document cloud = revit.NewProjectDocument(null);
            cloud.IsModelInCloud = true; cloud.CloudModelPath = new ModelPath(Guid.NewGuid(), Guid.NewGuid());
            Assert.StartsWith("cloud:", ModelCatalog.ReadIdentity(cloud));
        }

        [Fact]
        public void AnUnsavedModelOrAFamilyHasNoKeyToMatch()
        {
            var revit = new Application();
            var ui = new UIApplication(revit);
            ui.ActiveUIDocument = new UIDocument(revit.NewProjectDocument(null));
            var context = new ModelCatalog().Capture(ui, "revit-1", null);
            Assert.True(context.HasOpenDocument);
            Assert.Equal("Unsaved", context.DocumentKind);
            Assert.Null(context.DocumentKey);
            Assert.Empty(context.Models);

            Document family = revit.OpenDocumentFile("/families/Door.rfa");
            family.IsFamilyDocument = true;
            ui.ActiveUIDocument = new UIDocument(family);
            context = new ModelCatalog().Capture(ui, "revit-1", null);
            Assert.Equal("Family", context.DocumentKind);
            Assert.Null(context.DocumentKey);

            ui.ActiveUIDocument = null;
            context = new ModelCatalog().Capture(ui, "revit-1", null);
            Assert.False(context.HasOpenDocument);
        }
    }
}
