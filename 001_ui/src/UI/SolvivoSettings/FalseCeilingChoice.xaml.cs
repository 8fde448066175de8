/*
 * A two-button dialog reports whether a false ceiling is available: ReturnValue is 1 for available
 * and 2 for not available. Closing the window any other way leaves it at 0. The window icon is set
 * from an embedded resource when it exists.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;
using System.IO;

namespace RevitPlugin_Solvivo_rest.UI.SolvivoSettings
{
    public partial class FalseCeilingChoice : Window
    {
        public int ReturnValue { get; private set; }

        public FalseCeilingChoice()
        {
            InitializeComponent();
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RevitPlugin_Solvivo_rest.resources.logo.ico"))
            {
                if (stream != null)
                {
                    var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    Icon = decoder.Frames[0];
                }
            }
        }

        private void CeilingAvailable_Click(object sender, RoutedEventArgs e)
        {
            ReturnValue = 1;
            // Assigning DialogResult closes the window only when it was opened with ShowDialog; on
            // a window opened with Show it throws InvalidOperationException.
            DialogResult = true;
        }

        private void CeilingNotAvailable_Click(object sender, RoutedEventArgs e)
        {
            ReturnValue = 2;
            DialogResult = true;
        }
    }
}
