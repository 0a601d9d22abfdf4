// Stands in for the Revit API (Autodesk.Revit.Attributes): only what the add-ins use.
using System;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode
    {
        Manual,
        ReadOnly
    }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }

        public TransactionMode Mode { get; }
    }
}
