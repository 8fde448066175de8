namespace MCP.Model
{
    /// <summary>
    /// Request payload for clash detection on the current Revit document.
    /// </summary>
    public class ClashDetectionRequest
    {
        /// <summary>
        /// Maximum allowed distance in millimeters to treat as clash. Null = 0mm (exact overlap).
        /// </summary>
        public double? SeverityMM { get; set; }
    }
}
