/*
 * Saves the latest payload for each session id to a queue directory owned by this instance, and
 * uploads it from one background worker. The saved copy is deleted only after a matching
 * acknowledgement. The constructor leases its own directory and adopts sibling queues it can
 * lease. Enqueue writes each snapshot atomically and wakes the worker. Run sends one due item at a
 * time, throttled by the upsert interval and by a backoff shared across items. Mutable state is
 * guarded by _gate, while the send runs outside it. Finish makes every item urgent and waits for
 * the queue to drain, and WaitForStop waits for the worker to release its leases.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Momentum.Core;

internal sealed class SessionOutbox
{
    internal static readonly TimeSpan SessionUpsertInterval = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Generation counts Enqueue calls so a finished send deletes the file only if no newer payload
    /// arrived. RetryAt is in NowMs milliseconds, with 0 meaning no delay. Durable means the
    /// current payload is on disk.
    /// </summary>
    private sealed class Pending
    {
        internal string SessionId;
        internal string Payload;
        internal string Path;
        internal long Generation;
        internal double RetryAt;
        internal int Failures;
        internal bool Durable;
        internal bool Urgent;
    }

    private readonly object _gate = new();
    private readonly Dictionary<string, Pending> _pending = new();
    private readonly List<FileStream> _leases = new();
    private readonly AutoResetEvent _wake = new(false);
    private readonly ManualResetEventSlim _drained = new(true);
    private readonly ManualResetEventSlim _stopped = new(false);
    private readonly Func<string, string, Task<SessionAcknowledgement>> _send;
    private readonly Action<string> _warn;
    private readonly string _directory;
    private readonly string _connectionQueuesRoot;
    private readonly string _currentConnectionRoot;
    private readonly double _intervalMs, _retryMs;
    /// <summary>
    /// _lastAttempt spaces non-urgent sends across all items. _transportRetryAt is a backoff
    /// deadline that holds back every item after a failed send.
    /// </summary>
    private double _lastAttempt, _transportRetryAt;
    private bool _stopping, _stopFailed, _storageFailed, _ownsDirectory, _unreadableSavedRecord;
    private string _lastFailure;
    private SessionAcknowledgement _lastAcknowledgement;
    private bool _otherConnectionPending, _otherConnectionScanFailed;
    private double _nextConnectionScan = double.NegativeInfinity;

    internal SessionOutbox(string root, Func<string, string, Task<SessionAcknowledgement>> send,
        Action<string> warn, TimeSpan? interval = null, TimeSpan? retry = null,
        string connectionQueuesRoot = null)
    {
        _send = send ?? throw new ArgumentNullException(nameof(send));
        _warn = warn ?? (_ => { });
        _intervalMs = (interval ?? SessionUpsertInterval).TotalMilliseconds;
        _retryMs = (retry ?? TimeSpan.FromSeconds(30)).TotalMilliseconds;
        _lastAttempt = double.NegativeInfinity;
        _currentConnectionRoot = Path.GetFullPath(root)
            .TrimEnd(Path.DirectorySeparatorChar);
        _connectionQueuesRoot = connectionQueuesRoot;
        // Each instance gets a fresh GUID-named subdirectory, so it writes only into a queue it
        // created.
        _directory = Path.Combine(root, Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(_directory); _leases.Add(Lease(_directory));
            _ownsDirectory = true;
            foreach (string directory in Directory.GetDirectories(root))
            {
                if (directory == _directory) continue;
                if (Directory.GetFiles(directory, "*.json").Length == 0 &&
                    Directory.GetFiles(directory, "*.tmp").Length == 0) continue;
                // A live writer keeps its queue open exclusively. Cleanup must never
                // adopt or delete another Revit process's unsaved snapshot.
                FileStream lease;
                // Leasing throws IOException while another process holds writer.lock, so that
                // queue is skipped. A successful lease is held until the worker stops.
                try { lease = Lease(directory); }
                catch (IOException) { continue; }
                _leases.Add(lease);
                if (Directory.GetFiles(directory, "*.tmp").Length != 0)
                {
                    _unreadableSavedRecord = true;
                    Fail("An interrupted session queue write was retained for recovery; " +
                        "inspect the saved queue before removing it.");
                }
                foreach (string path in Directory.GetFiles(directory, "*.json"))
                    try
                    {
                        // A record must be a JSON object with non-blank string sessionId and
                        // payload. A missing key makes the indexer throw into the same catch, so
                        // the file is kept and only the recovery flag is raised.
                        if (!(JsonMini.Parse(File.ReadAllText(path))
                            is Dictionary<string, object> record) ||
                            !(record["sessionId"] is string id) ||
                            !(record["payload"] is string body) ||
                            string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(body))
                            throw new InvalidDataException("Invalid session queue record");
                        // Adopted records keep their original path, so a successful upload deletes
                        // them from the adopted directory.
                        _pending[path] = new Pending { SessionId = id, Payload = body,
                            Path = path, Durable = true };
                    }
                    catch
                    {
                        _unreadableSavedRecord = true;
                        Fail("A saved session queue record could not be read; it was " +
                            "retained for recovery.");
                    }
            }
        }
        catch
        {
            // If this happens before the own directory is leased, _ownsDirectory stays false and
            // Persist retries creating and leasing it.
            _storageFailed = true;
            Fail("Session queue storage is unavailable. Keep Revit open until storage " +
                "recovers; unsaved changes may be lost on exit.");
        }
        // _drained starts signalled; adopted records are work that Finish must wait for.
        if (_pending.Count > 0) _drained.Reset();
        ThreadPool.QueueUserWorkItem(_ => Run());
    }

    // The writer owns its queue exclusively, so another process cannot adopt or
    // delete its unsaved snapshots while it runs.
    private static FileStream Lease(string directory)
    {
        return new FileStream(Path.Combine(directory, "writer.lock"), FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
    }

    private static double NowMs
    {
        // Monotonic milliseconds, so RetryAt and interval arithmetic ignore wall-clock changes.
        // Values only compare within this process.
        get { return Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency; }
    }

    internal SessionSyncState State
    {
        get
        {
            lock (_gate)
            {
                // The browser polls for sibling handoff state independently of panel
                // activation. Refresh outside-connection evidence during those polls,
                // not only when the user reopens the panel.
                InspectOtherConnections();
                return new SessionSyncState
                {
                    PendingSessions = _pending.Count,
                    UnsavedSessions = _pending.Values.Count(p => !p.Durable),
                    StorageFailed = _storageFailed,
                    RecoveryRequired = _unreadableSavedRecord,
                    UploadNeedsAttention = _lastFailure != null,
                    OtherConnectionPending = _otherConnectionPending,
                    OtherConnectionScanFailed = _otherConnectionScanFailed,
                    LastAcknowledgement = _lastAcknowledgement
                };
            }
        }
    }

    internal string Status
    {
        get
        {
            // Messages are chosen by priority: storage, then recovery, upload trouble, pending
            // count, last acknowledgement, ready. Example: with no failures and 3 pending it reads
            // "3 saved sessions awaiting upload."; with 1 the s is dropped.
            SessionSyncState state = State;
            string result;
            if (state.StorageFailed || state.UnsavedSessions > 0)
                result = "Session backup failed. Keep Revit open and check local storage.";
            else if (state.RecoveryRequired)
                result = "A saved session needs recovery. Check the Momentum log.";
            else if (state.UploadNeedsAttention)
                result = "Session sync needs attention. Saved work is waiting to upload.";
            else if (state.PendingSessions > 0)
                result = state.PendingSessions + " saved session" +
                         (state.PendingSessions == 1 ? "" : "s") + " awaiting upload.";
            else if (state.LastAcknowledgement != null)
                result = (state.LastAcknowledgement.HasSnapshotIdentity
                    ? "Latest saved snapshot received at "
                    : "Latest legacy session upload received at ") +
                    state.LastAcknowledgement.ReceivedUtc.ToString(
                        "HH:mm 'UTC'", CultureInfo.InvariantCulture) + ".";
            else result = "Session sync is ready. Awaiting the first upload confirmation.";
            // The other-connection note is appended to whichever message was chosen. A found queue
            // takes precedence over a failed scan.
            if (state.OtherConnectionPending)
                result += " Another connection has saved sessions awaiting recovery.";
            else if (state.OtherConnectionScanFailed)
                result += " Saved sessions from other connections could not be checked.";
            return result;
        }
    }

    // Runs while the outbox's own lock is already held. This read-only pass neither
    // locks nor deletes another connection's queue evidence.
    private void InspectOtherConnections()
    {
        if (_connectionQueuesRoot == null || NowMs < _nextConnectionScan) return;
        // The next scan time is set and the flags cleared before scanning, so a scan that throws
        // still waits 30 seconds before the next try.
        _nextConnectionScan = NowMs + TimeSpan.FromSeconds(30).TotalMilliseconds;
        _otherConnectionPending = _otherConnectionScanFailed = false;
        try
        {
            foreach (string root in Directory.GetDirectories(_connectionQueuesRoot))
            {
                // Comparing full paths case-insensitively with trailing separators trimmed keeps
                // the own root from looking foreign.
                if (string.Equals(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar),
                    _currentConnectionRoot, StringComparison.OrdinalIgnoreCase)) continue;
                if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
                {
                    _otherConnectionScanFailed = true;
                    continue;
                }
                // No lease is checked, so a running process's queue with saved files also counts
                // as pending.
                foreach (string queue in Directory.GetDirectories(root))
                    if ((File.GetAttributes(queue) & FileAttributes.ReparsePoint) != 0)
                        _otherConnectionScanFailed = true;
                    else if (Directory.GetFiles(queue, "*.json").Length != 0 ||
                        Directory.GetFiles(queue, "*.tmp").Length != 0)
                        _otherConnectionPending = true;
            }
        }
        catch { _otherConnectionScanFailed = true; }
    }

    internal void Enqueue(string sessionId, string payload, bool urgent)
    {
        if (string.IsNullOrWhiteSpace(sessionId) ||
            sessionId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException("Invalid session id", nameof(sessionId));
        lock (_gate)
        {
            if (_stopping) throw new InvalidOperationException("Session outbox is stopping");
            string hash;
            using (SHA256 sha = SHA256.Create())
                hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(sessionId)))
                    .Replace("-", "").Substring(0, 32);
            string path = Path.Combine(_directory, hash + ".json");
            if (!_pending.TryGetValue(path, out Pending item))
                _pending[path] = item = new Pending { Path = path, SessionId = sessionId };
            item.Payload = payload;
            // A changed Generation stops an in-flight upload of the old payload from deleting the
            // newer file. Urgent is OR-ed so a later non-urgent save cannot cancel it.
            item.Generation++;
            item.Urgent |= urgent;
            // Saving runs synchronously under the lock. On failure the entry stays in memory with
            // Durable false, and the worker retries saving before sending.
            item.Durable = Persist(item);
            _drained.Reset();
        }
        _wake.Set();
    }

    private bool Persist(Pending item)
    {
        try
        {
            Directory.CreateDirectory(_directory);
            if (!_ownsDirectory) { _leases.Add(Lease(_directory)); _ownsDirectory = true; }
            string json = JsonMini.Serialize(new Dictionary<string, object>
            { ["sessionId"] = item.SessionId, ["payload"] = item.Payload });
            string temp = item.Path + ".tmp";
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            // The bytes reach the disk before File.Replace or File.Move swaps in the complete
            // file, so the .json is never partly written. A failure after the .tmp exists can
            // leave it behind, and a later constructor treats that as an interrupted write.
            using (FileStream stream = new(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
            if (File.Exists(item.Path)) File.Replace(temp, item.Path, null);
            else File.Move(temp, item.Path);
            _storageFailed = false;
            return true;
        }
        catch
        {
            _storageFailed = true;
            Fail("Could not durably save the latest session snapshot. Previous saved " +
                "snapshots were retained; latest changes remain in memory.");
            return false;
        }
    }

    private void Fail(string message)
    {
        // Repeated identical failures warn once. _lastFailure also drives UploadNeedsAttention
        // until a full drain clears it.
        if (_lastFailure != message) _warn(message);
        _lastFailure = message;
    }

    private void Run()
    {
        try
        {
            while (true)
            {
                Pending selected = null; long generation = 0; string payload = null;
                int wait = 30000;
                lock (_gate)
                {
                    if (_stopping) return;
                    double now = NowMs;
                    // At most one item is picked per pass. An item is due at the latest of the
                    // global backoff, its own RetryAt, and either now (urgent) or one interval
                    // after the last attempt. Example: with a 15 s interval, a last attempt at 100
                    // s and now 105 s, a non-urgent item is due at 115 s, so the loop waits 10 s.
                    foreach (Pending candidate in _pending.Values.OrderBy(p => p.RetryAt))
                    {
                        double due = Math.Max(_transportRetryAt, Math.Max(candidate.RetryAt,
                            candidate.Urgent ? now : _lastAttempt + _intervalMs));
                        if (due > now)
                        {
                            // The wait is the time to the earliest due item, clamped to 1..30000
                            // ms; Enqueue and Finish cut it short through _wake.
                            wait = Math.Min(wait, Math.Max(1, (int)Math.Min(30000, due - now)));
                            continue;
                        }
                        selected = candidate;
                        // Only saved snapshots are sent; one that still cannot be saved is put off
                        // by the retry interval.
                        if (!selected.Durable) selected.Durable = Persist(selected);
                        if (!selected.Durable)
                        {
                            selected.RetryAt = now + _retryMs; selected = null; continue;
                        }
                        // Captured under the lock because Enqueue may replace them while the send
                        // runs unlocked.
                        generation = selected.Generation; payload = selected.Payload;
                        selected.Urgent = false; _lastAttempt = now; break;
                    }
                }
                if (selected == null) { _wake.WaitOne(wait); continue; }

                SessionAcknowledgement acknowledgement = null;
                try { acknowledgement = _send(selected.SessionId, payload).GetAwaiter().GetResult(); }
                catch { }
                lock (_gate)
                {
                    // Success needs an acknowledgement for the same session id. A thrown send or a
                    // null result counts as failure.
                    if (acknowledgement != null &&
                        acknowledgement.SessionId == selected.SessionId)
                    {
                        _lastAcknowledgement = acknowledgement;
                        _transportRetryAt = 0; selected.Failures = 0;
                        selected.RetryAt = 0;
                        // If Enqueue ran during the send, the newer payload and its file stay
                        // queued.
                        if (selected.Generation == generation)
                        {
                            try { File.Delete(selected.Path); _pending.Remove(selected.Path); }
                            catch
                            {
                                Fail("Session uploaded, but its saved queue copy could not be " +
                                    "cleared; it will be retried safely.");
                                // The entry stays pending, so the payload is resent later and the
                                // delete is retried.
                                selected.RetryAt = NowMs + _retryMs;
                            }
                        }
                        if (_pending.Count == 0)
                        {
                            // A drained queue clears upload warnings unless an unreadable record
                            // still needs recovery, and it releases Finish.
                            if (!_unreadableSavedRecord) _lastFailure = null;
                            _drained.Set();
                        }
                    }
                    else
                    {
                        selected.Failures++;
                        // Backoff doubles the retry interval up to four times, capped at 5
                        // minutes. Example with 30 s: failures 1..4 give 30, 60, 120 and 240 s,
                        // and the fifth gives 480 s, capped to 300 s.
                        selected.RetryAt = NowMs + Math.Min(300000,
                            _retryMs * Math.Pow(2, Math.Min(selected.Failures - 1, 4)));
                        // The same deadline holds back every other item too.
                        _transportRetryAt = selected.RetryAt;
                        Fail("Session upload was not confirmed. Its saved snapshot is retained " +
                            "and will retry automatically.");
                    }
                }
            }
        }
        catch
        {
            lock (_gate)
                Fail("Session queue worker stopped unexpectedly. Saved snapshots remain " +
                    "available for the next Revit startup.");
            return;
        }
        finally
        {
            try
            {
                lock (_gate)
                {
                    // Whether the worker ends normally or by error, it marks the outbox stopping
                    // and releases every lease so the queues can be adopted later. _stopped is set
                    // even if this fails.
                    _stopping = true;
                    foreach (FileStream stream in _leases)
                        try { stream.Dispose(); } catch { _stopFailed = true; }
                }
            }
            finally { _stopped.Set(); }
        }
    }

    internal bool Finish(TimeSpan timeout)
    {
        // Urgency removes the interval throttle but not the backoff.
        lock (_gate)
            foreach (Pending item in _pending.Values) item.Urgent = true;
        _wake.Set();
        bool uploaded = _drained.Wait(timeout);
        // After this, Enqueue throws and the worker exits at its next pass; a send already under
        // way completes first.
        lock (_gate) _stopping = true;
        _wake.Set();
        // Normal completion retains evidence for the next Revit session; it does not
        // prune or delete queue storage while this host is exiting.
        return uploaded && !_unreadableSavedRecord && !_storageFailed;
    }

    internal bool WaitForStop(TimeSpan timeout)
    {
        // Returns false if the worker did not stop within the timeout or if releasing a lease
        // failed.
        return _stopped.Wait(timeout) && !_stopFailed;
    }
}
