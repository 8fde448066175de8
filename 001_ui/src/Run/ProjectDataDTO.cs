using System.Collections.Generic;

namespace Run
{
    /// <summary>
    /// The project data sent to the backend (POST api/revit/data and the Hubaroc "ProjData"/"dataUpdation"
    /// messages). Each member carries the GlobalData entry of the same meaning; every collection starts
    /// empty so callers can fill it with Add.
    /// </summary>
    public class ProjectDataDTO
    {
        /// <summary>
        /// Title is the only reference member with no default, so it is sent as null unless set.
        /// </summary>
        public string Title { get; set; }
        public Dictionary<string, Dictionary<string, double>> Coordinates { get; set; } = new Dictionary<string, Dictionary<string, double>>();
        public Dictionary<string, long> Conversion { get; set; } = new Dictionary<string, long>();
        public Dictionary<string, string> Categories { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// A HashSet serializes as a JSON array, and an id added twice appears only once.
        /// </summary>
        public HashSet<string> SlopePipes { get; set; } = new HashSet<string>();
        public Dictionary<string, string> ConnectedElements { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, double> ElementSlopes { get; set; } = new Dictionary<string, double>();
        /// <summary>
        /// With default serializer settings, property names become the JSON keys exactly as
        /// written. Renaming one, or changing its case, changes what the backend receives.
        /// </summary>
        public Dictionary<string, string> externalWalls { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> orientation { get; set; } = new Dictionary<string, string>();
        public List<Floor> Floors1 { get; set; } = new List<Floor>();
        public List<Floor> Floors2 { get; set; } = new List<Floor>();
        public List<Ceiling> Ceilings1 { get; set; } = new List<Ceiling>();
        public List<Ceiling> Ceilings2 { get; set; } = new List<Ceiling>();
        /// <summary>
        /// Holds an int per element, not a bool, so the receiver gets numbers here.
        /// </summary>
        public Dictionary<string, int> IsPinned { get; set; } = new Dictionary<string, int>();
        public HashSet<string> ImmovablePipes { get; set; } = new HashSet<string>();
        public HashSet<string> LogicallyPinnedElementIds { get; set; } = new HashSet<string>();
        /// <summary>
        /// Number members default to 0 and MoveAirTerminalsWithDucts to false. The receiver cannot
        /// tell these defaults from values set on purpose.
        /// </summary>
        public int branching { get; set; }
        public int MaxClashes { get; set; }
        public List<clash> clashFile { get; set; } = new List<clash>();
        public double MaintenanceGap { get; set; }
        public Dictionary<string, double> MaintenanceGaps { get; set; } = new Dictionary<string, double>();
        public List<List<string>> GroupedElementGroups { get; set; } = new List<List<string>>();
        public double FalseCeilingHeight { get; set; }
        public Dictionary<string, double> XYSlopes { get; set; } = new Dictionary<string, double>();
        public Dictionary<string, double> BendAngleMaximums { get; set; } = new Dictionary<string, double>();
        /// <summary>
        /// Each box is in millimetres, as OBBSerializable states.
        /// </summary>
        public Dictionary<string, OBBSerializable> ElementOBBs { get; set; } = new Dictionary<string, OBBSerializable>();
        public Dictionary<string, double> MaxMovementAllowed { get; set; } = new Dictionary<string, double>();
        public Dictionary<string, List<ConnectorDto>> ElementConnectors { get; set; } = new Dictionary<string, List<ConnectorDto>>();
        public bool MoveAirTerminalsWithDucts { get; set; }
        public Dictionary<string, double> LftBound { get; set; } = new Dictionary<string, double>();
        public Dictionary<string, double> RgtBound { get; set; } = new Dictionary<string, double>();
        public Dictionary<string, double> InsulationThickness { get; set; } = new Dictionary<string, double>();
        public Dictionary<string, StructuralFramingDto> StructuralFramingsDtos { get; set; } = new Dictionary<string, StructuralFramingDto>();
    }
}
