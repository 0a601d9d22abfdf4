using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Momentum.Core;

namespace Momentum.Commands
{
    /// <summary>
    /// "Import from Design Companion" — adds a returned .mepbg.json file to the open model as
    /// reference geometry: one Generic Model DirectShape per discipline, holding its mesh and
    /// its polylines. Only new elements are created; existing elements are never touched.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ImportFromDesignCompanionCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet elements)
        {
            Document doc = data.Application.ActiveUIDocument?.Document;
            if (doc == null)
            {
                TaskDialog.Show("Design Companion", "Open a model first, then run Import from Design Companion.");
                return Result.Cancelled;
            }
            var open = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Import from Design Companion",
                Filter = "Design Companion geometry (*.mepbg.json)|*.mepbg.json"
            };
            if (open.ShowDialog() != true) return Result.Cancelled;
            try
            {
                var shapes = Import(doc, open.FileName);
                TaskDialog.Show("Design Companion", "Added " + shapes.Count + " Generic Model reference shape(s) from\n" + open.FileName);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                Logger.Warn("DesignCompanion: import failed", ex);
                TaskDialog.Show("Design Companion", "The file couldn't be imported:\n" + ex.Message);
                return Result.Failed;
            }
        }

        internal static List<DirectShape> Import(Document doc, string path)
        {
            var file = JsonMini.Parse(File.ReadAllText(path)) as Dictionary<string, object>;
            object format, disciplines;
            if (file == null || !file.TryGetValue("format", out format) || !"mepbg".Equals(format)
                || !file.TryGetValue("disciplines", out disciplines) || !(disciplines is List<object>))
                throw new FormatException("This is not a Design Companion geometry file (.mepbg.json).");
            var shapes = new List<DirectShape>();
            using (var transaction = new Transaction(doc, "Import from Design Companion"))
            {
                transaction.Start();
                foreach (Dictionary<string, object> part in (List<object>)disciplines)
                {
                    var v = ((List<object>)part["vertices"]).Select(Convert.ToDouble).ToList();
                    Func<object, XYZ> vertex = index => { int i = Convert.ToInt32(index) * 3; return new XYZ(v[i], v[i + 1], v[i + 2]); };
                    var triangles = (List<object>)part["triangles"];
                    var geometry = new List<GeometryObject>();
                    if (triangles.Count > 0)
                    {
                        var builder = new TessellatedShapeBuilder { Target = TessellatedShapeBuilderTarget.Mesh, Fallback = TessellatedShapeBuilderFallback.Salvage };
                        builder.OpenConnectedFaceSet(false);
                        for (int i = 0; i + 2 < triangles.Count; i += 3)
                            builder.AddFace(new TessellatedFace(new[] { vertex(triangles[i]), vertex(triangles[i + 1]), vertex(triangles[i + 2]) }, ElementId.InvalidElementId));
                        builder.CloseConnectedFaceSet();
                        builder.Build();
                        geometry.AddRange(builder.GetBuildResult().GetGeometricalObjects());
                    }
                    foreach (Dictionary<string, object> line in (List<object>)part["polylines"])
                    {
                        var points = ((List<object>)line["points"]).Cast<List<object>>()
                            .Select(p => new XYZ(Convert.ToDouble(p[0]), Convert.ToDouble(p[1]), Convert.ToDouble(p[2]))).ToList();
                        object closed;
                        if (line.TryGetValue("closed", out closed) && true.Equals(closed)) points.Add(points[0]);
                        geometry.Add(PolyLine.Create(points));
                    }
                    var shape = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
                    shape.ApplicationId = "Momentum";
                    shape.ApplicationDataId = "DesignCompanion:" + part["id"];
                    shape.SetName("Design Companion - " + part["name"]);
                    shape.SetShape(geometry);
                    shapes.Add(shape);
                }
                transaction.Commit();
            }
            return shapes;
        }
    }
}
