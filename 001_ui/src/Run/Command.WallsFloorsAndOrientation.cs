/*
 * Gathers walls and floors from several Revit documents, maps each element's bounding box into one
 * global frame, and stores the results in GlobalData. Walls are indexed in two quadtrees, one for
 * X-running walls and one for Y-running walls. Each wall then probes its own tree through
 * GetProximity2. A wall with no neighbour on one side, across its run, is recorded in
 * GlobalData.ExternalWalls under that open side, and GetCategoryName reads this map, so fetchWalls
 * has to run first. Floors become Floor records appended to two GlobalData lists, sorted by top
 * and by bottom elevation. Helpers give a curve element's dominant axis and collect solids and
 * edge points from geometry.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

using static NetTopologySuite.Simplify.DouglasPeuckerSimplifier;
using NetTopologySuite.Index.Quadtree;
using NetTopologySuite.Index.Strtree;
using Newtonsoft.Json;
using System.Diagnostics;
using static Run.InputOutput;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.Exceptions;

namespace Run
{
    public partial class Command : IExternalCommand, IExternalCommandAvailability
    {

        //***Walls***//
        public static void fetchWalls(List<Document> DocList, Dictionary<Document, Transform> Instances, BoundingBoxIntersectsFilter filter)
        {
            // Any exception during collection or probing is logged and shown in a dialog. The
            // method then returns, and ExternalWalls may be only partly filled.
            try
            {
                // Walls are split by orientation so that each wall is compared only with walls
                // running the same way.
                Quadtree<Cuboid> xQuadtree = new Quadtree<Cuboid>();
                Quadtree<Cuboid> yQuadtree = new Quadtree<Cuboid>();
                // Keyed by UniqueId. If two documents yield the same UniqueId, both elements go
                // into allElements, but both map to the document seen last.
                Dictionary<string, Document> elementToDocMap = new Dictionary<string, Document>();

                // ExternalWalls is replaced on every call, so walls marked in an earlier run do
                // not carry over. GlobalData.Conversion is only added to, never reset here.
                GlobalData.ExternalWalls = new Dictionary<string, string>();

                List<Element> allElements = new List<Element>();

                foreach (Document doc in DocList)
                {
                    FilteredElementCollector col3 = new FilteredElementCollector(doc).WhereElementIsNotElementType().OfCategory(BuiltInCategory.OST_Walls);

                    // A document without an entry in Instances is still searched, using the
                    // identity transform, so its filter box is applied unchanged.
                    if (!Instances.TryGetValue(doc, out Transform transform))
                    {
                        InputOutput.Log($@"Missing transform for document: {doc.Title}", @"C:\Users\user\Desktop\Project\MCPServer\copilot\listener\build\Class1.cs", 4559);
                        transform = Transform.Identity;
                    }
                    // Inverting the document's transform moves the shared filter outline back into
                    // that document's own coordinates, so the collector compares boxes in one
                    // frame.
                    transform = transform.Inverse;
                    BoundingBoxIntersectsFilter filter2 = new BoundingBoxIntersectsFilter(Command.TransformOutlineTo(filter.GetBoundingBox(), transform));
                    col3 = col3.WherePasses(filter2);

                    // Elements with a null or empty UniqueId are dropped, because UniqueId is the
                    // key for every map used below.
                    foreach (Element z in col3) { if (z != null) { if (!string.IsNullOrEmpty(z.UniqueId)) { elementToDocMap[z.UniqueId] = doc; allElements.Add(z); } } }
                }

                // First pass: compute each kept wall's global box and orientation, and fill the
                // two trees before any wall is probed.
                Dictionary<string, string> elementOrientationMap = new Dictionary<string, string>();

                foreach (Element element in allElements)
                {
                    if (!elementToDocMap.TryGetValue(element.UniqueId, out Document doc))
                    {
                        InputOutput.Log($@"Document not found for wall: {element.UniqueId}", @"C:\Users\user\Desktop\Project\MCPServer\copilot\listener\build\Class1.cs", 4587);
                        continue;
                    }
                    else
                    {
                        // A missing transform is only logged; the wall is still processed with
                        // whatever GetModelToGlobalTransform returns.
                        if (!Instances.ContainsKey(doc))
                        {
                            InputOutput.Log($@"Transform not found for wall's document.", @"C:\Users\user\Desktop\Project\MCPServer\copilot\listener\build\Class1.cs", 4593);
                        }

                        Transform modelToGlobalTransform = GetModelToGlobalTransform(doc, RotateTransform, Instances);

                        // GetBoundingBox2 returns [MinX, MinY, MinZ, MaxX, MaxY, MaxZ], the order
                        // used for Cuboid here and for currentWall below. A MinX of
                        // double.MaxValue marks an element with no usable box.
                        double[] BBox = GetBoundingBox2(element, modelToGlobalTransform);

                        // Skipped walls get no orientation entry, so the second pass logs
                        // "Orientation not found" for them and skips them too.
                        if (BBox[0] == double.MaxValue || RevitPlugin.UI.Views.Samroc.helpers.HubarocHelpers.IsElementOutsideGlobalSectionBox(element)) { continue; }

                        // Orientation is taken after the global transform, so a wall in a rotated
                        // link is classed by its direction in the global frame.
                        string orientation = GetOrientation(element, modelToGlobalTransform);
                        elementOrientationMap[element.UniqueId] = orientation;

                        Cuboid c = new Cuboid(BBox[0], BBox[1], BBox[2], BBox[3], BBox[4], BBox[5], element.UniqueId.ToString());

                        // Walls oriented "Z", point-based, or null still get a map entry, but they
                        // go into neither tree.
                        if (orientation == "X")
                        {
                            xQuadtree.Insert(c.Envelope, c);
                        }
                        else if (orientation == "Y")
                        {
                            yQuadtree.Insert(c.Envelope, c);
                        }
                    }

                }

                // Second pass: every tree is complete by now, so each probe sees all indexed
                // walls, whatever their order in allElements.
                foreach (Element element in allElements)
                {
                    if (!elementOrientationMap.TryGetValue(element.UniqueId, out string orientation))
                    {
                        InputOutput.Log($@"Orientation not found for wall: {element.UniqueId}", @"C:\Users\user\Desktop\Project\MCPServer\copilot\listener\build\Class1.cs", 4626);
                        continue;
                    }

                    if (!elementToDocMap.TryGetValue(element.UniqueId, out Document doc))
                    {
                        InputOutput.Log($@"Document not found for wall: {element.UniqueId}", @"C:\Users\user\Desktop\Project\MCPServer\copilot\listener\build\Class1.cs", 4632);
                        continue;
                    }

                    Transform modelToGlobalTransform = GetModelToGlobalTransform(doc, RotateTransform, Instances);

                    var BBox = GetBoundingBox2(element, modelToGlobalTransform);

                    // The box is recomputed in the same way as in the first pass, so the same
                    // walls drop out here.
                    if (BBox[0] == double.MaxValue) { continue; }

                    // Any orientation other than "Y" probes the X tree.
                    var quadtree = orientation == "Y" ? yQuadtree : xQuadtree;

                    // GetProximity2 reads only the six Min/Max keys; "Id" is carried along but not
                    // used by it.
                    Dictionary<string, double> currentWall = new Dictionary<string, double>
                    {
                        { "Id", ElementIdHelper.GetIdValue(element.Id) },
                        { "MinX", BBox[0] },
                        { "MinY", BBox[1] },
                        { "MinZ", BBox[2] },
                        { "MaxX", BBox[3] },
                        { "MaxY", BBox[4] },
                        { "MaxZ", BBox[5] }
                    };

                    // An empty set means no candidate is excluded by its Id.
                    var existingIntervals = new HashSet<String>();
                    // Passing 1 selects the long probe reach of 40000000 and an inset of 50 on the
                    // two cross axes.
                    var proximity = GetProximity2(currentWall, existingIntervals, quadtree, 1);

                    double Nearest = double.MaxValue;
                    double Farthest = double.MinValue;
                    // The axis across the wall: "Y" for an X-running wall, "X" for any other
                    // orientation.
                    string NorSorw = orientation == "X" ? "Y" : "X";



                    // For an X-running wall, Nearest becomes the MinY of the closest wall above it
                    // and Farthest the MaxY of the closest wall below it. A Y-running wall does
                    // the same along X.
                    if (orientation == "X")
                    {
                        Nearest = proximity["MaxY"];
                        Farthest = proximity["MinY"];
                    }
                    else if (orientation == "Y")
                    {
                        Nearest = proximity["MaxX"];
                        Farthest = proximity["MinX"];
                    }

                    // An open side leaves a sentinel in place. For example, an X wall with a wall
                    // below but none above keeps Nearest at double.MaxValue and is stored as
                    // "MaxY". With a wall above but none below it is stored as "MinY". If both
                    // sides are open, "Max" wins. An orientation other than X or Y sets neither
                    // value, so such a wall is stored as "MaxX".
                    if (Nearest == double.MaxValue || Farthest == double.MinValue)
                    {
                        // Only walls marked external get a UniqueId-to-numeric-Id entry in
                        // Conversion.
                        GlobalData.Conversion[element.UniqueId] = ElementIdHelper.GetIdValue(element.Id);
                        GlobalData.ExternalWalls[element.UniqueId] = Nearest == double.MaxValue ? $"Max{NorSorw}" : $"Min{NorSorw}";
                    }
                }


            }
            catch (Exception ex)
            {
                // ex.ToString() keeps the inner exceptions in the log, while the dialog shows the
                // message and stack trace.
                InputOutput.Log($"Exception in fetchWalls:\n{ex.ToString()}", @"C:\Users\user\Desktop\Project\MCPServer\copilot\listener\build\Class1.cs", 4681);
                TaskDialog.Show("Error Fetching Walls", $"An error occurred during wall extraction.\n\nDetails:\n{ex.Message}\n\nStack Trace:\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Any Wall whose StructuralUsage is not NonBearing counts, including bearing and combined
        /// usage. Non-wall elements and null give false.
        /// </summary>
        public static bool IsShearWall(Element element)
        {
            if (element == null) return false;

            if (element is Wall wall)
            {
                if (wall.StructuralUsage != Autodesk.Revit.DB.Structure.StructuralWallUsage.NonBearing)
                {
                    return true;
                }
            }

            return false;
        }

        public static string GetCategoryName(Element element)
        {
            // A null element or an element with no category yields an empty string, never a null.
            if (element?.Category == null)
            {
                return "";
            }

            bool isWallElement = element is Wall;
            // Reflects the ExternalWalls filled by the most recent fetchWalls call.
            bool isExternalWall = GlobalData.ExternalWalls.ContainsKey(element.UniqueId);
            bool isShearWall = isWallElement && IsShearWall(element);

            // Logs on every call, so calling this in a loop writes one line per element.
            InputOutput.Log($@"Category Name: {element.Category.Name} {ElementIdHelper.GetIdValue(element.Category.Id)} {element.UniqueId} " +
                           $@"isWallElement={isWallElement} isShearWall={isShearWall} isExternalWall={isExternalWall}", @"C:\Users\user\Desktop\Project\MCPServer\copilot\listener\build\Class1.cs", 4704);

            // Internal walls are relabelled: walls with any structural usage become "Structural
            // Columns", and the others become "Walls". External walls and all other elements keep
            // their own category name.
            if (isWallElement && !isExternalWall)
            {
                return isShearWall ? "Structural Columns" : "Walls";
            }

            return element.Category.Name;
        }

        //***Flooreee***//

        public static void fetchFloors_without_filter(List<Document> DocList, Dictionary<Document, Transform> Instances)
        {
            Dictionary<string, long> floorIdMap = new Dictionary<string, long>();
            Dictionary<string, Document> floortDocMap = new Dictionary<string, Document>();
            var allElements = new List<Element>();

            // Every floor in every document is taken, with no spatial filter and no try/catch, so
            // any exception reaches the caller.
            foreach (Document doc in DocList)
            {
                var collector = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .OfCategory(BuiltInCategory.OST_Floors)
                    .ToElements();

                // Unlike fetchFloors, there is no check here for a null or empty UniqueId.
                foreach (var element in collector)
                {
                    floortDocMap[element.UniqueId] = doc;
                    allElements.Add(element);
                }
            }

            foreach (var element in allElements)
            {
                if (floortDocMap.TryGetValue(element.UniqueId, out Document doc) == false)
                {
                    InputOutput.Log($@"No associated document found for floor element: {element.UniqueId}", @"C:\Users\user\Desktop\Project\MCPServer\copilot\listener\build\Class1.cs", 4740);
                    continue;
                }

                floorIdMap[element.UniqueId] = ElementIdHelper.GetIdValue(element.Id);

                Transform modelToGlobalTransform = GetModelToGlobalTransform(doc, RotateTransform, Instances);
                
                var BBox = GetBoundingBox2(element, modelToGlobalTransform);

                // Floors without a box, or outside the global section box, are not added to either
                // list.
                if (BBox[0] == double.MaxValue || RevitPlugin.UI.Views.Samroc.helpers.HubarocHelpers.IsElementOutsideGlobalSectionBox(element)) { continue; }

                // Floor takes the UniqueId first, then MinX, MinY, MinZ, MaxX, MaxY, MaxZ, in the
                // order GetBoundingBox2 returns them.
                var floorInstance = new Floor(element.UniqueId, BBox[0], BBox[1], BBox[2], BBox[3], BBox[4], BBox[5]);
                // The same instance goes into both lists. Neither list is cleared here, so each
                // call appends to what is already there.
                GlobalData.floors1.Add(floorInstance);
                GlobalData.floors2.Add(floorInstance);
            }

            // floors1 is ordered by ascending top elevation and floors2 by ascending bottom
            // elevation. List.Sort is not stable, so floors with equal values may come out in any
            // order.
            GlobalData.floors1.Sort((f1, f2) => (f1.MaxZ.CompareTo(f2.MaxZ)));
            GlobalData.floors2.Sort((f1, f2) => (f1.MinZ.CompareTo(f2.MinZ)));
        }

        /// <summary>
        /// Same output as fetchFloors_without_filter, but each document is first restricted to
        /// floors whose boxes meet the filter outline, mapped into that document's frame. Errors
        /// are caught and reported.
        /// </summary>
        public static void fetchFloors(List<Document> DocList, Dictionary<Document, Transform> Instances, BoundingBoxIntersectsFilter filter)
        {
            try
            {
                Dictionary<string, long> floorIdMap = new Dictionary<string, long>();
                Dictionary<string, Document> floortDocMap = new Dictionary<string, Document>();
                var allElements = new List<Element>();

                foreach (Document doc in DocList)
                {
                    var collector = new FilteredElementCollector(doc).WhereElementIsNotElementType().OfCategory(BuiltInCategory.OST_Floors);

                    if (!Instances.TryGetValue(doc, out Transform transform))
                    {
                        InputOutput.Log($@"Missing transform for document: {doc.Title}", @"C:\Users\user\Desktop\Project\MCPServer\copilot\listener\build\Class1.cs", 4780);
                        transform = Transform.Identity;
                    }
                    // The inverse maps the shared outline into this document's coordinates, as in
                    // fetchWalls.
                    transform = transform.Inverse;
                    BoundingBoxIntersectsFilter filter2 = new BoundingBoxIntersectsFilter(Command.TransformOutlineTo(filter.GetBoundingBox(), transform));
                    collector = collector.WherePasses(filter2);

                    foreach (var element in collector)
                    {
                        // Null elements and empty UniqueIds are skipped, because UniqueId is the
                        // key for floortDocMap.
                        if (element != null)
                        {
                            if (!string.IsNullOrEmpty(element.UniqueId))
                            {
                                floortDocMap[element.UniqueId] = doc;
                                allElements.Add(element);
                            }
                        }
                    }
                }

                foreach (var element in allElements)
                {
                    if (floortDocMap.TryGetValue(element.UniqueId, out Document doc) == false)
                    {
                        InputOutput.Log($@"No associated document found for floor element: {element.UniqueId}", @"C:\Users\user\Desktop\Project\MCPServer\copilot\listener\build\Class1.cs", 4810);
                        continue;
                    }

                    // Only logged; GetModelToGlobalTransform is still called for this document.
                    if(Instances.ContainsKey(doc) == false)
                    {
                        InputOutput.Log($@"No transform found for document associated with floor: {doc.Title}", @"C:\Users\user\Desktop\Project\MCPServer\copilot\listener\build\Class1.cs", 4816);
                    }

                    floorIdMap[element.UniqueId] = ElementIdHelper.GetIdValue(element.Id);

                    Transform modelToGlobalTransform = GetModelToGlobalTransform(doc, RotateTransform, Instances);
                
                    var BBox = GetBoundingBox2(element, modelToGlobalTransform);

                if (BBox[0] == double.MaxValue || RevitPlugin.UI.Views.Samroc.helpers.HubarocHelpers.IsElementOutsideGlobalSectionBox(element)) { continue; }

                    var floorInstance = new Floor(element.UniqueId, BBox[0], BBox[1], BBox[2], BBox[3], BBox[4], BBox[5]);
                    GlobalData.floors1.Add(floorInstance);
                    GlobalData.floors2.Add(floorInstance);
                }

                // The sort runs after all documents are added, so the two orders cover floors from
                // every document, including any left from earlier calls.
                GlobalData.floors1.Sort((f1, f2) => (f1.MaxZ.CompareTo(f2.MaxZ)));
                GlobalData.floors2.Sort((f1, f2) => (f1.MinZ.CompareTo(f2.MinZ)));
            }
            catch (Exception ex)
            {
                InputOutput.Log($"Exception in fetchFloors:\n{ex.ToString()}", @"C:\Users\user\Desktop\Project\MCPServer\copilot\listener\build\Class1.cs", 4842);
                TaskDialog.Show("Error Fetching Floors", $"An error occurred while extracting floor data from the model.\n\nDetails:\n{ex.Message}\n\nStack Trace:\n{ex.StackTrace}");
            }
        }


        //================================================================= Helper Functions ====================================================

        //Proximity Finder
        public static Dictionary<string, double> GetProximity2(Dictionary<string, double> coordinates, HashSet<string> system, Quadtree<Cuboid> kdTree, int f = 0)
        {
            // With the default f of 0, each probe reaches 10000 past its face and is as wide as
            // the element. With f equal to 1, it reaches 40000000 and is inset by 50 on the two
            // other axes.
            int Offset = 10000;
            int SecOffset = 0;

            if (f == 1)
            {
                Offset = 40000000;
                SecOffset = 50;
            }
            // Each probe box starts 20 inside one face and extends outward by Offset. For example,
            // with MinX 1000 and f 1, the X-min probe spans X from 1000 - 40000000 to 1020, and Y
            // from MinY + 50 to MaxY - 50. The negative numbers are only the Ids given to the
            // probe boxes.
            Cuboid XMinproxCuboid = new Cuboid(coordinates["MinX"] - Offset, coordinates["MinY"] + SecOffset, coordinates["MinZ"] + SecOffset, coordinates["MinX"] + 20, coordinates["MaxY"] - SecOffset, coordinates["MaxZ"] - SecOffset, (-10000000).ToString());
            Cuboid YMinproxCuboid = new Cuboid(coordinates["MinX"] + SecOffset, coordinates["MinY"] - Offset, coordinates["MinZ"] + SecOffset, coordinates["MaxX"] - SecOffset, coordinates["MinY"] + 20, coordinates["MaxZ"] - SecOffset, (-10000001).ToString());
            Cuboid ZMinproxCuboid = new Cuboid(coordinates["MinX"] + SecOffset, coordinates["MinY"] + SecOffset, coordinates["MinZ"] - Offset, coordinates["MaxX"] - SecOffset, coordinates["MaxY"] - SecOffset, coordinates["MinZ"] + 20, (-10000002).ToString());
            Cuboid XMaxproxCuboid = new Cuboid(coordinates["MaxX"] - 20, coordinates["MinY"] + SecOffset, coordinates["MinZ"] + SecOffset, coordinates["MaxX"] + Offset, coordinates["MaxY"] - SecOffset, coordinates["MaxZ"] - SecOffset, (-10000003).ToString());
            Cuboid YMaxproxCuboid = new Cuboid(coordinates["MinX"] + SecOffset, coordinates["MaxY"] - 20, coordinates["MinZ"] + SecOffset, coordinates["MaxX"] - SecOffset, coordinates["MaxY"] + Offset, coordinates["MaxZ"] - SecOffset, (-10000004).ToString());
            // The Z-max probe starts 200 below the top face rather than 20, but the later filter
            // still requires a candidate's MinZ to exceed MaxZ - 20.
            Cuboid ZMaxproxCuboid = new Cuboid(coordinates["MinX"] + SecOffset, coordinates["MinY"] + SecOffset, coordinates["MaxZ"] - 200, coordinates["MaxX"] - SecOffset, coordinates["MaxY"] - SecOffset, coordinates["MaxZ"] + Offset, (-10000005).ToString());

            // Quadtree.Query can return items whose envelopes do not actually overlap the search
            // area, so each list is checked again below with Cuboid.Intersects.
            var xMinprox = kdTree.Query(XMinproxCuboid.Envelope).Cast<Cuboid>().ToList();
            var yMinprox = kdTree.Query(YMinproxCuboid.Envelope).Cast<Cuboid>().ToList();
            var zMinprox = kdTree.Query(ZMinproxCuboid.Envelope).Cast<Cuboid>().ToList();
            var xMaxprox = kdTree.Query(XMaxproxCuboid.Envelope).Cast<Cuboid>().ToList();
            var yMaxprox = kdTree.Query(YMaxproxCuboid.Envelope).Cast<Cuboid>().ToList();
            var zMaxprox = kdTree.Query(ZMaxproxCuboid.Envelope).Cast<Cuboid>().ToList();

            // double.MinValue on a Min key or double.MaxValue on a Max key means no neighbour was
            // found on that side; fetchWalls tests for exactly these values.
            var result = new Dictionary<string, double>
            {
                { "MinX",  double.MinValue},
                { "MinY",  double.MinValue},
                { "MinZ",  double.MinValue},
                { "MaxX",  double.MaxValue},
                { "MaxY",  double.MaxValue},
                { "MaxZ",  double.MaxValue}
            };

            //For X Ones
            if (xMinprox.Count() > 0)
            {
                // Keeps candidates whose right face lies below MinX + 20, that is, left of the
                // element or overlapping it by less than 20, and that truly intersect the probe.
                xMinprox = xMinprox.Where(e => (e.MaxX < (coordinates["MinX"] + 20)) && (e.Intersects(XMinproxCuboid))).ToList();
                if (xMinprox.Count() > 0)
                {
                    Cuboid nearEle = xMinprox[0];
                    // The largest MaxX is the neighbour nearest to the left face. Only candidates
                    // with MaxX above -11000000 can be chosen. Example: with MinX 1000 and
                    // candidates ending at 400 and 900, the result is 900.
                    double maxVal = -11000000;
                    bool isFound = false;
                    foreach (var ele in xMinprox)
                    {
                        // Ids in system are passed over. If every candidate is excluded, isFound
                        // stays false and the sentinel remains.
                        if (ele.MaxX > maxVal && !system.Contains(ele.Id))
                        {
                            isFound = true;
                            nearEle = ele;
                            maxVal = ele.MaxX;
                        }
                    }
                    if (isFound) { result["MinX"] = nearEle.MaxX; }
                }
            }
            if (xMaxprox.Count() > 0)
            {
                // Mirror of the min side: keeps candidates whose left face lies beyond MaxX - 20,
                // and intersect the probe.
                xMaxprox = xMaxprox.Where(e => (e.MinX > (coordinates["MaxX"] - 20)) && (e.Intersects(XMaxproxCuboid))).ToList();
                if (xMaxprox.Count() > 0)
                {
                    Cuboid nearEle = xMaxprox[0];
                    // The smallest MinX is the neighbour nearest to the right face. Only
                    // candidates with MinX below 11000000 can be chosen.
                    double maxVal = 11000000;
                    bool isFound = false;
                    foreach (var ele in xMaxprox)
                    {
                        if (ele.MinX < maxVal && !system.Contains(ele.Id))
                        {
                            isFound = true;
                            nearEle = ele;
                            maxVal = ele.MinX;
                        }
                    }
                    if (isFound) { result["MaxX"] = nearEle.MinX; }
                }
            }

            //For Y Ones
            if (yMinprox.Count() > 0)
            {
                // Same rule along Y: candidates below the element must end under MinY + 20.
                yMinprox = yMinprox.Where(e => (e.MaxY < (coordinates["MinY"] + 20)) && (e.Intersects(YMinproxCuboid))).ToList();
                if (yMinprox.Count() > 0)
                {
                    Cuboid nearEle = yMinprox[0];
                    double maxVal = -11000000;
                    bool isFound = false;
                    foreach (var ele in yMinprox)
                    {
                        if (ele.MaxY > maxVal && !system.Contains(ele.Id))
                        {
                            isFound = true;
                            nearEle = ele;
                            maxVal = ele.MaxY;
                        }
                    }
                    if (isFound) { result["MinY"] = nearEle.MaxY; }
                }
            }
            if (yMaxprox.Count() > 0)
            {
                // Candidates above the element must start past MaxY - 20; the smallest MinY wins.
                yMaxprox = yMaxprox.Where(e => (e.MinY > (coordinates["MaxY"] - 20)) && (e.Intersects(YMaxproxCuboid))).ToList();
                if (yMaxprox.Count() > 0)
                {
                    Cuboid nearEle = yMaxprox[0];
                    double maxVal = 11000000;
                    bool isFound = false;
                    foreach (var ele in yMaxprox)
                    {
                        if (ele.MinY < maxVal && !system.Contains(ele.Id))
                        {
                            isFound = true;
                            nearEle = ele;
                            maxVal = ele.MinY;
                        }
                    }
                    if (isFound) { result["MaxY"] = nearEle.MinY; }
                }
            }

            //For Z Ones
            if (zMinprox.Count() > 0)
            {
                // Same rule along Z: candidates below must end under MinZ + 20, and the highest
                // top is kept.
                zMinprox = zMinprox.Where(e => (e.MaxZ < (coordinates["MinZ"] + 20)) && (e.Intersects(ZMinproxCuboid))).ToList();
                if (zMinprox.Count() > 0)
                {
                    Cuboid nearEle = zMinprox[0];
                    double maxVal = -11000000;
                    bool isFound = false;
                    foreach (var ele in zMinprox)
                    {
                        if (ele.MaxZ > maxVal && !system.Contains(ele.Id))
                        {
                            isFound = true;
                            nearEle = ele;
                            maxVal = ele.MaxZ;
                        }
                    }
                    if (isFound) { result["MinZ"] = nearEle.MaxZ; }
                }
            }
            if (zMaxprox.Count() > 0)
            {
                // Candidates above must start past MaxZ - 20; the lowest bottom is kept.
                zMaxprox = zMaxprox.Where(e => (e.MinZ > (coordinates["MaxZ"] - 20)) && (e.Intersects(ZMaxproxCuboid))).ToList();
                if (zMaxprox.Count() > 0)
                {
                    Cuboid nearEle = zMaxprox[0];
                    double maxVal = 11000000;
                    bool isFound = false;
                    foreach (var ele in zMaxprox)
                    {
                        if (ele.MinZ < maxVal && !system.Contains(ele.Id))
                        {
                            isFound = true;
                            nearEle = ele;
                            maxVal = ele.MinZ;
                        }
                    }
                    if (isFound) { result["MaxZ"] = nearEle.MinZ; }
                }
            }

            return result;
        }

        /// <summary>
        /// Axis along which a curve-based element runs in its own model.
        /// </summary>
        public static ElementOrientation GetOrientation(Element element)
        {
            // With the identity transform, the axis is measured in the element's own model. The
            // point-based message falls to the default case and becomes PointBased, and a null
            // result becomes Unknown.
            switch (GetOrientation(element, Transform.Identity))
            {
                case "X": return ElementOrientation.X;
                case "Y": return ElementOrientation.Y;
                case "Z": return ElementOrientation.Z;
                case null: return ElementOrientation.Unknown;
                default: return ElementOrientation.PointBased;
            }
        }

        //Orientation Check
        public static string GetOrientation(Element element, Transform transform)
        {
            // The chord from start to end is measured, not the curve's shape, so an arc is classed
            // by the line between its endpoints.
            var location = element.Location;

            if (location is LocationCurve locationCurve)
            {
                Curve curve = locationCurve.Curve;

                XYZ start = curve.GetEndPoint(0);
                XYZ end = curve.GetEndPoint(1);

                // Both ends are transformed before subtracting, so the direction is measured in
                // the target frame.
                start = transform.OfPoint(start);
                end = transform.OfPoint(end);

                XYZ direction = end - start;

                // The largest absolute component decides, and ties favour X, then Y. For example,
                // (3, -3, 0) gives "X". A zero-length chord also gives "X".
                if ((Math.Abs(direction.X) >= Math.Abs(direction.Y)) && (Math.Abs(direction.X) >= Math.Abs(direction.Z)))
                {
                    return "X";
                }
                else if ((Math.Abs(direction.Y) >= Math.Abs(direction.X)) && (Math.Abs(direction.Y) >= Math.Abs(direction.Z)))
                {
                    return "Y";
                }
                else
                {
                    return "Z";
                }
            }
            else if (location is LocationPoint)
            {
                // Point-based elements may not have a well-defined orientation
                return "Point-based element, no orientation";
            }

            // Elements with no location, or with any other location type, return null.
            return null;
        }

        //GetSolids
        public static void CollectSolids(GeometryElement geometryElement, List<Solid> solids)
        {
            // Walks the geometry tree depth-first and appends to the caller's list, so repeated
            // calls keep adding to it.
            foreach (GeometryObject geomObj in geometryElement)
            {
                // Only solids with positive volume are kept; empty solids, curves, meshes and
                // other geometry types are ignored.
                if (geomObj is Solid s && s.Volume > 0)
                {
                    solids.Add(s);
                    continue;
                }

                if (geomObj is GeometryInstance geomInst)
                {
                    try
                    {
                        // GetInstanceGeometry returns the nested geometry already placed by the
                        // instance's transform, so the collected solids share the outer element's
                        // coordinates.
                        GeometryElement instGeometry = geomInst.GetInstanceGeometry();
                        if (instGeometry != null)
                        {
                            CollectSolids(instGeometry, solids);
                        }
                    }
                    catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
                    {
                        InputOutput.Log($@"[CollectSolids] Skipped instance due to non-conformal transform: {ex.Message}", @"C:\Users\user\Desktop\Project\MCPServer\copilot\listener\build\Class1.cs", 5145);
                        continue;
                    }
                    catch (Exception ex)
                    {
                        InputOutput.Log($@"[CollectSolids] Skipped instance due to geometry error: {ex.Message}", @"C:\Users\user\Desktop\Project\MCPServer\copilot\listener\build\Class1.cs", 5149);
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Appends tessellated points from every edge of every face. Edges shared by two faces are
        /// visited once per face, so points can repeat.
        /// </summary>
        private static void CollectBoundingPointsFromSolid(Solid solid, List<XYZ> points)
        {
            // A null solid adds nothing and returns at once.
            if (solid == null) return;

            foreach (Face face in solid.Faces)
            {
                foreach (EdgeArray edgeArray in face.EdgeLoops)
                {
                    foreach (Edge edge in edgeArray)
                    {
                        // Tessellate gives points along the edge including both ends, so a
                        // straight edge contributes at least its two endpoints.
                        var tessellation = edge.Tessellate();
                        if (tessellation != null && tessellation.Count > 0)
                        {
                            points.AddRange(tessellation);
                        }
                    }
                }
            }
        }
    }
}
