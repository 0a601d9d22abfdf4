// Stands in for the Revit API (RevitAPI.dll): the rest of the point and transform arithmetic 003 uses
// (difference, length, unit vector, composing and inverting transforms), and planar UV points and boxes.
using System;

namespace Autodesk.Revit.DB
{
    public partial class XYZ
    {
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public double GetLength() => Math.Sqrt(DotProduct(this));
        public bool IsZeroLength() => GetLength() < 1e-9;
        public XYZ Normalize()
        {
            double length = GetLength();
            return length < 1e-9 ? Zero : Multiply(1.0 / length);
        }
    }

    public partial class Transform
    {
        // this × right: applies right first, then this.
        public Transform Multiply(Transform right)
            => new Transform { Origin = OfPoint(right.Origin), BasisX = OfVector(right.BasisX), BasisY = OfVector(right.BasisY), BasisZ = OfVector(right.BasisZ) };

        public Transform Inverse
        {
            get
            {
                double det = Determinant;
                if (Math.Abs(det) < 1e-12) throw new InvalidOperationException("The transform is not invertible.");
                XYZ r0 = BasisY.CrossProduct(BasisZ).Multiply(1 / det), r1 = BasisZ.CrossProduct(BasisX).Multiply(1 / det), r2 = BasisX.CrossProduct(BasisY).Multiply(1 / det);
                var inverse = new Transform { BasisX = new XYZ(r0.X, r1.X, r2.X), BasisY = new XYZ(r0.Y, r1.Y, r2.Y), BasisZ = new XYZ(r0.Z, r1.Z, r2.Z), Origin = XYZ.Zero };
                inverse.Origin = inverse.OfVector(Origin).Multiply(-1);
                return inverse;
            }
        }
    }

    public partial class UV
    {
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
    }

    public partial class BoundingBoxUV
    {
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        public UV Min { get; set; }
        public UV Max { get; set; }
    }

    public partial class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
        public bool Contains(XYZ point, double tolerance)
            => point.X >= MinimumPoint.X - tolerance && point.X <= MaximumPoint.X + tolerance
            && point.Y >= MinimumPoint.Y - tolerance && point.Y <= MaximumPoint.Y + tolerance
            && point.Z >= MinimumPoint.Z - tolerance && point.Z <= MaximumPoint.Z + tolerance;
    }
}
