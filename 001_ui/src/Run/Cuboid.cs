using NetTopologySuite.Geometries;
using Newtonsoft.Json;

namespace Run
{
    /// <summary>
    /// Axis-aligned box of an element (mm), with the element's id.
    /// </summary>
    public class Cuboid
    {
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MinZ { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
        public double MaxZ { get; set; }
        public string Id { get; set; }

        /// <summary>
        /// Used by Json.NET. The parameter names match the property names so deserialization can
        /// bind them. The id may be absent.
        /// </summary>
        [JsonConstructor]
        public Cuboid(double minX, double minY, double minZ, double maxX, double maxY, double maxZ, string id = null)
        {
            MinX = minX;
            MinY = minY;
            MinZ = minZ;
            MaxX = maxX;
            MaxY = maxY;
            MaxZ = maxZ;
            Id = id;
        }

        /// <summary>
        /// Copies all six bounds and the Id, so later edits to either cuboid do not affect the
        /// other.
        /// </summary>
        public Cuboid(Cuboid other)
            : this(other.MinX, other.MinY, other.MinZ, other.MaxX, other.MaxY, other.MaxZ, other.Id)
        {
        }

        /// <summary>
        /// XY footprint, the key of a Quadtree&lt;Cuboid&gt;.
        /// </summary>
        [JsonIgnore]
        public Envelope Envelope => new Envelope(MinX, MaxX, MinY, MaxY);

        /// <summary>
        /// True if the cuboids overlap or lie within <paramref name="epsilon"/> of each other.
        /// </summary>
        public bool Intersects(Cuboid other, double epsilon = 1e-5)
        {
            // Epsilon widens each interval on both sides, so a gap of up to epsilon still counts.
            // For example, MaxX 10 and other.MinX 10.000005 intersect at the default of 1e-5.
            return MaxX + epsilon >= other.MinX && MinX - epsilon <= other.MaxX &&
                   MaxY + epsilon >= other.MinY && MinY - epsilon <= other.MaxY &&
                   MaxZ + epsilon >= other.MinZ && MinZ - epsilon <= other.MaxZ;
        }

        /// <summary>
        /// True if the cuboids overlap or touch, without tolerance.
        /// </summary>
        public bool IntersectsWithZeroTolerance(Cuboid other) => Intersects(other, 0);

        public BoundingBox3D GetBoundingBox3D() => new BoundingBox3D(MinX, MinY, MinZ, MaxX, MaxY, MaxZ);
    }
}
