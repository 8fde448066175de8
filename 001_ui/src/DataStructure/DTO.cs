using System.Collections.Generic;
using g3;

namespace DataStructure
{
    /// <summary>
    /// Represents a mesh consisting of vertices and triangle faces.
    /// Provides conversion methods to other geometric representations.
    /// </summary>
    public class TriangleMeshDTO
    {
        /// <summary>
        /// Each vertex array is read as x, y, z at indices 0 to 2.
        /// </summary>
        public List<double[]> Vertices { get; set; }
        /// <summary>
        /// Each entry should hold three indices into Vertices.
        /// </summary>
        public List<int[]> Indices { get; set; }
        public string elementUid;

        /// <summary>
        /// Constructs a TriangleMeshDTO object with given vertices and triangle indices.
        /// </summary>
        /// <param name="vertices">List of vertex coordinates as double arrays.</param>
        /// <param name="indices">List of triangle faces referencing vertex indices.</param>
        public TriangleMeshDTO(List<double[]> vertices, List<int[]> indices, string elementUid)
        {
            this.Vertices = vertices;
            this.Indices = indices;
            this.elementUid = elementUid;
        }

        /// <summary>
        /// Converts the mesh triangles into a list of Triangle3d instances.
        /// </summary>
        /// <returns>List of Triangle3d representing mesh faces.</returns>
        public List<Triangle3d> getTriangle3ds()
        {
            var triangles = new List<Triangle3d>();

            // Faces whose index array is not exactly length 3 are skipped. An out-of-range vertex
            // index, or a vertex with fewer than three coordinates, throws instead.
            foreach (var indexTriple in Indices)
            {
                if (indexTriple.Length != 3)
                    continue;

                Vector3d v0 = new Vector3d(
                    Vertices[indexTriple[0]][0],
                    Vertices[indexTriple[0]][1],
                    Vertices[indexTriple[0]][2]);

                Vector3d v1 = new Vector3d(
                    Vertices[indexTriple[1]][0],
                    Vertices[indexTriple[1]][1],
                    Vertices[indexTriple[1]][2]);

                Vector3d v2 = new Vector3d(
                    Vertices[indexTriple[2]][0],
                    Vertices[indexTriple[2]][1],
                    Vertices[indexTriple[2]][2]);

                // Every triangle is tagged with this mesh's elementUid.
                triangles.Add(new Triangle3d(v0, v1, v2,this.elementUid));
            }

            return triangles;
        }
    }
}
