using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Momentum.Core
{
    /// <summary>
    /// Plain (no WPF) paper→model math for one sheet. The classic trap: a point can sit
    /// inside a viewport's *box* while the model stack is clipped to a crop smaller than
    /// that box, so membership is tested against the model→sheet-mapped crop loop (when
    /// present), not the box outline.
    /// </summary>
    internal static class SheetTransform
    {
        internal sealed class Hit
        {
            public XYZ ModelPoint;          // model-space point on the picked viewport
            public XYZ ViewDirection;       // world-space view normal
            public ElementId ViewId;
            public string ViewName;
        }

        /// <summary>
        /// Map a normalized paper position (0..1, origin top-left) on a sheet to a model
        /// point + the viewport's view direction. Native PDF coordinates are bottom-left, so
        /// y is flipped with V = Min.V + (1 − ny)·(Max.V − Min.V). Returns null when no
        /// viewport's stack genuinely contains the point or the geometry can't be compared.
        /// </summary>
        internal static Hit PaperToModel(ViewSheet sheet, double nx, double ny)
        {
            if (sheet == null) return null;
            var doc = sheet.Document;
            var box = sheet.Outline; // paper U/V span
            if (box == null) return null;

            double u = box.Min.U + nx * (box.Max.U - box.Min.U);
            double v = box.Min.V + (1.0 - ny) * (box.Max.V - box.Min.V);
            var pt = new XYZ(u, v, 0);

            foreach (ElementId vpId in sheet.GetAllViewports())
            {
                var vp = doc.GetElement(vpId) as Viewport;
                if (vp == null) continue;
                Outline box2d;
                try { box2d = vp.GetBoxOutline(); } catch { continue; }
                if (box2d == null) continue;
                if (!box2d.Contains(pt, 1e-6)) continue;

                var view = doc.GetElement(vp.ViewId) as View;
                if (view == null) continue;

                Transform projectionToSheet;
                try { projectionToSheet = new Transform(vp.GetProjectionToSheetTransform()); } catch { continue; }

                IList<TransformWithBoundary> mods;
                try { mods = view.GetModelToProjectionTransforms(); } catch { continue; }

                // Iterate every model→projection entry (a view may carry more than one, each
                // with its own transform and boundary); the first whose boundary passes the
                // point wins.
                foreach (var mod in mods)
                {
                    Transform modelToProjection;
                    try { modelToProjection = mod.GetModelToProjectionTransform(); } catch { continue; }
                    Transform sheetToModel;
                    try { sheetToModel = projectionToSheet.Multiply(modelToProjection).Inverse; } catch { continue; }
                    var modelPoint = sheetToModel.OfPoint(pt);

                    CurveLoop boundary = null;
                    try { boundary = mod.GetBoundary(); } catch { /* treat as unknown */ }
                    if (boundary == null || PointInLoop(modelPoint, boundary))
                    {
                        return new Hit
                        {
                            ModelPoint = modelPoint,
                            ViewDirection = view.ViewDirection,
                            ViewId = view.Id,
                            ViewName = view.Name
                        };
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// True if <paramref name="p"/> lies inside the (assumed planar) model boundary loop.
        /// CurveLoop has no Contains, so: project the loop's vertices into the boundary plane,
        /// then ray-cast (even-odd) in that plane. Fails open (treat as inside) if anything
        /// can't be resolved, so a geometry quirk degrades to box-only behavior rather than
        /// hiding the marker.
        /// </summary>
        private static bool PointInLoop(XYZ p, CurveLoop loop)
        {
            try
            {
                var pts = new List<XYZ>();
                foreach (var c in loop) pts.Add(c.GetEndPoint(0));
                if (pts.Count < 3) return true;

                XYZ n = (pts[1] - pts[0]).CrossProduct(pts[2] - pts[0]);
                if (n.IsZeroLength()) return true; // degenerate loop → fail open (box-only)
                n = n.Normalize();
                var ax = (pts[1] - pts[0]).Normalize();
                var ay = n.CrossProduct(ax);

                double[] Proj(XYZ x) => new[] { (x - pts[0]).DotProduct(ax), (x - pts[0]).DotProduct(ay) };
                double[] q = Proj(p);
                bool inside = false;
                for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
                {
                    double[] a = Proj(pts[i]), b = Proj(pts[j]);
                    bool crosses = (a[1] > q[1]) != (b[1] > q[1]);
                    if (crosses && q[0] < (b[0] - a[0]) * (q[1] - a[1]) / (b[1] - a[1] + 1e-12) + a[0])
                        inside = !inside;
                }
                return inside;
            }
            catch { return true; }
        }
    }
}
