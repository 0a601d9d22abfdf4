using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Momentum.Core;
using Momentum.DesignCompanion;

namespace Momentum.Commands
{
    /// <summary>
    /// "Export to Design Companion" — writes a reference copy of the chosen disciplines'
    /// geometry to one .mepbg.json file. Per discipline the file holds the exact mesh
    /// (vertices, triangles, feature edges) and the packed polylines of edges and curves,
    /// in Revit's internal coordinates (feet); links at their placed position.
    ///
    /// Nothing is simplified: past the geometry budget the export stops and no file is written.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class ExportToDesignCompanionCommand : IExternalCommand
    {
        internal static readonly Dictionary<string, int> Limits = new Dictionary<string, int>
        {
            { "vertices", 2000000 },
            { "points", 2000000 }
        };

        // Revit category → discipline id (ExportChoice.DisciplineNames); any other model category is "other".
        static readonly Dictionary<string, string> CategoryDisciplines = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Walls", "architecture" }, { "Floors", "architecture" }, { "Roofs", "architecture" }, { "Ceilings", "architecture" },
            { "Doors", "architecture" }, { "Windows", "architecture" }, { "Stairs", "architecture" }, { "Railings", "architecture" },
            { "Columns", "architecture" }, { "Curtain Panels", "architecture" }, { "Curtain Wall Mullions", "architecture" },
            { "Casework", "architecture" }, { "Furniture", "architecture" }, { "Rooms", "architecture" },
            { "Structural Framing", "structure" }, { "Structural Columns", "structure" }, { "Structural Foundations", "structure" },
            { "Structural Connections", "structure" }, { "Structural Rebar", "structure" },
            { "Ducts", "mechanical" }, { "Duct Fittings", "mechanical" }, { "Duct Accessories", "mechanical" },
            { "Flex Ducts", "mechanical" }, { "Duct Insulations", "mechanical" }, { "Air Terminals", "mechanical" },
            { "Mechanical Equipment", "mechanical" },
            { "Pipes", "plumbing" }, { "Pipe Fittings", "plumbing" }, { "Pipe Accessories", "plumbing" },
            { "Flex Pipes", "plumbing" }, { "Pipe Insulations", "plumbing" }, { "Plumbing Fixtures", "plumbing" },
            { "Sprinklers", "fire" }, { "Fire Alarm Devices", "fire" },
            { "Cable Trays", "electrical" }, { "Cable Tray Fittings", "electrical" }, { "Conduits", "electrical" },
            { "Conduit Fittings", "electrical" }, { "Electrical Equipment", "electrical" }, { "Electrical Fixtures", "electrical" },
            { "Lighting Fixtures", "electrical" }, { "Lighting Devices", "electrical" }
        };

        sealed class Part
        {
            internal readonly ExactMesh Mesh = new ExactMesh();
            internal readonly ExactLinework Lines = new ExactLinework();
        }

        public Result Execute(ExternalCommandData data, ref string msg, ElementSet elements)
        {
            UIDocument uidoc = data.Application.ActiveUIDocument;
            Document doc = uidoc?.Document;
            if (doc == null)
            {
                TaskDialog.Show("Design Companion", "Open a model first, then run Export to Design Companion.");
                return Result.Cancelled;
            }
            var selection = uidoc.Selection.GetElementIds();
            var choice = ExportChoiceWindow.Pick(data.Application.MainWindowHandle, selection.Count, doc.ActiveView is View3D);
            if (choice == null) return Result.Cancelled;
            var save = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export to Design Companion",
                Filter = "Design Companion geometry (*.mepbg.json)|*.mepbg.json",
                FileName = doc.Title + ".mepbg.json"
            };
            if (save.ShowDialog() != true) return Result.Cancelled;
            try
            {
                var totals = Export(doc, doc.ActiveView, choice, selection, save.FileName, Limits);
                TaskDialog.Show("Design Companion", "Exported " + totals["vertices"] + " vertices, " + totals["triangles"]
                    + " triangles and " + totals["polylines"] + " polylines to\n" + save.FileName);
                return Result.Succeeded;
            }
            catch (GeometryCapacityException ex)
            {
                TaskDialog.Show("Design Companion", ex.Message);
                return Result.Failed;
            }
            catch (Exception ex)
            {
                Logger.Warn("DesignCompanion: export failed", ex);
                TaskDialog.Show("Design Companion", "The export failed:\n" + ex.Message);
                return Result.Failed;
            }
        }

        // Collects the chosen geometry, then writes the file only when everything fitted the limits.
        internal static Dictionary<string, int> Export(Document doc, View view, ExportChoice choice,
            ICollection<ElementId> selection, string path, IDictionary<string, int> limits)
        {
            var parts = choice.Disciplines.ToDictionary(id => id, id => new Part(), StringComparer.Ordinal);
            var counts = new Dictionary<string, int> { { "vertices", 0 }, { "points", 0 } };
            Action<string> check = context =>
            {
                counts["vertices"] = parts.Values.Sum(p => p.Mesh.VertexCount);
                counts["points"] = parts.Values.Sum(p => p.Lines.PackingPointLowerBound);
                foreach (var limit in limits)
                    if (counts[limit.Key] > limit.Value) throw new GeometryCapacityException(limit.Key, context, counts, limits);
            };

            bool fromView = choice.Scope == "view";
            IEnumerable<Element> hostElements = choice.Scope == "selection"
                ? selection.Select(doc.GetElement).Where(e => e != null)
                : (fromView ? new FilteredElementCollector(doc, view.Id) : new FilteredElementCollector(doc)).WhereElementIsNotElementType();
            var fine = new Options { DetailLevel = ViewDetailLevel.Fine };
            AddElements(doc.Title, hostElements, Transform.Identity, fromView ? new Options { View = view } : fine, parts, check);
            if (choice.Links)
                foreach (RevitLinkInstance link in (fromView ? new FilteredElementCollector(doc, view.Id) : new FilteredElementCollector(doc)).OfClass(typeof(RevitLinkInstance)))
                {
                    Document linked = link.GetLinkDocument();
                    if (linked == null) continue;   // unloaded link
                    Transform placed = link.GetTotalTransform();
                    IEnumerable<Element> linkedElements = new FilteredElementCollector(linked).WhereElementIsNotElementType();
                    AddElements(linked.Title, fromView ? ShownIn(view, linkedElements, placed) : linkedElements, placed, fine, parts, check);
                }

            var disciplines = new List<object>();
            var totals = new Dictionary<string, int> { { "vertices", 0 }, { "triangles", 0 }, { "polylines", 0 } };
            int points = 0;
            foreach (var name in ExportChoice.DisciplineNames)
            {
                Part part;
                if (!parts.TryGetValue(name.Key, out part) || part.Mesh.VertexCount == 0 && part.Lines.EdgeCount == 0) continue;
                var polylines = part.Lines.Build();
                points += polylines.Sum(p => p.Points.Count);
                totals["vertices"] += part.Mesh.VertexCount;
                totals["triangles"] += part.Mesh.Triangles.Count / 3;
                totals["polylines"] += polylines.Count;
                disciplines.Add(new Dictionary<string, object>
                {
                    { "id", name.Key },
                    { "name", name.Value },
                    { "vertices", part.Mesh.Vertices },
                    { "triangles", part.Mesh.Triangles },
                    { "featureEdges", part.Mesh.FeatureEdges() },
                    { "polylines", polylines.Select(p => new Dictionary<string, object> { { "closed", p.Closed }, { "points", p.Points } }).ToList() }
                });
            }
            // The packed polylines repeat points where trails cross; the budget counts what is written.
            counts["points"] = points;
            int pointLimit;
            if (limits.TryGetValue("points", out pointLimit) && points > pointLimit)
                throw new GeometryCapacityException("points", "the packed linework of " + doc.Title, counts, limits);

            var file = new Dictionary<string, object>
            {
                { "format", "mepbg" },
                { "version", 1 },
                { "units", "feet" },
                { "source", doc.Title },
                { "scope", choice.Scope },
                { "disciplines", disciplines }
            };
            File.WriteAllText(path, JsonMini.Serialize(file), new UTF8Encoding(false));
            return totals;
        }

        // A linked model's elements the way the view shows them: none of a category the view hides and, under
        // an active section box, none whose box lies wholly outside it, judged along the link's axes (the section box
        // taken into the link's coordinates) and along the section box's own (the element's box taken into them).
        static IEnumerable<Element> ShownIn(View view, IEnumerable<Element> elements, Transform placed)
        {
            elements = elements.Where(e => e.Category == null || !view.GetCategoryHidden(e.Category.Id));
            var view3D = view as View3D;
            if (view3D == null || !view3D.IsSectionBoxActive) return elements;
            BoundingBoxXYZ box = view3D.GetSectionBox();
            Transform toLink = placed.Inverse.Multiply(box.Transform), toBox = toLink.Inverse;
            BoundingBoxXYZ inLink = Moved(box.Min, box.Max, toLink);
            return elements.Where(e =>
            {
                BoundingBoxXYZ b = e.get_BoundingBox(null);
                return b == null || Overlaps(inLink, b.Min, b.Max) && Overlaps(Moved(b.Min, b.Max, toBox), box.Min, box.Max);
            });
        }

        // The box along the axes around low..high with its corners moved by the transform.
        static BoundingBoxXYZ Moved(XYZ low, XYZ high, Transform transform)
        {
            var corners = (from x in new[] { low.X, high.X } from y in new[] { low.Y, high.Y } from z in new[] { low.Z, high.Z }
                           select transform.OfPoint(new XYZ(x, y, z))).ToList();
            return new BoundingBoxXYZ
            {
                Min = new XYZ(corners.Min(p => p.X), corners.Min(p => p.Y), corners.Min(p => p.Z)),
                Max = new XYZ(corners.Max(p => p.X), corners.Max(p => p.Y), corners.Max(p => p.Z))
            };
        }

        static bool Overlaps(BoundingBoxXYZ a, XYZ min, XYZ max)
        {
            return a.Max.X >= min.X && a.Min.X <= max.X && a.Max.Y >= min.Y && a.Min.Y <= max.Y && a.Max.Z >= min.Z && a.Min.Z <= max.Z;
        }

        static void AddElements(string source, IEnumerable<Element> elements, Transform transform, Options options,
            Dictionary<string, Part> parts, Action<string> check)
        {
            foreach (Element element in elements)
            {
                // A link instance's geometry is the linked model: links come in only when chosen.
                if (element.Category == null || element is RevitLinkInstance) continue;
                string discipline;
                if (!CategoryDisciplines.TryGetValue(element.Category.Name ?? "", out discipline)) discipline = "other";
                Part part;
                if (!parts.TryGetValue(discipline, out part)) continue;
                GeometryElement geometry = element.get_Geometry(options);
                if (geometry == null) continue;
                string context = element.Category.Name + " element " + element.Id + " in " + source;
                AddGeometry(geometry, transform, part, () => check(context));
            }
        }

        static void AddGeometry(GeometryElement geometry, Transform transform, Part part, Action check)
        {
            bool mirror = transform.Determinant < 0;
            foreach (GeometryObject item in geometry)
            {
                if (item is GeometryInstance instance)
                {
                    AddGeometry(instance.GetSymbolGeometry(), transform.Multiply(instance.Transform), part, check);
                    continue;
                }
                if (item is Solid solid)
                {
                    foreach (Face face in solid.Faces) AddMesh(face.Triangulate(), transform, mirror, part);
                    foreach (Edge edge in solid.Edges) AddLine(edge.Tessellate(), transform, part);
                }
                else if (item is Mesh mesh) AddMesh(mesh, transform, mirror, part);
                else if (item is Curve curve) AddLine(curve.Tessellate(), transform, part);
                else if (item is PolyLine polyline) AddLine(polyline.GetCoordinates(), transform, part);
                check();
            }
        }

        static void AddMesh(Mesh mesh, Transform transform, bool mirror, Part part)
        {
            for (int i = 0; i < mesh.NumTriangles; i++)
            {
                MeshTriangle triangle = mesh.get_Triangle(i);
                var corners = new int[3];
                for (int k = 0; k < 3; k++)
                {
                    XYZ p = transform.OfPoint(triangle.get_Vertex(k));
                    corners[k] = part.Mesh.AddVertex(p.X, p.Y, p.Z);
                }
                part.Mesh.AddTriangle(corners[0], corners[1], corners[2], mirror);
            }
        }

        static void AddLine(IList<XYZ> points, Transform transform, Part part)
        {
            part.Lines.Add(points.Select(p => transform.OfPoint(p)).Select(p => new[] { p.X, p.Y, p.Z }).ToList(), false);
        }
    }
}
