using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZenvoFen.Companion
{
    // A drop-down list drawn dark, which says what to choose while nothing is chosen.
    public sealed class DarkComboBox : ComboBox
    {
        public string Placeholder { get; set; }

        public DarkComboBox()
        {
            DropDownStyle = ComboBoxStyle.DropDownList;
            DrawMode = DrawMode.OwnerDrawFixed;
            FlatStyle = FlatStyle.Flat;
            BackColor = Theme.Surface;
            ForeColor = Theme.Ink;
            Font = Theme.Body;
            ItemHeight = 26;
            Dock = DockStyle.Fill;
            Margin = new Padding(0, 3, 0, 5);
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            bool chosen = (e.State & DrawItemState.Selected) == DrawItemState.Selected
                && (e.State & DrawItemState.ComboBoxEdit) == 0;
            var back = chosen ? Theme.Selected : Theme.Surface;
            using (var brush = new SolidBrush(back)) e.Graphics.FillRectangle(brush, e.Bounds);
            var text = e.Index >= 0 && e.Index < Items.Count ? Items[e.Index]?.ToString() : Placeholder;
            TextRenderer.DrawText(e.Graphics, text ?? "", Font,
                new Rectangle(e.Bounds.X + 6, e.Bounds.Y, Math.Max(1, e.Bounds.Width - 8), e.Bounds.Height),
                e.Index >= 0 && Enabled ? Theme.Ink : Theme.Muted, back,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }

    // A framed text box with a hint in it while it is empty. Its Text is the box's text.
    public sealed class InputBox : Panel
    {
        public readonly TextBox Box = new TextBox
        {
            BorderStyle = BorderStyle.None,
            BackColor = Theme.Surface,
            ForeColor = Theme.Ink,
            Font = Theme.Body,
            Dock = DockStyle.Fill
        };
        private readonly Label cue = new Label
        {
            BackColor = Theme.Surface,
            ForeColor = Theme.Muted,
            Font = Theme.Body,
            AutoSize = false,
            UseMnemonic = false,
            Cursor = Cursors.IBeam
        };

        public InputBox(string placeholder, bool multiline = false)
        {
            Dock = DockStyle.Fill;
            BackColor = Theme.Surface;
            Padding = new Padding(9, multiline ? 7 : 8, 9, 6);
            Margin = new Padding(0, 4, 0, 6);
            if (multiline)
            {
                Box.Multiline = true;
                Box.AcceptsReturn = true;
                Box.ScrollBars = ScrollBars.Vertical;
            }
            cue.Text = placeholder;
            Controls.Add(cue);
            Controls.Add(Box);
            cue.BringToFront();
            cue.Click += (_, __) => Box.Focus();
            Box.TextChanged += (_, __) => ShowCue();
            Box.GotFocus += (_, __) => { ShowCue(); Invalidate(); };
            Box.LostFocus += (_, __) => { ShowCue(); Invalidate(); };
            Layout += (_, __) => cue.SetBounds(Padding.Left, Padding.Top, Math.Max(1, ClientSize.Width - Padding.Horizontal), Box.Font.Height + 2);
            Click += (_, __) => Box.Focus();
        }

        public override string Text
        {
            get { return Box.Text; }
            set { Box.Text = value; }
        }

        private void ShowCue()
        {
            var shown = Box.TextLength == 0 && !Box.Focused;
            if (cue.Visible != shown) cue.Visible = shown;
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            Box.BackColor = cue.BackColor = BackColor = Enabled ? Theme.Surface : Theme.Background;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var pen = new Pen(Box.Focused ? Theme.Cyan : Theme.Raised))
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }

    // One status filter: its name, how many clashes have it, and whether it is the one in use.
    public sealed class Chip : Control
    {
        private int count;
        private bool active;
        private readonly string name;

        public Chip(string text, string value)
        {
            name = text;
            Value = value;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            Font = Theme.Small;
            Cursor = Cursors.Hand;
            Margin = new Padding(0, 4, 8, 4);
            Height = 28;
            Measure();
        }

        // The status this chip filters on; null for All.
        public string Value { get; private set; }

        public int Count
        {
            get { return count; }
            set { if (count == value) return; count = value; Measure(); Invalidate(); }
        }

        public bool Active
        {
            get { return active; }
            set { if (active == value) return; active = value; Invalidate(); }
        }

        private void Measure()
        {
            Text = name + " (" + count.ToString("N0") + ")";
            Width = TextRenderer.MeasureText(Text, Theme.SmallStrong).Width + 24;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var box = new Rectangle(0, 0, Width - 1, Height - 1);
            using (var path = Theme.Rounded(box, box.Height / 2))
            {
                using (var fill = new SolidBrush(active ? Theme.Cyan : Theme.Raised)) g.FillPath(fill, path);
            }
            g.SmoothingMode = SmoothingMode.Default;
            TextRenderer.DrawText(g, Text, active ? Theme.SmallStrong : Theme.Small, box, active ? Theme.Background : Theme.Ink,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        }
    }
}
