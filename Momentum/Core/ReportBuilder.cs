/*
 * Turns one snapshot of an activity log into a session report with a subject line, a plain-text
 * body and an HTML body. Build reads the events once and works out elapsed, idle and active time,
 * event counts, a per-document rollup, the most-visited views and the longest idle spans. It then
 * writes the same sections twice, once into each body, and returns both with the subject in a
 * Report. Row, Enc and Fmt are the shared helpers: Row builds a table row, Enc escapes HTML and
 * Fmt formats durations.
 */
using System;


using System.Linq;

using System.Text;



namespace Momentum.Core

{
    /// <summary>

    /// Pulls a ActivityLog snapshot and makes it humans-readable, summary sections

    /// up top, the raw timeline appended for detail. Same output flows to file

    /// (disk) and to mail.

    /// </summary>

    public static class ReportBuilder
    {
        /// <summary>
        /// includeTimeline adds or drops the timeline section in both bodies at once. A non-empty
        /// reason prefixes the subject and adds a Reason line to both bodies.
        /// </summary>
        public static Report Build(ActivityLog log, bool includeTimeline = true, string reason = null)

        {

            // Every count, rollup and rendered line below reads this one events value and never
            // asks the log again, so the sections are all built from the same list.
            var events = log.Snapshot();

            // now is captured once and serves as the session end, the elapsed end point and the
            // end of any still-open idle span, so these three agree.
            var now = DateTime.UtcNow;

            var sessionStart = log.SessionStartUtc;

            var elapsed = now - sessionStart;



            // Idle time is derived: wall time minus the sum of logged idle spans.
            // IdleSpanEnd.Duration is already the full span, so no start/end matching
            // is needed; an open span (IdleSpanStart with no end) gets credited
            // through "now".

            var idleSpans = events.Where(e => e.Kind == ActivityKind.IdleSpanEnd)
                                  .Select(e => e.Duration)
                                  .ToList();

            // The last start and last end decide whether an idle span is still open. Closed spans
            // are already in idleSpans through their IdleSpanEnd durations.
            var lastStart = events.LastOrDefault(e => e.Kind == ActivityKind.IdleSpanStart);

            var lastEnd = events.LastOrDefault(e => e.Kind == ActivityKind.IdleSpanEnd);

            // A span is open when no end exists or the last end is older than the last start.
            // Example: last start at 10:00, last end at 09:40, now 10:20; the code adds 20 minutes
            // for the open span.
            if (lastStart != null && (lastEnd == null || lastEnd.TimestampUtc < lastStart.TimestampUtc))
                idleSpans.Add(now - lastStart.TimestampUtc);

            // The ticks are summed as long values and turned back into a TimeSpan.
            var idleTotal = TimeSpan.FromTicks(idleSpans.Sum(t => t.Ticks));

            var activeTime = elapsed - idleTotal;

            // If the idle total is larger than elapsed, active time is reported as zero instead of
            // a negative value.
            if (activeTime < TimeSpan.Zero) activeTime = TimeSpan.Zero;
            // Counts / aggregations

            int docsOpened = events.Count(e => e.Kind == ActivityKind.DocumentOpened);

            // Save and SaveAs events both count as saves. The same pair is used in the
            // per-document rollup.
            int saves = events.Count(e => e.Kind == ActivityKind.DocumentSaved || e.Kind == ActivityKind.DocumentSavedAs);

            int syncs = events.Count(e => e.Kind == ActivityKind.DocumentSynced);

            int views = events.Count(e => e.Kind == ActivityKind.ViewActivated);

            int modifications = events.Count(e => e.Kind == ActivityKind.DocumentChanged);

            // The element total adds ChangedElementCount from DocumentChanged events only, so one
            // modification can add many elements.
            int changedElements = events.Where(e => e.Kind == ActivityKind.DocumentChanged)

                                        .Sum(e => e.ChangedElementCount);
            // Per-document rollup: first-seen / last-seen / event counts.

            var docs = events

                .Where(e => !string.IsNullOrEmpty(e.Document))

                .GroupBy(e => e.Document!)

                .Select(g => new
                {
                    Doc = g.Key,

                    First = g.Min(e => e.TimestampUtc),

                    Last = g.Max(e => e.TimestampUtc),

                    Edits = g.Count(e => e.Kind == ActivityKind.DocumentChanged),

                    Views = g.Count(e => e.Kind == ActivityKind.ViewActivated),

                    Saves = g.Count(e => e.Kind == ActivityKind.DocumentSaved || e.Kind == ActivityKind.DocumentSavedAs)

                })

                .OrderByDescending(d => d.Last)

                .ToList();
            //Top views: most-traversed (doc, view) pairs, the "key views" worth calling out.
            // Sorted by count desc, capped so big sessions
            // don't dump hundreds of rows into a report nobody will read.

            var topViews = events

                .Where(e => e.Kind == ActivityKind.ViewActivated && !string.IsNullOrEmpty(e.Detail))

                .GroupBy(e => new { e.Document, View = e.Detail })

                .Select(g => new
                {
                    Document = g.Key.Document,

                    View = g.Key.View!,

                    Count = g.Count(),

                    LastSeen = g.Max(e => e.TimestampUtc)
                })

                .OrderByDescending(v => v.Count)

                .Take(25)

                .ToList();

            // Longest idle spans

            var longestIdle = events

                .Where(e => e.Kind == ActivityKind.IdleSpanEnd)

                .OrderByDescending(e => e.Duration)

                .Take(15)

                .ToList();

            // Start and end are converted to local time for display only. All the durations above
            // were computed in UTC.
            var startLocal = sessionStart.ToLocalTime();

            var endLocal = now.ToLocalTime();

            // "<user> - MON DD starttime-endtime (Xh Ym active)"
            // Prefer the Autodesk ID-provider name (matches the account people see in
            // the Revit Account Manager); fall back to the Autodesk member ID, then the
            // Windows login.

            var userLabel = !string.IsNullOrWhiteSpace(log.AutodeskUserName) ? log.AutodeskUserName

                          : !string.IsNullOrWhiteSpace(log.AutodeskUserId) ? log.AutodeskUserId

                          : log.UserName;

            // The subject uses the pattern "user - MMM d h:mm tt-h:mm tt (active)". Example: an
            // active time of 7h 12m goes through Fmt and appears as "(7h 12m active)".
            var subject = $"{userLabel} - {startLocal:MMM d h:mm tt}-{endLocal:h:mm tt} ({Fmt(activeTime)} active)";

            // Tag the subject with why the report fired (steady / idle / lock / etc.) so
            // mail filters and disk filenames are unambiguous.

            if (!string.IsNullOrEmpty(reason)) subject = "[" + reason + "] " + subject;
            // ---- Build Text -------------------------------------------------

            var sb = new StringBuilder();

            // The plain-text body starts with a header block, then Totals, Documents touched, the
            // optional idle and view sections, and the optional timeline.
            sb.AppendLine("Momentum - session report");

            if (!string.IsNullOrEmpty(reason)) sb.AppendLine("Reason: " + reason);

            sb.AppendLine();

            // The Autodesk name and account lines appear only when present. The Windows and
            // Machine lines are always written.
            if (!string.IsNullOrEmpty(log.AutodeskUserName))
                sb.AppendLine($"Autodesk: {log.AutodeskUserName}");

            if (!string.IsNullOrEmpty(log.AutodeskUserId))
                sb.AppendLine($"Account:  {log.AutodeskUserId}");

            sb.AppendLine($"Windows:  {log.UserName}");

            sb.AppendLine($"Machine:  {log.MachineName}");

            sb.AppendLine($"Started:  {startLocal:yyyy-MM-dd HH:mm:ss}");

            sb.AppendLine($"Ending:   {endLocal:yyyy-MM-dd HH:mm:ss}");
            // Active plus idle equals elapsed, unless active time was clamped to zero above.
            sb.AppendLine($"Elapsed:  {Fmt(elapsed)}  (active {Fmt(activeTime)}, idle {Fmt(idleTotal)})");

            sb.AppendLine();

            sb.AppendLine("Totals");

            sb.AppendLine($"  Documents opened : {docsOpened}");

            sb.AppendLine($"  Saves / SaveAs   : {saves}");

            sb.AppendLine($"  Sync w/ central  : {syncs}");

            sb.AppendLine($"  Views activated  : {views}");

            sb.AppendLine($"  Modifications    : {modifications} ({changedElements} elements)");

            // This count covers every closed span, plus the open span when one was added above.
            sb.AppendLine($"  Idle spans       : {idleSpans.Count}");

            sb.AppendLine();
            // In the text body this heading is written even when docs is empty. The HTML body
            // leaves its documents table out in that case.
            sb.AppendLine("Documents touched");

            // Documents appear with the one touched most recently first, because docs is ordered
            // by its latest timestamp.
            foreach (var d in docs)

                sb.AppendLine($"  [{d.Edits} edits, {d.Views} views, {d.Saves} saves] {d.Doc}");

            // The idle-span and view sections are left out entirely when they have no rows.
            if (longestIdle.Count > 0)

            {

                sb.AppendLine();

                sb.AppendLine("Longest idle spans");

                foreach (var e in longestIdle)

                    sb.AppendLine($"  {Fmt(e.Duration),-10} ended {e.TimestampLocal:HH:mm:ss}  {e.Detail}");

            }

            if (topViews.Count > 0)

            {

                sb.AppendLine();

                sb.AppendLine("Most-visited views");

                foreach (var v in topViews)

                    sb.AppendLine($"  [{v.Count,3}x]  {v.View}   ({v.Document})");

            }

            if (includeTimeline)
            {

                sb.AppendLine();

                sb.AppendLine("Timeline");

                foreach (var e in events)

                {

                    // Kind is left-aligned in a 16-character field so that the document and detail
                    // columns line up from row to row.
                    var line = $"  {e.TimestampLocal:HH:mm:ss}  {e.Kind,-16}";

                    if (!string.IsNullOrEmpty(e.Document)) line += "  " + e.Document;

                    if (!string.IsNullOrEmpty(e.Detail)) line += "  | " + e.Detail;

                    // A duration is shown only when it is positive, so events without a span add
                    // nothing here.
                    if (e.Duration > TimeSpan.Zero) line += "  (" + Fmt(e.Duration) + ")";

                    sb.AppendLine(line);

                }
            }

            // ---- Build HTML -------------------------------------------------

            var html = new StringBuilder();

            html.Append("<html><body style='font-family:Segoe UI,Arial,sans-serif;color:#222;'>");
            // The date appears only in this heading. The time line below shows clock times only.
            html.AppendFormat("<h2 style='margin:0 0 8px'>Momentum - Revit session {0:MMM d, yyyy}</h2>", startLocal);

            // Reason, names, document titles and details go through Enc before they are put into
            // markup.
            if (!string.IsNullOrEmpty(reason))
                html.AppendFormat("<div style='color:#b45309;font-weight:600;margin-bottom:8px'>Reason: {0}</div>", Enc(reason));

            if (!string.IsNullOrEmpty(log.AutodeskUserName) || !string.IsNullOrEmpty(log.AutodeskUserId))
            {
                // The bold label shows the Autodesk name, or the account ID when there is no name.
                html.AppendFormat("<div style='font-size:15px'><b>{0}</b>",
                    Enc(!string.IsNullOrEmpty(log.AutodeskUserName) ? log.AutodeskUserName : log.AutodeskUserId));

                // The account ID is added in angle brackets only when it differs from the shown
                // name, so the same text is not printed twice.
                if (!string.IsNullOrEmpty(log.AutodeskUserId) && log.AutodeskUserId != log.AutodeskUserName)
                    html.AppendFormat(" &nbsp;<span style='color:#64748B'>&lt;{0}&gt;</span>", Enc(log.AutodeskUserId));

                html.Append("</div>");
            }

            html.AppendFormat("<div style='color:#64748B;font-size:12px'>Windows {0} @ {1}</div>",
                Enc(log.UserName), Enc(log.MachineName));

            html.AppendFormat("<div>{0:HH:mm:ss} &rarr; {1:HH:mm:ss}</div>", startLocal, endLocal);

            // The summary table passes numbers and Fmt strings to Row, which inserts them as they
            // are. Active and Idle get their own colours.
            html.Append("<table style='border-collapse:collapse;margin:12px 0;font-size:14px'>")

                .Append(Row("Elapsed", Fmt(elapsed)))

                .Append(Row("Active", Fmt(activeTime), "#166534"))

                .Append(Row("Idle", Fmt(idleTotal), "#991b1b"))

                .Append(Row("Docs opened", docsOpened))

                .Append(Row("Saves/SaveAs", saves))

                .Append(Row("Syncs", syncs))

                .Append(Row("Views opened", views))

                .Append(Row("Edits (elem)", $"{modifications} ({changedElements})"))

                .Append(Row("Idle spans", idleSpans.Count))

                .Append("</table>");
            // The documents table is written only when at least one event named a document.
            if (docs.Count > 0)
            {

                html.Append("<h3>Documents</h3><table style='border-collapse:collapse;font-size:13px'>")

                    .Append("<tr style='background:#f1f5f9'><th style='text-align:left;padding:4px 10px'>Document</th>")

                    .Append("<th style='padding:4px 10px'>Edits</th><th style='padding:4px 10px'>Views</th>")

                    .Append("<th style='padding:4px 10px'>Saves</th><th style='padding:4px 10px'>Last touched</th></tr>");

                foreach (var d in docs)

                {

                    // The rollup kept UTC timestamps, so Last is converted to local time here.
                    html.AppendFormat(

                        "<tr><td style='padding:4px 10px'>{0}</td><td style='padding:4px 10px;text-align:right'>{1}</td>" +

                        "<td style='padding:4px 10px;text-align:right'>{2}</td><td style='padding:4px 10px;text-align:right'>{3}</td>" +

                        "<td style='padding:4px 10px;color:#555'>{4:HH:mm:ss}</td></tr>",

                        Enc(d.Doc), d.Edits, d.Views, d.Saves, d.Last.ToLocalTime());

                }

                html.Append("</table>");

            }

            if (longestIdle.Count > 0)
            {
                // The idle-spans table shows at most 15 rows, which longestIdle already holds in
                // descending order of duration.
                html.Append("<h3>Longest idle spans</h3><table style='border-collapse:collapse;font-size:13px'>");
                html.Append("<tr style='background:#fef2f2'><th style='text-align:left;padding:4px 10px'>Duration</th><th style='padding:4px 10px'>Ended</th><th style='text-align:left;padding:4px 10px'>Detail</th></tr>");

                foreach (var e in longestIdle)
                    html.AppendFormat("<tr><td style='padding:4px 10px'><b>{0}</b></td><td style='padding:4px 10px;color:#555'>{1:HH:mm:ss}</td><td style='padding:4px 10px;color:#555'>{2}</td></tr>",

                        Fmt(e.Duration), e.TimestampLocal, Enc(e.Detail));

                html.Append("</table>");
            }

            // At most 25 view/document pairs are listed, with the most visited first.
            if (topViews.Count > 0)

            {

                html.Append("<h3>Most-visited views</h3><table style='border-collapse:collapse;font-size:13px'>");

                html.Append("<tr style='background:#eef2ff'><th style='padding:4px 10px'>#</th><th style='text-align:left;padding:4px 10px'>View</th><th style='text-align:left;padding:4px 10px'>Document</th></tr>");

                foreach (var v in topViews)

                    html.AppendFormat("<tr><td style='padding:4px 10px;text-align:right'>{0}</td><td style='padding:4px 10px'>{1}</td><td style='padding:4px 10px;color:#555'>{2}</td></tr>",

                        v.Count, Enc(v.View), Enc(v.Document));

                html.Append("</table>");

            }

            if (includeTimeline)
            {
                html.Append("<h3>Timeline</h3>");
                // A pre block keeps the padded columns and the "\n" line breaks of the timeline.
                html.Append("<pre style='font-family:Consolas,monospace;font-size:12px;background:#f8fafc;padding:10px;border:1px solid #e2e8f0;max-height:520px;overflow:auto'>");

                foreach (var e in events)

                {
                    // This uses the same column layout as the plain-text timeline. Document and
                    // detail are escaped here but not in the text body.
                    html.AppendFormat("{0:HH:mm:ss}  {1,-16}", e.TimestampLocal, e.Kind);

                    if (!string.IsNullOrEmpty(e.Document)) html.AppendFormat("  {0}", Enc(e.Document));

                    if (!string.IsNullOrEmpty(e.Detail)) html.AppendFormat("  | {0}", Enc(e.Detail));

                    if (e.Duration > TimeSpan.Zero) html.AppendFormat("  ({0})", Fmt(e.Duration));

                    html.Append("\n");
                }

                html.Append("</pre>");
            }

            html.Append("<div style='color:#888;font-size:11px;margin-top:14px'>Generated by Momentum</div>");

            html.Append("</body></html>");

            // Subject, HTML and plain text all come from the same aggregates, so the numbers in
            // the two bodies match.
            return new Report

            {

                Subject = subject,

                Html = html.ToString(),

                PlainText = sb.ToString()

            };

        }
        /// <summary>
        /// Row inserts label and value without escaping, so callers pass only text that needs none.
        /// A colour makes the value cell bold and coloured.
        /// </summary>
        private static string Row(string label, object value, string? color = null)

        {

            // With no colour the style value is empty, and the value cell keeps only its padding.
            var styleVal = color != null ? $"color:{color};font-weight:600" : "";

            return $"<tr><td style='padding:2px 14px 2px 0;color:#555'>{label}</td>" +

                   $"<td style='padding:2px 0;{styleVal}'>{value}</td></tr>";

        }
        // Minimal HTML escaping for document titles / tooltip text.

        private static string Enc(string? s)

        {

            // Null and empty input both return an empty string, so callers can pass optional
            // fields directly.
            if (string.IsNullOrEmpty(s)) return string.Empty;

            // The ampersand is replaced first so that the ampersands in the &lt; and &gt; entities
            // added later are not escaped again. Only these three characters are replaced.
            return s!

                .Replace("&", "&amp;")

                .Replace("<", "&lt;")

                .Replace(">", "&gt;");

        }
        /// <summary>
        /// Fmt picks a unit by size. For example, 1h 30m 5s gives "1h 30m", 2m 5s gives "2m 5s" and
        /// 45.9 s gives "45s".
        /// </summary>
        public static string Fmt(TimeSpan ts)

        {

            // Hours come from TotalHours, not Hours, so 26 hours shows as "26h 0m" instead of
            // wrapping at one day.
            if (ts.TotalHours >= 1)

                return $"{(int)ts.TotalHours}h {ts.Minutes}m";

            if (ts.TotalMinutes >= 1)

                return $"{ts.Minutes}m {ts.Seconds}s";

            // The cast drops the fraction of a second, so 59.9 s is shown as "59s".
            return $"{(int)ts.TotalSeconds}s";

        }

    }

}
