/*
 * Keeps a crash-tolerant on-disk record of one tracking session. Appended events become
 * checksummed, hash-chained frames in numbered segment files, and a per-session header seeds that
 * chain. For an enrolled journal with a signer, batches of saved events plus observation metadata
 * are sealed into signed, hash-chained chunk files that an uploader fetches in order with
 * NextChunk and confirms with Acknowledge. Recovery re-verifies the header, then chunks, then
 * frames, then observation metadata, in that order, because frame reading needs the sealed event
 * count from the chunks. A single lock guards all mutable state, and any failure leaves its data
 * in memory so the next call can retry it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Momentum.Core
{
    /// <summary>Append-only, immutably sealed local journal for one tracking session.</summary>
    internal sealed class CaptureJournal : IDisposable
    {
        /// <summary>
        /// Serialises every public operation; private helpers such as FlushPending and
        /// PersistObservation assume the caller already holds it.
        /// </summary>
        private readonly object _gate = new object();
        private readonly string _directory;
        private readonly Dictionary<string, object> _header;
        /// <summary>
        /// Turns chunk signing text into a signature; when it is null, nothing is ever sealed,
        /// though frames are still written.
        /// </summary>
        private readonly Func<string, string> _sign;
        /// <summary>
        /// Saved frames not yet sealed into a chunk, oldest first; only filled while the journal is
        /// enrolled.
        /// </summary>
        private readonly List<Dictionary<string, object>> _pending = new List<Dictionary<string, object>>();
        /// <summary>
        /// Events accepted by Append but not yet durably framed; index 0 is always the next one to
        /// write, so a failed write is retried with the same sequence number.
        /// </summary>
        private readonly List<Dictionary<string, object>> _unsaved = new List<Dictionary<string, object>>();
        /// <summary>
        /// Exclusive handle on writer.lock, held for the journal's lifetime so a second writer on
        /// the same directory fails to open.
        /// </summary>
        private FileStream _lease;
        private FileStream _stream;
        private int _segment;
        /// <summary>
        /// Event counters are 1-based: _eventSequence counts durable frames, _sealedEventSequence
        /// the last event inside a chunk, and _chunkSequence and _ackedSequence count written and
        /// receipted chunks.
        /// </summary>
        private long _eventSequence, _sealedEventSequence, _chunkSequence, _ackedSequence;
        /// <summary>
        /// _frameHash is the running chain value: it starts as the hash of the header text and then
        /// becomes each frame's checksum, so every frame depends on all earlier ones.
        /// </summary>
        private string _frameHash, _chunkHash, _problem = "";
        private DateTime _lastCapturedUtc, _lastDurableUtc, _lastSealUtc = DateTime.UtcNow, _observedThroughUtc;
        private string _lastTaskPollUtc, _linkedProjectId;
        private bool _metadataDirty, _closed, _disposed, _recoveryRequired;
        private bool _observationFailed;
        /// <summary>
        /// Signed envelope built but not yet written; it is kept across failures so a retry writes
        /// exactly the same bytes.
        /// </summary>
        private Dictionary<string, object> _preparedChunk;
        private int _preparedCount;
        /// <summary>
        /// End of the last fully flushed frame in the current segment; bytes past it come from an
        /// interrupted write.
        /// </summary>
        private long _committedOffset;
        private bool _writeFailed;
        /// <summary>
        /// Writes chunk files; it defaults to the write-once writer and, being internal, can be
        /// replaced within the assembly.
        /// </summary>
        internal Action<string, string> ChunkWriter = ImmutableWrite;

        private CaptureJournal(string directory, Dictionary<string, object> header, Func<string, string> sign,
                               FileStream ownedLease = null)
        {
            // The header is cloned so later changes to the caller's dictionary cannot alter what
            // is sealed. Observation time starts at the session start.
            _directory = directory; _header = CaptureProtocol.Clone(header); _sign = sign;
            _observedThroughUtc = DateTime.Parse(CaptureProtocol.Text(_header, "sessionStartUtc"),
                CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            // An existing lease is adopted during recovery; otherwise one is opened here, and
            // FileShare.None makes this throw if another journal holds the directory.
            _lease = ownedLease ?? new FileStream(Path.Combine(directory, "writer.lock"), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
        }

        internal string DirectoryPath => _directory;
        internal string SessionId => CaptureProtocol.Text(_header, "sessionId");
        internal string PolicyRevisionId
        {
            get
            {
                object policy;
                // Reads revisionId from the nested trackingPolicy dictionary, passing null to the
                // lookup when the policy is absent or not a dictionary.
                return CaptureProtocol.Text(_header.TryGetValue("trackingPolicy", out policy)
                    ? policy as Dictionary<string, object> : null, "revisionId");
            }
        }
        internal string PolicyState
        {
            get
            {
                object policy;
                return CaptureProtocol.Text(_header.TryGetValue("trackingPolicy", out policy)
                    ? policy as Dictionary<string, object> : null, "state") ?? "unconfirmed";
            }
        }
        internal int AppliedInactivityMinutes
        {
            get
            {
                object policy;
                // Falls back to 10 minutes when the policy gives no inactivityMinutes value.
                return (int)CaptureProtocol.Number(_header.TryGetValue("trackingPolicy", out policy)
                    ? policy as Dictionary<string, object> : null, "inactivityMinutes",
                    10L);
            }
        }
        internal Dictionary<string, object> Binding
        {
            // Returns a fresh clone each time, so callers cannot edit the stored binding.
            get { object value; return CaptureProtocol.Clone(_header.TryGetValue("binding", out value)
                    ? value as Dictionary<string, object> : null); }
        }
        /// <summary>
        /// Enrollment is judged by Binding being non-null, so every check clones the binding again.
        /// </summary>
        internal bool Enrolled => Binding != null;
        internal string Problem { get { lock (_gate) return _problem; } }
        internal DateTime LastCapturedUtc { get { lock (_gate) return _lastCapturedUtc; } }
        internal DateTime LastDurableUtc { get { lock (_gate) return _lastDurableUtc; } }
        /// <summary>
        /// Sealed but unacknowledged chunks, clamped to the int range; for example, 7 sealed and 4
        /// acknowledged gives 3.
        /// </summary>
        internal int PendingChunks { get { lock (_gate) return Math.Max(0, (int)Math.Min(int.MaxValue, _chunkSequence - _ackedSequence)); } }
        internal bool RecoveryRequired { get { lock (_gate) return _recoveryRequired; } }

        internal static CaptureJournal Create(string root, string sessionId, DateTime start,
            CapturedTrackingPolicy policy, IDictionary<string, object> binding,
            IDictionary<string, object> reportedIdentity, Func<string, string> sign,
            Action<string> beforeWriterLock = null)
        {
            // The directory name is the first 32 characters of the session id's hash, so the same
            // session always maps to the same folder.
            var directory = Path.Combine(root, CaptureProtocol.Hash(sessionId).Substring(0, 32));
            Directory.CreateDirectory(root);
            // The creation lease is held until the header and first segment exist, so a concurrent
            // Recover of the same directory cannot see a half-built journal.
            using (CreationLease(directory))
            {
                Directory.CreateDirectory(directory);
                // Callback runs after the directory exists but before this journal takes
                // writer.lock.
                if (beforeWriterLock != null) beforeWriterLock(directory);
                var header = new Dictionary<string, object> {
                    ["schemaVersion"] = 1, ["projection"] = "accounting-v1", ["sessionId"] = sessionId,
                    ["sessionStartUtc"] = CaptureProtocol.Utc(start), ["trackingPolicy"] = policy,
                    ["binding"] = binding, ["reportedIdentity"] = reportedIdentity };
                var journal = new CaptureJournal(directory, header, sign);
                try
                {
                    var text = JsonMini.Serialize(header);
                    // Write-once: a header already present with identical text is accepted, but
                    // different text throws.
                    ImmutableWrite(Path.Combine(directory, "header.json"), text);
                    journal._frameHash = CaptureProtocol.Hash(text);
                    journal._segment = 1;
                    // Segment 1 is opened with CreateNew, so creating into a directory that
                    // already has events-00000001.journal fails.
                    journal.OpenSegment();
                    return journal;
                }
                catch { journal.Dispose(); throw; }
            }
        }

        /// <summary>
        /// Lock file sits beside the journal directory in its parent, named
        /// .create-&lt;dir&gt;.lock, so it can be taken before the directory exists.
        /// </summary>
        private static FileStream CreationLease(string directory)
        {
            return new FileStream(Path.Combine(Path.GetDirectoryName(directory), ".create-" +
                Path.GetFileName(directory) + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }

        internal static CaptureJournal Recover(string directory, Func<string, string> sign)
        {
            // Uses the same signer whatever binding the header holds.
            return RecoverWithSigner(directory, _ => sign);
        }

        /// <summary>
        /// The signer factory receives the header's binding, or null, so the signing function can
        /// depend on the recovered enrollment.
        /// </summary>
        internal static CaptureJournal RecoverWithSigner(string directory,
            Func<IDictionary<string, object>, Func<string, string>> signer)
        {
            // A directory that is a reparse point, such as a junction or symlink, is refused
            // before anything inside is opened.
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Journal reparse directory refused.");
            using (CreationLease(directory))
            {
                FileStream lease = null;
                try
                {
                    lease = new FileStream(Path.Combine(directory, "writer.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    var headerPath = Path.Combine(directory, "header.json");
                    if (!File.Exists(headerPath)) throw new InvalidDataException("A saved journal is missing its completed header.");
                    // The size cap is checked before reading, so an oversized header is never
                    // loaded into memory.
                    if (new FileInfo(headerPath).Length > 64 * 1024) throw new InvalidDataException("Journal header exceeds its size limit.");
                    var text = File.ReadAllText(headerPath);
                    var header = JsonMini.Parse(text) as Dictionary<string, object>;
                    // Schema 1 and the accounting-v1 projection are the only accepted header
                    // formats; a missing or non-dictionary header also lands here because the
                    // lookups see null.
                    if (CaptureProtocol.Number(header, "schemaVersion", -1) != 1 ||
                        CaptureProtocol.Text(header, "projection") != "accounting-v1" ||
                        !CaptureProtocol.SafeIdentity(CaptureProtocol.Text(header, "sessionId")) ||
                        !CaptureProtocol.ValidUtc(CaptureProtocol.Text(header, "sessionStartUtc")))
                        throw new InvalidDataException("Journal header could not be verified.");
                    object binding; var typedBinding = header.TryGetValue("binding", out binding)
                        ? binding as Dictionary<string, object> : null;
                    var journal = new CaptureJournal(directory, header, signer(typedBinding), lease);
                    // Ownership of the lease has passed to the journal, so it is nulled to stop
                    // the finally block disposing it.
                    lease = null;
                    journal._frameHash = CaptureProtocol.Hash(text);
                    try
                    {
                        // Chunks are read first so ReadFrames knows which events are already
                        // sealed and only queues the later ones.
                        journal.ReadChunks();
                        journal.ReadFrames();
                        journal.ReadObservation();
                        // Chunks claiming more events than the frames hold mean frame data is
                        // lost; sealing then stops at the guard in Seal.
                        if (journal._sealedEventSequence > journal._eventSequence) {
                            journal._recoveryRequired = true;
                            journal._problem = "Sealed history extends beyond the readable journal. Immutable chunks are retained for recovery.";
                        }
                        // A recovered journal never accepts new events; the forced seal turns any
                        // unsealed frames or changed metadata into chunks.
                        journal._closed = true; journal.Seal(true);
                        return journal;
                    }
                    catch { journal.Dispose(); throw; }
                }
                finally { if (lease != null) lease.Dispose(); }
            }
        }

        private void OpenSegment()
        {
            // Names are zero-padded to eight digits, so ordinal sorting in ReadFrames matches
            // segment order; CreateNew refuses to reuse an existing segment.
            _stream = new FileStream(Path.Combine(_directory, "events-" + _segment.ToString("D8", CultureInfo.InvariantCulture) + ".journal"),
                FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        }

        private void ReadFrames()
        {
            // Segments are read in order as one continuous chain; _frameHash and _eventSequence
            // carry across file boundaries.
            foreach (var path in Directory.GetFiles(_directory, "events-*.journal").OrderBy(p => p, StringComparer.Ordinal))
            {
                using (var file = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var reader = new BinaryReader(file, CaptureProtocol.Utf8))
                {
                    // Each frame is a 4-byte little-endian length, that many UTF-8 body bytes,
                    // then 64 ASCII checksum characters.
                    while (file.Position < file.Length) {
                        var start = file.Position;
                        try {
                            if (file.Length - file.Position < 4) throw new InvalidDataException("Interrupted journal length.");
                            var length = reader.ReadInt32();
                            // The frame must fit entirely in what remains of the file; a length of
                            // 100 needs 164 more bytes after the length field.
                            if (length < 2 || length > 256 * 1024 || file.Length - file.Position < length + 64)
                                throw new InvalidDataException("Interrupted or oversized journal frame.");
                            var body = CaptureProtocol.Utf8.GetString(reader.ReadBytes(length));
                            var checksum = Encoding.ASCII.GetString(reader.ReadBytes(64));
                            // The checksum covers a fixed label, the previous chain value and the
                            // body, so reordering, removing or editing a frame breaks every later
                            // check.
                            var actual = CaptureProtocol.Hash("momentum-journal-frame-v1\n" + _frameHash + "\n" + body);
                            var dictionary = JsonMini.Parse(body) as Dictionary<string, object>;
                            if (checksum != actual || CaptureProtocol.Number(dictionary, "eventSequence", -1) != _eventSequence + 1 ||
                                !CaptureProtocol.ValidUtc(CaptureProtocol.Text(dictionary, "timestampUtc")))
                                throw new InvalidDataException("Journal sequence or checksum mismatch.");
                            // The first event must be a SessionStart stamped exactly at the
                            // header's start time, later events may not be SessionStart, and
                            // nothing may follow a SessionEnd.
                            if ((_eventSequence == 0 && (CaptureProtocol.Text(dictionary, "kind") != "SessionStart" ||
                                 CaptureProtocol.Text(dictionary, "timestampUtc") != CaptureProtocol.Text(_header, "sessionStartUtc"))) ||
                                (_eventSequence > 0 && (CaptureProtocol.Text(dictionary, "kind") == "SessionStart" || _closed)))
                                throw new InvalidDataException("Journal session boundaries are invalid.");
                            _frameHash = checksum; _eventSequence++;
                            // Events at or below the sealed sequence are already inside chunks and
                            // are not queued again.
                            if (Enrolled && _sign != null && _eventSequence > _sealedEventSequence) _pending.Add(dictionary);
                            var stamp = DateTime.Parse(CaptureProtocol.Text(dictionary, "timestampUtc"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                            if (stamp > _lastCapturedUtc) _lastCapturedUtc = stamp;
                            if (stamp > _observedThroughUtc) _observedThroughUtc = stamp;
                            _lastDurableUtc = _lastCapturedUtc;
                            if (CaptureProtocol.Text(dictionary, "kind") == "SessionEnd") _closed = true;
                            // Long histories are sealed in batches during reading so the pending
                            // list stays near 500 events.
                            if (_pending.Count >= 500) Seal(true);
                        } catch (Exception ex) {
                            // Any failure stops reading at this frame: the verified prefix stays
                            // in force and the file bytes are left untouched.
                            _recoveryRequired = true; _problem = "A journal tail requires recovery. Its original bytes are preserved; only its verified prefix is used.";
                            Logger.Warn(_problem, ex);
                            // Records the segment, byte offset and last good sequence of the break
                            // so the damaged tail can be located later.
                            AtomicSessionFile.Write(Path.Combine(_directory, "recovery.json"), JsonMini.Serialize(new {
                                failedSegment = Path.GetFileName(path), truncatedOffset = start, finalSequence = _eventSequence }), null);
                            return;
                        }
                    }
                }
                _segment++;
            }
            // Only reached when every segment was read to its end.
            _lastDurableUtc = _lastCapturedUtc;
        }

        private void ReadChunks()
        {
            var chunkDir = Path.Combine(_directory, "chunks");
            if (!Directory.Exists(chunkDir)) return;
            foreach (var path in Directory.GetFiles(chunkDir, "*.json").OrderBy(p => p, StringComparer.Ordinal))
            {
                var envelope = ReadEnvelope(path);
                var payload = JsonMini.Parse(CaptureProtocol.Text(envelope, "payloadJson")) as Dictionary<string, object>;
                // Each chunk must carry the next chunk number, name the previous payload hash,
                // begin right after the last sealed event and not end before it. A break throws
                // and fails the whole recovery.
                if (CaptureProtocol.Number(envelope, "chunkSequence", -1) != _chunkSequence + 1 ||
                    CaptureProtocol.Text(envelope, "previousSha256") != _chunkHash ||
                    CaptureProtocol.Number(payload, "firstEventSequence", -1) != _sealedEventSequence + 1 ||
                    CaptureProtocol.Number(payload, "lastEventSequence", -1) < _sealedEventSequence)
                    throw new InvalidDataException("Immutable chunk chain is incomplete.");
                _chunkSequence++; _chunkHash = CaptureProtocol.Text(envelope, "payloadSha256");
                _sealedEventSequence = CaptureProtocol.Number(payload, "lastEventSequence", -1);
                var receipt = AckPath(_chunkSequence);
                // Receipts count only in an unbroken run from chunk 1; a receipt after a missing
                // one is ignored, and so are the rest.
                if (File.Exists(receipt) && _ackedSequence + 1 == _chunkSequence &&
                    CaptureProtocol.ValidReceipt(JsonMini.Parse(File.ReadAllText(receipt)) as Dictionary<string, object>, envelope))
                    _ackedSequence++;
                // The latest chunk's metadata wins, and ReadObservation may replace it afterwards.
                _lastTaskPollUtc = CaptureProtocol.Text(payload, "lastTaskPollUtc");
                _linkedProjectId = CaptureProtocol.Text(payload, "linkedProjectId");
                var throughText = CaptureProtocol.Text(payload, "observedThroughUtc");
                if (!CaptureProtocol.ValidUtc(throughText)) throw new InvalidDataException("Chunk observation time is invalid.");
                _observedThroughUtc = DateTime.Parse(throughText, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            }
        }

        internal void Append(ActivityEvent ev, string linkedProjectId, DateTime lastTaskPollUtc)
        {
            lock (_gate)
            {
                if (_disposed || _closed) throw new InvalidOperationException("Journal is closed.");
                // The cap is 2^53−1, the largest integer a double holds exactly, so sequence
                // numbers keep their value through JSON numbers.
                if (_eventSequence + _unsaved.Count >= 9007199254740991L) throw new InvalidDataException("Journal sequence exhausted.");
                // Sequence numbers count events still waiting in _unsaved; with 10 durable and 2
                // waiting, the new event gets 13.
                var accounting = CaptureProtocol.AccountingEvent(ev, _eventSequence + _unsaved.Count + 1, linkedProjectId);
                _unsaved.Add(accounting);
                // The journal closes as soon as SessionEnd is accepted, even if its write below
                // fails; that event stays queued for Seal or a later retry.
                if (ev.Kind == ActivityKind.SessionEnd) _closed = true;
                // A write failure throws out of Append with the event still queued in _unsaved.
                FlushPending();
                UpdateObservation(lastTaskPollUtc, linkedProjectId);
                // Closing forces a final seal; otherwise a seal is forced once 500 events are
                // waiting.
                if (_pending.Count >= 500 || _closed) Seal(true);
            }
        }

        private void FlushPending()
        {
            // After Dispose, events stay queued and are never written.
            if (_disposed || _unsaved.Count == 0) return;
            // Iterates a copy because each successful write removes the head of _unsaved.
            foreach (var accounting in _unsaved.ToArray()) {
                var serialized = JsonMini.Serialize(accounting);
                var bytes = CaptureProtocol.Utf8.GetBytes(serialized);
                // Events over 224 KiB are refused before any bytes are written and stay queued.
                if (bytes.Length > 224 * 1024) {
                    _problem = "An accounting event exceeds the safe chunk budget. Its original snapshot and in-memory journal entry are retained.";
                    throw new InvalidDataException(_problem);
                }
                var checksum = CaptureProtocol.Hash("momentum-journal-frame-v1\n" + _frameHash + "\n" + serialized);
                try {
                    // The stream is reopened at its end when an earlier failure discarded it.
                    if (_stream == null) {
                        var path = Path.Combine(_directory, "events-" + _segment.ToString("D8", CultureInfo.InvariantCulture) + ".journal");
                        _stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
                        _stream.Position = _stream.Length;
                    }
                    // After a failed write, any bytes past the last committed frame are a partial
                    // frame. The whole file is copied aside and the copy verified before
                    // truncating, so the original bytes survive.
                    if (_writeFailed && _stream.Length > _committedOffset) {
                        var damaged = _stream.Name;
                        _stream.Dispose(); _stream = null;
                        var recoveryDir = Path.Combine(_directory, "write-recovery");
                        Directory.CreateDirectory(recoveryDir);
                        var preserved = Path.Combine(recoveryDir, Guid.NewGuid().ToString("N") + ".journal");
                        File.Copy(damaged, preserved, false);
                        using (var original = File.OpenRead(damaged))
                        using (var copy = File.OpenRead(preserved))
                        using (var sha = SHA256.Create())
                            if (Convert.ToBase64String(sha.ComputeHash(original)) != Convert.ToBase64String(sha.ComputeHash(copy)))
                                throw new IOException("Interrupted journal recovery copy could not be verified.");
                        _stream = new FileStream(damaged, FileMode.Open, FileAccess.Write, FileShare.Read);
                        _stream.SetLength(_committedOffset); _stream.Position = _committedOffset; _stream.Flush(true);
                    }
                    // Rollover is checked before writing, so a segment can pass 4 MiB by at most
                    // one frame.
                    if (_stream.Length >= 4 * 1024 * 1024) {
                        _stream.Dispose(); _stream = null; _segment++; _committedOffset = 0; OpenSegment();
                    }
                    using (var writer = new BinaryWriter(_stream, CaptureProtocol.Utf8, true)) {
                        writer.Write(bytes.Length); writer.Write(bytes); writer.Write(Encoding.ASCII.GetBytes(checksum)); writer.Flush();
                    }
                    // Flush(true) asks the OS to push the frame to disk before the offset and
                    // counters treat it as durable.
                    _stream.Flush(true);
                    _committedOffset = _stream.Position;
                    _writeFailed = false;
                } catch {
                    _writeFailed = true;
                    _problem = "Permanent history could not be saved. Keep Revit open and check local storage; original snapshots and pending journal entries are retained.";
                    throw;
                }
                // In-memory state advances only after the frame is on disk, so a failure leaves
                // sequence, chain and queue unchanged.
                _eventSequence++; _frameHash = checksum;
                if (Enrolled) _pending.Add(accounting);
                _unsaved.RemoveAt(0);
                var timestamp = DateTime.Parse(CaptureProtocol.Text(accounting, "timestampUtc"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                if (timestamp > _lastCapturedUtc) _lastCapturedUtc = timestamp;
                _lastDurableUtc = DateTime.UtcNow;
                _observedThroughUtc = _lastDurableUtc;
                // Marks observation metadata stale so the next UpdateObservation or Seal rewrites
                // observation.json with the new durable sequence.
                _observationFailed = true;
                if (!_recoveryRequired) _problem = "";
            }
        }

        internal void UpdateObservation(DateTime lastTaskPollUtc, string linkedProjectId)
        {
            lock (_gate)
            {
                // DateTime.MinValue means no poll has happened and is stored as null.
                var poll = lastTaskPollUtc == DateTime.MinValue ? null : CaptureProtocol.Utc(lastTaskPollUtc);
                var changed = poll != _lastTaskPollUtc || linkedProjectId != _linkedProjectId;
                // A metadata change makes the next seal produce a chunk even without new events.
                if (changed) _metadataDirty = true;
                _lastTaskPollUtc = poll; _linkedProjectId = linkedProjectId;
                if (changed) _observedThroughUtc = DateTime.UtcNow;
                // Also retries a previously failed observation write even when nothing changed.
                if (changed || _observationFailed) PersistObservation();
            }
        }

        private void PersistObservation()
        {
            if (_disposed) return;
            // Set before the write so any exception leaves it marked for retry.
            _observationFailed = true;
            var payload = JsonMini.Serialize(new Dictionary<string, object> {
                ["sessionId"] = SessionId, ["lastTaskPollUtc"] = _lastTaskPollUtc,
                ["linkedProjectId"] = _linkedProjectId, ["lastDurableEventSequence"] = _eventSequence,
                ["observedThroughUtc"] = CaptureProtocol.Utc(_observedThroughUtc) });
            try {
                // The payload is stored as text beside its hash so ReadObservation can verify the
                // exact bytes.
                AtomicSessionFile.Write(Path.Combine(_directory, "observation.json"), JsonMini.Serialize(
                    new Dictionary<string, object> { ["payloadJson"] = payload, ["payloadSha256"] = CaptureProtocol.Hash(payload) }));
                _observationFailed = false;
                // Clears the problem only when no other failure is still outstanding.
                if (!_recoveryRequired && !_writeFailed && _unsaved.Count == 0 && _preparedChunk == null) _problem = "";
            } catch {
                _problem = "Accounting observation metadata could not be saved. Original events remain in the journal and will retry.";
                throw;
            }
        }

        private void ReadObservation()
        {
            var path = Path.Combine(_directory, "observation.json");
            if (!File.Exists(path)) return;
            try {
                if (new FileInfo(path).Length > 64 * 1024) throw new InvalidDataException("Observation metadata exceeds safe size.");
                var wrapped = JsonMini.Parse(File.ReadAllText(path)) as Dictionary<string, object>;
                var payload = CaptureProtocol.Text(wrapped, "payloadJson");
                if (payload == null || CaptureProtocol.Hash(payload) != CaptureProtocol.Text(wrapped, "payloadSha256")) throw new InvalidDataException("Observation checksum failed.");
                var data = JsonMini.Parse(payload) as Dictionary<string, object>;
                var poll = CaptureProtocol.Text(data, "lastTaskPollUtc");
                var throughText = CaptureProtocol.Text(data, "observedThroughUtc");
                // A file naming another session or more events than were recovered is rejected;
                // one with fewer events is allowed.
                if (CaptureProtocol.Text(data, "sessionId") != SessionId || CaptureProtocol.Number(data, "lastDurableEventSequence", -1) > _eventSequence ||
                    (poll != null && !CaptureProtocol.ValidUtc(poll) || !CaptureProtocol.ValidUtc(throughText)))
                    throw new InvalidDataException("Observation identity or time is invalid.");
                // Differences from what the chunks recorded mark metadata dirty, so the recovery
                // seal writes them into a new chunk.
                _metadataDirty |= poll != _lastTaskPollUtc || CaptureProtocol.Text(data, "linkedProjectId") != _linkedProjectId;
                _lastTaskPollUtc = poll; _linkedProjectId = CaptureProtocol.Text(data, "linkedProjectId");
                // Observation time is trusted only when the file was written at the current
                // durable event count.
                if (CaptureProtocol.Number(data, "lastDurableEventSequence", -1) == _eventSequence)
                    _observedThroughUtc = DateTime.Parse(throughText, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            } catch (Exception ex) {
                // Failures here do not abort recovery; the journal continues with what the chunks
                // gave.
                _recoveryRequired = true; _problem = "Saved observation metadata needs recovery; its original bytes were retained.";
                Logger.Warn(_problem, ex);
            }
        }

        internal void Seal(bool force = false)
        {
            lock (_gate)
            {
                // Writes queued events first so they can be sealed in this call.
                FlushPending();
                if (_observationFailed) PersistObservation();
                // Returns when there is no signer or enrollment, nothing to seal, or when unforced
                // and under 30 seconds since the last seal.
                if (!Enrolled || _sign == null || ((_pending.Count == 0 && !_metadataDirty && _preparedChunk == null) ||
                    (!force && DateTime.UtcNow - _lastSealUtc < TimeSpan.FromSeconds(30)))) return;
                if (_eventSequence == 0) return;
                // Once sealed history runs past the readable frames, sealing stops so no chunk
                // overlaps lost events.
                if (_sealedEventSequence > _eventSequence) return;
                do {
                    if (_preparedChunk == null) {
                        // Take starts at up to 500 events and halves until the payload fits 256
                        // KiB; for example 500, 250, 125. A single event that still does not fit
                        // throws.
                        var take = Math.Min(500, _pending.Count);
                        string text;
                        while (true) {
                            var payload = CaptureProtocol.Clone(_header);
                            payload["chunkSequence"] = _chunkSequence + 1;
                            payload["firstEventSequence"] = _sealedEventSequence + 1;
                            // With no pending events, a metadata-only chunk ends at the current
                            // sealed sequence while still starting one after it.
                            payload["lastEventSequence"] = take > 0
                                ? CaptureProtocol.Number(_pending[take - 1], "eventSequence", -1)
                                : _sealedEventSequence;
                            payload["lastTaskPollUtc"] = _lastTaskPollUtc;
                            payload["observedThroughUtc"] = CaptureProtocol.Utc(_observedThroughUtc);
                            payload["linkedProjectId"] = _linkedProjectId;
                            payload["events"] = _pending.Take(take).ToArray();
                            text = JsonMini.Serialize(payload);
                            if (CaptureProtocol.Utf8.GetByteCount(text) <= 256 * 1024) break;
                            if (take <= 1) throw new InvalidDataException("Journal chunk exceeds its size budget.");
                            take = Math.Max(1, take / 2);
                        }
                        var binding = Binding;
                        var envelope = new Dictionary<string, object> {
                            ["schemaVersion"] = 1, ["tenantId"] = CaptureProtocol.Text(binding, "tenantId"),
                            ["deviceId"] = CaptureProtocol.Text(binding, "deviceId"), ["memberUid"] = CaptureProtocol.Text(binding, "memberUid"),
                            ["seatId"] = CaptureProtocol.Text(binding, "seatId"), ["sessionId"] = SessionId,
                            ["chunkSequence"] = _chunkSequence + 1, ["previousSha256"] = _chunkHash,
                            ["payloadJson"] = text, ["payloadSha256"] = CaptureProtocol.Hash(text) };
                        // The signature is computed over the finished envelope, including the
                        // previous hash and payload hash.
                        envelope["signature"] = _sign(CaptureProtocol.ChunkSigningText(envelope));
                        _preparedChunk = envelope; _preparedCount = take; _metadataDirty = false;
                    }
                    var chunkPath = ChunkPath(_chunkSequence + 1);
                    // Write-once storage means a retry after a partial failure accepts a file
                    // already holding the same bytes.
                    try { Directory.CreateDirectory(Path.GetDirectoryName(chunkPath)); ChunkWriter(chunkPath, JsonMini.Serialize(_preparedChunk)); }
                    catch { _problem = "A prepared accounting chunk could not be saved. Its exact bytes and original journal are retained for retry."; throw; }
                    var payloadObject = JsonMini.Parse(CaptureProtocol.Text(_preparedChunk, "payloadJson")) as Dictionary<string, object>;
                    _chunkSequence++; _chunkHash = CaptureProtocol.Text(_preparedChunk, "payloadSha256");
                    // Counters move only after the chunk file is written, so a failure retries the
                    // same prepared chunk.
                    _sealedEventSequence = CaptureProtocol.Number(payloadObject, "lastEventSequence", -1);
                    _pending.RemoveRange(0, _preparedCount); _lastSealUtc = DateTime.UtcNow; _preparedChunk = null; _preparedCount = 0;
                    if (!_recoveryRequired && !_writeFailed && !_observationFailed && _unsaved.Count == 0) _problem = "";
                } while (_pending.Count > 0 && force);
            }
        }

        internal Dictionary<string, object> NextChunk()
        { lock (_gate) return _ackedSequence < _chunkSequence ? ReadEnvelope(ChunkPath(_ackedSequence + 1)) : null; }

        internal bool Acknowledge(Dictionary<string, object> receipt)
        {
            lock (_gate)
            {
                var expected = NextChunk();
                // Receipts for anything but the oldest unacknowledged chunk are rejected without
                // side effects.
                if (expected == null || !CaptureProtocol.ValidReceipt(receipt, expected)) return false;
                // The receipt file is written before the counter advances, so a failed write
                // leaves the chunk unacknowledged.
                AtomicSessionFile.Write(AckPath(_ackedSequence + 1), JsonMini.Serialize(receipt));
                _ackedSequence++; return true;
            }
        }

        internal Dictionary<string, object> Snapshot()
        {
            lock (_gate) return new Dictionary<string, object> {
                ["schemaVersion"] = 1, ["identityVerified"] = Enrolled,
                ["lastDurableEventSequence"] = _eventSequence, ["lastSealedChunkSequence"] = _chunkSequence,
                ["lastAcknowledgedChunkSequence"] = _ackedSequence, ["recoveryRequired"] = _recoveryRequired,
                ["unsavedEvents"] = _unsaved.Count,
                ["preparedChunkPending"] = _preparedChunk != null,
                ["state"] = _problem != "" ? "needs-recovery" : !Enrolled ? "unverified-local" :
                    _ackedSequence < _chunkSequence ? "pending-upload" : "saved",
                ["lastDurableUtc"] = _lastDurableUtc == DateTime.MinValue ? null : CaptureProtocol.Utc(_lastDurableUtc) };
        }

        /// <summary>
        /// Sixteen-digit zero padding keeps ordinal file order equal to chunk order in ReadChunks.
        /// </summary>
        private string ChunkPath(long sequence) => Path.Combine(_directory, "chunks", sequence.ToString("D16", CultureInfo.InvariantCulture) + ".json");
        private string AckPath(long sequence) => Path.Combine(_directory, "receipt-" + sequence.ToString("D16", CultureInfo.InvariantCulture) + ".json");

        internal static Dictionary<string, object> ReadEnvelope(string path)
        {
            // The file size is checked before reading, and the payload is then held to the same
            // 256 KiB limit Seal uses.
            if (new FileInfo(path).Length > 528 * 1024) throw new InvalidDataException("Chunk file exceeds its size limit.");
            var envelope = JsonMini.Parse(File.ReadAllText(path)) as Dictionary<string, object>;
            var payload = CaptureProtocol.Text(envelope, "payloadJson");
            if (CaptureProtocol.Number(envelope, "schemaVersion", -1) != 1 || payload == null ||
                CaptureProtocol.Utf8.GetByteCount(payload) > 256 * 1024 ||
                CaptureProtocol.Hash(payload) != CaptureProtocol.Text(envelope, "payloadSha256"))
                throw new InvalidDataException("Immutable chunk checksum failed.");
            return envelope;
        }

        private static void ImmutableWrite(string path, string text)
        {
            // Write-once rule: identical content counts as success so retries are idempotent,
            // while any difference throws.
            if (File.Exists(path))
            {
                if (File.ReadAllText(path) == text) return;
                throw new IOException("An immutable capture file already contains different bytes.");
            }
            // Writes go to a temporary file flushed to disk and then moved into place, so the
            // final name never holds a partial write; FileMode.Create overwrites a leftover
            // temporary file.
            var temporary = path + ".tmp";
            var bytes = CaptureProtocol.Utf8.GetBytes(text);
            using (var file = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            { file.Write(bytes, 0, bytes.Length); file.Flush(true); }
            // File.Move throws if the target appeared in the meantime, which keeps the file
            // write-once.
            File.Move(temporary, path);
        }

        public void Dispose()
        {
            lock (_gate) {
                // Repeated calls do nothing; afterwards FlushPending and PersistObservation return
                // early, and the writer lock is released for another journal.
                if (_disposed) return;
                _disposed = true;
                if (_stream != null) _stream.Dispose();
                if (_lease != null) _lease.Dispose();
            }
        }
    }
}
