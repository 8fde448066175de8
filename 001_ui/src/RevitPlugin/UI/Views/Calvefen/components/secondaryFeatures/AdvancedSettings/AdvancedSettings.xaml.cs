/*
 * Hosts a two-tab settings panel. Each button click puts a fresh Clearance or Grouping control
 * into MainContent. The panel starts on Clearance, and selectedFeature lets it skip reloading the
 * tab already shown.
 */
using System.Windows;
using System.Windows.Controls;
using RevitPlugin.UI.Views.Calvefen.components.secondaryFeatures.AdvancedSettings.MaintainaceGap;

namespace RevitPlugin.UI.Views.Calvefen.components.secondaryFeatures.AdvancedSettings
{
    public partial class AdvancedSettings : UserControl
    {
        private int selectedFeature; // indicates which feature is currently displayed, 0 for MaintenanceGap, 1 for Grouping

        public AdvancedSettings()
        {
            InitializeComponent();

            selectedFeature = 0;
            MainContent.Content = new Clearance();
        }

        private void MaintenanceGap_Click(object sender, RoutedEventArgs e)
        {
            // Clicking the tab already shown returns early. This keeps the current Clearance
            // instance, and any unsaved edits in its boxes, instead of replacing it.
            if (selectedFeature == 0)
            {
                return;
            }
            selectedFeature = 0;
            MainContent.Content = new Clearance();
        }

        private void Grouping_Click(object sender, RoutedEventArgs e)
        {
            if (selectedFeature == 1)
            {
                return;
            }
            selectedFeature = 1;
            MainContent.Content = new global::RevitPlugin.UI.Views.Calvefen.components.secondaryFeatures.AdvancedSettings.Grouping.Grouping();
        }
    }
}
