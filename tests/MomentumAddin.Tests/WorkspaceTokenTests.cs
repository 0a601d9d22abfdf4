using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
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
        public void PaneTokenReadsTheProjectFilesAndTheLibraryAtTheBackendItNames()
        {
            var app = new TrackerApplication();
            typeof(TrackerApplication).GetProperty("Firebase").SetValue(app, FirebaseSync.FromBroker(BrokerFor("acme-seat-key-1")));
            typeof(TrackerApplication).GetProperty("Current").SetValue(null, app);
            try
            {
                var answer = OpenSheetsCommand.HandleBridgeMessage(new SheetModel().Ui, "auth/token", new Dictionary<string, string>());

                Assert.Equal(240, answer["expiresIn"]);
                Assert.Equal(Server.BaseAddress, answer["backend"]);
                using (var http = new HttpClient())
                    foreach (string path in new[] { "api/projects/p-tower/files", "api/library" })
                    {
                        var request = new HttpRequestMessage(HttpMethod.Get, answer["backend"] + path);
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", (string)answer["token"]);
                        Assert.True(http.SendAsync(request).GetAwaiter().GetResult().IsSuccessStatusCode, path);
                    }
            }
            finally { typeof(TrackerApplication).GetProperty("Current").SetValue(null, null); }
        }
    }
}
