using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using RevitPlugin_Solvivo_rest.data.dto;


// --- JSON Data Models ---
// these models are used to store MHAT error data in JSON format and to transfer it between the plugin and the UI
// they are designed to be serializable to JSON and can be used for persistence and data transfer
// they are MHAT-specific models with properties that reflect the structure of the MHAT JSON files
// they include properties for error entries, run data, and configuration settings relevant to MHAT disconnection data
// The MHATErrorEntry class represents an individual error with properties for element IDs, categories, and resolution status
// The MHATRunData class encapsulates information about a specific MHAT run, including timestamp, error counts, and the collection of error entries
// The MHATConfiguration class serves as the root object for the MHAT JSON structure,


namespace RevitPlugin_Solvivo_rest.UI.Views.Wizard
{
    public class MHATErrorEntry
    {
        [JsonPropertyName("elementId")]
        public long ElementId { get; set; }

        [JsonPropertyName("category")]
        public string Category { get; set; }

        [JsonPropertyName("conversion")]
        public string Conversion { get; set; }

        [JsonPropertyName("isResolved")]
        public bool IsResolved { get; set; }

        [JsonPropertyName("acceptConnectivity")]
        public bool AcceptConnectivity { get; set; }

        // Using List to match the [ "350-2" ] and [ 1016956396, 0 ] format
        [JsonPropertyName("connectedElements")]
        public List<string> ConnectedElements { get; set; } = new List<string>();

        [JsonPropertyName("connectedElementIdsInt")]
        public List<long> ConnectedElementIdsInt { get; set; } = new List<long>();
    }

    /// <summary>
    /// ResolvedCount and TotalErrorsFound are stored values and are not derived from Errors.
    /// </summary>
    public class MHATRunData
    {
        [JsonPropertyName("proximityRangeMm")]
        public double ProximityRangeMm { get; set; }

        [JsonPropertyName("totalErrorsFound")]
        public int TotalErrorsFound { get; set; }

        [JsonPropertyName("resolvedCount")]
        public int ResolvedCount { get; set; }

        /// <summary>
        /// A file without runDate keeps the load time, not the time the run happened.
        /// </summary>
        [JsonPropertyName("runDate")]
        public DateTime RunDate { get; set; } = DateTime.Now;

        [JsonPropertyName("errors")]
        public List<MHATErrorEntry> Errors { get; set; } = new List<MHATErrorEntry>();
    }

    public class MHATConfiguration
    {
        [JsonPropertyName("lastRunDate")]
        public DateTime? LastRunDate { get; set; }

        [JsonPropertyName("totalDisconnections")]
        public int TotalDisconnections { get; set; }

        [JsonPropertyName("resolvedDisconnections")]
        public int ResolvedDisconnections { get; set; }

        /// <summary>
        /// This is null until a run is recorded, so readers must check it first.
        /// </summary>
        [JsonPropertyName("currentRun")]
        public MHATRunData? CurrentRun { get; set; }

        /// <summary>
        /// All MHAT runs in the <c>runHistory</c> array.
        /// Empty until the first run is saved.
        /// </summary>
        [JsonPropertyName("runHistory")]
        public List<MHATRunData> RunHistory { get; set; } = new List<MHATRunData>();

        /// <summary>
        /// These JSON names are snake_case, unlike the camelCase fields above, and must stay as
        /// written to load existing files.
        /// </summary>
        [JsonPropertyName("invalid_located_elements")]
        public List<ElementPairDto> InvalidLocatedElements { get; set; } = new List<ElementPairDto>();

        [JsonPropertyName("wall_clashing_element_pair")]
        public List<ElementPairDto> WallClashingElementPairs { get; set; } = new List<ElementPairDto>();

        [JsonPropertyName("wall_enclosed_elements")]
        public List<ElementPairDto> WallEnclosedElements { get; set; } = new List<ElementPairDto>();

        /// <summary>
        /// Computed from the stored totals, not from CurrentRun.Errors. For example, 10
        /// disconnections with 4 resolved give 6.
        /// </summary>
        [JsonIgnore]
        public int UnresolvedCount => TotalDisconnections - ResolvedDisconnections;

        /// <summary>
        /// This depends only on LastRunDate, not on CurrentRun or RunHistory.
        /// </summary>
        [JsonIgnore]
        public bool HasBeenRun => LastRunDate.HasValue;
    }
}
