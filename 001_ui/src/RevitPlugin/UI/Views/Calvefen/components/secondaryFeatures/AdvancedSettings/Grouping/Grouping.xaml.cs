/*
 * Loads the grouping settings view from its XAML; the code-behind adds no state or event handling.
 */
using System.Windows;
using System.Windows.Controls;

namespace RevitPlugin.UI.Views.Calvefen.components.secondaryFeatures.AdvancedSettings.Grouping
{
    /// <summary>
    /// Interaction logic for Grouping.xaml
    /// </summary>
    public partial class Grouping : UserControl
    {
        public Grouping()
        {
            InitializeComponent();
        }
    }
}
