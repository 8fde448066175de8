using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Run;
using DataStructure;
using DataStructure.Dsu;
using BoundingBox = Run.BoundingBox;
using Vector3 = Run.Vector3;
using TriangleMeshDTO = DataStructure.TriangleMeshDTO;


namespace IxsaVik.Features
{
    /// <summary>
    /// Handles data collection and extraction from Revit models
    /// </summary>
    public class DataCollectionService
    {
        private readonly Run.Command _commandInstance;

        public DataCollectionService(Run.Command commandInstance)
        {
            _commandInstance = commandInstance;
        }

        /// <summary>
        /// Performs the core data extraction process synchronously.
        /// This method is designed to be called from Revit API context (e.g. inside a transaction event)
        /// where async operations like Task.Yield() might cause immediate completion without waiting.
        /// </summary>
        public int PerformDataExtractionSync(
            ExternalCommandData commandData,
            Action<string, int> progressCallback,
            CancellationToken cancellationToken)
        {
            Document doc = commandData.Application?.ActiveUIDocument?.Document;
            // This throws before any global flag is set, so there is nothing for the finally block
            // to reset.
            if (doc == null)
                throw new InvalidOperationException("No active document found.");

            // Suppress element-level progress bars - we'll show a single custom UI
            GlobalData.SuppressElementProgressBar = true;
            GlobalData.WizardProgressCallback = progressCallback;

            // Quick initial progress to show we've started
            if (progressCallback != null)
                progressCallback("Simulating element geometry...", 5);
            // DoEvents pumps the message queue so the progress UI repaints while this thread stays
            // inside the Revit API call.
            System.Windows.Forms.Application.DoEvents();

            InputOutput.Log("Initializing data extraction...");

            try
            {
                // Step 1: Collect linked documents and transforms
                InputOutput.Log("Collecting linked documents and instances...");
                var instances = CollectLinkedDocuments(doc, progressCallback, cancellationToken);
                // This must be assigned before step 2. The unfiltered fallback reads
                // GlobalData.Instances rather than the local dictionary, and GetElementTransform
                // reads it later during clash checks.
                GlobalData.Instances = instances; // Store transforms immediately

                // Step 2: Extract geometry and elements
                if (progressCallback != null)
                    progressCallback("Simulating element geometry...", 15);
                System.Windows.Forms.Application.DoEvents();
                ExtractGeometryAndElementsSync(doc, instances, progressCallback, cancellationToken);

                // Step 3: Build graph
                if (progressCallback != null)
                    progressCallback("Simulating element geometry...", 90);
                BuildElementGraph(progressCallback);

                // Step 4: Finalize
                int extractedCount = FinalizeDataCollection(progressCallback);

                return extractedCount;
            }
            catch (OperationCanceledException)
            {
                InputOutput.Log("Data extraction cancelled by user.");
                // Cancellation is logged and rethrown unchanged, so callers can tell it apart from
                // a failure.
                throw;
            }
            catch (Exception ex)
            {
                InputOutput.Log($"Data extraction error: {ex.Message}\n{ex.StackTrace}");
                throw;
            }
            finally
            {
                // Re-enable element-level progress bars after extraction completes
                GlobalData.SuppressElementProgressBar = false;
                // Runs on success, cancellation and error alike, so the suppression flag and
                // callback never outlive one extraction.
                GlobalData.WizardProgressCallback = null;
            }
        }

        public async Task<int> PerformDataExtraction(
            ExternalCommandData commandData,
            Action<string, int> progressCallback,
            CancellationToken cancellationToken)
        {
            Document doc = commandData.Application?.ActiveUIDocument?.Document;
            if (doc == null)
                throw new InvalidOperationException("No active document found.");

            // Suppress element-level progress bars - we'll show a single custom UI
            GlobalData.SuppressElementProgressBar = true;
            GlobalData.WizardProgressCallback = progressCallback;

            progressCallback?.Invoke("Simulating element geometry...", 5);
            // Task.Yield lets the UI repaint between steps. The extraction work itself still runs
            // on the calling context.
            await Task.Yield(); // Allow UI to refresh

            InputOutput.Log("Initializing data extraction...");

            try
            {
                // Step 1: Collect linked documents and transforms
                InputOutput.Log("Collecting linked documents and instances...");
                var instances = CollectLinkedDocuments(doc, progressCallback, cancellationToken);
                GlobalData.Instances = instances; // Store transforms immediately

                // Step 2: Extract geometry and elements
                progressCallback?.Invoke("Simulating element geometry...", 15);
                await Task.Yield();
                await ExtractGeometryAndElements(doc, instances, progressCallback, cancellationToken);

                // Step 3: Build graph
                progressCallback?.Invoke("Simulating element geometry...", 90);
                BuildElementGraph(progressCallback);

                // Step 4: Finalize
                int extractedCount = FinalizeDataCollection(progressCallback);

                return extractedCount;
            }
            catch (OperationCanceledException)
            {
                InputOutput.Log("Data extraction cancelled by user.");
                throw;
            }
            catch (Exception ex)
            {
                InputOutput.Log($"Data extraction error: {ex.Message}\n{ex.StackTrace}");
                throw;
            }
            finally
            {
                // Re-enable element-level progress bars after extraction completes
                GlobalData.SuppressElementProgressBar = false;
                GlobalData.WizardProgressCallback = null;
            }
        }

        private Dictionary<Document, Transform> CollectLinkedDocuments(
            Document doc,
            Action<string, int> progressCallback,
            CancellationToken cancellationToken)
        {
            InputOutput.Log("CollectLinkedDocuments: Starting...");
            
            var instances = new Dictionary<Document, Transform>();
            
            // This check runs before DocList is cleared, so a cancelled run leaves the previous
            // document list in place.
            if (cancellationToken.IsCancellationRequested)
                throw new OperationCanceledException("User cancelled the operation.");

            // Collect linked instances
            var docLinkInstances = new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkInstance));

            // The host document is always first in DocList and always maps to the identity
            // transform. Linked documents follow in collector order.
            GlobalData.DocList.Clear();
            GlobalData.DocList.Add(doc);
            instances[doc] = Transform.Identity;
            
            if (progressCallback != null)
                progressCallback("Simulating element geometry...", 10);
            InputOutput.Log($"CollectLinkedDocuments: Main document added. Total docs: {GlobalData.DocList.Count}");

            int linkedCount = 0;
            foreach (RevitLinkInstance instance in docLinkInstances)
            {
                if (cancellationToken.IsCancellationRequested)
                    throw new OperationCanceledException("User cancelled the operation.");

                try
                {
                    // GetLinkDocument returns null for links that are not loaded, and those are
                    // skipped. Any other per-link exception is logged, and the loop moves on to
                    // the next instance.
                    var linkedDoc = instance.GetLinkDocument();
                    // A document linked through several instances is added only once. Only the
                    // first instance's total transform is kept for it.
                    if (linkedDoc != null && !GlobalData.DocList.Contains(linkedDoc))
                    {
                        GlobalData.DocList.Add(linkedDoc);
                        instances[linkedDoc] = instance.GetTotalTransform();
                        linkedCount++;
                        InputOutput.Log($"CollectLinkedDocuments: Added linked doc {linkedCount}: {linkedDoc.Title}");
                    }
                }
                catch (Exception ex)
                {
                    InputOutput.Log($"CollectLinkedDocuments: Error processing link instance: {ex.Message}");
                }
            }
            
            InputOutput.Log($"CollectLinkedDocuments: Complete. Total documents: {GlobalData.DocList.Count}");
            return instances;
        }



        private bool ExtractGeometryAndElementsSync(
            Document doc,
            Dictionary<Document, Transform> instances,
            Action<string, int> progressCallback,
            CancellationToken cancellationToken)
        {
            bool usedFilter = false;

            // Any failure on the filtered path is retried without the filter. Examples are an
            // active view that is not 3D, or an error while building the outline. The `when`
            // clause lets cancellation propagate instead of falling back.
            try
            {
                // Try with section box filter first
                usedFilter = ExtractWithSectionBoxFilterSync(doc, instances, progressCallback, cancellationToken);
            }
            catch (Exception filterEx) when (!(filterEx is OperationCanceledException))
            {
                // The fallback reruns extraction from the start. Whatever the filtered attempt had
                // already written to GlobalData before it failed is not cleared here.
                InputOutput.Log($"Section box filter extraction failed: {filterEx.Message}. Retrying without filter.");
                progressCallback?.Invoke("Simulating element geometry...", 40);

                // Retry without filter
                ExtractWithoutFilterSync(doc, progressCallback, cancellationToken);
                usedFilter = false;
            }

            // The returned flag reports whether the section box path succeeded. Callers in this
            // class ignore it.
            return usedFilter;
        }

        private async Task<bool> ExtractGeometryAndElements(
            Document doc,
            Dictionary<Document, Transform> instances,
            Action<string, int> progressCallback,
            CancellationToken cancellationToken)
        {
            bool usedFilter = false;

            try
            {
                // Try with section box filter first
                usedFilter = await ExtractWithSectionBoxFilter(doc, instances, progressCallback, cancellationToken);
            }
            catch (Exception filterEx) when (!(filterEx is OperationCanceledException))
            {
                InputOutput.Log($"Section box filter extraction failed: {filterEx.Message}. Retrying without filter.");
                progressCallback?.Invoke("Simulating element geometry...", 40);

                // Retry without filter
                await ExtractWithoutFilter(doc, progressCallback, cancellationToken);
                usedFilter = false;
            }

            return usedFilter;
        }

        private bool ExtractWithSectionBoxFilterSync(
            Document doc,
            Dictionary<Document, Transform> instances,
            Action<string, int> progressCallback,
            CancellationToken cancellationToken)
        {
            InputOutput.Log("ExtractWithSectionBoxFilterSync: Starting...");
            
            // Get active 3D view and section box
            var view3D = doc.ActiveView as View3D;
            if (view3D == null)
            {
                InputOutput.Log("ExtractWithSectionBoxFilterSync: Active view is not a 3D view.");
                throw new InvalidOperationException("Active view is not a 3D view. Please activate a 3D view.");
            }

            BoundingBoxXYZ sectionBox = view3D.GetSectionBox();
            var transformedOutline = ProjectRotation.GetTransformedOutline(sectionBox);
            var boundingBoxFilter = new BoundingBoxIntersectsFilter(transformedOutline);
            InputOutput.Log("ExtractWithSectionBoxFilterSync: Section box filter created.");

            if (progressCallback != null)
                progressCallback("Simulating element geometry...", 20);
            System.Windows.Forms.Application.DoEvents();
            
            // The global bounds come from the untransformed section box with an identity
            // transform. They do not use the outline that was passed to the filter.
            _commandInstance.UpdateGlobalBoundsFromSectionBox(sectionBox, Transform.Identity);
            InputOutput.Log("ExtractWithSectionBoxFilterSync: Global bounds updated.");


            if (cancellationToken.IsCancellationRequested)
                throw new OperationCanceledException("User cancelled the operation.");

            // Set Identity transform immediately for consistency with Class1
            Run.Command.RotateTransform = Transform.Identity;
            // Both extraction paths reset the rotation to identity. Later transforms, such as
            // GetElementTransform, then see the same frame whichever path ran.
            GlobalData.RotateTransform = Run.Command.RotateTransform;
            // FinalizeDataCollection logs this string, so every run reports "0.00°".
            GlobalData.formattedAngle = "0.00°";
            InputOutput.Log("ExtractWithSectionBoxFilterSync: Using Identity transform for coordinate consistency with Class1");

            if (progressCallback != null)
                progressCallback("Simulating element geometry...", 35);
            System.Windows.Forms.Application.DoEvents();
            InputOutput.Log("ExtractWithSectionBoxFilterSync: Before Getting All Elements");
            // Extract elements
            _commandInstance.GetAllElements(doc, GlobalData.relevantCategories, boundingBoxFilter, instances, cancellationToken);
            InputOutput.Log("ExtractWithSectionBoxFilterSync: After Getting All Elements");

            if (cancellationToken.IsCancellationRequested)
                throw new OperationCanceledException("User cancelled the operation.");

            if (progressCallback != null)
                progressCallback("Simulating element geometry...", 80);
            System.Windows.Forms.Application.DoEvents();
            InputOutput.Log("ExtractWithSectionBoxFilterSync: Identifying immovable pipes...");
            GlobalData.ImmovablePipes = new ImmovablePipes(GlobalData.DocList, boundingBoxFilter).slopedPipes;
            // The union adds sloped pipes found across every document in DocList without the
            // section box filter. Pipes outside the section box are therefore also held immovable
            // on this path.
            GlobalData.ImmovablePipes.UnionWith(new ImmovablePipes(GlobalData.DocList).slopedPipes);
            InputOutput.Log($"ExtractWithSectionBoxFilterSync: Found {GlobalData.ImmovablePipes.Count} immovable pipes.");


            if (progressCallback != null)
                progressCallback("Simulating element geometry...", 85);

            MeldalorVirtualModelFilter.Apply();

            InputOutput.Log("ExtractWithSectionBoxFilterSync: Complete.");
            return true;
        }

        private bool ExtractWithoutFilterSync(
            Document doc,
            Action<string, int> progressCallback,
            CancellationToken cancellationToken)
        {
            // Set Identity transform immediately for consistency with Class1/filtered version
            Run.Command.RotateTransform = Transform.Identity;
            GlobalData.RotateTransform = Run.Command.RotateTransform;
            GlobalData.formattedAngle = "0.00°";
            InputOutput.Log("ExtractWithoutFilterSync: Using Identity transform for coordinate consistency with Class1");

            if (cancellationToken.IsCancellationRequested)
                throw new OperationCanceledException("User cancelled the operation.");

            // Unlike the filtered path, this does not update the global bounds, so they keep
            // whatever value was set before.
            if (progressCallback != null)
                progressCallback("Simulating element geometry...", 60);

            // Extract all elements without filter
            _commandInstance.GetAllElements_without_filter(doc, GlobalData.relevantCategories, GlobalData.Instances, cancellationToken);

            if (cancellationToken.IsCancellationRequested)
                throw new OperationCanceledException("User cancelled the operation.");

            if (progressCallback != null)
                progressCallback("Simulating element geometry...", 80);
            GlobalData.ImmovablePipes = new ImmovablePipes(GlobalData.DocList).slopedPipes;

            if (progressCallback != null)
                progressCallback("Simulating element geometry...", 85);

            MeldalorVirtualModelFilter.Apply();

            return false; // Section box filter not used
        }

        private async Task<bool> ExtractWithSectionBoxFilter(
            Document doc,
            Dictionary<Document, Transform> instances,
            Action<string, int> progressCallback,
            CancellationToken cancellationToken)
        {
            InputOutput.Log("ExtractWithSectionBoxFilter: Starting...");
            
            // Get active 3D view and section box
            var view3D = doc.ActiveView as View3D;
            if (view3D == null)
            {
                InputOutput.Log("ExtractWithSectionBoxFilter: Active view is not a 3D view.");
                throw new InvalidOperationException("Active view is not a 3D view. Please activate a 3D view.");
            }
            
            var sectionBox = view3D.GetSectionBox();
            var transformedOutline = ProjectRotation.GetTransformedOutline(sectionBox);
            var boundingBoxFilter = new BoundingBoxIntersectsFilter(transformedOutline);
            InputOutput.Log("ExtractWithSectionBoxFilter: Section box filter created.");

            progressCallback?.Invoke("Simulating element geometry...", 20);
            await Task.Yield(); // Allow UI to refresh
            
            _commandInstance.UpdateGlobalBoundsFromSectionBox(sectionBox, Transform.Identity);
            InputOutput.Log("ExtractWithSectionBoxFilter: Global bounds updated.");


            if (cancellationToken.IsCancellationRequested)
                throw new OperationCanceledException("User cancelled the operation.");

            // Set Identity transform immediately for consistency with Class1
            Run.Command.RotateTransform = Transform.Identity;
            GlobalData.RotateTransform = Run.Command.RotateTransform;
            GlobalData.formattedAngle = "0.00°";
            InputOutput.Log("ExtractWithSectionBoxFilter: Using Identity transform for coordinate consistency with Class1");

            progressCallback?.Invoke("Simulating element geometry...", 35);
            await Task.Yield(); // Allow UI to refresh
            InputOutput.Log("ExtractWithSectionBoxFilter: Before Getting All Elements");
            // Extract elements
            _commandInstance.GetAllElements(doc, GlobalData.relevantCategories, boundingBoxFilter, instances, cancellationToken);
            InputOutput.Log("ExtractWithSectionBoxFilter: After Getting All Elements");


            if (cancellationToken.IsCancellationRequested)
                throw new OperationCanceledException("User cancelled the operation.");

            progressCallback?.Invoke("Simulating element geometry...", 80);
            await Task.Yield(); // Allow UI to refresh
            InputOutput.Log("ExtractWithSectionBoxFilter: Identifying immovable pipes...");
            // Only sloped pipes that pass the section box filter are collected here.
            GlobalData.ImmovablePipes = new ImmovablePipes(GlobalData.DocList, boundingBoxFilter).slopedPipes;
            InputOutput.Log($"ExtractWithSectionBoxFilter: Found {GlobalData.ImmovablePipes.Count} immovable pipes.");

            progressCallback?.Invoke("Simulating element geometry...", 85);

            MeldalorVirtualModelFilter.Apply();

            await Task.Yield();
            InputOutput.Log("ExtractWithSectionBoxFilter: Complete.");
            return true;
        }

        private async Task<bool> ExtractWithoutFilter(
            Document doc,
            Action<string, int> progressCallback,
            CancellationToken cancellationToken)
        {
            // Set Identity transform immediately for consistency with Class1/filtered version
            Run.Command.RotateTransform = Transform.Identity;
            GlobalData.RotateTransform = Run.Command.RotateTransform;
            GlobalData.formattedAngle = "0.00°";
            InputOutput.Log("ExtractWithoutFilter: Using Identity transform for coordinate consistency with Class1");

            if (cancellationToken.IsCancellationRequested)
                throw new OperationCanceledException("User cancelled the operation.");

            progressCallback?.Invoke("Simulating element geometry...", 60);

            // Extract all elements without filter
            _commandInstance.GetAllElements_without_filter(doc, GlobalData.relevantCategories, GlobalData.Instances, cancellationToken);

            if (cancellationToken.IsCancellationRequested)
                throw new OperationCanceledException("User cancelled the operation.");

            progressCallback?.Invoke("Simulating element geometry...", 80);
            GlobalData.ImmovablePipes = new ImmovablePipes(GlobalData.DocList).slopedPipes;

            progressCallback?.Invoke("Simulating element geometry...", 85);

            MeldalorVirtualModelFilter.Apply();

            await Task.Yield();
            return false; // Section box filter not used
        }

        private void BuildElementGraph(Action<string, int> progressCallback)
        {
            try
            {
                // Build element connectivity graph
                InputOutput.Log("Building element connectivity graph with DSU...");
                
                // Clear existing graph
                GlobalData.ElementGraph.Clear();
                
                // Build symmetric adjacency list from ConnectedElements
                // Key = ElementId, Value = HashSet of connected ElementIds
                foreach (var kvp in GlobalData.ConnectedElements)
                {
                    string sourceElement = kvp.Key;
                    string connectedElements = kvp.Value;
                    
                    // Initialize adjacency lists if not exists
                    if (!GlobalData.ElementGraph.ContainsKey(sourceElement))
                        GlobalData.ElementGraph[sourceElement] = new HashSet<string>();
                    
                    // Parse and add connected elements
                    if (!string.IsNullOrWhiteSpace(connectedElements))
                    {
                        // The value is a ';'-separated list of element ids. Empty and
                        // whitespace-only entries are dropped after trimming.
                        var connections = connectedElements.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(s => s.Trim())
                            .Where(s => !string.IsNullOrEmpty(s));
                        
                        foreach (var targetElement in connections)
                        {
                            // Add bidirectional edge: source <-> target
                            GlobalData.ElementGraph[sourceElement].Add(targetElement);
                            
                            // Ensure target exists in graph and add reverse edge
                            if (!GlobalData.ElementGraph.ContainsKey(targetElement))
                                GlobalData.ElementGraph[targetElement] = new HashSet<string>();
                            
                            // A reverse edge is always added, so every neighbour is also a key in
                            // ElementGraph. Self-references produce a self-loop, and repeats are
                            // absorbed by the HashSet.
                            GlobalData.ElementGraph[targetElement].Add(sourceElement);
                        }
                    }
                }
                
                InputOutput.Log($"Element graph built successfully. Total nodes: {GlobalData.ElementGraph.Count}");
                
                // Build connected components using DSU for component-based scheduling
                var components = BuildConnectedComponentsWithDSU();
                InputOutput.Log($"Found {components.Count} connected components");
                
                // Log some statistics about the components
                if (components.Count > 0)
                {
                    // The largest component is only logged. The return value of this method is not
                    // otherwise used here.
                    var largestComponent = components.OrderByDescending(c => c.Count).First();
                    InputOutput.Log($"Largest component has {largestComponent.Count} elements");
                }
            }
            catch (Exception ex)
            {
                InputOutput.Log($"Error building element graph: {ex.Message}\n{ex.StackTrace}");
                throw;
            }
        }

        /// <summary>
        /// Build connected components using DSU (Disjoint Set Union) data structure
        /// Each component represents a connected subgraph of MEP/structural elements
        /// </summary>
        private List<List<string>> BuildConnectedComponentsWithDSU()
        {
            var dsu = new Dsu<string, string>(
                (x, y) => x.AdditionalData,
                EqualityComparer<string>.Default
            );

            // Add all elements as nodes
            foreach (var element in GlobalData.ElementGraph.Keys)
            {
                // Each node's payload is its own element id.
                dsu.AddNode(element, element);
            }

            // Union all connected elements from the adjacency list
            foreach (var kvp in GlobalData.ElementGraph)
            {
                var source = kvp.Key;
                var neighbors = kvp.Value;
                
                foreach (var neighbor in neighbors)
                {
                    // Only add nodes if they exist in our graph (they should, but safety first)
                    if (!GlobalData.ElementGraph.ContainsKey(neighbor))
                        dsu.AddNode(neighbor, neighbor);
                    
                    // The graph is symmetric, so each pair is merged twice, once from each side.
                    // Repeating the merge leaves the result unchanged.
                    dsu.Merge(source, neighbor);
                }
            }

            // Extract the connected components from DSU
            var components = dsu.GetAllComponents()
                .Select(component => component.ToList())
                .ToList();

            // Store components for later use in process generation
            GlobalData.ElementGraphComponentId.Clear();
            // Component ids run from 0 to count - 1 in the order GetAllComponents returns them.
            // They are not stable across runs if that order changes.
            for (int i = 0; i < components.Count; i++)
            {
                foreach (var elementId in components[i])
                {
                    GlobalData.ElementGraphComponentId[elementId] = i;
                }
            }
            
            InputOutput.Log($"Mapped {GlobalData.ElementGraphComponentId.Count} elements to {components.Count} components");

            return components;
        }

        private int FinalizeDataCollection(Action<string, int> progressCallback)
        {
            if (progressCallback != null)
                progressCallback("Simulating element geometry...", 95);

            InputOutput.Log("After Getting All Elements");

            // The reported count is the number of entries in GlobalData.Coordinates, and 0 when it
            // is null.
            int extractedCount = GlobalData.Coordinates?.Count ?? 0;

            // Final completion
            if (progressCallback != null)
                progressCallback("Simulating element geometry...", 100);

            // GlobalData.Instances is already populated by CollectLinkedDocuments

            if (!string.IsNullOrEmpty(GlobalData.formattedAngle))
            {
                InputOutput.Log("Model tilted at angle: " + GlobalData.formattedAngle);
            }

            InputOutput.Log($"Data extraction complete. Elements: {extractedCount}, Documents: {GlobalData.DocList.Count}");

            return extractedCount;
        }
        

        public class ClashDetectorUsingRevitApi
        {
            private Queue<string> _cacheOrder;
            /// <summary>
            /// Limit on the local mesh cache, counted in Indices entries, where each entry is one
            /// triangle. It is separate from the 10000-triangle cap that ExtractTriangleMesh
            /// applies to a single element.
            /// </summary>
            const int MAX_TRIANGLE_COUNT = 1000000;

            public Dictionary<string, TriangleMeshDTO> TriangleMeshes { get; set; }
            public Dictionary<string, BoundingBox> BoundingBoxes { get; set; }

            public ClashDetectorUsingRevitApi()
            {
                TriangleMeshes = new Dictionary<string, TriangleMeshDTO>();
                BoundingBoxes = new Dictionary<string, BoundingBox>();
                _cacheOrder = new Queue<string>();
            }

            /// <summary>
            /// Detects clashes between element pairs using the Revit API
            /// </summary>
            /// <param name="clashPairs">List of element ID pairs to check for clashes</param>
            /// <returns>List of tuples containing element pairs and clash detection results</returns>
            public List<(string EleUid1, string EleUid2, bool Clash)> DetectClashes(
                List<(string EleUid1, string EleUid2)> clashPairs)
            {
                var results = new List<(string EleUid1, string EleUid2, bool Clash)>();

                foreach (var pair in clashPairs)
                {
                    string uid1 = pair.EleUid1;
                    string uid2 = pair.EleUid2;

                    bool clashWithPadding = DoesClash(uid1, uid2);

                    // Results keep the input order and include pairs that fail to resolve,
                    // reported as not clashing.
                    results.Add((uid1, uid2, clashWithPadding));
                }

                return results;
            }

            /// <summary>
            /// Performs a geometric clash detection between two Revit elements.
            /// 
            /// The detection logic works in three stages:
            /// 1. AABB (Axis-Aligned Bounding Box) Filter:
            ///    Cheaply checks if the bounding boxes of the two elements intersect. This allows
            ///    us to immediately eliminate pairs of elements that are in entirely different areas
            ///    of the model without doing any heavy geometry processing.
            ///    
            /// 2. Triangle Mesh Generation and Spatial Indexing (BVH):
            ///    If the bounding boxes intersect, we triangulate the solid geometries of the elements 
            ///    into triangle meshes (cached). We then build a Bounding Volume Hierarchy (BVH) 
            ///    over the second element's triangles.
            ///    
            /// 3. Triangle Bounding Box Query:
            ///    The bounding box of each triangle of the first element is queried against the BVH;
            ///    any overlap counts as a clash. If a mesh cannot be produced, the bounding box
            ///    overlap alone counts as a clash.
            /// </summary>
            /// <param name="eleUid1">UID of the first intermediate (MEP) element</param>
            /// <param name="eleUid2">UID of the second structural element</param>
            /// <returns>True if the elements clash, false otherwise</returns>
            private bool DoesClash(string eleUid1, string eleUid2)
            {
                // Get both elements
                if (!GlobalData.Documents.TryGetValue(eleUid1, out Document doc1) ||
                    !GlobalData.Documents.TryGetValue(eleUid2, out Document doc2))
                {
                    // An element whose document is not in GlobalData.Documents is reported as not
                    // clashing. The same holds when the element, or its bounding box, cannot be
                    // resolved.
                    return false;
                }

                Element elem1 = doc1.GetElement(eleUid1);
                Element elem2 = doc2.GetElement(eleUid2);

                if (elem1 == null || elem2 == null)
                {
                    return false;
                }

                // Get transforms for both elements
                Transform tf1 = GetElementTransform(doc1);
                Transform tf2 = GetElementTransform(doc2);

                // Check bounding boxes first (fast rejection) with caching
                BoundingBox bb1 = GetOrCreateBoundingBox(eleUid1, elem1, tf1);
                BoundingBox bb2 = GetOrCreateBoundingBox(eleUid2, elem2, tf2);

                if (bb1 == null || bb2 == null)
                {
                    return false;
                }

                if (!bb1.Intersects(bb2))
                {
                    return false;
                }

                // Get triangle meshes with caching for faster detection
                TriangleMeshDTO mesh1 = GetOrCreateTriangleMesh(eleUid1, elem1, tf1);
                TriangleMeshDTO mesh2 = GetOrCreateTriangleMesh(eleUid2, elem2, tf2);

                if (mesh1 == null || mesh2 == null ||
                    mesh1.Vertices == null || mesh2.Vertices == null ||
                    mesh1.Indices == null || mesh2.Indices == null)
                {
                    // When either mesh is missing, an overlapping bounding box alone counts as a
                    // clash. This also covers meshes dropped for size, empty geometry, or an
                    // exception during extraction.
                    return true;
                }

                return CheckTriangleIntersections(mesh1, mesh2);
            }

            /// <summary>
            /// Gets the transform for an element's document
            /// </summary>
            private Transform GetElementTransform(Document doc)
            {
                // Default to the global RotateTransform
                Transform overallRot = GlobalData.RotateTransform ?? Transform.Identity;

                // An identity link transform is skipped and only the overall rotation is returned.
                // Otherwise the link transform is multiplied with the rotation, in that order.
                if (GlobalData.Instances != null && GlobalData.Instances.TryGetValue(doc, out Transform linkTransform) && linkTransform != null && !linkTransform.IsIdentity)
                {
                    return linkTransform.Multiply(overallRot);
                }
                return overallRot;
            }

            /// <summary>
            /// Gets or creates a bounding box for an element with caching
            /// </summary>
            private BoundingBox GetOrCreateBoundingBox(string eleUid, Element element, Transform transform)
            {
                // Check cache first
                if (BoundingBoxes.TryGetValue(eleUid, out BoundingBox cachedBB))
                {
                    // The cache is keyed by UID alone. A cached box is returned even if a
                    // different transform is passed, and this cache has no size limit.
                    return cachedBB;
                }

                // Extract bounding box
                double[] bbArray = RevitElement.GetBoundingBox(element, transform);

                // The array is read as min x, y, z followed by max x, y, z. Any other length is
                // treated as having no box.
                if (bbArray == null || bbArray.Length != 6)
                {
                    return null;
                }

                // Convert to BoundingBox
                BoundingBox bb = new BoundingBox(
                    new Vector3(bbArray[0], bbArray[1], bbArray[2]),
                    new Vector3(bbArray[3], bbArray[4], bbArray[5])
                );

                // Cache it for future use
                BoundingBoxes[eleUid] = bb;

                return bb;
            }

            public TriangleMeshDTO GetTriangleMeshUsingUid(string eleUid)
            {
                // First check local cache
                if (TriangleMeshes.TryGetValue(eleUid, out TriangleMeshDTO existingMesh))
                {
                    return existingMesh;
                }

                // Check Global cache
                if (GlobalData.TriangleMeshes != null && GlobalData.TriangleMeshes.TryGetValue(eleUid, out TriangleMeshDTO globalMesh))
                {
                    // A hit in the global cache is copied into the local cache, where it counts
                    // toward the triangle limit.
                    AddToCache(eleUid, globalMesh);
                    return globalMesh;
                }

                if (!GlobalData.Documents.TryGetValue(eleUid, out Document doc)) return null;
                Element ele = doc.GetElement(eleUid);
                if (ele == null) return null;

                Transform transform = GetElementTransform(doc);
                return GetOrCreateTriangleMesh(eleUid, ele, transform);
            }

            /// <summary>
            /// Gets or creates a triangle mesh for an element with caching
            /// </summary>
            private TriangleMeshDTO GetOrCreateTriangleMesh(string eleUid, Element element, Transform transform)
            {
                // First check local cache
                if (TriangleMeshes.TryGetValue(eleUid, out TriangleMeshDTO mesh))
                {
                    return mesh;
                }

                // Check Global cache (in case it was generated elsewhere)
                if (GlobalData.TriangleMeshes != null && GlobalData.TriangleMeshes.TryGetValue(eleUid, out TriangleMeshDTO globalMesh))
                {
                    AddToCache(eleUid, globalMesh);
                    return globalMesh;
                }

                // Extract triangle mesh from element (fallback)
                TriangleMeshDTO generatedMesh = ExtractTriangleMesh(element, transform);

                // Cache it for future use
                if (generatedMesh != null)
                {
                    AddToCache(eleUid, generatedMesh);
                }

                return generatedMesh;
            }

            /// <summary>
            /// The total is recomputed by summing every cached mesh on each insert, so each insert
            /// costs time proportional to the cache size.
            /// </summary>
            private void AddToCache(string eleUid, TriangleMeshDTO mesh)
            {
                // Maintain local cache size
                int currentTotalTriangles = TriangleMeshes.Values.Sum(m => m.Indices?.Count ?? 0);
                int newTriangleCount = mesh.Indices?.Count ?? 0;

                // Remove oldest entries while exceeding limit
                while (currentTotalTriangles + newTriangleCount > MAX_TRIANGLE_COUNT && _cacheOrder.Count > 0)
                {
                    // Eviction is first-in first-out by insertion order, not by use, and continues
                    // until the new mesh fits. A mesh larger than the limit on its own empties the
                    // cache and is still added.
                    string oldestUid = _cacheOrder.Dequeue();
                    if (TriangleMeshes.TryGetValue(oldestUid, out TriangleMeshDTO oldMesh))
                    {
                        currentTotalTriangles -= (oldMesh.Indices?.Count ?? 0);
                        TriangleMeshes.Remove(oldestUid);
                    }
                }

                // Add new mesh to local cache only (GlobalData is static snapshot from extraction)
                TriangleMeshes[eleUid] = mesh;
                // Meshes taken from GlobalData.TriangleMeshes are queued here too. Evicting one
                // removes only the local reference, never the global entry.
                _cacheOrder.Enqueue(eleUid);
            }

            /// <summary>
            /// Extracts triangle mesh geometry from a Revit element
            /// </summary>
            private TriangleMeshDTO ExtractTriangleMesh(Element element, Transform transform)
            {
                try
                {
                    // Fine detail and non-visible objects are requested, so meshes can hold more
                    // triangles than the view displays. This makes the 10000-triangle cap easier
                    // to reach.
                    Options geomOptions = new Options
                    {
                        ComputeReferences = true,
                        IncludeNonVisibleObjects = true,
                        DetailLevel = ViewDetailLevel.Fine
                    };
                    List<Solid> allSolids = new List<Solid>();

                    GeometryElement geom = element.get_Geometry(geomOptions);
                    if (geom == null)
                        return null;

                    Run.Command.CollectSolids(geom, allSolids);

                    if (allSolids.Count == 0)
                        return null;

                    // Collect all vertices and triangles from all solids
                    List<double[]> allVertices = new List<double[]>();
                    List<int[]> allIndices = new List<int[]>();
                    Dictionary<string, int> vertexMap = new Dictionary<string, int>();

                    foreach (Solid solid in allSolids)
                    {
                        // Null solids and solids without faces contribute no triangles.
                        if (solid == null || solid.Faces.IsEmpty)
                            continue;

                        foreach (Face facesf in solid.Faces)
                        {
                            // Faces that fail to triangulate are skipped, and the rest of the
                            // solid is still used.
                            Mesh realMesh = facesf.Triangulate();
                            if (realMesh == null)
                                continue;

                            // Triangulate the face
                            for (int i = 0; i < realMesh.NumTriangles; i++)
                            {
                                MeshTriangle triangle = realMesh.get_Triangle(i);

                                // Get the 3 vertices transformed to global coordinates
                                XYZ v0 = transform.OfPoint(triangle.get_Vertex(0));
                                XYZ v1 = transform.OfPoint(triangle.get_Vertex(1));
                                XYZ v2 = transform.OfPoint(triangle.get_Vertex(2));

                                // Convert Revit feet to millimeters
                                double U_SCALE = 304.8;
                                // Revit's internal length unit is the foot, and 304.8 mm is one
                                // foot. For example, 2.5 ft becomes 762 mm. All later tolerances
                                // in this class apply to millimetre values.
                                v0 = new XYZ(v0.X * U_SCALE, v0.Y * U_SCALE, v0.Z * U_SCALE);
                                v1 = new XYZ(v1.X * U_SCALE, v1.Y * U_SCALE, v1.Z * U_SCALE);
                                v2 = new XYZ(v2.X * U_SCALE, v2.Y * U_SCALE, v2.Z * U_SCALE);

                                // Add vertices to list (avoid duplicates using vertex map)
                                int idx0 = AddVertex(allVertices, vertexMap, v0.X, v0.Y, v0.Z);
                                int idx1 = AddVertex(allVertices, vertexMap, v1.X, v1.Y, v1.Z);
                                int idx2 = AddVertex(allVertices, vertexMap, v2.X, v2.Y, v2.Z);

                                // Check for degenerate triangles (zero area)
                                if (idx0 != idx1 && idx1 != idx2 && idx0 != idx2)
                                {
                                    // Only triangles whose three vertices stay distinct after
                                    // merging are kept. Collinear but distinct vertices still pass
                                    // this check.
                                    allIndices.Add(new int[] { idx0, idx1, idx2 });

                                    // Early termination if triangle count exceeds limit to save memory/time
                                    if (allIndices.Count > 10000)
                                    {
                                        // Once an element passes 10000 non-degenerate triangles,
                                        // the whole mesh is dropped and null is returned.
                                        // DoesClash then reports a clash for that element whenever
                                        // its bounding box overlaps the other one.
                                        return null;
                                    }
                                }
                            }
                        }
                    }

                    // If no triangle survives the degeneracy filter, the result is null rather
                    // than an empty mesh.
                    if (allVertices.Count == 0 || allIndices.Count == 0)
                        return null;

                    return new TriangleMeshDTO(allVertices, allIndices, element.UniqueId);
                }
                catch (Exception)
                {
                    // Any exception from geometry access or triangulation yields null, with the
                    // same result as an element that has no solids.
                    return null;
                }
            }

            /// <summary>
            /// Adds a vertex to the vertex list, avoiding duplicates
            /// </summary>
            private int AddVertex(List<double[]> vertices, Dictionary<string, int> vertexMap,
                double x, double y, double z)
            {
                // Key on coordinates rounded to three decimals for stable equality
                string key = $"{x:F3},{y:F3},{z:F3}";

                // Vertices are merged when their coordinates format to the same three-decimal
                // string, which is a 0.001 mm grid. For example, 10.0001 and 10.0004 both key as
                // "10.000" and merge. Values 10.0004 and 10.0006 round to different keys and stay
                // separate. The first coordinates seen are the ones stored.
                if (vertexMap.TryGetValue(key, out int index))
                {
                    return index;
                }

                int newIndex = vertices.Count;
                vertices.Add(new double[] { x, y, z });
                vertexMap[key] = newIndex;

                return newIndex;
            }

            /// <summary>
            /// Checks for intersections between triangles of two meshes using a BVH Tree spatial index
            /// </summary>
            private bool CheckTriangleIntersections(TriangleMeshDTO mesh1, TriangleMeshDTO mesh2)
            {
                // Use BVH Tree for spatial indexing to accelerate triangle culling
                var bvhTree = new global::DataStructure.BvhTree(mesh2.getTriangle3ds());

                // The BVH over mesh2 is rebuilt on every call and never cached. Its cost grows
                // with the second element's triangle count for every pair checked.
                for (int i1 = 0; i1 < mesh1.Indices.Count; i1++)
                {
                    int[] tri1 = mesh1.Indices[i1];
                    // Malformed index entries and missing vertices are skipped without ending the
                    // scan.
                    if (tri1 == null || tri1.Length != 3) continue;

                    double[] v0_1 = mesh1.Vertices[tri1[0]];
                    double[] v1_1 = mesh1.Vertices[tri1[1]];
                    double[] v2_1 = mesh1.Vertices[tri1[2]];

                    if (v0_1 == null || v1_1 == null || v2_1 == null) continue;

                    // Calculate triangle AABB
                    double minX = Math.Min(v0_1[0], Math.Min(v1_1[0], v2_1[0]));
                    double minY = Math.Min(v0_1[1], Math.Min(v1_1[1], v2_1[1]));
                    double minZ = Math.Min(v0_1[2], Math.Min(v1_1[2], v2_1[2]));
                    double maxX = Math.Max(v0_1[0], Math.Max(v1_1[0], v2_1[0]));
                    double maxY = Math.Max(v0_1[1], Math.Max(v1_1[1], v2_1[1]));
                    double maxZ = Math.Max(v0_1[2], Math.Max(v1_1[2], v2_1[2]));

                    var queryBB = new Run.BoundingBox3D(minX, minY, minZ, maxX, maxY, maxZ);
                    var candidates = bvhTree.query(queryBB);

                    // Any overlap between a triangle's box and a candidate's box is returned as a
                    // clash. No exact triangle-triangle test runs on this path, so touching or
                    // near-miss geometry counts too.
                    if (candidates.Count > 0)
                    {
                        // AABB overlap with any candidate triangle is treated as a clash
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Tests if two triangles intersect using point containment and edge intersection tests
            /// </summary>
            private bool TriangleIntersectsTriangle(
                double[] a0, double[] a1, double[] a2,
                double[] b0, double[] b1, double[] b2)
            {
                // Convert to Vector3 for easier computation
                Vector3 A0 = new Vector3(a0[0], a0[1], a0[2]);
                Vector3 A1 = new Vector3(a1[0], a1[1], a1[2]);
                Vector3 A2 = new Vector3(a2[0], a2[1], a2[2]);

                Vector3 B0 = new Vector3(b0[0], b0[1], b0[2]);
                Vector3 B1 = new Vector3(b1[0], b1[1], b1[2]);
                Vector3 B2 = new Vector3(b2[0], b2[1], b2[2]);

                // Test if any vertex of one triangle is inside the other
                if (IsPointInTriangle(A0, B0, B1, B2)) return true;
                if (IsPointInTriangle(A1, B0, B1, B2)) return true;
                if (IsPointInTriangle(A2, B0, B1, B2)) return true;

                if (IsPointInTriangle(B0, A0, A1, A2)) return true;
                if (IsPointInTriangle(B1, A0, A1, A2)) return true;
                if (IsPointInTriangle(B2, A0, A1, A2)) return true;

                // Test edge intersections
                if (EdgeIntersectsTriangle(A0, A1, B0, B1, B2)) return true;
                if (EdgeIntersectsTriangle(A1, A2, B0, B1, B2)) return true;
                if (EdgeIntersectsTriangle(A2, A0, B0, B1, B2)) return true;

                if (EdgeIntersectsTriangle(B0, B1, A0, A1, A2)) return true;
                if (EdgeIntersectsTriangle(B1, B2, A0, A1, A2)) return true;
                if (EdgeIntersectsTriangle(B2, B0, A0, A1, A2)) return true;

                return false;
            }

            /// <summary>
            /// Tests if a point is inside a triangle using barycentric coordinates
            /// </summary>
            private bool IsPointInTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
            {
                Vector3 v0 = c - a;
                Vector3 v1 = b - a;
                Vector3 v2 = p - a;

                double dot00 = Dot(v0, v0);
                double dot01 = Dot(v0, v1);
                double dot02 = Dot(v0, v2);
                double dot11 = Dot(v1, v1);
                double dot12 = Dot(v1, v2);

                // Despite its name, this variable holds the Gram determinant first and is inverted
                // only below. A value near zero means a degenerate triangle, which is reported as
                // not containing the point.
                double invDenom = dot00 * dot11 - dot01 * dot01;
                if (Math.Abs(invDenom) < 1e-9) return false;

                invDenom = 1.0 / invDenom;
                double u = (dot11 * dot02 - dot01 * dot12) * invDenom;
                double v = (dot00 * dot12 - dot01 * dot02) * invDenom;

                // u and v are barycentric weights along c - a and b - a. The 1e-9 slack counts
                // points on an edge or vertex as inside. The point is effectively projected onto
                // the triangle's plane, and its distance from that plane is not checked.
                return (u >= -1e-9) && (v >= -1e-9) && (u + v <= 1.0 + 1e-9);
            }

            /// <summary>
            /// Tests if an edge (line segment) intersects a triangle
            /// </summary>
            private bool EdgeIntersectsTriangle(Vector3 p0, Vector3 p1,
                Vector3 v0, Vector3 v1, Vector3 v2)
            {
                Vector3 dir = p1 - p0;
                Vector3 edge1 = v1 - v0;
                Vector3 edge2 = v2 - v0;

                // This is the Möller–Trumbore segment test: h, s and q are the standard
                // intermediate vectors.
                Vector3 h = Cross(dir, edge2);
                double a = Dot(edge1, h);

                // An edge parallel to the triangle's plane, including a coplanar edge, returns
                // false. Coplanar overlap is left to the point-in-triangle tests.
                if (Math.Abs(a) < 1e-9) return false;

                double f = 1.0 / a;
                Vector3 s = p0 - v0;
                double u = f * Dot(s, h);

                if (u < -1e-9 || u > 1.0 + 1e-9) return false;

                Vector3 q = Cross(s, edge1);
                double v = f * Dot(dir, q);

                // u and v are the hit's barycentric coordinates. The same 1e-9 slack as
                // IsPointInTriangle lets hits on a triangle edge count.
                if (v < -1e-9 || u + v > 1.0 + 1e-9) return false;

                double t = f * Dot(edge2, q);

                // Limiting t to [0, 1] restricts the hit to the segment between p0 and p1, rather
                // than the infinite line through them.
                return t >= -1e-9 && t <= 1.0 + 1e-9;
            }

            /// <summary>
            /// Dot product of two vectors
            /// </summary>
            private double Dot(Vector3 a, Vector3 b)
            {
                return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
            }

            /// <summary>
            /// Cross product of two vectors
            /// </summary>
            private Vector3 Cross(Vector3 a, Vector3 b)
            {
                return new Vector3(
                    a.Y * b.Z - a.Z * b.Y,
                    a.Z * b.X - a.X * b.Z,
                    a.X * b.Y - a.Y * b.X
                );
            }
        }
    }
}
