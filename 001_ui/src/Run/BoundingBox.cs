namespace Run
{
    /// <summary>
    /// Axis-aligned bounding box given by its minimum and maximum corners.
    /// </summary>
    public class BoundingBox
    {
        public Vector3 Min { get; set; }
        public Vector3 Max { get; set; }

        public BoundingBox(Vector3 min, Vector3 max)
        {
            Min = min;
            Max = max;
        }

        /// <summary>
        /// True if the boxes overlap or touch.
        /// </summary>
        public bool Intersects(BoundingBox other)
        {
            // A null box never intersects.
            if (other == null) return false;
            // All comparisons are inclusive, so boxes that share only a face, an edge or a corner
            // count as intersecting.
            return Min.X <= other.Max.X && Max.X >= other.Min.X &&
                   Min.Y <= other.Max.Y && Max.Y >= other.Min.Y &&
                   Min.Z <= other.Max.Z && Max.Z >= other.Min.Z;
        }
    }
}
