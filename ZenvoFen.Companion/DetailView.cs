using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ZenvoFen.Companion
{
    // The selected clash's details: a scrollable, read-only column of text blocks,
    // one of which may be a link.
    public sealed class DetailView : ScrollableControl
    {
        public sealed class Block
        {
            public string Text;
            public Font Font;           // null: the body font
            public Color Color;         // Color.Empty: ink
            public int Gap;             // space above
            public int Indent;
            public bool Link;
        }

        private List<Block> blocks = new List<Block>();
        private readonly List<Rectangle> links = new List<Rectangle>();
        private string shownId;
        private const TextFormatFlags Flags = TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;

        public event Action LinkClicked;

        public DetailView()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            Dock = DockStyle.Fill;
            BackColor = Theme.Surface;
            AutoScroll = true;
            TabStop = false;
        }

        // Another clash starts at the top; the same clash shown again keeps its place.
        public void Show(string issueId, IEnumerable<Block> value)
        {
            blocks = (value ?? Enumerable.Empty<Block>()).ToList();
            if (issueId != shownId) AutoScrollPosition = Point.Empty;
            shownId = issueId;
            Arrange();
            Invalidate();
        }

        public void StartAtTop()
        {
            AutoScrollPosition = Point.Empty;
            Invalidate();
        }

        // Measures and, given a Graphics, draws: the height and the link places
        // are decided in one place.
        private int Walk(Graphics g, int offset)
        {
            int y = 12;
            int width = Math.Max(80, ClientSize.Width - 32);
            if (g == null) links.Clear();
            foreach (var block in blocks)
            {
                y += block.Gap;
                var font = block.Font ?? Theme.Body;
                var text = string.IsNullOrEmpty(block.Text) ? " " : block.Text;
                var size = TextRenderer.MeasureText(text, font, new Size(width - block.Indent, int.MaxValue), Flags);
                var place = new Rectangle(16 + block.Indent, y, width - block.Indent, size.Height);
                if (g != null)
                {
                    place.Offset(0, offset);
                    using (var underline = block.Link ? new Font(font, FontStyle.Underline) : null)
                        TextRenderer.DrawText(g, text, underline ?? font, place, block.Color.IsEmpty ? Theme.Ink : block.Color, Flags);
                }
                else if (block.Link) links.Add(new Rectangle(place.X, place.Y, Math.Min(place.Width, size.Width), place.Height));
                y += size.Height;
            }
            return y + 12;
        }

        private void Arrange()
        {
            int height = Walk(null, 0);
            var document = new Size(0, height > ClientSize.Height ? height : 0);
            if (AutoScrollMinSize != document) AutoScrollMinSize = document;
        }

        private bool OnLink(Point at)
        {
            at.Offset(0, -AutoScrollPosition.Y);
            return links.Any(r => r.Contains(at));
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Arrange();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var cursor = OnLink(e.Location) ? Cursors.Hand : Cursors.Default;
            if (Cursor != cursor) Cursor = cursor;
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button == MouseButtons.Left && OnLink(e.Location)) LinkClicked?.Invoke();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            Walk(e.Graphics, AutoScrollPosition.Y);
        }
    }
}
