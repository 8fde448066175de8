/*
 * Computes the axis-aligned Outline that encloses a section box after applying the box's
 * Transform, since BoundingBoxXYZ stores Min and Max in the box's own coordinate system.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Run;

namespace IxsaVik.Features
{
    public class ProjectRotation
    {


        public static Outline GetTransformedOutline(BoundingBoxXYZ sectionBox)
        {
            try
            { 
                InputOutput.Log("transfroming the section box");

              


                    Transform t = sectionBox.Transform;
                double minX = sectionBox.Min.X;
                double minY = sectionBox.Min.Y;
                double minZ = sectionBox.Min.Z;
                double maxX = sectionBox.Max.X;
                double maxY = sectionBox.Max.Y;
                double maxZ = sectionBox.Max.Z;

                // All eight corners are transformed, not just Min and Max, because a rotation can
                // move other corners to the extremes.
                var corners = new[]
                {
                    new XYZ(minX, minY, minZ),
                    new XYZ(minX, minY, maxZ),
                    new XYZ(minX, maxY, minZ),
                    new XYZ(minX, maxY, maxZ),
                    new XYZ(maxX, minY, minZ),
                    new XYZ(maxX, minY, maxZ),
                    new XYZ(maxX, maxY, minZ),
                    new XYZ(maxX, maxY, maxZ)
                }.Select(corner => t.OfPoint(corner)).ToList();

                // The enclosing box can be larger than the original: a 10 by 10 box rotated 45
                // degrees about Z yields an outline about 14.14 wide in X and Y.
                minX = corners.Min(corner => corner.X);
                minY = corners.Min(corner => corner.Y);
                minZ = corners.Min(corner => corner.Z);
                maxX = corners.Max(corner => corner.X);
                maxY = corners.Max(corner => corner.Y);
                maxZ = corners.Max(corner => corner.Z);

                return new Outline(new XYZ(minX, minY, minZ), new XYZ(maxX, maxY, maxZ));
            }
            catch (Exception ex)
            {
                // Failures are logged first, then rethrown as a new Exception that carries only
                // the message.
                InputOutput.Log("Error while getting transformed outline: " + ex.Message);
                throw new Exception("Error while getting transformed outline: " + ex.Message);
            }
        }




    }
}
