// Stands in for the Revit API (RevitAPI.dll and RevitAPIUI.dll): the arguments of the document events
// 003 handles, what a committed change added, modified and deleted, and the view-activated event.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Events
{
    public partial class DocumentOpenedEventArgs : EventArgs
    {
        public DocumentOpenedEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public partial class DocumentSavedEventArgs : EventArgs
    {
        public DocumentSavedEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public partial class DocumentSavedAsEventArgs : EventArgs
    {
        public DocumentSavedAsEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public partial class DocumentSynchronizedWithCentralEventArgs : EventArgs
    {
        public DocumentSynchronizedWithCentralEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public partial class DocumentChangedEventArgs
    {
        private ICollection<ElementId> added = new List<ElementId>(), modified = new List<ElementId>(), deleted = new List<ElementId>();
        private IList<string> transactionNames = new List<string>();
        public DocumentChangedEventArgs(Document document, ICollection<ElementId> added, ICollection<ElementId> modified,
            ICollection<ElementId> deleted, IList<string> transactionNames) : this(document)
        {
            this.added = added; this.modified = modified; this.deleted = deleted; this.transactionNames = transactionNames;
        }
        public ICollection<ElementId> GetAddedElementIds() => new List<ElementId>(added);
        public ICollection<ElementId> GetModifiedElementIds() => new List<ElementId>(modified);
        public ICollection<ElementId> GetDeletedElementIds() => new List<ElementId>(deleted);
        public IList<string> GetTransactionNames() => new List<string>(transactionNames);
    }
}

namespace Autodesk.Revit.UI.Events
{
    public partial class ViewActivatedEventArgs : EventArgs
    {
        public ViewActivatedEventArgs(Autodesk.Revit.DB.View current)
        {
            CurrentActiveView = current; Document = current?.Document;
        }
        public Autodesk.Revit.DB.View CurrentActiveView { get; }
        public Autodesk.Revit.DB.Document Document { get; }
    }
}

namespace Autodesk.Revit.UI
{
    public partial class UIApplication
    {
        public event EventHandler<Events.ViewActivatedEventArgs> ViewActivated;
    }

    public partial class UIControlledApplication
    {
        public event EventHandler<Events.ViewActivatedEventArgs> ViewActivated { add { application.ViewActivated += value; } remove { application.ViewActivated -= value; } }
    }
}
