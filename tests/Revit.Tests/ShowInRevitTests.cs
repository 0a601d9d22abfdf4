using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using ZenvoFen.Companion.Revit;
using ZenvoFen.Companion.Shared;

namespace Revit.Tests
{
    public class ShowInRevitTests
    {
        static Element Box(Document document, long id, double x)
        {
            var element = new Element { Id = new ElementId(id), BoundingBox = new BoundingBoxXYZ { Min = new XYZ(x, 0, 0), Max = new XYZ(x + 2, 1, 3) } };
            document.Add(element);
            return element;
        }

        static FocusRequest Focus(string modelKey, params Element[] elements)
        {
            var focus = new FocusRequest { Id = "f1", IssueId = "i1", TargetHost = "Revit", TargetModelKey = modelKey };
            focus.Elements.AddRange(elements.Select(e => new ElementReference { RevitUniqueId = e.UniqueId }));
            focus.Elements.Add(new ElementReference { RevitUniqueId = "not-in-this-model" });
            return focus;
        }

        [Fact]
        public void ShowSelectsAndZoomsToTheElementsInTheModelOrItsLink()
        {
            var revit = new Application();
            var ui = new UIApplication(revit);
            UIDocument shown = ui.OpenAndActivateDocument("/models/Tower.rvt");
            Document tower = shown.Document, mep = revit.OpenDocumentFile("/models/MEP.rvt");
            var link = new RevitLinkInstance(mep, ModelCatalogTests.Placement()) { Id = new ElementId(500) };
            tower.Add(link);
            Element wall = Box(tower, 600, 10), duct = Box(mep, 700, 0), pipe = Box(mep, 701, 5);
            var catalog = new ModelCatalog();
            var context = catalog.Capture(ui, "revit-1", null);

            var receipt = ShowInRevit.Run(ui, catalog, Focus(context.Models[0].Key, wall), "revit-1");
            Assert.Equal("Succeeded", receipt.Status);
            Assert.Equal("complete", receipt.Operation);
            Assert.Equal("Revit shows 1 element in Tower.", receipt.ResultMessage);
            Assert.Equal(new[] { wall.Id }, shown.Selection.GetElementIds());
            var view = shown.GetOpenUIViews().Single();
            Assert.Equal(new[] { 10d, 0, 0, 12, 1, 3 }, new[] { view.ZoomedMin, view.ZoomedMax }.SelectMany(p => new[] { p.X, p.Y, p.Z }));

            receipt = ShowInRevit.Run(ui, catalog, Focus(context.Models[1].Key, duct, pipe), "revit-1");
            Assert.Equal("Succeeded", receipt.Status);
            var references = shown.Selection.GetReferences();
            Assert.Equal(new[] { link.Id, link.Id }, references.Select(r => r.ElementId));
            Assert.Equal(new[] { duct.Id, pipe.Id }, references.Select(r => r.LinkedElementId));
            // In the link, x runs 0..7 and y 0..1; placed a quarter turn round and moved to (100, 20).
            Assert.Equal(new[] { 99d, 20, 0, 100, 27, 3 }, new[] { view.ZoomedMin, view.ZoomedMax }.SelectMany(p => new[] { p.X, p.Y, p.Z }));
        }

        [Fact]
        public void ShowFailsForAModelNotOpenHereOrElementsNotInIt()
        {
            var revit = new Application();
            var ui = new UIApplication(revit);
            Document tower = ui.OpenAndActivateDocument("/models/Tower.rvt").Document;
            Element wall = Box(tower, 600, 10);
            var catalog = new ModelCatalog();
            string key = catalog.Capture(ui, "revit-1", null).DocumentKey;

            var receipt = ShowInRevit.Run(ui, catalog, Focus("file:elsewhere", wall), "revit-1");
            Assert.Equal("Failed", receipt.Status);
            Assert.Equal("The matched Revit model is not open in this Revit window.", receipt.ResultMessage);

            receipt = ShowInRevit.Run(ui, catalog, Focus(key), "revit-1");
            Assert.Equal("Failed", receipt.Status);
            Assert.Equal("None of this clash's elements are in Tower.", receipt.ResultMessage);

            // Another model became active since the last heartbeat: the catalogue is read again first.
            ui.OpenAndActivateDocument("/models/Annex.rvt");
            receipt = ShowInRevit.Run(ui, catalog, Focus(key, wall), "revit-1");
            Assert.Equal("The matched Revit model is not open in this Revit window.", receipt.ResultMessage);
        }

        [Fact]
        public void ElementNumbersFindElementsOnlyWhenTheMatchAllowsThemAndTheModelIsUnchanged()
        {
            var ui = new UIApplication(new Application());
            Document tower = ui.OpenAndActivateDocument("/models/Tower.rvt").Document;
            Element wall = Box(tower, 600, 10);
            var catalog = new ModelCatalog();
            var model = catalog.Capture(ui, "revit-1", null).Models[0];
            var focus = new FocusRequest { Id = "f2", IssueId = "i2", TargetHost = "Revit", TargetModelKey = model.Key, TargetRevision = model.Revision };
            focus.Elements.Add(new ElementReference { RevitElementId = "600" });

            Assert.Equal("None of this clash's elements are in Tower.", ShowInRevit.Run(ui, catalog, focus, "revit-1").ResultMessage);
            focus.AllowNumericIds = true;
            Assert.Equal("Revit shows 1 element in Tower.", ShowInRevit.Run(ui, catalog, focus, "revit-1").ResultMessage);

            catalog.Changed(tower);
            var receipt = ShowInRevit.Run(ui, catalog, focus, "revit-1");
            Assert.Equal("Failed", receipt.Status);
            Assert.StartsWith("Tower changed since its element numbers were confirmed.", receipt.ResultMessage);
        }
    }
}
