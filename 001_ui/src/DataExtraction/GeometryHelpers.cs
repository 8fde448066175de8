/*
 * Converts an oriented box, given by its center, three axes and extents, into an axis-aligned
 * Run.BoundingBox by taking the per-axis minimum and maximum of its eight corners. It also scores
 * how far apart two such boxes are, using the type GetAABBFromOBB returns; neither method keeps
 * state or needs a call order.
 */
using System;
using System.Numerics;

namespace DataExtraction
{
    public class GeometryHelpers
    {
        public static Run.BoundingBox GetAABBFromOBB(Vector3 center, Vector3 lengthAxis, Vector3 widthAxis, Vector3 heightAxis,
                                  double length, double width, double height)
        {
            // Half-extents, narrowed from double to float to match Vector3: a length of 4 reaches
            // 2 along the length axis on each side of the center.
            float halfL = (float)length / 2f;
            float halfW = (float)width / 2f;
            float halfH = (float)height / 2f;

            // Normalize just in case
            lengthAxis = Vector3.Normalize(lengthAxis);
            widthAxis = Vector3.Normalize(widthAxis);
            heightAxis = Vector3.Normalize(heightAxis);

            // 8 corners relative to center
            Vector3 a = halfL * lengthAxis;
            Vector3 b = halfW * widthAxis;
            Vector3 c = halfH * heightAxis;

            // Every sign combination of ±a ±b ±c, so all eight vertices are covered whatever the
            // rotation.
            Vector3[] corners = new Vector3[]
            {
            center - a - b - c,
            center - a + b - c,
            center + a + b - c,
            center + a - b - c,
            center - a - b + c,
            center - a + b + c,
            center + a + b + c,
            center + a - b + c
            };

            // Compute min/max across all corners
            Vector3 min = corners[0];
            // Seeding with corners[0] rather than zero keeps boxes that lie wholly at positive or
            // negative coordinates correct.
            Vector3 max = corners[0];

            foreach (Vector3 corner in corners)
            {
                min = Vector3.Min(min, corner);
                max = Vector3.Max(max, corner);
            }
            Run.Vector3 newmin = new Run.Vector3 (min.X, min.Y, min.Z);
            Run.Vector3 newmax = new Run.Vector3(max.X, max.Y, max.Z);
            return new Run.BoundingBox(newmin, newmax);
        }
        /// <summary>
        /// Returns a squared score, not a distance: per axis it adds the max-face gap and the
        /// min-face gap, then sums the squares of those per-axis totals. Example: maxima differ by
        /// 1 and minima by 2 on X only, giving (1+2)^2 = 9; identical boxes give 0.
        /// </summary>
        public static double AABBCOmparison(Run.BoundingBox aabb1, Run.BoundingBox aabb2)
        {
            // AABB has double the same values but in each case using either max or min to make the comparison
            double distx = (Math.Abs(aabb1.Max.X - aabb2.Max.X) + Math.Abs(aabb1.Min.X - aabb2.Min.X));
            double disty = (Math.Abs(aabb1.Max.Y - aabb2.Max.Y));
            disty = disty + (Math.Abs(aabb1.Min.Y - aabb2.Min.Y));
            double distz = (Math.Abs(aabb1.Max.Z - aabb2.Max.Z));
            distz = distz + (Math.Abs(aabb1.Min.Z - aabb2.Min.Z));

            double distalll = (distx * distx) + (disty * disty) + (distz * distz);
            return (distalll);
        }
    }
}
