/*
 * Shows a summary of the current tracking session, built from the application's activity log. The
 * summary covers the session start, the user and machine, the current idle state, active and idle
 * totals, edit and view counts, and a newest-first event list. Refresh rebuilds everything from a
 * fresh log snapshot, both when the window is constructed and when the refresh button is clicked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Momentum.Core;

namespace Momentum.UI;

public partial class ActivityWindow : Window
{
    private readonly TrackerApplication _app;

    public ActivityWindow(TrackerApplication app)
    {
        _app = app;
        InitializeComponent();
        Refresh();
    }

    private void Refresh()
    {
        // Without a log there is nothing to show, so the window's text and list stay as they were.
        if (_app?.Log == null) return;

        IReadOnlyList<ActivityEvent> events = _app.Log.Snapshot();
        DateTime sessionStart = _app.Log.SessionStartUtc;
        TimeSpan totalSession = DateTime.UtcNow - sessionStart;

        // Idle time is the sum of closed idle spans. If the latest IdleSpanStart is newer than the
        // latest IdleSpanEnd, that span is still open and counts up to now. For example, closed
        // spans of 2 and 3 minutes plus a start 4 minutes ago give 9 minutes idle.
        List<TimeSpan> idleClosed = events.Where(e => e.Kind == ActivityKind.IdleSpanEnd).Select(e => e.Duration).ToList();
        ActivityEvent? open = events.LastOrDefault(e => e.Kind == ActivityKind.IdleSpanStart);
        ActivityEvent? lastEnd = events.LastOrDefault(e => e.Kind == ActivityKind.IdleSpanEnd);
        if (open != null && (lastEnd == null || lastEnd.TimestampUtc < open.TimestampUtc))
            idleClosed.Add(DateTime.UtcNow - open.TimestampUtc);

        TimeSpan idleTotal   = TimeSpan.FromTicks(idleClosed.Sum(t => t.Ticks));
        TimeSpan activeTotal = totalSession - idleTotal;
        // Idle time can exceed the time elapsed since session start, so active time is clamped so
        // it never goes negative.
        if (activeTotal < TimeSpan.Zero) activeTotal = TimeSpan.Zero;

        Header.Text    = $"Session started {sessionStart.ToLocalTime():HH:mm:ss}  - {_app.Log.UserName}@{_app.Log.MachineName}";
        SubHeader.Text = _app.Idle.IsCurrentlyIdle
            ? $"Currently idle since {_app.Idle.LastActivityUtc.ToLocalTime():HH:mm:ss}"
            : $"Last activity {_app.Idle.LastActivityUtc.ToLocalTime():HH:mm:ss}";

        ActiveLbl.Text = ReportBuilder.Fmt(activeTotal);
        IdleLbl.Text   = ReportBuilder.Fmt(idleTotal);

        EditsLbl.Text = events.Count(e => e.Kind == ActivityKind.DocumentChanged).ToString();
        ViewsLbl.Text = events.Count(e => e.Kind == ActivityKind.ViewActivated).ToString();

        var items = new List<object>(events.Count);
        // Reversing puts the newest events first, and Take caps the list at 500 rows however long
        // the log grows.
        foreach (var e in events.AsEnumerable().Reverse().Take(500))
        {
            items.Add(new
            {
                Time     = e.TimestampLocal.ToString("HH:mm:ss"),
                Kind     = e.Kind.ToString(),
                Document = e.Document ?? "",
                Detail   = Combine(e.Detail, e.Duration),
            });
        }
        EventList.ItemsSource = items;
    }

    /// <summary>
    /// A zero or negative duration adds nothing. Otherwise the formatted duration is shown alone,
    /// or appended in parentheses after a non-empty detail, as in "saved  (1:30)" if Fmt renders 90
    /// seconds that way.
    /// </summary>
    private static string Combine(string detail, TimeSpan dur)
    {
        if (dur <= TimeSpan.Zero) return detail ?? "";
        string durStr = ReportBuilder.Fmt(dur);
        return string.IsNullOrEmpty(detail) ? durStr : detail + "  (" + durStr + ")";
    }

    private void OnRefresh(object sender, RoutedEventArgs e) => Refresh();
    private void OnClose(object sender, RoutedEventArgs e)   { DialogResult = false; Close(); }
}
