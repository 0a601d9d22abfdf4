// Stand-in for Autodesk Navisworks (Autodesk.Navisworks.Api.dll): the application, its active document and
// its plug-in records, with only the members the Momentum plug-in (005) calls. A host program opens a document
// with Open and registers plug-ins with Plugins.Load, as Navisworks does at start-up.
using System;
using Autodesk.Navisworks.Api.ApplicationParts;

namespace Autodesk.Navisworks.Api
{
    public static class Application
    {
        public static Document ActiveDocument { get; private set; }
        public static ApplicationPlugins Plugins { get; } = new ApplicationPlugins();
        public static event EventHandler<EventArgs> ActiveDocumentChanged;

        // What File > Open does: the document becomes the active one and the change is announced.
        public static void Open(Document document)
        {
            ActiveDocument = document;
            ActiveDocumentChanged?.Invoke(null, EventArgs.Empty);
        }
    }
}
