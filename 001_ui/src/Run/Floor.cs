namespace Run
{
    /// <summary>
    /// Represents a floor with a bounding box defined by its minimum and maximum X, Y, Z coordinates, like <see cref="Ceiling"/>.
    /// </summary>
    public class Floor
    {
        public double MinX, MinY, MinZ, MaxX, MaxY, MaxZ;

        /// <summary>
        /// RemoveElement drops every floor whose id equals the removed uid.
        /// </summary>
        public string id;

        public Floor() { }

        /// <summary>
        /// Stores values as given; Min is not checked against Max.
        /// </summary>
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
