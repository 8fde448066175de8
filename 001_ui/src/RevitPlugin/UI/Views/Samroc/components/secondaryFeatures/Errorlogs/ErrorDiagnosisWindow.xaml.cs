/*
 * Shows a list of deleted-element error entries in a grid, with previous/next navigation,
 * resolve/unresolve toggles and buttons that send work to Revit. Entries come from ErrorLogStore,
 * at construction, on load, on refresh and through its ErrorLogUpdated event, and are rebuilt into
 * ErrorRows by ApplyEntries. User edits to the resolved state go two ways: they are published back
 * to the store, and they are saved into the project configuration through configManager. Actions
 * on the Revit model are never run here; parameters are set on handlers in
 * ErrorrDiagnosisEventManager and an external event is raised, so Revit runs the handler in its
 * own API context. Guard flags stop the store-to-grid and grid-to-store paths from feeding each
 * other.
 */
using Autodesk.Revit.DB;
using RevitPlugin;
using RevitPlugin.UI.Views.Samroc.EventHandlers;
using Autodesk.Revit.UI;
using RevitPlugin.UI.Views.Samroc.helpers;
using RevitPlugin_Solvivo_rest.UI.SolvivoSettings;
using RevitPlugin_Solvivo_rest.UI.Views.Wizard;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Threading;
using System;


namespace RevitPlugin.UI.Views.Samroc.components.secondaryFeatures.Errorlogs
{
    /// <summary>
    /// Interaction logic for ErrorDiagnosisWindow.xaml
    /// </summary>
    public partial class ErrorDiagnosisWindow : UserControl
    {
        /// <summary>
        /// Holds the session whose UiApplication supplies the active Revit document; when it is
        /// null, every Revit-facing action reports that there is no active document.
        /// </summary>
        public static readonly DependencyProperty SessionManagerProperty =
            DependencyProperty.Register(nameof(SessionManager), typeof(HubarocSessionManager), typeof(ErrorDiagnosisWindow), new PropertyMetadata(null));
        /// <summary>
        /// Two-way by default, so a binding on this property receives the unresolved count each
        /// time UpdateUnresolvedErrorCount recomputes it.
        /// </summary>
        public static readonly DependencyProperty UnresolvedErrorCountProperty =
            DependencyProperty.Register(nameof(UnresolvedErrorCount), typeof(int), typeof(ErrorDiagnosisWindow), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        /// <summary>
        /// Changing this property through its callback rebinds the grid, so a collection supplied
        /// from outside replaces the rows shown.
        /// </summary>
        public static readonly DependencyProperty ErrorRowsProperty =
            DependencyProperty.Register(
                nameof(ErrorRows),
                typeof(ObservableCollection<ErrorItem>),
                typeof(ErrorDiagnosisWindow),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnErrorRowsChanged));

        /// <summary>
        /// Assigning a new collection is not enough for the grid, which keeps its old ItemsSource;
        /// this callback points it at the current ErrorRows.
        /// </summary>
        private static void OnErrorRowsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ErrorDiagnosisWindow window)
            {
                window.ErrorDataGrid.ItemsSource = window.ErrorRows;
            }
        }

        /// <summary>
        /// True while code sets the grid selection itself, so ErrorDataGrid_SelectionChanged does
        /// not overwrite _currentIndex in the middle of it.
        /// </summary>
        private bool _syncingGridSelection;
        /// <summary>
        /// Set by Resolve/Unresolve and cleared only after a successful save; Close(false) and
        /// RefreshErrorLogs use it to decide whether to persist first.
        /// </summary>
        private bool _errorLogDirty;
        /// <summary>
        /// Enabled between Loaded and Unloaded only, so scroll events and rebinds log row counts
        /// only while the control is shown.
        /// </summary>
        private bool _virtualizationLoggingEnabled;
        /// <summary>
        /// Keeps the handler on the static store event attached at most once across repeated Loaded
        /// calls.
        /// </summary>
        private bool _eventsSubscribed;
        private bool _windowClosedHooked;
        /// <summary>
        /// True during ApplyEntries, so the unresolved count it recomputes is not published back to
        /// the store it just came from.
        /// </summary>
        private bool _applyingFromStore;
        /// <summary>
        /// True while this control pushes rows into the store, so any ErrorLogUpdated raised by
        /// that push is ignored here and does not rebuild the grid.
        /// </summary>
        private bool _publishingResolveState;
        /// <summary>
        /// The nearest ancestor TabControl, kept so its SelectionChanged handler can be removed on
        /// unload.
        /// </summary>
        private TabControl _parentTabControl;

        public HubarocSessionManager SessionManager
        {
            get => (HubarocSessionManager)GetValue(SessionManagerProperty);
            set => SetValue(SessionManagerProperty, value);
        }

        public int UnresolvedErrorCount
        {
            get => (int)GetValue(UnresolvedErrorCountProperty);
            set => SetValue(UnresolvedErrorCountProperty, value);
        }

        public ObservableCollection<ErrorItem> ErrorRows
        {
            get => (ObservableCollection<ErrorItem>)GetValue(ErrorRowsProperty);
            set => SetValue(ErrorRowsProperty, value);
        }

        /// <summary>
        /// Index into ErrorRows of the row the navigation buttons work on; -1 means no row, for
        /// example when the list is empty.
        /// </summary>
        private int _currentIndex = -1;

        public ErrorDiagnosisWindow()
        {
            InitializeComponent();
            // Setting the property here goes through OnErrorRowsChanged, and the explicit
            // ItemsSource line after it covers a collection that was already present.
            if (ErrorRows == null)
            {
                ErrorRows = new ObservableCollection<ErrorItem>();
            }
            ErrorDataGrid.ItemsSource = ErrorRows;
            UpdateNavigationButtons();
            // The store's current entries are shown at once, before Loaded, so the grid is not
            // empty while the first refresh runs.
            var initialEntries = ErrorLogStore.GetVisibleEntries();
            if (initialEntries.Count > 0)
            {
                ApplyEntries(initialEntries, preserveSelection: false);
            }
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }
        /// <summary>
        /// Runs each time the control enters the visual tree; the tab and window lookups need the
        /// tree, which is why they wait until here.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Run.InputOutput.Log("Entered OnLoaded Error logs");
            AttachParentTabSelectionListener();
            SubscribeEvents();
            HookWindowClosedOnce();
            _virtualizationLoggingEnabled = true;
            LogVirtualizationState();
            // Refresh without message boxes, so opening the tab with no configuration or no
            // document stays silent.
            RefreshErrorLogs(showWarnings: false);
        }
        /// <summary>
        /// The store subscription stays attached here and is removed only when the host window
        /// closes, so it survives the tab being hidden and shown again; unsaved edits are saved
        /// only if dirty.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _virtualizationLoggingEnabled = false;
            DetachParentTabSelectionListener();
            Close(false);
        }
        private void SubscribeEvents()
        {
            if (_eventsSubscribed) return;
            ErrorLogStore.ErrorLogUpdated += OnErrorLogUpdated;
            _eventsSubscribed = true;
        }
        private void UnsubscribeEvents()
        {
            if (!_eventsSubscribed) return;
            ErrorLogStore.ErrorLogUpdated -= OnErrorLogUpdated;
            _eventsSubscribed = false;
        }
        /// <summary>
        /// Window.GetWindow returns null while the control is not in a window; the flag stays false
        /// in that case, so a later Loaded can try again.
        /// </summary>
        private void HookWindowClosedOnce()
        {
            if (_windowClosedHooked) return;
            var win = Window.GetWindow(this);
            if (win == null) return;
            win.Closed += HostWindow_Closed;
            _windowClosedHooked = true;
        }
        /// <summary>
        /// Detaches itself and resets the flag so the control can hook a new host window if it is
        /// loaded again.
        /// </summary>
        private void HostWindow_Closed(object sender, EventArgs e)
        {
            if (sender is Window win)
            {
                win.Closed -= HostWindow_Closed;
                _windowClosedHooked = false;
            }

            UnsubscribeEvents();
        }
        /// <summary>
        /// The store may raise this from any thread, so the entries are applied directly on the UI
        /// thread or queued onto it. Events caused by this control's own publish are skipped.
        /// </summary>
        private void OnErrorLogUpdated(object sender, ErrorLogUpdatedEventArgs e)
        {
            if (_publishingResolveState) return;
            if (Dispatcher.CheckAccess())
            {
                ApplyEntries(e?.Entries, preserveSelection: true);
            }
            else
            {
                Dispatcher.InvokeAsync(() => ApplyEntries(e?.Entries, preserveSelection: true));
            }
        }
        /// <summary>
        /// Detaching first keeps a repeated Loaded from adding a second handler to the same or a
        /// different TabControl.
        /// </summary>
        private void AttachParentTabSelectionListener()
        {
            DetachParentTabSelectionListener();
            _parentTabControl = FindVisualAncestor<TabControl>(this);
            if (_parentTabControl != null)
                _parentTabControl.SelectionChanged += OnParentTabControlSelectionChanged;
        }
        private void DetachParentTabSelectionListener()
        {
            if (_parentTabControl != null)
            {
                _parentTabControl.SelectionChanged -= OnParentTabControlSelectionChanged;
                _parentTabControl = null;
            }
        }
        /// <summary>
        /// SelectionChanged bubbles, so selection changes in the DataGrid inside the tab also reach
        /// this handler; the OriginalSource check keeps only the TabControl's own tab switches.
        /// </summary>
        private void OnParentTabControlSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Run.InputOutput.Log("Detected this xaml component is opened or closed");
            if (e.OriginalSource != _parentTabControl)
                return;
            var tabItem = FindVisualAncestor<TabItem>(this);
            // When the tab holding this control is deselected, unsaved edits are saved only if
            // dirty; when it is reselected, the grid is reloaded from the store keeping the
            // current row.
            if (tabItem != null && !tabItem.IsSelected)
            {
                Close(false);
                return;
            }
            Run.InputOutput.Log("This xaml component is still open");
            ApplyEntries(ErrorLogStore.GetVisibleEntries(), preserveSelection: true);
        }
        /// <summary>
        /// Walks up the visual tree from the parent, nearest ancestor first, and returns the first
        /// match or null at the root.
        /// </summary>
        private static T FindVisualAncestor<T>(DependencyObject d) where T : DependencyObject
        {
            for (var p = VisualTreeHelper.GetParent(d); p != null; p = VisualTreeHelper.GetParent(p))
            {
                if (p is T hit)
                    return hit;
            }

            return null;
        }

        /// <summary>
        /// When closing from the Samroc root <see cref="TabControl"/>, always persist so tab switches keep edits.
        /// When <paramref name="callFromSamrocRootWindow"/> is false (e.g. host unload), only save if there are unsaved row edits.
        /// </summary>
        public void Close(bool callFromSamrocRootWindow)
        {
            if (!callFromSamrocRootWindow && !_errorLogDirty)
                return;

            TryPersistErrorLogToProjectConfig(warnIfNoConfig: false);
        }

        /// <summary>
        /// Null when there is no session, no UiApplication or no open document; callers treat each
        /// of these as "no active document".
        /// </summary>
        private UIDocument TryGetUiDoc()
        {
            return SessionManager?.UiApplication?.ActiveUIDocument;
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            RefreshErrorLogs(showWarnings: true);
        }
        /// <summary>
        /// With no configuration, the grid is cleared; with no document, the store's last visible
        /// entries are kept; otherwise dirty edits are saved first, so the rebuild from the model
        /// does not drop them, and the store's refreshed list replaces the rows.
        /// </summary>
        private void RefreshErrorLogs(bool showWarnings)
        {
            Run.InputOutput.Log("RefreshErrorLogs");
            var cm = Run.GlobalData.configManager;
            if (cm == null || !cm.HasConfiguration)
            {
                if (showWarnings)
                {
                    MessageBox.Show(
                        "No project configuration is loaded. Use the wizard to load or create a project JSON (this sets GlobalData.configManager).",
                        "Error logs");
                }
                ApplyEntries(Array.Empty<DeletedElementErrorLogEntry>(), preserveSelection: false);
                return;
            }

            var uiDoc = TryGetUiDoc();
            if (uiDoc == null)
            {
                if (showWarnings)
                {
                    MessageBox.Show("No active Revit document.", "Error logs");
                }
                ApplyEntries(ErrorLogStore.GetVisibleEntries(), preserveSelection: true);
                return;
            }

            if (_errorLogDirty)
            {
                TryPersistErrorLogToProjectConfig(warnIfNoConfig: false);
            }

            // Refresh raises ErrorLogUpdated, which may already apply the list with the selection
            // kept; the call below applies it again and moves the selection back to the first row.
            var list = ErrorLogStore.Refresh(uiDoc.Document, reloadFromDisk: false, raiseEvent: true);
            ApplyEntries(list, preserveSelection: false);
        }
        /// <summary>
        /// Rebuilds ErrorRows from the entries, numbering them from 1, then picks the row to
        /// select. With preserveSelection, the first row whose DeletedElement matches the old one
        /// ignoring case wins, then the old index if still in range, then row 0. Example: old row
        /// "A" at index 3, new list has "A" at 1 gives 1; "A" gone and 5 rows gives 3; "A" gone and
        /// 2 rows gives 0; no rows gives -1.
        /// </summary>
        private void ApplyEntries(
            IReadOnlyList<DeletedElementErrorLogEntry> entries,
            bool preserveSelection)
        {
            _applyingFromStore = true;
            try
            {
                if (ErrorRows == null)
                {
                    ErrorRows = new ObservableCollection<ErrorItem>();
                }

                // Read before Clear, because CurrentError indexes into the rows that are about to
                // be removed.
                var selectedDeleted = preserveSelection ? CurrentError()?.DeletedElement : null;
                var preservedIndex = _currentIndex;
                ErrorRows.Clear();
                var n = 0;
                // A null entry list is treated as empty, which clears the grid and leaves
                // _currentIndex at -1.
                foreach (var entry in entries ?? Array.Empty<DeletedElementErrorLogEntry>())
                {
                    ErrorRows.Add(new ErrorItem
                    {
                        ErrorNumber = ++n,
                        DeletedElement = entry.DeletedElement,
                        ConnectedElements = entry.ConnectedElements ?? new List<string>(),
                        Category = entry.Category,
                        ElementId = entry.ElementId,
                        isResolved = entry.IsResolved
                    });
                }

                var resolvedIndex = -1;
                if (ErrorRows.Count > 0)
                {
                    if (preserveSelection && !string.IsNullOrWhiteSpace(selectedDeleted))
                    {
                        resolvedIndex = -1;
                        for (var i = 0; i < ErrorRows.Count; i++)
                        {
                            if (!string.Equals(ErrorRows[i].DeletedElement, selectedDeleted, StringComparison.OrdinalIgnoreCase))
                                continue;

                            resolvedIndex = i;
                            break;
                        }
                    }

                    if (resolvedIndex < 0)
                    {
                        resolvedIndex = preserveSelection && preservedIndex >= 0 && preservedIndex < ErrorRows.Count
                            ? preservedIndex
                            : 0;
                    }
                }

                _currentIndex = resolvedIndex;
                UpdateNavigationButtons();
                RefreshGridBinding();
                UpdateErrorLogStatusText();
                UpdateUnresolvedErrorCount();
            }
            finally
            {
                _applyingFromStore = false;
            }
        }
        /// <summary>
        /// Counts all rows, resolved ones included: 0 gives "No error found.", 1 the singular text,
        /// 4 gives "4 errors found.".
        /// </summary>
        private void UpdateErrorLogStatusText()
        {
            var count = ErrorRows?.Count ?? 0;
            if (count == 0)
            {
                ErrorLogStatusText.Text = "No error found.";
                return;
            }
            if (count == 1)
            {
                ErrorLogStatusText.Text = "1 error found.";
                return;
            }
            ErrorLogStatusText.Text = $"{count} errors found.";
        }
        /// <summary>
        /// Example: 5 rows with 2 resolved give 3. The store is updated only when the change came
        /// from the user, not while entries are being applied from the store.
        /// </summary>
        private void UpdateUnresolvedErrorCount()
        {
            var count = ErrorRows?.Count(e => !e.isResolved) ?? 0;
            UnresolvedErrorCount = count;
            Run.InputOutput.Log($"Unresolved error count updated: {count}");
            if (_applyingFromStore) return;
            PublishCurrentRowsToStore();
        }
        /// <summary>
        /// Each row becomes a new entry with its own copy of the connected-element list, so the
        /// store does not share list instances with the grid rows.
        /// </summary>
        private void PublishCurrentRowsToStore()
        {
            _publishingResolveState = true;
            try
            {
                var snapshot = (ErrorRows ?? new ObservableCollection<ErrorItem>())
                    .Select(r => new DeletedElementErrorLogEntry
                    {
                        DeletedElement = r.DeletedElement,
                        ConnectedElements = r.ConnectedElements != null
                            ? new List<string>(r.ConnectedElements)
                            : new List<string>(),
                        Category = r.Category,
                        ElementId = r.ElementId,
                        IsResolved = r.isResolved
                    })
                    .ToList();

                ErrorLogStore.ReplaceVisibleEntries(snapshot, raiseEvent: true);
            }
            finally
            {
                _publishingResolveState = false;
            }
        }
        /// <summary>
        /// Resetting ItemsSource to null and back makes the grid regenerate its rows, so changed
        /// item values such as isResolved show up. It also clears the selection, which is then
        /// reapplied from _currentIndex.
        /// </summary>
        private void RefreshGridBinding()
        {
            ErrorDataGrid.ItemsSource = null;
            ErrorDataGrid.ItemsSource = ErrorRows;
            ApplyGridSelection(_currentIndex);
            LogVirtualizationState();
        }
        private void ErrorDataGrid_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (!_virtualizationLoggingEnabled) return;
            if (e.VerticalChange == 0 && e.HorizontalChange == 0) return;
            LogVirtualizationState();
        }
        /// <summary>
        /// Counts the rows that currently have a container, meaning they are materialized rather
        /// than virtualized, and logs that count with the total.
        /// </summary>
        private void LogVirtualizationState()
        {
            if (!_virtualizationLoggingEnabled)
                return;
            if (ErrorDataGrid == null) return;
            var total = ErrorDataGrid.Items?.Count ?? 0;
            if (total == 0)
            {
                Run.InputOutput.Log("ErrorDiagnosisWindow virtualization: total = 0 rows and virtualization got 0");
                return;
            }
            var virtualized = 0;
            for (var i = 0; i < total; i++)
            {
                // Only materialized rows have a generator container; virtualized rows return null.
                if (ErrorDataGrid.ItemContainerGenerator.ContainerFromIndex(i) is DataGridRow)
                    virtualized++;
            }
            Run.InputOutput.Log($"ErrorDiagnosisWindow virtualization: total = {total} rows and virtualization got {virtualized}");
        }
        /// <summary>
        /// Returns null for -1 or for an index beyond the rows, for example right after the rows
        /// shrink.
        /// </summary>
        private ErrorItem CurrentError()
        {
            if (_currentIndex < 0 || _currentIndex >= ErrorRows.Count)
                return null;
            return ErrorRows[_currentIndex];
        }
        /// <summary>
        /// Follows clicks in the grid. If nothing is selected, _currentIndex keeps its last value,
        /// and IndexOf gives -1 for an item that is not in ErrorRows.
        /// </summary>
        private void ErrorDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_syncingGridSelection) return;
            if (ErrorDataGrid.SelectedItem is ErrorItem clickedRow)
            {
                _currentIndex = ErrorRows.IndexOf(clickedRow);
            }
            else if (ErrorDataGrid.SelectedIndex >= 0 && ErrorDataGrid.SelectedIndex < ErrorRows.Count)
            {
                _currentIndex = ErrorDataGrid.SelectedIndex;
            }
            UpdateNavigationButtons();
        }
        /// <summary>
        /// An index out of range clears the selection. Otherwise the row is selected and focused
        /// with the guard on, and scrolling is queued at Loaded priority so it runs after the
        /// rebound grid has laid out. It is skipped if another row was selected in the meantime.
        /// </summary>
        private void ApplyGridSelection(int index)
        {
            if (index < 0 || index >= ErrorRows.Count)
            {
                _syncingGridSelection = true;
                try { ErrorDataGrid.SelectedItem = null; }
                finally { _syncingGridSelection = false; }
                return;
            }
            var row = ErrorRows[index];
            _syncingGridSelection = true;
            try
            {
                ErrorDataGrid.SelectedItem = row;
                ErrorDataGrid.Focus();
            }
            finally
            {
                _syncingGridSelection = false;
            }
            _currentIndex = index;
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                if (index < 0 || index >= ErrorRows.Count ||
                    !ReferenceEquals(ErrorDataGrid.SelectedItem, ErrorRows[index]))
                    return;
                ErrorDataGrid.ScrollIntoView(ErrorRows[index]);
            }));
        }
        /// <summary>
        /// With 3 rows and index 2, Previous is enabled and Next is disabled; with index -1 or no
        /// rows, both are disabled.
        /// </summary>
        private void UpdateNavigationButtons()
        {
            PreviousButton.IsEnabled = ErrorRows.Count > 0 && _currentIndex > 0;
            NextButton.IsEnabled = ErrorRows.Count > 0 && _currentIndex >= 0 && _currentIndex < (ErrorRows.Count - 1);
        }
        /// <summary>
        /// Moves one row and then asks Revit to focus that row's connected elements quietly, with
        /// no message boxes.
        /// </summary>
        private void PreviousButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentIndex > 0)
            {
                ApplyGridSelection(_currentIndex - 1);
                TryFocusConnectedElementsInRevit(showWarnings: false);
            }
            UpdateNavigationButtons();
        }
        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentIndex >= 0 && _currentIndex < ErrorRows.Count - 1)
            {
                ApplyGridSelection(_currentIndex + 1);
                TryFocusConnectedElementsInRevit(showWarnings: false);
            }
            UpdateNavigationButtons();
        }
        private void FocusErrorButton_Click(object sender, RoutedEventArgs e)
        {
            TryFocusConnectedElementsInRevit(showWarnings: true);
        }
        /// <summary>
        /// Each row's button carries its ErrorItem in Tag, so this focuses that row without
        /// changing _currentIndex.
        /// </summary>
        private void FocusRowButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button && button.Tag is ErrorItem error)
                {
                    TryFocusConnectedElementsInRevit(error, showWarnings: true);
                }
            }
            catch (Exception ex)
            {
                Run.InputOutput.Error($"Error in FocusRowButton_Click: {ex.Message}");
                Run.InputOutput.Error($"StackTrace: {ex.StackTrace}");
            }
        }
        private void TryFocusConnectedElementsInRevit(bool showWarnings)
        {
            TryFocusConnectedElementsInRevit(CurrentError(), showWarnings);
        }
        /// <summary>
        /// Blank ids are dropped before the handler receives them. The Revit work runs later in the
        /// external event handler, because a modeless control cannot call the Revit API directly.
        /// </summary>
        private void TryFocusConnectedElementsInRevit(ErrorItem err, bool showWarnings)
        {
            try
            {
                var uiApp = SessionManager?.UiApplication;
                if (uiApp?.ActiveUIDocument == null)
                {
                    if (showWarnings)
                        MessageBox.Show("No active Revit document.", "Error logs");
                    return;
                }
                if (err == null)
                    return;
                var ids = err.ConnectedElements?
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .ToList();
                if (ids == null || ids.Count == 0)
                {
                    if (showWarnings)
                        MessageBox.Show("No connected elements found in the model for this row.", "Error logs");
                    return;
                }
                ErrorrDiagnosisEventManager.ErrorLogFocusHandler.SetParameters(uiApp, ids);
                TryRaiseErrorLogExternalEvent(ErrorrDiagnosisEventManager.ErrorLogFocusEvent, "Focus connected elements",showWarnings);
            }
            catch (Exception ex)
            {
                Run.InputOutput.Log($"ErrorDiagnosisWindow.TryFocusConnectedElementsInRevit: {ex.Message}");
                Run.InputOutput.Log(ex.StackTrace);
                if (showWarnings)
                    MessageBox.Show($"Could not focus elements: {ex.Message}", "Error logs");
            }
        }
        /// <summary>
        /// Works on the selected row, passing its first connected element separately along with the
        /// whole list; the list here is not filtered for blank ids.
        /// </summary>
        private void Open2DViewButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var err = CurrentError();
                var uiDoc = TryGetUiDoc();
                if (uiDoc == null)
                {
                    MessageBox.Show("No active Revit document.", "Error logs");
                    return;
                }
                if (err?.ConnectedElements == null || err.ConnectedElements.Count == 0)
                {
                    MessageBox.Show("No connected elements for 2D view.", "Error logs");
                    return;
                }
                var document = uiDoc.Document;
                ErrorrDiagnosisEventManager.ErrorLogOpen2DHandler.SetParameters(
                    document,
                    err.ConnectedElements[0],
                    err.ConnectedElements);
                TryRaiseErrorLogExternalEvent(ErrorrDiagnosisEventManager.ErrorLogOpen2DEvent, "Open 2D view",true);
            }
            catch (Exception ex)
            {
                Run.InputOutput.Log($"ErrorDiagnosisWindow.Open2DViewButton_Click: {ex.Message}");
                Run.InputOutput.Log(ex.StackTrace);
                MessageBox.Show($"Could not open 2D view: {ex.Message}", "Error logs");
            }
        }
        /// <summary>
        /// Needs exactly two elements selected in Revit; First and Last take them in the order the
        /// selection collection enumerates.
        /// </summary>
        private void AutoConnectButton_Click(object sender, RoutedEventArgs e)
        {
            var uiDoc = TryGetUiDoc();
            if (uiDoc == null)
            {
                MessageBox.Show("No active Revit document.", "Error logs");
                return;
            }
            try
            {
                var ids = uiDoc.Selection.GetElementIds();
                if (ids.Count != 2)
                {
                    MessageBox.Show("Select exactly two elements to auto-connect.", "Error logs");
                    return;
                }
                var doc = uiDoc.Document;
                var element1 = doc.GetElement(ids.First());
                var element2 = doc.GetElement(ids.Last());
                ErrorrDiagnosisEventManager.ErrorLogConnectHandler.SetParameters(doc, element1, element2);
                TryRaiseErrorLogExternalEvent(ErrorrDiagnosisEventManager.ErrorLogConnectEvent, "Auto connect",true);
            }
            catch (Exception ex)
            {
                Run.InputOutput.Log($"ErrorDiagnosisWindow.AutoConnectButton_Click: {ex.Message}");
                Run.InputOutput.Log(ex.StackTrace);
                MessageBox.Show($"Auto connect: {ex.Message}", "Error logs");
            }
        }
        /// <summary>
        /// When TryRaise fails, the request value it reports is included in the message, and false
        /// is returned.
        /// </summary>
        private static bool TryRaiseErrorLogExternalEvent(ExternalEvent externalEvent, string operationName, bool showWarnings)
        {
            if (ErrorrDiagnosisEventManager.TryRaise(externalEvent, operationName, out var request))
                return true;
            if (showWarnings)
            {
                MessageBox.Show(
                    $"Revit could not run '{operationName}' ({request}). Finish the current Revit command and try again.",
                    "Error logs");
            }
            return false;
        }
        /// <summary>
        /// Marks the row unresolved and dirty, redraws the grid and recounts; because no store
        /// apply is running, the new state is also published to the store.
        /// </summary>
        private void UnresolveButton_Click(object sender, RoutedEventArgs e)
        {
            var err = CurrentError();
            if (err == null)
                return;
            err.isResolved = false;
            _errorLogDirty = true;
            RefreshGridBinding();
            UpdateNavigationButtons();
            UpdateUnresolvedErrorCount();
        }
        private void ResolveButton_Click(object sender, RoutedEventArgs e)
        {
            var err = CurrentError();
            if (err == null)
                return;
            err.isResolved = true;
            _errorLogDirty = true;
            RefreshGridBinding();
            UpdateNavigationButtons();
            UpdateUnresolvedErrorCount();
        }
        /// <summary>
        /// Copies every row into new entries and hands them to the configuration manager. The dirty
        /// flag is cleared only on success, so a failed save is retried by a later close or
        /// refresh. warnIfNoConfig chooses a message box over a log line when no configuration is
        /// loaded.
        /// </summary>
        public bool TryPersistErrorLogToProjectConfig(bool warnIfNoConfig)
        {
            var cm = Run.GlobalData.configManager;
            if (cm == null || !cm.HasConfiguration)
            {
                if (warnIfNoConfig)
                {
                    MessageBox.Show(
                        "No project configuration is loaded; changes are not persisted. Load a project JSON from the wizard first.",
                        "Error logs");
                }
                else
                {
                    Run.InputOutput.Log("ErrorDiagnosisWindow: skipped error log save (no project configuration loaded).");
                }
                return false;
            }
            Run.InputOutput.Log("Trying to persist error log to project config");
            try
            {
                var rows = (ErrorRows ?? new ObservableCollection<ErrorItem>()).Select(r => new DeletedElementErrorLogEntry
                {
                    DeletedElement = r.DeletedElement,
                    ConnectedElements = r.ConnectedElements != null ? new List<string>(r.ConnectedElements) : new List<string>(),
                    Category = r.Category,
                    ElementId = r.ElementId,
                    IsResolved = r.isResolved
                }).ToList();
                cm.ReplaceDeletedElementErrorLogRows(rows);
                _errorLogDirty = false;
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not save error log to project config: {ex.Message}", "Error logs");
                return false;
            }
        }
    }
}
