namespace Run
{
    /// <summary>
    /// Axis along which an element runs (see <see cref="Command.GetOrientation(Autodesk.Revit.DB.Element)"/>).
    /// </summary>
    public enum ElementOrientation
    {
        /// <summary>
        /// X, Y and Z name the world axis along which a linear element runs.
        /// </summary>
        X,
        Y,
        Z,
        /// <summary>Point-based element: no axis.</summary>
        PointBased,
        /// <summary>No location to read an axis from.</summary>
        Unknown
    }
}
