/*
 * Defines the clash resolution wizard's steps and handles its window, keyboard,
 * project-configuration and pipe-category events. Each Create...Step method returns a
 * WizardStepInfo that ties one card's XAML elements to button text, an optional proceed rule and
 * an OnEnter action. _stepManager uses those definitions to drive navigation, completion and
 * button state, and WireStepManagerEvents maps its ButtonStateChanged and AllCompleted events onto
 * the window. Configuration files come in by browsing or dropping, pass through
 * HandleSelectedConfigPaths or ProcessConfigFile into _configManager, and are then pushed into the
 * UI and Run.GlobalData by UpdateConfigLoadedUI and ApplyConfigurationSettings. Pipe category
 * checkboxes, the loaded configuration and Run.GlobalData are kept in agreement, and
 * _isUpdatingPipeCategorySelection stops checkbox changes made by code from writing back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using RevitPlugin_Solvivo_rest.UI.ViewModels;
using RevitPlugin_Solvivo_rest.UI.Views.Components.WizardSteps;
using RevitPlugin_Solvivo_rest.UI.Views.Wizard;

namespace RevitPlugin_Solvivo_rest.UI.Views
{
    public partial class ClashResolutionWizard
    {
        #region Wizard Step Factory Methods

        /// <summary>
        /// Creates the Clearance wizard step for maintenance and bend limits.
        /// </summary>
        private WizardStepInfo CreateClearanceStep()
        {
            // The Clearance step cannot be skipped. CanProceed needs both a saved project config
            // file and no unsaved edits in WizardClearanceControl, so the primary button stays
            // disabled while either condition fails.
            return new WizardStepInfo("Clearance", "Clearance Settings", "Set gap, bend angle and movement limits")
            {
                IsSkippable = false,
                CardElement = SectionClearanceCard,
                ContentElement = SectionClearanceContent,
                ExpandIconElement = SectionClearanceExpandIcon,
                StatusIconElement = SectionClearanceStatusIcon,
                StatusTextElement = SectionClearanceStatusText,
                SubtitleElement = SectionClearanceSubtitle,
                NumberCircleElement = SectionClearanceNumberCircle,
                NumberElement = SectionClearanceNumber,
                HeaderElement = SectionClearanceHeader,
                GetButtonText = () => "Continue to Simulation →",
                CanProceed = () => HasSavedProjectConfig() && !WizardClearanceControl.HasUnsavedChanges,
                OnEnter = () =>
                {
                    // Entering this step without a saved config shows a warning and sends the
                    // wizard to the ProjectConfig step. The return stops the rest of OnEnter from
                    // running against a configuration that does not exist yet.
                    if (!HasSavedProjectConfig())
                    {
                        MessageBox.Show(
                            "Please upload an existing project configuration or create a new one before setting maintenance gaps.",
                            "Configuration Required",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        _stepManager.GoToStep("ProjectConfig");
                        return;
                    }

                    // The control is reloaded before UpdateButtonState so that CanProceed reads
                    // HasUnsavedChanges against freshly loaded values and not stale edits.
                    ResetClearanceStepScrollPosition();
                    WizardClearanceControl.RefreshFromConfiguration();
                    _stepManager.UpdateButtonState();
                    // Auto-completion is queued at Loaded priority so it runs after the refresh
                    // above has been laid out. Both conditions are checked again because the
                    // config or the control's edit state may change between queuing and running.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (!HasSavedProjectConfig() || WizardClearanceControl.HasUnsavedChanges)
                            return;

                        var step = _stepManager.GetStep("Clearance");
                        // The IsComplete guard keeps a revisit from calling CompleteStep a second
                        // time on a step that is already done.
                        if (step != null && !step.IsComplete)
                            _stepManager.CompleteStep(step, "✓ Clearance settings configured");
                    }), System.Windows.Threading.DispatcherPriority.Loaded);
                }
            };
        }

        /// <summary>
        /// Queues two scroll-to-top calls, one at Loaded and a later one at ContextIdle, so the
        /// content ends at the top even if layout after the first pass shifts it. The
        /// null-conditional makes each call do nothing if the scroll viewer is absent.
        /// </summary>
        private void ResetClearanceStepScrollPosition()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                WizardContentScrollViewer?.ScrollToTop();
            }), System.Windows.Threading.DispatcherPriority.Loaded);

            Dispatcher.BeginInvoke(new Action(() =>
            {
                WizardContentScrollViewer?.ScrollToTop();
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }



        /// <summary>
        /// The DataCollection step keeps WizardStepInfo's defaults for IsSkippable and CanProceed.
        /// Its OnEnter only prepares the simulation to be started manually and does not start it.
        /// </summary>
        private WizardStepInfo CreateDataCollectionStep()
        {
            return new WizardStepInfo("DataCollection", "Geometry Simulation", "Collecting project element data")
            {
                CardElement = Section1Card,
                ContentElement = Section1Content,
                ExpandIconElement = Section1ExpandIcon,
                StatusIconElement = Section1StatusIcon,
                StatusTextElement = Section1StatusText,
                SubtitleElement = Section1Subtitle,
                NumberCircleElement = Section1NumberCircle,
                NumberElement = Section1Number,
                HeaderElement = Section1Header,
                GetButtonText = () => "Continue to MHAT →",
                OnEnter = () =>
                {
                    PrepareGeometrySimulationStepForManualStart();
                }
            };
        }



        /// <summary>
        /// The MHAT step can be skipped. Entering it refreshes the panel that shows stored results
        /// from earlier runs.
        /// </summary>
        private WizardStepInfo CreateMHATStep()
        {
            return new WizardStepInfo("MHAT", "MHAT", "Analyze MEP system connectivity")
            {
                IsSkippable = true, // MHAT can be skipped if user doesn't need connectivity analysis
                CardElement = Section2Card,
                ContentElement = Section2Content,
                ExpandIconElement = Section2ExpandIcon,
                StatusIconElement = Section2StatusIcon,
                StatusTextElement = Section2StatusText,
                SubtitleElement = Section2Subtitle,
                NumberCircleElement = Section2NumberCircle,
                NumberElement = Section2Number,
                HeaderElement = Section2Header,
                GetButtonText = () => "Next →",
                OnEnter = () =>
                {
                    CheckAndShowExistingMHATData();
                }
            };
        }

        /// <summary>
        /// Checks if existing MHAT data is available in configuration.
        /// If data exists, shows the existing data panel instead of Run MHAT button.
        /// </summary>
        private void CheckAndShowExistingMHATData()
        {
            // A missing manager or no stored data collapses the existing-data panel and returns
            // early, leaving RunMHATButton's content as it was.
            if (_configManager == null || !_configManager.HasMHATData())
            {
                // No existing data - show Run MHAT button
                MHATExistingDataPanel.Visibility = Visibility.Collapsed;
                return;
            }

            // Existing data found - show the existing data panel
            var (mhatErrorCount, accepted, rejected, lastRunDate) = _configManager.GetMHATSummary();

            var base2BaseCount = CountBaseToBaseMHATErrors();

            // Show existing data panel
            MHATExistingDataPanel.Visibility = Visibility.Visible;

            // For example, a summary of 3 errors, 2 accepted and 1 rejected gives "3
            // disconnection(s)" and "2 accepted, 1 rejected".
            MHATExistingCountText.Text = $"{mhatErrorCount} disconnection(s)";
            MHATExistingResolvedText.Text = $"{accepted} accepted, {rejected} rejected";

            if (lastRunDate.HasValue)
            {
                // The "g" format prints the current culture's short date followed by its short
                // time.
                MHATExistingDateText.Text = $"Last run: {lastRunDate.Value:g}";
            }
            else
            {
                MHATExistingDateText.Text = "Last run: Unknown";
            }

            // Change button text to "Re-run Analysis" since existing data is available
            RunMHATButton.Content = "Re-run Analysis";
        }

        /// <summary>
        /// Counts MHAT errors that are base-to-base between two open documents.
        /// Returns the total error count if resolved documents are not loaded yet.
        /// </summary>
        private int CountBaseToBaseMHATErrors()
        {
            // Returns 0 when there is no manager or no stored errors, before any document lookup.
            if (_configManager == null) return 0;

            var mhatErrors = _configManager.GetMHATErrors();
            if (mhatErrors == null || mhatErrors.Count == 0) return 0;

            // Check if resolved document mappings exist
            if (Run.GlobalData.Documents == null || Run.GlobalData.Documents.Count == 0 ||
                Run.GlobalData.HostDoc == null)
            {
                // Resolved documents not available yet
                // Return total count as fallback
                return mhatErrors.Count;
            }

            int base2BaseCount = 0;
            // The host's identity is its PathName, falling back to Title and then to an empty
            // string. Each error's documents are resolved the same way and compared
            // case-insensitively.
            string hostPath = Run.GlobalData.HostDoc?.PathName ?? Run.GlobalData.HostDoc?.Title ?? "";

            foreach (var error in mhatErrors)
            {
                // Errors with fewer than two connected elements are skipped and never counted.
                if (error.ConnectedElements == null || error.ConnectedElements.Count < 2) continue;

                // Only the first two entries are used as keys into Run.GlobalData.Documents; any
                // further entries are ignored.
                string groupingKeyA = error.ConnectedElements[0];
                string groupingKeyB = error.ConnectedElements[1];

                // Look up resolved documents
                bool bIsBase = Run.GlobalData.Documents.TryGetValue(groupingKeyA, out var docA) &&
                               string.Equals(docA?.PathName ?? docA?.Title ?? "", hostPath, StringComparison.OrdinalIgnoreCase) &&
                               Run.GlobalData.Documents.TryGetValue(groupingKeyB, out var docB) &&
                               string.Equals(docB?.PathName ?? docB?.Title ?? "", hostPath, StringComparison.OrdinalIgnoreCase);

                // An error counts only if both keys resolve and both documents match the host. For
                // example, keys mapping to host and host add 1, host and a linked file add 0, and
                // an unknown key adds 0 because && stops at the failed TryGetValue.
                if (bIsBase) base2BaseCount++;
            }

            return base2BaseCount;
        }

        /// <summary>
        /// The Grouping step can be skipped. Its button reads "Finish →" in _configOnlyMode and
        /// "Next →" otherwise, and the text is evaluated each time the button state is rebuilt.
        /// </summary>
        private WizardStepInfo CreateGroupingStep()
        {
            return new WizardStepInfo("Grouping", "Grouping", "Group related MEP elements for coordinated movement")
            {
                IsSkippable = true, // Grouping can be skipped if user doesn't need element grouping
                CardElement = SectionGroupingCard,
                ContentElement = SectionGroupingContent,
                ExpandIconElement = SectionGroupingExpandIcon,
                StatusIconElement = SectionGroupingStatusIcon,
                StatusTextElement = SectionGroupingStatusText,
                SubtitleElement = SectionGroupingSubtitle,
                NumberCircleElement = SectionGroupingNumberCircle,
                NumberElement = SectionGroupingNumber,
                HeaderElement = SectionGroupingHeader,
                GetButtonText = () => _configOnlyMode ? "Finish →" : "Next →",
                OnEnter = () =>
                {
                    CheckAndShowExistingGroupingData();
                }
            };
        }

        /// <summary>
        /// The UploadClash step cannot be skipped. Entering it refreshes the panel for any clash
        /// data loaded earlier.
        /// </summary>
        private WizardStepInfo CreateUploadClashStep()
        {
            return new WizardStepInfo("UploadClash", "Klash BIM", "Import your CSV clash report from Navisworks or Revit")
            {
                IsSkippable = false,
                CardElement = Section3Card,
                ContentElement = Section3Content,
                ExpandIconElement = Section3ExpandIcon,
                StatusIconElement = Section3StatusIcon,
                StatusTextElement = Section3StatusText,
                SubtitleElement = Section3Subtitle,
                NumberCircleElement = Section3NumberCircle,
                NumberElement = Section3Number,
                HeaderElement = Section3Header,
                GetButtonText = () => "Start Meldalor →",
                OnEnter = () =>
                {
                    // Check if there's existing clash data and show the existing data panel
                    CheckAndShowExistingClashData();
                }
            };
        }

        /// <summary>
        /// ButtonStateChanged copies the button text, enabled state, back-button visibility and
        /// indicator text from the event args onto the window controls. AllCompleted sets
        /// IsCompleted, which the Closing handler checks to decide whether to report an incomplete
        /// run.
        /// </summary>
        private void WireStepManagerEvents()
        {
            _stepManager.ButtonStateChanged += (s, e) =>
            {
                PrimaryActionButton.Content = e.ButtonText;
                PrimaryActionButton.IsEnabled = e.IsEnabled;
                BackButton.Visibility = e.ShowBackButton ? Visibility.Visible : Visibility.Collapsed;
                StepIndicatorText.Text = e.StepIndicatorText;
            };

            _stepManager.AllCompleted += (s, e) =>
            {
                IsCompleted = true;
            };
        }

        /// <summary>
        /// Adds a new step after the specified step.
        /// Use this to add additional steps in the future.
        /// </summary>
        public void AddStepAfter(string afterStepId, WizardStepInfo step)
        {
            // The header subtitle is rebuilt after each insert so the step count it shows follows
            // TotalSteps.
            _stepManager.InsertStepAfter(afterStepId, step);
            UpdateHeaderSubtitle();
        }

        /// <summary>
        /// Adds a new step before the specified step.
        /// </summary>
        public void AddStepBefore(string beforeStepId, WizardStepInfo step)
        {
            _stepManager.InsertStepBefore(beforeStepId, step);
            UpdateHeaderSubtitle();
        }

        /// <summary>
        /// Removes a step from the wizard.
        /// </summary>
        public bool RemoveStep(string stepId)
        {
            // The subtitle is only rebuilt when the manager reports that the step was actually
            // removed, and that result is passed back to the caller.
            var result = _stepManager.RemoveStep(stepId);
            if (result)
            {
                UpdateHeaderSubtitle();
            }
            return result;
        }

        /// <summary>
        /// Gets a step by its ID.
        /// </summary>
        public WizardStepInfo GetStep(string stepId)
        {
            return _stepManager.GetStep(stepId);
        }

        private void UpdateHeaderSubtitle()
        {
            // For example, with 7 registered steps this reads "Complete your clash resolution in 7
            // simple steps".
            HeaderSubtitleText.Text = $"Complete your clash resolution in {_stepManager.TotalSteps} simple steps";
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Loads the window icon from an embedded resource. BitmapCacheOption.OnLoad decodes the
        /// whole image at once, so the frame stays usable after the using block disposes the
        /// stream. A missing resource (null stream) or any exception leaves the default icon in
        /// place.
        /// </summary>
        private void SetWindowIcon()
        {
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();

                using (var iconStream = assembly.GetManifestResourceStream("RevitPlugin_Solvivo_rest.resources.logo.ico"))
                {
                    if (iconStream != null)
                    {
                        var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(
                            iconStream,
                            System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                        // An .ico file can hold several images, and only the first decoded frame
                        // is used.
                        Icon = decoder.Frames[0];
                    }
                }
            }
            catch
            {
                // Icon loading failed - window will use default icon
            }
        }

        /// <summary>
        /// Closing runs in a fixed order: stop data extraction, save pending config changes, then,
        /// if the wizard never reached AllCompleted, report an incomplete result through
        /// OnWizardCompleted(false).
        /// </summary>
        private void ClashResolutionWizard_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancel any ongoing data extraction
            CancelDataExtraction();

            // A null manager is treated as having no unsaved changes, so Save is only reached on a
            // real instance.
            if (_configManager?.HasUnsavedChanges ?? false)
            {
                _configManager.Save();
            }

            if (!IsCompleted)
            {
                OnWizardCompleted(false);
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double click minimizes the window. A single press starts a window drag with
            // DragMove, which needs the left button held down, as it is in this left-button
            // handler.
            if (e.ClickCount == 2)
            {
                WindowState = WindowState.Minimized;
            }
            else
            {
                DragMove();
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing early asks for confirmation. Yes resets Run.GlobalData and then closes, and
            // No leaves the wizard open. Once every step is complete the window closes without
            // asking and without the reset.
            if (!_stepManager.AllStepsComplete)
            {
                var result = MessageBox.Show("Are you sure you want to close the wizard? You have not completed all steps.",
                    "Close Wizard", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    Run.GlobalData.Reset();
                    Close();
                }
            }
            else
            {
                Close();
            }
        }

        private void ClashResolutionWizard_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape acts as Back only while the Back button is visible, and Enter triggers the
            // primary action only while that button is enabled, so the keyboard follows the state
            // set by ButtonStateChanged.
            if (e.Key == Key.Escape && BackButton.Visibility == Visibility.Visible)
            {
                BackButton_Click(sender, e);
            }
            else if (e.Key == Key.Enter && PrimaryActionButton.IsEnabled)
            {
                PrimaryActionButton_Click(sender, e);
            }
        }

        /// <summary>
        /// Each section header's MouseDown handler only marks the event handled, which stops the
        /// routed event from reaching handlers on ancestor elements.
        /// </summary>
        private void Section0Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void SectionProjectConfigHeader_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void SectionClearanceHeader_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void Section1Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void Section2Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void SectionGroupingHeader_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void Section3Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void AcceptTermsCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            // Auto-complete the Guidelines step when checked
            var guidelinesStep = _stepManager.GetStep("Guidelines");
            // If no step with the Guidelines id is registered, checking the box has no effect.
            if (guidelinesStep != null)
            {
                _stepManager.CompleteStep(guidelinesStep, "✓ Guidelines accepted");
            }
        }

        private void AcceptTermsCheckbox_Unchecked(object sender, RoutedEventArgs e)
        {
            // Reset the Guidelines step when unchecked
            var guidelinesStep = _stepManager.GetStep("Guidelines");
            if (guidelinesStep != null)
            {
                // Unchecking undoes completion by hand: it clears IsComplete, restores the
                // original subtitle text and medium text brush, hides the status icon, and then
                // rebuilds the button state so the primary button reflects the change.
                guidelinesStep.IsComplete = false;
                guidelinesStep.SubtitleElement.Text = guidelinesStep.OriginalSubtitle;
                guidelinesStep.SubtitleElement.Foreground = (SolidColorBrush)FindResource("CalvefenTextMedium");
                guidelinesStep.StatusIconElement.Visibility = Visibility.Collapsed;
                _stepManager.UpdateButtonState();
            }
        }

        private void ConfigUploadArea_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A click anywhere on the upload area opens the same browse flow as a file picker
            // button.
            BrowseForConfigFile();
        }

        private void ConfigUploadArea_DragEnter(object sender, DragEventArgs e)
        {
            // Only file drops get the Copy effect and the highlighted border and background; other
            // data formats leave the drag effects as they arrived.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                ConfigUploadArea.BorderBrush = (SolidColorBrush)FindResource("CalvefenAccent");
                ConfigUploadArea.Background = (SolidColorBrush)FindResource("CalvefenBgInfo");
            }
        }

        private void ConfigUploadArea_DragLeave(object sender, DragEventArgs e)
        {
            // Restores the idle border and background using fixed colour values, not theme
            // resources.
            ConfigUploadArea.BorderBrush = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#CBD5E1"));
            ConfigUploadArea.Background = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#F8FAFC"));
        }

        private void ConfigUploadArea_Drop(object sender, DragEventArgs e)
        {
            // Drop reuses the DragLeave handler so the highlight is cleared before any file is
            // processed or any message box appears.
            ConfigUploadArea_DragLeave(sender, e);

            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files != null && files.Length > 0)
                {
                    // In config-only mode every dropped path goes through the multi-file handling.
                    // Otherwise only the first dropped file is processed and the rest are ignored.
                    if (_configOnlyMode)
                    {
                        HandleSelectedConfigPaths(files);
                    }
                    else
                    {
                        ProcessConfigFile(files[0]); // Just use the first file
                    }
                }
            }
        }

        private void BrowseForConfigFile()
        {
            // Outside config-only mode, the manager's own single-file browse-and-load is used, and
            // success refreshes the loaded card and completes the step. In config-only mode
            // several files may be picked, and a cancelled dialog returns without changes.
            if (!_configOnlyMode)
            {
                if (_configManager.BrowseAndLoad())
                {
                    UpdateConfigLoadedUI();
                    CompleteProjectConfigStep();
                }
                return;
            }

            if (!_configManager.TryBrowseConfigFiles(allowMultiple: true, out var filePaths))
                return;

            HandleSelectedConfigPaths(filePaths);
        }

        private void HandleSelectedConfigPaths(IReadOnlyList<string> filePaths)
        {
            // A null list counts as empty. Blank and non-.json paths are dropped, and duplicates
            // are removed ignoring case. For example, ["a.json", "A.JSON", "b.txt"] becomes
            // ["a.json"].
            var jsonFiles = (filePaths ?? Array.Empty<string>())
                                .Where(path => !string.IsNullOrWhiteSpace(path) &&
                                               path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .ToList();

            if (jsonFiles.Count == 0)
            {
                MessageBox.Show("Please select a JSON configuration file.", "Invalid File",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A single file with no merge table open loads directly. Anything else goes to the
            // merge table: files are added if the table is already showing, or the table is opened
            // with them.
            if (jsonFiles.Count == 1 && !ProjectConfigStepViewControl.IsMergeTableVisible)
            {
                ProcessConfigFile(jsonFiles[0]);
                return;
            }

            var success = ProjectConfigStepViewControl.IsMergeTableVisible
                ? ProjectConfigStepViewControl.TryAddMergeFiles(jsonFiles, out var message)
                : ProjectConfigStepViewControl.TryShowMergeTable(jsonFiles, out message);

            if (!success)
            {
                // The control's own message is shown when it gives one; otherwise a generic
                // load-failure text is used.
                MessageBox.Show(message ?? "Failed to load configuration file(s). Please check the file format.",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ProjectConfig_AddMoreFilesRequested(object sender, EventArgs e)
        {
            // Files chosen here are always added to the merge table, with no single-file shortcut.
            if (!_configManager.TryBrowseConfigFiles(allowMultiple: true, out var filePaths))
                return;

            if (!ProjectConfigStepViewControl.TryAddMergeFiles(filePaths, out var message))
            {
                MessageBox.Show(message ?? "Failed to add configuration file(s).",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ProjectConfig_MergeCancelled(object sender, EventArgs e)
        {
            var projectConfigStep = _stepManager.GetStep("ProjectConfig");
            // A cancelled merge only rebuilds the button state while the ProjectConfig step is
            // still incomplete.
            if (projectConfigStep != null && !projectConfigStep.IsComplete)
            {
                _stepManager.UpdateButtonState();
            }
        }

        private void ProjectConfig_MergeConfirmed(object sender, ProjectConfigMergeConfirmedEventArgs e)
        {
            // Null args or an empty config list make this handler do nothing.
            if (e?.Configs == null || e.Configs.Count == 0)
                return;

            if (e.Configs.Count == 1)
            {
                // A single confirmed config is reloaded from its file path. If there is not
                // exactly one path, it is treated as a load failure.
                var singleFile = e.FilePaths != null && e.FilePaths.Count == 1 ? e.FilePaths[0] : null;
                if (string.IsNullOrEmpty(singleFile) || !_configManager.LoadFromFile(singleFile))
                {
                    MessageBox.Show("Failed to load configuration file. Please check the file format.",
                        "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
            else
            {
                // Several configs are merged using the chosen clearance source index and grouping
                // indexes, then saved under the open document's title. If the user cancelled the
                // save, the method returns quietly with no error box.
                if (!_configManager.TryMergeAndSave(e.Configs, e.ClearanceIndex, e.GroupingIndexes, _document?.Title))
                {
                    if (!_configManager.LastLoadWasCancelled)
                    {
                        MessageBox.Show("Failed to save the merged configuration.",
                            "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    return;
                }
            }

            // After a successful load or merge the table is hidden, the loaded card is refreshed
            // and the step is completed, and only then is the merge summary shown.
            ProjectConfigStepViewControl.HideMergeTable();
            UpdateConfigLoadedUI();
            CompleteProjectConfigStep();
            ShowMergeSummaryIfNeeded();
        }


        private void ProcessConfigFile(string filePath)
        {
            // The extension check ignores case, so ".JSON" is accepted.
            if (!filePath.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("Please select a JSON configuration file.", "Invalid File",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_configManager.LoadFromFile(filePath))
            {
                UpdateConfigLoadedUI();
                CompleteProjectConfigStep();
            }
            else
            {
                MessageBox.Show("Failed to load configuration file. Please check the file format.",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ShowMergeSummaryIfNeeded()
        {
            var stats = _configManager?.LastMergeStats;
            // The summary appears only when the last merge combined more than one source file; a
            // plain single-file load shows nothing.
            if (stats == null || stats.SourceFileCount <= 1)
                return;

            var details = stats.FormatSummary() + "\n\n" +
                          "Clash statuses were kept. MHAT accepted flags stay reset until you run MHAT.";
            MessageBox.Show(details, "Merged Project Config",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void UpdateConfigLoadedUI()
        {
            // When the manager holds no configuration, the upload area and loaded card are left
            // unchanged.
            if (_configManager.HasConfiguration)
            {
                ConfigUploadArea.Visibility = Visibility.Collapsed;
                ConfigLoadedCard.Visibility = Visibility.Visible;

                var filePath = _configManager.ConfigurationFilePath;
                var fileName = Path.GetFileName(filePath);
                // An empty or null file name falls back to a generic merged-config label.
                if (string.IsNullOrEmpty(fileName))
                {
                    ConfigFileNameText.Text = "📄 merged project config";
                }
                else
                {
                    ConfigFileNameText.Text = "📄 " + fileName;
                }

                // For example, a count of 3 appends "  (merged from 3 files)" after the file name.
                if (_configManager.MergedSourceFileCount > 1)
                {
                    ConfigFileNameText.Text += $"  (merged from {_configManager.MergedSourceFileCount} files)";
                }
                ConfigProjectNameText.Text = "Project: " + _configManager.CurrentConfiguration.ProjectName;
                ConfigLastModifiedText.Text = $"Last modified: {_configManager.CurrentConfiguration.LastModified:g}";

                // Applying the settings last means the checkboxes, clearance control and global
                // data are filled from the configuration just shown.
                ApplyConfigurationSettings();
            }
        }

        /// <summary>
        /// Both Checked and Unchecked go to one handler, which re-reads both boxes, so it does not
        /// matter which box changed.
        /// </summary>
        private void WirePipeCategoryCheckBox(CheckBox checkBox)
        {
            checkBox.Checked += PipeCategoryCheckBox_Changed;
            checkBox.Unchecked += PipeCategoryCheckBox_Changed;
        }

        private void PipeCategoryCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // This guard is set while SetPipeCategorySelection changes the boxes from code, so
            // loading a config does not write back into it.
            if (_isUpdatingPipeCategorySelection)
                return;

            // Run.GlobalData is updated even when no configuration is loaded; the configuration
            // itself is only changed and logged when one exists.
            ApplyPipeCategorySelectionToGlobalData();

            if (_configManager?.HasConfiguration == true)
            {
                _configManager.UpdateConfiguration(config =>
                {
                    // Drainage is always forced on, and BaseFileType is derived from the water
                    // flag: "Pipe" when water pipes are included, otherwise "NonPipe".
                    config.IncludeDrainagePipes = true;
                    config.IncludeWaterPipes = Run.GlobalData.IncludeWaterPipes;
                    config.IncludeSprinklerPipes = Run.GlobalData.IncludeSprinklerPipes;
                    config.BaseFileType = Run.GlobalData.IncludeWaterPipes ? "Pipe" : "NonPipe";
                });

                Run.InputOutput.Log(
                    $"Pipe category include settings: drainage=true, water={Run.GlobalData.IncludeWaterPipes}, sprinkler={Run.GlobalData.IncludeSprinklerPipes}");
            }
        }

        private void ApplyConfigurationSettings()
        {
            var config = _configManager.CurrentConfiguration;
            if (config == null) return;

            ProximityRangeInput.Text = config.ProximityRangeMm.ToString();

            // Drainage is always included. A null water flag falls back to whether BaseFileType
            // equals "Pipe", and a null sprinkler flag defaults to false. For example, a null
            // water flag with BaseFileType "pipe" gives water true and rewrites BaseFileType as
            // "Pipe".
            var includeDrainage = true;
            var includeWater = config.IncludeWaterPipes ?? IsPipeBaseFileType(config.BaseFileType);
            var includeSprinkler = config.IncludeSprinklerPipes ?? false;

            // The normalized values are written back into the in-memory configuration, so later
            // reads see explicit flags and not nulls.
            config.IncludeDrainagePipes = includeDrainage;
            config.IncludeWaterPipes = includeWater;
            config.IncludeSprinklerPipes = includeSprinkler;
            config.BaseFileType = includeWater ? "Pipe" : "NonPipe";

            Run.GlobalData.IncludeDrainagePipes = includeDrainage;
            Run.GlobalData.IncludeWaterPipes = includeWater;
            Run.GlobalData.IncludeSprinklerPipes = includeSprinkler;
            Run.GlobalData.BaseFileType = config.BaseFileType;
            // The checkboxes are set through the guarded helper so their change events do not
            // re-run the write-back.
            SetPipeCategorySelection(includeWater, includeSprinkler);

            // Clearance settings are ensured and synced to global data before the control
            // refreshes, so the control shows the synced values.
            _configManager.EnsureClearanceSettingsAndSyncGlobalData(true);
            WizardClearanceControl.RefreshFromConfiguration();

            // The configuration's branching factor is used only when the global value is unset
            // (zero or below); an existing positive value is kept.
            if (Run.GlobalData.branching <= 0)
            {
                Run.GlobalData.branching = config.BranchingFactor;
            }
        }

        private void ApplyPipeCategorySelectionToGlobalData()
        {
            Run.GlobalData.IncludeDrainagePipes = true;
            // IsChecked is a nullable bool, so an indeterminate (null) box counts as not included.
            Run.GlobalData.IncludeWaterPipes = IncludeWaterPipesCheckBox.IsChecked == true;
            Run.GlobalData.IncludeSprinklerPipes = IncludeSprinklerPipesCheckBox.IsChecked == true;
            Run.GlobalData.BaseFileType = Run.GlobalData.IncludeWaterPipes ? "Pipe" : "NonPipe";
        }

        private void SetPipeCategorySelection(bool includeWater, bool includeSprinkler)
        {
            // The flag is cleared in finally so that an exception while setting IsChecked cannot
            // leave later user changes ignored.
            _isUpdatingPipeCategorySelection = true;
            try
            {
                IncludeWaterPipesCheckBox.IsChecked = includeWater;
                IncludeSprinklerPipesCheckBox.IsChecked = includeSprinkler;
            }
            finally
            {
                _isUpdatingPipeCategorySelection = false;
            }
        }

        private static bool IsPipeBaseFileType(string baseFileType)
        {
            // The comparison ignores case, and a null base file type gives false.
            return string.Equals(baseFileType, "Pipe", StringComparison.OrdinalIgnoreCase);
        }

        private void WizardClearanceControl_UnsavedChangesChanged(object sender, EventArgs e)
        {
            // Changes are ignored unless Clearance is the current step, so edits made elsewhere do
            // not complete it.
            if (_stepManager?.CurrentStep?.Id != "Clearance")
                return;

            _stepManager.UpdateButtonState();

            // Once nothing is left unsaved, the step is completed, and the IsComplete check makes
            // this happen only once.
            if (!WizardClearanceControl.HasUnsavedChanges)
            {
                var step = _stepManager.GetStep("Clearance");
                if (step != null && !step.IsComplete)
                    _stepManager.CompleteStep(step, "✓ Clearance settings configured");
            }
        }

        private void RemoveConfig_Click(object sender, RoutedEventArgs e)
        {
            // Removing the config hides any merge table, clears the manager and shows the upload
            // area again. The step is then reset by hand like the Guidelines step, and WasSkipped
            // is also cleared so it counts as not done.
            ProjectConfigStepViewControl.HideMergeTable();
            _configManager?.ClearConfiguration();
            ConfigUploadArea.Visibility = Visibility.Visible;
            ConfigLoadedCard.Visibility = Visibility.Collapsed;

            var projectConfigStep = _stepManager.GetStep("ProjectConfig");
            if (projectConfigStep != null)
            {
                projectConfigStep.IsComplete = false;
                projectConfigStep.WasSkipped = false;
                projectConfigStep.SubtitleElement.Text = projectConfigStep.OriginalSubtitle;
                projectConfigStep.SubtitleElement.Foreground = (SolidColorBrush)FindResource("CalvefenTextMedium");
                projectConfigStep.StatusIconElement.Visibility = Visibility.Collapsed;
                _stepManager.UpdateButtonState();
            }
        }

        private void CreateNewConfig_Click(object sender, RoutedEventArgs e)
        {
            // The new configuration is named from the open document's title. On failure nothing in
            // the UI changes here.
            if (_configManager.CreateAndSaveNewConfiguration(_document?.Title))
            {
                UpdateConfigLoadedUI();
                CompleteProjectConfigStep();
                Run.InputOutput.Log("Created new configuration at: " + _configManager.ConfigurationFilePath);
            }
        }

        /// <summary>
        /// Completes the ProjectConfig step after a config is loaded or created
        /// </summary>
        private void CompleteProjectConfigStep()
        {
            // Without a saved configuration file the step stays incomplete, even if a
            // configuration is held in memory.
            if (!HasSavedProjectConfig())
                return;

            var projectConfigStep = _stepManager.GetStep("ProjectConfig");
            if (projectConfigStep != null)
            {
                // The completion subtitle shows only the file name, not the full path.
                _stepManager.CompleteStep(projectConfigStep,
                    "✓ Using: " + Path.GetFileName(_configManager.ConfigurationFilePath));
            }
        }

        private bool HasSavedProjectConfig()
        {
            // A null manager counts as having no saved configuration, which also blocks the
            // Clearance step's CanProceed and OnEnter.
            return _configManager != null && _configManager.HasSavedConfigurationFile;
        }

        #endregion
    }
}
