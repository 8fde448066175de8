/*
 * A Revit pane that sends selected clash pairs to a backend over a WebSocket, gets back either
 * bending systems or coordinates, and hands that result to Revit through external event handlers.
 * SessionManager supplies the socket, its send lock, cancellation token and project-data ack
 * signal, and every network step reads them from there. The flags _isResolving and
 * _isReconnecting, plus the global processing flag, feed UpdateBusyState, which decides which
 * controls stay usable. A resolve checks connection and sync, sends a strategy word and then the
 * clash list under the send lock, reads one response, and raises the matching event. The handler's
 * onDone callback later switches the status filter to the rows from that run;
 * FilterSelectionChanged rebuilds FilteredTableRows from SamrocRows according to the selected
 * item's Tag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DataStructure;
using DataStructure.Calvefen;
using Newtonsoft.Json;
using RevitPlugin.UI.Views.Samroc.components.ResolutionCancel;
using RevitPlugin.UI.Views.Samroc.EventHandlers;
using RevitPlugin.UI.Views.Samroc.helpers;
using Run;
using HubarocHelpers = RevitPlugin.UI.Views.Samroc.helpers.HubarocHelpers;

namespace RevitPlugin.UI.Views.Samroc.components;

public partial class Resolve : System.Windows.Controls.UserControl, INotifyPropertyChanged
{
    #region Constructor

    /// <summary>
    /// True from the start of ResolveButton_Click until its finally block; UpdateBusyState reads
    /// the field directly to keep the Stop button usable during that window.
    /// </summary>
    private bool _isResolving = false;
    public bool IsResolving
    {
        get => _isResolving;
        // Only ResolveButton_Click changes this, and PropertyChanged is raised only when the value
        // actually changes.
        private set
        {
            if (_isResolving == value) return;
            _isResolving = value;
            OnPropertyChanged(nameof(IsResolving));
        }
    }
    /// <summary>
    /// Set only inside ReconnectButton_Click. It blocks a second reconnect while one is running and
    /// makes UpdateBusyState disable the pane with a wait cursor.
    /// </summary>
    private volatile bool _isReconnecting = false;
    /// <summary>
    /// A fresh instance is made for each resolve click and set back to null in that click's
    /// finally, so it is non-null only while a resolve is running.
    /// </summary>
    private ResolutionCancelClass? _resolutionCancel;
    /// <summary>
    /// Set by ResolutionStrategyComboBox_SelectionChanged. Until that handler runs, it holds the
    /// enum's default value.
    /// </summary>
    private ResolutionStrategy CurrentResolutionStrategy;
    /// <summary>
    /// While UpdateStatusFilterCounts rewrites the item labels, FilterSelectionChanged returns
    /// early, so relabelling never rebuilds the table.
    /// </summary>
    private bool _isUpdatingStatusCounts;
    /// <summary>
    /// The rows actually put in the last payload, with duplicates removed. They are read only when
    /// a handler reports success, which turns them into _lastResolutionPairs.
    /// </summary>
    private List<CalvefenMainRow> _pendingResolutionRows = new();
    /// <summary>
    /// Canonical element pairs from the last successful run. They back the "LastResolution" filter
    /// and the number shown in its label.
    /// </summary>
    private List<(string e1, string e2)> _lastResolutionPairs = new();
    private bool _showConnectionNotEstablished = true;
    public bool ShowConnectionNotEstablished
    {
        get => _showConnectionNotEstablished;
        set
        {
            _showConnectionNotEstablished = value;
            OnPropertyChanged(nameof(ShowConnectionNotEstablished));
        }
    }

    /// <summary>
    /// Event subscriptions are made and removed in Loaded and Unloaded, not here, so they follow
    /// the control's time in the visual tree.
    /// </summary>
    public Resolve()
    {
        InitializeComponent();
        this.Loaded += Resolve_Loaded;
        this.Unloaded += Resolve_Unloaded;
    }

    #endregion

    #region Properties
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
    /// <summary>
    /// FilterSelectionChanged clears and refills this same instance rather than assigning a new
    /// one, so bound views see item-level changes.
    /// </summary>
    private ObservableCollection<CalvefenMainRow> _filteredTableRows { get; set; } = new();
    public ObservableCollection<CalvefenMainRow> FilteredTableRows
    {
        get => _filteredTableRows;
        set
        {
            _filteredTableRows = value;
            OnPropertyChanged(nameof(FilteredTableRows));
        }
    }

    /// <summary>
    /// These forward to the attached ClashFilter and are null while none is attached, which is why
    /// every use checks them.
    /// </summary>
    private System.Windows.Controls.ComboBox? StatusFilterComboBox => ClashFilterControl?.StatusFilterComboBox;
    private System.Windows.Controls.ComboBoxItem? StatusAllItem => ClashFilterControl?.StatusAllItem;
    private System.Windows.Controls.ComboBoxItem? StatusLastResolutionItem => ClashFilterControl?.StatusLastResolutionItem;
    private System.Windows.Controls.ComboBoxItem? StatusApprovedItem => ClashFilterControl?.StatusApprovedItem;
    private System.Windows.Controls.ComboBoxItem? StatusManualItem => ClashFilterControl?.StatusManualItem;
    private System.Windows.Controls.ComboBoxItem? StatusUnresolvedItem => ClashFilterControl?.StatusUnresolvedItem;
    private System.Windows.Controls.ComboBoxItem? StatusResolvedItem => ClashFilterControl?.StatusResolvedItem;
    private System.Windows.Controls.ComboBoxItem? StatusNewClashItem => ClashFilterControl?.StatusNewClashItem;
    private System.Windows.Controls.ComboBoxItem? StatusDeletedItem => ClashFilterControl?.StatusDeletedItem;

    #endregion

    #region EventHandlers

    private async void Resolve_Loaded(object? sender, System.Windows.RoutedEventArgs e)
    {
        // Unsubscribing first keeps a repeated Loaded from adding the handler twice to the static
        // event.
        GlobalData.CymevioProcessingChanged -= OnCymevioProcessingChanged;
        GlobalData.CymevioProcessingChanged += OnCymevioProcessingChanged;

        AttachClashFilter(ClashFilterControl);
        UpdateBusyState();
        RefreshConnectionStatusVisibility();
        UpdateStatusFilterCounts();

        // Waits only when the socket is not open and an ack signal exists. It waits up to 30
        // seconds, then refreshes the banner and the counts whatever the outcome.
        if (!IsConnectionOpen(SessionManager) && SessionManager?.ProjDataAckTcs != null)
        {
            try
            {
                var hwm = new HubarocWebSocketManager();

                if (await hwm.WaitForSignal(SessionManager.ProjDataAckTcs, TimeSpan.FromSeconds(30)))
                {
                    InputOutput.Log("Connection established successfully");
                }
                else
                {
                    InputOutput.Log("Connection timeout or failed");
                }

                RefreshConnectionStatusVisibility();
                UpdateStatusFilterCounts();
            }
            catch (Exception ex)
            {
                InputOutput.Log("Error waiting for connection: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Removing the handler from the static GlobalData event stops that event from keeping this
    /// control alive after it leaves the tree.
    /// </summary>
    private void Resolve_Unloaded(object? sender, System.Windows.RoutedEventArgs e)
    {
        GlobalData.CymevioProcessingChanged -= OnCymevioProcessingChanged;
        DetachClashFilter(ClashFilterControl);
    }

    /// <summary>
    /// The processing flag can change on another thread, so the busy-state update is moved to the
    /// UI dispatcher before any controls are touched.
    /// </summary>
    private void OnCymevioProcessingChanged(bool isProcessing)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.InvokeAsync(UpdateBusyState);
            return;
        }

        UpdateBusyState();
    }

    private void UpdateBusyState()
    {
        // Whichever state applies, both branches below set IsEnabled and Mouse.OverrideCursor.
        bool shouldDisable = _isReconnecting || GlobalData.CymevioIsProcessing;

        // During a resolve, the pane itself stays enabled so the Stop button can receive clicks.
        // Only the other controls are disabled, and any wait cursor is cleared.
        if (_isResolving)
        {
            IsEnabled = true;
            SetNonStopControlsEnabled(false);
            SetStopButtonInteractive(true);
            System.Windows.Input.Mouse.OverrideCursor = null;
            return;
        }

        // When not resolving, the whole pane is disabled and a wait cursor is shown while a
        // reconnect or global processing is under way.
        SetNonStopControlsEnabled(true);
        SetStopButtonInteractive(false);
        IsEnabled = !shouldDisable;
        System.Windows.Input.Mouse.OverrideCursor = shouldDisable ? System.Windows.Input.Cursors.Wait : null;
    }

    /// <summary>
    /// Each named control is checked for null, so an element that is missing from the tree is
    /// simply skipped.
    /// </summary>
    private void SetNonStopControlsEnabled(bool isEnabled)
    {
        if (Maintable is not null)
        {
            Maintable.IsEnabled = isEnabled;
        }

        if (ResolutionStrategyComboBox is not null)
        {
            ResolutionStrategyComboBox.IsEnabled = isEnabled;
        }

        if (ReconnectButton is not null)
        {
            ReconnectButton.IsEnabled = isEnabled;
        }

        if (ResolveButton is not null)
        {
            ResolveButton.IsEnabled = isEnabled;
        }
    }

    private void SetStopButtonInteractive(bool isResolving)
    {
        if (StopResolveButton is null)
        {
            return;
        }

        // Stop is active only while resolving and before a cancel has been requested. After one
        // click it goes inactive even though the resolve is still running.
        var shouldEnable = isResolving && !(_resolutionCancel?.IsResolveCancellationRequested() ?? false);
        StopResolveButton.IsEnabled = shouldEnable;
        // Hit testing is switched off too, so the disabled button cannot take clicks.
        StopResolveButton.IsHitTestVisible = shouldEnable;
    }

    private void RefreshConnectionStatusVisibility()
    {
        ShowConnectionNotEstablished = !IsConnectionOpen(SessionManager);
    }

    /// <summary>
    /// Static and null-tolerant: it returns false for a null manager or socket, and true only for
    /// WebSocketState.Open.
    /// </summary>
    public static bool IsConnectionOpen(HubarocSessionManager sessionManager)
    {
        return sessionManager?.Ws != null && sessionManager.Ws.State == System.Net.WebSockets.WebSocketState.Open;
    }

    /// <summary>
    /// The backend counts as synced whenever the global flag is false. EnsureConnectionReady clears
    /// that flag on success.
    /// </summary>
    private bool IsBackendSynced()
    {
        return !GlobalData.SyncingWithBackendFlag;
    }

    /// <summary>
    /// Returns true only when a session exists, its socket is open (reconnecting once if needed),
    /// and any pending project-data ack completes within 40 seconds. The banner is refreshed on
    /// every exit path.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> EnsureConnectionReady(HubarocWebSocketManager hwm)
    {
        RefreshConnectionStatusVisibility();

        if (SessionManager == null)
        {
            InputOutput.Log("SessionManager is null");
            return false;
        }

        if (!IsConnectionOpen(SessionManager))
        {
            InputOutput.Log("WebSocket is closed. Re-establishing connection...");
            if (!await HubarocWebSocketManager.EstablishConnection(SessionManager, hwm))
            {
                InputOutput.Log("WebSocket re-establish failed. Resolve aborted.");
                RefreshConnectionStatusVisibility();
                return false;
            }
        }

        // The state is read again after EstablishConnection reports success, and the check fails
        // unless the socket really shows Open.
        if (!IsConnectionOpen(SessionManager))
        {
            InputOutput.Log("WebSocket re-establish failed. Resolve aborted.");
            RefreshConnectionStatusVisibility();
            return false;
        }

        // It waits only for an ack task that exists and has not finished yet; an already completed
        // or absent ack passes straight through.
        if (SessionManager.ProjDataAckTcs != null && !SessionManager.ProjDataAckTcs.Task.IsCompleted)
        {
            if (!await hwm.WaitForSignal(SessionManager.ProjDataAckTcs, TimeSpan.FromSeconds(40)))
            {
                InputOutput.Log("Project data ack not received after reconnect.");
                RefreshConnectionStatusVisibility();
                return false;
            }
        }

        RefreshConnectionStatusVisibility();
        // Clearing the flag here is what lets IsBackendSynced pass on the next check.
        GlobalData.SyncingWithBackendFlag = false;
        return true;
    }
    private async void ReconnectButton_Click(object? sender, System.Windows.RoutedEventArgs e)
    {
        // A click is ignored while a reconnect is running or while the backend sync flag is still
        // set.
        if (_isReconnecting|| !IsBackendSynced())
        {
            InputOutput.Log("ReconnectButton_Click is already in progress. Reconnect aborted.");
            return;
        }

        try
        {
            if (SessionManager == null)
            {
                InputOutput.Log("SessionManager is null. Reconnect aborted.");
                return;
            }

            if (IsConnectionOpen(SessionManager))
            {
                InputOutput.Log("WebSocket is already open. Reconnect aborted.");
                return;
            }

            // The flag is set and UpdateBusyState is called before the first await, so the pane is
            // disabled while the connection is re-established.
            _isReconnecting = true;
            ReconnectButton.Content = "Connecting...";
            UpdateBusyState();

            InputOutput.Log("WebSocket is closed. Re-establishing connection...");
            var hwm = new HubarocWebSocketManager();

            if (await EnsureConnectionReady(hwm))
            {
                ReconnectButton.Content = "Connected";
                InputOutput.Log("WebSocket re-established successfully.");
            }
            else
            {
                ReconnectButton.Content = "Reconnect";
                InputOutput.Log("WebSocket re-establish failed.");
            }
        }
        catch (Exception ex)
        {
            InputOutput.Error($"Error in ReconnectButton_Click: {ex}");
        }
        finally
        {
            // The finally block always clears the flag and refreshes state, so a thrown error
            // cannot leave the pane disabled.
            _isReconnecting = false;
            RefreshConnectionStatusVisibility();
            UpdateBusyState();
        }
    }

    private void StopResolveButton_Click(object? sender, System.Windows.RoutedEventArgs e)
    {
        // This only records the request. The resolve flow checks it before sending and again after
        // the response arrives, and there is no check while waiting for the response.
        _resolutionCancel?.RequestCancel();
    }

    private async void ResolveButton_Click(object? sender, System.Windows.RoutedEventArgs e)
    {
        // Bound to the current SessionManager and Stop button for this run alone; the finally
        // block below disables the button and drops it.
        _resolutionCancel = new ResolutionCancelClass(SessionManager, StopResolveButton);
        try
        {
            IsResolving = true;
            _resolutionCancel.EnableStopButton();
            UpdateBusyState();
            // Highlights from the previous run are removed before anything is sent.
            ClearHighlightedElements();
            var hwm = new HubarocWebSocketManager();

            // Sync is checked before and after the connection steps because EnsureConnectionReady
            // can change the flag.
            if (!IsBackendSynced())
            {
                InputOutput.Log("Backend not synced. Resolve aborted.Please wait for the backend to sync.");
                return;
            }
            if (!await EnsureConnectionReady(hwm))
            {
                return;
            }

            InputOutput.Log("WebSocket connection ready");

            if (!await EnsureConnectionReady(hwm))
            {
                return;
            }

            if (!IsBackendSynced())
            {
                InputOutput.Log("Backend not synced. Resolve aborted.Please wait for the backend to sync.");
                return;
            }

            // The lock is held across both sends, so no other holder can put a message between the
            // strategy word and the clash list. After 10 seconds without the lock, the click gives
            // up.
            if (!await SessionManager.WsSendLock.WaitAsync(TimeSpan.FromSeconds(10)))
            {
                InputOutput.Log("Could not acquire WebSocket send lock in ResolveButton_Click.");
                return;
            }

            // Declared outside the try so the bending branch after the lock is released can fill
            // it.
            List<BendingSystem> systems = new();
            bool clashesSend = false;
            try
            {
                List<ClashPairDTO> clashes = new();
                List<CalvefenMainRow> attemptedRows = new();
                var selectedCount = SelectedRows?.Count ?? 0;
                var skippedNonResolutionStatus = 0;

                // Only rows whose current status is UnResolved or NewClash are sent. For example,
                // 5 selected rows with 3 Unresolved, 1 NewClash and 1 Approved give 4 pairs and 1
                // skipped.
                foreach (var row in SelectedRows!)
                {
                    if (row.StatusCurrent.Value is Status.UnResolved or Status.NewClash)
                    {
                        clashes.Add(new ClashPairDTO() { e1 = row.Element1UID, e2 = row.Element2UID });
                        attemptedRows.Add(row);
                    }
                    else
                    {
                        skippedNonResolutionStatus++;
                    }
                }

                InputOutput.Log($"Resolve payload summary: selected clashes={selectedCount}, finally up for resolution={clashes.Count}, not up for resolution={skippedNonResolutionStatus}");

                if (clashes.Count == 0)
                {
                    InputOutput.Log("No clashes to send");
                    
                }
                else
                {
                    // Distinct uses the rows' own equality, and the result replaces the previous
                    // run's pending set only when something will be sent.
                    _pendingResolutionRows = attemptedRows.Distinct().ToList();

                    foreach (var clash in clashes)
                    {
                        InputOutput.LogHubarocCore("Clash: " + clash.e1 + " " + clash.e2);
                    }



                    // Throwing here goes to the outer catch, and the inner finally still releases
                    // the send lock first.
                    if (!IsConnectionOpen(SessionManager))
                    {
                        InputOutput.Log("WebSocket closed while preparing resolve payload.");
                        throw new System.Net.WebSockets.WebSocketException("WebSocket closed before sending resolve payload.");
                    }

                    InputOutput.Log("Sending resolve signal");

                    // "move" is sent unless the Bend strategy is selected.
                    string resolutionMessage = "move";

                    if (CurrentResolutionStrategy == ResolutionStrategy.Bend)
                    {
                        InputOutput.LogHubarocCore("Bending strategy selected");
                        resolutionMessage = "bend";
                    }

                    // This is the last cancellation point before any data leaves. Returning here
                    // still runs both finally blocks.
                    if (_resolutionCancel.IsResolveCancellationRequested())
                    {
                        InputOutput.Log("Clash resolution cancelled by user before send.");
                        return;
                    }

                    InputOutput.Log("Sending resolve signal: " + resolutionMessage);
                    // The protocol order is the strategy word first, then the JSON list of pairs,
                    // both on the session's socket and token.
                    await HubarocWebSocketManager.SendJsonAsync(resolutionMessage, SessionManager.Ws, SessionManager.WsCts.Token);
                    InputOutput.Log(resolutionMessage + " resolve signal sent");
                    // Set after the first send, so a failure while sending the list still counts
                    // as sent, but the error skips the response read via the catch.
                    clashesSend = true;
                    InputOutput.Log("Clashes list cleared");

                    await HubarocWebSocketManager.SendJsonAsync(clashes, SessionManager.Ws, SessionManager.WsCts.Token);

                    InputOutput.Log($"{clashes.Count} clashes sent");
                }
            }
            finally
            {
                SessionManager.WsSendLock.Release();
            }

            if (!clashesSend)
            {
                InputOutput.Log("No clashes to send");
                return;
            }

            // The response is read after the send lock has been released.
            var response = await hwm.GetResponse(SessionManager.Ws, SessionManager.WsCts.Token);
                
            // A cancel that arrives after sending throws away the response, so no Revit change is
            // made for this run.
            if (_resolutionCancel.IsResolveCancellationRequested() || response == null)
            {
                InputOutput.Log("Clash resolution cancelled by user or websocket failed.");
                return;
            }

                
            // Past this point the run can no longer be cancelled.
            _resolutionCancel.DisableStopButton();

            if (CurrentResolutionStrategy ==  ResolutionStrategy.Bend)
            {
                if (response is not null)
                {
                    InputOutput.Log(response);
                    systems = JsonConvert.DeserializeObject<List<BendingSystem>>(response);
                }
                else
                {
                    throw new Exception("No response received from the server");
                }


                InputOutput.Log($"Starting bending action {SessionManager.BendingActionNos}");

                // The action counter on the session goes up once per bend run, and the new value
                // is passed to the handler along with the systems.
                SessionManager.BendingActionNos++;

                ExternalEvenetManager.MeldalorBendingHandler.BendingResponse = systems;
                ExternalEvenetManager.MeldalorBendingHandler.BendingActionNos = SessionManager.BendingActionNos;

                // This callback runs when the handler finishes, not within this method. It marks
                // each row in SelectedRows as they are at that time and then switches the view to
                // the last run's rows.
                ExternalEvenetManager.MeldalorBendingHandler.onDone = async result =>
                {
                    if (result.Success)
                    {
                        // Elements the bend changed are added to the session's tree before the
                        // view is refreshed.
                        SessionManager.HubarocTree.AddNewElements(result.ChangedElements);

                        foreach (var row in SelectedRows!)
                        {
                            row.IsRan = true;
                        }

                        ShowLastResolutionResults();

                        InputOutput.Log("Bending completed");

                        if (!IsConnectionOpen(SessionManager))
                        {
                            InputOutput.Log("Weirdest thing happening");
                        }

                    }
                };
                // This method does not wait for onDone, so its finally block resets the busy state
                // before the Revit work may have run.
                ExternalEvenetManager.MeldalorBendingEvent.Raise();
            }
            else if(CurrentResolutionStrategy == ResolutionStrategy.Move)
            {
                if (response is not null)
                {
                    InputOutput.Log(response);
                    // A move response must deserialize to CoordinatesDto. A null result throws and
                    // is only logged.
                    var coordinates = JsonConvert.DeserializeObject<CoordinatesDto>(response);
                    if (coordinates is null)
                    {
                        throw new Exception("Failed to deserialize movement response");
                    }
                    ExternalEvenetManager.MeldalorMovementHandler.MovementResponse = coordinates;
                    ExternalEvenetManager.MeldalorMovementHandler.onDone = result =>
                    {
                        if (result.Success)
                        {
                            foreach (var row in SelectedRows!)
                            {
                                row.IsRan = true;
                            }

                            ShowLastResolutionResults();
                            InputOutput.Log("Movement completed");
                        }
                    };
                    ExternalEvenetManager.MeldalorMovementEvent.Raise();
                }
                else
                {
                    throw new Exception("No response received from the server");
                }
                
            }
            else
            {
                // Reached when the strategy is neither Move nor Bend; the exception is logged by
                // the catch below.
                throw new Exception("Invalid resolution strategy");
            }
        }
        catch (Exception ex)
        {
            // Every failure in the resolve flow is logged without a dialog, and the finally block
            // still restores the pane.
            InputOutput.Log("Error in ResolveButton_Click: " + ex.Message);
        }
        finally
        {
            // Runs on every exit, including early returns. It clears the resolving state, disables
            // Stop and releases the cancel object.
            RefreshConnectionStatusVisibility();
            IsResolving = false;
            _resolutionCancel?.DisableStopButton();
            _resolutionCancel = null;
            UpdateBusyState();
        }
    }

    /// <summary>
    /// Called with a null event argument from inside this class to reapply the current filter. It
    /// always rebuilds FilteredTableRows from SamrocRows.
    /// </summary>
    private void FilterSelectionChanged(object? sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        try
        {
            if (_isUpdatingStatusCounts)
            {
                return;
            }

            // A null argument means a forced refresh. A real event that added no item, such as a
            // pure deselection, leaves the table as it is.
            if (e != null && (e.AddedItems == null || e.AddedItems.Count == 0))
            {
                return;
            }

            var selectedFilterType = GetSelectedStatusFilterType(e);

            if (string.IsNullOrEmpty(selectedFilterType))
            {
                InputOutput.Log("No filter type selected");
                return;
            }

            var filterValue = selectedFilterType;

            if (FilteredTableRows is null)
            {
                InputOutput.Log("FilteredTableRows is null");
                return;
            }

            // The table is cleared before the source null check, so a missing source leaves an
            // empty view.
            var sourceRows = SamrocRows;
            FilteredTableRows.Clear();

            if(sourceRows is null)
            {
                InputOutput.Log("SamrocRows is null");
                return;
            }

            // The Tag string chooses the branch. A tag that matches no branch also leaves the
            // table empty.
            if (filterValue == "All")
            {
                foreach(var row in sourceRows)
                {
                    FilteredTableRows.Add(row);
                }
            }
            else if (filterValue == "LastResolution")
            {
                // The pairs are put in a set for lookup, and rows are keyed through the same
                // CanonicalClashPair call that built _lastResolutionPairs, so both sides compare
                // in one form.
                var resolutionClashPairs = new HashSet<(string e1, string e2)>(_lastResolutionPairs);
                foreach (var row in sourceRows)
                {
                    if (resolutionClashPairs.Contains(HubarocHelpers.CanonicalClashPair(row.Element1UID, row.Element2UID)))
                    {
                        FilteredTableRows.Add(row);
                    }
                }
            }
            else if (filterValue == "Deleted")
            {
                // Each status filter hands the per-row decision to its specification object's
                // IsSatified.
                var validator = new DeletedElementSpecs();
                foreach (var row in sourceRows)
                {
                    if (validator.IsSatified(row))
                    {
                        FilteredTableRows.Add(row);
                    }
                }
            }

            else if (filterValue == "Unresolved")
            {
                var validator = new UnresolvedElementSpecs();
                foreach (var row in sourceRows)
                {
                    if (validator.IsSatified(row))
                    {
                        FilteredTableRows.Add(row);
                    }
                }
            }

            else if (filterValue == "NewClash")
            {
                var validator = new NewClashElementSpecs();
                foreach (var row in sourceRows)
                {
                    if (validator.IsSatified(row))
                    {
                        FilteredTableRows.Add(row);
                    }
                }
            }

            else if (filterValue == "Resolved")
            {
                var validator = new ResolvedElementSpecs();
                foreach (var row in sourceRows)
                {
                    if (validator.IsSatified(row))
                    {
                        FilteredTableRows.Add(row);
                    }
                }
            }

            else if (filterValue == "Approved")
            {
                var validator = new ApprovedElementSpecs();
                foreach (var row in sourceRows)
                {
                    if (validator.IsSatified(row))
                    {
                        FilteredTableRows.Add(row);
                    }
                }
            }

            else if (filterValue == "Manual")
            {
                var validator = new ManualElementSpecs();
                foreach (var row in sourceRows)
                {
                    if (validator.IsSatified(row))
                    {
                        FilteredTableRows.Add(row);
                    }
                }
            }

        }
        catch (Exception ex)
        {
            InputOutput.Log("Error in FilterSelectionChanged: " + ex.Message);
            // Unlike the resolve flow, a filter failure is also shown in a Revit dialog.
            TaskDialog.Show("Error", "Error in FilterSelectionChanged: "+ex.Message);
        }
    }

    /// <summary>
    /// The Tag of the first added ComboBoxItem is used first, then the Tag of the combo's current
    /// selection, then "All". For example, a null argument with "Resolved" selected returns
    /// "Resolved".
    /// </summary>
    private string GetSelectedStatusFilterType(System.Windows.Controls.SelectionChangedEventArgs? e)
    {
        if (e?.AddedItems != null && e.AddedItems.Count > 0)
        {
            if (e.AddedItems[0] is System.Windows.Controls.ComboBoxItem addedItem)
            {
                var addedValue = addedItem.Tag?.ToString();
                if (!string.IsNullOrEmpty(addedValue))
                {
                    return addedValue;
                }
            }
        }

        if (StatusFilterComboBox?.SelectedItem is System.Windows.Controls.ComboBoxItem selectedItem)
        {
            var selectedValue = selectedItem.Tag?.ToString();
            if (!string.IsNullOrEmpty(selectedValue))
            {
                return selectedValue;
            }
        }

        return "All";
    }

    /// <summary>
    /// Counts come from the attached ClashFilter, except Last Resolution, which uses the local pair
    /// list. Without a filter, nothing is relabelled.
    /// </summary>
    private void UpdateStatusFilterCounts()
    {
        if (ClashFilterControl is null)
        {
            return;
        }

        // The flag is raised for the whole rewrite and reset in finally, even if setting a label
        // throws.
        _isUpdatingStatusCounts = true;
        try
        {
            if (StatusAllItem != null)
                StatusAllItem.Content = $"All ({ClashFilterControl.AllCount})";
            if (StatusLastResolutionItem != null)
                StatusLastResolutionItem.Content = $"Last Resolution ({_lastResolutionPairs.Count})";
            if (StatusUnresolvedItem != null)
                StatusUnresolvedItem.Content = $"Unresolved ({ClashFilterControl.UnresolvedCount})";
            if (StatusApprovedItem != null)
                StatusApprovedItem.Content = $"Approved ({ClashFilterControl.ApprovedCount})";
            if (StatusManualItem != null)
                StatusManualItem.Content = $"Manual ({ClashFilterControl.ManualCount})";
            if (StatusResolvedItem != null)
                StatusResolvedItem.Content = $"Resolved ({ClashFilterControl.ResolvedCount})";
            if (StatusNewClashItem != null)
                StatusNewClashItem.Content = $"NewClash ({ClashFilterControl.NewClashCount})";
            if (StatusDeletedItem != null)
                StatusDeletedItem.Content = $"Deleted ({ClashFilterControl.DeletedCount})";
        }
        finally
        {
            _isUpdatingStatusCounts = false;
        }
    }

    /// <summary>
    /// Can be reached from a handler's onDone callback, so the view update is moved to the UI
    /// dispatcher when needed.
    /// </summary>
    private void ShowLastResolutionResults()
    {
        void UpdateView()
        {
            // Pending rows become distinct canonical pairs. For example, two rows with the same
            // two UIDs give a count of 1.
            _lastResolutionPairs = _pendingResolutionRows
                .Where(row => row is not null)
                .Select(row => HubarocHelpers.CanonicalClashPair(row.Element1UID, row.Element2UID))
                .Distinct()
                .ToList();

            if (StatusLastResolutionItem != null && StatusFilterComboBox != null)
            {
                StatusLastResolutionItem.Content = $"Last Resolution ({_lastResolutionPairs.Count})";
                // Selecting the item lets the selection event reapply the filter. If it is already
                // selected there is no change event, so the filter is reapplied directly.
                if (StatusFilterComboBox.SelectedItem != StatusLastResolutionItem)
                {
                    StatusFilterComboBox.SelectedItem = StatusLastResolutionItem;
                }
                else
                {
                    FilterSelectionChanged(StatusFilterComboBox, null);
                }
            }

            InputOutput.Log($"Showing {_lastResolutionPairs.Count} clash(es) from the last resolution run.");
        }

        if (Dispatcher.CheckAccess())
        {
            UpdateView();
        }
        else
        {
            Dispatcher.BeginInvoke(new Action(UpdateView));
        }
    }

    private void ResolutionStrategyComboBox_SelectionChanged(object? sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        try
        {
            if (ResolutionStrategyComboBox.SelectedItem is not System.Windows.Controls.ComboBoxItem selectedItem)
            {
                InputOutput.Log("No item selected");
                throw new Exception("No item selected");
            }
            // The strategy is read from the item's displayed Content text, not a Tag, so only the
            // exact words "Move" and "Bend" are accepted.
            var selectedValue = selectedItem.Content.ToString();

            if (selectedValue == "Move")
            {
                CurrentResolutionStrategy = ResolutionStrategy.Move;
            }
            else if (selectedValue == "Bend")
            {
                CurrentResolutionStrategy = ResolutionStrategy.Bend;
            }
            else
            {
                InputOutput.Log("Invalid resolution strategy");
                // An unknown choice shows a dialog and leaves the previous strategy unchanged.
                throw new Exception("Invalid resolution strategy");
            }

        }
        catch (Exception ex)
        {
            InputOutput.Log("Error in ResolutionStrategyComboBox_SelectionChanged: " + ex.Message);
            TaskDialog.Show("Error", "contact developer");
        }
    }

    private void UpdateVirtualIds(Dictionary<string, List<string>> changedElements)
    {
        try
        {
            if (changedElements is null)
            {
                InputOutput.Log("Changed elements are null");
            }
        }
        catch (Exception ex)
        {
            InputOutput.Log("Error in UpdateVirtualIds: " + ex.Message);
            InputOutput.Log("Error in UpdateVirtualIds: " + ex.StackTrace);
            throw new Exception("Error in UpdateVirtualIds: " + ex.Message);
        }
    }

    /// <summary>
    /// The IDs are copied into a new list because HighlightedElements is cleared right after the
    /// event is raised, and the handler keeps the list it was given.
    /// </summary>
    private void ClearHighlightedElements()
    {
        List<ElementId> ids = new List<ElementId>();

        foreach(var eid in HighlightedElements)
        {
            ids.Add(eid);
        }

        ExternalEvenetManager.DeleteHighlightedElementHandler.ElementsToDelete = ids;
        ExternalEvenetManager.DeleteHighlightedElementsEvent.Raise();
        HighlightedElements.Clear();
    }
    #endregion

    #region Dependency Properties

    /// <summary>
    /// The row, highlight, selection and session properties bind two-way by default and prohibit
    /// animation (the final metadata argument).
    /// </summary>
    public static readonly DependencyProperty SamrocRowsProperty =
        DependencyProperty.Register(nameof(SamrocRows),
                                    typeof(ObservableCollection<CalvefenMainRow>),
                                    typeof(Resolve),
                                    new FrameworkPropertyMetadata(null,FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,onSamrocRowsChanged, null, true));

    public static readonly DependencyProperty HighlightedElementsProperty =
        DependencyProperty.Register(nameof(HighlightedElements),
                                    typeof(ObservableCollection<ElementId>),
                                    typeof(Resolve),
                                    new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,onHighlightedElementsChanged, null, true));

    public static readonly DependencyProperty SelectedRowsProperty =
        DependencyProperty.Register(nameof(SelectedRows),
                                    typeof(ObservableCollection<CalvefenMainRow>),
                                    typeof(Resolve),
                                    new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,onSelectedRowsChanged, null, true));

    public static readonly DependencyProperty SessionManagerProperty =
        DependencyProperty.Register(nameof(SessionManager),
                                    typeof(HubarocSessionManager),
                                    typeof(Resolve),
                                    new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,OnSessionManagerChanged, null, true));

    /// <summary>
    /// Uses the default binding mode. Its change callback moves the event subscriptions from the
    /// old filter to the new one.
    /// </summary>
    public static readonly DependencyProperty ClashFilterControlProperty =
        DependencyProperty.Register(nameof(ClashFilterControl),
                                    typeof(ClashFilter),
                                    typeof(Resolve),
                                    new FrameworkPropertyMetadata(null, OnClashFilterControlChanged));

    public ObservableCollection<CalvefenMainRow> SamrocRows
    {
        get => (ObservableCollection<CalvefenMainRow>)GetValue(SamrocRowsProperty);
        set => SetValue(SamrocRowsProperty, value);
    }

    /// <summary>
    /// Runs only when the collection instance is replaced, not when items are added or removed. It
    /// then reapplies the filter and refreshes the counts.
    /// </summary>
    private static void onSamrocRowsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e )
    {
        var control = d as Resolve;
        
        if (d is not Resolve resolveControl) return;

        resolveControl.OnPropertyChanged(nameof(SamrocRows));
        control.FilterSelectionChanged(control.StatusFilterComboBox, null);
        control?.UpdateStatusFilterCounts();
    }

    public ObservableCollection<ElementId> HighlightedElements
    {
        get => (ObservableCollection<ElementId>)GetValue(HighlightedElementsProperty);
        set => SetValue(HighlightedElementsProperty, value);
    }

    private static void onHighlightedElementsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = d as Resolve;
        
        control?.OnPropertyChanged(nameof(HighlightedElements));

        InputOutput.Log($"Highlighted Elements changed: {control.HighlightedElements.Count}");
    }

        public ObservableCollection<CalvefenMainRow> SelectedRows
    {
        get => (ObservableCollection<CalvefenMainRow>)GetValue(SelectedRowsProperty);
        set => SetValue(SelectedRowsProperty, value);
    }

    private static void onSelectedRowsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = d as Resolve;
        control?.OnPropertyChanged(nameof(SelectedRows));

        InputOutput.Log($"Selected Rows changed: {control.SelectedRows.Count}");
    }

    public HubarocSessionManager SessionManager
    {
        get => (HubarocSessionManager)GetValue(SessionManagerProperty);
        set => SetValue(SessionManagerProperty, value);
    }

    /// <summary>
    /// Swapping the session refreshes the connection banner against the new socket.
    /// </summary>
    private static void OnSessionManagerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = d as Resolve;

        if (d is not Resolve resolveControl) return;

        resolveControl.OnPropertyChanged(nameof(SessionManager));
        InputOutput.Log("Session Manager changed: " + (control?.SessionManager?.Ws?.State.ToString() ?? "null"));
        control?.RefreshConnectionStatusVisibility();
    }

    public ClashFilter? ClashFilterControl
    {
        get => (ClashFilter?)GetValue(ClashFilterControlProperty);
        set => SetValue(ClashFilterControlProperty, value);
    }

    private static void OnClashFilterControlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Resolve control)
        {
            return;
        }

        if (e.OldValue is ClashFilter oldFilter)
        {
            control.DetachClashFilter(oldFilter);
        }

        if (e.NewValue is ClashFilter newFilter)
        {
            control.AttachClashFilter(newFilter);
        }
    }

    /// <summary>
    /// Detaching first means attaching the same filter twice leaves a single subscription. Counts
    /// and the current filter are then applied straight away.
    /// </summary>
    private void AttachClashFilter(ClashFilter? filter)
    {
        if (filter is null)
        {
            return;
        }

        DetachClashFilter(filter);

        filter.PropertyChanged += OnClashFilterPropertyChanged;
        filter.StatusFilterChanged += FilterSelectionChanged;
        UpdateStatusFilterCounts();
        FilterSelectionChanged(filter.StatusFilterComboBox, null);
    }

    private void DetachClashFilter(ClashFilter? filter)
    {
        if (filter is null)
        {
            return;
        }

        filter.PropertyChanged -= OnClashFilterPropertyChanged;
        filter.StatusFilterChanged -= FilterSelectionChanged;
    }

    /// <summary>
    /// Only changes to the count properties trigger relabelling; other ClashFilter property changes
    /// are ignored.
    /// </summary>
    private void OnClashFilterPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ClashFilter.AllCount)
            or nameof(ClashFilter.UnresolvedCount)
            or nameof(ClashFilter.ApprovedCount)
            or nameof(ClashFilter.ManualCount)
            or nameof(ClashFilter.ResolvedCount)
            or nameof(ClashFilter.NewClashCount)
            or nameof(ClashFilter.DeletedCount))
        {
            UpdateStatusFilterCounts();
        }
    }

    #endregion
}
