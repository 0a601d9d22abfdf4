using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Momentum.Commands;
using Xunit;

namespace MomentumAddin.Tests
{
    public class SheetBridgeTests
    {
        static Dictionary<string, object> Ask(SheetModel model, string action, Dictionary<string, string> args = null)
            => OpenSheetsCommand.HandleBridgeMessage(model.Ui, action, args ?? new Dictionary<string, string>());

        [Fact]
        public void PingAndWhoamiAnswerFromRevit()
        {
            var model = new SheetModel();

            var ping = Ask(model, "ping");
            Assert.Equal("2024", ping["revit"]);
            Assert.Equal("Harbour Tower MEP", ping["doc"]);
            Assert.Equal(Environment.UserName, Ask(model, "whoami")["name"]);
        }

        [Fact]
        public void RevealShowsTheMarkedElementByItsUniqueId()
        {
            var model = new SheetModel();

            var answer = Ask(model, "sheet/reveal", new Dictionary<string, string> { ["uniqueId"] = "5f1c2a9e-duct-0042", ["fileName"] = "M1.01 - Level 3.pdf" });

            Assert.Equal("element", answer["revealed"]);
            Assert.Equal("Rectangular Duct 24x12", answer["element"]);
            Assert.Equal(new[] { model.Duct.Id }, model.Ui.ActiveUIDocument.ShownElementIds);
        }

        [Fact]
        public void RevealWithoutAnElementOpensTheViewUnderThePointAndFramesIt()
        {
            var model = new SheetModel();

            var answer = Ask(model, "sheet/reveal", new Dictionary<string, string>
                { ["uniqueId"] = "gone", ["fileName"] = "m1.01 - Level 3 Mechanical Plan.pdf", ["nx"] = "0.55", ["ny"] = "0.4" });

            Assert.Equal("location", answer["revealed"]);
            Assert.Equal("Level 3 - Mechanical", answer["viewName"]);
            var uidoc = model.Ui.ActiveUIDocument;
            Assert.Equal(model.Plan.Id, uidoc.ActiveView.Id);
            var view = uidoc.GetOpenUIViews().Single(v => v.ViewId == model.Plan.Id);
            Assert.Equal(102.2, view.ZoomedMin.X, 6);
            Assert.Equal(64.6, view.ZoomedMax.Y, 6);
        }

        [Fact]
        public void RevealSaysWhyItCannotJump()
        {
            var model = new SheetModel();

            Assert.Equal("Sheet E2.01 isn't in the open model.", Assert.Throws<InvalidOperationException>(() =>
                Ask(model, "sheet/reveal", new Dictionary<string, string> { ["fileName"] = "E2.01 - Power.pdf", ["nx"] = "0.5", ["ny"] = "0.5" })).Message);
            Assert.StartsWith("That spot is on the sheet's border", Assert.Throws<InvalidOperationException>(() =>
                Ask(model, "sheet/reveal", new Dictionary<string, string> { ["fileName"] = "M1.01.pdf", ["nx"] = "0.05", ["ny"] = "0.5" })).Message);
            Assert.StartsWith("Couldn't tell which sheet", Assert.Throws<InvalidOperationException>(() =>
                Ask(model, "sheet/reveal", new Dictionary<string, string> { ["nx"] = "0.5" })).Message);
        }

        [Fact]
        public void SubmittalsPaneIsReadOnly()
        {
            var model = new SheetModel();

            Assert.Equal("2024", OpenSheetsCommand.HandleSubmittalsBridgeMessage(model.Ui, "ping", new Dictionary<string, string>())["revit"]);
            var refused = Assert.Throws<InvalidOperationException>(() => OpenSheetsCommand.HandleSubmittalsBridgeMessage(model.Ui, "family/load",
                new Dictionary<string, string> { ["name"] = "Inline Pump", ["url"] = "http://127.0.0.1:9/pump.rfa" }));
            Assert.Contains("read-only", refused.Message);
            Assert.Empty(new FilteredElementCollector(model.Doc).OfClass(typeof(Family)));
        }
    }
}
