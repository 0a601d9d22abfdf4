using System;
using System.Collections.Generic;

namespace ZenvoFen.Companion.Shared
{
    public sealed class WireRequest
    {
        public string Operation { get; set; }
        // Each request carries its own id, so a retry of the same request is applied once.
        public string RequestId { get; set; } = Guid.NewGuid().ToString("N");
        public string ClientId { get; set; }
        public string TargetClientId { get; set; }
        public string TargetHost { get; set; }
        public string PackageId { get; set; }
        public string IssueId { get; set; }
        public string Status { get; set; }
        public string Note { get; set; }
        public string Assignee { get; set; }
        public string Query { get; set; }
        public string ReviewStatus { get; set; }
        public string LocateIssueId { get; set; }
        public string TransferId { get; set; }
        public string ResultMessage { get; set; }
        public int ExpectedRevision { get; set; }
        public int Offset { get; set; }
        public int PageSize { get; set; }
        public int ReviewRevision { get; set; }
        public int BatchIndex { get; set; }
        public int TotalIssues { get; set; }
        public long SourceGeneration { get; set; }
        public List<string> SourceModelIds { get; set; }
        public HostContext Context { get; set; }
        public CoordinationPackage Package { get; set; }
        public ModelBinding Binding { get; set; }
        public FocusRequest Focus { get; set; }
        public NavisSelectionSnapshot Selection { get; set; }
    }

    public sealed class WireResponse
    {
        public bool Success { get; set; }
        public bool HasMore { get; set; }
        public string Error { get; set; }
        public string Message { get; set; }
        public string TransferId { get; set; }
        public int Offset { get; set; }
        public int NextOffset { get; set; } = -1;
        public int Total { get; set; }
        public int ReviewRevision { get; set; }
        public int NextBatchIndex { get; set; }
        public List<CoordinationIssue> Issues { get; set; } = new List<CoordinationIssue>();
        public CoordinationPackage Package { get; set; }
        public CoordinationIssue Issue { get; set; }
        public Dictionary<string, int> StatusCounts { get; set; }
        public List<HostContext> Hosts { get; set; }
        public List<ModelBinding> Bindings { get; set; }
        public FocusRequest Focus { get; set; }
        public HostActionRequest HostAction { get; set; }
    }

    // "Show in Revit/Navisworks": the clash and its elements, for one target host window.
    public sealed class FocusRequest
    {
        public string Id { get; set; }
        public string IssueId { get; set; }
        public string PackageId { get; set; }
        public string TargetHost { get; set; }
        public string TargetClientId { get; set; }
        public string TargetModelKey { get; set; }
        public string TargetRevision { get; set; }
        public string NativeKey { get; set; }
        // The match lets Revit find elements by their element numbers, in TargetRevision only.
        public bool AllowNumericIds { get; set; }
        public List<ElementReference> Elements { get; set; } = new List<ElementReference>();
    }

    // Work the Companion asks one host window to do: Action is "AutoImport", "ReadSelection" or
    // another word that opens the chooser; CreatedUtc (ISO "o") lets the host drop a stale request.
    public sealed class HostActionRequest
    {
        public string Id { get; set; }
        public string Action { get; set; }
        public string TargetClientId { get; set; }
        public string CreatedUtc { get; set; }
    }
}
