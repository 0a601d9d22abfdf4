using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace MomentumAddin.Tests
{
    /// <summary>
    /// An open model with one floor plan placed on sheet M1.01 (36×24 in paper, 1/4" = 1'-0"): the
    /// viewport is centred at (1.5, 1.0) ft on the paper and shows the model around (100, 50) ft, cropped
    /// to 90..110 × 40..60 ft; a duct with a known UniqueId sits in the model.
    /// </summary>
    internal sealed class SheetModel
    {
        internal readonly UIApplication Ui = new UIApplication(new Application());
        internal readonly Document Doc;
        internal readonly ViewSheet Sheet;
        internal readonly View Plan;
        internal readonly Element Duct;

        internal SheetModel()
        {
            Doc = Ui.OpenAndActivateDocument("Harbour Tower MEP.rvt").Document;
            var toProjection = Transform.Identity;
            toProjection.BasisX = new XYZ(1 / 48.0, 0, 0); toProjection.BasisY = new XYZ(0, 1 / 48.0, 0); toProjection.BasisZ = new XYZ(0, 0, 1 / 48.0);
            toProjection.Origin = new XYZ(-100 / 48.0, -50 / 48.0, 0);
            var crop = new CurveLoop();
            XYZ a = new XYZ(90, 40, 0), b = new XYZ(110, 40, 0), c = new XYZ(110, 60, 0), d = new XYZ(90, 60, 0);
            crop.Append(Line.CreateBound(a, b)); crop.Append(Line.CreateBound(b, c)); crop.Append(Line.CreateBound(c, d)); crop.Append(Line.CreateBound(d, a));
            Plan = new View { Id = new ElementId(10), Name = "Level 3 - Mechanical", ViewType = ViewType.FloorPlan };
            Plan.ModelToProjection.Add(new TransformWithBoundary(toProjection, crop));
            Sheet = new ViewSheet { Id = new ElementId(11), Name = "Level 3 Mechanical Plan", SheetNumber = "M1.01", Outline = new BoundingBoxUV(0, 0, 3, 2) };
            var viewport = new Viewport
            {
                Id = new ElementId(12), ViewId = Plan.Id,
                BoxOutline = new Outline(new XYZ(1, 0.5, 0), new XYZ(2, 1.5, 0)),
                ProjectionToSheet = Transform.CreateTranslation(new XYZ(1.5, 1.0, 0))
            };
            Sheet.Viewports.Add(viewport.Id);
            Duct = new Element { Id = new ElementId(13), Name = "Rectangular Duct 24x12", UniqueId = "5f1c2a9e-duct-0042" };
            Doc.Add(Plan); Doc.Add(Sheet); Doc.Add(viewport); Doc.Add(Duct);
        }
    }
}
