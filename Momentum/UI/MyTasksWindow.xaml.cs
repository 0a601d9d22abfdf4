/*
 * Shows the current user's tasks in a WPF window, grouped by project, with actions to complete,
 * dismiss, snooze, start and stop work, flag a revision, or open a rejection attachment.
 * ShowOrFocus moves onto the UI dispatcher, creates or reuses the one shared window, sets its
 * status filter and calls Refresh. Refresh reads tasks through _app.Tasks, applies the status and
 * this-model filters, and rebuilds ProjectGroupVm and TaskRowVm objects into _groups, which is
 * bound to ProjectsList. Row buttons carry the task id in Tag; handlers look it up with FindTask
 * among the rows shown, call the app or task service, then Refresh again. A 30-second timer also
 * refreshes, and closing the window stops it and releases the shared instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Momentum.Core;

namespace Momentum.UI
{
    /// <summary>
    /// My Momentum: the tasks assigned to the current Autodesk user, grouped by project.
    /// </summary>
    public partial class MyTasksWindow : Window
    {
        /// <summary>
        /// One project's header plus its rows, bound as an item of ProjectsList; Refresh builds
        /// fresh instances every time instead of updating existing ones.
        /// </summary>
        public sealed class ProjectGroupVm
        {
            public string Name { get; set; }
            public string CountLabel { get; set; }
            public ObservableCollection<TaskRowVm> Tasks { get; set; }
        }

        /// <summary>
        /// Display snapshot of one TaskRecord: every label, brush and visibility is computed once
        /// in the constructor, so time-based badges such as "due in" or "snoozed" change only when
        /// Refresh rebuilds the rows.
        /// </summary>
        public sealed class TaskRowVm
        {
            public TaskRecord Source { get; }
            /// <summary>
            /// FindTask matches button Tag strings against this id.
            /// </summary>
            public string Id { get { return Source.Id; } }
            public string Title { get; }
            public string Body { get; }
            public Visibility BodyVisibility { get; }
            public string MetaLine { get; }
            public string PriorityBadge { get; }
            public Brush PriorityBrush { get; }
            public string DueBadge { get; }
            public Brush DueBrush { get; }
            public string StatusBadge { get; }
            public Brush StatusBrush { get; }
            public string RejectLine { get; }
            public Visibility RejectVisibility { get; }
            public Visibility AttachVisibility { get; }
            public string ScopeLine { get; }
            /// <summary>
            /// Read from Source on every access, so it is false for completed or dismissed tasks.
            /// </summary>
            public bool CanStart
            {
                get
                {
                    return !Source.IsComplete && Source.GetStatus() != MomentumTaskStatus.Dismissed;
                }
            }
            /// <summary>
            /// Known ScopeStatus codes map to labels and any other value becomes "Unclassified",
            /// while an unknown WorkReason passes through as is. For example, "OutOfScope", blank
            /// cost code, "Rework", no reference, change order "CO-7" with status "None" gives "Out
            /// of Scope | Cost code: Unassigned | Internal rework | Change order: CO-7 (No stage
            /// selected)". RefreshTracking reuses this for the active task.
            /// </summary>
            public static string DescribeScope(TaskRecord t)
            {
                string state = t.ScopeStatus == "ScopeReview" ? "Scope Review"
                    : t.ScopeStatus == "OutOfScope" ? "Out of Scope"
                    : t.ScopeStatus == "InScope" ? "In Scope"
                    : "Unclassified";
                string reason = t.WorkReason == "ClientRequest" ? "Client request"
                    : t.WorkReason == "Original" ? "Original work"
                    : t.WorkReason == "Rework" ? "Internal rework"
                    : t.WorkReason;
                return state + " | Cost code: " + (String.IsNullOrWhiteSpace(t.CostCode) ? "Unassigned" : t.CostCode) +
                    " | " + reason + (String.IsNullOrWhiteSpace(t.RevisionReference) ? "" : " | Ref: " + t.RevisionReference) +
                    (String.IsNullOrWhiteSpace(t.ChangeOrderId)
                        ? " | Change order: Not set"
                        : " | Change order: " + t.ChangeOrderId + " (" +
                          (String.IsNullOrWhiteSpace(t.ChangeOrderStatus) || t.ChangeOrderStatus == "None" ? "No stage selected" : t.ChangeOrderStatus) + ")");
            }
            public TaskRowVm(TaskRecord t)
            {
                Source = t;
                // The free-text scope reason goes on its own line, only when it is not blank.
                ScopeLine = DescribeScope(t) + (String.IsNullOrWhiteSpace(t.ScopeReason) ? "" : "\n" + t.ScopeReason);
                if(t.IsRejected)
                {
                    RejectLine = "Rejected" + (String.IsNullOrWhiteSpace(t.RejectedBy) ? "" : " by " + t.RejectedBy) +
                                 (String.IsNullOrWhiteSpace(t.RejectReason) ? "" : ": " + t.RejectReason);
                    RejectVisibility = Visibility.Visible;
                    // Needs both ids, the same condition OnViewAttachmentClick checks before
                    // fetching the file link.
                    AttachVisibility = (String.IsNullOrEmpty(t.RejectFileId) || String.IsNullOrEmpty(t.ProjectId))
                        ? Visibility.Collapsed : Visibility.Visible;
                }
                else
                {
                    RejectLine = "";
                    RejectVisibility = Visibility.Collapsed;
                    AttachVisibility = Visibility.Collapsed;
                }
                Title = String.IsNullOrWhiteSpace(t.Title) ? "(untitled)" : t.Title;
                Body = t.Body ?? "";
                // Tests the raw Body, so a whitespace-only body is hidden even though Body still
                // holds it.
                BodyVisibility = String.IsNullOrWhiteSpace(t.Body) ? Visibility.Collapsed : Visibility.Visible;
                string from = String.IsNullOrWhiteSpace(t.CreatedBy) ? "Dashboard" : t.CreatedBy;
                // Creation time is converted to local time and formatted with the current culture.
                MetaLine = "from " + from + " - " + t.CreatedUtc.ToLocalTime().ToString("MMM d h:mm tt");
                // A missing priority counts as Normal; the value is trimmed and lower-cased, so "
                // HIGH " matches "high", and anything other than high or low shows no badge.
                switch((t.Priority ?? "Normal").Trim().ToLowerInvariant())
                {
                    case "high": PriorityBadge = "High"; PriorityBrush = new SolidColorBrush(Color.FromRgb(220, 38, 38)); break;
                    case "low": PriorityBadge = "Low"; PriorityBrush = new SolidColorBrush(Color.FromRgb(168, 162, 158)); break;
                    default: PriorityBadge = ""; PriorityBrush = new SolidColorBrush(Color.FromRgb(120, 113, 108)); break;
                }
                // A frozen brush is immutable, so WPF skips change tracking for it and it can be
                // read from any thread.
                Freeze(PriorityBrush);
                if(t.DueUtc.HasValue)
                {
                    var localDue = t.DueUtc.Value.ToLocalTime();
                    // Both sides are local time. Due in 40 minutes gives "due in 40m", in 90
                    // minutes "due in 1h" (the int cast truncates 1.5), in 30 hours a
                    // month-and-day date, and anything past gives "Overdue" with the overdue
                    // brush.
                    TimeSpan left = localDue - DateTime.Now;
                    DueBadge = left.TotalMinutes < 0 ? "Overdue"
                        : left.TotalHours < 24 ? "due in " + (left.TotalHours < 1 ? ((int)left.TotalMinutes) + "m" : ((int)left.TotalHours) + "h")
                        : "due " + localDue.ToString("MMM d");
                    DueBrush = new SolidColorBrush(left.TotalMinutes < 0
                        ? Color.FromRgb(185, 28, 28)
                        : Color.FromRgb(180, 83, 9));
                }
                else
                {
                    DueBadge = "";
                    DueBrush = new SolidColorBrush(Color.FromRgb(168, 162, 158));
                }
                Freeze(DueBrush);
                // Precedence: rejected and not complete first, then done, dismissed, snoozed (only
                // while the snooze end is still ahead of now), seen, and otherwise new.
                if(t.IsRejected && !t.IsComplete)
                {
                    StatusBadge = "rejected";
                    StatusBrush = new SolidColorBrush(Color.FromRgb(185, 28, 28));
                }
                else if(t.IsComplete) { StatusBadge = "done"; StatusBrush = new SolidColorBrush(Color.FromRgb(22, 163, 74)); }
                else if(t.DismissedUtc.HasValue) { StatusBadge = "dismissed"; StatusBrush = new SolidColorBrush(Color.FromRgb(185, 28, 28)); }
                else if(t.SnoozeUntilUtc.HasValue && t.SnoozeUntilUtc.Value > DateTime.UtcNow) { StatusBadge = "snoozed"; StatusBrush = new SolidColorBrush(Color.FromRgb(2, 132, 199)); }
                else if(t.SeenUtc.HasValue) { StatusBadge = "seen"; StatusBrush = new SolidColorBrush(Color.FromRgb(14, 165, 233)); }
                else { StatusBadge = "new"; StatusBrush = new SolidColorBrush(Color.FromRgb(180, 83, 9)); }
                Freeze(StatusBrush);
            }
            /// <summary>
            /// Freeze throws on a brush that cannot be frozen, hence the CanFreeze check.
            /// </summary>
            static void Freeze(Brush b) { if(b.CanFreeze) b.Freeze(); }
        }

        /// <summary>
        /// One window per process: _gate guards creating the instance in ShowOrFocusCore and
        /// clearing it in the Closed handler.
        /// </summary>
        private static readonly object _gate = new object();
        private static MyTasksWindow _instance;

        public static void ShowOrFocus(TrackerApplication app) { ShowOrFocus(app, null); }

        /// <summary>
        /// statusFilter is null, "review", "done" or "rejected". From a non-UI thread the call
        /// blocks in Invoke until the window is shown; if no dispatcher can be found it only logs a
        /// warning.
        /// </summary>
        public static void ShowOrFocus(TrackerApplication app, string statusFilter)
        {
            if(app == null) { Logger.Warn("MyTasksWindow.ShowOrFocus: app is null"); return; }
            var dispatcher = TrackerApplication.UiDispatcher ?? Application.Current?.Dispatcher;
            if(dispatcher == null) { Logger.Warn("MyTasksWindow.ShowOrFocus: no dispatcher available — cannot open window"); return; }
            if(dispatcher.CheckAccess()) ShowOrFocusCore(app, statusFilter);
            else dispatcher.Invoke((Action)(() => ShowOrFocusCore(app, statusFilter)));
        }

        private static void ShowOrFocusCore(TrackerApplication app, string statusFilter)
        {
            try
            {
                lock (_gate)
                {
                    // A new window is built when there is none or the existing one is not loaded.
                    if (_instance == null || !_instance.IsLoaded)
                    {
                        _instance = new MyTasksWindow(app);
                        // Parent to the Revit main window so it stays above it.
                        new WindowInteropHelper(_instance).Owner =
                            Process.GetCurrentProcess().MainWindowHandle;
                    }
                    // Set before Refresh so the list and heading use it; each call replaces the
                    // previous filter, and null means no filter.
                    _instance._statusFilter = statusFilter;
                    _instance.Show();
                    _instance.Activate();
                    _instance.Refresh();
                }
            }
            catch (Exception ex) { Logger.Warn("MyTasksWindow.ShowOrFocus: open failed", ex); }
        }

        private readonly TrackerApplication _app;
        private readonly ObservableCollection<ProjectGroupVm> _groups = new ObservableCollection<ProjectGroupVm>();
        private readonly DispatcherTimer _refresh;
        /// <summary>
        /// Defaults to showing completed tasks; the same value is passed as both ListMyTasks
        /// arguments.
        /// </summary>
        private bool _showDone = true;
        private bool _thisModelOnly;
        private string _statusFilter;

        /// <summary>
        /// The constructor does not load tasks; ShowOrFocusCore calls Refresh right after. The
        /// subscription keeps the tracking label in step with the active task until Closed removes
        /// it.
        /// </summary>
        private MyTasksWindow(TrackerApplication app)
        {
            _app = app;
            InitializeComponent();
            ProjectsList.ItemsSource = _groups;
            _app.WorkContextChanged += RefreshTracking;
            RefreshTracking();

            // DispatcherTimer ticks on this window's UI thread, so Refresh can touch controls
            // directly.
            _refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            _refresh.Tick += delegate { Refresh(); };
            _refresh.Start();

            Closed += delegate
            {
                _refresh.Stop();
                _app.WorkContextChanged -= RefreshTracking;
                // Clearing under the lock makes the next ShowOrFocus build a new window, not reuse
                // a closed one.
                lock (_gate) { _instance = null; }
            };
        }

        /// <summary>
        /// Builds the sync and identity status text first, then rebuilds the task list; each step
        /// is skipped or given fallback text when the matching service on _app is null.
        /// </summary>
        public void Refresh()
        {
            SessionSyncLbl.Text = _app?.Firebase?.SessionSyncStatus ?? "Cloud sync is not configured.";
            if(_app?.Firebase == null) SessionSyncLbl.Text += " Use Connect Momentum to sign in through your browser.";
            if(!String.IsNullOrEmpty(_app?.Connection?.Store.Problem)) SessionSyncLbl.Text += " " + _app.Connection.Store.Problem;
            string persistence = _app?.Log?.PersistenceStatus;
            // The persistence status is put in front, so it reads before the sync text.
            if(!String.IsNullOrWhiteSpace(persistence)) SessionSyncLbl.Text = persistence + " " + SessionSyncLbl.Text;
            else if(_app?.Firebase == null && _app?.Log != null) SessionSyncLbl.Text += " Latest session saved locally.";
            if(_app != null) SessionSyncLbl.Text += "\n" + _app.TrackingPolicyStatus;
            if(_app?.Firebase != null) SessionSyncLbl.Text += "\n" + _app.Firebase.CaptureSyncStatus;
            CaptureIdentityText.Text = _app?.Firebase?.CaptureIdentityDetails
                ?? "Cloud connection is not configured. No company, employee, seat or device approval is confirmed. This session remains local and unverified.";
            RefreshTracking();
            // Without a task service the list is emptied and the reason goes into the subheader.
            if (_app?.Tasks == null) { ShowEmpty("Task tracking is not configured."); return; }
            List<TaskRecord> mine;
            // The "done" filter forces completed tasks into the read even when the Show done box
            // is unchecked, since that filter keeps only completed ones.
            try { bool includeCompleted = _showDone || _statusFilter == "done"; mine = _app.Tasks.ListMyTasks(includeCompleted, includeCompleted); }
            catch (Exception ex) { Logger.Warn("MyTasksWindow.Refresh failed", ex); ShowEmpty("Couldn't read tasks: " + ex.Message); return; }
            // Status filters run here on the fetched list; "review" keeps incomplete tasks whose
            // KanbanStatus is "Review" in any letter case.
            if(_statusFilter == "review") mine = mine.Where(t => !t.IsComplete && string.Equals(t.KanbanStatus, "Review", StringComparison.OrdinalIgnoreCase)).ToList();
            else if(_statusFilter == "done") mine = mine.Where(t => t.IsComplete).ToList();
            else if(_statusFilter == "rejected") mine = mine.Where(t => t.IsRejected && !t.IsComplete).ToList();
            _app.Projects?.GetProjectsCached();

            // Project records keyed by id, ignoring case; ResolveName falls back to them when the
            // project service has no name.
            var projects = ProjectRecord.LoadAll(_app.Settings?.SharedProjectsDir)
                .ToDictionary(p => p.Id, p => p, StringComparer.OrdinalIgnoreCase);
            var activePid = _app.ActiveLinkedProjectId;
            if(ThisModelBox != null)
            {
                // The checkbox can only be used while the open model is linked to a project.
                ThisModelBox.IsEnabled = !string.IsNullOrEmpty(activePid);
                ThisModelBox.ToolTip = string.IsNullOrEmpty(activePid) ? "The open model isn't linked to a Momentum project yet" : "Show only tasks for " + (ResolveName(activePid, projects) ?? "this project");
            }
            // The this-model filter is ignored while no project is linked, even if the box stays
            // checked; the id match is case-sensitive.
            if(_thisModelOnly && !string.IsNullOrEmpty(activePid))
                mine = mine.Where(t => string.Equals(t.ProjectId ?? "", activePid, StringComparison.Ordinal)).ToList();

            _groups.Clear();
            if (mine.Count == 0)
            {
                EmptyPanel.Visibility = Visibility.Visible;
                ProjectsList.Visibility = Visibility.Collapsed;
            }
            else
            {
                EmptyPanel.Visibility = Visibility.Collapsed;
                ProjectsList.Visibility = Visibility.Visible;
                foreach (var grp in mine.GroupBy(t => t.ProjectId ?? "")
                                        .OrderBy(g => string.Equals(g.Key, activePid ?? "\u0000", StringComparison.Ordinal) ? 0 : !string.IsNullOrEmpty(g.Key) ? 1 : 2)
                                        .ThenBy(g => ResolveName(g.Key, projects), StringComparer.OrdinalIgnoreCase))
                {
                    // New view models on every refresh, so FindTask always sees the latest
                    // snapshot.
                    _groups.Add(new ProjectGroupVm {
                        Name = ResolveName(grp.Key, projects),
                        CountLabel = grp.Count() + " task" + (grp.Count() == 1 ? "" : "s"),
                        Tasks = new ObservableCollection<TaskRowVm>(grp.Select(t => new TaskRowVm(t)))
                    });
                }
            }
            string heading = _statusFilter == "review" ? "Tasks in review" : _statusFilter == "done" ? "Completed tasks" : _statusFilter == "rejected" ? "Rejected tasks" : "My tasks";
            // The count is taken after every filter.
            HeaderLbl.Text = heading + " (" + mine.Count + ")";
            // Falls back from user name to user id to the Windows account name.
            SubHeaderLbl.Text = "as " + (_app.Log?.AutodeskUserName ?? _app.Log?.AutodeskUserId ?? Environment.UserName);
            // "Show all" appears only while a status filter is active; OnShowAllClick clears it.
            if(ShowAllBtn != null) ShowAllBtn.Visibility = _statusFilter == null ? Visibility.Collapsed : Visibility.Visible;
        }

        void OnShowAllClick(object sender, RoutedEventArgs e) { _statusFilter = null; Refresh(); }

        /// <summary>Opens a rejected task's reference attachment in the browser,
        /// straight from the task row.</summary>
        void OnViewAttachmentClick(object sender, RoutedEventArgs e)
        {
            // The row's button Tag holds the task id.
            var taskId = (sender as Button)?.Tag as string;
            var task = string.IsNullOrEmpty(taskId) ? null : FindTask(taskId);
            var fb = _app?.Firebase;
            if(task == null || string.IsNullOrEmpty(task.RejectFileId) || string.IsNullOrEmpty(task.ProjectId) || fb == null)
                return;
            // The link is fetched off the UI thread; showing the message or launching the browser
            // is marshalled back through Dispatcher.Invoke. A null or empty link shows a warning.
            System.Threading.Tasks.Task.Run(async () =>
            {
                string url = await fb.GetProjectFileUrlAsync(task.ProjectId, task.RejectFileId);
                Dispatcher.Invoke((Action)(() =>
                {
                    if(string.IsNullOrEmpty(url))
                    {
                        MessageBox.Show(this, "Couldn't open the attachment — check the network and try again.",
                                        "Momentum", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    // UseShellExecute makes the OS open the URL in the default browser.
                    try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                    catch (Exception ex) { Logger.Warn("Open reject attachment failed", ex); }
                }));
            });
        }

        /// <summary>
        /// The message goes into SubHeaderLbl, which Refresh normally fills with the user name; the
        /// header is left as it was.
        /// </summary>
        private void ShowEmpty(string msg)
        {
            _groups.Clear();
            EmptyPanel.Visibility = Visibility.Visible;
            ProjectsList.Visibility = Visibility.Collapsed;
            SubHeaderLbl.Text = msg;
        }

        /// <summary>
        /// Lookup order: the project service name, then the loaded project records, then a
        /// shortened id. An unnamed id "abcdef123" gives "(unknown project abcdef…)"; an empty id
        /// gives "(no project)".
        /// </summary>
        private string ResolveName(string projectId, Dictionary<string, ProjectRecord> projects)
        {
            if (String.IsNullOrEmpty(projectId)) return "(no project)";
            var name = _app?.Projects?.NameOf(projectId);
            if (!String.IsNullOrEmpty(name)) return name;
            ProjectRecord p;
            if (projects.TryGetValue(projectId, out p) && !String.IsNullOrEmpty(p.Name)) return p.Name;
            string shortId = projectId.Length > 6 ? projectId.Substring(0, 6) + "…" : projectId;
            return "(unknown project " + shortId + ")";
        }

        void OnRefreshClick(object sender, RoutedEventArgs e)     { Refresh(); }
        void OnCloseClick(object sender, RoutedEventArgs e)       { Close(); }
        /// <summary>
        /// Each toggle stores its flag, then rebuilds the list.
        /// </summary>
        void OnToggleShowDone(object sender, RoutedEventArgs e)   { _showDone = ShowDoneBox.IsChecked == true; Refresh(); }
        void OnToggleThisModel(object sender, RoutedEventArgs e)  { _thisModelOnly = ThisModelBox.IsChecked == true; Refresh(); }

        void OnDoneClick(object sender, RoutedEventArgs e)        { Act(sender, MomentumTaskStatus.Done); }
        void OnDismissClick(object sender, RoutedEventArgs e)     { Act(sender, MomentumTaskStatus.Dismissed); }
        void OnSnooze15Click(object sender, RoutedEventArgs e)    { Snooze(sender, TimeSpan.FromMinutes(15)); }
        void OnSnooze1hClick(object sender, RoutedEventArgs e)    { Snooze(sender, TimeSpan.FromHours(1)); }

        /// <summary>
        /// A false result, or a null task service, shows a message and leaves work tracking alone;
        /// marking the task under active work as Done also stops tracking. Refresh runs in every
        /// case, success or not.
        /// </summary>
        void Act(object sender, MomentumTaskStatus status)
        {
            var btn = sender as Button;
            var taskId = btn == null ? null : btn.Tag as string;
            if (string.IsNullOrEmpty(taskId)) return;
            var task = FindTask(taskId);
            if (task == null) return;
            try
            {
                if(_app.Tasks?.UpdateTaskStatus(task, status) != true)
                {
                    MessageBox.Show(this, "The task update was not saved. Check your connection and try again.", "Momentum");
                    return;
                }
                if(status == MomentumTaskStatus.Done && _app.ActiveWorkTask?.Id == task.Id)
                    _app.StopTaskWork();
            }
            catch (Exception ex) { Logger.Warn("MyTasks " + status + " failed", ex); MessageBox.Show(this, "The task update was not saved. Try again.", "Momentum"); }
            Refresh();
        }

        /// <summary>
        /// Same shape as Act: failures show a message, and Refresh always runs afterward.
        /// </summary>
        void Snooze(object sender, TimeSpan dur)
        {
            var btn = sender as Button;
            var taskId = btn == null ? null : btn.Tag as string;
            if (string.IsNullOrEmpty(taskId)) return;
            var task = FindTask(taskId);
            if (task == null) return;
            try { if(_app.Tasks?.SnoozeTask(task, dur) != true) MessageBox.Show(this, "The snooze was not saved. Check your connection and try again.", "Momentum"); }
            catch (Exception ex) { Logger.Warn("MyTasks snooze failed", ex); MessageBox.Show(this, "The snooze was not saved. Try again.", "Momentum"); }
            Refresh();
        }

        /// <summary>
        /// Linear search of the rows shown; returns the record from the last Refresh, or null if
        /// the task is no longer listed.
        /// </summary>
        private TaskRecord FindTask(string id)
        {
            foreach (var g in _groups)
                foreach (var row in g.Tasks)
                    if (row.Id == id) return row.Source;
            return null;
        }

        /// <summary>
        /// Called from Refresh and on WorkContextChanged; the Stop button is enabled only while a
        /// task is being tracked.
        /// </summary>
        private void RefreshTracking()
        {
            var task = _app.ActiveWorkTask;
            TrackingLbl.Text = task == null
                ? "No task selected. Start work on a task to record its cost code and scope from that point forward."
                : "Tracking: " + task.Title + "\n" + TaskRowVm.DescribeScope(task);
            StopWorkBtn.IsEnabled = task != null;
        }

        private void OnStartWorkClick(object sender, RoutedEventArgs e)
        {
            var id = (sender as Button)?.Tag as string;
            // FindTask may return null; the result goes to StartTaskWork as is, and a false return
            // shows the error text it reports.
            var task = FindTask(id);
            string error;
            if(!_app.StartTaskWork(task, out error))
                MessageBox.Show(this, error, "Momentum");
        }

        private void OnStopWorkClick(object sender, RoutedEventArgs e) { _app.StopTaskWork(); }

        /// <summary>
        /// Needs a cloud connection, then takes title, reason and reference from the scope dialog.
        /// The button is disabled while awaiting. Once the revision is created, pending task
        /// results are cleared when Tasks is a TaskListener, work moves from the old task to the
        /// revision, and the list refreshes; any exception shows its message, and finally
        /// re-enables the button.
        /// </summary>
        private async void OnFlagRevisionClick(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var task = FindTask(button?.Tag as string);
            if(task == null) return;
            if(_app.Firebase == null) { MessageBox.Show(this, "Connect Momentum to your workspace before flagging a revision for review.", "Momentum"); return; }
            var window = new ScopeReviewWindow(task) { Owner = this };
            if(window.ShowDialog() != true) return;
            if(button != null) button.IsEnabled = false;
            try
            {
                var revision = await _app.Firebase.CreateTaskRevisionAsync(task, window.RevisionTitle, window.Reason, window.Reference);
                (_app.Tasks as TaskListener)?.InvalidatePendingResults();
                _app.StopTaskWork();
                string error;
                if(!_app.StartTaskWork(revision, out error)) MessageBox.Show(this, "Revision created. " + error, "Momentum");
                Refresh();
            }
            catch(Exception ex) { Logger.Warn("Create revision failed", ex); MessageBox.Show(this, ex.Message, "Momentum", MessageBoxButton.OK, MessageBoxImage.Warning); }
            finally { if(button != null) button.IsEnabled = true; }
        }
    }
}
