using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Momentum.Core;
using Momentum.Tests;
using MomentumServer;

namespace MomentumBackend.Tests
{
    /// <summary>
    /// A scratch home (AppData, LocalAppData, logs, monitoring acknowledgement) and the stand-in backend,
    /// seeded with one company (among the project's files a family with its type catalog), started on a free
    /// 127.0.0.1 port; the settings point the add-in at it and a legacy tenant key file holds the seat's key.
    /// MomentumAddin.Tests compiles this file too.
    /// </summary>
    public abstract class BackendTest : TestFiles
    {
        protected const string Jane = "jane@ws1";
        protected static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
        protected readonly BackendServer Server;

        protected BackendTest()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Dir, "local"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Dir, "roaming"));
            File.WriteAllText(Path.Combine(Dir, "seed.json"), JsonMini.Serialize(Seed()));
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start(); int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            Server = new BackendServer(port, Path.Combine(Dir, "seed.json"));
            Server.Start();
            TrackerSettings.FilePath = Path.Combine(Dir, "settings.json");
            new TrackerSettings { BackendAddress = Server.BaseAddress }.Save();
        }

        /// <summary>A broker the way the add-in finds one: from a tenant-api-key.txt.</summary>
        protected TenantTokenBroker BrokerFor(string key)
        {
            string path = Path.Combine(Dir, Guid.NewGuid().ToString("N"), "tenant-api-key.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "# Momentum tenant key\n" + key + "\n");
            return TenantTokenBroker.TryLoadFromFile(path);
        }

        protected static string Day(int offset) { return DateTime.Now.AddDays(offset).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

        private static object Seed()
        {
            return new
            {
                tenants = new object[]
                {
                    new
                    {
                        tenantId = "acme", captureRequired = true, access = "", requiredMinTier = 1,
                        files = new object[]
                        {
                            new { projectId = "p-tower", fileId = "f-markup", fileName = "M1.01 markup.pdf", content = "%PDF-1.7 markup" },
                            new { projectId = "p-tower", fileId = "fam-pump", fileName = "Inline Pump.rfa", content = "RFA inline pump" },
                            new { projectId = "p-tower", fileId = "fam-pump-types", fileName = "Inline Pump.txt",
                                  content = ",Flow##other##GPM,Head##length##feet\nPump-50,50,20\nPump-75,75,30\n\"Pump-100\",100,40\n" }
                        },
                        trackingPolicy = new { schemaVersion = 1, tenantId = "acme", revisionId = new string('a', 64), inactivityMinutes = 15, issuedUtc = "2026-11-01T00:00:00Z" },
                        documents = new
                        {
                            projects = new object[]
                            {
                                new { id = "p-tower", name = "Harbour Tower", projectNumber = "2041", matchTerms = new[] { "Harbour Tower" }, aliases = new[] { "HT" },
                                    assignedModelerIds = new[] { Jane }, isArchived = false,
                                    checklist = new object[] { new { id = "c1", text = "[Setup] Shared coordinates", done = false, doneBy = "" },
                                                               new { id = "c2", text = "[Setup] Worksets", done = true, doneBy = "Lead" } } },
                                new { id = "p-depot", name = "Bus Depot", projectNumber = "2042", isArchived = false }
                            },
                            tasks = new object[]
                            {
                                new { id = "t1", assigneeId = Jane, title = "Route level 3 ducts", priority = "High", status = "Pending", kanbanStatus = "Todo",
                                      projectId = "p-tower", createdBy = "Lead", createdUtc = "2026-12-01T09:00:00Z", costCode = "M-300", workReason = "Original",
                                      isRejected = true, rejectedBy = "Lead", rejectReason = "Wrong level", rejectFileId = "f-markup" },
                                new { id = "t2", assigneeId = "sam@ws2", title = "Not Jane's", priority = "Low", status = "Pending", projectId = "p-tower", createdUtc = "2026-12-01T09:00:00Z" }
                            },
                            schedule_items = new object[]
                            {
                                new { id = "s-due", projectId = "p-tower", scheduleType = "submittal", label = "Duct shop drawings", startDate = Day(-5), endDate = Day(-1), status = "open", draft = false },
                                new { id = "s-soon", projectId = "p-tower", scheduleType = "coordination", label = "Clash meeting", startDate = Day(1), status = "open", draft = false },
                                new { id = "s-later", projectId = "p-tower", scheduleType = "submittal", label = "Later", startDate = Day(10), endDate = Day(12), status = "open", draft = false },
                                new { id = "s-bim", projectId = "p-tower", scheduleType = "BIM", label = "Model drop", startDate = Day(-3), status = "open", draft = false },
                                new { id = "s-draft", projectId = "p-tower", scheduleType = "submittal", label = "Draft", startDate = Day(-3), status = "open", draft = true },
                                new { id = "s-done", projectId = "p-tower", scheduleType = "submittal", label = "Done", startDate = Day(-3), status = "done", draft = false },
                                new { id = "s-depot", projectId = "p-depot", scheduleType = "submittal", label = "Other project", startDate = Day(-3), status = "open", draft = false }
                            }
                        }
                    }
                },
                keys = new object[] { new { key = "acme-seat-key-1", tenantId = "acme", seatId = "seat-1", memberUid = "member-jane" } }
            };
        }

        public override void Dispose()
        {
            Server.Dispose();
            base.Dispose();
        }
    }
}
