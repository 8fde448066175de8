/*
 * Shows a single line with the number of deleted elements given by the caller, and closes on the
 * button. The text is built once in the constructor, so later changes to DeletedElementsCount do
 * not change what is shown. The window icon is taken from an embedded resource when it exists.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace RevitPlugin_Solvivo_rest.UI.SolvivoSettings
{
    public partial class DeletedElementsWindow : Window
    {
        public int DeletedElementsCount { get; set; }

        public DeletedElementsWindow(int deletedCount)
        {
            InitializeComponent();
            DeletedElementsCount = deletedCount;
            // This runs after InitializeComponent, because DeletedCountText exists only after that
            // call, and after the count is stored, because it reads that count.
            DisplayDeletedElements();

            // Set window icon
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RevitPlugin_Solvivo_rest.resources.logo.ico"))
            {
                // A missing resource leaves the default icon and is not an error.
                if (stream != null)
                {
                    var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    Icon = decoder.Frames[0];
                }
            }
            // The handler does not set e.Cancel, so closing is never blocked.
            Closing += DeletedElementsWindow_Closing;
        }

        // Display the number of deleted elements
        private void DisplayDeletedElements()
        {
            DeletedCountText.Text = $"Number of deleted elements: {DeletedElementsCount}";
        }

        // Close button click event handler
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void DeletedElementsWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Do nothing; the window will close normally
        }
    }
}
