/*
 * Exposes the step's terms-acceptance checkbox so outside code can read its checked state or react
 * when it changes.
 */
using System.Windows.Controls;

namespace RevitPlugin_Solvivo_rest.UI.Views.Components.WizardSteps
{
    public partial class GuidelinesStepView : UserControl
    {
        public GuidelinesStepView()
        {
            InitializeComponent();
        }

        public CheckBox TermsCheckbox => AcceptTermsCheckbox;
    }
}
