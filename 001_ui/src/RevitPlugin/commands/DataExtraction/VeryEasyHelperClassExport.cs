/*
 * Converts Revit elements into export records for a format referred to as VeryEasyBim.
 * ToVeryEasyBim reads a bounding box, dimensions, shape, orientation, connectivity and, for MEP
 * elements, local axes, and returns an ExportModelElements record together with the connector
 * edges between the element and its neighbours. Orientation and local axes both come from the
 * coordinate system of the first connector that has one, mapped through an optional model
 * transform. Family-instance transforms and location-curve directions serve as fallbacks. Lengths
 * read from Revit parameters, curves and connectors are in feet and are multiplied by 304.8 to
 * give millimetres, while bounding-box extents are used as supplied. All members are static and
 * share no state, and IsExportCategory is a separate filter over the categories the export
 * handles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Web;
using System.Windows.Media.Media3D;
using System.Windows.Media.TextFormatting;
using System.Xml;
using System.Xml.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Run;
using Newtonsoft.Json;
using CellType = Autodesk.Revit.DB.Structure.CellType;
using Duct = Autodesk.Revit.DB.Mechanical.Duct;
using Color = Autodesk.Revit.DB.Color;
using Area = Autodesk.Revit.DB.Area;
using Grid = Autodesk.Revit.DB.Grid;
using Floor = Autodesk.Revit.DB.Floor;
using Point = Autodesk.Revit.DB.Point;
using Application = Autodesk.Revit.ApplicationServices.Application;
using Autodesk.Revit.DB.Structure;
using static System.Collections.Specialized.BitVector32;
using System.Numerics;

namespace RevitPlugin.commands.DataExtraction
{
    public class VeryEasyHelperClassExport
    {

        /// <summary>
        /// Returns the X, Y and Z bases of the connector coordinate system, mapped through
        /// modelTransform (identity when null) and normalized, as world-space local axes. Returns
        /// false when the element has no connector with a coordinate system.
        /// </summary>
        public static bool TryGetMepLocalAxes(Element element,
                                              Transform modelTransform,
                                              BoundingBox bbox,
                                              double length,
                                              double width,
                                              double height,
                                              out (System.Numerics.Vector3 axisZ, System.Numerics.Vector3 axisX, System.Numerics.Vector3 axisY) localAxes)
        {
            // Assigned before anything else so that the false return path hands back three zero
            // vectors.
            localAxes = (System.Numerics.Vector3.Zero, System.Numerics.Vector3.Zero, System.Numerics.Vector3.Zero);

            if (element == null)
                throw new ArgumentNullException(nameof(element));

            // Uses the same connector lookup and transform step as ResolveOrientation, so these
            // axes agree with the exported orientation quaternion.
            Transform cs = GetConnectorTransform(element);
            if (cs == null)
                return false;

            // Aplica a transformação do modelo ao sistema de coordenadas do conector
            Transform csWorld = ApplyOrientationTransform(cs, modelTransform ?? Transform.Identity);

            // 🔹 Encapsula os eixos locais
            localAxes = (
                axisZ: System.Numerics.Vector3.Normalize(ToVector3(csWorld.BasisZ)),
                axisX: System.Numerics.Vector3.Normalize(ToVector3(csWorld.BasisX)),
                axisY: System.Numerics.Vector3.Normalize(ToVector3(csWorld.BasisY))
            );

            return true;
        }


        /// <summary>
        /// Elements with no category return false before any cast is attempted.
        /// </summary>
        public static bool IsExportCategory(Element element)
        {
            if (element?.Category == null)
                return false;

            // The category id is cast straight to BuiltInCategory, so an id that matches none of
            // the listed values falls to the default and returns false.
            BuiltInCategory category = (BuiltInCategory)ElementIdHelper.GetIdValue(element.Category.Id);

            switch (category)
            {
                case BuiltInCategory.OST_DuctCurves:                             //ducts
                case BuiltInCategory.OST_PipeCurves:                             //pipe
                case BuiltInCategory.OST_CableTray:                              //cable tray
                case BuiltInCategory.OST_PipeAccessory:                          //pipe accessory
                case BuiltInCategory.OST_DuctAccessory:                          //duct accessory
                case BuiltInCategory.OST_MechanicalEquipment:                    //mechanical equipment
                case BuiltInCategory.OST_Sprinklers:                             //sprinklers
                case BuiltInCategory.OST_Floors:                                 //floors
                case BuiltInCategory.OST_Ceilings:                               //ceilings
                case BuiltInCategory.OST_Walls:                                  //walls
                case BuiltInCategory.OST_StructuralFraming:                      //structural framing
                    return true;

                case BuiltInCategory.OST_PipeFitting:                            //pipe fitting
                    return true;

                case BuiltInCategory.OST_DuctFitting:                            //duct fitting
                    return true;

                default:
                    return false;
            }
        }


        /// <summary>
        /// Returns the coordinate system of the first connector, in ConnectorSet iteration order,
        /// that has one. Returns null for elements that are neither MEP curves nor family instances
        /// with an MEP model, or whose connectors all lack a coordinate system. For fittings with
        /// several connectors, that iteration order decides the exported orientation.
        /// </summary>
        public static Transform GetConnectorTransform(Element element)
        {
            ConnectorManager connectorManager = null;

            if (element is MEPCurve mepCurve)
            {
                connectorManager = mepCurve.ConnectorManager;
            }
            else if (element is FamilyInstance familyInstance)
            {
                connectorManager = familyInstance.MEPModel?.ConnectorManager;
            }

            if (connectorManager == null)
                return null;

            foreach (Connector connector in connectorManager.Connectors)
            {
                if (connector?.CoordinateSystem != null)
                {
                    return connector.CoordinateSystem;
                }
            }

            return null;
        }



        /// <summary>
        /// Puts the basis vectors in the matrix rows, which matches the row-vector convention of
        /// System.Numerics, so the quaternion rotates unit X, Y and Z onto BasisX, BasisY and
        /// BasisZ. The origin is ignored, components are narrowed to float, and Normalize keeps the
        /// result a unit quaternion.
        /// </summary>
        public static System.Numerics.Quaternion ToQuaternion(Transform transform)
        {
            return System.Numerics.Quaternion.Normalize(
                System.Numerics.Quaternion.CreateFromRotationMatrix(new Matrix4x4(
                (float)transform.BasisX.X, (float)transform.BasisX.Y, (float)transform.BasisX.Z, 0,
                (float)transform.BasisY.X, (float)transform.BasisY.Y, (float)transform.BasisY.Z, 0,
                (float)transform.BasisZ.X, (float)transform.BasisZ.Y, (float)transform.BasisZ.Z, 0,
                0, 0, 0, 1))
            );
        }



        /// <summary>
        /// Calculates a quaternion that aligns the Z-axis with a given direction vector.
        /// </summary>
        /// <param name="direction">Target direction vector.</param>
        /// <returns>Quaternion aligning Z-axis to direction.</returns>
        public static System.Numerics.Quaternion QuaternionFromDirection(XYZ direction)
        {
            System.Numerics.Vector3 defaultUp = System.Numerics.Vector3.UnitZ;

            System.Numerics.Vector3 targetDir = System.Numerics.Vector3.Normalize(new System.Numerics.Vector3(
                (float)direction.X, (float)direction.Y, (float)direction.Z));

            float dot = System.Numerics.Vector3.Dot(defaultUp, targetDir);

            // Nearly parallel directions return early, because the cross product below would be
            // close to zero length and could not be normalized reliably.
            if (dot > 0.999999f)
            {
                return System.Numerics.Quaternion.Identity;
            }
            else if (dot < -0.999999f)
            {
                // Opposite direction case
                return System.Numerics.Quaternion.CreateFromAxisAngle(System.Numerics.Vector3.UnitZ, (float)Math.PI);
            }

            // Example: direction (1,0,0) gives dot 0, axis UnitZ × UnitX = (0,1,0) and angle
            // acos(0) = π/2. That is a quarter turn about Y, which carries +Z onto +X.
            System.Numerics.Vector3 axis = System.Numerics.Vector3.Normalize(System.Numerics.Vector3.Cross(defaultUp, targetDir));
            float angle = (float)Math.Acos(dot);

            return System.Numerics.Quaternion.Normalize(System.Numerics.Quaternion.CreateFromAxisAngle(axis, angle));
        }

        /// <summary>
        /// Builds the export record and connector edges for one element, and returns (null, null)
        /// when GetBoundingBox2 yields no box. Duct and pipe fittings with an extractable elbow
        /// radius return early with records that have no start, end or local axes. Every other
        /// element goes through the general record at the end.
        /// </summary>
        public static (ExportModelElements ExportData, List<ConnectorEdgeVeryEasyBim> ConnectorEdges) ToVeryEasyBim(Element element, Transform modelTransform)
        {
            ExportModelElements exportData = null;
            List<ConnectorEdgeVeryEasyBim> connectorEdges = null;
            try
            {
                double[] boundingBox = Run.Command.GetBoundingBox2(element, modelTransform);
                if (boundingBox == null)
                    return (null, null);

                XYZ minPoint = new XYZ(boundingBox[0], boundingBox[1], boundingBox[2]);
                XYZ maxPoint = new XYZ(boundingBox[3], boundingBox[4], boundingBox[5]);
                // The center is the midpoint of the box corners, in whatever units and frame
                // GetBoundingBox2 returns; it is not multiplied by 304.8.
                XYZ center = new XYZ((minPoint.X + maxPoint.X) / 2, (minPoint.Y + maxPoint.Y) / 2, (minPoint.Z + maxPoint.Z) / 2);

                connectorEdges = GetConnector(element, modelTransform);

                // Units of these three values follow the per-category rules in GetDimensions.
                var (length, width, height) = GetDimensions(element, boundingBox);


                // === branch DuctFitting elbow ===

                if (ElementIdHelper.GetIdValue(element.Category.Id) == (long)BuiltInCategory.OST_DuctFitting)
                {
                    // A non-null radius marks the duct fitting as an elbow; other duct fittings
                    // fall through to the general branch.
                    double? bendRadiusFt = FittingHelper.ExtractElbowFittingRadius(element);
                    if (bendRadiusFt.HasValue)
                    {
                        // The diameter comes from the first round connector, so rectangular duct
                        // elbows export a null diameter.
                        exportData = new ExportModelElements
                        {
                            category = GetCategoryName(element),
                            id = ElementIdHelper.GetIdValue(element.Id),
                            uniqueId = element.UniqueId,
                            shape = ResolveShape(element),
                            center = ToVector3(center),
                            orientation = ResolveOrientation(element, modelTransform),
                            length = length,
                            width = width,
                            height = height,
                            diameter = GetRoundConnectorDiameter(element),
                            bendRadius = bendRadiusFt.Value * 304.8,
                            connectedElement = GetConnectedElements(element),
                            bbox = new BoundingBox(
                                new Run.Vector3((float)boundingBox[0], (float)boundingBox[1], (float)boundingBox[2]),
                                new Run.Vector3((float)boundingBox[3], (float)boundingBox[4], (float)boundingBox[5])
                            )
                        };

                        return (exportData, connectorEdges);
                    }
                }

                // === branch PipeFitting elbow → dumpar como Cylinder com diameter + thickness + bendRadius ===
                if (ElementIdHelper.GetIdValue(element.Category.Id) == (long)BuiltInCategory.OST_PipeFitting)
                {
                    double? bendRadiusFt = FittingHelper.ExtractElbowFittingRadius(element);
                    if (bendRadiusFt.HasValue)
                    {
                        // The shape is forced to Cylinder whatever the connector profile.
                        // Thickness is half the difference between the outer and inner diameters:
                        // OD 0.5 ft and ID 0.4 ft give (0.5 − 0.4) / 2 × 304.8 = 15.24 mm.
                        // Thickness stays null if either parameter is missing.
                        exportData = new ExportModelElements
                        {
                            category = GetCategoryName(element),
                            id = ElementIdHelper.GetIdValue(element.Id),
                            uniqueId = element.UniqueId,
                            shape = Shape.Cylinder,
                            center = ToVector3(center),
                            orientation = ResolveOrientation(element, modelTransform),
                            length = length,
                            width = width,
                            height = height,
                            diameter = GetDoubleParameter(element, BuiltInParameter.RBS_PIPE_OUTER_DIAMETER) is double dOD ? dOD * 304.8 : null,
                            thickness = GetDoubleParameter(element, BuiltInParameter.RBS_PIPE_OUTER_DIAMETER) is double tkOd && GetDoubleParameter(element, BuiltInParameter.PIPE_INSIDE_DIAMETER) is double tk ? (tkOd - tk) / 2 * 304.8 : null,
                            bbox = new BoundingBox(
                                new Run.Vector3((float)boundingBox[0], (float)boundingBox[1], (float)boundingBox[2]),
                                new Run.Vector3((float)boundingBox[3], (float)boundingBox[4], (float)boundingBox[5])
                            ),
                            bendRadius = bendRadiusFt.Value * 304.8,
                            connectedElement = GetConnectedElements(element)
                        };

                        return (exportData, connectorEdges);
                    }
                }

                // Both points stay zero for elements without a location curve, such as
                // point-placed family instances.
                System.Numerics.Vector3 start = System.Numerics.Vector3.Zero;
                System.Numerics.Vector3 end = System.Numerics.Vector3.Zero;

                if (TryGetElementStartEnd(element, out XYZ startPoint, out XYZ endPoint))
                {
                    var transform = modelTransform ?? Transform.Identity;
                    // The point is mapped through the model transform first and scaled to
                    // millimetres afterwards, so any translation is scaled too. Example: with a
                    // 1000 ft X offset, a start at the origin exports as x = 1000 × 304.8 =
                    // 304800.
                    start = ToVector3(transform.OfPoint(startPoint) * 304.8);
                    end = ToVector3(transform.OfPoint(endPoint) * 304.8);
                }

                // The general record takes its diameter from GetDiameter's per-category choice and
                // queries the elbow radius again, so bendRadius is null whenever
                // ExtractElbowFittingRadius finds none. Thickness is null for elements lacking
                // either pipe diameter parameter.
                exportData = new ExportModelElements
                {
                    category = GetCategoryName(element),
                    id = ElementIdHelper.GetIdValue(element.Id),
                    uniqueId = element.UniqueId,
                    shape = ResolveShape(element),
                    center = ToVector3(center),
                    orientation = ResolveOrientation(element, modelTransform),
                    length = length,
                    width = width,
                    height = height,
                    diameter = GetDiameter(element),
                    thickness = GetDoubleParameter(element, BuiltInParameter.RBS_PIPE_OUTER_DIAMETER) is double thicknessOd && GetDoubleParameter(element, BuiltInParameter.PIPE_INSIDE_DIAMETER) is double thickness ? (thicknessOd - thickness) / 2 * 304.8 : null,
                    bbox = new BoundingBox(
                        new Run.Vector3((float)boundingBox[0], (float)boundingBox[1], (float)boundingBox[2]),
                        new Run.Vector3((float)boundingBox[3], (float)boundingBox[4], (float)boundingBox[5])
                    ),
                    bendRadius = FittingHelper.ExtractElbowFittingRadius(element) is double r ? r * 304.8 : null,
                    start = start,
                    end = end,
                    connectedElement = GetConnectedElements(element)
                };
                // injetar eixos locais MEP
                if (TryGetMepLocalAxes(element, modelTransform,
                                       exportData.bbox,
                                       length, width, height,
                                       out var axes))
                {
                    // When no connector coordinate system exists, this block is skipped and
                    // widthAxis and heightAxis keep whatever values ExportModelElements starts
                    // with.
                    exportData.widthAxis = axes.axisX;  // global X de B
                    exportData.heightAxis = axes.axisY;  // global Y de B
                                                         // (Z fica = orientation do componente, que é o mesmo basisZ)
                }

                var result = (exportData, connectorEdges);
                return result;


            }
            catch (Exception ex)
            {
                // Every failure, including a NullReferenceException from an element with no
                // category, is rethrown as a plain Exception carrying the inner text. Callers
                // therefore cannot catch by specific exception type.
                throw new Exception("Error extracting VeryEasyBim data. " + ex.ToString());
            }
        }


        /// <summary>
        /// Produces one edge for each link from one of this element's connected connectors to a
        /// connector owned by another element. Both ends are extracted through
        /// ExtractConnectorFromRevit with the same transform. An element joined at two ends yields
        /// two edges. An element without connectors yields an empty list, never null.
        /// </summary>
        public static List<ConnectorEdgeVeryEasyBim> GetConnector(Element element, Transform transform)
        {
            try
            {
                List<ConnectorEdgeVeryEasyBim> connectorInfoList = new List<ConnectorEdgeVeryEasyBim>();

                ConnectorSet connectorSet = null;

                if (element is FamilyInstance familyInstance)
                {
                    MEPModel mepModel = familyInstance.MEPModel;
                    if (mepModel?.ConnectorManager != null)
                    {
                        connectorSet = mepModel.ConnectorManager.Connectors;
                    }
                }
                else if (element is MEPCurve mepCurve)
                {
                    connectorSet = mepCurve.ConnectorManager?.Connectors;
                }

                if (connectorSet == null || connectorSet.Size == 0)
                {
                    return connectorInfoList;
                }

                foreach (Connector connector in connectorSet)
                {
                    if (connector.IsConnected)
                    {
                        foreach (Connector connectedConnector in connector.AllRefs)
                        {
                            // References owned by the element itself are skipped, so no edge ever
                            // links the element to itself.
                            if (connectedConnector.Owner.Id != element.Id)
                            {
                                ConnectorVeryEasyBim connector1 = ConnectorVeryEasyBim.ExtractConnectorFromRevit(connector, transform);
                                // If either end cannot be extracted and comes back null, the link
                                // is dropped and no edge is added.
                                if (connector1 != null)
                                {
                                    ConnectorVeryEasyBim connector2 = ConnectorVeryEasyBim.ExtractConnectorFromRevit(connectedConnector, transform);
                                    if (connector2 != null)
                                    {
                                        ConnectorEdgeVeryEasyBim connectorEdge = new ConnectorEdgeVeryEasyBim();
                                        connectorEdge.connector1 = connector1;
                                        connectorEdge.connector2 = connector2;
                                        connectorInfoList.Add(connectorEdge);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        ConnectorVeryEasyBim connectorInfo1 = ConnectorVeryEasyBim.ExtractConnectorFromRevit(connector, transform);
                    }
                }
                return connectorInfoList;
            }
            catch (Exception ex)
            {
                // Like ToVeryEasyBim, wraps any failure in a plain Exception whose message
                // includes the inner exception text.
                throw new Exception("Error extracting connectors " + ex.ToString());
            }
        }



        /// <summary>
        /// Returns a diameter in millimetres chosen by category: pipe outer diameter, the duct
        /// diameter parameter, the first round connector of a duct fitting, or the tray width for
        /// cable trays. Every other category, and any missing parameter, gives null.
        /// </summary>
        public static double? GetDiameter(Element element)
        {

            BuiltInCategory category = (BuiltInCategory)ElementIdHelper.GetIdValue(element.Category.Id);

            if (category == BuiltInCategory.OST_PipeCurves)
            {
                double? dia = GetDoubleParameter(element, BuiltInParameter.RBS_PIPE_OUTER_DIAMETER);
                return dia.HasValue ? dia.Value * 304.8 : null;
            }
            else if (category == BuiltInCategory.OST_DuctCurves)
            {
                double? dia = GetDoubleParameter(element, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
                return dia.HasValue ? dia.Value * 304.8 : null;
            }
            else if (category == BuiltInCategory.OST_DuctFitting)
            {
                return GetRoundConnectorDiameter(element);
            }
            else if (category == BuiltInCategory.OST_CableTray)
            {
                double? dia = GetDoubleParameter(element, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM);
                return dia.HasValue ? dia.Value * 304.8 : null;
            }
            else
            {
                return null;
            }

        }


        /// <summary>
        /// Reads the two ends of the location curve in the element's own coordinates and feet, with
        /// no transform applied. Returns false with null points for point-based or location-less
        /// elements.
        /// </summary>
        public static bool TryGetElementStartEnd(Element element, out XYZ startPoint, out XYZ endPoint)
        {
            startPoint = null;
            endPoint = null;

            LocationCurve locCurve = element.Location as LocationCurve;
            if (locCurve == null)
            {
                return false;
            }

            Curve curve = locCurve.Curve;
            startPoint = curve.GetEndPoint(0);
            endPoint = curve.GetEndPoint(1);

            return true;
        }

        /// <summary>
        /// Collects the UniqueId of the element on the far side of each link of every connected
        /// connector, without de-duplication, so a neighbour joined through two connectors appears
        /// twice. Unlike GetConnector, this returns null rather than an empty list when the element
        /// has no connector set.
        /// </summary>
        public static List<string> GetConnectedElements(Element element)
        {
            ConnectorSet connectorSet = null;
            List<string> connectedElementUni = new List<string>();

            if (element is FamilyInstance familyInstance)
            {
                MEPModel mepModel = familyInstance.MEPModel;
                if (mepModel?.ConnectorManager != null)
                {
                    connectorSet = mepModel.ConnectorManager.Connectors;
                }
            }
            else if (element is MEPCurve mepCurve)
            {
                connectorSet = mepCurve.ConnectorManager?.Connectors;
            }

            if (connectorSet == null)
            {
                return null;
            }

            foreach (Connector cntr in connectorSet)
            {
                if (cntr.IsConnected)
                {
                    foreach (Connector SubCon in cntr.AllRefs)
                    {
                        if (SubCon.Owner.Id != element.Id)
                        {
                            connectedElementUni.Add(SubCon.Owner.UniqueId);
                        }
                    }
                }
            }
            return connectedElementUni;
        }

        /// <summary>
        /// Uses the model-space box by passing no view, narrows the corners to float, and applies
        /// neither unit conversion nor a model transform. Returns null when Revit reports no box.
        /// </summary>
        public static Run.BoundingBox GetBoundingBox(Element element)
        {
            BoundingBoxXYZ bbox = element.get_BoundingBox(null);

            if (bbox == null)
            {
                return null;
            }

            Run.Vector3 boundingBoxMin = new Run.Vector3((float)bbox.Min.X, (float)bbox.Min.Y, (float)bbox.Min.Z);
            Run.Vector3 boundingBoxMax = new Run.Vector3((float)bbox.Max.X, (float)bbox.Max.Y, (float)bbox.Max.Z);

            return new Run.BoundingBox(boundingBoxMin, boundingBoxMax);
        }

        /// <summary>
        /// Five MEP categories get fixed English labels; all other categories use the category's
        /// own name, or an empty string if it has none.
        /// </summary>
        public static string GetCategoryName(Element element)
        {
            BuiltInCategory category = (BuiltInCategory)ElementIdHelper.GetIdValue(element.Category.Id);

            if (category == BuiltInCategory.OST_PipeCurves)
            {
                return "Pipes";
            }
            else if (category == BuiltInCategory.OST_DuctCurves)
            {
                return "Ducts";
            }
            if (category == BuiltInCategory.OST_CableTray)
            {
                return "Cable Trays";
            }
            else if (category == BuiltInCategory.OST_PipeFitting)
            {
                return "Pipe Fittings";
            }
            else if (category == BuiltInCategory.OST_DuctFitting)
            {
                return "Duct Fittings";
            }
            else
            {
                return element.Category?.Name ?? string.Empty;
            }
        }


        /// <summary>
        /// Returns length, width and height by element kind. bbox is the six-value array [minX,
        /// minY, minZ, maxX, maxY, maxZ] used elsewhere in this class. A null bbox makes every
        /// bbox-derived value 0.
        /// </summary>
        public static (double length, double width, double height) GetDimensions(Element element, double[] bbox)
        {
            if (element == null)
                throw new ArgumentNullException(nameof(element));

            BuiltInCategory category = (BuiltInCategory)ElementIdHelper.GetIdValue(element.Category.Id);
            // Bounding-box extents are taken as given, without the 304.8 factor that is applied to
            // parameter and curve values below.
            double bboxLength = bbox != null ? Math.Abs(bbox[3] - bbox[0]) : 0;
            double bboxWidth = bbox != null ? Math.Abs(bbox[4] - bbox[1]) : 0;
            double bboxHeight = bbox != null ? Math.Abs(bbox[5] - bbox[2]) : 0;

            if (element is Wall wall)
            {
                double wallLength = 0;
                if (wall.Location is LocationCurve cwLc)
                    wallLength = cwLc.Curve.Length * 304.8;
                else
                    wallLength = Math.Max(bboxLength, bboxWidth);   // bbox fallback

                double wallWidth = wall.Width * 304.8;
                // Uses the wall's height parameter when it has a value, otherwise the box height.
                double wallHeight = GetDoubleParameter(element, BuiltInParameter.WALL_USER_HEIGHT_PARAM)
                                        is double h ? h * 304.8 : bboxHeight;

                return (wallLength, wallWidth, wallHeight);
            }
            else if (category == BuiltInCategory.OST_Floors
                  || category == BuiltInCategory.OST_Ceilings)
            {
                // Floors and ceilings report the longer horizontal extent as length and the
                // shorter as width, whatever their direction in plan.
                double l = Math.Max(bboxLength, bboxWidth);
                double w = Math.Min(bboxLength, bboxWidth);
                double h = bboxHeight;
                return (l, w, h);
            }
            LocationCurve locCurve = element.Location as LocationCurve;
            if (locCurve == null)
            {
                return (bboxLength, bboxWidth, bboxHeight);
            }

            XYZ startPoint = locCurve.Curve.GetEndPoint(0);
            XYZ endPoint = locCurve.Curve.GetEndPoint(1);
            // This is the straight-line distance between the curve ends, so an arc-shaped location
            // gives its chord, not its arc length.
            double length = (endPoint - startPoint).GetLength();

            double dim1 = 0; double dim2 = 0;

            if (category == BuiltInCategory.OST_PipeCurves)
            {
                // Pipes use the outer diameter for both cross-section values; a missing parameter
                // becomes 0.
                dim1 = dim2 = GetDoubleParameter(element, BuiltInParameter.RBS_PIPE_OUTER_DIAMETER) ?? 0;
            }
            else if (category == BuiltInCategory.OST_DuctCurves)
            {
                // Example: a duct from (0,0,0) to (10,0,0) ft that is 1 ft wide and 0.5 ft high
                // returns (3048, 304.8, 152.4). A missing width or height parameter becomes 0.
                dim1 = GetDoubleParameter(element, BuiltInParameter.RBS_CURVE_WIDTH_PARAM) ?? 0;
                dim2 = GetDoubleParameter(element, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM) ?? 0;
            }
            else if (category == BuiltInCategory.OST_CableTray)
            {
                dim1 = GetDoubleParameter(element, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM) ?? 0;
                dim2 = GetDoubleParameter(element, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM) ?? 0;
            }
            else if (category == BuiltInCategory.OST_StructuralFraming)
            {
                // Structural framing combines a length in millimetres with the smaller horizontal
                // box extent and the box height, both taken as given.
                return (length * 304.8, Math.Min(bboxLength, bboxWidth), bboxHeight);
            }
            else
            {
                // Other curve-based elements fall back to the raw box extents.
                return (bboxLength, bboxWidth, bboxHeight);
            }


            return (length * 304.8, dim1 * 304.8, dim2 * 304.8);
        }


        /// <summary>
        /// Returns the profile of the first non-null connector only, so an element whose connectors
        /// have mixed profiles is classified by whichever connector iterates first. Returns null
        /// when there is no connector manager or no connector.
        /// </summary>
        public static ConnectorProfileType? GetConnectorProfileType(Element element)
        {
            ConnectorManager connectorManager = null;

            if (element is MEPCurve mepCurve)
            {
                connectorManager = mepCurve.ConnectorManager;
            }
            else if (element is FamilyInstance familyInstance)
            {
                connectorManager = familyInstance.MEPModel?.ConnectorManager;
            }

            if (connectorManager == null)
                return null;

            foreach (Connector connector in connectorManager.Connectors)
            {
                if (connector != null)
                {
                    return connector.Shape; //retorna o primeiro conector
                }
            }

            return null;
        }



        /// <summary>
        /// Maps category and connector profile to an export shape. Anything not listed, including
        /// cable trays and pipe fittings, becomes Rectangular; the pipe-elbow branch of
        /// ToVeryEasyBim sets Cylinder itself.
        /// </summary>
        public static Shape ResolveShape(Element element)
        {
            if (element == null)
                throw new ArgumentNullException(nameof(element));

            var categoryEnum = (BuiltInCategory)ElementIdHelper.GetIdValue(element.Category.Id);

            switch (categoryEnum)
            {
                case BuiltInCategory.OST_PipeCurves:
                    return Shape.Cylinder;

                case BuiltInCategory.OST_DuctFitting:
                    return GetConnectorProfileType(element) == ConnectorProfileType.Round ? Shape.Cylinder : Shape.Rectangular;

                case BuiltInCategory.OST_DuctCurves:
                    var profileType = GetConnectorProfileType(element);
                    switch (profileType)
                    {
                        case ConnectorProfileType.Round:
                            return Shape.Cylinder;
                        case ConnectorProfileType.Rectangular:
                            return Shape.Rectangular;
                        default:
                            // For a duct with any profile other than round or rectangular, or with
                            // no connector, a modal Revit dialog appears for that element before
                            // it defaults to Rectangular. A batch export therefore stops on each
                            // such duct.
                            TaskDialog.Show("Error", $"Unknown duct shape: {profileType}");
                            return Shape.Rectangular;
                    }

                default:
                    return Shape.Rectangular;
            }
        }

        /// <summary>
        /// Re-expresses an element frame in the model frame. The origin is mapped as a point and
        /// each basis as a vector, and the bases are then normalized, so scaling in the model
        /// transform does not reach the axes. With a null or identity model transform, the input
        /// instance itself is returned, so changes to the result would also change the input.
        /// </summary>
        public static Transform ApplyOrientationTransform(Transform elementTransform, Transform modelTransform)
        {
            if (elementTransform == null)
                throw new ArgumentNullException(nameof(elementTransform));

            Transform model = modelTransform ?? Transform.Identity;

            // Se não houver transformação do modelo, retornar a rotação original
            if (model.IsIdentity)
                return elementTransform;

            // Starting from Identity gives a fresh instance, and every component of it is
            // overwritten below.
            Transform oriented = Transform.Identity; // Cria um Transform limpo

            // Aplica a transformação da origem
            oriented.Origin = model.OfPoint(elementTransform.Origin);

            // Aplica a transformação dos eixos do objeto, garantindo que sejam normalizados
            oriented.BasisX = model.OfVector(elementTransform.BasisX).Normalize();
            oriented.BasisY = model.OfVector(elementTransform.BasisY).Normalize();
            oriented.BasisZ = model.OfVector(elementTransform.BasisZ).Normalize();

            return oriented;
        }


        /// <summary>
        /// Orientation is taken from the first available source, in order: connector coordinate
        /// system, family-instance transform, location-curve direction, identity. MEP family
        /// instances with a connector frame are therefore oriented by that frame, not by their
        /// placement transform.
        /// </summary>
        public static System.Numerics.Quaternion ResolveOrientation(Element element, Transform modelTransform)
        {
            if (element == null)
                throw new ArgumentNullException(nameof(element));



            Transform transform = GetConnectorTransform(element);
            if (transform != null)
            { 
                return ToQuaternion(ApplyOrientationTransform(transform, modelTransform));
            }
            // Verificar se o elemento tem uma transformação válida para FamilyInstance
            if (element is FamilyInstance familyInstance)
            {
                // This step is reached only by family instances whose connectors give no
                // coordinate system.
                return ToQuaternion(ApplyOrientationTransform(familyInstance.GetTransform(), modelTransform));
            }

            // Calcular a orientação baseada na curva do elemento, caso não tenha transformação
            if (element.Location is LocationCurve lc)
            {
                // Calcula o vetor de direção da linha (curva)
                XYZ direction = lc.Curve.GetEndPoint(1) - lc.Curve.GetEndPoint(0);

                // Aplica a transformação da modelTransform ao vetor de direção
                direction = (modelTransform ?? Transform.Identity).OfVector(direction).Normalize();

                // Retorna a quaternion de direção
                return QuaternionFromDirection(direction);
            }

            // Se nada foi encontrado, retorna a orientação identidade (sem rotação)
            return System.Numerics.Quaternion.Identity;
        }


        /// <summary>
        /// Example: a first round connector with radius 0.25 ft gives 0.25 × 2 × 304.8 = 152.4 mm.
        /// Non-round connectors are skipped, and null means that no connector is round.
        /// </summary>
        private static double? GetRoundConnectorDiameter(Element element)
        {
            ConnectorManager cm = element is MEPCurve mc ? mc.ConnectorManager : (element as FamilyInstance)?.MEPModel?.ConnectorManager;
            if (cm == null)
                return null;

            foreach (Connector c in cm.Connectors)
            {
                if (c != null && c.Shape == ConnectorProfileType.Round)
                    return c.Radius * 2 * 304.8;
            }

            return null;
        }

        /// <summary>
        /// The value is in Revit internal units (feet for lengths), and callers apply the 304.8
        /// factor themselves. Returns null if the element lacks the parameter or the parameter has
        /// no value.
        /// </summary>
        public static double? GetDoubleParameter(Element element, BuiltInParameter parameter)
        {
            Parameter param = element.get_Parameter(parameter);
            if (param == null || !param.HasValue)
            {
                return null;
            }

            return param.AsDouble();
        }


        /// <summary>
        /// Converts an XYZ Revit point to a Vector3 (System.Numerics).
        /// </summary>
        /// <param name="point">The Revit XYZ point.</param>
        /// <returns>System.Numerics.Vector3 representation.</returns>
        public static System.Numerics.Vector3 ToVector3(XYZ point)
        {
            // Each component is narrowed from double to float, which keeps about seven significant
            // digits.
            return new System.Numerics.Vector3(
                (float)point.X,
                (float)point.Y,
                (float)point.Z
            );
        }

    }
}
