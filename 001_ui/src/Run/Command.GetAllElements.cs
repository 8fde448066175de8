/*
 * Gathers geometry and connection data for Revit elements into the shared GlobalData dictionaries,
 * keyed by element UniqueId, and keeps that data current. GetAllElements is the bulk pass: it runs
 * the wall, pipe, floor and ceiling fetchers, may read linked documents, then walks the host
 * model's filtered elements. UpdateElementInGlobalData rewrites the entries for one element after
 * a change, and RebuiltElementDsu regroups MEP elements by the semicolon-separated lists in
 * GlobalData.ConnectedElements. The remaining helpers classify framing categories, capture framing
 * data, test six-value boxes against the section box and build a millimetre bounding box from
 * solid edges. Every box array uses the order MinX, MinY, MinZ, MaxX, MaxY, MaxZ.
 */
#region Namespaces
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using RevitPlugin.UI.Views.Samroc.helpers;
using DataStructure.Dsu;

#endregion

namespace Run
{
    public partial class Command : IExternalCommand, IExternalCommandAvailability
    {
        /// <summary>
        /// Fills GlobalData for every relevant element the filter accepts. The per-element writes
        /// need RotateTransform, and the supplied Instances map chooses each element's document
        /// transform. Once an element is stored, the second loop reads its category and connections
        /// from GlobalData, so it must run after the first.
        /// </summary>
        public void GetAllElements(Document doc, HashSet<string> relevantCategories, BoundingBoxIntersectsFilter filter, Dictionary<Document, Transform> Instances,CancellationToken token)
        {
            InputOutput.Log("Hello inside the getallelements");
            // These fetchers get GlobalData.DocList and not the doc parameter. Every one of them
            // runs before the link and host passes.
            fetchWalls(GlobalData.DocList, Instances,filter);
            getImmovablePipes(GlobalData.DocList);
            fetchFloors(GlobalData.DocList, Instances, filter);
            fetchCeilings(GlobalData.DocList, Instances, filter);
            // Read elements from the linked documents
            if (GlobalData.Branching != int.MaxValue)
            {
                // Linked models are read only when GlobalData.Branching is not int.MaxValue, so
                // that value switches the link pass off.
                var RevitLinkInstances = new FilteredElementCollector(doc)
                    .OfClass(typeof(RevitLinkInstance));

                foreach (RevitLinkInstance linkInstance in RevitLinkInstances)
                {
                    // This check sits outside the try block below, so a cancellation here reaches
                    // the caller as an InvalidOperationException.
                    if (token.IsCancellationRequested)
                    {
                        throw new InvalidOperationException("User cancelled the operation.");
                    }
                    Document linkedDoc = linkInstance.GetLinkDocument();
                    // A link whose document is not loaded gives null here and is skipped.
                    if (linkedDoc != null)
                    {
                        Transform linkTotalTransform = linkInstance.GetTotalTransform();
                        InputOutput.Log("This document is "+ linkedDoc.Title);
                        InputOutput.Log(linkTotalTransform.BasisX?.ToString() + " " + linkTotalTransform.BasisY?.ToString() + " " + linkTotalTransform.BasisZ?.ToString() + " " + linkTotalTransform.Origin?.ToString());
                        // The transform logged just above is for diagnostics only. The linked
                        // document is read with the transform built from RotateTransform and
                        // Instances.
                        Transform transform = GetModelToGlobalTransform(linkedDoc, RotateTransform, Instances);
                        ReadDetailsFromLinkedDocument(linkedDoc,relevantCategories,transform, filter);
                    }
                }
            }
            // The host pass uses the same bounding-box filter as the fetchers. Element types are
            // excluded, so only placed instances are visited.
            var collector = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .WherePasses(filter);

            // Process collected elements
            InputOutput.Log(collector.Count().ToString());
            // The progress form is closed in the finally block whether the loop ends normally,
            // throws, or is cancelled.
            var form = ShowElementProgressBar();


            try
            {
                // total is read before the loop. When it is zero the loop body never runs, so the
                // percentage division below never divides by zero.
                int total = collector.Count();
                var count = 0;
                foreach (var element in collector)
                {
                    // This cancellation is thrown inside the try. The catch below handles it like
                    // any other exception: it reports it, shows it and logs it, then the method
                    // goes on to the Flex Duct pass.
                    if (token.IsCancellationRequested)
                    {
                        throw new InvalidOperationException("User cancelled the operation.");
                    }
                    // Only elements whose category name is in relevantCategories are stored.
                    // Counting and progress still advance for every element the collector returns.
                    if (element != null && element.Category != null && relevantCategories.Contains(element.Category.Name))
                    {
                        double[] bbox = GetBoundingBox2(element,RotateTransform);
                        // Elements outside the global section box are skipped before anything is
                        // written. Because of the continue, the progress counter is not advanced
                        // for them.
                        if (HubarocHelpers.IsElementOutsideGlobalSectionBox(element))
                        {
                            continue;
                        }
                        GlobalData.BaseModelElements.Add(element.UniqueId);
                        GlobalData.BaseFileDeConversion[ElementIdHelper.GetIdValue(element.Id)] = element.UniqueId;
                        // An existing pinned flag is kept rather than overwritten, so a value set
                        // earlier in the run survives.
                        if(!GlobalData.IsPinned.ContainsKey(element.UniqueId))
                        {
                            GlobalData.IsPinned[element.UniqueId] = element.Pinned == true ? 1 : 0; // Store pinned state
                        }
                        InputOutput.Log($"Element {element.UniqueId} {element.Category.Name} {element.Pinned} with bbox {bbox[0]} {bbox[1]} {bbox[2]} {bbox[3]} {bbox[4]} {bbox[5]}");
                        // A MaxValue in the first slot marks a box that could not be computed.
                        // Such elements keep their base-model and pinned entries but get no
                        // coordinates, connections or OBB.
                        if (!(bbox[0] == double.MaxValue))
                        {
                            InputOutput.Log(ElementIdHelper.GetIdValue(element.Id)+ " " +element.UniqueId +" "+ element.Category.Name);
                            GlobalData.Coordinates[element.UniqueId] = new Dictionary<string, double>
                                                            {
                                                                { "MinX", bbox[0] },
                                                                { "MinY", bbox[1] },
                                                                { "MinZ", bbox[2] },
                                                                { "MaxX", bbox[3] },
                                                                { "MaxY", bbox[4] },
                                                                { "MaxZ", bbox[5] }
                                                            };
                            int coordinatesCount = GlobalData.Coordinates.Count;
                            InputOutput.Log(coordinatesCount.ToString());

                            GlobalData.InsulationThickness[element.UniqueId] = GetInsulationThickness(element);
                            string connected = GetConnectedElements(doc, element);
                            string logical = GlobalData.LogicalConnection.ContainsKey(element.UniqueId)? GlobalData.LogicalConnection[element.UniqueId] : string.Empty;
                            // The connector-based list and any logical connections recorded
                            // earlier for this UniqueId are merged into one string. The Flex Duct
                            // pass and RebuiltElementDsu later split that string on semicolons.
                            string union = UnionConnectionStrings(element.UniqueId, connected, logical);
                            GlobalData.ConnectedElements[element.UniqueId] = union;
                            // v applies the element document's instance transform first and then
                            // the rotation. Identity stands in for whichever of the two is
                            // missing. Framing capture and the OBB use v, while orientation uses
                            // the rotation alone.
                            Transform t = Instances.ContainsKey(element.Document) ? Instances[element.Document] : Transform.Identity;
                            Transform rotation = RotateTransform ?? Transform.Identity;
                            Transform v = rotation.Multiply(t);
                            // Connector data is stored only when at least one connector is
                            // returned, so elements without connectors have no entry in
                            // ElementConnectors.
                            List<ConnectorDto> connectorDtos = GetConnectorDtos(element);
                            if (connectorDtos.Count > 0)
                            {
                                GlobalData.ElementConnectors[element.UniqueId] = connectorDtos;
                                if (element.UniqueId == "8b0fa4f8-8ade-4c74-8f3c-a5397c74f8d9-0037fff3")
                                {
                                    InputOutput.Log($"[ConnectorExport] {element.UniqueId} captured {connectorDtos.Count} connectors.");
                                    foreach (ConnectorDto connectorDto in connectorDtos)
                                    {
                                        InputOutput.Log($"[ConnectorExport] Dir=({connectorDto.Direction[0]}, {connectorDto.Direction[1]}, {connectorDto.Direction[2]}), Targets={string.Join(";", connectorDto.ConnectedElementIds)}");
                                    }
                                }
                            }
                            GlobalData.Categories[element.UniqueId] = GetCategoryName(element);
                            // Orientation must be stored before
                            // CaptureStructuralFramingDtoIfNeeded runs, because that method reads
                            // it back from GlobalData.Orientation.
                            GlobalData.Orientation[element.UniqueId] = GetOrientation(element,rotation);
                            CaptureStructuralFramingDtoIfNeeded(element, v);
                            GlobalData.Conversion[element.UniqueId] = ElementIdHelper.GetIdValue(element.Id);
                            GlobalData.Documents[element.UniqueId] = doc;
                            GlobalData.XYSlopes[element.UniqueId] = CalculateSlopes(element, RotateTransform ?? Transform.Identity);
                            GlobalData.ElementSlope[element.UniqueId] = Elevation(element, RotateTransform ?? Transform.Identity);
                            if(element is Duct||element is Pipe||element is CableTray)
                            {
                                GlobalData.ElementSlope[element.UniqueId] = Elevation(element, RotateTransform ?? Transform.Identity);
                            }
                            // Calculate OBB information including bounding boxes and START/END points
                            OBBSerializable obb = CreateOBBFromElement(element, doc.ActiveView, v,bbox);
                            if (obb != null)
                            {
                                GlobalData.ElementOBBs[element.UniqueId] = obb;
                            }
                        }

                    }
                    count++;
                    // The percentage uses integer division. For example, 3 of 8 elements gives 300
                    // / 8 = 37.
                    int percentage = count * 100 / total;
                    form.UpdateProgress(percentage, $"Simulating geometry...: {percentage} %");
                }
            }
            catch (Exception ex)
            {
                // Any failure in the element loop, including cancellation, ends the loop early.
                // Elements already stored stay in GlobalData.
                ReportPluginError(ex);
                MessageBox.Show("An error occurred while extracting elements:\n" + ex.Message+"---"+ex.StackTrace);
                InputOutput.Log("Exception in GetAllElements:\n" + ex.ToString());
            }
            finally
            {
                form.CloseForm();
            }
            InputOutput.Log("Elements in the model: " + GlobalData.ConnectedElements.Count);
            // This pass sees every category entry in GlobalData, including entries from earlier
            // runs or updates, not only those added above.
            foreach (var item in GlobalData.Categories)
            {
                if (token.IsCancellationRequested)
                {
                    throw new InvalidOperationException("User cancelled the operation.");
                }
                string uniqueId = item.Key;
                // For each Flex Duct that has a connection list, every non-blank UniqueId in that
                // list is forced to pinned. This overwrites values stored earlier and adds entries
                // for IDs not seen before.
                if(item.Value == "Flex Ducts" && GlobalData.ConnectedElements.ContainsKey(uniqueId))
                {
                    // Mark connected elements as pinned if the current element is a Flex Duct
                    var connectedElements = GlobalData.ConnectedElements[uniqueId].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var connectedElement in connectedElements)
                    {
                        if (!string.IsNullOrWhiteSpace(connectedElement))
                        {
                            GlobalData.IsPinned[connectedElement] = 1; // Mark as pinned
                        }
                    }
                }
            }

            // The count covers every pinned entry, not only those set by the Flex Duct pass.
            var pinnedCount = GlobalData.IsPinned.Count(kvp => kvp.Value == 1);
            InputOutput.Log($"Pinned elements connected to Flex Ducts: {pinnedCount}");
            // The category is removed from the shared GlobalData set, which may differ from the
            // relevantCategories parameter. Later calls that use the shared set will no longer
            // treat Flex Ducts as relevant.
            GlobalData.relevantCategories.Remove("Flex Ducts"); // Remove Flex Ducts category after processing
        }
        /// <summary>
        /// Builds the framing data object for an element by passing it and its transform to
        /// StructuralFramingGeometryUtility.CreateDto.
        /// </summary>
        public static StructuralFramingDto GetStructuralFramingDto(Element element, Transform transform)
        {
            return StructuralFramingGeometryUtility.CreateDto(element, transform);
        }
        /// <summary>
        /// The check is case-insensitive. It accepts the two named categories and any name
        /// containing "Truss", for example "Steel Truss Chords". A null or blank name gives false.
        /// </summary>
        public static bool IsStructuralFramingOrTrussCategory(string categoryName)
        {
            return string.Equals(categoryName, "Structural Framing", StringComparison.OrdinalIgnoreCase)
                || string.Equals(categoryName, "Structural Trusses", StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(categoryName)
                    && categoryName.IndexOf("Truss", StringComparison.OrdinalIgnoreCase) >= 0);
        }
        /// <summary>
        /// Stores the framing data for framing or truss elements and logs the points it found. The
        /// element's orientation must already be in GlobalData.Orientation; otherwise the
        /// dictionary lookup below throws.
        /// </summary>
        private static void CaptureStructuralFramingDtoIfNeeded(Element element, Transform transform)
        {
            if (element == null || !IsStructuralFramingOrTrussCategory(element.Category?.Name))
            {
                return;
            }

            StructuralFramingDto structuralFramingDto = GetStructuralFramingDto(element, transform);
            GlobalData.StructuralFramingsDto[element.UniqueId] = structuralFramingDto;
            InputOutput.Log($"{element.Category.Name} {element.UniqueId} captured {structuralFramingDto.CirculerCenterPoints.Count} circuler voids, {structuralFramingDto.RectangularPoints.Count} rectangular points, {structuralFramingDto.Lines.Count} lines, line radius {structuralFramingDto.LineRadius}, and line pass-through {structuralFramingDto.UseLinesAsPassThroughMembers}");
            foreach (var item in structuralFramingDto.CirculerCenterPoints)
            {
                InputOutput.Log($"Circuler Center Points {item.First.X} {item.First.Y} {item.First.Z} and {item.Second.X} {item.Second.Y} {item.Second.Z} with Radius {structuralFramingDto.Radius}");
            }
            foreach (var item in structuralFramingDto.RectangularPoints)
            {
                InputOutput.Log($"Rectangular Point {item.First.X} {item.First.Y} {item.First.Z} {item.Second.X} {item.Second.Y} {item.Second.Z}");
            }
            // Line order is set by the orientation letter: for "X", "Y" or "Z" the lines are
            // sorted by the matching coordinate of their first point. For any other value every
            // comparison is equal, so List.Sort gives no defined order.
            var framingOrientation = GlobalData.Orientation[element.UniqueId];
            // Sorting happens after the object is stored, and it changes the same Lines list held
            // in StructuralFramingsDto.
            structuralFramingDto.Lines.Sort((a, b) => 
            {
                if (framingOrientation == "X") return a.First.X.CompareTo(b.First.X);
                if (framingOrientation == "Y") return a.First.Y.CompareTo(b.First.Y);
                if (framingOrientation == "Z") return a.First.Z.CompareTo(b.First.Z);
                return 0;
            });
            foreach (var line in structuralFramingDto.Lines)
            {
                    InputOutput.Log($"Line starts at {line.First.X} {line.First.Y} {line.First.Z} and ends at {line.Second.X} {line.Second.Y} {line.Second.Z}");
            }
        }

        /// <summary>
        /// Checks that a six-value box is usable and returns a copy with min and max swapped on any
        /// axis where they are reversed. For example, {5,0,0,1,2,3} becomes {1,0,0,5,2,3}. It fails
        /// on null, on a length other than 6, or on NaN or infinite values.
        /// </summary>
        private static bool TryNormalizeBoundingBox(double[] source, out double[] normalized, string label)
        {
            normalized = null;
            if (source == null || source.Length != 6)
            {
                InputOutput.Log($"[{nameof(TryNormalizeBoundingBox)}] Invalid {label} bounds. Expected 6 values.");
                return false;
            }

            if (source.Any(value => double.IsNaN(value) || double.IsInfinity(value)))
            {
                InputOutput.Log($"[{nameof(TryNormalizeBoundingBox)}] {label} bounds contain non-finite values.");
                return false;
            }

            // The source array is left as it is. The normalized values go into a new array.
            normalized = new double[6];
            for (int axis = 0; axis < 3; axis++)
            {
                normalized[axis] = Math.Min(source[axis], source[axis + 3]);
                normalized[axis + 3] = Math.Max(source[axis], source[axis + 3]);
            }

            return true;
        }

        /// <summary>
        /// Reads the section box from GlobalData.SectionBoxBbox into the same six-value order used
        /// for element boxes. It fails if the dictionary is missing, or if any of the six keys is
        /// absent or not finite.
        /// </summary>
        private static bool TryGetSectionBoxBoundingBox(out double[] sectionBoxBbox)
        {
            sectionBoxBbox = null;
            if (GlobalData.SectionBoxBbox == null)
            {
                InputOutput.Log($"[{nameof(TryGetSectionBoxBoundingBox)}] Section box bounds are not initialized.");
                return false;
            }

            string[] requiredKeys = { "MinX", "MinY", "MinZ", "MaxX", "MaxY", "MaxZ" };
            foreach (string key in requiredKeys)
            {
                if (!GlobalData.SectionBoxBbox.TryGetValue(key, out double value))
                {
                    InputOutput.Log($"[{nameof(TryGetSectionBoxBoundingBox)}] Missing section box bound '{key}'.");
                    return false;
                }

                if (double.IsNaN(value) || double.IsInfinity(value))
                {
                    InputOutput.Log($"[{nameof(TryGetSectionBoxBoundingBox)}] Section box bound '{key}' is not finite.");
                    return false;
                }
            }

            // The keys are read again by indexer here. That is only safe because the loop above
            // has already confirmed that each key exists.
            sectionBoxBbox = new[]
            {
                GlobalData.SectionBoxBbox["MinX"],
                GlobalData.SectionBoxBbox["MinY"],
                GlobalData.SectionBoxBbox["MinZ"],
                GlobalData.SectionBoxBbox["MaxX"],
                GlobalData.SectionBoxBbox["MaxY"],
                GlobalData.SectionBoxBbox["MaxZ"]
            };
            return true;
        }

        /// <summary>
        /// Both arrays must already be normalized.
        /// </summary>
        private static bool AreBoundingBoxesIntersecting(double[] first, double[] second)
        {
            for (int axis = 0; axis < 3; axis++)
            {
                // Uses strict overlap: boxes that only touch on a face count as not intersecting.
                // For example, X spans 0–10 and 10–20 give false. A box with zero size on an axis
                // never intersects.
                if (first[axis + 3] <= second[axis] || second[axis + 3] <= first[axis])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Containment includes the boundary. With a container spanning 0–10 on every axis, a
        /// candidate spanning 0–10 is contained, and one spanning 0–11 on X is not.
        /// </summary>
        private static bool IsBoundingBoxFullyContained(double[] container, double[] candidate)
        {
            bool fullyContained = true;
            for (int axis = 0; axis < 3; axis++)
            {
                if (!(container[axis] <= candidate[axis] && container[axis + 3] >= candidate[axis + 3]))
                {
                    fullyContained = false;
                    break;
                }
            }

            return fullyContained;
        }

        /// <summary>
        /// Returns true only when the element box crosses the section box boundary, meaning it
        /// overlaps the box but is not fully inside it. Bad input or any exception gives false.
        /// </summary>
        private bool IsIntersectsWithSectionBox(double[] sectionBoxBbox, double[] bbox)
        {
            try
            {
                if (!TryNormalizeBoundingBox(sectionBoxBbox, out double[] normalizedSectionBox, "section box") ||
                    !TryNormalizeBoundingBox(bbox, out double[] normalizedElementBbox, "element"))
                {
                    return false;
                }

                bool intersects = AreBoundingBoxesIntersecting(normalizedSectionBox, normalizedElementBbox);
                bool fullyContained = IsBoundingBoxFullyContained(normalizedSectionBox, normalizedElementBbox);

                // For example, with a section box of 0–10 on each axis, an element spanning 5–15
                // on X gives true, and one spanning 2–8 gives false because it is fully inside.
                return intersects && !fullyContained;
            }
            catch (Exception ex)
            {
                InputOutput.Log($"[{nameof(IsIntersectsWithSectionBox)}] Failed to evaluate section box intersection: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the element box overlaps the section box and lies entirely within
        /// it. Because overlap is strict, an element with zero size on any axis is never reported
        /// as contained.
        /// </summary>
        private bool IsFullyContainedWithSectionBox(double[] sectionBoxBbox, double[] bbox)
        {
            try
            {
                if (!TryNormalizeBoundingBox(sectionBoxBbox, out double[] normalizedSectionBox, "section box") ||
                    !TryNormalizeBoundingBox(bbox, out double[] normalizedElementBbox, "element"))
                {
                    return false;
                }
                bool intersects = AreBoundingBoxesIntersecting(normalizedSectionBox, normalizedElementBbox);
                bool fullyContained = IsBoundingBoxFullyContained(normalizedSectionBox, normalizedElementBbox);

                return intersects && fullyContained;
            }
            catch (Exception ex)
            {
                InputOutput.Log($"[{nameof(IsIntersectsWithSectionBox)}] Failed to evaluate section box intersection: {ex}");
                return false;
            }
        }

        //Update the global data of a single element whenever any modification happens to it
        public static void UpdateElementInGlobalData
            (string elementId, Document doc, HashSet<string> relevantCategories, Transform RotateTransform, Dictionary<Document, Transform> Instances)
        {
            try
            {
                // A null document only logs and returns, so the caller receives no error.
                if (doc == null)
                {
                    InputOutput.Log("Document not found in UpdateElementInGlobalData: " + elementId);
                    return; // Exit if document not found
                }
                Element element = doc.GetElement(elementId);
                // The lookup result is passed through ResolveInsulationToHostElement before any
                // checks. The entries below are keyed by the UniqueId of the element returned,
                // which can differ from elementId.
                element = ResolveInsulationToHostElement(element);
                if (element == null)
                {
                    InputOutput.Log("Element not found in UpdateElementInGlobalData: " + elementId);
                    return; // Exit if element not found
                }
                // Unlike the bulk pass, this path does not check the section box and does not
                // merge logical connections. It also overwrites the pinned flag instead of keeping
                // an existing value.
                if (element != null && element.Category != null && relevantCategories.Contains(element.Category.Name))
                {
                    GlobalData.BaseModelElements.Add(element.UniqueId);
                    GlobalData.BaseFileDeConversion[ElementIdHelper.GetIdValue(element.Id)] = element.UniqueId;

                    GlobalData.IsPinned[element.UniqueId]= element.Pinned == true ? 1 : 0; // Store pinned state
                    double[] bbox = GetBoundingBox2(element,RotateTransform);
                    // Same sentinel convention as the bulk pass: a failed box leaves only the
                    // base-model and pinned entries updated.
                    if (!(bbox[0] == double.MaxValue))
                    {
                        GlobalData.Coordinates[element.UniqueId] = new Dictionary<string, double>
                                                {
                                                    { "MinX", bbox[0] },
                                                    { "MinY", bbox[1] },
                                                    { "MinZ", bbox[2] },
                                                    { "MaxX", bbox[3] },
                                                    { "MaxY", bbox[4] },
                                                    { "MaxZ", bbox[5] }
                                                };
                        var totoal = GlobalData.Coordinates.Count;
                        InputOutput.Log(totoal.ToString());

                        GlobalData.InsulationThickness[element.UniqueId] = GetInsulationThickness(element);
                        // The connection list from this call replaces the stored string outright,
                        // so any logical connections merged into it earlier are dropped for this
                        // element.
                        GlobalData.ConnectedElements[element.UniqueId] = GetConnectedElements(doc, element);

                        var connectorDtos = GetConnectorDtos(element);
                        if (connectorDtos.Count > 0)
                        {
                            GlobalData.ElementConnectors[element.UniqueId] = connectorDtos;
                        }

                        GlobalData.Categories[element.UniqueId] = GetCategoryName(element);
                        GlobalData.Orientation[element.UniqueId] = GetOrientation(element,RotateTransform);
                        GlobalData.Conversion[element.UniqueId] = ElementIdHelper.GetIdValue(element.Id);
                        GlobalData.Documents[element.UniqueId] = doc;
                        GlobalData.XYSlopes[element.UniqueId] = CalculateSlopes(element, RotateTransform??Transform.Identity);
                        GlobalData.ElementSlope[element.UniqueId] = Elevation(element, RotateTransform ?? Transform.Identity);
                        if (element is Duct || element is Pipe || element is CableTray)
                        {
                            GlobalData.ElementSlope[element.UniqueId] = Elevation(element, RotateTransform ?? Transform.Identity);
                        }
                        // Calculate OBB information including bounding boxes and START/END points
                        Transform instanceTransform = Instances.ContainsKey(element.Document) ? Instances[element.Document] : Transform.Identity;
                        // The instance transform is applied first and RotateTransform second, as
                        // in the bulk pass. Here RotateTransform is a parameter and is used
                        // without an identity fallback.
                        Transform computedTransform = RotateTransform.Multiply(instanceTransform);
                        // This call comes after Orientation is written above, which
                        // CaptureStructuralFramingDtoIfNeeded requires.
                        CaptureStructuralFramingDtoIfNeeded(element, computedTransform);
                        OBBSerializable obb = CreateOBBFromElement(element, doc.ActiveView, computedTransform, bbox);
                        if (obb != null)
                        {
                            GlobalData.ElementOBBs[element.UniqueId] = obb;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                InputOutput.Error("Exception in UpdateElementInGlobalData: " + ex.Message);
                InputOutput.Error("Exception in UpdateElementInGlobalData: " + ex.StackTrace);
                // Errors are logged and then rethrown as a plain Exception carrying only the
                // message. The original stack trace goes only to the log.
                throw new Exception("Exception in UpdateElementInGlobalData: " + ex.Message);
            }

        }
        /// <summary>
        /// Rebuilds the disjoint-set grouping of MEP elements from scratch out of
        /// GlobalData.ConnectedElements. Connected MEP elements end up in the same set. Errors are
        /// logged and not rethrown.
        /// </summary>
        public static void RebuiltElementDsu()
        {
            try
            {
                // The rebuild holds GlobalData.Gate, so code that locks the same object never sees
                // a partly built set.
                lock (GlobalData.Gate)
                {
                    GlobalData.ElementDsu = new Dsu<string>(null);

                    foreach (string elementID in GlobalData.ConnectedElements.Keys)
                    {
                        // Non-MEP keys are skipped entirely. Non-MEP neighbours are skipped below,
                        // so a non-MEP element never joins or links any group.
                        if (!RevitPlugin.features.WizardIntegration.IsMEPCategoryElement(elementID))
                        {
                            continue;
                        }

                        GlobalData.ElementDsu.Add(elementID);

                        // The list is split without removing empty entries. Blank pieces from
                        // leading, trailing or doubled semicolons are dropped by the check below,
                        // as are self-references.
                        var connectedElements = GlobalData.ConnectedElements[elementID].Split(';');
                        foreach (var connectedElement in connectedElements)
                        {
                            if (string.IsNullOrWhiteSpace(connectedElement) || string.Equals(elementID, connectedElement))
                            {
                                continue;
                            }

                            if (!RevitPlugin.features.WizardIntegration.IsMEPCategoryElement(connectedElement))
                            {
                                continue;
                            }

                            GlobalData.ElementDsu.Add(connectedElement);
                            // Each neighbour is added before the union. An ID can be added more
                            // than once, once as a key and again as someone's neighbour.
                            GlobalData.ElementDsu.Union(elementID, connectedElement);
                        }
                    }
                }
                // Publishing happens after the lock is released, with the rebuilt set already in
                // place.
                ErrorLogStore.RefreshAndPublish(GlobalData.HostDoc, false);
            }
            catch (Exception ex)
            {
                InputOutput.Error("Exception in RebuiltElementDsu: " + ex.Message);
                InputOutput.Error("Exception in RebuiltElementDsu: " + ex.StackTrace);
            }
        }
        /// <summary>
        /// Computes an element's box in millimetres from the tessellated edges of all its solids,
        /// at fine detail with non-visible geometry included. If there are no solids or any step
        /// throws, it returns six double.MaxValue values, the sentinel that callers test in slot 0.
        /// </summary>
        public static double[] GetBoundingBox(Element element)
        {
            Options options = new Options
            {
                ComputeReferences = true,
                IncludeNonVisibleObjects = true,
                DetailLevel = ViewDetailLevel.Fine
            };

            List<Solid> solids = new List<Solid>();

            // Get the geometry of the element
            GeometryElement geomElem = element.get_Geometry(options);

            if (geomElem != null)
            {
                // Collect all solids from the geometry recursively
                CollectSolids(geomElem, solids);
            }

            // A solid with no faces adds no points. If every solid is like that, Min throws on the
            // empty lists and the catch turns this into the sentinel result.
            if (solids.Count > 0)
            {
                try
                {
                    // Collect the X, Y and Z coordinates of all vertices
                    List<double> vertexXCoordinates = new List<double>();
                    List<double> vertexYCoordinates = new List<double>();
                    List<double> vertexZCoordinates = new List<double>();

                    // Iterate through each solid to calculate the bounding box
                    foreach (Solid solid in solids)
                    {
                        foreach (Face face in solid.Faces)
                        {
                            foreach (EdgeArray edgeArray in face.EdgeLoops)
                            {
                                foreach (Edge edge in edgeArray)
                                {
                                    // Only edge tessellation points are sampled, so a face bulging
                                    // beyond its edges is not covered by the box.
                                    foreach (XYZ xyz in edge.Tessellate())
                                    {
                                        vertexXCoordinates.Add(xyz.X);
                                        vertexYCoordinates.Add(xyz.Y);
                                        vertexZCoordinates.Add(xyz.Z);
                                    }
                                }
                            }
                        }
                    }

                    // Calculate the minimum and maximum coordinates in millimetres
                    double MinX = vertexXCoordinates.Min() * 304.8;
                    // Revit internal lengths are in feet, and multiplying by 304.8 gives
                    // millimetres. For example, 2.5 ft becomes 762 mm.
                    double MaxX = vertexXCoordinates.Max() * 304.8;
                    double MinY = vertexYCoordinates.Min() * 304.8;
                    double MaxY = vertexYCoordinates.Max() * 304.8;
                    double MinZ = vertexZCoordinates.Min() * 304.8;
                    double MaxZ = vertexZCoordinates.Max() * 304.8;


                    // Return the result as double[]
                    return new double[] { MinX, MinY, MinZ, MaxX, MaxY, MaxZ };
                }
                catch (Exception)
                {
                    // Fall back to double.MaxValue if any error occurs
                }
            }
            // Return defaults if no solids or error occurred
            return new double[] { double.MaxValue, double.MaxValue, double.MaxValue, double.MaxValue, double.MaxValue, double.MaxValue };
        }


    }
}
