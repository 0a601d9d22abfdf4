// Stand-in for Autodesk Navisworks Clash Detective (Autodesk.Navisworks.Clash.dll and its Interop part):
// clash tests holding clash groups and results, the document's clash part, and the current result of the
// Clash Detective window, whose change a host raises by setting ClashCurrentIssue.CurrentIssue.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;

namespace Autodesk.Navisworks.Api.Clash
{
    public enum ClashResultStatus { New, Active, Reviewed, Approved, Resolved }

    public sealed class ClashAssignee
    {
        public string DisplayName { get; set; }
        public string InternalId { get; set; }
    }

    public interface IClashResult
    {
        ClashResultStatus Status { get; }
        ClashAssignee AssignedTo { get; }
        Point3D Center { get; }
        IEnumerable<ModelItem> Selection1 { get; }
        IEnumerable<ModelItem> Selection2 { get; }
        BoundingBox3D ViewBounds { get; }
    }

    public sealed class ClashTest : GroupItem
    {
        public ClashTest(string displayName) : base(displayName) { }
    }

    public sealed class ClashResult : SavedItem, IClashResult
    {
        public ClashResult(string displayName, ModelItem item1, ModelItem item2) : base(displayName) { Item1 = item1; Item2 = item2; }
        public ModelItem Item1 { get; }
        public ModelItem Item2 { get; }
        public ClashResultStatus Status { get; set; }
        public ClashAssignee AssignedTo { get; set; }
        public Point3D Center { get; set; } = new Point3D(0, 0, 0);
        public BoundingBox3D ViewBounds { get { return ModelItemCollection.Union(Selection1.Concat(Selection2)); } }
        public Viewpoint Viewpoint { get; set; }
        public IEnumerable<ModelItem> Selection1 { get { if (Item1 != null) yield return Item1; } }
        public IEnumerable<ModelItem> Selection2 { get { if (Item2 != null) yield return Item2; } }
    }

    public sealed class ClashResultGroup : GroupItem, IClashResult
    {
        public ClashResultGroup(string displayName) : base(displayName) { }
        public ClashResultStatus Status { get; set; }
        public ClashAssignee AssignedTo { get; set; }
        public Point3D Center { get; set; } = new Point3D(0, 0, 0);
        public BoundingBox3D ViewBounds { get { return ModelItemCollection.Union(Selection1.Concat(Selection2)); } }
        public IEnumerable<ModelItem> Selection1 { get { foreach (SavedItem child in Children) if (child is IClashResult result) foreach (ModelItem item in result.Selection1) yield return item; } }
        public IEnumerable<ModelItem> Selection2 { get { foreach (SavedItem child in Children) if (child is IClashResult result) foreach (ModelItem item in result.Selection2) yield return item; } }
    }

    public sealed class DocumentClashTests
    {
        public List<SavedItem> Tests { get; } = new List<SavedItem>();
        public event EventHandler<EventArgs> Changing;
        public event EventHandler<EventArgs> Changed;

        public SavedItem ResolveGuid(Guid guid) { return GroupItem.Find(Tests, guid); }

        // The viewpoint saved with a clash result, or null when none was saved; callers then zoom to its ViewBounds.
        public Viewpoint TestsViewpointForResult(IClashResult result) { return (result as ClashResult)?.Viewpoint; }
    }

    public sealed class DocumentClash
    {
        public DocumentClashTests TestsData { get; } = new DocumentClashTests();
    }

    public static class DocumentExtensions
    {
        public static DocumentClash GetClash(this Document document)
        {
            if (document.Clash == null) document.Clash = new DocumentClash();
            return (DocumentClash)document.Clash;
        }
    }
}

namespace Autodesk.Navisworks.Api.Interop
{
    public sealed class CurrentIssueChangedEventArgs : EventArgs
    {
    }

    public static class ClashCurrentIssue
    {
        private static object current;

        public static event EventHandler<CurrentIssueChangedEventArgs> CurrentIssueChanged;

        public static bool IsInitialised() { return true; }

        // Setting it is what picking a result in the Clash Detective window does.
        public static object CurrentIssue
        {
            get { return current; }
            set
            {
                current = value;
                CurrentIssueChanged?.Invoke(null, new CurrentIssueChangedEventArgs());
            }
        }
    }
}
