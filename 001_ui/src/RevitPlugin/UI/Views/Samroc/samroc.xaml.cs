/*
 * Hosts the HUBAROC clash window inside Revit. It builds clash rows from the saved clash file in
 * GlobalData, opens a backend WebSocket on a background task, and binds its own properties as the
 * WPF data context. Model changes arrive through ElementChangeNotifier.ModelChanged and are
 * debounced by the session manager. SynchronizeModel then refreshes the per-element caches in
 * Run.GlobalData for the added, modified and deleted uids collected in HubarocUpdationDto, and
 * when the socket is open it sends a ProjectDataDTO after a dataUpdation marker, putting the
 * change sets back if the send fails. On close the window persists clash statuses, flushes logs
 * and pinning, resets GlobalData and releases the socket.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.TextFormatting;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using DataStructure.Calvefen;
using Newtonsoft.Json;
using Run;
using RevitPlugin.UI.Views.Samroc.components;
using RevitPlugin.UI.Views.Samroc.EventHandlers;
using RevitPlugin.UI.Views.Samroc.helpers;
using RevitPlugin.commands;
using RevitPlugin_Solvivo_rest.UI.Views.Wizard;
using WebSocketManager = RevitPlugin.UI.Views.Samroc.helpers.HubarocWebSocketManager;
using WpfWindow = System.Windows.Window;

namespace RevitPlugin.UI.Views.Samroc
{
    public partial class samroc : WpfWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Shared per-window session state: the UI application, socket, its cancellation source,
        /// send lock, debouncer and clash tree are all reached through this object.
        /// </summary>
        private HubarocSessionManager _sessionManager;

        /// <summary>
        /// Backing stores for the bindable collections; each starts empty, so bindings see an empty
        /// list until LoadInitialRowsAsync replaces SamrocRows.
        /// </summary>
        private ObservableCollection<CalvefenMainRow> _SamrocRows { get; set; }= new();
        private ObservableCollection<ElementId> _HighlightedElements { get; set; }= new();
        public  ObservableCollection<CalvefenMainRow> _selectedRows { get; set; } = new ObservableCollection<CalvefenMainRow>();
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the given name; the setters below pass nameof, so a property
        /// rename keeps the notified name in step.
        /// </summary>
        protected void OnPropertyChanged(string name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Replacing the whole collection is announced through PropertyChanged; adding or removing
        /// rows inside the existing collection is reported by ObservableCollection itself instead.
        /// </summary>
        public ObservableCollection<CalvefenMainRow> SamrocRows
        {
            get => _SamrocRows;
            set
            {
                _SamrocRows = value;
                OnPropertyChanged(nameof(SamrocRows));
            }
        }

        /// <summary>
        /// Same notify-on-replace pattern as SamrocRows, holding Revit ElementIds.
        /// </summary>
        public ObservableCollection<ElementId> HighlightedElements
        {
            get => _HighlightedElements;
            set
            {
                _HighlightedElements = value;
                OnPropertyChanged(nameof(HighlightedElements));
            }
        }

        /// <summary>
        /// Same notify-on-replace pattern; the public field and this property share one backing
        /// collection.
        /// </summary>
        public ObservableCollection<CalvefenMainRow> SelectedRows
        {
            get => _selectedRows;
            set
            {
                _selectedRows = value;
                OnPropertyChanged(nameof(SelectedRows));
            }
        }

        /// <summary>Informational version from the assembly.</summary>
        private static string BuildAppVersionLabel()
        {
            var asm = Assembly.GetExecutingAssembly();
            string? v = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (v == null)
                v = asm.GetName().Version?.ToString() ?? "0.0.0.0";
            // Strips build metadata after a plus sign: 1.4.2+build7 becomes 1.4.2, giving the
            // label HUBAROC 1.4.2.
            int plus = v.IndexOf('+');
            if (plus >= 0)
                v = v[..plus];
            return $"HUBAROC {v}";
        }

        /// <summary>
        /// Computed once when the window is constructed; the property has no setter, so it never
        /// raises change notification.
        /// </summary>
        public string AppVersionLabel { get; } = BuildAppVersionLabel();

        /// <summary>
        /// The constructor assigns this first, before InitializeComponent and before anything else
        /// reads the session's members.
        /// </summary>
        public HubarocSessionManager SessionManager
        {
            get
            {
                return _sessionManager;
            }
            set
            {
                _sessionManager = value;
                OnPropertyChanged(nameof(SessionManager));
            }
        }
        /// <summary>
        /// Builds the session, starts the backend connection without blocking, wires window and
        /// model-change events, and loads the initial clash rows and tree.
        /// </summary>
        public samroc(Autodesk.Revit.UI.UIApplication uiApplication)
        {
            InputOutput.Log("Samroc constructor called");
            SessionManager = new HubarocSessionManager();
            InitializeComponent();
            

            HubarocHelpers manager = new HubarocHelpers();
            HubarocWebSocketManager webSockeManager = new HubarocWebSocketManager();

            // Runs synchronously, so it completes before the background connection task is
            // started.
            manager.UpdatingGlobalDataForHubaroc();
            // The connection attempt runs on a thread-pool task, so the constructor returns and
            // the window can show while it connects; a failed attempt is only logged, and later
            // syncs then skip the send while still refreshing GlobalData.
            Task.Run(async () =>
            {
                try
                {
                    // The flag stays true for the whole attempt, and the finally clears it whether
                    // EstablishConnection returns or throws.
                    GlobalData.SyncingWithBackendFlag = true;
                    bool Status = await WebSocketManager.EstablishConnection(SessionManager,webSockeManager);
                    
                    if (!Status)
                    {
                        InputOutput.Log("WebSocket connection failed. Try Again...");
                    }
                }
                finally
                {
                    GlobalData.SyncingWithBackendFlag = false;
                }
            });


            /*====================================UI====================================*/
            SessionManager.UiApplication = uiApplication;
            // The window binds to itself, so bindings resolve against the public properties
            // declared here.
            DataContext = this;

            // Subscribed here and removed in Samroc_Closed, so a closed window stops receiving
            // model changes.
            ElementChangeNotifier.ModelChanged += OnModelChanged;
            // Closing asks for confirmation and can cancel; Closed runs only after the close went
            // ahead.
            Closing += Samroc_Closing;
            Closed += Samroc_Closed;

            // Each member is read and the value discarded, so whatever its getter or static
            // initialization does happens now, during construction, rather than at first use from
            // a later handler.
            _ = ExternalEvenetManager.revitelementhandler;
            _ = ExternalEvenetManager.NavigateEvent;
            _ = ExternalEvenetManager.DeleteHighlightedElementsEvent;
            _ = ExternalEvenetManager.MeldalorBendingEvent;
            _ = ErrorrDiagnosisEventManager.ErrorLogFocusEvent;
            _ = ErrorrDiagnosisEventManager.ErrorLogOpen2DEvent;
            _ = ErrorrDiagnosisEventManager.ErrorLogConnectEvent;

            // Fills SamrocRows as a side effect and returns the same list, which also seeds the
            // clash tree.
            var initialRows = LoadInitialRowsAsync();

            SessionManager.HubarocTree = new HubarocTree(initialRows);
        }

        /// <summary>
        /// Any answer other than Yes sets Cancel, so the window stays open and Closed does not run.
        /// </summary>
        private void Samroc_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            var result = MessageBox.Show("Are you sure you want to close this window?", "Confirm Close", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Declared async void because it is an event handler; in WPF the code after an await
        /// resumes on the dispatcher. Order matters here: clash statuses and pinning are written
        /// before GlobalData.Reset wipes the data they read.
        /// </summary>
        private async void Samroc_Closed(object? sender, EventArgs e)
        {
            PersistClashStatusesToProjectConfig();
            // Clears the helpers' static clash and change-tracking state, so a reopened window
            // starts without leftovers from this session.
            HubarocHelpers.ClearRejectedClashPairs();
            HubarocHelpers.ClearHiddenDeletedPairs();
            HubarocHelpers.ElementChangeTracker.Clear();

            // Both calls are skipped when headers is null; the pinning write is awaited so it
            // finishes before the reset below.
            headers?.CloseAndPersistErrorLogs();
            if (headers != null)
                await headers.CloseAndPersistLogicalPinningAsync();

            // Reset runs under GlobalData.Gate, the same lock SynchronizeModel and the clash
            // snapshot code hold, so it cannot interleave with a running sync.
            lock (Run.GlobalData.Gate)
            {
                Run.GlobalData.Reset();
            }
            InputOutput.Log("CLosed");
            // Removing the handler from the static notifier stops it calling into this closed
            // window and stops the event from keeping the window reachable.
            ElementChangeNotifier.ModelChanged -= OnModelChanged;
            Closed -= Samroc_Closed;

            // Cleanup resources properly
            SessionManager?.Debouncer?.Dispose();
            // The token source is cancelled before disposal so pending socket work sees
            // cancellation, then set to null so later checks treat the session as disconnected;
            // the socket is disposed and set to null the same way.
            if (SessionManager?.WsCts != null)
            {
                SessionManager.WsCts.Cancel();
                SessionManager.WsCts.Dispose();
                SessionManager.WsCts = null;
            }
            if (SessionManager?.Ws != null)
            {
                SessionManager.Ws.Dispose();
                SessionManager.Ws = null;
            }
        }
        /// <summary>Merged user-chosen clash statuses must be written up before global state is reset.</summary>
        private void PersistClashStatusesToProjectConfig()
        {
            // Copies clashFile under GlobalData.Gate and normalizes each status inside the lock;
            // the write happens after the lock is released.
            try
            {
                ProjectConfigurationManager cfg = Run.GlobalData.configManager;
                List<(string ClashId, string Description, StatusOption Status, bool IsLinkedFile)>? snapshot;
                lock (Run.GlobalData.Gate)
                {
                    snapshot = Run.GlobalData.clashFile?
                        .Select(row => (
                            row.Item1,
                            row.Item2,
                            RevitPlugin.UI.Views.Samroc.helpers.HubarocHelpers.NormalizePersistedClashStatusOption(row.Item3),
                            row.Item4))
                        .ToList();
                }

                // Nothing is written when there is no configuration manager, it has no
                // configuration, or the snapshot is null or empty, so an empty session does not
                // overwrite saved rows.
                if (cfg == null || !cfg.HasConfiguration || snapshot == null || snapshot.Count == 0)
                    return;

                cfg.WriteExactClashData(snapshot);
                InputOutput.Log($"Samroc: persisted {snapshot.Count} clash rows before window teardown.");
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed so window teardown carries on.
                InputOutput.Log("Samroc: failed to persist clash rows on close: " + ex.Message);
            }
        }
        /// <summary>
        /// Asks the Cymevio monitor to start its refresh once an active document and a clash tree
        /// exist; the sync path queues it with Task.Run.
        /// </summary>
        private void SynchronizeTable()
        {
            try
            {
                InputOutput.Log("Synchronizing table");
                Autodesk.Revit.DB.Document doc = SessionManager.UiApplication?.ActiveUIDocument?.Document;
                // A missing document throws into the catch below, so the only trace is the log.
                if (doc == null)
                {
                    throw new Exception("Document is null");
                }
                // A null tree returns quietly, before RaiseCymevioStart is reached.
                if (SessionManager.HubarocTree == null)
                {
                    InputOutput.Log("SynchronizeTable: HubarocTree is null, skipping query and Cymevio raise.");
                    return;
                }
                InputOutput.Log("SynchronizeTable: calling CymevioMonitor.RaiseCymevioStart");
                CymevioMonitor.RaiseCymevioStart();
                InputOutput.Log("SynchronizeTable: CymevioMonitor.RaiseCymevioStart call returned");

            }
            catch (Exception ex)
            {
                InputOutput.Log("Error in SynchronizeTable: " + ex.Message);
                InputOutput.Log("Error in SynchronizeTable: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Starts with the refresh flag true for undo or redo, then takes SynchronizeModel's
        /// answer. The finally queues SynchronizeTable when the flag is set and clears
        /// SyncingWithBackendFlag, which OnModelChanged set before debouncing.
        /// </summary>
        private async Task SynchronizeModelAndRefreshCymevio(CancellationToken cancellationToken, ChangeMetaData e)
        {
            bool shouldRefreshCymevio = e.IsUndo || e.IsRedo;
            try
            {
                shouldRefreshCymevio = await SynchronizeModel(cancellationToken, e);
            }
            finally
            {
                if (shouldRefreshCymevio)
                {
                    InputOutput.Log("SynchronizeModelAndRefreshCymevio: queueing SynchronizeTable in finally (no debounce token).");
                    // Fire-and-forget on the thread pool, so this method does not wait for the
                    // Cymevio refresh.
                    _ = Task.Run(SynchronizeTable);
                }

                // Reset sync flag back to false
                if (GlobalData.SyncingWithBackendFlag)
                {
                    GlobalData.SyncingWithBackendFlag = false;
                }
            }
        }

        /// <summary>
        /// Returns whether Cymevio should refresh: true for undo, redo, or any pending added,
        /// modified or deleted uid. Under both locks it refreshes GlobalData caches for pending
        /// uids and, when the socket is open, builds the payload and clears the pending sets. The
        /// send happens after the locks are released, because await is not allowed inside a lock
        /// statement.
        /// </summary>
        private async Task<bool> SynchronizeModel(CancellationToken cancellationToken, ChangeMetaData e)
        {
            bool shouldRefreshCymevio = e.IsUndo || e.IsRedo;
            try
            {
                HubarocToSendForUpdationDto? data = null;
                bool pinningWasChanged = false;

                // Lock order is GlobalData.Gate, then HubarocUpdationDto.Gate; the failure path
                // below takes only the inner gate.
                lock (Run.GlobalData.Gate)
                {
                    lock (HubarocUpdationDto.Gate)
                    {
                        // take a snapshot boolean
                        bool hasFields =
                            (HubarocUpdationDto.AddedUids.Count > 0) ||
                            (HubarocUpdationDto.ModifiedUids.Count > 0) ||
                            (HubarocUpdationDto.DeletedUids.Count > 0);

                        // Loggical pinning may have changed with nothing else dirty: still run the
                        // heavy branch to incrementally sync GobalData for newly pinned ElementIds.
                        bool needsHeavyWork = hasFields || RevitPlugin.UI.Views.Samroc.components.secondaryFeatures.LogicalPinning.LoggicalPinningUI
                            .IsLoggicallyPinnedElementIdsChanged;

                        // Refresh Cymevio chat on delete/add/modify in the event handler so updation still runs.
                        if (hasFields)
                        {
                            shouldRefreshCymevio = true;
                        }

                        // Three cases: with nothing pending and no refresh wanted, the sets are
                        // cleared; undo or redo with nothing pending falls through with data still
                        // null; anything pending, or a pinning change, runs the heavy refresh.
                        if (!needsHeavyWork && !shouldRefreshCymevio)
                        {
                            HubarocUpdationDto.DeletedUids.Clear();
                            HubarocUpdationDto.ModifiedUids.Clear();
                            HubarocUpdationDto.AddedUids.Clear();
                        }
                        else if (needsHeavyWork)
                        {
                            Autodesk.Revit.DB.Document doc = SessionManager.UiApplication?.ActiveUIDocument
                                ?.Document;
                            // Thrown into the outer catch, which logs and returns the refresh
                            // flag; the pending sets stay untouched for the next pass.
                            if (doc == null)
                            {
                                throw new Exception("Document is null");
                            }
                            // ---------- 1) DELETED ----------
                            HashSet<string> updatedUids = new HashSet<string>();
                            // Deleted uids join this set too; when doc.GetElement no longer finds
                            // them, the null check below skips them.
                            updatedUids.UnionWith(HubarocUpdationDto.AddedUids);
                            updatedUids.UnionWith(HubarocUpdationDto.ModifiedUids);
                            updatedUids.UnionWith(HubarocUpdationDto.DeletedUids);

                            // Deleted elements are removed from GlobalData first, so a uid that is
                            // both deleted and found again below is re-added with fresh data.
                            foreach (var uid in HubarocUpdationDto.DeletedUids)
                            {
                                Run.GlobalData.RemoveElement(uid);
                            }
                            
                            foreach (var uniqueId in updatedUids)
                            {
                                Autodesk.Revit.DB.Element? element = doc.GetElement(uniqueId);

                                // Insulation is mapped to the element it insulates, so every cache
                                // below is keyed by the host's UniqueId.
                                element = Run.Command.ResolveInsulationToHostElement(element);

                               
                                if (element == null || element.Category == null)
                                {
                                    InputOutput.Log("Skipping update for missing element: " + uniqueId);
                                    continue;
                                }

                                // Six numbers in the rotated frame: indices 0 to 2 are the minimum
                                // X, Y, Z and 3 to 5 the maximum. They also feed the oriented box
                                // at step 11.
                                var boundingBoxHierachy = Run.Command.GetBoundingBox2(element, Run.GlobalData.RotateTransform);

                                // Elements outside the global section box get no cache update on
                                // this pass and are skipped before anything is written for them.
                                if (HubarocHelpers.IsElementOutsideGlobalSectionBox(element))
                                {
                                    InputOutput.Log(
                                        $"Element is outside global section box. Skipping update.");
                                    continue;
                                }

                                Run.GlobalData.BaseModelElements.Add(element.UniqueId);
                                // Pin state is stored as 1 for pinned and 0 otherwise.
                                Run.GlobalData.IsPinned[element.UniqueId] = element.Pinned ? 1 : 0; 


                                /*
                                 *1)Offset mm of Insulation
                                 */
                                Run.GlobalData.InsulationThickness[element.UniqueId] = Run.Command.GetInsulationThickness(element);


                                /*
                                * 2)coordinates and connected elements
                                */
                                Run.GlobalData.Coordinates[element.UniqueId] =
                                    new Dictionary<string, double>
                                    {
                                        { "MinX", boundingBoxHierachy[0] },
                                        { "MinY", boundingBoxHierachy[1] },
                                        { "MinZ", boundingBoxHierachy[2] },
                                        { "MaxX", boundingBoxHierachy[3] },
                                        { "MaxY", boundingBoxHierachy[4] },
                                        { "MaxZ", boundingBoxHierachy[5] }
                                    };

                                // Current physical connections are merged with any logical
                                // connection already recorded for this uid, so a model change
                                // keeps user-made logical links.
                                string currentConn = Run.Command.GetConnectedElements(doc, element);
                                string existingLogical = Run.GlobalData.LogicalConnection.ContainsKey(element.UniqueId)
                                    ? Run.GlobalData.LogicalConnection[element.UniqueId]
                                    : string.Empty;
                                string connString = Run.Command.UnionConnectionStrings(
                                    element.UniqueId,
                                    currentConn,
                                    existingLogical);
                                Run.GlobalData.ConnectedElements[element.UniqueId] = connString;

                                /*
                                * 3) connector of an element
                                */
                                var computed = Run.Command.GetConnectorDtos(element);
                                // An empty connector result is stored as a fresh empty list, so
                                // every processed uid has an entry for the payload loop below.
                                Run.GlobalData.ElementConnectors[element.UniqueId] =(computed.Count > 0 ? computed : new List<Run.ConnectorDto>());
                                

                                /*
                                 * 4)categories name
                                 */
                                Run.GlobalData.Categories[element.UniqueId] = Run.Command.GetCategoryName(element);

                                /*
                                * 5)If it comes in the Orientation
                                */
                                Run.GlobalData.Orientation[element.UniqueId] =
                                    Run.Command.GetOrientation(element, Run.GlobalData.RotateTransform ?? Transform.Identity);

                                /*
                                * 6)Structural Framing Info
                                */
                                if (Run.GlobalData.Categories.ContainsKey(element.UniqueId) &&
                                    Run.Command.IsStructuralFramingOrTrussCategory(
                                        Run.GlobalData.Categories[element.UniqueId]))
                                {
                                    // Only framing or truss categories get a framing entry, which
                                    // is why the payload loop reads it with TryGetValue.
                                    Run.GlobalData.StructuralFramingsDto[element.UniqueId] =
                                        Run.Command.GetStructuralFramingDto(element, Run.GlobalData.RotateTransform);
                                }

                                /*
                                * 7)document changes
                                */
                                Run.GlobalData.Documents[element.UniqueId] = doc;

                                /*
                                * 8)Element Id to be used as a json key
                                */
                                Run.GlobalData.Conversion[element.UniqueId] = element.Id.GetIdValue();
                                // Together with Conversion this translates both ways between
                                // UniqueId and the numeric id value.
                                Run.GlobalData.BaseFileDeConversion[element.Id.GetIdValue()] = element.UniqueId;


                                /*
                                * 9)XYSOPE
                                */
                                Run.GlobalData.XYSlopes[element.UniqueId] =
                                    Run.Command.CalculateSlopes(element, Run.GlobalData.RotateTransform ?? Transform.Identity);


                                /*
                                 * 10)Element Slope
                                 */
                                Run.GlobalData.ElementSlope[element.UniqueId] =
                                    Run.Command.Elevation(element, Run.GlobalData.RotateTransform ?? Transform.Identity);

                                
                                /*
                                 * 11) ObjectOrientedBoundingBox
                                 */

                                var transform = Run.GlobalData.Instances.ContainsKey(element.Document)
                                                ? Run.GlobalData.Instances[element.Document]
                                                : Transform.Identity;

                                // Composes the global rotation with the per-document instance
                                // transform, which is identity when the element's document has
                                // none recorded; the oriented box is stored only when one is
                                // produced.
                                var transformation = (Run.GlobalData.RotateTransform ?? Transform.Identity).Multiply(transform);
                                var obb = Run.Command.CreateOBBFromElement(element,doc.ActiveView, transformation, boundingBoxHierachy);
                                if (obb!=null)
                                {
                                    GlobalData.ElementOBBs[element.UniqueId] = obb;
                                }
                            }
                            /*################################################*/
                            // send change mata data as data 

                            var webSocket = SessionManager.Ws;
                            // With the socket closed, the caches above stay refreshed but no
                            // payload is built and the pending sets are kept, so the next pass
                            // with an open socket sends them.
                            if (webSocket == null || webSocket.State != WebSocketState.Open)
                            {
                                InputOutput.Log("WebSocket is not open (skipping UpdateProjectData; Cymevio may still refresh).");
                            }
                            else
                            {
                                InputOutput.Log("WebSocket is open");
                                InputOutput.Log("Lock acquired");

                                HubarocHelpers btn = new HubarocHelpers();
                                // Runs before any value is read from GlobalData into the payload.
                                btn.CleanUpInfinity();

                                // Payload uids are the added and modified ones, mapped to the host
                                // UniqueId and kept only when they have Coordinates, meaning they
                                // were cached by the loop above or earlier.
                                HashSet<string> uids = new HashSet<string>(HubarocUpdationDto.AddedUids);
                                uids.UnionWith(HubarocUpdationDto.ModifiedUids);

                                // 2) Canonicalize via helper and then filter on canonical uid
                                uids = new HashSet<string>(
                                    uids.Select(uid =>
                                            {
                                                var el = doc.GetElement(uid);         
                                                var host = Run.Command.ResolveInsulationToHostElement(el);
                                                return host?.UniqueId;
                                            })
                                        .Where(uid => !string.IsNullOrWhiteSpace(uid) && Run.GlobalData.Coordinates.ContainsKey(uid))
                                );

                                // Floor and ceiling ids come from GlobalData, so the loop can
                                // rebuild their records from fresh coordinates.
                                var floorIds = new HashSet<string>();
                                var ceilingIds = new HashSet<string>();
                                foreach (var floor in Run.GlobalData.floors1)
                                {
                                    floorIds.Add(floor.id);
                                }

                                foreach (var ceiling in Run.GlobalData.ceilings1)
                                {
                                    ceilingIds.Add(ceiling.id);
                                }

                                ProjectDataDTO toSend = new ProjectDataDTO();
                                toSend.LogicallyPinnedElementIds = RevitPlugin.UI.Views.Samroc.components.secondaryFeatures.LogicalPinning.LoggicalPinningUI
                                    .GetCurrentLogicallyPinnedElementIds();

                                // Most lookups use the indexer, so each uid with Coordinates must
                                // also have Conversion, InsulationThickness, Categories,
                                // ConnectedElements, ElementSlope, Orientation, IsPinned, XYSlopes
                                // and ElementConnectors entries; the refresh loop writes them
                                // together. A missing key throws into the outer catch before the
                                // pending sets are cleared.
                                foreach (var uid in uids)
                                {
                                    var bounds = Run.GlobalData.Coordinates[uid];
                                    toSend.Coordinates.Add(uid, Run.GlobalData.Coordinates[uid]);
                                    toSend.Conversion.Add(uid, Run.GlobalData.Conversion[uid]);
                                    toSend.InsulationThickness.Add(uid, Run.GlobalData.InsulationThickness[uid]);
                                    toSend.Categories.Add(uid, Run.GlobalData.Categories[uid]);
                                    if (Run.GlobalData.StructuralFramingsDto.TryGetValue(uid, out var framing))
                                        toSend.StructuralFramingsDtos.Add(uid, framing);
                                    if (Run.GlobalData.slopedPipes.Contains(uid))
                                        toSend.SlopePipes.Add(uid);
                                    toSend.ConnectedElements.Add(uid, Run.GlobalData.ConnectedElements[uid]);
                                    toSend.ElementSlopes.Add(uid, Run.GlobalData.ElementSlope[uid]);
                                    if (Run.GlobalData.ExternalWalls.ContainsKey(uid))
                                        toSend.externalWalls.Add(uid, Run.GlobalData.ExternalWalls[uid]);
                                    toSend.orientation.Add(uid, Run.GlobalData.Orientation[uid]);
                                    toSend.IsPinned.Add(uid, Run.GlobalData.IsPinned[uid]);
                                    if (Run.GlobalData.ImmovablePipes.Contains(uid))
                                        toSend.ImmovablePipes.Add(uid);
                                    toSend.XYSlopes.Add(uid, Run.GlobalData.XYSlopes[uid]);

                                    if (GlobalData.ElementOBBs.TryGetValue(uid, out var obb))
                                    {
                                        toSend.ElementOBBs.Add(uid, obb);
                                    }

                                    toSend.ElementConnectors.Add(uid, Run.GlobalData.ElementConnectors[uid]);

                                    // The record is rebuilt from the cached box in the order MinX,
                                    // MinY, MinZ, MaxX, MaxY, MaxZ; ceilings below use the same
                                    // order.
                                    if (floorIds.Contains(uid))
                                        toSend.Floors1.Add(new
                                       Run.Floor(uid,
                                           bounds["MinX"], bounds["MinY"], bounds["MinZ"],
                                           bounds["MaxX"], bounds["MaxY"], bounds["MaxZ"]));
                                        
                                    if (ceilingIds.Contains(uid))
                                        toSend.Ceilings1.Add(new Run.Ceiling(uid,
                                            bounds["MinX"], bounds["MinY"], bounds["MinZ"],
                                            bounds["MaxX"], bounds["MaxY"], bounds["MaxZ"]));
                                }

                                /*################################################*/


                                if (toSend.Floors1 != null)
                                    toSend.Floors1.Sort((f1, f2) => f1.MaxZ.CompareTo(f2.MaxZ));
                                // Like floors just above, ceilings are ordered by MaxZ ascending,
                                // so one topping out at 3.0 comes before one at 6.5.
                                if (toSend.Ceilings1 != null)
                                    toSend.Ceilings1.Sort((c1, c2) => c1.MaxZ.CompareTo(c2.MaxZ));

                                // Project-wide settings are copied as they stand, not filtered by
                                // the changed uids.
                                toSend.branching = Run.GlobalData.branching;
                                toSend.Title = Run.GlobalData.Title;
                                toSend.MaintenanceGaps = Run.GlobalData.MaintenanceGaps;
                                toSend.MaintenanceGap = Run.GlobalData.MaintenanceGap;
                                toSend.FalseCeilingHeight = Run.GlobalData.FalseCeilingHeight;
                                toSend.GroupedElementGroups = Run.GlobalData.GroupedElementGroups;
                                toSend.BendAngleMaximums = Run.GlobalData.BendAngleMaximums;
                                toSend.MaxMovementAllowed = Run.GlobalData.MaxMovementAllowed;
                                toSend.MoveAirTerminalsWithDucts = Run.GlobalData.MoveAirTerminalsWithDucts;
                                toSend.LftBound = Run.GlobalData.lft_bound;
                                toSend.RgtBound = Run.GlobalData.rgt_bound;

                                /*
                                 * Wrap ProjectDataDto with ChangeMetaData
                                 */
                                data = new HubarocToSendForUpdationDto()
                                {
                                    DeletedUids = new HashSet<string>(HubarocUpdationDto.DeletedUids),
                                    ModifiedUids = new HashSet<string>(
                                        HubarocUpdationDto.ModifiedUids.Where(uid =>
                                            !string.IsNullOrWhiteSpace(uid) && Run.GlobalData.Coordinates.ContainsKey(uid))),
                                    AddedUids = new HashSet<string>(
                                        HubarocUpdationDto.AddedUids.Where(uid =>
                                            !string.IsNullOrWhiteSpace(uid) && Run.GlobalData.Coordinates.ContainsKey(uid))),
                                    UpdatedProjectData = toSend,
                                };

                                /*
                                 * reset the hash set
                                 */
                                HubarocUpdationDto.DeletedUids.Clear();
                                // The sets are cleared only after their contents were copied into
                                // data: deleted uids as they are, added and modified uids only
                                // when they have Coordinates.
                                HubarocUpdationDto.ModifiedUids.Clear();
                                HubarocUpdationDto.AddedUids.Clear();
                                // The pinning flag is remembered before it is reset, so a failed
                                // send can set it again.
                                pinningWasChanged = RevitPlugin.UI.Views.Samroc.components.secondaryFeatures.LogicalPinning.LoggicalPinningUI.IsLoggicallyPinnedElementIdsChanged;
                                RevitPlugin.UI.Views.Samroc.components.secondaryFeatures.LogicalPinning.LoggicalPinningUI.IsLoggicallyPinnedElementIdsChanged = false;
                            }
                        }
                    } // exit lock(HubarocUpdatingDto.Gate)
                } // exit lock(Run.GlobalData.Gate)

                // Perform async work after locks are released
                if (data?.UpdatedProjectData == null)
                {
                    // Reached when nothing was pending, the socket was closed during the refresh,
                    // or an undo or redo had no changes; the refresh flag still goes back to the
                    // caller.
                    InputOutput.Log("Data or UpdatedProjectData is null, skipping WebSocket send.");
                    return shouldRefreshCymevio;
                }

                // The socket is checked again because it may have closed between building the
                // payload and now.
                var ws = SessionManager.Ws;
                if (ws == null || ws.State != WebSocketState.Open)
                {
                    InputOutput.Log("WebSocket is not open (skipping UpdateProjectData send).");
                    return shouldRefreshCymevio;
                }

                // The send lock keeps this message pair from interleaving with other writers that
                // use it; after 10 seconds without the lock, the method returns without sending.
                bool lockTaken = await SessionManager.WsSendLock.WaitAsync(TimeSpan.FromSeconds(10));

                if (!lockTaken)
                {
                    InputOutput.Log("WebSocket send lock not acquired (skipping UpdateProjectData).");
                    return shouldRefreshCymevio;
                }

                try
                {
                    // The marker string is sent first and the payload second, both under the send
                    // lock, so other senders using that lock cannot put a message between them.
                    await WebSocketManager.SendJsonAsync("dataUpdation", ws, SessionManager.WsCts.Token);
                    InputOutput.Log("dataUpdation message sent");

                    // Now send data
                    await WebSocketManager.SendJsonAsync(data, ws, SessionManager.WsCts.Token);
                    InputOutput.Log("ProjectDataDTO sent successfully");
                }
                catch (Exception sendEx)
                {
                    InputOutput.Log("Error during WebSocket send: " + sendEx.Message);
                    InputOutput.Log("Stack trace: " + sendEx.StackTrace);

                    // Put the unsent change sets back so the next synchronization sends them.
                    lock (HubarocUpdationDto.Gate)
                    {
                        // Union rather than assignment keeps any uids that arrived while the send
                        // was in flight.
                        HubarocUpdationDto.DeletedUids.UnionWith(data.DeletedUids);
                        HubarocUpdationDto.ModifiedUids.UnionWith(data.ModifiedUids);
                        HubarocUpdationDto.AddedUids.UnionWith(data.AddedUids);
                        if (pinningWasChanged)
                            RevitPlugin.UI.Views.Samroc.components.secondaryFeatures.LogicalPinning.LoggicalPinningUI.IsLoggicallyPinnedElementIdsChanged = true;
                    }
                }
                finally
                {
                    // Released in finally so a failed send does not leave the lock held for the
                    // next sync.
                    SessionManager.WsSendLock.Release();
                }

                return shouldRefreshCymevio;
            }
            catch (Exception ex)
            {
                // Any exception in the refresh or payload building is logged and the refresh flag
                // is still returned, so Cymevio can refresh after a partial failure.
                InputOutput.Log("Error in SynchronizeModel: " + ex.Message);
                InputOutput.Log("Error in SynchronizeModel: " + ex.StackTrace);
                return shouldRefreshCymevio;
            }
        }

        /// <summary>
        /// Dragging the header moves the window; DragMove is only called while the left button is
        /// down.
        /// </summary>
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs? e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Toggles between Maximized and Normal; from Minimized it goes to Maximized.
        /// </summary>
        private void BtnMaximize_Click(object sender, RoutedEventArgs? e)
        {
            WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        }

        /// <summary>
        /// Goes through the normal close path, so the Closing confirmation still applies.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs? e)
        {
            Close();
        }

        /// <summary>
        /// The Win32 hit-test message and the return codes that mark window edges and corners;
        /// ResizeBorder is the edge thickness in window units.
        /// </summary>
        private const int WM_NCHITTEST = 0x84;
        private const int HTLEFT = 10;
        private const int HTRIGHT = 11;
        private const int HTTOP = 12;
        private const int HTTOPLEFT = 13;
        private const int HTTOPRIGHT = 14;
        private const int HTBOTTOM = 15;
        private const int HTBOTTOMLEFT = 16;
        private const int HTBOTTOMRIGHT = 17;
        private const int ResizeBorder = 8;

        /// <summary>
        /// Attaches WndProc to the window's handle; SourceInitialized is raised once the handle
        /// exists.
        /// </summary>
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            source?.AddHook(WndProc);
        }

        /// <summary>
        /// Only in the Normal state does a point within 8 units of an edge answer as that edge, so
        /// Windows resizes the window. Corners are tested first so they win over single edges: in
        /// an 800-wide window, X 795 and Y 3 is both onRight and onTop and returns HTTOPRIGHT.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_NCHITTEST && WindowState == WindowState.Normal)
            {
                // Screen coordinates are packed in lParam, x in the low 16 bits and y in the high
                // 16; the short cast keeps negative values on monitors left of or above the
                // primary one.
                int x = (short)(lParam.ToInt64() & 0xFFFF);
                int y = (short)((lParam.ToInt64() >> 16) & 0xFFFF);
                // PointFromScreen converts to window-relative units so the edge tests compare
                // against ActualWidth and ActualHeight.
                var pt = PointFromScreen(new System.Windows.Point(x, y));

                bool onLeft = pt.X <= ResizeBorder;
                bool onRight = pt.X >= ActualWidth - ResizeBorder;
                bool onTop = pt.Y <= ResizeBorder;
                bool onBottom = pt.Y >= ActualHeight - ResizeBorder;

                if (onTop && onLeft)
                {
                    handled = true;
                    return HTTOPLEFT;
                }

                if (onTop && onRight)
                {
                    handled = true;
                    return HTTOPRIGHT;
                }

                if (onBottom && onLeft)
                {
                    handled = true;
                    return HTBOTTOMLEFT;
                }

                if (onBottom && onRight)
                {
                    handled = true;
                    return HTBOTTOMRIGHT;
                }

                if (onLeft)
                {
                    handled = true;
                    return HTLEFT;
                }

                if (onRight)
                {
                    handled = true;
                    return HTRIGHT;
                }

                if (onTop)
                {
                    handled = true;
                    return HTTOP;
                }

                if (onBottom)
                {
                    handled = true;
                    return HTBOTTOM;
                }
            }

            // Returning zero with handled left false lets default processing answer the message,
            // which covers every message while maximized or minimized.
            return IntPtr.Zero;
        }

        /// <summary>
        /// Copies the saved clash file under GlobalData.Gate, normalizes each status, builds rows,
        /// publishes them as SamrocRows and returns the same list; a missing clash file or a null
        /// result gives an empty list.
        /// </summary>
        private List<CalvefenMainRow> LoadInitialRowsAsync()
        {
            // Get Clash file from GlobalData under lock
            List<(string ClashId, string Description, StatusOption Status, bool IsLinkedFile)> savedClashData;

            lock (Run.GlobalData.Gate)
            {
                savedClashData = 
                    Run.GlobalData.clashFile?.ToList()
                    ?? new List<(string, string, StatusOption, bool)>();
            }

            var rows = HubarocHelpers.BuildRows(
                savedClashData.Select(x => (
                    x.ClashId,
                    x.Description,
                    HubarocHelpers.NormalizeStatusOption(x.Status),
                    x.IsLinkedFile)).ToList()
            ) ?? new List<CalvefenMainRow>();

            SamrocRows = new ObservableCollection<CalvefenMainRow>(rows);
            return rows;
        }

        /// <summary>
        /// Handles the ModelChanged event from HUBAROC.
        /// </summary>
        private void OnModelChanged(object? sender, ChangeMetaData e)
        {
            // Runs for every model change; a closed socket only changes what the later sync sends,
            // not whether the sync runs.
            try
            {
                if (SessionManager?.Ws == null || SessionManager.Ws.State != WebSocketState.Open)
                {
                    InputOutput.Log("WebSocket is not open (OnModelChanged will still sync GlobalData/Cymevio; dataUpdation skipped).");
                }
                const int debounceMs = 1000;
                // Set before the debounced work is queued; SynchronizeModelAndRefreshCymevio
                // clears it when that work finishes.
                GlobalData.SyncingWithBackendFlag = true;

                InputOutput.Log($"OnModelChanged received. isUndo={e.IsUndo}, isRedo={e.IsRedo}, debounceMs={debounceMs}");

                // The work goes through the session debouncer with a 1000 ms delay, and the lambda
                // captures this change's undo and redo metadata.
                SessionManager.Debouncer.DebounceAsync(async (cancellationToken) =>
                {
                    await SynchronizeModelAndRefreshCymevio(cancellationToken, e);
                }, debounceMs);
            }
            catch (Exception ex)
            {
                // Failures while queuing the work show a Revit dialog and are logged.
                Autodesk.Revit.UI.TaskDialog.Show("Error", "Error in OnModelChanged: " + ex.Message);
                InputOutput.Log("Error in OnModelChanged: " + ex.StackTrace);
                InputOutput.Log("Error in OnModelChanged: " + ex.Message);
            }
        }

        public async Task UpdateProjectData()
        {
            try
            {
                InputOutput.Log("Starting UpdateProjectData");
            }
            catch (Exception ex)
            {
                InputOutput.Log("Error in UpdateProjectData: " + ex.Message);
            }
        }

        /// <summary>
        /// Triggers model synchronization manually. This can be called from external components
        /// when elements are hidden, shown, or modified outside of the normal change tracking.
        /// </summary>
        public void TriggerModelSynchronization()
        {
            try
            {
                InputOutput.Log("TriggerModelSynchronization called from external component");
                
                if (SessionManager?.Ws == null || SessionManager.Ws.State != WebSocketState.Open)
                {
                    InputOutput.Log("WebSocket is not open (TriggerModelSynchronization will still sync GlobalData/Cymevio; dataUpdation skipped).");
                }
                
                // Create a ChangeMetaData with default values (not undo/redo)
                var changeMetaData = new ChangeMetaData
                {
                    IsUndo = false,
                    IsRedo = false
                };
                
                // Use the same debouncing logic as OnModelChanged
                const int debounceMs = 1000;

                InputOutput.Log($"Triggering model synchronization with debounceMs={debounceMs}");

                // Takes the same debounced path as OnModelChanged with non-undo metadata, so
                // Cymevio refreshes only if uids are pending; unlike OnModelChanged, this path
                // does not set SyncingWithBackendFlag before queuing.
                SessionManager.Debouncer.DebounceAsync(async (cancellationToken) =>
                {
                    await SynchronizeModelAndRefreshCymevio(cancellationToken, changeMetaData);
                }, debounceMs);
            }
            catch (Exception ex)
            {
                InputOutput.Log("Error in TriggerModelSynchronization: " + ex.Message);
                InputOutput.Log("Stack trace: " + ex.StackTrace);
            }
        }

    }
}
