/*
 * Holds a bending system's state: cut points as pairs of Vector3 with a string, Cuboid elements
 * keyed by string, a movement value, a merge count, an axis and resolved clash pairs.
 */
using System.Collections.Generic;

using Run;

using MessageBox = System.Windows.Forms.MessageBox;

namespace DataStructure
{
    public class BendingSystem
    {
        public List<(Vector3, Vector3, string)> cutPoints { get; set; }
        public Dictionary<string, Cuboid> elements { get; set; }
        public double Movement { get; set; }
        public int merges { get; set; }
        public string axis { get; set; }
        /// <summary>
        /// Each string pair is stored at most once, and order within a pair matters, so (a, b) and
        /// (b, a) are separate entries.
        /// </summary>
        public HashSet<(string, string)> clashesResolved { get; set; } = new HashSet<(string, string)>();


        public BendingSystem()
        {
            this.cutPoints = new List<(Vector3, Vector3, string)>();
            this.elements = new Dictionary<string, Cuboid>();
        }
    }
}
