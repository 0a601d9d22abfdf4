// Stand-in for Autodesk Navisworks (Autodesk.Navisworks.Api.dll): models, the model item tree with its
// property categories, and index paths that locate an item (model index, then child indexes from its root).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Autodesk.Navisworks.Api
{
    public sealed class Model
    {
        public Model(ModelItem rootItem)
        {
            RootItem = rootItem;
            rootItem.Model = this;
        }

        public Guid Guid { get; set; } = Guid.NewGuid();
        public string FileName { get; set; }
        public string SourceFileName { get; set; }
        public ModelItem RootItem { get; }
        public Units Units { get; set; } = Units.Feet;
        public Transform3D Transform { get; set; } = new Transform3D();
        public PublishProperties PublishProperties { get; set; }
    }

    public sealed class PublishProperties
    {
        public string Publisher { get; set; }
        public string Author { get; set; }
    }

    public sealed class ModelItem
    {
        private readonly List<ModelItem> children = new List<ModelItem>();

        public ModelItem(string displayName) { DisplayName = displayName; }

        public string DisplayName { get; set; }
        public Guid InstanceGuid { get; set; }
        public Model Model { get; internal set; }
        public bool HasModel { get { return Model != null; } }
        public ModelItem Parent { get; private set; }
        public IEnumerable<ModelItem> Children { get { return children; } }
        public List<PropertyCategory> PropertyCategories { get; } = new List<PropertyCategory>();

        // The box of the item's geometry, as the model that builds it gives it; null when it has none.
        public BoundingBox3D Bounds { get; set; }

        // Self first, then each parent up to the root of the tree.
        public IEnumerable<ModelItem> AncestorsAndSelf
        {
            get { for (ModelItem item = this; item != null; item = item.Parent) yield return item; }
        }

        public ModelItem Add(ModelItem child)
        {
            child.Parent = this;
            children.Add(child);
            return child;
        }

        internal int IndexOf(ModelItem child) { return children.IndexOf(child); }
        internal ModelItem ChildAt(int index) { return index >= 0 && index < children.Count ? children[index] : null; }
    }

    public sealed class ModelItemCollection : Collection<ModelItem>
    {
        public BoundingBox3D BoundingBox() { return Union(this); }

        // The box around every item's box; empty when none of them has one.
        internal static BoundingBox3D Union(IEnumerable<ModelItem> items)
        {
            var boxes = items.Select(item => item.Bounds).Where(box => box != null && !box.IsEmpty).ToList();
            if (boxes.Count == 0) return new BoundingBox3D();
            return new BoundingBox3D(new Point3D(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y), boxes.Min(b => b.Min.Z)),
                new Point3D(boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y), boxes.Max(b => b.Max.Z)));
        }
    }

    public sealed class PropertyCategory
    {
        public PropertyCategory(string name, string displayName) { Name = name; DisplayName = displayName; }
        public string Name { get; }
        public string DisplayName { get; }
        public List<DataProperty> Properties { get; } = new List<DataProperty>();
    }

    public sealed class DataProperty
    {
        public DataProperty(string name, string displayName, VariantData value) { Name = name; DisplayName = displayName; Value = value; }
        public string Name { get; }
        public string DisplayName { get; }
        public VariantData Value { get; }
    }

    public sealed class NamedConstant
    {
        public NamedConstant(string name) { Name = name; }
        public string Name { get; }
    }

    public sealed class VariantData
    {
        private readonly object value;
        private readonly string kind;

        private VariantData(object value, string kind) { this.value = value; this.kind = kind; }

        public static VariantData FromDisplayString(string value) { return new VariantData(value, "display"); }
        public static VariantData FromInt32(int value) { return new VariantData(value, "int32"); }

        public bool IsIdentifierString { get { return kind == "identifier"; } }
        public bool IsDisplayString { get { return kind == "display"; } }
        public bool IsInt64 { get { return kind == "int64"; } }
        public bool IsInt32 { get { return kind == "int32"; } }
        public bool IsNamedConstant { get { return kind == "constant"; } }
        public string ToIdentifierString() { return (string)value; }
        public string ToDisplayString() { return (string)value; }
        public long ToInt64() { return (long)value; }
        public int ToInt32() { return (int)value; }
        public NamedConstant ToNamedConstant() { return (NamedConstant)value; }
    }

    public static class PropertyCategoryNames
    {
        public const string RevitElementId = "LcRevitId";
    }

    public static class DataPropertyNames
    {
        public const string RevitElementIdValue = "LcOaNat64AttributeValue";
    }
}

namespace Autodesk.Navisworks.Api.DocumentParts
{
    public sealed class DocumentModels : IEnumerable<Model>
    {
        private readonly List<Model> models = new List<Model>();

        public int Count { get { return models.Count; } }
        public Model this[int index] { get { return models[index]; } }

        public event EventHandler<EventArgs> CollectionChanging;
        public event EventHandler<EventArgs> CollectionChanged;
        public event EventHandler<EventArgs> ModelItemPropertiesChanged;
        public event EventHandler<EventArgs> ModelTransformChanging;
        public event EventHandler<EventArgs> ModelTransformChanged;
        public event EventHandler<EventArgs> SceneLoaded;

        public void Add(Model model)
        {
            CollectionChanging?.Invoke(this, EventArgs.Empty);
            models.Add(model);
            CollectionChanged?.Invoke(this, EventArgs.Empty);
        }

        public Collection<int> CreateIndexPath(ModelItem item)
        {
            var path = new List<int>();
            ModelItem root = item;
            for (; root.Parent != null; root = root.Parent) path.Insert(0, root.Parent.IndexOf(root));
            int model = models.FindIndex(m => ReferenceEquals(m.RootItem, root));
            if (model < 0) throw new ArgumentException("The item is not part of this document.");
            path.Insert(0, model);
            return new Collection<int>(path);
        }

        public ModelItem ResolveIndexPath(IEnumerable<int> path)
        {
            int[] steps = path == null ? new int[0] : path.ToArray();
            if (steps.Length == 0 || steps[0] < 0 || steps[0] >= models.Count) return null;
            ModelItem item = models[steps[0]].RootItem;
            for (int i = 1; i < steps.Length && item != null; i++) item = item.ChildAt(steps[i]);
            return item;
        }

        public IEnumerator<Model> GetEnumerator() { return models.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
