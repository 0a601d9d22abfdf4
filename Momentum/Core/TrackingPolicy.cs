/*
 * Validates company-issued inactivity-tracking policies, keeps the latest accepted one in a
 * protected file shared across Revit processes, and freezes the policy that governs each Revit
 * session. Parse turns a decoded JSON map into a CompanyTrackingPolicy. TrackingPolicyCache.Accept
 * checks it against the stored history under a lock file and then writes it.
 * CapturedTrackingPolicy.Start snapshots one policy at session start, and Describe compares that
 * snapshot with the cache's latest rule to build a status message. ConnectionBacklog.Check locks a
 * connection scope's outbox and journal folders and walks their chunk, receipt and frame hash
 * chains to decide whether switching connections is clear, pending or in need of recovery.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Threading;
using System.IO;
using System.Globalization;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfColors = System.Windows.Media.Colors;
using WpfVisibility = System.Windows.Visibility;
using WpfGrid = System.Windows.Controls.Grid;
using WpfRow = System.Windows.Controls.RowDefinition;
using WpfDock = System.Windows.Controls.Dock;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfThickness = System.Windows.Thickness;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfMessageBox = System.Windows.MessageBox;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.CompilerServices;
using System.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Momentum.Core
{
    /// <summary>
    /// Immutable validated policy. The constructor is private, so every instance has passed Parse.
    /// </summary>
    public sealed class CompanyTrackingPolicy
    {
        public int SchemaVersion { get { return 1; } }
        public string TenantId { get; }
        public string RevisionId { get; }
        public int InactivityMinutes { get; }
        public DateTime? IssuedUtc { get; }
        public DateTime AcceptedUtc { get; }

        private CompanyTrackingPolicy(string tenantId, string revision, int minutes, DateTime? issued, DateTime accepted)
        {
            TenantId = tenantId; RevisionId = revision; InactivityMinutes = minutes; IssuedUtc = issued; AcceptedUtc = accepted;
        }

        /// <summary>
        /// Returns null for any rejection instead of throwing. The tenant must equal expectedTenant
        /// exactly, and minutes must be 1 to 240. Two revision shapes are accepted: the built-in
        /// default, and a 64-character lowercase hex revision that must carry a UTC issue time.
        /// </summary>
        internal static CompanyTrackingPolicy Parse(object value, string expectedTenant, DateTime acceptedUtc)
        {
            var item = value as Dictionary<string, object>;
            if (item == null || Number(item, "schemaVersion") != 1)
                return null;
            var tenant = Text(item, "tenantId"); var revision = Text(item, "revisionId"); int minutes = Number(item, "inactivityMinutes");
            // When tenant is null and expectedTenant is not blank, the inequality test is true
            // first, so tenant.Length is never read on null.
            if (string.IsNullOrWhiteSpace(expectedTenant) || tenant != expectedTenant || tenant.Length > 128 || minutes < 1 || minutes > 240)
                return null;
            DateTime? issued = null;
            if (revision == "default-v1")
            {
                // The built-in default must be exactly 10 minutes and must list issuedUtc
                // explicitly as null. A missing key is rejected just like a non-null value.
                if (minutes != 10 || !item.ContainsKey("issuedUtc") || item["issuedUtc"] != null) return null;
            }
            else
            {
                if (revision == null || !Regex.IsMatch(revision, "^[a-f0-9]{64}$")) return null;
                string issuedText = Text(item, "issuedUtc");
                DateTime parsed;
                // The trailing Z is required and the text must match one of the two exact layouts,
                // with or without fractional seconds. AssumeUniversal together with
                // AdjustToUniversal keeps the parsed value in UTC, and years before 2020 are
                // rejected.
                if (issuedText == null || !issuedText.EndsWith("Z", StringComparison.Ordinal) ||
                    !DateTime.TryParseExact(issuedText, new[] { "yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'" },
                        CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed) || parsed.Year < 2020)
                    return null;
                issued = parsed;
            }
            return new CompanyTrackingPolicy(tenant, revision, minutes, issued, acceptedUtc);
        }

        /// <summary>
        /// Reads only the tenantId claim from the middle, base64url-encoded segment of a three-part
        /// token. Any decoding or parsing exception yields false.
        /// </summary>
        internal static bool MatchesExchangedTenant(string idToken, string tenantId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(tenantId) || string.IsNullOrEmpty(idToken) || idToken.Length > 32768) return false;
                string[] tokenParts = idToken.Split('.');
                if (tokenParts.Length != 3) return false;
                string encoded = tokenParts[1].Replace('-', '+').Replace('_', '/');
                // Restores base64 padding. For example, a 10-character segment gets (4 - 2) % 4 =
                // 2 '=' signs, and a 12-character segment gets none.
                encoded += new string('=', (4 - encoded.Length % 4) % 4);
                var claims = JsonMini.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(encoded))) as Dictionary<string, object>;
                return claims != null && Text(claims, "tenantId") == tenantId;
            }
            catch { return false; }
        }

        /// <summary>
        /// Compares every identifying field except AcceptedUtc, so the same policy accepted again
        /// later still counts as the same revision.
        /// </summary>
        internal bool SameRevision(CompanyTrackingPolicy other) { return other != null && TenantId == other.TenantId && RevisionId == other.RevisionId && InactivityMinutes == other.InactivityMinutes && IssuedUtc == other.IssuedUtc; }

        internal static string Text(Dictionary<string, object> map, string name)
        {
            object value; return map.TryGetValue(name, out value) ? value as string : null;
        }
        /// <summary>
        /// Yields -1 for a missing key, a non-double value, NaN or infinity, a fractional value, or
        /// a value outside the int range. For example, 10.0 gives 10 and 10.5 gives -1. Every
        /// caller treats -1 as invalid.
        /// </summary>
        private static int Number(Dictionary<string, object> map, string name)
        {
            object value;
            return map.TryGetValue(name, out value) && value is double && !double.IsNaN((double)value) && !double.IsInfinity((double)value) && (double)value == Math.Truncate((double)value) && (double)value >= int.MinValue && (double)value <= int.MaxValue ? (int)(double)value : -1;
        }
    }

    /// <summary>
    /// A snapshot of the rule chosen when a session starts. Later cache updates never change it.
    /// </summary>
    public sealed class CapturedTrackingPolicy
    {
        public int SchemaVersion { get { return 1; } }
        public string ActivityEligibility { get { return SupportedWorkApplication.PolicyId; } }
        public string TenantId { get; }
        public string RevisionId { get; }
        public int InactivityMinutes { get; }
        public DateTime? IssuedUtc { get; }
        public DateTime? AcceptedUtc { get; }
        public DateTime AppliedUtc { get; }
        public string State { get; }
        public string Source { get; }

        private CapturedTrackingPolicy(CompanyTrackingPolicy policy, int minutes, bool configured, DateTime applied)
        {
            TenantId = policy == null ? null : policy.TenantId; RevisionId = policy == null ? null : policy.RevisionId;
            // With no company policy, a configured install uses 10 minutes and a local one uses
            // its own setting, floored at 1. For example, localMinutes 0 gives 1.
            InactivityMinutes = policy == null ? (configured ? 10 : Math.Max(1, minutes)) : policy.InactivityMinutes;
            IssuedUtc = policy == null ? null : policy.IssuedUtc; AcceptedUtc = policy == null ? null : policy.AcceptedUtc; AppliedUtc = applied;
            // State and Source follow the same three cases: accepted from the company cache,
            // unconfirmed with the startup default, or local settings.
            State = policy != null ? "accepted" : (configured ? "unconfirmed" : "local"); Source = policy != null ? "company-cache" : (configured ? "startup-default" : "local-settings");
        }

        internal static CapturedTrackingPolicy Start(CompanyTrackingPolicy policy, bool configured, int localMinutes, DateTime start)
        { return new CapturedTrackingPolicy(policy, localMinutes, configured, start); }

        /// <summary>
        /// Only an accepted snapshot can match. A local or unconfirmed session therefore always
        /// shows the restart prompt once the cache holds a company policy.
        /// </summary>
        internal bool Matches(CompanyTrackingPolicy policy)
        { return State == "accepted" && policy != null && TenantId == policy.TenantId && RevisionId == policy.RevisionId && InactivityMinutes == policy.InactivityMinutes && IssuedUtc == policy.IssuedUtc; }
    }

    /// <summary>
    /// _gate guards _latest and _problem. The file stores the scope and the policy, passed through
    /// _protect on write and _unprotect on read.
    /// </summary>
    internal sealed class TrackingPolicyCache
    {
        private readonly object _gate = new object();
        private readonly string _path, _scope;
        private readonly Func<string, string> _protect, _unprotect;
        private CompanyTrackingPolicy _latest;
        private string _problem = "";
        internal CompanyTrackingPolicy Latest { get { lock (_gate) return _latest; } }
        internal string Problem { get { lock (_gate) return _problem; } }

        internal TrackingPolicyCache(string path, string scope, Func<string, string> protect, Func<string, string> unprotect)
        {
            _path = path; _scope = scope; _protect = protect; _unprotect = unprotect;
            // A read failure leaves _latest null and records _problem instead of failing
            // construction.
            try { _latest = ReadStored(); }
            catch (Exception error) { _problem = "Saved company tracking policy could not be read."; Logger.Warn(_problem, error); }
        }

        /// <summary>
        /// Returns null only when no file exists. Any content that is oversized, has the wrong
        /// scope, lacks acceptedUtc or is invalid throws, so Accept can tell a corrupt cache apart
        /// from an empty one.
        /// </summary>
        private CompanyTrackingPolicy ReadStored()
        {
            if (!File.Exists(_path)) return null;
            if (new FileInfo(_path).Length > 65536) throw new InvalidDataException("Tracking policy cache exceeds its size limit.");
            var root = JsonMini.Parse(_unprotect(File.ReadAllText(_path))) as Dictionary<string, object>; object value; DateTime accepted;
            if (root == null || CompanyTrackingPolicy.Text(root, "scope") != _scope || !root.TryGetValue("policy", out value) ||
                (!(value is Dictionary<string, object>)) || !DateTime.TryParse(CompanyTrackingPolicy.Text((Dictionary<string, object>)value, "acceptedUtc"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out accepted))
                throw new InvalidDataException("Unrecognized tracking policy cache.");
            var item = (Dictionary<string, object>)value;
            // The stored tenant is passed back as the expected tenant, so the tenant check here
            // only requires a non-blank value of at most 128 characters.
            var policy = CompanyTrackingPolicy.Parse(item, CompanyTrackingPolicy.Text(item, "tenantId"), accepted);
            if (policy == null) throw new InvalidDataException("Invalid tracking policy cache.");
            return policy;
        }

        /// <summary>
        /// Copies the unreadable cache under a new GUID name into a sibling ".recovery" folder,
        /// never overwriting an existing file. It then compares SHA-256 hashes of source and copy.
        /// A mismatch throws, and Accept reports that as a save failure, so the cache is not
        /// replaced without a verified copy.
        /// </summary>
        private void PreserveUnreadableCache()
        {
            string directory = _path + ".recovery", copy = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".dat");
            Directory.CreateDirectory(directory); File.Copy(_path, copy, false);
            using (var sha = SHA256.Create()) using (var source = File.OpenRead(_path)) using (var saved = File.OpenRead(copy))
            {
                if (Convert.ToBase64String(sha.ComputeHash(source)) != Convert.ToBase64String(sha.ComputeHash(saved))) throw new IOException("Tracking policy recovery copy could not be verified.");
            }
        }

        /// <summary>
        /// Only records the message. _latest stays as it was, so the saved rule keeps applying
        /// offline.
        /// </summary>
        internal void RefreshFailed() { lock (_gate) _problem = "Company policy refresh could not connect. The last saved rule remains available offline."; }

        /// <summary>
        /// The order matters. First validate, then take the exclusive ".lock" file, then re-read
        /// the stored cache that another process may have updated, merge it, check ordering, and
        /// finally write. If another process holds the lock, the FileStream throws, and the outer
        /// catch reports a save failure.
        /// </summary>
        internal bool Accept(object raw, string tenantId, DateTime checkedUtc)
        {
            lock (_gate)
            {
                var policy = CompanyTrackingPolicy.Parse(raw, tenantId, checkedUtc);
                if (policy == null) { _problem = "Company tracking policy response was missing or invalid; the last accepted rule is retained."; return false; }
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
                    using (new FileStream(_path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    {
                        CompanyTrackingPolicy stored;
                        try { stored = ReadStored(); }
                        catch { PreserveUnreadableCache(); stored = null; Logger.Info("Preserved an unreadable company tracking cache before authenticated recovery."); }
                        // Refuses to continue when the stored file names another tenant, or
                        // carries the same issue time as _latest under different content.
                        if (stored != null && _latest != null && (stored.TenantId != _latest.TenantId || (stored.IssuedUtc == _latest.IssuedUtc && !stored.SameRevision(_latest))))
                        {
                            _problem = "Concurrent company policy history conflicts; the accepted rule is retained."; return false;
                        }
                        // Adopts the stored policy when memory is empty, when both are the same
                        // revision, or when the stored one is newer. For example, a stored dated
                        // policy replaces an in-memory default-v1 whose IssuedUtc is null.
                        if (stored != null) { if (_latest == null || stored.SameRevision(_latest) || (stored.TenantId == _latest.TenantId && stored.IssuedUtc != null && (_latest.IssuedUtc == null || stored.IssuedUtc > _latest.IssuedUtc))) _latest = stored; }
                        // History only moves forward. An incoming policy is rejected if it changes
                        // tenant, reuses a revision id with different content, or drops back once
                        // a dated policy is known. For example, default-v1 after a dated rule is
                        // rejected, and so is a different revision with the same issue time.
                        if (_latest != null && (policy.TenantId != _latest.TenantId || (policy.RevisionId == _latest.RevisionId && !policy.SameRevision(_latest)) ||
                            (_latest.IssuedUtc != null && (policy.IssuedUtc == null || (policy.IssuedUtc < _latest.IssuedUtc || (policy.IssuedUtc == _latest.IssuedUtc && policy.RevisionId != _latest.RevisionId))))))
                        { _problem = "Company tracking policy did not match the accepted policy history; the saved rule is retained."; return false; }
                        // _latest and _problem change only after the protected write returns. A
                        // throwing write falls to the catch below.
                        AtomicSessionFile.Write(_path, _protect(JsonMini.Serialize(new Dictionary<string, object> { ["scope"] = _scope, ["policy"] = policy }))); _latest = policy; _problem = "";
                        return true;
                    }
                }
                catch (Exception error) { _problem = "Company tracking policy could not be saved for the next restart."; Logger.Warn(_problem, error); return false; }
            }
        }

        /// <summary>
        /// Builds one status line from the session snapshot, the cache's latest rule and any
        /// recorded problem, all read under _gate.
        /// </summary>
        internal string Describe(CapturedTrackingPolicy active)
        {
            lock (_gate)
            {
                if (active == null) return "Company tracking policy is unavailable.";
                string text = active.State == "accepted" ? "Company tracking: " + active.InactivityMinutes + "-minute inactivity threshold for this Revit session." :
                    (active.State == "local" ? "Local tracking: " + active.InactivityMinutes + "-minute inactivity threshold for this Revit session." :
                    "Company policy is unconfirmed. This session uses the 10-minute startup default; local overrides are disabled.");
                if (_latest != null)
                {
                    // A differing downloaded policy only takes effect after a restart, because the
                    // session's snapshot is fixed.
                    if (!active.Matches(_latest)) text += " Company policy downloaded: " + _latest.InactivityMinutes + " minutes. Save your work and restart Revit to apply it.";
                    // Timestamps are shown in UTC with invariant formatting, so the text does not
                    // vary with the user's locale.
                    text += " Last confirmed " + _latest.AcceptedUtc.ToUniversalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC; this saved rule is available offline.";
                }
                else if (active.State == "unconfirmed") text += " Connect to download the company policy, then restart Revit.";
                if (!string.IsNullOrEmpty(_problem)) text += " " + _problem;
                return text;
            }
        }
    }

    /// <summary>
    /// Check returns an empty string when the previous connection can be left. Otherwise it returns
    /// Pending, when uploads are still outstanding, or Recovery, when saved data fails validation.
    /// </summary>
    internal static class ConnectionBacklog
    {
        private const string Pending = "The previous connection has saved uploads waiting. It remains active so its original upload worker can finish. Check My Tasks sync status, then select Sync now again. If access was revoked, ask an administrator to recover that connection first.";
        private const string Recovery = "Saved work from the previous connection needs recovery before switching companies. The original connection and all queues remain in place. Check My Tasks sync status and ask your administrator to restore access or local storage.";

        internal static string Check(string scope, string localRoot = null)
        {
            // A null scope means there is no previous connection, so there is nothing to check.
            if (scope == null) return "";
            if (!CaptureProtocol.ValidSha(scope)) return "The previous connection identity needs recovery.";
            string root = localRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Momentum");
            // Every writer.lock opened here is held until the finally block, so no writer can
            // change the queues while they are inspected.
            var locks = new List<FileStream>();
            try
            {
                foreach (string directory in Directories(Path.Combine(root, "session-outbox-v1", scope)))
                {
                    locks.Add(Lock(directory));
                    // Any queued .json or .tmp upload file means the outbox is not drained.
                    if (Directory.EnumerateFiles(directory, "*.json").Any() || Directory.EnumerateFiles(directory, "*.tmp").Any()) return Pending;
                }
                foreach (string directory in Directories(Path.Combine(root, "capture-v1", scope, "journals")))
                {
                    locks.Add(Lock(directory));
                    var header = Read(Path.Combine(directory, "header.json"), 65536); object binding;
                    // The header must have schema 1, the accounting-v1 projection, a valid session
                    // id and start time, and a binding key. The key may hold null.
                    if (CaptureProtocol.Number(header, "schemaVersion", -1) != 1 || CaptureProtocol.Text(header, "projection") != "accounting-v1" ||
                        !CaptureProtocol.SafeIdentity(CaptureProtocol.Text(header, "sessionId")) || !CaptureProtocol.ValidUtc(CaptureProtocol.Text(header, "sessionStartUtc")) || !header.TryGetValue("binding", out binding))
                        return Recovery;
                    // An unbound journal is acceptable only if it has written no chunks.
                    if (binding == null)
                    {
                        if (Files(Path.Combine(directory, "chunks"), "*").Any()) return Recovery;
                        continue;
                    }
                    var membership = binding as Dictionary<string, object>;
                    if (membership == null || !CaptureProtocol.ValidSha(CaptureProtocol.Text(membership, "deviceId")) || !CaptureProtocol.ValidSha(CaptureProtocol.Text(membership, "fingerprint")) ||
                        !CaptureProtocol.SafeIdentity(CaptureProtocol.Text(membership, "tenantId")) || !CaptureProtocol.SafeIdentity(CaptureProtocol.Text(membership, "seatId")) || !CaptureProtocol.SafeIdentity(CaptureProtocol.Text(membership, "memberUid")))
                        return Recovery;
                    if (File.Exists(Path.Combine(directory, "recovery.json")) || Directory.EnumerateFiles(directory, "*.tmp").Any()) return Recovery;
                    // previous starts as null, so the first chunk must have no previousSha256.
                    // Chunk numbers start at 1, and event ranges must join. For example, if chunk
                    // 1 ends at event 40, chunk 2 must start at 41.
                    string previous = null; long chunk = 0, last = 0; Dictionary<string, object> payload = null;
                    foreach (string file in Files(Path.Combine(directory, "chunks"), "*.json"))
                    {
                        var envelope = CaptureJournal.ReadEnvelope(file); var raw = JsonMini.Parse(CaptureProtocol.Text(envelope, "payloadJson")) as Dictionary<string, object>;
                        if (CaptureProtocol.Number(envelope, "chunkSequence", -1) != ++chunk || CaptureProtocol.Text(envelope, "previousSha256") != previous || CaptureProtocol.Number(raw, "firstEventSequence", -1) != last + 1) return Recovery;
                        // Receipts are matched by a 16-digit zero-padded chunk number. A missing
                        // or invalid receipt means the upload is unfinished, not that the data is
                        // damaged.
                        string receipt = Path.Combine(directory, "receipt-" + chunk.ToString("D16", CultureInfo.InvariantCulture) + ".json");
                        if (!File.Exists(receipt) || !CaptureProtocol.ValidReceipt(Read(receipt, 65536), envelope)) return Pending;
                        previous = CaptureProtocol.Text(envelope, "payloadSha256"); last = CaptureProtocol.Number(raw, "lastEventSequence", -1); payload = raw;
                    }
                    // A bound journal with no uploaded chunk still has work to send.
                    if (payload == null) return Pending;
                    // The frame chain is seeded with the hash of the header text. Each frame is an
                    // Int32 length, the UTF-8 body, and a 64-character ASCII hash of the prefix,
                    // the previous hash and the body. Event sequences must run from 1 without gaps
                    // across the journal files, which are read in ordinal name order.
                    string chain = CaptureProtocol.Hash(File.ReadAllText(Path.Combine(directory, "header.json"))); long ordinal = 0;
                    foreach (string journal in Files(directory, "events-*.journal"))
                        using (var stream = File.Open(journal, FileMode.Open, FileAccess.Read, FileShare.Read)) using (var reader = new BinaryReader(stream, CaptureProtocol.Utf8))
                            while (stream.Position < stream.Length)
                            {
                                if (stream.Length - stream.Position < 4) return Recovery;
                                // Rejects a truncated frame before reading it: the body plus its
                                // 64-byte hash must both fit in what remains of the stream.
                                int length = reader.ReadInt32(); if (length < 2 || length > 262144 || stream.Length - stream.Position < length + 64) return Recovery;
                                string body = CaptureProtocol.Utf8.GetString(reader.ReadBytes(length));
                                string expected = CaptureProtocol.Hash("momentum-journal-frame-v1\n" + chain + "\n" + body);
                                chain = Encoding.ASCII.GetString(reader.ReadBytes(64));
                                var raw = JsonMini.Parse(body) as Dictionary<string, object>; if (chain != expected || CaptureProtocol.Number(raw, "eventSequence", -1) != ++ordinal) return Recovery;
                            }
                    // Journaled events that differ in count from the last uploaded chunk mean some
                    // events are not yet acknowledged.
                    if (ordinal != last) return Pending;
                    var observation = Read(Path.Combine(directory, "observation.json"), 65536); string observationPayload = CaptureProtocol.Text(observation, "payloadJson");
                    // The observation payload must match its own stored hash.
                    if (observationPayload == null || CaptureProtocol.Hash(observationPayload) != CaptureProtocol.Text(observation, "payloadSha256")) return Recovery;
                    var observed = JsonMini.Parse(observationPayload) as Dictionary<string, object>;
                    // The observation must cover exactly the verified events and belong to the
                    // same session.
                    if (CaptureProtocol.Number(observed, "lastDurableEventSequence", -1) != ordinal || CaptureProtocol.Text(observed, "sessionId") != CaptureProtocol.Text(header, "sessionId")) return Recovery;
                    // Poll time or linked project changes that are not yet in the last uploaded
                    // payload still need to be sent.
                    if (CaptureProtocol.Text(observed, "lastTaskPollUtc") != CaptureProtocol.Text(payload, "lastTaskPollUtc") || CaptureProtocol.Text(observed, "linkedProjectId") != CaptureProtocol.Text(payload, "linkedProjectId")) return Pending;
                }
                return "";
            }
            catch (IOException busy) when ((busy.HResult & 0xffff) == 32 || (busy.HResult & 0xffff) == 33) { return "Another Revit process still uses the previous connection. Save and close all Revit instances before activating the staged connection."; }
            catch { return Recovery; }
            finally { foreach (FileStream stream in locks) stream.Dispose(); }
        }

        /// <summary>
        /// Rejects reparse points such as symbolic links and junctions.
        /// </summary>
        private static void Safe(string path) { if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked queue paths require review."); }
        private static IEnumerable<string> Directories(string path) { if (!Directory.Exists(path)) return Array.Empty<string>(); Safe(path); string[] values = Directory.GetDirectories(path); foreach (string value in values) Safe(value); return values; }
        /// <summary>
        /// Ordinal sorting fixes the order of chunk and journal files, which the sequence checks
        /// depend on.
        /// </summary>
        private static IEnumerable<string> Files(string path, string pattern) { if (!Directory.Exists(path)) return Array.Empty<string>(); Safe(path); string[] values = Directory.GetFiles(path, pattern).OrderBy(p => p, StringComparer.Ordinal).ToArray(); foreach (string value in values) Safe(value); return values; }
        /// <summary>
        /// A folder without its writer.lock counts as damaged. Opening with FileShare.None fails
        /// while another process keeps it open.
        /// </summary>
        private static FileStream Lock(string directory) { string file = Path.Combine(directory, "writer.lock"); if (!File.Exists(file)) throw new InvalidDataException("Saved writer lock is missing."); Safe(file); return new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None); }
        /// <summary>
        /// Enforces the size cap before reading, and throws unless the file parses to a JSON
        /// object.
        /// </summary>
        private static Dictionary<string, object> Read(string path, int maximum) { Safe(path); if (new FileInfo(path).Length > maximum) throw new InvalidDataException("Saved queue metadata exceeds its size limit."); return JsonMini.Parse(File.ReadAllText(path)) as Dictionary<string, object> ?? throw new InvalidDataException("Saved metadata is invalid."); }
    }
}
