/*
 * Turns two opposite corners into the ElementData the clash engine reads: eight corners indexed by
 * bits, six quads split into twelve triangles that all carry the box centre, a bounding box, the
 * given connected ids and the Ducts category.
 */
using System.Collections.Generic;
using Cymevio.Core.Api;
using Cymevio.Core.Geometry;

namespace Solvivo.Tests.Cymevio
{
    /// <summary>
    /// Builds the ElementData of a box (mm) the way GeometryExtractor does: two triangles per face,
    /// one FaceData per face with the solid's centroid.
    /// </summary>
    internal static class BoxElement
    {
        public static ElementData Create(string id, double x0, double y0, double z0, double x1, double y1, double z1,
                                         params string[] connected)
        {
            var centroid = new Vec3((x0 + x1) / 2, (y0 + y1) / 2, (z0 + z1) / 2);
            // Bit 0 of i picks x1 over x0, bit 1 picks y1 over y0 and bit 2 picks z1 over z0, so
            // P(6) is (x0, y1, z1) and P(7) is the far corner.
            Vec3 P(int i) => new Vec3((i & 1) == 0 ? x0 : x1, (i & 2) == 0 ? y0 : y1, (i & 4) == 0 ? z0 : z1);
            // The quads are the faces x0, x1, y0, y1, z0 and z1, in that order; each is split
            // along its q[0] to q[2] diagonal into two triangles.
            int[][] quads = { new[] { 0, 2, 6, 4 }, new[] { 1, 3, 7, 5 }, new[] { 0, 1, 5, 4 },
                              new[] { 2, 3, 7, 6 }, new[] { 0, 1, 3, 2 }, new[] { 4, 5, 7, 6 } };
            var triangles = new List<(Triangle, Vec3, List<(Vec3, Vec3)>)>();
            var faces = new List<FaceData>();
            foreach (var q in quads)
            {
                var pair = new List<Triangle> { new Triangle(P(q[0]), P(q[1]), P(q[2]), 1), new Triangle(P(q[0]), P(q[2]), P(q[3]), 1) };
                pair.ForEach(t => triangles.Add((t, centroid, new List<(Vec3, Vec3)>())));
                faces.Add(new FaceData(centroid, pair));
            }
            return new ElementData
            {
                ElementId = id,
                TriangleList = triangles,
                Faces = faces,
                BoundingBox = new BoundingBox(x0, y0, z0, x1, y1, z1),
                ConnectedElements = new HashSet<string>(connected),
                ElementCategory = "Ducts",
            };
        }
    }
}
