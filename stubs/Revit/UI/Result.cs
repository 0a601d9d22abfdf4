// Stands in for the Revit API (Autodesk.Revit.UI.Result): the result of an external command or application.
namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1
    }
}
