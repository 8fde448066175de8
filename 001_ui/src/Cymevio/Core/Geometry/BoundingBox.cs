using System;
using System.Collections.Generic;

namespace Cymevio.Core.Geometry
{
    /// <summary>
    /// Axis-aligned bounding box in millimetres.
    /// </summary>
    public class BoundingBox
    {
        public Vec3 Min { get; }
        public Vec3 Max { get; }

        /// <summary>
        /// Neither constructor checks that min is below max. RTree3D builds inverted boxes (Min at
        /// double.MaxValue, Max at double.MinValue) on purpose, as start values that the first real
        /// extent replaces.
        /// </summary>
        public BoundingBox(Vec3 min, Vec3 max)
        {
            Min = min;
            Max = max;
        }

        public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
            : this(new Vec3(minX, minY, minZ), new Vec3(maxX, maxY, maxZ))
        {
        }

        /// <summary>
        /// Box from a coordinate dictionary with the keys MinX, MinY, MinZ, MaxX, MaxY, MaxZ.
        /// </summary>
        public BoundingBox(Dictionary<string, double> coords)
            : this(coords["MinX"], coords["MinY"], coords["MinZ"], coords["MaxX"], coords["MaxY"], coords["MaxZ"])
        {
        }

        /// <summary>
        /// True if the two boxes overlap by more than <paramref name="tolerance"/> on every axis.
        /// Boxes that only touch, or overlap within the tolerance, do not intersect: this is how
        /// ClashDetection ignores the last 0.1 mm of contact (ConservativeContactEpsilonMm).
        /// </summary>
        public bool Intersects(BoundingBox other, double tolerance)
        {
            // A null box never intersects.
            if (other == null) return false;
            // Strict comparisons shrunk by the tolerance on both sides. With tolerance 0.1 on X,
            // [0,10] against [9.95,20] gives 9.9 > 9.95, which is false, so no hit. Against
            // [9.8,20] it gives 9.9 > 9.8, a hit. A zero tolerance still rejects boxes that only
            // share a face.
            return Max.X - tolerance > other.Min.X && Min.X + tolerance < other.Max.X &&
                   Max.Y - tolerance > other.Min.Y && Min.Y + tolerance < other.Max.Y &&
                   Max.Z - tolerance > other.Min.Z && Min.Z + tolerance < other.Max.Z;
        }

        /// <summary>
        /// Smallest box that contains both boxes.
        /// </summary>
        public static BoundingBox Union(BoundingBox a, BoundingBox b) =>
            new BoundingBox(
                Math.Min(a.Min.X, b.Min.X), Math.Min(a.Min.Y, b.Min.Y), Math.Min(a.Min.Z, b.Min.Z),
                Math.Max(a.Max.X, b.Max.X), Math.Max(a.Max.Y, b.Max.Y), Math.Max(a.Max.Z, b.Max.Z));
    }
}
