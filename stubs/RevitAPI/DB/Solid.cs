// Stand-in for the Revit API (RevitAPI.dll), solids and meshes: not Revit. An element's
// geometry is one solid, the box of its bounding box, whose faces triangulate into two triangles.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Every solid here is an axis-aligned box whose volume is width times depth times height. Each
    /// four-corner face splits into two triangles, and Edges collects the edges of all faces,
    /// keeping one edge for each pair of end points. SolidUtils.CreateTransformed returns the
    /// axis-aligned box round four of the moved corners, so a rotated solid stays an axis-aligned
    /// box, where Revit moves the solid itself. GeometryInstance has no constructor, so its
    /// transform and geometry stay null, and GetInstanceGeometry does not apply any transform,
    /// unlike Revit.
    /// </summary>
    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        readonly List<GeometryObject> _objects;
        internal GeometryElement(params GeometryObject[] objects) { _objects = objects.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
        public GeometryElement GetTransformed(Transform transform) =>
            new GeometryElement(_objects.Select(o => o is Solid s ? SolidUtils.CreateTransformed(s, transform) : o is Curve c ? c.CreateTransformed(transform) : o).ToArray());
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Solid : GeometryObject
    {
        readonly List<Face> _faces;
        Solid(List<Face> faces, double volume) { _faces = faces; Volume = volume; }
        internal XYZ Min, Max;

        public FaceArray Faces => new FaceArray(_faces);
        public EdgeArray Edges => new EdgeArray(_faces.SelectMany(f => f.Loop()).GroupBy(e => e.Key).Select(g => g.First()));
        public XYZ ComputeCentroid() => Min == null ? XYZ.Zero : (Min + Max) / 2;
        public double Volume { get; }

        internal static Solid Box(XYZ min, XYZ max)
        {
            XYZ P(int x, int y, int z) => new XYZ(x == 0 ? min.X : max.X, y == 0 ? min.Y : max.Y, z == 0 ? min.Z : max.Z);
            List<Face> faces = new List<Face>
            {
                new PlanarFace(-XYZ.BasisX, P(0, 0, 0), P(0, 0, 1), P(0, 1, 1), P(0, 1, 0)),
                new PlanarFace(XYZ.BasisX, P(1, 0, 0), P(1, 1, 0), P(1, 1, 1), P(1, 0, 1)),
                new PlanarFace(-XYZ.BasisY, P(0, 0, 0), P(1, 0, 0), P(1, 0, 1), P(0, 0, 1)),
                new PlanarFace(XYZ.BasisY, P(0, 1, 0), P(0, 1, 1), P(1, 1, 1), P(1, 1, 0)),
                new PlanarFace(-XYZ.BasisZ, P(0, 0, 0), P(0, 1, 0), P(1, 1, 0), P(1, 0, 0)),
                new PlanarFace(XYZ.BasisZ, P(0, 0, 1), P(1, 0, 1), P(1, 1, 1), P(0, 1, 1)),
            };
            XYZ size = max - min;
            return new Solid(faces, size.X * size.Y * size.Z) { Min = min, Max = max };
        }
    }

    public abstract class Face : GeometryObject
    {
        internal readonly XYZ[] Corners;
        protected Face(XYZ[] corners) { Corners = corners; }
        public Mesh Triangulate() => new Mesh(Corners.ToList(), new[] { 0, 1, 2, 0, 2, 3 });
        public EdgeArrayArray EdgeLoops => new EdgeArrayArray(new[] { new EdgeArray(Loop()) });
        public BoundingBoxUV GetBoundingBox() => new BoundingBoxUV(0, 0, (Corners[1] - Corners[0]).GetLength(), (Corners[3] - Corners[0]).GetLength());
        // The point at (u, v) along the first two sides
        public XYZ Evaluate(UV uv) => Corners[0] + (Corners[1] - Corners[0]).Normalize() * uv.U + (Corners[3] - Corners[0]).Normalize() * uv.V;
        internal IEnumerable<Edge> Loop() => Enumerable.Range(0, Corners.Length).Select(i => new Edge(Corners[i], Corners[(i + 1) % Corners.Length]));
    }

    public class PlanarFace : Face
    {
        internal PlanarFace(XYZ normal, params XYZ[] corners) : base(corners) { FaceNormal = normal; }
        public XYZ FaceNormal { get; }
    }

    public class CylindricalFace : Face
    {
        internal CylindricalFace(params XYZ[] corners) : base(corners) { }
    }

    public class Edge : GeometryObject
    {
        readonly XYZ _a, _b;
        internal Edge(XYZ a, XYZ b) { _a = a; _b = b; }
        internal string Key => string.Join("|", new[] { _a.ToString(), _b.ToString() }.OrderBy(x => x));
        public Curve AsCurve() => Line.CreateBound(_a, _b);
        public IList<XYZ> Tessellate() => new List<XYZ> { _a, _b };
    }

    public class EdgeArray : IEnumerable<Edge>
    {
        readonly List<Edge> _edges;
        internal EdgeArray(IEnumerable<Edge> edges) { _edges = edges.ToList(); }
        public IEnumerator<Edge> GetEnumerator() => _edges.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class EdgeArrayArray : IEnumerable<EdgeArray>
    {
        readonly List<EdgeArray> _loops;
        internal EdgeArrayArray(IEnumerable<EdgeArray> loops) { _loops = loops.ToList(); }
        public int Size => _loops.Count;
        public IEnumerator<EdgeArray> GetEnumerator() => _loops.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // Family geometry placed by a transform (the stand-in's elements are not made of these)
    public class GeometryInstance : GeometryObject
    {
        readonly GeometryElement _symbol;
        public Transform Transform { get; }
        public GeometryElement GetSymbolGeometry() => _symbol;
        public GeometryElement GetInstanceGeometry() => _symbol;
    }

    public static class SolidUtils
    {
        // The box round the moved corners
        public static Solid CreateTransformed(Solid solid, Transform transform)
        {
            if (solid.Min == null) return solid;
            XYZ a = transform.OfPoint(solid.Min), b = transform.OfPoint(solid.Max);
            Outline o = new Outline(a, a);
            foreach (XYZ p in new[] { b, transform.OfPoint(new XYZ(solid.Min.X, solid.Max.Y, solid.Min.Z)), transform.OfPoint(new XYZ(solid.Max.X, solid.Min.Y, solid.Max.Z)) }) o.AddPoint(p);
            return Solid.Box(o.MinimumPoint, o.MaximumPoint);
        }
    }

    public class FaceArray : IEnumerable<Face>
    {
        readonly List<Face> _faces;
        internal FaceArray(List<Face> faces) { _faces = faces; }
        public int Size => _faces.Count;
        public bool IsEmpty => _faces.Count == 0;
        public IEnumerator<Face> GetEnumerator() => _faces.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Mesh : GeometryObject
    {
        readonly int[] _indices;
        internal Mesh(IList<XYZ> vertices, int[] indices) { Vertices = vertices; _indices = indices; }
        public IList<XYZ> Vertices { get; }
        public int NumTriangles => _indices.Length / 3;
        public MeshTriangle get_Triangle(int index) => new MeshTriangle(this, index);
        internal int Index(int triangle, int corner) => _indices[triangle * 3 + corner];
    }

    public class MeshTriangle
    {
        readonly Mesh _mesh;
        readonly int _index;
        internal MeshTriangle(Mesh mesh, int index) { _mesh = mesh; _index = index; }
        public int get_Index(int corner) => _mesh.Index(_index, corner);
        public XYZ get_Vertex(int corner) => _mesh.Vertices[get_Index(corner)];
    }
}
