/*
 * Runs the clash wizard's data extraction and loads the wizard's results into GlobalData.
 * RunDataExtraction registers the host and its loaded links with their transforms. It then starts
 * a background consumer that feeds element chunks into a Cymevio engine, collects geometry through
 * the Command methods, and finally acts as producer, walking overlapping elements in a 3D spatial
 * index and publishing chunks through a shared BlockingCollection. The consumer starts before the
 * producer, and every producer exit calls CompleteAdding so the consumer can finish and publish
 * clashes. The two launch methods show the wizard and wait in a nested dispatcher frame.
 * PopulateGlobalDataFromConfig then copies clash pairs, groups and connectivity overrides from the
 * configuration into GlobalData.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Structure;
using IxsaVik;
using CredentialManagement;
using MCP;
using Newtonsoft.Json;
using Run;
using Run.CymevioRevit;
using System.Net.Http;
using RevitPlugin_Solvivo_rest.UI.Views;
using RevitPlugin_Solvivo_rest.UI.Views.Wizard;
using Cymevio.Core.Api;
using Cymevio.Core.DTO;
using Cymevio.Core.SpatialIndex;
using Cymevio.Core.Geometry;
using BoundingBox = Cymevio.Core.Geometry.BoundingBox;
using DataStructure.Calvefen;
using NetTopologySuite.Geometries;
using RevitPlugin.UI.Views.Samroc.helpers;
using IxsaVik.Features;

namespace RevitPlugin.features
{
    /// <summary>
    /// Handles wizard integration with existing SOLVIVO Revit functionality
    /// </summary>
    public class WizardIntegration
    {
        /// <summary>
        /// Only stores the document; TryExtractElementData looks here first before falling back to
        /// the documents recorded in GlobalData.
        /// </summary>
        public WizardIntegration(Document hostDocument)
        {
            this.hostDocument = hostDocument;
        }

        /// <summary>
        /// TryExtractElementData returns null at once while this is null.
        /// </summary>
        public Document hostDocument { get; set; }

        /// <summary>
        /// Null until RunDataExtraction assigns the transform returned by the Command extraction.
        /// Every geometry extraction in this class passes it to
        /// Run.Command.GetModelToGlobalTransform, so extraction before that run uses a null
        /// rotation.
        /// </summary>
        public Transform RotateTransform { get; set; } = null;

        /// <summary>
        /// Case-insensitive category names for the A side of a clash. All ten names also appear in
        /// RelevantCategories, so any element that passes IsMEPCategoryElement also passes
        /// IsRelevantCategoryElement.
        /// </summary>
        private static readonly HashSet<string> MEPCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Air Terminals",
                "Cable Trays",
                "Cable Tray Fittings",
                "Ducts",
                "Duct Fittings",
                "Duct Accessories",
                "Mechanical Equipment",
                "Pipes",
                "Pipe Fittings",
                "Pipe Accessories"
            };

        /// <summary>
        /// Fifteen case-insensitive category names that gate the spatial index, chunk admission by
        /// extracted category name, and the B-side validator. The MEP names plus columns,
        /// sprinklers and structural framing categories.
        /// </summary>
        private static readonly HashSet<string> RelevantCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Air Terminals",
                "Cable Trays",
                "Cable Tray Fittings",
                "Columns",
                "Ducts",
                "Duct Fittings",
                "Duct Accessories",
                "Mechanical Equipment",
                "Pipes",
                "Pipe Fittings",
                "Pipe Accessories",
                "Sprinklers",
                "Structural Columns",
                "Structural Beam Systems",
                "Structural Framing"
            };

        /// <summary>
        /// Performs the actual data extraction using existing SOLVIVO functionality
        /// </summary>
        public async System.Threading.Tasks.Task<int> PerformDataExtraction(
            ExternalCommandData commandData,
            Action<string, int> progressCallback,
            System.Threading.CancellationToken cancellationToken,
            bool? northSouthAlignedOverride = null)
        {
            // Make the method truly async
            await System.Threading.Tasks.Task.Yield();

            // Task.Yield returns control to the caller before any work starts, then the extraction
            // runs synchronously wherever the method resumes. A missing application, UI document
            // or active document arrives as null, and RunDataExtraction turns that into an
            // InvalidOperationException.
            return RunDataExtraction(commandData.Application?.ActiveUIDocument?.Document, progressCallback, cancellationToken, northSouthAlignedOverride);
        }

        /// <summary>
        /// Public method to run data extraction on an already-activated document.
        /// </summary>
        public int RunDataExtraction(
            Document doc,
            Action<string, int> progressCallback,
            System.Threading.CancellationToken cancellationToken,
            bool? northSouthAlignedOverride = null)
        {
            // This check sits before the try block, so a null document throws before any
            // GlobalData flag is set, and the finally reset is not needed.
            if (doc == null)
            {
                throw new InvalidOperationException("No active document found.");
            }

            // Suppress per-element console spam during wizard data extraction
            GlobalData.SuppressElementProgressBar = true;

            // expose progress callback to GlobalData for background processes
            GlobalData.WizardProgressCallback = progressCallback;

            // Initial progress update
            if (progressCallback != null)
                progressCallback.Invoke("Simulating element geometry...", 5);

            // Declared outside the try so both catch blocks can release the background consumer
            // with TryCompleteAdding if the producer never gets to do it.
            CymevioExtractionContext cymevioExtractionContext = null;
            try
            {
                Document activeDoc = doc;
                // A non-3D active view gives null here. That is only checked inside the inner try,
                // where the resulting exception sends extraction down the unfiltered fallback
                // path.
                View3D active3DView = activeDoc.ActiveView as View3D;

                // Only link instances placed in the host document are collected. Links nested
                // inside linked files are not visited.
                FilteredElementCollector fileterCollectorLinks = new FilteredElementCollector(activeDoc).OfClass(typeof(RevitLinkInstance));
                // The host is appended before any link, so it comes first among the documents this
                // run adds to GlobalData.DocList.
                GlobalData.DocList.Add(activeDoc);
                // Maps each document to the transform from its coordinates into host coordinates.
                // The host uses identity; each link uses its instance's total transform.
                Dictionary<Document, Transform> instances = new Dictionary<Document, Transform>
                {
                    [activeDoc] = Transform.Identity
                };

                // Update progress
                if (progressCallback != null)
                    progressCallback.Invoke("Simulating element geometry...", 10);

                // Force UI update to prevent hanging
                System.Windows.Forms.Application.DoEvents();

                // STEP 1: Collect ALL docs and transforms FIRST (must complete before SOLVIVO)
                foreach (RevitLinkInstance link in fileterCollectorLinks)
                {
                    // Check for cancellation
                    if (cancellationToken.IsCancellationRequested)
                    {
                        throw new OperationCanceledException("User cancelled the operation.");
                    }

                    // GetLinkDocument returns null for a link that is not loaded. Such links are
                    // skipped and contribute neither documents nor transforms.
                    Document linkDoc = link.GetLinkDocument();
                    if (linkDoc != null)
                    {
                        GlobalData.DocList.Add(linkDoc);
                        GlobalData.linkInstances[linkDoc] = link;
                        // The dictionary is keyed by document, so when one linked file is placed
                        // twice, the later instance's transform replaces the earlier one, and
                        // linkInstances keeps the later instance.
                        instances[linkDoc] = link.GetTotalTransform();
                    }
                }

                // Assign instances — MUST happen before SOLVIVO runs (needs doc-to-transform mapping)
                GlobalData.Instances = instances;

                // Only the host title is in this set, so the A-side validator admits MEP elements
                // whose document is the host file and rejects the same categories from links. The
                // comparison ignores case.
                HashSet<string> hostFileSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    activeDoc.Title
                };

                // Start SOLVIVO detection in background (consumer) BEFORE extraction (producer)
                // so producer can publish chunks as it processes
                cymevioExtractionContext = new CymevioExtractionContext();
                // The consumer must exist before PopulateCymevioExtractionContext publishes
                // chunks. The validators are evaluated only later, when the engine computes
                // clashes after all chunks are in. The data getter returns null for every id, so
                // the engine works only with the ElementData pushed through chunks.
                StartCymevioDetectionInBackground(cymevioExtractionContext,
                    severityMm: 0.0,
                    elementAValidator: (element) => IsElementFromFileSet(element, hostFileSet) && IsMEPCategoryElement(element),
                    elementBValidator: (element) => IsRelevantCategoryElement(element),
                    elementDataGetter: (elementId) => null);

                // The wizard can supply the alignment choice. Without it, a modal prompt blocks
                // this thread while the consumer task is already running and waiting for chunks.
                if (northSouthAlignedOverride.HasValue)
                {
                    GlobalData.IsNorthSouthAligned = northSouthAlignedOverride.Value;
                    if (progressCallback != null)
                        progressCallback.Invoke("Simulating element geometry...", 12);
                }
                else
                {
                    AlignmentPromptForm alignmentPrompt = new AlignmentPromptForm();
                    alignmentPrompt.ShowDialog();

                    GlobalData.IsNorthSouthAligned = alignmentPrompt.IsNorthSouthAligned;
                }

                if (progressCallback != null)
                    progressCallback.Invoke("Simulating element geometry...", 15);
                System.Windows.Forms.Application.DoEvents();

                // Set through the ref argument by Command.AllElements. When it comes back true,
                // the filtered attempt is abandoned by throwing into the fallback catch below.
                bool needSwitchToPerformanceMode = false;
                try
                {
                    // This exception does not reach the caller: the inner catch takes every
                    // non-cancellation exception, so a missing 3D view leads to the unfiltered
                    // extraction, and its message only goes to the log.
                    if (active3DView == null)
                    {
                        throw new InvalidOperationException("Active view is not a 3D view. Please activate a 3D view.");
                    }

                    // The section box is stored globally and later also passed to
                    // UpdateGlobalBoundsFromSectionBox together with the rotation.
                    BoundingBoxXYZ activeSectionBox = active3DView.GetSectionBox();
                    GlobalData.SectionBoxInstance = activeSectionBox;

                    // Always use transformed outline (with rotation transform handling)
                    // Filter + fallback retry handle any issues
                    Outline transformedBoundingBox = ProjectRotation.GetTransformedOutline(activeSectionBox);

                    // One filter built from the rotation-adjusted outline is shared by
                    // AllElements, GetAllElements and ImmovablePipes, so all three look at the
                    // same region.
                    BoundingBoxIntersectsFilter boundingBoxFilter = new BoundingBoxIntersectsFilter(transformedBoundingBox);
                    Command command = new Command();

                    if (progressCallback != null)
                        progressCallback.Invoke("Simulating element geometry...", 20);
                    System.Windows.Forms.Application.DoEvents();

                    // STEP 2: NOW run SOLVIVO (has all transforms available)
                    InputOutput.Log("BeforeAllElements");
                    // AllElements returns the rotation transform that all later geometry
                    // extraction depends on. It also signals through needSwitchToPerformanceMode
                    // when the filtered approach must be dropped.
                    RotateTransform = Command.AllElements(activeDoc, boundingBoxFilter, cancellationToken, ref needSwitchToPerformanceMode);

                    // Turns the flag into an exception so the fallback catch handles it in the
                    // same way as any other failure of the filtered path.
                    if (needSwitchToPerformanceMode)
                    {
                        throw new InvalidOperationException("Geometry extraction requires retry without filter.");
                    }

                    // Check for cancellation after SOLVIVO
                    if (cancellationToken.IsCancellationRequested)
                    {
                        // Cancellation is raised as OperationCanceledException, which the inner
                        // catch's filter lets pass, so cancelling never triggers the fallback.
                        throw new OperationCanceledException("User cancelled the operation.");
                    }

                    // The same transform is stored on this instance, in GlobalData and on the
                    // static Command field, so that code reading any one of them sees the value
                    // from this run.
                    GlobalData.RotateTransform = RotateTransform;
                    Command.RotateTransform = RotateTransform;
                    // Fills GlobalData.SectionBoxBbox from the section box and rotation. The log
                    // line below reads its six bound keys.
                    command.UpdateGlobalBoundsFromSectionBox(activeSectionBox, RotateTransform);
                    McpLogger.Log("Section Box Bounding Box: " + GlobalData.SectionBoxBbox["MinX"] + " " + GlobalData.SectionBoxBbox["MinY"] + " " + GlobalData.SectionBoxBbox["MinZ"] + " " + GlobalData.SectionBoxBbox["MaxX"] + " " + GlobalData.SectionBoxBbox["MaxY"] + " " + GlobalData.SectionBoxBbox["MaxZ"]);

                    if (progressCallback != null)
                        progressCallback.Invoke("Simulating element geometry...", 35);

                    InputOutput.Log("Before Getting All Elements");

                    // Get element data using SOLVIVO functionality
                    command.GetAllElements(activeDoc, GlobalData.relevantCategories, boundingBoxFilter, instances, cancellationToken);

                    // RebuiltElementDsu runs once after element collection and again after
                    // MeldalorVirtualModelFilter.Apply, following each of these two steps on the
                    // element data.
                    Command.RebuiltElementDsu();
                    // Sloped pipes are computed across every document in DocList and are limited
                    // by the same bounding-box filter.
                    GlobalData.ImmovablePipes = new ImmovablePipes(GlobalData.DocList, boundingBoxFilter).slopedPipes;

                    if (progressCallback != null)
                        progressCallback.Invoke("Simulating element geometry...", 85);

                    InputOutput.Log("[Debug] before removal of unwanted category");
                    // The filter runs before the producer, so the chunks sent to the Cymevio
                    // engine are built from the element set left after filtering.
                    MeldalorVirtualModelFilter.Apply();
                    InputOutput.Log("[Debug] after removal of unwanted category");

                    Command.RebuiltElementDsu();

                    // Final data population (after HubarocVirtualModelFilter)
                    InputOutput.Log("[Debug] start cymevio ");
                    // The producer maps its progress into the 60 to 80 band. It catches its own
                    // errors and cancellation, which is why cancellation is checked again right
                    // after it.
                    PopulateCymevioExtractionContext(cymevioExtractionContext, instances, transformedBoundingBox, RelevantCategories, cancellationToken, progressCallback, 60, 80);

                    // Without this check, a cancel caught inside PopulateCymevioExtractionContext
                    // would be lost, and the method would go on to report completion.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        throw new OperationCanceledException("User cancelled the operation.");
                    }

                    if (progressCallback != null)
                        progressCallback.Invoke("Simulating element geometry...", 80);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    InputOutput.Log("Trying without filter function: " + ex.Message);

                    if (progressCallback != null)
                        progressCallback.Invoke("Simulating element geometry...", 40);

                    // Fallback without filter - use original coordinates
                    Command command2 = new Command();
                    InputOutput.Log("BeforeAllElements_Without_Filter");
                    // Unlike the static AllElements, the unfiltered variant is an instance method
                    // and takes no filter or retry flag. Its result becomes the new rotation
                    // transform.
                    RotateTransform = command2.AllElements_Without_Filter(activeDoc, cancellationToken);

                    // Check for cancellation after fallback processing
                    if (cancellationToken.IsCancellationRequested)
                    {
                        throw new OperationCanceledException("User cancelled the operation.");
                    }

                    GlobalData.RotateTransform = RotateTransform;

                    if (progressCallback != null)
                        progressCallback.Invoke("Simulating element geometry...", 60);
                    Command.RotateTransform = RotateTransform;
                    // GlobalData.Instances is the same dictionary object built above, so the
                    // fallback uses the same document-to-transform mapping.
                    command2.GetAllElements_without_filter(activeDoc, GlobalData.relevantCategories, GlobalData.Instances, cancellationToken);
                    Command.RebuiltElementDsu();

                    // Without a filter, sloped pipes are computed over the whole of each document.
                    GlobalData.ImmovablePipes = new ImmovablePipes(GlobalData.DocList).slopedPipes;

                    if (progressCallback != null)
                        progressCallback.Invoke("Simulating element geometry...", 85);

                    MeldalorVirtualModelFilter.Apply();
                    Command.RebuiltElementDsu();

                    // Final data population (after HubarocVirtualModelFilter)
                    PopulateCymevioExtractionContext(cymevioExtractionContext, instances, null, RelevantCategories, cancellationToken, progressCallback, 70, 80);

                    // As on the filtered path, this check is what carries a cancel swallowed by
                    // the producer back to the caller.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        throw new OperationCanceledException("User cancelled the operation.");
                    }

                    if (progressCallback != null)
                        progressCallback.Invoke("Simulating element geometry...", 80);
                }

                if (progressCallback != null)
                    progressCallback.Invoke("Simulating element geometry...", 95);

                InputOutput.Log("After Getting All Elements");
                // The returned count is the number of coordinate entries in GlobalData, not the
                // number of elements published to Cymevio. A null dictionary gives 0.
                int totalElements = GlobalData.Coordinates?.Count ?? 0;

                if (progressCallback != null)
                    progressCallback.Invoke("Simulating element geometry...", 100);

                // formattedAngle is only logged when some earlier step has set it to a non-empty
                // string.
                if (!string.IsNullOrEmpty(GlobalData.formattedAngle))
                {
                    InputOutput.Log("Model tilted at angle: " + GlobalData.formattedAngle);
                }

                McpLogger.Log($"Data extraction complete. Elements: {totalElements}, Documents: {GlobalData.DocList.Count}");
                return totalElements;
            }
            catch (OperationCanceledException)
            {
                // Ensure consumer can exit if producer is cancelled mid-flight.
                cymevioExtractionContext?.TryCompleteAdding();
                // TryCompleteAdding lets the consumer's loop end. The consumer then still runs
                // clash detection on whatever chunks had arrived and publishes that result.
                McpLogger.Log("Data extraction cancelled by user.");
                throw; // Re-throw to ensure higher-level catchers see cancellation
            }
            catch (Exception ex)
            {
                // Ensure consumer can exit if producer hits an unexpected error.
                cymevioExtractionContext?.TryCompleteAdding();
                // The rethrow keeps the original stack. Releasing the consumer first stops the
                // background task from blocking forever on an empty queue.
                McpLogger.Log("Data extraction error: " + ex.Message + "\n" + ex.StackTrace);
                throw;
            }
            finally
            {
                // Restore console output for extraction logs from other code paths
                GlobalData.SuppressElementProgressBar = false;
                // Both flags are reset on success, on cancellation and on error, so later
                // extractions outside the wizard log per element again and do not report into a
                // closed wizard.
                GlobalData.WizardProgressCallback = null;
            }
        }

        /// <summary>
        /// Populates Cymevio extraction context by producing element chunks for background detection
        /// </summary>
        private void PopulateCymevioExtractionContext(CymevioExtractionContext extractionContext, Dictionary<Document, Transform> instances, Outline hostOutline, HashSet<string> allowedCategories, System.Threading.CancellationToken cancellationToken, Action<string, int> progressCallback, int progressStart, int progressEnd)
        {
            // Every exit of this method ends the adding phase: CompleteAdding on success,
            // TryCompleteAdding on error or cancel. Exceptions, including cancellation, are logged
            // here and not rethrown.
            try
            {
                // Route Cymevio engine logging to the log
                CymevioLogger.WriteLog = (msg) => InputOutput.Log(msg);

                // CymevioLogger.WriteLog is a single static delegate that the consumer also
                // assigns, so whichever assignment runs later applies to both threads. This first
                // total is only an estimate and is replaced by the filtered count below.
                int totalElements = GlobalData.Categories.Count + GlobalData.BaseModelElements.Count;
                int processedElements = 0;
                // One reusable buffer of up to ChunkSize elements. A copy of it is what gets
                // published.
                List<ElementData> currentChunk = new List<ElementData>(CymevioExtractionContext.ChunkSize);

                // The whole traversal holds GlobalData.Gate. The consumer takes the same lock once
                // before consuming, so early consumption only happens if it got through its lock
                // first. The unbounded collection keeps AddChunk from ever waiting, either way.
                lock (GlobalData.Gate)
                {
                    // Build spatial index using filtered elements only (with valid coordinates and allowed category)
                    RTree3D spatialIndex = new RTree3D(4);
                    HashSet<string> filteredElementIds = new HashSet<string>();

                    // Union of base-model ids and categorised ids. Distinct removes ids present in
                    // both while keeping first-seen order.
                    var candidateElementIds = GlobalData.BaseModelElements.Concat(GlobalData.Categories.Keys).Distinct().ToList();
                    InputOutput.Log($"Candiate elemnt count : {candidateElementIds.Count}");

                    foreach (var elementId in candidateElementIds)
                    {
                        // Check for cancellation
                        if (cancellationToken.IsCancellationRequested)
                        {
                            throw new OperationCanceledException("User cancelled the operation.");
                        }

                        // An element enters the index only if it has a category, coordinates, an
                        // allowed category and a relevant category. Thanks to short-circuiting,
                        // the logging inside IsRelevantCategoryElement only runs for ids that
                        // passed the allowed-category test.
                        if (GlobalData.Categories.TryGetValue(elementId, out var category) &&
                            GlobalData.Coordinates.TryGetValue(elementId, out var coords)
                            && allowedCategories.Contains(category) && IsRelevantCategoryElement(elementId))
                        {
                            // The element's stored coordinate dictionary becomes its box in the
                            // index, and the same box is used later to query for overlapping
                            // neighbours.
                            var bbox = new BoundingBox(coords);
                            spatialIndex.Insert(bbox, elementId);
                            filteredElementIds.Add(elementId);
                        }
                    }

                    // From here on the total is the number of indexed elements. It is used as the
                    // progress denominator and to decide when a new component must start.
                    totalElements = filteredElementIds.Count;

                    // Track visited elements across all connected components (for BFS)
                    var visitedElements = new HashSet<string>();
                    var bfsQueue = new Queue<string>();

                    // Sort filtered elements by Z-coordinate for deterministic BFS start order
                    var sortedElements = filteredElementIds
                        .OrderBy(id => GlobalData.Coordinates[id]["MinZ"])
                        .ToList();

                    // Traversal goes breadth-first over boxes that overlap, starting from the
                    // lowest MinZ. For example, A at MinZ 0 overlaps B at MinZ 3, and C at MinZ 10
                    // overlaps neither: the order is A, B, then C as a new component.
                    InputOutput.Log($"Producer: Starting BFS topological traversal for {totalElements} elements");

                    // Initialize queue with first element from sorted list
                    if (sortedElements.Count > 0)
                    {
                        // Elements are marked visited when they are enqueued, not when dequeued,
                        // so no id enters the queue twice.
                        bfsQueue.Enqueue(sortedElements[0]);
                        visitedElements.Add(sortedElements[0]);
                    }

                    while (bfsQueue.Count > 0)
                    {
                        // Check for cancellation
                        if (cancellationToken.IsCancellationRequested)
                        {
                            throw new OperationCanceledException("User cancelled the operation.");
                        }

                        // Dequeued ids are already in the visited set, so this element will not be
                        // processed again even if it is skipped below.
                        string currentElementId = bfsQueue.Dequeue();

                        // An element with no recorded document is neither extracted nor expanded,
                        // so neighbours reachable only through it have to wait for a later
                        // component start.
                        if (GlobalData.Coordinates.TryGetValue(currentElementId, out var coords) &&
                            GlobalData.Documents.TryGetValue(currentElementId, out var doc))
                        {
                            var bbox = new BoundingBox(coords);
                            // The query returns (box, id) tuples, and Item2 is the id. The
                            // element's own entry is included, but it is already visited and gets
                            // filtered out.
                            var overlappingElements = spatialIndex.Query(bbox);
                            // The ids are looked up with Document.GetElement(string), so they are
                            // Revit unique ids within the element's own document.
                            var element = doc.GetElement(currentElementId);

                            if (element != null)
                            {
                                // Use CymevioGeometryExtractor (with transforms applied) — MUST use GeometryExtractor only
                                var coreData = global::Run.CymevioRevit.GeometryExtractor.Extract(
                                    element,
                                    Run.Command.GetModelToGlobalTransform(doc, RotateTransform, GlobalData.Instances)
                                );
                                // Only extractions with at least one triangle and a category name
                                // from RelevantCategories are admitted. Elements that fail are
                                // still used to expand the traversal.
                                if (coreData?.TriangleList != null && coreData.TriangleList.Count > 0
                                    && IsRelevantCategoryName(coreData.ElementCategory))
                                {
                                    currentChunk.Add(coreData);
                                    // Records which document title each admitted element came
                                    // from, for later clash reporting.
                                    extractionContext.AddElementFile(coreData.ElementId, doc.Title);
                                    processedElements++;

                                    // Publish chunk when full
                                    if (currentChunk.Count >= CymevioExtractionContext.ChunkSize)
                                    {
                                        // The copy is needed because the buffer is cleared and
                                        // reused right after. For example, 12,000 admitted
                                        // elements go out as chunks of 5000 and 5000 here, and the
                                        // final 2000 at the flush below.
                                        extractionContext.AddChunk(new List<ElementData>(currentChunk));
                                        InputOutput.Log($"Producer: Published chunk with {currentChunk.Count} elements. Total extracted: {extractionContext.TotalElementsExtracted}");
                                        currentChunk.Clear();
                                    }
                                }

                                // Enqueue unvisited overlapping elements in ascending Z order
                                var unvisitedNeighbours = overlappingElements
                                    .Where(kvp => !visitedElements.Contains(kvp.Item2))
                                    .OrderBy(kvp => GlobalData.Coordinates[kvp.Item2]["MinZ"])
                                    .Select(kvp => kvp.Item2)
                                    .ToList();
                                // Neighbours are sorted by MinZ before they are enqueued, so lower
                                // elements of a cluster are visited first. The visited set is
                                // checked again as each one is added.
                                foreach (var elId in unvisitedNeighbours)
                                {
                                    // Check for cancellation
                                    if (cancellationToken.IsCancellationRequested)
                                    {
                                        throw new OperationCanceledException("User cancelled the operation.");
                                    }

                                    if (!visitedElements.Contains(elId))
                                    {
                                        visitedElements.Add(elId);
                                        bfsQueue.Enqueue(elId);
                                    }
                                }

                                // Progress update every 500 elements
                                if (processedElements % 500 == 0)
                                {
                                    if (progressCallback != null)
                                    {
                                        // The check sits on the admitted count, so it also fires
                                        // while that count rests on a multiple of 500, including
                                        // 0. For example, with a 60 to 80 band, 2500 of 10000
                                        // gives 60 + 20 × 0.25 = 65.
                                        int newProgress = (int)(progressStart + (progressEnd - progressStart) * (processedElements / (double)totalElements));
                                        progressCallback("Simulating element geometry...", newProgress);
                                    }
                                }
                            }
                        }

                        // If queue is empty but there are remaining elements, start a new component
                        // Pick next element by Z-coordinate order (from sortedElements)
                        if (bfsQueue.Count == 0 && visitedElements.Count < totalElements)
                        {
                            // Once a component is exhausted, the lowest unvisited element starts
                            // the next one. This scan restarts from the head of the sorted list
                            // each time.
                            string unvisitedElement = sortedElements
                                .FirstOrDefault(id => !visitedElements.Contains(id));
                            if (unvisitedElement != null)
                            {
                                bfsQueue.Enqueue(unvisitedElement);
                                visitedElements.Add(unvisitedElement);

                                InputOutput.Log($"Producer: Starting new BFS component at Z={GlobalData.Coordinates[unvisitedElement]["MinZ"]:F2}");
                            }
                        }
                    }

                    // Flush any remaining buffered elements
                    if (currentChunk.Count > 0)
                    {
                        // Elements left over from the last partial chunk are published before
                        // adding is marked complete.
                        extractionContext.AddChunk(new List<ElementData>(currentChunk));
                        InputOutput.Log($"Producer: Published final chunk with {currentChunk.Count} elements. Total extracted: {extractionContext.TotalElementsExtracted}");
                        currentChunk.Clear();
                    }
                }

                // Runs after the lock is released. CompleteAdding throws if the context was
                // already disposed, and the catch below then retries with TryCompleteAdding, which
                // absorbs that.
                extractionContext.CompleteAdding();
                InputOutput.Log($"Producer completed: Prepared {extractionContext.TotalElementsExtracted} Cymevio elements in chunks for background clash detection.");
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // Errors do not reach RunDataExtraction. The caller goes on with whatever chunks
                // were published, and the consumer finishes on that partial set.
                extractionContext.TryCompleteAdding();
                InputOutput.Log("Error populating Cymevio extraction context: " + ex.Message + "\n" + ex.StackTrace);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is swallowed too. The caller detects it again through its own token
                // check right after this call returns.
                extractionContext.TryCompleteAdding();
                InputOutput.Log("User cancelled the operation.");
            }
        }

        /// <summary>
        /// Starts Cymevio clash detection in a background thread (consumer) from data produced by the extraction (producer)
        /// </summary>
        private void StartCymevioDetectionInBackground(CymevioExtractionContext extractionContext, double severityMm = 0.0, Func<string, bool> elementAValidator = null, Func<string, bool> elementBValidator = null, Func<string, Cymevio.Core.Api.ElementData> elementDataGetter = null)
        {
            // The task is started without being stored or awaited, so this method returns at once.
            // Its results reach the rest of the plugin only through
            // GlobalData.PublishCymevioResults or PublishCymevioFailure.
            InputOutput.Log("Starting Cymevio background detection with chunked processing (consumer started).");

            System.Threading.Tasks.Task.Run(() =>
            {
                CymevioEngine engine = null;
                int totalConsumed = 0;
                int chunksProcessed = 0;

                try
                {
                    // Suppress Cymevio engine console logging
                    CymevioLogger.WriteLog = (msg) => { /* suppress — extraction log bar handles progress */ };

                    // Create Cymevio engine instance (null getter result = use pre-extracted ElementData)
                    engine = CymevioEngine.GetInstance(0.0, elementDataGetter);

                    lock (GlobalData.Gate)
                    {
                        // The engine is stored under GlobalData.Gate, the same lock the producer
                        // holds during its whole traversal.
                        GlobalData.CymevioEngineInstance = engine;
                    }

                    InputOutput.Log("Consumer: Cymevio engine initialized, waiting for element chunks...");

                    // Consume chunks as they arrive from producer; processing continues until producer signals completion
                    foreach (var chunk in extractionContext.ElementChunks.GetConsumingEnumerable())
                    {
                        try
                        {
                            chunksProcessed++;
                            InputOutput.Log($"Consumer: Processing chunk #{chunksProcessed} with {chunk.Count} elements...");
                            // A chunk that fails to index is logged and skipped. Its elements are
                            // not counted, and the remaining chunks are still processed.
                            engine.ElementCreated(chunk);
                            totalConsumed += chunk.Count;
                            GlobalData.MarkCymevioProcessing(chunk);
                            InputOutput.Log($"Consumer: Chunk #{chunksProcessed} indexed. Total elements indexed so far: {totalConsumed}");
                        }
                        catch (Exception chunkEx)
                        {
                            InputOutput.Log($"Consumer: Error processing chunk #{chunksProcessed}: {chunkEx.Message}");
                        }
                    }

                    InputOutput.Log($"Consumer: All chunks processed. Total elements indexed: {totalConsumed}. Starting clash detection...");

                    // Compute clashes after indexing is complete
                    var cymevioClashPairs = engine.ClashList(severityMm, elementAValidator, elementBValidator);
                    var cymevioClashInfoPairs = engine.CymevioClashInfoList(severityMm, elementAValidator, elementBValidator);
                    GlobalData.PublishCymevioResults(engine, totalConsumed, cymevioClashPairs, cymevioClashInfoPairs);

                    InputOutput.Log($"Consumer: Cymevio background detection completed. Total elements: {totalConsumed}, Clashes: {cymevioClashInfoPairs.Count}");
                }
                catch (Exception ex)
                {
                    InputOutput.Log("Consumer: Cymevio background detection failed: " + ex.Message + "\n" + ex.StackTrace);
                    // engine is still null if GetInstance itself threw, and that null is passed on
                    // to the failure publisher.
                    GlobalData.PublishCymevioFailure(engine, ex.Message);
                }
                finally
                {
                    // Cleanup extraction context once consumer completes
                    extractionContext.Dispose();
                }
            });
        }

        /// <summary>
        /// Connects one producer and one consumer through an unbounded collection of element
        /// chunks. It also keeps a per-element lookup of source file titles for clash reporting.
        /// </summary>
        private sealed class CymevioExtractionContext : IDisposable
        {
            /// <summary>
            /// Number of elements per chunk and the starting capacity of the producer's buffer.
            /// </summary>
            public const int ChunkSize = 5000;

            // Producer-consumer pipeline for element processing
            public BlockingCollection<List<ElementData>> ElementChunks { get; } = new BlockingCollection<List<ElementData>>();
            /// <summary>
            /// Updated only by AddChunk on the producer thread. It counts elements in published
            /// chunks, not elements examined.
            /// </summary>
            public int TotalElementsExtracted { get; set; }

            // Dictionaries for file and category tracking
            private readonly object _fileLock = new object();
            /// <summary>
            /// Writes go through _fileLock. Reads in BuildCymevioClashInfo use TryGetValue without
            /// taking that lock.
            /// </summary>
            public Dictionary<string, string> ElementFiles { get; } = new Dictionary<string, string>();
            public Dictionary<string, string> ElementCategories { get; } = new Dictionary<string, string>();

            public void AddChunk(List<ElementData> chunk)
            {
                // Null or empty chunks are dropped without changing the total.
                if (chunk != null && chunk.Count > 0)
                {
                    // BlockingCollection.Add throws InvalidOperationException once adding has been
                    // completed. In the producer that exception ends up in its general catch.
                    ElementChunks.Add(chunk);
                    TotalElementsExtracted += chunk.Count;
                }
            }

            public void AddElementFile(string elementId, string fileName)
            {
                lock (_fileLock)
                {
                    ElementFiles[elementId] = fileName;
                }
            }

            /// <summary>
            /// Used on error and cancel paths, where the consumer may already have disposed the
            /// collection. A disposed collection is ignored instead of raising a second error.
            /// </summary>
            public void TryCompleteAdding()
            {
                try
                {
                    ElementChunks.CompleteAdding();
                }
                catch (ObjectDisposedException) { }
            }

            public void CompleteAdding()
            {
                ElementChunks.CompleteAdding();
            }

            /// <summary>
            /// Called only from the consumer's finally block, after its loop and clash detection
            /// are done.
            /// </summary>
            public void Dispose()
            {
                ElementChunks.Dispose();
            }
        }

        /// <summary>
        /// A null set accepts every file. Otherwise membership follows the set's comparer, so with
        /// the host set "Model A" matches "model a".
        /// </summary>
        private bool IsFileInSet(string fileName, ISet<string> setOfFiles)
        {
            return setOfFiles == null || setOfFiles.Contains(fileName);
        }

        /// <summary>
        /// Blank ids and ids with no recorded document are rejected. A recorded null document
        /// passes a null title, which the host set does not contain.
        /// </summary>
        private bool IsElementFromFileSet(string elementUid, ISet<string> setOfFiles)
        {
            if (string.IsNullOrWhiteSpace(elementUid))
                return false;
            if (!GlobalData.Documents.TryGetValue(elementUid, out var elementDoc))
                return false;
            return IsFileInSet(elementDoc?.Title, setOfFiles);
        }

        /// <summary>
        /// Tries to extract ElementData for an element by searching all documents
        /// </summary>
        private ElementData TryExtractElementData(string elementUid)
        {
            // Lookup order: GlobalData maps first through TryExtractElementData2, then the host
            // document, then the document recorded for the id. Null is returned if none of these
            // finds the element.
            if (string.IsNullOrWhiteSpace(elementUid) || hostDocument == null)
                return null;

            var ep = TryExtractElementData2(elementUid);
            if (ep != null)
            {
                InputOutput.Log("Element " + elementUid + " extracted from TryExtractElementData2");
                return ep;
            }

            // Try current document first
            Document doc = hostDocument;
            // GetElement with a string looks up by unique id within this document only.
            Element element = doc.GetElement(elementUid);

            // If not found in current doc, try to find in linked documents
            if (element == null)
            {
                // Gives up when the id has no recorded document or that document does not contain
                // it either.
                if (!GlobalData.Documents.TryGetValue(elementUid, out Document elementDoc) || elementDoc == null || elementDoc.GetElement(elementUid) == null)
                {
                    return null;
                }

                doc = elementDoc;
                // Look up element in the element's actual document
                element = doc.GetElement(elementUid);
            }

            if (element != null)
            {
                InputOutput.Log("Element " + elementUid + " extracted from TryExtractElementData");
            }

            // Geometry is placed with the transform of the document the element was found in, so
            // linked elements come out in host coordinates adjusted by the rotation.
            return global::Run.CymevioRevit.GeometryExtractor.Extract(element, Run.Command.GetModelToGlobalTransform(doc, RotateTransform, GlobalData.Instances));
        }

        /// <summary>
        /// Same conditions as the producer's traversal: the id needs both a coordinate entry and a
        /// document entry before the element is fetched.
        /// </summary>
        private ElementData TryExtractElementData2(string currentElementId)
        {
            // Resolve coordinates + document (no active document assumption)
            if (!GlobalData.Coordinates.TryGetValue(currentElementId, out var coords) ||
                !GlobalData.Documents.TryGetValue(currentElementId, out var doc))
            {
                return null;
            }

            Element element = doc.GetElement(currentElementId);
            if (element == null)
                return null;

            return global::Run.CymevioRevit.GeometryExtractor.Extract(
                element,
                Run.Command.GetModelToGlobalTransform(doc, RotateTransform, GlobalData.Instances)
            );
        }

        /// <summary>
        /// Helper method to check if an element is MEP category
        /// </summary>
        public static bool IsMEPCategoryElement(string elementId)
        {
            // Unknown ids return false because the dictionary key is checked before the category
            // is read.
            return GlobalData.Categories.ContainsKey(elementId) && MEPCategories.Contains(GlobalData.Categories[elementId]);
        }

        /// <summary>
        /// Category-name level relevance check (used by Cymevio element chunks).
        /// Prevents admitting Pipe Insulation, Duct Insulation, Walls, Rooms, etc.
        /// into the Cymevio engine.
        /// </summary>
        private bool IsRelevantCategoryName(string categoryName)
        {
            // Works on the category name that the geometry extraction reports, not on the
            // GlobalData category map, so it can reject an element whose extracted category
            // differs.
            if (string.IsNullOrWhiteSpace(categoryName))
                return false;
            return RelevantCategories.Contains(categoryName);
        }

        /// <summary>
        /// Helper method to check if an element belongs to a relevant main category
        /// </summary>
        public static bool IsRelevantCategoryElement(string elementId)
        {
            // Every unknown or non-relevant id is logged. The numeric id shows 0 when there is no
            // Conversion entry, and the category shows empty when none is recorded.
            if (!GlobalData.Categories.ContainsKey(elementId) ||
                !RelevantCategories.Contains(GlobalData.Categories[elementId]))
            {
                GlobalData.Conversion.TryGetValue(elementId, out long intId);
                GlobalData.Categories.TryGetValue(elementId, out string category);
                InputOutput.Log($"Element {elementId} : {intId} is not a relevant category: {category}");
            }
            // Returns the same test the logging branch just evaluated, so logging and result
            // always agree.
            return GlobalData.Categories.ContainsKey(elementId) &&
                   RelevantCategories.Contains(GlobalData.Categories[elementId]);
        }

        /// <summary>
        /// Missing file or category entries become empty strings, and a missing numeric id becomes
        /// 0. Severity comes from the engine for the ordered pair as given.
        /// </summary>
        private CymevioClashInfo BuildCymevioClashInfo((string elementA, string elementB) clashPair, CymevioEngine engine, CymevioExtractionContext extractionContext)
        {
            string elementAId = clashPair.elementA;
            string elementBId = clashPair.elementB;

            extractionContext.ElementFiles.TryGetValue(elementAId, out var file1);
            extractionContext.ElementFiles.TryGetValue(elementBId, out var file2);
            extractionContext.ElementCategories.TryGetValue(elementAId, out var category1);
            extractionContext.ElementCategories.TryGetValue(elementBId, out var category2);

            return new CymevioClashInfo
            {
                Element1Uid = elementAId,
                Element2Uid = elementBId,
                Element1Id = GlobalData.Conversion.TryGetValue(elementAId, out long intIdA) ? intIdA : 0,
                Element2Id = GlobalData.Conversion.TryGetValue(elementBId, out long intIdB) ? intIdB : 0,
                SeverityMm = engine.GetSeverity(elementAId, elementBId),
                File1 = file1 ?? string.Empty,
                File2 = file2 ?? string.Empty,
                Category1 = category1 ?? string.Empty,
                Category2 = category2 ?? string.Empty
            };
        }

        /// <summary>
        /// Transforms host outline bounds to document coordinates using inverse transform
        /// </summary>
        private static Outline TransformOutlineToDocumentCoordinates(Outline hostOutline, Transform docToHostTransform, double eps = 1e-9)
        {
            // A null outline or transform comes back unchanged. Otherwise the outline is mapped
            // through the inverse transform, back from host coordinates to the document's own.
            if (hostOutline == null || docToHostTransform == null) return hostOutline;

            try
            {
                Transform hostToDocTransform = docToHostTransform.Inverse;
                XYZ minCorner = hostOutline.MinimumPoint;
                XYZ maxCorner = hostOutline.MaximumPoint;

                // All eight corners are transformed because a rotation can move any corner to an
                // extreme. For example, a 90° turn about Z maps X 0..2, Y 0..1 to X -1..0, Y 0..2.
                var corners = new List<XYZ>
                {
                    hostToDocTransform.OfPoint(new XYZ(minCorner.X, minCorner.Y, minCorner.Z)),
                    hostToDocTransform.OfPoint(new XYZ(minCorner.X, minCorner.Y, maxCorner.Z)),
                    hostToDocTransform.OfPoint(new XYZ(minCorner.X, maxCorner.Y, minCorner.Z)),
                    hostToDocTransform.OfPoint(new XYZ(minCorner.X, maxCorner.Y, maxCorner.Z)),
                    hostToDocTransform.OfPoint(new XYZ(maxCorner.X, minCorner.Y, minCorner.Z)),
                    hostToDocTransform.OfPoint(new XYZ(maxCorner.X, minCorner.Y, maxCorner.Z)),
                    hostToDocTransform.OfPoint(new XYZ(maxCorner.X, maxCorner.Y, minCorner.Z)),
                    hostToDocTransform.OfPoint(new XYZ(maxCorner.X, maxCorner.Y, maxCorner.Z)),
                };

                // The axis-aligned box enclosing the transformed corners is usually larger than
                // the rotated box itself.
                double minDocX = corners.Min(p => p.X);
                double maxDocX = corners.Max(p => p.X);
                double minDocY = corners.Min(p => p.Y);
                double maxDocY = corners.Max(p => p.Y);
                double minDocZ = corners.Min(p => p.Z);
                double maxDocZ = corners.Max(p => p.Z);

                // Apply small offset if bounds are too thin
                if (maxDocX - minDocX < eps) { minDocX -= eps; maxDocX += eps; }
                // A flat axis is widened by eps on both sides. A zero-thickness Z at 10 becomes 10
                // − 1e-9 to 10 + 1e-9, so the Outline is not degenerate.
                if (maxDocY - minDocY < eps) { minDocY -= eps; maxDocY += eps; }
                if (maxDocZ - minDocZ < eps) { minDocZ -= eps; maxDocZ += eps; }

                return new Outline(new XYZ(minDocX, minDocY, minDocZ), new XYZ(maxDocX, maxDocY, maxDocZ));
            }
            catch
            {
                // Any failure, including a transform that cannot be inverted, returns the
                // untransformed host outline.
                return hostOutline; // Fallback to original outline on error
            }
        }

        /// <summary>
        /// Launches the Clash Resolution Wizard with integrated data collection
        /// </summary>
        public bool LaunchClashResolutionWizard(ExternalCommandData commandData)
        {
            // The callback captures the wizard variable before it is assigned and reads
            // NorthSouthAlignmentChoice only when extraction runs. A null choice at that time
            // makes RunDataExtraction show the alignment prompt.
            try
            {
                InputOutput.Log("Launching Clash Resolution Wizard...");

                ClashResolutionWizard wizard = null;
                Func<Action<string, int>, System.Threading.CancellationToken, System.Threading.Tasks.Task<int>> dataExtractionCallback =
                    async (progressCallback, cancellationToken) =>
                        await PerformDataExtraction(commandData, progressCallback, cancellationToken, wizard?.NorthSouthAlignmentChoice);

                // Create wizard with data extraction callback
                wizard = new ClashResolutionWizard(
                    commandData,
                    dataExtractionCallback,
                    (message, progress) => InputOutput.Log($"[Wizard Data Collection] {message} ({progress}%)")
                );

                // Set owner window properly
                var helper = new WindowInteropHelper(wizard);
                // Parents the WPF window to the Revit main window, so it stays above Revit.
                helper.Owner = commandData.Application.MainWindowHandle;

                // Use TaskCompletionSource to handle async completion
                var completionSource = new System.Threading.Tasks.TaskCompletionSource<bool>();
                // Set from the completion handler before the wait ends, so the return value
                // reflects the event's Success flag.
                bool wizardSuccess = false;

                // Subscribe to wizard completion event
                wizard.WizardCompleted += (sender, args) =>
                {
                    // On success, GlobalData is populated and the report path stored before the
                    // completion source is set, so the caller sees finished data once this method
                    // returns.
                    wizardSuccess = args.Success;

                    if (args.Success)
                    {
                        InputOutput.Log($"Wizard completed - Clashes: {args.ProcessedClashData?.Count ?? 0}");

                        // Populate GlobalData using command-level logic
                        PopulateGlobalDataFromConfig(args.ConfigManager, args.ProcessedClashData, args.RawClashPairs);

                        // Store the enhanced report path in GlobalData for command access
                        GlobalData.ReportPath = args.ReportPath;
                    }
                    else
                    {
                        InputOutput.Log("Wizard cancelled or not completed");
                    }

                    completionSource.TrySetResult(args.Success);
                };

                // Show as non-modal window
                wizard.Show();

                // Wait for wizard completion while keeping the UI thread responsive
                var frame = new System.Windows.Threading.DispatcherFrame();
                // PushFrame runs a nested dispatcher loop. The method blocks its caller while
                // window messages keep flowing, and returns once the completion task finishes and
                // the frame is told to stop.
                completionSource.Task.ContinueWith(_ => frame.Continue = false);
                System.Windows.Threading.Dispatcher.PushFrame(frame);

                return wizardSuccess;
            }
            catch (Exception ex)
            {
                // Any exception while building, showing or waiting on the wizard is logged and
                // reported as false.
                InputOutput.Log("Error launching wizard: " + ex.Message + "\n" + ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Opens the wizard with project configuration only (no data collection)
        /// </summary>
        public bool LaunchProjectConfigOnlyWizard(ExternalCommandData commandData)
        {
            // Same windowing and waiting pattern as the full wizard. On completion only the
            // success flag is recorded, and no configuration is copied into GlobalData.
            try
            {
                InputOutput.Log("Launching Clash Resolution Wizard (config-only mode)...");

                ClashResolutionWizard wizard = null;
                Func<Action<string, int>, System.Threading.CancellationToken, System.Threading.Tasks.Task<int>> dataExtractionCallback =
                    async (progressCallback, cancellationToken) =>
                        await PerformDataExtraction(commandData, progressCallback, cancellationToken, wizard?.NorthSouthAlignmentChoice);

                // Create wizard with config-only mode
                wizard = new ClashResolutionWizard(
                    commandData,
                    dataExtractionCallback,
                    (message, progress) => InputOutput.Log($"[Wizard Data Collection] {message} ({progress}%)"),
                    configOnly: true
                );

                // Set owner window properly
                var helper = new WindowInteropHelper(wizard);
                // Gives the config-only window the Revit main window as its owner, as in the full
                // wizard.
                helper.Owner = commandData.Application.MainWindowHandle;

                // Use TaskCompletionSource to handle async completion
                var completionSource = new System.Threading.Tasks.TaskCompletionSource<bool>();
                bool wizardSuccess = false;

                // Subscribe to wizard completion event
                wizard.WizardCompleted += (sender, args) =>
                {
                    wizardSuccess = args.Success;
                    // The handler does nothing more than release the nested frame with the
                    // wizard's result.
                    completionSource.TrySetResult(args.Success);
                };

                // Show as non-modal window
                wizard.Show();

                // Wait for wizard completion while keeping the UI thread responsive
                var frame = new System.Windows.Threading.DispatcherFrame();
                completionSource.Task.ContinueWith(_ => frame.Continue = false);
                System.Windows.Threading.Dispatcher.PushFrame(frame);

                return wizardSuccess;
            }
            catch (Exception ex)
            {
                InputOutput.Log("Error launching config-only wizard: " + ex.Message + "\n" + ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Populate GlobalData with configuration from wizard
        /// </summary>
        public void PopulateGlobalDataFromConfig(ProjectConfigurationManager configManager, List<(string elementA, string elementB)> processedClashData = null, List<(long element1Id, long element2Id)> rawClashPairs = null)
        {
            // With no configuration manager, GlobalData is left untouched.
            if (configManager == null)
            {
                InputOutput.Log("PopulateGlobalDataFromConfig: ConfigManager is null, skipping");
                return;
            }

            // Store configManager for persistence
            GlobalData.configManager = configManager;

            InputOutput.Log("PopulateGlobalDataFromConfig: Starting GlobalData population from config");

            // Populate clash pair list - Prioritize processed clash data (live results)
            configManager.EnsureClearanceSettingsAndSyncGlobalData(saveIfDefaultsAdded: true);

            // An empty list stands in when the configuration holds no clash data, so the later
            // steps can always use Count.
            var storedClashPairsWithStatus = configManager.HasClashData()
                ? configManager.GetClashPairsAsStringTuplesWithStatus()
                : new List<(string elementA, string elementB, StatusOption status, bool soft_resolved)>();
            // Hidden deleted pairs are captured from the stored list before any branch, so both
            // the live and the stored branches can exclude them.
            HubarocHelpers.CaptureHiddenDeletedPairs(storedClashPairsWithStatus);

            // Sources in priority order: live wizard pairs with stored statuses applied, then
            // stored pairs with statuses, then raw numeric pairs, then raw pairs from config. If
            // none has data, clashFile keeps its earlier value.
            if (processedClashData != null && processedClashData.Count > 0)
            {
                GlobalData.clashFile = HubarocHelpers.ExcludeHiddenDeletedPairs(
                    HubarocHelpers.ApplyStoredStatusesToProcessedClashes(processedClashData, storedClashPairsWithStatus));
                InputOutput.Log($"PopulateGlobalDataFromConfig: Working list {GlobalData.clashFile.Count} from wizard ({storedClashPairsWithStatus.Count} stored in config, imported Deleted hidden)");
            }
            else if (storedClashPairsWithStatus.Count > 0)
            {
                GlobalData.clashFile = HubarocHelpers.ExcludeHiddenDeletedPairs(storedClashPairsWithStatus);
                InputOutput.Log($"PopulateGlobalDataFromConfig: Loaded {storedClashPairsWithStatus.Count} clash pairs with persisted statuses from config ({GlobalData.clashFile.Count} visible, imported Deleted hidden)");
            }
            else if (rawClashPairs != null && rawClashPairs.Count > 0)
            {
                // Fallback: Use raw clash pairs if no processed data (convert to string tuples)
                var rawAsStrings = rawClashPairs.Select(p => (p.element1Id.ToString(), p.element2Id.ToString())).ToList();
                GlobalData.clashFile = HubarocHelpers.BuildClashStatusPairs(rawAsStrings, DataStructure.Calvefen.Status.UnResolved);
                InputOutput.Log($"PopulateGlobalDataFromConfig: Set {rawClashPairs.Count} raw clash pairs (converted)");
            }
            else if (configManager.HasClashData())
            {
                // Last resort: Load from config and convert int tuples to string tuples
                var clashPairsInt = configManager.GetClashPairsAsIntTuples();
                // Reached only when the configuration reports clash data but the status-bearing
                // list is empty. Every pair is marked UnResolved.
                GlobalData.clashFile = HubarocHelpers.BuildClashStatusPairs(
                    clashPairsInt.Select(p => (p.Item1.ToString(), p.Item2.ToString())).ToList(),
                    DataStructure.Calvefen.Status.UnResolved);
                InputOutput.Log($"PopulateGlobalDataFromConfig: Loaded {clashPairsInt.Count} raw pairs from config (converted)");
            }

            // Populate grouped element list
            if (configManager.HasGroupingData())
            {
                var elementGroups = configManager.GetElementGroups();
                if (elementGroups != null && elementGroups.Count > 0)
                {
                    // Groups with a null or empty id list are dropped, and each remaining list is
                    // copied so GlobalData does not share the configuration's lists.
                    GlobalData.GroupedElementGroups = elementGroups
                        .Where(g => g.ElementUniqueIds != null && g.ElementUniqueIds.Count > 0)
                        .Select(g => g.ElementUniqueIds.ToList()) // Copy the list
                        .ToList();

                    InputOutput.Log($"PopulateGlobalDataFromConfig: Set {GlobalData.GroupedElementGroups.Count} element groups with {GlobalData.GroupedElementGroups.Sum(g => g.Count)} total elements");
                }
            }

            // Populate MHAT error connectivity overrides
            if (configManager.HasMHATData())
            {
                // Only entries that accept connectivity and have a Conversion id apply overrides.
                // That id appears only in the log; the changes go onto the connected elements
                // themselves.
                var mhatData = configManager.GetMHATErrors();
                int appliedCount = 0;

                foreach (var entry in mhatData)
                {
                    InputOutput.Log($"PopulateGlobalDataFromConfig: Processing error {entry.Conversion} {entry.AcceptConnectivity} {entry.ConnectedElements}");
                    if (entry.AcceptConnectivity && !string.IsNullOrEmpty(entry.Conversion))
                    {
                        string elementUniqueId = entry.Conversion;

                        // A null ConnectedElements becomes an empty join, and such entries are
                        // skipped without being counted.
                        var additionalConnections = string.Join(";", entry.ConnectedElements ?? new List<string>());

                        if (!string.IsNullOrEmpty(additionalConnections))
                        {
                            // Add the connections directly using union logic
                            foreach (var connId in additionalConnections.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                // Each connected id gets its existing connection string merged
                                // with the full joined list. For example, ["a","b"] updates both a
                                // and b with "a;b", in ConnectedElements and in LogicalConnection
                                // alike.
                                var existingOnElem = GlobalData.ConnectedElements.ContainsKey(connId) ? GlobalData.ConnectedElements[connId] : string.Empty;
                                var unionOnElem = Run.Command.UnionConnectionStrings(connId, existingOnElem, additionalConnections);
                                GlobalData.ConnectedElements[connId] = unionOnElem;
                                GlobalData.LogicalConnection[connId] = Run.Command.UnionConnectionStrings(connId, GlobalData.LogicalConnection.ContainsKey(connId) ? GlobalData.LogicalConnection[connId] : string.Empty, additionalConnections);
                            }

                            InputOutput.Log("PopulateGlobalDataFromConfig: Added " + additionalConnections + " to " + elementUniqueId);

                            // Counts entries applied, not individual connections.
                            appliedCount++;
                        }
                    }
                }

                InputOutput.Log($"PopulateGlobalDataFromConfig: Applied {appliedCount} MHAT resolved connections");
            }

            InputOutput.Log("PopulateGlobalDataFromConfig: Completed GlobalData population");
        }
    }
}
