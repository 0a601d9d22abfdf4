using System.Collections.Generic;

namespace ZenvoFen.Companion.Shared
{
    public sealed class NavisSelectionSnapshot
    {
        public string RequestId { get; set; }
        public string ClientId { get; set; }
        public string CapturedUtc { get; set; }
        public string SourcePath { get; set; }
        public string SourceGuid { get; set; }
        public string SourceFileVersion { get; set; }
        public string SourceGeometryRevision { get; set; }
        public string SourceSha256 { get; set; }
        public string UnavailableReason { get; set; }
        public int NavisYear { get; set; }
        public long SourceGeneration { get; set; }
        public bool IsModified { get; set; }
        public bool CanReadSavedGeometry { get; set; }
        public List<NavisSelectionBranch> Branches { get; set; } = new List<NavisSelectionBranch>();
    }

    public sealed class NavisSelectionBranch
    {
        public int[] NativePath { get; set; }
        public int[] ModelPath { get; set; }
        public string InstanceGuid { get; set; }
        public string ModelGuid { get; set; }
        public string Name { get; set; }
        public string SourceFileName { get; set; }
    }
}
