using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.UI;
using RevitPlugin_Solvivo_rest.UI.Views.Wizard;

namespace RevitPlugin_Solvivo_rest.UI.HealthCheckView
{
    /// <summary>
    /// Lists the MHAT errors: either those of a run that has just finished, or those saved in the project
    /// configuration. The document and the configuration manager are taken for the callers' sake; the list
    /// only shows the errors.
    /// </summary>
    public partial class HealthCheckDiagnosisWindow : Window
    {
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

        private HealthCheckDiagnosisWindow(UIDocument uiDocument, ProjectConfigurationManager configManager,
            IEnumerable<(long ElementId, string Category, string Conversion, List<string> Connected, List<long> ConnectedIds,
                bool IsResolved, bool AcceptConnectivity)> errors,
            string source)
        {
            InitializeComponent();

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

            ErrorsListBox.ItemsSource = Errors;
            int resolved = Errors.Count(e => e.IsResolved);
            SummaryText.Text = $"{Errors.Count} error(s), {resolved} resolved ({source}).";
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
