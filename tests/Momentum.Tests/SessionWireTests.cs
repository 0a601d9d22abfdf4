using System.Collections.Generic;
using System.Linq;
using Momentum.Core;
using Xunit;

namespace Momentum.Tests
{
    public class SessionWireTests
    {
        const string Doc = "projects/p/databases/(default)/documents/sessions/s1";

        static Dictionary<string, object> S(string v) => new Dictionary<string, object> { ["stringValue"] = v };
        static Dictionary<string, object> I(string v) => new Dictionary<string, object> { ["integerValue"] = v };
        static Dictionary<string, object> T(string v) => new Dictionary<string, object> { ["timestampValue"] = v };

        static string Body(string sequence, string captured, bool snapshotIdentity = true, string tenant = "t1")
        {
            var fields = new Dictionary<string, object> { ["tenantId"] = S(tenant), ["seatId"] = S("seat1") };
            if (snapshotIdentity)
            {
                fields["syncProtocolVersion"] = I("1");
                fields["snapshotSequence"] = I(sequence);
                fields["snapshotCapturedUtc"] = T(captured);
            }
            return JsonMini.Serialize(new Dictionary<string, object> { ["fields"] = fields });
        }

        static string Response(string body, string name = Doc) =>
            JsonMini.Serialize(new Dictionary<string, object>
            {
                ["name"] = name, ["updateTime"] = "2026-12-10T08:00:01.123456Z",
                ["fields"] = ((Dictionary<string, object>)JsonMini.Parse(body))["fields"]
            });

        [Fact]
        public void AcknowledgementConfirmsTheEchoedSnapshotDownToTheFraction()
        {
            var sent = Body("5", "2026-12-10T08:00:00.1234567Z");
            var ack = SessionAcknowledgement.Validate("s1", Doc, sent, Response(Body("5", "2026-12-10T08:00:00.123456700Z")));
            Assert.NotNull(ack);
            Assert.Equal(5L, ack.SnapshotSequence);
            Assert.True(ack.HasSnapshotIdentity);

            Assert.Null(SessionAcknowledgement.Validate("s1", Doc, sent, Response(Body("4", "2026-12-10T08:00:00.1234567Z"))));
            Assert.Null(SessionAcknowledgement.Validate("s1", Doc, sent, Response(Body("5", "2026-12-10T08:00:00.123457Z"))));
            Assert.Null(SessionAcknowledgement.Validate("s1", Doc, sent, Response(Body("5", "2026-12-10T08:00:00.1234567Z", tenant: "t2"))));
            Assert.Null(SessionAcknowledgement.Validate("s1", Doc, sent, Response(sent, Doc + "x")));
        }

        [Fact]
        public void LegacyPayloadWithoutSnapshotIdentityIsAcknowledgedAsLegacy()
        {
            var sent = Body(null, null, snapshotIdentity: false);
            var ack = SessionAcknowledgement.Validate("s1", Doc, sent, Response(sent));
            Assert.NotNull(ack);
            Assert.False(ack.HasSnapshotIdentity);
        }

        static Dictionary<string, object> Event(string kind) => new Dictionary<string, object>
        {
            ["mapValue"] = new Dictionary<string, object> { ["fields"] = new Dictionary<string, object> { ["kind"] = S(kind) } }
        };

        [Fact]
        public void WirePayloadTakesServerIdentityAndDropsWhatTheTierForbids()
        {
            var fields = new Dictionary<string, object>
            {
                ["tenantId"] = S("client-tenant"), ["seatId"] = S("client-seat"),
                ["events"] = new Dictionary<string, object> { ["arrayValue"] = new Dictionary<string, object>
                    { ["values"] = new List<object> { Event("SessionStart"), Event("ViewActivated"), Event("DocumentChanged"), Event("DocumentSaved") } } },
                ["openViews"] = new Dictionary<string, object> { ["arrayValue"] = new Dictionary<string, object> { ["values"] = new List<object> { S("Level 1") } } },
                ["elementsTouched"] = new Dictionary<string, object> { ["arrayValue"] = new Dictionary<string, object> { ["values"] = new List<object> { I("7") } } },
                ["elementsTouchedOverflow"] = I("3")
            };
            var wire = SessionWirePayload.Prepare(JsonMini.Serialize(fields), "server-tenant", "server-seat",
                kind => kind != ActivityKind.ViewActivated && kind != ActivityKind.DocumentChanged);

            var result = (Dictionary<string, object>)((Dictionary<string, object>)JsonMini.Parse(wire))["fields"];
            Assert.Equal("server-tenant", ((Dictionary<string, object>)result["tenantId"])["stringValue"]);
            Assert.Equal("server-seat", ((Dictionary<string, object>)result["seatId"])["stringValue"]);
            List<object> Values(string key) => (List<object>)((Dictionary<string, object>)((Dictionary<string, object>)result[key])["arrayValue"])["values"];
            Assert.Equal(2, Values("events").Count);
            Assert.Empty(Values("openViews"));
            Assert.Empty(Values("elementsTouched"));
            Assert.Equal("0", ((Dictionary<string, object>)result["elementsTouchedOverflow"])["integerValue"]);

            var noSeat = (Dictionary<string, object>)((Dictionary<string, object>)JsonMini.Parse(
                SessionWirePayload.Prepare(JsonMini.Serialize(fields), "server-tenant", null, kind => true)))["fields"];
            Assert.False(noSeat.ContainsKey("seatId"));
        }
    }
}
