// Stand-in for Autodesk Navisworks (Autodesk.Navisworks.Api.dll): saved items (viewpoints, folders) with their
// comments, viewpoints and the small geometry values the plug-in reads.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Autodesk.Navisworks.Api
{
    public abstract class SavedItem
    {
        protected SavedItem(string displayName) { DisplayName = displayName; }
        public string DisplayName { get; set; }
        public Guid Guid { get; set; } = Guid.NewGuid();
        public CommentCollection Comments { get; } = new CommentCollection();
    }

    public class GroupItem : SavedItem
    {
        public GroupItem(string displayName) : base(displayName) { }
        public List<SavedItem> Children { get; } = new List<SavedItem>();

        // This item, or the one of its descendants with the guid, or null.
        internal static SavedItem Find(IEnumerable<SavedItem> items, Guid guid)
        {
            foreach (SavedItem item in items)
            {
                if (item.Guid == guid) return item;
                var group = item as GroupItem;
                SavedItem found = group == null ? null : Find(group.Children, guid);
                if (found != null) return found;
            }
            return null;
        }
    }

    public sealed class SavedViewpoint : SavedItem
    {
        public SavedViewpoint(string displayName, Viewpoint viewpoint) : base(displayName) { Viewpoint = viewpoint; }
        public Viewpoint Viewpoint { get; }
    }

    public enum CommentStatus { New, Active, Approved, Resolved }

    public sealed class Comment
    {
        public Comment(string body, CommentStatus status) { Body = body; Status = status; }
        public string Author { get; set; }
        public string Body { get; set; }
        public DateTime CreationDate { get; set; } = DateTime.UtcNow;
        public int Id { get; set; }
        public CommentStatus Status { get; set; }
    }

    public sealed class CommentCollection : Collection<Comment>
    {
    }

    public enum ViewpointProjection { Perspective, Orthographic }

    public sealed class Viewpoint
    {
        public ViewpointProjection Projection { get; set; } = ViewpointProjection.Perspective;
        public Point3D Position { get; set; } = new Point3D(0, 0, 0);
        public Rotation3D Rotation { get; set; } = new Rotation3D(0, 0, 0, 1);
        public double HeightField { get; set; } = 0.785;
        public double AspectRatio { get; set; } = 1.5;

        public Viewpoint CreateCopy() { return (Viewpoint)MemberwiseClone(); }

        // Looks at the middle of the box from where the camera stands now.
        public void ZoomBox(BoundingBox3D box)
        {
            if (box == null || box.IsEmpty) return;
            Point3D center = box.Center;
            double size = Math.Max(box.Max.X - box.Min.X, Math.Max(box.Max.Y - box.Min.Y, box.Max.Z - box.Min.Z));
            Position = new Point3D(center.X, center.Y - size * 2, center.Z + size);
        }
    }

    public sealed class Point3D
    {
        public Point3D(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public sealed class Vector3D
    {
        public Vector3D(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public sealed class Rotation3D
    {
        public Rotation3D(double a, double b, double c, double d) { A = a; B = b; C = c; D = d; }
        public double A { get; }
        public double B { get; }
        public double C { get; }
        public double D { get; }
    }

    public sealed class BoundingBox3D
    {
        public BoundingBox3D() { }
        public BoundingBox3D(Point3D min, Point3D max) { Min = min; Max = max; }
        public Point3D Min { get; }
        public Point3D Max { get; }
        public bool IsEmpty { get { return Min == null || Max == null; } }
        public Point3D Center { get { return IsEmpty ? null : new Point3D((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2); } }
    }

    public sealed class Matrix3
    {
        private readonly double[,] values = { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
        public double Get(int row, int column) { return values[row, column]; }
    }

    public sealed class Transform3D
    {
        public Matrix3 Linear { get; } = new Matrix3();
        public Vector3D Translation { get; set; } = new Vector3D(0, 0, 0);
    }
}

namespace Autodesk.Navisworks.Api.DocumentParts
{
    public sealed class DocumentSavedViewpoints
    {
        public List<SavedItem> Value { get; } = new List<SavedItem>();
        public event EventHandler<EventArgs> Changing;
        public event EventHandler<EventArgs> Changed;
        public SavedItem ResolveGuid(Guid guid) { return GroupItem.Find(Value, guid); }
    }
}
