using System;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;

namespace NavisworksHost
{
    // A small coordination model: an architectural and a structural Revit model whose elements have boxes,
    // one clash test with clashes (the first with a viewpoint saved with it) and a clash group, and a saved viewpoint.
    internal static class SampleModel
    {
        public static Document Build(string fileName)
        {
            var document = new Document(fileName);
            ModelItem[] walls = AddModel(document, "Architecture.rvt", "Walls", new[] { "Basic Wall 200", "Basic Wall 300", "Curtain Wall" }, 310100,
                i => Box(i * 4, 0, 0, i * 4 + 0.3, 6, 3));
            ModelItem[] beams = AddModel(document, "Structure.rvt", "Structural Framing", new[] { "UB 406x178", "UB 305x165", "HEA 200" }, 520200,
                i => Box(0, i * 2 + 1, 2.6, 12, i * 2 + 1.2, 3));

            var test = new ClashTest("Walls vs Beams");
            test.Children.Add(Clash("Clash1", walls[0], beams[0], ClashResultStatus.New));
            test.Children.Add(Clash("Clash2", walls[1], beams[0], ClashResultStatus.Active));
            var group = new ClashResultGroup("Level 2 curtain wall") { Status = ClashResultStatus.Reviewed };
            group.Children.Add(Clash("Clash3", walls[2], beams[1], ClashResultStatus.Reviewed));
            group.Children.Add(Clash("Clash4", walls[2], beams[2], ClashResultStatus.New));
            test.Children.Add(group);
            test.Children[0].Comments.Add(new Comment("Move the beam down 100 mm.", CommentStatus.Active) { Author = "Coordinator", Id = 1 });
            ((ClashResult)test.Children[0]).Viewpoint = new Viewpoint { Position = new Point3D(0.2, -2, 4) };
            document.GetClash().TestsData.Tests.Add(test);

            document.SavedViewpoints.Value.Add(new SavedViewpoint("Level 2 overview", new Viewpoint { Position = new Point3D(10, -20, 15) }));
            return document;
        }

        private static ModelItem[] AddModel(Document document, string file, string category, string[] names, int firstId, Func<int, BoundingBox3D> box)
        {
            var root = new ModelItem(file) { InstanceGuid = Guid.NewGuid() };
            document.Models.Add(new Model(root) { FileName = file, SourceFileName = file, PublishProperties = new PublishProperties { Publisher = "Coordination Ltd", Author = "Coordinator" } });
            var level = root.Add(new ModelItem("Level 2") { InstanceGuid = Guid.NewGuid() });
            var items = new ModelItem[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                var element = level.Add(new ModelItem(names[i]) { InstanceGuid = Guid.NewGuid() });
                var id = new PropertyCategory(PropertyCategoryNames.RevitElementId, "Element ID");
                id.Properties.Add(new DataProperty(DataPropertyNames.RevitElementIdValue, "Value", VariantData.FromInt32(firstId + i)));
                var data = new PropertyCategory("LcRevitData_Element", "Element");
                data.Properties.Add(new DataProperty("LcRevitPropertyElementCategory", "Category", VariantData.FromDisplayString(category)));
                data.Properties.Add(new DataProperty("LcRevitPropertyElementUniqueId", "UniqueId", VariantData.FromDisplayString(Guid.NewGuid().ToString("D") + "-" + (firstId + i).ToString("x8"))));
                element.PropertyCategories.Add(id);
                element.PropertyCategories.Add(data);
                items[i] = element.Add(new ModelItem("Solid") { InstanceGuid = Guid.NewGuid(), Bounds = box(i) });
            }
            return items;
        }

        private static BoundingBox3D Box(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
        {
            return new BoundingBox3D(new Point3D(minX, minY, minZ), new Point3D(maxX, maxY, maxZ));
        }

        private static ClashResult Clash(string name, ModelItem first, ModelItem second, ClashResultStatus status)
        {
            // The clash lies in the middle of where the two items' boxes meet.
            BoundingBox3D a = first.Bounds, b = second.Bounds;
            var meet = new BoundingBox3D(new Point3D(Math.Max(a.Min.X, b.Min.X), Math.Max(a.Min.Y, b.Min.Y), Math.Max(a.Min.Z, b.Min.Z)),
                new Point3D(Math.Min(a.Max.X, b.Max.X), Math.Min(a.Max.Y, b.Max.Y), Math.Min(a.Max.Z, b.Max.Z)));
            return new ClashResult(name, first, second) { Status = status, Center = meet.Center };
        }
    }
}
