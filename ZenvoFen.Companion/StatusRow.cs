using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZenvoFen.Companion
{
    // One host's line on the home view: a dot in its tone, what it is doing, and
    // the one action it offers, if any.
    public sealed class StatusRow : Control
    {
        private readonly ToolTip tips;
        private readonly Button action;
        private StatusLine line;

        public event Action<StatusLine> ActionClicked;

        public StatusRow(ToolTip tips)
        {
            this.tips = tips;
            action = Theme.Button("", () => { if (line != null) ActionClicked?.Invoke(line); });
            action.Visible = false;
            action.Margin = Padding.Empty;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.ResizeRedraw, true);
            Dock = DockStyle.Fill;
            Margin = Padding.Empty;
            BackColor = Theme.Background;
            Font = Theme.Body;
            Controls.Add(action);
        }

        // Set on every refresh; it repaints only when something in it changed.
        public StatusLine Line
        {
            get { return line; }
            set
            {
                if (Same(line, value)) { line = value; return; }
                line = value;
                action.Visible = line?.Action != null;
                action.Text = line?.ActionText ?? "";
                tips.SetToolTip(this, line?.Tip ?? "");
                tips.SetToolTip(action, line?.Tip ?? "");
                PerformLayout();
                Invalidate();
            }
        }

        private static bool Same(StatusLine a, StatusLine b)
        {
            if (a == null || b == null) return a == b;
            return a.Tone == b.Tone && a.Text == b.Text && a.Tip == b.Tip && a.Action == b.Action
                && a.ActionText == b.ActionText && a.ClientId == b.ClientId;
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            var size = action.PreferredSize;
            var width = Math.Max(action.MinimumSize.Width, size.Width);
            action.SetBounds(Width - width, Math.Max(0, (Height - 32) / 2), width, 32);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            if (line == null) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var dot = new SolidBrush(Theme.ToneColour(line.Tone))) g.FillEllipse(dot, 2, Height / 2 - 5, 10, 10);
            g.SmoothingMode = SmoothingMode.Default;
            var right = action.Visible ? action.Left - 12 : Width;
            TextRenderer.DrawText(g, line.Text ?? "", Font, new Rectangle(22, 0, Math.Max(1, right - 22), Height), Theme.Ink,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }

    // The framed surface the clash details sit on.
    public sealed class SurfacePanel : Panel
    {
        public SurfacePanel()
        {
            BackColor = Theme.Surface;
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var pen = new Pen(Theme.Raised)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }
}
