using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitPlugin_Solvivo_rest.UI.Views.Wizard;

namespace RevitPlugin_Solvivo_rest.UI.HealthCheckView
{
    /// <summary>
    /// Lists the MHAT errors: either those of a run that has just finished, or those saved in the project
    /// configuration. The chosen error's elements are selected and shown in the document; an error is marked
    /// resolved or its connectivity accepted in the configuration (UpdateMHATError).
    /// </summary>
    public partial class HealthCheckDiagnosisWindow : Window
    {
        private readonly UIDocument _uiDocument;
        private readonly ProjectConfigurationManager _configManager;
        private readonly string _source;

        public List<HealthCheckErrorItem> Errors { get; }

        /// <summary>The errors of the run that has just finished.</summary>
        public HealthCheckDiagnosisWindow(UIDocument uiDocument, List<Run.HealthCheckErrorData> errors,
            ProjectConfigurationManager configManager, double proximityMm)
            : this(uiDocument, configManager,
                   (errors ?? new List<Run.HealthCheckErrorData>())
                       .Select(e => (e.ElementId, e.Category, e.Conversion, e.ConnectedElements, e.ConnectedElementIdsInt,
                                     e.IsResolved, e.AcceptConnectivity)),
                   $"proximity {proximityMm} mm")
        {
        }

        /// <summary>The errors saved in the project configuration.</summary>
        public HealthCheckDiagnosisWindow(UIDocument uiDocument, ProjectConfigurationManager configManager)
            : this(uiDocument, configManager,
                   (configManager?.GetMHATErrors() ?? new List<MHATErrorEntry>())
                       .Select(e => (e.ElementId, e.Category, e.Conversion, e.ConnectedElements, e.ConnectedElementIdsInt,
                                     e.IsResolved, e.AcceptConnectivity)),
                   "saved in the project configuration")
        {
        }

        /// <summary>
        /// Both public constructors project their source onto this tuple so the items are built in
        /// one place. Null connected lists become empty, so the later Selects and UpdateMHATError
        /// never receive null.
        /// </summary>
        private HealthCheckDiagnosisWindow(UIDocument uiDocument, ProjectConfigurationManager configManager,
            IEnumerable<(long ElementId, string Category, string Conversion, List<string> Connected, List<long> ConnectedIds,
                bool IsResolved, bool AcceptConnectivity)> errors,
            string source)
        {
            InitializeComponent();
            _uiDocument = uiDocument;
            _configManager = configManager;
            _source = source;

            // ErrorNumber is the 1-based position in the source: the third error gets 3. ToList
            // fixes the numbers once.
            Errors = errors
                .Select((e, i) => new HealthCheckErrorItem
                {
                    ErrorNumber = i + 1,
                    ElementId = e.ElementId,
                    Category = e.Category,
                    Conversion = e.Conversion,
                    ConnectedElements = e.Connected ?? new List<string>(),
                    ConnectedElementIdsInt = e.ConnectedIds ?? new List<long>(),
                    IsResolved = e.IsResolved,
                    AcceptConnectivity = e.AcceptConnectivity
                })
                .ToList();

            // Errors is a plain List, so flag changes show only after Items.Refresh in
            // UpdateError.
            ErrorsListBox.ItemsSource = Errors;
            UpdateSummary();
        }

        private void UpdateSummary()
        {
            int resolved = Errors.Count(e => e.IsResolved);
            // For example, 5 errors with 2 resolved from a run at 10 mm gives "5 error(s), 2
            // resolved (proximity 10 mm)."
            SummaryText.Text = $"{Errors.Count} error(s), {resolved} resolved ({_source}).";
        }

        private void ErrorsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_uiDocument == null || !(ErrorsListBox.SelectedItem is HealthCheckErrorItem item))
                return;

            // Selects the connected elements, not ElementId itself. Ids no longer in the document
            // are dropped; if none remain, the current selection is left as it is.
            var elementIds = item.ConnectedElementIdsInt
                .Select(id => new ElementId(id))
                .Where(id => _uiDocument.Document.GetElement(id) != null)
                .ToList();
            if (elementIds.Count == 0)
                return;

            _uiDocument.Selection.SetElementIds(elementIds);
            _uiDocument.ShowElements(elementIds);
        }

        private void ResolveButton_Click(object sender, RoutedEventArgs e)
        {
            // Each button sets one flag and passes the other flag's current value so it is kept.
            // Nothing here sets a flag back to false.
            if (ErrorsListBox.SelectedItem is HealthCheckErrorItem item)
                UpdateError(item, true, item.AcceptConnectivity);
        }

        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            if (ErrorsListBox.SelectedItem is HealthCheckErrorItem item)
                UpdateError(item, item.IsResolved, true);
        }

        private void UpdateError(HealthCheckErrorItem item, bool isResolved, bool acceptConnectivity)
        {
            item.IsResolved = isResolved;
            item.AcceptConnectivity = acceptConnectivity;
            // The long id is narrowed to int; in an unchecked context, ids above int.MaxValue
            // wrap. With no configuration manager, only the in-memory item changes.
            _configManager?.UpdateMHATError((int)item.ElementId, item.ConnectedElements, isResolved, acceptConnectivity);
            ErrorsListBox.Items.Refresh();
            UpdateSummary();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
