using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ZenvoFen.Companion.Shared;

namespace ZenvoFen.Companion
{
    // One line of the clash list: a clash test's name with its count, or one clash.
    public sealed class ClashRow
    {
        public string Group;
        public int Count;
        public CoordinationIssue Issue;

        public bool IsHeader => Issue == null;

        public override string ToString() => IsHeader ? Group : Issue.Title;
    }

    // The clashes of one page, grouped by clash test. The column headings are drawn
    // by PaintHeader on a panel above it, at the same places as the rows.
    public sealed class ClashList : ListBox
    {
        private const int StatusWidth = 128;
        private const int AssigneeWidth = 130;

        // True for a clash with unsaved changes, which gets an orange dot.
        public Func<string, bool> Unsaved;

        public ClashList()
        {
            DrawMode = DrawMode.OwnerDrawVariable;
            BorderStyle = BorderStyle.None;
            IntegralHeight = false;
            Dock = DockStyle.Fill;
            BackColor = Theme.Surface;
            ForeColor = Theme.Ink;
            Font = Theme.Body;
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        // The x of the name, assignee and status columns at a width; the assignee
        // column goes when there is no room for it.
        private static void Columns(int width, out int assignee, out int status)
        {
            status = width - StatusWidth;
            assignee = width >= 460 ? status - AssigneeWidth : -1;
        }

        public static void PaintHeader(Graphics g, Rectangle bounds)
        {
            using (var back = new SolidBrush(Theme.Raised)) g.FillRectangle(back, bounds);
            Columns(bounds.Width, out var assignee, out var status);
            const TextFormatFlags flags = TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
            var name = new Rectangle(bounds.X + 26, bounds.Y, Math.Max(1, (assignee > 0 ? assignee : status) - 32), bounds.Height);
            TextRenderer.DrawText(g, "Clash", Theme.SmallStrong, name, Theme.Muted, flags);
            if (assignee > 0)
                TextRenderer.DrawText(g, "Assigned to", Theme.SmallStrong, new Rectangle(bounds.X + assignee, bounds.Y, AssigneeWidth - 8, bounds.Height), Theme.Muted, flags);
            TextRenderer.DrawText(g, "Status", Theme.SmallStrong, new Rectangle(bounds.X + status + 8, bounds.Y, StatusWidth - 12, bounds.Height), Theme.Muted, flags);
        }

        protected override void OnMeasureItem(MeasureItemEventArgs e)
        {
            var row = e.Index >= 0 && e.Index < Items.Count ? Items[e.Index] as ClashRow : null;
            e.ItemHeight = row != null && row.IsHeader ? 30 : 36;
            e.ItemWidth = ClientSize.Width;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Invalidate();
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= Items.Count) return;
            var row = Items[e.Index] as ClashRow;
            if (row == null) return;
            var g = e.Graphics;
            var bounds = e.Bounds;
            const TextFormatFlags flags = TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
            if (row.IsHeader)
            {
                using (var band = new SolidBrush(Theme.Background)) g.FillRectangle(band, bounds);
                var count = row.Count.ToString("N0");
                var countWidth = TextRenderer.MeasureText(count, Theme.Small).Width;
                TextRenderer.DrawText(g, row.Group ?? "", Theme.SmallStrong,
                    new Rectangle(bounds.X + 10, bounds.Y, Math.Max(1, bounds.Width - countWidth - 30), bounds.Height), Theme.Cyan, flags);
                TextRenderer.DrawText(g, count, Theme.Small,
                    new Rectangle(bounds.Right - countWidth - 12, bounds.Y, countWidth + 4, bounds.Height), Theme.Muted, flags);
                return;
            }

            var selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            var back = selected ? Theme.Selected : Theme.Surface;
            using (var brush = new SolidBrush(back)) g.FillRectangle(brush, bounds);
            if (selected)
                using (var mark = new SolidBrush(Theme.Cyan)) g.FillRectangle(mark, bounds.X, bounds.Y, 3, bounds.Height);
            using (var rule = new Pen(Theme.Raised))
                g.DrawLine(rule, bounds.X + 10, bounds.Bottom - 1, bounds.Right, bounds.Bottom - 1);

            var issue = row.Issue;
            if (Unsaved != null && Unsaved(issue.Id))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var dot = new SolidBrush(Theme.Warn)) g.FillEllipse(dot, bounds.X + 10, bounds.Y + bounds.Height / 2 - 4, 8, 8);
                g.SmoothingMode = SmoothingMode.Default;
            }
            Columns(bounds.Width, out var assignee, out var status);
            var title = string.IsNullOrWhiteSpace(issue.Title) ? "Unnamed " + ClashOrder.Word(issue.Kind) : issue.Title.Trim();
            TextRenderer.DrawText(g, title, Theme.Body,
                new Rectangle(bounds.X + 26, bounds.Y, Math.Max(1, (assignee > 0 ? assignee : status) - 32), bounds.Height), Theme.Ink, flags);
            if (assignee > 0)
                TextRenderer.DrawText(g, issue.Assignee ?? "", Theme.Small,
                    new Rectangle(bounds.X + assignee, bounds.Y, AssigneeWidth - 8, bounds.Height), Theme.Muted, flags);

            var tag = issue.Status ?? "Open";
            var size = TextRenderer.MeasureText(tag, Theme.Small);
            var pill = new Rectangle(bounds.X + status, bounds.Y + (bounds.Height - 22) / 2, Math.Min(StatusWidth - 10, size.Width + 14), 22);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = Theme.Rounded(pill, pill.Height / 2))
            using (var fill = new SolidBrush(selected ? Theme.Surface : Theme.Raised)) g.FillPath(fill, path);
            g.SmoothingMode = SmoothingMode.Default;
            TextRenderer.DrawText(g, tag, Theme.Small, pill,
                tag == "Ready for review" ? Theme.Good : tag == "Reopened" ? Theme.Warn : tag == "In progress" ? Theme.Cyan : Theme.Ink,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }
}
