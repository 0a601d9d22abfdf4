using System.Collections.Generic;

namespace ZenvoFen.Companion.Shared
{
    // One connected host window, sent with every heartbeat.
    public sealed class HostContext
    {
        public string ClientId { get; set; }
        public string Host { get; set; }
        public string CapturedUtc { get; set; }
        public string ActiveIssueId { get; set; }
        public string AdapterVersion { get; set; }
        public string DocumentKind { get; set; }
        public string DocumentTitle { get; set; }
        public string DocumentPath { get; set; }
        public string DocumentKey { get; set; }
        public string Revision { get; set; }
        public string FingerprintState { get; set; }
        public string ImportEligibility { get; set; }
        public string ImportEligibilityMessage { get; set; }
        public string AutoImportState { get; set; }
        public string AutoImportMessage { get; set; }
        public string WorkDocumentGeneration { get; set; }
        public int HostYear { get; set; }
        public int ProcessId { get; set; }
        public int AutoImportCount { get; set; }
        public int AutoImportTotal { get; set; }
        public long ContextSequence { get; set; }
        public long SelectionGeneration { get; set; }
        public bool HasOpenDocument { get; set; }
        public List<ModelReference> Models { get; set; } = new List<ModelReference>();
    }

    public sealed class ModelReference
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public string Revision { get; set; }
        public string OwnerDocumentKey { get; set; }
        public string ProjectNumber { get; set; }
        public string LinkInstanceUniqueId { get; set; }
        public bool IsLinked { get; set; }
    }

    public sealed class ModelBinding
    {
        public string PackageId { get; set; }
        public string SourceModelId { get; set; }
        public string TargetClientId { get; set; }
        public string TargetModelKey { get; set; }
        public string TargetRevision { get; set; }
        public string ConfirmedUtc { get; set; }
        public bool AllowNumericIds { get; set; }
        public bool Replace { get; set; }
    }
}
