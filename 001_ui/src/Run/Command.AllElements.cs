/*
 * Finds the dominant plan direction of ducts, pipes and cable trays in the main Revit model and
 * its loaded links, and records per-element data for the main model in shared GlobalData
 * dictionaries keyed by UniqueId. AllElements and AllElements_Without_Filter build a 180-bin
 * histogram of element directions, pick the most common direction or an axial mean, and return a
 * rotation about Z that turns that direction onto the X axis. GetAllElements_without_filter then
 * uses the instance RotateTransform and a per-document transform map to store bounding boxes,
 * orientations, slopes, connectors and OBBs for main-model elements. Afterwards it marks every
 * element connected to a flex duct as pinned. Cancellation is signalled through the token by
 * throwing InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitPlugin.UI.Views.Samroc.helpers;
using static Run.InputOutput;
using MessageBox = System.Windows.Forms.MessageBox;
using Document = Autodesk.Revit.DB.Document;
using Element = Autodesk.Revit.DB.Element;

namespace Run
{
    public partial class Command : IExternalCommand, IExternalCommandAvailability
    {
       /// <summary>
       /// Fills the shared GlobalData maps for elements of the main document whose category name is
       /// in relevantCategories; linked documents are handed to
       /// ReadAllDetailsFromLinkedDocument_without_filter. Instances maps each document to its link
       /// transform and is used both for the model-to-global transform of links and for the
       /// combined OBB transform. The method ends by forcing IsPinned to 1 for everything connected
       /// to a flex duct.
       /// </summary>
       public void GetAllElements_without_filter(Document doc, HashSet<string> relevantCategories, Dictionary<Document, Autodesk.Revit.DB.Transform> Instances, CancellationToken token)
        {
            Log("Hello inside the getallelements");
            // The wall, pipe, floor and ceiling fetches read GlobalData.DocList, not the doc
            // argument, so they see whatever documents that shared list holds at this point.
            fetchWalls_without_filter(GlobalData.DocList, Instances);
            getImmovablePipes(GlobalData.DocList);
            fetchFloors_without_filter(GlobalData.DocList, Instances);
            fetchCeilings_without_filter(GlobalData.DocList, Instances);
            // Setting GlobalData.Branching to int.MaxValue turns off the linked-model pass
            // entirely; the main-document loop below still runs.
            if (GlobalData.Branching != int.MaxValue)
            {
                // ✅ Process Linked Models' Elements (Without a Filter)
                foreach (RevitLinkInstance linkInstance in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)))
                {
                    if (token.IsCancellationRequested)
                        throw new InvalidOperationException("User cancelled the operation.");
                    Document linkedDoc = linkInstance.GetLinkDocument();
                    // GetLinkDocument gives null for a link that isn't loaded, and such links are
                    // skipped.
                    if (linkedDoc == null) continue;

                    Autodesk.Revit.DB.Transform linkTransform = linkInstance.GetTotalTransform();
                    InputOutput.Log("This document is " + linkedDoc.Title);
                    InputOutput.Log(linkTransform.BasisX?.ToString() + " " + linkTransform.BasisY?.ToString() + " " + linkTransform.BasisZ?.ToString() + " " + linkTransform.Origin?.ToString());
                    // The raw total transform is only logged; the transform actually passed on
                    // comes from GetModelToGlobalTransform, which combines RotateTransform and the
                    // Instances map for this linked document.
                    linkTransform = GetModelToGlobalTransform(linkedDoc, RotateTransform, Instances);
                    ReadAllDetailsFromLinkedDocument_without_filter(linkedDoc, relevantCategories, linkTransform);
                }
            }

            // ✅ Process Main Document Elements (Without Filter)
            FilteredElementCollector collector = new FilteredElementCollector(doc).WhereElementIsNotElementType();

            // The form is created outside the try so that the finally block can always close it,
            // including after a cancellation or an error.
            ElementProgressBarForm progressBar = ShowElementProgressBar();

            try
            {
                // Get collection count
                int totalElements = collector.Count();
                // Count() walks the whole collector once before the foreach walks it again;
                // totalElements is at least 1 whenever the loop body runs, so the percentage
                // division below can't divide by zero.
                int processedElements = 0;

                foreach (Element element in collector)
                {
                    if (token.IsCancellationRequested)
                        throw new InvalidOperationException("User cancelled the operation.");

                    // Check if element is of a relevant category
                    if (element != null && element.Category != null && relevantCategories.Contains(element.Category.Name))
                    {
                        // Extract global coordinates
                        var globalCoordinates2 = GetBoundingBox2(element, RotateTransform);

                        // Elements reported outside the global section box are dropped before any
                        // GlobalData entry is written, so they never appear in IsPinned or the
                        // base-model sets.
                        if (HubarocHelpers.IsElementOutsideGlobalSectionBox(element))
                            continue;            // SKIP

                        // --------------------------------------------------
                        // Cache pinned state  (needed for main‑document rule)
                        // --------------------------------------------------
                        if (!GlobalData.IsPinned.ContainsKey(element.UniqueId))
                            GlobalData.IsPinned[element.UniqueId] = element.Pinned ? 1 : 0;

                        // ---- BASE‑model flag (we are still inside the Doc loop)
                        GlobalData.BaseModelElements.Add(element.UniqueId);
                        // Both base-model records are written before the bounding-box check below,
                        // so an element with no usable box is still known as a base-model element
                        // even though it gets no geometry data.
                        GlobalData.BaseFileDeConversion[element.Id.GetIdValue()] = element.UniqueId;


                        // If we successfully extracted a bounding box
                        if (globalCoordinates2[0] != double.MaxValue)
                        {

                            // Only elements whose GetBoundingBox2 result doesn't carry the
                            // double.MaxValue marker in slot 0 get here. The six slots are read as
                            // MinX, MinY, MinZ, MaxX, MaxY and MaxZ in that order.
                            long Id = element.Id.GetIdValue();

                            InputOutput.Log(Id.ToString() + " " + element.UniqueId);

                            // Each of these maps is overwritten per UniqueId, so running this
                            // method twice on the same model keeps the latest values rather than
                            // adding duplicates.
                            GlobalData.InsulationThickness[element.UniqueId] = GetInsulationThickness(element);

                            GlobalData.Coordinates[element.UniqueId] = new Dictionary<string, double>
                            {
                                {  "MinX", globalCoordinates2[0]  },
                                {  "MinY", globalCoordinates2[1]  },
                                {  "MinZ", globalCoordinates2[2]  },
                                {  "MaxX", globalCoordinates2[3]  },
                                {  "MaxY", globalCoordinates2[4]  },
                                {  "MaxZ", globalCoordinates2[5]  },
                            };


                            // ✅ Find connected elements without filter
                            GlobalData.ConnectedElements[element.UniqueId] = GetConnectedElements(doc, element);

                            // The connector map gets an entry only when at least one connector DTO
                            // comes back; elements without connectors have no key in
                            // ElementConnectors at all.
                            var connectorDtos = GetConnectorDtos(element);
                            if (connectorDtos.Count > 0)
                            {
                                GlobalData.ElementConnectors[element.UniqueId] = connectorDtos;

                                // Detailed connector logging runs only for the one element whose
                                // UniqueId equals this literal; every other element is stored
                                // without extra log lines.
                                if (element.UniqueId == "8b0fa4f8-8ade-4c74-8f3c-a5397c74f8d9-0037fff3")
                                {
                                    InputOutput.Log($"[ConnectorExport] {element.UniqueId} captured {connectorDtos.Count} connectors.");
                                    foreach (var connectorDto in connectorDtos)
                                    {
                                        InputOutput.Log(
                                            $"[ConnectorExport] Dir=({connectorDto.Direction[0]}, {connectorDto.Direction[1]}, {connectorDto.Direction[2]}), Targets={string.Join(";", connectorDto.ConnectedElementIds)}");
                                    }
                                }
                            }

                            // ✅ Store Category and Orientation
                            GlobalData.Categories[element.UniqueId] = GetCategoryName(element);
                            GlobalData.Orientation[element.UniqueId] = GetOrientation(element, RotateTransform);
                            GlobalData.Conversion[element.UniqueId] = element.Id.GetIdValue();
                            GlobalData.Documents[element.UniqueId] = doc;

                            // Both slope values fall back to the identity transform when
                            // RotateTransform is null.
                            GlobalData.XYSlopes[element.UniqueId] = CalculateSlopes(element, RotateTransform ?? Autodesk.Revit.DB.Transform.Identity);
                            GlobalData.ElementSlope[element.UniqueId] = Elevation(element, RotateTransform ?? Autodesk.Revit.DB.Transform.Identity);
                            if (element is Autodesk.Revit.DB.Mechanical.Duct)
                                GlobalData.ElementSlope[element.UniqueId] = Elevation(element, RotateTransform ?? Autodesk.Revit.DB.Transform.Identity);
                            if (element is Autodesk.Revit.DB.Plumbing.Pipe)
                                GlobalData.ElementSlope[element.UniqueId] = Elevation(element, RotateTransform ?? Autodesk.Revit.DB.Transform.Identity);
                            if (element is Autodesk.Revit.DB.Electrical.CableTray)
                                GlobalData.ElementSlope[element.UniqueId] = Elevation(element, RotateTransform ?? Autodesk.Revit.DB.Transform.Identity);

                            // 1. Get the document's transform (use Transform.Identity if not found)
                            Autodesk.Revit.DB.Transform linkTransform = Instances.ContainsKey(element.Document)
                                ? Instances[element.Document]
                                : Autodesk.Revit.DB.Transform.Identity;

                            // 2. Combine the global rotation with the document-specific transform
                            //    (order matters: apply the instance transform first, then the global rotation)
                            Autodesk.Revit.DB.Transform combinedTransform = RotateTransform.Multiply(linkTransform);

                            // 3. Create the OBB with the combined transform
                            var combinedOBB = CreateOBBFromElement(element, doc.ActiveView, combinedTransform, globalCoordinates2);
                            // CreateOBBFromElement may return null, and then no OBB entry is
                            // stored, so ElementOBBs can hold fewer keys than Coordinates.
                            if (combinedOBB != null)
                                GlobalData.ElementOBBs[element.UniqueId] = combinedOBB;


                        }
                    }

                    // **Update progress bar after each element is processed**
                    processedElements++; // Increment the counter
                    // Integer percentage, truncated toward zero; for example, 3 of 8 elements
                    // gives 300 / 8 = 37. The counter also advances for skipped and irrelevant
                    // elements, so the bar still reaches 100.
                    int progress = (processedElements * 100) / totalElements;
                    progressBar.UpdateProgress(progress, $"Simulating geometry...: {(processedElements * 100) / totalElements} %");

                }

            }
            catch (Exception ex)
            {
                // Cancellation arrives as the InvalidOperationException thrown above, and it is
                // rethrown only when the token really is cancelled. Any other error shows a
                // message box and the method goes on to the flex-duct pass with whatever was
                // gathered so far.
                if (token.IsCancellationRequested) throw;
                MessageBox.Show(ex.Message);
            }
            finally
            {
                // **Ensure progress bar closes once all elements are processed**
                progressBar.CloseForm();
            }

            Log("Elements in the model: " + GlobalData.ConnectedElements.Count);

            // Every entry in the shared GlobalData.Categories map is checked, not only those added
            // by the loop above.
            foreach (var kvp in GlobalData.Categories)
            {
                string elementId = kvp.Key;

                if (kvp.Value == "Flex Ducts" && GlobalData.ConnectedElements.ContainsKey(elementId))
                {
                    // ConnectedElements holds one semicolon-separated string per element. For
                    // example, "a;;b" splits to "a" and "b", and the whitespace check then drops
                    // tokens that are only spaces.
                    var connectedIds = GlobalData.ConnectedElements[elementId].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var connectedId in connectedIds)
                    {
                        if(!string.IsNullOrWhiteSpace(connectedId))
                            GlobalData.IsPinned[connectedId] = 1;
                    }
                }
            }

            // This counts every IsPinned entry equal to 1, including elements that were pinned in
            // the model itself, not only those set by the flex-duct pass.
            int pinnedActualElements = GlobalData.IsPinned.Count(kvp => kvp.Value == 1);
            Log("Pinned elements connected to Flex Ducts: " + pinnedActualElements);

            // Only the shared GlobalData.relevantCategories set loses "Flex Ducts"; the
            // relevantCategories argument used in the loop is left as it is.
            GlobalData.relevantCategories.Remove("Flex Ducts");

        }

        /// <summary>
        /// Works out the dominant plan angle of duct, pipe and cable-tray elements whose boxes meet
        /// the filter, in the main and loaded linked documents. It stores the angle text in
        /// GlobalData.formattedAngle and returns a rotation about Z by the negative of that angle.
        /// Any exception, including cancellation, is caught: foundError is set and the identity
        /// transform is returned.
        /// </summary>
        public static Autodesk.Revit.DB.Transform AllElements(Document doc, BoundingBoxIntersectsFilter filter, CancellationToken token, ref bool foundError)
        {
            try
            {

                // ✅ Define categories of interest
                HashSet<string> relevantCategories = new HashSet<string>
                {
                    "Ducts",
                    "Pipes",
                    "Cable Trays"
                };

                // ✅ Identify all linked Revit documents
                List<Document> allDocumentsArray = new List<Document>();
                // The main document comes first and is mapped to the identity transform, so its
                // filter box is used unchanged.
                allDocumentsArray.Add(doc); // Process main document

                FilteredElementCollector linkedInstances = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance));
                Dictionary<Document, Autodesk.Revit.DB.Transform> Instances = new Dictionary<Document, Autodesk.Revit.DB.Transform>();

                // Initialize transform for main document (no transformation)
                Instances[doc] = Autodesk.Revit.DB.Transform.Identity;

                // ✅ Store transformations for linked documents
                foreach (RevitLinkInstance linkInstance in linkedInstances)
                {
                    if (token.IsCancellationRequested)
                        throw new InvalidOperationException("User cancelled the operation.");
                    Document linkedDoc = linkInstance.GetLinkDocument();

                    // Unloaded links are left out of both the list and the map, so every later
                    // Instances[linkedDoc] lookup finds a key. If two link instances share one
                    // linked document, the list holds it twice and both passes use the transform
                    // of the last instance stored.
                    if (linkedDoc != null) // Ensure the link is valid
                    {
                        Autodesk.Revit.DB.Transform linkTransform = linkInstance.GetTotalTransform();
                        Instances[linkedDoc] = linkTransform;
                        allDocumentsArray.Add(linkedDoc);
                    }
                }

                // ✅ Initialize angle count dictionary for angles from 0 to 179 degrees
                Dictionary<int, long> angleCount = new Dictionary<int, long>();
                for (int i = 0; i <= 179; i++)
                {
                    if (token.IsCancellationRequested)
                        throw new InvalidOperationException("User cancelled the operation.");
                    angleCount[i] = 0;
                }

                // ✅ Iterate through documents (main + linked)
                foreach (Document linkedDoc in allDocumentsArray)
                {
                    if (token.IsCancellationRequested)
                        throw new InvalidOperationException("User cancelled the operation.");
                    Autodesk.Revit.DB.Transform transform = Instances[linkedDoc];
                    // The total transform maps link coordinates into the host; its inverse moves
                    // the host-space filter box into the linked document's own coordinates, so the
                    // intersects filter matches that document's elements.
                    transform = transform.Inverse; // Apply transformation to align coordinates properly

                    // ✅ Create a bounding box filter to optimize element retrieval
                    BoundingBoxIntersectsFilter boundingBox = new BoundingBoxIntersectsFilter(TransformOutlineTo(filter.GetBoundingBox(), transform,1e-9));

                    // ✅ Collect relevant elements with optimized filter
                    FilteredElementCollector collector = new FilteredElementCollector(linkedDoc)
                        .WhereElementIsNotElementType()
                        .WherePasses(boundingBox);

                    foreach (Element element in collector)
                    {
                        if (token.IsCancellationRequested)
                            throw new InvalidOperationException("User cancelled the operation.");

                        // ✅ Process only relevant categories
                        if (element != null && element.Category != null && relevantCategories.Contains(element.Category.Name))
                        {

                            long Id = element.Id.GetIdValue();

                            InputOutput.Log(Id.ToString() + " " + element.Category.Name);

                            // Returns degrees in [0, 360), or 1000 for elements that are near
                            // vertical or have no location curve; such elements add nothing to the
                            // histogram.
                            double angle1 = GetElementDirectionAngleToXAxis(element); // Get element direction angle

                            InputOutput.Log(angle1.ToString());

                            if (angle1 != 1000)
                            {
                                int cc = 0;
                                // Folds a direction and its reverse into one bin. For example,
                                // 270.4 becomes 90.4 and rounds to key 90. The value 359.6 rounds
                                // to 360, drops to 179.6, still rounds to 180, drops again to
                                // -0.4, and lands in bin 0. The loop stops after 10 passes.
                                while (Math.Round(angle1) >= 180 && cc < 10)
                                {
                                    angle1 -= 180;
                                    cc++;
                                    if (token.IsCancellationRequested)
                                        throw new InvalidOperationException("User cancelled the operation.");
                                }

                                // Skip any invalid angles
                                if (double.IsNaN(angle1) || double.IsInfinity(angle1) || Math.Round(angle1) >= 180)
                                {
                                    InputOutput.Log($"Skipping problematic angle: {angle1} for element {element.Id.GetIdValue()}");
                                    continue;
                                }

                                // After the guard, the rounded value is in 0..179, so the key
                                // always exists in angleCount. Math.Round uses banker's rounding,
                                // so 44.5 goes to bin 44.
                                int angleKey = (int)Math.Round(angle1);
                                InputOutput.Log(angleKey.ToString());
                                angleCount[angleKey]++; // Update angle frequency count
                            }
                        }
                    }
                }

                InputOutput.Log("Hello");

                // ✅ Identify the most frequent angle
                int selectedAngle = 0;
                // The strict comparison keeps the lowest angle among equal counts. With no counted
                // elements, every bin is 0, so selectedAngle stays 0 and maxCount becomes 0.
                int maxCount = int.MinValue;


                // Determine initial angle
                for (int i = 0; i <= 179; i++)
                {
                    if (angleCount[i] > maxCount)
                    {
                        maxCount = (int)angleCount[i];
                        selectedAngle = i;
                    }
                }

                double finalAngle;
                // When the model is flagged as north-south aligned, the plain mode bin is used and
                // the mean below is skipped.
                if(GlobalData.IsNorthSouthAligned)
                {
                    finalAngle = selectedAngle;
                }
                else
                {
                    // Directions are axial, so 1° and 179° are nearly the same line; doubling each
                    // angle before the vector sum makes them average to 0° instead of 90°. Each
                    // bin is weighted by its count.
                    double sumCos = 0.0;
                    double sumSin = 0.0;
                    int totalCount = 0;
                    foreach (var kvp in angleCount)
                    {
                        if (kvp.Value > 0)
                        {
                            double theta = kvp.Key * Math.PI / 180.0; // to radians
                            sumCos += kvp.Value * Math.Cos(2 * theta);
                            sumSin += kvp.Value * Math.Sin(2 * theta);
                            totalCount += (int)kvp.Value;
                        }
                    }

                    // 2. Compute meanTheta (average angle in 2θ space)
                    double meanTheta = 0.0;
                    if (totalCount > 0)
                    {
                        // Atan2 of the doubled sums is halved to return to axial space, then
                        // shifted into [0, π). For example, equal counts at 10° and 20° give a
                        // doubled mean of 30°, so meanAngle is 15°.
                        double meanAngle = 0.5 * Math.Atan2(sumSin, sumCos);
                        if (meanAngle < 0) meanAngle += Math.PI; // keep in [0, π)
                        meanTheta = meanAngle * 180.0 / Math.PI;  // convert back to degrees
                    }

                    // This is the share of all counted elements that fall in the mode bin; with
                    // nothing counted it is taken as 1.0, so the mode (bin 0) is used.
                    double meanFilteredMode = (totalCount > 0)
                            ? maxCount / (double)totalCount
                            : 1.0;

                    // The mode wins when it holds at least 60% of elements. For example, 70 of 100
                    // in bin 30 gives 0.7 and a result of 30; 50 of 100 gives 0.5 and the axial
                    // mean is used instead.
                    finalAngle = meanFilteredMode >= 0.6 ? selectedAngle: meanTheta;

                }
                    
               

                // Adjust the angle to be within the 0-90 degree range
                for (int i = 0; finalAngle - 90 >= 0 && i < 10; finalAngle -= 90, i++) ;

                // Ensure angle is valid before storing it
                if (double.IsNaN(finalAngle) || double.IsInfinity(finalAngle))
                {
                    InputOutput.Log("Warning: selectedAngle is invalid, using 0 degrees");
                    finalAngle = 0;
                }

                // finalAngle has been folded by repeated 90° steps, at most 10, so perpendicular
                // runs count as the same grid; for example, 135 becomes 45. It is then written
                // with two decimals and a degree sign, as in "45.00°".
                GlobalData.formattedAngle = $"{finalAngle:F2}°";
                // The angle is negated so that the rotation brings the dominant direction onto X.
                // For example, a 30° run is turned by -30° about the Z axis through the origin.
                double angleRadians = -finalAngle * (Math.PI / 180.0);

                // Create a rotation transformation
                Autodesk.Revit.DB.Transform rotation = Autodesk.Revit.DB.Transform.CreateRotation(XYZ.BasisZ, angleRadians);

                return rotation;
            }
            catch (Exception ex)
            {

                // Log and continue processing
                foundError = true;
                InputOutput.Log("Error in AllElements method:\n" + ex);
                // Callers detect failure through foundError; the identity return keeps the model
                // unrotated.
                return Autodesk.Revit.DB.Transform.Identity;
            }
        }

        /// <summary>
        /// Same angle estimate as AllElements, but over every element of the main and loaded linked
        /// documents, with no bounding-box filter. There is no try/catch here, so cancellation and
        /// any other exception reach the caller, and the histogram setup doesn't check the token.
        /// </summary>
        public Autodesk.Revit.DB.Transform AllElements_Without_Filter(Document doc, CancellationToken token)
        {
           
            // ✅ Define categories of interest
            HashSet<string> relevantCategories = new HashSet<string>
                {
                    "Ducts",
                    "Pipes",
                    "Cable Trays"
                };

            // ✅ Identify all linked Revit documents
            List<Document> allDocumentsArray = new List<Document>();
            allDocumentsArray.Add(doc); // Process main document

            FilteredElementCollector linkedInstances = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance));
            Dictionary<Document, Autodesk.Revit.DB.Transform> Instances = new Dictionary<Document, Autodesk.Revit.DB.Transform>();

            // Initialize transform for main document (no transformation)
            Instances[doc] = Autodesk.Revit.DB.Transform.Identity;

            // ✅ Store transformations for linked documents
            foreach (RevitLinkInstance linkInstance in linkedInstances)
            {
                if (token.IsCancellationRequested)
                    throw new InvalidOperationException("User cancelled the operation.");
                Document linkedDoc = linkInstance.GetLinkDocument();

                if (linkedDoc != null) // Ensure the link is valid
                {
                    Autodesk.Revit.DB.Transform linkTransform = linkInstance.GetTotalTransform();
                    Instances[linkedDoc] = linkTransform;
                    allDocumentsArray.Add(linkedDoc);
                }
            }

            // ✅ Initialize angle count dictionary for angles from 0 to 179 degrees
            Dictionary<int, long> angleCount = new Dictionary<int, long>();
            for (int i = 0; i <= 179; i++)
            {
                angleCount[i] = 0;
            }

            // ✅ Iterate through documents (main + linked)
            foreach (Document linkedDoc in allDocumentsArray)
            {
                if (token.IsCancellationRequested)
                    throw new InvalidOperationException("User cancelled the operation.");
                Autodesk.Revit.DB.Transform transform = Instances[linkedDoc];
                transform = transform.Inverse;

                // ✅ Collect relevant elements
                FilteredElementCollector collector = new FilteredElementCollector(linkedDoc)
                    .WhereElementIsNotElementType();

                // Without the intersects filter, every non-type element of each document is
                // walked, and only the category check limits what is counted.
                foreach (Element element in collector)
                {
                    if (token.IsCancellationRequested)
                        throw new InvalidOperationException("User cancelled the operation.");

                    // ✅ Process only relevant categories
                    if (element != null && element.Category != null && relevantCategories.Contains(element.Category.Name))
                    {

                        long Id = element.Id.GetIdValue();

                        InputOutput.Log(Id.ToString() + " " + element.Category.Name);

                        double angle1 = GetElementDirectionAngleToXAxis(element); // Get element direction angle

                        InputOutput.Log(angle1.ToString());

                        // The same folding, guard and binning as in AllElements apply: the 1000
                        // marker is skipped, and the angle is reduced by 180 at most 10 times
                        // before rounding.
                        if (angle1 != 1000)
                        {
                            int cc = 0;
                            while (Math.Round(angle1) >= 180 && cc < 10)
                            {
                                angle1 -= 180;
                                cc++;
                                if (token.IsCancellationRequested)
                                    throw new InvalidOperationException("User cancelled the operation.");
                            }

                            // Skip any invalid angles
                            if (double.IsNaN(angle1) || double.IsInfinity(angle1) || Math.Round(angle1) >= 180)
                            {
                                InputOutput.Log($"Skipping problematic angle: {angle1} for element {element.Id.GetIdValue()}");
                                continue;
                            }

                            int angleKey = (int)Math.Round(angle1);
                            InputOutput.Log(angleKey.ToString());
                            angleCount[angleKey]++; // Update angle frequency count
                        }
                    }
                }
            }

            InputOutput.Log("Hello");

            // ✅ Identify the most frequent angle
            int selectedAngle = 0;
            // The tie rule is the same as in AllElements: the lowest angle wins, and with an empty
            // histogram the result is 0 with maxCount 0.
            int maxCount = int.MinValue;

            // Determine initial angle
            for (int i = 0; i <= 179; i++)
            {
                if (angleCount[i] > maxCount)
                {
                    maxCount = (int)angleCount[i];
                    selectedAngle = i;
                }
            }

            double finalAngle;
            if (GlobalData.IsNorthSouthAligned)
            {
                finalAngle = selectedAngle;
            }
            else
            {
                double sumCos = 0.0;
                double sumSin = 0.0;
                int totalCount = 0;
                foreach (var kvp in angleCount)
                {
                    if (kvp.Value > 0)
                    {
                        double theta = kvp.Key * Math.PI / 180.0; // to radians
                        sumCos += kvp.Value * Math.Cos(2 * theta);
                        sumSin += kvp.Value * Math.Sin(2 * theta);
                        totalCount += (int)kvp.Value;
                    }
                }

                // 2. Compute meanTheta (average angle in 2θ space)
                double meanTheta = 0.0;
                if (totalCount > 0)
                {
                    // The doubled-angle mean is halved and moved into [0, π), exactly as in
                    // AllElements, so results from the two methods match for the same set of
                    // elements.
                    double meanAngle = 0.5 * Math.Atan2(sumSin, sumCos);
                    if (meanAngle < 0) meanAngle += Math.PI; // keep in [0, π)
                    meanTheta = meanAngle * 180.0 / Math.PI;  // convert back to degrees
                }

                double meanFilteredMode = (totalCount > 0)
                        ? maxCount / (double)totalCount
                        : 1.0;

                // The 60% mode share again decides between the mode bin and the axial mean.
                finalAngle = meanFilteredMode >= 0.6 ? selectedAngle : meanTheta;

            }

            // Adjust the angle to be within the 0-90 degree range
            for (int i = 0; finalAngle - 90 >= 0 && i < 10; finalAngle -= 90, i++) ;

            // Ensure angle is valid before storing it
            if (double.IsNaN(finalAngle) || double.IsInfinity(finalAngle))
            {
                InputOutput.Log("Warning: selectedAngle is invalid in AllElements_Without_Filter, using 0 degrees");
                finalAngle = 0;
            }

            // This overwrites any angle text stored by an earlier AllElements call.
            GlobalData.formattedAngle = $"{finalAngle:F2}°";

            // Convert angle to radians
            double angleRadians = -finalAngle * (Math.PI / 180.0); // Negated angle

            // Create a rotation transformation
            Autodesk.Revit.DB.Transform rotation = Autodesk.Revit.DB.Transform.CreateRotation(XYZ.BasisZ, angleRadians);

            // The result is a pure rotation about the Z axis through the origin, with no
            // translation.
            return rotation;
        }

        #region Helper Methods


        /// <summary>
        /// Measures the plan angle, counterclockwise from +X, of a curve-located element using the
        /// chord from its start point to its end point, so arcs are measured by their chord. It
        /// returns degrees in [0, 360), or 1000 as a marker for elements it can't measure.
        /// </summary>
        public static double GetElementDirectionAngleToXAxis(Element element)
        {
            // ✅ Ensure the element has a LocationCurve (correct for curves)
            if (element.Location is LocationCurve locCurve)
            {
                Curve curve = locCurve.Curve;

                // ✅ Get direction vector of the element
                XYZ startPoint = curve.GetEndPoint(0);
                XYZ endPoint = curve.GetEndPoint(1);
                // After normalization, the X and Y parts are the horizontal share of a unit
                // vector.
                XYZ directionVector = (endPoint - startPoint).Normalize();

                // Skip elements with nearly vertical direction (Z-dominant)
                if (Math.Abs(directionVector.Y) < 0.1 && Math.Abs(directionVector.X) < 0.1) // Skip if nearly vertical
                {
                    // Both |X| and |Y| below 0.1 means the horizontal part is under about 0.14,
                    // i.e. the run is within roughly 8° of vertical, and it gets the 1000 marker.
                    return 1000;
                }

                // ✅ Extract XY projection of the element's direction
                double dx = directionVector.X;
                // Atan2 takes (y, x) and covers all four quadrants; for example, a run pointing
                // along -Y gives -π/2.
                double dy = directionVector.Y;

                // ✅ Compute the angle (arctan2 ensures correct quadrant)
                double angleRadians = Math.Atan2(dy, dx); // Use dy first, dx second

                // ✅ Ensure angle is positive
                if (angleRadians < 0)
                {
                    // Negative results are shifted up by a full turn, so -π/2 becomes 3π/2, which
                    // is 270° after the conversion below.
                    angleRadians += 2 * Math.PI; // Convert negative angle to positive range
                }

                // ✅ Convert to degrees
                double angleDegrees = angleRadians * (180.0 / Math.PI); // Convert to degrees

                // ✅ Return the angle in degrees
                return angleDegrees;
            }
            // ❌ Log error if element is not a directional element
            InputOutput.Log("Element does not have a directional property." + element.Id.GetIdValue());
            // Elements without a LocationCurve, such as point-located fittings, get the same 1000
            // marker as near-vertical runs, and callers skip both.
            return 1000; // Return 1000 as a marker for non-directional elements
        }
        #endregion
    }
}
