using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZenvoFen.Companion
{
    // The one dark look of the Companion: its fonts, its colours, and the few
    // controls every window builds the same way.
    public static class Theme
    {
        public static readonly Font Headline = new Font("Segoe UI", 15f);
        public static readonly Font Body = new Font("Segoe UI", 10f);
        public static readonly Font Small = new Font("Segoe UI", 9f);
        public static readonly Font SmallStrong = new Font("Segoe UI", 9f, FontStyle.Bold);
        public static readonly Font Title = new Font("Segoe UI", 12f, FontStyle.Bold);
        public static readonly Font Large = new Font("Segoe UI", 16f);
        public static readonly Font Brand = new Font("Segoe UI", 12f, FontStyle.Bold);

        public static readonly Color Background = Color.FromArgb(24, 26, 30);
        public static readonly Color Surface = Color.FromArgb(32, 35, 40);
        public static readonly Color Raised = Color.FromArgb(46, 50, 57);
        public static readonly Color Selected = Color.FromArgb(36, 64, 88);
        public static readonly Color Ink = Color.FromArgb(236, 238, 241);
        public static readonly Color Muted = Color.FromArgb(150, 158, 168);
        public static readonly Color Warn = Color.FromArgb(255, 176, 72);
        public static readonly Color Good = Color.FromArgb(96, 198, 132);
        public static readonly Color Cyan = Color.FromArgb(88, 204, 240);

        public static Label Label(string text, bool caption = false, Font font = null) => new Label
        {
            Text = text,
            Dock = DockStyle.Fill,
            Font = font ?? Body,
            ForeColor = caption ? Muted : Ink,
            TextAlign = caption ? ContentAlignment.BottomLeft : ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
            Margin = Padding.Empty,
            UseMnemonic = false
        };

        // The one main action of a window.
        public static Button Primary(string text, Action click)
        {
            var button = Button(text, click);
            button.BackColor = Cyan;
            button.ForeColor = Background;
            button.Font = SmallStrong;
            button.FlatAppearance.BorderColor = Cyan;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(128, 220, 248);
            return button;
        }

        public static Button Button(string text, Action click)
        {
            var button = new Button
            {
                Text = text,
                FlatStyle = FlatStyle.Flat,
                BackColor = Raised,
                ForeColor = Ink,
                Font = Small,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(88, 32),
                Padding = new Padding(10, 0, 10, 0),
                Margin = new Padding(0, 3, 8, 3),
                UseMnemonic = false,
                Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderColor = Color.FromArgb(70, 76, 86);
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(58, 63, 72);
            if (click != null) button.Click += (_, __) => click();
            return button;
        }

        public static void Dark(ContextMenuStrip menu)
        {
            menu.Renderer = new ToolStripProfessionalRenderer(new MenuColours());
            menu.BackColor = Raised;
            menu.ForeColor = Ink;
            menu.Font = Body;
            menu.ShowImageMargin = false;
        }

        // The list keeps its own colours; its scroll bars follow the dark Windows
        // theme where there is one.
        public static void DarkBars(ListView list)
        {
            list.HandleCreated += (_, __) =>
            {
                try { SetWindowTheme(list.Handle, "DarkMode_Explorer", null); }
                catch (DllNotFoundException) { }
                catch (EntryPointNotFoundException) { }
            };
        }

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr window, string application, string list);

        internal static GraphicsPath Rounded(Rectangle bounds, int radius)
        {
            var path = new GraphicsPath();
            int d = Math.Max(1, Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height)));
            path.AddArc(bounds.X, bounds.Y, d, d, 180, 90);
            path.AddArc(bounds.Right - d, bounds.Y, d, d, 270, 90);
            path.AddArc(bounds.Right - d, bounds.Bottom - d, d, d, 0, 90);
            path.AddArc(bounds.X, bounds.Bottom - d, d, d, 90, 90);
            path.CloseFigure();
            return path;
        }

        internal static Color ToneColour(Tone tone)
            => tone == Tone.Good ? Good : tone == Tone.Warn ? Warn : tone == Tone.Reading ? Cyan : Muted;

        private sealed class MenuColours : ProfessionalColorTable
        {
            public override Color ToolStripDropDownBackground => Raised;
            public override Color MenuBorder => Color.FromArgb(70, 76, 86);
            public override Color MenuItemBorder => Selected;
            public override Color MenuItemSelected => Selected;
            public override Color ImageMarginGradientBegin => Raised;
            public override Color ImageMarginGradientMiddle => Raised;
            public override Color ImageMarginGradientEnd => Raised;
            public override Color SeparatorDark => Color.FromArgb(70, 76, 86);
            public override Color SeparatorLight => Raised;
        }
    }
}
