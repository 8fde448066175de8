/*
 * Plain data container with four settable properties; only ClashesResolved starts as an empty set,
 * and the other three stay null until assigned.
 */
using System.Collections.Generic;

namespace DataStructure
{
    public class SaveSystemBendDict
    {
        public List<BendingSystemJSON> BendingSystems { get; set; }
        public Dictionary<string, string> Orientation { get; set; }
        public List<(double, double, double)> RotateTransform { get; set; }
        public HashSet<(string, string)> ClashesResolved { get; set; } = new HashSet<(string, string)>();
    }
}
