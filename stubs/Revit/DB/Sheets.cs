// Stands in for the Revit API (RevitAPI.dll): views with their direction and model-to-projection
// transforms (each with its crop boundary), sheets with their paper outline and viewports, viewports
// placing a view on a sheet, curve loops and curve end points, and the sheets' PDF export.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Autodesk.Revit.DB
{
    public enum ViewType { Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, Schedule, DrawingSheet, Section, Detail, DraftingView, Legend }

    public partial class View
    {
        public ViewType ViewType { get; set; } = ViewType.ThreeD;
        public XYZ ViewDirection { get; set; } = new XYZ(0, 0, 1);
        public bool IsTemplate { get; set; }
        public List<TransformWithBoundary> ModelToProjection { get; } = new List<TransformWithBoundary>();
        public IList<TransformWithBoundary> GetModelToProjectionTransforms() => new List<TransformWithBoundary>(ModelToProjection);
    }

    public partial class ViewSheet : View
    {
        public ViewSheet() { ViewType = ViewType.DrawingSheet; }
        public string SheetNumber { get; set; }
        public bool IsPlaceholder { get; set; }
        public bool CanBePrinted { get; set; } = true;
        public BoundingBoxUV Outline { get; set; }
        public ISet<ElementId> Viewports { get; } = new HashSet<ElementId>();
        public ISet<ElementId> GetAllViewports() => new HashSet<ElementId>(Viewports);
    }

    public partial class Viewport : Element
    {
        public ElementId ViewId { get; set; }
        // Where the viewport sits on its sheet and how the view's projection maps onto the paper.
        public Outline BoxOutline { get; set; }
        public Transform ProjectionToSheet { get; set; } = Transform.Identity;
        public Outline GetBoxOutline() => BoxOutline;
        public Transform GetProjectionToSheetTransform() => new Transform(ProjectionToSheet);
    }

    public partial class TransformWithBoundary
    {
        private readonly Transform transform;
        private readonly CurveLoop boundary;
        public TransformWithBoundary(Transform transform, CurveLoop boundary) { this.transform = transform; this.boundary = boundary; }
        public Transform GetModelToProjectionTransform() => new Transform(transform);
        public CurveLoop GetBoundary() => boundary;
    }

    public abstract partial class Curve
    {
        public XYZ GetEndPoint(int index) { var points = Tessellate(); return points[index == 0 ? 0 : points.Count - 1]; }
    }

    public partial class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> curves = new List<Curve>();
        public void Append(Curve curve) => curves.Add(curve);
        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum ExportPaperFormat { Default }
    public enum ZoomType { FitToPage, Zoom }
    public enum PaperPlacementType { Center, LowerLeft }
    public enum ColorDepthType { BlackLine, GrayScale, Color }
    public enum RasterQualityType { Low, Medium, High, Presentation }

    public partial class PDFExportOptions
    {
        public bool Combine { get; set; } = true;
        public ExportPaperFormat PaperFormat { get; set; }
        public ZoomType ZoomType { get; set; }
        public int ZoomPercentage { get; set; } = 100;
        public PaperPlacementType PaperPlacement { get; set; }
        public ColorDepthType ColorDepth { get; set; }
        public RasterQualityType RasterQuality { get; set; }
        public bool HideCropBoundaries { get; set; }
        public bool HideScopeBoxes { get; set; }
        public bool HideReferencePlane { get; set; }
        public bool HideUnreferencedViewTags { get; set; }
        public bool MaskCoincidentLines { get; set; }
        public bool StopOnError { get; set; } = true;
    }

    public partial class Document
    {
        public bool IsLinked { get; set; }

        // Writes one single-page PDF per sheet into the folder (its text is the sheet's number and name).
        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
        {
            foreach (ElementId id in viewIds)
            {
                var sheet = GetElement(id) as ViewSheet;
                if (sheet == null) { if (options.StopOnError) return false; continue; }
                string text = sheet.SheetNumber + " - " + sheet.Name;
                string stream = "BT /F1 12 Tf 72 720 Td (" + text.Replace("(", "[").Replace(")", "]") + ") Tj ET";
                string pdf = "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n" +
                    "3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 612 792]/Contents 4 0 R>>endobj\n" +
                    "4 0 obj<</Length " + stream.Length + ">>stream\n" + stream + "\nendstream endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n";
                File.WriteAllText(Path.Combine(folder, "Sheet - " + sheet.SheetNumber + ".pdf"), pdf, Encoding.ASCII);
            }
            return true;
        }
    }
}
