/*
 * WPF dialog where the user picks a Medium or High option, which sets the public branchingFactor
 * to 5 or 10 and restyles the info text and buttons to match. The constructor loads the window
 * icon from an embedded resource and then applies Medium as the default. Submit marks isSubmitted
 * and returns a true DialogResult, while Window_Closing turns any other way of closing into false.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using  System.Windows.Media.Imaging;
using System.Reflection;
using System.Windows.Controls;
namespace RevitPlugin_Solvivo_rest.UI.SolvivoSettings
{
    public partial class Prerequisites : Window
    {
        /// <summary>
        /// Only the two selection methods write this, so it starts at 5 from the constructor's
        /// Medium default.
        /// </summary>
        public int  branchingFactor;
        /// <summary>
        /// Set before Close so Window_Closing can tell a submit apart from any other close.
        /// </summary>
        public bool isSubmitted = false;
     
        public Prerequisites()
        {
            InitializeComponent();
            // If the resource is missing the stream is null and the window keeps its default icon.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RevitPlugin_Solvivo_rest.resources.logo.ico"))
            {
                if (stream != null)
                {
                    // OnLoad reads the pixels now, so the frame stays usable after the using block
                    // disposes the stream.
                    BitmapDecoder decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    Icon = decoder.Frames[0];
                }
            }
            // Runs after InitializeComponent because it writes to named XAML controls.
            SetMediumSelection();
        }
        private void MediumButton_Click(object sender, RoutedEventArgs e)
        {
            SetMediumSelection();
        }
        
        private void HighButton_Click(object sender, RoutedEventArgs e)
        {
            SetHighSelection();
        }

        private void SetMediumSelection()
        {
            InfoText.Text = "Medium: Faster and resolves most clashes";
            TokenText.Text = "Token Usage: 1x";
            TokenText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#036400"));
            TokenText.FontWeight = FontWeights.Bold; // Set the font to bold
            TokenText.FontSize = 20; // Set the font size to 20
            branchingFactor = 5;
            // The chosen button gets the darker shade and the other one the lighter shade.
            MediumButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B8860B"));
            HighButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CC9A39"));
        }

        private void SetHighSelection()
        {
            InfoText.Text = "High: More Powerful, resolves the complex clashes";
            TokenText.Text = "Token Usage: 3x";
            TokenText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#036400"));
            TokenText.FontWeight = FontWeights.Bold; // Set the font to bold
            TokenText.FontSize = 20; // Set the font size to 20
            branchingFactor = 10;
            HighButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B8860B"));
            MediumButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CC9A39"));
        } 

        private void SubmitButton_Click(object sender, RoutedEventArgs e)
        {
            this.isSubmitted = true;
            this.DialogResult = true;
            
            this.Close();
        }
        
        

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Covers closing by the title bar or any route other than Submit.
            if (!isSubmitted)
            {
                this.DialogResult = false;
            }
        }
    }
}
