/*
 * The main window of a tray companion for reviewing coordination clashes. On each three-second
 * tick, and whenever the broker or a host reports a change, RefreshNow reads package headers and
 * bindings under broker.Gate and works out which file to show through HomeState.Compute. It then
 * updates the headline, host rows, notice and footer, and reloads the paged clash list through
 * ReadRows and RenderRows. Selecting a row loads that clash into the inspector fields. Edits that
 * are not saved are parked in drafts when the selection moves, and restored when the clash is
 * selected again. Save, show and import actions go to broker.Handle as WireRequests, and any
 * failure is routed through Try into the notice strip.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ZenvoFen.Companion.Shared;

namespace ZenvoFen.Companion
{
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Shared with the rest of the app. Every read of its Store here happens inside lock
        /// (broker.Gate), and the page reads go through the same lock.
        /// </summary>
        private readonly Broker broker;
        private readonly ActivityRecorder activity;
        /// <summary>
        /// When true, the window is shown without taking activation, notices never start their
        /// clear timer, and opening does not move keyboard focus.
        /// </summary>
        private readonly bool renderFixture;
        private readonly WorkContextController workContext;
        /// <summary>
        /// Runs only while the window is visible (see VisibleChanged), so a hidden tray window does
        /// no periodic reads.
        /// </summary>
        private readonly Timer refresh = new Timer { Interval = 3000 };
        private readonly Timer searchDelay = new Timer { Interval = 250 };
        /// <summary>
        /// Clears the notice 14 s after it was shown, but only once no store or activity error
        /// remains.
        /// </summary>
        private readonly Timer noticeTimer = new Timer { Interval = 14000 };
        private HomeState home;
        /// <summary>
        /// Refreshed from the store on every RefreshNow; FillFiles and RenderRows read it to build
        /// the file picker and the caption.
        /// </summary>
        private List<CoordinationPackage> headers = new List<CoordinationPackage>();
        /// <summary>
        /// Holds only the current page, at most PageRows issues, as returned by the last ReadRows.
        /// </summary>
        private List<CoordinationIssue> rows = new List<CoordinationIssue>();
        /// <summary>
        /// The clash loaded into the inspector. It is the store's copy at load time, and its
        /// Revision is what Save sends as ExpectedRevision.
        /// </summary>
        private CoordinationIssue selected;
        private const int PageRows = 200;
        /// <summary>
        /// Zero-based index of the first row of the current page. It returns to 0 when the shown
        /// file changes or a filter is applied.
        /// </summary>
        private int pageOffset;
        /// <summary>
        /// The review revision the current page was read at. It is passed back on the next page
        /// read so the store can refuse a page from a review that has since changed.
        /// </summary>
        private int pageRevision;
        private int pageTotal;
        /// <summary>
        /// An issue id sent with the next page read only. SelectIssue sets it, and ReadRows clears
        /// it after the read.
        /// </summary>
        private string locateIssueId;
        /// <summary>
        /// Offset of the next page, or -1 when the store said there are no more rows; it drives the
        /// Next button.
        /// </summary>
        private int pageNext = -1;
        /// <summary>
        /// Per-status counts for the chips, keyed by status, with "all" for the All chip.
        /// </summary>
        private Dictionary<string, int> pageCounts = new Dictionary<string, int>();
        /// <summary>
        /// A file the reviewer or SelectIssue picked explicitly. RefreshNow passes it to
        /// HomeState.Compute as the preferred package and drops it when a newly opened file takes
        /// over.
        /// </summary>
        private string chosenPackageId;
        /// <summary>
        /// The file HomeState reports as open in the host, as of the last refresh. A change in it
        /// is what triggers follow.
        /// </summary>
        private string openPackageId;
        /// <summary>
        /// The file whose clashes are actually in the list. ReadRows uses it for every page
        /// request.
        /// </summary>
        private string shownPackageId;
        /// <summary>
        /// Forces the next RefreshNow to reload the list even when the shown file has not changed.
        /// </summary>
        private bool stale = true;
        private string statusFilter;
        /// <summary>
        /// Raised while code fills controls, so their change handlers do not mistake programmatic
        /// updates for reviewer edits or selections.
        /// </summary>
        private bool filling;
        /// <summary>
        /// Toggled by the detail view's link. ClashDetails.Describe receives it to choose the
        /// fuller description.
        /// </summary>
        private bool identifiers;
        /// <summary>
        /// Set by any keystroke or choice in the status, name or note fields once filling is off.
        /// Cleared when a clash is loaded or the selection is cleared.
        /// </summary>
        private bool edited;
        /// <summary>
        /// Set when a different file becomes open in the host. It is consumed by the next
        /// RefreshNow that is not in the middle of an unsaved edit.
        /// </summary>
        private bool follow;
        /// <summary>
        /// Serial of the last broker message already considered, so each warning reaches the notice
        /// strip at most once.
        /// </summary>
        private int toldSerial;
        /// <summary>
        /// The last non-header list index the reviewer landed on. ListSelectionChanged compares
        /// against it to tell which way the reviewer was moving.
        /// </summary>
        private int lastIndex = -1;

        // A clash the reviewer has typed into and then left for another one is
        // never thrown away. It is parked here, with those three fields, until
        // they come back and save it.
        private sealed class Draft
        {
            /// <summary>
            /// Null when the reviewer left the status as saved, so restoring does not overwrite a
            /// status someone else changed.
            /// </summary>
            public string Status;
            /// <summary>
            /// Null when the trimmed name equals the saved one; otherwise the text exactly as
            /// typed.
            /// </summary>
            public string Assignee;
            /// <summary>
            /// The note is always kept, since a saved clash never has a pending note.
            /// </summary>
            public string Note;
        }
        /// <summary>
        /// Keyed by issue id with ordinal comparison. The list's Unsaved callback reads it to mark
        /// parked clashes, and UnsavedCount counts it.
        /// </summary>
        private readonly Dictionary<string, Draft> drafts = new Dictionary<string, Draft>(StringComparer.Ordinal);
        private readonly ToolTip tips = new ToolTip { AutoPopDelay = 15000 };

        /// <summary>
        /// Seven rows, matching Build: brand, headline, hint, notice, host rows, work area, footer.
        /// FitText resizes rows 1 to 3 to fit their text.
        /// </summary>
        private readonly TableLayoutPanel root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 7,
            Padding = new Padding(28, 14, 28, 8),
            Margin = Padding.Empty
        };
        /// <summary>
        /// Seven rows: file picker, search, chips, column heading, list, caption, pager. Row 0
        /// stays at zero height until FillFiles finds more than one file, and FitText sizes row 2.
        /// </summary>
        private readonly TableLayoutPanel left = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 7,
            Margin = new Padding(0, 0, 9, 0)
        };
        private readonly Label headline = Words(Theme.Headline, Theme.Ink);
        private readonly Label hint = Words(new Font("Segoe UI", 11), Theme.Muted);
        private readonly Label notice = Words(Theme.Body, Theme.Warn);
        private readonly Label footer = Words(Theme.Small, Theme.Muted);
        private readonly Label caption = Words(Theme.Small, Theme.Muted);
        private readonly Label emptyList = Words(Theme.Body, Theme.Muted);
        private readonly Label workContextRow = Words(Theme.Small, Theme.Muted);
        private readonly DarkComboBox fileChoice = new DarkComboBox();
        private readonly DarkComboBox statusChoice = new DarkComboBox { Placeholder = "Status" };
        private readonly InputBox search = new InputBox("Search clashes");
        private readonly InputBox assignee = new InputBox("Name");
        private readonly InputBox note = new InputBox("Write a note", true);
        private readonly FlowLayoutPanel chipRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            WrapContents = true,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        private readonly List<Chip> chips = new List<Chip>();
        private readonly ClashList list = new ClashList();
        private readonly Panel columns = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Height = 30
        };
        private readonly DetailView detail = new DetailView();
        private readonly Label pageCaption = Words(Theme.Small, Theme.Muted);
        private StatusRow navisRow;
        private StatusRow revitRow;
        private Button showRevit;
        private Button showNavis;
        private Button save;
        private Button more;
        private Button previousPage;
        private Button nextPage;
        private readonly ContextMenuStrip moreMenu = new ContextMenuStrip();

        /// <summary>
        /// Builds the controls first, because RefreshNow writes to the host rows and buttons that
        /// Build creates. Only then does it subscribe to events and run the first refresh.
        /// </summary>
        public MainForm(Broker broker, ActivityRecorder activity, bool renderFixture = false, WorkContextController workContext = null)
        {
            this.broker = broker;
            this.activity = activity;
            this.renderFixture = renderFixture;
            this.workContext = workContext;
            Text = "Momentum Companion";
            var area = Screen.PrimaryScreen.WorkingArea;
            // Sized from the primary screen's working area less 40 px and clamped. On 1920×1040
            // the minimum is 900×680 and the size 1120×780. On 800×560 both come out at 760×520,
            // because the working area wins over the preferred maximum.
            MinimumSize = new Size(Math.Min(900, Math.Max(640, area.Width - 40)), Math.Min(680, Math.Max(480, area.Height - 40)));
            Size = new Size(
                Math.Min(1120, Math.Max(MinimumSize.Width, area.Width - 40)),
                Math.Min(780, Math.Max(MinimumSize.Height, area.Height - 40)));
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterScreen;
            Font = Theme.Body;
            BackColor = Theme.Background;
            ForeColor = Theme.Ink;
            // Lets the form see key presses before the focused control does.
            KeyPreview = true;
            Build();
            FormClosing += (_, e) =>
            {
                // A user close hides the window to the tray instead of closing it. Any other close
                // reason, or AllowExit being true, lets the form close.
                if (!AllowExit && e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    Hide();
                }
            };
            broker.Changed += OnBrokerChanged;
            broker.HostsChanged += OnHostsChanged;
            if (workContext != null) workContext.Changed += OnHostsChanged;
            // Filtering re-reads the page, so it waits until the reviewer has
            // finished typing rather than running once per letter.
            searchDelay.Tick += (_, __) => { searchDelay.Stop(); ApplyFilter(); };
            noticeTimer.Tick += (_, __) =>
            {
                // Only clears once both error sources are null, so an ongoing failure stays on
                // screen however long it lasts.
                if (broker.Store.ReadError == null && activity.Error == null)
                {
                    noticeTimer.Stop();   // a store or activity error keeps it ticking until the error clears
                    notice.Text = "";
                    FitText();
                }
            };
            refresh.Tick += (_, __) => RefreshNow();
            VisibleChanged += (_, __) =>
            {
                if (Visible)
                {
                    // Reopening always re-reads the list, because changes made while hidden may
                    // have been missed.
                    stale = true;
                    RefreshNow();
                    refresh.Start();
                    if (!renderFixture) ActiveControl = KeyboardStart;
                }
                else refresh.Stop();
            };
            Resize += (_, __) => FitText();
            // Puts the inspector into its empty state. Keep does nothing yet because nothing is
            // selected.
            ClearSelection();
            RefreshNow();
        }

        // A change in the store marks the list stale, so the next refresh reads it again.
        private void OnBrokerChanged()
        {
            // Marked stale even when hidden, so the refresh that runs on becoming visible picks
            // the change up.
            stale = true;
            // The event may arrive on another thread. The list is only touched on the UI thread
            // through BeginInvoke, and only once a window handle exists.
            if (IsDisposed || !IsHandleCreated || !Visible) return;
            try
            {
                BeginInvoke(new Action(() => { if (!IsDisposed && Visible) RefreshNow(); }));
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Same marshalling as OnBrokerChanged, but it does not mark the list stale. A host or
        /// work-context change only alters the header rows, unless HomeState moves to another file.
        /// </summary>
        private void OnHostsChanged()
        {
            if (IsDisposed || !IsHandleCreated || !Visible) return;
            try
            {
                BeginInvoke(new Action(() => { if (!IsDisposed && Visible) RefreshNow(); }));
            }
            catch (InvalidOperationException) { }
        }

        // The focused control on opening. Search when nothing is listed: the
        // cursor is where the words will go, and otherwise the first key press is lost.
        public Control KeyboardStart => list.Visible ? (Control)list : search.Box;

        /// <summary>
        /// Parked drafts plus the clash in the inspector when it is edited, differs from what is
        /// saved and is not yet parked. With 2 drafts and an unparked edit the count is 3.
        /// </summary>
        public int UnsavedCount => drafts.Count
            + (selected != null && edited && !Unchanged() && !drafts.ContainsKey(selected.Id) ? 1 : 0);

        /// <summary>
        /// Read by the FormClosing handler; while false, a user close only hides the window.
        /// </summary>
        public bool AllowExit { get; set; }

        /// <summary>
        /// Opens a fixed web address with shell execute, so the system's default handler for it is
        /// used.
        /// </summary>
        public static void OpenWorkspace()
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "https://workspace.example/workspace") { UseShellExecute = true });
        }

        /// <summary>
        /// Computes the same home state RefreshNow does, with no preferred file, for callers that
        /// need it without this form. The store is read under the gate, and the hosts are asked
        /// outside it.
        /// </summary>
        public static HomeState Snapshot(Broker broker)
        {
            List<CoordinationPackage> packages;
            List<ModelBinding> bindings;
            lock (broker.Gate)
            {
                packages = broker.Store.PackageHeaders();
                bindings = broker.Store.Bindings();
            }
            return HomeState.Compute(broker.Hosts(), packages, bindings, null);
        }

        /// <summary>
        /// Reads every value from the broker in one locked block, so the headers, bindings and last
        /// message come from the same moment.
        /// </summary>
        public void RefreshNow()
        {
            if (IsDisposed) return;
            List<ModelBinding> bindings;
            string message;
            bool warns;
            int serial;
            DateTime messageUtc;
            lock (broker.Gate)
            {
                headers = broker.Store.PackageHeaders();
                bindings = broker.Store.Bindings();
                message = broker.LastMessage;
                warns = broker.LastMessageIsProblem;
                serial = broker.MessageSerial;
                messageUtc = broker.LastMessageUtc;
            }

            // Reviewing means an open edit that actually differs from the saved clash. While that
            // holds, the shown file is pinned so the edited clash stays on screen.
            bool reviewing = edited && selected != null && shownPackageId != null && !Unchanged();
            var hosts = broker.Hosts();
            var computed = HomeState.Compute(hosts, headers, bindings, reviewing ? shownPackageId : chosenPackageId);
            // Only a change in which file is open starts follow. The same file staying open across
            // refreshes does nothing.
            if (computed.OpenPackageId != openPackageId)
            {
                openPackageId = computed.OpenPackageId;
                if (openPackageId != null)
                    follow = true;  // the file that was opened in Navisworks becomes the one in view...
            }
            // ...unless the reviewer is in the middle of an unsaved edit.
            if (follow && !reviewing)
            {
                follow = false;
                // Dropping the explicit choice lets Compute pick the open file. For example,
                // choosing an older file and then opening another in the host switches the view to
                // the newly opened one.
                if (chosenPackageId != null)
                {
                    chosenPackageId = null;
                    computed = HomeState.Compute(hosts, headers, bindings, null);
                }
            }
            else if (!reviewing && chosenPackageId == null && computed.OpenPackageId == null
                     && shownPackageId != null && computed.PackageId != shownPackageId)
            {
                // No file is open in Navisworks: the file that is already on screen stays
                // there rather than being replaced by a newer one.
                computed = HomeState.Compute(hosts, headers, bindings, shownPackageId);
            }
            // Everything below renders from home. The list is only reloaded at the end, once it is
            // known whether the file changed.
            home = computed;
            Set(headline, home.Headline);
            headline.ForeColor = home.Tone == Tone.Warn ? Theme.Warn : Theme.Ink;
            Set(hint, home.Hint ?? "");
            navisRow.Line = home.Navisworks;
            revitRow.Line = home.Revit;
            var work = workContext?.Snapshot();
            workContextRow.Text = work == null ? "Work context unavailable"
                : !workContext.Enabled ? "Work context is off. Click to choose app and document sharing."
                : workContext.Paused ? "Work context paused. Click to resume. Timekeeping continues."
                : work.Confirmed ? "Last observed: " + work.Application
                    + (work.DocumentBasename == null ? "" : " | " + work.DocumentBasename) + " at "
                    + work.ObservedUtc.ToLocalTime().ToString("h:mm:ss tt")
                : work.Message;
            // A store read error or an activity error takes the notice strip before any broker
            // message. The timer is restarted only when the error text changes, so the same error
            // does not re-arm it every 3 s.
            var trouble = broker.Store.ReadError ?? activity.Error;
            if (trouble != null)
            {
                if (notice.Text != trouble) { Set(notice, trouble); if (!renderFixture) noticeTimer.Start(); }
            }
            else if (warns && serial != toldSerial && DateTime.UtcNow - messageUtc < TimeSpan.FromSeconds(60))
                ShowNotice(message);
            // Advanced even when an error held the notice, so a warning that arrived meanwhile is
            // never shown late.
            toldSerial = serial;
            var footerText = message == Broker.Idle
                ? "Closing this window keeps Momentum Companion running in the Windows tray."
                : message;
            Set(footer, footerText);
            // The footer shows the message text whatever its age, but turns warning-coloured only
            // for a problem under 60 s old.
            var recentProblem = warns
                && message != Broker.Idle
                && DateTime.UtcNow - messageUtc < TimeSpan.FromSeconds(60);
            var footerColour = recentProblem ? Theme.Warn : Theme.Muted;
            if (footer.ForeColor != footerColour) footer.ForeColor = footerColour;
            FillFiles();
            FitText();
            // A new file resets paging to its first page; a stale mark re-reads the current page
            // in place.
            if (home.PackageId != shownPackageId || stale)
            {
                if (home.PackageId != shownPackageId) { pageOffset = 0; pageRevision = 0; }
                shownPackageId = home.PackageId;
                stale = false;
                ReloadList();
            }
        }

        /// <summary>
        /// Assigns only when the text differs, so repeated refreshes do not reassign unchanged
        /// labels. Null is treated as "".
        /// </summary>
        private static void Set(Control control, string text)
        {
            if (control.Text != (text ?? "")) control.Text = text ?? "";
        }

        private void FillFiles()
        {
            // The picker is rebuilt only when this string changes. It changes on any header's id,
            // count, import time or mode, or when the open or shown file changes.
            var signature = string.Join("|", headers.Select(h => h.Id + ":" + h.IssueCount + ":" + h.ImportedUtc + ":" + h.ImportMode))
                            + "|" + openPackageId + "|" + home.PackageId;
            // The signature is kept in the combo's Tag, which is null at first, so the first call
            // always builds.
            if ((string)fileChoice.Tag == signature) return;
            fileChoice.Tag = signature;
            // Filling suppresses the picker's SelectedIndexChanged handler, so rebuilding does not
            // look like the reviewer choosing a file.
            filling = true;
            fileChoice.Items.Clear();
            // Newest import first, by ordinal comparison of the stored time strings. A header with
            // no import time sorts as "" and lands last.
            foreach (var h in headers.OrderByDescending(h => h.ImportedUtc ?? "", StringComparer.Ordinal))
                fileChoice.Items.Add(new Choice<CoordinationPackage>
                {
                    Text = ReadingLabels.Choice(h, headers, openPackageId),
                    Value = h
                });
            // The drop-down may be wider than the box, up to the screen's working width less 32 px
            // and at most 1100 px, so long file labels stay readable.
            fileChoice.DropDownWidth = Math.Max(fileChoice.Width, Math.Min(1100, Screen.FromControl(this).WorkingArea.Width - 32));
            fileChoice.SelectedItem = fileChoice.Items.Cast<Choice<CoordinationPackage>>()
                .FirstOrDefault(c => c.Value.Id == home.PackageId);
            filling = false;
            // It only earns the space it takes for a session with more than one file in it.
            var shown = headers.Count > 1;
            if (fileChoice.Visible != shown)
            {
                fileChoice.Visible = shown;
                // Row 0 of the left panel collapses to zero height when the picker is hidden, so
                // no blank band is left above the search box.
                left.RowStyles[0].Height = shown ? 46f : 0f;
            }
        }

        // Re-read the opened file so an edit made on the Navisworks button shows up.
        // Once the reviewer has a clash of their own, the list stops re-selecting another
        // one on a schedule.
        private void ReloadList()
        {
            if (IsDisposed) return;
            // Reads the same offset and revision again, not the first page.
            ReadRows(false);
            // A clash with no edits is reloaded from the store so another person's save appears.
            // An edited clash keeps its fields and only refreshes the detail panel, falling back
            // to the held copy if the store no longer has it.
            if (selected != null && !edited)
                LoadClash(selected.Id, resetView: false);
            else if (selected != null)
                ShowDetails(Latest(selected.Id) ?? selected);
        }

        /// <summary>
        /// Any filter change starts over at the first page with a fresh revision. Errors go to the
        /// notice through Try.
        /// </summary>
        private void ApplyFilter() => Try(() => ReadRows(reset: true));

        /// <summary>
        /// Negative offsets are clamped to 0. Previous from offset 100 with 200-row pages therefore
        /// goes to 0.
        /// </summary>
        private void MovePage(int offset)
        {
            pageOffset = Math.Max(0, offset);
            ReadRows(false);
        }

        /// <summary>
        /// With reset, the offset, revision and locate id are cleared first. Without it, the
        /// current offset and revision are sent as they are.
        /// </summary>
        private void ReadRows(bool reset)
        {
            if (reset)
            {
                pageOffset = 0;
                pageRevision = 0;
                locateIssueId = null;
            }
            WireResponse response;
            // With no file to show, an empty successful response stands in, so the rendering below
            // runs the same way and shows the empty list.
            if (shownPackageId == null)
                response = new WireResponse { Success = true, NextOffset = -1 };
            else
            {
                var request = new WireRequest
                {
                    PackageId = shownPackageId,
                    Offset = pageOffset,
                    PageSize = PageRows,
                    Query = search.Text,
                    ReviewStatus = statusFilter,
                    ReviewRevision = pageRevision,
                    LocateIssueId = locateIssueId
                };
                try
                {
                    lock (broker.Gate) response = broker.Store.ReadPage(request);
                }
                catch (InvalidOperationException) when (pageRevision > 0)
                {
                    request.Offset = request.ReviewRevision = 0;
                    lock (broker.Gate) response = broker.Store.ReadPage(request);
                    ShowNotice("The review changed. Showing its first page with the latest notes and status.");
                }
            }
            // An unsuccessful response becomes an InvalidOperationException carrying the store's
            // error. The rows below are then left as they were.
            Check(response);
            rows = response.Issues ?? new List<CoordinationIssue>();
            // The offset and revision are taken from the response rather than the request, so the
            // store may place the page differently, for example around a located issue.
            pageOffset = response.Offset;
            pageRevision = response.ReviewRevision;
            pageNext = response.HasMore ? response.NextOffset : -1;
            pageTotal = response.Total;
            locateIssueId = null;
            pageCounts = response.StatusCounts ?? new Dictionary<string, int>();
            RenderRows();
        }

        private void RenderRows()
        {
            var keep = selected?.Id;
            foreach (var chip in chips)
            {
                // Each chip shows the count for its value, with the All chip (null value) looked
                // up as "all". A status missing from the counts shows 0.
                chip.Count = pageCounts.TryGetValue(chip.Value ?? "all", out var count) ? count : 0;
                chip.Active = chip.Value == statusFilter;
            }
            var shown = rows;
            var items = new List<object>();
            // List index of the selected clash in the rebuilt items, or -1 if it is not on this
            // page.
            var scroll = -1;
            // Each group adds a header row carrying its name and size, followed by its issues. A
            // group of 3 takes 4 list rows, so indexes do not match positions in rows.
            foreach (var group in ClashOrder.Groups(shown))
            {
                items.Add(new ClashRow { Group = group.Name, Count = group.Items.Count });
                foreach (var issue in group.Items)
                {
                    if (issue.Id == keep) scroll = items.Count;
                    items.Add(new ClashRow { Issue = issue });
                }
            }
            // Guarded so that restoring the selection does not run ListSelectionChanged and reload
            // the clash.
            filling = true;
            // The old scroll position is put back after the rebuild, if it still falls inside the
            // new list, so a refresh does not jump the list to the top.
            var top = list.TopIndex;
            list.BeginUpdate();
            list.Items.Clear();
            list.Items.AddRange(items.ToArray());
            if (scroll >= 0) { list.SelectedIndex = scroll; lastIndex = scroll; }
            if (top > 0 && top < list.Items.Count) list.TopIndex = top;
            list.EndUpdate();
            filling = false;

            var package = headers.FirstOrDefault(h => h.Id == shownPackageId);
            // The caption gives the file's display name and clash count, and notes when only
            // selected clashes were imported. The read time is added only when the file is not the
            // one open in the host and a time is recorded.
            var shownName = package == null ? ""
                : LocalStore.DisplayName(package.FileName) + " · " + LocalStore.CountText(package.IssueCount)
                  + (package.ImportMode == "Selected" ? " · selected clashes" : "")
                  + (package.Id == openPackageId || string.IsNullOrEmpty(package.ImportedUtc) ? ""
                    : " · read " + ReadingLabels.When(package.ImportedUtc));
            Set(caption, shownName);
            // Shows a 1-based range. With offset 200, 200 rows and 450 in all it reads "201–400 of
            // 450"; with none at all it reads "0–0 of 0".
            Set(pageCaption, (pageTotal == 0 ? 0 : pageOffset + 1).ToString("N0") + "–"
                + (pageOffset + rows.Count).ToString("N0") + " of " + pageTotal.ToString("N0"));
            previousPage.Enabled = pageOffset > 0;
            nextPage.Enabled = pageNext >= 0;
            // Three empty states: no file yet, a file with no clashes, or a filter that matches
            // nothing.
            emptyList.Text = package == null
                ? "Clashes appear here after Navisworks has read the coordinator's NWD."
                : package.IssueCount == 0 ? "This file has no clashes."
                : "No clashes match. Clear the search, or choose All.";
            var noneShown = shown.Count == 0;
            if (emptyList.Visible != noneShown) emptyList.Visible = noneShown;
            if (list.Visible == noneShown) list.Visible = !noneShown;
            FitText();
            // The group names now hang over the heading, so the heading has to repaint when
            // the list scrolls as well as when its columns move.
            columns.Invalidate();
            // A selected clash that is no longer on this page is cleared from the inspector. Keep
            // parks its edits first.
            if (keep != null && scroll < 0) ClearSelection();
        }

        // True when the fields still hold exactly what is already saved.
        private bool Unchanged()
        {
            // Nothing selected counts as unchanged. A status combo with no choice counts as the
            // saved status.
            if (selected == null) return true;
            return (statusChoice.SelectedItem as string ?? selected.Status) == selected.Status
                && (assignee.Text ?? "").Trim() == (selected.Assignee ?? "").Trim()
                && string.IsNullOrWhiteSpace(note.Text);
        }

        // Called before the selection moves away. An unsaved clash is parked in
        // the list, with its name shadowed orange, and put back when it is
        // selected again.
        private void Keep()
        {
            // Only an edited selection is parked. An edit that was reverted to the saved values
            // removes any old draft instead.
            if (selected == null || !edited) return;
            if (Unchanged())
            {
                if (drafts.Remove(selected.Id)) list.Invalidate();
                return;
            }
            var draft = new Draft
            {
                Status   = statusChoice.SelectedItem is string s && s != selected.Status ? s : null,
                Assignee = (assignee.Text ?? "").Trim() != (selected.Assignee ?? "").Trim() ? assignee.Text : null,
                Note     = note.Text
            };
            // Checked before overwriting, so the notice below only appears when the parked content
            // is new or different.
            var alreadyKept = drafts.TryGetValue(selected.Id, out var held)
                              && held.Status == draft.Status && held.Assignee == draft.Assignee && held.Note == draft.Note;
            // The dictionary is capped at PageRows drafts. Parking a new clash at the cap drops
            // whichever draft the dictionary enumerates first.
            if (drafts.Count >= PageRows && !drafts.ContainsKey(selected.Id))
                drafts.Remove(drafts.Keys.First());
            drafts[selected.Id] = draft;
            list.Invalidate();
            if (alreadyKept) return;   // Keep() runs from the timers too; only the first time is one the reviewer needs told
            var named = string.IsNullOrWhiteSpace(selected.Title)
                ? "that " + ClashOrder.Word(selected.Kind) : selected.Title.Trim();
            // Long titles are cut to 57 characters plus "...", so an 80-character title appears as
            // at most 60 characters in the notice.
            if (named.Length > 60) named = named.Substring(0, 57).TrimEnd() + "...";
            ShowNotice("Your changes to " + named + " are not saved yet. They are kept and marked with an orange dot in the list. "
                + "Select the clash again to save them.");
        }

        // The inspector with nothing selected.
        private void ClearSelection()
        {
            // Parking happens before the fields are emptied; otherwise the edit would be lost.
            Keep();
            selected = null;
            edited = false;
            identifiers = false;
            ShowDetails(null);
            // Emptying the fields under filling keeps edited false.
            filling = true;
            note.Text = "";
            assignee.Text = "";
            statusChoice.SelectedIndex = -1;
            filling = false;
            EnableActions();
        }

        private void EnableActions()
        {
            // Every inspector control is disabled when nothing is selected.
            var on = selected != null;
            save.Enabled = showNavis.Enabled = statusChoice.Enabled = assignee.Enabled = note.Enabled = on;
            // The show-in-model button also needs at least one participant on the clash, because
            // there is nothing to select without one.
            showRevit.Enabled = on && selected.Participants != null && selected.Participants.Count > 0;
        }

        /// <summary>
        /// Always goes back to the store under the gate, so the caller gets the current revision
        /// rather than the list's copy.
        /// </summary>
        private CoordinationIssue Latest(string id)
        {
            lock (broker.Gate) return broker.Store.Get(id);
        }

        private void LoadClash(string id, bool resetView = true)
        {
            // A clash that no longer exists clears the inspector rather than showing stale data.
            var issue = Latest(id);
            if (issue == null) { ClearSelection(); return; }
            // Parks the edits of the previous clash before the fields are overwritten.
            if (selected != null && selected.Id != id) Keep();
            // A different clash opens in the plain view. Reloading the same one, or a load with
            // resetView false, keeps whatever view was chosen.
            if (resetView && selected?.Id != id) identifiers = false;
            selected = issue;
            // The saved values are written under filling, so loading does not count as an edit.
            filling = true;
            statusChoice.SelectedItem = issue.Status;
            assignee.Text = issue.Assignee ?? "";
            note.Text = "";
            edited = false;
            // A half-finished review is restored as it was left, not as it was saved.
            if (drafts.TryGetValue(id, out var kept))
            {
                if (kept.Status != null) statusChoice.SelectedItem = kept.Status;
                if (kept.Assignee != null) assignee.Text = kept.Assignee;
                note.Text = kept.Note ?? "";
                // A restored draft counts as an edit, so refreshes will not reload over it and
                // Unchanged-based logic sees it.
                edited = true;
            }
            filling = false;
            ShowDetails(issue);
            EnableActions();
        }

        private void ShowDetails(CoordinationIssue issue)
        {
            // Maps each described line's style to font, colour, spacing and indent. Any style not
            // listed falls through to a plain body block with a 4 px gap.
            detail.Show(issue?.Id, ClashDetails.Describe(issue, identifiers)
                .Select(line => line.Style == LineStyle.Title
                    ? new DetailView.Block { Text = line.Text, Font = Theme.Title, Gap = 0 }
                    : line.Style == LineStyle.Heading
                    ? new DetailView.Block { Text = line.Text, Font = Theme.SmallStrong, Color = Theme.Cyan, Gap = 16 }
                    : line.Style == LineStyle.Muted
                    ? new DetailView.Block { Text = line.Text, Font = Theme.Small, Color = Theme.Muted, Gap = 6 }
                    : line.Style == LineStyle.Indented
                    ? new DetailView.Block { Text = line.Text, Font = Theme.Small, Color = Theme.Muted, Gap = 1, Indent = 14 }
                    : line.Style == LineStyle.Link
                    ? new DetailView.Block { Text = line.Text, Font = Theme.SmallStrong, Color = Theme.Cyan, Gap = 16, Link = true }
                    : new DetailView.Block { Text = line.Text, Gap = 4 }));
        }

        // A result elsewhere (Detect, Locate) selects a specific clash. The read
        // filter, the search box and a reviewer's unsaved edit all stand in the
        // way of that, and all get out of the way.
        public void SelectIssue(string id)
        {
            // Ids the store does not know are ignored silently.
            var issue = Latest(id);
            if (issue == null) return;
            bool same = selected != null && selected.Id == id;
            // Moving to another clash parks the current edits and drops the selection, so the
            // refresh below does not treat it as an active review pinning the old file.
            if (selected != null && !same) { Keep(); selected = null; edited = false; }
            // A clash from another file makes that file the preferred one for the refresh.
            if (issue.PackageId != shownPackageId) chosenPackageId = issue.PackageId;
            statusFilter = null;
            filling = true;
            // Cleared under filling so the search box's handler does not schedule a second,
            // delayed re-read.
            search.Text = "";
            filling = false;
            pageOffset = 0;
            pageRevision = 0;
            locateIssueId = id;
            stale = true;
            RefreshNow();   // re-reads with the filter and page reset, selects it and fills the inspector
            // The refresh rebuilt the list, so the clash's row is found by id and selected
            // quietly. lastIndex is set so header skipping moves on from here.
            for (int i = 0; i < list.Items.Count; i++)
                if (((ClashRow)list.Items[i]).Issue?.Id == id)
                { filling = true; list.SelectedIndex = i; lastIndex = i; filling = false; break; }
            // Already the clash being viewed, and unsaved: the reviewer's edits stay.
            if (same && edited) { EnableActions(); return; }
            LoadClash(id);
        }

        public void ShowNotice(string text)
        {
            // Stopping first restarts the full 14 s for each new notice. Passing null or "" hides
            // the strip and leaves the timer off.
            noticeTimer.Stop();
            Set(notice, text ?? "");
            FitText();
            if (!string.IsNullOrEmpty(text) && !renderFixture) noticeTimer.Start();
        }

        /// <summary>
        /// Shows the store's current read error, or clears the notice if there is none, then runs
        /// the action. Any exception's message replaces the notice, so every action wrapped here
        /// reports failure in the same strip.
        /// </summary>
        private void Try(Action action)
        {
            try
            {
                ShowNotice(broker.Store.ReadError);
                action();
            }
            catch (Exception ex) { ShowNotice(ex.Message); }
        }

        /// <summary>
        /// Converts a failed wire response into an exception that Try can report.
        /// </summary>
        private static void Check(WireResponse r)
        {
            if (!r.Success) throw new InvalidOperationException(r.Error);
        }

        private void Save()
        {
            // These exceptions are the messages the reviewer sees, because Save only runs through
            // Act and therefore Try.
            if (selected == null) throw new InvalidOperationException("Select a clash first.");
            var status = statusChoice.SelectedItem as string ?? selected.Status;
            // Nothing was changed: saving now would only write down the same
            // decision again with a new timestamp. Say so rather than being quiet.
            if ((note.Text ?? "").Trim().Length == 0 && selected != null
                && status == selected.Status && (assignee.Text ?? "").Trim() == (selected.Assignee ?? "").Trim())
                throw new InvalidOperationException("Nothing to save yet. Change the status or the name, or write a note.");
            // ExpectedRevision lets the broker refuse the update when someone saved this clash
            // since it was loaded.
            var response = broker.Handle(new WireRequest
            {
                Operation = "update",
                IssueId = selected.Id,
                ExpectedRevision = selected.Revision,
                Status = status,
                Note = note.Text.Trim(),
                Assignee = assignee.Text.Trim()
            }, 0);
            if (!response.Success)
            {
                // On a refused save the latest copy is fetched. If its revision moved on, the
                // inspector takes it while keeping what was typed, and the error is still
                // reported.
                var latest = Latest(selected.Id);
                if (latest != null && latest.Revision != selected.Revision) Refreshed(latest);
                throw new InvalidOperationException(response.Error);
            }
            // After a successful save, the parked draft is dropped and the clash is reloaded. That
            // clears the note and edited, and picks up the new revision.
            drafts.Remove(selected.Id);
            list.Invalidate();
            detail.StartAtTop();
            LoadClash(selected.Id, resetView: false);
        }

        // Someone saved while this person was deciding. The fields keep what was
        // typed; the panel shows what is now on the coordinator's NWD.
        private void Refreshed(CoordinationIssue latest)
        {
            // Both comparisons are made against the old saved copy, before selected is replaced. A
            // field the reviewer changed is therefore left alone, and an untouched one takes the
            // newer value.
            bool statusEdited = (statusChoice.SelectedItem as string ?? selected.Status) != selected.Status;
            bool assigneeEdited = (assignee.Text ?? "").Trim() != (selected.Assignee ?? "").Trim();
            selected = latest;
            filling = true;
            if (!statusEdited) statusChoice.SelectedItem = latest.Status;
            if (!assigneeEdited) assignee.Text = latest.Assignee ?? "";
            filling = false;
            ShowDetails(latest);
        }

        /// <summary>
        /// The host name is passed through to the broker as TargetHost.
        /// </summary>
        public void ShowSelected(string host) => Try(() => ShowIn(host));

        private void ShowIn(string host)
        {
            if (selected == null) throw new InvalidOperationException("Select a clash first.");
            // A focus request for the selected clash goes to the broker. A failed response throws,
            // which Try shows.
            Check(broker.Handle(new WireRequest { Operation = "focus", IssueId = selected.Id, TargetHost = host }, 0));
            RefreshNow();
        }

        /// <summary>
        /// Each host row's button carries an action word. "ChooseRevit" opens the model matching
        /// dialog, "Read" asks that client to import, and any other word asks it to open its
        /// import.
        /// </summary>
        private void RowAction(StatusLine line)
        {
            Try(() =>
            {
                if (line.Action == "ChooseRevit") { ChooseRevitModel(); return; }
                Check(broker.Handle(line.Action == "Read"
                    ? new WireRequest { Operation = "request-import", TargetClientId = line.ClientId }
                    : new WireRequest { Operation = "open-import", ClientId = line.ClientId }, 0));
                RefreshNow();
            });
        }

        private void ChooseRevitModel()
        {
            // The matching dialog works on the shown file, so it needs one.
            if (shownPackageId == null)
                throw new InvalidOperationException("Open the coordinator's NWD in Navisworks first. After its clashes are read you can choose the Revit model.");
            using (var match = new MatchDialog(broker, shownPackageId))
                match.ShowDialog(this);
            RefreshNow();
        }

        private void ChooseInNavisworks()
        {
            // The client id comes from the last computed home state, so it is null until a host
            // row reports a connected client.
            var id = home?.Navisworks?.ClientId;
            if (id == null) throw new InvalidOperationException("Navisworks is not connected. Open the coordinator's NWD in Navisworks.");
            Check(broker.Handle(new WireRequest { Operation = "open-import", ClientId = id }, 0));
            RefreshNow();
        }

        private async void Export()
        {
            // When broker.UpdateWork.Enter yields null, the export does nothing. Otherwise the
            // handle is held, and released by using when the method finishes, including after the
            // await.
            using var operation = broker.UpdateWork.Enter();
            if (operation == null) return;
            try
            {
                ShowNotice(broker.Store.ReadError);
                // What is shown, or failing that what is open in Navisworks, is what can leave
                // - the home state may be about a newer file that has not been opened yet.
                var packageId = selected?.PackageId ?? shownPackageId;
                if (packageId == null)
                    throw new InvalidOperationException("There is nothing to export yet. Open the coordinator's NWD in Navisworks first.");
                var name = LocalStore.DisplayName(headers.FirstOrDefault(h => h.Id == packageId)?.FileName);
                using var dialog = new SaveFileDialog
                {
                    Title    = "Save the review of " + name,
                    Filter   = "Momentum review (*.momentum-review.json)|*.momentum-review.json",
                    FileName = "Momentum-Coordination-Review-" + DateTime.Now.ToString("yyyy-MM-dd") + ".momentum-review.json"
                };
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                var path = dialog.FileName;
                // The readable report goes beside the review under the same name plus ".txt", for
                // example "X.momentum-review.json.txt". The save dialog prompts about the main
                // file only, so the report gets its own confirmation.
                var report = path + ".txt";
                if (File.Exists(report) && MessageBox.Show(this,
                        "A readable report already exists:\r\n" + report
                        + "\r\n\r\nReplace it too?",
                        "Replace the report", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                // Both files are written on a pool thread so the window stays responsive. The gate
                // is passed in for the store to take, rather than held across the whole export.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    broker.Store.StreamExportPackage(packageId, path, broker.Gate);
                    broker.Store.StreamReportPackage(packageId, report, broker.Gate);
                });
                // The form may have been closed during the await, so it is checked before touching
                // the notice.
                if (!IsDisposed)
                    ShowNotice("Saved the review of " + name + " and a readable report next to it. Nothing was sent, and the coordinator's file was not changed.");
            }
            catch (Exception ex)
            {
                if (!IsDisposed) ShowNotice(ex.Message);
            }
        }

        private void ShowActivity()
        {
            using var dialog = new ActivityDialog(activity);
            dialog.ShowDialog(this);
        }

        public void ShowWorkContext()
        {
            if (workContext == null) return;
            using var dialog = new WorkContextDialog(workContext);
            dialog.ShowDialog(this);
        }

        private void ShowAbout()
        {
            using var about = new AboutDialog();
            about.ShowDialog(this);
        }

        /// <summary>
        /// Unsubscribes from the broker and work context first, so their events no longer reach a
        /// disposed form, then disposes the timers and tooltip it owns.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                broker.Changed -= OnBrokerChanged;
                broker.HostsChanged -= OnHostsChanged;
                if (workContext != null) workContext.Changed -= OnHostsChanged;
                refresh.Dispose();
                searchDelay.Dispose();
                noticeTimer.Dispose();
                tips.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// The common label used throughout, filling its cell and cutting overlong text with an
        /// ellipsis.
        /// </summary>
        private static Label Words(Font font, Color colour) => new Label
        {
            Dock = DockStyle.Fill,
            Font = font,
            ForeColor = colour,
            AutoEllipsis = true,
            Margin = Padding.Empty,
            UseMnemonic = false,                 // & would otherwise underline its neighbour
            UseCompatibleTextRendering = false
        };

        /// <summary>
        /// Builds a one-column table with one row per height: positive values are absolute pixels
        /// and negative ones percentages. Rows(-100, 68, 58, 50) gives one stretching row over
        /// three fixed ones.
        /// </summary>
        private static TableLayoutPanel Rows(params float[] heights)
        {
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = heights.Length, Margin = Padding.Empty };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            foreach (var h in heights)
                panel.RowStyles.Add(new RowStyle(h < 0 ? SizeType.Percent : SizeType.Absolute, Math.Abs(h)));
            return panel;
        }

        // A failing action says so in the notice and stays put, instead of the
        // click appearing to have been ignored.
        private Button Act(string text, Action action, bool primary = false)
            => primary ? Theme.Primary(text, () => Try(action)) : Theme.Button(text, () => Try(action));

        /// <summary>
        /// Lays out the control tree and wires every handler. RefreshNow, FitText and EnableActions
        /// rely on the buttons and host rows it assigns, so the constructor calls it first.
        /// </summary>
        private void Build()
        {
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Rows 0 to 4 start at fixed heights. Rows 1 to 3 are then resized by FitText, and row
            // 3 stays at 0 until there is a notice.
            foreach (var h in new[] { 40f, 46f, 28f, 0f, 132f }) root.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            Controls.Add(root);

            // Row 0 - header
            var top = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var brand = Words(Theme.Brand, Theme.Cyan);
            brand.Text = "Momentum Companion";
            brand.TextAlign = ContentAlignment.MiddleLeft;
            top.Controls.Add(brand, 0, 0);
            Theme.Dark(moreMenu);
            moreMenu.Items.Add("Choose Revit model", null, (_, __) => Try(ChooseRevitModel));
            // The other way around, for when Navisworks' own toolbar is off screen or was
            // never shown.
            moreMenu.Items.Add("Choose what to read in Navisworks", null, (_, __) => Try(ChooseInNavisworks));
            moreMenu.Items.Add(new ToolStripSeparator());
            moreMenu.Items.Add("Export review", null, (_, __) => Export());
            moreMenu.Items.Add("Activity (test)", null, (_, __) => Try(ShowActivity));
            moreMenu.Items.Add("Work context", null, (_, __) => Try(ShowWorkContext)).Enabled = workContext != null;
            moreMenu.Items.Add("About", null, (_, __) => Try(ShowAbout));
            more = Theme.Button("More", null);
            // A fixed size keeps it inside the header row, where it stays clickable.
            more.AutoSize = false;
            more.MinimumSize = Size.Empty;
            more.Size = new Size(88, 32);
            more.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            more.Margin = new Padding(0, 2, 0, 0);
            // Opens the menu right-aligned under the button: its x is the button width minus the
            // menu's preferred width, and it sits 2 px below the button.
            more.Click += (_, __) => moreMenu.Show(more, new Point(more.Width - moreMenu.PreferredSize.Width, more.Height + 2));
            top.Controls.Add(more, 1, 0);
            root.Controls.Add(top, 0, 0);

            // Row 1 - the sentence that says what to do
            headline.TextAlign = ContentAlignment.TopLeft;
            headline.AutoEllipsis = true;
            root.Controls.Add(headline, 0, 1);

            // Row 2 - detail, only when there is one (set in FitText)
            hint.TextAlign = ContentAlignment.MiddleLeft;
            root.Controls.Add(hint, 0, 2);

            // Row 3 - trouble the reviewer should see: why a package was refused, or a read that failed
            notice.TextAlign = ContentAlignment.MiddleLeft;
            notice.BackColor = Color.FromArgb(50, 40, 20);
            notice.ForeColor = Color.FromArgb(255, 214, 140);
            notice.Padding = new Padding(12, 0, 12, 0);
            notice.Margin = new Padding(0, 4, 0, 2);
            root.Controls.Add(notice, 0, 3);

            // Row 4 - the two models
            var status = Rows(46, 46, 36);
            status.Margin = new Padding(0, 6, 0, 0);
            navisRow = new StatusRow(tips);
            revitRow = new StatusRow(tips);
            navisRow.ActionClicked += RowAction;
            revitRow.ActionClicked += RowAction;
            status.Controls.Add(navisRow, 0, 0);
            status.Controls.Add(revitRow, 0, 1);
            status.Controls.Add(workContextRow, 0, 2);
            root.Controls.Add(status, 0, 4);
            workContextRow.Cursor = Cursors.Hand;
            workContextRow.Click += (_, __) => Try(ShowWorkContext);

            // Row 5 - the work: the list and the inspector
            var work = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0, 8, 0, 0)
            };
            work.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54));
            work.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46));
            work.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.Controls.Add(work, 0, 5);

            // left: file picker, search, status chips, column headings, list, file caption, paging
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            foreach (var rowHeight in new[] { 0f, 48f, 38f, 30f }) left.RowStyles.Add(new RowStyle(SizeType.Absolute, rowHeight));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));

            fileChoice.Visible = false;
            fileChoice.Placeholder = "Choose a file";
            // Ignored while FillFiles is repopulating the picker, and when the chosen file is
            // already shown. A real choice parks any edits, clears the inspector and refreshes
            // onto that file.
            fileChoice.SelectedIndexChanged += (_, __) =>
            {
                if (filling) return;
                if (!(fileChoice.SelectedItem is Choice<CoordinationPackage> choice)) return;
                if (choice.Value.Id == shownPackageId) return;
                chosenPackageId = choice.Value.Id;
                ClearSelection();
                RefreshNow();
            };
            left.Controls.Add(fileChoice, 0, 0);

            // Each keystroke restarts the 250 ms delay, so a word typed quickly causes one read
            // after the last letter.
            search.Box.TextChanged += (_, __) =>
            {
                if (filling) return;
                searchDelay.Stop();
                searchDelay.Start();
            };
            left.Controls.Add(search, 0, 1);

            // The All chip has a null value, which matches statusFilter null, meaning no status
            // filter.
            chips.Add(new Chip("All", null));
            foreach (var s in ClashOrder.Statuses) chips.Add(new Chip(s, s));
            foreach (var chip in chips)
            {
                var current = chip;
                // Filtering by status also starts over at the first page, through ApplyFilter and
                // Try.
                chip.Click += (_, __) => { statusFilter = current.Value; ApplyFilter(); };
                chipRow.Controls.Add(chip);
            }
            left.Controls.Add(chipRow, 0, 2);

            columns.BackColor = Theme.Raised;
            // The heading is painted only as wide as the list's client area, which excludes its
            // scrollbar, so the column headings line up with the rows.
            columns.Paint += (_, e) => ClashList.PaintHeader(
                e.Graphics, new Rectangle(0, 0, list.Visible && list.ClientSize.Width > 0
                    ? Math.Min(list.ClientSize.Width, columns.Width) : columns.Width, columns.Height));
            columns.Resize += (_, __) => columns.Invalidate();
            // The group names hang over the top of the list, so the heading must move
            // with them the moment it scrolls rather than at the next repaint.
            list.ClientSizeChanged += (_, __) => columns.Invalidate();
            list.VisibleChanged += (_, __) => columns.Invalidate();
            left.Controls.Add(columns, 0, 3);

            // The list takes the full width of the panel, out at the panel edge where its
            // vertical scrollbar is.
            var listHolder = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = Theme.Surface };
            // The list asks this callback per row to decide whether to draw the unsaved mark.
            list.Unsaved = id => drafts.ContainsKey(id);
            list.SelectedIndexChanged += (_, __) => ListSelectionChanged();
            // Double-click acts only when a clash is loaded, and a group header cannot be loaded.
            list.DoubleClick += (_, __) => { if (selected != null) Try(() => ShowIn("Revit")); };
            // Enter does what a double click does.
            list.KeyDown += (_, e) => { if (e.KeyCode == Keys.Return && selected != null) { e.Handled = e.SuppressKeyPress = true; Try(() => ShowIn("Revit")); } };
            emptyList.Padding = new Padding(18, 22, 18, 0);
            emptyList.BackColor = Theme.Surface;
            emptyList.TextAlign = ContentAlignment.TopLeft;
            emptyList.AutoEllipsis = false;
            listHolder.Controls.Add(list);
            // The list and the empty message share one holder. RenderRows makes exactly one of
            // them visible.
            listHolder.Controls.Add(emptyList);
            left.Controls.Add(listHolder, 0, 4);

            caption.TextAlign = ContentAlignment.MiddleLeft;
            // The file in view, its clash count and when it was read.
            left.Controls.Add(caption, 0, 5);

            var pager = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty };
            pager.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            pager.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            pager.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            pageCaption.TextAlign = ContentAlignment.MiddleLeft;
            // Previous steps back one page, to no less than 0. Next jumps to the offset the store
            // returned, and is disabled while that is -1.
            previousPage = Act("Previous", () => MovePage(Math.Max(0, pageOffset - PageRows)));
            nextPage = Act("Next", () => MovePage(pageNext));
            pager.Controls.Add(pageCaption, 0, 0);
            pager.Controls.Add(previousPage, 1, 0);
            pager.Controls.Add(nextPage, 2, 0);
            left.Controls.Add(pager, 0, 6);
            work.Controls.Add(left, 0, 0);

            // right: inspector
            var inspector = Rows(-100, 68, 58, 50);
            inspector.Margin = new Padding(9, 0, 0, 0);

            var panel = new SurfacePanel
            {
                Dock = DockStyle.Fill, Padding = new Padding(1),
                Margin = new Padding(0, 3, 0, 4)
            };
            panel.Controls.Add(detail);
            // The detail link switches between the two descriptions of the same clash. Nothing is
            // read again from the store.
            detail.LinkClicked += () => { identifiers = !identifiers; ShowDetails(selected); };
            inspector.Controls.Add(panel, 0, 0);

            var fields = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = Padding.Empty };
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            fields.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            fields.Controls.Add(Theme.Label("Status", caption: true, Theme.Small), 0, 0);
            fields.Controls.Add(Theme.Label("Assigned to", caption: true, Theme.Small), 1, 0);
            foreach (var s in ClashOrder.Statuses) statusChoice.Items.Add(s);
            statusChoice.Margin = new Padding(0, 3, 8, 5);
            // Each field marks the clash edited only for reviewer input; values written under
            // filling are not counted.
            statusChoice.SelectedIndexChanged += (_, __) => { if (!filling) edited = true; };
            assignee.Margin = new Padding(0, 3, 0, 5);
            // The store is not relied on for length: the name is capped at 200 characters and the
            // note at 8000 in the boxes themselves.
            assignee.Box.MaxLength = 200;
            assignee.Box.TextChanged += (_, __) => { if (!filling) edited = true; };
            fields.Controls.Add(statusChoice, 0, 1);
            fields.Controls.Add(assignee, 1, 1);
            inspector.Controls.Add(fields, 0, 1);

            note.Box.MaxLength = 8000;
            note.Margin = new Padding(0, 3, 0, 5);
            note.Box.TextChanged += (_, __) => { if (!filling) edited = true; };
            inspector.Controls.Add(note, 0, 2);

            // "Show in Revit" is the main action and reads as the main button.
            // "Navisworks" only shows a clash, so it reads as the second thing to try.
            var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, Margin = Padding.Empty };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // The empty stretching third column pushes Save to the far right, away from the two
            // show buttons.
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            showRevit = Act("Show in Revit", () => ShowIn("Revit"), primary: true);
            showNavis = Act("Show in Navisworks", () => ShowIn("Navisworks"));
            save = Act("Save", Save);
            save.Margin = new Padding(0, 3, 0, 3);
            tips.SetToolTip(showRevit, "Selects the elements of this clash in Revit and zooms to them. Double click or Enter does the same.");
            tips.SetToolTip(showNavis, "Shows this clash in the coordinator's NWD in Navisworks.");
            tips.SetToolTip(save, "Saves the status, the name and the note on this computer.");
            actions.Controls.Add(showRevit, 0, 0);
            actions.Controls.Add(showNavis, 1, 0);
            actions.Controls.Add(save, 3, 0);
            inspector.Controls.Add(actions, 0, 3);
            work.Controls.Add(inspector, 1, 0);

            // Row 6 - the story
            footer.TextAlign = ContentAlignment.MiddleLeft;
            root.Controls.Add(footer, 0, 6);
        }

        private void ListSelectionChanged()
        {
            // Programmatic selections, and an index of -1, are ignored.
            if (filling) return;
            int at = list.SelectedIndex;
            if (at < 0) return;
            if (((ClashRow)list.Items[at]).IsHeader)
            {
                // A header is a label and nothing selectable happens. Keep moving the
                // way the reviewer was going, and turn back at the end of the list.
                int step = at < lastIndex ? -1 : 1;
                int beyond = at + step;
                while (beyond >= 0 && beyond < list.Items.Count && ((ClashRow)list.Items[beyond]).IsHeader) beyond += step;
                if (beyond < 0 || beyond >= list.Items.Count)
                {
                    beyond = at - step;
                    while (beyond >= 0 && beyond < list.Items.Count && ((ClashRow)list.Items[beyond]).IsHeader) beyond -= step;
                }
                // This assignment re-enters the handler with a clash row, which then loads.
                if (beyond >= 0 && beyond < list.Items.Count) { list.SelectedIndex = beyond; return; }
                // A list with no selectable row at all ends up with nothing selected, without
                // loading anything.
                filling = true;
                list.SelectedIndex = -1;
                filling = false;
                return;
            }
            // Only clash rows update lastIndex, so the direction test always compares against a
            // real clash.
            lastIndex = at;
            var chosen = ((ClashRow)list.Items[at]).Issue.Id;
            // Walking the list with the keyboard must not leave whatever was typed
            // behind; it is only set aside, and is always put back.
            if (selected?.Id != chosen) Try(() => LoadClash(chosen));
        }

        // The fixed rows are measured at the width they really have, so their text is
        // neither clipped nor left marooned above an empty gap.
        private void FitText()
        {
            if (IsDisposed) return;
            // The measured width is the client width less the root padding, but never below 200
            // px.
            var width = Math.Max(200, ClientSize.Width - root.Padding.Horizontal);
            var shown = notice.Text.Length > 0;
            if (notice.Visible != shown) notice.Visible = shown;

            const TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak;
            var face = Theme.Headline;
            int single = face.Height;
            int need = TextRenderer.MeasureText(headline.Text == "" ? " " : headline.Text, face, new Size(width, int.MaxValue), flags).Height;
            // The headline row is at least one line and at most three lines tall, plus 6 px. With
            // a 28 px line and 120 px of text it is capped at 84 + 6 = 90.
            SetRow(root, 1, Math.Min(Math.Max(need, single), single * 3) + 6);     // up to three lines, all of it

            // The hint takes no row at all when empty, and at most two lines plus 8 px otherwise.
            SetRow(root, 2, hint.Text == "" ? 0 : Math.Min(
                TextRenderer.MeasureText(hint.Text, hint.Font, new Size(width, int.MaxValue), flags).Height,
                hint.Font.Height * 2) + 8);
            // Enough that a long sentence is not cut off, without ever taking over the
            // window on a day with nothing to say.
            SetRow(root, 3, notice.Text == "" ? 0 : Math.Min(
                TextRenderer.MeasureText(notice.Text, Theme.Body, new Size(width - 24, int.MaxValue), flags).Height,
                Theme.Body.Height * 3) + 18);

            // The chips share the width of the panel they wrap in, and the panel only
            // fills its column once the form has been laid out.
            int shelf = Math.Max(100, left.ClientSize.Width);
            int lineWidth = 0, lines = 1;
            foreach (var chip in chips)
            {
                var step = chip.Width + chip.Margin.Horizontal;
                // The chip wrapping is simulated to count lines. With a 400 px shelf and five 90
                // px chips, four fit (360 px) and the fifth starts a second line, giving 2 × 36 +
                // 2 = 74 px.
                if (lineWidth > 0 && lineWidth + step > shelf) { lines++; lineWidth = 0; }
                lineWidth += step;
            }
            SetRow(left, 2, lines * 36 + 2);
        }

        private static void SetRow(TableLayoutPanel panel, int row, int height)
        {
            // The row height is written only when it changes, so the table is not laid out again
            // on every refresh.
            if ((int)panel.RowStyles[row].Height != height) panel.RowStyles[row].Height = height;
        }

        protected override bool ShowWithoutActivation => renderFixture;

        protected override CreateParams CreateParams
        {
            get
            {
                var p = base.CreateParams;
                // The extended window style bit is added only for renderFixture, alongside
                // ShowWithoutActivation.
                if (renderFixture) p.ExStyle |= 0x08000000;
                return p;
            }
        }

        /// <summary>
        /// A combo box item that shows Text and carries the value behind it; the combo displays it
        /// through ToString.
        /// </summary>
        internal sealed class Choice<T>
        {
            public string Text;
            public T Value;
            public override string ToString() => Text;
        }
    }
}
