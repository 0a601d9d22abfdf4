using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZenvoFen.Companion.Shared;

namespace ZenvoFen.Companion.Revit;

/// <summary>
/// "Show in Revit": selects the clash's elements in the Revit model the
/// Companion matched (the open model or one of its links), by UniqueId, or by
/// element number where the match allows it for the confirmed model version,
/// and zooms the active view to them. Runs in the Revit API context; the result
/// becomes the complete receipt for the Companion.
/// </summary>
internal static class ShowInRevit
{
    internal static WireRequest Run(UIApplication app, ModelCatalog catalog, FocusRequest focus, string clientId)
    {
        string status = "Failed";
        string message;
        try
        {
            message = Show(app, catalog, focus, clientId);
            status = "Succeeded";
        }
        catch (Exception ex)
        {
            message = ex.Message;
        }
        return new WireRequest { Operation = "complete", ClientId = clientId, Focus = focus, Status = status, ResultMessage = message };
    }

    private static string Show(UIApplication app, ModelCatalog catalog, FocusRequest focus, string clientId)
    {
        UIDocument ui = app.ActiveUIDocument
            ?? throw new InvalidOperationException("Open the matched Revit model to show this clash.");
        if (focus.AllowNumericIds || !catalog.IsActive(app, true))
        {
            catalog.Capture(app, clientId, focus.IssueId);
        }
        ModelCatalog.Target target = catalog.Targets.FirstOrDefault(t => t.Reference.Key == focus.TargetModelKey)
            ?? throw new InvalidOperationException("The matched Revit model is not open in this Revit window.");
        if (focus.AllowNumericIds && target.Reference.Revision != focus.TargetRevision)
        {
            throw new InvalidOperationException(target.Reference.Name + " changed since its element numbers were confirmed. " +
                "Choose Revit model in Momentum Companion to confirm it again.");
        }
        List<Element> found = (focus.Elements ?? new())
            .Select(e => !string.IsNullOrEmpty(e.RevitUniqueId) ? target.Document.GetElement(e.RevitUniqueId)
                : focus.AllowNumericIds && long.TryParse(e.RevitElementId, out long number) ? target.Document.GetElement(new ElementId(number)) : null)
            .Where(e => e is not null).Distinct().ToList();
        if (found.Count == 0)
        {
            throw new InvalidOperationException("None of this clash's elements are in " + target.Reference.Name + ".");
        }
        ui.Selection.SetReferences(found
            .Select(e => target.Link is null ? new Reference(e) : new Reference(e).CreateLinkReference(target.Link)).ToList());
        List<XYZ> corners = found.Select(e => e.get_BoundingBox(null)).Where(b => b is not null)
            .SelectMany(b => new[] { b.Min.X, b.Max.X }.SelectMany(x => new[] { b.Min.Y, b.Max.Y }
                .SelectMany(y => new[] { b.Min.Z, b.Max.Z }.Select(z => target.Transform.OfPoint(new XYZ(x, y, z))))))
            .ToList();
        if (corners.Count > 0)
        {
            UIView? view = ui.GetOpenUIViews().FirstOrDefault(v => v.ViewId == ui.ActiveView.Id);
            view?.ZoomAndCenterRectangle(new XYZ(corners.Min(p => p.X), corners.Min(p => p.Y), corners.Min(p => p.Z)),
                new XYZ(corners.Max(p => p.X), corners.Max(p => p.Y), corners.Max(p => p.Z)));
        }
        return "Revit shows " + found.Count + (found.Count == 1 ? " element" : " elements") + " in " + target.Reference.Name + ".";
    }
}
