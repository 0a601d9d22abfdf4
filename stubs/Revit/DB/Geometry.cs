// Stands in for the Revit API (RevitAPI.dll): the geometry Revit hands an add-in for an element: solids of
// planar faces with straight edges, meshes, lines, polylines and family instances (symbol geometry placed
// by a transform). Faces triangulate and curves tessellate with the real arithmetic.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewDetailLevel { Undefined = 0, Coarse = 1, Medium = 2, Fine = 3 }

    public partial class Options
    {
        public View View { get; set; }
        public ViewDetailLevel DetailLevel { get; set; }
    }

    public partial class Element
    {
        private GeometryElement geometry;
        // Null for an element without geometry, as in Revit.
        public GeometryElement get_Geometry(Options options) => geometry;
        /// <summary>Stand-in only: the geometry Revit would generate for this element.</summary>
        public void SetGeometry(params GeometryObject[] objects) { geometry = new GeometryElement(objects); }
    }

    public abstract partial class GeometryObject
    {
    }

    public partial class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> objects;
        internal GeometryElement(IEnumerable<GeometryObject> objects) { this.objects = objects.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // A family instance's geometry: the symbol's geometry in its own coordinates and where it is placed.
    public partial class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement symbol;
        /// <summary>Stand-in only: Revit makes these for family instances.</summary>
        public GeometryInstance(Transform transform, params GeometryObject[] symbolGeometry)
        {
            Transform = transform; symbol = new GeometryElement(symbolGeometry);
        }
        public Transform Transform { get; }
        public GeometryElement GetSymbolGeometry() => symbol;
    }

    public abstract partial class Curve : GeometryObject
    {
        public abstract IList<XYZ> Tessellate();
    }

    public partial class Line : Curve
    {
        private readonly XYZ start, end;
        private Line(XYZ start, XYZ end) { this.start = start; this.end = end; }
        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2) => new Line(endpoint1, endpoint2);
        public override IList<XYZ> Tessellate() => new List<XYZ> { start, end };
    }

    public partial class PolyLine : GeometryObject
    {
        private readonly List<XYZ> coordinates;
        private PolyLine(IList<XYZ> coordinates) { this.coordinates = coordinates.ToList(); }
        public static PolyLine Create(IList<XYZ> coordinates)
        {
            if (coordinates == null || coordinates.Count < 2) throw new ArgumentException("A polyline needs at least two points.", nameof(coordinates));
            return new PolyLine(coordinates);
        }
        public IList<XYZ> GetCoordinates() => new List<XYZ>(coordinates);
    }

    public partial class Edge : GeometryObject
    {
        private readonly Curve curve;
        internal Edge(Curve curve) { this.curve = curve; }
        public IList<XYZ> Tessellate() => curve.Tessellate();
    }

    public partial class Face : GeometryObject
    {
        internal readonly List<XYZ> Loop;
        /// <summary>Stand-in only: a planar convex face, its corners counter-clockwise seen from outside.</summary>
        public Face(params XYZ[] corners) { Loop = corners.ToList(); }
        // A fan from the first corner, keeping the face's orientation.
        public Mesh Triangulate()
        {
            var triangles = new List<int>();
            for (int i = 1; i + 1 < Loop.Count; i++) triangles.AddRange(new[] { 0, i, i + 1 });
            return new Mesh(Loop, triangles);
        }
    }

    public partial class Solid : GeometryObject
    {
        /// <summary>Stand-in only: a closed solid from its faces; an edge two faces share is one Edge.</summary>
        public Solid(params Face[] faces)
        {
            Faces = new FaceArray(faces);
            var seen = new HashSet<(double, double, double, double, double, double)>();
            var edges = new List<Edge>();
            foreach (var face in faces)
                for (int i = 0; i < face.Loop.Count; i++)
                {
                    XYZ a = face.Loop[i], b = face.Loop[(i + 1) % face.Loop.Count];
                    if (seen.Add((a.X, a.Y, a.Z, b.X, b.Y, b.Z)) && seen.Add((b.X, b.Y, b.Z, a.X, a.Y, a.Z)))
                        edges.Add(new Edge(Line.CreateBound(a, b)));
                }
            Edges = new EdgeArray(edges);
        }
        public FaceArray Faces { get; }
        public EdgeArray Edges { get; }
    }

    public partial class FaceArray : IEnumerable
    {
        private readonly List<Face> items;
        internal FaceArray(IEnumerable<Face> faces) { items = faces.ToList(); }
        public int Size => items.Count;
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public partial class EdgeArray : IEnumerable
    {
        private readonly List<Edge> items;
        internal EdgeArray(IEnumerable<Edge> edges) { items = edges.ToList(); }
        public int Size => items.Count;
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public partial class Mesh : GeometryObject
    {
        private readonly List<XYZ> vertices;
        private readonly List<int> triangles;
        internal Mesh(IEnumerable<XYZ> vertices, IEnumerable<int> triangles) { this.vertices = vertices.ToList(); this.triangles = triangles.ToList(); }
        public IList<XYZ> Vertices => new List<XYZ>(vertices);
        public int NumTriangles => triangles.Count / 3;
        public MeshTriangle get_Triangle(int idx)
        {
            if (idx < 0 || idx >= NumTriangles) throw new ArgumentOutOfRangeException(nameof(idx));
            return new MeshTriangle(vertices[triangles[idx * 3]], vertices[triangles[idx * 3 + 1]], vertices[triangles[idx * 3 + 2]]);
        }
    }

    public partial class MeshTriangle
    {
        private readonly XYZ[] corners;
        internal MeshTriangle(params XYZ[] corners) { this.corners = corners; }
        public XYZ get_Vertex(int idx) => corners[idx];
    }
}
