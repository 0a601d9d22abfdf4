using System;

namespace Momentum.DesignCompanion
{
    // A coordinate kept exactly as Revit gave it: two points are the same only when
    // every component is the same double, and points sort by X, then Y, then Z.
    internal struct ExactPoint : IEquatable<ExactPoint>, IComparable<ExactPoint>
    {
        internal readonly double X, Y, Z;

        internal ExactPoint(double x, double y, double z)
        {
            // -0.0 and 0.0 are one coordinate (they compare equal but hash apart).
            X = x == 0.0 ? 0.0 : x; Y = y == 0.0 ? 0.0 : y; Z = z == 0.0 ? 0.0 : z;
        }

        internal double[] Array() { return new[] { X, Y, Z }; }

        public bool Equals(ExactPoint p) { return X.Equals(p.X) && Y.Equals(p.Y) && Z.Equals(p.Z); }
        public override bool Equals(object value) { return value is ExactPoint && Equals((ExactPoint)value); }
        public override int GetHashCode() { return unchecked((X.GetHashCode() * 397 ^ Y.GetHashCode()) * 397 ^ Z.GetHashCode()); }

        public int CompareTo(ExactPoint p)
        {
            int c = X.CompareTo(p.X);
            if (c == 0) c = Y.CompareTo(p.Y);
            return c != 0 ? c : Z.CompareTo(p.Z);
        }
    }
}
