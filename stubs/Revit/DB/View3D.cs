// Stands in for the Revit API (RevitAPI.dll): 3D views (with their section box) and element types (the types
// elements are made from).
namespace Autodesk.Revit.DB
{
    public partial class View3D : View
    {
        public bool IsSectionBoxActive { get; set; }
        public BoundingBoxXYZ SectionBox { get; set; }
        public BoundingBoxXYZ GetSectionBox() => SectionBox;
    }

    public partial class ElementType : Element
    {
    }
}
