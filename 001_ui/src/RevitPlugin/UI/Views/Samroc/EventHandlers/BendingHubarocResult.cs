/*
 * Holds a success flag and a map from UID to a list of UIDs, the same shape AddNewElements takes.
 */
using System.Collections.Generic;

namespace RevitPlugin.UI.Views.Samroc.EventHandlers
{
    public class BendingHubarocResult
    {
        public bool Success { get; set; }
        public Dictionary<string, List<string>> ChangedElements { get; set; }
    }
}
