/*
 * Holds the project-wide settings that are read from and written to JSON with System.Text.Json,
 * each property bound to a fixed key by its attribute. Nested objects carry the MHAT, clash,
 * grouping, deleted-element log and clearance settings. JSON keys with no matching property are
 * kept in a catch-all dictionary, so reading and then writing a file keeps them. CreateDefault
 * returns a preset that differs in a few values from a plain new instance.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitPlugin_Solvivo_rest.UI.Views.Wizard
{
    public class ProjectConfiguration
    {
        [JsonPropertyName("projectName")]
        public string ProjectName { get; set; } = "Untitled Project";
        [JsonPropertyName("version")]
        public string Version { get; set; } = "2.0"; 
        [JsonPropertyName("createdAt")]
        public DateTime CreatedAt { get; set; } =  DateTime.Now;
        [JsonPropertyName("lastModified")]
        public DateTime LastModified { get; set; } = DateTime.Now; 
        // Runtime run configuration
        [JsonPropertyName("defaultStrategy")]
        public string DefaultStrategy { get; set; } = "BEND";
        [JsonPropertyName("proximityRangeMm")]
        public double ProximityRangeMm { get; set; } = 30.0;
        [JsonPropertyName("branchingFactor")]
        public int BranchingFactor { get; set; } = 10;
        [JsonPropertyName("autoSaveEnabled")]
        public bool AutoSaveEnabled { get; set; } =  true;
        [JsonPropertyName("runMHATByDefault")]
        public bool RunMHATByDefault { get; set; } =  true;
        [JsonPropertyName("baseFileType")]
        public string BaseFileType { get; set; } = "NonPipe";
        [JsonPropertyName("lastClashReportPath")]
        public string? LastClashReportPath { get; set; } 
        [JsonPropertyName("outputDirectory")]
        public string? OutputDirectory { get; set; } 
        /// <summary>
        /// These three flags are nullable, so null means the key was missing from the JSON, while
        /// CreateDefault sets them explicitly.
        /// </summary>
        [JsonPropertyName("includeDrainagePipes")]
        public bool? IncludeDrainagePipes { get; set; } 
        [JsonPropertyName("includeWaterPipes")]
        public bool? IncludeWaterPipes { get; set; } 
        [JsonPropertyName("includeSprinklerPipes")]
        public bool? IncludeSprinklerPipes { get; set; } 
        // Nested configurations
        [JsonPropertyName("mhat")]
        public MHATConfiguration MHAT { get; set; } = new MHATConfiguration();
        [JsonPropertyName("clashes")]
        public ClashConfiguration Clashes { get; set; } = new ClashConfiguration();
        [JsonPropertyName("grouping")]
        public GroupingConfiguration Grouping { get; set; } =  new GroupingConfiguration();
        [JsonPropertyName("deletedElementsErrorLog")]
        public DeletedElementsErrorLogConfiguration DeletedElementsErrorLog { get; set; } = new DeletedElementsErrorLogConfiguration();
        [JsonPropertyName("ClearanceSettings")]
        public ClearanceSettingsConfiguration ClearanceSettings { get; set; } = ClearanceSettingsConfiguration.CreateDefault();
        /// <summary>
        /// The serializer matches this key exactly as spelled, so changing the attribute string
        /// would stop existing JSON from loading into this list of long ids.
        /// </summary>
        [JsonPropertyName("loggically_pinned_elements")]
        public List<long> LoggicallyPinnedElements { get; set; } = new List<long>();
        // Unmapped JSON properties
        [JsonExtensionData]
        public Dictionary<string, JsonElement> ExtensionData { get; set; } =
            new Dictionary<string, JsonElement>();
        /// <summary>
        /// Differs from the parameterless constructor only in ProjectName ("New SAMROC Project"
        /// instead of "Untitled Project") and in the pipe flags, which become true, false and false
        /// instead of null; every other value repeats the property initializers.
        /// </summary>
        public static ProjectConfiguration CreateDefault()
        {
            return new ProjectConfiguration
            {
                ProjectName = "New SAMROC Project",
                Version = "2.0",
                CreatedAt = DateTime.Now,
                LastModified = DateTime.Now,
                DefaultStrategy = "BEND",
                ProximityRangeMm = 30.0,
                BranchingFactor = 10,
                AutoSaveEnabled = true,
                RunMHATByDefault = true,
                BaseFileType = "NonPipe",
                IncludeDrainagePipes = true,
                IncludeWaterPipes = false,
                IncludeSprinklerPipes = false,
                MHAT = new MHATConfiguration(),
                Clashes = new ClashConfiguration(),
                Grouping = new GroupingConfiguration(),
                DeletedElementsErrorLog = new DeletedElementsErrorLogConfiguration(),
                ClearanceSettings = ClearanceSettingsConfiguration.CreateDefault(),
                LoggicallyPinnedElements = new List<long>()
            };
        }
    }
}
