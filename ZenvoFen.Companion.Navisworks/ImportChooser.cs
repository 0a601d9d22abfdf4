/*
 * A WinForms panel that lets the user check the open NWD, tick clash tests, groups or viewpoints
 * in a tree, and read the ticked ones into Companion under a project and source firm. The check,
 * select, clear and read buttons go through RunAsync. It allows one action at a time, disables
 * inputs, turns exceptions into the message line, and returns to the host thread before touching
 * controls. CheckAsync fills the tree from a preview. ReadAsync turns ticks into keys, extracts a
 * package, registers the source, sends an import request and raises Finished. The 5,000-clash
 * limit is checked against ticked node counts, and OnLayout places every control by hand.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZenvoFen.Companion.Shared;

namespace ZenvoFen.Companion.Navisworks
{
    internal sealed class ImportChooser : UserControl
    {
        private readonly Label title = new Label { Text = "Choose what to read", Font = BoardTheme.Brand, ForeColor = BoardTheme.Ink, BackColor = BoardTheme.Back, AutoSize = false, UseMnemonic = false, TextAlign = ContentAlignment.MiddleLeft };
        private readonly Label intro = new Label { Font = BoardTheme.Text, ForeColor = BoardTheme.Muted, BackColor = BoardTheme.Back, AutoSize = false, UseMnemonic = false,
            Text = "Choose up to 5,000 clashes and viewpoints to show here. Earlier readings and notes stay in Companion. Nothing is saved to the NWD." };
        private readonly Label projectLabel = new Label { Text = "Project", Font = BoardTheme.Text, ForeColor = BoardTheme.Ink, BackColor = BoardTheme.Back, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
        private readonly Label supplierLabel = new Label { Text = "Source firm", Font = BoardTheme.Text, ForeColor = BoardTheme.Ink, BackColor = BoardTheme.Back, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
        private readonly TextBox project = new TextBox { BorderStyle = BorderStyle.None, Font = BoardTheme.Text, ForeColor = BoardTheme.Ink, BackColor = BoardTheme.Back, MaxLength = 200 };
        private readonly TextBox supplier = new TextBox { BorderStyle = BorderStyle.None, Font = BoardTheme.Text, ForeColor = BoardTheme.Ink, BackColor = BoardTheme.Back, MaxLength = 200 };
        private readonly Panel projectBox;
        private readonly Panel supplierBox;
        private readonly TreeView tree = new TreeView
        {
            CheckBoxes = true,
            HideSelection = false,
            BorderStyle = BorderStyle.None,
            Font = BoardTheme.Text,
            ForeColor = BoardTheme.Ink,
            BackColor = BoardTheme.Back,
            ItemHeight = BoardTheme.S(24),
            ShowLines = false,
            FullRowSelect = true
        };
        private readonly Panel treeBox;
        private readonly Label countLabel = new Label { Font = BoardTheme.Text, ForeColor = BoardTheme.Ink, BackColor = BoardTheme.Back, AutoEllipsis = true, UseMnemonic = false, TextAlign = ContentAlignment.MiddleLeft };
        private readonly Label message = new Label { Font = BoardTheme.Text, ForeColor = BoardTheme.Muted, BackColor = BoardTheme.Back, AutoEllipsis = true, UseMnemonic = false, TextAlign = ContentAlignment.TopLeft };
        private readonly Button back;
        private readonly Button check;
        private readonly Button all;
        private readonly Button none;
        private readonly Button stop;
        private readonly Button read;
        private readonly FlatProgress progress = new FlatProgress { Visible = false };
        private readonly ToolTip tips = new ToolTip { AutoPopDelay = 20000 };
        /// <summary>
        /// The last checked file; null means nothing has been checked yet, and Open, UpdateCount,
        /// ReadAsync and ShowsFile all depend on that.
        /// </summary>
        private PreviewData preview;
        /// <summary>
        /// Replaced for each check or read; Stop cancels whichever source is current.
        /// </summary>
        private CancellationTokenSource cancellation;
        /// <summary>
        /// Set only by RunAsync, so a second action is refused; Open and Forget also do nothing
        /// while it is set.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Guards AfterCheck against the re-entry caused by setting Checked on other nodes from
        /// code.
        /// </summary>
        private bool updatingChecks;
        /// <summary>
        /// Set in Dispose so late progress callbacks and continuations stop touching controls.
        /// </summary>
        private bool disposed;

        public Action BackRequested { get; set; }
        /// <summary>
        /// Receives the result text, the number of issues read and the checked file's total count.
        /// </summary>
        public Action<string, int, int> Finished { get; set; }

        public ImportChooser()
        {
            SuspendLayout();
            Font = BoardTheme.Text; BackColor = BoardTheme.Back; ForeColor = BoardTheme.Ink;
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            back = BoardTheme.MakeButton("Back to the clashes", false);
            check = BoardTheme.MakeButton("Check the file", false);
            all = BoardTheme.MakeButton("Select all", false);
            none = BoardTheme.MakeButton("Clear", false);
            stop = BoardTheme.MakeButton("Stop", false);
            read = BoardTheme.MakeButton("Read the chosen clashes", true);
            projectBox = BoardTheme.Boxed(project, S(8), S(6));
            supplierBox = BoardTheme.Boxed(supplier, S(8), S(6));
            treeBox = BoardTheme.Boxed(tree, S(4), S(4));
            stop.Visible = false;
            Controls.AddRange(new Control[] { title, back, intro, projectLabel, projectBox, supplierLabel, supplierBox, check, all, none, countLabel, treeBox, progress, stop, read, message });
            back.Click += (s, e) => BackRequested?.Invoke();
            check.Click += async (s, e) => await RunAsync(CheckAsync);
            // Select all refuses when the file holds more than 5,000 clashes, because ticking
            // everything would exceed the read limit; RunAsync turns the throw into the message
            // line.
            all.Click += async (s, e) => await RunAsync(() => { if (preview != null && preview.Count > 5000) throw new InvalidOperationException("This file has " + BoardText.Clashes(preview.Count) + ". Tick single clash tests or groups. Momentum reads up to 5,000 clashes at a time."); CheckAll(true); return Task.CompletedTask; });
            none.Click += async (s, e) => await RunAsync(() => { CheckAll(false); return Task.CompletedTask; });
            read.Click += async (s, e) => await RunAsync(ReadAsync);
            // Stop stays outside RunAsync, since busy would refuse it there; cancelling an already
            // disposed source is ignored.
            stop.Click += (s, e) => { try { cancellation?.Cancel(); } catch (ObjectDisposedException) { } };
            tree.AfterCheck += SelectionChanged;
            ResumeLayout(false);
            UpdateCount();
        }

        public void Open(PreviewData checkedFile, string defaultProject, string defaultSupplier)
        {
            if (busy) return;
            // A default replaces a field only when the field is blank or no file has been checked,
            // so text typed for a checked file survives reopening.
            if (project.Text.Trim().Length == 0 || preview == null) project.Text = defaultProject ?? "";
            if (supplier.Text.Trim().Length == 0 || preview == null) supplier.Text = defaultSupplier ?? "";
            // The tree is rebuilt only for a different PreviewData instance; passing the one
            // already shown keeps the user's ticks.
            if (checkedFile != null && !ReferenceEquals(checkedFile, preview)) Fill(checkedFile);
            if (preview == null) Say("Choose Check the file to list what this NWD holds.", false);
        }

        public void Forget()
        {
            if (busy) return;
            preview = null; tree.Nodes.Clear(); project.Text = ""; supplier.Text = ""; UpdateCount(); Say("", false);
        }

        /// <summary>
        /// True only for the same path, compared ignoring case, and when LiveDocumentState.Matches
        /// accepts the preview's document and generation.
        /// </summary>
        public bool ShowsFile(string path) => preview != null
            && string.Equals(preview.Source.Path, path, StringComparison.OrdinalIgnoreCase)
            && LiveDocumentState.Matches(preview.Source.Document, preview.Source.Generation);

        public bool HasFile => preview != null;

        private void Say(string text, bool problem)
        {
            message.Text = text ?? "";
            message.ForeColor = problem ? BoardTheme.Warn : BoardTheme.Muted;
            // The tooltip repeats the text because the label cuts long messages with an ellipsis.
            tips.SetToolTip(message, message.Text);
        }

        private void Fill(PreviewData data)
        {
            preview = data;
            tree.BeginUpdate();
            try
            {
                tree.Nodes.Clear();
                foreach (var child in data.Nodes) tree.Nodes.Add(BuildNode(child));
            }
            finally { tree.EndUpdate(); }
            UpdateCount();
            Say(data.Count == 0 ? "This file has no clashes or saved viewpoints." : "Tick what you want to read.", false);
        }

        private static TreeNode BuildNode(ImportNode node)
        {
            // Each tree node keeps its ImportNode in Tag; CountChecked and CollectChecked cast it
            // back.
            var item = new TreeNode(node.ToString()) { Tag = node };
            foreach (var child in node.Children) item.Nodes.Add(BuildNode(child));
            return item;
        }

        private async Task RunAsync(Func<Task> action)
        {
            if (disposed) return;
            if (busy) { Say("Momentum is still working. Choose Stop, or wait a moment.", false); return; }
            busy = true;
            SetBusy(true);
            string outcome = null;
            bool problem = false;
            try
            {
                try
                {
                    // EnsureValid runs inside the try, so a throw from it is reported like any
                    // other failure.
                    PilotBuild.EnsureValid();
                    await action();
                }
                catch (OperationCanceledException) { outcome = "Stopped. Nothing in the NWD was changed."; }
                catch (Exception ex) { outcome = ImportPolicy.Limit(ex.Message, 350); problem = true; }
            }
            finally
            {
                // The action may finish on another thread, so the panel switches back before
                // touching controls. A failed switch is ignored so that busy is still cleared.
                try { await HostThread.SwitchTo(); } catch { }
                busy = false;
                if (!disposed)
                {
                    SetBusy(false);
                    if (outcome != null) Say(outcome, problem);
                }
            }
        }

        private void SetBusy(bool value)
        {
            // While busy, every input except Stop is disabled. Stop and the progress bar show only
            // then, and PerformLayout is needed because OnLayout reserves their row only when
            // progress is visible.
            foreach (Control control in new Control[] { check, all, none, read, tree, project, supplier, back }) control.Enabled = !value;
            stop.Visible = value;
            progress.Visible = value;
            if (!value) progress.Value = 0;
            PerformLayout();
        }

        private async Task CheckAsync()
        {
            cancellation?.Dispose();
            cancellation = new CancellationTokenSource();
            var token = cancellation.Token;
            using (CompanionSession.BeginModelWork("reading the clashes"))
            {
                // The old preview and tree are cleared first, so a stopped or failed check leaves
                // no file shown and ReadAsync asks for a new check.
                preview = null;
                tree.Nodes.Clear();
                UpdateCount();
                Say("Checking the file", false);
                var result = await NativeDocumentReader.PreviewAsync(
                    token,
                    (done, length) => Post(() => progress.Value = length <= 0 ? 0 : 0.8 * done / length),
                    listed => progress.Value = 0.9);
                // After the await, the code returns to the host thread, stops if the panel was
                // disposed, and calls Verify on the source before showing it.
                await HostThread.SwitchTo();
                if (disposed) return;
                result.Source.Verify();
                Fill(result);
            }
        }

        private void Post(Action update)
        {
            if (disposed) return;
            try
            {
                HostThread.Post(() =>
                {
                    // A queued update runs only while the panel lives and an action is still busy,
                    // so a late tick cannot move the bar after SetBusy(false) has reset it. Errors
                    // from the update, or from queuing it, are ignored.
                    try { if (!disposed && busy) update(); }
                    catch { }
                });
            }
            catch { }
        }

        private async Task ReadAsync()
        {
            // The checks run in this order: a checked file, at least one tick, at most 5,000
            // ticked clashes, then both text fields.
            if (preview == null) throw new InvalidOperationException("Choose Check the file first.");
            var chosen = SelectedCount();
            if (chosen == 0) throw new InvalidOperationException("Tick at least one clash test, group or viewpoint.");
            if (chosen > 5000) throw new InvalidOperationException(BoardText.Number(chosen) + " clashes are ticked. Momentum reads up to 5,000 clashes at a time. Untick some tests or groups.");
            if (project.Text.Trim().Length == 0 || supplier.Text.Trim().Length == 0)
                throw new InvalidOperationException("Enter the project and the source firm first.");
            var checkedKeys = new HashSet<string>(StringComparer.Ordinal);
            // A ticked node adds only its own key and its children are not visited, so a ticked
            // test sends one key instead of one per group.
            foreach (TreeNode child in tree.Nodes) CollectChecked(child, checkedKeys);
            cancellation?.Dispose();
            cancellation = new CancellationTokenSource();
            var token = cancellation.Token;
            var file = preview;
            token.ThrowIfCancellationRequested();
            // Stops quietly if the panel was disposed or the preview was replaced meanwhile.
            if (disposed || !ReferenceEquals(file, preview)) return;
            file.Source.Verify();
            using (CompanionSession.BeginModelWork("reading the clashes"))
            {
                Say(BoardText.ReadingProgress(0, chosen), false);
                var package = await NativeDocumentReader.ExtractAsync(preview, checkedKeys, project.Text, supplier.Text, token, count =>
                {
                    if (disposed) return;
                    // Progress is count over chosen, capped at 1, and Max(1, ...) keeps the
                    // divisor at least 1; for example, 1,200 of 4,800 shows 0.25.
                    progress.Value = Math.Min(1, count / (double)Math.Max(1, chosen));
                    Say(BoardText.ReadingProgress(count, chosen), false);
                }, false);
                // After each await (extract, register, import), the code returns to the host
                // thread, verifies the source and honours Stop before taking the next step.
                await HostThread.SwitchTo();
                token.ThrowIfCancellationRequested();
                await CompanionSession.RegisterAsync(preview.Source);
                await HostThread.SwitchTo();
                file.Source.Verify();
                token.ThrowIfCancellationRequested();
                await CompanionSession.RequireAsync(new WireRequest { Operation = "import", Package = package });
                await HostThread.SwitchTo();
                file.Source.Verify();
                token.ThrowIfCancellationRequested();
                var count = package.Issues.Count;
                var result = BoardText.Clashes(package.Issues.Count) + " read.";
                if (!disposed) Say(result, false);
                // Finished is raised even if the panel was disposed meanwhile; only the message
                // update is skipped.
                Finished?.Invoke(result, count, file.Count);
            }
        }

        private void SelectionChanged(object sender, TreeViewEventArgs e)
        {
            if (updatingChecks) return;
            updatingChecks = true;
            try
            {
                SetChildren(e.Node, e.Node.Checked);
                // Unticking a node also unticks every ancestor, because a ticked parent counts all
                // of its clashes. Ticking every child does not tick the parent.
                if (!e.Node.Checked) for (var parent = e.Node.Parent; parent != null; parent = parent.Parent) parent.Checked = false;
            }
            finally { updatingChecks = false; }
            UpdateCount();
        }

        private static void SetChildren(TreeNode node, bool value)
        {
            foreach (TreeNode child in node.Nodes)
            {
                child.Checked = value;
                SetChildren(child, value);
            }
        }

        private void CheckAll(bool value)
        {
            updatingChecks = true;
            try
            {
                foreach (TreeNode node in tree.Nodes)
                {
                    node.Checked = value;
                    SetChildren(node, value);
                }
            }
            finally { updatingChecks = false; }
            UpdateCount();
        }

        private static int CountChecked(TreeNode node)
        {
            // A ticked node counts its ImportNode.Count and skips its children. An unticked node
            // sums its children, so an unticked test with groups of 30 and 12 ticked gives 42.
            if (!node.Checked) return node.Nodes.Cast<TreeNode>().Sum(CountChecked);
            return ((ImportNode)node.Tag).Count;
        }

        private int SelectedCount() => tree.Nodes.Cast<TreeNode>().Sum(CountChecked);
        private void UpdateCount()
        {
            countLabel.Text = preview == null ? "The file has not been checked yet."
                : Path.GetFileName(preview.Source.Path) + ": " + BoardText.Number(SelectedCount()) + " of " + BoardText.Number(preview.Count) + " ticked. Up to 5,000 clashes per reading.";
            tips.SetToolTip(countLabel, countLabel.Text);
        }

        private static void CollectChecked(TreeNode node, HashSet<string> keys)
        {
            if (node.Checked) keys.Add(((ImportNode)node.Tag).Key);
            else foreach (TreeNode child in node.Nodes) CollectChecked(child, keys);
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // read is assigned in the constructor body, so layouts raised before that point are
            // skipped.
            if (read == null) return;
            int pad = S(12), gap = S(8);
            // The layout width never drops below 300 scaled pixels, minus padding on both sides.
            int w = Math.Max(S(300), ClientSize.Width) - 2 * pad;
            int y = S(10);
            // Measuring "Ag" gives a line height that covers both tall and descending letters.
            int titleHeight = TextRenderer.MeasureText("Ag", BoardTheme.Brand, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding).Height;
            title.SetBounds(pad, y, w, titleHeight); y += titleHeight + S(2);
            int introHeight = TextRenderer.MeasureText(intro.Text, intro.Font, new Size(w, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Height + S(2);
            intro.SetBounds(pad, y, w, introHeight); y += introHeight + gap;
            int labelWidth = S(92);
            projectLabel.SetBounds(pad, y, labelWidth, S(30)); projectBox.SetBounds(pad + labelWidth, y, w - labelWidth, S(30)); y += S(30) + S(6);
            supplierLabel.SetBounds(pad, y, labelWidth, S(30)); supplierBox.SetBounds(pad + labelWidth, y, w - labelWidth, S(30)); y += S(30) + gap;
            check.Location = new Point(pad, y); all.Location = new Point(check.Right + gap, y); none.Location = new Point(all.Right + gap, y);
            y += S(30) + gap;
            countLabel.SetBounds(pad, y, w, S(22)); y += S(22) + S(4);
            int bottom = ClientSize.Height - S(10);
            int messageHeight = S(40);
            int buttonsAndProgress = bottom - messageHeight - gap - S(30);
            int progressHeight = progress.Visible ? S(30) + gap : 0;
            // The tree takes the space between the count label and the bottom rows: message,
            // buttons, and progress when it is visible. It is never shorter than 90 scaled pixels.
            int height = Math.Max(S(90), buttonsAndProgress - gap - progressHeight - y);
            treeBox.SetBounds(pad, y, w, height);
            y += height + gap;
            if (progress.Visible)
            {
                // The 8-pixel bar is centred in a 30-pixel row beside Stop.
                progress.SetBounds(pad, y + (S(30) - S(8)) / 2, w - stop.Width - gap, S(8));
                stop.Location = new Point(pad + w - stop.Width, y);
                y += S(30) + gap;
            }
            read.Location = new Point(pad, y);
            back.Location = new Point(pad + w - back.Width, y);
            y += S(30) + gap;
            message.SetBounds(pad, y, w, messageHeight);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // disposed is set and work is cancelled before base disposal, so pending
                // continuations see the flag and skip the controls.
                disposed = true;
                try { cancellation?.Cancel(); } catch { }
                tips.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Forwards to BoardTheme.S; every size in this panel goes through it.
        /// </summary>
        private static int S(int pixels) => BoardTheme.S(pixels);
    }
}
