/*
 * Keeps permanent capture journals on disk under root/journals and delivers their chunks to a
 * server, counting a chunk as delivered only when the journal accepts the server's
 * acknowledgement. Each tick first recovers at most one journal directory left from an earlier
 * run, then seals every journal. It then checks and refreshes the device identity, uploads at most
 * one chunk per journal, and sends a signed health report. Ticks come from a thread-pool loop, or
 * from the caller through TickAsync when no worker is started; the _activeTicks guard means only
 * one tick runs at a time. OpenSession adds journals, and Finish and CompleteStop stop delivery
 * and dispose every journal once. The journal list, status text and current session are shared
 * under _gate.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Momentum.Core
{
    /// <summary>
    /// Permanent local journals and verified, ack-only best-effort delivery.
    /// </summary>
    internal sealed class CaptureDeliveryService
    {
        /// <summary>
        /// Lock shared by callers and the delivery loop for the journal list, status text, current
        /// session and tick count.
        /// </summary>
        private readonly object _gate = new object();
        private readonly List<CaptureJournal> _journals = new List<CaptureJournal>();
        /// <summary>
        /// Journal directory paths awaiting recovery; only RecoverOne touches it, and ticks never
        /// overlap.
        /// </summary>
        private readonly Queue<string> _recovery = new Queue<string>();
        /// <summary>
        /// Auto-reset signal that ends Run's 30-second wait early so the next tick starts at once.
        /// </summary>
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        /// <summary>
        /// Starts set because nothing is pending yet. OpenSession and any tick that leaves work
        /// undelivered reset it, and Finish waits on it.
        /// </summary>
        private readonly ManualResetEventSlim _drained = new ManualResetEventSlim(true);
        /// <summary>
        /// Set only by CompleteStop, after journals are disposed; it then blocks new sessions and
        /// ticks.
        /// </summary>
        private readonly ManualResetEventSlim _stopped = new ManualResetEventSlim(false);
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        /// <summary>
        /// Random per instance; goes into every health report and its signature, so health sequence
        /// numbers are scoped to this run.
        /// </summary>
        private readonly string _runId = Guid.NewGuid().ToString();
        private readonly string _journalRoot;
        private readonly string _clientVersion;
        private readonly CaptureDeviceIdentity _identity;
        private readonly Func<Task<Tuple<string, string>>> _connection;
        private readonly Func<string, Dictionary<string, object>, CancellationToken, Task<CaptureApiResult>> _request;
        private readonly Func<bool> _consented;
        private readonly Func<bool> _required;
        private readonly Func<int> _legacyPending;
        private readonly Func<string> _latestPolicyRevision;
        /// <summary>
        /// Milliseconds on a clock used only to compare against _deliveryRetryAt.
        /// </summary>
        private readonly Func<double> _deliveryClockMilliseconds;
        /// <summary>
        /// Clock value before which no network call is made; 0 means no backoff.
        /// </summary>
        private double _deliveryRetryAt;
        /// <summary>
        /// Consecutive delivery failures, capped at 5 to bound the backoff exponent.
        /// </summary>
        private int _deliveryFailures;
        /// <summary>
        /// Volatile because Run reads it without the lock after each tick.
        /// </summary>
        private volatile bool _stopping;
        private bool _recoveryScanDone;
        private bool _stopFailed;
        /// <summary>
        /// True when Run owns the loop; false when the caller drives TickAsync and stop cleanup
        /// runs from Finish or the last tick.
        /// </summary>
        private readonly bool _workerStarted;
        /// <summary>
        /// Number of ticks in progress; the guard in TickAsync keeps it at 0 or 1.
        /// </summary>
        private int _activeTicks;
        /// <summary>
        /// Interlocked flag so CompleteStop's cleanup runs only once, whichever thread gets there
        /// first.
        /// </summary>
        private int _stopCleanupStarted;
        /// <summary>
        /// Paths whose recovery failed; used to log each path once and to prefix the status.
        /// </summary>
        private readonly HashSet<string> _recoveryProblems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-path earliest UTC time for the next recovery attempt after a failure.
        /// </summary>
        private readonly Dictionary<string, DateTime> _recoveryRetryUtc = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private string _status = "Device registration is being checked.";
        private string _lastError;
        private DateTime _nextIdentityUtc;
        private DateTime _nextHealthUtc;
        private long _healthSequence;
        /// <summary>
        /// Signed health request kept until the server echoes it back, so retries resend the same
        /// sequence, payload and signature.
        /// </summary>
        private Dictionary<string, object> _pendingHealth;
        private CaptureJournal _current;

        /// <summary>
        /// Journals live in root/journals. With startWorker false nothing runs until the caller
        /// invokes TickAsync.
        /// </summary>
        internal CaptureDeliveryService(string root, string scope, string clientVersion,
            Func<Task<Tuple<string, string>>> connection,
            Func<string, Dictionary<string, object>, CancellationToken, Task<CaptureApiResult>> request,
            Func<bool> consented, Func<bool> required, Func<int> legacyPending,
            CaptureDeviceIdentity identity = null, bool startWorker = true,
            Func<string> latestPolicyRevision = null, Func<double> deliveryClockMilliseconds = null)
        {
            _journalRoot = Path.Combine(root, "journals");
            _clientVersion = clientVersion;
            _connection = connection;
            _request = request;
            _consented = consented;
            _required = required;
            _legacyPending = legacyPending;
            _latestPolicyRevision = latestPolicyRevision ?? (() => null);
            // Converts Stopwatch ticks to milliseconds; for example, a frequency of 10,000,000 and
            // a timestamp of 25,000,000 give 2500 ms.
            _deliveryClockMilliseconds = deliveryClockMilliseconds ?? (() =>
                Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
            _identity = identity ?? new CaptureDeviceIdentity(root, scope, null, null);
            _workerStarted = startWorker;
            if (startWorker)
                ThreadPool.QueueUserWorkItem(delegate { Run(); });
        }

        /// <summary>
        /// Capture is required if either the host callback or the device identity says so.
        /// </summary>
        internal bool CaptureRequired { get { return _required() || _identity.CaptureRequired; } }
        internal string Status { get { lock (_gate) return _status; } }
        internal string PublicIdentityDetails
        {
            get
            {
                // The session line reflects _current's enrollment, which was fixed when the
                // session opened, so approvals granted later do not change it.
                lock (_gate)
                    return _identity.PublicIdentityDetails()
                        + "\nCurrent session: " + (_current == null ? "Not started"
                        : _current.Enrolled ? "Approved identity pinned at session start"
                            : "Unverified identity retained from session start")
                        + "\nCompare these public identifiers with the administrator's enrollment review. Approval changes require a new Revit session.";
            }
        }

        /// <summary>
        /// Rejects new sessions once stopping has begun. It pins the identity's approved binding at
        /// this moment, and the signer is null unless that binding matches the identity's
        /// fingerprint. The new journal becomes current and resets _drained, so Finish waits for
        /// its delivery.
        /// </summary>
        internal CaptureJournal OpenSession(string sessionId, DateTime start,
            CapturedTrackingPolicy policy, Dictionary<string, object> reportedIdentity)
        {
            lock (_gate)
            {
                if (_stopping || _stopped.IsSet)
                    throw new InvalidOperationException("Accounting delivery is stopping.");
                var binding = _identity.ApprovedBinding;
                Func<string, string> signer = Signer(binding);
                var journal = CaptureJournal.Create(_journalRoot, sessionId, start, policy, binding,
                    reportedIdentity, signer, null);
                _journals.Add(journal);
                _current = journal;
                _drained.Reset();
                return journal;
            }
        }

        /// <summary>
        /// Returns a signer only when a binding exists, the identity is available, and the
        /// binding's fingerprint equals the identity's; otherwise it returns null. RecoverOne also
        /// passes it as a method group so recovered journals get the same check.
        /// </summary>
        private Func<string, string> Signer(System.Collections.Generic.IDictionary<string, object> binding)
        {
            if (binding == null || !_identity.Available || CaptureProtocol.Text(binding, "fingerprint") != _identity.Fingerprint)
                return null;
            return _identity.Sign;
        }

        internal void Wake() { _wake.Set(); }

        /// <summary>
        /// Loads at most one journal directory per call. The directory scan runs once; if it
        /// throws, the flag is cleared so the next tick scans again.
        /// </summary>
        private void RecoverOne()
        {
            if (!_recoveryScanDone)
            {
                _recoveryScanDone = true;
                try
                {
                    if (Directory.Exists(_journalRoot))
                        foreach (string directory in Directory.GetDirectories(_journalRoot))
                            _recovery.Enqueue(directory);
                }
                catch (Exception ex)
                {
                    RecordRecoveryProblem(_journalRoot, ex);
                    _recoveryScanDone = false;
                }
            }
            string path = null;
            // Rotates the queue at most once. Fenced paths go to the back, and the first path
            // whose fence has passed is taken; if all are fenced, path stays null.
            for (int count = _recovery.Count; count > 0; count--)
            {
                string candidate = _recovery.Dequeue();
                DateTime until;
                if (_recoveryRetryUtc.TryGetValue(candidate, out until) && DateTime.UtcNow < until)
                {
                    _recovery.Enqueue(candidate);
                    continue;
                }
                path = candidate;
                break;
            }
            if (path == null) return;
            // Do not immediately spin when every queued journal has a still-active
            // retry fence. The retained queue item is reconsidered after the normal
            // service interval, while recoverable journals remain protected.
            if (_recovery.Any(delegate(string candidate)
            {
                DateTime until;
                return !_recoveryRetryUtc.TryGetValue(candidate, out until) || DateTime.UtcNow >= until;
            }))
                _wake.Set();
            // Directories already loaded, such as an open session or an earlier recovery, are
            // compared case-insensitively and are not re-enqueued.
            lock (_gate) if (_journals.Any(delegate(CaptureJournal j) { return string.Equals(j.DirectoryPath, path, StringComparison.OrdinalIgnoreCase); }))
                    return;
            try
            {
                var journal = CaptureJournal.RecoverWithSigner(path, Signer);
                lock (_gate) _journals.Add(journal);
                _recoveryProblems.Remove(path);
                _recoveryRetryUtc.Remove(path);
            }
            catch (IOException ex) when ((ex.HResult & 0xffff) == 32 || (ex.HResult & 0xffff) == 33)
            {
                // For an IOException whose HResult low 16 bits are 32 or 33, the path is fenced
                // for two minutes and requeued without recording a recovery problem.
                _recoveryRetryUtc[path] = DateTime.UtcNow.AddMinutes(2); _recovery.Enqueue(path);
            }
            catch (Exception ex)
            {
                // Any other failure is logged once per path, then fenced and requeued like the
                // case above.
                RecordRecoveryProblem(path, ex);
                _recoveryRetryUtc[path] = DateTime.UtcNow.AddMinutes(2); _recovery.Enqueue(path);
            }
        }

        /// <summary>
        /// The HashSet add returns false for a path already recorded, so the warning appears once
        /// per path; the error code is set every time.
        /// </summary>
        private void RecordRecoveryProblem(string path, Exception ex)
        {
            if (_recoveryProblems.Add(path))
                Logger.Warn("A saved accounting journal needs recovery; its files were retained.", ex);
            _lastError = "CAPTURE_LOCAL_RECOVERY_REQUIRED";
        }

        /// <summary>
        /// Worker loop. An exception other than cancellation is recorded and the loop continues.
        /// After each tick it exits if stopping, otherwise it waits up to 30 s or until woken. The
        /// finally block guarantees cleanup when the loop ends.
        /// </summary>
        private void Run()
        {
            try { while (!_cancel.IsCancellationRequested) {
                try { TickAsync().GetAwaiter().GetResult(); }
                catch (OperationCanceledException) { return; }
                catch (Exception ex) { _lastError = "CAPTURE_DELIVERY_UNCONFIRMED"; SetStatus("Accounting delivery needs attention. Saved journals and chunks are retained."); Logger.Warn("Accounting delivery retry deferred.", ex); }
                if (_stopping) return;
                _wake.WaitOne(TimeSpan.FromSeconds(30));
            } } finally { CompleteStop(); }
        }

        /// <summary>
        /// Ticks are not re-entrant: a call made while another tick runs sets _wake so the worker
        /// ticks again soon, then returns. Any exception except a cancellation requested by _cancel
        /// becomes a backoff.
        /// </summary>
        internal async Task TickAsync()
        {
            lock (_gate)
            {
                if (_cancel.IsCancellationRequested || _stopped.IsSet) return;
                if (_activeTicks > 0) { _wake.Set(); return; }
                _activeTicks++;
            }
            try { await TickCoreAsync().ConfigureAwait(false); }
            catch (OperationCanceledException) when (_cancel.IsCancellationRequested) { }
            catch (Exception ex) { DeferDelivery("CAPTURE_DELIVERY_UNCONFIRMED", ex); }
            finally
            {
                bool complete;
                // With no worker, the last tick to finish after Finish requested a stop performs
                // the cleanup.
                lock (_gate) { _activeTicks--; complete = !_workerStarted && _stopping && _activeTicks == 0; }
                if (complete) CompleteStop();
            }
        }

        /// <summary>
        /// Backoff doubles from 30 s and is capped at 300 s. For example, failure 1 gives 30000 ms,
        /// failure 3 gives 120000 ms, and failure 5 gives min(300000, 480000), which is 300000.
        /// </summary>
        private void DeferDelivery(string code, Exception error = null)
        {
            _deliveryFailures = Math.Min(5, _deliveryFailures + 1);
            _deliveryRetryAt = _deliveryClockMilliseconds() + Math.Min(300000,
                30000 * Math.Pow(2, _deliveryFailures - 1));
            _lastError = code;
            SetStatus("Accounting delivery is waiting to retry. Saved journals and exact chunks are retained.");
            if (error != null) Logger.Warn("Accounting delivery retry deferred.", error);
        }

        /// <summary>
        /// Clears backoff so the next tick may call the server immediately.
        /// </summary>
        private void ConfirmDelivery()
        {
            _deliveryFailures = 0;
            _deliveryRetryAt = 0;
        }

        private async Task TickCoreAsync()
        {
            RecoverOne();
            // Snapshot under the lock so uploads run unlocked while OpenSession keeps adding
            // journals; new journals are picked up on a later tick.
            CaptureJournal[] journals; lock (_gate) journals = _journals.ToArray();
            foreach (var journal in journals)
            {
                // Passing _stopping lets each journal seal as final during shutdown. A failure is
                // recorded but does not stop the other journals.
                try { journal.Seal(_stopping); }
                catch (Exception ex) { _lastError = "CAPTURE_LOCAL_STORAGE_FAILED"; Logger.Warn("Accounting history could not be sealed; its journal remains on disk.", ex); }
            }
            if (!_identity.Available) { SetStatus(_identity.Problem); return; }
            // The backoff gate comes after local sealing and before any network call, so saving
            // continues during backoff.
            if (_deliveryClockMilliseconds() < _deliveryRetryAt)
            {
                SetStatus("Accounting delivery is waiting to retry. Saved journals and exact chunks are retained.");
                return;
            }
            Tuple<string, string> connection = await _connection().ConfigureAwait(false);
            // A missing tenant triggers backoff, while a missing seat only sets the status below
            // without backing off.
            if (connection == null || string.IsNullOrWhiteSpace(connection.Item1)) { DeferDelivery("CAPTURE_CONNECTION_UNAVAILABLE"); return; }
            string tenant = connection.Item1, seat = connection.Item2;
            if (string.IsNullOrWhiteSpace(seat))
            {
                SetStatus("Permanent accounting history is saved locally. An administrator must issue this employee an assigned seat key before verified device enrollment. Existing hours sync continues.");
                return;
            }
            // Refreshes at most every two minutes. It posts an enrollment while no device state is
            // known, otherwise a state query. On failure the next-check time stays unchanged, so
            // the next tick allowed by backoff tries again.
            if (DateTime.UtcNow >= _nextIdentityUtc)
            {
                var enroll = _identity.Enrollment(tenant, seat, Environment.MachineName, _clientVersion);
                var state = _identity.DeviceState;
                var result = state == null ? await _request("/capture/enrollments", enroll, _cancel.Token).ConfigureAwait(false)
                    : await _request("/capture/device-state", _identity.StateRequest(state), _cancel.Token).ConfigureAwait(false);
                if (result == null || !result.Ok) { DeferDelivery(CaptureProtocol.Text(result == null ? null : result.Body, "code") ?? "CAPTURE_DEVICE_LOOKUP_FAILED"); return; }
                if (!_identity.AcceptState(result.Body, tenant, seat)) { DeferDelivery("CAPTURE_DEVICE_STATE_INVALID"); return; }
                _nextIdentityUtc = DateTime.UtcNow.AddMinutes(2);
            }
            var remote = _identity.DeviceState;
            var binding = _identity.ApprovedBinding;
            if (binding == null)
            {
                // The server answered, so backoff is cleared even though nothing can be delivered
                // without an approved binding.
                ConfirmDelivery();
                string remoteStatus = CaptureProtocol.Text(remote, "status");
                SetStatus(remoteStatus == "revoked"
                    ? "This device is revoked. New accounting history remains local; contact your company administrator."
                    : "Device enrollment awaits company administrator approval. This session retains its original identity state; restart Revit after approval to begin verified capture.");
                return;
            }
            if (!_consented()) { SetStatus("Accounting history is saved locally. Delivery waits for the monitoring notice and company tier requirement."); return; }
            bool sent = false;
            // Each journal offers one chunk per tick. Chunks for another tenant or seat are
            // skipped without sending, and consent is rechecked before each upload.
            foreach (var journal in journals)
            {
                if (_cancel.IsCancellationRequested) break;
                var chunk = journal.NextChunk();
                if (chunk == null) continue;
                if (CaptureProtocol.Text(chunk, "tenantId") != tenant || CaptureProtocol.Text(chunk, "seatId") != seat)
                {
                    _lastError = "CAPTURE_OTHER_IDENTITY_PENDING"; continue;
                }
                if (!_consented()) break;
                var result = await _request("/capture/chunks", chunk, _cancel.Token).ConfigureAwait(false);
                // Counts as sent only when the journal accepts the response body as an
                // acknowledgement.
                if (result != null && result.Ok && journal.Acknowledge(result.Body)) { sent = true; continue; }
                // When the upload is unconfirmed and the chunk's device matches the binding, a
                // signed receipt query can still confirm a chunk the server already stored.
                if (_consented() && CaptureProtocol.Text(chunk, "deviceId") == CaptureProtocol.Text(binding, "deviceId"))
                {
                    var receipt = ReceiptRequest(chunk);
                    var receiptResult = await _request("/capture/receipts", receipt, _cancel.Token).ConfigureAwait(false);
                    if (receiptResult != null && receiptResult.Ok && journal.Acknowledge(receiptResult.Body)) { sent = true; continue; }
                }
                // The first unconfirmed chunk ends the pass with backoff, using the error code
                // from the upload response rather than the receipt response.
                DeferDelivery(CaptureProtocol.Text(result == null ? null : result.Body, "code") ?? "CAPTURE_UPLOAD_UNCONFIRMED");
                return;
            }
            int pending = journals.Sum(delegate(CaptureJournal j) { return j.PendingChunks; });
            // Progress with chunks still pending wakes the worker for another tick instead of
            // waiting 30 s.
            if (sent && pending > 0) _wake.Set();
            bool recovery = journals.Any(delegate(CaptureJournal j) { return j.RecoveryRequired || !string.IsNullOrEmpty(j.Problem); });
            // Status precedence: recovery problems, then pending chunks, then an unenrolled
            // current session, then fully saved.
            SetStatus(recovery
                ? "Accounting storage needs recovery. Original journals and prepared chunks are retained; check local storage before closing Revit."
                : pending > 0 ? "Permanent accounting delivery pending: " + pending + " immutable chunk(s). Saved bytes will retry automatically."
                : _current != null && !_current.Enrolled ? "Device approved. This session remains in its original unverified state; save your work and restart Revit for verified capture." : "Permanent accounting history is saved. Received chunks are verified individually; offline work still requires connection.");
            if (_recoveryProblems.Count > 0) _lastError = "CAPTURE_LOCAL_RECOVERY_REQUIRED";
            // Drained only when nothing is pending and neither recovery nor any journal reports a
            // problem; only then is the last error cleared.
            if (pending == 0 && _recoveryProblems.Count == 0 && !journals.Any(delegate(CaptureJournal j) { return j.RecoveryRequired || !string.IsNullOrEmpty(j.Problem); })) { _lastError = null; _drained.Set(); }
            else _drained.Reset();
            // Health is sent at most every 60 s and only with consent; an unconfirmed report
            // triggers backoff.
            if (DateTime.UtcNow >= _nextHealthUtc && _consented())
            {
                if (!await HealthAsync(binding, journals).ConfigureAwait(false)) { DeferDelivery("CAPTURE_HEALTH_UNCONFIRMED"); return; }
            }
            // Backoff is reset only when no health report is outstanding.
            if (_pendingHealth == null) ConfirmDelivery();
        }

        /// <summary>
        /// Copies the chunk's identifying fields and adds a fresh request id; a missing
        /// chunkSequence becomes -1. The signature covers a versioned, newline-joined string of
        /// those fields, with the sequence in invariant culture.
        /// </summary>
        private Dictionary<string, object> ReceiptRequest(Dictionary<string, object> chunk)
        {
            var request = new Dictionary<string, object>
            {
                ["schemaVersion"] = 1,
                ["tenantId"] = CaptureProtocol.Text(chunk, "tenantId"),
                ["seatId"] = CaptureProtocol.Text(chunk, "seatId"),
                ["deviceId"] = CaptureProtocol.Text(chunk, "deviceId"),
                ["sessionId"] = CaptureProtocol.Text(chunk, "sessionId"),
                ["chunkSequence"] = CaptureProtocol.Number(chunk, "chunkSequence", -1),
                ["payloadSha256"] = CaptureProtocol.Text(chunk, "payloadSha256"),
                ["requestId"] = Guid.NewGuid().ToString()
            };
            request["signature"] = _identity.Sign(string.Join("\n", new[] { "momentum-capture-receipt-v1",
                CaptureProtocol.Text(request,"tenantId"), CaptureProtocol.Text(request,"seatId"),
                CaptureProtocol.Text(request,"deviceId"), CaptureProtocol.Text(request,"sessionId"),
                CaptureProtocol.Number(request,"chunkSequence", -1).ToString(CultureInfo.InvariantCulture),
                CaptureProtocol.Text(request,"payloadSha256"),
                CaptureProtocol.Text(request,"requestId")}));
            return request;
        }

        /// <summary>
        /// A new report is built only when none is outstanding, so the sequence number advances
        /// only for new payloads. It sends the pending request and returns true once the server's
        /// echo confirms it.
        /// </summary>
        private async Task<bool> HealthAsync(Dictionary<string, object> binding, CaptureJournal[] journals)
        {
            if (_pendingHealth == null)
            {
                // DefaultIfEmpty keeps Max from throwing when there are no journals; MinValue is
                // then reported as null.
                DateTime last = journals.Select(delegate(CaptureJournal j) { return j.LastCapturedUtc; }).DefaultIfEmpty(DateTime.MinValue).Max();
                DateTime durable = journals.Select(delegate(CaptureJournal j) { return j.LastDurableUtc; }).DefaultIfEmpty(DateTime.MinValue).Max();
                string payload = JsonMini.Serialize(new Dictionary<string, object>
                {
                    ["schemaVersion"] = 1, ["reportedUtc"] = CaptureProtocol.Utc(DateTime.UtcNow),
                    ["lastCapturedUtc"] = last == DateTime.MinValue ? null : CaptureProtocol.Utc(last),
                    ["lastDurableUtc"] = durable == DateTime.MinValue ? null : CaptureProtocol.Utc(durable),
                    ["pendingChunks"] = journals.Sum(delegate(CaptureJournal j) { return j.PendingChunks; }),
                    ["legacyQueuePending"] = _legacyPending(), ["clientVersion"] = _clientVersion,
                    ["policyRevisionId"] = _current?.PolicyRevisionId,
                    ["policyState"] = _current?.PolicyState ?? "unconfirmed",
                    ["appliedInactivityMinutes"] = _current?.AppliedInactivityMinutes ?? 10,
                    ["pendingPolicyRevisionId"] = _latestPolicyRevision() != _current?.PolicyRevisionId
                        ? _latestPolicyRevision() : null,
                    ["lastErrorCode"] = _lastError, ["sessionId"] = _current == null ? null : _current.SessionId
                });
                _pendingHealth = new Dictionary<string, object>
                {
                    ["schemaVersion"] = 1,
                    ["tenantId"] = CaptureProtocol.Text(binding, "tenantId"),
                    ["seatId"] = CaptureProtocol.Text(binding, "seatId"),
                    ["deviceId"] = CaptureProtocol.Text(binding, "deviceId"),
                    ["runId"] = _runId,
                    ["healthSequence"] = _healthSequence = _healthSequence + 1,
                    ["payloadJson"] = payload,
                    ["payloadSha256"] = CaptureProtocol.Hash(payload)
                };
                // The signed text covers tenant, device, run id, sequence and payload hash, but
                // not the seat id.
                _pendingHealth["signature"] = _identity.Sign(string.Join("\n", new[] {
                    "momentum-device-health-v1", CaptureProtocol.Text(binding,"tenantId"),
                    CaptureProtocol.Text(binding,"deviceId"), _runId,
                    _healthSequence.ToString(CultureInfo.InvariantCulture),
                    CaptureProtocol.Text(_pendingHealth,"payloadSha256")}));
            }
            var result = await _request("/capture/health", _pendingHealth, _cancel.Token).ConfigureAwait(false);
            var body = result == null ? null : result.Body;
            // The report clears only when the server echoes schema 1, the same device, run,
            // sequence and hash, and a valid receivedUtc; otherwise it is kept for resending.
            if (result != null && result.Ok
                && CaptureProtocol.Number(body, "schemaVersion", -1) == 1
                && CaptureProtocol.Text(body, "deviceId") == CaptureProtocol.Text(_pendingHealth, "deviceId")
                && CaptureProtocol.Text(body, "runId") == _runId
                && CaptureProtocol.Number(body, "healthSequence", -1) == _healthSequence
                && CaptureProtocol.Text(body, "payloadSha256") == CaptureProtocol.Text(_pendingHealth, "payloadSha256")
                && CaptureProtocol.ValidUtc(CaptureProtocol.Text(body, "receivedUtc")))
                _pendingHealth = null;
            // The next attempt is 60 s away whether or not the report was confirmed.
            _nextHealthUtc = DateTime.UtcNow.AddSeconds(60);
            return _pendingHealth == null;
        }

        /// <summary>
        /// While any recovery problem exists, every status gets a recovery prefix.
        /// </summary>
        private void SetStatus(string value) { lock (_gate) _status = _recoveryProblems.Count == 0 ? value : "Saved accounting files require recovery. Original files are retained. " + value; }

        /// <summary>
        /// Returns whether everything was delivered. Once stopped, it reports the stored drained
        /// state and whether cleanup succeeded.
        /// </summary>
        internal bool Finish(TimeSpan timeout)
        {
            if (_stopped.IsSet) return _drained.IsSet && !_stopFailed;
            if (!_workerStarted)
            {
                bool idle;
                lock (_gate) { _stopping = true; idle = _activeTicks == 0; }
                // Cleans up now if idle; otherwise the running tick's finally does it, and this
                // call returns false because _stopped is not yet set.
                _cancel.Cancel(); _wake.Set(); if (idle) CompleteStop();
                return _stopped.IsSet && _drained.IsSet && !_stopFailed;
            }
            // Resets _drained and sets _stopping before waking the worker, so only a final tick
            // that seals and delivers everything can set _drained within the timeout. Cancellation
            // follows even on timeout.
            _drained.Reset(); _stopping = true; _wake.Set(); bool drained = _drained.Wait(timeout); _cancel.Cancel(); _wake.Set(); return drained;
        }

        /// <summary>
        /// Runs once. It disposes every journal under the lock, sealing them first when no worker
        /// ran. Any failure marks the stop as failed, and _stopped is set even if an exception
        /// escapes.
        /// </summary>
        private void CompleteStop()
        {
            if (Interlocked.Exchange(ref _stopCleanupStarted, 1) != 0) return;
            try
            {
                lock (_gate)
                {
                    _stopping = true;
                    foreach (var journal in _journals)
                    {
                        try { if (!_workerStarted) journal.Seal(true); } catch { _stopFailed = true; }
                        try { journal.Dispose(); } catch { _stopFailed = true; }
                    }
                    // Without a worker, anything still pending or needing recovery leaves _drained
                    // reset, so Finish reports false.
                    if (!_workerStarted && (_recoveryProblems.Count > 0 || _journals.Any(delegate(CaptureJournal j)
                    { return j.PendingChunks > 0 || j.RecoveryRequired || !string.IsNullOrEmpty(j.Problem); }))) _drained.Reset();
                }
            }
            finally { _stopped.Set(); }
        }

        /// <summary>
        /// True only if cleanup finished within the timeout and no journal failed to seal or
        /// dispose.
        /// </summary>
        internal bool WaitForStop(TimeSpan timeout) { return _stopped.Wait(timeout) && !_stopFailed; }
    }
}
