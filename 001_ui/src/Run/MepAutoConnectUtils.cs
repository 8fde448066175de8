/*
 * Merges two MEP curve segments separated by a gap into one new segment that runs between the
 * elements attached to their far ends. TryResolveGapMergeContext runs first. For each selected
 * curve it picks the connector facing the gap and follows the opposite connector to a neighbouring
 * "anchor" element. It then checks that the gap and anchor connectors share a domain, face each
 * other and lie on one axis. TryMergeGapThroughAnchors takes that context and, in one transaction,
 * deletes both gap segments and creates a pipe, duct, conduit or cable tray between the two anchor
 * connectors. After commit it hands the new element to MepInsulationUtils.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.Linq;
using System;

namespace Run
{
    public static class MepAutoConnectUtils
    {
        /// <summary>
        /// Minimum dot product of one connector direction with the negated other for the pair to
        /// count as facing each other; 0.996 allows roughly 5.1 degrees of deviation.
        /// </summary>
        private const double FacingTolerance = 0.996;
        /// <summary>
        /// Minimum absolute dot product between a direction and the shared axis; 0.999 allows
        /// roughly 2.6 degrees, in either sense along the axis.
        /// </summary>
        private const double DirectionParallelTolerance = 0.999;
        /// <summary>
        /// Perpendicular tolerance in Revit internal feet: 0.01 ft is 3.048 mm, and messages
        /// convert with 304.8 mm per foot.
        /// </summary>
        private const double MaxPerpendicularOffsetFeet = 0.01;

        /// <summary>
        /// One side of the gap: the curve to be removed, its connector facing the gap, and the
        /// neighbour across its other end with the neighbour's connector, which becomes one end of
        /// the new segment.
        /// </summary>
        public sealed class GapMergeEndpoint
        {
            public Element GapElement { get; set; }
            public Connector GapConnector { get; set; }
            public Element AnchorElement { get; set; }
            public Connector AnchorConnector { get; set; }
        }

        /// <summary>
        /// On success AlignmentMessage reports the largest axis offset; on failure it gives the
        /// first check that failed.
        /// </summary>
        public sealed class GapMergeContext
        {
            public GapMergeEndpoint Endpoint1 { get; set; }
            public GapMergeEndpoint Endpoint2 { get; set; }
            public bool AreAligned { get; set; }
            public string AlignmentMessage { get; set; }
        }

        /// <summary>
        /// Returns true whenever both endpoints resolve, even if the alignment check fails, so
        /// callers must read AreAligned; TryMergeGapThroughAnchors refuses unaligned contexts. Any
        /// exception is logged and yields false with context left null.
        /// </summary>
        public static bool TryResolveGapMergeContext(
            Document doc,
            Element element1,
            Element element2,
            out GapMergeContext context)
        {
            context = null;

            try
            {
                if (doc == null || element1 == null || element2 == null)
                    return false;
                if (!(element1 is MEPCurve) || !(element2 is MEPCurve))
                    return false;

                // Each element is resolved with the other passed in, because the other element
                // decides which end counts as facing the gap.
                if (!TryResolveEndpoint(element1, element2, out GapMergeEndpoint endpoint1))
                    return false;
                if (!TryResolveEndpoint(element2, element1, out GapMergeEndpoint endpoint2))
                    return false;
                if (endpoint1.AnchorElement == null ||
                    endpoint2.AnchorElement == null ||
                    endpoint1.AnchorConnector == null ||
                    endpoint2.AnchorConnector == null)
                {
                    return false;
                }

                // The alignment result is only recorded, not enforced here, so the message can
                // still be shown for a misaligned pair.
                bool isAligned = IsFullyAlignedForGapMerge(endpoint1, endpoint2, out string alignmentMessage);

                context = new GapMergeContext
                {
                    Endpoint1 = endpoint1,
                    Endpoint2 = endpoint2,
                    AreAligned = isAligned,
                    AlignmentMessage = alignmentMessage
                };
                return true;
            }
            catch (Exception ex)
            {
                InputOutput.Log($"TryResolveGapMergeContext failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Needs a context from TryResolveGapMergeContext with AreAligned set. The new segment
        /// reuses the type of the first gap element and the level of whichever gap element has a
        /// valid one.
        /// </summary>
        public static bool TryMergeGapThroughAnchors(
            Document doc,
            GapMergeContext context,
            out Element mergedElement)
        {
            mergedElement = null;

            if (doc == null || context == null || !context.AreAligned)
                return false;

            GapMergeEndpoint endpoint1 = context.Endpoint1;
            GapMergeEndpoint endpoint2 = context.Endpoint2;

            Connector newConnector1 = endpoint1.AnchorConnector;
            Connector newConnector2 = endpoint2.AnchorConnector;
            if (newConnector1 == null || newConnector2 == null)
                return false;

            ElementId typeId = endpoint1.GapElement.GetTypeId();
            ElementId levelId = GetAnyValidLevelId(endpoint1.GapElement, endpoint2.GapElement);
            // The sources are gathered before the transaction because the gap elements are deleted
            // inside it and can no longer be read afterwards.
            IEnumerable<Element> autoConnectInsulationSources = MepInsulationUtils.BuildConnectedNetworkSources(
                new[]
                {
                    endpoint1.GapElement,
                    endpoint2.GapElement,
                    endpoint1.AnchorElement,
                    endpoint2.AnchorElement
                });

            using (Transaction tx = new Transaction(doc, "Merge Gap Segments"))
            {
                // Failure handling is attached before Start so that it applies to everything done
                // in this transaction.
                ConnectElementsHandler.SetupFailureHandling(tx, doc);
                tx.Start();
                try
                {
                    // The gap segments are deleted before creation so the anchor connectors they
                    // were attached to are no longer occupied when the new segment connects to
                    // them.
                    doc.Delete(endpoint1.GapElement.Id);
                    doc.Delete(endpoint2.GapElement.Id);

                    // The anchor connectors were captured before the deletion and belong to the
                    // anchors, which are not deleted.
                    mergedElement = CreateSegmentBetweenConnectors(doc, newConnector1, newConnector2, typeId, levelId);
                    // Null comes back for domains other than piping, HVAC and cable tray/conduit;
                    // rolling back restores both deleted gap segments.
                    if (mergedElement == null || !mergedElement.IsValidObject)
                    {
                        ConnectElementsHandler.SafeRollBack(tx);
                        return false;
                    }

                    tx.Commit();
                }
                catch (Exception ex)
                {
                    InputOutput.Log($"TryMergeGapThroughAnchors failed: {ex.Message}");
                    ConnectElementsHandler.SafeRollBack(tx);
                    return false;
                }
            }

            // Insulation is applied after the commit, outside the merge transaction.
            if (mergedElement != null && mergedElement.IsValidObject)
            {
                MepInsulationUtils.TryApplyAutoConnectInsulationToCreatedElements(
                    doc,
                    autoConnectInsulationSources,
                    new[] { mergedElement });
                return true;
            }

            return false;
        }

        /// <summary>
        /// Requires at least two physical connectors. The connector not chosen as the gap end is
        /// taken as the opposite end; it must be connected, and the first element across it other
        /// than the gap element becomes the anchor. With more than two connectors, the first
        /// non-gap connector in list order is used.
        /// </summary>
        private static bool TryResolveEndpoint(
            Element gapElement,
            Element otherGapElement,
            out GapMergeEndpoint endpoint)
        {
            endpoint = new GapMergeEndpoint
            {
                GapElement = gapElement
            };

            IList<Connector> physicalConnectors = MepConnectorUtils.GetPhysicalConnectors(gapElement);
            if (physicalConnectors.Count < 2)
                return false;

            Connector gapConnector = SelectGapConnector(physicalConnectors, otherGapElement);
            if (gapConnector == null)
                return false;

            endpoint.GapConnector = gapConnector;
            // Compared by reference identity, so only the exact gap connector object is excluded.
            Connector oppositeConnector = physicalConnectors.FirstOrDefault(c => c != null && !ReferenceEquals(c, gapConnector));
            if (oppositeConnector == null ||
                !MepConnectorUtils.TryIsConnected(oppositeConnector, out bool isOppositeConnected) ||
                !isOppositeConnected)
            {
                return false;
            }

            if (!TryGetConnectedOwner(oppositeConnector, gapElement.Id, out Element anchorElement, out Connector anchorConnector))
                return false;

            endpoint.AnchorElement = anchorElement;
            endpoint.AnchorConnector = anchorConnector;
            return true;
        }

        /// <summary>
        /// Picks the end facing the gap. If exactly one connector is open, that one is used. If
        /// several are open, the one nearest any connector of the other curve wins. If none is
        /// open, all connectors are compared the same way. Example: A is open and B is connected,
        /// so A is chosen.
        /// </summary>
        private static Connector SelectGapConnector(IList<Connector> connectors, Element otherGapElement)
        {
            List<Connector> disconnected = connectors
                .Where(c => c != null && MepConnectorUtils.TryIsConnected(c, out bool connected) && !connected)
                .ToList();
            if (disconnected.Count == 1)
                return disconnected[0];

            if (disconnected.Count > 1)
            {
                IList<Connector> otherConnectors = MepConnectorUtils.GetPhysicalConnectors(otherGapElement);
                return FindClosestConnector(disconnected, otherConnectors);
            }

            IList<Connector> fallbackOtherConnectors = MepConnectorUtils.GetPhysicalConnectors(otherGapElement);
            return FindClosestConnector(connectors, fallbackOtherConnectors);
        }

        /// <summary>
        /// Compares every source-target pair and returns the source connector of the closest pair.
        /// Ties keep the first pair found. Unreadable origins give double.MaxValue, which never
        /// beats the initial minimum, so if no pair is measurable the result is null.
        /// </summary>
        private static Connector FindClosestConnector(IList<Connector> source, IList<Connector> targets)
        {
            if (source == null || targets == null || source.Count == 0 || targets.Count == 0)
                return null;

            Connector closest = null;
            double minDistance = double.MaxValue;

            foreach (Connector s in source)
            {
                foreach (Connector t in targets)
                {
                    double distance = MepConnectorUtils.GetDistance(s, t);
                    if (distance < minDistance)
                    {
                        minDistance = distance;
                        closest = s;
                    }
                }
            }

            return closest;
        }

        /// <summary>
        /// Returns the first connected connector, in AllRefs order, whose owner is a different
        /// element from selfId, together with that owner.
        /// </summary>
        private static bool TryGetConnectedOwner(
            Connector connector,
            ElementId selfId,
            out Element ownerElement,
            out Connector ownerConnector)
        {
            ownerElement = null;
            ownerConnector = null;

            if (connector == null || !MepConnectorUtils.TryIsConnected(connector, out bool isConnected) || !isConnected)
                return false;

            foreach (Connector referenced in MepConnectorUtils.GetConnectedConnectors(connector))
            {
                Element owner = referenced?.Owner;
                if (owner == null || owner.Id == selfId)
                    continue;

                ownerElement = owner;
                ownerConnector = referenced;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Runs the checks in a fixed order and stops at the first failure with a matching message.
        /// The shared axis is the line through gap connector 1's origin along its direction.
        /// </summary>
        private static bool IsFullyAlignedForGapMerge(
            GapMergeEndpoint endpoint1,
            GapMergeEndpoint endpoint2,
            out string message)
        {
            message = string.Empty;

            Connector gap1 = endpoint1?.GapConnector;
            Connector gap2 = endpoint2?.GapConnector;
            Connector anchor1 = endpoint1?.AnchorConnector;
            Connector anchor2 = endpoint2?.AnchorConnector;
            if (gap1 == null || gap2 == null || anchor1 == null || anchor2 == null)
            {
                message = "One or more gap/anchor connectors are missing.";
                return false;
            }

            // These three comparisons together force all four connectors into the same domain.
            if (gap1.Domain != gap2.Domain ||
                gap1.Domain != anchor1.Domain ||
                anchor1.Domain != anchor2.Domain)
            {
                message = "Gap and anchor connectors belong to different MEP domains.";
                return false;
            }

            // The axis direction is read from gap connector 1, so every later parallel and offset
            // test is measured against that connector.
            if (!MepConnectorUtils.TryGetOrigin(gap1, out XYZ gapOrigin1) ||
                !MepConnectorUtils.TryGetDirection(gap1, out XYZ axisDirection))
            {
                message = "Could not determine the gap axis from physical connectors.";
                return false;
            }

            if (!MepConnectorUtils.TryGetDirection(gap1, out XYZ gapDirection1) ||
                !MepConnectorUtils.TryGetDirection(gap2, out XYZ gapDirection2) ||
                !MepConnectorUtils.TryGetDirection(anchor1, out XYZ anchorDirection1) ||
                !MepConnectorUtils.TryGetDirection(anchor2, out XYZ anchorDirection2))
            {
                message = "Could not determine one or more physical connector directions.";
                return false;
            }

            if (!MepConnectorUtils.TryGetOrigin(gap2, out XYZ gapOrigin2) ||
                !MepConnectorUtils.TryGetOrigin(anchor1, out XYZ anchorOrigin1) ||
                !MepConnectorUtils.TryGetOrigin(anchor2, out XYZ anchorOrigin2))
            {
                message = "Could not determine one or more physical connector origins.";
                return false;
            }

            // Facing means nearly opposite directions. Example: (1,0,0) and (-1,0,0) give 1.0 and
            // pass; a 10 degree deviation gives about 0.985, which is below 0.996 and fails.
            double gapDotProduct = gapDirection1.DotProduct(gapDirection2.Negate());
            if (gapDotProduct < FacingTolerance)
            {
                message = $"Gap connectors are not facing each other (dot={gapDotProduct:F4}).";
                return false;
            }

            double anchorDotProduct = anchorDirection1.DotProduct(anchorDirection2.Negate());
            if (anchorDotProduct < FacingTolerance)
            {
                message = $"Anchor connectors are not facing each other (dot={anchorDotProduct:F4}).";
                return false;
            }

            // Gap connector 1 defines the axis, so only gap connector 2 needs this test.
            if (!IsDirectionParallelToAxis(gapDirection2, axisDirection))
            {
                message = "The two gap segments are not on the same axis.";
                return false;
            }

            if (!IsDirectionParallelToAxis(anchorDirection1, axisDirection) ||
                !IsDirectionParallelToAxis(anchorDirection2, axisDirection))
            {
                message = "Anchor connectors are not parallel to the gap axis.";
                return false;
            }

            // Every origin is measured from the same line through gap connector 1, so that point's
            // own offset is always zero.
            var checkedPoints = new[]
            {
                ("Gap connector 1", gapOrigin1),
                ("Gap connector 2", gapOrigin2),
                ("Anchor connector 1", anchorOrigin1),
                ("Anchor connector 2", anchorOrigin2)
            };

            double maxOffset = 0.0;
            string maxOffsetPoint = string.Empty;
            foreach (var checkedPoint in checkedPoints)
            {
                string pointName = checkedPoint.Item1;
                double offset = GetPerpendicularDistance(checkedPoint.Item2, gapOrigin1, axisDirection);
                if (offset > maxOffset)
                {
                    maxOffset = offset;
                    maxOffsetPoint = pointName;
                }

                // The first point beyond the tolerance stops the check. For example, an offset of
                // 0.02 ft is reported as 6.10 mm.
                if (offset > MaxPerpendicularOffsetFeet)
                {
                    message = $"{pointName} is offset from the shared axis by {(offset * 304.8):F2} mm. " +
                              "Gap merge requires fully collinear gap and anchor connectors.";
                    return false;
                }
            }

            // Every connector of both gap elements is tested against the axis through gap
            // connector 1, not just the connectors facing the gap.
            bool axisAligned1 = AreCurveConnectorsOnAxis(endpoint1.GapElement, gapOrigin1, axisDirection, out string axisMessage1);
            bool axisAligned2 = AreCurveConnectorsOnAxis(endpoint2.GapElement, gapOrigin1, axisDirection, out string axisMessage2);
            if (!axisAligned1 || !axisAligned2)
            {
                // When both checks fail, the first element's message is reported.
                message = !string.IsNullOrEmpty(axisMessage1) ? axisMessage1 : axisMessage2;
                return false;
            }

            message = "Gap and anchor connectors are fully aligned. Ready for single-segment merge. " +
                      $"Max axis offset={(maxOffset * 304.8):F2} mm ({maxOffsetPoint}).";
            return true;
        }

        /// <summary>
        /// Connectors whose origin cannot be read are skipped entirely; connectors whose direction
        /// cannot be read still get the offset test but skip the parallel test.
        /// </summary>
        private static bool AreCurveConnectorsOnAxis(
            Element gapElement,
            XYZ axisOrigin,
            XYZ axisDirection,
            out string message)
        {
            message = string.Empty;
            IList<Connector> connectors = MepConnectorUtils.GetPhysicalConnectors(gapElement);
            foreach (Connector c in connectors)
            {
                if (!MepConnectorUtils.TryGetOrigin(c, out XYZ origin))
                    continue;

                double offset = GetPerpendicularDistance(origin, axisOrigin, axisDirection);
                if (offset > MaxPerpendicularOffsetFeet)
                {
                    message = $"Gap element (Id {ElementIdHelper.GetIdValue(gapElement.Id)}) has a connector offset by {(offset * 304.8):F2} mm from the shared axis.";
                    return false;
                }

                if (MepConnectorUtils.TryGetDirection(c, out XYZ direction))
                {
                    if (!IsDirectionParallelToAxis(direction, axisDirection))
                    {
                        message = $"Gap element (Id {ElementIdHelper.GetIdValue(gapElement.Id)}) is not parallel to the shared axis.";
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// The absolute value accepts anti-parallel directions. A null direction or axis returns
        /// false.
        /// </summary>
        private static bool IsDirectionParallelToAxis(XYZ direction, XYZ axisDirection)
        {
            if (direction == null || axisDirection == null)
                return false;

            double dot = Math.Abs(direction.Normalize().DotProduct(axisDirection.Normalize()));
            return dot >= DirectionParallelTolerance;
        }

        /// <summary>
        /// Projects the point onto the line and measures to the foot of the projection. Example:
        /// point (1,1,0), origin (0,0,0), direction (2,0,0) gives unit (1,0,0), projection 1,
        /// closest point (1,0,0), distance 1.
        /// </summary>
        private static double GetPerpendicularDistance(XYZ point, XYZ lineOrigin, XYZ lineDirection)
        {
            XYZ unitDir = lineDirection.Normalize();
            double projection = (point - lineOrigin).DotProduct(unitDir);
            XYZ closestPoint = lineOrigin + unitDir.Multiply(projection);
            return point.DistanceTo(closestPoint);
        }

        /// <summary>
        /// The domain is taken from connector1 alone. Pipes and ducts are created directly between
        /// the connectors. Conduit or cable tray, depending on the type element, is created between
        /// the connector origins and then attached by ConnectEndsToAnchors. Other domains return
        /// null.
        /// </summary>
        private static Element CreateSegmentBetweenConnectors(
            Document doc,
            Connector connector1,
            Connector connector2,
            ElementId segmentTypeId,
            ElementId levelId)
        {
            Level level = ConnectElementsHandler.getlevel(doc, levelId);
            switch (connector1.Domain)
            {
                case Domain.DomainPiping:
                    return Pipe.Create(doc, segmentTypeId, level.Id, connector1, connector2);
                case Domain.DomainHvac:
                    return Duct.Create(doc, segmentTypeId, level.Id, connector1, connector2);
                case Domain.DomainCableTrayConduit:
                    MEPCurve traySegment = doc.GetElement(segmentTypeId) is ConduitType
                        ? Conduit.Create(doc, segmentTypeId, connector1.Origin, connector2.Origin, level.Id)
                        : CableTray.Create(doc, segmentTypeId, connector1.Origin, connector2.Origin, level.Id);
                    ConnectEndsToAnchors(traySegment, connector1, connector2);
                    return traySegment;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Each End connector of the segment is attached to the nearer anchor by origin distance;
        /// on a tie, anchor1 is chosen.
        /// </summary>
        private static void ConnectEndsToAnchors(MEPCurve segment, Connector anchor1, Connector anchor2)
        {
            if (segment == null)
                return;

            foreach (Connector c in segment.ConnectorManager.Connectors)
            {
                if (c.ConnectorType != ConnectorType.End)
                    continue;

                Connector anchor = c.Origin.DistanceTo(anchor1.Origin) <= c.Origin.DistanceTo(anchor2.Origin) ? anchor1 : anchor2;
                c.ConnectTo(anchor);
            }
        }

        /// <summary>
        /// Prefers element1's level, then element2's, otherwise returns InvalidElementId for the
        /// caller's level lookup to handle.
        /// </summary>
        private static ElementId GetAnyValidLevelId(Element element1, Element element2)
        {
            if (element1?.LevelId != null && element1.LevelId != ElementId.InvalidElementId)
                return element1.LevelId;
            if (element2?.LevelId != null && element2.LevelId != ElementId.InvalidElementId)
                return element2.LevelId;
            return ElementId.InvalidElementId;
        }
    }
}
