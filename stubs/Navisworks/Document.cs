// Stand-in for Autodesk Navisworks (Autodesk.Navisworks.Api.dll): a document with its models, saved viewpoints,
// current viewpoint and selection, its file facts and the events the plug-in listens to. Values are stored as
// given.
using System;
using Autodesk.Navisworks.Api.DocumentParts;

namespace Autodesk.Navisworks.Api
{
    public enum Units { Millimeters, Centimeters, Meters, Inches, Feet, Kilometers, Micrometers, Microinches, Mils, Yards, Miles }

    public sealed class Document
    {
        internal object Clash;

        public Document(string fileName)
        {
            FileName = fileName;
            Units = Units.Meters;
            DocumentInfo = new DocumentInfoPart();
            Models = new DocumentModels();
            SavedViewpoints = new DocumentSavedViewpoints();
            CurrentViewpoint = new DocumentCurrentViewpoint();
            CurrentSelection = new DocumentCurrentSelection();
        }

        public string FileName { get; set; }
        public bool IsDisposed { get; set; }
        public bool IsClear { get { return Models.Count == 0; } }
        public bool IsModified { get; set; }
        public Units Units { get; set; }
        public DocumentInfoPart DocumentInfo { get; }
        public DocumentModels Models { get; }
        public DocumentSavedViewpoints SavedViewpoints { get; }
        public DocumentCurrentViewpoint CurrentViewpoint { get; }
        public DocumentCurrentSelection CurrentSelection { get; }

        public event EventHandler<EventArgs> FileNameChanged;
        public event EventHandler<EventArgs> TransactionBeginning;
        public event EventHandler<EventArgs> TransactionEnded;
        public event EventHandler<EventArgs> FileSaving;
        public event EventHandler<EventArgs> FileSaved;
        public event EventHandler<EventArgs> FilesUpdating;
        public event EventHandler<EventArgs> FilesUpdated;
        public event EventHandler<EventArgs> UnitsChanged;
    }
}

namespace Autodesk.Navisworks.Api.DocumentParts
{
    public sealed class DocumentInfo
    {
        public Guid FileVersionGuid { get; set; } = Guid.NewGuid();
        public Guid SourceGuid { get; set; } = Guid.NewGuid();
    }

    public sealed class DocumentInfoPart
    {
        public DocumentInfo Value { get; } = new DocumentInfo();
        public event EventHandler<EventArgs> Changing;
        public event EventHandler<EventArgs> Changed;
    }

    public sealed class DocumentCurrentViewpoint
    {
        public Viewpoint Value { get; private set; } = new Viewpoint();
        public void CopyFrom(Viewpoint viewpoint) { Value = viewpoint.CreateCopy(); }
        public Viewpoint CreateCopy() { return Value.CreateCopy(); }
    }

    public sealed class DocumentCurrentSelection
    {
        public ModelItemCollection SelectedItems { get; private set; } = new ModelItemCollection();

        public void CopyFrom(ModelItemCollection items)
        {
            var copy = new ModelItemCollection();
            foreach (ModelItem item in items) copy.Add(item);
            SelectedItems = copy;
        }
    }
}
