using System.Collections.Generic;
using Momentum;
using Momentum.Commands;
using Momentum.Core;
using MomentumBackend.Tests;
using Xunit;

namespace MomentumAddin.Tests
{
    public class WorkspaceTokenTests : BackendTest
    {
        [Fact]
        public void PaneTokenNamesTheBackendItIsFor()
        {
            var app = new TrackerApplication();
            typeof(TrackerApplication).GetProperty("Firebase").SetValue(app, FirebaseSync.FromBroker(BrokerFor("acme-seat-key-1")));
            typeof(TrackerApplication).GetProperty("Current").SetValue(null, app);
            try
            {
                var answer = OpenSheetsCommand.HandleBridgeMessage(new SheetModel().Ui, "auth/token", new Dictionary<string, string>());

                Assert.Equal(240, answer["expiresIn"]);
                Assert.Equal(Server.BaseAddress, answer["backend"]);
                Assert.Matches("^[0-9a-f]{32}$", (string)answer["token"]);
            }
            finally { typeof(TrackerApplication).GetProperty("Current").SetValue(null, null); }
        }
    }
}
