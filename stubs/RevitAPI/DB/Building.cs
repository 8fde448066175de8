// Stand-in for the Revit API (RevitAPI.dll), walls, floors, ceilings and direct shapes: not Revit.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class HostObject : Element { }
    public class Wall : HostObject
    {
        public double Width => LookupParameter("Width")?.AsDouble() ?? 0;
        public Structure.StructuralWallUsage StructuralUsage { get; set; } = Structure.StructuralWallUsage.NonBearing;
    }
    public class CeilingAndFloor : HostObject { }
    public class Floor : CeilingAndFloor { }
    public class Ceiling : CeilingAndFloor { }
    public class FabricationPart : Element { }
    public class Grid : Element { }
    public class Area : Element { }

    // A direct shape's box is the box round the solids it is given
    public class DirectShape : Element
    {
        public string ApplicationId { get; set; } = "";
        public string ApplicationDataId { get; set; } = "";

        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            DirectShape shape = new DirectShape();
            document.AddNew(shape, Category.NameOf((BuiltInCategory)categoryId.Value) ?? "Generic Models");
            return shape;
        }

        public void SetShape(IList<GeometryObject> shape)
        {
            // Only the box round the solids is kept and other geometry objects are dropped, where
            // Revit stores the shape given.
            List<XYZ> points = shape.OfType<Solid>().Where(s => s.Min != null).SelectMany(s => new[] { s.Min, s.Max }).ToList();
            if (points.Count == 0) return;
            Outline outline = new Outline(points[0], points[0]);
            foreach (XYZ p in points) outline.AddPoint(p);
            Box = new BoundingBoxXYZ { Min = outline.MinimumPoint, Max = outline.MaximumPoint };
        }
    }
}

namespace Autodesk.Revit.DB.Structure
{
    /// <summary>
    /// Only NonBearing exists here; Revit's enum has more values.
    /// </summary>
    public enum StructuralWallUsage { NonBearing }
    public enum CellType { }
}
