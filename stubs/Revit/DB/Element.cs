// Stands in for the Revit API (Autodesk.Revit.DB.Element, Category): an element with its id, name and category;
// a category with its id and name.
namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        public ElementId Id { get; set; }
        public string Name { get; set; }
        public Category Category { get; set; }
        public Document Document { get; set; }
    }

    public partial class Category
    {
        public ElementId Id { get; set; }
        public string Name { get; set; }
    }
}
