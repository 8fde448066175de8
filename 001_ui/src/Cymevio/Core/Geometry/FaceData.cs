using System.Collections.Generic;

namespace Cymevio.Core.Geometry
{
    /// <summary>
    /// Holds a face's centroid and the triangles that make up the face.
    /// </summary>
    public class FaceData
    {
        public Vec3 Centroid { get; }
        public IReadOnlyList<Triangle> Triangles { get; }

        /// <summary>
        /// The centroid is taken as given and is not computed from or checked against the
        /// triangles.
        /// </summary>
        public FaceData(Vec3 centroid, IReadOnlyList<Triangle> triangles)
        {
            Centroid = centroid;
            Triangles = triangles;
        }
    }
}
