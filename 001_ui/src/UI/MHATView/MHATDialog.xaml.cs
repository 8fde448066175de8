/*
 * Modal dialog where the user chooses between running an MHAT analysis with a delta distance and
 * uploading a file for suggestion analysis. The two mode buttons call helpers that set
 * isAnalysisAction to 1 or 2, give the chosen button the darker highlight, and show or hide the
 * delta panel. On submit, analysis mode parses the delta in millimetres and stores it in feet
 * before setting DialogResult. Closing without submitting sets DialogResult to false, so callers
 * can tell a submission from a dismissal.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;

namespace RevitPlugin_Solvivo_rest.UI.MHATView
{
    /// <summary>
    /// Interaction logic for MHAT.xaml
    /// </summary>
    public partial class MHATDialog : Window
    {
        public MHATDialog()
        {
            InitializeComponent();

            // Set the window icon programmatically
            string resourceName = "RevitPlugin_Solvivo_rest.resources.logo.ico";
            // The icon comes from an embedded resource. If the stream is missing, the window keeps
            // its default icon instead of failing.
            using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream != null)
                {
                    // OnLoad caches the decoded image so it stays usable after the using block
                    // disposes the stream.
                    var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(stream,
                        System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                        System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);

                    // An .ico can hold several images, and the first decoded frame is used.
                    this.Icon = decoder.Frames[0];
                }
            }

            // Analysis mode is selected on open, so the delta panel is visible and
            // isAnalysisAction is already 1 when the window first shows.
            SetAnalysisSelection();
            DeltaInput.Text = "30";  // Default delta value
        }


        public bool isSubmitted = false;
        /// <summary>
        /// 0 means no mode has been chosen yet. SetAnalysisSelection sets it to 1 and
        /// SetUploadCsvSelection sets it to 2.
        /// </summary>
        public int isAnalysisAction = 0;

        /// <summary>
        /// Matches the 30 mm default in the text box: 30 / 304.8 ≈ 0.0984252 ft. It is overwritten
        /// only when the user submits in analysis mode.
        /// </summary>
        public double DeltaInFeet { get; private set; } = 0.0984252; // Default: 30mm


        private void AnalysisButton_Click(object sender, RoutedEventArgs e)
        {
            SetAnalysisSelection();
        }

        private void UploadCsvButton_Click(object sender, RoutedEventArgs e)
        {
            SetUploadCsvSelection();
        }

        private void SetAnalysisSelection()
        {
            InfoText.Text = "Analysis: Runs MHAT analysis with specified delta value";
            isAnalysisAction = 1;
            AnalysisButton.Background = new
                System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter
                .ConvertFromString("#B8860B"));
            UploadCsvButton.Background = new
                System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter
                .ConvertFromString("#CC9A39"));
            DeltaPanel.Visibility = Visibility.Visible;
            SubmitButton.Content = "Submit";
        }

        private void SetUploadCsvSelection()
        {
            InfoText.Text = "Upload File: Upload MHAT JSON file and run suggestion analysis";
            isAnalysisAction = 2;
            UploadCsvButton.Background = new
                System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter
                .ConvertFromString("#B8860B"));
            AnalysisButton.Background = new
                System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter
                .ConvertFromString("#CC9A39"));
            DeltaPanel.Visibility = Visibility.Collapsed;
            SubmitButton.Content = "Upload File";
        }

        private void SubmitButton_Click(object sender, RoutedEventArgs e)
        {
            // Validate delta input if analysis is selected
            if (isAnalysisAction == 1)
            {
                // Example: "30" becomes 30 / 304.8 ≈ 0.0984 ft. An empty box fails TryParse, shows
                // the warning and leaves the dialog open.
                if (double.TryParse(DeltaInput.Text, out double deltaValue))
                {
                    DeltaInFeet = deltaValue / 304.8; // Convert mm to feet

                }
                else
                {
                    MessageBox.Show("Please enter a valid delta value in mm.", "Invalid Input",
                                     MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // isSubmitted is set before DialogResult so that Window_Closing, which runs as the
            // window closes, leaves the true result in place.
            isSubmitted = true;
            this.DialogResult = true;
            this.Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Any close other than a successful submit, such as the title-bar button, reports
            // false.
            if (!isSubmitted)
            {
                this.DialogResult = false;
                
            }
        }

        private void DeltaInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Allow only numbers
            Regex regex = new Regex("[^0-9]+");
            // Text containing any non-digit character is rejected, so decimal points and minus
            // signs cannot be typed. Pasted text does not raise this event, and SubmitButton_Click
            // still validates the value with TryParse.
            e.Handled = regex.IsMatch(e.Text);
        }
    }
}
