// Stands in for the Revit API (RevitAPI.dll): the document events' arguments.
using System;

namespace Autodesk.Revit.DB.Events
{
    public partial class DocumentChangedEventArgs : EventArgs
    {
        private readonly Document document;
        public DocumentChangedEventArgs(Document document) { this.document = document; }
        public Document GetDocument() => document;
    }

    public partial class DocumentClosingEventArgs : EventArgs
    {
        public DocumentClosingEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }
}
