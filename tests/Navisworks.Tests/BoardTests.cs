using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZenvoFen.Companion.Navisworks;
using ZenvoFen.Companion.Shared;

namespace Navisworks.Tests
{
    public class BoardTests
    {
        static BoardStatus Compose(string connection, string auto = null, int count = 0, int total = 0, int clashes = -1, bool missing = false)
        {
            return BoardText.Compose(new BoardInput
            {
                Connection = connection, HasDocument = true, DocumentTitle = "Coordination.nwd", DocumentKind = "NWD",
                Eligibility = "Ready", AutoState = auto, AutoCount = count, AutoTotal = total, ClashCount = clashes, CompanionMissing = missing
            });
        }

        [Fact]
        public void LinkStatesSayWhatTheCompanionDoes()
        {
            Assert.Equal(BoardText.Starting, Compose("Starting").Text);
            BoardStatus notRunning = Compose("NotRunning");
            Assert.Equal(BoardAction.OpenCompanion, notRunning.Action);
            Assert.Equal(BoardTone.Warn, notRunning.Tone);
            Assert.Equal(BoardAction.None, Compose("NotRunning", missing: true).Action);
            Assert.Equal("Momentum Companion did not answer. Trying again.", Compose("Problem").Text);
            Assert.Equal("Connecting to Momentum Companion", Compose("Waiting").Text);
            Assert.Equal("No file open", BoardText.Compose(new BoardInput { Connection = "Connected" }).FileName);
            Assert.Equal(BoardText.NoFile, BoardText.Compose(new BoardInput { Connection = "Connected" }).Text);
        }

        [Fact]
        public void ReadingStatesOfferTheNextStep()
        {
            BoardStatus reading = Compose("Connected", "Reading", 120, 480);
            Assert.Equal("Reading the clashes: 120 of 480", reading.Text);
            Assert.Equal(BoardAction.Stop, reading.Action);
            Assert.True(reading.ShowProgress);

            BoardStatus partial = Compose("Connected", "Done", 5000, 6200, 5000);
            Assert.StartsWith("5,000 of 6,200 clashes read, the limit for this reading.", partial.Text);
            Assert.Equal(BoardAction.Choose, partial.Action);
            Assert.Equal(BoardTone.Success, partial.Tone);

            Assert.Equal(BoardAction.TryAgain, Compose("Connected", "Failed").Action);
            BoardStatus off = Compose("Connected", "Off", clashes: 0);
            Assert.Equal(BoardAction.ReadClashes, off.Action);
            Assert.Equal("Read the clashes", off.ActionLabel);
            Assert.Equal(BoardAction.None, Compose("Connected", "Off", clashes: 3).Action);
        }

        [Fact]
        public void DocumentThatIsNotAnNwdIsNamed()
        {
            BoardStatus status = BoardText.Compose(new BoardInput { Connection = "Connected", HasDocument = true, DocumentKind = "RVT", Eligibility = "ReceivedNwdRequired" });
            Assert.Equal("This is an RVT file. Clashes are read from the NWD the coordinator sent.", status.Text);
            Assert.Equal(BoardTone.Warn, status.Tone);
        }

        static CoordinationIssue Issue(string id, string test, string title, string status = null, string kind = "Clash", string group = null)
        {
            return new CoordinationIssue { Id = id, TestName = test, Title = title, Status = status, Kind = kind, GroupPath = group };
        }

        [Fact]
        public void ClashOrderGroupsByTestInNaturalOrderWithViewpointsLast()
        {
            var issues = new List<CoordinationIssue>
            {
                Issue("v", null, "Overview", kind: "Viewpoint"),
                Issue("c10", "Test 10", "Clash10"),
                Issue("c2", "Test 2", "Clash2"),
                Issue("c1", "Test 2", "Clash1", group: "Level 2"),
                Issue("g", "Test 2", "Level 2", kind: "Group")
            };
            List<BoardRow> rows = ClashOrder.Build(issues, ClashOrder.All, "");
            Assert.Equal(new[] { "Test 2", "Test 10", "Saved viewpoints" }, rows.Where(r => r.IsHeader).Select(r => r.Header));
            Assert.Equal(new[] { "c2", "g", "c1", "c10", "v" }, rows.Where(r => !r.IsHeader).Select(r => r.Issue.Id));
            Assert.Equal(3, rows[0].Count);
        }

        [Fact]
        public void ClashOrderFiltersEveryWordAndTheStatus()
        {
            var issues = new List<CoordinationIssue>
            {
                Issue("a", "Walls vs Beams", "Clash1", "In progress"),
                Issue("b", "Walls vs Ducts", "Clash2"),
                Issue("c", "Walls vs Beams", "Clash3", "Closed")
            };
            Assert.Equal(new[] { "a", "c" }, ClashOrder.Build(issues, ClashOrder.All, "beams walls").Where(r => !r.IsHeader).Select(r => r.Issue.Id));
            Assert.Equal(new[] { "c", "b" }, ClashOrder.Build(issues, "Open", "").Where(r => !r.IsHeader).Select(r => r.Issue.Id));
            Dictionary<string, int> counts = ClashOrder.Counts(issues, "walls");
            Assert.Equal(3, counts[ClashOrder.All]);
            Assert.Equal(2, counts["Open"]);
        }
    }
}
