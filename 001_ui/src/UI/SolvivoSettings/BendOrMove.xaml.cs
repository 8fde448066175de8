/*
 * A WPF dialog asks the user to choose between two options and reports the choice through
 * returnValue: 1 for the move button and 2 for the bend button. The constructor logs any failure
 * while building the XAML content and rethrows it, then sets the window icon from an embedded
 * resource if one is found.
 */
using Run;
using System;
using System.Reflection;
using System.Windows;
using System.IO;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace RevitPlugin_Solvivo_rest.UI.SolvivoSettings
{
    public partial class BendOrMove : Window
    {
        /// <summary>
        /// The value stays 0 when the window is closed without pressing either button, so callers
        /// can tell a cancel from a choice.
        /// </summary>
        public int returnValue { get; private set; }

        public BendOrMove()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                InputOutput.Log("Error in InitializeComponent: " + ex.Message);
                if (ex.InnerException != null)
                {
                    InputOutput.Log("Inner Exception: " + ex.InnerException.Message);
                }
                // The rethrow keeps the original stack trace, and a window whose controls failed
                // to build is not returned to the caller.
                throw;
            }
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RevitPlugin_Solvivo_rest.resources.logo.ico"))
            {
                if (stream != null)
                {
                    // OnLoad decodes the whole image now, so the frame stays usable after the
                    // using block disposes the stream.
                    var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    Icon = decoder.Frames[0];
                }
            }
        }

        public void Move_Click(object sender, RoutedEventArgs e)
        {
            returnValue = 1;
            // Setting DialogResult closes a window shown with ShowDialog and makes ShowDialog
            // return true.
            DialogResult = true;
        }

        public void Bend_Click(object sender, RoutedEventArgs e)
        {
            returnValue = 2;
            DialogResult = true;
        }

        private void MaintenanceGapTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
        }

        private void SubmitButton_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
