using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Threading;

namespace RevitPlugin_Solvivo_rest.UI.Views
{
    public partial class ProgressWindow : Window
    {
        CancellationTokenSource _cts;

        public CancellationToken Token => _cts.Token;

        public ProgressWindow()
        {
            InitializeComponent();

            using (var stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("RevitPlugin_Solvivo_rest.resources.logo.ico"))
            {
                if (stream != null)
                {
                    var decoder = BitmapDecoder.Create(
                        stream,
                        BitmapCreateOptions.PreservePixelFormat,
                        BitmapCacheOption.OnLoad);

                    // Use the first frame of the icon
                    this.Icon = decoder.Frames[0];
                }
            }

            _cts = new CancellationTokenSource();
        }

        public void UpdateProgress(int processed, int total)
        {
            Dispatcher.Invoke(() =>
            {
                ProgressBar.Maximum = total;
                ProgressBar.Value = processed;
                ProgressMessage.Text = $"Processed {processed} of {total}";
            });
        }

        public void CloseWindow()
        {
            Dispatcher.Invoke(() => this.Close());
        }

        public void Cancel()
        {
            _cts.Cancel();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            _cts.Cancel();
            this.Close();
        }
    }
}
