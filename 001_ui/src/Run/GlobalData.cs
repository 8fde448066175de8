/*
 * Holds the shared, process-wide state of a Revit plugin session. That state includes per-element
 * extraction maps keyed by element id string, clash results, user options, bounds and link
 * transforms. InitializeSessionDefaults seeds the host document, categories, bounds and branching,
 * while Reset and ResetExtractionData clear state between runs. Clash processing follows a fixed
 * order: MarkCymevioProcessing clears earlier results and raises the busy flag, then
 * PublishCymevioResults or PublishCymevioFailure stores the outcome, lowers the flag and raises
 * events outside the lock. StoreData and GetData round-trip Coordinates, Orientation and
 * structural framing data as JSON, and RemoveElement drops one id from the extraction maps, the
 * element graph and the floor and ceiling lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using DataStructure;
using DataStructure.Dsu;
using RevitPlugin_Solvivo_rest.UI.Views.Wizard;
using RevitPlugin_Solvivo_rest.data.dto;
using Autodesk.Revit.UI;
using RevitPlugin.UI.Views.Samroc.helpers;
using RevitPlugin.UI.Views.Samroc;
using DataStructure.Calvefen;
using Cymevio.Core.Api;
using Cymevio.Core.DTO;

namespace Run
{
    /// <summary>
    /// Static holder with no instances. Gate is taken for the Cymevio flag and results and for the
    /// bodies of InitializeSessionDefaults and ResetExtractionData. Other fields are read and
    /// written without it; for example, Reset clears the option and bound collections outside the
    /// lock.
    /// </summary>
    public static class GlobalData
    {
        /// <summary>
        /// Lock object shared by every locked block in this class, so those blocks never interleave
        /// with each other.
        /// </summary>
        public static readonly object Gate = new();
        /// <summary>
        /// Declared volatile so a write on one thread is seen by reads on other threads without
        /// taking Gate.
        /// </summary>
        public static volatile bool SyncingWithBackendFlag = false;

        /// <summary>
        /// The two values BaseFileType takes in the code shown; Reset restores BaseFileTypeNonPipe.
        /// </summary>
        public const string BaseFileTypePipe = "Pipe";
        public const string BaseFileTypeNonPipe = "NonPipe";

        public static Dictionary<string, RevitShape> ElementShape = new(); // Stores shape data for elements
        public static List<List<string>> GroupedElementGroups = []; // Stores grouped elements

        public static Dictionary<string, Dictionary<string, double>> Coordinates = []; // Stores global movements of all pipe fitting elements
        public static Dictionary<string, string> ConnectedElements = [];
        public static Dictionary<string, string> Categories = [];         // key=element_id (string), value=category
        public static Dictionary<string, string> Orientation = [];        // key=element_id (string), value=orientation
        public static HashSet<string> BaseModelElements = [];
        /// <summary>
        /// Adjacency list. RemoveElement deletes both the uid's own entry and the uid from every
        /// neighbour set, so no set keeps pointing at a removed element.
        /// </summary>
        public static Dictionary<string, HashSet<string>> ElementGraph = []; // Stores the adjacency list of elements
        public static Dictionary<string, int> ElementGraphComponentId = [];
        public static HashSet<string> relevantCategories = [];
        public static HashSet<(string clasher, string clashee)> CombinedElements = [];
        public static HashSet<string> architecture = [];         
        public static HashSet<string> slopedPipes = [];         
        public static string BaseFileType = BaseFileTypeNonPipe; // Signals whether we are attempting to move a pipe, and not an architecture object
        public static bool IncludeDrainagePipes = true;
        public static bool IncludeWaterPipes = false;
        public static bool IncludeSprinklerPipes = false;
        /// <summary>
        /// These three exclusion sets are merged in PublishCymevioResults to drop clashes. Reset
        /// clears them, but ResetExtractionData does not, so they survive a re-extraction.
        /// </summary>
        public static HashSet<string> ExcludedDrainagePipeUids = new(); // Element UIDs removed due to unavailable drainage parameters
        public static HashSet<string> ExcludedSprinklerSystemUids = new(); // Element UIDs removed due to missing Category="PipeSprinkler"
        public static HashSet<string> ExcludedPipeSystemUids = new();      // Element UIDs removed due to missing Classification="Pipe"
        /// <summary>
        /// Starts at 10 until InitializeSessionDefaults sets both this and the lowercase branching
        /// field to 5.
        /// </summary>
        public static int Branching = 10;
        public static int branching;
        public static int MaxClashes;
        public static double MaintenanceGap;

        // Store documents with their IDs
        public static Dictionary<string, Document> Documents = []; // key=element_id (string), value=document
        /// <summary>
        /// Paired with BaseFileDeConversion, which maps the number back to the id. RemoveElement
        /// reads the number from here before removing this entry, so the reverse entry can still be
        /// found.
        /// </summary>
        public static Dictionary<string, long> Conversion = []; // key=element_id (string), value=numeric representation (for graph operations)

        /// <summary>
        /// Lower and upper limits keyed "X", "Y" and "Z", filled by InitializeSessionDefaults and
        /// cleared by Reset.
        /// </summary>
        public static Dictionary<string, double> lft_bound = [];
        public static Dictionary<string, double> rgt_bound = [];
        public static Dictionary<string, double> SectionBoxBbox = [];
        public static BoundingBoxXYZ SectionBoxInstance = null;
        public static List<Document> DocList = [];

        public static Dictionary<string, string> ExternalWalls = []; // Stores external walls and their corresponding Revit IDs

        public static Dictionary<string, double> ElementSlope = [];

        /// <summary>
        /// Rebuilt by PublishCymevioResults from the filtered raw pairs, all with
        /// Status.UnResolved, and cleared by PublishCymevioFailure and Reset.
        /// </summary>
        public static List<(string, string, StatusOption, bool)> clashFile = [];

        // Store floors and their bounding boxes
        public static List<Floor> floors1 = []; // Base floors
        public static List<Floor> floors2 = []; // Move floors

        public static HashSet<string> ImmovablePipes = []; // Stores immovable pipes
        // Store ceilings and their bounding boxes
        public static List<Ceiling> ceilings1 = []; // Base ceilings
        public static List<Ceiling> ceilings2 = []; // Move ceilings

        public static Dictionary<string, int> IsPinned = []; // Stores whether an element is pinned or not

        /// <summary>
        /// Keyed by Document rather than element id; ResetExtractionData clears it with the other
        /// link maps.
        /// </summary>
        public static Dictionary<Document, Transform> Instances = []; // Stores the linked document instances and their transformations
        public static Dictionary<string, double> XYSlopes = []; // Stores the XY slopes of pipe (fitting) elements
        public static Dictionary<string, double> MaintenanceGaps { get; set; } = []; // Stores the maintenance gaps for each element
        public static Dictionary<string, double> InsulationThickness = []; // Stores the insulation thickness for each element

        public static Dictionary<Document, RevitLinkInstance> linkInstances = []; // Stores the linked document instances
        public static List<ElementId> IdsToDelete = []; // Stores the IDs of elements to be deleted
        /// <summary>
        /// Replaced with a separate copy of CymevioRawClashes on each successful publish.
        /// </summary>
        public static List<(string, string)> globalClashes = []; // Stores the global clashes

        public static List<RevitLinkInstance> BeforeLinks = [];
        public static List<RevitLinkInstance> AfterLinks = [];

        public static Dictionary<string, OBBSerializable> ElementOBBs = []; // Stores the OBBs of all elements in the model

        public static Dictionary<string, List<ConnectorDto>> ElementConnectors = []; // Stores the connectors of all elements in the model

        public static ExternalCommandData MeldalorCommandData { get; set; } // Stores the Revit external command data for Meldalor accepted/rejected outputs
        public static Action<string, int> WizardProgressCallback { get; set; }
        public static BendingResponse bendingResponse;
        public static Transform RotateTransform; // Stores the transformation for aligning the model with the North-South direction
        public static Dictionary<string, double> BendAngleMaximums { get; set; } = []; // Stores the maximum bend angles for elements
        public static Dictionary<string, double> MaxMovementAllowed { get; set; } = []; // Stores the maximum movement allowed for each Revit element
        public static CoordinatesDto FinalMovement; // Stores the final movement coordinates
        public static bool IsNorthSouthAligned { get; set; } = false; // Indicates whether the model is aligned with the North-South direction
        public static string BendingJsonPath { get; set; } // Stores the path to the bending JSON file
        public static string dataforAutomaticBendingImplementation { get; set; }
        public static string ReportPath; // Stores the report to the bending JSON file
        public static string MovementPath;
        public static double FalseCeilingHeight; // Stores the height of the false ceiling
        public static bool MoveAirTerminalsWithDucts { get; set; } = false;
        public static bool SuppressElementProgressBar { get; set; } = false;

        public static Dictionary<string, string> LogicalConnection = [];
        /// <summary>
        /// Default text that Reset writes back.
        /// </summary>
        public static string formattedAngle = "0.00°";
        public static Dictionary<string, TriangleMeshDTO> TriangleMeshes = [];
        public static Dictionary<long, string> BaseFileDeConversion = [];

        public static RevitPlugin_Solvivo_rest.UI.Views.Wizard.ProjectConfigurationManager configManager;
        public static CymevioEngine CymevioEngineInstance = null;
        public static int CymevioExtractedElementCount = 0;
        public static List<(string, string)> CymevioRawClashes = [];
        public static List<CymevioClashInfo> CymevioClashDetails = [];
        /// <summary>
        /// Default severity in millimetres; Reset sets it back to 20.
        /// </summary>
        public static double CymevioClashSeverityMm = 20.0;
        /// <summary>
        /// Built with a null argument. ResetExtractionData replaces the whole instance instead of
        /// clearing it, so references taken earlier keep the old one.
        /// </summary>
        public static Dsu<string> ElementDsu = new Dsu<string>(null);
        public static string Title;
        /// <summary>
        /// Backing field for CymevioIsProcessing; every write in this class happens while holding
        /// Gate.
        /// </summary>
        private static bool _cymevioIsProcessing = false;
        public static CymevioAppliedClashFilter CymevioAppliedClashFilter = null;

        /// <summary>
        /// Reads under Gate, so a caller never sees the flag in the middle of a locked update.
        /// </summary>
        public static bool CymevioIsProcessing
        {
            get
            {
                lock (Gate) return _cymevioIsProcessing;
            }
        }

        public static event Action<bool> CymevioProcessingChanged;
        public static event EventHandler<CymevioClashResultsEventArgs> CymevioClashResultsUpdated;

        /// <summary>
        /// Compares and assigns under Gate, then raises CymevioProcessingChanged only when the
        /// value actually changed. For example, calling with false twice in a row raises the event
        /// once. The event fires after the lock is released, so handlers run without holding Gate.
        /// </summary>
        public static void SetCymevioProcessing(bool isProcessing)
        {
            bool changed;
            lock (Gate)
            {
                changed = _cymevioIsProcessing != isProcessing;
                _cymevioIsProcessing = isProcessing;
            }

            if (!changed)
                return;

            CymevioProcessingChanged?.Invoke(isProcessing);
        }

        /// <summary>
        /// ResetExtractionData runs first and takes Gate itself; the option fields, bounds and
        /// clash lists are then reset outside the lock. SetCymevioProcessing(false) raises its
        /// event only if processing was on.
        /// </summary>
        public static void Reset()
        {
            ResetExtractionData();

            // Emptied here; InitializeSessionDefaults assigns a fresh set rather than refilling
            // this one.
            relevantCategories.Clear();

            BaseFileType = BaseFileTypeNonPipe;
            IncludeDrainagePipes = true;
            IncludeWaterPipes = false;
            IncludeSprinklerPipes = false;

            ExcludedDrainagePipeUids.Clear();
            ExcludedSprinklerSystemUids.Clear();
            ExcludedPipeSystemUids.Clear();

            lft_bound.Clear();
            rgt_bound.Clear();
            clashFile.Clear();
            IdsToDelete.Clear();
            FinalMovement = null;
            IsNorthSouthAligned = false;
            MoveAirTerminalsWithDucts = false;
            formattedAngle = "0.00°";
            CymevioClashSeverityMm = 20;
            CymevioAppliedClashFilter = null;
            SetCymevioProcessing(false);
            ErrorLogStore.Clear(true);
        }

        /// <summary>
        /// Throws ArgumentNullException before touching any state when doc is null. Under Gate it
        /// records the host document and title, assigns new category, bound and branching values,
        /// and sets MaxClashes to 90. New collection instances are assigned, so code holding the
        /// previous references keeps the old contents.
        /// </summary>
        public static void InitializeSessionDefaults(Document doc)
        {
            if (doc == null)
                throw new ArgumentNullException(nameof(doc));

            lock (Gate)
            {
                HostDoc = doc;

                Title = doc.Title;

                relevantCategories =
                [
                    "Cable Trays", "Cable Tray Fittings",
                    "Ducts", "Duct Fittings", "Duct Accessories",
                    "Air Terminals",
                    "Mechanical Equipment",
                    "Pipes", "Pipe Fittings", "Pipe Accessories",
                    "Sprinklers",
                    "Structural Columns", "Structural Beam Systems", "Structural Framing",
                    "Ceilings", "Walls", "Floors",
                    "Flex Ducts"
                ];

                MaxClashes = 90;
                // First three entries are the lower X, Y and Z limits; the last three are the
                // upper ones, read by index below.
                var bounds = new double[]
                {
                    -1e6, -100000, -100000,
                    1e6, 1e7, 1e7
                };
                lft_bound = new Dictionary<string, double>
                {
                    { "X", bounds[0] },
                    { "Y", bounds[1] },
                    { "Z", bounds[2] }
                };
                rgt_bound = new Dictionary<string, double>
                {
                    { "X", bounds[3] },
                    { "Y", bounds[4] },
                    { "Z", bounds[5] }
                };

                branching = 5;
                Branching = 5;
            }
        }

        /// <summary>
        /// Clears the per-element extraction maps, link data, section box and Cymevio engine state
        /// under Gate. User options, exclusion sets, bounds and clashFile are left for Reset.
        /// </summary>
        public static void ResetExtractionData()
        {
            lock (Gate)
            {
                Coordinates.Clear();
                ConnectedElements.Clear();
                Categories.Clear();
                Orientation.Clear();
                architecture.Clear();
                slopedPipes.Clear();
                Documents.Clear();
                Conversion.Clear();
                BaseModelElements.Clear();
                BaseFileDeConversion.Clear();

                ElementOBBs.Clear();
                XYSlopes.Clear();
                InsulationThickness.Clear();

                DocList.Clear();
                ExternalWalls.Clear();
                ElementSlope.Clear();
                floors1.Clear();
                floors2.Clear();
                ImmovablePipes.Clear();
                ceilings1.Clear();
                ceilings2.Clear();
                IsPinned.Clear();
                Instances.Clear();
                linkInstances.Clear();
                ElementConnectors.Clear();
                // Recreated rather than cleared, matching how the field is first initialised.
                ElementDsu = new Dsu<string>(null);
                SectionBoxInstance = null;
                SectionBoxBbox.Clear();
                // Calls the engine's own static reset before dropping the stored instance.
                CymevioEngine.ResetCymevioEngine();
                CymevioEngineInstance = null;
                CymevioExtractedElementCount = 0;
                CymevioRawClashes.Clear();
                CymevioClashDetails.Clear();
            }
        }

        /// <summary>
        /// A null list counts as 0 elements. It sets the backing field directly instead of calling
        /// SetCymevioProcessing, so CymevioProcessingChanged(true) is raised even if processing was
        /// already on. The log line and the event run after the lock is released.
        /// </summary>
        public static void MarkCymevioProcessing(List<ElementData> extractedElements)
        {
            lock (Gate)
            {
                CymevioEngineInstance = null;
                CymevioExtractedElementCount = extractedElements?.Count ?? 0;
                CymevioRawClashes.Clear();
                CymevioClashDetails.Clear();
                _cymevioIsProcessing = true;
            }

            InputOutput.Log($"Cymevio processing started. Extracted elements queued: {CymevioExtractedElementCount}");
            CymevioProcessingChanged?.Invoke(true);
        }

        /// <summary>
        /// Merges the three exclusion sets and keeps only pairs where neither uid is excluded. For
        /// example, with excluded {A}, the pairs (A,B) and (C,D) reduce to (C,D). Null inputs stay
        /// null through the ?. chain and become empty lists when stored. All state changes happen
        /// under Gate, and both events fire afterwards.
        /// </summary>
        public static void PublishCymevioResults(
            CymevioEngine engine,
            int extractedElementCount,
            List<(string, string)> rawClashes,
            List<CymevioClashInfo> clashDetails)
        {
            CymevioClashResultsEventArgs eventArgs;
            lock (Gate)
            {
                var excludedUids = new HashSet<string>(ExcludedDrainagePipeUids);
                excludedUids.UnionWith(ExcludedSprinklerSystemUids);
                excludedUids.UnionWith(ExcludedPipeSystemUids);

                // Filtering only runs when something was excluded; otherwise the counts and pipe
                // options are just logged.
                if (excludedUids.Count > 0)
                {
                    // Remove clashes involving elements whose systems were removed by parameter checking.
                    rawClashes = rawClashes?
                        .Where(pair => !excludedUids.Contains(pair.Item1)
                                    && !excludedUids.Contains(pair.Item2))
                        .ToList();

                    clashDetails = clashDetails?
                        .Where(clash => !excludedUids.Contains(clash.Element1Uid)
                                      && !excludedUids.Contains(clash.Element2Uid))
                        .ToList();
                }
                else
                {
                    InputOutput.Log($"GlobalData: rawClashes: {rawClashes?.Count ?? 0}, clashDetails: {clashDetails?.Count ?? 0}");
                    InputOutput.Log($"IncludeDrainagePipes: {IncludeDrainagePipes} IncludeWaterPipes: {IncludeWaterPipes} IncludeSprinklerPipes: {IncludeSprinklerPipes}");
                }

                CymevioEngineInstance = engine;
                CymevioExtractedElementCount = extractedElementCount;
                CymevioRawClashes = rawClashes ?? new List<(string, string)>();
                CymevioClashDetails = clashDetails ?? new List<CymevioClashInfo>();
                // ToList gives globalClashes its own list, so later clearing of CymevioRawClashes
                // does not empty it.
                globalClashes = CymevioRawClashes.ToList();
                clashFile = HubarocHelpers.BuildClashStatusPairs(CymevioRawClashes, Status.UnResolved);
                _cymevioIsProcessing = false;
                // Subscribers receive a copy of the details, so they are unaffected if
                // CymevioClashDetails is cleared later. The true flag and null message mark
                // success, in contrast to the failure path below.
                eventArgs = new CymevioClashResultsEventArgs(CymevioEngineInstance, CymevioClashDetails.ToList(), true, null);
            }

            InputOutput.Log($"Cymevio results published. Clashes: {CymevioClashDetails.Count}");
            // Processing-changed fires before results-updated. The sender is null because the
            // class is static.
            CymevioProcessingChanged?.Invoke(false);
            CymevioClashResultsUpdated?.Invoke(null, eventArgs);
        }

        /// <summary>
        /// Keeps the engine that failed but empties the counts, clash lists and clashFile, then
        /// clears the busy flag under Gate. Subscribers get an empty clash array, a false flag and
        /// the error message.
        /// </summary>
        public static void PublishCymevioFailure(CymevioEngine engine, string errorMessage)
        {
            CymevioClashResultsEventArgs eventArgs;
            lock (Gate)
            {
                CymevioEngineInstance = engine;
                CymevioExtractedElementCount = 0;
                CymevioRawClashes.Clear();
                CymevioClashDetails.Clear();
                clashFile.Clear();
                _cymevioIsProcessing = false;
                eventArgs = new CymevioClashResultsEventArgs(CymevioEngineInstance, Array.Empty<CymevioClashInfo>(), false, errorMessage);
            }

            InputOutput.Log("Cymevio results publish failed: " + errorMessage);
            CymevioProcessingChanged?.Invoke(false);
            CymevioClashResultsUpdated?.Invoke(null, eventArgs);
        }

        /// <summary>
        /// Assigned by InitializeSessionDefaults alongside Title.
        /// </summary>
        public static Document HostDoc;
        internal static Dictionary<string, StructuralFramingDto> StructuralFramingsDto = [];
        /// <summary>
        /// Serialises only Coordinates, Orientation and the structural framing map with
        /// Newtonsoft.Json. WriteAllText creates the file or overwrites an existing one. Each
        /// coordinate key is logged before writing.
        /// </summary>
        public static void StoreData(string filePath)
        {
            ProjectDataDTO projectData = new()
            {
                Coordinates = Coordinates,
                orientation = Orientation,
                StructuralFramingsDtos = StructuralFramingsDto
            };
            foreach (var item in Coordinates) { InputOutput.Log(item.Key ?? ""); }
            string jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(projectData);
            System.IO.File.WriteAllText(filePath, jsonString);
        }
        /// <summary>
        /// Replaces the three collections with the deserialised ones instead of merging into them.
        /// A missing structural framing map becomes an empty dictionary.
        /// </summary>
        public static void GetData(string filePath)
        {
            string jsonString = System.IO.File.ReadAllText(filePath);
            ProjectDataDTO projectData = Newtonsoft.Json.JsonConvert.DeserializeObject<ProjectDataDTO>(jsonString);
            Coordinates = projectData.Coordinates;
            Orientation = projectData.orientation;
            StructuralFramingsDto = projectData.StructuralFramingsDtos ?? [];
        }
        /// <summary>
        /// Removing an id that is not present is a no-op for these Remove calls, so unknown uids
        /// pass through quietly. Any exception is logged with its stack trace and rethrown as a
        /// plain Exception that carries only the message.
        /// </summary>
        public static void RemoveElement(string uid)
        {
            try
            {
                BaseModelElements.Remove(uid);
                IsPinned.Remove(uid);
                Coordinates.Remove(uid);

                ConnectedElements.Remove(uid);
                ElementConnectors.Remove(uid);
                if (Conversion.TryGetValue(uid, out long element))
                {
                    BaseFileDeConversion.Remove(element);
                }
                Categories.Remove(uid);             // Remove category entry
                Orientation.Remove(uid);            // Remove orientation entry
                Documents.Remove(uid);
                Conversion.Remove(uid);
                XYSlopes.Remove(uid);
                ElementSlope.Remove(uid);
                ElementOBBs.Remove(uid);

                // Remove the element from the ElementGraph
                ElementGraph.Remove(uid);
                // Scans every adjacency set, so the cost grows with the number of graph nodes.
                foreach (var edgeSet in ElementGraph.Values)
                    edgeSet.Remove(uid);
                ElementGraphComponentId.Remove(uid);

                ExternalWalls.Remove(uid);
                // Floors and ceilings are matched on their id field and removed from both the base
                // and move lists.
                floors1.RemoveAll(floor => floor.id == uid);
                floors2.RemoveAll(floor => floor.id == uid);
                ceilings1.RemoveAll(ceiling => ceiling.id == uid);
                ceilings2.RemoveAll(ceiling => ceiling.id == uid);
                ImmovablePipes.Remove(uid);
            }
            catch (System.Exception e)
            {
                InputOutput.Log("Error in RemoveElement: " + e.Message);
                InputOutput.Log("Error in RemoveElement: " + e.StackTrace);

                throw new Exception("Error in RemoveElement: " + e.Message);
            }
        }
    }
    /// <summary>
    /// Simple pair of element ids with settable properties.
    /// </summary>
    public class clash
    {
        public string e1
        {
            get;
            set;
        }
        public string e2
        {
            get;
            set;
        }

        public clash(string e1, string e2)
        {
            this.e1 = e1;
            this.e2 = e2;
        }
    }
    public class clashPair
    {
        public List<(string, string)> clash
        {
            get;
            set;
        }
    }
    /// <summary>
    /// The parameterless constructor and the default Point3DDto values let a deserialiser build an
    /// instance without nulls.
    /// </summary>
    public class PointPairDto
    {
        public Point3DDto First { get; set; } = new Point3DDto();
        public Point3DDto Second { get; set; } = new Point3DDto();

        public PointPairDto() { }

        /// <summary>
        /// Converts two Revit XYZ points through Point3DDto's XYZ constructor.
        /// </summary>
        public PointPairDto(XYZ first, XYZ second)
        {
            First = new Point3DDto(first);
            Second = new Point3DDto(second);
        }
    }

    /// <summary>
    /// Serialised by StoreData and restored by GetData through StructuralFramingsDto.
    /// </summary>
    public class StructuralFramingDto
    {
        public double Radius { get; set; }
        public double LineRadius { get; set; }
        public bool UseLinesAsPassThroughMembers { get; set; }
        public List<PointPairDto> CirculerCenterPoints { get; set; } = [];
        public List<PointPairDto> RectangularPoints { get; set; } = [];
        public List<PointPairDto> Lines { get; set; } = [];
    }
}
