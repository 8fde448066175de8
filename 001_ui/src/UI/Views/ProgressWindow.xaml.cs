/*
 * Progress window whose public methods can be called from worker threads, because every UI change
 * goes through Dispatcher.Invoke. Callers either run a time-based bar with RunTimerAsync or report
 * counts with UpdateProgress, and watch Token for cancellation. The Cancel button and Cancel()
 * signal that token. Closing the window sets a flag that also ends the timer loop.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Threading;
using System.Threading.Tasks;

namespace RevitPlugin_Solvivo_rest.UI.Views
{
    public partial class ProgressWindow : Window
    {
        CancellationTokenSource _cts;
        /// <summary>
        /// The Closed handler sets this on the UI thread, and the timer loop, which may run
        /// elsewhere, reads it; volatile keeps the loop from reading a stale value.
        /// </summary>
        private volatile bool _closed;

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
            Closed += (s, e) => _closed = true;
        }

        /// <summary>
        /// Runs the progress bar from 0 to 100 % over <paramref name="durationSeconds"/>, showing the elapsed time
        /// in the title, once a second; ends at 100 %, or early when the window is closed or cancelled.
        /// </summary>
        public async Task RunTimerAsync(int durationSeconds = 30)
        {
            var started = System.DateTime.Now;
            // The title is captured once, so each tick writes a fresh suffix instead of appending
            // to the previous one.
            string baseTitle = Dispatcher.Invoke(() => Title);
            while (!_closed && !_cts.IsCancellationRequested)
            {
                var elapsed = System.DateTime.Now - started;
                // Example: with durationSeconds 30 and 15 s elapsed, 15 × 100 / 30 gives 50; past
                // 30 s the value is capped at 100.
                int percent = (int)System.Math.Min(100, elapsed.TotalSeconds * 100 / durationSeconds);
                Dispatcher.Invoke(() =>
                {
                    // The window may have closed between the loop check and this dispatched call.
                    if (_closed)
                        return;
                    Title = $"{baseTitle} ({(int)elapsed.TotalMinutes:00}:{elapsed.Seconds:00})";
                    // Maximum is reset on every tick because UpdateProgress can set it to a
                    // different total; elapsed 75 s shows in the title as (01:15).
                    ProgressBar.Maximum = 100;
                    ProgressBar.Value = percent;
                });
                if (percent >= 100)
                    break;
                try
                {
                    // Cancelling the token ends the wait at once with TaskCanceledException, so a
                    // cancel stops the loop without waiting out the second.
                    await Task.Delay(1000, _cts.Token);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }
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
            // Closing raises Closed, which sets _closed and so ends any running timer loop.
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
