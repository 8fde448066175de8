/*
 * Holds per-category clearance settings saved as JSON: maintenance gaps, bend angles and maximum
 * movement, each a dictionary keyed by the category constants, plus a flag for moving air
 * terminals with ducts. The property initializers and CreateDefault use the same factory methods,
 * so a new instance already holds the defaults.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RevitPlugin_Solvivo_rest.UI.Views.Wizard
{
    public class ClearanceSettingsConfiguration
    {
        /// <summary>
        /// These are the shared keys for all three dictionaries; lookups use the default
        /// case-sensitive comparer, so they need these exact strings, including the spaces.
        /// </summary>
        public const string DuctKey = "Duct";
        public const string PipesKey = "Pipes";
        public const string CableTrayKey = "Cable Tray";
        public const string MechanicalEquipmentKey = "Mechanical Equipment";

        /// <summary>
        /// When deserialized, a saved dictionary replaces this default whole, so categories missing
        /// from the file are not refilled from the defaults.
        /// </summary>
        [JsonPropertyName("MaintenanceGapeSetting")]
        public Dictionary<string, double> MaintenanceGapeSetting { get; set; } = CreateDefaultMaintenanceGapSettings();

        [JsonPropertyName("BendAngleSetting")]
        public Dictionary<string, double> BendAngleSetting { get; set; } = CreateDefaultBendAngleSettings();

        [JsonPropertyName("MaxMovement")]
        public Dictionary<string, double> MaxMovement { get; set; } = CreateDefaultMaxMovementSettings();

        /// <summary>
        /// When true, Duct-category AirTerminals are kept with connected ducts during clearance.
        /// </summary>
        [JsonPropertyName("MoveAirTerminalsWithDucts")]
        public bool MoveAirTerminalsWithDucts { get; set; }

        public static ClearanceSettingsConfiguration CreateDefault()
        {
            return new ClearanceSettingsConfiguration
            {
                MaintenanceGapeSetting = CreateDefaultMaintenanceGapSettings(),
                BendAngleSetting = CreateDefaultBendAngleSettings(),
                MaxMovement = CreateDefaultMaxMovementSettings(),
                MoveAirTerminalsWithDucts = false
            };
        }

        /// <summary>
        /// Each factory call returns a new dictionary, so instances never share one.
        /// </summary>
        public static Dictionary<string, double> CreateDefaultMaintenanceGapSettings()
        {
            return new Dictionary<string, double>
            {
                [DuctKey] = 5.0,
                [PipesKey] = 5.0,
                [CableTrayKey] = 5.0,
                [MechanicalEquipmentKey] = 5.0
            };
        }

        public static Dictionary<string, double> CreateDefaultBendAngleSettings()
        {
            // Bend angle defaults cover only Duct, Pipes and Cable Tray; Mechanical Equipment has
            // no entry.
            return new Dictionary<string, double>
            {
                [DuctKey] = 45.0,
                [PipesKey] = 90.0,
                [CableTrayKey] = 60.0
            };
        }

        public static Dictionary<string, double> CreateDefaultMaxMovementSettings()
        {
            return new Dictionary<string, double>
            {
                [DuctKey] = 2000.0,
                [PipesKey] = 2000.0,
                [CableTrayKey] = 2000.0,
                [MechanicalEquipmentKey] = 2000.0
            };
        }
    }
}
