/*
 * Receives large live readings in numbered batches and serves them back in pages. BeginReading
 * opens a transfer, AppendReading stores each batch in order as a part file plus an index of
 * summary rows, and CommitReading computes the identity and moves the staging folder to
 * readings/<identity>; AbortReading discards it. Reads go through Index, which checks every index
 * against the manifest checksum, overlays saved review heads and caches one reading's rows.
 * ReadPage filters, sorts and fills a page up to a 4 MiB budget, and loads details from part
 * files. Review changes to batched clashes are saved per clash under reviews/. Streaming export
 * and report fetch pages with the review revision, so a change made between pages stops them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ZenvoFen.Companion.Shared;
namespace ZenvoFen.Companion
{
    public sealed partial class LocalStore
    {
        private string ReadingDirectory(string id) { return Path.Combine(root, "readings", id); }
        /// <summary>
        /// Eight-digit zero-padded part number plus suffix: part 7 with ".json" gives
        /// "00000007.json".
        /// </summary>
        private static string PartName(int part, string suffix) { return part.ToString("D8", CultureInfo.InvariantCulture) + suffix; }
        /// <summary>
        /// Part 7, item 12 gives "00000007-012.json"; D3 pads to at least three digits.
        /// </summary>
        private static string ReviewName(ReadingRow row) { return row.Part.ToString("D8", CultureInfo.InvariantCulture) + "-" + row.Item.ToString("D3", CultureInfo.InvariantCulture) + ".json"; }
        /// <summary>
        /// Light copy used by index rows and page fallbacks. Notes, camera and element details are
        /// dropped, and participants shrink to one reference per distinct source model, enough for
        /// the model filter in ReadPage.
        /// </summary>
        private static CoordinationIssue Summary(CoordinationIssue i)
        {
            return new CoordinationIssue { Id = i.Id, PackageId = i.PackageId, SourceId = i.SourceId, Title = i.Title,
                TestName = i.TestName, GroupPath = i.GroupPath, Kind = i.Kind, OriginalStatus = i.OriginalStatus,
                Status = i.Status, Revision = i.Revision, Assignee = i.Assignee, CameraDeferred = i.CameraDeferred,
                Participants = i.Participants.Select(p => p.SourceModelId).Distinct()
                    .Select(id => new ElementReference { SourceModelId = id }).ToList() };
        }
        /// <summary>
        /// Each folder named by a hash must hold a manifest of at most 24 MiB. Its header Id must
        /// match the folder, the header must be Complete, the parts must be numbered 0..n-1 with
        /// counts from 1 to MaxIssues and hash digests, and the counts must add up to IssueCount.
        /// Folders with other names are skipped. Any failure throws into the constructor, which
        /// sets ReadError. Part files are checked later, when read.
        /// </summary>
        private void LoadBatchedReadings()
        {
            var readingsFolder = Path.Combine(root, "readings");
            Directory.CreateDirectory(readingsFolder);
            foreach (var dir in Directory.GetDirectories(readingsFolder))
            {
                var id = Path.GetFileName(dir);
                if (!IsHash(id)) continue;
                var file = Path.Combine(dir, "manifest.json");
                if (!File.Exists(file)) throw new InvalidDataException("A completed reading has no manifest.");
                if (new FileInfo(file).Length > 24L * 1024 * 1024) throw new InvalidDataException("A reading manifest is too large.");
                var manifest = JsonCodec.Read<ReadingManifest>(File.ReadAllText(file));
                if (manifest?.Header?.Id != id || !manifest.Header.Complete || manifest.Parts == null ||
                    manifest.Parts.Where((p, n) => p.Index != n || p.Count < 1 || p.Count > BatchLimits.MaxIssues || !IsHash(p.Digest) || !IsHash(p.IndexDigest)).Any() ||
                    manifest.Parts.Sum(p => p.Count) != manifest.Header.IssueCount)
                    throw new InvalidDataException("A completed reading manifest is incomplete.");
                LiveSnapshotIdentity.ValidateCaptureProfile(manifest.Header);
                readings.Add(id, manifest);
            }
        }
        /// <summary>
        /// The header must be live, carry a geometry revision and file name, list at most 1,000
        /// models and no clashes. At most four transfers may be open. It returns a new id whose
        /// staging folder is staging/&lt;id&gt;, and the stored header stays incomplete until
        /// commit.
        /// </summary>
        public string BeginReading(CoordinationPackage header)
        {
            Writable();
            if (header == null || !LiveSnapshotIdentity.IsLive(header) || string.IsNullOrWhiteSpace(header.SourceGeometryRevision) || string.IsNullOrWhiteSpace(header.FileName) ||
                header.Models == null || header.Models.Count > 1000 || header.Issues == null || header.Issues.Count != 0)
                throw new InvalidDataException("The open model's reading details are incomplete.");
            LiveSnapshotIdentity.ValidateCaptureProfile(header);
            if (transfers.Count >= 4) throw new InvalidOperationException("Several readings are already in progress. Finish or cancel one first.");
            var transfer = Guid.NewGuid().ToString("N"); var staging = Path.Combine(root, "staging", transfer);
            Directory.CreateDirectory(staging);
            var summary = Clone(header); summary.Issues.Clear(); summary.Complete = false;
            transfers.Add(transfer, new Transfer { Directory = staging, Manifest = new ReadingManifest { Header = summary } });
            return transfer;
        }
        /// <summary>
        /// An unknown id throws. A transfer idle for over 30 minutes since its last append is
        /// aborted, which deletes its staging folder, and then the call throws.
        /// </summary>
        private Transfer FindTransfer(string id)
        {
            if (string.IsNullOrEmpty(id) || !transfers.TryGetValue(id, out var t))
                throw new InvalidOperationException("This reading is no longer pending. Read the model again.");
            if (DateTime.UtcNow - t.Updated > TimeSpan.FromMinutes(30))
            {
                AbortReading(id);
                throw new InvalidOperationException("The reading paused for too long. Read the model again.");
            }
            return t;
        }
        /// <summary>
        /// All identity fields of the source must match; only the file name ignores case.
        /// </summary>
        private static bool SameSource(CoordinationPackage a, CoordinationPackage b)
        {
            return string.Equals(a.FileName, b.FileName, StringComparison.OrdinalIgnoreCase) &&
                a.SourceGuid == b.SourceGuid && a.SourceFileVersion == b.SourceFileVersion &&
                a.SourceGeometryRevision == b.SourceGeometryRevision && a.SourceUnits == b.SourceUnits && a.HostYear == b.HostYear &&
                a.CaptureProfile == b.CaptureProfile;
        }
        /// <summary>
        /// Batches must arrive in order. batchIndex equal to the parts count appends. A lower index
        /// is a retry, accepted unchanged only when its Id equals the stored part digest, and a
        /// higher one is refused. Each batch is validated as incoming, must come from the header's
        /// source, and may not repeat a SourceId or change a known model. Example: with parts 0 and
        /// 1 stored, index 2 is appended and replies 3, index 1 resent replies 2, and index 3 is
        /// refused.
        /// </summary>
        public WireResponse AppendReading(string transferId, int batchIndex, CoordinationPackage batch)
        {
            Writable();
            var t = FindTransfer(transferId);
            if (t.Committing || t.Aborted) throw new InvalidOperationException("This reading is already completing or cancelled.");
            if (batch == null || batch.SourceKind != "NavisworksLive" || batch.Issues == null || batch.Issues.Count < 1 || batch.Issues.Count > BatchLimits.MaxIssues ||
                Encoding.UTF8.GetByteCount(JsonCodec.Write(batch)) > BatchLimits.MaxBytes) throw new InvalidDataException("This batch is too large. Momentum must send a smaller batch.");
            ValidatePackage(batch, true);
            if (!SameSource(t.Manifest.Header, batch)) throw new InvalidDataException("The model changed between batches. The previous reading is unchanged.");
            if (batchIndex < 0 || batchIndex > t.Manifest.Parts.Count) throw new InvalidDataException("A batch is missing. Retry the expected batch.");
            if (batchIndex < t.Manifest.Parts.Count)
            {
                if (t.Manifest.Parts[batchIndex].Digest != batch.Id) throw new InvalidDataException("A repeated batch contains different clashes.");
                t.Updated = DateTime.UtcNow; return new WireResponse { Success = true, TransferId = transferId, NextBatchIndex = t.Manifest.Parts.Count, Total = t.Rows.Count };
            }
            if (batch.Issues.Any(i => t.Rows.ContainsKey(i.SourceId))) throw new InvalidDataException("A clash appears in more than one batch. Nothing was published.");
            var models = t.Manifest.Header.Models.ToDictionary(m => m.Id, m => m, StringComparer.Ordinal);
            foreach (var model in batch.Models)
            {
                if (models.TryGetValue(model.Id, out var existing) && JsonCodec.Write(existing) != JsonCodec.Write(model))
                    throw new InvalidDataException("A model differs between batches.");
                models[model.Id] = model;
            }
            if (models.Count > 1000) throw new InvalidDataException("The model list cannot be represented safely.");
            // Item is the clash's position in this batch. Digest is the single-clash identity that
            // ReadingIdentity and BuildConnectionProof hash again later.
            var rows = batch.Issues.Select((i, n) => new ReadingRow { Part = batchIndex, Item = n, Summary = Summary(i),
                Digest = LiveSnapshotIdentity.Compute(new CoordinationPackage { CaptureProfile = batch.CaptureProfile, Issues = new List<CoordinationIssue> { i } }) }).ToList();
            // Both files are written before any in-memory change, so after a failed write the same
            // index can be retried.
            AtomicWrite(Path.Combine(t.Directory, PartName(batchIndex, ".json")), JsonCodec.Write(batch));
            var indexJson = JsonCodec.Write(rows); AtomicWrite(Path.Combine(t.Directory, PartName(batchIndex, ".index.json")), indexJson);
            foreach (var row in rows) t.Rows.Add(row.Summary.SourceId, row);
            t.Manifest.Header.Models = models.Values.Select(Clone).ToList();
            foreach (var model in models.Values)
                if (!t.Manifest.Evidence.Any(e => e.SourceModelId == model.Id))
                    t.Manifest.Evidence.Add(new ModelIdentityEvidence { SourceModelId = model.Id });
            // Elements without a unique id but with a numeric id add one to NumericCount per
            // occurrence. Distinct unique ids are kept up to 400 per model and 4,000 per transfer.
            // Once an id does not fit, Complete becomes false, and while it is false UniqueIdCount
            // reports one more than the kept ids, a sign that more exist. Example: a model with
            // 400 kept ids that meets a new one reports 401 and keeps 400.
            foreach (var e in batch.Issues.SelectMany(i => i.Participants))
            {
                var evidence = t.Manifest.Evidence.First(x => x.SourceModelId == e.SourceModelId);
                if (string.IsNullOrWhiteSpace(e.RevitUniqueId))
                { if (!string.IsNullOrWhiteSpace(e.RevitElementId)) evidence.NumericCount++; continue; }
                if (!t.Evidence.TryGetValue(e.SourceModelId, out var ids)) t.Evidence[e.SourceModelId] = ids = new HashSet<string>(StringComparer.Ordinal);
                if (!ids.Contains(e.RevitUniqueId))
                {
                    if (ids.Count < 400 && t.EvidenceCount < 4000) { ids.Add(e.RevitUniqueId); t.EvidenceCount++; } else evidence.Complete = false;
                }
                evidence.UniqueIdCount = ids.Count + (evidence.Complete ? 0 : 1);
                evidence.UniqueIds = ids.ToList();
            }
            // The part is recorded last. IndexDigest hashes the exact index text written, which
            // Index checks when reading.
            t.Manifest.Parts.Add(new ReadingPart { Index = batchIndex, Count = batch.Issues.Count, Digest = batch.Id, IndexDigest = Hash(indexJson) });
            t.Updated = DateTime.UtcNow;
            return new WireResponse { Success = true, TransferId = transferId, NextBatchIndex = t.Manifest.Parts.Count, Total = t.Rows.Count };
        }
        /// <summary>
        /// A repeat for a committed transfer with the same counts returns the remembered header.
        /// Otherwise, every batch and clash must have arrived. Committing blocks appends and defers
        /// aborts while the identity is computed; prepare receives that step so the caller can run
        /// it, and beforePublish runs just before publishing. If an abort arrived meanwhile, the
        /// finally block performs it and the commit throws. If the identity is already stored,
        /// staging is discarded and the existing header returned. Otherwise the manifest is
        /// written, the folder moved and the reading registered.
        /// </summary>
        public CoordinationPackage CommitReading(string transferId, int expectedBatches, int expectedIssues, Action<Action> prepare = null, Action beforePublish = null)
        {
            Writable();
            if (completedTransfers.TryGetValue(transferId ?? "", out var committed))
            { if (committed.IssueCount != expectedIssues || completedBatchCounts[transferId] != expectedBatches) throw new InvalidDataException("This reading was already completed with different batch counts."); return Clone(committed); }
            var t = FindTransfer(transferId);
            if (t.Manifest.Parts.Count != expectedBatches || t.Rows.Count != expectedIssues) throw new InvalidDataException("Some batches are missing. The previous reading is unchanged.");
            if (t.Committing || t.Aborted) throw new InvalidOperationException("This reading is already completing or cancelled.");
            t.Committing = true; string identity = null; var header = t.Manifest.Header;
            Action hash = () => identity = ReadingIdentity(t, expectedIssues);
            try
            {
                if (prepare == null) hash(); else prepare(hash);
                if (beforePublish != null) beforePublish();
                if (t.Aborted) throw new InvalidOperationException("This reading was cancelled. The previous reading is unchanged.");
            }
            finally { t.Committing = false; if (t.Aborted) AbortReading(transferId); }
            header.Id = header.SourceHash = header.SourceVersion = identity; header.Complete = true;
            header.IssueCount = expectedIssues; header.Issues.Clear();
            if (HasPackage(identity)) { var existing = PackageHeader(identity); AbortReading(transferId); RememberCommit(transferId, existing, expectedBatches); return existing; }
            AtomicWrite(Path.Combine(t.Directory, "manifest.json"), JsonCodec.Write(t.Manifest));
            Directory.CreateDirectory(Path.Combine(root, "readings"));
            Directory.Move(t.Directory, ReadingDirectory(identity));
            readings.Add(identity, t.Manifest); transfers.Remove(transferId); AdvanceReviewRevision();
            RememberCommit(transferId, header, expectedBatches);
            return Clone(header);
        }
        /// <summary>
        /// Sorts the models by id first, so the model order of the batches does not matter. For up
        /// to 5,000 clashes, the whole reading is rebuilt from the staged parts while the estimate
        /// stays under 24 MiB; that estimate is header JSON plus 65,536, plus each clash's JSON and
        /// one byte. If it fits, the identity is computed as for a single live package and the kind
        /// set to match. Otherwise a SHA-256 is streamed over a version line, the header identity,
        /// and each SourceId and digest in ordinal order, and the kind is set to batched.
        /// </summary>
        private static string ReadingIdentity(Transfer t, int expectedIssues)
        {
            var header = t.Manifest.Header;
            header.Models = header.Models.OrderBy(m => m.Id, StringComparer.Ordinal).ToList();
            string expectedId = null;
            if (expectedIssues <= 5000)
            {
                var small = Clone(header); long size = Encoding.UTF8.GetByteCount(JsonCodec.Write(small)) + 65536; bool collect = true;
                foreach (var part in t.Manifest.Parts)
                {
                    foreach (var issue in ReadRawPart(t.Directory, part).Issues)
                    {
                        size += Encoding.UTF8.GetByteCount(JsonCodec.Write(issue)) + 1;
                        if (size >= 24L * 1024 * 1024) { collect = false; break; }
                        small.Issues.Add(issue);
                    }
                    if (!collect) break;
                }
                if (collect) expectedId = LiveSnapshotIdentity.Compute(small);
            }
            if (expectedId != null) { header.SourceKind = "NavisworksLive"; return expectedId; }
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var cryptoStream = new System.Security.Cryptography.CryptoStream(Stream.Null, sha, System.Security.Cryptography.CryptoStreamMode.Write))
            using (var writer = new StreamWriter(cryptoStream, new UTF8Encoding(false)))
            {
                writer.WriteLine("Momentum complete batched reading v1");
                writer.WriteLine(LiveSnapshotIdentity.Compute(header));
                foreach (var row in t.Rows.Values.OrderBy(r => r.Summary.SourceId, StringComparer.Ordinal)) { writer.WriteLine(row.Summary.SourceId); writer.WriteLine(row.Digest); }
                writer.Flush(); cryptoStream.FlushFinalBlock();
                expectedId = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            }
            header.SourceKind = "NavisworksLiveBatched"; return expectedId;
        }
        /// <summary>
        /// When 64 transfers are remembered, the first key the dictionary enumerates is dropped
        /// from both maps before the new entry is added.
        /// </summary>
        private void RememberCommit(string id, CoordinationPackage header, int batches)
        {
            if (completedTransfers.Count >= 64) { var first = completedTransfers.Keys.First(); completedTransfers.Remove(first); completedBatchCounts.Remove(first); }
            completedTransfers[id] = Clone(header); completedBatchCounts[id] = batches;
        }
        /// <summary>
        /// Unknown ids are ignored. During a commit it only sets Aborted. Otherwise it removes the
        /// transfer and deletes its folder, but only after checking that the folder lies directly
        /// under staging and is named after the id.
        /// </summary>
        public void AbortReading(string id)
        {
            if (!transfers.TryGetValue(id ?? "", out var t)) return;
            if (t.Committing) { t.Aborted = true; return; }
            transfers.Remove(id); var full = Path.GetFullPath(t.Directory); var parent = Path.GetFullPath(Path.Combine(root, "staging"));
            if (!full.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || Path.GetFileName(full) != id) throw new InvalidDataException("Unexpected staging path.");
            if (Directory.Exists(full)) Directory.Delete(full, true);
        }
        /// <summary>
        /// The part file must be within MaxBytes, pass stored validation, and match the manifest's
        /// digest and count, so a changed part cannot be served.
        /// </summary>
        private static CoordinationPackage ReadRawPart(string directory, ReadingPart part)
        {
            var file = Path.Combine(directory, PartName(part.Index, ".json"));
            if (new FileInfo(file).Length > BatchLimits.MaxBytes) throw new InvalidDataException("A stored batch exceeds its size limit.");
            var package = JsonCodec.Read<CoordinationPackage>(File.ReadAllText(file)); ValidatePackage(package, false);
            if (package.Id != part.Digest || package.Issues.Count != part.Count) throw new InvalidDataException("A stored batch does not match its manifest.");
            return package;
        }
        /// <summary>
        /// Returns the cached rows for the same id; those row objects are updated in place by
        /// UpdateBatchedIssue. Each index file must be at most 4 MiB, match its saved checksum, and
        /// list rows in item order with hash digests and SourceIds. Ids are derived as
        /// Hash(readingId + "|" + SourceId). Saved review heads then set status, revision and
        /// assignee, and each review file must name a row and carry that row's file name. An
        /// unknown id returns an empty list without touching the cache.
        /// </summary>
        private List<ReadingRow> Index(string id)
        {
            if (cachedReading == id) return cachedRows;
            if (!readings.TryGetValue(id, out var manifest)) return new List<ReadingRow>();
            var rows = new List<ReadingRow>();
            foreach (var part in manifest.Parts)
            {
                var file = Path.Combine(ReadingDirectory(id), PartName(part.Index, ".index.json"));
                if (new FileInfo(file).Length > 4194304) throw new InvalidDataException("A stored index exceeds its size limit.");
                var text = File.ReadAllText(file); if (Hash(text) != part.IndexDigest) throw new InvalidDataException("A reading index does not match its saved checksum.");
                var loaded = JsonCodec.Read<List<ReadingRow>>(text);
                if (loaded == null || loaded.Count != part.Count || loaded.Where((r, n) => r == null || r.Part != part.Index || r.Item != n || !IsHash(r.Digest) || string.IsNullOrWhiteSpace(r.Summary?.SourceId)).Any())
                    throw new InvalidDataException("A reading index is incomplete.");
                foreach (var row in loaded) { row.Summary.Id = Hash(id + "|" + row.Summary.SourceId); row.Summary.PackageId = id; rows.Add(row); }
            }
            var reviewDirectory = Path.Combine(ReadingDirectory(id), "reviews");
            var byId = rows.ToDictionary(r => r.Summary.Id, StringComparer.Ordinal);
            if (Directory.Exists(reviewDirectory))
                foreach (var file in Directory.GetFiles(reviewDirectory, "*.json"))
                {
                    var head = ReadReviewHead(file);
                    if (!byId.TryGetValue(head.IssueId, out var row) || head.PackageId != id || Path.GetFileName(file) != ReviewName(row))
                        throw new InvalidDataException("A review has no matching clash.");
                    row.Summary.Status = head.Status; row.Summary.Revision = head.Revision; row.Summary.Assignee = head.Assignee;
                }
            // The cache is replaced only after every check passed, so a failed load keeps serving
            // the previous reading.
            cachedRows = rows.OrderBy(r => r.Summary.SourceId, StringComparer.Ordinal).ToList();
            cachedIds = cachedRows.ToDictionary(r => r.Summary.Id, StringComparer.Ordinal);
            cachedReading = id; return cachedRows;
        }
        /// <summary>
        /// Looks in the cached reading first, then loads each reading's index in turn, each load
        /// replacing the cache, until the issue id is found. A miss therefore reads every reading's
        /// indexes.
        /// </summary>
        private ReadingRow FindBatched(string issueId, out string packageId)
        {
            packageId = null; if (string.IsNullOrEmpty(issueId)) return null;
            if (cachedIds != null && cachedIds.TryGetValue(issueId, out var cached)) { packageId = cachedReading; return cached; }
            foreach (var id in readings.Keys.ToArray())
            {
                Index(id);
                if (cachedIds.TryGetValue(issueId, out var row)) { packageId = id; return row; }
            }
            return null;
        }
        /// <summary>
        /// With a pageCache, parts already read are reused across rows, up to four, and the first
        /// enumerated key is evicted when full. Without one, every call reads the part file again.
        /// </summary>
        private CoordinationIssue LoadIssue(string id, ReadingRow row, Dictionary<int, CoordinationPackage> pageCache = null)
        {
            if (pageCache == null || !pageCache.TryGetValue(row.Part, out var raw))
            {
                detailPartReads++;
                raw = ReadRawPart(ReadingDirectory(id), readings[id].Parts[row.Part]);
                if (pageCache != null)
                {
                    if (pageCache.Count >= 4) pageCache.Remove(pageCache.Keys.First());
                    pageCache[row.Part] = raw;
                }
            }
            return LoadIssueFromPart(id, row, raw);
        }
        /// <summary>
        /// The batch clash must carry the row's SourceId. Its Id and PackageId are set from the
        /// reading, and a saved review, if any, replaces status, revision, assignee and notes.
        /// </summary>
        private CoordinationIssue LoadIssueFromPart(string id, ReadingRow row, CoordinationPackage raw)
        {
            var issue = Clone(raw.Issues[row.Item]);
            if (issue.SourceId != row.Summary.SourceId) throw new InvalidDataException("A clash index does not match its batch.");
            issue.PackageId = id; issue.Id = Hash(id + "|" + issue.SourceId);
            var review = Path.Combine(ReadingDirectory(id), "reviews", ReviewName(row));
            if (File.Exists(review))
            {
                var saved = ReadReview(review); if (saved.Issue.Id != issue.Id) throw new InvalidDataException("A review has a different clash identity.");
                ApplyReview(issue, saved.Issue);
            }
            return issue;
        }
        /// <summary>
        /// Groups rows by part so each part file is read once; groups come in order of their first
        /// position. After each clash is loaded, the page is cut to the longest prefix whose sizes
        /// fit the budget. Positions not yet loaded count as size zero, and cut positions are never
        /// loaded. Only the first clash may become a summary with DetailsDeferred when it alone is
        /// too large. Example: budget 1,000 with sizes 400, 500, 300 keeps two clashes (900 bytes).
        /// </summary>
        private List<CoordinationIssue> ReadBatchedPage(string id, List<ReadingRow> selected, int byteBudget)
        {
            var result = new CoordinationIssue[selected.Count];
            var sizes = new int[selected.Count];
            int selectedCount = selected.Count;
            foreach (var group in selected.Select((row, position) => new { row, position })
                .GroupBy(p => p.row.Part))
            {
                // Later groups start even further on, so once this one is cut off, no later group
                // can add to the page.
                if (group.First().position >= selectedCount) break;
                detailPartReads++;
                var raw = ReadRawPart(ReadingDirectory(id), readings[id].Parts[group.Key]);
                foreach (var item in group)
                {
                    if (item.position >= selectedCount) continue;
                    var issue = LoadIssueFromPart(id, item.row, raw);
                    int size = Encoding.UTF8.GetByteCount(JsonCodec.Write(issue));
                    if (item.position == 0 && size > byteBudget)
                    {
                        issue = Summary(issue); issue.DetailsDeferred = true;
                        size = Encoding.UTF8.GetByteCount(JsonCodec.Write(issue));
                        if (size > byteBudget) throw new InvalidDataException("The clash summary exceeds the page budget.");
                    }
                    result[item.position] = issue;
                    sizes[item.position] = size;
                    int bytes = 0, newCount = selectedCount;
                    for (int resultIndex = 0; resultIndex < selectedCount; resultIndex++)
                    {
                        if (sizes[resultIndex] > byteBudget - bytes) { newCount = resultIndex; break; }
                        bytes += sizes[resultIndex];
                    }
                    for (int clear = newCount; clear < selectedCount; clear++)
                    {
                        result[clear] = null;
                        sizes[clear] = 0;
                    }
                    selectedCount = newCount;
                }
            }
            if (result.Take(selectedCount).Any(i => i == null)) throw new InvalidDataException("A clash page could not be read completely.");
            return result.Take(selectedCount).ToList();
        }
        /// <summary>
        /// Reads only the first line, up to 8,192 characters, so Index can get status fields
        /// without parsing notes. Both ids must be hashes and the revision at least 1.
        /// </summary>
        private static ReadingReviewHead ReadReviewHead(string path)
        {
            using (var reader = new StreamReader(path, Encoding.UTF8)) return ReadReviewHead(reader);
        }
        private static ReadingReviewHead ReadReviewHead(StreamReader reader)
        {
            var json = new StringBuilder(); int c;
            while ((c = reader.Read()) != -1 && c != '\n') { if (json.Length >= 8192) throw new InvalidDataException("A saved review header is too large."); json.Append((char)c); }
            var head = JsonCodec.Read<ReadingReviewHead>(json.ToString());
            if (!IsHash(head?.IssueId) || !IsHash(head.PackageId) || head.Revision < 1) throw new InvalidDataException("A saved review has an invalid identity.");
            return head;
        }
        /// <summary>
        /// The rest of the file after the head line is the full review. Its clash id, package id,
        /// revision, status and assignee must agree with the head, and it must have an Operations
        /// map.
        /// </summary>
        private static ReadingReview ReadReview(string path)
        {
            if (new FileInfo(path).Length > 24L * 1024 * 1024) throw new InvalidDataException("A saved review is too large.");
            using (var reader = new StreamReader(path, Encoding.UTF8))
            {
                var head = ReadReviewHead(reader);
                var review = JsonCodec.Read<ReadingReview>(reader.ReadToEnd());
                if (review?.Issue?.Id != head.IssueId || review.Issue.PackageId != head.PackageId || review.Issue.Revision != head.Revision || review.Issue.Status != head.Status || review.Issue.Assignee != head.Assignee || review.Operations == null)
                    throw new InvalidDataException("A saved review has a different clash identity or revision.");
                return review;
            }
        }
        /// <summary>
        /// With notes false, only the head fields are copied, which keeps the cached summary rows
        /// small.
        /// </summary>
        private static void ApplyReview(CoordinationIssue issue, CoordinationIssue review, bool notes = true)
        {
            issue.Status = review.Status; issue.Revision = review.Revision; issue.Assignee = review.Assignee;
            if (notes) issue.Notes = review.Notes ?? new List<ReviewNote>();
        }
        private CoordinationIssue GetBatchedIssue(string id) { var row = FindBatched(id, out var packageId); return row == null ? null : LoadIssue(packageId, row); }
        /// <summary>
        /// A full package only for up to 5,000 clashes and within the size limit. The shared part
        /// cache means sorted rows from one part reuse a single read.
        /// </summary>
        private CoordinationPackage BatchedPackage(string id)
        {
            if (!readings.TryGetValue(id ?? "", out var r)) return null;
            if (r.Header.IssueCount > 5000) throw new InvalidOperationException("This reading is available in pages. Update Momentum and ForgeFab to browse every clash.");
            var package = Clone(r.Header); var cache = new Dictionary<int, CoordinationPackage>(); package.Issues = Index(id).Select(row => LoadIssue(id, row, cache)).ToList();
            if (Encoding.UTF8.GetByteCount(JsonCodec.Write(package)) > 25100288) throw new InvalidOperationException("This reading is available in pages. Update Momentum and ForgeFab.");
            return package;
        }
        /// <summary>
        /// Serves one page for a whole package or a batched reading. Rows are filtered by text and
        /// source model, then sorted by test name, group path, title in natural order, and
        /// SourceId. Status counts are taken before the status filter. The page budget is 4 MiB
        /// minus the serialized response and a 64 KiB margin.
        /// </summary>
        public WireResponse ReadPage(WireRequest request)
        {
            if (request == null || request.Offset < 0 || request.PageSize < 0 || request.PageSize > 250) throw new InvalidDataException("Invalid clash page.");
            // Zero skips the check, so a new browse can start at any time; later pages repeat the
            // returned revision and fail once a review changes.
            if (request.ReviewRevision != 0 && request.ReviewRevision != reviewRevision) throw new InvalidOperationException("The review changed. Refresh the list before continuing.");
            var package = PackageHeader(request.PackageId);
            if (package == null) throw new InvalidOperationException("That reading is no longer available.");
            bool batched = readings.ContainsKey(package.Id);
            // Whole-package clashes become rows whose Item is their index in Issues, so the loop
            // below can read them back.
            var filtered = (batched ? Index(package.Id) : packages[package.Id].Package.Issues.Select((i, n) => new ReadingRow { Item = n, Summary = Summary(i) }).OrderBy(r => r.Summary.SourceId, StringComparer.Ordinal).ToList())
                .Where(r => string.IsNullOrWhiteSpace(request.Query) || (r.Summary.Title + " " + r.Summary.TestName + " " + r.Summary.GroupPath + " " + r.Summary.Assignee).IndexOf(request.Query, StringComparison.OrdinalIgnoreCase) >= 0)
                .Where(r => request.SourceModelIds == null || r.Summary.Participants.Any(p => request.SourceModelIds.Contains(p.SourceModelId)))
                .OrderBy(r => r.Summary.TestName, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.Summary.GroupPath, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.Summary.Title, ReadingNaturalComparer.Instance).ThenBy(r => r.Summary.SourceId, StringComparer.Ordinal).ToList();
            // Clashes without a status count as "Open"; "all" holds the filtered total before the
            // status filter.
            Dictionary<string, int> counts = filtered.GroupBy(r => r.Summary.Status ?? "Open").ToDictionary(g => g.Key, g => g.Count()); counts["all"] = filtered.Count;
            if (!string.IsNullOrWhiteSpace(request.ReviewStatus) && request.ReviewStatus != "all") filtered = filtered.Where(r => r.Summary.Status == request.ReviewStatus).ToList();
            int size = request.PageSize == 0 ? 100 : request.PageSize, offset = request.Offset;
            // An offset past the end, for example after filtering, starts again at the first
            // clash.
            if (offset >= filtered.Count) offset = 0;
            // When the requested clash is in the filtered list, the page starts with it, whatever
            // offset was asked.
            if (!string.IsNullOrEmpty(request.LocateIssueId)) { int found = filtered.FindIndex(r => r.Summary.Id == request.LocateIssueId); if (found >= 0) offset = found; }
            var response = new WireResponse { Success = true, Package = package, Total = filtered.Count, Offset = offset, ReviewRevision = reviewRevision, StatusCounts = counts };
            int bytes = Encoding.UTF8.GetByteCount(JsonCodec.Write(response)) + 65536;
            var selected = filtered.Skip(offset).Take(size).ToList();
            if (batched)
                response.Issues = ReadBatchedPage(package.Id, selected, 4 * 1024 * 1024 - bytes);
            else foreach (var row in selected)
            {
                    var issue = Clone(packages[package.Id].Package.Issues[row.Item]); int issueBytes = Encoding.UTF8.GetByteCount(JsonCodec.Write(issue));
                    // Stops once the next clash would pass the budget. A page that would otherwise
                    // be empty gets that clash as a summary with DetailsDeferred, and throws if
                    // even that is too large.
                    if (bytes + issueBytes > 4194304) { if (response.Issues.Count > 0) break; issue = Summary(issue); issue.DetailsDeferred = true; issueBytes = Encoding.UTF8.GetByteCount(JsonCodec.Write(issue)); if (bytes + issueBytes > 4194304) throw new InvalidDataException("The clash summary exceeds the page budget."); }
                    bytes += issueBytes; response.Issues.Add(issue);
            }
            // Example: offset 100, 100 clashes returned, 250 in total gives NextOffset 200. The
            // last page at offset 200 returns 50 and gives -1, which ends the export loops.
            response.HasMore = offset + response.Issues.Count < filtered.Count;
            response.NextOffset = response.HasMore ? offset + response.Issues.Count : -1;
            return response;
        }
        /// <summary>
        /// Pages of up to ten models in ordinal id order. Batched readings return the evidence
        /// gathered while appending. Whole packages compute it now with the same 400-id cap, and
        /// here UniqueIdCount is the exact distinct count.
        /// </summary>
        public List<ModelIdentityEvidence> ReadingEvidence(string id, int offset = 0, int size = 10)
        {
            if (offset < 0 || size < 1 || size > 10) throw new InvalidDataException("Invalid model evidence page.");
            if (readings.TryGetValue(id ?? "", out var manifest)) return manifest.Evidence.OrderBy(e => e.SourceModelId, StringComparer.Ordinal).Skip(offset).Take(size).Select(Clone).ToList();
            var package = Package(id); if (package == null) throw new InvalidOperationException("Reading not found.");
            return package.Models.OrderBy(m => m.Id, StringComparer.Ordinal).Skip(offset).Take(size).Select(m => {
                var e = package.Issues.SelectMany(i => i.Participants).Where(p => p.SourceModelId == m.Id).ToList();
                var ids = e.Select(x => x.RevitUniqueId).Where(u => !string.IsNullOrWhiteSpace(u)).Distinct().ToList();
                return new ModelIdentityEvidence { SourceModelId = m.Id, UniqueIds = ids.Take(400).ToList(), UniqueIdCount = ids.Count,
                    NumericCount = e.Count(x => string.IsNullOrWhiteSpace(x.RevitUniqueId) && !string.IsNullOrWhiteSpace(x.RevitElementId)), Complete = ids.Count <= 400 }; }).ToList();
        }
        /// <summary>
        /// Follows the rules of Update, whose RequestId check has already run. The review file is
        /// created on the first change from the clash summary. A repeat with the same payload hash
        /// returns the current clash, and a different one throws. The head line, a newline and the
        /// full review are written as one atomic file, then the cached row is updated without notes
        /// and the revision advanced.
        /// </summary>
        private CoordinationIssue UpdateBatchedIssue(WireRequest request)
        {
            var row = FindBatched(request.IssueId, out var id);
            if (row == null) throw new InvalidDataException("Clash not found.");
            var issue = LoadIssue(id, row);
            var path = Path.Combine(ReadingDirectory(id), "reviews", ReviewName(row));
            var review = File.Exists(path) ? ReadReview(path) : new ReadingReview { Issue = Summary(issue) };
            var hash = Hash(JsonCodec.Write(new[] { request.IssueId, request.ExpectedRevision.ToString(CultureInfo.InvariantCulture), request.Status, request.Note, request.Assignee }));
            if (review.Operations.TryGetValue(request.RequestId, out var previous))
            { if (previous != hash) throw new InvalidOperationException("This change was already saved with different details."); return issue; }
            if (issue.Revision != request.ExpectedRevision) throw new InvalidOperationException("This clash changed since you opened it. Read the latest notes, then save again.");
            if (!new[] { "Open", "In progress", "Ready for review", "Reopened" }.Contains(request.Status)) throw new InvalidDataException("Choose one of the listed statuses.");
            TextLimit(request.Note, 8000, "Note");
            TextLimit(request.Assignee, 200, "Assigned to");
            issue.Status = request.Status; issue.Assignee = request.Assignee; issue.Revision++;
            issue.Notes.Add(new ReviewNote { OperationId = request.RequestId, CreatedUtc = DateTime.UtcNow.ToString("o"), Author = Environment.UserDomainName + "\\" + Environment.UserName + " (local pilot)", Text = request.Note ?? "", Status = request.Status });
            review.Issue = Summary(issue); review.Issue.Notes = issue.Notes;
            review.Operations.Add(request.RequestId, hash);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var head = new ReadingReviewHead { IssueId = issue.Id, PackageId = issue.PackageId, Status = issue.Status, Revision = issue.Revision, Assignee = issue.Assignee };
            AtomicWrite(path, JsonCodec.Write(head) + "\n" + JsonCodec.Write(review)); ApplyReview(row.Summary, issue, false); AdvanceReviewRevision(); return issue;
        }
        /// <summary>
        /// Locks on gate, or on the store. The first call passes revision 0 and later calls pass
        /// the returned one, so a review change between pages throws. Deferred clashes are reloaded
        /// in full through Get.
        /// </summary>
        private WireResponse ExportPage(string id, int offset, ref int revision, object gate)
        {
            lock (gate ?? this)
            {
                var response = ReadPage(new WireRequest { PackageId = id, Offset = offset, PageSize = 100, ReviewRevision = revision });
                revision = response.ReviewRevision;
                for (int i = 0; i < response.Issues.Count; i++)
                    if (response.Issues[i].DetailsDeferred) response.Issues[i] = Get(response.Issues[i].Id);
                return response;
            }
        }
        /// <summary>
        /// Writes the JSON by hand into a temporary file beside the target, header first, then
        /// clashes page by page, so the reading is never held in memory at once. The target is
        /// replaced only after the whole file is written, and uses schema version 2.
        /// </summary>
        public void StreamExportPackage(string id, string path, object gate = null)
        {
            Writable();
            var package = PackageHeader(id) ?? throw new InvalidOperationException("Select a reading first.");
            var directory = Path.GetDirectoryName(Path.GetFullPath(path));
            var temporary = Path.Combine(directory, ".export-" + Guid.NewGuid().ToString("N") + ".pending");
            try
            {
                using (var output = new StreamWriter(temporary, false, new UTF8Encoding(false)))
                {
                    output.Write("{\"format\":\"Momentum coordination review\",\"schemaVersion\":2,\"header\":");
                    output.Write(JsonCodec.Write(package)); output.Write(",\"issues\":[");
                    // first decides where commas go between clashes, which may span many pages.
                    bool first = true; int offset = 0, revision = 0;
                    do
                    {
                        var response = ExportPage(id, offset, ref revision, gate);
                        foreach (var issue in response.Issues) { if (!first) output.Write(','); output.Write(JsonCodec.Write(issue)); first = false; }
                        offset = response.NextOffset;
                    } while (offset >= 0);
                    output.Write("]}");
                }
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            }
            catch { try { File.Delete(temporary); } catch { } throw; }   // a failed export leaves no pending file behind
        }
        /// <summary>
        /// Same paging and temporary-file handling as StreamExportPackage, writing the readable
        /// text layout of ReadableReportSnapshot.
        /// </summary>
        public void StreamReportPackage(string id, string path, object gate = null)
        {
            Writable(); var package = PackageHeader(id) ?? throw new InvalidOperationException("Select a reading first.");
            var directory = Path.GetDirectoryName(Path.GetFullPath(path));
            var temporary = Path.Combine(directory, ".export-" + Guid.NewGuid().ToString("N") + ".pending");
            try
            {
                using (var output = new StreamWriter(temporary, false, new UTF8Encoding(false)))
                {
                    output.WriteLine("MOMENTUM COORDINATION REVIEW\r\nLocal review; the coordinator's file was not changed.\r\nFILE: " + package.FileName);
                    int offset = 0, revision = 0;
                    do
                    {
                        var response = ExportPage(id, offset, ref revision, gate);
                        foreach (var issue in response.Issues)
                        {
                            output.WriteLine("\r\n" + issue.Title + " [" + issue.Id + "]");
                            output.WriteLine("Clash test / group: " + issue.TestName + " / " + issue.GroupPath);
                            output.WriteLine("Coordinator status: " + issue.OriginalStatus + " | Status: " + issue.Status + " | Assigned to: " + issue.Assignee);
                            foreach (var note in issue.Notes)
                                output.WriteLine(note.CreatedUtc + " " + note.Author + " [" + note.Status + "] " + note.Text);
                        }
                        offset = response.NextOffset;
                    } while (offset >= 0);
                }
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            }
            catch { try { File.Delete(temporary); } catch { } throw; }   // a failed export leaves no pending file behind
        }
        /// <summary>
        /// Natural order for titles. Digit runs compare by length after leading zeros are removed,
        /// then digit by digit, so no run is parsed and none can overflow; other characters compare
        /// case-insensitively. Example: "Clash 2" sorts before "Clash 10", and "a007" equals "a7".
        /// </summary>
        private sealed class ReadingNaturalComparer : IComparer<string>
        {
            public static readonly ReadingNaturalComparer Instance = new ReadingNaturalComparer();
            public int Compare(string a, string b)
            {
                a = a ?? ""; b = b ?? "";
                int i = 0, j = 0;
                while (i < a.Length && j < b.Length)
                {
                    if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                    {
                        int ai = i; while (ai < a.Length && char.IsDigit(a[ai])) ai++;
                        int bj = j; while (bj < b.Length && char.IsDigit(b[bj])) bj++;
                        // Zeros are skipped but at least one digit is kept, so "000" compares as
                        // "0".
                        int first = i, second = j;
                        while (first < ai - 1 && a[first] == '0') first++;
                        while (second < bj - 1 && b[second] == '0') second++;
                        int result = (ai - first).CompareTo(bj - second);
                        if (result != 0) return result;
                        result = string.Compare(a, first, b, second, ai - first, StringComparison.Ordinal);
                        if (result != 0) return result;
                        i = ai; j = bj; continue;
                    }
                    int compareResult = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                    if (compareResult != 0) return compareResult;
                    i++; j++;
                }
                // When one side runs out, the side with fewer characters left sorts first.
                return (a.Length - i).CompareTo(b.Length - j);
            }
        }
    }
}
