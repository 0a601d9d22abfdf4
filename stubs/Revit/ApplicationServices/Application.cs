// Stands in for the Revit API (RevitAPI.dll): the Revit application with its open documents and the
// document events. RaiseDocumentChanged is what Revit does when a change to a document is committed.
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public string VersionNumber { get; set; } = "2024";
        public DocumentSet Documents { get; } = new DocumentSet();
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;

        public Document OpenDocumentFile(string path)
        {
            var document = NewProjectDocument(null);
            document.PathName = path; document.Title = System.IO.Path.GetFileNameWithoutExtension(path);
            Opened(document);
            return document;
        }
        public Document NewProjectDocument(string templateFileName)
        {
            var document = new Document { Application = this };
            document.Add(document.ProjectInformation = new ProjectInfo { Id = new ElementId(1) });
            document.Add(document.ActiveView = new View { Id = new ElementId(2), Name = "{3D}" });
            Documents.Items.Add(document);
            return document;
        }
        public void RaiseDocumentChanged(Document document) => DocumentChanged?.Invoke(this, new DocumentChangedEventArgs(document));
        internal void Closing(Document document)
        {
            DocumentClosing?.Invoke(this, new DocumentClosingEventArgs(document));
            Documents.Items.Remove(document);
        }
    }

    // The application as an add-in sees it during start-up; its events are the application's.
    public partial class ControlledApplication
    {
        private readonly Application application;
        public ControlledApplication(Application application) { this.application = application; }
        public string VersionNumber => application.VersionNumber;
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged { add { application.DocumentChanged += value; } remove { application.DocumentChanged -= value; } }
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing { add { application.DocumentClosing += value; } remove { application.DocumentClosing -= value; } }
    }
}
