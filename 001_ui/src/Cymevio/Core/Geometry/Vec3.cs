using System;

namespace Cymevio.Core.Geometry
{
    /// <summary>
    /// A 3D point or vector in millimetres. A value type: equal coordinates are equal keys.
    /// </summary>
    public readonly struct Vec3 : IEquatable<Vec3>
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        /// <summary>
        /// Immutable value type: assignment copies all three coordinates, and operators always
        /// return new values.
        /// </summary>
        public Vec3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vec3 Zero => new Vec3(0, 0, 0);
        public static Vec3 UnitX => new Vec3(1, 0, 0);
        public static Vec3 UnitY => new Vec3(0, 1, 0);
        public static Vec3 UnitZ => new Vec3(0, 0, 1);

        public static Vec3 Cross(Vec3 a, Vec3 b) =>
            new Vec3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static double Dot(Vec3 a, Vec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        /// <summary>
        /// Unit vector in the direction of v (NaN components if v has zero length).
        /// </summary>
        public static Vec3 Normalize(Vec3 v) => v / v.Length();

        public double Length() => Math.Sqrt(Dot(this, this));

        public double DotProduct(Vec3 other) => Dot(this, other);

        public double DistanceTo(Vec3 other) => (this - other).Length();

        /// <summary>
        /// True if no component is NaN.
        /// </summary>
        public bool IsValid() => !double.IsNaN(X) && !double.IsNaN(Y) && !double.IsNaN(Z);

        public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vec3 operator -(Vec3 v) => new Vec3(-v.X, -v.Y, -v.Z);
        public static Vec3 operator *(double s, Vec3 v) => new Vec3(s * v.X, s * v.Y, s * v.Z);
        /// <summary>
        /// Division by zero does not throw. It gives infinities, or NaN for 0/0, which is how
        /// Normalize of a zero vector yields NaN.
        /// </summary>
        public static Vec3 operator /(Vec3 v, double s) => new Vec3(v.X / s, v.Y / s, v.Z / s);
        public static bool operator ==(Vec3 a, Vec3 b) => a.Equals(b);
        public static bool operator !=(Vec3 a, Vec3 b) => !a.Equals(b);

        /// <summary>
        /// Exact comparison through double.Equals. NaN equals NaN and 0.0 equals -0.0, but 0.1 +
        /// 0.2 and 0.3 are different keys, so near-identical points do not merge.
        /// </summary>
        public bool Equals(Vec3 other) => X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
        public override bool Equals(object obj) => obj is Vec3 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => $"({X}, {Y}, {Z})";
    }
}
