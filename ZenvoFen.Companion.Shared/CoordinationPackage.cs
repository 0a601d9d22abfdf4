using System.Collections.Generic;

namespace ZenvoFen.Companion.Shared
{
    public sealed class CoordinationPackage
    {
        public int SchemaVersion { get; set; } = 1;
        public string Id { get; set; }
        public string SourceHash { get; set; }
        public string SourceVersion { get; set; }
        public string SourceGuid { get; set; }
        public string SourceKind { get; set; }
        public string CaptureProfile { get; set; }
        public string SourceFileVersion { get; set; }
        public string SourceFileHash { get; set; }
        public string SourceUnits { get; set; }
        public string SourceGeometryRevision { get; set; }
        public string FileName { get; set; }
        public string ProjectName { get; set; }
        public string SupplierName { get; set; }
        public string ImportMode { get; set; }
        public string ImportedUtc { get; set; }
        public int HostYear { get; set; }
        public int IssueCount { get; set; }
        public bool Complete { get; set; }
        public List<CoordinationIssue> Issues { get; set; } = new List<CoordinationIssue>();
        public List<SourceModel> Models { get; set; } = new List<SourceModel>();
        public List<string> Warnings { get; set; } = new List<string>();
    }

    public sealed class CoordinationIssue
    {
        public string Id { get; set; }
        public string PackageId { get; set; }
        public string SourceId { get; set; }
        public string NativeKey { get; set; }
        public string Title { get; set; }
        public string TestName { get; set; }
        public string GroupPath { get; set; }
        public string Kind { get; set; }
        public string OriginalStatus { get; set; }
        public string OriginalNotes { get; set; }
        public string Status { get; set; }
        public string Assignee { get; set; }
        public string SourceAssignee { get; set; }
        public string SourceAssigneeId { get; set; }
        public string SourceTestId { get; set; }
        public string SourceParentId { get; set; }
        public int Revision { get; set; }
        public bool DetailsDeferred { get; set; }
        public bool CameraDeferred { get; set; }
        public List<ElementReference> Participants { get; set; } = new List<ElementReference>();
        public List<ReviewNote> Notes { get; set; } = new List<ReviewNote>();
        public PointData Location { get; set; }
        public CameraData Camera { get; set; }
    }

    public sealed class ElementReference
    {
        public string SourceModelId { get; set; }
        public string SourceModelName { get; set; }
        public string RevitUniqueId { get; set; }
        public string RevitElementId { get; set; }
        public string DisplayName { get; set; }
        public string Category { get; set; }
        public string SystemName { get; set; }
        public string NativeKey { get; set; }
        public string NativeInstanceGuid { get; set; }
        public string IdentityStatus { get; set; }
        public string IdentityOwnerNativeKey { get; set; }
        public int IdentityOwnerDepth { get; set; }
        public List<PropertyEvidence> Properties { get; set; } = new List<PropertyEvidence>();
    }

    public sealed class PropertyEvidence
    {
        public string Category { get; set; }
        public string Property { get; set; }
        public string Value { get; set; }
        public int AncestorDepth { get; set; }
    }

    public sealed class SourceModel
    {
        public string Id { get; set; }
        public string ModelGuid { get; set; }
        public string FileName { get; set; }
        public string SourceFileName { get; set; }
        public string DisplayName { get; set; }
        public string Units { get; set; }
        public double[] Transform { get; set; }
    }

    public sealed class ReviewNote
    {
        public string OperationId { get; set; }
        public string CreatedUtc { get; set; }
        public string Author { get; set; }
        public string Text { get; set; }
        public string Status { get; set; }
    }

    public sealed class CameraData
    {
        public string Projection { get; set; }
        public string Units { get; set; }
        public double[] Position { get; set; }
        public double[] Rotation { get; set; }
        public double[] Direction { get; set; }
        public double[] Up { get; set; }
        public double HeightField { get; set; }
        public double AspectRatio { get; set; }
    }

    public sealed class PointData
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public string Units { get; set; }
        public bool RevitTransformVerified { get; set; }
    }
}
