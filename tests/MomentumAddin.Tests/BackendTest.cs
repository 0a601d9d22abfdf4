using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Momentum.Core;
using MomentumServer;
using Xunit;

// The add-in keeps its state in per-user folders, statics and one monitoring acknowledgement: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MomentumAddin.Tests
{
    /// <summary>
    /// A scratch home and the stand-in backend on a free 127.0.0.1 port, seeded with one company: a task for
    /// Jane, a project and, among the project's files, a family with its type catalog. The settings point the
    /// add-in at it; a tenant key file holds the seat's key.
    /// </summary>
    public abstract class BackendTest : IDisposable
    {
        protected const string Jane = "jane@ws1";
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "momentum-addin-tests", Guid.NewGuid().ToString("N"));
        protected readonly BackendServer Server;
        protected readonly FirebaseSync Firebase;

        protected BackendTest()
        {
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Dir, "local"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Dir, "roaming"));
            Logger.Init(Path.Combine(Dir, "logs"));
            MonitoringAck.FilePath = Path.Combine(Dir, "monitoring-ack.json");
            File.WriteAllText(Path.Combine(Dir, "seed.json"), JsonMini.Serialize(Seed()));
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start(); int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            Server = new BackendServer(port, Path.Combine(Dir, "seed.json"));
            Server.Start();
            TrackerSettings.FilePath = Path.Combine(Dir, "settings.json");
            new TrackerSettings { BackendAddress = Server.BaseAddress }.Save();
            string key = Path.Combine(Dir, "tenant-api-key.txt");
            File.WriteAllText(key, "acme-seat-key-1\n");
            Firebase = FirebaseSync.FromBroker(TenantTokenBroker.TryLoadFromFile(key));
        }

        protected TaskRecord StoredTask(string id)
            => Firebase.QueryTasksByAssigneeAsync(Jane).GetAwaiter().GetResult().Select(r => r.Task).Single(t => t.Id == id);

        protected string FileUrl(string fileId) => Firebase.GetProjectFileUrlAsync("p-tower", fileId).GetAwaiter().GetResult();

        private static object Seed()
        {
            return new
            {
                tenants = new object[]
                {
                    new
                    {
                        tenantId = "acme", captureRequired = true, access = "",
                        files = new object[]
                        {
                            new { projectId = "p-tower", fileId = "fam-pump", fileName = "Inline Pump.rfa", content = "RFA inline pump" },
                            new { projectId = "p-tower", fileId = "fam-pump-types", fileName = "Inline Pump.txt",
                                  content = ",Flow##other##GPM,Head##length##feet\nPump-50,50,20\nPump-75,75,30\n\"Pump-100\",100,40\n" }
                        },
                        documents = new
                        {
                            projects = new object[] { new { id = "p-tower", name = "Harbour Tower", assignedModelerIds = new[] { Jane }, isArchived = false } },
                            tasks = new object[]
                            {
                                new { id = "t1", assigneeId = Jane, title = "Route level 3 ducts", priority = "High", status = "Pending", kanbanStatus = "Todo",
                                      projectId = "p-tower", createdBy = "Lead", createdUtc = "2026-12-01T09:00:00Z" }
                            }
                        }
                    }
                },
                keys = new object[] { new { key = "acme-seat-key-1", tenantId = "acme", seatId = "seat-1", memberUid = "member-jane" } }
            };
        }

        public void Dispose()
        {
            Server.Dispose();
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
