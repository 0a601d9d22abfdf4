using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZenvoFen.Companion.Navisworks
{
    /// <summary>
    /// A flat progress strip drawn by hand, so no visual theme adds its
    /// own raised or shaded chrome: a rounded track in the line colour
    /// with a rounded accent bar over it.
    /// </summary>
    internal sealed class FlatProgress : Control
    {
        private double value;

        public FlatProgress()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = BoardTheme.Back;
            TabStop = false;
        }

        /// <summary>A fraction: 0 for empty, 1 for full.</summary>
        public double Value
        {
            get { return value; }
            set
            {
                // NaN is mapped to 0 first, since Min and Max would pass it through; the result
                // lies in 0..1.
                double clamped = Math.Max(0, Math.Min(1, double.IsNaN(value) ? 0 : value));
                // Changes under 0.0005 are dropped without a repaint, so 0.5 set to 0.5003 keeps
                // 0.5.
                if (Math.Abs(clamped - this.value) < 0.0005) return;
                this.value = clamped;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BoardTheme.Back);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle bounds = new Rectangle(0, 0, Width - 1, Height - 1);
            int radius = Math.Max(1, Height / 2);
            using (GraphicsPath track = BoardTheme.Rounded(bounds, radius))
            using (SolidBrush line = new SolidBrush(BoardTheme.Line)) g.FillPath(line, track);
            // The bar is never narrower than the height, so even 0 shows a round cap: Width 201,
            // Height 8 gives 50 pixels at 0.25 and 8 at 0.
            int fill = Math.Max(Height, (int)Math.Round((Width - 1) * value));
            using (GraphicsPath bar = BoardTheme.Rounded(new Rectangle(0, 0, Math.Min(Width - 1, fill), Height - 1), radius))
            using (SolidBrush accent = new SolidBrush(BoardTheme.Accent)) g.FillPath(accent, bar);
        }
    }
}
