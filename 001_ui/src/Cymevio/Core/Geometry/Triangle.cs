using System;

namespace Cymevio.Core.Geometry
{
    /// <summary>
    /// A triangle of an element's mesh, in millimetres, tagged with the element's id.
    /// </summary>
    public class Triangle
    {
        /// <summary>
        /// Absolute tolerance in millimetres. It is applied to plane distances, to the 2D
        /// orientation values (mm²) and to interval ends.
        /// </summary>
        private const double Epsilon = 1e-9;

        public Vec3 A { get; }
        public Vec3 B { get; }
        public Vec3 C { get; }
        public long Id { get; }

        public Triangle(Vec3 a, Vec3 b, Vec3 c, long id)
        {
            A = a;
            B = b;
            C = c;
            Id = id;
        }

        public BoundingBox BoundingBox() =>
            new BoundingBox(
                Math.Min(A.X, Math.Min(B.X, C.X)), Math.Min(A.Y, Math.Min(B.Y, C.Y)), Math.Min(A.Z, Math.Min(B.Z, C.Z)),
                Math.Max(A.X, Math.Max(B.X, C.X)), Math.Max(A.Y, Math.Max(B.Y, C.Y)), Math.Max(A.Z, Math.Max(B.Z, C.Z)));

        /// <summary>
        /// Triangle-triangle intersection test (Möller, "A Fast Triangle-Triangle Intersection Test", 1997).
        /// Touching counts as intersecting; coplanar triangles are tested in 2D.
        /// </summary>
        public static bool Test(Triangle t1, Triangle t2)
        {
            // A null triangle never intersects.
            if (t1 == null || t2 == null) return false;

            // Plane of t2; signed distances of t1's vertices to it
            Vec3 n2 = Vec3.Cross(t2.B - t2.A, t2.C - t2.A);
            // A zero-area triangle (collinear or repeated vertices) never intersects anything,
            // even where its points lie on the other triangle.
            if (n2.Length() < Epsilon) return false;
            // Normalising makes the dv values real distances in mm, so Snap's Epsilon is a length
            // and does not depend on triangle size.
            n2 = Vec3.Normalize(n2);
            double dv0 = Snap(Vec3.Dot(n2, t1.A - t2.A));
            double dv1 = Snap(Vec3.Dot(n2, t1.B - t2.A));
            double dv2 = Snap(Vec3.Dot(n2, t1.C - t2.A));
            // All three vertices strictly on one side means no contact. A snapped zero gives a
            // zero product, so a vertex touching the plane goes on to the later tests.
            if (dv0 * dv1 > 0 && dv0 * dv2 > 0) return false;

            // Plane of t1; signed distances of t2's vertices to it
            Vec3 n1 = Vec3.Cross(t1.B - t1.A, t1.C - t1.A);
            if (n1.Length() < Epsilon) return false;
            n1 = Vec3.Normalize(n1);
            double du0 = Snap(Vec3.Dot(n1, t2.A - t1.A));
            double du1 = Snap(Vec3.Dot(n1, t2.B - t1.A));
            double du2 = Snap(Vec3.Dot(n1, t2.C - t1.A));
            if (du0 * du1 > 0 && du0 * du2 > 0) return false;

            // Only t1's distances to t2's plane are checked here. If all three are zero the planes
            // coincide and the 3D interval test would be degenerate.
            if (dv0 == 0 && dv1 == 0 && dv2 == 0)
                return CoplanarTest(n1, t1, t2);

            // Both triangles cross the intersection line of the two planes: compare their intervals on it,
            // projected onto the largest axis of the line direction
            Vec3 d = Vec3.Cross(n1, n2);
            // Projecting onto the dominant component of the line direction keeps the order of
            // points along the line and only scales it. This avoids dividing by a near-zero
            // component.
            int axis = LargestAxis(d);
            var (a0, a1) = Interval(Coord(t1.A, axis), Coord(t1.B, axis), Coord(t1.C, axis), dv0, dv1, dv2);
            var (b0, b1) = Interval(Coord(t2.A, axis), Coord(t2.B, axis), Coord(t2.C, axis), du0, du1, du2);
            // The Epsilon slack makes intervals that meet end to end count as intersecting, in
            // line with "touching counts".
            return !(a1 < b0 - Epsilon || b1 < a0 - Epsilon);
        }

        /// <summary>
        /// Distances within 1e-9 mm become exactly 0. The sign tests above and the d == 0 checks in
        /// Interval rely on this.
        /// </summary>
        private static double Snap(double distance) => Math.Abs(distance) < Epsilon ? 0 : distance;

        /// <summary>
        /// Interval where a triangle (vertex projections p, signed distances d to the other plane) meets the line.
        /// </summary>
        private static (double, double) Interval(double p0, double p1, double p2, double d0, double d1, double d2)
        {
            // Pick the vertex alone on its side of the plane
            if (d0 * d1 > 0) return Sorted(Cut(p2, p0, d2, d0), Cut(p2, p1, d2, d1));
            // Vertex 1 is alone: 0 and 2 lie strictly on the same side.
            if (d0 * d2 > 0) return Sorted(Cut(p1, p0, d1, d0), Cut(p1, p2, d1, d2));
            // Vertex 0 is taken as lone when 1 and 2 share a side, or when vertex 0 is off the
            // plane. That covers a straddle with another vertex at zero distance.
            if (d1 * d2 > 0 || d0 != 0) return Sorted(Cut(p0, p1, d0, d1), Cut(p0, p2, d0, d2));
            // From here d0 is 0, so a nonzero d1 or d2 is used as the lone vertex.
            if (d1 != 0) return Sorted(Cut(p1, p0, d1, d0), Cut(p1, p2, d1, d2));
            return Sorted(Cut(p2, p0, d2, d0), Cut(p2, p1, d2, d1));
        }

        // Point where edge (lone vertex, other vertex) crosses the plane; the other vertex if it lies in it
        private static double Cut(double pLone, double pOther, double dLone, double dOther) =>
            dLone == dOther ? pOther : pLone + (pOther - pLone) * dLone / (dLone - dOther);

        /// <summary>
        /// Returns the pair low-high so the overlap test can compare ends directly.
        /// </summary>
        private static (double, double) Sorted(double a, double b) => a <= b ? (a, b) : (b, a);

        private static int LargestAxis(Vec3 v)
        {
            double ax = Math.Abs(v.X), ay = Math.Abs(v.Y), az = Math.Abs(v.Z);
            // Ties go to X, then Y, so equal components always give the same axis.
            return ax >= ay && ax >= az ? 0 : (ay >= az ? 1 : 2);
        }

        private static double Coord(Vec3 v, int axis) => axis == 0 ? v.X : (axis == 1 ? v.Y : v.Z);

        /// <summary>
        /// Coplanar triangles: project onto the axis plane where they are largest, then test edges and containment.
        /// </summary>
        private static bool CoplanarTest(Vec3 normal, Triangle t1, Triangle t2)
        {
            // Dropping the normal's dominant axis gives the largest projected area. i0 and i1 are
            // the two remaining axes in increasing order: drop 0 gives (1,2), drop 1 gives (0,2),
            // drop 2 gives (0,1).
            int drop = LargestAxis(normal);
            int i0 = drop == 0 ? 1 : 0;
            int i1 = drop == 2 ? 1 : 2;

            var p = new[] { t1.A, t1.B, t1.C };
            var q = new[] { t2.A, t2.B, t2.C };
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    if (SegmentsIntersect2D(p[i], p[(i + 1) % 3], q[j], q[(j + 1) % 3], i0, i1))
                        return true;

            // No edges cross, so the triangles are either disjoint or one lies inside the other.
            // Testing a single vertex of each settles it.
            return PointInTriangle2D(t1.A, t2, i0, i1) || PointInTriangle2D(t2.A, t1, i0, i1);
        }

        private static double Orient2D(Vec3 a, Vec3 b, Vec3 c, int i0, int i1)
        {
            double value = (Coord(b, i0) - Coord(a, i0)) * (Coord(c, i1) - Coord(a, i1)) -
                           (Coord(b, i1) - Coord(a, i1)) * (Coord(c, i0) - Coord(a, i0));
            // This is twice the signed area in mm². Values under Epsilon count as collinear, which
            // sends SegmentsIntersect2D to its touching checks.
            return Math.Abs(value) < Epsilon ? 0 : value;
        }

        /// <summary>
        /// Only a box test. It is valid because every caller first knows the three points are
        /// collinear (orientation 0).
        /// </summary>
        private static bool OnSegment2D(Vec3 a, Vec3 b, Vec3 p, int i0, int i1) =>
            Coord(p, i0) >= Math.Min(Coord(a, i0), Coord(b, i0)) - Epsilon && Coord(p, i0) <= Math.Max(Coord(a, i0), Coord(b, i0)) + Epsilon &&
            Coord(p, i1) >= Math.Min(Coord(a, i1), Coord(b, i1)) - Epsilon && Coord(p, i1) <= Math.Max(Coord(a, i1), Coord(b, i1)) + Epsilon;

        private static bool SegmentsIntersect2D(Vec3 a, Vec3 b, Vec3 c, Vec3 d, int i0, int i1)
        {
            double o1 = Orient2D(a, b, c, i0, i1), o2 = Orient2D(a, b, d, i0, i1);
            double o3 = Orient2D(c, d, a, i0, i1), o4 = Orient2D(c, d, b, i0, i1);
            // Proper crossing: each segment's ends lie strictly on opposite sides of the other.
            if (o1 * o2 < 0 && o3 * o4 < 0) return true;
            return (o1 == 0 && OnSegment2D(a, b, c, i0, i1)) || (o2 == 0 && OnSegment2D(a, b, d, i0, i1)) ||
                   (o3 == 0 && OnSegment2D(c, d, a, i0, i1)) || (o4 == 0 && OnSegment2D(c, d, b, i0, i1));
        }

        private static bool PointInTriangle2D(Vec3 p, Triangle t, int i0, int i1)
        {
            double o1 = Orient2D(t.A, t.B, p, i0, i1), o2 = Orient2D(t.B, t.C, p, i0, i1), o3 = Orient2D(t.C, t.A, p, i0, i1);
            bool hasNegative = o1 < 0 || o2 < 0 || o3 < 0;
            bool hasPositive = o1 > 0 || o2 > 0 || o3 > 0;
            // Inside if the signs never disagree. Zeros count as neither sign, so a point on an
            // edge or vertex is inside.
            return !(hasNegative && hasPositive);
        }
    }
}
