/*
 * Re-exposes the clash step's named elements as read-only properties, grouped into existing-data,
 * CSV-upload and uploaded-file sections plus a host panel. Outside code reads these properties to
 * switch the sections on and off, fill in counts, file names, sizes and dates, and wire up the
 * buttons.
 */
using System.Windows.Controls;

namespace RevitPlugin_Solvivo_rest.UI.Views.Components.WizardSteps
{
    public partial class KlashBimStepView : UserControl
    {
        public KlashBimStepView()
        {
            InitializeComponent();
        }

        // Existing data properties
        public Border ExistingDataPanel => ClashExistingDataPanel;
        public TextBlock ExistingCountText => ClashExistingCountText;
        public TextBlock ExistingFileText => ClashExistingFileText;
        public TextBlock ExistingDateText => ClashExistingDateText;
        public Button UseExistingBtn => UseExistingClashButton;
        public Button UploadNewBtn => UploadNewClashButton;
        /// <summary>
        /// This property returns the element named KlashBimRunButton. A second, separate button is
        /// exposed as OpenKClashBimUploadBtn, so an action wired to one does not reach the other.
        /// </summary>
        public Button OpenKClashBimBtn => KlashBimRunButton;

        // Upload CSV properties
        public Button BrowseCsvBtn => BrowseCsvButton;
        public Button OpenKClashBimUploadBtn => OpenKClashBimUploadButton;
        public Border UploadDropArea => UploadArea;

        // File uploaded properties
        public Border UploadedFileCard => FileUploadedCard;
        public TextBlock UploadedFileNameText => FileNameText;
        public TextBlock UploadedFileSizeText => FileSizeText;
        public TextBlock UploadedClashCountText => ClashCountText;
        public Button RemoveFileBtn => RemoveFileButton;

        // Host panel
        public Border KClashBimHostPanel => KClashBimPanel;
    }
}
