/*
 * Stores clash readings under a root folder and loads them back. Whole packages are saved as
 * packages/<id>.json, model bindings in bindings.json and refused connections in
 * connection-revocations.json. Batched readings are handled by the rest of the class. The
 * constructor reads and checks all saved state; any failure sets ReadError, and Writable then
 * blocks every method that changes data. Import merges packages, and Update saves review changes
 * using a revision check plus a per-request hash, so a repeated request changes nothing. Each save
 * goes through AtomicWrite. ConnectionCandidates suggests the earlier target of a source model
 * when background content proofs of the old and new readings agree; Unbind records a revocation so
 * that the pair is not suggested again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using ZenvoFen.Companion.Shared;

namespace ZenvoFen.Companion
{
    public sealed partial class LocalStore
    {
        /// <summary>
        /// State of one batched reading still being received. It holds the staging folder, the
        /// manifest being built, the commit and abort flags, the rows already seen and the unique
        /// element ids collected per model. Updated is refreshed on each append, and FindTransfer
        /// expires the transfer 30 minutes after it.
        /// </summary>
        private sealed class Transfer
        {
            public string Directory;
            public ReadingManifest Manifest;
            /// <summary>
            /// Set only while CommitReading computes the identity; AppendReading refuses batches
            /// and AbortReading only flags Aborted while it is true.
            /// </summary>
            public bool Committing;
            /// <summary>
            /// Records an abort asked for during commit; the commit's finally block checks it,
            /// performs the cleanup and the commit throws.
            /// </summary>
            public bool Aborted;
            /// <summary>
            /// Total unique ids stored across every model of this transfer; AppendReading stops
            /// adding ids once it reaches 4000.
            /// </summary>
            public int EvidenceCount;
            /// <summary>
            /// Keyed by each clash's SourceId with ordinal comparison, so a clash sent again in a
            /// later batch is caught and Rows.Count is the running clash total.
            /// </summary>
            public readonly Dictionary<string, ReadingRow> Rows = new Dictionary<string, ReadingRow>(StringComparer.Ordinal);
            /// <summary>
            /// Per source model id, the distinct element unique ids seen so far, at most 400 per
            /// model.
            /// </summary>
            public readonly Dictionary<string, HashSet<string>> Evidence = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            public DateTime Updated = DateTime.UtcNow;
        }

        /// <summary>
        /// In-progress transfers keyed by the id BeginReading returns; at most four at once.
        /// </summary>
        private readonly Dictionary<string, Transfer> transfers = new Dictionary<string, Transfer>();
        /// <summary>
        /// The header each finished transfer produced, so a repeated CommitReading call with the
        /// same counts returns the same result. RememberCommit caps it at 64 entries together with
        /// completedBatchCounts.
        /// </summary>
        private readonly Dictionary<string, CoordinationPackage> completedTransfers = new Dictionary<string, CoordinationPackage>();
        private readonly Dictionary<string, int> completedBatchCounts = new Dictionary<string, int>();
        /// <summary>
        /// Committed batched readings keyed by their identity hash, loaded from
        /// readings/&lt;id&gt;/manifest.json or added by CommitReading.
        /// </summary>
        private readonly Dictionary<string, ReadingManifest> readings = new Dictionary<string, ReadingManifest>(StringComparer.Ordinal);
        /// <summary>
        /// Index keeps the rows of only one reading in memory. cachedReading names it, cachedRows
        /// holds its rows sorted by SourceId and cachedIds maps issue Id to the same row objects.
        /// </summary>
        private string cachedReading;
        private List<ReadingRow> cachedRows;
        private Dictionary<string, ReadingRow> cachedIds;
        /// <summary>
        /// Counts part files read from disk to load clash details in LoadIssue and ReadBatchedPage.
        /// </summary>
        private long detailPartReads;
        /// <summary>
        /// Random start value. The mask keeps the hash in 0..1073741823, so after the +1 the
        /// revision lies in 1..1073741824: never zero and far below int.MaxValue.
        /// </summary>
        private int reviewRevision = (Guid.NewGuid().GetHashCode() & 1073741823) + 1;
        /// <summary>
        /// Called after each saved review change and each committed reading. ReadPage rejects any
        /// nonzero ReviewRevision that differs, so a paged sequence begun before the change fails
        /// instead of mixing old and new states.
        /// </summary>
        private void AdvanceReviewRevision()
        {
            // Never expose zero: old page requests mean current/unset.
            reviewRevision = reviewRevision == int.MaxValue ? 1 : reviewRevision + 1;
        }
        /// <summary>
        /// Whole packages keyed by package Id; each one mirrors packages/&lt;Id&gt;.json.
        /// </summary>
        private readonly Dictionary<string, PackageRecord> packages = new Dictionary<string, PackageRecord>(StringComparer.Ordinal);
        /// <summary>
        /// Never changed in place: Bind and Unbind build a new list, write it and only then assign
        /// it, so a failed write leaves the old list in use.
        /// </summary>
        private List<ModelBinding> bindings = new List<ModelBinding>();
        /// <summary>
        /// Background proof tasks per package id. Proof keeps at most eight and evicts the
        /// completed one with the lowest Used stamp.
        /// </summary>
        private readonly Dictionary<string, ConnectionProofWork> connectionProofs = new Dictionary<string, ConnectionProofWork>(StringComparer.Ordinal);
        /// <summary>
        /// Allows at most two proof builds to run at the same time; the others wait inside their
        /// tasks.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim connectionWorkers = new System.Threading.SemaphoreSlim(2, 2);
        /// <summary>
        /// Sources maps a source model id to a hash of its scope and its sorted clash-element
        /// digests. Stamps maps each file read to its FileStamp so that later changes can be
        /// detected.
        /// </summary>
        private sealed class ConnectionProof
        {
            internal Dictionary<string, string> Sources = new Dictionary<string, string>(StringComparer.Ordinal);
            internal Dictionary<string, string> Stamps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Used holds the connectionClock value of the last access, which orders eviction.
        /// </summary>
        private sealed class ConnectionProofWork
        {
            internal System.Threading.Tasks.Task<ConnectionProof> Task;
            internal long Used;
        }
        private readonly string root;
        public string ReadError { get; private set; }
        public string Root { get { return root; } }
        /// <summary>
        /// Runs before any other member is used. It creates the root and packages folders, then
        /// loads every package file. A file must be at most 24 MiB, pass ValidatePackage with
        /// incoming false so its review state is kept, and be named after its package Id. Any
        /// exception inside the try, including those from LoadBatchedReadings, is stored in
        /// ReadError instead of thrown, so the store opens read-only with whatever had loaded by
        /// then.
        /// </summary>
        public LocalStore(string root)
        {
            this.root = Path.GetFullPath(root);
            Directory.CreateDirectory(this.root);
            Directory.CreateDirectory(Path.Combine(this.root, "packages"));
            try
            {
                foreach (string file in Directory.GetFiles(Path.Combine(root, "packages"), "*.json"))
                {
                    if (new FileInfo(file).Length > 24L * 1024 * 1024)
                        throw new InvalidDataException("A saved file is larger than the safety limit.");
                    var record = JsonCodec.Read<PackageRecord>(File.ReadAllText(file));
                    ValidatePackage(record.Package, false);
                    if (Path.GetFileNameWithoutExtension(file) != record.Package.Id)
                        throw new InvalidDataException("A saved file does not match its name.");
                    packages.Add(record.Package.Id, record);
                }
                var bindingFile = Path.Combine(root, "bindings.json");
                if (File.Exists(bindingFile))
                    bindings = JsonCodec.Read<List<ModelBinding>>(File.ReadAllText(bindingFile)) ?? new List<ModelBinding>();
                LoadBatchedReadings();
            }
            catch (Exception ex)
            {
                ReadError = "Saved clashes could not be read completely. Changes are turned off to protect them. " + ex.Message;
            }
        }
        /// <summary>
        /// Increases on every Proof access; its values fill ConnectionProofWork.Used.
        /// </summary>
        private long connectionClock;
        /// <summary>
        /// Null until LoadConnectionRevocations first succeeds; holds the "v2-deny:" entries and
        /// any bare hashes.
        /// </summary>
        private HashSet<string> connectionRevocations;

        /// <summary>
        /// SHA-256 of the UTF-8 bytes as 64 lowercase hex characters, the exact form IsHash
        /// accepts.
        /// </summary>
        public static string Hash(string value)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
        }

        public static bool IsHash(string value)
        {
            return value != null && value.Length == 64 && value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
        }

        /// <summary>
        /// Guard called first by every method that changes data: once loading has failed, all
        /// writes throw with the load error.
        /// </summary>
        private void Writable() { if (ReadError != null) throw new InvalidOperationException(ReadError); }

        /// <summary>
        /// Encodes the text as UTF-8 without a byte-order mark and refuses more than 24 MiB of
        /// bytes. It writes a uniquely named .pending file in the target folder with write-through
        /// and a flush to disk, then swaps it in. A failure before the swap leaves the old file
        /// whole. CreateNew makes the write fail rather than reuse an existing temporary name.
        /// </summary>
        public static void AtomicWrite(string path, string text)
        {
            var bytes = new UTF8Encoding(false).GetBytes(text);
            if (bytes.Length > 24 * 1024 * 1024)
                throw new InvalidDataException("This is more than Momentum can save at once.");
            var temp = Path.Combine(Path.GetDirectoryName(path), ".write-" + Guid.NewGuid().ToString("N") + ".pending");
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
            // Replace does not create a missing replacement; Move preserves the
            // same-volume replacement behavior for the first internal save.
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }

        /// <summary>
        /// Null passes; the limit is counted in UTF-16 characters, not bytes.
        /// </summary>
        private static void TextLimit(string value, int max, string label)
        { if (value != null && value.Length > max) throw new InvalidDataException(label + " is too long."); }
        /// <summary>
        /// Null passes. Arrays longer than 16 or holding NaN or infinity are rejected, which covers
        /// the camera vectors and 4×4 transforms.
        /// </summary>
        private static void Finite(double[] values)
        { if (values != null && (values.Length > 16 || values.Any(v => double.IsNaN(v) || double.IsInfinity(v)))) throw new InvalidDataException("Invalid camera or transform."); }
        /// <summary>
        /// Checks identity, limits and cross-references of a package and throws
        /// InvalidDataException with a user-facing message. With incoming true it also resets every
        /// clash to Open, revision 1, no notes and no assignee, so imported data cannot bring
        /// review state; stored packages use false to keep theirs.
        /// </summary>
        public static void ValidatePackage(CoordinationPackage p, bool incoming)
        {
            // Identity: the schema must be 1, and Id must equal SourceHash, which must be a
            // 64-character lowercase hex hash.
            if (p == null || p.SchemaVersion != 1 || !IsHash(p.SourceHash) || p.Id != p.SourceHash)
                throw new InvalidDataException("The file could not be identified. Open the coordinator's NWD again.");
            if (!p.Complete) throw new InvalidDataException("The clashes were not read completely. Choose fewer clashes to read.");
            if (p.Issues == null || p.Issues.Count > 5000 || p.Models == null || p.Models.Count > 1000)
                throw new InvalidDataException("This is more than Momentum can read at once (5,000 clashes, 1,000 models). Choose fewer clashes to read.");
            TextLimit(p.FileName, 2048, "File name"); TextLimit(p.ProjectName, 200, "Project"); TextLimit(p.SupplierName, 200, "Source firm"); TextLimit(p.ImportMode, 40, "Reading mode");
            if (!string.IsNullOrEmpty(p.SourceKind) && !LiveSnapshotIdentity.IsLive(p)) throw new InvalidDataException("This reading needs a newer Momentum Companion.");
            LiveSnapshotIdentity.ValidateCaptureProfile(p);
            if (!string.IsNullOrEmpty(p.CaptureProfile) && !LiveSnapshotIdentity.IsLive(p))
                throw new InvalidDataException("A clash capture profile requires a verified live reading.");
            TextLimit(p.SourceFileVersion, 100, "Saved file version"); TextLimit(p.SourceUnits, 100, "Model units"); TextLimit(p.SourceGeometryRevision, 200, "Model content version");
            if (LiveSnapshotIdentity.IsLive(p) && string.IsNullOrWhiteSpace(p.SourceGeometryRevision))
                throw new InvalidDataException("The open model content could not be identified. Momentum will read it again.");
            if (p.SourceFileHash != null && !IsHash(p.SourceFileHash)) throw new InvalidDataException("Invalid saved-file identity.");
            if (p.Warnings != null)
            {
                if (p.Warnings.Count > 200) throw new InvalidDataException("Too many remarks came with this file.");
                foreach (var warning in p.Warnings) TextLimit(warning, 2000, "Remark");
            }
            // Checked before the Distinct and Select calls below so that a null model cannot cause
            // a null dereference there.
            if (p.Models.Any(m => m == null || string.IsNullOrWhiteSpace(m.Id)))
                throw new InvalidDataException("A model in this file has no identity.");
            if (p.Models.Select(m => m.Id).Distinct().Count() != p.Models.Count)
                throw new InvalidDataException("A model is listed twice in this file.");
            foreach (var model in p.Models)
            {
                TextLimit(model.Id, 512, "Model identity"); Finite(model.Transform);
            }
            // Model ids are collected once so that each participant's SourceModelId can be looked
            // up.
            var modelIds = new HashSet<string>(p.Models.Select(m => m.Id));
            var issueIds = new HashSet<string>();
            foreach (var issue in p.Issues)
            {
                // Each clash Id must be derivable as Hash(SourceHash + "|" + SourceId) and belong
                // to this package, so the same source clash has the same Id on every read, and
                // duplicates fail the HashSet Add.
                if (issue == null || string.IsNullOrWhiteSpace(issue.SourceId) || issue.Id != Hash(p.SourceHash + "|" + issue.SourceId) || issue.PackageId != p.Id || !issueIds.Add(issue.Id))
                    throw new InvalidDataException("A clash is listed twice or has no identity.");
                TextLimit(issue.Title, 2000, "Clash name"); TextLimit(issue.OriginalNotes, 60000, "Coordinator notes");
                TextLimit(issue.NativeKey, 2000, "Clash reference");
                if (issue.Participants == null || issue.Participants.Count > 1000)
                    throw new InvalidDataException("A clash has too many elements.");
                foreach (var e in issue.Participants)
                {
                    // A null SourceModelId becomes "", which no model can have, because blank
                    // model ids are refused above.
                    if (e == null || !modelIds.Contains(e.SourceModelId ?? ""))
                        throw new InvalidDataException("A clash names a model that is not in this file.");
                    TextLimit(e.RevitUniqueId, 160, "Element identity"); TextLimit(e.RevitElementId, 40, "Element number");
                    if (e.Properties == null || e.Properties.Count > 64) throw new InvalidDataException("An element has too many properties.");
                    foreach (var property in e.Properties) TextLimit(property.Value, 2000, "Element property");
                }
                if (issue.Camera != null) { Finite(issue.Camera.Position); Finite(issue.Camera.Rotation); Finite(issue.Camera.Direction); Finite(issue.Camera.Up); }
                // Reset inside the loop so that the size check below measures the package as it
                // will be stored.
                if (incoming) { issue.Status = "Open"; issue.Revision = 1; issue.Notes = new List<ReviewNote>(); issue.Assignee = null; }
            }
            if (Encoding.UTF8.GetByteCount(JsonCodec.Write(p)) > 25100288)
                throw new InvalidDataException("Too much to read at once. Choose fewer clashes to read.");
            // For live readings, SourceVersion must equal SourceHash, and recomputing the identity
            // from the content must give the same hash, which proves nothing changed during
            // capture.
            if (LiveSnapshotIdentity.IsLive(p) && (p.SourceVersion != p.SourceHash || LiveSnapshotIdentity.Compute(p) != p.SourceHash))
                throw new InvalidDataException("The open model changed while its clashes were read. Momentum will read it again.");
        }
        /// <summary>
        /// Invariant grouping: 1 gives "1 clash", 1234 gives "1,234 clashes".
        /// </summary>
        public static string CountText(int count) { return count.ToString("N0", CultureInfo.InvariantCulture) + (count == 1 ? " clash" : " clashes"); }
        /// <summary>
        /// Takes the text after the last slash or backslash, trimmed; for example
        /// "C:\jobs\site.dat" gives "site.dat". Blank input, or a path ending in a separator, gives
        /// the generic name.
        /// </summary>
        public static string DisplayName(string path) { if (string.IsNullOrWhiteSpace(path)) return "the coordination model"; int slash = path.LastIndexOfAny(new[] { '\\', '/' }); string n = (slash >= 0 ? path.Substring(slash + 1) : path).Trim(); return n.Length == 0 ? "the coordination model" : n; }
        /// <summary>
        /// Validates with incoming true. For a package id not seen before, it stores a clone. For a
        /// known id, the SourceVersion must match, only clashes with new Ids are added, and already
        /// reviewed clashes stay untouched. New models are appended, and a repeated model must
        /// serialize identically. The merged copy is checked again, so it still obeys the
        /// 5,000-clash limit. Example: 3 stored clashes and 5 incoming, 3 of them the same, adds 2
        /// and reports "2 more clashes read from …".
        /// </summary>
        public string Import(CoordinationPackage package)
        {
            Writable(); ValidatePackage(package, true); string source = DisplayName(package.FileName);
            if (packages.TryGetValue(package.Id, out var existing))
            {
                if (existing.Package.SourceVersion != package.SourceVersion)
                    throw new InvalidDataException("This file does not match the version that was read before. Open the coordinator's NWD again.");
                var known = new HashSet<string>(existing.Package.Issues.Select(prior => prior.Id), StringComparer.Ordinal);
                var newIssues = package.Issues.Where(i => !known.Contains(i.Id)).ToList();
                // Returns before any model comparison or write when every incoming clash is
                // already stored.
                if (newIssues.Count == 0) return "The clashes from " + source + " were already read. Your notes and statuses were kept.";
                // All changes are made on a clone and assigned only after the write succeeds, so a
                // failure leaves memory and disk as they were.
                var next = Clone(existing);
                if (!string.IsNullOrWhiteSpace(package.ImportMode)) next.Package.ImportMode = package.ImportMode;
                foreach (var model in package.Models)
                {
                    var existingModel = next.Package.Models.FirstOrDefault(m => m.Id == model.Id);
                    if (existingModel == null)
                        next.Package.Models.Add(Clone(model));
                    else if (JsonCodec.Write(existingModel) != JsonCodec.Write(model))
                        throw new InvalidDataException("A model in this file differs from what was read before. Open the coordinator's NWD again.");
                }
                next.Package.Issues.AddRange(newIssues.Select(Clone));
                next.Package.IssueCount = next.Package.Issues.Count;
                ValidatePackage(next.Package, false);
                AtomicWrite(Path.Combine(root, "packages", next.Package.Id + ".json"), JsonCodec.Write(next));
                packages[next.Package.Id] = next;
                return newIssues.Count.ToString("N0", CultureInfo.InvariantCulture) + " more " + (newIssues.Count == 1 ? "clash" : "clashes") + " read from " + DisplayName(next.Package.FileName) + ". Your notes and statuses were kept.";
            }
            // IssueCount is set from the actual list. The file is written before the dictionary
            // Add, so a failed write does not leave a package that was never saved.
            var record = new PackageRecord { Package = Clone(package) }; record.Package.IssueCount = record.Package.Issues.Count;
            AtomicWrite(Path.Combine(root, "packages", package.Id + ".json"), JsonCodec.Write(record));
            packages.Add(package.Id, record);
            return CountText(package.Issues.Count) + " read from " + source + ".";
        }
        /// <summary>
        /// Full clones of every package. Batched readings go through BatchedPackage, which throws
        /// for readings over 5,000 clashes.
        /// </summary>
        public List<CoordinationPackage> Packages() { return PackageHeaders().Select(p => Package(p.Id)).ToList(); }
        /// <summary>
        /// Copy without clashes: IssueCount comes from Issues.Count, and warnings and models are
        /// copied so callers cannot change stored state.
        /// </summary>
        private static CoordinationPackage Header(CoordinationPackage p)
        {
            return new CoordinationPackage { Id = p.Id, Complete = p.Complete, FileName = p.FileName,
                ProjectName = p.ProjectName, SupplierName = p.SupplierName, SourceHash = p.SourceHash,
                SourceGuid = p.SourceGuid, SourceVersion = p.SourceVersion, SourceKind = p.SourceKind,
                CaptureProfile = p.CaptureProfile,
                SourceFileVersion = p.SourceFileVersion, SourceFileHash = p.SourceFileHash,
                SourceUnits = p.SourceUnits, SourceGeometryRevision = p.SourceGeometryRevision, HostYear = p.HostYear,
                ImportedUtc = p.ImportedUtc,
                ImportMode = p.ImportMode, IssueCount = p.Issues.Count,
                Warnings = new List<string>(p.Warnings ?? new List<string>()), Models = p.Models.Select(Clone).ToList() };
        }

        /// <summary>
        /// Whole-package headers followed by clones of batched-reading manifest headers.
        /// </summary>
        public List<CoordinationPackage> PackageHeaders()
        {
            return packages.Values.Select(r => Header(r.Package))
                .Concat(readings.Values.Select(r => Clone(r.Header))).ToList();
        }
        /// <summary>
        /// A whole package wins over a batched reading with the same id; a null id is looked up as
        /// "" and yields null.
        /// </summary>
        public CoordinationPackage PackageHeader(string id)
        {
            if (!packages.TryGetValue(id ?? "", out var r))
            {
                if (!readings.TryGetValue(id ?? "", out var b)) return null;
                return Clone(b.Header);
            }
            return Header(r.Package);
        }
        public bool HasPackage(string id) { return packages.ContainsKey(id ?? "") || readings.ContainsKey(id ?? ""); }
        /// <summary>
        /// Lightweight copies without notes, participants or camera; only whole packages are
        /// searched, and an unknown id gives an empty list.
        /// </summary>
        public List<CoordinationIssue> Rows(string packageId) { return packages.TryGetValue(packageId ?? "", out var r) ? r.Package.Issues.Select(i => new CoordinationIssue { Id = i.Id, PackageId = i.PackageId, Title = i.Title, TestName = i.TestName, GroupPath = i.GroupPath, Kind = i.Kind, OriginalStatus = i.OriginalStatus, Status = i.Status, Revision = i.Revision, Assignee = i.Assignee }).ToList() : new List<CoordinationIssue>(); }
        public List<CoordinationIssue> Summaries(string query, out int total)
        {
            return Summaries(query, null, out total);
        }
        /// <summary>
        /// Case-insensitive substring search over title, test name, assignee and group path of
        /// whole-package clashes, optionally limited to one package. total includes batched-reading
        /// clashes by their IssueCount only when there is no query, because their clashes are not
        /// searched here. Example: no query, 120 stored clashes and one 10,000-clash reading gives
        /// total 10,120, yet at most 500 clashes come back, all from whole packages.
        /// </summary>
        public List<CoordinationIssue> Summaries(string query, string packageId, out int total)
        {
            IEnumerable<CoordinationIssue> items = packages.Values
                .Where(r => string.IsNullOrEmpty(packageId) || r.Package.Id == packageId)
                .SelectMany(r => r.Package.Issues)
                .Where(i => string.IsNullOrEmpty(query) || (i.Title + " " + i.TestName + " " + i.Assignee + " " + i.GroupPath).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
            total = items.Count() + (!string.IsNullOrEmpty(query) ? 0 : readings.Values.Where(r => string.IsNullOrEmpty(packageId) || r.Header.Id == packageId)
                .Sum(r => r.Header.IssueCount));
            return items.OrderBy(i => i.Title).Take(500)
                .Select(i => new CoordinationIssue { Id = i.Id, PackageId = i.PackageId, Title = i.Title, OriginalStatus = i.OriginalStatus, Status = i.Status, Revision = i.Revision, Assignee = i.Assignee }).ToList();
        }
        public List<CoordinationIssue> List() { return packages.Values.SelectMany(r => r.Package.Issues).OrderBy(i => i.Title).Select(Clone).ToList(); }
        /// <summary>
        /// Clone of null returns null, so an id not found in a whole package falls through to the
        /// batched lookup.
        /// </summary>
        public CoordinationIssue Get(string id) { var issue = packages.Values.SelectMany(r => r.Package.Issues).FirstOrDefault(i => i.Id == id); return Clone(issue) ?? GetBatchedIssue(id); }
        public CoordinationPackage Package(string id) { return packages.TryGetValue(id ?? "", out var r) ? Clone(r.Package) : BatchedPackage(id); }
        public List<ModelBinding> Bindings() { return bindings.Select(Clone).ToList(); }
        /// <summary>
        /// The package must exist and list the source model, and the target key and revision must
        /// not be blank. Revocations are loaded before anything is written, so an unreadable
        /// revocation file stops the bind. Any earlier binding of the same package and source model
        /// is replaced. ConfirmedUtc uses the round-trip "o" format, whose ordinal order later
        /// selects the newest binding. An explicit choice lifts any revocation of that
        /// source/target pair.
        /// </summary>
        public void Bind(ModelBinding value, bool explicitChoice = true)
        {
            Writable(); if (value == null || !HasPackage(value.PackageId) || !PackageHeader(value.PackageId).Models.Any(m => m.Id == value.SourceModelId) || string.IsNullOrWhiteSpace(value.TargetModelKey) || string.IsNullOrWhiteSpace(value.TargetRevision)) throw new InvalidDataException("Choose a model from the file and a Revit model that is open.");
            LoadConnectionRevocations();
            var next = bindings.Where(x => x.PackageId != value.PackageId || x.SourceModelId != value.SourceModelId).Select(Clone).ToList(); value.ConfirmedUtc = DateTime.UtcNow.ToString("o"); next.Add(Clone(value)); AtomicWrite(Path.Combine(root, "bindings.json"), JsonCodec.Write(next)); bindings = next;
            if (explicitChoice)
                ChangeConnectionRevocation(value.PackageId, value.SourceModelId, value.TargetModelKey, false);
        }
        /// <summary>
        /// Returns false, writing nothing, when no binding matched. Each removed binding is revoked
        /// and saved before the new binding list is written, so its pairing is not suggested again
        /// automatically.
        /// </summary>
        public bool Unbind(string packageId, string sourceModelId)
        {
            Writable();
            var next = bindings.Where(x => x.PackageId != packageId || x.SourceModelId != sourceModelId).Select(Clone).ToList();
            if (next.Count == bindings.Count) return false;
            foreach (var old in bindings.Where(x => x.PackageId == packageId && x.SourceModelId == sourceModelId))
                RevokeConnection(old);
            AtomicWrite(Path.Combine(root, "bindings.json"), JsonCodec.Write(next)); bindings = next; return true;
        }
        /// <summary>
        /// Changes the review of a clash in a whole package, or passes the request to
        /// UpdateBatchedIssue. RequestId makes the call repeatable: the payload hash covers issue
        /// id, expected revision, status, note and assignee. A repeat with the same hash returns
        /// the current clash unchanged, and a repeat with different details throws.
        /// ExpectedRevision must equal the stored Revision, which then goes up by one, and only the
        /// four listed statuses are accepted.
        /// </summary>
        public CoordinationIssue Update(WireRequest request)
        {
            Writable(); if (string.IsNullOrWhiteSpace(request.RequestId) || request.RequestId.Length > 80) throw new InvalidDataException("This change has no identity. Try again.");
            var record = packages.Values.FirstOrDefault(r => r.Package.Issues.Any(i => i.Id == request.IssueId));
            if (record == null) return UpdateBatchedIssue(request);
            var payloadHash = Hash(JsonCodec.Write(new[] { request.IssueId, request.ExpectedRevision.ToString(CultureInfo.InvariantCulture), request.Status, request.Note, request.Assignee }));
            if (record.Operations.TryGetValue(request.RequestId, out var recordedHash)) { if (recordedHash != payloadHash) throw new InvalidOperationException("This change was already saved with different details. Try again."); return Get(request.IssueId); }
            // Works on a clone so that a failed write leaves the stored record and the in-memory
            // package unchanged.
            var next = Clone(record); var item = next.Package.Issues.First(i => i.Id == request.IssueId);
            if (item.Revision != request.ExpectedRevision) throw new InvalidOperationException("This clash changed since you opened it. Read the latest notes, then save again.");
            if (!new[] { "Open", "In progress", "Ready for review", "Reopened" }.Contains(request.Status)) throw new InvalidDataException("Choose one of the listed statuses. Momentum does not mark a clash as resolved.");
            TextLimit(request.Note, 8000, "Note"); TextLimit(request.Assignee, 200, "Assigned to");
            // The clash test remains the coordinator's original source. Momentum
            // records our review on the issue and preserves the corresponding
            // history row, rather than porting a review state into the test.
            item.Status = request.Status; item.Assignee = request.Assignee; item.Revision++;
            item.Notes.Add(new ReviewNote { OperationId = request.RequestId, CreatedUtc = DateTime.UtcNow.ToString("o"), Author = Environment.UserDomainName + "\\" + Environment.UserName + " (local pilot)", Text = request.Note ?? "", Status = request.Status });
            next.Operations.Add(request.RequestId, payloadHash);
            // Writes the record, replaces it in memory, then advances the review revision so paged
            // readers refresh.
            AtomicWrite(Path.Combine(root, "packages", next.Package.Id + ".json"), JsonCodec.Write(next)); packages[next.Package.Id] = next; AdvanceReviewRevision(); return Clone(item);
        }
        /// <summary>
        /// Deep copy by a JSON round trip; null gives default. Only members JsonCodec serializes
        /// survive the copy.
        /// </summary>
        public static T Clone<T>(T value) { return value == null ? default(T) : JsonCodec.Read<T>(JsonCodec.Write(value)); }
        /// <summary>
        /// Builds the whole export in memory through Packages, which throws for batched readings
        /// too large to load at once.
        /// </summary>
        public void Export(string path) { Writable(); ExportSnapshot(path, Packages()); }
        public List<CoordinationPackage> ExportPackage(string id)
        {
            Writable(); var package = Package(id);
            if (package == null) throw new InvalidOperationException("Select a clash from the file you want to export.");
            return new List<CoordinationPackage> { package };
        }
        /// <summary>
        /// Wraps the packages with format, schema version 1, export time and a fixed scope
        /// statement, then saves through AtomicWrite with its 24 MiB cap.
        /// </summary>
        public static void ExportSnapshot(string path, List<CoordinationPackage> snapshot)
        {
            var evidence = new
            {
                format = "Momentum coordination review",
                schemaVersion = 1,
                exportedUtc = DateTime.UtcNow.ToString("o"),
                qualificationBoundary = "Local pilot review; source NWD unchanged; no verified resolution or payroll claim",
                packages = snapshot
            };
            AtomicWrite(path, JsonCodec.Write(evidence));
        }
        /// <summary>
        /// Covers whole packages only; batched readings use StreamReportPackage.
        /// </summary>
        public string ReadableReport()
        {
            Writable(); return ReadableReportSnapshot(packages.Values.Select(v => v.Package));
        }
        /// <summary>
        /// The creation time uses local time in the current culture's format, unlike the UTC "o"
        /// stamps elsewhere.
        /// </summary>
        public static string ReadableReportSnapshot(IEnumerable<CoordinationPackage> snapshot)
        {
            var sb = new StringBuilder("MOMENTUM COORDINATION REVIEW\r\nOur statuses and notes. The coordinator's file was not changed.\r\n" + "Created " + DateTime.Now.ToString() + "\r\n\r\n");
            foreach (var p in snapshot)
            {
                sb.AppendLine("FILE: " + p.FileName + " | Project: " + p.ProjectName + " | Source firm: " + p.SupplierName);
                sb.AppendLine((LiveSnapshotIdentity.IsLive(p) ? "Open-model reading SHA256: " : "NWD file SHA256: ") + p.SourceHash);
                if (LiveSnapshotIdentity.IsLive(p))
                    sb.AppendLine("Read directly from Navisworks. Unsaved source changes may be included; the NWD was not saved or changed by Momentum.");
                foreach (var item in p.Issues)
                {
                    sb.AppendLine("\r\n" + item.Title + " [" + item.Id + "]");
                    sb.AppendLine("Clash test / group: " + item.TestName + " / " + item.GroupPath);
                    sb.AppendLine("Coordinator status: " + item.OriginalStatus + " | Status: " + item.Status + " | Assigned to: " + item.Assignee);
                    foreach (var note in item.Notes) sb.AppendLine(note.CreatedUtc + " " + note.Author + " [" + note.Status + "] " + note.Text);
                }
                sb.AppendLine();
            }
            return sb.ToString();
        }
        /// <summary>
        /// SHA-256 over the binary form WriteConnectionValue produces. Equal digests therefore mean
        /// equal structure and values, whatever the property declaration or dictionary insertion
        /// order. The encoder throws on invalid UTF-16, so text with a lone surrogate cannot be
        /// digested.
        /// </summary>
        private static string ConnectionDigest(object value)
        {
            using (var ms = new MemoryStream())
            {
                using (var writer = new BinaryWriter(ms, new UTF8Encoding(false, true), true))
                using (var sha = SHA256.Create())
                {
                    WriteConnectionValue(writer, value);
                    writer.Flush();
                    ms.Position = 0;
                    return BitConverter.ToString(sha.ComputeHash(ms)).Replace("-", "").ToLowerInvariant();
                }
            }
        }
        /// <summary>
        /// Tagged encoding: 0 null, 1 string with BinaryWriter's length prefix, 2 bool, 3 int, 4
        /// long, 5 double as its raw bits (so 0.0 and -0.0 differ). Tag 6 is a dictionary with
        /// string keys in ordinal order, 7 any other sequence in iteration order, and 8 an object's
        /// public readable non-indexed properties in ordinal name order. String is tested before
        /// IEnumerable, and dictionary before sequence, because both also match the later checks.
        /// Any other value type throws.
        /// </summary>
        private static void WriteConnectionValue(BinaryWriter writer, object value)
        {
            if (value == null) { writer.Write((byte)0); return; }
            if (value is string s) { writer.Write((byte)1); writer.Write(s); return; }
            if (value is bool b) { writer.Write((byte)2); writer.Write(b); return; }
            if (value is int i) { writer.Write((byte)3); writer.Write(i); return; }
            if (value is long l) { writer.Write((byte)4); writer.Write(l); return; }
            if (value is double d) { writer.Write((byte)5); writer.Write(BitConverter.DoubleToInt64Bits(d)); return; }
            if (value is System.Collections.IDictionary dictionary)
            {
                writer.Write((byte)6);
                var keys = dictionary.Keys.Cast<object>().Select(k => k as string ?? throw new InvalidDataException("A connection proof key is not text.")).OrderBy(k => k, StringComparer.Ordinal).ToList();
                writer.Write(keys.Count);
                foreach (var key in keys) { writer.Write(key); WriteConnectionValue(writer, dictionary[key]); }
                return;
            }
            if (value is System.Collections.IEnumerable enumerable)
            {
                writer.Write((byte)7);
                var items = enumerable.Cast<object>().ToList();
                writer.Write(items.Count);
                foreach (var item in items) WriteConnectionValue(writer, item);
                return;
            }
            if (value.GetType().IsValueType) throw new InvalidDataException("A connection proof contains an unsupported value.");
            writer.Write((byte)8);
            var properties = value.GetType()
                .GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .OrderBy(p => p.Name, StringComparer.Ordinal).ToList();
            writer.Write(properties.Count);
            foreach (var p in properties) { writer.Write(p.Name); WriteConnectionValue(writer, p.GetValue(value)); }
        }

        private string ConnectionRevocationFile
        { get { return Path.Combine(root, "connection-revocations.json"); } }
        /// <summary>
        /// Digest of the reading's source file, version, capture profile, units and host year
        /// together with the one model entry. Id, SourceHash and geometry revision are left out, so
        /// later readings of the same saved file share a scope for that model even when their
        /// clashes differ. The model id must occur exactly once, and the version text is hashed
        /// too, so changing it changes every scope and revocation key.
        /// </summary>
        private static string ConnectionScope(CoordinationPackage header, string sourceId)
        {
            if (header == null || header.Models == null)
                throw new InvalidDataException("That saved model is unavailable.");
            var matches = header.Models.Where(m => m != null && m.Id == sourceId).ToList();
            if (matches.Count != 1)
                throw new InvalidDataException("That model is not uniquely identified in this reading.");
            return ConnectionDigest(new
            {
                Version = "Momentum remembered source lineage 2",
                FileName = header.FileName,
                SourceGuid = header.SourceGuid,
                SourceFileVersion = header.SourceFileVersion,
                CaptureProfile = header.CaptureProfile,
                SourceUnits = header.SourceUnits,
                HostYear = header.HostYear,
                Model = matches[0]
            });
        }
        /// <summary>
        /// Loads once and keeps the result. A missing file means no revocations. A present file
        /// must be at most 24 MiB, not JSON null, and hold only bare hashes or "v2-deny:" plus a
        /// hash. A failure leaves the field null, so the next call tries again.
        /// </summary>
        private void LoadConnectionRevocations()
        {
            if (connectionRevocations != null) return;
            List<string> saved = new List<string>();
            if (File.Exists(ConnectionRevocationFile))
            {
                if (new FileInfo(ConnectionRevocationFile).Length > 24L * 1024 * 1024)
                    throw new InvalidDataException("Saved connection choices are too large to read safely.");
                saved = JsonCodec.Read<List<string>>(File.ReadAllText(ConnectionRevocationFile));
                if (saved == null || saved.Any(v => !IsHash(v) && !VersionedConnectionChoice(v)))
                    throw new InvalidDataException("Saved connection choices could not be verified.");
            }
            connectionRevocations = new HashSet<string>(saved, StringComparer.Ordinal);
        }
        /// <summary>
        /// Because the scope is shared across readings, one revocation covers this source model and
        /// target in every reading with the same scope, not just one package.
        /// </summary>
        private string RevocationKey(string packageId, string sourceId, string targetKey)
        {
            return Hash(ConnectionScope(PackageHeader(packageId), sourceId) + "|" + targetKey);
        }
        private static bool VersionedConnectionChoice(string value)
        {
            return value != null && value.StartsWith("v2-deny:", StringComparison.Ordinal)
                && IsHash(value.Substring("v2-deny:".Length));
        }
        /// <summary>
        /// Only "v2-deny:" entries count here; bare hashes are handled by ConnectionCandidates,
        /// which refuses to run while any exist. Revocations must already be loaded.
        /// </summary>
        private bool ConnectionRevoked(string packageId, string sourceId, string targetKey)
        {
            var key = RevocationKey(packageId, sourceId, targetKey);
            return connectionRevocations.Contains("v2-deny:" + key);
        }
        /// <summary>
        /// Edits a copy of the set and returns without writing when nothing changed. The list is
        /// saved in ordinal order so the file content is the same for the same set, and the field
        /// is replaced only after a successful write.
        /// </summary>
        private void ChangeConnectionRevocation(string packageId, string sourceId, string targetKey, bool revoked)
        {
            Writable();
            LoadConnectionRevocations();
            if (string.IsNullOrWhiteSpace(targetKey))
                throw new InvalidDataException("Choose the Revit model whose connection is being changed.");
            var key = RevocationKey(packageId, sourceId, targetKey);
            var next = new HashSet<string>(connectionRevocations, StringComparer.Ordinal);
            if (revoked) next.Add("v2-deny:" + key); else next.Remove("v2-deny:" + key);
            if (next.SetEquals(connectionRevocations)) return;
            AtomicWrite(ConnectionRevocationFile, JsonCodec.Write(next.OrderBy(x => x, StringComparer.Ordinal).ToList()));
            connectionRevocations = next;
        }
        public void RevokeConnection(ModelBinding value)
        {
            if (value == null) throw new InvalidDataException("Choose the model connection to forget.");
            ChangeConnectionRevocation(value.PackageId, value.SourceModelId, value.TargetModelKey, true);
        }
        /// <summary>
        /// All bindings, from any stored reading, whose scope equals this model's scope. Bindings
        /// whose package is gone are skipped. ConnectionScope throws if a remaining binding's
        /// package no longer lists its source model exactly once.
        /// </summary>
        public List<ModelBinding> PreviousConnections(string packageId, string sourceId)
        {
            var scope = ConnectionScope(PackageHeader(packageId), sourceId);
            return bindings.Where(b => b != null && HasPackage(b.PackageId) && ConnectionScope(PackageHeader(b.PackageId), b.SourceModelId) == scope).Select(Clone).ToList();
        }
        /// <summary>
        /// Only complete live readings with the ClashListV2 profile, Id equal to both SourceHash
        /// and SourceVersion, and non-blank file name, source GUID and file version get proofs.
        /// </summary>
        private static bool ConnectionHeaderEligible(CoordinationPackage header)
        {
            return header != null && header.Complete && IsHash(header.Id) && header.Id == header.SourceHash && header.Id == header.SourceVersion &&
                LiveSnapshotIdentity.IsLive(header) && header.CaptureProfile == "ClashListV2" &&
                !string.IsNullOrWhiteSpace(header.FileName) && !string.IsNullOrWhiteSpace(header.SourceGuid) && !string.IsNullOrWhiteSpace(header.SourceFileVersion) && header.Models != null;
        }
        /// <summary>
        /// Size, last-write and creation ticks joined by "|". Rewriting or replacing a file almost
        /// always changes one of them, and a missing file throws.
        /// </summary>
        private static string FileStamp(string file)
        {
            var info = new FileInfo(file);
            if (!info.Exists) throw new InvalidDataException("A verified reading file is missing. Read the model again.");
            return info.Length + "|" + info.LastWriteTimeUtc.Ticks + "|" + info.CreationTimeUtc.Ticks;
        }
        private static bool ProofFilesUnchanged(ConnectionProof proof)
        {
            return proof.Stamps.All(p => FileStamp(p.Key) == p.Value);
        }
        /// <summary>
        /// Never waits for a proof. It starts a background build, or reports pending with null
        /// until the task finishes. An ineligible header gives null without pending. With eight
        /// cached entries, it evicts the least recently used finished one; if all eight are still
        /// running, it reports pending. Inputs are cloned here, so the task does not read the
        /// store's dictionaries. A failed task is dropped and its error thrown. A finished proof
        /// whose files changed since is dropped and started again, so that call reports pending.
        /// </summary>
        private ConnectionProof Proof(string packageId, out bool pending)
        {
            pending = false;
            if (!connectionProofs.TryGetValue(packageId, out var work))
            {
                var header = PackageHeader(packageId);
                if (!ConnectionHeaderEligible(header)) return null;
                if (connectionProofs.Count >= 8)
                {
                    var finished = connectionProofs
                        .Where(p => p.Value.Task.IsCompleted)
                        .OrderBy(p => p.Value.Used).FirstOrDefault();
                    // A default KeyValuePair from FirstOrDefault has a null Key, which means no
                    // cached task has finished yet.
                    if (finished.Key == null) { pending = true; return null; }
                    connectionProofs.Remove(finished.Key);
                }
                var manifest = readings.TryGetValue(packageId, out var reading) ? Clone(reading) : null;
                var package = packages.TryGetValue(packageId, out var stored) ? Clone(stored.Package) : null;
                string directory = ReadingDirectory(packageId), packageFile = Path.Combine(root, "packages", packageId + ".json");
                work = new ConnectionProofWork(); work.Used = ++connectionClock;
                work.Task = System.Threading.Tasks.Task.Run(async () => {
                    await connectionWorkers.WaitAsync().ConfigureAwait(false);
                    try { return BuildConnectionProof(header, manifest, package, directory, packageFile); }
                    finally { connectionWorkers.Release(); }
                });
                connectionProofs.Add(packageId, work);
            }
            // Each access stamps the entry, so frequently used proofs survive eviction.
            work.Used = ++connectionClock;
            if (!work.Task.IsCompleted) { pending = true; return null; }
            if (work.Task.IsFaulted)
            {
                connectionProofs.Remove(packageId);   // the next request verifies again
                throw new InvalidDataException("The saved model connection could not be verified. " + work.Task.Exception.GetBaseException().Message);
            }
            var result = work.Task.Result;
            if (!ProofFilesUnchanged(result))
            {
                connectionProofs.Remove(packageId);
                return Proof(packageId, out pending);
            }
            return result;
        }
        /// <summary>
        /// Reads the saved reading from disk and checks it still reproduces its identity. Each file
        /// is stamped before it is read, so changes during the build are caught at the end. It
        /// collects, per source model, one digest per clash of that clash's elements in that model.
        /// For a batched reading, the manifest on disk must digest like the in-memory one, each
        /// part must come from the same source with identical models, the clash count must equal
        /// IssueCount, and the recomputed identity must equal header.Id. For a whole package, its
        /// file is read again and validated.
        /// </summary>
        private static ConnectionProof BuildConnectionProof(CoordinationPackage header, ReadingManifest manifest, CoordinationPackage package, string directory, string packageFile)
        {
            var proof = new ConnectionProof();
            var identityRows = new Dictionary<string, string>(StringComparer.Ordinal);
            var sourceRows = header.Models.ToDictionary(m => m.Id, m => new List<string>(), StringComparer.Ordinal);
            var modelDigests = header.Models.ToDictionary(m => m.Id, ConnectionDigest, StringComparer.Ordinal);
            List<CoordinationIssue> small = new List<CoordinationIssue>();
            // Rejects null or deferred clashes and any whose SourceId TryAddCompat does not
            // accept. It stores each clash's single-clash identity digest under its SourceId.
            // Participants are grouped per model, and each group's digest covers the clash's
            // SourceId, Kind, NativeKey and those elements.
            Action<CoordinationIssue> add = issue =>
            {
                if (issue == null || issue.DetailsDeferred || !ConnectionDictionaryCompatibility.TryAddCompat(identityRows, issue.SourceId, LiveSnapshotIdentity.Compute(new CoordinationPackage { CaptureProfile = header.CaptureProfile, Issues = new List<CoordinationIssue> { issue } })))
                    throw new InvalidDataException("A saved clash is incomplete or repeated.");
                foreach (var elementGroup in issue.Participants.GroupBy(e => e.SourceModelId, StringComparer.Ordinal))
                {
                    if (!sourceRows.TryGetValue(elementGroup.Key, out var rows)) throw new InvalidDataException("A saved element names an unknown source model.");
                    rows.Add(ConnectionDigest(new { issue.SourceId, issue.Kind, issue.NativeKey, issue.DetailsDeferred, Elements = elementGroup.ToList() }));
                }
                // Full clashes are kept only for the single-pass live kind, whose identity is
                // computed over the whole package below.
                if (header.SourceKind == "NavisworksLive") small.Add(issue);
            };
            if (manifest != null)
            {
                var manifestFile = Path.Combine(directory, "manifest.json");
                proof.Stamps.Add(manifestFile, FileStamp(manifestFile));
                if (ConnectionDigest(JsonCodec.Read<ReadingManifest>(File.ReadAllText(manifestFile))) != ConnectionDigest(manifest))
                    throw new InvalidDataException("The saved reading manifest changed.");
                // Caps of 4,000 parts and 1,000,000 clashes bound the work of one background
                // build.
                if (manifest.Parts.Count > 4000 || header.IssueCount > 1000000)
                    throw new InvalidDataException("This reading is too large to reconnect automatically.");
                foreach (var part in manifest.Parts)
                {
                    var partFile = Path.Combine(directory, PartName(part.Index, ".json"));
                    proof.Stamps.Add(partFile, FileStamp(partFile));
                    var raw = ReadRawPart(directory, part);
                    if (!SameSource(header, raw) || raw.Models.Any(model => !modelDigests.TryGetValue(model.Id, out var digest) || digest != ConnectionDigest(model)))
                        throw new InvalidDataException("A saved batch belongs to a different source model.");
                    foreach (var issue in raw.Issues) add(issue);
                }
                if (identityRows.Count != header.IssueCount) throw new InvalidDataException("The saved reading is incomplete.");
                string reproduced;
                // Repeats both identity forms of ReadingIdentity: the whole-package live identity,
                // or the streamed hash of a version line, the header identity, and each SourceId
                // with its digest in ordinal order.
                if (header.SourceKind == "NavisworksLive")
                {
                    var smallPackage = Clone(header); smallPackage.Issues = small; reproduced = LiveSnapshotIdentity.Compute(smallPackage);
                }
                else using (var sha = System.Security.Cryptography.SHA256.Create())
                using (var cryptoStream = new System.Security.Cryptography.CryptoStream(Stream.Null, sha, System.Security.Cryptography.CryptoStreamMode.Write))
                using (var writer = new StreamWriter(cryptoStream, new UTF8Encoding(false)))
                {
                    writer.WriteLine("Momentum complete batched reading v1");
                    writer.WriteLine(LiveSnapshotIdentity.Compute(header));
                    foreach (var row in identityRows.OrderBy(r => r.Key, StringComparer.Ordinal)) { writer.WriteLine(row.Key); writer.WriteLine(row.Value); }
                    writer.Flush(); cryptoStream.FlushFinalBlock(); reproduced = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                }
                if (reproduced != header.Id) throw new InvalidDataException("The saved reading content does not match its verified identity.");
            }
            else
            {
                if (package == null) throw new InvalidDataException("The saved reading is unavailable.");
                proof.Stamps.Add(packageFile, FileStamp(packageFile));
                var stored = JsonCodec.Read<PackageRecord>(File.ReadAllText(packageFile));
                ValidatePackage(stored.Package, false);
                if (stored.Package.Id != header.Id) throw new InvalidDataException("The saved reading identity changed.");
                foreach (var issue in stored.Package.Issues) add(issue);
            }
            // Models without any elements in the saved clashes get no entry, so they can never be
            // matched. The rows are sorted before hashing, so clash order does not affect the
            // result.
            foreach (var model in header.Models)
            {
                var rows = sourceRows[model.Id];
                if (rows.Count > 0)
                    proof.Sources.Add(model.Id, Hash(ConnectionScope(header, model.Id) + "|" + string.Join("\n", rows.OrderBy(r => r, StringComparer.Ordinal))));
            }
            if (!ProofFilesUnchanged(proof))
                throw new InvalidDataException("The saved reading changed during verification.");
            return proof;
        }
        /// <summary>
        /// Suggests, per source model, an earlier target known to have had the same content.
        /// Nothing is suggested while legacy bare-hash revocations exist. Prior bindings with the
        /// same scope that are not revoked are kept, the newest per target key, and no more than
        /// eight readings in total. A model gets a candidate only when exactly one target key has a
        /// prior reading whose proof hash for that model equals the current one. Example: matching
        /// bindings to targets A and B give none, and a match to A alone gives A.
        /// </summary>
        public List<ConnectionCandidate> ConnectionCandidates(string packageId, out bool pending)
        {
            Writable();
            LoadConnectionRevocations();
            pending = false;
            if (connectionRevocations.Any(IsHash))
                throw new InvalidOperationException("Earlier saved connection rejections need review. Automatic reconnection is paused to preserve those choices. Match this model manually.");
            var header = PackageHeader(packageId);
            if (!ConnectionHeaderEligible(header)) return new List<ConnectionCandidate>();
            var history = header.Models.ToDictionary(m => m.Id, m => PreviousConnections(packageId, m.Id)
                .Where(b => !ConnectionRevoked(b.PackageId, b.SourceModelId, b.TargetModelKey))
                .GroupBy(b => b.TargetModelKey, StringComparer.Ordinal).Select(g => g.OrderByDescending(b => b.ConfirmedUtc, StringComparer.Ordinal).First()).ToList(), StringComparer.Ordinal);
            var neededReadings = new HashSet<string>(history.Values.SelectMany(g => g).Select(b => b.PackageId).Concat(new[] { packageId }), StringComparer.Ordinal);
            if (neededReadings.Count > 8)
                throw new InvalidOperationException("These saved connections span too many older readings to verify together. Match this model once to refresh its connection.");
            // Proof may throw when verification fails; a null proof returns an empty list, with
            // pending telling whether a build is still running.
            var proof = Proof(packageId, out pending); var candidates = new List<ConnectionCandidate>();
            if (proof == null) return candidates;
            foreach (var source in header.Models)
            {
                if (!proof.Sources.TryGetValue(source.Id, out var sourceHash)) continue;
                var matches = new List<ModelBinding>();
                var candidateHistory = history[source.Id];
                // Models with more than eight distinct earlier targets are skipped rather than
                // checked one by one.
                if (candidateHistory.Count > 8) continue;
                foreach (var old in candidateHistory)
                {
                    if (ConnectionRevoked(old.PackageId, old.SourceModelId, old.TargetModelKey)) continue;
                    var priorProof = Proof(old.PackageId, out var priorPending); pending |= priorPending;
                    if (priorProof != null && priorProof.Sources.TryGetValue(old.SourceModelId, out var priorHash) && priorHash == sourceHash) matches.Add(old);
                }
                // Once any proof is pending, this and all later models are skipped, and the list
                // is emptied at the end.
                if (pending) continue;
                if (matches.Select(b => b.TargetModelKey).Distinct(StringComparer.Ordinal).Count() != 1) continue;
                var chosen = matches.OrderByDescending(b => b.ConfirmedUtc, StringComparer.Ordinal).First();
                // Fingerprint ties the suggestion to both the content hash and the exact earlier
                // binding, so a change to either gives a different value.
                candidates.Add(new ConnectionCandidate { PackageId = packageId, SourceModelId = source.Id,
                    TargetModelKey = chosen.TargetModelKey, PreviousPackageId = chosen.PackageId,
                    PreviousTargetClientId = chosen.TargetClientId, AllowNumericIds = chosen.AllowNumericIds,
                    Fingerprint = Hash(sourceHash + "|" + ConnectionDigest(chosen)) });
            }
            // Do not mask an unfinished proof as a simple no-match state.
            return pending ? new List<ConnectionCandidate>() : candidates;
        }
        /// <summary>
        /// True while any cached proof build has not finished.
        /// </summary>
        internal bool HasPendingConnectionProofs()
        {
            return connectionProofs.Values.Any(p => !p.Task.IsCompleted);
        }
    }
}
