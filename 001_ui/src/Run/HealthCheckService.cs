/*
 * Finds places where building elements probably should be connected but are not. It copies the
 * shared element data under a lock and turns each element's list of existing connections into an
 * undirected graph. It then groups the elements into connected components with a union-find. Next
 * it searches R-trees of boxes around open connectors and ducts for elements in other components
 * that lie close enough and pass the category rules and geometric checks. Passing pairs become
 * doubtful pairs in the shared state, and each unordered pair becomes one error. RunAnalysis runs
 * these steps in a fixed order, because each step reads collections that the step before it
 * filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;

namespace Run
{
    /// <summary>
    /// HealthCheck Service - Business logic for connectivity analysis (no UI dependencies)
    /// </summary>
    public class HealthCheckService
    {
        #region Nested Types
        /// <summary>
        /// Coarse discipline bucket that ClassifyDiscipline derives from a category's numeric
        /// value. It decides which geometric test EvaluateConnectionRule applies. Unknown sends a
        /// pair past every branch, so such a pair is never judged connected.
        /// </summary>
        private enum DisciplineKind
        {
            Unknown,
            HVAC,
            Piping,
            FireProtection,
            Electrical,
            Structural
        }

        /// <summary>
        /// One allowed pairing of two categories. Matching ignores order, so a rule listing A then
        /// B also covers B then A.
        /// </summary>
        private class ConnectionRule
        {
            public BuiltInCategory CategoryA { get; set; }
            public BuiltInCategory CategoryB { get; set; }
            /// <summary>
            /// SystemType and Description only feed log lines and the name of the rule that failed.
            /// The connection decision depends on the two categories alone.
            /// </summary>
            public string SystemType { get; set; }
            public string Description { get; set; }
        }

        #endregion

        /// <summary>
        /// Fallback document. It is used whenever an element's key has no entry in the snapshot's
        /// document map, or the entry is null.
        /// </summary>
        private readonly Document _document;
        /// <summary>
        /// Shared state that every step reads and writes. The service keeps no results of its own,
        /// so callers read errors, components and pairs from here after RunAnalysis returns.
        /// </summary>
        private readonly HealthCheckState _state;

        /// <summary>
        /// Both arguments are required. A null throws ArgumentNullException at construction, not
        /// later inside an analysis step.
        /// </summary>
        public HealthCheckService(Document document, HealthCheckState state)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _state = state ?? throw new ArgumentNullException(nameof(state));
        }

        #region Data Snapshot

        /// <summary>
        /// Private copies of the shared GlobalData collections, taken in one locked block. Every
        /// step sees the same element set even if GlobalData changes during the run. Only the
        /// dictionaries are new; the Document, Transform and RevitLinkInstance objects inside them
        /// are the same references.
        /// </summary>
        private class HealthCheckDataSnapshot
        {
            /// <summary>
            /// Maps an element key to a semicolon-separated list of the keys it is already
            /// connected to. BuildAdjacencyList parses these lists into graph edges.
            /// </summary>
            public Dictionary<string, string> ConnectedElements { get; set; }
            /// <summary>
            /// Maps an element key to its numeric element id. InitializeStateFromSnapshot inverts
            /// it, and BuildConnectedComponents uses it to turn string components into id lists.
            /// </summary>
            public Dictionary<string, long> Conversion { get; set; }
            /// <summary>
            /// Per-element extents stored under named fields. The inner dictionaries are copied as
            /// well, so later edits to GlobalData entries do not show through the snapshot.
            /// </summary>
            public Dictionary<string, Dictionary<string, double>> Coordinates { get; set; }
            /// <summary>
            /// Category name per element key. BuildErrorList reads it to fill each error's
            /// category.
            /// </summary>
            public Dictionary<string, string> Categories { get; set; }
            /// <summary>
            /// Maps an element key to the Document that owns the element. Lookups use the key that
            /// ReverseConversion returns for a numeric id.
            /// </summary>
            public Dictionary<string, Document> Documents { get; set; }
            /// <summary>
            /// Per-document placement transform. Only documents present here get a computed
            /// model-to-global transform; all others are treated as already global.
            /// </summary>
            public Dictionary<Document, Transform> Instances { get; set; }
            /// <summary>
            /// Link instance per document. InitializeStateFromSnapshot copies these into the state
            /// for later use by other code.
            /// </summary>
            public Dictionary<Document, RevitLinkInstance> LinkInstances { get; set; }
        }
        #endregion

        #region Main Public Method

        /// <summary>
        /// Full orchestration method.
        /// Performs: Geometry Simulation → Build Adjacency List → Build Connected Components → Find Close Components → Build Error List
        /// </summary>
        /// <param name="progressCallback">Action to call with (message, percentage) for progress updates</param>
        public int RunAnalysis(Action<string, int> progressCallback = null)
        {
            // The steps must run in this order. The snapshot fills ReverseConversion, the
            // adjacency list feeds the union-find, the component id lists feed the R-tree search,
            // and the doubtful pairs that search records feed the error list. Progress reports 5,
            // 15, 30, 50, 70, 85 and 100 with the same message text. Any exception is logged in
            // full and rethrown unchanged, so the state may keep partial results from the steps
            // that finished.
            try
            {
                // Step 0: Geometry Simulation
                progressCallback?.Invoke("Simulating element geometry...", 5);
                // Taken once. Later steps read the snapshot rather than GlobalData, except the
                // duct box override in FindCloseComponents, which reads GlobalData.Coordinates and
                // BaseFileDeConversion directly.
                var snapshot = CaptureSnapshot();
                InputOutput.Log($"HealthCheckService: Snapshot captured - coords={snapshot.Coordinates.Count}, connected={snapshot.ConnectedElements.Count}, conv={snapshot.Conversion.Count}");

                // Must run before the R-tree search. That search skips every element whose numeric
                // id has no entry in ReverseConversion.
                InitializeStateFromSnapshot(snapshot);

                progressCallback?.Invoke("Simulating element geometry...", 15);

                InputOutput.Log("HealthCheckService: Building adjacency list");
                // Produces the symmetric graph that the union-find step below reads from
                // _state.AdjacencyList.
                BuildAdjacencyList(snapshot);

                progressCallback?.Invoke("Simulating element geometry...", 30);

                InputOutput.Log("HealthCheckService: Building connected components");
                // Groups the graph into components and gives each numeric id its component index.
                // An element whose key has no numeric id in Conversion stays in the string
                // component but is left out of the id lists the search uses.
                BuildConnectedComponents(snapshot);

                progressCallback?.Invoke("Simulating element geometry...", 50);

                InputOutput.Log("HealthCheckService: Finding close components");
                // The proximity range from the state is the base tolerance in feet. Per-element
                // tolerances in the search are clamped between this value and 1.5 times it.
                var compAdjacency = FindCloseComponents(snapshot, _state.ProximityRangeFeet);

                progressCallback?.Invoke("Simulating element geometry...", 70);

                InputOutput.Log("HealthCheckService: Building error list");
                // Turns the doubtful pairs recorded by the search into one error per unordered
                // element pair.
                BuildErrorList(snapshot, compAdjacency);
                progressCallback?.Invoke("Simulating element geometry...", 85);

                InputOutput.Log("HealthCheckService: Saving CSV report");
                // Only writes the error count to the log. The errors stay in _state.Errors for the
                // caller.
                SaveErrorsToCsv();

                progressCallback?.Invoke("Simulating element geometry...", 100);

                // The result counts reported element pairs, not components and not elements.
                return _state.Errors.Count;
            }
            catch (Exception ex)
            {
                InputOutput.Log($"HealthCheckService.RunAnalysis failed: {ex}");
                throw;
            }
        }

        #endregion

        #region Snapshot & State Helpers

        /// <summary>
        /// Locks GlobalData.Gate so all seven dictionaries are copied from one consistent moment
        /// while other code may be writing to them. Each copy is a new dictionary, so later clears
        /// or additions in GlobalData cannot change a running analysis.
        /// </summary>
        private HealthCheckDataSnapshot CaptureSnapshot()
        {
            lock (GlobalData.Gate)
            {
                return new HealthCheckDataSnapshot
                {
                    ConnectedElements = new Dictionary<string, string>(GlobalData.ConnectedElements),
                    Conversion = new Dictionary<string, long>(GlobalData.Conversion),
                    Coordinates = GlobalData.Coordinates.ToDictionary(kv => kv.Key, kv => new Dictionary<string, double>(kv.Value)),
                    Categories = new Dictionary<string, string>(GlobalData.Categories),
                    Documents = new Dictionary<string, Document>(GlobalData.Documents),
                    Instances = new Dictionary<Document, Transform>(GlobalData.Instances),
                    LinkInstances = new Dictionary<Document, RevitLinkInstance>(GlobalData.linkInstances)
                };
            }
        }

        /// <summary>
        /// Rebuilds the reverse id lookup and the link instance map from scratch. Both are cleared
        /// first so that entries from an earlier run on another model cannot survive.
        /// </summary>
        private void InitializeStateFromSnapshot(HealthCheckDataSnapshot snapshot)
        {
            // Build reverse conversion mapping
            _state.ReverseConversion.Clear();
            // Inverts the key-to-id map. If two keys share one numeric id, the key enumerated last
            // wins, so the reverse map holds exactly one key per id.
            foreach (var kv in snapshot.Conversion)
            {
                _state.ReverseConversion[kv.Value] = kv.Key;
            }

            // Update linkInstances
            _state.LinkInstances.Clear();
            // Copies each document's link instance into the state map, keyed by the same Document
            // reference.
            foreach (var kv in snapshot.LinkInstances)
            {
                _state.LinkInstances[kv.Key] = kv.Value;
            }
        }

        #endregion

        #region Build Adjacency List

        /// <summary>
        /// Builds an undirected graph from the connection lists. Every edge is added in both
        /// directions, so a connection listed on only one side still links both elements. An id
        /// that appears only as a target still gets its own node. Example: key "A" with value "B;
        /// ;C" gives edges A–B and A–C, and nodes B and C each get a set containing A.
        /// </summary>
        private void BuildAdjacencyList(HealthCheckDataSnapshot snapshot)
        {
            _state.AdjacencyList.Clear();

            foreach (var kv in snapshot.ConnectedElements)
            {
                string elementId = kv.Key;
                string connectedElementsString = kv.Value;

                // A null value counts as an empty list. The element still becomes a node with no
                // neighbours and so ends up as a component of its own.
                if (string.IsNullOrEmpty(connectedElementsString))
                {
                    connectedElementsString = string.Empty;
                }

                // Splitting on semicolons, trimming and dropping blanks means stray spaces or
                // doubled separators never create empty-string nodes.
                var connectedElements = connectedElementsString
                    .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToList();

                // The key may already exist because an earlier entry listed this element as a
                // target. The check keeps those back edges instead of replacing the set.
                if (!_state.AdjacencyList.ContainsKey(elementId))
                {
                    _state.AdjacencyList[elementId] = new HashSet<string>();
                }

                foreach (var connectedId in connectedElements)
                {
                    // HashSet absorbs duplicates, so a connection listed by both sides, or twice
                    // in one list, counts once.
                    _state.AdjacencyList[elementId].Add(connectedId);

                    if (!_state.AdjacencyList.ContainsKey(connectedId))
                    {
                        _state.AdjacencyList[connectedId] = new HashSet<string>();
                    }
                    _state.AdjacencyList[connectedId].Add(elementId);
                }
            }

            InputOutput.Log($"HealthCheckService: Built adjacency list with {_state.AdjacencyList.Count} elements");
        }

        #endregion

        #region Build Connected Components

        /// <summary>
        /// Finds connected components with a union-find over the adjacency graph. It then numbers
        /// the components and records, for each numeric element id, the index of its component. All
        /// three component collections in the state are cleared first, so indexes from an earlier
        /// run never mix with new ones.
        /// </summary>
        private void BuildConnectedComponents(HealthCheckDataSnapshot snapshot)
        {
            _state.ConnectedComponentGraph.Clear();
            _state.ConnectedComponentGraphElementId.Clear();
            _state.ElementIdToComponentIdMapping.Clear();

            // Union-find parent map. An element is a root when it maps to itself.
            var parent = new Dictionary<string, string>();

            // Path-compressing Find. An unseen element is added as its own root, and each lookup
            // rewrites every visited entry to point straight at the root. Example: with C→B, B→A
            // and A→A, Find(C) sets both C and B to A and returns A.
            string Find(string x)
            {
                if (!parent.ContainsKey(x))
                    parent[x] = x;

                if (parent[x] != x)
                    parent[x] = Find(parent[x]);

                return parent[x];
            }

            // Attaches the root of x under the root of y. Nothing changes when they already share
            // a root, so repeated or mirrored edges are harmless.
            void Union(string x, string y)
            {
                string xr = Find(x);
                string yr = Find(y);
                if (xr != yr)
                    parent[xr] = yr;
            }

            // Works on a copy of the adjacency sets, so the loop below iterates collections that
            // nothing else touches while it runs.
            var adjacency = _state.AdjacencyList.ToDictionary(kv => kv.Key, kv => new HashSet<string>(kv.Value));

            // Every node and every neighbour is registered through Find before the union. Isolated
            // nodes therefore still become one-element components.
            foreach (var elementId in adjacency.Keys.ToList())
            {
                Find(elementId);
                foreach (var connectedId in adjacency[elementId])
                {
                    Find(connectedId);
                    Union(elementId, connectedId);
                }
            }

            var components = new Dictionary<string, List<string>>();
            // Groups every known element by its final root. The root string is only a grouping key
            // and is not stored.
            foreach (var elementId in parent.Keys.ToList())
            {
                var root = Find(elementId);
                if (!components.ContainsKey(root))
                    components[root] = new List<string>();

                components[root].Add(elementId);
            }

            // Component order follows the dictionary's enumeration of roots. Indexes are positions
            // in this list and only have meaning within one run.
            var componentList = components.Values.ToList();
            _state.ConnectedComponentGraph.AddRange(componentList);

            // Converts each component's keys to numeric ids. The numeric list at position i, the
            // string list at position i and the mapping value i all describe the same component,
            // which keeps the three collections aligned.
            for (int i = 0; i < componentList.Count; i++)
            {
                var intComponent = new List<long>();
                foreach (var elemIdStr in componentList[i])
                {
                    if (snapshot.Conversion.TryGetValue(elemIdStr, out long intId))
                    {
                        intComponent.Add(intId);
                        _state.ElementIdToComponentIdMapping[intId] = i;
                    }
                }
                _state.ConnectedComponentGraphElementId.Add(intComponent);
            }

            InputOutput.Log($"HealthCheckService: Found {_state.ConnectedComponentGraph.Count} connected components");
        }

        #endregion

        #region Connection Rules & Geometry Logic

        /// <summary>
        /// Returns the fixed table of 25 allowed category pairs: 11 marked HVAC, 7 Piping, 2 Fire
        /// Protection, 3 Electrical and 2 Structural. No unordered pair appears twice. A new list
        /// is built on each call; FindCloseComponents calls it once per run and reuses it. A pair
        /// of categories not listed here is never reported, however close the elements are.
        /// </summary>
        private List<ConnectionRule> GetConnectionRules()
        {
            return new List<ConnectionRule>
            {
                // HVAC connections
                new ConnectionRule { 
                    CategoryA = BuiltInCategory.OST_DuctCurves, 
                    CategoryB = BuiltInCategory.OST_DuctCurves, 
                    SystemType = "HVAC", 
                    Description = "Duct to Duct"
                },
                new ConnectionRule { 
                    CategoryA = BuiltInCategory.OST_DuctCurves, 
                    CategoryB = BuiltInCategory.OST_DuctFitting, 
                    SystemType = "HVAC",
                    Description = "Duct to Duct Fitting"
                },
                new ConnectionRule { 
                    CategoryA = BuiltInCategory.OST_DuctCurves, 
                    CategoryB = BuiltInCategory.OST_DuctAccessory, 
                    SystemType = "HVAC",
                    Description = "Duct to Duct Accessory"
                },
                new ConnectionRule { 
                    CategoryA = BuiltInCategory.OST_DuctCurves, 
                    CategoryB = BuiltInCategory.OST_DuctTerminal, // Air Terminal
                    SystemType = "HVAC",
                    Description = "Duct to Air Terminal"
                },
                new ConnectionRule { 
                    CategoryA = BuiltInCategory.OST_DuctCurves, 
                    CategoryB = BuiltInCategory.OST_MechanicalEquipment, 
                    SystemType = "HVAC",
                    Description = "Duct to Mechanical Equipment"
                },
                new ConnectionRule { 
                    CategoryA = BuiltInCategory.OST_DuctFitting, 
                    CategoryB = BuiltInCategory.OST_DuctFitting, 
                    SystemType = "HVAC",
                    Description = "Duct Fitting to Duct Fitting"
                },
                new ConnectionRule { 
                    CategoryA = BuiltInCategory.OST_DuctAccessory, 
                    CategoryB = BuiltInCategory.OST_DuctFitting, 
                    SystemType = "HVAC",
                    Description = "Duct Accessory to Duct Fitting"
                },
                new ConnectionRule { 
                    CategoryA = BuiltInCategory.OST_DuctAccessory, 
                    CategoryB = BuiltInCategory.OST_DuctAccessory, 
                    SystemType = "HVAC",
                    Description = "Duct Accessory to Duct Accessory"
                },
                new ConnectionRule { 
                    CategoryA = BuiltInCategory.OST_FlexDuctCurves, 
                    CategoryB = BuiltInCategory.OST_DuctCurves, 
                    SystemType = "HVAC",
                    Description = "Flex Duct to Rigid Duct"
                },
                new ConnectionRule { 
                    CategoryA = BuiltInCategory.OST_FlexDuctCurves, 
                    CategoryB = BuiltInCategory.OST_MechanicalEquipment, 
                    SystemType = "HVAC",
                    Description = "Flex Duct to Mechanical Equipment"
                },
                new ConnectionRule { 
                    CategoryA = BuiltInCategory.OST_FlexDuctCurves, 
                    CategoryB = BuiltInCategory.OST_FlexDuctCurves, 
                    SystemType = "HVAC",
                    Description = "Flex Duct to Flex Duct"
                },
                // Piping connections
                new ConnectionRule { 
                    CategoryA = BuiltInCategory.OST_PipeCurves, 
                    CategoryB = BuiltInCategory.OST_PipeCurves, 
                    SystemType = "Piping",
                    Description = "Pipe to Pipe"
                },
                new ConnectionRule { 
                    CategoryA = BuiltInCategory.OST_PipeCurves, 
                    CategoryB = BuiltInCategory.OST_PipeFitting, 
                    SystemType = "Piping",
                    Description = "Pipe to Pipe Fitting"
                },
                new ConnectionRule { 
                    CategoryA = BuiltInCategory.OST_PipeCurves, 
                    CategoryB = BuiltInCategory.OST_PipeAccessory, 
                    SystemType = "Piping",
                    Description = "Pipe to Pipe Accessory"
                },
                new ConnectionRule { 
                    CategoryA = BuiltInCategory.OST_PipeCurves, 
                    CategoryB = BuiltInCategory.OST_MechanicalEquipment, 
                    SystemType = "Piping",
                    Description = "Pipe to Mechanical Equipment"
                },
                new ConnectionRule { 
                    CategoryA = BuiltInCategory.OST_PipeCurves, 
                    CategoryB = BuiltInCategory.OST_Sprinklers, 
                    SystemType = "Fire Protection",
                    Description = "Pipe to Sprinkler"
                },
                new ConnectionRule { 
                    CategoryA = BuiltInCategory.OST_PipeFitting, 
                    CategoryB = BuiltInCategory.OST_PipeFitting, 
                    SystemType = "Piping",
                    Description = "Pipe Fitting to Pipe Fitting"
                },
                new ConnectionRule { 
                    CategoryA = BuiltInCategory.OST_PipeFitting, 
                    CategoryB = BuiltInCategory.OST_PipeAccessory, 
                    SystemType = "Piping",
                    Description = "Pipe Fitting to Pipe Accessory"
                },
                new ConnectionRule { 
                    CategoryA = BuiltInCategory.OST_PipeFitting, 
                    CategoryB = BuiltInCategory.OST_Sprinklers, 
                    SystemType = "Fire Protection",
                    Description = "Pipe Fitting to Sprinkler"
                },
                new ConnectionRule { 
                    CategoryA = BuiltInCategory.OST_PipeAccessory, 
                    CategoryB = BuiltInCategory.OST_PipeAccessory, 
                    SystemType = "Piping",
                    Description = "Pipe Accessory to Pipe Accessory"
                },
                // Electrical connections
                new ConnectionRule { 
                    CategoryA = BuiltInCategory.OST_CableTray, 
                    CategoryB = BuiltInCategory.OST_CableTray, 
                    SystemType = "Electrical",
                    Description = "Cable Tray to Cable Tray"
                },
                new ConnectionRule { 
                    CategoryA = BuiltInCategory.OST_CableTray, 
                    CategoryB = BuiltInCategory.OST_CableTrayFitting, 
                    SystemType = "Electrical",
                    Description = "Cable Tray to Cable Tray Fitting"
                },
                new ConnectionRule { 
                    CategoryA = BuiltInCategory.OST_CableTrayFitting, 
                    CategoryB = BuiltInCategory.OST_CableTrayFitting, 
                    SystemType = "Electrical",
                    Description = "Cable Tray Fitting to Cable Tray Fitting"
                },
                // Structural connections
                new ConnectionRule { 
                    CategoryA = BuiltInCategory.OST_StructuralFraming, 
                    CategoryB = BuiltInCategory.OST_StructuralFraming, 
                    SystemType = "Structural",
                    Description = "Structural Framing to Structural Framing"
                },
                new ConnectionRule { 
                    CategoryA = BuiltInCategory.OST_StructuralFraming, 
                    CategoryB = BuiltInCategory.OST_StructuralColumns, 
                    SystemType = "Structural",
                    Description = "Beam to Column"
                }
            };
        }

        /// <summary>
        /// Picks the connector on elem nearest to targetPt. Unconnected End connectors are
        /// preferred; only when there are none does it consider every connector, connected or not.
        /// Returns null when the element is neither a FamilyInstance with an MEP model nor an
        /// MEPCurve, or has no connectors. FindCloseComponents treats a null result as a reason to
        /// drop the neighbour.
        /// </summary>
        private Connector GetClosestConnector(Element elem, XYZ targetPt)
        {
            ConnectorSet cSet = null;
            if (elem is FamilyInstance fi)
            {
                cSet = fi.MEPModel?.ConnectorManager?.Connectors;
            }
            else if (elem is MEPCurve curve)
            {
                cSet = curve.ConnectorManager?.Connectors;
            }

            if (cSet == null) return null;

            var list = cSet.Cast<Connector>().Where(c => c != null && !c.IsConnected && c.ConnectorType == ConnectorType.End).ToList();
            if (list.Count == 0)
            {
                list = cSet.Cast<Connector>().Where(c => c != null).ToList();
            }

            // Sorts by straight-line distance from each connector origin. The point must therefore
            // be in the element's own document coordinates, which is why the caller applies an
            // inverse transform first.
            return list.OrderBy(c => c.Origin.DistanceTo(targetPt)).FirstOrDefault();
        }

        /// <summary>
        /// Estimates a per-element tolerance in feet from the element's size, in three tiers. The
        /// first uses the largest connector profile and the second uses width, height and diameter
        /// parameters; both take half the size times 1.5. The third uses a pipe's full diameter
        /// times 1.5. Every result is at least defaultTolFeet, and any exception yields
        /// defaultTolFeet. Example: a round connector of radius 0.25 ft gives size 0.5 and
        /// tolerance 0.5 × 0.5 × 1.5 = 0.375 ft, which beats a default of 0.05.
        /// </summary>
        private double GetAdaptiveTolerance(Element elem, double defaultTolFeet)
        {
            double adaptiveTolFeet = defaultTolFeet; // Default fallback

            try
            {
                // 1. Connector-based adaptive tolerance (Highest accuracy)
                ConnectorSet cSet = null;
                if (elem is FamilyInstance fi)
                {
                    cSet = fi.MEPModel?.ConnectorManager?.Connectors;
                }
                else if (elem is MEPCurve curve)
                {
                    cSet = curve.ConnectorManager?.Connectors;
                }

                double maxConnectorDim = 0.0;
                if (cSet != null)
                {
                    // Round connectors are measured by diameter, and rectangular and oval ones by
                    // the larger of width and height. Other shapes add nothing, so an element with
                    // only such connectors falls through to the parameter tier.
                    foreach (Connector c in cSet)
                    {
                        if (c == null) continue;

                        double dim = 0.0;
                        if (c.Shape == ConnectorProfileType.Round)
                        {
                            dim = 2.0 * c.Radius;
                        }
                        else if (c.Shape == ConnectorProfileType.Rectangular || c.Shape == ConnectorProfileType.Oval)
                        {
                            dim = Math.Max(c.Width, c.Height);
                        }

                        if (dim > maxConnectorDim) maxConnectorDim = dim;
                    }
                }

                if (maxConnectorDim > 0.0)
                {
                    // Tolerance is half the max connector dimension with a 1.5x safety factor
                    double tol = maxConnectorDim * 0.5 * 1.5;
                    return Math.Max(defaultTolFeet, tol);
                }

                // 2. Parameter-based adaptive fallback (Medium accuracy: width/height/diameter)
                double width = Math.Max(GetParamAsDoubleSafe(elem, BuiltInParameter.RBS_CURVE_WIDTH_PARAM),
                                        GetParamAsDoubleSafe(elem, BuiltInParameter.RBS_FABRICATION_DIAMETER_WIDTH_PARAM));
                double height = GetParamAsDoubleSafe(elem, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
                double diameter = GetParamAsDoubleSafe(elem, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
                // The largest of the width, height and diameter parameters. GetParamAsDoubleSafe
                // returns 0 for any parameter that is missing, so absent parameters never raise
                // the maximum.
                double maxParamDim = Math.Max(width, Math.Max(height, diameter));

                if (maxParamDim > 0.0)
                {
                    double tol = maxParamDim * 0.5 * 1.5;
                    return Math.Max(defaultTolFeet, tol);
                }

                // 3. Class-specific fallback for Pipes
                if (elem is Pipe pipe && pipe.Diameter > 0.0)
                {
                    return Math.Max(defaultTolFeet, pipe.Diameter * 1.5);
                }
            }
            catch { }

            // Reached when no tier found a size or a call threw. adaptiveTolFeet still equals the
            // default here, so the result is defaultTolFeet.
            return Math.Max(adaptiveTolFeet, defaultTolFeet);
        }

        /// <summary>
        /// Reads a built-in parameter as a double in Revit's internal units. Returns 0 when the
        /// element is null, the parameter is absent, its storage is not Double, or the read throws.
        /// Callers rely on 0 meaning "no size" when taking maxima.
        /// </summary>
        private double GetParamAsDoubleSafe(Element elem, BuiltInParameter bip)
        {
            try
            {
                var param = elem?.get_Parameter(bip);
                if (param == null) return 0.0;
                if (param.StorageType == StorageType.Double)
                {
                    return param.AsDouble();
                }
            }
            catch { }
            return 0.0;
        }

        /// <summary>
        /// Decides whether two elements whose categories match the rule should be connected. Checks
        /// run in this order: the null and category guard; structural pairs by padded bounding
        /// boxes; cable tray pairs by padded bounding boxes; MEP pairs by connector distance,
        /// equipment face distance, or connectors plus boxes; and finally the duct-to-air-terminal
        /// branch. A pair that passes none of these returns false.
        /// </summary>
        private bool EvaluateConnectionRule(Element a, Element b, ConnectionRule rule, double tolFeet)
        {
            // Ids are read before the null check so the log line below can print them. -1 stands
            // for a missing element.
            long idA = a?.Id != null ? ElementIdHelper.GetIdValue(a.Id) : -1L;
            long idB = b?.Id != null ? ElementIdHelper.GetIdValue(b.Id) : -1L;
            
            if (a == null || b == null || rule == null)
            {
                InputOutput.Log($"EvaluateConnectionRule: Null check failed - Element A: {(a == null ? "NULL" : idA.ToString())}, Element B: {(b == null ? "NULL" : idB.ToString())}");
                return false;
            }

            var catA = GetBuiltInCategory(a);
            var catB = GetBuiltInCategory(b);

            // Callers have already matched the rule, but the check is repeated here so that a
            // mismatched rule can never pass.
            if (!RuleMatchesCategories(rule, catA, catB)) return false;

            var discA = ClassifyDiscipline(catA);
            var discB = ClassifyDiscipline(catB);

            // Special structural check: Beam to Column
            if (discA == DisciplineKind.Structural && discB == DisciplineKind.Structural)
            {
                return AreBoundingBoxesClose(a, b, tolFeet);
            }

            // Special Cable Tray connection check
            if (IsCableTrayCategory(catA) && IsCableTrayCategory(catB))
            {
                return AreBoundingBoxesClose(a, b, tolFeet);
            }

            bool isMepA = IsMEP(discA);
            bool isMepB = IsMEP(discB);

            // Three ways to pass, tried in order: any connector of one element within tolFeet of
            // any connector of the other; an equipment connector near a duct or pipe face; or both
            // elements having connectors and overlapping padded boxes. Failing all three does not
            // return, so a duct and air terminal pair still reaches the branch below.
            if (isMepA && isMepB)
            {
                if (HasCompatibleConnectorPairWithinTolerance(a, b, tolFeet))
                {
                    return true;
                }

                if (HasMechanicalEquipmentToCurveFaceConnection(a, b, tolFeet))
                {
                    return true;
                }

                bool hasConnectorA = HasAnyConnector(a);
                bool hasConnectorB = HasAnyConnector(b);
                bool boundingBoxesClose = AreBoundingBoxesClose(a, b, tolFeet);

                if (hasConnectorA && hasConnectorB && boundingBoxesClose)
                {
                    return true;
                }
            }

            // SPECIAL CASE: Duct-to-Air Terminal connections require special handling
            // Only straight ducts can connect directly to terminals (no fitting required)
            if (IsDuctAirTerminalPair(catA, catB))
            {
                InputOutput.Log($"  → Duct-to-Air Terminal connection check for Elements {idA} - {idB} | tolFeet: {tolFeet:F6} (in feet, not mm)");
                // IsDuctAirTerminalPair guarantees that one side is an air terminal and the other
                // a duct-family category. These conditionals split the pair into duct and terminal
                // whatever the argument order.
                Element ductElement = IsDuctCategory(catA) ? a : b;
                Element terminalElement = IsAirTerminal(catA) ? a : b;
                BuiltInCategory ductCat = IsDuctCategory(catA) ? catA : catB;
                long ductId = IsDuctCategory(catA) ? idA : idB;
                long terminalId = IsAirTerminal(catA) ? idA : idB;
                
                Document terminalDoc = terminalElement.Document;
                Document ductDoc = ductElement.Document;

                InputOutput.Log($"    Air Terminal: {terminalId} ({catA}), Duct: {ductId} ({ductCat})");
                
                // Log diagnostic geometry info
                LogDuctTerminalGeometryDiagnostics(terminalElement, ductElement, terminalId, ductId, tolFeet);

                // Get open connectors from terminal
                var terminalOpenConnectors = GetOpenConnectors(terminalDoc, terminalElement);

                if (terminalOpenConnectors.Count == 0)
                {
                    InputOutput.Log($"  ✗ Air Terminal {terminalId} has no connectors");
                    return false;
                }

                // LOOP through each terminal connector (some terminals have multiple open connectors)
                InputOutput.Log($"    Air Terminal has {terminalOpenConnectors.Count} connector(s) - Checking each for duct connection");
                
                InputOutput.Log($"    Using air-terminal tolerance: {tolFeet:F6}ft");
                // Relax tolerance slightly for direct duct-to-terminal connections
                double ductTerminalProximityTolFt = Math.Max(tolFeet, tolFeet * 1.5);
                
                foreach (var terminalConn in terminalOpenConnectors)
                {
                    XYZ terminalOrigin = terminalConn.Origin;
                    XYZ terminalFlowDir = null;
                    
                    // The connector's local Z axis serves as its flow direction. A connector
                    // without a coordinate system, or one that throws, is skipped instead of
                    // failing the whole pair.
                    try
                    {
                        terminalFlowDir = terminalConn.CoordinateSystem?.BasisZ;
                        if (terminalFlowDir == null)
                        {
                            InputOutput.Log($"      Connector has no flow direction, skipping");
                            continue;
                        }
                        terminalFlowDir = terminalFlowDir.Normalize();
                    }
                    catch
                    {
                        InputOutput.Log($"      Could not get connector direction, skipping");
                        continue;
                    }

                    InputOutput.Log($"      Checking connector at {terminalOrigin.X:F3}, {terminalOrigin.Y:F3}, {terminalOrigin.Z:F3}");

                    // CASE 1: Duct Fitting (OST_DuctFitting = -2008010) - Duct bends
                    // Require: connector match AND valid angle (0° or 90°)
                    if ((long)ductCat == -2008010L) // OST_DuctFitting
                    {
                        // Duct fitting case. A pass needs one open fitting connector within the
                        // relaxed distance whose flow axis is within 15° of parallel, or in the
                        // 75–105° band, relative to the terminal's axis.
                        InputOutput.Log($"      Case 1: Duct Fitting - checking for open connector AND angle");
                        
                        var ductOpenConnectors = GetOpenConnectors(ductDoc, ductElement);
                        if (ductOpenConnectors.Count == 0)
                        {
                            InputOutput.Log($"        Duct Fitting {ductId} has no open connectors, skipping");
                            continue;
                        }

                        foreach (var ductConn in ductOpenConnectors)
                        {
                            XYZ ductOrigin = ductConn.Origin;
                            double distToConn = terminalOrigin.DistanceTo(ductOrigin);
                            
                            if (distToConn <= ductTerminalProximityTolFt)
                            {
                                // Now check the angle between connectors
                                XYZ ductFlowDir = null;
                                try
                                {
                                    ductFlowDir = ductConn.CoordinateSystem?.BasisZ;
                                    if (ductFlowDir == null) continue;
                                    ductFlowDir = ductFlowDir.Normalize();
                                }
                                catch { continue; }

                                // The absolute dot product folds opposite directions together, so
                                // connectors facing each other (dot −1) count as parallel.
                                // Clamping to 1 keeps Acos defined when rounding pushes the value
                                // just above 1. Example: dot 0.1 gives about 84.3°, inside the
                                // perpendicular band; dot 0.9 gives about 25.8°, which fails both
                                // bands.
                                double dotProduct = Math.Abs(terminalFlowDir.DotProduct(ductFlowDir));
                                double angleRad = Math.Acos(Math.Min(1.0, dotProduct));
                                double angleDeg = angleRad * (180.0 / Math.PI);
                                
                                bool isParallel = angleDeg <= 15.0;
                                bool isPerpendicular = angleDeg >= 75.0 && angleDeg <= 105.0;
                                
                                InputOutput.Log($"        Distance: {distToConn:F6} ft, Angle: {angleDeg:F1}° (Parallel: {isParallel}, Perp: {isPerpendicular})");
                                
                                if (isParallel || isPerpendicular)
                                {
                                    InputOutput.Log($"  ✓ Duct Fitting-to-Air Terminal PASSED: Connector match with valid angle ({angleDeg:F1}°)");
                                    return true;
                                }
                            }
                        }
                    }
                    // CASE 2: Straight Duct (OST_DuctCurves = -2008000, OST_FlexDuctCurves = -2008020) - Only angle check, NO connector requirement
                    // Dampers are just passive elements on the duct, so only angle matters
                    else if ((long)ductCat == -2008000L || (long)ductCat == -2008020L)
                    {
                        // Straight or flexible duct case. No duct connector is needed. The
                        // terminal connector must project onto the duct's location curve within
                        // the relaxed distance, the two bounding boxes must touch within tolFeet,
                        // and the terminal axis must be near parallel or perpendicular to the
                        // duct's end-to-end direction.
                        InputOutput.Log($"      Case 2: Straight Duct - checking angle only (no connector required)");
                        
                        var locCurve = ductElement.Location as LocationCurve;
                        if (locCurve == null)
                        {
                            InputOutput.Log($"        Duct {ductId} has no LocationCurve, skipping");
                            continue;
                        }

                        // Project returns the nearest point on the curve with its distance. A
                        // terminal beyond the duct's end is therefore measured to that end.
                        var result = locCurve.Curve.Project(terminalOrigin);
                        if (result == null)
                        {
                            InputOutput.Log($"        Could not project connector onto duct curve");
                            continue;
                        }

                        double distToDuct = result.Distance;
                        
                        InputOutput.Log($"        Distance to duct: {distToDuct:F6} ft");

                        if (distToDuct <= ductTerminalProximityTolFt && AreBoundingBoxesClose(a, b, tolFeet))
                        {
                            // Calculate duct direction and check angle
                            XYZ ductDir = (locCurve.Curve.GetEndPoint(1) - locCurve.Curve.GetEndPoint(0)).Normalize();
                            // The start-to-end chord stands in for the duct direction. It matches
                            // a straight duct's axis; for a curved flex duct it is only the
                            // overall direction.
                            double dotProduct = Math.Abs(terminalFlowDir.DotProduct(ductDir));
                            double angleRad = Math.Acos(Math.Min(1.0, dotProduct));
                            double angleDeg = angleRad * (180.0 / Math.PI);
                            
                            bool isParallel = angleDeg <= 15.0;
                            bool isPerpendicular = angleDeg >= 75.0 && angleDeg <= 105.0;

                            InputOutput.Log($"        Angle: {angleDeg:F1}° (Parallel: {isParallel}, Perp: {isPerpendicular})");

                            if (isParallel || isPerpendicular)
                            {
                                InputOutput.Log($"  ✓ Straight Duct-to-Air Terminal PASSED: Valid angle ({angleDeg:F1}°), distance: {distToDuct:F6} ft");
                                return true;
                            }
                            else
                            {
                                InputOutput.Log($"        Angle {angleDeg:F1}° is not valid (must be ~0° or ~90°)");
                            }
                        }
                        else
                        {
                            InputOutput.Log($"        Distance {distToDuct:F6} ft is not within tolerance {ductTerminalProximityTolFt:F6} ft");
                        }
                    }
                    // CASE 3: Other duct types - use standard connector matching
                    else
                    {
                        // Any other duct-family category, such as the accessory category, needs a
                        // connector of each element within tolFeet. This test uses all connectors,
                        // not only open ones.
                        InputOutput.Log($"      Case 3: Other duct type ({ductCat}) - checking connectors");
                        if (HasCompatibleConnectorPairWithinTolerance(a, b, tolFeet))
                        {
                            InputOutput.Log($"  ✓ Duct-to-Air Terminal PASSED: Compatible connectors found");
                            return true;
                        }
                    }
                }

                InputOutput.Log($"  ✗ Duct-to-Air Terminal FAILED: No valid connection found (checked all {terminalOpenConnectors.Count} terminal connectors)");

                // After every terminal connector has failed, a last check accepts the pair when
                // the two boxes overlap in plan and their vertical gap is at most tolFeet. The
                // unrelaxed tolerance is used here.
                if (AreDuctTerminalBoundingBoxesLogicallyTouching(terminalElement, ductElement, tolFeet))
                {
                    InputOutput.Log($"  ✓ Duct-to-Air Terminal PASSED via bbox-touch fallback (IDs: {terminalId} - {ductId})");
                    return true;
                }
                
                return false;
            }

            // Pairs that fit none of the branches end here as not connected.
            return false;
        }

        /// <summary>
        /// Order-insensitive category match. It gives the same result as the inline test
        /// FindCloseComponents uses when scanning rules.
        /// </summary>
        private bool RuleMatchesCategories(ConnectionRule r, BuiltInCategory a, BuiltInCategory b)
        {
            return (r.CategoryA == a && r.CategoryB == b) || (r.CategoryA == b && r.CategoryB == a);
        }

        /// <summary>
        /// Compares numeric values, so it works on any category cast from an element's category id.
        /// </summary>
        private bool IsCableTrayCategory(BuiltInCategory bic)
        {
            return (long)bic == -2008130L || // OST_CableTray
                   (long)bic == -2008126L;   // OST_CableTrayFitting
        }

        /// <summary>
        /// Structural and Unknown are the only kinds excluded. Cable trays therefore count as MEP
        /// here, although EvaluateConnectionRule handles them before this test applies.
        /// </summary>
        private bool IsMEP(DisciplineKind d)
        {
            return d == DisciplineKind.HVAC ||
                   d == DisciplineKind.Piping ||
                   d == DisciplineKind.FireProtection ||
                   d == DisciplineKind.Electrical;
        }

        /// <summary>
        /// Casts the category's id value to the enum, relying on built-in categories having ids
        /// equal to their enum values. An element without a category maps to INVALID, which matches
        /// no rule.
        /// </summary>
        private BuiltInCategory GetBuiltInCategory(Element elem)
        {
            if (elem?.Category == null) return BuiltInCategory.INVALID;
            return (BuiltInCategory)ElementIdHelper.GetIdValue(elem.Category.Id);
        }

        /// <summary>
        /// Maps a category to a discipline by numeric value alone. Mechanical equipment lands in
        /// HVAC even when it meets a pipe, so a pipe-to-equipment pair is still treated as an MEP
        /// pair. Any value not listed returns Unknown.
        /// </summary>
        private DisciplineKind ClassifyDiscipline(BuiltInCategory bic)
        {
            long idVal = (long)bic;

            // HVAC Discipline
            if (idVal == -2008000L || // OST_DuctCurves
                idVal == -2008010L || // OST_DuctFitting
                idVal == -2008016L || // OST_DuctAccessory
                idVal == -2008013L || // OST_DuctTerminal (Air Terminal)
                idVal == -2008020L || // OST_FlexDuctCurves
                idVal == -2001140L)   // OST_MechanicalEquipment
            {
                return DisciplineKind.HVAC;
            }

            // Electrical Discipline
            if (idVal == -2008130L || // OST_CableTray
                idVal == -2008126L)   // OST_CableTrayFitting
            {
                return DisciplineKind.Electrical;
            }

            // Plumbing/Pipe Discipline
            if (idVal == -2008044L || // OST_PipeCurves
                idVal == -2008049L || // OST_PipeFitting
                idVal == -2008055L)   // OST_PipeAccessory
            {
                return DisciplineKind.Piping;
            }

            // Fire Protection Discipline
            if (idVal == -2008099L) // OST_Sprinkler
            {
                return DisciplineKind.FireProtection;
            }

            // Structural Discipline
            if (idVal == -2001320L || // OST_StructuralFraming
                idVal == -2001330L)   // OST_StructuralColumns
            {
                return DisciplineKind.Structural;
            }

            return DisciplineKind.Unknown;
        }

        /// <summary>
        /// True when the element is a FamilyInstance with an MEP model, or an MEPCurve, and has at
        /// least one connector, connected or not. Any exception counts as false.
        /// </summary>
        private bool HasAnyConnector(Element elem)
        {
            try
            {
                ConnectorSet cSet = null;
                if (elem is FamilyInstance fi)
                {
                    cSet = fi.MEPModel?.ConnectorManager?.Connectors;
                }
                else if (elem is MEPCurve curve)
                {
                    cSet = curve.ConnectorManager?.Connectors;
                }

                return cSet != null && cSet.Size > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Compares every connector of a with every connector of b, ignoring connection state,
        /// connector type and direction. The first pair within tolFeet returns true. An exception
        /// anywhere returns false.
        /// </summary>
        private bool HasCompatibleConnectorPairWithinTolerance(Element a, Element b, double tolFeet)
        {
            try
            {
                var aConnectors = GetAllConnectors(a);
                var bConnectors = GetAllConnectors(b);

                foreach (var aConn in aConnectors)
                {
                    foreach (var bConn in bConnectors)
                    {
                        if (aConn.Origin.DistanceTo(bConn.Origin) <= tolFeet)
                        {
                            return true;
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Handles mechanical equipment beside the side of a duct, flexible duct or pipe, where an
        /// equipment connector touches the surface rather than an end. For each equipment connector
        /// with an origin, the face distance is its distance to the curve's centreline minus the
        /// half size toward that point. Example: centreline distance 0.6 ft with a half height of
        /// 0.5 ft leaves 0.1 ft. That passes only if tolFeet is at least 0.1 and the angle test
        /// also passes.
        /// </summary>
        private bool HasMechanicalEquipmentToCurveFaceConnection(Element a, Element b, double tolFeet)
        {
            BuiltInCategory catA = GetBuiltInCategory(a);
            BuiltInCategory catB = GetBuiltInCategory(b);
            bool isMechanicalA = IsMechanicalEquipmentCategory(catA);
            bool isMechanicalB = IsMechanicalEquipmentCategory(catB);

            // Two equipment elements, or two non-equipment elements, cannot form this pairing, so
            // the method returns early.
            if (isMechanicalA == isMechanicalB)
            {
                return false;
            }

            Element equipment = isMechanicalA ? a : b;
            Element curveElement = isMechanicalA ? b : a;
            BuiltInCategory curveCat = isMechanicalA ? catB : catA;

            // The other element must be a curve-based duct, flex duct or pipe, because the method
            // needs its location curve.
            if (!IsCurveBasedMepCategory(curveCat))
            {
                return false;
            }

            try
            {
                var locCurve = curveElement.Location as LocationCurve;
                if (locCurve == null)
                {
                    return false;
                }

                var equipmentConnectors = MepConnectorUtils.GetPhysicalConnectors(equipment);
                foreach (Connector equipConn in equipmentConnectors)
                {
                    if (!MepConnectorUtils.TryGetOrigin(equipConn, out XYZ equipPoint))
                    {
                        continue;
                    }

                    IntersectionResult result = locCurve.Curve.Project(equipPoint);
                    if (result == null)
                    {
                        continue;
                    }

                    double centerLineDistanceFt = result.Distance;
                    double curveFaceHalfExtentFt = GetDuctFaceHalfExtentTowardPoint(
                        curveElement,
                        locCurve.Curve,
                        result.XYZPoint,
                        equipPoint);
                    // Clamped at zero, so a connector inside the duct outline counts as touching
                    // instead of giving a negative distance.
                    double faceDistanceFt = Math.Max(0.0, centerLineDistanceFt - curveFaceHalfExtentFt);

                    InputOutput.Log($"    Mechanical equipment to MEP curve face check: " +
                                    $"centerline distance={centerLineDistanceFt:F6}ft, face half extent={curveFaceHalfExtentFt:F6}ft, " +
                                    $"face distance={faceDistanceFt:F6}ft, tol={tolFeet:F6}ft");

                    // The tiny epsilon absorbs floating-point error when the face distance equals
                    // the tolerance.
                    if (faceDistanceFt <= tolFeet + 0.000001 &&
                        HasValidMechanicalEquipmentCurveAngle(equipConn, locCurve.Curve))
                    {
                        InputOutput.Log($"  ✓ Mechanical Equipment-to-MEP curve PASSED via face-distance check");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                InputOutput.Log($"    Mechanical equipment to MEP curve face check failed: {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// Accepts the equipment connector when its direction is within 15° of parallel, or in the
        /// 75–105° band, relative to the curve's end-to-end direction. A missing connector
        /// direction or a zero-length curve rejects it.
        /// </summary>
        private bool HasValidMechanicalEquipmentCurveAngle(Connector equipmentConnector, Curve curve)
        {
            if (!MepConnectorUtils.TryGetDirection(equipmentConnector, out XYZ equipmentDirection))
            {
                return false;
            }

            XYZ curveDirection = GetCurveEndToEndDirection(curve);
            if (curveDirection == null)
            {
                return false;
            }

            double dotProduct = Math.Abs(equipmentDirection.DotProduct(curveDirection));
            double angleDeg = Math.Acos(Math.Min(1.0, dotProduct)) * (180.0 / Math.PI);
            bool isParallel = angleDeg <= 15.0;
            bool isPerpendicular = angleDeg >= 75.0 && angleDeg <= 105.0;

            InputOutput.Log($"    Mechanical equipment to MEP curve angle: " +
                            $"{angleDeg:F1}° (Parallel: {isParallel}, Perp: {isPerpendicular})");
            return isParallel || isPerpendicular;
        }

        /// <summary>
        /// Collects every non-null connector, connected or not, from the same two element kinds as
        /// the other connector helpers. An exception returns whatever was gathered so far.
        /// </summary>
        private List<Connector> GetAllConnectors(Element elem)
        {
            var list = new List<Connector>();
            try
            {
                ConnectorSet cSet = null;
                if (elem is FamilyInstance fi)
                {
                    cSet = fi.MEPModel?.ConnectorManager?.Connectors;
                }
                else if (elem is MEPCurve curve)
                {
                    cSet = curve.ConnectorManager?.Connectors;
                }

                if (cSet != null)
                {
                    foreach (Connector c in cSet)
                    {
                        if (c != null) list.Add(c);
                    }
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Grows A's model bounding box by tolFeet on every side and tests overlap with B's box
        /// axis by axis; touching faces count. Example: A spans X 0 to 1 and B starts at X 1.04;
        /// with tol 0.05, A's max becomes 1.05 ≥ 1.04, so X overlaps. Boxes come from a null view,
        /// in each element's own document coordinates. A missing box or an exception gives false.
        /// </summary>
        private bool AreBoundingBoxesClose(Element a, Element b, double tolFeet)
        {
            try
            {
                var bbA = a.get_BoundingBox(null);
                var bbB = b.get_BoundingBox(null);

                if (bbA == null || bbB == null) return false;

                double aMinX = bbA.Min.X - tolFeet;
                double aMinY = bbA.Min.Y - tolFeet;
                double aMinZ = bbA.Min.Z - tolFeet;
                double aMaxX = bbA.Max.X + tolFeet;
                double aMaxY = bbA.Max.Y + tolFeet;
                double aMaxZ = bbA.Max.Z + tolFeet;

                return (aMinX <= bbB.Max.X && aMaxX >= bbB.Min.X) &&
                       (aMinY <= bbB.Max.Y && aMaxY >= bbB.Min.Y) &&
                       (aMinZ <= bbB.Max.Z && aMaxZ >= bbB.Min.Z);
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region Find Close Components (RTree Search)

        /// <summary>
        /// Core search. Pass one puts a cube of half size defaultTolFeet around every open
        /// connector into one R-tree, keyed by element id. It also puts a box for each duct, duct
        /// fitting or air terminal into a second R-tree. Pass two walks each element's open
        /// connectors and queries both trees, running the category rules and geometric checks on
        /// neighbours in other components. Each passing pair links the two component indexes in the
        /// returned map and, when both categories are relevant, is recorded in DoubtfulElementPair.
        /// </summary>
        private Dictionary<int, HashSet<int>> FindCloseComponents(HealthCheckDataSnapshot snapshot, double defaultTolFeet = 0.05)
        {
            InputOutput.Log("Build Cuboids from open connections");
            // The state copies of documents and instances are refreshed here because the
            // T-connection lookup below reads _state.Documents rather than the snapshot.
            _state.Documents.Clear();
            foreach (var kv in snapshot.Documents)
            {
                _state.Documents[kv.Key] = kv.Value;
            }

            _state.Instances.Clear();
            foreach (var kv in snapshot.Instances)
            {
                _state.Instances[kv.Key] = kv.Value;
            }

            // Cleared at the start so pairs from an earlier run are not reported again.
            _state.DoubtfulElementPair.Clear();
            var componentAdjacency = new Dictionary<int, HashSet<int>>();
            var connectionRules = GetConnectionRules();

            // Numeric id to component index, built from the same lists as
            // ElementIdToComponentIdMapping. Tree hits whose id is absent here are skipped.
            var elementToComponent = new Dictionary<long, int>();
            for (int i = 0; i < _state.ConnectedComponentGraphElementId.Count; i++)
            {
                foreach (var elemId in _state.ConnectedComponentGraphElementId[i])
                {
                    elementToComponent[elemId] = i;
                }
            }

            // Both trees hold global coordinates. Each point passes through its document's
            // transform before insertion, so elements from linked documents can be compared with
            // host elements.
            var rtree = new RTree3D<Cuboid>();
            var ductRTree = new RTree3D<Cuboid>(); // Separate R-tree for duct geometry (LocationCurve)
            for (int compIdx = 0; compIdx < _state.ConnectedComponentGraphElementId.Count; compIdx++)
            {
                foreach (var elemId in _state.ConnectedComponentGraphElementId[compIdx])
                {
                    try
                    {
                        // An element with no string key cannot be matched to a document. It is
                        // left out of both trees and so is never found as anyone's neighbour.
                        if (!_state.ReverseConversion.TryGetValue(elemId, out var docIdStr))
                        {
                            continue;
                        }
                        
                        Document elemDoc;
                        if (!snapshot.Documents.TryGetValue(docIdStr, out elemDoc) || elemDoc == null)
                        {
                            elemDoc = _document;
                        }

                        // EFFICIENCY: Single transform per element instead of per connector
                        Transform elementModelTransform = Transform.Identity;
                        // The transform is computed only for documents in the instance map. A
                        // failure silently leaves identity, which treats the element as already in
                        // global coordinates.
                        try {
                            if (snapshot.Instances != null && snapshot.Instances.ContainsKey(elemDoc))
                            {
                                elementModelTransform = Command.GetModelToGlobalTransform(elemDoc, Command.RotateTransform, snapshot.Instances);
                            }
                        } catch {}

                        Element elem = elemDoc.GetElement(new ElementId(elemId));
                        if (elem == null) continue;

                        List<Connector> openConnectors = GetOpenConnectors(elemDoc, elem);
                        // Insertion always uses the base tolerance, while pass two queries with a
                        // larger per-element tolerance. Example: a search cube of half size 0.075
                        // ft finds connector cubes of half size 0.05 ft whose centres are up to
                        // 0.125 ft apart on each axis.
                        double tol = defaultTolFeet; // Fixed default tolerance instead of adaptive

                        foreach (var connector in openConnectors)
                        {
                            try {
                                XYZ origin = connector.Origin;
                                XYZ globalPoint = elementModelTransform.OfPoint(origin);

                                // The cuboid id carries the element id as text. Pass two parses it
                                // back to learn which element each hit belongs to.
                                Cuboid searchRegion = new Cuboid(
                                    globalPoint.X - tol, globalPoint.Y - tol, globalPoint.Z - tol,
                                    globalPoint.X + tol, globalPoint.Y + tol, globalPoint.Z + tol,
                                    elemId.ToString());
                                rtree.Insert(searchRegion.GetBoundingBox3D(), searchRegion);
                            } catch (Exception innerEx) {
                                InputOutput.Log($"Failed to insert connector cuboid for element {elemId}.", innerEx);
                            }
                        }

                        // Also insert duct element geometry (LocationCurve bounding box) into regular R-tree for T-connection detection
                        InputOutput.Log($"Inserting duct elements into ductRTree for T-connection detection for element {elemId} : {elem.Category?.Name}");
                        // Duct-like elements also go into the second tree whether or not they have
                        // open connectors. A duct whose ends are all connected can still be found
                        // by a branch that meets its side.
                        if (elem is Duct ||
                            (elem.Category != null && ElementIdHelper.GetIdValue(elem.Category.Id) == -2008000L) || // OST_DuctCurves
                            (elem.Category != null && ElementIdHelper.GetIdValue(elem.Category.Id) == -2008010L) || // OST_DuctFitting
                            (elem.Category != null && ElementIdHelper.GetIdValue(elem.Category.Id) == -2008013L))    // OST_AirTerminal
                        {
                            try
                            {
                                bool ductInserted = false;

                                var locCurve = elem.Location as LocationCurve;
                                if (locCurve != null && locCurve.Curve != null)
                                {
                                    InputOutput.Log($"  → Element {elemId} has LocationCurve - inserting with curve endpoints");
                                    XYZ curveStart = locCurve.Curve.GetEndPoint(0);
                                    XYZ curveEnd = locCurve.Curve.GetEndPoint(1);
                                    XYZ gStart = elementModelTransform.OfPoint(curveStart);
                                    XYZ gEnd = elementModelTransform.OfPoint(curveEnd);
                                    // The box spans the two endpoints plus tol on every axis and
                                    // does not include the duct's size. A horizontal duct along X
                                    // therefore gets a box only 2 × tol tall and deep.
                                    double minX = Math.Min(gStart.X, gEnd.X) - tol;
                                    double maxX = Math.Max(gStart.X, gEnd.X) + tol;
                                    double minY = Math.Min(gStart.Y, gEnd.Y) - tol;
                                    double maxY = Math.Max(gStart.Y, gEnd.Y) + tol;
                                    double minZ = Math.Min(gStart.Z, gEnd.Z) - tol;
                                    double maxZ = Math.Max(gStart.Z, gEnd.Z) + tol;
                                    
                                    // When stored base-file extents exist for this element, they
                                    // replace the endpoint box. They are divided by 304.8 to
                                    // convert millimetres to feet and are used as given, without
                                    // the document transform.
                                    if (GlobalData.BaseFileDeConversion.ContainsKey(elemId) && GlobalData.Coordinates.ContainsKey( GlobalData.BaseFileDeConversion[elemId]))
                                    {
                                        Dictionary<string, double> coord = GlobalData.Coordinates[GlobalData.BaseFileDeConversion[elemId]];
                                        minX = coord["MinX"]/304.8 - tol;
                                        minY = coord["MinY"]/304.8 - tol;
                                        minZ = coord["MinZ"]/304.8 - tol;
                                        maxX = coord["MaxX"]/304.8 + tol;
                                        maxY = coord["MaxY"]/304.8 + tol;
                                        maxZ = coord["MaxZ"]/304.8 + tol;
                                        InputOutput.Log($"Inserting duct element {elemId} into ductRTree with bbox {minX*304.8} {minY* 304.8} {minZ*304.8} {maxX* 304.8} {maxY* 304.8} {maxZ* 304.8} from base file");
                                    }
                                    var curveCuboid = new Cuboid(minX, minY, minZ, maxX, maxY, maxZ, elemId.ToString());
                                    InputOutput.Log($"Inserting duct element {elemId} into ductRTree with bbox {minX * 304.8} {minY * 304.8} {minZ * 304.8} {maxX * 304.8} {maxY * 304.8} {maxZ * 304.8}");
                                    ductRTree.Insert(curveCuboid.GetBoundingBox3D(), curveCuboid);
                                    ductInserted = true;
                                }
                                else
                                {
                                    // Elements without a location curve, such as terminals and
                                    // fittings, fall back to a cube around their insertion point.
                                    // Failing that, they fall back to their bounding box.
                                    var locPoint = elem.Location as LocationPoint;
                                    if (locPoint != null && locPoint.Point != null)
                                    {
                                        InputOutput.Log($"  → Element {elemId} has LocationPoint - inserting with point-based bounding box");
                                        XYZ point = locPoint.Point;
                                        XYZ gPoint = elementModelTransform.OfPoint(point);
                                        var locCuboid = new Cuboid(
                                            gPoint.X - tol, gPoint.Y - tol, gPoint.Z - tol,
                                            gPoint.X + tol, gPoint.Y + tol, gPoint.Z + tol,
                                            elemId.ToString());
                                        ductRTree.Insert(locCuboid.GetBoundingBox3D(), locCuboid);

                                        InputOutput.Log($"Inserting duct element {elemId} into ductRTree with bbox {locCuboid.GetBoundingBox3D().ToString()}");
                                        ductInserted = true;
                                    }
                                    else
                                    {
                                        // Fallback to element bounding box when no explicit location exists
                                        var elementBoundingBox = elem.get_BoundingBox(null);
                                        if (elementBoundingBox != null)
                                        {
                                            InputOutput.Log($"  → Element {elemId} using bounding box as fallback");
                                            XYZ localMin = elementBoundingBox.Min;
                                            XYZ localMax = elementBoundingBox.Max;
                                            // Only the two stored corners are transformed. Under a
                                            // rotation the cuboid spans those two points rather
                                            // than the whole rotated box.
                                            XYZ gMin = elementModelTransform.OfPoint(localMin);
                                            XYZ gMax = elementModelTransform.OfPoint(localMax);
                                            var bboxCuboid = new Cuboid(
                                                gMin.X - tol, gMin.Y - tol, gMin.Z - tol,
                                                gMax.X + tol, gMax.Y + tol, gMax.Z + tol,
                                                elemId.ToString());
                                            ductRTree.Insert(bboxCuboid.GetBoundingBox3D(), bboxCuboid);
                                            InputOutput.Log($"Inserting duct element {elemId} into ductRTree with bbox {bboxCuboid.GetBoundingBox3D().ToString()}");
                                            ductInserted = true;
                                        }
                                    }
                                }

                                if (ductInserted)
                                {
                                    InputOutput.Log($"✓ Successfully inserted element {elemId} ({elem.Category?.Name}) into ductRTree");
                                }
                                else
                                {
                                    InputOutput.Log($"✗ Failed to insert element {elemId} ({elem.Category?.Name}) - no valid location");
                                }
                            }
                            catch (Exception ductInsertEx)
                            {
                                InputOutput.Log($"Failed to insert duct element {elemId} into ductRTree.", ductInsertEx);
                            }
                        }
                    }
                    catch (Exception elemEx)
                    {
                        InputOutput.Log($"Error preparing element {elemId} for RTree.", elemEx);
                    }
                }
            }
   
            InputOutput.Log(string.Concat("Going to search nearest components ", rtree.Count.ToString()));

            try
            {
                // Pass two. Each element's open connectors are tested against the connector tree,
                // and duct-like elements are then also tested against the duct tree.
                for (int compIdx = 0; compIdx < _state.ConnectedComponentGraphElementId.Count; compIdx++)
                {
                    InputOutput.Log($"Processing component {compIdx} of {_state.ConnectedComponentGraphElementId.Count}");
                    foreach (var elemId in _state.ConnectedComponentGraphElementId[compIdx])
                    {
                        try
                        {
                            if (!_state.ReverseConversion.TryGetValue(elemId, out var docIdStr))
                            {
                                InputOutput.Log($"Element {elemId}: reverse conversion missing.");
                                continue;
                            }

                            Document elemDoc;
                            if (!snapshot.Documents.TryGetValue(docIdStr, out elemDoc) || elemDoc == null)
                            {
                                elemDoc = _document;
                            }

                            Transform elementModelTransform = Transform.Identity;
                            if (snapshot.Instances != null && snapshot.Instances.ContainsKey(elemDoc))
                            {
                                try {
                                    elementModelTransform = Command.GetModelToGlobalTransform(elemDoc, Command.RotateTransform, snapshot.Instances);
                                } catch {}
                            }

                            Element elem = elemDoc.GetElement(new ElementId(elemId));
                            if (elem == null)
                            {
                                InputOutput.Log($"Element with ID {elemId} not found in its owning document, skipping");
                                continue;
                            }
                            if (elem.Category == null)
                            {
                                InputOutput.Log($"Element with ID {elemId} has no category, skipping");
                                continue;
                            }
                            BuiltInCategory selfCatEnum = (BuiltInCategory)ElementIdHelper.GetIdValue(elem.Category.Id);

                            List<Connector> openConnectors = GetOpenConnectors(elemDoc, elem);
                            InputOutput.Log($"Element {elemId} has {openConnectors.Count} open connectors");

                            // Use element-specific adaptive tolerance
                            double elemTolFeet = GetAdaptiveTolerance(elem, defaultTolFeet);
                            // Clamp to max 1.5x defaultTolFeet
                            double elemTol = Math.Min(elemTolFeet, defaultTolFeet * 1.5);
                            // The adaptive value is clamped between the base tolerance and 1.5
                            // times it. Example with a base of 0.05 ft: an adaptive 0.375 ft
                            // becomes 0.075 ft, and an element with no measurable size stays at
                            // 0.05 ft.
                            if (elemTol < defaultTolFeet) elemTol = defaultTolFeet;

                            InputOutput.Log($"Element {elemId} tolerance: default={defaultTolFeet:F6}ft, adaptive={elemTolFeet:F6}ft, effective={elemTol:F6}ft");

                            // For air terminals (OST_DuctTerminal), allow connecting to a duct that touches the
                            // terminal body/frame and is aligned with its axis, even if the duct endpoint is not
                            // exactly at the connector plane. This prevents false "missing connection" flags for
                            // terminals that are already attached via duct body overlap/proximity.
                            double searchTol = elemTol;
                            if ((long)selfCatEnum == -2008013L) // OST_DuctTerminal
                            {
                                // Air terminals widen the search by half their larger plan
                                // dimension. Example: a 2 ft by 1 ft terminal with elemTol 0.075
                                // ft searches 1.075 ft around each connector, so a duct touching
                                // its frame can be reached.
                                double halfExtentFt = GetHorizontalHalfExtent(elem);
                                // Expand search envelope so neighbor duct can intersect terminal physical extents.
                                searchTol = Math.Max(searchTol, halfExtentFt + elemTol);
                                InputOutput.Log($"Element {elemId} air-terminal search tolerance expanded to {searchTol:F6}ft (halfExtent={halfExtentFt:F6}ft)");
                            }
                            foreach (var connector in openConnectors)
                            {
                                XYZ origin = connector.Origin;
                                XYZ globalPoint = elementModelTransform.OfPoint(origin);

                                try
                                {
                                    // The search cube's id is the component index, not an element
                                    // id. The cube is only used as a query box and is never
                                    // inserted.
                                    Cuboid searchRegion = new Cuboid(
                                        globalPoint.X - searchTol,
                                        globalPoint.Y - searchTol,
                                        globalPoint.Z - searchTol,
                                        globalPoint.X + searchTol,
                                        globalPoint.Y + searchTol,
                                        globalPoint.Z + searchTol,
                                        compIdx.ToString());

                                    List<Cuboid> neighbors = rtree.Query(searchRegion.GetBoundingBox3D());

                                    InputOutput.Log($"Found {neighbors.Count} potential neighbors for element {elemId} and neighbors are {string.Join(";", neighbors.Select(n => n.Id))}");

                                    #region Handling Neighbor
                                    foreach (var neighbor in neighbors)
                                    {
                                        try
                                        {
                                            // Turns each hit's id text back into the neighbour's
                                            // numeric id. Hits on the element's own connectors are
                                            // dropped by the component check below.
                                            int neighborId = int.Parse(neighbor.Id);

                                            if (!elementToComponent.ContainsKey(neighborId))
                                            {
                                                InputOutput.Log($"Neighbor {neighborId} skipped: not found in elementToComponent dictionary");
                                                continue;
                                            }

                                            int compId = elementToComponent[neighborId];
                                            // Neighbours in the same component are already linked
                                            // through the graph, so only cross-component proximity
                                            // matters.
                                            if (compId == compIdx)
                                            {
                                                InputOutput.Log($"Neighbor {neighborId} skipped: same component as {elemId}");
                                                continue;
                                            }

                                            if (!_state.ReverseConversion.TryGetValue(neighborId, out var neighborDocIdStr))
                                            {
                                                continue;
                                            }

                                            Document neighborDoc;
                                            if (!snapshot.Documents.TryGetValue(neighborDocIdStr, out neighborDoc) || neighborDoc == null)
                                            {
                                                neighborDoc = _document;
                                            }

                                            Element neighborElem = neighborDoc.GetElement(new ElementId(neighborId));
                                            if (neighborElem == null)
                                            {
                                                InputOutput.Log($"Neighbor {neighborId} skipped: element not found in its document");
                                                continue;
                                            }

                                            BuiltInCategory neighborCat = (BuiltInCategory)ElementIdHelper.GetIdValue(neighborElem.Category.Id);

                                            // Connection rule evaluation
                                            bool shouldConnect = false;
                                            String connectionRuleUsed = null;

                                            // Rules are tried in table order, and the first
                                            // passing rule ends the loop. Since the table lists
                                            // each unordered category pair once, at most one rule
                                            // matches.
                                            foreach (var rule in connectionRules)
                                            {
                                                if ((rule.CategoryA == selfCatEnum && rule.CategoryB == neighborCat) ||
                                                    (rule.CategoryA == neighborCat && rule.CategoryB == selfCatEnum))
                                                {
                                                    connectionRuleUsed = rule.Description;
                                                    InputOutput.Log($"Found matching connection rule for Elements {elemId} ({selfCatEnum}) and {neighborId} ({neighborCat}): {rule.Description} (SystemType: {rule.SystemType})");

                                                    // The rule test uses elemTol, not the widened
                                                    // air-terminal search tolerance.
                                                    if (EvaluateConnectionRule(elem, neighborElem, rule, elemTol))
                                                    {
                                                        InputOutput.Log($"✓ Connection rule PASSED: Elements {elemId} and {neighborId} SHOULD CONNECT - {rule.Description}");
                                                        shouldConnect = true;
                                                        break; // Found a connecting rule, no need to check others
                                                    }
                                                    else
                                                    {
                                                        InputOutput.Log($"✗ Connection rule FAILED: Elements {elemId} and {neighborId} should NOT connect - {rule.Description}");
                                                        // Continue to check other rules - don't break here as other rules might pass
                                                    }
                                                }
                                            }

                                            // If no rule passed, log it as a failure
                                            if (!shouldConnect)
                                            {
                                                if (connectionRuleUsed != null)
                                                {
                                                    InputOutput.Log($"✗ Elements {elemId} and {neighborId} cannot be connected - Rule '{connectionRuleUsed}' did not pass evaluation (categories: {selfCatEnum} and {neighborCat})");
                                                }
                                                else
                                                {
                                                    InputOutput.Log($"✗ Elements {elemId} and {neighborId} cannot be connected - No matching connection rule found for categories {selfCatEnum} and {neighborCat}");
                                                }
                                                continue;
                                            }

                                            // Every connector cube was built symmetrically around
                                            // its connector, so the cube's centre is the neighbour
                                            // connector's global position. This distance is
                                            // therefore measured connector to connector.
                                            XYZ neighborCenter = new XYZ(
                                                (neighbor.MinX + neighbor.MaxX) / 2.0,
                                                (neighbor.MinY + neighbor.MaxY) / 2.0,
                                                (neighbor.MinZ + neighbor.MaxZ) / 2.0);

                                            // For duct and air terminal pairs, the widened search
                                            // tolerance is allowed in this distance test too.
                                            double neighborTolFt = elemTol;
                                            if (IsDuctAirTerminalPair(selfCatEnum, neighborCat))
                                            {
                                                neighborTolFt = searchTol;
                                            }

                                            if (globalPoint.DistanceTo(neighborCenter) <= neighborTolFt)
                                            {
                                                // Get transform for neighbor document
                                                Transform neighborModelTransform = Transform.Identity;
                                                if (snapshot.Instances != null && snapshot.Instances.ContainsKey(neighborDoc))
                                                {
                                                    try {
                                                        neighborModelTransform = Command.GetModelToGlobalTransform(neighborDoc, Command.RotateTransform, snapshot.Instances);
                                                    } catch {}
                                                }
                                                // The inverse transform brings the centre back into
                                                // the neighbour's own document coordinates, where
                                                // its connector origins are expressed.
                                                XYZ neighborLoc = neighborModelTransform.Inverse.OfPoint(neighborCenter);

                                                Connector closestConnector = GetClosestConnector(neighborElem, neighborLoc);

                                                // A neighbour with no connector at all is dropped
                                                // here, before any adjacency is recorded.
                                                if (closestConnector == null)
                                                {
                                                    InputOutput.Log($"Element {elemId} and {neighborId} have no closest connector");
                                                    continue;
                                                }

                                                // Component adjacency is symmetric, so both
                                                // directions are added.
                                                if (!componentAdjacency.ContainsKey(compIdx)) componentAdjacency[compIdx] = new HashSet<int>();
                                                if (!componentAdjacency.ContainsKey(compId)) componentAdjacency[compId] = new HashSet<int>();

                                                componentAdjacency[compIdx].Add(compId);
                                                componentAdjacency[compId].Add(compIdx);

                                                if (elemId != neighborId) {
                                                    // Only pairs whose two category names are in
                                                    // RelevantCategories become doubtful pairs and later
                                                    // errors. Other passing pairs still link components
                                                    // in the returned map.
                                                    if (_state.RelevantCategories.Contains(elem.Category.Name) && _state.RelevantCategories.Contains(neighborElem.Category.Name)) {
                                                        if (!_state.DoubtfulElementPair.ContainsKey(elemId)) {
                                                            _state.DoubtfulElementPair[elemId] = new HashSet<long>();
                                                        }
                                                        if (!_state.DoubtfulElementPair.ContainsKey(neighborId)) {
                                                            _state.DoubtfulElementPair[neighborId] = new HashSet<long>();
                                                        }
                                                        _state.DoubtfulElementPair[elemId].Add(neighborId);
                                                        _state.DoubtfulElementPair[neighborId].Add(elemId);
                                                    }
                                                    else {
                                                        InputOutput.Log($"Element {elemId} or {neighborId} missing or not in relevant categories");
                                                    }
                                                }
                                                // Written for every passing pair that reaches this
                                                // point, whether or not it was recorded as doubtful.
                                                InputOutput.Log($"Doubtfull pair:Element {elemId} and {neighborId} are not connected but suggested to be connected distance is {globalPoint.DistanceTo(neighborCenter)} ft");
                                            }
                                            else
                                            {
                                                InputOutput.Log($"Neighbor {neighborId} skipped: not close enough to {elemId} (distance: {globalPoint.DistanceTo(neighborCenter)} ft, tol: {neighborTolFt:F6} ft)");
                                            }
                                        }
                                        catch (Exception nEx)
                                        {
                                            InputOutput.Log("Error processing neighbor.", nEx);
                                        }
                                    }
                                    // Additional T-connection detection for curve-based elements (Ducts, Fittings, Air Terminals)
                                    if (elem is Duct || (long)selfCatEnum == -2008000L || // OST_DuctCurves
                                        (long)selfCatEnum == -2008010L || // OST_DuctFitting
                                        (long)selfCatEnum == -2008013L)    // OST_AirTerminal
                                    {
                                        // T-connection search. The same search cube is run against
                                        // the duct tree, which also holds ducts with no open ends,
                                        // to find a branch meeting the side of another duct.
                                        try {
                                            InputOutput.Log($"Going to search for duct T-connections for element {elemId} : {selfCatEnum}");
                                            // Search for ALL duct neighbors (not limited to connected components) for T-connection detection
                                            var allDuctNeighbors = ductRTree.Query(searchRegion.GetBoundingBox3D());
                                            InputOutput.Log($"Duct T-connection search: Found {allDuctNeighbors.Count} potential duct neighbors for element {elemId} with {searchTol * 304.8} mm with bbox {searchRegion.GetBoundingBox3D().ToString()}");
                                            InputOutput.Log($"Duct T-connection search: Found {allDuctNeighbors.Count} potential duct neighbors for element {elemId}");
                                            
                                            foreach (var ductNeighbor in allDuctNeighbors)
                                            {
                                                try {
                                                    int ductNeighborId = int.Parse(ductNeighbor.Id);
                                                    if (ductNeighborId == elemId) continue; // Skip self
                                                    
                                                    // Check if this duct neighbor is in a different component (otherwise already handled)
                                                    if (!elementToComponent.ContainsKey(ductNeighborId))
                                                    {
                                                        InputOutput.Log($"Duct neighbor {ductNeighborId} skipped: not found in elementToComponent dictionary");
                                                        continue;
                                                    }
                                                    
                                                    int ductNeighborCompId = elementToComponent[ductNeighborId];
                                                    if (ductNeighborCompId == compIdx)
                                                    {
                                                        InputOutput.Log($"Duct neighbor {ductNeighborId} skipped: same component as {elemId}");
                                                        continue; // Already handled by connection rules
                                                    }

                                                    if (!_state.ReverseConversion.TryGetValue(ductNeighborId, out var ductNeighborDocIdStr))
                                                    {
                                                        continue;
                                                    }
                                                    
                                                    Document ductNeighborDoc;
                                                    // Reads the document from _state.Documents, which
                                                    // was filled from the snapshot at the start of this
                                                    // method.
                                                    if (!_state.Documents.TryGetValue(ductNeighborDocIdStr, out ductNeighborDoc) || ductNeighborDoc == null)
                                                    {
                                                        ductNeighborDoc = _document;
                                                    }

                                                    Element ductNeighborElem = ductNeighborDoc.GetElement(new ElementId(ductNeighborId));
                                                    if (ductNeighborElem == null)
                                                    {
                                                        InputOutput.Log($"Duct neighbor {ductNeighborId} skipped: element not found");
                                                        continue;
                                                    }

                                                    if (ductNeighborElem.Category == null)
                                                    {
                                                        continue;
                                                    }

                                                    // Only neighbours in the two categories tested below
                                                    // are kept. Air terminals can start this search but
                                                    // are never accepted as neighbours in it.
                                                    BuiltInCategory ductNeighborCat = (BuiltInCategory)ElementIdHelper.GetIdValue(ductNeighborElem.Category.Id);
                                                    
                                                    // Only process if neighbor is also a duct type (we're looking for T-connections)
                                                    if ((long)ductNeighborCat != -2008000L && // OST_DuctCurves
                                                        (long)ductNeighborCat != -2008010L)  // OST_DuctFitting
                                                    {
                                                        continue;
                                                    }

                                                    InputOutput.Log($"Evaluating potential duct T-connection between {elemId} and {ductNeighborId}");

                                                    // Check all duct-to-duct connection rules
                                                    bool hasValidTConnection = false;
                                                    foreach (var rule in connectionRules)
                                                    {
                                                        if ((rule.CategoryA == selfCatEnum && rule.CategoryB == ductNeighborCat) ||
                                                            (rule.CategoryA == ductNeighborCat && rule.CategoryB == selfCatEnum))
                                                        {
                                                            InputOutput.Log($"Found matching duct connection rule: {rule.Description}");
                                                            
                                                            // For curve-based ducts, perform T-connection geometric validation
                                                            bool ruleMatches = false;
                                                            // Check curve-based ducts by category
                                                            if (IsCurveBasedDuctCategory(selfCatEnum) && IsCurveBasedDuctCategory(ductNeighborCat))
                                                            {
                                                                // When both are straight or flexible ducts, each
                                                                // endpoint of either duct is tested against the
                                                                // other duct's curve. All four calls run even after
                                                                // one passes, so each is logged.
                                                                var selfLocCurve = elem.Location as LocationCurve;
                                                                var neighborLocCurve = ductNeighborElem.Location as LocationCurve;
                                                                
                                                                if (selfLocCurve != null && neighborLocCurve != null)
                                                                {
                                                                    long sourceId = elemId;
                                                                    long targetId = ductNeighborId;
                                                                    XYZ a0 = selfLocCurve.Curve.GetEndPoint(0);
                                                                    XYZ a1 = selfLocCurve.Curve.GetEndPoint(1);
                                                                    XYZ b0 = neighborLocCurve.Curve.GetEndPoint(0);
                                                                    XYZ b1 = neighborLocCurve.Curve.GetEndPoint(1);
                                                                    // The same per-element tolerance as the connector
                                                                    // check is used here, not the widened air-terminal
                                                                    // value.
                                                                    double tolDouble = elemTol; // Use same tolerance as connector-based check
                                                                    
                                                                    // Log the tolerance being used
                                                                    InputOutput.Log($"    Using T-connection check between elements {elemId} and {ductNeighborId} " +
                                                                                  $"with tolerance: {tolDouble:F6} (1.25x effective tolerance)");
                                                                    
                                                                    // Call CheckTConnection for each point explicitly
                                                                    if (CheckTConnection(a0, selfLocCurve.Curve, neighborLocCurve.Curve, ductNeighborElem, tolDouble, sourceId, targetId, "A0-to-B"))
                                                                    {
                                                                        ruleMatches = true;
                                                                    }
                                                                    if (CheckTConnection(a1, selfLocCurve.Curve, neighborLocCurve.Curve, ductNeighborElem, tolDouble, sourceId, targetId, "A1-to-B"))
                                                                    {
                                                                        ruleMatches = true;
                                                                    }
                                                                    if (CheckTConnection(b0, neighborLocCurve.Curve, selfLocCurve.Curve, elem, tolDouble, targetId, sourceId, "B0-to-A"))
                                                                    {
                                                                        ruleMatches = true;
                                                                    }
                                                                    if (CheckTConnection(b1, neighborLocCurve.Curve, selfLocCurve.Curve, elem, tolDouble, targetId, sourceId, "B1-to-A"))
                                                                    {
                                                                        ruleMatches = true;
                                                                    }
                                                                    InputOutput.Log($"a0 in mm {a0.X * 304.8} {a0.Y * 304.8} {a0.Z * 304.8} a1 in mm {a1.X * 304.8} {a1.Y * 304.8} {a1.Z * 304.8} b0 in mm {b0.X * 304.8} {b0.Y * 304.8} {b0.Z * 304.8} b1 in mm {b1.X * 304.8} {b1.Y * 304.8} {b1.Z * 304.8}");
                                                                }
                                                                else
                                                                {
                                                                    InputOutput.Log($"    Skipping T-connection check: one or both elements lack LocationCurve");
                                                                    // Fall back to connector-based check for non-curve ducts
                                                                    InputOutput.Log($"    Falling back to connector-based duct rule evaluation for elements {elemId} and {ductNeighborId}");
                                                                    // Without location curves, the pair falls back to
                                                                    // the full rule evaluation.
                                                                    ruleMatches = EvaluateConnectionRule(elem, ductNeighborElem, rule, elemTol);
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // For non-curve ducts, use connector-based rule evaluation
                                                                InputOutput.Log($"    Using connector-based duct rule evaluation for elements {elemId} and {ductNeighborId} " +
                                                                               $"({selfCatEnum} -> {ductNeighborCat})");
                                                                // Fittings and terminals have no location curve, so
                                                                // they use the connector-based rule evaluation
                                                                // instead of the endpoint test.
                                                                ruleMatches = EvaluateConnectionRule(elem, ductNeighborElem, rule, elemTol);
                                                            }
                                                            
                                                            if (ruleMatches)
                                                            {
                                                                InputOutput.Log($"✓ Duct T-connection rule PASSED: Elements {elemId} - {ductNeighborId} SHOULD CONNECT");
                                                                hasValidTConnection = true;
                                                                break; // Found valid T-connection, stop checking other rules
                                                            }
                                                            else
                                                            {
                                                                InputOutput.Log($"✗ Duct T-connection rule FAILED: Elements {elemId} - {ductNeighborId}");
                                                            }
                                                        }
                                                    }

                                                    // If found valid T-connection, add to failures tracking
                                                    if (hasValidTConnection)
                                                    {
                                                        // Add both directions to adjacency
                                                        if (!componentAdjacency.ContainsKey(compIdx)) componentAdjacency[compIdx] = new HashSet<int>();
                                                        // Same bookkeeping as the connector check: link both
                                                        // components and, for relevant categories, record
                                                        // the pair in both directions.
                                                        if (!componentAdjacency.ContainsKey(ductNeighborCompId)) componentAdjacency[ductNeighborCompId] = new HashSet<int>();

                                                        componentAdjacency[compIdx].Add(ductNeighborCompId);
                                                        componentAdjacency[ductNeighborCompId].Add(compIdx);

                                                        // Add to doubtful pairs for potential failure reporting
                                                        if (elemId != ductNeighborId && _state.RelevantCategories.Contains(elem.Category.Name) && _state.RelevantCategories.Contains(ductNeighborElem.Category.Name)) {
                                                            if (!_state.DoubtfulElementPair.ContainsKey(elemId)) {
                                                                _state.DoubtfulElementPair[elemId] = new HashSet<long>();
                                                            }
                                                            if (!_state.DoubtfulElementPair.ContainsKey(ductNeighborId)) {
                                                                _state.DoubtfulElementPair[ductNeighborId] = new HashSet<long>();
                                                            }
                                                            _state.DoubtfulElementPair[elemId].Add(ductNeighborId);
                                                            _state.DoubtfulElementPair[ductNeighborId].Add(elemId);
                                                            InputOutput.Log($"Added duct T-connection pair: Element {elemId} and {ductNeighborId}");
                                                        }
                                                    }
                                                }
                                                catch (Exception ductNeighborEx)
                                                {
                                                    InputOutput.Log($"Error processing duct neighbor {ductNeighbor.Id}.", ductNeighborEx);
                                                }
                                            }
                                        }
                                        catch (Exception ductSearchEx)
                                        {
                                            InputOutput.Log($"Error in duct T-connection search for element {elemId}.", ductSearchEx);
                                        }
                                    }
                                    #endregion Handling Neighbor
                                }
                                catch (Exception querEx)
                                {
                                    InputOutput.Log("Error creating search envelope or querying.", querEx);
                                }
                            }
                        }
                        catch (Exception elemEx)
                        {
                            InputOutput.Log($"Error processing element {elemId}.", elemEx);
                        }
                    }
                }
            }
            catch (Exception taskEx)
            {
                // Errors inside per-element or per-neighbour work are logged and skipped. Only an
                // exception escaping the outer loop is rethrown to RunAnalysis.
                InputOutput.Log("Error occurred while searching nearest component.", taskEx);
                throw;
            }

            InputOutput.Log("Done searching nearest component");
            return componentAdjacency;
        }

        #endregion

        // Helper for duct type
        private bool IsDuctCategory(BuiltInCategory bic)
        {
            // The four duct-family categories that can pair with an air terminal. The terminal
            // itself is not among them, so two terminals never form such a pair.
            return (long)bic == -2008000L || // OST_DuctCurves
                   (long)bic == -2008010L || // OST_DuctFitting
                   (long)bic == -2008016L || // OST_DuctAccessory
                   (long)bic == -2008020L;   // OST_FlexDuctCurves
        }

        // Helper specifically for LocationCurve based ducts
        private bool IsCurveBasedDuctCategory(BuiltInCategory bic)
        {
            // Only categories drawn along a location curve qualify, which CheckTConnection and the
            // face checks need.
            return (long)bic == -2008000L || // OST_DuctCurves (straight ducts)
                   (long)bic == -2008020L;    // OST_FlexDuctCurves (flexible ducts)
        }

        private bool IsCurveBasedMepCategory(BuiltInCategory bic)
        {
            // Adds pipes to the curve-based duct categories, for the equipment face check.
            return IsCurveBasedDuctCategory(bic) ||
                   (long)bic == -2008044L; // OST_PipeCurves
        }

        // Helper for mechanical equipment
        private bool IsMechanicalEquipmentCategory(BuiltInCategory bic)
        {
            return (long)bic == -2001140L; // OST_MechanicalEquipment
        }

        // Helper for air terminal (OST_DuctTerminal) - they have connectors like ducts
        private bool IsAirTerminal(BuiltInCategory bic)
        {
            return (long)bic == -2008013L; // OST_DuctTerminal
        }

        // Helper for duct-to-air terminal connection special case
        private bool IsDuctAirTerminalPair(BuiltInCategory catA, BuiltInCategory catB)
        {
            // True when one side is an air terminal and the other a duct-family category, in
            // either order.
            return (IsAirTerminal(catA) && IsDuctCategory(catB)) ||
                   (IsAirTerminal(catB) && IsDuctCategory(catA));
        }

        private static string FormatBoundingBox(BoundingBoxXYZ bb)
        {
            // Returns the text "null" so that diagnostic logging never throws on a missing box.
            if (bb == null)
            {
                return "null";
            }

            return $"Min: ({bb.Min.X:F9}, {bb.Min.Y:F9}, {bb.Min.Z:F9}) Max: ({bb.Max.X:F9}, {bb.Max.Y:F9}, {bb.Max.Z:F9})";
        }

        /// <summary>
        /// Half of the larger of the bounding box's X and Y spans, in feet; Z is ignored. Returns 0
        /// when there is no box or the read throws, which leaves the search tolerance at elemTol.
        /// </summary>
        private double GetHorizontalHalfExtent(Element e)
        {
            try
            {
                BoundingBoxXYZ bb = e?.get_BoundingBox(null);
                if (bb == null)
                {
                    return 0.0;
                }

                double dx = Math.Abs(bb.Max.X - bb.Min.X);
                double dy = Math.Abs(bb.Max.Y - bb.Min.Y);
                return Math.Max(dx, dy) / 2.0;
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Accepts when the boxes overlap in plan, touching edges included, and the vertical gap is
        /// at most tolFeet. Overlapping height ranges give a gap of 0. Example: a terminal top at Z
        /// 9.0 and a duct bottom at Z 9.04 give a 0.04 ft gap, which passes with tol 0.075.
        /// </summary>
        private bool AreDuctTerminalBoundingBoxesLogicallyTouching(Element airTerminal, Element duct, double tolFeet)
        {
            try
            {
                var terminalBb = airTerminal?.get_BoundingBox(null);
                var ductBb = duct?.get_BoundingBox(null);
                if (terminalBb == null || ductBb == null)
                {
                    return false;
                }

                bool xyOverlap = terminalBb.Min.X <= ductBb.Max.X && terminalBb.Max.X >= ductBb.Min.X &&
                                 terminalBb.Min.Y <= ductBb.Max.Y && terminalBb.Max.Y >= ductBb.Min.Y;

                double zGap;
                if (terminalBb.Max.Z < ductBb.Min.Z)
                {
                    zGap = ductBb.Min.Z - terminalBb.Max.Z;
                }
                else if (ductBb.Max.Z < terminalBb.Min.Z)
                {
                    zGap = terminalBb.Min.Z - ductBb.Max.Z;
                }
                else
                {
                    zGap = 0.0;
                }

                InputOutput.Log($"    BBox fallback check: xyOverlap={xyOverlap}, zGap={zGap:F6}ft, tol={tolFeet:F6}ft");
                return xyOverlap && zGap <= tolFeet;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes both bounding boxes and the duct's open connector positions to the log. Failures
        /// are logged and swallowed, so diagnostics never change the outcome.
        /// </summary>
        private void LogDuctTerminalGeometryDiagnostics(Element airTerminal, Element ductElement, long terminalId, long ductId, double tolFeet)
        {
            try
            {
                var terminalBb = airTerminal?.get_BoundingBox(null);
                var ductBb = ductElement?.get_BoundingBox(null);

                InputOutput.Log($"    Air terminal {terminalId} bbox: {FormatBoundingBox(terminalBb)}");
                InputOutput.Log($"    Duct {ductId} bbox: {FormatBoundingBox(ductBb)}");

                var ductOpenConnectors = GetOpenConnectors(ductElement?.Document, ductElement);
                InputOutput.Log($"    Duct {ductId} open connectors: {ductOpenConnectors.Count}, tol={tolFeet:F6}ft");

                foreach (var conn in ductOpenConnectors)
                {
                    InputOutput.Log($"      Duct connector @ ({conn.Origin.X:F6}, {conn.Origin.Y:F6}, {conn.Origin.Z:F6})");
                }
            }
            catch (Exception ex)
            {
                InputOutput.Log($"    Diagnostic logging failed for duct-air terminal pair {terminalId}-{ductId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns how far the duct surface lies from its centreline toward branchPoint. Face
        /// checks subtract this value to turn a centreline distance into a surface distance. Round
        /// ducts give their radius; rectangular and oval ducts give whichever half size faces the
        /// approach. Any exception gives 0, so the full centreline distance is used.
        /// </summary>
        private double GetDuctFaceHalfExtentTowardPoint(Element ductElement, Curve ductCurve, XYZ centerlinePoint, XYZ branchPoint)
        {
            try
            {
                GetDuctCrossSectionHalfSizes(ductElement, out double halfWidthFt, out double halfHeightFt, out double roundRadiusFt);

                // A duct with only a round size returns its radius whatever the approach
                // direction.
                if (roundRadiusFt > 0.0 && halfWidthFt <= 0.0 && halfHeightFt <= 0.0)
                {
                    return roundRadiusFt;
                }

                if (halfWidthFt <= 0.0 && halfHeightFt <= 0.0)
                {
                    return 0.0;
                }

                // A missing half size copies the other, so a duct with only a width is treated as
                // square.
                if (halfWidthFt <= 0.0)
                {
                    halfWidthFt = halfHeightFt;
                }
                if (halfHeightFt <= 0.0)
                {
                    halfHeightFt = halfWidthFt;
                }

                XYZ approachDirection = GetPerpendicularApproachVector(ductCurve, centerlinePoint, branchPoint);
                if (approachDirection == null)
                {
                    return Math.Max(halfWidthFt, halfHeightFt);
                }

                if (!TryGetDuctCrossSectionAxes(ductElement, ductCurve, centerlinePoint, out XYZ widthAxis, out XYZ heightAxis))
                {
                    return Math.Max(halfWidthFt, halfHeightFt);
                }

                double widthAlignment = Math.Abs(approachDirection.DotProduct(widthAxis));
                double heightAlignment = Math.Abs(approachDirection.DotProduct(heightAxis));
                // Chooses the half size for whichever cross-section axis the approach lines up
                // with better. Example: a duct 2 ft wide and 1 ft high, approached from directly
                // above, aligns with the height axis and returns 0.5 ft.
                return widthAlignment >= heightAlignment ? halfWidthFt : halfHeightFt;
            }
            catch (Exception ex)
            {
                InputOutput.Log($"      Unable to calculate duct face half extent: {ex.Message}");
                return 0.0;
            }
        }

        /// <summary>
        /// Takes the largest half sizes from round, rectangular and oval connectors, then from the
        /// width, height, diameter and fabrication parameters. All three outputs start at zero and
        /// only grow. A connector that throws is skipped on its own.
        /// </summary>
        private void GetDuctCrossSectionHalfSizes(Element ductElement, out double halfWidth, out double halfHeight, out double roundRadius)
        {
            halfWidth = 0.0;
            halfHeight = 0.0;
            roundRadius = 0.0;

            foreach (var conn in MepConnectorUtils.GetPhysicalConnectors(ductElement))
            {
                try
                {
                    if (conn.Shape == ConnectorProfileType.Round)
                    {
                        roundRadius = Math.Max(roundRadius, conn.Radius);
                    }
                    else if (conn.Shape == ConnectorProfileType.Rectangular || conn.Shape == ConnectorProfileType.Oval)
                    {
                        halfWidth = Math.Max(halfWidth, conn.Width / 2.0);
                        halfHeight = Math.Max(halfHeight, conn.Height / 2.0);
                    }
                }
                catch
                {
                }
            }

            halfWidth = Math.Max(
                halfWidth,
                GetParamAsDoubleSafe(ductElement, BuiltInParameter.RBS_CURVE_WIDTH_PARAM) / 2.0);
            halfHeight = Math.Max(
                halfHeight,
                GetParamAsDoubleSafe(ductElement, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM) / 2.0);

            double diameterFt = Math.Max(
                GetParamAsDoubleSafe(ductElement, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM),
                GetParamAsDoubleSafe(ductElement, BuiltInParameter.RBS_FABRICATION_DIAMETER_WIDTH_PARAM));
            roundRadius = Math.Max(roundRadius, diameterFt / 2.0);
        }

        /// <summary>
        /// Removes the part of the approach that runs along the duct. Example: approach (3, 0, 4)
        /// on a duct along (1, 0, 0) leaves (0, 0, 4), returned as (0, 0, 1). Returns null when the
        /// branch point is on the centreline or lies straight along the duct's direction.
        /// </summary>
        private XYZ GetPerpendicularApproachVector(Curve ductCurve, XYZ centerlinePoint, XYZ branchPoint)
        {
            XYZ approachVector = branchPoint - centerlinePoint;
            if (approachVector == null || approachVector.IsZeroLength())
            {
                return null;
            }

            XYZ ductDirection = GetCurveEndToEndDirection(ductCurve);
            if (ductDirection != null)
            {
                approachVector -= ductDirection.Multiply(approachVector.DotProduct(ductDirection));
            }

            return approachVector.IsZeroLength() ? null : approachVector.Normalize();
        }

        /// <summary>
        /// Gets the duct's width and height axes. It prefers the X and Y axes of the physical
        /// connector nearest referencePoint and otherwise builds a frame perpendicular to the
        /// duct's chord. Returns false only when no connector frame exists and the curve has zero
        /// length.
        /// </summary>
        private bool TryGetDuctCrossSectionAxes(Element ductElement, Curve ductCurve, XYZ referencePoint,
            out XYZ widthAxis, out XYZ heightAxis)
        {
            widthAxis = null;
            heightAxis = null;

            Connector connector = MepConnectorUtils.GetPhysicalConnectors(ductElement)
                .OrderBy(c => c.Origin.DistanceTo(referencePoint))
                .FirstOrDefault();

            try
            {
                Transform cs = connector?.CoordinateSystem;
                if (cs?.BasisX != null && cs.BasisY != null)
                {
                    widthAxis = cs.BasisX.Normalize();
                    heightAxis = cs.BasisY.Normalize();
                    return true;
                }
            }
            catch
            {
                widthAxis = null;
                heightAxis = null;
            }

            XYZ axis = GetCurveEndToEndDirection(ductCurve);
            if (axis == null)
            {
                return false;
            }

            // World Z is the helper axis unless the duct is nearly vertical (|dot| above 0.95),
            // where X is used instead, because crossing near-parallel vectors gives a near-zero
            // result. The width axis is helper × axis and the height axis is axis × width, forming
            // a frame perpendicular to the duct.
            XYZ helperVector = Math.Abs(axis.DotProduct(XYZ.BasisZ)) > 0.95 ? XYZ.BasisX : XYZ.BasisZ;
            widthAxis = helperVector.CrossProduct(axis).Normalize();
            heightAxis = axis.CrossProduct(widthAxis).Normalize();
            return true;
        }

        /// <summary>
        /// Direction of the straight chord from start to end. Returns null for a zero-length chord
        /// or when reading the endpoints throws.
        /// </summary>
        private XYZ GetCurveEndToEndDirection(Curve curve)
        {
            try
            {
                XYZ direction = curve.GetEndPoint(1) - curve.GetEndPoint(0);
                return direction.IsZeroLength() ? null : direction.Normalize();
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Tests whether point, an endpoint of the source duct, meets the side of the target duct
        /// away from its ends. It needs a face distance within tol, a position outside the end
        /// margins, and more than about 30° between the two chords. Example: for a 10 ft target
        /// with tol 0.075 ft, the margin is min(0.15, 0.5) = 0.15 ft, so normalized parameters
        /// below 0.015 or above 0.985 are rejected.
        /// </summary>
        private bool CheckTConnection(XYZ point, Curve sourceCurve, Curve targetCurve, Element targetElement, double tol, long sourceId, long targetId, string connectionType)
        {
            try
            {
                var projRes = targetCurve.Project(point);
                if (projRes != null)
                {
                    var projPoint = projRes.XYZPoint;
                    double centerLineDist = projRes.Distance;
                    double parameter = projRes.Parameter;

                    double faceHalfExtentFt = GetDuctFaceHalfExtentTowardPoint(targetElement, targetCurve, projPoint, point);
                    // Subtracts the target duct's half size toward the point, so a branch ending
                    // at the duct surface measures as 0 rather than as half the duct size.
                    double distToTargetFace = Math.Max(0.0, centerLineDist - faceHalfExtentFt);

                    InputOutput.Log($" T-connection check ({connectionType}): Distance to curve: {centerLineDist:F6}, target face half extent: {faceHalfExtentFt:F6}, distance to duct face: {distToTargetFace:F6}, Parameter: {parameter:F6}");

                    // Slight tolerance bump for float precision errors
                    double epsilon = 0.000001;

                    if (distToTargetFace <= tol + epsilon)
                    {
                        double targetLength = targetCurve.Length;
                        double endPointMargin = Math.Min(tol * 2.0, targetLength * 0.05);
                        double normalizedParam = targetCurve.ComputeNormalizedParameter(parameter);

                        // Check if not near endpoints (indicating a true mid-pipe/duct connection)
                        bool isNearStart = normalizedParam < (endPointMargin / targetLength);
                        bool isNearEnd = normalizedParam > (1.0 - (endPointMargin / targetLength));

                        if (!isNearStart && !isNearEnd)
                        {
                            // Verify the tapping angle is not too parallel
                            XYZ sourceDir = (sourceCurve.GetEndPoint(1) - sourceCurve.GetEndPoint(0)).Normalize();
                            XYZ targetDir = (targetCurve.GetEndPoint(1) - targetCurve.GetEndPoint(0)).Normalize();
                            // A dot product below 0.866 means more than about 30° between the
                            // chords. Ducts at 45° give 0.707 and pass; ducts at 20° give about
                            // 0.94 and are rejected as running alongside each other.
                            double dotProd = Math.Abs(sourceDir.DotProduct(targetDir));
                            double angleDeg = Math.Acos(Math.Min(1.0, dotProd)) * (180.0 / Math.PI);

                            // At least 30 degree angle from parallel (dot product < ~0.866)
                            if (dotProd < 0.866)
                            {
                                InputOutput.Log($"    ✓ T-connection detected: Element {sourceId} connects to middle of Element {targetId} (centerline distance: {centerLineDist:F6}, face distance: {distToTargetFace:F6}, normalized param: {normalizedParam:F4}, angle: {angleDeg:F1}°)");
                                return true;
                            }
                            else
                            {
                                InputOutput.Log($"      → Connection rejected: Ducts are too parallel (angle: {angleDeg:F1}°, need > 30°), not a true T-connection");
                            }
                        }
                        else
                        {
                            InputOutput.Log($"      → Connection is near endpoint (normalized param: {normalizedParam:F4}), not a true T-connection");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                InputOutput.Log($"      Error in T-connection check ({connectionType}): {ex.Message}");
            }
            return false;
        }

        #region Helpers

        /// <summary>
        /// Returns the mapped value, or defaultValue when the dictionary is null or lacks the key.
        /// </summary>
        private static T GetDictValue<TKey, T>(Dictionary<TKey, T> dict, TKey key, T defaultValue)
        {
            if (dict != null && dict.TryGetValue(key, out var val))
            {
                return val;
            }
            return defaultValue;
        }

        /// <summary>
        /// Collects connectors that are not connected and are of End, Curve or Physical type. Only
        /// FamilyInstances with an MEP model and MEPCurves are read; other elements give an empty
        /// list. An exception is logged and the connectors gathered so far are returned.
        /// </summary>
        private List<Connector> GetOpenConnectors(Document doc, Element elem)
        {
            List<Connector> openConns = new List<Connector>();
            try
            {
                ConnectorSet cSet = null;
                if (elem is FamilyInstance fi)
                {
                    cSet = fi.MEPModel?.ConnectorManager?.Connectors;
                }
                else if (elem is MEPCurve curve)
                {
                    cSet = curve.ConnectorManager?.Connectors;
                }

                if (cSet == null) return openConns;

                foreach (Connector conn in cSet)
                {
                    if (!conn.IsConnected)
                    {
                        // Check for End or Curve connector types (some MEP elements like Duct Terminals use Curve type)
                        if (conn.ConnectorType == ConnectorType.End || 
                            conn.ConnectorType == ConnectorType.Curve ||
                            conn.ConnectorType == ConnectorType.Physical)
                        {
                            openConns.Add(conn);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                InputOutput.Log($"GetOpenConnectors failed for element {ElementIdHelper.GetIdValue(elem.Id)}: {ex.Message}");
            }
            return openConns;
        }

        #endregion

        #region Build Error List
        /// <summary>
        /// Turns doubtful pairs into errors, one per unordered pair. Elements with the most
        /// doubtful neighbours are processed first, so each error's root is the busier element.
        /// Example: 5 has neighbours {7, 9}, while 7 and 9 each have {5}. Counts 2, 1, 1 order the
        /// keys 5, 7, 9, giving errors (5, 7) and (5, 9); 7 and 9 add nothing because their pairs
        /// are already taken.
        /// </summary>
        private void BuildErrorList(HealthCheckDataSnapshot snapshot, Dictionary<int, HashSet<int>> compAdjacency)
        {
            _state.Errors.Clear();
            // Both orders of each pair are stored, so a pair is reported once whichever element
            // reaches it first.
            var processedPairs = new HashSet<(long, long)>();

            // Create a mutable copy of doubtful pairs that we can reduce
            var pairsToProcess = new Dictionary<long, HashSet<long>>();
            // Works on copies of the neighbour sets, so sorting and iteration never touch the
            // state's pair map.
            foreach (var kvp in _state.DoubtfulElementPair)
            {
                pairsToProcess[kvp.Key] = new HashSet<long>(kvp.Value);
            }

            // Count the doubtful connections of each element
            var disconnectionCount = new Dictionary<long, int>();
            
            // An element's count is simply its number of doubtful neighbours.
            foreach (var kvp in pairsToProcess)
            {
                long elemId = kvp.Key;
                int connectionCount = kvp.Value.Count;
                
                disconnectionCount[elemId] = connectionCount;
            }

            // Sort elements by disconnection count descending
            var sortedPairs = pairsToProcess
                .OrderByDescending(kvp => 
                {
                    return disconnectionCount.ContainsKey(kvp.Key) ? disconnectionCount[kvp.Key] : 0;
                })
                .ThenBy(kvp => kvp.Key) // Secondary sort by element ID for stable ordering
                .ToList();

            // Ties are broken by element id, so repeated runs on the same pairs produce errors in
            // the same order.
            InputOutput.Log($"Sorted doubtful pairs by disconnection count. Top elements: {string.Join(", ", sortedPairs.Take(5).Select(kvp => $"Element {kvp.Key} ({disconnectionCount[kvp.Key]} disconnections)"))}");

            // Process sorted elements (highest disconnection counts first)
            foreach (var kvp in sortedPairs)
            {
                long elemId = kvp.Key;
                
                // Get list of neighbors sorted by disconnection count descending (most connected neighbor first)
                var sortedNeighbors = kvp.Value
                    .OrderByDescending(neighborId => disconnectionCount.ContainsKey(neighborId) ? disconnectionCount[neighborId] : 0)
                    .ThenBy(neighborId => neighborId) // Secondary sort by element ID for stable ordering
                    .ToList();

                foreach (var neighborId in sortedNeighbors)
                {
                    var pair = (elemId, neighborId);
                    var reversePair = (neighborId, elemId);

                    // The first visit to a pair wins. With the sort above, that visit comes from
                    // the element with more doubtful neighbours.
                    if (!processedPairs.Contains(pair) && !processedPairs.Contains(reversePair))
                    {
                        // A numeric id without a key falls back to its own digits, and the
                        // category falls back to "Unknown".
                        string elemIdStr = GetDictValue(_state.ReverseConversion, elemId, elemId.ToString());
                        string neighborIdStr = GetDictValue(_state.ReverseConversion, neighborId, neighborId.ToString());
                        string category = GetDictValue(snapshot.Categories, elemIdStr, "Unknown");

                        // Every new error starts unresolved and not accepted; the category and
                        // conversion come from the root element.
                        var error = new HealthCheckErrorData
                        {
                            ElementId = elemId,
                            ConnectedElements = new List<string> { elemIdStr, neighborIdStr },
                            ConnectedElementIdsInt = new List<long> { elemId, neighborId },
                            Category = category,
                            Conversion = elemIdStr, // Conversion for root element
                            IsResolved = false,
                            AcceptConnectivity = false
                        };

                        _state.Errors.Add(error);
                        processedPairs.Add(pair);
                        processedPairs.Add(reversePair);
                    }
                }
            }

            InputOutput.Log($"HealthCheckService: Built error list with {_state.Errors.Count} errors");
        }
        #endregion

        /// <summary>
        /// Only reports the error count in the log; nothing is written to disk.
        /// </summary>
        private void SaveErrorsToCsv()
        {
            // CSV export is no longer performed; errors stay in state and are persisted to the project config JSON
            InputOutput.Log($"HealthCheckService: {_state.Errors.Count} errors ready (stored in project config, not CSV)");
        }

        #region Load Errors from CSV

        /// <summary>
        /// Loads MHAT errors from a CSV file (for compatibility with UI views).
        /// NOTE: CSV functionality is deprecated. Use ProjectConfigurationManager.GetMHATErrors() instead.
        /// </summary>
        [Obsolete("Use ProjectConfigurationManager.GetMHATErrors() instead. MHAT data is now stored in project config JSON.")]
        public void LoadErrorsFromCsv(string csvPath)
        {
            // A missing or empty path returns before clearing, so errors already in state are
            // kept.
            if (string.IsNullOrEmpty(csvPath) || !System.IO.File.Exists(csvPath))
            {
                InputOutput.Log($"HealthCheckService: CSV file not found: {csvPath}");
                return;
            }

            _state.Errors.Clear();

            try
            {
                using (var reader = new System.IO.StreamReader(csvPath))
                {
                    // Skip header
                    reader.ReadLine();

                    // The first line is skipped as a header.
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (string.IsNullOrWhiteSpace(line))
                            continue;

                        // A plain comma split with no quoting. Lines with fewer than five fields,
                        // or whose first field is not a valid element id, are skipped.
                        var parts = line.Split(',');
                        if (parts.Length < 5)
                            continue;

                        long elementId;
                        if (!ElementIdHelper.TryParse(parts[0], out elementId))
                            continue;

                        string connectedElementsStr = parts[1];
                        string category = parts[2];
                        string conversion = parts[3];
                        // Only "True" in any letter case counts as accepted; any other text is
                        // false.
                        bool acceptConnectivity = parts[4].Equals("True", StringComparison.OrdinalIgnoreCase);

                        // Parse connected element IDs
                        var connectedElementIds = connectedElementsStr
                            .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(s => s.Trim())
                            .ToList();

                        // Convert string IDs to long
                        var connectedElementIdsInt = new List<long>();
                        // Locks because GlobalData.Conversion is shared. Keys with no numeric id
                        // are dropped, so the id list can be shorter than the key list.
                        lock (GlobalData.Gate)
                        {
                            foreach (var idStr in connectedElementIds)
                            {
                                long convId;
                                if (GlobalData.Conversion.TryGetValue(idStr, out convId))
                                {
                                    connectedElementIdsInt.Add(convId);
                                }
                            }
                        }

                        // IsResolved and AcceptConnectivity both take the same column's value.
                        var error = new HealthCheckErrorData
                        {
                            ElementId = elementId,
                            ConnectedElements = connectedElementIds,
                            ConnectedElementIdsInt = connectedElementIdsInt,
                            Category = category,
                            Conversion = conversion,
                            IsResolved = acceptConnectivity,
                            AcceptConnectivity = acceptConnectivity
                        };

                        _state.Errors.Add(error);
                    }
                }

                // The static path is recorded only when the whole file was read without an
                // exception.
                HealthCheckState.HealthCheckCsvPath = csvPath;
                InputOutput.Log($"HealthCheckService: Loaded {_state.Errors.Count} errors from {csvPath}");
            }
            catch (Exception ex)
            {
                // On failure the error is logged and not rethrown, and errors read before the
                // failure remain in state.
                InputOutput.Log($"HealthCheckService.LoadErrorsFromCsv failed: {ex.Message}");
            }
        }

        #endregion
    }
}
