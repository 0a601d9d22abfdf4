using System;
using System.IO;
using System.Threading.Tasks;

namespace Momentum.Core;

// Shared-folder mirroring uses the same durable queue abstraction as the upload
// backend, but it is not a fake Firestore backend. It reports success only after
// atomic visibility and exact byte readback of a synchronously flushed snapshot.
// OneDrive or another ordinary sync client may upload it, but not acknowledge it,
// after the local readback has succeeded. The acknowledgement and tier checks are
// repeated immediately before visibility so a panel change cannot persist the
// superseded posture.
internal sealed class SharedSessionMirror
{
    private readonly SessionOutbox _queue;
    private readonly string _destination;
    internal SharedSessionMirror(string destination, string queueRoot,
        Action<string> warn, Action<string, string> write = null, TimeSpan? interval = null,
        TimeSpan? retry = null, Func<int> requiredMinTier = null)
    {
        // Trailing separators are trimmed so the directory comparison below sees one form. A drive
        // root keeps its separator: "C:\" trims to "C:", which is shorter than the root "C:\".
        string full = Path.GetFullPath(destination);
        string root = Path.GetPathRoot(full);
        string trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        _destination = trimmed.Length < root.Length ? root : trimmed;
        string identity;
        // Each destination gets its own queue folder named by the SHA-256 hex of its upper-cased
        // path. Case variants therefore share one queue, and the folder name holds no path syntax.
        using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            identity = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8
                .GetBytes(_destination.ToUpperInvariant()))).Replace("-", "");
        _queue = new SessionOutbox(Path.Combine(queueRoot, identity), (id, payload) =>
        {
            // The acknowledgement and maximum output tier are rechecked with the same
            // customer-selected security floor that armed this worker. Success is
            // reported only after those tokens are unchanged.
            int floor = requiredMinTier != null ? requiredMinTier() : 2;
            if (!MonitoringAck.IsAcknowledged() || !MonitoringAck.IsTierCompliant(floor))
                return Task.FromResult<SessionAcknowledgement>(null);
            int ceiling = (int)MonitoringAck.CurrentTier();
            string wire = SharedSessionPayload.Prepare(payload, ceiling,
                MonitoringAck.ShouldCapture);
            // A queue identifier is never permitted to select destination syntax.
            // This preflight also fails before write() for injected tests.
            if (string.IsNullOrWhiteSpace(id) ||
                id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                Path.GetFileName(id) != id)
                throw new InvalidDataException("Invalid shared-session identity.");
            string path = Path.GetFullPath(Path.Combine(_destination, id + ".json"));
            // The resolved file must sit directly in the destination, compared without regard to
            // case.
            if (!string.Equals(Path.GetDirectoryName(path), _destination,
                StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Shared-session destination escaped its configured directory.");
            // The tier is read again after Prepare. If it has changed, the wire built for the old
            // ceiling is not written.
            floor = requiredMinTier != null ? requiredMinTier() : 2;
            if (!MonitoringAck.IsAcknowledged() || !MonitoringAck.IsTierCompliant(floor) ||
                (int)MonitoringAck.CurrentTier() != ceiling)
                return Task.FromResult<SessionAcknowledgement>(null);
            // An injected writer bypasses the atomic write and the readback.
            if (write != null) write(path, wire);
            else
            {
                AtomicSessionFile.Write(path, wire);
                if (!string.Equals(File.ReadAllText(path), wire, StringComparison.Ordinal))
                    throw new IOException("Shared-session file did not match the saved snapshot.");
            }
            // Reached only after the text read back equals the snapshot exactly.
            return Task.FromResult(new SessionAcknowledgement(id, DateTime.UtcNow));
        }, message => warn?.Invoke("Shared-folder mirror: " + message),
            interval, retry);
    }

    internal SessionSyncState State { get { return _queue.State; } }
    internal void Save(string id, string json, bool final) { _queue.Enqueue(id, json, final); }
    internal bool Finish(TimeSpan timeout) { return _queue.Finish(timeout); }
    internal bool WaitForStop(TimeSpan timeout) { return _queue.WaitForStop(timeout); }
}
