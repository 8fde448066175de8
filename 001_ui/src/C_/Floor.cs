namespace Run
{
    /// <summary>
    /// Represents a floor with a bounding box defined by its minimum and maximum X, Y, Z coordinates.
    /// </summary>
    public class Floor
    {
        /// <summary>
        /// The minimum X coordinate of the floor's bounding box.
        /// </summary>
        public double MinX;

        /// <summary>
        /// The minimum Y coordinate of the floor's bounding box.
        /// </summary>
        public double MinY;

        /// <summary>
        /// The minimum Z coordinate of the floor's bounding box.
        /// </summary>
        public double MinZ;

        /// <summary>
        /// The maximum X coordinate of the floor's bounding box.
        /// </summary>
        public double MaxX;

        /// <summary>
        /// The maximum Y coordinate of the floor's bounding box.
        /// </summary>
        public double MaxY;

        /// <summary>
        /// The maximum Z coordinate of the floor's bounding box.
        /// </summary>
        public double MaxZ;

        /// <summary>
        /// The unique identifier for the floor.
        /// </summary>
        public string id;

        /// <summary>
        /// Initializes a new instance of the <see cref="Floor"/> class.
        /// </summary>
        public Floor() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="Floor"/> class with specified parameters.
        /// </summary>
        /// <param name="id">The unique identifier for the floor.</param>
        /// <param name="MinX">The minimum X coordinate of the floor's bounding box.</param>
        /// <param name="MinY">The minimum Y coordinate of the floor's bounding box.</param>
        /// <param name="MinZ">The minimum Z coordinate of the floor's bounding box.</param>
        /// <param name="MaxX">The maximum X coordinate of the floor's bounding box.</param>
        /// <param name="MaxY">The maximum Y coordinate of the floor's bounding box.</param>
        /// <param name="MaxZ">The maximum Z coordinate of the floor's bounding box.</param>
        public Floor(string id, double MinX, double MinY, double MinZ, double MaxX, double MaxY, double MaxZ)
        {
            this.id = id;
            this.MinX = MinX;
            this.MinY = MinY;
            this.MinZ = MinZ;
            this.MaxX = MaxX;
            this.MaxY = MaxY;
            this.MaxZ = MaxZ;
        }
    }
}
