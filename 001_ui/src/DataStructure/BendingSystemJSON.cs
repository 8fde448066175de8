/*
 * Mirrors the bending system state with capitalized property names and reference Tuple cut points,
 * leaving out the merge count.
 */
using System;
using System.Collections.Generic;

using Run;

using MessageBox = System.Windows.Forms.MessageBox;

namespace DataStructure
{
    public class BendingSystemJSON
    {
        public List<Tuple<Vector3, Vector3, string>> CutPoints { get; set; }
        public Dictionary<string, Cuboid> Elements { get; set; }
        public double Movement { get; set; }
        public string Axis { get; set; }
        public HashSet<(string, string)> ClashesResolved { get; set; } = new HashSet<(string, string)>();

        /// <summary>
        /// Starts cut points and elements as empty collections, so callers can add to them without
        /// creating them first.
        /// </summary>
        public BendingSystemJSON()
        {
            this.CutPoints = new List<Tuple<Vector3, Vector3, string>>();
            this.Elements = new Dictionary<string, Cuboid>();
        }
    }
}
