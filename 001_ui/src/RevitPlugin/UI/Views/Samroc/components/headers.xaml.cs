/*
 * Code-behind for a header control that keeps an error badge count in step with ErrorLogStore,
 * passes row, selection, highlight and session data through bindable properties, and reacts to tab
 * switches. The error log subscription lives only between Loaded and Unloaded, and a catch-up
 * refresh runs on load and again whenever SessionManager is replaced. Leaving the Logical Pinning
 * tab saves the pins and sends an event over the session. Entering the clash detection tab can
 * widen the owning window, and leaving that tab puts the old width back. Two converters turn a
 * count into visibility and a unique id into a category name.
 */
using System;
using DataStructure.Calvefen;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using RevitPlugin.UI.Views.Samroc.helpers;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Autodesk.Revit.UI;
using CredentialManagement;
using Microsoft.Extensions.Configuration;
using RevitPlugin.UI.Views.Samroc.components.secondaryFeatures;
using RevitPlugin.UI.Views.Samroc.components.secondaryFeatures.LogicalPinning;
using RevitPlugin.UI.Views.Samroc.components.secondaryFeatures.Errorlogs;
namespace RevitPlugin.UI.Views.Samroc.components;

public partial class headers : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// Defaults to 0, so the badge shows zero until the first update or catch-up sets it.
    /// </summary>
    public static readonly DependencyProperty UnresolvedErrorCountProperty =
        DependencyProperty.Register(
            nameof(UnresolvedErrorCount),
            typeof(int),
            typeof(headers),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// Tabs are recognised by comparing header text with this value, so renaming the tab header in
    /// XAML stops pinning from being saved when the user leaves the tab.
    /// </summary>
    private const string LogicalPinningTabHeader = "Logical Pinning";
    /// <summary>
    /// This constant and the next are added to the column widths when the clash tab needs the
    /// window to grow.
    /// </summary>
    private const double ClashDetectionWindowChrome = 32.0;
    private const double ClashDetectionWidthSlack = 8.0;
    /// <summary>
    /// Holds a width only while the window is widened for clash detection. Null means there is
    /// nothing to restore.
    /// </summary>
    private double? _widthBeforeClashDetection;
    /// <summary>
    /// Loaded can fire more than once. This flag stops a handler from being added twice to the
    /// static event, and Unloaded removes it so the static event stops holding this control.
    /// </summary>
    private bool _errorLogEventsSubscribed;

    public headers()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    public int UnresolvedErrorCount
    {
        get => (int)GetValue(UnresolvedErrorCountProperty);
        set => SetValue(UnresolvedErrorCountProperty, value);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        SubscribeErrorLogEvents();
        // The control subscribes before the catch-up, so an update published during the refresh
        // still reaches OnErrorLogUpdated.
        CatchupErrorLogBadge();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        UnsubscribeErrorLogEvents();
    }

    private void SubscribeErrorLogEvents()
    {
        if (_errorLogEventsSubscribed)
            return;

        ErrorLogStore.ErrorLogUpdated += OnErrorLogUpdated;
        _errorLogEventsSubscribed = true;
    }

    private void UnsubscribeErrorLogEvents()
    {
        if (!_errorLogEventsSubscribed)
            return;

        ErrorLogStore.ErrorLogUpdated -= OnErrorLogUpdated;
        _errorLogEventsSubscribed = false;
    }

    private void OnErrorLogUpdated(object sender, ErrorLogUpdatedEventArgs e)
    {
        // The event may arrive on another thread, and dependency properties must be set on the UI
        // thread. Example: entries [unresolved, resolved, null] give 1. Null args or null Entries
        // give 0.
        if (Dispatcher.CheckAccess())
        {
            UnresolvedErrorCount = e?.Entries?
                .Count(row => row != null && !row.IsResolved) ?? 0;
            return;
        }

        // This queues the work without blocking the thread that raised the event, and counts the
        // same entries when the queued call runs.
        Dispatcher.InvokeAsync(() =>
        {
            UnresolvedErrorCount = e?.Entries?
                .Count(row => row != null && !row.IsResolved) ?? 0;
        });
    }

    private void CatchupErrorLogBadge()
    {
        try
        {
            // The session's active document is preferred. The global host document is the fallback
            // when any link in that chain is null.
            Document doc = SessionManager?.UiApplication?.ActiveUIDocument?.Document
                ?? Run.GlobalData.HostDoc;
            ErrorLogStore.RefreshAndPublish(doc, reloadFromDisk: true);
        }
        catch (Exception ex)
        {
            Run.InputOutput.Log($"headers CatchupErrorLogBadge: {ex.Message}");
            // If the refresh fails, the badge still gets the store's current count, without a
            // reload from disk.
            UnresolvedErrorCount = ErrorLogStore.GetUnresolvedCount();
        }
    }



    /// <summary>
    /// Raised from the property-changed callbacks in addition to the normal dependency property
    /// notification.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
    // SamrocRows Dependency Property
    public static readonly DependencyProperty SamrocRowsProperty =
        DependencyProperty.Register(
            "SamrocRows",
            typeof(ObservableCollection<CalvefenMainRow>),
            typeof(headers),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                onSamrocRowsChanged,
                null,
                true));

    public ObservableCollection<CalvefenMainRow> SamrocRows
    {
        get => (ObservableCollection<CalvefenMainRow>)GetValue(SamrocRowsProperty);
        set => SetValue(SamrocRowsProperty, value);
    }

    private static void onSamrocRowsChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)

    {
        var sender = d as headers;
        if (d is headers self)
        {
            self.OnPropertyChanged(nameof(SamrocRows));
        }
        // Logs 0 for a null collection. This callback runs only when the collection itself is
        // replaced, not when items are added or removed.
        Run.InputOutput.Log($"Samroc Rows changed: {sender?.SamrocRows?.Count ?? 0}");

    }

    // HighlightedElements Dependency Property
    public static readonly DependencyProperty HighlightedElementsProperty =
        DependencyProperty.Register(
            "HighlightedElements",
            typeof(ObservableCollection<ElementId>),
            typeof(headers),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                onHighlightedElementsChanged,
                null,
                true));

    public ObservableCollection<ElementId> HighlightedElements
    {
        get => (ObservableCollection<ElementId>)GetValue(HighlightedElementsProperty);
        set => SetValue(HighlightedElementsProperty, value);
    }

    private static void onHighlightedElementsChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        var sender = d as headers;
        if (d is headers self)
        {
            self.OnPropertyChanged(nameof(HighlightedElements));
        }
        // Same pattern as for the rows: raises PropertyChanged, then logs the new count or 0.
        Run.InputOutput.Log($"Highlighted Elements changed: {sender?.HighlightedElements?.Count ?? 0}");
    }
    public static readonly DependencyProperty SelectedRowsProperty =
        DependencyProperty.Register(
            "SelectedRows",
            typeof(ObservableCollection<CalvefenMainRow>),
            typeof(headers),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnSelectedRowsChanged,
                null,
                true));

    public ObservableCollection<CalvefenMainRow> SelectedRows
    {
        get => (ObservableCollection<CalvefenMainRow>)GetValue(SelectedRowsProperty);
        set => SetValue(SelectedRowsProperty, value);
    }

    private static void OnSelectedRowsChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)

    {
        var sender = d as headers;
        if (d is headers self)
        {
            self.OnPropertyChanged(nameof(SelectedRows));
        }
        // Runs only when a new collection is set, not when items inside it change.
        Run.InputOutput.Log($"Selected Rows changed: {sender?.SelectedRows?.Count ?? 0}");
    }
    public static readonly DependencyProperty SessionManagerProperty =
        DependencyProperty.Register(
            nameof(SessionManager),
            typeof(HubarocSessionManager),
            typeof(headers),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnSessionManagerChanged,
                null,
                true));
    public HubarocSessionManager SessionManager
    {
        get => (HubarocSessionManager)GetValue(SessionManagerProperty);
        set => SetValue(SessionManagerProperty, value);
    }

    private static void OnSessionManagerChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        var sender = d as headers;
        if (d is headers self)
        {
            self.OnPropertyChanged(nameof(SessionManager));
        }
        Run.InputOutput.Log($"Session Manager changed: {sender?.SessionManager?.Ws?.State.ToString() ?? "null"}");

        // A new session can point at another document, so the badge is reloaded for it.
        sender?.CatchupErrorLogBadge();
    }

   
    /// <summary>
    /// Does nothing when ErrorDiagnosisWindow is null. Otherwise it closes that window with the
    /// root-window flag set.
    /// </summary>
    public void CloseAndPersistErrorLogs()
    {
        Run.InputOutput.Log("Closing and persisting error logs");
        ErrorDiagnosisWindow?.Close(callFromSamrocRootWindow: true);
    }

    /// <summary>
    /// Pins are saved to the project config before the event is sent. A failed send is only logged
    /// and does not undo the save.
    /// </summary>
    public async Task CloseAndPersistLogicalPinningAsync()
    {
        Run.InputOutput.Log("Closing and persisting logical pinning");
        LoggicalPinning?.PersistPinnedElementsToProjectConfig();
        await SendLogicalPinningEventAsync("window close");
    }

    /// <summary>
    /// This is an async void handler, so everything is wrapped in try/catch and errors are logged
    /// rather than left to escape to the dispatcher.
    /// </summary>
    private async void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            // SelectionChanged also bubbles up from selectors nested inside the tabs. Only events
            // that come from a TabControl with a TabItem selected get past this check.
            var tabControl = e.Source as TabControl;
            if (tabControl?.SelectedItem is not TabItem selectedTab)
                return;

            // Acts only when moving from the pinning tab to a different tab, not when the pinning
            // tab is selected.
            if (e.RemovedItems.OfType<TabItem>().Any(IsLogicalPinningTab) && !IsLogicalPinningTab(selectedTab))
            {
                LoggicalPinning?.PersistPinnedElementsToProjectConfig();
                await SendLogicalPinningEventAsync("logical pinning tab switch");
            }

            if (IsLogicalPinningTab(selectedTab))
            {
                Run.InputOutput.Log("Logical Pinning tab selected");
            }

            bool clashTabSelected = selectedTab == ClashDetectionTab;
            // When the clash tab is left, the width is restored and the handler returns, because
            // the new tab cannot be the clash tab.
            if (e.RemovedItems.OfType<TabItem>().Any(tab => tab == ClashDetectionTab) && !clashTabSelected)
            {
                RestoreWindowWidthAfterClashDetection();
                return;
            }

            if (clashTabSelected)
            {
                EnsureWindowFitsClashDetection();
            }
        }
        catch (Exception ex)
        {
            Run.InputOutput.Log($"Error in MainTabControl_SelectionChanged: {ex.Message}");
            Run.InputOutput.Log($"Stack trace: {ex.StackTrace}");
        }
    }

    private void EnsureWindowFitsClashDetection()
    {
        Window owner = Window.GetWindow(this);
        // A maximized window is never resized.
        if (owner == null || owner.WindowState == WindowState.Maximized)
            return;

        DataGrid grid = ClashDetectionPanel?.CymevioClashDataGrid;
        if (grid == null)
            return;

        // Fixed-width columns add their set value, and star or auto columns add their rendered
        // width if it is positive. Example: a 120 px column plus a star column rendered at 200
        // gives 320.
        double columnsWidth = 0;
        foreach (DataGridColumn column in grid.Columns)
        {
            if (column.Width.IsAbsolute)
                columnsWidth += column.Width.Value;
            else if (!double.IsNaN(column.ActualWidth) && column.ActualWidth > 0)
                columnsWidth += column.ActualWidth;
        }

        // Nothing is resized before the grid has any measured width, such as before its first
        // layout.
        if (columnsWidth <= 0)
            return;

        // Example: 320 + 17 (scrollbar) + 32 + 8 = 377.
        double required = columnsWidth
            + SystemParameters.VerticalScrollBarWidth
            + ClashDetectionWindowChrome
            + ClashDetectionWidthSlack;

        // The window only ever grows. The old width is stored only when growth happens, so a
        // window that is already wide enough is left alone on the way back.
        if (owner.Width < required)
        {
            _widthBeforeClashDetection = owner.Width;
            owner.Width = required;
        }
    }

    private void RestoreWindowWidthAfterClashDetection()
    {
        // If the window is maximized, the saved width is kept, so a later switch away from the
        // clash tab can still restore it.
        if (!_widthBeforeClashDetection.HasValue)
            return;

        Window owner = Window.GetWindow(this);
        if (owner == null || owner.WindowState == WindowState.Maximized)
            return;

        owner.Width = _widthBeforeClashDetection.Value;
        _widthBeforeClashDetection = null;
    }

    private static bool IsLogicalPinningTab(TabItem tabItem)
    {
        // A null tab or header never matches.
        return tabItem?.Header?.ToString() == LogicalPinningTabHeader;
    }

    private async Task SendLogicalPinningEventAsync(string reason)
    {
        try
        {
            // The changed flag is cleared only when the send reports success, so a failed or
            // thrown send leaves it set.
            if (await HubarocWebSocketManager.SendLogicalPinningEventAsync(SessionManager))
            {
                LoggicalPinningUI.IsLoggicallyPinnedElementIdsChanged = false;
            }
        }
        catch (Exception ex)
        {
            Run.InputOutput.Log($"Error sending logical pinning event on {reason}: {ex.Message}");
            Run.InputOutput.Log($"Stack trace: {ex.StackTrace}");
        }
    }
}

/// <summary>
/// Any positive int gives Visible. Zero, negatives, null and non-int values all give Collapsed.
/// </summary>
public class CountToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is int count && count > 0)
            return Visibility.Visible;
        return Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Throws, so the converter is meant for one-way bindings only.
        throw new NotImplementedException();
    }
}

public class UidToCategoryConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The shared Categories dictionary is read under Run.GlobalData.Gate so it is not read
        // while other code holding the lock changes it.
        lock (Run.GlobalData.Gate)
        {
            // A null, non-string or blank value gives "Unknown", as does a missing or blank name
            // in the lookup.
            if (value is not string uniqueId || string.IsNullOrWhiteSpace(uniqueId))
                return "Unknown";

            if (Run.GlobalData.Categories.TryGetValue(uniqueId, out var name)
                && !string.IsNullOrWhiteSpace(name))
                return name ?? "";

            return "Unknown";
        }
    }

    /// <summary>
    /// Returning DoNothing leaves the binding source unchanged when the target is edited.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => System.Windows.Data.Binding.DoNothing;
}
