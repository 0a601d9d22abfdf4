// Stands in for the Revit API (RevitAPI.dll): 3D views and element types (the types elements are made from).
namespace Autodesk.Revit.DB
{
    public partial class View3D : View
    {
    }

    public partial class ElementType : Element
    {
    }
}
