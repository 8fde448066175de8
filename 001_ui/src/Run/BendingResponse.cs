using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace Run
{
    /// <summary>
    /// Bends predicted by the backend: bends of ducts/cable trays (four points) and of pipes (two points),
    /// points in mm in model coordinates.
    /// </summary>
    public class BendingResponse
    {
        /// <summary>
        /// Both lists start empty, so a response without bends of one kind can still be enumerated
        /// with no null check.
        /// </summary>
        public List<bend> BendsList { get; set; } = new List<bend>();
        public List<pipeBend> PipeBendsList { get; set; } = new List<pipeBend>();
    }

    public class bend
    {
        public string Id { get; set; }
        /// <summary>
        /// Duct and cable tray bends carry four points (point11, point1, point2, point22), while
        /// pipe bends carry only point1 and point2.
        /// </summary>
        public Point3DDto point11 { get; set; }
        public Point3DDto point1 { get; set; }
        public Point3DDto point2 { get; set; }
        public Point3DDto point22 { get; set; }
        public string displacement_axis { get; set; }
        public double displacement_value { get; set; }
    }

    public class pipeBend
    {
        public string Id { get; set; }
        public Point3DDto point1 { get; set; }
        public Point3DDto point2 { get; set; }
        public string displacement_axis { get; set; }
        public double displacement_value { get; set; }
    }

    /// <summary>
    /// A point (X, Y, Z) as it is serialised.
    /// </summary>
    public class Point3DDto
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public Point3DDto() { }

        /// <summary>
        /// The components are copied without unit conversion, so the caller must pass a point
        /// already in the units the response uses.
        /// </summary>
        public Point3DDto(XYZ point)
        {
            X = point.X;
            Y = point.Y;
            Z = point.Z;
        }
    }
}
