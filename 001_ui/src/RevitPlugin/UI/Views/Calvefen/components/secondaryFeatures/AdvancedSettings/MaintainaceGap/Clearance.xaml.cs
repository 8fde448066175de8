/*
 * Shows and edits clearance settings: maintenance gaps for pipes, ducts, equipment and cable
 * trays; maximum movement and bend angle for ducts, pipes and cable trays; and an air-terminal
 * option. Each time the control loads, it attaches numeric input filters to twelve text boxes and
 * fills them from Run.GlobalData, falling back to built-in defaults; unloading detaches the
 * filters. User edits raise an unsaved-changes flag, announced through UnsavedChangesChanged,
 * while programmatic fills are kept from counting as edits. Save validates every box, writes the
 * values into Run.GlobalData and then persists them through the config manager.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Globalization;
using Microsoft.Extensions.Configuration;

namespace RevitPlugin.UI.Views.Calvefen.components.secondaryFeatures.AdvancedSettings.MaintainaceGap
{
    /// <summary>
    /// Interaction logic for Clearance.xaml
    /// </summary>
    public partial class Clearance : UserControl
    {
        /// <summary>
        /// Set once the handlers are attached, so a repeated Loaded event (WPF raises it each time
        /// the control re-enters the tree) does not subscribe them twice.
        /// </summary>
        private bool _isNumericValidationWired;
        /// <summary>
        /// True only while LoadCurrentValuesToUi writes the boxes; the change handlers check it so
        /// those writes are not treated as user edits.
        /// </summary>
        private bool _isApplyingValues;
        private bool _hasUnsavedChanges;
        private readonly List<TextBox> _numericTextBoxes = new List<TextBox>();

        /// <summary>
        /// Raised only when the unsaved flag actually changes value, not on every keystroke.
        /// </summary>
        public event EventHandler UnsavedChangesChanged;
        public bool HasUnsavedChanges => _hasUnsavedChanges;

        public Clearance()
        {
            InitializeComponent();
            Loaded += Clearance_Loaded;
            Unloaded += Clearance_Unloaded;
        }

        private void Clearance_Loaded(object sender, RoutedEventArgs e)
        {
            WireNumericValidationHandlers();
            RefreshFromConfiguration();
        }

        private void Clearance_Unloaded(object sender, RoutedEventArgs e)
        {
            UnwireNumericValidationHandlers();
        }

        private void LoadCurrentValuesToUi()
        {
            // The flag is reset in finally, so an exception while reading settings cannot leave
            // every later user edit ignored.
            _isApplyingValues = true;

            try
            {
                // When a config manager is set, it is called before the boxes read GlobalData;
                // with none, the current GlobalData values or the defaults are shown.
                Run.GlobalData.configManager?.EnsureClearanceSettingsAndSyncGlobalData(true);

                // Each box shows the stored value or the fallback; for example, with no "Pipes"
                // entry in MaintenanceGaps the box shows "5".
                PipeGapTextBox.Text = GetDisplayText(Run.GlobalData.MaintenanceGaps, "Pipes", 5);
                DuctGapTextBox.Text = GetDisplayText(Run.GlobalData.MaintenanceGaps, "Ducts", 5);
                EquipmentGapTextBox.Text = GetDisplayText(Run.GlobalData.MaintenanceGaps, "Mechanical Equipments", 5);
                CableTrayGapTextBox.Text = GetDisplayText(Run.GlobalData.MaintenanceGaps, "Cable Trays", 5);

                DuctMaximumMovementTextBox.Text = GetDisplayText(Run.GlobalData.MaxMovementAllowed, "Ducts", 2000);
                PipeMaximumMovementTextBox.Text = GetDisplayText(Run.GlobalData.MaxMovementAllowed, "Pipes", 2000);
                CableTrayMaximumMovementTextBox.Text = GetDisplayText(Run.GlobalData.MaxMovementAllowed, "Cable Trays", 2000);
                // The combined movement box shows the duct value rather than a value of its own.
                MaximumMovementTextBox.Text = DuctMaximumMovementTextBox.Text;

                DuctMaximumBendAngleTextBox.Text = GetDisplayText(Run.GlobalData.BendAngleMaximums, "Ducts", 45);
                PipeMaximumBendAngleTextBox.Text = GetDisplayText(Run.GlobalData.BendAngleMaximums, "Pipes", 90);
                CableTrayMaximumBendAngleTextBox.Text = GetDisplayText(Run.GlobalData.BendAngleMaximums, "Cable Trays", 60);
                // The combined bend-angle box likewise mirrors the duct angle, so with nothing
                // stored it shows 45.
                MaximumBendAngleTextBox.Text = DuctMaximumBendAngleTextBox.Text;

                MoveAirTerminalsWithDuctsCheckBox.IsChecked = Run.GlobalData.MoveAirTerminalsWithDucts;
            }
            finally
            {
                _isApplyingValues = false;
            }
        }

        /// <summary>
        /// Public so a host can discard edits: it reloads from settings, clears the unsaved flag
        /// and scrolls back to the top.
        /// </summary>
        public void RefreshFromConfiguration()
        {
            LoadCurrentValuesToUi();
            SetUnsavedChanges(false);
            ScrollToTop();
        }

        private void ScrollToTop()
        {
            // Queued at Loaded priority rather than run inline, so it runs after higher-priority
            // render and binding work already queued for the refreshed content.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ClearanceScrollViewer?.ScrollToTop();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// When the inner viewer cannot scroll further in the wheel's direction, the event is
        /// marked handled and a copy is raised on the nearest outer ScrollViewer, so the
        /// surrounding page keeps scrolling.
        /// </summary>
        private void ClearanceScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!(sender is ScrollViewer currentScrollViewer))
            {
                return;
            }

            if (!ShouldBubbleMouseWheel(currentScrollViewer, e.Delta))
            {
                return;
            }

            var parentScrollViewer = FindAncestorScrollViewer(currentScrollViewer);
            if (parentScrollViewer == null)
            {
                return;
            }

            e.Handled = true;
            var forwardedEvent = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = MouseWheelEvent,
                Source = sender
            };
            parentScrollViewer.RaiseEvent(forwardedEvent);
        }

        /// <summary>
        /// Bubbles when there is nothing to scroll, or when the wheel points past an edge. For
        /// example, with ScrollableHeight 300, offset 300 and delta -120, the viewer is at the
        /// bottom and this returns true; at offset 150 it returns false.
        /// </summary>
        private static bool ShouldBubbleMouseWheel(ScrollViewer currentScrollViewer, int delta)
        {
            if (currentScrollViewer.ScrollableHeight <= 0)
            {
                return true;
            }

            if (delta > 0 && currentScrollViewer.VerticalOffset <= 0)
            {
                return true;
            }

            if (delta < 0 && currentScrollViewer.VerticalOffset >= currentScrollViewer.ScrollableHeight)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks parents starting from the viewer's own parent, so it never returns start itself.
        /// Where the visual chain ends, it continues through the logical parent of a
        /// FrameworkElement, and it returns null when both chains run out.
        /// </summary>
        private static ScrollViewer FindAncestorScrollViewer(DependencyObject start)
        {
            DependencyObject current = start;
            while (current != null)
            {
                DependencyObject parent = VisualTreeHelper.GetParent(current);
                if (parent is ScrollViewer scrollViewer)
                {
                    return scrollViewer;
                }

                if (parent != null)
                {
                    current = parent;
                    continue;
                }

                if (current is FrameworkElement element)
                {
                    current = LogicalTreeHelper.GetParent(element);
                }
                else
                {
                    break;
                }
            }

            return null;
        }

        /// <summary>
        /// Formats with the invariant culture, so 2.5 shows as "2.5" whatever the user's locale; a
        /// null dictionary or a missing key yields the fallback.
        /// </summary>
        private static string GetDisplayText(Dictionary<string, double> source, string key, double fallback)
        {
            if (source != null && source.TryGetValue(key, out double value))
            {
                return value.ToString(CultureInfo.InvariantCulture);
            }

            return fallback.ToString(CultureInfo.InvariantCulture);
        }

        private void WireNumericValidationHandlers()
        {
            if (_isNumericValidationWired)
            {
                return;
            }

            _numericTextBoxes.Clear();
            _numericTextBoxes.AddRange(new[]
            {
                PipeGapTextBox,
                DuctGapTextBox,
                EquipmentGapTextBox,
                CableTrayGapTextBox,
                MaximumMovementTextBox,
                DuctMaximumMovementTextBox,
                PipeMaximumMovementTextBox,
                CableTrayMaximumMovementTextBox,
                MaximumBendAngleTextBox,
                DuctMaximumBendAngleTextBox,
                PipeMaximumBendAngleTextBox,
                CableTrayMaximumBendAngleTextBox
            });

            foreach (var textBox in _numericTextBoxes)
            {
                // Typed text, pasted text and every text change are each handled, since
                // PreviewTextInput alone does not see a paste.
                textBox.PreviewTextInput += NumericTextBox_PreviewTextInput;
                DataObject.AddPastingHandler(textBox, NumericTextBox_Pasting);
                textBox.TextChanged += NumericTextBox_TextChanged;
            }

            _isNumericValidationWired = true;
        }

        private void UnwireNumericValidationHandlers()
        {
            if (!_isNumericValidationWired)
            {
                return;
            }

            foreach (var textBox in _numericTextBoxes)
            {
                textBox.PreviewTextInput -= NumericTextBox_PreviewTextInput;
                DataObject.RemovePastingHandler(textBox, NumericTextBox_Pasting);
                textBox.TextChanged -= NumericTextBox_TextChanged;
            }

            // Clearing both the list and the flag lets the next Loaded attach a fresh set.
            _numericTextBoxes.Clear();
            _isNumericValidationWired = false;
        }

        private void NumericTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!(sender is TextBox textBox))
            {
                return;
            }

            // Builds the text as it would be after the keystroke by replacing the current
            // selection. For example, "12" with the caret at the end plus "5" gives "125", which
            // parses and is let through, while "12a" does not parse, so the key is swallowed.
            string candidateText = textBox.Text
                .Remove(textBox.SelectionStart, textBox.SelectionLength)
                .Insert(textBox.SelectionStart, e.Text);

            e.Handled = !IsNumericTextOrEmpty(candidateText);
        }

        private void NumericTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (!e.DataObject.GetDataPresent(DataFormats.Text))
            {
                e.CancelCommand();
                return;
            }

            string pastingText = e.DataObject.GetData(DataFormats.Text) as string;
            if (sender is TextBox textBox)
            {
                string candidateText = textBox.Text
                    .Remove(textBox.SelectionStart, textBox.SelectionLength)
                    .Insert(textBox.SelectionStart, pastingText ?? string.Empty);

                if (!IsNumericTextOrEmpty(candidateText))
                {
                    e.CancelCommand();
                }
            }
        }

        private void NumericTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isApplyingValues)
            {
                return;
            }

            SetUnsavedChanges(true);
        }

        /// <summary>
        /// Follows the same rule as NumericTextBox_TextChanged for the non-text options: it marks
        /// changes unsaved unless a programmatic fill is running.
        /// </summary>
        private void OptionChanged(object sender, RoutedEventArgs e)
        {
            if (_isApplyingValues)
            {
                return;
            }

            SetUnsavedChanges(true);
        }

        private void SetUnsavedChanges(bool hasUnsavedChanges)
        {
            if (_hasUnsavedChanges == hasUnsavedChanges)
            {
                return;
            }

            _hasUnsavedChanges = hasUnsavedChanges;
            UnsavedChangesChanged?.Invoke(this, EventArgs.Empty);
        }

        private static bool IsNumericTextOrEmpty(string text)
        {
            // Blank or whitespace-only text passes so the user can clear a box; Save later puts
            // that field's fallback in its place.
            if (string.IsNullOrWhiteSpace(text))
            {
                return true;
            }

            return TryParseRealNumber(text, out _);
        }

        private static bool TryParseRealNumber(string raw, out double result)
        {
            // The invariant culture is tried first, then the current culture. "2.5" parses on the
            // first try, while "2,5" fails under the invariant culture and is accepted by a
            // culture whose decimal separator is a comma.
            return double.TryParse(raw,
                                   NumberStyles.Float,
                                   CultureInfo.InvariantCulture,
                                   out result) ||
                   double.TryParse(raw,
                                   NumberStyles.Float,
                                   CultureInfo.CurrentCulture,
                                   out result);
        }

        private bool TryReadRealNumber(TextBox textBox, string label, double fallbackIfEmpty, out double result)
        {
            // Trims first, so "  " counts as empty and yields fallbackIfEmpty with true. A null
            // box also ends here, so the Focus call below is reached only for an existing box
            // holding bad text.
            string raw = textBox?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(raw))
            {
                result = fallbackIfEmpty;
                return true;
            }

            if (TryParseRealNumber(raw, out result))
            {
                return true;
            }

            // On bad text the user is warned, the box is focused with its text selected, and false
            // tells Save to stop.
            MessageBox.Show(
                $"{label} must be a real number.",
                "Invalid input",
                MessageBoxButton.OK,
                MessageBoxImage.Warning
            );
            textBox.Focus();
            textBox.SelectAll();
            return false;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Boxes are read in this order, and the first invalid one ends the save before
                // GlobalData is touched, so a failed check leaves all settings unchanged.
                if (!TryReadRealNumber(PipeGapTextBox, "Pipe Gap", 5, out double pipeGap)) return;
                if (!TryReadRealNumber(DuctGapTextBox, "Duct Gap", 5, out double ductGap)) return;
                // An empty equipment box falls back to the pipe gap just parsed; for example, a
                // pipe gap of 7 with a blank equipment box saves 7 for both, not 5.
                if (!TryReadRealNumber(EquipmentGapTextBox, "Mechanical Equipment Gap", pipeGap, out double equipmentGap)) return;
                if (!TryReadRealNumber(CableTrayGapTextBox, "Cable Tray Gap", 5, out double cableTrayGap)) return;

                if (!TryReadRealNumber(DuctMaximumMovementTextBox, "Duct Maximum Movement", 2000, out double ductMaximumMovement)) return;
                if (!TryReadRealNumber(PipeMaximumMovementTextBox, "Pipe Maximum Movement", 2000, out double pipeMaximumMovement)) return;
                if (!TryReadRealNumber(CableTrayMaximumMovementTextBox, "Cable Tray Maximum Movement", 2000, out double cableTrayMaximumMovement)) return;

                if (!TryReadRealNumber(DuctMaximumBendAngleTextBox, "Duct Maximum Bend Angle", 45, out double ductMaximumBendAngle)) return;
                if (!TryReadRealNumber(PipeMaximumBendAngleTextBox, "Pipe Maximum Bend Angle", 90, out double pipeMaximumBendAngle)) return;
                if (!TryReadRealNumber(CableTrayMaximumBendAngleTextBox, "Cable Tray Maximum Bend Angle", 60, out double cableTrayMaximumBendAngle)) return;

                // Missing dictionaries are created so the keyed assignments below cannot throw.
                if (Run.GlobalData.MaintenanceGaps == null)
                {
                    Run.GlobalData.MaintenanceGaps = new Dictionary<string, double>();
                }

                if (Run.GlobalData.BendAngleMaximums == null)
                {
                    Run.GlobalData.BendAngleMaximums = new Dictionary<string, double>();
                }

                if (Run.GlobalData.MaxMovementAllowed == null)
                {
                    Run.GlobalData.MaxMovementAllowed = new Dictionary<string, double>();
                }

                Run.GlobalData.MaintenanceGaps["Pipes"] = pipeGap;
                Run.GlobalData.MaintenanceGaps["Ducts"] = ductGap;
                Run.GlobalData.MaintenanceGaps["Mechanical Equipments"] = equipmentGap;
                Run.GlobalData.MaintenanceGaps["Cable Trays"] = cableTrayGap;

                Run.GlobalData.BendAngleMaximums["Ducts"] = ductMaximumBendAngle;
                Run.GlobalData.BendAngleMaximums["Pipes"] = pipeMaximumBendAngle;
                Run.GlobalData.BendAngleMaximums["Cable Trays"] = cableTrayMaximumBendAngle;

                Run.GlobalData.MaxMovementAllowed["Ducts"] = ductMaximumMovement;
                Run.GlobalData.MaxMovementAllowed["Pipes"] = pipeMaximumMovement;
                Run.GlobalData.MaxMovementAllowed["Cable Trays"] = cableTrayMaximumMovement;

                Run.GlobalData.MoveAirTerminalsWithDucts = MoveAirTerminalsWithDuctsCheckBox.IsChecked == true;

                // GlobalData has already been updated by this point, so without a loaded
                // configuration the new values stay in memory only and the unsaved flag remains
                // set.
                var configManager = Run.GlobalData.configManager;
                if (configManager?.HasConfiguration != true)
                {
                    MessageBox.Show(
                        "No project configuration is loaded. Please load or create a project config first.",
                        "Configuration Required",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );
                    return;
                }

                bool moveAirTerminalsWithDucts = Run.GlobalData.MoveAirTerminalsWithDucts;
                // A false result is turned into an exception so it follows the same
                // log-and-error-dialog path as any other failure.
                if (!configManager.UpdateClearanceSettings(
                        ductGap: ductGap,
                        pipesGap: pipeGap,
                        cableTrayGap: cableTrayGap,
                        ductBendAngle: ductMaximumBendAngle,
                        pipesBendAngle: pipeMaximumBendAngle,
                        cableTrayBendAngle: cableTrayMaximumBendAngle,
                        ductMaxMovement: ductMaximumMovement,
                        pipesMaxMovement: pipeMaximumMovement,
                        cableTrayMaxMovement: cableTrayMaximumMovement,
                        moveAirTerminalsWithDucts: moveAirTerminalsWithDucts,
                        mechanicalEquipmentGap: equipmentGap))
                {
                    throw new Exception("Failed to persist clearance settings to project config.");
                }

                // The unsaved flag is cleared only after persistence succeeds.
                SetUnsavedChanges(false);

                MessageBox.Show(
                    "Clearance settings saved successfully.",
                    "Success",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the user sees a generic error and keeps
                // their edits, with the unsaved flag still set.
                Run.InputOutput.Log($"Failed to save maintenance gap settings: {ex.Message}");
                MessageBox.Show(
                    "Failed to save maintenance/clearance settings.",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }
    }
}
