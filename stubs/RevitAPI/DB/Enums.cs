// Stand-in for the Revit API (RevitAPI.dll), enumerations: not Revit. Only the members the add-ins use.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Enumerations that other code compares and switches on; each holds only part of the Revit
    /// enumeration. The last three parameters take their numbers by counting on from
    /// WALL_USER_HEIGHT_PARAM, so they differ from Revit's.
    /// </summary>
    public enum BuiltInCategory : long
    {
        INVALID = -1,
        OST_Walls = -2000011, OST_Floors = -2000032, OST_Ceilings = -2000038, OST_Columns = -2000100,
        OST_GenericModel = -2000151, OST_Grids = -2000220, OST_Levels = -2000240, OST_Views = -2000279,
        OST_MechanicalEquipment = -2001140, OST_PlumbingFixtures = -2001160, OST_StructuralFraming = -2001320,
        OST_StructuralColumns = -2001330, OST_RvtLinks = -2001352, OST_DuctCurves = -2008000,
        OST_DuctFitting = -2008010, OST_DuctTerminal = -2008013, OST_DuctAccessory = -2008016,
        OST_FlexDuctCurves = -2008020, OST_PipeCurves = -2008044, OST_PipeFitting = -2008049,
        OST_FlexPipeCurves = -2008050, OST_PipeAccessory = -2008055, OST_Sprinklers = -2008099,
        OST_PipeInsulations = -2008122, OST_DuctInsulations = -2008123, OST_CableTrayFitting = -2008126,
        OST_ConduitFitting = -2008128, OST_CableTray = -2008130, OST_Conduit = -2008132,
    }

    public enum BuiltInParameter : long
    {
        RBS_CURVE_DIAMETER_PARAM = -1114102, RBS_CURVE_WIDTH_PARAM = -1114132, RBS_CURVE_HEIGHT_PARAM = -1114133,
        RBS_PIPE_OUTER_DIAMETER = -1140306, PIPE_INSIDE_DIAMETER = -1140230, RBS_CABLETRAY_WIDTH_PARAM = -1140167,
        RBS_CABLETRAY_HEIGHT_PARAM = -1140168, RBS_DUCT_SLOPE = -1140172, RBS_PIPE_SLOPE = -1140159,
        RBS_FABRICATION_DIAMETER_WIDTH_PARAM = -1152390, RBS_SYSTEM_CLASSIFICATION_PARAM = -1140325,
        WALL_USER_HEIGHT_PARAM = -1001319,
        // (the stand-in's own values)
        RBS_REFERENCE_INSULATION_THICKNESS, RBS_INSULATION_THICKNESS_FOR_PIPE, RBS_INSULATION_THICKNESS_FOR_DUCT,
    }

    public enum StorageType { Integer = 1, Double, String }
    public enum ViewDetailLevel { Coarse = 1, Fine = 3 }
    public enum ViewType { Undefined = 0, FloorPlan = 1, Elevation = 3, Section = 117, ThreeD = 4 }
    public enum Domain { Undefined, DomainHvac, DomainPiping = 3, DomainCableTrayConduit }
    public enum ConnectorType { Invalid = 0, End = 1, Curve = 2, Physical = 19, Reference = 252, MasterSurface = 4, NodeReference = 128, Logical = 64 }
    public enum ConnectorProfileType { Round = 0, Rectangular = 1, Oval = 2 }
    public enum PartType { Normal = 1, Elbow, Tee }
    public enum FailureSeverity { Warning = 1, Error }
    public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack }
    public enum DetachFromCentralOption { DetachAndPreserveWorksets = 1 }
    public enum WorksetConfigurationOption { OpenAllWorksets }
    public enum LinkedFileStatus { Loaded = 1, NotFound = 3 }
    public enum ExternalFileReferenceType { RevitLink = 3 }
    public enum FailureResolutionType { Invalid = -1, DeleteElements = 2, DetachElements = 6 }
    public enum TemporaryViewMode { TemporaryHideIsolate }
    public enum PostableCommand { Close = 32807 }
}
