using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Momentum.Core
{
    /// <summary>
    /// The shared-folder task queue used when no Momentum Workspace connection exists: one
    /// JSON file per task ({id}.json, the task document as the Workspace holds it, camelCase, with its
    /// "assigneeId") in Settings.SharedTasksDir. Pops new and edited tasks addressed to the
    /// current user and writes Seen / Done / Dismissed or a snooze time back into the file.
    /// </summary>
    public sealed class TaskPoller : ITaskQueue
    {
        private readonly string _dir;
        private readonly Func<string> _currentUser;
        private readonly Action<TaskRecord> _onNewTask;
        private readonly Dictionary<string, DateTime> _processed =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private DateTime _lastTickUtc = DateTime.MinValue;

        /// <summary>Minimum gap between folder reads, even if Tick() is called aggressively.</summary>
        public TimeSpan MinInterval { get; set; } = TimeSpan.FromSeconds(5);

        public event Action<IReadOnlyList<TaskRecord>> TasksRefreshed;

        public DateTime LastTickUtc => _lastTickUtc;

        public TaskPoller(string sharedTasksDir, Func<string> currentUser, Action<TaskRecord> onNewTask)
        {
            _dir = sharedTasksDir ?? throw new ArgumentNullException(nameof(sharedTasksDir));
            _currentUser = currentUser;
            _onNewTask = onNewTask;
        }

        public void Tick()
        {
            var now = DateTime.UtcNow;
            if (now - _lastTickUtc < MinInterval) return;
            _lastTickUtc = now;
            var mine = ReadMine();
            TasksRefreshed?.Invoke(mine.Select(m => m.Task).ToList());
            foreach (var m in mine)
            {
                var t = m.Task;
                bool known = _processed.TryGetValue(t.Id, out var written);
                _processed[t.Id] = m.WrittenUtc;
                var status = t.GetStatus();
                if (status == MomentumTaskStatus.Done || status == MomentumTaskStatus.Dismissed) continue;
                if (t.SnoozeUntilUtc.HasValue && t.SnoozeUntilUtc.Value > now) continue;
                bool snoozeEnded = t.SnoozeUntilUtc > written && t.SnoozeUntilUtc > m.WrittenUtc;   // pops the task once more
                if (snoozeEnded) _processed[t.Id] = t.SnoozeUntilUtc.Value;
                if (known && m.WrittenUtc <= written && !snoozeEnded) continue;
                try { _onNewTask?.Invoke(t); }
                catch (Exception ex) { Logger.Warn("TaskPoller onNewTask handler failed", ex); }
            }
        }

        public bool UpdateTaskStatus(TaskRecord task, MomentumTaskStatus newStatus)
        {
            return TaskListener.WriteStatus(task, newStatus, updates => Patch(task.Id, updates));
        }

        public bool SnoozeTask(TaskRecord task, TimeSpan snoozeFor)
        {
            if (task == null || string.IsNullOrEmpty(task.Id)) return false;
            var until = DateTime.UtcNow.Add(snoozeFor);
            if (!Patch(task.Id, new Dictionary<string, object> { ["snoozeUntilUtc"] = until })) return false;
            task.SnoozeUntilUtc = until;
            return true;
        }

        public List<TaskRecord> ListMyTasks(bool includeDone = false, bool includeDismissed = false)
        {
            return TaskListener.Arrange(ReadMine().Select(m => m.Task), includeDone, includeDismissed);
        }

        private sealed class TaskFile
        {
            public TaskRecord Task;
            public DateTime WrittenUtc;
        }

        private List<TaskFile> ReadMine()
        {
            var result = new List<TaskFile>();
            var me = _currentUser?.Invoke();
            if (string.IsNullOrWhiteSpace(me) || !Directory.Exists(_dir)) return result;
            foreach (string path in Directory.EnumerateFiles(_dir, "*.json"))
            {
                try
                {
                    var map = JsonMini.Parse(File.ReadAllText(path)) as Dictionary<string, object>;
                    if (map == null || !string.Equals(CaptureProtocol.Text(map, "assigneeId")?.Trim(), me.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                    var task = ToTask(map);
                    if (string.IsNullOrEmpty(task.Id)) task.Id = Path.GetFileNameWithoutExtension(path);
                    result.Add(new TaskFile { Task = task, WrittenUtc = File.GetLastWriteTimeUtc(path) });
                }
                catch (Exception ex) { Logger.Warn("TaskPoller skipped unreadable task file " + Path.GetFileName(path), ex); }
            }
            return result;
        }

        private bool Patch(string taskId, Dictionary<string, object> updates)
        {
            string path = Path.Combine(_dir, taskId + ".json");
            try
            {
                var map = JsonMini.Parse(File.ReadAllText(path)) as Dictionary<string, object>;
                if (map == null) return false;
                foreach (var u in updates) map[u.Key] = u.Value;
                AtomicSessionFile.Write(path, JsonMini.Serialize(map));
                _processed[taskId] = File.GetLastWriteTimeUtc(path);   // our own write is not an edit
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("TaskPoller could not update task file " + taskId, ex);
                return false;
            }
        }

        private static TaskRecord ToTask(Dictionary<string, object> map)
        {
            var task = new TaskRecord();
            foreach (var p in typeof(TaskRecord).GetProperties().Where(p => p.CanWrite))
            {
                string key = char.ToLowerInvariant(p.Name[0]) + p.Name.Substring(1);
                if (!map.TryGetValue(key, out object raw) || raw == null) continue;
                if (p.PropertyType == typeof(string)) p.SetValue(task, raw as string ?? Convert.ToString(raw, CultureInfo.InvariantCulture));
                else if (p.PropertyType == typeof(bool) && raw is bool b) p.SetValue(task, b);
                else if ((p.PropertyType == typeof(DateTime) || p.PropertyType == typeof(DateTime?)) &&
                         DateTime.TryParse(raw as string, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d))
                    p.SetValue(task, DateTime.SpecifyKind(d, DateTimeKind.Utc));
            }
            return task;
        }
    }
}
