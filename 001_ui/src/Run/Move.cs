using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace Run
{
    /// <summary>
    /// Applies predicted movements to the elements of a document, and the element-level edits that
    /// movement and bending are built from: move, cut, reconnect.
    /// Predicted boxes are in millimetres, in the global frame that the extraction wrote
    /// <see cref="GlobalData.Coordinates"/> in (model transform of the element's document, then the North-South rotation).
    /// </summary>
    [Transaction(TransactionMode.Manual), Regeneration(RegenerationOption.Manual)]
    public class Move : IExternalCommand
    {
        private const double MmPerFoot = 304.8;
        private const double ShortCurveTolerance = 0.00256; // feet: Revit's shortest drawable curve

        /// <summary>
        /// True when the command runs on its own: it then reports the outcome in a dialog.
        /// Jobs that drive it (MoveLinkedHandler) leave it false.
        /// </summary>
        public bool flag = false;

        /// <summary>
        /// Matched against category names, ignoring case and surrounding spaces.
        /// </summary>
        private static readonly HashSet<string> ReconnectableCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Pipes", "Pipe Fittings", "Pipe Accessories",
            "Ducts", "Duct Fittings", "Duct Accessories",
            "Cable Trays", "Cable Tray Fittings",
            "Conduits", "Conduit Fittings",
            "Flex Pipes", "Flex Ducts"
        };

        /// <summary>
        /// Applies <see cref="GlobalData.FinalMovement"/> to the active document.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Document doc = commandData?.Application?.ActiveUIDocument?.Document;
            if (doc == null)
            {
                message = "No active document.";
                return Result.Failed;
            }

            CoordinatesDto movement = GlobalData.FinalMovement;
            if (movement?.Coordinates == null || movement.Coordinates.Count == 0)
            {
                message = "There are no predicted movements to implement.";
                if (flag) TaskDialog.Show("Move", message);
                return Result.Cancelled;
            }

            Result result = ExecuteFromCoordinates(doc, movement);
            if (flag)
            {
                TaskDialog.Show("Move", result == Result.Succeeded
                    ? "Predicted movements implemented."
                    : "Some predicted movements could not be implemented; see the log.");
            }
            return result;
        }

        /// <summary>
        /// Moves every element of <paramref name="coordinates"/> found in <paramref name="doc"/> so that its box
        /// takes the predicted place. A move that fails is retried (the failure preprocessor queues it again)
        /// and, after three tries, resolved by deleting what blocks it; those deletions are logged for the error log.
        /// </summary>
        public Result ExecuteFromCoordinates(Document doc, CoordinatesDto coordinates)
        {
            if (doc == null || coordinates?.Coordinates == null)
                return Result.Failed;

            // Static state the failure handling works from; it is set before any transaction. The
            // queue and retry counts are cleared so that leftovers from an earlier run are not
            // moved or counted.
            FailureTrackingPreprocessor.MoveOrBend = "MOVE";
            @global.doc = doc;
            @global.movementQueue.Clear();
            @global.retryCount.Clear();

            foreach (var entry in coordinates.Coordinates)
            {
                Dictionary<string, double> box = entry.Value;
                // All six keys are required, even though only the minimum corner drives the move.
                if (box == null || !new[] { "MinX", "MinY", "MinZ", "MaxX", "MaxY", "MaxZ" }.All(box.ContainsKey))
                {
                    InputOutput.Log($"Move: incomplete box for {entry.Key}, skipped.");
                    continue;
                }
                @global.movementQueue.Enqueue((entry.Key, box["MinX"], box["MinY"], box["MinZ"], box["MaxX"], box["MaxY"], box["MaxZ"]));
            }

            int moved = 0, failed = 0;
            // The failure handling may queue an entry again while this loop drains the queue, so
            // the loop runs until no retry is left.
            while (@global.movementQueue.Count > 0)
            {
                var data = @global.movementQueue.Dequeue();
                if (doc.GetElement(data.Item1) == null)
                    continue; // belongs to another document (or was deleted by an earlier resolution)

                // Published before the move so failure handling during it can tell which entry is
                // being moved.
                @global.currMovement = data;
                if (moveElementWithBBOX(doc, data))
                    moved++;
                else if (!@global.movementQueue.Any(m => m.Item1 == data.Item1))
                    failed++; // not queued again for a retry: given up
            }

            InputOutput.Log($"Move: {moved} elements moved, {failed} failed, in {doc.Title}.");
            // Succeeded when at least one element moved or nothing failed, which includes an empty
            // run. For example, 3 moved and 5 failed still gives Succeeded.
            return moved > 0 || failed == 0 ? Result.Succeeded : Result.Failed;
        }

        /// <summary>
        /// Moves the element with unique id <c>data.Item1</c> so that the minimum corner of its box reaches the
        /// predicted minimum (<c>data.Item2..Item4</c>, mm, global frame). Returns false when the move was not made.
        /// </summary>
        public static bool moveElementWithBBOX(Document doc, (string, double, double, double, double, double, double) data)
        {
            try
            {
                Element element = doc?.GetElement(data.Item1);
                if (element == null)
                {
                    InputOutput.Log($"Move: element {data.Item1} not found in {doc?.Title}.");
                    return false;
                }

                Transform modelToGlobal = GetModelToGlobalTransform(doc);
                double[] current = CurrentGlobalBox(element, modelToGlobal);
                if (current == null)
                {
                    InputOutput.Log($"Move: no box for {data.Item1}.");
                    return false;
                }

                // Box values are mm, so the delta is turned into global feet. For example, a
                // predicted MinX of 1000 against a current 695.2 gives 304.8 mm, which is 1 ft.
                XYZ globalDelta = new XYZ(data.Item2 - current[0], data.Item3 - current[1], data.Item4 - current[2]) / MmPerFoot;
                // No change needed counts as success, and no transaction is opened.
                if (globalDelta.IsZeroLength())
                    return true;

                // OfVector applies only the rotation part of the inverse, not its translation. The
                // result goes back to mm because MoveElement takes millimetres.
                XYZ localDelta = modelToGlobal.Inverse.OfVector(globalDelta) * MmPerFoot;
                return MoveElement(doc, element.Id, localDelta.X, localDelta.Y, localDelta.Z);
            }
            catch (Exception ex)
            {
                InputOutput.Log($"Move: moving {data.Item1} failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Moves an element by (x, y, z) millimetres in its document's own frame, in a transaction of its own
        /// whose failures go to <see cref="FailureTrackingPreprocessor"/>. Returns false when the move was rolled back.
        /// </summary>
        public static bool MoveElement(Document doc, ElementId elementId, double x, double y, double z)
        {
            if (doc == null || elementId == null || elementId == ElementId.InvalidElementId)
                return false;

            XYZ translation = new XYZ(x, y, z) / MmPerFoot;
            if (translation.IsZeroLength())
                return true;

            using (Transaction t = new Transaction(doc, "Move Element"))
            {
                try
                {
                    SetupFailureHandling(t, doc);
                    t.Start();
                    ElementTransformUtils.MoveElement(doc, elementId, translation);
                    // Failure handling can leave the commit rolled back without throwing, which
                    // returns false here.
                    TransactionStatus status = t.Commit();
                    return status == TransactionStatus.Committed;
                }
                catch (Exception ex)
                {
                    InputOutput.Log($"Move: MoveElement {ElementIdHelper.GetIdValue(elementId)} failed: {ex.Message}");
                    ConnectElementsHandler.SafeRollBack(t);
                    return false;
                }
            }
        }

        /// <summary>
        /// Cuts a straight MEP curve (pipe, duct, cable tray, conduit) at <paramref name="point"/> (feet).
        /// Item1 is the part on the side of the curve's start, Item2 the part on the side of its end;
        /// (null, null) when the element cannot be cut there.
        /// </summary>
        public static (Element, Element) CutElement(Document doc, Element element, XYZ point, string orientation = null)
        {
            if (doc == null || element == null || point == null || element.Location is not LocationCurve locationCurve)
            {
                InputOutput.Log("Move: CutElement needs a curve-based element and a point.");
                return (null, null);
            }

            Curve curve = locationCurve.Curve;
            XYZ start = curve.GetEndPoint(0);
            XYZ end = curve.GetEndPoint(1);
            // The point is snapped onto the curve; when Project gives nothing, the point is used
            // as given.
            XYZ cutPoint = curve.Project(point)?.XYZPoint ?? point;
            // 0.00256 ft is about 0.78 mm. A cut this close to an end would leave a part too short
            // to exist.
            if (cutPoint.DistanceTo(start) <= ShortCurveTolerance || cutPoint.DistanceTo(end) <= ShortCurveTolerance)
            {
                InputOutput.Log($"Move: cut point of {element.UniqueId} ({orientation}) lies at an end of the element.");
                return (null, null);
            }

            using (Transaction t = new Transaction(doc, "Cut Element"))
            {
                try
                {
                    SetupFailureHandling(t, doc);
                    t.Start();

                    ElementId newId;
                    if (element is Pipe)
                    {
                        newId = PlumbingUtils.BreakCurve(doc, element.Id, cutPoint);
                    }
                    else if (element is Duct)
                    {
                        newId = MechanicalUtils.BreakCurve(doc, element.Id, cutPoint);
                    }
                    else
                    {
                        newId = SplitByCopy(doc, element, start, end, cutPoint);
                    }

                    // The new id is only trusted after a successful commit.
                    if (t.Commit() != TransactionStatus.Committed || newId == null || newId == ElementId.InvalidElementId)
                        return (null, null);

                    Element first = doc.GetElement(element.Id);
                    Element second = doc.GetElement(newId);
                    if (first == null || second == null)
                        return (null, null);

                    // Whatever part the API kept in the original element, hand back the start side first.
                    XYZ firstStart = (first.Location as LocationCurve)?.Curve?.GetEndPoint(0);
                    XYZ secondStart = (second.Location as LocationCurve)?.Curve?.GetEndPoint(0);
                    if (firstStart != null && secondStart != null && secondStart.DistanceTo(start) < firstStart.DistanceTo(start))
                        return (second, first);
                    return (first, second);
                }
                catch (Exception ex)
                {
                    InputOutput.Log($"Move: cutting {element.UniqueId} failed: {ex.Message}");
                    ConnectElementsHandler.SafeRollBack(t);
                    return (null, null);
                }
            }
        }

        /// <summary>
        /// Cable trays and conduits have no BreakCurve: the element keeps [start, cut], a copy takes [cut, end],
        /// and whatever was connected at the end is connected to the copy.
        /// </summary>
        private static ElementId SplitByCopy(Document doc, Element element, XYZ start, XYZ end, XYZ cutPoint)
        {
            List<Connector> endNeighbours = new List<Connector>();
            if (element is MEPCurve mepCurve && mepCurve.ConnectorManager != null)
            {
                foreach (Connector c in mepCurve.ConnectorManager.Connectors)
                {
                    // The original keeps only [start, cut], so whatever is attached at its end
                    // side is detached here and reattached to the copy below. A connector equally
                    // far from both ends counts as the end side.
                    if (!c.IsConnected || c.Origin.DistanceTo(end) > c.Origin.DistanceTo(start)) continue;
                    List<Connector> neighbours = c.AllRefs.Cast<Connector>()
                        .Where(other => other?.Owner != null && other.Owner.Id != element.Id)
                        .ToList();
                    foreach (Connector other in neighbours) c.DisconnectFrom(other);
                    endNeighbours.AddRange(neighbours);
                }
            }

            // The copy is made in place, with zero offset, and then reshaped.
            ElementId copyId = ElementTransformUtils.CopyElement(doc, element.Id, XYZ.Zero).FirstOrDefault();
            Element copy = copyId == null ? null : doc.GetElement(copyId);
            if (copy?.Location is not LocationCurve copyCurve)
                return ElementId.InvalidElementId;

            ((LocationCurve)element.Location).Curve = Line.CreateBound(start, cutPoint);
            copyCurve.Curve = Line.CreateBound(cutPoint, end);

            if (copy is MEPCurve copyMep && copyMep.ConnectorManager != null)
            {
                foreach (Connector neighbour in endNeighbours)
                {
                    // Each neighbour is connected to the copy connector nearest to it, which is
                    // the one now at end.
                    Connector own = copyMep.ConnectorManager.Connectors.Cast<Connector>()
                        .OrderBy(c => c.Origin.DistanceTo(neighbour.Origin))
                        .FirstOrDefault();
                    own?.ConnectTo(neighbour);
                }
            }
            return copyId;
        }

        /// <summary>
        /// Pipes, ducts, cable trays, conduits and their fittings and accessories.
        /// </summary>
        public static bool IsReconnectableCategory(string categoryName)
        {
            return !string.IsNullOrWhiteSpace(categoryName) && ReconnectableCategories.Contains(categoryName.Trim());
        }

        /// <summary>
        /// Connects two elements that a bend or move left apart (see <see cref="ConnectElementsHandler"/>);
        /// what was done is added to <paramref name="details"/>. Returns true when they are connected afterwards.
        /// </summary>
        public static bool TryReconnectTwoElements(Document doc, Element e1, Element e2, string original, ref List<string> details)
        {
            // Created when null, so callers can pass a null list.
            details ??= new List<string>();
            if (doc == null || e1 == null || e2 == null || !e1.IsValidObject || !e2.IsValidObject || e1.Id == e2.Id)
                return false;

            // A pair that is already connected succeeds without adding to details.
            if (MepConnectorUtils.GetConnectedOwnerElements(e1).Any(owner => owner.Id == e2.Id))
                return true;

            bool connected;
            try
            {
                connected = ConnectElementsHandler.ConnectAnyPair(doc, e1, e2);
            }
            catch (Exception ex)
            {
                InputOutput.Log($"Move: reconnecting {e1.UniqueId} and {e2.UniqueId} failed: {ex.Message}");
                connected = false;
            }

            // One line is added for every pair that was attempted, whether it connected or not.
            details.Add($"{original}: {e1.UniqueId} - {e2.UniqueId} {(connected ? "reconnected" : "not reconnected")}");
            return connected;
        }

        public static List<Element> ConnectElementsAuto(Document doc, Element e1, Element e2)
        {
            return ConnectElementsHandler.ConnectElementsAuto(doc, e1, e2);
        }

        public static void SetupFailureHandling(Transaction transaction, Document doc)
        {
            ConnectElementsHandler.SetupFailureHandling(transaction, doc);
        }

        /// <summary>
        /// The transform that the extraction used for the elements of <paramref name="doc"/>. A link opened on its
        /// own is a new Document object, so links are also matched by file name.
        /// </summary>
        private static Transform GetModelToGlobalTransform(Document doc)
        {
            // Command.RotateTransform takes precedence over the one in GlobalData.
            Transform rotate = Command.RotateTransform ?? GlobalData.RotateTransform;
            Dictionary<Document, Transform> instances = GlobalData.Instances;
            // A link matches when its file name equals this document's, when this document's name
            // ends with "_" plus the link's name (for example "A_Model" against "Model"), or when
            // the titles agree. The first match wins.
            if (instances != null && !instances.ContainsKey(doc))
            {
                string name = Path.GetFileNameWithoutExtension(doc.PathName ?? "");
                foreach (var pair in instances)
                {
                    string linkName = Path.GetFileNameWithoutExtension(pair.Key?.PathName ?? "");
                    bool sameFile = !string.IsNullOrEmpty(name) &&
                                    (string.Equals(linkName, name, StringComparison.OrdinalIgnoreCase) ||
                                     name.EndsWith("_" + linkName, StringComparison.OrdinalIgnoreCase));
                    if (sameFile || (pair.Key != null && string.Equals(pair.Key.Title, doc.Title, StringComparison.OrdinalIgnoreCase)))
                    {
                        instances = new Dictionary<Document, Transform> { { doc, pair.Value } };
                        break;
                    }
                }
            }
            // Identity when no transform is found, so the boxes are then taken as already global.
            return Command.GetModelToGlobalTransform(doc, rotate, instances) ?? Transform.Identity;
        }

        /// <summary>
        /// The element's box (mm, global frame) as extracted, or measured now when it was not extracted.
        /// </summary>
        private static double[] CurrentGlobalBox(Element element, Transform modelToGlobal)
        {
            // GlobalData.Coordinates is shared, so it is read and copied under GlobalData.Gate.
            lock (GlobalData.Gate)
            {
                if (GlobalData.Coordinates.TryGetValue(element.UniqueId, out var box) && box != null && box.ContainsKey("MinX"))
                    return new[] { box["MinX"], box["MinY"], box["MinZ"], box["MaxX"], box["MaxY"], box["MaxZ"] };
            }

            double[] measured = Command.GetBoundingBox2(element, modelToGlobal);
            // A first value of double.MaxValue is treated as no box.
            return measured == null || measured[0] == double.MaxValue ? null : measured;
        }
    }
}
