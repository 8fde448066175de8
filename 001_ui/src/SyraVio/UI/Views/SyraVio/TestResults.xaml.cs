/*
 * A WPF user control that shows one clash test's results and acts on them. It holds the selected
 * test in a two-way dependency property, and each change copies the element-category and
 * conversion lookups from the resolved context into its own fields. Those lookups, and a map of
 * per-pair image paths, feed the handlers that send filtered clash pairs to the context, export a
 * CSV and write an HTML report. The report with images is built from a queue that is drained one
 * clash at a time, using a timer that hops back onto the dispatcher, and the report is written
 * once the queue is empty. Grid clicks and selections navigate to a clash through external events,
 * first deleting any elements highlighted by the previous navigation, and status combo changes
 * move a clash between the test's per-status counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Run;
using Autodesk.Revit.DB;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridRow = System.Windows.Controls.DataGridRow;
using System.IO;

namespace SyraVio.UI.Views.SyraVio
{
    /// <summary>
    /// Interaction logic for TestResults.xaml
    /// </summary>
    public partial class TestResults : UserControl
    {
        /// <summary>
        /// Registered two-way by default, so a binding on SelectedTest pushes selections made here
        /// back to its source. No coerce callback is given, animation is prohibited, and
        /// OnSelectedTestChanged runs after each value change.
        /// </summary>
        public static readonly DependencyProperty SelectedTestProperty =
            DependencyProperty.Register(
                nameof(SelectedTest),
                typeof(TestItem),
                typeof(TestResults),
                new FrameworkPropertyMetadata(
                    default(TestItem),
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnSelectedTestChanged,
                    null,
                    true));

        /// <summary>
        /// Maps an (Element1, Element2) pair, in that order, to the full image path planned for it.
        /// StartClashBatchCapture fills it and GenerateHTMLReport reads it, so the report lookup
        /// throws for any pair that is not in the map.
        /// </summary>
        private Dictionary<(string, string), string> ClashImageMap = new();
        /// <summary>
        /// Replaced by the resolved context's dictionary whenever SelectedTest changes. It is read
        /// only when logging each pair in UseTheseClashes_Click, where a missing key throws and the
        /// error ends up in that handler's message box.
        /// </summary>
        private Dictionary<string, long> Conversion = new();
        /// <summary>
        /// Element key to category text, also taken from the resolved context on selection change.
        /// Both report writers index it by Element1 and Element2, so every clash element needs an
        /// entry.
        /// </summary>
        private Dictionary<string, string> ElementCategory = new();
        /// <summary>
        /// Ids that the navigate handler reports as created for highlighting. They are sent for
        /// deletion before the next navigation, and the list is changed only on the dispatcher
        /// thread.
        /// </summary>
        private readonly List<ElementId> _highlightedElements = new List<ElementId>();

        public TestResults()
        {
            InitializeComponent();
            // Binding against the control itself lets the XAML reach SelectedTest and the other
            // members directly.
            DataContext = this;
        }

        private static void OnSelectedTestChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Both locals are the same cast of d. When d is not this control they are null, the
            // event is skipped and the null check below returns.
            var item = d as TestResults;
            var _this = d as TestResults;
            if (d is TestResults)
            {
                // Notify property changed for any subscribed logic
                _this.OnPropertyChanged(nameof(SelectedTest));
            }

            // Cache conversion/category from the resolved CYMEVIO context only when selection changes
            var cymevioRef = CymevioContextResolver.Resolve(item);
            // Resolve runs before the null check, so it can receive a null item. With no control
            // or no context, the previous dictionaries stay in place.
            if (item == null || cymevioRef == null) return;
            // The context's lookups become the ones used by the logging and report code.
            item.Conversion = cymevioRef.Conversion;
            item.ElementCategory = cymevioRef.ElementCategory;
        }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised by OnSelectedTestChanged for SelectedTest; handlers receive this control as the
        /// sender.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        public TestItem SelectedTest
        {
            get => (TestItem)GetValue(SelectedTestProperty);
            set => SetValue(SelectedTestProperty, value);

        }
        private void UseTheseClashes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Nothing is sent when the test has no clash table, no list or an empty list, and
                // the user is told to run the test first.
                if (SelectedTest?.TestClashTable?.ClashList == null || SelectedTest.TestClashTable.ClashList.Count == 0)
                {
                    MessageBox.Show("No clashes available in current test. Run Test first.",
                        "Use these clashes",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // The context is looked up from this control; without it there is nowhere to send
                // the pairs.
                var cymevio = CymevioContextResolver.Resolve(this);
                if (cymevio == null)
                {
                    MessageBox.Show("KlashBIM context is not available.",
                        "Use these clashes",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Snapshot first so a later Widen/refresh cannot change what this click uses.
                var appliedFilter = SelectedTest.AppliedClashFilter?.Clone();

                // Filter to match applied files/categories if the test was filtered
                var filteredClashes = SelectedTest.TestClashTable.ClashList
                    .Where(clash => appliedFilter?.HasSelections != true ||
                        appliedFilter.MatchesPair(clash.Element1, clash.Element2))
                    .ToList();
                // Only a filter with selections can leave nothing here. With no filter every clash
                // passes the Where above, and the list was already checked to be non-empty.
                if ((appliedFilter?.HasSelections ?? false) && filteredClashes.Count == 0)
                {
                    MessageBox.Show("No clashes match the current file/category filter. Adjust the filter or run Test again.",
                        "Use these clashes",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // Pairs keep their order, so (A, B) and (B, A) both survive Distinct, while a
                // repeated (A, B) is kept once. Pairs with a blank or whitespace element are
                // dropped.
                var clashPairs = filteredClashes
                    .Select(x => (x.Element1, x.Element2))
                    .Where(x => !string.IsNullOrWhiteSpace(x.Element1) && !string.IsNullOrWhiteSpace(x.Element2))
                    .Distinct()
                    .ToList();

                // Display ids form a second list, and a pair is kept only when both ids are
                // positive. For example, (12, 0) is dropped, and (12, 34) listed twice becomes one
                // entry.
                var intPairs = filteredClashes
                    .Select(x => (x.ElementToDisplay1, x.ElementToDisplay2))
                    .Where(x => x.ElementToDisplay1 > 0 && x.ElementToDisplay2 > 0)
                    .Distinct()
                    .ToList();

                // A non-positive tolerance falls back to 20.0 mm: a Tolerance of 0 or -5 gives
                // 20.0, and a Tolerance of 15 gives 15.
                GlobalData.CymevioClashSeverityMm = SelectedTest.Tolerance > 0 ? SelectedTest.Tolerance : 20.0;
                // The same cloned filter that picked the clashes is published, so the global state
                // and the sent pairs agree.
                GlobalData.CymevioAppliedClashFilter = appliedFilter;

                foreach (var pair in clashPairs)
                {
                    // Each lookup throws when an element has no entry in ElementCategory or
                    // Conversion. The catch below then shows the error, and the request below is
                    // not raised.
                    InputOutput.Log($"Processed pair: {pair.Element1} - {pair.Element2} with category: {ElementCategory[pair.Element1]} - {ElementCategory[pair.Element2]} & severity: {Conversion[pair.Element1]} - {Conversion[pair.Element2]}");
                }
                foreach (var pair in intPairs)
                {
                    InputOutput.Log($"Int pair: {pair.Item1} - {pair.Item2}");
                }

                // Both lists go to the context in one call, after the global severity and filter
                // are set, so a handler of the request can read them.
                cymevio.RaiseUseTheseClashesRequested(clashPairs, intPairs);
            }
            catch (Exception ex)
            {
                // Any failure, including a missing lookup key, is logged and shown to the user
                // rather than rethrown.
                InputOutput.Log("Error in UseTheseClashes_Click: " + ex.Message);
                MessageBox.Show(
                    "Unable to use clashes: " + ex.Message,
                    "Use these clashes",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }


        private void ClashGrid_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {

                // Diagnostic only: it logs the grid's virtualization flags and how many rows have
                // live containers, without changing the grid.
                DataGrid grid = sender as DataGrid;

                if (grid == null)
                {
                    InputOutput.Log("❌ ClashGrid_Loaded sender is not a DataGrid.");
                    return;
                }

                bool isVirtualizing = VirtualizingPanel.GetIsVirtualizing(grid);
                bool rowVirtualization = grid.EnableRowVirtualization;
                bool scrollViewer = ScrollViewer.GetCanContentScroll(grid);
                VirtualizationMode mode = VirtualizingPanel.GetVirtualizationMode(grid);

                InputOutput.Log(
                    $"Virtualization settings => " +
                    $"IsVirtualizing:{isVirtualizing}, " +
                    $"EnableRowVirtualization:{rowVirtualization}, " +
                    $"CanContentScroll:{scrollViewer}, " +
                    $"Mode:{mode}"
                );

                // Counted as enabled only when the panel flag, row virtualization and item
                // scrolling are all on. The virtualization mode is logged but not tested.
                if (isVirtualizing && rowVirtualization && scrollViewer)
                {
                    InputOutput.Log("✅ Virtualization is ENABLED.");

                    int renderedCount = 0;

                    // ContainerFromIndex returns null for rows that are not realized, so with 500
                    // items and 20 generated rows the log reads 20 / 500.
                    for (int i = 0; i < grid.Items.Count; i++)
                    {
                        DataGridRow row = grid.ItemContainerGenerator.ContainerFromIndex(i) as DataGridRow;

                        if (row != null)
                            renderedCount++;
                    }

                    InputOutput.Log(
                        $"Visible rows: {renderedCount} / {grid.Items.Count}"
                    );
                }
                else
                {
                    InputOutput.Log("❌ Virtualization is DISABLED.");
                }
            }
            catch (Exception ex)
            {
                InputOutput.Log("Error:" + ex);
                // The error is logged, then rethrown to whatever raised Loaded.
                throw;
            }
        }
        /// <summary>
        /// Depth-first search below parent, not including parent itself. The first child's whole
        /// subtree is searched before the second child, and null is returned when no descendant
        /// matches.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T t) return t;
                T result = FindVisualChild<T>(child);
                if (result != null) return result;
            }
            return null;
        }

        private void GenerateCSV_Click(object sender, RoutedEventArgs e)
        {
            // A null test does nothing; otherwise the suggested file name is the test name
            // followed by _ClashList.csv.
            if (SelectedTest == null) return;

            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Title = "Save CSV for " + SelectedTest?.Name;
            saveFileDialog.Filter = "CSV Files (*.csv)|*.csv";
            saveFileDialog.FileName = SelectedTest?.Name + "_ClashList.csv";

            // Writing happens only when the user confirms the dialog; cancelling writes nothing
            // and shows no message.
            if (saveFileDialog.ShowDialog() == true)
            {
                using (var writer = new StreamWriter(saveFileDialog.FileName))
                {
                    // Header
                    writer.WriteLine("S.No.,Id1,Id2");

                    // Rows are numbered from 1 in list order and hold the display ids, so the
                    // third clash with ids 101 and 202 becomes 3,101,202.
                    int sno = 1;
                    foreach (var clash in SelectedTest.TestClashTable.ClashList)
                    {
                        writer.WriteLine($"{sno},{clash.ElementToDisplay1},{clash.ElementToDisplay2}");
                        sno++;
                    }
                }

                MessageBox.Show("CSV file for " + SelectedTest?.Name + " generated successfully");
            }
        }
        private void ClashGrid_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // Passes wheel scrolling from the grid to an enclosing ScrollViewer once the grid's
            // own ScrollViewer is at the boundary that matches the sign of Delta.
            var grid = sender as DataGrid;
            if (grid == null) return;

            var scrollViewer = FindVisualChild<ScrollViewer>(grid);
            if (scrollViewer == null) return;

            // Determine scroll direction and boundary
            bool isScrollingDown = e.Delta > 0;
            // An offset of 0 is the top and an offset equal to ScrollableHeight is the bottom.
            // When nothing overflows, both are 0, so both flags are true and every wheel step goes
            // to the parent.
            bool isAtTop = scrollViewer.VerticalOffset <= 0;
            bool isAtBottom = scrollViewer.VerticalOffset >= scrollViewer.ScrollableHeight;

            // Let the grid scroll itself unless it is at its top/bottom
            if (!((isScrollingDown && isAtTop) || (!isScrollingDown && isAtBottom)))
            {
                // Away from that boundary the event is left unhandled, so the grid's ScrollViewer
                // scrolls normally.
                e.Handled = false;
                return;
            }

            // At the boundary, scroll the parent instead
            var parentScrollViewer = FindParent<ScrollViewer>(scrollViewer);
            // The search starts above the grid's ScrollViewer, so it finds the next enclosing one.
            // If there is none, the event stays unhandled.
            if (parentScrollViewer != null)
            {
                // The offset moves opposite to Delta: a Delta of 120 takes the parent from 300 to
                // 180, and a Delta of -120 takes it to 420. Marking the event handled stops the
                // grid from also acting on it.
                parentScrollViewer.ScrollToVerticalOffset(parentScrollViewer.VerticalOffset - e.Delta);
                e.Handled = true;
            }
        }
        public static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            // Walks up the visual tree one parent at a time, skipping the start object itself. It
            // returns the first ancestor of type T, or null for a null start or at the root.
            if (child == null) return null;

            var parentObject = VisualTreeHelper.GetParent(child);
            if (parentObject == null) return null;

            if (parentObject is T parent) return parent;

            return FindParent<T>(parentObject);
        }

        public void GenerateHTMLReport(TestItem test, string reportPath, string imageFolderPath)
        {
            // Overwrites any file at reportPath. Image links point into a ClashImages folder next
            // to the report, which is where GenerateReport_Click puts the capture folder.
            using (StreamWriter writer = new StreamWriter(reportPath))
            {
                writer.WriteLine("<html><head><title>Clash Report</title>");
                writer.WriteLine("<style>");
                writer.WriteLine("body { font-family: Arial, sans-serif; padding: 20px; }");
                writer.WriteLine("h1 { color: #2C3E50; }");
                writer.WriteLine("table { width: 100%; border-collapse: collapse; margin-top: 20px; }");
                writer.WriteLine("th, td { padding: 12px 15px; text-align: left; border-bottom: 1px solid #ddd; }");
                writer.WriteLine("th { background-color: #2C3E50; color: white; }");
                writer.WriteLine("tr:nth-child(even) { background-color: #f2f2f2; }");
                writer.WriteLine("</style></head><body>");

                writer.WriteLine("<h1>Clash Report - " + test.Name + "</h1>");

                // Tolerance is written as stored, with no fallback, unlike the 20.0 mm default in
                // UseTheseClashes_Click.
                writer.WriteLine($"<p><strong>Tolerance (mm):</strong> {test.Tolerance}</p>");
                writer.WriteLine("<table>");
                writer.WriteLine("<tr><th>Clash</th><th>Element 1</th><th>Element 2</th><th>Severity</th><th>Image</th></tr>");

                foreach (var clash in test.TestClashTable.ClashList)
                {
                    writer.WriteLine("<tr>");
                    // Each element cell shows the display id above the category from
                    // ElementCategory, keyed by the element string. Severity is given two
                    // decimals, so 3.456 prints as 3.46.
                    writer.WriteLine($"<td>{clash.Name}</td><td>{clash.ElementToDisplay1}<br>{ElementCategory[clash.Element1]}</td><td>{clash.ElementToDisplay2}<br>{ElementCategory[clash.Element2]}</td><td>{clash.Severity:F2}</td>");

                    // Include image if it exists
                    if (test.IncludeImages)
                    {
                        // This branch needs StartClashBatchCapture to have recorded every pair
                        // first. Only the file name is kept, prefixed with ClashImages/ to form a
                        // link relative to the report.
                        var fullImagePath = ClashImageMap[(clash.Element1, clash.Element2)];
                        string fileName = System.IO.Path.GetFileName(fullImagePath);
                        string relativeImagePath = $"ClashImages/{fileName}";
                        writer.WriteLine("<td><img src='./" + relativeImagePath + "' alt='Clash Image' width='200' height='150'/></td>");
                    }
                    else
                    {
                        // The empty cell keeps each row at the header's five columns.
                        writer.WriteLine("<td></td>");
                    }

                    writer.WriteLine("</tr>");
                }
            }
        }




        /// <summary>
        /// Start Clash to be captured.
        /// </summary>
        /// <param name="test"></param>
        /// <param name="ImageFolderPath"></param>
        /// <param name="reportPath"></param>
        public void StartClashBatchCapture(TestItem test, string ImageFolderPath, string reportPath, Action onComplete)
        {
            // A null list returns at once, with no report and no call to onComplete.
            var clashes = test.TestClashTable.ClashList;
            if (clashes == null)
                return;

            // CreateDirectory also creates any missing parent folders.
            if (!Directory.Exists(ImageFolderPath))
                Directory.CreateDirectory(ImageFolderPath);

            // Convert to a queue for sequential processing
            var clashQueue = new Queue<ClashDisplayEntry>(clashes);
            int totalCount = clashes.Count;
            int count = 0;

            // Local function for sequential processing
            void ProcessNextClash()
            {
                // Check if all clashes are processed
                if (clashQueue.Count == 0)
                {
                    // All done, generate HTML report
                    try
                    {
                        // Reached when the queue is empty, which happens immediately for an empty
                        // list. By then every pair has its path in ClashImageMap.
                        GenerateHTMLReport(test, reportPath, ImageFolderPath);
                    }
                    catch (Exception ex)
                    {
                        // On failure, the window hidden by the caller is shown again and
                        // onComplete is skipped, so its success message never appears.
                        InputOutput.Log("Error generating HTML report: " + ex.Message);
                        Window.GetWindow(this)?.Show();
                        MessageBox.Show("Unable to generate report: " + ex.Message);
                        return;
                    }
                    // Called on the dispatcher thread, so Invoke runs onComplete directly.
                    Dispatcher.Invoke(onComplete);
                    return;
                }

                // Dequeue the next clash
                var clash = clashQueue.Dequeue();
                string element1 = clash.Element1;
                string element2 = clash.Element2;

                // The name is built from the two element strings, so a repeated pair maps to the
                // same file and overwrites its map entry with the same path.
                string imageName = $"clash_{element1}_{element2}.jpg";
                string fullImagePath = System.IO.Path.Combine(ImageFolderPath, imageName);
                // Only the planned path is recorded here; GenerateHTMLReport later turns it into a
                // relative link.
                ClashImageMap[(element1, element2)] = fullImagePath;
                count++;
                // A new 300 ms timer per clash spaces the steps out, so 10 clashes take about 3
                // seconds before the report is written.
                System.Timers.Timer timer1 = new System.Timers.Timer(300);
                timer1.Elapsed += Timer1_Elapsed;

                // Helper to handle timer elapsed
                void Timer1_Elapsed(object s, System.Timers.ElapsedEventArgs e)
                {
                    // This timer fires on a thread-pool thread and would repeat, so it is stopped
                    // first. The next step is then marshalled to the dispatcher, which keeps the
                    // queue and ClashImageMap on one thread.
                    timer1.Stop();
                    // Process the next clash on the UI thread
                    Dispatcher.Invoke(new Action(ProcessNextClash));
                }

                timer1.Start();
            }

            // Starts the chain, and each step schedules the next. Unless the list is empty, this
            // method returns before the report exists.
            ProcessNextClash();
        }


        private void GenerateReport_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedTest == null)
                return;

            // Called from the UI thread, Invoke runs the body at once, so the dialog and all
            // writing happen inside it.
            Dispatcher.Invoke(() =>
            {
                try
                {
                    SaveFileDialog saveFileDialog = new SaveFileDialog();
                    saveFileDialog.Title = "Save Report for " + SelectedTest?.Name;
                    saveFileDialog.Filter = "HTML Files (*.html)|*.html";
                    saveFileDialog.FileName = SelectedTest?.Name + "_ClashReport.html";

                    if (saveFileDialog.ShowDialog() == true)
                    {
                        string reportPath = saveFileDialog.FileName;
                        string reportFolder = System.IO.Path.GetDirectoryName(reportPath);
                        // The ClashImages folder beside the chosen file matches the relative links
                        // written by GenerateHTMLReport.
                        string imageFolder = System.IO.Path.Combine(reportFolder, "ClashImages");

                        if (SelectedTest.IncludeImages)
                        {
                            // External captures were removed. Generate the report from clash data only.
                            InputOutput.Log("Image capture external event is not available; generating report without captured images.");
                            // The window stays hidden for the whole capture chain. It is shown
                            // again by onComplete, or by the error path in StartClashBatchCapture.
                            Window.GetWindow(this).Hide();
                            StartClashBatchCapture(SelectedTest, imageFolder, reportPath, onComplete: () =>
                            {
                                //Show UI on completion
                                Dispatcher.Invoke(() => { Window.GetWindow(this).Show(); });

                                MessageBox.Show("Report for " + SelectedTest?.Name + " generated successfully");

                            });
                        }
                        else
                        {
                            // Write simple HTML without images
                            using (StreamWriter writer = new StreamWriter(reportPath))
                            {
                                // Without images the report is written here with four columns. It
                                // uses the same ElementCategory lookups, so a missing key aborts
                                // it through the catch below.
                                writer.WriteLine("<html><head><title>Clash Report</title>");
                                writer.WriteLine("<style>");
                                writer.WriteLine("body { font-family: Arial, sans-serif; padding: 20px; }");
                                writer.WriteLine("h1 { color: #2C3E50; }");
                                writer.WriteLine("table { width: 100%; border-collapse: collapse; margin-top: 20px; }");
                                writer.WriteLine("th, td { padding: 12px 15px; text-align: left; border-bottom: 1px solid #ddd; }");
                                writer.WriteLine("th { background-color: #2C3E50; color: white; }");
                                writer.WriteLine("tr:nth-child(even) { background-color: #f2f2f2; }");
                                writer.WriteLine("</style></head><body>");

                                writer.WriteLine("<h1>Clash Report - " + SelectedTest?.Name + "</h1>");
                                writer.WriteLine($"<p><strong>Tolerance(mm):</strong> {SelectedTest.Tolerance}</p>");
                                writer.WriteLine("<table><tr><th>Clash</th><th>Element 1</th><th>Element 2</th><th>Severity</th></tr>");

                                foreach (var clash in SelectedTest.TestClashTable.ClashList)
                                {
                                    writer.WriteLine("<tr>");
                                    writer.WriteLine($"<td>{clash.Name}</td><td>{clash.ElementToDisplay1}<br>{ElementCategory[clash.Element1]}</td><td>{clash.ElementToDisplay2}<br>{ElementCategory[clash.Element2]}</td><td>{clash.Severity:F2}</td>");
                                    writer.WriteLine("</tr>");
                                }

                                writer.WriteLine("</table>");
                                writer.WriteLine("</body></html>");
                            }

                            MessageBox.Show("Report for " + SelectedTest?.Name + " generated successfully");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged and rethrown out of the click handler.
                    InputOutput.Log("Error in GenerateReport_Click: " + ex.Message);
                    throw;
                }
            }, System.Windows.Threading.DispatcherPriority.Normal);
        }


        private void StatusComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            Dispatcher.Invoke(() =>
            {
                // Only SelectionChanged raised by a ComboBox is handled. The clash comes from the
                // combo's DataContext, which is the row item.
                if (e.OriginalSource is ComboBox)
                {

                    var clashEntry = (sender as ComboBox)?.DataContext as ClashDisplayEntry;
                    if (clashEntry != null)
                    {
                        try
                        {
                            // A first selection has no removed item and changes no counter; only a
                            // switch from one status to another is counted.
                            if (e.RemovedItems.Count > 0)
                            {
                                ClashStatus OldStatus, NewStatus;

                                // The old and new items must both be ClashStatus values; otherwise
                                // the handler stops without changing anything.
                                if (e.RemovedItems[0] is ClashStatus o) OldStatus = o;
                                else return;
                                if (e.AddedItems.Count > 0 && e.AddedItems[0] is ClashStatus n) NewStatus = n;
                                else return;

                                // The old status's counter loses one and the new status's counter
                                // gains one, so Active to Reviewed gives ActiveClashCount -1 and
                                // ReviewedClashCount +1. Verified maps to ApprovedClashCount and
                                // Completed to ResolvedClashCount, and any other status touches no
                                // counter.
                                switch (OldStatus)
                                {
                                    case ClashStatus.Active:
                                        SelectedTest.ActiveClashCount--;
                                        break;
                                    case ClashStatus.Reviewed:
                                        SelectedTest.ReviewedClashCount--; ;
                                        break;
                                    case ClashStatus.Verified:
                                        SelectedTest.ApprovedClashCount--; ;
                                        break;
                                    case ClashStatus.Completed:
                                        SelectedTest.ResolvedClashCount--;
                                        break;
                                }

                                switch (NewStatus)
                                {
                                    case ClashStatus.Active:
                                        SelectedTest.ActiveClashCount++;
                                        break;
                                    case ClashStatus.Reviewed:
                                        SelectedTest.ReviewedClashCount++; ;
                                        break;
                                    case ClashStatus.Verified:
                                        SelectedTest.ApprovedClashCount++; ;
                                        break;
                                    case ClashStatus.Completed:
                                        SelectedTest.ResolvedClashCount++;
                                        break;
                                }
                                // The entry's Status is set after the counters, so the row and the
                                // totals change in the same step.
                                clashEntry.Status = NewStatus;
                                var cymevioResolved = CymevioContextResolver.Resolve(this);
                                if (cymevioResolved?.TestsDisplayed != null)
                                {
                                    int indexToUpdate = -1;
                                    // Finds the first displayed test with the same Id as
                                    // SelectedTest; if none matches, nothing is replaced.
                                    for (int i = 0; i < cymevioResolved.TestsDisplayed.Count; i++)
                                    {
                                        if (cymevioResolved.TestsDisplayed[i].Id == SelectedTest.Id)
                                        {
                                            indexToUpdate = i;
                                            break;
                                        }
                                    }

                                    if (indexToUpdate != -1)
                                    {
                                        // The selected test object is written back at that index,
                                        // replacing whatever instance was stored there.
                                        cymevioResolved.TestsDisplayed[indexToUpdate] = SelectedTest;
                                    }
                                }
                            }
                        }
                        catch (System.Exception exc)
                        {
                            // Errors are logged and swallowed, so any counters already changed
                            // stay changed.
                            InputOutput.Log($"Error in StatusComboBox_SelectionChanged: {exc.Message}");
                        }
                    }
                }
            }, System.Windows.Threading.DispatcherPriority.Normal);
        }

        private void ClashGridSelect(object sender, SelectionChangedEventArgs e)
        {
            var grid = sender as DataGrid;
            // Navigates whenever the selected item is a clash, including when the selection is
            // changed from code.
            if (grid?.SelectedItem is ClashDisplayEntry clash)
            {
                NavigateToClashFromGrid(clash);
            }
        }

        private void ClashGrid_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var grid = sender as DataGrid;
            // Looks for the row under the click, so clicking the already selected row, which
            // raises no SelectionChanged, still navigates. If no row is found, the current
            // selection is used.
            var row = FindParent<DataGridRow>(e.OriginalSource as DependencyObject);
            var clickedClash = row?.DataContext as ClashDisplayEntry;
            if (clickedClash != null)
            {
                NavigateToClashFromGrid(clickedClash);
                return;
            }

            if (grid?.SelectedItem is ClashDisplayEntry selectedClash)
            {
                NavigateToClashFromGrid(selectedClash);
            }
        }

        private void NavigateToClashFromGrid(ClashDisplayEntry clash)
        {
            try
            {
                // The navigation is wrapped so it can run at once or after the earlier highlights
                // are deleted.
                Action navigateAction = () =>
                {
                    InputOutput.Log("element1: " + clash.Element1 + " element2: " + clash.Element2);
                    // The handler's static inputs are set before Raise, so the request reads this
                    // clash's two elements. ElementsMissing is cleared so an earlier value does
                    // not carry over.
                    RevitPlugin.UI.Views.Samroc.EventHandlers.ExternalEvenetManager.NavigateHandler.ElementId1 = clash.Element1;
                    RevitPlugin.UI.Views.Samroc.EventHandlers.ExternalEvenetManager.NavigateHandler.ElementId2 = clash.Element2;
                    RevitPlugin.UI.Views.Samroc.EventHandlers.ExternalEvenetManager.NavigateHandler.ElementsMissing = null;
                    // The handler reports missing elements through this callback, which only logs.
                    RevitPlugin.UI.Views.Samroc.EventHandlers.ExternalEvenetManager.NavigateHandler.EitherElementNotExists = (eitherElementNotExists) =>
                    {
                        if (eitherElementNotExists)
                        {
                            InputOutput.Log("One or both elements in clash pair do not exist for navigation.");
                        }
                    };
                    // The reported ids replace the stored list. BeginInvoke queues the update on
                    // this control's dispatcher, so _highlightedElements changes only there.
                    RevitPlugin.UI.Views.Samroc.EventHandlers.ExternalEvenetManager.NavigateHandler.ElementsCreatedForHighlighting = (highlightedElements) =>
                    {
                        // Store highlighted elements for deletion later
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            _highlightedElements.Clear();
                            foreach (var elementId in highlightedElements)
                            {
                                _highlightedElements.Add(elementId);
                            }
                        }));
                    };
                    // Raise is called only after all inputs and callbacks for this clash are set.
                    RevitPlugin.UI.Views.Samroc.EventHandlers.ExternalEvenetManager.NavigateEvent.Raise();
                    InputOutput.Log("NavigateEvent raised from CYMEVIO TestResults.");
                };

                // Check if there are already highlighted elements from previous navigation
                if (_highlightedElements.Count > 0)
                {
                    // First delete previous highlighted elements
                    RevitPlugin.UI.Views.Samroc.EventHandlers.ExternalEvenetManager.DeleteHighlightedElementHandler.ElementsToDelete = _highlightedElements.ToList();
                    RevitPlugin.UI.Views.Samroc.EventHandlers.ExternalEvenetManager.DeleteHighlightedElementsEvent.Raise();
                    // Clearing here is harmless because the delete request holds the copy made by
                    // ToList above.
                    _highlightedElements.Clear();

                    // Then navigate after a short delay to allow deletion to complete
                    var timer = new System.Windows.Threading.DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(150)
                    };
                    // A 150 ms DispatcherTimer puts navigation after the delete request. It stops
                    // on its first tick, so navigation runs once, on the dispatcher thread.
                    timer.Tick += (s, e) =>
                    {
                        timer.Stop();
                        navigateAction();
                    };
                    timer.Start();
                }
                else
                {
                    // No highlighted elements, navigate immediately
                    navigateAction();
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; the user sees no message.
                InputOutput.Log("Error navigating clash from TestResults grid: " + ex.Message);
            }
        }
    }
}
