/*
 * Handles the wizard's clash-file upload step, a connectivity health-check step that runs on a
 * background thread, and the listing of saved and session element groups. A CSV is parsed into
 * pairs of element ids, converted when a document and coordinates are available, stored in shared
 * Run.GlobalData and the config manager, and then marks the "UploadClash" step complete. The
 * health-check handlers keep state in _healthCheckState and _mhatErrorCount, save results through
 * _configManager, and finish through CompleteMHATSection, which advances _stepManager. The
 * grouping helpers renumber stored groups by position, merge in unsaved _currentSessionGroups, and
 * build the view models shown in GroupsItemsControl.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using RevitPlugin_Solvivo_rest.UI.HealthCheckView;
using RevitPlugin_Solvivo_rest.UI.Views.Wizard;

namespace RevitPlugin_Solvivo_rest.UI.Views
{
    /// <summary>
    /// Clash Resolution Wizard window.
    /// </summary>
    public partial class ClashResolutionWizard : Window
    {
        /// <summary>
        /// Processes the uploaded CSV file, converts the clash pairs and marks the upload step complete.
        /// </summary>
        private void ProcessFile(string filePath)
        {
            // Every failure after this point, including a CSV read error rethrown by
            // ReadCSVFromPath, lands in the catch below, which logs and shows a message. Fields
            // and UI assigned before the failure keep their new values.
            try
            {
                // Set to 20 at the start of every call, before any validation, so it holds 20 even
                // when the file is then rejected.
                Run.GlobalData.CymevioClashSeverityMm = 20;
                // Validate CSV file
                if (!filePath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                {
                    // The extension check is case-insensitive, so "report.CSV" passes. The file's
                    // contents are not checked until parsing.
                    MessageBox.Show("Please select a CSV file.", "Invalid File", 
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Read CSV file
                var fileInfo = new FileInfo(filePath);
                // The limit is 10 × 1024 × 1024 = 10,485,760 bytes. A file of exactly that size is
                // accepted; one byte more is rejected.
                if (fileInfo.Length > 10 * 1024 * 1024) // 10MB limit
                {
                    MessageBox.Show("File size exceeds 10 MB limit.", "File Too Large", 
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Any earlier _clashPairs is replaced here, before the empty check, so a rejected
                // file still clears the previous pairs.
                _clashPairs = ReadCSVFromPath(filePath);
                
                // An empty result covers a file with only a header, or one where every row had
                // fewer than three fields or non-numeric ids.
                if (_clashPairs.Count == 0)
                {
                    MessageBox.Show("No valid clash data found in the file.", "Invalid Data", 
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                Run.InputOutput.Log($"Processing {_clashPairs.Count} clashes from CSV");

                // Conversion runs only when a document is open and at least one coordinate entry
                // exists. Otherwise the raw ids are used unconverted in the else branch.
                if (_document != null && Run.GlobalData.Coordinates != null 
                    && Run.GlobalData.Coordinates.Count > 0)
                {
                    // The converted list may be shorter than _clashPairs, since only valid clashes
                    // are kept; the log below reports the converted count.
                    _processedClashData = Run.Command.ConvertClashFile(
                        _document, 
                        _clashPairs, 
                        Run.GlobalData.Coordinates, 
                        Run.GlobalData.relevantCategories);
                    // Every converted pair starts with status UnResolved, and the result replaces
                    // the shared clashFile.
                    Run.GlobalData.clashFile = RevitPlugin.UI.Views.Samroc.helpers.HubarocHelpers.BuildClashStatusPairs(_processedClashData, DataStructure.Calvefen.Status.UnResolved);
                    Run.InputOutput.Log($"Converted to {_processedClashData.Count} valid clashes");
                }
                else
                {
                    
                    // Fallback: each numeric pair becomes a pair of strings, e.g. (123, 456)
                    // becomes ("123", "456"), with no document lookup.
                    _processedClashData = _clashPairs.Select(p => (p.Item1.ToString(), p.Item2.ToString())).ToList();
                    Run.GlobalData.clashFile = RevitPlugin.UI.Views.Samroc.helpers.HubarocHelpers.BuildClashStatusPairs(_processedClashData, DataStructure.Calvefen.Status.UnResolved);
                }

                // Save to config
                _uploadedFilePath = filePath;
                // The null-conditional means nothing is persisted when no config manager exists,
                // but the UI still updates.
                _configManager?.UpdateConfiguration(c => {
                    c.LastClashReportPath = filePath;
                });

                // Save raw clash pairs to config
                var fileName = Path.GetFileName(filePath);
                if (_clashPairs != null && _clashPairs.Count > 0)
                {
                    // The raw numeric pairs are stored with the file name and full path, not the
                    // converted list.
                    _configManager?.SaveClashPairs(_clashPairs, fileName, filePath);
                    Run.InputOutput.Log($"Saved {_clashPairs.Count} raw clash pairs to config");
                }

                // Get clash count
                int clashCount = _processedClashData?.Count ?? _clashPairs.Count;

                // Hide upload area, show file card
                UploadArea.Visibility = Visibility.Collapsed;
                // The file card replaces the upload area, and any embedded host panel is detached
                // so only the card is shown.
                FileUploadedCard.Visibility = Visibility.Visible;
                KClashBimHostPanel.Visibility = Visibility.Collapsed;
                KClashBimHostPanel.Child = null;
                // Update file info (file name only)
                FileNameText.Text = $"📄 {Path.GetFileName(filePath)}";
                // Bytes are divided by 1024.0 and shown with two decimals, e.g. 2048 bytes gives
                // "Size: 2.00 KB".
                FileSizeText.Text = $"Size: {fileInfo.Length / 1024.0:F2} KB";
                // clashCount comes from _processedClashData, which both branches above set. It can
                // differ from the raw row count when conversion drops invalid clashes.
                ClashCountText.Text = $"Clashes: {clashCount}";

                // Mark step complete
                var step1 = _stepManager.GetStep("UploadClash");
                // If no step is registered under "UploadClash", the file is still loaded but no
                // step is marked complete.
                if (step1 != null)
                {
                    _stepManager.CompleteStep(step1, $"✓ {clashCount} clashes loaded");
                }
            }
            catch (Exception ex)
            {
                Run.InputOutput.Log("Error processing file: " + ex.Message + "\n" + ex.StackTrace);
                MessageBox.Show("Error processing file: " + ex.Message, "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reads CSV file and parses clash pairs.
        /// </summary>
        private List<(long id1, long id2)> ReadCSVFromPath(string filePath)
        {
            // Pairs are appended in file order and duplicates are kept.
            var pairs = new List<(long, long)>();

            try
            {
                using (var reader = new StreamReader(filePath))
                {
                    // Skip header
                    reader.ReadLine();
                    
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Fields are split on every comma, and the ids are read from the second
                        // and third fields, indices 1 and 2. Rows with fewer than three fields are
                        // skipped silently.
                        var values = line.Split(',');
                        if (values.Length >= 3)
                        {
                            try
                            {
                                // long.Parse throws FormatException for empty or non-numeric text,
                                // and the row is skipped. An id too large for long throws
                                // OverflowException instead, which is not caught here and ends the
                                // whole read through the outer catch.
                                long id1 = long.Parse(values[1]);
                                long id2 = long.Parse(values[2]);
                                pairs.Add((id1, id2));
                            }
                            catch (FormatException)
                            {
                                // Skip invalid lines
                                continue;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The original exception is replaced by a new one carrying only its message, and
                // ProcessFile's catch reports it.
                throw new Exception("Error reading CSV: " + ex.Message);
            }

            return pairs;
        }

        /// <summary>
        /// Removes the uploaded file.
        /// </summary>
        private void RemoveFile_Click(object sender, RoutedEventArgs e)
        {
            // Clearing all three fields means a later step sees no uploaded data until a new file
            // is processed.
            _uploadedFilePath = null;
            _clashPairs = null;
            _processedClashData = null;

            // Hide embedded panel
            KClashBimHostPanel.Visibility = Visibility.Collapsed;
            KClashBimHostPanel.Child = null;

            // Check if config has existing clash data to offer "use existing"
            if (_configManager != null && _configManager.HasClashData())
            {
                // When the config already holds clash pairs, the "use existing" view is offered
                // instead of the bare upload area.
                CheckAndShowExistingClashData();
            }
            else
            {
                ShowFreshClashImportOptions();
            }

            // The file card is hidden after either branch, so it stays collapsed whichever panel
            // the branch showed.
            FileUploadedCard.Visibility = Visibility.Collapsed;

            // Mark step as incomplete
            var step = _stepManager.GetStep("UploadClash");
            if (step != null)
            {
                // The step is reset directly rather than through the step manager, so
                // UpdateButtonState must follow to refresh the navigation buttons.
                step.IsComplete = false;
                step.StatusIconElement.Visibility = Visibility.Collapsed;
                _stepManager.UpdateButtonState();
            }
        }

        /// <summary>
        /// Resets the upload step to its empty state: only the upload area is visible, and the
        /// embedded host panel is detached.
        /// </summary>
        private void ShowFreshClashImportOptions()
        {
            ClashExistingDataPanel.Visibility = Visibility.Collapsed;
            UploadArea.Visibility = Visibility.Visible;
            FileUploadedCard.Visibility = Visibility.Collapsed;
            KClashBimHostPanel.Visibility = Visibility.Collapsed;
            KClashBimHostPanel.Child = null;
        }

        // ==================== MHAT HANDLERS ====================

        /// <summary>
        /// Handles the Run MHAT button click - runs health check analysis.
        /// </summary>
        private async void RunMHATButton_Click(object sender, RoutedEventArgs e)
        {
            // Any exception in this async void handler is caught below, because an exception
            // escaping an async void method cannot be observed by the caller.
            try
            {
                if (_document == null)
                {
                    MessageBox.Show("No active Revit document found.", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Returning here leaves the buttons enabled and the step incomplete.
                    return;
                }

                // Initialize health check state
                _healthCheckState = new Run.HealthCheckState();

                // Parse proximity range (user provides in mm)
                if (double.TryParse(ProximityRangeInput.Text, out double proximityMm))
                {
                    // Convert mm to feet: 1 foot = 304.8 mm
                    _healthCheckState.ProximityRangeFeet = proximityMm * 0.00328084;
                    // The range in mm is stored before the analysis starts, so it is saved even if
                    // the analysis then fails.
                    _configManager?.UpdateConfiguration(c => {
                        c.ProximityRangeMm = proximityMm;
                    });
                }
                else
                {
                    // TryParse fails on empty text. Because PreviewTextInput allows only digits,
                    // this mostly catches an empty box, e.g. "30" gives 30 × 0.00328084 ≈ 0.0984
                    // ft.
                    MessageBox.Show("Please enter a valid proximity range in mm.", "Invalid Input",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Create health check service
                _healthCheckService = new Run.HealthCheckService(_document, _healthCheckState);

                // Show progress panel
                MHATProgressPanel.Visibility = Visibility.Visible;
                MHATResultsPanel.Visibility = Visibility.Collapsed;
                // Both buttons stay disabled while the analysis runs, so a second run cannot
                // start. They are re-enabled by CompleteMHATSection or by the catch block.
                RunMHATButton.IsEnabled = false;
                SkipMHATButton.IsEnabled = false;

                // Start spinning ring animation
                StartMHATSpinner();

                // Run analysis on background thread with UI updates
                // Suppress external event execution during MHAT to avoid "temporarily unavailable" errors
                RevitPlugin_Solvivo_rest.UI.Views.Wizard.WizardEventManager.IsMHATRunning = true;
                try
                {
                    // RunAnalysis runs on a thread-pool thread, and its return value becomes the
                    // error count. The progress callback uses Dispatcher.Invoke because WPF
                    // controls can only be touched from the UI thread. Invoke blocks the worker
                    // until each update is applied.
                    _mhatErrorCount = await Task.Run(() =>
                    {
                        return _healthCheckService.RunAnalysis((message, percent) =>
                        {
                            Dispatcher.Invoke(() =>
                            {
                                MHATStatusText.Text = message;
                                MHATProgressText.Text = $"{percent}%";
                            });
                        });
                    });
                }
                finally
                {
                    // The flag is cleared in finally, so a failed analysis does not leave external
                    // events suppressed.
                    RevitPlugin_Solvivo_rest.UI.Views.Wizard.WizardEventManager.IsMHATRunning = false;
                }

                // Stop spinner animation
                StopMHATSpinner();

                // Hide progress, show results
                MHATProgressPanel.Visibility = Visibility.Collapsed;
                MHATResultsPanel.Visibility = Visibility.Visible;

                // Save results to config (preserving existing accept states)
                double currentProximity = double.TryParse(ProximityRangeInput.Text, out var proxVal) ? proxVal : 30;
                // Called with the state's error list. SaveMHATResultsToConfig returns early and
                // logs if that list or the config manager is null.
                SaveMHATResultsToConfig(_healthCheckState?.Errors, currentProximity);

                // Update results panel (just icon and text)
                if (_mhatErrorCount > 0)
                {
                    MHATResultIcon.Text = "⚠";
                    // RGB (234, 179, 8) gives the amber warning colour, built inline rather than
                    // from a resource.
                    MHATResultIcon.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(234, 179, 8)); // Amber
                    MHATResultTitle.Text = $"Issues Found";
                    MHATResultSubtitle.Text = $"{_mhatErrorCount} connectivity issue(s) detected";
                    ViewMHATErrorsButton.Visibility = Visibility.Visible;
                }
                else
                {
                    MHATResultIcon.Text = "✓";
                    // FindResource throws if "CalvefenSuccess" is absent, which would send control
                    // to the outer catch.
                    MHATResultIcon.Foreground = (SolidColorBrush)FindResource("CalvefenSuccess");
                    MHATResultTitle.Text = "All Systems Connected";
                    MHATResultSubtitle.Text = "No connectivity issues found";
                    ViewMHATErrorsButton.Visibility = Visibility.Collapsed;
                }

                // Auto-open error diagnosis window if there are errors
                try
                {
                    // The diagnosis window opens non-modally with this wizard as Owner, so it
                    // stays above the wizard without blocking it. A failure here is only logged
                    // and does not stop the step from completing.
                    var errors = _healthCheckState?.Errors;
                    if (errors != null && errors.Count > 0)
                    {
                        var diagnosisWindow = new HealthCheckDiagnosisWindow(
                            _commandData.Application.ActiveUIDocument,
                            errors,
                            _configManager,
                            currentProximity
                        );
                        diagnosisWindow.Owner = this;
                        diagnosisWindow.Show();
                    }
                }
                catch (Exception diagEx)
                {
                    Run.InputOutput.Log($"Failed to open diagnosis window after MHAT: {diagEx}");
                }

                // Complete MHAT section and move to next
                CompleteMHATSection();
            }
            catch (Exception ex)
            {
                Run.InputOutput.Log("MHAT analysis failed: " + ex.Message);
                MessageBox.Show("MHAT analysis failed: " + ex.Message, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);

                // On failure the results panel is not shown, and both buttons are re-enabled so
                // the user can retry or skip.
                MHATProgressPanel.Visibility = Visibility.Collapsed;
                RunMHATButton.IsEnabled = true;
                SkipMHATButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Handles skip MHAT button click.
        /// </summary>
        private void SkipMHATButton_Click(object sender, RoutedEventArgs e)
        {
            var step = _stepManager.GetStep("MHAT");
            if (step != null)
            {
                // Skipping, then advancing, happens only when the "MHAT" step exists; otherwise
                // the click does nothing.
                _stepManager.SkipStep(step);
                _stepManager.GoToNext();
            }
        }

        /// <summary>
        /// Handles use existing MHAT click - shows errors from config database.
        /// </summary>
        private void UseExistingMHATButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing in the UI changes when no stored data exists; only an information box is
            // shown.
            if (_configManager == null || !_configManager.HasMHATData())
            {
                MessageBox.Show("No existing MHAT data found. Please run a new analysis.", "Info",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Get summary from existing data
            var (errorCount, acceptedCount, rejectedCount, timestamp) = _configManager.GetMHATSummary();
            // Setting the count here lets CompleteMHATSection build its status message from the
            // stored data rather than from a fresh run.
            _mhatErrorCount = errorCount;

            // Show results panel
            MHATExistingDataPanel.Visibility = Visibility.Collapsed;
            MHATResultsPanel.Visibility = Visibility.Visible;

            // Update results panel (just icon and text)
            if (errorCount > 0)
            {
                MHATResultIcon.Text = "📋";
                MHATResultIcon.Foreground = (SolidColorBrush)FindResource("CalvefenAccent");
                MHATResultTitle.Text = "Using Existing Data";
                // The counts cover every file recorded in the config, not only the open document.
                MHATResultSubtitle.Text = $"{errorCount} disconnection(s) over all files, {acceptedCount} accepted, {rejectedCount} rejected";
                ViewMHATErrorsButton.Visibility = Visibility.Visible;
            }
            else
            {
                MHATResultIcon.Text = "✓";
                MHATResultIcon.Foreground = (SolidColorBrush)FindResource("CalvefenSuccess");
                MHATResultTitle.Text = "All Systems Connected";
                MHATResultSubtitle.Text = "No connectivity issues in existing data";
                ViewMHATErrorsButton.Visibility = Visibility.Collapsed;
            }

            // Complete section and move to next
            CompleteMHATSection();
        }

        /// <summary>
        /// Handles view MHAT errors button click.
        /// </summary>
        private void ViewMHATErrorsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // In-memory errors from a run in this session take precedence over config data,
                // including after "use existing" was chosen, because that handler leaves
                // _healthCheckState untouched.
                if (_healthCheckState != null && _healthCheckState.Errors.Count > 0)
                {
                    // 30 mm is the fallback range when the box does not parse, matching the
                    // fallback in RunMHATButton_Click.
                    double proximityMm = double.TryParse(ProximityRangeInput.Text, out var val) ? val : 30.0;
                    var diagnosisWindow = new HealthCheckDiagnosisWindow(
                        _commandData.Application.ActiveUIDocument,
                        _healthCheckState.Errors,
                        _configManager,
                        proximityMm
                    );
                    diagnosisWindow.Owner = this;
                    diagnosisWindow.Show();
                }
                else if (_configManager != null && _configManager.HasMHATData())
                {
                    // Show from config database
                    var diagnosisWindow = new HealthCheckDiagnosisWindow(
                        _commandData.Application.ActiveUIDocument,
                        _configManager
                    );
                    diagnosisWindow.Owner = this;
                    diagnosisWindow.Show();
                }
                else
                {
                    MessageBox.Show("No errors to display. Run MHAT analysis first.", "Info",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                Run.InputOutput.Log("Failed to open diagnosis window: " + ex.Message);
                MessageBox.Show("Failed to open diagnosis window: " + ex.Message, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Saves MHAT results to config database.
        /// </summary>
        private void SaveMHATResultsToConfig(List<Run.HealthCheckErrorData> errors, double proximityRangeMm)
        {
            // A null error list, for example when no state exists, skips saving entirely rather
            // than saving an empty result.
            if (_configManager == null || errors == null)
            {
                Run.InputOutput.Log("SaveMHATResultsToConfig: Config manager or errors is null");
                return;
            }

            // Convert health check errors to config format
            var mhatErrorEntries = errors.Select(e => new MHATErrorEntry
            {
                ElementId = e.ElementId,
                ConnectedElements = e.ConnectedElements ?? new List<string>(),
                ConnectedElementIdsInt = e.ConnectedElementIdsInt ?? new List<long>(),
                Category = e.Category,
                Conversion = e.Conversion,
                IsResolved = e.IsResolved,
                AcceptConnectivity = e.IsResolved
            }).ToList();

            // MERGE fresh results with existing config data (preserves accept states)
            _configManager.SaveMHATResults(mhatErrorEntries, proximityRangeMm, isFreshAnalysis: true);
            // The logged count is the number of fresh entries passed in, not the size of the
            // merged config data.
            Run.InputOutput.Log($"SaveMHATResultsToConfig: Saved {mhatErrorEntries.Count} fresh errors (merged with config)");
        }

        /// <summary>
        /// Completes the MHAT section and moves to next.
        /// </summary>
        private void CompleteMHATSection()
        {
            // The status text uses _mhatErrorCount, which is set either by a fresh run or from
            // stored data before this call.
            var step = _stepManager.GetStep("MHAT");
            if (step != null)
            {
                string statusMessage = _mhatErrorCount > 0
                    ? $"✓ {_mhatErrorCount} issue(s) found"
                    : "✓ No issues found";
                _stepManager.CompleteStep(step, statusMessage);
            }

            // Reset buttons
            RunMHATButton.IsEnabled = true;
            // The buttons are re-enabled here because RunMHATButton_Click disables them before
            // starting.
            SkipMHATButton.IsEnabled = true;

            // Move to next step
            _stepManager.GoToNext();
        }

        /// <summary>
        /// Start the MHAT spinner rotation animation.
        /// </summary>
        private void StartMHATSpinner()
        {
            // One full turn from 0 to 360 degrees every 1.2 seconds, repeated until
            // StopMHATSpinner removes it.
            var spinAnimation = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = TimeSpan.FromSeconds(1.2),
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            };
            MHATSpinnerRotation.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, spinAnimation);
        }

        /// <summary>
        /// Stop the MHAT spinner rotation animation.
        /// </summary>
        private void StopMHATSpinner()
        {
            // Passing null removes the running animation, so the angle returns to its non-animated
            // value.
            MHATSpinnerRotation.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null);
        }

        #region Proximity Input Validation

        /// <summary>
        /// Validates numeric input for proximity range (digits only).
        /// </summary>
        private void ProximityRangeInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only allow numeric input
            var regex = new System.Text.RegularExpressions.Regex("[^0-9]+");
            // Setting Handled to true blocks the input whenever the typed text contains any
            // non-digit, e.g. "5" is accepted while "." or "-" is rejected, so decimals and
            // negatives cannot be typed.
            e.Handled = regex.IsMatch(e.Text);
        }

        #endregion

        // ==================== GROUPING HANDLERS ====================

        /// <summary>
        /// Check if config has existing grouping data and show appropriate UI
        /// </summary>
        private void CheckAndShowExistingGroupingData()
        {
            // With no config manager or no stored groups, the panel shows a "no groups" message
            // and only the bottom actions, hiding the summary card, buttons and list.
            if (_configManager == null || !_configManager.HasGroupingData())
            {
                // No existing grouping data
                GroupingExistingDataPanel.Visibility = Visibility.Visible;
                GroupingExistingHeaderText.Text = "No Groups Found";
                GroupingExistingSubtitleText.Text = "You have no groups in your project config file.";
                GroupingExistingSummaryCard.Visibility = Visibility.Collapsed;
                GroupingExistingButtonsGrid.Visibility = Visibility.Collapsed;
                GroupsListPanel.Visibility = Visibility.Collapsed;
                GroupingBottomActionsPanel.Visibility = Visibility.Visible;
                return;
            }

            // The summary tuple supplies the group count, element count and an optional
            // last-modified time.
            var (groupCount, elementCount, timestamp) = _configManager.GetGroupingSummary();

            GroupingExistingDataPanel.Visibility = Visibility.Visible;
            GroupingExistingHeaderText.Text = "Existing Groups Found";
            GroupingExistingSubtitleText.Text = "You have element groups in your project configuration";
            GroupingExistingSummaryCard.Visibility = Visibility.Visible;
            GroupingExistingButtonsGrid.Visibility = Visibility.Visible;
            GroupingBottomActionsPanel.Visibility = Visibility.Collapsed;
            
            GroupingExistingCountText.Text = $"{groupCount} group(s)";
            GroupingExistingElementsText.Text = $"{elementCount} elements";
            // Format "g" gives the current culture's short date and short time. A missing
            // timestamp shows "Unknown".
            GroupingExistingDateText.Text = timestamp.HasValue 
                ? $"Last modified: {timestamp.Value:g}" 
                : "Last modified: Unknown";
        }

        /// <summary>
        /// Refresh the groups list display showing both saved and session groups
        /// </summary>
        private void RefreshGroupsList()
        {
            // Stored names are renumbered first, so the list below reflects position-based names.
            NormalizeStoredGroupNames();

            var savedGroups = _configManager?.GetElementGroups() ?? new List<ElementGroup>();

            // Collect all groups: saved + session-only (not yet saved)
            var allGroups = savedGroups
                .Concat(_currentSessionGroups.Where(sg => !savedGroups.Any(g => g.GroupId == sg.GroupId)))
                .ToList();

            // The display index is the position in this merged list, so unsaved session groups
            // continue the numbering after the saved ones.
            GroupsItemsControl.ItemsSource = allGroups
                .Select((g, index) => CreateGroupingListItem(g, index))
                .ToList();

            // The placeholder text shows only when both the saved and session lists are empty.
            NoGroupsText.Visibility = allGroups.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void NormalizeStoredGroupNames()
        {
            var groups = _configManager?.GetElementGroups();
            if (groups == null || groups.Count == 0)
            {
                return;
            }

            bool changed = false;
            for (int i = 0; i < groups.Count; i++)
            {
                // Names are made to match list position, e.g. stored names "Group 2", "Group 5"
                // become "Group 1", "Group 2". The comparison is ordinal, so "group 1" is also
                // rewritten.
                string expectedName = $"Group {i + 1}";
                if (!string.Equals(groups[i].GroupName, expectedName, StringComparison.Ordinal))
                {
                    groups[i].GroupName = expectedName;
                    changed = true;
                }
            }

            // When every name already matches, nothing is logged or saved.
            if (!changed)
            {
                return;
            }

            Run.InputOutput.Log($"[Grouping] Normalized stored group names to 1..{groups.Count}");

            // Save is called only when the config manager has a non-blank file path. Otherwise the
            // renames are made only on the objects returned by GetElementGroups.
            if (!string.IsNullOrWhiteSpace(_configManager?.ConfigurationFilePath))
            {
                _configManager.Save();
            }
        }

        private GroupListItemViewModel CreateGroupingListItem(ElementGroup group, int displayIndex)
        {
            // A null group or element list yields no rows. Repeated unique ids are collapsed with
            // Distinct, so each element appears once.
            var elements = (group?.ElementUniqueIds ?? new List<string>())
                .Distinct()
                .Select(uniqueId => CreateGroupElementListItem(group, uniqueId))
                .ToList();

            // The shown name comes from the list position, not from the group's stored GroupName.
            return new GroupListItemViewModel
            {
                Group = group,
                DisplayGroupName = $"Group {displayIndex + 1}",
                GroupCategory = GetGroupCategoryText(group, elements),
                GroupSource = GetGroupSourceText(group),
                Elements = elements,
                EmptyGroupMessageVisibility = elements.Count == 0 ? Visibility.Visible : Visibility.Collapsed
            };
        }

        /// <summary>
        /// Returns the lowest positive number not yet used by a stored group, e.g. existing "Group
        /// 1", "Group 2", "Group 4" give "Group 3". Names that do not parse are ignored, and
        /// session-only groups are not consulted.
        /// </summary>
        private string GetNextSequentialGroupName()
        {
            var existingNumbers = new HashSet<int>(
                (_configManager?.GetElementGroups() ?? new List<ElementGroup>())
                .Select(group => TryParseGroupNumber(group?.GroupName))
                .Where(number => number > 0));

            int next = 1;
            while (existingNumbers.Contains(next))
            {
                next++;
            }

            return $"Group {next}";
        }

        /// <summary>
        /// Returns -1 for null, blank or non-matching names and for numbers too large for int.
        /// GetNextSequentialGroupName filters out those results along with 0.
        /// </summary>
        private int TryParseGroupNumber(string groupName)
        {
            if (string.IsNullOrWhiteSpace(groupName))
            {
                return -1;
            }

            // The match is case-insensitive, allows one or more whitespace characters between the
            // word and the digits, and must cover the whole name, e.g. "group  12" gives 12 while
            // "Group 3a" gives -1.
            var match = System.Text.RegularExpressions.Regex.Match(groupName, @"^Group\s+(\d+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return -1;
            }

            return int.TryParse(match.Groups[1].Value, out int value) ? value : -1;
        }

        private GroupElementListItemViewModel CreateGroupElementListItem(ElementGroup group, string uniqueId)
        {
            // The element is resolved from the host or a linked document. A null result or element
            // produces a "Missing element" row rather than an error.
            var resolved = ResolveGroupedElement(uniqueId, group);
            var element = resolved?.Element;

            // Found elements are labelled by their numeric id value. Missing ones show the unique
            // id passed through TrimUniqueId.
            var displayId = element != null
                ? $"Element {Run.ElementIdHelper.GetIdValue(element.Id)}"
                : $"Missing element ({TrimUniqueId(uniqueId)})";

            var detailParts = new List<string>();
            if (element?.Category != null)
            {
                detailParts.Add(element.Category.Name);
            }

            // For linked elements the label prefers the source document's title, then the group's
            // stored linked file name, then "Unknown".
            detailParts.Add(resolved?.LinkInstance == null
                ? "Host file"
                : $"Linked file: {resolved.SourceDocument?.Title ?? group?.LinkedFileName ?? "Unknown"}");

            // Detail parts are joined with " · " and blank parts are dropped, e.g. a category name
            // plus "Host file" gives "Walls · Host file".
            return new GroupElementListItemViewModel
            {
                Group = group,
                UniqueId = uniqueId,
                DisplayId = displayId,
                DetailText = string.Join(" · ", detailParts.Where(part => !string.IsNullOrWhiteSpace(part)))
            };
        }
    }
}
