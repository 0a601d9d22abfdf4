// Stands in for the Revit API (Autodesk.Revit.DB.Document): a model holding its elements by id.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        private readonly Dictionary<ElementId, Element> _elements = new Dictionary<ElementId, Element>();

        public Element GetElement(ElementId id)
        {
            return id != null && _elements.TryGetValue(id, out var element) ? element : null;
        }

        /// <summary>Stand-in only: puts an element into the model (Revit creates elements through its own API).</summary>
        public void Add(Element element)
        {
            element.Document = this;
            _elements[element.Id] = element;
        }
    }
}
