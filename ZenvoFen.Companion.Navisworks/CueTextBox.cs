using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZenvoFen.Companion.Navisworks
{
    /// <summary>
    /// A text box that paints a hint while it is empty and unfocused.
    /// The hint is drawn after WM_PAINT and WM_PRINTCLIENT; it is never
    /// part of the text.
    /// </summary>
    internal sealed class CueTextBox : TextBox
    {
        public string Cue = "";

        protected override void WndProc(ref Message m)
        {
            // The edit paints its own content first; drawing the hint afterwards keeps it from
            // being painted over.
            base.WndProc(ref m);
            if (m.Msg != 15 && m.Msg != 792) return;   // WM_PAINT, WM_PRINTCLIENT
            if (TextLength != 0 || string.IsNullOrEmpty(Cue) || Focused) return;
            try
            {
                // WM_PRINTCLIENT can carry a device context in WParam to draw into; without one,
                // the hint goes to the window itself.
                if (m.Msg == 792 && m.WParam != IntPtr.Zero)
                {
                    using (Graphics g = Graphics.FromHdc(m.WParam)) DrawCue(g);
                    return;
                }
                using (Graphics g = Graphics.FromHwnd(Handle)) DrawCue(g);
            }
            catch { /* a failed paint may lose a hint - nothing else */ }
        }

        private void DrawCue(Graphics g)
        {
            // One pixel in from the edit's inner edge; a single-line edit
            // centres the hint vertically.
            TextRenderer.DrawText(g, Cue, Font, new Rectangle(1, 0, Math.Max(1, ClientSize.Width - 2), ClientSize.Height),
                BoardTheme.Muted, BackColor, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                | TextFormatFlags.NoPadding
                | TextFormatFlags.EndEllipsis | (Multiline ? 0 : TextFormatFlags.VerticalCenter));
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            // Focus decides whether the hint shows, so each focus change repaints.
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }
    }
}
