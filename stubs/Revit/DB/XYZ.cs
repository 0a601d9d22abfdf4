// Stands in for the Revit API (RevitAPI.dll): points, transforms and boxes, with the real arithmetic.
namespace Autodesk.Revit.DB
{
    public partial class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static XYZ Zero => new XYZ(0, 0, 0);
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public XYZ Add(XYZ other) => new XYZ(X + other.X, Y + other.Y, Z + other.Z);
        public XYZ Multiply(double value) => new XYZ(X * value, Y * value, Z * value);
        public double DotProduct(XYZ other) => X * other.X + Y * other.Y + Z * other.Z;
        public XYZ CrossProduct(XYZ other) => new XYZ(Y * other.Z - Z * other.Y, Z * other.X - X * other.Z, X * other.Y - Y * other.X);
        public override string ToString() => "(" + X + ", " + Y + ", " + Z + ")";
    }

    public partial class Transform
    {
        public Transform(Transform source)
        {
            Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ;
        }
        private Transform() { }
        public static Transform Identity => new Transform { Origin = XYZ.Zero, BasisX = new XYZ(1, 0, 0), BasisY = new XYZ(0, 1, 0), BasisZ = new XYZ(0, 0, 1) };
        public static Transform CreateTranslation(XYZ vector) { var t = Identity; t.Origin = vector; return t; }
        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }
        public double Determinant => BasisX.DotProduct(BasisY.CrossProduct(BasisZ));
        public XYZ OfPoint(XYZ point) => Origin.Add(OfVector(point));
        public XYZ OfVector(XYZ vector) => BasisX.Multiply(vector.X).Add(BasisY.Multiply(vector.Y)).Add(BasisZ.Multiply(vector.Z));
    }

    public partial class BoundingBoxXYZ
    {
        // Min and Max are in the box's own coordinates; Transform takes them into the model's.
        public Transform Transform { get; set; } = Transform.Identity;
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
    }
}
