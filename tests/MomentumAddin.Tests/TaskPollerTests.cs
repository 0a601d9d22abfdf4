using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Momentum.Core;
using Momentum.Tests;
using Xunit;

namespace MomentumAddin.Tests
{
    public class TaskPollerTests : TestFiles
    {
        readonly List<TaskRecord> _popped = new List<TaskRecord>();

        void Write(string id, string assignee, string title, string priority = "Normal", string status = "Pending", string due = null)
        {
            File.WriteAllText(Path.Combine(Dir, id + ".json"), JsonMini.Serialize(new Dictionary<string, object>
            {
                ["id"] = id, ["assigneeId"] = assignee, ["title"] = title, ["priority"] = priority, ["status"] = status,
                ["createdUtc"] = "2026-12-01T09:00:00Z", ["dueUtc"] = due, ["projectId"] = "p-tower", ["isComplete"] = status == "Done"
            }));
        }

        TaskPoller Poller() => new TaskPoller(Dir, () => "jane@ws1", _popped.Add) { MinInterval = TimeSpan.Zero };

        [Fact]
        public void ListsTheCurrentUsersOpenTasksByPriorityThenDueDate()
        {
            Write("t1", "jane@ws1", "Tag sleeves", "Low");
            Write("t2", "JANE@ws1", "Route ducts", "High");
            Write("t3", "jane@ws1", "Check hangers", "Normal", due: "2026-12-12T17:00:00Z");
            Write("t4", "jane@ws1", "Fix clashes", "Normal");
            Write("t5", "jane@ws1", "Finished", "High", "Done");
            Write("t6", "sam@ws2", "Not Jane's", "High");
            File.WriteAllText(Path.Combine(Dir, "broken.json"), "{ not json");

            var poller = Poller();

            Assert.Equal(new[] { "Route ducts", "Check hangers", "Fix clashes", "Tag sleeves" }, poller.ListMyTasks().Select(t => t.Title));
            Assert.Equal(5, poller.ListMyTasks(includeDone: true).Count);
            var due = poller.ListMyTasks().Single(t => t.Id == "t3").DueUtc.Value;
            Assert.Equal(new DateTime(2026, 12, 12, 17, 0, 0, DateTimeKind.Utc), due);
            Assert.Equal(DateTimeKind.Utc, due.Kind);
        }

        [Fact]
        public void PopsNewAndEditedTasksButNotItsOwnWritesOrClosedOnes()
        {
            Write("t1", "jane@ws1", "Route ducts");
            Write("t2", "jane@ws1", "Finished", status: "Dismissed");
            var poller = Poller();
            IReadOnlyList<TaskRecord> refreshed = null;
            poller.TasksRefreshed += list => refreshed = list;

            poller.Tick();
            Assert.Equal(new[] { "t1" }, _popped.Select(t => t.Id));
            Assert.Equal(2, refreshed.Count);

            Assert.True(poller.UpdateTaskStatus(_popped[0], MomentumTaskStatus.Seen));
            poller.Tick();
            Assert.Single(_popped);
            var stored = (Dictionary<string, object>)JsonMini.Parse(File.ReadAllText(Path.Combine(Dir, "t1.json")));
            Assert.Equal("Seen", stored["status"]);
            Assert.Equal("jane@ws1", stored["assigneeId"]);

            Write("t1", "jane@ws1", "Route ducts on level 3");
            File.SetLastWriteTimeUtc(Path.Combine(Dir, "t1.json"), DateTime.UtcNow.AddSeconds(5));
            poller.Tick();
            Assert.Equal(new[] { "Route ducts", "Route ducts on level 3" }, _popped.Select(t => t.Title));

            Assert.True(poller.SnoozeTask(_popped[1], TimeSpan.FromHours(1)));
            File.SetLastWriteTimeUtc(Path.Combine(Dir, "t1.json"), DateTime.UtcNow.AddSeconds(10));
            poller.Tick();
            Assert.Equal(2, _popped.Count);                                  // snoozed: not popped again
            Assert.True(poller.SnoozeTask(_popped[1], TimeSpan.FromSeconds(1)));
            poller.Tick();
            System.Threading.Thread.Sleep(1100);
            poller.Tick();
            poller.Tick();
            Assert.Equal(3, _popped.Count);                                  // the snooze ended: popped once more
            Assert.True(poller.UpdateTaskStatus(_popped[1], MomentumTaskStatus.Dismissed));
            Assert.DoesNotContain(poller.ListMyTasks(), t => t.Id == "t1");
        }
    }
}
