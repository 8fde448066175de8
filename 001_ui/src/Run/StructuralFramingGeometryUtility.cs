/*
 * Converts a Revit structural framing or truss element into a StructuralFramingDto made of
 * millimeter line segments, circular void center pairs with one radius, and rectangular void
 * boxes. CreateDto is the entry point. It first adds the element's location curve, plus each
 * member's location curve for trusses. It then walks the element's geometry, recursing through
 * nested geometry instances and composing transforms as it goes. Faces with several edge loops are
 * read as holes and classified as circular or rectangular, and straight solid edges of plain
 * framing become extra lines. Geometry is measured in feet and scaled to millimeters when stored,
 * and every store skips entries already present within 1 mm.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Run
{
    /// <summary>
    /// Shared Revit geometry helpers for structural framing and truss elements.
    /// </summary>
    public static class StructuralFramingGeometryUtility
    {
        /// <summary>
        /// Revit internal lengths are in feet; multiplying by 304.8 gives millimeters.
        /// </summary>
        private const double FeetToMillimeters = 304.8;
        /// <summary>
        /// One millimeter expressed in feet, used for comparisons made before conversion to
        /// millimeters.
        /// </summary>
        private const double PointTolerance = 1.0 / FeetToMillimeters;
        /// <summary>
        /// One millimeter, used for comparisons against values already stored in the DTO in
        /// millimeters.
        /// </summary>
        private const double DtoPointTolerance = 1.0;
        /// <summary>
        /// Default line radius in millimeters, and the lower bound for any estimated radius.
        /// </summary>
        private const double DefaultTrussMemberLineRadius = 5.0;
        /// <summary>
        /// Edges of 250 mm or shorter, here expressed in feet, are not turned into member lines.
        /// </summary>
        private const double MinSolidMemberEdgeLength = 250.0 / FeetToMillimeters;

        /// <summary>
        /// Returns an empty DTO for null elements and for elements that are neither framing nor
        /// truss. Otherwise the DTO's lines come first from location curves, then from geometry
        /// traversal, and are finally reordered along the recorded orientation axis, if one is
        /// recorded.
        /// </summary>
        public static StructuralFramingDto CreateDto(Element element, Transform transform)
        {
            StructuralFramingDto dto = new StructuralFramingDto();
            if (element == null)
            {
                return dto;
            }

            // A null transform means the geometry is taken as-is in model coordinates.
            Transform currentTransform = transform ?? Transform.Identity;
            bool isStructuralFraming = IsStructuralFraming(element);
            bool isTruss = IsTruss(element);
            bool shouldExport = isStructuralFraming || isTruss;
            bool addLocationCurveLine = isStructuralFraming || isTruss;
            bool collectTrussLines = isTruss;
            // Solid edges are harvested only for non-truss framing, while curve objects become
            // lines only for trusses, so the two line sources never mix.
            bool collectSolidMemberEdges = isStructuralFraming && !isTruss;
            if (!shouldExport)
            {
                return dto;
            }

            if (addLocationCurveLine)
            {
                dto.UseLinesAsPassThroughMembers = true;
                // Estimated before any lines exist; it may be replaced below once solid edges have
                // been added.
                dto.LineRadius = EstimateMemberLineRadius(element, currentTransform);
                AddLocationCurveLine(element, currentTransform, dto);

                if (isTruss)
                {
                    AddTrussMemberLocationLines(element, currentTransform, dto);
                }
            }

            try
            {
                // Fine detail with non-visible objects included exposes void and hole geometry
                // that coarser or visible-only extraction could leave out.
                Options geometryOptions = new Options
                {
                    ComputeReferences = true,
                    IncludeNonVisibleObjects = true,
                    DetailLevel = ViewDetailLevel.Fine
                };
                GeometryElement geometryElement = element.get_Geometry(geometryOptions);
                // For plain framing, the only lines the traversal can add are solid edges, so this
                // count difference measures exactly those.
                int lineCountBeforeVoidGeometry = dto.Lines.Count;
                CollectVoidGeometry(geometryElement, currentTransform, dto, collectTrussLines, collectSolidMemberEdges);
                int addedSolidEdgeLineCount = dto.Lines.Count - lineCountBeforeVoidGeometry;
                if (collectSolidMemberEdges && addedSolidEdgeLineCount > 0)
                {
                    // When solid edges supplied the member lines, the bounding-box based radius
                    // from EstimateMemberLineRadius is replaced by the 5 mm default.
                    dto.LineRadius = DefaultTrussMemberLineRadius;
                    InputOutput.Log(
                        $"[{nameof(StructuralFramingGeometryUtility)}] Structural framing {element.UniqueId} solid edge member lines added: {addedSolidEdgeLineCount}, total lines: {dto.Lines.Count}, line radius reset to {dto.LineRadius}.");
                }

                // Sorting a copy and refilling the list keeps the same dto.Lines instance while
                // changing its order.
                List<PointPairDto> orderedLines = dto.Lines.ToList();
                try
                {
                    // A lookup that throws KeyNotFoundException for an element without a recorded
                    // orientation leaves the lines in insertion order.
                    var framingOrientation = GlobalData.Orientation[element.UniqueId];
                    // Lines are ordered by the X, Y or Z coordinate of their first endpoint. Any
                    // other orientation value makes every pair compare as equal.
                    orderedLines.Sort((a, b) => {
                        if (framingOrientation == "X") return a.First.X.CompareTo(b.First.X);
                        if (framingOrientation == "Y") return a.First.Y.CompareTo(b.First.Y);
                        if (framingOrientation == "Z") return a.First.Z.CompareTo(b.First.Z);
                        return 0;
                    });
                    dto.Lines.Clear();
                    dto.Lines.AddRange(orderedLines);
                }
                catch (KeyNotFoundException)
                {
                }


            }
            catch (Exception ex)
            {
                // Any failure during extraction still returns the DTO with whatever lines and
                // voids were gathered before the error.
                InputOutput.Log($"[{nameof(StructuralFramingGeometryUtility)}] Failed to extract void geometry for {element.UniqueId}: {ex.Message}");
            }

            return dto;
        }

        /// <summary>
        /// Returns, in millimeters, the largest distance from any bounding-box corner to the
        /// transformed location segment, but never less than 5 mm. For example, a corner 0.5 ft
        /// from the axis gives 152.4 mm.
        /// </summary>
        private static double EstimateMemberLineRadius(Element element, Transform transform)
        {
            try
            {
                // Elements without a curve location, such as point-based ones, fall back to the
                // default radius.
                if (!(element?.Location is LocationCurve locationCurve))
                {
                    return DefaultTrussMemberLineRadius;
                }

                // A null view requests the model bounding box, whose corners are transformed the
                // same way as the curve endpoints.
                BoundingBoxXYZ bbox = element.get_BoundingBox(null);
                if (bbox == null)
                {
                    return DefaultTrussMemberLineRadius;
                }

                // Only the endpoints are used, so a curved location is measured against its
                // straight chord.
                XYZ start = transform.OfPoint(locationCurve.Curve.GetEndPoint(0));
                XYZ end = transform.OfPoint(locationCurve.Curve.GetEndPoint(1));
                double maxDistanceFeet = GetBoundingBoxCorners(bbox)
                    .Select(corner => DistancePointToSegment(transform.OfPoint(corner), start, end))
                    .DefaultIfEmpty(0)
                    .Max();

                return Math.Max(DefaultTrussMemberLineRadius, maxDistanceFeet * FeetToMillimeters);
            }
            catch (Exception ex)
            {
                InputOutput.Log($"[{nameof(StructuralFramingGeometryUtility)}] Failed to estimate member line radius for {element?.UniqueId}: {ex.Message}");
                return DefaultTrussMemberLineRadius;
            }
        }

        /// <summary>
        /// Yields all eight corners by taking every combination of min and max on each axis.
        /// </summary>
        private static IEnumerable<XYZ> GetBoundingBoxCorners(BoundingBoxXYZ bbox)
        {
            yield return new XYZ(bbox.Min.X, bbox.Min.Y, bbox.Min.Z);
            yield return new XYZ(bbox.Min.X, bbox.Min.Y, bbox.Max.Z);
            yield return new XYZ(bbox.Min.X, bbox.Max.Y, bbox.Min.Z);
            yield return new XYZ(bbox.Min.X, bbox.Max.Y, bbox.Max.Z);
            yield return new XYZ(bbox.Max.X, bbox.Min.Y, bbox.Min.Z);
            yield return new XYZ(bbox.Max.X, bbox.Min.Y, bbox.Max.Z);
            yield return new XYZ(bbox.Max.X, bbox.Max.Y, bbox.Min.Z);
            yield return new XYZ(bbox.Max.X, bbox.Max.Y, bbox.Max.Z);
        }

        /// <summary>
        /// Projects the point onto the segment, clamps the projection parameter to 0..1 and
        /// measures to that closest point. For example, segment (0,0,0)-(10,0,0) and point (12,1,0)
        /// give t=1.2, clamped to 1, so the result is √5≈2.236.
        /// </summary>
        private static double DistancePointToSegment(XYZ point, XYZ segmentStart, XYZ segmentEnd)
        {
            XYZ segment = segmentEnd - segmentStart;
            double segmentLengthSquared = segment.DotProduct(segment);
            // A segment of near-zero length degenerates to a point, which also avoids dividing by
            // zero.
            if (segmentLengthSquared <= 1e-12)
            {
                return point.DistanceTo(segmentStart);
            }

            double t = (point - segmentStart).DotProduct(segment) / segmentLengthSquared;
            t = Math.Max(0, Math.Min(1, t));
            XYZ closestPoint = segmentStart + segment.Multiply(t);
            return point.DistanceTo(closestPoint);
        }

        /// <summary>
        /// Matches any category whose name contains "Truss", ignoring case.
        /// </summary>
        private static bool IsTruss(Element element)
        {
            string categoryName = element?.Category?.Name;
            return !string.IsNullOrWhiteSpace(categoryName) &&
                   categoryName.IndexOf("Truss", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Requires the category name to equal "Structural Framing" exactly, ignoring case.
        /// </summary>
        private static bool IsStructuralFraming(Element element)
        {
            return string.Equals(element?.Category?.Name, "Structural Framing", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Walks one geometry level. Solids yield hole loops and, optionally, edge lines; curves
        /// are tested as closed circles and optionally added as lines; nested instances recurse
        /// with their own transform. Other geometry object types are ignored.
        /// </summary>
        private static void CollectVoidGeometry(
            GeometryElement geometryElement,
            Transform transform,
            StructuralFramingDto dto,
            bool collectTrussLines,
            bool collectSolidMemberEdges)
        {
            if (geometryElement == null)
            {
                return;
            }

            foreach (GeometryObject geometryObject in geometryElement)
            {
                if (geometryObject is Solid solid)
                {
                    CollectVoidLoopsFromSolid(solid, transform, dto);
                    if (collectSolidMemberEdges)
                    {
                        CollectSolidMemberEdges(solid, transform, dto);
                    }
                    continue;
                }

                if (geometryObject is Curve circularCurve)
                {
                    TryAddCircularCurveVoid(circularCurve, transform, dto);
                    if (collectTrussLines)
                    {
                        AddCurveLine(circularCurve, transform, dto);
                    }
                    continue;
                }

                if (geometryObject is GeometryInstance geometryInstance)
                {
                    CollectGeometryInstance(
                        geometryInstance,
                        transform,
                        dto,
                        collectTrussLines,
                        collectSolidMemberEdges);
                }
            }
        }

        /// <summary>
        /// Symbol geometry is in the family's own coordinates and needs the instance transform
        /// composed on. Instance geometry is used only when symbol geometry is null or throws, and
        /// it is already placed, so only the outer transform applies.
        /// </summary>
        private static void CollectGeometryInstance(
            GeometryInstance instance,
            Transform transform,
            StructuralFramingDto dto,
            bool collectTrussLines,
            bool collectSolidMemberEdges)
        {
            if (instance == null)
            {
                return;
            }

            // The outer transform is applied after the instance transform, mapping symbol
            // coordinates first into the host and then into the caller's frame.
            Transform combinedTransform = transform.Multiply(instance.Transform);
            try
            {
                GeometryElement symbolGeometry = instance.GetSymbolGeometry();
                if (symbolGeometry != null)
                {
                    CollectVoidGeometry(symbolGeometry, combinedTransform, dto, collectTrussLines, collectSolidMemberEdges);
                    return;
                }
            }
            catch (Exception ex)
            {
                InputOutput.Log($"[{nameof(StructuralFramingGeometryUtility)}] Symbol geometry skipped: {ex.Message}");
            }

            try
            {
                GeometryElement instanceGeometry = instance.GetInstanceGeometry();
                if (instanceGeometry != null)
                {
                    CollectVoidGeometry(instanceGeometry, transform, dto, collectTrussLines, collectSolidMemberEdges);
                }
            }
            catch (Exception ex)
            {
                InputOutput.Log($"[{nameof(StructuralFramingGeometryUtility)}] Instance geometry skipped: {ex.Message}");
            }
        }

        /// <summary>
        /// Only straight edges longer than 250 mm qualify. An edge whose conversion or addition
        /// throws is skipped without stopping the rest.
        /// </summary>
        private static void CollectSolidMemberEdges(Solid solid, Transform transform, StructuralFramingDto dto)
        {
            if (solid == null || solid.Edges == null)
            {
                return;
            }

            int startingLineCount = dto?.Lines?.Count ?? 0;
            foreach (Edge edge in solid.Edges)
            {
                try
                {
                    Curve edgeCurve = edge.AsCurve();
                    if (!(edgeCurve is Line) || edgeCurve.Length <= MinSolidMemberEdgeLength)
                    {
                        continue;
                    }

                    AddCurveLine(edgeCurve, transform, dto);
                }
                catch
                {
                }
            }

            int addedLineCount = (dto?.Lines?.Count ?? 0) - startingLineCount;
            if (addedLineCount > 0)
            {
                InputOutput.Log($"[{nameof(StructuralFramingGeometryUtility)}] Solid member edges added: {addedLineCount}");
            }
        }

        /// <summary>
        /// A face with more than one edge loop has an outer boundary plus inner loops, which are
        /// read as holes. Whole-face readings are tried first, then each inner loop is classified
        /// alone.
        /// </summary>
        private static void CollectVoidLoopsFromSolid(Solid solid, Transform transform, StructuralFramingDto dto)
        {
            if (solid == null || solid.Faces == null)
            {
                return;
            }

            foreach (Face face in solid.Faces)
            {
                if (face == null || face.EdgeLoops == null || face.EdgeLoops.Size <= 1)
                {
                    continue;
                }

                List<EdgeLoopData> loops = new List<EdgeLoopData>();
                foreach (EdgeArray edgeLoop in face.EdgeLoops)
                {
                    EdgeLoopData loop = CreateEdgeLoopData(edgeLoop, transform);
                    if (loop.Points.Count > 0)
                    {
                        loops.Add(loop);
                    }
                }

                // Loops that produced no points are dropped, so a face can fall below two usable
                // loops here.
                if (loops.Count <= 1)
                {
                    continue;
                }

                // A face bounded by exactly two equal circles with distinct centers, such as the
                // wall of a drilled hole, becomes one void running between the two centers.
                if (TryAddCircularVoidFromClosedSurface(loops, transform, dto))
                {
                    continue;
                }

                // Two four-line loops are merged into one box spanning both, for example the side
                // face of a rectangular opening.
                if (TryAddRectangularVoidFromClosedSurface(loops, dto))
                {
                    continue;
                }

                // The loop with the longest perimeter is taken as the outer boundary. Any loop
                // within 1 mm of that length is skipped too.
                double outerPerimeter = loops.Max(loop => loop.Perimeter);
                foreach (EdgeLoopData loop in loops)
                {
                    if (Math.Abs(loop.Perimeter - outerPerimeter) <= PointTolerance)
                    {
                        continue;
                    }

                    if (!TryAddCircularVoid(loop, transform, dto))
                    {
                        TryAddRectangularVoid(loop, dto);
                    }
                }
            }
        }

        /// <summary>
        /// Collects a loop's curves in order, its transformed tessellation points with duplicates
        /// within 1 mm removed, and its perimeter in feet. The perimeter sums point-to-point
        /// distances within each edge, because previousPoint restarts at every edge.
        /// </summary>
        private static EdgeLoopData CreateEdgeLoopData(EdgeArray edgeLoop, Transform transform)
        {
            EdgeLoopData data = new EdgeLoopData();
            if (edgeLoop == null)
            {
                return data;
            }

            foreach (Edge edge in edgeLoop)
            {
                Curve curve = edge.AsCurve();
                if (curve == null)
                {
                    continue;
                }

                data.Curves.Add(curve);
                // Tessellation happens in local coordinates, and each point is transformed
                // afterward.
                IList<XYZ> tessellatedPoints = curve.Tessellate();
                if (tessellatedPoints == null)
                {
                    continue;
                }

                XYZ? previousPoint = null;
                foreach (XYZ point in tessellatedPoints)
                {
                    XYZ transformedPoint = transform.OfPoint(point);
                    if (previousPoint != null)
                    {
                        data.Perimeter += previousPoint.DistanceTo(transformedPoint);
                    }

                    if (!ContainsPoint(data.Points, transformedPoint))
                    {
                        data.Points.Add(transformedPoint);
                    }

                    previousPoint = transformedPoint;
                }
            }

            return data;
        }

        /// <summary>
        /// A single inner circular loop is stored as a pair with identical centers, meaning a void
        /// with no axis length.
        /// </summary>
        private static bool TryAddCircularVoid(EdgeLoopData loop, Transform transform, StructuralFramingDto dto)
        {
            if (!TryGetCircularLoop(loop, transform, out XYZ center, out double radius))
            {
                return false;
            }

            AddCircularVoidCenters(dto, center, center, radius);
            return true;
        }

        /// <summary>
        /// Treats a free curve as a circular void only if its tessellation has at least 8 points,
        /// starts and ends within 2 mm, and its distinct points fit a circle.
        /// </summary>
        private static bool TryAddCircularCurveVoid(Curve curve, Transform transform, StructuralFramingDto dto)
        {
            if (curve == null)
            {
                return false;
            }

            try
            {
                IList<XYZ> tessellatedPoints = curve.Tessellate();
                if (tessellatedPoints == null || tessellatedPoints.Count < 8)
                {
                    return false;
                }

                XYZ firstPoint = transform.OfPoint(tessellatedPoints[0]);
                XYZ lastPoint = transform.OfPoint(tessellatedPoints[tessellatedPoints.Count - 1]);
                // Open arcs fail here, so only closed curves such as full circles pass.
                if (firstPoint.DistanceTo(lastPoint) > PointTolerance * 2.0)
                {
                    return false;
                }

                List<XYZ> points = new List<XYZ>();
                foreach (XYZ point in tessellatedPoints)
                {
                    XYZ transformedPoint = transform.OfPoint(point);
                    if (!ContainsPoint(points, transformedPoint))
                    {
                        points.Add(transformedPoint);
                    }
                }

                if (!TryGetCircularLoopFromPoints(points, out XYZ center, out double radius))
                {
                    return false;
                }

                AddCircularVoidCenters(dto, center, center, radius);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Needs exactly two circular loops whose radii agree within 1 mm and whose centers lie
        /// more than 1 mm apart. The stored radius is their mean.
        /// </summary>
        private static bool TryAddCircularVoidFromClosedSurface(
            List<EdgeLoopData> loops,
            Transform transform,
            StructuralFramingDto dto)
        {
            if (loops == null || loops.Count != 2)
            {
                return false;
            }

            if (!TryGetCircularLoop(loops[0], transform, out XYZ firstCenter, out double firstRadius) ||
                !TryGetCircularLoop(loops[1], transform, out XYZ secondCenter, out double secondRadius))
            {
                return false;
            }

            if (Math.Abs(firstRadius - secondRadius) > PointTolerance ||
                firstCenter.DistanceTo(secondCenter) <= PointTolerance)
            {
                return false;
            }

            AddCircularVoidCenters(dto, firstCenter, secondCenter, (firstRadius + secondRadius) * 0.5);
            return true;
        }

        /// <summary>
        /// If every curve in the loop is an arc, all arcs must share the first arc's transformed
        /// center and radius within 1 mm. A loop of arcs that disagree fails here and is not
        /// retried from its points. Loops with other curve types are fitted from their points.
        /// </summary>
        private static bool TryGetCircularLoop(EdgeLoopData loop, Transform transform, out XYZ center, out double radius)
        {
            center = null;
            radius = 0;

            List<Arc> arcs = loop.Curves.OfType<Arc>().ToList();
            if (arcs.Count > 0 && arcs.Count == loop.Curves.Count)
            {
                center = transform.OfPoint(arcs[0].Center);
                radius = GetTransformedRadius(arcs[0], transform);
                XYZ arcCenter = center;
                double arcRadius = radius;
                return arcs.All(arc =>
                    arcCenter.DistanceTo(transform.OfPoint(arc.Center)) <= PointTolerance &&
                    Math.Abs(GetTransformedRadius(arc, transform) - arcRadius) <= PointTolerance);
            }

            return TryGetCircularLoopFromPoints(loop.Points, out center, out radius);
        }

        /// <summary>
        /// Fits a circle by using the centroid as center and the mean distance as radius. It
        /// accepts when no point strays by more than the larger of 2 mm and 5% of the radius; for
        /// example, a 1 ft radius allows 0.05 ft, or 15.24 mm.
        /// </summary>
        private static bool TryGetCircularLoopFromPoints(List<XYZ> points, out XYZ center, out double radius)
        {
            center = null;
            radius = 0;
            if (points == null || points.Count < 8)
            {
                return false;
            }

            center = new XYZ(points.Average(point => point.X), points.Average(point => point.Y), points.Average(point => point.Z));
            XYZ pointCenter = center;
            List<double> distances = points.Select(point => point.DistanceTo(pointCenter)).ToList();
            radius = distances.Average();
            // A radius of 1 mm or less means the points are collapsed, not circular.
            if (radius <= PointTolerance)
            {
                return false;
            }

            double pointRadius = radius;
            double maxRadialError = distances.Max(distance => Math.Abs(distance - pointRadius));
            double radialTolerance = Math.Max(PointTolerance * 2.0, pointRadius * 0.05);
            return maxRadialError <= radialTolerance;
        }

        /// <summary>
        /// Stores both centers in millimeters and skips a pair already present in either order
        /// within 1 mm.
        /// </summary>
        private static void AddCircularVoidCenters(StructuralFramingDto dto, XYZ firstCenter, XYZ secondCenter, double radius)
        {
            XYZ firstCenterMm = ToMillimeters(firstCenter);
            XYZ secondCenterMm = ToMillimeters(secondCenter);
            double radiusMm = radius * FeetToMillimeters;

            if (ContainsPointPair(dto.CirculerCenterPoints, firstCenterMm, secondCenterMm, DtoPointTolerance))
            {
                return;
            }

            dto.CirculerCenterPoints.Add(new PointPairDto(firstCenterMm, secondCenterMm));
            // dto.Radius is written only while it is at most 1 mm, so the first accepted circle's
            // radius is kept and later circles do not change it.
            if (dto.Radius <= DtoPointTolerance)
            {
                dto.Radius = radiusMm;
            }
        }

        private static bool TryAddRectangularVoid(EdgeLoopData loop, StructuralFramingDto dto)
        {
            if (!IsRectangularLoop(loop))
            {
                return false;
            }

            AddRectangularVoidAabb(dto, loop.Points);
            return true;
        }

        private static bool TryAddRectangularVoidFromClosedSurface(
            List<EdgeLoopData> loops,
            StructuralFramingDto dto)
        {
            if (loops == null || loops.Count != 2 || !IsRectangularLoop(loops[0]) || !IsRectangularLoop(loops[1]))
            {
                return false;
            }

            AddRectangularVoidAabb(dto, loops.SelectMany(loop => loop.Points));
            return true;
        }

        /// <summary>
        /// Any loop of exactly four straight edges with at least four distinct points counts; its
        /// angles are not checked.
        /// </summary>
        private static bool IsRectangularLoop(EdgeLoopData loop)
        {
            return loop != null &&
                   loop.Curves.Count == 4 &&
                   loop.Points.Count >= 4 &&
                   loop.Curves.All(curve => curve is Line);
        }

        /// <summary>
        /// Stores the axis-aligned min and max corners of the points in millimeters, skipping a box
        /// already present within 1 mm. For a rotated rectangle this box encloses it rather than
        /// matching it.
        /// </summary>
        private static void AddRectangularVoidAabb(StructuralFramingDto dto, IEnumerable<XYZ> points)
        {
            List<XYZ> pointList = points == null ? null : points.ToList();
            if (pointList == null || pointList.Count == 0)
            {
                return;
            }

            double minX = pointList.Min(point => point.X);
            double minY = pointList.Min(point => point.Y);
            double minZ = pointList.Min(point => point.Z);
            double maxX = pointList.Max(point => point.X);
            double maxY = pointList.Max(point => point.Y);
            double maxZ = pointList.Max(point => point.Z);
            XYZ first = ToMillimeters(new XYZ(minX, minY, minZ));
            XYZ second = ToMillimeters(new XYZ(maxX, maxY, maxZ));

            if (ContainsPointPair(dto.RectangularPoints, first, second, DtoPointTolerance))
            {
                return;
            }

            dto.RectangularPoints.Add(new PointPairDto(first, second));
        }

        /// <summary>
        /// Transforming a radius-length vector rather than reading arc.Radius directly lets a
        /// scaling transform change the radius too.
        /// </summary>
        private static double GetTransformedRadius(Arc arc, Transform transform)
        {
            XYZ radiusVector = arc.XDirection.Multiply(arc.Radius);
            return transform.OfVector(radiusVector).GetLength();
        }

        /// <summary>
        /// Per-loop working data; points and perimeter are already in the transformed frame, in
        /// feet.
        /// </summary>
        private class EdgeLoopData
        {
            public List<Curve> Curves { get; } = new List<Curve>();

            public List<XYZ> Points { get; } = new List<XYZ>();

            public double Perimeter { get; set; }
        }

        private static void AddLocationCurveLine(Element element, Transform transform, StructuralFramingDto dto)
        {
            LocationCurve location = element?.Location as LocationCurve;
            if (location != null)
            {
                AddCurveLine(location.Curve, transform, dto);
            }
        }

        /// <summary>
        /// Each distinct member's location curve is added with the truss's transform. Members that
        /// cannot be resolved or that lack a curve location add nothing.
        /// </summary>
        private static void AddTrussMemberLocationLines(Element element, Transform transform, StructuralFramingDto dto)
        {
            List<ElementId> memberIds = GetTrussMemberIds(element).Distinct().ToList();
            int startingLineCount = dto?.Lines?.Count ?? 0;
            InputOutput.Log($"[{nameof(StructuralFramingGeometryUtility)}] Truss {element?.UniqueId} member ids found: {memberIds.Count}");
            foreach (ElementId memberId in memberIds)
            {
                AddLocationCurveLine(element.Document?.GetElement(memberId), transform, dto);
            }

            int addedLineCount = (dto?.Lines?.Count ?? 0) - startingLineCount;
            InputOutput.Log($"[{nameof(StructuralFramingGeometryUtility)}] Truss {element?.UniqueId} member lines added: {addedLineCount}, total lines: {dto?.Lines?.Count ?? 0}");
        }

        /// <summary>
        /// Uses reflection to find members: a parameterless GetMemberIds method first, then a
        /// Members property. The collection is fetched before iterating because C# forbids yield
        /// return inside a try block that has a catch clause. Items that are not ElementId are
        /// skipped.
        /// </summary>
        private static IEnumerable<ElementId> GetTrussMemberIds(Element element)
        {
            if (element == null)
            {
                yield break;
            }

            object memberCollection = null;
            try
            {
                System.Reflection.MethodInfo getMemberIdsMethod = element.GetType().GetMethod("GetMemberIds", Type.EmptyTypes);
                if (getMemberIdsMethod != null)
                {
                    memberCollection = getMemberIdsMethod.Invoke(element, null);
                }
                else
                {
                    System.Reflection.PropertyInfo memberProperty = element.GetType().GetProperty("Members");
                    if (memberProperty != null)
                    {
                        memberCollection = memberProperty.GetValue(element);
                    }
                }
            }
            catch (Exception ex)
            {
                InputOutput.Log($"[{nameof(StructuralFramingGeometryUtility)}] Truss member lookup skipped for {element.UniqueId}: {ex.Message}");
                yield break;
            }

            if (memberCollection is System.Collections.IEnumerable enumerable)
            {
                foreach (object value in enumerable)
                {
                    if (value is ElementId elementId)
                    {
                        yield return elementId;
                    }
                }
            }
        }

        /// <summary>
        /// Keeps only the curve's two endpoints as a straight segment in millimeters. Segments of 1
        /// mm or shorter are dropped, as are duplicates matched in either direction within 1 mm.
        /// Exceptions are swallowed.
        /// </summary>
        private static void AddCurveLine(Curve curve, Transform transform, StructuralFramingDto dto)
        {
            if (curve == null)
            {
                return;
            }

            try
            {
                XYZ start = transform.OfPoint(curve.GetEndPoint(0));
                XYZ end = transform.OfPoint(curve.GetEndPoint(1));

                XYZ startMm = ToMillimeters(start);
                XYZ endMm = ToMillimeters(end);
                if (start.DistanceTo(end) <= PointTolerance || ContainsPointPair(dto.Lines, startMm, endMm, DtoPointTolerance))
                {
                    return;
                }

                dto.Lines.Add(new PointPairDto(startMm, endMm));
            }
            catch
            {
            }
        }

        private static XYZ ToMillimeters(XYZ point)
        {
            return new XYZ(point.X * FeetToMillimeters, point.Y * FeetToMillimeters, point.Z * FeetToMillimeters);
        }

        /// <summary>
        /// A linear scan, so deduplicating n points costs on the order of n² distance checks.
        /// </summary>
        private static bool ContainsPoint(List<XYZ> points, XYZ candidate, double tolerance = PointTolerance)
        {
            return points.Any(point => point.DistanceTo(candidate) <= tolerance);
        }

        /// <summary>
        /// Pairs match regardless of direction, so (A,B) and (B,A) count as the same. Callers
        /// comparing DTO values pass the millimeter tolerance explicitly.
        /// </summary>
        private static bool ContainsPointPair(
            List<PointPairDto> pointPairs,
            XYZ first,
            XYZ second,
            double tolerance = PointTolerance)
        {
            return pointPairs.Any(pair =>
                (DistanceTo(pair.First, first) <= tolerance && DistanceTo(pair.Second, second) <= tolerance) ||
                (DistanceTo(pair.First, second) <= tolerance && DistanceTo(pair.Second, first) <= tolerance));
        }

        /// <summary>
        /// A null side returns double.MaxValue, so it never falls within any tolerance.
        /// </summary>
        private static double DistanceTo(Point3DDto point, XYZ candidate)
        {
            if (point == null || candidate == null)
            {
                return double.MaxValue;
            }

            double dx = point.X - candidate.X;
            double dy = point.Y - candidate.Y;
            double dz = point.Z - candidate.Z;
            return Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
        }
    }
}
