// Stands in for the Revit API (Autodesk.Revit.DB.ElementId): an element's id, compared by value.
namespace Autodesk.Revit.DB
{
    public partial class ElementId
    {
        public ElementId(long id) { Value = id; }

        public long Value { get; }

        public override bool Equals(object obj) => obj is ElementId other && other.Value == Value;

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

        public static bool operator ==(ElementId a, ElementId b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);

        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }
}
