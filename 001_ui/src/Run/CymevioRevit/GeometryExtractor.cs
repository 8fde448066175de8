/*
 * Turns a Revit element into an ElementData record whose solids are triangulated in millimetres
 * and grouped into per-face entries. The coordinate frame is reached by applying the model
 * transform and then undoing the global rotation. Extract builds that combined transform once and
 * passes it, with the element's integer id and two shared output lists, to ProcessGeometryElement,
 * which recurses into geometry instances, and to ProcessSolid, which appends to both lists. The
 * bounding box is computed after the geometry walk because it falls back to the collected
 * triangles when Revit gives no box. Connectivity, category and file name are attached last.
 */
using Autodesk.Revit.DB;
using Cymevio.Core.Api;
using Cymevio.Core.Geometry;
using System.Collections.Generic;
using System.Linq;

namespace Run.CymevioRevit
{
    using BoundingBox = Cymevio.Core.Geometry.BoundingBox;
    public static class GeometryExtractor
    {
        /// <summary>
        /// Revit's internal length unit is the foot, and 1 ft is exactly 304.8 mm, so a 10 ft
        /// coordinate becomes 3048 mm.
        /// </summary>
        private const double MmPerFoot = 304.8;

        public static ElementData Extract(Element element, Transform modelTransform)
        {
            var triangles = new List<(Triangle tri, Vec3 centroid, List<(Vec3 normal, Vec3 centroid)> faceInfos)>();
            var faces = new List<FaceData>();

            // A null modelTransform is treated as identity, so only the rotation undo below
            // applies.
            var inv = modelTransform ?? Transform.Identity;
            var rvtRotInv = (GlobalData.RotateTransform ?? Transform.Identity).Inverse;
            // Revit's Multiply applies the right operand first: points go through the model
            // transform, then through the inverse of the global rotation. The same transform is
            // used for the solids and the bounding box, so both land in one frame.
            var linkToRotatedHost = rvtRotInv.Multiply(inv);

            // Fine detail asks for the fullest geometry, and objects not visible are left out.
            var options = new Options
            {
                ComputeReferences = true,
                DetailLevel = ViewDetailLevel.Fine,
                IncludeNonVisibleObjects = false
            };

            GeometryElement geomElement = element.get_Geometry(options);
            if (geomElement != null)
            {
                ProcessGeometryElement(geomElement, linkToRotatedHost, ElementIdHelper.GetIdValue(element.Id), triangles, faces);
            }

            // Must run after the geometry walk, since without a Revit bounding box the box is
            // rebuilt from the triangles just collected.
            var bbox = ComputeBoundingBox(element, linkToRotatedHost, triangles);

            // ConnectedElements holds UniqueIds of elements joined through MEP connectors, and is
            // empty for elements without a connector manager.
            var data = new ElementData
            {
                ElementId = element.UniqueId,
                ElementIdInt = ElementIdHelper.GetIdValue(element.Id),
                TriangleList = triangles,
                Faces = faces,
                BoundingBox = bbox,
                ElementCategory = Command.GetCategoryName(element),
                ConnectedElements = ConnectivityExtractor.GetConnected(element),
                FileName = element.Document.Title
            };


            return data;
        }

        /// <summary>
        /// Only Solid and GeometryInstance objects are handled; any other geometry object in the
        /// element is skipped.
        /// </summary>
        private static void ProcessGeometryElement(
    GeometryElement geomElement,
    Transform linkTransform,
    long elementIdInt,
    List<(Triangle tri, Vec3 centroid,
           List<(Vec3 normal, Vec3 centroid)> faceInfos)> triangles,
    List<FaceData> faces)
        {
            foreach (GeometryObject obj in geomElement)
            {
                if (obj is Solid solid)
                {
                    ProcessSolid(solid, linkTransform, elementIdInt,
                                 triangles, faces);
                }
                else if (obj is GeometryInstance instance)
                {
                    // Instance geometry comes back already placed by the instance's own transform,
                    // so only the link/rotation transform is passed on and each nested level is
                    // walked the same way.
                    ProcessGeometryElement(instance.GetInstanceGeometry(),
                                           linkTransform, elementIdInt,
                                           triangles, faces);
                }
            }
        }

        private static void ProcessSolid(
    Solid solid,
    Transform linkTransform,
    long elementIdInt,
    List<(Triangle tri, Vec3 centroid, List<(Vec3 normal, Vec3 centroid)> faceInfos)> triangles,
    List<FaceData> faces)
        {
            // Volume is still in cubic feet here; empty or near-zero solids are dropped, and the
            // check is repeated after transforming.
            if (solid == null || solid.Faces.Size == 0 || solid.Volume <= 1e-9)
                return;

            // The solid is moved into the target frame before triangulation, so every vertex,
            // centroid and area below is computed there.
            Solid transformed = SolidUtils.CreateTransformed(solid, linkTransform);
            if (transformed == null || transformed.Volume <= 1e-9)
                return;

            // --- Potential Centroid
            Vec3 solidCentroid = ToVec3(transformed.ComputeCentroid());
            // Running sums for the area-weighted centroid of the solid's whole surface, with areas
            // in square millimetres.
            double totalArea = 0;
            Vec3 weightedCentroid = Vec3.Zero;

            foreach (Face f in transformed.Faces)
            {
                // Each face is triangulated on its own so its triangles can be kept together in
                // one FaceData.
                Mesh mesh = f.Triangulate();
                var faceTris = new List<Triangle>();

                for (int i = 0; i < mesh.NumTriangles; i++)
                {
                    MeshTriangle t = mesh.get_Triangle(i);
                    Vec3 p0 = ToVec3(t.get_Vertex(0));
                    Vec3 p1 = ToVec3(t.get_Vertex(1));
                    Vec3 p2 = ToVec3(t.get_Vertex(2));

                    var tri = new Triangle(p0, p1, p2, elementIdInt);
                    Vec3 triCentroid = (p0 + p1 + p2) / 3.0;
                    // Example: vertices (0,0,0), (2,0,0), (0,2,0) give cross product (0,0,4), area
                    // 2 and centroid (2/3, 2/3, 0), which adds (4/3, 4/3, 0) to the weighted sum.
                    double triArea = Vec3.Cross(p1 - p0, p2 - p0).Length() * 0.5;

                    weightedCentroid += triArea * triCentroid;
                    totalArea += triArea;

                    faceTris.Add(tri);
                    // Each triangle carries the solid's volume centroid and an empty face-info
                    // list; the area centroid computed below is not written back into these
                    // tuples.
                    triangles.Add((tri, solidCentroid, new List<(Vec3, Vec3)>()));
                }

                if (faceTris.Count > 0)
                {
                    // FaceData.Centroid is set to solidCentroid as a placeholder;
                    // it is replaced below with the solid's area centroid.
                    faces.Add(new FaceData(solidCentroid, faceTris));
                }
            }
            // If the surface area is effectively zero, the faces keep the volume centroid.
            if (totalArea > 1e-9)
            {
                Vec3 areaCentroid = weightedCentroid / totalArea;

                // faces is shared across solids, so the walk goes backwards over the entries this
                // solid just appended, which still hold the placeholder, and stops at the first
                // entry whose centroid differs.
                for (int i = faces.Count - 1; i >= 0; i--)
                {
                    var f = faces[i];
                    if (f.Centroid != solidCentroid) break;
                    faces[i] = new FaceData(
                        areaCentroid,   // Centroid
                        f.Triangles     // Triangles
                    );
                }
            }
        }
        /// <summary>
        /// Converts a Revit point in feet into a Vec3 in millimetres; all triangle coordinates and
        /// centroids pass through here.
        /// </summary>
        private static Vec3 ToVec3(XYZ p) => new Vec3(p.X * MmPerFoot, p.Y * MmPerFoot, p.Z * MmPerFoot);

        private static BoundingBox ComputeBoundingBox(Element element, Transform linkTransform, List<(Triangle tri, Vec3 centroid, List<(Vec3 normal, Vec3 centroid)> faceInfos)> triangles)
        {
            // A null view asks Revit for the element's model bounding box.
            BoundingBoxXYZ bb = element?.get_BoundingBox(null);
            if (bb != null)
            {
                // All eight corners are transformed because the box's own transform and the link
                // transform can rotate it, and transforming only Min and Max could miss the true
                // extent.
                var corners = new List<XYZ>
                {
                    new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z),
                    new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z),
                    new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z),
                    new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z),
                    new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z),
                    new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z),
                    new XYZ(bb.Max.X, bb.Max.Y, bb.Max.Z),
                    new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z)
                };

                var bbTransform = bb.Transform ?? Transform.Identity;
                var linkTransformNonNull = linkTransform ?? Transform.Identity;
                // The box's own transform is applied first, then the link/rotation transform.
                var finalTransform = linkTransformNonNull.Multiply(bbTransform);
                var linkedCorners = corners.Select(finalTransform.OfPoint).ToList();

                // The corners are re-fitted as an axis-aligned box in the target frame and scaled
                // to millimetres.
                double minX = linkedCorners.Min(p => p.X) * MmPerFoot;
                double minY = linkedCorners.Min(p => p.Y) * MmPerFoot;
                double minZ = linkedCorners.Min(p => p.Z) * MmPerFoot;
                double maxX = linkedCorners.Max(p => p.X) * MmPerFoot;
                double maxY = linkedCorners.Max(p => p.Y) * MmPerFoot;
                double maxZ = linkedCorners.Max(p => p.Z) * MmPerFoot;

                return new BoundingBox(new Vec3(minX, minY, minZ), new Vec3(maxX, maxY, maxZ));
            }

            // With neither a Revit box nor triangles, a degenerate box at the origin is returned.
            if (triangles == null || triangles.Count == 0)
                return new BoundingBox(Vec3.Zero, Vec3.Zero);

            // Triangle vertices are already in millimetres and in the target frame, so this
            // fallback applies no further scaling or transform.
            double mnX = double.MaxValue, mnY = double.MaxValue, mnZ = double.MaxValue;
            double mxX = double.MinValue, mxY = double.MinValue, mxZ = double.MinValue;

            foreach (var (tri, _, _) in triangles)
            {
                foreach (var v in new[] { tri.A, tri.B, tri.C })
                {
                    if (v.X < mnX) mnX = v.X; if (v.Y < mnY) mnY = v.Y; if (v.Z < mnZ) mnZ = v.Z;
                    if (v.X > mxX) mxX = v.X; if (v.Y > mxY) mxY = v.Y; if (v.Z > mxZ) mxZ = v.Z;
                }
            }

            return new BoundingBox(new Vec3(mnX, mnY, mnZ), new Vec3(mxX, mxY, mxZ));
        }
    }
}
