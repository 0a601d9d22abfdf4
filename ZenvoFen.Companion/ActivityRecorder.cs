using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using ZenvoFen.Companion.Shared;

namespace ZenvoFen.Companion;

// One stretch of time in one work application, or one point event.
public sealed class ActivitySegment
{
    public string StartedUtc { get; set; }
    public string EndedUtc { get; set; }
    public string Application { get; set; }
    public string State { get; set; }
    public string Document { get; set; }
    public string Reason { get; set; }
    public string EventKind { get; set; }
}

// The local activity test: while it is on, it looks at the foreground work
// application once a second and keeps today's stretches of it. Nothing leaves
// this computer; only the two switches are saved.
public sealed class ActivityRecorder : IDisposable
{
    sealed class Settings
    {
        public bool Enabled { get; set; }
        public bool PdfEnabled { get; set; }
    }

    // Two readings further apart than this are not one stretch.
    static readonly TimeSpan Continuity = TimeSpan.FromSeconds(3);
    // The usual desktop PDF reviewers, by process name.
    static readonly string[] PdfReviewers = { "Acrobat", "AcroRd32", "Revu", "FoxitPDFReader", "PDFXEdit" };
    readonly object gate = new();
    readonly string settingsFile;
    readonly Func<ForegroundWorkEvidence> evidence;
    readonly Func<int, string> documentOf;
    readonly List<ActivitySegment> segments = new();
    Settings settings = new();
    Timer timer;
    string pdfInFront;

    internal ActivityRecorder(string folder, Func<ForegroundWorkEvidence> evidence, Func<int, string> documentOf = null)
    {
        settingsFile = Path.Combine(folder, "activity.json");
        this.evidence = evidence;
        this.documentOf = documentOf;
        try
        {
            if (File.Exists(settingsFile)) settings = JsonCodec.Read<Settings>(File.ReadAllText(settingsFile)) ?? new Settings();
        }
        catch (Exception error)
        {
            Error = "The activity settings could not be read. " + error.Message;
        }
        State = settings.Enabled ? "Recording" : "Off";
        if (settings.Enabled) Run(true);
    }

    public bool Enabled => settings.Enabled;
    public bool PdfEnabled => settings.PdfEnabled;
    public string Error { get; private set; }
    public string State { get; private set; }
    public string Detail { get; private set; }

    public void SetEnabled(bool value)
    {
        Save(new Settings { Enabled = value, PdfEnabled = settings.PdfEnabled });
        State = value ? "Recording" : "Off";
        Detail = null;
        Run(value);
    }

    public void SetPdfEnabled(bool value) => Save(new Settings { Enabled = settings.Enabled, PdfEnabled = value });

    void Save(Settings next)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(settingsFile));
        LocalStore.AtomicWrite(settingsFile, JsonCodec.Write(next));
        settings = next;
        Error = null;
    }

    void Run(bool on)
    {
        lock (gate)
        {
            timer?.Dispose();
            timer = on ? new Timer(_ => Observe(), null, 0, 1000) : null;
        }
    }

    void Observe()
    {
        try
        {
            Record(evidence());
        }
        catch (Exception error)
        {
            Detail = error.Message;
        }
    }

    // Adds one reading of the foreground: the same application in the same state
    // within a few seconds lengthens the last stretch, anything else starts one.
    internal void Record(ForegroundWorkEvidence seen)
    {
        Detail = seen?.Reason;
        var application = ApplicationOf(seen);
        if (string.IsNullOrEmpty(application)) return;
        var state = seen.Eligible ? "Active" : "Not confirmed";
        var document = seen.Eligible ? documentOf?.Invoke(seen.Foreground.ProcessId) : null;
        var at = seen.ObservedUtc.ToUniversalTime();
        lock (gate)
        {
            // With the PDF switch on, a PDF reviewer coming to or leaving the foreground is a point event;
            // the foreground confirms no document, so none is named.
            var pdf = settings.PdfEnabled && PdfReviewers.Contains(application, StringComparer.OrdinalIgnoreCase) ? application : null;
            if (pdfInFront != null && pdf != pdfInFront && settings.PdfEnabled) Event("PdfReviewEnded", pdfInFront, at, "The PDF reviewer left the foreground.");
            if (pdf != null && pdf != pdfInFront) Event("PdfReviewStarted", pdf, at, "A PDF reviewer came to the foreground.");
            pdfInFront = pdf;
            var last = segments.LastOrDefault(s => s.State != "Event");
            if (last != null && last.Application == application && last.State == state && last.Document == document
                && at - DateTime.Parse(last.EndedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) <= Continuity)
            {
                last.EndedUtc = at.ToString("o");
                last.Reason = seen.Reason;
                return;
            }
            segments.Add(new ActivitySegment
            {
                StartedUtc = at.ToString("o"), EndedUtc = at.ToString("o"), Application = application,
                State = state, Document = document, Reason = seen.Reason
            });
        }
    }

    void Event(string kind, string application, DateTime at, string reason) => segments.Add(new ActivitySegment
    {
        StartedUtc = at.ToString("o"), EndedUtc = at.ToString("o"), Application = application,
        State = "Event", Reason = reason, EventKind = kind
    });

    // The work application a reading saw in front: Navisworks runs as "Roamer".
    internal static string ApplicationOf(ForegroundWorkEvidence seen)
    {
        var process = seen?.Foreground?.ProcessName;
        return string.Equals(process, "Roamer", StringComparison.OrdinalIgnoreCase) ? "Navisworks" : process;
    }

    public IEnumerable<ActivitySegment> Today()
    {
        var today = DateTime.Now.Date;
        lock (gate)
            return segments.Where(s => DateTime.Parse(s.StartedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime().Date == today)
                .Select(s => LocalStore.Clone(s)).ToList();
    }

    public double TodayHours()
    {
        return Today().Where(s => s.State == "Active")
            .Sum(s => (DateTime.Parse(s.EndedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                - DateTime.Parse(s.StartedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)).TotalHours);
    }

    public void Dispose() => Run(false);
}
