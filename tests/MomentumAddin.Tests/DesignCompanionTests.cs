using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Momentum.Commands;
using Momentum.Core;
using Momentum.DesignCompanion;
using Xunit;

namespace MomentumAddin.Tests
{
    public class DesignCompanionTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "design-companion-tests", Guid.NewGuid().ToString("N"));
        readonly Application revit = new Application();
        static readonly Dictionary<string, int> Roomy = new Dictionary<string, int> { { "vertices", 1000 }, { "points", 1000 } };

        public DesignCompanionTests() { Directory.CreateDirectory(dir); }
        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        // A box from its six faces, corners counter-clockwise seen from outside.
        static Solid Box(double x0, double y0, double z0, double x1, double y1, double z1)
        {
            Func<double, double, double, XYZ> p = (x, y, z) => new XYZ(x, y, z);
            return new Solid(
                new Face(p(x0, y0, z0), p(x0, y1, z0), p(x1, y1, z0), p(x1, y0, z0)),
                new Face(p(x0, y0, z1), p(x1, y0, z1), p(x1, y1, z1), p(x0, y1, z1)),
                new Face(p(x0, y0, z0), p(x1, y0, z0), p(x1, y0, z1), p(x0, y0, z1)),
                new Face(p(x0, y1, z0), p(x0, y1, z1), p(x1, y1, z1), p(x1, y1, z0)),
                new Face(p(x0, y0, z0), p(x0, y0, z1), p(x0, y1, z1), p(x0, y1, z0)),
                new Face(p(x1, y0, z0), p(x1, y1, z0), p(x1, y1, z1), p(x1, y0, z1)));
        }

        static Element Add(Document doc, long id, string category, params GeometryObject[] geometry)
        {
            var element = new Element { Id = new ElementId(id), Category = new Category { Name = category } };
            element.SetGeometry(geometry);
            doc.Add(element);
            return element;
        }

        static ExportChoice Choice(bool links = false, params string[] disciplines)
        {
            return new ExportChoice
            {
                Scope = "model",
                Links = links,
                Disciplines = new HashSet<string>(disciplines.Length > 0 ? disciplines : ExportChoice.DisciplineNames.Select(d => d.Key))
            };
        }

        // Two duct boxes touching along one edge (the second a placed family instance) and a pipe line.
        Document SmallModel()
        {
            var doc = revit.NewProjectDocument(null);
            doc.Title = "Plant";
            Add(doc, 10, "Ducts", Box(0, 0, 0, 1, 1, 1));
            Add(doc, 11, "Duct Fittings", new GeometryInstance(Transform.CreateTranslation(new XYZ(1, 1, 0)), Box(0, 0, 0, 1, 1, 1)));
            Add(doc, 12, "Pipes", Line.CreateBound(new XYZ(3, 0, 0), new XYZ(4, 0, 0)));
            return doc;
        }

        static Dictionary<string, object> Discipline(string path, string id)
        {
            var file = (Dictionary<string, object>)JsonMini.Parse(File.ReadAllText(path));
            return ((List<object>)file["disciplines"]).Cast<Dictionary<string, object>>().Single(d => (string)d["id"] == id);
        }

        static int Count(Dictionary<string, object> part, string key) { return ((List<object>)part[key]).Count; }

        [Fact]
        public void ExportWritesExactMeshAndPackedLineworkPerDiscipline()
        {
            string path = Path.Combine(dir, "plant.mepbg.json");
            var totals = ExportToDesignCompanionCommand.Export(SmallModel(), null, Choice(), new ElementId[0], path, Roomy);

            // 16 corners less the 2 of the shared edge; 12 faces as 24 triangles; 23 distinct edges, all
            // 14 corners odd, so 7 trails; the line is one more polyline in its own discipline.
            var ducts = Discipline(path, "mechanical");
            Assert.Equal(14 * 3, Count(ducts, "vertices"));
            Assert.Equal(24 * 3, Count(ducts, "triangles"));
            Assert.Equal(23 * 2, Count(ducts, "featureEdges"));
            var polylines = ((List<object>)ducts["polylines"]).Cast<Dictionary<string, object>>().ToList();
            Assert.Equal(7, polylines.Count);
            Assert.Equal(23 + 7, polylines.Sum(p => ((List<object>)p["points"]).Count));
            var pipes = Discipline(path, "plumbing");
            Assert.Equal(0, Count(pipes, "triangles"));
            Assert.Equal(new object[] { 3.0, 0.0, 0.0 }, ((List<object>)((List<object>)((Dictionary<string, object>)((List<object>)pipes["polylines"]).Single())["points"])[0]).ToArray());
            Assert.Equal(14, totals["vertices"]);
            Assert.Equal(24, totals["triangles"]);
            Assert.Equal(8, totals["polylines"]);
        }

        [Fact]
        public void ExportPastTheBudgetThrowsAndWritesNoFile()
        {
            string path = Path.Combine(dir, "plant.mepbg.json");
            var doc = SmallModel();

            var vertices = Assert.Throws<GeometryCapacityException>(() => ExportToDesignCompanionCommand.Export(doc, null, Choice(), new ElementId[0], path,
                new Dictionary<string, int> { { "vertices", 10 }, { "points", 1000 } }));
            Assert.Equal("vertices", vertices.Data["mepdc.exceeded"]);
            Assert.Contains("Duct Fittings element 11 in Plant", vertices.Message);

            // While walking the budget holds (25 points at least); the packed polylines need 32.
            var points = Assert.Throws<GeometryCapacityException>(() => ExportToDesignCompanionCommand.Export(doc, null, Choice(), new ElementId[0], path,
                new Dictionary<string, int> { { "vertices", 1000 }, { "points", 28 } }));
            Assert.Equal("points", points.Data["mepdc.exceeded"]);
            Assert.Equal(32, points.Data["mepdc.points"]);
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void ExportTakesChosenDisciplinesAndScopeAndPlacesLinksMirroredInstancesOutward()
        {
            var doc = SmallModel();
            var linked = revit.NewProjectDocument(null);
            // Mirrored in X: the box lands on [-1,0] and its faces must still face outward.
            var mirror = Transform.Identity;
            mirror.BasisX = new XYZ(-1, 0, 0);
            Add(linked, 20, "Ducts", new GeometryInstance(mirror, Box(0, 0, 0, 1, 1, 1)));
            var link = new RevitLinkInstance(linked, Transform.CreateTranslation(new XYZ(0, 0, 10))) { Id = new ElementId(30), Category = new Category { Name = "RVT Links" } };
            link.SetGeometry(new GeometryInstance(Transform.Identity, Box(0, 0, 0, 1, 1, 1)));
            doc.Add(link);

            string path = Path.Combine(dir, "linked.mepbg.json");
            ExportToDesignCompanionCommand.Export(doc, null, Choice(true, "mechanical"), new ElementId[0], path, Roomy);
            var ducts = Discipline(path, "mechanical");
            var v = ((List<object>)ducts["vertices"]).Select(Convert.ToDouble).ToList();
            var t = ((List<object>)ducts["triangles"]).Select(Convert.ToInt32).ToList();
            Assert.Equal((14 + 8) * 3, v.Count);
            var file = (Dictionary<string, object>)JsonMini.Parse(File.ReadAllText(path));
            Assert.Single((List<object>)file["disciplines"]);
            // Every linked triangle's normal points away from the mirrored box's centre (-0.5, 0.5, 10.5).
            for (int i = 24 * 3; i < t.Count; i += 3)
            {
                Func<int, XYZ> at = k => new XYZ(v[t[i + k] * 3], v[t[i + k] * 3 + 1], v[t[i + k] * 3 + 2]);
                XYZ a = at(0), b = at(1), c = at(2);
                var normal = new XYZ(b.X - a.X, b.Y - a.Y, b.Z - a.Z).CrossProduct(new XYZ(c.X - a.X, c.Y - a.Y, c.Z - a.Z));
                Assert.InRange(a.Z, 10.0, 11.0);
                Assert.True(normal.DotProduct(new XYZ(a.X + 0.5, a.Y - 0.5, a.Z - 10.5)) > 0);
            }

            ExportToDesignCompanionCommand.Export(doc, null, new ExportChoice { Scope = "selection", Disciplines = new HashSet<string> { "mechanical" } },
                new[] { new ElementId(10) }, path, Roomy);
            Assert.Equal(8 * 3, Count(Discipline(path, "mechanical"), "vertices"));

            // "Current 3D view" reads a link as the view shows it: not the hidden Duct Fittings (element 22), not the box
            // wholly outside the section box (21); the box's z 9..12 is -1..2 in the link. The whole model takes them all.
            Func<double, BoundingBoxXYZ> boxAt = x => new BoundingBoxXYZ { Min = new XYZ(x, 0, 0), Max = new XYZ(x + 1, 1, 1) };
            linked.GetElement(new ElementId(20)).BoundingBox = boxAt(-1);
            Add(linked, 21, "Ducts", Box(50, 0, 0, 51, 1, 1)).BoundingBox = boxAt(50);
            var hidden = Add(linked, 22, "Duct Fittings", Box(2, 0, 0, 3, 1, 1));
            hidden.BoundingBox = boxAt(2);
            hidden.Category.Id = new ElementId(-2008010);
            var view = new View3D { IsSectionBoxActive = true, SectionBox = new BoundingBoxXYZ { Min = new XYZ(-2, -1, 9), Max = new XYZ(5, 5, 12) } };
            view.HiddenCategories.Add(hidden.Category.Id);
            var inView = new ExportChoice { Scope = "view", Links = true, Disciplines = new HashSet<string> { "mechanical" } };
            ExportToDesignCompanionCommand.Export(doc, view, inView, new ElementId[0], path, Roomy);
            Assert.Equal((14 + 8) * 3, Count(Discipline(path, "mechanical"), "vertices"));
            // A section box turned 45 degrees along the diagonal from the origin: 21 lies in its square outline, not in it.
            double r = Math.Sqrt(0.5);
            view.SectionBox = new BoundingBoxXYZ { Min = new XYZ(0, -1, 9), Max = new XYZ(80, 1, 12) };
            view.SectionBox.Transform.BasisX = new XYZ(r, r, 0);
            view.SectionBox.Transform.BasisY = new XYZ(-r, r, 0);
            ExportToDesignCompanionCommand.Export(doc, view, inView, new ElementId[0], path, Roomy);
            Assert.Equal((14 + 8) * 3, Count(Discipline(path, "mechanical"), "vertices"));
            ExportToDesignCompanionCommand.Export(doc, view, Choice(true, "mechanical"), new ElementId[0], path, Roomy);
            Assert.Equal((14 + 3 * 8) * 3, Count(Discipline(path, "mechanical"), "vertices"));
        }

        [Fact]
        public void ImportAddsOneGenericModelDirectShapePerDisciplineAndLeavesTheModel()
        {
            string path = Path.Combine(dir, "plant.mepbg.json");
            ExportToDesignCompanionCommand.Export(SmallModel(), null, Choice(), new ElementId[0], path, Roomy);
            var doc = revit.NewProjectDocument(null);
            var wall = Add(doc, 5, "Walls", Box(0, 0, 0, 1, 1, 1));
            var before = new FilteredElementCollector(doc).Select(e => e.Id).ToList();

            var shapes = ImportFromDesignCompanionCommand.Import(doc, path);

            Assert.Equal(new[] { "Design Companion - Mechanical (HVAC)", "Design Companion - Plumbing and piping" }, shapes.Select(s => s.Name));
            Assert.All(shapes, s => Assert.Equal("Generic Models", s.Category.Name));
            var ducts = shapes[0].get_Geometry(new Options()).ToList();
            Assert.Equal(24, ducts.OfType<Mesh>().Single().NumTriangles);
            Assert.Equal(7, ducts.OfType<PolyLine>().Count());
            Assert.Equal(4.0, shapes[1].get_Geometry(new Options()).OfType<PolyLine>().Single().GetCoordinates()[1].X);
            Assert.Equal(before.Concat(shapes.Select(s => s.Id)), new FilteredElementCollector(doc).Select(e => e.Id));
            Assert.Same(wall, doc.GetElement(new ElementId(5)));
            Assert.False(doc.IsModifiable);

            File.WriteAllText(path, "{\"format\":\"other\"}");
            Assert.Throws<FormatException>(() => ImportFromDesignCompanionCommand.Import(doc, path));
            Assert.Equal(before.Count + 2, new FilteredElementCollector(doc).Count());
        }
    }
}
