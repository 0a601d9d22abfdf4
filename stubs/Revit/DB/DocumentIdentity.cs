// Stands in for the Revit API (RevitAPI.dll): what identifies a document (path, GUIDs, worksharing, cloud
// path), its elements by UniqueId, and Close, which announces the closing first. Documents are made by
// Application.OpenDocumentFile (saved) and Application.NewProjectDocument (unsaved).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        public Application Application { get; set; }
        public bool IsValidObject { get; private set; } = true;
        public string Title { get; set; } = "Project1";
        public string PathName { get; set; } = "";
        public Guid CreationGUID { get; set; } = Guid.NewGuid();
        public bool IsFamilyDocument { get; set; }
        public bool IsDetached { get; set; }
        public bool IsWorkshared { get; set; }
        public Guid WorksharingCentralGUID { get; set; }
        public ModelPath WorksharingCentralModelPath { get; set; }
        public bool IsModelInCloud { get; set; }
        public ModelPath CloudModelPath { get; set; }
        public ProjectInfo ProjectInformation { get; set; }
        public View ActiveView { get; set; }

        public ModelPath GetWorksharingCentralModelPath()
        {
            if (!IsWorkshared) throw new InvalidOperationException("The document is not workshared.");
            return WorksharingCentralModelPath;
        }
        public ModelPath GetCloudModelPath()
        {
            if (!IsModelInCloud) throw new InvalidOperationException("The document is not a cloud model.");
            return CloudModelPath;
        }

        internal IEnumerable<Element> Elements => _elements.Values;
        public Element GetElement(string uniqueId) => _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);

        public bool Close() => Close(false);
        public bool Close(bool saveModified)
        {
            Application?.Closing(this);
            IsValidObject = false;
            return true;
        }
    }
}
