/*
 * Captures a snapshot of the active Revit document and its loaded links as a host context, with
 * each model's identity key, revision and placement, and keeps the matching live documents as
 * targets. Capture resets the targets, records the owner document and the open-document count,
 * then adds the owner followed by each link whose document has an identity key and a usable
 * transform. IsActive checks the current session against that snapshot. Changed and Closed pass
 * document events to a per-document lifetime tracker, and Closed also drops the owner and targets.
 * Revit calls are wrapped so that failures yield false or null rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZenvoFen.Companion.Revit;

internal sealed class ModelCatalog
{
    /// <summary>
    /// The tracker tests validity with a guarded IsValidObject check and matches documents with
    /// Same, so an invalidated document never counts as equal to another.
    /// </summary>
    private readonly DocumentLifetime<Document> _lifetimes = new(
        d => { try { return d is not null && d.IsValidObject; } catch { return false; } },
        (a, b) => Same(a, b));
    internal readonly List<Target> Targets = new();
    /// <summary>
    /// Stays at -1 until the first Capture, but CountDocuments also returns -1 when the count
    /// cannot be read, so a capture taken during a failed read matches any later failed read.
    /// </summary>
    private int _documentCount = -1;

    internal string? OwnerKey { get; private set; }
    internal Document? Owner { get; private set; }

    internal static bool Same(Document? first, Document? second)
    {
        // Equals is only reached when both documents are non-null and still valid, and any
        // exception from the API counts as not the same.
        try { return first is not null && second is not null && first.IsValidObject && second.IsValidObject && first.Equals(second); }
        catch { return false; }
    }
    private static bool Valid(Document? doc)
    {
        try { return doc is not null && doc.IsValidObject; } catch { return false; }
    }
    internal void Changed(Document? doc)
    {
        if (Valid(doc))
        {
            _lifetimes.Changed(doc!);
        }
    }
    /// <summary>
    /// The snapshot is cleared whichever document closed, not only when it was the owner.
    /// </summary>
    internal void Closed(Document? doc) { _lifetimes.Closed(doc!); Detach(); }
    internal void Detach()
    {
        Targets.Clear();
        Owner = null;
        OwnerKey = null;
    }
    private string Revision(Document d) { return _lifetimes.Revision(d); }
    private static int CountDocuments(UIApplication app)
    {
        try { return app.Application.Documents.Size; } catch { return -1; }
    }

    /// <summary>
    /// True only when the open-document count is unchanged since Capture and the active document is
    /// the captured owner. With no active document it holds only if no owner was captured and the
    /// caller reports none. For example, capture with two documents open, then open a third: the
    /// count is 3, not 2, so this returns false even though the active document is the same.
    /// </summary>
    internal bool IsActive(UIApplication app, bool capturedOpenDocument)
    {
        try
        {
            Document? d = app.ActiveUIDocument?.Document;
            if (CountDocuments(app) != _documentCount)
            {
                return false;
            }
            if (d is null)
            {
                return Owner is null && !capturedOpenDocument;
            }
            return Same(d, Owner);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Replaces any earlier snapshot. HostYear parses the Revit version number, so a non-numeric
    /// value throws from here.
    /// </summary>
    internal ZenvoFen.Companion.Shared.HostContext Capture(UIApplication app, string clientId, string? activeIssue)
    {
        Targets.Clear();
        Owner = app.ActiveUIDocument?.Document;
        OwnerKey = ReadIdentity(Owner);
        _documentCount = CountDocuments(app);
        ZenvoFen.Companion.Shared.HostContext context = new()
        {
            ClientId = clientId,
            Host = "Revit",
            HostYear = int.Parse(app.Application.VersionNumber, CultureInfo.InvariantCulture),
            ProcessId = Process.GetCurrentProcess().Id,
            CapturedUtc = DateTime.UtcNow.ToString("o"),
            ActiveIssueId = activeIssue,
            AdapterVersion = "0.1.12"
        };
        // Without a valid active document only the host fields are filled in and HasOpenDocument
        // keeps its default.
        if (!Valid(Owner))
        {
            return context;
        }
        context.HasOpenDocument = true;
        try
        {
            // Family is tested first, then detached, and an empty path marks a project that was
            // never saved. If reading any of these throws, the kind falls back to Project.
            context.DocumentKind = Owner!.IsFamilyDocument ? "Family" : Owner.IsDetached ? "Detached" : string.IsNullOrEmpty(SafePath(Owner)) ? "Unsaved" : "Project";
        }
        catch
        {
            context.DocumentKind = "Project";
        }
        context.DocumentTitle = Owner!.Title; context.DocumentPath = SafePath(Owner); context.DocumentKey = OwnerKey; context.Revision = Revision(Owner);
        // Documents with no identity key still report their title and path, but they get no model
        // entries and no targets.
        if (OwnerKey is null)
        {
            return context;
        }
        ZenvoFen.Companion.Shared.ModelReference owner = new()
        {
            Key = OwnerKey, Name = Owner.Title, Path = SafePath(Owner), Revision = context.Revision,
            OwnerDocumentKey = OwnerKey, ProjectNumber = ProjectNumber(Owner)
        };
        context.Models.Add(owner);
        // The owner uses the identity transform, while each link stores its total transform into
        // the owner's coordinates.
        Targets.Add(new Target { Reference = owner, Document = Owner, Transform = Transform.Identity });
        List<RevitLinkInstance> links;
        using (FilteredElementCollector c = new(Owner))
        {
            // The link instances are copied into a list before the collector is disposed.
            links = [.. c.OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>()];
        }
        foreach (RevitLinkInstance link in links)
        {
            try
            {
                Document? linked = link.GetLinkDocument();
                string? key = ReadIdentity(linked);
                if (key is null)
                {
                    continue;
                }
                Transform transform = link.GetTotalTransform();
                if (!ValidTransform(transform))
                {
                    continue;
                }
                ZenvoFen.Companion.Shared.ModelReference reference = new()
                {
                    Key = BoundaryPolicy.LinkedKey(OwnerKey, link.UniqueId, key), Name = linked!.Title + " - " + link.Name,
                    Path = SafePath(linked), IsLinked = true, LinkInstanceUniqueId = link.UniqueId,
                    OwnerDocumentKey = OwnerKey, ProjectNumber = ProjectNumber(linked),
                    Revision = context.Revision + ":" + Revision(linked) + ":" + TransformHash(transform)
                };
                context.Models.Add(reference);
                Targets.Add(new Target { Reference = reference, Document = linked, Link = link, Transform = transform });
            }
            catch
            {
                // A linked document can be unloaded or temporarily inaccessible. It is omitted from this snapshot.
            }
        }
        return context;
    }

    /// <summary>
    /// Cloud models are keyed only by their project and model GUIDs. Other documents are keyed by
    /// creation GUID and path, plus the central GUID when workshared, or the central model's
    /// user-visible path when that GUID is empty or unreadable.
    /// </summary>
    internal static string? ReadIdentity(Document? doc)
    {
        try
        {
            if (!Valid(doc) || doc!.IsDetached || doc.IsFamilyDocument) { return null; }
            if (doc.IsModelInCloud)
            {
                ModelPath cloud = doc.GetCloudModelPath();
                return BoundaryPolicy.ModelKey(Guid.Empty, true, cloud.GetProjectGUID(), cloud.GetModelGUID(), false,
                    Guid.Empty, null, null, false, false);
            }
            Guid central = Guid.Empty; string? userVisible = null;
            if (doc.IsWorkshared)
            {
                try { central = doc.WorksharingCentralGUID; } catch { }
                if (central == Guid.Empty) { userVisible = ModelPathUtils.ConvertModelPathToUserVisiblePath(doc.GetWorksharingCentralModelPath()); }
            }
            return BoundaryPolicy.ModelKey(doc.CreationGUID, false, Guid.Empty, Guid.Empty, doc.IsWorkshared, central,
                userVisible, doc.PathName, false, false);
        }
        catch
        {
            return null;
        }
    }

    private static string? SafePath(Document doc)
    {
        try { return doc.PathName; } catch { return null; }
    }

    private static string? ProjectNumber(Document doc)
    {
        try { return doc.ProjectInformation?.Number; } catch { return null; }
    }

    /// <summary>
    /// Rejects transforms with any non-finite origin or basis component, or whose determinant is
    /// within 1e-10 of zero. For example, a basis flattened onto a plane has a determinant of 0.
    /// </summary>
    internal static bool ValidTransform(Transform? t)
    {
        if (t is null) { return false; }
        foreach (XYZ p in new[] { t.Origin, t.BasisX, t.BasisY, t.BasisZ })
        {
            if (!BoundaryPolicy.Finite(p.X) || !BoundaryPolicy.Finite(p.Y) || !BoundaryPolicy.Finite(p.Z))
            {
                return false;
            }
        }
        return Math.Abs(t.Determinant) > 0.0000000001d;
    }

    private static string TransformHash(Transform transform)
    {
        // All twelve components are written in the round-trip "R" format with the invariant
        // culture and joined with "|", so a change in any component value changes the string that
        // is hashed.
        return BoundaryPolicy.Hash(string.Join("|", new[] { transform.Origin, transform.BasisX, transform.BasisY, transform.BasisZ }
            .SelectMany(p => new[] { p.X, p.Y, p.Z }).Select(n => n.ToString("R", CultureInfo.InvariantCulture))));
    }

    /// <summary>
    /// Pairs a model reference with the live document, its link instance (null for the owner) and
    /// the transform used to place it.
    /// </summary>
    internal sealed class Target
    {
        internal ZenvoFen.Companion.Shared.ModelReference Reference = null!;
        internal Document Document = null!;
        internal RevitLinkInstance? Link;
        internal Transform Transform = null!;
    }
}
