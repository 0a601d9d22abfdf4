using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZenvoFen.Companion.Navisworks
{
    // The look of the pane and the chooser: light and flat, one accent colour. Sizes are in DIP and
    // scaled once to the screen, because a dock pane is not a form and nothing scales it.
    internal static class BoardTheme
    {
        private static readonly float Scale = ScreenScale();

        public static readonly Color Back = Color.White;
        public static readonly Color Ink = Color.FromArgb(32, 33, 36);
        public static readonly Color Muted = Color.FromArgb(105, 110, 118);
        public static readonly Color Line = Color.FromArgb(218, 221, 226);
        public static readonly Color Soft = Color.FromArgb(244, 245, 247);
        public static readonly Color Selected = Color.FromArgb(232, 240, 254);
        public static readonly Color Accent = Color.FromArgb(26, 115, 232);
        public static readonly Color AccentDim = Color.FromArgb(160, 194, 240);
        public static readonly Color Success = Color.FromArgb(30, 142, 62);
        public static readonly Color Warn = Color.FromArgb(197, 34, 31);

        public static readonly Font Text = new Font("Segoe UI", 9f, FontStyle.Regular);
        public static readonly Font Strong = new Font("Segoe UI", 9f, FontStyle.Bold);
        public static readonly Font File = new Font("Segoe UI", 10.5f, FontStyle.Bold);
        public static readonly Font DetailTitle = new Font("Segoe UI", 10.5f, FontStyle.Bold);
        public static readonly Font Brand = new Font("Segoe UI", 13f, FontStyle.Bold);

        private static float ScreenScale()
        {
            try
            {
                using (Graphics screen = Graphics.FromHwnd(IntPtr.Zero))
                    return screen.DpiX > 0 ? screen.DpiX / 96f : 1f;
            }
            catch { return 1f; }
        }

        public static int S(int pixels)
        {
            return (int)Math.Round(pixels * Scale);
        }

        // A flat button as wide as its words; the primary one is filled with the accent.
        public static Button MakeButton(string text, bool primary)
        {
            var button = new Button
            {
                Text = text, FlatStyle = FlatStyle.Flat, Font = primary ? Strong : Text, UseMnemonic = false,
                BackColor = primary ? Accent : Back, ForeColor = primary ? Color.White : Ink,
                Cursor = Cursors.Hand, UseVisualStyleBackColor = false
            };
            button.FlatAppearance.BorderColor = primary ? Accent : Line;
            button.FlatAppearance.BorderSize = 1;
            SizeButton(button);
            return button;
        }

        public static void SizeButton(Button button)
        {
            Size words = TextRenderer.MeasureText(button.Text ?? "", button.Font, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            button.Size = new Size(words.Width + S(24), S(30));
        }

        // A thin line around the control. The control sits in a host panel inside the box, so the box
        // can carry other children (an empty hint) beside the host.
        public static Panel Boxed(Control inner, int padX, int padY)
        {
            var box = new Panel { BackColor = Line, Padding = new Padding(1) };
            var host = new Panel { BackColor = inner.BackColor == Color.Empty ? Back : inner.BackColor, Dock = DockStyle.Fill, Padding = new Padding(padX, padY, padX, padY) };
            inner.Dock = DockStyle.Fill;
            host.Controls.Add(inner);
            box.Controls.Add(host);
            return box;
        }

        public static GraphicsPath Rounded(Rectangle bounds, int radius)
        {
            var path = new GraphicsPath();
            int diameter = Math.Max(1, Math.Min(2 * radius, Math.Min(bounds.Width, bounds.Height)));
            if (bounds.Width <= 0 || bounds.Height <= 0) { path.AddRectangle(bounds); return path; }
            path.AddArc(bounds.X, bounds.Y, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Y, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.X, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }

        // The badge of a review status (ClashOrder.Statuses) and the colour of its words.
        public static void StatusColors(string status, out Color badge, out Color text)
        {
            switch (status)
            {
                case "In progress": badge = Color.FromArgb(254, 247, 224); text = Color.FromArgb(176, 96, 0); break;
                case "Ready for review": badge = Color.FromArgb(230, 244, 234); text = Success; break;
                case "Reopened": badge = Color.FromArgb(252, 232, 230); text = Warn; break;
                default: badge = Selected; text = Accent; break;
            }
        }

        // The colour of the dot beside the status line.
        public static Color Tone(BoardTone tone)
        {
            switch (tone)
            {
                case BoardTone.Accent: return Accent;
                case BoardTone.Success: return Success;
                case BoardTone.Warn: return Warn;
                default: return Muted;
            }
        }
    }
}
