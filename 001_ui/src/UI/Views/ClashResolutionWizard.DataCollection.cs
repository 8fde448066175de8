/*
 * Drives the wizard's geometry-collection step. The user first picks a north-south alignment
 * answer. The start handler then checks that answer and the active 3D view's section box, copies
 * the answer into Run.GlobalData, and dispatches to one of three collection paths depending on
 * which of _dataExtractionAction, _commandData and _document are set. The paths that reach a
 * result call CompleteDataCollectionUI, which marks the DataCollection step complete and advances
 * the step manager. _isDataCollectionRunning and _dataExtractionCts are shared by the start
 * handler, the async runners and CancelDataExtraction, so only one run proceeds at a time and an
 * extraction run can be cancelled from outside. UpdateStageProgress lets external code push status
 * for the DataCollection and MHAT steps onto the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitPlugin_Solvivo_rest.UI.Views.Wizard;
using RevitPlugin_Solvivo_rest.UI.Views.Components.WizardSteps;
using Color = System.Windows.Media.Color;

namespace RevitPlugin_Solvivo_rest.UI.Views
{
    /// <summary>
    /// Clash Resolution Wizard - Modernized Samroc-style UI with Collapsible Sections.
    /// Each section is a collapsible accordion component for better UX.
    /// </summary>
    public partial class ClashResolutionWizard : Window
    {
        #region Alignment Selection

        /// <summary>
        /// Tracks the user's alignment choice for geometry extraction.
        /// True = Yes (Project is North-South aligned - optimized bounding box)
        /// False = No (Project is not aligned - standard bounding box)
        /// </summary>
        private bool? _northSouthAlignmentChoice = null;
        
        /// <summary>
        /// Handle Yes button click for alignment selection
        /// </summary>
        private void AlignmentYesButton_Click(object sender, RoutedEventArgs e)
        {
            // Only these two button handlers assign the choice; it stays null until the first
            // click, and StartGeometrySimulationButton_Click refuses to start while it is null.
            _northSouthAlignmentChoice = true;
            UpdateAlignmentSelectionUI();
        }
        
        /// <summary>
        /// Handle No button click for alignment selection
        /// </summary>
        private void AlignmentNoButton_Click(object sender, RoutedEventArgs e)
        {
            _northSouthAlignmentChoice = false;
            UpdateAlignmentSelectionUI();
        }
        
        /// <summary>
        /// Update the alignment selection UI based on current choice
        /// </summary>
        private void UpdateAlignmentSelectionUI()
        {
            // Both styles are looked up on every call, and FindResource throws if either key is
            // missing from the window's resource scope.
            var secondaryStyle = (Style)FindResource("SamrocButtonSecondary");
            var primaryStyle = (Style)FindResource("WizardPrimaryButtonStyle");

            // Both buttons are reset to the secondary style first so only the chosen one ends up
            // primary; without the reset, switching from Yes to No would leave both highlighted.
            AlignmentYesButton.Style = secondaryStyle;
            AlignmentNoButton.Style = secondaryStyle;

            // The nullable field is compared with == true and == false, so null falls through to
            // the else branch and shows the neutral "Not selected" text in the medium text brush.
            if (_northSouthAlignmentChoice == true)
            {
                AlignmentYesButton.Style = primaryStyle;
                AlignmentSelectionStatusText.Text = "Selection: Yes (North-South aligned)";
                AlignmentSelectionStatusText.Foreground = (SolidColorBrush)FindResource("SamrocSuccess");
            }
            else if (_northSouthAlignmentChoice == false)
            {
                AlignmentNoButton.Style = primaryStyle;
                AlignmentSelectionStatusText.Text = "Selection: No (Not North-South aligned)";
                AlignmentSelectionStatusText.Foreground = (SolidColorBrush)FindResource("SamrocSuccess");
            }
            else
            {
                AlignmentSelectionStatusText.Text = "Selection: Not selected";
                AlignmentSelectionStatusText.Foreground = (SolidColorBrush)FindResource("SamrocTextMedium");
            }
        }

        /// <summary>
        /// Returns true when there is no document so the timer-based path can still run; otherwise
        /// it shows a TaskDialog and returns false if the active view is not a View3D or its
        /// section box is off, checking in that order.
        /// </summary>
        private bool ValidateSectionBoxBeforeSimulation()
        {
            if (_document == null)
            {
                return true;
            }

            // The as-cast yields null for any active view that is not a View3D, which is the first
            // condition reported to the user.
            var activeView = _document.ActiveView as View3D;
            if (activeView == null)
            {
                TaskDialog.Show("Geometry Simulation", "Please switch to a 3D view before starting geometry simulation.");
                return false;
            }

            if (!activeView.IsSectionBoxActive)
            {
                TaskDialog.Show(
                    "Geometry Simulation",
                    "Section Box is currently OFF.\n\nPlease turn ON Section Box in the active 3D view, then click 'Start Geometry Simulation' again.");
                return false;
            }

            return true;
        }
        
        #endregion
        
        #region Step 1: Data Collection Event Handlers
        
        /// <summary>
        /// Handle Start Geometry Simulation button click
        /// </summary>
        private void StartGeometrySimulationButton_Click(object sender, RoutedEventArgs e)
        {
            // Re-entry guard: the flag is set below and cleared by CompleteDataCollectionUI or by
            // each async runner's finally block, so a second click during a run does nothing.
            if (_isDataCollectionRunning) return;
            
            // Validate alignment selection before starting
            if (!_northSouthAlignmentChoice.HasValue)
            {
                // Alignment is checked before the section box, and both checks return before any
                // field, button or global value is changed.
                DataCollectionStatusText.Text = "Please select project alignment (Yes/No) before starting.";
                AlignmentSelectionStatusText.Text = "Selection required before simulation";
                AlignmentSelectionStatusText.Foreground = (SolidColorBrush)FindResource("SamrocWarning");
                return;
            }

            if (!ValidateSectionBoxBeforeSimulation())
            {
                return;
            }
            
            // Store the alignment choice in GlobalData for geometry extraction
            Run.GlobalData.IsNorthSouthAligned = _northSouthAlignmentChoice.Value;
            
            // The flag and the disabled button are set only after both validations pass, so a
            // failed validation leaves the button usable for another try.
            _isDataCollectionRunning = true;
            StartGeometrySimulationButton.IsEnabled = false;
            DataCollectionProgressPanel.Visibility = Visibility.Visible;

            // Keep graph loader visible during simulation lifecycle
            DataCollectionSpinner.Visibility = Visibility.Visible;
            
            DataCollectionStatusText.Text = "Simulating element geometry...";
            DataCollectionElementCount.Text = "Progress: 0%";
            
            // Hide revit files count initially - will be shown after collecting unique files
            DataCollectionRevitFilesCount.Visibility = Visibility.Collapsed;
            
            // Start the collection process
            SimulateDataCollection();
        }
        
        /// <summary>
        /// Start the data collection process using the real collection action if available.
        /// </summary>
        private void SimulateDataCollection()
        {
            // Check if we have a real data extraction action from MainApp
            if (_dataExtractionAction != null && _commandData != null && _document != null)
            {
                // This branch needs the action, the command data and the document together; the
                // else-if below drops the action requirement and reads already collected data, and
                // the final else covers a missing document or command data with a timer-only run.
                RunDataExtractionAsync();
            }
            else if (_commandData != null && _document != null)
            {
                // Fallback to legacy collection methods
                RunLegacyDataCollectionAsync();
            }
            else
            {
                // Pure simulation mode (no Revit document available)
                RunSimulatedDataCollection();
            }
        }
        
        /// <summary>
        /// Run pure simulation of data collection (for testing without Revit)
        /// </summary>
        private void RunSimulatedDataCollection()
        {
            // A DispatcherTimer raises Tick on the UI thread, so controls are touched directly;
            // the handler stops the timer on its first tick, so it fires once after two seconds
            // and completes with the fixed count 1234.
            DataCollectionStatusText.Text = "Simulating element geometry...";
            
            var timer = new System.Windows.Threading.DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(2);
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                CompleteDataCollectionUI(1234);
            };
            timer.Start();
        }
        
        /// <summary>
        /// Run real element data extraction using MainApp.DataExtractionAction
        /// </summary>
        private async void RunDataExtractionAsync()
        {
            try
            {
                Run.InputOutput.Log("[Wizard] Starting data extraction via provided action");
                
                // Each run gets a new token source; CancelDataExtraction cancels it, and the
                // finally block disposes and nulls it, so a cancel after the run has ended does
                // nothing.
                _dataExtractionCts = new System.Threading.CancellationTokenSource();
                var cancellationToken = _dataExtractionCts.Token;
                
                // Progress callback to update UI
                Action<string, int> progressCallback = (message, percent) =>
                {
                    // Label updates are queued with BeginInvoke at Background priority, so the
                    // callback can be called from any thread and returns without waiting for the
                    // UI; _dataCollectionCallback receives the same message and percent.
                    Dispatcher.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.Background,
                        new Action(() =>
                        {
                            DataCollectionStatusText.Text = message;
                            DataCollectionElementCount.Text = $"Progress: {percent}%";
                            // Call the callback to update the title bar
                            _dataCollectionCallback?.Invoke(message, percent);
                        }));
                    // Process events to keep UI responsive
                    System.Windows.Forms.Application.DoEvents();
                };
                
                // Immediately show progress so the user sees feedback while Hubaroc initializes
                DataCollectionStatusText.Text = "Initializing Hubaroc...";
                DataCollectionElementCount.Text = "Progress: 0%";
                // Allow UI to repaint before heavy initialization
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() => { }));

                // Run the extraction action (passing cancellation token if external code supports it)
                int elementCount = await _dataExtractionAction(progressCallback, cancellationToken);
                
                // Cancellation is handled twice: here for an action that returns normally after
                // the token was cancelled, and in the OperationCanceledException catch for one
                // that throws; both skip completion and leave the wizard open with a warning
                // subtitle.
                if (cancellationToken.IsCancellationRequested)
                {
                    Run.InputOutput.Log("[Wizard] Data extraction was cancelled");
                    DataCollectionStatusText.Text = "Geometry simulation cancelled.";
                    
                    var dataCollectionStep = _stepManager.GetStep(StepIds.DataCollection);
                    if (dataCollectionStep?.SubtitleElement != null)
                    {
                        dataCollectionStep.SubtitleElement.Text = "⚠ Extraction cancelled";
                        dataCollectionStep.SubtitleElement.Foreground = new SolidColorBrush(Color.FromRgb(234, 179, 8));
                    }
                    
                    // Do not close wizard on cancel
                    return;
                }
                
                Run.InputOutput.Log($"[Wizard] Data extraction complete. Elements: {elementCount}");
                
                // A zero count stops before CompleteDataCollectionUI, so the step stays incomplete
                // and the wizard does not advance; the finally block still hides the spinner and
                // re-enables the button.
                if (elementCount == 0)
                {
                    DataCollectionStatusText.Text = "Warning: No elements found in the section box.";
                    var dataCollectionStep = _stepManager.GetStep(StepIds.DataCollection);
                    if (dataCollectionStep?.SubtitleElement != null)
                    {
                        dataCollectionStep.SubtitleElement.Text = "⚠ No elements found";
                        dataCollectionStep.SubtitleElement.Foreground = new SolidColorBrush(Color.FromRgb(234, 179, 8));
                    }
                    
                    // Do not close wizard automatically
                    return;
                }
                
                // Any non-zero count reaches completion; for example 12345 becomes the subtitle "✓
                // 12,345 elements collected" under a culture that groups with commas.
                CompleteDataCollectionUI(elementCount);
            }
            catch (OperationCanceledException)
            {
                Run.InputOutput.Log("[Wizard] Data extraction cancelled by user");
                DataCollectionStatusText.Text = "Geometry simulation cancelled by user.";
                
                var dataCollectionStep = _stepManager.GetStep(StepIds.DataCollection);
                if (dataCollectionStep?.SubtitleElement != null)
                {
                    dataCollectionStep.SubtitleElement.Text = "⚠ Cancelled";
                    dataCollectionStep.SubtitleElement.Foreground = new SolidColorBrush(Color.FromRgb(234, 179, 8));
                }
            }
            catch (Exception ex)
            {
                // The log gets the message and stack trace while the window shows only the
                // message; the subtitle uses the same RGB as the other ✗ error subtitles in this
                // file.
                Run.InputOutput.Log($"[Wizard] Data extraction error: {ex.Message}\n{ex.StackTrace}");
                DataCollectionStatusText.Text = $"Error: {ex.Message}";
                
                var dataCollectionStep = _stepManager.GetStep(StepIds.DataCollection);
                if (dataCollectionStep?.SubtitleElement != null)
                {
                    dataCollectionStep.SubtitleElement.Text = "✗ Error during data extraction";
                    dataCollectionStep.SubtitleElement.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                }
            }
            finally
            {
                // Runs for every outcome: the token source is released, the running flag and
                // button are reset, and the spinner is hidden only when the step is not complete,
                // because CompleteDataCollectionUI has already hidden it on success.
                _dataExtractionCts?.Dispose();
                _dataExtractionCts = null;
                _isDataCollectionRunning = false;
                StartGeometrySimulationButton.IsEnabled = true;
                if (_stepManager.GetStep(StepIds.DataCollection)?.IsComplete != true)
                {
                    DataCollectionSpinner.Visibility = Visibility.Collapsed;
                }
            }
        }
        
        /// <summary>
        /// Run legacy data collection methods (for backward compatibility)
        /// </summary>
        private async void RunLegacyDataCollectionAsync()
        {
            try
            {
                // The 500 ms await yields to the dispatcher so this status text is shown before
                // the count is read.
                DataCollectionStatusText.Text = "Checking existing geometry...";
                await System.Threading.Tasks.Task.Delay(500);
                
                // This path extracts nothing; it counts the entries already in
                // Run.GlobalData.Coordinates, and a null collection counts as zero.
                int elementCount = Run.GlobalData.Coordinates?.Count ?? 0;
                
                if (elementCount == 0)
                {
                    // With zero entries the step stays pending and _dataCollectionCallback is
                    // never invoked on this path.
                    DataCollectionStatusText.Text = "Warning: No elements found. Please ensure geometry simulation was run.";
                    var dataCollectionStep = _stepManager.GetStep(StepIds.DataCollection);
                    if (dataCollectionStep?.SubtitleElement != null)
                    {
                        dataCollectionStep.SubtitleElement.Text = "⚠ Data collection pending";
                        dataCollectionStep.SubtitleElement.Foreground = new SolidColorBrush(Color.FromRgb(234, 179, 8));
                    }
                    return;
                }
                
                // No progress was reported along this path, so the title-bar callback gets
                // "Complete" at 100 in one call before the step is completed.
                _dataCollectionCallback?.Invoke("Complete", 100);
                CompleteDataCollectionUI(elementCount);
            }
            catch (Exception ex)
            {
                Run.InputOutput.Log($"Data collection error: {ex.Message}");
                DataCollectionStatusText.Text = $"Error: {ex.Message}";
                var dataCollectionStep = _stepManager.GetStep(StepIds.DataCollection);
                if (dataCollectionStep?.SubtitleElement != null)
                {
                    dataCollectionStep.SubtitleElement.Text = "✗ Error during data collection";
                    dataCollectionStep.SubtitleElement.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                }
            }
            finally
            {
                // There is no token source on this path, so only the flag and button need
                // resetting.
                _isDataCollectionRunning = false;
                StartGeometrySimulationButton.IsEnabled = true;

                // Reset on error only - completion handler manages its own reset
                if (_stepManager.GetStep(StepIds.DataCollection)?.IsComplete != true)
                {
                    DataCollectionSpinner.Visibility = Visibility.Collapsed;
                }
            }
        }
        
        /// <summary>
        /// Update UI to show data collection complete and proceed to next step
        /// </summary>
        private void CompleteDataCollectionUI(int elementCount)
        {
            // If the step manager has no DataCollection step, the labels below still update and
            // GoToNext still runs.
            var dataCollectionStep = _stepManager.GetStep(StepIds.DataCollection);
            if (dataCollectionStep != null)
            {
                // The N0 format groups digits and drops decimals, e.g. 1234 becomes "1,234" under
                // en-US formatting.
                _stepManager.CompleteStep(dataCollectionStep, $"✓ {elementCount:N0} elements collected");
            }
            
            DataCollectionStatusText.Text = "Geometry simulation complete!";
            DataCollectionElementCount.Text = $"Elements simulated: {elementCount:N0}";
            DataCollectionProgressPanel.Visibility = Visibility.Visible;
            DataCollectionSpinner.Visibility = Visibility.Collapsed;
            // The flag is also cleared here because the timer-based path has no finally block of
            // its own; without this line that path would block every later click.
            _isDataCollectionRunning = false;
            _lastDataCollectionElementCount = elementCount;
            StartGeometrySimulationButton.IsEnabled = true;
            // The button stays enabled with new text, so the same click handler starts a second
            // run, which again validates alignment and section box.
            StartGeometrySimulationButton.Content = "Re-run Geometry Simulation";
            
            // Display the number of unique Revit files found
            int uniqueFilesCount = Run.GlobalData.DocList?.Count ?? 0;
            // A null or empty DocList leaves the files line at the Collapsed visibility set when
            // the run started.
            if (uniqueFilesCount > 0)
            {
                // Update to show total Revit files available
                DataCollectionRevitFilesCount.Text = $"The Number of Revit Files are: {uniqueFilesCount}";
                DataCollectionRevitFilesCount.Visibility = Visibility.Visible;
            }
            
            // Auto-advance to MHAT step
            _stepManager.GoToNext();
        }
        
        #endregion
        
        #region Public API for External Communication
        
        /// <summary>
        /// Cancel any ongoing data extraction process
        /// </summary>
        public void CancelDataExtraction()
        {
            // Only signals the current token; with no extraction running the field is null and
            // nothing happens, and whether work stops early depends on the action observing the
            // token.
            _dataExtractionCts?.Cancel();
        }
        
        /// <summary>
        /// Update progress for a specific stage (called externally)
        /// </summary>
        public void UpdateStageProgress(string stage, string message, int percentComplete)
        {
            // The whole update is queued on the UI thread, so callers on any thread return at
            // once; the empty catch discards any exception, leaving the UI unchanged for that
            // update.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // Stage names are compared as exact, case-sensitive strings equal to
                    // StepIds.DataCollection and StepIds.MHAT; any other stage is ignored.
                    if (stage == "DataCollection")
                    {
                        DataCollectionStatusText.Text = message;
                        // Exactly 100 completes the step and advances; a negative value sets the
                        // error subtitle; values in between only change the status text, with no
                        // percent label unlike the MHAT branch.
                        if (percentComplete == 100)
                        {
                            var dataCollectionStep = _stepManager.GetStep(StepIds.DataCollection);
                            if (dataCollectionStep != null)
                            {
                                _stepManager.CompleteStep(dataCollectionStep, "✓ Geometry simulation complete");
                                _stepManager.GoToNext();
                            }
                        }
                        else if (percentComplete < 0)
                        {
                            // Error state
                            var dataCollectionStep = _stepManager.GetStep(StepIds.DataCollection);
                            if (dataCollectionStep?.SubtitleElement != null)
                            {
                                dataCollectionStep.SubtitleElement.Text = "✗ Error during data collection";
                                dataCollectionStep.SubtitleElement.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                            }
                        }
                    }
                    else if (stage == "MHAT")
                    {
                        MHATStatusText.Text = message;
                        // The percent is shown as plain text, e.g. 42 becomes "42%", and only
                        // exactly 100 completes the MHAT step and advances.
                        MHATProgressText.Text = $"{percentComplete}%";
                        if (percentComplete == 100)
                        {
                            var mhatStep = _stepManager.GetStep(StepIds.MHAT);
                            if (mhatStep != null)
                            {
                                _stepManager.CompleteStep(mhatStep, "✓ MHAT analysis complete");
                                _stepManager.GoToNext();
                            }
                        }
                    }
                }
                catch { }
            }));
        }
        #endregion

        /// <summary>
        /// Result data passed out when the wizard completes.
        /// </summary>
        public class WizardCompletedEventArgs : EventArgs
        {
            public bool Success { get; set; }
            public List<(string, string)> ProcessedClashData { get; set; }
            public List<(long, long)> RawClashPairs { get; set; }
            public string ReportPath { get; set; }
            public string ConfigurationPath { get; set; }
            public ProjectConfigurationManager ConfigManager { get; set; }
        }

        /// <summary>
        /// Identifiers of the wizard steps.
        /// </summary>
        public static class StepIds
        {
            /// <summary>
            /// Each value equals its constant's name; these are the keys passed to
            /// _stepManager.GetStep, and UpdateStageProgress matches its stage argument against the
            /// same literals for DataCollection and MHAT.
            /// </summary>
            public const string Guidelines = "Guidelines";
            public const string ProjectConfig = "ProjectConfig";
            public const string Clearance = "Clearance";
            public const string DataCollection = "DataCollection";
            public const string MHAT = "MHAT";
            public const string Grouping = "Grouping";
            public const string UploadClash = "UploadClash";
        }
    }
}
