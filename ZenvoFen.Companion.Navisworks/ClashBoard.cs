/*
 * Shows a coordinator's clash list and the selected clash's record, with a status choice, a note
 * box and option checkboxes, all in one WinForms user control. The control does no work itself:
 * each user action goes out through one of the public Action properties, and the caller pushes
 * results back through SetStatus, SetClashes, SetPage, UpdateClash, SelectClash, ShowResult,
 * SetSaving and NoteSaved. Held clashes become list rows in RebuildRows, and ApplySelection then
 * brings the record, the buttons and the note box in line with the selected row. The shared quiet
 * flag stops event handlers from calling back while code sets controls itself. Half-typed notes
 * move between the note box and a per-clash dictionary in SwapDraft as the selection changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using ZenvoFen.Companion.Shared;

namespace ZenvoFen.Companion.Navisworks
{
    // Everything the user sees lives here. Layout is written in code: every
    // control keeps its design size until `Arrange` places them, at the top of
    // every layout pass.
    internal sealed class ClashBoard : UserControl
    {
        // Control sizes are in DIP. This control is not a form, so nothing
        // scales it.
        private static int S(int pixels)
        {
            // Every pixel size in this file goes through here, so the whole layout scales the same
            // way BoardTheme.S scales.
            return BoardTheme.S(pixels);
        }

        /// <summary>
        /// Painted file name, status text and tone dot; Arrange asks it for its height through
        /// Measure before placing anything below it.
        /// </summary>
        private readonly HeaderView header = new HeaderView();
        private readonly FlatProgress progress = new FlatProgress();
        /// <summary>
        /// Each keystroke restarts searchDelay, so the query runs only after typing pauses for 220
        /// ms.
        /// </summary>
        private readonly CueTextBox search = new CueTextBox
        {
            Cue = "Search clashes", BorderStyle = BorderStyle.None, Font = BoardTheme.Text,
            ForeColor = BoardTheme.Ink, BackColor = BoardTheme.Back, MaxLength = 200
        };
        /// <summary>
        /// Holds FilterItem entries: "All" first, then one per ClashOrder.Statuses, each showing a
        /// count that RebuildRows keeps current.
        /// </summary>
        private readonly ComboBox filter = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
            Font = BoardTheme.Text, ForeColor = BoardTheme.Ink, BackColor = BoardTheme.Back
        };
        private readonly ClashList list = new ClashList();
        /// <summary>
        /// Shown in place of the list when it has no rows; ApplyEmptyHint picks its wording.
        /// </summary>
        private readonly Label emptyHint = new Label
        {
            Font = BoardTheme.Text, ForeColor = BoardTheme.Muted, BackColor = BoardTheme.Back,
            TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false
        };
        private readonly DetailsView details = new DetailsView();

        /// <summary>
        /// One message from ShowResult, shown under the clash record, warning-coloured when it
        /// reports a problem and cut to at most two lines by ResultHeight.
        /// </summary>
        private readonly Label result = new Label
        {
            Font = BoardTheme.Text, ForeColor = BoardTheme.Muted, BackColor = BoardTheme.Back,
            AutoEllipsis = true, UseMnemonic = false, TextAlign = ContentAlignment.MiddleLeft
        };
        /// <summary>
        /// Plain status strings, so SelectedItem compares directly with ClashOrder.StatusOf and is
        /// what RequestSave sends.
        /// </summary>
        private readonly ComboBox status = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
            Font = BoardTheme.Text, ForeColor = BoardTheme.Ink, BackColor = BoardTheme.Back
        };
        /// <summary>
        /// Its text always belongs to the clash named by draftFor; SwapDraft stashes and restores
        /// it as the selection moves.
        /// </summary>
        private readonly CueTextBox note = new CueTextBox
        {
            Cue = "Add a note", BorderStyle = BorderStyle.None, Font = BoardTheme.Text,
            ForeColor = BoardTheme.Ink, BackColor = BoardTheme.Back, MaxLength = 4000,
            Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.None
        };
        private readonly CheckBox autoRead = new CheckBox
        {
            Text = "Read clashes automatically", AutoSize = true, Font = BoardTheme.Text,
            ForeColor = BoardTheme.Ink, BackColor = BoardTheme.Back, UseMnemonic = false
        };
        private readonly CheckBox revitFollows = new CheckBox
        {
            Text = "Revit follows the clash I select", AutoSize = true, Font = BoardTheme.Text,
            ForeColor = BoardTheme.Ink, BackColor = BoardTheme.Back, UseMnemonic = false
        };
        /// <summary>
        /// These buttons and panels are built in the constructor, because they come from
        /// BoardTheme.MakeButton and BoardTheme.Boxed rather than from initializers.
        /// </summary>
        private readonly Button statusAction;
        private readonly Panel searchBox;
        private readonly Panel listBox;
        private readonly Panel filterBox;
        private readonly Panel statusBox;
        private readonly Panel detailsBox;
        private readonly Button showRevit;
        private readonly Button showHere;
        private readonly Panel noteBox;
        private readonly Button save;
        private readonly Button more;
        private readonly Button previousPage;
        private readonly Button nextPage;
        private readonly Label pageLabel = new Label
        {
            Font = BoardTheme.Text, ForeColor = BoardTheme.Muted,
            TextAlign = ContentAlignment.MiddleCenter
        };
        /// <summary>
        /// Set by SetPage, and no member here sets it back to false. While true, the caller filters
        /// and pages the clashes: QueryChanged forwards the search, and RebuildRows takes its
        /// counts from pageCounts instead of counting locally.
        /// </summary>
        private bool serverPaging;
        /// <summary>
        /// Size of the whole paged set, clamped to zero or more; it keeps the work area and the "no
        /// match" hint in place when the current page is empty.
        /// </summary>
        private int datasetCount;
        /// <summary>
        /// Per-status counts from the caller. RebuildRows looks them up by FilterItem.Status, which
        /// is why SetPage copies an "all" entry under "All".
        /// </summary>
        private Dictionary<string, int> pageCounts = new Dictionary<string, int>();
        /// <summary>
        /// Copied from current.Action in ApplyStatus; the status bar button raises it.
        /// </summary>
        private BoardAction actionKind;
        /// <summary>
        /// True while this class changes controls itself. The handlers check it, so those changes
        /// raise no callbacks and start no queries. Every set is paired with a finally that clears
        /// it.
        /// </summary>
        private bool quiet;
        /// <summary>
        /// While true, Save is disabled and reads "Saving", and ApplySelection leaves the status
        /// choice alone.
        /// </summary>
        private bool saving;
        private bool resultIsProblem;
        private readonly ContextMenuStrip moreMenu = new ContextMenuStrip
        {
            Font = BoardTheme.Text, ShowImageMargin = false
        };
        private readonly ToolTip tips = new ToolTip
        {
            AutoPopDelay = 20000, InitialDelay = 400, ReshowDelay = 100
        };
        /// <summary>
        /// Debounce timer for the search box; its Tick stops it first, so each pause runs one
        /// query.
        /// </summary>
        private readonly Timer searchDelay = new Timer { Interval = 220 };
        /// <summary>
        /// The clashes held, with nulls removed: the current page in paging mode, otherwise the
        /// whole set. Rows are built from this list.
        /// </summary>
        private List<CoordinationIssue> issues = new List<CoordinationIssue>();
        /// <summary>
        /// Last status applied; SetStatus compares against it to skip a full re-render when only
        /// the progress fraction moved.
        /// </summary>
        private BoardStatus current = new BoardStatus
        {
            FileName = "No file open", Text = "Open the coordinator's NWD to begin",
            Tone = BoardTone.Muted
        };
        /// <summary>
        /// Id of the clash whose note is in the note box, or null when no clash is selected.
        /// </summary>
        private string draftFor;
        // Drafts kept by issue id. The note box holds ONE field, the clash list
        // holds every clash in the file, so a half-typed note is kept here when
        // the selection moves on. A clash with no typed note is never here.
        private readonly Dictionary<string, string> drafts =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// List index of the last handled selection. ListSelectionChanged uses it to detect a real
        /// change and to tell which way the user moved when they land on a header row.
        /// </summary>
        private int lastIndex = -1;
        /// <summary>
        /// Blocks OnLayout from re-entering, since the SetBounds calls inside Arrange can raise
        /// layout again.
        /// </summary>
        private bool arranging;

        public ClashBoard()
        {
            // Layout stays suspended while the children are added; ResumeLayout(false) does not
            // lay out, and ApplyStatus then runs PerformLayout once.
            SuspendLayout();
            Font = BoardTheme.Text;
            BackColor = BoardTheme.Back;
            ForeColor = BoardTheme.Ink;
            // Sizes are already scaled through S, so automatic scaling would enlarge them a second
            // time.
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            // Arrange sets AutoScrollMinSize only when the panel is shorter than the layout needs,
            // so the scrollbar appears only then.
            AutoScroll = true;
            MinimumSize = new Size(S(300), S(300));

            statusAction = BoardTheme.MakeButton("Try again", false);
            showRevit = BoardTheme.MakeButton("Show in Revit", true);
            showHere = BoardTheme.MakeButton("Show here", false);
            save = BoardTheme.MakeButton("Save", false);
            more = BoardTheme.MakeButton("More", false);
            previousPage = BoardTheme.MakeButton("Previous", false);
            nextPage = BoardTheme.MakeButton("Next", false);
            // PageRequested gets a direction, -1 or +1, not a page number; the caller works out
            // the new offset.
            previousPage.Click += (s, e) => PageRequested?.Invoke(-1);
            nextPage.Click += (s, e) => PageRequested?.Invoke(1);

            searchBox = BoardTheme.Boxed(search, S(8), S(6));
            noteBox = BoardTheme.Boxed(note, S(8), S(5));
            listBox = BoardTheme.Boxed(list, 0, 0);
            filterBox = BoardTheme.Boxed(filter, S(2), S(2));
            statusBox = BoardTheme.Boxed(status, S(2), S(2));
            detailsBox = BoardTheme.Boxed(details, 0, 0);

            emptyHint.Dock = DockStyle.Fill;
            emptyHint.Padding = new Padding(S(18), S(8), S(18), S(8));
            emptyHint.Visible = false;
            listBox.Controls.Add(emptyHint);

            // Selecting index 0 gives a value before any clash is chosen, so RequestSave always
            // has one.
            foreach (string choice in ClashOrder.Statuses) status.Items.Add(choice);
            status.SelectedIndex = 0;

            // Filling the filter raises SelectedIndexChanged; quiet stops that from running
            // QueryChanged before the board is built.
            quiet = true;
            filter.Items.Add(new FilterItem("All", 0));
            foreach (string choice in ClashOrder.Statuses) filter.Items.Add(new FilterItem(choice, 0));
            filter.SelectedIndex = 0;
            quiet = false;

            moreMenu.Items.Add("Choose what to read", null, (s, e) => ChooseRequested?.Invoke());
            moreMenu.Items.Add("Open Momentum Companion", null, (s, e) => OpenCompanionRequested?.Invoke());
            moreMenu.Items.Add("Refresh the list", null, (s, e) => RefreshRequested?.Invoke());
            moreMenu.Items.Add(new ToolStripSeparator());
            moreMenu.Items.Add(new ToolStripMenuItem(
                "Momentum Companion Beta 0.1.12. Everything stays on this computer. Timesheets are not changed.")
            { Enabled = false });

            // All controls are placed by Arrange, not by docking, so the order here only decides
            // which control draws on top where two overlap.
            Controls.AddRange(new Control[]
            {
                header, progress, statusAction, searchBox, filterBox, listBox,
                detailsBox, result, showRevit, showHere, statusBox, noteBox, save,
                autoRead, revitFollows, more, previousPage, nextPage, pageLabel
            });

            // Raises only when the current status carries an action, so a stale click after the
            // button hides does nothing.
            statusAction.Click += (s, e) => { if (actionKind != BoardAction.None) ActionRequested?.Invoke(actionKind); };
            showRevit.Click += (s, e) => RequestShowInRevit();
            showHere.Click += (s, e) => { CoordinationIssue chosen = Selected; if (chosen != null) ShowHereRequested?.Invoke(chosen); };
            save.Click += (s, e) => RequestSave();
            // A y offset of minus the menu's height opens the menu above More, which sits on the
            // bottom row.
            more.Click += (s, e) => moreMenu.Show(more, new Point(0, -moreMenu.GetPreferredSize(Size.Empty).Height));
            autoRead.CheckedChanged += (s, e) => { if (!quiet) AutoReadChanged?.Invoke(autoRead.Checked); };
            revitFollows.CheckedChanged += (s, e) => { if (!quiet) RevitFollowsChanged?.Invoke(revitFollows.Checked); };
            filter.SelectedIndexChanged += (s, e) => { if (!quiet) QueryChanged(); };
            // Stop then Start restarts the countdown on each change, so only the last keystroke of
            // a burst counts.
            search.TextChanged += (s, e) => { if (!quiet) { searchDelay.Stop(); searchDelay.Start(); } };
            // The timer can tick after disposal has begun, hence the IsDisposed check.
            searchDelay.Tick += (s, e) => { searchDelay.Stop(); if (!IsDisposed) QueryChanged(); };
            list.SelectedIndexChanged += ListSelectionChanged;
            // Double-click is the row action, exactly as Enter is: open this
            // clash in Revit.
            list.DoubleClick += (s, e) => RequestShowInRevit();
            list.EnterPressed += () => RequestShowInRevit();

            // Both callbacks are still null here, so these initial checks reach no one even though
            // quiet is false.
            autoRead.Checked = true;
            revitFollows.Checked = true;
            ResumeLayout(false);
            // Draws the initial status and leaves every selection control disabled, since nothing
            // is selected yet.
            ApplyStatus();
            ApplySelection();
        }

        /// <summary>
        /// Set by the caller; each is invoked with ?. so an unset one is skipped.
        /// </summary>
        public Action<CoordinationIssue> ShowInRevitRequested { get; set; }
        public Action<CoordinationIssue> ShowHereRequested { get; set; }
        public Action<CoordinationIssue, string, string> SaveRequested { get; set; }
        public Action<BoardAction> ActionRequested { get; set; }
        public Action ChooseRequested { get; set; }
        public Action OpenCompanionRequested { get; set; }
        public Action RefreshRequested { get; set; }
        public Action<int> PageRequested { get; set; }
        public Action<string, string> QueryRequested { get; set; }
        public Action<bool> AutoReadChanged { get; set; }
        public Action<bool> RevitFollowsChanged { get; set; }
        public Action<CoordinationIssue> ClashPicked { get; set; }

        /// <summary>
        /// The clash of the selected row, or null when nothing is selected.
        /// </summary>
        public CoordinationIssue Selected
        {
            get { return (list.SelectedItem as BoardRow)?.Issue; }
        }

        /// <summary>
        /// Counts the held clashes only, so in paging mode it is the size of the current page.
        /// </summary>
        public int ClashCount { get { return issues.Count; } }

        private void QueryChanged()
        {
            // In paging mode the caller applies the search and status and answers with SetPage, so
            // no local rebuild happens here.
            if (serverPaging)
            {
                QueryRequested?.Invoke(search.Text,
                    (filter.SelectedItem as FilterItem)?.Status ?? "All");
                return;
            }
            // Local mode filters in RebuildRows and keeps the selected clash if it still matches.
            RebuildRows(Selected?.Id);
        }

        public void ResetQuery()
        {
            quiet = true;
            // With quiet set, neither the text change nor the index change queries, and stopping
            // the timer drops a pending search.
            try { search.Text = ""; filter.SelectedIndex = 0; searchDelay.Stop(); }
            finally { quiet = false; }
        }

        public void SetPage(int offset, int count, int total, int allCount, bool hasMore, bool busy,
            Dictionary<string, int> counts)
        {
            // From here on, searching and filtering are forwarded to the caller.
            serverPaging = true;
            datasetCount = Math.Max(0, allCount);
            pageCounts = counts ?? new Dictionary<string, int>();
            int allMatching;
            // The caller sends the total under "all"; the filter's first item looks it up as
            // "All".
            if (pageCounts.TryGetValue("all", out allMatching)) pageCounts["All"] = allMatching;
            // Both buttons are disabled while a page loads. For example, offset 0 with hasMore
            // true leaves Previous off and Next on.
            previousPage.Enabled = !busy && offset > 0;
            nextPage.Enabled = !busy && hasMore;
            pageLabel.Text = busy ? "Loading clashes..." : BoardText.PageRange(offset, count, total);
            // SetPage does not replace issues; it rebuilds the rows and filter counts from
            // whatever SetClashes last gave.
            RebuildRows(Selected?.Id);
            PerformLayout();
        }

        /// <summary>
        /// Empties the board for a new dataset. serverPaging stays on, so SetClashes skips its
        /// local search reset, and ResetQuery clears the query here instead.
        /// </summary>
        public void ClearPages()
        {
            datasetCount = 0;
            pageCounts.Clear();
            ResetQuery();
            SetClashes(null);
            PerformLayout();
        }

        public string NoteText { get { return note.Text; } }

        // True while the clash is among the clashes this panel holds.
        public bool Holds(string id)
        {
            return !string.IsNullOrEmpty(id) && issues.Any(i => i.Id == id);
        }

        // What was typed on a clash, whether it is the one shown or one the
        // coordinator moved away from.
        public string DraftOf(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (!string.Equals(id, draftFor, StringComparison.Ordinal))
            {
                string held;
                return drafts.TryGetValue(id, out held) ? held : null;
            }
            return note.Text.Length > 0 ? note.Text : null;
        }

        public void SetStatus(BoardStatus value)
        {
            // A null status falls back to the "no file" wording.
            BoardStatus next = value ?? new BoardStatus { FileName = "No file open", Text = "Open the coordinator's NWD to begin" };
            // Every visible field except Fraction matches, so only the bar may need to move; the
            // rest of ApplyStatus and its relayout are skipped.
            if (current != null && current.FileName == next.FileName && current.Text == next.Text &&
                current.Tone == next.Tone && current.Action == next.Action && current.ActionLabel == next.ActionLabel &&
                current.ShowProgress == next.ShowProgress && current.EmptyHint == next.EmptyHint)
            {
                current = next;
                // Changes under 0.0005 are ignored, which spares repaints on tiny progress steps.
                if (Math.Abs(progress.Value - next.Fraction) > 0.0005) progress.Value = next.Fraction;
                return;
            }
            current = next;
            ApplyStatus();
        }

        public void SetOptions(bool readAutomatically, bool follows)
        {
            // Reflects options the caller already holds, so the change handlers must not echo them
            // back.
            quiet = true;
            try { autoRead.Checked = readAutomatically; revitFollows.Checked = follows; }
            finally { quiet = false; }
        }

        public void SetClashes(IList<CoordinationIssue> value)
        {
            // The selected id is taken before the list is replaced, so the same clash can be
            // reselected in the new rows.
            string keep = Selected?.Id;
            bool hadClashes = issues.Count > 0;
            issues = value == null ? new List<CoordinationIssue>() : value.Where(i => i != null).ToList();
            // When the local set becomes empty, search and filter are reset so the next load is
            // not hidden by an old query.
            if (issues.Count == 0 && !serverPaging)
            {
                // quiet is false here, so the text change starts searchDelay; it is stopped
                // straight away so no stray query runs.
                if (search.TextLength > 0) { search.Text = ""; searchDelay.Stop(); }
                if (filter.SelectedIndex != 0) { quiet = true; try { filter.SelectedIndex = 0; } finally { quiet = false; } }
            }
            RebuildRows(keep);
            // Arrange shows or hides the whole work area on issues.Count, so a relayout is needed
            // only when the set switches between empty and not empty.
            if (hadClashes != issues.Count > 0) PerformLayout();
        }

        // A clash replaced in place. A missing test name or group path is kept
        // from the clash it replaces.
        public void UpdateClash(CoordinationIssue issue)
        {
            // An unknown or empty id is ignored. The incoming object itself is patched and stored,
            // not copied.
            if (issue == null || string.IsNullOrEmpty(issue.Id)) return;
            int at = issues.FindIndex(i => i.Id == issue.Id);
            if (at < 0) return;
            CoordinationIssue previous = issues[at];
            if (string.IsNullOrEmpty(issue.TestName)) issue.TestName = previous.TestName;
            if (string.IsNullOrEmpty(issue.GroupPath)) issue.GroupPath = previous.GroupPath;
            issues[at] = issue;
            RebuildRows(Selected?.Id);
        }

        // Revit chose the clash to show; the selection moves to it only when
        // it is there. A clash hidden by the current search and status filter
        // is still held, so the filter and the search are cleared to show it.
        public bool SelectClash(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            // IndexOf sees only the rows currently built, so a held clash hidden by the filter
            // returns -1 here.
            int index = IndexOf(id);
            if (index < 0 && issues.Any(i => i.Id == id))
            {
                quiet = true;
                // Quiet, so clearing the query starts no timer and runs no QueryChanged;
                // RebuildRows below does the rebuild once.
                try { filter.SelectedIndex = 0; search.Text = ""; }
                finally { quiet = false; }
                searchDelay.Stop();
                RebuildRows(id);
                index = IndexOf(id);
            }
            if (index < 0) return false;
            // Selected quietly, so ListSelectionChanged does not raise ClashPicked back for a
            // selection that came from outside.
            quiet = true;
            try { list.SelectedIndex = index; lastIndex = index; }
            finally { quiet = false; }
            ApplySelection();
            return true;
        }

        public void ShowResult(string text, bool problem)
        {
            resultIsProblem = problem;
            // The tooltip carries the full text, since the label shows at most two lines and ends
            // with an ellipsis.
            result.Text = text ?? "";
            result.ForeColor = problem ? BoardTheme.Warn : BoardTheme.Muted;
            tips.SetToolTip(result, result.Text);
            // The result row appears or disappears with the text, which moves everything below it.
            PerformLayout();
        }

        public void SetSaving(bool value)
        {
            saving = value;
            // Re-runs ApplySelection to flip Save's label and enabled state.
            ApplySelection();
        }

        // The save was written for this issue: retire its draft, but keep
        // whatever was typed after the save began.
        public void NoteSaved(string issueId, string savedText)
        {
            if (string.IsNullOrEmpty(issueId)) return;
            // Compared trimmed on both sides. A note that still equals the saved text is cleared;
            // one edited after the save began stays. For example, if "pipe ok" was saved but the
            // box now reads "pipe ok, moved", the box is left alone.
            string saved = (savedText ?? "").Trim();
            if (string.Equals(issueId, draftFor, StringComparison.Ordinal))
            {
                if (note.Text.Trim() == saved) note.Text = "";
                return;
            }
            string held;
            // A stashed draft for a clash the user moved away from is dropped only if it is
            // unchanged since the save.
            if (drafts.TryGetValue(issueId, out held) && held.Trim() == saved) drafts.Remove(issueId);
        }

        /// <summary>
        /// Returns the list index of the clash's row, skipping header rows, or -1 when the row is
        /// not currently built.
        /// </summary>
        private int IndexOf(string id)
        {
            for (int i = 0; i < list.Items.Count; i++)
            {
                BoardRow row = list.Items[i] as BoardRow;
                if (row != null && !row.IsHeader && row.Issue.Id == id) return i;
            }
            return -1;
        }

        private void RequestShowInRevit()
        {
            CoordinationIssue chosen = Selected;
            if (chosen != null) ShowInRevitRequested?.Invoke(chosen);
        }

        private void RequestSave()
        {
            CoordinationIssue chosen = Selected;
            if (chosen == null || saving) return;
            // The note is sent only when the box belongs to this clash; otherwise an empty note
            // goes out. With no status chosen, "Open" is sent.
            string text = string.Equals(draftFor, chosen.Id, StringComparison.Ordinal) ? note.Text.Trim() : "";
            SaveRequested?.Invoke(chosen, status.SelectedItem?.ToString() ?? "Open", text);
        }

        private void ListSelectionChanged(object sender, EventArgs e)
        {
            // Programmatic selections are handled by whoever made them.
            if (quiet) return;
            int index = list.SelectedIndex;
            if (index >= 0)
            {
                BoardRow row = list.Items[index] as BoardRow;
                if (row != null && row.IsHeader)
                {
                    // Header rows cannot stay selected. The selection steps on in the direction of
                    // travel past any headers. For example, going down from 3 onto a header at 4
                    // lands on 5; going up from 5 onto 4 lands on 3.
                    int direction = index > lastIndex ? 1 : -1;
                    int target = index + direction;
                    while (target >= 0 && target < list.Items.Count && ((BoardRow)list.Items[target]).IsHeader) target += direction;
                    // Ran off the end, say a header that is the last row: search the other way
                    // from the row before the header.
                    if (target < 0 || target >= list.Items.Count)
                    {
                        target = index - direction;
                        while (target >= 0 && target < list.Items.Count && ((BoardRow)list.Items[target]).IsHeader) target -= direction;
                    }
                    quiet = true;
                    // No selectable row in either direction clears the selection.
                    try { list.SelectedIndex = target >= 0 && target < list.Items.Count ? target : -1; }
                    finally { quiet = false; }
                    index = list.SelectedIndex;
                }
            }
            // Measured after any header skip, so clicking a header that resolves back to the
            // current row raises nothing.
            bool changed = index != lastIndex;
            lastIndex = index;
            ApplySelection();
            if (changed && Selected != null) ClashPicked?.Invoke(Selected);
        }

        private void RebuildRows(string keepId)
        {
            // The filter's current status and the search text, used for local filtering and
            // counts.
            string choice = (filter.SelectedItem as FilterItem)?.Status ?? "All";
            string query = search.Text;
            // In paging mode the counts are the caller's totals for the whole set; locally they
            // are counted over the held clashes that match the search.
            Dictionary<string, int> counts = serverPaging
                ? pageCounts
                : ClashOrder.Counts(issues, query);
            quiet = true;
            try
            {
                int chosen = filter.SelectedIndex;
                for (int i = 0; i < filter.Items.Count; i++)
                {
                    FilterItem item = (FilterItem)filter.Items[i];
                    int count;
                    int value = counts.TryGetValue(item.Status, out count) ? count : 0;
                    // FilterItem is immutable, so a changed count replaces the item. Replacing the
                    // selected item can move SelectedIndex, which is why the index is saved above
                    // and restored below.
                    if (item.Count != value) filter.Items[i] = new FilterItem(item.Status, value);
                }
                if (filter.SelectedIndex != chosen) filter.SelectedIndex = chosen;
                // In paging mode the held page is already filtered, so the rows are built with
                // "All" and no query.
                List<BoardRow> rows = ClashOrder.Build(issues,
                    serverPaging ? "All" : choice,
                    serverPaging ? "" : query);
                list.BeginUpdate();
                try
                {
                    list.Items.Clear();
                    list.Items.AddRange(rows.Cast<object>().ToArray());
                    // The kept clash is reselected only if its row survived the filter. Otherwise
                    // the selection clears, and ApplySelection then stashes its note through
                    // SwapDraft.
                    int kept = string.IsNullOrEmpty(keepId) ? -1 : IndexOf(keepId);
                    list.SelectedIndex = kept;
                    // Keeps lastIndex in step with the rebuilt list, so the next user click is
                    // compared with the true current row.
                    lastIndex = kept;
                }
                finally { list.EndUpdate(); }
            }
            finally
            {
                quiet = false;
            }
            ApplyEmptyHint();
            ApplySelection();
        }

        private void ApplyEmptyHint()
        {
            bool none = list.Items.Count == 0;
            // Distinguishes clashes that exist but match nothing from no clashes at all; the
            // latter uses the status's own hint when it has one.
            if (none) emptyHint.Text = issues.Count > 0 || datasetCount > 0
                ? "No clash matches the search and the status you chose."
                : current.EmptyHint ?? "The clashes appear here by themselves.";
            list.Parent.Visible = !none;
            emptyHint.Visible = none;
        }

        private void ApplyStatus()
        {
            // The header, the progress bar and the action button all follow current here; Arrange
            // then places them by the same fields.
            header.Set(current.FileName, current.Text, BoardTheme.Tone(current.Tone));
            tips.SetToolTip(header, current.Text);
            actionKind = current.Action;
            progress.Visible = current.ShowProgress;
            progress.Value = current.Fraction;
            statusAction.Visible = current.Action != BoardAction.None;
            if (statusAction.Visible)
            {
                statusAction.Text = current.ActionLabel ?? "Try again";
                // Resized after the label changes, since Arrange reads statusAction.Width to fit
                // the progress bar beside it.
                BoardTheme.SizeButton(statusAction);
            }
            ApplyEmptyHint();
            PerformLayout();
            Invalidate(true);
        }

        private void ApplySelection()
        {
            CoordinationIssue chosen = Selected;
            // Swapped first, so the note box holds the chosen clash's draft before its enabled
            // state is set.
            SwapDraft(chosen?.Id);
            details.Show(BoardText.Details(chosen, null));
            // A row still resolving says nothing yet -- every control waits.
            bool can = chosen != null && !chosen.DetailsDeferred;
            showRevit.Enabled = can;
            showHere.Enabled = can;
            note.Enabled = can;
            status.Enabled = can;
            save.Enabled = can && !saving;
            save.Text = saving ? "Saving" : "Save";
            if (can)
            {
                string value = ClashOrder.StatusOf(chosen);
                // Shows the clash's stored status, except during a save, when the status being
                // saved stays on screen.
                if (!saving && !Equals(status.SelectedItem, value)) status.SelectedItem = value;
            }
            PaintPrimary();
        }

        private void SwapDraft(string id)
        {
            // Same clash, or still none: the box already holds the right note.
            if (string.Equals(id, draftFor, StringComparison.Ordinal)) return;
            if (draftFor != null)
            {
                // Stored untrimmed, so whitespace the user typed is kept; a blank note is removed,
                // so drafts holds only real text.
                if (note.Text.Trim().Length > 0) drafts[draftFor] = note.Text;
                else drafts.Remove(draftFor);
            }
            draftFor = id;
            string held = null;
            // The loaded draft leaves the dictionary because it now lives in the box, so drafts
            // never holds the clash being shown.
            if (id != null && drafts.TryGetValue(id, out held)) drafts.Remove(id);
            note.Text = held ?? "";
        }

        private void PaintPrimary()
        {
            // The primary button draws its own dim colour when disabled, and the border follows
            // the fill so the button reads as one block.
            showRevit.BackColor = showRevit.Enabled ? BoardTheme.Accent : BoardTheme.AccentDim;
            showRevit.FlatAppearance.BorderColor = showRevit.BackColor;
        }

        // Arranges a second time when the first pass changed the client width,
        // as it does when the scrollbar comes or goes.
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            if (header == null || more == null || arranging) return; // Before the controls exist.
            arranging = true;
            try
            {
                int width = ClientSize.Width;
                Arrange();
                // For example, if the document grows taller than the panel, a vertical scrollbar
                // appears and narrows the client area, so a second pass lays out at the new width.
                if (ClientSize.Width != width) Arrange();
            }
            finally
            {
                arranging = false;
            }
        }

        private void Arrange()
        {
            int pad = S(12);
            int gap = S(8);
            // The layout never goes narrower than 300 DIP; a narrower panel scrolls instead.
            int width = Math.Max(S(300), ClientSize.Width) - 2 * pad;
            // A short panel uses the compact header and a shorter note.
            bool compact = ClientSize.Height < S(560);
            header.Compact = compact;
            // One row holds both checkboxes and More; when the panel is too
            // narrow it wraps to two.
            bool oneRow = autoRead.PreferredSize.Width + revitFollows.PreferredSize.Width + more.Width + 2 * S(14) <= width;
            int optionsHeight = oneRow ? S(30) : S(30) + S(26);
            int noteHeight = compact ? S(30) : S(48);
            // No result text, no result row.
            int resultHeight = result.Text.Length == 0 ? 0 : ResultHeight(width);
            int headerHeight = header.Measure(width);
            bool hasBar = current.ShowProgress || current.Action != BoardAction.None;
            int barHeight = hasBar ? S(30) + gap : 0;
            // The work area shows when clashes are held, or in paging mode when the set has
            // clashes but this page does not.
            bool work = issues.Count > 0 || datasetCount > 0;
            int pageHeight = serverPaging && work ? S(30) + gap : 0;
            previousPage.Visible = pageHeight > 0;
            nextPage.Visible = pageHeight > 0;
            pageLabel.Visible = pageHeight > 0;
            searchBox.Visible = work; filterBox.Visible = work;
            detailsBox.Visible = work;
            showRevit.Visible = work; showHere.Visible = work; statusBox.Visible = work;
            noteBox.Visible = work; save.Visible = work;
            // Everything except the list and the clash record: header, status bar, search row,
            // paging row, result, action row, note and options, with their gaps.
            int fixedHeight = S(10) + headerHeight + gap + barHeight
                + (work ? S(30) + gap + pageHeight + gap + gap : gap)
                + (resultHeight == 0 ? 0 : resultHeight + S(4))
                + (work ? S(30) + gap + noteHeight + gap + optionsHeight + S(8)
                        : optionsHeight + S(8));
            int wanted = compact ? S(70) : S(96);   // The clash record's floor.
            int minimum = work ? S(104) + wanted : S(104);
            // The document is at least the client height, and taller when the fixed rows plus the
            // list and record floors do not fit; the excess becomes scroll.
            int allWanted = Math.Max(ClientSize.Height, fixedHeight + minimum);
            // Width 0, so only vertical scrolling is ever asked for.
            Size wantedDocument = new Size(0, allWanted > ClientSize.Height ? allWanted : 0);
            if (AutoScrollMinSize != wantedDocument) AutoScrollMinSize = wantedDocument;
            // AutoScrollPosition is zero or negative, so adding it moves every control up as the
            // panel scrolls.
            int left = pad + AutoScrollPosition.X;
            int y = S(10) + AutoScrollPosition.Y;
            header.SetBounds(left, y, width, headerHeight); y += headerHeight + gap;
            if (barHeight > 0)
            {
                int actionWidth = current.Action != BoardAction.None ? statusAction.Width : 0;
                if (current.ShowProgress)
                {
                    int progressWidth = width - (actionWidth > 0 ? actionWidth + gap : 0);
                    // The 8 DIP bar sits centred in the 30 DIP row, leaving room for the action
                    // button on its right.
                    progress.SetBounds(left, y + (S(30) - S(8)) / 2, progressWidth, S(8));
                    if (current.Action != BoardAction.None)
                        statusAction.Location = new Point(left + progressWidth + gap, y);
                }
                else if (current.Action != BoardAction.None)
                {
                    statusAction.Location = new Point(left, y);
                }
                y += barHeight;
            }

            // The list and the clash record share what the fixed rows leave.
            int room = allWanted - fixedHeight;
            int listHeight;
            if (work)
            {
                // The filter takes a third of the width, clamped to 150–190 DIP; for example, a
                // 600 DIP width gives 200, clamped to 190. The search box takes the rest.
                int searchWidth = Math.Min(S(190), Math.Max(S(150), width / 3));
                searchBox.SetBounds(left, y, width - searchWidth - gap, S(30));
                filterBox.SetBounds(left + width - searchWidth, y, searchWidth, S(30));
                y += S(30) + gap;
                if (pageHeight > 0)
                {
                    previousPage.Location = new Point(left, y);
                    nextPage.Location = new Point(left + width - nextPage.Width, y);
                    pageLabel.SetBounds(previousPage.Right + S(4), y,
                        Math.Max(S(20), nextPage.Left - previousPage.Right - S(8)), S(30));
                    y += pageHeight;
                }
                // The record takes 36% of room but not less than its floor; the list gets the
                // rest, at least 104 DIP. For example, room 500 with floor 96 gives a record of
                // 180 and a list of 320; room 250 gives 96 and 154.
                int recordHeight = Math.Max(wanted, (int)(room * 0.36));
                listHeight = Math.Max(S(104), room - recordHeight);
                listBox.SetBounds(left, y, width, listHeight); y += listHeight + gap;
                detailsBox.SetBounds(left, y, width, recordHeight); y += recordHeight + gap;
            }
            else
            {
                // With no work area the list box, showing its empty hint, takes all the room.
                listHeight = Math.Max(S(104), room);
                listBox.SetBounds(left, y, width, listHeight); y += listHeight + gap;
            }
            if (resultHeight > 0)
            {
                result.Visible = true;
                result.SetBounds(left, y, width, resultHeight);
                y += resultHeight + S(4);
            }
            else result.Visible = false;
            if (work)
            {
                showRevit.Location = new Point(left, y);
                showHere.Location = new Point(showRevit.Right + gap, y);
                // The status choice is right-aligned, 120–170 DIP wide, taking what is left after
                // Show here.
                int choiceWidth = Math.Min(S(170), Math.Max(S(120), left + width - (showHere.Right + gap)));
                statusBox.SetBounds(left + width - choiceWidth, y, choiceWidth, S(30)); y += S(30) + gap;
                // The note box runs up to Save, which sits at its right edge at the same top.
                noteBox.SetBounds(left, y, width - save.Width - gap, noteHeight);
                save.Location = new Point(left + width - save.Width, y); y += noteHeight + gap;
            }
            if (oneRow)
            {
                // One row: the checkboxes are centred vertically in 30 DIP, and More stays
                // right-aligned.
                autoRead.Location = new Point(left, y + (S(30) - autoRead.PreferredSize.Height) / 2);
                revitFollows.Location = new Point(autoRead.Left + autoRead.PreferredSize.Width + S(14), autoRead.Top);
                more.Location = new Point(left + width - more.Width, y);
            }
            else
            {
                // Two rows: the second checkbox drops 26 DIP, and More is centred over both rows.
                autoRead.Location = new Point(left, y + S(2));
                revitFollows.Location = new Point(left, y + S(2) + S(26));
                more.Location = new Point(left + width - more.Width, y + (optionsHeight - more.Height) / 2);
            }
        }

        // The result line takes at most two lines of height.
        private int ResultHeight(int width)
        {
            // The wrapped height of the text at this width, measured with the same flags a TextBox
            // uses.
            Size fit = TextRenderer.MeasureText(result.Text, result.Font,
                new Size(width, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl |
                TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            int line = TextRenderer.MeasureText("Ag", result.Font, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPadding).Height;
            // For example, text that wraps to three lines returns the height of two, plus 2 DIP.
            return Math.Min(fit.Height, line * 2) + S(2);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            // A child's Enabled reads false while the board is disabled, so the primary button is
            // repainted with its dim colour.
            PaintPrimary();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer, tooltip and menu are not in Controls, so base disposal would not
                // reach them.
                searchDelay.Stop();
                searchDelay.Dispose();
                tips.Dispose();
                moreMenu.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// An immutable filter choice; RebuildRows replaces an item to change its count.
        /// </summary>
        private sealed class FilterItem
        {
            public readonly string Status;
            public readonly int Count;

            public FilterItem(string status, int count)
            {
                Status = status;
                Count = count;
            }

            /// <summary>
            /// The combo box shows this text: the status followed by its count in parentheses, as
            /// BoardText.Number formats it.
            /// </summary>
            public override string ToString() { return Status + " (" + BoardText.Number(Count) + ")"; }
        }

        private sealed class HeaderView : Control
        {
            public HeaderView()
            {
                // Painted entirely in OnPaint with double buffering; ResizeRedraw repaints it
                // whenever its width changes the wrapping.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                    ControlStyles.OptimizedDoubleBuffer, true);
                // Display only: it takes no focus and no tab stop.
                SetStyle(ControlStyles.Selectable, false);
                BackColor = BoardTheme.Back;
                TabStop = false;
            }

            private bool compact;
            public bool Compact
            {
                get { return compact; }
                // Invalidates only on a real change, since Arrange sets this on every pass.
                set { if (compact != value) { compact = value; Invalidate(); } }
            }

            private string file = "";
            private string text = "";
            private Color tone = BoardTheme.Muted;

            public void Set(string fileName, string status, Color dot)
            {
                file = fileName ?? "";
                text = status ?? "";
                tone = dot;
                Invalidate();
            }

            private static int LineHeight(Font font)
            {
                // The height of one line in the font, measured on "Ag" so it covers ascenders and
                // descenders.
                return TextRenderer.MeasureText("Ag", font, new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.NoPadding).Height;
            }

            // Three lines for the status at most.
            private int StatusHeight(int width)
            {
                // The status text starts 18 DIP in, after the dot, and is at least 60 DIP wide.
                int textWidth = Math.Max(S(60), width - S(18));
                Size fit = TextRenderer.MeasureText(text.Length == 0 ? " " : text, BoardTheme.Text,
                    new Size(textWidth, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                // Between one and three lines. Empty text is measured as " " so the row keeps one
                // line's height.
                return Math.Max(LineHeight(BoardTheme.Text), Math.Min(fit.Height, LineHeight(BoardTheme.Text) * 3));
            }

            public int Measure(int width)
            {
                // Mirrors the stacking in OnPaint: brand line unless compact, file line, 5 DIP,
                // status height, 2 DIP. A change to one must be matched in the other.
                return (compact ? 0 : LineHeight(BoardTheme.Brand) + S(1))
                    + LineHeight(BoardTheme.File) + S(5) + StatusHeight(width) + S(2);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.Clear(BoardTheme.Back);

                int top = 0;
                int brandHeight = LineHeight(BoardTheme.Brand);
                int fileHeight = LineHeight(BoardTheme.File);
                int statusHeight = LineHeight(BoardTheme.Text);
                if (!compact)
                {
                    TextRenderer.DrawText(g, "Momentum", BoardTheme.Brand, new Rectangle(0, top, Width, brandHeight),
                        BoardTheme.Ink, BoardTheme.Back,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                        TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    top += brandHeight + S(1);
                }
                TextRenderer.DrawText(g, file, BoardTheme.File, new Rectangle(0, top, Width, fileHeight), BoardTheme.Ink, BoardTheme.Back,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                top += fileHeight + S(5);

                int dot = S(9);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (SolidBrush brush = new SolidBrush(tone))
                {
                    // The dot is centred on the first status line, one pixel lower.
                    g.FillEllipse(brush, 0, top + (statusHeight - dot) / 2 + 1, dot, dot);
                }
                g.SmoothingMode = SmoothingMode.Default;

                // Uses the same measure as Measure, so the text never draws beyond the height
                // Arrange gave this control.
                int textHeight = StatusHeight(Width);
                TextRenderer.DrawText(g, text, BoardTheme.Text, new Rectangle(S(18), top,
                    Math.Max(S(60), Width - S(18)), textHeight), BoardTheme.Ink, BoardTheme.Back,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl |
                    TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            }
        }

        private sealed class ClashList : ListBox
        {
            public event Action EnterPressed;

            public ClashList()
            {
                // Variable height rows: OnMeasureItem gives 30 DIP to headers and 44 DIP to
                // clashes.
                DrawMode = DrawMode.OwnerDrawVariable;
                BorderStyle = BorderStyle.None;
                IntegralHeight = false;
                BackColor = BoardTheme.Back;
                ForeColor = BoardTheme.Ink;
                Font = BoardTheme.Text;
                // Rows draw right-aligned badges from their bounds, so a width change must repaint
                // every row.
                SetStyle(ControlStyles.ResizeRedraw, true);
            }

            // Return reaches OnKeyDown instead of the ListBox's own handling.
            protected override bool IsInputKey(Keys keyData)
            {
                // Without this Return would not reach OnKeyDown, so EnterPressed could never be
                // raised.
                return (keyData & Keys.KeyCode) == Keys.Return || base.IsInputKey(keyData);
            }

            protected override void OnKeyDown(KeyEventArgs e)
            {
                // Plain or Shift+Return only; Alt and Ctrl combinations fall through to the base.
                // Suppressing the key press stops a following KeyPress from it.
                if (e.KeyCode == Keys.Return && !e.Alt && !e.Control)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    EnterPressed?.Invoke();
                    return;
                }
                base.OnKeyDown(e);
            }

            protected override void OnResize(EventArgs e)
            {
                base.OnResize(e);
                Invalidate();
            }

            protected override void OnMeasureItem(MeasureItemEventArgs e)
            {
                BoardRow row = e.Index >= 0 && e.Index < Items.Count ? Items[e.Index] as BoardRow : null;
                // Heights are asked for as items are added, so each row takes the width the list
                // has at that moment.
                e.ItemHeight = row != null && row.IsHeader ? S(30) : S(44);
                e.ItemWidth = ClientSize.Width;
            }

            protected override void OnDrawItem(DrawItemEventArgs e)
            {
                // Indexes can be out of range during a rebuild; such calls draw nothing.
                if (e.Index < 0 || e.Index >= Items.Count) return;
                BoardRow row = Items[e.Index] as BoardRow;
                if (row == null) return;

                Graphics g = e.Graphics;
                Rectangle bounds = e.Bounds;
                if (row.IsHeader) { DrawHeader(g, bounds, row); return; }

                bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
                Color backColor = selected ? BoardTheme.Selected : BoardTheme.Back;
                // A selected row gets the selection fill plus a 3 DIP accent bar on its left edge.
                using (SolidBrush back = new SolidBrush(backColor)) g.FillRectangle(back, bounds);
                if (selected)
                {
                    using (SolidBrush mark = new SolidBrush(BoardTheme.Accent))
                        g.FillRectangle(mark, bounds.X, bounds.Y, S(3), bounds.Height);
                }
                using (Pen rule = new Pen(BoardTheme.Line))
                    g.DrawLine(rule, bounds.X + S(12), bounds.Bottom - 1, bounds.Right, bounds.Bottom - 1);

                CoordinationIssue issue = row.Issue;
                int left = S(12);
                string tag = ClashOrder.StatusOf(issue);
                Size badge = TextRenderer.MeasureText(tag, BoardTheme.Text, new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                // The status badge is a pill right-aligned in the row: its text width plus 18 DIP,
                // 20 DIP high, with a radius of half its height.
                Rectangle tagBox = new Rectangle(bounds.Right - left - badge.Width - S(18), bounds.Y + S(4),
                    badge.Width + S(18), S(20));
                Color badgeColor;
                Color tagColor;
                BoardTheme.StatusColors(tag, out badgeColor, out tagColor);
                // On a selected row the badge fill becomes the plain background so it stands out
                // from the selection colour.
                if (selected) badgeColor = BoardTheme.Back;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (GraphicsPath path = BoardTheme.Rounded(tagBox, tagBox.Height / 2))
                using (SolidBrush fill = new SolidBrush(badgeColor)) g.FillPath(fill, path);
                g.SmoothingMode = SmoothingMode.Default;
                TextRenderer.DrawText(g, tag, BoardTheme.Text, tagBox, tagColor, badgeColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

                // The title fills the space left of the badge, keeping 10 DIP clear and never
                // narrower than 10 px; a blank title reads "Clash".
                Rectangle titleBox = new Rectangle(bounds.X + left, bounds.Y + S(4),
                    Math.Max(10, tagBox.Left - S(10) - bounds.X - left), S(20));
                TextRenderer.DrawText(g, string.IsNullOrWhiteSpace(issue.Title) ? "Clash" : issue.Title,
                    BoardTheme.Strong, titleBox, BoardTheme.Ink, backColor,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

                int x = bounds.X + left;
                int right = bounds.Right - left;
                int subY = bounds.Y + S(24);
                // The facts run in one line under the title, 14 DIP apart, each cut to the space
                // left, with an ellipsis.
                foreach (string fact in BoardText.RowFacts(issue))
                {
                    if (right - x < S(40)) break; // Any more would not help a read.
                    Size measure = TextRenderer.MeasureText(fact, BoardTheme.Text, new Size(int.MaxValue, int.MaxValue),
                        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                    int width = Math.Min(measure.Width + 1, right - x);
                    TextRenderer.DrawText(g, fact, BoardTheme.Text,
                        new Rectangle(x, subY, width, S(18)), BoardTheme.Muted, backColor,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    x += width + S(14);
                }
            }

            // A category row, telling the eye where each test starts.
            private static void DrawHeader(Graphics g, Rectangle bounds, BoardRow row)
            {
                // A soft band with a bottom rule marks a category row.
                using (SolidBrush band = new SolidBrush(BoardTheme.Soft)) g.FillRectangle(band, bounds);
                using (Pen rule = new Pen(BoardTheme.Line)) g.DrawLine(rule, bounds.X, bounds.Bottom - 1,
                    bounds.Right, bounds.Bottom - 1);
                string count = BoardText.Number(row.Count);
                Size countSize = TextRenderer.MeasureText(count, BoardTheme.Text, new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                // The count is right-aligned 12 DIP in, and the name fills the rest, keeping 10
                // DIP clear of it.
                Rectangle countBox = new Rectangle(bounds.Right - S(12) - countSize.Width - 1, bounds.Y,
                    countSize.Width + 1, bounds.Height);
                TextRenderer.DrawText(g, count, BoardTheme.Text, countBox, BoardTheme.Muted, BoardTheme.Soft,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine |
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                Rectangle nameBox = new Rectangle(bounds.X + S(12), bounds.Y,
                    Math.Max(10, countBox.Left - S(10) - bounds.X - S(12)), bounds.Height);
                TextRenderer.DrawText(g, row.Header, BoardTheme.Strong, nameBox, BoardTheme.Ink, BoardTheme.Soft,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        // The clash facts panel: a scrollable, read-only record of the
        // selected clash.
        private sealed class DetailsView : ScrollableControl
        {
            /// <summary>
            /// The lines on show, painted by Walk; a Kind of "Title", "Heading" or "Muted" changes
            /// the font, the colour or the gap before.
            /// </summary>
            private List<DetailLine> lines = new List<DetailLine>();

            public DetailsView()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                    ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = BoardTheme.Back;
                AutoScroll = true;
                TabStop = false;
            }

            public void Show(List<DetailLine> value)
            {
                lines = value ?? new List<DetailLine>();
                // A new record starts scrolled to the top, then Arrange sizes the document to it.
                AutoScrollPosition = Point.Empty;
                Arrange();
                Invalidate();
            }

            private static Font FontOf(DetailLine line)
            {
                if (line.Kind == "Title") return BoardTheme.DetailTitle;
                if (line.Kind == "Heading") return BoardTheme.Strong;
                return BoardTheme.Text;
            }

            private static int GapBefore(DetailLine line, bool first)
            {
                // The first line gets no gap, since Walk already starts 8 DIP down.
                if (first) return 0;
                if (line.Kind == "Heading") return S(9);
                if (line.Kind == "Title") return S(6);
                return S(2);
            }

            // One method measures and draws, so the height it reports and the
            // width its text takes are decided in exactly one place. Without
            // a Graphics it only measures.
            private int Walk(Graphics g, int width, int offset)
            {
                int y = S(8);
                bool first = true;
                foreach (DetailLine line in lines)
                {
                    y += GapBefore(line, first);
                    first = false;
                    Font font = FontOf(line);
                    // An empty line is measured as " " so it still takes a line of height.
                    string drawn = string.IsNullOrEmpty(line.Text) ? " " : line.Text;
                    Size measured = TextRenderer.MeasureText(drawn, font, new Size(width, int.MaxValue),
                        TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                    if (g != null)
                    {
                        // Lines are drawn 12 DIP in; offset is the scroll position, zero or
                        // negative, which shifts the text up as the panel scrolls.
                        TextRenderer.DrawText(g, drawn, font, new Rectangle(S(12), y + offset, width, measured.Height),
                            line.Kind == "Muted" ? BoardTheme.Muted : BoardTheme.Ink, BoardTheme.Back,
                            TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                    }
                    y += measured.Height;
                }
                // The total height includes 8 DIP padding at top and bottom; Arrange uses it as
                // the document size.
                return y + S(8);
            }

            private int TextWidth
            {
                // The client width less 12 DIP each side, at least 80 DIP.
                get { return Math.Max(S(80), ClientSize.Width - 2 * S(12)); }
            }

            // Sizes the scrollable document to the facts.
            private void Arrange()
            {
                int height = Walk(null, TextWidth, 0);
                // Width 0 keeps horizontal scrolling off, and a height of 0 when the lines fit
                // removes the vertical scrollbar.
                Size document = new Size(0, height > ClientSize.Height ? height : 0);
                if (AutoScrollMinSize != document) AutoScrollMinSize = document;
            }

            protected override void OnResize(EventArgs e)
            {
                base.OnResize(e);
                // Wrapping depends on the width, so every resize measures again.
                Arrange();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.Clear(BoardTheme.Back);
                // Every line is drawn on each paint, including lines scrolled out of view; the
                // clip hides them.
                Walk(g, TextWidth, AutoScrollPosition.Y);
            }
        }
    }
}
