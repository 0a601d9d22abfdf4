// Stands in for the Revit API (RevitAPI.dll): DirectShape elements holding geometry an add-in made, and the
// tessellated shape builder that turns faces given as corner lists into a mesh.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory { INVALID = -1, OST_GenericModel = -2000151 }

    public partial class ElementId
    {
        public ElementId(BuiltInCategory id) : this((long)id) { }
        public static ElementId InvalidElementId => new ElementId(-1);
    }

    public partial class DirectShape : Element
    {
        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            if (!document.IsModifiable) throw new InvalidOperationException("Attempt to modify the model outside of transaction.");
            if (categoryId != new ElementId(BuiltInCategory.OST_GenericModel)) throw new ArgumentException("The category is not one the stand-in knows.", nameof(categoryId));
            var shape = new DirectShape { Id = document.NewElementId(), Category = new Category { Name = "Generic Models" } };
            document.Add(shape);
            return shape;
        }
        public string ApplicationId { get; set; }
        public string ApplicationDataId { get; set; }
        public void SetName(string name) { Name = name; }
        public void SetShape(IList<GeometryObject> shape)
        {
            if (!Document.IsModifiable) throw new InvalidOperationException("Attempt to modify the model outside of transaction.");
            SetGeometry(shape.ToArray());
        }
    }

    public enum TessellatedShapeBuilderTarget { AnyGeometry = 0, Solid = 1, Mesh = 2 }
    public enum TessellatedShapeBuilderFallback { Abort = 0, Mesh = 1, Salvage = 2 }

    public partial class TessellatedFace
    {
        public TessellatedFace(IList<XYZ> outerLoopVertices, ElementId materialId) { Vertices = outerLoopVertices.ToList(); }
        internal List<XYZ> Vertices { get; }
    }

    public partial class TessellatedShapeBuilder
    {
        private readonly List<List<TessellatedFace>> sets = new List<List<TessellatedFace>>();
        private List<TessellatedFace> open;
        private TessellatedShapeBuilderResult result;
        public TessellatedShapeBuilderTarget Target { get; set; }
        public TessellatedShapeBuilderFallback Fallback { get; set; }
        public void OpenConnectedFaceSet(bool isSolid)
        {
            if (open != null) throw new InvalidOperationException("A face set is already open.");
            open = new List<TessellatedFace>();
        }
        public void AddFace(TessellatedFace face)
        {
            if (open == null) throw new InvalidOperationException("No face set is open.");
            open.Add(face);
        }
        public void CloseConnectedFaceSet() { sets.Add(open); open = null; }
        // Each face set becomes one mesh: its faces fanned from their first corner.
        public void Build()
        {
            var objects = new List<GeometryObject>();
            foreach (var set in sets.Where(s => s.Count > 0))
            {
                var vertices = new List<XYZ>(); var triangles = new List<int>();
                foreach (var face in set)
                {
                    int first = vertices.Count;
                    vertices.AddRange(face.Vertices);
                    for (int i = 1; i + 1 < face.Vertices.Count; i++) triangles.AddRange(new[] { first, first + i, first + i + 1 });
                }
                objects.Add(new Mesh(vertices, triangles));
            }
            result = new TessellatedShapeBuilderResult(objects);
        }
        public TessellatedShapeBuilderResult GetBuildResult() => result;
    }

    public partial class TessellatedShapeBuilderResult
    {
        private IList<GeometryObject> objects;
        internal TessellatedShapeBuilderResult(IList<GeometryObject> objects) { this.objects = objects; }
        // As in Revit, the objects can be taken once.
        public IList<GeometryObject> GetGeometricalObjects()
        {
            if (objects == null) throw new InvalidOperationException("The geometrical objects were already taken.");
            var taken = objects; objects = null; return taken;
        }
    }
}
