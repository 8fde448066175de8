// Stand-in for the Revit API (RevitAPI.dll), solids and meshes: not Revit. An element's
// geometry is one solid, the box of its bounding box, whose faces triangulate into two triangles.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        readonly List<GeometryObject> _objects;
        internal GeometryElement(params GeometryObject[] objects) { _objects = objects.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Solid : GeometryObject
    {
        readonly List<Face> _faces;
        Solid(List<Face> faces, double volume) { _faces = faces; Volume = volume; }

        public FaceArray Faces => new FaceArray(_faces);
        public double Volume { get; }
        public double SurfaceArea => _faces.Sum(face => face.Area);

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
            return new Solid(faces, size.X * size.Y * size.Z);
        }
    }

    public abstract class Face : GeometryObject
    {
        internal readonly XYZ[] Corners;
        protected Face(XYZ[] corners) { Corners = corners; }
        public double Area => (Corners[1] - Corners[0]).CrossProduct(Corners[3] - Corners[0]).GetLength();
        public Mesh Triangulate() => new Mesh(Corners.ToList(), new[] { 0, 1, 2, 0, 2, 3 });
    }

    public class PlanarFace : Face
    {
        internal PlanarFace(XYZ normal, params XYZ[] corners) : base(corners) { FaceNormal = normal; }
        public XYZ FaceNormal { get; }
        public XYZ Origin => Corners[0];
    }

    public class FaceArray : IEnumerable<Face>
    {
        readonly List<Face> _faces;
        internal FaceArray(List<Face> faces) { _faces = faces; }
        public int Size => _faces.Count;
        public bool IsEmpty => _faces.Count == 0;
        public Face get_Item(int index) => _faces[index];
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
