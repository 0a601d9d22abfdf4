using System;
using System.Linq;
using System.Reflection;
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
            typeof(TrackerApplication).GetProperty("Tasks").SetValue(app, new TaskListener(firebase, () => Jane, t => { }));
            lock (TaskNotificationWindow.Pending) TaskNotificationWindow.Pending.Clear();

            var handleNewTask = typeof(TrackerApplication).GetMethod("HandleNewTask", BindingFlags.Instance | BindingFlags.NonPublic);
            handleNewTask.Invoke(app, new object[] { StoredTask("t1") });
            Assert.Equal("Seen", StoredTask("t1").Status);
            handleNewTask.Invoke(app, new object[] { StoredTask("t1") });     // the Seen write reads back as an edit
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
