/*
 * A Navisworks dockable WinForms pane that lists coordination clashes from the companion session
 * one page at a time. It lets the user filter, review and save them, and sends a chosen clash to
 * Revit or frames it in Navisworks. Board and chooser callbacks are wired in the constructor to
 * async handlers that all pass through Run, which records faults. CompanionSession.Changed drives
 * SessionChanged, which resets paging when the package changes and decides when LoadClashesAsync
 * should reload. Replies are checked against a request counter so stale answers are dropped. Each
 * await returns to the host thread before controls are touched, and the disposed flag stops work
 * once Dispose has run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

using Autodesk.Navisworks.Api;
using ZenvoFen.Companion.Shared;

namespace ZenvoFen.Companion.Navisworks
{
    /// <summary>
    /// Holds the paging, filter and Revit-link state for the single package shown. Two timers drive
    /// background work: one polls Revit connections and one delays automatic following after a
    /// pick.
    /// </summary>
    internal sealed class CoordinationPane : UserControl
    {
        /// <summary>
        /// Sent as PageSize with each page request. MovePageAsync also uses it as the step back
        /// when no earlier offset is stored.
        /// </summary>
        private const int HostPageSize = 250;

        /// <summary>
        /// The board and the chooser fill the same area. ShowBoard and ShowChooser toggle their
        /// visibility so only one is on screen at a time.
        /// </summary>
        private readonly ClashBoard board = new ClashBoard { Dock = DockStyle.Fill };
        private readonly ImportChooser chooser = new ImportChooser { Dock = DockStyle.Fill, Visible = false };
        /// <summary>
        /// Polls the Revit connection state every six seconds. It runs only while the pane is
        /// visible and is stopped again in OnVisibleChanged and Dispose.
        /// </summary>
        private readonly Timer refresh = new Timer { Interval = 6000 };
        /// <summary>
        /// A one-shot delay after a pick, so Revit follows only a clash that stays selected for 400
        /// ms rather than every clash the user passes over.
        /// </summary>
        private readonly Timer followDelay = new Timer { Interval = 400 };
        private bool disposed;
        /// <summary>
        /// The package whose page is on the board. Compose shows the clash count only while this
        /// still equals the session's current package.
        /// </summary>
        private string loadedPackage;
        /// <summary>
        /// The package with a page request in flight. It blocks paging and stops SessionChanged
        /// from starting a second load of the same package.
        /// </summary>
        private string loadingPackage;
        /// <summary>
        /// The previous AutoImport.State. SessionChanged compares against it so a reload fires
        /// once, on the change into Done or NeedsChoice, not on every later event.
        /// </summary>
        private string lastReadingState;
        /// <summary>
        /// A reload that could not start yet, for example while disconnected or importing. It is
        /// also set again when the latest load fails, so a later SessionChanged retries.
        /// </summary>
        private bool reloadWanted;
        private int listedTotal;
        private int pageOffset;
        /// <summary>
        /// The offset the server gave for the following page, or -1 when the reply said there is no
        /// further page.
        /// </summary>
        private int nextOffset = -1;
        /// <summary>
        /// The review revision returned by the last page and sent back with the next one. Zero asks
        /// for a fresh view.
        /// </summary>
        private int reviewRevision;
        /// <summary>
        /// Incremented by each load and by a package switch. A reply whose captured number no
        /// longer matches this is treated as stale and ignored.
        /// </summary>
        private int pageRequest;
        private string query = "";
        private string reviewStatus = "All";
        /// <summary>
        /// Offsets of pages already visited, so Back returns to the exact start of the earlier
        /// page. Filter changes and reloads clear it.
        /// </summary>
        private readonly Stack<int> priorOffsets = new Stack<int>();
        private bool revitConnected;
        private string revitTitle;
        /// <summary>
        /// Set while RefreshRevitAsync is waiting on its request, so timer ticks and visibility
        /// changes cannot start overlapping polls.
        /// </summary>
        private bool hostsBusy;
        /// <summary>
        /// The clash id waiting on followDelay. The tick acts only if the board still has this
        /// clash selected.
        /// </summary>
        private string followId;
        /// <summary>
        /// Kept in a field so Dispose can check by reference that ClashFollow.Veto is still this
        /// pane's delegate before clearing it.
        /// </summary>
        private readonly Func<string, string> veto;

        public CoordinationPane()
        {
            Dock = DockStyle.Fill;
            BackColor = BoardTheme.Back;
            Font = BoardTheme.Text;
            AutoScaleMode = AutoScaleMode.None;
            Controls.Add(board);
            Controls.Add(chooser);

            // A manual request both frames the clash in Navisworks and is non-automatic, so
            // failures are reported more fully than during auto-follow.
            board.ShowInRevitRequested = issue =>
                Run(async () => await ShowInRevitAsync(issue, true, false));

            board.ShowHereRequested = issue =>
                Run(async () => await ShowHereAsync(issue));

            board.SaveRequested = (issue, status, note) =>
                Run(async () => await SaveAsync(issue, status, note));

            board.ActionRequested = action =>
                Run(async () => await StatusActionAsync(action));

            // The awaited completed task only makes the lambda async so it fits Run, which adds
            // the build check and fault handling.
            board.ChooseRequested = () =>
                Run(async () => { ShowChooser(); await System.Threading.Tasks.Task.CompletedTask; });

            board.OpenCompanionRequested = () =>
                Run(async () => await OpenCompanionAsync());

            board.RefreshRequested = () =>
                Run(async () => await LoadClashesAsync(true));

            board.PageRequested = direction =>
                Run(async () => await MovePageAsync(direction));

            // A new search or status filter starts on the first page. The review revision and back
            // history are dropped because the old offsets belonged to a different result set.
            board.QueryRequested = (words, status) =>
                Run(async () =>
                {
                    query = words ?? "";
                    reviewStatus = status;
                    pageOffset = reviewRevision = 0;
                    priorOffsets.Clear();
                    await LoadClashesAsync(false);
                });

            // The option is saved at once, so it persists even if Navisworks closes without
            // another save.
            board.AutoReadChanged = value =>
                Run(async () =>
                {
                    CompanionSession.Settings.AutoRead = value;
                    CompanionSession.SaveSettings();
                    await System.Threading.Tasks.Task.CompletedTask;
                });

            board.RevitFollowsChanged = value =>
                Run(async () =>
                {
                    CompanionSession.Settings.RevitFollows = value;
                    CompanionSession.SaveSettings();
                    await System.Threading.Tasks.Task.CompletedTask;
                });

            // Picks are handled directly rather than through Run. Picked sends only its own async
            // steps through Run.
            board.ClashPicked = Picked;

            chooser.BackRequested = () =>
                Run(async () => { ShowBoard(); await System.Threading.Tasks.Task.CompletedTask; });

            // After an import choice finishes, the board returns, shows the outcome and tells
            // AutoImport how many items were held out of the total, then reloads the list.
            chooser.Finished = (done, held, total) =>
                Run(async () =>
                {
                    ShowBoard();
                    board.ShowResult(done, false);
                    AutoImport.ChoiceRead(held, total);
                    await LoadClashesAsync(false);
                });

            // Static session and follow events are subscribed here and removed in Dispose. Without
            // that removal they would keep calling into a closed pane.
            CompanionSession.Changed += SessionChanged;
            ClashFollow.ClashShown += ClashShown;
            ClashFollow.Result += FollowResult;
            // The delegate is stored before it is published so the same instance can be compared
            // by reference in Dispose.
            veto = FollowVeto;
            ClashFollow.Veto = veto;

            // Poll failures are only recorded by Run, not shown on the board, so a passing link
            // problem does not keep raising messages.
            refresh.Tick += (s, e) =>
                Run(async () => await RefreshRevitAsync(), report: false);

            // Stopping first makes the timer one-shot. The pending id is taken and cleared, then
            // compared with the current selection so quick browsing sends only the settled clash,
            // with automatic set to true.
            followDelay.Tick += (s, e) =>
            {
                followDelay.Stop();
                var id = followId;
                followId = null;
                var current = board.Selected;
                if (current != null && current.Id == id)
                    Run(async () => await ShowInRevitAsync(current, true, true));
            };

            // Applies the saved options, runs one SessionChanged so an already-open package loads,
            // and starts polling.
            board.SetOptions(CompanionSession.Settings.AutoRead, CompanionSession.Settings.RevitFollows);
            SessionChanged();
            refresh.Start();
        }

        /// <summary>
        /// Public entry points also go through Run so they get the same build check and error
        /// display as board actions.
        /// </summary>
        internal void ShowIssues() { Run(async () => { ShowBoard(); await Task.CompletedTask; }); }
        internal void ShowImport() { Run(async () => { ShowChooser(); await Task.CompletedTask; }); }
        internal void OpenCompanion() { Run(async () => await OpenCompanionAsync()); }

        /// <summary>
        /// A fire-and-forget wrapper used as async void. Each action first passes
        /// PilotBuild.EnsureValid. Cancellation ends quietly. Any other exception is recorded and,
        /// when report is set and the pane is alive, shown cut to 350 characters. Failures while
        /// reporting are swallowed so nothing escapes the async void.
        /// </summary>
        private async void Run(Func<Task> action, bool report = true)
        {
            if (disposed) return;
            try
            {
                PilotBuild.EnsureValid();
                await action();
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception exception)
            {
                try
                {
                    // The exception may surface after an await that left the host thread, so
                    // control returns there before the board is touched.
                    await HostThread.SwitchTo();
                    AdapterDiagnostics.Record("pane", exception.GetType().Name + ": " + exception.Message);
                    if (report && !disposed)
                        board.ShowResult(ImportPolicy.Limit(exception.Message, 350), true);
                }
                catch
                {
                    // The pane is closing or Navisworks has lost the host.
                }
            }
        }

        /// <summary>
        /// Events may come from any thread. The handler reposts itself to the host thread and does
        /// all its work there, which keeps the pane fields single-threaded.
        /// </summary>
        private void SessionChanged()
        {
            if (disposed) return;

            if (!HostThread.IsHostThread)
            {
                try { HostThread.Post(SessionChanged); }
                catch
                {
                    // The pane is closing or Navisworks has lost the host.
                }
                return;
            }

            try
            {
            var context = CompanionSession.LastContext;
            var packageId = CompanionSession.CurrentPackageId;

            // Any package change cancels a pending follow, because the waiting id belongs to the
            // previous package.
            if (packageId != loadedPackage) { followDelay.Stop(); followId = null; }

            // Only when one loaded package is replaced by another: bumping pageRequest makes
            // in-flight replies for the old package stale. Then paging, filter and pages are
            // reset. On first open, loadedPackage is null and this is skipped.
            if (packageId != loadedPackage && loadedPackage != null)
            {
                pageRequest++;
                loadedPackage = loadingPackage = null;
                pageOffset = reviewRevision = listedTotal = 0;
                nextOffset = -1;
                query = "";
                reviewStatus = "All";
                priorOffsets.Clear();
                board.ClearPages();
            }

            // The chooser drops its file once no document is open or the open document's path is
            // no longer the one it shows.
            if (chooser.HasFile && (context == null || !context.HasOpenDocument
                || !chooser.ShowsFile(context.DocumentPath)))
                chooser.Forget();

            // For example, Running then Done sets reloadWanted once. Further events while the
            // state stays Done leave it alone because lastReadingState already matches.
            var state = AutoImport.State;
            if (state != lastReadingState && (state == "Done" || state == "NeedsChoice"))
                reloadWanted = true;
            lastReadingState = state;

            if (packageId != null && packageId != loadedPackage)
                reloadWanted = true;

            // A wanted reload starts only when a package is open, the session is connected, no
            // import is running and this package is not already loading. Otherwise the flag stays
            // set for a later event.
            if (reloadWanted && packageId != null
                && CompanionSession.IsConnected && !AutoImport.IsRunning
                && packageId != loadingPackage)
            {
                reloadWanted = false;
                Run(async () => await LoadClashesAsync(false), false);
            }

            // The status text is rebuilt on every session change, whether or not a reload started.
            Compose();
            }
            catch (Exception exception)
            {
                AdapterDiagnostics.Record("pane", exception.GetType().Name + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Gathers a snapshot of session, import and Revit state into BoardInput for BoardText.
        /// ClashCount is -1 whenever the listed page is not for the current package.
        /// </summary>
        private void Compose()
        {
            var context = CompanionSession.LastContext;
            var input = new BoardInput
            {
                Connection = CompanionSession.Link,
                ConnectionMessage = CompanionSession.LinkMessage,
                HasDocument = context != null && context.HasOpenDocument,
                DocumentTitle = context?.DocumentTitle,
                DocumentKind = context?.DocumentKind,
                Eligibility = context?.ImportEligibility,
                EligibilityMessage = context?.ImportEligibilityMessage,
                AutoState = AutoImport.State,
                AutoMessage = AutoImport.Message,
                AutoCount = AutoImport.Count,
                AutoTotal = AutoImport.Total,
                AutoFraction = AutoImport.Fraction,
                ClashCount = loadedPackage != null && loadedPackage == CompanionSession.CurrentPackageId
                    ? listedTotal : -1,
                RevitConnected = revitConnected,
                RevitTitle = revitTitle,
                CompanionMissing = CompanionSession.CompanionMissing
            };

            board.SetStatus(BoardText.Compose(input));
        }

        private void ShowBoard()
        {
            chooser.Visible = false;
            board.Visible = true;
            board.BringToFront();
        }

        /// <summary>
        /// Publish labels are read only when the context reports an open document. They seed the
        /// default supplier, while the default project comes from the document path.
        /// </summary>
        private void ShowChooser()
        {
            var context = CompanionSession.LastContext;
            string publisher = null, author = null;
            if (context != null && context.HasOpenDocument)
                NativeDocumentReader.ReadPublishLabels(
                    Autodesk.Navisworks.Api.Application.ActiveDocument,
                    out publisher, out author);
            chooser.Open(AutoImport.PendingChoice,
                ImportPolicy.DefaultProject(context?.DocumentPath),
                ImportPolicy.DefaultSupplier(publisher, author));
            board.Visible = false;
            chooser.Visible = true;
            chooser.BringToFront();
        }

        /// <summary>
        /// Ignored while a load is in flight. Forward pushes the current offset and jumps to
        /// nextOffset. Back pops the stack, or steps back one page size clamped at zero, so 600
        /// with an empty stack gives 350. Forward on the last page or Back at offset zero returns
        /// without loading.
        /// </summary>
        private async Task MovePageAsync(int direction)
        {
            if (loadingPackage != null) return;
            if (direction > 0 && nextOffset >= 0)
            {
                priorOffsets.Push(pageOffset);
                pageOffset = nextOffset;
            }
            else if (direction < 0 && pageOffset > 0)
                pageOffset = priorOffsets.Count > 0
                    ? priorOffsets.Pop()
                    : Math.Max(0, pageOffset - HostPageSize);
            else return;
            await LoadClashesAsync(false);
        }

        /// <summary>
        /// asked marks a user refresh: it shows messages and resets the review revision. locateId
        /// asks the server for the page that holds that clash.
        /// </summary>
        private async Task LoadClashesAsync(bool asked, string locateId = null)
        {
            var package = CompanionSession.CurrentPackageId;
            if (package == null)
            {
                if (asked) board.ShowResult(
                    "Open the coordinator's NWD first. Its clashes appear here by themselves.", false);
                return;
            }

            // The number is captured before any await so every later step can tell whether a newer
            // load or a package switch has overtaken this one.
            var requestNumber = ++pageRequest;
            loadingPackage = package;
            if (asked) reviewRevision = 0;
            var request = new WireRequest
            {
                Operation = "package-page", PackageId = package, Offset = pageOffset,
                PageSize = HostPageSize, Query = query,
                ReviewStatus = reviewStatus == "All" ? null : reviewStatus,
                ReviewRevision = reviewRevision, LocateIssueId = locateId
            };
            // Marks the board as loading while keeping the current counts until the reply arrives.
            board.SetPage(pageOffset, board.ClashCount, 0, listedTotal, false, true, null);
            try
            {
                WireResponse answer;
                // A review-changed error matters only if a nonzero revision was sent. The request
                // is then retried once from the first page with revision zero, and back history is
                // dropped. The retry is skipped if the load was superseded meanwhile.
                try { answer = await CompanionSession.RequireAsync(request); }
                catch (InvalidOperationException changed)
                when (request.ReviewRevision != 0
                      && changed.Message.IndexOf("review changed",
                          StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    await HostThread.SwitchTo();
                    if (disposed || requestNumber != pageRequest
                        || package != CompanionSession.CurrentPackageId)
                        return;
                    request.ReviewRevision = 0;
                    request.Offset = 0;
                    priorOffsets.Clear();
                    answer = await CompanionSession.RequireAsync(request);
                }
                await HostThread.SwitchTo();
                // After the await, the reply is ignored if the pane was closed, a newer load began
                // or the package switched.
                if (disposed || requestNumber != pageRequest
                    || package != CompanionSession.CurrentPackageId) return;
                if (answer.Package?.Id != package)
                    throw new InvalidOperationException(
                        "The open model changed. Read its clashes again.");
                loadedPackage = package;
                listedTotal = answer.Package.IssueCount;
                // The offset comes from the reply, so a page the server chose for locateId becomes
                // the current one.
                pageOffset = answer.Offset;
                nextOffset = answer.HasMore ? answer.NextOffset : -1;
                reviewRevision = answer.ReviewRevision;
                board.SetPage(pageOffset, answer.Issues?.Count ?? 0, answer.Total,
                    listedTotal, answer.HasMore, false, answer.StatusCounts);
                board.SetClashes(answer.Issues);
                if (locateId != null) board.SelectClash(locateId);
                // A selected clash that arrived without details has them fetched in the
                // background.
                if (board.Selected != null && board.Selected.DetailsDeferred)
                    Run(async () => await LoadDetailsAsync(board.Selected.Id), false);
                if (asked) board.ShowResult("The list is up to date.", false);
                Compose();
                await RefreshRevitAsync();
            }
            catch
            {
                // Only a failure of the latest load sets reloadWanted so SessionChanged retries.
                // Rethrowing lets Run record and show the error.
                if (requestNumber == pageRequest) reloadWanted = true;
                throw;
            }
            finally
            {
                // Only the latest request clears the loading marker. An older load that finishes
                // late must not unblock paging for the newer one.
                if (requestNumber == pageRequest) loadingPackage = null;
            }
        }

        /// <summary>
        /// Skipped when the pane is hidden, disconnected or already polling. It picks a Revit host
        /// with an open document, preferring one bound to the current package and otherwise taking
        /// the first. Status is recomposed only when the connection flag or title changed.
        /// </summary>
        private async Task RefreshRevitAsync()
        {
            if (disposed || hostsBusy || !Visible || !CompanionSession.IsConnected) return;
            hostsBusy = true;
            try
            {
                var response = await CompanionSession.RequireAsync(
                    new WireRequest { Operation = "list", PackageId = "connections-only" });
                await HostThread.SwitchTo();
                if (disposed) return;
                var package = CompanionSession.CurrentPackageId;
                var hosts = (response.Hosts ?? new List<HostContext>())
                    .Where(h => h != null && h.Host == "Revit" && h.HasOpenDocument).ToList();
                var matched = (response.Bindings ?? new List<ModelBinding>())
                    .Where(b => b != null && b.PackageId == package)
                    .Select(b => b.TargetClientId).ToList();
                var revit = hosts.FirstOrDefault(h => matched.Contains(h.ClientId))
                    ?? hosts.FirstOrDefault();
                var connected = revit != null;
                var title = revit == null ? null : revit.DocumentTitle;
                if (connected != revitConnected || title != revitTitle)
                {
                    revitConnected = connected;
                    revitTitle = title;
                    Compose();
                }
            }
            finally { hostsBusy = false; }
        }

        /// <summary>
        /// Records the active issue. A clash without details is fetched first, and Picked runs
        /// again with the full clash only if it is still selected. Otherwise, with RevitFollows on,
        /// each pick restarts the 400 ms delay.
        /// </summary>
        private void Picked(CoordinationIssue issue)
        {
            if (issue == null) return;
            CompanionSession.SetActiveIssue(issue.Id);
            if (issue.DetailsDeferred)
            {
                Run(async () =>
                {
                    var detailed = await LoadDetailsAsync(issue.Id);
                    if (detailed != null && board.Selected?.Id == issue.Id)
                        Picked(detailed);
                }, true);
                return;
            }
            if (!CompanionSession.Settings.RevitFollows) return;
            followId = issue.Id;
            followDelay.Stop();
            followDelay.Start();
        }

        /// <summary>
        /// Captures the session and package before asking, and returns null if either changed or
        /// the pane closed during the wait. A reply for another id or package, or one still without
        /// details, raises an error rather than updating the board.
        /// </summary>
        private async Task<CoordinationIssue> LoadDetailsAsync(string id)
        {
            var source = CompanionSession.Current;
            var package = CompanionSession.CurrentPackageId;
            var answer = await CompanionSession.RequireAsync(
                new WireRequest { Operation = "get", IssueId = id });
            await HostThread.SwitchTo();
            if (disposed || source == null || source != CompanionSession.Current
                || package != CompanionSession.CurrentPackageId) return null;
            source.Verify();
            if (answer.Issue == null || answer.Issue.Id != id
                || answer.Issue.PackageId != package || answer.Issue.DetailsDeferred)
                throw new InvalidOperationException(
                    "The clash details could not be confirmed. Refresh the list and try again.");
            board.UpdateClash(answer.Issue);
            return answer.Issue;
        }

        /// <summary>
        /// Only viewpoints and groups with no participants count as elementless. Other kinds go to
        /// Revit even when empty.
        /// </summary>
        private bool HasNoElements(CoordinationIssue issue)
        {
            return (issue.Kind == "Viewpoint" || issue.Kind == "Group")
                && (issue.Participants == null || issue.Participants.Count == 0);
        }

        /// <summary>
        /// frameHere frames the clash in Navisworks before asking Revit. automatic marks a call
        /// from the follow timer, which skips Revit when it is not connected and is reported less
        /// loudly.
        /// </summary>
        private async Task ShowInRevitAsync(CoordinationIssue issue, bool frameHere, bool automatic)
        {
            if (issue == null) return;
            if (issue.DetailsDeferred)
            {
                var detailed = await LoadDetailsAsync(issue.Id);
                // If the selection moved while details loaded, the now-outdated request is
                // dropped.
                if (detailed == null || board.Selected?.Id != issue.Id) return;
                issue = detailed;
            }
            // Clears any pending follow so the timer cannot send the same clash again.
            followDelay.Stop();
            followId = null;

            // A viewpoint or a clash group are folders, not one clash. They hold
            // no elements of their own to point at. Frame what they contain in
            // Navisworks and stop there, rather than send Revit off to identify
            // elements it cannot find. Choosing a clash under the same group
            // still takes Revit there.
            if (HasNoElements(issue))
            {
                var noted = await CompanionSession.FocusHereAsync(issue);
                await HostThread.SwitchTo();
                if (!disposed)
                    board.ShowResult(noted + (issue.Kind == "Viewpoint"
                        ? " A saved viewpoint has no elements, so Revit stays where it is."
                        : " A clash group has no elements of its own. Choose one of its clashes to go there in Revit."), false);
                return;
            }

            // Holds a Navisworks framing error cut to 250 characters. Revit is still asked, and
            // the error is appended to the result.
            string here = null;
            if (frameHere)
            {
                try { await CompanionSession.FocusHereAsync(issue); }
                catch (Exception error) { here = ImportPolicy.Limit(error.Message, 250); }
                await HostThread.SwitchTo();
            }

            // When following automatically, ask Revit only while one is connected.
            if (automatic && (!revitConnected || !CompanionSession.IsConnected))
            {
                if (!disposed) board.ShowResult(
                    here == null ? "" : "Not shown in Navisworks: " + here, false);
                return;
            }

            string revit;
            // A Revit failure becomes a message from BoardText.RevitAnswer, which also decides
            // whether it counts as a problem. A framing failure on a manual request forces the
            // problem flag.
            try { revit = await CompanionSession.ShowInRevitAsync(issue.Id); }
            catch (Exception error)
            {
                await HostThread.SwitchTo();
                if (disposed) return;
                var message = BoardText.RevitAnswer(error.Message, automatic, revitConnected, out var report);
                if (here != null)
                {
                    message += " Navisworks stayed where it was: " + here;
                    report |= !automatic;
                }
                board.ShowResult(message, report);
                return;
            }
            await HostThread.SwitchTo();
            if (disposed) return;
            if (here == null) board.ShowResult(revit, false);
            else board.ShowResult(revit + " Navisworks stayed where it was: " + here, !automatic);
        }

        /// <summary>
        /// Gate a clash that came from the model, not from the pane. Returning a
        /// string refuses it, and that string is what gets shown.
        /// </summary>
        private string FollowVeto(string id)
        {
            // While the pane is closed or hidden nothing is refused. Without Revit, the clash is
            // refused with an empty string. Once the source is finalized, an id outside its issue
            // ids is refused with guidance to read it first.
            if (disposed || !Visible) return null;
            if (!revitConnected) return "";
            var source = CompanionSession.Current;
            if (source != null && source.IsFinalized && !source.IssueIds.Contains(id))
                return "This clash has not been read yet. Choose what to read to add its test.";
            return null;
        }

        /// <summary>
        /// Frames the clash in Navisworks only, and cancels a pending follow so Revit is not moved
        /// afterwards.
        /// </summary>
        private async Task ShowHereAsync(CoordinationIssue issue)
        {
            if (issue == null) return;
            followDelay.Stop();
            followId = null;
            var message = await CompanionSession.FocusHereAsync(issue);
            await HostThread.SwitchTo();
            if (!disposed) board.ShowResult(message, false);
        }

        /// <summary>
        /// Sends the update with the clash's revision as ExpectedRevision. If the update throws,
        /// the latest copy is fetched with SendAsync, shown when that fetch succeeds, and the error
        /// is rethrown for Run to report. On success the list reloads from a fresh review revision.
        /// </summary>
        private async Task SaveAsync(CoordinationIssue issue, string status, string note)
        {
            if (issue == null) return;
            board.SetSaving(true);
            try
            {
                WireResponse answer;
                try
                {
                    answer = await CompanionSession.RequireAsync(new WireRequest
                    {
                        Operation = "update", IssueId = issue.Id,
                        ExpectedRevision = issue.Revision, Status = status,
                        Note = note, Assignee = issue.Assignee
                    });
                }
                catch (InvalidOperationException)
                {
                    var latest = await CompanionSession.SendAsync(
                        new WireRequest { Operation = "get", IssueId = issue.Id });
                    await HostThread.SwitchTo();
                    if (!disposed && latest.Success && latest.Issue != null)
                        board.UpdateClash(latest.Issue);
                    throw;
                }
                await HostThread.SwitchTo();
                if (disposed) return;
                if (answer.Issue != null) board.UpdateClash(answer.Issue);
                board.NoteSaved(issue.Id, note);
                // The save changes review data, so the revision is reset to make the reload ask
                // for a fresh view.
                reviewRevision = 0;
                await LoadClashesAsync(false);
                await HostThread.SwitchTo();
                if (!disposed) board.ShowResult(note.Length > 0
                    ? "Saved. Status: " + status + ". The note was added."
                    : "Saved. Status: " + status + ".", false);
            }
            finally
            {
                // The switch can fail while the pane closes. It is guarded so the saving flag is
                // cleared whenever the pane is still alive.
                try { await HostThread.SwitchTo(); }
                catch
                {
                    // The pane closed or the host stopped.
                }
                if (!disposed) board.SetSaving(false);
            }
        }

        /// <summary>
        /// Try again, read now and read clashes all relaunch the import. Only opening the companion
        /// returns real asynchronous work.
        /// </summary>
        private Task StatusActionAsync(BoardAction action)
        {
            switch (action)
            {
                case BoardAction.Stop: AutoImport.Cancel(); break;
                case BoardAction.TryAgain:
                case BoardAction.ReadNow:
                case BoardAction.ReadClashes: AutoImport.Launch(true); break;
                case BoardAction.Choose: ShowChooser(); break;
                case BoardAction.OpenCompanion: return OpenCompanionAsync();
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Asks the companion to show itself with the selected clash. On a timeout it is started on
        /// a worker thread and a heartbeat is requested. Other errors reach Run.
        /// </summary>
        private async Task OpenCompanionAsync()
        {
            try
            {
                await CompanionSession.RequireAsync(new WireRequest
                {
                    Operation = "show", IssueId = board.Selected?.Id
                });
                await HostThread.SwitchTo();
                if (!disposed) board.ShowResult("Momentum Companion is open.", false);
            }
            catch (TimeoutException)
            {
                await Task.Run(() => VerifiedCompanion.Start(false));
                await HostThread.SwitchTo();
                if (!disposed) board.ShowResult("Momentum Companion is starting.", false);
                CompanionSession.RequestHeartbeatSafe();
            }
        }

        private void ClashShown(string id)
        {
            // Runs on the host thread. A handler that throws here would end the
            // whole pane, so faults are recorded instead.
            if (disposed) return;
            try
            {
                // If the clash is on the current page it is selected, and its details are loaded
                // if deferred. Otherwise it is loaded only when the finalized source lists it.
                if (board.SelectClash(id))
                {
                    if (board.Selected != null && board.Selected.DetailsDeferred)
                        Run(async () => await LoadDetailsAsync(id), false);
                    return;
                }
                var source = CompanionSession.Current;
                if (source == null || !source.IsFinalized || !source.IssueIds.Contains(id)) return;
                // Clear the filter and load the page that holds the clash.
                query = "";
                reviewStatus = "All";
                pageOffset = reviewRevision = 0;
                priorOffsets.Clear();
                board.ResetQuery();
                // locateId makes the server return the page that holds the clash, and
                // LoadClashesAsync then selects it.
                Run(async () => await LoadClashesAsync(false, id), false);
            }
            catch (Exception error)
            {
                AdapterDiagnostics.Record("pane", error.GetType().Name + ": " + error.Message);
            }
        }
        /// <summary>
        /// Shows results reported by ClashFollow. A failure is recorded rather than thrown back
        /// into the raising code.
        /// </summary>
        private void FollowResult(string message, bool problem)
        {
            if (disposed) return;
            try { board.ShowResult(message, problem); }
            catch (Exception error)
            {
                AdapterDiagnostics.Record("pane", error.GetType().Name + ": " + error.Message);
            }
        }

        /// <summary>
        /// Polling runs only while visible. Becoming visible also triggers an immediate poll so the
        /// Revit status is current.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (disposed) return;
            if (Visible)
            {
                refresh.Start();
                Run(async () => await RefreshRevitAsync(), report: false);
            }
            else refresh.Stop();
        }

        /// <summary>
        /// disposed is set first so pending callbacks and Run exit early. The veto is cleared only
        /// while it is still this pane's delegate, so one set by another pane is left in place.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !disposed)
            {
                disposed = true;
                CompanionSession.Changed -= SessionChanged;
                ClashFollow.ClashShown -= ClashShown;
                ClashFollow.Result -= FollowResult;
                if (ReferenceEquals(ClashFollow.Veto, veto)) ClashFollow.Veto = null;
                refresh.Stop();
                refresh.Dispose();
                followDelay.Stop();
                followDelay.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
