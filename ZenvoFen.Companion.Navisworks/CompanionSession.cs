/*
 * Keeps this Navisworks window in touch with the Companion through repeated heartbeats, and
 * publishes the outcome as Link and LinkMessage for the screens to read. Start hooks a 4-second
 * timer plus document, invalidation and reading events. Each Tick captures a HostContext of the
 * open model and sends it. It then flushes any pending focus receipt, lets AutoImport consider the
 * context, and polls for a focus request or host action. The adopted SourceStamp in current is
 * dropped whenever the document, path, generation or saved version stops matching, and every focus
 * or show call requires it finalized. modelWork is a single slot that lets only one model
 * operation run at a time.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.Navisworks.Api;
using ZenvoFen.Companion.Shared;

namespace ZenvoFen.Companion.Navisworks
{
    /// <summary>
    /// Owns the Navisworks adapter's connection to the Companion. All
    /// access to the API happens on Navisworks' command thread;
    /// the pane and side panel only read the published state.
    /// </summary>
    internal static class CompanionSession
    {
        /// <summary>
        /// A fresh id per load: "navis-" followed by 32 hex digits. It stamps every request and is
        /// compared against the targets of focus requests and host actions.
        /// </summary>
        internal static readonly string ClientId = "navis-" + Guid.NewGuid().ToString("N");
        private static System.Windows.Forms.Timer timer;
        /// <summary>
        /// True from the start of a Tick until its finally runs, including while it waits on the
        /// Companion, so overlapping ticks return at once.
        /// </summary>
        private static bool heartbeatBusy;
        /// <summary>
        /// True while a posted Tick waits on the host thread, so further requests do not post a
        /// second one.
        /// </summary>
        private static bool heartbeatQueued;
        /// <summary>
        /// Records a request that arrived while a Tick was busy; the finally of that Tick turns it
        /// into one more heartbeat.
        /// </summary>
        private static bool heartbeatRequested;
        /// <summary>
        /// Starts true, so the first Start gets through its guard and heartbeats requested before
        /// Start are ignored.
        /// </summary>
        private static bool stopped = true;
        /// <summary>
        /// Incremented once per captured context, including captures that later fail, so the
        /// Companion can order the contexts it receives.
        /// </summary>
        private static long contextSequence;
        private static SourceStamp current;
        private static string activeIssue;
        private static string lastFocusId;
        /// <summary>
        /// The completion report of the last handled focus. The next connected heartbeat sends it
        /// and clears it whether or not the Companion accepted it.
        /// </summary>
        private static WireRequest receipt;
        private static System.Threading.CancellationTokenSource lifetime;
        /// <summary>
        /// Description of the running model operation, or null. The string instance itself is the
        /// token that ModelWork.Dispose compares.
        /// </summary>
        private static string modelWork;
        /// <summary>
        /// Until this moment, connection failures read as Starting rather than NotRunning; MinValue
        /// means no start is pending.
        /// </summary>
        private static DateTime startingUntilUtc = DateTime.MinValue;
        /// <summary>
        /// Guards the automatic start so it is tried at most once per session, even after Stop and
        /// Start.
        /// </summary>
        private static bool startAttempted;
        private static string startProblem;

        /// <summary>The single display link: Waiting, Connected,
        /// Starting, NotRunning, or Problem. The screens read these two
        /// fields and never compose their own connection words.</summary>
        public static string Link { get; private set; } = "Waiting";

        /// <summary>What the current Link should say above its word, or
        /// null when the word is enough.</summary>
        public static string LinkMessage { get; private set; }

        /// <summary>The user's saved choices. Loaded once when the
        /// session starts.</summary>
        public static NavisSettings Settings { get; private set; } = new NavisSettings();

        /// <summary>The model context last sent to the Companion.</summary>
        public static HostContext LastContext { get; private set; }

        /// <summary>True when the last heartbeat was accepted by the
        /// Companion.</summary>
        public static bool IsConnected { get { return Link == "Connected"; } }

        /// <summary>True when the last attempt to reach the Companion
        /// found nothing installed, so its missing window may say so.</summary>
        public static bool CompanionMissing { get; private set; }

        /// <summary>Raised after a heartbeat changed the connection or
        /// the open model; always on the Navisworks command thread.</summary>
        public static event Action Changed;

        /// <summary>
        /// The package id is the Hash of the adopted reading, and null while none is adopted.
        /// </summary>
        public static string CurrentPackageId { get { return current == null ? null : current.Hash; } }
        internal static SourceStamp Current { get { return current; } }
        public static bool IsModelBusy { get { return modelWork != null; } }


        public static void Start()
        {
            // A second Start while running does nothing; the setup below would otherwise subscribe
            // every handler twice.
            if (!stopped) return;
            PilotBuild.EnsureValid();
            HostThread.Initialize();
            lifetime = new System.Threading.CancellationTokenSource();
            Settings = NavisSettings.Load(NavisSettings.DefaultPath);
            // A backstop tick every 4 seconds. Event-driven requests come in between, and Tick's
            // busy guard drops a tick that arrives mid-heartbeat.
            timer = new System.Windows.Forms.Timer { Interval = 4000 };
            timer.Tick += Tick;
            Autodesk.Navisworks.Api.Application.ActiveDocumentChanged += NativeDocumentChanged;
            LiveDocumentState.Invalidated += SourceInvalidated;
            AutoImport.Changed += ReadingChanged;
            // Cleared before the timer starts and before the first request, because
            // RequestHeartbeat returns immediately while stopped is set.
            stopped = false;
            timer.Start();
            AdapterDiagnostics.Record("startup", "Navisworks connection started (0.1.12) on managed thread " + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString() + ", apartment " + System.Threading.Thread.CurrentThread.GetApartmentState().ToString() + ", context " + (System.Threading.SynchronizationContext.Current==null?"none":System.Threading.SynchronizationContext.Current.GetType().Name) + ".");
            RequestHeartbeat();
        }

        public static void Stop()
        {
            // Set first, so a Tick resuming after an await, or an already posted heartbeat, sees
            // it and stops touching state.
            stopped = true;
            // Cancels the token handed to selection reads launched from host actions.
            if (lifetime != null) lifetime.Cancel();
            if (timer != null) { timer.Stop(); timer.Dispose(); timer = null; }
            // Dropping the reading means a later Start must adopt a fresh stamp before any focus
            // or show call succeeds.
            current = null;
            try { Autodesk.Navisworks.Api.Application.ActiveDocumentChanged -= NativeDocumentChanged; } catch { }
            LiveDocumentState.Invalidated -= SourceInvalidated;
            AutoImport.Changed -= ReadingChanged;
            AutoImport.Shutdown();
            // ClashFollow.Stop also clears its listeners and veto, so a restart begins with none
            // attached.
            ClashFollow.Stop();
            LiveDocumentState.Watch(null);
        }

        public static void SaveSettings()
        {
            // A failed save is recorded but not thrown: the choices stay in memory and still apply
            // to this session.
            if (!Settings.Save(NavisSettings.DefaultPath))
                AdapterDiagnostics.Record("settings", "The choices could not be stored; they apply to this Navisworks session.");

            Notify();
            RequestHeartbeatSafe();
        }

        /// <summary>
        /// The handle returned by BeginModelWork. The Interlocked exchange makes every Dispose
        /// after the first a no-op. The reference comparison clears the slot only while it still
        /// holds the exact string this handle was created with.
        /// </summary>
        private sealed class ModelWork : IDisposable
        {
            private readonly string what;
            private int released;

            public ModelWork(string what) { this.what = what; }

            public void Dispose()
            {
                if (Interlocked.Exchange(ref released, 1) != 0) return;
                if (ReferenceEquals(modelWork, what)) modelWork = null;
            }
        }

        /// <summary>
        /// Not re-entrant: a second call while work runs throws, naming the running work, e.g.
        /// "Momentum is still showing a clash." Callers release the slot through using or by
        /// disposing the handle.
        /// </summary>
        public static IDisposable BeginModelWork(string what)
        {
            HostThread.Verify();
            if (modelWork != null)
                throw new InvalidOperationException("Momentum is still " + modelWork + ". Try again in a moment.");

            modelWork = what;
            return new ModelWork(what);
        }

        /// <summary>
        /// Refuses a stamp whose reading has not finished. It calls the throwing RequestHeartbeat,
        /// so a dispatch failure reaches the caller.
        /// </summary>
        public static void Adopt(SourceStamp source)
        {
            source.Verify();
            if (!source.IsFinalized)
                throw new InvalidOperationException("Momentum is still reading the current clashes.");

            current = source;
            RequestHeartbeat();
        }

        /// <summary>
        /// Clears the reading, the active issue, ClashFollow's held debounce and AutoImport's state
        /// together. It then tells the screens and asks for a heartbeat so the Companion learns
        /// promptly. CaptureContext also calls it when the saved version or generation moves.
        /// </summary>
        private static void SourceInvalidated()
        {
            current = null;
            activeIssue = null;
            ClashFollow.Invalidate();
            AutoImport.Invalidate();
            Notify();
            RequestHeartbeatSafe();
        }

        public static void SetActiveIssue(string id) { activeIssue = id; }

        private static void Notify()
        {
            try { if (Changed != null) Changed(); }
            catch (Exception error) { AdapterDiagnostics.Record("listener", error.GetType().Name + ": " + error.Message); }
        }

        /// <summary>
        /// Raises Changed only on an actual change of word or message; repeating the same outcome
        /// raises nothing here.
        /// </summary>
        private static void SetLink(string link, string message = null)
        {
            if (Link == link && LinkMessage == message) return;

            Link = link;
            LinkMessage = message;
            Notify();
        }

        private static void ReadingChanged() { Notify(); }

        private static void NativeDocumentChanged(object sender, EventArgs e)
        {
            try { LiveDocumentState.Watch(Autodesk.Navisworks.Api.Application.ActiveDocument); RequestHeartbeat(); }
            catch (Exception error) { AdapterDiagnostics.Record("event", error.GetType().Name + ": " + error.Message); }
        }

        /// <summary>
        /// Coalesces requests. If three arrive while a Tick is busy, only the flag is set; the busy
        /// Tick's finally then posts one more heartbeat for all three. If it is idle, one Tick is
        /// posted to the host thread.
        /// </summary>
        private static void RequestHeartbeat()
        {
            if (stopped) return;
            heartbeatRequested = true;
            if (heartbeatBusy || heartbeatQueued) return;
            heartbeatQueued = true;
            try
            {
                HostThread.Post(() =>
                {
                    heartbeatQueued = false;
                    // The queued flag is cleared before Tick runs, so a request made during this
                    // Tick is remembered through heartbeatRequested rather than lost.
                    if (!stopped) Tick(null, EventArgs.Empty);
                });
            }
            catch { heartbeatQueued = false; throw; }
        }
        /// <summary>
        /// For callers that must not throw, such as event handlers and finally blocks; a dispatch
        /// failure is only recorded.
        /// </summary>
        public static void RequestHeartbeatSafe()
        {
            try { RequestHeartbeat(); }
            catch (Exception error) { AdapterDiagnostics.Record("dispatch", error.GetType().Name + ": " + error.Message); }
        }
        // Failures that mean the Companion could not be reached, as opposed
        // to an answer it gave.
        private static bool IsConnectionFailure(Exception error)
        {
            // These mean the Companion could not be reached; anything else is treated as an answer
            // problem and shown as Problem.
            return error is TimeoutException || error is IOException
                || error is UnauthorizedAccessException || error is ObjectDisposedException;
        }




        /// <summary>
        /// async void timer handler and posted callback. heartbeatRequested is cleared on entry, so
        /// only requests made while this run is in flight cause a follow-up run.
        /// </summary>
        private static async void Tick(object sender, EventArgs e)
        {
            if (heartbeatBusy || stopped) return;
            heartbeatBusy = true;
            heartbeatRequested = false;
            try
            {
                try
                {
                    PilotBuild.EnsureValid();
                    HostContext context = CaptureContext();
                    // SendAsync runs on the thread pool; SwitchTo returns to the command thread
                    // before any session state is read or written.
                    WireResponse heartbeat = await SendAsync(new WireRequest { Operation = "heartbeat", Context = context });
                    await HostThread.SwitchTo();
                    // Stop may have run during the await; nothing after this may act for a stopped
                    // session.
                    if (stopped) return;

                    if (!heartbeat.Success)
                    {
                        // A refused heartbeat shows its error, cut to 350 characters, and skips
                        // receipts, import and polling for this tick.
                        SetLink("Problem", ImportPolicy.Limit(heartbeat.Error ?? "Momentum Companion did not accept this Navisworks window.", 350));
                        return;
                    }

                    // A successful heartbeat ends any start window and start problem recorded by
                    // ConnectionLost.
                    startingUntilUtc = DateTime.MinValue;
                    startProblem = null;
                    CompanionMissing = false;
                    SetLink("Connected");
                    // Subscribing to the clash selection waits for a live connection; Ensure
                    // returns at once once subscribed or disabled.
                    ClashFollow.Ensure();
                    // The receipt goes only after an accepted heartbeat. It is cleared either way,
                    // and a refused receipt ends this tick before polling.
                    if (receipt != null)
                    {
                        WireResponse ack = await SendAsync(receipt);
                        await HostThread.SwitchTo();
                        if (!ack.Success)
                            AdapterDiagnostics.Record("receipt", ImportPolicy.Limit(ack.Error, 350));
                        receipt = null;
                        if (!ack.Success) return;
                    }

                    // Auto-import is considered only for a Ready model and when no model work or
                    // import is already running; any other eligibility resets AutoImport.
                    if (context.ImportEligibility == "Ready")
                    {
                        if (!IsModelBusy && !AutoImport.IsRunning) AutoImport.Consider(context);
                    }
                    else AutoImport.NotReady();
                    // No new focus is polled while model work holds the slot or a receipt waits,
                    // since ExecuteFocus may have set one during the awaits above.
                    if (IsModelBusy || receipt != null) return;

                    WireResponse poll = await SendAsync(new WireRequest { Operation = "poll" });
                    await HostThread.SwitchTo();
                    // A poll is handled as a focus request or as a host action, the focus taking
                    // precedence; only one is acted on per poll.
                    if (!stopped && poll.Success && poll.Focus != null)
                    {
                        ExecuteFocus(poll.Focus);
                    }
                    else if (!stopped && poll.Success && poll.HostAction != null)
                    {
                        // The host action is checked against this window's id and the current
                        // time; the returned name chooses what runs.
                        string action = ImportPolicy.ValidateHostAction(
                            poll.HostAction, ClientId, DateTime.UtcNow);
                        HostThread.Verify();
                        if (action == "AutoImport")
                        {
                            AutoImport.Launch(true);
                        }
                        else if (action == "ReadSelection")
                        {
                            // Selection reads get the session token, so Stop cancels them.
                            NativeSelectionReader.Launch(poll.HostAction, lifetime.Token);
                        }
                        else
                        {
                            // Any other action opens the pane on its import view. A pane still
                            // opening throws, and the general catch shows that as Problem.
                            CoordinationPane pane = MomentumCommands.OpenPane();
                            if (pane == null)
                                throw new InvalidOperationException("The Momentum pane is still opening. Try again in a moment.");

                            pane.ShowImport();
                        }
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception error) when (IsConnectionFailure(error))
                {
                    // The failure may surface on a pool thread after an await, so the link is
                    // changed only back on the command thread.
                    await HostThread.SwitchTo();
                    AdapterDiagnostics.Record("connection", error.GetType().Name + ": " + error.Message);
                    ConnectionLost(error);
                }
                catch (Exception error)
                {
                    await HostThread.SwitchTo();
                    AdapterDiagnostics.Record("heartbeat", error.GetType().Name + ": " + error.Message);
                    SetLink("Problem", ImportPolicy.Limit(error.Message, 350));
                }
            }
            finally
            {
                // Released before the re-request, otherwise RequestHeartbeat would see the busy
                // flag and only set the flag again.
                heartbeatBusy = false;
                try
                {
                    if (heartbeatRequested && !stopped) RequestHeartbeat();
                }
                catch (Exception error) { AdapterDiagnostics.Record("dispatch", error.GetType().Name + ": " + error.Message); }
            }
        }

        // Only when nothing listens at all may Momentum try to start its
        // own Companion, and only once per session.
        private static void ConnectionLost(Exception error)
        {
            // A late failure after Stop changes nothing.
            if (stopped) return;
            // Only a timeout whose message contains "not running", in any case, counts as nothing
            // listening; other failures never start the Companion.
            bool couldNotConnect = error is TimeoutException &&
                (error.Message ?? "").IndexOf("not running", StringComparison.OrdinalIgnoreCase) >= 0;
            if (couldNotConnect && !startAttempted && CompanionSession.Settings.StartCompanion)
            {
                startAttempted = true;
                // Failures in the next 25 seconds keep showing Starting while the Companion comes
                // up.
                startingUntilUtc = DateTime.UtcNow.AddSeconds(25);
                SetLink("Starting");
                bool missing = false;
                // The install check and start run off the command thread. The missing flag is
                // written inside the task and read only after it finished.
                var task = System.Threading.Tasks.Task.Run<string>(() => {
                    try
                    {
                        if (!Shared.VerifiedCompanion.IsInstalled)
                        {
                            missing = true;
                            return "Momentum Companion is not installed on this computer. Run its installer, then open the NWD again.";
                        }
                        Shared.VerifiedCompanion.Start(true);
                        return null;
                    }
                    catch (Exception starting)
                    {
                        AdapterDiagnostics.Record("start", starting.GetType().Name + ": " + starting.Message);
                        return ImportPolicy.Limit(starting.Message, 350);
                    }
                });
                task.ContinueWith(finished => {
                    try
                    {
                        // A task that did not run to completion gets a generic message; a null
                        // problem means the start call returned normally.
                        string problem = finished.Status==System.Threading.Tasks.TaskStatus.RanToCompletion ? finished.Result : "Momentum Companion could not be started. Open it from the Start menu.";
                        bool notInstalled = finished.Status==System.Threading.Tasks.TaskStatus.RanToCompletion && missing;
                        // Results are applied on the command thread, and dropped if the session
                        // stopped meanwhile.
                        HostThread.Post(delegate {
                            try
                            {
                                if (stopped) return;
                                if (problem == null)
                                {
                                    AdapterDiagnostics.Record("start", "Momentum Companion was started for the user.");
                                    return;
                                }
                                // On failure the start window closes at once, so the next
                                // connection failure shows NotRunning with this problem.
                                startingUntilUtc = DateTime.MinValue;
                                startProblem = problem;
                                CompanionMissing = notInstalled;
                                // If a heartbeat already moved the link away from Starting, only
                                // the screens are told, so CompanionMissing can reach them.
                                if (Link == "Starting") SetLink("NotRunning", problem); else Notify();
                            }
                            catch (Exception post) { AdapterDiagnostics.Record("start", post.Message); }
                        });
                    }
                    catch (Exception reporting) { AdapterDiagnostics.Record("start", reporting.Message); }
                }, System.Threading.Tasks.TaskScheduler.Default);
                return;
            }
            // Later failures: inside the start window show Starting; a "not running" timeout shows
            // NotRunning with the stored start problem, which may be null; anything else shows
            // Problem.
            if (DateTime.UtcNow < startingUntilUtc)
            {
                SetLink("Starting");
            }
            else if (couldNotConnect)
            {
                SetLink("NotRunning", startProblem);
            }
            else
            {
                SetLink("Problem", "Momentum Companion did not answer. Trying again.");
            }
        }

        /// <summary>
        /// Must run on the command thread. Every path below ends in Publish, LastContext and
        /// Notify, so Changed fires on each capture, failed or not.
        /// </summary>
        private static HostContext CaptureContext()
        {
            HostThread.Verify();
            Document document = Autodesk.Navisworks.Api.Application.ActiveDocument;
            HostContext context = new HostContext
            {
                ClientId = ClientId, Host = "Navisworks", HostYear = NativeDocumentReader.HostYear,
                ProcessId = Process.GetCurrentProcess().Id,
                CapturedUtc = DateTime.UtcNow.ToString("o"),
                ActiveIssueId = activeIssue,
                ContextSequence = ++contextSequence,
                SelectionGeneration = LiveDocumentState.Generation
            };
            try
            {
                LiveDocumentState.Watch(document);
                LiveDocumentState.ObserveSavedBaseline();
                bool open = document != null && !document.IsDisposed && !document.IsClear;
                // Re-read after Watch and ObserveSavedBaseline, so the context carries the
                // generation as it stands after they ran.
                context.SelectionGeneration = LiveDocumentState.Generation;
                // A closed, replaced or renamed document (path compared case-insensitively) drops
                // the reading quietly, without the resets done by SourceInvalidated.
                if (current != null && (!open
                    || !ReferenceEquals(current.Document, document)
                    || !System.String.Equals(current.Path, document.FileName,
                        StringComparison.OrdinalIgnoreCase)))
                    current = null;
                // The same document with a moved generation or a different saved version gets the
                // full invalidation.
                if (current != null && (!LiveDocumentState.Matches(document, current.Generation)
                    || !System.String.Equals(current.SavedVersion,
                        document.DocumentInfo.Value.FileVersionGuid.ToString("D"),
                        StringComparison.OrdinalIgnoreCase)))
                    SourceInvalidated();
                string modelProblem = null, packageId = null, packageVersion = null;
                if (current != null && open)
                {
                    try
                    {
                        // A failed document check becomes the model problem reported to the
                        // Companion instead of ending the capture.
                        current.VerifyDocument();
                        packageId = current.Hash;
                        packageVersion = current.Version;
                    }
                    catch (Exception error)
                    {
                        modelProblem = ImportPolicy.Limit(error.Message, 350);
                    }
                }
                DocumentPresencePolicy.Apply(context, open,
                    open ? document.FileName : null,
                    open && document.IsModified,
                    packageId, packageVersion,
                    modelProblem);
                // For example, lifetime 7 gives "7-" followed by the source GUID as 32 hex digits.
                if (open) context.WorkDocumentGeneration =
                    LiveDocumentState.DocumentLifetime.ToString(CultureInfo.InvariantCulture)
                    + "-" + document.DocumentInfo.Value.SourceGuid.ToString("N");
                // Ready is held back as Updating while the model is changing, so auto-import waits
                // for the change to finish.
                if (context.ImportEligibility == "Ready" && LiveDocumentState.IsChanging)
                {
                    context.ImportEligibility = "Updating";
                    context.ImportEligibilityMessage = "Navisworks is updating the model. Momentum will read the clashes when it finishes.";
                }
            }
            catch (Exception error)
            {
                // Any failure reports the window as having no open document, with a loading
                // message, rather than failing the heartbeat.
                context.SelectionGeneration = LiveDocumentState.Generation;
                DocumentPresencePolicy.Apply(context, false, null, false, null, null, null);
                context.ImportEligibilityMessage = "Navisworks is loading its file.";
                AdapterDiagnostics.Record("document", error.Message);
            }
            AutoImport.Publish(context);
            LastContext = context;
            Notify();
            return context;
        }

        /// <summary>
        /// Every request carries this window's id. Timeouts are 120 s for reading-commit, 15 s for
        /// reading transfers and 3 s for everything else. The returned task does not come back to
        /// the command thread.
        /// </summary>
        public static Task<WireResponse> SendAsync(WireRequest request)
        {
            request.ClientId = ClientId;
            bool readingTransfer = request.Operation == "import" || request.Operation == "package"
                || request.Operation == "package-page" || request.Operation == "reading-append"
                || request.Operation == "reading-begin";
            int timeout = request.Operation == "reading-commit" ? 120000 : (readingTransfer ? 15000 : 3000);
            return Task.Run(() => Shared.WireClient.Send(request, timeout));
        }

        /// <summary>
        /// Returns to the command thread even when sending throws. A refused request becomes an
        /// exception carrying the Error, else the Message, else a fixed text.
        /// </summary>
        public static async Task<WireResponse> RequireAsync(WireRequest request)
        {
            WireResponse response;
            try { response = await SendAsync(request); }
            finally { await HostThread.SwitchTo(); }
            if (!response.Success) throw new InvalidOperationException(response.Error ?? response.Message ?? "Momentum Companion did not accept the request.");
            return response;
        }

        /// <summary>
        /// Adopts the stamp, then announces it with a heartbeat that must be accepted; the final
        /// Verify confirms the stamp survived the wait.
        /// </summary>
        public static async Task RegisterAsync(SourceStamp source)
        {
            Adopt(source);
            HostContext context = CaptureContext();
            await RequireAsync(new WireRequest { Operation = "heartbeat", Context = context });
            await HostThread.SwitchTo();
            source.Verify();
        }

        public static async Task CheckInAsync()
        {
            HostThread.Verify();
            await RequireAsync(new WireRequest { Operation = "heartbeat", Context = CaptureContext() });
            await HostThread.SwitchTo();
        }

        /// <summary>
        /// Only clashes of the adopted reading can be sent, and a null id never matches. The active
        /// issue changes only after the Companion accepted the focus.
        /// </summary>
        public static async Task<string> ShowInRevitAsync(string issueId)
        {
            PilotBuild.EnsureValid();
            SourceStamp source = RequireCurrent();
            if (!source.IssueIds.Contains(issueId ?? ""))
                throw new InvalidOperationException("This clash is not part of the current reading. Choose a clash from the updated list.");

            await RequireAsync(new WireRequest
            {
                Operation = "focus",
                IssueId = issueId,
                TargetHost = "Revit"
            });
            await HostThread.SwitchTo();
            source.Verify();
            activeIssue = issueId;
            return "Revit is going to the clash.";
        }

        /// <summary>
        /// Holds the model-work slot while the host navigates synchronously on the command thread.
        /// The package check rejects issues from another reading. The finally requests a heartbeat
        /// so the new active issue is reported.
        /// </summary>
        public static async Task<string> FocusHereAsync(CoordinationIssue issue)
        {
            HostThread.Verify();
            using (BeginModelWork("showing a clash"))
            {
                try
                {
                    SourceStamp source = RequireCurrent();
                    FocusRequest request = new FocusRequest
                    {
                        IssueId = issue.Id,
                        PackageId = issue.PackageId,
                        TargetHost = "Navisworks",
                        TargetClientId = ClientId,
                        TargetModelKey = source.Hash,
                        TargetRevision = source.Version,
                        NativeKey = issue.NativeKey,
                        Elements = issue.Participants
                    };
                    ImportPolicy.RequirePackage(issue.PackageId, source.Hash, null, null);
                    string result = NativeNavigator.Focus(source, request);
                    source.Verify();
                    current = source;
                    activeIssue = issue.Id;
                    return result;
                }
                finally
                {
                    await HostThread.SwitchTo();
                    RequestHeartbeatSafe();
                }
            }
        }

        /// <summary>
        /// Each focus id is handled once. lastFocusId is set before the work, so a failed focus is
        /// reported but not retried on the next poll.
        /// </summary>
        private static async void ExecuteFocus(FocusRequest focus)
        {
            if (focus == null || focus.Id == null || focus.Id == lastFocusId) return;
            lastFocusId = focus.Id;
            bool succeeded = false;
            string message;
            IDisposable work = null;
            try
            {
                // Requests meant for another host or another Navisworks window fail with a message
                // instead of moving this view.
                if (!string.Equals(focus.TargetHost, "Navisworks", StringComparison.OrdinalIgnoreCase)
                    || focus.TargetClientId != ClientId)
                    throw new InvalidOperationException("This request was meant for another Navisworks window.");
                work = BeginModelWork("showing a clash");
                SourceStamp source = RequireCurrent();
                if (focus.TargetModelKey != source.Hash)
                    throw new InvalidOperationException("This clash came from a different NWD. Open that NWD in Navisworks to see it.");
                message = NativeNavigator.Focus(source, focus);
                source.Verify();
                current = source;
                activeIssue = focus.IssueId;
                succeeded = true;
                ClashFollow.Shown(focus.IssueId);
            }
            catch (Exception error)
            {
                // Any failure, including a busy model slot, becomes a Failed receipt with its
                // message cut to 350 characters.
                message = "Not shown in Navisworks: " + ImportPolicy.Limit(error.Message, 350);
            }
            try
            {
                await HostThread.SwitchTo();
                // work stays null when BeginModelWork threw, so only a slot taken here is
                // released.
                if (null != work) work.Dispose();
                // The receipt is sent by the next connected heartbeat, which this request starts.
                receipt = new WireRequest
                {
                    Operation = "complete",
                    Focus = focus,
                    Status = succeeded ? "Succeeded" : "Failed",
                    ResultMessage = message
                };
                RequestHeartbeatSafe();
            }
            catch (Exception error) { AdapterDiagnostics.Record("dispatch", error.GetType().Name + ": " + error.Message); }
        }

        /// <summary>
        /// Command-thread only. Fails while no reading is adopted or it is still being read, and
        /// verifies the stamp before handing it out.
        /// </summary>
        private static SourceStamp RequireCurrent()
        {
            HostThread.Verify();
            SourceStamp source = current;
            if (source == null || !source.IsFinalized)
                throw new InvalidOperationException("Momentum is updating the clashes from the open model. Try again when reading finishes.");

            source.Verify();
            return source;
        }
    }
}
