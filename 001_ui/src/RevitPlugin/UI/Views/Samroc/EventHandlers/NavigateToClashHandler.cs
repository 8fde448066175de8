/*
 * Moves the active Revit view onto a clash between two elements and collects clash rows for pairs
 * of element ids, each job running as an external event handler. NavigateToClashHandler takes two
 * unique-id strings and looks each one up in the active document, then in every linked document,
 * then through the HubarocTree. If both are found, Navigate zooms to where their boxes overlap and
 * selects them inside one transaction group. An element that lives in a linked file is replaced by
 * a slightly enlarged, transparent DirectShape copy in the host, because linked elements cannot be
 * selected directly. GetRevitElementHandler resolves numeric id pairs against the base and linked
 * documents and passes CalvefenMainRow objects to a callback.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IxsaVik.Features;
using DataStructure;
using DataStructure.Calvefen;
using Newtonsoft.Json;
using RevitPlugin.UI.Views.Samroc.helpers;
using System;
using System.Collections.Generic;
using System.Linq;


namespace RevitPlugin.UI.Views.Samroc.EventHandlers
{
    /// <summary>
    /// Totally based on Revit API
    /// Event used for navigation of two elements in view in revit
    /// </summary>
    public class NavigateToClashHandler : IExternalEventHandler
    {
        /// <summary>
        /// Returns the midpoint of the element's model bounding box (null view), or the origin when
        /// the element has no bounding box.
        /// </summary>
        private Autodesk.Revit.DB.XYZ GetElementCenter(Autodesk.Revit.DB.Element el)
        {
            var bb = el.get_BoundingBox(null);
            if (bb != null)
                return (bb.Min + bb.Max) / 2.0;
            return Autodesk.Revit.DB.XYZ.Zero; // fallback
        }
        /// <summary>
        /// Read as a unique-id string: it is passed to Document.GetElement(string) and used as the
        /// key into Run.GlobalData.Documents.
        /// </summary>
        public string ElementId1 { get; set; }
        public string ElementId2 { get; set; }
        /// <summary>
        /// Receives true when either element cannot be resolved, and false just before navigation
        /// starts.
        /// </summary>
        public Action<bool> EitherElementNotExists { get; set; } =null;
        /// <summary>
        /// Receives one flag per element, true for each element that stayed unresolved after every
        /// lookup.
        /// </summary>
        public Action<bool, bool> ElementsMissing { get; set; } =null;

        /// <summary>
        /// Receives only the ids of DirectShapes created for linked elements, not the ids of host
        /// elements.
        /// </summary>
        public Action<List<ElementId>> ElementsCreatedForHighlighting {  get; set; }
        /// <summary>
        /// Used only by the tree fallback; when it is null, the tree strategies yield nothing and
        /// only document lookups remain.
        /// </summary>
        public HubarocTree Tree { get; set; } = null;

        /// <summary>
        /// Used to search element1 and element2 via tree data when element is not available by ElementId lookup.
        /// Handles: (a) elements in linked docs whose host doc ElementId has no match,
        ///          (b) elements with "-" format UID from registry but stored in linked docs.
        /// </summary>
        private Element ResolveFromTreeAcrossDocuments(Document hostDoc, string elementUid, string logTag)
        {
            // Tries three strategies in order and returns the first element found, or null when
            // all three fail.
            Run.InputOutput.Log(logTag + ": trying tree fallback for uid: " + elementUid);

            // Strategy 1: search the tree in the document registered for this uid
            var list = new List<Element>();
            // Run.GlobalData.Documents maps a unique id to the document it was registered from;
            // the tree is searched there first.
            if (Run.GlobalData.Documents.TryGetValue(elementUid, out var linkedDoc))
            {
                list = Tree?.GetChildrenElementPresentInDocument(elementUid, linkedDoc);
                if (list != null && list.Count > 0 && list[0] != null)
                    return list[0];
            }

            // Strategy 2: search host doc tree (normal case)
            list = Tree?.GetChildrenElementPresentInDocument(elementUid, hostDoc);
            // Unlike strategy 1, the first list entry is not checked for null here.
            if (list != null && list.Count > 0)
                return list[0];

            // Strategy 3: element may be stored in a linked doc that the tree maps.
            // Search the tree across all linked docs.
            Run.InputOutput.Log(logTag + ": host doc tree fallback failed, trying linked docs");
            // Each link instance's loaded document is searched through the tree; unloaded links
            // return null and are skipped.
            var linkedInstances = new FilteredElementCollector(hostDoc)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>();
            foreach (var linkInstance in linkedInstances)
            {
                var linkedDocumenty = linkInstance?.GetLinkDocument();
                if (linkedDocumenty == null) continue;
                var found = Tree?.GetChildrenElementPresentInDocument(elementUid, linkedDocumenty);
                if (found != null && found.Count > 0)
                {
                    Run.InputOutput.Log(logTag + ": tree fallback found in linked doc: " + found[0].UniqueId);
                    return found[0];
                }
            }

            // Null makes Execute report the element as missing through the callbacks.
            return null;
        }
        /// <summary>
        /// Must run in Revit's API context, as an external event handler, because it opens
        /// transaction groups and changes the view and selection.
        /// </summary>
        public void Execute(UIApplication app)
        {
            try
            {
               
                // Host document of the active view; every later lookup starts from it and every
                // created shape is placed in it.
                var doc = app.ActiveUIDocument.Document;

                // Either id may be unset; in that case nothing is logged beyond this message and
                // no callback fires.
                if (ElementId1 == null || ElementId2 == null)
                {
                    Run.InputOutput.Log("NO Element here");
                    return;
                }
                Run.InputOutput.Log("ElementId1: " + ElementId1 + " ElementId2: " + ElementId2);
                // The string overload looks up by UniqueId, so this finds only elements that live
                // in the host document itself.
                var element1 = doc.GetElement(ElementId1);
                var element2 = doc.GetElement(ElementId2);
                // For an element held in a linked file, each loaded link is searched for the same
                // unique id, and the first link that has it wins.
                if (element1== null)
                {
                    // fallback logic for real linked/external files
                    var linkInstances = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance));
                    foreach (RevitLinkInstance linkInstance in linkInstances)
                    {
                        Document linkedDoc = linkInstance.GetLinkDocument();
                        if (linkedDoc != null)
                        {
                            Element linkedElement = linkedDoc.GetElement(ElementId1);
                            if (linkedElement != null)
                            {
                                element1 = linkedElement;
                                break;
                            }
                        }
                    }
                }
                // Same link search as above, done separately for the second id.
                if (element2 == null)
                {
                    // fallback logic for real linked/external files
                    var linkInstances = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance));
                    foreach (RevitLinkInstance linkInstance in linkInstances)
                    {
                        Document linkedDoc = linkInstance.GetLinkDocument();
                        if (linkedDoc != null)
                        {
                            Element linkedElement = linkedDoc.GetElement(ElementId2);
                            if (linkedElement != null)
                            {
                                element2 = linkedElement;
                                break;
                            }
                        }
                    }
                }
                Run.InputOutput.Log("Navigating to Clash");
                if (doc == null)
                {
                    Run.InputOutput.Log("Doc is null");
                    return;
                }
                // Tree fallback: element may be managed in a linked file's own document
                if (element1 == null)
                {
                    // The tree fallback runs only for ids that both the host and the link searches
                    // missed.
                    element1 = ResolveFromTreeAcrossDocuments(doc, ElementId1, "Element1");
                    if (element1 != null)
                        Run.InputOutput.Log("Tree fallback found Element1: " + element1.UniqueId);
                    else
                        Run.InputOutput.Log("Element1 is null even after tree fallback");
                }
                if (element2 == null)
                {
                    element2 = ResolveFromTreeAcrossDocuments(doc, ElementId2, "Element2");
                    if (element2 != null)
                        Run.InputOutput.Log("Tree fallback found Element2: " + element2.UniqueId);
                    else
                        Run.InputOutput.Log("Element2 is null even after tree fallback");
                }
                // Both flags are reported together, so the UI can tell which side of the clash is
                // missing.
                bool e1IsNull = element1 == null;
                bool e2IsNull = element2 == null;
                if (e1IsNull || e2IsNull)
                {
                    // ElementsMissing fires before EitherElementNotExists, and no navigation
                    // happens.
                    ElementsMissing?.Invoke(e1IsNull, e2IsNull);
                    EitherElementNotExists?.Invoke(true);
                    return;
                }
                // Reports success before navigation, so listeners see false even if Navigate later
                // fails and returns an empty list.
                EitherElementNotExists?.Invoke(false);
                var ListOfSelectedItem = new List<ElementId>();

                // Navigate opens several inner transactions (category visibility, shape creation,
                // transparency); Assimilate merges them into a single undo entry named
                // "Navigation".
                using (var tg = new TransactionGroup(doc, "Navigation"))
                {
                    tg.Start();
                    ListOfSelectedItem = Navigate(doc, element1, element2);
                    // End the transaction group
                    tg.Assimilate(); // Commit the transaction group
                }
                // Navigate returns an empty list on any internal error, so the callback then
                // receives an empty list.
                ElementsCreatedForHighlighting?.Invoke(ListOfSelectedItem);
                Run.InputOutput.Log("Cnt of ListOfSelectedItem: " + ListOfSelectedItem.Count);
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Navigation Error", "Error occurred: " + ex.Message);
            }

        }

        /// <summary>
        /// Zooms the active view onto the clash of two elements and selects them,
        /// surrounding elements from other documents with enlarged transparent shapes.
        /// </summary>
        public static List<ElementId> Navigate(Document _doc, Element _e1, Element _e2,BoundingBoxXYZ IntersectingBBox = null  )
        {
            try
            {
                Run.InputOutput.Log("FIRST");
                var e1 = _e1;
                var e2 = _e2;
                // Both boxes are in the coordinates of each element's own document; they are moved
                // into host space below.
                var bb1 = e1.get_BoundingBox(null);
                var bb2 = e2.get_BoundingBox(null);

                Transform trans1 = null;
                Transform trans2 = null;
                // The shared registries are read under Run.GlobalData.Gate. A missing key throws
                // here, and the catch below then returns an empty list.
                lock (Run.GlobalData.Gate)
                {

                    var doc1 = Run.GlobalData.Documents[e1.UniqueId];
                    var doc2 = Run.GlobalData.Documents[e2.UniqueId];
                    trans1 = Run.GlobalData.Instances[doc1];
                    trans2 = Run.GlobalData.Instances[doc2];

                }
                // Wraps the host document so its open UI views and its selection can be reached.
                UIDocument uidoc = new UIDocument(_doc);
                var ob = new Autodesk.Revit.DB.BoundingBoxXYZ { Min = bb1.Min, Max = bb1.Max, Transform = trans1 };
                var ab = new Autodesk.Revit.DB.BoundingBoxXYZ();
                ab.Min = bb2.Min;
                ab.Max = bb2.Max;
                ab.Transform = trans2;
                // Each box carries its link transform into ProjectRotation.GetTransformedOutline;
                // the min and max of the resulting outline become the axis-aligned boxes first and
                // second.
                var outline1 = ProjectRotation.GetTransformedOutline(ob);
                var outline2 = ProjectRotation.GetTransformedOutline(ab);

                var first = new Autodesk.Revit.DB.BoundingBoxXYZ { Min = outline1.MinimumPoint, Max = outline1.MaximumPoint };
                var second = new Autodesk.Revit.DB.BoundingBoxXYZ { Min = outline2.MinimumPoint, Max = outline2.MaximumPoint };

                View activeView = _doc.ActiveView;
                // The zoom needs the UIView that matches the active view, not the View element
                // itself.
                var NavigationView = uidoc.GetOpenUIViews().FirstOrDefault(uv => uv.ViewId.Equals(activeView.Id));

                // Null when the two boxes do not overlap with positive size on all three axes.
                var IntersectingBoundingBox = GetBoundingBoxIntersection(first, second);

                // A box passed in by the caller overrides both the computed overlap and the union
                // fallback.
                if (IntersectingBBox != null)
                {
                    IntersectingBoundingBox = IntersectingBBox; // a given bounding box takes priority
                }
                else if (IntersectingBoundingBox == null)
                {
                    // When the boxes do not overlap, the union of both boxes is used so that both
                    // elements stay in frame. Example: (0,0,0)-(1,1,1) and (3,0,0)-(4,1,1) give
                    // (0,0,0)-(4,1,1).
                    IntersectingBoundingBox = new BoundingBoxXYZ
                    {
                        Min = new XYZ(
                         Math.Min(first.Min.X, second.Min.X),
                     Math.Min(first.Min.Y, second.Min.Y),
                          Math.Min(first.Min.Z, second.Min.Z)),
                        Max = new XYZ(
                         Math.Max(first.Max.X, second.Max.X),
                          Math.Max(first.Max.Y, second.Max.Y),
                           Math.Max(first.Max.Z, second.Max.Z))
                    };
                }

                var boundingBox = IntersectingBoundingBox;

                // The zoom rectangle is centred on the chosen box.
                var center = (boundingBox.Min + boundingBox.Max) / 2;

                // Half-extents of the box along each axis.
                var disExtension = (boundingBox.Max - boundingBox.Min) / 2;
                // The largest half-extent sets the padding tier.
                var length = Math.Max(disExtension.X, Math.Max(disExtension.Y, disExtension.Z));
                // Small boxes get more padding: above 50 the factor is 1.2, above 15 it is 1.8,
                // otherwise 3.
                double padding = length > 50 ? 1.2 : length > 15 ? 1.8 : 3;
                // Each padded half-extent is clamped to the range 1.5 to 25. Example: half-extents
                // (2,1,0.5) give length 2 and padding 3, so the result is (6,3,1.5), where Z is
                // raised from 1.5 to the 1.5 minimum.
                var Extension = new XYZ(
                 Math.Max(1.5,Math.Min(disExtension.X * padding, 25)),
               Math.Max(1.5, Math.Min(disExtension.Y * padding, 25)),
                Math.Max(1.5, Math.Min(disExtension.Z * padding, 25)));

                // The rectangle's opposite corners are the centre minus and plus the padded
                // half-extents.
                XYZ tl = center - Extension;
                XYZ br = center + Extension;
                NavigationView.ZoomAndCenterRectangle(tl, br);

                // Fix for the first clash: ensure GenericModel category is visible
                TurnOnGenericModelsCategory(_doc);

               
                Run.InputOutput.Log("navigation till here");
                // True when the element belongs to a document other than the host, that is, to a
                // linked file.
                var isElement1happended = !_e1.Document.Equals(_doc);
                var isElement2happended = !_e2.Document.Equals(_doc);
               
                DirectShape ds1 = null;
                DirectShape ds2 = null;
                
                var ListOfSelectedItem = new List<ElementId>();
                var EltoHighlights = new List<ElementId>();
                // The static set shared with ExternalEvenetManager is reset first, so afterwards
                // it holds only the shapes created in this call.
                ExternalEvenetManager.CurrentHighlightedShapes.Clear();
                if (isElement1happended)
                {
                    // Create an enlarged DirectShape and surround the element with it
                    ds1 = CreateEnlargedDirectShape(_doc, _e1, 1.01f);
                    // Scale 1.01 makes the copy 1% larger about its own centroid. If creation
                    // fails, nothing is added for this element.
                    if (ds1 != null)
                    {
                        // Apply transparency to the DirectShape
                        ApplyTransparencyToElement(_doc, ds1.Id, 100); // 100% transparency
                        ListOfSelectedItem.Add(ds1.Id);
                        EltoHighlights.Add(ds1.Id);
                        ExternalEvenetManager.CurrentHighlightedShapes.Add(ds1.Id);
                    }
                }
                else
                {
                    // A host element is selected directly and is not reported for highlighting.
                    ListOfSelectedItem.Add(_e1.Id);
                }

                // Same handling as the first element: a linked element gets a shape copy, and a
                // host element is selected as it is.
                if (isElement2happended)
                {
                    // Create an enlarged DirectShape and surround the element with it
                    ds2 = CreateEnlargedDirectShape(_doc, _e2, 1.01f);
                    if (ds2 != null)
                    {
                        // Apply transparency to the DirectShape
                        ApplyTransparencyToElement(_doc, ds2.Id, 100); // 100% transparency
                        ListOfSelectedItem.Add(ds2.Id);
                        EltoHighlights.Add(ds2.Id);
                        ExternalEvenetManager.CurrentHighlightedShapes.Add(ds2.Id);
                    }
                }
                else
                {
                    ListOfSelectedItem.Add(_e2.Id);
                }

                // Select the elements (elements within linked model not getting selected)
                uidoc.Selection.SetElementIds(ListOfSelectedItem);
                Run.InputOutput.Log("NAVIGATION IS COMPLETED");
                // Only the created shape ids are returned. The selection, by contrast, also holds
                // host element ids.
                return EltoHighlights;
            }
            catch (Exception ex)
            {
                // Every error inside navigation ends here, and the caller receives an empty list.
                Run.InputOutput.Log("Error : " + ex.Message);
                return new List<ElementId>();
            }

        }

        /// <summary>
        /// Ensures the Generic Models category is visible in the given view.
        /// Revit category IDs are global: BuiltInCategory.OST_GenericModel is always -2000151.
        /// </summary>
        private static void TurnOnGenericModelsCategory(Document _doc)
        {
            // Runs before any DirectShape is created; the shapes are Generic Models, so this keeps
            // them visible in the active view.
            View activeView = _doc.ActiveView;
            Category genericModelsCategory = Category.GetCategory(_doc, BuiltInCategory.OST_GenericModel);

            if (activeView != null && genericModelsCategory != null)
            {
                // The category is changed only when the view allows hiding it and it is currently
                // hidden, so no transaction is opened when nothing needs to change.
                if (activeView.CanCategoryBeHidden(genericModelsCategory.Id) && 
                    activeView.GetCategoryHidden(genericModelsCategory.Id))
                {
                    using (Transaction trans = new Transaction(_doc, "Show Generic Models"))
                    {
                        trans.Start();
                        activeView.SetCategoryHidden(genericModelsCategory.Id, false);
                        trans.Commit();
                    }
                }
            }
        }

        // Method to apply transparency to an element
        public static void ApplyTransparencyToElement(Document doc, ElementId elementId, int transparency)
        {
            // Opens its own transaction, so the caller must not hold an open transaction on this
            // document. A transaction group is fine.
            using (Transaction trans = new Transaction(doc, "Apply Transparency"))
            {
                trans.Start();

                OverrideGraphicSettings ogs = new OverrideGraphicSettings();
                ogs.SetSurfaceTransparency(transparency); // Set the transparency level (0-100)

                // Apply the override graphic settings to the element in the active view
                doc.ActiveView.SetElementOverrides(elementId, ogs);

                trans.Commit();
            }
        }

        /// <summary>
        /// Overlap of two axis-aligned boxes, found per axis as the larger of the minimums and the
        /// smaller of the maximums. Example: (0,0,0)-(4,4,4) and (2,1,3)-(6,5,8) give
        /// (2,1,3)-(4,4,4).
        /// </summary>
        public static BoundingBoxXYZ GetBoundingBoxIntersection(BoundingBoxXYZ bbox1, BoundingBoxXYZ bbox2)
        {
            if (bbox1 == null || bbox2 == null)
                return null;

            XYZ intersectionMin = new XYZ(
                Math.Max(bbox1.Min.X, bbox2.Min.X),
                Math.Max(bbox1.Min.Y, bbox2.Min.Y),
                Math.Max(bbox1.Min.Z, bbox2.Min.Z)
            );

            XYZ intersectionMax = new XYZ(
                Math.Min(bbox1.Max.X, bbox2.Max.X),
                Math.Min(bbox1.Max.Y, bbox2.Max.Y),
                Math.Min(bbox1.Max.Z, bbox2.Max.Z)
            );

            // Boxes that only touch on a face give zero size on that axis and count as no overlap.
            if (intersectionMin.X >= intersectionMax.X ||
                intersectionMin.Y >= intersectionMax.Y ||
                intersectionMin.Z >= intersectionMax.Z)
            {
                Run.InputOutput.Log("This bounding box is not intersecting");
                return null; // No intersection
            }

            return new BoundingBoxXYZ
            {
                Min = intersectionMin,
                Max = intersectionMax
            };
        }

      

        /// <summary>
        /// Builds a Generic Model DirectShape in doc from the element's solids, scaled about each
        /// solid's centroid and moved by the element's link transform. Returns null when nothing
        /// can be built.
        /// </summary>
        public static DirectShape CreateEnlargedDirectShape(Document doc, Element element, float scaleFactor = 1.1f)
        {
            if (element == null || doc == null)
                return null;

            // Fine detail gives the most detailed solids, and hidden geometry is left out.
            Options options = new Options
            {
                ComputeReferences = true,
                IncludeNonVisibleObjects = false,
                DetailLevel = ViewDetailLevel.Fine // Ensures detailed geometry
            };

            // The geometry is in the coordinates of the element's own document, which can be a
            // linked one.
            GeometryElement geomElement = element.get_Geometry(options);

            if (geomElement == null)
            {
                TaskDialog.Show("Error", "Geometry not found.");
                return null;
            }

            DirectShape enlargedDirectShape = null;

            // The shape is created inside its own transaction. It rolls back when no solid is
            // usable or when an exception is thrown.
            using (Transaction tx = new Transaction(doc, "Create Enlarged DirectShape"))
            {
                tx.Start();

                try
                {
                    List<GeometryObject> enlargedSolids = new List<GeometryObject>();

                    // Transform of the element's document into the host document
                    Transform transform = null;

                    // The same registry lookup as in Navigate, done under the shared lock. It
                    // yields the transform from the element's document into the host.
                    lock (Run.GlobalData.Gate)
                    {
                        transform = Run.GlobalData.Instances[Run.GlobalData.Documents[element.UniqueId]];
                    }

                    // Only top-level solids, plus solids one level inside a GeometryInstance, are
                    // used. Solids without faces are skipped.
                    foreach (GeometryObject obj in geomElement)
                    {
                        // Check for Solid directly
                        if (obj is Solid solid && solid.Faces.Size > 0)
                        {
                            ProcessSolid(solid, scaleFactor, enlargedSolids, transform);
                        }
                        // Check for GeometryInstance (contains a Solid)
                        else if (obj is GeometryInstance instance)
                        {
                            // Instance geometry already has the instance's placement applied, so
                            // its solids are in the same space as top-level solids.
                            GeometryElement instanceGeom = instance.GetInstanceGeometry();
                            if (instanceGeom != null)
                            {
                                foreach (GeometryObject instObj in instanceGeom)
                                {
                                    if (instObj is Solid instSolid && instSolid.Faces.Size > 0)
                                    {
                                        ProcessSolid(instSolid, scaleFactor, enlargedSolids, transform);
                                    }
                                }
                            }
                        }
                    }

                    // Every solid may have been dropped by ProcessSolid; without any solid no
                    // shape is created.
                    if (enlargedSolids.Count == 0)
                    {
                        Run.InputOutput.Log("No valid solids found.");
                        tx.RollBack();
                        return null;
                    }

                    // The category is Generic Model, which is why Navigate first makes sure that
                    // category is visible.
                    var EnlargedDetailedDirectShape = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
                    EnlargedDetailedDirectShape.ApplicationId = "RevitAPI";
                    EnlargedDetailedDirectShape.ApplicationDataId = "DirectShapeSolid";
                    // Sets the shape's geometry to all the collected solids.
                    EnlargedDetailedDirectShape.SetShape(enlargedSolids);

                    tx.Commit();

                    // Selects the new shape right after the commit; Navigate later replaces this
                    // selection with the full list.
                    var uidoc = new Autodesk.Revit.UI.UIDocument(doc);
                    // Select the elements (elements within linked model not getting selected)
                    uidoc.Selection.SetElementIds((new List<ElementId> { EnlargedDetailedDirectShape.Id }));
                    enlargedDirectShape = EnlargedDetailedDirectShape;
                }
                catch (Exception ex)
                {
                    Run.InputOutput.Log("Error: " + ex.Message);
                    tx.RollBack();
                }
            }

            // Holds the new shape only when the commit and the selection both succeeded; otherwise
            // it is null.
            return enlargedDirectShape;
        }

        // Method to process a solid, enlarge it, and apply the transform
        private static void ProcessSolid(Solid solid, double scaleFactor, List<GeometryObject> solidList, Transform transform)
        {
            // 1. Get solid centroid (true centroid in local space)
            XYZ centroid = GetSolidCentroid(solid);
            // A solid whose centroid cannot be found is dropped, and nothing is added for it.
            if (centroid == null)
                return;

            // 2. Translate solid so its centroid is at origin (in local space)
            Transform toOrigin = Transform.CreateTranslation(-centroid);

            // 3. Scale the solid (in local space, now at origin)
            Transform scaleTransform = Transform.Identity;
            // Scaling the identity basis vectors gives a uniform scale about the origin.
            scaleTransform.BasisX = scaleFactor * scaleTransform.BasisX;
            scaleTransform.BasisY = scaleFactor * scaleTransform.BasisY;
            scaleTransform.BasisZ = scaleFactor * scaleTransform.BasisZ;

            // 4. Translate solid back to its original centroid (local space)
            Transform fromOrigin = Transform.CreateTranslation(centroid);

            // 5. Compose all transforms: first to origin, then scale, then back, then to world/host space
            Transform finalTransform = transform.Multiply(fromOrigin.Multiply(scaleTransform).Multiply(toOrigin));

            // 6. Apply to solid
            Solid transformedSolid = SolidUtils.CreateTransformed(solid, finalTransform);

            // Only solids with positive volume after the transform are kept.
            if (transformedSolid != null && transformedSolid.Volume > 0)
            {
                solidList.Add(transformedSolid);
            }
            else
            {
                Run.InputOutput.Log("Enlarged Solid is null");
            }
        }

        // Helper to get the true centroid of a solid (in local/model coordinates)
        private static XYZ GetSolidCentroid(Solid solid)
        {
            // Evaluates each face's surface at the middle of its UV bounding box and averages
            // those points. For a box solid, the six face midpoints average to the box centre.
            var points = new List<XYZ>();
            foreach (Face face in solid.Faces)
            {
                BoundingBoxUV bbUV = face.GetBoundingBox();
                // UV midpoint example: a UV box (0,0)-(2,4) gives (1,2).
                UV uv = (bbUV.Min + bbUV.Max) / 2.0;
                var pt = face.Evaluate(uv);
                points.Add(pt);
            }
            if (points.Count == 0)
                return null;
            // The average is taken per axis, so every face counts equally whatever its area.
            double cx = points.Average(p => p.X);
            double cy = points.Average(p => p.Y);
            double cz = points.Average(p => p.Z);
            return new XYZ(cx, cy, cz);
        }
        /// <summary>
        /// Name Revit shows for this external event.
        /// </summary>
        public string GetName()
        {
            return "Navigate to Clash";
        }

    }



    /// <summary>
    /// Resolves pairs of numeric element ids against the active document and its links, and builds
    /// one clash row per resolved pair.
    /// </summary>
    public class GetRevitElementHandler : IExternalEventHandler
    {
        /// <summary>
        /// Each tuple holds two numeric element ids, turned into ElementId values in Execute.
        /// </summary>
        public List<(long, long)> elementIds { get; set; }
        /// <summary>
        /// Receives the built rows. It is not invoked when Execute throws.
        /// </summary>
        public Action<List<CalvefenMainRow>> onDone { get; set; } = null;
        /// <summary>
        /// Looks in the base document first, then in each loaded link by the same numeric id; the
        /// first link that has it wins. The flag is only ever set to true, never reset to false.
        /// </summary>
        public static Autodesk.Revit.DB.Element FetchElementFromAllLinkedFilesOrbaseFile(Autodesk.Revit.DB.ElementId id, Autodesk.Revit.DB.Document document, ref bool belongsToBaseFile)
        {
            try
            {
                if (document == null || id == null)
                {
                    throw new Exception("Document or id is null");
                }
                // A hit here means the element lives in the base document.
                var firstElement = document.GetElement(id);
                if (firstElement != null) // this element belongs to the passed base document
                {
                    belongsToBaseFile = true;
                    return firstElement;
                }
                // this element is not available within the document, searching in the linked files
                var linkedDocuments = new Autodesk.Revit.DB.FilteredElementCollector(document).OfClass(typeof(Autodesk.Revit.DB.RevitLinkInstance)).Cast<Autodesk.Revit.DB.RevitLinkInstance>();
                // Numeric ids are per document, so the same number can name different elements in
                // different links.
                foreach (var linkedDocumenty in linkedDocuments)
                {
                    if (linkedDocumenty != null)
                    {
                        var linkedDocument = linkedDocumenty.GetLinkDocument();
                        if (linkedDocument != null)
                        {
                            Autodesk.Revit.DB.Element fetchedElement = linkedDocument.GetElement(id);
                            if (fetchedElement != null)
                            {
                                return fetchedElement;
                            }
                        }
                    }
                }
                // not available in both the base file or any of the linked document
                return null;
            }
            catch (Exception ex)
            {
                // A null argument and any Revit error are both logged, then rethrown as a new
                // exception with the same message.
                Run.InputOutput.Log("Error fetching element from all linked files or base file: " + ex.Message);
                throw new Exception("Error fetching element from all linked files or base file: " + ex.Message);
            }
        }
        public void Execute(UIApplication app)
        {
            try
            {
                // A missing active document throws, and the catch below then rethrows it.
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null)
                {
                    throw new Exception("Document is null");
                }

                var listToKeep = new List<CalvefenMainRow>();
                // Pairs are processed in order, and a pair with an unresolved id is skipped.
                foreach (var ids in elementIds)
                {
                    var (Item1, Item2) = (ids.Item1, ids.Item2);
                    // One flag is shared by both lookups, so it ends up true when at least one
                    // element of the pair is found in the base document.
                    bool belongsToBaseFile = false;
                    var colone1 = new ElementId(Item1);
                    var colone2 = new ElementId(Item2);
                    // Both ids are resolved separately through the same base-then-links search.
                    var el1 = FetchElementFromAllLinkedFilesOrbaseFile(colone1, doc, ref belongsToBaseFile);
                    var el2 = FetchElementFromAllLinkedFilesOrbaseFile(colone2, doc, ref belongsToBaseFile);
                    // A pair is dropped if either element is not found anywhere.
                    if (el1 == null || el2 == null)
                        continue;

                    // If any one of both element is from different document then use it
                    // Ideally both should be from the same document
                    if (belongsToBaseFile == true)
                    {
                        // Builds a row from both elements' unique ids and numeric ids; the unique
                        // id is also written as the VID.
                        var samRows = new CalvefenMainRow().AddUniqueId1(el1.UniqueId.ToString())
                                .AddUniqueId2(el2.UniqueId.ToString())
                                .AddElement1Id(Run.ElementIdHelper.GetIdValue(el1.Id))
                                .AddElement2Id(Run.ElementIdHelper.GetIdValue(el2.Id))
                                .AddElement1VID(el1.UniqueId.ToString())
                                .AddElement2VID(el2.UniqueId.ToString());
                        // The category is derived from the two UID values just stored on the row.
                        samRows.ClashCategory = HubarocHelpers.GetClashCategory(samRows.Element1UID, samRows.Element2UID);
                        listToKeep.Add(samRows);
                    }

                }
                // Rows appear in the same order as the input pairs, minus the pairs that were
                // skipped.
                onDone?.Invoke(listToKeep);
            }
            catch (Exception ex)
            {
                // Logged, then rethrown, so the error reaches the event's caller.
                Run.InputOutput.Log("Error executing GetRevitElement: " + ex.Message);
                throw new Exception("Error executing GetRevitElement: " + ex.Message);
            }
        }
        public string GetName()
        {
            return "GetRevitElement";
        }
    }
}
