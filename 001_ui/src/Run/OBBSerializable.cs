using System.Collections.Generic;

namespace Run
{
    /// <summary>
    /// Oriented bounding box of an element, as exported and sent as JSON.
    /// </summary>
    public class OBBSerializable
    {
        /// <summary>
        /// Identifies the element the box was measured from; Center, Axes and HalfLengths carry no
        /// id of their own.
        /// </summary>
        public string ElementId { get; set; }
        /// <summary>Centre X, Y, Z in mm.</summary>
        public List<double> Center { get; set; }
        /// <summary>Three unit axes, each X, Y, Z.</summary>
        public List<List<double>> Axes { get; set; }
        /// <summary>Half lengths along the three axes, in mm.</summary>
        public List<double> HalfLengths { get; set; }
        /// <summary>Index of the axis that runs along the element.</summary>
        public int LengthAxisIndex { get; set; }
    }
}
