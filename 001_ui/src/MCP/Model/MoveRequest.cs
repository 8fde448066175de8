namespace MCP.Model
{
    /// <summary>
    /// Request payload for moving an element by translation vector (x,y,z) in Revit feet.
    /// </summary>
    public class MoveRequest
    {
        public string ElementUniqueId { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }
}
