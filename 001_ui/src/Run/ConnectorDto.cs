using System.Collections.Generic;

namespace Run
{
    /// <summary>
    /// A connector of an element that connects to other elements: its direction (x, y, z) and the
    /// unique ids of the elements on the other side.
    /// </summary>
    public class ConnectorDto
    {
        /// <summary>
        /// Starts empty rather than null. The (x, y, z) order of three components is expected, not
        /// enforced here.
        /// </summary>
        public List<double> Direction { get; set; } = new List<double>();
        public List<string> ConnectedElementIds { get; set; } = new List<string>();
    }
}
