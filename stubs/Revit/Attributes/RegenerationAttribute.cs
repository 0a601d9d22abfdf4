// Stands in for the Revit API (Autodesk.Revit.Attributes): the regeneration option of an external command.
using System;

namespace Autodesk.Revit.Attributes
{
    public enum RegenerationOption { Manual }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public partial class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { Option = option; }
        public RegenerationOption Option { get; }
    }
}
