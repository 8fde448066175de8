/*
 * Drives the grouping of MEP elements into named groups, plus the wizard's navigation buttons, its
 * closing and the reset of the geometry simulation step. StartElementSelection records selection
 * state and shows a spinner panel, then hides the window. It calls PromptElementSelection, which
 * shows one instruction dialog and runs a pick loop on the base or the linked document. Each loop
 * calls PickObject repeatedly until ESC and returns the picked elements' UniqueIds without
 * duplicates. A non-empty result becomes an ElementGroup that is saved through _configManager and
 * also kept in _currentSessionGroups. _currentGroupBeingCreated is shared state: it is created
 * before picking and filled in during the linked loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CheckBox = System.Windows.Controls.CheckBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using Newtonsoft.Json;
using RadioButton = System.Windows.Controls.RadioButton;
using RevitPlugin_Solvivo_rest.UI.Views.Wizard;
using System.Net.WebSockets;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.Exceptions;
using System.Windows.Forms;
using Orientation = System.Windows.Controls.Orientation;
using DashStyle = System.Drawing.Drawing2D.DashStyle;
using Image = System.Windows.Controls.Image;
using Point = System.Drawing.Point;
using Path = System.IO.Path;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using RevitPlugin_Solvivo_rest.UI.Views;

namespace RevitPlugin_Solvivo_rest.UI.Views
{
    public partial class ClashResolutionWizard
    {
        #region Element Grouping Selection

        /// <summary>
        /// Starts element selection for creating an element group.
        /// Uses a TaskDialog to guide the user, then hides the window for element selection.
        /// </summary>
        private void StartElementSelection(bool fromLinkedDocument)
        {
            // The whole flow runs synchronously, and the window stays hidden until the pick loop
            // returns. For that reason the outer catch repeats the resets of the normal path, so a
            // failure still clears the panel, the spinner and the hidden window.
            Run.InputOutput.Log($"[Grouping] StartElementSelection called. FromLinked={fromLinkedDocument}");

            try
            {
                // Set selection mode
                _isSelectingElements = true;
                // The group object must exist before picking starts, because
                // SelectFromLinkedDocument writes LinkedFileName into it while the loop runs.
                _currentGroupBeingCreated = new ElementGroup
                {
                    IsFromLinkedFile = fromLinkedDocument,
                    CreatedAt = DateTime.Now
                };

                Run.InputOutput.Log($"[Grouping] Created new ElementGroup object");

                // Show the spinner panel to indicate selection mode
                GroupingSelectionPanel.Visibility = Visibility.Visible;
                // Only the status wording depends on the source document. The count text always
                // starts at zero and is not updated while Revit has focus.
                GroupingSelectionStatusText.Text = fromLinkedDocument
                    ? "Select elements from linked document..."
                    : "Select elements from base document...";
                GroupingSelectionCountText.Text = "0 elements selected";
                // The spinner is stopped in both cleanup paths below, the normal one and the error
                // one.
                StartGroupingSpinner();

                Run.InputOutput.Log("[Grouping] UI updated, spinner started");

                // Hide the main wizard window COMPLETELY so user can interact with Revit
                this.Hide();

                Run.InputOutput.Log("[Grouping] Window hidden for Revit selection");

                // Use PickObject on the main thread where ExternalCommandData context is valid.
                List<string> selectedElementUniqueIds;
                // A cancellation that reaches this point counts as an empty selection, so the flow
                // falls through to cleanup without creating a group. Any other error is rethrown
                // to the outer catch.
                try
                {
                    Run.InputOutput.Log("[Grouping] Starting PromptElementSelection on main thread");
                    selectedElementUniqueIds = PromptElementSelection(fromLinkedDocument);
                    Run.InputOutput.Log($"[Grouping] PromptElementSelection completed. Elements: {selectedElementUniqueIds?.Count ?? 0}");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    Run.InputOutput.Log("[Grouping] Selection cancelled by user (ESC)");
                    selectedElementUniqueIds = new List<string>();
                }
                catch (Exception selEx)
                {
                    Run.InputOutput.Log($"[Grouping] Selection error: {selEx.GetType().Name}: {selEx.Message}");
                    Run.InputOutput.Log($"[Grouping] Stack trace: {selEx.StackTrace}");
                    throw;
                }

                // Restore the window after selection
                Run.InputOutput.Log("[Grouping] Restoring window");
                // The window is shown and activated again before the result is processed, so the
                // question dialog and any error message appear with the wizard visible.
                this.Show();
                this.Activate();
                this.Focus();

                // A null or empty selection creates no group and only runs the cleanup below.
                if (selectedElementUniqueIds != null && selectedElementUniqueIds.Count > 0)
                {
                    Run.InputOutput.Log($"[Grouping] Processing {selectedElementUniqueIds.Count} selected elements");

                    // Distinct is a second guard, because both pick loops already skip repeated
                    // UniqueIds. Picks of A, B, A are stored as [A, B].
                    _currentGroupBeingCreated.ElementUniqueIds = selectedElementUniqueIds.Distinct().ToList();
                    UpdateElementGroupMetadata(_currentGroupBeingCreated);

                    // The name is assigned before AddElementGroup, so the saved group carries it.
                    _currentGroupBeingCreated.GroupName = GetNextSequentialGroupName();

                    Run.InputOutput.Log($"[Grouping] Saving group '{_currentGroupBeingCreated.GroupName}'");
                    // If _configManager is null, the group is kept only in _currentSessionGroups
                    // and is never persisted.
                    _configManager?.AddElementGroup(_currentGroupBeingCreated);
                    _currentSessionGroups.Add(_currentGroupBeingCreated);
                    Run.InputOutput.Log($"[Grouping] Group saved successfully");

                    // Update UI
                    SyncGroupingUiState();
                    var groupingStep = _stepManager.GetStep("Grouping");
                    if (groupingStep?.SubtitleElement != null)
                    {
                        // The count shown here comes from the config manager rather than the
                        // session list, so groups saved earlier are included. With no manager it
                        // shows 0.
                        groupingStep.SubtitleElement.Text = $"{_configManager?.GetElementGroups()?.Count ?? 0} group(s) created";
                        groupingStep.SubtitleElement.Foreground = (System.Windows.Media.Brush)FindResource("SamrocSuccess");
                    }

                    // Ask if user wants to create another group
                    var createAnother = MessageBox.Show(
                        $"Group created with {selectedElementUniqueIds.Count} elements.\n\nCreate another group?",
                        "Group Created",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    // Answering Yes starts a nested StartElementSelection call for the same
                    // source. The return that follows stops this frame's cleanup from clearing
                    // state the nested call now owns. The innermost call performs the cleanup, and
                    // each extra group adds one stack frame.
                    if (createAnother == MessageBoxResult.Yes)
                    {
                        Run.InputOutput.Log($"[Grouping] User wants to create another group");
                        StartElementSelection(fromLinkedDocument);
                        return; // Exit - recursion will handle spinner
                    }
                }
                else
                {
                    Run.InputOutput.Log($"[Grouping] No elements selected or selection was empty");
                }

                Run.InputOutput.Log($"[Grouping] Cleaning up selection state");

                // Reset state
                _isSelectingElements = false;
                // The group object is cleared so that a later linked pick cannot write into a
                // group that has already been saved.
                _currentGroupBeingCreated = null;

                // Hide the spinner panel
                GroupingSelectionPanel.Visibility = Visibility.Collapsed;
                StopGroupingSpinner();

                // Mark step as complete if groups exist
                var existingGroups = _configManager?.GetElementGroups();
                // The step is completed only if the config holds at least one group, including
                // groups saved earlier. Cancelling the first selection with no groups yet leaves
                // the step incomplete.
                if (existingGroups != null && existingGroups.Count > 0)
                {
                    Run.InputOutput.Log($"[Grouping] Completing section with {existingGroups.Count} groups");
                    CompleteGroupingSection(existingGroups.Count);
                }
            }
            catch (Exception ex)
            {
                // The inner exception is logged separately because its type and message do not
                // appear in the outer exception's message.
                Run.InputOutput.Log($"[Grouping] CRITICAL ERROR: {ex.GetType().Name}: {ex.Message}");
                Run.InputOutput.Log($"[Grouping] Stack trace: {ex.StackTrace}");
                if (ex.InnerException != null)
                {
                    Run.InputOutput.Log($"[Grouping] Inner exception: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
                }

                // The message box appears before the window is shown again.
                MessageBox.Show($"Error during element selection: {ex.Message}\n\nCheck logs for details.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);

                // Reset state
                _isSelectingElements = false;
                _currentGroupBeingCreated = null;
                GroupingSelectionPanel.Visibility = Visibility.Collapsed;
                StopGroupingSpinner();

                // Restore window on error
                this.Show();
                this.Activate();
            }
        }

        /// <summary>
        /// Prompts user to select elements using Revit's PickObject.
        /// This method is called from the main thread where ExternalCommandData context is valid.
        /// </summary>
        private List<string> PromptElementSelection(bool fromLinkedDocument)
        {
            Run.InputOutput.Log($"[Grouping] PromptElementSelection started. FromLinked={fromLinkedDocument}");

            // This list is replaced only when a pick loop returns. The early exits and the
            // cancellation catch therefore return it empty.
            var selectedElementIds = new List<string>();

            try
            {
                Run.InputOutput.Log($"[Grouping] Checking _commandData: {(_commandData != null ? "OK" : "NULL")}");
                var uidoc = _commandData?.Application?.ActiveUIDocument;
                Run.InputOutput.Log($"[Grouping] UIDocument: {(uidoc != null ? "OK" : "NULL")}");
                var doc = uidoc?.Document;
                Run.InputOutput.Log($"[Grouping] Document: {(doc != null ? doc.Title : "NULL")}");

                // Without an active document, no dialog is shown and an empty list is returned.
                if (uidoc == null || doc == null)
                {
                    Run.InputOutput.Log("[Grouping] ERROR: No active document - cannot proceed");
                    return selectedElementIds;
                }

                // Show instruction dialog
                Run.InputOutput.Log($"[Grouping] Showing instruction TaskDialog");
                // The TaskDialog is modal, so picking starts only after the user closes it.
                Autodesk.Revit.UI.TaskDialog.Show("Select Group Elements",
                    "Select MEP elements (Ducts, Pipes, Cable Trays) for the group.\n\nPress ESC when done selecting.");

                Run.InputOutput.Log($"[Grouping] TaskDialog closed, starting selection");

                // The flag selects the loop and, with it, which document's UniqueIds end up in the
                // group.
                if (fromLinkedDocument)
                {
                    Run.InputOutput.Log($"[Grouping] Calling SelectFromLinkedDocument");
                    selectedElementIds = SelectFromLinkedDocument(uidoc, doc);
                }
                else
                {
                    Run.InputOutput.Log($"[Grouping] Calling SelectFromBaseDocument");
                    selectedElementIds = SelectFromBaseDocument(uidoc, doc);
                }

                Run.InputOutput.Log($"[Grouping] Selection complete. Total elements: {selectedElementIds.Count}");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                Run.InputOutput.Log("[Grouping] Selection cancelled by user (OperationCanceledException)");
            }
            catch (Exception ex)
            {
                Run.InputOutput.Log($"[Grouping] PromptElementSelection error: {ex.GetType().Name}: {ex.Message}");
                Run.InputOutput.Log($"[Grouping] Stack: {ex.StackTrace}");
                throw;
            }

            // Other errors never reach this line, because they were rethrown above to
            // StartElementSelection.
            return selectedElementIds;
        }

        /// <summary>
        /// Selects elements from the base (host) document using Revit's PickObject.
        /// </summary>
        private List<string> SelectFromBaseDocument(UIDocument uidoc, Document doc)
        {
            Run.InputOutput.Log($"[Grouping] SelectFromBaseDocument started");

            // Duplicates are checked against this list by UniqueId.
            var selectedElementIds = new List<string>();

            // Create filter for MEP elements in base document
            Run.InputOutput.Log($"[Grouping] Creating BaseMEPElementFilter");
            // The filter is passed to PickObject, so the user can pick only elements it allows.
            var filter = new BaseMEPElementFilter();

            Run.InputOutput.Log($"[Grouping] Filter created, starting selection loop");

            // Extended pick loop - continue until user presses ESC
            int iteration = 0;
            // The loop's only exit is OperationCanceledException, which Revit raises when the user
            // presses ESC. Any other exception leaves the loop and propagates to
            // PromptElementSelection, which rethrows it.
            while (true)
            {
                iteration++;
                Run.InputOutput.Log($"[Grouping] Selection iteration {iteration}");

                try
                {
                    Run.InputOutput.Log($"[Grouping] Calling PickObject for base document");

                    // Use PickObject directly - no transaction needed for selection
                    Reference pickedRef = uidoc.Selection.PickObject(ObjectType.Element, filter,
                        "Select a Duct, Pipe, or Cable Tray element (ESC to finish)");

                    Run.InputOutput.Log($"[Grouping] PickObject returned: {(pickedRef != null ? "Reference" : "NULL")}");

                    if (pickedRef != null)
                    {
                        Run.InputOutput.Log($"[Grouping] Getting element from reference. ElementId: {pickedRef.ElementId}");

                        // Get element by Reference
                        Element element = doc.GetElement(pickedRef.ElementId);

                        if (element != null)
                        {
                            Run.InputOutput.Log($"[Grouping] Element found: {element.Name}, UniqueId: {element.UniqueId}");

                            // Contains is a linear scan. Picks of A, B, A and then ESC give 4
                            // iterations and a list of 2 elements.
                            if (!selectedElementIds.Contains(element.UniqueId))
                            {
                                selectedElementIds.Add(element.UniqueId);
                                Run.InputOutput.Log($"[Grouping] Added element. Total count: {selectedElementIds.Count}");
                                // Do NOT update UI count — selection panel is hidden while Revit has focus
                            }
                        }
                        else
                        {
                            Run.InputOutput.Log($"[Grouping] WARNING: Element is null for ElementId {pickedRef.ElementId}");
                        }
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    Run.InputOutput.Log($"[Grouping] User pressed ESC - exiting base document selection loop");
                    break; // Exit loop on ESC
                }
            }

            Run.InputOutput.Log($"[Grouping] Base document selection loop ended. Total iterations: {iteration}, Elements: {selectedElementIds.Count}");
            return selectedElementIds;
        }

        /// <summary>
        /// Selects elements from a linked document using Revit's PickObject.
        /// </summary>
        private List<string> SelectFromLinkedDocument(UIDocument uidoc, Document doc)
        {
            Run.InputOutput.Log($"[Grouping] SelectFromLinkedDocument started");

            var selectedElementIds = new List<string>();

            // Create filter for linked MEP elements
            Run.InputOutput.Log($"[Grouping] Creating LinkedMEPElementFilter");
            // Unlike the base filter, the linked filter is given the UIDocument when it is built.
            var filter = new LinkedMEPElementFilter(uidoc);

            Run.InputOutput.Log($"[Grouping] Filter created, starting selection loop");

            // Extended pick loop - continue until user presses ESC
            int iteration = 0;
            while (true)
            {
                iteration++;
                Run.InputOutput.Log($"[Grouping] Selection iteration {iteration}");

                try
                {
                    Run.InputOutput.Log($"[Grouping] Calling PickObject for linked document");

                    // Use PickObject directly - no transaction needed for selection
                    Reference pickedRef = uidoc.Selection.PickObject(ObjectType.LinkedElement, filter,
                        "Select a Duct, Pipe, or Cable Tray from linked file (ESC to finish)");

                    Run.InputOutput.Log($"[Grouping] PickObject returned: {(pickedRef != null ? "Reference" : "NULL")}");

                    if (pickedRef != null)
                    {
                        Run.InputOutput.Log($"[Grouping] Getting link instance. ElementId: {pickedRef.ElementId}");
                        var linkInstance = doc.GetElement(pickedRef.ElementId) as RevitLinkInstance;

                        if (linkInstance != null)
                        {
                            Run.InputOutput.Log($"[Grouping] Link instance found: {linkInstance.Name}");
                            // GetLinkDocument returns null when the link is not loaded. The pick
                            // is then ignored and the loop continues.
                            var linkedDoc = linkInstance.GetLinkDocument();

                            if (linkedDoc != null)
                            {
                                Run.InputOutput.Log($"[Grouping] Linked doc: {linkedDoc.Title}, LinkedElementId: {pickedRef.LinkedElementId}");
                                var linkedElement = linkedDoc.GetElement(pickedRef.LinkedElementId);

                                if (linkedElement != null)
                                {
                                    Run.InputOutput.Log($"[Grouping] Linked element: {linkedElement.Name}, UniqueId: {linkedElement.UniqueId}");

                                    // The stored UniqueIds belong to the linked document, not the
                                    // host, so the group refers to elements in the link.
                                    if (!selectedElementIds.Contains(linkedElement.UniqueId))
                                    {
                                        selectedElementIds.Add(linkedElement.UniqueId);
                                    }

                                    // Record linked file name only — selection panel is hidden while Revit has focus
                                    if (_currentGroupBeingCreated != null && string.IsNullOrEmpty(_currentGroupBeingCreated.LinkedFileName))
                                    {
                                        _currentGroupBeingCreated.LinkedFileName = linkedDoc.Title;
                                        Run.InputOutput.Log($"[Grouping] Set linked file name: {linkedDoc.Title}");
                                    }

                                    Run.InputOutput.Log($"[Grouping] Added linked element. Total count: {selectedElementIds.Count}");
                                }
                                else
                                {
                                    Run.InputOutput.Log($"[Grouping] WARNING: Linked element is null");
                                }
                            }
                            else
                            {
                                Run.InputOutput.Log($"[Grouping] WARNING: Linked document is null (may not be loaded)");
                            }
                        }
                        else
                        {
                            Run.InputOutput.Log($"[Grouping] WARNING: LinkInstance is null for ElementId {pickedRef.ElementId}");
                        }
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    Run.InputOutput.Log($"[Grouping] User pressed ESC - exiting linked selection loop");
                    break; // Exit loop on ESC
                }
            }

            Run.InputOutput.Log($"[Grouping] Linked selection loop ended. Total iterations: {iteration}, Elements: {selectedElementIds.Count}");
            return selectedElementIds;
        }

        /// <summary>
        /// Marks the Grouping step as complete.
        /// </summary>
        private void CompleteGroupingSection(int groupCount)
        {
            var groupingStep = _stepManager.GetStep("Grouping");
            if (groupingStep != null)
            {
                // A count of zero produces the skipped wording instead of a group count.
                var subtitle = groupCount > 0
                    ? $"✓ {groupCount} group(s) defined"
                    : "✓ No groups (skipped)";
                _stepManager.CompleteStep(groupingStep, subtitle);
            }
        }

        #endregion

        private void StartGroupingSpinner()
        {
            // The animation turns from 0 to 360 degrees every 1.2 seconds, which is 300 degrees
            // per second, and repeats until it is stopped.
            var rotateAnimation = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = TimeSpan.FromSeconds(1.2),
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            };
            GroupingSpinnerRotation.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, rotateAnimation);
        }

        private void StopGroupingSpinner()
        {
            // Passing null removes the running animation, so the angle returns to its base value.
            GroupingSpinnerRotation.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null);
        }

        private void PrimaryActionButton_Click(object sender, RoutedEventArgs e)
        {
            var currentStep = _stepManager.CurrentStep;
            // The ProjectConfig step is a hard gate. Without a saved configuration, the button
            // shows a warning and neither advances nor finishes.
            if (currentStep?.Id == "ProjectConfig" && !HasSavedProjectConfig())
            {
                System.Windows.MessageBox.Show(
                    "Please upload an existing project configuration or create a new one before continuing to clearance settings.",
                    "Configuration Required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Check if current step is complete or skippable
            bool canAdvance = currentStep != null &&
                (currentStep.IsComplete || currentStep.WasSkipped || currentStep.IsSkippable);

            // The wizard finishes only on the last step when that step is complete, skipped or
            // skippable. Every other case is handed to GoToNext, including a last step that cannot
            // advance.
            if (_stepManager.IsOnLastStep && canAdvance)
            {
                // On last step and step is complete/skipped - finish wizard
                CompleteWizardAndClose();
            }
            else
            {
                // Navigate to next step (shows the button which starts the process)
                _stepManager.GoToNext();
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            _stepManager.GoToPrevious();
        }

        /// <summary>
        /// Called when the last wizard step is completed. Sets DialogResult=true and closes the window.
        /// </summary>
        private void CompleteWizardAndClose()
        {
            Run.InputOutput.Log($"CompleteWizardAndClose: Saving configuration and closing wizard");
            // The configuration is saved before the completion flag and the event, so listeners
            // find it already persisted.
            _configManager?.Save();
            IsCompleted = true;
            OnWizardCompleted(true);
            // In WPF, setting DialogResult throws when the window was not opened with ShowDialog.
            // The exception is swallowed so that a modeless wizard still reaches Close.
            try { DialogResult = true; } catch { /* modeless */ }
            Close();
        }

        private void PrepareGeometrySimulationStepForManualStart()
        {
            // While data collection runs, the button and status texts are left alone, so an active
            // run is not reset to the ready state.
            if (_isDataCollectionRunning)
            {
                return;
            }

            // A completed DataCollection step switches the button to the re-run label and shows
            // the result panel instead of the ready state.
            bool hasCompletedRun = _stepManager.GetStep("DataCollection")?.IsComplete == true;

            StartGeometrySimulationButton.IsEnabled = true;
            StartGeometrySimulationButton.Content = hasCompletedRun ? "Re-run Geometry Simulation" : "Start Geometry Simulation";

            if (!hasCompletedRun)
            {
                DataCollectionProgressPanel.Visibility = Visibility.Collapsed;
                DataCollectionSpinner.Visibility = Visibility.Visible;
                DataCollectionStatusText.Text = "Ready to start simulation.";
                DataCollectionElementCount.Text = "Progress: 0%";
                DataCollectionRevitFilesCount.Visibility = Visibility.Collapsed;
            }
            else
            {
                DataCollectionProgressPanel.Visibility = Visibility.Visible;
                DataCollectionSpinner.Visibility = Visibility.Collapsed;
                DataCollectionStatusText.Text = "Geometry simulation already completed for this configuration.";

                // The last run's count is used when it is positive, and the number of global
                // coordinates otherwise. For example, a last count of 0 and 1500 coordinates gives
                // "Elements collected: 1,500", with the separator set by the culture. When both
                // are 0, the count text is left unchanged.
                int completedCount = _lastDataCollectionElementCount > 0
                    ? _lastDataCollectionElementCount
                    : (Run.GlobalData.Coordinates?.Count ?? 0);
                if (completedCount > 0)
                {
                    DataCollectionElementCount.Text = $"Elements collected: {completedCount:N0}";
                }
            }

            // The alignment selection is refreshed in both branches, but not when the early return
            // for a running collection is taken.
            UpdateAlignmentSelectionUI();
        }
    }
}
