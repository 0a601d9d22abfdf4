using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZenvoFen.Companion;

// A dark modal window with one column of rows, added top to bottom.
public class DarkDialog : Form
{
    readonly bool renderFixture;
    readonly TableLayoutPanel rows = new()
    {
        Dock = DockStyle.Fill,
        ColumnCount = 1,
        RowCount = 0,
        Margin = Padding.Empty,
        Padding = new Padding(24, 16, 24, 12)
    };

    public DarkDialog(string title, Size clientSize, bool renderFixture)
    {
        this.renderFixture = renderFixture;
        Text = title;
        ClientSize = clientSize;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        KeyPreview = true;
        Font = Theme.Body;
        BackColor = Theme.Background;
        ForeColor = Theme.Ink;
        rows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Controls.Add(rows);
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
    }

    // A row of a fixed height, or with a negative height that percent of what is left.
    protected void Row(Control control, int height)
    {
        rows.RowStyles.Add(new RowStyle(height < 0 ? SizeType.Percent : SizeType.Absolute, Math.Abs(height)));
        rows.RowCount = rows.RowStyles.Count;
        control.Dock = DockStyle.Fill;
        rows.Controls.Add(control, 0, rows.RowCount - 1);
    }

    protected Label Copy(string text, Font font, Color colour) => new()
    {
        Text = text,
        Font = font,
        ForeColor = colour,
        Dock = DockStyle.Fill,
        AutoSize = false,
        AutoEllipsis = true,
        Margin = new Padding(0, 2, 0, 2),
        UseMnemonic = false,
        UseCompatibleTextRendering = false
    };

    public static Control Buttons(params Button[] buttons)
    {
        var line = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = Padding.Empty,
            Padding = new Padding(0, 6, 0, 0)
        };
        line.Controls.AddRange(buttons);
        return line;
    }

    protected override bool ShowWithoutActivation => renderFixture;

    protected override CreateParams CreateParams
    {
        get
        {
            var p = base.CreateParams;
            if (renderFixture) p.ExStyle |= 0x08000000;
            return p;
        }
    }
}
