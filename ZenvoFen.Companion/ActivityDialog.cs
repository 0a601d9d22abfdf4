/*
 * Shows today's activity from an ActivityRecorder: active hours, the recorder's state or error,
 * two switches that turn recording and PDF recording on or off, and an owner-drawn list of
 * segments. Each switch change, the PDF-only filter and a three-second timer call Reload, which
 * reads the recorder again and rebuilds the whole list. The timer starts only once the window is
 * shown and stops when it closes. When a switch fails, the box goes back to the recorder's value
 * and the error appears in the state line.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ZenvoFen.Companion;

public sealed class ActivityDialog : DarkDialog
{
    readonly ActivityRecorder activity;
    readonly Label hours;
    readonly Label state;
    readonly ListView events = new();
    readonly Timer refresh = new() { Interval = 3000 };
    readonly CheckBox enabled = new()
    {
        Text = "Record activity on this computer (test)",
        Dock = DockStyle.Fill,
        ForeColor = Theme.Ink,
        Font = Theme.Body,
        UseMnemonic = false,
        UseCompatibleTextRendering = false
    };
    readonly CheckBox pdfEnabled = new()
    {
        Text = "Include PDF titles and review events (local test)",
        Dock = DockStyle.Fill,
        ForeColor = Theme.Ink,
        Font = Theme.Body,
        UseMnemonic = false,
        UseCompatibleTextRendering = false
    };
    readonly CheckBox pdfOnly = new()
    {
        Text = "Show PDF review events only",
        Checked = false,
        Dock = DockStyle.Fill,
        ForeColor = Theme.Ink,
        Font = Theme.Body,
        UseMnemonic = false,
        UseCompatibleTextRendering = false
    };

    public ActivityDialog(ActivityRecorder activity, bool renderFixture = false)
        : base("Activity (test)", new Size(1040, 700), renderFixture)
    {
        this.activity = activity;
        hours = Copy("", Theme.Large, Theme.Ink);
        Row(hours, 44);
        state = Copy("", Theme.Body, Theme.Muted);
        Row(state, 30);
        Row(Copy(
            "A test of activity across Revit, Navisworks, mail, PDF review and meetings. It stays on this computer. Times use this computer's time zone.",
            Theme.Body,
            Theme.Muted
        ), 50);
        enabled.Checked = activity.Enabled;
        // If SetEnabled throws, Checked is put back to the recorder's value; when that differs,
        // this handler runs once more and passes the recorder's own value to SetEnabled. Reload
        // runs only after a successful change.
        enabled.CheckedChanged += delegate
        {
            try
            {
                activity.SetEnabled(enabled.Checked);
            }
            catch (Exception error)
            {
                enabled.Checked = activity.Enabled;
                state.Text = error.Message;
                return;
            }
            Reload();
        };
        Row(enabled, 38);
        pdfEnabled.Checked = activity.PdfEnabled;
        // Same recovery as the recording switch: a failure restores the recorder's PdfEnabled
        // value and shows the message instead of reloading.
        pdfEnabled.CheckedChanged += delegate
        {
            try
            {
                activity.SetPdfEnabled(pdfEnabled.Checked);
            }
            catch (Exception error)
            {
                pdfEnabled.Checked = activity.PdfEnabled;
                state.Text = error.Message;
                return;
            }
            Reload();
        };
        Row(pdfEnabled, 38);
        Row(Copy("PDF events show only the document title or file name, never file contents, folder paths or web addresses. Browser PDF events are observations, not timed activity. Unconfirmed documents are not named. This local test does not send events or hours to Workspace.", Theme.Small, Theme.Muted), 58);
        pdfOnly.CheckedChanged += delegate { Reload(); };
        Row(pdfOnly, 30);
        events.Dock = DockStyle.Fill;
        events.View = View.Details;
        events.FullRowSelect = true;
        events.MultiSelect = false;
        events.ShowItemToolTips = true;
        events.BackColor = Theme.Surface;
        events.ForeColor = Theme.Ink;
        events.BorderStyle = BorderStyle.None;
        events.OwnerDraw = true;
        events.HeaderStyle = ColumnHeaderStyle.Nonclickable;
        events.Font = Theme.Small;
        events.Margin = new Padding(3, 3, 3, 8);
        Theme.DarkBars(events);
        // Header cells are painted on the raised colour in muted text, inset 10 px on the left and
        // 2 px on the right, cut with an ellipsis.
        events.DrawColumnHeader += delegate(object? _, DrawListViewColumnHeaderEventArgs e)
        {
            using SolidBrush background = new(Theme.Raised);
            e.Graphics.FillRectangle(background, e.Bounds);
            TextRenderer.DrawText(
                e.Graphics,
                e.Header.Text ?? "",
                Theme.Small,
                new Rectangle(e.Bounds.X + 10, e.Bounds.Y, e.Bounds.Width - 12, e.Bounds.Height),
                Theme.Muted,
                TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                    | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
            );
        };
        // Left empty because in Details view every cell is painted by DrawSubItem, and DrawDefault
        // stays false, so the row itself draws nothing.
        events.DrawItem += delegate(object? _, DrawListViewItemEventArgs e)
        {
        };
        events.DrawSubItem += delegate(object? _, DrawListViewSubItemEventArgs e)
        {
            using SolidBrush background = new(e.Item!.Selected ? Theme.Selected : Theme.Surface);
            e.Graphics.FillRectangle(background, e.Bounds);
            TextRenderer.DrawText(
                e.Graphics,
                e.SubItem!.Text,
                Theme.Small,
                new Rectangle(e.Bounds.X + 10, e.Bounds.Y, Math.Max(1, e.Bounds.Width - 12), e.Bounds.Height),
                Theme.Ink,
                TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                    | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
            );
        };
        events.Columns.Add("From", 90);
        events.Columns.Add("To", 90);
        events.Columns.Add("Application", 145);
        events.Columns.Add("State", 85);
        events.Columns.Add("Document", 200);
        events.Columns.Add("What happened", 350);
        events.ClientSizeChanged += delegate
        {
            // The last column takes the width the five fixed columns (610 px) and 2 px leave: a
            // client width of 1000 gives 1000 - 612 = 388. Below 120 px it keeps its current
            // width, and an unchanged width is not set again.
            int width = events.ClientSize.Width - (2 + 90 + 90 + 145 + 85 + 200);
            if (width >= 120 && events.Columns[5].Width != width)
            {
                events.Columns[5].Width = width;
            }
        };
        Row(events, -100);
        Row(DarkDialog.Buttons(Theme.Button("Close", Close)), 48);
        refresh.Tick += delegate { Reload(); };
        Shown += delegate { refresh.Start(); };
        FormClosed += delegate { refresh.Stop(); };
        // The first load fills the window before the timer starts on Shown.
        Reload();
    }

    void Reload()
    {
        // Hours use two decimals, so 3.5 becomes "3.50 h active today".
        hours.Text = activity.TodayHours().ToString("0.00") + " h active today";
        // An error takes priority; otherwise State is shown, followed by ". " and Detail only when
        // Detail has text, for example "Recording. Revit".
        state.Text = activity.Error ?? (activity.State + (string.IsNullOrWhiteSpace(activity.Detail) ? "" : ". " + activity.Detail));
        // With the PDF-only box checked, only PdfReviewStarted and PdfReviewEnded rows remain; the
        // newest end comes first and at most 1000 rows are shown.
        var rows = activity.Today()
            .Where(r => !pdfOnly.Checked || r.EventKind == "PdfReviewStarted" || r.EventKind == "PdfReviewEnded")
            .OrderByDescending(r => r.EndedUtc)
            .Take(1000)
            .ToList();
        // Clearing and refilling inside BeginUpdate and EndUpdate makes the list repaint once
        // instead of once per row.
        events.BeginUpdate();
        events.Items.Clear();
        foreach (ActivitySegment row in rows)
        {
            // Start and end times are parsed, converted to this computer's time and shown as
            // 12-hour times with seconds; rows whose State is "Event" leave the To cell blank, and
            // a missing document shows as empty.
            events.Items.Add(new ListViewItem(
                    new string[]
                    {
                        DateTime.Parse(row.StartedUtc).ToLocalTime().ToString("h:mm:ss tt"),
                        row.State == "Event"
                            ? ""
                            : DateTime.Parse(row.EndedUtc).ToLocalTime().ToString("h:mm:ss tt"),
                        row.Application,
                        row.State,
                        row.Document ?? "",
                        row.Reason
                    }
                )
                {
                    // The tooltip shows the document, or the application when there is no
                    // document, above the reason.
                    ToolTipText = (row.Document ?? row.Application) + Environment.NewLine + row.Reason
                }
            );
        }
        events.EndUpdate();
    }

    /// <summary>
    /// The timer is not a child control, so it is disposed here along with the form.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            refresh.Dispose();
        }
        base.Dispose(disposing);
    }
}
