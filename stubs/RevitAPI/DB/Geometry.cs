// Stand-in for the Revit API (RevitAPI.dll), geometry: not Revit. Lengths are in feet.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Vectors, rigid transforms, boxes and curves that other code uses for positions and geometry,
    /// each built and combined through XYZ arithmetic. Where Revit finds the nearest point on the
    /// curve itself, Curve.Project here projects onto the straight chord, and Tessellate gives only
    /// the ends. Arc takes the midpoint of its ends as its centre and the two chords through its
    /// middle point as its length, where Revit uses the true circle. Line.CreateBound accepts
    /// points that are as close as you like, where Revit throws on a curve that is too short. Point
    /// and PolyLine here hold no coordinates.
    /// </summary>
    public class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);
        public static readonly XYZ BasisX = new XYZ(1, 0, 0);
        public static readonly XYZ BasisY = new XYZ(0, 1, 0);
        public static readonly XYZ BasisZ = new XYZ(0, 0, 1);

        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public XYZ Multiply(double factor) => new XYZ(X * factor, Y * factor, Z * factor);
        public XYZ Negate() => Multiply(-1);
        public double DotProduct(XYZ other) => X * other.X + Y * other.Y + Z * other.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double GetLength() => Math.Sqrt(DotProduct(this));
        public double DistanceTo(XYZ other) => (this - other).GetLength();
        public XYZ Normalize() { double length = GetLength(); return length == 0 ? Zero : this / length; }
        public bool IsZeroLength() => GetLength() == 0;
        public bool IsAlmostEqualTo(XYZ other) => IsAlmostEqualTo(other, 1e-9);
        public bool IsAlmostEqualTo(XYZ other, double tolerance) => DistanceTo(other) <= tolerance;

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => a.Negate();
        public static XYZ operator *(XYZ a, double f) => a.Multiply(f);
        public static XYZ operator *(double f, XYZ a) => a.Multiply(f);
        public static XYZ operator /(XYZ a, double f) => a.Multiply(1 / f);

        public override string ToString() => FormattableString.Invariant($"({X:0.000000000}, {Y:0.000000000}, {Z:0.000000000})");
    }

    public class Transform
    {
        public static Transform Identity => new Transform();
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;
        public bool IsIdentity => IsTranslation && Origin.IsZeroLength();
        public bool IsTranslation => BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY)
            && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);

        public static Transform CreateTranslation(XYZ vector) => new Transform { Origin = vector };
        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);
        // Rodrigues' rotation of each basis vector about the axis through the point
        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            XYZ k = axis.Normalize();
            double c = Math.Cos(angle), s = Math.Sin(angle);
            XYZ R(XYZ v) => v * c + k.CrossProduct(v) * s + k * (k.DotProduct(v) * (1 - c));
            Transform t = new Transform { BasisX = R(XYZ.BasisX), BasisY = R(XYZ.BasisY), BasisZ = R(XYZ.BasisZ) };
            t.Origin = origin - t.OfVector(origin);
            return t;
        }
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        public Transform Multiply(Transform right) => new Transform
        {
            Origin = OfPoint(right.Origin),
            BasisX = OfVector(right.BasisX), BasisY = OfVector(right.BasisY), BasisZ = OfVector(right.BasisZ),
        };

        // Rigid transforms only: the inverse rotation is the transpose
        public Transform Inverse
        {
            get
            {
                Transform t = new Transform
                {
                    BasisX = new XYZ(BasisX.X, BasisY.X, BasisZ.X),
                    BasisY = new XYZ(BasisX.Y, BasisY.Y, BasisZ.Y),
                    BasisZ = new XYZ(BasisX.Z, BasisY.Z, BasisZ.Z),
                };
                t.Origin = -t.OfVector(Origin);
                return t;
            }
        }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;
    }

    public class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
        public void AddPoint(XYZ p)
        {
            MinimumPoint = new XYZ(Math.Min(MinimumPoint.X, p.X), Math.Min(MinimumPoint.Y, p.Y), Math.Min(MinimumPoint.Z, p.Z));
            MaximumPoint = new XYZ(Math.Max(MaximumPoint.X, p.X), Math.Max(MaximumPoint.Y, p.Y), Math.Max(MaximumPoint.Z, p.Z));
        }
        public bool Intersects(Outline other, double tolerance) =>
            MinimumPoint.X <= other.MaximumPoint.X + tolerance && other.MinimumPoint.X <= MaximumPoint.X + tolerance
            && MinimumPoint.Y <= other.MaximumPoint.Y + tolerance && other.MinimumPoint.Y <= MaximumPoint.Y + tolerance
            && MinimumPoint.Z <= other.MaximumPoint.Z + tolerance && other.MinimumPoint.Z <= MaximumPoint.Z + tolerance;
    }

    public abstract class GeometryObject { }

    public abstract class Curve : GeometryObject
    {
        public abstract XYZ GetEndPoint(int index);
        public abstract double Length { get; }
        public abstract Curve CreateTransformed(Transform transform);
        public virtual IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };
        public double ComputeNormalizedParameter(double rawParameter) => rawParameter / Math.Max(Length, 1e-12);
        // The nearest point of the chord between the ends
        public virtual IntersectionResult Project(XYZ point)
        {
            XYZ a = GetEndPoint(0), d = GetEndPoint(1) - a;
            double len2 = d.DotProduct(d), t = len2 == 0 ? 0 : Math.Max(0, Math.Min(1, (point - a).DotProduct(d) / len2));
            XYZ p = a + d * t;
            return new IntersectionResult { XYZPoint = p, Parameter = t * Length, Distance = p.DistanceTo(point) };
        }
    }

    public class IntersectionResult
    {
        public XYZ XYZPoint { get; internal set; }
        public double Parameter { get; internal set; }
        public double Distance { get; internal set; }
    }

    public class UV
    {
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
        public static UV operator +(UV a, UV b) => new UV(a.U + b.U, a.V + b.V);
        public static UV operator /(UV a, double f) => new UV(a.U / f, a.V / f);
    }

    public class BoundingBoxUV
    {
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        public UV Min { get; set; }
        public UV Max { get; set; }
    }

    // An arc through three points; its end points are those given
    public class Arc : Curve
    {
        readonly XYZ _start, _end, _mid;
        Arc(XYZ start, XYZ end, XYZ mid) { _start = start; _end = end; _mid = mid; }
        public override XYZ GetEndPoint(int index) => index == 0 ? _start : _end;
        public override double Length => _start.DistanceTo(_mid) + _mid.DistanceTo(_end);
        public override Curve CreateTransformed(Transform t) => new Arc(t.OfPoint(_start), t.OfPoint(_end), t.OfPoint(_mid));
        public XYZ Center => (_start + _end) / 2;
        public double Radius => Center.DistanceTo(_mid);
        public XYZ XDirection => (_start - Center).Normalize();
        public override IList<XYZ> Tessellate() => new List<XYZ> { _start, _mid, _end };
    }

    public class Point : GeometryObject
    {
        public XYZ Coord { get; }
    }

    public class PolyLine : GeometryObject
    {
        readonly List<XYZ> _points;
        public IList<XYZ> GetCoordinates() => new List<XYZ>(_points);
    }

    public class Line : Curve
    {
        readonly XYZ _start, _end;
        Line(XYZ start, XYZ end) { _start = start; _end = end; }

        public static Line CreateBound(XYZ start, XYZ end) => new Line(start, end);
        public override XYZ GetEndPoint(int index) => index == 0 ? _start : _end;
        public override double Length => _start.DistanceTo(_end);
        public override Curve CreateTransformed(Transform transform) =>
            new Line(transform.OfPoint(_start), transform.OfPoint(_end));
    }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Fine;
    }
}
