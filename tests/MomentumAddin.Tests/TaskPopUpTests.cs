using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Momentum;
using Momentum.Core;
using Momentum.UI;
using MomentumBackend.Tests;
using Xunit;

namespace MomentumAddin.Tests
{
    public class TaskPopUpTests : BackendTest
    {
        [Fact]
        public void NewTaskIsMarkedSeenAndThePopUpsButtonsWriteSnoozeAndDone()
        {
            var firebase = FirebaseSync.FromBroker(BrokerFor("acme-seat-key-1"));
            TaskRecord StoredTask(string id) => firebase.QueryTasksByAssigneeAsync(Jane).GetAwaiter().GetResult().Select(r => r.Task).Single(t => t.Id == id);
            var app = new TrackerApplication();
            var handleNewTask = typeof(TrackerApplication).GetMethod("HandleNewTask", BindingFlags.Instance | BindingFlags.NonPublic);
            var popped = new List<string>();
            var listener = new TaskListener(firebase, () => Jane, t => { popped.Add(t.Id); handleNewTask.Invoke(app, new object[] { t }); }) { MinInterval = TimeSpan.Zero };
            typeof(TrackerApplication).GetProperty("Tasks").SetValue(app, listener);
            lock (TaskNotificationWindow.Pending) TaskNotificationWindow.Pending.Clear();
            void Poll()
            {
                for (int i = 0; i < 2; i++)
                {
                    var last = listener.LastTickUtc;
                    Assert.True(SpinWait.SpinUntil(() => { listener.Tick(); Thread.Sleep(10); return listener.LastTickUtc != last; }, Wait));
                }
            }

            Poll();
            Poll();                                                            // the pop's own Seen write is no edit
            Assert.Equal(new[] { "t1" }, popped);
            Assert.Equal("Seen", StoredTask("t1").Status);
            Assert.True(listener.SnoozeTask(StoredTask("t1"), TimeSpan.FromSeconds(2)));
            Poll();
            Assert.Single(popped);
            Thread.Sleep(StoredTask("t1").SnoozeUntilUtc.Value - DateTime.UtcNow + TimeSpan.FromMilliseconds(100));
            Poll();                                                            // the snooze ended: popped again, its notice already waits
            Assert.Equal(new[] { "t1", "t1" }, popped);
            var notice = TaskNotificationWindow.Pending.Single();
            Assert.True(notice.Snooze(notice.Task, TimeSpan.FromMinutes(15)));
            Assert.InRange(StoredTask("t1").SnoozeUntilUtc.Value, DateTime.UtcNow.AddMinutes(14), DateTime.UtcNow.AddMinutes(16));
            Assert.True(notice.SetStatus(notice.Task, MomentumTaskStatus.Done));
            var done = StoredTask("t1");
            Assert.Equal("Done", done.Status);
            Assert.Equal("Done", done.KanbanStatus);
            Assert.NotNull(done.DoneUtc);
            Assert.Equal("Route level 3 ducts", done.Title);
            Assert.True(done.IsComplete);                                      // My Tasks lists it under Completed, not Rejected
            Assert.False(app.StartTaskWork(done, out string error));
            Assert.Equal("Choose an open task to start work.", error);
            Assert.Empty(app.Tasks.ListMyTasks());

            Server.Dispose();                                                  // a write that fails keeps the pop-up open
            Assert.False(notice.SetStatus(notice.Task, MomentumTaskStatus.Dismissed));
        }
    }
}
