using System;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using ZenvoFen.Companion.Revit;

namespace Revit.Tests
{
    public class CoordinationApplicationTests
    {
        static Result Click(UIApplication ui, PushButton button, out string message)
        {
            message = "";
            var command = (IExternalCommand)typeof(CoordinationApplication).Assembly.CreateInstance(button.ClassName);
            return command.Execute(new ExternalCommandData(ui), ref message, new ElementSet());
        }

        [Fact]
        public void OpenCompanionEndsInTheBetaDateCheckToday()
        {
            var ui = new UIApplication(new Application());
            var controlled = new UIControlledApplication(ui);
            var application = new CoordinationApplication();
            Assert.Equal(Result.Succeeded, application.OnStartup(controlled));
            var button = controlled.GetRibbonPanels().SelectMany(p => p.GetItems()).OfType<PushButton>().Single(b => b.ItemText == "Open Companion");
            Assert.Equal(typeof(OpenCoordinationAvailability).FullName, button.AvailabilityClassName);
            ui.OpenAndActivateDocument("Tower.rvt");
            ui.RaiseIdling();

            Assert.Equal(Result.Failed, Click(ui, button, out string message));
            Assert.Equal("Beta pilot expired or system date incorrect.", message);
            Assert.Equal(0, application.Outbox.Count);

            application.OnShutdown(controlled);
            Assert.Equal(Result.Failed, Click(ui, button, out message));
            Assert.Equal("Momentum Companion is not ready in this Revit session. Restart Revit and try again.", message);
        }

        [Fact]
        public void ADocumentChangeGivesANewRevisionAndClosingForgetsTheDocument()
        {
            var revit = new Application();
            var ui = new UIApplication(revit);
            var controlled = new UIControlledApplication(ui);
            var application = new CoordinationApplication();
            application.OnStartup(controlled);
            try
            {
                Document tower = ui.OpenAndActivateDocument("/models/Tower.rvt").Document;
                string first = application.Catalog.Capture(ui, application.ClientId, null).Revision;
                Assert.Equal(first, application.Catalog.Capture(ui, application.ClientId, null).Revision);
                Assert.EndsWith(":0", first);

                revit.RaiseDocumentChanged(tower);
                string second = application.Catalog.Capture(ui, application.ClientId, null).Revision;
                Assert.Equal(first.Split(':')[0] + ":1", second);

                tower.Close();
                Assert.Null(application.Catalog.Owner);
                Assert.Empty(application.Catalog.Targets);
                Assert.False(application.Catalog.IsActive(ui, true));
            }
            finally { application.OnShutdown(controlled); }
        }
    }
}
