using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Momentum.Auth;
using Momentum.Core;
using Xunit;

namespace MomentumBackend.Tests
{
    // The device key (RSACng) is not available here, so the link's signed requests and grant are followed
    // through the code; these tests cover what runs without it.
    public class ConnectionTests : BackendTest
    {
        [Fact]
        public void PairCodeAndLinkTextAreChecked()
        {
            string linkId = CaptureProtocol.Hash("a link");
            Assert.Matches(@"^\d{4}-\d{4}$", DeviceLinkProtocol.PairCode(linkId));
            Assert.Throws<InvalidDataException>(() => DeviceLinkProtocol.PairCode("not-a-link-id"));

            // A link request goes to deviceLinkAddress (unset: the first commit's address); here, the stand-in's.
            var send = typeof(BrowserConnectionService).GetMethod("SendAsync", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal("https://device-links.example/api/device-links/", TrackerSettings.Load().DeviceLinkAddress);
            new TrackerSettings { BackendAddress = Server.BaseAddress, DeviceLinkAddress = Server.BaseAddress + "api/device-links/" }.Save();
            var answer = ((Task<Dictionary<string, object>>)send.Invoke(null, new object[] { "poll",
                new Dictionary<string, object> { ["linkId"] = linkId }, CancellationToken.None })).GetAwaiter().GetResult();
            Assert.Equal(DeviceLinkProtocol.PairCode(linkId), answer["pairCode"]);
            Assert.Equal("awaiting-browser", answer["status"]);

            Assert.Equal(new DateTime(2026, 12, 10, 13, 5, 0, DateTimeKind.Utc), DeviceLinkProtocol.Time("2026-12-10T13:05:00Z"));
            Assert.Throws<InvalidDataException>(() => DeviceLinkProtocol.Time("2026-12-10 13:05"));
            var flow = new Dictionary<string, object> { ["start"] = new Dictionary<string, object> { ["requestId"] = "r" }, ["state"] = "waiting" };
            Assert.Equal("r", DeviceLinkProtocol.Map(flow, "start")["requestId"]);
            Assert.Throws<InvalidDataException>(() => DeviceLinkProtocol.Map(flow, "state"));
        }

        [Fact]
        public void ProtectedFilesKeepTheCredentialUnreadableOnDisk()
        {
            string path = Path.Combine(Dir, "connections", "flow.dat");
            ManagedConnectionStore.WriteProtected(path, new Dictionary<string, object> { ["credential"] = "cred-secret", ["schemaVersion"] = 1 });

            Assert.StartsWith("DPAPI1:", File.ReadAllText(path));
            Assert.DoesNotContain("cred-secret", File.ReadAllText(path));
            Assert.Equal("cred-secret", ManagedConnectionStore.ReadProtected(path)["credential"]);
            File.WriteAllText(path, "{\"credential\":\"cred-secret\"}");
            Assert.Throws<InvalidDataException>(() => ManagedConnectionStore.ReadProtected(path));
        }

        [Fact]
        public void StartupUsesTheLegacyKeyFileWhenNoManagedConnectionIsActive()
        {
            var store = new ManagedConnectionStore();
            var legacy = BrokerFor("acme-seat-key-1");

            Assert.Same(legacy, store.SelectAtStartup(() => Tuple.Create(legacy, Path.Combine(Dir, "tenant-api-key.txt"))));
            Assert.Null(store.SelectAtStartup(() => null));
            Assert.Null(store.PendingFor(legacy));
        }

        [Fact]
        public void StagedConnectionWaitsUntilThePreviousConnectionsUploadsAreDone()
        {
            var current = BrokerFor("acme-seat-key-1");
            var store = new ManagedConnectionStore();
            string stagedScope = TenantTokenBroker.FromManagedCredential("cred-approved").QueueScope;
            ManagedConnectionStore.WriteProtected(Path.Combine(store.RootPath, "staged.dat"), new Dictionary<string, object>
                { ["schemaVersion"] = 1, ["credential"] = "cred-approved", ["scope"] = stagedScope, ["tenantId"] = "acme", ["seatId"] = "seat-2" });
            Assert.Equal(stagedScope, store.PendingFor(current).QueueScope);

            // The old session closes before its upload is confirmed (no monitoring acknowledgement yet).
            Close(FirebaseSync.FromBroker(current), expectUploaded: false);
            Assert.Same(current, store.ActivateAfterSessionClosed(current));
            Assert.StartsWith("The previous connection has saved uploads waiting.", store.Problem);

            MonitoringAck.Acknowledge(MonitoringTier.Full);
            var retry = FirebaseSync.FromBroker(current);
            Assert.True(retry.FinishSessionSync(Wait));
            Assert.True(retry.WaitForSessionSyncStop(Wait));
            retry.FinishCaptureSync(TimeSpan.Zero);
            Assert.True(retry.WaitForCaptureSyncStop(Wait));

            var active = store.ActivateAfterSessionClosed(current);
            Assert.Equal(stagedScope, active.QueueScope);
            Assert.Equal("", store.Problem);
            Assert.Null(store.PendingFor(active));
            Assert.Equal(stagedScope, new ManagedConnectionStore().SelectAtStartup(() => Tuple.Create(current, "legacy")).QueueScope);
        }

        // What TrackerApplication.SyncConnectionAsync does with the previous connection before it switches.
        void Close(FirebaseSync firebase, bool expectUploaded)
        {
            var log = new ActivityLog(Path.Combine(Dir, "sessions", Guid.NewGuid().ToString("N") + ".json"), null, firebase,
                CapturedTrackingPolicy.Start(null, true, 10, DateTime.UtcNow));
            log.Append(ActivityEvent.Now(ActivityKind.SessionEnd, null, "Connection sync boundary"));
            Assert.True(log.TryCloseLocalRecording());
            Assert.Equal(expectUploaded, firebase.FinishSessionSync(TimeSpan.FromSeconds(2)));
            firebase.FinishCaptureSync(TimeSpan.Zero);
            Assert.True(firebase.WaitForSessionSyncStop(Wait));
            Assert.True(firebase.WaitForCaptureSyncStop(Wait));
        }
    }
}
