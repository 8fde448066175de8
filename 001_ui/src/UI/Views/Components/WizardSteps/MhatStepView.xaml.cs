/*
 * Exposes the named controls of this step's markup as public read-only properties, so other code
 * can read and set them directly. The constructor only loads the markup, and each property returns
 * the matching generated field.
 */
using System.Windows.Controls;
using Wpf = System.Windows;

namespace RevitPlugin_Solvivo_rest.UI.Views.Components.WizardSteps
{
    /// <summary>Thin wrapper exposing control references.</summary>
    public partial class MhatStepView : UserControl
    {
        public MhatStepView() { InitializeComponent(); }

        /// <summary>
        /// Property names drop the MHAT prefix used in the markup; for example ProximityInput
        /// returns ProximityRangeInput.
        /// </summary>
        public TextBox ProximityInput => ProximityRangeInput;
        public Wpf.Controls.Border ExistingDataPanel => MHATExistingDataPanel;
        public TextBlock ExistingCountText => MHATExistingCountText;
        public TextBlock ExistingResolvedText => MHATExistingResolvedText;
        public TextBlock ExistingDateText => MHATExistingDateText;
        public Button ViewExistingButton => ViewExistingMHATButton;
        public Button UseExistingButton => UseExistingMHATButton;
        public Wpf.Controls.Border ProgressPanel => MHATProgressPanel;
        public Wpf.Controls.Border ResultsPanel => MHATResultsPanel;
        public TextBlock ResultIcon => MHATResultIcon;
        public TextBlock ResultTitle => MHATResultTitle;
        public TextBlock ResultSubtitle => MHATResultSubtitle;
        public Button ViewErrorsButton => ViewMHATErrorsButton;
        public Button RunButton => RunMHATButton;
        public Button SkipButton => SkipMHATButton;
        public TextBlock StatusText => MHATStatusText;
        public TextBlock ProgressText => MHATProgressText;
        /// <summary>
        /// Returns the transform object itself, so a caller can change its Angle directly instead
        /// of going through the markup.
        /// </summary>
        public Wpf.Media.RotateTransform SpinnerRotation => MHATSpinnerRotation;
    }
}
