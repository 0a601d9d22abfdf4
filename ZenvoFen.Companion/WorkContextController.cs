using System;
using System.IO;
using System.Threading;
using ZenvoFen.Companion.Shared;

namespace ZenvoFen.Companion;

// What was last seen in the foreground: the work application and its document,
// or why that could not be confirmed.
public sealed class WorkContextSnapshot
{
    public bool Confirmed { get; set; }
    public string Application { get; set; }
    public string DocumentBasename { get; set; }
    public DateTime ObservedUtc { get; set; }
    public string Message { get; set; }
}

// Work context: while it is on and not paused, the Companion notes which work
// application and document are in front, for timekeeping. It is off until the
// person turns it on; the choice is saved.
public sealed class WorkContextController : IDisposable
{
    sealed class Settings
    {
        public bool Enabled { get; set; }
        public bool Paused { get; set; }
    }

    readonly object gate = new();
    readonly string settingsFile;
    readonly Func<ForegroundWorkEvidence> evidence;
    readonly Func<int, string> documentOf;
    Settings settings = new();
    WorkContextSnapshot last;
    Timer timer;

    public event Action Changed;

    internal WorkContextController(string folder, Func<ForegroundWorkEvidence> evidence, Func<int, string> documentOf)
    {
        settingsFile = Path.Combine(folder, "work-context.json");
        this.evidence = evidence;
        this.documentOf = documentOf;
        try
        {
            if (File.Exists(settingsFile)) settings = JsonCodec.Read<Settings>(File.ReadAllText(settingsFile)) ?? new Settings();
        }
        catch (Exception) { settings = new Settings(); }
        Run();
    }

    public bool Enabled => settings.Enabled;
    public bool Paused => settings.Paused;

    public void SetEnabled(bool value) => Save(new Settings { Enabled = value, Paused = false });

    public void SetPaused(bool value) => Save(new Settings { Enabled = settings.Enabled, Paused = value });

    void Save(Settings next)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(settingsFile));
        LocalStore.AtomicWrite(settingsFile, JsonCodec.Write(next));
        settings = next;
        Run();
        Changed?.Invoke();
    }

    void Run()
    {
        lock (gate)
        {
            timer?.Dispose();
            timer = settings.Enabled && !settings.Paused ? new Timer(_ => Observe(), null, 0, 2000) : null;
            if (timer == null) last = null;
        }
    }

    void Observe()
    {
        // A reading that fails, the document lookup included, is noted as not confirmed: it runs on a timer thread.
        try { Observed(evidence() ?? new ForegroundWorkEvidence { ObservedUtc = DateTime.UtcNow, Reason = "The foreground work application could not be confirmed." }); }
        catch (Exception error) { Observed(new ForegroundWorkEvidence { ObservedUtc = DateTime.UtcNow, Reason = error.Message }); }
        Changed?.Invoke();
    }

    internal void Observed(ForegroundWorkEvidence seen)
    {
        var document = seen.Eligible ? documentOf?.Invoke(seen.Foreground.ProcessId) : null;
        lock (gate)
        {
            // A reading already under way when the person paused or turned it off is not kept.
            if (timer == null) return;
            last = new WorkContextSnapshot
            {
                Confirmed = seen.Eligible,
                Application = ActivityRecorder.ApplicationOf(seen),
                DocumentBasename = string.IsNullOrWhiteSpace(document) ? null : LocalStore.DisplayName(document),
                ObservedUtc = seen.ObservedUtc,
                Message = seen.Reason
            };
        }
    }

    public WorkContextSnapshot Snapshot()
    {
        lock (gate)
            return last ?? new WorkContextSnapshot { ObservedUtc = DateTime.UtcNow, Message = "Waiting for the first observation." };
    }

    public void Dispose()
    {
        lock (gate) { timer?.Dispose(); timer = null; }
    }
}
