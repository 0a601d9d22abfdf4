using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using ApplicationServices = Autodesk.Revit.ApplicationServices;
using Momentum.Commands;
using Momentum.Core;
using Momentum.UI;
using System.Threading.Tasks;

namespace Momentum
{
    /// <summary>
    /// Startup/shutdown wiring, the Revit document/view/idling handlers,
    /// project-link resolution and report sending.
    /// </summary>
    public class TrackerApplication : IExternalApplication
    {
        /// <summary>Set in OnStartup so the Ribbon panel and the IExternalCommands (which all
        /// run on Revit's thread) can reach the broker + connection-recovery paths. Static so
        /// OpenSheetsCommand can read Firebase.Broker without threading it through every entry point.</summary>
        public static TrackerApplication Current { get; private set; }

        /// <summary>The Revit window thread. Wizard apply, Sync now sign-in, session replacement,
        /// durable writes, and all Revit handlers use this affinity.</summary>
        public static System.Windows.Threading.Dispatcher UiDispatcher { get; private set; }
        private System.DateTime _nextAutoSendUtc = System.DateTime.MaxValue;
        private System.DateTime _lastIdleTickUtc = System.DateTime.MinValue;
        private System.DateTime _lastDailySentDate = System.DateTime.MinValue; // local date last sent
        private System.DateTime _lastSyncRetryUtc = System.DateTime.MinValue;
        private System.DateTime _lastOpenViewsUtc = System.DateTime.MinValue;
        private System.DateTime _lastLinkResolveUtc = System.DateTime.MinValue;

        // Remembered doc→project resolutions + invite-once-per-doc, so opening a
        // project's model later still resolves (a model only needs to carry the
        // Momentum link once — SaveAs / central-sync carries it to the rest).
        private readonly Dictionary<string, string> _docLinkCache =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _invitedDocs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly ProjectPublicationSchedule _projectPublication = new ProjectPublicationSchedule();
        private readonly List<ActivityLog> _retainedConnectionLogs = new List<ActivityLog>();

        /// <summary>Shared activity accumulator. Most recent session.</summary>
        public ActivityLog Log { get; private set; }

        /// <summary>Inactivity tracker.</summary>
        public InactivityMonitor Idle { get; private set; }

        /// <summary>Rollup of elements added or modified in this session.</summary>
        public ElementTouchLog Touches { get; private set; }

        /// <summary>Loaded settings (SMTP, recipients, cadence).</summary>
        public TrackerSettings Settings { get; private set; }

        internal BrowserConnectionService Connection { get; private set; }
        /// <summary>Connection-governed tracking policy captured for this Revit session.
        /// A dashboard change requires Revit restart to reconfigure the session observer.</summary>
        public CapturedTrackingPolicy TrackingPolicy { get; private set; }

        /// <summary>Inactivity threshold governed by the active browser connection.</summary>
        public int EffectiveInactivityMinutes => TrackingPolicy?.InactivityMinutes ?? 10;

        /// <summary>Human-readable policy state for the monitoring dialog.</summary>
        public string TrackingPolicyStatus => (Firebase?.Broker.DescribeTrackingPolicy(TrackingPolicy)) ??
            "Local tracking: " + EffectiveInactivityMinutes + "-minute inactivity threshold for this Revit session. Changes apply after Revit restarts.";

        /// <summary>The active connection's task queue — the Firestore listener in broker
        /// mode (tasks are assigned by Momentum Workspace now), or the old share-file poller
        /// when a local Settings.SharedTasksDir is configured. Exposed as the ITaskQueue
        /// interface so the My Tasks window / leads panel work unchanged with either.</summary>
        public ITaskQueue Tasks { get; private set; }

        /// <summary>The active Firebase sync client (null when no tenant-api-key.txt is
        /// on this machine).</summary>
        public FirebaseSync Firebase { get; private set; }

        /// <summary>Live schedule popups (schedule_items milestones → modal with the current PDF).</summary>
        public ScheduleListener Schedule { get; private set; }

        /// <summary>Project id→name cache for the task-history window.</summary>
        public ProjectResolver Projects { get; private set; }

        /// <summary>
        /// The Momentum project id stamped on the currently ACTIVE model (its Extensible
        /// Storage link, or a name match), or null for an unlinked model. The Momentum
        /// panel reads this: it shows only that project's drawings/checklist, and when
        /// the active model isn't linked (ActiveDocUnlinked) it offers to link one.
        /// </summary>
        public string ActiveLinkedProjectId { get; private set; }

        /// <summary>The modeler-selected task for the present Revit document only.
        /// Changing documents or sessions discards it.</summary>
        public TaskRecord ActiveWorkTask { get; private set; }
        /// <summary>Normalized task identity represented by ActiveWorkTask.</summary>
        string _activeWorkDetail;
        /// <summary>Present Revit document key that owns ActiveWorkTask.</summary>
        string _activeDocumentKey;
        /// <summary>Stable non-secret document identity used by companion observations.</summary>
        string _workDocumentGeneration;
        /// <summary>Present Revit document title retained for non-secret boundary attribution.</summary>
        string _activeDocumentName;
        /// <summary>Local companion window and fresh cursor-path observer.</summary>
        CompanionWorkObserver _companionWorkObserver;
        /// <summary>Ribbon task button whose label mirrors non-secret tracking state.</summary>
        PushButton _tasksButton;

        InactivityObservationTimer _idleTimer;
        WorkstationPresenceObserver _workstationObserver;
        MeetingActivityProbe _meetingObserver;
        ForegroundActivityObserver _foregroundObserver;
        string _dataDir;
        bool _hasActiveDoc;
        ExternalEvent _linkPickerEvent;
        bool _noticeChecked;
        bool _updatePrompted;
        UIControlledApplication _wiredApp;
        ApplicationServices.ControlledApplication _wiredCtrl;

        /// <summary>Fires after the modeler actually changes tracking state. Entry points retain their observer handler; My Tasks and Connection use this.</summary>
        public event Action WorkContextChanged;

        /// <summary>Starts accounting for an existing task through its normal activity rows.</summary>
        public bool StartTaskWork(TaskRecord task, out string error)
        {
            error = null;
            if (task == null || task.IsComplete || task.GetStatus() == MomentumTaskStatus.Dismissed) error = "Choose an open task to start work.";
            else if (string.IsNullOrEmpty(_activeDocumentKey) || string.IsNullOrEmpty(ActiveLinkedProjectId)) error = "Open a model linked to this task's Momentum project first.";
            else if (!string.Equals(task.ProjectId, ActiveLinkedProjectId, StringComparison.Ordinal)) error = "This task belongs to a different project. Open its linked model before starting work.";
            if (error != null) return false;
            Idle?.MarkActive();
            SetWorkTask(task);
            return true;
        }
        /// <summary>Ends only task-specific attribution.</summary>
        public void StopTaskWork() { if (ActiveWorkTask != null) SetWorkTask(null); }
        void SetWorkTask(TaskRecord task)
        {
            string detail = WorkContext.Detail(task);
            ActiveWorkTask = task;
            if (detail == _activeWorkDetail) return;
            _activeWorkDetail = detail;
            Log?.Append(ActivityEvent.Now(ActivityKind.WorkContextChanged, _activeDocumentName, detail));
            try { if (_tasksButton != null) { _tasksButton.ItemText = task == null ? "My\nTasks" : "Tracking\nTask"; _tasksButton.ToolTip = task == null ? "Open your Momentum task list" : "Tracking: " + task.Title; } }
            catch (Exception ex) { Logger.Warn("Task tracking ribbon update failed", ex); }
            NotifyWorkContextChanged();
        }
        void NotifyWorkContextChanged()
        {
            var handler = WorkContextChanged;
            if (handler == null) return;
            foreach (Action item in handler.GetInvocationList()) { try { item(); } catch (Exception ex) { Logger.Warn("Task display refresh failed; recording continues.", ex); } }
        }
        /// <summary>Updates the task being attributed from an accepted live/database projection. Does not re-post task_access.</summary>
        public void RefreshWorkTask(TaskRecord task)
        {
            if (ActiveWorkTask == null || task == null || task.Id != ActiveWorkTask.Id) return;
            if (task.IsComplete || task.GetStatus() == MomentumTaskStatus.Dismissed || !string.Equals(task.ProjectId, ActiveLinkedProjectId, StringComparison.Ordinal))
            { StopTaskWork(); return; }
            SetWorkTask(task);
        }
        /// <summary>Fast-field task queue hook.</summary>
        void OnTasksRefreshed(IReadOnlyList<TaskRecord> tasks)
        {
            if (ActiveWorkTask == null) return;
            foreach (TaskRecord task in tasks)
                if (task.Id == ActiveWorkTask.Id) { RefreshWorkTask(task); return; }
            StopTaskWork();
        }

        /// <summary>A change of active document ends task attribution and starts a new document identity.</summary>
        void ObserveActiveDocument(Document doc)
        {
            string key = doc == null ? null : DocKey(doc);
            if (string.Equals(key, _activeDocumentKey, StringComparison.OrdinalIgnoreCase)) return;
            StopTaskWork();
            _activeDocumentKey = key;
            _workDocumentGeneration = string.IsNullOrEmpty(key) ? null : Guid.NewGuid().ToString("N");
            _companionWorkObserver?.SetDocument(_workDocumentGeneration);
            _activeDocumentName = SafeDocName(doc);
            ActiveLinkedProjectId = null;
            _lastLinkResolveUtc = DateTime.MinValue;
            _lastOpenViewsUtc = DateTime.MinValue;
            _projectPublication.Request();
        }

        /// <summary>True when the active model has no Momentum project link (and
        /// goodwill-mode name matching found none) → the Momentum panel offers to
        /// link it rather than guess. Family docs and pre-fetch are exempt.</summary>
        public bool ActiveDocUnlinked { get; private set; }

        /// <summary>Re-calibrates the selected browser's current session before marking
        /// it active. Startup then remains purely offline; another connection requires
        /// calibration from every other visible, enabled browser. This then uses the normal
        /// restart path: synchronously close local durability, finish upload queues, optionally
        /// remember, publish as active, and start the observer/listener/project state for the
        /// chosen scope.
        /// </summary>
        internal async System.Threading.Tasks.Task<string> SyncConnectionAsync()
        {
            if (_connectionSyncing) return "A sync is already in progress.";
            if (UiDispatcher == null || !UiDispatcher.CheckAccess()) throw new InvalidOperationException("Sync must run on the Revit window thread.");
            _connectionSyncing = true;
            try
            {
                TenantTokenBroker current = Firebase?.Broker;
                TenantTokenBroker selected = await Connection.PrepareSyncAsync(current);
                if (selected == null)
                {
                    Log?.RequestPublication();
                    _projectPublication.Request();
                    Projects?.KickRefresh();
                    return Firebase == null ? "Sign in through Connect in browser, then select Sync now." :
                        "Sync requested. Momentum is sending saved activity. My Tasks shows when delivery is confirmed; open a model to appear in Live now.";
                }
                // Move already-closed local bytes before reconnect, then drain the old queue.
                Log.ForceSync();
                if (!Log.LocalRecordingDurable || _retainedConnectionLogs.Count > 0)
                    return "Local recording needs attention before changing connections. Your current recording continues. Check My Tasks and retry Sync after storage recovers.";
                ActivityLog previousLog = Log;
                FirebaseSync previousFirebase = Firebase;
                TaskRecord previousWork = ActiveWorkTask;
                string previousProject = ActiveLinkedProjectId;
                TenantTokenBroker active = current;
                bool localClosed = false; bool uploadsFinished = false;
                try
                {
                    _workstationObserver?.Dispose(); _workstationObserver = null;
                    _meetingObserver?.Dispose(); _meetingObserver = null;
                    _foregroundObserver?.Dispose(); _foregroundObserver = null;
                    _companionWorkObserver?.Dispose(); _companionWorkObserver = null;
                    _idleTimer?.Dispose(); _idleTimer = null; Idle?.Stop(); StopTaskWork();
                    previousLog.Append(ActivityEvent.Now(ActivityKind.SessionEnd, null, "Connection sync boundary"));
                    localClosed = previousLog.TryCloseLocalRecording();
                    if (localClosed)
                    {
                        // localClosed means chunks/session queues are durable. The bounded —
                        // not best-effort — coordination drains upload immutable captured chunks
                        // without delaying disk capture or the idle/presence worker.
                        previousFirebase?.FinishSessionSync(TimeSpan.FromSeconds(2));
                        previousFirebase?.FinishCaptureSync(TimeSpan.FromSeconds(2));
                        previousLog.FinishSharedSync(TimeSpan.FromSeconds(1));
                        uploadsFinished = (previousFirebase?.WaitForSessionSyncStop(TimeSpan.FromSeconds(1)) ?? true) &
                            (previousFirebase?.WaitForCaptureSyncStop(TimeSpan.FromSeconds(1)) ?? true) &
                            previousLog.WaitForSharedSyncStop(TimeSpan.FromSeconds(1));
                    }
                    else _retainedConnectionLogs.Add(previousLog);
                    // Preserve an immutable snapshot of the old scope until every old row and
                    // confirmed delivery state is durable. Never mutate a prior scope in place.
                    if (localClosed && uploadsFinished)
                    {
                        active = Connection.Store.ActivateAfterSessionClosed(current);
                        if (active?.QueueScope == selected.QueueScope) active = selected;
                    }
                }
                finally
                {
                    RestartConnectionRuntime(active, previousLog, localClosed ? null : previousFirebase);
                    if (active?.QueueScope == current?.QueueScope)
                    {
                        ActiveLinkedProjectId = previousProject;
                        Log.LinkedProjectId = previousProject;
                        if (previousWork != null) SetWorkTask(previousWork);
                    }
                }
                Connection.SetCurrentConnection(active);
                // A new queue scope or session boundary cannot depend on a slower display job.
                // Publish immediately; the pane still waits for its native modal transaction
                // safety gate before ready/navigation JavaScript can run.
                if (active?.QueueScope != selected.QueueScope)
                    return !localClosed ? "The previous session needs local storage recovery. Recording continues on its original connection; check My Tasks before retrying Sync." :
                        !uploadsFinished ? "Previous uploads are still finishing. Recording continues on its original connection. Wait briefly, then select Sync now again." :
                        Connection.Store.Problem;
                try { SheetPane.ResetConnection(); }
                catch (Exception ex) { Logger.Warn("Workspace pane refresh deferred; reopen the pane.", ex); }
                return "Connected without restarting Revit. Sync is sending this session's activity. My Tasks shows delivery status; Live now updates after activity from your open model is received.";
            }
            catch (Exception ex)
            {
                Logger.Warn("Connection sync could not complete; saved work retained.", ex);
                return "Sync could not finish. Saved work is retained. " + ex.Message;
            }
            finally { _connectionSyncing = false; }
        }

        bool _connectionSyncing;

        void RestartConnectionRuntime(TenantTokenBroker broker, ActivityLog previous, FirebaseSync retainedFirebase = null)
        {
            if (Tasks != null) Tasks.TasksRefreshed -= OnTasksRefreshed;
            Tasks = null; Schedule = null; Projects = null; ActiveWorkTask = null; _activeWorkDetail = null; ActiveLinkedProjectId = null; ActiveDocUnlinked = false;
            _docLinkCache.Clear(); _invitedDocs.Clear();
            _lastLinkResolveUtc = _lastIdleTickUtc = _lastOpenViewsUtc = _lastSyncRetryUtc = DateTime.MinValue;
            Firebase = retainedFirebase ?? FirebaseSync.FromBroker(broker);
            TrackingPolicy = CapturedTrackingPolicy.Start(broker?.TrackingPolicy, Firebase != null, Settings.InactivityMinutes, DateTime.UtcNow);
            string sessionPath = Path.Combine(_dataDir, "sessions", $"session-{DateTime.UtcNow:yyyy-MM-dd-HHmmss}Z-{Guid.NewGuid():N}.json");
            Log = new ActivityLog(sessionPath, Settings.SharedSessionsDir, Firebase, TrackingPolicy,
                new Dictionary<string, object> { ["user"] = Environment.UserName, ["machine"] = Environment.MachineName,
                    ["autodeskUserId"] = previous.AutodeskUserId, ["autodeskUserName"] = previous.AutodeskUserName, ["revitVersion"] = previous.RevitVersion })
            { AutodeskUserId = previous.AutodeskUserId, AutodeskUserName = previous.AutodeskUserName,
                AddinVersion = previous.AddinVersion, RevitVersion = previous.RevitVersion, RevitBuild = previous.RevitBuild }; Touches = new ElementTouchLog(); Log.Touches = Touches;
            Log.SetOpenViews(previous.OpenViews);
            StartInputObservers(); Idle = new InactivityMonitor(Log, TimeSpan.FromMinutes(EffectiveInactivityMinutes),
                () => _meetingObserver?.IsConfirmedMeeting == true, () => _foregroundObserver?.ConfirmedActivationUtc, () => _companionWorkObserver?.Current);
            StartWorkstationObservation();
            try { _idleTimer = new InactivityObservationTimer(Idle, () => TimeSpan.FromMinutes(EffectiveInactivityMinutes), ex => Logger.Warn("idle timer tick failed", ex)); }
            catch (Exception ex) { Logger.Warn("idle timer could not start; falling back to Idling", ex); }
            if (_hasActiveDoc && !string.IsNullOrEmpty(_activeDocumentName)) Log.Append(ActivityEvent.Now(ActivityKind.Present, _activeDocumentName, "Connection synced"));
            Func<string> idProvider = () => !string.IsNullOrWhiteSpace(Log.AutodeskUserId) ? Log.AutodeskUserId : Log.UserName + "@" + Log.MachineName;
            if (Firebase != null)
            { Tasks = new TaskListener(Firebase, idProvider, HandleNewTask); Projects = new ProjectResolver(Firebase); Projects.KickRefresh();
                ScheduleNoticeWindow.ProjectNameResolver = id => Projects?.NameOf(id);
                Schedule = new ScheduleListener(Firebase, items => ScheduleNoticeWindow.ShowItems(items), () => ActiveLinkedProjectId); }
            else if (!string.IsNullOrWhiteSpace(Settings.SharedTasksDir)) Tasks = new TaskPoller(Settings.SharedTasksDir, idProvider, HandleNewTask);
            if (Tasks != null) Tasks.TasksRefreshed += OnTasksRefreshed;
            _noticeChecked = false; _projectPublication.Request(); Log.ForceSync();
            Firebase?.NotifyCaptureBoundary();
            Connection.SetCurrentConnection(broker);
            NotifyWorkContextChanged();
        }

        public Result OnStartup(UIControlledApplication app)
        {
            try
            {
                Current = this;
                UiDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                _dataDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Momentum");
                try { Directory.CreateDirectory(_dataDir); } catch { }

                Logger.Init(Path.Combine(_dataDir, "logs"));
                Logger.Info("=== Momentum.OnStartup ===");
                Logger.Info($"UI dispatcher captured (thread={UiDispatcher?.Thread?.ManagedThreadId}, " +
                    $"hasShutdownStarted={UiDispatcher?.HasShutdownStarted}); " +
                    $"System.Windows.Application.Current={(System.Windows.Application.Current == null ? "null" : "non-null")}");

                Settings = TrackerSettings.Load();
                Logger.Info($"Settings loaded (configured={Settings.IsConfigured}, routes={Settings.RecipientRoutes.Count})");

                Connection = new BrowserConnectionService();
                var selectedBroker = Connection.Store.SelectAtStartup(FindLegacyBroker);
                Connection.SetCurrentConnection(selectedBroker);
                var firebase = FirebaseSync.FromBroker(selectedBroker);
                Firebase = firebase;
                TrackingPolicy = CapturedTrackingPolicy.Start(firebase?.Broker.TrackingPolicy, firebase != null, Settings.InactivityMinutes, DateTime.UtcNow);

                // SharedSessionsDir is an optional mirror of the same strict format.
                // The durable private copy is the local source of truth; the mirror is
                // forced-flushed, uses a .part switch, and does not hold Log.Sync.
                string sessionPath = Path.Combine(_dataDir, "sessions",
                    $"session-{DateTime.UtcNow:yyyy-MM-dd-HHmmss}Z-{Guid.NewGuid():N}.json");
                Log = new ActivityLog(sessionPath, Settings.SharedSessionsDir, firebase, TrackingPolicy,
                    new Dictionary<string, object>
                    {
                        ["user"] = Environment.UserName,
                        ["machine"] = Environment.MachineName,
                        ["autodeskUserId"] = "",
                        ["autodeskUserName"] = "",
                        ["revitVersion"] = TryRead(app.ControlledApplication, "VersionName") ?? ""
                    });
                // Stable rollout diagnostics only. No private/local file path, model path,
                // project link, account detail, or machine secret is written into this row.
                try { Log.AddinVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? ""; } catch { }
                StartInputObservers();
                Idle = new InactivityMonitor(Log, TimeSpan.FromMinutes(EffectiveInactivityMinutes),
                    () => _meetingObserver?.IsConfirmedMeeting == true, () => _foregroundObserver?.ConfirmedActivationUtc, () => _companionWorkObserver?.Current);
                StartWorkstationObservation();
                try { _idleTimer = new InactivityObservationTimer(Idle, () => TimeSpan.FromMinutes(EffectiveInactivityMinutes), ex => Logger.Warn("idle timer tick failed", ex)); }
                catch (Exception ex) { Logger.Warn("idle timer could not start; falling back to Idling only", ex); }
                Touches = new ElementTouchLog();
                Log.Touches = Touches;
                CaptureAutodeskIdentity(app);

                ScheduleNextAutoSend();
                StartUpdateCheck(app);
                Func<string> idProvider = () => Log == null ? null : (
                    !string.IsNullOrWhiteSpace(Log.AutodeskUserId) ? Log.AutodeskUserId :
                    !string.IsNullOrWhiteSpace(Log.UserName) ? Log.UserName + "@" + Log.MachineName : null);
                if (firebase != null)
                {
                    Tasks = new TaskListener(firebase, idProvider, HandleNewTask);
                    Logger.Info("TaskListener active (Firestore broker mode, poll=5s)");
                    Projects = new ProjectResolver(firebase);
                    Projects.KickRefresh();
                    ScheduleNoticeWindow.ProjectNameResolver = id => Projects?.NameOf(id);
                    Schedule = new ScheduleListener(firebase, items => ScheduleNoticeWindow.ShowItems(items),
                        () => ActiveLinkedProjectId);
                    Logger.Info("ScheduleListener active (schedule milestone popups, project-scoped)");
                }
                else if (!string.IsNullOrWhiteSpace(Settings.SharedTasksDir))
                {
                    Tasks = new TaskPoller(Settings.SharedTasksDir, idProvider, HandleNewTask);
                    Logger.Info("TaskPoller watching " + Settings.SharedTasksDir);
                }

                if (Tasks != null) Tasks.TasksRefreshed += OnTasksRefreshed;
                try { _linkPickerEvent = ExternalEvent.Create(new LinkPickerHandler()); }
                catch (Exception ex) { Logger.Warn("Link picker event create failed", ex); }

                try
                {
                    var panel = SheetPane.Instance;
                    app.RegisterDockablePane(SheetPane.PaneId, "Momentum Sheets", panel);
                    panel.RegisterApiContext();
                    panel.BindHandler(OpenSheetsCommand.HandleBridgeMessage);
                }
                catch (Exception ex) { Logger.Warn("Sheet pane registration failed", ex); }

                BuildRibbon(app);
                WireEvents(app);
            }
            catch (Exception ex)
            {
                Logger.Error("OnStartup failed", ex);
            }
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication app)
        {
            try
            {
                // SILENT UPDATE — the one place that applies a staged update, and the only place
                // it's safe to. The installer swaps this very DLL, so running it while Revit is
                // open would either fail (file locked) or leave the running session on the broken
                // add-in that's mid-swap. We're already closing, so updating costs nothing: start
                // the staged installer here and the file swap happens against a dead process.
                // No UI here — there's no window to show, and the installer runs fully headless.
                try
                {
                    if (AddinUpdateService.InstallOnExit && AddinUpdateService.UpdateReady)
                        AddinUpdateService.RunStagedInstaller(closeRevitNow: false);
                }
                catch (Exception ex) { Logger.Warn("OnShutdown: update hand-off failed", ex); }

                UnwireEvents();
                _workstationObserver?.Dispose(); _workstationObserver = null;
                _meetingObserver?.Dispose(); _meetingObserver = null;
                _foregroundObserver?.Dispose(); _foregroundObserver = null;
                _companionWorkObserver?.Dispose(); _companionWorkObserver = null;
                _idleTimer?.Dispose(); _idleTimer = null; Idle?.Stop(); StopTaskWork();
                Log?.Append(ActivityEvent.Now(ActivityKind.SessionEnd, null, "Revit closing"));
                if (Firebase != null && !Firebase.FinishSessionSync(TimeSpan.FromSeconds(3)))
                    Logger.Warn("Final session upload is pending. The durable queue will retry on the next Revit startup.");
                if (Firebase != null && !Firebase.FinishCaptureSync(TimeSpan.FromSeconds(2)))
                    Logger.Warn("Permanent accounting delivery is pending. Its immutable chunks remain local for retry.");

                if (Log != null && !Log.FinishSharedSync(TimeSpan.FromSeconds(2)))
                    Logger.Warn("Final shared-folder copy is pending. The durable queue will retry on the next Revit startup.");

                // Send-on-close: build + send the report inline with a 6s guard so
                // Revit doesn't hang waiting on a slow SMTP.
                if (Settings != null && Settings.SendOnRevitClose && Settings.IsConfigured)
                {
                    var report = ReportBuilder.Build(Log, Settings.IncludeEventTimeline, "Revit close");
                    var t = Task.Run(() => EmailSender.Send(Settings, Log?.AutodeskUserId, report.Subject, report.Html, report.PlainText, connectTimeoutMs: 5000));
                    if (!t.Wait(TimeSpan.FromSeconds(6)))
                        Logger.Warn("OnShutdown: report email send timed out; letting Revit close");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("OnShutdown failed", ex);
            }
            return Result.Succeeded;
        }

        void StartWorkstationObservation()
        {
            try { _workstationObserver = new WorkstationPresenceObserver(Idle, ex => Logger.Warn("Computer lock/sleep observation needs attention; input observation continues.", ex)); }
            catch (Exception ex) { Logger.Warn("Computer lock/sleep notifications are unavailable; input observation continues.", ex); }
        }

        void StartInputObservers()
        {
            // Meeting evidence lives for the process, not a Revit document. That keeps an
            // active meeting after one project closes while another remains open.
            try { _meetingObserver = new MeetingActivityProbe(); }
            catch (Exception ex) { Logger.Warn("Meeting observation is unavailable; supported application input remains available.", ex); }
            try { _foregroundObserver = new ForegroundActivityObserver(); }
            catch (Exception ex) { Logger.Warn("Application transition timing is unavailable; conservative input observation continues.", ex); }
            try
            {
                _companionWorkObserver = new CompanionWorkObserver(MonitoringAck.IsAcknowledged, () => _foregroundObserver?.Epoch ?? -1);
                _companionWorkObserver.SetDocument(_workDocumentGeneration);
            }
            catch (Exception ex) { Logger.Warn("Companion work observations are unavailable; existing work application tracking continues.", ex); }
        }

        // ---- FirebaseSync setup -------------------------------------------

        static Tuple<TenantTokenBroker, string> FindLegacyBroker()
        {
            // The add-in's own folder, then the AppData and ProgramData Momentum
            // folders, then the shared drive. First key that loads wins. No key
            // anywhere → null.
            var candidates = new List<string>();
            try
            {
                string asmDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (!string.IsNullOrEmpty(asmDir)) candidates.Add(Path.Combine(asmDir, "tenant-api-key.txt"));
            }
            catch { }
            candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Momentum", "tenant-api-key.txt"));
            candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Momentum", "tenant-api-key.txt"));
            candidates.Add(@"O:\Revit Development\Momentum\tenant-api-key.txt");

            foreach (string path in candidates)
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) continue;
                TenantTokenBroker b = TenantTokenBroker.TryLoadFromFile(path);
                if (b != null) { Logger.Info("FirebaseSync ready (broker mode) using " + path); return Tuple.Create(b, path); }
            }
            Logger.Info("FirebaseSync not configured (no tenant-api-key.txt found)");
            return null;
        }

        /// <summary>
        /// Record the Revit version and build, read by reflection off the
        /// controlled application.
        /// </summary>
        void CaptureAutodeskIdentity(UIControlledApplication app)
        {
            try
            {
                ApplicationServices.ControlledApplication cApp = app.ControlledApplication;
                string revitVersion = TryRead(cApp, "VersionName");
                string revitBuild = TryRead(cApp, "VersionBuild");
                Logger.Info($"Revit version: {revitVersion}/{revitBuild}; Windows user: {Environment.UserName}@{Environment.MachineName}");
                if (Log != null)
                {
                    // A Revit update between sessions must report accurately to the hub.
                    Log.RevitVersion = revitVersion ?? "";
                    Log.RevitBuild = revitBuild ?? "";
                    Log.Append(new ActivityEvent
                    {
                        TimestampUtc = DateTime.UtcNow,
                        Kind = ActivityKind.Note,
                        Detail = $"Revit {revitVersion} ({revitBuild}); Windows {Environment.UserName}@{Environment.MachineName}"
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("CaptureAutodeskIdentity failed", ex);
            }
        }

        /// <summary>
        /// Picks up Autodesk identity after startup when Revit isn't ready to
        /// answer login queries. Called from the idling tick until an identity is known.
        /// </summary>
        void TryCaptureLoginFromIdling(UIApplication uiApp)
        {
            if (Log == null) return;
            if (!string.IsNullOrEmpty(Log.AutodeskUserId)) return;
            if (uiApp == null) return;

            try
            {
                ApplicationServices.Application rApp = uiApp.Application;
                string uid = TryRead(rApp, "LoginUserId");
                string uname = TryRead(rApp, "Username");
                if (string.IsNullOrEmpty(uid) && string.IsNullOrEmpty(uname))
                {
                    Log.AutodeskUserId = "";
                    Log.AutodeskUserName = "";
                    return;
                }
                Log.AutodeskUserId = uid ?? "";
                Log.AutodeskUserName = uname ?? "";
                TryTellServerWhoWeAre(uid);
                Log.Append(new ActivityEvent
                {
                    TimestampUtc = DateTime.UtcNow,
                    Kind = ActivityKind.Note,
                    Detail = $"Autodesk user '{uid}' / '{uname}'"
                });
                Logger.Info($"Captured Autodesk identity: id='{uid}' name='{uname}'");
            }
            catch (Exception ex)
            {
                Logger.Warn("TryCaptureLoginFromIdling failed", ex);
            }
        }

        /// <summary>Reflection helper — reads a property by name on any object.</summary>
        static string TryRead(object target, string propName)
        {
            if (target == null) return null;
            try
            {
                PropertyInfo pi = target.GetType().GetProperty(propName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
                if (pi == null) return null;
                object v = pi.GetValue(target, null);
                return v == null ? null : v.ToString();
            }
            catch { return null; }
        }

        /// <summary>
        /// SILENT UPDATES. Kick off an async check for a newer version; when one is staged and
        /// ready, show the modeler a non-blocking prompt on the next Revit idle tick — they are
        /// already in Revit, so that's the only place they can act.
        ///
        /// Never blocks startup, never repeats: the prompt fires once per session.
        /// </summary>
        void StartUpdateCheck(UIControlledApplication app)
        {
            string running;
            try { running = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion; }
            catch { return; }
            if (string.IsNullOrWhiteSpace(running)) return;

            // Subscribe to Idling BEFORE kicking the check off, so a fast local feed can't finish
            // before we're listening.
            EventHandler<IdlingEventArgs> updateIdle = null;
            updateIdle = (s, e) =>
            {
                if (_updatePrompted) { try { app.Idling -= updateIdle; } catch { } return; }
                if (!AddinUpdateService.UpdateReady) return;     // not ready yet — keep listening
                _updatePrompted = true;
                try { app.Idling -= updateIdle; } catch { }
                try { PromptForUpdate(); }
                catch (Exception ex) { Logger.Warn("Update prompt failed", ex); }
            };
            app.Idling += updateIdle;

            // Fire and forget. All failure paths inside it are silent — this must not be able to
            // surface as an error to a modeler who has not asked about updates.
            Task.Run(() => AddinUpdateService.CheckAndStageAsync(running));
        }

        void PromptForUpdate()
        {
            string v = AddinUpdateService.AvailableVersion;
            bool mandatory = AddinUpdateService.Mandatory;
            string notes = AddinUpdateService.ReleaseNotes;

            var dlg = new TaskDialog("Momentum Update")
            {
                MainInstruction = "Momentum " + v + " is ready to install.",
                MainContent = (string.IsNullOrWhiteSpace(notes) ? "" : notes + "\n\n") +
                              "It's already downloaded and verified. Choose when to install — your work won't be interrupted.",
                CommonButtons = TaskDialogCommonButtons.None,
                AllowCancellation = !mandatory
            };
            dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Install when I close Revit  (recommended)",
                "The update applies automatically the next time you exit Revit.");
            dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Install now",
                "Save your work first — Revit will close to finish the update, then reopen.");
            if (!mandatory)
                dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Skip this version",
                    "Don't offer " + v + " again. You can still update later from the dashboard.");

            TaskDialogResult res = dlg.Show();
            if (res == TaskDialogResult.CommandLink1)
            {
                AddinUpdateService.InstallOnExit = true;
                Logger.Info("Update " + v + ": install on exit");
            }
            else if (res == TaskDialogResult.CommandLink2)
            {
                Logger.Info("Update " + v + ": install now");
                AddinUpdateService.RunStagedInstaller(closeRevitNow: true);
            }
            else if (res == TaskDialogResult.CommandLink3)
            {
                AddinUpdateService.SkipVersion(v);
                Logger.Info("Update " + v + ": skipped by user");
            }
            else if (mandatory)
            {
                // Mandatory + cancelled/dismissed: treat as install-on-exit rather than
                // nagging in a loop. The admin required this version.
                AddinUpdateService.InstallOnExit = true;
            }
        }

        // ---- Ribbon / events ----------------------------------------------

        void BuildRibbon(UIControlledApplication app)
        {
            string asm = Assembly.GetExecutingAssembly().Location;

            try { app.CreateRibbonTab("Momentum"); } catch { /* already exists */ }

            RibbonPanel tasks;
            try
            {
                tasks = app.CreateRibbonPanel("Momentum", "Tasks");
            }
            catch
            {
                try { tasks = app.CreateRibbonPanel("Momentum"); }
                catch { return; }
            }

            if (tasks == null) return;

            try
            {
                // Compact helpers: a couple of shared property setters cut
                // the repeated assignments below to one line each. The Add*
                // delegates return the created PushButton so its icon can
                // be set right after.
                Func<RibbonPanel, string, string, Type, string, string, string, string, PushButton> addPush
                    = (panel, id, label, cmd, tip, longDesc, icon, color) =>
                {
                    var bd = new PushButtonData(id, label, asm, cmd.FullName)
                    {
                        ToolTip = tip,
                        LongDescription = longDesc,
                    };
                    var button = (PushButton)panel.AddItem(bd);
                    button.LargeImage = MomentumIcons.Render(icon, 32, color);
                    button.Image      = MomentumIcons.Render(icon, 16, color);
                    return button;
                };

                addPush(tasks, "MomentumConnect", "Connect\nMomentum", typeof(ConnectMomentumCommand),
                    "Sign in and connect this computer to Momentum",
                    "Open normal Momentum sign-in in your browser. Confirm your company and computer; save and restart Revit after the connection is approved and stored.",
                    "tasks", "#0284c7");
                _tasksButton = addPush(tasks, "MomentumMyTasks", "My\nTasks", typeof(OpenMyTasksCommand),
                    "Open your Momentum task list",
                    "View tasks assigned to you by project leads. Mark them Done, snooze, or dismiss without leaving Revit.",
                    "tasks", "#0ea5e9");
                addPush(tasks, "MomentumTasksReview","In\nReview", typeof(OpenTasksInReviewCommand),
                    "Your tasks waiting on a reviewer",
                    "Tasks you've sent to Review that a lead hasn't accepted or rejected yet.",
                    "review", "#b45309");
                addPush(tasks, "MomentumTasksDone", "Completed", typeof(OpenTasksCompletedCommand),
                    "Your completed tasks",
                    "Everything you've finished — the record of what's been knocked out.",
                    "done", "#16a34a");
                addPush(tasks, "MomentumTasksRejected","Rejected", typeof(OpenTasksRejectedCommand),
                    "Tasks sent back with a reason",
                    "Tasks a reviewer rejected. Each shows the reason and any attached markup or photo, so you know exactly what to fix.",
                    "rejected", "#b91c1c");

                addPush(tasks, "MomentumChecklist", "Checklist", typeof(OpenChecklistCommand),
                    "This project's checklist - tick items as you work",
                    "Keep the linked project's checklist open beside your model. Completed items sync to Momentum Workspace.",
                    "checklist", "#0d9488");

                // Contract documents get their own panel.
                RibbonPanel docsPanel;
                try { docsPanel = app.CreateRibbonPanel("Momentum", "Contract Documents"); }
                catch { docsPanel = tasks; }

                // Trade menu rather than a single button. Drawings arrive filed three ways at
                // once (a `trade` field, a CSI section, and a discipline code in the number),
                // so picking a trade runs all of those checks at once.
                var pdData = new PulldownButtonData("MomentumContractDocs", "Contract\nDocuments")
                {
                    ToolTip = "Uploaded drawings and submittals, by trade",
                    LongDescription = "Opens the Momentum panel beside the model with this project's uploaded " +
                                      "documents. Pick a trade to see just that trade's sheets, or All " +
                                      "documents for everything. The markups and notes pinned to each " +
                                      "sheet come with it.",
                };
                var pd = (PulldownButton)docsPanel.AddItem(pdData);
                pd.LargeImage = MomentumIcons.Render("sheets", 32, "#0ea5e9");
                pd.Image = MomentumIcons.Render("sheets", 16, "#0ea5e9");

                // Item stands for button: shared label/tip/icon setter for the menu.
                // All drawings pinned first, then the trades in the order field users expect,
                // which puts MEP up top rather than Architecture.
                Func<PulldownButton, string, string, Type, string, string, string, PushButton> addItem
                    = (menu, id, label, cmd, tip, icon, color) =>
                {
                    var bd = new PushButtonData(id, label, asm, cmd.FullName) { ToolTip = tip };
                    var item = menu.AddPushButton(bd);
                    item.Image = MomentumIcons.Render(icon, 16, color);
                    item.LargeImage = MomentumIcons.Render(icon, 32, color);
                    return item;
                };

                addItem(pd, "MomentumDocsAll", "All documents", typeof(OpenSheetsCommand),
                    "Every uploaded drawing and submittal", "sheets", "#64748b");
                pd.AddSeparator();
                addItem(pd, "MomentumDocsMech",    "Mechanical",      typeof(OpenTradeMechanicalCommand),
                    "M and MH series, and anything filed as Mechanical", "sheet-m", "#0ea5e9");
                addItem(pd, "MomentumDocsMechPipe","Mech Piping",     typeof(OpenTradeMechPipingCommand),
                    "MP series", "sheet-m", "#0284c7");
                addItem(pd, "MomentumDocsMechDemo","Mech Demo",       typeof(OpenTradeMechDemoCommand),
                    "MD series", "sheet-m", "#0369a1");
                addItem(pd, "MomentumDocsPlumb",   "Plumbing",        typeof(OpenTradePlumbingCommand),
                    "P and PL series", "sheet-m", "#0891b2");
                addItem(pd, "MomentumDocsPlumbDemo","Plumb Demo",     typeof(OpenTradePlumbDemoCommand),
                    "PD series", "sheet-m", "#0e7490");
                addItem(pd, "MomentumDocsElec",    "Electrical",      typeof(OpenTradeElectricalCommand),
                    "E series", "sheets", "#ca8a04");
                addItem(pd, "MomentumDocsFireProt","Fire Protection", typeof(OpenTradeFireProtectionCommand),
                    "FP and FS series, and sprinkler drawings", "sheets", "#dc2626");
                addItem(pd, "MomentumDocsFireAlarm","Fire Alarm",     typeof(OpenTradeFireAlarmCommand),
                    "FA series", "sheets", "#b91c1c");
                addItem(pd, "MomentumDocsArch",    "Architectural",   typeof(OpenTradeArchitecturalCommand),
                    "A and AD series", "sheet-a", "#7c3aed");
                addItem(pd, "MomentumDocsStruct",  "Structural",      typeof(OpenTradeStructuralCommand),
                    "S, SD and ST series", "sheet-s", "#475569");
                addItem(pd, "MomentumDocsCivil",   "Civil",           typeof(OpenTradeCivilCommand),
                    "C series", "sheet-s", "#65a30d");
                addItem(pd, "MomentumDocsLowVolt", "Low Voltage",     typeof(OpenTradeLowVoltageCommand),
                    "T series, telecom and data", "sheets", "#7c3aed");
                addItem(pd, "MomentumDocsGeneral", "General",         typeof(OpenTradeGeneralCommand),
                    "G series and general conditions", "sheets", "#64748b");
                pd.AddSeparator();
                addItem(pd, "MomentumDocsSubmittals", "Submittals", typeof(OpenSubmittalsCommand),
                    "Read the Workspace project's submittal PDFs, markups and stamps", "submittal", "#16a34a");

                // The shared family library: search it and load a family without leaving Revit.
                addPush(docsPanel, "MomentumFamilyLibrary", "Family\nLibrary", typeof(OpenFamilyLibraryCommand),
                    "Search the shared family library and load a family into this model",
                    "Opens the shared Revit family library beside the model: mechanical equipment and plumbing fixtures, searchable by model number. Loading one brings its type catalog with it, so every size comes in rather than a single type.",
                    "submittal", "#0d9488");

                // Matched to the transmittal flow: loading markups into the model is part of
                // submittal review, so it sits in its own panel alongside Publish and Link.
                RibbonPanel submittalsPanel;
                try { submittalsPanel = app.CreateRibbonPanel("Momentum", "Submittals"); }
                catch { submittalsPanel = docsPanel; }
                addPush(submittalsPanel, "MomentumSubmittals", "Project\nSubmittals", typeof(OpenSubmittalsCommand),
                    "Read this project's Submittals from Momentum Workspace",
                    "View the linked project's submittal PDFs and existing markups and stamps beside the model. Uploads, edits and approvals stay in Momentum Workspace.", "submittal", "#16a34a");

                // Push side of the same flow: the add-in reads the open model and uploads,
                // rather than the modeler round-tripping files through Windows Explorer.
                RibbonPanel publishPanel;
                try { publishPanel = app.CreateRibbonPanel("Momentum", "Publish"); }
                catch { publishPanel = docsPanel; }
                addPush(publishPanel, "MomentumUploadDrawings", "Upload\nDrawings", typeof(UploadDrawingsCommand),
                    "Pick sheets, export them to PDF, and upload to this model's Momentum project (Shop Drawings).",
                    "Lists every printable sheet with a checkbox, exports the ticked ones to PDF, and uploads the set to the linked project's Documents. Re-running replaces drawings with the same name instead of duplicating them.",
                    "upload", "#0284c7");

                RibbonPanel importPanel;
                try { importPanel = app.GetRibbonPanels("Momentum").Find(p => p.Name == "Import / Export") ?? app.CreateRibbonPanel("Momentum", "Import / Export"); }
                catch { importPanel = publishPanel; }
                var dcData = new PulldownButtonData("MomentumDesignCompanion", "Design\nCompanion")
                { ToolTip = "Exchange project references with Design Companion", LongDescription = "Send selected disciplines from this Revit project to Design Companion, or import a returned file as reference geometry. Existing Revit elements are preserved." };
                var dc = (PulldownButton)importPanel.AddItem(dcData);
                dc.LargeImage = MomentumIcons.Render("project-link", 32, "#0d9488");
                dc.Image = MomentumIcons.Render("project-link", 16, "#0d9488");
                var export = dc.AddPushButton(new PushButtonData(
                    "MomentumExportDesignCompanion", "Export to Design Companion", asm, typeof(ExportToDesignCompanionCommand).FullName)
                    { ToolTip = "Choose disciplines and send a reference copy to Design Companion" });
                export.Image = MomentumIcons.Render("upload", 16, "#0d9488");
                var import = dc.AddPushButton(new PushButtonData(
                    "MomentumImportDesignCompanion", "Import from Design Companion", asm, typeof(ImportFromDesignCompanionCommand).FullName)
                    { ToolTip = "Add a returned .mepbg.json file as Generic Model reference geometry" });
                import.Image = MomentumIcons.Render("sheets", 16, "#0284c7");

                // Its own panel, next to Publish rather than stacked into it: a loaded
                // schedule and a project link are different things, and a panel with
                // one disconnected button is weaker than one that earns its place.
                RibbonPanel schedulePanel;
                try { schedulePanel = app.CreateRibbonPanel("Momentum", "Project"); }
                catch { schedulePanel = publishPanel; }
                addPush(schedulePanel, "MomentumProjectSchedule", "Project\nSchedule", typeof(OpenProjectScheduleCommand),
                    "View the project's schedule as a calendar",
                    "Browse months, return to Today, and select a day to see its milestones and scheduled work. The project checklist is in Tasks.", "schedule", "#7c3aed");
                addPush(schedulePanel, "MomentumLinkProject", "Sync / Link\nProject", typeof(LinkProjectCommand),
                    "Connect this model to its Momentum Workspace project",
                    "Choose the correct company project, save the model link, and refresh the connection used by Tasks, Project Schedule, documents and drawing uploads. Save the model or sync to central to share the link.", "project-link", "#0284c7");

                if (Settings.ShowRibbon || TrackerSettings.IsAdminMode())
                {
                    RibbonPanel admin;
                    try { admin = app.CreateRibbonPanel("Momentum", "Admin"); }
                    catch { admin = tasks; }

                    var activityData = new PushButtonData("MomentumActivity", "Activity",
                        asm, typeof(ShowActivityCommand).FullName)
                        { ToolTip = "Show live session stats (admin)" };
                    var activityBtn = (PushButton)admin.AddItem(activityData);
                    activityBtn.LargeImage = MomentumIcons.Render("activity", 32, "#0ea5e9");
                    activityBtn.Image = MomentumIcons.Render("activity", 16, "#0ea5e9");

                    var sendData = new PushButtonData("MomentumSendNow", "Send\nReport",
                        asm, typeof(SendReportNowCommand).FullName)
                        { ToolTip = "Email report now (admin)" };
                    var sendBtn = (PushButton)admin.AddItem(sendData);
                    sendBtn.LargeImage = MomentumIcons.Render("send", 32, "#16a34a");
                    sendBtn.Image = MomentumIcons.Render("send", 16, "#16a34a");

                    var settingsData = new PushButtonData("MomentumSettings", "Settings",
                        asm, typeof(OpenSettingsCommand).FullName)
                        { ToolTip = "Momentum settings (admin)" };
                    var settingsBtn = (PushButton)admin.AddItem(settingsData);
                    settingsBtn.LargeImage = MomentumIcons.Render("settings", 32, "#64748b");
                    settingsBtn.Image = MomentumIcons.Render("settings", 16, "#64748b");
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Ribbon build failed", ex);
            }
        }

        void WireEvents(UIControlledApplication app)
        {
            _wiredApp = app;
            ApplicationServices.ControlledApplication cApp = app.ControlledApplication;
            _wiredCtrl = cApp;

            cApp.DocumentOpened += OnDocOpened;
            cApp.DocumentClosing += OnDocClosing;
            cApp.DocumentSaved += OnDocSaved;
            cApp.DocumentSavedAs += OnDocSavedAs;
            cApp.DocumentSynchronizedWithCentral += OnDocSynced;
            cApp.DocumentChanged += OnDocChanged;

            app.ViewActivated += OnViewActivated;
            app.Idling += OnIdling;
        }

        void UnwireEvents()
        {
            try
            {
                ApplicationServices.ControlledApplication ctrl = _wiredCtrl;
                if (ctrl != null)
                {
                    ctrl.DocumentOpened -= OnDocOpened;
                    ctrl.DocumentClosing -= OnDocClosing;
                    ctrl.DocumentSaved -= OnDocSaved;
                    ctrl.DocumentSavedAs -= OnDocSavedAs;
                    ctrl.DocumentSynchronizedWithCentral -= OnDocSynced;
                    ctrl.DocumentChanged -= OnDocChanged;
                }
                UIControlledApplication app = _wiredApp;
                if (app != null)
                {
                    app.ViewActivated -= OnViewActivated;
                    app.Idling -= OnIdling;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("UnwireEvents failed", ex);
            }
            finally
            {
                _wiredCtrl = null;
                _wiredApp = null;
            }
        }

        // ---- Role-based access: tell the server who we are ------------------

        /// <summary>
        /// Hands the Autodesk login id (or the Windows user name when there is
        /// none) to the broker as the modeler hint.
        /// </summary>
        void TryTellServerWhoWeAre(string loginId)
        {
            try
            {
                TenantTokenBroker broker = Firebase != null ? Firebase.Broker : null;
                if (broker == null) return;
                string who = string.IsNullOrWhiteSpace(loginId) ? Log?.UserName : loginId;
                broker.SetModelerHint(who);
            }
            catch (Exception ex)
            {
                Logger.Warn("TryTellServerWhoWeAre failed", ex);
            }
        }

        /// <summary>
        /// When the broker reports that access is not active, show the user a
        /// one-time dialog so they know why their time isn't recorded. Idempotent.
        /// </summary>
        bool _accessNoticeShown;
        void MaybeShowAccessNotice()
        {
            try
            {
                if (_accessNoticeShown) return;
                TenantTokenBroker broker = Firebase != null ? Firebase.Broker : null;
                if (broker == null) return;
                string access = broker.Access;
                if (string.IsNullOrEmpty(access)) return;   // active
                _accessNoticeShown = true;

                string title = string.IsNullOrWhiteSpace(broker.AccessTitle) ? "Momentum" : broker.AccessTitle;
                string body = string.IsNullOrWhiteSpace(broker.AccessMessage)
                    ? "Momentum is not recording time on this computer at the moment. Your Momentum admin can sort this out."
                    : broker.AccessMessage;

                var dlg = new TaskDialog(title)
                {
                    MainInstruction = title,
                    MainContent = body,
                    CommonButtons = TaskDialogCommonButtons.Close,
                    AllowCancellation = true
                };
                dlg.Show();
                Logger.Info("Access notice shown to the modeler: " + access);
            }
            catch (Exception ex)
            {
                Logger.Warn("MaybeShowAccessNotice failed", ex);
            }
        }

        // ---- Revit document / view / idling handlers ------------------------

        void OnDocOpened(object sender, DocumentOpenedEventArgs e)
        {
            try
            {
                Idle.MarkActive();
                MaybeShowAccessNotice();
                Log.Append(new ActivityEvent
                {
                    TimestampUtc = DateTime.UtcNow,
                    Kind = ActivityKind.DocumentOpened,
                    Document = SafeDocName(e.Document),
                    Detail = e.Document?.PathName
                });
                InvalidateDocLink(e.Document);
                _projectPublication.Request();
                _lastOpenViewsUtc = _lastLinkResolveUtc = DateTime.MinValue;
                Projects?.KickRefresh();
            }
            catch (Exception ex) { Logger.Warn("OnDocOpened handler failed", ex); }
        }

        void OnDocClosing(object sender, DocumentClosingEventArgs e)
        {
            try
            {
                Idle.MarkActive();
                if (string.Equals(DocKey(e.Document), _activeDocumentKey, StringComparison.OrdinalIgnoreCase))
                    ObserveActiveDocument(null);
                Log.Append(new ActivityEvent
                {
                    TimestampUtc = DateTime.UtcNow,
                    Kind = ActivityKind.DocumentClosed,
                    Document = SafeDocName(e.Document)
                });
            }
            catch (Exception ex) { Logger.Warn("OnDocClosing handler failed", ex); }
        }

        void OnDocSaved(object sender, DocumentSavedEventArgs e)
        {
            try
            {
                Idle.MarkActive();
                Log.Append(new ActivityEvent
                {
                    TimestampUtc = DateTime.UtcNow,
                    Kind = ActivityKind.DocumentSaved,
                    Document = SafeDocName(e.Document)
                });
            }
            catch (Exception ex) { Logger.Warn("OnDocSaved handler failed", ex); }
        }

        void OnDocSavedAs(object sender, DocumentSavedAsEventArgs e)
        {
            try
            {
                Idle.MarkActive();
                Log.Append(new ActivityEvent
                {
                    TimestampUtc = DateTime.UtcNow,
                    Kind = ActivityKind.DocumentSavedAs,
                    Document = SafeDocName(e.Document),
                    Detail = e.Document?.PathName
                });
            }
            catch (Exception ex) { Logger.Warn("OnDocSavedAs handler failed", ex); }
        }

        void OnDocSynced(object sender, DocumentSynchronizedWithCentralEventArgs e)
        {
            try
            {
                bool? cloud = DetectCloudSync(e.Document);
                Idle.MarkActive();
                Log.Append(new ActivityEvent
                {
                    TimestampUtc = DateTime.UtcNow,
                    Kind = ActivityKind.DocumentSynced,
                    Document = SafeDocName(e.Document),
                    Detail = cloud.HasValue ? (cloud.Value ? "cloud" : "local") : ""
                });
                InvalidateDocLink(e.Document);
            }
            catch (Exception ex) { Logger.Warn("OnDocSynced handler failed", ex); }
        }

        /// <summary>True for a cloud central model, false for a local one, null when not workshared or unknown.</summary>
        static bool? DetectCloudSync(Document doc)
        {
            if (doc == null) return null;
            try
            {
                if (!doc.IsWorkshared) return null;
                ModelPath central = doc.GetWorksharingCentralModelPath();
                if (central == null) return null;
                return central.CloudPath;
            }
            catch (Exception ex)
            {
                Logger.Warn("DetectCloudSync failed", ex);
                return null;
            }
        }

        void OnDocChanged(object sender, DocumentChangedEventArgs e)
        {
            try
            {
                int added = e.GetAddedElementIds()?.Count ?? 0;
                int modified = e.GetModifiedElementIds()?.Count ?? 0;
                int deleted = e.GetDeletedElementIds()?.Count ?? 0;
                int total = added + modified + deleted;
                if (total == 0) return;

                Document doc = e.GetDocument();
                IList<string> names = e.GetTransactionNames();
                string label = names != null && names.Count > 0 ? string.Join(", ", names) : "(change)";
                Idle.MarkActive(label);
                Log.Append(new ActivityEvent
                {
                    TimestampUtc = DateTime.UtcNow,
                    Kind = ActivityKind.DocumentChanged,
                    Document = SafeDocName(doc),
                    Detail = $"{label} (+{added}/~{modified}/-{deleted})",
                    ChangedElementCount = total
                });
                if (Touches != null)
                {
                    try
                    {
                        Touches.Record(doc, e.GetAddedElementIds());
                        Touches.Record(doc, e.GetModifiedElementIds());
                    }
                    catch (Exception ex) { Logger.Warn("Element touch rollup failed", ex); }
                }
            }
            catch (Exception ex) { Logger.Warn("DocumentChanged handler error", ex); }
        }

        void OnViewActivated(object sender, ViewActivatedEventArgs e)
        {
            try
            {
                View view = e.CurrentActiveView;
                if (view == null) return;
                ObserveActiveDocument(e.Document);
                if (Projects != null) ResolveDocumentProjectLink(e.Document, true);
                Idle.MarkActive();
                Log.Append(new ActivityEvent
                {
                    TimestampUtc = DateTime.UtcNow,
                    Kind = ActivityKind.ViewActivated,
                    Document = SafeDocName(e.Document),
                    Detail = $"{view.ViewType}: {view.Name}"
                });
            }
            catch (Exception ex) { Logger.Warn("ViewActivated handler error", ex); }
        }

        void OnIdling(object sender, IdlingEventArgs e)
        {
            if (_connectionSyncing) return;
            DateTime now = DateTime.UtcNow;
            if ((now - _lastIdleTickUtc).TotalSeconds < 1) return;
            _lastIdleTickUtc = now;

            try
            {
                // Sessions a connection sync could not close are retried here.
                for (int i = _retainedConnectionLogs.Count - 1; i >= 0; i--)
                {
                    ActivityLog retained = _retainedConnectionLogs[i];
                    if (!retained.TryCloseLocalRecording()) continue;
                    retained.FinishSharedSync(TimeSpan.Zero);
                    if (retained.WaitForSharedSyncStop(TimeSpan.Zero)) _retainedConnectionLogs.RemoveAt(i);
                }

                TimeSpan threshold = TimeSpan.FromMinutes(EffectiveInactivityMinutes);
                if (threshold != Idle.Threshold) Idle.Threshold = threshold;
                Idle.Tick();

                try
                {
                    MonitoringNoticeWindow.ShowIfNeeded(Firebase?.RequiredMinTier ?? 2);
                    if (!_noticeChecked) _noticeChecked = true;
                }
                catch (Exception ex) { Logger.Warn("monitoring notice show failed: " + ex.Message); }

                UIApplication uiApp = sender as UIApplication;
                if (uiApp != null) ObserveActiveDocument(uiApp.ActiveUIDocument?.Document);
                if (uiApp != null && Log != null && string.IsNullOrEmpty(Log.AutodeskUserId))
                    TryCaptureLoginFromIdling(uiApp);

                if (uiApp != null && (now - _lastOpenViewsUtc).TotalSeconds >= 15)
                {
                    _lastOpenViewsUtc = now;
                    IReadOnlyList<OpenViewInfo> views = CaptureOpenViews(uiApp);
                    if (views != null) Log.SetOpenViews(views);
                }

                if (uiApp != null && Projects != null && (now - _lastLinkResolveUtc).TotalSeconds >= 30)
                {
                    _lastLinkResolveUtc = Projects.HasLoaded ? now : DateTime.MinValue;
                    try { ResolveActiveProjectLink(uiApp); }
                    catch (Exception ex) { Logger.Warn("Project link resolve failed", ex); }
                }

                if (Tasks != null)
                {
                    Tasks.Tick();
                    if (_projectPublication.Pending || (now - Log.LastTaskPollUtc).TotalSeconds >= 5)
                        Log.LastTaskPollUtc = now;
                }

                try { if (_hasActiveDoc && ActiveLinkedProjectId != null) Schedule?.Tick(); }
                catch (Exception ex) { Logger.Warn("Schedule tick failed", ex); }

                if (uiApp != null && _projectPublication.Take(now, uiApp.ActiveUIDocument != null))
                    Log?.RequestPublication();

                if (Log != null && Log.IsSharedDirty && (now - _lastSyncRetryUtc).TotalSeconds >= 5)
                {
                    _lastSyncRetryUtc = now;
                    Log.ForceSync();
                }

                if (Settings.IsConfigured && now >= _nextAutoSendUtc)
                {
                    _nextAutoSendUtc = DateTime.MaxValue;
                    SendReportAsync("Auto");
                    ScheduleNextAutoSend();
                }
                CheckDailyReport(now);
            }
            catch (Exception ex) { Logger.Warn("Idling handler error", ex); }
        }

        void HandleNewTask(TaskRecord task)
        {
            try
            {
                if (Tasks != null && task.GetStatus() == MomentumTaskStatus.Pending)
                    Tasks.UpdateTaskStatus(task, MomentumTaskStatus.Seen);
                Log?.Append(new ActivityEvent
                {
                    TimestampUtc = DateTime.UtcNow,
                    Kind = ActivityKind.Note,
                    Detail = $"Task received: '{task.Title}' (from {task.CreatedBy})"
                });
                TaskNotificationWindow.ShowTask(task,
                    (t, newStatus) =>
                    {
                        if (Tasks == null || !Tasks.UpdateTaskStatus(t, newStatus)) return false;
                        if (newStatus == MomentumTaskStatus.Done && ActiveWorkTask?.Id == t.Id) StopTaskWork();
                        Log?.Append(new ActivityEvent
                        {
                            TimestampUtc = DateTime.UtcNow,
                            Kind = ActivityKind.Note,
                            Detail = $"Task {newStatus}: '{t.Title}'"
                        });
                        return true;
                    },
                    (t, dur) =>
                    {
                        if (Tasks == null || !Tasks.SnoozeTask(t, dur)) return false;
                        Log?.Append(new ActivityEvent
                        {
                            TimestampUtc = DateTime.UtcNow,
                            Kind = ActivityKind.Note,
                            Detail = $"Task snoozed {dur.TotalMinutes:F0}m: '{t.Title}'"
                        });
                        return true;
                    });
            }
            catch (Exception ex) { Logger.Warn("HandleNewTask failed", ex); }
        }

        // ---- Reports ----------------------------------------------------------

        void ScheduleNextAutoSend()
        {
            if (Settings == null || Settings.AutoSendEveryHours <= 0)
            {
                _nextAutoSendUtc = DateTime.MaxValue;
                return;
            }
            _nextAutoSendUtc = DateTime.UtcNow.AddHours(Settings.AutoSendEveryHours);
        }

        void CheckDailyReport(DateTime nowUtc)
        {
            if (Settings == null || string.IsNullOrWhiteSpace(Settings.DailyReportTime)) return;
            if (!TimeSpan.TryParseExact(Settings.DailyReportTime, @"h\:mm", CultureInfo.InvariantCulture, out TimeSpan sendAt) &&
                !TimeSpan.TryParseExact(Settings.DailyReportTime, @"hh\:mm", CultureInfo.InvariantCulture, out sendAt))
                return;
            DateTime local = nowUtc.ToLocalTime();
            if (_lastDailySentDate.Date == local.Date) return;
            if (local.TimeOfDay < sendAt) return;
            _lastDailySentDate = local;
            // The local date last sent is kept beside the settings, so a restart later that day sends no second report.
            string sentFile = Path.Combine(Path.GetDirectoryName(TrackerSettings.FilePath), "daily-report-sent.txt");
            string today = local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (File.Exists(sentFile) && File.ReadAllText(sentFile).Trim() == today) return;
            SendReportAsync("Daily");
            File.WriteAllText(sentFile, today);
        }

        public void SendReportAsync(string reason)
        {
            if (Settings == null || !Settings.IsConfigured)
            {
                Logger.Info("SendReportAsync(" + reason + ") skipped - not configured");
                return;
            }
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    var report = ReportBuilder.Build(Log, Settings.IncludeEventTimeline, reason);
                    EmailSendResult result = EmailSender.Send(Settings, Log?.AutodeskUserId, report.Subject, report.Html, report.PlainText, 30000);
                    Log.Append(new ActivityEvent
                    {
                        TimestampUtc = DateTime.UtcNow,
                        Kind = ActivityKind.Note,
                        Detail = result.Success ? "Report emailed (" + reason + ")" : "Report send FAILED (" + reason + "): " + result.Error
                    });
                }
                catch (Exception ex) { Logger.Error("SendReportAsync failed", ex); }
            });
        }

        public EmailSendResult SendReportBlocking(string reason)
        {
            if (Settings == null || !Settings.IsConfigured)
                return new EmailSendResult { Success = false, Error = "SMTP not configured." };
            var report = ReportBuilder.Build(Log, Settings.IncludeEventTimeline, reason);
            EmailSendResult result = EmailSender.Send(Settings, Log?.AutodeskUserId, report.Subject, report.Html, report.PlainText, 30000);
            Log.Append(new ActivityEvent
            {
                TimestampUtc = DateTime.UtcNow,
                Kind = ActivityKind.Note,
                Detail = result.Success ? "Report emailed (" + reason + ")" : "Send FAILED: " + result.Error
            });
            return result;
        }

        // ---- Open views / project links -----------------------------------------

        static IReadOnlyList<OpenViewInfo> CaptureOpenViews(UIApplication uiApp)
        {
            try
            {
                var views = new List<OpenViewInfo>();
                string activePath = uiApp.ActiveUIDocument?.Document?.PathName;
                ElementId activeViewId = uiApp.ActiveUIDocument?.ActiveView?.Id;
                foreach (Document doc in uiApp.Application.Documents)
                {
                    if (doc == null || doc.IsLinked) continue;
                    UIDocument uiDoc;
                    try { uiDoc = new UIDocument(doc); } catch { continue; }
                    string docName = SafeDocName(doc) ?? "(unknown)";
                    bool isActiveDoc = string.Equals(doc.PathName, activePath, StringComparison.OrdinalIgnoreCase);
                    try
                    {
                        foreach (UIView uiView in uiDoc.GetOpenUIViews())
                        {
                            View view;
                            try { view = doc.GetElement(uiView.ViewId) as View; } catch { continue; }
                            if (view == null) continue;
                            views.Add(new OpenViewInfo
                            {
                                Document = docName,
                                ViewName = view.Name ?? "",
                                ViewType = view.ViewType.ToString(),
                                IsActive = isActiveDoc && activeViewId != null && view.Id == activeViewId
                            });
                        }
                    }
                    catch { }
                }
                return views;
            }
            catch (Exception ex)
            {
                Logger.Warn("CaptureOpenViews failed", ex);
                return null;
            }
        }

        static string DocKey(Document doc)
        {
            if (doc == null) return null;
            try { return !string.IsNullOrEmpty(doc.PathName) ? doc.PathName : doc.Title; }
            catch { return null; }
        }

        /// <summary>
        /// Resolve the ACTIVE model to its Momentum project from the stored
        /// Extensible Storage link (set by the connection wizard's manual picker
        /// or saved by an earlier resolve). Per-model, so two different projects'
        /// models open at once each resolve to their own project. Runs on the
        /// Idling tick (throttled); the result is stamped on the session log so
        /// the dashboard can group by project.
        /// </summary>
        public void ResolveActiveProjectLink(UIApplication uiApp)
        {
            Document doc = uiApp != null ? uiApp.ActiveUIDocument?.Document : null;
            ObserveActiveDocument(doc);
            if (Projects != null) ResolveDocumentProjectLink(doc, true);
        }

        /// <summary>Drops the cached link of the active model and resolves it again without stamping the session.</summary>
        public void RefreshActiveProjectConnection(UIApplication uiApp)
        {
            Document doc = uiApp != null ? uiApp.ActiveUIDocument?.Document : null;
            ObserveActiveDocument(doc);
            InvalidateDocLink(doc);
            if (Projects != null) ResolveDocumentProjectLink(doc, false);
        }

        void ResolveDocumentProjectLink(Document doc, bool recordSessionLink = true)
        {
            string before = ActiveLinkedProjectId;
            try { ResolveDocumentProjectLinkCore(doc, recordSessionLink); }
            finally
            {
                if (ActiveWorkTask != null && !string.Equals(ActiveWorkTask.ProjectId, ActiveLinkedProjectId, StringComparison.Ordinal))
                    StopTaskWork();
                if (!string.Equals(before, ActiveLinkedProjectId, StringComparison.Ordinal))
                    _projectPublication.Request();
            }
        }

        void ResolveDocumentProjectLinkCore(Document doc, bool recordSessionLink)
        {
            _hasActiveDoc = doc != null;
            if (doc == null) { ActiveLinkedProjectId = null; ActiveDocUnlinked = false; return; }
            string key = DocKey(doc);
            if (key == null) { ActiveLinkedProjectId = null; ActiveDocUnlinked = false; return; }

            bool isFamily = false;
            try { isFamily = doc.IsFamilyDocument; } catch { }
            if (isFamily) { ActiveLinkedProjectId = null; ActiveDocUnlinked = false; return; }

            bool loaded = Projects.HasLoaded;
            IReadOnlyList<MomentumProject> projects = Projects.GetProjectsCached();
            if (!loaded) { ActiveLinkedProjectId = null; ActiveDocUnlinked = false; return; }

            if (_docLinkCache.TryGetValue(key, out string cached))
            {
                bool known = string.IsNullOrEmpty(cached);
                foreach (MomentumProject p in projects)
                    if (p.Id == cached) { known = true; break; }
                ActiveLinkedProjectId = !known || string.IsNullOrEmpty(cached) ? null : cached;
                if (recordSessionLink && Log != null)
                {
                    // Back on a model already resolved, the session log follows it again, by the same rule as below.
                    bool linked = ProjectLinkStore.TryRead(doc) != null;
                    if (!linked || ActiveLinkedProjectId != null) Log.LinkedProjectId = linked ? ActiveLinkedProjectId : null;
                }
                ActiveDocUnlinked = string.IsNullOrEmpty(ActiveLinkedProjectId);
                if (ActiveDocUnlinked) MaybeShowLinkInvite(doc, key);
                return;
            }

            string projectId = ProjectLinkStore.TryRead(doc)?.ProjectId;
            bool stored = !string.IsNullOrEmpty(projectId);
            if (stored)
            {
                bool known = false;
                foreach (MomentumProject p in projects)
                    if (p.Id == projectId) { known = true; break; }
                if (!known) projectId = null;
            }
            if (!stored && loaded && !isFamily)
                projectId = ProjectResolver.MatchDocToProject(doc.Title, projects, Log?.AutodeskUserId);

            if (stored || loaded)
            {
                _docLinkCache[key] = projectId ?? "";
                if (!string.IsNullOrEmpty(projectId))
                    Logger.Info($"Model '{doc.Title}' → project {projectId} ({(stored ? "stored link" : "name match")})");
            }

            ActiveLinkedProjectId = string.IsNullOrEmpty(projectId) ? null : projectId;
            if (recordSessionLink && Log != null && (!stored || projectId != null))
                Log.LinkedProjectId = stored ? projectId : null;

            ActiveDocUnlinked = !isFamily && (stored || loaded) && string.IsNullOrEmpty(projectId);
            if (ActiveDocUnlinked) MaybeShowLinkInvite(doc, key);
        }

        void MaybeShowLinkInvite(Document doc, string key)
        {
            if (Schedule == null || _linkPickerEvent == null) return;
            if (_invitedDocs.Contains(key)) return;
            _invitedDocs.Add(key);
            string name = SafeDocName(doc);
            ExternalEvent evt = _linkPickerEvent;
            ScheduleNoticeWindow.ShowLinkInvite(name, () => { try { evt.Raise(); } catch { } });
        }

        void InvalidateDocLink(Document doc)
        {
            string key = DocKey(doc);
            if (key != null) _docLinkCache.Remove(key);
        }

        /// <summary>Called after the link picker stores a project link on a model.</summary>
        public void NotifyManualLink(Document doc, string projectId)
        {
            if (DocKey(doc) == null) return;
            ObserveActiveDocument(doc);
            InvalidateDocLink(doc);
            if (Projects != null) ResolveDocumentProjectLink(doc, false);
            _lastLinkResolveUtc = DateTime.UtcNow;
            WorkContextChanged?.Invoke();
        }

        static string SafeDocName(Document d)
        {
            try
            {
                if (d == null) return null;
                if (!string.IsNullOrEmpty(d.Title)) return d.Title;
                return Path.GetFileName(d.PathName);
            }
            catch { return null; }
        }

        /// <summary>Opens the link picker on Revit's API context when the modeler accepts a link invite.</summary>
        sealed class LinkPickerHandler : IExternalEventHandler
        {
            public void Execute(UIApplication app)
            {
                try { LinkProjectCommand.Open(app); }
                catch (Exception ex) { Logger.Warn("Link picker open from invite failed", ex); }
            }

            public string GetName() => "Momentum link picker";
        }
    }
}
