// Stands in for the Revit API (RevitAPI.dll): an element's UniqueId and box, references to elements (also
// in linked models), views (with the categories they hide) and the project information element.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        private string uniqueId;
        public string UniqueId
        {
            get { return uniqueId ?? (uniqueId = Guid.NewGuid().ToString("D") + "-" + Id.Value.ToString("x8")); }
            set { uniqueId = value; }
        }
        // The box around the element in its document's coordinates; null for an element with no geometry.
        public BoundingBoxXYZ BoundingBox { get; set; }
        public BoundingBoxXYZ get_BoundingBox(View view) => BoundingBox;
    }

    public partial class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }
        public ElementId ElementId { get; private set; }
        // For a reference into a linked model: the element in the linked model; ElementId is then the link instance.
        public ElementId LinkedElementId { get; private set; }
        public Reference CreateLinkReference(RevitLinkInstance link)
            => new Reference(link) { LinkedElementId = ElementId };
    }

    public partial class View : Element
    {
        // The categories the view hides.
        public ISet<ElementId> HiddenCategories { get; } = new HashSet<ElementId>();
        public bool GetCategoryHidden(ElementId categoryId) => HiddenCategories.Contains(categoryId);
    }

    public partial class ProjectInfo : Element
    {
        public string Number { get; set; } = "";
    }
}
