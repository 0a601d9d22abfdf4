// Stands in for the Revit API (RevitAPIUI.dll): showing elements to the user; the document remembers
// the elements it last showed.
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class UIDocument
    {
        public ICollection<ElementId> ShownElementIds { get; private set; } = new List<ElementId>();
        public void ShowElements(ElementId elementId) => ShownElementIds = new List<ElementId> { elementId };
    }
}
