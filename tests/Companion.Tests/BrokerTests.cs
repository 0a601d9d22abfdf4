using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using Xunit;
using ZenvoFen.Companion;
using ZenvoFen.Companion.Shared;

namespace Companion.Tests
{
    public class BrokerTests
    {
        static HostContext Navisworks(string packageId) => new HostContext
        {
            ClientId = "navis-1", Host = "Navisworks", HostYear = 2025, HasOpenDocument = true, DocumentKey = packageId,
            Revision = "rev-7", AdapterVersion = "0.1.12", CapturedUtc = DateTime.UtcNow.ToString("o")
        };

        static HostContext Revit(string clientId, string modelKey) => new HostContext
        {
            ClientId = clientId, Host = "Revit", HostYear = 2025, HasOpenDocument = true, DocumentKey = modelKey,
            CapturedUtc = DateTime.UtcNow.ToString("o"),
            Models = new List<ModelReference> { new ModelReference { Key = modelKey, Name = "Tower MEP", Revision = "r5" } }
        };

        static WireResponse Send(Broker broker, WireRequest request)
        {
            var response = broker.Handle(request, 0);
            Assert.True(response.Success, response.Error);
            return response;
        }

        static void Heartbeat(Broker broker, HostContext context)
            => Send(broker, new WireRequest { Operation = "heartbeat", ClientId = context.ClientId, Context = context });

        static Broker WithReading(out CoordinationPackage reading)
        {
            var broker = new Broker(new LocalStore(Readings.Folder()));
            reading = Readings.Reading(1, 3);
            Send(broker, new WireRequest { Operation = "import", Package = reading });
            return broker;
        }

        [Fact]
        public void AHeartbeatListsTheHostWindowAndItsModels()
        {
            var broker = new Broker(new LocalStore(Readings.Folder()));
            int told = 0;
            broker.HostsChanged += () => told++;
            Heartbeat(broker, Revit("revit-1", "key-mep"));

            Assert.Equal("revit-1", broker.Hosts().Single().ClientId);
            Assert.Equal(1, told);
            Assert.Equal("Tower MEP", broker.ModelName("key-mep"));
            Assert.Null(broker.ModelName("key-other"));
            var list = Send(broker, new WireRequest { Operation = "list", PackageId = "connections-only" });
            Assert.Equal("revit-1", list.Hosts.Single().ClientId);
            Assert.Empty(list.Bindings);

            var refused = broker.Handle(new WireRequest { Operation = "heartbeat", ClientId = "navis-2" }, 0);
            Assert.False(refused.Success);
            Assert.Equal("Momentum Companion did not accept this Navisworks window.", refused.Error);
            var other = Navisworks(null);
            other.ProcessId = 10;
            Assert.False(broker.Handle(new WireRequest { Operation = "heartbeat", ClientId = "navis-2", Context = other }, 11).Success);
        }

        [Fact]
        public void AFocusIsQueuedHandedOutByPollAndCompleted()
        {
            var broker = WithReading(out var reading);
            var issue = reading.Issues[0].Id;
            Heartbeat(broker, Navisworks(reading.Id));
            Send(broker, new WireRequest { Operation = "focus", IssueId = issue, TargetHost = "Navisworks" });

            Assert.Null(Send(broker, new WireRequest { Operation = "poll", ClientId = "navis-2" }).Focus);
            var focus = Send(broker, new WireRequest { Operation = "poll", ClientId = "navis-1" }).Focus;
            Assert.Equal(issue, focus.IssueId);
            Assert.Equal(reading.Id, focus.TargetModelKey);
            Assert.Equal("rev-7", focus.TargetRevision);
            Assert.Null(Send(broker, new WireRequest { Operation = "poll", ClientId = "navis-1" }).Focus);

            var serial = broker.MessageSerial;
            Send(broker, new WireRequest { Operation = "complete", Focus = focus, Status = "Failed", ResultMessage = "Not shown in Navisworks: the view is busy." });
            Assert.Equal("Not shown in Navisworks: the view is busy.", broker.LastMessage);
            Assert.True(broker.LastMessageIsProblem);
            Assert.Equal(serial + 1, broker.MessageSerial);
            Assert.False(broker.Handle(new WireRequest { Operation = "complete", Focus = focus, Status = "Failed" }, 0).Success);

            Assert.Equal("Select a clash first.", broker.Handle(new WireRequest { Operation = "focus", TargetHost = "Revit" }, 0).Error);
        }

        [Fact]
        public void ShowInRevitNeedsAMatchAndAConnectedRevitModel()
        {
            var broker = WithReading(out var reading);
            var issue = reading.Issues[0].Id;
            Assert.Contains("not matched", broker.Handle(new WireRequest { Operation = "focus", IssueId = issue, TargetHost = "Revit" }, 0).Error);

            Heartbeat(broker, Revit("revit-1", "key-mep"));
            Send(broker, new WireRequest { Operation = "bind", Binding = new ModelBinding { PackageId = reading.Id, SourceModelId = "model:mep", TargetClientId = "revit-1", TargetModelKey = "key-mep", TargetRevision = "r5", AllowNumericIds = true } });
            Send(broker, new WireRequest { Operation = "focus", IssueId = issue, TargetHost = "Revit" });
            var focus = Send(broker, new WireRequest { Operation = "poll", ClientId = "revit-1" }).Focus;
            Assert.Equal("key-mep", focus.TargetModelKey);
            Assert.Equal("u-1", focus.Elements.Single().RevitUniqueId);
            Assert.True(focus.AllowNumericIds);
            Assert.Equal("r5", focus.TargetRevision);
            Send(broker, new WireRequest { Operation = "complete", Focus = focus, Status = "Succeeded", ResultMessage = "Selected 1 element in Revit." });
            Assert.False(broker.LastMessageIsProblem);

            Assert.Contains("busy or not connected", broker.Handle(new WireRequest { Operation = "focus", IssueId = issue, TargetHost = "Navisworks" }, 0).Error);
        }

        [Fact]
        public void ReadAndChooseRequestsAreQueuedForTheirNavisworksWindow()
        {
            var broker = WithReading(out var reading);
            Heartbeat(broker, Navisworks(reading.Id));
            Send(broker, new WireRequest { Operation = "request-import", TargetClientId = "navis-1" });
            var read = Send(broker, new WireRequest { Operation = "poll", ClientId = "navis-1" }).HostAction;
            Assert.Equal("AutoImport", read.Action);
            Assert.Equal("navis-1", read.TargetClientId);

            Send(broker, new WireRequest { Operation = "open-import", ClientId = "navis-1" });
            var choose = Send(broker, new WireRequest { Operation = "poll", ClientId = "navis-1" }).HostAction;
            Assert.Equal("Choose", choose.Action);
            Assert.NotEqual(read.Id, choose.Id);

            Assert.Equal("Navisworks is not connected. Open the coordinator's NWD in Navisworks.",
                broker.Handle(new WireRequest { Operation = "request-import", TargetClientId = "navis-9" }, 0).Error);
        }

        [Fact]
        public void ABatchedReadingArrivesOverReadingRequests()
        {
            var broker = new Broker(new LocalStore(Readings.Folder()));
            int changed = 0;
            broker.Changed += () => changed++;
            var transfer = Send(broker, new WireRequest { Operation = "reading-begin", Package = Readings.Header() }).TransferId;
            Send(broker, new WireRequest { Operation = "reading-append", TransferId = transfer, BatchIndex = 0, Package = Readings.Reading(1, 6) });
            Send(broker, new WireRequest { Operation = "reading-commit", TransferId = transfer, BatchIndex = 1, TotalIssues = 6 });

            Assert.Equal(1, changed);
            Assert.Equal("6 clashes read from Coordination.nwd. They are ready in Revit, FentaRel Hub, Clash Detect.", broker.LastMessage);
        }

        [Fact]
        public void MatchesAreMadeAndRemovedOnlyFromTheWindowThatHoldsThem()
        {
            var broker = WithReading(out var reading);
            var binding = new ModelBinding { PackageId = reading.Id, SourceModelId = "model:mep", TargetClientId = "revit-1", TargetModelKey = "key-mep", TargetRevision = "r5" };
            Assert.Equal("That Revit model is not open now. Open it in Revit, then choose Refresh.",
                broker.Handle(new WireRequest { Operation = "bind", Binding = binding }, 0).Error);

            Heartbeat(broker, Revit("revit-1", "key-mep"));
            Heartbeat(broker, Revit("revit-2", "key-mep"));
            Assert.Equal("MEP.rvt is matched to Tower MEP. Select a clash, then choose Show in Revit.",
                Send(broker, new WireRequest { Operation = "bind", Binding = binding }).Message);
            var elsewhere = new ModelBinding { PackageId = reading.Id, SourceModelId = "model:mep", TargetClientId = "revit-2", TargetModelKey = "key-mep" };
            Assert.Equal("Another Revit window receives these clashes. Remove the match there.",
                broker.Handle(new WireRequest { Operation = "unbind", Binding = elsewhere }, 0).Error);
            Assert.Equal("The match of MEP.rvt was removed.", Send(broker, new WireRequest { Operation = "unbind", Binding = binding }).Message);
            Assert.Empty(broker.Store.Bindings());
        }

        [Fact]
        public void ThePipeAnswersAFramedRequest()
        {
            var broker = WithReading(out var reading);
            string shown = null;
            broker.ShowRequested += id => shown = id;
            var name = "companion-test-" + Guid.NewGuid().ToString("N");
            using (var server = new PipeServer(broker, name))
            {
                server.Start();
                WireResponse Ask(WireRequest request)
                {
                    using (var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut))
                    {
                        pipe.Connect(5000);
                        WireClient.WriteFrame(pipe, JsonCodec.Write(request));
                        return JsonCodec.Read<WireResponse>(WireClient.ReadFrame(pipe));
                    }
                }
                Assert.True(Ask(new WireRequest { Operation = "heartbeat", ClientId = "navis-1", Context = Navisworks(reading.Id) }).Success);
                Assert.True(Ask(new WireRequest { Operation = "show", IssueId = reading.Issues[2].Id }).Success);
                Assert.Equal("Momentum Companion does not know the request \"explode\".", Ask(new WireRequest { Operation = "explode" }).Error);
            }
            Assert.Equal("navis-1", broker.Hosts().Single().ClientId);
            Assert.Equal(reading.Issues[2].Id, shown);
        }
    }
}
