using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZenvoFen.Companion;

// Turns work context on or off and pauses it, and shows what it last saw.
public sealed class WorkContextDialog : DarkDialog
{
    readonly WorkContextController workContext;
    readonly Label seen;
    readonly Button pause;
    readonly Timer refresh = new() { Interval = 2000 };
    readonly CheckBox enabled = new()
    {
        Text = "Share the work application and document for timekeeping",
        Dock = DockStyle.Fill,
        ForeColor = Theme.Ink,
        Font = Theme.Body,
        UseMnemonic = false,
        UseCompatibleTextRendering = false
    };

    public WorkContextDialog(WorkContextController workContext, bool renderFixture = false)
        : base("Work context", new Size(600, 380), renderFixture)
    {
        this.workContext = workContext;
        Row(Copy("Work context", Theme.Large, Theme.Ink), 42);
        Row(Copy(
            "Momentum notes which work application is in front, and the name of its document when a connected Navisworks model confirms it. It stays on this computer. Timekeeping continues either way.",
            Theme.Body,
            Theme.Muted
        ), 70);
        enabled.Checked = workContext.Enabled;
        enabled.CheckedChanged += delegate { Try(() => workContext.SetEnabled(enabled.Checked)); };
        Row(enabled, 38);
        seen = Copy("", Theme.Body, Theme.Ink);
        Row(seen, -100);
        pause = Theme.Button("Pause", () => Try(() => workContext.SetPaused(!workContext.Paused)));
        Row(Buttons(pause, Theme.Button("Close", Close)), 48);
        refresh.Tick += delegate { Reload(); };
        Shown += delegate { refresh.Start(); };
        FormClosed += delegate { refresh.Stop(); };
        Reload();
    }

    void Try(Action action)
    {
        try
        {
            action();
        }
        catch (Exception error)
        {
            seen.Text = error.Message;
            return;
        }
        Reload();
    }

    void Reload()
    {
        var work = workContext.Snapshot();
        pause.Enabled = workContext.Enabled;
        pause.Text = workContext.Paused ? "Resume" : "Pause";
        seen.ForeColor = work.Confirmed ? Theme.Ink : Theme.Muted;
        seen.Text = !workContext.Enabled ? "Work context is off."
            : workContext.Paused ? "Work context is paused."
            : work.Confirmed ? "Last observed: " + work.Application
                + (work.DocumentBasename == null ? "" : " | " + work.DocumentBasename) + " at "
                + work.ObservedUtc.ToLocalTime().ToString("h:mm:ss tt")
            : work.Message;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            refresh.Dispose();
        }
        base.Dispose(disposing);
    }
}
