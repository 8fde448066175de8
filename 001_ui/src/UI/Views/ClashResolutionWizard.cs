/*
 * Hosts the multi-step clash-resolution wizard window: it builds the step sequence, links the
 * controls of each embedded step view to handlers, and exposes the collected results. The
 * constructor loads the XAML controls, attaches the control events, creates the configuration
 * manager and publishes it through GlobalData, then registers the steps with a WizardStepManager
 * and initializes it. Many fields are read-only aliases that reach into the step user controls, so
 * they only work once InitializeComponent has run. In config-only mode the guidelines and
 * clash-upload steps are never registered and their cards are collapsed. When the wizard finishes,
 * OnWizardCompleted hands the clash data, report path and configuration manager to WizardCompleted
 * subscribers.
 */
using Autodesk.Revit.DB;
using SyraVio.UI.Views.SyraVio;
using RevitPlugin.UI.Views.Calvefen.components.secondaryFeatures.AdvancedSettings.MaintainaceGap;
using RevitPlugin_Solvivo_rest.UI.Views.Components.WizardSteps;
using RevitPlugin_Solvivo_rest.UI.Views.Wizard;
using Run;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ElementGroup = RevitPlugin_Solvivo_rest.UI.Views.Wizard.ElementGroup;
using Grid = System.Windows.Controls.Grid;
using Window = System.Windows.Window;

namespace RevitPlugin_Solvivo_rest.UI.Views
{
    public partial class ClashResolutionWizard : Window
    {
        /// <summary>
        /// Resolved on every access from the guidelines view, so it returns whatever checkbox that
        /// control holds at the time; reading it before InitializeComponent would fail.
        /// </summary>
        private CheckBox AcceptTermsCheckbox => GuidelinesStepViewControl.TermsCheckbox;

        // ========== STEP MANAGER ==========
        private WizardStepManager _stepManager;
        /// <summary>
        /// Created once in the constructor and also stored in GlobalData.configManager, so other
        /// code that reads that static sees the same instance as this window.
        /// </summary>
        private ProjectConfigurationManager _configManager;
        private string _uploadedFilePath;
        /// <summary>
        /// Exposed as ClashPairs and passed in the completion event args; each tuple holds two long
        /// values.
        /// </summary>
        private List<(long, long)> _clashPairs;
        private List<(string, string)> _processedClashData;
        private Autodesk.Revit.UI.ExternalCommandData _commandData;
        private Document _document;
        /// <summary>
        /// Set only in the constructor and readonly, so the set of registered steps cannot change
        /// while the window is open.
        /// </summary>
        private readonly bool _configOnlyMode;
        private Action<string, int> _dataCollectionCallback;
        /// <summary>
        /// Receives a callback taking a string and an int plus a CancellationToken, and yields an
        /// int asynchronously; it may be null, for example when the parameterless constructor is
        /// used.
        /// </summary>
        private Func<Action<string, int>, CancellationToken, Task<int>> _dataExtractionAction;
        private CancellationTokenSource _dataExtractionCts;
        private bool _isDataCollectionRunning = false;
        private int _lastDataCollectionElementCount = 0;

        // ========== PROJECT CONFIG FIELDS ==========
        private Border ConfigUploadArea => ProjectConfigStepViewControl.UploadAreaBorder;
        /// <summary>
        /// These properties are aliases rather than stored fields; each read goes through
        /// ProjectConfigStepViewControl, so replacing a control in that view changes what they
        /// return.
        /// </summary>
        private Border ConfigLoadedCard => ProjectConfigStepViewControl.LoadedCard;
        private TextBlock ConfigFileNameText => ProjectConfigStepViewControl.FileNameText;
        private TextBlock ConfigProjectNameText => ProjectConfigStepViewControl.ProjectNameText;
        private TextBlock ConfigLastModifiedText => ProjectConfigStepViewControl.LastModifiedText;
        private Button CreateNewConfigButton => ProjectConfigStepViewControl.CreateNewConfigBtn;
        private CheckBox IncludeWaterPipesCheckBox => ProjectConfigStepViewControl.IncludeWaterPipesCheck;
        private CheckBox IncludeSprinklerPipesCheckBox => ProjectConfigStepViewControl.IncludeSprinklerPipesCheck;

        // Step 1 Fields
        private TextBlock DataCollectionStatusText => GeometrySimulationStepViewControl.StatusText;
        private TextBlock DataCollectionElementCount => GeometrySimulationStepViewControl.ElementCountText;
        private TextBlock DataCollectionRevitFilesCount => GeometrySimulationStepViewControl.RevitFilesCountText;
        private Button StartGeometrySimulationButton => GeometrySimulationStepViewControl.StartSimulationBtn;
        private StackPanel DataCollectionProgressPanel => GeometrySimulationStepViewControl.ProgressPanel;
        private UIElement DataCollectionSpinner => GeometrySimulationStepViewControl.ProgressRing;
        private Button AlignmentYesButton => GeometrySimulationStepViewControl.AlignmentYesBtn;
        private Button AlignmentNoButton => GeometrySimulationStepViewControl.AlignmentNoBtn;
        private TextBlock AlignmentSelectionStatusText => GeometrySimulationStepViewControl.AlignmentStatusText;

        // Step 2 Fields
        private bool _isUpdatingPipeCategorySelection = false;
        /// <summary>
        /// Same alias pattern for the MHAT step: every access goes through MhatStepViewControl, so
        /// none of these hold state of their own.
        /// </summary>
        private TextBox ProximityRangeInput => MhatStepViewControl.ProximityInput;
        private Border MHATExistingDataPanel => MhatStepViewControl.ExistingDataPanel;
        private TextBlock MHATExistingCountText => MhatStepViewControl.ExistingCountText;
        private TextBlock MHATExistingResolvedText => MhatStepViewControl.ExistingResolvedText;
        private TextBlock MHATExistingDateText => MhatStepViewControl.ExistingDateText;
        private HealthCheckState _healthCheckState;
        private HealthCheckService _healthCheckService;
        private Border MHATProgressPanel => MhatStepViewControl.ProgressPanel;
        private Border MHATResultsPanel => MhatStepViewControl.ResultsPanel;
        private TextBlock MHATResultIcon => MhatStepViewControl.ResultIcon;
        private TextBlock MHATResultTitle => MhatStepViewControl.ResultTitle;
        private TextBlock MHATResultSubtitle => MhatStepViewControl.ResultSubtitle;
        private Button ViewMHATErrorsButton => MhatStepViewControl.ViewErrorsButton;
        private Button RunMHATButton => MhatStepViewControl.RunButton;
        private Button SkipMHATButton => MhatStepViewControl.SkipButton;
        private TextBlock MHATStatusText => MhatStepViewControl.StatusText;
        private TextBlock MHATProgressText => MhatStepViewControl.ProgressText;
        private SyraVio.UI.Views.SyraVio.CYMEVIO _embeddedCymevioView;
        private int _mhatErrorCount;
        private RotateTransform MHATSpinnerRotation => MhatStepViewControl.SpinnerRotation;

        // Step 3 Fields
        private bool _isSelectingElements = false;
        private ElementGroup _currentGroupBeingCreated;
        /// <summary>
        /// Grouping aliases; several controls appear in both an existing-data panel and the normal
        /// panel, and WireComponentEvents attaches the same handlers to both sets.
        /// </summary>
        private Border GroupingExistingDataPanel => GroupingStepViewControl.ExistingDataPanel;
        private TextBlock GroupingExistingHeaderText => GroupingStepViewControl.ExistingHeaderText;
        private TextBlock GroupingExistingSubtitleText => GroupingStepViewControl.ExistingSubtitleText;
        private Border GroupingExistingSummaryCard => GroupingStepViewControl.ExistingSummaryCard;
        private Grid GroupingExistingButtonsGrid => GroupingStepViewControl.ExistingButtonsGrid;
        private TextBlock GroupingExistingCountText => GroupingStepViewControl.ExistingCountText;
        private TextBlock GroupingExistingElementsText => GroupingStepViewControl.ExistingElementsText;
        private TextBlock GroupingExistingDateText => GroupingStepViewControl.ExistingDateText;
        private Border GroupsListPanel => GroupingStepViewControl.GroupsPanel;
        private ItemsControl GroupsItemsControl => GroupingStepViewControl.GroupsItems;
        private TextBlock NoGroupsText => GroupingStepViewControl.EmptyGroupsText;
        private Border GroupingSelectionPanel => GroupingStepViewControl.SelectionPanel;
        private RotateTransform GroupingSpinnerRotation => GroupingStepViewControl.SpinnerRotation;
        private TextBlock GroupingSelectionStatusText => GroupingStepViewControl.SelectionStatusText;
        private TextBlock GroupingSelectionCountText => GroupingStepViewControl.SelectionCountText;
        private Grid GroupingBottomActionsPanel => GroupingStepViewControl.BottomActionsPanel;

        // Step 4 Fields
        private Border ClashExistingDataPanel => KlashBimStepViewControl.ExistingDataPanel;
        /// <summary>
        /// Clash-upload aliases; in config-only mode this step is not registered and its card is
        /// collapsed, but the controls still exist and still get their handlers.
        /// </summary>
        private TextBlock ClashExistingCountText => KlashBimStepViewControl.ExistingCountText;
        private TextBlock ClashExistingFileText => KlashBimStepViewControl.ExistingFileText;
        private TextBlock ClashExistingDateText => KlashBimStepViewControl.ExistingDateText;
        private Border UploadArea => KlashBimStepViewControl.UploadDropArea;
        private Border FileUploadedCard => KlashBimStepViewControl.UploadedFileCard;
        private TextBlock FileNameText => KlashBimStepViewControl.UploadedFileNameText;
        private TextBlock FileSizeText => KlashBimStepViewControl.UploadedFileSizeText;
        private TextBlock ClashCountText => KlashBimStepViewControl.UploadedClashCountText;
        private Border KClashBimHostPanel => KlashBimStepViewControl.KClashBimHostPanel;
        private Button OpenKClashBimButton => KlashBimStepViewControl.OpenKClashBimBtn;

        /// <summary>
        /// Only this class can set it; outside code can read it but not change it.
        /// </summary>
        public bool IsCompleted { get; private set; }
        public string UploadedFilePath => _uploadedFilePath;

        public event EventHandler<WizardCompletedEventArgs> WizardCompleted;

        public List<(long, long)> ClashPairs => _clashPairs;
        public List<(string, string)> ProcessedClashData => _processedClashData;
        /// <summary>
        /// Nullable, so callers must treat null as a separate case from an explicit true or false
        /// choice.
        /// </summary>
        public bool? NorthSouthAlignmentChoice => _northSouthAlignmentChoice;

        // Project Configuration
        public string ConfigurationFilePath => _configManager?.ConfigurationFilePath;
        /// <summary>
        /// The null-conditional access makes both properties return null instead of throwing if the
        /// manager is null.
        /// </summary>
        public ProjectConfiguration CurrentConfiguration => _configManager?.CurrentConfiguration;
        public WizardStepManager StepManager => _stepManager;

        /// <summary>
        /// Does nothing when no handler is subscribed. The event args hold the same list instances
        /// this window keeps, so a subscriber that changes ProcessedClashData or RawClashPairs
        /// changes the wizard's own lists.
        /// </summary>
        protected virtual void OnWizardCompleted(bool success)
        {
            WizardCompleted?.Invoke(this,
                new WizardCompletedEventArgs
                {
                    Success = success,
                    ProcessedClashData = _processedClashData,
                    RawClashPairs = _clashPairs,
                    ReportPath = _uploadedFilePath,
                    ConfigurationPath = _configManager?.ConfigurationFilePath,
                    ConfigManager = _configManager
                });
        }
        // ========== CONSTRUCTOR ==========

        public ClashResolutionWizard() : this(null, null) { }
        /// <summary>
        /// Field initializers run before the constructor body, so this integration object and the
        /// empty session group list exist before InitializeComponent is called.
        /// </summary>
        private readonly CymevioUIIntegration _cymevioUIIntegration = new CymevioUIIntegration();
        private List<ElementGroup> _currentSessionGroups = new List<ElementGroup>();
        /// <summary>
        /// commandData may be null, and the parameterless constructor passes null for it; then
        /// _document stays null. Both delegate parameters are optional, and configOnly defaults to
        /// the full wizard.
        /// </summary>
        public ClashResolutionWizard(Autodesk.Revit.UI.ExternalCommandData commandData,
            Func<Action<string, int>, CancellationToken, Task<int>> dataExtractionAction = null,
            Action<string, int> dataCollectionCallback = null,
            bool configOnly = false)
        {
            // Must come first: WireComponentEvents and every alias property read the controls that
            // InitializeComponent creates.
            InitializeComponent();
            WireComponentEvents();
            _commandData = commandData;
            _dataExtractionAction = dataExtractionAction;
            _dataCollectionCallback = dataCollectionCallback;
            // Stored before RegisterWizardSteps runs, because that method checks it to decide
            // which steps to register.
            _configOnlyMode = configOnly;

            // Config-only mode retitles the window and changes the upload hint to mention several
            // JSON files.
            if (_configOnlyMode)
            {
                Title = "MELDALOR - Project Config";
                HeaderTitleText.Text = "MELDALOR - Project Configuration";
                ProjectConfigStepViewControl.UploadHintText.Text = "Drag one or more JSON files here or click to browse";
            }

            if (commandData != null)
            {
                // Each null-conditional step guards a missing application or active UI document;
                // in either case _document ends up null instead of throwing.
                _document = commandData.Application?.ActiveUIDocument?.Document;
            }

            // Initialize configuration manager
            _configManager = new ProjectConfigurationManager();
            // Any earlier value in this static is replaced, so after several wizards are
            // constructed it holds the manager of the latest one.
            GlobalData.configManager = _configManager;

            // Initialize wizard step manager
            _stepManager = new WizardStepManager(this);

            // The step manager is created before registration because RegisterWizardSteps calls
            // RegisterStep on it and would hit a null reference otherwise.
            SetWindowIcon();

            // Register wizard steps (now includes project config)
            RegisterWizardSteps();

            // Wire up step manager events
            WireStepManagerEvents();

            // Initialize to first step
            _stepManager.Initialize();

            // Add keyboard handler for Escape key
            KeyDown += ClashResolutionWizard_KeyDown;

            // Add Closing event handler
            Closing += ClashResolutionWizard_Closing;
        }
        /// <summary>
        /// Called once per constructor, so each handler is attached exactly once per window. Some
        /// handlers serve several controls: ViewMHATErrorsButton_Click handles both MHAT view
        /// buttons, and OpenKClashBimButton_Click handles both OpenKClashBim buttons.
        /// </summary>
        private void WireComponentEvents()
        {
            // Checked and Unchecked handlers react to the terms checkbox, while the guidelines
            // step's CanProceed reads its state directly when asked.
            AcceptTermsCheckbox.Checked += AcceptTermsCheckbox_Checked;
            AcceptTermsCheckbox.Unchecked += AcceptTermsCheckbox_Unchecked;
            WizardClearanceControl.UnsavedChangesChanged += WizardClearanceControl_UnsavedChangesChanged;

            // The configuration upload area accepts both clicks and drag-and-drop; DragEnter and
            // DragLeave come in pairs so any drag feedback can be undone.
            ConfigUploadArea.MouseDown += ConfigUploadArea_MouseDown;
            ConfigUploadArea.DragEnter += ConfigUploadArea_DragEnter;
            ConfigUploadArea.DragLeave += ConfigUploadArea_DragLeave;
            ConfigUploadArea.Drop += ConfigUploadArea_Drop;
            ProjectConfigStepViewControl.RemoveConfigBtn.Click += RemoveConfig_Click;
            ProjectConfigStepViewControl.CreateNewConfigBtn.Click += CreateNewConfig_Click;
            ProjectConfigStepViewControl.MergeConfirmed += ProjectConfig_MergeConfirmed;
            ProjectConfigStepViewControl.MergeCancelled += ProjectConfig_MergeCancelled;
            ProjectConfigStepViewControl.AddMoreFilesRequested += ProjectConfig_AddMoreFilesRequested;

            // The two pipe-category checkboxes go through one shared wiring helper instead of
            // separate inline handler assignments.
            WirePipeCategoryCheckBox(ProjectConfigStepViewControl.IncludeWaterPipesCheck);
            WirePipeCategoryCheckBox(ProjectConfigStepViewControl.IncludeSprinklerPipesCheck);

            GeometrySimulationStepViewControl.StartSimulationBtn.Click += StartGeometrySimulationButton_Click;
            GeometrySimulationStepViewControl.AlignmentYesBtn.Click += AlignmentYesButton_Click;
            GeometrySimulationStepViewControl.AlignmentNoBtn.Click += AlignmentNoButton_Click;

            MhatStepViewControl.ProximityInput.PreviewTextInput += ProximityRangeInput_PreviewTextInput;
            MhatStepViewControl.ViewExistingButton.Click += ViewMHATErrorsButton_Click;
            MhatStepViewControl.UseExistingButton.Click += UseExistingMHATButton_Click;
            MhatStepViewControl.ViewErrorsButton.Click += ViewMHATErrorsButton_Click;
            MhatStepViewControl.RunButton.Click += RunMHATButton_Click;
            MhatStepViewControl.SkipButton.Click += SkipMHATButton_Click;

            GroupingStepViewControl.ViewExistingGroupsBtn.Click += ViewExistingGroupsButton_Click;
            GroupingStepViewControl.UseExistingGroupsBtn.Click += UseExistingGroupsButton_Click;
            // The add and skip buttons in the existing-groups panel reuse the same handlers as the
            // ones in the empty-state panel, so both paths behave the same.
            GroupingStepViewControl.ExistingAddGroupBtn.Click += AddGroupButton_Click;
            GroupingStepViewControl.ExistingSkipGroupingBtn.Click += SkipGroupingButton_Click;
            GroupingStepViewControl.AddGroupBtn.Click += AddGroupButton_Click;
            GroupingStepViewControl.SkipGroupingBtn.Click += SkipGroupingButton_Click;
            GroupingStepViewControl.ClearAllGroupsBtn.Click += ClearAllGroupsButton_Click;
            GroupingStepViewControl.CancelSelectionBtn.Click += CancelSelectionButton_Click;
            // These are custom events raised by the grouping view for per-group and per-element
            // actions, not standard button clicks.
            GroupingStepViewControl.NavigateGroupClick += NavigateGroup_Click;
            GroupingStepViewControl.RemoveGroupClick += RemoveGroup_Click;
            GroupingStepViewControl.AddElementToGroupClick += AddElementToGroup_Click;
            GroupingStepViewControl.NavigateGroupElementClick += NavigateGroupElement_Click;
            GroupingStepViewControl.RemoveGroupElementClick += RemoveGroupElement_Click;

            KlashBimStepViewControl.UseExistingBtn.Click += UseExistingClashButton_Click;
            KlashBimStepViewControl.UploadNewBtn.Click += UploadNewClashButton_Click;
            // Reached through the alias property, which resolves to
            // KlashBimStepViewControl.OpenKClashBimBtn.
            OpenKClashBimButton.Click += OpenKClashBimButton_Click;
            KlashBimStepViewControl.BrowseCsvBtn.Click += BrowseCsvButton_Click;
            KlashBimStepViewControl.OpenKClashBimUploadBtn.Click += OpenKClashBimButton_Click;
            KlashBimStepViewControl.UploadDropArea.DragEnter += UploadArea_DragEnter;
            KlashBimStepViewControl.UploadDropArea.DragLeave += UploadArea_DragLeave;
            KlashBimStepViewControl.UploadDropArea.Drop += UploadArea_Drop;
            KlashBimStepViewControl.RemoveFileBtn.Click += RemoveFile_Click;
        }


        /// <summary>
        /// Steps are registered in this sequence: guidelines, project config, clearance, data
        /// collection, MHAT, grouping, clash upload. Config-only mode skips the first and last; for
        /// example, it registers five steps instead of seven.
        /// </summary>
        private void RegisterWizardSteps()
        {
            if (!_configOnlyMode)
            {
                _stepManager.RegisterStep(CreateGuidelinesStep());
            }
            else
            {
                // The step is not registered, so its content and card are hidden here so they do
                // not show as inactive UI.
                Section0Content.Visibility = Visibility.Collapsed;
                Section0Card.Visibility = Visibility.Collapsed;
            }
            _stepManager.RegisterStep(CreateProjectConfigStep());
            _stepManager.RegisterStep(CreateClearanceStep());
            _stepManager.RegisterStep(CreateDataCollectionStep());
            _stepManager.RegisterStep(CreateMHATStep());
            _stepManager.RegisterStep(CreateGroupingStep());
            if (!_configOnlyMode)
            {
                _stepManager.RegisterStep(CreateUploadClashStep());
            }
            else
            {
                // Only the card is collapsed for the skipped clash-upload step, whereas the
                // guidelines branch also collapses its content element.
                Section3Card.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Starts unlocked and expanded. CanProceed compares IsChecked to true, so an unchecked box
        /// (false) or an indeterminate one (null) both block continuing.
        /// </summary>
        private WizardStepInfo CreateGuidelinesStep()
        {
            // The lambdas are stored, not run here, so button text and the proceed check are
            // evaluated each time the step manager calls them and reflect the current UI state.
            return new WizardStepInfo("Guidelines", "Guidelines", "Review important guidelines and validate your project")
            {
                IsLocked = false,
                IsExpanded = true,
                CardElement = Section0Card,
                ContentElement = Section0Content,
                ExpandIconElement = Section0ExpandIcon,
                StatusIconElement = Section0StatusIcon,
                StatusTextElement = Section0StatusText,
                SubtitleElement = Section0Subtitle,
                NumberCircleElement = Section0NumberCircle,
                NumberElement = Section0Number,
                HeaderElement = Section0Header,
                GetButtonText = () => "Continue to Configuration →",
                CanProceed = () => AcceptTermsCheckbox.IsChecked == true
            };
        }

        /// <summary>
        /// Marked not skippable. Its proceed check is delegated to HasSavedProjectConfig each time
        /// it is asked, so the step cannot be passed until that check returns true.
        /// </summary>
        private WizardStepInfo CreateProjectConfigStep()
        {
            return new WizardStepInfo("ProjectConfig", "Config File", "Upload or create project configuration")
            {
                IsSkippable = false,
                CardElement = SectionProjectConfigCard,
                ContentElement = SectionProjectConfigContent,
                ExpandIconElement = SectionProjectConfigExpandIcon,
                StatusIconElement = SectionProjectConfigStatusIcon,
                StatusTextElement = SectionProjectConfigStatusText,
                SubtitleElement = SectionProjectConfigSubtitle,
                NumberCircleElement = SectionProjectConfigNumberCircle,
                NumberElement = SectionProjectConfigNumber,
                HeaderElement = SectionProjectConfigHeader,
                GetButtonText = () => "Continue to Clearance →",
                CanProceed = () => HasSavedProjectConfig()
            };
        }
    }
}
