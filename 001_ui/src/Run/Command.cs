/*
 * Gathers per-element geometry and connectivity data from Revit documents, including linked
 * models, into the shared GlobalData dictionaries keyed by element UniqueId. It also turns lists
 * of numeric clash pairs into deduplicated UniqueId pairs. The two ReadDetails methods walk a
 * linked document's non-type elements in the relevant categories. For each element that has a
 * bounding box and lies inside the global section box, they record its coordinates, connections,
 * connector directions, category, orientation, slopes and an oriented box, with connections coming
 * from GetConnectedElements and GetConnectorDtos. ConvertClashFile tests clashes only against the
 * coordinate dictionary passed to it, so that dictionary must already be filled by those reads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using System.Windows.Forms;
using Microsoft.Extensions.Configuration;
using RevitPlugin_Solvivo_rest.data.dto;
using RevitPlugin.UI.Views.Samroc.helpers;
using System.Text.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using System.CodeDom.Compiler;

namespace Run
{
    public partial class Command : IExternalCommand, IExternalCommandAvailability
    {
        /// <summary>
        /// Appends positions from each supported geometry kind to points and recurses into nested
        /// instances. The list is never cleared, so a caller can accumulate points across several
        /// elements. A null geometry element leaves the list unchanged.
        /// </summary>
        private static void CollectBoundingPointsFromGeometry(GeometryElement geometryElement, List<XYZ> points)
        {
            if (geometryElement == null)
            {
                return;
            }

            foreach (GeometryObject geometryObject in geometryElement)
            {
                if (geometryObject is Solid solid)
                {
                    // Solids are handed to CollectBoundingPointsFromSolid and the loop moves on,
                    // so a solid is never also matched by the checks below.
                    CollectBoundingPointsFromSolid(solid, points);
                    continue;
                }

                if (geometryObject is Mesh mesh)
                {
                    // Mesh vertices are added directly; a mesh is already a set of points, so
                    // nothing needs to be sampled.
                    for (int index = 0; index < mesh.Vertices.Count; index++)
                    {
                        points.Add(mesh.Vertices[index]);
                    }
                    continue;
                }

                if (geometryObject is Curve curve)
                {
                    // Curves are reduced to their tessellated points, so an arc contributes
                    // interior points along its sweep and not just its two ends. The property
                    // pattern rejects both null and empty results, so nothing is added for them.
                    IList<XYZ> tessellated = curve.Tessellate();
                    if (tessellated is { Count: > 0 })
                    {
                        points.AddRange(tessellated);
                    }
                    continue;
                }

                if (geometryObject is PolyLine polyLine)
                {
                    // As with curves, a null or empty coordinate list fails the property pattern
                    // and adds nothing.
                    IList<XYZ> coordinates = polyLine.GetCoordinates();
                    if (coordinates is { Count: > 0 })
                    {
                        points.AddRange(coordinates);
                    }
                    continue;
                }

                if (geometryObject is Point point)
                {
                    // A point without a coordinate is skipped, so no null ever enters the list.
                    if (point.Coord == null)
                    {
                        continue;
                    }
                    points.Add(point.Coord);
                    continue;
                }

                if (geometryObject is GeometryInstance instance)
                {
                    // Errors from one instance are logged and only that instance is dropped; the
                    // remaining geometry objects still contribute points. Non-conformal transforms
                    // are logged apart from other geometry errors.
                    try
                    {
                        // GetInstanceGeometry returns the nested geometry already placed by the
                        // instance's transform, so the recursion collects points in the same
                        // coordinate space as the outer geometry.
                        GeometryElement instanceGeometry = instance.GetInstanceGeometry();
                        if (instanceGeometry != null)
                        {
                            CollectBoundingPointsFromGeometry(instanceGeometry, points);
                        }
                    }
                    catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
                    {
                        InputOutput.Log(
                            "[RevitElement] Skipped instance due to non-conformal transform while collecting bounding points: " +
                            ex.Message);
                    }
                    catch (Exception ex)
                    {
                        InputOutput.Log(
                            "[RevitElement] Skipped instance due to geometry error while collecting bounding points: " +
                            ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the UniqueIds of elements joined to element through its MEP connectors as a
        /// semicolon-separated string such as "id1;id2". Only neighbours whose category name is in
        /// GlobalData.relevantCategories are kept. Connectors come from a family instance's MEP
        /// model or from an MEP curve; any other element, or a family instance without an MEP model
        /// or connector manager, yields an empty string.
        /// </summary>
        public static string GetConnectedElements(Document doc, Element element)
        {
            ConnectorSet connectors = null;
            // A set is used because two connectors of the same element can both lead to the same
            // neighbour, which must appear only once.
            HashSet<Element> connectedElements = new HashSet<Element>();
            if (element is FamilyInstance instance)
            {
                var mepModel = instance.MEPModel;
                if (mepModel != null && mepModel.ConnectorManager != null)
                    connectors = mepModel.ConnectorManager.Connectors;
            }
            else if (element is MEPCurve curve)
            {
                connectors = curve.ConnectorManager.Connectors;
            }

            if (connectors == null) return "";

            foreach (Connector connector in connectors)
            {
                // Check connection using IsConnected and AllRefs
                if (connector.IsConnected)
                {
                    foreach (Connector connectedConnector in connector.AllRefs)
                    {
                        // Connected references whose owner is the element itself are excluded, so
                        // an element never lists itself as a neighbour.
                        if (connectedConnector.Owner.Id != element.Id)
                        {
                            connectedElements.Add(doc.GetElement(connectedConnector.Owner.Id));
                        }
                    }
                }
            }

            // Logs the category and id when the element id equals one fixed value; this has no
            // effect on the returned string.
            if (ElementIdHelper.GetIdValue(element.Id) == 1944807)
            {
                InputOutput.Log("Found The Problem " + element.Category.Name + " " + ElementIdHelper.GetIdValue(element.Id).ToString());
            }

            var elem = new StringBuilder();
            foreach (var connectedElement in connectedElements)
            {
                if (GlobalData.relevantCategories.Contains(connectedElement.Category.Name))
                {
                    // The separator is written before every id except the first, so the result has
                    // no leading or trailing ';'.
                    if (elem.Length > 0)
                    {
                        elem.Append(';');
                    }
                    elem.Append(connectedElement.UniqueId);
                }
            }

            return elem.ToString();
        }

        /// <summary>
        /// Connector DTOs: each entry is one connected connector with its
        /// direction (BasisZ, falling back to BasisX/BasisY) and the UniqueIds of its
        /// directly connected neighbours.
        /// </summary>
        public static List<ConnectorDto> GetConnectorDtos(Element element)
        {
            // Stays empty when the element has no connectors, so callers can test Count instead of
            // checking for null.
            List<ConnectorDto> result = new List<ConnectorDto>();

            ConnectorSet connectors = null;
            if (element is FamilyInstance instance)
            {
                var mepModel = instance.MEPModel;
                if (mepModel != null && mepModel.ConnectorManager != null)
                    connectors = mepModel.ConnectorManager.Connectors;
            }
            else if (element is MEPCurve curve)
            {
                // The null-conditional means an MEP curve without a connector manager yields null
                // connectors and therefore an empty result.
                connectors = curve.ConnectorManager?.Connectors;
            }

            if (connectors == null || connectors.Size == 0) return result;

            foreach (Connector connector in connectors)
            {
                XYZ dir = null;
                try
                {
                    // Reading the coordinate system can throw InvalidOperationException for a
                    // connector that cannot be resolved. That connector is skipped so the
                    // element's other connectors are still returned.
                    Transform tf = connector.CoordinateSystem;
                    if (tf == null) continue;

                    // BasisZ is the connector direction. Falls back to BasisX/BasisY if Z collapses.
                    dir = tf.BasisZ;
                    if (dir == null || dir.IsZeroLength()) dir = tf.BasisX;
                    if (dir == null || dir.IsZeroLength()) dir = tf.BasisY;
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    // Unresolvable connector, skip.
                    continue;
                }

                // A connector is dropped when all three bases are null or zero-length. Example: if
                // BasisZ is (0,0,0) and BasisX is (1,0,0), Direction becomes [1,0,0].
                if (dir == null || dir.IsZeroLength()) continue;

                // A fresh set is built per connector, so an owner reached through several
                // references is listed once for that connector.
                HashSet<string> connectedIds = new HashSet<string>();
                if (connector.IsConnected)
                {
                    foreach (Connector other in connector.AllRefs)
                    {
                        Element owner = other.Owner;
                        if (owner == null) continue;
                        if (owner.Id == element.Id) continue; // skip self-reference
                        // Owners without a UniqueId are skipped because ConnectedElementIds holds
                        // UniqueIds only.
                        if (string.IsNullOrEmpty(owner.UniqueId)) continue;
                        connectedIds.Add(owner.UniqueId);
                    }
                }

                // Only emit connectors that actually connect to something.
                if (connectedIds.Count == 0) continue;

                result.Add(new ConnectorDto
                {
                    Direction = new List<double> { dir.X, dir.Y, dir.Z },
                    ConnectedElementIds = connectedIds.ToList()
                });
            }

            return result;
        }

        /// <summary>
        /// Merges two semicolon-separated UniqueId lists into one set, leaving out duplicates and
        /// elementUniqueId itself. When one input is null or empty, the other is returned
        /// unchanged, so self-removal and deduplication only happen when both inputs are present.
        /// Example: with element "a", str1 "a;b" and str2 "b;c;", the result holds "b" and "c".
        /// </summary>
        public static string UnionConnectionStrings(string elementUniqueId, string str1, string str2)
        {
            if (string.IsNullOrEmpty(str1) && string.IsNullOrEmpty(str2))
                return string.Empty;
            if (string.IsNullOrEmpty(str1))
                return str2;
            if (string.IsNullOrEmpty(str2))
                return str1;

            // "A union B" is conceptually a set of element IDs; a HashSet
            // enforces set semantics and avoids nesting separators.
            HashSet<string> union = new HashSet<string>();
            foreach (string id in str1.Split(';'))
            {
                // Whitespace-only pieces, such as the empty piece after a trailing ';', are
                // dropped along with the element's own id.
                if (!string.IsNullOrWhiteSpace(id) && id != elementUniqueId) union.Add(id);
            }
            foreach (string id in str2.Split(';'))
            {
                if (!string.IsNullOrWhiteSpace(id) && id != elementUniqueId) union.Add(id);
            }

            return string.Join(";", union);
        }


        /// <summary>
        /// Records every non-type element of linkedDoc whose category is in relevantCategories,
        /// without any spatial prefilter, into GlobalData under its UniqueId. Unlike
        /// ReadDetailsFromLinkedDocument, it indexes GlobalData.Instances directly, so linkedDoc
        /// must already have an entry there. It stores physical connections only, with no logical
        /// connections, shape or structural-framing data.
        /// </summary>
        public void ReadAllDetailsFromLinkedDocument_without_filter(Document linkedDoc,
        HashSet<string> relevantCategories, Transform transform)
        {
            Transform currTransform = GlobalData.Instances[linkedDoc];
            Transform current = currTransform.Inverse;

            FilteredElementCollector elementCollector = new FilteredElementCollector(linkedDoc).WhereElementIsNotElementType();

            int numberOfElements = 0;

            foreach (Element element in elementCollector)
            {
                if (element != null && element.Category != null && relevantCategories.Contains(element.Category.Name))
                {


                    numberOfElements += 1;


                    // GetBoundingBox2 marks a missing box with double.MaxValue in the first slot.
                    // Elements with that mark, or outside the global section box, are still
                    // counted in numberOfElements but nothing is recorded for them.
                    double[] BoundingBoxOfElement = GetBoundingBox2(element, transform);
                    if (BoundingBoxOfElement[0] != double.MaxValue && !RevitPlugin.UI.Views.Samroc.helpers.HubarocHelpers.IsElementOutsideGlobalSectionBox(element))
                    {
                        // IsPinned keeps the first value recorded for a UniqueId, so a later read
                        // of the same element does not overwrite it; every other entry written
                        // below is overwritten.
                        if (!GlobalData.IsPinned.ContainsKey(element.UniqueId))
                        {
                            GlobalData.IsPinned[element.UniqueId] = element.Pinned ? 1 : 0;
                        }
                        GlobalData.InsulationThickness[element.UniqueId] = GetInsulationThickness(element);
                        // The six bounds are stored under the fixed keys MinX to MaxZ.
                        // ConvertClashFile and the sprinkler bound update read them back by those
                        // names.
                        GlobalData.Coordinates[element.UniqueId] = new Dictionary<string, double>{
                        { "MinX", BoundingBoxOfElement[0] },
                        { "MinY", BoundingBoxOfElement[1] },
                        { "MinZ", BoundingBoxOfElement[2] },
                        { "MaxX", BoundingBoxOfElement[3] },
                        { "MaxY", BoundingBoxOfElement[4] },
                        { "MaxZ", BoundingBoxOfElement[5] }
                    };
                        GlobalData.Documents[element.UniqueId] = linkedDoc;
                        GlobalData.ConnectedElements[element.UniqueId] = GetConnectedElements(linkedDoc, element);
                        List<ConnectorDto> elementConnectors = GetConnectorDtos(element);
                        // Elements with no connected connector get no ElementConnectors entry, so
                        // consumers must treat a missing key as having no connectors.
                        if (elementConnectors.Count > 0)
                        {
                            GlobalData.ElementConnectors[element.UniqueId] = elementConnectors;
                        }
                        GlobalData.Categories[element.UniqueId] = GetCategoryName(element);
                        GlobalData.Orientation[element.UniqueId] = GetOrientation(element, transform);
                        GlobalData.Conversion[element.UniqueId] = ElementIdHelper.GetIdValue(element.Id);

                        // A null transform falls back to identity for slope and elevation.
                        // GetBoundingBox2 and GetOrientation receive the transform as given.
                        GlobalData.XYSlopes[element.UniqueId] = CalculateSlopes(element, transform ?? Transform.Identity);
                        GlobalData.ElementSlope[element.UniqueId] = Elevation(element, transform ?? Transform.Identity);

                        if (element is CableTray)
                        {
                            GlobalData.ElementSlope[element.UniqueId] = Elevation(element, transform ?? Transform.Identity);
                        }
                        if (element is Duct)
                        {
                            GlobalData.ElementSlope[element.UniqueId] = Elevation(element, transform ?? Transform.Identity);
                        }
                        if (element is Pipe)
                        {
                            GlobalData.ElementSlope[element.UniqueId] = Elevation(element, transform ?? Transform.Identity);
                        }
                        if (ElementIdHelper.GetIdValue(element.Id) == 1397834)
                        {
                            InputOutput.Log("Found The Element: " + element.Category.Name + " " + GlobalData.ElementSlope.ContainsKey(element.UniqueId).ToString() + " " + GlobalData.XYSlopes.ContainsKey(element.UniqueId).ToString());
                            InputOutput.Log(GlobalData.ElementSlope[element.UniqueId].ToString() + " " + GlobalData.XYSlopes[element.UniqueId].ToString());
                        }
                        // Sprinklers widen the global Z range: lft_bound["Z"] keeps the lowest
                        // MinZ and rgt_bound["Z"] keeps the highest MaxZ seen. Example: a range of
                        // 0..3000 and a sprinkler spanning 2800..3200 give 0..3200.
                        if (element.Category.Name == "Sprinklers")
                        {
                            if (GlobalData.Coordinates.ContainsKey(element.UniqueId))
                            {
                                GlobalData.lft_bound["Z"] = Math.Min(GlobalData.lft_bound["Z"], GlobalData.Coordinates[element.UniqueId]["MinZ"]);
                                GlobalData.rgt_bound["Z"] = Math.Max(GlobalData.rgt_bound["Z"], GlobalData.Coordinates[element.UniqueId]["MaxZ"]);
                            }

                        }
                        // The oriented box uses the transform from the linked document's model
                        // coordinates to global coordinates, built from RotateTransform and
                        // GlobalData.Instances. An entry is stored only when CreateOBBFromElement
                        // returns a box.
                        var updatedTransform = GetModelToGlobalTransform(linkedDoc, RotateTransform, GlobalData.Instances);
                        var obb = CreateOBBFromElement(element, linkedDoc.ActiveView, updatedTransform, BoundingBoxOfElement);
                        if (obb != null)
                        {
                            GlobalData.ElementOBBs[element.UniqueId] = obb;
                        }
                    }

                }
            }
            InputOutput.Log("The number of elements " + numberOfElements.ToString());

        }


        /// <summary>
        /// Records the same data as the unfiltered read, but only for elements whose box intersects
        /// the filter outline, and adds shape, merged logical connections and structural-framing
        /// data. A link without a registered transform is read as if untransformed, using identity.
        /// Any exception stops the scan, and entries already written to GlobalData remain.
        /// </summary>
        public void ReadDetailsFromLinkedDocument(Document linkedDoc,
        HashSet<string> relevantCategories, Transform transform,
        BoundingBoxIntersectsFilter filter)
        {
            try
            {

                if (!GlobalData.Instances.TryGetValue(linkedDoc, out Transform currTransform))
                {
                    InputOutput.Log("Missing transform for linked document: " + linkedDoc.Title);
                    currTransform = Transform.Identity;
                }

                // The filter outline is in host coordinates, so it is mapped through the inverse
                // of the link's transform into the linked document's own coordinates. Without this
                // mapping, a moved or rotated link would be tested against the wrong region.
                Transform current = currTransform.Inverse;
                var transformedOutline = TransformOutlineTo(filter.GetBoundingBox(), current, 1e-9);

                BoundingBoxIntersectsFilter Fillter1 = new BoundingBoxIntersectsFilter(transformedOutline);


                // Revit returns only elements intersecting the mapped outline; the category and
                // section-box checks below still apply to each of them.
                FilteredElementCollector elementCollector = new FilteredElementCollector(linkedDoc)
                    .WhereElementIsNotElementType()
                    .WherePasses(Fillter1);


                int numberOfElements = 0;
                foreach (Element element in elementCollector)
                {
                    if (element != null && element.Category != null && relevantCategories.Contains(element.Category.Name))
                    {
                        InputOutput.Log($"Element {ElementIdHelper.GetIdValue(element.Id)} trying to add");
                        numberOfElements++;
                        double[] boundingBoxOfElement = GetBoundingBox2(element, transform);

                        if (boundingBoxOfElement[0] == double.MaxValue)
                        {
                            continue;
                        }

                        if (RevitPlugin.UI.Views.Samroc.helpers.HubarocHelpers.IsElementOutsideGlobalSectionBox(element))
                        {
                            // Outside of the section box
                            continue;
                        }

                        if (!GlobalData.IsPinned.ContainsKey(element.UniqueId))
                        {
                            GlobalData.IsPinned[element.UniqueId] = element.Pinned ? 1 : 0;
                        }
                        InputOutput.Log($"Element {ElementIdHelper.GetIdValue(element.Id)} is in linked doc");
                        GlobalData.InsulationThickness[element.UniqueId] = GetInsulationThickness(element);
                        GlobalData.Coordinates[element.UniqueId] = new Dictionary<string, double>{
                            { "MinX", boundingBoxOfElement[0] },
                            { "MinY", boundingBoxOfElement[1] },
                            { "MinZ", boundingBoxOfElement[2] },
                            { "MaxX", boundingBoxOfElement[3] },
                            { "MaxY", boundingBoxOfElement[4] },
                            { "MaxZ", boundingBoxOfElement[5] }
                        };

                        // Each recorded element gets exactly one shape: cylinder when
                        // IsCylinderical accepts it, otherwise cuboid.
                        if (RevitPlugin_Solvivo_rest.data.dto.ProjectDataBendingDTO.IsCylinderical(element))
                        {
                            GlobalData.ElementShape[element.UniqueId] = RevitPlugin_Solvivo_rest.data.dto.RevitShape.cylinder;
                        }
                        else
                        {
                            GlobalData.ElementShape[element.UniqueId] = RevitPlugin_Solvivo_rest.data.dto.RevitShape.cuboid;
                        }

                        GlobalData.Documents[element.UniqueId] = linkedDoc;
                        string physicallyConnectedElementIds = GetConnectedElements(linkedDoc, element);
                        // Logical connections appear only if GlobalData.LogicalConnection was
                        // filled before this call. Example: physical "b" and logical "c;a" for
                        // element "a" give ConnectedElements "b;c".
                        string logicallyConnectedElementIds = GlobalData.LogicalConnection.ContainsKey(element.UniqueId) ? GlobalData.LogicalConnection[element.UniqueId] : string.Empty;

                        string unionOfConnectedElements =
                            UnionConnectionStrings(element.UniqueId, physicallyConnectedElementIds, logicallyConnectedElementIds);

                        GlobalData.ConnectedElements[element.UniqueId] = unionOfConnectedElements;

                        List<ConnectorDto> elementConnectors = GetConnectorDtos(element);
                        if (elementConnectors.Count > 0)
                        {
                            GlobalData.ElementConnectors[element.UniqueId] = elementConnectors;
                        }

                        GlobalData.Categories[element.UniqueId] = GetCategoryName(element);
                        InputOutput.Log("Element " + element.UniqueId + " category: " + GlobalData.Categories[element.UniqueId]);
                        InputOutput.Log($"AABB of element {element.UniqueId} is {boundingBoxOfElement[0]} {boundingBoxOfElement[1]} {boundingBoxOfElement[2]} {boundingBoxOfElement[3]} {boundingBoxOfElement[4]} {boundingBoxOfElement[5]}");
                        GlobalData.Orientation[element.UniqueId] = GetOrientation(element, transform);

                        // Passes the same transform used for the bounding box and orientation, so
                        // the structural data lines up with them.
                        CaptureStructuralFramingDtoIfNeeded(element, transform);

                        GlobalData.Conversion[element.UniqueId] = ElementIdHelper.GetIdValue(element.Id);

                        GlobalData.XYSlopes[element.UniqueId] = CalculateSlopes(element, transform ?? Transform.Identity);


                        GlobalData.ElementSlope[element.UniqueId] = Elevation(element, transform ?? Transform.Identity);

                        if (element is CableTray || element is Duct || element is Pipe)
                        {
                            GlobalData.ElementSlope[element.UniqueId] = Elevation(element, transform ?? Transform.Identity);
                        }

                        if (ElementIdHelper.GetIdValue(element.Id) == 1397834)
                        {
                            InputOutput.Log("Found The Element: " + element.Category.Name + " " + GlobalData.ElementSlope.ContainsKey(element.UniqueId).ToString() + " " + GlobalData.XYSlopes.ContainsKey(element.UniqueId).ToString());
                            InputOutput.Log(GlobalData.ElementSlope[element.UniqueId].ToString() + " " + GlobalData.XYSlopes[element.UniqueId].ToString());
                        }

                        if (element.Category.Name == "Sprinklers")
                        {
                            if (GlobalData.Coordinates.ContainsKey(element.UniqueId))
                            {
                                GlobalData.lft_bound["Z"] = Math.Min(GlobalData.lft_bound["Z"], GlobalData.Coordinates[element.UniqueId]["MinZ"]);
                                GlobalData.rgt_bound["Z"] = Math.Max(GlobalData.rgt_bound["Z"], GlobalData.Coordinates[element.UniqueId]["MaxZ"]);
                            }

                        }

                        var updatedTransform = GetModelToGlobalTransform(linkedDoc, RotateTransform, GlobalData.Instances);
                        var obb = CreateOBBFromElement(element, linkedDoc.ActiveView, updatedTransform, boundingBoxOfElement);
                        if (obb != null)
                        {
                            GlobalData.ElementOBBs[element.UniqueId] = obb;
                        }
                    }
                }
                InputOutput.Log("The number of elements " + numberOfElements.ToString());

            }

            catch (Exception ex)
            {
                // The exception is reported, logged with its full text, and shown in a dialog, but
                // not rethrown, so the caller carries on as if the read had finished.
                ReportPluginError(ex);
                InputOutput.Log("Exception in ReadDetailsFromLinkedDocument:\n" + ex.ToString());
                Autodesk.Revit.UI.TaskDialog.Show("Error Reading Linked Document", $"An error occurred while reading elements from a linked model.\n\nDetails:\n{ex.Message}\n\nStack Trace:\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Returns false when the element is null, has no category, is not in
        /// GlobalData.relevantCategories, or has no bounding box. It also returns false when the
        /// filter or its outline is null. Otherwise the result comes from
        /// IsIntersectsWithSectionBox on the filter outline and the element box.
        /// </summary>
        private bool doesIntersectWithSectionBoxButNotFullyContained(Element element, Transform transform, BoundingBoxIntersectsFilter filter)
        {
            if (element == null ||
                element.Category == null ||
                !GlobalData.relevantCategories.Contains(element.Category.Name) ||
                filter == null)
            {
                return false;
            }

            double[] elementBoundingBox = GetBoundingBox2(element, transform);
            if (elementBoundingBox[0] == double.MaxValue)
            {
                return false;
            }

            Outline filterBoundingBox = filter.GetBoundingBox();
            if (filterBoundingBox == null)
            {
                InputOutput.Log("[doesIntersectWithSectionBoxButNotFullyContained] Filter bounding box is null.");
                return false;
            }

            // Revit outlines are in internal feet, so multiplying by 304.8 gives millimetres
            // before the comparison; for example, 10 ft becomes 3048.
            const double feetToMillimeters = 304.8;

            double[] filterBounds =
            {
                filterBoundingBox.MinimumPoint.X * feetToMillimeters,
                filterBoundingBox.MinimumPoint.Y * feetToMillimeters,
                filterBoundingBox.MinimumPoint.Z * feetToMillimeters,
                filterBoundingBox.MaximumPoint.X * feetToMillimeters,
                filterBoundingBox.MaximumPoint.Y * feetToMillimeters,
                filterBoundingBox.MaximumPoint.Z * feetToMillimeters
            };

            return IsIntersectsWithSectionBox(filterBounds, elementBoundingBox);
        }

        /// <summary>
        /// Converts pairs of numeric element ids into pairs of UniqueIds whose stored boxes
        /// intersect. Each pair is sorted so that (a,b) and (b,a) collapse into one set entry. Each
        /// id is looked up in every document of GlobalData.DocList, so one numeric id can yield
        /// several candidates. Each input pair adds at most one output pair: the first candidate
        /// combination that passes IsIntersect.
        /// </summary>
        public static List<(string, string)> ConvertClashFile(Document doc, List<(long, long)> clashFile, Dictionary<string, Dictionary<string, double>> Coordinates, HashSet<string> relevantCategories)
        {
            HashSet<(string, string)> clash = new HashSet<(string, string)>();
            int i = 0;
            foreach ((long, long) pair in clashFile)
            {
                InputOutput.Log("Clash Check Number : " + i++);
                long l1 = pair.Item1;
                long l2 = pair.Item2;
                InputOutput.Log(l1.ToString() + " " + l2.ToString());
                List<Element> element1 = new List<Element>();
                List<Element> element2 = new List<Element>();

                foreach (Document doc1 in GlobalData.DocList)
                {
                    Element e1 = doc1.GetElement(new ElementId(l1));
                    e1 = ResolveInsulationToHostElement(e1);
                    // Candidates that are null, have no category or fall outside the relevant
                    // categories are ignored, so a clash id pointing at an irrelevant element
                    // produces nothing.
                    if (e1 != null && e1.Category != null && GlobalData.relevantCategories.Contains(e1.Category.Name))
                    {
                        element1.Add(e1);
                        InputOutput.Log(ElementIdHelper.GetIdValue(e1.Id).ToString() + " " + e1.Category.Name);
                    }

                    Element e2 = doc1.GetElement(new ElementId(l2));
                    e2 = ResolveInsulationToHostElement(e2);
                    if (e2 != null && e2.Category != null && GlobalData.relevantCategories.Contains(e2.Category.Name))
                    {
                        element2.Add(e2);
                        InputOutput.Log(ElementIdHelper.GetIdValue(e2.Id).ToString() + " " + e2.Category.Name);
                    }
                }

                InputOutput.Log("The Number of elements are " + Coordinates.Count().ToString());

                for (int idx1 = 0; idx1 < element1.Count; idx1++)
                {
                    InputOutput.Log(ElementIdHelper.GetIdValue(element1[idx1].Id).ToString() + " " + element1[idx1].Category.Name);
                    // Candidates without an entry in Coordinates are ignored; if no candidate on
                    // one side has coordinates, the input pair yields no clash.
                    if (Coordinates.ContainsKey(element1[idx1].UniqueId))
                    {
                        bool hmm = false;

                        Cuboid cuboid1 = new Cuboid(Coordinates[element1[idx1].UniqueId]["MinX"], Coordinates[element1[idx1].UniqueId]["MinY"], Coordinates[element1[idx1].UniqueId]["MinZ"], Coordinates[element1[idx1].UniqueId]["MaxX"], Coordinates[element1[idx1].UniqueId]["MaxY"], Coordinates[element1[idx1].UniqueId]["MaxZ"], element1[idx1].UniqueId);
                        for (int idx2 = 0; idx2 < element2.Count; idx2++)
                        {
                            InputOutput.Log(ElementIdHelper.GetIdValue(element2[idx2].Id).ToString() + " " + element2[idx2].Category.Name);
                            if (Coordinates.ContainsKey(element2[idx2].UniqueId))
                            {
                                Cuboid cuboid2 = new Cuboid(Coordinates[element2[idx2].UniqueId]["MinX"], Coordinates[element2[idx2].UniqueId]["MinY"], Coordinates[element2[idx2].UniqueId]["MinZ"], Coordinates[element2[idx2].UniqueId]["MaxX"], Coordinates[element2[idx2].UniqueId]["MaxY"], Coordinates[element2[idx2].UniqueId]["MaxZ"], element2[idx2].UniqueId);
                                if (IsIntersect(cuboid1, cuboid2))
                                {
                                    List<string> pairi = new List<string> { element1[idx1].UniqueId, element2[idx2].UniqueId };
                                    // Sorting the two ids makes the stored pair independent of
                                    // which element was reported first.
                                    pairi.Sort();
                                    InputOutput.Log("Inserted");
                                    clash.Add((pairi[0], pairi[1]));
                                    hmm = true;
                                    break;
                                }
                            }

                        }
                        // Leaving the outer loop after the first hit limits each input pair to one
                        // clash, even when several candidate combinations intersect.
                        if (hmm == true)
                        {
                            break;
                        }
                    }
                }

            }
            return clash.ToList();
        }

        /// <summary>
        /// Two boxes clash when they overlap on all three axes and overlap by more than 20 units on
        /// at least one of them; boxes that only touch, or overlap shallowly on every axis, do not
        /// clash. Example: X 0..100 against 90..200 gives 90 - 100 = -10, so overlapX is true but
        /// overlapXX is false; with Y 0..100 against 50..150 (-50, so overlapYY is true) and any Z
        /// overlap, the result is true.
        /// </summary>
        public static bool IsIntersect(Cuboid cub1, Cuboid cub2)
        {
            var min1 = (cub1.MinX, cub1.MinY, cub1.MinZ);
            var max1 = (cub1.MaxX, cub1.MaxY, cub1.MaxZ);
            var min2 = (cub2.MinX, cub2.MinY, cub2.MinZ);
            var max2 = (cub2.MaxX, cub2.MaxY, cub2.MaxZ);

            // Per axis, the larger minimum minus the smaller maximum is negative only when the
            // intervals overlap. The strict < 0 means boxes that merely share a face are not
            // counted.
            bool overlapX = Math.Max(min1.Item1, min2.Item1) - Math.Min(max1.Item1, max2.Item1) < 0;
            bool overlapY = Math.Max(min1.Item2, min2.Item2) - Math.Min(max1.Item2, max2.Item2) < 0;
            bool overlapZ = Math.Max(min1.Item3, min2.Item3) - Math.Min(max1.Item3, max2.Item3) < 0;

            // The -20 threshold asks for a penetration deeper than 20 units along that axis, in
            // the same units as the stored coordinates.
            bool overlapXX = Math.Max(min1.Item1, min2.Item1) - Math.Min(max1.Item1, max2.Item1) < -20;
            bool overlapYY = Math.Max(min1.Item2, min2.Item2) - Math.Min(max1.Item2, max2.Item2) < -20;
            bool overlapZZ = Math.Max(min1.Item3, min2.Item3) - Math.Min(max1.Item3, max2.Item3) < -20;

            return ((overlapXX && overlapY && overlapZ) || (overlapX && overlapYY && overlapZ) || (overlapX && overlapY && overlapZZ));
        }


    }
}
