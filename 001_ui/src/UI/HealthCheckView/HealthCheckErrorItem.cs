/*
 * Holds one health-check error entry for display: the element id, its connected elements, the
 * categories and the resolution flags. DisplayText and ItemBackground are worked out from the
 * other properties on each read, so a list bound to them shows the number and id and colours each
 * row by its status.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Windows.Media;

namespace RevitPlugin_Solvivo_rest.UI.HealthCheckView
{
    public class HealthCheckErrorItem
    {
        public int ErrorNumber { get; set; }
        public long ElementId { get; set; }
        public List<string> ConnectedElements { get; set; }
        public List<long> ConnectedElementIdsInt { get; set; }

        public string Category { get; set; }

        public string CategoryA { get; set; }
        public string CategoryB { get; set; }

        public string Conversion { get; set; }

        public bool IsResolved { get; set; } = false;
        public bool AcceptConnectivity { get; set; } = false;

        public string PairKey { get; set; }

        public string DisplayText => $"#{ErrorNumber}: {ElementId}";

        public Brush ItemBackground
        {
            get
            {
                // Resolved outranks accepted connectivity. An item with both flags set shows
                // green, and only an item with neither flag set shows coral.
                if (IsResolved)
                    return Brushes.LightGreen;
                if (AcceptConnectivity)
                    return Brushes.Yellow;
                return Brushes.LightCoral;
            }
        }
    }
}
