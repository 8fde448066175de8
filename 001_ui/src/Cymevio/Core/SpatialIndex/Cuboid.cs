using Cymevio.Core.Geometry;

namespace Cymevio.Core.SpatialIndex
{
    /// <summary>
    /// Rappresenta un cuboide assis (assi-paralleli) per spatial indexing
    /// </summary>
    public class Cuboid
    {
        public double MinX { get; }
        public double MinY { get; }
        public double MinZ { get; }
        public double MaxX { get; }
        public double MaxY { get; }
        public double MaxZ { get; }

        /// <summary>
        /// ID opzionale per tracciare elementi associati al cuboide
        /// </summary>
        public string Id { get; }

        public Cuboid(double xmin, double ymin, double zmin,
                       double xmax, double ymax, double zmax,
                       string id = null)
        {
            MinX = xmin;
            MinY = ymin;
            MinZ = zmin;
            MaxX = xmax;
            MaxY = ymax;
            MaxZ = zmax;
            Id = id;
        }

        /// <summary>
        /// The corner coordinates are copied as doubles, so later changes to bbox do not affect
        /// this cuboid.
        /// </summary>
        public Cuboid(BoundingBox bbox, string id = null)
        {
            MinX = bbox.Min.X;
            MinY = bbox.Min.Y;
            MinZ = bbox.Min.Z;
            MaxX = bbox.Max.X;
            MaxY = bbox.Max.Y;
            MaxZ = bbox.Max.Z;
            Id = id;
        }

        /// <summary>
        /// Verifica se questo cuboide interseca un altro (con epsilon per robustezza)
        /// Implementazione ottimizzata con early exit
        /// </summary>
        public bool Intersects(Cuboid other, double epsilon = 1e-5)
        {
            // Boxes count as intersecting when the gap on every axis is at most epsilon, so
            // touching faces and gaps below 1e-5 both match. The comparisons assume Min is not
            // greater than Max on each axis; the constructors store values as given without
            // reordering them.
            return MaxX + epsilon >= other.MinX &&
                   MinX - epsilon <= other.MaxX &&
                   MaxY + epsilon >= other.MinY &&
                   MinY - epsilon <= other.MaxY &&
                   MaxZ + epsilon >= other.MinZ &&
                   MinZ - epsilon <= other.MaxZ;
        }

        /// <summary>
        /// Converte il cuboide in BoundingBox
        /// </summary>
        public BoundingBox GetBBox() =>
            new BoundingBox(new Vec3(MinX, MinY, MinZ), new Vec3(MaxX, MaxY, MaxZ));
    }
}
