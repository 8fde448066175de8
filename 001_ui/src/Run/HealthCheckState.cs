/*
 * Holds the mutable state for one health-check run: output paths, groupings of elements into
 * connected components, adjacency, doubtful pairs, colour and graphic-override bookkeeping,
 * documents, link instances and transforms, and recorded errors. InitializeFromGlobalData copies
 * the conversion map, inverted, and the link instances out of GlobalData, so it must run before
 * anything reads those copies. Reset empties every path and collection except RelevantCategories.
 * HealthCheckErrorData is the record for one reported element.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Newtonsoft.Json;

namespace Run
{
    public class HealthCheckState
    {
        /// <summary>
        /// Static, so the value is shared by every instance, and Reset on any instance clears it
        /// for all of them.
        /// </summary>
        public static string HealthCheckCsvPath { get; set; } = null;
        public string AdjacencyCsvPath { get; set; } = null;
        public string ReportPath { get; set; } = null;

        //collections
        public List<List<string>> ConnectedComponentGraph { get; } = new List<List<string>>();
        public List<List<long>> ConnectedComponentGraphElementId { get; } = new List<List<long>>();
        /// <summary>
        /// Maps an element id to the index of its group in the component lists.
        /// </summary>
        public Dictionary<long, int> ElementIdToComponentIdMapping { get; } = new Dictionary<long, int>();
        public Dictionary<string, HashSet<string>> AdjacencyList { get; set; }
            = new Dictionary<string, HashSet<string>>();
        public Dictionary<long, HashSet<long>> DoubtfulElementPair { get; } = new Dictionary<long, HashSet<long>>();
        public List<(string, string)> DoubtfulComponentPair { get; } = new List<(string, string)>();
        public Dictionary<Color, List<long>> ColorToElementIdMapping { get; } = new Dictionary<Color, List<long>>();
        public Dictionary<long, Color> InitialColor { get; } = new Dictionary<long, Color>();
        public Dictionary<long, Color> CurrentColorOfElement { get; } = new Dictionary<long, Color>();
        public HashSet<long> MissingInitialColor { get; } = new HashSet<long>();
        public Dictionary<long, OverrideGraphicSettings> OriginalOverride { get; } = new Dictionary<long, OverrideGraphicSettings>();
        public double ProximityRangeFeet { get; set; } = 0.0984252;

        public Dictionary<Document, RevitLinkInstance> LinkInstances { get; } = new Dictionary<Document, RevitLinkInstance>();

        public void InitializeFromGlobalData()
        {
            // Copying under GlobalData.Gate makes these reads exclusive with any other code
            // holding the same lock.
            lock (GlobalData.Gate)
            {
                //ReverseConversion
                ReverseConversion.Clear();
                foreach (var kvp in GlobalData.Conversion)
                {
                    // The map is inverted, so if two keys share a value, the key enumerated last
                    // wins: with A→5 and B→5, 5 maps to whichever comes later.
                    ReverseConversion[kvp.Value] = kvp.Key;
                }

                //LinkInstances
                LinkInstances.Clear();
                foreach (var kvp in GlobalData.linkInstances)
                {
                    LinkInstances[kvp.Key] = kvp.Value;
                }
            }

        }
        public void Reset()
        {
            //reset fields that might be stale
            HealthCheckCsvPath = null;
            AdjacencyCsvPath = null;
            ReportPath = null;

            //collections
            ConnectedComponentGraph.Clear();
            ConnectedComponentGraphElementId.Clear();
            ElementIdToComponentIdMapping.Clear();
            // AdjacencyList has a setter, so Reset clears whichever dictionary is currently
            // assigned.
            AdjacencyList.Clear();
            DoubtfulElementPair.Clear();
            DoubtfulComponentPair.Clear();
            ColorToElementIdMapping.Clear();
            InitialColor.Clear();
            CurrentColorOfElement.Clear();
            MissingInitialColor.Clear();
            OriginalOverride.Clear();
            LinkInstances.Clear();
            ReverseConversion.Clear();
            Documents.Clear();
            Instances.Clear();
            Errors.Clear();
        }

        //Errors information
        public List<HealthCheckErrorData> Errors { get; } = new List<HealthCheckErrorData>();
       
        //Conversion Mapping
        public Dictionary<long, string> ReverseConversion { get; } = new Dictionary<long, string>();
      
        //Documents
        public Dictionary<string, Document> Documents { get; } = new Dictionary<string, Document>();
        
        //Instances
        public Dictionary<Document, Transform> Instances { get; } = new Dictionary<Document, Transform>();

        //Categories
        public HashSet<string> RelevantCategories { get; } = new HashSet<string>()
        {
            // ductwork & piping
            "Ducts","Duct Fittings","Duct Accessories","Air Terminals","Flex Ducts", "Pipes", "Pipe Fittings", "Pipe Accessories" ,"Sprinklers", "Flex Pipes","Cable Trays","Cable Tray Fittings","Conduits", "Conduit Fittings",

            //MEP
             "Mechanical Equipment" ,"Plumbing Fixtures", "Electrical Fixtures",

            //struct
            "Structural Framing", "Structural Columns"
        };
    }
    /// <summary>
    /// Both flags default to false and both lists start empty, so a new record reads as unresolved
    /// until it is set.
    /// </summary>
    public class HealthCheckErrorData
    {
        public long ElementId { get; set; }
        public string Category { get; set; }
        public string Conversion { get; set; }
        public List<string> ConnectedElements { get; set; } = new List<string>();
        public List<long> ConnectedElementIdsInt { get; set; } = new List<long>();
        public bool IsResolved { get; set; }
        public bool AcceptConnectivity { get; set; }
    }
}
