// Stands in for the Revit API (RevitAPIUI.dll): the document as the user sees it, its selection and its
// open views; a view remembers the rectangle it was last zoomed to.
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class UIDocument
    {
        private readonly List<UIView> views = new List<UIView>();
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        public Selection.Selection Selection { get; } = new Selection.Selection();
        public View ActiveView { get => Document.ActiveView; set => Document.ActiveView = value; }
        public IList<UIView> GetOpenUIViews()
        {
            if (!views.Exists(v => v.ViewId == ActiveView.Id)) views.Add(new UIView(ActiveView.Id));
            return new List<UIView>(views);
        }
    }

    public partial class UIView
    {
        internal UIView(ElementId viewId) { ViewId = viewId; }
        public ElementId ViewId { get; }
        public XYZ ZoomedMin { get; private set; }
        public XYZ ZoomedMax { get; private set; }
        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2) { ZoomedMin = viewCorner1; ZoomedMax = viewCorner2; }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public partial class Selection
    {
        private List<ElementId> ids = new List<ElementId>();
        private List<Reference> references = new List<Reference>();
        public ICollection<ElementId> GetElementIds() => new List<ElementId>(ids);
        public IList<Reference> GetReferences() => new List<Reference>(references);
        public void SetReferences(IList<Reference> references)
        {
            this.references = new List<Reference>(references); ids = this.references.ConvertAll(r => r.ElementId);
        }
    }
}
