/*
 * Handles the wizard's clash-input step, which can reuse clash pairs stored by the config manager,
 * pull fresh clashes from the in-memory clash engine and embed its view, or take a CSV file from a
 * browse dialog or drag-and-drop and hand it to ProcessFile. The stored-data and engine paths both
 * fill _processedClashData and Run.GlobalData.clashFile, update the uploaded-file card and
 * complete the "UploadClash" step through _stepManager. Run.GlobalData is the shared state, and
 * reads of the engine instance and document list are taken under Run.GlobalData.Gate. The embedded
 * engine view raises UseTheseClashesRequested, which is sent to the UI thread and then applied and
 * written back to the config.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using RevitPlugin.UI.Views.Samroc.helpers;
using RevitPlugin_Solvivo_rest.UI.Views.Wizard;
using SyraVio.UI.Views.SyraVio;
using Cymevio.Core.DTO;
using Cymevio.Core.Api;

namespace RevitPlugin_Solvivo_rest.UI.Views
{
    public partial class ClashResolutionWizard : Window
    {
        /// <summary>
        /// Check if existing clash data exists in config and show appropriate UI
        /// </summary>
        private void CheckAndShowExistingClashData()
        {
            // A missing config manager is treated like having no stored data, so the user lands on
            // the fresh import options; otherwise the stored-data panel takes the place of the
            // upload card and the embedded engine panel.
            if (_configManager == null || !_configManager.HasClashData())
            {
                // No existing data - show fresh import options
                ShowFreshClashImportOptions();
                return;
            }

            // Get summary of existing clash data
            var (rawCount, validCount, missingCount, timestamp, filePath) = _configManager.GetClashSummary();
            // The base-to-base count only goes to the log; the panel shows the raw count from the
            // summary.
            int baseClashCount = CountBaseToBaseClashPairs();

            // Show existing data panel
            ClashExistingDataPanel.Visibility = Visibility.Visible;
            
            // Hide new import options (upload card + KlashBIM panel when using stored data)
            UploadArea.Visibility = Visibility.Collapsed;
            FileUploadedCard.Visibility = Visibility.Collapsed;
            KClashBimHostPanel.Visibility = Visibility.Collapsed;
            // Clearing Child detaches any engine view embedded earlier, so it leaves the visual
            // tree while stored data is offered.
            KClashBimHostPanel.Child = null;

            // Update summary text
            ClashExistingCountText.Text = $"{rawCount} clash pair(s)";
            ClashExistingFileText.Text = filePath ?? "Unknown";
            // The "g" format gives the short date and short time in the current culture.
            ClashExistingDateText.Text = timestamp.HasValue 
                ? $"Uploaded: {timestamp:g}" 
                : "Last uploaded: Unknown";

            // Log for debugging
            Run.InputOutput.Log($"CheckAndShowExistingClashData: Found {baseClashCount} base-to-base of {rawCount} total clash pairs from '{filePath}'");
        }

        /// <summary>
        /// Counts how many stored clash pairs represent base-to-base clashes (both elements belong to the host document).
        /// </summary>
        private int CountBaseToBaseClashPairs()
        {
            // With no config manager or no stored pairs the count is 0.
            if (_configManager == null)
                return 0;

            var clashPairs = _configManager.GetClashPairs();
            if (clashPairs == null || clashPairs.Count == 0)
                return 0;

            // Without a document map or host document nothing can be checked, so the raw pair
            // count is returned as an unverified upper bound.
            if (Run.GlobalData.Documents == null || Run.GlobalData.Documents.Count == 0 || Run.GlobalData.HostDoc == null)
            {
                // Without documents we can't verify base-to-base; show raw count as fallback
                return clashPairs.Count;
            }

            // Build UniqueId lookup from ElementId (for migrated entries that only have ElementId)
            var uniqueIdLookup = new Dictionary<long, string>();
            // Conversion maps a UniqueId (key) to an element id (value), and this builds the
            // reverse lookup; when two UniqueIds share one id, the first one seen is kept, so
            // duplicates never throw.
            if (Run.GlobalData.Conversion != null)
            {
                foreach (var kvp in Run.GlobalData.Conversion)
                {
                    if (!uniqueIdLookup.ContainsKey(kvp.Value))
                        uniqueIdLookup[kvp.Value] = kvp.Key;
                }
            }

            int baseClashCount = 0;
            foreach (var pair in clashPairs)
            {
                string uniqueId1 = pair.UniqueId1;
                string uniqueId2 = pair.UniqueId2;

                // If UniqueIds empty, try to resolve from ElementId (migration fallback)
                if (string.IsNullOrEmpty(uniqueId1) && pair.ElementId1 > 0)
                    uniqueIdLookup.TryGetValue(pair.ElementId1, out uniqueId1);
                // Only positive ElementIds are looked up, and a failed TryGetValue leaves the out
                // value null, so the pair is skipped just below.
                if (string.IsNullOrEmpty(uniqueId2) && pair.ElementId2 > 0)
                    uniqueIdLookup.TryGetValue(pair.ElementId2, out uniqueId2);

                // A pair is counted only when both sides resolve to a UniqueId.
                if (string.IsNullOrEmpty(uniqueId1) || string.IsNullOrEmpty(uniqueId2))
                    continue;

                // The host identifier prefers PathName and falls back to Title only when PathName
                // is null; the same fallback is applied to each element's document below.
                string hostPath = Run.GlobalData.HostDoc?.PathName ?? Run.GlobalData.HostDoc?.Title ?? "";

                // Documents maps a UniqueId to its owning document, and an element is "base" when
                // that document's identifier matches the host's, ignoring case; for example, a
                // pair with one element in the host and the other in a linked model is not
                // counted.
                bool element1IsBase = Run.GlobalData.Documents.TryGetValue(uniqueId1, out var doc1)
                    && string.Equals(doc1?.PathName ?? doc1?.Title ?? "", hostPath, StringComparison.OrdinalIgnoreCase);
                bool element2IsBase = Run.GlobalData.Documents.TryGetValue(uniqueId2, out var doc2)
                    && string.Equals(doc2?.PathName ?? doc2?.Title ?? "", hostPath, StringComparison.OrdinalIgnoreCase);

                if (element1IsBase && element2IsBase)
                    baseClashCount++;
            }

            return baseClashCount;
        }

        /// <summary>
        /// User clicked "Use Existing" - load clash data from config
        /// </summary>
        private void UseExistingClashButton_Click(object sender, RoutedEventArgs e)
        {
            // Keep sensible default for existing-data path too.
            Run.GlobalData.CymevioClashSeverityMm = 20.0;

            // The check is repeated because the click can come after the config has changed since
            // the panel was shown.
            if (_configManager == null || !_configManager.HasClashData())
            {
                MessageBox.Show("No existing clash data found. Please upload a clash report.", 
                    "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Get existing clash data from config
            var (rawCount, validCount, missingCount, timestamp, filePath) = _configManager.GetClashSummary();

            // Load clash pairs from config
            _clashPairs = _configManager.GetClashPairsAsIntTuples();
            // The status-bearing tuples are passed to CaptureHiddenDeletedPairs before either
            // branch below calls ExcludeHiddenDeletedPairs on them.
            var clashPairsRaw = _configManager.GetClashPairsAsStringTuplesWithStatus();
            HubarocHelpers.CaptureHiddenDeletedPairs(clashPairsRaw);

            Run.InputOutput.Log($"UseExistingClashButton: Loaded {_clashPairs.Count} raw clash pairs from config");

            // Wizard path has no embedded CYMEVIO window. If coordinates + status are available, rebuild
            // working list from stored Status (report sheet), session section filter, restore Deleted hidden.
            if (Run.GlobalData.Coordinates != null && Run.GlobalData.Coordinates.Count > 0 && clashPairsRaw.Count > 0)
            {
                // Section-box filtering is applied only when element coordinates and stored status
                // pairs are both present.
                var visibleFiltered = HubarocHelpers.ExcludeHiddenDeletedPairs(
                    HubarocHelpers.FilterClashesToCurrentSectionBox(clashPairsRaw));
                Run.GlobalData.clashFile = visibleFiltered;
                // The working list keeps only the two UIDs of each pair and drops the status
                // fields.
                _processedClashData = visibleFiltered.Select(pair => (pair.Item1, pair.Item2)).ToList();
                Run.InputOutput.Log($"UseExistingClashButton: Section-box working list={_processedClashData.Count} (from {clashPairsRaw.Count} stored pairs, {_clashPairs.Count} raw)");
            }
            else
            {
                // Without coordinates, only the hidden Deleted pairs are removed.
                var visibleOnly = HubarocHelpers.ExcludeHiddenDeletedPairs(clashPairsRaw);
                if (visibleOnly.Count > 0)
                {
                    Run.GlobalData.clashFile = visibleOnly;
                    _processedClashData = visibleOnly.Select(pair => (pair.Item1, pair.Item2)).ToList();
                    Run.InputOutput.Log($"UseExistingClashButton: Section box not ready; using {visibleOnly.Count} stored pairs (imported Deleted hidden)");
                }
                else if (_clashPairs.Count > 0)
                {
                    // As a last resort, the integer ids are turned into strings and every pair is
                    // marked UnResolved; these pairs are not checked against the model.
                    _processedClashData = _clashPairs.Select(p => (p.Item1.ToString(), p.Item2.ToString())).ToList();
                    Run.GlobalData.clashFile = HubarocHelpers.BuildClashStatusPairs(_processedClashData, DataStructure.Calvefen.Status.UnResolved);
                    Run.InputOutput.Log($"UseExistingClashButton: Warning - using {_clashPairs.Count} unvalidated clash pairs");
                }
            }

            // A null list counts as zero valid pairs.
            int validatedCount = _processedClashData?.Count ?? 0;

            // Zero valid pairs shows a warning and brings back the upload area without completing
            // the step.
            if (validatedCount == 0)
            {
                MessageBox.Show($"No valid clash pairs found after filtering.\n\n" +
                    $"This may happen if:\n" +
                    $"• Elements have been deleted from the model\n" +
                    $"• Element categories have changed\n" +
                    $"• Data collection has not been run\n\n" +
                    $"Please upload a new clash report.",
                    "No Valid Clashes", MessageBoxButton.OK, MessageBoxImage.Warning);
                
                // Show upload options instead
                ClashExistingDataPanel.Visibility = Visibility.Collapsed;
                UploadArea.Visibility = Visibility.Visible;
                return;
            }

            // The path comes from the config's LastClashReportPath, which can be a file path or
            // the engine marker set in ApplyCymevioClashesToWizard.
            _uploadedFilePath = _configManager.CurrentConfiguration?.LastClashReportPath;

            // Hide existing data panel
            ClashExistingDataPanel.Visibility = Visibility.Collapsed;

            // Keep upload area hidden (no need for new upload with existing data)
            UploadArea.Visibility = Visibility.Collapsed;

            // Show file uploaded card with existing data info
            FileUploadedCard.Visibility = Visibility.Visible;
            KClashBimHostPanel.Visibility = Visibility.Collapsed;
            // Any embedded engine view is detached, because the stored data now stands in for it.
            KClashBimHostPanel.Child = null;

            FileNameText.Text = "📋 " + (filePath ?? "Existing Data");

            // The card shows both counts, for example "Config (120 raw → 95 valid)" when filtering
            // dropped 25 pairs.
            FileSizeText.Text = $"Source: Config ({rawCount} raw → {validatedCount} valid)";
            ClashCountText.Text = $"Clashes: {validatedCount}";

            // Mark step as complete
            var step = _stepManager.GetStep("UploadClash");
            // If no step named "UploadClash" exists, the data still loads but no step is marked
            // complete.
            if (step != null)
            {
                _stepManager.CompleteStep(step, $"✓ {validatedCount} clashes (from config)");
            }
        }

        /// <summary>
        /// User clicked "Upload New" - show fresh import options
        /// </summary>
        private void UploadNewClashButton_Click(object sender, RoutedEventArgs e)
        {
            ShowFreshClashImportOptions();
            
            // Reset step to incomplete so user can proceed
            var step = _stepManager.GetStep("UploadClash");
            if (step != null)
            {
                // The step is reset by hand and its icon hidden, and UpdateButtonState then
                // refreshes the navigation buttons so the user cannot move on without importing
                // again.
                step.IsComplete = false;
                step.StatusIconElement.Visibility = Visibility.Collapsed;
                _stepManager.UpdateButtonState();
            }
        }


        private void OpenKClashBimButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opening is refused while the processing flag is set, so the view is never built
                // from results that are still being produced.
                if (Run.GlobalData.CymevioIsProcessing)
                {
                    MessageBox.Show("KlashBIM clash detection is still running. Please wait a few seconds and try again.", "KlashBIM Processing", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Always refresh clashes from the latest engine state before opening Cymevio UI.
                if (!RefreshCymevioClashesFromEngineForWizard(out var refreshError))
                {
                    MessageBox.Show(refreshError, "KlashBIM Clashes", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The engine and the document titles are read inside one Gate lock so both come
                // from the same state; titles are made unique ignoring case, and a null DocList
                // gives an empty list.
                CymevioEngine engine;
                List<string> availableDocumentTitles;
                lock (Run.GlobalData.Gate)
                {
                    engine = Run.GlobalData.CymevioEngineInstance;
                    availableDocumentTitles = Run.GlobalData.DocList?
                        .Where(doc => doc != null && !string.IsNullOrWhiteSpace(doc.Title))
                        .Select(doc => doc.Title)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList() ?? new List<string>();
                }

                // The payload uses the clash details just written by the refresh, the host title,
                // the engine and the available document titles; on failure the message from
                // TryBuildPayload is shown.
                if (!_cymevioUIIntegration.TryBuildPayload(Run.GlobalData.CymevioClashDetails, Run.GlobalData.HostDoc?.Title, out var payload, out var error, engine, availableDocumentTitles))
                {
                    MessageBox.Show(error, "KlashBIM Clashes", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Unsubscribing the previous view means only the newest view can apply clashes to
                // the wizard.
                if (_embeddedCymevioView != null)
                {
                    _embeddedCymevioView.UseTheseClashesRequested -= CymevioWindow_UseTheseClashesRequested;
                }

                var window = _cymevioUIIntegration.CreateWindow(payload);
                window.UseTheseClashesRequested += CymevioWindow_UseTheseClashesRequested;
                _embeddedCymevioView = window;

                if (!(window.Content is UIElement cymevioContent))
                {
                    MessageBox.Show("Unable to render KlashBIM content.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // A WPF element can have only one parent, so the content is taken out of the
                // window (which is never shown) before it is placed in the host panel.
                window.Content = null;

                // The window becomes the DataContext so bindings that pointed at the window keep
                // resolving after the move.
                if (cymevioContent is FrameworkElement cymevioRoot)
                {
                    // Ensure bindings have a DataContext when the view is moved from the Cymevio window host.
                    cymevioRoot.DataContext = window;
                }

                KClashBimHostPanel.Child = cymevioContent;

                KClashBimHostPanel.Visibility = Visibility.Visible;

                UploadArea.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and shown but not rethrown, so the wizard stays open.
                Run.InputOutput.Log("Error opening Cymevio UI from KlashBim step: " + ex.Message);
                MessageBox.Show("Unable to open Cymevio UI: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns false with a user-facing message when there is no engine yet or when the engine
        /// throws; on success it replaces the raw clashes, clash details and globalClashes under
        /// the Gate lock.
        /// </summary>
        private bool RefreshCymevioClashesFromEngineForWizard(out string errorMessage)
        {
            errorMessage = string.Empty;
            CymevioEngine engine;
            lock (Run.GlobalData.Gate)
            {
                engine = Run.GlobalData.CymevioEngineInstance;
            }

            if (engine == null)
            {
                errorMessage = "KlashBIM engine is not ready yet. Run geometry simulation and wait for detection to finish.";
                return false;
            }

            try
            {
                // A severity that is not positive falls back to 20 mm, the same default the
                // stored-data path sets.
                double severity = Run.GlobalData.CymevioClashSeverityMm > 0 ? Run.GlobalData.CymevioClashSeverityMm : 20.0;
                // Both filters accept everything, so the engine's full clash set is returned at
                // this severity.
                Func<string, bool> levelFilter = _ => true;
                Func<string, bool> elementIdFilter = _ => true;

                var clashList = engine.ClashList(severity, levelFilter, elementIdFilter);
                var clashInfoList = engine.CymevioClashInfoList(severity, levelFilter, elementIdFilter);

                lock (Run.GlobalData.Gate)
                {
                    // Null engine results become empty lists, and globalClashes gets its own list
                    // built with ToList instead of sharing the raw list.
                    Run.GlobalData.CymevioRawClashes = clashList ?? new List<(string, string)>();
                    Run.GlobalData.CymevioClashDetails = clashInfoList ?? new List<CymevioClashInfo>();
                    Run.GlobalData.globalClashes = Run.GlobalData.CymevioRawClashes.ToList();
                }

                Run.InputOutput.Log($"Wizard KlashBIM clash refresh updated {Run.GlobalData.CymevioClashDetails.Count} clashes at {severity}mm.");
                return true;
            }
            catch (Exception ex)
            {
                Run.InputOutput.Log("Error refreshing KlashBIM clashes in wizard: " + ex.Message);
                errorMessage = "Unable to refresh KlashBIM clashes: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Dispatcher.Invoke runs the apply step synchronously on the UI thread, so its exceptions
        /// come back here and are logged and shown.
        /// </summary>
        private void CymevioWindow_UseTheseClashesRequested(List<(string UidA, string UidB)> processedPairs, List<(long ElementIdA, long ElementIdB)> intPairs)
        {
            try
            {
                Dispatcher.Invoke(() => ApplyCymevioClashesToWizard(processedPairs, intPairs));
            }
            catch (Exception ex)
            {
                Run.InputOutput.Log("Error applying selected KlashBIM clashes: " + ex.Message);
                MessageBox.Show("Unable to use these clashes: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ApplyCymevioClashesToWizard(List<(string UidA, string UidB)> processedPairs, List<(long ElementIdA, long ElementIdB)> intPairs)
        {
            // A null list is treated as empty, and Distinct drops exact duplicates only, so (a, b)
            // and (b, a) are both kept.
            var engineResolvedPairs = (processedPairs ?? new List<(string UidA, string UidB)>()).Distinct().ToList();
            var appliedFilter = Run.GlobalData.CymevioAppliedClashFilter != null
                ? Run.GlobalData.CymevioAppliedClashFilter.Clone()
                : null;

            // The applied filter may be null here.
            var filteredPairs = Run.CymevioAppliedClashFilter.FilterUidPairs(engineResolvedPairs, appliedFilter);

            // A pair is dropped when either UID is in any of the three exclusion sets.
            var excludedUids = new HashSet<string>(Run.GlobalData.ExcludedDrainagePipeUids);
            excludedUids.UnionWith(Run.GlobalData.ExcludedSprinklerSystemUids);
            excludedUids.UnionWith(Run.GlobalData.ExcludedPipeSystemUids);

            // For example, 50 engine pairs with 40 left after the filter and 3 touching excluded
            // UIDs give kept=37, skippedExcluded=3 and skippedByFilter=10 in the log below.
            _processedClashData = filteredPairs
                .Where(pair => !excludedUids.Contains(pair.Item1) && !excludedUids.Contains(pair.Item2))
                .ToList();
            // _clashPairs comes straight from intPairs and is not filtered, so it can hold pairs
            // that are missing from _processedClashData.
            _clashPairs = (intPairs ?? new List<(long ElementIdA, long ElementIdB)>()).Distinct().ToList();

            Run.InputOutput.Log($"KlashBIM clashes filtered for HUBAROC: raw={engineResolvedPairs.Count}, afterFilter={filteredPairs.Count}, kept={_processedClashData.Count}, skippedExcluded={filteredPairs.Count - _processedClashData.Count}, skippedByFilter={engineResolvedPairs.Count - filteredPairs.Count}");

            // The stored status pairs are read before WriteExactClashData overwrites them below,
            // and their hidden Deleted pairs are captured before the working list is prepared from
            // them and the kept pairs.
            var visiblePairs = _configManager?.GetClashPairsAsStringTuplesWithStatus()
                ?? new List<(string, string, DataStructure.Calvefen.StatusOption, bool)>();
            HubarocHelpers.CaptureHiddenDeletedPairs(visiblePairs);

            var workingList = HubarocHelpers.PrepareKlashBimWorkingList(
                _processedClashData,
                visiblePairs);

            Run.GlobalData.clashFile = workingList;
            // A marker path records the engine as the source; because the working list is also
            // written as the stored clash data, a later "Use Existing" reads these pairs back.
            _uploadedFilePath = "CymevioEngine:CymevioClashInfoList";
            _configManager?.UpdateConfiguration(c => c.LastClashReportPath = _uploadedFilePath);
            _configManager?.WriteExactClashData(workingList);

            ClashExistingDataPanel.Visibility = Visibility.Collapsed;
            UploadArea.Visibility = Visibility.Collapsed;
            FileUploadedCard.Visibility = Visibility.Visible;
            FileNameText.Text = "📋 useKlashBimClashes";
            FileSizeText.Text = "Source: Cymevio";
            ClashCountText.Text = $"Clashes: {_processedClashData.Count}";

            var step = _stepManager.GetStep("UploadClash");
            if (step != null)
            {
                _stepManager.CompleteStep(step, $"✓ {_processedClashData.Count} clashes loaded (Cymevio)");
            }

            Run.InputOutput.Log($"Applied {_processedClashData.Count} clashes from embedded CYMEVIO into wizard clash step.");
        }
        
        private void BrowseCsvButton_Click(object sender, RoutedEventArgs e)
        {
            BrowseForFile();
        }


        private void UploadArea_DragEnter(object sender, DragEventArgs e)
        {
            // The highlight and Copy effect are set only when the drag carries files.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                UploadArea.BorderBrush = (SolidColorBrush)FindResource("SamrocAccent");
                UploadArea.Background = (SolidColorBrush)FindResource("SamrocBgInfo");
            }
        }

        private void UploadArea_DragLeave(object sender, DragEventArgs e)
        {
            // Leaving resets the area to fixed colours, not to resource values.
            UploadArea.BorderBrush = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#CBD5E1"));
            UploadArea.Background = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#F8FAFC"));
        }

        private void UploadArea_Drop(object sender, DragEventArgs e)
        {
            // The drop first restores the normal look by reusing the leave handler.
            UploadArea_DragLeave(sender, e);

            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Only the first dropped file is processed; any others are ignored.
                if (files.Length > 0)
                {
                    ProcessFile(files[0]);
                }
            }
        }

        private void BrowseForFile()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select Clash Report",
                Filter = "CSV Files|*.csv|All Files|*.*",
                Multiselect = false
            };

            // ShowDialog returns a nullable bool, so a cancelled or closed dialog does nothing.
            if (dialog.ShowDialog() == true)
            {
                ProcessFile(dialog.FileName);
            }
        }
    }
}
