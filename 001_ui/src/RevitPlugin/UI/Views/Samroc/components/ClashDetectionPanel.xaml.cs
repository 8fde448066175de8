/*
 * Lists clash pairs found by the Cymevio engine and lets the user promote them to the main Samroc
 * list, reject them, or navigate to them in Revit. Element change events go into a shared tracker.
 * A refresh pushes the buffered changes into the engine, runs detection on a worker thread, and
 * rebuilds the raw rows on the UI thread. It then reconciles every main-list row's status against
 * the new hits, computes "new clash" suggestions against a first-run baseline, and filters what
 * the grid shows. Shared GlobalData (engine, filter, clash ledger) is read and written under
 * GlobalData.Gate. A one-permit semaphore keeps refreshes from overlapping.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Cymevio.Core.Api;
using Cymevio.Core.DTO;
using DataStructure.Calvefen;
using HtmlAgilityPack;
using Newtonsoft.Json;
using RevitPlugin.commands;
using RevitPlugin.UI.Views.Samroc.helpers;
using RevitPlugin.UI.Views.Samroc.ElementEventArgs;
using RevitPlugin.UI.Views.Samroc.EventHandlers;
using RevitPlugin.UI.Views.Samroc.models;
using RevitPlugin_Solvivo_rest.UI.Views.Wizard;
using Run;
using static RevitPlugin.UI.Views.Samroc.helpers.HubarocHelpers;


namespace RevitPlugin.UI.Views.Samroc.components
{
    public partial class ClashDetectionPanel : UserControl
    {
        /// <summary>
        /// Supplies the UiApplication and HubarocTree used for tree resolution, ultimate-parent
        /// lookups and the active document. It binds two-way by default, and the trailing true in
        /// the metadata only prohibits animation. Without a session manager, UpdateSamrocRows skips
        /// reconciliation and ultimate-parent lookups fall back to the "-1" sentinel.
        /// </summary>
        public static readonly DependencyProperty SessionManagerProperty = DependencyProperty.Register(nameof(SessionManager), typeof(HubarocSessionManager), typeof(ClashDetectionPanel), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(OnSessionManagerChanged), null, true));

        public HubarocSessionManager SessionManager
        {
            get => (HubarocSessionManager)GetValue(SessionManagerProperty);
            set => SetValue(SessionManagerProperty, value);
        }

        /// <summary>
        /// Also raises PropertyChanged so bindings that listen through INotifyPropertyChanged see
        /// the new value. The log line uses null-propagation, so a missing manager or socket is
        /// logged as "null" rather than throwing.
        /// </summary>
        private static void OnSessionManagerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ClashDetectionPanel panel) return;
            panel.OnPropertyChanged(nameof(panel.SessionManager));
            InputOutput.Log($"ClashDetectionPanel SessionManager changed: {panel.SessionManager?.Ws?.State.ToString() ?? "null"}");
        }

        /// <summary>
        /// Holds the ids of elements created to highlight the last navigated clash.
        /// NavigateToClashPair copies and clears it without a null check, so it must be bound to a
        /// collection before navigation is used.
        /// </summary>
        public ObservableCollection<ElementId> HighlightedElements { get => (ObservableCollection<ElementId>)GetValue(HighlightedElementsProperty); set => SetValue(HighlightedElementsProperty, value); }

        public static readonly DependencyProperty HighlightedElementsProperty = DependencyProperty.Register(nameof(HighlightedElements), typeof(ObservableCollection<ElementId>), typeof(ClashDetectionPanel), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, onHighlightedElementsChanged, null, true));

        /// <summary>
        /// Change callback for HighlightedElements: re-raises PropertyChanged and logs the new
        /// count, with 0 for a null collection.
        /// </summary>
        private static void onHighlightedElementsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ClashDetectionPanel panel) return;
            panel.OnPropertyChanged(nameof(panel.HighlightedElements));
            InputOutput.Log($"Highlighted Elements changed: {panel.HighlightedElements?.Count ?? 0}");
        }

        /// <summary>
        /// Taken from HubarocHelpers rather than created per panel, so buffered element changes are
        /// kept in one shared place. Ids are recorded by the event handlers below and consumed by
        /// snapshot and acknowledge calls in ApplyElementUpdatesToCymevioEngine.
        /// </summary>
        private readonly BufferedElementChangeTracker _elementChangeTracker;
        /// <summary>
        /// One permit. RefreshCymevioClashesAsync tries it with a zero timeout, so a refresh
        /// requested while another runs is dropped, not queued. The permit is only released after
        /// UpdateSamrocRows finishes on the dispatcher.
        /// </summary>
        private readonly SemaphoreSlim _refreshGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// These two flags make subscription and window hooking idempotent, because Loaded can fire
        /// again when the control is re-added to the visual tree, for example on tab switches.
        /// </summary>
        private bool _eventsSubscribed;
        private bool _windowClosedHooked;
        /// <summary>
        /// Canonical pairs from the first loaded detection result, null until captured. Once set,
        /// it is not replaced, and any pair in it is never offered as a new-clash suggestion.
        /// </summary>
        private HashSet<(string Uid1, string Uid2)>? _firstRunCymevioCanonicalPairs;
        /// <summary>
        /// Becomes true only after RefreshClashes has filled CymevioClashRows. Both baseline
        /// captures require it, so a refresh that never produced rows cannot freeze an empty
        /// baseline.
        /// </summary>
        private bool _cymevioRowsLoaded;

        /// <summary>
        /// Raised just before detection starts and after element updates were pushed to the engine.
        /// </summary>
        public event EventHandler<ClashRefreshEventArgs>? ClashRefreshRequested;
        /// <summary>
        /// Raised on the UI thread once a refresh ends. ClashCount is the raw row count before
        /// UpdateSamrocRows removes rows already on the main list.
        /// </summary>
        public event EventHandler<ClashRefreshCompletedEventArgs>? ClashRefreshCompleted;
        public event EventHandler<ClashNavigationEventArgs>? NavigateToClash;
        public event EventHandler<ElementCreatedEventArgs>? ElementCreated;
        public event EventHandler<ElementModifiedEventArgs>? ElementModified;
        public event EventHandler<ElementDeletedEventArgs>? ElementDeleted;

        /// <summary>
        /// InitializeComponent runs first so named controls such as CymevioClashDataGrid exist.
        /// Assigning CymevioClashRows fires its change callback, which re-filters and may create
        /// DisplayClashRows. The next line then installs a fresh empty display collection. Event
        /// wiring waits for Loaded, because the host window is not known yet.
        /// </summary>
        public ClashDetectionPanel()
        {
            InitializeComponent();
            EnsureCymevioClashRows();
            DisplayClashRows = new ObservableCollection<IClashRow>();
            _elementChangeTracker = HubarocHelpers.ElementChangeTracker;
            Loaded += ClashDetectionPanel_Loaded;
        }

        private void ClashDetectionPanel_Loaded(object sender, RoutedEventArgs e)
        {
            // Subscribing before the catch-up refresh means a results event that arrives while the
            // catch-up runs still triggers its own refresh.
            SubscribeEvents();
            // The handlers hang off static members, so without unhooking on window close those
            // sources would keep this panel reachable and keep calling into it.
            HookWindowClosedOnce();
            TriggerCatchupRefreshIfResultsAvailable();
        }

        /// <summary>
        /// If Cymevio results were already computed before this panel was loaded (e.g. tab switch),
        /// trigger an immediate refresh so baseline, Samroc rows and display are populated.
        /// </summary>
        private void TriggerCatchupRefreshIfResultsAvailable()
        {
            // Both flags are read inside one lock so "engine exists" and "not processing" come
            // from the same moment. Results count as ready only when an engine is present and
            // idle.
            bool resultsReady;
            lock (GlobalData.Gate)
            {
                resultsReady = GlobalData.CymevioEngineInstance != null && !GlobalData.CymevioIsProcessing;
            }
            if (resultsReady)
            {
                InputOutput.Log("ClashDetectionPanel: Cymevio results already available on load — triggering catchup refresh.");
                // The task is discarded. If a refresh already holds the gate, this request is
                // logged and skipped.
                _ = RefreshCymevioClashesAsync("cymevio-results-catchup");
            }
        }

        private void HookWindowClosedOnce()
        {
            // When the panel is not yet inside a Window, GetWindow returns null and the flag stays
            // false, so the next Loaded tries again.
            if (_windowClosedHooked)
                return;

            Window? window = Window.GetWindow(this);
            if (window == null)
                return;

            window.Closed += HostWindow_Closed;
            _windowClosedHooked = true;
        }

        /// <summary>
        /// Detaches itself from the closing window and clears the flag so a later host can be
        /// hooked. Static events are unsubscribed even when the sender is not a Window.
        /// </summary>
        private void HostWindow_Closed(object? sender, EventArgs e)
        {
            if (sender is Window window)
            {
                window.Closed -= HostWindow_Closed;
                _windowClosedHooked = false;
            }
            UnsubscribeEvents();
        }

        /// <summary>
        /// All six sources are static members, so each += must be matched by the -= in
        /// UnsubscribeEvents. The flag stops double subscription, which would run every handler
        /// twice.
        /// </summary>
        private void SubscribeEvents()
        {
            if (_eventsSubscribed)
                return;

            ElementChangeNotifier.ElementModified += OnElementModified;
            ElementChangeNotifier.ElementCreated += OnElementCreated;
            ElementChangeNotifier.ElementDeleted += OnElementDeleted;
            CymevioMonitor.CymevioStartEventHandler += OnCymevioStart;
            GlobalData.CymevioClashResultsUpdated += OnCymevioClashResultsUpdated;
            ErrorLogStore.ErrorLogUpdated += OnErrorLogUpdated;
            _eventsSubscribed = true;
        }

        private void UnsubscribeEvents()
        {
            if (!_eventsSubscribed)
                return;

            ElementChangeNotifier.ElementModified -= OnElementModified;
            ElementChangeNotifier.ElementCreated -= OnElementCreated;
            ElementChangeNotifier.ElementDeleted -= OnElementDeleted;
            CymevioMonitor.CymevioStartEventHandler -= OnCymevioStart;
            GlobalData.CymevioClashResultsUpdated -= OnCymevioClashResultsUpdated;
            ErrorLogStore.ErrorLogUpdated -= OnErrorLogUpdated;
            _eventsSubscribed = false;
        }

        /// <summary>
        /// These three handlers only record the ids. The engine learns about the changes at the
        /// next refresh, through ApplyElementUpdatesToCymevioEngine.
        /// </summary>
        private void OnElementCreated(object? sender, ElementCreatedEventArgs e)
        {
            _elementChangeTracker.RecordCreated(e.ElementIds);
        }

        private void OnElementModified(object? sender, ElementModifiedEventArgs e)
        {
            _elementChangeTracker.RecordModified(e.ElementIds);
        }

        private void OnElementDeleted(object? sender, ElementDeletedEventArgs e)
        {
            _elementChangeTracker.RecordDeleted(e.ElementIds);
        }

        /// <summary>
        /// Raw detections from the latest run, minus rejected pairs. UpdateSamrocRows later removes
        /// pairs already on the main list. Only assigning a new collection triggers re-filtering,
        /// so code that edits the collection in place calls UpdateDisplayClashRows itself.
        /// </summary>
        public ObservableCollection<CymevioClashRow> CymevioClashRows { get => (ObservableCollection<CymevioClashRow>)GetValue(CymevioClashRowsProperty); set => SetValue(CymevioClashRowsProperty, value); }

        public static readonly DependencyProperty CymevioClashRowsProperty = DependencyProperty.Register(nameof(CymevioClashRows), typeof(ObservableCollection<CymevioClashRow>), typeof(ClashDetectionPanel), new PropertyMetadata(null, OnCymevioClashRowsChanged));

        private static void OnCymevioClashRowsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as ClashDetectionPanel)?.UpdateDisplayClashRows();
        }

        /// <summary>
        /// Suggestions rebuilt by UpdateSamrocRows: detections absent from the first-run baseline
        /// and from the main list, tagged as caused by the algorithm or by a deletion.
        /// </summary>
        public ObservableCollection<NewClashRow> NewClashRows { get => (ObservableCollection<NewClashRow>)GetValue(NewClashRowsProperty); set => SetValue(NewClashRowsProperty, value); }

        public static readonly DependencyProperty NewClashRowsProperty = DependencyProperty.Register(nameof(NewClashRows), typeof(ObservableCollection<NewClashRow>), typeof(ClashDetectionPanel), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(OnNewClashRowsChanged), null, true));

        /// <summary>
        /// On replacement it raises PropertyChanged, logs the count (0 when null) and re-filters
        /// the grid. Clear and Add on the same instance do not reach this callback.
        /// </summary>
        private static void OnNewClashRowsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ClashDetectionPanel? panel = d as ClashDetectionPanel;
            panel?.OnPropertyChanged(nameof(NewClashRows));
            InputOutput.Log($"ClashDetectionPanel NewClashRows changed: {panel?.NewClashRows?.Count ?? 0}");
            panel?.UpdateDisplayClashRows();
        }

        /// <summary>
        /// Refresh progress and failure messages overwrite the default text, and
        /// UpdateDisplayClashRows replaces it with a count message.
        /// </summary>
        public string StatusText { get => (string)GetValue(StatusTextProperty); set => SetValue(StatusTextProperty, value); }

        public static readonly DependencyProperty StatusTextProperty = DependencyProperty.Register(nameof(StatusText), typeof(string), typeof(ClashDetectionPanel), new PropertyMetadata("KlashBIM clashes are not available yet."));

        /// <summary>
        /// Defaults to true. True shows NewClashRows, false shows all of CymevioClashRows. It also
        /// decides whether ShouldHideClash compares error-log entries by ultimate parents.
        /// </summary>
        public bool ShowNewClashesOnly { get => (bool)GetValue(ShowNewClashesOnlyProperty); set => SetValue(ShowNewClashesOnlyProperty, value); }

        public static readonly DependencyProperty ShowNewClashesOnlyProperty = DependencyProperty.Register(nameof(ShowNewClashesOnly), typeof(bool), typeof(ClashDetectionPanel), new PropertyMetadata(true, OnShowNewClashesOnlyChanged));

        private static void OnShowNewClashesOnlyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as ClashDetectionPanel)?.UpdateDisplayClashRows();
        }

        /// <summary>
        /// Defaults to true. When false, only remembered hidden-deleted pairs are hidden. When
        /// true, same-parent split pairs and pairs named by a deleted-element error entry are
        /// hidden as well.
        /// </summary>
        public bool HideErrorClashesFilter
        {
            get => (bool)GetValue(HideErrorClashesFilterProperty);
            set => SetValue(HideErrorClashesFilterProperty, value);
        }

        public static readonly DependencyProperty HideErrorClashesFilterProperty = DependencyProperty.Register(nameof(HideErrorClashesFilter), typeof(bool), typeof(ClashDetectionPanel), new PropertyMetadata(true, OnHideErrorClashesFilterChanged));

        private static void OnHideErrorClashesFilterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as ClashDetectionPanel)?.UpdateDisplayClashRows();
        }

        /// <summary>
        /// The collection bound to the grid. UpdateDisplayClashRows clears and refills this same
        /// instance, so the binding keeps its reference.
        /// </summary>
        public ObservableCollection<IClashRow> DisplayClashRows { get => (ObservableCollection<IClashRow>)GetValue(DisplayClashRowsProperty); set => SetValue(DisplayClashRowsProperty, value); }

        public static readonly DependencyProperty DisplayClashRowsProperty = DependencyProperty.Register(nameof(DisplayClashRows), typeof(ObservableCollection<IClashRow>), typeof(ClashDetectionPanel), new PropertyMetadata(null));

        /// <summary>
        /// Always equals the number of rows currently displayed. It is two-way so a parent view can
        /// bind to it.
        /// </summary>
        public int UnresolvedClashCount
        {
            get => (int)GetValue(UnresolvedClashCountProperty);
            set => SetValue(UnresolvedClashCountProperty, value);
        }

        public static readonly DependencyProperty UnresolvedClashCountProperty = DependencyProperty.Register(nameof(UnresolvedClashCount), typeof(int), typeof(ClashDetectionPanel), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Rebuilds the grid from the source the toggle selects. MarkManualStatus runs first so
        /// status changes and the rewritten clash ledger are in place before the active-pair
        /// snapshot reads them. A row is shown unless it is rejected, hidden by ShouldHideClash, or
        /// its pair already exists on the main list or ledger. For example, suggestion ("a","B") is
        /// dropped when a main row holds ("b","A"), because uid keys are uppercased. Exceptions are
        /// logged to the debug output and rethrown to the caller.
        /// </summary>
        private void UpdateDisplayClashRows()
        {
            try
            {
                MarkManualStatus();
                List<DeletedElementErrorLogEntry> errorLogEntries = GetDeletedElementErrorLogEntries();

                if (DisplayClashRows == null)
                    DisplayClashRows = new ObservableCollection<IClashRow>();

                // Snapshot active SAMROC rows (ground truth for "already on the list").
                HashSet<(string Uid1, string Uid2)> activeClashUidPairs = new();
                HashSet<(long ElementId1, long ElementId2)> activeClashElementIdPairs = new();
                // Takes uid pairs from main rows and the ledger, and element-id pairs from main
                // rows only.
                CollectActiveClashPairs(activeClashUidPairs, activeClashElementIdPairs);

                // Clearing the existing instance before refilling means an exception mid-loop
                // leaves a partly filled grid, not the previous contents.
                DisplayClashRows.Clear();

                if (ShowNewClashesOnly)
                {
                    if (NewClashRows != null)
                    {
                        foreach (NewClashRow row in NewClashRows)
                        {
                            if (IsRejectedClash(row) || ShouldHideClash(row, errorLogEntries))
                                continue;
                            if (IsAlreadyOnActiveClashList(row.Element1Uid, row.Element2Uid, row.Element1Id, row.Element2Id, activeClashUidPairs, activeClashElementIdPairs))
                                continue;

                            DisplayClashRows.Add(row);
                        }
                    }
                }
                else if (CymevioClashRows != null)
                {
                    foreach (CymevioClashRow row in CymevioClashRows)
                    {
                        if (IsRejectedClash(row) || ShouldHideClash(row, errorLogEntries))
                            continue;
                        if (IsAlreadyOnActiveClashList(row.Element1Uid, row.Element2Uid, row.Element1Id, row.Element2Id, activeClashUidPairs, activeClashElementIdPairs))
                            continue;

                        DisplayClashRows.Add(row);
                    }
                }

                // The message depends only on the mode and the final count; the ones hidden by the
                // filters are not reported.
                if (ShowNewClashesOnly)
                {
                    StatusText = DisplayClashRows.Count > 0
                        ? $"New clashes: {DisplayClashRows.Count}"
                        : "No new clashes.";
                }
                else
                {
                    StatusText = DisplayClashRows.Count > 0
                        ? $"KlashBIM clashes: {DisplayClashRows.Count}"
                        : "No clashes found.";
                }
                UnresolvedClashCount = DisplayClashRows?.Count ?? 0;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error updating display clash rows: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Collect all clashes from both sources:
        /// - SamrocRows: every row on the list, regardless of status
        /// - clashFile: every clash recorded in the clash ledger
        ///
        /// Both use canonical ordered pairs for comparison with suggestion rows.
        /// </summary>
        private void CollectActiveClashPairs(HashSet<(string Uid1, string Uid2)> uidPairs, HashSet<(long ElementId1, long ElementId2)> elementIdPairs)
        {
            // From SamrocRows: catch EVERY row that has been added/processed, not just IsRan.
            if (SamrocRows != null)
            {
                // Null rows are skipped. A uid pair is recorded only when both uids are non-blank,
                // and an id pair only when both ids are non-zero, so half-known rows never match
                // everything.
                foreach (CalvefenMainRow row in SamrocRows)
                {
                    if (row == null)
                        continue;

                    if (!string.IsNullOrWhiteSpace(row.Element1UID) && !string.IsNullOrWhiteSpace(row.Element2UID))
                        uidPairs.Add(CanonicalUidKey(row.Element1UID, row.Element2UID));

                    if (row.element1Id != 0 && row.element2Id != 0)
                        elementIdPairs.Add(CanonicalElementIdPair(row.element1Id, row.element2Id));
                }
            }

            // From clashFile: every clash recorded in the clash ledger.
            List<(string Element1, string Element2, StatusOption Status, bool IsRan)>? clashFileSnapshot = null;
            // The ledger is copied under the lock and walked outside it, so other threads can
            // update it meanwhile. The ledger only contributes uid pairs, and its status and IsRan
            // fields are ignored here.
            lock (GlobalData.Gate)
            {
                clashFileSnapshot = GlobalData.clashFile?.ToList();
            }

            if (clashFileSnapshot != null)
            {
                foreach ((string element1, string element2, StatusOption _, bool _) in clashFileSnapshot)
                {
                    if (string.IsNullOrWhiteSpace(element1) || string.IsNullOrWhiteSpace(element2))
                        continue;
                    uidPairs.Add(CanonicalUidKey(element1, element2));
                }
            }
        }

        /// <summary>
        /// Matches by uid pair first, ignoring order and case through CanonicalUidKey, then falls
        /// back to element ids. Blank uids and zero ids never count as a match. Example: a row with
        /// blank uids and ids 12 and 7 is canonicalised to (7, 12) and matches a main row stored
        /// with ids 12 and 7.
        /// </summary>
        private static bool IsAlreadyOnActiveClashList(
            string? uid1, string? uid2,
            long elementId1, long elementId2,
            HashSet<(string Uid1, string Uid2)> uidPairs,
            HashSet<(long ElementId1, long ElementId2)> elementIdPairs)
        {
            if (!string.IsNullOrWhiteSpace(uid1) &&
                !string.IsNullOrWhiteSpace(uid2) &&
                uidPairs != null &&
                uidPairs.Contains(CanonicalUidKey(uid1, uid2)))
            {
                return true;
            }

            if (elementId1 != 0 &&
                elementId2 != 0 &&
                elementIdPairs != null &&
                elementIdPairs.Contains(CanonicalElementIdPair(elementId1, elementId2)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Ordering is delegated to HubarocHelpers.CanonicalClashPair. Both halves are then
        /// uppercased, which makes every lookup in the active-pair sets case-insensitive.
        /// </summary>
        private static (string Uid1, string Uid2) CanonicalUidKey(string uid1, string uid2)
        {
            var canonical = RevitPlugin.UI.Views.Samroc.helpers.HubarocHelpers.CanonicalClashPair(uid1, uid2);
            return (canonical.Item1.ToUpperInvariant(), canonical.Item2.ToUpperInvariant());
        }

        /// <summary>
        /// Example: (42, 7) becomes (7, 42). Equal ids keep their order, so (5, 5) stays (5, 5).
        /// </summary>
        private static (long A, long B) CanonicalElementIdPair(long a, long b)
        {
            return a <= b ? (a, b) : (b, a);
        }

        /// <summary>
        /// Public, and also run at the start of every display update. Only UnResolved rows whose
        /// two uids are both immovable switch to Manual, and other statuses are left alone. The
        /// ledger is then replaced, under Gate, by the upsert of a snapshot of all main rows.
        /// </summary>
        public void MarkManualStatus()
        {
            if (SamrocRows == null)
                return;

            foreach (CalvefenMainRow row in SamrocRows)
            {
                var uid1 = row.Element1UID;
                var uid2 = row.Element2UID;

                // Re check for immovable status if the Importance you set has been decreased!
                if (row != null && row.StatusCurrent?.Value == Status.UnResolved && IsImmovable(uid1) && IsImmovable(uid2))
                {
                    row.StatusCurrent = FindStatusOption(Status.Manual);
                }
            }

            lock (GlobalData.Gate)
            {
                GlobalData.clashFile = UpsertClashStatuses(GlobalData.clashFile, SnapshotClashRows(SamrocRows));
            }
        }

        /// <summary>
        /// Picks the status for a main row whose pair is still detected. Resolved and anything
        /// unrecognised or null become UnResolved. NewClash survives only until the row has been
        /// run. Approved and Manual are kept. A null row yields UnResolved.
        /// </summary>
        private static StatusOption GetStatusForActiveClash(CalvefenMainRow row)
        {
            if (row == null)
                return FindStatusOption(Status.UnResolved);

            var currentStatus = row.StatusCurrent?.Value ?? Status.UnResolved;
            switch (currentStatus)
            {
                case Status.Resolved:
                    // Resolved rows that reappear must move to unresolved (red)
                    return FindStatusOption(Status.UnResolved);
                case Status.NewClash:
                    // Explicitly-added clashes should only reset to NewClash before the first run.
                    if (!row.IsRan)
                        return FindStatusOption(Status.NewClash);
                    return FindStatusOption(Status.UnResolved);
                case Status.Approved:
                    // Keep approved status even if clash remains visible
                    return FindStatusOption(Status.Approved);
                case Status.Manual:
                    // Keep manual status
                    return FindStatusOption(Status.Manual);
                default:
                    return FindStatusOption(Status.UnResolved);
            }
        }

        /// <summary>
        /// The error log can change off the UI thread. Work is marshalled because
        /// UpdateDisplayClashRows sets dependency properties and edits bound collections.
        /// </summary>
        private void OnErrorLogUpdated(object? sender, ErrorLogUpdatedEventArgs e)
        {
            if (Dispatcher.CheckAccess())
            {
                UpdateDisplayClashRows();
                return;
            }

            _ = Dispatcher.InvokeAsync(UpdateDisplayClashRows);
        }

        /// <summary>
        /// Only the entries the store reports as visible take part in hiding.
        /// </summary>
        private List<DeletedElementErrorLogEntry> GetDeletedElementErrorLogEntries()
        {
            return ErrorLogStore.GetVisibleEntries();
        }

        private Autodesk.Revit.UI.UIDocument? TryGetUiDoc()
        {
            return SessionManager?.UiApplication?.ActiveUIDocument;
        }

        /// <summary>
        /// Checks run in a fixed order. A remembered hidden-deleted pair is always hidden, even
        /// with the filter off. With the filter on, blank uids are never hidden. Next come
        /// same-parent split pairs, then error entries naming both raw uids. In new-only mode,
        /// error entries naming both ultimate parents also hide the row, so a clash between
        /// children of a deleted element's neighbours disappears too.
        /// </summary>
        private bool ShouldHideClash(IClashRow row, List<DeletedElementErrorLogEntry>? errorLogEntries)
        {
            if (row != null && RevitPlugin.UI.Views.Samroc.helpers.HubarocHelpers.IsHiddenDeletedPair(row.Element1Uid, row.Element2Uid))
                return true;

            if (!HideErrorClashesFilter || row == null)
                return false;

            string rawUid1 = row.Element1Uid;
            string rawUid2 = row.Element2Uid;

            if (string.IsNullOrWhiteSpace(rawUid1) || string.IsNullOrWhiteSpace(rawUid2))
                return false;

            string ultimateParent1 = GetUltimateParentOrDefault(rawUid1);
            string ultimateParent2 = GetUltimateParentOrDefault(rawUid2);

            if (ShouldHideSameParentSplitClash(rawUid1, rawUid2, ultimateParent1, ultimateParent2))
                return true;

            foreach (DeletedElementErrorLogEntry errorRow in errorLogEntries ?? Enumerable.Empty<DeletedElementErrorLogEntry>())
            {
                if (DeletedElementErrorLogRowInvolvesBoth(errorRow, rawUid1, rawUid2))
                    return true;

                if (ShowNewClashesOnly && DeletedElementErrorLogRowInvolvesBoth(errorRow, ultimateParent1, ultimateParent2))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns "-1" when the uid is blank or no tree is available.
        /// ShouldHideSameParentSplitClash treats "-1" as unknown and never hides on it.
        /// </summary>
        private string GetUltimateParentOrDefault(string elementUid)
        {
            if (string.IsNullOrWhiteSpace(elementUid) || SessionManager?.HubarocTree == null)
                return "-1";

            return SessionManager.HubarocTree.GetUltimateParent(elementUid);
        }

        /// <summary>
        /// Hides a pair whose two uids differ but resolve to the same ultimate parent
        /// (case-insensitive), unless both uids are that parent themselves. Example: parent P with
        /// children C1 and C2. (C1, C2) is hidden, (P, C1) is hidden because C1 is not the parent,
        /// and (P, P) is kept because the uids are equal.
        /// </summary>
        private static bool ShouldHideSameParentSplitClash(string rawUid1, string rawUid2, string ultimateParent1, string ultimateParent2)
        {
            if (string.IsNullOrWhiteSpace(ultimateParent1)
                || string.IsNullOrWhiteSpace(ultimateParent2)
                || ultimateParent1 == "-1"
                || ultimateParent2 == "-1"
                || !string.Equals(ultimateParent1, ultimateParent2, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return !string.Equals(rawUid1, rawUid2, StringComparison.OrdinalIgnoreCase)
                && (!string.Equals(rawUid1, ultimateParent1, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(rawUid2, ultimateParent2, StringComparison.OrdinalIgnoreCase));
        }

        private static bool DeletedElementErrorLogRowInvolvesBoth(DeletedElementErrorLogEntry errorRow, string uid1, string uid2)
        {
            return ErrorLogRowContainsUid(errorRow, uid1, uid2);
        }

        /// <summary>
        /// Looks at the deleted element plus the first two connected elements only. Both uids must
        /// appear there, compared ordinally and case-sensitively. Blank uids, null rows, or entries
        /// with fewer than two connected elements never match. Any exception is treated as no
        /// match.
        /// </summary>
        private static bool ErrorLogRowContainsUid(DeletedElementErrorLogEntry errorRow, string uid1, string uid2)
        {
            try
            {
                if (string.IsNullOrEmpty(uid1) || string.IsNullOrEmpty(uid2))
                    return false;
                if (errorRow == null || errorRow.ConnectedElements == null || errorRow.ConnectedElements.Count < 2 || errorRow.DeletedElement == null)
                    return false;
                var uids = new List<string> { errorRow.DeletedElement, errorRow.ConnectedElements[0], errorRow.ConnectedElements[1] };
                return uids.Contains(uid1) && uids.Contains(uid2);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// async void is needed for the event signature. RefreshCymevioClashesAsync catches
        /// failures of the refresh itself and reports them through StatusText and
        /// ClashRefreshCompleted.
        /// </summary>
        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await RefreshCymevioClashesAsync("manual");
        }

        /// <summary>
        /// The start notification may come from a non-UI thread. The marshalled path wraps the
        /// refresh in a try/catch so a failure is logged instead of escaping the dispatcher
        /// callback.
        /// </summary>
        private void OnCymevioStart(object sender, RevitPlugin.UI.Views.Samroc.EventHandlers.CymevioStartEventArgs e)
        {
            if (Dispatcher.CheckAccess())
            {
                _ = RefreshCymevioClashesAsync("resolve");
                return;
            }

            _ = Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    await RefreshCymevioClashesAsync("resolve");
                }
                catch (Exception ex)
                {
                    InputOutput.Log($"OnCymevioStart: clash refresh failed: {ex.Message}");
                }
            });
        }

        private void OnCymevioClashResultsUpdated(object? sender, CymevioClashResultsEventArgs e)
        {
            // Failed results are ignored. On success, e.Clashes is only used for the log, and the
            // refresh runs detection again through the engine.
            if (!e.Success)
            {
                InputOutput.Log("CymevioClashResultsUpdated: skipping refresh — result was not successful.");
                return;
            }

            if (Dispatcher.CheckAccess())
            {
                InputOutput.Log($"Triggered by cymevio clash results updated. CymevioClashResultsUpdated: {e.Clashes.Count} clashes found.");
                _ = RefreshCymevioClashesAsync("cymevio-results");
                return;
            }

            _ = Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    InputOutput.Log($"Triggered by cymevio clash results updated. CymevioClashResultsUpdated: {e.Clashes.Count} clashes found.");
                    await RefreshCymevioClashesAsync("cymevio-results");
                }
                catch (Exception ex)
                {
                    InputOutput.Log($"OnCymevioClashResultsUpdated: clash refresh failed: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Must start on the UI thread, because it sets StatusText and applies engine updates
        /// before the first await. After Task.Run with ConfigureAwait(false) the code may continue
        /// on a pool thread, which is why completion goes back through the dispatcher. Errors from
        /// any step before that are caught and reported instead of thrown. The gate is released
        /// inside the dispatcher callback, so a new refresh cannot start until UpdateSamrocRows has
        /// reconciled the main list.
        /// </summary>
        public async Task RefreshCymevioClashesAsync(string source)
        {
            if (!await _refreshGate.WaitAsync(0))
            {
                InputOutput.Log($"Refresh skipped ({source}) because a refresh is already running.");
                return;
            }

            bool success = false;
            Exception? refreshError = null;

            try
            {
                EnsureCymevioClashRows();

                StatusText = "Simulating geometry for clash detection...";

                // Runs under GlobalData.Gate on the calling thread, so the engine sees created,
                // modified and deleted elements before detection starts.
                ApplyElementUpdatesToCymevioEngine();

                StatusText = "Simulated geometry and now detecting clashes...";


                InputOutput.Log($"Clash refresh requested from {source}");
                ClashRefreshRequested?.Invoke(this, new ClashRefreshEventArgs());

                // Detection runs on the thread pool. RefreshClashes itself blocks on
                // Dispatcher.Invoke to fill the rows, so the UI thread must not be waiting on this
                // task.
                int clashCount = await Task.Run(() => RefreshClashes()).ConfigureAwait(false);

                InputOutput.Log($"Clash refresh completed from {source}. Found {clashCount} clashes.");
                success = true;
            }
            catch (Exception ex)
            {
                refreshError = ex;
                InputOutput.Log($"Error during clash refresh ({source}): {ex.Message}");
            }

            await Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    if (success)
                    {
                        ClashRefreshCompleted?.Invoke(this, new ClashRefreshCompletedEventArgs
                        {
                            Success = true,
                            ClashCount = CymevioClashRows?.Count ?? 0,
                            ErrorMessage = null
                        });
                    }
                    else
                    {
                        StatusText = $"Clash refresh failed: {refreshError?.Message}";
                        ClashRefreshCompleted?.Invoke(this, new ClashRefreshCompletedEventArgs
                        {
                            Success = false,
                            ClashCount = 0,
                            ErrorMessage = refreshError?.Message
                        });
                    }

                    // The baseline is captured from CymevioClashRows as RefreshClashes left them:
                    // rejected pairs are out, but pairs already on the main list are still in,
                    // because UpdateSamrocRows has not removed them yet. Rows with a blank uid are
                    // skipped. Because this usually runs before UpdateSamrocRows, the baseline
                    // branch inside that method is normally not taken.
                    if (_cymevioRowsLoaded && _firstRunCymevioCanonicalPairs == null)
                    {
                        _firstRunCymevioCanonicalPairs = new HashSet<(string Uid1, string Uid2)>(
                            CymevioClashRows?.Where(c => !string.IsNullOrWhiteSpace(c.Element1Uid) && !string.IsNullOrWhiteSpace(c.Element2Uid))
                                .Select(c => CanonicalPair(c.Element1Uid, c.Element2Uid)) ?? Enumerable.Empty<(string, string)>());
                        InputOutput.Log($"First-run baseline captured from initial panel refresh: {_firstRunCymevioCanonicalPairs.Count} pairs.");
                    }

                    InputOutput.Log($"Updating SamrocRows clashes");
                    // Runs even after a failed refresh, reconciling the main list against whatever
                    // CymevioClashRows still holds.
                    UpdateSamrocRows();
                }
                finally
                {
                    _refreshGate.Release();
                }
            });
        }

        /// <summary>
        /// The tracker is snapshotted before taking the lock. Without an engine it returns without
        /// acknowledging anything, so every change stays buffered for the next refresh. Created or
        /// modified uids whose element data the engine cannot produce are not acknowledged and are
        /// retried later. Example: three created uids, one without data: the engine receives two,
        /// and only those two are acknowledged. Deletions are passed through and acknowledged in
        /// full.
        /// </summary>
        private void ApplyElementUpdatesToCymevioEngine()
        {
            CymevioEngine? engine = null;
            List<string> createdElementIds = _elementChangeTracker.SnapshotCreated();
            List<string> modifiedElementIds = _elementChangeTracker.SnapshotModified();
            List<string> deletedElementIds = _elementChangeTracker.SnapshotDeleted();
            // Computed from the snapshots, not from what was applied, so the DSU is rebuilt even
            // when some updates are still waiting for a retry.
            bool geometryChanged = createdElementIds.Count > 0 || modifiedElementIds.Count > 0 || deletedElementIds.Count > 0;

            lock (GlobalData.Gate)
            {
                engine = GlobalData.CymevioEngineInstance;
                if (engine == null)
                {
                    InputOutput.Log("[Error] CymevioEngine instance not available for element updates.");
                    return;
                }

                if (createdElementIds.Count > 0)
                {
                    var createdElements = new List<ElementData>();
                    var processedCreatedUids = new List<string>();

                    foreach (var uid in createdElementIds)
                    {
                        var elementData = engine.GetElementData(uid);
                        if (elementData != null)
                        {
                            createdElements.Add(elementData);
                            processedCreatedUids.Add(uid);
                        }
                        else
                        {
                            InputOutput.Log($"[ApplyElementUpdatesToCymevioEngine] Created element pending retry: {uid}");
                        }
                    }

                    if (createdElements.Count > 0)
                        engine.ElementCreated(createdElements);

                    _elementChangeTracker.AcknowledgeCreated(processedCreatedUids);
                }

                if (modifiedElementIds.Count > 0)
                {
                    var modifiedElements = new List<ElementData>();
                    var processedModifiedUids = new List<string>();

                    foreach (var uid in modifiedElementIds)
                    {
                        var elementData = engine.GetElementData(uid);
                        if (elementData != null)
                        {
                            modifiedElements.Add(elementData);
                            processedModifiedUids.Add(uid);
                        }
                        else
                            InputOutput.Log($"[ApplyElementUpdatesToCymevioEngine] Modified element pending retry: {uid}");
                    }

                    if (modifiedElements.Count > 0)
                        engine.ElementUpdated(modifiedElements);

                    _elementChangeTracker.AcknowledgeModified(processedModifiedUids);
                }

                if (deletedElementIds.Count > 0)
                {
                    InputOutput.Log($"[ApplyElementUpdatesToCymevioEngine] Element deleted: {deletedElementIds.Count}");
                    engine.ElementDeleted(deletedElementIds);
                    _elementChangeTracker.AcknowledgeDeleted(deletedElementIds);
                }

                // Rebuild element-level DSU when geometry changed.
                if (geometryChanged)
                {
                    InputOutput.Log("[ApplyElementUpdatesToCymevioEngine] Rebuilding element DSU");
                    Command.RebuiltElementDsu();
                }
            }
        }

        #region Actual WORK

        /// <summary>
        /// Runs on a worker thread. The engine and a clone of the applied filter are read under
        /// Gate, so a filter change during detection does not affect this run. With a filter that
        /// has selections, elements must match either filter group and the result is then narrowed
        /// pair by pair. Otherwise the category selectors are used. The returned count includes
        /// rejected pairs that are left out of the rows.
        /// </summary>
        private int RefreshClashes()
        {
            try
            {
                CymevioEngine? engine;
                CymevioAppliedClashFilter? appliedFilter;
                lock (GlobalData.Gate)
                {
                    engine = GlobalData.CymevioEngineInstance;
                    appliedFilter = GlobalData.CymevioAppliedClashFilter?.Clone();
                }

                if (engine == null)
                {
                    InputOutput.Log("CymevioEngine instance not available for manual refresh.");
                    return 0;
                }

                InputOutput.Log("Starting manual Cymevio clash detection");

                Func<string, bool> elementSelector;
                Func<string, bool> relevantSelector;
                if (appliedFilter?.HasSelections == true)
                {
                    elementSelector = element => appliedFilter.MatchesEitherGroup(element);
                    relevantSelector = element => appliedFilter.MatchesEitherGroup(element);
                }
                else
                {
                    elementSelector = element => IsMEPCategoryElement(element);
                    relevantSelector = element => IsRelevantCategoryElement(element);
                }
                // A setting of zero or below falls back to 20 mm.
                double severityMm = GlobalData.CymevioClashSeverityMm > 0 ? GlobalData.CymevioClashSeverityMm : 20.0;
                var clashDetails = engine.CymevioClashInfoList(severityMm, elementSelector, relevantSelector);
                if (appliedFilter?.HasSelections == true)
                {
                    int before = clashDetails?.Count ?? 0;
                    clashDetails = FilterCymevioClashDetails(clashDetails, appliedFilter);
                    InputOutput.Log($"Applied CYMEVIO file/category settings to manual refresh: {before} -> {clashDetails.Count} clashes");
                }
                // Raw clashes keep each pair's orientation, so ("A","B") and ("B","A") would both
                // survive Distinct.
                List<(string Uid1, string Uid2)> rawClashes = BuildRawClashes(clashDetails);

                int clashCount = clashDetails?.Count ?? 0;

                // Invoke is synchronous, so the rows and GlobalData results are published before
                // the count is returned. The rows are cleared in place, which does not fire the
                // collection's change callback, so the grid is re-filtered later by
                // UpdateSamrocRows.
                Dispatcher.Invoke(() =>
                {
                    ObservableCollection<CymevioClashRow> rows = EnsureCymevioClashRows();
                    // GlobalData keeps the full detail list, rejected pairs included, while the
                    // rows below leave those pairs out.
                    GlobalData.CymevioClashDetails = clashDetails;
                    GlobalData.CymevioRawClashes = rawClashes;

                    rows.Clear();
                    foreach (var clash in clashDetails)
                    {
                        if (RevitPlugin.UI.Views.Samroc.helpers.HubarocHelpers.IsRejectedClashPair(clash.Element1Uid, clash.Element2Uid))
                            continue;
                        rows.Add(new CymevioClashRow
                        {
                            Element1Uid = clash.Element1Uid,
                            Element2Uid = clash.Element2Uid,
                            Element1Id = clash.Element1Id,
                            Element2Id = clash.Element2Id,
                            SeverityMm = clash.SeverityMm,
                            File1 = clash.File1,
                            File2 = clash.File2,
                            Category1 = clash.Category1,
                            Category2 = clash.Category2
                        });
                    }

                    _cymevioRowsLoaded = true;
                    InputOutput.Log($"Manual clash refresh UI updated with {rows.Count} clashes");
                });

                return clashCount;
            }
            catch (Exception ex)
            {
                InputOutput.Log($"Error in manual clash refresh: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// A null input gives an empty list. Without selections the input is copied unchanged.
        /// Otherwise only details accepted by MatchesPair remain.
        /// </summary>
        private static List<CymevioClashInfo> FilterCymevioClashDetails(
            IEnumerable<CymevioClashInfo> clashDetails,
            CymevioAppliedClashFilter appliedFilter)
        {
            if (clashDetails == null)
                return new List<CymevioClashInfo>();

            if (appliedFilter?.HasSelections != true)
                return clashDetails.ToList();

            return clashDetails
                .Where(appliedFilter.MatchesPair)
                .ToList();
        }

        /// <summary>
        /// Drops null entries and entries with a blank uid. Duplicates are removed by value
        /// equality of the ordered tuple. A null input gives an empty list.
        /// </summary>
        private static List<(string Uid1, string Uid2)> BuildRawClashes(IEnumerable<CymevioClashInfo> clashDetails)
        {
            return clashDetails?
                .Where(clash => clash != null && !string.IsNullOrWhiteSpace(clash.Element1Uid) && !string.IsNullOrWhiteSpace(clash.Element2Uid))
                .Select(clash => (clash.Element1Uid, clash.Element2Uid))
                .Distinct()
                .ToList()
                ?? new List<(string Uid1, string Uid2)>();
        }

        /// <summary>
        /// Assigning the collection when it was null fires OnCymevioClashRowsChanged, which
        /// re-filters the display. Later calls return the same instance.
        /// </summary>
        private ObservableCollection<CymevioClashRow> EnsureCymevioClashRows()
        {
            CymevioClashRows ??= new ObservableCollection<CymevioClashRow>();
            return CymevioClashRows;
        }

        /// <summary>
        /// Clicking a cell or a row button would otherwise make the grid scroll that element into
        /// view. Requests from inside a row, cell or button are marked handled so the viewport
        /// stays put, and other requests proceed.
        /// </summary>
        private void CymevioClashDataGrid_RequestBringIntoView(object? sender, RequestBringIntoViewEventArgs e)
        {
            DependencyObject? originalSource = e.OriginalSource as DependencyObject;
            if (originalSource == null)
                return;

            if (FindAncestor<DataGridRow>(originalSource) != null
                || FindAncestor<DataGridCell>(originalSource) != null
                || FindAncestor<Button>(originalSource) != null)
            {
                // Suppress child-driven auto-scroll so grid viewport remains stable.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Starts with the element itself. It follows visual parents first and falls back to
        /// logical parents for nodes outside the visual tree, including FrameworkContentElement
        /// such as inline text. It stops when neither kind of parent exists.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? start) where T : DependencyObject
        {
            DependencyObject? current = start;
            while (current != null)
            {
                if (current is T match)
                    return match;

                DependencyObject? parent = VisualTreeHelper.GetParent(current);
                if (parent != null)
                {
                    current = parent;
                    continue;
                }

                if (current is FrameworkElement visual)
                {
                    current = LogicalTreeHelper.GetParent(visual);
                    continue;
                }

                if (current is FrameworkContentElement content)
                {
                    current = LogicalTreeHelper.GetParent(content);
                    continue;
                }

                break;
            }

            return null;
        }

        private void NavigateButton_Click(object sender, RoutedEventArgs e)
        {
            // The row object travels in the button's Tag. External handlers are notified before
            // the panel's own navigation. Exceptions rethrown by NavigateToClashPair end up in the
            // warning dialog here.
            if (sender is Button button && button.Tag is IClashRow clashRow)
            {
                try
                {
                    InputOutput.Log($"Navigate to clash pair: {clashRow.Element1Id} <-> {clashRow.Element2Id}");

                    // Raise event for external handlers
                    NavigateToClash?.Invoke(this, new ClashNavigationEventArgs { ClashRow = clashRow });

                    // Also perform basic navigation
                    NavigateToClashPair(clashRow);
                }
                catch (Exception ex)
                {
                    InputOutput.Log($"Error navigating to clash pair: {ex.Message}");
                    MessageBox.Show($"Error navigating to clash pair: {ex.Message}", "Navigation Error",
                                   MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Used by the dependency-property callbacks so listeners of this event see bound
        /// collections being replaced.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// The main clash list, shared two-way with the owner. Its change callback only notifies
        /// and logs and does not re-filter the grid, so code that changes it also calls
        /// UpdateDisplayClashRows.
        /// </summary>
        public ObservableCollection<CalvefenMainRow> SamrocRows { get => (ObservableCollection<CalvefenMainRow>)GetValue(SamrocRowsProperty); set => SetValue(SamrocRowsProperty, value); }

        public static readonly DependencyProperty SamrocRowsProperty = DependencyProperty.Register(nameof(SamrocRows), typeof(ObservableCollection<CalvefenMainRow>), typeof(ClashDetectionPanel), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, onSamrocRowsChanged, null, true));

        private static void onSamrocRowsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ClashDetectionPanel panel) return;
            panel.OnPropertyChanged(nameof(panel.SamrocRows));
            InputOutput.Log($"CLASH DETECTION PANEL: Samroc Rows changed: {panel.SamrocRows?.Count ?? 0}");
        }

        private void AddToTableButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.Tag is not IClashRow clashRow)
                return;

            AddClashesToSamrocRows(new List<IClashRow> { clashRow });
        }

        /// <summary>
        /// Only selected items that implement IClashRow are taken, and anything else in the
        /// selection is ignored.
        /// </summary>
        private void AddSelectedButton_Click(object sender, RoutedEventArgs e)
        {
            if (CymevioClashDataGrid?.SelectedItems == null || CymevioClashDataGrid.SelectedItems.Count == 0)
            {
                MessageBox.Show("Select one or more clash rows first. You can use Ctrl+Click, Shift+Click, or Ctrl+A.",
                    "Add Selected",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var selectedRows = CymevioClashDataGrid.SelectedItems
                .OfType<IClashRow>()
                .ToList();

            AddClashesToSamrocRows(selectedRows);
        }

        /// <summary>
        /// For each clash, a main row with the same uids in either order, compared ordinally and
        /// case-sensitively, is reset to NewClash. Otherwise a new row is appended numbered Count +
        /// 1. Example: with 4 rows, two new clashes become rows 5 and 6. Chosen clashes then leave
        /// the suggestion collections, and the grid is re-filtered. The list is reassigned so bound
        /// views refresh, and the ledger is rebuilt from the final rows.
        /// </summary>
        private void AddClashesToSamrocRows(IReadOnlyList<IClashRow> clashRows)
        {
            if (clashRows == null || clashRows.Count == 0)
                return;

            EnsureSamrocRows();
            InputOutput.Log($"CLASH DETECTION PANEL: before count of rows: {SamrocRows.Count}");

            bool changed = false;

            foreach (IClashRow row in clashRows)
            {
                // Null entries and remembered hidden-deleted pairs are neither added nor reset.
                if (row == null || RevitPlugin.UI.Views.Samroc.helpers.HubarocHelpers.IsHiddenDeletedPair(row.Element1Uid, row.Element2Uid))
                    continue;

                bool alreadyExists = false;
                foreach (var element in SamrocRows)
                {
                    if ((element.Element1UID == row.Element1Uid && element.Element2UID == row.Element2Uid) ||
                        (element.Element1UID == row.Element2Uid && element.Element2UID == row.Element1Uid))
                    {
                        element.StatusCurrent = FindStatusOption(Status.NewClash);
                        alreadyExists = true;
                        changed = true;
                        break;
                    }
                }

                if (!alreadyExists)
                {
                    // The uids also serve as the element VIDs, and ids come straight from the
                    // clash row, so 0 is stored when the row had none.
                    SamrocRows.Add(new CalvefenMainRow()
                    {
                        RowNumber = SamrocRows.Count + 1
                    }
                    .AddUniqueId1(row.Element1Uid)
                    .AddUniqueId2(row.Element2Uid)
                    .AddElement1Id(row.Element1Id)
                    .AddElement2Id(row.Element2Id)
                    .AddElement1VID(row.Element1Uid)
                    .AddElement2VID(row.Element2Uid)
                    .ChangeStatus(FindStatusOption(Status.NewClash)));

                    changed = true;
                }
            }

            InputOutput.Log($"CLASH DETECTION PANEL: after count of rows: {SamrocRows.Count}");

            // Each clash is removed even when it only reset an existing main row.
            foreach (IClashRow clashRow in clashRows.Distinct().ToList())
            {
                RemoveClashRowFromSourceCollections(clashRow);
            }

            // Force immediate UI update so result suggestions row disappears right away.
            UpdateDisplayClashRows();

            // Notify dependent UI list; internal mutation alone does not reliably trigger INPC!
            if (changed)
                SamrocRows = new ObservableCollection<CalvefenMainRow>(SamrocRows);

            // Keep clash ledger aligned with actual SAMROC rows.
            lock (GlobalData.Gate)
            {
                // The whole ledger is replaced, so it ends up holding exactly the main rows with
                // their current status and IsRan flag.
                GlobalData.clashFile = SamrocRows
                    .Select(row => (row.Element1UID, row.Element2UID, row.StatusCurrent, row.IsRan))
                    .ToList();
            }

        }

        private void EnsureSamrocRows()
        {
            if (SamrocRows == null)
                SamrocRows = new ObservableCollection<CalvefenMainRow>();
        }

        /// <summary>
        /// Null rows are never treated as rejected.
        /// </summary>
        private static bool IsRejectedClash(IClashRow? clashRow)
        {
            return clashRow != null && RevitPlugin.UI.Views.Samroc.helpers.HubarocHelpers.IsRejectedClashPair(clashRow.Element1Uid, clashRow.Element2Uid);
        }

        /// <summary>
        /// Each row type is removed only from its own collection, and any other IClashRow
        /// implementation is left alone. Removing edits the collection in place, so callers
        /// re-filter afterwards.
        /// </summary>
        private void RemoveClashRowFromSourceCollections(IClashRow clashRow)
        {
            if (clashRow is CymevioClashRow cymevioClash)
            {
                CymevioClashRows?.Remove(cymevioClash);
                return;
            }

            if (clashRow is NewClashRow newClash)
                NewClashRows?.Remove(newClash);
        }

        /// <summary>
        /// The remembered rejection hides the pair from later displays and keeps RefreshClashes
        /// from recreating its row. Removal plus re-filtering makes it disappear at once.
        /// </summary>
        private void RejectButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is IClashRow clashRow)
            {
                RevitPlugin.UI.Views.Samroc.helpers.HubarocHelpers.RememberRejectedClashPair(clashRow.Element1Uid, clashRow.Element2Uid);
                RemoveClashRowFromSourceCollections(clashRow);
                UpdateDisplayClashRows();
            }
        }

        /// <summary>
        /// Orders by ordinal, case-sensitive comparison, unlike CanonicalUidKey. Example: ("b","A")
        /// becomes ("A","b"), because 'A' (65) sorts before 'b' (98), and ("A","a") and ("a","A")
        /// are two different keys.
        /// </summary>
        private (string, string) CanonicalPair(string x, string y)
            => string.CompareOrdinal(x, y) <= 0 ? (x, y) : (y, x);

        /// <summary>
        /// Resolves a uid to the elements it stands for, trying in turn the document recorded for
        /// the uid, the host document, and each loaded link document. It returns the first
        /// non-empty result. Links whose document is not loaded are skipped, since GetLinkDocument
        /// returns null for them. A blank uid, null host or missing tree gives an empty list, which
        /// UpdateSamrocRows treats as a missing side.
        /// </summary>
        private List<Element> ResolveFromTreeAcrossDocuments(Document hostDoc, string elementUid, string logTag)
        {
            if (hostDoc == null || string.IsNullOrWhiteSpace(elementUid))
                return new List<Element>();

            var tree = SessionManager?.HubarocTree;

            if (tree == null)
                return new List<Element>();

            if (Run.GlobalData.Documents.ContainsKey(elementUid))
            {
                // Document would be known, just extract element in that doc
                List<Element> children = tree.GetChildrenElementPresentInDocument(elementUid, Run.GlobalData.Documents[elementUid]);

                if (children != null && children.Count > 0)
                {
                    return children;
                }
            }

            // Probably a group? recalculate!
            InputOutput.Log($"{logTag}: trying tree fallback for uid: {elementUid}");

            var doc = tree.GetChildrenElementPresentInDocument(elementUid, hostDoc);

            if (doc != null && doc.Count > 0)
                return doc;

            InputOutput.Log($"{logTag}: host doc tree fallback failed, trying linked docs");

            var linkedDocs = new FilteredElementCollector(hostDoc)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>();

            foreach (var linked in linkedDocs)
            {
                Document? linkedDoc = linked?.GetLinkDocument();
                if (linkedDoc == null)
                    continue;

                doc = tree.GetChildrenElementPresentInDocument(elementUid, linkedDoc);
                if (doc != null && doc.Count > 0)
                {
                    InputOutput.Log($"{logTag}: tree fallback found in linked doc: {linkedDoc.Title}");
                    return doc;
                }
            }

            return new List<Element>();
        }


        /// <summary>
        /// Runs on the UI thread under Gate after every refresh. It first marks main rows whose
        /// pair was detected in either orientation. Then each row's sides are resolved to current
        /// elements and every cross pair is checked against the hits. Each row's status is set,
        /// matched detections are removed, and the suggestion list is rebuilt. Any exception is
        /// logged and swallowed, so statuses changed before the failure stay changed.
        /// </summary>
        private void UpdateSamrocRows()
        {
            lock (GlobalData.Gate)
            {
                try
                {
                    if (SamrocRows == null || CymevioClashRows == null)
                    {
                        InputOutput.Log("SamrocRows or CymevioClashRows is null");
                        return;
                    }

                    var hubarocSessionManager = SessionManager;
                    Autodesk.Revit.UI.UIApplication? uiApp = hubarocSessionManager?.UiApplication;
                    Document? doc = hubarocSessionManager?.UiApplication?.ActiveUIDocument?.Document;
                    HubarocTree? tree = hubarocSessionManager?.HubarocTree;

                    // Reconciliation needs the tree and the active document. Without them,
                    // main-row statuses are left as they were.
                    if (tree == null || uiApp == null || doc == null)
                    {
                        InputOutput.Log("UpdateSamrocRows skipped: HubarocTree, UiApplication, or ActiveDocument is null");
                        return;
                    }

                    InputOutput.Log($"SamrocRows: {SamrocRows.Count} CymevioClashRows: {CymevioClashRows.Count}");

                    // Resolution set based on current cymevio result.
                    List<((string, string), (string, string))> resolution = new();
                    HashSet<(string, string)> cymevioHits = new();
                    Dictionary<(string, string), CymevioClashRow> cymevioRowsByCanonical = new();

                    // Hits hold both orientations so plain lookups can ignore order. The
                    // by-canonical map keeps the last detection for each unordered pair, and step
                    // 3 below uses it for severity, files and categories.
                    foreach (var rowData in CymevioClashRows)
                    {
                        cymevioHits.Add((rowData.Element1Uid, rowData.Element2Uid));
                        cymevioHits.Add((rowData.Element2Uid, rowData.Element1Uid));
                        cymevioRowsByCanonical[CanonicalPair(rowData.Element1Uid, rowData.Element2Uid)] = rowData;
                    }

                    // Keyed by the uids in stored order, not canonically, so the lookups below try
                    // both orientations explicitly. A later row with the same stored pair
                    // overwrites an earlier one.
                    Dictionary<(string, string), CalvefenMainRow> samrocByCanonical = new();
                    foreach (var samrocRow in SamrocRows)
                        samrocByCanonical[(samrocRow.Element1UID, samrocRow.Element2UID)] = samrocRow;

                    List<CymevioClashRow> foundNewClashes = new();
                    foreach (var cymevioRow in CymevioClashRows)
                    {
                        CalvefenMainRow? existingPair = null;
                        if (samrocByCanonical.TryGetValue((cymevioRow.Element1Uid, cymevioRow.Element2Uid), out var directMatch))
                        {
                            existingPair = directMatch;
                        }
                        else if (samrocByCanonical.TryGetValue((cymevioRow.Element2Uid, cymevioRow.Element1Uid), out var reverseMatch))
                        {
                            existingPair = reverseMatch;
                        }

                        // A directly matched row is given its active status, and its detection is
                        // queued for removal from the raw list. Removing the key stops a second
                        // detection of the same pair from matching that row again.
                        if (existingPair != null)
                        {
                            existingPair.ChangeStatus(GetStatusForActiveClash(existingPair));
                            foundNewClashes.Add(cymevioRow);

                            samrocByCanonical.Remove((existingPair.Element1UID, existingPair.Element2UID));
                        }
                    }

                    HashSet<(string, string)> deletedHits = new();

                    // Evaluate all SamrocRows based on current cymevio hits.
                    foreach (var samrocRow in SamrocRows)
                    {
                        var list1 = ResolveFromTreeAcrossDocuments(doc, samrocRow.Element1UID, $"Row {samrocRow.element1Id}");
                        var list2 = ResolveFromTreeAcrossDocuments(doc, samrocRow.Element2UID, $"Row {samrocRow.element2Id}");

                        List<string> currentUIDs1 = list1 == null ? new List<string>() : list1.Where(element => element != null && !string.IsNullOrWhiteSpace(element.UniqueId)).Select(element => element.UniqueId).ToList();
                        List<string> currentUIDs2 = list2 == null ? new List<string>() : list2.Where(element => element != null && !string.IsNullOrWhiteSpace(element.UniqueId)).Select(element => element.UniqueId).ToList();

                        bool side1Missing = currentUIDs1.Count == 0;
                        bool side2Missing = currentUIDs2.Count == 0;

                        // A non-null result means at least one side no longer resolves to any
                        // element. That status takes precedence over any detection hits.
                        StatusOption? missingClashStatus = RevitPlugin.UI.Views.Samroc.helpers.HubarocHelpers.GetStatusForMissingClashSides(side1Missing, side2Missing);

                        var rowHits = new HashSet<(string, string)>();
                        if (cymevioHits.Contains((samrocRow.Element1UID, samrocRow.Element2UID)) || cymevioHits.Contains((samrocRow.Element2UID, samrocRow.Element1UID)))
                        {
                            var exact = CanonicalPair(samrocRow.Element1UID, samrocRow.Element2UID);
                            rowHits.Add(exact);
                        }

                        // The stored uids join the candidate lists, so the recorded pair itself is
                        // tested even when the tree resolves a side to child elements.
                        if (!string.IsNullOrWhiteSpace(samrocRow.Element1UID) && !currentUIDs1.Contains(samrocRow.Element1UID))
                            currentUIDs1.Add(samrocRow.Element1UID);
                        if (!string.IsNullOrWhiteSpace(samrocRow.Element2UID) && !currentUIDs2.Contains(samrocRow.Element2UID))
                            currentUIDs2.Add(samrocRow.Element2UID);

                        // Every candidate pair detected in either orientation is recorded
                        // canonically, and identical uids are skipped. Example: "P" resolves to
                        // ["P1","P2"] and "Q" to ["Q"], and the engine reports ("Q","P2"). Then
                        // rowHits holds ("P2","Q"), the exact pair ("P","Q") is not hit, and the
                        // row becomes Deleted. The pair ("P2","Q") is added to resolution and
                        // later becomes a Deletion suggestion.
                        foreach (var uid1Candidate in currentUIDs1)
                        {
                            if (string.IsNullOrWhiteSpace(uid1Candidate))
                                continue;

                            foreach (var uid2Candidate in currentUIDs2)
                            {
                                if (string.IsNullOrWhiteSpace(uid2Candidate) || string.Equals(uid1Candidate, uid2Candidate, StringComparison.Ordinal))
                                    continue;

                                if (!cymevioHits.Contains((uid1Candidate, uid2Candidate)) && !cymevioHits.Contains((uid2Candidate, uid1Candidate)))
                                    continue;

                                var pair = CanonicalPair(uid1Candidate, uid2Candidate);
                                rowHits.Add(pair);
                            }
                        }

                        if (missingClashStatus != null)
                        {
                            InputOutput.Log($"Samroc Row {samrocRow.element1Id} <-> {samrocRow.element2Id} {samrocRow.Element1UID} <-> {samrocRow.Element2UID} : {missingClashStatus!.Label} because side1Missing={side1Missing} side2Missing={side2Missing}");
                            samrocRow.ChangeStatus(missingClashStatus!);
                        }
                        else if (rowHits.Count > 0)
                        {
                            InputOutput.Log($"Cymevio Hits for row: {samrocRow.element1Id} <-> {samrocRow.element2Id}");

                            foreach ((string, string) hit in rowHits)
                            {
                                InputOutput.Log($"Cymevio Hit: {GlobalData.Conversion[hit.Item1]} <-> {GlobalData.Conversion[hit.Item2]}");
                            }
                            // Only the exact SAMROC pair is evidence that this row should stay visible.
                            if (rowHits.Contains(CanonicalPair(samrocRow.Element1UID, samrocRow.Element2UID)))
                            {
                                samrocRow.ChangeStatus(GetStatusForActiveClash(samrocRow));
                                if (cymevioRowsByCanonical.TryGetValue(CanonicalPair(samrocRow.Element1UID, samrocRow.Element2UID), out var cymevioRowForSamroc))
                                    foundNewClashes.Add(cymevioRowForSamroc);
                            }
                            else
                            {
                                samrocRow.ChangeStatus(FindStatusOption(Status.Deleted));
                            }

                            // Each hit other than the row's own pair is tied to it in resolution.
                            // Its detection is also queued for removal, so it reaches the
                            // suggestions only through step 3.
                            var rowTargetCanonical = CanonicalPair(samrocRow.Element1UID, samrocRow.Element2UID);
                            foreach (var actualHit in rowHits)
                            {
                                if (actualHit.Item1 != rowTargetCanonical.Item1 || actualHit.Item2 != rowTargetCanonical.Item2)
                                {
                                    resolution.Add((actualHit, rowTargetCanonical));

                                    if (cymevioRowsByCanonical.ContainsKey(actualHit))
                                        foundNewClashes.Add(cymevioRowsByCanonical[actualHit]);
                                }
                            }
                        }
                        else
                        {
                            samrocRow.ChangeStatus(FindStatusOption(Status.Resolved));
                        }

                        InputOutput.Log($"Samroc Row {samrocRow.element1Id} <-> {samrocRow.element2Id} {samrocRow.Element1UID} <-> {samrocRow.Element2UID} : {rowHits.Count} {samrocRow.StatusCurrent.Value} {samrocRow.StatusCurrent.Label}");
                    }

                    // All active clashes that are currently on SAMROC list.
                    HashSet<(string, string)> existing = new();
                    // The active sets are taken before the ledger is rewritten below, so they
                    // reflect the ledger as it stood before this pass plus the current main rows.
                    var activeClashUidPairs = new HashSet<(string Uid1, string Uid2)>();
                    var activeClashElementIdPairs = new HashSet<(long ElementId1, long ElementId2)>();
                    CollectActiveClashPairs(activeClashUidPairs, activeClashElementIdPairs);
                    foreach (var samrocRow in SamrocRows)
                    {
                        existing.Add(CanonicalPair(samrocRow.Element1UID, samrocRow.Element2UID));
                    }

                    foreach (var clash in deletedHits)
                    {
                        if (RevitPlugin.UI.Views.Samroc.helpers.HubarocHelpers.IsHiddenDeletedPair(clash.Item1, clash.Item2))
                            continue;

                        if (existing.Add(clash))
                        {
                            var id1 = clash.Item1;
                            var id2 = clash.Item2;

                            long element1Id = GlobalData.Conversion.TryGetValue(id1, out long convertedId1) ? convertedId1 : 0;
                            long element2Id = GlobalData.Conversion.TryGetValue(id2, out long convertedId2) ? convertedId2 : 0;

                            SamrocRows.Add(new CalvefenMainRow()
                            {
                                RowNumber = SamrocRows.Count + 1
                            }
                            .AddUniqueId1(id1)
                            .AddUniqueId2(id2)
                            .AddElement1Id(element1Id)
                            .AddElement2Id(element2Id)
                            .AddElement1VID(id1)
                            .AddElement2VID(id2)
                            .ChangeStatus(FindStatusOption(Status.UnResolved)));
                        }
                    }


                    // Keep clash ledger aligned with actual SAMROC rows.
                    lock (GlobalData.Gate)
                    {
                        // The ledger is rebuilt from the main rows with their updated statuses.
                        // Gate is already held by this thread, and C# lock is re-entrant, so this
                        // does not block.
                        GlobalData.clashFile = SamrocRows
                            .Select(row => (row.Element1UID, row.Element2UID, row.StatusCurrent, row.IsRan))
                            .ToList();
                    }

                    // Removing matched detections keeps the all-clashes view from listing pairs
                    // already on the main list.
                    foreach (var clash in foundNewClashes.Distinct().ToList())
                    {
                        CymevioClashRows.Remove(clash);
                    }

                    if (NewClashRows == null)
                        NewClashRows = new ObservableCollection<NewClashRow>();

                    // Cleared in place, so the change callback does not fire. The grid is
                    // re-filtered at the end of this method.
                    NewClashRows.Clear();

                    CymevioAppliedClashFilter? appliedFilter = null;
                    lock (GlobalData.Gate)
                    {
                        appliedFilter = GlobalData.CymevioAppliedClashFilter?.Clone();
                    }

                    // Suggestions are narrowed with the same filter as detection, read again under
                    // Gate for this pass.
                    bool hasAppliedFilter = appliedFilter?.HasSelections == true;

                    // Step 1: Establish first-run baseline (if not already set).
                    // All pairs from the initial panel load are recorded here as the "algo baseline".
                    if (_firstRunCymevioCanonicalPairs == null)
                    {
                        // Reached only when RefreshCymevioClashesAsync did not capture a baseline.
                        // At this point matched detections are already gone from CymevioClashRows
                        // and blank uids are not skipped. No suggestions are made in the pass that
                        // sets the baseline.
                        if (_cymevioRowsLoaded)
                        {
                            _firstRunCymevioCanonicalPairs = new HashSet<(string Uid1, string Uid2)>();
                            foreach (var row in CymevioClashRows)
                            {
                                _firstRunCymevioCanonicalPairs.Add(CanonicalPair(row.Element1Uid, row.Element2Uid));
                            }
                        }
                        InputOutput.Log("ClashDetectionPanel: first-run baseline not yet available. NewClashRows left empty.");
                    }
                    else
                    {
                        // Step 2: Walk CymevioClashRows and pick algo detections that are genuinely new.
                        var addedPairs = new HashSet<(string Uid1, string Uid2)>();

                        // A detection becomes an Algo suggestion only if it is not hidden, not in
                        // the baseline, and passes the filter. It must also not have been added
                        // already and not be on the main list, in the ledger, or in the id-pair
                        // set.
                        foreach (var row in CymevioClashRows)
                        {
                            var canonicalPair = CanonicalPair(row.Element1Uid, row.Element2Uid);

                            if (RevitPlugin.UI.Views.Samroc.helpers.HubarocHelpers.IsHiddenDeletedPair(row.Element1Uid, row.Element2Uid))
                                continue;

                            // Skip clashes present in the first-run baseline
                            if (_firstRunCymevioCanonicalPairs.Contains(canonicalPair))
                                continue;

                            if (hasAppliedFilter && appliedFilter?.MatchesPair(row.Element1Uid, row.Element2Uid) == false)
                                continue;

                            // Add pairs that are not on the list yet
                            if (addedPairs.Add(canonicalPair) && !existing.Contains(canonicalPair)
                                && !IsAlreadyOnActiveClashList(row.Element1Uid, row.Element2Uid, row.Element1Id, row.Element2Id, activeClashUidPairs, activeClashElementIdPairs))
                            {
                                NewClashRows.Add(new NewClashRow
                                {
                                    Element1Uid = row.Element1Uid,
                                    Element2Uid = row.Element2Uid,
                                    Element1Id = row.Element1Id,
                                    Element2Id = row.Element2Id,
                                    SeverityMm = row.SeverityMm,
                                    File1 = row.File1,
                                    File2 = row.File2,
                                    Category1 = row.Category1,
                                    Category2 = row.Category2,
                                    DueTo = NewClashDueTo.Algo
                                });
                            }
                        }
                        // Step 3: Walk the deletion-induced pairs and pick genuinely new ones.
                        foreach (var resolutionPair in resolution)
                        {
                            var pair = resolutionPair.Item1;

                            if (RevitPlugin.UI.Views.Samroc.helpers.HubarocHelpers.IsHiddenDeletedPair(pair.Item1, pair.Item2))
                                continue;

                            if (_firstRunCymevioCanonicalPairs.Contains(pair))
                                continue;

                            if (hasAppliedFilter && appliedFilter?.MatchesPair(pair.Item1, pair.Item2) == false)
                                continue;

                            // Deletion pairs need a detection row for their details. Ids come from
                            // the conversion map, with 0 when the uid is unknown. addedPairs is
                            // shared with step 2, so a pair is suggested at most once.
                            if (addedPairs.Add(pair) && cymevioRowsByCanonical.TryGetValue(pair, out var cymevioRow) && !existing.Contains(pair))
                            {
                                long element1Id = GlobalData.Conversion.TryGetValue(pair.Item1, out var mappedA) ? mappedA : 0;
                                long element2Id = GlobalData.Conversion.TryGetValue(pair.Item2, out var mappedB) ? mappedB : 0;
                                if (!IsAlreadyOnActiveClashList(pair.Item1, pair.Item2, element1Id, element2Id, activeClashUidPairs, activeClashElementIdPairs))
                                {
                                    NewClashRows.Add(new NewClashRow
                                    {
                                        Element1Uid = pair.Item1,
                                        Element2Uid = pair.Item2,
                                        Element1Id = element1Id,
                                        Element2Id = element2Id,
                                        SeverityMm = cymevioRow.SeverityMm,
                                        File1 = cymevioRow.File1,
                                        File2 = cymevioRow.File2,
                                        Category1 = cymevioRow.Category1,
                                        Category2 = cymevioRow.Category2,
                                        DueTo = NewClashDueTo.Deletion
                                    });
                                }
                            }
                        }
                    }

                    // The grid is re-filtered now that the statuses, raw rows and suggestions are
                    // all final.
                    UpdateDisplayClashRows();
                }
                catch (Exception ex)
                {
                    InputOutput.Log($"Error in UpdateSamrocRows: {ex.Message}. StackTrace: {ex.StackTrace}");
                    return;
                }
            }
        }

        /// <summary>
        /// Revit model changes have to run inside an external event handler, so this method only
        /// loads handler properties and raises events that Revit serves later. The previous
        /// highlight ids are copied before clearing, so the delete handler still receives them. A
        /// side is highlighted only when its uid has both a known document and a converted id.
        /// Navigation is raised when at least one side resolves. Exceptions are logged and rethrown
        /// to the click handler.
        /// </summary>
        private void NavigateToClashPair(IClashRow clashRow)
        {
            try
            {
                // Delete any earlier navigation-highlight elements first so they
                // do not accumulate across a session.
                var elementsToDelete = new List<ElementId>(HighlightedElements);

                // Store them for deletion
                ExternalEvenetManager.DeleteHighlightedElementHandler.ElementsToDelete = elementsToDelete;

                ExternalEvenetManager.DeleteHighlightedElementsEvent.Raise();

                // Clear our tracking collection
                HighlightedElements.Clear();

                // Grab ElementIds for highlighting
                var elementIdsToHighlight = new List<ElementId>();
                if (GlobalData.Documents.TryGetValue(clashRow.Element1Uid, out Document doc1) &&
                   GlobalData.Conversion.TryGetValue(clashRow.Element1Uid, out long id1))
                {
                    elementIdsToHighlight.Add(new ElementId(id1));
                }

                if (GlobalData.Documents.TryGetValue(clashRow.Element2Uid, out Document doc2) &&
                    GlobalData.Conversion.TryGetValue(clashRow.Element2Uid, out long id2))
                {
                    elementIdsToHighlight.Add(new ElementId(id2));
                }

                if (elementIdsToHighlight.Count > 0)
                {
                    // Store for highlighting - will be handled in external event
                    ExternalEvenetManager.NavigateHandler.ElementId1 = clashRow.Element1Uid;
                    // These settings are read when Revit runs the handler, so they must be
                    // assigned before NavigateEvent is raised.
                    ExternalEvenetManager.NavigateHandler.ElementId2 = clashRow.Element2Uid;
                    ExternalEvenetManager.NavigateHandler.ElementsMissing = null;

                    ExternalEvenetManager.NavigateHandler.EitherElementNotExists = eitherElementNotExists =>
                    {
                        if (eitherElementNotExists)
                        {
                            InputOutput.Log("One or both elements in clash pair do not exist for navigation.");
                        }
                    };

                    // The handler runs in Revit's context. The new ids are added through the
                    // dispatcher because HighlightedElements is a UI-bound collection.
                    ExternalEvenetManager.NavigateHandler.ElementsCreatedForHighlighting = highlightedElements =>
                    {
                        Dispatcher.BeginInvoke(() =>
                        {
                            foreach (ElementId highlightedId in highlightedElements)
                            {
                                HighlightedElements.Add(highlightedId);
                            }
                        });
                    };
                    ExternalEvenetManager.NavigateEvent.Raise();

                    InputOutput.Log($"Navigation event raised for clash pair: {clashRow.Element1Uid} <-> {clashRow.Element2Uid}");
                }
                else
                {
                    InputOutput.Log("Could not resolve element IDs for navigation");
                }


            }
            catch (Exception ex)
            {
                InputOutput.Log($"Error in NavigateToClashPair: {ex.Message}");
                throw;
            }
        }
        #endregion

        #region Display Buildup
        /// <summary>
        /// Builds a detail record for a pair from GlobalData under Gate. Unknown documents or
        /// categories give empty strings, unknown ids give 0, and severity comes from the engine.
        /// </summary>
        private CymevioClashInfo? BuildCymevioClashInfo((string Uid1, string Uid2) clashPair, CymevioEngine engine)
        {
            lock (GlobalData.Gate)
            {
                var element1Uid = clashPair.Item1;
                var element2Uid = clashPair.Item2;
                var document1Title = GlobalData.Documents.TryGetValue(element1Uid, out var doc1) ? doc1.Title : string.Empty;
                var document2Title = GlobalData.Documents.TryGetValue(element2Uid, out var doc2) ? doc2.Title : string.Empty;
                var category1 = GlobalData.Categories.TryGetValue(element1Uid, out var cat1) ? cat1 : string.Empty;
                var category2 = GlobalData.Categories.TryGetValue(element2Uid, out var cat2) ? cat2 : string.Empty;

                return new CymevioClashInfo
                {
                    Element1Uid = element1Uid,
                    Element2Uid = element2Uid,
                    Element1Id = GlobalData.Conversion.TryGetValue(element1Uid, out long uid1) ? uid1 : 0,
                    Element2Id = GlobalData.Conversion.TryGetValue(element2Uid, out long uid2) ? uid2 : 0,
                    SeverityMm = engine.GetSeverity(element1Uid, element2Uid),
                    File1 = document1Title,
                    File2 = document2Title,
                    Category1 = category1,
                    Category2 = category2
                };
            }
        }

        /// <summary>
        /// Element selector for MEP clash detection; currently accepts every element.
        /// </summary>
        private bool IsMEPCategoryElement(string elementId)
        {
            var mepCategories = new HashSet<string>
            {
                "Air Terminals", "Cable Trays", "Cable Tray Fittings", "Ducts", "Duct Fittings",
                "Duct Accessories", "Mechanical Equipment", "Pipes", "Pipe Fittings", "Pipe Accessories"
            };

            return true;
        }

        /// <summary>
        /// Relevance selector for clash detection; currently accepts every element.
        /// </summary>
        private bool IsRelevantCategoryElement(string elementId)
        {
            var relevantCategories = new HashSet<string>
            {
                "Air Terminals", "Cable Trays", "Cable Tray Fittings", "Columns", "Ducts", "Duct Fittings",
                "Duct Accessories", "Mechanical Equipment", "Pipes", "Pipe Fittings", "Pipe Accessories",
                "Sprinklers", "Structural Columns", "Structural Beam Systems", "Structural Framing"
            };

            return true;
        }
        #endregion
    }
}
