using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Momentum.Core
{
    /// <summary>
    /// One global Firestore assignee poll shared by the plugin UI and the floating task
    /// feed.
    ///
    /// Pops new, edited and due-reminder tasks via the supplied callback and updates
    /// Firestore to Seen / Done / Dismissed or a snooze time on request.
    /// </summary>
    public sealed class TaskListener : ITaskQueue
    {
        private readonly FirebaseSync _firebase;
        private readonly Func<string> _currentUser;
        private readonly Action<TaskRecord> _onNewTask;
        private readonly Dictionary<string, DateTime> _processed =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        // Separate dictionary for reminder-fire dedup. Tracks the most recent
        // remind-at fire by task.id.
        private readonly Dictionary<string, DateTime> _firedReminders =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        // Tasks whose next update-time advance is this listener's own Seen write, not an edit.
        private readonly HashSet<string> _ownSeenWrites = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Minimum gap between Tick() passes, even if Tick() is called
        /// aggressively.</summary>
        public TimeSpan MinInterval { get; set; } = TimeSpan.FromSeconds(5);
        private DateTime _lastTickUtc = DateTime.MinValue;

        /// <summary>Raised when a listener pass actually completes: the full set of tasks
        /// addressed to the current user (every status, including Done/Dismissed, since the
        /// consumers filter on status themselves).</summary>
        public event Action<IReadOnlyList<TaskRecord>> TasksRefreshed;

        /// <summary>UTC of the last processed assignee query pass (DateTime.MinValue until
        /// the first one lands).</summary>
        public DateTime LastTickUtc => _lastTickUtc;

        public TaskListener(FirebaseSync firebase,
                            Func<string> currentUser,
                            Action<TaskRecord> onNewTask)
        {
            _firebase    = firebase ?? throw new ArgumentNullException(nameof(firebase));
            _currentUser = currentUser;
            _onNewTask   = onNewTask;
        }

        // Pending async-query result, handed off from the background thread back to Tick.
        private readonly object _resultsGate = new object();
        private List<FirebaseSync.TaskQueryResult> _pendingResults;
        private int _queryInFlight;
        private int _queryGeneration;

        public void Tick()
        {
            var now = DateTime.UtcNow;
            if (now - _lastTickUtc < MinInterval) return;

            // Deliver any result the background pass has landed.
            List<FirebaseSync.TaskQueryResult> delivered = null;
            lock (_resultsGate)
            {
                if (_pendingResults != null) { delivered = _pendingResults; _pendingResults = null; }
            }
            if (delivered != null)
            {
                _lastTickUtc = now;
                ProcessResults(delivered, now);
            }

            // At most one in-flight query; Tick returns immediately — the UI never waits.
            if (Interlocked.CompareExchange(ref _queryInFlight, 1, 0) != 0) return;
            var me = _currentUser?.Invoke();
            if (string.IsNullOrWhiteSpace(me))
            {
                Interlocked.Exchange(ref _queryInFlight, 0);
                return;
            }
            int generation = Volatile.Read(ref _queryGeneration);
            // The query runs on a thread-pool worker so the calling thread never waits.
            ThreadPool.QueueUserWorkItem(_ => RunQuery(me, generation));
        }

        /// <summary>Discard any in-flight result after an assignee/session identity change.
        /// A still-running query may finish, but its generation no longer matches.</summary>
        public void InvalidatePendingResults()
        {
            lock (_resultsGate)
            {
                Interlocked.Increment(ref _queryGeneration);
                _pendingResults = null;
            }
            _lastTickUtc = DateTime.MinValue;
        }

        private async void RunQuery(string me, int generation)
        {
            try
            {
                var r = await _firebase.QueryTasksByAssigneeAsync(me).ConfigureAwait(false);
                lock (_resultsGate)
                {
                    if (generation == _queryGeneration) _pendingResults = r;
                }

            }
            catch (Exception ex) { Logger.Warn("TaskListener async query failed", ex); }
            finally { Interlocked.Exchange(ref _queryInFlight, 0); }
        }

        private void ProcessResults(List<FirebaseSync.TaskQueryResult> results, DateTime now)
        {
            // Hand the feed the full assigned-task set (incl. Done/Dismissed — its filters
            // hide those) and only the *new* tasks to the popup path.
            TasksRefreshed?.Invoke(results.Where(r => r.Task != null).Select(r => r.Task).ToList());

            int processedThisTick = 0;
            int toPopThisTick = 0;
            int firedRemindersThisTick = 0;
            var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in results)
            {
                var t = r.Task;
                if (t == null || string.IsNullOrEmpty(t.Id)) continue;
                seenIds.Add(t.Id);
                processedThisTick++;

                var status = t.GetStatus();
                if (status == MomentumTaskStatus.Done ||
                    status == MomentumTaskStatus.Dismissed)
                {
                    // Don't re-pop terminal-state tasks.
                    continue;
                }

                // Detect true edits via updateTime delta against the last seen value.
                DateTime prevUpdate;
                var hadBefore = _processed.TryGetValue(t.Id, out prevUpdate);
                var updateAdvanced = r.UpdateTime > (hadBefore ? prevUpdate : DateTime.MinValue);
                if (updateAdvanced && _ownSeenWrites.Remove(t.Id) && hadBefore) updateAdvanced = false;
                _processed[t.Id] = r.UpdateTime;

                bool pop = false;
                string reason = null;

                bool snoozed = t.SnoozeUntilUtc.HasValue && t.SnoozeUntilUtc.Value > now;
                if (!snoozed)
                {
                    // New-task / edited-task path.
                    if (updateAdvanced && prevUpdate == DateTime.MinValue)
                    {
                        pop = true; reason = "new";
                    }
                    else if (updateAdvanced)
                    {
                        pop = true; reason = "edited";
                    }
                }

                // Remind-at fire check. The reminder fires on `remindAt` OR `snoozedUntil`,
                // whichever is LATER, and re-fires only when that moment has advanced past
                // what was already fired for this task.
                if (!pop && (t.RemindAtUtc.HasValue || t.SnoozeUntilUtc.HasValue))
                {
                    var snoozeUntil = t.SnoozeUntilUtc ?? DateTime.MinValue;
                    var remindAt = t.RemindAtUtc ?? DateTime.MinValue;
                    var effectiveFire = snoozeUntil > remindAt
                        ? snoozeUntil : remindAt;
                    if (now >= effectiveFire)
                    {
                        var last = _firedReminders.TryGetValue(t.Id, out var lf) ? lf : DateTime.MinValue;
                        if (last < effectiveFire)
                        {
                            _firedReminders[t.Id] = effectiveFire;
                            pop = true; reason = "reminder";
                            firedRemindersThisTick++;
                        }
                    }
                }

                if (pop)
                {
                    toPopThisTick++;
                    Logger.Info($"TaskListener: popping ({reason}) '{t.Title}' priority={t.Priority}");
                    try { _onNewTask?.Invoke(t); }
                    catch (Exception ex) { Logger.Warn("TaskListener onNewTask handler failed", ex); }
                }
            }

            // Memory hygiene: drop _processed entries that are no longer returned by the
            // listener.
            foreach (var k in _processed.Keys.Where(k => !seenIds.Contains(k)).ToList())
                _processed.Remove(k);
            // Same cleanup for _firedReminders so the dict can't grow unbounded across polls.
            foreach (var k in _firedReminders.Keys.Where(k => !seenIds.Contains(k)).ToList())
                _firedReminders.Remove(k);

            if (processedThisTick > 0 || toPopThisTick > 0)
                Logger.Info($"TaskListener: matched-me={processedThisTick} popped={toPopThisTick} reminders={firedRemindersThisTick}");
        }

        /// <summary>
        /// Update a task's status (Seen, Done or Dismissed). Returns true on success.
        ///
        /// Also bumps `kanbanStatus` to "Done" when the new status is Done.
        /// </summary>
        public bool UpdateTaskStatus(TaskRecord task, MomentumTaskStatus newStatus)
        {
            return WriteStatus(task, newStatus, updates =>
            {
                bool ok = _firebase.PatchTaskAsync(task.Id, updates).GetAwaiter().GetResult();
                if (ok && newStatus == MomentumTaskStatus.Seen) _ownSeenWrites.Add(task.Id);
                return ok;
            });
        }

        /// <summary>
        /// The status write itself, shared with the shared-folder TaskPoller: builds the
        /// fields, hands them to <paramref name="patch"/> and, when it succeeds, sets them
        /// on the task.
        /// </summary>
        internal static bool WriteStatus(TaskRecord task, MomentumTaskStatus newStatus, Func<Dictionary<string, object>, bool> patch)
        {
            if (task == null || string.IsNullOrEmpty(task.Id)) return false;

            // Marking a task seen that is already complete or already seen skips the write.
            if (newStatus == MomentumTaskStatus.Seen)
            {
                if (task.IsComplete || task.SeenUtc != null)
                    return true; // already seen / terminal
            }

            try
            {
                var nowUtc = DateTime.UtcNow;
                var updates = new Dictionary<string, object>
                {
                    ["status"] = newStatus.ToString()
                };
                switch (newStatus)
                {
                    case MomentumTaskStatus.Seen:
                        updates["seenUtc"] = nowUtc;
                        break;
                    case MomentumTaskStatus.Done:
                        updates["doneUtc"] = nowUtc;
                        updates["kanbanStatus"] = "Done";
                        break;
                    case MomentumTaskStatus.Dismissed:
                        updates["dismissedUtc"] = nowUtc;
                        break;
                }
                var ok = patch(updates);
                if (ok)
                {
                    task.Status = newStatus.ToString();
                    if (newStatus == MomentumTaskStatus.Seen)     task.SeenUtc     = nowUtc;
                    if (newStatus == MomentumTaskStatus.Done)
                    {
                        task.DoneUtc       = nowUtc;
                        task.KanbanStatus  = "Done";
                    }
                    if (newStatus == MomentumTaskStatus.Dismissed) task.DismissedUtc = nowUtc;
                }
                return ok;
            }
            catch (Exception ex)
            {
                Logger.Warn($"TaskListener.UpdateTaskStatus({newStatus}) failed for {task.Id}", ex);
                return false;
            }
        }

        /// <summary>
        /// Single-shot GET of my tasks. Done and Dismissed tasks are left out unless
        /// requested. Returns an empty list on error so callers never get null.
        /// </summary>
        public List<TaskRecord> ListMyTasks(bool includeDone = false, bool includeDismissed = false)
        {
            var result = new List<TaskRecord>();
            var me = _currentUser?.Invoke();
            if (string.IsNullOrWhiteSpace(me)) return result;
            List<FirebaseSync.TaskQueryResult> all;
            try { all = _firebase.QueryTasksByAssigneeAsync(me).GetAwaiter().GetResult(); }
            catch (Exception ex) { Logger.Warn("TaskListener.ListMyTasks query failed", ex); return result; }
            return Arrange(all.Select(r => r.Task), includeDone, includeDismissed);
        }

        /// <summary>The task list's filter and order, shared with the shared-folder TaskPoller.</summary>
        internal static List<TaskRecord> Arrange(IEnumerable<TaskRecord> tasks, bool includeDone, bool includeDismissed)
        {
            var result = new List<TaskRecord>();
            foreach (var task in tasks)
            {
                if (task == null) continue;
                var s = task.GetStatus();
                if (!includeDone      && s == MomentumTaskStatus.Done)      continue;
                if (!includeDismissed && s == MomentumTaskStatus.Dismissed) continue;
                result.Add(task);
            }
            // Sort: higher priority first, then earliest due date (none last), then
            // oldest createdUtc.
            result.Sort((a, b) =>
            {
                int pa = PriRank(a.Priority);
                int pb = PriRank(b.Priority);
                if (pa != pb) return pb - pa;
                var dueA = a.DueUtc ?? DateTime.MaxValue;
                var dueB = b.DueUtc ?? DateTime.MaxValue;
                var cmp = dueA.CompareTo(dueB);
                if (cmp != 0) return cmp;
                return a.CreatedUtc.CompareTo(b.CreatedUtc);
            });
            return result;
        }

        private static int PriRank(string p)
        {
            if (string.Equals(p, "High", StringComparison.OrdinalIgnoreCase)) return 2;
            if (string.Equals(p, "Low", StringComparison.OrdinalIgnoreCase))  return 0;
            return 1; // Medium + unknown values → middle tier.
        }

        /// <summary>
        /// Snooze a task for the given span by writing snoozeUntilUtc only; the reminder
        /// time is left untouched.
        /// </summary>
        public bool SnoozeTask(TaskRecord task, TimeSpan snoozeFor)
        {
            if (task == null || string.IsNullOrEmpty(task.Id)) return false;
            try
            {
                var until = DateTime.UtcNow.Add(snoozeFor);
                // Single-field patch: snoozeUntilUtc only.
                var ok = _firebase.PatchTaskAsync(task.Id, new Dictionary<string, object>
                {
                    ["snoozeUntilUtc"] = until
                }).GetAwaiter().GetResult();
                if (ok)
                {
                    task.SnoozeUntilUtc = until;
                    Logger.Info($"TaskListener: snoozed '{task.Title}' for {snoozeFor.TotalMinutes:F0}min");
                }
                return ok;
            }
            catch (Exception ex)
            {
                Logger.Warn("TaskListener.SnoozeTask failed for " + task.Id, ex);
                return false;
            }
        }
    }
}
