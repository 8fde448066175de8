/*
 * Computes axis-aligned boxes in millimetres and axis orientation for Revit elements, finds the
 * nearest neighbouring box on each side of a box through a quadtree, and uses that to flag walls
 * as external. RevitElement.GetBoundingBox gathers points from an element's positive-volume
 * solids, falling back to its other geometry and then to its own bounding box. It transforms those
 * points, scales them and returns six values, or six double.MaxValue entries when it finds no
 * points. GetProximity2 extends six probe cuboids outward from a box's faces, queries a
 * Quadtree<Cuboid> and keeps the closest facing coordinate per side. The Walls constructor indexes
 * every wall in the first pass before probing in the second, so each probe sees the complete
 * trees.
 */
using System.Net.WebSockets;
using System.Collections.Concurrent;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Linq;
using HtmlAgilityPack;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using CredentialManagement;
using NetTopologySuite;
using NetTopologySuite.Geometries;
using NetTopologySuite.Index;
using NetTopologySuite.Index.Quadtree;
using NetTopologySuite.Index.Strtree;
using Newtonsoft.Json;

namespace Run
{
    /// <summary>
    /// Wraps one element looked up by unique id, caching its category name and a coarse axis
    /// orientation, and holds the static geometry and proximity helpers used elsewhere.
    /// </summary>
    public class RevitElement
    {
        /// <summary>
        /// Stays null when the id passed to the constructor resolves to no element, and so do
        /// category and orientation.
        /// </summary>
        public Element element;
        public string connected;
        /// <summary>
        /// Left null for elements without a category.
        /// </summary>
        public string category;

        /// <summary>
        /// Holds "X", "Y" or "Z" for curve-located elements, a fixed message for point-located
        /// ones, and null otherwise.
        /// </summary>
        public string orientation;

        /// <summary>
        /// The id is treated as the element's unique id string and passed straight to
        /// Document.GetElement; a lookup that finds nothing leaves the object with every field
        /// null.
        /// </summary>
        public RevitElement(Document doc, string id)
        {
            string guid = id;
            Element element0 = doc.GetElement(guid);
            if (element0 != null)
            {
                element = element0;
                if (element.Category != null)
                {
                    category = element.Category.Name.ToString();
                }
                // Must run after element is assigned, because GetOrientation reads this.element.
                orientation = GetOrientation();
            }
        }

        /// <summary>
        /// Walks a geometry tree depth-first and appends every solid with positive volume,
        /// recursing into nested instance geometry. Zero-volume solids are dropped, so an element
        /// made only of such solids yields an empty list.
        /// </summary>
        public static void CollectSolids(GeometryElement geometryElement, List<Solid> solids)
        {
            foreach (GeometryObject geomObj in geometryElement)
            {
                // Check if the geomObj is a solid and append it to element's solids list
                if (geomObj is Solid solid && solid.Volume > 0)
                {
                    solids.Add(solid);
                }
                else if (geomObj is GeometryInstance geomInst)
                {
                    // A failing instance is logged and skipped, so one bad nested family does not
                    // abort collection for the rest of the element.
                    try
                    {
                        GeometryElement instGeometryElement = geomInst.GetInstanceGeometry();
                        if (instGeometryElement != null)
                        {
                            CollectSolids(instGeometryElement, solids);
                        }
                    }
                    catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
                    {
                        InputOutput.Log($"[RevitElement.CollectSolids] Skipped instance due to non-conformal transform: {ex.Message}");
                    }
                    catch (System.Exception ex)
                    {
                        InputOutput.Log($"[RevitElement.CollectSolids] Skipped instance due to geometry error: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Tessellates every edge of every face into points. Edges shared by two faces are added
        /// twice, which does not change a min/max box.
        /// </summary>
        private static void CollectBoundingPointsFromSolid(Solid solid, List<XYZ> points)
        {
            if (solid == null)
            {
                return;
            }

            foreach (Face face in solid.Faces)
            {
                foreach (EdgeArray edgeLoop in face.EdgeLoops)
                {
                    foreach (Edge edge in edgeLoop)
                    {
                        IList<XYZ> tessellatedPoints = edge.Tessellate();
                        if (tessellatedPoints != null && tessellatedPoints.Count > 0)
                        {
                            points.AddRange(tessellatedPoints);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fallback point gatherer for elements without usable solids: solids give their edge
        /// points, meshes their vertices, curves and polylines their sampled points, and Revit
        /// points their coordinate. It recurses into instances the same way CollectSolids does.
        /// </summary>
        private static void CollectBoundingPointsFromGeometry(GeometryElement geometryElement, List<XYZ> points)
        {
            if (geometryElement == null)
            {
                return;
            }

            foreach (GeometryObject geomObj in geometryElement)
            {
                if (geomObj is Solid solid)
                {
                    CollectBoundingPointsFromSolid(solid, points);
                    continue;
                }

                if (geomObj is Mesh mesh)
                {
                    for (int i = 0; i < mesh.Vertices.Count; i++)
                    {
                        points.Add(mesh.Vertices[i]);
                    }
                    continue;
                }

                if (geomObj is Curve curve)
                {
                    IList<XYZ> tessellatedPoints = curve.Tessellate();
                    if (tessellatedPoints != null && tessellatedPoints.Count > 0)
                    {
                        points.AddRange(tessellatedPoints);
                    }
                    continue;
                }

                if (geomObj is PolyLine polyLine)
                {
                    IList<XYZ> coordinates = polyLine.GetCoordinates();
                    if (coordinates != null && coordinates.Count > 0)
                    {
                        points.AddRange(coordinates);
                    }
                    continue;
                }

                // The fully qualified name keeps Autodesk.Revit.DB.Point apart from the
                // NetTopologySuite Point imported at the top.
                if (geomObj is Autodesk.Revit.DB.Point revitPoint)
                {
                    if (revitPoint.Coord != null)
                    {
                        points.Add(revitPoint.Coord);
                    }
                    continue;
                }

                // The error handling matches CollectSolids, so a failing instance only drops its
                // own points.
                if (geomObj is GeometryInstance geomInstance)
                {
                    try
                    {
                        GeometryElement instanceGeometryElement = geomInstance.GetInstanceGeometry();
                        if (instanceGeometryElement != null)
                        {
                            CollectBoundingPointsFromGeometry(instanceGeometryElement, points);
                        }
                    }
                    catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
                    {
                        InputOutput.Log($"[RevitElement] Skipped instance due to non-conformal transform while collecting bounding points: {ex.Message}");
                    }
                    catch (System.Exception ex)
                    {
                        InputOutput.Log($"[RevitElement] Skipped instance due to geometry error while collecting bounding points: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Returns {minX, minY, minZ, maxX, maxY, maxZ} in millimetres after applying transform to
        /// every gathered point. A null transform counts as identity. With no points at all, every
        /// entry is double.MaxValue, and callers test index 0 against it.
        /// </summary>
        public static double[] GetBoundingBox(
             Element element,
             Transform transform)
        {
            if (transform == null)
            {
                transform = Transform.Identity;
            }

            // Coarse detail keeps tessellation small. Including non-visible objects lets elements
            // whose only geometry is hidden still produce points.
            Options options = new Options
            {
                ComputeReferences = true,
                IncludeNonVisibleObjects = true,
                DetailLevel = ViewDetailLevel.Coarse
            };

            // Get solids
            List<Solid> solids = new List<Solid>();
            GeometryElement geometryElement = element.get_Geometry(options);
            if (geometryElement != null)
            {
                CollectSolids(geometryElement, solids);
            }

            List<XYZ> points = new List<XYZ>();
            // Solids are preferred. Loose curves, meshes and points are read only when no
            // positive-volume solid exists, so annotation-like geometry does not widen the box of
            // a solid element.
            if (solids.Count > 0)
            {
                foreach (Solid solid in solids)
                {
                    CollectBoundingPointsFromSolid(solid, points);
                }
            }
            else if (geometryElement != null)
            {
                CollectBoundingPointsFromGeometry(geometryElement, points);
            }

            // Last fallback: the element's model bounding box, obtained by passing a null view,
            // contributes its two corner points.
            if (points.Count == 0)
            {
                try
                {
                    BoundingBoxXYZ elementBBox = element.get_BoundingBox(null);
                    if (elementBBox != null)
                    {
                        points.Add(elementBBox.Min);
                        points.Add(elementBBox.Max);
                    }
                }
                catch (System.Exception ex)
                {
                    InputOutput.Log($"[Error]: [GetBoundingBox] BoundingBoxXYZ fallback failed for element {element?.Id?.GetIdValue()}: {ex.Message}");
                }
            }

            // If we have points, proceed; otherwise return invalid bbox values.
            if (points.Count > 0)
            {
                // Apply the transform to each point.
                if (!transform.IsIdentity)
                {
                    // Points are transformed before min and max are taken, so a rotating transform
                    // gives the axis-aligned box of the rotated points.
                    points = points.Select(point => transform.OfPoint(point)).ToList();
                }

                // Calculate bounding box values based on transformed points.
                double minX = points.Min(point => point.X) * 304.8;
                // Revit's internal length unit is the foot and 304.8 is millimetres per foot. For
                // example, X values from 1.0 to 3.0 give minX 304.8 and maxX 914.4.
                double minY = points.Min(point => point.Y) * 304.8;
                double minZ = points.Min(point => point.Z) * 304.8;
                double maxX = points.Max(point => point.X) * 304.8;
                double maxY = points.Max(point => point.Y) * 304.8;
                double maxZ = points.Max(point => point.Z) * 304.8;

                return new double[] { minX, minY, minZ, maxX, maxY, maxZ };
            }
            else
            {
                InputOutput.Log($"Element ID : {element.UniqueId} : {element.Id.GetIdValue()} and Category : {element.Category?.Name ?? "Unknown"} produced no geometry points for bounding box.");
                // The MaxValue sentinel in every slot lets callers reject the result by checking
                // the first entry alone.
                return new double[] { double.MaxValue, double.MaxValue, double.MaxValue, double.MaxValue, double.MaxValue, double.MaxValue }; // Invalid bounding box
            }
        }

        /// <summary>
        /// Classifies a curve-located element by the dominant component of the vector from its
        /// curve's start to its end point. X wins only when |dx| is strictly larger than both |dy|
        /// and |dz|. Otherwise Y wins when |dy| exceeds |dz|, and everything else, including a
        /// zero-length curve, is Z. For example, (3, 3, 0) fails the X test and returns "Y".
        /// </summary>
        protected string GetOrientation()
        {
            Autodesk.Revit.DB.Location location = this.element.Location;

            // For elements with curve-based location (like ducts, pipes, cable trays)
            Autodesk.Revit.DB.LocationCurve locationCurve = location as LocationCurve;
            if (locationCurve != null)
            {
                Curve curve = locationCurve.Curve;

                // Get the start and end points of the curve
                XYZ startPoint = curve.GetEndPoint(0);  // Start point
                XYZ endPoint = curve.GetEndPoint(1);    // End point

                // Calculate the direction vector (difference between end and start points)
                XYZ direction = endPoint - startPoint;

                if (Math.Abs(direction.X) > Math.Max(Math.Abs(direction.Z), Math.Abs(direction.Y)))
                {
                    return "X"; // The object is oriented along the X-axis
                }
                else if (Math.Abs(direction.Y) > Math.Max(Math.Abs(direction.Z), Math.Abs(direction.Z)))
                {
                    return "Y"; // The object is oriented along the Y-axis
                }
                else
                {
                    return "Z"; // The object is oriented along the Z-axis (vertical)
                }
            }
            else if (location is Autodesk.Revit.DB.LocationPoint)
            {
                // For point-based elements like electrical equipment, we may not have curve-based orientation
                return "Point-based element, no orientation";
            }

            // Elements with no location, or with another location kind, get null.
            return null;
        }


        /// <summary>
        /// For a box given as MinX..MaxZ keys, looks outward from each of its six faces and
        /// returns, per side, the nearest facing coordinate of another cuboid in kdTree whose id is
        /// not in system. Sides with no hit keep double.MinValue (for Min keys) or double.MaxValue
        /// (for Max keys). The f argument only changes probe size.
        /// </summary>
        public static Dictionary<string, double> GetProximity2(Dictionary<string, double> coordinates, HashSet<string> system, Quadtree<Cuboid> kdTree, int f = 0)
        {
            // With f = 0, the probes reach 20000 beyond each face and are not narrowed. With f =
            // 1, they reach 40000000 and are narrowed by 50 on each side in the two other axes.
            int reach = 20000;
            int inset = 0;

            if (f == 1)
            {
                reach = 40000000;
                inset = 50;
            }
            // The MinX probe runs from MinX - reach to MinX + 20 along X, across the box's own Y
            // and Z span less the inset. With f = 1 and MinX = 1000, that is X from -39999000 to
            // 1020.
            double xMinLowX = coordinates["MinX"] - reach, xMinLowY = coordinates["MinY"] + inset, xMinLowZ = coordinates["MinZ"] + inset;
            double xMinHighX = coordinates["MinX"] + 20, xMinHighY = coordinates["MaxY"] - inset, xMinHighZ = coordinates["MaxZ"] - inset;
            // The negative ids only label the probe cuboids, which are never inserted into the
            // tree.
            int tempId = -10000000;
            Cuboid XMinproxCuboid = new Cuboid(xMinLowX, xMinLowY, xMinLowZ, xMinHighX, xMinHighY, xMinHighZ, tempId.ToString());
            double yMinLowX = coordinates["MinX"] + inset, yMinLowY = coordinates["MinY"] - reach, yMinLowZ = coordinates["MinZ"] + inset;
            double yMinHighX = coordinates["MaxX"] - inset, yMinHighY = coordinates["MinY"] + 20, yMinHighZ = coordinates["MaxZ"] - inset;
            tempId = -10000001;
            Cuboid YMinproxCuboid = new Cuboid(yMinLowX, yMinLowY, yMinLowZ, yMinHighX, yMinHighY, yMinHighZ, tempId.ToString());
            double zMinLowX = coordinates["MinX"] + inset, zMinLowY = coordinates["MinY"] + inset, zMinLowZ = coordinates["MinZ"] - reach;
            double zMinHighX = coordinates["MaxX"] - inset, zMinHighY = coordinates["MaxY"] - inset, zMinHighZ = coordinates["MinZ"] + 20;
            tempId = -10000002;
            Cuboid ZMinproxCuboid = new Cuboid(zMinLowX, zMinLowY, zMinLowZ, zMinHighX, zMinHighY, zMinHighZ, tempId.ToString());
            double xMaxLowX = coordinates["MaxX"] - 20, xMaxLowY = coordinates["MinY"] + inset, xMaxLowZ = coordinates["MinZ"] + inset;
            double xMaxHighX = coordinates["MaxX"] + reach, xMaxHighY = coordinates["MaxY"] - inset, xMaxHighZ = coordinates["MaxZ"] - inset;
            tempId = -10000003;
            Cuboid XMaxproxCuboid = new Cuboid(xMaxLowX, xMaxLowY, xMaxLowZ, xMaxHighX, xMaxHighY, xMaxHighZ, tempId.ToString());
            double yMaxLowX = coordinates["MinX"] + inset, yMaxLowY = coordinates["MaxY"] - 20, yMaxLowZ = coordinates["MinZ"] + inset;
            double yMaxHighX = coordinates["MaxX"] - inset, yMaxHighY = coordinates["MaxY"] + reach, yMaxHighZ = coordinates["MaxZ"] - inset;
            tempId = -10000004;
            Cuboid YMaxproxCuboid = new Cuboid(yMaxLowX, yMaxLowY, yMaxLowZ, yMaxHighX, yMaxHighY, yMaxHighZ, tempId.ToString());
            // Unlike the other five probes, which overlap the box by 20, the MaxZ probe starts 200
            // below MaxZ.
            double zMaxLowX = coordinates["MinX"] + inset, zMaxLowY = coordinates["MinY"] + inset, zMaxLowZ = coordinates["MaxZ"] - 200;
            double zMaxHighX = coordinates["MaxX"] - inset, zMaxHighY = coordinates["MaxY"] - inset, zMaxHighZ = coordinates["MaxZ"] + reach;
            tempId = -10000005;
            Cuboid ZMaxproxCuboid = new Cuboid(zMaxLowX, zMaxLowY, zMaxLowZ, zMaxHighX, zMaxHighY, zMaxHighZ, tempId.ToString());
            // Each tree query returns candidates for a probe envelope. The filters that follow
            // tighten this with a full Intersects test and a position test.
            List<Cuboid> xMinCandidates = (List<Cuboid>)kdTree.Query(XMinproxCuboid.Envelope);
            List<Cuboid> yMinCandidates = (List<Cuboid>)kdTree.Query(YMinproxCuboid.Envelope);
            List<Cuboid> zMinCandidates = (List<Cuboid>)kdTree.Query(ZMinproxCuboid.Envelope);
            List<Cuboid> xMaxCandidates = (List<Cuboid>)kdTree.Query(XMaxproxCuboid.Envelope);
            List<Cuboid> yMaxCandidates = (List<Cuboid>)kdTree.Query(YMaxproxCuboid.Envelope);
            List<Cuboid> zMaxCandidates = (List<Cuboid>)kdTree.Query(ZMaxproxCuboid.Envelope);
            // The starting values mean "nothing found on this side", and callers compare against
            // exactly these values.
            Dictionary<string, double> dictionary = new Dictionary<string, double>()
            {
              {
                "MinX",
                double.MinValue
              },
              {
                "MinY",
                double.MinValue
              },
              {
                "MinZ",
                double.MinValue
              },
              {
                "MaxX",
                double.MaxValue
              },
              {
                "MaxY",
                double.MaxValue
              },
              {
                "MaxZ",
                double.MaxValue
              }
            };
            if (xMinCandidates.Count() > 0)
            {
                // Keeps only cuboids lying below the box's MinX plus 20 that overlap the probe.
                // The element's own cuboid passes only if its X extent is under 20.
                xMinCandidates = xMinCandidates.Where<Cuboid>(e => e.MaxX < coordinates["MinX"] + 20.0 && e.Intersects(XMinproxCuboid)).ToList<Cuboid>();
                if (xMinCandidates.Count() > 0)
                {
                    Cuboid cuboid = xMinCandidates[0];
                    // Picks the candidate with the largest MaxX, meaning the closest on the low
                    // side. Any candidate with MaxX at or below this start value is never picked.
                    double best = -11000000.0;
                    bool flag = false;
                    foreach (Cuboid candidate in xMinCandidates)
                    {
                        // Ids in system are skipped. When every candidate is skipped, flag stays
                        // false and the side keeps double.MinValue.
                        if (candidate.MaxX > best && !system.Contains(candidate.Id))
                        {
                            flag = true;
                            cuboid = candidate;
                            best = candidate.MaxX;
                        }
                    }
                    if (flag)
                        dictionary["MinX"] = cuboid.MaxX;
                }
            }
            if (yMinCandidates.Count() > 0)
            {
                yMinCandidates = yMinCandidates.Where<Cuboid>(e => e.MaxY < coordinates["MinY"] + 20.0 && e.Intersects(YMinproxCuboid)).ToList<Cuboid>();
                if (yMinCandidates.Count() > 0)
                {
                    Cuboid cuboid = yMinCandidates[0];
                    double best = -11000000.0;
                    bool flag = false;
                    foreach (Cuboid candidate in yMinCandidates)
                    {
                        if (candidate.MaxY > best && !system.Contains(candidate.Id))
                        {
                            flag = true;
                            cuboid = candidate;
                            best = candidate.MaxY;
                        }
                    }
                    if (flag)
                        dictionary["MinY"] = cuboid.MaxY;
                }
            }
            if (zMinCandidates.Count() > 0)
            {
                zMinCandidates = zMinCandidates.Where<Cuboid>(e => e.MaxZ < coordinates["MinZ"] + 20.0 && e.Intersects(ZMinproxCuboid)).ToList<Cuboid>();
                if (zMinCandidates.Count() > 0)
                {
                    Cuboid cuboid = zMinCandidates[0];
                    double best = -11000000.0;
                    bool flag = false;
                    foreach (Cuboid candidate in zMinCandidates)
                    {
                        if (candidate.MaxZ > best && !system.Contains(candidate.Id))
                        {
                            flag = true;
                            cuboid = candidate;
                            best = candidate.MaxZ;
                        }
                    }
                    if (flag)
                        dictionary["MinZ"] = cuboid.MaxZ;
                }
            }
            // The Max sides mirror the Min sides: keep cuboids starting above the face minus 20,
            // then take the smallest Min coordinate as the nearest.
            if (xMaxCandidates.Count() > 0)
            {
                xMaxCandidates = xMaxCandidates.Where<Cuboid>(e => e.MinX > coordinates["MaxX"] - 20.0 && e.Intersects(XMaxproxCuboid)).ToList<Cuboid>();
                if (xMaxCandidates.Count() > 0)
                {
                    Cuboid cuboid = xMaxCandidates[0];
                    // Only a candidate with MinX below this start value can be picked.
                    double best = 11000000.0;
                    bool flag = false;
                    foreach (Cuboid candidate in xMaxCandidates)
                    {
                        if (candidate.MinX < best && !system.Contains(candidate.Id))
                        {
                            flag = true;
                            cuboid = candidate;
                            best = candidate.MinX;
                        }
                    }
                    if (flag)
                        dictionary["MaxX"] = cuboid.MinX;
                }
            }
            if (yMaxCandidates.Count() > 0)
            {
                yMaxCandidates = yMaxCandidates.Where<Cuboid>(e => e.MinY > coordinates["MaxY"] - 20.0 && e.Intersects(YMaxproxCuboid)).ToList<Cuboid>();
                if (yMaxCandidates.Count() > 0)
                {
                    Cuboid cuboid = yMaxCandidates[0];
                    double best = 11000000.0;
                    bool flag = false;
                    foreach (Cuboid candidate in yMaxCandidates)
                    {
                        if (candidate.MinY < best && !system.Contains(candidate.Id))
                        {
                            flag = true;
                            cuboid = candidate;
                            best = candidate.MinY;
                        }
                    }
                    if (flag)
                        dictionary["MaxY"] = cuboid.MinY;
                }
            }
            if (zMaxCandidates.Count() > 0)
            {
                zMaxCandidates = zMaxCandidates.Where<Cuboid>(e => e.MinZ > coordinates["MaxZ"] - 20.0 && e.Intersects(ZMaxproxCuboid)).ToList<Cuboid>();
                if (zMaxCandidates.Count() > 0)
                {
                    Cuboid cuboid = zMaxCandidates[0];
                    double best = 11000000.0;
                    bool flag = false;
                    foreach (Cuboid candidate in zMaxCandidates)
                    {
                        if (candidate.MinZ < best && !system.Contains(candidate.Id))
                        {
                            flag = true;
                            cuboid = candidate;
                            best = candidate.MinZ;
                        }
                    }
                    if (flag)
                        dictionary["MaxZ"] = cuboid.MinZ;
                }
            }
            // Values come from neighbouring cuboids' facing coordinates, so they share the tree's
            // units, which are millimetres when the tree holds GetBoundingBox output.
            return dictionary;
        }
    }

    /// <summary>
    /// Finds the walls of several documents inside one filter region and records, by unique id,
    /// those with no parallel wall on at least one side perpendicular to their run.
    /// </summary>
    public class Walls
    {

        /// <summary>
        /// Holds only walls whose orientation is "X", so probes for an X wall see only other X
        /// walls.
        /// </summary>
        private Quadtree<Cuboid> quadX;

        private Quadtree<Cuboid> quadY;

        /// <summary>
        /// Maps unique id to "MaxY", "MinY", "MaxX" or "MinX", naming an open side, or the Max side
        /// when both sides are open.
        /// </summary>
        public Dictionary<string, string> externalWalls;

        /// <summary>
        /// Two-way split of curve-located walls: "X" when |dx| is strictly larger than |dy|,
        /// otherwise "Y". Ties such as (2, 2, 0) and vertical curves give "Y". Point-located walls
        /// get a message string and walls with no location get null.
        /// </summary>
        protected string GetOrientation(Element element)
        {
            Autodesk.Revit.DB.Location location = element.Location;
            LocationCurve locationCurve = location as LocationCurve;
            if (locationCurve != null)
            {
                Curve curve = locationCurve.Curve;
                XYZ endPoint = curve.GetEndPoint(0); // Start point
                XYZ direction = curve.GetEndPoint(1) - endPoint;
                if (Math.Abs(direction.X) > Math.Abs(direction.Y))
                {
                    return "X"; // The object is oriented along the X-axis
                }
                return "Y"; // The object is oriented along the Y-axis
            }
            else if (location is Autodesk.Revit.DB.LocationPoint)
            {
                // For point-based elements like electrical equipment, we may not have curve-based orientation
                return "Point-based element, no orientation";
            }
            return null;
        }

        /// <summary>
        /// Maps each wall's unique id to the document it was collected from, so later steps can
        /// pick that document's transform and look the element up again.
        /// </summary>
        private Dictionary<string, Document> collector = new Dictionary<string, Document>();


        /// <summary>
        /// Instances must hold a transform for every document in docList, or the lookup throws. Two
        /// passes run over the same walls: the first fills both quadtrees, the second probes them.
        /// </summary>
        public Walls(List<Document> docList, System.Collections.Generic.Dictionary<Document, Transform> Instances, BoundingBoxIntersectsFilter filter)
        {
            quadX = new Quadtree<Cuboid>();
            quadY = new Quadtree<Cuboid>();
            externalWalls = new Dictionary<string, string>();
            List<Element> Walls = new List<Element>();
            foreach (Document doc in docList)
            {
                // This local collector shadows the field of the same name, which is why the loop
                // writes through this.collector.
                FilteredElementCollector collector = new FilteredElementCollector(doc);
                collector.WhereElementIsNotElementType();
                collector.OfCategory(BuiltInCategory.OST_Walls);
                // The inverse of the document's transform carries the shared filter box into that
                // document's own coordinates, so its collector can test against it.
                Transform transform = Instances[doc];
                transform = transform.Inverse;
                BoundingBoxIntersectsFilter boundingBoxIntersectsFilter =
                    new BoundingBoxIntersectsFilter(Command.TransformOutlineTo(filter.GetBoundingBox(), transform, 1e-09));
                collector.WherePasses(boundingBoxIntersectsFilter);
                foreach (var item in collector)
                {
                    // When the same unique id appears in two documents, the later document
                    // replaces the earlier one in this map while both elements stay in the list.
                    this.collector[item.UniqueId] = doc;
                    Walls.Add(item);
                }
            }

            Dictionary<string, string> Orientation = new Dictionary<string, string>();

            foreach (Element element in Walls)
            {
                // Boxes are computed in a common global frame, so walls from different documents
                // can be compared in one tree.
                Transform transform = Command.GetModelToGlobalTransform(this.collector[element.UniqueId], Command.RotateTransform, Instances);
                double[] BoundingBox = Command.GetBoundingBox2(element, transform);
                // A MaxValue in the first slot marks a wall that produced no geometry. It is left
                // out of both trees and gets no orientation entry.
                if (BoundingBox[0] != double.MaxValue)
                {
                    string orientation = this.GetOrientation(element);
                    Orientation[element.UniqueId] = orientation;
                    Cuboid cuboid = new Cuboid(BoundingBox[0], BoundingBox[1], BoundingBox[2], BoundingBox[3], BoundingBox[4], BoundingBox[5], element.UniqueId.ToString());
                    // Walls with any other orientation value keep their orientation entry but are
                    // not indexed.
                    if (orientation == "X")
                    {
                        quadX.Insert(cuboid.Envelope, cuboid);
                    }
                    else if (orientation == "Y")
                    {
                        quadY.Insert(cuboid.Envelope, cuboid);
                    }
                }
            }

            foreach (Element element in Walls)
            {
                Transform transform = Command.GetModelToGlobalTransform(this.collector[element.UniqueId], Command.RotateTransform, Instances);
                double[] CoordinatesValues = Command.GetBoundingBox2(element, transform);
                if (CoordinatesValues[0] != double.MaxValue)
                {
                    // Probes the tree holding walls of the same orientation. Anything that is not
                    // "Y" uses quadX.
                    Quadtree<Cuboid> tempQuad = quadX;
                    if (Orientation[element.UniqueId] == "Y")
                    {
                        tempQuad = quadY;
                    }
                    Dictionary<string, double> coordinates = new Dictionary<string, double>();
                    coordinates["Id"] = element.Id.GetIdValue();
                    coordinates["MinX"] = CoordinatesValues[0];
                    coordinates["MinY"] = CoordinatesValues[1];
                    coordinates["MinZ"] = CoordinatesValues[2];
                    coordinates["MaxX"] = CoordinatesValues[3];
                    coordinates["MaxY"] = CoordinatesValues[4];
                    coordinates["MaxZ"] = CoordinatesValues[5];
                    // An empty exclusion set lets every indexed wall, the wall itself included,
                    // count as a neighbour.
                    HashSet<string> system = new HashSet<string>();
                    // f = 1 selects the long, inset probes, so a parallel wall anywhere along the
                    // perpendicular line across the wall's span can close that side.
                    Dictionary<string, double> proximity = RevitElement.GetProximity2(coordinates, system, tempQuad, 1);
                    double maxBound = double.MaxValue;
                    double minBound = double.MinValue;
                    // An X-running wall is checked on its Y sides and a Y-running wall on its X
                    // sides. Any other value checks neither side, leaves both bounds at their
                    // defaults and marks the wall "MaxX".
                    string tag = Orientation[element.UniqueId] == "X" ? "Y" : "X";
                    if (Orientation[element.UniqueId] == "X")
                    {
                        maxBound = proximity["MaxY"];
                        minBound = proximity["MinY"];
                    }
                    if (Orientation[element.UniqueId] == "Y")
                    {
                        maxBound = proximity["MaxX"];
                        minBound = proximity["MinX"];
                    }
                    // Finding no neighbour on either perpendicular side is enough to mark the wall
                    // external. When both sides are open, the Max side is the one recorded.
                    if (maxBound == double.MaxValue || minBound == double.MinValue)
                    {
                        externalWalls[element.UniqueId] = (maxBound == double.MaxValue ? "Max" + tag : "Min" + tag);
                    }
                }
            }

            string strings = "";
            // Reports the total wall count, the external count and a semicolon-separated list of
            // the external walls' element ids.
            InputOutput.Log("The number of walls are " + Walls.Count.ToString());
            InputOutput.Log("The number of external walls are " + externalWalls.Count.ToString());
            foreach (KeyValuePair<string, string> keyValuePair in externalWalls)
            {
                // The document is looked up by unique id in the field map and then asked for the
                // element by the same unique id.
                Element element = collector[keyValuePair.Key].GetElement(keyValuePair.Key);
                strings += element.Id.GetIdValue().ToString() + ";";
            }
            InputOutput.Log(strings);
        }
    }
}
