using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ZenvoFen.Companion.Shared;

namespace ZenvoFen.Companion.Navisworks
{
    // The rules a reading follows before anything leaves Navisworks. Identities and limits are the
    // Companion's (LocalStore), so a package that passes here is one the Companion accepts.
    internal static class ImportPolicy
    {
        // A host action older than this was meant for an earlier moment and is not acted on.
        private static readonly TimeSpan HostActionLifetime = TimeSpan.FromMinutes(2);

        // Words of the properties worth keeping, best first within each use.
        private static readonly string[] IdentityWords = { "uniqueid", "unique id", "unique_id", "element id", "elementid", "guid" };
        private static readonly string[] DisplayWords = { "category", "family", "type", "name", "system", "level", "mark", "workset", "phase", "layer" };
        private static readonly string[] SkippedCategories = { "geometry", "material", "transform", "hyperlink", "appearance" };

        public static string Limit(string text, int max)
        {
            if (text == null || text.Length <= max) return text;
            return text.Substring(0, Math.Max(0, max));
        }

        public static string DefaultProject(string documentPath)
        {
            string name = string.IsNullOrWhiteSpace(documentPath) ? "" : Path.GetFileNameWithoutExtension(documentPath.Trim()).Trim();
            return Limit(name.Length == 0 ? "Coordination" : name, 200);
        }

        public static string DefaultSupplier(string publisher, string author)
        {
            string name = !string.IsNullOrWhiteSpace(publisher) ? publisher.Trim() : (author ?? "").Trim();
            return Limit(name.Length == 0 ? "Coordinator" : name, 200);
        }

        // The same rule as the Companion's LocalStore.Hash.
        public static string Hash(string text)
        {
            return LiveSnapshotIdentity.Hash(text);
        }

        // The id the Companion gives a clash of a reading (LiveSnapshotIdentity.Finalize, LocalStore).
        public static string IssueId(string packageId, string sourceId)
        {
            return LiveSnapshotIdentity.IssueId(packageId, sourceId);
        }

        // Returns what the Companion asks this window to do: "AutoImport", "ReadSelection" or another
        // word that opens the chooser.
        public static string ValidateHostAction(HostActionRequest action, string clientId, DateTime utcNow)
        {
            if (action == null || string.IsNullOrWhiteSpace(action.Id) || string.IsNullOrWhiteSpace(action.Action))
                throw new InvalidOperationException("Momentum Companion sent a request this Navisworks window cannot read.");
            if (!string.Equals(action.TargetClientId, clientId, StringComparison.Ordinal))
                throw new InvalidOperationException("This request was meant for another Navisworks window.");
            DateTime created;
            if (!DateTime.TryParse(action.CreatedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out created)
                || utcNow - created.ToUniversalTime() > HostActionLifetime || created.ToUniversalTime() - utcNow > HostActionLifetime)
                throw new InvalidOperationException("This request from Momentum Companion is out of date. Choose it again in Momentum Companion.");
            return action.Action.Trim();
        }

        public static void RequirePackage(string packageId, string currentHash, string targetRevision, string currentVersion)
        {
            if (string.IsNullOrEmpty(packageId) || !string.Equals(packageId, currentHash, StringComparison.Ordinal))
                throw new InvalidOperationException("This clash is not part of the current reading. Choose a clash from the updated list.");
            if (targetRevision != null && !string.Equals(targetRevision, currentVersion, StringComparison.Ordinal))
                throw new InvalidOperationException("The open model changed since this clash was read. Choose it again from the updated list.");
        }

        // The nearest ancestor that carries a Revit identity owns the element. Nothing is guessed: an
        // owner with two identities, or evidence that was cut short, leaves the element unmatched.
        public static void ChooseOwnerIdentity(ElementReference entry, List<ElementReference> owners, bool incomplete)
        {
            ElementReference owner = owners.OrderBy(o => o.IdentityOwnerDepth).FirstOrDefault();
            entry.RevitElementId = null;
            entry.RevitUniqueId = null;
            if (owner == null) { entry.IdentityStatus = "Missing"; return; }
            entry.IdentityOwnerDepth = owner.IdentityOwnerDepth;
            entry.IdentityOwnerNativeKey = owner.IdentityOwnerNativeKey;
            if (incomplete) { entry.IdentityStatus = "Incomplete"; return; }
            if (owner.IdentityStatus == "Ambiguous") { entry.IdentityStatus = "Ambiguous"; return; }
            entry.RevitElementId = owner.RevitElementId;
            entry.RevitUniqueId = owner.RevitUniqueId;
            entry.IdentityStatus = "Matched";
        }

        public static bool RelevantProperty(string category, string property)
        {
            string where = (category ?? "").ToLowerInvariant();
            if (SkippedCategories.Any(where.Contains)) return false;
            string text = (property ?? "").ToLowerInvariant();
            return IdentityWords.Any(text.Contains) || DisplayWords.Any(text.Contains);
        }

        // A Revit ElementId as Navisworks shows it: a whole number.
        public static bool IsNumericId(string value)
        {
            long number;
            return !string.IsNullOrEmpty(value) && value.Length <= 20 && long.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out number);
        }

        // A Revit UniqueId: the element's episode GUID, a dash, and its id as eight hex digits.
        public static bool IsUniqueId(string value)
        {
            Guid episode;
            if (value == null || value.Length != 45 || value[36] != '-') return false;
            return Guid.TryParseExact(value.Substring(0, 36), "D", out episode)
                && value.Substring(37).All(c => Uri.IsHexDigit(c));
        }

        // Identity values first, then other identity words, then what a person reads; the rank orders
        // a use by its word, earlier words first.
        public static PropertyUse PropertyUseOf(string catName, string catDisplay, string propName, string propDisplay, bool identity, out int priority, out int rank)
        {
            string text = (propName + " " + propDisplay).ToLowerInvariant();
            if (identity) { priority = 0; rank = WordIndex(IdentityWords, text); return PropertyUse.Identity; }
            if (!RelevantProperty(catName + " " + catDisplay, text)) { priority = 3; rank = 0; return PropertyUse.Drop; }
            int word = WordIndex(IdentityWords, text);
            if (word < IdentityWords.Length) { priority = 1; rank = word; return PropertyUse.IdentitySupport; }
            priority = 2;
            rank = WordIndex(DisplayWords, text);
            return PropertyUse.Display;
        }

        private static int WordIndex(string[] words, string text)
        {
            for (int i = 0; i < words.Length; i++) if (text.Contains(words[i])) return i;
            return words.Length;
        }

        public static string ChangeKey(string fileName, long generation, int n, string version)
        {
            if (string.IsNullOrWhiteSpace(fileName)) return null;
            return Hash(fileName.Trim().ToLowerInvariant() + "|" + generation.ToString(CultureInfo.InvariantCulture) + "|"
                + n.ToString(CultureInfo.InvariantCulture) + "|" + (version ?? ""));
        }

        // Every character of every text is at least one byte of the issue's JSON.
        public static long LowerBound(CoordinationIssue issue)
        {
            long total = 0;
            foreach (string text in new[] { issue.Id, issue.PackageId, issue.SourceId, issue.NativeKey, issue.Title, issue.TestName,
                issue.GroupPath, issue.Kind, issue.OriginalStatus, issue.OriginalNotes, issue.Status, issue.Assignee,
                issue.SourceAssignee, issue.SourceAssigneeId, issue.SourceTestId, issue.SourceParentId })
                total += text == null ? 0 : text.Length;
            foreach (ElementReference element in issue.Participants ?? new List<ElementReference>())
            {
                foreach (string text in new[] { element.SourceModelId, element.SourceModelName, element.RevitUniqueId, element.RevitElementId,
                    element.DisplayName, element.Category, element.SystemName, element.NativeKey, element.NativeInstanceGuid,
                    element.IdentityStatus, element.IdentityOwnerNativeKey })
                    total += text == null ? 0 : text.Length;
                foreach (PropertyEvidence property in element.Properties ?? new List<PropertyEvidence>())
                    total += (property.Category ?? "").Length + (property.Property ?? "").Length + (property.Value ?? "").Length;
            }
            return total;
        }

        // A chunk read from the walk becomes one or more finished batches the Companion's AppendReading
        // takes: 1 to BatchLimits.MaxIssues clashes, at most BatchLimits.MaxBytes of JSON, with the
        // models their elements name.
        public static List<CoordinationPackage> PrepareBatches(CoordinationPackage chunk)
        {
            var batches = new List<CoordinationPackage>();
            if (chunk.Issues.Count == 0) return batches;
            var pending = new Stack<List<CoordinationIssue>>();
            pending.Push(chunk.Issues.ToList());
            while (pending.Count > 0)
            {
                List<CoordinationIssue> issues = pending.Pop();
                if (issues.Count > BatchLimits.MaxIssues) { Halve(issues, pending); continue; }
                CoordinationPackage batch = BatchCopy(chunk);
                batch.Issues = issues;
                var named = new HashSet<string>(issues.SelectMany(i => i.Participants ?? new List<ElementReference>()).Select(e => e.SourceModelId), StringComparer.Ordinal);
                batch.Models = chunk.Models.Where(m => named.Contains(m.Id)).ToList();
                batch.Warnings = chunk.Warnings.ToList();
                batch.Complete = true;
                LiveSnapshotIdentity.Finalize(batch);
                if (Encoding.UTF8.GetByteCount(JsonCodec.Write(batch)) <= BatchLimits.MaxBytes) { batches.Add(batch); continue; }
                if (issues.Count == 1)
                    throw new InvalidOperationException("A clash in this NWD carries more than Momentum can send in one batch. No reading was published.");
                Halve(issues, pending);
            }
            return batches;
        }

        // Pushed so the first half is taken first, keeping the walk's order across batches.
        private static void Halve(List<CoordinationIssue> issues, Stack<List<CoordinationIssue>> pending)
        {
            int half = issues.Count / 2;
            pending.Push(issues.GetRange(half, issues.Count - half));
            pending.Push(issues.GetRange(0, half));
        }

        public static CoordinationPackage BatchCopy(CoordinationPackage header)
        {
            return new CoordinationPackage
            {
                SchemaVersion = header.SchemaVersion, FileName = header.FileName, SourceKind = header.SourceKind,
                CaptureProfile = header.CaptureProfile, SourceGuid = header.SourceGuid, SourceFileVersion = header.SourceFileVersion,
                SourceFileHash = header.SourceFileHash, SourceGeometryRevision = header.SourceGeometryRevision,
                SourceUnits = header.SourceUnits, HostYear = header.HostYear, ImportedUtc = header.ImportedUtc,
                ProjectName = header.ProjectName, SupplierName = header.SupplierName, ImportMode = header.ImportMode,
                Complete = false
            };
        }

        // The limits of the Companion's LocalStore.ValidatePackage, checked before the package is sent.
        public static void ValidateImport(CoordinationPackage p)
        {
            if (p == null || p.SchemaVersion != 1 || !IsHash(p.SourceHash) || p.Id != p.SourceHash)
                throw new InvalidDataException("The file could not be identified. Open the coordinator's NWD again.");
            if (!p.Complete) throw new InvalidDataException("The clashes were not read completely. Choose fewer clashes to read.");
            if (p.Issues == null || p.Issues.Count > 5000 || p.Models == null || p.Models.Count > 1000)
                throw new InvalidDataException("This is more than Momentum can read at once (5,000 clashes, 1,000 models). Choose fewer clashes to read.");
            TextLimit(p.FileName, 2048, "File name"); TextLimit(p.ProjectName, 200, "Project"); TextLimit(p.SupplierName, 200, "Source firm"); TextLimit(p.ImportMode, 40, "Reading mode");
            LiveSnapshotIdentity.ValidateCaptureProfile(p);
            if (!LiveSnapshotIdentity.IsLive(p) || string.IsNullOrWhiteSpace(p.SourceGeometryRevision))
                throw new InvalidDataException("The open model content could not be identified. Momentum will read it again.");
            TextLimit(p.SourceFileVersion, 100, "Saved file version"); TextLimit(p.SourceUnits, 100, "Model units"); TextLimit(p.SourceGeometryRevision, 200, "Model content version");
            if (p.Warnings != null && p.Warnings.Count > 200) throw new InvalidDataException("Too many remarks came with this file.");
            foreach (string warning in p.Warnings ?? new List<string>()) TextLimit(warning, 2000, "Remark");
            if (p.Models.Any(m => m == null || string.IsNullOrWhiteSpace(m.Id)) || p.Models.Select(m => m.Id).Distinct().Count() != p.Models.Count)
                throw new InvalidDataException("A model in this file has no identity or is listed twice.");
            foreach (SourceModel model in p.Models) { TextLimit(model.Id, 512, "Model identity"); Finite(model.Transform); }
            var modelIds = new HashSet<string>(p.Models.Select(m => m.Id));
            var issueIds = new HashSet<string>();
            foreach (CoordinationIssue issue in p.Issues)
            {
                if (issue == null || string.IsNullOrWhiteSpace(issue.SourceId) || issue.Id != IssueId(p.SourceHash, issue.SourceId) || issue.PackageId != p.Id || !issueIds.Add(issue.Id))
                    throw new InvalidDataException("A clash is listed twice or has no identity.");
                TextLimit(issue.Title, 2000, "Clash name"); TextLimit(issue.OriginalNotes, 60000, "Coordinator notes"); TextLimit(issue.NativeKey, 2000, "Clash reference");
                if (issue.Participants == null || issue.Participants.Count > 1000) throw new InvalidDataException("A clash has too many elements.");
                foreach (ElementReference e in issue.Participants)
                {
                    if (e == null || !modelIds.Contains(e.SourceModelId ?? "")) throw new InvalidDataException("A clash names a model that is not in this file.");
                    TextLimit(e.RevitUniqueId, 160, "Element identity"); TextLimit(e.RevitElementId, 40, "Element number");
                    if (e.Properties == null || e.Properties.Count > EvidenceKeeper.MaxProperties) throw new InvalidDataException("An element has too many properties.");
                    foreach (PropertyEvidence property in e.Properties) TextLimit(property.Value, 2000, "Element property");
                }
                if (issue.Camera != null) { Finite(issue.Camera.Position); Finite(issue.Camera.Rotation); }
            }
            if (Encoding.UTF8.GetByteCount(JsonCodec.Write(p)) > 25100288)
                throw new InvalidDataException("Too much to read at once. Choose fewer clashes to read.");
            if (p.SourceVersion != p.SourceHash || LiveSnapshotIdentity.Compute(p) != p.SourceHash)
                throw new InvalidDataException("The open model changed while its clashes were read. Momentum will read it again.");
        }

        private static bool IsHash(string value)
        {
            return value != null && value.Length == 64 && value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
        }

        private static void TextLimit(string value, int max, string label)
        { if (value != null && value.Length > max) throw new InvalidDataException(label + " is too long."); }

        private static void Finite(double[] values)
        { if (values != null && (values.Length > 16 || values.Any(v => double.IsNaN(v) || double.IsInfinity(v)))) throw new InvalidDataException("Invalid camera or transform."); }

        // "path:0.3.5", as the reader writes an element's place, back to its index path.
        public static IEnumerable<int> ParsePath(string nativeKey)
        {
            const string prefix = "path:";
            var path = new List<int>();
            if (nativeKey == null || !nativeKey.StartsWith(prefix, StringComparison.Ordinal))
                throw new InvalidOperationException("An element of this clash cannot be found in the open NWD.");
            foreach (string step in nativeKey.Substring(prefix.Length).Split('.'))
            {
                int index;
                if (!int.TryParse(step, NumberStyles.None, CultureInfo.InvariantCulture, out index) || path.Count >= 64)
                    throw new InvalidOperationException("An element of this clash cannot be found in the open NWD.");
                path.Add(index);
            }
            return path;
        }
    }
}
