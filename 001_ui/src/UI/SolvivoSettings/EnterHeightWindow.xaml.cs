/*
 * A dialog asks for a height in millimetres and accepts only a positive integer. A valid value is
 * stored in HeightValue and closes the dialog with a true result; anything else shows a warning
 * and leaves the window open for another try. The window icon comes from an embedded resource when
 * it exists.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;

namespace RevitPlugin_Solvivo_rest.UI.SolvivoSettings
{
    public partial class EnterHeightWindow : Window
    {
        /// <summary>
        /// Stays 0 unless a submit succeeded, so read it only when ShowDialog returns true.
        /// </summary>
        public int HeightValue { get; private set; }

        public EnterHeightWindow()
        {
            InitializeComponent();

            // Set window icon
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RevitPlugin_Solvivo_rest.resources.logo.ico"))
            {
                if (stream != null)
                {
                    var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    Icon = decoder.Frames[0];
                }
            }
        }

        private void Submit_Click(object sender, RoutedEventArgs e)
        {
            // For example, 2500 is accepted, while 0, -5, 12.5, empty text or a number too large
            // for an int are rejected.
            if (int.TryParse(HeightInput.Text, out int inputHeight) && inputHeight > 0)
            {
                HeightValue = inputHeight;
                DialogResult = true;
            }
            else
            {
                MessageBox.Show("Please enter a valid height (positive integer in mm).", "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
