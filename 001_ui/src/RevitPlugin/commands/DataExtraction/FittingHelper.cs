/*
 * Geometry and parameter helpers for MEP elbow fittings. Elbows are recognized by their
 * mechanical-fitting part type. ExtractElbowFittingRadius relies on that check, requires exactly
 * two connectors, and then reads the radius from an instance parameter.
 * TryGetLineLineIntersection3D finds where two connector axes meet as the midpoint of their
 * closest approach. GetArcCenterAndRadius builds on it to place a rounded arc between two ports.
 */
using System;
using System.Numerics;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;

namespace RevitPlugin.commands.DataExtraction;

public static class FittingHelper
{
    /// <summary>
    /// Checks if an element is an Elbow Fitting.
    /// </summary>
    public static bool IsElbowFitting(Element element)
    {
        // An element that is not a FamilyInstance, or whose MEPModel is not a MechanicalFitting,
        // yields null here and so returns false.
        MechanicalFitting fitting = (element as FamilyInstance)?.MEPModel as MechanicalFitting;
        return fitting != null && fitting.PartType == PartType.Elbow;
    }
    
    /// <summary>
    /// Solves for the closest points of two infinite lines. Example: p1 (0,0,0), d1 (1,0,0), p2
    /// (1,1,0), d2 (0,1,0) give w0 (-1,-1,0), a = c = 1, b = 0, d = e = -1, then t1 = 1 and t2 =
    /// -1. Both closest points are (1,0,0), so that point is returned.
    /// </summary>
    public static bool TryGetLineLineIntersection3D(XYZ p1, XYZ d1, XYZ p2, XYZ d2, double tolerance, out XYZ intersection)
    {
        intersection = null;

        // Normalize directions
        d1 = d1.Normalize();
        d2 = d2.Normalize();

        XYZ w0 = p1 - p2;
        double a = d1.DotProduct(d1);
        double b = d1.DotProduct(d2);
        double c = d2.DotProduct(d2);
        double d = d1.DotProduct(w0);
        double e = d2.DotProduct(w0);

        // With unit directions, a and c are 1 and this equals sin² of the angle between the lines.
        // The 1e-9 cutoff rejects angles below about 3e-5 radians.
        double denominator = a * c - b * b;

        // If denominator is (near) zero, lines are nearly parallel
        if (Math.Abs(denominator) < 1e-9)
            return false;

        // Compute parameters
        double t1 = (b * e - c * d) / denominator;
        double t2 = (a * e - b * d) / denominator;

        // Get the closest points on each line
        XYZ closestPoint1 = p1 + t1 * d1;
        XYZ closestPoint2 = p2 + t2 * d2;

        // Check if they are within tolerance distance
        if (closestPoint1.DistanceTo(closestPoint2) > tolerance)
            return false;

        // Return midpoint as approximate intersection
        intersection = (closestPoint1 + closestPoint2) * 0.5;
        return true;
    }

    /// <summary>
    /// Computes the distance between two connectors (from p1 to p2).
    /// </summary>
    public static double? DirectionFromIntersection(XYZ p1, XYZ p2)
    {
        double? direction = p1.DistanceTo(p2);
        return direction;
    }
    
    /// <summary>
    /// Computes the center and radius of an arc (used for smooth rounded transitions).
    /// </summary>
    public static (XYZ center, double radius) GetArcCenterAndRadius(XYZ portA, XYZ directionA, XYZ portB, XYZ directionB)
    {
        XYZ intersection;
        // A 1e-9 tolerance means the port axes must practically meet; skew or parallel axes give
        // (null, 0).
        if (!TryGetLineLineIntersection3D(portA, directionA, portB, directionB, 1e-9, out intersection))
        {
            return (null, 0);
        }
        // theta is the angle between the given directions. The radius is tan(theta/2) times the
        // distance from the intersection to portA. Example: perpendicular directions with portA 2
        // units away give theta 90° and radius 2.
        double theta = Math.Acos(directionA.DotProduct(directionB) / (directionA.GetLength() * directionB.GetLength()));
        double L1 = intersection.DistanceTo(portA);
        double L2 = intersection.DistanceTo(portB);
        double radius = Math.Tan(theta / 2) * L1;
        double radius2 = Math.Tan(theta / 2) * L2;

        // The center lies on the bisector of the unit vectors that point from the intersection
        // back to each port, at sqrt(L1² + radius²) from it. In the example above that distance is
        // sqrt(8) ≈ 2.83.
        XYZ bisector = ((portA - intersection).Normalize() + (portB - intersection).Normalize()).Normalize();
        XYZ center = intersection + bisector * Math.Sqrt(L1 * L1 + radius * radius);

        return (center, radius);
    }
    
    /// <summary>
    /// Visits double-valued parameters on the instance and then on its type. A null element skips
    /// both passes; a type id that does not resolve to an ElementType skips the second.
    /// </summary>
    public static void LogAllDoubleParameters(Element element)
    {
        if (element == null)
            return;

        // --- Instance parameters ---
        foreach (Parameter param in element.Parameters)
        {
            if (param != null && param.StorageType == StorageType.Double)
            {
                string name = param.Definition?.Name;
                double value = param.AsDouble();
            }
        }

        // --- Type parameters ---
        ElementType type = element.Document.GetElement(element.GetTypeId()) as ElementType;
        if (type != null)
        {
            foreach (Parameter param in type.Parameters)
            {
                if (param != null && param.StorageType == StorageType.Double)
                {
                    string name = param.Definition?.Name;
                    double value = param.AsDouble();
                }
            }
        }
    }

    /// <summary>
    /// Returns null for non-elbows, for elbows without connectors, and when the connector count is
    /// not exactly two.
    /// </summary>
    public static double? ExtractElbowFittingRadius(Element element)
    {
        // Check if element is an elbow fitting
        if (!FittingHelper.IsElbowFitting(element))
            return null;

        FamilyInstance fi = element as FamilyInstance;
        ConnectorManager cm = fi.MEPModel?.ConnectorManager;

        Vector3 baseOrientation = Vector3.Zero;
        Vector3 baseDirection = Vector3.Zero;

        ConnectorSet connectors = cm?.Connectors;
        
        Vector3 baseCenter = Vector3.Zero;

        Vector3 offsetAxis = Vector3.Zero;
        
        if (connectors == null || connectors.IsEmpty)
            return null;

        // ------------------------------
        // LOOP THROUGH CONNECTORS
        // ------------------------------
        int connectorIndex = 0;

        // connectorIndex counts the connectors. The first one sets the base orientation and
        // center, and each later one overwrites the second-connector values.
        foreach (Connector connector in connectors)
        {
            connectorIndex++;

            XYZ dir = connector.CoordinateSystem.BasisZ;
            XYZ origin = connector.Origin;

            if (connectorIndex == 1)
            {
                // Reference connector
                baseOrientation = new Vector3(
                    (float)dir.X,
                    (float)dir.Y,
                    (float)dir.Z);

                baseCenter = new Vector3(
                    (float)origin.X,
                    (float)origin.Y,
                    (float)origin.Z);
            }
            else
            {
                // Second connector
                baseDirection = new Vector3(
                    (float)dir.X,
                    (float)dir.Y,
                    (float)dir.Z);

                offsetAxis = new Vector3(
                    (float)origin.X,
                    (float)origin.Y,
                    (float)origin.Z);
            }
        }

        if (connectorIndex != 2)
            return null;

        // ------------------------------
        // EXTRACT RADIUS PARAMETER
        // ------------------------------
        double? radius =
            fi.LookupParameter("Center Radius")?.AsDouble()
            ?? fi.LookupParameter("Centre Radius")?.AsDouble();

        return radius;
    }
    
}
