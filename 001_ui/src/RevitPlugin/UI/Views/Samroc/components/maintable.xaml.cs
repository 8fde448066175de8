/*
 * A WPF user control that shows clash rows in a data grid and keeps a status snapshot of those
 * rows in the shared `Run.GlobalData.clashFile`. While attached to `AllRows`, it watches the
 * collection and each row's `StatusCurrent`. Any membership or status change re-takes the snapshot
 * and upserts it under the `Run.GlobalData.Gate` lock. The navigation button clears the elements
 * highlighted earlier and then raises a navigate event through `NavigateHandler`, whose callbacks
 * are marshalled back to the dispatcher to update row status and `HighlightedElements`. Grid
 * selection is mirrored into the bindable `SelectedRows`, and virtualization logging runs only
 * between `Loaded` and `Unloaded`.
 */
using DataStructure.Calvefen;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RevitPlugin.UI.Views.Samroc.helpers;
using System.Collections.ObjectModel;
using static RevitPlugin.UI.Views.Samroc.EventHandlers.ExternalEvenetManager;
using ElementId = Autodesk.Revit.DB.ElementId;

namespace RevitPlugin.UI.Views.Samroc.components
{
    public partial class Maintable : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Guards against subscribing twice to the same rows. It is set after a successful attach
        /// and cleared by every detach, so `AttachAllRowsObservers` is a no-op until the previous
        /// collection has been detached.
        /// </summary>
        private bool _isTrackingAllRows;
        /// <summary>
        /// True only between `Loaded` and `Unloaded`, so scroll events and row replacements that
        /// arrive while the control is not loaded produce no virtualization log lines.
        /// </summary>
        private bool _virtualizationLoggingEnabled;


        public Maintable()
        {
            InitializeComponent();
            
            // Subscribe to events
            this.Loaded += Maintable_Loaded;
            this.Unloaded += Maintable_Unloaded;
        }
        

        /// <summary>
        /// Loaded can follow a property change that already attached observers; in that case the
        /// tracking flag makes the attach call return early. The snapshot is still re-synced either
        /// way.
        /// </summary>
        private void Maintable_Loaded(object sender, RoutedEventArgs e)
        {
            AttachAllRowsObservers(AllRows);
            SyncGlobalClashSnapshot();
            _virtualizationLoggingEnabled = true;
            LogVirtualizationState();
        }
                
        /// <summary>
        /// Disables logging before detaching, so no scroll log runs against a control that is being
        /// torn down.
        /// </summary>
        private void Maintable_Unloaded(object sender, RoutedEventArgs e)
        {
            _virtualizationLoggingEnabled = false;
            DetachAllRowsObservers(AllRows);
        }

        /// <summary>
        /// Prefers `AllRows` and falls back to `TableRows`. For example, with `AllRows` null and
        /// `TableRows` holding 5 rows, the 5 table rows are returned. With both null, an empty
        /// sequence is returned, so callers can iterate without null checks.
        /// </summary>
        private IEnumerable<CalvefenMainRow> GetRowsForPersistence()
        {
            Run.InputOutput.Log("GetRowsForPersistence called", "GetRowsForPersistence");
            Run.InputOutput.Log("AllRows: " + (AllRows == null ? "null" : AllRows.Count.ToString()), "GetRowsForPersistence");
            Run.InputOutput.Log("TableRows: " + (TableRows == null ? "null" : TableRows.Count.ToString()), "GetRowsForPersistence");
            return AllRows ?? TableRows ?? Enumerable.Empty<CalvefenMainRow>();
        }
        

        /// <summary>
        /// Detach must come before attach: detaching resets `_isTrackingAllRows`, and without that
        /// reset `AttachAllRowsObservers` would return early and the new collection would go
        /// unobserved.
        /// </summary>
        private void HandleAllRowsChanged(ObservableCollection<CalvefenMainRow> oldRows, ObservableCollection<CalvefenMainRow> newRows)
        {
            DetachAllRowsObservers(oldRows);
            AttachAllRowsObservers(newRows);
            SyncGlobalClashSnapshot();
        }

        /// <summary>
        /// Subscribes to the collection and to every non-null row. Rows added later are picked up
        /// through `OnAllRowsCollectionChanged`, not here.
        /// </summary>
        private void AttachAllRowsObservers(ObservableCollection<CalvefenMainRow> rows)
        {
            if (_isTrackingAllRows || rows == null)
            {
                return;
            }

            rows.CollectionChanged += OnAllRowsCollectionChanged;
            foreach (var row in rows)
            {
                if (row != null)
                {
                    row.PropertyChanged += OnTrackedRowPropertyChanged;
                }
            }

            _isTrackingAllRows = true;
        }

        /// <summary>
        /// Unsubscribes from the given collection even when the flag is false; removing a handler
        /// that was never added has no effect on .NET events.
        /// </summary>
        private void DetachAllRowsObservers(ObservableCollection<CalvefenMainRow> rows)
        {
            if (rows == null)
            {
                return;
            }

            rows.CollectionChanged -= OnAllRowsCollectionChanged;
            foreach (var row in rows)
            {
                if (row != null)
                {
                    row.PropertyChanged -= OnTrackedRowPropertyChanged;
                }
            }

            _isTrackingAllRows = false;
        }

        /// <summary>
        /// Keeps the per-row subscriptions in step with the collection: rows listed in `OldItems`
        /// lose the handler and rows in `NewItems` gain it. Any membership change then re-syncs the
        /// global snapshot.
        /// </summary>
        private void OnAllRowsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (CalvefenMainRow row in e.OldItems)
                {
                    if (row != null)
                    {
                        row.PropertyChanged -= OnTrackedRowPropertyChanged;
                    }
                }
            }

            if (e.NewItems != null)
            {
                foreach (CalvefenMainRow row in e.NewItems)
                {
                    if (row != null)
                    {
                        row.PropertyChanged += OnTrackedRowPropertyChanged;
                    }
                }
            }

            SyncGlobalClashSnapshot();
        }

        /// <summary>
        /// Only `StatusCurrent` changes matter for the shared snapshot; edits to any other row
        /// property are ignored.
        /// </summary>
        private void OnTrackedRowPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CalvefenMainRow.StatusCurrent))
            {
                SyncGlobalClashSnapshot();
            }
        }

        /// <summary>
        /// The snapshot is built outside the lock, and only the upsert and assignment happen under
        /// `Gate`. If either helper throws, the error is logged and swallowed, and `clashFile`
        /// keeps its previous value because the assignment never runs.
        /// </summary>
        private void SyncGlobalClashSnapshot()
        {
            Run.InputOutput.Log("SyncGlobalClashSnapshot called", "SyncGlobalClashSnapshot");
            Run.InputOutput.Log("AllRows: " + (AllRows == null ? "null" : AllRows.Count.ToString()), "SyncGlobalClashSnapshot");
            Run.InputOutput.Log("TableRows: " + (TableRows == null ? "null" : TableRows.Count.ToString()), "SyncGlobalClashSnapshot");
            try
            {
                var snapshot = HubarocHelpers.SnapshotClashRows(GetRowsForPersistence());
                lock (Run.GlobalData.Gate)
                {
                    Run.GlobalData.clashFile = HubarocHelpers.UpsertClashStatuses(
                        Run.GlobalData.clashFile,
                        snapshot);
                }
            }
            catch (Exception ex)
            {
                Run.InputOutput.Log($"SyncGlobalClashSnapshot failed: {ex.Message}", "SyncGlobalClashSnapshot");
            }
        }

        /// <summary>
        /// Scroll events with no vertical or horizontal movement are skipped, so only actual
        /// scrolling triggers the container count.
        /// </summary>
        private void MainDataGrid_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (!_virtualizationLoggingEnabled)
            {
                return;
            }

            if (e.VerticalChange == 0 && e.HorizontalChange == 0)
            {
                return;
            }

            LogVirtualizationState();
        }

        /// <summary>
        /// Counts the rows whose container is currently realized as a `DataGridRow`; unrealized
        /// indexes yield no container. For example, 500 items with 30 realized rows logs "total =
        /// 500 rows and virtualization got 30". Each call visits every index.
        /// </summary>
        private void LogVirtualizationState()
        {
            if (!_virtualizationLoggingEnabled)
            {
                return;
            }

            if (MainDataGrid == null)
            {
                return;
            }

            var totalRows = MainDataGrid.Items?.Count ?? 0;
            if (totalRows == 0)
            {
                Run.InputOutput.Log(
                    "Maintable virtualization: total = 0 rows and virtualization got 0",
                    "LogVirtualizationState");
                return;
            }

            var renderedRows = 0;
            for (int i = 0; i < totalRows; i++)
            {
                if (MainDataGrid.ItemContainerGenerator.ContainerFromIndex(i) is DataGridRow)
                {
                    renderedRows++;
                }
            }

            Run.InputOutput.Log(
                $"Maintable virtualization: total = {totalRows} rows and virtualization got {renderedRows}",
                "LogVirtualizationState");
        }
        

        // Method to add a new row programmatically
        public void AddRow(CalvefenMainRow row)
        {
            // Adds to `TableRows` only, not `AllRows`. `TableRows` must already be set, otherwise
            // the call throws.
            TableRows.Add(row);
        }

        // Method to add multiple rows
        public void AddRows(List<CalvefenMainRow> rows)
        {
            // Rows are added one at a time, so an observable `TableRows` raises one collection
            // change per row.
            foreach (var row in rows)
            {
                TableRows.Add(row);
            }
        }

        // Method to clear all rows
        public void ClearRows()
        {
            // Clears `TableRows` only; `AllRows` and the tracked subscriptions are left untouched.
            TableRows.Clear();
        }

        /// <summary>
        /// Marking the press handled during the preview phase stops the grid and the button from
        /// acting on it. Because of this, the normal button click does not drive navigation.
        /// </summary>
        private void NavigateButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void NavigateButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // Since the press was consumed, navigation is invoked directly with a synthesized
            // Click argument whose source is the button.
            NavigateCommand(sender, new RoutedEventArgs(Button.ClickEvent, sender));
        }

        /// <summary>
        /// Expects `sender` to be a `Button` whose `DataContext` is a row. The steps run in a fixed
        /// order: mark the active row, queue deletion of the old highlight elements, clear the
        /// list, configure `NavigateHandler`, then raise the navigate event.
        /// </summary>
        public void NavigateCommand(object sender, RoutedEventArgs e)
        {
            
            try
            {
                // If `sender` is not a `Button`, the `as` cast yields null and the property access
                // throws. That exception is caught below and rethrown.
                CalvefenMainRow row = (sender as Button).DataContext as CalvefenMainRow;

                if (row == null)
                {
                    return;
                }
                MarkActiveNavigationRow(row);
                Run.InputOutput.Log($"Row CLicked is : {row.element1Id} {row.element2Id}", "NavigateCommand");

                // The ids are copied into a new list because `HighlightedElements` is cleared
                // right after raising the delete event. Handing over the live collection would
                // leave the delete handler with an empty list.
                var deletableElements = new List<ElementId>();
                foreach (ElementId eid in HighlightedElements)
                {
                    deletableElements.Add(eid);
                }
                // First delete highlighted elements
                DeleteHighlightedElementHandler.ElementsToDelete = deletableElements;
                DeleteHighlightedElementsEvent.Raise();


                // Emptied now; the `ElementsCreatedForHighlighting` callback refills it with the
                // newly created elements, which the next navigation will delete.
                HighlightedElements.Clear();

                // Navigate to the elements
                Run.InputOutput.Log("Now highlighting the clash from source UIDs: " + row.Element1UID + " and " + row.Element2UID, "NavigateCommand");
                // The row's source UIDs, not `element1Id`/`element2Id`, are what the navigate
                // handler receives.
                NavigateHandler.ElementId1 = row.Element1UID;
                NavigateHandler.ElementId2 = row.Element2UID;
                NavigateHandler.Tree = this.HubarocTree;

                // The callback is posted through `Dispatcher.BeginInvoke` so the row status change
                // happens on the UI thread. A null status from `GetStatusForMissingClashSides`
                // leaves the row unchanged.
                NavigateHandler.ElementsMissing = (side1Missing, side2Missing) =>
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var status = HubarocHelpers.GetStatusForMissingClashSides(side1Missing, side2Missing);
                        if (status is not null)
                        {
                            row.ChangeStatus(status);
                        }
                    }));
                };
                // Any callback left from an earlier navigation is cleared.
                NavigateHandler.EitherElementNotExists = null;

                // Created ids are appended on the UI thread because `HighlightedElements` is a
                // bindable collection owned by this control.
                NavigateHandler.ElementsCreatedForHighlighting = (highlightedElements) =>
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        foreach (ElementId eid in highlightedElements)
                        {
                            HighlightedElements.Add(eid);
                        }
                    }));
                };
                NavigateEvent.Raise();
            }
            catch (Exception ex)
            {
                // The error is logged and then rethrown as a new exception that carries only the
                // message text.
                Run.InputOutput.Log("Error in NavigateCommand: " + ex.Message, "NavigateCommand");
                throw new Exception("Error in NavigateCommand: " + ex.Message);
            }

        }

        /// <summary>
        /// Sets `IsActiveNavigation` to true only on the row that is the same instance as
        /// `activeRow` and false on every other non-null row. A value-equal copy is therefore not
        /// marked.
        /// </summary>
        private void MarkActiveNavigationRow(CalvefenMainRow activeRow)
        {
            foreach (var row in GetRowsForPersistence())
            {
                if (row is null)
                {
                    continue;
                }

                row.IsActiveNavigation = ReferenceEquals(row, activeRow);
            }
        }

        /// <summary>
        /// Compares the grid's selection with `SelectedRows`, first by count and then by
        /// membership. For example, {A,B} against {A,B} returns true, and {A,C} against {A,B}
        /// returns false at C. Items that are not rows become null and fail the lookup unless null
        /// is in the set.
        /// </summary>
        private bool AllClashesSelectedSameAsSelectedRows(System.Collections.IList selectedItems)
        {
            try
            {
                if (SelectedRows is null)
                {
                    // Callers check for null before calling, so this path is reached only if that
                    // check is skipped.
                    throw new Exception("SelectedRows is null");
                }
                if (selectedItems.Count != SelectedRows.Count) return false;

                // Check if the rows in selectedItems are in SelectedRows
                var selectedRowsSet = new HashSet<CalvefenMainRow>(SelectedRows);
                foreach (var item in selectedItems)
                {
                    var row = item as CalvefenMainRow;
                    if (!selectedRowsSet.Contains(row))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Run.InputOutput.Log("Error in AllClashesSelectedSameAsSelectedRows: " + ex.Message, "AllClashesSelectedSameAsSelectedRows");
                throw new Exception("Error in AllClashesSelectedSameAsSelectedRows: " + ex.Message);
            }
        }


        /// <summary>
        /// Creates `SelectedRows` lazily on first use. When the grid's selection already matches,
        /// it returns without clearing and refilling the bound collection. Exceptions are logged
        /// with their stack trace and not rethrown, unlike in `NavigateCommand`.
        /// </summary>
        public void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var grid = sender as DataGrid;
                if (grid == null) return;

                if (SelectedRows is null)
                {
                    SelectedRows = new ObservableCollection<CalvefenMainRow>();
                }
                else
                {
                    if (AllClashesSelectedSameAsSelectedRows(grid.SelectedItems))
                    {
                        return;
                    }
                    else
                    {
                        Run.InputOutput.Log("Clearing Selected Rows", "Grid_SelectionChanged");
                        SelectedRows.Clear();
                    }
                }

                // Only items that are rows are copied, in the grid's selection order.
                foreach (var item in grid.SelectedItems)
                {
                    var row = item as CalvefenMainRow;
                    if (row != null)
                    {
                        SelectedRows.Add(row);
                    }
                }

                foreach (var row in SelectedRows)
                {
                    Run.InputOutput.Log($"Selected Row: {row.element1Id} {row.element2Id}", "Grid_SelectionChanged");
                }
            }
            catch (Exception ex)
            {
                Run.InputOutput.Log("Error in Grid_SelectionChanged: " + ex.Message, "Grid_SelectionChanged");
                Run.InputOutput.Log("Error in Grid_SelectionChanged: " + ex.StackTrace, "Grid_SelectionChanged");
            }
        }



        #region Properties

        /// <summary>
        /// Raised alongside the dependency-property callbacks, so bindings that listen through
        /// `INotifyPropertyChanged` also see replacements.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Registered under the name "TableRows" while its field is `SamrocRowsProperty`. It binds
        /// two-way by default.
        /// </summary>
        public ObservableCollection<CalvefenMainRow> TableRows
        {
            get { return (ObservableCollection<CalvefenMainRow>)GetValue(SamrocRowsProperty); }
            set { SetValue(SamrocRowsProperty, value); }
        }

        // Using a DependencyProperty as the backing store for SamrocRows.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty SamrocRowsProperty =
            DependencyProperty.Register("TableRows", typeof(ObservableCollection<CalvefenMainRow>), typeof(Maintable),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, onSamrocRowsChanged));

        /// <summary>
        /// Runs only when the whole collection is replaced, not when rows are added. Each row's
        /// `StatusCurrent` is replaced with the instance `FindStatusOption` returns for its value,
        /// with `UnResolved` used when the status is null. `ChangeStatus` is called only when the
        /// instances differ.
        /// </summary>
        private static void onSamrocRowsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var usercontrol = d as Maintable;
            usercontrol?.OnPropertyChanged(nameof(TableRows));
            
            if (usercontrol?.TableRows is null)
            {
                return;
            }
            foreach (var row in usercontrol.TableRows)
            {
                if (row is null)
                {
                    continue;
                }

                var status = HubarocHelpers.FindStatusOption(row.StatusCurrent?.Value ?? Status.UnResolved);
                if (!ReferenceEquals(row.StatusCurrent, status))
                {
                    row.ChangeStatus(status);
                }
            }

            Run.InputOutput.Log("SamrocRows changed", "onSamrocRowsChanged");
            // Has effect only after `Loaded`, because `LogVirtualizationState` returns while the
            // logging flag is off.
            usercontrol.LogVirtualizationState();
        }

        public ObservableCollection<CalvefenMainRow> AllRows
        {
            get { return (ObservableCollection<CalvefenMainRow>)GetValue(AllRowsProperty); }
            set { SetValue(AllRowsProperty, value); }
        }

        /// <summary>
        /// Replacing this collection rewires the observers and re-syncs the global clash snapshot
        /// through `onAllRowsChanged`.
        /// </summary>
        public static readonly DependencyProperty AllRowsProperty =
            DependencyProperty.Register("AllRows", typeof(ObservableCollection<CalvefenMainRow>), typeof(Maintable),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, onAllRowsChanged));

        /// <summary>
        /// The old and new values are passed as collections. A null on either side is tolerated by
        /// the detach and attach methods.
        /// </summary>
        private static void onAllRowsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var usercontrol = d as Maintable;
            (d as Maintable)?.OnPropertyChanged(nameof(AllRows));
            if (usercontrol is null)
            {
                return;
            }
            usercontrol.HandleAllRowsChanged(
                e.OldValue as ObservableCollection<CalvefenMainRow>,
                e.NewValue as ObservableCollection<CalvefenMainRow>);
        }



        #endregion


        #region Highlighter
        /// <summary>
        /// Holds the ids of the elements created for highlighting the last navigated clash. It must
        /// be non-null when `NavigateCommand` runs, because that method enumerates and clears it.
        /// </summary>
        public ObservableCollection<ElementId> HighlightedElements
        {
            get { return (ObservableCollection<ElementId>)GetValue(HighlightedElementsProperty); }
            set { SetValue(HighlightedElementsProperty, value); }
        }

        // Using a DependencyProperty as the backing store for HighlightedElements.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty HighlightedElementsProperty =
            DependencyProperty.Register("HighlightedElements", typeof(ObservableCollection<ElementId>), typeof(Maintable),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, onHighlightedElementsChanged));

        /// <summary>
        /// Fires only when the collection instance is replaced. Adds and clears inside
        /// `NavigateCommand` do not reach this callback.
        /// </summary>
        private static void onHighlightedElementsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var usercontrol = d as Maintable;
            usercontrol?.OnPropertyChanged(nameof(HighlightedElements));
            Run.InputOutput.Log($"Highlighted Elements changed: {usercontrol?.HighlightedElements?.Count}", "onHighlightedElementsChanged");
        }
        #endregion


        /// <summary>
        /// Filled by `Grid_SelectionChanged`. A null value is replaced with a new collection on the
        /// next selection change.
        /// </summary>
        public ObservableCollection<CalvefenMainRow> SelectedRows
        {
            get { return (ObservableCollection<CalvefenMainRow>)GetValue(SelectedRowsProperty); }
            set { SetValue(SelectedRowsProperty, value); }
        }

        // Using a DependencyProperty as the backing store for SelectedRows.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty SelectedRowsProperty =
            DependencyProperty.Register("SelectedRows", typeof(ObservableCollection<CalvefenMainRow>), typeof(Maintable),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, onSelectedRowsChanged));

        /// <summary>
        /// Like the other callbacks, this one logs only when the instance is replaced, not when the
        /// contents change.
        /// </summary>
        private static void onSelectedRowsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var usercontrol = d as Maintable;
            usercontrol?.OnPropertyChanged(nameof(SelectedRows));
            Run.InputOutput.Log($"Selected Rows changed: {usercontrol?.SelectedRows?.Count}", "onSelectedRowsChanged");
        }
        /// <summary>
        /// Handed to `NavigateHandler.Tree` on each navigation, so its current value at click time
        /// is the one the handler receives.
        /// </summary>
        public HubarocTree HubarocTree
        {
            get { return (HubarocTree)GetValue(HubarocTreeProperty); }
            set { SetValue(HubarocTreeProperty, value); }
        }

        // Using a DependencyProperty as the backing store for HubarocTree.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty HubarocTreeProperty =
            DependencyProperty.Register("HubarocTree", typeof(HubarocTree), typeof(Maintable),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, onHubarocTreeChanged));

        private static void onHubarocTreeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var usercontrol = d as Maintable;
            usercontrol?.OnPropertyChanged(nameof(HubarocTree));
            Run.InputOutput.Log($"HubarocTree changed on Maintable", "onHubarocTreeChanged");
        }
    }
}
