// Stands in for the Revit API (RevitAPI.dll): the rest of the document events (opened, saved, saved as,
// synchronized with central), the version texts and the signed-in Autodesk user. Opening a model raises
// DocumentOpened.
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public string VersionName { get; set; } = "Autodesk Revit 2024";
        public string VersionBuild { get; set; } = "24.0.4.427";
        public string LoginUserId { get; set; } = "";
        public string Username { get; set; } = "";
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentSavedEventArgs> DocumentSaved;
        public event EventHandler<DocumentSavedAsEventArgs> DocumentSavedAs;
        public event EventHandler<DocumentSynchronizedWithCentralEventArgs> DocumentSynchronizedWithCentral;

        internal void Opened(Document document) => DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(document));
    }

    public partial class ControlledApplication
    {
        public string VersionName => application.VersionName;
        public string VersionBuild => application.VersionBuild;
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened { add { application.DocumentOpened += value; } remove { application.DocumentOpened -= value; } }
        public event EventHandler<DocumentSavedEventArgs> DocumentSaved { add { application.DocumentSaved += value; } remove { application.DocumentSaved -= value; } }
        public event EventHandler<DocumentSavedAsEventArgs> DocumentSavedAs { add { application.DocumentSavedAs += value; } remove { application.DocumentSavedAs -= value; } }
        public event EventHandler<DocumentSynchronizedWithCentralEventArgs> DocumentSynchronizedWithCentral
        { add { application.DocumentSynchronizedWithCentral += value; } remove { application.DocumentSynchronizedWithCentral -= value; } }
    }
}
