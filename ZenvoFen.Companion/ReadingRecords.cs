using System.Collections.Generic;
using ZenvoFen.Companion.Shared;

namespace ZenvoFen.Companion
{
    // What a batched reading keeps on disk: its header, one entry per batch and
    // the Revit identities seen per source model.
    public sealed class ReadingManifest
    {
        public CoordinationPackage Header { get; set; }
        public List<ReadingPart> Parts { get; set; } = new List<ReadingPart>();
        public List<ModelIdentityEvidence> Evidence { get; set; } = new List<ModelIdentityEvidence>();
    }

    // One stored batch: its position, its clash count, the batch's identity and
    // the checksum of its index file.
    public sealed class ReadingPart
    {
        public int Index { get; set; }
        public int Count { get; set; }
        public string Digest { get; set; }
        public string IndexDigest { get; set; }
    }

    // The index entry of one clash: where it sits in which batch, and its summary.
    public sealed class ReadingRow
    {
        public int Part { get; set; }
        public int Item { get; set; }
        public CoordinationIssue Summary { get; set; }
        public string Digest { get; set; }
    }

    // Our review of one clash of a batched reading, with the changes already applied.
    public sealed class ReadingReview
    {
        public CoordinationIssue Issue { get; set; }
        public Dictionary<string, string> Operations { get; set; } = new Dictionary<string, string>();
    }

    // The first line of a saved review, read without the notes behind it.
    public sealed class ReadingReviewHead
    {
        public string IssueId { get; set; }
        public string PackageId { get; set; }
        public string Status { get; set; }
        public string Assignee { get; set; }
        public int Revision { get; set; }
    }

    // Revit identities that one source model's elements carried, as far as they were kept.
    public sealed class ModelIdentityEvidence
    {
        public string SourceModelId { get; set; }
        public List<string> UniqueIds { get; set; }
        public int UniqueIdCount { get; set; }
        public int NumericCount { get; set; }
        public bool Complete { get; set; } = true;
    }

    // A Revit model that an earlier, proven reading of the same source was matched to.
    public sealed class ConnectionCandidate
    {
        public string PackageId { get; set; }
        public string SourceModelId { get; set; }
        public string TargetModelKey { get; set; }
        public string PreviousPackageId { get; set; }
        public string PreviousTargetClientId { get; set; }
        public string Fingerprint { get; set; }
        public bool AllowNumericIds { get; set; }
    }

    // Dictionary.TryAdd is not in .NET Framework 4.8.
    public static class ConnectionDictionaryCompatibility
    {
        public static bool TryAddCompat(Dictionary<string, string> dictionary, string key, string value)
        {
            if (dictionary.ContainsKey(key)) return false;
            dictionary.Add(key, value);
            return true;
        }
    }
}
