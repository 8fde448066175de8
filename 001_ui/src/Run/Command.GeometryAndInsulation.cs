/*
 * Computes geometry and insulation data for Revit elements: world extents in millimetres, oriented
 * boxes, slope ratios, insulation thickness, and which walls count as external. GetBoundingBox2
 * produces the six-value millimetre extent array that CreateOBBFromElement accepts and that
 * fetchWalls_without_filter turns into quadtree cuboids. Insulation thickness is resolved in a
 * fixed order: built-in parameters, then insulation elements hosted on the element, then any
 * parameter whose name mentions insulation thickness. Results are shared through GlobalData:
 * XYSlopes and slopedPipes are filled by CalculateSlopes, and Conversion and ExternalWalls by the
 * wall pass.
 */
#region Namespaces
using System;
using System.Net.Http;
using System.Net.Http.Headers;


using Newtonsoft;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using System.Linq;

using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.ApplicationServices;

using Forms = System.Windows.Forms;
using NetTopologySuite.Index.Quadtree;
using System.ComponentModel;
using System.Data;
using System.Collections.Concurrent;
using System.Xml.Linq;
#endregion

namespace Run
{
    public partial class Command : IExternalCommand, IExternalCommandAvailability
    {
        /// <summary>
        /// Returns [minX, minY, minZ, maxX, maxY, maxZ] in millimetres by scaling Revit's internal
        /// feet by 304.8, so a point at 1 ft becomes 304.8 mm. If no solids are found, or the point
        /// pass throws, it falls back to RevitElement.GetBoundingBox with the same transform.
        /// Callers in this file treat a first value of double.MaxValue as "no usable box".
        /// </summary>
        public static double[] GetBoundingBox2(Element element, Transform transform)
        {
            // A null transform becomes identity, so the IsIdentity test below never sees null.
            if (transform == null) transform = Transform.Identity;

            // Fine detail with non-visible objects included, so hidden solids also contribute to
            // the extents.
            var opts = new Options
            {
                ComputeReferences = true,
                IncludeNonVisibleObjects = true,
                DetailLevel = ViewDetailLevel.Fine
            };

            List<Solid> solids = new List<Solid>();
            GeometryElement geom = element.get_Geometry(opts);
            if (geom != null)
            {
                GeometryElement geomToCollect = geom;
                // The geometry is only transformed when the transform is not identity. If
                // GetTransformed throws, the untransformed geometry is used instead, so the
                // extents come out in the element's own model coordinates and only the log shows
                // it.
                if (transform != null && !transform.IsIdentity)
                {
                    try
                    {
                        geomToCollect = geom.GetTransformed(transform);
                    }
                    catch (Exception ex)
                    {
                        InputOutput.Log("[GetBoundingBox2] Transform application failed; using original geometry. Reason: " + ex.Message);
                    }
                }

                // CollectSolids appends the solids it finds in the geometry to the list passed in.
                CollectSolids(geomToCollect, solids);
            }

            if (solids.Count > 0)
            {
                try
                {
                    var allPoints_X = new List<double>();
                    var allPoints_Y = new List<double>();
                    var allPoints_Z = new List<double>();

                    // Extents are taken from the tessellated points of every edge in every face
                    // loop. An edge shared by two faces adds its points twice, which does not
                    // change the min or max.
                    foreach (var s in solids)
                    {
                        foreach (Face face in s.Faces)
                        {
                            foreach (EdgeArray loop in face.EdgeLoops)
                            {
                                foreach (Edge e in loop)
                                {
                                    IList<XYZ> pts = e.Tessellate();         
                                    
                                    foreach (var p in pts)
                                    {
                                        allPoints_X.Add(p.X);
                                        allPoints_Y.Add(p.Y);
                                        allPoints_Z.Add(p.Z);
                                    }

                                }
                            }
                        }
                    }

                    // If the solids carry no edges, the lists are empty and Min throws
                    // InvalidOperationException. The catch below logs it and control falls through
                    // to the fallback.
                    var x1 = allPoints_X.Min();
                    var x2 = allPoints_X.Max();
                    var y1 = allPoints_Y.Min();
                    var y2 = allPoints_Y.Max();
                    var z1 = allPoints_Z.Min();
                    var z2 = allPoints_Z.Max();
                    var p1 = new XYZ(x1, y1, z1);
                    var p2 = new XYZ(x2, y2, z2);
                    return new double[] { p1.X * 304.8, p1.Y * 304.8, p1.Z * 304.8, p2.X * 304.8, p2.Y * 304.8, p2.Z * 304.8 };
                }
                catch (Exception ex) { InputOutput.Log("Error:" + ex.Message); }
            }
          
           
                // Reached when there are no solids or the point pass threw.
                return RevitElement.GetBoundingBox(element, transform);
             

           
        }

        

        /// <summary>
        /// Builds an oriented box in millimetres from a precomputed extent array. It returns null
        /// for a null element or an invalid box. The centre is the extent midpoint. The axes come
        /// from the first transform found among family instance, location curve, bounding box and
        /// global transform. Sizes come from parameters when they are complete, otherwise from the
        /// extents. LengthAxisIndex picks the axis closest to the direction between the connectors.
        /// </summary>
        public static OBBSerializable CreateOBBFromElement(Element element, Autodesk.Revit.DB.View view, Transform globalTransform, double[] boundingBox)
        {
            if (element == null)
            {
                InputOutput.Log("Null element passed to CreateOBBFromElement.");
                return null;
            }

            var bbox = boundingBox;

            // The array must be non-null with six values; a first value of double.MaxValue is the
            // invalid marker.
            if (bbox[0] == double.MaxValue)
            {
                 InputOutput.Log($"[{element.UniqueId}] Skipped: Invalid geometry bounding box.");
                return null;
            }

            // Step 4: Compute true geometric center
            XYZ center = new XYZ(
                (bbox[0] + bbox[3]) / 2.0 / 304.8,
                (bbox[1] + bbox[4]) / 2.0 / 304.8,
                (bbox[2] + bbox[5]) / 2.0 / 304.8
            );

            // Every candidate except the location-curve frame is combined with globalTransform.
            // The location-curve frame instead maps the curve into global space directly.
            Transform isoTransform = null;
            var fi = element as FamilyInstance;
            if (fi != null)
            {
                isoTransform = globalTransform.Multiply(fi.GetTransform());
            }
            else
            {
                var lc = element.Location as LocationCurve;
                if (lc != null && lc.Curve != null)
                {
                    // Builds a right-handed frame with X along the curve. For a run along world X,
                    // BasisY = Z × X = (0,1,0) and BasisZ = X × Y = (0,0,1).
                    var p0 = lc.Curve.GetEndPoint(0);
                    var p1 = lc.Curve.GetEndPoint(1);
                    var midPt = (p0 + p1) * 0.5;
                    var dirW = (p1 - p0);
                    var dirVec = globalTransform.OfVector(dirW).Normalize();

                    var origin = globalTransform.OfPoint(midPt);
                    var iso = Transform.Identity;
                    iso.Origin = origin;
                    iso.BasisX = dirVec;

                    var zRef = XYZ.BasisZ;
                    // When the curve is within about 8 degrees of vertical (|dot| > 0.99), a Z
                    // reference would give a near-zero cross product, so Y is used as the
                    // reference instead.
                    if (Math.Abs(dirVec.DotProduct(zRef)) > 0.99) zRef = XYZ.BasisY;
                    iso.BasisY = zRef.CrossProduct(dirVec).Normalize();
                    iso.BasisZ = dirVec.CrossProduct(iso.BasisY).Normalize();

                    isoTransform = iso;
                }
            }

            if (isoTransform == null)
            {
                // Last resort for elements with neither a family transform nor a location curve.
                // The view-specific box's transform is used if one exists, otherwise the global
                // transform alone.
                var bba = element.get_BoundingBox(view);
                if (bba != null)
                    isoTransform = globalTransform.Multiply(bba.Transform);
                else
                    isoTransform = globalTransform;
            }

            var t = isoTransform;
            XYZ[] axes = new[] { t.BasisX.Normalize(), t.BasisY.Normalize(), t.BasisZ.Normalize() };

            // These are the axis-aligned extent sizes in feet. Each axis size below is the
            // absolute projection of this size vector onto that axis. For extents (10, 2, 1) ft
            // and a 45° axis (0.707, 0.707, 0), that gives |7.07 + 1.41| ≈ 8.49 ft.
            XYZ sizeModelUnits = new XYZ(
                (bbox[3] - bbox[0]) / 304.8,
                (bbox[4] - bbox[1]) / 304.8,
                (bbox[5] - bbox[2]) / 304.8
            );

            // Despite the names, these hold full dimensions in feet; halving happens when
            // halfLengths is built.
            double lengthHalf = Math.Abs(sizeModelUnits.DotProduct(axes[0]));
            double widthHalf = Math.Abs(sizeModelUnits.DotProduct(axes[1]));
            double heightHalf = Math.Abs(sizeModelUnits.DotProduct(axes[2]));

            // If a Diameter parameter exists, Length and Diameter replace the projected sizes only
            // when both are positive, with diameter used for width and height. With Diameter
            // present but Length missing, the projected sizes stay and nothing is logged.
            bool diameterExists = element.LookupParameter("Diameter") != null;
            if (diameterExists)
            {
                double diaParam = element.LookupParameter("Diameter")?.AsDouble() ?? 0;
                double lenParam = element.LookupParameter("Length")?.AsDouble() ?? 0;

                if (diaParam > 0 && lenParam > 0)
                {
                    lengthHalf = lenParam;
                    widthHalf = diaParam;
                    heightHalf = diaParam;
                    
                }
            }
            else
            {
                // Elements without Diameter need Length, Width and Height all positive. Otherwise
                // the projected sizes are kept and logged.
                double lenP = element.LookupParameter("Length")?.AsDouble() ?? 0;
                double widP = element.LookupParameter("Width")?.AsDouble() ?? 0;
                double hgtP = element.LookupParameter("Height")?.AsDouble() ?? 0;

                if (lenP > 0 && widP > 0 && hgtP > 0)
                {
                    lengthHalf = lenP;
                    widthHalf = widP;
                    heightHalf = hgtP;
                }
                else
                {
                     InputOutput.Log($"[{element.UniqueId}] Fallback BBox Size: L={lengthHalf}, W={widthHalf}, H={heightHalf}");
                }
            }

            // Half-lengths along each axis: 0.5 * dimension
            var halfLengths = new List<double>
                {
                    0.5 * lengthHalf * 304.8,
                    0.5 * widthHalf * 304.8,
                    0.5 * heightHalf * 304.8
                };

            // Center in mm
            var centerList = new List<double> { center.X * 304.8, center.Y * 304.8, center.Z * 304.8 };

            // Find Length Direction using Connector Analysis
            ConnectorSet connectors = null;
            // Connectors come from the element itself for duct and pipe curves, or from the MEP
            // model of a family instance. Other elements leave connectors null.
            MEPCurve mepCurve = element as MEPCurve;
            if (mepCurve != null)
            {
                connectors = mepCurve.ConnectorManager?.Connectors;
            }
            else
            {
                FamilyInstance fi_ = element as FamilyInstance;
                if (fi_ != null)
                {
                    var mepModel = fi_.MEPModel;
                    if (mepModel != null)
                    {
                        connectors = mepModel.ConnectorManager?.Connectors;
                    }
                }
            }

            // The default length axis is 0. With exactly two connectors, the axis with the largest
            // absolute dot product with the global connector direction wins. With axes X=(1,0,0)
            // and Y=(0,1,0) and connectors along world Y, the index is 1. halfLengths are not
            // reordered to match.
            int lengthAxisIndex = 0;
            if (connectors != null && connectors.Size == 2)
            {
                var conns = connectors.Cast<Connector>().ToArray();
                var p1 = conns[0].Origin;
                var p2 = conns[1].Origin;
                var connDir = globalTransform.OfVector(p2 - p1).Normalize();

                lengthAxisIndex = axes
                    .Select((axis, idx) => new { axis, idx })
                    .OrderByDescending(pair => Math.Abs(pair.axis.DotProduct(connDir)))
                    .First().idx;
            }

            // Package into OBB class
            return new OBBSerializable
            {
                ElementId = ElementIdHelper.GetIdValue(element.Id).ToString(),
                Center = centerList,        // absolute XYZ in mm
                Axes = axes.Select(a => new List<double> { a.X, a.Y, a.Z }).ToList(),
                HalfLengths = halfLengths,  // [0] = length, [1] = width, [2] = height in mm
                LengthAxisIndex = lengthAxisIndex,
            };
        }

      


        /// <summary>
        /// Returns a slope-like value and stores it in GlobalData.XYSlopes under the element's
        /// UniqueId, overwriting any earlier entry. Ducts and non-pipe categories get the plan
        /// ratio from CalculatePlanSlopeRatio. Pipes get their RBS_PIPE_SLOPE value. The element
        /// must have a category, since Category.Name is read directly.
        /// </summary>
        public static double CalculateSlopes(Element element, Transform transform)
        {
          
            // Pipe slopes within [0.004, 0.02], both ends inclusive, are recorded in slopedPipes.
            // A pipe at 0.01 is added; one at 0.03 is not.
            double minimumSlopeThreshold = 0.004;
            double maximumSlopeThreshold = 0.02;
            
            // get slop of the element
            var Elementcategory = element.Category.Name;
            double elementSlope = 0;

            if (Elementcategory == "Ducts" || Elementcategory == "Pipes")
            {
                Parameter slopeParameter = null;

                // Get the slope parameter
                if (Elementcategory == "Ducts")
                {
                    slopeParameter = element.get_Parameter(BuiltInParameter.RBS_DUCT_SLOPE);
                    elementSlope = CalculatePlanSlopeRatio(element, transform);
                    GlobalData.XYSlopes[element.UniqueId] = elementSlope;
                    return elementSlope;

                }
                else
                {
                    // A pipe without this parameter would make AsDouble throw
                    // NullReferenceException, so pipes are expected to carry it.
                    slopeParameter = element.get_Parameter(BuiltInParameter.RBS_PIPE_SLOPE);
                    double slope = slopeParameter.AsDouble();
                    GlobalData.XYSlopes[element.UniqueId] = slope;
                    if (slope >= minimumSlopeThreshold && slope <= maximumSlopeThreshold)
                    {
                        GlobalData.slopedPipes.Add(element.UniqueId);
                    }
                    return slope;
                }
            }
            else
            {
                elementSlope = CalculatePlanSlopeRatio(element, transform);
                GlobalData.XYSlopes[element.UniqueId] = elementSlope;
                return elementSlope;
            }
        }

        /// <summary>
        /// Returns |dx| / |dy| of the transformed curve direction in plan, ignoring Z. A direction
        /// (3, 4, z) gives 0.75. It returns 0 when there is no location curve or the Y component is
        /// at most 1e-7, so a run purely along X yields 0.
        /// </summary>
        private static double CalculatePlanSlopeRatio(Element element, Transform transform)
        {
            LocationCurve locationCurve = element.Location as LocationCurve;
            if (locationCurve == null || locationCurve.Curve == null) { return 0; }

            XYZ p1 = locationCurve.Curve.GetEndPoint(0);
            XYZ p2 = locationCurve.Curve.GetEndPoint(1);
            var localDir = p2 - p1;
            var dir = transform.OfVector(localDir);

            var dx = Math.Abs(dir.X);
            var dy = Math.Abs(dir.Y);

            if (dy <= 1e-7) { return 0; }

            return dx / dy;
        }


        
        /// <summary>
        /// Returns rise over plan run for a curve-based element. A direction (3, 4, 1) gives 1 / 5
        /// = 0.2. The result is 0 for null elements, elements without curves, and level runs. The
        /// dz test runs first, so a zero-length curve returns 0 rather than MaxValue.
        /// </summary>
        public static double Elevation(Element element, Transform transform)
        {
            if (element == null) { return 0; }

            LocationCurve lc = element.Location as LocationCurve;

            if (lc == null || lc.Curve == null) { return 0; } 

            XYZ p1 = lc.Curve.GetEndPoint(0);
            XYZ p2 = lc.Curve.GetEndPoint(1);
            var localDir = p2 - p1;
            var dir = transform.OfVector(localDir);

            var dz = Math.Abs(dir.Z);
            var planLen = Math.Sqrt(dir.X * dir.X + dir.Y * dir.Y);

            if (dz <= 1e-7) { return 0; }  

            // A vertical run has no plan length, so it returns double.MaxValue instead of dividing
            // by zero.
            if (planLen <= 1e-7) return double.MaxValue;

            return dz / planLen;
        }

        /// <summary>
        /// Returns thickness in millimetres; the first stage that gives a positive value wins. Any
        /// exception is logged and the result is 0.
        /// </summary>
        public static double GetInsulationThickness(Element element)
        {
            if (element == null || element.Category == null) { return 0; }

            try
            {
                double knownThickness = GetInsulationThicknessFromKnownParameters(element);
                if (knownThickness > 0) { return knownThickness; }

                double hostedThickness = GetHostedInsulationThickness(element);
                if (hostedThickness > 0) { return hostedThickness; }

                return GetInsulationThicknessFromNamedParameters(element);
            }
            catch (Exception ex)
            {
                InputOutput.Log($"Error getting insulation thickness for element {element.Id}: {ex.Message}");
            }

            return 0;
        }

        /// <summary>
        /// Elements that are not insulation come back unchanged. Insulation is replaced by its host
        /// when HostElementId resolves to an element, otherwise the insulation itself is returned
        /// and the failure is logged.
        /// </summary>
        public static Element ResolveInsulationToHostElement(Element element)
        {
            if (element == null) { return null; }

            if (!IsInsulationElement(element)) { return element; }

            Element host = GetInsulationHostElement(element);
            if (host != null)
            {
                InputOutput.Log($"Resolved insulation {ElementIdHelper.GetIdValue(element.Id)} to host {ElementIdHelper.GetIdValue(host.Id)}");
                return host;
            }

            InputOutput.Log($"Unable to resolve insulation host for element {ElementIdHelper.GetIdValue(element.Id)}");
            return element;
        }

        /// <summary>
        /// Matches by built-in category id, or by English category name compared
        /// case-insensitively.
        /// </summary>
        private static bool IsInsulationElement(Element element)
        {
            if (element?.Category == null) { return false; }

            int categoryId = (int)ElementIdHelper.GetIdValue(element.Category.Id);
            return categoryId == (int)BuiltInCategory.OST_PipeInsulations
                || categoryId == (int)BuiltInCategory.OST_DuctInsulations
                || string.Equals(element.Category.Name, "Pipe Insulations", StringComparison.OrdinalIgnoreCase)
                || string.Equals(element.Category.Name, "Duct Insulations", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Insulation elements return 0 here, so they rely on their own parameters. When a host
        /// qualifies as both a pipe and a duct candidate, the larger of the two lookups is used.
        /// </summary>
        private static double GetHostedInsulationThickness(Element element)
        {
            if (element?.Document == null || IsInsulationElement(element)) { return 0; }

            double thickness = 0;
            if (IsPipeInsulationHostCandidate(element))
            {
                thickness = Math.Max(thickness, GetHostedPipeInsulationThickness(element));
            }
            if (IsDuctInsulationHostCandidate(element))
            {
                thickness = Math.Max(thickness, GetHostedDuctInsulationThickness(element));
            }
            return thickness;
        }

        /// <summary>
        /// Substring match on the category name, so categories such as pipe fittings, pipe
        /// accessories and sprinklers also qualify.
        /// </summary>
        private static bool IsPipeInsulationHostCandidate(Element element)
        {
            if (element?.Category == null) { return false; }

            string categoryName = element.Category.Name;
            return element is Pipe
                || categoryName.IndexOf("Pipe", StringComparison.OrdinalIgnoreCase) >= 0
                || categoryName.IndexOf("Sprinkler", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsDuctInsulationHostCandidate(Element element)
        {
            if (element?.Category == null) { return false; }

            string categoryName = element.Category.Name;
            return element is Duct
                || categoryName.IndexOf("Duct", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static double GetHostedPipeInsulationThickness(Element element)
        {
            if (element?.Document == null) { return 0; }

            try
            {
                // Every insulation attached to the host is checked, and the thickest one wins. A
                // null element from GetElement yields 0 through the null check in
                // GetInsulationThicknessFromParameters.
                ICollection<ElementId> insulationIds = InsulationLiningBase.GetInsulationIds(element.Document, element.Id);
                if (insulationIds == null || insulationIds.Count == 0) { return 0; }

                double maxThickness = 0;
                foreach (ElementId insulationId in insulationIds)
                {
                    double thickness = GetInsulationThicknessFromKnownParameters(element.Document.GetElement(insulationId));
                    maxThickness = Math.Max(maxThickness, thickness);
                }
                return maxThickness;
            }
            catch (Exception ex)
            {
                InputOutput.Log($"Error finding pipe insulation for host {element.Id}: {ex.Message}");
                return 0;
            }
        }

        private static double GetHostedDuctInsulationThickness(Element element)
        {
            if (element?.Document == null) { return 0; }

            try
            {
                // Same lookup as the pipe version; only the log text differs.
                ICollection<ElementId> insulationIds = InsulationLiningBase.GetInsulationIds(element.Document, element.Id);
                if (insulationIds == null || insulationIds.Count == 0) { return 0; }

                double maxThickness = 0;
                foreach (ElementId insulationId in insulationIds)
                {
                    double thickness = GetInsulationThicknessFromKnownParameters(element.Document.GetElement(insulationId));
                    maxThickness = Math.Max(maxThickness, thickness);
                }
                return maxThickness;
            }
            catch (Exception ex)
            {
                InputOutput.Log($"Error finding duct insulation for host {element.Id}: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Insulation thickness in millimetres from the built-in parameters that carry it:
        /// the host's "Insulation Thickness" and the insulation element's own thickness.
        /// </summary>
        public static double GetInsulationThicknessFromKnownParameters(Element element)
        {
            return GetInsulationThicknessFromParameters(element,
                BuiltInParameter.RBS_REFERENCE_INSULATION_THICKNESS,
                BuiltInParameter.RBS_INSULATION_THICKNESS_FOR_PIPE,
                BuiltInParameter.RBS_INSULATION_THICKNESS_FOR_DUCT);
        }

        /// <summary>
        /// Parameters are tried in the order given. The first one with a numeric value above 0.03
        /// mm wins. For example, 0.001 ft = 0.3048 mm is accepted, while 0.00005 ft = 0.015 mm is
        /// skipped and the next parameter is tried.
        /// </summary>
        private static double GetInsulationThicknessFromParameters(Element element, params BuiltInParameter[] parameterIds)
        {
            if (element == null || parameterIds == null) { return 0; }

            foreach (BuiltInParameter parameterId in parameterIds)
            {
                Parameter param = element.get_Parameter(parameterId);
                if (param != null && param.HasValue)
                {
                    if (param.StorageType == StorageType.Double || param.StorageType == StorageType.Integer)
                    {
                        double thickness = ConvertInsulationParameterToMillimeters(param);
                        if (thickness > 0.03) { return thickness; }
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Takes the first parameter, in element.Parameters order, whose name contains both
        /// "insulation" and "thick" ignoring case and whose value is above 0.03 mm.
        /// </summary>
        private static double GetInsulationThicknessFromNamedParameters(Element element)
        {
            if (element == null) { return 0; }

            foreach (Parameter param in element.Parameters)
            {
                string paramName = param?.Definition?.Name;
                if (!string.IsNullOrWhiteSpace(paramName)
                    && paramName.IndexOf("insulation", StringComparison.OrdinalIgnoreCase) >= 0
                    && paramName.IndexOf("thick", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    double thickness = ConvertInsulationParameterToMillimeters(param);
                    if (thickness > 0.03) { return thickness; }
                }
            }

            return 0;
        }

        /// <summary>
        /// Double values are treated as feet and scaled to millimetres, so 0.1 ft becomes 30.48.
        /// Integer values are returned unconverted, and any other storage type gives 0.
        /// </summary>
        private static double ConvertInsulationParameterToMillimeters(Parameter insulationParam)
        {
            if (insulationParam == null || !insulationParam.HasValue) { return 0; }

            if (insulationParam.StorageType == StorageType.Double)
            {
                return insulationParam.AsDouble() * 304.8;
            }
            if (insulationParam.StorageType == StorageType.Integer)
            {
                return insulationParam.AsInteger();
            }

            return 0;
        }

        private static Element GetInsulationHostElement(Element insulationElement)
        {
            if (insulationElement?.Document == null) { return null; }

            try
            {
                // Reads HostElementId through reflection, so any element type exposing that
                // property works. A missing property, a value that is not an ElementId, or
                // InvalidElementId all yield null.
                ElementId hostId = insulationElement.GetType().GetProperty("HostElementId")?.GetValue(insulationElement, null) as ElementId;
                if (hostId == null || hostId == ElementId.InvalidElementId) { return null; }

                return insulationElement.Document.GetElement(hostId);
            }
            catch (Exception ex)
            {
                InputOutput.Log($"Error resolving insulation host for element {insulationElement.Id}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Marks walls as external in GlobalData.ExternalWalls, which is reset here, and records
        /// their numeric ids in GlobalData.Conversion. All walls from every document are gathered
        /// first. The first pass inserts X- and Y-oriented walls into separate quadtrees. The
        /// second pass queries only same-orientation neighbours. The first pass must finish before
        /// the second so that both quadtrees are complete.
        /// </summary>
        public static  void fetchWalls_without_filter(List<Document> DocList, Dictionary<Document, Transform> Instances)
        {
        
            // Create two quadtrees for X and Y orientations
            Quadtree<Cuboid> xWallsQuadtree = new Quadtree<Cuboid>();
            // Cuboids use the millimetre extents in global coordinates, so walls from different
            // documents share one space.
            Quadtree<Cuboid> yWallsQuadtree = new Quadtree<Cuboid>();

            // Maps each wall's UniqueId to its source document, so the document's transform can be
            // found again in both passes.
            Dictionary<string, Document> docMap = new Dictionary<string, Document>();
            GlobalData.ExternalWalls = new Dictionary<string, string>();

            var allRvtWalls = new List<Element>();
            foreach (var doc in DocList)
            {
                // Get all walls in the document
                FilteredElementCollector wallCollector = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType().
                    OfCategory(BuiltInCategory.OST_Walls);

                foreach (Element wallInstance in wallCollector)
                {
                    docMap[wallInstance.UniqueId] = doc;
                    allRvtWalls.Add(wallInstance);
                }
            }

            // First pass: Classify walls by orientation and build quadtrees
            Dictionary<string, string> WallsOrientation = new Dictionary<string, string>();
            foreach (var wallInstance in allRvtWalls)
            {
                // Walls with an invalid box or outside the global section box get no orientation
                // entry. The second pass skips them through that missing entry.
                Transform globalTransform = GetModelToGlobalTransform(docMap[wallInstance.UniqueId], RotateTransform, Instances);
                double[] boundingBox = GetBoundingBox2(wallInstance, globalTransform);

                if (boundingBox[0] == double.MaxValue) { continue; }

                if (RevitPlugin.UI.Views.Samroc.helpers.HubarocHelpers.IsElementOutsideGlobalSectionBox(wallInstance))
                {
                    continue;
                }

                // Get wall orientation
                string wallOrientation = GetOrientation(wallInstance, globalTransform);
                WallsOrientation[wallInstance.UniqueId] = wallOrientation;

                // Insert into appropriate quadtree
                Cuboid wallCuboid = new Cuboid(boundingBox[0],
                                               boundingBox[1], boundingBox[2],
                                               boundingBox[3], boundingBox[4],
                                               boundingBox[5], wallInstance.UniqueId.ToString());

                // Walls whose orientation is neither "X" nor "Y" are recorded but go into neither
                // quadtree.
                if (wallOrientation == "X")
                    xWallsQuadtree.Insert(wallCuboid.Envelope, wallCuboid);
                else if (wallOrientation == "Y")
                    yWallsQuadtree.Insert(wallCuboid.Envelope, wallCuboid);
            }

            // Second pass: Check proximity for each wall
            foreach (var wallInstance in allRvtWalls)
            {
                if (!WallsOrientation.TryGetValue((wallInstance.UniqueId), out string orientation))
                {
                    continue; // Wall was skipped in the first pass
                }

                // The transform and box are recomputed here rather than reused from the first
                // pass.
                Transform globalTransform = GetModelToGlobalTransform(docMap[wallInstance.UniqueId], RotateTransform, Instances);
                double[] boundingBox = GetBoundingBox2(wallInstance, globalTransform);

                if (boundingBox[0] == double.MaxValue) { continue; }

                // Determine which quadtree to query and which Y extents to use
                // We need walls of the SAME orientation to determine external/internal
                Quadtree<Cuboid> sameOrientationQuadtree = (orientation == "Y") ? yWallsQuadtree : xWallsQuadtree;
                Dictionary<string, double> WallCoordinates = new Dictionary<string, double>
                {
                    { "Id", ElementIdHelper.GetIdValue(wallInstance.Id) }, // Convert Id to double safely
                    { "MinX", boundingBox[0] },
                    { "MinY", boundingBox[1] },
                    { "MinZ", boundingBox[2] },
                    { "MaxX", boundingBox[3] },
                    { "MaxY", boundingBox[4] },
                    { "MaxZ", boundingBox[5] }
                };

                var walls_to_avoid = new HashSet<string>();
     
                // Query nearby cuboids ONLY from same orientation quadtree
                var proximityDict = GetProximity2(WallCoordinates, walls_to_avoid, sameOrientationQuadtree, 1);

                // Determine if this wall is external by comparing its extremes against nearby walls
                double maxOppOrientation = double.MaxValue;
                // These start as sentinels. A wall with an orientation other than X or Y keeps
                // both, so it is always marked external with the label "MaxX".
                double minOppOrientation = double.MinValue;

                string oppositeOrientationStr = (orientation == "X") ? "Y" : "X";

                // An X wall reads the Y-direction results, and a Y wall reads the X-direction
                // results.
                if (orientation == "X")
                {
                    maxOppOrientation = proximityDict["MaxY"];
                    minOppOrientation = proximityDict["MinY"];
                }
                if (orientation == "Y")
                {
                    maxOppOrientation = proximityDict["MaxX"];
                    minOppOrientation = proximityDict["MinX"];

                }
                // A sentinel in either value marks the wall external. The label names the max side
                // when that value is still MaxValue, otherwise the min side, so only one side is
                // recorded even when both are sentinels.
                if (maxOppOrientation == double.MaxValue || minOppOrientation == double.MinValue)
                {
                    GlobalData.Conversion[wallInstance.UniqueId] = ElementIdHelper.GetIdValue(wallInstance.Id);
                    string lbl = maxOppOrientation == double.MaxValue ? ("Max" + oppositeOrientationStr) : ("Min" + oppositeOrientationStr);
                    GlobalData.ExternalWalls[wallInstance.UniqueId] = lbl;
                }
            }
        }
    }

}
