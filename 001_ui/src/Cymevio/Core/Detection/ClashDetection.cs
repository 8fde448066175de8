using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Cymevio.Core.Api;
using Cymevio.Core.Geometry;
using g3;
using System.Threading.Tasks;
using System.Linq;
using CymevioLogger = Cymevio.Core.Api.CymevioLogger;

namespace Cymevio.Core.Detection
{
    /// <summary>
    /// Static class implementing clash detection between element geometries
    /// </summary>
    public static class ClashDetection
    {
        /// <summary>
        /// Conservative contact tolerance (0.1mm = 0.01cm) used in severity calculation.
        /// This prevents false-positive clashes when elements touch at faces/corners.
        /// When testing triangle intersection, we ignore that last 0.1mm of overlap.
        /// This ensures clearances are reported without the tolerance already subtracted,
        /// and faces/edges/corners that touch within tolerance don't register as clashes.
        /// </summary>
        public const double ConservativeContactEpsilonMm = 0.1; // 0.1mm - applied in severity calculation, not k-DOP expansion

        /// <summary>
        /// Check if two elements clash (intersect or are within tolerance)
        /// </summary>
        public static bool ComputeClash(
            List<(Triangle tri, Vec3 n, List<(Vec3 s, Vec3 e)> edges)> srcTriangles,
            List<(Triangle tri, Vec3 n, List<(Vec3 s, Vec3 e)> edges)> tgtTriangles,
            List<FaceData> srcFaces,
            List<FaceData> tgtFaces,
            BoundingBox srcBbox,
            BoundingBox tgtBbox,
            double activeToleranceMm,
            string? srcCategory,
            string? tgtCategory,
            out double severity)
        {
            // Every false return leaves severity at 0.
            severity = 0;

            // Missing or empty geometry is never a clash; the engine then caches -1.
            if (srcTriangles == null || srcTriangles.Count == 0 || tgtTriangles == null || tgtTriangles.Count == 0)
                return false;

            if (srcFaces == null || tgtFaces == null)
                return false;

            // Check source -> target direction
            double srcToTgtSeverity;
            // Each direction tests one side's triangles against the other side's face planes, so
            // both directions are needed. For example, a small element inside a large one may be
            // found from only one side.
            bool srcToTgtClash = ComputeDirectionalClash(
                srcTriangles, tgtTriangles, srcFaces, tgtFaces,
                srcBbox, tgtBbox, activeToleranceMm,
                srcCategory, tgtCategory,
                out srcToTgtSeverity);

            // Check target -> source direction
            double tgtToSrcSeverity;
            bool tgtToSrcClash = ComputeDirectionalClash(
                tgtTriangles, srcTriangles, tgtFaces, srcFaces,
                tgtBbox, srcBbox, activeToleranceMm,
                tgtCategory, srcCategory,
                out tgtToSrcSeverity);

            // Return true if either direction found a clash, with minimum severity
            if (!srcToTgtClash && !tgtToSrcClash)
                return false;

            // A direction without a clash is excluded from the minimum. Source 4.2 with no target
            // clash gives severity 4.2.
            double srcSev = srcToTgtClash ? srcToTgtSeverity : double.MaxValue;
            double tgtSev = tgtToSrcClash ? tgtToSrcSeverity : double.MaxValue;
            
            double minSeverity = Math.Min(srcSev, tgtSev);
            // If both are max (shouldn't happen if clash is true), fallback to 0
            severity = minSeverity == double.MaxValue ? 0 : minSeverity;

            return true;
        }
        
        // Private helper method - computes clash and severity in one direction
        private static bool ComputeDirectionalClash(
            List<(Triangle tri, Vec3 n, List<(Vec3 s, Vec3 e)> edges)> srcTriangles,
            List<(Triangle tri, Vec3 n, List<(Vec3 s, Vec3 e)> edges)> tgtTriangles,
            List<FaceData> srcFaces,
            List<FaceData> tgtFaces,
            BoundingBox srcBbox,
            BoundingBox tgtBbox,
            double activeToleranceMm,
            string? srcCategory,
            string? tgtCategory,
            out double severity)
        {
            severity = 0;
            var tgtBboxLocal = tgtBbox;
            var tgtFacesList = tgtFaces;
            var normalDict = new ConcurrentDictionary<Vec3, double>();

            // Check if elements actually intersect
            bool isClashingAtZero = false;
            // Tolerance floor: 0 becomes 0.1 and 2 stays 2.
            double toleranceMm = Math.Max(activeToleranceMm, ConservativeContactEpsilonMm);

            // Check for actual intersections and containment
            Parallel.ForEach(srcTriangles, item =>
            {
                var (tri, n, _) = item;
                var t = (tri, n);
                if (IsIntersecting(t.tri, tgtBboxLocal, toleranceMm))
                {
                    var faceList = tgtFacesList;
                    bool isContainedLocal = false;

                    // eNum 1 keeps normals unflipped. Containment found here is discarded: only
                    // triangle contact at zero offset starts severity work.
                    SeverityParallel(t, faceList, normalDict, 1,
                                            ref isClashingAtZero, toleranceMm, ref isContainedLocal, default);

                }
            });

            // No contact without offset means no clash; severity stays 0.
            if (!isClashingAtZero)
                return false;

            bool isComplexGeometry = IsComplexGeometryCategory(srcCategory, tgtCategory);

            // Severity calculation: Use binary search at axis-aligned directions (0°, 90°, 180°, 270°, 360°)
            // This provides numerically stable results by finding exact minimum clearance at each axis
            var context = new SeverityCalculationContext
            {
                SourceTriangles = srcTriangles,
                TargetTriangles = tgtTriangles,
                SourceFaces = srcFaces,
                TargetFaces = tgtFacesList,
                NormalDict = normalDict,
                ToleranceMm = toleranceMm,
                SourceElementId = srcCategory ?? "",
                TargetElementId = tgtCategory ?? "",
                SourceCategory = srcCategory,
                TargetCategory = tgtCategory,
                IsComplexGeometry = isComplexGeometry,
                SourceBbox = srcBbox,
                TargetBbox = tgtBboxLocal
            };

            var severityResults = new ConcurrentBag<double>();
            var xyzAxisSeverity = new ConcurrentBag<double>();

            // Convert to list to track processing order
            var normalDictList = normalDict.ToList();

            // Parallelize severity calculation for multiple normal vectors
            Parallel.ForEach(normalDictList, kvp =>
            {
                try
                {
                    // Use the direction vector directly (not reconstructed from axis)
                    // This ensures we're checking the actual direction from face calculation
                    Vec3 axisDirection = kvp.Key;
                    double magnitude = kvp.Value;

                    if (ProcessDirectionVectorForSeverity(axisDirection, magnitude, context))
                    {
                        // Add 0.001mm to match Dynamo behavior
                        double finalMagnitude = magnitude + 0.001;
                        severityResults.Add(finalMagnitude);

                        // Axis-aligned results are kept separately because complex categories use
                        // only them.
                        if (IsAxisAlignedDirection(axisDirection, epsilon: 0.001))
                        {
                            xyzAxisSeverity.Add(finalMagnitude);
                        }
                    }
                }
                catch (Exception ex)
                {
                    CymevioLogger.WriteLog($"Error in parallel severity: {ex.Message}");
                }
            });

            PerformAxisAlignedBinarySearch(context, severityResults, xyzAxisSeverity);

            // Determine initial severity from collected severities (activeToleranceMm clamp applied below).
            severity = CalculateMinimumSeverity(severityResults, xyzAxisSeverity, normalDictList, isComplexGeometry);

            // Clamp to activeToleranceMm: if geometry is touching/overlapping but severity rounds to 0.00,
            // report activeToleranceMm rather than 0.00 (Clearance vs. "touching").
            if (isClashingAtZero && activeToleranceMm > 0)
            {
                // Touching or shallow overlap reports at least the tolerance: severity 0.4 with
                // tolerance 2 reports 2.
                severity = Math.Max(severity, activeToleranceMm);
            }

            // Every value collected above is non-negative, so contact at zero offset always
            // returns true here.
            return severity >= 0 && isClashingAtZero;
        }

        /// <summary>
        /// Check if triangle intersects with target bounding box
        /// </summary>
        public static bool IsIntersecting(Triangle t, BoundingBox elementBbox, double toleranceMm, (Vector3d translate, double X) translationOffset = default)
        {
            var applyOffset = translationOffset;
            Triangle tri = t;
            if (HasOffset(applyOffset))
            {
                tri = ApplyOffsetToTriangle(t, applyOffset.translate, applyOffset.X);
            }
            // Ensure conservative contact tolerance is applied (0.1mm)
            // This ensures faces touching within tolerance register as clashes
            double effectiveTolerance = Math.Max(toleranceMm, ConservativeContactEpsilonMm);
            return tri.BoundingBox().Intersects(elementBbox, effectiveTolerance);
        }

        /// <summary>
        /// Collect penetration depths per face normal for a triangle against a list of faces
        /// </summary>
        public static float SeverityParallel((Triangle tri, Vec3 n) triangle,
                                             List<FaceData> faceList,
                                             ConcurrentDictionary<Vec3, double> normalDict,
                                             int eNum,
                                             ref bool isClashingAtZeroFlag,
                                             double conservativeContactToleranceMm,
                                             ref bool isContained,
                                             (Vector3d translate, double X) translationOffset = default)
        {
            try
            {
                // Defensive null checks
                if (triangle.Item1 == null || faceList == null || normalDict == null)
                    return -1.0f;

                // Apply offset to triangle and triangle's normal for proper severity calculation
                Triangle trianglePointer = triangle.Item1;
                if (HasOffset(translationOffset))
                {
                    trianglePointer = ApplyOffsetToTriangle(triangle.Item1, translationOffset.translate, translationOffset.X);
                    ApplyOffset(triangle.Item2, translationOffset.translate, translationOffset.X);
                }

                var localNormalDict = new ConcurrentDictionary<Vec3, double>();
                bool faceListIsEmpty = true;
                bool anyVertexOutside = false;

                foreach (var face in faceList)
                {
                    try
                    {
                        // Face normals point away from the centroid, so a negative distance means
                        // the vertex lies on the centroid side of the plane.
                        var plane = CalculatePlane(face.Triangles, face.Centroid);
                        
                        // Check if plane calculation failed
                        if (double.IsNaN(plane.D))
                            continue;
                        
                        var distA = PointToPlaneDistance(trianglePointer.A, plane.Normal, plane.D);
                        var distB = PointToPlaneDistance(trianglePointer.B, plane.Normal, plane.D);
                        var distC = PointToPlaneDistance(trianglePointer.C, plane.Normal, plane.D);

                        // Safety check: ensure all distances are valid numbers
                        if (double.IsNaN(distA) || double.IsNaN(distB) || double.IsNaN(distC) ||
                            double.IsInfinity(distA) || double.IsInfinity(distB) || double.IsInfinity(distC))
                            continue;

                        // A vertex more than the tolerance outside any plane rules out containment
                        // for this triangle.
                        if (distA > conservativeContactToleranceMm || distB > conservativeContactToleranceMm || distC > conservativeContactToleranceMm)
                            anyVertexOutside = true;

                        // A triangle wholly outside this face's plane adds nothing for it.
                        if (distA > 0 && distB > 0 && distC > 0)
                            continue;

                        // A triangle straddling or touching the plane gets exact triangle tests.
                        // One wholly behind it skips them but still records a depth.
                        if (!(distA < 0 && distB < 0 && distC < 0))
                        {
                            // Check if triangles intersect for clash detection
                            if (!isClashingAtZeroFlag)
                            {
                                // Once the flag is set, by this or another thread, the
                                // per-triangle tests are skipped.
                                foreach (var t in face.Triangles)
                                {
                                    if (TestConservative(trianglePointer, t, conservativeContactToleranceMm))
                                    {
                                        isClashingAtZeroFlag = true;
                                        break;
                                    }
                                }
                            }
                        }

                        // Keeps the vertices on or behind the plane (distance ≤ 0). Distances
                        // (0.5, -1.2, -3.0) keep (-1.2, -3.0); the deepest, -3.0, gives depth 3.0.
                        var positiveDistances = new[] { distA, distB, distC }.Where(x => x <= 0 && !double.IsNaN(x) && !double.IsInfinity(x)).ToArray();

                        if (positiveDistances.Length == 0)
                            continue;

                        var finalDistance = Math.Abs(positiveDistances.Min());
                        
                        // Final safety check on calculated distance
                        if (double.IsNaN(finalDistance) || double.IsInfinity(finalDistance))
                            continue;

                        var normal = plane.Normal;
                        
                        // Validate normal before using it as a key
                        if (!normal.IsValid() || double.IsInfinity(normal.X) || double.IsInfinity(normal.Y) || double.IsInfinity(normal.Z))
                            continue;

                        // Negate normal if this is element 2 (target) for proper Dynamo parity
                        if (eNum == 2)
                        {
                            normal = -normal;
                        }

                        // Track maximum distance per normal vector
                        // Validate the key before using it
                        if (normal.IsValid())
                        {
                            // Per normal vector, the largest depth wins.
                            localNormalDict.AddOrUpdate(
                                normal,
                                finalDistance,
                                (_, existing) => double.IsNaN(existing) ? finalDistance : Math.Max(existing, finalDistance));
                        }

                        faceListIsEmpty = false;

                        // Conservative containment check
                        if (distA > conservativeContactToleranceMm ||
                            distB > conservativeContactToleranceMm ||
                            distC > conservativeContactToleranceMm)
                        {
                            anyVertexOutside = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Log but continue processing other faces
                        CymevioLogger.WriteLog($"SeverityParallel face error: {ex.Message}");
                        continue;
                    }
                }

                // If valid normals were found and no vertex lay outside any face plane, set the containment flag
                if (!faceListIsEmpty && !anyVertexOutside)
                {
                    isContained = true;
                }

                // Merge local normal dict into shared dict
                foreach (var kvp in localNormalDict)
                {
                    // Additional safety check before merging
                    if (!double.IsNaN(kvp.Value) && !double.IsInfinity(kvp.Value))
                    {
                        // Validate the key before using it
                        if (kvp.Key.IsValid())
                        {
                            // Merging takes the maximum. AddOrUpdate may run the update delegate
                            // more than once under contention, which a pure max tolerates.
                            normalDict.AddOrUpdate(
                                kvp.Key,
                                kvp.Value,
                                (_, existing) => double.IsNaN(existing) ? kvp.Value : Math.Max(existing, kvp.Value));
                        }
                    }
                }

                return -1.0f;
            }
            catch (Exception ex)
            {
                CymevioLogger.WriteLog($"SeverityParallel error: {ex.Message}");
                return -1.0f;
            }
        }

        /// <summary>
        /// Calculate plane from triangle (using FaceData)
        /// </summary>
        public static (Vec3 Normal, double D) CalculatePlane(Triangle t, Vec3 centroid)
        {
            var edge1 = t.B - t.A;
            var edge2 = t.C - t.A;
            var normal = Vec3.Cross(edge1, edge2);
            normal = Vec3.Normalize(normal);

            // Ensure normal points away from centroid
            var faceVec = centroid - t.A;
            if (Vec3.Dot(normal, faceVec) > 0)
            {
                normal = -normal;
            }

            var d = -Vec3.Dot(normal, t.A);
            return (normal, d);
        }

        /// <summary>
        /// Calculate plane from all triangles in a face (matches DYNAMO Face.planeCalculation)
        /// </summary>
        public static (Vec3 Normal, double D) CalculatePlane(IReadOnlyList<Triangle> face, Vec3 centroid)
        {
            try
            {
                if (face == null || face.Count == 0)
                {
                    // Return invalid plane that will be filtered out
                    return (Vec3.Zero, double.NaN);
                }

                var xA = face[0].A.X;
                var yA = face[0].A.Y;
                var zA = face[0].A.Z;

                var xB = face[0].B.X;
                var yB = face[0].B.Y;
                var zB = face[0].B.Z;

                var xC = face[0].C.X;
                var yC = face[0].C.Y;
                var zC = face[0].C.Z;

                // These are the components of (B − A) × (C − A) written out.
                var detX = (yB * zC) - (yC * zB) + (yC * zA) - (yA * zC) + (yA * zB) - (yB * zA);
                var detY = (xC * zB) - (xB * zC) + (xA * zC) - (xC * zA) + (xB * zA) - (xA * zB);
                var detZ = (xB * yC) - (xC * yB) + (xC * yA) - (xA * yC) + (xA * yB) - (xB * yA);

                // Check if normal vector will have zero length
                double normalLength = Math.Sqrt((detX * detX) + (detY * detY) + (detZ * detZ));
                // A zero-area or collinear first triangle gives no plane.
                if (normalLength < 1e-9 || double.IsNaN(normalLength) || double.IsInfinity(normalLength))
                {
                    // Return invalid plane that will be filtered out
                    return (Vec3.Zero, double.NaN);
                }

                var normal = new Vec3(detX, detY, detZ);
                normal = Vec3.Normalize(normal);
                
                // Check if normalization failed
                if (!normal.IsValid())
                {
                    return (Vec3.Zero, double.NaN);
                }

                // Ensure normal points away from centroid
                // Flip normal if it points towards the centroid
                var centroidVector = centroid - face[0].A;
                if (Vec3.Dot(normal, centroidVector) > 0)
                {
                    normal = -normal;
                }

                var d = -Vec3.Dot(normal, face[0].A);

                // Final safety check on d value
                if (double.IsNaN(d) || double.IsInfinity(d))
                {
                    return (Vec3.Zero, double.NaN);
                }

                return (normal, d);
            }
            catch
            {
                // Return invalid plane that will be filtered out
                return (Vec3.Zero, double.NaN);
            }
        }

        /// <summary>
        /// Calculate distance from point to plane
        /// </summary>
        /// <param name="point">Point coordinates</param>
        /// <param name="normal">Normal vector</param>
        /// <param name="d">Distance parameter - represents intercept of plane along the normal vector, resulting in plane equation: (A·X + d = 0)</param>
        public static double PointToPlaneDistance(Vec3 point, Vec3 normal, double d)
        {
            try
            {
                // Validate inputs
                if (!point.IsValid() || !normal.IsValid() || double.IsNaN(d) || double.IsInfinity(d))
                    return double.NaN;

                var distance = Vec3.Dot(point, normal) + d;
                
                // Final safety check
                return double.IsNaN(distance) || double.IsInfinity(distance) ? double.NaN : distance;
            }
            catch
            {
                return double.NaN;
            }
        }

        /// <summary>
        /// Conservative triangle-triangle intersection test
        /// </summary>
        public static bool TestConservative(Triangle t1, Triangle t2, double epsilonMm = 1e-9)
        {
            // Early termination using bounding boxes
            var bb1 = t1.BoundingBox();
            var bb2 = t2.BoundingBox();

            if (!bb1.Intersects(bb2, epsilonMm))
                return false;

            // Test using robust intersection algorithm
            if (Triangle.Test(t1, t2))
                return true;

            // Check distance-based intersection for near-touching triangles
            return TriangleToTriangleDistance(t1, t2) <= 0.001; // 1 micron in mm
        }

        /// <summary>
        /// Calculate minimum distance between two triangles
        /// </summary>
        public static double TriangleToTriangleDistance(Triangle t1, Triangle t2)
        {
            double minDistance = double.MaxValue;

            // Test vertex to face distances
            minDistance = Math.Min(minDistance, PointToTriangleDistance(t1.A, t2));
            minDistance = Math.Min(minDistance, PointToTriangleDistance(t1.B, t2));
            minDistance = Math.Min(minDistance, PointToTriangleDistance(t1.C, t2));

            minDistance = Math.Min(minDistance, PointToTriangleDistance(t2.A, t1));
            minDistance = Math.Min(minDistance, PointToTriangleDistance(t2.B, t1));
            minDistance = Math.Min(minDistance, PointToTriangleDistance(t2.C, t1));

            // If we found contact, return immediately
            if (minDistance <= 1e-6)
                return 0.0;

            // Test edge-to-edge distances for more precision
            minDistance = Math.Min(minDistance, EdgeToEdgeDistance(t1.A, t1.B, t2.A, t2.B));
            minDistance = Math.Min(minDistance, EdgeToEdgeDistance(t1.A, t1.B, t2.B, t2.C));
            minDistance = Math.Min(minDistance, EdgeToEdgeDistance(t1.A, t1.B, t2.C, t2.A));

            minDistance = Math.Min(minDistance, EdgeToEdgeDistance(t1.B, t1.C, t2.A, t2.B));
            minDistance = Math.Min(minDistance, EdgeToEdgeDistance(t1.B, t1.C, t2.B, t2.C));
            minDistance = Math.Min(minDistance, EdgeToEdgeDistance(t1.B, t1.C, t2.C, t2.A));

            minDistance = Math.Min(minDistance, EdgeToEdgeDistance(t1.C, t1.A, t2.A, t2.B));
            minDistance = Math.Min(minDistance, EdgeToEdgeDistance(t1.C, t1.A, t2.B, t2.C));
            minDistance = Math.Min(minDistance, EdgeToEdgeDistance(t1.C, t1.A, t2.C, t2.A));

            return minDistance;
        }

        /// <summary>
        /// Distance from point to triangle
        /// </summary>
        public static double PointToTriangleDistance(Vec3 point, Triangle triangle)
        {
            Vec3 a = triangle.A;
            Vec3 b = triangle.B;
            Vec3 c = triangle.C;

            Vec3 ab = b - a;
            Vec3 ac = c - a;
            Vec3 ap = point - a;

            double d1 = ab.DotProduct(ap);
            double d2 = ac.DotProduct(ap);
            if (d1 <= 0 && d2 <= 0) return point.DistanceTo(a);

            Vec3 bp = point - b;
            double d3 = ab.DotProduct(bp);
            double d4 = ac.DotProduct(bp);
            if (d3 >= 0 && d4 <= d3) return point.DistanceTo(b);

            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0)
            {
                double v = d1 / (d1 - d3);
                return point.DistanceTo(a + v * ab);
            }

            Vec3 cp = point - c;
            double d5 = ab.DotProduct(cp);
            double d6 = ac.DotProduct(cp);
            if (d6 >= 0 && d5 <= d6) return point.DistanceTo(c);

            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0)
            {
                double w = d2 / (d2 - d6);
                return point.DistanceTo(a + w * ac);
            }

            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0)
            {
                Vec3 bc = c - b;
                double w = (d4 - d3) / ((d4 - d3) + (d5 - d6));
                return point.DistanceTo(b + w * bc);
            }

            double denom = 1.0 / (va + vb + vc);
            double v2 = vb * denom;
            double w2 = vc * denom;
            Vec3 closest = a + v2 * ab + w2 * ac;
            return point.DistanceTo(closest);
        }

        /// <summary>
        /// Distance between two edges
        /// </summary>
        public static double EdgeToEdgeDistance(Vec3 e1Start, Vec3 e1End, Vec3 e2Start, Vec3 e2End)
        {
            Vec3 d1 = e1End - e1Start;
            Vec3 d2 = e2End - e2Start;
            Vec3 d = e1Start - e2Start;

            double a = d1.DotProduct(d1);
            double e = d1.DotProduct(d2);
            double f = d2.DotProduct(d2);
            double c = d1.DotProduct(d);
            double b = d2.DotProduct(d);

            double denom = a * f - e * e;
            double s, t;

            // Near-parallel segments fix s at 0 and project onto the other segment. Both
            // parameters are then clamped to [0,1] independently.
            if (denom < 1e-8)
            {
                s = 0.0;
                t = e > f ? c / e : b / f;
            }
            else
            {
                s = (e * b - f * c) / denom;
                t = (a * b - e * c) / denom;
            }

            s = Math.Max(0.0, Math.Min(1.0, s));
            t = Math.Max(0.0, Math.Min(1.0, t));

            Vec3 closest1 = e1Start + s * d1;
            Vec3 closest2 = e2Start + t * d2;

            return closest1.DistanceTo(closest2);
        }

        /// <summary>
        /// Check if source element is contained within target element
        /// </summary>
        public static bool IsSourceContainingTargetTriangles(
            List<(Triangle tri, Vec3 n, List<(Vec3 s, Vec3 e)> edges)> srcTriangles,
            List<FaceData> tgtFaces,
            double conservativeContactToleranceMm,
            (Vector3d translate, double X) translationOffset = default,
            (Vector3d translate, double X) sourceFaceTranslationOffset = default)
        {
            if (srcTriangles == null || srcTriangles.Count == 0 || tgtFaces == null || tgtFaces.Count == 0)
                return false;

            foreach (var (triangle, _, _) in srcTriangles)
            {
                if (!(IsTriangleContainedByFaces(triangle, tgtFaces, conservativeContactToleranceMm, translationOffset,sourceFaceTranslationOffset)))
                {
                    return false;
                }                
            }
            return true;
        }

        /// <summary>
        /// Check if triangle is contained within faces (on the inner side of all face planes).
        /// </summary>
        public static bool IsTriangleContainedByFaces(Triangle triangle, List<FaceData> faces, double conservativeContactToleranceMm, (Vector3d translate, double X) translationOffset = default, (Vector3d translate, double X) faceTranslationOffset = default)
        {
            if (triangle == null || faces == null || faces.Count == 0)
                return false;

            // Apply offset to triangle being checked
            Triangle tri = triangle;
            if (HasOffset(translationOffset))
            {
                tri = ApplyOffsetToTriangle(triangle, translationOffset.translate, translationOffset.X);
            }

            bool isFaceOffset = HasOffset(faceTranslationOffset);

            bool  foundAPlane = false;
            foreach (var face in faces)
            {
                Vec3 centroid = face.Centroid;
                IReadOnlyList<Triangle> planeTriangles = face.Triangles;
                if (isFaceOffset)
                {
                    // Apply offset to face triangles and centroid used for plane derivation
                    centroid = ApplyOffset(face.Centroid, faceTranslationOffset.translate, faceTranslationOffset.X);
                    // A face offset rebuilds the face triangles on every call.
                    planeTriangles = face.Triangles.Select(ft => ApplyOffsetToTriangle(ft, faceTranslationOffset.translate, faceTranslationOffset.X)).ToList();

                }

                var plane = CalculatePlane(planeTriangles, centroid);
                
                // Check if plane calculation failed
                if (double.IsNaN(plane.D))
                    continue;

                var distA = PointToPlaneDistance(tri.A, plane.Normal, plane.D);
                var distB = PointToPlaneDistance(tri.B, plane.Normal, plane.D);
                var distC = PointToPlaneDistance(tri.C, plane.Normal, plane.D);

                // Safety check for NaN/Infinity
                if (double.IsNaN(distA) || double.IsNaN(distB) || double.IsNaN(distC) ||
                    double.IsInfinity(distA) || double.IsInfinity(distB) || double.IsInfinity(distC))
                    continue;

                
                // A face counts once its plane and distances are usable. With no usable face, the
                // triangle is not treated as contained.
                foundAPlane = true;          

                // Containment: all vertices must lie on the inner side of the plane (<= tolerance)
                if (distA > conservativeContactToleranceMm || distB > conservativeContactToleranceMm || distC > conservativeContactToleranceMm)
                {
                    // At least one vertex is outside - this face doesn't contain the triangle
                    return false;
                }
                // All vertices are inside this face's plane
                // Continue to check other faces to ensure uniform containment
            }

            // If we validated the triangle has at least once plane 
            return foundAPlane;
        }

        /// <summary>
        /// Both a non-zero scale and a non-zero vector are required. The default tuple, or
        /// ((0,0,0), 5), applies no offset.
        /// </summary>
        private static bool HasOffset((Vector3d translate, double X) t)
        {
            return t.X != 0 && (t.translate.x != 0 || t.translate.y != 0 || t.translate.z != 0);
        }

        /// <summary>
        /// Apply translation offset to a point (for minimum clearance search)
        /// </summary>
        public static Vec3 ApplyOffset(Vec3 point, Vector3d offset, double scale)
        {
            try
            {
                if (scale == 0.0)
                    return point;

                // Check if offset vector has zero length or is invalid
                double offsetLength = offset.Length;
                if (offsetLength < 1e-9 || double.IsNaN(offsetLength) || double.IsInfinity(offsetLength))
                    return point;

                var normalizedOffset = offset.Normalized;
                
                // Check if normalization failed
                if (double.IsNaN(normalizedOffset.x) || double.IsNaN(normalizedOffset.y) || double.IsNaN(normalizedOffset.z))
                    return point;

                var offsetX = point.X + normalizedOffset.x * scale;
                var offsetY = point.Y + normalizedOffset.y * scale;
                var offsetZ = point.Z + normalizedOffset.z * scale;

                // Validate resulting coordinates
                if (double.IsNaN(offsetX) || double.IsNaN(offsetY) || double.IsNaN(offsetZ) ||
                    double.IsInfinity(offsetX) || double.IsInfinity(offsetY) || double.IsInfinity(offsetZ))
                    return point; // Return original point if offset results in invalid coordinates

                return new Vec3(offsetX, offsetY, offsetZ);
            }
            catch
            {
                return point; // Return original point on any error
            }
        }

        /// <summary>
        /// Apply translation offset to a triangle (for minimum clearance search)
        /// </summary>
        public static Triangle ApplyOffsetToTriangle(Triangle triangle, Vector3d offset, double scale)
        {
            if (triangle == null) return triangle;
            
            return new Triangle(
                ApplyOffset(triangle.A, offset, scale),
                ApplyOffset(triangle.B, offset, scale),
                ApplyOffset(triangle.C, offset, scale),
                triangle.Id
            );
        }

        #region Helper Methods

        /// <summary>
        /// Categories treated as complex geometry
        /// </summary>
        private static readonly HashSet<string> ComplexCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Mechanical Equipment",
            "Duct Fittings",
            "Air Terminal"
        };

        /// <summary>
        /// Check if a direction vector is axis-aligned (within epsilon)
        /// Returns true if the vector is mostly along one axis (X, Y, or Z)
        /// </summary>
        private static bool IsAxisAlignedDirection(Vec3 direction, double epsilon = 0.001)
        {
            if (direction.Length() < 1e-9)
                return false;
            
            var normalized = Vec3.Normalize(direction);
            
            // Check if it's mostly along one axis (within epsilon)
            double absX = Math.Abs(normalized.X);
            double absY = Math.Abs(normalized.Y);
            double absZ = Math.Abs(normalized.Z);
            
            // Vector is axis-aligned if one component is ~1.0 and others are ~0.0
            return (absX >= 1.0 - epsilon && absY <= epsilon && absZ <= epsilon) ||
                   (absY >= 1.0 - epsilon && absX <= epsilon && absZ <= epsilon) ||
                   (absZ >= 1.0 - epsilon && absX <= epsilon && absY <= epsilon);
        }

        /// <summary>
        /// Check if either category is a complex geometry type (equipment or ducts)
        /// </summary>
        private static bool IsComplexGeometryCategory(string? cat1, string? cat2)
        {
            return (cat1 != null && ComplexCategories.Contains(cat1)) ||
                   (cat2 != null && ComplexCategories.Contains(cat2));
        }

        /// <summary>
        /// Process a direction vector (from normal dictionary) for severity calculation
        /// </summary>
        private static bool ProcessDirectionVectorForSeverity(
            Vec3 directionVector,
            double magnitude,
            SeverityCalculationContext context)
        {
            // If no offset needed, skip
            if (magnitude == 0.0)
                return false;

            // Add 0.001mm to match Dynamo behavior
            magnitude = magnitude + 0.001;

            // Direction vector is already normalized from face calculation
            // No need to create from axis and offset - use directly
            var normalizedOffset = new Vector3d(directionVector.X, directionVector.Y, directionVector.Z);

            // The variable is true when the shifted geometry still intersects, and then
            // containment is tried. The method therefore returns true only when shifting the
            // source by magnitude + 0.001 clears both intersection and containment.
            bool doesntIntersect = CheckTriangleIntersectionsAtOffset(
                context.SourceTriangles, context.TargetTriangles,
                context.SourceFaces, context.TargetFaces,
                context.NormalDict,
                context.SourceBbox, context.TargetBbox,
                context.ToleranceMm, (normalizedOffset, magnitude));

            if (doesntIntersect == false)
            {
                doesntIntersect = CheckContainmentAtOffset(
                    context.SourceTriangles, context.TargetTriangles,
                    context.SourceFaces, context.TargetFaces,
                    context.ToleranceMm, (normalizedOffset, magnitude));
            }

            return !doesntIntersect;
        }

        /// <summary>
        /// Check if triangles intersect at an offset position
        /// </summary>
        private static bool CheckTriangleIntersectionsAtOffset(
            List<(Triangle tri, Vec3 n, List<(Vec3 s, Vec3 e)> edges)> srcTriangles,
            List<(Triangle tri, Vec3 n, List<(Vec3 s, Vec3 e)> edges)> tgtTriangles,
            List<FaceData> srcFaces,
            List<FaceData> tgtFaces,
            ConcurrentDictionary<Vec3, double> normalDict,
            BoundingBox srcBbox,
            BoundingBox tgtBbox,
            double toleranceMm,
            (Vector3d translate, double X) translationOffset)
        {
            // Check source triangles against target faces
            foreach (var (tri, norm, edges) in srcTriangles)
            {
                var t = (tri, new Vec3(0, 0, 0));
                if (IsIntersecting(t.tri, tgtBbox, toleranceMm, translationOffset))
                {
                    bool isClashingAtZeroLocal = false;
                    bool isContainedLocal = false;
                    SeverityParallel(t, tgtFaces, normalDict, 1,
                                                ref isClashingAtZeroLocal, toleranceMm, ref isContainedLocal, translationOffset);

                    if (isClashingAtZeroLocal || isContainedLocal)
                    {
                        return true;
                    }
                }
            }

            // Check target triangles against source faces (reverse direction)
            // When source is translated by +offset, target is effectively at -offset
            // Triangle translation must match the face translation direction (both at -offset)
            var targetOffset = new Vector3d(-translationOffset.translate.x, -translationOffset.translate.y, -translationOffset.translate.z);
            var targetTranslationOffset = (targetOffset, translationOffset.X);
            
            foreach (var (tri, norm, edges) in tgtTriangles)
            {
                var tb = (tri, new Vec3(0, 0, 0));
                if (IsIntersecting(tb.tri, srcBbox, toleranceMm, targetTranslationOffset))
                {
                    bool isClashingAtZeroLocal = false;
                    bool isContainedLocal = false;
                    SeverityParallel(tb, srcFaces, normalDict, 2,
                                                ref isClashingAtZeroLocal, toleranceMm, ref isContainedLocal, targetTranslationOffset);

                    if (isClashingAtZeroLocal || isContainedLocal)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Check for containment at an offset position
        /// </summary>
        private static bool CheckContainmentAtOffset(
            List<(Triangle tri, Vec3 n, List<(Vec3 s, Vec3 e)> edges)> srcTriangles,
            List<(Triangle tri, Vec3 n, List<(Vec3 s, Vec3 e)> edges)> tgtTriangles,
            List<FaceData> srcFaces,
            List<FaceData> tgtFaces,
            double toleranceMm,
            (Vector3d translate, double X) translationOffset)
        {
            // The first call moves the source faces and the second moves the source triangles.
            // Both apply the same +offset to the source relative to the target.
            bool isContainedSrcTgt = IsSourceContainingTargetTriangles(tgtTriangles, srcFaces, toleranceMm, translationOffset: (new Vector3d(0,0,0),0), sourceFaceTranslationOffset: translationOffset);

            bool isContainedTgtSrc = IsSourceContainingTargetTriangles(srcTriangles, tgtFaces, toleranceMm, translationOffset: translationOffset);

            return isContainedSrcTgt || isContainedTgtSrc;
        }

        /// <summary>
        /// Check if triangles intersect at a specific axis-aligned offset position
        /// </summary>
        private static bool DoesIntersectAtAxisOffset(
            Vec3 axisDirection,
            double offsetMagnitude,
            SeverityCalculationContext context)
        {
            // An offset of 0 makes HasOffset false, so the unshifted geometry is tested.
            var normalizedOffset = new Vector3d(axisDirection.X, axisDirection.Y, axisDirection.Z);
            
            if (CheckTriangleIntersectionsAtOffset(
                context.SourceTriangles, context.TargetTriangles,
                context.SourceFaces, context.TargetFaces,
                context.NormalDict,
                context.SourceBbox, context.TargetBbox,
                context.ToleranceMm, (normalizedOffset, offsetMagnitude)))
            {
                return true;
            }
            
            return CheckContainmentAtOffset(
                context.SourceTriangles, context.TargetTriangles,
                context.SourceFaces, context.TargetFaces,
                context.ToleranceMm, (normalizedOffset, offsetMagnitude));
        }

        /// <summary>
        /// Perform binary search on axis-aligned directions (0°, 90°, 180°, 270°, 360°) for severity calculation.
        /// This is used for all geometry types to provide numerically stable results.
        /// </summary>
        private static void PerformAxisAlignedBinarySearch(
            SeverityCalculationContext context,
            ConcurrentBag<double> severityResults,
            ConcurrentBag<double> xyzAxisSeverity)
        {
            var axisDirections = new List<Vec3>
            {
                Vec3.UnitX,   // 0°, 360° (+X)
                -Vec3.UnitX,  // 180° (-X)
                Vec3.UnitY,   // 90° (+Y)
                -Vec3.UnitY,  // 270° (-Y)
                Vec3.UnitZ,   // +Z (up)
                -Vec3.UnitZ   // -Z (down)
            };

            foreach (var axisDir in axisDirections)
            {
                // A direction is searched only if the elements touch unshifted and are clear after
                // a 200 mm shift. Overlaps deeper than 200 mm along an axis add nothing for that
                // axis.
                if (DoesIntersectAtAxisOffset(axisDir, 0.0, context) && 
                    !DoesIntersectAtAxisOffset(axisDir, 200.0, context))
                {
                    // Binary search for minimum clearance along this axis direction (up to 200mm)
                    double searchLow = 0.0;
                    double searchHigh = 200.0;
                    const double epsilon = 0.5; // 0.5mm precision for binary search

                    // Invariant: searchLow still intersects and searchHigh is clear. From a 200 mm
                    // span this takes 9 halvings (200 / 2^9 ≈ 0.39 mm). The stored searchHigh is a
                    // clearing offset at most 0.5 mm above the boundary, which assumes
                    // intersection is monotone along the axis.
                    while ((searchHigh - searchLow) > epsilon)
                    {
                        double mid = (searchLow + searchHigh) / 2.0;

                        bool intersecting = DoesIntersectAtAxisOffset(axisDir, mid, context);
                        
                        if (intersecting)
                            searchLow = mid;
                        else
                            searchHigh = mid;
                    }

                    // Store the result
                    severityResults.Add(searchHigh);
                    xyzAxisSeverity.Add(searchHigh);
                }
            }
        }

        /// <summary>
        /// Calculate minimum severity from collected results.
        /// For complex geometries: uses only axis-aligned (0°, 90°, 180°, 270°, 360°) results
        /// For all other geometries: uses minimum of all results
        /// </summary>
        private static double CalculateMinimumSeverity(
            ConcurrentBag<double> severityResults,
            ConcurrentBag<double> xyzAxisSeverity,
            List<KeyValuePair<Vec3, double>>? normalDictList,
            bool isComplexGeometry)
        {
            // For complex geometries (equipment, ducts): use only axis-aligned results for accuracy
            // For all other geometries: use minimum of all results
            double severity;
            // Complex categories use only axis-aligned results when any exist; all others use the
            // overall minimum.
            if (isComplexGeometry && xyzAxisSeverity.Count > 0)
            {
                severity = xyzAxisSeverity.Min();
            }
            else
            {
                severity = severityResults.Count > 0 ? severityResults.Min() : 0.0;
            }

            // If severity is 0 but we have normal dictionary entries, use the minimum normal magnitude instead
            // This handles cases where all normals return 0 due to intersection/containment
            // but we still need a meaningful severity value
            if (severity == 0.0 && normalDictList != null && normalDictList.Count > 0)
            {
                // Find the smallest non-zero magnitude, or the minimum if all are 0
                var nonZeroMagnitudes = normalDictList.Where(x => x.Value > 0).Select(x => x.Value).ToList();
                if (nonZeroMagnitudes.Count > 0)
                {
                    severity = nonZeroMagnitudes.Min();
                }
            }

            return severity;
        }

        #endregion
    }
}
