/*
 * Wraps a wizard step control and hands out its named progress ring, spinner rotation, status and
 * count texts, start button and alignment yes/no buttons as read-only properties. Outside code
 * uses these to drive the step without touching the control's generated fields.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace RevitPlugin_Solvivo_rest.UI.Views.Components.WizardSteps
{
    public partial class GeometrySimulationStepView : UserControl
    {
        public GeometrySimulationStepView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each property returns the element instance created during construction, so callers can
        /// hold on to the reference.
        /// </summary>
        public Ellipse ProgressRing => SpinningProgressRing;
        public RotateTransform ProgressRotation => SpinnerRotation;
        public TextBlock StatusText => DataCollectionStatusText;
        public TextBlock ElementCountText => DataCollectionElementCount;
        public TextBlock RevitFilesCountText => DataCollectionRevitFilesCount;
        public Button StartSimulationBtn => StartSimulationButton;
        public StackPanel ProgressPanel => SimulationProgressPanel;
        public Button AlignmentYesBtn => AlignmentYesButton;
        public Button AlignmentNoBtn => AlignmentNoButton;
        public TextBlock AlignmentStatusText => AlignmentSelectionStatusText;
    }
}
