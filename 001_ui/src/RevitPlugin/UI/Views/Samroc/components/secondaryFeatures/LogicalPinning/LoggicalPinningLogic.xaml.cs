/*
 * A WPF control that keeps the list of logically pinned elements and mirrors their unique ids in a
 * static set shared by every instance. From this control the user can add elements by picking in
 * Revit, filter the list by the current Revit selection, highlight, navigate to, remove and
 * persist them. Data arrives either as integer ids from the project configuration or as unique ids
 * from the static set, converted through the Run.GlobalData.Conversion map. It goes back to the
 * configuration as integer ids. Revit work is handed off through external events, whose callbacks
 * return to the dispatcher before touching the bound collections. Changes rebuild the visible list
 * and raise PropertyChanged for the count texts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using RevitPlugin.UI.Views.Samroc.EventHandlers;
using RevitPlugin_Solvivo_rest.UI.Views.Wizard;
using static RevitPlugin.UI.Views.Samroc.EventHandlers.ExternalEvenetManager;

namespace RevitPlugin.UI.Views.Samroc.components.secondaryFeatures.LogicalPinning
{
    public partial class LoggicalPinningUI : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Full ordered list of pinned rows for this control, with the most recently inserted rows
        /// at index 0.
        /// </summary>
        private readonly ObservableCollection<LogicalPinnedElementRow> _pinnedElements;
        /// <summary>
        /// Rows bound to the view. These match _pinnedElements unless a selection filter is active,
        /// in which case they hold only the filtered subset.
        /// </summary>
        private readonly ObservableCollection<LogicalPinnedElementRow> _visiblePinnedElements;
        /// <summary>
        /// Temporary elements reported by the navigate handler for highlighting. They are handed to
        /// the delete event at the next navigation.
        /// </summary>
        private readonly ObservableCollection<ElementId> _highlightedElements;
        /// <summary>
        /// Static across instances. Once true, GetCurrentLogicallyPinnedElementIds copies the
        /// static set instead of rebuilding the ids from the configuration.
        /// </summary>
        private static bool _hasLoadedLogicallyPinnedElementIds;
        /// <summary>
        /// Value shown by NewlyAddedText. Loads and removals reset it to zero.
        /// </summary>
        private int _newlyAddedCount;
        /// <summary>
        /// Set once the list has been filled, by the constructor or by Loaded, so that Loaded does
        /// not load again.
        /// </summary>
        private bool _loadedFromConfig;
        /// <summary>
        /// Controls whether FilteredPinnedText shows a count, and whether adds and removes keep the
        /// visible subset instead of showing every row.
        /// </summary>
        private bool _filterActive;

        /// <summary>
        /// Hold ids of elements that being pinned logically
        /// </summary>
        public static HashSet<string> LogicallyPinnedElementIds = new HashSet<string>();

        /// <summary>
        /// to maintain if there is any changes in our static pinned element ids
        /// </summary>
        public static bool IsLoggicallyPinnedElementIdsChanged = false;

        /// <summary>
        /// Passing null defers loading to the Loaded handler.
        /// </summary>
        public LoggicalPinningUI()
            : this(null)
        {
        }

        /// <summary>
        /// When ids are supplied, they are used only if the static set is empty; otherwise the
        /// static set wins and the argument is ignored. Either way, _loadedFromConfig stops Loaded
        /// from reloading.
        /// </summary>
        public LoggicalPinningUI(IEnumerable<long> loggicallyPinnedElementIds)
        {
            _pinnedElements = new ObservableCollection<LogicalPinnedElementRow>();
            _visiblePinnedElements = new ObservableCollection<LogicalPinnedElementRow>();
            _highlightedElements = new ObservableCollection<ElementId>();

            InitializeComponent();

            // Both values are discarded, so the reads only make the property getters run here in
            // the constructor rather than at the first button click.
            _ = LoggicalPinningExternalEventManager.PickEvent;
            _ = LoggicalPinningExternalEventManager.HighlightEvent;

            Loaded += LoggicalPinningUI_Loaded;
            Unloaded += LoggicalPinningUI_Unloaded;

            if (loggicallyPinnedElementIds != null)
            {
                if (LogicallyPinnedElementIds.Count == 0)
                {
                    LoadPinnedElements(loggicallyPinnedElementIds);
                }
                else
                {
                    LoadPinnedElementUniqueIds(LogicallyPinnedElementIds);
                }
                _loadedFromConfig = true;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<LogicalPinnedElementRow> VisiblePinnedElements
        {
            get { return _visiblePinnedElements; }
        }

        public string TotalPinnedText
        {
            get { return $"Total number of Logical Pinned elements: {_pinnedElements.Count}"; }
        }

        /// <summary>
        /// Returns an empty string when no filter is active, so the filtered count shows no text.
        /// </summary>
        public string FilteredPinnedText
        {
            get
            {
                if (!_filterActive)
                {
                    return string.Empty;
                }

                return $"Filtered Logical Pinned elements: {_visiblePinnedElements.Count}";
            }
        }

        public string NewlyAddedText
        {
            get { return $"Newly added Logical Pinned elements: {_newlyAddedCount}"; }
        }

        /// <summary>
        /// The static set is preferred over the configuration, so ids added or removed earlier in
        /// the session win over saved ones. If configManager, the configuration or its list is
        /// null, nothing loads, but the flag is still set.
        /// </summary>
        private void LoggicalPinningUI_Loaded(object sender, RoutedEventArgs e)
        {
            if (!_loadedFromConfig)
            {
                if (LogicallyPinnedElementIds.Count > 0)
                {
                    LoadPinnedElementUniqueIds(LogicallyPinnedElementIds);
                }
                else
                {
                    var loggicallyPinnedElements = Run.GlobalData.configManager?.CurrentConfiguration?.LoggicallyPinnedElements;
                    if (loggicallyPinnedElements != null)
                    {
                        LoadPinnedElements(loggicallyPinnedElements);
                    }
                }
                _loadedFromConfig = true;
            }
        }

        /// <summary>
        /// Detaches both handlers, so the load logic runs at most once even if the control is
        /// loaded again later.
        /// </summary>
        private void LoggicalPinningUI_Unloaded(object sender, RoutedEventArgs e)
        {
            Loaded -= LoggicalPinningUI_Loaded;
            Unloaded -= LoggicalPinningUI_Unloaded;
        }

        private void PinFromBaseFile_Click(object sender, RoutedEventArgs e)
        {
            BeginPickSelection(fromLinkedFile: false);
        }

        private void PinFromLinkedFile_Click(object sender, RoutedEventArgs e)
        {
            BeginPickSelection(fromLinkedFile: true);
        }

        /// <summary>
        /// Hides the host window so the user can pick in Revit, stores the request on PickHandler
        /// and raises the event. The completion callback adds the picked ids and shows the window
        /// again.
        /// </summary>
        private void BeginPickSelection(bool fromLinkedFile)
        {
            Window hostWindow = null;

            try
            {
                hostWindow = Window.GetWindow(this);
                hostWindow?.Hide();

                LoggicalPinningExternalEventManager.PickHandler.Request = new LoggicalPinningPickRequest
                {
                    FromLinkedFile = fromLinkedFile,
                    HostWindow = hostWindow,
                    OnCompleted = pickedElementIds =>
                    {
                        // Queues the work on the control's dispatcher, because the collections it
                        // changes are bound to the view.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            AddPinnedElements(pickedElementIds, fromLinkedFile);
                            hostWindow?.Show();
                            hostWindow?.Activate();
                        }));
                    }
                };

                LoggicalPinningExternalEventManager.PickEvent.Raise();
            }
            catch (Exception ex)
            {
                Run.InputOutput.Log($"Logical pinning pick error: {ex.Message}");
                // Looks the window up again rather than using hostWindow, which stays null if
                // GetWindow itself threw.
                Window.GetWindow(this)?.Show();
            }
        }

        private void FilterSelection_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A null or empty selection clears the filter. Otherwise only pinned rows whose
                // unique id is selected stay, in list order, and selected ids that are not pinned
                // are ignored. Example: with A, B and C pinned and B and D selected, only B is
                // visible.
                ExternalEvenetManager.GetRevitSelectionHandler.OnSelectionReceived = selectedUniqueIds =>
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (selectedUniqueIds == null || selectedUniqueIds.Count == 0)
                        {
                            ClearFilter();
                            return;
                        }

                        var selected = new HashSet<string>(selectedUniqueIds);
                        var filteredRows = _pinnedElements
                            .Where(row => selected.Contains(row.ElementUniqueId))
                            .ToList();

                        _filterActive = true;
                        RefreshVisiblePinnedElements(filteredRows);
                    }));
                };

                ExternalEvenetManager.GetRevitSelectionEvent.Raise();
            }
            catch (Exception ex)
            {
                Run.InputOutput.Log($"Logical pinning filter error: {ex.Message}");
            }
        }

        private void ClearFilter_Click(object sender, RoutedEventArgs e)
        {
            ClearFilter();
        }

        private void ClearFilter()
        {
            _filterActive = false;
            RefreshVisiblePinnedElements(_pinnedElements);
        }

        private void HighlightPinnedElements_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Sends only the visible rows, so while a filter is active just the filtered
                // subset is highlighted.
                LoggicalPinningExternalEventManager.HighlightHandler.ElementUniqueIds = _visiblePinnedElements
                    .Select(row => row.ElementUniqueId)
                    .ToList();
                LoggicalPinningExternalEventManager.HighlightEvent.Raise();
            }
            catch (Exception ex)
            {
                Run.InputOutput.Log($"Logical pinning highlight error: {ex.Message}");
            }
        }

        private void RemovePinnedElement_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            // The row to remove comes from the Tag of the clicked button.
            var row = button?.Tag as LogicalPinnedElementRow;

            if (row != null)
            {
                RemoveRow(row.ElementUniqueId);
                if (_filterActive)
                {
                    // The visible ids are snapshotted before RefreshVisiblePinnedElements clears
                    // the visible list. The removed row is already gone from _pinnedElements, so
                    // it drops out while the other filtered rows stay.
                    var selected = new HashSet<string>(_visiblePinnedElements.Select(r => r.ElementUniqueId));
                    RefreshVisiblePinnedElements(
                        _pinnedElements.Where(r => selected.Contains(r.ElementUniqueId)));
                }
                else
                {
                    RefreshVisiblePinnedElements(_pinnedElements);
                }
                // A removal resets the newly-added count to zero.
                RefreshCounts(0);
            }
        }

        private void NavigateToElement_Click(object sender, RoutedEventArgs e)
        {
            Hyperlink hyperlink = sender as Hyperlink;
            var row = hyperlink?.Tag as LogicalPinnedElementRow;
            if (row != null)
            {
                try
                {
                    // The delete handler gets its own copy because _highlightedElements is cleared
                    // right after the event is raised.
                    var elementsToDelete = new List<ElementId>();
                    foreach (var element in _highlightedElements)
                    {
                        elementsToDelete.Add(element);
                    }

                    DeleteHighlightedElementHandler.ElementsToDelete = elementsToDelete;
                    DeleteHighlightedElementsEvent.Raise();
                    _highlightedElements.Clear();

                    // The same unique id fills both slots because a pinned row refers to a single
                    // element.
                    NavigateHandler.ElementId1 = row.ElementUniqueId;
                    NavigateHandler.ElementId2 = row.ElementUniqueId;
                    NavigateHandler.ElementsMissing = null;
                    NavigateHandler.EitherElementNotExists = (eitherElementNotExists) =>
                    {
                        if (eitherElementNotExists)
                        {
                            Run.InputOutput.Log("Element does not exist for navigation.");
                        }
                    };

                    // Highlight elements reported by the handler are recorded on the dispatcher,
                    // so the next navigation can hand them to the delete event.
                    NavigateHandler.ElementsCreatedForHighlighting = (highlightedElements) =>
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            foreach (var element in highlightedElements)
                            {
                                _highlightedElements.Add(element);
                            }
                        }));
                    };

                    ExternalEvenetManager.NavigateEvent.Raise();
                }
                catch (Exception ex)
                {
                    Run.InputOutput.Log($"Error in NavigateToElement: {ex.Message}");
                }
            }
        }

        public void PersistPinnedElementsToProjectConfig()
        {
            try
            {
                var configManager = Run.GlobalData.configManager;
                // Does nothing when there is no configuration manager or no loaded configuration.
                if (configManager == null || !configManager.HasConfiguration)
                {
                    return;
                }

                // Keeps only positive, distinct integer ids, which drops the -1 given to unmapped
                // unique ids. Example: rows with ids 12, -1 and 12 persist as [12].
                var pinnedIntIds = _pinnedElements
                    .Select(row => row.ElementIntId)
                    .Where(id => id > 0)
                    .Distinct()
                    .ToList();

                configManager.UpdateConfiguration(config =>
                {
                    if (config.LoggicallyPinnedElements == null)
                    {
                        config.LoggicallyPinnedElements = new List<long>();
                    }

                    // Clear followed by AddRange replaces the saved list instead of merging into
                    // it.
                    config.LoggicallyPinnedElements.Clear();
                    config.LoggicallyPinnedElements.AddRange(pinnedIntIds);
                });
                configManager.Save();
                Run.InputOutput.Log($"Logical pinning: persisted {pinnedIntIds.Count} pinned element(s).");
            }
            catch (Exception ex)
            {
                // Failures are logged, not rethrown.
                Run.InputOutput.Log($"Logical pinning persist error: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the shared set. Before any load, it rebuilds
        /// the ids from the configuration's integer ids, drops those missing from the conversion
        /// map, and neither fills the static set nor sets the loaded flag.
        /// </summary>
        public static HashSet<string> GetCurrentLogicallyPinnedElementIds()
        {
            if (_hasLoadedLogicallyPinnedElementIds)
            {
                return new HashSet<string>(LogicallyPinnedElementIds);
            }

            var elementIds = new HashSet<string>();
            var pinnedIntIds = NormalizeElementIntIds(Run.GlobalData.configManager?.CurrentConfiguration?.LoggicallyPinnedElements);

            foreach (var intId in pinnedIntIds)
            {
                var uniqueId = GetUniqueIdFromIntId(intId);
                if (!string.IsNullOrEmpty(uniqueId))
                {
                    elementIds.Add(uniqueId);
                }
            }

            return elementIds;
        }

        /// <summary>
        /// Rebuilds the list from integer ids and skips any id without a unique-id mapping. It then
        /// reconciles the static set with that list, adding found ids and removing all others, and
        /// sets the changed flag whenever the set's membership changes.
        /// </summary>
        private void LoadPinnedElements(IEnumerable<long> elementIntIds)
        {
            _pinnedElements.Clear();

            var allPinnedUniqueIds = new HashSet<string>();

            var pinnedIntIds = NormalizeElementIntIds(elementIntIds);
            // Walking in reverse while inserting at 0 keeps the input order. Example: for [5, 7,
            // 9] it inserts 9, then 7, then 5, giving 5, 7, 9.
            foreach (var intId in pinnedIntIds.Reverse())
            {
                var uniqueId = GetUniqueIdFromIntId(intId);
                if (!string.IsNullOrEmpty(uniqueId))
                {
                    allPinnedUniqueIds.Add(uniqueId);
                    _pinnedElements.Insert(0, new LogicalPinnedElementRow(uniqueId, intId, false));
                    if (!LogicallyPinnedElementIds.Contains(uniqueId))
                    {
                        IsLoggicallyPinnedElementIdsChanged = true;
                    }
                    LogicallyPinnedElementIds.Add(uniqueId);
                }
            }

            // Except is copied into a new set first, because removing from
            // LogicallyPinnedElementIds while lazily enumerating a query over it would change the
            // collection under enumeration.
            foreach (var unpinnedId in new HashSet<string>(LogicallyPinnedElementIds.Except(allPinnedUniqueIds)))
            {
                IsLoggicallyPinnedElementIdsChanged = true;
                LogicallyPinnedElementIds.Remove(unpinnedId);
            }

            RefreshVisiblePinnedElements(_pinnedElements);
            RefreshCounts(0);
            _hasLoadedLogicallyPinnedElementIds = true;
        }

        /// <summary>
        /// Rebuilds the list from unique ids without touching the static set or the changed flag.
        /// Ids missing from the conversion map get integer id -1, so they stay listed but are
        /// dropped when the list is persisted.
        /// </summary>
        private void LoadPinnedElementUniqueIds(IEnumerable<string> elementUniqueIds)
        {
            _pinnedElements.Clear();

            var uniqueIds = NormalizeElementUniqueIds(elementUniqueIds);
            foreach (var uniqueId in uniqueIds.Reverse())
            {
                _pinnedElements.Insert(0, new LogicalPinnedElementRow(uniqueId, GetIntIdFromUniqueId(uniqueId), false));
            }

            RefreshVisiblePinnedElements(_pinnedElements);
            RefreshCounts(0);
            _hasLoadedLogicallyPinnedElementIds = true;
        }

        /// <summary>
        /// Adds newly picked pinned elements to the current set. Existing unique ids are preserved,
        /// and newly added ids are placed at the beginning of the list.
        /// </summary>
        private void AddPinnedElements(IEnumerable<string> elementUniqueIds, bool fromLinkedFile)
        {
            int newlyAddedCount = 0;
            // ToList materializes the lazy normalization once before the list is modified inside
            // the loop.
            var uniqueIds = NormalizeElementUniqueIds(elementUniqueIds).ToList();

            foreach (var uniqueId in uniqueIds)
            {
                var intId = GetIntIdFromUniqueId(uniqueId);
                // Removing an existing row before reinserting it moves the row to the top instead
                // of duplicating it. Because RemoveRow also takes the id out of the static set,
                // picking an already pinned element again sets the changed flag.
                bool wasAlreadyPresent = RemoveRow(uniqueId);
                // Each picked id goes to the front, so the last one picked ends up first. Example:
                // picking A then B onto a list holding C gives B, A, C.
                _pinnedElements.Insert(0, new LogicalPinnedElementRow(uniqueId, intId, fromLinkedFile));
                if (!LogicallyPinnedElementIds.Contains(uniqueId))
                {
                    IsLoggicallyPinnedElementIdsChanged = true;
                }
                LogicallyPinnedElementIds.Add(uniqueId);
                _hasLoadedLogicallyPinnedElementIds = true;

                // Only ids not already listed count as new. Example: picking A and B while A is
                // already listed gives a count of 1.
                if (!wasAlreadyPresent)
                {
                    newlyAddedCount++;
                }
            }
            // With a filter active, only previously visible ids stay visible. Newly added rows
            // stay hidden until the filter is cleared.
            if (_filterActive)
            {
                var selected = new HashSet<string>(_visiblePinnedElements.Select(r => r.ElementUniqueId));
                RefreshVisiblePinnedElements(
                    _pinnedElements.Where(r => selected.Contains(r.ElementUniqueId)));
            }
            else
            {
                RefreshVisiblePinnedElements(_pinnedElements);
            }
            RefreshCounts(newlyAddedCount);
        }

        /// <summary>
        /// Matches the unique id ordinally and reports whether a row was removed. It also removes
        /// the id from the static set and marks the set as loaded.
        /// </summary>
        private bool RemoveRow(string elementUniqueId)
        {
            var existingRow = _pinnedElements.FirstOrDefault(row =>
                string.Equals(row.ElementUniqueId, elementUniqueId, StringComparison.Ordinal));

            if (existingRow == null)
            {
                return false;
            }

            _pinnedElements.Remove(existingRow);
            if (LogicallyPinnedElementIds.Contains(elementUniqueId))
            {
                IsLoggicallyPinnedElementIdsChanged = true;
            }
            LogicallyPinnedElementIds.Remove(elementUniqueId);
            _hasLoadedLogicallyPinnedElementIds = true;
            return true;
        }

        /// <summary>
        /// Lazily drops null or whitespace entries, trims the rest, and keeps only the first
        /// occurrence after trimming. Example: [" a", "a ", "", "b"] yields "a", "b".
        /// </summary>
        private static IEnumerable<string> NormalizeElementUniqueIds(IEnumerable<string> elementUniqueIds)
        {
            if (elementUniqueIds == null)
            {
                yield break;
            }

            var seen = new HashSet<string>();
            foreach (var item in elementUniqueIds)
            {
                if (string.IsNullOrWhiteSpace(item))
                {
                    continue;
                }

                var trimmed = item.Trim();
                if (seen.Add(trimmed))
                {
                    yield return trimmed;
                }
            }
        }

        /// <summary>
        /// Lazily drops zero, negative and repeated ids, keeping the first occurrence in input
        /// order.
        /// </summary>
        private static IEnumerable<long> NormalizeElementIntIds(IEnumerable<long> elementIntIds)
        {
            if (elementIntIds == null)
            {
                yield break;
            }

            var seen = new HashSet<long>();
            foreach (var item in elementIntIds)
            {
                if (item > 0 && seen.Add(item))
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Reverse lookup by a linear scan of the conversion map. It returns the first key whose
        /// value matches, or null when none does.
        /// </summary>
        private static string GetUniqueIdFromIntId(long intId)
        {
            foreach (var kvp in Run.GlobalData.Conversion)
            {
                if (kvp.Value == intId)
                {
                    return kvp.Key;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns -1 for unique ids missing from the conversion map, and persistence filters these
        /// out.
        /// </summary>
        private static long GetIntIdFromUniqueId(string uniqueId)
        {
            if (Run.GlobalData.Conversion.TryGetValue(uniqueId, out var intId))
            {
                return intId;
            }

            return -1;
        }

        /// <summary>
        /// rows is enumerated only after the visible list is cleared, so callers must not pass a
        /// query over _visiblePinnedElements itself. The remove and add paths snapshot its ids
        /// first for this reason.
        /// </summary>
        private void RefreshVisiblePinnedElements(IEnumerable<LogicalPinnedElementRow> rows)
        {
            _visiblePinnedElements.Clear();
            foreach (var row in rows)
            {
                _visiblePinnedElements.Add(row);
            }
            // Raises only FilteredPinnedText; the total and newly-added texts are refreshed
            // through RefreshCounts.
            OnPropertyChanged(nameof(FilteredPinnedText));
        }

        /// <summary>
        /// Stores the newly-added count and raises change notifications for all three count texts.
        /// </summary>
        private void RefreshCounts(int newlyAddedCount)
        {
            _newlyAddedCount = newlyAddedCount;
            OnPropertyChanged(nameof(TotalPinnedText));
            OnPropertyChanged(nameof(FilteredPinnedText));
            OnPropertyChanged(nameof(NewlyAddedText));
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
