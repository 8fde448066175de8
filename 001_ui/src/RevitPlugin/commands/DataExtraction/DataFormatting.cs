/*
 * Turns exported element data into serializable oriented bounding boxes: center, half-extents and
 * three axes as plain double lists, tagged with the element's unique id.
 */
using System.Collections.Generic;
using System.Numerics;
using Run;
using Vector3 = System.Numerics.Vector3;

namespace RevitPlugin.commands.DataExtraction;

public static class DataFormatting
{
    public static List<double> VectorToAxes(Vector3? v)
    {
        // A missing vector becomes [0, 0, 0] rather than null.
        return v.HasValue ? new List<double> { v.Value.X, v.Value.Y, v.Value.Z } : new List<double> { 0, 0, 0 };
    }

    public static OBBSerializable ConversionToObb(ExportModelElements ele)
    {
        OBBSerializable obb = new OBBSerializable{ 
            Center = new List<double>{ ele.center.X, ele.center.Y, ele.center.Z },
            HalfLengths = new List<double>{ ele.length/2, ele.width/2, ele.height/2 }
        };
        
        List<double> widthAxis = DataFormatting.VectorToAxes(ele.widthAxis);
        List<double> heightAxis = DataFormatting.VectorToAxes(ele.heightAxis);
        // End minus start is not normalized, so start (0,0,0) and end (4,0,0) give [4, 0, 0]; axes
        // are stored as length, width, height to line up with the HalfLengths order.
        List<double> lengthAxis = DataFormatting.VectorToAxes(ele.end - ele.start);
        
        List<List<double>> axes = new List<List<double>>{ lengthAxis, widthAxis, heightAxis };
        obb.Axes = axes;

        obb.ElementId = ele.uniqueId;
        
        return obb;
    }

}
