/*
 * Keeps a bounded, merged record of idle periods and capture gaps for one session, built from
 * activity events as they leave a raw event history. It also defines a plain state bag for upload
 * and storage health. Compact folds each removed event into spans through Add, which clips each
 * span to StartUtc and merges it with its neighbours. Bound then caps each list and can move
 * StartUtc forward, and DropUnsupportedPrefix realigns both lists to that final start. The
 * snapshot methods hand out copies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Momentum.Core;

internal sealed class SessionCoverage
{
    internal sealed class Span
    {
        public DateTime StartUtc { get; set; }
        public DateTime EndUtc { get; set; }
        public string Reason { get; set; }
    }
    private readonly int _limit;
    /// <summary>
    /// Start of an idle span whose end has not arrived yet. Only an IdleSpanEnd clears it, so it
    /// carries over between Compact calls.
    /// </summary>
    private DateTime? _openIdle;
    internal DateTime StartUtc { get; private set; }
    internal bool HistoryTrimmed { get; private set; }
    private readonly List<Span> _idle = new();
    private readonly List<Span> _gaps = new();

    internal SessionCoverage(DateTime sessionStart, int limit = 256)
    {
        StartUtc = sessionStart;
        // A limit of zero or less becomes one, so Bound keeps at least the newest span.
        _limit = Math.Max(1, limit);
    }

    // Preserve an aggregate for events older than the raw ring. The state begins at
    // history[0]; detection of a new open interval starts at removeCount + 1.
    internal void Compact(IReadOnlyList<ActivityEvent> events, int removeCount)
    {
        if (removeCount <= 0 || events.Count <= 1) return;
        HistoryTrimmed = true;
        // Events 1 through removeCount are folded in, and stateUtc comes from the first event
        // after them. Example: with 10 events and removeCount 3, events 1..3 are folded and
        // stateUtc is events[4].TimestampUtc.
        int last = Math.Min(removeCount, events.Count - 1);
        DateTime stateUtc = events[Math.Min(last + 1, events.Count - 1)].TimestampUtc;
        for (int i = 1; i <= last; i++)
        {
            ActivityEvent e = events[i];
            if (e.Kind == ActivityKind.IdleSpanStart) _openIdle = e.TimestampUtc;
            if (e.Kind == ActivityKind.IdleSpanEnd)
            {
                // A positive Duration makes the end event self-contained, with start = timestamp −
                // duration. Otherwise the event pairs with the open start, and with neither it
                // adds nothing. Example: an end at 10:20 with 5 minutes gives 10:15–10:20.
                DateTime? start = e.Duration > TimeSpan.Zero ? e.TimestampUtc - e.Duration : _openIdle;
                if (start != null) Add(_idle, start.Value, e.TimestampUtc, null);
                _openIdle = null;
            }
            if (e.Kind == ActivityKind.CaptureGap)
            {
                Dictionary<string, object> d = JsonMini.Parse(e.Detail ?? "{}") as Dictionary<string, object>;
                DateTime? start = ReadDate(d, "startUtc");
                DateTime? end = ReadDate(d, "endUtc");
                string reason = d != null && d.TryGetValue("reason", out object o) ? o as string : null;
                // Explicit startUtc and endUtc win and keep their reason. Otherwise a positive
                // Duration ending at the event is recorded as "capture-gap".
                if (start != null && end != null)
                    Add(_gaps, start.Value, end.Value, reason);
                else if (e.Duration > TimeSpan.Zero)
                    Add(_gaps, e.TimestampUtc - e.Duration, e.TimestampUtc, "capture-gap");
            }
        }
        // An idle span still open at the cut is closed at stateUtc. _openIdle stays set, and Add
        // merges any overlap from a later pass.
        if (_openIdle != null) Add(_idle, _openIdle.Value, stateUtc, null);
        // Both lists are capped before either is realigned, because Bound can advance StartUtc and
        // both prefix drops must use the final value.
        Bound(_idle);
        Bound(_gaps);
        DropUnsupportedPrefix(_idle);
        DropUnsupportedPrefix(_gaps);
    }

    private static DateTime? ReadDate(Dictionary<string, object> detail, string key)
    {
        // A missing key, a non-string value or unparsable text yields null. Text without an offset
        // is taken as UTC.
        return detail != null && detail.TryGetValue(key, out object o)
            && DateTime.TryParse(o as string, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime d)
            ? d : null;
    }

    private void Add(List<Span> spans, DateTime start, DateTime end, string reason)
    {
        if (start < StartUtc) start = StartUtc;
        if (end <= start) return;
        spans.Add(new Span { StartUtc = start, EndUtc = end, Reason = reason });
        spans.Sort((a, b) => a.StartUtc.CompareTo(b.StartUtc));
        int i = 1;
        while (i < spans.Count)
        {
            Span left = spans[i - 1], right = spans[i];
            // Touching spans merge as well, since only a strictly later start keeps two spans
            // apart. Example: 10:00–10:05 "a" plus 10:05–10:08 "b" becomes 10:00–10:08 "multiple".
            if (right.StartUtc > left.EndUtc) { i++; continue; }
            if (right.EndUtc > left.EndUtc) left.EndUtc = right.EndUtc;
            if (left.Reason != right.Reason) left.Reason = "multiple";
            spans.RemoveAt(i);
        }
    }
    private void Bound(List<Span> spans)
    {
        // The oldest spans go first, and StartUtc advances to the latest end among the discarded
        // spans.
        while (spans.Count > _limit)
        {
            if (spans[0].EndUtc > StartUtc) StartUtc = spans[0].EndUtc;
            spans.RemoveAt(0);
        }
    }
    private void DropUnsupportedPrefix(List<Span> spans)
    {
        // History that ended before the surviving aggregate baseline has no comparable
        // retention assumptions; clipping it would instead double count the first gap.
        spans.RemoveAll(span => span.EndUtc <= StartUtc);
        foreach (Span span in spans)
            if (span.StartUtc < StartUtc) span.StartUtc = StartUtc;
    }
    /// <summary>
    /// Copies are returned because Span is mutable and Add edits spans in place while merging.
    /// </summary>
    internal List<Span> IdleSnapshot() { return _idle.Select(Copy).ToList(); }
    internal List<Span> GapSnapshot() { return _gaps.Select(Copy).ToList(); }
    private static Span Copy(Span span) { return new Span { StartUtc = span.StartUtc, EndUtc = span.EndUtc, Reason = span.Reason }; }
}

/// <summary>
/// Filled by SessionOutbox.State; it has no behaviour of its own.
/// </summary>
internal sealed class SessionSyncState
{
    internal int PendingSessions { get; set; }
    internal int UnsavedSessions { get; set; }
    internal bool StorageFailed { get; set; }
    internal bool RecoveryRequired { get; set; }
    internal bool UploadNeedsAttention { get; set; }
    internal bool OtherConnectionPending { get; set; }
    internal bool OtherConnectionScanFailed { get; set; }
    internal SessionAcknowledgement LastAcknowledgement { get; set; }
}
