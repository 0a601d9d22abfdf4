using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Momentum.Commands;
using Momentum.Core;
using MomentumBackend.Tests;
using Xunit;

namespace MomentumAddin.Tests
{
    public class FamilyLoaderTests : BackendTest
    {
        string FileUrl(string fileId)
            => FirebaseSync.FromBroker(BrokerFor("acme-seat-key-1")).GetProjectFileUrlAsync("p-tower", fileId).GetAwaiter().GetResult();

        [Fact]
        public void LibraryFamilyLoadsWithEveryTypeOfItsCatalog()
        {
            var model = new SheetModel();

            var answer = OpenSheetsCommand.HandleBridgeMessage(model.Ui, "family/load", new Dictionary<string, string>
                { ["name"] = "Inline Pump", ["url"] = FileUrl("fam-pump"), ["sidecarUrl"] = FileUrl("fam-pump-types") });

            Assert.Equal("3", answer["symbols"]);
            Assert.False(answer.ContainsKey("warning"));
            var family = new FilteredElementCollector(model.Doc).OfClass(typeof(Family)).Cast<Family>().Single();
            Assert.Equal("Inline Pump", family.Name);
            Assert.Equal(new[] { "Pump-100", "Pump-50", "Pump-75" },
                family.GetFamilySymbolIds().Select(id => model.Doc.GetElement(id).Name).OrderBy(n => n));
            Assert.False(model.Doc.IsModifiable);
        }

        [Fact]
        public void MissingCatalogOrFamilyIsReportedAndAReloadKeepsTheTypes()
        {
            var model = new SheetModel();
            string url = FileUrl("fam-pump");

            Assert.True(FamilyLoader.Load(model.Doc, "Inline Pump", url, Server.BaseAddress + "files/none.txt", out int symbols, out string warning, out string error));
            Assert.Equal(1, symbols);
            Assert.StartsWith("The type catalog couldn't be downloaded", warning);

            Assert.True(FamilyLoader.Load(model.Doc, "Inline Pump", url, FileUrl("fam-pump-types"), out symbols, out warning, out error));
            Assert.Equal(1, symbols);
            Assert.Equal("Inline Pump was already in this model; its types are unchanged.", warning);

            Assert.False(FamilyLoader.Load(model.Doc, "Valve", Server.BaseAddress + "files/none.rfa", null, out symbols, out warning, out error));
            Assert.StartsWith("Couldn't download Valve", error);
            Assert.Single(new FilteredElementCollector(model.Doc).OfClass(typeof(Family)));
        }
    }
}
