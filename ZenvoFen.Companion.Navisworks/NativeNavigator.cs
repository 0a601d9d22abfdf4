/*
 * Brings a requested item into view in the open Navisworks document and returns a short status
 * message, or throws InvalidOperationException with a user-facing reason. Focus holds a navigation
 * scope from LiveDocumentState around FocusCore, which validates the build, the source stamp and
 * the package before touching the document. FocusCore then branches on the prefix of the request's
 * NativeKey: "view:" restores a saved viewpoint, "clash:" or "group:" selects a clash result's
 * items and frames it, and any other key falls back to the request's recorded element paths. Each
 * branch changes the current selection or viewpoint only after every lookup in that branch has
 * succeeded.
 */
using System;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;

namespace ZenvoFen.Companion.Navisworks
{
    internal static class NativeNavigator
    {
        // Show a saved viewpoint, a clash or clash group, or a set of recorded elements in the open NWD.
        public static string Focus(SourceStamp source, ZenvoFen.Companion.Shared.FocusRequest request)
        {
            // The using block disposes the navigation scope even when FocusCore throws.
            using (LiveDocumentState.Navigation()) return FocusCore(source, request);
        }
        static string FocusCore(SourceStamp source, ZenvoFen.Companion.Shared.FocusRequest request)
        {
            // These checks run before any document access, so a failed check leaves the selection
            // and camera unchanged.
            ZenvoFen.Companion.Shared.PilotBuild.EnsureValid(); source.Verify();
            ImportPolicy.RequirePackage(
                request.PackageId, source.Hash, request.TargetRevision, source.Version);
            var document = source.Document;
            // A null key becomes empty, so the StartsWith tests below are false and control
            // reaches the element fallback instead of throwing.
            var nativeKey = request.NativeKey ?? "";
            if (nativeKey.StartsWith("view:", StringComparison.Ordinal))
            {
                // Substring(5) drops the five characters of "view:", and only the remaining text
                // is parsed as a GUID.
                Guid viewpointGuid; if (!Guid.TryParse(nativeKey.Substring(5), out viewpointGuid))
                    throw new InvalidOperationException("This viewpoint cannot be found in the open NWD.");
                var view = document.SavedViewpoints.ResolveGuid(viewpointGuid) as SavedViewpoint;
                if (view == null) throw new InvalidOperationException("This viewpoint is not in the open NWD.");
                // The saved viewpoint's camera replaces the current one.
                document.CurrentViewpoint.CopyFrom(view.Viewpoint.CreateCopy());
                return "Showing the viewpoint in Navisworks.";
            }
            if (nativeKey.StartsWith("clash:", StringComparison.Ordinal)
                || nativeKey.StartsWith("group:", StringComparison.Ordinal))
            {
                // Both prefixes are six characters long, so IndexOf(':') + 1 is 6 in either case
                // and the same parse handles clashes and groups.
                Guid clashGuid; if (!Guid.TryParse(nativeKey.Substring(nativeKey.IndexOf(':') + 1), out clashGuid))
                    throw new InvalidOperationException("This clash cannot be found in the open NWD.");
                // The as cast gives null for anything that resolves but is not an IClashResult,
                // and that case is reported as not found.
                var clash = document.GetClash().TestsData.ResolveGuid(clashGuid) as IClashResult;
                if (clash == null) throw new InvalidOperationException("This clash is not in the open NWD.");
                var selection = new ModelItemCollection();
                foreach (var item in clash.Selection1.Concat(clash.Selection2))
                {
                    // The count is checked before each Add, so at most 20,000 items are gathered;
                    // the 20,001st throws before CurrentSelection is changed.
                    if (selection.Count >= 20000)
                        throw new InvalidOperationException(
                            "This group has more than 20,000 elements. Choose one of its clashes.");
                    selection.Add(item);
                }
                // An empty gathered set leaves the existing selection in place rather than
                // clearing it.
                if (selection.Count > 0) document.CurrentSelection.CopyFrom(selection);
                // The test's stored viewpoint for the result is preferred; without one, a copy of
                // the current camera is zoomed to the clash's ViewBounds.
                var view = document.GetClash().TestsData.TestsViewpointForResult(clash);
                if (view != null) document.CurrentViewpoint.CopyFrom(view);
                else { var copy = document.CurrentViewpoint.CreateCopy(); copy.ZoomBox(clash.ViewBounds);
                    document.CurrentViewpoint.CopyFrom(copy); }
                return nativeKey.StartsWith("group:", StringComparison.Ordinal)
                    ? "Showing the clash group in Navisworks."
                    : "Showing the clash in Navisworks.";
            }
            // The fallback needs at least one recorded element.
            if (request.Elements == null || request.Elements.Count == 0)
                throw new InvalidOperationException("This clash has nothing to show in Navisworks.");
            var elements = new ModelItemCollection();
            foreach (var evidence in request.Elements)
            {
                // Every path is resolved before anything is selected, so one missing element
                // aborts the whole request with nothing selected.
                var path = document.Models.ResolveIndexPath(ImportPolicy.ParsePath(evidence.NativeKey));
                if (path == null) throw new InvalidOperationException(
                    "An element of this clash is no longer in the open NWD. Nothing was selected.");
                // The instance GUID check applies only when one was recorded; it compares the "D"
                // form case-insensitively to catch a path that now leads to a different item.
                if (!string.IsNullOrEmpty(evidence.NativeInstanceGuid)
                    && !string.Equals(path.InstanceGuid.ToString("D"), evidence.NativeInstanceGuid,
                        StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(
                        "An element of this clash changed in the open NWD. Nothing was selected.");
                elements.Add(path);
            }
            // The elements are selected first, then a copy of the camera is zoomed to their
            // combined bounding box and applied.
            document.CurrentSelection.CopyFrom(elements);
            var framed = document.CurrentViewpoint.CreateCopy();
            framed.ZoomBox(elements.BoundingBox());
            document.CurrentViewpoint.CopyFrom(framed);
            return "Showing the clash elements in Navisworks.";
        }
    }
}
